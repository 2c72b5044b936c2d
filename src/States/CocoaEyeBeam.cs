/*
 * A beam attack that, after a windup, fires two parallel beams, one through each eye, that turn
 * toward the nearest living enemy and damage players on a tick timer. Each physics step it also
 * shoves players out of a forcefield around the body. OnEnter reads the windup and duration from
 * config, picks a target and opens the field. FixedUpdate pushes players, retargets when needed,
 * turns the aim, cuts each beam with BeamEnd and redraws it, and on the server damages along both
 * segments through DamageAlong. OnExit clears the beams and closes the field. The two push
 * dictionaries share keys and are filled and emptied together.
 */
using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace CocoaBoss.States
{
    /// Telegraphed twin gaze beam. Both eyes whir up, hold, then fire two
    /// parallel beams that track the target at a limited turn rate.
    public class CocoaEyeBeam : CocoaBaseState
    {
        const float Range = 160f;
        const float BeamRadius = 1.6f;
        const float PushDistance = 5f;
        const float PushTime = 0.25f;
        const float FieldRadius = 11f;

        /// <summary>
        /// tickTimer starts at zero, so the first damage tick lands on the first server step after
        /// the windup ends.
        /// </summary>
        float windup, duration, tickTimer;
        Vector3 aimDir;
        CharacterBody target;
        CocoaSuperVisuals visuals;
        ForcefieldBubble field;
        /// <summary>
        /// Maps each shoved body to the Time.time at which its push stops. A body already listed is
        /// skipped, so each push runs its full PushTime before another can start.
        /// </summary>
        readonly Dictionary<CharacterBody, float> pushUntil = new Dictionary<CharacterBody, float>();
        readonly Dictionary<CharacterBody, Vector3> pushDir = new Dictionary<CharacterBody, Vector3>();

        protected override CocoaSuperVisuals.Look AttackLook => CocoaSuperVisuals.Look.Super;
        protected override float Watchdog => ModConfig.EyeBeamWindup.Value + ModConfig.EyeBeamDuration.Value + 2f;

        public override void OnEnter()
        {
            base.OnEnter();
            windup = ModConfig.EyeBeamWindup.Value;
            duration = ModConfig.EyeBeamDuration.Value;
            var model = GetModelTransform();
            if (model) visuals = model.GetComponent<CocoaSuperVisuals>();
            Anim?.SetPose(CocoaAnimator.Pose.Beam, windup + duration, 0.5f);
            target = NearestEnemy(transform.position, Team);
            // The aim runs from the midpoint of the eyes to the target's core, or along the flat
            // forward when there is no target.
            aimDir = target ? (target.corePosition - EyeMid()).normalized : FlatForward;
            StopMoving();

            if (NetworkServer.active)
            {
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "COCOA_EYEBEAM_WARNING" });
                // The cooldown counts from the end of the beam.
                if (Phase) Phase.nextEyeBeamTime = Time.time + windup + duration + ModConfig.EyeBeamCooldown.Value;
            }
            Util.PlaySound("Play_golem_laser_charge", gameObject);
            Safe(() => field = Vfx.Forcefield(characterBody && characterBody.coreTransform ? characterBody.coreTransform : transform,
                FieldRadius, new Color(1f, 0.82f, 0.32f)));
        }

        /// Radial shove for anyone inside the gaze radius while it fires.
        void PushPlayers()
        {
            float now = Time.time;
            foreach (var tc in TeamComponent.GetTeamMembers(TeamIndex.Player))
            {
                var b = tc ? tc.body : null;
                // Only bodies this machine has authority over are moved, so each client pushes its
                // own player; bodies still mid-push are skipped.
                if (!b || !b.hasEffectiveAuthority || !b.characterMotor || pushUntil.ContainsKey(b)) continue;
                Vector3 rel = b.corePosition - transform.position; rel.y = 0f;
                float d = rel.magnitude;
                if (d >= FieldRadius) continue;   // only inside the forcefield
                pushUntil[b] = now + PushTime;
                // A player almost exactly at the centre, under 0.1 units away, is pushed opposite
                // the facing instead of dividing by a near-zero distance.
                pushDir[b] = d > 0.1f ? rel / d : -FlatForward;
                if (field) field.Pulse();
            }
            // Finished entries are gathered and removed after the loop, because a Dictionary
            // cannot change while it is enumerated.
            var done = new List<CharacterBody>();
            foreach (var kv in pushUntil)
            {
                var b = kv.Key;
                if (!b || !b.characterMotor || now > kv.Value) { done.Add(b); continue; }
                // PushDistance over PushTime is 5 / 0.25 = 20 units per second, about 5 units in
                // all over the quarter second.
                b.characterMotor.rootMotion += pushDir[b] * (PushDistance / PushTime) * Time.fixedDeltaTime;
                Vector3 v = b.characterMotor.velocity;
                // If the player's velocity heads back toward the centre, that inward part is
                // removed; sideways and outward motion stay.
                if (Vector3.Dot(v, pushDir[b]) < 0f)
                { v -= pushDir[b] * Vector3.Dot(v, pushDir[b]); b.characterMotor.velocity = v; }
            }
            foreach (var b in done) { pushUntil.Remove(b); pushDir.Remove(b); }
        }

        Vector3 EyeMid()
        {
            // Without visuals, both eyes fall back to one point 3 units above the origin, so the
            // two beams overlap.
            if (!visuals) return transform.position + Vector3.up * 3f;
            return (visuals.EyeL + visuals.EyeR) * 0.5f;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            StopMoving();
            PushPlayers();
            bool firing = fixedAge >= windup;
            float charge = Mathf.Clamp01(fixedAge / windup);
            // A missing or dead target is replaced by the nearest enemy; if none exists, the aim
            // stays where it is.
            if (!target || !target.healthComponent || !target.healthComponent.alive)
                target = NearestEnemy(transform.position, Team);
            if (target)
            {
                Vector3 want = (target.corePosition - EyeMid()).normalized;
                // The aim turns at 160 degrees per second during the windup and at 28 once firing;
                // with a 0.02 s step, that is 0.56 degrees per step while firing.
                float rate = (firing ? 28f : 160f) * Mathf.Deg2Rad * Time.fixedDeltaTime;
                aimDir = Vector3.RotateTowards(aimDir, want, rate, 0f).normalized;
                FaceTowards(transform.position + aimDir, firing ? 28f : 160f);
            }
            if (Anim) Anim.beamCharge = firing ? 1f : charge;

            // Each beam runs from behind the head through one eye; the arena
            // cover and the world cut it short.
            Vector3 eyeL = visuals ? visuals.EyeL : EyeMid();
            Vector3 eyeR = visuals ? visuals.EyeR : EyeMid();
            Vector3 endL = BeamEnd(BehindEyes(eyeL), eyeL, aimDir);
            Vector3 endR = BeamEnd(BehindEyes(eyeR), eyeR, aimDir);
            Safe(() => visuals?.DrawBeams(true, endL, endR, charge, firing));

            if (firing && NetworkServer.active)
            {
                tickTimer -= Time.fixedDeltaTime;
                if (tickTimer <= 0f)
                {
                    // The interval is one over the configured rate, floored at one tick per
                    // second; 5 ticks per second gives 0.2 s between hits.
                    tickTimer = 1f / Mathf.Max(1f, ModConfig.EyeBeamTicksPerSecond.Value);
                    DamageAlong(eyeL, endL, eyeR, endR);
                }
            }
            // True only on the first step whose age crosses the windup, so the fire sound plays
            // once.
            if (firing && fixedAge - Time.fixedDeltaTime < windup)
                Util.PlaySound("Play_golem_laser_fire", gameObject);

            if (isAuthority && fixedAge >= windup + duration)
                outer.SetNextStateToMain();
        }

        /// A point on Cocoa's vertical axis, level with a given eye.
        Vector3 BehindEyes(Vector3 eye)
            => new Vector3(transform.position.x, eye.y, transform.position.z);

        static Vector3 BeamEnd(Vector3 back, Vector3 from, Vector3 dir)
        {
            // If the cover already lies between the head and the eye, the beam
            // ends there.
            Vector3 delta = from - back;
            float dist = delta.magnitude;
            if (dist > 0.01f && CocoaArena.CoverHit(back, delta / dist, dist, out float cut))
                return back + delta / dist * cut;
            // Otherwise it runs along the aim until the world or the cover stops it.
            float max = Range;
            // The raycast tests only the world layer and ignores triggers, so bodies never stop
            // the beam; the cover check then keeps the shorter length.
            if (Physics.Raycast(from, dir, out var rhit, Range, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                max = rhit.distance;
            if (CocoaArena.CoverHit(from, dir, max, out float t)) max = t;
            return from + dir * max;
        }

        void DamageAlong(Vector3 aL, Vector3 bL, Vector3 aR, Vector3 bR)
        {
            // Keeps a body from being damaged twice in one tick, so a player inside both beams
            // takes a single hit.
            var seen = new HashSet<HealthComponent>();
            foreach (var tc in TeamComponent.GetTeamMembers(TeamIndex.Player))
            {
                var b = tc ? tc.body : null;
                if (!b || !b.healthComponent || !b.healthComponent.alive || seen.Contains(b.healthComponent)) continue;
                // Adding the body radius counts a hit once the body's edge, not just its centre,
                // is within the beam.
                float r = BeamRadius + b.radius;
                Vector3 p = b.corePosition;
                // Either beam counts.
                if (DistToSegment(p, aL, bL) > r && DistToSegment(p, aR, bR) > r) continue;
                seen.Add(b.healthComponent);
                var info = new DamageInfo
                {
                    attacker = gameObject, inflictor = gameObject,
                    damage = damageStat * ModConfig.EyeBeamDamagePerTick.Value,
                    crit = RollCrit(), procCoefficient = 0.5f, position = p,
                    force = aimDir * 400f,
                    damageColorIndex = DamageColorIndex.Default,
                    damageType = DamageType.Generic
                };
                b.healthComponent.TakeDamage(info);
                if (!info.rejected && GlobalEventManager.instance)
                {
                    GlobalEventManager.instance.OnHitEnemy(info, b.gameObject);
                    GlobalEventManager.instance.OnHitAll(info, b.gameObject);
                }
            }
        }

        static float DistToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            // t projects p onto the segment, clamped to 0..1, so points past either end measure to
            // the nearest endpoint; the Max avoids dividing by zero on a zero-length beam.
            // Example: a=(0,0,0), b=(10,0,0), p=(15,3,0) gives t=1 and a distance of 3.
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / Mathf.Max(1e-4f, ab.sqrMagnitude));
            return Vector3.Distance(p, a + ab * t);
        }

        public override void OnExit()
        {
            // The same call as in FixedUpdate, with the first flag false and no ends.
            Safe(() => visuals?.DrawBeams(false, Vector3.zero, Vector3.zero, 0f, false));
            if (field) field.Close();
            if (Anim) Anim.beamCharge = 0f;
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
