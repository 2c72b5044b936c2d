/*
 * Runs a boss realm built around two carryable cubes, two floor buttons, a pair of portals and a
 * timed toxin. BuildSet builds the static set, including hidden portal and fog objects that
 * UpdateSet later shows, places and hides from shared GauntletNet slots. ServerStart, ServerUpdate
 * and OnInteract own the cube, button, portal and toxin state and write it into net.f and net.i.
 * PropFollow, LocalPlayerFixed, UpdateHud and OnEvent read those same slots to draw cubes, move
 * the local player through portals and show HUD text and effects. When a resting cube sits on each
 * button, the beam hits the boss, and after ResetDelay the whole puzzle resets to the dispenser;
 * four nested AttackScript classes supply the boss attacks.
 */
using System.Collections.Generic;
using HG;
using RoR2;
using UnityEngine;

namespace CocoaBoss
{
    /// <summary>Portal: Test Chamber 24 - cubes, buttons, portal pair, neurotoxin.</summary>
    public class R16_Portal : Realm
    {
        static readonly Color Orange = new(1f, 0.55f, 0.1f), Blue = new(0.2f, 0.55f, 1f), Panel = new(0.93f, 0.93f, 0.94f),
            BlackPanel = new(0.16f, 0.17f, 0.19f), Toxin = new(0.45f, 1f, 0.3f), Heart = new(1f, 0.45f, 0.7f), Laser = new(1f, 0.1f, 0.08f);
        /// <summary>
        /// Cubes spawn and reset on a pad offset from here (see CubeHome); SafeSpot also keeps
        /// portals at least 12 units away.
        /// </summary>
        static readonly Vector3 Dispenser = new(-72f, 0f, 14f);
        /// <summary>
        /// Index k here pairs with prop slot ButtonA + k, so ServerUpdate, AutoTest and the HUD all
        /// treat Buttons[k] as button k.
        /// </summary>
        static readonly Vector3[] Buttons = { new(-26f, 0f, -48f), new(52f, 0f, 34f) };
        /// <summary>
        /// The beam effect in OnEvent starts 3 units along -X from this point, and BuildSet lays
        /// the orange guide dashes from it toward -X.
        /// </summary>
        static readonly Vector3 Emitter = new(114f, 7f, -6f);
        /// <summary>
        /// ButtonR and PortalR are horizontal trigger radii; PortalEvery, ToxinAt, ToxinRamp and
        /// ResetDelay are seconds measured against ctx.Time.
        /// </summary>
        const float CubeHalf = 1.4f, ButtonR = 3f, PortalR = 3f, PortalEvery = 30f, ToxinAt = 150f, ToxinRamp = 60f, ResetDelay = 2f;
        /// <summary>
        /// Slots 0 and 1 are cubes and 2 and 3 are buttons; StUp/StDown reuse the values 0/1 of
        /// StRest/StCarried because the state meaning depends on the slot.
        /// </summary>
        const int CubeA = 0, CubeB = 1, ButtonA = 2, ButtonB = 3, StRest = 0, StCarried = 1, StUp = 0, StDown = 1;
        /// <summary>
        /// Indexes into net.f: each cube uses three floats from F_Cube + slot*3 (slots 0..5), which
        /// is why the portal coordinates start at 6.
        /// </summary>
        const int F_Cube = 0, F_BlueX = 6, F_BlueZ = 7, F_OrangeX = 8, F_OrangeZ = 9, F_Toxin = 10, F_ToxinIn = 11, F_PortalIn = 12;
        /// <summary>
        /// Indexes into net.i: I_Carrier + slot covers entries 0 and 1 with the carrier's netId (0
        /// = nobody), so the next counter starts at 2.
        /// </summary>
        const int I_Carrier = 0, I_Fired = 2, I_Portals = 3, I_Down = 4;
        /// <summary>
        /// Event kinds passed to ctx.Event by the authoritative code and dispatched on in OnEvent.
        /// </summary>
        const int EvBeam = 1, EvClick = 2, EvDispense = 3, EvPortalMove = 4, EvToxin = 5, EvPickup = 6, EvDrop = 7;
        /// <summary>
        /// Authoritative cube positions; copied into net.f by WriteCubes at the end of each
        /// ServerUpdate and after each Drop.
        /// </summary>
        readonly Vector3[] cubePos = new Vector3[2];
        /// <summary>
        /// Who holds each cube on the authoritative side; mirrored as netId values in
        /// net.i[I_Carrier + k].
        /// </summary>
        readonly CharacterBody[] carrier = new CharacterBody[2];
        /// <summary>
        /// Per-body debounce time for OnInteract, so one press cannot pick up and immediately drop
        /// a cube.
        /// </summary>
        readonly Dictionary<CharacterBody, float> useCooldown = new();
        /// <summary>
        /// Display smoothing for PropFollow, one entry per cube slot; static, so it is shared
        /// across instances.
        /// </summary>
        static readonly Vector3[] shownCube = new Vector3[2];
        /// <summary>
        /// Starts 10 s in the past, so the first PropFollow call for each slot is older than 0.5 s
        /// and snaps straight to the target.
        /// </summary>
        static readonly float[] shownAt = { -10f, -10f };
        /// <summary>
        /// Per-body time before which LocalPlayerFixed ignores portals; cleared whenever UpdateSet
        /// sees a new root.
        /// </summary>
        static readonly Dictionary<CharacterBody, float> portalCooldown = new();
        /// <summary>
        /// resetAt ends a beam cycle, nextPortalMove schedules relocation, toxinAt is when toxin
        /// starts and toxinTick counts down to the next toxin hit.
        /// </summary>
        float resetAt, nextPortalMove, toxinAt, toxinTick; bool firing;

        /// <summary>
        /// k = 0 gives (-68.5, 0, 9) and k = 1 gives (-75.5, 0, 9): 3.5 units either side of the
        /// dispenser and 5 in front, on the pad BuildSet draws at local z = -5.
        /// </summary>
        static Vector3 CubeHome(int k) => Dispenser + new Vector3(k == 0 ? 3.5f : -3.5f, 0f, -5f);
        /// <summary>
        /// Multiplies every UV of the object's shared mesh by k to tile its texture k times;
        /// returns quietly when the object, filter or mesh is missing.
        /// </summary>
        static void ScaleUVs(GameObject go, float k)
        {
            var mf = go ? go.GetComponent<MeshFilter>() : null;
            if (!mf || !mf.sharedMesh) return;
            var uv = mf.sharedMesh.uv;
            for (int i = 0; i < uv.Length; i++) uv[i] *= k;
            mf.sharedMesh.uv = uv;
        }

        public override string Title => "Pawtal: Test Chamber 24";
        public override string Inspiration => "Portal";
        public override string BossName => "C.O.C.O.A.";
        public override string Intro => "Interact a Companion Cube to carry it, Interact again to drop it. Put a cube on BOTH big red buttons to fire the beam through Cocoa. Walk into a portal to use it. Neurotoxin is released after 150 s.";
        public override Color Theme => new(0.95f, 0.95f, 0.95f);
        public override RealmPalette Palette => RealmPalette.Make(new(0.8f, 0.82f, 0.85f), new(0.97f, 0.97f, 0.98f), new(0.7f, 0.72f, 0.75f), new(1.05f, 1.06f, 1.1f), 1f, new(0.95f, 0.97f, 1f));
        public override float SpeedBonus => 0.45f;

        // ------------------------------------------------------------------
        public override void BuildSet(Transform root, System.Random rng)
        {
            // Test chamber floor: white tiles
            ScaleUVs(Fx.Disc(root, Vector3.up * 0.05f, R - 0.4f, Fx.Tex("PortalTiles", Fx.Checker(new(0.96f, 0.96f, 0.97f), new(0.86f, 0.87f, 0.89f), 2, 16), Color.white, 0.55f), 72), 30f);
            // Shared checker texture for the white wall segments and the scattered panels further
            // down.
            var panel = Fx.Tex("PortalPanel", Fx.Checker(Panel, new(0.87f, 0.88f, 0.9f), 2, 16), Color.white, 0.5f);
            var dark = Fx.Mat(BlackPanel, 0.35f);
            // 36 segments of 10 degrees each around the rim at radius R - 3.
            const int segs = 36;
            for (int i = 0; i < segs; i++)
            {
                // Skips i = 4, 10, 16, 22, 28, 34, leaving six doorways; every skipped index also
                // satisfies i % 3 == 1, so gaps only replace black panels.
                if (i % 6 == 4) continue; // gaps in the wall
                var p = Realm.Polar(i * 360f / segs, R - 3f);
                // Black segments therefore remain at i = 1, 7, 13, 19, 25, 31, each between white
                // ones.
                bool black = i % 3 == 1;
                // Heights alternate 24 and 28 so the wall top is stepped.
                float h = 24f + (i % 2) * 4f;
                // Width is the arc length of one segment minus 0.6, which leaves a thin seam
                // between neighbours; each box is turned to face the arena centre.
                var wall = Fx.Box(root, p + Vector3.up * h * 0.5f, new(2f * Mathf.PI * (R - 3f) / segs - 0.6f, h, 1.4f), black ? dark : panel, Quaternion.LookRotation(Center - p), true);
                // Only the white panels get UV tiling; the dark material has no texture to repeat.
                if (!black) ScaleUVs(wall, 3f);
            }
            // Observation window: glass band with a dark frame
            var w = new GameObject("Observation").transform; w.SetParent(root, false); w.localPosition = new(0, 22, R - 4.5f);
            // Glass pane of the observation window; the boxes after it form the top and bottom
            // frame bars and three mullions at x = -10, 0 and 10.
            Fx.Box(w, Vector3.zero, new(30f, 9f, 0.4f), Fx.Mat(new(0.75f, 0.92f, 1f), 0.95f, 1.6f));
            Fx.Box(w, new(0f, 4.7f, -0.3f), new(31f, 0.6f, 0.8f), dark);
            Fx.Box(w, new(0f, -4.7f, -0.3f), new(31f, 0.6f, 0.8f), dark);
            for (int k = -1; k <= 1; k++) Fx.Box(w, new(k * 10f, 0f, -0.3f), new(0.5f, 9f, 0.8f), dark);
            // Light placed 4 units in front of the glass, toward the arena.
            Fx.Light(w, new(0, 0, -4f), new(0.8f, 0.95f, 1f), 40f, 2f);

            // Sign "24 / TEST CHAMBER": raised black text on white panels
            var sg = new GameObject("Sign").transform; sg.SetParent(root, false); sg.localPosition = new(-16f, 0, -78f);
            // White backing board of the sign; the text sits just in front of it at z = -0.25.
            Fx.Box(sg, new(0, 6, 0), new(7f, 12f, 0.4f), Fx.Mat(new(0.97f, 0.97f, 0.97f), 0.4f), null, true);
            Fx.Text(sg, new(0f, 10f, -0.25f), "<b>24</b>", new(0.1f, 0.1f, 0.1f), 3.4f);
            Fx.Text(sg, new(0f, 7.6f, -0.25f), "TEST CHAMBER", new(0.15f, 0.15f, 0.15f), 0.7f);
            Fx.Box(sg, new(0f, 6.8f, -0.22f), new(6f, 0.08f, 0.05f), dark);
            // Row of five squares: the first three use the dark material and the last two a grey
            // one.
            for (int k = 0; k < 5; k++) Fx.Box(sg, new(-2.4f + k * 1.2f, 4.2f, -0.22f), new(0.9f, 0.9f, 0.05f), k < 3 ? dark : Fx.Mat(new(0.75f, 0.75f, 0.75f), 0.3f));
            Fx.Text(sg, new(0f, 2.4f, -0.25f), "C.O.C.O.A. is watching", new(0.4f, 0.4f, 0.4f), 0.45f);

            // Cube dispenser
            var d = new GameObject("Dispenser").transform; d.SetParent(root, false); d.localPosition = Dispenser;
            // Translucent glowing tube 22 high, with the collar and cap cylinders below forming
            // the dispenser column.
            new MeshBuilder().Cylinder(new(0, 7, 0), Quaternion.identity, 3f, 3f, 22f, Fx.Glow(new(0.75f, 0.9f, 1f, 0.2f))).Spawn("Tube", d, false);
            Fx.Cyl(d, new(0, 6, 0), 3.4f, 3.2f, 1.2f, Fx.Mat(Panel, 0.5f), 20);
            Fx.Cyl(d, new(0, 28, 0), 3.6f, 3.6f, 3f, Fx.Mat(Panel, 0.5f), 20);
            // Grey pad with a blue ring at local z = -5, which is where CubeHome puts the resting
            // cubes.
            Fx.Disc(d, new(0, 0.08f, -5f), 6f, Fx.Mat(new(0.78f, 0.79f, 0.82f), 0.5f), 24);
            Fx.FlatRing(d, new(0, 0.1f, -5f), 6.2f, 0.4f, Fx.Mat(Blue, 0.5f, 1f), 24);
            // k takes only -1 and 1, giving two dark posts either side of the tube.
            for (int k = -1; k <= 1; k += 2) Fx.Box(d, new(k * 3.4f, 3f, 0), new(0.4f, 6f, 0.4f), dark);

            // Thermal Discouragement Beam emitter, pointing -X
            var e = new GameObject("Emitter").transform; e.SetParent(root, false); e.localPosition = Emitter; e.localRotation = Quaternion.LookRotation(Vector3.left);
            // The rotation makes local +Z point along world -X, so the housing sits behind the
            // muzzle at negative local Z and the orange disc faces the arena.
            Fx.Box(e, new(0, 0, -1.5f), new(7f, 7f, 3f), Fx.Mat(Panel, 0.5f), null, true);
            Fx.Cyl(e, Vector3.zero, 2.2f, 1.6f, 2f, dark, 16, Quaternion.Euler(90, 0, 0));
            Fx.Disc(e, new(0, 0, 2.05f), 1.4f, Fx.Mat(Orange, 0.8f, 3f), 20, Quaternion.Euler(90, 0, 0));
            Fx.Light(e, new(0, 0, 3f), Orange, 16f, 2.5f);
            // Label turned 180 degrees so it reads from the arena side.
            Fx.Text(e, new(0f, 4.3f, 0.1f), "THERMAL DISCOURAGEMENT BEAM", new(0.2f, 0.2f, 0.2f), 0.5f).transform.localRotation = Quaternion.Euler(0, 180, 0);
            var guide = new MeshBuilder();
            // 20 dashes spaced 5 apart from x = 108 down to x = 13 at the emitter's z, showing
            // where the beam starts.
            for (int k = 0; k < 20; k++) guide.Box(new(Emitter.x - 6f - k * 5f, 0.1f, Emitter.z), new(2f, 0.04f, 0.5f), Quaternion.identity, Fx.Mat(Orange, 0.4f, 0.8f));
            // All dashes go into one MeshBuilder and spawn as a single object.
            guide.Spawn("BeamGuide", root);

            // Scattered wall panels
            for (int k = 0; k < 6; k++)
            {
                // Six panels at 30, 90, …, 330 degrees, each at a random radius from 60 to 85
                // drawn from the set's rng.
                var p = Realm.Polar(k * 60f + 30f, 60f + (float)rng.NextDouble() * 25f);
                Fx.Box(root, p + Vector3.up * 4f, new(6f, 8f, 1.2f), k % 2 == 0 ? dark : panel, Quaternion.LookRotation(Center - p), true);
            }
            // Persistent portals — visibility driven by UpdateSet
            var pb = PortalModel(root, Blue); pb.name = "BluePortal"; pb.SetActive(false);
            // Both portals start hidden; UpdateSet finds them by these exact names and positions
            // them from net.f.
            var po = PortalModel(root, Orange); po.name = "OrangePortal"; po.SetActive(false);
            // Hidden neurotoxin fog + light
            var tox = new GameObject("Neurotoxin"); tox.transform.SetParent(root, false);
            // Eight green smoke emitters at 45-degree steps on a radius of 55.
            for (int k = 0; k < 8; k++) Vfx.Smoke(tox.transform, Realm.Polar(k * 45f, 55f, 3f), new(0.45f, 1f, 0.3f, 0.35f), 18f, new(6f, 12f), new(3f, 5f), 18f, 1.2f, true);
            Fx.Light(tox.transform, new(0, 10, 0), Toxin, 120f, 1.5f);
            // The fog starts inactive; UpdateSet turns it on once net.f[F_Toxin] becomes positive.
            tox.SetActive(false);
            // Clears the static cache so the next UpdateSet looks up the new portal and fog
            // objects.
            cachedRoot = null;
        }

        /// <summary>
        /// Shared by the persistent portals (parented to the set) and PortalAmbush (built with no
        /// parent and positioned by hand).
        /// </summary>
        static GameObject PortalModel(Transform parent, Color c)
        {
            var p = new GameObject("Portal"); if (parent) p.transform.SetParent(parent, false);
            // The oval is a circle stretched 1.45 times vertically and lifted 3.6 so it stands
            // upright above the floor mark.
            var oval = new GameObject("Oval").transform; oval.SetParent(p.transform, false); oval.localPosition = Vector3.up * 3.6f; oval.localScale = new(1f, 1.45f, 1f);
            Fx.Hoop(oval, Vector3.zero, PortalR - 0.5f, 0.28f, Fx.Glow(new(c.r, c.g, c.b, 0.95f)), null, 32);
            Fx.Disc(oval, Vector3.zero, PortalR - 0.6f, Fx.Glow(new(c.r * 0.6f, c.g * 0.6f, c.b * 0.6f, 0.55f)), 32, Quaternion.Euler(90, 0, 0));
            Fx.Disc(oval, Vector3.zero, 1.4f, Fx.Glow(new(1f, 1f, 1f, 0.25f)), 24, Quaternion.Euler(90, 0, 0));
            // Floor disc of radius PortalR, matching the horizontal trigger distance that
            // LocalPlayerFixed uses.
            Fx.Disc(p.transform, Vector3.up * 0.12f, PortalR, Fx.Glow(new(c.r, c.g, c.b, 0.18f)), 24);
            Fx.Light(p.transform, Vector3.up * 3.5f, c, 14f, 3f);
            var ps = Vfx.Smoke(p.transform, Vector3.up * 3.6f, new(c.r, c.g, c.b, 0.8f), 14f, new(0.2f, 0.4f), new(0.4f, 0.8f), 2.5f);
            // A small negative gravity modifier makes the portal particles drift slowly upward.
            var mm = ps.main; mm.gravityModifier = new ParticleSystem.MinMaxCurve(-0.05f);
            Fx.NoShadows(p);
            return p;
        }

        // ---- Networked portals -----------------------------------------
        static Vector3 BlueAt(GauntletNet net) => new(net.f[F_BlueX], CocoaArena.Center.y, net.f[F_BlueZ]);
        /// <summary>
        /// Portals store only X and Z in net.f; both use the arena centre height for Y.
        /// </summary>
        static Vector3 OrangeAt(GauntletNet net) => new(net.f[F_OrangeX], CocoaArena.Center.y, net.f[F_OrangeZ]);
        /// <summary>
        /// Horizontal unit vector from p toward the arena centre; within 1 unit of the centre it
        /// falls back to world forward so no zero vector gets normalized.
        /// </summary>
        static Vector3 Facing(Vector3 p)
        {
            var d = CocoaArena.Center - p; d.y = 0f;
            return d.sqrMagnitude > 1f ? d.normalized : Vector3.forward;
        }

        /// <summary>
        /// Static cache of the set's portal and fog transforms, keyed by the root they came from.
        /// </summary>
        static Transform cachedRoot, bluePortal, orangePortal, toxinFog;

        /// <summary>
        /// Runs per frame on every machine and only reads net state, so each client places portals
        /// and fog the same way.
        /// </summary>
        public override void UpdateSet(Transform root, float t)
        {
            // A new root means a rebuilt set, so the transforms are looked up again and old portal
            // cooldowns are dropped.
            if (cachedRoot != root)
            {
                cachedRoot = root; portalCooldown.Clear();
                bluePortal = root.Find("BluePortal"); orangePortal = root.Find("OrangePortal"); toxinFog = root.Find("Neurotoxin");
            }
            var net = GauntletNet.Instance;
            // Portals show only in this realm and only after MovePortals has run at least once
            // (net.i[I_Portals] > 0).
            bool on = net && net.realm == Index && net.i[I_Portals] > 0;
            if (bluePortal) { bluePortal.gameObject.SetActive(on); if (on) { bluePortal.position = BlueAt(net); bluePortal.rotation = Quaternion.LookRotation(Facing(BlueAt(net))); } }
            if (orangePortal) { orangePortal.gameObject.SetActive(on); if (on) { orangePortal.position = OrangeAt(net); orangePortal.rotation = Quaternion.LookRotation(Facing(OrangeAt(net))); } }
            // br swings between 0.97 and 1.03; orange uses 2 - br, so when blue is widest (1.03)
            // orange is narrowest (0.97).
            float br = 1f + Mathf.Sin(t * 3f) * 0.03f;
            if (bluePortal) bluePortal.localScale = new(br, 1f, 1f);
            if (orangePortal) orangePortal.localScale = new(2f - br, 1f, 1f);
            // SetActive runs only when the desired state differs from the current one.
            if (toxinFog) { bool fog = net && net.realm == Index && net.f[F_Toxin] > 0f; if (toxinFog.gameObject.activeSelf != fog) toxinFog.gameObject.SetActive(fog); }
        }

        /// <summary>
        /// Fixed seed 16 gives the same sky layout every build.
        /// </summary>
        public override void BuildSkyDecor(Transform decor, float R)
        {
            var m = Fx.Mat(Color.white, 0.5f, 3f); var dark = Fx.Mat(new(0.3f, 0.32f, 0.35f), 0.4f); var rod = Fx.Mat(new(0.1f, 0.1f, 0.1f), 0.3f);
            var rng = new System.Random(16);
            for (int k = 0; k < 16; k++)
            {
                // Pitch is -20 to -50 degrees, and yaw steps 22.5 degrees (16 × 22.5 = 360) plus
                // up to 10 degrees of jitter, spreading the lights around the sky.
                var dir = Quaternion.Euler(-(float)rng.NextDouble() * 30f - 20f, k * 22.5f + (float)rng.NextDouble() * 10f, 0f) * Vector3.forward;
                var g = new GameObject("ChamberLight").transform; g.SetParent(decor, false); g.localPosition = dir * R * 0.62f;
                // Part sizes scale with R, so the fixtures keep their proportions at any sky
                // radius.
                float s = R * 0.012f;
                Fx.Box(g, Vector3.zero, new(s * 4f, s * 0.6f, s * 1.4f), dark, Quaternion.Euler(0, k * 31f, 0), false);
                Fx.Box(g, Vector3.down * s * 0.32f, new(s * 3.6f, s * 0.1f, s * 1f), m, Quaternion.Euler(0, k * 31f, 0), false);
                // Thin hanging rod 0.3 R long for each fixture.
                Fx.Cyl(g, Vector3.zero, s * 0.05f, s * 0.05f, R * 0.3f, rod, 4, null, false);
            }
        }

        // ---- Cocoa's test-chamber look ---------------------------------
        public override Material CocoaMaterial(Material m, MatInfo info)
        {
            // Eyes become yellow emissive, and glint parts white with emission 6 instead of 4.
            if (info.Eye) return Fx.Mat(info.Glint ? Color.white : new Color(1f, 0.85f, 0.15f), 0.95f, info.Glint ? Color.white : new Color(1f, 0.8f, 0.1f), info.Glint ? 6f : 4f);
            if (info.Mouth) return Fx.Mat(new(0.3f, 0.3f, 0.33f), 0.8f);
            if (info.Dark) return Fx.Mat(new(0.12f, 0.12f, 0.14f), 0.85f);
            // Every other part becomes grey: a source colour with grayscale 1 gets the light end
            // (0.92, 0.93, 0.95) and grayscale 0 gets the darker end (0.7, 0.72, 0.76).
            return Fx.Mat(Color.Lerp(new(0.92f, 0.93f, 0.95f), new(0.7f, 0.72f, 0.76f), 1f - info.Color.grayscale), 0.92f);
        }

        public override void BuildCocoaExtras(Transform extras, CocoaParts parts)
        {
            // Black cables trailing off the back
            var cables = new GameObject("Cables"); var mb = new MeshBuilder();
            var blk = Fx.Mat(new(0.06f, 0.06f, 0.07f), 0.6f);
            for (int k = 0; k < 5; k++)
            {
                // Five cables 72 degrees apart around the head.
                float a = k * 72f * Mathf.Deg2Rad;
                var p0 = new Vector3(Mathf.Cos(a) * 0.9f, 2.2f, Mathf.Sin(a) * 0.9f - 0.6f);
                var p1 = p0 + new Vector3(Mathf.Cos(a) * 0.8f, 4f, Mathf.Sin(a) * 0.6f);
                // Each cable is two tapered limbs: p0 to p1 rises 4 units, p1 to p2 rises 9 more
                // and bends slightly outward.
                var p2 = p1 + new Vector3(Mathf.Cos(a) * 0.4f, 9f, 0f);
                mb.Limb(p0, p1, 0.22f, 0.2f, blk, 6).Limb(p1, p2, 0.2f, 0.18f, blk, 6);
            }
            mb.Spawn("Lines", cables.transform);
            // The cable mesh is attached to the head part so it follows head motion.
            OnPart(parts.Head, cables, parts.HeadCenter);
            // Aperture disc on her torso
            var ap = Fx.Cyl(null, Vector3.zero, 3.15f, 3.15f, 0.35f, Fx.Mat(new(0.55f, 0.57f, 0.6f), 0.8f), 24, null, false, false);
            OnPart(parts.Torso, ap, parts.BodyCenter + new Vector3(0, 0, 2.5f), Quaternion.Euler(90, 0, 0));
            Fx.Light(extras, new(0, 8.5f, 6.5f), new(1f, 0.85f, 0.2f), 22f, 2.5f);
        }

        // ---- Props -----------------------------------------------------
        public override string PropContext(int slot, int state)
        {
            // Slots up to CubeB are cubes, and their prompt flips with carry state; any higher
            // slot is a button.
            if (slot <= CubeB) return state == StCarried ? "Put down the Weighted Companion Cube" : "Pick up the Weighted Companion Cube";
            return "Heavy Duty Super-Colliding Super Button (needs a cube)";
        }

        public override bool PropAvailable(int slot, int state, GauntletNet net, CharacterBody who)
        {
            // Only the two cube slots can ever be used; buttons are pressed only by resting cubes
            // in ServerUpdate.
            if (!net || slot > CubeB || slot < CubeA) return false;
            if (state == StRest) return true;
            // A carried cube is usable only by the body whose netId is stored for it, so only the
            // carrier can drop it.
            return who && net.i[I_Carrier + slot] == (int)who.netId.Value;
        }

        public override bool PropOnScanner(int slot) => slot <= CubeB;

        /// <summary>
        /// Buttons get an almost-zero radius; cubes get 3.4.
        /// </summary>
        public override float PropRadius(int slot) => slot > CubeB ? 0.01f : 3.4f;

        /// <summary>
        /// Point 3.2 units ahead along the flattened aim direction and 0.9 up from the feet;
        /// near-vertical aim (horizontal length under 0.1) falls back to the body's forward.
        /// </summary>
        static Vector3 CarryFoot(CharacterBody b)
        {
            var d = b.inputBank ? b.inputBank.aimDirection : b.transform.forward; d.y = 0f;
            d = d.sqrMagnitude > 0.01f ? d.normalized : b.transform.forward;
            return b.footPosition + d * 3.2f + Vector3.up * 0.9f;
        }

        /// <summary>
        /// Id 0 means no carrier, so it returns null before scanning; otherwise a linear scan of
        /// live bodies by netId.
        /// </summary>
        static CharacterBody BodyById(uint id)
        {
            if (id == 0) return null;
            foreach (var b in CharacterBody.readOnlyInstancesList)
                if (b && b.netId.Value == id) return b;
            return null;
        }

        /// <summary>
        /// Gives the smoothed display position for a cube on this client; returns false for other
        /// slots or another realm.
        /// </summary>
        public override bool PropFollow(int slot, int state, GauntletNet net, out Vector3 pos)
        {
            pos = default;
            if (!net || net.realm != Index || slot < CubeA || slot > CubeB) return false;
            // The authoritative position WriteCubes put in net.f[slot*3 .. slot*3+2].
            var target = new Vector3(net.f[F_Cube + slot * 3], net.f[F_Cube + slot * 3 + 1], net.f[F_Cube + slot * 3 + 2]);
            float sharpness = 14f;
            if (state == StCarried)
            {
                var c = BodyById((uint)net.i[I_Carrier + slot]);
                // If this machine controls the carrier, the cube follows that body's own CarryFoot
                // with sharper smoothing, so it does not lag behind the network copy.
                if (c && c.hasEffectiveAuthority) { target = CarryFoot(c); sharpness = 40f; }
            }
            // If this slot was not drawn for over 0.5 s, snap instead of sliding in from an old
            // position.
            if (Time.time - shownAt[slot] > 0.5f) shownCube[slot] = target;
            // Frame-rate-independent exponential smoothing: at dt = 1/60 the step is 1 -
            // e^(-14/60) ≈ 0.21 of the gap, or ≈ 0.49 with sharpness 40.
            shownCube[slot] = Vector3.Lerp(shownCube[slot], target, 1f - Mathf.Exp(-sharpness * Time.deltaTime));
            shownAt[slot] = Time.time;
            pos = shownCube[slot];
            return true;
        }

        // ---- Companion Cubes -------------------------------------------
        static GameObject CompanionCube(Transform parent, float s = 1f)
        {
            // Built with its base at the parent origin; s scales every part.
            var g = new GameObject("CompanionCube"); if (parent) g.transform.SetParent(parent, false);
            float h = CubeHalf * s;
            var body = Fx.Mat(new(0.62f, 0.64f, 0.67f), 0.45f);
            var bar = Fx.Mat(new(0.82f, 0.83f, 0.85f), 0.5f);
            // Main body is a cube of side 2h centred h up, so it rests on the ground.
            Fx.Box(g.transform, Vector3.up * h, Vector3.one * h * 2f, body);
            // Corner blocks
            for (int a = -1; a <= 1; a += 2) for (int b = -1; b <= 1; b += 2) for (int c = -1; c <= 1; c += 2)
                        Fx.Box(g.transform, Vector3.up * h + new Vector3(a, b, c) * h * 0.82f, Vector3.one * h * 0.5f, bar);
            // Pink hearts on five faces
            var heart = Fx.Mat(Heart, 0.5f, 1.4f);
            // Hearts go on four sides and the top; the bottom face is left bare.
            foreach (var n in new[] { Vector3.forward, -Vector3.forward, Vector3.left, Vector3.right, Vector3.up })
            {
                var hf = new GameObject("Heart").transform; hf.SetParent(g.transform, false);
                // Placed 0.02 beyond the face so the heart sits just outside the body.
                hf.localPosition = Vector3.up * h + n * (h + 0.02f);
                // LookRotation needs an up vector that is not parallel to the facing, so the top
                // heart uses world forward as its up.
                hf.localRotation = Quaternion.LookRotation(n, n == Vector3.up ? Vector3.forward : Vector3.up);
                Fx.Ball(hf, new Vector3(-0.22f, 0.12f, 0) * s, 0.26f * s, heart, 5, 8);
                Fx.Ball(hf, new Vector3(0.22f, 0.12f, 0) * s, 0.26f * s, heart, 5, 8);
                // Two balls and a square turned 45 degrees make the heart shape.
                Fx.Box(hf, new Vector3(0, -0.1f, 0) * s, new Vector3(0.46f, 0.46f, 0.1f) * s, heart, Quaternion.Euler(0, 0, 45));
            }
            return g;
        }

        /// <summary>
        /// Cubes look the same at rest and when carried, apart from a blue light when carried;
        /// buttons change height, colour, label and light with their state.
        /// </summary>
        public override void BuildProp(Transform visual, int slot, int state)
        {
            if (slot <= CubeB)
            {
                CompanionCube(visual);
                if (state == StCarried) Fx.Light(visual, Vector3.up * CubeHalf, Blue, 9f, 2f);
                return;
            }
            bool pressed = state == StDown;
            Fx.Cyl(visual, Vector3.zero, ButtonR + 0.4f, ButtonR + 0.1f, 0.5f, Fx.Mat(new(0.85f, 0.86f, 0.88f), 0.5f), 24); // concrete base
            // The red cap is 0.6 tall when up and 0.15 when pressed, and glows more when pressed.
            Fx.Cyl(visual, Vector3.up * 0.5f, ButtonR - 0.4f, ButtonR - 0.5f, pressed ? 0.15f : 0.6f, Fx.Mat(new(0.9f, 0.08f, 0.06f), 0.7f, pressed ? 2.5f : 0.6f), 24);
            Fx.FlatRing(visual, Vector3.up * 0.52f, ButtonR + 0.3f, 0.4f, Fx.Mat(pressed ? Orange : new Color(0.35f, 0.35f, 0.38f), 0.5f, pressed ? 2f : 0f), 24);
            Fx.Text(visual, new(0, ButtonR + 1.2f, 0), pressed ? "PRESSED" : slot == ButtonA ? "BUTTON A" : "BUTTON B", pressed ? Orange : new Color(0.3f, 0.3f, 0.32f), 0.8f, true);
            if (pressed) { Fx.Light(visual, Vector3.up * 1.5f, Orange, 12f, 3f); Vfx.LightPillar(visual.position, ButtonR - 0.4f, 0.8f); }
            // Strip on the floor 6 units to the side of the button, blue when up and orange when
            // pressed.
            Fx.Box(visual, new Vector3(0, 0.06f, 0) + Vector3.right * 6f, new(9f, 0.08f, 0.35f), Fx.Mat(pressed ? Orange : Blue, 0.4f, 1f));
        }

        /// <summary>
        /// Only cubes animate: a carried cube spins at 40 degrees per second and a resting one is
        /// reset to no rotation.
        /// </summary>
        public override void UpdateProp(Transform prop, int slot, int state, GauntletNet net)
        {
            if (slot > CubeB) return;
            // Looks up the cube that BuildProp created under a child named "Visual".
            var spin = prop.Find("Visual/CompanionCube");
            if (spin) spin.localRotation = state == StCarried ? Quaternion.Euler(0f, Time.time * 40f, 0f) : Quaternion.identity;
        }

        // ---- Portals: local trigger ------------------------------------
        public override void LocalPlayerFixed(CharacterBody body, GauntletNet net, float dt)
        {
            // Runs only while this realm is active and after portals have been placed once.
            if (!net || net.realm != Index || net.i[I_Portals] == 0) return;
            if (portalCooldown.TryGetValue(body, out float until) && Time.time < until) return;
            var p = body.footPosition;
            var blue = BlueAt(net); var orange = OrangeAt(net);
            var db = p - blue; var dob = p - orange;
            // Horizontal and vertical offsets are checked apart: the trigger is a cylinder of
            // radius PortalR reaching from 1 below to 6 above the portal.
            float yb = db.y, yo = dob.y; db.y = 0f; dob.y = 0f;
            Vector3? dest = null;
            // Blue is checked first; entering blue sends the player to orange and the other way
            // round.
            if (db.magnitude <= PortalR && yb > -1f && yb < 6f) dest = orange;
            else if (dob.magnitude <= PortalR && yo > -1f && yo < 6f) dest = blue;
            if (!dest.HasValue) return;
            // A 1.2 s cooldown before another portal can trigger for this body.
            portalCooldown[body] = Time.time + 1.2f;
            // Keeps the velocity across the teleport so momentum carries through the portal.
            var mot = body.characterMotor; var v = mot ? mot.velocity : Vector3.zero;
            // Exits 4.5 units (PortalR + 1.5) from the destination toward the centre and 0.6 up,
            // outside the destination's 3-unit trigger, so arrival cannot set it off again.
            var safe = dest.Value + Facing(dest.Value) * (PortalR + 1.5f) + Vector3.up * 0.6f;
            // The entry burst uses the colour of the portal entered: blue when heading to orange.
            Vfx.Burst(p + Vector3.up * 2f, dest.Value == orange ? Blue : Orange, Color.white, 30, new Vector2(4f, 10f), new Vector2(0.3f, 0.8f), new Vector2(0.3f, 0.6f));
            TeleportHelper.TeleportBody(body, safe);
            if (mot) mot.velocity = v;
            Vfx.Burst(safe + Vector3.up * 2f, dest.Value == orange ? Orange : Blue, Color.white, 30, new Vector2(4f, 10f), new Vector2(0.3f, 0.8f), new Vector2(0.3f, 0.6f));
            Util.PlaySound("Play_imp_overlord_teleport_end", body.gameObject);
        }

        // ---- HUD / events ----------------------------------------------
        public override void UpdateHud(GauntletHud hud, GauntletNet net, CharacterBody me)
        {
            // The bar fills by half per pressed button (1 of 2 gives 0.5).
            int n = net.i[I_Down];
            hud.Bar(0, $"Buttons pressed: {n}/2  ·  beams fired: {net.i[I_Fired]}", n / 2f, Orange);
            // True when this player's netId is stored as carrier of either cube.
            bool carrying = me && (net.i[I_Carrier] == (int)me.netId.Value || net.i[I_Carrier + 1] == (int)me.netId.Value);
            // Rounded up, so 0.3 s left still shows 1 s.
            string portal = $"portals move in {Mathf.CeilToInt(net.f[F_PortalIn])}s";
            hud.Line(carrying ? $"Carrying a <color=#FF73B3>Weighted Companion Cube</color> - put it on a button (Interact to drop)  ·  {portal}"
                : $"Put a cube on <b>both</b> big red buttons to fire the beam through C.O.C.O.A.  ·  {portal}");
            // Holds the current toxin damage rate, which ServerUpdate ramps from 1 to 3; zero or
            // less means not released yet.
            float tox = net.f[F_Toxin];
            if (tox > 0f) hud.Bar(1, $"NEUROTOXIN: {tox:0.0}% per second - FINISH HIM", 1f, Toxin);
            else { float left = net.f[F_ToxinIn]; hud.Bar(1, $"Neurotoxin release in {Mathf.FloorToInt(left / 60f)}:{Mathf.FloorToInt(left % 60f):00}", left / ToxinAt, new(0.35f, 0.75f, 0.3f)); }
        }

        public override void OnEvent(int kind, Vector3 pos, float a, int b)
        {
            switch (kind)
            {
                // pos is the beam target from FireBeam; the beam runs 240 units from just in front
                // of the emitter through that point and lasts 1.6 s.
                case EvBeam:
                    GauntletHud.Say("THERMAL DISCOURAGEMENT BEAM!", Orange, 2.5f);
                    var src = Emitter + Vector3.left * 3f;
                    var dir = (pos - src).normalized;
                    var end = src + dir * 240f;
                    {
                        var beam = Fx.Line(new(1f, 0.9f, 0.6f, 1f), 1.2f); var glow = Fx.Line(new(Orange.r, Orange.g, Orange.b, 0.6f), 4f);
                        CosmicFx.SetBeam(beam, src, end, 1.2f, 0.1f); CosmicFx.SetBeam(glow, src, end, 4f, 0.1f);
                        Object.Destroy(beam.gameObject, 1.6f); Object.Destroy(glow.gameObject, 1.6f);
                    }
                    // A ground-level copy of the same path at arena height.
                    Fx.LaneFlash(new(src.x, CocoaArena.Center.y, src.z), new(pos.x, CocoaArena.Center.y, pos.z), 3f, Orange);
                    Fx.Boom(pos, 9f, Orange); Vfx.Flash(pos, Orange, 80f, 10f, 1f);
                    break;
                case EvClick:
                    // a is 1 when a button went down (orange burst) and 0 when it came up (blue
                    // burst).
                    Vfx.Burst(pos + Vector3.up, a > 0.5f ? Orange : Blue, Color.white, 20, new Vector2(3f, 8f), new Vector2(0.3f, 0.7f), new Vector2(0.3f, 0.6f)); break;
                case EvDispense:
                    Vfx.LightPillar(pos, 3f, 1f); Vfx.Burst(pos + Vector3.up * 3f, Blue, Color.white, 30, new Vector2(3f, 8f), new Vector2(0.3f, 0.8f), new Vector2(0.4f, 0.8f));
                    break;
                case EvPortalMove:
                    GauntletHud.Say("The portals have moved.", new(0.75f, 0.85f, 1f), 1.6f); break;
                case EvToxin:
                    GauntletHud.Say("NEUROTOXIN RELEASED", Toxin, 3f); break;
                case EvPickup: Vfx.Burst(pos + Vector3.up * 1.5f, Heart, Color.white, 14, new Vector2(2f, 6f), new Vector2(0.3f, 0.6f), new Vector2(0.3f, 0.6f)); break;
                case EvDrop: Vfx.Burst(pos + Vector3.up * 0.5f, new(0.8f, 0.8f, 0.85f), Color.white, 14, new Vector2(2f, 5f), new Vector2(0.4f, 0.8f), new Vector2(0.3f, 0.6f)); break;
            }
        }

        // ---- Authoritative ---------------------------------------------
        public override void ServerStart(RealmContext ctx)
        {
            // Resets the authoritative state; toxinAt starts at ToxinAt, so toxin begins once
            // ctx.Time reaches 150.
            useCooldown.Clear(); firing = false; resetAt = 0f;
            toxinAt = ToxinAt; toxinTick = 0f;
            for (int k = 0; k < 2; k++)
            {
                cubePos[k] = CubeHome(k); carrier[k] = null;
                // Clears the networked carrier ids so no client still sees an old holder.
                if (ctx.Net) ctx.Net.i[I_Carrier + k] = 0;
                ctx.SpawnProp(k, cubePos[k], StRest, k * 30f);
            }
            // Buttons are spawned without a state argument; ServerUpdate sets StDown/StUp when a
            // cube rests on them or leaves.
            ctx.SpawnProp(ButtonA, Buttons[0]);
            ctx.SpawnProp(ButtonB, Buttons[1]);
            // The first placement uses fixed spots instead of random ones.
            MovePortals(ctx, true);
        }

        /// <summary>
        /// Writes both portal positions into net.f, counts the placement and schedules the next one
        /// PortalEvery seconds later.
        /// </summary>
        void MovePortals(RealmContext ctx, bool first)
        {
            var net = ctx.Net; if (!net) return;
            // The fixed first spots (-30, -20) and (40, -10) are about 70.7 apart; later
            // placements draw the blue spot first, then an orange spot checked against it.
            var a = first ? new Vector3(-30f, 0f, -20f) : SafeSpot(ctx, null);
            var b = first ? new Vector3(40f, 0f, -10f) : SafeSpot(ctx, a);
            net.f[F_BlueX] = a.x; net.f[F_BlueZ] = a.z; net.f[F_OrangeX] = b.x; net.f[F_OrangeZ] = b.z;
            // The counter is what makes UpdateSet and LocalPlayerFixed treat portals as present.
            net.i[I_Portals]++; nextPortalMove = ctx.Time + PortalEvery;
            // No announcement for the initial placement.
            if (!first) ctx.Event(EvPortalMove, a);
            net.Dirty();
        }

        /// <summary>
        /// Tries up to 40 random points, keeping one away from the dispenser (over 12), both
        /// buttons (over 10) and the other portal (at least 60).
        /// </summary>
        Vector3 SafeSpot(RealmContext ctx, Vector3? other)
        {
            var p = Vector3.zero;
            for (int tries = 0; tries < 40; tries++)
            {
                p = ctx.RandomPoint(18f, 95f);
                bool ok = (p - Dispenser).magnitude > 12f && (p - Buttons[0]).magnitude > 10f && (p - Buttons[1]).magnitude > 10f;
                if (other.HasValue && (p - other.Value).magnitude < 60f) ok = false;
                if (ok) break;
            }
            // If every try fails, the last candidate is returned anyway.
            return p;
        }

        /// <summary>
        /// Cube k goes to f[k*3 .. k*3+2], the same layout PropFollow reads with F_Cube + slot*3.
        /// </summary>
        void WriteCubes(GauntletNet net)
        {
            for (int k = 0; k < 2; k++) { net.f[k * 3] = cubePos[k].x; net.f[k * 3 + 1] = cubePos[k].y; net.f[k * 3 + 2] = cubePos[k].z; }
            net.Dirty();
        }

        public override void ServerUpdate(RealmContext ctx, float dt)
        {
            var net = ctx.Net; if (!net) return;
            // Carried cubes travel with their carrier
            for (int k = 0; k < 2; k++)
            {
                // A carried cube follows its holder each update; if the holder is gone or dead, it
                // is dropped where it last was.
                var pr = ctx.Prop(k);
                if (!pr || pr.state != StCarried) continue;
                var b = carrier[k];
                if (!b || !b.healthComponent || !b.healthComponent.alive) { Drop(ctx, k, cubePos[k]); continue; }
                cubePos[k] = CarryFoot(b);
            }
            // Buttons
            if (!firing)
            {
                // Buttons are checked only outside a firing cycle, so cubes moved during the beam
                // cannot change anything.
                int down = 0;
                for (int k = 0; k < 2; k++)
                {
                    // A button counts as pressed when any resting cube lies within ButtonR
                    // horizontally and 2.5 vertically; carried cubes never count.
                    bool on = false;
                    for (int ci = 0; ci < 2; ci++)
                    {
                        var pr = ctx.Prop(ci); if (!pr || pr.state != StRest) continue;
                        var d = cubePos[ci] - Buttons[k]; float y = d.y; d.y = 0f;
                        if (d.magnitude <= ButtonR && Mathf.Abs(y) < 2.5f) on = true;
                    }
                    var bp = ctx.Prop(ButtonA + k);
                    // State changes and click events happen only when pressed status differs from
                    // the prop's current state.
                    if (bp && (bp.state == StDown) != on) { ctx.SetPropState(ButtonA + k, on ? StDown : StUp); ctx.Event(EvClick, Buttons[k], on ? 1f : 0f); }
                    if (on) down++;
                }
                if (net.i[I_Down] != down) { net.i[I_Down] = down; net.Dirty(); }
                // Both pressed starts a beam, and FireBeam sets firing, so the beam cannot trigger
                // again until the reset below.
                if (down == 2) FireBeam(ctx);
            }
            else if (ctx.Time >= resetAt)
            {
                // After ResetDelay, all carriers are cleared, cubes go home, buttons rise and the
                // dispenser effect plays; WriteCubes at the end of this update publishes the new
                // positions.
                firing = false;
                for (int k = 0; k < 2; k++) { carrier[k] = null; net.i[I_Carrier + k] = 0; cubePos[k] = CubeHome(k); ctx.SetPropState(CubeA + k, StRest); }
                ctx.SetPropState(ButtonA, StUp); ctx.SetPropState(ButtonB, StUp);
                net.i[I_Down] = 0; ctx.Event(EvDispense, Dispenser);
            }
            // Portal relocation
            if (ctx.Time >= nextPortalMove) MovePortals(ctx, false);
            // UI timers
            float toPortal = Mathf.Max(0f, nextPortalMove - ctx.Time);
            // The countdowns are only rewritten when they drift more than 0.25 s from the stored
            // value.
            if (Mathf.Abs(toPortal - net.f[F_PortalIn]) > 0.25f) net.f[F_PortalIn] = toPortal;
            float toTox = Mathf.Max(0f, toxinAt - ctx.Time);
            if (Mathf.Abs(toTox - net.f[F_ToxinIn]) > 0.25f) net.f[F_ToxinIn] = toTox;
            // Neurotoxin
            if (ctx.Time >= toxinAt)
            {
                // Damage rate rises from 1 to 3 over ToxinRamp seconds and stays at 3 after that
                // because Lerp clamps; 30 s in gives 2.
                float dps = Mathf.Lerp(1f, 3f, (ctx.Time - toxinAt) / ToxinRamp);
                // A non-positive stored rate means this is the first toxin update, so the release
                // event and line play once.
                if (net.f[F_Toxin] <= 0f) { ctx.Event(EvToxin, Center); ctx.Say("<color=#73FF4D><size=115%>C.O.C.O.A.:</size></color> \"I've decided to release the neurotoxin. For science.\" <style=cIsHealth>Everyone takes damage over time - it gets worse.</style>"); }
                // Rewritten when the rate moved more than 0.05, or on the first update.
                if (Mathf.Abs(dps - net.f[F_Toxin]) > 0.05f || net.f[F_Toxin] <= 0f) net.f[F_Toxin] = dps;
                toxinTick -= dt;
                // Every 0.5 s each player takes dps × 0.5, so the total per second equals dps
                // (rate 2 gives 1 per tick, 2 per second).
                if (toxinTick <= 0f) { toxinTick = 0.5f; foreach (var pl in ctx.Players()) ctx.HitPlayer(pl, dps * 0.5f); }
            }
            WriteCubes(net);
        }

        void FireBeam(RealmContext ctx)
        {
            // firing blocks button checks and interaction until resetAt, ResetDelay seconds later.
            var net = ctx.Net; firing = true; resetAt = ctx.Time + ResetDelay; net.i[I_Fired]++;
            // Aims the effect at the boss core, or 5 units above BossFoot when there is no boss
            // body.
            ctx.Event(EvBeam, ctx.Boss ? ctx.Boss.corePosition : ctx.BossFoot + Vector3.up * 5f);
            // The 0.12 fraction matches the 12% in the text.
            ctx.Damage(0.12f, "<color=#FF8C1A><size=115%>THERMAL DISCOURAGEMENT BEAM!</size></color> <style=cIsDamage>Both buttons pressed - the beam burns straight through C.O.C.O.A. (12%).</style>");
            ctx.Stun(4f, CocoaAnimator.Pose.Dazed);
            ctx.Expose(6f, 3f);
            net.Dirty();
        }

        /// <summary>
        /// Turns a requested drop point into a valid resting spot and hands the cube back to no
        /// one.
        /// </summary>
        void Drop(RealmContext ctx, int k, Vector3 at)
        {
            var c = at - Center; c.y = 0f;
            // A point more than R - 2 from the centre sends the cube home; otherwise OnPlatform
            // adjusts it.
            at = c.magnitude > R - 2f ? CubeHome(k) : RealmContext.OnPlatform(at, 5f);
            // Forced to arena height; the following loop then snaps the cube onto a button if it
            // lands within ButtonR + 1.5 (4.5) of one, 0.65 above its centre, so it counts as
            // pressed.
            at.y = Center.y;
            // Nudge onto a button if dropped nearby
            foreach (var btn in Buttons) { var dd = at - btn; dd.y = 0f; if (dd.magnitude <= ButtonR + 1.5f) { at = btn + Vector3.up * 0.65f; break; } }
            // The carrier is cleared both locally and in net.i before the state change, so
            // PropAvailable and the HUD agree.
            cubePos[k] = at; carrier[k] = null; ctx.Net.i[I_Carrier + k] = 0; ctx.SetPropState(k, StRest);
            ctx.Event(EvDrop, at); WriteCubes(ctx.Net);
        }

        public override void OnInteract(RealmContext ctx, RealmProp prop, CharacterBody who)
        {
            int k = prop.slot;
            // Only cubes react, and nothing can be picked up or dropped during a beam cycle.
            if (k < CubeA || k > CubeB || !who || !ctx.Net || firing) return;
            // Presses within 0.35 s of this body's last use are ignored.
            if (useCooldown.TryGetValue(who, out float t0) && ctx.Time < t0) return;
            useCooldown[who] = ctx.Time + 0.35f;
            // A resting cube is picked up; a carried cube is dropped only by its carrier, at
            // CarryFoot minus 1.2 along the aim, i.e. about 2 units ahead.
            if (prop.state == StRest)
            {
                // A player already holding the other cube cannot take this one.
                if (carrier[1 - k] == who) return; // one cube per person
                carrier[k] = who; ctx.Net.i[I_Carrier + k] = (int)who.netId.Value; ctx.SetPropState(k, StCarried);
                ctx.Event(EvPickup, cubePos[k]); ctx.Net.Dirty();
            }
            else if (prop.state == StCarried && carrier[k] == who) Drop(ctx, k, CarryFoot(who) - CarryDir(who) * 1.2f);
        }

        /// <summary>
        /// Flattened aim direction; unlike CarryFoot it falls back to world forward rather than the
        /// body's forward.
        /// </summary>
        static Vector3 CarryDir(CharacterBody b)
        {
            var d = b.inputBank ? b.inputBank.aimDirection : b.transform.forward; d.y = 0f;
            return d.sqrMagnitude > 0.01f ? d.normalized : Vector3.forward;
        }

        /// <summary>
        /// Clears per-run state; cube and portal positions are rebuilt by the next ServerStart.
        /// </summary>
        public override void ServerEnd(RealmContext ctx) { useCooldown.Clear(); carrier[0] = carrier[1] = null; firing = false; }

        public override void AutoTest(RealmContext ctx, CharacterBody player, float t)
        {
            // Carry each cube onto its button
            for (int k = 0; k < 2; k++)
            {
                // One action per call: pick up cube k if it is not already near button k, or drop
                // it on its button if this player carries it.
                var pr = ctx.Prop(k); if (!pr || firing) continue;
                // The cooldown entry is removed so the test can act every call; it picks up only
                // when the player holds neither cube.
                if (pr.state == StRest && (cubePos[k] - Buttons[k]).magnitude > 3f) { useCooldown.Remove(player); if (carrier[0] != player && carrier[1] != player) OnInteract(ctx, pr, player); return; }
                // Dropping at the button plus 1 up lets Drop snap the cube onto it.
                if (pr.state == StCarried && carrier[k] == player) { Drop(ctx, k, Buttons[k] + Vector3.up); return; }
            }
            // After 10 s, forces a second portal placement if only the first one happened.
            if (t > 10f && ctx.Net.i[I_Portals] < 2) nextPortalMove = ctx.Time;
            // After 18 s, pulls the toxin start forward to now.
            if (t > 18f) toxinAt = Mathf.Min(toxinAt, ctx.Time);
        }

        // ---- Attacks ---------------------------------------------------
        // Portal ambush, rocket turret, falling cake, faith plate.
        public override int AttackCount => 4;
        /// <summary>
        /// The value 0 is also the PortalAmbush kind in MakeAttack.
        /// </summary>
        public override int SignatureKind => 0;
        public override float AttackInterval => 3.2f;
        public override int PickAttack(RealmContext ctx, CharacterBody target, float dist)
        {
            // One roll chooses the attack from weights that depend on distance.
            float r = Random.value;
            // Beyond 24 units: 35% ambush, 25% turret, 20% faith plate, 20% cake.
            if (dist > 24f) return r switch { < 0.35f => 0, < 0.6f => 1, < 0.8f => 3, _ => 2 };
            // Within 24: 30% ambush, 25% cake, 25% turret, 20% faith plate.
            return r switch { < 0.3f => 0, < 0.55f => 2, < 0.8f => 1, _ => 3 };
        }
        /// <summary>
        /// Any kind above 2 gives FaithPlate.
        /// </summary>
        public override AttackScript MakeAttack(int kind) => kind switch { 0 => new PortalAmbush(), 1 => new RocketTurret(), 2 => new CakeIsALie(), _ => new FaithPlate() };

        /// <summary>
        /// Horizontal direction from one point to another, or the fallback when they are within 1
        /// unit horizontally.
        /// </summary>
        static Vector3 AimDir(Vector3 from, Vector3 to, Vector3 fallback)
        {
            var d = to - from; d.y = 0f; return d.sqrMagnitude > 1f ? d.normalized : fallback;
        }

        static GameObject Turret()
        {
            var g = new GameObject("Turret");
            var panel = Fx.Mat(new(0.95f, 0.95f, 0.96f), 0.85f);
            var dark = Fx.Mat(new(0.15f, 0.15f, 0.17f), 0.5f);
            // Egg-shaped body with a glowing red lens set 1 unit forward.
            Fx.Egg(g.transform, new(0, 3.2f, 0), new(1.1f, 1.8f, 1.1f), panel, null, 8, 12);
            Fx.Ball(g.transform, new(0f, 3.5f, 1f), 0.3f, Fx.Mat(Laser, 0.9f, 4f), 6, 8);
            // Three legs 120 degrees apart, from the body at height 2.2 down to a ground ring of
            // radius 1.6.
            for (int k = 0; k < 3; k++)
            {
                float a = k * 120f * Mathf.Deg2Rad;
                new MeshBuilder().Limb(new(0, 2.2f, 0), new(Mathf.Cos(a) * 1.6f, 0f, Mathf.Sin(a) * 1.6f), 0.15f, 0.1f, dark, 6).Spawn("Leg", g.transform);
            }
            Fx.NoShadows(g);
            return g;
        }

        /// <summary>
        /// Used as a falling strike visual; it destroys itself after 10 s.
        /// </summary>
        static GameObject Cake()
        {
            var g = new GameObject("Cake");
            Fx.Cyl(g.transform, Vector3.zero, 1.6f, 1.6f, 1.2f, Fx.Mat(new(0.35f, 0.2f, 0.12f), 0.3f), 16);
            Fx.Cyl(g.transform, Vector3.up * 1.2f, 1.65f, 1.6f, 0.3f, Fx.Mat(new(0.98f, 0.95f, 0.92f), 0.4f), 16);
            // Six cherries 60 degrees apart on the icing ring.
            for (int k = 0; k < 6; k++) Fx.Ball(g.transform, Quaternion.Euler(0f, k * 60f, 0f) * new Vector3(1.2f, 1.6f, 0f), 0.22f, Fx.Mat(new(0.85f, 0.05f, 0.1f), 0.8f, 0f), 5, 8);
            Fx.Cyl(g.transform, Vector3.up * 1.5f, 0.1f, 0.1f, 0.8f, Fx.Mat(Color.white, 0.3f), 6); // candle
            Fx.Ball(g.transform, Vector3.up * 2.45f, 0.18f, Fx.Glow(new(1f, 0.7f, 0.2f, 0.95f)), 5, 8);
            Fx.Light(g.transform, Vector3.up * 2.5f, new(1f, 0.7f, 0.3f), 6f, 2f);
            Fx.NoShadows(g);
            Object.Destroy(g, 10f);
            return g;
        }

        // 1. Portal ambush: dive into a blue portal, lunge out of an orange one at the target.
        class PortalAmbush : AttackScript
        {
            /// <summary>
            /// Timeline: wind-up until 0.95 s, dive into blue until 1.3 s, lunge out of orange
            /// until 1.75 s, when the strike lands.
            /// </summary>
            const float DiveAt = 0.95f, DiveTime = 0.35f, LungeTime = 0.45f;
            Vector3 from, blue, orange, bite, dir;
            GameObject pb, po;
            public override float Duration => 2.6f;
            /// <summary>
            /// Portals lie on the line from B toward A: blue 8 units ahead of the start, orange 10
            /// units past the bite point, so the lunge comes back toward it.
            /// </summary>
            public override void Enter()
            {
                from = Ground(B); dir = AimDir(B, A, Fwd);
                blue = OnPlatform(from + dir * 8f, 6f); bite = OnPlatform(Ground(A), 6f); orange = OnPlatform(bite + dir * 10f, 6f);
                pb = Keep(PortalModel(null, Blue)); pb.transform.position = blue; pb.transform.rotation = Quaternion.LookRotation(-dir);
                po = Keep(PortalModel(null, Orange)); po.transform.position = orange; po.transform.rotation = Quaternion.LookRotation(-dir);
                // Both portals start nearly invisible; Frame grows them.
                pb.transform.localScale = po.transform.localScale = Vector3.one * 0.05f;
                // The bite strike lands at the lunge's end time at the bite point.
                Strikes.Add(new Strike { At = DiveAt + DiveTime + LungeTime, Pos = bite, Radius = 7f, Coef = 4f, Color = Orange, Shown = 0.2f });
                Pose(CocoaAnimator.Pose.GrabCharge, DiveAt, 0.5f);
                Sound("Play_imp_overlord_teleport_start");
            }
            public override void Frame(float t)
            {
                // Grows from 0 to 1 over the first 0.5 s and shrinks over the last 0.4 s; t = 0.25
                // gives 0.5 and a scale of 1.1, never below 0.05.
                float grow = Mathf.Clamp01(t / 0.5f) * (t > Duration - 0.4f ? Mathf.Clamp01((Duration - t) / 0.4f) : 1f);
                if (pb) pb.transform.localScale = Vector3.one * Mathf.Max(0.05f, grow * 2.2f);
                if (po) po.transform.localScale = Vector3.one * Mathf.Max(0.05f, grow * 2.2f);
            }
            public override void Fixed(float t)
            {
                // Before the dive: stand still and turn toward the blue portal.
                if (t < DiveAt) { Stop(); Face(blue, 400f); return; }
                // Slides from the start into the blue portal over DiveTime.
                if (t < DiveAt + DiveTime) { Teleport(Vector3.Lerp(from, blue, (t - DiveAt) / DiveTime)); return; }
                // On reaching the dive end: jump to orange, flash both portals and start the bite
                // pose.
                if (Passed(DiveAt + DiveTime)) { Teleport(orange); Fx.Boom(blue + Vector3.up * 5f, 5f, Blue); Fx.Boom(orange + Vector3.up * 5f, 5f, Orange); Sound("Play_imp_overlord_teleport_end"); Pose(CocoaAnimator.Pose.Bite, 0.75f, 0.8f); }
                // u runs 0 to 1 across the lunge, moving from orange to the bite point.
                float u = Mathf.Clamp01((t - DiveAt - DiveTime) / LungeTime);
                if (u < 1f) { Teleport(Vector3.Lerp(orange, bite, u)); Face(bite, 2000f); }
                else Stop();
                if (Passed(DiveAt + DiveTime + LungeTime)) Bark(1f, 0.9f, false);
            }
        }

        // 2. Rocket Turret: incoming rockets with telegraphed blasts.
        class RocketTurret : AttackScript
        {
            /// <summary>
            /// Lasers track from 0 to 1.2 s, then hold and blink until impact at 2.2 s; the attack
            /// ends at 2.8 s.
            /// </summary>
            const float LockAt = 1.2f, HitAt = 2.2f;
            Vector3 muzzle;
            Vector3[] starts, aims;
            LineRenderer[] lasers;
            public override float Duration => HitAt + 0.6f;
            public override void Enter()
            {
                var away = AimDir(B, A, Fwd);
                // Turret stands 9 units to the side of B, at right angles to the B-to-A direction.
                var spot = OnPlatform(Ground(B) + Vector3.Cross(Vector3.up, away) * 9f, 6f);
                var t = Keep(Turret()); t.transform.position = spot; t.transform.rotation = Quaternion.LookRotation(AimDir(spot, A, away));
                muzzle = spot + Vector3.up * 3.5f;
                Vfx.Converge(muzzle, Laser, Color.white, 4f, 0.6f);
                // Fires at up to four targets from Points, or just A when Points is empty.
                var tgt = Points.Length > 0 ? Points : new[] { A };
                int n = Mathf.Min(tgt.Length, 4);
                starts = new Vector3[n]; aims = new Vector3[n]; lasers = new LineRenderer[n];
                for (int k = 0; k < n; k++)
                {
                    var v = k < Velocities.Length ? Velocities[k] : Vector3.zero;
                    // Each aim point leads its target by 1.6 s of its velocity; missing velocities
                    // count as zero.
                    starts[k] = Ground(tgt[k]); aims[k] = OnPlatform(Ground(tgt[k] + v * 1.6f), 4f);
                    lasers[k] = Fx.Line(new(Laser.r, Laser.g, Laser.b, 0.85f), 0.12f);
                    Keep(lasers[k].gameObject);
                    // Each rocket travels from the muzzle in an arc and becomes visible at lock
                    // time.
                    Strikes.Add(new Strike { At = HitAt, Pos = aims[k], Radius = 5.5f, Coef = 3.5f, Color = Laser, Shown = LockAt, Visual = () => Fx.Orb(Orange, 0.8f, true), From = muzzle, Travel = 1f, Arc = 3f });
                }
                if (Server) Gauntlet.Say("<color=#FF3322>Turret:</color> \"There you are.\"");
            }
            public override void Frame(float t)
            {
                for (int k = 0; k < lasers.Length; k++)
                {
                    var l = lasers[k]; if (!l) continue;
                    // Lasers switch off once rockets land.
                    if (t >= HitAt) { l.enabled = false; continue; }
                    // Before lock, the aim slides from the target's start point to the predicted
                    // point; after that it stays fixed.
                    var aim = t < LockAt ? Vector3.Lerp(starts[k], aims[k], t / LockAt) : aims[k];
                    // After lock the laser blinks: on for 60% of each 0.125 s cycle.
                    l.enabled = t < LockAt || Mathf.Repeat(t * 8f, 1f) < 0.6f;
                    CosmicFx.SetBeam(l, muzzle, aim + Vector3.up, 0.12f, 0.2f);
                }
            }
            public override void Fixed(float t)
            {
                Stop();
                if (Passed(LockAt)) Sound("Play_beetle_queen_attack1");
            }
        }

        // 3. The cake is a lie: two cakes fall near each target.
        class CakeIsALie : AttackScript
        {
            public override float Duration => 3f;
            public override void Enter()
            {
                // Boss sits while the cakes drop.
                Pose(CocoaAnimator.Pose.Sit, 1.2f, 0.5f);
                var rng = Rng(0);
                // Two cakes per target, each at a random offset of up to 4.5 on both X and Z.
                foreach (var p in Points.Length > 0 ? Points : new[] { A })
                    for (int w = 0; w < 2; w++)
                    {
                        var spot = OnPlatform(Ground(p) + new Vector3(Range(rng, -4.5f, 4.5f), 0, Range(rng, -4.5f, 4.5f)), 3f);
                        // Impacts at 2.4 s and 2.6 s; their fall starts at 2.0 s and 2.2 s (Travel
                        // = at - 0.4).
                        float at = 2.4f + w * 0.2f;
                        Strikes.Add(new Strike
                        {
                            At = at, Pos = spot, Radius = 4.5f, Coef = 2.6f, Color = Orange, Shown = 0.4f,
                            Visual = Cake, From = spot, Travel = at - 0.4f, OnImpact = q => Vfx.Burst(q + Vector3.up, new(0.98f, 0.95f, 0.92f), new(0.4f, 0.22f, 0.12f), 50, new Vector2(5f, 14f), new Vector2(0.5f, 1.2f), new Vector2(0.5f, 1f))
                        });
                    }
                if (Server) Gauntlet.Say("<color=#FFE680>C.O.C.O.A.:</color> \"There will be cake.\"");
            }
            public override void Fixed(float t) { Stop(); if (Passed(0.4f)) Sound("Play_UI_item_pickup"); }
        }

        // 4. Faith plate: the boss is launched from a plate and lands on the target.
        class FaithPlate : AttackScript
        {
            /// <summary>
            /// Launch at 0.8 s, landing at 2.3 s, end at 2.9 s; Apex is the peak height added at
            /// mid-flight.
            /// </summary>
            const float LaunchAt = 0.8f, Flight = 1.5f, Apex = 34f;
            Vector3 from, to;
            public override float Duration => LaunchAt + Flight + 0.6f;
            public override void Enter()
            {
                // Plate at the boss's ground spot; landing point on A adjusted by OnPlatform.
                from = Ground(B); to = OnPlatform(Ground(A), 8f);
                var plate = Keep(new GameObject("FaithPlate")); plate.transform.position = from + Vector3.up * 0.1f;
                Fx.Box(plate.transform, Vector3.up * 0.15f, new(9f, 0.3f, 9f), Fx.Mat(new(0.9f, 0.9f, 0.92f), 0.6f));
                Fx.Disc(plate.transform, Vector3.up * 0.32f, 3.2f, Fx.Mat(Blue, 0.5f, 2f), 24);
                Fx.NoShadows(plate);
                // Landing strike and a ring wave both trigger at touchdown.
                Strikes.Add(new Strike { At = LaunchAt + Flight, Pos = to, Radius = 9f, Coef = 4.2f, Color = Blue, Shown = 0.2f });
                Waves.Add(new RingWave { At = LaunchAt + Flight, Center = to, Speed = 30f, MaxRadius = 26f, Height = 1.5f, Coef = 1.8f, Color = Blue });
                Pose(CocoaAnimator.Pose.GrabCharge, LaunchAt, 0.5f);
            }
            public override void Fixed(float t)
            {
                // Before launch, stand on the plate and turn toward the landing point.
                if (t < LaunchAt) { Stop(); Face(to, 300f); return; }
                // Gravity is turned off for the scripted flight.
                if (Passed(LaunchAt)) { Gravity(false); Sound("Play_merc_m2_uppercut"); Fx.Boom(from + Vector3.up, 4f, Blue); }
                float u = Mathf.Clamp01((t - LaunchAt) / Flight);
                // On landing, gravity comes back and the body stops.
                if (u >= 1f) { Gravity(true); Stop(); return; }
                // Height is Apex × 4u(1 - u) above the straight path: 0 at both ends, 34 at u =
                // 0.5, and 25.5 at u = 0.25.
                Teleport(Vector3.Lerp(from, to, u) + Vector3.up * Apex * 4f * u * (1f - u));
                // Barks at 2.28 s, just before the 2.3 s touchdown.
                if (Passed(2.28f)) Bark(1f, 0.8f, true);
            }
            /// <summary>
            /// Turns gravity back on if the attack ends before landing.
            /// </summary>
            public override void Exit() => Gravity(true);
        }
    }
}
