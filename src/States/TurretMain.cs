/*
 * Runs a stationary turret in a single state for its whole life. On entry it derives a starting
 * aim and a warm-up time from the body's network id, and builds the beam and light visuals. Each
 * fixed tick it holds still and turns its aim toward the nearest living player at a configured
 * rate. Once warm, on the server, it damages every 0.2 s each player near the beam segment. The
 * segment ends at world geometry or a cover slab. Update draws the beam, thin and growing while
 * warming, and OnExit destroys the visuals.
 */
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using EntityStates;

namespace CocoaBoss.States
{
    /// <summary>
    /// Countdown turret: stands its ground, turns slowly toward the nearest player, warms up,
    /// then fires a sustained beam that does percent-of-max-health per second and needs LOS.
    /// </summary>
    public class TurretMain : BaseState
    {
        private const float Range = 260f;
        private const float BeamRadius = 0.9f;
        /// <summary>
        /// Damage interval. Each hit is scaled by it, so damage per second stays at the configured
        /// percent.
        /// </summary>
        private const float Tick = 0.2f;
        private static readonly Color Laser = new Color(1f, 0.25f, 0.45f);
        private Vector3 aim;
        private float warm;
        private float tick;
        private LineRenderer beam;
        private LineRenderer core;
        private Light glow;
        private Transform mouth;
        private CocoaAnimator anim;

        public override void OnEnter()
        {
            base.OnEnter();
            var model = GetModelTransform();
            if (model) anim = model.GetComponent<CocoaAnimator>();
            mouth = GetModelChildLocator() ? GetModelChildLocator().FindChild("Mouth") : null;
            anim?.SetPose(CocoaAnimator.Pose.Beam, 999f);
            // The network id seeds both the side offset and the warm-up time; without a body it is
            // 0.
            uint v = characterBody ? characterBody.netId.Value : 0;
            // Starts aimed at the arena center, with a personal side offset.
            Vector3 toCenter = CocoaArena.Center - transform.position; toCenter.y = 0;
            var offRng = new System.Random((int)v * 7919 + 17);
            // Side offset is spread between −45 and 45 degrees.
            float off = (float)(offRng.NextDouble() * 90.0 - 45.0);
            // Falls back to world forward when the turret stands on the centre itself.
            aim = Quaternion.Euler(0f, off, 0f) * (toCenter.sqrMagnitude > 0.01f ? toCenter.normalized : Vector3.forward);
            if (isAuthority && characterDirection) characterDirection.forward = aim;
            // Warm-up is 2.2 s plus 0.35 per step of id mod 7, giving 2.2 to 4.3 s; id 10 gives 10
            // % 7 = 3, so 3.25 s.
            warm = 2.2f + (v % 7) * 0.35f;   // staggered lock-on per unit
            try
            {
                // Beam, bright core and a point light at the far end.
                beam = CosmicFx.Beam("TurretLaser", new Color(Laser.r, Laser.g, Laser.b, 0.75f), 1.6f);
                core = CosmicFx.Beam("TurretLaserCore", new Color(1f, 0.85f, 0.9f, 0.95f), 0.5f);
                glow = new GameObject("TurretGlow").AddComponent<Light>();
                glow.type = LightType.Point;
                glow.color = Laser;
                glow.range = 10f;
                glow.intensity = 2f;
                glow.shadows = LightShadows.None;
            }
            catch (Exception e) { Log.Warning("Turret laser visual failed: " + e.Message); }
        }

        private Vector3 Origin()
        {
            Vector3 o = mouth ? mouth.position : transform.position + Vector3.up;
            // The beam starts 0.6 units ahead of the mouth, horizontally.
            return o + new Vector3(aim.x, 0f, aim.z).normalized * 0.6f;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            float dt = Time.fixedDeltaTime;
            if (inputBank) inputBank.moveVector = Vector3.zero;
            // Vertical velocity is kept so the turret can still fall.
            if (characterMotor) characterMotor.velocity = new Vector3(0f, characterMotor.velocity.y, 0f);

            Vector3 origin = Origin();
            // Track the nearest alive player, but slowly.
            CharacterBody best = null;
            float bestD = float.MaxValue;
            foreach (var tc in TeamComponent.GetTeamMembers(TeamIndex.Player))
            {
                var b = tc ? tc.body : null;
                if (!b || !b.healthComponent || !b.healthComponent.alive) continue;
                // Nearness is measured from the beam origin, not from the body.
                float d = (b.corePosition - origin).sqrMagnitude;
                if (d < bestD) { bestD = d; best = b; }
            }
            if (best)
            {
                Vector3 want = (best.corePosition - origin).normalized;
                // TurretTurnRate is read every tick, in degrees per second.
                float step = ModConfig.TurretTurnRate.Value * Mathf.Deg2Rad * dt;
                aim = Vector3.RotateTowards(aim, want, step, 0f);
            }
            if (isAuthority && characterDirection)
            {
                Vector3 flat = new Vector3(aim.x, 0f, aim.z);
                if (flat.sqrMagnitude > 0.01f) characterDirection.forward = flat.normalized;
            }
            if (inputBank) inputBank.aimDirection = aim;
            // beamCharge ramps from 0 to 1 over the warm-up.
            if (anim) anim.beamCharge = Mathf.Clamp01(fixedAge / warm);

            bool lit = fixedAge >= warm;
            // Aiming runs on every peer; only the server deals damage, and only once warm.
            if (!NetworkServer.active || !lit) return;

            tick -= dt;
            // tick starts at 0, so the first lit tick already deals damage.
            if (tick > 0f) return;
            tick = Tick;
            Vector3 end = BeamEnd(origin);
            foreach (var tc in TeamComponent.GetTeamMembers(TeamIndex.Player))
            {
                var b = tc ? tc.body : null;
                if (!b || !b.healthComponent || !b.healthComponent.alive) continue;
                // A player is hit when their core is within their radius plus 0.9 of the segment.
                // Damage is full combined health × percent / 100 × 0.2; at 1000 health and 5
                // percent that is 10 per tick, 50 per second. It bypasses armor and block and
                // triggers no procs.
                if (CocoaAfterimageRush.DistToSegment(b.corePosition, origin, end) > b.radius + BeamRadius) continue;
                // percent of max health per second, through the normal damage pipeline
                b.healthComponent.TakeDamage(new DamageInfo
                {
                    attacker = gameObject, inflictor = gameObject, position = b.corePosition,
                    crit = false, procCoefficient = 0f,
                    damage = b.healthComponent.fullCombinedHealth * (ModConfig.TurretBeamPercent.Value / 100f) * Tick,
                    damageColorIndex = DamageColorIndex.Default,
                    damageType = DamageType.BypassArmor | DamageType.BypassBlock
                });
            }
        }

        private Vector3 BeamEnd(Vector3 origin)
        {
            float len = Range;
            // Raycasts against the world layer only and ignores triggers; a miss keeps the full
            // 260.
            if (Physics.Raycast(origin, aim, out RaycastHit hit, Range, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                len = hit.distance;
            // A cover slab stops the shot before either the wall or the boss.
            if (CocoaArena.CoverHit(origin, aim, len, out float cover)) len = Mathf.Min(len, cover);
            return origin + aim * len;
        }

        public override void Update()
        {
            base.Update();
            if (!beam) return;
            bool lit = fixedAge >= warm;
            Vector3 o = Origin();
            // While warming, the beam grows from 4 to 60 units and ignores walls; Lerp clamps past
            // the end of the warm-up.
            Vector3 e = lit ? BeamEnd(o) : o + aim * Mathf.Lerp(4f, 60f, fixedAge / warm);
            // Thin 0.25 width while warming, full 1.6 once lit.
            float width = lit ? 1.6f : 0.25f;
            CosmicFx.SetBeam(beam, o, e, width, lit ? 0.15f : 0.4f);
            CosmicFx.SetBeam(core, o, e, width * 0.3f, 0.1f);
            beam.startColor = beam.endColor = new Color(Laser.r, Laser.g, Laser.b, lit ? 0.75f : 0.35f);
            if (glow)
            {
                glow.transform.position = e;
                // Flickers between 2 and 4 when lit and is dark while warming.
                glow.intensity = lit ? 3f + Mathf.Sin(Time.time * 30f) : 0f;
            }
        }

        public override void OnExit()
        {
            // Each visual is checked first, because creating them can fail on entry.
            if (beam) UnityEngine.Object.Destroy(beam.gameObject);
            if (core) UnityEngine.Object.Destroy(core.gameObject);
            if (glow) UnityEngine.Object.Destroy(glow.gameObject);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
