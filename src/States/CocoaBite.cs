/*
 * Runs a single timed close-range blast. Its length shrinks with attack speed, and he turns toward
 * the aim point taken on entry until the hit moment. The authority then fires one BlastAttack
 * ahead of him and returns to the main state after the full duration.
 */
using EntityStates;
using RoR2;
using UnityEngine;

namespace CocoaBoss.States
{
    /// <summary>Melee AoE in front. Close range.</summary>
    public class CocoaBite : CocoaBaseState
    {
        private const float BaseDuration = 1.3f;
        private const float HitFraction = 0.55f;
        private const float Radius = 6f;
        private const float Reach = 8.5f;
        private float duration;
        private bool fired;

        private Vector3 aimPoint;
        protected override float Watchdog => 5f;

        public override void OnEnter()
        {
            base.OnEnter();
            // Attack speed is floored at 0.5, so the attack can at most double in length. For
            // example, an attack speed of 2 gives 0.65 s with the hit at about 0.36 s, while 0.3
            // is treated as 0.5 and gives 2.6 s.
            duration = BaseDuration / Mathf.Max(0.5f, attackSpeedStat);
            Anim?.SetPose(CocoaAnimator.Pose.Bite, duration, duration * HitFraction);
            CharacterBody t = NearestEnemy(transform.position, Team);
            // The aim is taken once, on entry. With no enemy found, he aims 10 units straight
            // ahead.
            aimPoint = t ? t.corePosition : transform.position + FlatForward * 10f;
            StopMoving();
        }

        protected override CocoaSuperVisuals.Look AttackLook => CocoaSuperVisuals.Look.Normal;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            StopMoving();
            // Turning stops at the hit moment, so the blast lands wherever he faces at that point.
            if (fixedAge < duration * HitFraction) FaceTowards(aimPoint, 220f);
            // The condition stays true for every later tick, so the fired flag is what keeps it to
            // one blast.
            if (!fired && fixedAge >= duration * HitFraction)
            {
                fired = true;
                if (isAuthority)
                {
                    // impact sits on the floor in front of him, not at his chest
                    Vector3 hitPos = transform.position + FlatForward * Reach + Vector3.down * (2.75f + GroundDrop);
                    new BlastAttack
                    {
                        attacker = gameObject,
                        inflictor = gameObject,
                        teamIndex = Team,
                        baseDamage = damageStat * ModConfig.BiteDamageCoefficient.Value,
                        baseForce = 2500f,
                        bonusForce = FlatForward * 1500f + Vector3.up * 600f,
                        position = hitPos,
                        radius = Radius,
                        falloffModel = BlastAttack.FalloffModel.None,
                        crit = RollCrit(),
                        procCoefficient = 1f,
                        attackerFiltering = AttackerFiltering.NeverHitSelf
                    }.Fire();
                }
            }
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
