/*
 * Runs the boss's bark in two stages: first it steers him toward the arena center, then it stands
 * there and barks on a fixed beat, with each bark on the server taking a share of health from
 * every living player-team body. The run ends once he is within 2.5 units of the center on the
 * ground plane or three seconds have passed. StartBarking then moves him onto the center if he is
 * still more than 3 units off, turns him, and asks the phase controller to open its bark phase.
 * While he barks, the authority watches the controller's stop reason to pick the next state, and
 * OnExit closes the bark phase.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace CocoaBoss.States
{
    /// <summary>
    /// The bark: run to the arena center, then stand there barking, hurting every player once per
    /// bark (his real attacks are held for the duration). Petting sends him to CocoaPetted; any other
    /// stop reason, or the configured maximum duration, returns him to the main state.
    /// </summary>
    public class CocoaBark : CocoaBaseState
    {
        private const float RunToCenterTime = 3f; // if he can't arrive in time, he is put on the center
        private const float BarkInterval = 1f;

        /// <summary>
        /// False while he runs to the center and true from StartBarking on; FixedUpdate uses it to
        /// choose between steering and barking.
        /// </summary>
        private bool barking;
        private float barkTimer;
        /// <summary>
        /// The fixedAge at which barking began, so the maximum duration counts barking time only.
        /// For example, if he starts barking at 2 s and the limit is 10 s, he leaves at a fixedAge
        /// of 12 s.
        /// </summary>
        private float barkStartAge;
        protected override CocoaSuperVisuals.Look AttackLook => CocoaSuperVisuals.Look.Normal;

        public override void OnEnter()
        {
            base.OnEnter();
            Anim?.SetPose(CocoaAnimator.Pose.Idle, 1f, 0.5f);
            if (Phase) Phase.isBarking = true; // holds his attacks
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            Vector3 center = CocoaArena.Center;
            if (!barking)
            {
                Vector3 toCenter = center - transform.position;
                // Height is dropped so that a floor or step difference cannot stop him from
                // counting as arrived.
                toCenter.y = 0f;
                if (isAuthority)
                {
                    // Only the authority writes inputs. He heads toward the center until he is
                    // within 2.5 units, then stands still.
                    inputBank.moveVector = toCenter.magnitude > 2.5f ? toCenter.normalized : Vector3.zero;
                    if (characterDirection) characterDirection.moveVector = inputBank.moveVector;
                    if (characterMotor) characterMotor.moveDirection = inputBank.moveVector;
                }
                // Every peer runs this check, so all of them switch into barking. Only the
                // authority moves and turns him inside StartBarking.
                if (toCenter.magnitude <= 2.5f || fixedAge >= RunToCenterTime) StartBarking(center);
                return;
            }

            StopMoving();
            // Counts down to the next bark. The first bark comes 0.6 s after barking starts, then
            // one every BarkInterval.
            barkTimer -= Time.fixedDeltaTime;
            if (barkTimer <= 0f)
            {
                barkTimer = BarkInterval;
                Anim?.Bark();
                CocoaAudio.Bark(Anim && Anim.head ? Anim.head.position : transform.position, 1f);
                // The pose and sound play on every peer, but damage is applied only on the server.
                if (NetworkServer.active) DamageEveryone();
            }

            if (!isAuthority) return;
            // With no phase controller the reason falls back to Pet. He then goes to CocoaPetted
            // on the first barking tick, before any bark has fired.
            CocoaPhaseController.StopReason stop = Phase ? Phase.stopReason
                : CocoaPhaseController.StopReason.Pet;
            if (stop == CocoaPhaseController.StopReason.Pet)
            {
                outer.SetNextState(new CocoaPetted());
                return;
            }
            // Any stop reason other than None or Pet ends the bark, as does running past
            // BarkMaxDuration counted from barkStartAge.
            if (stop != CocoaPhaseController.StopReason.None
                || fixedAge - barkStartAge >= ModConfig.BarkMaxDuration.Value)
                outer.SetNextStateToMain();
        }

        private void StartBarking(Vector3 center)
        {
            barking = true;
            barkStartAge = fixedAge; // his own clock
            barkTimer = 0.6f;
            Anim?.SetPose(CocoaAnimator.Pose.Bark, 999f, 0.5f);
            if (isAuthority)
            {
                Vector3 flat = center - transform.position;
                flat.y = 0f;
                // The value is squared, so he is moved only when he is more than 3 units from the
                // center on the ground plane.
                if (flat.sqrMagnitude > 9f)
                    TeleportHelper.TeleportBody(characterBody, center + Vector3.up * GroundDrop);
                // The look point is one unit along world -z from the center.
                FaceTowards(center + Vector3.back, 9999f); // face outward
            }
            if (NetworkServer.active && Phase) Phase.BeginBarkPhase(center);
        }

        private void DamageEveryone()
        {
            // This is the share of full health taken per bark. For example, a setting of 5 gives
            // 0.05 × 1 = 0.05, so a player with 400 full combined health loses 20 per bark.
            float frac = ModConfig.BarkDamagePercentPerSecond.Value / 100f * BarkInterval;
            foreach (TeamComponent tc in TeamComponent.GetTeamMembers(TeamIndex.Player))
            {
                CharacterBody b = tc ? tc.body : null;
                if (!b || !b.healthComponent || !b.healthComponent.alive) continue;
                // a percent of each player's full health, not their remainder
                b.healthComponent.TakeDamage(new DamageInfo
                {
                    attacker = gameObject,
                    inflictor = gameObject,
                    damage = b.healthComponent.fullCombinedHealth * frac,
                    position = b.corePosition,
                    procCoefficient = 0f,
                    crit = false,
                    damageColorIndex = DamageColorIndex.Default,
                    damageType = DamageType.BypassArmor | DamageType.BypassBlock
                });
            }
        }

        public override void OnExit()
        {
            // close the bark phase first
            if (Phase)
            {
                // The flag is cleared on every peer, but only the server ends the bark phase. Both
                // happen before base.OnExit runs.
                Phase.isBarking = false;
                if (NetworkServer.active) Phase.EndBarkPhase();
            }
            base.OnExit();
        }

        /// <summary>
        /// Requiring Death priority means that lesser interrupts cannot cut the bark short.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
