using System.Collections.Generic;
using EntityStates;
using KinematicCharacterController;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace CocoaBoss.States
{
    /// <summary>The signature move. Cocoa rises, shields herself, and calls four star-children from the sky. The
    /// first comes down at her and she compresses it into her cookie - and eats it. The next three are caught and
    /// circle her, then are handed to the throw state.</summary>
    public class CocoaMeteor : CocoaBaseState
    {
        private const float RiseTime = 1.4f;
        /// <summary>
        /// A shared counter across casts, so each ritual spreads its sky points at a fresh angle.
        /// </summary>
        internal static int count;
        private const float MeteorStart = 1.4f;
        private const float MeteorArrive = 4.6f;
        private const float CompressEnd = 6.2f;
        private const float EatAt = 7.1f;
        private const float CatchStart = 7.5f, CatchStagger = 0.35f, CatchTime = 2.4f;
        /// <summary>
        /// The hand-off happens 0.35 s after the last catch (7.5 + 2×0.35 + 2.4 = 10.6) completes.
        /// </summary>
        private const float ThrowAt = 10.6f;

        private Vector3 start, top;
        private Vector3 meteorFrom;
        private MeteorVisual meteor;
        private GameObject cookie;
        private readonly MeteorVisual[] caught = new MeteorVisual[3];
        private readonly Vector3[] caughtFrom = new Vector3[3];
        private readonly List<LineRenderer> tendrils = new List<LineRenderer>();
        private bool spawned, compressed, eaten, handedOff;
        private CocoaSuperVisuals visuals;
        private int seq;

        protected override CocoaSuperVisuals.Look AttackLook => CocoaSuperVisuals.Look.Human;
        protected override float Watchdog => 15f;

        public override void OnEnter()
        {
            base.OnEnter();
            var tr = GetModelTransform();
            if (tr) visuals = tr.GetComponent<CocoaSuperVisuals>();
            // The 999 s pose length keeps the pose held for the whole state.
            Anim?.SetPose(CocoaAnimator.Pose.Telekinesis, 999f, 0.5f);
            start = transform.position;
            top = CocoaArena.Center + Vector3.up * 19.5f;
            seq = count++;
            meteorFrom = SkyPoint(0);
            if (characterMotor)
            {
                characterMotor.useGravity = false;
                characterMotor.velocity = Vector3.zero;
                characterMotor.Motor.ForceUnground(0.1f);
            }
            StopMoving();

            if (NetworkServer.active && Phase)
            {
                // Invulnerability carries over into the throw when the hand-off happens; it is
                // cleared here only when the state ends without one.
                Phase.invulnerable = true;
                Phase.meteorStartedAt = Time.time;
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "COCOA_METEOR_WARNING" });
            }
            if (visuals) Safe(() => visuals.RitualShield = Vfx.Forcefield(characterBody && characterBody.coreTransform ? characterBody.coreTransform : transform, 12f, new Color(0.7f, 0.35f, 1f)));
            Util.PlaySound("Play_golem_laser_charge", gameObject);
        }

        /// <summary>Where the Nth star-child holds station in the sky - high over the inner arena, spread apart.</summary>
        private Vector3 SkyPoint(int i)
        {
            // 137.5° between casts spreads successive rituals around the circle; example: seq 1, i
            // 0 gives 177.5°.
            float angle = (seq * 137.5f + 40f + i * 97f) * Mathf.Deg2Rad;
            return top + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (210f + i * 25f) + Vector3.up * (110f + i * 15f);
        }

        /// <summary>Ring slot positions over Cocoa while she holds. Static, so the revolve state and the visuals agree.</summary>
        internal static Vector3 OrbitPoint(Vector3 center, int i, float time) =>
            center + Quaternion.Euler(0f, i * 120f + time * 35f, 0f) * Vector3.forward * 12f + Vector3.up * (4f + Mathf.Sin(time * 2f + i) * 1f);

        /// <summary>
        /// The first meteor stops 10 units in front of and 4 above the top point.
        /// </summary>
        private Vector3 HoldPoint => top + FlatForward * 10f + Vector3.up * 4f;

        private Vector3 Mouth()
        {
            var locator = GetModelChildLocator();
            var mouth = locator ? locator.FindChild("Mouth") : null;
            return mouth ? mouth.position : transform.position + Vector3.up * 8f;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            float t = fixedAge;
            StopMoving();

            // Rise to the roof and hang there.
            Vector3 pos = t < RiseTime ? Vector3.Lerp(start, top, Mathf.SmoothStep(0f, 1f, t / RiseTime)) : top + Vector3.up * Mathf.Sin(t * 2f) * 0.4f;
            if (isAuthority && characterMotor) { characterMotor.Motor.SetPosition(pos, true); characterMotor.velocity = Vector3.zero; }
            Vector3 lookAt = meteor ? meteor.transform.position : HoldPoint;
            FaceTowards(lookAt, 90f);

            // The first star-child: a long, visible, ominous descent toward her.
            if (!spawned && t >= MeteorStart)
            {
                spawned = true;
                Safe(() => meteor = Vfx.Meteor(meteorFrom));
                // A plexus of dark current around her - the magic visibly working before the meteor arrives.
                Safe(() => { for (int i = 0; i < 3; i++) tendrils.Add(Vfx.Tendril()); });
            }

            if (meteor && !compressed)
            {
                float f = Mathf.Clamp01((t - MeteorStart) / (MeteorArrive - MeteorStart));
                // Fast at first, slowing into the hold point.
                float fEase = 1f - Mathf.Pow(1f - f, 2.4f);
                // The meteor shakes only once it has arrived, while it is compressing.
                meteor.transform.position = Vector3.Lerp(meteorFrom, HoldPoint, fEase) + Random.insideUnitSphere * (f >= 1f ? 0.3f : 0f);
                if (t >= MeteorArrive) meteor.Compress(Mathf.Clamp01((t - MeteorArrive) / (CompressEnd - MeteorArrive)));
                if (t >= CompressEnd)
                {
                    compressed = true;
                    var at = meteor.transform.position;
                    Destroy(meteor.gameObject);
                    Safe(() =>
                    {
                        cookie = Vfx.Cookie(at);
                        Vfx.Flash(at, new Color(1f, 0.8f, 0.45f), 40f, 8f, 0.5f);
                        Vfx.Burst(at, new Color(1f, 0.7f, 0.3f), new Color(1f, 0.95f, 0.7f), 60, new Vector2(4f, 14f), new Vector2(0.3f, 0.9f), new Vector2(0.4f, 1f));
                    });
                    Util.PlaySound("Play_UI_item_pickup", gameObject);
                }
            }
            if (cookie && !eaten)
            {
                float g = Mathf.Clamp01((t - CompressEnd) / (EatAt - CompressEnd));
                // Squaring g makes the pull toward the mouth start slow and snap shut near EatAt.
                cookie.transform.position = Vector3.Lerp(cookie.transform.position, Mouth(), g * g);
                cookie.transform.Rotate(0f, 360f * Time.fixedDeltaTime, 0f);
            }

            // Eaten - she reclaims her cookie's core as health.
            if (!eaten && t >= EatAt)
            {
                eaten = true;
                if (cookie) Destroy(cookie);
                Util.PlaySound("Play_beetle_queen_attack1", gameObject);
                Safe(() => Vfx.Flash(Mouth(), new Color(0.5f, 1f, 0.5f), 40f, 6f, 0.6f));
                // The heal happens on the server only, and never revives a dead boss.
                if (NetworkServer.active && healthComponent && healthComponent.alive)
                {
                    // Example: at 20% with 10000 full health, 2000 is healed.
                    healthComponent.Heal(healthComponent.fullHealth * ModConfig.MeteorHealPercent.Value / 100f, default, true);
                    Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "COCOA_METEOR_EAT" });
                }
            }

            // Three more star-children come down; each is caught in the air and wheeled around her in a slow
            // orbit, staggered one after another.
            for (int i = 0; i < 3; i++)
            {
                float t0 = CatchStart + i * CatchStagger;
                if (t < t0) continue;
                if (!caught[i])
                {
                    caughtFrom[i] = SkyPoint(i + 1);
                    int idx = i;
                    Safe(() => caught[idx] = Vfx.Meteor(caughtFrom[idx]));
                    // If spawning failed, it is retried on the next tick rather than touching a
                    // null entry.
                    if (!caught[i]) continue;
                }
                float f = Mathf.Clamp01((t - t0) / CatchTime);
                float fEase = 1f - Mathf.Pow(1f - f, 2.4f);
                // Each piece eases from its sky point into its moving orbit slot, so it arrives
                // already circling.
                caught[i].transform.position = Vector3.Lerp(caughtFrom[i], OrbitPoint(top, i, t), fEase);
            }

            // Tendrils reach for the meteor or cookie until it's eaten, then for each held piece.
            for (int i = 0; i < tendrils.Count; i++)
            {
                var line = tendrils[i];
                if (!line) continue;
                Vector3? target = eaten ? (caught[i] ? (Vector3?)caught[i].transform.position : null)
                                        : (meteor ? (Vector3?)meteor.transform.position : cookie ? (Vector3?)cookie.transform.position : null);
                // Before eating, only two tendrils reach for the meteor; afterwards, tendril i
                // follows caught piece i.
                line.enabled = target.HasValue && i < (eaten ? 3 : 2);
                if (!line.enabled) continue;
                Vector3 from = transform.position + Vector3.up * 10f + FlatForward * 3f
                    + Vector3.Cross(Vector3.up, FlatForward) * (i == 0 ? -3.5f : i == 1 ? 3.5f : 0f);
                for (int p = 0; p < line.positionCount; p++)
                {
                    // positionCount must be at least 2, otherwise this divides by zero.
                    float f = p / (float)(line.positionCount - 1);
                    var pos2 = Vector3.Lerp(from, target.Value, f);
                    // The end points are kept fixed; only the interior points jitter.
                    if (p > 0 && p < line.positionCount - 1) pos2 += Random.insideUnitSphere * 0.9f;
                    line.SetPosition(p, pos2);
                }
            }

            if (isAuthority && t >= ThrowAt)
            {
                handedOff = true;
                if (visuals)
                {
                    visuals.HeldMeteors.Clear();
                    // The visuals take ownership of the pieces, so OnExit does not destroy them.
                    visuals.HeldMeteors.AddRange(caught);
                }
                outer.SetNextState(new CocoaMeteorThrow { land = start, impacts = PickImpacts(), top = top });
            }
        }

        /// <summary>One impact zone per star-child, each led onto a living survivor in turn. With nobody to aim at,
        /// three random points across the arena.</summary>
        private Vector3[] PickImpacts()
        {
            var targets = new List<CharacterBody>();
            foreach (TeamComponent member in TeamComponent.GetTeamMembers(TeamIndex.Player))
            {
                var body = member ? member.body : null;
                if (body && body.healthComponent && body.healthComponent.alive) targets.Add(body);
            }
            // Each impact leads the target by its horizontal velocity, a little further for each piece.
            var impacts = new Vector3[3];
            for (int i = 0; i < 3; i++)
            {
                Vector3 pos;
                if (targets.Count > 0)
                {
                    // With fewer than three players, targets are reused in turn.
                    var b = targets[i % targets.Count];
                    Vector3 v = b.characterMotor ? b.characterMotor.velocity : Vector3.zero;
                    v.y = 0f;
                    // The lead grows with each piece (0.6, 1.3, 2.0 × velocity) and is capped at
                    // 12 units.
                    v = Vector3.ClampMagnitude(v * (0.6f + i * 0.7f), 12f);
                    Vector2 j = Random.insideUnitCircle * 3f;
                    pos = b.footPosition + v + new Vector3(j.x, 0f, j.y);
                }
                else
                {
                    float a = Random.Range(0f, Mathf.PI * 2f);
                    pos = CocoaArena.Center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * Random.Range(15f, 40f);
                }
                // Snap to the floor below; with no floor there, push the point off the chasm at arena height.
                if (Physics.Raycast(pos + Vector3.up * 8f, Vector3.down, out RaycastHit floor, 90f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) pos = floor.point;
                else { pos = ArenaSplit.OffChasm(pos, 4f); pos.y = CocoaArena.Center.y; }
                impacts[i] = pos;
            }
            return impacts;
        }

        public override void OnExit()
        {
            if (meteor) Destroy(meteor.gameObject);
            if (cookie) Destroy(cookie);
            foreach (var line in tendrils) if (line) Destroy(line.gameObject);
            // Cut off late in the catch: leave the held pieces with the visuals anyway.
            if (!handedOff && fixedAge >= 10f && visuals)
            {
                handedOff = true;
                visuals.HeldMeteors.Clear();
                visuals.HeldMeteors.AddRange(caught);
            }
            // Without a hand-off, this state undoes its own shield, gravity and invulnerability,
            // and starts the cooldown.
            if (!handedOff)
            {
                foreach (var m in caught) if (m) Destroy(m.gameObject);
                if (visuals && visuals.RitualShield) visuals.RitualShield.Close();
                if (characterMotor) characterMotor.useGravity = true;
                if (NetworkServer.active && Phase) { Phase.invulnerable = false; Phase.nextMeteorTime = Time.time + ModConfig.MeteorInterval.Value; }
            }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
