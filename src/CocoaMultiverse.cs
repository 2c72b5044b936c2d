/*
 * Builds two parts of a boss arena: a space backdrop that follows the camera, and a ring-shaped
 * stone platform that assembles itself. SpaceSky builds its stars, Earth (with clouds, shade and
 * halo), sun and glare once, fully transparent. FadeIn and Absorb only record start times.
 * LateUpdate turns those times into per-frame positions, scales, material alphas and ambient
 * lighting. StonePlatform.Build creates every slab, rune and the underside hidden, plus a disabled
 * floor collider. Form or FormNow enables the collider and starts a wave; Update reveals each
 * piece once the wave passes its radius and eases it up into place. In both classes a start time
 * of -1 means "not started".
 */
using System.Collections.Generic;
using BepInEx;
using EntityStates;
using EntityStates.Captain.Weapon;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace CocoaBoss
{
    public class SpaceSky : MonoBehaviour
    {
        /// <summary>
        /// LateUpdate repositions every one of these transforms each frame relative to the camera,
        /// so they move with the view.
        /// </summary>
        Transform skyT, earthT, cloudsT, shadeT, haloT, sunT, glareT;
        /// <summary>
        /// Each body gets its own material so it can be tinted on its own; the tint's alpha is what
        /// makes a body visible.
        /// </summary>
        Material skyMat, earthMat, cloudMat, shadeMat, haloMat, sunMat, glareMat;
        /// <summary>
        /// Sets the distance and size of the whole backdrop. Build overwrites this default with a
        /// value taken from the camera's far clip and clamped to 300..900.
        /// </summary>
        float R = 600f;
        float fadeAt = -1f, fadeDur = 1f;
        /// <summary>
        /// Absorb sets absorbAt once and nothing resets it, so absorption happens at most once per
        /// instance.
        /// </summary>
        float absorbAt = -1f, absorbDur = 5f;
        /// <summary>
        /// earthAbsorbFrom is recorded on the first absorbing frame, so the Earth's lerp starts
        /// from where it stood at that moment.
        /// </summary>
        Vector3 absorbInto, earthAbsorbFrom;
        static readonly Vector3 EarthDir = new Vector3(0.28f, -0.36f, 0.89f).normalized;
        // Everything here scales with R.
        float visible;
        /// <summary>
        /// Makes sure earthAbsorbFrom is captured only once, not re-read every frame while
        /// absorbing.
        /// </summary>
        bool absorbedEarth;
        /// <summary>
        /// Built lazily from the first lighting snapshot that ApplyAmbient sees; probesReady guards
        /// that one-time build.
        /// </summary>
        SphericalHarmonicsL2 probeSpace, probeVoid;
        bool probesReady;

        public static SpaceSky Create(Transform parent)
        {
            // Any exception during construction is logged and turned into a null return, so
            // callers must handle a null sky.
            try
            {
                var go = new GameObject("SpaceSky");
                go.transform.SetParent(parent, false);
                var s = go.AddComponent<SpaceSky>();
                s.Build();
                return s;
            }
            catch (System.Exception e)
            {
                Log.Warning($"Space sky failed: {e}");
                return null;
            }
        }

        void Build()
        {
            var cam = CocoaCosmos.ViewCamera();
            float far = cam ? cam.farClipPlane : 1000f;
            // Example: a far clip of 1000 gives R = 800; a far clip of 200 gives 160, which is
            // raised to 300; 1500 gives 1200, which is capped at 900.
            R = Mathf.Clamp(far * 0.8f, 300f, 900f);
            Log.Info($"Space sky radius {R:0} (camera far clip {far:0}).");

            // Every material starts with alpha 0, so nothing shows until FadeIn raises the
            // visibility.
            skyMat = Vfx.NewMat(new Color(1, 1, 1, 0f), SpaceTextures.Sky, 2600);
            // Built as a unit sphere; LateUpdate centres it on the camera and scales it by R.
            skyT = new MeshBuilder().Ellipsoid(Vector3.zero, Vector3.one, Quaternion.identity, skyMat, 32, 64, 0f).Spawn("Stars", transform, false).transform;

            haloMat = Vfx.NewMat(new Color(0.45f, 0.72f, 1f, 0f), SpaceTextures.Halo, 2605);
            haloT = Quad("EarthHalo", haloMat);

            earthMat = Vfx.NewMat(new Color(1, 1, 1, 0f), SpaceTextures.Earth, 2610);
            earthT = new MeshBuilder().Ellipsoid(Vector3.zero, Vector3.one, Quaternion.identity, earthMat, 32, 64, 0f).Spawn("Earth", transform, false).transform;
            cloudMat = Vfx.NewMat(new Color(1, 1, 1, 0f), SpaceTextures.Clouds, 2611);
            // The cloud sphere is 1.2% larger than the Earth sphere, so it wraps just outside the
            // surface.
            cloudsT = new MeshBuilder().Ellipsoid(Vector3.zero, Vector3.one * 1.012f, Quaternion.identity, cloudMat, 32, 64, 0f).Spawn("EarthClouds", transform, false).transform;
            shadeMat = Vfx.NewMat(new Color(1, 1, 1, 0f), SpaceTextures.Shade, 2612);
            shadeT = Quad("EarthShade", shadeMat);

            glareMat = Vfx.NewMat(new Color(1f, 0.92f, 0.75f, 0f), Vfx.SoftCircle, 2619);
            glareT = Quad("SunGlare", glareMat);
            sunMat = Vfx.NewMat(new Color(1f, 0.98f, 0.9f, 0f), Vfx.SoftCircle, 2620);
            sunT = Quad("Sun", sunMat);

            // Runs after all bodies are spawned, so every child renderer stops casting and
            // receiving shadows.
            foreach (var r in GetComponentsInChildren<MeshRenderer>())
            {
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
            }
            // Fixed 23-degree tilt; LateUpdate spins the Earth about world Y on top of this tilt.
            earthT.localRotation = Quaternion.Euler(23f, 0f, 0f);
        }

        Transform Quad(string name, Material m)
        {
            // The disc only supplies an object with a renderer and mesh filter. Its mesh is then
            // replaced by a 2x2 quad in local XY with 0..1 UVs, so the whole texture covers the
            // quad.
            var go = new MeshBuilder().Disc(Vector3.zero, Quaternion.Euler(-90f, 0f, 0f), 1f, m, 4).Spawn(name, transform, false);
            var mesh = new Mesh { name = name };
            mesh.SetVertices(new List<Vector3> { new Vector3(-1, -1, 0), new Vector3(1, -1, 0), new Vector3(1, 1, 0), new Vector3(-1, 1, 0) });
            mesh.SetUVs(0, new List<Vector2> { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) });
            // With this winding the front side faces local -Z. LateUpdate points +Z away from the
            // camera, so the front faces the viewer.
            mesh.SetTriangles(new[] { 0, 2, 1, 0, 3, 2 }, 0);
            mesh.RecalculateBounds();
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            return go.transform;
        }

        public void FadeIn(float duration)
        {
            // Only the first call takes effect. The 0.1 s floor keeps the division in LateUpdate
            // away from zero.
            if (fadeAt < 0f)
            {
                fadeAt = Time.time;
                fadeDur = Mathf.Max(0.1f, duration);
            }
        }

        public void Absorb(Vector3 into, float duration)
        {
            if (absorbAt >= 0f) return;
            // If the sky never faded in, the fade start is pushed 100 s into the past, so the sky
            // is fully visible on the same frame absorption begins.
            if (fadeAt < 0f) { fadeAt = Time.time - 100f; fadeDur = 0.1f; }
            absorbAt = Time.time;
            // The 0.5 s floor applies only to the sky's own timing; StarStream is given the
            // unfloored duration.
            absorbDur = Mathf.Max(0.5f, duration);
            absorbInto = into;
            // The particle shell uses 55% of R. A failure here is only logged, and the absorption
            // itself still runs.
            try { StarStream(into, R * 0.55f, duration); }
            catch (System.Exception e) { Log.Warning("Star stream failed: " + e.Message); }
        }

        // A convective chain of stars draining into the boss.
        static void StarStream(Vector3 into, float radius, float duration)
        {
            var go = new GameObject("UniverseInflow");
            go.transform.position = into;
            var ps = go.AddComponent<ParticleSystem>();
            // Cleared and stopped right after creation so the main module, including duration, can
            // be set before Play.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            const float life = 1.6f;
            var main = ps.main;
            main.loop = false;
            // Emission ends one lifetime before the absorption ends, so the last particles arrive
            // near the finish. Example: duration 5 gives 3.4 s of emission; the result never goes
            // below 0.2.
            main.duration = Mathf.Max(0.2f, duration - life);
            // At 1100 per second with a 1.6 s life, about 1760 particles are alive at once, which
            // stays under this cap.
            main.maxParticles = 2500;
            main.startLifetime = life;
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(1.5f, 5f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.75f, 0.85f, 1f), new Color(1f, 0.75f, 0.95f));
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            var em = ps.emission;
            em.rateOverTime = 1100f;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = radius;
            // A thickness of 0 makes particles spawn only on the sphere's surface, never inside
            // it.
            shape.radiusThickness = 0f;

            // They spawn on the shell and travel the radius back to the boss centre.
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.Local;
            vel.x = new ParticleSystem.MinMaxCurve(0f);
            vel.y = new ParticleSystem.MinMaxCurve(0f);
            vel.z = new ParticleSystem.MinMaxCurve(0f);
            // Inward speed is radius over lifetime, so a particle reaches the centre as it
            // expires. Example: R 600 gives radius 330 and a speed of about 206 per second.
            vel.radial = new ParticleSystem.MinMaxCurve(-radius / life);
            vel.orbitalX = new ParticleSystem.MinMaxCurve(0f);
            vel.orbitalZ = new ParticleSystem.MinMaxCurve(0f);
            // And they wind as they go - a rotating flow reads as matter falling, not particles sliding
            // along a straight line.
            vel.orbitalY = new ParticleSystem.MinMaxCurve(0.6f, 0.6f);

            var col = ps.colorOverLifetime;
            col.enabled = true;
            var g = new Gradient();
            // Alpha ramps up over the first quarter of a particle's life, holds, and drops to 0
            // over the last tenth.
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(1f, 0.9f), new GradientAlphaKey(0f, 1f) });
            col.color = g;

            var pr = go.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = Vfx.ParticleMat(Color.white);
            pr.renderMode = ParticleSystemRenderMode.Stretch;
            // In stretch mode, streak length grows with speed, so fast inward motion draws long
            // streaks.
            pr.velocityScale = 0.06f;
            pr.lengthScale = 2f;
            // The cap is a fraction of the viewport, so a particle can cover at most half the
            // screen.
            pr.maxParticleSize = 0.5f;

            ps.Play();
            // The object lives 2.5 s past the duration, longer than any particle's 1.6 s life.
            Destroy(go, duration + 2.5f);
        }

        void LateUpdate()
        {
            // Runs after Update, so placement uses the camera position for this frame.
            var cam = CocoaCosmos.ViewCamera();
            if (!cam || !skyT) return;
            var c = cam.transform.position;
            float now = Time.time;

            // Example: with fadeDur 2, one second after FadeIn the clamp gives 0.5 and SmoothStep
            // gives 0.5.
            visible = fadeAt < 0f ? 0f : Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((now - fadeAt) / fadeDur));
            // A RealmSky cover of 1 hides the sky entirely; partial cover dims it.
            visible *= 1f - RealmSky.Cover;
            // Absorption progress, smoothed.
            float ak = absorbAt < 0f ? 0f : Mathf.Clamp01((now - absorbAt) / absorbDur);
            // Smoothstep of ak. Example: ak 0.25 gives vk 0.156; ak 0.5 gives 0.5.
            float vk = ak * ak * (3f - 2f * ak);

            skyT.position = c;
            skyT.localScale = Vector3.one * R;
            // As vk goes to 1 the star colour darkens to black, while alpha still follows
            // visibility.
            Vfx.SetTint(skyMat, new Color(1f - vk, 1f - vk, 1f - vk, visible));

            // Earth is the nearer body: it projects to a larger disc than the Sun and stays inside the
            // camera's far plane.
            float earthR = R * 0.24f;
            // Example: R 600 places the Earth 432 from the camera with radius 144, so its far side
            // is at 576.
            Vector3 earthPos = c + EarthDir * (R * 0.72f);
            float earthScale = 1f;
            if (absorbAt >= 0f)
            {
                if (!absorbedEarth)
                {
                    absorbedEarth = true;
                    earthAbsorbFrom = earthPos;
                }
                // The Earth finishes at 85% of the absorb duration. Squaring k makes it start
                // slowly and then speed up. Example: with absorbDur 5, at 2.125 s sk is 0.25, so
                // the Earth has moved a quarter of the way at 75% size.
                float k = Mathf.Clamp01((now - absorbAt) / (absorbDur * 0.85f));
                float sk = k * k;
                earthPos = Vector3.Lerp(earthAbsorbFrom, absorbInto, sk);
                // The floor stops the scale from reaching zero.
                earthScale = Mathf.Max(0.001f, 1f - sk);
            }
            earthT.position = earthPos;
            earthT.localScale = Vector3.one * earthR * earthScale;
            // Turns 1.2 degrees per second, added on top of the fixed tilt.
            earthT.Rotate(0f, 1.2f * Time.deltaTime, 0f, Space.World);
            cloudsT.position = earthPos;
            cloudsT.localScale = Vector3.one * earthR * earthScale;
            // Derived from the Earth's rotation plus an extra time-based turn, so the clouds drift
            // slowly against the surface.
            cloudsT.rotation = earthT.rotation * Quaternion.Euler(0f, Time.time * 0.6f, 0f);

            // Both quads face along the camera-to-Earth line, so they always present a full disc
            // to the viewer.
            Quaternion toward = Quaternion.LookRotation(earthPos - c, Vector3.up);
            shadeT.position = earthPos;
            shadeT.rotation = toward;
            // The shade quad is 0.2% wider than the Earth and the halo 22% wider, so the halo rims
            // the planet.
            shadeT.localScale = Vector3.one * earthR * 1.002f * earthScale;
            haloT.position = earthPos;
            haloT.rotation = toward;
            haloT.localScale = Vector3.one * earthR * 1.22f * earthScale;
            // All Earth layers are hidden once absorption completes (ak reaches 1). Until then
            // they stay visible while they shrink.
            var ek = visible * (absorbAt >= 0f && ak >= 1f ? 0f : 1f);
            Vfx.SetTint(earthMat, new Color(1, 1, 1, ek));
            Vfx.SetTint(cloudMat, new Color(1, 1, 1, ek * 0.9f));
            Vfx.SetTint(shadeMat, new Color(1, 1, 1, ek));
            Vfx.SetTint(haloMat, new Color(0.45f, 0.72f, 1f, ek * 0.75f));

            Vector3 sunDir = SunDirection();
            // The sun sits at 0.85R. Its quad is 0.035R and its glare 0.16R, so the glare spreads
            // well past the disc.
            Vector3 sunPos = c + sunDir * (R * 0.85f);
            Quaternion sunRot = Quaternion.LookRotation(sunPos - c, Vector3.up);
            sunT.position = sunPos;
            sunT.rotation = sunRot;
            sunT.localScale = Vector3.one * R * 0.035f;
            glareT.position = sunPos;
            glareT.rotation = sunRot;
            glareT.localScale = Vector3.one * R * 0.16f;
            // The sun and glare fade out as vk rises, in step with the darkening stars.
            Vfx.SetTint(sunMat, new Color(1f, 0.98f, 0.9f, visible * (1f - vk)));
            // The glare should look like light in the sky.
            Vfx.SetTint(glareMat, new Color(1f, 0.92f, 0.75f, visible * 0.35f * (1f - vk)));

            ApplyAmbient(visible, vk);
        }

        // Aim at the scene's own directional light, ignoring lights that belong to characters.
        static Vector3 SunDirection()
        {
            // The first enabled directional light not under a CharacterBody is used. Negating its
            // forward gives the direction toward the light.
            foreach (var l in Object.FindObjectsOfType<Light>())
                if (l && l.type == LightType.Directional && l.enabled && !l.GetComponentInParent<CharacterBody>())
                    return -l.transform.forward;
            // Fallback direction when the scene has no matching light.
            return new Vector3(-0.4f, 0.55f, 0.7f).normalized;
        }

        // Above the fight the ambient probe is built from the arena's lighting snapshot, tinted toward
        // cool space light and, as the Void takes over, toward purple.
        void ApplyAmbient(float vis, float voidK)
        {
            // With no visibility, no snapshot or any realm cover, the ambient settings are left
            // untouched this frame.
            if (vis <= 0.001f || !LightingSnapshot.Has || RealmSky.Cover > 0.001f) return;
            if (!probesReady)
            {
                // Flagged before building, so the probes come from the first snapshot only; later
                // snapshot changes are not picked up.
                probesReady = true;
                var baked = LightingSnapshot.Probe;
                probeSpace = baked;
                probeVoid = baked;
                Vector3 darkTint = new Vector3(0.72f, 0.78f, 1f);
                Vector3 voidTint = new Vector3(0.42f, 0.32f, 0.6f);
                // An L2 probe has 3 colour channels of 9 coefficients each. Scaling every
                // coefficient of a channel tints all of its light by that factor.
                for (int ch = 0; ch < 3; ch++)
                    for (int i = 0; i < 9; i++)
                    {
                        probeSpace[ch, i] = baked[ch, i] * darkTint[ch];
                        probeVoid[ch, i] = baked[ch, i] * voidTint[ch];
                    }
            }
            var probe = probeSpace * (1f - voidK) + probeVoid * voidK;
            // This blends from the ambient currently set, which includes this method's own output
            // from the last frame. At partial visibility it moves toward the target each frame
            // rather than holding a fixed mix.
            RenderSettings.ambientProbe = RenderSettings.ambientProbe * (1f - vis) + probe * vis;
            // The flat ambient colour shifts from blue-grey to dark purple as the Void takes over.
            var flat = Color.Lerp(new Color(0.32f, 0.36f, 0.48f), new Color(0.2f, 0.14f, 0.3f), voidK);
            RenderSettings.ambientLight = Color.Lerp(RenderSettings.ambientLight, flat, vis);
            RenderSettings.ambientSkyColor = Color.Lerp(RenderSettings.ambientSkyColor, flat, vis);
            RenderSettings.ambientEquatorColor = Color.Lerp(RenderSettings.ambientEquatorColor, flat * 0.8f, vis);
            RenderSettings.ambientGroundColor = Color.Lerp(RenderSettings.ambientGroundColor, flat * 0.5f, vis);
        }
    }

public class StonePlatform : MonoBehaviour
    {
        /// <summary>
        /// Ring boundary radii: 0..13 is the centre disc, followed by eight rings out to the rim at
        /// 120.
        /// </summary>
        static readonly float[] Rings = { 0f, 13f, 26f, 40f, 55f, 70f, 85f, 100f, 112f, 120f };

        /// <summary>
        /// Pieces start hidden. r is the wave radius that reveals the piece, rest is its final
        /// local position, and shownAt stays -1 until it is revealed.
        /// </summary>
        class Piece
        {
            public Transform t;
            public float r;
            public Vector3 rest;
            public float shownAt = -1f;
        }

        readonly List<Piece> pieces = new List<Piece>();
        /// <summary>
        /// Stays disabled until Form, so nothing can stand on the platform before it forms.
        /// </summary>
        MeshCollider floor;
        /// <summary>
        /// speed is how many units per second the reveal front advances.
        /// </summary>
        float formAt = -1f, speed = 90f;
        Vector3 from;
        /// <summary>
        /// Set once every piece has settled; after that Update returns immediately.
        /// </summary>
        bool done;

        public static StonePlatform Build(Transform parent)
        {
            var go = new GameObject("StonePlatform");
            go.transform.SetParent(parent, false);
            // Placed at the arena centre; Construct builds everything relative to this point.
            go.transform.position = CocoaArena.Center;
            var sp = go.AddComponent<StonePlatform>();
            sp.Construct();
            return sp;
        }

        void Construct()
        {
            // Three stone greys for the slabs, plus grout, runes and the underside.
            var stoneA = Assets.Mat("CosmicStoneA", new Color(0.56f, 0.56f, 0.60f), 0.18f);
            var stoneB = Assets.Mat("CosmicStoneB", new Color(0.46f, 0.47f, 0.52f), 0.14f);
            var stoneC = Assets.Mat("CosmicStoneC", new Color(0.63f, 0.61f, 0.60f), 0.20f);
            var grout = Assets.Mat("CosmicGrout", new Color(0.12f, 0.12f, 0.15f), 0.05f);
            var rune = Assets.Mat("CosmicRune", new Color(0.62f, 0.86f, 1f), 0.6f,
                new Color(0.55f, 0.82f, 1f), 3.2f);
            var stoneD = Assets.Mat("CosmicUnderside", new Color(0.30f, 0.29f, 0.32f), 0.08f);

            // A fixed seed gives the same slab drops on every build.
            var rng = new System.Random(4242);
            int worldLayer = RoR2.LayerIndex.world.intVal;
            // Ring slabs: a disc at the centre, then rings of curved slabs.
            for (int ri = 0; ri < Rings.Length - 1; ri++)
            {
                float r0 = Rings[ri], r1 = Rings[ri + 1];
                float rm = (r0 + r1) * 0.5f;
                // Slabs are sized for about 13 units of arc at the mid radius, with at least 6.
                // Example: ring 13..26 has rm 19.5, circumference 122.5, so 9 slabs.
                int n = ri == 0 ? 1 : Mathf.Max(6, Mathf.RoundToInt(2f * Mathf.PI * rm / 13f));
                for (int i = 0; i < n; i++)
                {
                    // Materials cycle with ring and index, so neighbouring slabs and rings differ.
                    var m = (ri + i) % 3 == 0 ? stoneA : (ri + i) % 3 == 1 ? stoneB : stoneC;
                    var mb = new MeshBuilder();
                    // Each slab sinks a random 0..0.06, giving an uneven surface.
                    float drop = -(float)rng.NextDouble() * 0.06f;
                    if (ri == 0)
                    {
                        mb.Disc(new Vector3(0, drop, 0), Quaternion.identity, r1 - 0.12f, m, 28);
                    }
                    else
                    {
                        // Angular gap that leaves 0.12 on each side at the middle radius.
                        float gap = 0.12f / rm;
                        float a0 = i * 2f * Mathf.PI / n + gap;
                        float a1 = (i + 1) * 2f * Mathf.PI / n - gap;
                        var outer = new List<Vector3>();
                        var inner = new List<Vector3>();
                        var outerLow = new List<Vector3>();
                        var innerLow = new List<Vector3>();
                        // Six points per edge follow the arc, so the slab curves with the ring.
                        for (int k = 0; k <= 5; k++)
                        {
                            float a = Mathf.Lerp(a0, a1, k / 5f);
                            var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                            // The list named outer holds the smaller radius r0 and inner holds the
                            // larger r1, each inset by 0.12.
                            outer.Add(dir * (r0 + 0.12f) + Vector3.up * drop);
                            inner.Add(dir * (r1 - 0.12f) + Vector3.up * drop);
                            // Copies of each edge 0.5 lower, used to close the slab's sides.
                            outerLow.Add(dir * (r0 + 0.12f) + Vector3.up * (drop - 0.5f));
                            innerLow.Add(dir * (r1 - 0.12f) + Vector3.up * (drop - 0.5f));
                        }
                        mb.Strip(inner, outer, m); // top
                        // This wall stands at r1, the slab's larger radius.
                        mb.Strip(innerLow, inner, m); // outer face
                        // Only the outermost ring, 112..120, adds a second grout strip on that rim
                        // wall.
                        if (ri == Rings.Length - 2)
                            mb.Strip(innerLow, inner, grout, false); // faces outward over the cliff
                    }
                    var go = mb.Spawn($"Slab{ri}_{i}", transform, false);
                    go.GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.On;
                    // The centre disc reveals at radius 0, so it appears first; ring slabs reveal
                    // when the front reaches their inner radius.
                    AddPiece(go.transform, ri == 0 ? 0f : r0);
                }
            }

            // Outer and inner rune rings, made of arcs with gaps between them.
            foreach (var spec in new[] { new { r = 108.5f, w = 1.0f, n = 36 }, new { r = 13.8f, w = 0.5f, n = 12 } })
            {
                for (int i = 0; i < spec.n; i++)
                {
                    // Each arc fills 76% of its angular slot, leaving a gap before the next arc.
                    float a0 = (i + 0.12f) * 2f * Mathf.PI / spec.n;
                    float a1 = (i + 0.88f) * 2f * Mathf.PI / spec.n;
                    var inner = new List<Vector3>();
                    var outer = new List<Vector3>();
                    for (int k = 0; k <= 3; k++)
                    {
                        float a = Mathf.Lerp(a0, a1, k / 3f);
                        var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                        // Set at 0.03, above every slab top (0 to -0.06), so the runes sit on the
                        // stone.
                        inner.Add(dir * (spec.r - spec.w) + Vector3.up * 0.03f);
                        outer.Add(dir * (spec.r + spec.w) + Vector3.up * 0.03f);
                    }
                    var m = new MeshBuilder().Strip(outer, inner, rune);
                    var go = m.Spawn("Rune", transform, false);
                    go.GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;
                    AddPiece(go.transform, spec.r - spec.w);
                }
            }

            // Underside cone converging far below the main altitude.
            var under = new MeshBuilder();
            // Grout cap 0.35 below the top, just under the slab undersides, covering the
            // platform's full width.
            under.Disc(new Vector3(0, -0.35f, 0), Quaternion.identity, Rings[Rings.Length - 1] - 0.05f, grout, 64);
            // The profile (radius, height) runs from the rim down to almost a point at 56 below.
            under.Lathe(Vector3.zero, new[]
            {
                new Vector2(119.8f, -0.4f), new Vector2(118f, -3f), new Vector2(110f, -9f),
                new Vector2(92f, -18f), new Vector2(68f, -28f), new Vector2(42f, -38f),
                new Vector2(18f, -48f), new Vector2(2f, -56f),
            }, stoneD, 48, 0.07f);
            var undersideGo = under.Spawn("Underside", transform, false);
            // The underside appears when the wave passes radius 30.
            AddPiece(undersideGo.transform, 30f);

            // Floor collider: a convex 48-sided slab, 2 deep, around the platform's edge.
            var colGo = new GameObject("PlatformFloor");
            colGo.layer = worldLayer;
            colGo.transform.SetParent(transform, false);
            var verts = new List<Vector3>();
            int seg = 48;
            // Pushes the vertices out so each flat edge of the 48-gon lies at PlatformRadius; the
            // corners end up about 0.2% farther out.
            float outerR = CocoaCosmos.PlatformRadius / Mathf.Cos(Mathf.PI / seg);
            for (int i = 0; i < seg; i++)
            {
                float a = i * 2f * Mathf.PI / seg;
                var outward = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * outerR;
                verts.Add(outward);
                // Even indices are top vertices and odd indices are the matching points 2 below.
                verts.Add(outward + Vector3.down * 2f);
            }
            var tris = new List<int>();
            for (int i = 0; i < seg; i++)
            {
                // The modulo wraps the last segment back to vertex pair 0, closing the side wall.
                int a = i * 2, aX = (i + 1) % seg * 2;
                tris.AddRange(new[] { a, aX, a + 1, a + 1, aX, aX + 1 });
                // Fans from vertices 0 and 1 cover the top and bottom caps with 46 triangles each.
                if (i > 0 && i < seg - 1)
                {
                    tris.AddRange(new[] { 0, aX, a });
                    tris.AddRange(new[] { 1, a + 1, aX + 1 });
                }
            }
            var cm = new Mesh { name = "PlatformFloor" };
            cm.SetVertices(verts);
            cm.SetTriangles(tris, 0);
            cm.RecalculateBounds();
            cm.RecalculateNormals();
            floor = colGo.AddComponent<MeshCollider>();
            floor.convex = true;
            floor.sharedMesh = cm;
            // The floor is disabled and every piece hidden until Form runs.
            floor.enabled = false;
            foreach (var p in pieces)
                p.t.gameObject.SetActive(false);
        }

        void AddPiece(Transform t, float r)
        {
            pieces.Add(new Piece { t = t, r = r, rest = t.localPosition });
        }

        public void Form(Vector3 center, float waveSpeed)
        {
            // Only the first call counts. The collider becomes solid at once, even while pieces
            // are still rising.
            if (formAt >= 0f) return;
            formAt = Time.time;
            speed = Mathf.Max(1f, waveSpeed);
            from = center;
            SetSolid(true);
        }

        // Every piece up at once, and solid.
        public void FormNow()
        {
            // If the platform has not formed, this starts it; then formAt moves 1000 s back, so on
            // the next Update the front is past every piece's radius.
            if (formAt < 0f) Form(CocoaArena.Center, 1000f);
            formAt = Time.time - 1000f;
        }

        void SetSolid(bool on)
        {
            if (floor)
            {
                floor.enabled = on;
                // Syncs transforms so the newly enabled collider is used by physics queries right
                // away.
                Physics.SyncTransforms();
            }
        }

        void Update()
        {
            if (formAt < 0f || done) return;
            // The front radius grows linearly. Example: at speed 90, after 0.5 s it reaches 45,
            // revealing every piece with r up to 45.
            float front = (Time.time - formAt) * speed;
            bool allShown = true;
            foreach (var p in pieces)
            {
                // Pieces whose objects were destroyed are skipped.
                if (!p.t) continue;
                if (p.shownAt < 0f)
                {
                    if (front < p.r) { allShown = false; continue; }
                    p.shownAt = Time.time;
                    p.t.gameObject.SetActive(true);
                }
                // Rise from below, settling over a fraction of a second, no spin.
                float k = Mathf.Clamp01((Time.time - p.shownAt) / 0.45f);
                // An ease-out curve. Example: halfway through the 0.45 s rise, ease is 0.75, so
                // the piece is 1.75 below rest.
                float ease = 1f - (1f - k) * (1f - k);
                p.t.localPosition = p.rest + Vector3.down * 7f * (1f - ease);
                if (k < 1f) allShown = false;
            }
            // Only when every remaining piece has fully risen does Update stop for good.
            if (allShown) done = true;
        }
    }
}
