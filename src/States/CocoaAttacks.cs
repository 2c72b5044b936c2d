/*
 * Four boss attack states for a RoR2 entity state machine, each scheduled by fixed thresholds on
 * fixedAge that are checked in FixedUpdate. Blink strike and afterimage rush get their positions
 * from a static Make, and the grab gets its Target from whoever creates it; each state serializes
 * those choices so every peer replays the same timeline. The grab hands off to CocoaUIGrabCombo
 * when the target is still inside the ring at the lunge. Boss movement and the return to main run
 * on the authority, damage runs only where NetworkServer.active, and visuals run on every peer
 * through Safe. Each OnExit sets CocoaMain.lastWasAttack on the server.
 */
using EntityStates;
using KinematicCharacterController;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace CocoaBoss.States
{
    // ============================================================
    //  BLINK STRIKE — she vanishes and materializes behind the
    //  target, then unleashes a slam where they were standing.
    // ============================================================
    public class CocoaBlinkStrike : CocoaBaseState
    {
        /// <summary>
        /// Timeline in seconds of fixedAge: she is hidden on enter, reappears at Dest at 0.30,
        /// slams at 0.80, and the authority returns to main at 1.20.
        /// </summary>
        private const float ArriveAt = 0.30f;
        private const float HitAt = 0.80f;
        private const float EndAt = 1.20f;
        /// <summary>
        /// Used for both the ring telegraph and the blast, so the drawn ring matches the damage
        /// area.
        /// </summary>
        private const float Radius = 7f;

        /// <summary>
        /// Set by Make and carried through OnSerialize, so every peer teleports to and strikes the
        /// same spots.
        /// </summary>
        public Vector3 Dest;
        public Vector3 HitPos;
        /// <summary>
        /// arrived and fired make each step run once even though later ticks stay past their
        /// thresholds; hidden records whether the visuals still need unhiding, which OnExit checks
        /// if the state ends before arrival.
        /// </summary>
        private bool arrived, fired, hidden;
        private GameObject ring;

        protected override float Watchdog => 4f;
        protected override CocoaSuperVisuals.Look AttackLook => CocoaSuperVisuals.Look.Ultra;

        // Picked server-side at press time so enter and exit agree
        public static CocoaBlinkStrike Make(CharacterBody me, CharacterBody target)
        {
            Vector3 foot = target.footPosition;
            // Starts from the target's aim direction with height removed; if that is almost
            // vertical, it falls back to the boss-to-target direction.
            Vector3 fwd = target.inputBank ? target.inputBank.aimDirection : target.transform.forward;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.01f) fwd = (foot - me.footPosition).normalized;
            // The fallback still has a height component, so it is flattened again before
            // normalizing.
            fwd.y = 0f; fwd.Normalize();
            float cr = 5.5f;
            // A horizontal perpendicular to fwd, with a random sign that picks left or right.
            Vector3 side = Vector3.Cross(Vector3.up, fwd) * (Random.value < 0.5f ? -1f : 1f);
            // The candidate point is 9 units behind the target's facing and 4 to one side. For a
            // target at the origin aiming along +z with side +x, this gives (4, 0, -9), which is
            // then passed through CocoaCosmos.OnPlatform with 8f.
            Vector3 dest = CocoaCosmos.OnPlatform(foot - fwd * 9f + side * 4f, 8f);
            // Height is overwritten to arena center plus 5.5 plus 0.2, the same hover height the
            // other states use when placing her.
            dest.y = CocoaArena.Center.y + cr + 0.2f;
            return new CocoaBlinkStrike
            {
                Dest = dest,
                HitPos = new Vector3(foot.x, CocoaArena.Center.y, foot.z)
            };
        }

        /// <summary>
        /// Writes and reads must stay in the same order: base data first, then Dest, then HitPos.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(Dest); writer.Write(HitPos); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); Dest = reader.ReadVector3(); HitPos = reader.ReadVector3(); }

        public override void OnEnter()
        {
            base.OnEnter();
            StopMoving();
            // The ring lives until just past the slam. OnExit also destroys it if the state ends
            // early.
            Safe(() => ring = CosmicFx.Ring(HitPos, Radius, CosmicFx.Pastel, HitAt + 0.1f));
            Anim?.SetPose(CocoaAnimator.Pose.Bite, EndAt, HitAt);
            Safe(() => Visuals?.SetHidden(true));
            hidden = true;
            Util.PlaySound("Play_imp_overlord_teleport_start", gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            StopMoving();

            if (!arrived && fixedAge >= ArriveAt)
            {
                arrived = true;
                if (isAuthority && characterMotor)
                {
                    // Only the authority moves her. The second argument to the
                    // KinematicCharacterController SetPosition skips interpolation, so she snaps
                    // instead of sliding.
                    characterMotor.Motor.SetPosition(Dest, true);
                    characterMotor.velocity = Vector3.zero;
                }
                // Unhiding runs on every peer at arrival, not only the authority.
                if (hidden) { hidden = false; Safe(() => Visuals?.SetHidden(false)); }
                Safe(() => Vfx.Flash(Dest, CosmicFx.Pastel, 25f, 5f, ArriveAt));
            }
            if (arrived) FaceTowards(HitPos, 720f);

            if (!fired && fixedAge >= HitAt)
            {
                fired = true;
                Safe(() =>
                {
                    Vfx.Burst(HitPos + Vector3.up * 1.5f, CosmicFx.Pastel, Color.white, 70,
                        new Vector2(8f, 22f), new Vector2(0.4f, 1.2f), new Vector2(0.3f, 0.7f));
                    Vfx.Flash(HitPos + Vector3.up * 2f, CosmicFx.Pastel, 30f, 6f, 0.4f);
                });
                Util.PlaySound("Play_merc_sword_impact", gameObject);
                // Sound and effects play everywhere, but only the server fires the blast.
                if (NetworkServer.active)
                {
                    new BlastAttack
                    {
                        // The blast is centered 1 unit above HitPos with no falloff, so anyone
                        // inside the 7-unit radius takes full damage (damageStat times the
                        // configured multiplier) and is pushed outward and upward.
                        attacker = gameObject,
                        inflictor = gameObject,
                        teamIndex = Team,
                        baseDamage = damageStat * ModConfig.UIStrikeDamage.Value,
                        baseForce = 1800f,
                        bonusForce = Vector3.up * 900f,
                        position = HitPos + Vector3.up * 1f,
                        radius = Radius,
                        falloffModel = BlastAttack.FalloffModel.None,
                        crit = RollCrit(),
                        procCoefficient = 1f,
                        attackerFiltering = AttackerFiltering.NeverHitSelf
                    }.Fire();
                }
            }

            // Only the authority leaves the state; other peers follow through the state machine's
            // sync.
            if (isAuthority && fixedAge >= EndAt) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // Restores visibility and removes the ring when the state is interrupted before those
            // steps ran.
            if (hidden) Safe(() => Visuals?.SetHidden(false));
            if (ring) Destroy(ring);
            if (NetworkServer.active) CocoaMain.lastWasAttack = true;
            base.OnExit();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    // ============================================================
    //  AFTERIMAGE RUSH — five crossing dashes around the target
    //  with lane visuals: every lane brightens before she takes
    //  off, and anyone standing along a lane gets hit
    // ============================================================
    public class CocoaAfterimageRush : CocoaBaseState
    {
        /// <summary>
        /// A 0.8 s telegraph, then one dash every 0.30 s. HitWidth is the lane's half-width for
        /// hits.
        /// </summary>
        private const float Step = 0.30f;
        private const float Lead = 0.8f;
        private const float HitWidth = 4.5f;

        public Vector3 Start;
        public Vector3[] Points = new Vector3[0];
        private int done;
        private readonly System.Collections.Generic.List<LineRenderer> lines = new System.Collections.Generic.List<LineRenderer>();

        protected override float Watchdog => 6f;
        protected override CocoaSuperVisuals.Look AttackLook => CocoaSuperVisuals.Look.Ultra;
        /// <summary>
        /// With five points: 0.8 + 0.30 × 5 + 0.35 = 2.65 s.
        /// </summary>
        private float EndAt => Lead + Step * Points.Length + 0.35f;

        public static CocoaAfterimageRush Make(CharacterBody me, CharacterBody target)
        {
            float cr = 5.5f;
            var pts = new Vector3[5];
            Vector3 foot = target.footPosition;
            Vector3 fwd = foot - me.footPosition; fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            fwd.Normalize();
            float phase = Random.Range(0f, 360f);
            for (int i = 0; i < 5; i++)
            {
                // Successive points are 144° apart around the target, which traces a five-pointed
                // star so the lanes cross near it. With phase 0 the angles are 0, 144, 288, 72 and
                // 216, each at a random 10–16 units.
                Vector3 dir = Quaternion.Euler(0f, phase + i * 144f, 0f) * Vector3.forward;
                Vector3 p = CocoaCosmos.OnPlatform(foot + dir * Random.Range(10f, 16f), 8f);
                p.y = CocoaArena.Center.y + cr + 0.2f;
                pts[i] = p;
            }
            return new CocoaAfterimageRush
            {
                Start = me.transform.position,
                Points = pts
            };
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer); writer.Write(Start);
            // The count is sent as one byte, and the reader sizes the array from it before reading
            // the vectors.
            writer.Write((byte)Points.Length);
            foreach (var p in Points) writer.Write(p);
        }
        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader); Start = reader.ReadVector3();
            int n = reader.ReadByte();
            Points = new Vector3[n];
            for (int i = 0; i < n; i++) Points[i] = reader.ReadVector3();
        }

        /// <summary>
        /// Lane i runs from the previous point; lane 0 runs from Start.
        /// </summary>
        private Vector3 From(int i) => i == 0 ? Start : Points[i - 1];

        public override void OnEnter()
        {
            base.OnEnter();
            StopMoving();
            Anim?.SetPose(CocoaAnimator.Pose.GrabCharge, Lead, 0.5f);
            // Dash points sit 5.7 above arena center, so lowering them by 5.2 puts the lanes about
            // 0.5 above center. The same drop is used for hits.
            const float airDrop = 5.2f;   // lanes float just at her side
            Safe(() =>
            {
                // One beam per point, created on every peer and kept in lines by index.
                for (int i = 0; i < Points.Length; i++)
                {
                    LineRenderer l = CosmicFx.Beam("RushPath",
                        new Color(0.62f, 0.85f, 1f, 0.55f), 1.2f);
                    CosmicFx.SetBeam(l, From(i) + Vector3.down * airDrop,
                        Points[i] + Vector3.down * airDrop, 1.2f, 0.2f);
                    lines.Add(l);
                }
            });
            Util.PlaySound("Play_imp_overlord_teleport_start", gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            StopMoving();
            const float airDrop = 5.2f;
            // Telegraph: every lane still ahead brightens as the dash approaches
            for (int i = 0; i < lines.Count; i++)
                if (lines[i] && i >= done)
                    CosmicFx.SetBeam(lines[i], From(i) + Vector3.down * airDrop,
                        Points[i] + Vector3.down * airDrop,
                        1.2f + Mathf.Clamp01(fixedAge / Lead) * 1.2f, 0.25f);
            // The number of dashes due: 0 before Lead, otherwise 1 + floor((age − 0.8) / 0.3),
            // capped at the point count. At age 1.45 this is 1 + 2 = 3, so the first dash lands
            // exactly at Lead.
            int target = fixedAge < Lead ? 0 : Mathf.Min(Points.Length, 1 + (int)((fixedAge - Lead) / Step));
            // The loop catches up when one tick passes several thresholds. Because done is
            // incremented, each lane runs exactly once.
            while (done < target)
            {
                // A per-iteration copy of the index, so the Safe closure uses this lane.
                int i = done++;
                Vector3 a = From(i), b = Points[i];
                if (isAuthority && characterMotor)
                {
                    characterMotor.Motor.SetPosition(b, true);
                    characterMotor.velocity = Vector3.zero;
                    // She faces her horizontal travel direction, unless the lane is almost
                    // vertical.
                    Vector3 to = b - a; to.y = 0f;
                    if (characterDirection && to.sqrMagnitude > 0.01f) characterDirection.forward = to.normalized;
                }
                Safe(() =>
                {
                    Vector3 face = b - a; face.y = 0f;
                    CosmicFx.Afterimage(a, Quaternion.LookRotation(face.sqrMagnitude > 0.01f ? face.normalized : Vector3.forward), CosmicFx.Pastel, 1f, 0.55f);
                    // strike happens now: lane blazes up and drains away
                    if (i < lines.Count && lines[i])
                    {
                        CosmicFx.SetBeam(lines[i], a + Vector3.down * airDrop,
                            b + Vector3.down * airDrop, 5f, 0f);
                        // The lane flares to width 5 and is removed 0.15 s later.
                        Destroy(lines[i].gameObject, 0.15f);
                    }
                    Vfx.Burst(b + Vector3.down * airDrop, CosmicFx.Pastel, Color.white, 30, new Vector2(4f, 12f), new Vector2(0.3f, 0.8f), new Vector2(0.3f, 0.6f));
                });
                Util.PlaySound("Play_merc_m2_uppercut", gameObject);
                // The server hit test uses the same lowered segment that was drawn.
                if (NetworkServer.active) HitAlong(a + Vector3.down * airDrop, b + Vector3.down * airDrop);
            }
            if (isAuthority && fixedAge >= EndAt) outer.SetNextStateToMain();
        }

        /// <summary>
        /// Checks every living player-team body once per lane. A body counts as hit when the point
        /// 1 unit above its feet lies within HitWidth plus its radius of the segment. One player
        /// can be hit by several lanes. Knockback is 1500 along the lane plus 600 upward.
        /// </summary>
        private void HitAlong(Vector3 a, Vector3 b)
        {
            foreach (var m in TeamComponent.GetTeamMembers(TeamIndex.Player))
            {
                CharacterBody body = m ? m.body : null;
                if (!body || !body.healthComponent || !body.healthComponent.alive) continue;
                if (DistToSegment(body.footPosition + Vector3.up * 1f, a, b) > HitWidth + body.radius) continue;
                var info = new DamageInfo
                {
                    attacker = gameObject,
                    inflictor = gameObject,
                    damage = damageStat * ModConfig.UIRushDamage.Value,
                    crit = RollCrit(),
                    procCoefficient = 1f,
                    position = body.corePosition,
                    force = (b - a).normalized * 1500f + Vector3.up * 600f,
                    damageColorIndex = DamageColorIndex.Default,
                    damageType = DamageType.Generic
                };
                // Damage is applied directly. On-hit item events then fire only if the damage was
                // not rejected.
                body.healthComponent.TakeDamage(info);
                if (!info.rejected && GlobalEventManager.instance)
                {
                    GlobalEventManager.instance.OnHitEnemy(info, body.gameObject);
                    GlobalEventManager.instance.OnHitAll(info, body.gameObject);
                }
            }
        }

        /// <summary>
        /// Projects p onto ab and clamps t to 0–1, so the closest point stays on the segment. A
        /// near-zero segment falls back to a. Example: a = (0,0,0), b = (10,0,0), p = (12,3,0)
        /// gives t = 1 and a distance of √13 ≈ 3.6.
        /// </summary>
        internal static float DistToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float t = ab.sqrMagnitude > 1e-4f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
            return (p - (a + ab * t)).magnitude;
        }

        public override void OnExit()
        {
            // Removes any lanes still present, for example if the state was interrupted before all
            // dashes.
            foreach (LineRenderer l in lines) if (l) Destroy(l.gameObject);
            lines.Clear();
            if (NetworkServer.active) CocoaMain.lastWasAttack = true;
            base.OnExit();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    // ============================================================
    //  UI GRAB — she winds up and telegraphs a ring under the
    //  target; if they are still inside it when she lunges, she
    //  holds them in place and bites.
    // ============================================================
    public class CocoaUIGrab : CocoaBaseState
    {
        /// <summary>
        /// The ring follows the target until 0.85 s, then freezes and turns red. She lunges at 1.15
        /// s, and the authority returns to main at 1.7 s on a miss.
        /// </summary>
        private const float LockAt = 0.85f;
        private const float LungeAt = 1.15f;
        private const float WhiffEnd = 1.7f;
        private const float Radius = 6.5f;

        /// <summary>
        /// Set by whoever creates the state. It crosses the network as a GameObject and is resolved
        /// back to a CharacterBody on read; a missing object becomes null.
        /// </summary>
        public CharacterBody Target { get; set; }

        private Vector3 lockPos;
        private bool locked, lunged;
        private GameObject ring;

        protected override float Watchdog => 4f;
        protected override CocoaSuperVisuals.Look AttackLook => CocoaSuperVisuals.Look.Ultra;

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(Target ? Target.gameObject : null);
        }
        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            GameObject go = reader.ReadGameObject();
            Target = go ? go.GetComponent<CharacterBody>() : null;
        }

        public override void OnEnter()
        {
            base.OnEnter();
            StopMoving();
            Anim?.SetPose(CocoaAnimator.Pose.GrabCharge, LungeAt, 0.5f);
            // With no target, everything centers on her own position.
            lockPos = Target ? Target.footPosition : transform.position;
            Safe(() => ring = CosmicFx.Ring(lockPos, Radius, CosmicFx.Pastel, 0f));
            if (NetworkServer.active)
            {
                // On the server, if Phase is present, it stores the earliest time for the next
                // grab (now plus the configured cooldown). A warning naming the target, or
                // "someone", is then broadcast.
                if (Phase) Phase.nextUIGrabTime = Time.time + ModConfig.UIGrabCooldown.Value;
                RoR2.Chat.SendBroadcastChat(new RoR2.Chat.SimpleChatMessage
                {
                    baseToken = "COCOA_UI_GRAB_WARNING",
                    paramTokens = new[] { Target ? Target.GetUserName() : "someone" }
                });
            }
            Util.PlaySound("Play_imp_overlord_teleport_start", gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            StopMoving();

            if (!locked)
            {
                // Until locked, lockPos tracks the target's feet. After LockAt it stays put, so
                // the target can step out of the ring.
                if (Target) lockPos = Target.footPosition;
                if (fixedAge >= LockAt)
                {
                    locked = true;
                    Safe(() =>
                    {
                        if (ring)
                        {
                            // Each material of the ring's child renderers is tinted red while
                            // keeping its existing alpha.
                            var renderers = ring.GetComponentsInChildren<MeshRenderer>();
                            foreach (MeshRenderer r in renderers)
                                foreach (Material m in r.materials)
                                    Vfx.SetTint(m, new Color(1f, 0.35f, 0.35f, Vfx.GetTint(m).a));
                        }
                    });
                }
            }
            // The ring sits 0.15 above lockPos.
            if (ring) ring.transform.position = lockPos + Vector3.up * 0.15f;
            if (Target) FaceTowards(Target.corePosition, 360f);

            if (!lunged && fixedAge >= LungeAt)
            {
                lunged = true;
                if (ring) Destroy(ring);
                if (isAuthority)
                {
                    // She lands 5 units from the lock point toward where she stood. With the lock
                    // point at x = 0 and her at x = 20, she ends at x = 5; if she is exactly on
                    // it, the zero direction leaves her on the point.
                    Vector3 away = CocoaCosmos.OnPlatform(lockPos, 6f);
                    away.y = CocoaArena.Center.y + 5.5f + 0.2f;
                    if (characterMotor)
                    {
                        characterMotor.Motor.SetPosition(away + (transform.position - away).normalized * 5f, true);
                        characterMotor.velocity = Vector3.zero;
                    }
                    // The grab connects only on the authority, for a living target whose
                    // horizontal distance from lockPos is at most 6.5. The random seed (1 to
                    // 99999) is serialized with the combo so all peers place bites alike.
                    if (Target && Target.healthComponent && Target.healthComponent.alive
                        && Flat(Target.footPosition - lockPos) <= Radius)
                    {
                        outer.SetNextState(new CocoaUIGrabCombo { Victim = Target, Seed = Random.Range(1, 100000) });
                        // Returning skips the miss burst and the WhiffEnd check for this tick.
                        return;
                    }

                }
                // Runs on every peer that did not switch to the combo here.
                Safe(() => Vfx.Burst(lockPos + Vector3.up, CosmicFx.Pastel, Color.white, 30,
                    new Vector2(3f, 9f), new Vector2(0.3f, 0.8f), new Vector2(0.3f, 0.6f)));
            }

            if (isAuthority && fixedAge >= WhiffEnd) outer.SetNextStateToMain();
        }

        /// <summary>
        /// Horizontal length only, so height differences don't spoil the ring test.
        /// </summary>
        private static float Flat(Vector3 v) { v.y = 0f; return v.magnitude; }

        public override void OnExit()
        {
            if (ring) Destroy(ring);
            if (NetworkServer.active) CocoaMain.lastWasAttack = true;
            base.OnExit();
        }
        /// <summary>
        /// Only a Death-priority interrupt can cancel the windup.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    /// <summary>
    /// Holds the grabbed victim in place while she reappears at spread-out points around them and
    /// bites on a fixed schedule, dealing a percentage of the victim's combined health per bite.
    /// The hold ends on death or when time runs out.
    /// </summary>
    public class CocoaUIGrabCombo : CocoaBaseState
    {
        public CharacterBody Victim { get; set; }
        public int Seed { get; set; }

        private float duration;
        private int bites;
        private int done;
        private Vector3 holdFoot;
        private Vector3 center;
        private GameObject bubble;

        /// <summary>
        /// Allows two seconds past the configured hold length.
        /// </summary>
        protected override float Watchdog => ModConfig.UIGrabDuration.Value + 2f;
        protected override CocoaSuperVisuals.Look AttackLook => CocoaSuperVisuals.Look.Ultra;

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(Victim ? Victim.gameObject : null);
            writer.Write(Seed);
        }
        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            GameObject go = reader.ReadGameObject();
            Victim = go ? go.GetComponent<CharacterBody>() : null;
            Seed = reader.ReadInt32();
        }

        private Vector3 BitePos(int k)
        {
            // seeded so every client places each bite at the same spot around the victim
            System.Random r = new System.Random(Seed + k * 7919);
            // The angle steps by k × 137.5 plus 0–40 extra; height is −1 to 5; the distance is 7
            // units from the current center. Bite 2 falls between 275° and 315°.
            float ang = (float)(k * 137.5 + r.NextDouble() * 40.0);
            float vert = (float)(r.NextDouble() * 6.0 - 1.0);
            Vector3 dir = Quaternion.Euler(0f, ang, 0f) * Vector3.forward;
            return center + dir * 7f + Vector3.up * vert;
        }

        public override void OnEnter()
        {
            base.OnEnter();
            duration = ModConfig.UIGrabDuration.Value;
            // At least one bite, so the schedule's division never uses zero bites.
            bites = Mathf.Max(1, ModConfig.UIGrabBites.Value);
            // The hold point is captured once; the victim is pinned to it every tick.
            holdFoot = Victim ? Victim.footPosition : transform.position;
            center = Victim ? Victim.corePosition : transform.position;
            StopMoving();
            Safe(() => Visuals?.SetHidden(true));
            Anim?.SetPose(CocoaAnimator.Pose.Hold, 999f, 0.5f);
            // Bubble around the victim for the length of the hold
            Safe(() =>
            {
                bubble = new MeshBuilder()
                    .Sphere(Vector3.zero, 1f, Vfx.GlowMat(new Color(0.62f, 0.85f, 1f, 0.20f)), 12, 18, 0f)
                    .Spawn("UIGrabAura");
                bubble.transform.position = center;
                bubble.transform.localScale = Vector3.one * 3.2f;
                bubble.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            });
            if (NetworkServer.active)
                RoR2.Chat.SendBroadcastChat(new RoR2.Chat.SimpleChatMessage
                {
                    baseToken = "COCOA_UI_GRABBED",
                    paramTokens = new[] { Victim ? Victim.GetUserName() : "someone" }
                });
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            StopMoving();
            // The victim is moved by whichever peer has authority over the victim, 0.1 above the
            // stored feet position.
            if (Victim && Victim.hasEffectiveAuthority && Victim.characterMotor)
            {
                Victim.characterMotor.Motor.SetPosition(holdFoot + Vector3.up * 0.1f, true);
                Victim.characterMotor.velocity = Vector3.zero;
            }

            if (Victim) center = Victim.corePosition;
            if (bubble) bubble.transform.position = center;
            // Bite k is due at k × duration / bites. With duration 3 and 6 bites, age 1.2 gives
            // floor(2.4) + 1 = 3. The first bite lands on the first tick.
            int should = Mathf.Min(bites, (int)(fixedAge / (duration / bites)) + 1);
            while (done < should)
            {
                int k = done++;
                Vector3 p = BitePos(k);
                Vector3 face0 = center - p; face0.y = 0f;
                Quaternion rot = Quaternion.LookRotation(face0.sqrMagnitude > 0.01f ? face0.normalized : Vector3.forward);
                if (isAuthority && characterMotor)
                {
                    characterMotor.Motor.SetPosition(p, true);
                    characterMotor.velocity = Vector3.zero;
                }
                Safe(() =>
                {
                    CosmicFx.Afterimage(p, rot, CosmicFx.Pastel, 1f, 0.35f);
                    Vfx.Burst(center, new Color(1f, 0.4f, 0.45f), CosmicFx.Pastel, 14,
                        new Vector2(3f, 9f), new Vector2(0.3f, 0.7f), new Vector2(0.2f, 0.5f));
                });
                // The bite sound plays on even-numbered bites only.
                if (k % 2 == 0)
                    Util.PlaySound("Play_beetle_queen_attack1", gameObject);
                // Each bite removes the configured percentage of fullCombinedHealth, ignoring
                // armor and one-shot protection, with no crit and no proc. For example, 10% over 6
                // bites totals 60%.
                if (NetworkServer.active && Victim && Victim.healthComponent && Victim.healthComponent.alive)
                    Victim.healthComponent.TakeDamage(new DamageInfo
                    {
                        attacker = gameObject,
                        inflictor = gameObject,
                        position = center,
                        crit = false,
                        procCoefficient = 0f,
                        damage = Victim.healthComponent.fullCombinedHealth * ModConfig.UIGrabBitePercent.Value / 100f,
                        damageColorIndex = DamageColorIndex.Default,
                        damageType = DamageType.BypassArmor | DamageType.BypassOneShotProtection
                    });

            }

            // Only the authority decides when the hold ends, at the latest 0.15 s after the last
            // scheduled bite time.
            if (!isAuthority) return;
            // The hold ends when the victim dies or the bites have run their course
            if (!Victim || !Victim.healthComponent || !Victim.healthComponent.alive || fixedAge >= duration + 0.15f)
                outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            Safe(() => Visuals?.SetHidden(false));
            // She leaves from where she finished biting, so she can't snap
            // back to the lift spot if the grab contact ends a tick late.
            if (bubble) Destroy(bubble);
            if (isAuthority && characterMotor)
            {
                // done − 1 is the last bite index, or 0 if none landed. BitePos uses the current
                // center.
                Vector3 away = CocoaCosmos.OnPlatform(BitePos(Mathf.Max(0, done - 1)), 8f);
                away.y = CocoaArena.Center.y + 5.5f + 0.2f;
                characterMotor.Motor.SetPosition(away, true);
                characterMotor.velocity = Vector3.zero;
            }
            // The freed victim is pushed upward on the peer that controls it.
            if (Victim && Victim.hasEffectiveAuthority && Victim.characterMotor)
                Victim.characterMotor.velocity = Vector3.up * 12f;
            if (NetworkServer.active) CocoaMain.lastWasAttack = true;
            base.OnExit();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
