/*
 * Runs one boss realm in which five interactable stones on a ring each apply an effect to the
 * boss, and using all five inside one timed window completes a "contract" for a large hit. The
 * server keeps per-stone ready times, a bitmask of stones used and the window's end time, and
 * copies them into the synced net.f and net.i arrays that the HUD and stone labels read. OnEvent
 * plays only visuals, keyed by event kind and sign index, while OnInteract applies the gameplay.
 * BuildSet, BuildSkyDecor and the Cocoa builders create the scenery, and four nested AttackScript
 * classes, chosen by distance-weighted chance, make up the boss's moves.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace CocoaBoss
{
    /// <summary>
    /// Round 21 — "The Woofcher 3: Wild Hunt", inspired by The Witcher 3.
    /// Five Sign Stones let the players cast Aard, Igni, Yrden, Quen and Axii.
    /// Cast all five in 40 s to fulfill the CONTRACT.
    /// </summary>
    public class R21_Witcher : Realm
    {
        /// <summary>
        /// Shared palette: Silver is also the realm Theme and the colour of the coat and attack
        /// lanes, and GoldTrim marks contract feedback, the medallion rim and sword guards.
        /// </summary>
        private static readonly Color Silver = new Color(0.85f, 0.85f, 0.92f);
        private static readonly Color GoldTrim = new Color(1f, 0.8f, 0.35f);
        private static readonly Color Stone = new Color(0.45f, 0.43f, 0.41f);
        private static readonly Color Wood = new Color(0.4f, 0.28f, 0.18f);
        private static readonly Color Torch = new Color(1f, 0.62f, 0.28f);
        private static readonly Color Spectral = new Color(0.5f, 0.75f, 1f);

        // Signs ----------------------------------------------------------------
        private const int Aard = 0, Igni = 1, Yrden = 2, Quen = 3, Axii = 4, SignCount = 5;
        /// <summary>
        /// Synced float layout: net.f[0..4] hold each stone's seconds until ready, indexed by sign,
        /// and net.f[5] holds the contract's seconds left, or 0 when no contract is running.
        /// </summary>
        private const int F_Cd = 0, F_Contract = 5;   // floats: cd[5], contract time left
        /// <summary>
        /// Synced int layout: net.i[0] is the bitmask of signs used in the current contract,
        /// net.i[1] counts completed contracts and net.i[2] counts every sign cast.
        /// </summary>
        private const int I_Used = 0, I_Contracts = 1, I_Signs = 2;
        /// <summary>
        /// Event kinds sent through ctx.Event and decoded in OnEvent; EvSign and EvReady carry the
        /// sign index in the int argument.
        /// </summary>
        private const int EvSign = 1, EvContract = 2, EvLapse = 3, EvReady = 4;
        /// <summary>
        /// Recharge is the per-stone cooldown after a cast. Drained is the cooldown imposed on
        /// every stone after a contract completes. IgniTime and YrdenTime are the burn and slow
        /// lengths.
        /// </summary>
        private const float Recharge = 18f;
        /// <summary>
        /// The window opens at the first cast after no contract is running, so the 40 s count from
        /// that cast and not from realm start.
        /// </summary>
        private const float ContractTime = 40f;
        private const float Drained = 25f;
        private const float IgniTime = 8f;
        private const float YrdenTime = 10f;
        /// <summary>
        /// Indexed by sign constant; callers clamp slot numbers to 0..4 before indexing this array,
        /// SignHints and SignColors.
        /// </summary>
        private static readonly string[] SignNames = { "AARD", "IGNI", "YRDEN", "QUEN", "AXII" };
        private static readonly string[] SignHints = { "stagger + knockback", "set him on fire", "magic trap: slow + expose", "shield every player", "daze him" };
        private static readonly Color[] SignColors =
        {
            new Color(0.45f, 0.70f, 1f),    // aard blue
            new Color(1f, 0.45f, 0.15f),    // igni orange
            new Color(0.72f, 0.40f, 1f),    // yrden violet
            new Color(1f, 0.80f, 0.30f),    // quen gold
            new Color(0.45f, 1f, 0.55f),    // axii green
        };

        // Timed states ---------------------------------------------------------
        private float contractEnds, igniUntil, nextBurn, yrdenUntil, stunnedUntil, nextSync;
        /// <summary>
        /// Bitmask of signs used in the running contract: bit n is set after sign n is cast, so
        /// Aard then Quen gives 1 | 8 = 9, and all five give 31.
        /// </summary>
        private int used;
        /// <summary>
        /// Server time at which each stone may recharge; ServerUpdate flips a stone back to state 1
        /// once ctx.Time reaches its entry.
        /// </summary>
        private readonly float[] readyAt = new float[SignCount];
        /// <summary>
        /// Filled by BuildSet and read each frame by UpdateSet to flicker the torch lights.
        /// </summary>
        private readonly List<Light> torches = new List<Light>();

        // Copy ------------------------------------------------------------------
        public override string Title => "The Woofcher 3: Wild Hunt";
        public override string Inspiration => "The Witcher 3";
        public override string BossName => "Cocoa of Rivia";
        /// <summary>
        /// The cast to int turns the 40f window into "40" in the text.
        /// </summary>
        public override string Intro => $"Interact with the five Sign Stones to cast Aard, Igni, Yrden, Quen and Axii. Use all five within {(int)ContractTime} seconds to complete the CONTRACT!";
        public override Color Theme => Silver;
        public override RealmPalette Palette => RealmPalette.Make(
            new Color(0.14f, 0.15f, 0.21f), new Color(0.55f, 0.44f, 0.40f), new Color(0.20f, 0.20f, 0.24f),
            new Color(0.82f, 0.84f, 0.95f), 0.6f, new Color(1f, 0.85f, 0.72f), new Color(0.30f, 0.35f, 0.45f, 0.05f), new Color(0.30f, 0.28f, 0.26f));

        /// <summary>
        /// Places the five stones evenly on a 66-unit ring, 72 degrees apart starting at 90: sign 0
        /// sits at 90 degrees and sign 4 at 378, which is 18. OnEvent and ServerStart both use it,
        /// so the effect origin matches where the stone was spawned.
        /// </summary>
        private static Vector3 StonePos(int k) => Polar(90f + k * 72f, 66f, 0f);

        // ------------------------------------------------------------- Build
        public override void BuildSet(Transform root, System.Random rng)
        {
            // Draws every random value in BuildSet from the rng passed in, so the layout follows
            // that generator's seed.
            float Rand() => (float)rng.NextDouble();
            // Clears lights from any earlier build so UpdateSet does not keep stale entries.
            torches.Clear();
            var stone = Fx.Mat(Stone, 0.15f, default);
            var mortar = Fx.Mat(new Color(0.30f, 0.29f, 0.28f), 0.1f, default);
            var wood = Fx.Mat(Wood, 0.15f, default);
            // Checkerboard of two close greys used as flagstones; the floor UVs are scaled below
            // so the pattern repeats across the disc.
            var flag = Fx.Tex("WitcherFlags", Fx.Checker(new Color(0.36f, 0.34f, 0.31f), new Color(0.31f, 0.30f, 0.28f), 2, 8),
                Color.white, 0.2f, default);

            // Throne-room floor
            var floor = Fx.Disc(root, Vector3.up * 0.06f, 72f, flag, 64);
            var meshFloor = floor.GetComponent<MeshFilter>();
            var uvs = meshFloor.sharedMesh.uv;
            // Multiplies each UV by 18 so the checker texture tiles 18 times across the 72-radius
            // floor instead of stretching once over it.
            for (var i = 0; i < uvs.Length; i++) uvs[i] *= 18f;
            meshFloor.sharedMesh.uv = uvs;
            Fx.FlatRing(root, Vector3.up * 0.08f, 72f, 1.5f, mortar, 48);

            // Keep walls: tall battlement segments
            for (var i = 0; i < 18; i++)
            {
                // Eighteen slots at 20-degree steps; slots 2, 8 and 14 are skipped to leave gate
                // gaps, giving 15 wall slabs.
                if (i % 6 == 2) continue;       // gate arch
                var a = i * 20f;
                var wp = Polar(a, 106f, 0f);
                // Heights run 9 to 14, and slots 1, 5, 9, 13 and 17 are cut to 45 percent (about 4
                // to 6.3) to make broken sections.
                var h = 9f + Rand() * 5f;
                if (i % 4 == 1) h *= 0.45f;
                var slab = Fx.Box(root, wp + Vector3.up * h * 0.5f, new Vector3(35f, h, 3.5f), stone,
                    Quaternion.LookRotation(Center - wp), true);
                // Only full-height slabs pass the 8 check, since halved ones top out near 6.3;
                // each gets four merlons at x = -13.5, -4.5, 4.5 and 13.5 on its top edge.
                if (h > 8f)
                    for (var c = -3; c <= 3; c += 2)
                        Fx.Box(slab.transform, new Vector3(c * 4.5f, h * 0.5f + 1f, 0f), new Vector3(2.4f, 2f, 3.6f), stone, default, false);
                // Three rubble blocks scatter within 5 degrees of the slab angle and 96 to 100
                // units out, just inside the wall ring.
                for (var j = 0; j < 3; j++)  // rubble at the base
                    Fx.Box(root, Polar(a + Rand() * 10f - 5f, 100f - Rand() * 4f, 0.6f),
                        new Vector3(1.4f + Rand(), 1.2f, 1.4f + Rand()), mortar,
                        Quaternion.Euler(Rand() * 30f, Rand() * 90f, Rand() * 30f), false);
            }

            // Round towers flanking the approach
            foreach (var a in new[] { 135f, 315f })
            {
                // Two towers at opposite angles on the wall ring, just inside the 106 wall radius.
                var tp = Polar(a, 104f, 0f);
                Fx.Cyl(root, tp, 9f, 8f, 24f, stone, 12, default, true, true);
                // Eight positions 45 degrees apart around the tower top; c = 2 and 5 are skipped,
                // leaving six crenellations.
                for (var c = 0; c < 8; c++)     // crenellations
                    if (c % 3 != 2)
                        Fx.Box(root, tp + Quaternion.Euler(0f, c * 45f, 0f) * new Vector3(0f, 25f, 7.5f),
                            new Vector3(2.6f, 2.4f, 1.8f), stone, Quaternion.Euler(0f, c * 45f, 0f), false);
            }

            // Wooden scaffolding
            foreach (var a in new[] { 60f, 200f, 250f })
            {
                var sp = Polar(a, 94f, 0f);
                // An empty parent turned to face the centre, so the posts, decks and brace below
                // are placed in its local frame and all face inward.
                var frame = new GameObject("Scaffold").transform;
                frame.SetParent(root, false);
                frame.position = sp;
                frame.rotation = Quaternion.LookRotation(Center - sp);
                // Four corner posts at x = plus or minus 5 and z = plus or minus 2, matching the
                // 11 by 5 deck size.
                for (int sx = -1; sx <= 1; sx += 2)
                    for (int sz = -1; sz <= 1; sz += 2)
                        Fx.Box(frame, new Vector3(sx * 5f, 4f, sz * 2f), new Vector3(0.5f, 8f, 0.5f), wood, default, false);
                Fx.Box(frame, new Vector3(0, 4f, 0), new Vector3(11f, 0.4f, 5f), wood, default, true);
                Fx.Box(frame, new Vector3(0, 8f, 0), new Vector3(11f, 0.4f, 5f), wood, default, true);
                Fx.Box(frame, new Vector3(0, 2f, 2.1f), new Vector3(10f, 0.25f, 0.25f), wood, Quaternion.Euler(0, 0, 22f), false);
            }

            // Standing torches
            var iron = Fx.Mat(new Color(0.15f, 0.14f, 0.14f), 0.4f, default);
            var flame = Fx.Mat(Torch, 0.5f, 3f);
            // Ten torches at 36-degree steps offset by 18, on an 84-unit ring between the stones
            // and the walls.
            for (var i = 0; i < 10; i++)
            {
                var tp = Polar(i * 36f + 18f, 84f, 0f);
                Fx.Cyl(root, tp, 0.25f, 0.18f, 5f, iron, 6);
                Fx.Cyl(root, tp + Vector3.up * 5f, 0.45f, 0.6f, 0.6f, iron, 6);
                Fx.Ball(root, tp + Vector3.up * 5.9f, 0.45f, flame, 5, 6);
                Vfx.Smoke(root, tp + Vector3.up * 6.2f, new Color(1f, 0.6f, 0.2f, 0.8f), 14f, new Vector2(0.3f, 0.7f), new Vector2(0.3f, 0.6f), 0.5f);
                // Each torch's light is kept so UpdateSet can vary its intensity.
                torches.Add(Fx.Light(root, tp + Vector3.up * 6.2f, Torch, 18f, 2.5f));
            }

            // A nest of bones with a great egg
            var cn = Polar(28f, 80f, 0f);
            var bone = Fx.Mat(new Color(0.85f, 0.8f, 0.68f), 0.25f, default);
            // All bone pieces go into one MeshBuilder and are spawned as a single "Nest" object
            // instead of dozens of separate ones.
            var nestB = new MeshBuilder();
            for (var i = 0; i < 26; i++)
            {
                var ang = Rand() * 360f;
                // Bones land 3 to 8 units from the nest centre, at random heights of 0.4 to 1.2.
                var rr = 3f + Rand() * 5f;
                var d = cn + new Vector3(Mathf.Cos(ang * Mathf.Deg2Rad) * rr, 0.4f + Rand() * 0.8f, Mathf.Sin(ang * Mathf.Deg2Rad) * rr);
                // Random half-length vector of 1.2 to 2.8 with a small tilt; the limb runs from d
                // - u to d + u with a knob on each end.
                var u = Quaternion.Euler(Rand() * 40f - 20f, Rand() * 360f, 0f) * Vector3.forward * (1.2f + Rand() * 1.6f);
                nestB.Limb(d - u, d + u, 0.2f, 0.18f, bone, 6);
                nestB.Sphere(d - u, 0.32f, bone, 5, 6).Sphere(d + u, 0.30f, bone, 5, 6);
            }
            // Three larger spheres near the centre, under the egg.
            for (var i = 0; i < 3; i++)
                nestB.Sphere(cn + new Vector3(Rand() * 2f - 1f, 0.6f + Rand() * 0.6f, Rand() * 2f - 1f), 1f, bone, 6, 8);
            nestB.Spawn("Nest", root, false);
            Fx.Egg(root, cn + Vector3.up * 0.4f, new Vector3(1.4f, 1.9f, 1.4f), Fx.Mat(new Color(0.35f, 0.45f, 0.3f), 0.6f, 0.3f), default, 8, 10, 0.1f, 4);
            // Four low mist emitters on the 64-unit ring, close to the stone ring radius.
            for (var i = 0; i < 4; i++)
            {
                var m = Vfx.Smoke(root, Polar(i * 90f + 20f, 64f, 1f), new Color(0.65f, 0.7f, 0.78f, 0.16f), 3f,
                    new Vector2(9f, 15f), new Vector2(7f, 10f), 36f, 0.3f).main;
                // Zero gravity keeps the mist from settling or rising.
                m.gravityModifier = 0f;
            }
        }

        public override void UpdateSet(Transform root, float t)
        {
            // Perlin noise sampled per torch with offset i * 3.1 so torches flicker out of step;
            // intensity runs roughly 2 to 3.6, and destroyed lights are skipped by the null check.
            for (var i = 0; i < torches.Count; i++)
                if (torches[i]) torches[i].intensity = 2f + Mathf.PerlinNoise(t * 6f, i * 3.1f) * 1.6f;
        }

        // ------------------------------------------------------------- Sky
        public override void BuildSkyDecor(Transform decor, float R)
        {
            var dark = Fx.Glow(new Color(0.12f, 0.13f, 0.17f, 0.75f));
            // Fixed seed 21 repeats the same cloud and rider layout on every build.
            var rng = new System.Random(21);
            for (var i = 0; i < 14; i++)   // dark clouds
            {
                // Each cloud sits 6 to 36 degrees above the horizon at a random yaw, at 0.68 of
                // the sky radius, stretched sideways by the extra 90-degree yaw.
                var d = Quaternion.Euler(-((float)rng.NextDouble() * 30f + 6f), (float)rng.NextDouble() * 360f, 0f) * Vector3.forward;
                Fx.Egg(decor, d * R * 0.68f, new Vector3(0.14f, 0.03f, 0.06f) * R * (0.7f + (float)rng.NextDouble() * 0.6f),
                    dark, Quaternion.LookRotation(d) * Quaternion.Euler(0f, 90f, 0f), 6, 10);
            }
            var spectral = Fx.Glow(new Color(Spectral.r, Spectral.g, Spectral.b, 0.38f));
            for (var i = 0; i < 6; i++)   // spectral Wild Hunt riders
            {
                // Riders are spread 60 degrees apart with up to 25 degrees of jitter, so their
                // yaws do not overlap.
                var yaw = (i * 60f + (float)rng.NextDouble() * 25f);
                var d = Quaternion.Euler(-(14 + (float)rng.NextDouble() * 16), yaw, 0) * Vector3.forward;
                var rider = new GameObject("Rider").transform;
                rider.SetParent(decor, false);
                rider.localPosition = d * R * 0.62f;
                // Cross(up, d) is the horizontal tangent to the sky circle, so each rider faces
                // sideways as if riding around the arena rather than toward it.
                rider.localRotation = Quaternion.LookRotation(Vector3.Cross(Vector3.up, d));
                // The horse and rider are modelled in small local units and scaled by R * 0.006,
                // so they grow with the sky radius.
                rider.localScale = Vector3.one * R * 0.006f;
                var mb = new MeshBuilder();
                mb.Ellipsoid(new Vector3(0, 3f, 0), new Vector3(1.2f, 1.3f, 2.6f), Quaternion.identity, spectral, 6, 10);
                mb.Limb(new Vector3(0, 3.6f, 2f), new Vector3(0, 5.4f, 3.4f), 0.7f, 0.5f, spectral, 6);
                mb.Ellipsoid(new Vector3(0, 5.4f, 4f), new Vector3(0.5f, 0.6f, 1.1f), Quaternion.Euler(30, 0, 0), spectral, 5, 8);
                // Per-leg x, z and kick angle; the foot is pushed forward by sin(kick) * 1.4, so
                // positive kicks reach forward and negative ones trail.
                var legs = new[] { (-0.6f, 1.8f, 30f), (0.6f, 1.8f, -10f), (-0.6f, -1.8f, -30f), (0.6f, -1.8f, 20f) };
                foreach (var (x, z, kick) in legs)
                    mb.Limb(new Vector3(x, 2.4f, z), new Vector3(x, 0f, z + Mathf.Sin(kick * Mathf.Deg2Rad) * 1.4f), 0.3f, 0.15f, spectral, 5);
                mb.Ellipsoid(new Vector3(0, 5.3f, -0.2f), new Vector3(0.7f, 1.4f, 0.6f), Quaternion.identity, spectral, 5, 8);
                mb.Sphere(new Vector3(0, 7.1f, -0.1f), 0.5f, spectral, 5, 8);
                // Five thin cones from ear = -2 to 2, fanned 12 degrees apart, form a spiky crown
                // on the rider's head.
                for (var ear = -2; ear <= 2; ear++)
                    mb.Cylinder(new Vector3(ear * 0.22f, 7.4f, -0.1f), Quaternion.Euler(0, 0, -ear * 12f), 0.12f, 0f, 1.1f, spectral, 4);
                mb.Box(new Vector3(0, 5f, -1.6f), new Vector3(1.2f, 0.12f, 3f), Quaternion.Euler(-20, 0, 0), spectral); // sword
                mb.Spawn("Ghost", rider);
                // Each rider bobs with a different speed and phase so they do not move in unison.
                var bob = rider.gameObject.AddComponent<Bob>();
                bob.amplitude = R * 0.006f; bob.speed = 0.7f + i * 0.13f; bob.phase = i;
            }
        }

        // ------------------------------------------------------------- Cocoa
        public override Material CocoaMaterial(Material m, MatInfo info)
        {
            // Eyes get amber with glow 2.5, and their glint parts white with glow 5.
            if (info.Eye) return Fx.Mat(info.Glint ? Color.white : new Color(1f, 0.82f, 0.15f), 0.95f, info.Glint ? Color.white : new Color(1f, 0.75f, 0.1f), info.Glint ? 5f : 2.5f);
            if (info.Mouth) return Fx.Mat(new Color(0.4f, 0.2f, 0.22f), 0.5f);
            if (info.Dark) return Fx.Mat(new Color(0.1f, 0.1f, 0.11f), 0.6f);
            // The coat colour is pulled 65 percent toward near-white and given a faint Silver
            // emission, whatever the base colour.
            return Fx.Mat(Color.Lerp(info.Color, new Color(0.97f, 0.97f, 1f), 0.65f), 0.7f, Silver, 0.12f);   // bone-silver coat
        }

        public override void BuildCocoaExtras(Transform extras, CocoaParts parts)
        {
            // Near-black material reused for the pupils and the medallion's wolf-face shapes.
            var eyeDark = Fx.Mat(new Color(0.03f, 0.02f, 0.02f), 0.9f);
            // Cat-slit pupils
            foreach (var side in new[] { -1f, 1f })
                OnPart(parts.Head, Fx.Box(null, Vector3.zero, new Vector3(0.16f, 1.0f, 0.06f), eyeDark), parts.HeadCenter + new Vector3(1.2f * side, 0.35f, 2.33f));
            // Scar across one eye; twin crossed swords (steel and silver) on his back
            OnPart(parts.Head, Fx.Box(null, Vector3.zero, new Vector3(0.16f, 2.6f, 0.1f), Fx.Mat(new Color(0.75f, 0.45f, 0.45f), 0.3f)),
                parts.HeadCenter + new Vector3(-1.5f, 0.4f, 2.18f), Quaternion.Euler(-12f, 0f, 14f));
            // The two swords differ only in blade colour and are crossed on the back by opposite
            // 28-degree yaws; the second sits 0.15 higher so they do not overlap.
            OnPart(parts.Torso, Sword(new Color(0.55f, 0.57f, 0.6f)), parts.BodyCenter + new Vector3(0f, 3.2f, -0.6f), Quaternion.Euler(90f, 28f, 0f));
            OnPart(parts.Torso, Sword(new Color(0.88f, 0.9f, 0.98f)), parts.BodyCenter + new Vector3(0f, 3.35f, -0.6f), Quaternion.Euler(90f, -28f, 0f));
            // Wolf-head medallion on a chain
            var medal = new GameObject("Medallion");
            // The medallion is built in its own local space on a fresh GameObject and then handed
            // to OnPart as one piece.
            var silverM = Fx.Mat(Silver, 0.9f, 0.2f);
            Fx.Disc(medal.transform, Vector3.zero, 1f, silverM, 20, Quaternion.Euler(90, 0, 0));
            Fx.Hoop(medal.transform, Vector3.zero, 1f, 0.12f, Fx.Mat(GoldTrim, 0.8f, 0.4f));
            Fx.Box(medal.transform, new Vector3(-0.35f, 0.45f, 0.06f), new Vector3(0.22f, 0.5f, 0.08f), eyeDark, Quaternion.Euler(0, 0, 20), false);
            Fx.Box(medal.transform, new Vector3(0.35f, 0.45f, 0.06f), new Vector3(0.22f, 0.5f, 0.08f), eyeDark, Quaternion.Euler(0, 0, -20), false);
            Fx.Box(medal.transform, new Vector3(0f, -0.1f, 0.06f), new Vector3(0.5f, 0.55f, 0.08f), eyeDark, Quaternion.Euler(0, 0, 45), false);
            Fx.Cyl(medal.transform, new Vector3(0f, 1f, 0f), 0.05f, 0.05f, 2.4f, silverM, 4, Quaternion.Euler(-30, 0, 0), false);
            // Hung at the front of the torso, tilted 15 degrees.
            OnPart(parts.Torso, medal, parts.BodyCenter + new Vector3(0f, 0.4f, 5.5f), Quaternion.Euler(-15, 0, 0));
            Fx.Light(extras, new Vector3(0f, 8f, 3f), Silver, 20f, 1.4f);
        }

        /// <summary>
        /// Builds a sword along local +z with its origin at the guard: the blade and tip run
        /// forward, the grip and pommel sit at negative z. Rotations applied by callers therefore
        /// pivot at the hilt; the Whirl and Rend attacks reuse it.
        /// </summary>
        private static GameObject Sword(Color blade)
        {
            var o = new GameObject("Sword");
            var m = Fx.Mat(blade, 0.95f, 0.15f);
            var gold = Fx.Mat(GoldTrim, 0.8f, 0.3f);
            var dark = Fx.Mat(new Color(0.15f, 0.10f, 0.08f), 0.2f);
            // The blade box is 8.4 long centred at 4.4, so it spans z 0.2 to 8.6, where the tip
            // cone starts.
            Fx.Box(o.transform, new Vector3(0, 0, 4.4f), new Vector3(0.38f, 0.08f, 8.4f), m);
            Fx.Cyl(o.transform, new Vector3(0, 0, 8.6f), 0.19f, 0f, 0.6f, m, 4, Quaternion.Euler(90, 0, 0));
            Fx.Box(o.transform, Vector3.zero, new Vector3(1.6f, 0.2f, 0.25f), gold);
            Fx.Cyl(o.transform, new Vector3(0, 0, -1.6f), 0.14f, 0.14f, 1.6f, dark, 6, Quaternion.Euler(90, 0, 0));
            Fx.Ball(o.transform, new Vector3(0, 0, -1.75f), 0.25f, gold, 5, 6);
            return o;
        }

        // ------------------------------------------------------------- Signs
        public override string PropContext(int slot, int state) => "Cast " + SignNames[Mathf.Clamp(slot, 0, 4)] + " (" + SignHints[Mathf.Clamp(slot, 0, 4)] + ")";
        /// <summary>
        /// State 1 means charged and usable; state 0 means recharging, so the stone cannot be used
        /// until ServerUpdate flips it back.
        /// </summary>
        public override bool PropAvailable(int slot, int state, GauntletNet net, CharacterBody who) => state == 1;
        public override float PropRadius(int slot) => 4f;

        /// <summary>
        /// Builds one stone's look for a given slot and state; the server changes state with
        /// SetPropState and the glyph, label colour, light and embers follow state 1.
        /// </summary>
        public override void BuildProp(Transform visual, int slot, int state)
        {
            var i = Mathf.Clamp(slot, 0, 4);
            var full = state == 1;
            var color = SignColors[i];
            // A spent stone's colour is blended 75 percent toward dark grey, so its glyph stays
            // faintly tinted.
            var c = full ? color : Color.Lerp(color, new Color(0.25f, 0.25f, 0.28f), 0.75f);

            Fx.Box(visual, new Vector3(0f, 2.6f, 0f), new Vector3(2.4f, 5.2f, 1.2f), Fx.Mat(Stone, 0.15f));
            Fx.Box(visual, new Vector3(0f, 0.25f, 0f), new Vector3(3.2f, 0.5f, 2f), Fx.Mat(new Color(0.3f, 0.29f, 0.28f), 0.1f));
            var glyph = new GameObject("Glyph").transform;
            glyph.SetParent(visual, false);
            glyph.localPosition = new Vector3(0f, 3.0f, -0.64f);
            // Charged stones use a glowing material at 0.95 alpha; spent ones use a plain lit
            // material.
            var gm = full ? Fx.Glow(new Color(c.r, c.g, c.b, 0.95f)) : Fx.Mat(c, 0.3f);
            var bar = new Vector3(0.18f, 1.6f, 0.06f);
            // Each sign gets a glyph made of bars, hoops and balls; slot 4, Axii, falls through to
            // default after the clamp.
            switch (i)
            {
                case Aard:
                    Fx.Box(glyph, new Vector3(0, 0.6f, 0), new Vector3(1.6f, 0.18f, 0.06f), gm);
                    Fx.Box(glyph, new Vector3(-0.42f, -0.1f, 0), bar, gm, Quaternion.Euler(0, 0, 30));
                    Fx.Box(glyph, new Vector3(0.42f, -0.1f, 0), bar, gm, Quaternion.Euler(0, 0, -30));
                    break;
                case Igni:
                    Fx.Box(glyph, new Vector3(0, -0.6f, 0), new Vector3(1.6f, 0.18f, 0.06f), gm);
                    Fx.Box(glyph, new Vector3(-0.42f, 0.1f, 0), bar, gm, Quaternion.Euler(0, 0, -30));
                    Fx.Box(glyph, new Vector3(0.42f, 0.1f, 0), bar, gm, Quaternion.Euler(0, 0, 30));
                    Fx.Box(glyph, new Vector3(0f, -0.1f, 0), new Vector3(0.18f, 0.7f, 0.06f), gm);
                    break;
                case Yrden:
                    Fx.Hoop(glyph, Vector3.zero, 0.85f, 0.08f, gm, default, 24);
                    Fx.Box(glyph, new Vector3(0, -0.4f, 0), new Vector3(1.2f, 0.16f, 0.06f), gm);
                    Fx.Box(glyph, new Vector3(-0.3f, 0.1f, 0), new Vector3(0.16f, 1.1f, 0.06f), gm, Quaternion.Euler(0, 0, -30));
                    Fx.Box(glyph, new Vector3(0.3f, 0.1f, 0), new Vector3(0.16f, 1.1f, 0.06f), gm, Quaternion.Euler(0, 0, 30));
                    break;
                case Quen:
                    Fx.Box(glyph, new Vector3(0, 0.75f, 0), new Vector3(1.5f, 0.18f, 0.06f), gm);
                    Fx.Box(glyph, new Vector3(-0.38f, -0.05f, 0), bar, gm, Quaternion.Euler(0, 0, 25));
                    Fx.Box(glyph, new Vector3(0.38f, -0.05f, 0), bar, gm, Quaternion.Euler(0, 0, -25));
                    break;
                default:
                    Fx.Box(glyph, Vector3.zero, bar, gm, Quaternion.Euler(0, 0, 35));
                    Fx.Box(glyph, Vector3.zero, bar, gm, Quaternion.Euler(0, 0, -35));
                    Fx.Ball(glyph, new Vector3(0, 0.95f, 0), 0.16f, gm, 5, 6);
                    break;
            }
            // Named "Label" so UpdateProp can find it by the path Visual/Label and overwrite its
            // text with the countdown.
            Fx.Text(visual, new Vector3(0f, 6.6f, 0f), SignNames[i], full ? color : new Color(0.55f, 0.55f, 0.6f), 0.9f).name = "Label";
            // Light and rising embers only on charged stones; the negative gravity makes the
            // embers drift up.
            if (full)
            {
                Fx.Light(visual, new Vector3(0, 3f, -1.5f), color, 12f, 3f);
                var ember = Vfx.Smoke(visual, new Vector3(0f, 3f, -0.8f), new Color(c.r, c.g, c.b, 0.85f), 8f, new Vector2(0.12f, 0.3f), new Vector2(0.8f, 1.4f), 0.8f, 0.6f).main;
                ember.gravityModifier = -0.1f;
            }
        }

        public override void UpdateProp(Transform prop, int slot, int state, GauntletNet net)
        {
            // Charged stones keep their plain name, so only spent stones get a countdown; without
            // a net object there is nothing to read.
            if (!net || state == 1) return;
            var lab = prop.Find("Visual/Label")?.GetComponent<TextMesh>();
            // Reads the synced seconds for that stone and rounds up, so 11.2 left shows as "IGNI
            // 12s".
            if (lab) lab.text = SignNames[Mathf.Clamp(slot, 0, 4)] + "  " + Mathf.CeilToInt(net.f[Mathf.Clamp(slot, 0, 4)]) + "s";
        }

        public override void UpdateHud(GauntletHud hud, GauntletNet net, CharacterBody me)
        {
            // Reads only the synced arrays, so clients see the server's state at the latest sync,
            // at most 0.25 s old.
            var mask = net.i[I_Used];
            var contract = net.f[F_Contract];
            var rows = new System.Text.StringBuilder("<b>SIGNS</b>\n");
            for (var i = 0; i < SignCount; i++)
            {
                var col = ColorUtility.ToHtmlStringRGB(SignColors[i]);
                var cd = net.f[i];
                // A stone with 0 or less left reads "ready", others a rounded-up count of seconds.
                var stateTag = cd <= 0 ? "<color=#E0E0E0>ready</color>" : $"<color=#808080>{Mathf.CeilToInt(cd)}s</color>";
                // Signs whose bit is set in the mask are tagged as counted toward the running
                // contract.
                var done = (mask & (1 << i)) != 0 ? "  <color=#FFD060>[contract]</color>" : "";
                rows.Append("<color=#" + col + "><b>" + SignNames[i] + "</b></color>  " + stateTag + done + "\n");
            }
            hud.Side(rows.ToString());
            var got = 0;
            // Counts set bits for the "got/5" display; a mask of 9 gives 2.
            for (var i = 0; i < SignCount; i++) if ((mask & (1 << i)) != 0) got++;
            // Bar fill is the seconds left over 40, so 30 s left fills it to 0.75; with no
            // contract running the bar is empty and shows the goal.
            if (contract > 0f) hud.Bar(0, $"Contract: {got}/5 Signs  ·  {Mathf.CeilToInt(contract)}s left", contract / ContractTime, GoldTrim);
            else hud.Bar(0, $"Contract: cast all five Signs within {(int)ContractTime} s", 0f, GoldTrim);
            hud.Line($"Contracts fulfilled: {net.i[I_Contracts]}  ·  Signs cast: {net.i[I_Signs]}");
        }

        public override void OnEvent(int kind, Vector3 pos, float a, int b)
        {
            // Active boss controller, used to attach the Axii halo and as the sound source; it may
            // be null, which both uses check.
            var main = CocoaPhaseController.Active;
            if (kind == EvSign)
            {
                // For EvSign, b is the sign index and pos the boss's core position or foot; the
                // burst starts at the stone and the sign's effect plays at the boss.
                var sign = Mathf.Clamp(b, 0, 4);
                var color = SignColors[sign];
                var stone = StonePos(sign);
                var toward = pos;
                GauntletHud.Say(SignNames[sign] + "!", color, 1.6f);
                Vfx.Flash(stone + Vector3.up * 3f, color, 40f, 8f, 0.5f);
                Vfx.Burst(stone + Vector3.up * 3f, color, Color.white, 30, new Vector2(4f, 10f), new Vector2(0.3f, 0.8f), new Vector2(0.4f, 0.9f));
                if (sign == Aard)
                {
                    CosmicFx.Shockwave(toward, color, 18f, 0.5f);
                    // The dust stream runs from the stone to the boss, showing where the blast
                    // came from.
                    Vfx.DustStream(stone + Vector3.up * 2f, toward, 60);
                }
                else if (sign == Igni)
                {
                    for (var i = 0; i < 3; i++)
                        Vfx.Burst(toward + Vector3.up * (i * 3f), color, new Color(1f, 0.85f, 0.3f), 70,
                            new Vector2(4f, 14f), new Vector2(0.6f, 1.8f), new Vector2(0.5f, 1.2f));
                }
                else if (sign == Yrden)
                {
                    var ts = toward;
                    // The trap zone is centred on the boss's x and z but at arena-centre height,
                    // with radius 12 for YrdenTime seconds; the lambda builds its spinning ring
                    // visuals.
                    RealmZones.Add(new Vector3(ts.x, Center.y, ts.z), 12f, YrdenTime, color, 0f, false, 21, () =>
                    {   // a glowing trap ring, slowly spinning
                        var root = new GameObject("YrdenTrap");
                        Fx.FlatRing(root.transform, Vector3.up * 0.15f, 12f, 0.6f, Fx.Glow(new Color(color.r, color.g, color.b, 0.85f)), 48);
                        Fx.FlatRing(root.transform, Vector3.up * 0.15f, 9f, 0.3f, Fx.Glow(new Color(color.r, color.g, color.b, 0.6f)), 48);
                        for (var i = 0; i < 3; i++)
                            Fx.Box(root.transform, Quaternion.Euler(0f, i * 120f, 0f) * new Vector3(0f, 0.16f, 10.5f), new Vector3(2.4f, 0.04f, 0.4f),
                                Fx.Glow(new Color(color.r, color.g, color.b, 0.9f)), Quaternion.Euler(0f, i * 120f + 90f, 0f));
                        Fx.Light(root.transform, Vector3.up * 2f, color, 26f, 2.5f);
                        root.AddComponent<Spin>().speed = 25f;
                        return root;
                    });
                }
                else if (sign == Quen)
                {
                    // Each living player gets a translucent sphere that follows their body at its
                    // core offset and fades after 2 s; the barrier itself is granted on the server
                    // in OnInteract.
                    foreach (var pl in CharacterBody.readOnlyInstancesList)
                    {
                        // Skips destroyed bodies, non-players and dead or healthless bodies.
                        if (!pl || !CocoaCosmos.IsPlayer(pl) || !pl.healthComponent || !pl.healthComponent.alive) continue;
                        var aura = Fx.Ball(null, pl.corePosition, 2.2f, Fx.Glow(new Color(color.r, color.g, color.b, 0.25f)), 10, 14);
                        var ac = aura.AddComponent<Follow>(); ac.target = pl.transform; ac.offset = pl.corePosition - pl.transform.position;
                        aura.AddComponent<FadeAway>().delay = 2f;
                    }
                }
                else
                {   // Axii
                    Vfx.Converge(toward + Vector3.up * 8f, color, Color.white, 6f, 1.2f);
                    var halo = Fx.Hoop(null, toward + Vector3.up * 9f, 2.5f, 0.15f, Fx.Glow(new Color(color.r, color.g, color.b, 0.9f)), Quaternion.Euler(90, 0, 0), 40);
                    halo.AddComponent<Spin>().axis = Vector3.forward;
                    // With a boss controller present the halo follows 9 units above it; otherwise
                    // it stays where it was spawned above pos.
                    if (main)
                    {   // the daze halo stays over his head
                        var hc = halo.AddComponent<Follow>(); hc.target = main.transform; hc.offset = Vector3.up * 9f;
                    }
                    // The halo fades after 4 s, a little short of the 5 s Axii stun.
                    halo.AddComponent<FadeAway>().delay = 4f;
                }
            }
            else if (kind == EvContract)
            {
                // Celebration only: the damage, expose and drain for a completed contract are
                // applied in OnInteract.
                GauntletHud.Say("CONTRACT COMPLETE", GoldTrim, 3f);
                CosmicFx.Shockwave(pos, GoldTrim, 50f, 1f);
                for (var i = 0; i < SignCount; i++)
                    Vfx.Burst(pos + Vector3.up * (2f + i * 2f), SignColors[i], Color.white, 60, new Vector2(8f, 24f), new Vector2(0.5f, 1.4f), new Vector2(0.8f, 1.6f));
                // Plays from the boss object when one exists, otherwise with a null source.
                Util.PlaySound("Play_UI_item_pickup", main ? main.gameObject : null);
            }
            else if (kind == EvLapse)
            {
                GauntletHud.Say("The contract lapsed...", new Color(0.6f, 0.6f, 0.65f), 2f);
            }
            else if (kind == EvReady)
            {
                // A small burst above the stone whose index is in b, sent by ServerUpdate when it
                // recharges.
                Vfx.Burst(pos + Vector3.up * 3f, SignColors[Mathf.Clamp(b, 0, 4)], Color.white, 20, new Vector2(2f, 6f), new Vector2(0.2f, 0.5f), new Vector2(0.5f, 1f));
            }
        }

        public override void ServerStart(RealmContext ctx)
        {
            // Clears every timer and the mask so a new run does not inherit burns, slows, stuns or
            // a half-finished contract.
            contractEnds = igniUntil = yrdenUntil = stunnedUntil = 0f;
            used = 0;
            nextSync = 0f;
            for (var i = 0; i < SignCount; i++)
            {
                readyAt[i] = 0f;
                // Each stone spawns charged in state 1; its yaw 90 - (90 + 72i) reduces to -72i,
                // so sign 2 is turned -144 degrees to match its place on the ring.
                ctx.SpawnProp(i, StonePos(i), 1, 90f - (90f + i * 72f));
            }
            // Pushes the reset state to clients at once instead of waiting for the first timed
            // sync.
            if (ctx.Net) ctx.Net.Dirty();
        }

        public override void ServerUpdate(RealmContext ctx, float dt)
        {
            // Each update runs in order: the Igni burn ticks every 2 s while it lasts (cast sets
            // nextBurn to now, so ticks land near 0, 2, 4 and 6 s of the 8 s burn), then the Yrden
            // slow ends, then a lapsed contract is handled, then stones recharge, then values
            // sync.
            var net = ctx.Net;
            if (!net) return;

            // Igni burn
            if (ctx.Time < igniUntil && ctx.Time >= nextBurn) { nextBurn = ctx.Time + 2f; ctx.Damage(0.020f); }
            // yrdenUntil goes back to 0 after restoring speed, so the reset runs once per slow; a
            // recast before it ends pushes the end later.
            if (yrdenUntil > 0f && ctx.Time >= yrdenUntil) { yrdenUntil = 0f; ctx.SpeedMul = 1f; }

            // Contract lapse
            if (contractEnds > 0f && ctx.Time >= contractEnds)
            {
                // Lapsing clears the mask as well as the timer, so partial progress is lost and
                // the next cast opens a fresh 40 s window.
                contractEnds = 0f;
                used = 0;
                // Heals the boss by 0.030 as the lapse penalty; the message reports it as +3%.
                ctx.HealBoss(0.030f);
                ctx.Event(EvLapse, ctx.BossFoot);
                ctx.Say("<color=#A0A0B0>The contract lapsed.</color> <style=cIsHealth>Cocoa of Rivia drinks a potion (+3%).</style> <style=cIsUtility>Use all five Signs within " + (int)ContractTime + " s.</style>");
            }

            // Sign stones recharge
            for (var i = 0; i < SignCount; i++)
            {
                var prop = ctx.Prop(i);
                // A spent stone recharges once ctx.Time reaches its ready time; EvReady tells
                // clients to play the ready burst at that stone.
                if (prop && prop.state == 0 && ctx.Time >= readyAt[i])
                {
                    ctx.SetPropState(i, 1);
                    ctx.Event(EvReady, StonePos(i), 0f, i);
                }
            }

            // Throttles syncing to four times a second; OnInteract writes and dirties the same
            // fields right away after a cast.
            if (ctx.Time >= nextSync)
            {
                nextSync = ctx.Time + 0.25f;
                // Seconds left per stone, floored at 0 so ready stones read exactly 0 and show
                // "ready" in the HUD.
                for (var i = 0; i < SignCount; i++) net.f[i] = Mathf.Max(0f, readyAt[i] - ctx.Time);
                net.f[F_Contract] = contractEnds > 0f ? Mathf.Max(0f, contractEnds - ctx.Time) : 0f;
                net.i[I_Used] = used;
                net.Dirty();
            }
        }

        private void StunFor(RealmContext ctx, float seconds, CocoaAnimator.Pose pose)
        {
            // Skips the stun when the boss is already stunned past the new end, so Aard's 1.5 s
            // does not replace Axii's 5 s daze: Axii at t = 10 runs to 15, and Aard at t = 11
            // would end at 12.5, so it is skipped.
            if (ctx.BossStunned && stunnedUntil > ctx.Time + seconds) return;
            stunnedUntil = ctx.Time + seconds;
            ctx.Stun(seconds, pose);
        }

        public override void OnInteract(RealmContext ctx, RealmProp prop, CharacterBody who)
        {
            var net = ctx.Net;
            // Ignores missing props, slots outside 0..4 and stones that are not charged, so a
            // second use of the same stone in one frame does nothing.
            if (!prop || !net || prop.slot < 0 || prop.slot >= SignCount || prop.state != 1) return;
            var sign = prop.slot;
            var who_n = who ? who.GetUserName() : "Someone";
            var col = ColorUtility.ToHtmlStringRGB(SignColors[sign]);
            // Starts the 18 s recharge and marks the stone spent before any effect runs;
            // ServerUpdate flips it back when the time passes.
            readyAt[sign] = ctx.Time + Recharge;
            ctx.SetPropState(sign, 0);
            net.i[I_Signs]++;
            // Clients play the sign effect at the boss's core when a boss exists, else at its
            // foot.
            ctx.Event(EvSign, ctx.Boss ? ctx.Boss.corePosition : ctx.BossFoot, 0f, sign);

            switch (sign)
            {
                case Aard:
                    // A 1.5 s daze plus a 0.04 hit; the say text goes with the damage call.
                    StunFor(ctx, 1.5f, CocoaAnimator.Pose.Dazed);
                    ctx.Damage(0.04f, "<color=#" + col + ">" + who_n + " casts AARD!</color> <style=cIsDamage>Cocoa is blasted off his feet.</style>");
                    break;
                case Igni:
                    igniUntil = ctx.Time + IgniTime;
                    // Setting nextBurn to now makes the first burn tick fire on the next
                    // ServerUpdate.
                    nextBurn = ctx.Time;
                    ctx.Expose(8f, 1.5f);
                    ctx.Say("<color=#" + col + ">" + who_n + " casts IGNI!</color> <style=cIsDamage>Cocoa is on fire.</style>");
                    break;
                case Yrden:
                    yrdenUntil = ctx.Time + YrdenTime;
                    // Halves the boss's speed; ServerUpdate restores 1 when yrdenUntil passes, and
                    // ServerEnd restores it if the realm ends first.
                    ctx.SpeedMul = 0.5f;
                    ctx.Expose(10f, 2f);
                    ctx.Say("<color=#" + col + ">" + who_n + " casts YRDEN!</color> <style=cIsUtility>A magic trap slows him - and opens him up.</style>");
                    break;
                case Quen:
                    // Grants a barrier of 35 to each player that ctx.Players returns.
                    foreach (var pl in ctx.Players()) ctx.Barrier(pl, 35f);
                    ctx.Say("<color=#" + col + ">" + who_n + " casts QUEN!</color> <style=cIsHealing>Everyone is shielded.</style>");
                    break;
                default:
                    // The longest stun of the five signs; StunFor keeps it from being cut short by
                    // Aard.
                    StunFor(ctx, 5f, CocoaAnimator.Pose.Dazed);
                    ctx.Say("<color=#" + col + ">" + who_n + " casts AXII!</color> <style=cIsUtility>Cocoa is dazed... \"These aren't the treats you're looking for.\"</style>");
                    break;
            }

            // Contract tracking
            if (contractEnds <= 0f) { contractEnds = ctx.Time + ContractTime; used = 0; }
            // Runs after the effect, so the cast that opens a new window counts toward it.
            used |= 1 << sign;
            // 31 means all five bits are set; order does not matter and repeats of one sign only
            // set its bit again.
            if (used == ((1 << SignCount) - 1))
            {
                used = 0;
                contractEnds = 0f;
                net.i[I_Contracts]++;
                ctx.Event(EvContract, ctx.Boss ? ctx.Boss.corePosition : ctx.BossFoot);
                ctx.Expose(6f, 3f);
                ctx.Damage(0.15f, "<color=#FFCC59><size=120%>CONTRACT COMPLETE!</size></color> <style=cIsDamage>Five Signs, one monster. Cocoa of Rivia reels.</style>");
                // Drains every stone: each ready time becomes at least now + 25, so the stone just
                // cast moves from now + 18 to now + 25, and all stones go to state 0 even if
                // charged.
                for (var i = 0; i < SignCount; i++) { readyAt[i] = Mathf.Max(readyAt[i], ctx.Time + Drained); ctx.SetPropState(i, 0); }
            }
            // Syncs right away so the HUD shows the new mask, window and cooldowns without waiting
            // for the 0.25 s tick.
            net.i[I_Used] = used;
            net.f[F_Contract] = contractEnds > 0f ? contractEnds - ctx.Time : 0f;
            for (var i = 0; i < SignCount; i++) net.f[i] = Mathf.Max(0f, readyAt[i] - ctx.Time);
            net.Dirty();
        }

        public override void ServerEnd(RealmContext ctx)
        {
            // Clears the slow and burn so they do not outlast the realm; other timers are reset by
            // ServerStart on the next run.
            ctx.SpeedMul = 1f;
            igniUntil = yrdenUntil = 0f;
        }

        public override void AutoTest(RealmContext ctx, CharacterBody player, float t)
        {
            for (var i = 0; i < SignCount; i++)
            {
                var prop = ctx.Prop(i);
                // Uses the first charged stone in slot order, one per call, and does nothing when
                // all five are spent.
                if (prop && prop.state == 1) { OnInteract(ctx, prop, player); return; }
            }
        }

        // ============================================================ attacks

        public override int AttackCount => 4;
        public override int SignatureKind => 0;
        /// <summary>
        /// Seconds between attacks, shared by all four kinds.
        /// </summary>
        public override float AttackInterval => 3.1f;

        // attack kinds: 0 whirl, 1 igni cone, 2 rend, 3 aard blast
        public override int PickAttack(RealmContext ctx, CharacterBody target, float dist)
        {
            // Close range (under 14) weights whirl 35 percent, Aard blast 30, Igni cone 20 and
            // rend 15; farther out it is whirl 35, rend 25, Igni 25 and Aard 15.
            var r = UnityEngine.Random.value;
            if (dist < 14f)
                return r < 0.35f ? 0 : r < 0.65f ? 3 : r < 0.85f ? 1 : 2;
            return r < 0.35f ? 0 : r < 0.6f ? 2 : r < 0.85f ? 1 : 3;
        }

        /// <summary>
        /// Kinds 0 to 3 match AttackCount; any other value falls to AardBlast.
        /// </summary>
        public override AttackScript MakeAttack(int kind)
        {
            switch (kind)
            {
                case 0: return new Whirl();
                case 1: return new IgniCone();
                case 2: return new Rend();
                default: return new AardBlast();
            }
        }

        // ------------------------------------------------------------ Whirl
        /// <summary>Spins at full speed toward a player, twin swords whirling.</summary>
        private class Whirl : AttackScript
        {
            /// <summary>
            /// Start is the wind-up before moving, Spin the travel time, Radius the hit radius and
            /// TickEvery the gap between hits.
            /// </summary>
            private const float Start = 0.85f, Spin = 2.5f, Radius = 8f, TickEvery = 0.3f;
            private Vector3 from, to;
            private GameObject blades;
            private float nextHit;

            public override float Duration => 3.75f;

            public override void Enter()
            {
                // B is taken as the boss's start point and A as the target's; the path and its
                // lane are fixed at entry and do not track the player afterwards.
                from = B;
                var dir = A - from; dir.y = 0f;
                // A target within 1 unit gives no usable direction, so the boss spins 20 units
                // straight ahead instead.
                if (dir.sqrMagnitude < 1f) dir = Fwd * 20f;
                // The travel length is the distance to the target plus 6, held to 12..38: a target
                // 10 away gives 16, one 40 away gives 38. The end point then goes through
                // OnPlatform with 8.
                to = OnPlatform(from + dir.normalized * Mathf.Clamp(dir.magnitude + 6f, 12f, 38f), 8f);
                // The lane is registered with a zero coefficient and Boom off; the damage comes
                // from the HitRadius ticks in Fixed.
                Lanes.Add(new Lane { From = from, To = to, Width = Radius, Coef = 0f, Boom = false, Shown = 0f, At = Duration - 0.4f, Color = Silver });
                Keep(CosmicFx.Ring(from, Radius, Silver, Start + 0.1f));
                Pose(CocoaAnimator.Pose.Spin, Duration - 0.4f, 0.5f);
                // Two mirrored swords 2 units either side, pointing outward, parented to one
                // object that Frame spins around the boss.
                blades = Keep(new GameObject("WhirlBlades"));
                var s1 = R21_Witcher.Sword(new Color(0.55f, 0.57f, 0.6f));
                s1.transform.SetParent(blades.transform, false);
                s1.transform.localPosition = new Vector3(2.0f, 0, 0);
                s1.transform.localRotation = Quaternion.Euler(0, 90, 0);
                s1.transform.localScale = Vector3.one * 1.1f;
                var s2 = R21_Witcher.Sword(new Color(0.88f, 0.9f, 0.98f));
                s2.transform.SetParent(blades.transform, false);
                s2.transform.localPosition = new Vector3(-2.0f, 0, 0);
                s2.transform.localRotation = Quaternion.Euler(0, -90, 0);
                s2.transform.localScale = Vector3.one * 1.1f;
                // The first hit tick is due when the wind-up ends.
                nextHit = Start;
                Sound("Play_merc_m2_uppercut");
            }

            public override void Frame(float t)
            {
                // Spin speed climbs linearly from 0 to 200 over the wind-up, holds 900 while
                // moving and drops to 0 in the last 0.4 s.
                if (Anim) Anim.spinSpeed = t < Start ? 200f * t / Start : (t < Duration - 0.4f ? 900f : 0f);
                if (blades)
                {
                    blades.transform.position = Pos + Vector3.down;
                    // The angle is time times rate, 200 degrees per second before Start and 900
                    // after.
                    blades.transform.rotation = Quaternion.Euler(0f, t * ((t >= Start) ? 900f : 200f), 0f);
                    // The blades hide for the final 0.4 s, when hits and spinning stop.
                    blades.SetActive(t < Duration - 0.4f);
                }
            }

            public override void Fixed(float t)
            {
                // During the wind-up the boss stands still and turns toward the end point.
                if (t < Start) { Stop(); Face(to, 360f); return; }
                // Progress reaches 1 at Start + Spin = 3.35 s, which equals Duration - 0.4, so the
                // move and the hits end together.
                var p = Mathf.Clamp01((t - Start) / Spin);
                Teleport(Vector3.Lerp(from, to, p));
                // One hit per call, at most, every 0.3 s from 0.85 until 3.35, which gives about
                // nine hits along the path.
                if (t >= nextHit && t < Duration - 0.4f)
                {
                    nextHit += TickEvery;
                    HitRadius(Foot, Radius, 1.3f, 900f, 0f, 12f);
                    Vfx.Burst(Foot + Vector3.up * 2f, Silver, Color.white, 16, new Vector2(6f, 14f), new Vector2(0.2f, 0.5f), new Vector2(0.2f, 0.5f));
                    Sound("Play_merc_sword_impact");
                }
            }

            /// <summary>
            /// Resets the animator spin so it does not carry into the next move.
            /// </summary>
            public override void Exit() { if (Anim) Anim.spinSpeed = 0f; }
        }

        // ------------------------------------------------------------ Igni
        /// <summary>Fire breath down a cone — and fire patches where it lands.</summary>
        private class IgniCone : AttackScript
        {
            /// <summary>
            /// HitAt is when the breath lands, Reach the cone length and Half its half-angle in
            /// degrees.
            /// </summary>
            private const float HitAt = 1.05f, Reach = 22f, Half = 32f;
            private Vector3 dir;
            private GameObject mark;

            public override float Duration => 2.2f;

            public override void Enter()
            {
                // Aim is flattened and fixed at entry; a target within 1 unit gives the Fwd
                // fallback.
                dir = AimDir(B, A, Fwd);
                // The marker uses the same reach and half-angle as the hit, so the drawn cone
                // matches what HitCone tests.
                mark = Keep(ConeMark(B, dir, Reach, Half, SignColors[Igni]));
                Pose(CocoaAnimator.Pose.GrabCharge, HitAt, 0.5f);
                Vfx.Converge(Head() + dir * 3f, SignColors[Igni], Color.white, 6f, HitAt);
            }

            public override void Fixed(float t)
            {
                Stop();
                Face(B + dir * 10f, 300f);
                // At HitAt the cone is hit with coefficient 3 and force 1500, the marker is
                // removed and the effects play.
                if (Passed(HitAt))
                {
                    Pose(CocoaAnimator.Pose.Bark, 0.8f, 0.2f);
                    HitCone(B, dir, Reach, Half, 3f, 1500f, 0f);
                    if (mark) Object.Destroy(mark);
                    Sound("Play_vagrant_R_explode");
                    for (var i = 1; i <= 4; i++)
                        Vfx.Burst(B + dir * (i * 5f) + Vector3.up * 2f, SignColors[Igni], new Color(1f, 0.85f, 0.35f), 40,
                            new Vector2(5f, 14f), new Vector2(0.8f, 2f), new Vector2(0.4f, 0.9f));
                    // Fire patches where the breath lands
                    var rng = Rng(1);
                    // Three fire zones land 8 to 20 units out, each turned up to 24 degrees off
                    // the aim, inside the 32-degree half-angle.
                    for (var i = 0; i < 3; i++)
                    {
                        // along is a yaw offset in degrees, not a distance.
                        var along = Range(rng, -24f, 24f);
                        var dist = Range(rng, 8f, 20f);
                        var spot = OnPlatform(B + Quaternion.Euler(0f, along, 0f) * dir * dist, 3f);
                        // Each patch has radius 4.5 and lasts 5 s.
                        RealmZones.Add(spot, 4.5f, 5f, SignColors[Igni], 2.5f, false, 211);
                    }
                }
            }
        }

        // ------------------------------------------------------------ Rend
        /// <summary>
        /// A two-handed over-head slam down a long, thin charged lane along his facing.
        /// </summary>
        private class Rend : AttackScript
        {
            /// <summary>
            /// StrikeAt is when the slam lands; Length is how far ahead the lane runs.
            /// </summary>
            private const float StrikeAt = 1.7f;
            private const float Length = 52f;
            private Vector3 dir;
            private GameObject blade;
            private Light glow;

            public override float Duration => 2.5f;

            public override void Enter()
            {
                dir = AimDir(B, A, Fwd);
                // The lane's end point is taken 52 units ahead and passed through OnPlatform with
                // 4.
                var t = OnPlatform(B + dir * Length, 4f);
                // The lane starts 3 units in front of the boss and carries the strike itself,
                // coefficient 5 and force 2400 at StrikeAt; Fixed adds only sound, bark and a
                // shockwave.
                Lanes.Add(new Lane { From = B + dir * 3f, To = t, Width = 4.5f, Coef = 5f, Force = 2400f, At = StrikeAt, Shown = 0.1f, Color = Silver });

                Pose(CocoaAnimator.Pose.GrabCharge, StrikeAt, 0.5f);
                blade = Keep(R21_Witcher.Sword(new Color(0.9f, 0.92f, 1f)));
                glow = Fx.Light(blade.transform, new Vector3(0f, 0f, 4f), Silver, 20f, 1f);
            }

            public override void Frame(float t)
            {
                if (!blade) return;
                // Charge progress from 0 to 1 over the 1.7 s wind-up, used for the raise, the
                // scale and the glow.
                var p = Mathf.Clamp01(t / StrikeAt);
                // The blade tilts back to -70 degrees while charging, then swings to +80 within
                // 0.15 s after the strike.
                var rot = t < StrikeAt ? -70f * p : Mathf.Lerp(-70f, 80f, Mathf.Clamp01((t - StrikeAt) / 0.15f));
                blade.transform.position = Head() + Vector3.up * 2f;
                blade.transform.rotation = Quaternion.LookRotation(dir) * Quaternion.Euler(rot, 0f, 0f);
                // The sword grows from 1.4 to 1.8 times and its light from 1 to 9 as the charge
                // builds.
                blade.transform.localScale = Vector3.one * (1.4f + p * 0.4f);
                if (glow) glow.intensity = 1f + p * 8f;
                // The sword is destroyed in the last 0.4 s, once the swing is done.
                if (t > Duration - 0.4f) Object.Destroy(blade);
            }

            public override void Fixed(float t)
            {
                Stop();
                Face(B + dir * 10f, 240f);
                // The bite pose starts 0.15 s before the strike so it lines up with the downswing.
                if (Passed(StrikeAt - 0.15f)) Pose(CocoaAnimator.Pose.Bite, 0.6f, 0.3f);
                // Sound and a shockwave 6 units ahead mark the landing.
                if (Passed(StrikeAt))
                {
                    Bark(1f, 0.7f, false);
                    Sound("Play_merc_sword_impact");
                    CosmicFx.Shockwave(B + dir * 6f + Vector3.up * 2f, Silver, 8f, 0.4f);
                }
            }
        }

        // ------------------------------------------------------------ Aard
        /// <summary>The Sign of Aard as an attack: a charged, wide cone blast
        /// with heavy knockback.</summary>
        private class AardBlast : AttackScript
        {
            /// <summary>
            /// A wider, longer cone than Igni (40 degree half-angle, 28 reach), with a lower
            /// coefficient of 2.2 but far more force, 5200.
            /// </summary>
            private const float HitAt = 0.95f, Reach = 28f, Half = 40f;
            private Vector3 dir;
            private GameObject mark;

            public override float Duration => 2.0f;

            public override void Enter()
            {
                // Aim is fixed at entry like the other cone attacks.
                dir = AimDir(B, A, Fwd);
                // The marker uses Half, so the drawn cone equals the hit cone.
                mark = Keep(ConeMark(B, dir, Reach, Half, SignColors[Aard]));
                Pose(CocoaAnimator.Pose.GrabCharge, HitAt, 0.5f);
                Vfx.Converge(Head() + dir * 3f, SignColors[Aard], Color.white, 6f, HitAt);
            }

            public override void Fixed(float t)
            {
                Stop();
                Face(B + dir * 10f, 300f);
                if (Passed(HitAt))
                {
                    Pose(CocoaAnimator.Pose.Bark, 0.7f, 0.2f);
                    // One cone hit at HitAt; the marker is then removed.
                    HitCone(B, dir, Reach, Half, 2.2f, 5200f, 0f);
                    if (mark) Object.Destroy(mark);
                    Sound("Play_vagrant_R_explode");
                    // Four shockwaves at 6, 12, 18 and 24 units ahead, growing from radius 6 to
                    // 12, draw the blast travelling outward.
                    for (var i = 1; i <= 4; i++)
                        CosmicFx.Shockwave(B + dir * (i * 6f) + Vector3.up * 2f, SignColors[Aard], 4f + i * 2f, 0.45f);
                    Vfx.DustStream(B + dir * 4f + Vector3.up * 2f, B + dir * Reach + Vector3.up * 2f, 80);
                }
            }
        }

        // ------------------------------------------------------------- helpers

        /// <summary>A flat ground cone marking an attack's reach.</summary>
        private static GameObject ConeMark(Vector3 origin, Vector3 dir, float range, float halfAngle, Color c)
        {
            // Pins the marker just above the arena floor at the origin's x and z, whatever height
            // the boss is at.
            origin = new Vector3(origin.x, CocoaArena.Center.y + 0.16f, origin.z);
            dir.y = 0f;
            // A near-vertical or zero direction falls back to world forward so Normalize has
            // something to work on.
            if (dir.sqrMagnitude < 0.01f) dir = Vector3.forward;
            dir.Normalize();
            // About one segment per 3 degrees, at least 8 per side: Half 32 gives 11 segments and
            // 23 points, Half 40 gives 14 and 29.
            var segs = Mathf.Max(8, Mathf.CeilToInt(halfAngle / 3f));
            var inner = new List<Vector3>();
            var outer = new List<Vector3>();
            var tip = new List<Vector3>();
            // Sweeps from -halfAngle to +halfAngle; each point has an inner edge 1.5 out, an outer
            // edge at range and a rim edge 0.8 inside the range.
            for (var i = 0; i <= segs * 2; i++)
            {
                var d = Quaternion.Euler(0f, -halfAngle + i * halfAngle / segs, 0f) * dir;
                inner.Add(origin + d * 1.5f);
                outer.Add(origin + d * range);
                // The rim strip is raised 0.01 so it draws over the fill strip.
                tip.Add(origin + d * (range - 0.8f) + Vector3.up * 0.01f);
            }
            var cone = new MeshBuilder()
                .Strip(inner, outer, Fx.Glow(new Color(c.r, c.g, c.b, 0.22f)), true)
                .Strip(tip, outer, Fx.Glow(new Color(c.r, c.g, c.b, 0.85f)), true)
                .Spawn("ConeMark");
            Fx.NoShadows(cone);
            // Destroys the marker after 12 s even if the caller does not remove it first.
            Object.Destroy(cone, 12f);
            return cone;
        }

        private static Vector3 AimDir(Vector3 from, Vector3 to, Vector3 fallback)
        {
            // Flattens the aim; a target within 1 unit horizontally uses the fallback, and the
            // result is normalized either way.
            var d = to - from; d.y = 0f;
            return (d.sqrMagnitude > 1f ? d : fallback).normalized;
        }
    }
}
