/*
 * Loads the mod's shared shader and scene bundle at startup and builds materials and sprites on
 * demand. Init must run before Mat, because every material is created from the HGStandard shader
 * it resolves. If the addressable load fails, Init falls back through two shader lookups by name.
 * The scene bundle is read from the plugin directory and stays null when the file is absent.
 * Materials are cached by key, so repeated requests return the same instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace CocoaBoss
{
    internal static class Assets
    {
        public const string SceneBundleFile = "cocoascene";
        public const string SceneName = "cocoaisland";

        public static AssetBundle SceneBundle;
        public static Shader HGStandard;
        /// <summary>
        /// Keyed by a name the caller chooses; the first request's color and settings win for every
        /// later call with the same key.
        /// </summary>
        private static readonly Dictionary<string, Material> materialCache = new Dictionary<string, Material>();

        public static void Init(string pluginDir)
        {
            try
            {
                HGStandard = Addressables
                    .LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader")
                    .WaitForCompletion();
            }
            catch (Exception ex)
            {
                Log.Warning("HGStandard addressable load failed: " + ex.Message);
            }
            // Unity's null check is false for both a destroyed shader and one that was never set,
            // so each fallback runs only when the step before it produced nothing.
            if (!HGStandard) HGStandard = Shader.Find("Hopoo Games/Deferred/Standard");
            if (!HGStandard) HGStandard = Shader.Find("Standard");

            string path = System.IO.Path.Combine(pluginDir, SceneBundleFile);
            if (File.Exists(path))
            {
                SceneBundle = AssetBundle.LoadFromFile(path);
            }
            else
            {
                Log.Error("Scene bundle missing at " + path + ". The arena cannot load until it is built (see SETUP.md).");
            }
        }

        /// <summary>Creates (and caches) an HGStandard material tinted for this mod.</summary>
        public static Material Mat(string key, Color color, float smoothness = 0.1f,
            Color? emission = null, float emissionPower = 1f)
        {
            // A cached material that has since been destroyed fails the truthiness test and is
            // rebuilt under the same key.
            if (materialCache.TryGetValue(key, out Material cached) && cached)
            {
                return cached;
            }
            var m = new Material(HGStandard) { name = "matCocoa_" + key };
            m.color = color;
            // Each property is set only when the shader exposes it, so the same call works on
            // HGStandard and on the fallback Standard shader.
            if (m.HasProperty("_Color")) m.SetColor("_Color", color);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smoothness);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smoothness);
            if (emission.HasValue)
            {
                // HGStandard-style properties take color and power separately, while
                // _EmissionColor has the power folded in; e.g. emission (1, 0.5, 0) with power 2
                // gives (2, 1, 0).
                if (m.HasProperty("_EmColor"))
                {
                    m.SetColor("_EmColor", emission.Value);
                    m.SetFloat("_EmPower", emissionPower);
                }
                if (m.HasProperty("_EmissionColor"))
                {
                    m.EnableKeyword("_EMISSION");
                    m.SetColor("_EmissionColor", emission.Value * emissionPower);
                }
            }
            materialCache[key] = m;
            return m;
        }

        /// <summary>Loads an embedded PNG as a sprite.</summary>
        public static Sprite LoadSprite(string resourceName)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            // Matches by suffix, ignoring case, because manifest names carry a namespace prefix;
            // the first match wins if several end the same way.
            string full = Array.Find(asm.GetManifestResourceNames(),
                n => n.EndsWith(resourceName, StringComparison.OrdinalIgnoreCase));
            if (full == null)
            {
                Log.Warning("Embedded resource " + resourceName + " not found.");
                return null;
            }
            using (Stream s = asm.GetManifestResourceStream(full))
            using (var ms = new MemoryStream())
            {
                s.CopyTo(ms);
                // The 2x2 size is only a starting size; LoadImage resizes the texture to the PNG's
                // dimensions.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                {
                    wrapMode = TextureWrapMode.Clamp
                };
                ImageConversion.LoadImage(tex, ms.ToArray());
                // The pivot is centred, and 100 pixels map to one world unit.
                return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                    new Vector2(0.5f, 0.5f), 100f);
            }
        }

        /// <summary>Loads an Addressable asset, waiting synchronously.</summary>
        public static T LoadAddressable<T>(string address) where T : UnityEngine.Object
        {
            // Blocks the calling thread until the load finishes; failures are logged and return
            // null, so callers must check the result.
            try
            {
                return Addressables.LoadAssetAsync<T>(address).WaitForCompletion();
            }
            catch (Exception ex)
            {
                Log.Error("Addressable load failed for " + address + ": " + ex.Message);
                return null;
            }
        }
    }
}
