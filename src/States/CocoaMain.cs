/*
 * Acts as the boss's main state, which chooses his next attack or movement each tick. On the
 * authority, Think counts down the attack cooldown and the retarget timer and picks the nearest
 * living player every half second. It then branches on the phase controller's phase: the gauntlet
 * realm defers to GauntletHost, phases 5 and up go to ThinkCosmic, phase 4 uses meteor, pounce and
 * swipe, and lower phases use phase-gated specials, then bite or lick. A chosen attack is started
 * with SetNextState followed by an immediate return. Otherwise Think writes a move vector, and may
 * store a turn direction that is applied after base.FixedUpdate.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace CocoaBoss.States
{
    /// <summary>
    /// Dumb-AI idle/think state. Picks an attack when one is off cooldown; otherwise walks toward the
    /// nearest enemy.
    /// </summary>
    public class CocoaMain : GenericCharacterMain
    {
        /// <summary>
        /// The default gap before an attack. OnEnter replaces it for phases 5, 6 and the gauntlet
        /// phase.
        /// </summary>
        public static float AttackCooldown = 0.9f;

        /// <summary>
        /// OnEnter sets this, so the countdown restarts on every entry to this state.
        /// </summary>
        private float cooldown;
        private float retarget;
        private CharacterBody target;
        private CocoaAnimator anim;
        private CocoaPhaseController phase;

        public override void OnEnter()
        {
            base.OnEnter();
            phase = GetComponent<CocoaPhaseController>();
            Transform t = GetModelTransform();
            if (t) anim = t.GetComponent<CocoaAnimator>();
            anim?.SetPose(CocoaAnimator.Pose.Idle, 1f, 0.5f);
            // shorter gaps between attacks in later phases
            cooldown = AttackCooldown;
            // In phase 5 the gap is 0.15 s when Desperate is set and 0.45 s otherwise.
            if (phase != null && phase.phase == 5)
            {
                cooldown = phase.Desperate ? 0.15f : 0.45f; // full-speed-ahead
            }
            else if (phase != null && phase.phase == 6)
            {
                cooldown = 0.7f;
            }
            else if (phase != null && phase.phase == CocoaPhaseController.GauntletPhase)
            {
                cooldown = 0.6f;
            }
            // This runs only on the server, in phase 5 with AuraFarming on, and only if the flag
            // says an attack preceded this entry. It raises needAuraFarm, which ThinkCosmic
            // consumes.
            if (phase != null && phase.phase == 5 && NetworkServer.active
                && phase.AuraFarming && lastWasAttack)
            {
                phase.needAuraFarm = true;
            }
            lastWasAttack = false;
        }
        // true once an attack state has actually started
        internal static bool lastWasAttack = false;

        private float strafeSign = 1f;

        private Vector3? turnTowards;

        public override void FixedUpdate()
        {
            // The turn request is cleared each tick, so it lasts only for the tick in which Think
            // set it. Peers without authority never turn here.
            turnTowards = null;
            // Think runs before base.FixedUpdate so that the inputs it writes are used in the same
            // tick.
            if (isAuthority) Think();
            base.FixedUpdate();
            // his BODY must also turn toward the target or he keeps lunging at his starting heading
            if (turnTowards.HasValue && characterDirection)
                characterDirection.forward = Vector3.RotateTowards(characterDirection.forward,
                    turnTowards.Value, 240f * Mathf.Deg2Rad * Time.fixedDeltaTime, 0f);
        }

        private float nextStrafeFlip;

        private void Think()
        {
            cooldown -= Time.fixedDeltaTime;
            retarget -= Time.fixedDeltaTime;
            // re-pick the foe every half second
            if (retarget <= 0f || !target || !target.healthComponent.alive)
            {
                retarget = 0.5f;
                target = NearestEnemyBody();
            }
            if (!target)
            {
                inputBank.moveVector = Vector3.zero;
                return;
            }
            Vector3 toTarget = target.corePosition - transform.position;
            Vector3 flat = new Vector3(toTarget.x, 0f, toTarget.z);
            float dist = flat.magnitude;
            inputBank.aimDirection = toTarget.normalized;
            // This is the angle between his facing and the flat direction to the target, from 0 to
            // 180. Every attack below gates on it.
            float angle = Vector3.Angle(characterDirection ? characterDirection.forward : transform.forward, flat);

            // ---- Gauntlet realm ----
            if (phase != null && phase.phase == CocoaPhaseController.GauntletPhase)
            {
                ThinkGauntlet(dist, flat);
                return;
            }
            if (phase != null && phase.phase >= 5)
            {
                ThinkCosmic(dist, flat, angle);
                return;
            }

            // ---- phase 4: meteors, pounces and swipes ----
            if (phase != null && phase.phase >= 4)
            {
                // In phase 4 the meteor ignores the attack cooldown and its facing and range
                // gates.
                if (Time.time >= phase.nextMeteorTime)
                {
                    outer.SetNextState(new CocoaMeteor());
                    return;
                }
                // in split rooms he pounces across, and otherwise flanks back around the arch
                bool otherSide = ArenaSplit.IsSplit
                    && Mathf.Sign(target.footPosition.z - CocoaArena.Center.z)
                    != Mathf.Sign(transform.position.z - CocoaArena.Center.z);
                if (cooldown <= 0f && Time.time >= phase.nextPounceTime && (dist > 16f || otherSide) && angle < 120f)
                {
                    outer.SetNextState(new CocoaPounce());
                    return;
                }
                if (cooldown <= 0f && Time.time >= phase.nextSwipeTime && dist < 14f && angle < 70f)
                {
                    outer.SetNextState(new CocoaSwipe());
                    return;
                }
                // The chase follows the arena's waypoint. He stops once within 10 units, or when
                // the waypoint is less than 0.2 units away (0.04 squared).
                Vector3 chase = ArenaSplit.Waypoint(transform.position, target.footPosition) - transform.position;
                chase.y = 0f;
                inputBank.moveVector = dist > 10f && chase.sqrMagnitude > 0.04f
                    ? chase.normalized : Vector3.zero;
                if (dist <= 10f && flat.sqrMagnitude > 0.01f) turnTowards = flat.normalized;
                return;
            }

            // ---- primetime: rotating signature attacks ----
            if (cooldown <= 0f && phase != null && phase.phase == 2
                && Time.time >= phase.nextEyeBeamTime && angle < 90f && dist > 10f)
            {
                outer.SetNextState(new CocoaEyeBeam());
                return;
            }
            if (cooldown <= 0f && phase != null && phase.phase == 3)
            {
                if (Time.time >= phase.nextGrabTime && dist > 12f && angle < 100f)
                {
                    outer.SetNextState(new CocoaGrabCharge());
                    return;
                }
                if (Time.time >= phase.nextCoughTime && dist < ModConfig.CoughRange.Value && angle < 60f)
                {
                    outer.SetNextState(new CocoaCough());
                    return;
                }
            }
            // ---- close range: bite or lick at random ----
            if (cooldown <= 0f && angle < 60f)
            {
                if (dist < 12f)
                {
                    // 60% of picks are a bite and 40% a lick.
                    outer.SetNextState(UnityEngine.Random.value < 0.6f
                        ? (EntityState)new CocoaBite() : new CocoaLick());
                    return;
                }
                // At middle range the lick is rolled with a 2% chance on each tick that passes the
                // other gates.
                if (dist < ModConfig.LickRange.Value - 2f && UnityEngine.Random.value < 0.02f)
                {
                    outer.SetNextState(new CocoaLick());
                    return;
                }
            }
            // He walks in until he is within 9 units, then stands and only turns toward the
            // target.
            inputBank.moveVector = dist > 9f ? flat.normalized : Vector3.zero;
            if (dist <= 9f && flat.sqrMagnitude > 0.01f) turnTowards = flat.normalized;
        }

        // Phases 5 and up: aura farming, attack picks, teleports and circling.
        private void ThinkCosmic(float dist, Vector3 flat, float angle)
        {
            // Phase 6 uses the supreme pool and a plain approach. Any other phase reaching here
            // uses the ultra picks, flash steps and circling.
            bool supreme = phase.phase == 6;
            // The need flag is cleared before the switch so the aura farm starts once per request.
            if (!supreme && phase.needAuraFarm && phase.AuraFarming)
            {
                phase.needAuraFarm = false;
                outer.SetNextState(new CocoaAuraFarm());
                return;
            }
            if (cooldown <= 0f)
            {
                EntityState a = supreme ? PickSupremeAttack(dist, angle) : PickUltraAttack(dist);
                if (a != null) { outer.SetNextState(a); return; }
            }
            if (!supreme)
            {
                // far away: a genuine teleport (a leap wouldn't cross the arena) to a spot
                // just behind the player
                if (dist > 34f && Time.time >= phase.nextFlashStepTime)
                {
                    // Flash steps are limited to one per second.
                    phase.nextFlashStepTime = Time.time + 1f;
                    Vector3 back = flat.sqrMagnitude > 0.01f ? -flat.normalized : Vector3.forward;
                    // The spot is 13 units from the target, turned up to 70 degrees either side of
                    // directly behind it, at his current height.
                    back = Quaternion.Euler(0f, UnityEngine.Random.Range(-70f, 70f), 0f) * back;
                    Vector3 spot = CocoaCosmos.OnPlatform(target.footPosition + back * 13f, 8f);
                    spot.y = transform.position.y;
                    if (characterMotor)
                    {
                        // His position is set directly and his velocity zeroed, so no leftover
                        // motion carries him off the new spot.
                        characterMotor.Motor.SetPosition(spot, true);
                        characterMotor.velocity = Vector3.zero;
                    }
                    inputBank.moveVector = Vector3.zero;
                    turnTowards = flat.sqrMagnitude > 0.01f ? flat.normalized : (Vector3?)null;
                    return;
                }
                // circle and close
                if (Time.time >= nextStrafeFlip)
                {
                    nextStrafeFlip = Time.time + UnityEngine.Random.Range(1.2f, 2.6f);
                    // The circling direction reverses at random intervals of 1.2 to 2.6 s.
                    strafeSign = -strafeSign;
                }
                Vector3 toP = flat.sqrMagnitude > 0.01f ? flat.normalized : Vector3.forward;
                Vector3 side = Vector3.Cross(Vector3.up, toP) * strafeSign;
                // For example, at 25 units pull is +1 (close in), at 15 it is 0 (pure circling),
                // and at 5 it is -1 (back off). It is weighted by 1.4 against the sideways step
                // before normalizing.
                float pull = Mathf.Clamp((dist - 15f) / 10f, -1f, 1f); // in to strike, out to re-arm
                inputBank.moveVector = (side + toP * pull * 1.4f).normalized;
                if (flat.sqrMagnitude > 0.01f) turnTowards = flat.normalized;
                return;
            }
            inputBank.moveVector = dist > 9f ? flat.normalized : Vector3.zero;
            if (dist <= 9f && flat.sqrMagnitude > 0.01f) turnTowards = flat.normalized;
        }

        // Gauntlet realm: the host picks his attacks and where he moves.
        private void ThinkGauntlet(float dist, Vector3 flat)
        {
            // With no live realm host he stands still.
            GauntletHost host = GauntletHost.Instance;
            if (!host || !host.RealmLive)
            {
                inputBank.moveVector = Vector3.zero;
                return;
            }
            if (host.Hold) // eject / player interlude
            {
                inputBank.moveVector = Vector3.zero;
                if (flat.sqrMagnitude > 0.01f) turnTowards = flat.normalized;
                return;
            }
            if (cooldown <= 0f)
            {
                // The host chooses the attack. A null result falls through to movement.
                EntityState a = host.PickAttack(target, dist);
                if (a != null) { outer.SetNextState(a); return; }
            }
            Vector3? goal = host.MoveGoal(target);
            if (goal.HasValue)
            {
                Vector3 to = goal.Value - transform.position;
                to.y = 0f;
                // Within 3 units of the goal he stops and faces the target.
                bool arrived = to.magnitude <= 3f;
                inputBank.moveVector = arrived ? Vector3.zero : to.normalized;
                if (arrived && flat.sqrMagnitude > 0.01f) turnTowards = flat.normalized;
                return;
            }
            inputBank.moveVector = dist > 9f ? flat.normalized : Vector3.zero;
            if (dist <= 9f && flat.sqrMagnitude > 0.01f) turnTowards = flat.normalized;
        }

        // Ultra: the UI grab when it is ready, otherwise a blink strike or an afterimage rush.
        private EntityState PickUltraAttack(float dist)
        {
            if (!target) return null;
            // The UI grab comes first whenever its timer is ready and the target is within 70
            // units. Otherwise it is an even split between the other two.
            if (Time.time >= phase.nextUIGrabTime && dist < 70f)
                return new CocoaUIGrab { Target = target };
            return UnityEngine.Random.value < 0.5f
                ? CocoaBlinkStrike.Make(characterBody, target)
                : (EntityState)CocoaAfterimageRush.Make(characterBody, target);
        }

        private EntityState PickSupremeAttack(float dist, float angle)
        {
            if (!target) return null;
            float now = Time.time;
            // every ready attack goes into a weighted pool
            System.Collections.Generic.List<(float w, System.Func<EntityState> make)> pool
                = new System.Collections.Generic.List<(float, System.Func<EntityState>)>();
            // Each ready attack enters the pool with its weight. Bite has no timer and only needs
            // range and facing.
            if (now >= phase.nextMeteorTime)
                pool.Add((3.0f, () => new CocoaMeteor()));
            if (now >= phase.nextEyeBeamTime && dist > 10f && angle < 90f)
                pool.Add((2.0f, () => new CocoaEyeBeam()));
            if (now >= phase.nextGrabTime && dist > 12f && angle < 100f)
                pool.Add((1.5f, () => new CocoaGrabCharge()));
            if (now >= phase.nextCoughTime && dist < ModConfig.CoughRange.Value && angle < 60f)
                pool.Add((1.5f, () => new CocoaCough()));
            if (now >= phase.nextPounceTime && dist > 16f && angle < 120f)
                pool.Add((2.0f, () => new CocoaPounce()));
            if (now >= phase.nextSwipeTime && dist < 14f && angle < 70f)
                pool.Add((2.0f, () => new CocoaSwipe()));
            if (dist < 12f && angle < 60f)
                pool.Add((1.5f, () => new CocoaBite()));
            if (now >= phase.nextSupremeBarkTime)
                pool.Add((1.0f, () =>
                {
                    // Timers are set inside the lambdas, so only the entry that is actually picked
                    // has its timer pushed back.
                    phase.nextSupremeBarkTime = Time.time + 50f; // every 50s
                    return new CocoaBark();
                }));
            if (now >= phase.nextUIGrabTime && dist < 70f)
                pool.Add((1.5f, () => new CocoaUIGrab { Target = target }));
            // a signature move, on its own interval
            if (now >= phase.nextSignatureTime && Gauntlet.Inherited.Count > 0)
                pool.Add((4.0f, () =>
                {
                    phase.nextSignatureTime = Time.time
                        + ModConfig.SignatureInterval.Value;
                    return Gauntlet.MakeSignature(target);
                }));
            if (now >= phase.nextSupremeUITime)
            {
                pool.Add((1.5f, () =>
                {
                    // Both UI entries push the same timer back, so picking either one holds off
                    // both.
                    phase.nextSupremeUITime = Time.time + 3f;
                    return CocoaBlinkStrike.Make(characterBody, target);
                }));
                pool.Add((1.5f, () =>
                {
                    phase.nextSupremeUITime = Time.time + 3f;
                    return CocoaAfterimageRush.Make(characterBody, target);
                }));
            }
            // An empty pool returns null, and ThinkCosmic then falls through to movement.
            if (pool.Count == 0) return null;
            // weighted pick
            float total = 0f;
            foreach (var p in pool) total += p.w;
            // For example, with weights 3, 2 and 1.5 the total is 6.5. A roll of 4.0 becomes 1.0
            // after the first entry and -1.0 after the second, so the second entry is chosen.
            float roll = UnityEngine.Random.value * total;
            foreach (var p in pool)
            {
                roll -= p.w;
                // A factory that returns null is replaced by a bite.
                if (roll <= 0f) return p.make() ?? (EntityState)new CocoaBite();
            }
            // This covers float rounding that leaves the roll just above zero after the last
            // entry.
            return pool[pool.Count - 1].make() ?? (EntityState)new CocoaBite();
        }

        private CharacterBody NearestEnemyBody()
        {
            CharacterBody best = null;
            float bestSqr = float.MaxValue;
            // With no team component he counts as Monster. If he is on the player team, he finds
            // no target.
            TeamIndex myTeam = teamComponent ? teamComponent.teamIndex : TeamIndex.Monster;
            if (myTeam == TeamIndex.Player) return null;
            foreach (TeamComponent tc in TeamComponent.GetTeamMembers(TeamIndex.Player))
            {
                CharacterBody b = tc ? tc.body : null;
                if (!b || !b.healthComponent || !b.healthComponent.alive) continue;
                // Squared distances to core positions are compared, which is enough for picking
                // the nearest.
                float d = (b.corePosition - transform.position).sqrMagnitude;
                if (d < bestSqr) { bestSqr = d; best = b; }
            }
            return best;
        }
    }
}
