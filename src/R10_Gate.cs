/*
 * Runs a boss realm themed as a tabletop dice game, covering the arena, sky and boss dressing, a
 * server-driven Skill Check loop, and four dice-rolled boss attacks. On the server, damage that
 * players deal to the boss builds an Inspiration level in the shared net state. A timer
 * periodically spawns an altar prop and switches the net step to the check phase. Interacting with
 * the altar rolls d20 plus Inspiration against DC 15, then either holds and damages the boss or
 * weakens every player. Each attack gets a d20 roll in Prepare, carried in the attack's F value,
 * which scales its damage and radius or turns it into a Fumble.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using CocoaBoss.States;

namespace CocoaBoss
{
    /// <summary>R10: BARKUR's GATE 3 — Cocoa is a Mind Flea-er.
    /// Every attack of his rolls a d20: low rolls miss (weaker), a natural 20
    /// crits (stronger and wider), and a natural 1 is a Fumble that trips him.
    /// The Skill Check: the players earn Inspiration by damaging Cocoa; at the
    /// altar d20+Inspiration vs DC 15 holds him with Hold Monster, and a natural
    /// 20 is a Critical Success. Fail and everyone gets Tadpoled (weakened).</summary>
    public class R10_Gate : Realm
    {
        /// <summary>
        /// Slot indices into the replicated float array, net.f, and int array, net.i; the HUD, the
        /// server loop and OnInteract must agree on them.
        /// </summary>
        const int F_AltarLeft = 0;
        const int I_Insp = 0, I_LastNat = 1, I_LastTotal = 2, I_LastResult = 3, I_Checks = 4;
        /// <summary>
        /// Values of net.step: StepRoam waits for the timer, and StepCheck means an altar exists
        /// and can be used.
        /// </summary>
        const int StepRoam = 0, StepCheck = 1;
        /// <summary>
        /// Event ids passed to ctx.Event and dispatched in OnEvent on every machine for visuals
        /// only.
        /// </summary>
        const int EvAltar = 1, EvCheck = 2, EvTimeout = 3, EvHold = 4, EvTadpole = 5;
        /// <summary>
        /// Result codes stored in net.i[I_LastResult]; 0 means no check has been rolled, so
        /// ResultName returns an empty string for it.
        /// </summary>
        const int ResSuccess = 1, ResNat20 = 2, ResFail = 3;
        /// <summary>
        /// Attack kind that MakeAttack's default branch turns into Fumble; PickAttack never returns
        /// it, so only Prepare sets it, on a natural 1.
        /// </summary>
        const int KindFumble = 3;

        static readonly Color Purple = new Color(0.6f, 0.3f, 0.9f), Gold = new Color(1f, 0.82f, 0.3f);
        static readonly Color Parchment = new Color(0.93f, 0.86f, 0.68f), Fire = new Color(1f, 0.5f, 0.15f);
        static readonly Color Arcane = new Color(0.78f, 0.55f, 1f), Tadpole = new Color(0.55f, 0.9f, 0.5f), Fail = new Color(1f, 0.3f, 0.3f);

        public override string Title => "Barkur's Gate 3";
        public override string Inspiration => "Baldur's Gate 3";
        public override string BossName => "Cocoa, the Mind Flea-er";
        public override string Intro =>
            "Watch his attack rolls: low rolls miss, a natural 1 trips him. " +
            "Hurt him to earn Inspiration, then roll the Skill Check at the altar " +
            "(d20 + Inspiration vs DC 15) to HOLD MONSTER.";
        public override Color Theme => Purple;

        public override RealmPalette Palette => RealmPalette.Make(
            new Color(0.08f, 0.03f, 0.18f), new Color(0.42f, 0.22f, 0.58f), new Color(0.16f, 0.08f, 0.22f),
            new Color(0.85f, 0.78f, 1.05f), 0.8f, new Color(0.92f, 0.82f, 1f));

        /// <summary>
        /// Seconds between a resolved check and the next altar, seconds an altar stays open, and
        /// the target number the total must reach.
        /// </summary>
        const float CheckEvery = 30f, CheckTime = 15f, DC = 15f;
        /// <summary>
        /// Static so BuildSet and UpdateSet, or BuildCocoaExtras and UpdateCocoaExtras, share them;
        /// each Build call clears its list before refilling it.
        /// </summary>
        static readonly List<Light> candles = new List<Light>();
        static readonly List<Transform> tentacleSegs = new List<Transform>();
        /// <summary>
        /// Server-only timing and damage tally: the time the next altar appears, the time the open
        /// altar times out, and player damage on the boss since the last check.
        /// </summary>
        float nextCheck, altarEnds, dealt;
        /// <summary>
        /// testCount cycles AutoTest through three scripted outcomes; forcedNat is read once by
        /// OnInteract and then reset to 0.
        /// </summary>
        int forcedNat, testCount;     // auto-test: forces the next Skill Check roll

        // ---------------- die ----------------
        static GameObject D20(Transform parent, Vector3 pos, float radius, Material a, Material b)
        {
            // The golden ratio; the twelve points below are the corners of three perpendicular
            // golden rectangles, which are the vertices of an icosahedron.
            float phi = (1f + Mathf.Sqrt(5f)) * 0.5f;
            Vector3[] v = {
                new Vector3(-1, phi, 0), new Vector3(1, phi, 0), new Vector3(-1, -phi, 0), new Vector3(1, -phi, 0),
                new Vector3(0, -1, phi), new Vector3(0, 1, phi), new Vector3(0, -1, -phi), new Vector3(0, 1, -phi),
                new Vector3(phi, 0, -1), new Vector3(phi, 0, 1), new Vector3(-phi, 0, -1), new Vector3(-phi, 0, 1)
            };
            // Every vertex has length sqrt(1 + phi²), about 1.902, so multiplying by k puts every
            // corner on a sphere of the requested radius.
            float k = radius / v[0].magnitude;
            var mb = new MeshBuilder();
            int flip = 0;
            // Builds the 20 faces by finding every triple of vertices that are pairwise at
            // distance 2, the icosahedron's edge length in these unscaled coordinates. Requiring i
            // < j < k2 makes each triangle appear exactly once.
            for (int i = 0; i < 12; i++)
                for (int j = i + 1; j < 12; j++)
                {
                    if (Mathf.Abs((v[i] - v[j]).magnitude - 2f) > 0.01f) continue;
                    for (int k2 = j + 1; k2 < 12; k2++)
                    {
                        if (Mathf.Abs((v[i] - v[k2]).magnitude - 2f) > 0.01f) continue;
                        if (Mathf.Abs((v[j] - v[k2]).magnitude - 2f) > 0.01f) continue;
                        Vector3 c = (v[i] + v[j] + v[k2]).normalized;
                        // The normalized centroid is passed as the face's outward direction. Faces
                        // alternate between the two materials in discovery order, so the colouring
                        // does not follow the die's geometry.
                        mb.Fan(new[] { v[i] * k, v[j] * k, v[k2] * k }, c, (flip++) % 2 == 0 ? a : b);
                    }
                }
            var go = mb.Spawn("D20", parent, false);
            go.transform.localPosition = pos;
            return go;
        }

        /// <summary>
        /// Tints a roll for display: 20 or more is gold, 1 or less is red, 10–19 is white, and 2–9,
        /// the range DiceAttack treats as a miss, is grey.
        /// </summary>
        static Color RollColor(int roll)
        {
            if (roll >= 20) return Gold;
            if (roll <= 1) return Fail;
            return roll >= 10 ? Color.white : new Color(0.7f, 0.7f, 0.75f);
        }

        // ---------------- set ----------------
        static Texture2D gridTex;
        static Texture2D GridTex()
        {
            // Cached in a static field, so the texture is generated only once per process, however
            // many times the set is rebuilt.
            if (gridTex) return gridTex;
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            { wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear };
            gridTex = t;
            // A fixed seed makes the paper grain identical on every build and every machine.
            var rnd = new System.Random(10);
            Color[] px = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    var c = Color.Lerp(new Color(0.9f, 0.82f, 0.62f), new Color(0.97f, 0.91f, 0.75f),
                        (float)rnd.NextDouble() * 0.6f + Mathf.PerlinNoise(x * 0.08f, y * 0.08f) * 0.4f);
                    // Darkening only column 0 and row 0 leaves a one-pixel line on two edges of
                    // each tile; with Repeat wrapping these join into a grid of lines across the
                    // floor.
                    if (x == 0 || y == 0) c = Color.Lerp(c, new Color(0.45f, 0.33f, 0.2f), 0.45f);
                    px[y * 64 + x] = c;
                }
            t.SetPixels(px);
            t.Apply();
            return t;
        }

        /// <summary>
        /// Scales the array in place and returns the same array, so the caller can assign it
        /// straight back to the mesh.
        /// </summary>
        static Vector2[] ScaleUVs(Vector2[] uv, float k)
        {
            for (int i = 0; i < uv.Length; i++) uv[i] = uv[i] * k;
            return uv;
        }

        static float Rf(System.Random r, float lo, float hi) => lo + (float)r.NextDouble() * (hi - lo);

        public override void BuildSet(Transform root, System.Random rng)
        {
            // The list is static, so it is emptied here to stop lights from an earlier build being
            // flickered after they are destroyed.
            candles.Clear();
            // parchment sheet under everything
            var sheet = Fx.Disc(root, Vector3.up * 0.05f, R - 0.4f,
                Fx.Tex("R10_Parchment", GridTex(), Color.white, 0.1f), 72);
            var sm = sheet.GetComponent<MeshFilter>().sharedMesh;
            // Mesh.uv returns a copy, so the scaled array has to be assigned back; a factor of 40
            // repeats the grid texture forty times across the disc.
            sm.uv = ScaleUVs(sm.uv, 40f);
            // outer border + inner gold circle
            Fx.FlatRing(root, Vector3.up * 0.07f, R - 0.5f, 2.5f, Fx.Mat(new Color(0.45f, 0.3f, 0.18f), 0.2f), 72);
            Fx.FlatRing(root, Vector3.up * 0.07f, 30f, 0.6f, Fx.Mat(Gold, 0.4f, 0.8f), 60);

            // ---- bookshelves round the rim ----
            var wood = Fx.Mat(new Color(0.42f, 0.4f, 0.45f), 0.15f);
            var glow = Fx.Mat(Arcane, 0.4f, 2.5f);
            // Twelve slots 30° apart, starting at 15°. The filter drops the slots at 75° and 105°,
            // so ten shelves stand and two leave a gap in the ring.
            for (int a = 0; a < 12; a++)
            {
                float ang = a * 30f + 15f;
                if (ang > 55f && ang < 125f) continue;
                var p = Polar(ang, 97f, 0f);
                float h = Rf(rng, 9f, 14f);
                var shelf = Fx.Box(root, p + Vector3.up * h * 0.5f, new Vector3(3f, h, 1.8f), wood,
                    Quaternion.LookRotation(Center - p) * Quaternion.Euler(Rf(rng, -4f, 4f), 0f, Rf(rng, -5f, 5f)), true);
                for (int s = 0; s < 3; s++)
                    Fx.Box(shelf.transform, new Vector3(0f, -h * 0.25f + s * 1.6f, 0.92f), new Vector3(0.9f, 0.25f, 0.05f), glow,
                        Quaternion.Euler(0, 0, s * 37f), false);
            }

            // ---------------- candle clusters ----------------
            var page = Fx.Mat(new Color(0.96f, 0.92f, 0.8f), 0.3f);
            var flame = Fx.Glow(new Color(1f, 0.75f, 0.35f, 0.9f));
            // Fourteen clusters of three candles each at random angles and 58–84 from the centre;
            // only the one light per cluster is kept for flickering.
            for (int i = 0; i < 14; i++)
            {
                var at = Polar(Rf(rng, 0f, 360f), Rf(rng, 58f, 84f), 0f);
                var cluster = new GameObject("Candles").transform;
                cluster.SetParent(root, false);
                cluster.position = at;
                for (int c = 0; c < 3; c++)
                {
                    var off = new Vector3(Rf(rng, -1f, 1f), 0f, Rf(rng, -1f, 1f));
                    float h = Rf(rng, 0.8f, 2f);
                    float w = Rf(rng, 0.25f, 0.4f);
                    Fx.Cyl(cluster, off, w, w, h, page, 8);
                    Fx.Egg(cluster, off + Vector3.up * (h + 0.3f), new Vector3(0.18f, 0.35f, 0.18f), flame, null, 5, 6);
                }
                candles.Add(Fx.Light(cluster, new Vector3(0f, 2.6f, 0f), new Color(1f, 0.7f, 0.35f), 12f, 2.5f));
            }

            // ---------------- stacked tomes ----------------
            var tomeColors = new [] {
                new Color(0.5f, 0.12f, 0.12f), new Color(0.15f, 0.25f, 0.5f),
                new Color(0.2f, 0.4f, 0.2f), new Color(0.35f, 0.2f, 0.45f),
                new Color(0.45f, 0.3f, 0.15f)
            };
            var pageMat = Fx.Mat(new Color(0.95f, 0.92f, 0.82f), 0.1f);
            for (int i = 0; i < 6; i++)
            {
                var pos = Polar(i * 60f + 30f + Rf(rng, -8f, 8f), Rf(rng, 84f, 90f), 0f);
                var tomeAll = new GameObject("Tomes").transform;
                tomeAll.SetParent(root, false);
                tomeAll.position = pos;
                tomeAll.rotation = Quaternion.Euler(0f, Rf(rng, 0f, 360f), 0f);

                // Two to four tomes per stack, since rng.Next(3) yields 0–2. yEnd accumulates each
                // tome's height so the next tome sits on top of it.
                int layers = 2 + rng.Next(3);
                float yEnd = 0f;
                for (int L = 0; L < layers; L++)
                {
                    // one tome: colored cover, cream page stack, gold spine band
                    float layerH = Rf(rng, 1f, 1.6f);
                    var tome = new GameObject("Tome").transform;
                    tome.SetParent(tomeAll, false);
                    tome.localPosition = new Vector3(0f, yEnd + layerH * 0.5f, 0f);
                    tome.localRotation = Quaternion.Euler(0f, Rf(rng, -18f, 18f), 0f);
                    Fx.Box(tome, Vector3.zero, new Vector3(5.2f, layerH, 7f),
                        Fx.Mat(tomeColors[rng.Next(tomeColors.Length)], 0.3f), null, false);
                    Fx.Box(tome, new Vector3(0.15f, 0f, 0f), new Vector3(5f, layerH * 0.8f, 7.06f), pageMat, null, false);
                    Fx.Box(tome, new Vector3(-2.62f, 0f, 0f), new Vector3(0.06f, layerH * 0.4f, 3f), Fx.Mat(Gold, 0.5f, 0.6f), null, false);
                    yEnd += layerH;
                }
                // one world-layer collider for the whole stack
                var tomeWall = new GameObject("TomeCollider") { layer = LayerIndex.world.intVal };
                tomeWall.transform.SetParent(tomeAll, false);
                tomeWall.transform.localPosition = new Vector3(0f, yEnd * 0.5f, 0f);
                tomeWall.AddComponent<BoxCollider>().size = new Vector3(5.6f, yEnd, 7f);
            }

            // ---------------- the Nautiloid: crashed at the edge ----------------
            var ship = new GameObject("CrashedShip").transform;
            ship.SetParent(root, false);
            ship.position = Center + new Vector3(0f, 0f, 100f);
            var hull = Fx.Mat(new Color(0.42f, 0.24f, 0.5f), 0.55f);
            var hullDark = Fx.Mat(new Color(0.25f, 0.12f, 0.3f), 0.4f);
            Fx.Egg(ship, new Vector3(0f, 6f, 0f), new Vector3(26f, 9f, 13f), hull,
                Quaternion.Euler(10f, 15f, -9f), 10, 18, 0.06f, 3);
            for (int r = 0; r < 5; r++)   // hull plates
                Fx.Hoop(ship, new Vector3(-16f + r * 8f, 7f + Mathf.Sin(r) * 1.5f, 0f),
                    9f - Mathf.Abs(r - 2) * 1.6f, 0.9f, hullDark,
                    Quaternion.Euler(0f, 105f, -9f));
            Fx.Egg(ship, new Vector3(18f, 9f, -6f), new Vector3(3f, 2f, 1f), Fx.Glow(new Color(0.85f, 0.6f, 1f, 0.8f)),
                Quaternion.Euler(0f, 15f, 0f));      // glowing crack
            Fx.Light(ship, new Vector3(16f, 10f, -8f), Arcane, 40f, 3f);
            // tentacles reaching out of the hull
            var tent = Fx.Mat(new Color(0.55f, 0.3f, 0.6f), 0.5f);
            // Seven tentacles of six limb segments each. Each segment starts where the previous
            // one ended and steps down and outward, and its radius shrinks by 0.82 per segment.
            for (int t = 0; t < 7; t++)
            {
                var mb = new MeshBuilder();
                var a = new Vector3(-20f + t * 6.5f, 4f, -6f + Rf(rng, -2f, 2f));
                float r = 1.3f;
                float sway = Rf(rng, -1f, 1f);
                for (int s = 0; s < 6; s++)
                {
                    var b = a + new Vector3(sway * 2f, -0.7f - s * 0.1f, -3f - s * 0.6f);
                    // Keeps the chain above the floor: the y step grows from 0.7 to 1.2 per
                    // segment, so without the clamp later segments from y 4 would dip below 0.
                    if (b.y < 0.4f) b.y = 0.4f;
                    mb.Limb(a, b, r, r * 0.82f, tent, 8);
                    a = b;
                    r *= 0.82f;
                }
                mb.Spawn("Tentacle", ship, false);
            }
            var hullWall = new GameObject("ShipCollider") { layer = LayerIndex.world.intVal };
            hullWall.transform.SetParent(ship, false);
            hullWall.transform.localPosition = new Vector3(0f, 5f, 0f);
            hullWall.transform.localRotation = Quaternion.Euler(0f, 15f, 0f);
            hullWall.AddComponent<BoxCollider>().size = new Vector3(40f, 10f, 16f);
        }

        public override void UpdateSet(Transform root, float t)
        {
            // Flickers each candle light between roughly 0.75× and 1.1× of the base intensity 2.5.
            // The i * 1.7 offset samples a different noise row per candle so they do not pulse in
            // step, and destroyed lights are skipped.
            for (int i = 0; i < candles.Count; i++)
                if (candles[i]) candles[i].intensity = 2.5f * (0.75f + 0.35f * Mathf.PerlinNoise(t * 6f, i * 1.7f));
        }

        public override void BuildSkyDecor(Transform decor, float R)
        {
            // Sky elements are placed as directions times a fraction of R, so the whole backdrop
            // scales with the sky radius passed in.
            var d20 = D20(decor, new Vector3(-0.45f, 0.42f, 0.79f).normalized * R * 0.66f, R * 0.07f,
                Fx.Glow(new Color(0.65f, 0.4f, 0.95f, 0.85f)), Fx.Glow(new Color(0.85f, 0.65f, 1f, 0.85f)));
            var ds = d20.AddComponent<Spin>();
            ds.axis = new Vector3(0.3f, 1f, 0.2f);
            ds.speed = 6f;
            Fx.Text(decor, d20.transform.localPosition * 0.88f, "20", Gold, R * 0.04f, true);
            // Mind Flea-er's Nautiloid hanging in the sky
            var ship = new GameObject("SkyShip").transform;
            ship.SetParent(decor, false);
            ship.localPosition = new Vector3(0.6f, 0.3f, -0.74f).normalized * R * 0.68f;
            var m = Fx.Glow(new Color(0.35f, 0.18f, 0.42f, 0.9f));
            Fx.Egg(ship, Vector3.zero, new Vector3(R * 0.06f, R * 0.02f, R * 0.03f), m, Quaternion.Euler(0f, 30f, 8f));
            for (int t = 0; t < 6; t++)
                Fx.Cyl(ship, new Vector3((t - 2.5f) * R * 0.015f, -R * 0.01f, 0f),
                    R * 0.003f, R * 0.001f, R * (0.03f + 0.01f * (t % 3)), m, 6, rot: Quaternion.Euler(180f + (t - 2.5f) * 6f, 0, 0));
            ship.gameObject.AddComponent<Bob>().amplitude = R * 0.008f;
            // low clouds
            var rf = new System.Random(10);
            var cloud = Fx.Glow(new Color(0.55f, 0.35f, 0.7f, 0.5f));
            for (int i = 0; i < 10; i++)
            {
                Vector3 dir = Quaternion.Euler(-Rf(rf, 4f, 20f), Rf(rf, 0f, 360f), 0f) * Vector3.forward;
                var cl = new GameObject("Cloud").transform;
                cl.SetParent(decor, false);
                cl.localPosition = dir * R * 0.7f;
                for (int k = 0; k < 4; k++)
                    Fx.Ball(cl, new Vector3(k * R * 0.022f, Rf(rf, 0f, 1f) * R * 0.008f, 0f),
                        R * Rf(rf, 0.016f, 0.026f), cloud, 6, 10);
            }
            // stars behind everything
            var star = Fx.Glow(new Color(1f, 0.95f, 1f, 0.9f));
            for (int i = 0; i < 40; i++)
            {
                // Pitches between 20° and 85° keep stars in the upper sky, while clouds use 4°–20°
                // to stay near the horizon.
                Vector3 dir = Quaternion.Euler(-Rf(rf, 20f, 85f), Rf(rf, 0f, 360f), 0f) * Vector3.forward;
                Fx.Ball(decor, dir * R * 0.72f, R * Rf(rf,   0.002f, 0.004f), star, 4, 6);
            }
        }

        public override Material CocoaMaterial(Material m, MatInfo info)
        {
            // Eyes become emissive white, brighter where the part is flagged as a glint; mouth and
            // dark parts get fixed purples, and every other part is its own colour blended 60%
            // toward lavender.
            if (info.Eye) return Fx.Mat(Color.white, 0.9f, Color.white, info.Glint ? 6f : 4f);
            if (info.Mouth) return Fx.Mat(new Color(0.55f, 0.2f, 0.45f), 0.5f);
            if (info.Dark) return Fx.Mat(new Color(0.2f, 0.08f, 0.28f), 0.5f);
            return Fx.Mat(Color.Lerp(info.Color, new Color(0.72f, 0.55f, 0.92f), 0.6f), 0.4f, new Color(0.5f, 0.25f, 0.7f), 0.25f);
        }

        public override void BuildCocoaExtras(Transform extras, CocoaParts parts)
        {
            // Static list refilled here and read by UpdateCocoaExtras, which assumes exactly four
            // consecutive entries per tentacle.
            tentacleSegs.Clear();
            Vector3 c = parts.HeadCenter;
            var tentMat = Fx.Mat(new Color(0.62f, 0.4f, 0.75f), 0.55f, new Color(0.4f, 0.15f, 0.55f), 0.3f);
            // jaw tentacles framing the chin; tips sway (Mind Flea-ers have beards)
            float[] tx = { -1.05f, -0.35f, 0.35f, 1.05f };
            for (int i = 0; i < tx.Length; i++)
            {
                var root = new GameObject("Tentacle");
                var seg = root.transform;
                // The two middle tentacles are longer than the outer pair. Thickness starts at
                // 0.42 and tapers by 0.78 per segment, ending near 0.15 for the tip ball.
                float len = (i == 1 || i == 2) ? 4.2f : 3.4f, th = 0.42f;
                for (int s = 0; s < 4; s++)
                {
                    var n = new GameObject("Seg").transform;
                    n.SetParent(seg, false);
                    // Each segment is parented to the previous one and offset down by a quarter of
                    // the length, so a rotation on one segment also carries every segment below
                    // it.
                    n.localPosition = s == 0 ? Vector3.zero : Vector3.down * (len / 4f);
                    Fx.Cyl(n, Vector3.zero, th, th * 0.78f, len / 4f + 0.08f, tentMat, 8, Quaternion.Euler(180, 0, 0));
                    tentacleSegs.Add(n);
                    seg = n;
                    th *= 0.78f;
                }
                Fx.Ball(seg, Vector3.down * (len / 4f), th, tentMat, 4, 6);
                // The tentacle roots are spread across the chin according to tx, and each is
                // rolled slightly by its own x offset so the outer ones splay outward.
                Realm.OnPart(parts.Head, root, c + new Vector3(tx[i], -0.9f, 2.7f),
                    Quaternion.Euler(12f, 0f, tx[i] * 8f));
            }
            // gold circlet
            var circ = new GameObject("Circlet");
            Fx.Hoop(circ.transform, Vector3.zero, 3.15f, 0.22f, Fx.Mat(Gold, 0.8f, 0.6f), Quaternion.Euler(90f, 0f, 0f));
            Fx.Egg(circ.transform, new Vector3(0f, 0.15f, 3.25f), new Vector3(0.45f, 0.6f, 0.25f),
                Fx.Mat(Arcane, 0.9f, 3f), Quaternion.identity);                             // 3rd-eye gem
            Realm.OnPart(parts.Head, circ, c + new Vector3(0f, 1.6f, 0.2f), Quaternion.Euler(-10f, 0f, 0f));
            // A light and an upward-drifting purple smoke stream are added beside the head; the
            // negative gravity modifier makes the particles rise.
            Fx.Light(extras, new Vector3(0f, 9f, 6.5f), Color.white, 14f, 2f);
            var bp = Vfx.Smoke(extras, new Vector3(0f, 9.5f, 3.5f), new Color(0.75f, 0.5f, 1f, 0.7f),
                5f, new Vector2(0.5f, 1f), new Vector2(1.2f, 2f), 3.5f, 1f, true).main;
            bp.gravityModifier = new ParticleSystem.MinMaxCurve(-0.1f);
        }

        public override void UpdateCocoaExtras(Transform extras, float t)
        {
            for (int i = 0; i < tentacleSegs.Count; i++)
            {
                var seg = tentacleSegs[i];
                if (!seg) continue;
                // Recovers the tentacle index and segment index from the flat list, matching the
                // four-segments-per-tentacle order in BuildCocoaExtras.
                int tent = i / 4, s = i % 4;
                // Sway grows toward the tip: 0.5, 0.85, 1.2 and 1.55 for segments 0–3. Because the
                // segments are chained, the tip's total bend is the sum of all four rotations.
                float amt = 0.5f + s * 0.35f;
                seg.localRotation = Quaternion.Euler(
                    Mathf.Sin(t * 1.8f + tent * 1.3f + s * 0.7f) * 12f * amt,
                    0f,
                    Mathf.Cos(t * 1.3f + tent * 2.1f + s * 0.5f) * 9f * amt);
            }
        }

        /// <summary>
        /// Text for the stored result code, shown in the HUD line.
        /// </summary>
        static string ResultName(int r) => r == ResSuccess ? "success" : r == ResNat20 ? "NATURAL 20!" : r == ResFail ? "failed" : "";

        public override void UpdateHud(GauntletHud hud, GauntletNet net, CharacterBody me)
        {
            // The bar is full at Inspiration 10, the cap SyncInspiration applies.
            int insp = net.i[I_Insp];
            hud.Bar(0, $"Inspiration  +{insp}", insp / 10f, Gold);
            int nat = net.i[I_LastNat];
            // Shows the last check. The modifier is recovered as total − nat, so it shows the
            // Inspiration spent on that roll, not the current level; for example nat 7 and total
            // 15 displays "7 + 8 = 15". Before any check nat is 0, and a hint is shown instead.
            hud.Line(nat > 0
                ? $"Last skill check: d20 <color=#{ColorUtility.ToHtmlStringRGB(RollColor(nat))}>{nat}</color> + {net.i[I_LastTotal] - nat} = {net.i[I_LastTotal]}  ({ResultName(net.i[I_LastResult])})"
                : "Hurt him to earn Inspiration for the next Skill Check");
            // The countdown shown here comes from net.f[F_AltarLeft], which the server refreshes
            // about every quarter second.
            if (net.step == StepCheck)
                hud.Box($"<color=#FFD24D><b>SKILL CHECK!</b></color> Reach the altar and press <b>Interact</b>: " +
                        $"d20 + {insp} vs <b>DC {DC}</b>  ·  {Mathf.CeilToInt(net.f[F_AltarLeft])}s\n" +
                        "<size=18>Success = HOLD MONSTER. Natural 20 = critical success. Failure = everyone gets TADPOLED.</size>");
        }

        /// <summary>
        /// Presentation only: this runs wherever the event arrives and spawns effects and banners,
        /// while state changes stay in the server methods.
        /// </summary>
        public override void OnEvent(int kind, Vector3 pos, float a, int b)
        {
            switch (kind)
            {
                case EvAltar:
                    SayIfRealm("SKILL CHECK!", Gold, 2f);
                    Vfx.LightPillar(pos, 2f, 2f);
                    Vfx.Burst(pos + Vector3.up * 3f, Gold, Arcane, 50, new Vector2(4, 12), new Vector2(0.4f, 1f), new Vector2(0.6f, 1.2f));
                    break;
                case EvCheck:
                {
                    // Unpacks b = nat + insp * 100 from OnInteract. nat is at most 20, so it never
                    // reaches the hundreds; for example 1407 gives nat 7 and insp 14. The result
                    // code arrives as a float in a and is rounded back.
                    int nat = b % 100, insp = b / 100, result = Mathf.RoundToInt(a);
                    string txt = result == ResNat20 ? "NATURAL 20 - HOLD MONSTER!" : result == ResSuccess ? "HOLD MONSTER!" : "FAILED - TADPOLED!";
                    Color col = result == ResFail ? Tadpole : Gold;
                    SayIfRealm($"d20: {nat} + {insp} = {nat + insp}  vs DC {DC}\n{txt}", col, 3.5f);
                    // the BIG die flies in, spins, shows the number
                    var big = D20(null, pos + Vector3.up * 7f, 2.2f, Fx.Mat(Purple, 0.6f, 0.5f), Fx.Mat(Arcane, 0.6f, 0.8f));
                    big.AddComponent<Spin>().speed = 240f;
                    var lab = Fx.Text(big.transform, Vector3.zero, nat.ToString(), RollColor(nat), 2.4f, true);
                    lab.transform.SetParent(null, true);
                    lab.transform.position = pos + Vector3.up * 10f;
                    UnityEngine.Object.Destroy(big, 3f);
                    UnityEngine.Object.Destroy(lab.gameObject, 3f);
                    Vfx.Burst(pos + Vector3.up * 7f, col, Color.white, 80, new Vector2(5, 15), new Vector2(0.4f, 1f), new Vector2(0.6f, 1.4f));
                    break;
                }
                case EvTimeout:
                    SayIfRealm("The moment passes...", new Color(0.7f, 0.65f, 0.8f), 2f);
                    break;
                // a carries the hold duration. Three stacked rings shrink in radius going up and
                // alternate spin direction; each starts fading 0.6 s before the hold ends, so the
                // rings are gone as it finishes.
                case EvHold:
                    for (int i = 0; i < 3; i++)
                    {
                        var ring = Fx.Hoop(null, pos + Vector3.up * (2.5f + i * 3f), 7.5f - i, 0.35f,
                            Fx.Glow(new Color(1f, 0.85f, 0.35f, 0.8f)), Quaternion.Euler(90f, 0f, 0f));
                        var s = ring.AddComponent<Spin>();
                        s.axis = Vector3.forward;
                        s.speed = 60f * (i % 2 == 0 ? 1 : -1);
                        var fa = ring.AddComponent<FadeAway>();
                        fa.delay = a - 0.6f;
                        fa.duration = 0.6f;
                        Fx.NoShadows(ring);
                    }
                    Fx.Boom(pos + Vector3.up * 5f, 9f, Gold);
                    break;
                case EvTadpole:
                    // Marks every live player body, matching the Weak buff the server gives all
                    // players on a failed check.
                    foreach (var body in CharacterBody.readOnlyInstancesList)
                        if (body && CocoaCosmos.IsPlayer(body))
                            Vfx.Burst(body.corePosition, Tadpole, Arcane, 40, new Vector2(2, 6), new Vector2(0.3f, 0.7f), new Vector2(0.6f, 1.2f));
                    Vfx.Burst(pos + Vector3.up * 6f, Tadpole, Arcane, 60, new Vector2(4, 10), new Vector2(0.4f, 1f), new Vector2(0.6f, 1.2f));
                    break;
            }
        }

        /// <summary>
        /// Interaction prompt. The Inspiration figure is read from the live net instance and falls
        /// back to 0 when there is none.
        /// </summary>
        public override string PropContext(int slot, int state)
        {
            var net = GauntletNet.Instance;
            int insp = net ? net.i[I_Insp] : 0;
            return $"Roll the Skill Check (d20 + {insp} vs DC {DC})";
        }

        /// <summary>
        /// The altar accepts interaction only during the check phase; OnInteract repeats the same
        /// check on the server.
        /// </summary>
        public override bool PropAvailable(int slot, int state, GauntletNet net, CharacterBody who)
            => net && net.step == StepCheck;

        public override float PropRadius(int slot) => 4f;

        public override void BuildProp(Transform visual, int slot, int state)
        {
            var stone = Fx.Mat(new Color(0.45f, 0.42f, 0.5f), 0.2f);
            Fx.Cyl(visual, Vector3.zero, 2.2f, 1.9f, 0.6f, stone);
            Fx.Cyl(visual, new Vector3(0f, 0.6f, 0f), 1.1f, 0.9f, 2.4f, stone);
            Fx.Cyl(visual, new Vector3(0f, 3f, 0f), 1.5f, 1.6f, 0.4f, stone);
            Fx.FlatRing(visual, new Vector3(0f, 0.08f, 0f), 4.2f, 0.4f, Fx.Mat(Gold, 0.5f, 1.5f), 40);
            var die = D20(visual, new Vector3(0f, 5.2f, 0f), 1.4f, Fx.Mat(Purple, 0.7f, 0.8f), Fx.Mat(Gold, 0.7f, 0.8f));
            die.name = "Die";
            die.AddComponent<Spin>().speed = 50f;
            die.AddComponent<Bob>().amplitude = 0.3f;
            Fx.Text(visual, new Vector3(0f, 8f, 0f), "SKILL CHECK\nDC 15", Gold, 0.9f, true);
            Fx.Light(visual, new Vector3(0f, 5f, 0f), Gold, 16f, 3f);
        }

        public override void ServerStart(RealmContext ctx)
        {
            // The first altar appears 16 s after the realm starts; the tally and the test
            // overrides are reset so nothing carries over from an earlier run.
            nextCheck = ctx.Time + 16f;
            dealt = 0f;
            forcedNat = 0;
            testCount = 0;
            var net = ctx.Net;
            if (!net) return;
            net.step = StepRoam;
            net.Dirty();
        }

        /// <summary>
        /// Counts only player-team damage on the boss itself; damage to anything else, or from
        /// other teams, leaves Inspiration unchanged.
        /// </summary>
        public override void OnDamageDealt(RealmContext ctx, DamageReport report)
        {
            if (!ctx.Net || report == null || !ctx.Boss || report.victimBody != ctx.Boss ||
                report.attackerTeamIndex != TeamIndex.Player)
                return;
            dealt += report.damageDealt;
            SyncInspiration(ctx);
        }

        /// <summary>
        /// Each 2% of the boss's full combined health dealt is worth one Inspiration, capped at 10.
        /// For example, with 10,000 health each point costs 200, so 1,500 damage gives level 7. The
        /// Max(1, …) guards against a zero divisor, and the level is written and marked dirty only
        /// when it changes.
        /// </summary>
        void SyncInspiration(RealmContext ctx)
        {
            var net = ctx.Net;
            float hp = ctx.BossHealth ? ctx.BossHealth.fullCombinedHealth : 1f;
            int lvl = Mathf.Clamp(Mathf.FloorToInt(dealt / Mathf.Max(1f, hp * 0.02f)), 0, 10);
            if (lvl != net.i[I_Insp]) { net.i[I_Insp] = lvl; net.Dirty(); }
        }

        public override void ServerUpdate(RealmContext ctx, float dt)
        {
            var net = ctx.Net;
            if (!net) return;

            // Opening an altar: the spot is redrawn up to ten more times while it lies within 18
            // of the boss's feet, and the last draw is used even if it is still close.
            if (net.step == StepRoam && ctx.Time >= nextCheck)
            {
                var spot = ctx.RandomPoint(20, 70);
                for (int t = 0; t < 10 && (spot - ctx.BossFoot).magnitude < 18f; t++)
                    spot = ctx.RandomPoint(20, 70);
                ctx.SpawnProp(0, spot, 0, (float)ctx.Rng.NextDouble() * 360f);
                altarEnds = ctx.Time + CheckTime;
                net.step = StepCheck;
                // The countdown is stored in the net slot for the HUD; altarEnds stays on the
                // server as the authoritative deadline.
                net.f[F_AltarLeft] = CheckTime;
                net.Dirty();
                ctx.Event(EvAltar, spot);
                ctx.Say($"<color=#FFD24D><size=115%>A SKILL CHECK appears!</size></color> " +
                        $"<style=cIsUtility>Interact with the altar: d20 + {net.i[I_Insp]} Inspiration vs DC {DC}.</style>");
            }

            if (net.step == StepCheck)
            {
                // Resyncs the replicated countdown only when it has drifted more than 0.25 s,
                // which limits Dirty calls to about four per second.
                float left = Mathf.Max(0f, altarEnds - ctx.Time);
                if (Mathf.Abs(left - net.f[F_AltarLeft]) > 0.25f) { net.f[F_AltarLeft] = left; net.Dirty(); }
                // On timeout the altar is removed and the phase returns to roaming with an 18 s
                // wait; Inspiration is kept, unlike after a roll.
                if (left <= 0f)
                {
                    var altar = ctx.Prop(0);
                    ctx.Event(EvTimeout, altar ? altar.transform.position : ctx.BossFoot);
                    ctx.RemoveProp(0);
                    net.step = StepRoam;
                    nextCheck = ctx.Time + 18f;
                    net.Dirty();
                    ctx.Say("<color=#B49CD0>Nobody rolled. The skill check fades away.</color>");
                }
            }
        }

        public override void OnInteract(RealmContext ctx, RealmProp prop, CharacterBody who)
        {
            var net = ctx.Net;
            // Rejects other prop slots and any use outside the check phase; since the step is
            // switched to roaming below, a second interaction with the same altar is ignored.
            if (!net || !prop || prop.slot != 0 || net.step != StepCheck) return;

            // A forced value from AutoTest is used once and then cleared; otherwise the roll is
            // uniform over 1–20, since the upper bound of Next is exclusive.
            int nat = forcedNat > 0 ? forcedNat : ctx.Rng.Next(1, 21);
            forcedNat = 0;
            int insp = net.i[I_Insp];
            int total = nat + insp;
            // A natural 20 always wins and a natural 1 always fails. Otherwise the total must
            // reach 15, so with the maximum 10 Inspiration any natural 5 or better succeeds; for
            // example nat 7 + 8 = 15 is a success, and nat 7 + 7 = 14 fails.
            int result = nat == 20 ? ResNat20 : nat > 1 && total >= DC ? ResSuccess : ResFail;

            Vector3 at = prop.transform.position;
            ctx.RemoveProp(0);
            // The phase changes and the prop is removed before any effects run, so the altar
            // cannot be used again while the outcome is applied.
            net.step = StepRoam;
            net.i[I_LastNat] = nat;
            net.i[I_LastTotal] = total;
            net.i[I_LastResult] = result;
            net.i[I_Checks]++;
            // Spends the Inspiration: both the damage tally and the level reset, so the next check
            // starts from zero.
            dealt = 0f;
            net.i[I_Insp] = 0;  // spend it
            nextCheck = ctx.Time + CheckEvery;
            // The result goes in the float slot and nat and insp are packed into one int for
            // OnEvent to split.
            ctx.Event(EvCheck, at, result, nat + insp * 100);
            string who_ = who ? who.GetUserName() : "Someone";

            if (result == ResFail)
            {
                ctx.Event(EvTadpole, ctx.BossFoot);
                ctx.Say($"<color=#8CE67F>{who_} rolled {nat} + {insp} = {total}. FAILED.</color> " +
                        $"<style=cIsHealth>A tadpole wriggles into everyone's ear - TADPOLED (weakened).</style>");
                // On a failure every player gets Weak for 8 s and the boss is healed by 0.03
                // through HealBoss.
                foreach (var p in ctx.Players())
                    ctx.Buff(p, RoR2Content.Buffs.Weak, 8f);
                ctx.HealBoss(0.03f);
            }
            else
            {
                float dur = 6f;
                ctx.Event(EvHold, ctx.BossFoot, dur);
                ctx.Say(result == ResNat20
                    ? $"<color=#FFD24D><size=120%>NATURAL 20!</size></color> <style=cIsDamage>{who_}'s HOLD MONSTER locks the Mind Flea-er solid.</style>"
                    : $"<color=#FFD24D>{who_} rolled {nat} + {insp} = {total}. HOLD MONSTER!</color> " +
                      $"<style=cIsDamage>He can't move a muscle.</style>");
                // A natural 20 passes 0.18 to ctx.Damage instead of 0.08, and raises the Expose
                // strength from 3 to 4. The Expose lasts one second longer than the 6 s stun.
                ctx.Damage(result == ResNat20 ? 0.18f : 0.08f);
                ctx.Stun(dur, CocoaAnimator.Pose.Dazed);
                ctx.Expose(dur + 1f, result == ResNat20 ? 4f : 3f);
            }
            net.Dirty();
        }

        public override void AutoTest(RealmContext ctx, CharacterBody player, float t)
        {
            var net = ctx.Net;
            if (!net) return;
            if (net.step == StepCheck)
            {
                // Cycles the three outcomes. Case 0 forces a natural 20. Case 1 fills the tally to
                // 12% of health, which gives about six Inspiration, and forces 12, so the total is
                // at least 15 and the check succeeds. Case 2 forces 3, which fails because
                // Inspiration is capped at 10.
                int v = testCount++ % 3;      // nat 20 / success with Inspiration / tadpole
                if (v == 1 && ctx.BossHealth) { dealt = ctx.BossHealth.fullCombinedHealth * 0.12f; SyncInspiration(ctx); }
                forcedNat = v == 1 ? 12 : v == 0 ? 20 : 3;
                var altar = ctx.Prop(0);
                if (altar) OnInteract(ctx, altar, player);
            }
            else if (t > 3f)
            {
                // While roaming, after three seconds, the timer is pulled to now so the next
                // ServerUpdate opens an altar without waiting.
                nextCheck = Mathf.Min(nextCheck, ctx.Time);
            }
        }

        // ============ attacks ============
        public override int AttackCount => 4;
        /// <summary>
        /// Index into MakeAttack: 0 is Fireball.
        /// </summary>
        public override int SignatureKind => 0;        // Fireball is his mark
        public override float AttackInterval => 3.2f;

        /// <summary>
        /// Beyond 45 units it picks Magic Missile 55% of the time, otherwise Fireball. Closer in it
        /// picks Fireball 36%, Magic Missile 34% and Hold Person 30%. Kind 3 is never returned
        /// here.
        /// </summary>
        public override int PickAttack(RealmContext ctx, CharacterBody target, float dist)
        {
            float r = UnityEngine.Random.value;
            if (dist > 45f) return r < 0.55f ? 1 : 0;
            return r < 0.36f ? 0 : r < 0.7f ? 1 : 2;
        }

        /// <summary>
        /// Shows a banner only when this machine is inside a realm, judged by a non-negative
        /// Gauntlet.LocalRealm.
        /// </summary>
        static void SayIfRealm(string text, Color c, float seconds = 2.5f)
        {
            if (Gauntlet.LocalRealm >= 0) GauntletHud.Say(text, c, seconds);
        }

        public override void Prepare(RealmContext ctx, int kind, CocoaGauntletAttack atk,
                                     CharacterBody me, CharacterBody target)
        {
            base.Prepare(ctx, kind, atk, me, target);
            // A Fumble kind keeps its natural 1; every other attack rolls 1–20 here.
            int nat = kind == KindFumble ? 1 : UnityEngine.Random.Range(1, 21);
            // Without a context a natural 1 is bumped to 2, so no Fumble can be produced on that
            // path.
            if (ctx == null && nat == 1) nat = 2;
            // A natural 1 turns whatever attack was picked into a Fumble; the roll itself travels
            // to the attack script in atk.F.
            if (nat == 1) atk.Kind = KindFumble;
            atk.F = nat;
        }

        public override AttackScript MakeAttack(int kind)
        {
            switch (kind)
            {
                case 0: return new Fireball();
                case 1: return new MagicMissile();
                case 2: return new HoldPerson();
                default: return new Fumble();
            }
        }

        // ================================================================
        abstract class DiceAttack : AttackScript
        {
            /// <summary>
            /// The die and its label are owned by one attack instance. revealed makes the roll text
            /// and the crit banner fire only once.
            /// </summary>
            GameObject die;
            TextMesh label;
            bool revealed;
            /// <summary>
            /// F below 1 means no roll was supplied, and the roll then counts as 10, an ordinary
            /// hit. Otherwise F is rounded and clamped to 1–20.
            /// </summary>
            protected int Roll => F >= 1 ? Mathf.Clamp(Mathf.RoundToInt(F), 1, 20) : 10;  // no roll given = modest roll
            protected bool Crit => Roll >= 20;
            /// <summary>
            /// Rolls 2–9 are misses. A roll of 1 is neither a miss nor a crit, so it scales
            /// normally; Prepare has already turned it into a Fumble.
            /// </summary>
            protected bool Miss => Roll >= 2 && Roll <= 9;
            /// <summary>
            /// Damage and radius scaling: a crit gives ×2 damage and ×1.3 radius, a miss gives ×0.5
            /// and ×0.8. For example, a crit Fireball has radius 12 × 1.3 = 15.6 and a coefficient
            /// of 4 × 2 = 8.
            /// </summary>
            protected float Mul => Crit ? 2f : Miss ? 0.5f : 1f;
            protected float RadMul => Crit ? 1.3f : Miss ? 0.8f : 1f;
            protected abstract void Begin();

            /// <summary>
            /// Sealed so every dice attack creates its die and label before its own Begin runs;
            /// subclasses add their behaviour in Begin.
            /// </summary>
            public sealed override void Enter()
            {
                // the d20 above his head, tumbling until it settles
                die = Keep(D20(null, Head() + Vector3.up * 9f, 2.0f,
                    Fx.Mat(Purple, 0.7f, 0.6f), Fx.Mat(Arcane, 0.7f, 0.9f)));
                Fx.NoShadows(die);
                label = Fx.Text(null, Head() + Vector3.up * 9f, "", RollColor(Roll), 1.6f, true);
                Keep(label.gameObject);
                Begin();
            }

            protected virtual void Draw(float t) { }

            public sealed override void Frame(float t)
            {
                if (die)
                {
                    var dp = Head() + Vector3.up * 9f;
                    die.transform.position = dp;
                    // The die tumbles at a rate that grows with time until 0.55 s, then snaps to a
                    // fixed readable angle. The roll text appears at the same moment.
                    die.transform.rotation = t < 0.55f
                        ? Quaternion.Euler(t * 900f, t * 700f, t * 300f)     // tumbling
                        : Quaternion.Euler(20f, 30f, 0f);
                    // readable: die + number hang in the air a moment after it lands
                    float shrink = Mathf.Clamp01((t - 1.9f) / 0.3f);
                    // Scale stays at 1 until 1.9 s, then shrinks linearly to 0 at 2.2 s.
                    die.transform.localScale = Vector3.one * (1f - shrink);
                    if (label)
                    {
                        label.transform.position = dp + Vector3.up * 3.2f;
                        // The label is visible only between landing and the end of the shrink.
                        label.gameObject.SetActive(t >= 0.55f && shrink < 1f);
                    }
                    // Sets the label text once. A natural 20 shows CRIT with a gold burst, a 1
                    // shows FUMBLE, and rolls 2–9 are tagged as a miss.
                    if (!revealed && t >= 0.55f)
                    {
                        revealed = true;
                        if (label) label.text = Roll >= 20 ? "20  CRIT!" : Roll <= 1 ? "1  FUMBLE" :
                            Miss ? $"{Roll}  miss" : Roll.ToString();
                        if (Crit)
                        {
                            R10_Gate.SayIfRealm("CRITICAL HIT!", Gold, 1.6f);
                            Vfx.Burst(dp, Gold, Color.white, 40, new Vector2(4, 10), new Vector2(0.4f, 1f), new Vector2(0.5f, 1f));
                        }
                    }
                    // Once fully shrunk the die and label are destroyed and die is nulled, so this
                    // whole block is skipped afterwards while Draw keeps being called.
                    if (shrink >= 1f)
                    {
                        UnityEngine.Object.Destroy(die);
                        die = null;
                        if (label) UnityEngine.Object.Destroy(label.gameObject);
                    }
                }
                Draw(t);
            }
        }

        // ---- 1. Fireball: weaker on a low roll, bigger on a 20
        class Fireball : DiceAttack
        {
            public override float Duration => 3.7f;
            /// <summary>
            /// Impact time. The projectile is launched from the mouth with a 0.8 s travel, so it
            /// flies during the last part of the charge.
            /// </summary>
            const float HitAt = 3f;
            protected override void Begin()
            {
                Pose(CocoaAnimator.Pose.Beam, HitAt);
                float r = 12f * RadMul;
                Vector3 spot = OnPlatform(Ground(A), 4f);
                var rng = Rng(1);
                // Lingering fire patches: four on a crit, two on a miss, three otherwise.
                int patches = Crit ? 4 : Miss ? 2 : 3;
                Strikes.Add(new Strike
                {
                    At = HitAt, Pos = spot, Radius = r, Coef = 4f * Mul, Color = Fire, Shown = 0f,
                    Visual = () => Fx.Orb(Fire, 2.4f, true),
                    From = Mouth(), Travel = 0.8f, Arc = 8f,
                    OnImpact = p =>
                    {
                        CosmicFx.Shockwave(p + Vector3.up, Fire, r * 1.2f, 0.6f);
                        // Patches are spaced evenly around the impact, plus up to 40° of random
                        // jitter, at 20–60% of the blast radius from its centre.
                        for (int k = 0; k < patches; k++)   // lingering fire
                            RealmZones.Add(OnPlatform(
                                p + Quaternion.Euler(0f, k * 360f / patches + Range(rng, 0f, 40f), 0f)
                                    * Vector3.forward * r * Range(rng, 0.2f, 0.6f), 4f), 5f, 5f, Fire, 3f, false, 10);
                    }
                });
            }
            protected override void Draw(float t)
            {
                // The charge glow ramps from 0 at 0.3 s to full at 2.1 s.
                if (Anim) Anim.beamCharge = Mathf.Clamp01((t - 0.3f) / 1.8f);
            }
            public override void Fixed(float t)
            {
                Stop();
                // Turns toward the target only while charging; after 2.2 s the facing is locked
                // for the release.
                if (t < 2.2f) Face(A, 200f);
                if (Passed(0.4f)) Sound("Play_imp_overlord_teleport_start");
                if (Passed(2.2f)) { Bark(); Sound("Play_vagrant_R_explode"); }
            }
            public override void Exit()
            {
                // Clears the charge glow so it does not stay on after the attack ends.
                if (Anim) Anim.beamCharge = 0f;
            }
        }

        // ---- 2. Magic Missile: 3 darts per target, NEVER misses (weaker on a low roll)
        class MagicMissile : DiceAttack
        {
            public override float Duration => 2.6f;
            protected override void Begin()
            {
                Pose(CocoaAnimator.Pose.Bark, 1.6f);
                var rng = Rng(2);
                // Uses the attack's target points, or the single target A when there are none,
                // with at most eight targets.
                var centers = Points.Length > 0 ? Points : new[] { A };
                for (int i = 0; i < centers.Length && i < 8; i++)
                    for (int k = 0; k < 3; k++)
                    {
                        // aim where the target is going, not where it was
                        Vector3 vel = i < Velocities.Length ? Velocities[i] : Vector3.zero;
                        // Leads each target by its velocity for 0.6, 0.9 and 1.2 s for darts 0–2,
                        // plus up to 1.5 units of random spread on each ground axis.
                        Vector3 aim = centers[i] + vel * (0.6f + k * 0.3f)
                                    + new Vector3(Range(rng, -1.5f, 1.5f), 0, Range(rng, -1.5f, 1.5f));
                        // Darts on one target land 0.3 s apart, and each extra target adds a 0.05
                        // s stagger. Each dart is shown 0.8 s before it lands and arcs higher than
                        // the one before.
                        float t = 1.1f + k * 0.3f + i * 0.05f;
                        Strikes.Add(new Strike
                        {
                            At = t, Pos = OnPlatform(Ground(aim), 3f),
                            Radius = 2.8f * RadMul, Coef = 1.3f * Mul, Color = Arcane, Shown = t - 0.8f,
                            Visual = () => Fx.Orb(Arcane, 0.6f, true),
                               From = Head(), Travel = 0.7f, Arc = 3f + k * 3f, Boom = false,
                            OnImpact = p => Vfx.Burst(p + Vector3.up, Arcane, Color.white, 20, new Vector2(3, 8), new Vector2(0.3f, 0.7f), new Vector2(0.4f, 0.8f))
                        });
                    }
                // A low roll still fires every dart at the reduced Mul and RadMul; the server
                // announces this in chat.
                if (Server && Miss) Gauntlet.Say("<color=#C49CFF>Magic Missile never misses...</color> <style=cIsUtility>(it just does less.)</style>");
            }
            public override void Fixed(float t)
            {
                Stop();
                Face(A, 240f);
                if (Passed(0.4f) || Passed(0.7f) || Passed(1.0f)) Sound("Play_imp_overlord_teleport_end");
            }
        }

        // ---- 3. Hold Person: a miss saves, a crit holds longer
        class HoldPerson : DiceAttack
        {
            /// <summary>
            /// hold is the Entangle length; biteAt is when the jaws close and the strike lands, and
            /// the attack ends 0.6 s after that.
            /// </summary>
            float hold, biteAt;
            GameObject upper, lower;
            Vector3 spot;

            public override float Duration => biteAt + 0.6f;
            protected override void Begin()
            {
                // A miss gives no hold, a crit 2 s and any other roll 1.5 s.
                hold = Miss ? 0f : Crit ? 2f : 1.5f;
                // The bite comes 0.95 s after the hold, or after 1 s when there is no hold: at
                // 1.95 s on a miss, 2.45 s on a normal roll and 2.95 s on a crit.
                biteAt = Mathf.Max(hold, 1.0f) + 0.95f;   // the jaws close on the victim
                spot = OnPlatform(Ground(A), 4f);
                float r = 6f * RadMul;
                Pose(CocoaAnimator.Pose.Bark, biteAt);
                // Entangle is applied immediately and only on the server; on a miss the circle
                // still appears but is labelled SAVED.
                if (Server && hold > 0 && Target) Target.AddTimedBuff(RoR2Content.Buffs.Entangle, hold);
                // the spell circle on the floor
                Keep(Fx.FlatRing(null, spot + Vector3.up * 0.12f, r, 0.5f,
                    Fx.Glow(new Color(1f, 0.85f, 0.35f, 0.85f)), 48)).AddComponent<Spin>().speed = 40f;
                Keep(Fx.Text(null, spot + Vector3.up * 5f, hold > 0 ? $"HELD!" : "SAVED!",
                    hold > 0 ? Gold : new Color(0.75f, 0.75f, 0.8f), 1.2f, true).gameObject);
                // giant jaws: two teeth-ringed lids; one hangs open over the victim,
                // the other waits below, and they snap shut at the bite.
                var jaw = Fx.Mat(new Color(0.5f, 0.25f, 0.6f), 0.5f, new Color(0.6f, 0.3f, 0.9f), 0.6f);
                var tooth = Fx.Mat(Color.white, 0.6f);
                // The same construction runs for both jaws; dir is 1 for the upper jaw and −1 for
                // the lower, which places each row of teeth toward the other jaw.
                foreach (var (gameObject, dir) in new[] { (upper = Keep(new GameObject("UpperJaw")), 1f),
                                       (lower = Keep(new GameObject("LowerJaw")), -1f) })
                {
                    Fx.Egg(gameObject.transform, Vector3.zero, new Vector3(r, 1.2f, r*0.7f), jaw, null, 6, 12);
                    // Seven teeth spread across the jaw's front edge; the upper jaw's teeth are
                    // flipped upside down so both rows point toward the bite.
                    for (int i = 0; i < 7; i++)
                        Fx.Cyl(gameObject.transform,
                            new Vector3((i - 3) * r * 0.25f, -dir * 0.6f, r * 0.45f),
                            0.45f, 0.05f, 1.6f, tooth, 6, rot: dir > 0 ? Quaternion.Euler(180, 0, 0) : (Quaternion?)null);
                    Fx.NoShadows(gameObject);
                }
                Strikes.Add(new Strike { At = biteAt, Pos = spot, Radius = r, Coef = 4.5f * Mul, Color = Purple, Shown = 0f });
            }
            protected override void Draw(float t)
            {
                if (!upper || !lower) return;
                // snap goes from 0 to 1 over the 0.35 s before the bite. The opening shrinks with
                // 1 − snap², from 7.6 to 0.6 above the 1.5 base height, so it closes fastest at
                // the end.
                float snap = Mathf.Clamp01((t - (biteAt - 0.35f)) / 0.35f);  // slam shut at the bite
                float open = 7f * (1 - snap * snap) + 0.6f;
                upper.transform.position = spot + Vector3.up * (1.5f + open);
                lower.transform.position = spot + Vector3.up * 0.3f;
                lower.transform.localScale = Vector3.one * (0.6f + 0.4f * snap);
                // The jaws are removed 0.3 s after the bite; the guard at the top then stops any
                // further movement.
                if (t > biteAt + 0.3f) { UnityEngine.Object.Destroy(upper); UnityEngine.Object.Destroy(lower); }
            }
            public override void Fixed(float t)
            {
                Stop();
                Face(A, 220f);
                if (Passed(0.2f)) Sound("Play_imp_overlord_teleport_start");
                if (Passed(biteAt)) { Anim?.Bark(); Sound("Play_merc_sword_impact"); }
            }
        }

        // ---- 4. Fumble: a natural 1 — he trips and hurts himself
        class Fumble : DiceAttack
        {
            /// <summary>
            /// Five dizzy stars, circling the head, are created in Begin.
            /// </summary>
            readonly List<GameObject> stars = new List<GameObject>();

            public override float Duration => 3.2f;
            protected override void Begin()
            {
                // The collapsed pose lasts 3 s of the 3.2 s attack.
                Pose(CocoaAnimator.Pose.Dead, 3f);
                R10_Gate.SayIfRealm("CRITICAL FAIL!", Fail, 2f);
                if (Server) Gauntlet.Say("<color=#FF5050>Natural 1!</color> <style=cIsUtility>The Mind Flea-er trips over his own tentacles.</style>");
                var gm = Fx.Glow(new Color(1f, 0.95f, 0.5f, 0.9f));
                for (int i = 0; i < 5; i++)
                    stars.Add(Keep(Fx.Ball(null, Head(), 0.45f, gm, 4, 6)));
            }
            protected override void Draw(float t)
            {
                var hh = Head() + Vector3.up * 2f;
                for (int i = 0; i < stars.Count; i++)
                {
                    if (!stars[i]) continue;
                    // The stars sit 72° apart, on a 3.2-unit circle 2 units above the head,
                    // turning at 220°/s while each bobs on its own phase.
                    stars[i].transform.position = hh
                        + Quaternion.Euler(0f, t * 220f + i * 72f, 0f) * Vector3.forward * 3.2f
                        + Vector3.up * Mathf.Sin(t * 5f + i) * 0.4f;
                }
            }
            public override void Fixed(float t)
            {
                Stop();
                // At 0.35 s the fall lands: dust and sound play everywhere, and the server alone
                // applies 0.05 damage to the boss.
                if (Passed(0.35f))
                {
                    Vfx.Burst(Foot + Vector3.up, new Color(0.6f, 0.5f, 0.4f), Color.white,
                        60, new Vector2(5, 14), new Vector2(0.8f, 2f), new Vector2(0.6f, 1.2f));
                    Sound("Play_merc_sword_impact");
                    if (Server)
                    {
                        var host = GauntletHost.Instance;
                        var ctx = host ? host.Ctx : null;
                        // Damages the boss only when the host's active context belongs to this
                        // same realm, so a leftover Fumble from another realm does nothing.
                        if (ctx != null && ctx.Realm == Realm) ctx.Damage(0.05f);
                    }
                }
            }
        }
    }
}
