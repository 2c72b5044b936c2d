/*
 * Builds procedural geometry in parallel vertex, normal and UV lists and groups triangle indices
 * by material. Each primitive finds or creates its material's submesh through Sub, appends
 * vertices after the current count and offsets its indices from that start. It returns the builder
 * so calls chain. Clip filters triangles into a new builder, while ToMesh, Spawn and SpawnSplit
 * turn the lists into meshes without changing them. A fixed seed reproduces the same noisy shape.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace CocoaBoss
{
    /// <summary>Builds a single dynamic Mesh with one submesh per material.</summary>
    internal class MeshBuilder
    {
        /// <summary>
        /// verts, normals and uvs grow together, so index i in each describes the same vertex.
        /// </summary>
        private readonly List<Vector3> verts = new List<Vector3>();
        private readonly List<Vector3> normals = new List<Vector3>();
        private readonly List<Vector2> uvs = new List<Vector2>();
        /// <summary>
        /// subTris[s] holds the triangle indices drawn with mats[s]; both lists always have the
        /// same length.
        /// </summary>
        private readonly List<List<int>> subTris = new List<List<int>>();
        private readonly List<Material> mats = new List<Material>();

        /// <summary>
        /// Materials are matched by reference, so every part using one material ends up in the same
        /// submesh.
        /// </summary>
        private int Sub(Material m)
        {
            int i = mats.IndexOf(m);
            if (i >= 0) return i;
            mats.Add(m); subTris.Add(new List<int>());
            return mats.Count - 1;
        }

        public bool IsEmpty => verts.Count == 0;

        /// <summary>
        /// UV sphere scaled per axis by radii, with lat+1 rings of lon+1 vertices; the defaults
        /// give 11×15 = 165 vertices and 10×14×2 = 280 triangles.
        /// </summary>
        public MeshBuilder Ellipsoid(Vector3 center, Vector3 radii, Quaternion rot, Material mat,
            int lat = 10, int lon = 14, float noise = 0f, int seed = 0)
        {
            int sub = Sub(mat);
            int v0 = verts.Count;
            var rnd = new System.Random(seed);
            var n = new float[(lat + 1) * (lon + 1)];
            // Each radius factor lies between 1 - noise and 1 + noise; noise 0 gives an exact
            // ellipsoid.
            for (int i = 0; i < n.Length; i++) n[i] = 1f + (float)(rnd.NextDouble() * 2 - 1) * noise;

            for (int a = 0; a <= lat; a++)
            {
                float t = a / (float)lat;
                float theta = t * Mathf.PI;
                for (int b = 0; b <= lon; b++)
                {
                    float p = b / (float)lon;
                    float phi = p * Mathf.PI * 2f;
                    Vector3 unit = new Vector3(Mathf.Sin(theta) * Mathf.Cos(phi), Mathf.Cos(theta), Mathf.Sin(theta) * Mathf.Sin(phi));
                    // Reuse noise sample at the seam so the two UV columns stay welded.
                    int nk = (a == 0 || a == lat) ? a * (lon + 1) : a * (lon + 1) + (b == lon ? 0 : b);
                    // At the poles every column reads one sample (index 0 for the top ring,
                    // lat*(lon+1) for the bottom), so the collapsed pole vertices stay at a single
                    // point.
                    Vector3 local = Vector3.Scale(unit, radii) * n[nk];
                    verts.Add(center + rot * local);
                    // Dividing by the radii gives the ellipsoid's surface gradient, keeping
                    // normals correct under non-uniform scale; the noise displacement is not
                    // reflected in them.
                    normals.Add(rot * new Vector3(unit.x / radii.x, unit.y / radii.y, unit.z / radii.z).normalized);
                    uvs.Add(new Vector2(p, t));
                }
            }
            for (int a = 0; a < lat; a++)
                for (int b = 0; b < lon; b++)
                {
                    // i0 is column b on ring a and i1 the same column on the next ring; the two
                    // triangles cover the quad between them.
                    int i0 = v0 + a * (lon + 1) + b, i1 = i0 + (lon + 1);
                    subTris[sub].AddRange(new[] { i0, i0 + 1, i1, i1, i0 + 1, i1 + 1 });
                }
            return this;
        }

        public MeshBuilder Sphere(Vector3 c, float r, Material m, int lat = 8, int lon = 12, float noise = 0f, int seed = 0)
            => Ellipsoid(c, Vector3.one * r, Quaternion.identity, m, lat, lon, noise, seed);

        /// <summary>
        /// Frustum side from radius r0 at the base to r1 at height along rot's up axis; sides+1
        /// columns let the seam column carry its own UV of 1.
        /// </summary>
        public MeshBuilder Cylinder(Vector3 baseCenter, Quaternion rot, float r0, float r1, float height,
            Material mat, int sides = 12, bool caps = true)
        {
            int sub = Sub(mat);
            int v0 = verts.Count;
            for (int i = 0; i <= sides; i++)
            {
                float ang = i * Mathf.PI * 2f / sides;
                Vector3 radial = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang));
                // The normal leans along the axis by the radius change: r0 = 1, r1 = 0.5, height =
                // 1 gives (radial + 0.5·up) normalized, while equal radii give a purely radial
                // normal.
                Vector3 nrm = (radial * height + Vector3.up * (r0 - r1)).normalized;
                verts.Add(baseCenter + rot * (radial * r0)); normals.Add(rot * nrm); uvs.Add(new Vector2(i / (float)sides, 0));
                verts.Add(baseCenter + rot * (radial * r1 + Vector3.up * height)); normals.Add(rot * nrm); uvs.Add(new Vector2(i / (float)sides, 1));
            }
            for (int i = 0; i < sides; i++)
            {
                int a = v0 + i * 2;
                subTris[sub].AddRange(new[] { a, a + 1, a + 2, a + 2, a + 1, a + 3 });
            }
            if (caps)
            {
                // The bottom cap is turned 180° about X so its normal faces away from the
                // cylinder.
                Disc(baseCenter, rot * Quaternion.Euler(180, 0, 0), r0, mat, sides);
                Disc(baseCenter + rot * (Vector3.up * height), rot, r1, mat, sides);
            }
            return this;
        }

        public MeshBuilder Disc(Vector3 center, Quaternion rot, float r, Material mat, int sides = 24)
        {
            int sub = Sub(mat);
            int v0 = verts.Count;
            verts.Add(center); normals.Add(rot * Vector3.up); uvs.Add(new Vector2(.5f, .5f));
            for (int i = 0; i <= sides; i++)
            {
                float ang = i * Mathf.PI * 2f / sides;
                Vector3 radial = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang));
                verts.Add(center + rot * (radial * r)); normals.Add(rot * Vector3.up);
                uvs.Add(new Vector2(radial.x * .5f + .5f, radial.z * .5f + .5f));
            }
            // The rim's last vertex repeats the first angle, so the final triangle closes the fan
            // without wrap-around indexing.
            for (int i = 0; i < sides; i++) subTris[sub].AddRange(new[] { v0, v0 + i + 2, v0 + i + 1 });
            return this;
        }

        public MeshBuilder Box(Vector3 center, Vector3 size, Quaternion rot, Material mat)
        {
            int sub = Sub(mat);
            Vector3 h = size * 0.5f;
            Vector3[] dirs = {Vector3.up, Vector3.down, Vector3.left, Vector3.right, Vector3.forward, Vector3.back};
            foreach (var d in dirs)
            {
                // The helper axis must not be parallel to the face direction, where the cross
                // product would be zero.
                Vector3 u = Mathf.Abs(d.y) > .5f ? Vector3.right : Vector3.up;
                Vector3 u2 = Vector3.Cross(d, u);
                int v0 = verts.Count;
                for (int i = 0; i < 4; i++)
                {
                    // Corners run (-1,-1), (1,-1), (1,1), (-1,1) in the face plane; each face has
                    // its own four vertices so its normal stays flat.
                    float a = (i == 1 || i == 2) ? 1 : -1, b2 = (i >= 2) ? 1 : -1;
                    Vector3 local = Vector3.Scale(d + u * a + u2 * b2, h);
                    verts.Add(center + rot * local); normals.Add(rot * d); uvs.Add(new Vector2(a * .5f + .5f, b2 * .5f + .5f));
                }
                subTris[sub].AddRange(new[] { v0, v0 + 1, v0 + 2, v0, v0 + 2, v0 + 3 });
            }
            return this;
        }

        /// <summary>Tapered tube with a sphere at each end so bends/forks read as continuous.</summary>
        public MeshBuilder Limb(Vector3 a, Vector3 b, float ra, float rb, Material mat, int sides = 10)
        {
            Vector3 dir = b - a;
            // Aligns the cylinder's local up with a-to-b; caps are skipped because the end spheres
            // cover the openings.
            Quaternion rot = Quaternion.FromToRotation(Vector3.up, dir.normalized);
            Cylinder(a, rot, ra, rb, dir.magnitude, mat, sides, false);
            Sphere(a, ra, mat, 6, sides);
            Sphere(b, rb, mat, 6, sides);
            return this;
        }

        /// <summary>Organic body of revolution. Profile radii perturb per-level+angle; the first ring stays unperturbed.</summary>
        public MeshBuilder Lathe(Vector3 center, Vector2[] profile, Material mat, int sides, float noise = 0f, int seed = 0)
        {
            int sub = Sub(mat);
            int v0 = verts.Count;
            var rnd = new System.Random(seed);
            var ang0 = new float[sides];
            // One offset per column, shared by every level, gives ridges along the height; it is
            // weighted 0.6 against the per-vertex 0.4.
            for (int i = 0; i < sides; i++) ang0[i] = (float)(rnd.NextDouble() * 2 - 1);
            for (int L = 0; L < profile.Length; L++)
            {
                float seamRnd = 0f;
                for (int i = 0; i <= sides; i++)
                {
                    int ki = i % sides;
                    float ang = ki * Mathf.PI * 2f / sides;
                    float ringRnd = (float)(rnd.NextDouble() * 2 - 1);
                    // The closing column reuses column 0's ring sample and, through ki, its column
                    // offset, so the seam vertices coincide; a sample is still drawn there.
                    if (i == 0) seamRnd = ringRnd; else if (i == sides) ringRnd = seamRnd;
                    float k = 1 + noise * (ang0[ki] * 0.6f + ringRnd * 0.4f) * (L == 0 ? 0 : 1);
                    float rad = profile[L].x * k;
                    Vector3 radial = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang));
                    verts.Add(center + radial * rad + Vector3.up * profile[L].y);
                    uvs.Add(new Vector2(i / (float)sides, L / (float)(profile.Length - 1)));
                    // The profile tangent comes from the neighbouring points (one-sided at the
                    // ends); turning it 90° and forcing non-negative x makes the normal point
                    // outward.
                    Vector2 d = (profile[Mathf.Min(profile.Length - 1, L + 1)] - profile[Mathf.Max(0, L - 1)]).normalized;
                    Vector2 nPro = new Vector2(-d.y, d.x); if (nPro.x < 0) nPro = -nPro;
                    normals.Add((radial * nPro.x + Vector3.up * nPro.y).normalized);
                }
            }
            for (int L = 0; L < profile.Length - 1; L++)
                for (int i = 0; i < sides; i++)
                {
                    // Each level holds sides+1 vertices, so b is the same column one level further
                    // along the profile.
                    int a = v0 + L * (sides + 1) + i, b = a + sides + 1;
                    subTris[sub].AddRange(new[] { a, a + 1, b, b, a + 1, b + 1 });
                }
            return this;
        }

        /// <summary>Triangulated disc through an arbitrary 3D boundary ring.</summary>
        public MeshBuilder Fan(IList<Vector3> ring, Vector3 normal, Material mat)
        {
            int sub = Sub(mat);
            int v0 = verts.Count;
            // Max(1, ...) keeps an empty ring from dividing by zero; then only the centroid vertex
            // is added and no triangles.
            Vector3 c = Vector3.zero; foreach (var p in ring) c += p; c /= Mathf.Max(1, ring.Count);
            verts.Add(c); normals.Add(normal); uvs.Add(new Vector2(c.x, c.z) * .05f);
            foreach (var p in ring) { verts.Add(p); normals.Add(normal); uvs.Add(new Vector2(p.x, p.z) * .05f); }
            for (int i = 0; i < ring.Count; i++)
            {
                int a = v0 + 1 + i, b = v0 + 1 + (i + 1) % ring.Count;
                // Winding is picked per triangle so each faces the given normal whichever way the
                // ring is ordered.
                bool flip = Vector3.Dot(Vector3.Cross(verts[a] - c, verts[b] - c), normal) < 0;
                if (!flip) subTris[sub].AddRange(new[] { v0, a, b }); else subTris[sub].AddRange(new[] { v0, b, a });
            }
            return this;
        }

        /// <summary>Quad strip between two point rows, with a flat normal per quad.</summary>
        public MeshBuilder Strip(IList<Vector3> a, IList<Vector3> b, Material mat, bool doubleSided = false)
        {
            int sub = Sub(mat);
            // Quads pair a[i], a[i+1] with b[i+1], b[i], so b needs at least as many points as a.
            for (int i = 0; i < a.Count - 1; i++)
            {
                Vector3 p0 = a[i], p1 = a[i + 1], q1 = b[i + 1], q0 = b[i];
                Vector3 nrm = Vector3.Cross(p1 - p0, q0 - p0).normalized;
                for (int s = 0; s < (doubleSided ? 2 : 1); s++)
                {
                    Vector3 n = s == 0 ? nrm : -nrm;
                    int v0 = verts.Count;
                    verts.Add(p0); verts.Add(p1); verts.Add(q1); verts.Add(q0);
                    for (int k = 0; k < 4; k++) normals.Add(n);
                    uvs.Add(new Vector2(0, 0)); uvs.Add(new Vector2(1, 0)); uvs.Add(new Vector2(1, 1)); uvs.Add(new Vector2(0, 1));
                    // The back copy has reversed winding and the negated normal so the quad shows
                    // from both sides.
                    if (s == 0) subTris[sub].AddRange(new[] { v0, v0 + 1, v0 + 2, v0, v0 + 2, v0 + 3 });
                    else subTris[sub].AddRange(new[] { v0, v0 + 2, v0 + 1, v0, v0 + 3, v0 + 2 });
                }
            }
            return this;
        }

        /// <summary>Returns a filtered copy keeping only triangles whose centroid satisfies keep().</summary>
        public MeshBuilder Clip(System.Func<Vector3, bool> keep)
        {
            var o = new MeshBuilder();
            for (int s = 0; s < mats.Count; s++)
            {
                // Every material is registered even if none of its triangles survive, keeping
                // submesh indices as in the source.
                int sub = o.Sub(mats[s]);
                // Remap is per submesh: each kept source vertex is copied once and later triangles
                // point at that copy.
                var remap = new Dictionary<int, int>();
                var tri = subTris[s];
                for (int i = 0; i + 2 < tri.Count; i += 3)
                {
                    var c = (verts[tri[i]] + verts[tri[i + 1]] + verts[tri[i + 2]]) / 3;
                    if (!keep(c)) continue;
                    for (int k = 0; k < 3; k++)
                    {
                        int src = tri[i + k];
                        if (!remap.TryGetValue(src, out int d)) { d = o.verts.Count; remap[src] = d; o.verts.Add(verts[src]); o.normals.Add(normals[src]); o.uvs.Add(uvs[src]); }
                        o.subTris[sub].Add(d);
                    }
                }
            }
            return o;
        }

        public Mesh ToMesh(string name)
        {
            var mesh = new Mesh { name = name };
            // 16-bit indices reach only 65535, so larger meshes switch to 32-bit indices.
            if (verts.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(verts);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.subMeshCount = subTris.Count;
            for (int s = 0; s < subTris.Count; s++) mesh.SetTriangles(subTris[s], s);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>One GameObject + Mesh per material.</summary>
        public List<MeshRenderer> SpawnSplit(string name, Transform parent)
        {
            var outs = new List<MeshRenderer>();
            for (int s = 0; s < mats.Count; s++)
            {
                // Submeshes left empty, for example by Clip, produce no object.
                if (subTris[s].Count == 0) continue;
                var remap = new Dictionary<int, int>();
                var pv = new List<Vector3>(); var pn = new List<Vector3>(); var pu = new List<Vector2>();
                var pt = new List<int>();
                foreach (int src in subTris[s])
                {
                    // Only vertices this material uses are copied, renumbered in first-use order.
                    if (!remap.TryGetValue(src, out int d)) { d = pv.Count; remap[src] = d; pv.Add(verts[src]); pn.Add(normals[src]); pu.Add(uvs[src]); }
                    pt.Add(d);
                }
                var mesh = new Mesh { name = $"{name}_{s}" };
                if (pv.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
                mesh.SetVertices(pv); mesh.SetNormals(pn); mesh.SetUVs(0, pu); mesh.SetTriangles(pt, 0);
                mesh.RecalculateBounds();
                var go = new GameObject(name + "_" + mats[s].name);
                go.transform.SetParent(parent, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var r = go.AddComponent<MeshRenderer>(); r.sharedMaterial = mats[s];
                outs.Add(r);
            }
            return outs;
        }

        public GameObject Spawn(string name, Transform parent = null, bool collider = false, int layer = -1)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            if (layer >= 0) go.layer = layer;
            var mesh = ToMesh(name);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            // Recording the instance id lets OwnedMesh destroy this mesh with the object unless
            // Release has cleared ownership first.
            var own = go.AddComponent<OwnedMesh>(); own.mesh = mesh; own.ownerId = go.GetInstanceID();
            go.AddComponent<MeshRenderer>().sharedMaterials = mats.ToArray();
            if (collider) go.AddComponent<MeshCollider>().sharedMesh = mesh;
            return go;
        }
    }
}
