/*
 * Rakes a frontal cone once per use. On entry Cocoa locks an aim point, either the nearest enemy
 * or 10 units ahead, and turns toward it during the 1.3 s windup. At the end of the windup Rake
 * plays its sound everywhere, but only the authority searches for enemies within 15 units and 65
 * degrees of the facing and damages each one. The state returns to main at 2.1 s.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace CocoaBoss.States
{
    /// <summary>Cone claw rake. Cheap, frequent, keeps Cocoa honest up close.</summary>
    public class CocoaSwipe : CocoaBaseState
    {
        private const float Windup = 1.3f, Duration = 2.1f, Range = 15f, HalfAngle = 65f;
        private bool fired;
        private Vector3 aimPoint;

        protected override CocoaSuperVisuals.Look AttackLook => CocoaSuperVisuals.Look.Human;
        protected override float Watchdog => 5f;

        public override void OnEnter()
        {
            base.OnEnter();
            Anim?.SetPose(CocoaAnimator.Pose.Swipe, Duration, Windup);
            var target = NearestEnemy(transform.position, Team);
            // The aim is fixed at entry, so a target that moves during the windup is not followed.
            aimPoint = target ? target.corePosition : transform.position + FlatForward * 10f;
            // The next swipe becomes available 3.3 s after this one starts: the 2.1 s duration
            // plus 1.2 s.
            if (NetworkServer.active && Phase) Phase.nextSwipeTime = Time.time + Duration + 1.2f;
            StopMoving();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            StopMoving();
            // Turning stops at the windup's end, so the cone uses whatever facing Cocoa reached by
            // then.
            if (fixedAge < Windup) FaceTowards(aimPoint, 120f);
            // The fired flag keeps the rake to a single hit per swipe.
            if (!fired && fixedAge >= Windup) { fired = true; Rake(); }
            if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
        }

        private void Rake()
        {
            Util.PlaySound("Play_beetle_queen_attack2_shoot", gameObject);
            if (!isAuthority) return;

            // The 65-degree half angle gives a 130-degree cone. With line-of-sight filtering off,
            // walls do not block the hit, and the distinct-entity filter keeps one hurt box per
            // enemy so none is hit twice.
            var search = new BullseyeSearch
            {
                teamMaskFilter = TeamMask.GetEnemyTeams(Team),
                filterByLoS = false,
                searchOrigin = transform.position,
                searchDirection = FlatForward,
                maxDistanceFilter = Range, maxAngleFilter = HalfAngle,
                sortMode = BullseyeSearch.SortMode.Distance,
                filterByDistinctEntity = true,
            };
            search.RefreshCandidates();
            search.FilterOutGameObject(gameObject);

            // One crit roll applies to every target of this rake.
            bool crit = RollCrit();
            foreach (var hurtBox in search.GetResults())
            {
                var health = hurtBox ? hurtBox.healthComponent : null;
                if (!health) continue;
                var info = new DamageInfo
                {
                    attacker = gameObject, inflictor = gameObject,
                    damage = damageStat * ModConfig.SwipeDamage.Value,
                    crit = crit, procCoefficient = 1f, position = hurtBox.transform.position,
                    force = FlatForward * 2200f + Vector3.up * 700f,
                    damageColorIndex = DamageColorIndex.Default, damageType = DamageType.Generic,
                };
                health.TakeDamage(info);
                // On-hit item effects run only when the damage was not rejected.
                if (!info.rejected && GlobalEventManager.instance)
                {
                    GlobalEventManager.instance.OnHitEnemy(info, health.gameObject);
                    GlobalEventManager.instance.OnHitAll(info, health.gameObject);
                }
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
