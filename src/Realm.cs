using System.Collections.Generic;
using CocoaBoss.States;
using RoR2;
using UnityEngine;

namespace CocoaBoss
{
    // Each realm gives Cocoa her own gauntlet: a theme (colors), its own
    // attacks, props and set.
    public struct RealmPalette
    {
        public Color SkyTop, SkyHorizon, SkyBottom, Ambient;
        public float Sun;
        public Color SunTint;
        public Color Tint;
        public Color Floor;

        public static RealmPalette Make(Color top, Color horizon, Color bottom, Color ambient,
            float sun = 1f, Color? sunTint = null, Color? tint = null, Color? floor = null)
            => new RealmPalette
            {
                SkyTop = top, SkyHorizon = horizon, SkyBottom = bottom, Ambient = ambient,
                Sun = sun, SunTint = sunTint ?? Color.white, Tint = tint ?? Color.clear,
                Floor = floor ?? Color.clear
            };
    }

    // What a realm sees of each material it clones, so it can decide the
    // look without name-matching twice.
    public struct MatInfo
    {
        public string Name;
        public Color Color;
        public bool Eye, Glint, Mouth, Dark;
        /// <summary>
        /// Any material not flagged as eye, mouth or dark counts as fur; a glint flag alone does
        /// not stop it being fur.
        /// </summary>
        public bool Fur => !Eye && !Mouth && !Dark;
    }

    public abstract class Realm
    {
        public int Index;

        public abstract string Title { get; }
        public abstract string Inspiration { get; }
        public abstract string BossName { get; }
        public abstract string Intro { get; }

        public abstract Color Theme { get; }
        public abstract RealmPalette Palette { get; }

        /// <summary>
        /// Sets the look: hands back the material to use in place of
        /// each material of the boss model.
        /// </summary>
        public abstract Material CocoaMaterial(Material original, MatInfo info);

        // -------------- the challenges

        public abstract int AttackCount { get; }
        /// <summary>
        /// Kind is an index in 0..AttackCount-1, the range PickAttack draws from by default.
        /// </summary>
        public abstract AttackScript MakeAttack(int kind);
        public abstract int SignatureKind { get; }
        public virtual float SpeedBonus => 0.6f;

        /// <summary>The realm's own prop set.</summary>
        public virtual void BuildSet(Transform root, System.Random rng) { }
        public virtual void UpdateSet(Transform root, float t) { }

        /// <summary>Per-realm props that belong on the sky.</summary>
        public virtual void BuildSkyDecor(Transform decor, float R) { }

        /// <summary>Where each challenger stands, and where Cocoa starts.</summary>
        public virtual Vector3 PlayerSpawn(int i, int n)
        {
            // Players stand on a 45-unit ring around 270 degrees, 10 degrees apart and centered on
            // that angle; with n = 3 the angles are 260, 270 and 280.
            float deg = 270f + (i - (n - 1) * 0.5f) * 10f;
            float rad = deg * Mathf.Deg2Rad;
            // Y is 0.5 above the center, so players do not spawn inside the floor.
            return CocoaArena.Center + new Vector3(Mathf.Cos(rad) * 45f, 0.5f, Mathf.Sin(rad) * 45f);
        }
        /// <summary>
        /// Cocoa starts 30 units along +Z, across the center from the players' arc around 270
        /// degrees.
        /// </summary>
        public virtual Vector3 BossStart => CocoaArena.Center + new Vector3(0, 0, 30);

        public virtual void BuildCocoaExtras(Transform extras, CocoaParts parts) { }
        public virtual void UpdateCocoaExtras(Transform extras, float t) { }

        public virtual void UpdateHud(GauntletHud hud, GauntletNet net, CharacterBody me) { }
        public virtual void OnEvent(int kind, Vector3 pos, float a, int b) { }

        /// <summary>Runs for the local player every physics tick.</summary>
        public virtual void LocalPlayerFixed(CharacterBody body, GauntletNet net, float dt) { }

        // -------------- props

        public virtual string PropContext(int slot, int state) => "Use";
        public virtual bool PropAvailable(int slot, int state, GauntletNet net, CharacterBody who) => true;

        /// <summary>Builds the visual of a prop.</summary>
        public virtual void BuildProp(Transform visual, int slot, int state) { }
        public virtual void UpdateProp(Transform prop, int slot, int state, GauntletNet net) { }
        public virtual float PropRadius(int slot) => 3.2f;

        /// <summary>Where active props ride, if they follow something.</summary>
        public virtual bool PropFollow(int slot, int state, GauntletNet net, out Vector3 pos)
        { pos = default; return false; }
        /// <summary>Whether the prop shows on the scanner.</summary>
        public virtual bool PropOnScanner(int slot) => true;

        // -------------- minions

        public virtual void DressMinion(Transform model, MinionKind kind, int variant, bool ally) { }

        // -------------- the gauntlet (server)

        public virtual void ServerStart(RealmContext ctx) { }
        public virtual void ServerUpdate(RealmContext ctx, float dt) { }
        public virtual void ServerEnd(RealmContext ctx) { }

        /// <summary>Before Cocoa takes damage.</summary>
        public virtual void OnIncomingDamage(RealmContext ctx, DamageInfo di) { }
        /// <summary>After damage is dealt.</summary>
        public virtual void OnDamageDealt(RealmContext ctx, DamageReport report) { }
        public virtual void OnInteract(RealmContext ctx, RealmProp prop, CharacterBody who) { }
        public virtual void AutoTest(RealmContext ctx, CharacterBody player, float t) { }

        // -------------- the attack machine

        public virtual float AttackInterval => 3.2f;   // time between her moves
        /// <summary>
        /// The upper bound is exclusive, so the default draw is 0..AttackCount-1; with an
        /// AttackCount of 0 it returns 0.
        /// </summary>
        public virtual int PickAttack(RealmContext ctx, CharacterBody target, float dist)
            => UnityEngine.Random.Range(0, AttackCount);

        public virtual void Prepare(RealmContext ctx, int kind, CocoaGauntletAttack atk,
            CharacterBody me, CharacterBody target)
        {
            atk.Target = target ? target.gameObject : null;
            // With no target, the aim point is 10 units in front of Cocoa.
            atk.A = target ? target.footPosition : me.footPosition + me.transform.forward * 10f;
            atk.B = me.footPosition;
            FillPlayers(atk);
        }

        /// <summary>Every living player's foot and horizontal velocity.</summary>
        public static void FillPlayers(CocoaGauntletAttack atk)
        {
            var ps = new List<Vector3>();
            var vs = new List<Vector3>();
            foreach (var tc in TeamComponent.GetTeamMembers(TeamIndex.Player))
            {
                var b = tc ? tc.body : null;
                // Dead players and bodies that are not players, such as allied minions on the
                // player team, are left out.
                if (!b || !b.healthComponent || !b.healthComponent.alive || !CocoaCosmos.IsPlayer(b)) continue;
                ps.Add(b.footPosition);
                var v = b.characterMotor ? b.characterMotor.velocity : Vector3.zero;
                // Only horizontal velocity is kept; P and V keep the same order, one entry per
                // player.
                v.y = 0;
                vs.Add(v);
            }
            atk.P = ps.ToArray();
            atk.V = vs.ToArray();
        }

        /// <summary>Where should Cocoa walk? None = stand.</summary>
        public virtual Vector3? MoveGoal(RealmContext ctx, CharacterBody target) => null;

        // -------------- shared authored pieces

        protected static GameObject OnPart(Transform part, GameObject piece, Vector3 local,
            Quaternion? rot = null, float scale = 1f)
        {
            // With a missing part or piece, the piece comes back unchanged and unparented.
            if (!part || !piece) return piece;
            // The prefix is added on every call, so attaching the same piece twice prefixes it
            // twice.
            piece.name = "RealmPart_" + piece.name;
            // False keeps the local values set below, not the world pose.
            piece.transform.SetParent(part, false);
            piece.transform.localPosition = local;
            piece.transform.localRotation = rot ?? Quaternion.identity;
            piece.transform.localScale = Vector3.one * scale;
            return piece;
        }

        protected static Vector3 Center => CocoaArena.Center;
        protected static float R => CocoaCosmos.PlatformRadius;
        protected static Vector3 Polar(float deg, float radius, float y = 0) =>
            CocoaArena.Center + new Vector3(Mathf.Cos(deg * Mathf.Deg2Rad) * radius, y, Mathf.Sin(deg * Mathf.Deg2Rad) * radius);

        /// <summary>Seconds into this realm.</summary>
        protected static float LocalT => Time.time - Gauntlet.RealmStartTime;
    }
}
