/*
 * Runs one boss realm end to end: it builds the arena set, the sky decor, the boss's armour and
 * the enemy minion dressing, and drives a server-side charge mechanic. ServerUpdate forces attack
 * 3 (DropPodAssault) every AssaultEvery seconds. The pods it drops summon minions, and each dead
 * monster-team minion adds ChargePerKill to net.f[F_Charge] in OnDamageDealt. At 99.5 or more, all
 * three console props switch to state 1, and OnInteract then spends the charge to damage, stun and
 * expose the boss. GauntletNet's f and i arrays are the state that server, HUD and props share,
 * while ctx.Event ids carry the visuals to OnEvent.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using RoR2;

namespace CocoaBoss
{
    // REALM 8: THE WARHAMMER 40,000 BOSS. Burning battlefield: a scorched deck, an Imperial cathedral
    // wall with stained-glass windows and an aquila, skull piles, servo-skulls, a burning planet and
    // smoke in the sky. Space Marine armour with gold trim.
    // Boss: COCOA, PRIMARCH OF THE GOOD BOYS. Signature: DROP POD ASSAULT, then kill the summoned little
    // Space Pups to charge up 3 LASCANNON CONSOLES (active, not passive); when primed, interact with
    // one to bring the ORBITAL LANCE down on the boss.
    public class R08_Warhammer : Realm
    {
        public override string Title => "Warhammer 40,000 Kibble";
        public override string Inspiration => "Warhammer 40k";
        public override string BossName => "Cocoa, Primarch of the Good Boys";
        public override string Intro => "Kill the Space Pups from his drop pods to charge the Lascannon Consoles. At 100%, Interact with a console to fire the ORBITAL LANCE.";
        public override Color Theme => new Color(0.25f, 0.35f, 0.7f);
        public override RealmPalette Palette => RealmPalette.Make(
            new Color(0.18f, 0.05f, 0.12f), new Color(0.62f, 0.2f, 0.18f),
            new Color(0.14f, 0.06f, 0.1f), new Color(0.95f, 0.75f, 0.8f),
            0.8f, new Color(1f, 0.65f, 0.55f), new Color(0.6f, 0.1f, 0.15f, 0.06f), new Color(0.2f, 0.19f, 0.21f));

        /// <summary>
        /// Shared palette colours reused by the set, the armour, the minions, the consoles and the
        /// attack visuals.
        /// </summary>
        private static readonly Color Blue = new Color(0.17f, 0.24f, 0.5f);
        private static readonly Color Gold = new Color(0.92f, 0.72f, 0.28f);
        private static readonly Color Blood = new Color(0.75f, 0.1f, 0.1f);
        private static readonly Color Bone = new Color(0.86f, 0.82f, 0.7f);
        private static readonly Color Lance = new Color(1f, 0.35f, 0.25f);
        private static readonly Color Iron = new Color(0.22f, 0.21f, 0.23f);
        /// <summary>
        /// Indices into net.f: F_Charge holds the lance charge from 0 to 100, and F_AssaultIn holds
        /// the seconds left until the next drop-pod assault, copied to the network for the HUD.
        /// </summary>
        private const int F_Charge = 0, F_AssaultIn = 1;
        /// <summary>
        /// Indices into net.i: I_Pups is the live summon count, refreshed every 0.5 s; I_Lances
        /// counts lances fired; I_Kills counts the kills that added charge.
        /// </summary>
        private const int I_Pups = 0, I_Lances = 1, I_Kills = 2;

        /// <summary>
        /// Event ids sent through ctx.Event and dispatched to visuals in OnEvent; they must stay
        /// distinct.
        /// </summary>
        private const int EvAssault = 1, EvCharge = 2, EvReady = 3, EvLance = 4, EvPodOpen = 5;
        /// <summary>
        /// With 20 charge per kill, five kills take the charge from 0 to 100: 20, 40, 60, 80, 100.
        /// </summary>
        private const float AssaultEvery = 30f, ChargePerKill = 20f;
        /// <summary>
        /// Cap on simultaneous summons; the pod impact callback checks it before it spawns
        /// anything.
        /// </summary>
        private const int MaxPups = 12;
        /// <summary>
        /// Server-only timers in ctx.Time units; they are not on the network, and only their
        /// derived values reach clients through net.
        /// </summary>
        private float nextAssault, nextCount;
        /// <summary>
        /// Console slot i sits at ConsolePos[i]; OnInteract rejects slots outside the array, and
        /// every loop over the consoles uses this length.
        /// </summary>
        private static readonly Vector3[] ConsolePos = { Polar(150f, 70f, 0f), Polar(30f, 70f, 0f), Polar(255f, 62f, 0f) };

        /// <summary>
        /// Builds the static arena under root. rng only jitters the skull piles and servo-skulls,
        /// so the layout of everything else is fixed.
        /// </summary>
        public override void BuildSet(Transform root, System.Random rng)
        {
            // Scorched deck.
            Material deck = Fx.Tex("WHDeck", Fx.Checker(new Color(0.22f, 0.21f, 0.24f), new Color(0.17f, 0.16f, 0.19f), 2, 8), Color.white, 0.45f);
            // The disc's shared mesh is fetched so its UVs can be rescaled right after creation.
            Mesh deckMesh = Fx.Disc(root, Vector3.up * 0.05f, R - 0.4f, deck, 72).GetComponent<MeshFilter>().sharedMesh;
            // Mesh.uv returns a copy, so the scaled array must be assigned back; multiplying by 24
            // repeats the checker texture 24 times across the disc.
            var uvs = deckMesh.uv; for (int i = 0; i < uvs.Length; i++) uvs[i] *= 24f; deckMesh.uv = uvs;
            Material gold = Fx.Mat(Gold, 0.7f, 0.4f);
            // Three gold inlay rings at radii 30, 76 and 116, lifted just above the deck to avoid
            // z-fighting.
            foreach (float rr in new[] { 30f, 76f, 116f }) Fx.FlatRing(root, Vector3.up * 0.07f, rr, 0.9f, gold, 64);

            // ---------------- Imperial cathedral wall ----------------
            Material stone = Fx.Mat(new Color(0.3f, 0.28f, 0.3f), 0.15f);
            Material darkStone = Fx.Mat(new Color(0.12f, 0.11f, 0.13f), 0.2f);
            Material stained = Fx.Tex("WHGlass", Fx.Pixels(new Color(0.85f, 0.15f, 0.12f), new Color(0.2f, 0.35f, 0.95f), 6, 40, 1f), new Color(1f, 0.9f, 0.7f), 0.6f, 2.2f);
            // Everything built on cath below uses local coordinates, so the whole wall sits 106
            // units along +z from root.
            Transform cath = new GameObject("Cathedral").transform; cath.SetParent(root, false); cath.localPosition = new Vector3(0f, 0f, 106f);
            Fx.Box(cath, new Vector3(0f, 17f, 0f), new Vector3(84f, 34f, 9f), stone, null, true);
            Fx.Box(cath, new Vector3(0f, 34.6f, 0f), new Vector3(86f, 1.2f, 10f), gold);
            for (int i = -3; i <= 3; i++) // columns
            {
                // Columns stand at x = -36 to 36 in steps of 12; the height peaks in the middle: i
                // = 0 gives 46 + 27 = 73, i = ±3 gives 46.
                float x = i * 12f, h = 46f + (3 - Mathf.Abs(i)) * 9f;
                Fx.Cyl(cath, new Vector3(x, 0f, -1f), 3f, 2.6f, h, stone, 8, null, i == -3 || i == 3);
                // A dark 14-unit spire cap sits on each column, and a glowing gold ball at h +
                // 14.5 crowns the spire.
                Fx.Cyl(cath, new Vector3(x, h, -1f), 3.2f, 0.15f, 14f, darkStone, 8, null, false);
                Fx.Ball(cath, new Vector3(x, h + 14.5f, -1f), 0.7f, Fx.Mat(Gold, 0.7f, 2f), 6, 8);
                // Every column but the centre one gets a stained-glass pane, a diamond top and a
                // gold sill 6 units to its +x side; the centre is left for the round window and
                // the aquila.
                if (i != 0)
                {
                    Fx.Box(cath, new Vector3(x + 6f, 14f, -4.6f), new Vector3(3.4f, 11f, 0.3f), stained);
                    Fx.Box(cath, new Vector3(x + 6f, 19.5f, -4.6f), new Vector3(2.4f, 2.4f, 0.3f), stained, Quaternion.Euler(0, 0, 45));
                    Fx.Box(cath, new Vector3(x + 6f, 8.2f, -4.7f), new Vector3(4.2f, 0.5f, 0.6f), gold);
                }
            }
            // The -90° x rotation stands the disc upright on the wall's -z face, the same side as
            // the panes at z = -4.6.
            Fx.Disc(cath, new Vector3(0f, 25f, -4.7f), 6.5f, stained, 24, Quaternion.Euler(-90f, 0f, 0f));
            // The gold hoop is 0.3 larger than the window and 0.1 further out, so it frames the
            // glass.
            Fx.Hoop(cath, new Vector3(0f, 25f, -4.8f), 6.8f, 0.4f, gold, null, 32);
            // the aquila below the window
            Fx.Box(cath, new Vector3(0f, 7f, -4.6f), new Vector3(9f, 14f, 0.4f), darkStone);
            // A 45°-rotated square above the aquila's body block forms the diamond head.
            Fx.Box(cath, new Vector3(0f, 14.5f, -4.6f), new Vector3(6.4f, 6.4f, 0.4f), darkStone, Quaternion.Euler(0, 0, 45));
            // burning light behind the wall
            Fx.Light(cath, new Vector3(0f, 20f, -12f), new Color(1f, 0.4f, 0.3f), 60f, 2.5f);
            // banners hanging along the wall
            Banner(cath, new Vector3(-6.5f, 20f, -5f), 1.2f);
            Banner(cath, new Vector3(6.5f, 20f, -5f), 1.2f);

            // ---------------- burning braziers ----------------
            for (int i = 0; i < 4; i++)
            {
                // The braziers sit at x = -30, -10, 10 and 30.
                Vector3 p = new Vector3(-30f + i * 20f, 0f, 92f);
                // Uses position, not localPosition, so the brazier coordinates are world-space,
                // unlike the cathedral's offset.
                Transform b = new GameObject("Brazier").transform; b.SetParent(root, false); b.position = p;
                Fx.Cyl(b, Vector3.zero, 0.5f, 0.3f, 3f, darkStone);
                Fx.Cyl(b, new Vector3(0, 3f, 0f), 0.6f, 1.6f, 1f, gold, 10);
                Vfx.Smoke(b, new Vector3(0, 4.2f, 0f), new Color(1f, 0.5f, 0.15f, 0.9f), 14f, new Vector2(0.6f, 1.3f), new Vector2(0.4f, 0.8f), 0.6f, 2.5f, true);
                Fx.Light(b, new Vector3(0, 5f, 0f), new Color(1f, 0.55f, 0.2f), 20f, 3f);
            }

            // ---------------- skull piles and servo-skulls ----------------
            Material bone = Fx.Mat(Bone, 0.3f), socket = Fx.Mat(new Color(0.05f, 0.04f, 0.04f), 0.1f);
            for (int i = 0; i < 6; i++)
            {
                // The six piles spread from 120° in 52° steps, each with up to 12° of jitter, at a
                // radius of 84 to 102.
                Vector3 p = Polar(120f + i * 52f + (float)rng.NextDouble() * 12f, 84f + (float)rng.NextDouble() * 18f);
                Transform pile = new GameObject("SkullPile").transform; pile.SetParent(root, false); pile.position = p;
                // four skulls at the base, two above them and one with eye sockets on top
                for (int j = 0; j < 7; j++)
                {
                    // Skulls 0–3 form a ring of radius 2 at height 0.8, skulls 4–5 a ring of 1.1
                    // at 1.9, and skull 6 sits centred on top at 3.
                    float ring = j < 4 ? 2f : j < 6 ? 1.1f : 0f;
                    float yy = j < 4 ? 0.8f : j < 6 ? 1.9f : 3f;
                    // The angle is in radians for Cos/Sin; j * 1.6 plus up to 1 of jitter spreads
                    // each ring unevenly.
                    float a = j * 1.6f + (float)rng.NextDouble();
                    // Only the top skull (j == 6) gets eye sockets. Skull returns the cranium, so
                    // the random yaw also turns the jaw and sockets with it.
                    Skull(pile, new Vector3(Mathf.Cos(a) * ring, yy, Mathf.Sin(a) * ring), 0.85f, bone, j == 6 ? socket : null).transform.localRotation = Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f);
                }
            }
            // tall banner poles with a gold crossbar
            for (int i = 0; i < 6; i++)
            {
                // The banner poles use no rng, so they always sit at 140° + i·52° on radius 110.
                Vector3 p = Polar(140f + i * 52f, 110f);
                Transform pole = new GameObject("BannerPole").transform; pole.SetParent(root, false); pole.position = p;
                // Each pole faces Center, so the banner offset at local z = +0.4 points into the
                // arena.
                pole.rotation = Quaternion.LookRotation(Center - p);
                Fx.Cyl(pole, Vector3.zero, 0.3f, 0.25f, 18f, darkStone);
                Fx.Box(pole, new Vector3(0f, 17.2f, 0f), new Vector3(6f, 0.35f, 0.35f), gold);
                Fx.Ball(pole, new Vector3(0f, 18.3f, 0f), 0.6f, gold, 6, 8);
                Banner(pole, new Vector3(0f, 12.5f, 0.4f), 1f);
            }
            // skulls floating as servo-skulls
            for (int i = 0; i < 8; i++)
            {
                // The eight servo-skulls sit 45° apart at random distances of 40 to 90 and heights
                // of 18 to 32.
                Vector3 p = Polar(i * 45f + 20f, 40f + (float)rng.NextDouble() * 50f, 18f + (float)rng.NextDouble() * 14f);
                GameObject skull = ServoSkull(root, p);
                // phase = i and a random speed keep the skulls from bobbing in sync.
                var bob = skull.AddComponent<Bob>(); bob.amplitude = 1.2f; bob.speed = 0.8f + (float)rng.NextDouble() * 0.6f; bob.phase = i;
                skull.AddComponent<Spin>().speed = 15f + i * 3f;
            }
        }

        // Full-size Imperial banner: red with a gold aquila.
        private static GameObject Banner(Transform parent, Vector3 pos, float s)
        {
            GameObject g = new GameObject("Banner");
            g.transform.SetParent(parent, false); g.transform.localPosition = pos;
            Material red = Fx.Mat(new Color(0.45f, 0.06f, 0.08f), 0.2f);
            Material gold = Fx.Mat(Gold, 0.7f, 0.5f);
            Fx.Box(g.transform, Vector3.zero, new Vector3(5f, 9f, 0.15f) * s, red);
            Fx.Box(g.transform, new Vector3(0, -4.6f, 0) * s, new Vector3(5.2f, 0.3f, 0.2f) * s, gold);
            // A 45°-rotated square below the gold hem gives the banner its hanging point.
            Fx.Box(g.transform, new Vector3(0, -5.3f, 0) * s, new Vector3(2f, 2f, 0.12f) * s, red, Quaternion.Euler(0, 0, 45));
            // aquila: two wings and two heads
            foreach (float side in new[] { -1f, 1f })
            {
                Fx.Box(g.transform, new Vector3(side * 1.4f, 0.4f, -0.12f) * s, new Vector3(2.2f, 0.5f, 0.06f) * s, gold, Quaternion.Euler(0, 0, side * 25f));
                Fx.Box(g.transform, new Vector3(side * 1.3f, -0.3f, -0.12f) * s, new Vector3(1.8f, 0.4f, 0.06f) * s, gold, Quaternion.Euler(0, 0, side * 15f));
                Fx.Ball(g.transform, new Vector3(side * 0.6f, 1.6f, -0.15f) * s, 0.55f * s, gold, 6, 8);
                Fx.Egg(g.transform, new Vector3(side * 1.15f, 1.5f, -0.15f) * s, new Vector3(0.35f, 0.22f, 0.12f) * s, gold);
                Fx.Egg(g.transform, new Vector3(side * 0.35f, 1.2f, -0.2f) * s, new Vector3(0.18f, 0.45f, 0.1f) * s, gold);
            }
            return g;
        }

        // Simple skull: a round cranium with a jaw block and optional eye sockets.
        private static GameObject Skull(Transform parent, Vector3 pos, float s, Material bone, Material socket = null)
        {
            GameObject g = Fx.Ball(parent, pos, 0.7f * s, bone, 6, 8);
            Fx.Box(g.transform, new Vector3(0, -0.45f, 0.3f) * s, new Vector3(0.7f, 0.35f, 0.5f) * s, bone); // jaw
            if (socket) foreach (float x in new[] { -0.25f, 0.25f }) Fx.Ball(g.transform, new Vector3(x, 0.05f, 0.58f) * s, 0.17f * s, socket, 4, 6);
            return g;
        }

        // A floating skull with servo arms and a glowing red eye.
        private static GameObject ServoSkull(Transform parent, Vector3 pos)
        {
            // Built at scale 1.6, so the eye, light and arm offsets below are fixed numbers fitted
            // to that size, not multiplied by s.
            GameObject g = Skull(parent, pos, 1.6f, Fx.Mat(Bone, 0.35f), Fx.Mat(new Color(0.08f, 0.05f, 0.05f), 0.2f));
            Fx.Ball(g.transform, new Vector3(0.4f, 0.1f, 0.95f), 0.22f, Fx.Mat(Blood, 0.9f, 4f), 6, 8); // red eye glow
            Fx.Light(g.transform, new Vector3(0.4f, 0.1f, 1.4f), new Color(1f, 0.1f, 0.05f), 8f, 3f);
            // servo arms
            Fx.Cyl(g.transform, new Vector3(0f, 1.0f, 0f), 0.05f, 0.03f, 1.6f, Fx.Mat(Iron, 0.6f), 5);
            Fx.Cyl(g.transform, new Vector3(0f, -1.6f, 0f), 0.25f, 0.1f, 0.9f, Fx.Mat(Iron, 0.6f), 6);
            foreach (float x in new[] { -1.3f, 1.3f }) Fx.Box(g.transform, new Vector3(x, 0.2f, 0f), new Vector3(1.2f, 0.12f, 0.5f), Fx.Mat(Iron, 0.6f), Quaternion.Euler(0, 0, x * 8f));
            return g;
        }

        /// <summary>
        /// Nothing is animated here; the Bob and Spin components added in BuildSet move the skulls
        /// on their own.
        /// </summary>
        public override void UpdateSet(Transform root, float t) { }

        /// <summary>
        /// All positions and sizes scale with R, so the decor keeps its layout at any sky radius.
        /// </summary>
        public override void BuildSkyDecor(Transform decor, float R)
        {
            // A burning planet behind the cathedral, wrapped in a glowing atmosphere.
            Vector3 skyDir = new Vector3(-0.55f, 0.35f, 0.76f).normalized;
            Transform planet = new GameObject("BurningPlanet").transform; planet.SetParent(decor, false);
            // The planet sits at 0.68 R along a fixed direction that is up and toward +z, above
            // the side where the cathedral stands.
            planet.localPosition = skyDir * R * 0.68f;
            Fx.Ball(planet, Vector3.zero, R * 0.11f, Fx.Tex("WHPlanet", Fx.Pixels(new Color(1f, 0.45f, 0.1f), new Color(0.25f, 0.04f, 0.03f), 12, 9, 1f), Color.white, 0.1f, 2f), 14, 20);
            // a thin ragged atmosphere glow
            Fx.Ball(planet, Vector3.zero, R * 0.125f, Fx.Glow(new Color(1f, 0.35f, 0.1f, 0.25f)), 12, 16);
            Fx.Ball(planet, Vector3.zero, R * 0.145f, Fx.Glow(new Color(1f, 0.2f, 0.1f, 0.1f)), 12, 16);
            planet.gameObject.AddComponent<Spin>().speed = 1.5f;
            // Smoke clouds low around the horizon.
            System.Random r = new System.Random(40);
            for (int i = 0; i < 12; i++)
            {
                // A negative x Euler angle tilts forward upward, so each smoke cloud sits 4° to
                // 34° above the horizon at a random heading.
                Vector3 ax = Quaternion.Euler(-(float)r.NextDouble() * 30f - 4f, (float)r.NextDouble() * 360f, 0f) * Vector3.forward;
                Transform col = new GameObject("Smoke").transform; col.SetParent(decor, false);
                col.localPosition = ax * R * 0.66f;
                // Four puffs in a row, 0.025 R apart along the cloud's local x, each with a small
                // random rise.
                for (int j = 0; j < 4; j++)       // puffs in a row
                    Fx.Ball(col, new Vector3(j * R * 0.025f, (float)r.NextDouble() * R * 0.01f, 0f), R * (0.02f + (float)r.NextDouble() * 0.015f), Fx.Glow(new Color(0.25f, 0.08f, 0.12f, 0.5f)), 6, 10);
            }
            // Small bobbing drones with a red eye, low in the sky.
            for (int i = 0; i < 6; i++)
            {
                // The six drones are 60° apart from 15°, climbing from 12° to 27° of elevation as
                // i grows.
                Vector3 pos = Quaternion.Euler(-12f - i * 3f, i * 60f + 15f, 0f) * Vector3.forward;
                GameObject drone = Fx.Ball(decor, pos * R * 0.5f, R * 0.006f, Fx.Glow(new Color(0.9f, 0.85f, 0.75f, 0.9f)), 6, 8);
                Fx.Ball(drone.transform, Vector3.forward * R * 0.004f, R * 0.002f, Fx.Glow(new Color(1f, 0.1f, 0.05f, 1f)), 4, 6);
                drone.AddComponent<Bob>().amplitude = R * 0.004f;
            }
        }

        // Space Marine armour: navy with gold trim, red eyes.
        public override Material CocoaMaterial(Material m, MatInfo info)
        {
            if (info.Eye) return Fx.Mat(info.Glint ? new Color(1f, 0.8f, 0.7f) : Blood, 0.95f, new Color(1f, 0.1f, 0.05f), info.Glint ? 5f : 3.5f);
            if (info.Mouth) return m;
            if (info.Dark) return Fx.Mat(new Color(0.1f, 0.1f, 0.12f), 0.7f);
            // The lerp keeps 70% flat navy and 30% navy tinted by the original colour; for
            // example, a white source stays plain Blue, while a dark source gives a darker blue.
            return Fx.Mat(Color.Lerp(Blue, info.Color * Blue, 0.3f), 0.75f);
        }

        // Armour pieces: gold-trimmed pauldrons on the front legs, a chest plate, a purity seal and a
        // gold ring on the head.
        public override void BuildCocoaExtras(Transform extras, CocoaParts parts)
        {
            Material armour = Fx.Mat(Blue, 0.8f);
            Material gold = Fx.Mat(Gold, 0.8f, 0.5f);
            // Each tuple pairs a front leg with its side sign, which mirrors the stud position and
            // the tilt below.
            foreach (var pad in new[] { (parts.LegFL, -1f), (parts.LegFR, 1f) })
            {
                Transform leg = pad.Item1;
                float side = pad.Item2;
                GameObject p = new GameObject("Pauldron");
                Fx.Egg(p.transform, Vector3.zero, new Vector3(2.4f, 1.9f, 2.6f), armour);
                Fx.Cyl(p.transform, new Vector3(0, -0.6f, 0), 2.55f, 2.5f, 0.45f, gold, 16, null, false, false);
                Fx.Ball(p.transform, new Vector3(side * 1.3f, 1f, 0.8f), 0.45f, gold, 6, 8);
                // OnPart attaches the pauldron to the leg, so it follows the leg's animation; the
                // side * -20° roll tips it outward.
                OnPart(leg, p, new Vector3(side * 0.9f, 0.4f, 0.2f), Quaternion.Euler(0, 0, side * -20f));
            }
            // Chest plate just above the torso pivot.
            GameObject chestPlate = Fx.Cyl(null, Vector3.zero, 3.2f, 3.4f, 0.7f, gold, 18, null, false, false);
            OnPart(parts.Torso, chestPlate, parts.BodyCenter + new Vector3(0, 0.8f, 4.5f), Quaternion.Euler(70f, 0, 0));
            // The purity seal on his chest - a red wax disc with two parchment strips.
            GameObject seal = new GameObject("PuritySeal");
            Fx.Cyl(seal.transform, Vector3.zero, 0.9f, 0.85f, 0.3f, Fx.Mat(new Color(0.6f, 0.05f, 0.06f), 0.6f, 0.4f), 12, Quaternion.Euler(90f, 0, 0), false, true);
            Fx.Box(seal.transform, new Vector3(-0.2f, -1.5f, -0.05f), new Vector3(0.8f, 2.4f, 0.05f), Fx.Mat(new Color(0.92f, 0.86f, 0.68f), 0.1f), Quaternion.Euler(0, 0, 6f));
            Fx.Box(seal.transform, new Vector3(0.35f, -1.2f, -0.06f), new Vector3(0.6f, 1.8f, 0.05f), Fx.Mat(new Color(0.92f, 0.86f, 0.68f), 0.1f), Quaternion.Euler(0, 0, -8f));
            OnPart(parts.Torso, seal, parts.BodyCenter + new Vector3(1.2f, 0.4f, 5.4f), Quaternion.Euler(-15, 0, 0));
            // A gold ring on the head.
            GameObject orbRing = Fx.Cyl(null, Vector3.zero, 3f, 3.05f, 0.45f, gold, 18, null, false, false);
            // The gold ring is tilted -10° and placed 1.6 above HeadCenter, so it rides with the
            // head.
            OnPart(parts.Head, orbRing, parts.HeadCenter + new Vector3(0, 1.6f, 0), Quaternion.Euler(-10f, 0, 0));
            // A red glow on the armour.
            Fx.Light(extras, new Vector3(0f, 8.6f, 6.5f), new Color(1f, 0.1f, 0.05f), 14f, 2.5f);
        }

        /// <summary>
        /// Allied minions are left as they are; enemy minions get a blue-and-gold retint,
        /// gold-trimmed shoulder pads and a red crest, and ranged ones also get a gun-like box.
        /// </summary>
        public override void DressMinion(Transform model, MinionKind kind, int variant, bool ally)
        {
            if (ally) return;
            Fx.Retint(model, new Color(0.25f, 0.35f, 0.75f), Gold, 0.1f);
            Material gold = Fx.Mat(Gold, 0.7f, 0.5f);
            foreach (float x in new[] { -3f, 3f })
            {
                GameObject p = Fx.Egg(model, new Vector3(x, 6.3f, 3.2f), new Vector3(1.5f, 1.2f, 1.6f), Fx.Mat(new Color(0.22f, 0.3f, 0.65f), 0.8f), null, 6, 8);
                Fx.Cyl(p.transform, new Vector3(0, -0.4f, 0), 1.6f, 1.55f, 0.3f, gold, 12, null, false, false);
            }
            Fx.Box(model, new Vector3(0f, 11.2f, 4.2f), new Vector3(0.5f, 1.2f, 3.4f), Fx.Mat(Blood, 0.3f));
            if (kind == MinionKind.Ranged) Fx.Box(model, new Vector3(2.2f, 5f, 7f), new Vector3(0.9f, 1.1f, 3.2f), Fx.Mat(Iron, 0.6f));
        }

        // ------------------------- Lascannon consoles (the 3 charge points) -------------------------
        public override string PropContext(int slot, int state) => state == 1 ? "Fire the ORBITAL LANCE" : "Lascannon Console (charging)";
        /// <summary>
        /// Both the primed state and the charge are required. The 99.5 threshold also appears in
        /// UpdateHud, OnDamageDealt, OnInteract and AutoTest, so it must change in all of them
        /// together.
        /// </summary>
        public override bool PropAvailable(int slot, int state, GauntletNet net, CharacterBody who) =>
            state == 1 && net && net.f[F_Charge] >= 99.5f;
        public override float PropRadius(int slot) => 4f;
        /// <summary>
        /// The visual depends on state: a primed console (state 1) gets a red lamp, a brighter
        /// skull glow, a READY label and a light pillar; otherwise the lamp is green.
        /// </summary>
        public override void BuildProp(Transform visual, int slot, int state)
        {
            Material metal = Fx.Mat(Iron, 0.6f);
            Material gold = Fx.Mat(Gold, 0.7f, 0.5f);
            Color Lamp = state == 1 ? Lance : new Color(0.3f, 0.9f, 0.4f);
            Fx.Box(visual, new Vector3(0, 0.6f, 0), new Vector3(4f, 1.2f, 3f), metal);                       // base cabinet
            Fx.Box(visual, new Vector3(0, 1.9f, 0.3f), new Vector3(3f, 1.6f, 1.6f), metal);                  // screen housing
            Fx.Box(visual, new Vector3(0, 2.4f, -0.45f), new Vector3(2.4f, 1.2f, 0.1f), Fx.Mat(Lamp, 0.9f, 2.5f), Quaternion.Euler(-25, 0, 0)); // glowing screen
            Fx.Box(visual, new Vector3(0, 1.25f, 0), new Vector3(4.2f, 0.2f, 3.2f), gold);                   // gold trim plate
            Skull(visual, new Vector3(0f, 3.2f, 0.6f), 0.8f, Fx.Mat(Bone, 0.3f), Fx.Mat(Blood, 0.9f, state == 1 ? 3f : 0.5f)); // skull on top
            // a lascannon barrel sticking up
            Fx.Cyl(visual, new Vector3(1.4f, 1.2f, 1f), 0.45f, 0.35f, 6f, metal, 10, Quaternion.Euler(-15, 0, 0));
            Fx.Cyl(visual, new Vector3(1.4f, 4.5f, 1.85f), 0.55f, 0.55f, 0.4f, gold, 10, Quaternion.Euler(-15, 0, 0));
            // In state 0 the label is empty and UpdateProp fills it in; the name "Label" is what
            // UpdateProp's Find path looks up.
            Fx.Text(visual, new Vector3(0, 5.4f, 0), state == 1 ? "<b>READY</b>" : "", Lamp, 0.8f, true).name = "Label";
            Fx.Light(visual, new Vector3(0, 3, -1), Lamp, 12f, state == 1 ? 4f : 1.5f);
            // The pillar is placed at the visual's world position.
            if (state == 1) Vfx.LightPillar(visual.position, 1.6f, 1.5f);
        }
        public override void UpdateProp(Transform prop, int slot, int state, GauntletNet net)
        {
            // In state 1 the label is left alone, so the READY text built in BuildProp stays.
            if (!net || state == 1) return;
            Transform lbl = prop.Find("Visual/Label");
            TextMesh tm = lbl ? lbl.GetComponent<TextMesh>() : null;
            // The charge is shown with no decimals, so 40 shows as "CHARGING 40%".
            if (tm) tm.text = $"CHARGING {net.f[F_Charge]:0}%";
        }
        public override void UpdateHud(GauntletHud hud, GauntletNet net, CharacterBody me)
        {
            // The bar fills to c / 100 and turns lance-red with the ready text once the charge
            // reaches 99.5.
            float c = net.f[F_Charge];
            hud.Bar(0, c >= 99.5f ? "ORBITAL LANCE READY - use a console!" : $"Orbital Lance charge  {c:0}%", c / 100f, c >= 99.5f ? Lance : Gold);
            // CeilToInt makes a countdown of 0.2 s read as 1s, so "0s" only shows once the timer
            // has run out.
            hud.Line($"Space Pups remaining: {net.i[I_Pups]}  ·  Next drop pod assault in {Mathf.CeilToInt(net.f[F_AssaultIn])}s  ·  Lances: {net.i[I_Lances]}");
        }
        /// <summary>
        /// Client-side visuals for each server event; ap can be null, in which case the lance beam
        /// doesn't follow anything and the sound has no source object.
        /// </summary>
        public override void OnEvent(int kind, Vector3 pos, float a, int b)
        {
            var ap = CocoaPhaseController.Active;
            GameObject bossObj = ap ? ap.gameObject : null;
            switch (kind)
            {
            case EvAssault: GauntletHud.Say("DROP POD ASSAULT", new Color(0.55f, 0.65f, 1f), 2.2f); break;
            case EvCharge: Vfx.Burst(pos + Vector3.up, Gold, Color.white, 20, new Vector2(3, 8), new Vector2(0.3f, 0.8f), new Vector2(0.4f, 0.8f)); break;
            case EvReady:
                GauntletHud.Say("ORBITAL LANCE READY", Lance, 2.5f);
                // A light pillar at every console position points players to any console they can
                // use.
                foreach (var cp in ConsolePos) Vfx.LightPillar(cp, 2f, 2f);
                break;
            case EvLance:
                GauntletHud.Say("ORBITAL LANCE", Lance, 2.5f);
                // a short-lived beam that follows him
                GameObject beam = new GameObject("OrbitalLance"); var lb = beam.AddComponent<LanceBeam>();
                // The beam starts at pos (the boss's foot sent by OnInteract) and follows the
                // boss's transform after that.
                lb.follow = ap ? ap.transform : null; beam.transform.position = pos;
                RoR2.Util.PlaySound("Play_voidRaid_superLaser_start", bossObj);
                break;
            case EvPodOpen: Vfx.Burst(pos + Vector3.up * 2f, new Color(0.4f, 0.5f, 1f), Gold, 30, new Vector2(3, 9), new Vector2(0.5f, 1.2f), new Vector2(0.5f, 1f)); break;
            }
        }

        // The orbital beam: fades in, follows the boss for three seconds and fades out.
        private class LanceBeam : MonoBehaviour
        {
            public Transform follow;
            private LineRenderer outer, core;
            private Light glow;
            private float t0;
            private Vector3 at;
            void Start()
            {
                t0 = Time.time;
                at = transform.position;
                outer = Fx.Line(new Color(1f, 0.3f, 0.2f, 0.75f), 9f); outer.transform.SetParent(transform, false);
                core = Fx.Line(new Color(1f, 0.95f, 0.9f, 1f), 3.5f); core.transform.SetParent(transform, false);
                glow = Fx.Light(transform, Vector3.up * 3f, Lance, 60f, 8f);
                CosmicFx.Shockwave(at + Vector3.up, Lance, 40f, 0.8f);
            }
            void Update()
            {
                float e = Time.time - t0;
                // Tracks 5.5 below the followed transform; if that transform is gone, the beam
                // stays at its last point.
                if (follow) at = follow.position + Vector3.down * 5.5f;
                // For example, e = 0.1 gives 0.5 while fading in, e = 1.5 gives 1, and e = 2.85
                // gives (3 − 2.85) / 0.3 = 0.5 while fading out.
                float intensity = e < 0.2f ? e / 0.2f : (e > 2.7f ? Mathf.Clamp01((3f - e) / 0.3f) : 1f);
                // Both beams run from 400 units above down to the ground point, with widths scaled
                // by the fade.
                CosmicFx.SetBeam(outer, at + Vector3.up * 400f, at, 9f * intensity, 0.15f);
                CosmicFx.SetBeam(core, at + Vector3.up * 400f, at, 3.5f * intensity, 0.1f);
                if (glow) { glow.transform.position = at + Vector3.up * 3f; glow.intensity = 8f * intensity; }
                // A 30% chance per frame, so the number of sparks grows with frame rate.
                if (UnityEngine.Random.value < 0.3f) Vfx.Burst(at + Vector3.up, Lance, Color.white, 8, new Vector2(6, 16), new Vector2(0.5f, 1.2f), new Vector2(0.3f, 0.7f));
                if (e > 3f) Destroy(gameObject);
            }
        }

        // ------------------------- Server / attacks -------------------------
        public override void ServerStart(RealmContext ctx)
        {
            nextAssault = ctx.Time + 14f; nextCount = 0f;
            for (int i = 0; i < ConsolePos.Length; i++)
                ctx.SpawnProp(i, ConsolePos[i], 0, Quaternion.LookRotation(Center - ConsolePos[i]).eulerAngles.y);
            // Seeds the HUD countdown right away so clients don't show 0 before the first
            // ServerUpdate.
            if (ctx.Net) { ctx.Net.f[F_AssaultIn] = 14f; ctx.Net.Dirty(); }
        }

        public override void ServerUpdate(RealmContext ctx, float dt)
        {
            GauntletNet net = ctx.Net;
            if (!net) return;
            // Counts summons only every 0.5 s, and marks net dirty only when the count changed.
            if (ctx.Time >= nextCount) { nextCount = ctx.Time + 0.5f; int n = ctx.SummonBodies().Count; if (n != net.i[I_Pups]) { net.i[I_Pups] = n; net.Dirty(); } }
            float r = Mathf.Max(0f, nextAssault - ctx.Time);
            // The countdown is sent only when it drifts more than 0.5 s from the last sent value,
            // which limits network updates; the HUD rounds it up.
            if (Mathf.Abs(r - net.f[F_AssaultIn]) > 0.5f) { net.f[F_AssaultIn] = r; net.Dirty(); }
            // nextAssault only advances when ForceAttack(3) succeeds, so a busy boss retries on
            // later updates. PickAttack never returns 3, which leaves this as the only path to
            // drop pods.
            if (r <= 0f && ctx.BossFree && ctx.ForceAttack(3, ctx.RandomPlayer(), false))
            {
                nextAssault = ctx.Time + AssaultEvery;
                ctx.Event(EvAssault, ctx.BossFoot);
                ctx.Say("<color=#8CA0FF><size=115%>DROP POD ASSAULT!</size></color> <style=cIsUtility>Kill the Space Pups to charge the Lascannon Consoles.</style>");
            }
        }

        // Each Space Pup that dies charges the consoles; at full charge all consoles become usable.
        public override void OnDamageDealt(RealmContext ctx, DamageReport r)
        {
            GauntletNet net = ctx.Net;
            if (!net || r == null || !r.victimBody || !r.victim || r.victim.alive) return;
            if (!Minions.IsMinion(r.victimBody) || !r.victimBody.teamComponent || r.victimBody.teamComponent.teamIndex != TeamIndex.Monster) return;
            if (net.f[F_Charge] >= 99.5f) return;
            // Min(100) caps the total; with 20 per kill, the fifth kill lands exactly on 100.
            net.f[F_Charge] = Mathf.Min(100f, net.f[F_Charge] + ChargePerKill);
            net.i[I_Kills]++;
            ctx.Event(EvCharge, r.victimBody.corePosition);
            if (net.f[F_Charge] >= 99.5f)
            {
                // Priming turns every console to state 1 together; any one of them can then fire.
                for (int i = 0; i < ConsolePos.Length; i++) ctx.SetPropState(i, 1);
                ctx.Event(EvReady, ctx.BossFoot);
                ctx.Say("<color=#FF6040><size=115%>ORBITAL LANCE READY!</size></color> <style=cIsUtility>Interact with any Lascannon Console.</style>");
            }
            // One Dirty call covers the charge, the kill count and any prime change made above.
            net.Dirty();
        }

        /// <summary>
        /// Spends a full charge: it resets the charge to 0, counts the lance, returns all consoles
        /// to state 0, then applies 12% damage, a 4 s dazed stun and Expose(4, 1.8). A second
        /// interaction fails until the consoles are recharged.
        /// </summary>
        public override void OnInteract(RealmContext ctx, RealmProp prop, CharacterBody who)
        {
            GauntletNet net = ctx.Net;
            // Guards against a missing net or prop, and against slots outside ConsolePos.
            if (!net || !prop || prop.slot < 0 || prop.slot >= ConsolePos.Length) return;
            if (prop.state != 1 || net.f[F_Charge] < 99.5f) return;
            net.f[F_Charge] = 0f; net.i[I_Lances]++; net.Dirty();
            for (int i = 0; i < ConsolePos.Length; i++) ctx.SetPropState(i, 0);
            ctx.Event(EvLance, ctx.BossFoot);
            // Falls back to "Someone" when who is null.
            string who2 = who ? who.GetUserName() : "Someone";
            ctx.Damage(0.12f, "<color=#FF6040><size=115%>ORBITAL LANCE!</size></color> <style=cIsDamage>" + who2 + " calls fire from orbit - the Primarch takes 12% and reels.</style>");
            ctx.Stun(4f, CocoaAnimator.Pose.Dazed);
            ctx.Expose(4f, 1.8f);
        }

        /// <summary>
        /// Scripted test by elapsed t: before 5 s it pulls the next assault to now; from 5 to 12 s
        /// it kills summons every call; after that it forces a charge of 99.9 (above the 99.5
        /// threshold) and primes the consoles; the following call fires through prop 0.
        /// </summary>
        public override void AutoTest(RealmContext ctx, CharacterBody player, float t)
        {
            GauntletNet net = ctx.Net;
            if (!net) return;
            if (t < 5f) { nextAssault = Mathf.Min(nextAssault, ctx.Time); return; }
            if (t < 12f) { ctx.KillSummons(false); return; }
            if (net.f[F_Charge] < 99.5f)
            {
                net.f[F_Charge] = 99.9f;
                for (int i = 0; i < ConsolePos.Length; i++) ctx.SetPropState(i, 1);
                net.Dirty(); return;
            }
            var pr = ctx.Prop(0);
            if (pr) OnInteract(ctx, pr, player);
        }

        // Attacks: 0 Chainsword cleave (three melee swings), 1 Bolter barrage (lines of bolts along
        // each target's lead), 2 Orbital strike (lascannon beams along each target's path) and
        // 3 Drop-pod assault (summons Space Pups that feed the consoles).
        public override int AttackCount => 4;
        /// <summary>
        /// Kinds 0–3 map to the attack scripts in MakeAttack.
        /// </summary>
        public override int SignatureKind => 1;
        public override float AttackInterval => 3.2f;

        /// <summary>
        /// Under 20 units: 55% cleave, 25% bolter, 20% orbital strike; farther: 50% bolter, 35%
        /// orbital, 15% cleave. Kind 3 is never picked here.
        /// </summary>
        public override int PickAttack(RealmContext ctx, CharacterBody target, float dist)
        {
            float r = UnityEngine.Random.value;
            if (dist < 20f) return r < 0.55f ? 0 : r < 0.8f ? 1 : 2;
            return r < 0.5f ? 1 : r < 0.85f ? 2 : 0;
        }

        /// <summary>
        /// Any kind other than 0–2 falls to DropPodAssault, which is how ForceAttack(3) reaches it.
        /// </summary>
        public override AttackScript MakeAttack(int kind)
        {
            switch (kind)
            {
            case 0: return new ChainswordCleave();
            case 1: return new BolterBarrage();
            case 2: return new OrbitalStrike();
            default: return new DropPodAssault();
            }
        }

        // Flat cone/arc zone on the ground showing where a melee weapon covers.
        private static GameObject ConeMarker(Vector3 origin, Vector3 dir, float range, float halfAngle, Color c)
        {
            List<Vector3> inner = new List<Vector3>(), outer = new List<Vector3>(), diag = new List<Vector3>();
            const int segs = 16;
            // With 16 segments there are 17 sample directions, so both edges of the arc are
            // included.
            for (int i = 0; i <= segs; i++)
            {
                Vector3 d = Quaternion.Euler(0, -halfAngle + 2f * halfAngle * i / segs, 0) * dir;
                inner.Add(d * 1.5f); outer.Add(d * range); diag.Add(d * (range - 0.6f));
            }
            GameObject z = new MeshBuilder().Strip(outer, inner, Fx.Glow(new Color(c.r, c.g, c.b, 0.25f)), true).Strip(outer, diag, Fx.Glow(new Color(c.r, c.g, c.b, 0.85f)), true).Spawn("ConeMarker", null);
            // Placed 0.15 above the arena floor at the origin's x/z; it destroys itself after 12 s
            // even if no caller removes it.
            z.transform.position = new Vector3(origin.x, CocoaArena.Center.y + 0.15f, origin.z); Fx.NoShadows(z); UnityEngine.Object.Destroy(z, 12f);
            return z;
        }

        private static GameObject Bolt()
        {
            GameObject b = new GameObject("Bolt");
            Fx.Egg(b.transform, Vector3.zero, new Vector3(0.3f, 0.3f, 0.7f), Fx.Mat(Gold, 0.7f, 1.5f), null, 5, 6);
            Fx.Ball(b.transform, new Vector3(0, 0, -0.6f), 0.35f, Fx.Glow(new Color(1f, 0.6f, 0.2f, 0.85f)), 4, 6);
            // The bolt destroys itself after 8 s no matter how it is used.
            Fx.NoShadows(b); UnityEngine.Object.Destroy(b, 8f); return b;
        }

        private static GameObject Pod()
        {
            GameObject p = new GameObject("DropPod");
            Fx.Cyl(p.transform, Vector3.zero, 2.2f, 1.2f, 5.5f, Fx.Mat(Blue, 0.7f));
            Fx.Cyl(p.transform, new Vector3(0, 5.5f, 0), 1.2f, 0.2f, 1.6f, Fx.Mat(Gold, 0.7f, 0.5f));
            Fx.Cyl(p.transform, new Vector3(0, 1.5f, 0), 2.3f, 2.2f, 0.5f, Fx.Mat(Gold, 0.7f, 0.5f));
            Fx.Ball(p.transform, new Vector3(0, -0.5f, 0), 2f, Fx.Glow(new Color(1f, 0.55f, 0.2f, 0.7f)), 6, 8); // retro-burner
            Fx.Light(p.transform, Vector3.down, new Color(1f, 0.55f, 0.2f), 20f, 4f);
            // The pod visual removes itself after 8 s; LandedPod leaves the wreck that stays
            // behind after impact.
            Fx.NoShadows(p); UnityEngine.Object.Destroy(p, 8f); return p;
        }

        // A landed pod stays as a smoking wreck for a while.
        private static void LandedPod(Vector3 q)
        {
            GameObject p = new GameObject("SpentPod"); p.transform.position = q;
            Material blue = Fx.Mat(Blue, 0.7f), gold = Fx.Mat(Gold, 0.7f, 0.5f);
            Fx.Cyl(p.transform, Vector3.zero, 1.2f, 1f, 5.5f, blue);
            Fx.Cyl(p.transform, new Vector3(0, 5.5f, 0), 1f, 0.2f, 1.4f, gold);
            // Four fins at 90° steps, each tilted -20° outward, splay around the base of the
            // wreck.
            for (int i = 0; i < 4; i++) Fx.Box(p.transform, Quaternion.Euler(0, i * 90f, 0) * new Vector3(0, 1.2f, 2.2f), new Vector3(2.2f, 0.25f, 3.2f), blue, Quaternion.Euler(0, i * 90f, 0) * Quaternion.Euler(-20, 0, 0));
            Vfx.Smoke(p.transform, Vector3.up, new Color(0.3f, 0.28f, 0.3f, 0.6f), 6f, new Vector2(1.5f, 3f), new Vector2(2f, 3.5f), 1.5f, 1.2f, true);
            UnityEngine.Object.Destroy(p, 14f);
        }

        /// <summary>
        /// Three swings land at 1.0, 1.6 and 2.35 s. Each one's cone marker appears 0.85 s before
        /// its hit and is removed at the hit. The last swing is wider (60°), longer (26) and hits
        /// harder (3.5).
        /// </summary>
        private class ChainswordCleave : AttackScript
        {
            public override float Duration => 3f;
            private static readonly float[] Times = { 1.0f, 1.6f, 2.35f };
            private static readonly float[] Angles = { -32f, 32f, 0f };
            private static readonly float[] Halves = { 42f, 42f, 60f };
            private static readonly float[] Ranges = { 22f, 22f, 26f };
            private readonly GameObject[] marks = new GameObject[3];
            private Vector3 dir;
            private GameObject sword;
            public override void Enter()
            {
                // dir is the flattened A − B offset, falling back to Fwd when shorter than 1 unit,
                // then normalized; it stays fixed for the whole attack.
                dir = Flat(A - B); if (dir.sqrMagnitude < 1f) dir = Fwd; dir.Normalize();
                Pose(CocoaAnimator.Pose.Bite, Duration, 0.35f);
                sword = Keep(new GameObject("Chainsword"));
                Fx.Box(sword.transform, new Vector3(0, 0, 4f), new Vector3(0.5f, 1.4f, 8f), Fx.Mat(new Color(0.7f, 0.72f, 0.75f), 0.85f));
                for (int i = 0; i < 10; i++) Fx.Box(sword.transform, new Vector3(0, 0.8f, 0.6f + i * 0.75f), new Vector3(0.3f, 0.35f, 0.3f), Fx.Mat(Iron, 0.5f), Quaternion.Euler(45, 0, 0));
                Fx.Box(sword.transform, new Vector3(0, 0, -0.6f), new Vector3(1.2f, 1.6f, 1.6f), Fx.Mat(Gold, 0.7f, 0.5f));
            }
            private Vector3 SwingDir(int k) { return Quaternion.Euler(0, Angles[k], 0) * dir; }
            public override void Frame(float t)
            {
                for (int i = 0; i < 3; i++)
                {
                    // The marker window opens 0.85 s before each hit; for swing 0 it runs from
                    // 0.15 to 1.0 s.
                    float perim = Times[i] - 0.85f;
                    // The !marks[i] check stops the marker from being rebuilt on every frame of
                    // its window.
                    if (t >= perim && t < Times[i] && !marks[i]) marks[i] = Keep(ConeMarker(B, SwingDir(i), Ranges[i], Halves[i], new Color(1f, 0.55f, 0.2f)));
                    if (t >= Times[i] && marks[i]) UnityEngine.Object.Destroy(marks[i]);
                }
                if (sword)
                {
                    // k is the current swing, and u is its progress from the previous hit time (0
                    // for the first swing).
                    int k = t < Times[0] ? 0 : (t < Times[1] ? 1 : 2);
                    float t0 = k == 0 ? 0f : Times[k - 1], u = Mathf.Clamp01((t - t0) / (Times[k] - t0));
                    // The middle swing's sign is flipped so strokes alternate: k = 0 goes from 38°
                    // to -102°, k = 1 from -38° to 102°, and k = 2 from 70° to -70° around dir.
                    float from = Angles[k] + (k == 1 ? -70f : 70f), to = Angles[k] - (k == 1 ? -70f : 70f);
                    // The sword holds the wind-up pose for 80% of the window, then sweeps in the
                    // last 20%; for swing 0 that means 0.8 to 1.0 s.
                    float ang = u < 0.8f ? from : Mathf.Lerp(from, to, (u - 0.8f) / 0.2f);
                    sword.transform.position = Mouth() + Vector3.down * 0.8f;
                    sword.transform.rotation = Quaternion.LookRotation(Quaternion.Euler(0, ang, 0) * dir);
                }
            }
            public override void Fixed(float t)
            {
                // Keeps the boss still and turned toward a point 10 units along dir during every
                // swing.
                Stop(); Face(B + dir * 10f, 180f);
                for (int i = 0; i < 3; i++)
                {
                    if (!Passed(Times[i])) continue;
                    // Hits come from B raised by 1; the final swing uses coefficient 3.5 instead
                    // of 3.
                    HitCone(B + Vector3.up, SwingDir(i), Ranges[i], Halves[i], i == 2 ? 3.5f : 3f, 1600f);
                    Sound("Play_merc_sword_impact"); Anim?.Bark();
                    // Six bursts at angles from -H to +H in steps of 0.4 H, at 70% of the range,
                    // cover the whole arc.
                    for (int j = 0; j < 6; j++) Vfx.Burst(B + Quaternion.Euler(0, -Halves[i] + j * Halves[i] * 0.4f, 0) * SwingDir(i) * Ranges[i] * 0.7f + Vector3.up * 1.5f, new Color(1f, 0.85f, 0.3f), Color.white, 16, new Vector2(6, 16), new Vector2(0.15f, 0.4f), new Vector2(0.2f, 0.5f));
                }
            }
        }

        // Bolter barrage: two lines of bolts walk across each target's predicted positions.
        private class BolterBarrage : AttackScript
        {
            public override float Duration => 3.8f;
            public override void Enter()
            {
                Pose(CocoaAnimator.Pose.Bark, Duration, 0.2f);
                // Falls back to A alone when Points is empty; Velocities may be shorter, in which
                // case the missing targets get no lead.
                Vector3[] origin = Points.Length > 0 ? Points : new[] { A };
                Vector3[] lead = Velocities;
                int groups = Mathf.Min(origin.Length, 6);
                for (int i = 0; i < groups; i++)
                {
                    Vector3 vel = i < lead.Length ? lead[i] : Vector3.zero;
                    for (int k = 0; k < 2; k++) // a short and a long lead per spot
                    {
                        Vector3 tgt = Ground(origin[i] + vel * (k == 0 ? 0.6f : 1.6f));
                        Vector3 d = Flat(tgt - B); if (d.sqrMagnitude < 1f) d = Fwd;
                        d = Quaternion.Euler(0, k == 0 ? -12f : 12f, 0) * d.normalized;
                        // Bolts are 4 apart, so a line spans 32 units and its aim point falls
                        // between bolts 6 and 7 (26 / 4 = 6.5).
                        Vector3 start = Ground(tgt) - d * 26f;
                        // Lines start at 0.9 s (short lead) and 1.8 s (long lead), offset 0.05 s
                        // per target. The latest bolt, target 5 and j = 8, lands at 2.05 + 0.96 =
                        // 3.01 s, inside the 3.8 s duration.
                        float tstart = 0.9f + k * 0.9f + i * 0.05f;
                        for (int j = 0; j < 9; j++)
                        {
                            Vector3 p = OnPlatform(start + d * (j * 4f), 2f);
                            float at = tstart + j * 0.12f;
                            // Each bolt is shown 0.7 s before its impact and flies from Mouth()
                            // over 0.3 s.
                            Strikes.Add(new Strike { At = at, Pos = p, Radius = 3.2f, Coef = 1.8f, Force = 700f, Color = new Color(1f, 0.6f, 0.2f), Shown = at - 0.7f,
                                Visual = () => Bolt(), From = Mouth(), Travel = 0.3f });
                        }
                    }
                }
            }
            public override void Fixed(float t)
            {
                Stop(); var tb = Target; if (tb) Face(tb.corePosition, 200f);
                // Eight barks from 0.9 to 2.65 s in steps of 0.25 s; only the even ones play a
                // sound, four in all.
                for (int i = 0; i < 8; i++)
                {
                    if (!Passed(0.9f + i * 0.25f)) continue;
                    Anim?.Bark();
                    if (i % 2 == 0) Sound("Play_merc_sword_impact");
                }
            }
        }

        // Orbital strike: flickering targeting lasers mark three lascannon hits along each target's path.
        private class OrbitalStrike : AttackScript
        {
            public override float Duration => 3f;
            /// <summary>
            /// Parallel to Strikes by index: lasers[i] is strike i's targeting laser, or null until
            /// it is first needed.
            /// </summary>
            private readonly List<LineRenderer> lasers = new List<LineRenderer>();
            public override void Enter()
            {
                Pose(CocoaAnimator.Pose.AuraFarm, 1.6f, 0.5f);
                Vector3[] origin = Points.Length > 0 ? Points : new[] { A };
                Vector3[] lead = Velocities;
                int groups = Mathf.Min(origin.Length, 6);
                for (int i = 0; i < groups; i++)
                {
                    Vector3 vel = i < lead.Length ? lead[i] : Vector3.zero;
                    for (int k = 0; k < 3; k++) // 3 successive beam hits along the path
                    {
                        Vector3 p = OnPlatform(Ground(origin[i] + vel * (0.8f + k * 0.6f)), 3f);
                        float at = 1.3f + k * 0.5f;
                        Strikes.Add(new Strike
                        {
                            At = at, Pos = p, Radius = 6f, Coef = 3.5f, Color = Lance,
                            Shown = 0.3f + k * 0.1f,
                            OnImpact = q => { var beam = Fx.Line(new Color(1f, 0.5f, 0.4f, 0.95f), 4f);
                                CosmicFx.SetBeam(beam, q + Vector3.up * 300f, q, 4f, 0.1f);
                                UnityEngine.Object.Destroy(beam.gameObject, .25f); CosmicFx.Shockwave(q + Vector3.up, Lance, 9f, 0.4f); }
                        });
                    }
                }
            }
            public override void Frame(float t)
            {
                for (int i = 0; i < Strikes.Count; i++)
                {
                    var st = Strikes[i];
                    while (lasers.Count <= i) lasers.Add(null);
                    // sin > 0.55 holds about 31% of each cycle of roughly 0.17 s; the i * 2.1
                    // phase offset keeps the lasers flickering out of step.
                    bool show = t >= st.Shown && t < st.At && (Mathf.Sin(t * 37f + i * 2.1f) > 0.55f);
                    if (show && lasers[i] == null)
                    {
                        // Built once the first time a strike shows; after that it is only switched
                        // on and off.
                        lasers[i] = Fx.Line(new Color(1f, 0.2f, 0.15f, 0.6f), 0.25f); Keep(lasers[i].gameObject);
                        CosmicFx.SetBeam(lasers[i], st.Pos + Vector3.up * 120f, st.Pos, 0.25f, .1f);
                    }
                    // Also switches the laser off after the strike's At time, once show is false.
                    if (lasers[i] != null) lasers[i].enabled = show;
                }
            }
            public override void Fixed(float t)
            {
                Stop(); if (Passed(0.3f)) Bark(1f, 0.7f, true);
            }
        }

        /// <summary>
        /// Drops 3 to 5 pods near the targets. Each pod falls 110 units over 1.1 s, landing from
        /// 1.9 s in 0.25 s steps. Its server callback summons one minion unless MaxPups summons are
        /// alive.
        /// </summary>
        private class DropPodAssault : AttackScript
        {
            public override float Duration => 3.4f;
            public override void Enter()
            {
                Pose(CocoaAnimator.Pose.Bark, 1.5f, 0.3f);
                System.Random r = Rng(0);
                // r.Next(3) returns 0 to 2, so n is 3 to 5.
                int n = 3 + r.Next(3);
                Vector3[] origin = Points.Length > 0 ? Points : new[] { A };
                for (int i = 0; i < n; i++)
                {
                    // Pods cycle through the origin points and land 9 to 16 units from one in a
                    // random direction.
                    Vector3 target = OnPlatform(Ground(origin[i % origin.Length]) + Quaternion.Euler(0, Range(r, 0f, 360f), 0) * Vector3.forward * Range(r, 9f, 16f), 8f);
                    // A C# for loop shares one i across iterations, so each closure captures its
                    // own copy in idx.
                    int idx = i;
                    Strikes.Add(new Strike { At = 1.9f + i * 0.25f, Pos = target, Radius = 5.5f, Coef = 3.5f, Color = new Color(0.45f, 0.55f, 1f), Shown = 0.25f,
                        Visual = () => Pod(), FallHeight = 110f, Travel = 1.1f,
                        OnImpact = q => { Fx.Boom(q + Vector3.up, 7f, new Color(1f, 0.6f, 0.3f)); LandedPod(q); },
                        OnImpactServer = q => { var host = GauntletHost.Instance; RealmContext hc = host ? host.Ctx : null;
                            // Returns when no host context exists or its Realm differs from this
                            // script's Realm, and stops spawning once 12 summons are alive.
                            if (hc == null || hc.Realm != Realm) return; if (hc.SummonBodies().Count >= MaxPups) return;
                            // idx % 3 == 2 makes the third pod summon a ranged pup; with at most 5
                            // pods, it is the only ranged one.
                            hc.Summon(idx % 3 == 2 ? MinionKind.Ranged : MinionKind.Melee, q + Vector3.forward * 2f);
                            hc.Event(EvPodOpen, q); } });
                }
                // Only the server posts the battle cry, so it appears once in chat.
                if (Server) Gauntlet.Say("<color=#8CA0FF>Cocoa, Primarch of the Good Boys:</color> \"BROTHERS! FOR THE TREAT BAG!\"");
            }
            /// <summary>
            /// Keeps the boss still and gives one bark as the pods are called in.
            /// </summary>
            public override void Fixed(float t) { Stop(); if (Passed(0.3f)) Bark(1.1f, 0.8f, true); }
        }
    }
}
