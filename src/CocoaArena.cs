/*
 * Builds and manages the boss arena procedurally. Build creates a root object, resets related
 * static systems, then constructs the floating island, its barrier, scenery, beach backdrop,
 * lighting, spawn points and navigation before attaching the director. Meshes come from
 * MeshBuilder driven by fixed-seed System.Random instances, so the layout repeats run to run. The
 * island's collision is three convex slabs cut along z at ArenaSplit.ChasmHalf. This lets the
 * split sequence drop the middle band and swap the whole-island visuals for two clipped halves,
 * and RestoreWholeIsland reverses that. Static fields keep the colliders, visuals and cover
 * pillars between calls, and the solidity, lighting and restore helpers act on what Build stored.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HG;
using RoR2;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CocoaBoss
{
    internal static class CocoaArena
    {
        public static readonly Vector3 Center = Vector3.zero;
        public static Transform Root { get; private set; }

        public const float IslandRadius = 52f;   // outer rim at ground level
        public const float UsableRadius = 49f;
        public const float BeachY = -95f;
        public const float FallLimitY = -30f;

        /// <summary>
        /// Component added at the end of Build; it hosts the lighting coroutines and receives the
        /// defeat notice.
        /// </summary>
        private static CocoaArenaDirector director;
        private static GameObject barrierVisual;
        private static readonly List<Collider> barrierWalls = new List<Collider>();
        private static readonly List<Vector3> spawnSpots = new List<Vector3>();
        /// <summary>
        /// Pieces of the unsplit island, kept so a split can hide them and a rejoin can show them
        /// again.
        /// </summary>
        private static readonly List<GameObject> wholeIslandVisuals = new List<GameObject>();
        /// <summary>
        /// Three z-bands of island collision: the middle band can be switched off on its own when
        /// the island splits.
        /// </summary>
        private static Collider bandCollider, northCollider, southCollider;

        /// <summary>
        /// (radius, height) pairs tracing the island's underside from the rim down to the tip. They
        /// are used both for the lathed rock meshes and for DepthAtRadius.
        /// </summary>
        internal static readonly Vector2[] UndersideProfile = {
            new Vector2(52.6f, -0.6f), new Vector2(53.6f, -2.5f), new Vector2(51.5f, -6f),
            new Vector2(46f, -13f), new Vector2(37f, -23f), new Vector2(26f, -36f),
            new Vector2(15f, -50f), new Vector2(7f, -62f), new Vector2(1.5f, -74f)
        };

        /// <summary>
        /// Returns how far below the top surface the underside lies at horizontal radius r, as a
        /// positive number.
        /// </summary>
        internal static float DepthAtRadius(float r)
        {
            // Inside the innermost profile radius (1.5), the depth is the tip depth, 74.
            if (r <= UndersideProfile[UndersideProfile.Length - 1].x) return -UndersideProfile[UndersideProfile.Length - 1].y;
            for (int i = UndersideProfile.Length - 1; i > 0; i--)
            {
                Vector2 a = UndersideProfile[i], b = UndersideProfile[i - 1];
                // Walks inward pairs and interpolates the matching one; for example, r = 20 falls
                // between (15,-50) and (26,-36), so t = 5/11 and the depth is about 43.6.
                if (r >= a.x && r <= b.x) return -Mathf.Lerp(a.y, b.y, (r - a.x) / Mathf.Max(0.01f, b.x - a.x));
            }
            // Radii beyond every covered segment, such as past the 53.6 bulge, get a thin 0.6 lip.
            return 0.6f;
        }

        // Materials (cached, shared with the pillars)
        internal static Material Sand => Assets.Mat("Sand", new Color(0.86f, 0.78f, 0.62f), 0.05f);
        internal static Material WetSand => Assets.Mat("WetSand", new Color(0.66f, 0.58f, 0.45f), 0.35f);
        internal static Material Sandstone => Assets.Mat("Sandstone", new Color(0.80f, 0.62f, 0.43f), 0.05f);
        internal static Material Rock => Assets.Mat("Rock", new Color(0.46f, 0.40f, 0.35f), 0.08f);
        internal static Material DarkRock => Assets.Mat("DarkRock", new Color(0.30f, 0.28f, 0.27f), 0.15f);
        internal static Material Ocean => Assets.Mat("Ocean", new Color(0.10f, 0.36f, 0.55f), 0.9f);
        internal static Material Shallows => Assets.Mat("Shallows", new Color(0.22f, 0.62f, 0.68f), 0.9f);
        internal static Material Foam => Assets.Mat("Foam", new Color(0.95f, 0.97f, 0.98f), 0.6f);
        internal static Material Wood => Assets.Mat("Wood", new Color(0.55f, 0.40f, 0.27f), 0.1f);
        internal static Material Grass => Assets.Mat("BeachGrass", new Color(0.55f, 0.62f, 0.33f), 0.05f);
        internal static Material Scrub => Assets.Mat("Scrub", new Color(0.36f, 0.47f, 0.26f), 0.05f);
        internal static Material Palm => Assets.Mat("PalmLeaf", new Color(0.26f, 0.48f, 0.22f), 0.1f);
        internal static Material Trunk => Assets.Mat("PalmTrunk", new Color(0.50f, 0.39f, 0.28f), 0.05f);
        internal static Material White => Assets.Mat("Paint", new Color(0.95f, 0.95f, 0.93f), 0.3f);
        internal static Material Roof => Assets.Mat("Roof", new Color(0.70f, 0.32f, 0.22f), 0.1f);
        internal static Material Lifeguard => Assets.Mat("Lifeguard", new Color(0.55f, 0.76f, 0.86f), 0.3f);
        internal static Material Concrete => Assets.Mat("Concrete", new Color(0.62f, 0.60f, 0.57f), 0.05f);
        internal static Material Glow => Assets.Mat("BarrierGlow", new Color(0.6f, 0.9f, 1f), 0.5f, new Color(0.4f, 0.85f, 1f), 3f);
        internal static Material Paw => Assets.Mat("PawPrint", new Color(0.72f, 0.60f, 0.46f), 0.1f);

        public static void Build(Scene scene)
        {
            GameObject go = new GameObject("CocoaArena");
            SceneManager.MoveGameObjectToScene(go, scene);
            Root = go.transform;
            // Cleared first because the list is static and could still hold pieces from a previous
            // scene.
            wholeIslandVisuals.Clear();

            // Static systems are reset before any geometry is built, so no state from an earlier
            // fight carries into the new arena.
            ArenaStorm.Reset();
            ArenaSplit.Reset();
            CocoaFinale.Reset(); CocoaCosmos.Reset(); CocoaCosmos.Prepare(); Gauntlet.ResetStatics(); CocoaAudio.Unmute();

            // Creates a GlobalEventManager under the arena when the scene has none, so later
            // on-hit calls find an instance.
            if (!GlobalEventManager.instance)
            {
                GameObject gem = new GameObject("GlobalEventManager");
                gem.transform.SetParent(go.transform, false);
                gem.AddComponent<GlobalEventManager>();
            }

            int world = LayerIndex.world.intVal;
            BuildIsland(go.transform, world);
            BuildBarrier(go.transform, world);
            BuildFloatingRocks(go.transform);
            BuildBeach(go.transform);
            // The fallback sun is added before the snapshot, so it is part of the lighting that
            // ReapplyLightingSoon restores.
            EnsureLighting(go.transform);
            LightingSnapshot.Capture();
            BuildGameplayObjects(go.transform);

            // The director is added last, after all geometry and spawn objects exist.
            director = go.AddComponent<CocoaArenaDirector>();
            Log.Info("Cocoa's Island built.");
        }

        // ---- Island: unified disc with a draped conical underside ----

        private static void BuildIsland(Transform root, int world)
        {
            Transform island = new GameObject("Island").transform;
            island.SetParent(root, false);
            // North covers z from ChasmHalf to the rim, the band covers -ChasmHalf..ChasmHalf, and
            // south covers the rest, so together they cover the full disc.
            float sz = ArenaSplit.ChasmHalf;
            northCollider = Slab(island, world, "IslandCollisionNorth", sz, IslandRadius);
            bandCollider = Slab(island, world, "IslandCollisionBand", -sz, sz);
            southCollider = Slab(island, world, "IslandCollisionSouth", -IslandRadius, -sz);

            // Infinite limits mean "no clipping", which selects the full-disc path in
            // BuildIslandVisuals.
            wholeIslandVisuals.AddRange(BuildIslandVisuals(island, float.NegativeInfinity, float.PositiveInfinity, ""));
        }

        /// <summary>
        /// Builds a 4-unit-thick solid for the part of the disc between zMin and zMax: top and
        /// bottom fans plus a side strip. It is used only as a collider.
        /// </summary>
        private static Collider Slab(Transform parent, int world, string name, float zMin, float zMax)
        {
            List<Vector3> top = RegionRing(zMin, zMax, 0f, IslandRadius, 120);
            List<Vector3> bottom = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Select(top, (Vector3 p) => p + Vector3.down * 4f));
            MeshBuilder mb = new MeshBuilder().Fan(top, Vector3.up, Sand).Fan(bottom, Vector3.down, Sand);
            // The outline is closed by repeating its first point so the side strip wraps all the
            // way around.
            List<Vector3> tl = new List<Vector3>(top) { top[0] }, bl = new List<Vector3>(bottom) { bottom[0] };
            mb.Strip(tl, bl, Sand, false);

            var piece = new GameObject(name) { layer = world };
            piece.transform.SetParent(parent, false);
            MeshCollider col = piece.AddComponent<MeshCollider>();
            col.sharedMesh = mb.ToMesh(name);
            // Convex is acceptable because each band is a convex slice of a circle.
            col.convex = true;
            return col;
        }

        /// <summary>
        /// Returns the outline of the circle slice between zMin and zMax at height y, ordered by
        /// angle so it can be fanned.
        /// </summary>
        internal static List<Vector3> RegionRing(float zMin, float zMax, float y, float radius, int steps = 120)
        {
            // Clamping just inside the radius lets callers pass infinities; an infinite limit then
            // adds a chord of about 1 unit near the pole, since √(52² − 51.99²) ≈ 1.02.
            zMin = Mathf.Max(zMin, -radius + 0.01f);
            zMax = Mathf.Min(zMax, radius - 0.01f);
            var pts = new List<Vector3>();
            for (int i = 0; i < steps; i++)
            {
                float a = i * Mathf.PI * 2f / steps;
                Vector3 p = new Vector3(Mathf.Cos(a) * radius, y, Mathf.Sin(a) * radius);
                // Keeps the circle samples strictly between the cuts; with 120 steps they are 3°
                // apart.
                if (p.z > zMin && p.z < zMax) pts.Add(p);
            }
            foreach (float z in new[] { zMin, zMax })
            {
                if (Mathf.Abs(z) >= radius) continue;
                // Adds both ends of each straight cut so the slice edge lies exactly on zMin and
                // zMax.
                float x = Mathf.Sqrt(radius * radius - z * z);
                pts.Add(new Vector3(-x, y, z));
                pts.Add(new Vector3(x, y, z));
            }
            Vector3 c = Vector3.zero;
            foreach (Vector3 p in pts) c += p;
            c /= pts.Count;
            // Sorting by angle around the centroid turns the unordered points into a proper ring;
            // this works because the slice is convex.
            pts.Sort((a, b) => Mathf.Atan2(a.z - c.z, a.x - c.x).CompareTo(Mathf.Atan2(b.z - c.z, b.x - c.x)));
            return pts;
        }

        /// <summary>
        /// Builds the island's visible meshes, clipped to zMin..zMax, under the given parent and
        /// returns them. The name suffix tells the whole island and the split halves apart.
        /// </summary>
        internal static List<GameObject> BuildIslandVisuals(Transform island, float zMin, float zMax, string suffix)
        {
            bool full = float.IsInfinity(zMin) && float.IsInfinity(zMax);
            var pieces = new List<GameObject>();
            bool InRegion(Vector3 q) => q.z >= zMin && q.z <= zMax;

            // Sandy top and its rim skirt
            MeshBuilder top = new MeshBuilder();
            // The unsplit island gets a round disc and paw-print decals; halves get a flat fan
            // over their slice and no paw prints.
            if (full)
            {
                top.Disc(new Vector3(0, 0, 0), Quaternion.identity, IslandRadius, Sand, 72);
                top.Ellipsoid(new Vector3(0, 0, -2.5f), new Vector3(7f, 0.06f, 6f), Quaternion.identity, Paw, 4, 24);
                for (int i = 0; i < 4; i++)
                {
                    // The four toe prints fan from -55° to +55° in steps of 110/3 ≈ 36.7°.
                    float a = Mathf.Lerp(-55f, 55f, i / 3f) * Mathf.Deg2Rad;
                    top.Ellipsoid(new Vector3(Mathf.Sin(a) * 9.5f, 0f, 4.5f + Mathf.Cos(a) * 3f), new Vector3(2.4f, 0.06f, 3f), Quaternion.Euler(0, a * Mathf.Rad2Deg, 0), Paw, 4, 18);
                }
            }
            else top.Fan(RegionRing(zMin, zMax, 0f, IslandRadius), Vector3.up, Sand);

            MeshBuilder rim = new MeshBuilder().Cylinder(new Vector3(0, -0.6f, 0), Quaternion.identity,
                IslandRadius + 0.6f, IslandRadius, 0.62f, WetSand, 72, caps: false);
            if (!full) rim = rim.Clip((Vector3 p) => p.z >= zMin && p.z <= zMax);
            pieces.Add(top.Spawn("IslandTop" + suffix, island, false));
            pieces.Add(rim.Spawn("IslandRim" + suffix, island, false));

            // Grass tufts and sandstone rocks across the deck
            MeshBuilder deco = new MeshBuilder();
            // A fixed seed, with every random draw taken before the region test, gives the halves
            // exactly the same tufts, rocks and stalactites as the whole island.
            System.Random rng = new System.Random(7);
            for (int i = 0; i < 70; i++)
            {
                float a = (float)rng.NextDouble() * Mathf.PI * 2f;
                float r = Mathf.Lerp(30f, 48f, (float)rng.NextDouble());
                Vector3 p = new Vector3(Mathf.Cos(a) * r, 0, Mathf.Sin(a) * r);
                for (int k = 0; k < 5; k++)
                {
                    Quaternion rot = Quaternion.Euler((float)rng.NextDouble() * 30 - 15, (float)rng.NextDouble() * 360, (float)rng.NextDouble() * 30 - 15);
                    float s = 0.9f + (float)rng.NextDouble() * 0.8f;
                    // The region check sits after the rotation and scale draws on purpose, so
                    // skipping a tuft does not shift the random sequence.
                    if (!InRegion(p)) continue;
                    deco.Cylinder(p, rot, 0.12f, 0.01f, s, Grass, 4, caps: false);
                }
            }
            for (int i = 0; i < 14; i++)
            {
                float a = (float)rng.NextDouble() * Mathf.PI * 2f, r = Mathf.Lerp(38f, 47f, (float)rng.NextDouble());
                float s = 0.8f + (float)rng.NextDouble() * 1.6f;
                float yaw = (float)rng.NextDouble() * 360;
                Vector3 p = new Vector3(Mathf.Cos(a) * r, s * 0.3f, Mathf.Sin(a) * r);
                if (InRegion(p)) deco.Ellipsoid(p, new Vector3(s * 1.3f, s, s * 1.1f), Quaternion.Euler(0, yaw, 0), Sandstone, 6, 9, 0.2f, i);
            }
            if (!deco.IsEmpty) pieces.Add(deco.Spawn("IslandDeco" + suffix, island, false));

            // Rock shell: a short vertical band under the rim, then a conical taper
            MeshBuilder rock = new MeshBuilder();
            // The two lathes share the fourth profile point, (46,-13), so the sandstone band and
            // the rock cone meet without a gap.
            rock.Lathe(Vector3.zero, UndersideProfile.Take(4).ToArray(), Sandstone, 64, 0.06f, 3);
            rock.Lathe(Vector3.zero, UndersideProfile.Skip(3).ToArray(), Rock, 64, 0.12f, 4);
            if (!full) rock = rock.Clip((Vector3 p) => p.z >= zMin && p.z <= zMax);

            MeshBuilder stalact = new MeshBuilder();
            for (int i = 0; i < 18; i++)
            {
                float a = i * 20f * Mathf.Deg2Rad + (float)rng.NextDouble();
                float r = Mathf.Lerp(8f, 34f, (float)rng.NextDouble());
                // Stalactites hang deeper near the centre: r = 8 gives about -52 and r = 34 about
                // -32.5, each then lowered by up to 6 more.
                float depth = -Mathf.Lerp(28f, 58f, 1f - r / 40f) - (float)rng.NextDouble() * 6f;
                float s = 3f + (float)rng.NextDouble() * 4f;
                Vector3 p = new Vector3(Mathf.Cos(a) * r, depth, Mathf.Sin(a) * r);
                if (p.z >= zMin && p.z <= zMax) stalact.Ellipsoid(p, new Vector3(s, s * 1.8f, s), Quaternion.identity, DarkRock, 7, 9, 0.25f, 100 + i);
            }
            pieces.Add(rock.Spawn("IslandUnderside" + suffix, island, false));
            if (!stalact.IsEmpty) pieces.Add(stalact.Spawn("IslandRocks" + suffix, island, false));

            return pieces;
        }

        /// <summary>
        /// Turns island and barrier collision on or off. The middle band only comes back on while
        /// the island is not split, so the chasm stays open.
        /// </summary>
        internal static void SetIslandSolid(bool solid)
        {
            if (northCollider) northCollider.enabled = solid;
            if (southCollider) southCollider.enabled = solid;
            if (bandCollider) bandCollider.enabled = solid && !ArenaSplit.IsSplit;
            foreach (var c in barrierWalls) if (c) c.enabled = solid;
            Physics.SyncTransforms();
        }

        internal static void HideIslandVisuals()
        {
            foreach (var g in wholeIslandVisuals) if (g) g.SetActive(false);
            Transform barrier = Root ? Root.Find("Barrier") : null;
            // Hides every barrier visual, both the original one and any built for the halves.
            if (barrier) foreach (Transform c in barrier) if (c.name == "BarrierVisual") c.gameObject.SetActive(false);
        }

        /// <summary>
        /// Shows the whole island again and re-enables every collider, middle band included.
        /// </summary>
        internal static void RestoreWholeIsland()
        {
            foreach (var g in wholeIslandVisuals) if (g) g.SetActive(true);
            if (bandCollider) bandCollider.enabled = true;
            if (northCollider) northCollider.enabled = true;
            if (southCollider) southCollider.enabled = true;
            foreach (var c in barrierWalls) if (c) c.enabled = true;

            Transform barrier = Root ? Root.Find("Barrier") : null;
            // Destroys the clipped barrier visuals made for the halves while keeping the original,
            // which is shown again on the next line.
            if (barrier) foreach (Transform c in barrier) if (c.name == "BarrierVisual" && c.gameObject != barrierVisual) Object.Destroy(c.gameObject);
            if (barrierVisual) barrierVisual.SetActive(true);
        }

        /// <summary>Reapplies the captured lighting twice, shortly after the call.</summary>
        public static void ReapplyLightingSoon()
        {
            // Does nothing before Build, because the coroutine needs the director component to run
            // on.
            if (director) director.StartCoroutine(ReapplyLater());
        }

        /// <summary>
        /// Restores the captured lighting at 0.5 s and again at 3 s after the call.
        /// </summary>
        private static IEnumerator ReapplyLater()
        {
            yield return new WaitForSeconds(0.5f);
            LightingSnapshot.Restore();
            yield return new WaitForSeconds(2.5f);
            LightingSnapshot.Restore();
        }

        /// <summary>Instant — for scene-exit cleanup.</summary>
        public static void RestoreWorldInstant()
        {
            ArenaSplit.RestoreInstant();
            ArenaStorm.EndInstant();
            if (coverRoot) Object.Destroy(coverRoot);
        }

        /// <summary>Animated — for force-end, so nothing looks broken mid-event.</summary>
        public static void RestoreWorld() { ArenaSplit.Rejoin(); ArenaStorm.End(); }

        /// <summary>Split: hides the whole island and builds north and south halves, with undersides.</summary>
        internal static void ReplaceWithHalves(out Transform north, out Transform south)
        {
            // Only the middle band's collider is dropped; north and south stay solid under the new
            // half visuals.
            foreach (var g in wholeIslandVisuals) if (g) g.SetActive(false);
            if (bandCollider) bandCollider.enabled = false;

            Transform island = Root ? Root.Find("Island") : null;
            north = new GameObject("IslandNorthHalf").transform;
            north.SetParent(island ? island : Root, false);
            south = new GameObject("IslandSouthHalf").transform;
            south.SetParent(island ? island : Root, false);
            BuildIslandVisuals(north, ArenaSplit.ChasmHalf, float.PositiveInfinity, "North");
            BuildIslandVisuals(south, float.NegativeInfinity, -ArenaSplit.ChasmHalf, "South");

            if (barrierVisual) barrierVisual.SetActive(false);
            Transform barrier = Root ? Root.Find("Barrier") : null;
            // Rebuilds the barrier without the part crossing the chasm: posts with |z| ≤ 14.5 are
            // omitted, along with any rail that touches them.
            if (barrier) BuildBarrierVisual(barrier, (Vector3 p) => Mathf.Abs(p.z) > 14.5f);
        }

        // ---- Barrier ----

        private const int BarrierPosts = 40;

        /// <summary>
        /// Posts stand just inside the 52-unit rim; 40 posts place them 9° apart, with chords of
        /// about 7.9 units.
        /// </summary>
        private static float BarrierPostR => 50.4f;

        private static void BuildBarrier(Transform root, int world)
        {
            Transform barrier = new GameObject("Barrier").transform;
            barrier.SetParent(root, false);
            barrierWalls.Clear();

            for (int i = 0; i < BarrierPosts; i++)
            {
                BarrierPost(i, out Vector3 a, out Vector3 b, out _, out Quaternion rot);
                Vector3 mid = (a + b) * 0.5f;
                float len = (b - a).magnitude;
                var wall = new GameObject("BarrierWall") { layer = world };
                wall.transform.SetParent(barrier, false);
                // Moves each wall outward from the post ring to radius 51.6 and lifts its centre
                // 30 units, so the 64-unit box spans from 2 below the deck to 62 above it.
                wall.transform.position = mid * (51.6f / BarrierPostR) + Vector3.up * 30f;
                wall.transform.rotation = rot;
                BoxCollider col = wall.AddComponent<BoxCollider>();
                // Adding 1.2 to the chord length overlaps neighbouring walls, leaving no gaps at
                // the corners.
                col.size = new Vector3(2f, 64f, len + 1.2f);
                barrierWalls.Add(col);
            }
            barrierVisual = BuildBarrierVisual(barrier, null);
        }

        /// <summary>
        /// Gives post i and the next post on the ring, the post's height and a rotation facing
        /// along the chord between them.
        /// </summary>
        internal static void BarrierPost(int i, out Vector3 p, out Vector3 p2, out float h, out Quaternion rot)
        {
            float a = i * Mathf.PI * 2f / BarrierPosts, b = (i + 1) * Mathf.PI * 2f / BarrierPosts;
            p = new Vector3(Mathf.Cos(a) * BarrierPostR, 0, Mathf.Sin(a) * BarrierPostR);
            p2 = new Vector3(Mathf.Cos(b) * BarrierPostR, 0, Mathf.Sin(b) * BarrierPostR);
            // Heights alternate between 3.4 and 4.2.
            h = 3.4f + (i % 2) * 0.8f;
            rot = Quaternion.LookRotation(p2 - p);
        }

        internal static GameObject BuildBarrierVisual(Transform barrier, System.Func<Vector3, bool> keep)
        {
            MeshBuilder mb = new MeshBuilder();
            for (int i = 0; i < BarrierPosts; i++)
            {
                BarrierPost(i, out Vector3 p, out Vector3 p2, out float h, out Quaternion rot);
                // A segment with either end rejected gets no rails. It still gets its own post if
                // that end is kept, which is why the last post before a gap still stands.
                if (keep != null && (!keep(p) || !keep(p2)))
                {
                    if (keep(p)) AddPost(mb, p, h, rot);
                    continue;
                }
                AddPost(mb, p, h, rot);
                Vector3 mid = (p + p2) * 0.5f;
                float len = (p2 - p).magnitude;
                mb.Box(mid + Vector3.up * 1f, new Vector3(0.25f, 0.25f, len), rot, Wood);
                mb.Box(mid + Vector3.up * 2.2f, new Vector3(0.25f, 0.25f, len), rot, Wood);
                mb.Box(mid + Vector3.up * 2.9f, new Vector3(0.08f, 0.08f, len), rot, Glow);
            }
            return mb.Spawn("BarrierVisual", barrier, false);
        }

        internal static void AddPost(MeshBuilder mb, Vector3 p, float h, Quaternion rot)
        {
            mb.Box(p + Vector3.up * (h * 0.5f), new Vector3(1.4f, h, 1.4f), rot, Sandstone);
            mb.Sphere(p + Vector3.up * (h + 0.45f), 0.5f, Glow, 6, 8);
        }

        // ---- Scenery ----

        private static void BuildFloatingRocks(Transform root)
        {
            MeshBuilder mb = new MeshBuilder();
            System.Random rng = new System.Random(21);
            for (int i = 0; i < 16; i++)
            {
                float a = (float)rng.NextDouble() * Mathf.PI * 2f;
                float r = 80f + (float)rng.NextDouble() * 70f;
                float s = 3f + (float)rng.NextDouble() * 7f;
                Vector3 p = new Vector3(Mathf.Cos(a) * r, -25f + (float)rng.NextDouble() * 45f, Mathf.Sin(a) * r);
                mb.Ellipsoid(p, new Vector3(s * 1.4f, s * 0.5f, s * 1.2f), Quaternion.Euler(0, a * 57f, 0), Sandstone, 6, 10, 0.15f, i);
                mb.Lathe(
                    p + Vector3.down * s * 0.3f,
                    new[] { new Vector2(s * 1.2f, 0), new Vector2(s * 0.7f, -s * 1.0f), new Vector2(0.2f, -s * 2.2f) },
                    Rock, 10, 0.2f, i);
            }
            // All floating rocks form one mesh and are bobbed as a single object.
            mb.Spawn("FloatingRocks", root, false).AddComponent<SlowBob>();
        }

        private static void BuildBeach(Transform root)
        {
            Transform beach = new GameObject("CoronaDelMar").transform;
            beach.SetParent(root, false);
            // Fixed seed, so the backdrop layout is identical on every build.
            System.Random rng = new System.Random(42);
            float y = BeachY;

            // [0] The sea
            MeshBuilder sea = new MeshBuilder();
            sea.Disc(new Vector3(0, y - 1.4f, 0), Quaternion.identity, 4000f, Ocean, 64);
            sea.Box(new Vector3(0, y - 1.25f, 60f), new Vector3(3000f, 0.1f, 200f), Quaternion.identity, Shallows);
            sea.Spawn("Ocean", beach, false);

            // [1] Sand and the damp band
            MeshBuilder sand = new MeshBuilder();
            sand.Box(new Vector3(0, y - 3f, -270f), new Vector3(3000f, 6f, 460f), Quaternion.identity, Sand);
            sand.Box(new Vector3(0, y + 0.02f, -50f), new Vector3(3000f, 0.06f, 20f), Quaternion.identity, WetSand);
            sand.Spawn("Sand", beach, false);

            // Foam lines
            for (int i = 0; i < 3; i++)
            {
                var foam = new MeshBuilder().Box(Vector3.zero, new Vector3(3000f, 0.15f, 2.2f + i * 0.6f), Quaternion.identity, Foam).Spawn("Wave" + i, beach, false);
                foam.transform.localPosition = new Vector3(0, y - 1.1f, -32f + i * 16f);
                // Staggered offsets keep the three foam lines from moving in step.
                foam.AddComponent<WaveMover>().offset = i * 1.7f;
            }

            // Backdrop bluffs
            MeshBuilder bluffs = new MeshBuilder();
            for (float x = -1000f; x <= 1000f; x += 85f)
            {
                float h = 75f + (float)rng.NextDouble() * 45f;
                Vector3 p = new Vector3(x + (float)rng.NextDouble() * 30f, y + h * 0.42f, -470f - (float)rng.NextDouble() * 30f);
                bluffs.Ellipsoid(p, new Vector3(70, h * 0.6f, 50), Quaternion.Euler(0, (float)rng.NextDouble() * 40f - 20f, 0), Sandstone, 8, 12, 0.12f, (int)x);
                bluffs.Ellipsoid(p + new Vector3(0, h * 0.5f, -10f), new Vector3(66, 9, 46), Quaternion.identity, Scrub, 5, 10, 0.2f, (int)x + 1);
                if (rng.NextDouble() < 0.7)
                {
                    Vector3 hp = p + new Vector3((float)rng.NextDouble() * 40f - 20f, h * 0.57f + 3f, -15f);
                    Vector3 s = new Vector3(14 + (float)rng.NextDouble() * 8f, 8, 12);
                    bluffs.Box(hp, s, Quaternion.identity, White);
                    bluffs.Box(hp + Vector3.up * 5f, new Vector3(s.x * 1.08f, 2f, s.z * 1.1f), Quaternion.identity, Roof);
                }
            }
            bluffs.Spawn("Bluffs", beach, false);

            // Left promontory, the back arch, and the jetty
            MeshBuilder point = new MeshBuilder();
            for (float z = -70f; z < 260f; z += 7.5f)
                for (int k = 0; k < 2; k++)
                {
                    float s = 4.5f + (float)rng.NextDouble() * 3.5f;
                    point.Ellipsoid(new Vector3(-190 + (float)rng.NextDouble() * 10f - 5f + k * 6f, y - 1, z + (float)rng.NextDouble() * 4f),
                        new Vector3(s, s * 0.75f, s), Quaternion.Euler(0, (float)rng.NextDouble() * 360f, 0), DarkRock, 6, 9, 0.22f, (int)z * 3 + k);
                }
            Vector3 arch = new Vector3(280, y - 1.5f, 520);
            point.Ellipsoid(arch + new Vector3(-22, 18, 0), new Vector3(12, 24, 14), Quaternion.identity, Rock, 8, 10, 0.15f, 900);
            point.Ellipsoid(arch + new Vector3(22, 15, 0), new Vector3(11, 21, 13), Quaternion.identity, Rock, 8, 10, 0.15f, 901);
            point.Ellipsoid(arch + new Vector3(0, 38, 0), new Vector3(34, 10, 15), Quaternion.identity, Rock, 8, 12, 0.12f, 902);
            point.Ellipsoid(arch + new Vector3(70, 10, 40), new Vector3(9, 16, 9), Quaternion.identity, Rock, 7, 9, 0.2f, 903);
            point.Ellipsoid(arch + new Vector3(-80, 7, -30), new Vector3(7, 11, 8), Quaternion.identity, Rock, 7, 9, 0.2f, 904);
            point.Spawn("JettyAndArch", beach, false);

            // Palms
            MeshBuilder palms = new MeshBuilder();
            for (int i = 0; i < 16; i++)
            {
                Vector3 baseP = new Vector3(-420 + i * 55f + (float)rng.NextDouble() * 20f, y, -390 + (float)rng.NextDouble() * 30f);
                float lean = (float)rng.NextDouble() * 12f - 6f, trunkH = 22f + (float)rng.NextDouble() * 10f;
                Vector3 prev = baseP;
                for (int s = 1; s <= 5; s++)
                {
                    float t = s / 5f;
                    Vector3 next = baseP + new Vector3(Mathf.Sin(t * 1.4f) * lean, trunkH * t, 0);
                    palms.Limb(prev, next, 1.1f - t * 0.4f, 1f - t * 0.4f, Trunk, 7);
                    prev = next;
                }
                for (int f = 0; f < 8; f++)
                {
                    float ang = f * 45f + (float)rng.NextDouble() * 15f;
                    Vector3 dir = Quaternion.Euler(0, ang, 0) * Vector3.forward;
                    palms.Ellipsoid(prev + dir * 5 + Vector3.down * 1.5f, new Vector3(1.4f, 0.25f, 6), Quaternion.LookRotation(dir) * Quaternion.Euler(18, 0, 0), Palm, 4, 8);
                }
            }
            palms.Spawn("Palms", beach, false);

            // Lifeguard towers
            MeshBuilder tower = new MeshBuilder();
            foreach (Vector3 td in new[] { new Vector3(70, y, -120), new Vector3(-330, y, -125) })
            {
                foreach (Vector3 leg in new[] { new Vector3(-2.5f, 0, -2.5f), new Vector3(2.5f, 0, -2.5f), new Vector3(-2.5f, 0, 2.5f), new Vector3(2.5f, 0, 2.5f) })
                    tower.Limb(td + leg, td + leg * 0.8f + Vector3.up * 5f, 0.35f, 0.3f, White, 6);
                tower.Box(td + Vector3.up * 7f, new Vector3(7, 4, 6), Quaternion.identity, Lifeguard);
                tower.Box(td + new Vector3(0, 7.5f, 3.05f), new Vector3(5.2f, 1.6f, 0.1f), Quaternion.identity, DarkRock);
                tower.Box(td + Vector3.up * 9.3f, new Vector3(8, 0.6f, 7.2f), Quaternion.identity, White);
                tower.Box(td + new Vector3(0, 2.6f, -6.5f), new Vector3(2.2f, 0.3f, 9), Quaternion.Euler(-32, 0, 0), Wood);
            }
            for (int i = 0; i < 6; i++)
                tower.Cylinder(new Vector3(-150 + i * 45f, y, -170f), Quaternion.identity, 2f, 2f, 0.8f, Concrete, 14, caps: false);

            // Umbrellas along the strand
            Color[] cols = { new Color(0.9f, 0.2f, 0.2f), new Color(0.2f, 0.5f, 0.9f), new Color(1f, 0.8f, 0.2f), new Color(0.3f, 0.75f, 0.4f) };
            for (int i = 0; i < 10; i++)
            {
                Vector3 u = new Vector3(-260 + i * 52f + (float)rng.NextDouble() * 20f, y, -95f - (float)rng.NextDouble() * 60f);
                tower.Cylinder(u, Quaternion.identity, 0.15f, 0.15f, 5f, White, 6, caps: false);
                tower.Cylinder(u + Vector3.up * 4.3f, Quaternion.identity, 4.2f, 0.15f, 1.4f,
                    Assets.Mat("Umbrella" + (i % 4), cols[i % 4], 0.2f), 10, caps: true);
            }
            tower.Spawn("BeachProps", beach, false);
        }

        private static void EnsureLighting(Transform root)
        {
            Light[] lights = Object.FindObjectsOfType<Light>();
            // A fallback sun is added only when no active directional light already exists in the
            // scene.
            foreach (Light l in lights) if (l.type == LightType.Directional) return;

            Light sun = new GameObject("Sun (fallback)").AddComponent<Light>();
            sun.transform.SetParent(root, false);
            sun.type = LightType.Directional;
            sun.color = new Color(1f, 0.88f, 0.72f);
            sun.intensity = 1.25f;
            sun.shadows = LightShadows.Soft;
            sun.transform.rotation = Quaternion.Euler(30f, 60f, 0f);
            RenderSettings.ambientLight = new Color(0.55f, 0.6f, 0.7f);
        }

        // ---- Player spawns and navigation ----

        private static void BuildGameplayObjects(Transform root)
        {
            spawnSpots.Clear();
            for (int i = 0; i < 8; i++)
            {
                // Eight spawns on a 34-unit arc centred at 270° and spaced 8° apart: index 0 sits
                // at 242° and index 7 at 298°.
                float a = (270f + (i - 3.5f) * 8f) * Mathf.Deg2Rad;
                Vector3 spot = Center + new Vector3(Mathf.Cos(a) * 34f, 0.5f, Mathf.Sin(a) * 34f);
                spawnSpots.Add(spot);
                GameObject go = new GameObject("PlayerSpawn" + i);
                go.transform.SetParent(root, false);
                go.transform.position = spot;
                // Each spawn faces the arena centre.
                go.transform.rotation = Quaternion.LookRotation(Center - spot);
                go.AddComponent<SpawnPoint>();
            }

            NodeGraph ground = ScriptableObject.CreateInstance<NodeGraph>();
            // A failed bake leaves the graph empty but still valid, so SceneInfo always receives a
            // graph.
            TryBakeGroundNodes(root, ground);

            GameObject sceneInfo = new GameObject("SceneInfo");
            // SceneInfo is added while the object is inactive and activated only after both graphs
            // are assigned, so its startup sees them already set.
            sceneInfo.SetActive(false);
            sceneInfo.transform.SetParent(root, false);
            SceneInfo info = sceneInfo.AddComponent<SceneInfo>();
            info.groundNodesAsset = ground;
            info.airNodesAsset = ScriptableObject.CreateInstance<NodeGraph>();
            sceneInfo.SetActive(true);

            GameObject dirGo = new GameObject("Director");
            dirGo.transform.SetParent(root, false);
            dirGo.AddComponent<DirectorCore>();
        }

        private static void TryBakeGroundNodes(Transform root, NodeGraph graph)
        {
            try
            {
                GameObject markers = new GameObject("GroundNodes");
                markers.transform.SetParent(root, false);
                MapNodeGroup group = markers.AddComponent<MapNodeGroup>();
                group.graphType = MapNodeGroup.GraphType.Ground;

                for (float x = -45f; x <= 45f; x += 9f)
                    for (float z = -45f; z <= 45f; z += 9f)
                    {
                        // Grid of 9-unit spacing from -45 to 45, keeping only nodes inside radius
                        // 44 so none lie past the usable deck.
                        if (x * x + z * z > 44f * 44f) continue;
                        GameObject n = new GameObject("Node");
                        n.transform.SetParent(markers.transform, false);
                        n.transform.position = new Vector3(x, 0.1f, z);
                        n.AddComponent<MapNode>();
                    }

                // Bake is looked up by reflection; when it is not found, the graph is left empty
                // and a warning is logged instead of an exception being thrown.
                System.Reflection.MethodInfo bake = typeof(MapNodeGroup).GetMethod("Bake", new[] { typeof(NodeGraph) });
                if (bake != null) { bake.Invoke(group, new object[] { graph }); Log.Info("Ground nodes baked."); }
                else Log.Warning("MapNodeGroup.Bake not available at runtime; using an empty ground graph.");
            }
            catch (System.Exception ex) { Log.Warning($"Node bake failed ({ex.GetType().Name}: {ex.Message}); using an empty ground graph."); }
        }

        // ---- Cover ----

        private static GameObject coverRoot;
        private static readonly List<BoxCollider> coverBoxes = new List<BoxCollider>();

        /// <summary>Raycast against the cover pillars.</summary>
        public static bool CoverHit(Vector3 from, Vector3 dir, float maxDist, out float dist)
        {
            // Starts at maxDist and shrinks to each closer hit, so the result is the nearest
            // pillar. When there is no hit, dist stays maxDist and the method returns false.
            dist = maxDist;
            bool hit = false;
            foreach (BoxCollider box in coverBoxes)
            {
                if (!box || !box.enabled || !box.gameObject.activeInHierarchy) continue;
                Transform t = box.transform;
                // Works in each box's local space, which turns the rotated pillar into an
                // axis-aligned slab test; distances are measured along dir.
                Vector3 o = t.InverseTransformPoint(from) - box.center;
                Vector3 d = t.InverseTransformDirection(dir);
                // Each box is inflated by 0.15 on every side, so grazing rays count as blocked.
                Vector3 half = box.size * 0.5f + Vector3.one * 0.15f;
                float tmin = 0f, tmax = dist;
                bool miss = false;
                for (int i = 0; i < 3 && !miss; i++)
                {
                    // A ray parallel to an axis misses when its origin lies outside that slab, and
                    // otherwise no limit is set on that axis.
                    if (Mathf.Abs(d[i]) < 1e-6f) { if (Mathf.Abs(o[i]) > half[i]) miss = true; continue; }
                    // Narrows the entry/exit interval axis by axis; an empty interval means a
                    // miss.
                    float t1 = (-half[i] - o[i]) / d[i], t2 = (half[i] - o[i]) / d[i];
                    if (t1 > t2) { float sw = t1; t1 = t2; t2 = sw; }
                    tmin = Mathf.Max(tmin, t1); tmax = Mathf.Min(tmax, t2);
                    if (tmin > tmax) miss = true;
                }
                if (!miss) { dist = tmin; hit = true; }
            }
            return hit;
        }

        public static void SpawnCover() => SpawnCover(false);

        public static void SpawnCover(bool cosmic)
        {
            // An existing normal cover stays for any non-cosmic call. A cosmic call keeps existing
            // cosmic cover but replaces normal cover.
            if (coverRoot) { if (!cosmic || coverRoot.name == "CocoaCoverCosmic") return; }
            if (coverRoot) Object.Destroy(coverRoot);
            coverBoxes.Clear();
            coverRoot = new GameObject(cosmic ? "CocoaCoverCosmic" : "CocoaCover");
            GameObject arena = GameObject.Find("CocoaArena");
            if (arena) coverRoot.transform.SetParent(arena.transform, false);
            int world = LayerIndex.world.intVal;
            // The configured count is clamped to 0..24; cosmic mode adds 4 before clamping.
            int n = cosmic ? Mathf.Clamp(ModConfig.CoverCount.Value + 4, 0, 24) : Mathf.Clamp(ModConfig.CoverCount.Value, 0, 24);
            // Fixed seed, so pillar sizes and tilts repeat between fights.
            System.Random rng = new System.Random(1337);
            Material limestone = cosmic ? Assets.Mat("CosmicStoneB", new Color(0.46f, 0.47f, 0.52f), 0.14f) : Sandstone;
            Material lightStone = cosmic ? Assets.Mat("CosmicStoneA", new Color(0.56f, 0.56f, 0.60f), 0.18f) : Rock;

            for (int i = 0; i < n; i++)
            {
                // Pillars are evenly spaced from a 22.5° offset; for example, 8 pillars sit at
                // 22.5°, 67.5°, and so on.
                float ang = (i * 360f / Mathf.Max(1, n) + 22.5f) * Mathf.Deg2Rad;
                // Normal cover alternates radii 19 and 33; cosmic cover cycles through 30, 56 and
                // 82.
                float r = cosmic ? (i % 3 == 0 ? 30f : i % 3 == 1 ? 56f : 82f) : (i % 2 == 0 ? 19f : 33f);
                Vector3 pos = Center + new Vector3(Mathf.Cos(ang) * r, 0f, Mathf.Sin(ang) * r);
                float w = 7f + (float)rng.NextDouble() * 1.5f;
                float h = 10f + (float)rng.NextDouble() * 3f;
                float d = 3.2f;
                if (cosmic) { w *= 1.25f; h *= 1.20f; d *= 1.20f; }    // a different format, not just more of it

                var pillar = new GameObject("Pillar" + i) { layer = world };
                pillar.transform.SetParent(coverRoot.transform, false);
                pillar.transform.position = pos;
                // face the centre so the stance read is the same all round
                pillar.transform.rotation = Quaternion.LookRotation(Center - pos) * Quaternion.Euler(0, 0, ((float)rng.NextDouble() - 0.5f) * 6f);

                MeshBuilder mb = new MeshBuilder();
                mb.Box(new Vector3(0, h * 0.5f, 0), new Vector3(w, h, d), Quaternion.identity, limestone);
                mb.Ellipsoid(new Vector3(0, h, 0), new Vector3(w * 0.55f, 1.2f, d * 0.7f), Quaternion.identity, lightStone, 6, 10, 0.2f, i);
                for (int k = 0; k < 3; k++)
                    mb.Ellipsoid(new Vector3(((float)rng.NextDouble() - 0.5f) * w, h * (0.2f + 0.3f * k), d * 0.5f), new Vector3(1.4f, 1.1f, 0.6f), Quaternion.identity, lightStone, 5, 8, 0.25f, i * 10 + k);
                mb.Ellipsoid(new Vector3(0, 0.2f, 0), new Vector3(w * 0.75f, 0.8f, d * 1.4f), Quaternion.identity, limestone, 5, 10, 0.15f, i + 50);
                mb.Spawn("Visual", pillar.transform, false).layer = world;

                BoxCollider col = pillar.AddComponent<BoxCollider>();
                col.center = new Vector3(0, h * 0.5f, 0);
                col.size = new Vector3(w, h, d);
                coverBoxes.Add(col);

                RiseFromGround rise = pillar.AddComponent<RiseFromGround>();
                // Each pillar starts rising 0.08 s after the previous one.
                rise.delay = i * 0.08f;
            }
        }

        public static void SinkCover()
        {
            if (!coverRoot) return;
            foreach (Transform child in coverRoot.transform)
            {
                RiseFromGround rise = child.GetComponent<RiseFromGround>();
                // Removes any rise still in progress before adding the sink, so the two animations
                // do not act on the same pillar together.
                if (rise) Object.Destroy(rise);
                child.gameObject.AddComponent<SinkIntoGround>();
            }
            // The whole cover root is destroyed after 3 s, once the sink has had time to play.
            Object.Destroy(coverRoot, 3f);
        }

        // ---- Lookups ----

        public static Vector3 SafeSpot(int i) => spawnSpots.Count > 0 ? spawnSpots[Mathf.Abs(i) % spawnSpots.Count] : Center + Vector3.up;
        /// <summary>
        /// Ignored before Build, when no director exists.
        /// </summary>
        public static void OnCocoaDefeated(Vector3 where) { if (director) director.OnDefeated(where); }
    }
}
