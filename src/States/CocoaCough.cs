/*
 * A boss attack that holds still, turns toward where the nearest enemy stood on entry, and at a
 * fixed moment hits every enemy inside a forward cone, then leaves four gas clouds. OnEnter fixes
 * the aim point and, on the server, sets the cough cooldown on the shared phase object.
 * FixedUpdate turns until the hit time, fires once, then hands back to the main state when the
 * duration runs out. The effects and sound play on every machine, but the damage and the gas come
 * only from the server through Blast.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace CocoaBoss.States
{
    /// Toxic cough: a 35-degree cone from the mouth hits players, then gas
    /// clouds are left on the ground ahead of Cocoa.
    public class CocoaCough : CocoaBaseState
    {
        const float Duration = 1.7f;
        const float HitAt = 0.95f;
        const float ConeHalfAngle = 35f;

        /// <summary>
        /// Guards the one-shot hit, so it runs only on the first FixedUpdate at or past HitAt.
        /// </summary>
        bool fired;
        Vector3 aimPoint;

        protected override CocoaSuperVisuals.Look AttackLook => CocoaSuperVisuals.Look.Mecha;
        protected override float Watchdog => 4f;

        public override void OnEnter()
        {
            base.OnEnter();
            Anim?.SetPose(CocoaAnimator.Pose.Cough, Duration, HitAt);
            // With no enemy found, the aim point is a spot 15 units ahead on the flat forward, so
            // the turning and the gas spacing still have something to go by.
            var target = NearestEnemy(transform.position, Team);
            // Remember where the nearest enemy stood.
            aimPoint = target ? target.footPosition : transform.position + FlatForward * 15f;
            // The cooldown counts from the start of the cough, and only the server writes it.
            if (NetworkServer.active && Phase) Phase.nextCoughTime = Time.time + ModConfig.CoughCooldown.Value;
            StopMoving();
        }

        Vector3 Mouth()
        {
            var cl = GetModelChildLocator();
            var t = cl ? cl.FindChild("Mouth") : null;
            // Fallback: just ahead of the body.
            return t ? t.position : transform.position + FlatForward * 7f;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            StopMoving();
            // Turning stops at HitAt, so the cone fires along whatever flat forward the body has
            // reached by then, not straight at the aim point.
            if (fixedAge < HitAt) FaceTowards(aimPoint, 200f);
            if (!fired && fixedAge >= HitAt)
            {
                fired = true;
                Vector3 mouth = Mouth(), fwd = FlatForward;
                Safe(() => Vfx.Burst(mouth + fwd * 4f, new Color(0.45f, 1f, 0.3f, 0.9f), new Color(0.15f, 0.5f, 0.1f, 0.8f),
                    140, new Vector2(10f, 32f), new Vector2(1.5f, 4f), new Vector2(0.6f, 1.4f)));
                Safe(() => Vfx.Flash(mouth + fwd * 6f, new Color(0.4f, 1f, 0.3f), 30f, 6f, 0.5f));   // the mouth opens
                Util.PlaySound("Play_beetle_queen_attack1", gameObject);
                // The effects above play on each machine; only the server applies damage and
                // spawns the gas.
                if (NetworkServer.active) Blast(mouth, fwd);
            }
            if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
        }

        void Blast(Vector3 mouth, Vector3 fwd)
        {
            float range = ModConfig.CoughRange.Value;
            // Any enemy-team body within range and within 35 degrees either side of forward is
            // hit, even behind walls since line of sight is not checked, with one result per
            // entity.
            var search = new BullseyeSearch
            {
                teamMaskFilter = TeamMask.GetEnemyTeams(Team),
                filterByLoS = false,
                // Searched from below the body origin.
                searchOrigin = transform.position + Vector3.down * GroundDrop,
                searchDirection = fwd,      // straight ahead
                maxDistanceFilter = range,
                maxAngleFilter = ConeHalfAngle,
                sortMode = BullseyeSearch.SortMode.Distance,
                filterByDistinctEntity = true
            };
            search.RefreshCandidates();
            search.FilterOutGameObject(gameObject);
            // One crit roll is shared by every target of this cough.
            bool crit = RollCrit();
            foreach (var hb in search.GetResults())
            {
                var hc = hb ? hb.healthComponent : null;
                if (!hc) continue;
                var info = new DamageInfo
                {
                    attacker = gameObject, inflictor = gameObject,
                    damage = damageStat * ModConfig.CoughDamageCoefficient.Value,
                    crit = crit, procCoefficient = 1f, position = hb.transform.position,
                    force = fwd * 1500f + Vector3.up * 500f,
                    damageColorIndex = DamageColorIndex.Poison, damageType = DamageType.Generic
                };
                hc.TakeDamage(info);
                // Hit and proc events fire only for damage that was not rejected.
                if (!info.rejected && GlobalEventManager.instance)
                {
                    GlobalEventManager.instance.OnHitEnemy(info, hc.gameObject);
                    GlobalEventManager.instance.OnHitAll(info, hc.gameObject);
                }
            }

            // The gas needs the phase object, so without one only the cone damage happens.
            if (!Phase) return;
            // Gas: the flat distance to the remembered aim point, clamped, sets how
            // far ahead the clouds go: a close-in puff, the main cloud, two side puffs.
            Vector3 toAim = aimPoint - transform.position; toAim.y = 0f;
            // Example with a range of 20: an aim point 5 away clamps to 8, so near and the main
            // cloud both sit at 8 and the side puffs at 6. An aim point 40 away clamps to 24,
            // giving near 12 and side puffs at 18, turned 28 degrees each way.
            float len = Mathf.Clamp(toAim.magnitude, 8f, range * 1.2f);
            float near = Mathf.Min(12f, len);   // close-in puff
            Phase.SpawnGas(transform.position + fwd * near);
            Phase.SpawnGas(transform.position + fwd * len);
            Phase.SpawnGas(transform.position + Quaternion.Euler(0f, 28f, 0f) * fwd * (len * 0.75f));
            Phase.SpawnGas(transform.position + Quaternion.Euler(0f, -28f, 0f) * fwd * (len * 0.75f));
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
