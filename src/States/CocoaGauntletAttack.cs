/*
 * Carries one realm attack as a networked entity state. The fields describing the attack are
 * written and read in matching order, so every peer builds the same AttackScript from them. On
 * entry the realm makes the script and gives it a back reference to this state; the script reaches
 * the body, motor, aim and animator through the internal members. Every hook call goes through
 * Run, which catches and rate-limits errors. The authority returns to main when Duration is
 * reached, when Finish is called, or at once if no script was made.
 */
using UnityEngine;
using UnityEngine.Networking;
using EntityStates;
using RoR2;
using KinematicCharacterController;
using System;

namespace CocoaBoss.States
{
    /// <summary>
    /// One scripted attack from a realm script. Networked so every player watches it the same.
    /// </summary>
    public class CocoaGauntletAttack : CocoaBaseState
    {
        /// <summary>
        /// RealmIndex and Kind are sent as single bytes, so only values 0 to 255 arrive unchanged.
        /// </summary>
        public int RealmIndex, Kind, Seed;
        public Vector3 A, B;
        public float F;
        /// <summary>
        /// At most the first 16 points are sent. V is padded with zero vectors when it is shorter
        /// than P, so both arrays have the same length after reading.
        /// </summary>
        public Vector3[] P = new Vector3[0], V = new Vector3[0];
        public GameObject Target;

        public CharacterBody TargetBody => Target ? Target.GetComponent<CharacterBody>() : null;
        protected override CocoaSuperVisuals.Look AttackLook => Gauntlet.LookOf(RealmIndex);
        /// <summary>
        /// Allows 8 s beyond the script's duration, or 14 s in total when no script exists.
        /// </summary>
        protected override float Watchdog => (script != null ? script.Duration : 6f) + 8f;
        // Internals exposed for the realm scripts (internal to this assembly).
        internal bool IsAuth => isAuthority;
        internal float Age => fixedAge;
        internal CharacterBody Body => characterBody;
        internal CharacterMotor Motor => characterMotor;
        internal Vector3 Forward => FlatForward;
        internal float Damage => damageStat;
        internal TeamIndex TeamOf => Team;
        internal CocoaAnimator AnimRef => Anim;
        internal CocoaSuperVisuals VisualsRef => Visuals;
        internal bool Crit() => RollCrit();
        internal void Halt() => StopMoving();
        internal void Turn(Vector3 p, float rate) => FaceTowards(p, rate);
        /// <summary>
        /// The outer.state check stops a late call from ending whatever state has already replaced
        /// this one.
        /// </summary>
        internal void Finish() { if (isAuthority && outer.state == this) outer.SetNextStateToMain(); }

        // Puts the body's feet at the given point and stops it (authority only).
        internal void PlaceFeet(Vector3 foot)
        {
            if (!isAuthority || !characterMotor) return;
            // Puts the body origin 5.7 units above the feet. Passing true bypasses interpolation,
            // so the body jumps instead of sliding.
            characterMotor.Motor.SetPosition(foot + Vector3.up * 5.7f, true);
            characterMotor.velocity = Vector3.zero;
        }

        internal Vector3 MouthPos()
        {
            ChildLocator c = GetModelChildLocator();
            Transform m = c ? c.FindChild("Mouth") : null;
            // Fallback when the model has no Mouth child: 7 units ahead and 2 up from the body
            // origin.
            if (!m) return transform.position + FlatForward * 7f + Vector3.up * 2f;
            return m.position + FlatForward * 1.5f;
        }

        internal Vector3 HeadPos()
        {
            ChildLocator c = GetModelChildLocator();
            Transform m = c ? c.FindChild("Head") : null;
            // Fallback when there is no Head child: 4 units above the body origin.
            if (!m) return transform.position + Vector3.up * 4f;
            return m.position + Vector3.up * 2f;
        }

        public override void OnSerialize(NetworkWriter w)
        {
            base.OnSerialize(w);
            w.Write((byte)RealmIndex); w.Write((byte)Kind); w.Write(Seed);
            w.Write(A); w.Write(B); w.Write(F); w.Write(Target);
            // The count is capped at 16 and written as one byte before the point and velocity
            // pairs.
            int n = Mathf.Min(P.Length, 16);
            w.Write((byte)n);
            for (int i = 0; i < n; i++) { w.Write(P[i]); w.Write(i < V.Length ? V[i] : Vector3.zero); }
        }

        public override void OnDeserialize(NetworkReader r)
        {
            base.OnDeserialize(r);
            // The read order must match OnSerialize field for field, or every later value is
            // misread.
            RealmIndex = r.ReadByte(); Kind = r.ReadByte(); Seed = r.ReadInt32();
            A = r.ReadVector3(); B = r.ReadVector3(); F = r.ReadSingle(); Target = r.ReadGameObject();
            int n = r.ReadByte();
            P = new Vector3[n]; V = new Vector3[n];
            for (int i = 0; i < n; i++) { P[i] = r.ReadVector3(); V[i] = r.ReadVector3(); }
        }

        private AttackScript script;
        private bool exited;
        /// <summary>
        /// Static, so the 4-second throttle is shared by all gauntlet attacks.
        /// </summary>
        private static float nextErrorLog;

        public override void OnEnter()
        {
            base.OnEnter();
            StopMoving();
            var realm = Gauntlet.Get(RealmIndex);
            try { script = realm != null ? realm.MakeAttack(Kind) : null; }
            catch (Exception e) { Log.Warning($"Realm {RealmIndex} attack {Kind} could not be made: {e.Message}"); }
            if (script == null) return;   // fallback state takes over next frame
            // The back reference must be set before Enter runs, because the script reaches the
            // body through it.
            script.S = this;
            Run(script.Enter, "enter");
            if (NetworkServer.active && ModConfig.AutoTest.Value)
                Log.Info($"[autotest] realm {RealmIndex} ({realm?.Title}) attack {Kind}");
        }

        // One realm script can never break the rest: every hook is quarantined here.
        private void Run(Action a, string where)
        {
            try { a(); }
            catch (Exception e)
            {
                // Logs at most one warning every 4 seconds across all attacks; failures in between
                // are dropped silently.
                if (Time.time >= nextErrorLog) { nextErrorLog = Time.time + 4f; Log.Warning($"Realm {RealmIndex} attack {Kind} {where} failed: {e}"); }
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (script == null) { if (isAuthority) outer.SetNextStateToMain(); return; }
            float t = fixedAge;
            Run(() => script.Fixed(t), "fixed");
            Run(() => script.TickHazards(t), "hazards");
            // Set after the hooks, so on the next tick prevFixed holds this tick's time.
            script.prevFixed = t;
            // Only the authority ends the state. The state check avoids queuing main twice after
            // Finish.
            if (isAuthority && t >= script.Duration && outer.state == this) outer.SetNextStateToMain();
        }

        public override void Update()
        {
            base.Update();
            if (script == null) return;
            float t = fixedAge;
            Run(() => script.Frame(t), "frame");
            Run(() => script.FrameHazards(t), "hazard visuals");
        }

        public override void OnExit()
        {
            // The exited flag makes sure Exit and cleanup run at most once.
            if (!exited && script != null)
            {
                exited = true;
                Run(script.Exit, "exit");
                Run(script.CleanupHazards, "cleanup");
            }
            // Mecha bodies keep gravity off; every other body gets it back.
            if (characterMotor && !CocoaHover.IsMecha(gameObject)) characterMotor.useGravity = true;
            if (Anim) { Anim.spinSpeed = 0; Anim.beamCharge = 0; Anim.SetPose(CocoaAnimator.Pose.Idle); }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
