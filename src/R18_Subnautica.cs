/*
 * Runs an underwater boss realm. BuildSet and BuildWreck lay out the seabed, kelp, coral, four air
 * columns and the wreck, and UpdateSet animates them each frame from the shared GauntletNet state
 * and the client-side torpedo fields. On the server, ServerUpdate refills or drains every player's
 * oxygen in 0.2 s batches, depending on whether they stand in one of the two active columns. It
 * also reshuffles that pair every 30 s and applies a scheduled torpedo impact. OnInteract counts
 * panel repairs and refills oxygen at the life pod; at nine repairs Fire launches a torpedo and
 * schedules the bay to break again. Events raised with ctx.Event or net.Event are turned into
 * visuals and messages in OnEvent, and PickAttack with MakeAttack chooses among four AttackScript
 * subclasses.
 */
using System;
using System.Collections.Generic;
using RoR2;
using RoR2.Items;
using RoR2.Artifacts;
using RoR2.Projectile;
using R2API;
using UnityEngine;
using UnityEngine.Networking;
using KinematicCharacterController;
using EntityStates;
using BepInEx;
using HG;
using MonoMod.RuntimeDetour;

namespace CocoaBoss
{
    // Subbarktica: O2 from air columns & the life pod; flooded detailed wreck; kelp jungle.
    public class R18_Subnautica : Realm
    {
        public override string Title { get { return "Subbarktica"; } }
        public override string Inspiration { get { return "Subnautica"; } }
        public override string BossName { get { return "Leviathan Cocoa"; } }
        public override string Intro { get { return "Watch your O2: breathe in the glowing air columns or at the Lifepod. Repair all three Torpedo Bay panels on the wreck (Interact) to fire a torpedo at him!"; } }
        public override Color Theme { get { return DeepTeal; } }
        public override float SpeedBonus { get { return 0.55f; } }
        public override RealmPalette Palette
        {
            get
            {
                return RealmPalette.Make(new Color(0.1f, 0.45f, 0.55f), new Color(0.04f, 0.22f, 0.35f), new Color(0.01f, 0.05f, 0.1f),
                    new Color(0.6f, 0.9f, 1f), 0.5f, new Color(0.6f, 0.9f, 1f), new Color(0.05f, 0.3f, 0.45f, 0.22f), new Color(0.72f, 0.64f, 0.46f));
            }
        }

        /// <summary>
        /// Index constants used with net.f (F_) and net.i (I_). I_Col through I_Col+3 hold one 0/1
        /// flag per air column, so I_Torps sits at 4, right after them. I_Bay is 0 while panels may
        /// be repaired and 1 from Fire until the rebreak. I_Repairs holds the 0 to 9 total of panel
        /// states.
        /// </summary>
        const int F_Switch = 0, F_Rebreak = 1, I_Col = 0, I_Torps = 4, I_Bay = 5, I_Repairs = 6;
        /// <summary>
        /// Event kinds passed to ctx.Event or net.Event and handled in OnEvent. What the float and
        /// int arguments carry depends on the kind, as the cases there show.
        /// </summary>
        const int EvRepair = 1, EvTorpedo = 2, EvTorpedoHit = 3, EvBayBroken = 4, EvColumns = 5, EvBreathe = 6, EvGrab = 7;
        /// <summary>
        /// Tag on the zones that bubble traps register, which lets the O2 loop in ServerUpdate find
        /// players standing in one through RealmZones.Inside.
        /// </summary>
        const int TagTrap = 18;

        static readonly Color DeepTeal = new Color(0.1f, 0.6f, 0.75f);
        static readonly Color BioCyan = new Color(0.2f, 0.95f, 1f);
        static readonly Color Air = new Color(0.85f, 0.97f, 1f);
        static readonly Color Rust = new Color(1f, 0.5f, 0.15f);
        static readonly Color TrapColor = new Color(0.55f, 0.35f, 0.95f);
        static readonly Color Danger = new Color(1f, 0.3f, 0.25f);
        /// <summary>
        /// O2Max caps oxygen. Outside a column the server drains 1 unit per second, so the HUD can
        /// show the value as seconds. ColumnR is the horizontal radius used both for a column's
        /// ring visual and for the InActiveColumn test.
        /// </summary>
        const float O2Max = 45f, ColumnR = 7f;
        /// <summary>
        /// Labels in ColumnPos order (index 0 to 3); UpdateHud joins the ones whose flag is set.
        /// </summary>
        static readonly string[] ColumnNames = { "NE", "NW", "SW", "SE" };

        static readonly Vector3 WreckPos = new Vector3(0f, 0f, 97f);
        /// <summary>
        /// Launch point handed to the EvTorpedo event in Fire; clients start the torpedo's arc
        /// here.
        /// </summary>
        static readonly Vector3 TubePos = new Vector3(0f, 7f, 85f);

        /// <summary>
        /// All in seconds except TrapR. SwitchEvery is the column reshuffle period, RebreakAfter is
        /// the time from firing until the panels reset, TorpedoFlight is the delay before impact
        /// damage, and PodCooldown is the per-player life pod reuse delay. TrapR is the radius of a
        /// bubble trap's strike and zone.
        /// </summary>
        const float SwitchEvery = 30f, RebreakAfter = 20f, TorpedoFlight = 1.4f, PodCooldown = 8f, TrapR = 7f;

        /// <summary>
        /// started makes Setup run once per session. colSwitchAt is an absolute ctx.Time. o2Tick
        /// gathers dt until a 0.2 s oxygen batch is due.
        /// </summary>
        bool started;
        float colSwitchAt, o2Tick;

        /// <summary>
        /// Kelp segment transforms paired with their sway phase, and lights paired with their base
        /// intensity. These are static, so BuildSet must clear them before refilling or old entries
        /// would pile up across builds.
        /// </summary>
        static List<ValueTuple<Transform, float>> kelp = new List<ValueTuple<Transform, float>>();
        static List<ValueTuple<Light, float>> caustics = new List<ValueTuple<Light, float>>();
        /// <summary>
        /// One entry per air column, written by index in BuildSet; UpdateSet switches the glow
        /// object on or off and sets the bubble rate per column.
        /// </summary>
        static ParticleSystem[] colBubbles = new ParticleSystem[4];
        static GameObject[] colGlow = new GameObject[4];

        /// <summary>
        /// Client-side torpedo visual and its flight parameters, set by the EvTorpedo case in
        /// OnEvent and consumed in UpdateSet.
        /// </summary>
        static GameObject torpedo;
        static Vector3 torpFrom;
        /// <summary>
        /// grabUntil and grabId are set by the EvGrab event on every client; LocalPlayerFixed acts
        /// on them only for the body whose netId matches grabId. A grabUntil of 0 means no grab.
        /// </summary>
        static float torpStart, torpFlight = 1f, grabUntil;
        static uint grabId;
        /// <summary>
        /// Server-side absolute times in ctx.Time; -1 means nothing is scheduled. Fire sets both,
        /// and ServerUpdate consumes them.
        /// </summary>
        float torpedoHitAt = -1f, rebreakAt = -1f;
        /// <summary>
        /// Per panel, the earliest ctx.Time at which another repair counts; OnInteract spaces
        /// repairs 0.9 s apart.
        /// </summary>
        readonly float[] nextRepair = new float[3];
        /// <summary>
        /// Per player, the ctx.Time after which the life pod can be used again. It is cleared on
        /// start and end.
        /// </summary>
        readonly Dictionary<CharacterBody, float> podReady = new Dictionary<CharacterBody, float>();
        static readonly Vector3 PodPos = Polar(205f, 84f, 0f);

        /// <summary>
        /// Column k sits at radius 58, with angle 45 + 90k, giving 45, 135, 225 and 315 for k = 0
        /// to 3.
        /// </summary>
        static Vector3 ColumnPos(int k) { return Polar(45f + k * 90f, 58f, 0f); }
        /// <summary>
        /// Panel k sits 24 units apart along x. k = 0 gives (-24, 0, 77), k = 1 gives (0, 0, 80),
        /// and k = 2 gives (24, 0, 77), so the middle panel sits 3 units further along z.
        /// </summary>
        static Vector3 PanelPos(int k) { return new Vector3((k - 1) * 24f, 0f, k == 1 ? 80f : 77f); }
        /// <summary>
        /// Drops the height so distances and look directions are measured on the horizontal plane
        /// only.
        /// </summary>
        static Vector3 FlatV(Vector3 v) { v.y = 0f; return v; }

        // ---------------- terrain ----------------

        public override void BuildSet(Transform root, System.Random rng)
        {
            // The static lists persist between builds and must be emptied first. Zeroing grabUntil
            // stops a grab from an earlier build pinning a player, and any torpedo still flying is
            // removed.
            kelp.Clear(); caustics.Clear();
            grabUntil = 0f;
            if (torpedo) UnityEngine.Object.Destroy(torpedo);
            Material sand = Fx.Mat(new Color(0.62f, 0.55f, 0.38f), 0.1f);
            // Five flat sand rings with radii 22, 41, 60, 79 and 98.
            for (int k = 0; k < 5; k++) Fx.FlatRing(root, Vector3.up * 0.08f, 22f + k * 19f, 1.2f, sand, 48);
            // Seven flattened sand mounds at a random angle and a distance between 30 and 100.
            for (int k = 0; k < 7; k++)
                Fx.Egg(root, Polar((float)rng.NextDouble() * 360f, 30f + (float)rng.NextDouble() * 70f, 0.05f),
                    new Vector3(9f, 0.5f, 5f), sand, Quaternion.Euler(0f, (float)rng.NextDouble() * 180f, 0f), 5, 12, 0.1f, k);

            // kelp
            Material kelpG = Fx.Mat(new Color(0.26f, 0.46f, 0.16f), 0.3f, new Color(0.3f, 0.6f, 0.2f), 0.15f);
            Material kelpTop = Fx.Mat(new Color(0.35f, 0.55f, 0.2f), 0.3f);
            // Seven kelp patches. The angle starts at 140 and steps by 45, plus up to 12 of
            // jitter; the distance is 92 to 104.
            for (int k = 0; k < 7; k++)
            {
                Vector3 c = Polar(140f + k * 45f + (float)rng.NextDouble() * 12f, 92f + (float)rng.NextDouble() * 12f, 0f);
                for (int tuft = 0; tuft < 3; tuft++)
                {
                    Transform stalk = new GameObject("Kelp").transform; stalk.SetParent(root, false);
                    // Each of the three tufts is scattered up to 6 units either way in x and z
                    // around the patch centre.
                    stalk.position = c + new Vector3((float)rng.NextDouble() - 0.5f, 0f, (float)rng.NextDouble() - 0.5f) * 12f;
                    float h = 4f + (float)rng.NextDouble() * 1.5f;
                    float phase = (float)rng.NextDouble() * 6f;
                    // Each stalk is a chain of five segments. A new Joint is parented at the top
                    // (height h) of the current segment and becomes the parent of the next, so
                    // rotating a lower joint in UpdateSet bends everything above it. Each
                    // segment's phase is offset by 0.6, so the sway ripples up the stalk.
                    for (int seg = 0; seg < 5; seg++)
                    {
                        Fx.Box(stalk, new Vector3(0f, h * 0.5f, 0f), new Vector3(0.45f, h, 0.18f), kelpG);
                        // Leaves hang only on segments 1 and 3.
                        if (seg % 2 == 1) Fx.Egg(stalk, new Vector3(0.9f, h * 0.6f, 0f), new Vector3(1f, 0.35f, 0.08f), kelpTop, Quaternion.Euler(0f, 0f, 30f), 4, 8);
                        kelp.Add(new ValueTuple<Transform, float>(stalk, phase + seg * 0.6f));
                        Transform next = new GameObject("Joint").transform; next.SetParent(stalk, false);
                        next.localPosition = new Vector3(0f, h, 0f);
                        stalk = next;
                    }
                }
            }

            // coral clusters
            Color[] coralC = { new Color(1f, 0.4f, 0.55f), new Color(1f, 0.6f, 0.2f), new Color(0.65f, 0.35f, 1f), new Color(1f, 0.9f, 0.3f), new Color(0.3f, 0.9f, 0.8f) };
            // Fourteen coral clusters. 14 × 25.7 is about 360, so they ring the arena, at distance
            // 40 to 90. The four ellipsoids of a cluster are merged into a single mesh before
            // spawning.
            for (int k = 0; k < 14; k++)
            {
                Vector3 c = Polar(k * 25.7f + (float)rng.NextDouble() * 10f, 40f + (float)rng.NextDouble() * 50f, 0f);
                MeshBuilder m = new MeshBuilder();
                for (int b = 0; b < 4; b++)
                {
                    Color col = coralC[rng.Next(coralC.Length)];
                    m.Ellipsoid(new Vector3(((float)rng.NextDouble() - 0.5f) * 4f, 0.6f + (float)rng.NextDouble(), ((float)rng.NextDouble() - 0.5f) * 4f),
                        new Vector3(0.8f, 1.4f, 0.8f) * (0.7f + (float)rng.NextDouble() * 0.8f),
                        Quaternion.Euler((float)rng.NextDouble() * 30f, 0f, (float)rng.NextDouble() * 30f),
                        Fx.Mat(col, 0.4f, col, 0.35f), 6, 9, 0.3f, k * 5 + b);
                }
                // The cluster is built around the origin and moved to its spot after spawning.
                m.Spawn("Coral", root).transform.position = c;
            }

            // rocks
            Material rock = Fx.Mat(new Color(0.3f, 0.33f, 0.36f), 0.2f);
            // Eight fixed base angles for rocks, each with up to 8 degrees of jitter, at distance
            // 76 to 90. Unlike the other decor, rocks are spawned with the extra true argument on
            // the world layer, and they are raised 1.5 units.
            float[] rockA = { 10f, 30f, 140f, 165f, 245f, 290f, 315f, 340f };
            for (int k = 0; k < rockA.Length; k++)
            {
                Vector3 pos = Polar(rockA[k] + (float)rng.NextDouble() * 8f, 76f + (float)rng.NextDouble() * 14f, 0f);
                new MeshBuilder().Ellipsoid(Vector3.zero, new Vector3(5f, 4f, 4.5f) * (0.8f + (float)rng.NextDouble() * 0.5f),
                    Quaternion.Euler(0f, (float)rng.NextDouble() * 180f, 0f), rock, 8, 12, 0.25f, 40 + k)
                    .Spawn("Rock", root, true, LayerIndex.world.intVal).transform.position = pos + Vector3.up * 1.5f;
            }

            // bio-jellyfish lanterns
            for (int k = 0; k < 8; k++)
            {
                // Even jellyfish are pink and odd ones cyan; only the even ones get a light
                // (below).
                Color c = k % 2 == 0 ? new Color(1f, 0.45f, 0.85f) : BioCyan;
                Transform jelly = new GameObject("Jellyfish").transform; jelly.SetParent(root, false);
                jelly.position = Polar(k * 45f + 20f, 35f + (float)rng.NextDouble() * 60f, 12f + (float)rng.NextDouble() * 14f);
                Fx.Egg(jelly, Vector3.zero, new Vector3(1.6f, 1.1f, 1.6f), Fx.Glow(new Color(c.r, c.g, c.b, 0.45f)));
                Fx.Ball(jelly, Vector3.zero, 0.6f, Fx.Glow(new Color(1f, 1f, 1f, 0.7f)), 5, 8);
                for (int leg = 0; leg < 4; leg++)
                    Fx.Cyl(jelly, Quaternion.Euler(0f, leg * 90f, 0f) * new Vector3(0.7f, -0.3f, 0f), 0.08f, 0.02f, 3.5f,
                        Fx.Glow(new Color(c.r, c.g, c.b, 0.6f)), 5, Quaternion.Euler(180f, 0f, 0f), false, false);
                Fx.NoShadows(jelly.gameObject);
                // Using k as the phase keeps the eight jellyfish bobbing out of step.
                Bob b = jelly.gameObject.AddComponent<Bob>(); b.amplitude = 1.4f; b.speed = 0.8f; b.phase = k;
                if (k % 2 == 0) Fx.Light(jelly, Vector3.zero, c, 14f, 1.5f);
            }

            // air columns (O2 zones)
            for (int i = 0; i < 4; i++)
            {
                // Each column gets a rock base, a ring at ColumnR and an upward bubble emitter. It
                // also gets a child named Glow holding the light column, the AIR label and a
                // light, because UpdateSet hides that whole child while the column is inactive.
                Vector3 col = ColumnPos(i);
                Transform colT = new GameObject("AirColumn").transform; colT.SetParent(root, false);
                colT.position = col;
                Fx.Egg(colT, Vector3.zero, new Vector3(3f, 1f, 3f), rock, null, 6, 10, 0.25f, 70 + i);
                Fx.FlatRing(colT, Vector3.up * 0.12f, ColumnR, 0.5f, Fx.Mat(Air, 0.5f, Air, 1.2f), 48);
                ParticleSystem bp = Vfx.Smoke(colT, Vector3.up * 1f, new Color(0.9f, 1f, 1f, 0.75f),
                    70f, new Vector2(0.3f, 0.8f), new Vector2(2.5f, 3.5f), 3.5f, 1.5f);
                // A negative gravity modifier makes the bubble particles rise instead of fall.
                var bm = bp.main; bm.gravityModifier = -1.4f;
                colBubbles[i] = bp;
                GameObject glow = new GameObject("Glow"); glow.transform.SetParent(colT, false);
                Fx.Cyl(glow.transform, Vector3.zero, ColumnR, ColumnR * 0.6f, 40f, Fx.Glow(new Color(Air.r, Air.g, Air.b, 0.1f)), 24);
                Fx.Text(glow.transform, new Vector3(0f, 9f, 0f), "AIR", Air, 2f);
                Fx.Light(glow.transform, new Vector3(0f, 4f, 0f), Air, 22f, 2.5f);
                Fx.NoShadows(glow);
                colGlow[i] = glow;
            }

            // light shafts piercing the whole scene
            for (int i = 0; i < 6; i++)
            {
                // Six lights at height 22. The first sits at radius 0 and the rest on a ring of
                // radius 60. Each stores base intensity 1.2 so UpdateSet can flicker it.
                Light l = Fx.Light(root, Polar(i * 60f, i == 0 ? 0f : 60f, 22f), new Color(0.6f, 0.95f, 1f), 55f, 1.2f);
                caustics.Add(new ValueTuple<Light, float>(l, 1.2f));
            }
            // Six faint tilted cylinders, offset 30 degrees from the lights, drawn as light
            // shafts.
            for (int i = 0; i < 6; i++)
                Fx.NoShadows(Fx.Cyl(root, Polar(i * 60f + 30f, 45f + (float)rng.NextDouble() * 40f, 0f),
                    4f, 9f, 90f, Fx.Glow(new Color(0.7f, 0.95f, 1f, 0.05f)), 12, Quaternion.Euler(12f, i * 60f, 0f)));

            BuildWreck(root);
        }

        // Crashed Cyclops wreck: hull tube, watchtower, torpedo bay target
        static void BuildWreck(Transform root)
        {
            // Every wreck part below is positioned relative to this root, which sits at WreckPos
            // and is turned 8 degrees. The root's name Wreck is part of the path UpdateSet looks
            // up.
            Transform w = new GameObject("Wreck").transform; w.SetParent(root, false);
            w.localPosition = WreckPos;
            w.localRotation = Quaternion.Euler(0f, 8f, 0f);
            Material hull = Fx.Mat(new Color(0.78f, 0.78f, 0.74f), 0.45f);
            Material rustM = Fx.Mat(Rust, 0.35f);
            Material dark = Fx.Mat(new Color(0.1f, 0.11f, 0.12f), 0.5f);
            Material metal = Fx.Mat(new Color(0.22f, 0.2f, 0.18f), 0.2f);
            // hull tube lying on its side
            Quaternion lie = Quaternion.Euler(0f, 0f, -90f);
            // The lie rotation turns the upright cylinder onto its side, so the 56-long hull runs
            // along the wreck's x axis.
            Fx.Cyl(w, new Vector3(-28f, 7f, 0f), 11f, 9.5f, 56f, hull, 18, lie, true, true);
            Fx.Cyl(w, new Vector3(-12f, 7f, 0f), 11.3f, 11.3f, 3.5f, rustM, 18, lie);
            Fx.Cyl(w, new Vector3(8f, 7f, 0f), 10.6f, 10.6f, 3.5f, rustM, 18, lie);
            // docking/loading bay: overhead gantry rails + crane arm
            for (int r = 0; r < 6; r++)
                Fx.Box(w, new Vector3(-28.5f, 3f + r * 2.2f, -8f + r * 3f), new Vector3(1.2f, 4f, 3.5f), metal, Quaternion.Euler(r * 23f, 0f, 15f + r * 9f));
            Fx.Disc(w, new Vector3(-28.4f, 7f, 0f), 9f, dark, 18, Quaternion.Euler(0f, 0f, 90f));
            Fx.Box(w, new Vector3(24f, 20f, 0f), new Vector3(9f, 14f, 1.2f), hull, Quaternion.Euler(0f, 0f, -20f));
            // bridge/observation chamber near the nose
            Fx.Cyl(w, new Vector3(20f, 3f, 10f), 3.2f, 2.6f, 12f, dark, 12, lie, false, true);
            Fx.Cyl(w, new Vector3(20f, 13f, 9f), 3.2f, 2.6f, 12f, dark, 12, lie, false, true);
            Fx.Text(w, new Vector3(-2f, 13f, -11.2f), "S.S. BARKORA", new Color(0.25f, 0.25f, 0.28f), 2.4f, false);
            // torpedo bay doors (3 panels for Interact repairs) then the torpedo tube
            Quaternion doorRot = Quaternion.Euler(-90f, 0f, 0f);
            // Three rusted door discs, 12 apart in x. They are only decoration; the interactive
            // panels are separate props placed at PanelPos.
            for (int k = 0; k < 3; k++)
            {
                Vector3 dp = new Vector3((k - 1) * 12f, 6f, -10.6f);
                Fx.Disc(w, dp, 2f, dark, 18, doorRot);
                Fx.Cyl(w, dp + new Vector3(0f, 0f, 0.05f), 2.3f, 2.3f, 0.6f, Fx.Mat(Rust, 0.4f, Rust, 0.8f), 18, doorRot, false);
            }
            Light fire = Fx.Light(w, new Vector3(-24f, 6f, -8f), Rust, 30f, 2.2f);
            // The name must stay in step with the Wreck/WreckFire path that UpdateSet finds every
            // frame to flicker this light.
            fire.name = "WreckFire";
            Vfx.Smoke(w, new Vector3(-26f, 10f, -6f), new Color(0.3f, 0.32f, 0.35f, 0.4f), 6f, new Vector2(1.5f, 3f), new Vector2(3f, 5f), 3f, 1.2f);
            // surface glow above wreck
            Vfx.Smoke(w, new Vector3(6f, 17f, 0f), new Color(0.9f, 1f, 1f, 0.6f), 10f, new Vector2(0.3f, 0.7f), new Vector2(3f, 4f), 4f, 1.6f);
        }

        public override void UpdateSet(Transform root, float t)
        {
            // Each kelp segment sways up to 7 degrees on x and 5 on z, using its stored phase. The
            // null check skips transforms already destroyed.
            foreach (ValueTuple<Transform, float> k in kelp)
                if (k.Item1) k.Item1.localRotation = Quaternion.Euler(Mathf.Sin(t * 0.9f + k.Item2) * 7f, 0f, Mathf.Cos(t * 0.7f + k.Item2 * 1.3f) * 5f);
            for (int i = 0; i < caustics.Count; i++)
            {
                ValueTuple<Light, float> c = caustics[i];
                // Intensity is base × (0.55 + 0.9 × noise). With Perlin noise around 0 to 1 and a
                // base of 1.2, that gives roughly 0.66 to 1.74. Offsetting the noise row by i ×
                // 2.3 keeps the lights from flickering together.
                if (c.Item1) c.Item1.intensity = c.Item2 * (0.55f + 0.9f * Mathf.PerlinNoise(t * 1.6f, i * 2.3f));
            }
            Transform fire = root.Find("Wreck/WreckFire");
            // The fire light ranges over about 1.6 to 3.2, with faster noise than the shafts.
            if (fire) { Light l = fire.GetComponent<Light>(); if (l) l.intensity = 1.6f + Mathf.PerlinNoise(t * 7f, 3f) * 1.6f; }
            // active air columns glow and bubble strongly; inactive ones barely bubble
            GauntletNet net2 = GauntletNet.Instance;
            for (int i = 0; i < 4; i++)
            {
                // A column counts as active only when the net exists, its realm equals this
                // realm's Index and the column's flag is set. Otherwise it stays dark with a
                // trickle of 3 bubbles per second instead of 70.
                bool breathing = net2 && net2.realm == Index && net2.i[I_Col + i] != 0;
                // SetActive is called only when the state actually changes.
                if (colGlow[i] && colGlow[i].activeSelf != breathing) colGlow[i].SetActive(breathing);
                if (colBubbles[i]) { var em = colBubbles[i].emission; em.rateOverTime = breathing ? 70f : 3f; }
            }
            // torpedo flight: arcs through the sky from the bay to Cocoa
            if (torpedo)
            {
                // The target is read every frame, so the torpedo homes on the boss as it moves.
                // Without a boss it heads for a point 5 units above the arena centre.
                CocoaPhaseController c = CocoaPhaseController.Active;
                Vector3 target = c ? c.transform.position : CocoaArena.Center + Vector3.up * 5f;
                // Progress p runs 0 to 1 over torpFlight. The 0.1 floor avoids dividing by zero if
                // an event carried no flight time.
                float p = Mathf.Clamp01((Time.time - torpStart) / Mathf.Max(0.1f, torpFlight));
                // The lift term 8·p·(1−p) is 0 at both ends and peaks at p = 0.5, adding 8 × 0.25
                // = 2 units of height.
                Vector3 pos = Vector3.Lerp(torpFrom, target, p) + Vector3.up * 8f * p * (1f - p);
                // Velocity is the step since last frame and only orients the model. It is skipped
                // when nearly zero, because LookRotation needs a non-zero direction.
                Vector3 vel = pos - torpedo.transform.position;
                torpedo.transform.position = pos;
                if (vel.sqrMagnitude > 0.0001f) torpedo.transform.rotation = Quaternion.LookRotation(vel);
                // The torpedo is removed on arrival. OnEvent also schedules a timed destroy at
                // flight + 2 s, and EvTorpedoHit removes it too.
                if (p >= 1f) UnityEngine.Object.Destroy(torpedo);
            }
        }

        // sky: light shafts, a glowing deep-sea leviathan silhouette and schooling fish
        public override void BuildSkyDecor(Transform decor, float R)
        {
            // A faint disc at 0.62R, radius 0.5R, flipped to face downward.
            Fx.Disc(decor, Vector3.up * R * 0.62f, R * 0.5f, Fx.Glow(new Color(0.6f, 0.95f, 1f, 0.18f)), 40,
                Quaternion.Euler(180f, 0f, 0f));

            Material dark = Fx.Glow(new Color(0.02f, 0.08f, 0.12f, 0.75f));
            // The body is offset 0.62R from the pivot, and the pivot carries the Spin, so the
            // silhouette circles the arena rather than turning in place.
            Transform lev = new GameObject("DeepLeviathan").transform; lev.SetParent(decor, false);
            lev.localPosition = Vector3.down * R * 0.05f;
            Transform body = new GameObject("Body").transform; body.SetParent(lev, false);
            body.localPosition = new Vector3(R * 0.62f, 0f, 0f);
            Fx.Egg(body, Vector3.zero, new Vector3(R * 0.02f, R * 0.02f, R * 0.09f), dark);
            Fx.Egg(body, new Vector3(0f, 0f, -R * 0.11f), new Vector3(R * 0.008f, R * 0.012f, R * 0.04f), dark, null, 5, 10);
            lev.gameObject.AddComponent<Spin>().speed = 3f;

            // A fixed seed of 18 makes the fish schools the same on every build, apart from the
            // set's own rng.
            System.Random rng = new System.Random(18);
            for (int k = 0; k < 6; k++)
            {
                Transform sch = new GameObject("FishSchool").transform; sch.SetParent(decor, false);
                sch.localPosition = Vector3.up * R * (0.02f + (float)rng.NextDouble() * 0.12f);
                sch.localRotation = Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f);
                MeshBuilder m = new MeshBuilder();
                Color c = k % 2 == 0 ? new Color(1f, 0.75f, 0.3f, 0.85f) : new Color(0.5f, 0.9f, 1f, 0.85f);
                float dist = R * (0.4f + (float)rng.NextDouble() * 0.2f);
                for (int n = 0; n < 14; n++)
                    m.Box(new Vector3(((float)rng.NextDouble() - 0.5f) * R * 0.04f, ((float)rng.NextDouble() - 0.5f) * R * 0.02f, dist + ((float)rng.NextDouble() - 0.5f) * R * 0.04f),
                        new Vector3(R * 0.003f, R * 0.002f, R * 0.001f), Quaternion.identity, Fx.Glow(c));
                m.Spawn("Fish", sch);
                // Each school spins in a random direction at a speed between 5 and 10.
                sch.gameObject.AddComponent<Spin>().speed = (rng.NextDouble() < 0.5 ? -1f : 1f) * (5f + (float)rng.NextDouble() * 5f);
            }
        }

        // ---------------- boss cosmetics ----------------

        public override Material CocoaMaterial(Material m, MatInfo info)
        {
            // Eye glints become white and the rest of each eye cyan, each with strong emission;
            // the later checks cover mouth, dark parts, and then every other surface.
            if (info.Eye) return info.Glint ? Fx.Mat(Color.white, 0.9f, Color.white, 6f) : Fx.Mat(BioCyan, 0.95f, BioCyan, 5f);
            if (info.Mouth) return Fx.Mat(new Color(0.35f, 0.06f, 0.12f), 0.6f, new Color(0.6f, 0.1f, 0.3f), 0.5f);
            if (info.Dark) return Fx.Mat(new Color(0.05f, 0.07f, 0.1f), 0.6f);
            // Other surfaces blend 20% of the way from a dark slate toward the part's own colour
            // scaled by 0.3, keeping the boss dark whatever its base colours.
            return Fx.Mat(Color.Lerp(new Color(0.17f, 0.21f, 0.28f), info.Color * 0.3f, 0.2f), 0.6f);
        }

        public override void BuildCocoaExtras(Transform extras, CocoaParts parts)
        {
            Material glow = Fx.Glow(new Color(BioCyan.r, BioCyan.g, BioCyan.b, 0.9f));
            // bioluminescent collar rings
            foreach (float az in new[] { -4f, -2f, 0f, 2f, 4f })
            {
                // Hoop radius follows an ellipse along the body. For az = 0 it is 3.3; for az =
                // ±4, rr = sqrt(1 − 0.444) ≈ 0.745, giving about 2.46. The 0.1 floor keeps the
                // root defined.
                float rr = Mathf.Sqrt(Mathf.Max(0.1f, 1f - (az / 6f) * (az / 6f)));
                // The hoop is built without a parent, then attached to the torso part at the
                // offset from BodyCenter.
                Realm.OnPart(parts.Torso, Fx.Hoop(null, Vector3.zero, 3.3f * rr, 0.14f, glow, null, 28), parts.BodyCenter + new Vector3(0f, 0f, az));
            }
            // segmented fin spines along each flank
            foreach (float side in new[] { -1f, 1f })
                for (int k = 0; k < 4; k++)
                    Realm.OnPart(parts.Torso, Fx.Ball(null, Vector3.zero, 0.3f, glow, 5, 8), parts.BodyCenter + new Vector3(side * 3.1f, -0.4f, -3f + k * 2f));
            // 4 fin ray plates
            Material fin = Fx.Mat(new Color(0.12f, 0.3f, 0.38f), 0.5f, BioCyan, 0.4f);
            // Three torso plates, each 0.5 shorter, 0.4 shallower and 3 units further back than
            // the last. Together with the head plate below they make four.
            for (int k = 0; k < 3; k++)
                Realm.OnPart(parts.Torso, Fx.Box(null, Vector3.zero, new Vector3(0.25f, 2.6f - k * 0.5f, 2.6f - k * 0.4f), fin), parts.BodyCenter + new Vector3(0f, 3.6f - k * 0.2f, 2.5f - k * 3f), Quaternion.Euler(-35f, 0f, 0f));
            Realm.OnPart(parts.Head, Fx.Box(null, Vector3.zero, new Vector3(0.22f, 2f, 2.2f), fin), parts.HeadCenter + new Vector3(0f, 3.2f, -0.6f), Quaternion.Euler(-30f, 0f, 0f));
            // whiskers/barbels
            Material barbel = Fx.Mat(new Color(0.8f, 0.78f, 0.7f), 0.5f, BioCyan, 0.3f);
            // Four barbels, given as az/el pairs. Each is yawed 14 degrees with the opposite sign
            // to az, and pitched to 90 + 8 × el degrees.
            foreach (ValueTuple<float, float> whisker in new[] { new ValueTuple<float, float>(-1.4f, 0.5f), new ValueTuple<float, float>(1.4f, 0.5f), new ValueTuple<float, float>(-1.1f, -0.7f), new ValueTuple<float, float>(1.1f, -0.7f) })
            {
                float az = whisker.Item1, el = whisker.Item2;
                Realm.OnPart(parts.Head, Fx.Cyl(null, Vector3.zero, 0.45f, 0.05f, 3.6f, barbel, 8, null, false, true),
                    parts.HeadCenter + new Vector3(az, el, 2.6f), Quaternion.Euler(0f, -Mathf.Sign(az) * 14f, 0f) * Quaternion.Euler(90f + el * 8f, 0f, 0f));
            }
            // deep-blue shimmer under the body
            Fx.Light(extras, new Vector3(0f, 6f, 2f), BioCyan, 28f, 2.4f);
        }

        // ---------------- props ----------------

        // 3 torpedo panels (Interact to repair) + life pod (Interact for O2 refill)

        public override string PropContext(int slot, int state)
        {
            // Slots 0 to 2 are the panels, and every slot from 3 up is the life pod.
            if (slot >= 3) return "Breathe (refill O2)";
            return "Repair torpedo panel (" + state + "/3)";
        }

        public override bool PropAvailable(int slot, int state, GauntletNet net, CharacterBody who)
        {
            if (!net) return false;
            // A panel can be used only while the bay flag is 0 and that panel has not reached 3.
            if (slot < 3) return net.i[I_Bay] == 0 && state < 3;
            // The value tested here is what ServerUpdate and OnInteract pass to SetP as the pod
            // cooldown. At 0.05 or below the pod counts as ready, so a cooldown that is nearly
            // over does not block the prompt.
            return who && net.PB(who) <= 0.05f;
        }

        /// <summary>
        /// Interaction radius: 5 for the pod, 3.6 for each panel.
        /// </summary>
        public override float PropRadius(int slot) { return slot >= 3 ? 5f : 3.6f; }

        public override void BuildProp(Transform visual, int slot, int state)
        {
            if (slot == 3)
            {
                // life pod
                Material pod = Fx.Mat(new Color(0.9f, 0.9f, 0.88f), 0.5f);
                Fx.Cyl(visual, Vector3.zero, 2.6f, 2.4f, 3.5f, pod, 16, null, false, true);
                Fx.Egg(visual, new Vector3(0f, 3.5f, 0f), new Vector3(2.4f, 1.6f, 2.4f), pod, null, 8, 16);
                Fx.Cyl(visual, new Vector3(0f, 1.6f, 0f), 2.65f, 2.65f, 0.6f, Fx.Mat(Rust, 0.4f), 16);
                Fx.Disc(visual, new Vector3(0f, 2.4f, -2.55f), 0.8f, Fx.Mat(new Color(0.4f, 0.75f, 0.9f), 0.9f, BioCyan, 0.8f),
                    16, Quaternion.Euler(-90f, 0f, 0f));
                Fx.Text(visual, new Vector3(0f, 6.6f, 0f), "LIFEPOD", Air, 0.9f);
                Fx.Light(visual, new Vector3(0f, 5.5f, 0f), new Color(1f, 0.85f, 0.6f), 16f, 2.5f);
                var pm = Vfx.Smoke(visual, new Vector3(0f, 5f, 0f), new Color(0.9f, 1f, 1f, 0.6f), 6f, new Vector2(0.2f, 0.5f), new Vector2(2f, 3f), 1f, 1f);
                var pmm = pm.main; pmm.gravityModifier = -0.8f;
                return;
            }
            // A panel at state 3 is powered: green screen and ONLINE label, with no spark emitter.
            bool powered = state >= 3;
            Material body = Fx.Mat(new Color(0.55f, 0.57f, 0.6f), 0.5f);
            Fx.Box(visual, new Vector3(0f, 1f, 0f), new Vector3(3.6f, 2f, 1.6f), body);
            Fx.Box(visual, new Vector3(0f, 2.5f, 0.3f), new Vector3(3.2f, 1.6f, 0.6f), body, Quaternion.Euler(-20f, 0f, 0f));
            Fx.Box(visual, new Vector3(0f, 2.55f, 0f), new Vector3(2.6f, 1.1f, 0.1f),
                powered ? Fx.Mat(new Color(0.3f, 1f, 0.5f), 0.6f, new Color(0.3f, 1f, 0.5f), 2f)
                        : Fx.Mat(new Color(0.3f, 0.1f, 0.08f), 0.6f, Danger, 0.8f), Quaternion.Euler(-20f, 0f, 0f));
            // One lamp per repair step, and the first state lamps are lit. For state 2, lamps 0
            // and 1 glow green and lamp 2 stays red.
            for (int k = 0; k < 3; k++)
            {
                bool on = k < state;
                Color c = on ? new Color(0.3f, 1f, 0.5f) : Danger;
                Fx.Ball(visual, new Vector3(-1f + k, 3.6f, 0.4f), 0.25f, Fx.Mat(c, 0.6f, c, on ? 4f : 1.5f), 6, 8);
            }
            // Named Label because UpdateProp looks it up by the path Visual/Label to switch its
            // text later.
            Fx.Text(visual, new Vector3(0f, 5.2f, 0f), powered ? "ONLINE" : "TORPEDO BAY " + state + "/3",
                powered ? new Color(0.4f, 1f, 0.55f) : Rust, 0.8f).name = "Label";
            Fx.Light(visual, new Vector3(0f, 3f, -1.5f), powered ? new Color(0.3f, 1f, 0.5f) : Danger, 10f, 2f);
            if (!powered)
            {
                // sparks from the damaged panel
                var smm = Vfx.Smoke(visual, new Vector3(0.8f, 2.6f, -0.4f), new Color(1f, 0.75f, 0.3f, 1f), 14f, new Vector2(0.08f, 0.2f), new Vector2(0.2f, 0.5f), 0.3f, 4f);
                var sm = smm.main; sm.gravityModifier = 0.8f;
            }
        }

        public override void UpdateProp(Transform prop, int slot, int state, GauntletNet net)
        {
            // Only powered panels change text here. Unfinished panels already show their count
            // from BuildProp.
            if (slot >= 3 || !net || state < 3) return;
            Transform lab = prop.Find("Visual/Label");
            TextMesh tm = lab ? lab.GetComponent<TextMesh>() : null;
            // RELOADING shows from Fire until the rebreak, while the bay flag is 1.
            if (tm) tm.text = net.i[I_Bay] == 1 ? "RELOADING" : "ONLINE";
        }

        // ---------------- player ----------------

        static bool IsLocalPlayer(int netId)
        {
            // Scans all bodies for one whose netId, cast to int, matches and which this instance
            // has authority over. This is how events carrying a player's id show a message only to
            // that player.
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
                if (body && (int)body.netId.Value == netId && body.hasEffectiveAuthority) return true;
            return false;
        }

        /// <summary>
        /// Runs for the local player every physics step. A grabbed player is pinned at the boss's
        /// mouth and then flung, and everyone else gets the underwater buoyancy below.
        /// </summary>
        public override void LocalPlayerFixed(CharacterBody body, GauntletNet net, float dt)
        {
            CharacterMotor motor = body.characterMotor;
            if (!motor) return;
            // Every client holds grabId and grabUntil, but only the body whose netId matches
            // enters this branch. The return skips buoyancy for the whole grab.
            if (grabUntil > 0f && body.netId.Value == grabId)
            {
                CocoaPhaseController c = CocoaPhaseController.Active;
                if (Time.time < grabUntil && c)
                {
                    // Keeps the victim 8.5 units in front of the boss and 1 unit up, zeroing
                    // velocity each step so they cannot drift away.
                    motor.Motor.SetPosition(c.transform.position + c.transform.forward * 8.5f + Vector3.up * 1f, true);
                    motor.velocity = Vector3.zero;
                }
                else
                {
                    // When the hold ends, or the boss is gone, the grab is cleared and the player
                    // is thrown at 22 along the boss's forward (or Vector3.back if there is no
                    // boss) plus 14 upward.
                    grabUntil = 0f;
                    motor.velocity = (c ? c.transform.forward : Vector3.back) * 22f + Vector3.up * 14f;
                }
                return;
            }
            // While airborne, velocity gains 18 × dt upward each step and falls are capped at −8,
            // which slows sinking. At dt = 0.02 that adds 0.36 per step.
            if (!motor.isGrounded) { Vector3 v = motor.velocity; v.y += 18f * dt; if (v.y < -8f) v.y = -8f; motor.velocity = v; }
        }

        // ---------------- HUD ----------------

        public override void UpdateHud(GauntletHud hud, GauntletNet net, CharacterBody me)
        {
            // A player with no stored record is shown a full tank.
            float o2 = me && net.HasP(me) ? net.PA(me) : O2Max;
            // At 0.05 or below the bar reads EMPTY. It turns red under 10 s; the fill is the
            // fraction of O2Max.
            hud.Bar(0, o2 > 0.05f ? "O2  " + Mathf.CeilToInt(o2) + "s" : "O2  EMPTY - DROWNING!", o2 / O2Max, o2 < 10f ? Danger : BioCyan);
            int rp = net.i[I_Repairs];
            // Nine repairs in total: three panels at three steps each, matching the reps >= 9
            // check in OnInteract.
            if (net.i[I_Bay] == 0) hud.Bar(1, "Torpedo bay repairs  " + rp + "/9", rp / 9f, Rust);
            else hud.Bar(1, "Torpedo away! The bay breaks again in " + Mathf.CeilToInt(net.f[F_Rebreak]) + "s", net.f[F_Rebreak] / RebreakAfter, new Color(0.5f, 0.6f, 0.65f));
            string cols = "";
            // Lists the set column flags by name, so flags 0 and 2 read "NE + SW".
            for (int k = 0; k < 4; k++) if (net.i[I_Col + k] != 0) cols += (cols.Length > 0 ? " + " : "") + ColumnNames[k];
            string pod = me && net.PB(me) > 0.05f ? "  ·  Lifepod in " + Mathf.CeilToInt(net.PB(me)) + "s" : "  ·  Lifepod ready";
            hud.Line("Air columns: <color=#D9F7FF>" + (cols.Length > 0 ? cols : "-") + "</color> (switch in " + Mathf.CeilToInt(net.f[F_Switch]) + "s)"
                + pod + "  ·  Torpedoes: " + net.i[I_Torps]);
            // The warning box appears below 12 s, a little before the bar turns red at 10.
            if (me && o2 < 12f) hud.Box("<color=#FF5040><b>LOW OXYGEN!</b></color>  Swim into a glowing AIR column or breathe at the Lifepod.");
        }

        // ---------------- events ----------------

        public override void OnEvent(int kind, Vector3 pos, float a, int b)
        {
            // Arguments by kind: EvRepair gets the slot in a and the new state in b. EvTorpedo
            // gets the flight time in a. EvColumns gets the new column bitmask in b. EvBreathe and
            // EvGrab get a player netId in b, and EvGrab also gets the hold time in a.
            switch (kind)
            {
                case EvRepair:
                    Vfx.Burst(pos + Vector3.up * 2.6f, Rust, Color.white, 30, new Vector2(3f, 9f), new Vector2(0.1f, 0.3f), new Vector2(0.3f, 0.7f));
                    // The announcement fires only when this repair brought the panel to 3.
                    if (b >= 3) GauntletHud.Say("PANEL ONLINE", new Color(0.4f, 1f, 0.55f), 1.4f);
                    break;
                case EvTorpedo:
                    GauntletHud.Say("TORPEDO AWAY!", Rust, 2.5f);
                    // Any torpedo already in flight is replaced, since UpdateSet drives just one.
                    if (torpedo) UnityEngine.Object.Destroy(torpedo);
                    torpedo = new GameObject("Torpedo");
                    Fx.Cyl(torpedo.transform, new Vector3(0f, 0f, -2.2f), 0.7f, 0.7f, 4.4f, Fx.Mat(new Color(0.75f, 0.75f, 0.72f), 0.6f), 12, Quaternion.Euler(90f, 0f, 0f), false, true);
                    Fx.Egg(torpedo.transform, new Vector3(0f, 0f, 2.2f), new Vector3(0.7f, 0.7f, 1f), Fx.Mat(Rust, 0.5f, Rust, 1f), null, 8, 12);
                    Fx.Light(torpedo.transform, new Vector3(0f, 0f, -2.6f), Rust, 14f, 3f);
                    Vfx.Smoke(torpedo.transform, new Vector3(0f, 0f, -2.6f), new Color(0.9f, 1f, 1f, 0.7f), 60f, new Vector2(0.2f, 0.5f), new Vector2(0.6f, 1f), 0.3f, 0.5f);
                    Fx.NoShadows(torpedo);
                    torpedo.transform.position = pos;
                    // A backup timed destroy at flight + 2 s; normally UpdateSet removes the
                    // torpedo at p = 1.
                    UnityEngine.Object.Destroy(torpedo, a + 2f);
                    // UpdateSet reads these three fields to fly the torpedo from the tube toward
                    // the boss.
                    torpFrom = pos; torpStart = Time.time; torpFlight = a;
                    Fx.Boom(pos, 4f, Air);
                    break;
                case EvTorpedoHit:
                    if (torpedo) UnityEngine.Object.Destroy(torpedo);
                    Fx.Boom(pos, 12f, Rust);
                    CosmicFx.Shockwave(pos, BioCyan, 40f, 0.9f);
                    Vfx.Burst(pos, Air, BioCyan, 160, new Vector2(8f, 26f), new Vector2(0.3f, 0.9f), new Vector2(0.8f, 1.6f));
                    break;
                case EvBayBroken:
                    GauntletHud.Say("The torpedo bay is damaged again - repair it!", Rust, 2.5f);
                    for (int d = 0; d < 3; d++) Vfx.Burst(PanelPos(d) + Vector3.up * 2.5f, Rust, Danger, 40, new Vector2(4f, 10f), new Vector2(0.1f, 0.3f), new Vector2(0.4f, 0.9f));
                    break;
                case EvColumns:
                    GauntletHud.Say("The air currents shift...", Air, 2f);
                    // Bit k of b marks column k as newly active. A mask of 0b0101 bursts at
                    // columns 0 and 2.
                    for (int k = 0; k < 4; k++) if ((b & (1 << k)) != 0)
                        Vfx.Burst(ColumnPos(k) + Vector3.up * 2f, Air, BioCyan, 50, new Vector2(4f, 12f), new Vector2(0.3f, 0.8f), new Vector2(0.6f, 1.2f));
                    break;
                case EvBreathe:
                    // Only the player who breathed sees the message, but everyone sees the burst.
                    if (IsLocalPlayer(b)) GauntletHud.Say("O2 REFILLED", BioCyan, 1.2f);
                    Vfx.Burst(pos, Air, BioCyan, 30, new Vector2(2f, 6f), new Vector2(0.2f, 0.6f), new Vector2(0.6f, 1.2f));
                    break;
                case EvGrab:
                    // Stored on every client; LocalPlayerFixed compares it with its own body's
                    // netId.
                    grabId = (uint)b;
                    grabUntil = Time.time + a;
                    if (IsLocalPlayer(b)) GauntletHud.Say("GRABBED!", Danger, 1.5f);
                    Vfx.Burst(pos + Vector3.up * 2f, Danger, Air, 60, new Vector2(4f, 12f), new Vector2(0.3f, 0.8f), new Vector2(0.5f, 1f));
                    break;
            }
        }

        // ---------------- server ----------------

        public override void ServerStart(RealmContext ctx)
        {
            // Resets all server state for a fresh run. If Setup cannot run yet because Net is
            // missing, ServerUpdate retries it.
            started = false; torpedoHitAt = -1f; rebreakAt = -1f; o2Tick = 0f;
            podReady.Clear();
            for (int i = 0; i < 3; i++) nextRepair[i] = 0f;
            Setup(ctx);
        }

        void Setup(RealmContext ctx)
        {
            // The started guard ensures the props spawn and the columns are chosen only once per
            // run.
            if (started || !ctx.Net) return;
            started = true;
            for (int i = 0; i < 3; i++) ctx.SpawnProp(i, PanelPos(i), 0);
            // The pod's yaw follows the horizontal direction from Center toward the pod.
            ctx.SpawnProp(3, PodPos, 0, Quaternion.LookRotation(FlatV(PodPos - Center)).eulerAngles.y);
            // The bay starts broken with zero repairs, so panels can be used at once.
            ctx.Net.i[I_Bay] = 0; ctx.Net.i[I_Repairs] = 0;
            // first = true suppresses the EvColumns event, so the opening pick is not announced as
            // a shift.
            SwitchColumns(ctx, true);
        }

        void SwitchColumns(RealmContext ctx, bool first)
        {
            GauntletNet net = ctx.Net;
            // Rebuilds the current pair as a bitmask from the four flags so the new pick can be
            // compared against it.
            int cur = 0; for (int i = 0; i < 4; i++) if (net.i[I_Col + i] != 0) cur |= 1 << i;
            int next;
            do
            {
                // b is a + 1 to a + 3, wrapped mod 4, so it never equals a and exactly two columns
                // are chosen. For example, a = 3 and Next(3) = 1 give b = 1 and mask 0b1010. The
                // loop redraws until the pair differs from the current one.
                int a = ctx.Rng.Next(4), b = (a + 1 + ctx.Rng.Next(3)) % 4;
                next = (1 << a) | (1 << b);
            } while (next == cur);
            for (int i = 0; i < 4; i++) net.i[I_Col + i] = (next & (1 << i)) != 0 ? 1 : 0;
            // Resets both the absolute switch time and the countdown shown on the HUD.
            colSwitchAt = ctx.Time + SwitchEvery;
            net.f[F_Switch] = SwitchEvery;
            net.Dirty();
            if (!first) ctx.Event(EvColumns, Center, 0f, next);
        }

        bool InActiveColumn(GauntletNet net, Vector3 foot)
        {
            for (int i = 0; i < 4; i++)
                if (net.i[I_Col + i] != 0 && FlatV(foot - ColumnPos(i)).magnitude < ColumnR && foot.y < Center.y + 45f) return true;
            return false;
        }

        public override void ServerUpdate(RealmContext ctx, float dt)
        {
            GauntletNet net = ctx.Net;
            if (!net) return;
            // Setup is retried until Net exists, and the rest of that tick is skipped.
            if (!started) { Setup(ctx); return; }

            if (ctx.Time >= colSwitchAt) SwitchColumns(ctx, false);
            float sw = Mathf.Max(0f, colSwitchAt - ctx.Time);
            // The shown countdown is pushed only when it drifts more than 0.5 s, so Dirty is not
            // called every tick; the HUD rounds up anyway.
            if (Mathf.Abs(sw - net.f[F_Switch]) > 0.5f) { net.f[F_Switch] = sw; net.Dirty(); }

            // torpedo impact
            if (torpedoHitAt > 0f && ctx.Time >= torpedoHitAt)
            {
                // Cleared first so the impact applies once. The hit lands TorpedoFlight after
                // Fire, at the boss's core, or at BossFoot without a body.
                torpedoHitAt = -1f;
                ctx.Event(EvTorpedoHit, ctx.Boss ? ctx.Boss.corePosition : ctx.BossFoot);
                ctx.Damage(0.15f, "<color=#FF8026><size=115%>DIRECT HIT!</size></color> <style=cIsDamage>The torpedo slams into Leviathan Cocoa.</style>");
                ctx.Stun(4f, CocoaAnimator.Pose.Dazed);
                ctx.Expose(6f, 3f);
            }
            if (rebreakAt > 0f)
            {
                // The rebreak countdown is synced with a 0.25 s threshold, the same throttling as
                // the column timer.
                float rb = Mathf.Max(0f, rebreakAt - ctx.Time);
                if (Mathf.Abs(rb - net.f[F_Rebreak]) > 0.25f) { net.f[F_Rebreak] = rb; net.Dirty(); }
                if (rb <= 0f)
                {
                    rebreakAt = -1f;
                    // When the countdown ends, every panel returns to state 0, and the bay flag
                    // and repair total reset, which reopens repairs in PropAvailable and
                    // OnInteract.
                    for (int i = 0; i < 3; i++) ctx.SetPropState(i, 0);
                    net.i[I_Bay] = 0; net.i[I_Repairs] = 0; net.Dirty();
                    ctx.Event(EvBayBroken, PanelPos(1));
                    ctx.Say("<color=#FF8026>The wreck groans - the torpedo bay panels short out again.</color> <style=cIsUtility>Repair them for another shot!</style>");
                }
            }

            // O2
            o2Tick += dt;
            // Oxygen is applied in batches of at least 0.2 s. eff is the real elapsed time, so the
            // rates below stay per second whatever the frame rate.
            if (o2Tick >= 0.2f)
            {
                float eff = o2Tick;
                o2Tick = 0f;
                foreach (CharacterBody who in ctx.Players())
                {
                    float o2 = net.HasP(who) ? net.PA(who) : O2Max;
                    Vector3 foot = who.footPosition;
                    // Inside an active column the rate is +8 per second, elsewhere −1. A trap adds
                    // −5, so standing in a trap outside a column drains 6 per second, emptying a
                    // full 45 in 7.5 s, while in a column a trap still nets +3.
                    float delta = InActiveColumn(net, foot) ? 8f : -1f;
                    if (RealmZones.Inside(foot, TagTrap)) delta -= 5f;  // bubble trap drains oxygen
                    o2 = Mathf.Clamp(o2 + delta * eff, 0f, O2Max);
                    // At empty the player takes 6 per second of hits, scaled by eff, on every
                    // batch until they find air.
                    if (o2 <= 0f) ctx.HitPlayer(who, 6f * eff);
                    // The remaining pod cooldown is derived from podReady each batch, and is 0 for
                    // a player who has never used it.
                    float pr; float pod = podReady.TryGetValue(who, out pr) ? Mathf.Max(0f, pr - ctx.Time) : 0f;
                    net.SetP(who, o2, pod);
                }
                // One Dirty call covers all players in the batch.
                net.Dirty();
            }
        }

        // Interact: slots 0-2 torpedo panels (deliberate work); slot 3 lifepod (breathe, 8 s reuse)
        public override void OnInteract(RealmContext ctx, RealmProp prop, CharacterBody who)
        {
            GauntletNet net = ctx.Net;
            // Interactions before Setup has run are ignored.
            if (!net || !started || !who) return;
            int slot = prop.slot;
            if (slot == 3)
            {
                float ready;
                // Use inside the cooldown is refused. Otherwise the pod sets a new ready time and
                // refills to O2Max at once, without waiting for the next 0.2 s batch.
                if (podReady.TryGetValue(who, out ready) && ctx.Time < ready) return;
                podReady[who] = ctx.Time + PodCooldown;
                net.SetP(who, O2Max, PodCooldown, true);
                // The netId goes out as an int so clients can match it with IsLocalPlayer.
                ctx.Event(EvBreathe, who.corePosition, 0f, (int)who.netId.Value);
                return;
            }
            // A panel repair counts only for slots 0 to 2, only while the bay flag is 0, only
            // below state 3, and only 0.9 s after that panel's last repair. Three counted presses
            // on one panel therefore take at least 1.8 s.
            if (slot < 0 || slot > 2 || net.i[I_Bay] != 0 || prop.state >= 3 || ctx.Time < nextRepair[slot]) return;
            nextRepair[slot] = ctx.Time + 0.9f;
            int st = prop.state + 1;
            ctx.SetPropState(slot, st);
            // The total is recounted from all three props, each capped at 3, instead of
            // incremented, so it always matches the prop states. A missing prop counts as 0.
            int reps = 0; for (int i = 0; i < 3; i++) { RealmProp rp = ctx.Prop(i); reps += rp ? Mathf.Min(3, rp.state) : 0; }
            net.i[I_Repairs] = reps; net.Dirty();
            // The slot travels in the float argument and the new state in the int, as the EvRepair
            // case expects.
            ctx.Event(EvRepair, PanelPos(slot), slot, st);
            // Nine means every panel is at 3, and whoever made the last repair is credited.
            if (reps >= 9) Fire(ctx, who);
        }

        void Fire(RealmContext ctx, CharacterBody who)
        {
            GauntletNet net = ctx.Net;
            // Setting the bay flag to 1 blocks further repairs until the rebreak in ServerUpdate
            // resets it.
            net.i[I_Bay] = 1;
            net.i[I_Torps]++;
            net.f[F_Rebreak] = RebreakAfter;
            net.Dirty();
            // The impact is scheduled 1.4 s ahead, matching the flight time sent to clients, and
            // the rebreak 20 s ahead.
            torpedoHitAt = ctx.Time + TorpedoFlight;
            rebreakAt = ctx.Time + RebreakAfter;
            ctx.Event(EvTorpedo, TubePos, TorpedoFlight);
            ctx.Say("<color=#FF8026><size=120%>TORPEDO AWAY!</size></color> <style=cIsUtility>" + (who ? who.GetUserName() : "Someone") + " brings the bay back online.</style>");
        }

        /// <summary>
        /// Clears server timers and the pod table so a later ServerStart begins clean.
        /// </summary>
        public override void ServerEnd(RealmContext ctx) { started = false; podReady.Clear(); torpedoHitAt = -1f; rebreakAt = -1f; }

        // test harness: breathe at the lifepod, repair all 3 panels, fire the torpedo (cooldown waived)
        public override void AutoTest(RealmContext ctx, CharacterBody player, float t)
        {
            // Each call moves through phases by time t. For the first 5 s it uses the pod; the
            // cooldown blocks repeats. Between 8 and 11 s it forces a column switch, then it
            // repairs panels until the torpedo fires, then it shortens the rebreak.
            GauntletNet net = ctx.Net;
            if (!net || !started) return;
            if (t < 5f)
            {
                RealmProp pod = ctx.Prop(3);
                if (pod) OnInteract(ctx, pod, player);
                return;
            }
            // Setting the switch time to now makes the next ServerUpdate reshuffle the columns.
            if (t > 8f && t < 11f) colSwitchAt = ctx.Time;   // exercise the column shuffle
            if (net.i[I_Bay] != 0)
            {
                // Once the torpedo has hit, the rebreak is pulled to at most 1 s away.
                if (torpedoHitAt < 0f) rebreakAt = Mathf.Min(rebreakAt, ctx.Time + 1f);  // exercise the rebreak path
                return;
            }
            for (int i = 0; i < 3; i++)
            {
                RealmProp p = ctx.Prop(i);
                // Zeroing nextRepair skips the 0.9 s spacing, so each call adds one repair to each
                // unfinished panel.
                if (p && p.state < 3) { nextRepair[i] = 0f; OnInteract(ctx, p, player); }
            }
        }

        // ---------------- attacks ----------------

        public override int AttackCount { get { return 4; } }
        public override int SignatureKind { get { return 0; } }
        /// <summary>
        /// AttackCount 4 matches the four cases in MakeAttack.
        /// </summary>
        public override float AttackInterval { get { return 3.4f; } }

        public override int PickAttack(RealmContext ctx, CharacterBody target, float dist)
        {
            float r = UnityEngine.Random.value;
            // Beyond 30 units the odds are 55% charge, 30% bubble trap and 15% pulse. Closer in
            // they are 40% grab, 35% pulse, 15% trap and 10% charge.
            if (dist > 30f) return r < 0.55f ? 0 : r < 0.85f ? 3 : 2;
            return r < 0.4f ? 1 : r < 0.75f ? 2 : r < 0.9f ? 3 : 0;
        }

        public override AttackScript MakeAttack(int kind)
        {
            // Kind 3, and any other unmatched value, builds a BubbleTrap.
            switch (kind) { case 0: return new LeviathanCharge(); case 1: return new GrabAndShake(); case 2: return new BioPulse(); default: return new BubbleTrap(); }
        }

        // sprint straight through the arena on a torpedo line
        class LeviathanCharge : AttackScript
        {
            public override float Duration { get { return 2.4f; } }
            Vector3 from, to;
            const float DashAt = 1.3f, DashTime = 0.5f;
            public override void Enter()
            {
                from = B;
                // The dash direction is flat. If the two points are under 1 unit apart
                // horizontally it falls back to Fwd, since normalizing a near-zero vector gives no
                // usable direction.
                Vector3 d = Flat(A - from);
                if (d.sqrMagnitude < 1f) d = Fwd;
                // The dash runs 35 past the target distance, clamped to 50 to 110. A target 20
                // away gives 55; one 80 away would give 115, so the dash is clamped to 110.
                to = OnPlatform(from + d.normalized * Mathf.Clamp(d.magnitude + 35f, 50f, 110f), 8f);
                Lanes.Add(new Lane { From = from, To = to, Width = 7f, Coef = 4f, At = 1.55f, Shown = 0.1f, Color = BioCyan });
                Pose(CocoaAnimator.Pose.Bark, DashAt, 0.25f); Bark(1.3f, 0.55f, true);
                Sound("Play_beetle_queen_attack1");
                CosmicFx.Shockwave(Head(), BioCyan, 14f, 0.6f);
            }
            public override void Fixed(float t)
            {
                // The boss turns freely during the windup, and the turn rate drops to 0 once the
                // dash begins.
                Face(to, t < DashAt ? 360f : 0f);
                if (t < DashAt) { Stop(); return; }
                // k runs from 0 to 1 over the 0.5 s dash.
                float k = Mathf.Clamp01((t - DashAt) / DashTime);
                // Teleport runs while k is below 1, plus once more on the Passed check at the
                // dash's end so the boss lands on `to`; after that it stops.
                if (k < 1f || Passed(DashAt + DashTime)) Teleport(Vector3.Lerp(from, to, k)); else Stop();
                if (k < 1f) Vfx.Burst(Vector3.Lerp(from, to, k) + Vector3.up * 4f, Air, BioCyan, 8, new Vector2(2, 6), new Vector2(0.3f, 0.8f), new Vector2(0.6f, 1.2f));
            }
        }

        // Cocoa darts in and bites the nearest diver, holding them in his jaws
        class GrabAndShake : AttackScript
        {
            public override float Duration { get { return 3.65f; } }
            const float LungeAt = 0.95f, LungeTime = 0.3f, BiteAt = 1.25f, Hold = 2f, Reach = 6f;
            Vector3 from, spot, land, dir;
            public override void Enter()
            {
                // spot is the bite centre near the target. land is 7.5 units back from spot along
                // the approach, so the lunge ends short of the target with the jaws over spot.
                spot = OnPlatform(Ground(A), 6f);
                from = B;
                dir = Flat(spot - from);
                dir = dir.sqrMagnitude > 1f ? dir.normalized : Fwd;
                land = OnPlatform(spot - dir * 7.5f, 6f);
                // A visible strike at BiteAt with radius Reach marks the bite; its impact only
                // adds particles, and the damage is done below.
                Strikes.Add(new Strike { At = BiteAt, Pos = spot, Radius = Reach, Color = Danger, Shown = 0f, OnImpact = p =>
                {
                    Vfx.Burst(p + Vector3.up * 2f, Air, BioCyan, 40, new Vector2(4, 10), new Vector2(0.3f, 0.8f), new Vector2(0.5f, 1f));
                } });
                Pose(CocoaAnimator.Pose.GrabCharge, LungeAt, 0.5f);
                Bark(0.8f, 0.7f, false);
            }
            public override void Fixed(float t)
            {
                // Until the lunge, the boss stands still and turns toward the bite spot.
                if (t < LungeAt) { Stop(); Face(spot, 400f); return; }
                    float k = Mathf.Clamp01((t - LungeAt) / LungeTime);
                // The lunge covers from to land in 0.3 s, and one more Teleport on the Passed
                // check at BiteAt places the boss on land.
                if (k < 1f || Passed(BiteAt)) Teleport(Vector3.Lerp(from, land, k)); else Stop();
                if (Passed(LungeAt)) Pose(CocoaAnimator.Pose.Bite, 0.5f, 0.8f);
                if (Passed(BiteAt))
                {
                    Sound("Play_merc_m2_uppercut");
                    Pose(CocoaAnimator.Pose.Hold, Hold, 0.5f);
                    if (Server)
                    {
                        // Server only. Players within Reach of spot, counting their radius, and
                        // within 9 vertically are caught. The nearest one for which
                        // CocoaCosmos.IsPlayer is true becomes the victim, and every other caught
                        // body is hit with knockback along dir.
                        CharacterBody victim = null; float best = float.MaxValue;
                        var inBite = new List<CharacterBody>();
                        foreach (CharacterBody hit in Players())
                        {
                            Vector3 d = Flat(hit.footPosition - spot);
                            float v = d.magnitude - hit.radius;
                            if (v <= Reach && Mathf.Abs(hit.footPosition.y - spot.y) <= 9f)
                            {
                                inBite.Add(hit);
                                if (CocoaCosmos.IsPlayer(hit) && d.sqrMagnitude < best) { best = d.sqrMagnitude; victim = hit; }
                            }
                        }
                        // chomp hits everyone caught in the jaws; the hold is reserved for the victim
                        foreach (CharacterBody hit in inBite) if (hit != victim) HitBody(hit, 2.5f, dir * 1200f);
                        // The victim takes the percentage hit and an EvGrab with Hold = 2 s, which
                        // makes LocalPlayerFixed on their client pin them in front of the boss.
                        if (victim)
                        {
                            PctHit(victim, 25f);
                            GauntletNet net = GauntletNet.Instance;
                            if (net) net.Event(EvGrab, victim.corePosition, Hold, (int)victim.netId.Value);
                        }
                    }
                }
                // The shake swings the facing ±28 degrees around dir at 14 radians per second. It
                // stops 0.4 s before the attack ends, so the boss settles.
                if (t > BiteAt && t < Duration - 0.4f)
                    Face(Foot + Quaternion.Euler(0f, Mathf.Sin((t - BiteAt) * 14f) * 28f, 0f) * dir * 10f, 900f);
            }
        }

        // Bio pulse: two glowing ring waves roll out from Cocoa
        class BioPulse : AttackScript
        {
            public override float Duration { get { return 3.1f; } }
            static readonly Color Violet = new Color(0.6f, 0.4f, 1f);
            public override void Enter()
            {
                Pose(CocoaAnimator.Pose.AuraFarm, 1.1f, 0.5f);
                Vfx.Converge(Head(), BioCyan, Color.white, 14f, 1f);
                // The two waves start at 1.0 s and 1.8 s; the Passed checks in Fixed fire the
                // flashes and barks at the same moments.
                Waves.Add(new RingWave { At = 1f, Center = B, Speed = 32f, MaxRadius = 110f, Height = 2.4f, Coef = 2.4f, Color = BioCyan });
                Waves.Add(new RingWave { At = 1.8f, Center = B, Speed = 32f, MaxRadius = 110f, Height = 2.4f, Coef = 2.4f, Color = Violet });
            }
            public override void Fixed(float t)
            {
                Stop();
                if (Passed(1f))
                {
                    Vfx.Flash(Head(), BioCyan, 160f, 14f, 0.7f);
                    CosmicFx.Shockwave(Pos, BioCyan, 30f, 0.6f);
                    Pose(CocoaAnimator.Pose.Bark, 1.2f, 0.5f);
                    Bark(1f, 1.1f, false);
                }
                if (Passed(1.8f))
                {
                    Vfx.Flash(Head(), Violet, 120f, 10f, 0.5f);
                    Bark(0.8f, 1.2f, false);
                }
            }
        }

        // Bubble traps: sticky bubble fields; stepping in drains O2
        class BubbleTrap : AttackScript
        {
            public override float Duration { get { return 2.4f; } }
            const float ShootAt = 1.25f;
            public override void Enter()
            {
                Pose(CocoaAnimator.Pose.Cough, ShootAt + 0.35f, 0.75f);
                // With no Points a single trap is aimed at A; otherwise there is one per point.
                int n = Mathf.Max(1, Points.Length);
                for (int i = 0; i < n; i++)
                {
                    // Each point is led by 0.6 of its velocity, when one exists, so the trap lands
                    // where the target is heading.
                    Vector3 t = Points.Length == 0 ? A : Points[i] + (i < Velocities.Length ? Velocities[i] * 0.6f : Vector3.zero);
                    // Strikes land 0.08 s apart. Each impact registers a TrapR zone tagged
                    // TagTrap, which the O2 loop in ServerUpdate turns into an extra 5 per second
                    // of drain.
                    Strikes.Add(new Strike { At = ShootAt + i * 0.08f, Pos = OnPlatform(Ground(t), TrapR), Radius = TrapR, Coef = 1.4f, Color = TrapColor, Shown = 0.1f,
                        OnImpact = p => { RealmZones.Add(p, TrapR, 9f, TrapColor, 0f, true, TagTrap, () => TrapVisual(p)); } });
                }
            }
            public override void Fixed(float t) { Stop(); Face(A, 200f); }
            /// <summary>
            /// Builds the trap's visual: a glowing disc and rim at TrapR, rising bubbles, a light
            /// and a one-off burst at p. The caller passes it to RealmZones.Add.
            /// </summary>
            static GameObject TrapVisual(Vector3 p)
            {
                GameObject v = new GameObject("BubbleTrap");
                Fx.Disc(v.transform, Vector3.up * 0.12f, TrapR, Fx.Glow(new Color(TrapColor.r, TrapColor.g, TrapColor.b, 0.25f)), 32);
                Fx.FlatRing(v.transform, Vector3.up * 0.14f, TrapR, 0.4f, Fx.Glow(new Color(TrapColor.r, TrapColor.g, TrapColor.b, 0.8f)), 40);
                var m = Vfx.Smoke(v.transform, Vector3.up * 1f, new Color(0.8f, 0.7f, 1f, 0.7f), 40f, new Vector2(0.4f, 1.1f), new Vector2(1.5f, 2.5f), TrapR * 0.7f, 1f);
                var mm = m.main; mm.gravityModifier = -0.9f;
                Fx.Light(v.transform, Vector3.up * 2f, TrapColor, 17.5f, 1.8f);
                Fx.NoShadows(v);
                Vfx.Burst(p + Vector3.up, TrapColor, Air, 60, new Vector2(4f, 12f), new Vector2(0.4f, 1f), new Vector2(0.6f, 1.2f));
                return v;
            }
        }
    }
}
