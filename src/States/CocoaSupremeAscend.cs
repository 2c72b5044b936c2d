/*
 * Plays her transformation: she stays in place and absorbs for 5 s, becomes supreme at 6.5 s, then
 * rises above the arena centre while being healed back to full. One-time events are tracked by
 * flags: absorbing, became and turrets. At 7.5 s the turrets spawn, and at 8.7 s the state hands
 * over to CocoaSupremeWatch. OnExit repeats any step that was skipped, so a cut-short state still
 * leaves her transformed, healed and with turrets spawned.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace CocoaBoss.States
{
    public class CocoaSupremeAscend : CocoaBaseState
    {
        private UnityEngine.Vector3 start;
        private UnityEngine.Vector3 top;
        private bool absorbing;
        private bool became;
        private bool turrets;

        /// <summary>
        /// Timeline in seconds of fixedAge: absorb from 1.5 to 6.5 (AbsorbAt + AbsorbTime equals
        /// BecomeAt), rise from 6.5 to 8.5, turrets at 7.5, hand-over at 8.7.
        /// </summary>
        private const float AbsorbAt = 1.5f;
        private const float AbsorbTime = 5f;
        private const float BecomeAt = 6.5f;
        private const float RiseEnd = 8.5f;
        private const float TurretsAt = 7.5f;
        private const float EndAt = 8.7f;

        /// <summary>
        /// The 15 s value is well past the 8.7 s hand-over.
        /// </summary>
        protected override float Watchdog => 15f;
        // The transformation heals her back to full over its length.
        private float healFrom = -1f;

        public override void OnEnter()
        {
            base.OnEnter();
            start = transform.position;
            // The same height that CocoaSupremeWatch hovers around.
            top = CocoaArena.Center + Vector3.up * 43.5f;
            if (characterMotor)
            {
                characterMotor.useGravity = false;
                characterMotor.velocity = Vector3.zero;
            }

            // The rise pose is given the 1.5 s before absorbing starts.
            Anim?.SetPose(CocoaAnimator.Pose.DeathRise, AbsorbAt);
            StopMoving();
            Safe(() =>
            {
                Vfx.Burst(transform.position, new Color(1f, 0.3f, 0.25f), Color.white, 220, new Vector2(15f, 45f), new Vector2(1f, 3f), new Vector2(0.6f, 1.4f));
                Vfx.Flash(transform.position, new Color(1f, 0.4f, 0.35f), 200f, 12f, 1f);
                ArenaSplit.Shake(1.2f, 1.8f);
            });
            if (NetworkServer.active && Phase)
            {
                // Set on entry, on the server only; CocoaSupremeWatch sets it again.
                Phase.invulnerable = true;
            }

            Util.PlaySound("Play_vagrant_R_explode", gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            float t = fixedAge;
            StopMoving();

            // She is held at her entry position until BecomeAt; SmoothStep clamps its factor, so
            // after 8.5 s she stays at the top.
            Vector3 pos = t < BecomeAt
                ? start
                : Vector3.Lerp(start, top, Mathf.SmoothStep(0f, 1f, (t - BecomeAt) / (RiseEnd - BecomeAt)));
            if (isAuthority && characterMotor)
            {
                characterMotor.Motor.SetPosition(pos, true);
                characterMotor.velocity = Vector3.zero;
            }
            // She faces a point 30 units behind the arena centre, turning at 90.
            FaceTowards(CocoaArena.Center + Vector3.back * 30f, 90f);

            // The absorbing flag makes this block run once.
            if (!absorbing && t >= AbsorbAt)
            {
                absorbing = true;
                Anim?.SetPose(CocoaAnimator.Pose.AuraFarm, 999f);
                Safe(() => CocoaCosmos.AbsorbUniverse(transform.position, AbsorbTime));
                Safe(() => ArenaSplit.Shake(5f, 1f));
                Util.PlaySound("Play_moonBrother_phase4_transition", gameObject);
            }

            if (Anim)
            {
                // The spin ramps from 0 to 900 over the absorb window; after that it falls toward
                // 0 at 900 per second, so a full-speed spin stops in about 1 s.
                Anim.spinSpeed = absorbing && t < BecomeAt
                    ? Mathf.Lerp(0f, 900f, (t - AbsorbAt) / AbsorbTime)
                    : Mathf.MoveTowards(Anim.spinSpeed, 0f, 900f * UnityEngine.Time.fixedDeltaTime);
            }
            if (absorbing && t < BecomeAt && Random.value < 0.15f)
            {
                // her aura flares while she absorbs
                Safe(() => Visuals?.AuraFlare());
            }

            // Transformation effects, her name, the bark and the pose run once; only the chat
            // broadcast is limited to the server.
            if (!became && t >= BecomeAt)
            {
                became = true;
                Safe(() => Visuals?.BecomeSupreme());
                CocoaSuperVisuals.SetBossName(characterBody, "COCOA_SUPREME_NAME");
                CocoaAudio.Bark(transform.position, 1f, 2, 0.8f);
                Safe(() => CosmicFx.Shockwave(transform.position, new Color(1f, 0.6f, 0.95f), 150f, 1.4f));
                Anim?.SetPose(CocoaAnimator.Pose.Divine, 999f);
                if (NetworkServer.active)
                {
                    Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "COCOA_SUPREME_ARRIVE" });
                }
            }

            // Turrets are spawned once, on the server only.
            if (!turrets && t >= TurretsAt)
            {
                turrets = true;
                if (NetworkServer.active && Phase)
                {
                    Phase.SpawnTurrets();
                }
            }
            // The start health is taken on the first server tick after the transformation.
            // SmoothStep then eases it to full health between BecomeAt and RiseEnd, and Max keeps
            // the value from ever lowering health she has already gained.
            if (became && NetworkServer.active && healthComponent && healthComponent.alive)
            {
                if (healFrom < 0f)
                {
                    healFrom = healthComponent.health;
                }
                float k = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - BecomeAt) / (RiseEnd - BecomeAt)));
                healthComponent.Networkhealth = Mathf.Max(healthComponent.health,
                    Mathf.Lerp(healFrom, healthComponent.fullHealth, k));
            }
            // Only the authority changes state.
            if (isAuthority && t >= EndAt)
            {
                outer.SetNextState(new CocoaSupremeWatch());
            }
        }

        public override void OnExit()
        {
            if (Anim)
            {
                Anim.spinSpeed = 0f;
            }
            if (!became)
            {
                // an early exit must still leave her with her name card and
                // transformed look
                Safe(() => Visuals?.BecomeSupreme());
                CocoaSuperVisuals.SetBossName(characterBody, "COCOA_SUPREME_NAME");
            }
            // Turrets skipped by an early exit are still spawned.
            if (!turrets && NetworkServer.active && Phase)
            {
                Phase.SpawnTurrets();
            }
            // Whatever the heal reached, she leaves at full health.
            if (NetworkServer.active && healthComponent && healthComponent.alive)
            {
                healthComponent.Networkhealth = healthComponent.fullHealth;
            }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return (InterruptPriority)9;
        }
    }
}
