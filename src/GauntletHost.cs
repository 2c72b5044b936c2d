/*
 * Runs the realm gauntlet on the server for one boss body. Begin fills Order from
 * Gauntlet.BuildOrder, and each NextState call ends the live realm and hands back a shift state
 * for the next step, or the end state once Order is used up. StartRealm then arms that realm and a
 * fresh RealmContext. While a realm is live, FixedUpdate refills a damage budget, ticks the realm,
 * and forces the realm to end once the time limit passes. Entity states and the phase controller
 * call in through PickAttack, MoveGoal, Hold, Stun, ForceAttack and ConsumeBudget. EndRealm
 * records each finished realm in Completed and in the static Gauntlet.Inherited list, which
 * MakeSignature draws from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CocoaBoss.States;
using EntityStates;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace CocoaBoss
{
    // ---------------------------------------------------------------------
    // Server-side driver. One instance per boss body.
    // ---------------------------------------------------------------------
    public class GauntletHost : MonoBehaviour
    {
        /// <summary>
        /// Set in OnEnable and cleared in OnDisable only if it still points here, so with more than
        /// one host the last one enabled wins. The static damage hook and Gauntlet.MakeSignature
        /// reach the host only through this property.
        /// </summary>
        public static GauntletHost Instance { get; private set; }

        public CharacterBody Body { get; private set; }
        public HealthComponent Health { get; private set; }
        public CocoaPhaseController PhaseCtrl { get; private set; }

        /// <summary>
        /// Holds indices into Gauntlet.All. Step is the position in Order, -1 before the first
        /// shift, and the realm number shown to players is Step + 1.
        /// </summary>
        public readonly List<int> Order = new List<int>();
        public int Step { get; private set; } = -1;

        // Realms completed in this gauntlet.
        public readonly List<int> Completed = new List<int>();

        /// <summary>
        /// Running lasts from Begin to Shutdown, but RealmLive is only true from StartRealm to
        /// EndRealm. Between realms, while a shift plays, the budget, the hooks and attack picking
        /// are all off.
        /// </summary>
        public bool Running { get; private set; }
        public bool RealmLive { get; private set; }
        public Realm Current { get; private set; }
        public RealmContext Ctx { get; private set; }

        // realm combat clocks
        private float budget;                 // damage currently available to drain
        /// <summary>
        /// This is a Time.time deadline, and Exposed is true only while the current time is before
        /// it.
        /// </summary>
        private float exposeUntil;            // end of the current exposed window
        private float exposeMult = 1f;
        private float realmStart;
        private float nextAttack;
        private float nextAutoTest;
        /// <summary>
        /// A round-robin counter for AutoTestTick. It is cast to int and taken modulo the realm's
        /// attack count.
        /// </summary>
        private float autoKind;

        private EntityStateMachine bodyMachine;
        private GauntletNet net;

        private void Awake()
        {
            Body = GetComponent<CharacterBody>();
            Health = GetComponent<HealthComponent>();
            PhaseCtrl = GetComponent<CocoaPhaseController>();
            // If no machine is named "Body", this stays null, and BossFree, Stun and ForceAttack
            // then always report false.
            bodyMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
        }

        private void OnEnable() { Instance = this; }

        private void OnDisable()
        {
            if (Instance == this) Instance = null;
            // Only the server tears down, because Shutdown destroys the networked object through
            // NetworkServer.
            if (NetworkServer.active) Shutdown();
        }

        // ------------------------------------------------------------------
        // Start the gauntlet from the struggle. Builds the realm order.
        // ------------------------------------------------------------------
        public bool Begin()
        {
            Order.Clear();
            Completed.Clear();
            Order.AddRange(Gauntlet.BuildOrder());
            // An empty order (gauntlet disabled, no valid realm list entries, or test start phase
            // 9 or above) returns false, so Gauntlet.AfterStruggle falls back to
            // CocoaSupremeAscend.
            if (Order.Count == 0) return false;

            Running = true;
            Step = -1;
            // StartRealm spawns the networked object again if it is missing at that point.
            net = GauntletNet.SpawnServer();

            Gauntlet.Say($"<color=#FFFFFF><size=125%>The red beam tears a hole in the universe.</size></color> " +
                         $"<style=cIsUtility>Cocoa drags you through {Order.Count} realm{(Order.Count == 1 ? "" : "s")} of the Multiverse...</style>");
            Log.Info("Multiverse gauntlet begins: " + string.Join(", ", Order));
            return true;
        }

        public EntityState NextState()
        {
            // The realm being left is ended first so it lands in Completed and Inherited before
            // the next shift. With an Order of 3, calls give shifts 1/3, 2/3 and 3/3, and the
            // fourth call gives CocoaGauntletEnd.
            if (RealmLive) EndRealm();
            Step++;
            if (Step >= Order.Count)
                return new CocoaGauntletEnd();
            return new CocoaRealmShift { Index = Order[Step], Number = Step + 1, Total = Order.Count };
        }

        // ------------------------------------------------------------------
        // Called by CocoaRealmShift once the realm is ready to play.
        // ------------------------------------------------------------------
        public void StartRealm(int index)
        {
            if (!NetworkServer.active || !Running) return;
            if (RealmLive) return;                              // already running
            if (!Health || !Health.alive) return;               // never resurrect a dead boss
            if (!PhaseCtrl || PhaseCtrl.phase != CocoaPhaseController.GauntletPhase) return;    // stale delayed start
            var realm = Gauntlet.Get(index);
            if (realm == null) return;

            if (!net) net = GauntletNet.SpawnServer();
            // Resets the shared network state for this realm with a fresh seed drawn from 1 up to
            // int.MaxValue.
            if (net) net.ResetFor(index, UnityEngine.Random.Range(1, int.MaxValue));

            Current = realm;
            // Each realm gets a new context, which EndRealm cleans up and discards.
            Ctx = new RealmContext(this, realm);
            RealmLive = true;
            realmStart = Time.time;
            budget = 0f;
            exposeUntil = 0f;
            exposeMult = 1f;
            // Her first realm attack waits at least 3 s, and the first autotest waits 4 s.
            nextAttack = Time.time + 3f;
            nextAutoTest = Time.time + 4f;

            PhaseCtrl.EnterPhase(CocoaPhaseController.GauntletPhase);

            Gauntlet.Say($"<color=#{ColorUtility.ToHtmlStringRGB(realm.Theme)}><size=120%>REALM {Step + 1}/{Order.Count}: " +
                         $"{realm.Title.ToUpperInvariant()}</size></color> <style=cIsUtility>{realm.Intro}</style>");

            try { realm.ServerStart(Ctx); }
            catch (Exception e) { Log.Warning($"Realm {realm.Title} start failed: {e}"); }

            // Stats are recomputed now that the realm is live.
            if (Body) Body.MarkAllStatsDirty();
        }

        private void EndRealm()
        {
            if (!RealmLive) return;
            // The flag is cleared before the realm's end hook runs, so a nested call to EndRealm
            // returns at the guard above.
            RealmLive = false;

            try { Current?.ServerEnd(Ctx); }
            catch (Exception e) { Log.Warning($"Realm {Current?.Title} end failed: {e}"); }

            Ctx?.Cleanup();
            RealmZones.ClearServer();

            // Completed is reset by each Begin, while Inherited is static and survives until
            // Gauntlet.ResetStatics. Both skip duplicates.
            if (Current != null && !Completed.Contains(Current.Index)) Completed.Add(Current.Index);
            if (Current != null && !Gauntlet.Inherited.Contains(Current.Index)) Gauntlet.Inherited.Add(Current.Index);

            // Marks no realm as live in the synced state and flags it for sync.
            if (net) { net.realm = -1; net.Dirty(); }
            Ctx = null;
        }

        public void Shutdown()
        {
            if (RealmLive) EndRealm();
            Running = false;
            if (net) NetworkServer.Destroy(net.gameObject);
            net = null;
        }

        // ------------------------------------------------------------------
        // Damage budget — scales with her full health, so every realm hurts
        // the same fraction of the fight regardless of how much she has healed.
        // ConsumeBudget is the single drain point for scripted damage.
        // ------------------------------------------------------------------
        private float Full => Health ? Health.fullCombinedHealth : 1f;
        /// <summary>
        /// Rate and Cap are percentages of full health, scaled by the expose multiplier while
        /// exposed. With 10000 health, a rate of 2 and a burst of 10, the budget grows by 200/s up
        /// to 1000. Exposed with a multiplier of 3, it grows by 600/s up to 3000.
        /// </summary>
        private bool Exposed => Time.time < exposeUntil;
        private float Rate => ModConfig.GauntletDamagePerSecond.Value / 100f * (Exposed ? exposeMult : 1f);
        private float Cap => ModConfig.GauntletDamageBurst.Value / 100f * (Exposed ? exposeMult : 1f);

        public float ConsumeBudget(float drop)
        {
            // Outside a live realm, drops pass through unchanged. Inside one, a budget of 150
            // against a drop of 400 lets 150 through and leaves the budget at 0.
            if (!RealmLive || drop <= 0f) return drop;
            float allowed = Mathf.Min(drop, budget);
            budget -= allowed;
            return allowed;
        }

        public void Expose(float seconds, float mult)
        {
            // The window can be extended but never shortened here. The multiplier is replaced and
            // clamped to at least 1. Because Exposed is now true, Cap already includes the new
            // multiplier: with 10000 health, a burst of 10 and a multiplier of 2, the budget is
            // topped up to at least 1000.
            exposeUntil = Mathf.Max(exposeUntil, Time.time + seconds);
            exposeMult = Mathf.Max(1f, mult);
            budget = Mathf.Max(budget, Full * Cap * 0.5f);
        }

        // ------------------------------------------------------------------
        // Realm mechanic damage: lowers her health by a fraction of her full
        // health, never below a small floor. Reaching the floor asks the
        // phase controller to end the realm. Shows the boss hit flash.
        // ------------------------------------------------------------------
        public void MechanicDamage(float frac)
        {
            // This writes health directly instead of going through a DamageInfo, and it only works
            // while a realm is live.
            if (!Health || !Health.alive || !RealmLive || frac <= 0f) return;
            // Partial drains use the configurable scale.
            if (frac < 0.99f) frac *= Mathf.Max(0f, ModConfig.GauntletMechanicScale.Value) / 100f;
            // With 10000 health, a frac of 0.3 and a mechanic scale of 50, 1500 is removed. Health
            // never goes below half the floor or below 1. A frac of 0.99 or more skips scaling and
            // drives health to half the floor, which always asks for the realm to end.
            float floor = Full * CocoaPhaseController.GauntletFloor;
            float want = Mathf.Max(floor * 0.5f, Health.health - Full * frac);
            Health.Networkhealth = Mathf.Max(1f, want);
            if (want <= floor + 0.5f && PhaseCtrl) PhaseCtrl.RequestRealmEnd();
            // Any failure in the hit marker is swallowed so the damage still stands.
            try { Fx.ServerHitMarker(Body); } catch { }
        }

        // Realm heal: raises health, never past fullHealth. Not
        // budget-capped -- the cap drains damage, it is not a heal limit.
        public void MechanicHeal(float frac)
        {
            if (!Health || !Health.alive || frac <= 0f) return;
            // This works even between realms. The amount added is a fraction of combined full
            // health, but the result is capped at fullHealth.
            Health.Networkhealth = Mathf.Min(Health.fullHealth, Health.health + Full * frac);
        }

        // ------------------------------------------------------------------
        // Cocoa is free when this is true.
        // ------------------------------------------------------------------
        public bool BossFree
        {
            get
            {
                // She counts as free only while in CocoaMain, not while in any other state such as
                // an attack or a stun.
                if (!bodyMachine) return false;
                return bodyMachine.state is CocoaMain;
            }
        }
        public bool BossStunned
        {
            get { return bodyMachine && bodyMachine.state is CocoaRealmStunned; }
        }

        // True while Cocoa is shifting realms, ending the gauntlet or dying;
        // a stun or attack must not overwrite these.
        private bool Shifting
        {
            get
            {
                if (!bodyMachine) return false;
                return bodyMachine.state is CocoaRealmShift ||
                       bodyMachine.state is CocoaGauntletEnd ||
                       bodyMachine.state is CocoaDeath;
            }
        }

        // Stun window: she cannot act for a while. Never stacked over a
        // pending transform or a shift/death state.
        public void Stun(float seconds, CocoaAnimator.Pose pose)
        {
            // Stuns are ignored outside a live realm, during a shift, end or death state, and
            // while a transform is pending.
            if (!bodyMachine || !RealmLive || Shifting) return;
            if (PhaseCtrl && PhaseCtrl.TransformPending) return;
            bodyMachine.SetNextState(new CocoaRealmStunned { Duration = seconds, PoseIndex = (int)pose });
        }

        // ------------------------------------------------------------------
        // Cocoa's special. Kind indexes the realm's attacks.
        // ------------------------------------------------------------------
        public bool ForceAttack(int kind, CharacterBody target, bool force)
        {
            if (!bodyMachine || !RealmLive || Current == null) return false;
            if (Shifting) return false;
            if (!BossFree)
            {
                // With force set, an attack can cut a stun short, but it still cannot replace any
                // other busy state.
                if (!force || !BossStunned) return false;
            }
            // With no target given, this aims at the player nearest her feet, or nearest the arena
            // centre if there is no body.
            var attack = MakeAttack(Current, kind, target ? target : Ctx.NearestPlayer(Body ? Body.footPosition : CocoaArena.Center));
            if (attack == null) return false;

            bodyMachine.SetNextState(attack);
            // A forced attack also resets the regular attack cooldown.
            nextAttack = Time.time + Current.AttackInterval * (Ctx != null ? Ctx.AttackRateMul : 1f);
            return true;
        }

        internal CocoaGauntletAttack MakeAttack(Realm realm, int kind, CharacterBody target)
        {
            // Prepare gets the live context only for the current realm. Signature attacks from
            // inherited realms are prepared with null.
            if (realm == null || kind < 0 || kind >= realm.AttackCount) return null;

            var attack = new CocoaGauntletAttack { RealmIndex = realm.Index, Kind = kind, Seed = UnityEngine.Random.Range(1, int.MaxValue) };
            try { realm.Prepare(RealmLive && realm == Current ? Ctx : null, kind, attack, Body, target); }
            catch (Exception e)
            {
                Log.Warning($"Realm {realm.Title} attack {kind} prepare failed: {e.Message}");
                return null;
            }
            return attack;
        }

        public EntityState PickAttack(CharacterBody target, float dist)
        {
            if (!RealmLive || Current == null || Ctx == null) return null;
            // The cooldown is only reset when an attack is actually built, and a kind of -1 from
            // the realm means it chose no attack.
            if (Ctx.BossHold) return null;
            if (Time.time < nextAttack) return null;
            int kind;
            try { kind = Current.PickAttack(Ctx, target, dist); }
            catch (Exception e) { Log.Warning("Realm " + Current.Title + " PickAttack failed: " + e.Message); kind = -1; }
            if (kind < 0) return null;
            var a = MakeAttack(Current, kind, target);
            if (a != null) nextAttack = Time.time + Current.AttackInterval * Ctx.AttackRateMul;
            return a;
        }

        public Vector3? MoveGoal(CharacterBody target)
        {
            if (!RealmLive || Current == null || Ctx == null) return null;
            // A failing realm yields null, the same result as having no goal.
            try { return Current.MoveGoal(Ctx, target); }
            catch { return null; }
        }

        public bool Hold => RealmLive && Ctx != null && Ctx.BossHold;
        /// <summary>
        /// The realm bonus and the context multiplier compound: a bonus of 0.2 with a multiplier of
        /// 1.5 gives 1.2 × 1.5 − 1 = 0.8. Outside a live realm this is a flat 0.6.
        /// </summary>
        public float SpeedBonus => RealmLive && Current != null && Ctx != null ? (1f + Current.SpeedBonus) * Ctx.SpeedMul - 1f : 0.6f;

        public void OnInteract(RealmProp prop, CharacterBody who)
        {
            if (!RealmLive || Current == null) return;
            // Props belonging to another realm are ignored.
            if (!prop || prop.realm != Current.Index) return;
            try { Current.OnInteract(Ctx, prop, who); }
            catch (Exception e) { Log.Warning($"Realm {Current.Title} interaction failed: {e}"); }
        }

        public void OnIncomingDamage(DamageInfo di)
        {
            if (!RealmLive || Current == null) return;
            try { Current.OnIncomingDamage(Ctx, di); }
            catch (Exception e) { Log.Warning("Realm " + Current.Title + " OnIncomingDamage failed: " + e.Message); }
        }

        /// <summary>
        /// This is static because Gauntlet.Init subscribes it to
        /// GlobalEventManager.onServerDamageDealt, so it routes through Instance.
        /// </summary>
        internal static void OnServerDamageDealt(DamageReport report)
        {
            var host = Instance;
            if (!host || !host.RealmLive || host.Current == null || report == null) return;
            try { host.Current.OnDamageDealt(host.Ctx, report); }
            catch (Exception e) { Log.Warning("Realm " + host.Current.Title + " OnDamageDealt failed: " + e.Message); }
        }

        // ------------------------------------------------------------------
        // Server fixed tick.
        // ------------------------------------------------------------------
        private static float nextUpdateError;

        private void FixedUpdate()
        {
            if (!NetworkServer.active || !RealmLive || Current == null) return;
            float dt = Time.fixedDeltaTime;

            // The budget builds up over time toward Cap, and spending it through ConsumeBudget
            // draws it down.
            budget = Mathf.Min(Full * Cap, budget + Full * Rate * dt);

            try { Current.ServerUpdate(Ctx, dt); }
            catch (Exception e)
            {
                // The error log is throttled to once per 5 s, shared by every host.
                if (Time.time >= nextUpdateError) { nextUpdateError = Time.time + 5f; Log.Warning($"Realm {Current.Title} update failed: {e}"); }
            }

            float elapsed = Time.time - realmStart;
            // Once the limit passes, this runs every tick until the phase controller ends the
            // realm.
            if (elapsed > ModConfig.GauntletRealmTimeLimit.Value && PhaseCtrl)
            {
                Log.Info("Realm " + Current.Title + " reached its time limit; moving on.");
                MechanicDamage(1f);
            }

            if (ModConfig.AutoTest.Value) AutoTestTick(elapsed);
        }

        // Self-validation: every few seconds run the realm's own autotest and
        // cycle through its attacks; finish a realm that has stalled.
        private void AutoTestTick(float elapsed)
        {
            // The realm's first listed player is the autotest target. Without any player, only the
            // stall check runs.
            var players = Ctx.Players();
            var target = players.Count > 0 ? players[0] : null;

            if (Time.time >= nextAutoTest && target)
            {
                nextAutoTest = Time.time + 3f;
                try { Current.AutoTest(Ctx, target, elapsed); }
                catch (Exception e) { Log.Warning($"[autotest] realm {Current.Title} AutoTest failed: {e}"); }

                // This cycles through attack kinds in turn, and advances only when an attack
                // actually started.
                if (BossFree && Current.AttackCount > 0)
                {
                    int kind = (int)autoKind % Current.AttackCount;
                    if (ForceAttack(kind, target, false)) autoKind++;
                }
            }

            // Safety net: if a realm is clearly not advancing, finish it.
            float stall = Mathf.Max(18f, Current.AttackCount * 6f + 6f);
            // The stall time is 6 s per attack plus 6, but at least 18 s: three attacks give 24 s,
            // and one attack gives 18 s.
            if (elapsed > stall && Health && Health.alive && !Shifting && PhaseCtrl && !PhaseCtrl.TransformPending)
            {
                Log.Info("[autotest] finishing realm " + Current.Title);
                MechanicDamage(1f);
            }
        }
    }
}
