/*
 * Runs a timed frontal cone attack with the same timing pattern as the bite. When the hit moment
 * comes, the authority gathers enemy hurtboxes inside a cone with a configured range and width and
 * damages each entity once. Then, for every hit that was not rejected, it raises the global on-hit
 * events.
 */
using EntityStates;
using RoR2;
using UnityEngine;

namespace CocoaBoss.States
{
    /// <summary>Wide frontal cone hit.</summary>
    public class CocoaLick : CocoaBaseState
    {
        private const float BaseDuration = 1.7f;
        private const float HitFraction = 0.6f;
        private float duration;
        private bool fired;

        private Vector3 aimPoint;
        protected override float Watchdog => 5f;

        public override void OnEnter()
        {
            base.OnEnter();
            // For example, an attack speed of 1 gives 1.7 s with the hit at 1.02 s, and an attack
            // speed of 0.5 or below gives 3.4 s.
            duration = BaseDuration / Mathf.Max(0.5f, attackSpeedStat);
            Anim?.SetPose(CocoaAnimator.Pose.Lick, duration, duration * HitFraction);
            CharacterBody t = NearestEnemy(transform.position, Team);
            aimPoint = t ? t.corePosition : transform.position + FlatForward * 10f;
            StopMoving();
        }

        protected override CocoaSuperVisuals.Look AttackLook => CocoaSuperVisuals.Look.Normal;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            StopMoving();
            if (fixedAge < duration * HitFraction) FaceTowards(aimPoint, 180f);
            if (!fired && fixedAge >= duration * HitFraction)
            {
                fired = true;
                if (isAuthority) FireCone();
            }
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        private void FireCone()
        {
            // The cone starts lowered by GroundDrop rather than at his transform.
            Vector3 origin = transform.position + Vector3.down * GroundDrop;
            var search = new BullseyeSearch
            {
                teamMaskFilter = TeamMask.GetEnemyTeams(Team),
                filterByLoS = false,
                searchOrigin = origin,
                searchDirection = FlatForward,
                maxDistanceFilter = ModConfig.LickRange.Value,
                maxAngleFilter = ModConfig.LickConeAngle.Value * 0.5f,
                sortMode = BullseyeSearch.SortMode.Distance,
                filterByDistinctEntity = true
            };
            search.RefreshCandidates();
            // This removes his own body from the results.
            search.FilterOutGameObject(gameObject);
            // A single crit roll is shared by every target in the cone.
            bool crit = RollCrit();
            foreach (HurtBox hb in search.GetResults())
            {
                HealthComponent hc = hb ? hb.healthComponent : null;
                if (!hc) continue;
                DamageInfo info = new DamageInfo
                {
                    attacker = gameObject,
                    inflictor = gameObject,
                    damage = damageStat * ModConfig.LickDamageCoefficient.Value,
                    crit = crit,
                    procCoefficient = 1f,
                    position = hb.transform.position,
                    force = FlatForward * 1800f + Vector3.up * 900f,
                    damageColorIndex = DamageColorIndex.Default,
                    damageType = DamageType.Generic
                };
                hc.TakeDamage(info);
                // The on-hit events fire only when the damage was not rejected. Because
                // procCoefficient is 1, items react to each landed lick.
                if (!info.rejected && GlobalEventManager.instance)
                {
                    GlobalEventManager.instance.OnHitEnemy(info, hc.gameObject);
                    GlobalEventManager.instance.OnHitAll(info, hc.gameObject);
                }
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
