/*
 * Base type for scripted boss attacks, plus the three timed hazard kinds an attack can own. A
 * subclass overrides Enter, Fixed, Frame and Exit, reads its context through protected properties
 * that forward to S, and adds Strike, Lane and RingWave objects to its lists. TickHazards runs the
 * hazards' damage checks, FrameHazards runs their visuals, and CleanupHazards tears down whatever
 * remains along with anything registered through Keep. Damage is applied only when
 * NetworkServer.active is true, while markers and impact effects run on every machine, so each
 * hazard splits its firing into a server damage part and a shared visual part. A pct above zero
 * selects a percent-of-health hit instead of a damage-stat hit.
 */
using CocoaBoss.States;
using EntityStates;
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace CocoaBoss
{
    /// <summary>A single scripted attack, with the hazards it owns and helpers for hitting players.</summary>
    public abstract class AttackScript
    {
        internal CocoaGauntletAttack S;

        // ---- lifecycle --------------------------------------------------------

        public virtual float Duration => 2.5f;
        public virtual void Enter() { }

        public virtual void Fixed(float t) { }

        public virtual void Frame(float t) { }
        public virtual void Exit() { }

        // ---- references -------------------------------------------------------

        protected Vector3 A => S.A; protected Vector3 B => S.B; protected int Seed => S.Seed; protected float F => S.F;
        protected CharacterBody Target => S.TargetBody;
        protected Vector3[] Points => S.P; protected Vector3[] Velocities => S.V;

        /// <summary>Whether this fixed step crossed a point along the move's timeline.</summary>
        protected bool Passed(float time) => prevFixed < time && S.Age >= time;

        /// <summary>Random that comes out identical on every machine.</summary>
        protected System.Random Rng(int salt = 0) => new System.Random(S.Seed * 7919 + salt * 104729 + 17);
        /// <summary>
        /// Maps NextDouble's [0,1) onto [lo,hi); for example, lo 2, hi 6 and a draw of 0.25 give 3.
        /// </summary>
        protected static float Range(System.Random r, float lo, float hi) => lo + (float)r.NextDouble() * (hi - lo);

        // ---- lifecycle / sim --------------------------------------------------
        protected bool Server => NetworkServer.active;
        protected bool Auth => S.IsAuth;
        protected float T => S.Age;
        protected CharacterBody Body => S.Body;
        protected Vector3 Pos => S.transform.position;
        /// <summary>Lowest point of the body; use this, not the origin, where geometry matters.</summary>
        protected Vector3 Foot => Pos + Vector3.down * 5.5f;
        protected Vector3 Fwd => S.Forward;
        protected float DamageStat => S.Damage;
        protected CocoaAnimator Anim => S.AnimRef;
        protected CocoaSuperVisuals Visuals => S.VisualsRef;
        protected static Vector3 Center => CocoaArena.Center;
        protected static float PlatformR => CocoaCosmos.PlatformRadius;
        protected Vector3 Mouth() => S.MouthPos();
        protected Vector3 Head() => S.HeadPos();

        protected Realm Realm => Gauntlet.Get(S.RealmIndex);

        // ---- geometry -------------------------------------------------------

        protected static Vector3 Ground(Vector3 p) => new Vector3(p.x, CocoaArena.Center.y, p.z);
        protected static Vector3 OnPlatform(Vector3 p, float margin = 6f) => RealmContext.OnPlatform(p, margin);
        /// <summary>
        /// Drops the vertical part so the hit helpers measure directions and distances on the
        /// horizontal plane.
        /// </summary>
        protected static Vector3 Flat(Vector3 v) { v.y = 0; return v; }

        // ---- body -----------------------------------------------------------

        protected void Stop() => S.Halt();
        protected void Face(Vector3 point, float degPerSec = 360f) => S.Turn(point, degPerSec);
        /// <summary>Snaps the feet to a point; gravity then takes over. `foot` is feet level.</summary>
        protected void Teleport(Vector3 foot) => S.PlaceFeet(foot);
        /// <summary>
        /// Does nothing when there is no motor, so attacks can call it unconditionally.
        /// </summary>
        protected void SetVelocity(Vector3 v) { if (S.Motor) S.Motor.velocity = v; }
        protected void Gravity(bool on) { if (S.Motor) S.Motor.useGravity = on; }

        // ---- presentation ---------------------------------------------------

        protected void Pose(CocoaAnimator.Pose p, float duration, float hit = 0.5f) => Anim?.SetPose(p, duration, hit);
        /// <summary>
        /// Plays the bark animation when an animator exists; the sound is played at the head
        /// position either way.
        /// </summary>
        protected void Bark(float loudness = 1f, float pitch = 1f, bool fullRange = false)
        {
            Anim?.Bark();
            CocoaAudio.Bark(Head(), loudness, -1, pitch, fullRange, false);
        }

        /// <summary>Plays a wwise event on the boss's object.</summary>
        protected void Sound(string wwiseEvent) => Util.PlaySound(wwiseEvent, S.gameObject);

        protected void End() => S.Finish();

        // ---- hits -----------------------------------------------------------

        protected IEnumerable<CharacterBody> Players()
        {
            // Skips destroyed team members and bodies without a health component or already dead,
            // so callers never see corpses.
            foreach (var tm in TeamComponent.GetTeamMembers(TeamIndex.Player))
            {
                var b = tm ? tm.body : null;
                if (b && b.healthComponent && b.healthComponent.alive) yield return b;
            }
        }

        /// <summary>Radius damage around a point. `coef` is a multiple of our damage stat.</summary>
        protected void Blast(Vector3 pos, float radius, float coef, float force = 1500f, Vector3? push = null)
        {
            // Clients and non-positive coefficients do nothing. With no push given, the extra
            // force points straight up at 40 % of force, and the None falloff means every target
            // inside the radius takes full damage.
            if (!Server || coef <= 0) return;
            new BlastAttack
            {
                attacker = S.gameObject, inflictor = S.gameObject,
                teamIndex = S.TeamOf, baseDamage = DamageStat * coef, baseForce = force,
                bonusForce = push ?? Vector3.up * force * 0.4f,
                position = pos, radius = radius, falloffModel = BlastAttack.FalloffModel.None,
                crit = S.Crit(), procCoefficient = 1f, attackerFiltering = AttackerFiltering.NeverHitSelf
            }.Fire();
        }

        /// <summary>One body.</summary>
        protected void HitBody(CharacterBody v, float coef, Vector3 force = default)
        {
            // Guards let callers pass dead or missing bodies without checking them first.
            if (!Server || !v || !v.healthComponent || !v.healthComponent.alive || coef <= 0) return;
            var info = new DamageInfo
            {
                attacker = S.gameObject, inflictor = S.gameObject,
                damage = DamageStat * coef, crit = S.Crit(), procCoefficient = 1f,
                position = v.corePosition, force = force,
                damageColorIndex = DamageColorIndex.Default, damageType = DamageType.Generic
            };
            v.healthComponent.TakeDamage(info);
            // This path raises the global on-hit and on-hit-all events itself, and only when the
            // damage was not rejected.
            if (!info.rejected && GlobalEventManager.instance)
            {
                GlobalEventManager.instance.OnHitEnemy(info, v.gameObject);
                GlobalEventManager.instance.OnHitAll(info, v.gameObject);
            }
        }

        /// <summary>`pct` percent of full combined health, bypassing armor and one-shot protection; procs nothing.</summary>
        protected void PctHit(CharacterBody v, float pct, Vector3 force = default)
        {
            // Damage is a share of full combined health, not of the boss's stat: for example, pct
            // 10 on a 500-health body deals 50 whatever its armor. Proc coefficient 0 and no crit
            // keep item effects out of it.
            if (!Server || !v || !v.healthComponent || !v.healthComponent.alive || pct <= 0) return;
            v.healthComponent.TakeDamage(new DamageInfo
            {
                attacker = S.gameObject, inflictor = S.gameObject, position = v.corePosition,
                crit = false, procCoefficient = 0f,
                damage = v.healthComponent.fullCombinedHealth * pct / 100f,
                force = force, damageColorIndex = DamageColorIndex.Default,
                damageType = DamageType.BypassArmor | DamageType.BypassOneShotProtection
            });
        }

        /// <summary>
        /// Hits each living player whose core lies within width plus their own radius of segment
        /// a–b, pushing them along a→b and slightly upward.
        /// </summary>
        protected void HitSegment(Vector3 a, Vector3 b, float width, float coef, float force = 1200f, float pct = 0f)
        {
            if (!Server) return;
            // A segment too short to give a direction falls back to world forward so normalization
            // never sees a zero vector.
            Vector3 dir = Flat(b - a).sqrMagnitude > .01f ? Flat(b - a).normalized : Vector3.forward;
            foreach (var v in Players())
                if (CocoaAfterimageRush.DistToSegment(v.corePosition, a, b) <= width + v.radius)
                {
                    var f = dir * force + Vector3.up * force * 0.4f;
                    if (pct > 0) PctHit(v, pct, f); else HitBody(v, coef, f);
                }
        }

        /// <summary>
        /// Hits players inside a horizontal wedge of halfAngle around dir, out to range, and within
        /// 12 units above or below the origin.
        /// </summary>
        protected void HitCone(Vector3 origin, Vector3 dir, float range, float halfAngle, float coef, float force = 1500f, float pct = 0f)
        {
            if (!Server) return;
            dir = Flat(dir).sqrMagnitude > .001f ? Flat(dir).normalized : Vector3.forward;
            foreach (var v in Players())
            {
                // Horizontal reach includes the body's radius; the vertical limit is a fixed 12.
                Vector3 d = v.corePosition - origin; float dy = d.y; d.y = 0; if (d.magnitude > range + v.radius || Mathf.Abs(dy) > 12f) continue;
                // Players within 1 unit of the origin skip the angle test, since their direction
                // from it is too small to be meaningful.
                if (d.sqrMagnitude > 1f && Vector3.Angle(dir, d) > halfAngle) continue;
                // A zero offset normalizes to zero, which leaves such a player only the upward
                // part of the push.
                var f = d.normalized * force + Vector3.up * force * 0.4f;
                if (pct > 0) PctHit(v, pct, f); else HitBody(v, coef, f);
            }
        }

        /// <summary>
        /// Cylinder test: horizontal distance at most radius plus body radius, and vertical offset
        /// at most height.
        /// </summary>
        protected void HitRadius(Vector3 center, float radius, float coef, float force = 1500f, float pct = 0f, float height = 12f)
        {
            if (!Server) return;
            foreach (var v in Players())
            {
                Vector3 d = v.corePosition - center; float dy = d.y; d.y = 0;
                if (d.magnitude > radius + v.radius || Mathf.Abs(dy) > height) continue;
                // Pushes outward from the center, or world forward when standing on it, with
                // upward force at half strength.
                var f = (d.sqrMagnitude > .01f ? d.normalized : Vector3.forward) * force + Vector3.up * force * 0.5f;
                if (pct > 0) PctHit(v, pct, f); else HitBody(v, coef, f);
            }
        }

        // ---- owned objects ----------------------------------------------------

        protected readonly List<Strike> Strikes = new List<Strike>();
        protected readonly List<Lane> Lanes = new List<Lane>();
        protected readonly List<RingWave> Waves = new List<RingWave>();
        protected readonly List<GameObject> Temp = new List<GameObject>();
        /// <summary>
        /// Registers a spawned object so CleanupHazards destroys it; null is passed through without
        /// being added.
        /// </summary>
        protected GameObject Keep(GameObject go) { if (go) Temp.Add(go); return go; }

        // ---- internal hooks ---------------------------------------------------
        internal float prevFixed = -1f;
        /// <summary>
        /// Each list advances in order: strikes, then lanes, then waves. Hazards stay in their
        /// lists after firing and simply ignore later ticks.
        /// </summary>
        internal void TickHazards(float t) { foreach (var s in Strikes) s.Tick(this, t); foreach (var l in Lanes) l.Tick(this, t); foreach (var w in Waves) w.Tick(this, t); }
        internal void FrameHazards(float t) { foreach (var s in Strikes) s.Frame(t); foreach (var l in Lanes) l.Frame(t); foreach (var w in Waves) w.Frame(t); }
        /// <summary>
        /// The hazard lists are not cleared here, only Temp, so hazards must not be cleaned up
        /// twice and then reused.
        /// </summary>
        internal void CleanupHazards() { foreach (var s in Strikes) s.Cleanup(); foreach (var l in Lanes) l.Cleanup(); foreach (var w in Waves) w.Cleanup(); foreach (var g in Temp) if (g) UnityEngine.Object.Destroy(g); Temp.Clear(); }
        /// <summary>
        /// Percent hits go through the player-only cylinder test with its default 12 height, while
        /// stat hits use a BlastAttack at the same point.
        /// </summary>
        internal void DoBlast(Vector3 pos, float radius, float coef, float pct, float force) { if (pct > 0) HitRadius(pos, radius, 0, force, pct); else Blast(pos, radius, coef, force); }
        internal void DoSegment(Vector3 a, Vector3 b, float width, float coef, float pct, float force) => HitSegment(a, b, width, coef, force, pct);
        internal void DoBody(CharacterBody v, float coef, float pct, Vector3 force) { if (pct > 0) PctHit(v, pct, force); else HitBody(v, coef, force); }
        internal IEnumerable<CharacterBody> PlayersInternal() => Players();
    }

    /// <summary>A damaging marker over time: telegraphed on the ground, it lands from above and impacts on arrival.</summary>
    public class Strike
    {
        /// <summary>
        /// Impact centre on the ground; damage is applied 0.8 above it and the boom effect 1 above
        /// it.
        /// </summary>
        public Vector3 Pos;
        /// <summary>
        /// Time on the attack's timeline when the ground marker appears; At is when damage lands.
        /// </summary>
        public float Shown;
        public float At = 1.5f, Radius = 5f, Coef = 3f, Pct = 0;
        public float Force = 1500f;
        public Color Color = new Color(1f, 0.25f, 0.15f);
        public bool Marker = true;
        /// <summary>Visual time to land on the floor.</summary>
        public float Travel = 0.9f, FallHeight = 45f;
        public bool Boom = true;
        /// <summary>Builds the falling visual.</summary>
        public Func<GameObject> Visual;
        /// <summary>Where the visual starts instead of straight above.</summary>
        public Vector3? From;
        /// <summary>Arc height and spin of the visual on its way down.</summary>
        public float Arc, Spin;
        /// <summary>Leave the visual on the ground after the hit instead of destroying it.</summary>
        public bool KeepVisual;
        /// <summary>Runs on every machine when the hit lands.</summary>
        public Action<Vector3> OnImpact;
        /// <summary>
        /// Server-only counterpart of OnImpact, called after the blast damage with the impact
        /// position.
        /// </summary>
        public Action<Vector3> OnImpactServer;
        private GameObject marker, obj;
        /// <summary>
        /// fired latches the one-time impact; launched latches the one-time creation of the falling
        /// visual.
        /// </summary>
        private bool fired, launched;

        internal void Tick(AttackScript s, float t)
        {
            // Fires once, on the first tick at or after At, even if several ticks were skipped.
            if (fired || t < At) return;
            fired = true;
            if (NetworkServer.active)
            {
                // Both coefficients at zero make a purely visual strike that still runs its
                // callbacks.
                if (Coef > 0 || Pct > 0) s.DoBlast(Pos + Vector3.up * 0.8f, Radius, Coef, Pct, Force);
                try { OnImpactServer?.Invoke(Pos); }
                catch (System.Exception e) { Log.Warning("Strike server impact failed: " + e.Message); }
            }
            // The visual part runs on every machine, server included, and errors in it are logged
            // without stopping other hazards.
            try
            {
                if (marker) UnityEngine.Object.Destroy(marker);
                if (obj && !KeepVisual) UnityEngine.Object.Destroy(obj);
                if (Boom) Fx.Boom(Pos + Vector3.up, Radius, Color);
                OnImpact?.Invoke(Pos);
            }
            catch (System.Exception e) { Log.Warning("Strike impact visual failed: " + e.Message); }
        }

        internal void Frame(float t)
        {
            try
            {
                // The marker is created lazily on the first frame at or after Shown, and never
                // after the strike has fired.
                if (!fired && Marker && !marker && t >= Shown) marker = Fx.Marker(Pos, Radius, Color);
                // The visual is launched Travel seconds before At, so it touches down exactly as
                // damage lands; with defaults that is 1.5 - 0.9 = 0.6.
                float fall = At - Travel;
                if (Visual != null && !launched && t >= fall) { launched = true; obj = Visual(); }
                if (obj && !fired)
                {
                    float w = Mathf.Clamp01((t - fall) / Mathf.Max(0.01f, Travel));
                    // Without From the fall is quadratic and speeds up: halfway through Travel it
                    // has covered 25 %, sitting 45 × 0.75 = 33.75 above Pos. With From the motion
                    // is linear. Arc adds a hump of 4w(1-w), which peaks at exactly Arc when w =
                    // 0.5.
                    Vector3 p = Vector3.Lerp(From ?? Pos + Vector3.up * FallHeight, Pos, From.HasValue ? w : w * w)
                        + Vector3.up * Arc * 4 * w * (1 - w);
                    obj.transform.position = p;
                    // Spin is in degrees per second around world up.
                    if (Spin != 0) obj.transform.Rotate(Vector3.up, Spin * Time.deltaTime, Space.World);
                }
            }
            catch (Exception e) { Log.Warning("Strike visual failed: " + e.Message); Visual = null; }
        }

        /// <summary>
        /// Removes the marker and visual even if the strike never fired, so an interrupted attack
        /// leaves nothing behind.
        /// </summary>
        internal void Cleanup() { if (marker) UnityEngine.Object.Destroy(marker); if (obj) UnityEngine.Object.Destroy(obj); }
    }

    /// <summary>A line hazard between two points: shown as a strip, it hits everyone on the segment when it fires.</summary>
    public class Lane
    {
        /// <summary>
        /// Shown is when the strip appears; At is when the lane damages everything on From–To.
        /// </summary>
        public float Shown;
        public float At = 1.5f, Width = 5f, Coef = 3f, Force = 1200f;
        public Color Color = new Color(1f, 0.25f, 0.15f);
        public bool Boom = true;
        public Vector3 From, To;
        public float Pct;
        public Action<Vector3, Vector3> OnFire;
        private GameObject strip;
        private bool fired;

        internal void Tick(AttackScript s, float t)
        {
            if (fired || t < At) return;
            fired = true;
            if (NetworkServer.active)
                if (Coef > 0 || Pct > 0) s.DoSegment(From + Vector3.up, To + Vector3.up, Width, Coef, Pct, Force);
            try
            {
                if (strip) UnityEngine.Object.Destroy(strip);
                if (Boom) Fx.LaneFlash(From, To, Width, Color);
                OnFire?.Invoke(From, To);
            }
            catch (System.Exception e) { Log.Warning("Lane visual failed: " + e.Message); }
        }

        internal void Frame(float t)
        {
            // Strip creation errors are swallowed so a failed visual never blocks the timed
            // damage.
            if (!fired && !strip && t >= Shown)
                try { strip = Fx.Strip(From, To, Width * 2f, new Color(Color.r, Color.g, Color.b, 0.35f)); }
                catch { }
            if (strip)
            {
                // w runs from 0 at Shown to 1 at At; the 0.05 floor keeps the division finite when
                // both are equal.
                float w = Mathf.Clamp01((t - Shown) / Mathf.Max(0.05f, At - Shown));
                // The strip pulses between 92 % and 100 % scale, and the pulse speeds up from 10
                // to 40 radians per second as the lane nears firing.
                strip.transform.localScale = new Vector3(1, 1, 1) * (0.92f + 0.08f * Mathf.Sin(t * (10f + 30f * w)));
            }
        }

        internal void Cleanup() { if (strip) UnityEngine.Object.Destroy(strip); }
    }

    /// <summary>An expanding ring of damage around a center: ripples outward and hits anyone on it once.</summary>
    public class RingWave
    {
        public float At;
        public float Speed = 32f, MaxRadius = 110f, Height = 2.2f;
        public float Thickness = 2.5f, Coef = 2.5f, Force = 1600f;
        public Color Color = new Color(1f, 0.4f, 0.7f);
        public Vector3 Center;
        public float Pct;
        public Func<GameObject> Visual;
        private GameObject vis;
        /// <summary>
        /// Each player can be hit at most once per wave, however many ticks find them on the ring.
        /// </summary>
        private readonly HashSet<CharacterBody> hit = new HashSet<CharacterBody>();

        /// <summary>
        /// Radius grows linearly from zero at At; for example, At 1 and Speed 32 give radius 32 at
        /// t = 2.
        /// </summary>
        private float RadiusAt(float t) => (t - At) * Speed;

        internal void Tick(AttackScript s, float t)
        {
            // Damage is server-only and starts at At; RingWave has no fired flag, so hits are
            // limited only by the hit set.
            if (t < At || !NetworkServer.active) return;
            float r = RadiusAt(t);
            // Once the ring passes MaxRadius by more than its thickness, ticks stop checking
            // players.
            if (r > MaxRadius + Thickness) return;
            foreach (var v in s.PlayersInternal())
            {
                if (hit.Contains(v)) continue;
                Vector3 d = v.footPosition - Center; float dy = d.y; d.y = 0;
                // A player is on the ring when their horizontal distance is within Thickness plus
                // half their radius of r, and their feet are between 4 below and Height above the
                // center.
                if (Mathf.Abs(d.magnitude - r) > Thickness + v.radius * .5f || dy > Height || dy < -4f) continue;
                hit.Add(v);
                s.DoBody(v, Coef, Pct, (d.sqrMagnitude > .01f ? d.normalized : Vector3.forward) * Force + Vector3.up * Force * .5f);
            }
        }

        internal void Frame(float t)
        {
            if (t < At) return;
            float r = RadiusAt(t);
            try
            {
                // A custom Visual takes priority; otherwise a default ring is built from Color and
                // Height.
                if (!vis) vis = Visual != null ? Visual() : Fx.WaveRing(Color, Height);
                if (!vis) return;
                vis.transform.position = Center;
                float k = 1 - Mathf.Clamp01((r - MaxRadius * .85f) / (MaxRadius * .15f));
                // Scales the ring's x and z to the current radius, never below 0.1, while y stays
                // 1.
                vis.transform.localScale = new Vector3(Mathf.Max(.1f, r), 1f, Mathf.Max(.1f, r)) * Mathf.Max(.01f, k > 0 ? 1 : .01f);
                // Pushing At to float.MaxValue makes both Frame and Tick return early from now on,
                // so the ring does not rebuild its visual or hit anyone again.
                if (r > MaxRadius) { UnityEngine.Object.Destroy(vis); vis = null; At = float.MaxValue; }
            }
            catch { }
        }
        internal void Cleanup() { if (vis) UnityEngine.Object.Destroy(vis); }
    }
}
