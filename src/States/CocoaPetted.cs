using EntityStates;
using UnityEngine;

namespace CocoaBoss.States
{
    /// <summary>After being petted: sit for the stun duration, then go back to the main state.</summary>
    public class CocoaPetted : CocoaBaseState
    {
        private float duration;
        /// <summary>
        /// The watchdog is set 3s past the sit time, so it never ends the sit early.
        /// </summary>
        protected override float Watchdog => ModConfig.PetStunDuration.Value + 3f; // sits the whole beat

        public override void OnEnter()
        {
            base.OnEnter();
            duration = ModConfig.PetStunDuration.Value;
            Anim?.SetPose(CocoaAnimator.Pose.Sit, duration, 0.5f);
            StopMoving();
        }

        protected override CocoaSuperVisuals.Look AttackLook => CocoaSuperVisuals.Look.Normal;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            StopMoving();
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
