/*
 * Assembles the boss model under a new root object. A "Pose" child stands for the Root part, and
 * one child transform is created for every other pivot, nested by parent. The baked fur meshes are
 * then loaded from a resource embedded in the assembly and attached to their parts. Procedural
 * ellipsoid shapes are merged per part into extra meshes. The Result gathers the part transforms
 * and every renderer for the body factory.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace CocoaBoss
{
    internal static class CocoaModelBuilder
    {
        public class Result
        {
            public GameObject root;
            public readonly Dictionary<CocoaModelData.P, Transform> parts = new Dictionary<CocoaModelData.P, Transform>();
            public readonly List<MeshRenderer> renderers = new List<MeshRenderer>();
        }

        public static Result Build(string name)
        {
            var r = new Result { root = new GameObject(name) };
            var pose = new GameObject("Pose").transform;
            pose.SetParent(r.root.transform, false);
            r.parts[CocoaModelData.P.Root] = pose;

            var mats = new Dictionary<CocoaModelData.M, Material>();
            // Builds one material per material key. Glint alone is given white as the extra colour
            // argument; every other key gets null.
            foreach (var kv in CocoaModelData.Materials)
                mats[kv.Key] = Assets.Mat("Cocoa" + kv.Key, kv.Value.color, kv.Value.smooth, kv.Key == CocoaModelData.M.Glint ? Color.white : (Color?)null, 1.5f);

            // Each parent must be enumerated before its children, because the parent's transform
            // is looked up in r.parts.
            foreach (var kv in CocoaModelData.Pivots)
            {
                if (kv.Key == CocoaModelData.P.Root) continue;
                var t = new GameObject(kv.Key.ToString()).transform;
                t.SetParent(r.parts[kv.Value.parent], false);
                // Pivots hold positions relative to the model, so the local offset is the pivot
                // minus its parent's. For example, (0, 5, 0) under a parent at (0, 3, 0) gives (0,
                // 2, 0).
                t.localPosition = kv.Value.pos - CocoaModelData.Pivots[kv.Value.parent].pos;
                r.parts[kv.Key] = t;
            }

            LoadBakedFur(r, mats);

            var procGroups = new Dictionary<CocoaModelData.P, MeshBuilder>();
            // All shapes for a part go into one builder, with centres made part-local by
            // subtracting that part's pivot.
            foreach (var s in CocoaModelData.Shapes)
            {
                if (!procGroups.TryGetValue(s.part, out var b)) procGroups[s.part] = b = new MeshBuilder();
                b.Ellipsoid(s.center - CocoaModelData.Pivots[s.part].pos, s.radii, Quaternion.Euler(s.euler), mats[s.mat], s.lat, s.lon, s.noise, s.seed);
            }
            foreach (var kv in procGroups)
                r.renderers.AddRange(kv.Value.SpawnSplit("detail" + kv.Key, r.parts[kv.Key]));
            foreach (var rr in r.renderers) { rr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On; rr.receiveShadows = true; }
            return r;
        }

        /// <summary>
        /// The embedded data is read as follows. It opens with the "COCO" tag and an int that is
        /// skipped, followed by the part count. Each part has a name, a vertex count, its
        /// positions, then its normals, then a group count. Each group has a material name, an
        /// index count and the indices. A missing resource or a bad tag logs an error and returns,
        /// leaving only the procedural shapes. An unknown part or material name makes Enum.Parse
        /// throw.
        /// </summary>
        private static void LoadBakedFur(Result r, Dictionary<CocoaModelData.M, Material> mats)
        {
            var asm = Assembly.GetExecutingAssembly();
            var names = asm.GetManifestResourceNames();
            var resName = Array.Find(names, n => n.EndsWith("cocoa_mesh.bin", StringComparison.OrdinalIgnoreCase));
            if (resName == null) { Log.Error("cocoa_mesh.bin missing from the DLL; Cocoa will only have eyes and a nose."); return; }
            using (var br = new BinaryReader(asm.GetManifestResourceStream(resName)))
            {
                if (new string(br.ReadChars(4)) != "COCO") { Log.Error("cocoa_mesh.bin has a bad header."); return; }
                br.ReadInt32();
                int partCount = br.ReadInt32();
                for (int pi = 0; pi < partCount; pi++)
                {
                    string part = ReadString(br);
                    int nv = br.ReadInt32();
                    Vector3[] pos = new Vector3[nv], nor = new Vector3[nv];
                    for (int i = 0; i < nv; i++) pos[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                    for (int i = 0; i < nv; i++) nor[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                    var p = (CocoaModelData.P)Enum.Parse(typeof(CocoaModelData.P), part);
                    int ng = br.ReadInt32();
                    for (int g = 0; g < ng; g++)
                    {
                        var mat = (CocoaModelData.M)Enum.Parse(typeof(CocoaModelData.M), ReadString(br));
                        int nt = br.ReadInt32();
                        var indices = new int[nt];
                        for (int ti = 0; ti < nt; ti++) indices[ti] = br.ReadInt32();
                        // Each group gets its own compact vertex list, with a source vertex
                        // appended the first time it is seen. For example, indices 7, 3, 7 give
                        // vertices [pos7, pos3] and triangles [0, 1, 0].
                        var map = new Dictionary<int, int>();
                        var verts = new List<Vector3>(); var norms = new List<Vector3>();
                        var tri2 = new int[nt];
                        for (int ti = 0; ti < nt; ti++)
                        {
                            int src = indices[ti];
                            if (!map.TryGetValue(src, out var idx)) { idx = verts.Count; map[src] = idx; verts.Add(pos[src]); norms.Add(nor[src]); }
                            tri2[ti] = idx;
                        }
                        var mesh = new Mesh
                        {
                            name = string.Format("Cocoa_{0}_{1}", part, mat),
                        };
                        // The default 16-bit index format cannot address more than 65535 vertices,
                        // so larger groups switch to 32-bit indices.
                        if (verts.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                        mesh.SetVertices(verts); mesh.SetNormals(norms); mesh.SetTriangles(tri2, 0);
                        mesh.RecalculateBounds();
                        var go = new GameObject(string.Format("fur{0}_{1}", part, mat));
                        go.transform.SetParent(r.parts[p], false);
                        go.AddComponent<MeshFilter>().sharedMesh = mesh;
                        var mr = go.AddComponent<MeshRenderer>();
                        mr.sharedMaterial = mats[mat];
                        r.renderers.Add(mr);
                    }
                }
            }
        }

        /// <summary>
        /// Reads an int32 length, then that many characters, decoded with the reader's encoding.
        /// </summary>
        private static string ReadString(BinaryReader br) { int n = br.ReadInt32(); return new string(br.ReadChars(n)); }
    }
}
