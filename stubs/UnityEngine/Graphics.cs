// Stand-in for the game engine's rendering data (not the real engine): materials, shaders, meshes,
// textures, sprites, fonts, renderers, lights, cameras, text meshes and render settings store what
// they are given and give it back; bounds and normals are computed from the stored data. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    // Every property name exists on every material: unset colours read white, floats and ints 0,
    // textures null, vectors zero.
    public partial class Material : Object
    {
        [NonSerialized] private Dictionary<string, object> props = new Dictionary<string, object>();
        [NonSerialized] private HashSet<string> keywords = new HashSet<string>();
        public Shader shader;
        public int renderQueue = 2000;

        private Material() { }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            props = new Dictionary<string, object>(source.props);
            keywords = new HashSet<string>(source.keywords);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        /// <summary>
        /// Any non-null property name counts as present in this stub, whatever the shader; Unity
        /// returns true only for properties that the material's shader declares.
        /// </summary>
        public bool HasProperty(string property) => property != null;
        public void SetColor(string property, Color value) => props[property] = value;
        public Color GetColor(string property) => props.TryGetValue(property, out object v) && v is Color c ? c : Color.white;
        public void SetFloat(string property, float value) => props[property] = value;
        public float GetFloat(string property) => props.TryGetValue(property, out object v) && v is float f ? f : 0f;
        public void SetTexture(string property, Texture value) => props[property] = value;
        public Texture GetTexture(string property) => props.TryGetValue(property, out object v) ? v as Texture : null;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    // Shader.Find gives one shader per name, made on first request.
    public partial class Shader : Object
    {
        private static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();

        private Shader() { }

        public static Shader Find(string name)
        {
            if (name == null) return null;
            // Any non-null name yields a shader here, made and cached on its first request;
            // Unity's Shader.Find returns null for a name that matches no shader available at run
            // time.
            if (byName.TryGetValue(name, out Shader s) && s) return s;
            s = new Shader { name = name };
            byName[name] = s;
            EngineLoop.Assets.Add(s);
            return s;
        }
    }

    public partial class Mesh : Object
    {
        private Vector3[] verts = new Vector3[0];
        private Vector3[] norms = new Vector3[0];
        private Vector2[] uv0 = new Vector2[0];
        private List<int[]> subMeshes = new List<int[]> { new int[0] };
        public IndexFormat indexFormat = IndexFormat.UInt16;
        public Bounds bounds;

        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = value == null ? new Vector3[0] : (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = value == null ? new Vector3[0] : (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uv0.Clone(); set => uv0 = value == null ? new Vector2[0] : (Vector2[])value.Clone(); }
        public int[] triangles
        {
            get => subMeshes.SelectMany(s => s).ToArray();
            // Assigning triangles here leaves bounds as they were until RecalculateBounds is
            // called, and the indices are not checked against the vertex count; Unity recalculates
            // the bounding volume on this assignment and rejects indices that reference vertices
            // out of range.
            set { subMeshes = new List<int[]> { value == null ? new int[0] : (int[])value.Clone() }; }
        }
        public int subMeshCount
        {
            get => subMeshes.Count;
            set
            {
                while (subMeshes.Count > Math.Max(1, value)) subMeshes.RemoveAt(subMeshes.Count - 1);
                while (subMeshes.Count < value) subMeshes.Add(new int[0]);
            }
        }

        public void SetVertices(List<Vector3> inVertices) => verts = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => norms = inNormals.ToArray();
        /// <summary>
        /// Only UV channel 0 is kept and UVs given for any other channel are dropped; Unity stores
        /// each of its UV channels.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv0 = uvs.ToArray(); }
        public void SetTriangles(int[] tris, int submesh)
        {
            // Here a submesh index at or past the current count grows the submesh list to fit it,
            // and the indices are not checked against the vertex count; Unity logs an error and
            // leaves the mesh unchanged when the submesh index is out of range.
            if (submesh >= subMeshes.Count) subMeshCount = submesh + 1;
            subMeshes[submesh] = (int[])tris.Clone();
        }
        public void SetTriangles(List<int> tris, int submesh) => SetTriangles(tris.ToArray(), submesh);

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (Vector3 v in verts) b.Encapsulate(v);
            bounds = b;
        }

        // Each vertex gets the normalised sum of the (area-weighted) normals of the triangles using it.
        public void RecalculateNormals()
        {
            var sum = new Vector3[verts.Length];
            foreach (int[] tris in subMeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    Vector3 n = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
                    sum[a] += n; sum[b] += n; sum[c] += n;
                }
            for (int i = 0; i < sum.Length; i++) sum[i] = sum[i].normalized;
            norms = sum;
        }
    }

    public partial class Texture : Object
    {
        internal int w, h;
        private TextureWrapMode wrapU;
        public TextureWrapMode wrapModeV;
        public FilterMode filterMode = FilterMode.Bilinear;
        public int anisoLevel = 1;
        public int width => w;
        public int height => h;
        public TextureWrapMode wrapMode { get => wrapU; set { wrapU = value; wrapModeV = value; } }
    }

    public partial class Texture2D : Texture
    {
        private Color[] pixels = new Color[0];
        public TextureFormat format;

        private Texture2D() { }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            // The mipChain argument is ignored and no mip levels are kept in this stub; Unity
            // allocates a mipmap chain when it is true.
            Reinitialize(width, height);
        }

        internal void Reinitialize(int width, int height)
        {
            w = Math.Max(0, width); h = Math.Max(0, height);
            pixels = new Color[w * h];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < w && y < h) pixels[y * w + x] = color;
        }
        public void SetPixels(Color[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        public void SetPixels32(Color32[] colors)
        {
            for (int i = 0; i < Math.Min(colors.Length, pixels.Length); i++) pixels[i] = colors[i];
        }
        public Color32[] GetPixels32() => pixels.Select(c => (Color32)c).ToArray();
        // Uploading to a graphics device: there is none, the pixels stay as stored.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public static partial class ImageConversion
    {
        // Reads a PNG's size from its IHDR chunk and resizes the texture to it (the pixels stay blank).
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            byte[] sig = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (tex == null || data == null || data.Length < 24 || !sig.SequenceEqual(data.Take(8))
                || data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R')
            {
                Debug.LogWarning("LoadImage: the data is not a PNG image.");
                return false;
            }
            tex.Reinitialize(BigEndian(data, 16), BigEndian(data, 20));
            return true;
        }
        private static int BigEndian(byte[] d, int at) => (d[at] << 24) | (d[at + 1] << 16) | (d[at + 2] << 8) | d[at + 3];
    }

    public partial class Sprite : Object
    {
        private Sprite() { }
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) => new Sprite
        {
            texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
            pixelsPerUnit = pixelsPerUnit, name = texture ? texture.name : ""
        };

        // Local bounds in world units, centred so that the pivot sits at the origin.
        public Bounds bounds
        {
            get
            {
                Vector3 size = new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f);
                Vector3 pivotUnits = new Vector3(pivot.x / pixelsPerUnit, pivot.y / pixelsPerUnit, 0f);
                return new Bounds(size * 0.5f - pivotUnits, size);
            }
        }
    }

    public partial class Font : Object
    {
        [NonSerialized] private Material mat;
        public Material material
        {
            get => mat ? mat : (mat = new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material" });
            set => mat = value;
        }
    }

    public partial class Renderer : Component
    {
        private Material[] mats = new Material[0];
        [NonSerialized] private bool instanced;
        [NonSerialized] internal bool companion;
        public bool enabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public int sortingOrder;

        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set
            {
                if (mats.Length == 0) mats = new Material[1];
                else mats = (Material[])mats.Clone();
                mats[0] = value;
                instanced = false;
            }
        }
        public Material[] sharedMaterials
        {
            get => (Material[])mats.Clone();
            set { mats = value == null ? new Material[0] : (Material[])value.Clone(); instanced = false; }
        }
        // Reading material(s) gives this renderer its own copies of its materials, once.
        public Material material { get => Own().FirstOrDefault(); set => sharedMaterial = value; }
        public Material[] materials { get => (Material[])Own().Clone(); set => sharedMaterials = value; }
        private Material[] Own()
        {
            if (instanced) return mats;
            mats = mats.Select(m => m ? new Material(m) { name = m.name + " (Instance)" } : m).ToArray();
            instanced = true;
            return mats;
        }

        // World bounds: the renderer's local extent carried through its transform.
        public Bounds bounds => WorldBounds();
        internal virtual Bounds WorldBounds()
        {
            Bounds? local = LocalBounds();
            if (local == null) return new Bounds(transform.position, Vector3.zero);
            Vector3 min = local.Value.min, max = local.Value.max;
            var world = new Bounds(transform.TransformPoint(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
                world.Encapsulate(transform.TransformPoint(new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z)));
            return world;
        }
        internal virtual Bounds? LocalBounds() => null;

        // Components that need a renderer get one when added (see AddCompanion); when Instantiate
        // copies such a pair, the copied renderer takes the place of the one made for the copy.
        internal override void Attach(GameObject go)
        {
            base.Attach(go);
            foreach (Component c in go.components.ToArray())
                if (c != this && c is Renderer r && r.companion && r.GetType() == GetType()) { go.components.Remove(r); r.destroyed = true; }
        }
        internal static void AddCompanion<T>(GameObject go) where T : Renderer, new()
        {
            if (go.components.OfType<T>().Any()) return;
            var r = new T { companion = true };
            go.components.Add(r);
            r.Attach(go);
        }
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public partial class MeshRenderer : Renderer
    {
        internal override Bounds? LocalBounds()
        {
            Mesh m = GetComponent<MeshFilter>()?.sharedMesh;
            return m ? m.bounds : (Bounds?)null;
        }
    }

    public partial class SpriteRenderer : Renderer
    {
        private static Material defaultMaterial;
        public Sprite sprite;
        public Color color = Color.white;

        // A new sprite renderer carries the default sprite material.
        public SpriteRenderer()
        {
            if (!defaultMaterial) defaultMaterial = new Material(Shader.Find("Sprites/Default")) { name = "Sprites-Default" };
            sharedMaterial = defaultMaterial;
        }
        internal override Bounds? LocalBounds() => sprite ? sprite.bounds : (Bounds?)null;
    }

    public partial class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[0];
        public bool useWorldSpace = true;
        public bool loop;
        public float startWidth = 1f, endWidth = 1f, widthMultiplier = 1f;
        public Color startColor = Color.white, endColor = Color.white;
        public int numCapVertices, numCornerVertices;
        public LineTextureMode textureMode;

        public int positionCount
        {
            get => points.Length;
            set { var p = new Vector3[Math.Max(0, value)]; Array.Copy(points, p, Math.Min(points.Length, p.Length)); points = p; }
        }
        public void SetPosition(int index, Vector3 position)
        {
            if (index >= 0 && index < points.Length) points[index] = position;
            else Debug.LogError($"LineRenderer.SetPosition index {index} is out of bounds (positionCount {points.Length}).");
        }
        public void SetPositions(Vector3[] positions) => Array.Copy(positions, points, Math.Min(positions.Length, points.Length));

        private Bounds PointBounds()
        {
            var b = new Bounds(points[0], Vector3.zero);
            foreach (Vector3 p in points) b.Encapsulate(p);
            return b;
        }
        internal override Bounds? LocalBounds() => points.Length == 0 ? (Bounds?)null : PointBounds();
        internal override Bounds WorldBounds() => useWorldSpace && points.Length > 0 ? PointBounds() : base.WorldBounds();
    }

    public partial class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
        public float spotAngle = 30f;
        public LightShadows shadows = LightShadows.None;
    }

    public partial class Camera : Behaviour
    {
        public float farClipPlane = 1000f;

        // The first enabled, active camera tagged MainCamera, else the first enabled, active camera.
        public static Camera main
        {
            get
            {
                Camera[] all = FindObjectsOfType<Camera>();
                // Unity returns null when no enabled camera is tagged MainCamera; this stub falls
                // back to the first camera that FindObjectsOfType gives, so it yields null only
                // when there is no camera at all.
                return all.FirstOrDefault(c => c.gameObject.tag == "MainCamera") ?? all.FirstOrDefault();
            }
        }
    }

    public partial class TextMesh : Component
    {
        public string text = "";
        public Color color = Color.white;
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public float characterSize = 1f;
        public TextAnchor anchor = TextAnchor.UpperLeft;
        public TextAlignment alignment = TextAlignment.Left;
        public bool richText = true;

        // A text mesh shows through a mesh renderer, added with it.
        internal override void Attach(GameObject go)
        {
            base.Attach(go);
            Renderer.AddCompanion<MeshRenderer>(go);
        }
    }

    public static partial class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        // The flat ambient colour and the sky colour are one setting.
        public static Color ambientLight { get => ambientSkyColor; set => ambientSkyColor = value; }
        public static Color ambientSkyColor { get; set; } = new Color(0.212f, 0.227f, 0.259f);
        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f);
        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f);
        public static float ambientIntensity { get; set; } = 1f;
        public static SphericalHarmonicsL2 ambientProbe { get; set; }
        public static float reflectionIntensity { get; set; } = 1f;
        public static Material skybox { get; set; }
        public static DefaultReflectionMode defaultReflectionMode { get; set; } = DefaultReflectionMode.Skybox;
        public static Texture customReflection { get; set; }
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color fogColor { get; set; } = Color.gray;
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
    }

    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FogMode { Linear = 1, Exponential, ExponentialSquared }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextAlignment { Left, Center, Right }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }
}

namespace UnityEngine.Rendering
{
    // Nine coefficients for each of red, green and blue. Copies are independent: a write copies the
    // shared array first.
    public partial struct SphericalHarmonicsL2
    {
        private float[] c;

        public float this[int rgb, int coefficient]
        {
            get => c == null ? 0f : c[rgb * 9 + coefficient];
            set
            {
                float[] n = c == null ? new float[27] : (float[])c.Clone();
                n[rgb * 9 + coefficient] = value;
                c = n;
            }
        }

        private static SphericalHarmonicsL2 Map(SphericalHarmonicsL2 a, SphericalHarmonicsL2 b, Func<float, float, float> f)
        {
            var r = new SphericalHarmonicsL2 { c = new float[27] };
            for (int i = 0; i < 27; i++) r.c[i] = f(a.c == null ? 0f : a.c[i], b.c == null ? 0f : b.c[i]);
            return r;
        }
        public static SphericalHarmonicsL2 operator *(SphericalHarmonicsL2 a, float k) => Map(a, a, (x, _) => x * k);
        public static SphericalHarmonicsL2 operator *(float k, SphericalHarmonicsL2 a) => a * k;
        public static SphericalHarmonicsL2 operator +(SphericalHarmonicsL2 a, SphericalHarmonicsL2 b) => Map(a, b, (x, y) => x + y);
    }

    public enum AmbientMode { Skybox, Trilight, Flat = 3, Custom }
    public enum DefaultReflectionMode { Skybox, Custom }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
}
