/*
 * Records the scene's ambient, reflection, skybox and fog render settings, plus the colour,
 * intensity and on/off state of every light, into static fields, then writes them back on request.
 * Capture must run before Restore, because Restore does nothing until a capture has set the flag.
 * Restore also switches off lights that appeared after the capture if they are large enough to
 * change the scene's overall look. Both steps log a one-line summary built by Describe so the two
 * states can be compared.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace CocoaBoss
{
    /// Snapshot of the scene's render settings and lights, taken at load, so they can be
    /// restored after the arena's effects have changed them.
    internal static class LightingSnapshot
    {
        /// <summary>
        /// Holds a reference to each light with the values it had at capture; a light destroyed
        /// since then tests false and is skipped on restore.
        /// </summary>
        static readonly List<(Light light, Color color, float intensity, bool enabled)> lights = new List<(Light light, Color color, float intensity, bool enabled)>();
        /// <summary>
        /// Stays false until the first Capture, so an early Restore leaves the scene untouched.
        /// </summary>
        static bool has;
        static AmbientMode ambientMode;
        static Color ambientLight, ambientSky, ambientEq, ambientGround, fogColor;
        static float ambientIntensity, reflectionIntensity, fogDensity, fogStart, fogEnd;
        static bool fog;
        static FogMode fogMode;
        static SphericalHarmonicsL2 probe;
        static Material skybox;
        static DefaultReflectionMode reflectionMode;
        static Texture customReflection;

        public static bool Has => has;
        /// <summary>
        /// The stored ambient probe as it was at capture, not the live value.
        /// </summary>
        public static SphericalHarmonicsL2 Probe => probe;

        public static void Capture()
        {
            has = true;
            ambientMode = RenderSettings.ambientMode;
            ambientLight = RenderSettings.ambientLight;
            ambientSky = RenderSettings.ambientSkyColor;
            ambientEq = RenderSettings.ambientEquatorColor;
            ambientGround = RenderSettings.ambientGroundColor;
            ambientIntensity = RenderSettings.ambientIntensity;
            reflectionIntensity = RenderSettings.reflectionIntensity;
            probe = RenderSettings.ambientProbe;
            skybox = RenderSettings.skybox;
            reflectionMode = RenderSettings.defaultReflectionMode;
            customReflection = RenderSettings.customReflection;
            fog = RenderSettings.fog;
            fogMode = RenderSettings.fogMode;
            fogColor = RenderSettings.fogColor;
            fogDensity = RenderSettings.fogDensity;
            fogStart = RenderSettings.fogStartDistance;
            fogEnd = RenderSettings.fogEndDistance;
            // Cleared first so that a second capture replaces the earlier list instead of
            // appending duplicate entries for the same lights.
            lights.Clear();
            foreach (var l in Object.FindObjectsOfType<Light>())
                if (l) lights.Add((l, l.color, l.intensity, l.enabled));
            Log.Info($"Lighting at load: {Describe()}");
        }

        public static void Restore()
        {
            if (!has) return;
            RenderSettings.skybox = skybox;
            RenderSettings.ambientMode = ambientMode;
            RenderSettings.ambientLight = ambientLight;
            RenderSettings.ambientSkyColor = ambientSky;
            RenderSettings.ambientEquatorColor = ambientEq;
            RenderSettings.ambientGroundColor = ambientGround;
            RenderSettings.ambientIntensity = ambientIntensity;
            RenderSettings.reflectionIntensity = reflectionIntensity;
            RenderSettings.defaultReflectionMode = reflectionMode;
            RenderSettings.customReflection = customReflection;
            RenderSettings.fog = fog;
            RenderSettings.fogMode = fogMode;
            RenderSettings.fogColor = fogColor;
            RenderSettings.fogDensity = fogDensity;
            RenderSettings.fogStartDistance = fogStart;
            RenderSettings.fogEndDistance = fogEnd;
            RenderSettings.ambientProbe = probe;
            // Collects the lights just restored, so the sweep below treats only lights missing
            // from the snapshot as leftovers.
            var known = new HashSet<Light>();
            foreach (var (light, color, intensity, enabled) in lights)
                if (light) { light.color = color; light.intensity = intensity; light.enabled = enabled; known.Add(light); }
            // Lights added after the snapshot that are still on: directional or far-reaching
            // ones are switched off, except those on characters and the sky clouds.
            foreach (var l in Object.FindObjectsOfType<Light>())
            {
                if (!l || known.Contains(l) || !l.enabled) continue;
                // Lights parented under a character body, or whose name contains SkyCloud, are
                // kept whatever their type or range.
                if (l.GetComponentInParent<CharacterBody>() || l.name.Contains("SkyCloud")) continue;
                var nm = l.name;
                // Point and spot lights with range up to 80 survive, so a point light with range
                // 60 stays on; a point light with range 100, or any directional light, is switched
                // off.
                if (l.type != LightType.Directional && l.range <= 80f) continue;
                Log.Info($"Turning off leftover light '{nm}' (range {l.range:0}, intensity {l.intensity:0.0}).");
                l.enabled = false;
            }
            Log.Info($"Lighting restored: {Describe()}");
        }

        static string Describe()
        {
            var b = new System.Text.StringBuilder();
            b.Append($"mode={RenderSettings.ambientMode} intensity={RenderSettings.ambientIntensity:0.00} sky={RenderSettings.ambientSkyColor} ");
            // Logs coefficient 0 of the red, green and blue channels of the ambient probe, indexed
            // as [channel, coefficient].
            b.Append($"probe0=({RenderSettings.ambientProbe[0,0]:0.000},{RenderSettings.ambientProbe[1,0]:0.000},{RenderSettings.ambientProbe[2,0]:0.000}) ");
            b.Append($"refl={RenderSettings.reflectionIntensity:0.00} skybox={(RenderSettings.skybox ? RenderSettings.skybox.name : "none")} fog={RenderSettings.fog}");
            // Uses the same directional-or-range-over-80 test as Restore's sweep, so the log lists
            // exactly the kind of lights that sweep acts on.
            foreach (var l in Object.FindObjectsOfType<Light>())
                if (l && l.enabled && (l.type == LightType.Directional || l.range > 80f))
                    b.Append($" | {l.name}:{l.type},i={l.intensity:0.00},r={l.range:0}");
            return b.ToString();
        }
    }
}
