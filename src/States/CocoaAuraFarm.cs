/*
 * Holds Cocoa still for 2.2 seconds while his aura flares. On every physics tick he turns toward
 * the nearest enemy, and he barks once at the one-second mark. OnEnter sets the pose and the first
 * flare. FixedUpdate repeats the stop and the facing before its timed checks, and only the
 * authority returns the state machine to its main state.
 */
using RoR2;
using UnityEngine;
using EntityStates;

namespace CocoaBoss.States
{
    // A brief idle: the aura flares and Cocoa keeps facing the nearest enemy.
    public class CocoaAuraFarm : CocoaBaseState
    {
        private const float Duration = 2.2f;
        private const float BarkAt = 1f;
        private bool barked;

        /// <summary>
        /// The 5-second watchdog is more than twice the 2.2-second run, so it only matters if the
        /// normal exit at Duration never happens.
        /// </summary>
        protected override float Watchdog { get { return 5f; } }
        protected override CocoaSuperVisuals.Look AttackLook { get { return CocoaSuperVisuals.Look.Ultra; } }

        public override void OnEnter()
        {
            base.OnEnter();
            Anim?.SetPose(CocoaAnimator.Pose.AuraFarm, Duration, 0.5f);
            Safe(delegate { Visuals?.AuraFlare(); });
            StopMoving();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            StopMoving();
            CharacterBody target = NearestEnemy(transform.position, Team);
            if (target) FaceTowards(target.corePosition);

            // One short bark as he charges up.
            if (!barked && fixedAge >= BarkAt)
            {
                barked = true;
                Anim?.Bark();
                // The bark sound comes from the head bone when the animator and its head both
                // exist, and from the body position otherwise.
                CocoaAudio.Bark(Anim && Anim.head ? Anim.head.position : transform.position, 1f, -1, 1f);
                Safe(delegate { Visuals?.AuraFlare(); });
            }

            if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }
    }
}
