/*
 * Builds and runs a block-world boss realm with three parts. The set and sky builders lay out the
 * arena once. UpdateSet, UpdateHud, OnEvent and the prop hooks redraw the scene on every machine
 * from the synced GauntletNet fields. The server methods own the day/night timer, the four Diamond
 * Ore slots and the mining tally, and they report changes through net.Dirty() and ctx.Event. Every
 * visual a remote machine shows comes from net.step, net.f, net.i or an event kind, never from the
 * server-only fields. PickAttack, Prepare and MakeAttack pick one of four AttackScript classes,
 * and their timed Strikes and Lanes carry the damage.
 */
using System;
using System.Collections.Generic;
using CocoaBoss.States;
using HG;
using RoR2;
using UnityEngine;
using UnityEngine.UI;

namespace CocoaBoss
{
    // ================================================================= R09
    // Blockcraft = Minecraft. Blockoa's world is made of blocks: grass hills on the rim,
    // oak trees, ore outcrops, a ring of torches, a crafting table and a furnace. Diamond
    // Ore pops into up to 4 spots around the arena: three hits mine a diamond, and three
    // diamonds craft an Enchanted Diamond Sword that slams down on him. After a 50-second
    // first day, nights of 25 seconds alternate with days of 45 - the world goes
    // night-blue and zombies, skeletons and creepers spawn. Blockoa's own kit is TNT
    // tosses with a 2.5s fuse, a creeper summon, an anvil drop and an arrow volley.
    public class R09_Mine : Realm
    {
        // ------------------------------------------------------------- palette
        static readonly Color Grass = new Color(0.40f, 0.75f, 0.30f), Diamond = new Color(0.35f, 0.95f, 0.95f);
        static readonly Color TntRed = new Color(0.90f, 0.20f, 0.12f), CreeperGreen = new Color(0.35f, 0.78f, 0.30f);
        static readonly Color NightBlue = new Color(0.55f, 0.62f, 1.00f), Torch = new Color(1f, 0.7f, 0.3f);
        public override string Title => "Blockcraft";
        public override string Inspiration => "Minecraft";
        public override string BossName => "Blockoa";
        public override string Intro => "Diamond Ore appears around the world - press Interact 3 times to mine it. Three diamonds craft an Enchanted Diamond Sword (a huge hit). Survive the nights!";
        public override Color Theme => Grass;
        public override RealmPalette Palette => RealmPalette.Make(
            new Color(0.42f, 0.62f, 1.00f), new Color(0.74f, 0.86f, 1.00f), // bright blue sky
            new Color(0.50f, 0.68f, 0.45f), new Color(1f, 1f, 0.97f), 1.1f, // light grass-green fog
            sunTint: new Color(1f, 0.98f, 0.90f));
        /// <summary>
        /// Index into net.f. ServerUpdate rewrites it with the seconds left until cycleAt, and
        /// UpdateHud rounds it up for display.
        /// </summary>
        const int F_Clock = 0;              // seconds until the current cycle flips
        /// <summary>
        /// Indices into the synced net.i array. I_Diamonds counts toward the next sword and goes
        /// back to zero at three, I_Swords and I_Mined only grow, and I_Ores mirrors how many ore
        /// slots currently hold a prop.
        /// </summary>
        const int I_Diamonds = 0, I_Swords = 1, I_Ores = 2, I_Mined = 3;
        /// <summary>
        /// Values written to net.step. UpdateSet, UpdateHud, PickAttack and Prepare read them on
        /// every machine to tell day from night.
        /// </summary>
        const int StepDay = 0, StepNight = 1;
        /// <summary>
        /// Event kinds that the server passes to ctx.Event and that OnEvent switches on. Kind 0 is
        /// not used, so an unmatched kind falls through OnEvent with no effect.
        /// </summary>
        const int EvOre = 1, EvCrack = 2, EvDiamond = 3, EvCraft = 4, EvNight = 5, EvDawn = 6, EvMob = 7;
        /// <summary>
        /// FirstNight is the length of the opening day: ServerStart sets cycleAt to ctx.Time + 50.
        /// Each later day lasts DayLength and each night lasts NightLength.
        /// </summary>
        const float OreEvery = 26f, DayLength = 45f, NightLength = 25f, FirstNight = 50f, CreeperEvery = 7f;
        /// <summary>
        /// Ore slots are 0..3. PropAvailable, OnInteract, SpawnOres and CountOres all bound their
        /// slot loops by this constant.
        /// </summary>
        const int OreSlots = 4;

        // ------------------------------------------------------------- materials

        // Every block texture is a 16x16 pixel mosaic from Fx.Pixels, cached by key.
        static Material Px(string key, Color a, Color b, int seed, float emit = 0f, Color? tint = null)
            => Fx.Tex("R09_" + key, Fx.Pixels(a, b, 16, seed, 1f), tint ?? Color.white, 0.12f, emit);

        /// <summary>
        /// Each material getter calls Px again on every access, so lookups go through the keyed
        /// cache. The distinct seeds 91..98 give each block kind its own mosaic.
        /// </summary>
        static Material GrassMat => Px("Grass", new Color(0.33f, 0.66f, 0.24f), new Color(0.47f, 0.8f, 0.33f), 91);
        static Material DirtMat => Px("Dirt", new Color(0.45f, 0.31f, 0.20f), new Color(0.58f, 0.42f, 0.28f), 92);
        static Material StoneMat => Px("Stone", new Color(0.45f, 0.45f, 0.47f), new Color(0.60f, 0.60f, 0.62f), 93);
        static Material CobbleMat => Px("Cobble", new Color(0.32f, 0.32f, 0.34f), new Color(0.62f, 0.62f, 0.60f), 94);
        static Material LogMat => Px("Log", new Color(0.36f, 0.26f, 0.15f), new Color(0.48f, 0.36f, 0.22f), 95);
        static Material LeafMat => Px("Leaf", new Color(0.18f, 0.48f, 0.15f), new Color(0.30f, 0.62f, 0.22f), 96);
        static Material PlankMat => Px("Plank", new Color(0.62f, 0.47f, 0.28f), new Color(0.74f, 0.58f, 0.36f), 97);
        /// <summary>
        /// DiamondMat is the only block material with emission (0.6) and a tint. It is shared by
        /// the helmet, the ore props and the sword.
        /// </summary>
        static Material DiamondMat => Px("Diamond", new Color(0.30f, 0.85f, 0.88f), new Color(0.65f, 1f, 1f), 98, 0.6f, new Color(0.75f, 1f, 1f));

        // --------------------------------------------------------------- world

        static readonly List<Light> torches = new List<Light>();

        /// <summary>Multiplies every UV coordinate by k, so a texture tiles k times.</summary>
        static Vector2[] ScaleUVs(Vector2[] uv, float k)
        {
            // Scales the array in place and returns the same array. Unity's Mesh.uv getter hands
            // back a copy, so the caller has to assign the result back to the mesh.
            for (int i = 0; i < uv.Length; i++) uv[i] *= k;
            return uv;
        }

        // An invisible box collider on the world layer, so terrain blocks the player.
        static void Solid(Transform parent, Vector3 center, Vector3 size)
        {
            // The world layer comes from RoR2's LayerIndex, so characters collide with these
            // boxes. The boxes have no renderer, and the visible blocks are separate merged
            // meshes.
            var g = new GameObject("Solid") { layer = LayerIndex.world.intVal };
            g.transform.SetParent(parent, false);
            g.transform.position = center;
            g.AddComponent<BoxCollider>().size = size;
        }

        /// <summary>
        /// Builds the ground, the rim hills, trees, ore outcrops, torches, the crafting table and
        /// furnace, and the night overlay. Positions come from the seeded rng, so the same seed
        /// rebuilds the same layout.
        /// </summary>
        public override void BuildSet(Transform root, System.Random rng)
        {
            // torches and nightK are static, so a rebuild first clears the previous build's light
            // list and resets the fade to full day.
            torches.Clear();
            nightK = 0f;
            // The ground disc is cut 0.4 inside Realm.R and raised 0.05 above the plane.
            var ground = Fx.Disc(root, Vector3.up * 0.05f, Realm.R - 0.4f, GrassMat, 72);
            var gm = ground.GetComponent<MeshFilter>().sharedMesh;
            // Tiling the disc UVs 60 times makes each 16x16 mosaic cover a small patch, so the
            // field reads as many small blocks instead of one stretched texture.
            gm.uv = ScaleUVs(gm.uv, 60f); // bake the field to small block tiles
            // ------------------------------------------------ terrain: low grass hills, 1..4 blocks
            var terrain = new MeshBuilder();
            // One parent object gathers every hill collider, keeping the hierarchy to one child
            // per set of colliders.
            var hills = new GameObject("HillColliders").transform;
            hills.SetParent(root, false);
            // Random Perlin offsets of 0..50 on each axis shift the hill pattern per seed.
            float ox = (float)rng.NextDouble() * 50f, oz = (float)rng.NextDouble() * 50f;
            // A 60x60 grid of 4 m cells whose centres run from -118 to +118 on each axis. Only
            // cells whose centre lies in the ring from 103 to 118.5 get a column.
            for (int bx = -30; bx < 30; bx++)
                for (int bz = -30; bz < 30; bz++)
                {
                    float x = bx * 4f + 2f, z = bz * 4f + 2f, r = Mathf.Sqrt(x * x + z * z);
                    // hills only on the raised outer rim
                    if (r < 103f || r > 118.5f) continue;
                    // Perlin noise times 3.2, floored, gives 0..3, and cells past radius 112 get
                    // one more block. For example, noise 0.5 gives floor(1.6) = 1, so h = 2, or 3
                    // on the outer band.
                    int h = 1 + Mathf.FloorToInt(Mathf.PerlinNoise(x * 0.035f + ox, z * 0.035f + oz) * 3.2f)
                        + (r > 112f ? 1 : 0);
                    // The clamp caps the outer band, where 1 + 3 + 1 could reach 5. It also guards
                    // against Perlin noise straying slightly outside 0..1.
                    h = Mathf.Clamp(h, 1, 4);
                    // Blocks are 4 m cubes centred at 2, 6, 10 and so on, so a column of h blocks
                    // tops out at h*4. Only the top block gets the grass texture.
                    for (int y = 0; y < h; y++)
                        terrain.Box(new Vector3(x, 2f + y * 4f, z), Vector3.one * 4f, Quaternion.identity,
                            y == h - 1 ? GrassMat : DirtMat);
                    // A single collider per column, centred at half the column height and as tall
                    // as all its blocks, offset by Center into world space.
                    Solid(hills, Center + new Vector3(x, h * 2f, z), new Vector3(4f, h * 4f, 4f));
                }
            // All hill blocks are merged into one spawned mesh, while collision stays on the
            // separate boxes.
            terrain.Spawn("Hills", root);
            // ------------------------------------------------ trees
            for (int i = 0; i < 9; i++)
            {
                // Nine trees at angles 10, 50, ... 330 degrees plus up to 8 degrees of jitter, at
                // radius 88..96, inside the hill ring.
                Vector3 at = Realm.Polar(10f + i * 40f + (float)rng.NextDouble() * 8f, 88f + (float)rng.NextDouble() * 8f, 0f);
                var tree = new MeshBuilder();
                // Trunk height is 3 or 4 logs of 2 m, so the canopy starts 6 or 8 m up.
                int trunk = 3 + rng.Next(2);
                for (int y = 0; y < trunk; y++)
                    tree.Box(new Vector3(0f, 1f + y * 2f, 0f), Vector3.one * 2f, Quaternion.identity, LogMat);
                // top is the height of the trunk's top edge. Canopy layer 0 is centred at top-1,
                // level with the last log.
                float top = trunk * 2f;
                // 5x5x3 canopy, narrower on top, with some corners left out
                for (int y = 0; y < 3; y++)
                    for (int dx = -2; dx <= 2; dx++)
                        for (int dz = -2; dz <= 2; dz++)
                        {
                            // The lower two canopy layers span 5x5 (offset ±2), and the top layer
                            // shrinks to 3x3.
                            int lim = y == 2 ? 1 : 2;
                            // Cells outside the layer's square are skipped, so the top layer never
                            // gets the ±2 ring.
                            if (Mathf.Abs(dx) > lim || Mathf.Abs(dz) > lim) continue;
                            // Each of the four outer corners of the 5x5 layers is dropped with 60%
                            // chance, which rounds the canopy irregularly.
                            if (Mathf.Abs(dx) == 2 && Mathf.Abs(dz) == 2 && rng.NextDouble() < 0.6) continue;
                            // The centre column is left out of the two lower layers, so the 5x5
                            // layer at the trunk top does not get a leaf block on top of the last
                            // log.
                            if (y < 2 && dx == 0 && dz == 0) continue; // trunk runs through the middle
                            tree.Box(new Vector3(dx * 2f, top - 1f + y * 2f, dz * 2f), Vector3.one * 2f,
                                Quaternion.identity, LeafMat);
                        }
                // The tree mesh is built around its own origin and then moved to its ring
                // position.
                var tg = tree.Spawn("Oak", root);
                tg.transform.position = at;
                // The collider covers only the trunk: 2x2 m wide and top metres high, centred at
                // half height. Leaves have no collision.
                Solid(tg.transform, at + Vector3.up * top * 0.5f, new Vector3(2f, top, 2f));
            }

            // ------------------------------------------------ ore outcrops
            Color[] ores = { new Color(0.08f, 0.08f, 0.08f), new Color(0.85f, 0.72f, 0.6f), new Color(1f, 0.85f, 0.2f), new Color(0.9f, 0.1f, 0.1f), Diamond, new Color(0.2f, 0.4f, 0.95f) };
            // Six outcrops at 30, 90, ... 330 degrees plus up to 10 degrees of jitter, at radius
            // 90..96. This places them between the trees.
            for (int i = 0; i < 6; i++)
            {
                // The outcrop root is positioned in world space. Block offsets and colliders are
                // computed relative to it.
                Vector3 at = Realm.Polar(30f + i * 60f + (float)rng.NextDouble() * 10f, 90f + (float)rng.NextDouble() * 6f, 0f);
                var crop = new MeshBuilder();
                var solidPart = new GameObject("Outcrop").transform;
                solidPart.SetParent(root, false); solidPart.position = at;
                // Each outcrop has 5 to 8 stone cubes of 3 m. Cells come from a 3x3 grid drawn
                // with replacement, so two cubes can share a cell.
                int n = 5 + rng.Next(4);
                for (int k = 0; k < n; k++)
                {
                    // The first four cubes sit on the ground (y = 0), and any further cubes are
                    // placed on the second layer, 3 m up.
                    int x = rng.Next(-1, 2), z = rng.Next(-1, 2), y = k < 4 ? 0 : 1;
                    Vector3 p = new Vector3(x * 3f, 1.5f + y * 3f, z * 3f);
                    crop.Box(p, Vector3.one * 3f, Quaternion.identity, StoneMat);
                    Solid(solidPart, at + p, Vector3.one * 3f);
                    // ore pixel: a cube jammed into a face
                    if (rng.NextDouble() < 0.55)
                    {
                        // With 55% chance a cube gets five small ore cubes in a single colour
                        // drawn from the six-entry list.
                        var ore = Fx.Mat(ores[rng.Next(ores.Length)], 0.4f, 0.3f);
                        for (int q = 0; q < 5; q++)
                        {
                            // Each ore cube starts at a random offset within ±1.2 of the stone's
                            // centre. One axis is then pinned to the face.
                            Vector3 off = new Vector3(Rf(rng, -1.2f, 1.2f), Rf(rng, -1.2f, 1.2f), Rf(rng, -1.2f, 1.2f));
                            int axis = rng.Next(3);
                            // 1.52 sits just past the stone's 1.5 half-size, so the 0.5 m ore cube
                            // pokes out of the face instead of being hidden inside.
                            float sign = rng.Next(2) == 0 ? -1.52f : 1.52f;
                            // On the vertical axis the sign is forced positive, so ore only shows
                            // on top faces and never underneath.
                            if (axis == 0) off.x = sign; else if (axis == 1) off.y = Mathf.Abs(sign); else off.z = sign;
                            crop.Box(p + off, Vector3.one * 0.5f, Quaternion.identity, ore);
                        }
                    }
                }
                // The outcrop mesh is parented to the same transform as its colliders and placed
                // with it.
                crop.Spawn("Stone", solidPart);
            }

            // ------------------------------------------------ torches
            for (int i = 0; i < 8; i++) // 8 in a ring around the arena
            {
                // Eight torches at 22.5, 67.5, ... 337.5 degrees, at radius 72.
                Vector3 at = Realm.Polar(22.5f + i * 45f, 72f, 0f);
                var t = new GameObject("Torch").transform;
                t.SetParent(root, false);
                t.position = at;
                Fx.Box(t, new Vector3(0f, 1.2f, 0f), new Vector3(0.35f, 2.4f, 0.35f), LogMat);
                Fx.Box(t, new Vector3(0f, 2.6f, 0f), Vector3.one * 0.45f, Fx.Mat(new Color(1f, 0.85f, 0.3f), 0.3f, 3f));
                // The lights are kept in the static torches list, which UpdateSet scales every
                // frame for the night flicker.
                torches.Add(Fx.Light(t, new Vector3(0f, 3.2f, 0f), Torch, 16f, 2.2f));
            }

            // ------------------------------------------------ crafting table and furnace
            var ct = new GameObject("CraftingTable").transform;
            ct.SetParent(root, false);
            // The crafting table and furnace stand 40 degrees apart at radius 62, inside the torch
            // ring.
            ct.position = Realm.Polar(250f, 62f, 0f);
            Fx.Box(ct, new Vector3(0f, 1.5f, 0f), Vector3.one * 3f, PlankMat, null, true);
            Fx.Box(ct, new Vector3(0f, 3.02f, 0f), new Vector3(2.6f, 0.05f, 2.6f),
                Fx.Tex("R09_Grid", Fx.Checker(new Color(0.5f, 0.36f, 0.2f), new Color(0.7f, 0.55f, 0.35f), 3, 12), Color.white, 0.1f, 0f));
            var fur = new GameObject("Furnace").transform;
            fur.SetParent(root, false);
            fur.position = Realm.Polar(290f, 62f, 0f);
            Fx.Box(fur, new Vector3(0f, 1.5f, 0f), Vector3.one * 3f, CobbleMat, null, true);
            Fx.Box(fur, new Vector3(0f, 1.1f, 1.52f), new Vector3(1.4f, 0.8f, 0.05f), Fx.Mat(new Color(1f, 0.55f, 0.15f), 0.3f, 2.5f));
            // The furnace is rotated to face the arena centre after its boxes are added. Its
            // glowing opening at local +z 1.52 therefore ends up on the side facing the middle.
            fur.rotation = Quaternion.LookRotation(Realm.Center - fur.position);

            // ------------------------------------------------ night-time tint (turned up/down each frame)
            var nightCanvas = new GameObject("NightTint");
            nightCanvas.transform.SetParent(root, false);
            var canvas = nightCanvas.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A screen-space overlay on its own canvas, sorting order 88. The tint covers the
            // whole view whatever the camera.
            canvas.sortingOrder = 88;
            var tintGo = new GameObject("Tint");
            tintGo.transform.SetParent(nightCanvas.transform, false);
            nightTint = tintGo.AddComponent<Image>();
            // raycastTarget is off, so the full-screen image does not catch UI clicks. It starts
            // clear, and UpdateSet raises its alpha only at night.
            nightTint.raycastTarget = false;
            nightTint.color = Color.clear;
            var rt = nightTint.rectTransform;
            // Anchors at 0..1 with zero offsets stretch the image over the whole canvas.
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Uniform float in [lo, hi) from a System.Random. Both the set and the sky use it so their
        /// layout follows the passed-in seeds.
        /// </summary>
        static float Rf(System.Random r, float lo, float hi) => lo + (float)r.NextDouble() * (hi - lo);

        // ============================================================ sky dome

        static GameObject sunObj, moonObj, starsObj;
        /// <summary>
        /// The night dome material is created once and kept across builds (see the !nightMat
        /// check). UpdateSet changes only its tint alpha.
        /// </summary>
        static Material nightMat;
        /// <summary>
        /// nightTint is the overlay image from BuildSet. It is static and read by UpdateSet, which
        /// checks it for null first.
        /// </summary>
        static Image nightTint;
        /// <summary>
        /// nightK is the night fade factor: 0 is full day and 1 is full night. UpdateSet moves it
        /// and every veil and light follows it.
        /// </summary>
        static float nightK;

        // The day sky has a pixel sun and white pixel clouds; nightfall fades in a navy
        // dome, a moon with dark pixel spots and pixel stars.
        public override void BuildSkyDecor(Transform decor, float R)
        {
            // sun pixel (two layered squares for the corona)
            Vector3 sunDir = new Vector3(0.35f, 0.55f, 0.76f).normalized;
            // The sun is a flat box at 0.70R, oriented by LookRotation along its direction. A
            // larger, fainter box parented to it forms the corona.
            sunObj = Fx.Box(decor, sunDir * R * 0.70f, new Vector3(R * 0.10f, R * 0.10f, 1f),
                Fx.Glow(new Color(1f, 0.95f, 0.6f, 0.95f)), Quaternion.LookRotation(sunDir));
            Fx.Box(sunObj.transform, Vector3.zero, new Vector3(R * 0.14f, R * 0.14f, 0.5f),
                Fx.Glow(new Color(1f, 0.9f, 0.5f, 0.3f)));
            // ---- little pixel clouds: 2-4 flat slabs per cluster
            var rng = new System.Random(9);
            // The fixed seed 9 makes the clouds, moon spots and stars the same on every build and
            // every machine, independent of the set rng.
            var cloudMat = Fx.Glow(new Color(1f, 1f, 1f, 0.85f));
            for (int i = 0; i < 12; i++)
            {
                // A negative Euler pitch tilts forward upward, so the clouds sit 8 to 28 degrees
                // above the horizon at any yaw.
                Vector3 dir = Quaternion.Euler(-Rf(rng, 8f, 28f), Rf(rng, 0f, 360f), 0f) * Vector3.forward;
                var cluster = new GameObject("Cloud").transform;
                cluster.SetParent(decor, false);
                // Clouds are placed at 0.68R, outside the 0.62R night dome. As the dome darkens it
                // covers them along with the sun at 0.70R.
                cluster.localPosition = dir * R * 0.68f;
                int n = 2 + rng.Next(3);
                for (int j = 0; j < n; j++)
                    Fx.Box(cluster, new Vector3(Rf(rng, -1f, 1f) * R * 0.03f, 0f, Rf(rng, -1f, 1f) * R * 0.02f),
                        new Vector3(R * Rf(rng, 0.040f, 0.070f), R * 0.008f, R * Rf(rng, 0.025f, 0.045f)), cloudMat);
            }
            // ---- veils: navy dome + star cubes (hidden by day)
            if (!nightMat) nightMat = Vfx.NewMat(new Color(0.02f, 0.03f, 0.10f, 0f), null, 3040);
            // The dome has radius 0.62R and starts fully transparent (alpha 0). The moon at 0.55R
            // and the stars at 0.54R are inside it, so they stay visible when it is opaque.
            Fx.NoShadows(new MeshBuilder().Sphere(Vector3.zero, R * 0.62f, nightMat, 12, 18)
                .Spawn("NightDome", decor));
            // moon pixel with dark pixel spots
            Vector3 moonDir = new Vector3(-0.4f, 0.5f, 0.77f).normalized;
            moonObj = Fx.Box(decor, moonDir * R * 0.55f, new Vector3(R * 0.07f, R * 0.07f, 1f),
                Fx.Glow(new Color(0.92f, 0.94f, 1f, 0.95f)), Quaternion.LookRotation(moonDir));
            // Four spots sit slightly in front of the moon face (local z -0.6), within ±0.3 of its
            // width.
            for (int q = 0; q < 4; q++)
                Fx.Box(moonObj.transform, new Vector3(Rf(rng, -0.3f, 0.3f) * R * 0.07f,
                    Rf(rng, -0.3f, 0.3f) * R * 0.07f, -0.6f), new Vector3(R * 0.012f, R * 0.012f, 0.2f),
                    Fx.Glow(new Color(0.6f, 0.65f, 0.8f, 0.9f)));
            // The moon and stars start hidden. UpdateSet turns them on as nightK rises.
            moonObj.SetActive(false);
            starsObj = new GameObject("Stars");
            starsObj.transform.SetParent(decor, false);
            var starMat = Fx.Glow(new Color(1f, 1f, 1f, 0.9f));
            for (int i = 0; i < 50; i++)
            {
                // Stars cover elevations from 12 to 80 degrees, so none sit at the horizon.
                Vector3 dir = Quaternion.Euler(-Rf(rng, 12f, 80f), Rf(rng, 0f, 360f), 0f) * Vector3.forward;
                Fx.Box(starsObj.transform, dir * R * 0.54f,
                    Vector3.one * (R * Rf(rng, 0.003f, 0.006f)), starMat, Quaternion.LookRotation(dir));
            }
            starsObj.SetActive(false);
        }

        // veils follow the synced realm and step, on every machine
        public override void UpdateSet(Transform root, float t)
        {
            var net = GauntletNet.Instance;
            // Night is read from the synced net.step, and only while the net's current realm is
            // this one. Another realm's step therefore cannot darken this set.
            bool night = net && net.realm == Index && net.step == StepNight;
            // nightK moves by deltaTime/2.5 per frame, so a full switch between day and night
            // takes 2.5 seconds each way.
            nightK = Mathf.MoveTowards(nightK, night ? 1f : 0f, Time.deltaTime / 2.5f);
            // The overlay reaches 0.32 alpha at full night, and the dome reaches 0.85.
            if (nightTint) nightTint.color = new Color(0.03f, 0.04f, 0.16f, 0.32f * nightK);
            if (nightMat) Vfx.SetTint(nightMat, new Color(0.02f, 0.03f, 0.10f, 0.85f * nightK));
            // The thresholds stagger the veils. As night falls the moon appears at 0.05, the stars
            // at 0.3 and the sun leaves at 0.5. At dawn the order reverses.
            if (sunObj) sunObj.SetActive(nightK < 0.5f);
            if (moonObj) moonObj.SetActive(nightK > 0.05f);
            if (starsObj) starsObj.SetActive(nightK > 0.3f);
            // torches flicker brighter after dark
            for (int i = 0; i < torches.Count; i++)
                if (torches[i]) torches[i].intensity = (2f + nightK * 2.5f) * (0.85f + 0.15f * Mathf.PerlinNoise(t * 4f, i * 3.1f));
        }

        // ============================================================ Blockoa

        // Fur, nose and mouth get pixel textures; the eyes stay flat.
        public override Material CocoaMaterial(Material m, MatInfo info)
        {
            // Eye parts get flat, untextured materials. The glint part is white and emissive.
            if (info.Eye)
                return info.Glint
                    ? Fx.Mat(Color.white, 0.2f, Color.white, 2f)
                    : Fx.Mat(new Color(0.04f, 0.04f, 0.07f), 0.1f);
            // Mouth, nose (Dark) and fur get pixel mosaics through Px, so they share cached
            // textures with any other caller using the same key.
            if (info.Mouth) return Px("Mouth", new Color(0.70f, 0.30f, 0.35f), new Color(0.85f, 0.45f, 0.50f), 43);
            if (info.Dark) return Px("Nose", new Color(0.05f, 0.04f, 0.04f), new Color(0.20f, 0.16f, 0.14f), 42);
            return Px("Fur", new Color(0.98f, 0.96f, 0.91f), new Color(0.86f, 0.77f, 0.62f), 41);
        }

        // Diamond helmet with an open face, square pixel eyes and a pixel nose, all
        // riding the head bone.
        public override void BuildCocoaExtras(Transform extras, CocoaParts parts)
        {
            // Every head accessory is positioned relative to the head centre and attached to the
            // head bone with Realm.OnPart.
            Vector3 hc = parts.HeadCenter;
            var helmet = new GameObject("DiamondHelmet");
            Fx.Box(helmet.transform, new Vector3(0f, 2.75f, -0.1f), new Vector3(6.4f, 0.9f, 6.6f), DiamondMat); // crown
            Fx.Box(helmet.transform, new Vector3(-3.15f, 1.6f, -0.2f), new Vector3(0.8f, 2.4f, 6.2f), DiamondMat); // left side
            Fx.Box(helmet.transform, new Vector3(3.15f, 1.6f, -0.2f), new Vector3(0.8f, 2.4f, 6.2f), DiamondMat); // right side
            Fx.Box(helmet.transform, new Vector3(0f, 1.6f, -3.2f), new Vector3(6.4f, 2.4f, 0.8f), DiamondMat); // back
            Fx.Box(helmet.transform, new Vector3(0f, 2.1f, 3.05f), new Vector3(6.4f, 0.9f, 0.8f), DiamondMat); // brow above the hole
            // The helmet has a crown, two sides, a back and a brow. It has no front panel below
            // the brow, which leaves the face open.
            Realm.OnPart(parts.Head, helmet, hc);
            // square pixel eyes: a dark plug with a white glint in front
            var eyeDark = Fx.Mat(new Color(0.03f, 0.03f, 0.05f), 0.2f);
            var glint = Fx.Mat(Color.white, 0.3f, Color.white, 1.5f);
            for (int side = -1; side <= 1; side += 2)
            {
                var eye = new GameObject("SquareEye");
                Fx.Box(eye.transform, Vector3.zero, new Vector3(1.5f, 1.5f, 0.35f), eyeDark);
                // The glint is offset toward the outer upper corner of each eye (0.38 × side), and
                // it sits 0.16 in front of the dark plug.
                Fx.Box(eye.transform, new Vector3(0.38f * side, 0.38f, 0.16f), new Vector3(0.45f, 0.45f, 0.1f), glint);
                Realm.OnPart(parts.Head, eye, hc + new Vector3(1.2f * side, 0.35f, 2.3f));
            }
            // a pixel nose plug centred in the hole
            Realm.OnPart(parts.Head, Fx.Box(null, Vector3.zero, new Vector3(1.5f, 1f, 1f),
                Px("Nose", new Color(0.05f, 0.04f, 0.04f), new Color(0.20f, 0.16f, 0.14f), 42)), hc + new Vector3(0f, -0.35f, 3.1f));
            // A diamond-coloured light 12 units above the boss, attached to the extras transform
            // instead of the head bone.
            Fx.Light(extras, new Vector3(0f, 12f, 3f), Diamond, 18f, 1.2f);
        }

        // Each enemy minion model gets a quick pixel mask over its face.
        static Transform HeadOf(Transform model, out Vector3 center)
        {
            // The head is found through RoR2's ChildLocator. A missing model or locator falls
            // through to the model root.
            var cl = model ? model.GetComponent<ChildLocator>() : null;
            var h = cl ? cl.FindChild("Head") : null;
            // With a Head bone the mask is placed close to the bone. Without one it is placed 8.4
            // up and 4.6 forward from the model root instead.
            if (h) { center = new Vector3(0f, 2.1f, 1.6f); return h; }
            center = new Vector3(0f, 8.4f, 4.6f);
            return model;
        }

        public override void DressMinion(Transform model, MinionKind kind, int variant, bool ally)
        {
            // Allies and missing models are left undressed. Only enemy minions get a mask.
            if (ally || !model) return;
            // c is the local mask centre that HeadOf chose for the transform it returned. Every
            // face box below is offset from it.
            Vector3 c; var head = HeadOf(model, out c);
            var visor = Fx.Mat(new Color(0.04f, 0.05f, 0.04f), 0.2f);
            switch (kind)
            {
                // The creeper face has two square eyes plus a mouth: a central block and two lower
                // blocks, all in the dark visor material on the head cube's front face.
                case MinionKind.Bomber: // creeper
                    Fx.Retint(model, CreeperGreen, new Color(0.08f, 0.20f, 0.07f));
                    Fx.Box(head, c, Vector3.one * 6.2f, Px("Creeper", new Color(0.30f, 0.70f, 0.25f), new Color(0.55f, 0.90f, 0.45f), 61));
                    Fx.Box(head, c + new Vector3(-1.2f, 0.9f, 3.1f), new Vector3(1.3f, 1.3f, 0.1f), visor);
                    Fx.Box(head, c + new Vector3(1.2f, 0.9f, 3.1f), new Vector3(1.3f, 1.3f, 0.1f), visor);
                    Fx.Box(head, c + new Vector3(0f, -0.4f, 3.1f), new Vector3(1.2f, 1.4f, 0.1f), visor);
                    Fx.Box(head, c + new Vector3(-0.85f, -1.3f, 3.1f), new Vector3(0.6f, 1.3f, 0.1f), visor);
                    Fx.Box(head, c + new Vector3(0.85f, -1.3f, 3.1f), new Vector3(0.6f, 1.3f, 0.1f), visor);
                    break;
                case MinionKind.Ranged: // skeleton
                    Fx.Retint(model, new Color(0.88f, 0.87f, 0.82f), new Color(0.30f, 0.30f, 0.30f));
                    Fx.Box(head, c, Vector3.one * 5.6f, Px("Bone", new Color(0.78f, 0.78f, 0.74f), new Color(0.92f, 0.92f, 0.88f), 62));
                    Fx.Box(head, c + new Vector3(-1.2f, 0.5f, 2.8f), new Vector3(1.3f, 1.1f, 0.1f), visor); // eyes
                    Fx.Box(head, c + new Vector3(1.2f, 0.5f, 2.8f), new Vector3(1.3f, 1.1f, 0.1f), visor);
                    Fx.Box(head, c + new Vector3(0f, -1.3f, 2.8f), new Vector3(3f, 0.4f, 0.1f), visor); // mouth hole
                    // The staff is attached to the model root, not the head, so it stays upright
                    // beside the body whichever HeadOf branch ran.
                    Fx.Box(model, new Vector3(3.8f, 5f, 4f), new Vector3(0.4f, 7f, 0.4f), LogMat); // pixel staff
                    break;
                default: // zombie: green skin, blue second tint
                    Fx.Retint(model, new Color(0.38f, 0.62f, 0.38f), new Color(0.15f, 0.25f, 0.55f));
                    Fx.Box(head, c, Vector3.one * 5.8f, Px("Zombie", new Color(0.30f, 0.52f, 0.30f), new Color(0.42f, 0.66f, 0.40f), 63));
                    Fx.Box(head, c + new Vector3(-1.2f, 0.4f, 2.92f), new Vector3(1.2f, 0.8f, 0.1f), visor);
                    Fx.Box(head, c + new Vector3(1.2f, 0.4f, 2.92f), new Vector3(1.2f, 0.8f, 0.1f), visor);
                    break;
            }
        }

        public override void UpdateHud(GauntletHud hud, GauntletNet net, CharacterBody me)
        {
            // The bar fills in thirds. For example, 2 diamonds draw 2/3 full and read "2/3".
            int d = net.i[I_Diamonds];
            hud.Bar(0, $"Diamonds  {d}/3", d / 3f, Diamond);
            // Rounded up, so 24.3 s left shows as 25s, and the display reaches 0 only when the
            // clock does.
            int s = Mathf.CeilToInt(net.f[F_Clock]);
            // The ore note is added only while at least one ore slot is filled. The night line
            // leaves out the swords count.
            string ores = net.i[I_Ores] > 0 ? $"  ·  <color=#7FF5F5>{net.i[I_Ores]} Diamond Ore out there!</color>" : "";
            hud.Line(net.step == StepNight
                ? $"<color=#8FA0FF>NIGHT</color> - the mobs are out  ·  dawn in {s}s{ores}"
                : $"<color=#FFE680>DAY</color>  ·  night falls in {s}s  ·  Swords crafted: {net.i[I_Swords]}{ores}");
        }

        // =============================================================== events

        public override void OnEvent(int kind, Vector3 pos, float a, int b)
        {
            switch (kind)
            {
                // Ore spawn: a light pillar and a diamond burst at the new ore's position, played
                // on every machine.
                case EvOre:
                    Vfx.LightPillar(pos, 1.6f, 1.5f);
                    Vfx.Burst(pos + Vector3.up * 1.5f, Diamond, Color.white, 30, new Vector2(3f, 8f), new Vector2(0.3f, 0.7f), new Vector2(0.5f, 1f));
                    break;
                case EvCrack:
                    Vfx.Burst(pos, new Color(0.55f, 0.55f, 0.58f), Diamond, 24, new Vector2(4f, 10f), new Vector2(0.3f, 0.6f), new Vector2(0.4f, 0.8f));
                    // The crack sound plays on the active phase controller's object, or with a
                    // null object when none is active.
                    RoR2.Util.PlaySound("Play_merc_sword_impact", CocoaPhaseController.Active ? CocoaPhaseController.Active.gameObject : null);
                    break;
                case EvDiamond:
                    // For EvDiamond, b carries the updated I_Diamonds count that OnInteract sent.
                    GauntletHud.Say($"DIAMOND!  {b}/3", Diamond, 2f);
                    Vfx.Burst(pos, Diamond, Color.white, 70, new Vector2(6f, 16f), new Vector2(0.4f, 1f), new Vector2(0.6f, 1.2f));
                    Vfx.Flash(pos, Diamond, 30f, 6f, 0.6f);
                    break;
                case EvCraft:
                    GauntletHud.Say("CRAFTED: ENCHANTED DIAMOND SWORD", Diamond, 3f);
                    // The sword is built locally on each machine. Its Mover drops it from 45 m
                    // down to 4 m above the boss's foot.
                    var sword = DiamondSword();
                    var m = sword.AddComponent<Mover>();
                    // With accel on, Mover uses u² easing, so the sword starts slowly and slams in
                    // at the end of its 0.45 s fall.
                    m.from = pos + Vector3.up * 45f;
                    m.to = pos + Vector3.up * 4f;
                    m.duration = 0.45f;
                    m.accel = true;
                    m.life = 1.6f;
                    Vfx.Converge(pos + Vector3.up * 8f, new Color(0.75f, 0.4f, 1f), Diamond, 14f, 0.6f);
                    CosmicFx.Shockwave(pos + Vector3.up * 2f, Diamond, 40f, 1f);
                    Vfx.Burst(pos + Vector3.up * 6f, new Color(0.75f, 0.4f, 1f), Diamond, 160, new Vector2(8f, 28f), new Vector2(0.5f, 1.4f), new Vector2(0.8f, 1.8f));
                    break;
                case EvNight:
                    GauntletHud.Say("Night falls... the mobs are coming.", NightBlue, 3f);
                    break;
                case EvDawn:
                    GauntletHud.Say("The sun rises - the mobs burn!", new Color(1f, 0.9f, 0.5f), 2.5f);
                    break;
                case EvMob:
                    Vfx.Burst(pos + Vector3.up, new Color(0.3f, 0.3f, 0.35f), Grass, 30, new Vector2(3f, 8f), new Vector2(0.5f, 1.2f), new Vector2(0.5f, 1f));
                    break;
            }
        }

        /// <summary>
        /// Builds a cosmetic sword that destroys itself after 4 s at most. Mover's own life may
        /// remove it earlier.
        /// </summary>
        static GameObject DiamondSword()
        {
            var go = new GameObject("DiamondSword");
            var dm = DiamondMat; var wood = LogMat;
            var glow = Fx.Mat(new Color(0.2f, 0.55f, 0.6f), 0.4f);
            // 7 stair-stepped blade cubes (2.2 down to about 1.5 wide)
            for (int i = 0; i < 7; i++)
                Fx.Box(go.transform, new Vector3(0f, 3f + i * 2f, 0f), new Vector3(2.2f - i * 0.12f, 2f, 0.6f), dm);
            // Blade widths run 2.2, 2.08 ... down to 1.48 for cube 6, stepping up the 2 m tall
            // cubes from y = 3 to y = 15.
            Fx.Box(go.transform, new Vector3(0f, 1.6f, 0f), new Vector3(6f, 1f, 0.8f), glow); // crossguard
            Fx.Box(go.transform, new Vector3(0f, -0.6f, 0f), new Vector3(1f, 3.4f, 0.8f), wood); // handle
            // flip so the point faces down
            go.transform.rotation = Quaternion.Euler(0f, 0f, 180f);
            // The light is parented to the sword, so it turns with the 180 degree flip and ends up
            // near the point.
            Fx.Light(go.transform, new Vector3(0f, 8f, 0f), new Color(0.75f, 0.4f, 1f), 30f, 4f);
            Fx.NoShadows(go);
            // With the Mover settings from EvCraft (0.45 s fall plus 1.6 s life), Mover removes
            // the sword at about 2.05 s, before this 4 s timer.
            UnityEngine.Object.Destroy(go, 4f);
            return go;
        }

        // Moves an object from one point to another over a duration (optionally
        // accelerating and spinning), then removes it after its extra life.
        class Mover : MonoBehaviour
        {
            /// <summary>
            /// from and to are world positions. The fields are set right after AddComponent, before
            /// Start runs on the next frame, so Start sees the values.
            /// </summary>
            public Vector3 from, to;
            public float life, spin;
            public bool accel;
            /// <summary>
            /// duration is the travel time. life is extra time after arrival before the object is
            /// destroyed, and spin is degrees per second about local X.
            /// </summary>
            public float duration = 0.5f;
            float t0;

            /// <summary>
            /// Start records the start time and snaps to from, so the object does not show for a
            /// frame at the position it was created at.
            /// </summary>
            void Start()
            {
                t0 = Time.time;
                transform.position = from;
            }

            void Update()
            {
                // Progress is clamped to 0..1. The 0.01 floor on duration keeps a zero duration
                // from dividing by zero.
                float u = Mathf.Clamp01((Time.time - t0) / Mathf.Max(0.01f, duration));
                // With accel on, progress u = 0.5 places the object at 25% of the path.
                transform.position = Vector3.Lerp(from, to, accel ? u * u : u);
                if (spin != 0f) transform.Rotate(Vector3.right, spin * Time.deltaTime, Space.Self);
                // Destroy runs once duration + life has elapsed. For the arrows, life stays 0, so
                // they vanish on arrival.
                if (Time.time - t0 >= duration + life) UnityEngine.Object.Destroy(gameObject);
            }
        }

        // =============================================================== diamond ore

        public override string PropContext(int slot, int state)
            => "Mine Diamond Ore (" + state + "/3)";

        /// <summary>
        /// Ore props are available to anyone once the net exists, for slots 0..3 only.
        /// </summary>
        public override bool PropAvailable(int slot, int state, GauntletNet net, CharacterBody who)
            => net && slot < OreSlots;

        // ore can be hit from a few metres away
        public override float PropRadius(int slot) => 4f;

        /// <summary>
        /// Rebuilds an ore block's look for a given crack state. Diamond spots and cracks come from
        /// a rng seeded with 500 + slot, so the same slot always draws the same pattern.
        /// </summary>
        public override void BuildProp(Transform visual, int slot, int state)
        {
            var mb = new MeshBuilder();
            mb.Box(new Vector3(0f, 1.4f, 0f), Vector3.one * 2.8f, Quaternion.identity, StoneMat);
            // 12 pixel diamonds jammed into the faces
            var dia = new System.Random(500 + slot);
            // Twelve diamond studs are placed first. The crack draws that follow therefore use the
            // same rng positions every rebuild, and the cracks from earlier hits reappear
            // unchanged as new ones are added.
            var dm = DiamondMat;
            for (int i = 0; i < 12; i++)
            {
                Vector3 off = new Vector3(Rf(dia, -1f, 1f), 1.4f + Rf(dia, -1f, 1f), Rf(dia, -1f, 1f));
                // The axis cycles x, y, z. The sign is + for i = 0..2 and 6..8 and − for 3..5 and
                // 9..11, and 1.42 puts each stud just past the 1.4 half-size of the stone.
                int axis = i % 3; float sign = (i / 3) % 2 == 0 ? 1.42f : -1.42f;
                // On the vertical axis the offset is always the top face (1.4 + 1.42 = 2.82), so
                // studs never sit on the bottom face.
                if (axis == 0) off.x = sign; else if (axis == 1) off.y = 1.4f + Mathf.Abs(sign); else off.z = sign;
                mb.Box(off, new Vector3(0.6f, 0.6f, 0.6f), Quaternion.identity, dm);
            }
            // cracks grow across the side faces, four more per hit
            var crack = Fx.Mat(new Color(0.06f, 0.06f, 0.07f), 0.1f);
            // state 0 draws no cracks and state 2 draws 8. Faces cycle front, back, right, left,
            // so 8 cracks give two per side.
            for (int i = 0; i < state * 4; i++)
            {
                // Crack height varies within ±1 of the block centre (y 1.4). Length is 0.8 to 1.8,
                // with a tilt of up to ±60 degrees.
                float y = 1.4f + Rf(dia, -1f, 1f);
                float len = Rf(dia, 0.8f, 1.8f);
                Quaternion rot = Quaternion.Euler(0f, 0f, Rf(dia, -60f, 60f));
                // Faces 0 and 1 are ±z and lie flat across x. Faces 2 and 3 are ±x, are sized
                // along z and take their tilt about X instead.
                int face = i % 4;
                Vector3 off = face switch { 0 => new Vector3(0f, 0f, 1.43f), 1 => new Vector3(0f, 0f, -1.43f), 2 => new Vector3(1.43f, 0f, 0f), _ => new Vector3(-1.43f, 0f, 0f) };
                Vector3 size = face < 2 ? new Vector3(len, 0.14f, 0.05f) : new Vector3(0.05f, 0.14f, len);
                mb.Box(off + new Vector3(face < 2 ? Rf(dia, -0.6f, 0.6f) : 0f, y, face >= 2 ? Rf(dia, -0.6f, 0.6f) : 0f),
                    size, face < 2 ? rot : Quaternion.Euler(Rf(dia, -60f, 60f), 0f, 0f), crack);
            }
            // The ore mesh is named "Ore" so that UpdateProp can find it at "Visual/Ore".
            mb.Spawn("Ore", visual).name = "Ore";
            Fx.Light(visual, new Vector3(0f, 2f, 0f), Diamond, 12f, 2.5f);
            // The label adds one bar per hit taken. State 2 reads "Diamond Ore  ||".
            Fx.Text(visual, new Vector3(0f, 4.4f, 0f), state == 0 ? "Diamond Ore" : "Diamond Ore  " + new string('|', state), new Color(0.7f, 1f, 1f), 0.8f, true).name = "Label";
        }

        /// <summary>
        /// UpdateProp runs per frame on each machine and makes the ore bob, using only the slot and
        /// time.
        /// </summary>
        public override void UpdateProp(Transform prop, int slot, int state, GauntletNet net)
        {
            var ore = prop.Find("Visual/Ore");
            // |sin| gives a hop of 0 to 0.15 three times per second. Adding the slot offsets the
            // phase so neighbouring ores do not bob in step.
            if (ore) ore.localPosition = new Vector3(0f, Mathf.Abs(Mathf.Sin(Time.time * 3f + slot)) * 0.15f, 0f);
        }

        // =============================================================== server

        readonly Dictionary<int, float> oreCooldown = new Dictionary<int, float>();
        /// <summary>
        /// Server-only timers in ctx.Time seconds. nextCreeper is float.MaxValue during the day, so
        /// creepers cannot spawn then.
        /// </summary>
        float nextOre, cycleAt, nextCreeper;
        /// <summary>
        /// sawNight is set by the first StartNight. AutoTest uses it to force exactly one night and
        /// then let it end.
        /// </summary>
        bool sawNight;

        /// <summary>
        /// Resets the server state for a fresh run. The first ore comes 7 s in and the first night
        /// after 50 s, and step and clock are published at once.
        /// </summary>
        public override void ServerStart(RealmContext ctx)
        {
            oreCooldown.Clear();
            sawNight = false;
            // The first ore wave comes 7 s after start. Later waves follow every OreEvery (26 s)
            // in ServerUpdate.
            nextOre = ctx.Time + 7f;
            cycleAt = ctx.Time + FirstNight;
            // No creepers while the first day lasts. StartNight moves this timer to 4 s into each
            // night.
            nextCreeper = float.MaxValue;
            var net = ctx.Net;
            if (!net) return;
            net.step = StepDay;
            // The clock is seeded with the full 50 s so the HUD shows the right value before
            // ServerUpdate's first sync.
            net.f[F_Clock] = FirstNight;
            net.Dirty();
        }

        /// <summary>
        /// Runs each server tick: it flips the day/night cycle, syncs the clock, spawns ores and
        /// spawns night creepers, in that order.
        /// </summary>
        public override void ServerUpdate(RealmContext ctx, float dt)
        {
            var net = ctx.Net;
            if (!net) return;
            float t = ctx.Time;
            // At most one flip per tick. The flip pushes cycleAt forward by a full day or night,
            // so it does not re-fire.
            if (t >= cycleAt)
            {
                if (net.step == StepDay) StartNight(ctx);
                else StartDay(ctx);
            }
            // rem is clamped at 0. It is computed after a flip, so it already counts down the new
            // phase.
            float rem = Mathf.Max(0f, cycleAt - t);
            // The clock is published only when it drifts more than 0.25 s from the synced value.
            // This sends about four updates per second instead of one every tick.
            if (Mathf.Abs(rem - net.f[F_Clock]) > 0.25f) { net.f[F_Clock] = rem; net.Dirty(); }
            // ore every 26s, two at a time, up to 4 on the field at once
            if (t >= nextOre)
            {
                // The next wave is scheduled from now whether or not any slot was free. A full
                // field just skips that wave.
                nextOre = t + OreEvery;
                // A wave asks for two ores. SpawnOres fills empty slots in order and stops at two
                // or when slots run out.
                SpawnOres(ctx, 2);
            }
            // mobs only at night: creepers, after a 4s grace
            if (net.step == StepNight && t >= nextCreeper)
            {
                // A creeper is attempted every 7 s. If no player exists or 10 or more summons are
                // alive, that attempt is skipped until the next interval.
                nextCreeper = t + CreeperEvery;
                var body = ctx.RandomPlayer();
                // The cap counts all live summons, including the night's zombies and skeletons,
                // not just creepers.
                if (body && ctx.SummonBodies().Count < 10)
                {
                    float ang = (float)ctx.Rng.NextDouble() * 360f;
                    // A random direction 16 m from the chosen player's feet. OnPlatform with 22 is
                    // applied to that point before it is used.
                    Vector3 pos = RealmContext.OnPlatform(body.footPosition + Quaternion.Euler(0f, ang, 0f) * Vector3.forward * 16f, 22f);
                    ctx.Event(EvMob, pos);
                    ctx.Summon(MinionKind.Bomber, pos);
                }
            }
        }

        /// <summary>
        /// Fills up to count empty ore slots with new props at state 0, then publishes the ore
        /// count and a chat line if any spawned.
        /// </summary>
        void SpawnOres(RealmContext ctx, int count)
        {
            var net = ctx.Net;
            int spawned = 0;
            // Slots are scanned from 0 upward, so lower slots fill first. With slots 0 and 2
            // taken, a two-ore wave fills 1 and 3.
            for (int slot = 0; slot < OreSlots && spawned < count; slot++)
            {
                // Occupied slots keep their ore and its current crack state.
                if (ctx.HasProp(slot)) continue;
                // Candidate points are drawn by ctx.RandomPoint(18f, 80f).
                Vector3 p = ctx.RandomPoint(18f, 80f);
                // keep ore away from Blockoa and the other spots when there is room
                for (int tries = 0; tries < 12; tries++)
                {
                    // A point is clear when it is more than 14 m from the boss's foot and at least
                    // 16 m from every existing ore. That includes ores placed earlier in this same
                    // wave.
                    bool clear = (p - ctx.BossFoot).magnitude > 14f;
                    for (int s = 0; s < OreSlots && clear; s++)
                    {
                        var other = ctx.Prop(s);
                        if (other && (other.transform.position - p).magnitude < 16f) clear = false;
                    }
                    // After 12 failed checks the loop ends with the last redrawn point, which was
                    // never checked, so a crowded field can still place an ore close to others.
                    if (clear) break;
                    p = ctx.RandomPoint(18f, 80f);
                }
                // New ores start at state 0 with a random yaw of 0 to 90 degrees.
                ctx.SpawnProp(slot, p, 0, (float)ctx.Rng.NextDouble() * 90f);
                ctx.Event(EvOre, p);
                spawned++;
            }
            // When nothing spawned, nothing is published or announced.
            if (spawned > 0)
            {
                // I_Ores is recounted from the slots instead of incremented, so it matches after
                // removals too.
                net.i[I_Ores] = CountOres(ctx);
                net.Dirty();
                ctx.Say("<color=#7FF5F5>" + (spawned == 1 ? "A Diamond Ore block pops" : "Diamond Ore blocks pop") + " out of the ground!</color> <style=cIsUtility>Hit it 3 times with Interact.</style>");
            }
        }

        /// <summary>
        /// Counts filled ore slots. Both SpawnOres and OnInteract use it to refresh I_Ores.
        /// </summary>
        int CountOres(RealmContext ctx)
        {
            int n = 0;
            for (int i = 0; i < OreSlots; i++) if (ctx.HasProp(i)) n++;
            return n;
        }

        /// <summary>
        /// Switches to night: sets the step and timers, announces it, summons a wave on the hill
        /// ring and speeds up the boss.
        /// </summary>
        void StartNight(RealmContext ctx)
        {
            var net = ctx.Net;
            net.step = StepNight;
            // Night lasts 25 s from the flip. ServerUpdate then calls StartDay.
            cycleAt = ctx.Time + NightLength;
            // Creepers start 4 s into the night and then come every 7 s.
            nextCreeper = ctx.Time + 4f;
            sawNight = true;
            ctx.Event(EvNight, ctx.BossFoot);
            ctx.Say("<color=#8FA0FF><size=115%>Night falls.</size></color> <style=cIsHealth>Zombies and skeletons climb over the hills!</style>");
            // The wave size is 2 plus the player count. With 3 players, five mobs spawn: melee,
            // ranged, melee, ranged, melee.
            int amt = 2 + ctx.Players().Count;
            for (int i = 0; i < amt; i++)
            {
                Vector3 pos = Realm.Polar((float)ctx.Rng.NextDouble() * 360f, 86f, 0f);
                ctx.Event(EvMob, pos);
                // Mobs appear at radius 86 on random angles, on the hill ring, and each gets a
                // dust burst event.
                ctx.Summon(i % 2 == 0 ? MinionKind.Melee : MinionKind.Ranged, pos);
            }
            // AttackRateMul drops to 0.9 for the night. StartDay and ServerEnd set it back to 1.
            ctx.AttackRateMul = 0.9f;
            net.Dirty();
        }

        /// <summary>
        /// Switches to day: stops creepers, clears the summons with KillSummons(false), restores
        /// the attack rate and announces dawn.
        /// </summary>
        void StartDay(RealmContext ctx)
        {
            var net = ctx.Net;
            net.step = StepDay;
            cycleAt = ctx.Time + DayLength;
            // Setting MaxValue here makes ServerUpdate's creeper check fail for the whole day.
            nextCreeper = float.MaxValue;
            // This runs after nextCreeper is reset, so no creeper can spawn in the same tick as
            // the clear.
            ctx.KillSummons(false);
            ctx.AttackRateMul = 1f;
            ctx.Event(EvDawn, ctx.BossFoot);
            ctx.Say("<color=#FFE680>The sun rises</color> <style=cIsUtility>- every mob in the open bursts into flames.</style>");
            net.Dirty();
        }

        /// <summary>
        /// Handles one Interact on an ore. The first two hits crack it, and the third mines it and
        /// pays out.
        /// </summary>
        public override void OnInteract(RealmContext ctx, RealmProp prop, CharacterBody who)
        {
            var net = ctx.Net;
            // Rejects a missing net, a missing prop and any slot outside 0..3.
            if (!net || !prop || prop.slot < 0 || prop.slot >= OreSlots) return;
            int slot = prop.slot;
            float cd;
            // A 0.3 s cooldown per slot. Repeated interacts, from one player or several, count at
            // most once per 0.3 s on the same ore.
            if (oreCooldown.TryGetValue(slot, out cd) && ctx.Time < cd) return;
            // The cooldown is set before the hit is processed, so every accepted hit starts a new
            // window.
            oreCooldown[slot] = ctx.Time + 0.3f;
            Vector3 mid = prop.transform.position + Vector3.up * 1.4f;
            // States 0 and 1 crack the ore. Only a hit at state 2 mines it, so mining takes
            // exactly three accepted hits.
            if (prop.state < 2)
            {
                // The new state syncs through the prop, and BuildProp redraws it with four more
                // cracks.
                ctx.SetPropState(slot, prop.state + 1);
                ctx.Event(EvCrack, mid, 0f, prop.state);
                return;
            }
            // mined: a diamond, and 10s of crits and war cry for whoever did it
            ctx.RemoveProp(slot);
            // The ore count is refreshed after the prop is removed, so the mined ore is no longer
            // counted.
            net.i[I_Ores] = CountOres(ctx);
            net.i[I_Mined]++;
            net.i[I_Diamonds]++;
            // The crit and war cry buffs go only to a known miner. A null who still earns the
            // diamond.
            if (who)
            {
                ctx.Buff(who, RoR2.RoR2Content.Buffs.FullCrit, 10f);
                ctx.Buff(who, RoR2.RoR2Content.Buffs.WarCryBuff, 10f);
            }
            // A null who is announced as "Someone".
            string miner = who ? who.GetUserName() : "Someone";
            ctx.Event(EvDiamond, mid, 0f, net.i[I_Diamonds]);
            // Every mined diamond deals 0.04 to the boss, with the chat line as the message.
            ctx.Damage(0.04f, "<color=#7FF5F5>" + miner + " mined a DIAMOND!</color> <style=cIsDamage>(" + net.i[I_Diamonds] + "/3)</style> <style=cIsUtility>Crits and war cry for 10s.</style>");
            // At three diamonds the counter resets and the sword lands. A 2/3 count carries over
            // to the next ore.
            if (net.i[I_Diamonds] >= 3)
            {
                // Only three are used up. The check runs once per mined ore, so the count never
                // goes above 3.
                net.i[I_Diamonds] = 0;
                net.i[I_Swords]++;
                ctx.Event(EvCraft, ctx.BossFoot);
                ctx.Say("<color=#7FF5F5><size=120%>CRAFTED: ENCHANTED DIAMOND SWORD!</size></color> <style=cIsDamage>It comes down right on Blockoa's helmet.</style>");
                // The sword deals 0.15 on top of the 0.04 from this diamond, stuns for 4 s with
                // the dazed pose, then calls Expose(7f, 3.5f).
                ctx.Damage(0.15f);
                ctx.Stun(4f, CocoaAnimator.Pose.Dazed);
                ctx.Expose(7f, 3.5f);
            }
            net.Dirty();
        }

        /// <summary>
        /// Clears the per-slot cooldowns and restores the attack rate, in case the realm ends
        /// during a night.
        /// </summary>
        public override void ServerEnd(RealmContext ctx)
        {
            oreCooldown.Clear();
            ctx.AttackRateMul = 1f;
        }

        // mine every ore block, then end the night
        public override void AutoTest(RealmContext ctx, CharacterBody player, float t)
        {
            // Mines the lowest filled slot with three interacts, then stops scanning. Each call
            // finishes at most one ore.
            bool any = false;
            for (int slot = 0; slot < OreSlots && !any; slot++)
                if (ctx.HasProp(slot))
                {
                    any = true;
                    // The cooldown is cleared before each hit, so all three land in the same call.
                    // The prop is re-fetched each time because the third hit removes it.
                    for (int i = 0; i < 3; i++) { oreCooldown.Remove(slot); var p = ctx.Prop(slot); if (p) OnInteract(ctx, p, player); }
                }
            // When no ore is out, the next wave is pulled forward to now, so ServerUpdate spawns
            // one on its next tick.
            if (!any) nextOre = Mathf.Min(nextOre, ctx.Time);
            // Once t passes 9 s before any night, cycleAt is pulled to now, which ends the day and
            // starts the first night.
            if (!sawNight && t > 9f) { cycleAt = Mathf.Min(cycleAt, ctx.Time); return; }
            // After t passes 18 s in a night, the night is cut short so the test reaches StartDay.
            if (sawNight && ctx.Net && ctx.Net.step == StepNight && t > 18f)
                cycleAt = Mathf.Min(cycleAt, ctx.Time);
        }

        // =============================================================== boss

        public override int AttackCount => 4;
        /// <summary>
        /// Kind 0, the TNT toss, is the signature attack.
        /// </summary>
        public override int SignatureKind => 0;
        /// <summary>
        /// AttackInterval is 3.3 and AttackCount is 4, matching the four cases in MakeAttack.
        /// </summary>
        public override float AttackInterval => 3.3f;

        // attack kinds: 0 = TNT toss, 1 = creeper call, 2 = anvil drop, 3 = arrow volley
        public override int PickAttack(RealmContext ctx, CharacterBody target, float dist)
        {
            // Night comes from the synced step, and the cap is 8 live summons, tighter than the
            // server's creeper cap of 10.
            bool night = ctx.Net && ctx.Net.step == StepNight;
            // A capped field blocks the creeper call in both the night branch and the close-range
            // branch.
            bool capped = ctx.SummonBodies().Count >= 8;
            float r = UnityEngine.Random.value;
            // At night, below the cap, r < 0.3 calls creepers regardless of distance.
            if (night && !capped && r < 0.30f) return 1;
            // Beyond 35 m: 50% TNT, 30% arrows (0.5 to 0.8), 20% anvil. Creepers are never picked
            // here except through the night rule.
            if (dist > 35f) return r < 0.5f ? 0 : (r < 0.8f ? 3 : 2);
            // close: tosses, anvils and arrows, creepers occasionally
            int pick = r < 0.35f ? 0 : (r < 0.58f ? 2 : (r < 0.82f ? 3 : 1));
            // Close range, using the same r: r < 0.35 gives TNT, r < 0.58 anvil, r < 0.82 arrows,
            // otherwise creepers. A capped creeper pick becomes TNT, so r = 0.9 with 8 summons
            // alive returns 0.
            return (pick == 1 && capped) ? 0 : pick;
        }

        /// <summary>
        /// Sets atk.F to 1 during night and 0 otherwise, after the base Prepare runs. CreeperCall
        /// reads F to add a fourth creeper.
        /// </summary>
        public override void Prepare(RealmContext ctx, int kind, CocoaGauntletAttack atk, CharacterBody me, CharacterBody target)
        {
            base.Prepare(ctx, kind, atk, me, target);
            // ctx may be null here, which reads as day.
            atk.F = (ctx != null && ctx.Net && ctx.Net.step == StepNight) ? 1f : 0f; // night buffs
        }

        /// <summary>
        /// Maps the PickAttack kinds to fresh script instances.
        /// </summary>
        public override AttackScript MakeAttack(int kind)
        {
            switch (kind)
            {
                case 0: return new TntToss();
                case 1: return new CreeperCall();
                case 2: return new AnvilDrop();
                // Any kind other than 0, 1 or 2 gets the arrow volley.
                default: return new ArrowVolley();
            }
        }

        // ------------------------------------------------------------ attacks

        static GameObject Tnt()
        {
            // Builds a cosmetic TNT block. The 12 s destroy is a fallback, because TntToss.Frame
            // destroys it at its boom.
            var b = new GameObject("TNT");
            // The red mosaic body is 2.2 m. The white band at 2.26 sits just outside it.
            Fx.Box(b.transform, Vector3.zero, Vector3.one * 2.2f, Px("Tnt", new Color(0.85f, 0.15f, 0.10f), new Color(0.68f, 0.08f, 0.06f), 51));
            // a white band round the middle, TNT stamped on each side, and a white flash shell
            Fx.Box(b.transform, Vector3.zero, new Vector3(2.26f, 0.8f, 2.26f), Fx.Mat(new Color(0.95f, 0.94f, 0.9f), 0.2f));
            // Four "TNT" labels, one per side, each rotated q × 90 degrees and placed 1.16 out,
            // just past the band's 1.13 half-width.
            for (int q = 0; q < 4; q++)
            {
                var rot = Quaternion.Euler(0f, q * 90f, 0f);
                // The label rotation is set after creation so each text faces outward from its own
                // side.
                Fx.Text(b.transform, rot * new Vector3(0f, 0f, -1.16f), "TNT", Color.black, 0.6f, false).transform.localRotation = rot;
            }
            // The white shell, slightly larger than the block, is named "Flash". TntToss.Frame
            // finds it by that name to blink it during the fuse.
            Fx.Box(b.transform, Vector3.zero, Vector3.one * 2.45f, Fx.Glow(new Color(1f, 1f, 1f, 0.7f))).name = "Flash";
            Fx.NoShadows(b);
            // A timed destroy like the one on DiamondSword.
            UnityEngine.Object.Destroy(b, 12f);
            return b;
        }

        /// <summary>
        /// Builds the cosmetic anvil that AnvilDrop's strikes use as their falling Visual. It is
        /// destroyed after 10 s.
        /// </summary>
        static GameObject Anvil()
        {
            var b = new GameObject("Anvil");
            var iron = Fx.Mat(new Color(0.22f, 0.22f, 0.24f), 0.6f);
            Fx.Box(b.transform, new Vector3(0f, 0.4f, 0f), new Vector3(3.2f, 0.8f, 2.4f), iron);       // base
            Fx.Box(b.transform, new Vector3(0f, 1.4f, 0f), new Vector3(1.4f, 1.2f, 1.2f), iron);       // post
            Fx.Box(b.transform, new Vector3(0f, 2.6f, 0f), new Vector3(4.6f, 1.2f, 2.2f), iron);       // top plate
            Fx.Box(b.transform, new Vector3(2.9f, 2.7f, 0f), new Vector3(1.4f, 0.8f, 1.2f), iron);     // horn
            Fx.NoShadows(b);
            // AnvilDrop's strikes have KeepVisual set, and this timer then bounds how long the
            // anvil can stay in the scene.
            UnityEngine.Object.Destroy(b, 10f);
            return b;
        }

        // Where the line through c along dir enters and leaves the circle of radius r
        // around the arena centre; false when it only grazes the circle.
        static bool Chord(Vector3 c, Vector3 dir, float r, out Vector3 a, out Vector3 b)
        {
            // Works in the flat plane: d is the offset from the arena centre with its height
            // dropped. dir must be unit length, which ArrowVolley ensures.
            Vector3 d = c - CocoaArena.Center; d.y = 0f;
            float rDot = Vector3.Dot(d, dir);
            // Solves |d + s·dir| = r for s. The discriminant is (d·dir)² − (|d|² − r²). For
            // example, with c at the centre and r = 10, disc = 100 and s = ±10.
            float disc = rDot * rDot - (d.sqrMagnitude - r * r);
            // A discriminant of 1 or less, a miss or a chord under 2 m long, counts as no
            // crossing. Both outputs are set to c so the out parameters are assigned.
            if (disc <= 1f) { a = b = c; return false; }
            float s = Mathf.Sqrt(disc);
            // a is the entry point at s = −(d·dir) − √disc, and b is the exit. In the centred
            // example they are c − 10·dir and c + 10·dir.
            a = c + dir * (-rDot - s);
            b = c + dir * (-rDot + s);
            // Both ends are set to the arena centre's height, so lanes lie on the platform plane.
            a.y = b.y = CocoaArena.Center.y;
            return true;
        }

        // a 2.4m arrow with a flint tip and a fletched tail, riding its path
        static void FlyArrow(Vector3 from, Vector3 to, float time)
        {
            // The arrow is built along local +z, with the tip at +1.35 and the fletching at −1.1,
            // so LookRotation points the tip along the flight.
            var a = new GameObject("Arrow");
            Fx.Box(a.transform, Vector3.zero, new Vector3(0.15f, 0.15f, 2.4f), LogMat);   // shaft
            Fx.Box(a.transform, new Vector3(0f, 0f, 1.35f), new Vector3(0.45f, 0.45f, 0.5f), Fx.Mat(new Color(0.6f, 0.6f, 0.65f), 0.6f)); // tip
            Fx.Box(a.transform, new Vector3(0f, 0f, -1.1f), new Vector3(0.55f, 0.05f, 0.5f), Fx.Mat(Color.white, 0.2f)); // fletching
            Fx.NoShadows(a);
            // The orientation is fixed once at launch. The flight is a straight line, so it stays
            // correct the whole way.
            a.transform.rotation = Quaternion.LookRotation(to - from);
            // Mover leaves life at 0, so the arrow is destroyed the moment it reaches to.
            var m = a.AddComponent<Mover>(); m.from = from; m.to = to; m.duration = time;
        }

        // Two TNT blocks per target spot (up to six spots) are lobbed one after another,
        // land, swell and flash through a 2.5s fuse, then blow.
        sealed class TntToss : AttackScript
        {
            /// <summary>
            /// Each bomb flies for 0.8 s and then fuses for 2.5 s, so each explodes 3.3 s after its
            /// throw.
            /// </summary>
            const float Fuse = 2.5f, Flight = 0.8f;

            /// <summary>
            /// Per-bomb timing, in seconds from the attack's start: throw, landing, and explosion.
            /// </summary>
            sealed class Bomb
            {
                public GameObject go;
                public Vector3 from, to;
                public float throwAt, land, boom;
            }

            /// <summary>
            /// The bombs list drives the visuals in Frame and the explosion sound in Fixed. Damage
            /// is carried separately by the Strike each bomb adds.
            /// </summary>
            readonly List<Bomb> bombs = new List<Bomb>();
            /// <summary>
            /// last starts at 3 and grows to the latest boom. Duration adds 0.4 after it, so the
            /// attack never ends before the last explosion.
            /// </summary>
            float last = 3f;
            public override float Duration => last + 0.4f;

            /// <summary>
            /// Plans every bomb up front, with its landing spot, throw time and matching Strike.
            /// The visuals are created later, in Frame.
            /// </summary>
            public override void Enter()
            {
                Pose(CocoaAnimator.Pose.Bark, 1.6f, 0.5f);
                // A seeded attack rng, so the scatter follows the attack's seed.
                var rng = Rng(0);
                // Targets come from Points. With none, the single spot A is used.
                Vector3[] spots = Points.Length > 0 ? Points : new[] { A };
                int thrown = 0;
                // At most 6 spots and 2 bombs each, so up to 12 bombs. Each throw is 0.12 s after
                // the previous one.
                for (int i = 0; i < spots.Length && i < 6; i++)
                    for (int k = 0; k < 2; k++)
                    {
                        // the first lands near where the target is heading, the second further around
                        Vector3 vel = i < Velocities.Length ? Velocities[i] : Vector3.zero;
                        // Bomb k = 0 leads the target by its full velocity plus up to 2.5 m of
                        // scatter. Bomb k = 1 uses 40% of the lead and lands 6 to 9 m away.
                        Vector3 at = spots[i] + vel * (k == 0 ? 1f : 0.4f)
                            + Quaternion.Euler(0f, Range(rng, 0f, 360f), 0f) * Vector3.forward * (k == 0 ? Range(rng, 0f, 2.5f) : Range(rng, 6f, 9f));
                        // With one spot, the throws come at 0.5 and 0.62 s. With 12 bombs, the
                        // last throw is at 0.5 + 11 × 0.12 = 1.82 s.
                        var bomb = new Bomb { to = OnPlatform(Ground(at), 4f), throwAt = 0.5f + thrown * 0.12f };
                        // Landing and boom follow from the throw. The last of 12 bombs lands at
                        // 2.62 s and blows at 5.12 s, so Duration becomes 5.52.
                        bomb.land = bomb.throwAt + Flight;
                        bomb.boom = bomb.land + Fuse;
                        last = Mathf.Max(last, bomb.boom);
                        bombs.Add(bomb);
                        // A 7 m, coef 3.5 strike at each bomb's boom. Its telegraph shows 0.2 s
                        // before the block lands.
                        Strikes.Add(new Strike
                        {
                            At = bomb.boom,
                            Pos = bomb.to,
                            Radius = 7f,
                            Coef = 3.5f,
                            Color = TntRed,
                            Shown = bomb.land - 0.2f,
                            OnImpact = delegate (Vector3 p)
                            {
                                Vfx.Burst(p + Vector3.up * 2f, new Color(0.3f, 0.3f, 0.3f), new Color(1f, 0.6f, 0.2f), 50, new Vector2(6f, 16f), new Vector2(0.8f, 2f), new Vector2(0.6f, 1.4f));
                            },
                        });
                        // thrown counts bombs across all spots, so the throw stagger runs through
                        // the whole salvo, not per spot.
                        thrown++;
                    }
            }

            /// <summary>
            /// Animates each bomb each frame from t alone: the lob, then the fuse swell and blink,
            /// then removal at boom.
            /// </summary>
            public override void Frame(float t)
            {
                foreach (var b in bombs)
                {
                    // Before its throw, a bomb has no object yet. At or after boom, its object is
                    // destroyed and cleared.
                    if (t < b.throwAt || t >= b.boom)
                    {
                        if (b.go && t >= b.boom) { UnityEngine.Object.Destroy(b.go); b.go = null; }
                        continue;
                    }
                    // The TNT object is created on the first frame after the throw time. Its start
                    // point, from Mouth(), is read at that moment.
                    if (!b.go)
                    {
                        b.go = Keep(Tnt());
                        b.from = Mouth();
                    }
                    if (t < b.land)
                    {
                        // tumbling lob, 10m high at its peak
                        float u = Mathf.Clamp01((t - b.throwAt) / Flight);
                        // The arc is a straight lerp plus a parabola 40·u·(1−u), which peaks at 10
                        // m when u = 0.5. The end point is 1.1 m up so the 2.2 m block rests on
                        // the ground.
                        b.go.transform.position = Vector3.Lerp(b.from, b.to + Vector3.up * 1.1f, u) + Vector3.up * 10f * 4f * u * (1f - u);
                        // The block spins one full turn on X and 200 degrees on Y over the flight.
                        b.go.transform.rotation = Quaternion.Euler(u * 360f, u * 200f, 0f);
                    }
                    else
                    {
                        // fuse: the block swells and its flash blinks faster and faster
                        float f = Mathf.Clamp01((t - b.land) / Fuse);
                        // After landing, position and rotation are pinned each frame so the tumble
                        // from the final flight frame does not carry over.
                        b.go.transform.position = b.to + Vector3.up * 1.1f;
                        b.go.transform.rotation = Quaternion.identity;
                        // Scale grows with f², up to 1.18 at the boom, so most of the swell comes
                        // near the end.
                        b.go.transform.localScale = Vector3.one * (1f + 0.18f * f * f);
                        var flash = b.go.transform.Find("Flash");
                        // The blink rate rises from 7 to 37 rad/s as the fuse burns. The shell is
                        // on while the sine is above 0.2, which is a little under half of each
                        // cycle.
                        if (flash) flash.gameObject.SetActive(Mathf.Sin((t - b.land) * (7f + 30f * f)) > 0.2f);
                    }
                }
            }

            /// <summary>
            /// Keeps the boss still, turns it toward A for the first 1.6 s, barks at 0.5 s and
            /// plays the explosion sound at a boom.
            /// </summary>
            public override void Fixed(float t)
            {
                Stop();
                // Face(A, 240f) runs every tick while t is under 1.6.
                if (t < 1.6f) Face(A, 240f);
                if (Passed(0.5f)) Bark(0.9f, 1.2f, false);
                // The loop returns after the first bomb whose boom just passed. Booms in the same
                // tick share one sound.
                foreach (var b in bombs)
                    if (Passed(b.boom)) { Sound("Play_vagrant_R_explode"); return; }
            }
        }

        /// <summary>
        /// Marks 3 or 4 spots near the targets, then, 1.1 s in, bursts dirt there. On the server it
        /// summons a creeper at each spot.
        /// </summary>
        sealed class CreeperCall : AttackScript
        {
            /// <summary>
            /// Spot positions are fixed in Enter, and Fixed uses them for both the effect and the
            /// summons.
            /// </summary>
            readonly List<Vector3> spots = new List<Vector3>();
            public override float Duration => 2f;
            /// <summary>
            /// The summon at 1.1 s comes well inside the 2 s duration.
            /// </summary>
            public override void Enter()
            {
                Pose(CocoaAnimator.Pose.Bark, 1.4f, 0.5f);
                var rng = Rng(0);
                // F is 1 at night (from Prepare), giving 4 creepers instead of 3.
                int want = 3 + (F > 0.5f ? 1 : 0);
                for (int i = 0; i < want; i++)
                {
                    // Spots cycle through Points. With 2 points and 4 creepers, points 0, 1, 0, 1
                    // are used, each with its own 11 to 15 m offset.
                    Vector3 at = Points.Length > 0 ? Points[i % Points.Length] : A;
                    // Each spot is grounded and passed through OnPlatform with 22.
                    spots.Add(OnPlatform(Ground(at + Quaternion.Euler(0f, Range(rng, 0f, 360f), 0f) * Vector3.forward * Range(rng, 11f, 15f)), 22f));
                }
                // A green ground marker telegraphs each spot from Enter onward.
                foreach (var p in spots) Keep(Fx.Marker(p, 2.5f, CreeperGreen));
            }
            /// <summary>
            /// Holds the boss and faces it toward A. After 1.1 s it plays the spawn effect, and on
            /// the server it summons the creepers.
            /// </summary>
            public override void Fixed(float t)
            {
                Stop();
                Face(A, 200f);
                if (Passed(0.3f)) Bark(1f, 0.9f, false);
                // Nothing below this line runs until 1.1 s have passed.
                if (!Passed(1.1f)) return;
                foreach (var p in spots)
                    Vfx.Burst(p + Vector3.up, new Color(0.45f, 0.32f, 0.2f), CreeperGreen, 40, new Vector2(4f, 10f), new Vector2(0.5f, 1.2f), new Vector2(0.5f, 1f));
                // The bursts play on every machine, while the summons come only from the server.
                if (!Server) return;
                var host = GauntletHost.Instance;
                var ctx = host ? host.Ctx : null;
                // If the host context is gone, or has moved to another realm, no creepers are
                // spawned.
                if (ctx == null || ctx.Realm != Realm) return;
                // The summons go through the host context and use the same MinionKind.Bomber as
                // the server's own night creepers.
                foreach (var p in spots) ctx.Summon(MinionKind.Bomber, p);
            }
        }

        // A ring of cobblestone rises out of the ground around each spot, an anvil falls
        // on the spot's centre at 2.7s, and the ring sinks back.
        sealed class AnvilDrop : AttackScript
        {
            // rise 0.35-0.80, hold until 2.95, sink by 3.4
            const float RiseAt = 0.35f, RiseTime = 0.45f, DropAt = 2.7f, Sink = 0.45f;
            /// <summary>
            /// blocks and rest are parallel lists: index i holds a cobble block and its raised
            /// resting position.
            /// </summary>
            readonly List<GameObject> blocks = new List<GameObject>();
            readonly List<Vector3> rest = new List<Vector3>();
            /// <summary>
            /// Duration 3.4 matches the end of the sink: DropAt 2.7 + 0.25 + Sink 0.45.
            /// </summary>
            public override float Duration => 3.4f;

            /// <summary>
            /// For each spot (up to six, or A alone), builds a 12-block cobble ring and a
            /// falling-anvil Strike at its centre.
            /// </summary>
            public override void Enter()
            {
                Pose(CocoaAnimator.Pose.AuraFarm, 1.4f, 0.5f);
                Vector3[] spots = Points.Length > 0 ? Points : new[] { A };
                for (int i = 0; i < spots.Length && i < 6; i++)
                {
                    // Each ring centre is grounded and passed through OnPlatform with 10.
                    Vector3 at = OnPlatform(Ground(spots[i]), 10f);
                    // Twelve blocks at 30 degree steps on a 5.4 m radius. The anvil strike's 4.2 m
                    // radius lies inside the ring.
                    for (int k = 0; k < 12; k++)
                    {
                        float ang = k * 30f;
                        // Resting centres are raised 1.3 m, so the 2.6 m blocks sit on the ground
                        // once fully risen.
                        Vector3 p = at + new Vector3(Mathf.Cos(ang * Mathf.Deg2Rad), 0f, Mathf.Sin(ang * Mathf.Deg2Rad)) * 5.4f + Vector3.up * 1.3f;
                        // Blocks face outward from the ring centre (yaw -90-ang) and start buried
                        // 2.7 below rest. Frame raises them.
                        var g = Keep(Fx.Box(null, p + Vector3.down * 2.7f, Vector3.one * 2.6f, CobbleMat, Quaternion.Euler(0f, -90f - ang, 0f), true));
                        // The block and its resting point are added at the same index, which Frame
                        // relies on.
                        blocks.Add(g);
                        rest.Add(p);
                    }
                    // Each spot gets a strike at DropAt with radius 4.2 and coef 4.5, telegraphed
                    // from RiseAt. The Anvil builder supplies the falling visual, with a fall
                    // height of 38.
                    Strikes.Add(new Strike
                    {
                        At = DropAt,
                        Pos = at,
                        Radius = 4.2f,
                        Coef = 4.5f,
                        Color = new Color(0.75f, 0.75f, 0.8f),
                        Shown = RiseAt,
                        Visual = Anvil,
                        FallHeight = 38f,
                        Travel = 0.75f,
                        KeepVisual = true,
                        OnImpact = delegate (Vector3 p)
                        {
                            Vfx.Burst(p + Vector3.up, new Color(0.5f, 0.5f, 0.5f), Color.white, 50, new Vector2(5f, 12f), new Vector2(0.5f, 1.2f), new Vector2(0.5f, 1f));
                        },
                    });
                }
            }

            /// <summary>
            /// Moves every ring block from t alone, so the rise and sink are the same on every
            /// machine for a given t.
            /// </summary>
            public override void Frame(float t)
            {
                // The rise eases in over 0.35 to 0.80 s. At t = 0.575, up is 0.5.
                float up = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - RiseAt) / RiseTime));
                // The sink runs linearly over 2.95 to 3.40 s, 0.25 s after the anvil lands.
                float down = Mathf.Clamp01((t - DropAt - 0.25f) / Sink);
                // The offset is 2.7 × (1 − up + down): 2.7 below at t = 0, at rest from 0.8 to
                // 2.95, and back to 2.7 below at 3.4.
                for (int i = 0; i < blocks.Count; i++)
                    if (blocks[i]) blocks[i].transform.position = rest[i] + Vector3.down * 2.7f * (1f - up + down);
            }

            /// <summary>
            /// Holds the boss facing A. At RiseAt it barks and plays the attack sound, and at
            /// DropAt it plays the impact sound.
            /// </summary>
            public override void Fixed(float t)
            {
                Stop();
                Face(A, 200f);
                // The rise sound uses the beetle queen attack clip.
                if (Passed(RiseAt)) { Bark(1f, 0.8f, false); Sound("Play_beetle_queen_attack1"); }
                if (Passed(DropAt)) Sound("Play_merc_sword_impact");
            }
        }

        /// <summary>
        /// Fires two staggered volleys of parallel arrow corridors across the platform along the
        /// line from B to A.
        /// </summary>
        sealed class ArrowVolley : AttackScript
        {
            /// <summary>
            /// The second volley's last corridor fires at 3.1 s, inside the 3.4 s duration.
            /// </summary>
            public override float Duration => 3.4f;
            /// <summary>
            /// Sets up every corridor as a Lane in Enter, with its own fire time and arrow visuals.
            /// </summary>
            public override void Enter()
            {
                Pose(CocoaAnimator.Pose.Bark, 1.2f, 0.5f);
                // The corridor direction is the flattened B-to-A vector. Corridors run along it,
                // so each one lies in that direction.
                Vector3 dir = Flat(A - B);
                // If A and B are within 1 m, the direction falls back to a yaw taken from Seed %
                // 360.
                if (dir.sqrMagnitude < 1f) dir = Quaternion.Euler(0f, Seed % 360, 0f) * Vector3.forward;
                dir.Normalize();
                // side is horizontal and perpendicular to dir. Corridor offsets are measured along
                // it.
                var side = Vector3.Cross(Vector3.up, dir);
                // A coin flip from the attack rng decides which side fires first.
                bool flip = Rng(0).Next(2) == 0;
                // two staggered volleys, eight corridors each
                for (int v = 0; v < 2; v++)
                    for (int i = 0; i < 8; i++)
                    {
                        // Volley 0 offsets are −28, −20 ... +28 m. Volley 1 shifts them by 4 to
                        // −24 ... +32, so it fills the gaps between the first volley's lanes.
                        float off = (i - 3.5f) * 8f + v * 4f; // corridor spacing across the lane direction
                        // the corridor runs rim to rim along dir, offset sideways from the target
                        if (!Chord(Ground(A) + side * off, dir, PlatformR - 3f, out Vector3 ca, out Vector3 cb)) continue;
                        int order = flip ? 7 - i : i; // flip fires the corridors from the other side first
                        float dt = (v == 0 ? 1.3f : 2.4f) + order * 0.1f; // ripple across the corridors over ~0.7s
                        // When a lane fires, three arrows fly its full length at heights 1.2, 1.7
                        // and 2.2 m. They take 0.45, 0.53 and 0.61 s, so they arrive staggered.
                        System.Action<Vector3, Vector3> fly = delegate (Vector3 a, Vector3 b)
                        {
                            for (int k = 0; k < 3; k++)
                                FlyArrow(a + Vector3.up * (1.2f + k * 0.5f), b + Vector3.up * (1.2f + k * 0.5f), 0.45f + k * 0.08f);
                        };
                        // Lanes are 1.5 m wide with coef 2.4 and no explosion. Volley 0 is
                        // telegraphed from 0.3 s and volley 1 from 1.35 s, each about a second
                        // before its first corridor fires.
                        Lanes.Add(new Lane
                        {
                            From = ca,
                            To = cb,
                            Width = 1.5f,
                            Coef = 2.4f,
                            At = dt,
                            Shown = v == 0 ? 0.3f : 1.35f,
                            Color = new Color(0.9f, 0.85f, 0.7f),
                            Boom = false,
                            OnFire = fly,
                        });
                    }
            }

            /// <summary>
            /// Keeps the boss still and facing A, and it barks just before each volley.
            /// </summary>
            public override void Fixed(float t)
            {
                Stop();
                // Face(A, 200f) runs every tick for the whole attack.
                Face(A, 200f);
                // a bark as each volley starts
                if (Passed(1.2f) || Passed(2.3f)) { Bark(0.7f, 1.4f, false); Sound("Play_merc_sword_impact"); }
            }
        }
    }
}
