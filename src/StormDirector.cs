/*
 * Turns the arena into a purple storm and later undoes it. Start snapshots the skybox, directional
 * lights and ambient lighting, then queues the renderers under two named arena children for a
 * staggered violet dissolve. It also spawns particle cloud walls, an eye at the bottom, a
 * lightning component and a fog volume. Each Update computes a blend factor that lerps sky, suns,
 * ambient light and fog from the captured values toward purple. Intensify and Absorb add later
 * stages, and Restore starts a four-second reverse fade that brings everything back and destroys
 * the object. The fields restoreAt and absorbAt stay at -1 until their stage begins, and both the
 * sky blend and the dissolve branch on them.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using PPVolume = UnityEngine.Rendering.PostProcessing.PostProcessVolume;

namespace CocoaBoss
{
    /// <summary>
    /// Everything this component creates is parented to its transform, so the final
    /// Destroy(gameObject) removes it all in one step. The fog volume is the one exception: it is
    /// moved to the arena root first.
    /// </summary>
    public class StormDirector : MonoBehaviour
    {
        /// <summary>
        /// DeepPurple is the sky target, and Purple and Magenta are the ends of the dissolve and
        /// dust colour range. Lilac is not read in this class.
        /// </summary>
        static readonly Color DeepPurple = new Color(0.16f, 0.04f, 0.24f);
        static readonly Color Purple = new Color(0.42f, 0.12f, 0.62f);
        static readonly Color Magenta = new Color(0.95f, 0.35f, 1.0f);
        static readonly Color Lilac = new Color(0.75f, 0.55f, 1.0f);

        /// <summary>
        /// These are candidate colour properties for whatever skybox shader is active. Only the
        /// ones the material actually has are captured, so an unfamiliar shader simply gets fewer
        /// tinted properties.
        /// </summary>
        static readonly string[] SkyColorProps =
        {
            "_Tint", "_SkyTint", "_GroundColor", "_Color",
            "_SkyColor", "_HorizonColor", "_TopColor", "_BottomColor", "_SkyGradientTop", "_SkyGradientBottom"
        };

        /// <summary>
        /// This is the time Start ran. The dissolve schedule, the sky ramp and the eye light ramp
        /// are all measured from it.
        /// </summary>
        float t0;
        /// <summary>
        /// The restore fade length in seconds. Update and UpdateDissolve both divide by it, so
        /// changing it rescales the whole reverse fade.
        /// </summary>
        const float RestoreTime = 4f;

        /// <summary>
        /// sky is a private copy of the scene skybox, so tinting never edits the shared asset.
        /// originalSky is kept to hand back when restore completes.
        /// </summary>
        Material cloudMat, wispMat, sky, originalSky;
        /// <summary>
        /// Maps each skybox colour property that exists to its pre-storm value. It is the start
        /// point of every sky lerp.
        /// </summary>
        readonly Dictionary<string, Color> skyStart = new Dictionary<string, Color>();
        /// <summary>
        /// A value of -1 means the skybox has no _Exposure, and UpdateSky checks for &gt;= 0 before
        /// touching it.
        /// </summary>
        float skyExposure0 = -1f;
        /// <summary>
        /// suns, sunColor0 and sunIntensity0 are parallel arrays filled once in CaptureSky and
        /// indexed together.
        /// </summary>
        Light[] suns;
        Color[] sunColor0;
        float[] sunIntensity0;
        Color ambient0, ambientSky0, ambientEq0, ambientGround0;
        /// <summary>
        /// probePurple is precomputed once so that each frame only needs a linear blend between two
        /// probes.
        /// </summary>
        SphericalHarmonicsL2 probe0, probePurple;
        float ambientIntensity0, reflectionIntensity0;
        PPVolume fogVolume;

        static Material dustMat;
        static Texture2D cloudTex;

        Light eyeLight;
        Transform eyeCore;

        /// <summary>
        /// Stays at -1 until Restore runs. Afterwards it holds the start time of the reverse fade,
        /// which RestoreNow may backdate.
        /// </summary>
        float restoreAt = -1f;

        /// <summary>
        /// Holds the fade state of one renderer. mats are that renderer's own material instances
        /// that get tinted, and original is the shared set put back at the end. dusted keeps it to
        /// one dust puff per crossing of the midpoint, and gone marks a renderer that was switched
        /// off after fully fading.
        /// </summary>
        class Dissolver
        {
            public Renderer r;
            public Material[] mats;
            public Material[] original;
            public Color[] baseColor;
            public float start;
            public bool dusted, gone;
        }

        readonly List<Dissolver> dissolvers = new List<Dissolver>();

        /// <summary>
        /// CaptureSky must run first so the snapshot holds pre-storm values. QueueDissolve relies
        /// on t0 being set just above. Fog comes last and may stay null, which UpdateSky tolerates.
        /// </summary>
        void Start()
        {
            t0 = Time.time;
            CaptureSky();
            QueueDissolve();
            BuildStormWalls();
            BuildEye();
            gameObject.AddComponent<StormLightning>();
            TryAddFog();
        }

        void QueueDissolve()
        {
            // With no arena root, nothing is queued and the dissolve loop does nothing.
            Transform root = CocoaArena.Root;
            if (!root) return;

            List<Renderer> rs = new List<Renderer>();
            foreach (string name in new[] { "CoronaDelMar", "FloatingRocks" })
            {
                Transform t = root.Find(name);
                if (t) rs.AddRange(t.GetComponentsInChildren<Renderer>());
            }
            // The dissolve starts 0.2 s after Start and is staggered by horizontal distance from
            // the world origin, which is capped at 900. For example, a part centred 450 units out
            // starts at t0 + 0.2 + 450/900 × 3.2 = t0 + 1.8. Parts at 900 or beyond start at t0 +
            // 3.4.
            float start = t0 + 0.20f;
            foreach (Renderer r in rs)
            {
                // Particle renderers and destroyed entries are left out of the dissolve.
                if (!r || r is ParticleSystemRenderer) continue;
                Vector3 c = r.bounds.center;
                c.y = 0f;
                float dist = Mathf.Min(c.magnitude, 900f);
                // The shared materials are read before .materials, because reading .materials
                // swaps per-renderer instances into the renderer.
                Material[] orig = r.sharedMaterials;
                Material[] mats = r.materials;          // per-part instances so fades are independent
                Dissolver d = new Dissolver { r = r, mats = mats, original = orig, baseColor = new Color[mats.Length],
                                             start = start + dist / 900f * 3.2f };
                for (int i = 0; i < mats.Length; i++)
                    d.baseColor[i] = mats[i] && mats[i].HasProperty("_Color") ? mats[i].GetColor("_Color") : Color.white;
                // This replaces the distance stagger entirely rather than adding to it.
                if (r.bounds.size.x > 1500f) d.start = t0 + 3.8f;   // big water/cave sheets drain a beat later
                dissolvers.Add(d);
            }
        }

        /// <summary>
        /// A part's progress k goes from 0 at its start time to 1 after 2.6 s. From 0 to 0.55 the
        /// colour heats toward the death colour. At 0.55 a dust puff spawns and dithered fading
        /// runs from 1 to 0 until k reaches 1, when the renderer is switched off. During restore, k
        /// is capped so the same stages play backward.
        /// </summary>
        void UpdateDissolve(float now)
        {
            foreach (Dissolver d in dissolvers)
            {
                // Renderers destroyed by other code are skipped.
                if (!d.r) continue;

                if (restoreAt >= 0f)
                {
                    // rk is restore progress from 0 to 1. Once it reaches 1, each renderer gets
                    // its original shared materials back and is shown again.
                    float rk = Mathf.Clamp01((now - restoreAt) / RestoreTime);
                    if (rk >= 1f)
                    {
                        d.r.sharedMaterials = d.original;
                        d.r.enabled = true;     // was switched off when the fade finished
                        continue;
                    }
                    // Hidden renderers are switched back on as soon as restore starts, so the
                    // backward fade is visible.
                    if (d.gone) { d.gone = false; d.r.enabled = true; }
                }
                else if (d.gone) continue;

                // For example, 1 s into restore the cap is 1 − 0.25 = 0.75, so a part that had
                // fully dissolved drops back to k = 0.75 and keeps falling. A part whose start
                // time has not come yet keeps a negative k.
                float k = restoreAt >= 0f ? Mathf.Min(1f - Mathf.Clamp01((now - restoreAt) / RestoreTime),
                                                      (now - d.start) / 2.6f)
                                          : (now - d.start) / 2.6f;
                // k <= 0 means the part has not started, or has been fully reversed. During
                // restore its original materials go back immediately rather than waiting for the
                // end of the fade.
                if (k <= 0f) { if (restoreAt >= 0f) d.r.sharedMaterials = d.original; continue; }

                // hot reaches 1 at k = 0.55, the same point where dust and fading begin.
                float hot = Mathf.Clamp01(k / 0.55f);
                for (int i = 0; i < d.mats.Length; i++)
                {
                    Material m = d.mats[i];
                    if (!m) continue;

                    // i % 3 picks 0, 0.3 or 0.6 along the Purple-to-Magenta range, so neighbouring
                    // material slots glow in slightly different shades.
                    Color death = Color.Lerp(Purple, Magenta, (i % 3) * 0.3f);
                    // Each property is written only if the shader has it, so mixed shaders on one
                    // part all get whatever tint they support.
                    if (m.HasProperty("_Color")) m.SetColor("_Color", Color.Lerp(d.baseColor[i], death * 0.6f, hot));
                    if (m.HasProperty("_EmColor")) { m.SetColor("_EmColor", death); m.SetFloat("_EmPower", 2.5f * hot); }
                    if (m.HasProperty("_EmissionColor"))
                    {
                        m.EnableKeyword("_EMISSION");
                        m.SetColor("_EmissionColor", death * 2f * hot);
                    }
                    // For example, at k = 0.775 _Fade is 1 − 0.225/0.45 = 0.5. It reaches 0 at k =
                    // 1.
                    if (k > 0.55f && m.HasProperty("_Fade"))
                    {
                        m.EnableKeyword("DITHER");
                        m.SetFloat("_Fade", Mathf.Clamp01(1f - (k - 0.55f) / 0.45f));
                    }
                }

                // Going forward, the dust puff fires once on crossing 0.55. During restore,
                // dropping back below 0.55 fires a second puff and clears the flag.
                if (restoreAt < 0f)
                {
                    if (!d.dusted && k >= 0.55f) { d.dusted = true; DustFrom(d.r.bounds); }
                    if (k >= 1f) { d.gone = true; d.r.enabled = false; }
                }
                else if (d.dusted && k < 0.55f) { d.dusted = false; DustFrom(d.r.bounds); }
            }
        }

        // A puff of violet/magenta dust rising from the disintegrating part.
        void DustFrom(Bounds b)
        {
            // Size is clamped to 700×120×700, and centres farther than 700 from the world origin
            // are pulled onto that radius. For example, a 2000×50×2000 sheet becomes a 700×50×700
            // box, and its particle size is clamped at 18.
            Vector3 center = b.center;
            Vector3 size = Vector3.Min(b.size, new Vector3(700f, 120f, 700f));
            if (center.magnitude > 700f) center = center.normalized * 700f;

            GameObject go = new GameObject("DissolveDust");
            go.transform.SetParent(transform, false);
            go.transform.position = center;
            ParticleSystem dust = go.AddComponent<ParticleSystem>();
            // The new system is stopped before configuration because Unity rejects changing
            // duration while a system is playing.
            dust.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = dust.main;
            main.loop = false;
            main.duration = 1.4f;
            main.maxParticles = 260;
            main.startLifetime = new ParticleSystem.MinMaxCurve(2.5f, 4.5f);
            main.startSpeed = 0f;
            // Particle size scales with the box diagonal divided by 40, kept between 2 and 18. The
            // smallest particles are 40% of that.
            float sz = Mathf.Clamp(size.magnitude / 40f, 2f, 18f);
            main.startSize = new ParticleSystem.MinMaxCurve(sz * 0.4f, sz);
            main.startColor = new ParticleSystem.MinMaxGradient(Magenta, Purple);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = dust.emission;
            emission.rateOverTime = 180f;
            var shapeM = dust.shape;
            shapeM.shapeType = ParticleSystemShapeType.Box;
            shapeM.scale = size;
            var vel = dust.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(-2f, 2f);
            vel.y = new ParticleSystem.MinMaxCurve(4f, 14f);
            vel.z = new ParticleSystem.MinMaxCurve(-2f, 2f);
            var col = dust.colorOverLifetime;
            col.enabled = true;
            col.color = FadeInOut(0.1f, 0.6f);

            ParticleSystemRenderer dr = go.GetComponent<ParticleSystemRenderer>();
            // The dust material is static and built on first use, so it is shared by every puff
            // and every director.
            if (!dustMat) dustMat = Vfx.ParticleMat(Color.white);
            dr.sharedMaterial = dustMat;
            dr.maxParticleSize = 2f;
            dust.Play();
            // A 1.4 s burst of particles that live at most 4.5 s is gone well before 7 s. Puffs
            // are also children of this transform, so they go when it does.
            Object.Destroy(go, 7f);
        }

        void CaptureSky()
        {
            // The skybox is copied and swapped in before any colour is read, so tinting edits only
            // the copy.
            if (RenderSettings.skybox)
            {
                originalSky = RenderSettings.skybox;
                sky = new Material(RenderSettings.skybox);
                RenderSettings.skybox = sky;
                foreach (string prop in SkyColorProps)
                    if (sky.HasProperty(prop)) skyStart[prop] = sky.GetColor(prop);
                if (sky.HasProperty("_Exposure")) skyExposure0 = sky.GetFloat("_Exposure");
            }

            // Directional lights are collected once. Lights created later are not tinted or
            // restored.
            Light[] all = Object.FindObjectsOfType<Light>();
            List<Light> list = new List<Light>();
            foreach (Light l in all) if (l && l.type == LightType.Directional) list.Add(l);
            suns = list.ToArray();
            sunColor0 = new Color[suns.Length];
            sunIntensity0 = new float[suns.Length];
            for (int i = 0; i < suns.Length; i++) { sunColor0[i] = suns[i].color; sunIntensity0[i] = suns[i].intensity; }

            ambient0 = RenderSettings.ambientLight;
            ambientSky0 = RenderSettings.ambientSkyColor;
            ambientEq0 = RenderSettings.ambientEquatorColor;
            ambientGround0 = RenderSettings.ambientGroundColor;
            ambientIntensity0 = RenderSettings.ambientIntensity;
            reflectionIntensity0 = RenderSettings.reflectionIntensity;
            probe0 = RenderSettings.ambientProbe;
            probePurple = probe0;
            // The tint scales the red, green and blue channels by 0.85, 0.5 and 1.15. It is
            // applied to all 9 spherical-harmonic coefficients of each channel, shifting the probe
            // toward violet.
            Vector3 tint = new Vector3(0.85f, 0.5f, 1.15f);
            for (int c = 0; c < 3; c++)
                for (int i = 0; i < 9; i++) probePurple[c, i] = probe0[c, i] * tint[c];
        }

        /// <summary>
        /// k = 0 reproduces the captured values and k = 1 is the full storm. At full storm,
        /// exposure drops to 55%, sun intensity to 75%, and fog weight reaches 0.75.
        /// ambientIntensity and reflectionIntensity are not changed here, so Update resets them
        /// separately.
        /// </summary>
        void UpdateSky(float k)
        {
            if (sky)
            {
                foreach (KeyValuePair<string, Color> kv in skyStart)
                {
                    // Properties whose names mention Ground or Bottom go to DeepPurple. All others
                    // go to a colour 40% of the way from Purple to DeepPurple.
                    Color dst = kv.Key.Contains("Ground") || kv.Key.Contains("Bottom")
                                ? DeepPurple : Color.Lerp(Purple, DeepPurple, 0.4f);
                    sky.SetColor(kv.Key, Color.Lerp(kv.Value, dst, k));
                }
                if (skyExposure0 >= 0f) sky.SetFloat("_Exposure", Mathf.Lerp(skyExposure0, skyExposure0 * 0.55f, k));
            }

            for (int i = 0; i < suns.Length; i++)
            {
                if (!suns[i]) continue;
                suns[i].color = Color.Lerp(sunColor0[i], new Color(0.82f, 0.55f, 1f), k);
                suns[i].intensity = Mathf.Lerp(sunIntensity0[i], sunIntensity0[i] * 0.75f, k);
            }

            RenderSettings.ambientLight = Color.Lerp(ambient0, new Color(0.42f, 0.28f, 0.58f), k);
            RenderSettings.ambientSkyColor = Color.Lerp(ambientSky0, new Color(0.45f, 0.25f, 0.65f), k);
            RenderSettings.ambientEquatorColor = Color.Lerp(ambientEq0, new Color(0.35f, 0.18f, 0.5f), k);
            RenderSettings.ambientGroundColor = Color.Lerp(ambientGround0, new Color(0.3f, 0.1f, 0.45f), k);
            // The probe blends linearly between the captured probe and the tinted one.
            RenderSettings.ambientProbe = probe0 * (1f - k) + probePurple * k;

            if (fogVolume) fogVolume.weight = 0.75f * k;
        }

        void TryAddFog()
        {
            // Any failure while building the volume leaves fogVolume null, so the storm runs
            // without fog instead of aborting Start.
            try
            {
                GameObject go = new GameObject("CocoaStormFog");
                // The object is put on the game's post-process layer so the volume can take
                // effect. Its weight starts at 0 and only UpdateSky raises it.
                go.layer = LayerIndex.postProcess.intVal;
                go.transform.SetParent(transform, false);
                fogVolume = go.AddComponent<PPVolume>();
                fogVolume.isGlobal = true;
                fogVolume.priority = 50f;
                fogVolume.weight = 0f;

                PostProcessProfile profile = ScriptableObject.CreateInstance<PostProcessProfile>();
                RampFog fog = profile.AddSettings<RampFog>();
                fog.enabled.Override(true);
                fog.fogIntensity.Override(1f);
                fog.fogPower.Override(0.7f);
                fog.fogZero.Override(0f);
                fog.fogOne.Override(0.12f);
                fog.fogHeightStart.Override(0f);
                fog.fogHeightEnd.Override(100f);
                fog.fogHeightIntensity.Override(0f);
                fog.fogColorStart.Override(new Color(0.35f, 0.15f, 0.5f, 0f));
                fog.fogColorMid.Override(new Color(0.28f, 0.08f, 0.42f, 0.3f));
                fog.fogColorEnd.Override(new Color(0.2f, 0.05f, 0.3f, 0.85f));
                fog.skyboxStrength.Override(0.25f);
                fogVolume.sharedProfile = profile;
            }
            catch (System.Exception e)
            {
                Log.Warning("Storm fog unavailable: " + e.Message);
                fogVolume = null;
            }
        }

        // --- cloud layers ---

        static Texture2D CloudTex
        {
            // The texture is static and built on first access, then reused by every director.
            // Clamp wrapping keeps the transparent border from bleeding across edges.
            get
            {
                if (cloudTex) return cloudTex;
                cloudTex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
                cloudTex.wrapMode = TextureWrapMode.Clamp;
                Color32[] px = new Color32[128 * 128];
                for (int y = 0; y < 128; y++)
                    for (int x = 0; x < 128; x++)
                    {
                        float u = x / 128f, v = y / 128f;
                        float du = u * 2f - 1f, dv = v * 2f - 1f;
                        float dist = Mathf.Sqrt(du * du + dv * dv);
                        float edge = Mathf.Clamp01(1f - dist);   // radial falloff so particles stay cloud-like
                        // Four Perlin octaves are summed, each with half the amplitude and 2.1
                        // times the frequency of the one before. The sum is multiplied by a radial
                        // falloff, so corner pixels are fully transparent. For example, at the
                        // centre edge is 1, and with n = 0.5 the alpha is (0.625 − 0.25) × 2.2 =
                        // 0.825.
                        float n = 0f, amp = 0.5f, freq = 3f;
                        for (int o = 0; o < 4; o++)
                        {
                            n += Mathf.PerlinNoise(u * freq + 17.3f, v * freq + 5.1f) * amp;
                            amp *= 0.5f; freq *= 2.1f;
                        }
                        float a = Mathf.Clamp01((n * 1.25f - 0.25f) * edge * 2.2f);
                        byte shade = (byte)(200f + 55f * n);     // slight per-pixel light so volume reads under lighting
                        px[y * 128 + x] = new Color32(shade, shade, shade, (byte)(a * 255f));
                    }
                cloudTex.SetPixels32(px);
                cloudTex.Apply();
                return cloudTex;
            }
        }

        /// <summary>
        /// Builds a white gradient whose alpha rises from 0 to 1 by inEnd, holds until outStart,
        /// then falls to 0. It is used as colour over lifetime, so particles never pop in or out.
        /// </summary>
        static Gradient FadeInOut(float inEnd, float outStart)
        {
            Gradient g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, inEnd), new GradientAlphaKey(1f, outStart), new GradientAlphaKey(0f, 1f) });
            return g;
        }

        /// <summary>
        /// Builds a looping, horizontal ring of billboard particles centred on the arena at height
        /// y. The circle shape is turned 90° about X to lie flat. Orbital Y velocity within ±20% of
        /// orbital spins the ring, and vertical drift is ±1.5. Local simulation keeps the particles
        /// moving with the transform, which Absorb depends on when it moves and shrinks the layers.
        /// </summary>
        ParticleSystem Layer(string name, float y, float radius, float thickness, int max, Vector2 size,
                             float orbital, Color a, Color b, float lifetime, Material mat, float burstFrac = 0.5f)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.transform.position = CocoaArena.Center + Vector3.up * y;
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = true;
            main.duration = 10f;
            main.maxParticles = max;
            main.startLifetime = new ParticleSystem.MinMaxCurve(lifetime * 0.8f, lifetime * 1.2f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(size.x, size.y);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(a, b);
            main.simulationSpace = ParticleSystemSimulationSpace.Local;

            var emission = ps.emission;
            // An emission rate of max/lifetime holds about max particles at steady state. For
            // example, 110 particles over 22 s emit 5 per second, and a burst of 55 at 0.05 s
            // fills the ring at once.
            emission.rateOverTime = max / lifetime;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0.05f, (short)(max * burstFrac)) });

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = radius;
            // radiusThickness is the fraction of the radius that emits, measured inward from the
            // rim.
            shape.radiusThickness = thickness;
            shape.rotation = new Vector3(90f, 0f, 0f);

            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.Local;
            vel.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.y = new ParticleSystem.MinMaxCurve(-1.5f, 1.5f);
            vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.orbitalX = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.orbitalZ = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.orbitalY = new ParticleSystem.MinMaxCurve(orbital * 0.8f, orbital * 1.2f);

            var rot = ps.rotationOverLifetime;
            rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-0.2f, 0.2f);

            var col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = FadeInOut(0.15f, 0.8f);

            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.maxParticleSize = 8f;
            r.sortMode = ParticleSystemSortMode.Distance;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;

            ps.Play();
            return ps;
        }

        void BuildStormWalls()
        {
            // These materials are stored per director and created only if missing. The Layer calls
            // below and the eye reuse them.
            if (!cloudMat) cloudMat = Vfx.NewMat(Color.white, CloudTex, 3000);
            if (!wispMat) wispMat = Vfx.NewMat(Color.white, Vfx.SoftCircle, 3010);

            Color cloudA = new Color(0.14f, 0.03f, 0.22f, 0.92f);
            Color cloudB = new Color(0.3f, 0.08f, 0.42f, 0.85f);

            int wallCount = 10;
            for (int i = 0; i < wallCount; i++)
            {
                float y = 150f - i * 48f;                       // 150 down to -282
                // Walls at or above −40 get near = 0. For example, wall 6 sits at y = −138, giving
                // near ≈ 0.39, a radius of about 113 and a spin of about 0.17. Wall 9 at −282
                // narrows to a radius of about 58, so the walls form a funnel.
                float near = Mathf.InverseLerp(-40f, -290f, y);  // 0 at top, 1 at bottom
                float radius = Mathf.Lerp(150f, 55f, near);
                // Odd walls spin 15% slower than even ones, so neighbouring layers shear against
                // each other. Walls 0, 3, 6 and 9 mix in the lighter cloud colour.
                float rate = Mathf.Lerp(0.09f, 0.30f, near) * (i % 2 == 0 ? 1f : 0.85f);
                Layer("StormWall" + i, y, radius, 0.35f, 110, new Vector2(45f, 95f) * Mathf.Lerp(1f, 0.7f, near),
                      rate, cloudA, i % 3 == 0 ? cloudB : cloudA, 22f, cloudMat);
            }

            // upper wisps curling over the rim
            Layer("StormWisps", 8f, 92f, 0.25f, 90, new Vector2(10f, 24f), 0.32f,
                  new Color(0.6f, 0.3f, 0.85f, 0.35f), new Color(0.85f, 0.5f, 1f, 0.25f), 9f, wispMat, 0.3f);
            // near-rim haze
            Layer("StormWispsHigh", 60f, 110f, 0.3f, 70, new Vector2(14f, 30f), 0.26f,
                  new Color(0.5f, 0.2f, 0.75f, 0.35f), new Color(0.8f, 0.45f, 1f, 0.25f), 11f, wispMat, 0.3f);
        }

        // --- eye at the bottom of the arena ---

        void BuildEye()
        {
            // Every part of the eye hangs under one root at the storm's eye height. Update shrinks
            // that root during restore.
            Transform eye = new GameObject("StormEye").transform;
            eye.SetParent(transform, false);
            eye.position = CocoaArena.Center + Vector3.up * ArenaStorm.EyeY;

            MeshBuilder b = new MeshBuilder();
            b.Ellipsoid(Vector3.zero, new Vector3(48f, 5f, 48f), Quaternion.identity,
                        Vfx.GlowMat(new Color(0.6f, 0.15f, 0.9f, 0.85f)), 8, 32);
            b.Spawn("EyeGlow", eye).GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;

            GameObject glow = new MeshBuilder().Ellipsoid(Vector3.up * 2f, new Vector3(18f, 4f, 18f), Quaternion.identity,
                                                          Vfx.GlowMat(new Color(1f, 0.75f, 1f, 0.95f)), 8, 24).Spawn("EyeCore", eye);
            glow.GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;
            // eyeCore is kept so Update can pulse it and reach its parent, the eye root.
            eyeCore = glow.transform;

            GameObject ll = new GameObject("EyeLight");
            ll.transform.SetParent(eye, false);
            ll.transform.localPosition = Vector3.up * 40f;
            eyeLight = ll.AddComponent<Light>();
            eyeLight.type = LightType.Point;
            eyeLight.color = new Color(0.85f, 0.3f, 1f);
            eyeLight.range = 700f;
            // The light starts dark, and Update ramps it in over the first 4 s.
            eyeLight.intensity = 0f;
            eyeLight.shadows = LightShadows.None;

            // iris ring of swirling clouds inside the eye
            ParticleSystem iris = Layer("EyeIris", -324f, 70f, 0.5f, 160, new Vector2(10f, 26f), 0.70f,
                  new Color(0.95f, 0.45f, 1f, 0.8f), new Color(0.55f, 0.2f, 0.95f, 0.7f), 4f, wispMat, 0.6f);
            // Layer places the iris in world space relative to the arena. Reparenting with
            // worldPositionStays keeps that position while making it follow the eye root's scale.
            iris.transform.SetParent(eye, true);

            // inward draw toward the eye (hungry weather)
            GameObject inward = new GameObject("EyeFunnel");
            // The -90° X rotation turns the cone's local Z axis upward. Particles leave along that
            // axis at 26 to 44 units per second, and orbital Z velocity spins them around it.
            inward.transform.SetParent(eye, false);
            inward.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            ParticleSystem pull = inward.AddComponent<ParticleSystem>();
            pull.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = pull.main;
            main.loop = true;
            main.maxParticles = 420;
            main.startLifetime = new ParticleSystem.MinMaxCurve(6f, 8f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(26f, 44f);
            main.startSize = new ParticleSystem.MinMaxCurve(22f, 55f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.3f, 0.08f, 0.45f, 0.8f), new Color(0.65f, 0.25f, 0.9f, 0.6f));
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            var emission = pull.emission;
            emission.rateOverTime = 55f;
            var shape = pull.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 38f;
            shape.radius = 35f;
            var vel = pull.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.Local;
            vel.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.y = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.orbitalX = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.orbitalY = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.orbitalZ = new ParticleSystem.MinMaxCurve(0.4f, 0.6f);
            var col = pull.colorOverLifetime;
            col.enabled = true;
            col.color = FadeInOut(0.15f, 0.6f);
            ParticleSystemRenderer r = inward.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = cloudMat;
            r.maxParticleSize = 8f;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            pull.Play();
        }

        /// <summary>Blue stage 2: the storm roils faster, taller, angrier, and the corruption vortex turns on.</summary>
        bool intense;
        readonly List<Light> corruptionLights = new List<Light>();

        /// <summary>
        /// The first call builds the stage and later calls return at once. Three vortex rings at
        /// the eye height plus 12, 40 and 80 widen and slow with height. A corruption sphere is
        /// added, and two point lights are tracked in corruptionLights so Absorb can dim them and
        /// RestoreNow can switch them off.
        /// </summary>
        public void Intensify()
        {
            if (intense) return;
            intense = true;
            float y0 = ArenaStorm.EyeY;
            Color corrPurple = new Color(0.75f, 0.2f, 1f, 0.8f);
            Color corrGreen = new Color(0.35f, 1f, 0.3f, 0.75f);
            // New funnel arms spinning under the eye — green at the base blooming purple overhead.
            Layer("CorruptionVortexLow", y0 + 12f, 38f, 0.6f, 160, new Vector2(8f, 20f), 1.3f, corrGreen, corrPurple, 3f, wispMat, 0.7f);
            // Colours alternate between rings, so green and purple trade places from one level to
            // the next.
            Layer("CorruptionVortexMid", y0 + 40f, 60f, 0.5f, 160, new Vector2(12f, 28f), 0.9f, corrPurple, corrGreen, 4f, cloudMat, 0.7f);
            Layer("CorruptionVortexHigh", y0 + 80f, 85f, 0.4f, 140, new Vector2(18f, 40f), 0.6f,
                  new Color(0.2f, 0.05f, 0.3f, 0.9f), corrPurple, 6f, cloudMat, 0.7f);

            // Soft outer halo around a green core.
            Material halo = Vfx.GlowMat(new Color(0.55f, 0.15f, 0.85f, 0.18f));
            // Both spheres are built at unit scale and then enlarged by 34 as one object.
            Material core = Vfx.GlowMat(new Color(0.4f, 1f, 0.35f, 0.22f));
            GameObject corruptionGo = new MeshBuilder().Sphere(Vector3.zero, 1f, halo, 16, 24)
                .Sphere(Vector3.zero, 0.55f, core, 12, 18).Spawn("CorruptionSphere", transform);
            corruptionGo.transform.position = CocoaArena.Center + Vector3.up * (y0 + 6f);
            corruptionGo.transform.localScale = Vector3.one * 34f;
            corruptionGo.AddComponent<CorruptionPulse>();

            // Bright green/purple point lights welling up from the vortex illuminate the storm from inside.
            foreach (Color lc in new[] { new Color(0.4f, 1f, 0.30f), new Color(0.85f, 0.3f, 1f) })
            {
                // The lights start at intensity 6, which UpdateAbsorb scales down as absorption
                // progresses.
                Light ll = new GameObject("CorruptionLight").AddComponent<Light>();
                ll.transform.SetParent(transform, false);
                ll.transform.position = CocoaArena.Center + Vector3.up * (y0 + 20f);
                ll.type = LightType.Point;
                ll.color = lc;
                ll.range = 260f;
                ll.intensity = 6f;
                ll.shadows = LightShadows.None;
                corruptionLights.Add(ll);
            }

            StormLightning bolts = GetComponent<StormLightning>();
            if (bolts) bolts.eyeFocus = true;
        }

        /// <summary>
        /// absorbAt stays at -1 until Absorb runs. absorbDur is its length, never below 0.5 s.
        /// </summary>
        float absorbAt = -1f;
        float absorbDur = 6f;
        Vector3 absorbInto;
        /// <summary>
        /// Each entry records a direct child with its world position and local scale at the moment
        /// Absorb began. These are the start points of its pull toward absorbInto.
        /// </summary>
        readonly List<(Transform t, Vector3 pos, Vector3 scale)> absorbTargets = new List<(Transform, Vector3, Vector3)>();
        /// <summary>
        /// Makes sure the children are deactivated only once, when absorption completes.
        /// </summary>
        bool absorbedHidden;

        /// <summary>Blue stage 3: a dark power vacuums the eye — clouds stream toward it and the eye collapses into it.</summary>
        public void Absorb(Vector3 into, float duration)
        {
            // Ignored if absorption has already begun or restore has started. Lightning stops at
            // once.
            if (absorbAt >= 0f || restoreAt >= 0f) return;
            absorbAt = Time.time;
            absorbDur = Mathf.Max(0.5f, duration);
            absorbInto = into;
            StormLightning bolts = GetComponent<StormLightning>();
            if (bolts) bolts.enabled = false;
            // Only direct children are collected. Deeper objects follow because they inherit their
            // parent's movement and scale.
            foreach (Transform c in transform)
            {
                if (!c.GetComponent<PPVolume>())   // the fog volume holds its world position on purpose
                    absorbTargets.Add((c, c.position, c.localScale));
            }
            // Particles scale with their shrinking parents; emission stops.
            foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>())
            {
                // Hierarchy scaling makes particle sizes shrink with their parents. Turning
                // emission off means only the existing particles take part in the collapse.
                var m = ps.main;
                m.scalingMode = ParticleSystemScalingMode.Hierarchy;
                var em = ps.emission;
                em.enabled = false;
            }
        }

        /// <summary>
        /// Returns eased progress from 0 to 1, or 0 if Absorb never ran. Once restore starts, the
        /// clock freezes at restoreAt, so the value stays where it was and nothing is moved any
        /// further.
        /// </summary>
        float UpdateAbsorb()
        {
            if (absorbAt < 0f) return 0f;
            float k = Mathf.Clamp01(((restoreAt >= 0f ? restoreAt : Time.time) - absorbAt) / absorbDur);
            // Smoothstep easing: k = 0.25 gives 0.156, and k = 0.5 gives 0.5.
            float e = k * k * (3f - 2f * k);   // ease-in-out
            if (restoreAt >= 0f) return e;
            // Each target slides to absorbInto and shrinks toward zero. Scale never drops below
            // 0.1% of the original.
            foreach (var t in absorbTargets)
            {
                if (!t.t) continue;
                t.t.position = Vector3.Lerp(t.pos, absorbInto, e);
                t.t.localScale = t.scale * Mathf.Max(0.001f, 1f - e);
            }
            // Cloud and wisp alpha holds until k = 0.55, then fades out linearly by k = 1.
            foreach (Material m in new[] { cloudMat, wispMat })
                if (m) Vfx.SetTint(m, new Color(1f, 1f, 1f, 1f - Mathf.Clamp01((k - 0.55f) / 0.45f)));
            foreach (Light l in corruptionLights) if (l) l.intensity = 6f * (1f - e);

            if (k >= 1f && !absorbedHidden)
            {
                absorbedHidden = true;
                foreach (var t in absorbTargets) if (t.t) t.t.gameObject.SetActive(false);
            }
            return e;
        }

        // --- restore ---

        /// <summary>Skip the restoration fade.</summary>
        public void RestoreNow()
        {
            // Restore runs first, then restoreAt is backdated just past RestoreTime so restore
            // progress is already at 1. Calling Update directly performs the full reset and
            // destroys the object this frame. The backdating happens even when Restore had already
            // run.
            Restore();
            restoreAt = Time.time - RestoreTime - 0.01f;
            foreach (Light l in corruptionLights) if (l) l.enabled = false;
            Update();
        }

        public void Restore()
        {
            // Only the first call starts the fade. Later calls would otherwise restart the timer.
            if (restoreAt >= 0f) return;
            restoreAt = Time.time;
            StormLightning bolts = GetComponent<StormLightning>();
            if (bolts) bolts.enabled = false;
            // StopEmitting lets live particles finish their lifetimes instead of vanishing.
            foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>()) p.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            Vfx.Flash(CocoaArena.Center + Vector3.up * 30f, new Color(1f, 0.9f, 0.8f), 400f, 6f, 1.5f);
        }

        void Update()
        {
            // The dissolve runs first, and its own restore branch reads the same restoreAt.
            float now = Time.time;
            float age = now - t0;
            UpdateDissolve(now);
            // The storm blend rises over 4.5 s with smoothstep: for example, age 2.25 gives 0.5.
            float k = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / 4.5f));
            float restoreStrength = 1f;
            if (restoreAt >= 0f)
            {
                // restoreStrength falls from 1 to 0 over the restore. For example, 1 s in it is
                // 0.75, smoothstep caps k at about 0.84, and cloud and wisp alpha drop to 0.75.
                float r = Mathf.Clamp01((now - restoreAt) / RestoreTime);
                restoreStrength = 1f - r;
                k = Mathf.Min(k, Mathf.SmoothStep(0f, 1f, restoreStrength));
                foreach (Material m in new[] { cloudMat, wispMat })
                    if (m) Vfx.SetTint(m, new Color(1f, 1f, 1f, restoreStrength));
                if (r >= 1f)
                {
                    // UpdateSky(0) returns the tinted copy and the suns to their starting values.
                    // The explicit assignments after it also reset the intensity settings
                    // UpdateSky never touches.
                    UpdateSky(0f);
                    // only hand back a skybox we still own
                    if (sky && RenderSettings.skybox == sky && originalSky) RenderSettings.skybox = originalSky;
                    // The skybox is handed back only if it is still the copy this component
                    // installed.
                    RenderSettings.ambientLight = ambient0;
                    RenderSettings.ambientSkyColor = ambientSky0;
                    RenderSettings.ambientEquatorColor = ambientEq0;
                    RenderSettings.ambientGroundColor = ambientGround0;
                    RenderSettings.ambientIntensity = ambientIntensity0;
                    RenderSettings.reflectionIntensity = reflectionIntensity0;
                    RenderSettings.ambientProbe = probe0;
                    for (int i = 0; i < suns.Length; i++)
                        if (suns[i]) { suns[i].color = sunColor0[i]; suns[i].intensity = sunIntensity0[i]; }
                    // The fog is detached before the object is destroyed, so it survives with zero
                    // weight instead of being destroyed with the storm.
                    if (fogVolume) { fogVolume.weight = 0f; fogVolume.transform.SetParent(CocoaArena.Root ? CocoaArena.Root : null, true); fogVolume = null; }

                    // Storm gone: restore the captured lighting snapshot, then have the arena reapply its lighting.
                    LightingSnapshot.Restore();
                    // The arena's lighting is reapplied after the captured snapshot is restored.
                    // The object is destroyed last, and the return skips the per-frame work below.
                    CocoaArena.ReapplyLightingSoon();
                    Destroy(gameObject);
                    return;
                }
            }
            float e = UpdateAbsorb();
            // Absorption also caps the blend, so the sky returns to normal as the eye collapses.
            // Eased progress 0.6, for example, limits k to 0.4.
            k = Mathf.Min(k, 1f - e);
            restoreStrength *= 1f - e;
            UpdateSky(k);
            // Eye brightness ramps in over 4 s and pulses between 5 and 9. It is scaled by
            // restoreStrength, which also falls as absorption progresses.
            if (eyeLight) eyeLight.intensity = Mathf.Clamp01(age / 4f) * restoreStrength * (7f + Mathf.Sin(Time.time * 1.7f) * 2f);
            // During restore the whole eye root shrinks with restoreStrength, down to a minimum
            // scale of 0.01.
            if (eyeCore && restoreAt >= 0f) eyeCore.parent.localScale = Vector3.one * Mathf.Max(0.01f, restoreStrength);
            // The core breathes by ±8% around its own scale, independently of the root's scale.
            if (eyeCore) eyeCore.localScale = Vector3.one * (1f + Mathf.Sin(Time.time * 2.3f) * 0.08f);
        }
    }
}
