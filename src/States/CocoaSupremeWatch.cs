/*
 * Two states follow the transformation. CocoaSupremeWatch hovers her above the arena,
 * invulnerable, until the phase reports the turrets cleared, then hands over to
 * CocoaSupremeDescend. CocoaSupremeDescend brings the cover back, lowers her to just above the
 * arena centre over 2.4 s and starts phase 6. It does this when it finishes or, if cut short, in
 * OnExit, before returning her to the main state.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace CocoaBoss.States
{
    /// <summary>
    /// Having become supreme, she hovers above the arena, facing the nearest
    /// enemy and invulnerable, until the turret wave is cleared.
    /// </summary>
    public class CocoaSupremeWatch : CocoaBaseState
    {
        private UnityEngine.Vector3 top;

        /// <summary>
        /// Leaves 30 s beyond the configured turret timeout.
        /// </summary>
        protected override float Watchdog => ModConfig.TurretTimeout.Value + 30f;

        public override void OnEnter()
        {
            base.OnEnter();
            top = CocoaArena.Center + Vector3.up * 43.5f;
            if (characterMotor)
            {
                characterMotor.useGravity = false;
                characterMotor.velocity = Vector3.zero;
            }
            Anim?.SetPose(CocoaAnimator.Pose.Divine, 999f);

            if (NetworkServer.active && Phase)
            {
                Phase.invulnerable = true;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            StopMoving();

            // The hover traces a slow loop up to 4 units out horizontally and 1.2 units vertically
            // around the top point.
            Vector3 pos = top + new Vector3(Mathf.Sin(fixedAge * 0.4f) * 4f, Mathf.Sin(fixedAge * 0.9f) * 1.2f, Mathf.Cos(fixedAge * 0.3f) * 4f);
            if (isAuthority && characterMotor)
            {
                characterMotor.Motor.SetPosition(pos, true);
                characterMotor.velocity = Vector3.zero;
            }
            // When no enemy is found she keeps her current facing.
            var near = NearestEnemy(transform.position, Team);
            if (near)
            {
                FaceTowards(near.corePosition, 60f);
            }

            // The check waits until after the first second, so a cleared flag left set at entry
            // does not skip the hover at once.
            if (isAuthority && Phase && Phase.turretsCleared && fixedAge > 1f)
            {
                outer.SetNextState(new CocoaSupremeDescend());
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return (InterruptPriority)9;
        }
    }

    /// <summary>
    /// After the turret wave is cleared she descends to the arena floor while
    /// the cover returns, then phase 6 begins.
    /// </summary>
    public class CocoaSupremeDescend : CocoaBaseState
    {
        private UnityEngine.Vector3 start;
        private UnityEngine.Vector3 ground;

        /// <summary>
        /// Both the lerp and the phase start are timed by this value; the 6 s watchdog leaves extra
        /// room beyond it.
        /// </summary>
        private const float Duration = 2.4f;

        protected override float Watchdog => 6f;

        public override void OnEnter()
        {
            base.OnEnter();
            start = transform.position;
            // The end point sits 5.8 units above the arena centre; start is wherever the hover
            // left her.
            ground = CocoaArena.Center + Vector3.up * 5.8f;

            // The cover returns at the start of her descent.
            Safe(() => CocoaArena.SpawnCover(true));
            Anim?.SetPose(CocoaAnimator.Pose.Divine, Duration);
            if (NetworkServer.active)
            {
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "COCOA_TURRETS_CLEARED" });
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            StopMoving();

            // SmoothStep eases the descent; at 1.2 s she is halfway down.
            Vector3 pos = Vector3.Lerp(start, ground, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(fixedAge / Duration)));
            if (isAuthority && characterMotor)
            {
                characterMotor.Motor.SetPosition(pos, true);
                characterMotor.velocity = Vector3.zero;
            }

            if (fixedAge >= Duration)
            {
                // The same guarded call appears in OnExit, so phase 6 is entered whether the
                // descent finishes or is cut short.
                if (NetworkServer.active && Phase && Phase.invulnerable)
                {
                    Phase.EnterPhase(6);
                }
                if (isAuthority)
                {
                    outer.SetNextStateToMain();
                }
            }
        }

        public override void OnExit()
        {
            // Gravity, turned off in the earlier states, is restored here, and the pose returns to
            // idle.
            if (characterMotor)
            {
                characterMotor.useGravity = true;
            }
            if (Anim)
            {
                Anim.SetPose(CocoaAnimator.Pose.Idle, 1f);
            }
            if (NetworkServer.active && Phase && Phase.invulnerable)
            {
                // interrupted: the phase still must begin so play continues
                Phase.EnterPhase(6);
            }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return (InterruptPriority)9;
        }
    }
}
