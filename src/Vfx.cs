/*
 * Builds the mod's runtime visual effects entirely in code: tinted transparent materials, particle
 * systems, point lights, procedural meshes and a full-screen fade. Every material goes through
 * NewMat, which uses the shader that the Unlit getter finds once and caches. The other statics are
 * also built on first use and shared by later calls: a white ramp texture, a soft circle texture
 * and one white particle material. Particle helpers stop a freshly added system, set its modules,
 * play it and schedule its GameObject for destruction. Mesh effects are built with MeshBuilder and
 * their parts are handed to per-effect components, including the nested FadeLight and Fireball,
 * which animate them each frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;

namespace CocoaBoss
{
    /// <summary>Particle/light/material helpers.</summary>
    internal static class Vfx
    {
        /// <summary>
        /// Lazily built caches shared by every effect. They are checked with Unity's implicit bool,
        /// so an asset that has been destroyed counts as missing and is rebuilt. unlitSearched
        /// stops the shader search from running a second time when it found nothing.
        /// </summary>
        static Texture2D softTex;
        static Shader unlit;
        static bool unlitSearched;
        static Texture2D whiteRamp;
        static Material sharedParticle;

        /// <summary>
        /// Tries four sources in order and keeps the first that yields a shader: the default
        /// material of a new SpriteRenderer, any loaded shader named Sprites/Default, the
        /// HGCloudRemap addressable, then Assets.HGStandard. Each step is wrapped so one failure
        /// only logs a warning and falls through. Because unlitSearched is set before the search, a
        /// null result is returned on every later call without searching again.
        /// </summary>
        public static Shader Unlit
        {
            get
            {
                if (unlit || unlitSearched) return unlit;
                unlitSearched = true;

                try
                {
                    // The probe object exists only to read the renderer's default material.
                    // Destroy is deferred to the end of the frame, so reading the shader before it
                    // is safe.
                    GameObject probe = new GameObject("CocoaShaderProbe");
                    SpriteRenderer sr = probe.AddComponent<SpriteRenderer>();
                    if (sr.sharedMaterial) unlit = sr.sharedMaterial.shader;
                    UnityEngine.Object.Destroy(probe);
                }
                catch (Exception e) { Log.Warning("Sprite shader probe failed: " + e.Message); }

                if (!unlit)
                {
                    try
                    {
                        foreach (Shader s in Resources.FindObjectsOfTypeAll<Shader>())
                        {
                            if (s && s.name == "Sprites/Default") { unlit = s; break; }
                        }
                    }
                    catch (Exception e) { Log.Warning("Shader search failed: " + e.Message); }
                }

                if (!unlit)
                {
                    try
                    {
                        // WaitForCompletion blocks the calling thread until the addressable load
                        // finishes.
                        unlit = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGCloudRemap.shader").WaitForCompletion();
                    }
                    catch (Exception e) { Log.Warning("HGCloudRemap load failed: " + e.Message); }
                }

                if (!unlit) unlit = Assets.HGStandard;
                Log.Info("Cocoa VFX shader: " + (unlit ? unlit.name : "none"));
                return unlit;
            }
        }

        /// <summary>
        /// Creates a new material on the cached shader at the given render queue. Callers use
        /// queues of 3050 (glow), 3065 (tendril) and 3100 (particles), all in the transparent
        /// range, so particles draw after the glow meshes. A texture is assigned only when one is
        /// passed.
        /// </summary>
        public static Material NewMat(Color tint, Texture tex, int queue)
        {
            Material m = new Material(Unlit) { renderQueue = queue };
            if (tex) m.mainTexture = tex;

            // Only the remap-style fallback shaders expose _RemapTex. They all get the same 2x1
            // all-white texture, which is created once and reused.
            if (m.HasProperty("_RemapTex"))
            {
                if (!whiteRamp)
                {
                    whiteRamp = new Texture2D(2, 1);
                    whiteRamp.SetPixels(new[] { Color.white, Color.white });
                    whiteRamp.Apply();
                }
                m.SetTexture("_RemapTex", whiteRamp);
            }

            SetTint(m, tint);
            return m;
        }

        /// <summary>
        /// Writes the colour to both _Color and _TintColor where present, because the chosen shader
        /// may use either name. A null material is ignored.
        /// </summary>
        public static void SetTint(Material m, Color c)
        {
            if (!m) return;
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", c);
        }

        /// <summary>
        /// Reads the tint back, preferring _Color over _TintColor, and returns white for a null
        /// material or a shader with neither property. Fireball uses it to keep a shell's RGB while
        /// replacing only the alpha.
        /// </summary>
        public static Color GetTint(Material m)
        {
            if (!m) return Color.white;
            if (m.HasProperty("_Color")) return m.GetColor("_Color");
            if (m.HasProperty("_TintColor")) return m.GetColor("_TintColor");
            return Color.white;
        }

        /// <summary>
        /// A 64x64 white texture whose alpha falls from the centre to the edge. Each pixel centre
        /// is mapped to -1..1 and the linear falloff 1 - distance is passed through smoothstep. For
        /// example, at distance 0.5, a = 0.5 gives 0.25 * 2 = 0.5, stored as byte 127. Corners
        /// beyond distance 1 are clamped to fully transparent. Clamp wrapping keeps the edge pixels
        /// from bleeding over.
        /// </summary>
        public static Texture2D SoftCircle
        {
            get
            {
                if (softTex) return softTex;
                const int size = 64;
                softTex = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                Color32[] px = new Color32[size * size];
                for (int y = 0; y < size; y++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        float dx = (x + 0.5f) / size * 2f - 1f;
                        float dy = (y + 0.5f) / size * 2f - 1f;
                        float a = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                        a = a * a * (3f - 2f * a);
                        px[y * size + x] = new Color32(255, 255, 255, (byte)(a * 255));
                    }
                }
                softTex.SetPixels32(px);
                softTex.Apply();
                return softTex;
            }
        }

        /// <summary>
        /// A new soft-circle material at queue 3100. Each call allocates a new material, unlike
        /// SharedParticle.
        /// </summary>
        public static Material ParticleMat(Color tint)
        {
            return NewMat(tint, SoftCircle, 3100);
        }

        /// <summary>
        /// One white particle material reused by every particle system here. Per-particle colour
        /// comes from each system's startColor and colour-over-lifetime modules, so the material
        /// itself stays white.
        /// </summary>
        public static Material SharedParticle
        {
            get
            {
                if (!sharedParticle) sharedParticle = ParticleMat(Color.white);
                return sharedParticle;
            }
        }

        public static Material GlowMat(Color c)
        {
            return NewMat(c, null, 3050);
        }

        /// <summary>
        /// Adds a looping smoke emitter under parent at a local offset and returns it already
        /// playing. Starting speed is random between 30% and 100% of speed. Each particle fades in
        /// over the first 20% of its life, fades out by the end, and grows from 0.6x to 1.4x its
        /// start size. With world set, puffs are left behind as the parent moves; otherwise they
        /// move with it. No Destroy is scheduled, so the system lives as long as its parent.
        /// </summary>
        public static ParticleSystem Smoke(Transform parent, Vector3 localPos, Color color,
            float rate, Vector2 size, Vector2 life, float shapeRadius, float speed = 0.6f, bool world = true)
        {
            GameObject go = new GameObject("Smoke");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // AddComponent starts the system with default settings. Stopping and clearing it first
            // lets the modules be set on an idle system, which main.duration in particular
            // requires, and keeps the default particles from showing.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = true;
            main.playOnAwake = true;
            main.maxParticles = 400;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life.x, life.y);
            main.startSize = new ParticleSystem.MinMaxCurve(size.x, size.y);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.3f, speed);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = color;
            main.simulationSpace = world ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;

            var emission = ps.emission;
            emission.rateOverTime = rate;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = shapeRadius;

            var col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0f, 1f) });
            col.color = g;

            var so = ps.sizeOverLifetime;
            so.enabled = true;
            so.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 1.4f));

            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = SharedParticle;
            r.renderMode = ParticleSystemRenderMode.Billboard;

            ps.Play();
            return ps;
        }

        /// <summary>
        /// A one-shot burst of count particles at a world position, with no parent. Colours are
        /// picked at random between a and b. The GameObject is destroyed half a second after the
        /// longest possible particle lifetime, life.y.
        /// </summary>
        public static void Burst(Vector3 pos, Color a, Color b, int count,
            Vector2 speed, Vector2 size, Vector2 life)
        {
            GameObject go = new GameObject("Burst");
            go.transform.position = pos;
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            // maxParticles matches the single burst at time 0, so every particle in the burst can
            // exist at once.
            main.maxParticles = count;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life.x, life.y);
            main.startSize = new ParticleSystem.MinMaxCurve(size.x, size.y);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed.x, speed.y);
            main.startColor = new ParticleSystem.MinMaxGradient(a, b);
            main.gravityModifier = 0f;

            var emission = ps.emission;
            emission.rateOverTime = 0f;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)count) });

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.5f;

            // A limit of 0 combined with dampen 0.08 slows each particle by that fraction toward
            // zero speed every frame. The burst therefore shoots out fast and then drifts to a
            // stop instead of flying on.
            var vol = ps.limitVelocityOverLifetime;
            vol.enabled = true;
            vol.dampen = 0.08f;
            vol.limit = 0f;

            var col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.8f, 0.6f), new GradientAlphaKey(0f, 1f) });
            col.color = g;

            go.GetComponent<ParticleSystemRenderer>().sharedMaterial = SharedParticle;
            ps.Play();
            UnityEngine.Object.Destroy(go, life.y + 0.5f);
        }

        /// <summary>Pale dust drifting along A→B.</summary>
        public static void DustStream(Vector3 from, Vector3 to, int count)
        {
            // Emits one burst from a 3.5-radius sphere around from. Velocity over lifetime then
            // carries the dust toward to.
            GameObject go = new GameObject("DustStream");
            go.transform.position = from;
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = false;
            main.duration = 0.6f;
            main.maxParticles = count;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.54f, 2.2f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 3f);
            main.startSize = new ParticleSystem.MinMaxCurve(1.2f, 3.5f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.88f, 0.78f, 0.60f, 0.85f), new Color(0.65f, 0.30f, 0.85f, 0.75f));
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            var emission = ps.emission;
            emission.rateOverTime = 0f;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)count) });

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 3.5f;

            // The per-axis velocity is chosen so a particle living the longest 2.2 s covers 85% of
            // the gap. For example, if to is 22 units away, 22 / 2.2 * 0.85 = 8.5 units/s, or 18.7
            // units in 2.2 s. Each axis is random between 80% and 100% of that value, which also
            // works for negative components.
            Vector3 velocity = (to - from) / 2.2f * 0.85f;
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(velocity.x * 0.8f, velocity.x);
            vel.y = new ParticleSystem.MinMaxCurve(velocity.y * 0.8f, velocity.y);
            vel.z = new ParticleSystem.MinMaxCurve(velocity.z * 0.8f, velocity.z);

            var col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0f, 1f) });
            col.color = g;

            var so = ps.sizeOverLifetime;
            so.enabled = true;
            so.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.3f));

            ParticleSystemRenderer rnd = go.GetComponent<ParticleSystemRenderer>();
            // Same lazy creation as the SharedParticle getter, writing to the field directly.
            if (!sharedParticle) sharedParticle = ParticleMat(Color.white);
            rnd.sharedMaterial = sharedParticle;
            ps.Play();
            // 3.2 s covers the 0.6 s emission window plus the 2.2 s maximum lifetime.
            UnityEngine.Object.Destroy(go, 3.2f);
        }

        /// <summary>Full-screen colour fade: in, hold, out; onFull fires at full cover.</summary>
        public static void ScreenFade(Color color, float fadeIn, float hold, float fadeOut, Action onFull = null)
        {
            // Builds an overlay canvas with one stretched Image, starting fully transparent, and
            // hands the image, colour, timings and onFull to a ScreenFader component on the root.
            // DontDestroyOnLoad keeps the overlay alive across scene loads. Nothing here destroys
            // it, so its lifetime rests with ScreenFader.
            GameObject go = new GameObject("CocoaScreenFade");
            UnityEngine.Object.DontDestroyOnLoad(go);
            Canvas canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Overlay canvases with a higher sortingOrder draw on top, so 32000 puts the fade
            // above any canvas with a lower order.
            canvas.sortingOrder = 32000;

            GameObject fill = new GameObject("Fill");
            fill.transform.SetParent(go.transform, false);
            Image img = fill.AddComponent<Image>();
            img.color = new Color(color.r, color.g, color.b, 0f);
            // With raycastTarget off, the fade does not swallow UI clicks while it covers the
            // screen.
            img.raycastTarget = false;
            RectTransform rt = img.rectTransform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;

            ScreenFader fader = go.AddComponent<ScreenFader>();
            fader.img = img;
            fader.color = color;
            fader.fadeIn = fadeIn;
            fader.hold = hold;
            fader.fadeOut = fadeOut;
            fader.onFull = onFull;
        }

        /// <summary>
        /// Fades the sibling Light linearly from the intensity it had at Start down to zero over
        /// duration seconds, then holds it at zero. Flash destroys the object just after.
        /// </summary>
        class FadeLight : MonoBehaviour
        {
            public float duration = 1f;
            Light l;
            float start;
            float i0;
            void Start() { l = GetComponent<Light>(); start = Time.time; i0 = l.intensity; }
            void Update()
            {
                if (l) l.intensity = i0 * Mathf.Clamp01(1f - (Time.time - start) / duration);
            }
        }

        /// <summary>Soft lavender self-illuminated fireball: core + translucent expanding shells.</summary>
        class Fireball : MonoBehaviour
        {
            /// <summary>
            /// Tuning fields are read in Start and Update, so they must be set right after
            /// AddComponent and before the first frame. startAge moves the timeline forward, so the
            /// fireball starts partly grown and nearer its fade.
            /// </summary>
            public float scale = 1f;
            public float startAge;
            public float fadeStart = 2.5f;
            public float fadeLength = 4.5f;
            public float lightPeak = 40f;
            public float lightRange = 500f;
            public bool bursts = true;

            /// <summary>
            /// Each shell keeps its own material, full size, base alpha, spin rate in degrees per
            /// second and a random rotation axis.
            /// </summary>
            struct Shell
            {
                public Transform t;
                public Material m;
                public float size;
                public float alpha;
                public float spin;
                public Vector3 axis;
            }
            readonly List<Shell> shells = new List<Shell>();
            Light light;
            float t0;

            /// <summary>
            /// Adds five nested shells, from a bright core at size 14 out to a dark, faint outer
            /// shell at 58. Larger shells are more transparent, spin more slowly and have more
            /// surface noise. It also adds a point light and, unless bursts is off, three particle
            /// bursts totalling 920 particles.
            /// </summary>
            void Start()
            {
                // Putting t0 earlier by startAge makes Update see a larger age from the first
                // frame.
                t0 = Time.time - startAge;
                AddShell(new Color(1.0f, 0.95f, 1.0f, 1.00f), 14f, 0f, 0, 0.95f);
                AddShell(new Color(1.0f, 0.55f, 1.0f, 0.85f), 22f, 0.10f, 1, 0.7f);
                AddShell(new Color(0.95f, 0.25f, 0.95f, 0.6f), 32f, 0.18f, 2, 0.55f);
                AddShell(new Color(0.65f, 0.10f, 0.9f, 0.45f), 44f, 0.25f, 3, 0.45f);
                AddShell(new Color(0.45f, 0.05f, 0.6f, 0.3f), 58f, 0.30f, 4, 0.30f);

                light = gameObject.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(1f, 0.4f, 1f);
                light.range = lightRange;
                light.intensity = lightPeak;
                light.shadows = LightShadows.None;

                if (!bursts) return;
                {
                    Vector3 p = transform.position;
                    Vfx.Burst(p, new Color(1f, 0.6f, 1f), new Color(0.6f, 0.15f, 1f),
                        600, new Vector2(15f, 70f), new Vector2(0.4f, 1.6f), new Vector2(2.5f, 6f));
                    Vfx.Burst(p, new Color(1f, 0.35f, 1f, 0.7f), new Color(0.5f, 0.1f, 0.8f, 0.6f),
                        120, new Vector2(8f, 30f), new Vector2(8f, 18f), new Vector2(1.5f, 3.5f));
                    Vfx.Burst(p, Color.white, new Color(1f, 0.8f, 1f),
                        200, new Vector2(30f, 90f), new Vector2(0.2f, 0.6f), new Vector2(3f, 7f));
                }
            }

            /// <summary>
            /// Every shell gets a new GlowMat, so changing one shell's alpha does not affect the
            /// others. The shell starts at zero scale so it does not flash at full size before the
            /// first Update. The spin argument is multiplied by 40, so 0.95 becomes 38 degrees per
            /// second.
            /// </summary>
            void AddShell(Color c, float size, float noise, int seed, float spin)
            {
                Material m = Vfx.GlowMat(c);
                GameObject go = new MeshBuilder().Ellipsoid(Vector3.zero, Vector3.one * 0.5f,
                    Quaternion.identity, m, 18, 26, noise, 900 + seed)
                    .Spawn("Shell" + seed, transform, false);
                go.transform.localScale = Vector3.zero;
                var mr = go.GetComponent<MeshRenderer>();
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                shells.Add(new Shell
                {
                    t = go.transform, m = m, size = size, alpha = c.a,
                    spin = spin * 40f, axis = UnityEngine.Random.onUnitSphere
                });
            }

            /// <summary>
            /// All curves run off age. grow is an ease-out cubic over 0.6 s; at age 0.3 it is 1 -
            /// 0.5^3 = 0.875. expand then creeps from 1 to 1.12 between ages 0.6 and 4.6. fade
            /// holds at 1 until fadeStart and reaches 0 at fadeStart + fadeLength, which is 2.5 to
            /// 7 s with the defaults.
            /// </summary>
            void Update()
            {
                float age = Time.time - t0;
                float grow = 1f - Mathf.Pow(1f - Mathf.Clamp01(age / 0.6f), 3f);
                float expand = 1f + 0.12f * Mathf.Clamp01((age - 0.6f) / 4f);
                float fade = Mathf.Clamp01(1f - (age - fadeStart) / fadeLength);

                foreach (Shell s in shells)
                {
                    // A destroyed shell transform is skipped, so a missing child does not stop the
                    // loop.
                    if (!s.t) continue;
                    s.t.localScale = Vector3.one * s.size * scale * grow * expand;
                    s.t.Rotate(s.axis, s.spin * Time.deltaTime, Space.World);
                    Color c = Vfx.GetTint(s.m);
                    c.a = s.alpha * fade;
                    Vfx.SetTint(s.m, c);
                }

                // The light dims linearly from age 0 and reaches zero before the shells finish
                // fading. With the defaults that is at 2.5 + 4.5 * 0.7 = 5.65 s.
                if (light) light.intensity = lightPeak * Mathf.Clamp01(1f - age / (fadeStart + fadeLength * 0.7f));
            }
        }

        /// <summary>Purple fireball eruption behind the burst-1 smoke cloud.</summary>
        public static void PurpleSkyCloud(Vector3 pos, float scale = 2.4f)
        {
            // A slow, large fireball with no bursts, faint light and long fade, wrapped in purple
            // smoke. Because startAge is 1.2, the shells begin fully grown. They fade between ages
            // 3.8 and 12.8, which is 2.6 to 11.6 s of wall time, all within the 16 s lifetime.
            GameObject go = new GameObject("CocoaSkyCloud");
            go.transform.position = pos;
            Fireball fb = go.AddComponent<Fireball>();
            fb.scale = scale;
            fb.startAge = 1.2f;
            fb.fadeStart = 3.8f;
            fb.fadeLength = 9f;
            fb.lightPeak = 5f;
            fb.lightRange = 700f;
            fb.bursts = false;

            // Smoke size and radius scale by scale / 2.4, so the default scale gives 30 to 60 size
            // and a radius of 45, and a scale of 4.8 doubles both.
            ParticleSystem smoke = Smoke(go.transform, Vector3.zero,
                new Color(0.45f, 0.12f, 0.6f, 0.55f), 25f,
                new Vector2(30f, 60f) * scale / 2.4f, new Vector2(5f, 8f), 45f * scale / 2.4f, 2f);
            // Emission is handed to StopEmittingAfter with 6 seconds. The smoke is a child of go,
            // so it is destroyed with go at 16 s.
            smoke.gameObject.AddComponent<StopEmittingAfter>().seconds = 6f;

            UnityEngine.Object.Destroy(go, 16f);
        }

        /// <summary>
        /// A default Fireball with its three bursts. The 9 s lifetime outlasts the default shells,
        /// which are fully faded by 7 s.
        /// </summary>
        public static void PurpleFireball(Vector3 pos)
        {
            GameObject go = new GameObject("CocoaFireball");
            go.transform.position = pos;
            go.AddComponent<Fireball>();
            UnityEngine.Object.Destroy(go, 9f);
        }

        /// <summary>Ground impact marker.</summary>
        public static GameObject GroundMarker(Vector3 at, float radius)
        {
            GameObject root = new GameObject("ImpactMarker");
            // Lifting the marker 0.12 units keeps its flat disc above the ground surface at the
            // point given.
            root.transform.position = at + Vector3.up * 0.12f;

            GameObject fill = new MeshBuilder()
                .Disc(Vector3.zero, Quaternion.identity, radius, GlowMat(new Color(1f, 0.15f, 0.1f, 0.22f)), 40)
                .Spawn("Fill", root.transform, false);

            // Two open cylinders 0.3 apart, one at radius and one at radius - 0.3, draw the inner
            // and outer walls of the rim. A radius of 0.3 or less gives the inner one zero or
            // negative size.
            new MeshBuilder()
                .Cylinder(Vector3.zero, Quaternion.identity, radius, radius, 0.35f,
                          GlowMat(new Color(1f, 0.25f, 0.15f, 0.75f)), 48, false)
                .Cylinder(Vector3.zero, Quaternion.identity, radius - 0.3f, radius - 0.3f, 0.35f,
                          GlowMat(new Color(1f, 0.25f, 0.15f, 0.75f)), 48, false)
                .Spawn("Ring", root.transform, false);

            // Shadow settings are applied after both spawns so they cover the fill disc and the
            // ring together.
            foreach (MeshRenderer mr in root.GetComponentsInChildren<MeshRenderer>())
            {
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
            }

            Light light = new GameObject("MarkerLight").AddComponent<Light>();
            light.transform.SetParent(root.transform, false);
            light.transform.localPosition = Vector3.up * 2f;
            light.type = LightType.Point;
            light.color = new Color(1f, 0.2f, 0.1f);
            light.range = radius * 2f;
            light.intensity = 2f;
            light.shadows = LightShadows.None;

            // MarkerPulse gets the fill transform and the light to animate. The root is destroyed
            // after 12 s unless the caller removes it earlier using the returned object.
            MarkerPulse mp = root.AddComponent<MarkerPulse>();
            mp.fill = fill.transform;
            mp.glow = light;
            UnityEngine.Object.Destroy(root, 12f);
            return root;
        }

        /// <summary>Flaming meteorite.</summary>
        public static MeteorVisual Meteor(Vector3 pos)
        {
            GameObject go = new GameObject("CocoaMeteor");
            go.transform.position = pos;

            // The rock and lava materials come from Assets.Mat rather than NewMat, so they do not
            // use the shader chosen by Unlit.
            var rock = Assets.Mat("MeteorRock", new Color(0.22f, 0.18f, 0.17f), 0.2f, null, 1f);
            var lava = Assets.Mat("MeteorLava", new Color(1f, 0.45f, 0.1f), 0.5f, new Color(1f, 0.5f, 0.1f), 5f);

            MeshBuilder mb = new MeshBuilder()
                .Ellipsoid(Vector3.zero, new Vector3(3.6f, 3.2f, 3.4f), Quaternion.identity,
                           rock, 10, 14, 0.22f, 77);

            // Lava glows out of cracks scattered over the dark rock.
            System.Random rnd = new System.Random(5);
            for (int i = 0; i < 9; i++)
            {
                Vector3 dir = new Vector3((float)rnd.NextDouble() - 0.5f,
                                          (float)rnd.NextDouble() - 0.5f,
                                          (float)rnd.NextDouble() - 0.5f).normalized;
                mb.Ellipsoid(dir * 3.1f, new Vector3(0.9f, 0.25f, 0.6f),
                             Quaternion.LookRotation(dir), lava, 5, 7, 0.1f, i);
            }
            GameObject rockGo = mb.Spawn("Rock", go.transform, false);

            // embers leaking out of the glowing cracks
            ParticleSystem trail = Vfx.Smoke(go.transform, Vector3.zero,
                new Color(1f, 0.55f, 0.15f, 0.85f), 70f, new Vector2(2f, 4.5f), new Vector2(0.5f, 1.1f), 2.5f, 1f);
            ParticleSystem smoke = Vfx.Smoke(go.transform, Vector3.zero,
                new Color(0.25f, 0.2f, 0.22f, 0.6f), 25f, new Vector2(3f, 6f), new Vector2(1.2f, 2.2f), 2.5f, 0.5f);

            Light light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.55f, 0.2f);
            light.range = 40f;
            light.intensity = 6f;
            light.shadows = LightShadows.None;

            // The returned MeteorVisual gets the rock, light and both particle systems. Nothing is
            // scheduled for destruction here, so the caller owns the meteor's lifetime.
            MeteorVisual mv = go.AddComponent<MeteorVisual>();
            mv.rock = rockGo.transform;
            mv.glow = light;
            mv.trail = trail;
            mv.smoke = smoke;
            return mv;
        }

        /// <summary>A glowing moon cookie to be telekinesed.</summary>
        public static GameObject Cookie(Vector3 pos)
        {
            // Built from one stretched ellipsoid and four spheres at x = ±0.95 and z = ±0.22, then
            // scaled 2.2 times at the world root with no parent. There is no Destroy, so the
            // caller must remove it.
            Material mat = Assets.Mat("MeteorCookie", new Color(0.9f, 0.62f, 0.3f),
                                      0.4f, new Color(1f, 0.75f, 0.35f), 2.5f);

            MeshBuilder mb = new MeshBuilder();
            mb.Ellipsoid(Vector3.zero, new Vector3(0.95f, 0.32f, 0.32f), Quaternion.identity, mat, 8, 12);
            // four rounded lumps
            foreach (float x in new[] { -1f, 1f })
                foreach (float z in new[] { -1f, 1f })
                    mb.Sphere(new Vector3(0.95f * x, 0f, 0.22f * z), 0.32f, mat, 8, 10);

            GameObject go = mb.Spawn("MeteorCookie", null);
            go.transform.position = pos;
            go.transform.localScale = Vector3.one * 2.2f;

            Light light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.8f, 0.4f);
            light.range = 16f;
            light.intensity = 4f;
            light.shadows = LightShadows.None;
            return go;
        }

        /// <summary>
        /// Returns a disabled 12-point world-space line. The caller has to fill the positions and
        /// enable it before it shows. Width tapers from 1.1 to 0.5, and colour fades from pink to
        /// purple along the line.
        /// </summary>
        public static LineRenderer Tendril()
        {
            GameObject go = new GameObject("Telekinesis");
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.positionCount = 12;
            lr.sharedMaterial = NewMat(Color.white, SoftCircle, 3065);
            lr.startWidth = 1.1f; lr.endWidth = 0.5f;
            lr.startColor = new Color(0.85f, 0.45f, 1f, 0.9f);
            lr.endColor = new Color(0.6f, 0.2f, 1f, 0.7f);
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.enabled = false;
            return lr;
        }

        public static void LightPillar(Vector3 foot, float radius, float duration)
        {
            // A 70-unit-tall cylinder that narrows from radius at the foot to 60% of it at the
            // top. ShrinkAway is given the same duration, and the object is destroyed 0.1 s after
            // that.
            GameObject go = new MeshBuilder()
                .Cylinder(Vector3.zero, Quaternion.identity, radius, radius * 0.6f, 70f,
                          GlowMat(new Color(1f, 0.92f, 0.65f, 0.35f)), 16, false)
                .Spawn("LightPillar");
            go.transform.position = foot;
            MeshRenderer mr = go.GetComponent<MeshRenderer>();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            go.AddComponent<ShrinkAway>().duration = duration;
            UnityEngine.Object.Destroy(go, duration + 0.1f);
        }

        /// <summary>Translucent spherical forcefield with a soft glow.</summary>
        public static ForcefieldBubble Forcefield(Transform follow, float radius, Color color)
        {
            // Two spheres make the bubble: a tinted inner one at alpha 0.14 and a slightly larger
            // white outer one at alpha 0.06. The light's range is 2.2 times radius. The mesh is
            // not scaled here; ForcefieldBubble receives follow, radius and both parts.
            GameObject go = new GameObject("CocoaForcefield");
            GameObject glass = new MeshBuilder()
                .Ellipsoid(Vector3.zero, Vector3.one, Quaternion.identity,
                           GlowMat(new Color(color.r, color.g, color.b, 0.14f)), 18, 28)
                .Spawn("Inner", go.transform, false);
            GameObject shell = new MeshBuilder()
                .Ellipsoid(Vector3.zero, Vector3.one * 1.04f, Quaternion.identity,
                           GlowMat(new Color(1f, 1f, 1f, 0.06f)), 18, 28)
                .Spawn("Outer", go.transform, false);
            foreach (MeshRenderer mr in go.GetComponentsInChildren<MeshRenderer>())
            {
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
            }

            Light light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.range = radius * 2.2f;
            light.intensity = 2f;
            light.shadows = LightShadows.None;

            ForcefieldBubble fb = go.AddComponent<ForcefieldBubble>();
            fb.follow = follow;
            fb.radius = radius;
            fb.inner = glass.transform;
            fb.outer = shell.transform;
            fb.glow = light;
            return fb;
        }

        /// <summary>Particles drawn inward toward a point (NetherImplosionOrb suction).</summary>
        public static void Converge(Vector3 pos, Color a, Color b, float radius, float duration)
        {
            // Particles appear on a sphere of the given radius and are pulled to its centre while
            // circling the Y axis.
            GameObject go = new GameObject("Converge");
            go.transform.position = pos;
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = false;
            // Emission stops 0.9 s, one full particle lifetime, before duration, so the last
            // particle arrives by duration. For example, a duration of 2 emits for 1.1 s, and
            // anything at or below 1 still emits for 0.1 s. Destroy at duration + 1.5 leaves a
            // margin after that.
            main.duration = Mathf.Max(0.1f, duration - 0.9f);
            main.maxParticles = 300;
            main.startLifetime = 0.9f;
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.35f, 1.1f);
            main.startColor = new ParticleSystem.MinMaxGradient(a, b);
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            var emission = ps.emission;
            emission.rateOverTime = 140f;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = radius;
            shape.radiusThickness = 0f;   // emit from the surface only

            // pull each particle inward so it travels almost the full `radius` to the centre
            // within its lifetime
            var vol = ps.velocityOverLifetime;
            vol.enabled = true;
            vol.space = ParticleSystemSimulationSpace.Local;
            vol.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            vol.y = new ParticleSystem.MinMaxCurve(0f, 0f);
            vol.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            // A particle must cover 95% of radius in its 0.9 s life. For example, a radius of 10
            // gives -10 / 0.9 * 0.95 ≈ -10.56 units/s, or 9.5 units travelled.
            vol.radial = new ParticleSystem.MinMaxCurve(-radius / 0.9f * 0.95f);

            // a slow axial spin so the shell looks alive rather than a still bubble
            vol.orbitalX = new ParticleSystem.MinMaxCurve(0f, 0f);
            vol.orbitalZ = new ParticleSystem.MinMaxCurve(0f, 0f);
            // A constant 2.5 orbital speed around the local Y axis.
            vol.orbitalY = new ParticleSystem.MinMaxCurve(2.5f, 2.5f);

            var col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.3f), new GradientAlphaKey(0.6f, 1f) });
            col.color = g;

            ParticleSystemRenderer rnd = go.GetComponent<ParticleSystemRenderer>();
            if (!sharedParticle) sharedParticle = ParticleMat(Color.white);
            rnd.sharedMaterial = sharedParticle;
            ps.Play();
            UnityEngine.Object.Destroy(go, duration + 1.5f);
        }

        /// <summary>
        /// A point light that FadeLight dims linearly to zero over duration. The object is
        /// destroyed 0.1 s after that.
        /// </summary>
        public static void Flash(Vector3 pos, Color c, float range, float intensity, float duration = 0.7f)
        {
            GameObject go = new GameObject("Flash");
            go.transform.position = pos;
            Light l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = c;
            l.range = range;
            l.intensity = intensity;
            l.shadows = LightShadows.None;
            go.AddComponent<FadeLight>().duration = duration;
            UnityEngine.Object.Destroy(go, duration + 0.1f);
        }
    }
}
