/*
 * Runs the boss's last sequence as three entity states plus a hand-stepped projectile, each driven
 * by a fixed timeline read from fixedAge. CocoaSuperTransform lifts the boss, spins it up, swaps
 * in the super form at 4.5 s, heals the missing health over two seconds, lands and returns to the
 * main state. CocoaFinaleState rises, pulls players in with tendrils, dissolves the arena, grants
 * flight, spirals down and then builds a giant head that fires FinaleMeteor objects at players in
 * turn until banish is requested or the timer runs out. Its OnExit hands the head to CocoaBanished
 * through the static headToSwallow field, and CocoaBanished sucks the boss and head into the eye
 * point, bursts, pushes players off and switches to CocoaAwaken. Boss movement is written only on
 * the authority; chat broadcasts, invulnerability and blast damage are server-only.
 */
using System;
using System.Collections.Generic;
using HG;
using UnityEngine;
using UnityEngine.Networking;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.Skills;
using RoR2.CharacterSpeech;
using RoR2.Navigation;
using R2API;
using KinematicCharacterController;
using EntityStates;

namespace CocoaBoss.States
{
    // =====================================================================
    //  CocoaFinale — the super's last move. She rises above the arena
    //  centre, pulls every player up towards her with tendrils, dissolves
    //  the arena and grants flight. She then spirals down to a resting
    //  point, becomes a giant head that fires meteors at the players one
    //  after another, and waits to be banished (or for the auto-banish
    //  timer to run out).
    // =====================================================================

    // ---------------------------------------------------------------
    //  State A — rise, pull, dive and the resting giant head.
    // ---------------------------------------------------------------
    public class CocoaFinaleState : CocoaBaseState
    {
        // Timeline in seconds since entering the state.
        private const float RiseEnd = 2.0f;
        /// <summary>
        /// PullStart comes before RiseEnd, so the pull overlaps the rise. The windows checked in
        /// FixedUpdate are: pull on [1, 7), dust at 2.6, flight at 7, dive on [7.5, 15), resting
        /// from 15 on.
        /// </summary>
        private const float PullStart = 1.0f;
        private const float DustAt = 2.6f;
        private const float FlyAt = 7.0f;
        private const float DiveStart = 7.5f;
        private const float DiveEnd = 15f;
        /// <summary>
        /// Used only to delay the first meteor: 2.6 + 0.8 = 3.4 s after resting begins.
        /// </summary>
        private const float HeadRise = 2.6f;

        /// <summary>
        /// Owned by this state: an entry is removed once it hits or runs out of range, and any left
        /// are destroyed in OnExit.
        /// </summary>
        private readonly List<FinaleMeteor> meteors = new List<FinaleMeteor>();
        /// <summary>
        /// One line per player body, created lazily in UpdateTendrils and destroyed in OnExit.
        /// </summary>
        private readonly Dictionary<CharacterBody, LineRenderer> tendrils = new Dictionary<CharacterBody, LineRenderer>();
        private Vector3 start, top, rest;
        /// <summary>
        /// One-shot latches: FixedUpdate keeps passing each event time on every later tick, so each
        /// flag makes its block run only once.
        /// </summary>
        private bool dusted, flying, resting, warned;
        /// <summary>
        /// Both are Time.time stamps, not fixedAge. nextBark starts at 0, so the first bark fires
        /// on the first tick at or after FlyAt.
        /// </summary>
        private float nextBark, nextShot;
        /// <summary>
        /// Advanced on every shot and taken modulo the current player count.
        /// </summary>
        private int shotIndex;
        private GiantHead head;
        private CocoaSuperVisuals visuals;

        // Downward spiral from the top point to the resting point: the radius
        // opens out quickly, then narrows back to the arena centre.
        private Vector3 DivePoint(float u)
        {
            // The clamp matters because FixedUpdate samples u + 0.01 for the facing tangent, which
            // can exceed 1 near the end.
            u = Mathf.Clamp01(u);
            // The sine term reaches full width at u = 1/3, and (1 - u)^1.15 shrinks it to zero at
            // u = 1. At u = 1/3: 80 × 1 × (2/3)^1.15 ≈ 50. Both ends have zero radius, so the path
            // starts exactly at top and ends exactly at rest.
            float radius = 80f * Mathf.Sin(Mathf.Min(u * 3f, 1f) * Mathf.PI * 0.5f) * Mathf.Pow(1f - u, 1.15f);
            // This is 4.5 full turns over the whole dive.
            float angle = u * Mathf.PI * 2f * 4.5f;
            // The power 1.25 makes the early descent slower than a straight lerp.
            float y = Mathf.Lerp(top.y, rest.y, Mathf.Pow(u, 1.25f));
            return new Vector3(CocoaArena.Center.x + Mathf.Cos(angle) * radius, y,
                               CocoaArena.Center.z + Mathf.Sin(angle) * radius);
        }

        public override void OnEnter()
        {
            base.OnEnter();
            // Captured so the rise eases from wherever the boss stands when the state begins.
            start = transform.position;
            float baseY = 5.5f; // see CocoaSuperTransform
            top = CocoaArena.Center + Vector3.up * (22f + baseY);
            rest = CocoaArena.Center + Vector3.up * (-323f + baseY);
            // The 999 duration keeps the pose held for the whole state.
            Anim?.SetPose(CocoaAnimator.Pose.Telekinesis, 999f, 0.5f);

            Transform model = GetModelTransform();
            // visuals can stay null. Later uses go through ?. or the visuals check, so a missing
            // component means no giant head.
            if (model) visuals = model.GetComponent<CocoaSuperVisuals>();

            // Gravity off and a forced unground let SetPosition place her in mid-air without the
            // motor pulling her back down.
            if (characterMotor)
            {
                characterMotor.useGravity = false;
                characterMotor.velocity = Vector3.zero;
                characterMotor.Motor.ForceUnground();
            }
            StopMoving();
            CocoaFinale.Begin();

            // Invulnerability and the chat message are set on the server only.
            if (NetworkServer.active && Phase)
            {
                Phase.invulnerable = true;
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "COCOA_FINALE_BEGIN" });
            }
            CocoaAudio.Bark(transform.position, 1f, 0, 0.5f);
            Util.PlaySound("Play_moonBrother_phase4_transition", gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            float t = fixedAge;
            StopMoving();
            CocoaFinale.GuardFalls();

            Vector3 pos;
            // SmoothStep eases the rise in and out over the first two seconds.
            if (t < RiseEnd) pos = Vector3.Lerp(start, top, Mathf.SmoothStep(0, 1, t / RiseEnd));
            else if (t < DiveStart) pos = top + Vector3.up * Mathf.Sin(t * 2f) * 0.6f;
            else if (t < DiveEnd)
            {
                // Blends 35% smoothstep with 65% linear progress, so the dive eases only slightly.
                // At raw 0.25: smoothstep gives 0.15625, and 0.15625 × 0.35 + 0.25 × 0.65 ≈ 0.217.
                float u01 = (t - DiveStart) / (DiveEnd - DiveStart);
                u01 = u01 * u01 * (3f - 2f * u01);
                u01 = u01 * 0.35f + (t - DiveStart) / (DiveEnd - DiveStart) * 0.65f;
                pos = DivePoint(u01);
                // A look-ahead point gives the direction of travel. It is flattened so she turns
                // only about the vertical axis, and a near-vertical step is skipped to avoid
                // normalizing a near-zero vector.
                Vector3 tangent = DivePoint(u01 + 0.01f) - pos;
                if (characterDirection && tangent.sqrMagnitude > 0.0001f)
                {
                    tangent.y = 0f;
                    if (tangent.sqrMagnitude > 0.0001f)
                        characterDirection.forward = tangent.normalized;
                }
            }
            else pos = rest;
            // Only the authority moves the motor, and velocity is zeroed each tick so nothing
            // carries over between scripted positions.
            if (isAuthority && characterMotor)
            {
                characterMotor.Motor.SetPosition(pos, true);
                characterMotor.velocity = Vector3.zero;
            }

            // Barks run from flight onward, spaced 2.4 to 3.4 s apart.
            if (t >= FlyAt && Time.time >= nextBark)
            {
                nextBark = Time.time + UnityEngine.Random.Range(2.4f, 3.4f);
                CocoaAudio.Bark(transform.position, 1f, UnityEngine.Random.Range(0, 3),
                                UnityEngine.Random.Range(0.42f, 0.55f), true, true);
            }

            // The pull runs from shortly after entering until flight is granted.
            bool pulling = t >= PullStart && t < FlyAt;
            if (pulling) PullPlayers(t);
            // Called every tick, even when not pulling, so the lines are disabled once the pull
            // window closes.
            UpdateTendrils(pulling);

            if (!dusted && t >= DustAt)
            {
                dusted = true;
                Safe(() => ArenaSplit.Disintegrate(top));
                Safe(ArenaStorm.Intensify);
            }

            if (!flying && t >= FlyAt)
            {
                flying = true;
                CocoaFinale.GrantFlight();
                Anim?.SetPose(CocoaAnimator.Pose.PounceFly, 999f, 0.5f);
                if (NetworkServer.active)
                    Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "COCOA_FINALE_FLY" });
            }

            // The controls message has its own hard-coded time, 1.5 s after flight is granted.
            if (!warned && t >= 8.5f)
            {
                warned = true;
                if (NetworkServer.active)
                    Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "COCOA_FINALE_CONTROLS" });
            }

            if (!resting && t >= DiveEnd)
            {
                resting = true;
                Anim?.SetPose(CocoaAnimator.Pose.Idle, 1f, 0.5f);
                Safe(() =>
                {
                    // The head sits 4 units above her. Without visuals it stays null, and the
                    // shooting block below never runs.
                    head = visuals ? visuals.BuildGiantHead(transform.position + Vector3.up * 4f,
                                                            ModConfig.FinaleHeadScale.Value) : null;
                    // The body model is scaled to near zero so that only the head is seen.
                    visuals?.SetModelScale(0.0001f);
                    Vfx.Flash(rest, new Color(0.6f, 1f, 0.4f), 120, 9, 0.8f);
                    Vfx.Burst(rest + Vector3.up * 4f, new Color(0.5f, 1f, 0.4f), new Color(0.7f, 0.3f, 1f),
                              160, new Vector2(10f, 35f), new Vector2(1f, 3f), new Vector2(0.8f, 1.8f));
                });
                // The first meteor waits for the head to rise, plus a short grace.
                nextShot = Time.time + HeadRise + 0.8f;
                // The server-side phase is told that resting has begun.
                if (NetworkServer.active && Phase) Phase.BeginFinaleResting();
            }

            // Shots need the resting flag and a live head, and are timed by Time.time against
            // nextShot.
            if (resting && head && Time.time >= nextShot)
            {
                nextShot = Time.time + ModConfig.FinaleShotInterval.Value;
                ShootAtNextPlayer();
            }

            UpdateMeteors();

            // Only the authority changes state. With an auto-banish setting of 30, the switch
            // happens once t passes 15 + 30 = 45 s, or sooner if a banish was requested.
            if (isAuthority && resting && Phase)
            {
                if (Phase.banishRequested || t > DiveEnd + ModConfig.FinaleAutoBanish.Value)
                    outer.SetNextState(new CocoaBanished());
            }
        }

        // Targets living players in turn, ordered by network id.
        private void ShootAtNextPlayer()
        {
            // The list is rebuilt on every shot, so players who died or joined since the last shot
            // are accounted for.
            List<CharacterMaster> players = new List<CharacterMaster>();
            foreach (PlayerCharacterMasterController pc in PlayerCharacterMasterController.instances)
            {
                CharacterMaster master = pc ? pc.master : null;
                CharacterBody body = master ? master.GetBody() : null;
                if (body && body.healthComponent && body.healthComponent.alive) players.Add(master);
            }
            if (players.Count == 0) return;
            // Sorting by netId gives a stable order, so shotIndex walks the same sequence from
            // shot to shot.
            players.Sort((a, b) => a.netId.Value.CompareTo(b.netId.Value));
            // With three players and shotIndex 4, 4 % 3 = 1 picks the second player. If the count
            // changes, the rotation shifts with it.
            CharacterBody target = players[shotIndex++ % players.Count].GetBody();
            Vector3 from = head.Mouth;
            Vector3 dir = target.corePosition - from;
            // A target closer than 1 unit to the mouth gets no meteor, although shotIndex has
            // already advanced.
            if (dir.sqrMagnitude < 1f) return;
            head.Shoot();
            // The range is the distance plus 60, so a miss keeps flying past the target before it
            // expires.
            Safe(() => meteors.Add(new FinaleMeteor(from, dir.normalized, dir.magnitude + 60f,
                                                    ModConfig.FinaleMeteorSpeed.Value)));
            Util.PlaySound("Play_beetle_queen_attack2_shoot", gameObject);
        }

        private void UpdateMeteors()
        {
            // The step uses fixedDeltaTime because this runs from FixedUpdate.
            float dt = Time.fixedDeltaTime;
            // The loop runs backwards so that RemoveAt does not skip the next entry.
            for (int i = meteors.Count - 1; i >= 0; i--)
            {
                FinaleMeteor m = meteors[i];
                bool hit = m.Step(dt, out Vector3 at);
                // A hit or an exhausted range both end the meteor. Effects and the blast happen
                // only on a hit.
                if (hit || m.Done)
                {
                    if (hit)
                    {
                        Safe(() =>
                        {
                            Vfx.Burst(at, new Color(1f, 0.55f, 0.15f), new Color(0.6f, 0.2f, 0.9f),
                                      50, new Vector2(5f, 16f), new Vector2(0.8f, 2.2f), new Vector2(0.4f, 1f));
                            Vfx.Flash(at, new Color(1f, 0.55f, 0.2f), 25f, 6f, 0.4f);
                        });
                        // Effects play on every peer, but damage is dealt only on the server.
                        if (NetworkServer.active)
                            new BlastAttack
                            {
                                attacker = gameObject,
                                inflictor = gameObject,
                                teamIndex = Team,
                                baseDamage = damageStat * ModConfig.FinaleMeteorDamage.Value,
                                baseForce = 1200f,
                                bonusForce = Vector3.zero,
                                position = at,
                                radius = 5f,
                                falloffModel = BlastAttack.FalloffModel.SweetSpot,
                                crit = false,
                                procCoefficient = 0.5f,
                                attackerFiltering = AttackerFiltering.NeverHitSelf
                            }.Fire();
                    }
                    m.Destroy();
                    meteors.RemoveAt(i);
                }
            }
        }

        // Pulls every living player up to a point beside and slightly below
        // her, with a small sideways wobble; gravity is switched off meanwhile.
        private void PullPlayers(float age)
        {
            float dt = Time.fixedDeltaTime;

            // Only bodies this peer has authority over are moved, so each client pulls its own
            // player and the server pulls the rest.
            foreach (TeamComponent tc in TeamComponent.GetTeamMembers(TeamIndex.Player))
            {
                CharacterBody body = tc ? tc.body : null;
                if (!body || !body.hasEffectiveAuthority ||
                    !body.characterMotor || !body.healthComponent || !body.healthComponent.alive) continue;

                // pull diagonally outward, up
                Vector3 awayFromMe = body.corePosition - transform.position;
                awayFromMe.y = 0f;
                Vector3 outward = awayFromMe.sqrMagnitude > 1f ? awayFromMe.normalized : Vector3.forward;
                // The goal lies 18 units out and 4 down from the boss, plus a 2-unit sideways
                // wobble at 90° to outward. Subtracting corePosition turns it into the
                // displacement still to cover.
                Vector3 target = transform.position + outward * 18f + Vector3.down * 4f
                    + Quaternion.Euler(0f, 90f, 0f) * outward * Mathf.Sin(age * 1.5f) * 2f
                    - body.corePosition;
                float dist = target.magnitude;
                // Speed is capped at 28 and scales with distance inside 28 / 2.5 = 11.2 units, so
                // at 4 units the body moves at 10 units/s and settles instead of overshooting.
                float speed = Mathf.Min(28f, dist * 2.5f);
                // Gravity off and velocity cleared every tick leave rootMotion as the only thing
                // moving the body.
                body.characterMotor.useGravity = false;
                body.characterMotor.velocity = Vector3.zero;
                body.characterMotor.rootMotion += (target.sqrMagnitude > 0.01f ? target.normalized : Vector3.zero) * speed * dt;
                // Ungrounding stops the motor from keeping a grounded player on the floor.
                if (body.characterMotor.isGrounded) body.characterMotor.Motor.ForceUnground();
            }
        }

        /// <summary>
        /// Unlike the pull, this covers every player body regardless of authority, so every peer
        /// draws all tendrils.
        /// </summary>
        private void UpdateTendrils(bool on)
        {
            // per-player, matching the pull above
            foreach (TeamComponent tc in TeamComponent.GetTeamMembers(TeamIndex.Player))
            {
                CharacterBody body = tc ? tc.body : null;
                if (!body) continue;
                // A new line is made only while the pull is on. A line destroyed elsewhere fails
                // the !line check and is recreated.
                if (!tendrils.TryGetValue(body, out LineRenderer line) || !line)
                {
                    if (!on) continue;
                    line = Vfx.Tendril();
                    tendrils[body] = line;
                }
                line.enabled = on;
                if (!on) continue;
                // The tendrils start from a point 9 units above her and 2 units along FlatForward.
                Vector3 aura = transform.position + Vector3.up * 9f + FlatForward * 2f;
                for (int i = 0; i < line.positionCount; i++)
                {
                    float f = i / (float)(line.positionCount - 1);
                    Vector3 p = Vector3.Lerp(aura, body.corePosition, f);
                    // The end points stay fixed while inner points jitter by up to 1.1 units each
                    // tick, so the lines flicker.
                    if (i > 0 && i < line.positionCount - 1)
                        p += UnityEngine.Random.insideUnitSphere * 1.1f;
                    line.SetPosition(i, p);
                }
            }
        }

        public override void OnExit()
        {
            // All tendril objects and meteor visuals are destroyed here, whatever the state exits
            // to.
            foreach (var kvp in tendrils)
                if (kvp.Value) UnityEngine.Object.Destroy(kvp.Value.gameObject);
            foreach (FinaleMeteor m in meteors) m.Destroy();
            meteors.Clear();

            // The head is passed to CocoaBanished, which picks it up and clears the field in its
            // OnEnter.
            if (head) CocoaBanished.headToSwallow = head;

            // Unless flight is still active, nobody is left weightless.
            foreach (TeamComponent tc in TeamComponent.GetTeamMembers(TeamIndex.Player))
            {
                CharacterBody body = tc ? tc.body : null;
                // Gravity is restored only on bodies this peer controls, and only when flight is
                // not active.
                if (body && body.hasEffectiveAuthority && body.characterMotor && !CocoaFinale.FlightActive)
                    body.characterMotor.useGravity = true;
            }
            base.OnExit();
        }

        /// <summary>
        /// Only Death-priority interrupts can replace this state.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    // ---------------------------------------------------------------
    //  State B — banishment. She spirals down into the eye while the head
    //  is swallowed, bursts, pushes the players away and hands off to the
    //  awakening.
    // ---------------------------------------------------------------
    public class CocoaBanished : CocoaBaseState
    {
        /// <summary>
        /// This static hand-off slot is filled by CocoaFinaleState.OnExit and emptied on entry
        /// here.
        /// </summary>
        internal static GiantHead headToSwallow;
        private GiantHead head;
        private Vector3 start, eye;
        private bool exploded, killed;
        private CocoaSuperVisuals visuals;
        private const float SuckTime = 2.2f;
        /// <summary>
        /// The sequence: the suck-in ends at 2.2 s, pushing lasts until 3 s, and the switch to
        /// CocoaAwaken comes at 3.4 s.
        /// </summary>
        private const float KillAt = 3.4f;

        public override void OnEnter()
        {
            base.OnEnter();
            Transform model = GetModelTransform();
            if (model) visuals = model.GetComponent<CocoaSuperVisuals>();
            start = transform.position;
            eye = CocoaArena.Center + Vector3.up * -334f;
            head = headToSwallow;
            // The slot is cleared so a later entry cannot reuse a head that is already destroyed.
            headToSwallow = null;
            // The head is swallowed over the same SuckTime as her own descent, so both arrive at
            // the eye together.
            if (head) head.Swallow(eye, SuckTime);

            if (characterMotor)
            {
                characterMotor.useGravity = false;
                characterMotor.velocity = Vector3.zero;
            }
            Anim?.SetPose(CocoaAnimator.Pose.DeathRise, SuckTime, 0.5f);
            if (NetworkServer.active && Phase) Phase.invulnerable = true;
            // This flag is set on every peer, not just the server.
            CocoaFinale.Banished = true;
            CocoaAudio.Bark(transform.position, 1f, 0, 0.45f);
            CocoaAudio.Bark(transform.position, 0.8f, 2, 0.4f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            float t = fixedAge;
            StopMoving();
            CocoaFinale.GuardFalls();

            if (t < SuckTime)
            {
                // Progress is linear in f, but the lerp and angle use f², so the descent starts
                // slowly and speeds up. The orbit radius 6 × (1 - f) closes to zero at the eye. At
                // f = 0.5 she is a quarter of the way down, on a 3-unit circle.
                float f = t / SuckTime;
                float angle = f * f * Mathf.PI * 6f;
                Vector3 pos = Vector3.Lerp(start, eye, f * f) + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * 6f * (1f - f);
                if (isAuthority && characterMotor)
                {
                    characterMotor.Motor.SetPosition(pos, true);
                    characterMotor.velocity = Vector3.zero;
                }
                // Spin ramps linearly from 0 to 1200 over the suck-in.
                if (Anim) Anim.spinSpeed = 1200f * f;
                // The model shrinks from full size to 5% along f².
                Safe(() => visuals?.SetModelScale(Mathf.Lerp(1f, 0.05f, f * f)));
            }

            if (!exploded && t >= SuckTime)
            {
                exploded = true;
                Safe(() => visuals?.Vanish());
                if (head) UnityEngine.Object.Destroy(head.gameObject);
                Safe(() => Vfx.PurpleFireball(eye + Vector3.up * 8f));
                CocoaAudio.Bark(eye, 1f, 0, 0.92f);
                Util.PlaySound("Play_vagrant_R_explode", gameObject);
                Safe(() => ArenaSplit.Shake(2f, 1.5f));
                // The first push is applied on the same tick as the burst.
                PushPlayersAway();
                // Hand off to the awakening once the white fade has covered the screen.
                Vfx.ScreenFade(Color.white, 0.9f, 1.4f, 1.8f, () =>
                {
                    // Any exception from ending the finale or starting the awakening is logged as
                    // a warning rather than propagated from the fade callback.
                    try { CocoaFinale.End(); CocoaCosmos.BeginAwaken(); }
                    catch (Exception ex) { Log.Warning($"Awakening setup failed: {ex}"); }
                });
            }

            // The push repeats every tick until 3 s, about 0.8 s after the burst.
            if (exploded && t < 3f) PushPlayersAway();

            if (!killed && t >= KillAt)
            {
                killed = true;
                // Only the authority switches to CocoaAwaken, and the killed latch makes it happen
                // once.
                if (isAuthority) outer.SetNextState(new CocoaAwaken());
            }
        }

        private void PushPlayersAway()
        {
            float dt = Time.fixedDeltaTime;
            foreach (TeamComponent tc in TeamComponent.GetTeamMembers(TeamIndex.Player))
            {
                CharacterBody body = tc ? tc.body : null;
                if (!body || !body.hasEffectiveAuthority || !body.characterMotor) continue;
                // The push is radial from the eye at 60 units/s. A body sitting on the eye is
                // pushed straight up instead.
                Vector3 away = body.corePosition - eye;
                if (away.sqrMagnitude < 0.01f) away = Vector3.up;
                body.characterMotor.rootMotion += away.normalized * 60f * dt;
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    /// <summary>
    /// A straight-line projectile moved by hand each tick. It hits when it comes within 3.8 units
    /// of any living player, not only its intended target.
    /// </summary>
    internal class FinaleMeteor
    {
        private Vector3 pos;
        private readonly MeteorVisual visual;
        private readonly Vector3 dir;
        private readonly float range, speed;
        private float traveled;

        /// <summary>
        /// dir should be a unit vector. The caller passes a normalized one, and speed and traveled
        /// assume it.
        /// </summary>
        public FinaleMeteor(Vector3 from, Vector3 dir, float range, float speed)
        {
            pos = from; this.dir = dir; this.range = range; this.speed = speed;
            visual = Vfx.Meteor(from);
            // The visual is optional. Position updates and Destroy both check it.
            if (visual) visual.transform.localScale = Vector3.one * 0.45f;
        }
        public bool Done => traveled >= range;
        public bool Step(float dt, out Vector3 at)
        {
            // Each step moves speed × dt along dir. At speed 40 and dt 0.02 that is 0.8 units per
            // step.
            pos += dir * speed * dt; traveled += speed * dt; at = pos;
            if (visual) visual.transform.position = pos;
            foreach (TeamComponent tc in TeamComponent.GetTeamMembers(TeamIndex.Player))
            {
                CharacterBody body = tc ? tc.body : null;
                // The squared distance is compared against 3.8² to avoid a square root per player.
                if (body && body.healthComponent && body.healthComponent.alive &&
                    (body.corePosition - pos).sqrMagnitude < 3.8f * 3.8f) return true;
            }
            return false;
        }
        /// <summary>
        /// Only the visual is destroyed; the caller removes the meteor from its list.
        /// </summary>
        public void Destroy()
        {
            if (visual) UnityEngine.Object.Destroy(visual.gameObject);
        }
    }

    // =====================================================================
    //  CocoaSuperTransform:
    //    1. Cocoa rises above the arena centre, invulnerable, and spins up.
    //    2. At the height of the spin she becomes the super: the boss title
    //       changes, cover spawns, the storm begins, and she heals back to
    //       full over two seconds.
    //    3. Then she descends to the ground and returns to the main state.
    // =====================================================================
    public class CocoaSuperTransform : CocoaBaseState
    {
        private const float RiseTime = 2.0f;
        private const float SpinTime = 2.5f;
        private const float HealTime = 2.0f;
        private const float DescendTime = 1.5f;

        /// <summary>
        /// The timeline is 4.5 = RiseTime + SpinTime, healed at 6.5, landed at 8.0.
        /// </summary>
        private static float TransformAt => 4.5f;
        private static float HealedAt => TransformAt + HealTime;
        private static float LandedAt => HealedAt + DescendTime;

        private Vector3 start, top, ground;
        private bool transformed, healed;
        private float healPerSecond;
        private CocoaSuperVisuals visuals;

        // Longer watchdog for this state (it ends at 8s).
        protected override float Watchdog => 12f;

        public override void OnEnter()
        {
            base.OnEnter();
            Transform model = GetModelTransform();
            if (model) visuals = model.GetComponent<CocoaSuperVisuals>();
            Anim?.SetPose(CocoaAnimator.Pose.Spin, 999f, 0.5f);
            float baseY = 5.5f; // arena ground offset above the centre marker
            start = transform.position;
            // The hover height comes from config and the landing point sits 0.5 above the ground
            // offset.
            top = CocoaArena.Center + Vector3.up * (ModConfig.SuperHoverHeight.Value + baseY);
            ground = CocoaArena.Center + Vector3.up * (baseY + 0.5f);

            if (characterMotor)
            {
                characterMotor.useGravity = false;
                characterMotor.velocity = Vector3.zero;
                characterMotor.Motor.ForceUnground();
            }
            StopMoving();
            if (NetworkServer.active)
            {
                if (Phase)
                {
                    Phase.invulnerable = true;
                    // The server also ends the bark phase when the ascent begins.
                    Phase.EndBarkPhase();
                }
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "COCOA_SUPER_ASCEND" });
                Util.PlaySound("Play_moonBrother_phase4_transition", gameObject);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            float t = fixedAge;
            StopMoving();

            Vector3 pos;
            if (t < RiseTime) pos = Vector3.Lerp(start, top, Mathf.SmoothStep(0, 1, t / RiseTime));
            else if (t < HealedAt) pos = top + Vector3.up * Mathf.Sin(t * 3f) * 0.4f; // hover + bob
            else pos = Vector3.Lerp(top, ground, Mathf.SmoothStep(0, 1, (t - HealedAt) / DescendTime));
            if (isAuthority && characterMotor)
            {
                characterMotor.Motor.SetPosition(pos, true);
                characterMotor.velocity = Vector3.zero;
            }
            // This turns her toward world -Z on every tick.
            FaceTowards(transform.position + Vector3.back, 90f);

            if (Anim)
            {
                // Spin goes 0→180 over the rise, then 180→1800 on a power-1.6 curve until the
                // transform, then jumps to 900 and decays to 0 by the end of the heal.
                if (t < RiseTime) Anim.spinSpeed = Mathf.Lerp(0f, 180f, t / RiseTime);
                else if (t < TransformAt) Anim.spinSpeed = Mathf.Lerp(180f, 1800f, Mathf.Pow((t - RiseTime) / SpinTime, 1.6f));
                else if (t < HealedAt) Anim.spinSpeed = Mathf.Lerp(900f, 0f, (t - TransformAt) / HealTime);
                else Anim.spinSpeed = 0f;
            }

            if (!transformed && t >= TransformAt)
            {
                transformed = true;
                Safe(() => visuals?.BecomeSuper());
                CocoaSuperVisuals.SetBossName(characterBody, "COCOA_SUPER_NAME");
                CocoaArena.SpawnCover();
                Safe(ArenaStorm.Begin);
                if (NetworkServer.active)
                {
                    Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "COCOA_SUPER_ARRIVE" });
                    Util.PlaySound("Play_moonBrother_phase4_transition", gameObject);
                    // The rate is fixed once, on the server, at transform time. With 1000 full
                    // health and 400 current, it is 600 / 2 = 300 per second.
                    healPerSecond = healthComponent ? (healthComponent.fullHealth - healthComponent.health) / HealTime : 0f;
                }
            }
            if (NetworkServer.active && transformed && !healed && healthComponent)
            {
                // Healing is spread over ticks at healPerSecond × fixedDeltaTime.
                if (t < HealedAt) healthComponent.Heal(healPerSecond * Time.fixedDeltaTime, default, false);
                else
                {
                    healed = true;
                    // After HealedAt, any remaining gap, for example from damage taken during the
                    // heal, is healed at once, and only then is phase 2 entered.
                    float gap = healthComponent.fullHealth - healthComponent.health;
                    if (gap > 0f) healthComponent.Heal(gap, default, false);
                    Phase?.EnterPhase2();
                }
            }

            // Only the authority returns to the main state, at 8 s.
            if (isAuthority && t >= LandedAt) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            if (characterMotor) characterMotor.useGravity = true;
            if (Anim)
            {
                Anim.spinSpeed = 0f;
                Anim.SetPose(CocoaAnimator.Pose.Idle, 1f, 0.5f);
            }
            // This covers an exit that happens before the heal step could call EnterPhase2.
            if (NetworkServer.active && Phase && !Phase.phase2) Phase.EnterPhase2();
            base.OnExit();
        }

        /// <summary>
        /// Only Death-priority interrupts can cut the transformation short.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
