// Stand-in for the mod loader (plugins, config files, logging) (not the real one).
using UnityEngine;
namespace BepInEx
{
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour { }
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class BepInPlugin : System.Attribute { public BepInPlugin(string GUID, string Name, string Version) { } }
    [System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : System.Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { }
    }
    [System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = true)]
    public class BepInIncompatibility : System.Attribute { public BepInIncompatibility(string guid) { } }
}
namespace BepInEx.Configuration
{
    public class ConfigFile { }
    public class ConfigEntry<T> { }
}
namespace BepInEx.Logging
{
    public class ManualLogSource { }
}
namespace BepInEx.Bootstrap
{
    internal static class NamespaceAnchor { }
}
