// Stand-in for the game engine's asset loading and post-processing (not the real engine): an asset
// bundle file lists scene paths and makes those scenes loadable (empty); Addressables hands out
// the assets registered under a key, each made once; post-processing volumes and profiles store
// their settings. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    // A scene bundle is a text file with one scene path per line (e.g. Assets/cocoaisland.unity).
    public partial class AssetBundle : Object
    {
        private string[] scenePaths = new string[0];

        private AssetBundle() { }

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            bundle.scenePaths = File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
            foreach (string scene in bundle.scenePaths.Select(Path.GetFileNameWithoutExtension))
                if (!SceneManager.Builders.ContainsKey(scene)) SceneManager.Builders[scene] = () => { };
            EngineLoop.Assets.Add(bundle);
            return bundle;
        }

    }
}

namespace UnityEngine.AddressableAssets
{
    public static partial class Addressables
    {
        private static readonly Dictionary<string, Func<Object>> makers = new Dictionary<string, Func<Object>>();
        private static readonly Dictionary<string, Object> made = new Dictionary<string, Object>();

        // The game's shaders are shaders named after their keys.
        static Addressables()
        {
            foreach (string key in new[] { "RoR2/Base/Shaders/HGStandard.shader", "RoR2/Base/Shaders/HGCloudRemap.shader" })
                Register(key, () => Shader.Find(key));
        }

        // The stand-in game registers its stock assets here; each is made on its first load.
        internal static void Register(string key, Func<Object> make)
        {
            makers[key] = make;
            made.Remove(key);
        }

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
        {
            string k = key?.ToString() ?? "";
            if (!made.TryGetValue(k, out Object asset) || !asset)
            {
                asset = makers.TryGetValue(k, out Func<Object> make) ? make() : null;
                if (asset) made[k] = asset;
            }
            if (asset is T result) return new AsyncOperationHandle<T>(result, AsyncOperationStatus.Succeeded);
            Debug.LogError(asset
                ? $"Addressables: the asset at key '{k}' is a {asset.GetType().Name}, not a {typeof(T).Name}."
                : $"Addressables: no asset is known for key '{k}' ({typeof(T).Name}).");
            return new AsyncOperationHandle<T>(default, AsyncOperationStatus.Failed);
        }
    }

    public partial class AssetReference
    {
        private readonly string key;
        public AssetReference() { }
        public AssetReference(string key) { this.key = key; }
        public virtual object RuntimeKey => key ?? "";
        public bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(key);
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    // Loads finish at once, so a handle is complete when it is handed out.
    public struct AsyncOperationHandle<T>
    {
        internal AsyncOperationHandle(T result, AsyncOperationStatus status) { Result = result; Status = status; }
        public T Result { get; }
        public AsyncOperationStatus Status { get; }
        public T WaitForCompletion() => Result;
    }
}

namespace UnityEngine.Rendering.PostProcessing
{
    public partial class PostProcessVolume : MonoBehaviour
    {
        public bool isGlobal;
        public float priority, weight = 1f;
        public PostProcessProfile sharedProfile;
    }

    public partial class PostProcessProfile : ScriptableObject
    {
        public List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();

        public T AddSettings<T>() where T : PostProcessEffectSettings
        {
            if (settings.Any(s => s is T)) throw new InvalidOperationException("The profile already has " + typeof(T).Name + " settings.");
            var s = ScriptableObject.CreateInstance<T>();
            s.name = typeof(T).Name;
            settings.Add(s);
            return s;
        }
    }

    // Base of every post-processing effect's settings; effects declare their parameters as fields.
    public partial class PostProcessEffectSettings : ScriptableObject
    {
        public BoolParameter enabled = new BoolParameter { value = true };
    }

    public partial class ParameterOverride<T>
    {
        public T value;
        public bool overrideState;
        public void Override(T x) { overrideState = true; value = x; }
        public static implicit operator T(ParameterOverride<T> prop) => prop.value;
    }
    [Serializable] public sealed class FloatParameter : ParameterOverride<float> { }
    [Serializable] public sealed class BoolParameter : ParameterOverride<bool> { }
    [Serializable] public sealed class ColorParameter : ParameterOverride<Color> { }
}
