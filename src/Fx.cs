/*
 * Builds and caches the visuals of the fight: materials keyed by colour and settings, small
 * generated textures, mesh-baked props, lights, world text and short-lived floor effects that
 * destroy themselves after a set number of seconds. Colours become RGBA hex strings so that equal
 * colours share one cache entry, and each local cache lookup also checks that the stored object is
 * still alive, rebuilding it if Unity has destroyed it. Prop helpers build their mesh at the
 * origin and then hand it to Place, so positions and rotations are local to the parent when one is
 * given. Retint recolours a character model, and ServerHitMarker forwards hits to the network
 * event.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
#pragma warning disable CS0618
namespace CocoaBoss
{
    public static class Fx
    {
        /// <summary>
        /// Filled by the Font getter on first success and reused after that.
        /// </summary>
        static Font font;
        /// <summary>
        /// Keyed only by the colour's hex string, so two calls with the same colour share one glow
        /// material.
        /// </summary>
        static readonly Dictionary<string, Material> glowCache = new Dictionary<string, Material>();
        /// <summary>
        /// Holds both Tex and GlowTex materials; GlowTex prefixes its keys with "g_" so the same
        /// caller key can exist in both forms.
        /// </summary>
        static readonly Dictionary<string, Material> texCache = new Dictionary<string, Material>();
        /// <summary>
        /// Generated textures, keyed by a kind prefix plus every argument that shapes the pixels.
        /// </summary>
        static readonly Dictionary<string, Texture2D> texStore = new Dictionary<string, Texture2D>();

        /// <summary>
        /// ToHtmlStringRGBA rounds each channel to 8 bits, so opaque red becomes "FF0000FF" and
        /// colours that differ by less than 1/255 share a key.
        /// </summary>
        static string Key(Color c) => ColorUtility.ToHtmlStringRGBA(c);

        /* ---------- materials ---------- */
        public static Material Mat(Color c, float smooth = 0.25f, float emit = 0f)
        {
            // Smoothness is keyed to two decimals and emission to one, so 0.251 and 0.254 share an
            // entry. The base colour is used as the emission colour only when emit is above zero;
            // otherwise null is passed.
            string k = $"Fx_{Key(c)}_{smooth:0.00}_{emit:0.0}";
            return Assets.Mat(k, c, smooth, emit > 0f ? (Color?)c : null, emit);
        }
        public static Material Mat(Color c, float smooth, Color emission, float power)
        {
            // Same as the overload above, but the emission colour is chosen separately and is part
            // of the key.
            string k = $"Fx_{Key(c)}_{smooth:0.00}_{Key(emission)}_{power:0.0}";
            return Assets.Mat(k, c, smooth, emission, power);
        }
        public static Material Glow(Color c)
        {
            string k = Key(c);
            // The `!m` test catches entries whose material Unity has destroyed and replaces them.
            if (!glowCache.TryGetValue(k, out Material m) || !m) { m = Vfx.GlowMat(c); glowCache[k] = m; }
            return m;
        }
        public static Material Tex(string key, Texture2D tex, Color tint, float smooth = 0.2f, float emit = 0f)
        {
            // A hit depends only on the caller's key, so a later call with the same key but a
            // different texture, tint, smoothness or emission returns the first material
            // unchanged.
            if (texCache.TryGetValue(key, out Material m) && m) return m;
            m = new Material(Assets.HGStandard) { name = "matCocoaTex_" + key, color = tint };
            if (m.HasProperty("_Color")) m.SetColor("_Color", tint);
            m.mainTexture = tex;
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
            // Both smoothness names are set so the value reaches the shader whichever name it
            // uses.
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smooth);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smooth);
            // Emission is written only when emit is above zero. The _EmTex/_EmColor/_EmPower set
            // and the _EmissionColor set are each filled if present; the latter also needs the
            // _EMISSION keyword and scales the tint by emit.
            if (emit > 0f)
            {
                if (m.HasProperty("_EmTex")) m.SetTexture("_EmTex", tex);
                if (m.HasProperty("_EmColor")) { m.SetColor("_EmColor", tint); m.SetFloat("_EmPower", emit); }
                if (m.HasProperty("_EmissionColor"))
                {
                    m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", tint * emit); m.SetTexture("_EmissionMap", tex);
                }
            }
            texCache[key] = m;
            return m;
        }
        public static Material GlowTex(string key, Texture2D tex, Color tint, int queue = 3050)
        {
            // The "g_" prefix keeps these glow materials apart from Tex materials stored under the
            // same key.
            if (texCache.TryGetValue("g_" + key, out Material m) && m) return m;
            m = Vfx.NewMat(tint, tex, queue);
            texCache["g_" + key] = m;
            return m;
        }

        /* ---------- generated textures ---------- */
        public static Texture2D Checker(Color a, Color b, int cells, int size = 64)
        {
            string k = $"chk_{Key(a)}_{Key(b)}_{cells}_{size}";
            if (texStore.TryGetValue(k, out Texture2D t) && t) return t;
            // Point filtering keeps hard cell edges, and repeat wrapping lets UVs beyond 0–1 tile
            // the pattern.
            t = new Texture2D(size, size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Repeat };
            var px = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                    px[y * size + x] = ((x * cells / size) + (y * cells / size)) % 2 == 0 ? a : b;
            t.SetPixels(px); t.Apply(); texStore[k] = t; return t;
        }
        public static Texture2D Pixels(Color a, Color b, int size, int seed, float blend = 1f)
        {
            string k = $"pix_{Key(a)}_{Key(b)}_{size}_{seed}_{blend:0.00}";
            if (texStore.TryGetValue(k, out Texture2D t) && t) return t;
            t = new Texture2D(size, size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Repeat };
            // A seeded generator makes the same seed give the same pattern, which matches the seed
            // being part of the cache key.
            var rng = new System.Random(seed);
            var px = new Color[size * size];
            for (int i = 0; i < px.Length; i++)
                px[i] = Color.Lerp(a, b, (float)rng.NextDouble() * blend);
            t.SetPixels(px); t.Apply(); texStore[k] = t; return t;
        }
        public static Texture2D Gradient(Color top, Color mid, Color bottom, int height = 128)
        {
            string k = $"grad_{Key(top)}_{Key(mid)}_{Key(bottom)}_{height}";
            if (texStore.TryGetValue(k, out Texture2D t) && t) return t;
            // Only 4 pixels wide because the colour changes along the height alone; bilinear
            // filtering smooths the change between rows.
            t = new Texture2D(4, height, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var px = new Color[4 * height];
            for (int y = 0; y < height; y++)
            {
                // f runs from 0 on row 0 to 1 on the last row.
                float f = y / (float)(height - 1);
                // The first half blends top to mid and the second half blends mid to bottom, each
                // eased with SmoothStep. With height 128, row 0 is exactly top and row 127 is
                // exactly bottom.
                Color c = f < 0.5f
                    ? Color.Lerp(top, mid, Mathf.SmoothStep(0f, 1f, f / 0.5f))
                    : Color.Lerp(mid, bottom, Mathf.SmoothStep(0f, 1f, (f - 0.5f) / 0.5f));
                for (int x = 0; x < 4; x++) px[y * 4 + x] = c;
            }
            t.SetPixels(px); t.Apply(); texStore[k] = t; return t;
        }

        /* ---------- prop primitives (mesh-baked; no colliders unless asked) ---------- */
        static GameObject Place(GameObject go, Transform parent, Vector3 pos, Quaternion? rot)
        {
            // worldPositionStays is false, so pos and rot are read as local to the parent; without
            // a parent they are world values.
            if (parent) go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            // When no rotation is given, the object keeps the rotation it already has.
            if (rot != null) go.transform.localRotation = rot.Value;
            return go;
        }
        public static GameObject Box(Transform parent, Vector3 pos, Vector3 size, Material m, Quaternion? rot = null, bool collider = false)
        {
            // The mesh is built at the origin without rotation, so the transform alone carries
            // position and rotation, and a collider added below follows it.
            var go = new MeshBuilder().Box(Vector3.zero, size, Quaternion.identity, m).Spawn("Box");
            Place(go, parent, pos, rot);
            if (collider)
            {
                go.layer = LayerIndex.world.intVal;
                // The collider goes on the world layer and is sized to the mesh, centred on the
                // same origin.
                var bc = go.AddComponent<BoxCollider>(); bc.size = size;
            }
            return go;
        }
        public static GameObject Ball(Transform parent, Vector3 pos, float r, Material m, int lat = 8, int lon = 12)
            => Place(new MeshBuilder().Sphere(Vector3.zero, r, m, lat, lon).Spawn("Ball"), parent, pos, null);
        public static GameObject Egg(Transform parent, Vector3 pos, Vector3 radii, Material m,
            Quaternion? rot = null, int lat = 8, int lon = 12, float noise = 0f, int seed = 0)
            => Place(new MeshBuilder().Ellipsoid(Vector3.zero, radii, Quaternion.identity, m, lat, lon, noise, seed).Spawn("Egg"), parent, pos, rot);
        public static GameObject Cyl(Transform parent, Vector3 basePos, float r0, float r1, float h, Material m,
            int sides = 12, Quaternion? rot = null, bool collider = false, bool caps = true)
        {
            var go = new MeshBuilder().Cylinder(Vector3.zero, Quaternion.identity, r0, r1, h, m, sides, caps).Spawn("Cyl");
            Place(go, parent, basePos, rot);
            if (collider)
            {
                go.layer = LayerIndex.world.intVal;
                var cc = go.AddComponent<CapsuleCollider>();
                // The radius is the larger end radius, and the height is at least the diameter
                // because a capsule cannot be shorter than that. The centre sits halfway up
                // because the cylinder rises from its base point. For r0 1, r1 0.5 and h 1 this
                // gives radius 1, height 2 and centre y 0.5.
                cc.radius = Mathf.Max(r0, r1); cc.height = Mathf.Max(h, cc.radius * 2f); cc.center = new Vector3(0, h * 0.5f, 0);
            }
            return go;
        }
        public static GameObject Disc(Transform parent, Vector3 pos, float r, Material m, int sides = 32, Quaternion? rot = null)
            => Place(new MeshBuilder().Disc(Vector3.zero, Quaternion.identity, r, m, sides).Spawn("Disc"), parent, pos, rot);
        public static GameObject FlatRing(Transform parent, Vector3 pos, float r, float width, Material m, int sides = 48)
        {
            // a holds the outer edge and b the inner edge.
            var a = new List<Vector3>(); var b = new List<Vector3>();
            // The loop runs to sides inclusive, so the last point repeats the first and the ring
            // closes.
            for (int i = 0; i <= sides; i++)
            {
                float ang = i * Mathf.PI * 2f / sides;
                Vector3 d = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang));
                a.Add(d * r); b.Add(d * (r - width));
            }
            return Place(new MeshBuilder().Strip(a, b, m, true).Spawn("FlatRing"), parent, pos, null);
        }
        public static GameObject Hoop(Transform parent, Vector3 pos, float r, float thickness, Material m, Quaternion? rot = null, int sides = 40)
        {
            var mb = new MeshBuilder();
            for (int i = 0; i < sides; i++)
            {
                // Each step joins two neighbouring points on a circle in the local XY plane with a
                // limb segment; rot then orients the finished hoop.
                float a = i * Mathf.PI * 2f / sides, b2 = (i + 1) * Mathf.PI * 2f / sides;
                mb.Limb(new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r, 0),
                        new Vector3(Mathf.Cos(b2) * r, Mathf.Sin(b2) * r, 0), thickness, thickness, m, 6);
            }
            return Place(mb.Spawn("Hoop"), parent, pos, rot);
        }
        public static GameObject Panel(Transform parent, Vector3 pos, float w, float h, Material face, Quaternion? rot = null, float thick = 0.15f)
            => Box(parent, pos, new Vector3(w, h, thick), face, rot);
        public static Light Light(Transform parent, Vector3 pos, Color c, float range, float intensity)
        {
            var go = new GameObject("FxLight"); Place(go, parent, pos, null);
            var l = go.AddComponent<Light>();
            // Shadows are turned off.
            l.type = LightType.Point; l.color = c; l.range = range; l.intensity = intensity;
            l.shadows = LightShadows.None; return l;
        }
        public static void NoShadows(GameObject go)
        {
            // Returns at once for a null or destroyed object; otherwise it covers renderers on the
            // object and all of its children.
            if (!go) return;
            foreach (var r in go.GetComponentsInChildren<Renderer>())
            { r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false; }
        }
        public static Font Font
        {
            get
            {
                // Reused once found, so the lookup runs only until it succeeds.
                if (font) return font;
                // Built-in Arial first, otherwise the first font that is loaded.
                try { font = Resources.GetBuiltinResource<Font>("Arial.ttf"); } catch { }
                // If nothing is found, font stays null and the search runs again on the next
                // access.
                if (!font) foreach (var f in Resources.FindObjectsOfTypeAll<Font>()) { font = f; break; }
                return font;
            }
        }
        public static TextMesh Text(Transform parent, Vector3 pos, string text, Color c, float height = 1f, bool billboard = true)
        {
            var go = new GameObject("FxText"); Place(go, parent, pos, null);
            var tm = go.AddComponent<TextMesh>();
            // The font size is fixed at 64 and characterSize scales with height; height 1 gives
            // 10/64 ≈ 0.156.
            tm.font = Font; tm.fontSize = 64; tm.characterSize = height * 10f / 64f;
            tm.anchor = TextAnchor.MiddleCenter; tm.alignment = TextAlignment.Center;
            tm.richText = true; tm.text = text; tm.color = c;
            var mr = go.GetComponent<MeshRenderer>();
            // The font's own material is used so the glyphs render; without a font the renderer
            // keeps its default material.
            if (Font) mr.sharedMaterial = Font.material;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; mr.receiveShadows = false;
            // FaceCamera turns the text toward the view camera every frame.
            if (billboard) go.AddComponent<FaceCamera>();
            return tm;
        }

        /// <summary>Glowing disc and double ring on the arena floor with a pulsing light.</summary>
        public static GameObject Marker(Vector3 pos, float radius, Color c)
        {
            var root = new GameObject("RealmMarker");
            // The root sits at arena floor height, lifted 0.14 so it lies just above the floor.
            root.transform.position = Ground(pos) + Vector3.up * 0.14f;
            // The fill is a faint disc at alpha 0.22, and the ring is two open, uncapped cylinders
            // 0.35 tall at radius and radius − 0.3, drawn at alpha 0.8.
            var disc = new MeshBuilder().Disc(Vector3.zero, Quaternion.identity, radius, Glow(new Color(c.r, c.g, c.b, 0.22f)), 40)
                .Spawn("Fill", root.transform);
            var ring = new MeshBuilder()
                .Cylinder(Vector3.zero, Quaternion.identity, radius, radius, 0.35f, Glow(new Color(c.r, c.g, c.b, 0.8f)), 48, false)
                .Cylinder(Vector3.zero, Quaternion.identity, radius - 0.3f, radius - 0.3f, 0.35f, Glow(new Color(c.r, c.g, c.b, 0.8f)), 48, false)
                .Spawn("Ring", root.transform);
            NoShadows(root);
            // The light hangs 2 units up with a range of twice the radius, and MarkerPulse gets
            // both the fill disc and the light.
            var l = Light(root.transform, Vector3.up * 2f, c, radius * 2f, 2f);
            var pulse = root.AddComponent<MarkerPulse>(); pulse.fill = disc.transform; pulse.glow = l;
            // The whole marker, children included, is destroyed after 12 seconds.
            Object.Destroy(root, 12f);
            return root;
        }
        // Drops a point to the arena's floor height.
        static Vector3 Ground(Vector3 p) => new Vector3(p.x, CocoaArena.Center.y, p.z);

        /// <summary>Flat strip from a to b at the floor with two brighter edge lines.</summary>
        public static GameObject Strip(Vector3 a, Vector3 b, float width, Color c)
        {
            // Lifted 0.16, slightly above a Marker's 0.14.
            a = Ground(a) + Vector3.up * 0.16f; b = Ground(b) + Vector3.up * 0.16f;
            Vector3 d = b - a; float len = d.magnitude;
            // A strip shorter than 0.01 falls back to the forward direction instead of dividing by
            // almost zero.
            Vector3 dir = len > 0.01f ? d / len : Vector3.forward;
            // side is horizontal, at right angles to the strip, and half its width long. With
            // width 4 the fill spans ±2 and each edge line spans 1.5 to 1.8 from the centre,
            // raised a further 0.01.
            Vector3 side = Vector3.Cross(Vector3.up, dir) * width * 0.5f;
            Vector3 lift = Vector3.up * 0.01f;
            Material edge = Glow(new Color(c.r, c.g, c.b, 0.85f));
            var mb = new MeshBuilder()
                .Strip(new[] { a - side, b - side }, new[] { a + side, b + side }, Glow(c), true)
                .Strip(new[] { a - side * 0.9f + lift, b - side * 0.9f + lift }, new[] { a - side * 0.75f + lift, b - side * 0.75f + lift }, edge, true)
                .Strip(new[] { a + side * 0.75f + lift, b + side * 0.75f + lift }, new[] { a + side * 0.9f + lift, b + side * 0.9f + lift }, edge, true);
            // The strip is destroyed after 12 seconds unless a caller destroys it sooner.
            var go = mb.Spawn("RealmStrip"); NoShadows(go); Object.Destroy(go, 12f); return go;
        }
        /// <summary>Radial shockwave ring that expands across the floor.</summary>
        public static GameObject WaveRing(Color c, float height)
        {
            // Built at unit radius around the origin with no parent, so the caller positions and
            // scales it. The outer wall is at least 0.6 tall, and a white band 0.3 tall sits just
            // inside at 0.99.
            var mb = new MeshBuilder()
                .Cylinder(Vector3.zero, Quaternion.identity, 1f, 1f, Mathf.Max(0.6f, height), Glow(new Color(c.r, c.g, c.b, 0.55f)), 64, false)
                .Cylinder(Vector3.zero, Quaternion.identity, 0.99f, 0.99f, 0.3f, Glow(new Color(1, 1, 1, 0.7f)), 64, false);
            var go = mb.Spawn("RealmWave"); NoShadows(go); Object.Destroy(go, 15f); return go;
        }
        public static GameObject Orb(Color c, float size, bool light = true)
        {
            // A bright white core at 0.55 of the size sits inside a translucent tinted shell.
            var mb = new MeshBuilder()
                .Sphere(Vector3.zero, size * 0.55f, Glow(new Color(1, 1, 1, 0.95f)), 8, 10)
                .Sphere(Vector3.zero, size, Glow(new Color(c.r, c.g, c.b, 0.45f)), 8, 12);
            var go = mb.Spawn("RealmOrb"); NoShadows(go);
            // The optional light reaches eight times the size at intensity 3.
            if (light) Light(go.transform, Vector3.zero, c, size * 8f, 3f);
            Object.Destroy(go, 15f); return go;
        }
        /// <summary>
        /// Delegates entirely to CosmicFx.Beam with a fixed name.
        /// </summary>
        public static LineRenderer Line(Color c, float width) => CosmicFx.Beam("RealmLine", c, width);

        /// <summary>Recolours a character's body model: pale slots get the palette (and emission),
        /// dark slots get the shadow colour, eyes and glints are left alone.</summary>
        public static void Retint(Transform model, Color fur, Color dark, float emit = 0f)
        {
            if (!model) return;
            var cm = model.GetComponent<CharacterModel>();
            // Leaves the model untouched if it has no CharacterModel or no renderer infos.
            if (!cm || cm.baseRendererInfos == null) return;
            var infos = cm.baseRendererInfos;
            for (int i = 0; i < infos.Length; i++)
            {
                var m = infos[i].defaultMaterial; if (!m) continue;
                Color cur = m.HasProperty("_Color") ? m.GetColor("_Color") : Color.white;
                // Eye and glint materials are recognised by name alone.
                bool eye = m.name.Contains("Eye") || m.name.Contains("Glint");
                // A slot counts as dark when the grayscale of its colour is under 0.3; a (0.2,
                // 0.2, 0.2) slot gets the dark colour.
                bool darkSlot = cur.grayscale < 0.3f;
                // Dark slots get half the emission of fur slots, and none when emit is zero.
                Material nm = eye ? m
                    : darkSlot ? Mat(dark, 0.4f, emit > 0f ? emit * 0.5f : 0f)
                    : Mat(fur, 0.25f, emit);
                infos[i].defaultMaterial = nm;
                // The renderer's shared material is also replaced, so the change shows without
                // waiting for the model to reapply its defaults.
                if (infos[i].renderer) infos[i].renderer.sharedMaterial = nm;
            }
            cm.baseRendererInfos = infos;
            // Sets the model's materialsDirty field by reflection; if no field with that name
            // exists, the ?. skips the call.
            typeof(CharacterModel).GetField("materialsDirty", System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)?.SetValue(cm, true);
        }

        /// <summary>A little burst on the target. Server-side only - clients get it
        /// through GauntletNet.Event.</summary>
        public static void ServerHitMarker(CharacterBody body)
        {
            // Does nothing off the server, for a dead or missing body, or when no GauntletNet
            // instance exists.
            if (!NetworkServer.active || !body || !GauntletNet.Instance) return;
            GauntletNet.Instance.Event(-1, body.corePosition, 0f, 0);
        }
        public static void Boom(Vector3 pos, float radius, Color c)
        {
            // The particle count is eight per unit of radius, clamped to 20–160; radius 5 gives 40
            // and radius 25 is held at 160.
            Vfx.Burst(pos, c, Color.white, Mathf.Clamp((int)(radius * 8f), 20, 160), new Vector2(radius * 0.8f, radius * 2.6f), new Vector2(0.5f, 1.5f + radius * 0.08f), new Vector2(0.4f, 1.0f));
            // The flash size is four times the radius.
            Vfx.Flash(pos, c, radius * 4f, 6f, 0.5f);
            // The very big ones also throw a ring along the floor.
            if (radius >= 7f) CosmicFx.Shockwave(pos, c, radius * 1.4f, 0.5f);
        }
        public static void LaneFlash(Vector3 a, Vector3 b, float width, Color c)
        {
            // The strip is 2.2 times the lane width, with each channel raised by 0.3 and capped at
            // 1. ShrinkAway runs for 0.45 s and the strip is destroyed at 0.5 s, well before the
            // 12 s set inside Strip.
            var s = Strip(a, b, width * 2.2f, new Color(Mathf.Min(1f, c.r + 0.3f), Mathf.Min(1f, c.g + 0.3f), Mathf.Min(1f, c.b + 0.3f), 0.8f));
            s.AddComponent<ShrinkAway>().duration = 0.45f; Object.Destroy(s, 0.5f);
            // One burst point per 12 units of lane, clamped to 1–10. The loop is inclusive, so
            // both ends get a burst; a 60-unit lane gives 5 steps and 6 bursts, 12 units apart.
            int bursts = Mathf.Clamp(Mathf.RoundToInt((b - a).magnitude / 12f), 1, 10);
            for (int i = 0; i <= bursts; i++)
                Vfx.Burst(Vector3.Lerp(a, b, i / (float)bursts) + Vector3.up, c, Color.white, 14,
                    new Vector2(4f, 12f), new Vector2(0.4f, 1.2f), new Vector2(0.3f, 0.7f));
            // A single flash at the midpoint, 3 units up, sized to the lane's length.
            Vfx.Flash(Vector3.Lerp(a, b, 0.5f) + Vector3.up * 3f, c, (b - a).magnitude, 5f, 0.4f);
        }
    }
}
