// Stand-in for the game engine's colliders and physics queries (not the real one): box, sphere, capsule
// and mesh colliders placed by their Transform, and ray casts tested for real against the live ones.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public partial struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider ? collider.transform : null;
    }

    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        // Entry distance along a ray with a unit direction, and the outward normal there. A ray that
        // starts inside the shape does not hit it.
        internal virtual bool Cast(Ray ray, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.zero;
            return false;
        }

        // The ray in the collider's local space; distances along the local direction equal world ones.
        internal void ToLocal(Ray ray, out Vector3 origin, out Vector3 direction)
        {
            origin = transform.InverseTransformPoint(ray.origin);
            direction = transform.InverseTransformPoint(ray.origin + ray.direction) - origin;
        }

        // A local-space normal in world space (the inverse transpose of the local-to-world map).
        internal Vector3 NormalToWorld(Vector3 n)
        {
            Transform t = transform;
            Vector3 o = t.InverseTransformPoint(Vector3.zero);
            Vector3 ex = t.InverseTransformPoint(Vector3.right) - o, ey = t.InverseTransformPoint(Vector3.up) - o, ez = t.InverseTransformPoint(Vector3.forward) - o;
            return new Vector3(Vector3.Dot(ex, n), Vector3.Dot(ey, n), Vector3.Dot(ez, n)).normalized;
        }

        internal Vector3 AbsScale
        {
            get { Vector3 s = transform.lossyScale; return new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)); }
        }

        // Nearest entry of a ray into a sphere, or false if it misses or starts inside.
        internal static bool CastSphere(Ray ray, Vector3 c, float r, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.zero;
            Vector3 oc = ray.origin - c;
            float b = Vector3.Dot(oc, ray.direction), k = oc.sqrMagnitude - r * r;
            if (r <= 0f || k < 0f) return false;
            float disc = b * b - k;
            if (disc < 0f) return false;
            distance = -b - Mathf.Sqrt(disc);
            if (distance < 0f) return false;
            normal = (ray.GetPoint(distance) - c) / r;
            return true;
        }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool Cast(Ray ray, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.zero;
            ToLocal(ray, out Vector3 o, out Vector3 d);
            o -= center;
            Vector3 h = size * 0.5f;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                float he = Math.Abs(h[i]);
                if (Math.Abs(d[i]) < 1e-12f)
                {
                    if (Math.Abs(o[i]) > he) return false;
                    continue;
                }
                float t1 = (-he - o[i]) / d[i], t2 = (he - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near) { near = t1; axis = i; }
                if (t2 < far) far = t2;
                if (near > far) return false;
            }
            if (axis < 0 || near < 0f) return false;
            Vector3 n = Vector3.zero;
            n[axis] = d[axis] > 0f ? -1f : 1f;
            distance = near;
            normal = NormalToWorld(n);
            return true;
        }
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override bool Cast(Ray ray, out float distance, out Vector3 normal)
        {
            Vector3 s = AbsScale;
            return CastSphere(ray, transform.TransformPoint(center), radius * Mathf.Max(s.x, Mathf.Max(s.y, s.z)), out distance, out normal);
        }
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal override bool Cast(Ray ray, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.zero;
            int dir = Mathf.Clamp(direction, 0, 2);
            Vector3 s = AbsScale, local = Vector3.zero;
            local[dir] = 1f;
            float r = radius * Mathf.Max(s[(dir + 1) % 3], s[(dir + 2) % 3]);
            float len = Mathf.Max(height * s[dir] - 2f * r, 0f);
            Vector3 axis = (transform.rotation * local).normalized;
            Vector3 p0 = transform.TransformPoint(center) - axis * (len * 0.5f);
            if (r <= 0f) return false;

            Vector3 oc = ray.origin - p0;
            float along = Mathf.Clamp(Vector3.Dot(oc, axis), 0f, len);
            if ((oc - axis * along).sqrMagnitude < r * r) return false;

            bool found = false;
            Vector3 dPerp = ray.direction - axis * Vector3.Dot(ray.direction, axis), oPerp = oc - axis * Vector3.Dot(oc, axis);
            float a = dPerp.sqrMagnitude;
            if (a > 1e-12f)
            {
                float b = Vector3.Dot(oPerp, dPerp), k = oPerp.sqrMagnitude - r * r, disc = b * b - a * k;
                if (disc >= 0f)
                {
                    float t = (-b - Mathf.Sqrt(disc)) / a, y = Vector3.Dot(oc + ray.direction * t, axis);
                    if (t >= 0f && y >= 0f && y <= len)
                    {
                        found = true; distance = t;
                        normal = (oc + ray.direction * t - axis * y) / r;
                    }
                }
            }
            foreach (Vector3 c in new[] { p0, p0 + axis * len })
                if (CastSphere(ray, c, r, out float ts, out Vector3 ns) && (!found || ts < distance))
                {
                    found = true; distance = ts; normal = ns;
                }
            return found;
        }
    }

    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// This flag is stored but never read, so the cast below always tests the mesh's own
        /// triangles. The engine instead casts a convex MeshCollider against the convex hull it
        /// builds from the mesh, so a concave mesh marked convex is hit differently here.
        /// </summary>
        public bool convex { get; set; }

        // Nearest front-facing triangle (the engine's queries do not hit back faces); a closed convex
        // mesh thus gives its hull's answer, and a ray from inside it hits nothing.
        internal override bool Cast(Ray ray, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.zero;
            if (!sharedMesh) return false;
            Vector3[] v = sharedMesh.vertices;
            int[] tri = sharedMesh.triangles;
            if (v == null || tri == null) return false;
            ToLocal(ray, out Vector3 o, out Vector3 d);
            bool found = false;
            Vector3 best = Vector3.zero;
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                Vector3 a = v[tri[i]], e1 = v[tri[i + 1]] - a, e2 = v[tri[i + 2]] - a;
                Vector3 n = Vector3.Cross(e1, e2);
                if (Vector3.Dot(n, d) >= 0f) continue;
                Vector3 p = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, p);
                if (Math.Abs(det) < 1e-20f) continue;
                float inv = 1f / det;
                Vector3 s = o - a;
                float u = Vector3.Dot(s, p) * inv;
                if (u < 0f || u > 1f) continue;
                Vector3 q = Vector3.Cross(s, e1);
                float w = Vector3.Dot(d, q) * inv;
                if (w < 0f || u + w > 1f) continue;
                float t = Vector3.Dot(e2, q) * inv;
                if (t < 0f || (found && t >= distance)) continue;
                found = true; distance = t; best = n;
            }
            if (found) normal = NormalToWorld(best);
            return found;
        }
    }

    public static partial class Physics
    {
        internal const int DefaultRaycastLayers = ~(1 << 2);
        internal static bool queriesHitTriggers = true;

        // The live colliders a query sees: on active scene objects, enabled, in the layer mask, and
        // triggers only when asked for.
        internal static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction triggers)
        {
            bool withTriggers = triggers == QueryTriggerInteraction.Collide || (triggers == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            return EngineLoop.SceneObjects()
                .Where(g => g.activeInHierarchy && (layerMask & (1 << (g.layer & 31))) != 0)
                .SelectMany(g => g.components.OfType<Collider>())
                .Where(c => c && c.enabled && (withTriggers || !c.isTrigger));
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            var ray = new Ray(origin, direction);
            if (ray.direction.sqrMagnitude < 0.5f) return false;
            bool found = false;
            foreach (Collider c in Colliders(layerMask, queryTriggerInteraction).ToList())
                if (c.Cast(ray, out float d, out Vector3 n) && d <= maxDistance && (!found || d < hitInfo.distance))
                {
                    found = true;
                    hitInfo = new RaycastHit { point = ray.GetPoint(d), normal = n, distance = d, collider = c };
                }
            return found;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out _, (end - start).magnitude, layerMask, queryTriggerInteraction);

        // Colliders read their Transform when queried, so there is never anything pending to sync.
        public static void SyncTransforms() { }
    }
}
