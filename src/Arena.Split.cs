using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CocoaBoss
{
    /// <summary>
    /// Cocoa tears her own island in two: the crack, the split with paths across
    /// the chasm, the rejoin, and the island turning to dust. All visuals are
    /// procedural meshes, line renderers and lights.
    /// </summary>
    internal static class ArenaSplit
    {
        // ---------------- constants ----------------

        /// <summary>Crack line half length where it meets the cliff, and the chasm band half width.</summary>
        public const float ChasmHalf = 13f;
        const int ChunksPerPath = 6;
        /// <summary>Path centre x positions, indexed [pathID].</summary>
        static readonly float[] PathX = { -34f, -17f, 0f, 17f, 34f };
        /// <summary>The order in which the paths form, by path id.</summary>
        static readonly int[] PathOrder = { 2, 1, 3, 0, 4 };
        /// <summary>
        /// float.MaxValue means "not ready": Time.time is never at or past it, so Waypoint skips
        /// that path.
        /// </summary>
        static readonly float[] pathReadyAt = { float.MaxValue, float.MaxValue, float.MaxValue, float.MaxValue, float.MaxValue };
        static readonly Color VoidPurple = new Color(0.75f, 0.25f, 1f);

        // ---------------- cache ----------------

        static bool cracking;
        static GameObject crackRoot;
        static Transform northHalf, southHalf;
        static Transform pathsRoot;
        static Transform dustRoot;
        static bool disintegrated;
        public static bool IsSplit { get; private set; }

        static Material Crystal => Assets.Mat("VoidCrystal", new Color(0.5f, 0.15f, 0.85f), 0.9f, new Color(0.85f, 0.35f, 1f), 3f);

        /// <summary>Clear every flag and cached reference.</summary>
        public static void Reset()
        {
            IsSplit = false;
            cracking = false;
            crackRoot = null;
            dustRoot = null;
            pathsRoot = null;
            southHalf = null;
            northHalf = null;
            disintegrated = false;
            for (int i = 0; i < pathReadyAt.Length; i++)
            {
                // Without this, paths from a previous split would count as standing the moment
                // IsSplit is next set.
                pathReadyAt[i] = float.MaxValue;
            }
        }

        // ---------------- authored nav ----------------

        /// <summary>
        /// South of the chasm: -1, in the chasm band: 0, north: +1.
        /// </summary>
        static int Side(float dz) => dz > ChasmHalf - 0.5f ? 1 : dz < -(ChasmHalf - 0.5f) ? -1 : 0;

        /// <summary>
        /// The next point on a walk from <paramref name="from"/> toward
        /// <paramref name="to"/> that Cocoa would actually walk: the target itself
        /// unless the straight line would cross the chasm away from a path, in
        /// which case it's the nearest standing path's centre. Once <c>from</c>
        /// measurably reaches the crossing end it stops being a bridge point and
        /// the real target is returned. Outside the split, <paramref name="to"/>
        /// comes straight back.
        /// </summary>
        public static Vector3 Waypoint(Vector3 from, Vector3 to)
        {
            if (!IsSplit)
            {
                return to;
            }

            float chasmZ = CocoaArena.Center.z;
            int fromSide = Side(from.z - chasmZ);
            int toSide = Side(to.z - chasmZ);

            // Same side of the chasm: no crossing needed.
            if (toSide == fromSide && fromSide != 0)
            {
                return to;
            }

            // Closest standing path to the midpoint of the crossing - the point
            // that minimises the detour either way round the chasm. From inside
            // the chasm band, simply the path nearest to where she stands.
            float mid = (from.x + to.x) * 0.5f;
            int best = -1;
            float bestCost = float.MaxValue;
            for (int i = 0; i < PathX.Length; i++)
            {
                // Paths still forming are skipped, so she is never routed onto a path whose chunks
                // are not all in place.
                if (Time.time < pathReadyAt[i])
                {
                    continue;
                }
                // Cost is the distance to the crossing midpoint plus 0.6 of the distance from
                // where she stands. Example: from x = -30 to x = 30 (mid 0), path 2 costs 0 + 30 *
                // 0.6 = 18 and path 0 costs 34 + 4 * 0.6 = 36.4, so the centre path wins.
                float c = Mathf.Abs(PathX[i] - mid) + Mathf.Abs(PathX[i] - from.x) * 0.6f;
                if (fromSide == 0)
                {
                    // Inside the band the midpoint is irrelevant, so only her own x counts.
                    c = Mathf.Abs(PathX[i] - from.x);
                }
                if (c < bestCost)
                {
                    bestCost = c;
                    best = i;
                }
            }

            if (best < 0)
            {
                // Every path is still forming: wait at the near rim, or stay put
                // when already in the chasm band.
                return new Vector3(from.x, from.y, chasmZ + (fromSide == 0 ? 0f : fromSide * 16f));
            }

            // From inside the band, head straight for the far rim along the path.
            float cx = PathX[best];
            if (fromSide == 0)
            {
                // From inside the band, a target that is also in the band is returned directly,
                // with no rim detour.
                return toSide != 0 ? new Vector3(cx, from.y, chasmZ + toSide * 16f) : to;
            }

            // The near-side approach point sits at 15.5, just outside the band. Side() counts
            // anything past 12.5 as off the band, so this point is on the near side.
            Vector3 bridgePoint = new Vector3(cx, from.y, chasmZ + fromSide * 15.5f);
            Vector3 d = bridgePoint - from;
            d.y = 0f;
            // 6.25 is 2.5 squared. Once she is within 2.5 m of the bridge point on the ground
            // plane, the waypoint moves on to the far rim.
            if (d.sqrMagnitude > 6.25f)
            {
                return bridgePoint;
            }
            // The far-rim point at 16 is past the Side() threshold, so reaching it flips fromSide
            // and the same-side check then returns the real target.
            return toSide != 0 ? new Vector3(cx, from.y, chasmZ - fromSide * 16f) : to;
        }

        /// <summary>True when <paramref name="p"/> is over open chasm (water territory).</summary>
        public static bool OverChasm(Vector3 p) => IsSplit && Mathf.Abs(p.z - CocoaArena.Center.z) < ChasmHalf;

        /// <summary>
        /// If <paramref name="p"/> is in the chasm band, project it to the nearer
        /// cliff edge (plus margin), so nothing anchored on it happens mid-water.
        /// </summary>
        public static Vector3 OffChasm(Vector3 p, float margin)
        {
            if (!IsSplit)
            {
                return p;
            }
            float dz = p.z - CocoaArena.Center.z;
            if (Mathf.Abs(dz) < ChasmHalf + margin)
            {
                p.z = CocoaArena.Center.z + (dz >= 0f ? 1f : -1f) * (ChasmHalf + margin);
            }
            return p;
        }

        // ---------------- crack ----------------

        /// <summary>
        /// Two glowing cracks appear across the island at the edges of the chasm
        /// band. Purely visual.
        /// </summary>
        public static void BeginCrack()
        {
            if (cracking || IsSplit || !CocoaArena.Root)
            {
                return;
            }
            cracking = true;

            crackRoot = new GameObject("IslandCrack");
            crackRoot.transform.SetParent(CocoaArena.Root, false);

            // A fixed seed makes the crack's jitter the same every time.
            System.Random rng = new System.Random(4242);
            // One crack line at each edge of the band, running rim to rim.
            float[] cz = { -ChasmHalf, ChasmHalf };
            for (int c = 0; c < cz.Length; c++)
            {
                float edgeZ = cz[c];
                // This is the half chord of a radius-52 circle at edgeZ, pulled in 0.5. Example:
                // edgeZ 13 gives sqrt(2704 - 169) - 0.5 ≈ 49.85.
                float rimR = Mathf.Sqrt(CocoaArena.IslandRadius * CocoaArena.IslandRadius - edgeZ * edgeZ) - 0.5f;
                List<Vector3> pts = new List<Vector3>();
                for (int i = 0; i <= 40; i++)
                {
                    float x = Mathf.Lerp(-rimR, rimR, i / 40f);
                    pts.Add(new Vector3(x, 0.07f, edgeZ + (float)(rng.NextDouble() - 0.5) * 1.4f));
                }
                GameObject lineObj = new GameObject("CrackLine");
                lineObj.transform.SetParent(crackRoot.transform, false);
                LineRenderer lr = lineObj.AddComponent<LineRenderer>();
                lr.useWorldSpace = true;
                lr.positionCount = pts.Count;
                lr.SetPositions(pts.ToArray());
                lr.sharedMaterial = Vfx.NewMat(Color.white, Vfx.SoftCircle, 3060);
                lr.startColor = lr.endColor = VoidPurple;
                lr.widthMultiplier = 0.2f;
                lr.numCornerVertices = 2;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lineObj.AddComponent<CrackGlow>();

                // Four small lights along it - the dynamic-light budget is not ours to spend.
                for (int k = 0; k < 4; k++)
                {
                    // The sampled points are 5, 15, 25 and 35, all within the 41 line points.
                    Vector3 p = pts[5 + k * 10];
                    Light l = new GameObject("CrackLight").AddComponent<Light>();
                    l.transform.SetParent(lineObj.transform, false);
                    l.transform.position = p + Vector3.up * 1.5f;
                    l.type = LightType.Point;
                    l.color = VoidPurple;
                    l.range = 14f;
                    l.intensity = 3f;
                    l.shadows = LightShadows.None;
                }

                // Pale dust along its length.
                for (int k = 0; k < 6; k++)
                {
                    // The sampled points are 3, 10, … 38, which keeps them inside the 41 points.
                    Vector3 p = pts[3 + k * 7] + Vector3.up * 0.5f;
                    Vfx.Burst(p, new Color(0.85f, 0.75f, 0.6f, 0.8f), new Color(0.6f, 0.3f, 0.8f, 0.6f), 14, new Vector2(2f, 6f), new Vector2(1f, 2.5f), new Vector2(0.8f, 1.6f));
                }
            }

            Shake(0.5f, 1.2f);
        }

        /// <summary>
        /// The split itself: the island is replaced by two halves with rough cliff
        /// faces, the band between them falls, and paths start forming.
        /// </summary>
        public static void Split()
        {
            if (IsSplit || !CocoaArena.Root)
            {
                return;
            }
            // The flag is set before anything is built, so a second call in the same frame returns
            // early.
            IsSplit = true;

            if (crackRoot)
            {
                UnityEngine.Object.Destroy(crackRoot);
            }

            CocoaArena.ReplaceWithHalves(out Transform north, out Transform south);
            northHalf = north;
            southHalf = south;

            // Rough inner face on each half.
            MeshBuilder nb = new MeshBuilder();
            BuildCliff(nb, ChasmHalf, 1f, 77);
            nb.Spawn("CliffFace", north, false, -1);
            MeshBuilder sb = new MeshBuilder();
            BuildCliff(sb, -ChasmHalf, -1f, 78);
            sb.Spawn("CliffFace", south, false, -1);

            // The band between the two rims breaks off and falls.
            Transform band = new GameObject("FallingBand").transform;
            band.SetParent(CocoaArena.Root, false);
            BuildBandChunks(band, false);

            // Anyone in the chasm band right now cannot stay there.
            MovePlayersSouth();

            // Paths form in order, a beat apart, so it's obvious something is crossing.
            SpawnPaths(Time.time);

            Shake(1.4f, 2.5f);
            Vfx.Flash(CocoaArena.Center + Vector3.up * 4f, VoidPurple, 120f, 10f, 1.2f);
            Log.Info("Cocoa's Island split in two.");
        }

        internal static void Shake(float amplitude, float duration)
        {
            // Any exception here is only logged, so a shake failure cannot abort the split, rejoin
            // or dust sequence that called it.
            try
            {
                GameObject emitter = new GameObject("CocoaShake") { transform = { position = CocoaArena.Center } };
                ShakeEmitter se = emitter.AddComponent<ShakeEmitter>();
                se.wave = new Wave { amplitude = amplitude, frequency = 9f, cycleOffset = 0f };
                se.duration = duration;
                se.radius = 400f;
                se.amplitudeTimeDecay = true;
                se.shakeOnStart = true;
                se.scaleShakeRadiusWithLocalScale = false;
                // The emitter outlives its shake by 1 s, then removes itself.
                UnityEngine.Object.Destroy(emitter, duration + 1f);
            }
            catch (Exception e)
            {
                Log.Warning("Shake failed: " + e.Message);
            }
        }

        /// <summary>
        /// A cliff face for one half: a horizontal strip mesh from the rim down
        /// along the island's underside profile, uneven both in depth and along
        /// the rim.
        /// </summary>
        static void BuildCliff(MeshBuilder mb, float zPlane, float side, int seed)
        {
            System.Random r = new System.Random(seed);
            float edgeZ = Mathf.Abs(zPlane);
            // One ring per underside profile point, starting at the rim.
            List<(float halfWidth, float depth)> rings = new List<(float, float)>();
            rings.Add((Mathf.Sqrt(CocoaArena.IslandRadius * CocoaArena.IslandRadius - edgeZ * edgeZ), -0.02f));
            Vector2[] profile = CocoaArena.UndersideProfile;

            // Interpolate the platform's own profile at the crossing depth.
            // Walking outer-in: at the first profile point whose x drops below the
            // crossing depth, interpolate between it and its outer neighbour.
            float lastDepth = profile[profile.Length - 1].y;
            for (int i = 0; i < profile.Length; i++)
            {
                if (profile[i].x <= edgeZ + 0.3f)
                {
                    Vector2 outer = profile[i - 1];
                    Vector2 inner = profile[i];
                    // The fraction is how far edgeZ lies between the outer and inner profile
                    // radii. Max(0.01) prevents a divide by zero when both radii are equal.
                    lastDepth = Mathf.Lerp(outer.y, inner.y, (outer.x - edgeZ) / Mathf.Max(0.01f, outer.x - inner.x));
                    break;
                }
                rings.Add((Mathf.Sqrt(profile[i].x * profile[i].x - edgeZ * edgeZ), profile[i].y));
            }
            // The last ring has near-zero width, so the strip closes to a point at the bottom
            // depth.
            rings.Add((0.01f, lastDepth));

            const int segments = 26;

            List<Vector3> prev = null;
            for (int i = 0; i < rings.Count; i++)
            {
                List<Vector3> cur = new List<Vector3>();
                for (int j = 0; j <= segments; j++)
                {
                    float t = j / (float)segments;
                    float x = Mathf.Lerp(-rings[i].halfWidth, rings[i].halfWidth, t);
                    // The rim row and both ends get no seam offset, so the face stays flush with
                    // zPlane where it meets the half's outline.
                    bool end = j == 0 || j == segments || i == 0;
                    float seam = end ? 0f : 0.4f + (float)r.NextDouble() * 1.6f;
                    // The rim and closing rings are kept unwobbled, so the top edge stays at the
                    // walking surface.
                    float wobble = i == 0 || i == rings.Count - 1 ? 0f : (float)(r.NextDouble() - 0.5) * 1.6f;
                    cur.Add(new Vector3(x, rings[i].Item2 + wobble, zPlane - side * seam));
                }
                if (prev != null)
                {
                    // The first two strips below the rim use sandstone and the rest use rock.
                    mb.Strip(prev, cur,
                             i <= 2 ? CocoaArena.Sandstone : CocoaArena.Rock, true);
                }
                prev = cur;
            }

            // Crystals and dark rock lumps jutting from the rough inner face.
            for (int i = 0; i < 12; i++)
            {
                // This picks a ring from 1 to Count-2, never the rim or the closing point. Max(1,
                // …) keeps the argument to Next positive when there are few rings.
                int ring = 1 + r.Next(Mathf.Max(1, rings.Count - 2));
                float x = ((float)r.NextDouble() * 2f - 1f) * rings[ring].halfWidth * 0.8f;
                Vector3 root = new Vector3(x, rings[ring].Item2 + (float)(r.NextDouble() - 0.5) * 3f, zPlane - side * 1.2f);
                float h = 0.8f + (float)r.NextDouble() * 1.6f;

                // Crystals point out and up from the face.
                Quaternion outward = Quaternion.LookRotation(new Vector3((float)r.NextDouble() - 0.5f, (float)r.NextDouble() - 0.3f, -side)) * Quaternion.Euler(90f, 0f, 0f);
                bool jagged = i % 3 == 0;
                if (jagged)
                {
                    mb.Ellipsoid(root, new Vector3(h * 1.6f, h * 1.2f, h * 1.4f), Quaternion.identity,
                                CocoaArena.DarkRock, 6, 8, 0.25f, seed * 31 + i);
                }
                else
                {
                    mb.Ellipsoid(root, new Vector3(h * 0.45f, h * 2.2f, h * 0.45f), outward, Crystal, 5, 6, 0.10f, seed * 31 + i);
                }
            }
        }

        /// <summary>
        /// The crack has come back for who made it. Undo everything the split did.
        /// </summary>
        public static void Rejoin()
        {
            if (crackRoot)
            {
                UnityEngine.Object.Destroy(crackRoot);
            }
            cracking = false;

            if (!IsSplit || !CocoaArena.Root)
            {
                return;
            }
            // IsSplit clears before the band rises, so during the rise Waypoint and OffChasm
            // already behave as if the island is whole.
            IsSplit = false;

            // Debris rises back into place, then the finisher restores the island.
            Transform rise = new GameObject("RisingBand").transform;
            rise.SetParent(CocoaArena.Root, false);
            BuildBandChunks(rise, true);
            RejoinFinisher fin = rise.gameObject.AddComponent<RejoinFinisher>();
            // The 3.5 s matches the rise, and 0.15 s is extra margin before the finisher swaps the
            // island back.
            fin.doneAt = Time.time + RisingChunk.MaxArrival + 0.15f;
            // The halves and paths are captured now because the finisher destroys exactly these
            // references.
            fin.halves = new[] { northHalf, southHalf };
            fin.paths = pathsRoot;

            Shake(0.6f, 3.5f);
        }

        /// <summary>
        /// RisingBand finished: the rebuilt island replaces the two halves, the
        /// paths go, everything restores.
        /// </summary>
        internal static void FinishRejoin(Transform[] halves, Transform paths, Transform rising)
        {
            CocoaArena.RestoreWholeIsland();
            foreach (Transform half in halves)
            {
                if (half)
                {
                    UnityEngine.Object.Destroy(half.gameObject);
                }
            }
            if (paths)
            {
                // One burst of dust per path chunk that had actually formed.
                foreach (PathChunk pc in paths.GetComponentsInChildren<PathChunk>(true))
                {
                    // Chunks whose visual never became active leave no dust, since nothing visibly
                    // stood there.
                    if (pc && pc.visual && pc.visual.gameObject.activeInHierarchy)
                    {
                        Vfx.Burst(pc.transform.position, new Color(0.88f, 0.78f, 0.6f, 0.9f), new Color(0.8f, 0.4f, 1f, 0.9f), 10, new Vector2(2f, 5f), new Vector2(0.8f, 1.6f), new Vector2(0.6f, 1.2f));
                    }
                }
                UnityEngine.Object.Destroy(paths.gameObject);
            }
            if (rising)
            {
                UnityEngine.Object.Destroy(rising.gameObject);
            }
            Shake(1f, 1f);
            Vfx.Flash(CocoaArena.Center + Vector3.up * 3f, new Color(1f, 0.85f, 0.6f), 90f, 6f, 0.8f);
            Log.Info("Cocoa's Island is whole again.");
        }

        // ---------------- dust ----------------

        /// <summary>
        /// Aesthetic only: the island becomes non-solid and breaks up into
        /// drifting debris, outer bands first.
        /// </summary>
        public static void Disintegrate(Vector3 toward)
        {
            if (disintegrated || !CocoaArena.Root)
            {
                return;
            }
            disintegrated = true;
            if (crackRoot)
            {
                UnityEngine.Object.Destroy(crackRoot);
            }

            CocoaArena.SetIslandSolid(false);
            CocoaArena.HideIslandVisuals();
            if (northHalf)
            {
                northHalf.gameObject.SetActive(false);
            }
            if (southHalf)
            {
                southHalf.gameObject.SetActive(false);
            }

            dustRoot = new GameObject("IslandDust").transform;
            dustRoot.SetParent(CocoaArena.Root, false);

            System.Random r = new System.Random(1717);
            const float r1 = CocoaArena.IslandRadius;

            // Platform first: outer bands before inner, so the rim visibly pulls back.
            for (float x = -48f; x <= 48.1f; x += 8f)
            {
                for (float z = -48f; z <= 48.1f; z += 8f)
                {
                    // While split, the band rows are skipped because that part already fell.
                    if (IsSplit && Mathf.Abs(z) < ChasmHalf)
                    {
                        continue;
                    }
                    float rad = Mathf.Sqrt(x * x + z * z);
                    if (rad > r1 - 2f)
                    {
                        continue;
                    }
                    float depth = Mathf.Clamp(CocoaArena.DepthAtRadius(rad), 2f, 60f);
                    MeshBuilder sub = new MeshBuilder();
                    sub.Box(new Vector3(0f, -0.6f, 0f), new Vector3(8.3f, 1.2f, 8.3f), Quaternion.identity, CocoaArena.Sand);
                    sub.Ellipsoid(new Vector3(0f, -0.6f - depth * 0.5f, 0f), new Vector3(4f, depth * 0.5f, 4f), Quaternion.identity,
                                  rad > r1 - 14f ? CocoaArena.Sandstone : CocoaArena.Rock, 6, 9, 0.18f, (int)(x * 7 + z * 3));
                    GameObject chunk = sub.Spawn("DustChunk", dustRoot, false, -1);
                    chunk.transform.position = CocoaArena.Center + new Vector3(x, 0f, z);
                    DustAway da = chunk.AddComponent<DustAway>();
                    da.toward = toward;
                    // Chunks within 0.2 of the radius (10.4 m) all wait 2.4 s. Further out, the
                    // delay shrinks toward the rim. Example: rad 48 gives (1 - 0.923) * 2.6 ≈ 0.2
                    // s plus up to 0.5 s.
                    da.delay = rad / r1 < 0.2f ? 2.4f : (1f - rad / r1) * 2.6f + (float)r.NextDouble() * 0.5f;
                }
            }

            // Barrier posts next, except those over the chasm that already fell.
            for (int i = 0; i < 40; i++)
            {
                CocoaArena.BarrierPost(i, out Vector3 p, out Vector3 outward, out float len, out Quaternion tilt);
                // 14.5 is ChasmHalf + 1.5, the same cut BuildBandChunks uses. The posts it took
                // are not duplicated here.
                if (IsSplit && Mathf.Abs(p.z) <= 14.5f)
                {
                    continue;
                }
                MeshBuilder pm = new MeshBuilder();
                CocoaArena.AddPost(pm, Vector3.zero, len, tilt);
                GameObject post = pm.Spawn("DustPost", dustRoot, false, -1);
                post.transform.position = CocoaArena.Center + p;
                DustAway da = post.AddComponent<DustAway>();
                da.toward = toward;
                da.delay = (float)r.NextDouble() * 0.6f;
            }

            // Bridge path stubs that were standing get the same treatment, so by
            // the end nothing is left hanging over the void free-standing.
            if (pathsRoot)
            {
                foreach (PathChunk pc in pathsRoot.GetComponentsInChildren<PathChunk>(true))
                {
                    if (pc)
                    {
                        // The collider is switched off first so nobody keeps standing on a chunk
                        // that is drifting away.
                        if (pc.col)
                        {
                            pc.col.enabled = false;
                        }
                        pc.enabled = false;
                        // A chunk whose visual never appeared is removed outright rather than
                        // dusted.
                        if (!pc.visual || !pc.visual.gameObject.activeSelf)
                        {
                            UnityEngine.Object.Destroy(pc.gameObject);
                        }
                        else
                        {
                            DustAway da = pc.gameObject.AddComponent<DustAway>();
                            da.toward = toward;
                            da.delay = 0.6f + (float)r.NextDouble() * 1.4f;
                        }
                    }
                }
            }

            Shake(1.1f, 4f);
            Log.Info("Cocoa's Island is turning to dust.");
        }

        // ---------------- restore ----------------

        /// <summary>
        /// Put the island back whole at once: crack, halves, paths, dust and any
        /// falling or rising band are destroyed and the flags are cleared.
        /// </summary>
        public static void RestoreInstant()
        {
            if (crackRoot)
            {
                UnityEngine.Object.Destroy(crackRoot);
            }
            if (northHalf)
            {
                UnityEngine.Object.Destroy(northHalf.gameObject);
            }
            if (southHalf)
            {
                UnityEngine.Object.Destroy(southHalf.gameObject);
            }
            if (pathsRoot)
            {
                UnityEngine.Object.Destroy(pathsRoot.gameObject);
            }
            if (dustRoot)
            {
                UnityEngine.Object.Destroy(dustRoot.gameObject);
            }
            if (CocoaArena.Root)
            {
                // Unity's Destroy is deferred to the end of the frame, so removing children while
                // looping over them here does not disturb the loop.
                foreach (Transform t in CocoaArena.Root)
                {
                    if (t.name == "FallingBand" || t.name == "RisingBand")
                    {
                        UnityEngine.Object.Destroy(t.gameObject);
                    }
                }
            }

            // Reset runs after the destroys because they need the cached references it clears.
            Reset();
            CocoaArena.RestoreWholeIsland();
            // This pushes the moved and restored transforms into physics now, rather than at the
            // next simulation step.
            Physics.SyncTransforms();
        }

        // ---------------- splinter chunks ----------------

        /// <summary>
        /// The chasm band as separate staggered chunks, plus the barrier posts
        /// over it, either falling away or rising back into place.
        /// </summary>
        static void BuildBandChunks(Transform root, bool rising)
        {
            System.Random r = new System.Random(909);
            const float r1 = CocoaArena.IslandRadius;
            const float rows = 3f;
            // This gives about 8.67 m per row. Row centres fall at z -8.67, 0 and 8.67, across the
            // 26 m band.
            const float rowZ = 26f / rows;

            for (float x = -48f; x <= 48.1f; x += 8f)
            {
                for (int row = 0; row < (int)rows; row++)
                {
                    // This z is relative to the arena centre, with rows filling -13 to 13.
                    float z = -ChasmHalf + rowZ * (row + 0.5f);
                    float rad = Mathf.Sqrt(x * x + z * z);
                    if (rad > r1 - 2f)
                    {
                        continue;
                    }
                    float depth = Mathf.Clamp(CocoaArena.DepthAtRadius(rad), 2f, 60f);

                    MeshBuilder mb = new MeshBuilder();
                    // A thin sand top with a rock column under it.
                    mb.Box(new Vector3(0f, -0.6f, 0f), new Vector3(8.2f, 1.2f, rowZ + 0.3f), Quaternion.identity,
                           CocoaArena.Sand);
                    mb.Ellipsoid(new Vector3(0f, -0.6f - depth * 0.5f, 0f), new Vector3(4.1f, depth * 0.5f, rowZ * 0.5f), Quaternion.identity,
                                 rad > r1 - 14f ? CocoaArena.Sandstone : CocoaArena.Rock, 6, 9, 0.18f, (int)(x * 7 + row));

                    // Sometimes a dark lump lower down the column.
                    if (r.NextDouble() < 0.5)
                    {
                        mb.Ellipsoid(new Vector3((float)(r.NextDouble() - 0.5) * 4f, -depth * 0.8f, 0f),
                                     Vector3.one * (1.5f + (float)r.NextDouble() * 2f), Quaternion.identity,
                                     CocoaArena.DarkRock, 6, 8, 0.25f, (int)(x * 13 + row));
                    }

                    // The paw print on the middle chunk goes with it.
                    if (Mathf.Abs(x) < 5f && row == 1)
                    {
                        // Subtracting z turns offsets given relative to the arena centre into
                        // offsets from this chunk.
                        mb.Ellipsoid(new Vector3(0f, 0f, -2.5f - z), new Vector3(7f, 0.06f, 6f),
                                     Quaternion.identity, CocoaArena.Paw, 4, 24, 0f, 0);
                        for (int lobe = 0; lobe < 4; lobe++)
                        {
                            float bearing = Mathf.Lerp(-55f, 55f, lobe / 3f) * Mathf.Deg2Rad;
                            mb.Ellipsoid(new Vector3(Mathf.Sin(bearing) * 9.5f,
                                                     0f,
                                                     4.5f + Mathf.Cos(bearing) * 3f - z),
                                         new Vector3(2.4f, 0.06f, 3f), Quaternion.Euler(0f, bearing * Mathf.Rad2Deg, 0f),
                                         CocoaArena.Paw, 4, 18, 0f, 0);
                        }
                    }

                    GameObject spawned = mb.Spawn("BandChunk", root, false, -1);
                    spawned.transform.position = CocoaArena.Center + new Vector3(x, 0f, z);
                    // Centre chunks go first, the ends after.
                    float delay = Mathf.Abs(x) / r1 * 0.8f + (float)r.NextDouble() * 0.3f;
                    if (rising)
                    {
                        spawned.AddComponent<RisingChunk>().delay = delay;
                    }
                    else
                    {
                        spawned.AddComponent<FallingChunk>().delay = delay;
                    }
                }
            }

            for (int i = 0; i < 40; i++)
            {
                CocoaArena.BarrierPost(i, out Vector3 p, out Vector3 outward, out float len, out Quaternion tilt);

                // Only the posts over the chasm band go with it.
                if (Mathf.Abs(p.z) > ChasmHalf + 1.5f)
                {
                    continue;
                }

                MeshBuilder mb = new MeshBuilder();
                CocoaArena.AddPost(mb, Vector3.zero, len, tilt);
                GameObject spawned = mb.Spawn("FallingPost", root, false, -1);
                spawned.transform.position = CocoaArena.Center + p;
                // Posts wait 0.7 to 1.1 s, so they go after the centre chunks.
                float delay = 0.7f + (float)r.NextDouble() * 0.4f;
                if (rising)
                {
                    spawned.AddComponent<RisingChunk>().delay = delay;
                }
                else
                {
                    spawned.AddComponent<FallingChunk>().delay = delay;
                }
            }
        }

        // ---------------- players ----------------

        /// <summary>
        /// At split time, anyone near the arena who isn't south of the chasm band
        /// is moved to a safe spot.
        /// </summary>
        static void MovePlayersSouth()
        {
            BodyIndex cocoaBody = BodyCatalog.FindBodyIndex(CocoaContent.BodyPrefab);
            int i = 0;
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                // The counter advances for every listed body, skipped or not, and picks the
                // SafeSpot index.
                i++;
                // Only bodies this instance has authority over are moved. Cocoa herself is always
                // left where she is.
                if (!body || !body.hasEffectiveAuthority || body.bodyIndex == cocoaBody)
                {
                    continue;
                }
                Vector3 rel = body.footPosition - CocoaArena.Center;
                // Bodies south of -14 or more than 75 m from the centre stay put. Everyone else,
                // including anyone on the north half, is moved.
                if (rel.z < -14f || rel.sqrMagnitude > 75f * 75f)
                {
                    continue;
                }
                Vfx.Flash(body.corePosition, VoidPurple, 12f, 6f, 0.5f);
                TeleportHelper.TeleportBody(body, CocoaArena.SafeSpot(i));
            }
        }

        // ---------------- paths ----------------

        /// <summary>
        /// Five paths of six chunks crossing the chasm, centre path first, 1.4 s
        /// apart, chunks 0.55 s apart. A path counts for Cocoa's waypoints once
        /// all its chunks have assembled.
        /// </summary>
        static void SpawnPaths(float splitTime)
        {
            Transform root = new GameObject("ChasmPaths").transform;
            root.SetParent(CocoaArena.Root, false);
            pathsRoot = root;
            // Chunks and their visual use the world layer, so they collide and are walked on as
            // terrain.
            int world = RoR2.LayerIndex.world.intVal;

            // Assembly order inside each path - outer to inner.
            int[] assembly = { 0, 5, 1, 4, 2, 3 };

            for (int order = 0; order < PathOrder.Length; order++)
            {
                int pathID = PathOrder[order];
                System.Random r = new System.Random(500 + pathID);
                // Paths start 1.4 s apart in PathOrder, after a 3.5 s lead-in.
                float pathStart = splitTime + 3.5f + order * 1.4f; // let the plunge start first

                for (int slot = 0; slot < ChunksPerPath; slot++)
                {
                    int cell = assembly[slot];

                    // Chunks span the band, nudged sideways so the path isn't ruler-straight.
                    float cz = -11.25f + cell * 4.5f;
                    float baseX = PathX[pathID] + Mathf.Sin(cell * 1.1f + pathID * 2f) * 0.8f;
                    float width = 5.3f + (float)r.NextDouble() * 0.8f;

                    GameObject obj = new GameObject($"PathChunk{pathID}_{cell}") { layer = world };
                    obj.transform.SetParent(root, false);
                    obj.transform.position = CocoaArena.Center + new Vector3(baseX, 0f, cz);
                    obj.transform.rotation = Quaternion.Euler(0f, (float)(r.NextDouble() - 0.5) * 10f, 0f);

                    BoxCollider col = obj.AddComponent<BoxCollider>();
                    // Shrink one side off so the seam never catches.
                    col.center = new Vector3(0f, -0.5f, 0f);
                    // The collider is 0.3 narrower than the visual, but its depth matches the
                    // visual.
                    col.size = new Vector3(width - 0.3f, 1f, 4.75f);
                    // The collider starts off, so nothing can stand on a chunk before it forms.
                    col.enabled = false;

                    // Sand top with a rock lump and a few small stones hanging below.
                    MeshBuilder mb = new MeshBuilder();
                    float depth = 4.75f;
                    mb.Box(new Vector3(0f, -0.41f, 0f), new Vector3(width, 0.9f, depth), Quaternion.identity,
                           CocoaArena.Sand);
                    mb.Ellipsoid(new Vector3(0f, -1.7f, 0f), new Vector3(width * 0.5f, 2.2f, depth * 0.55f),
                                 Quaternion.identity, CocoaArena.Rock, 6, 9, 0.2f, pathID * 10 + cell);
                    for (int k = 0; k < 3; k++)
                    {
                        mb.Ellipsoid(new Vector3((float)(r.NextDouble() - 0.5) * width, -2.5f - (float)r.NextDouble() * 2f,
                                                 ((float)r.NextDouble() - 0.5f) * depth),
                                     Vector3.one * (0.6f + (float)r.NextDouble()), Quaternion.identity,
                                     k == 0 ? CocoaArena.DarkRock : CocoaArena.Sandstone, 5, 7, 0.25f, pathID * 100 + cell * 10 + k);
                    }
                    GameObject vis = mb.Spawn("Visual", obj.transform, false, -1);
                    vis.layer = world;

                    PathChunk pc = obj.AddComponent<PathChunk>();
                    // Chunks in one path form 0.55 s apart in assembly order, plus a 1.4 s offset
                    // from the path start.
                    pc.formAt = pathStart + slot * 0.55f + 1.4f;
                    // A path is ready 1.6 s after its last chunk forms. MaxValue marks "not yet
                    // set", so it is swapped for 0 before taking the max. Example: for the centre
                    // path (order 0), slot 5 forms at split + 3.5 + 5 * 0.55 + 1.4 = split + 7.65,
                    // so the path is ready at split + 9.25. The last path (order 4) is ready at
                    // split + 14.85.
                    pathReadyAt[pathID] = Mathf.Max(pathReadyAt[pathID] == float.MaxValue ? 0f : pathReadyAt[pathID],
                                                    pc.formAt + PathChunk.Assemble);
                    pc.col = col;
                    pc.visual = vis.transform;
                    pc.seed = pathID * 31 + cell;
                }
            }
        }
    }

    // ---------------- behaviours ----------------

    /// <summary>Widening, flickering crack line.</summary>
    public class CrackGlow : MonoBehaviour
    {
        LineRenderer lr;
        float t0;
        void Start() { lr = GetComponent<LineRenderer>(); t0 = Time.time; }
        void Update()
        {
            if (!lr)
            {
                return;
            }
            float t = Time.time - t0;
            // Widens over just under a second, flickering as it goes.
            float w = Mathf.Lerp(0.2f, 1.6f, Mathf.Clamp01(t / 0.9f));
            // The flicker scales the width between 0.5 and 1.0 times its current value.
            lr.widthMultiplier = w * (0.75f + 0.25f * Mathf.Sin(Time.time * 40f));
        }
    }

    /// <summary>Band chunk: stagger, shiver, then gravity with a slow tumble.</summary>
    public class FallingChunk : MonoBehaviour
    {
        public float delay;
        Vector3 vel, axis;
        Vector3 home;
        float spin, t0;
        bool started;

        void Start()
        {
            // The delay counts from Start, not from construction.
            t0 = Time.time + delay;
            home = transform.position;
            axis = UnityEngine.Random.onUnitSphere;
            spin = UnityEngine.Random.Range(15f, 55f);
            vel = new Vector3(UnityEngine.Random.Range(-1.5f, 1.5f), UnityEngine.Random.Range(-1f, 0.5f), UnityEngine.Random.Range(-1f, 1f));
        }

        void Update()
        {
            float dt = Time.deltaTime;
            if (Time.time < t0)
            {
                // Shivering: a few cm, fast enough to read as the chunk fighting the cut.
                transform.position = home + new Vector3(Mathf.Sin(Time.time * 53f), 0f, Mathf.Cos(Time.time * 47f)) * 0.08f;
                return;
            }
            if (!started)
            {
                started = true;
                if (UnityEngine.Random.value < 0.5f)
                {
                    Vfx.Burst(transform.position, new Color(0.85f, 0.75f, 0.6f, 0.8f), new Color(0.55f, 0.45f, 0.35f, 0.6f),
                              18, new Vector2(3f, 9f), new Vector2(1.5f, 3.5f), new Vector2(1f, 2f));
                }
            }
            // Gravity here is 24 per second squared, heavier than the default.
            vel += Vector3.down * 24f * dt;
            transform.position += vel * dt;
            transform.Rotate(axis, spin * dt, Space.World);
            // Chunks delete themselves once they are 420 below zero, far out of sight.
            if (transform.position.y < -420f)
            {
                Destroy(gameObject);
            }
        }
    }
}
