/*
 * Builds and runs a gacha-themed boss realm: the server turns damage dealt to the boss into gems,
 * adds a timed login bonus, and spends 160 gems per interaction with a capsule machine on a
 * weighted rarity roll with pity. OnInteract rolls the result, stores it as pending, marks the
 * machine as spinning and broadcasts EvPull; ServerUpdate hands it to Resolve PullDelay seconds
 * later, which heals, summons allies or damages and stuns the boss depending on rarity. UpdateHud
 * and UpdateProp read the shared gem, pity, timer and history slots, and OnEvent plays the
 * matching effects. The nested AttackScript classes are the boss's four attacks, chosen by
 * PickAttack and built by MakeAttack.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace CocoaBoss
{
    public class R19_Gacha : Realm
    {
        /// <summary>
        /// Rarity colours: Gold marks 5*, Purple 4*, Blue 3*, and Grey the lost 50/50 and the enemy
        /// pups. RarityTag uses similar hex colours in rich text.
        /// </summary>
        static readonly Color Gold = new Color(1f, .82f, .25f);
        static readonly Color Purple = new Color(.72f, .45f, 1f);
        static readonly Color Blue = new Color(.35f, .65f, 1f);
        static readonly Color Grey = new Color(.62f, .62f, .68f);
        static readonly Color Pastel = new Color(1f, .8f, .92f);
        /// <summary>
        /// Six colours reused by index for rings, arches, jewels and beams. Loops run to
        /// Rainbow.Length, so adding a colour adds a band everywhere, but Rainbow[5] and Rainbow[i
        /// * 2] for i up to 2 need at least six entries.
        /// </summary>
        static readonly Color[] Rainbow =
        {
            new Color(1f,.30f,.35f), new Color(1f,.6f,.2f), new Color(1f,.92f,.3f),
            new Color(.35f,.95f,.45f), new Color(.35f,.6f,1f), new Color(.72f,.4f,1f)
        };

        public override string Title => "Cocoa Impact: Summon Banner";
        public override string Inspiration => "gacha games";
        public override string BossName => "SSR Cocoa (Limited)";
        public override string Intro => "Damage Cocoa to earn Gems, then Interact with the capsule machine to pull (160 gems). A 5-star pull smites him from the sky - and pity guarantees one by the 8th pull.";
        public override Color Theme => Gold;

        public override RealmPalette Palette => RealmPalette.Make(
            new Color(.78f, .72f, 1f), new Color(1f, .93f, .97f), new Color(.98f, .86f, 1f),
            new Color(1.05f, 1f, 1.05f), 1f, new Color(1f, .95f, .9f), null, new Color(.97f, .92f, 1f));

        /// <summary>
        /// Cost is the gem price of one pull and GemCap allows at most ten stored pulls. Allies
        /// caps friendly summons for the 4* result and EnemyCap caps hostile summons from
        /// BannerUnits and PickAttack.
        /// </summary>
        const int Cost = 160, GemCap = 1600, LoginGems = 80, Allies = 6, EnemyCap = 6;
        /// <summary>
        /// PullDelay is both the server wait before Resolve and the lifetime of the Popper capsule,
        /// so the burst on the client lines up with the result.
        /// </summary>
        const float LoginEvery = 30f, PullDelay = 1.8f;
        /// <summary>
        /// Slot indices into the shared net state. I_Last holds 3, 4 or 5 for those rarities and 6
        /// for a 5* that lost the 50/50. I_Spinning is 1 while a pull is pending and 0 otherwise.
        /// </summary>
        const int I_Gems = 0, I_Pity = 1, I_Last = 2, I_Pulls = 3, I_Spinning = 4, I_FiveStars = 5;
        const int F_Login = 0;
        const int S_Last = 0, S_History = 1;
        /// <summary>
        /// Event codes passed through ctx.Event and handled in OnEvent; EvPull carries the rarity
        /// in its float argument.
        /// </summary>
        const int EvPull = 1, EvTrash = 2, EvFour = 3, EvWin = 4, EvLose = 5, EvLogin = 6;

        /// <summary>
        /// The capsule machine sits here, and pedestals within 18 units of it are skipped in
        /// BuildSet.
        /// </summary>
        static readonly Vector3 MachinePos = new Vector3(0f, 0f, -78f);

        // ---- scene --------------------------------------------------------

        static float FiveStarChance(int pity)
        {
            // Pity counts pulls since the last 5*, so the coming pull is number pity + 1. Traced:
            // pity 0 gives 0.06, pity 4 gives 0.06 + 1 * 0.12 = 0.18, pity 6 gives 0.42, and pity
            // 7 (the 8th pull) returns 1, which is the guarantee.
            int pull = pity + 1;
            if (pull >= 8) return 1f;
            return 0.06f + Mathf.Max(0, pull - 4) * 0.12f;
        }

        /// <summary>
        /// Builds the static arena: floor rings, a centre star, four rainbow arches, two banners,
        /// up to ten pedestals and six smoke clouds. Cloud placement is the only part that draws
        /// from rng, so it follows the caller's seed.
        /// </summary>
        public override void BuildSet(Transform root, System.Random rng)
        {
            // concentric radiant hoops
            for (int i = 0; i < Rainbow.Length; i++)
                Fx.FlatRing(root, Vector3.up * (0.07f + i * .002f), 116f - i * 3.2f, 3.2f,
                    Fx.Mat(Rainbow[i], .4f, .5f), 48);
            // gold ring and a glowing star in the middle
            Fx.FlatRing(root, Vector3.up * .08f, 32f, 1.6f, Fx.Mat(Gold, .7f, 1f), 48);
            // Star builds its mesh in the XY plane; the 90 degree X rotation lays it flat on the
            // floor.
            Star(root, Vector3.up * .1f, 22f, Fx.Glow(new Color(1f, .85f, .35f, .22f))).transform.localRotation =
                Quaternion.Euler(90f, 0f, 0f);

            // rainbow arches near the rim
            foreach (float deg in new[] { 20f, 160f, 200f, 340f })
            {
                // Each arch faces the arena centre; Flat drops the height and keeps LookRotation
                // from getting a zero vector.
                Vector3 p = Polar(deg, 100f, 0f);
                var arch = new GameObject("RainbowArch").transform;
                arch.SetParent(root, false);
                arch.position = p;
                arch.rotation = Quaternion.LookRotation(Flat(Center - p));
                for (int i = 0; i < Rainbow.Length; i++)
                    Fx.Hoop(arch, Vector3.zero, 21f - i * 1.1f, 0.55f, Fx.Mat(Rainbow[i], .5f, .9f),
                        null, 32);
                // Two short white posts at x = -18 and x = 18 mark the feet of the arches.
                Fx.Cyl(arch, new Vector3(-18f, 0, 0), 1.6f, 1.2f, 2f, Fx.Mat(Color.white, .3f), 10, null, true, true);
                Fx.Cyl(arch, new Vector3(18f, 0, 0), 1.6f, 1.2f, 2f, Fx.Mat(Color.white, .3f), 10, null, true, true);
            }

            // two banners
            BuildBanner(root, Polar(62f, 104f, 0f), "LIMITED BANNER: COCOA",
                "SSR Cocoa (Limited)  ·  0.6%", Gold);
            // Banners at 62 and 118 degrees and 104 units out; BuildBanner turns each one away
            // from the centre.
            BuildBanner(root, Polar(118f, 104f, 0f), "RATE UP!", "Featured: SSR Cocoa", Rainbow[0]);

            // ten capsule pedestals with a gacha star over each
            var ped = Fx.Mat(new Color(1f, .97f, 1f), .6f);
            for (int i = 0; i < 10; i++)
            {
                // Pedestals are spread every 36 degrees, offset by 18, on an 84-unit circle.
                Vector3 pos = Polar(i * 36f + 18f, 84f, 0f);
                // A pedestal that would overlap the machine is skipped, so fewer than ten may be
                // built.
                if (Vector3.Distance(pos, MachinePos) < 18f) continue;
                var ps = new GameObject("Pedestal").transform;
                ps.SetParent(root, false);
                ps.position = pos;
                // Cap colour cycles through Rainbow, so pedestals 6 to 9 repeat the first four
                // colours.
                Color cap = Rainbow[i % Rainbow.Length];
                Fx.Cyl(ps, Vector3.zero, 1.6f, 1.2f, 3.2f, ped, 10, null, true, true);
                Fx.Cyl(ps, new Vector3(0, 3.2f, 0), 1.4f, 1.4f, .3f, Fx.Mat(Gold, .8f, .6f), 10, null, false, true);
                var star = Star(ps, new Vector3(0, 5.4f, 0), 1.4f, Fx.Mat(cap, .6f, 2f));
                star.AddComponent<FaceCamera>();
                // Using the index as the Bob phase keeps the stars from bobbing in unison.
                star.AddComponent<Bob>().phase = i;
                Fx.Light(ps, new Vector3(0, 5f, 0), cap, 14f, 2.2f);
            }

            // drifting soft clouds
            for (int i = 0; i < 6; i++)
            {
                // Angle step 60 degrees plus up to 30 of jitter, radius 40 to 90 units, at height
                // 2.
                Vector3 c = Polar(i * 60f + (float)rng.NextDouble() * 30f, 40f + (float)rng.NextDouble() * 50f, 2f);
                var ps = Vfx.Smoke(root, c, new Color(1f, .92f, .6f, .9f), 5f,
                    new Vector2(.2f, .45f), new Vector2(2f, 3.5f), 12f, .5f, true);
                var v = ps.main;
                // A slight negative gravity modifier makes the smoke drift upward.
                v.gravityModifier = -0.05f;
            }
        }

        /// <summary>
        /// Builds a two-post sign at p that faces away from Center, with a dark back panel and a
        /// lighter front panel, accent bars above and below, title and subtitle text, and a row of
        /// five gold stars on top.
        /// </summary>
        static void BuildBanner(Transform root, Vector3 p, string title, string sub, Color accent)
        {
            var b = new GameObject("Banner").transform;
            b.SetParent(root, false);
            b.position = p;
            b.rotation = Quaternion.LookRotation(Flat(p - Center));
            var posts = Fx.Mat(new Color(.95f, .95f, 1f), .5f);
            Fx.Cyl(b, new Vector3(-15f, 0, 0), .6f, .6f, 24f, posts, 8, null, true, true);
            Fx.Cyl(b, new Vector3(15f, 0, 0), .6f, .6f, 24f, posts, 8, null, true, true);
            Fx.Panel(b, new Vector3(0, 16f, 0), 31f, 14f, Fx.Mat(new Color(.25f, .18f, .45f), .4f, .3f));
            // The front panel sits 0.1 units in front on -z so it does not z-fight with the back
            // panel, and the text at -0.3 sits in front of both.
            Fx.Panel(b, new Vector3(0, 16f, -.1f), 29f, 12f, Fx.Mat(new Color(.42f, .3f, .7f), .4f, .4f));
            Fx.Box(b, new Vector3(0, 23f, 0), new Vector3(32f, .8f, .6f), Fx.Mat(accent, .6f, 1.2f), null, false);
            Fx.Box(b, new Vector3(0, 9f, 0), new Vector3(32f, .8f, .6f), Fx.Mat(accent, .6f, 1.2f), null, false);
            Fx.Text(b, new Vector3(0, 18f, -.3f), title, accent, 2.6f);
            Fx.Text(b, new Vector3(0, 13.5f, -.3f), sub, Color.white, 1.4f);
            for (int i = 0; i < 5; i++) Star(b, new Vector3(-6f + i * 3f, 25.5f, 0f), 1.2f, Fx.Mat(Gold, .6f, 2f));
        }

        /// <summary>
        /// Returns v with its height removed. When that leaves almost nothing (squared length at
        /// most 0.001, for example straight up) it falls back to Vector3.forward, so callers can
        /// pass the result to LookRotation without checking.
        /// </summary>
        static Vector3 Flat(Vector3 v) { v.y = 0f; return v.sqrMagnitude > .001f ? v : Vector3.forward; }

        /// <summary>
        /// Ten vertices alternate between full radius and 0.42 of it, starting at the top (90
        /// degrees) and stepping 36 degrees, which gives a five-pointed star. Two fans with
        /// opposite normals make it visible from both sides.
        /// </summary>
        static GameObject Star(Transform parent, Vector3 pos, float size, Material m)
        {
            var pts = new List<Vector3>();
            for (int i = 0; i < 10; i++)
            {
                float a = (90f + i * 36f) * Mathf.Deg2Rad;
                float r = (i % 2 == 0 ? 1f : .42f) * size;
                pts.Add(new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r, 0f));
            }
            var go = new MeshBuilder().Fan(pts, Vector3.back, m).Fan(pts, Vector3.forward, m).Spawn("Star");
            // Without a parent the star stays at scene root, and pos becomes a world position.
            if (parent) go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            Fx.NoShadows(go);
            return go;
        }

        // A glowing capsule: a ball with a white band round its middle.
        static GameObject Capsule(Color c, float r, bool light = true, bool temp = true)
        {
            // With temp set (the default) the capsule deletes itself after 10 seconds; the prize
            // balls in the machine pass false so they persist.
            var go = new GameObject("Capsule");
            var m = Fx.Mat(c, .8f, 1.2f);
            Fx.Ball(go.transform, Vector3.zero, r, m, 8, 12);
            // The white band is 3% wider than the ball and sits slightly below centre so it shows
            // through the sphere.
            Fx.Cyl(go.transform, new Vector3(0, -r * .12f, 0), r * 1.03f, r * 1.03f, r * .24f, Fx.Mat(Color.white, .6f, .5f), 14, null, false, true);
            if (light) Fx.Light(go.transform, Vector3.zero, c, r * 6f, 2.5f);
            Fx.NoShadows(go);
            if (temp) Object.Destroy(go, 10f);
            return go;
        }

        // Rarity pillar that fades by itself.
        static void Pillar(Vector3 foot, float radius, Color c, float duration)
        {
            // A 90-unit-tall glowing cylinder that narrows to 60% of its radius. ShrinkAway
            // handles the fade, and the Destroy call a tenth of a second after duration removes
            // the object.
            var go = Fx.Cyl(null, foot, radius, radius * .6f, 90f,
                Fx.Glow(new Color(c.r, c.g, c.b, .4f)), 16, null, false, false);
            Fx.NoShadows(go);
            go.AddComponent<ShrinkAway>().duration = duration;
            Object.Destroy(go, duration + .1f);
        }

        /// <summary>
        /// Left empty, so the arena set has no per-frame animation.
        /// </summary>
        public override void UpdateSet(Transform root, float t)
        {
        }

        /// <summary>
        /// Adds sky decor at scales relative to R. The fixed seed 19 gives the same star clusters
        /// every time.
        /// </summary>
        public override void BuildSkyDecor(Transform decor, float R)
        {
            var rng = new System.Random(19);
            for (int i = 0; i < 7; i++)
            {
                // Negative X pitch between -10 and -40 degrees tips each cluster above the
                // horizon, with yaw steps of 51 degrees plus up to 20 of jitter.
                Vector3 d = Quaternion.Euler(-(float)rng.NextDouble() * 30f - 10f,
                    i * 51f + (float)rng.NextDouble() * 20f, 0f) * Vector3.forward;
                var cluster = new GameObject("FiveStars").transform;
                cluster.SetParent(decor, false);
                cluster.localPosition = d * R * .68f;
                cluster.gameObject.AddComponent<FaceCamera>();
                var m = Fx.Glow(new Color(1f, .85f, .3f, .7f));
                // Five stars in a row centred on the cluster; j - 2 runs from -2 to 2.
                for (int j = 0; j < 5; j++) Star(cluster, new Vector3((j - 2) * R * .035f, 0f, 0f), R * .014f, m);
                cluster.gameObject.AddComponent<Bob>().amplitude = R * .008f;
            }
            // a blazing rainbow bridge across the upper sky
            for (int side = 0; side < 2; side++)
            {
                // Two rainbow arcs 200 degrees apart in yaw, placed at 0.72R and pushed slightly
                // down.
                Vector3 dir = Quaternion.Euler(0f, 60f + side * 200f, 0f) * Vector3.forward;
                var arc = new GameObject("SkyRainbow").transform;
                arc.SetParent(decor, false);
                arc.localPosition = dir * R * .72f + Vector3.down * R * .05f;
                arc.localRotation = Quaternion.LookRotation(dir);
                for (int i = 0; i < Rainbow.Length; i++)
                    Fx.Hoop(arc, Vector3.zero, R * (.3f - i * .012f), R * .006f,
                        Fx.Glow(new Color(Rainbow[i].r, Rainbow[i].g, Rainbow[i].b, .35f)),
                        null, 48);
            }
            // glittering haze high in the sky
            for (int i = 0; i < 4; i++)
                Vfx.Smoke(decor, Quaternion.Euler(-20f - i * 8f, i * 90f + 30f, 0f) * Vector3.forward * R * .6f,
                    new Color(1f, .95f, .75f, .8f), 6f, new Vector2(R * .004f, R * .009f), new Vector2(2f, 4f), R * .08f, .5f, false);
        }

        // ---- Cocoa "The Apex Summoner" -------------------------------------

        public override Material CocoaMaterial(Material m, MatInfo info)
        {
            // Glint parts of the eyes become bright white with emission 6; the rest of the eye
            // becomes amber with gold emission.
            if (info.Eye) return Fx.Mat(info.Glint ? Color.white : new Color(1f, .75f, .2f), .95f, info.Glint ? Color.white : Gold, info.Glint ? 6f : 2.2f);
            // The mouth keeps its source material.
            if (info.Mouth) return m;
            if (info.Dark) return Fx.Mat(new Color(.35f, .22f, .08f), .7f);
            // All other parts keep 25% of their own colour and take 75% gold, plus a gold
            // emission.
            return Fx.Mat(Color.Lerp(info.Color, new Color(1f, .84f, .38f), .75f), .85f, new Color(1f, .75f, .25f), .55f);
        }

        /// <summary>
        /// Adds the boss's decorations. UpdateCocoaExtras looks up the "Hoops" and "Stars" objects
        /// by name, so renaming them here stops their animation.
        /// </summary>
        public override void BuildCocoaExtras(Transform extras, CocoaParts parts)
        {
            // five-pointed golden crown with a jewel under each spike
            var crown = new GameObject("Crown");
            var gm = Fx.Mat(Gold, .9f, 1f);
            Fx.Cyl(crown.transform, Vector3.zero, 2.1f, 2.3f, 1.1f, gm, 16, null, false, false);
            for (int i = 0; i < 5; i++)
            {
                // Spikes are spaced 72 degrees around the crown at radius 2.15, with a jewel
                // halfway up each.
                Vector3 p = Quaternion.Euler(0, i * 72f, 0) * Vector3.forward * 2.15f;
                Fx.Cyl(crown.transform, p + Vector3.up * 1.1f, .45f, .05f, 1.3f, gm, 6, null, false, true);   // spike ...
                Fx.Ball(crown.transform, p + Vector3.up * .55f, .3f, Fx.Mat(Rainbow[i], .9f, 2f));  // ... with a jewel
            }
            // OnPart places the crown relative to the head centre, raised 2.7 units and tilted
            // back 6 degrees.
            OnPart(parts.Head, crown, parts.HeadCenter + new Vector3(0f, 2.7f, -.2f), Quaternion.Euler(-6f, 0f, 0f));
            // five crown stars sliding up and down
            var stars = new GameObject("Stars").transform;
            stars.SetParent(extras, false);
            stars.localPosition = new Vector3(0f, 15.5f, 2f);
            for (int i = 0; i < 5; i++)
                (Star(stars, new Vector3((i - 2) * 1.9f, -Mathf.Abs(i - 2) * .45f, 0f), .8f,
                    Fx.Mat(Gold, .7f, 2.5f))).name = "Star" + i;
            stars.gameObject.AddComponent<FaceCamera>();

            // three radiating hoops of rings around him
            var hoops = new GameObject("Hoops").transform;
            hoops.SetParent(extras, false);
            hoops.localPosition = new Vector3(0f, 5.5f, 0f);
            // Three hoops with radii 9.5, 10.4 and 11.3, tinted with Rainbow entries 0, 2 and 4.
            for (int i = 0; i < 3; i++)
                (Fx.Hoop(hoops, Vector3.zero, 9.5f + i * .9f, .18f, Fx.Glow(new Color(Rainbow[i * 2].r, Rainbow[i * 2].g, Rainbow[i * 2].b, .6f)), Quaternion.Euler(90f, 0, 0), 48)).name = "Hoop" + i;
            // lucky pillar of light
            var vs = Vfx.Smoke(extras, new Vector3(0, 6f, 0), new Color(1f, .9f, .55f, .9f), 10f,
                new Vector2(.2f, .45f), new Vector2(1f, 1.8f), 5f, .8f, true);
            var v = vs.main;
            // Negative gravity makes the gold smoke rise like a column of light.
            v.gravityModifier = -.1f;
            Fx.Light(extras, new Vector3(0, 7f, 0), Gold, 28f, 2.4f);
        }

        /// <summary>
        /// Animates the extras by rebuilding each child's transform from t each frame, so nothing
        /// accumulates between frames.
        /// </summary>
        public override void UpdateCocoaExtras(Transform extras, float t)
        {
            var hoops = extras.Find("Hoops");
            if (hoops)
                for (int i = 0; i < hoops.childCount; i++)
                    hoops.GetChild(i).localRotation = Quaternion.Euler(90f + Mathf.Sin(t * .7f + i * 2f) * 25f,
                        t * (40f + i * 25f) * (i % 2 == 0 ? 1 : -1), Mathf.Cos(t * .5f + i) * 20f);
            var stars = extras.Find("Stars");
            if (stars)
                for (int i = 0; i < stars.childCount; i++)
                {
                    var s = stars.GetChild(i);
                    // Repeats the V-shaped layout from BuildCocoaExtras (edge stars 0.9 units
                    // lower) and adds a 0.3-unit sine bob with a different phase per star.
                    s.localPosition = new Vector3((i - 2) * 1.9f, -Mathf.Abs(i - 2) * .45f + Mathf.Sin(t * 3f + i * .9f) * .3f, 0f);
                    s.localRotation = Quaternion.Euler(0, 0, Mathf.Sin(t * 2f + i) * 15f);
                }
        }

        // ---- the capsule machine & the banner ------------------------------

        public override string PropContext(int slot, int state) => string.Format("Pull x1  ({0} gems)", Cost);
        /// <summary>
        /// The interaction is offered only while no pull is spinning and at least Cost gems are
        /// held; OnInteract checks again on the server.
        /// </summary>
        public override bool PropAvailable(int slot, int state, GauntletNet net, CharacterBody who) =>
            net && net.i[I_Spinning] == 0 && net.i[I_Gems] >= Cost;
        public override float PropRadius(int slot) => 8f;

        /// <summary>
        /// Builds the machine: a pink body with gold trim, a crank, a translucent dome with 18
        /// prize balls, a spinning star on top and a price label. UpdateProp finds "Globe" and
        /// "Crank" by name under "Visual".
        /// </summary>
        public override void BuildProp(Transform visual, int slot, int state)
        {
            // a pastel gacha machine with a lucky-ball dome and a crank
            var body = Fx.Mat(new Color(1f, .62f, .78f), .5f);
            var trim = Fx.Mat(Color.white, .6f);
            var gm = Fx.Mat(Gold, .9f, .8f);
            Fx.Box(visual, new Vector3(0, 3.5f, 0), new Vector3(9f, 7f, 9f), body, null, true);
            Fx.Box(visual, new Vector3(0, 7.2f, 0), new Vector3(9.6f, .5f, 9.6f), gm);
            Fx.Box(visual, new Vector3(0, .3f, 0), new Vector3(9.6f, .6f, 9.6f), gm);
            Fx.Box(visual, new Vector3(0, 1.6f, 4.55f), new Vector3(3f, 2f, .3f), Fx.Mat(new Color(.15f, .1f, .2f), .4f));
            (Fx.Text(visual, new Vector3(0, 5.6f, 4.7f), "SUMMON", Color.white, 1.1f).transform).localRotation =
                Quaternion.Euler(0, 180f, 0);
            var crank = new GameObject("Crank").transform;
            crank.SetParent(visual, false);
            crank.localPosition = new Vector3(0, 4f, 4.7f);
            Fx.Cyl(crank, Vector3.zero, .5f, .5f, .8f, gm, 10, Quaternion.Euler(90f, 0, 0), false, true);
            Fx.Box(crank, new Vector3(0, 0, .9f), new Vector3(4.2f, .6f, .4f), gm);
            Fx.Ball(crank, new Vector3(1.9f, 0f, 1.4f), .55f, Fx.Mat(Rainbow[0], .8f, 1f), 8, 12);
            Fx.Ball(crank, new Vector3(-1.9f, 0f, 1.4f), .55f, Fx.Mat(Rainbow[4], .8f, 1f), 8, 12);
            // the dome (glass) and the prize balls inside
            Fx.Ball(visual, new Vector3(0, 13.5f, 0), 6.2f, Fx.Glow(new Color(.8f, .92f, 1f, .22f)), 12, 18);
            var balls = new GameObject("Globe").transform;
            balls.SetParent(visual, false);
            balls.localPosition = new Vector3(0, 13.5f, 0);
            // The fixed seed 1919 gives every machine the same ball layout.
            var rng = new System.Random(1919);
            for (int i = 0; i < 18; i++)
            {
                // A random direction scaled to 1.5 to 4.5 units from the dome centre.
                Vector3 p = new Vector3((float)rng.NextDouble() - .5f, (float)rng.NextDouble() - .5f,
                    (float)rng.NextDouble() - .5f).normalized * (1.5f + (float)rng.NextDouble() * 3f);
                // Capping y at 1 and then lowering it by 1.2 piles the balls in the lower part of
                // the 6.2-radius dome.
                p.y = Mathf.Min(p.y, 1f) - 1.2f;
                // Indices 0, 7 and 14 are gold, other multiples of 3 are purple and the rest are
                // blue. The balls have no light and are kept permanently.
                var bm = Capsule(i % 7 == 0 ? Gold : (i % 3 == 0 ? Purple : Blue), 1.1f, false, false);
                bm.transform.SetParent(balls, false);
                bm.transform.localPosition = p;
                bm.transform.localRotation = Quaternion.Euler((float)rng.NextDouble() * 360f, (float)rng.NextDouble() * 360f, 0f);
            }
            Fx.Cyl(visual, new Vector3(0, 19.2f, 0), 2.6f, 1.6f, 1.6f, gm, 14, null, false, true);
            Star(visual, new Vector3(0, 22.5f, 0), 1.8f, Fx.Mat(Gold, .8f, 2.5f)).AddComponent<Spin>().speed = 90f;
            Fx.Light(visual, new Vector3(0, 13.5f, 0), Gold, 26f, 3f);
            Fx.Text(visual, new Vector3(0, 26f, 0), string.Format("SUMMON  ·  {0} gems", Cost), Gold, 1.3f, true);
        }

        /// <summary>
        /// Spins the globe at 260 degrees per second while a pull is pending and idles it at 20;
        /// the crank turns only while spinning. A missing net counts as not spinning.
        /// </summary>
        public override void UpdateProp(Transform prop, int slot, int state, GauntletNet net)
        {
            bool spin = net && net.i[I_Spinning] == 1;
            var globe = prop.Find("Visual/Globe");
            if (globe) globe.Rotate(Vector3.up, (spin ? 260f : 20f) * Time.deltaTime, Space.World);
            var crank = prop.Find("Visual/Crank");
            if (crank && spin) crank.Rotate(Vector3.forward, 400f * Time.deltaTime, Space.World);
        }

        /// <summary>
        /// Any value of 5 or more shows a 5* tag, so Resolve's tags follow the rolled rarity rather
        /// than the I_Last code 6.
        /// </summary>
        static string RarityTag(int rarity) =>
            rarity >= 5 ? "<color=#FFD24D>5*</color>" : rarity == 4 ? "<color=#B873FF>4*</color>" : "<color=#5AA6FF>3*</color>";

        /// <summary>
        /// Shows the gem bar, pity bar, last pull with the login countdown, a history panel once
        /// any pull exists, and a banner while summoning.
        /// </summary>
        public override void UpdateHud(GauntletHud hud, GauntletNet net, CharacterBody me)
        {
            int gems = net.i[I_Gems], pity = net.i[I_Pity];
            // Whole pulls are gems / Cost with integer division, so 300 gems shows "1 pull". The
            // bar is full at 640 gems (four pulls).
            hud.Bar(0, string.Format("Gems  {0}   ·   {1} pull{2} ready", gems, gems / Cost, gems / Cost == 1 ? "" : "s"),
                gems / (float)(Cost * 4), Gold);
            hud.Bar(1, string.Format("Pity  {0}/8   ·   5* chance next pull: {1:0}%",
                pity, FiveStarChance(pity) * 100f), (pity + 1) / 8f, Purple);
            string last = string.IsNullOrEmpty(net.s[S_Last]) ? "none yet" : net.s[S_Last];
            hud.Line(string.Format("Last pull: {0}   ·   Daily Login Bonus in {1}s", last,
                Mathf.CeilToInt(net.f[F_Login])));
            if (net.i[I_Pulls] > 0)
                hud.Side(string.Format("<b>PULL HISTORY</b>  ({0} pulls, {1} 5*)\n{2}",
                    net.i[I_Pulls], net.i[I_FiveStars], net.s[S_History]));
            if (net.i[I_Spinning] == 1) hud.Box("<color=#FFD24D><b>SUMMONING...</b></color>");
        }

        /// <summary>
        /// Client-side effects for the server's events; pos is the machine position for EvPull and
        /// EvLogin and a player's or the boss's feet for the others.
        /// </summary>
        public override void OnEvent(int kind, Vector3 pos, float a, int b)
        {
            switch (kind)
            {
                case EvPull:
                {
                    // The server sends rarity as a float, so it is rounded back here.
                    int rarity = Mathf.RoundToInt(a);
                    Color c = rarity >= 5 ? Gold : rarity == 4 ? Purple : Blue;
                    var go = Capsule(c, rarity >= 5 ? 1.6f : 1.2f);
                    var pop = go.AddComponent<Popper>();
                    // The capsule hops from just in front of the machine to 14 units out, and the
                    // pillars below are placed at that landing point.
                    pop.from = pos + new Vector3(0f, 1.6f, 5f);
                    pop.to = pos + new Vector3(0f, 3f, 14f);
                    pop.color = c;
                    pop.duration = PullDelay;
                    Pillar(pos + new Vector3(0f, 0f, 14f), rarity >= 5 ? 6f : 3.5f, c, 2.4f);
                    if (rarity >= 5)
                    {
                        // A wider pastel pillar behind the gold one plays on every 5* before the
                        // 50/50 is known.
                        Pillar(pos + new Vector3(0f, 0f, 14f), 9f, Pastel, 2.8f);
                        GauntletHud.Say("...the pillar is GOLD!", Gold, 1.6f);
                    }
                    RoR2.Util.PlaySound("Play_UI_item_pickup",
                        CocoaPhaseController.Active ? CocoaPhaseController.Active.gameObject : null);
                    break;
                }
                case EvTrash:
                    GauntletHud.Say("3*  A Trash Sword.", Blue, 2.2f);
                    Vfx.Burst(pos + Vector3.up * 2f, Blue, new Color(.5f, 1f, .6f), 40, new Vector2(3f, 8f), new Vector2(.4f, 1f), new Vector2(.5f, 1f));
                    break;
                case EvFour:
                    GauntletHud.Say("4*  Two 4-star units join you!", Purple, 2.4f);
                    Vfx.Burst(pos + Vector3.up * 2f, Purple, Color.white, 70, new Vector2(4f, 14f), new Vector2(.5f, 1.3f), new Vector2(.6f, 1.2f));
                    Pillar(pos, 3f, Purple, 1.2f);
                    break;
                case EvWin:
                    GauntletHud.Say("LIMITED SSR: Rainbow Cocoa!", Gold, 3f);
                    for (int i = 0; i < Rainbow.Length; i++)
                    {
                        // Six beams fall from 140 units up at 60-degree steps on a 2.2-unit circle
                        // and converge to 30% of that offset at the target.
                        Vector3 dir = Quaternion.Euler(0, i * 60f, 0) * Vector3.forward * 2.2f;
                        var l = Fx.Line(Rainbow[i], 3.4f);
                        CosmicFx.SetBeam(l, pos + dir + Vector3.up * 140f, pos + dir * .3f, 3.4f, .1f);
                        l.gameObject.AddComponent<ShrinkAway>().duration = 1.2f;
                        Object.Destroy(l.gameObject, 1.3f);
                    }
                    Pillar(pos, 12f, Pastel, 1.6f);
                    CosmicFx.Shockwave(pos + Vector3.up * 2f, Gold, 70f, 1.2f);
                    for (int i = 0; i < Rainbow.Length; i++)
                        Vfx.Burst(pos + Vector3.up * (3f + i * 2f), Rainbow[i], Color.white, 50, new Vector2(8f, 26f), new Vector2(.6f, 1.6f), new Vector2(.8f, 1.6f));
                    Vfx.Flash(pos + Vector3.up * 6f, Gold, 90f, 10f, 1.2f);
                    break;
                case EvLose:
                    GauntletHud.Say("Lost the 50/50... Standard Banner Pup.", Grey, 3f);
                    Pillar(pos, 6f, Grey, 1.2f);
                    Fx.Boom(pos + Vector3.up * 4f, 8f, Grey);
                    break;
                case EvLogin:
                    GauntletHud.Say(string.Format("Daily Login Bonus!  +{0} gems", LoginGems), Gold, 1.8f);
                    Vfx.Burst(pos + Vector3.up * 20f, Gold, Color.white, 40, new Vector2(4f, 10f), new Vector2(.4f, 1f), new Vector2(.6f, 1.2f));
                    break;
            }
        }

        // ---- server: currency, pity, pulls ---------------------------------

        float gemAcc, lastHealth, loginAt;
        float pendingAt;
        int pendingRarity;
        bool pending, pendingWon;
        CharacterBody pendingWho;
        int forceNext = -1;

        public override void ServerStart(RealmContext ctx)
        {
            // Resets the per-run server state; forceNext of -1 means no scripted result.
            pending = false; pendingWho = null; gemAcc = 0f; forceNext = -1;
            // The health baseline starts at the current value so health lost before the realm
            // began earns no gems.
            lastHealth = ctx.BossHealth ? ctx.BossHealth.health : 0f;
            loginAt = ctx.Time + LoginEvery;
            ctx.SpawnProp(0, MachinePos, 0);
            var net = ctx.Net;
            if (!net) return;
            // Starts the run with exactly one pull's worth of gems, and the first login bonus
            // comes LoginEvery seconds later.
            net.i[I_Gems] = Cost;   // enough for the first pull
            net.f[F_Login] = LoginEvery;
            net.Dirty();
        }

        /// <summary>
        /// Changes gems by n, clamped to between 0 and GemCap, and marks the state dirty only when
        /// the value really changed, so gains at the cap send nothing.
        /// </summary>
        void AddGems(GauntletNet net, int n)
        {
            int before = net.i[I_Gems];
            net.i[I_Gems] = Mathf.Clamp(before + n, 0, GemCap);
            if (net.i[I_Gems] != before) net.Dirty();
        }

        /// <summary>
        /// Damages the boss and then moves the health baseline down, so the pull's own damage is
        /// not turned into gems in ServerUpdate.
        /// </summary>
        void Smite(RealmContext ctx, float frac, string why)
        {
            ctx.Damage(frac, why);
            if (ctx.BossHealth) lastHealth = ctx.BossHealth.health;
        }

        /// <summary>
        /// Runs each tick in this order: turn boss damage into gems, advance the login timer, then
        /// resolve a pending pull once its time comes.
        /// </summary>
        public override void ServerUpdate(RealmContext ctx, float dt)
        {
            var net = ctx.Net;
            if (!net) return;
            var bh = ctx.BossHealth;
            if (bh)
            {
                float cur = bh.health;
                if (cur < lastHealth)
                    gemAcc += (lastHealth - cur) / Mathf.Max(1f, bh.fullCombinedHealth) * 1000f;
                lastHealth = cur;
                int whole = Mathf.FloorToInt(gemAcc);
                // Only whole gems are added; the fraction stays in gemAcc for later ticks.
                if (whole > 0) { gemAcc -= whole; AddGems(net, whole); }
            }
            float rem = Mathf.Max(0f, loginAt - ctx.Time);
            // The shared timer is rewritten only when its rounded-up second changes, which limits
            // syncs to about one per second.
            if (Mathf.CeilToInt(rem) != Mathf.CeilToInt(net.f[F_Login])) { net.f[F_Login] = rem; net.Dirty(); }
            if (rem <= 0f)
            {
                // The next bonus is scheduled from now, so a late tick moves later bonuses back
                // rather than granting two at once.
                loginAt = ctx.Time + LoginEvery;
                AddGems(net, LoginGems);
                ctx.Event(EvLogin, MachinePos);
            }
            if (pending && ctx.Time >= pendingAt) Resolve(ctx);
        }

        /// <summary>
        /// Spends Cost gems on one pull for the machine in slot 0. It refuses while another pull is
        /// pending, so only one result is in flight.
        /// </summary>
        public override void OnInteract(RealmContext ctx, RealmProp prop, CharacterBody who)
        {
            var net = ctx.Net;
            if (!net || prop.slot != 0 || pending || net.i[I_Gems] < Cost) return;
            net.i[I_Gems] -= Cost;
            net.i[I_Pulls]++;
            int pity = net.i[I_Pity];
            float ch = FiveStarChance(pity);
            double roll = ctx.Rng.NextDouble();
            // One roll picks the tier. Traced at pity 4 (ch 0.18): below 0.18 gives 5*, below 0.48
            // gives 4*, and anything else gives 3*. At pity 7, ch is 1, so every roll is a 5*.
            int rarity = roll < ch ? 5 : (roll < ch + .30 ? 4 : 3);
            // The 60% 50/50 win is rolled every time but only matters when the result is a 5*.
            bool won = ctx.Rng.NextDouble() < .6;
            // A scripted forceNext overrides the roll: 3 or 4 set that rarity, 5 forces a won 5*,
            // and 6 or more forces a lost 5*. It is consumed after one use.
            if (forceNext >= 0) { rarity = forceNext >= 5 ? 5 : forceNext; won = forceNext == 5; forceNext = -1; }
            // Pity resets only on a 5*, so even a forced 5* clears it.
            net.i[I_Pity] = rarity == 5 ? 0 : pity + 1;
            pending = true;
            pendingAt = ctx.Time + PullDelay;
            pendingRarity = rarity;
            pendingWon = won;
            pendingWho = who;
            net.i[I_Spinning] = 1;
            net.Dirty();
            // The result stays hidden until Resolve; this event carries only the rarity for the
            // capsule animation.
            ctx.Event(EvPull, MachinePos, rarity);
        }

        /// <summary>
        /// Applies the pending pull and then updates the last-pull text and history. It gives
        /// credit to the puller if they are still alive, otherwise to the player nearest the
        /// machine, and falls back to "Someone" when there is none.
        /// </summary>
        void Resolve(RealmContext ctx)
        {
            var net = ctx.Net;
            pending = false;
            net.i[I_Spinning] = 0;
            var who = pendingWho && pendingWho.healthComponent && pendingWho.healthComponent.alive
                ? pendingWho : ctx.NearestPlayer(MachinePos);
            string who_name = who ? who.GetUserName() : "Someone";
            string what;
            switch (pendingRarity)
            {
                case 3:
                    what = "3* Trash Sword";
                    net.i[I_Last] = 3;
                    if (who)
                    {
                        ctx.HealPlayer(who, 15f);
                        ctx.Event(EvTrash, who.footPosition);
                    }
                    // Cocoa recovers a little
                    ctx.HealBoss(0.01f);
                    // The baseline moves up with the heal so damage after it is measured from the
                    // healed value.
                    if (ctx.BossHealth) lastHealth = ctx.BossHealth.health;
                    ctx.Say("<color=#5AA6FF>" + who_name + " pulled a 3* Trash Sword.</color> <style=cIsHealing>It heals you a bit.</style> <style=cIsUtility>Cocoa laughs at your luck.</style>");
                    break;
                case 4:
                {
                    what = "4* Banner Units";
                    net.i[I_Last] = 4;
                    Vector3 at = who ? who.footPosition : MachinePos + Vector3.forward * 12f;
                    // Room is what is left under the Allies cap; up to two melee allies spawn 4
                    // units out on either side (90 and 270 degrees), and none spawn when the cap
                    // is already reached.
                    int room = Allies - ctx.SummonBodies(true).Count;
                    for (int i = 0; i < 2 && i < room; i++)
                        ctx.Summon(MinionKind.Melee,
                            at + Quaternion.Euler(0, i * 180f + 90f, 0) * Vector3.forward * 4f, true, who);
                    ctx.Event(EvFour, at);
                    Smite(ctx, .02f, "<color=#B873FF>" + who_name + " pulled two 4* units!</color> <style=cIsDamage>Their entrance burst hits Cocoa for 2%.</style>");
                    break;
                }
                default:
                    net.i[I_FiveStars]++;
                    if (pendingWon)
                    {
                        what = "5* LIMITED Rainbow Cocoa";
                        net.i[I_Last] = 5;
                        ctx.Event(EvWin, ctx.BossFoot);
                        // A won 5* deals 16% damage, stuns for 4 seconds and calls Expose(6, 3); a
                        // lost one deals 9% and stuns for 2 seconds.
                        Smite(ctx, .16f, "<color=#FFD24D><size=120%>" + who_name + " pulled LIMITED SSR: Rainbow Cocoa!</size></color> <style=cIsDamage>A rainbow beam from the sky smites him for 16%!</style>");
                        ctx.Stun(4f, CocoaAnimator.Pose.Dazed);
                        ctx.Expose(6f, 3f);
                    }
                    else
                    {
                        what = "5* Standard Banner Pup";
                        net.i[I_Last] = 6;
                        ctx.Event(EvLose, ctx.BossFoot);
                        Smite(ctx, .09f, "<color=#B0B0C0>" + who_name + " lost the 50/50... Standard Banner Pup.</color> <style=cIsDamage>It still bonks Cocoa for 9%.</style>");
                        ctx.Stun(2f, CocoaAnimator.Pose.Dazed);
                    }
                    break;
            }
            // Substring(3) drops the three-character rarity prefix ("3* ", "4* " or "5* ") from
            // what and puts the coloured RarityTag in its place.
            net.s[S_Last] = RarityTag(pendingRarity) + " " + what.Substring(3);
            // The newest entry goes first; the stored newline-joined history is appended after it
            // and trimmed to five lines.
            var hist = new List<string> { RarityTag(pendingRarity) + " " + what.Substring(3) };
            if (!string.IsNullOrEmpty(net.s[S_History]))
                hist.AddRange(net.s[S_History].Split('\n'));
            if (hist.Count > 5) hist.RemoveRange(5, hist.Count - 5);
            net.s[S_History] = string.Join("\n", hist);
            net.Dirty();
        }

        /// <summary>
        /// Drops any pull still in flight so it cannot resolve after the realm ends.
        /// </summary>
        public override void ServerEnd(RealmContext ctx) { pending = false; pendingWho = null; }

        /// <summary>
        /// Automated driver: it grants one pull's worth of gems each time it runs, brings the login
        /// bonus within a second, and uses the machine as the given player.
        /// </summary>
        public override void AutoTest(RealmContext ctx, CharacterBody player, float t)
        {
            var net = ctx.Net;
            if (!net || pending) return;
            // scripted pulls: a 3*, a 4*, a won 5*, then a lost 50/50; after that plain luck
            int pulls = net.i[I_Pulls];
            // While I_Pulls is 0 to 3, forceNext becomes 3, 4, 5 and 6: a 3*, a 4*, a won 5* and a
            // lost 5*. After that it is -1, so the normal roll applies.
            forceNext = pulls >= 0 && pulls <= 3 ? 3 + pulls : -1;
            AddGems(net, Cost);
            loginAt = Mathf.Min(loginAt, ctx.Time + 1f);
            var machine = ctx.Prop(0);
            if (machine) OnInteract(ctx, machine, player);
        }

        // ---- attack patterns -----------------------------------------------

        public override int AttackCount => 4;
        public override int SignatureKind => 1;
        public override float AttackInterval => 3.2f;

        /// <summary>
        /// Chooses the attack by distance. Under 15 units: 45% GachaSpin, 25% TenPull, 15%
        /// RainbowSweep and 15% BannerUnits. Farther away: 38% TenPull, 37% RainbowSweep, 13%
        /// BannerUnits and 12% GachaSpin.
        /// </summary>
        public override int PickAttack(RealmContext ctx, CharacterBody target, float dist)
        {
            float r = Random.value;
            int k = dist < 15f ? (r < .45f ? 3 : r < .70f ? 1 : r < .85f ? 0 : 2)
                               : (r < .38f ? 1 : r < .75f ? 0 : r < .88f ? 2 : 3);
            // BannerUnits becomes TenPull when enemy summons already fill EnemyCap.
            if (k == 2 && ctx.SummonBodies(false).Count >= EnemyCap) k = 1;
            return k;
        }

        public override AttackScript MakeAttack(int kind)
        {
            switch (kind)
            {
                // Kinds 0 to 2 map to their attacks; any other value, including 3, gives
                // GachaSpin.
                case 0: return new RainbowSweep();
                case 1: return new TenPull();
                case 2: return new BannerUnits();
                default: return new GachaSpin();
            }
        }

        /// <summary>
        /// Allies are tinted purple and get a gold halo, four purple stars and a light; enemy
        /// minions are tinted grey and labelled "R".
        /// </summary>
        public override void DressMinion(Transform model, MinionKind kind, int variant, bool ally)
        {
            if (ally)
            {
                Fx.Retint(model, Purple, new Color(.25f, .1f, .4f), .8f);
                var halo = Fx.Cyl(model, new Vector3(0, 11.3f, 4.4f), 1.4f, 1.6f, 1f, Fx.Mat(Gold, .9f, 1f), 10, null, false, false);
                for (int r = 0; r < 4; r++)
                    Star(model, new Vector3((r - 1.5f) * 1.6f, 15f, 4.4f), .7f, Fx.Mat(Purple, .6f, 2.5f)).AddComponent<FaceCamera>();
                Fx.Light(model, new Vector3(0, 6f, 0), Purple, 8f, 1.5f);
                Fx.NoShadows(halo);
            }
            else
            {
                // standard banner pups: tiny grey
                Fx.Retint(model, Grey, new Color(.22f, .22f, .26f), 0f);
                Fx.Text(model, new Vector3(0, 14.5f, 4.4f), "R", new Color(.8f, .8f, .9f), 4f, true);
            }
        }

        /// <summary>
        /// Flies a pull capsule from one point to another, then bursts and destroys itself after
        /// duration seconds, which defaults to PullDelay.
        /// </summary>
        class Popper : MonoBehaviour
        {
            public Vector3 from, to;
            public Color color;
            public float duration = PullDelay;
            float t0;
            void Start() { t0 = Time.time; transform.position = from; }
            void Update()
            {
                // The flight takes 0.6 seconds; after that u stays at 1 and the capsule hovers at
                // the end point.
                float u = Mathf.Clamp01((Time.time - t0) / .6f);
                // 6 * u * (1 - u) adds a hop that peaks 1.5 units up at u = 0.5, on top of a small
                // constant sine bob.
                transform.position = Vector3.Lerp(from, to, u) + Vector3.up * 6f * u * (1f - u)
                    + Vector3.up * Mathf.Sin(Time.time * 6f) * .2f;
                transform.rotation = Quaternion.Euler(
                    Mathf.Sin(Time.time * 40f) * (Time.time - t0 > duration - .6f ? 25f : 0f),
                    Time.time * 180f, 0f);
                if (Time.time - t0 >= duration)
                {
                    Vfx.Burst(transform.position, color, Color.white, 80, new Vector2(5f, 16f), new Vector2(.4f, 1.2f), new Vector2(.6f, 1.2f));
                    Vfx.Flash(transform.position, color, 30f, 6f, .5f);
                    Object.Destroy(gameObject);
                }
            }
        }

        /// <summary>
        /// Fires five rainbow lanes in a fan from B, one after another, after a 1.1-second charge
        /// at the mouth.
        /// </summary>
        class RainbowSweep : AttackScript
        {
            public override float Duration => 3f;
            LineRenderer charge;
            public override void Enter()
            {
                Pose(CocoaAnimator.Pose.Beam, Duration, .5f);
                var fwd = Flat(A - B);
                // A horizontal offset shorter than 1 unit falls back to Fwd, and the direction is
                // normalised before use.
                if (fwd.sqrMagnitude < 1f) fwd = Fwd; fwd = fwd.normalized;
                // Seed parity flips the order in which the slots fire, so the sweep crosses from
                // either side; the colour still follows firing order.
                bool reversed = (Seed & 1) == 0;
                for (int i = 0; i < 5; i++)
                {
                    int slot = reversed ? (4 - i) : i;
                    // Slots 0 to 4 map to -44, -22, 0, 22 and 44 degrees around the aim direction.
                    float deg = (slot - 2f) * 22f;
                    Vector3 dir = Quaternion.Euler(0f, deg, 0f) * fwd;
                    Color c = Rainbow[i];
                    Lanes.Add(new Lane
                    {
                        From = B + dir * 5f, To = OnPlatform(B + dir * 100f), Width = 3.2f, Coef = 2.6f,
                        Color = c, Shown = .2f + i * .18f, At = 1.1f + i * .28f,
                        OnFire = (a, p) =>
                        {
                            var l = Fx.Line(c, 3f);
                            CosmicFx.SetBeam(l, Mouth(), p + Vector3.up * 1.5f, 3f, .1f);
                            l.gameObject.AddComponent<ShrinkAway>().duration = .3f;
                            Object.Destroy(l.gameObject, .35f);
                        }
                    });
                }
                charge = Fx.Line(Color.white, 1f);
                Keep(charge.gameObject);
                Vfx.Converge(Mouth(), Gold, Color.white, 8f, 1f);
            }
            public override void Frame(float t)
            {
                if (Anim) Anim.beamCharge = Mathf.Clamp01(t / 1.1f);
                if (charge)
                {
                    // The charge line shows only during the 1.1-second wind-up, and its width
                    // grows from 0 to 2.5 over that time.
                    charge.enabled = t < 1.1f;
                    CosmicFx.SetBeam(charge, Mouth(), Mouth() + Vector3.up * .1f, 2.5f * Mathf.Clamp01(t / 1.1f), .3f);
                }
            }
            public override void Fixed(float t)
            {
                Stop();
                // The boss turns toward A only for the first 0.9 seconds, which fixes its facing
                // just before the lanes fire.
                if (t < .9f) Face(A, 200f);
                if (Passed(1.1f)) Sound("Play_voidRaid_superLaser_start");
            }
            public override void Exit() { if (Anim) Anim.beamCharge = 0f; }
        }

        /// <summary>
        /// Drops ten capsule strikes aimed ahead of the players' movement, with more damage and a
        /// wider radius for higher tiers.
        /// </summary>
        class TenPull : AttackScript
        {
            public override float Duration => 4.2f;
            public override void Enter()
            {
                Pose(CocoaAnimator.Pose.Bark, 1.2f, .5f);
                var rng = Rng();
                // aim a little ahead of where the players are moving
                int n = Points.Length;
                bool pillar = false;
                for (int i = 0; i < 10; i++)
                {
                    // Aim points cycle through the tracked points, each led by 0.6 seconds of its
                    // velocity; with no points the strikes aim at A.
                    Vector3 aim = n > 0
                        ? Points[(i) % n] + Velocities[i % n] * .6f
                        : A;
                    float r = (float)rng.NextDouble();
                    int rarity = r < .10f ? 5 : (r < .40f ? 4 : 3);
                    // If none of the first nine rolled a 5*, the tenth is forced to 5*, so each
                    // ten-pull has at least one.
                    if (i == 9 && !pillar) rarity = 5;  // the last one is a 5* if none came before
                    if (rarity == 5) pillar = true;
                    // 5* strikes scatter only 3 units around the aim, lower tiers up to 8.
                    float scatter = rarity == 5 ? 3f : 8f;
                    Vector3 target = OnPlatform(Ground(aim) + new Vector3(
                        Range(rng, -scatter, scatter), 0f, Range(rng, -scatter, scatter)), 3f);
                    Color c = rarity == 5 ? Gold : (rarity == 4 ? Purple : Blue);
                    float rad = rarity == 5 ? 11f : (rarity == 4 ? 6f : 3.6f);
                    // Impacts arrive every 0.24 seconds, from 1.4 to 3.56 seconds.
                    float at = 1.4f + i * .24f;
                    float hit = rarity == 5 ? 3f : (rarity == 4 ? 1.8f : 1.1f);
                    float lead = rarity == 5 ? 1.8f : 1.1f;
                    Strikes.Add(new Strike
                    {
                        At = at, Pos = target, Radius = rad, Coef = rarity == 5 ? 3.8f : (rarity == 4 ? 2.6f : 1.8f),
                        Color = c, Shown = Mathf.Max(0f, at - lead),
                        Visual = () => Capsule(c, hit), FallHeight = 50f, Travel = .8f, Spin = 360f,
                        OnImpact = pos =>
                        {
                            if (rarity == 5)
                            {
                                CosmicFx.Shockwave(pos + Vector3.up, Gold, 16f, .6f);
                            }
                        }
                    });
                }
                if (Server) Gauntlet.Say("<color=#FFD24D>SSR Cocoa:</color> \"TEN-PULL! Guaranteed 4-star or higher!\"");
            }
            public override void Fixed(float t)
            {
                Stop();
                var player = Target;
                if (player) Face(player.corePosition, 200f);
                if (Passed(.4f)) Bark(1f, 1.2f, true);
            }
        }

        /// <summary>
        /// Marks three grey spots around B and, on the server, summons enemy pups there once
        /// Passed(1.2f) holds.
        /// </summary>
        class BannerUnits : AttackScript
        {
            public override float Duration => 2.2f;
            readonly Vector3[] spots = new Vector3[3];
            public override void Enter()
            {
                Pose(CocoaAnimator.Pose.AuraFarm, 1.6f, .5f);
                float offset = Range(Rng(), 0, 360f);
                for (int i = 0; i < 3; i++)
                {
                    // The spots are 120 degrees apart on a 13-unit circle with a random starting
                    // angle.
                    spots[i] = OnPlatform(B + Quaternion.Euler(0, offset + i * 120f, 0) * Vector3.forward * 13f, 8f);
                    Keep(Fx.Marker(spots[i], 3f, Grey));
                    Keep(Fx.Text(null, spots[i] + Vector3.up * 4f, "R", Grey, 2.2f, true).gameObject);
                }
                Keep(Fx.Text(null, Head() + Vector3.up * 7f, "STANDARD BANNER", Grey, 1.8f, true).gameObject)
                    .AddComponent<Bob>().amplitude = .4f;
            }
            public override void Fixed(float t)
            {
                Stop();
                if (!Passed(1.2f)) return;
                foreach (var s in spots) Fx.Boom(s + Vector3.up, 3f, Grey);
                if (!Server) return;
                var host = GauntletHost.Instance;
                var ctx = host ? host.Ctx : null;
                if (ctx == null) return;
                var kinds = new[] { MinionKind.Melee, MinionKind.Ranged, MinionKind.Bomber };
                // Spawns only up to the room left under EnemyCap, in the order melee, ranged,
                // bomber, so with room for one only a melee pup appears.
                int room = EnemyCap - ctx.SummonBodies(false).Count;
                for (int i = 0; i < 3 && i < room; i++) ctx.Summon(kinds[i], spots[i], false);
            }
        }

        /// <summary>
        /// Spins in place and sends out two expanding ring waves from B, a gold one at 0.9 seconds
        /// and a violet one at 1.7.
        /// </summary>
        class GachaSpin : AttackScript
        {
            public override float Duration => 2.8f;
            public override void Enter()
            {
                Pose(CocoaAnimator.Pose.Spin, Duration, .5f);
                Keep(Fx.Marker(B, 9f, Gold));
                Waves.Add(new RingWave { At = .9f, Center = B, Speed = 30f, MaxRadius = 70f, Height = 2f, Coef = 2.8f, Color = Gold });
                Waves.Add(new RingWave { At = 1.7f, Center = B, Speed = 30f, MaxRadius = 70f, Height = 2f, Coef = 2.8f, Color = Rainbow[5] });
                Vfx.Converge(Pos, Gold, Rainbow[5], 12f, .9f);
            }
            public override void Frame(float t)
            {
                // Spin speed ramps from 300 to 800 over the first 0.9 seconds and drops to 0 after
                // 2.2, before the attack's 2.8-second end.
                if (Anim) Anim.spinSpeed = t < 2.2f ? 300f + 500f * Mathf.Clamp01(t / .9f) : 0f;
            }
            public override void Fixed(float t)
            {
                Stop();
                // The sound plays at each wave's launch time.
                if (Passed(.9f) || Passed(1.7f)) Sound("Play_merc_m2_uppercut");
            }
            /// <summary>
            /// Resets the spin speed so the animator does not stay spinning if the attack ends
            /// early.
            /// </summary>
            public override void Exit() { if (Anim) Anim.spinSpeed = 0f; }
        }
    }
}
