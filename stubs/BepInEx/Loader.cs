// Stand-in for the mod loader (not the real one): finds plugin classes in a plugin DLL, honours their attributes,
// adds them to one persistent GameObject with their Config (.cfg under <game>/BepInEx/config, written with
// sections, descriptions and defaults, read back after a user edits it), Logger (standard output) and Info.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // Set by the Chainloader just before AddComponent, which runs Awake at once; the constructor takes it.
        internal static (PluginInfo info, ConfigFile config, ManualLogSource logger) Pending;

        protected BaseUnityPlugin()
        {
            // A plugin component added outside the Chainloader keeps null Info, Config and Logger
            // in this stub; BepInEx instead reads the BepInPlugin attribute in this constructor,
            // builds them itself and throws if the attribute is missing.
            if (Pending.info == null) return;
            (Info, Config, Logger) = Pending;
            Info.Instance = this;
            Pending = default;
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// Version stays the given string here, whereas BepInEx's BepInPlugin parses it into a
        /// System.Version.
        /// </summary>
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// This stub has no constructor taking a minimum dependency version, which BepInEx's
        /// BepInDependency offers.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency)
        {
            DependencyGUID = guid;
            Flags = flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInIncompatibility : Attribute
    {
        public BepInIncompatibility(string guid) => IncompatibilityGUID = guid;

        public string IncompatibilityGUID { get; }
    }
}

namespace BepInEx.Configuration
{
    internal interface IConfigEntry
    {
        string Section { get; }
        string Key { get; }
        void Write(StringBuilder sb);
    }

    public class ConfigFile
    {
        private readonly string path;
        private readonly BepInPlugin owner;
        private readonly Dictionary<(string, string), IConfigEntry> entries = new Dictionary<(string, string), IConfigEntry>();
        // Values in the file that no Bind has claimed yet; they are kept when the file is written again.
        private readonly Dictionary<(string, string), string> unclaimed = new Dictionary<(string, string), string>();

        /// <summary>
        /// Unlike BepInEx's ConfigFile, this constructor takes no saveOnInit argument.
        /// </summary>
        public ConfigFile(string configPath, BepInPlugin ownerMetadata = null)
        {
            path = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (line.IndexOf('=') is int eq && eq > 0)
                    unclaimed[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Any T is accepted here; BepInEx throws an ArgumentException when its TOML type
            // converter cannot handle the type.
            lock (entries)
            {
                if (entries.TryGetValue((section, key), out var existing)) return (ConfigEntry<T>)existing;
                var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
                if (unclaimed.TryGetValue((section, key), out var text))
                {
                    unclaimed.Remove((section, key));
                    // A stored value that cannot be parsed silently leaves the default in this
                    // stub; BepInEx logs a warning that the value is ignored.
                    if (ConfigText.TryParse(text, typeof(T), out var read)) entry.Load((T)read);
                }
                entries[(section, key)] = entry;
                Save();
                return entry;
            }
        }

        internal void Save()
        {
            lock (entries)
            {
                var sb = new StringBuilder();
                if (owner != null)
                    sb.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").Append(owner.Version).Append('\n')
                      .Append("## Plugin GUID: ").Append(owner.GUID).Append("\n\n");
                var sections = entries.Keys.Select(k => k.Item1).Concat(unclaimed.Keys.Select(k => k.Item1))
                    .Distinct().OrderBy(s => s, StringComparer.Ordinal);
                foreach (var section in sections)
                {
                    sb.Append('[').Append(section).Append("]\n\n");
                    foreach (var e in entries.Values.Where(e => e.Section == section).OrderBy(e => e.Key, StringComparer.Ordinal))
                        e.Write(sb);
                    foreach (var u in unclaimed.Where(u => u.Key.Item1 == section).OrderBy(u => u.Key.Item2, StringComparer.Ordinal))
                        sb.Append(u.Key.Item2).Append(" = ").Append(u.Value).Append("\n\n");
                }
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, sb.ToString());
            }
        }
    }

    public sealed class ConfigEntry<T> : IConfigEntry
    {
        private readonly ConfigFile file;
        private readonly string section, key;
        private readonly T defaultValue;
        private readonly string description;
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
        {
            this.file = file;
            this.section = section;
            this.key = key;
            this.defaultValue = value = defaultValue;
            this.description = description;
        }

        string IConfigEntry.Section => section;
        string IConfigEntry.Key => key;

        // Setting a new value writes the file.
        public T Value
        {
            get => value;
            // Changing the value raises no SettingChanged event in this stub, unlike BepInEx's
            // ConfigEntry and ConfigFile.
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                file.Save();
            }
        }

        internal void Load(T read) => value = read;

        void IConfigEntry.Write(StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(description))
                foreach (var line in description.Replace("\r", "").Split('\n'))
                    sb.Append("## ").Append(line).Append('\n');
            // Enum settings get no "# Acceptable values" line here, which BepInEx writes for them.
            sb.Append("# Setting type: ").Append(typeof(T).Name).Append('\n')
              .Append("# Default value: ").Append(ConfigText.Format(defaultValue)).Append('\n')
              .Append(key).Append(" = ").Append(ConfigText.Format(value)).Append("\n\n");
        }
    }

    internal static class ConfigText
    {
        internal static string Format(object v) => v switch
        {
            null => "",
            string s => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r"),
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => v.ToString(),
        };

        internal static bool TryParse(string text, Type type, out object value)
        {
            try
            {
                if (type == typeof(string)) value = Unescape(text);
                else if (type.IsEnum) value = Enum.Parse(type, text, true);
                else value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception)
            {
                value = null;
                return false;
            }
        }

        private static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                sb.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c);
            }
            return sb.ToString();
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private static readonly object gate = new object();

        private readonly string source;

        public ManualLogSource(string sourceName) => source = sourceName;

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data)
        {
            lock (gate)
            {
                Console.Out.WriteLine("[" + level.PadRight(7) + ":" + source + "] " + data);
                Console.Out.Flush();
            }
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // The stand-in R2API modules are built in, so hard dependencies on them are met.
        private static readonly string[] provided = { "com.bepis.r2api.language", "com.bepis.r2api.prefab", "com.bepis.r2api.recalculatestats" };
        private static readonly ManualLogSource log = new ManualLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        // Loads the plugins of one DLL (in dependency order) onto the persistent manager object; returns those loaded.
        public static List<BaseUnityPlugin> LoadPlugins(string pluginDllPath, string gameRoot)
        {
            // This stub loads the plugins of one DLL it is handed, while BepInEx's chainloader
            // finds every DLL under the plugins folder by itself.
            string location = Path.GetFullPath(pluginDllPath);
            var assembly = Assembly.LoadFrom(location);
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            var found = types.Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t))
                .Select(t => (type: t, meta: t.GetCustomAttribute<BepInPlugin>())).Where(p => p.meta != null).ToList();
            if (ManagerObject == null)
            {
                log.LogInfo("Built in: " + string.Join(", ", provided));
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }

            var loaded = new List<BaseUnityPlugin>();
            var pending = new List<(Type type, BepInPlugin meta)>(found);
            bool progress = true;
            while (pending.Count > 0 && progress)
            {
                progress = false;
                foreach (var p in pending.ToList())
                {
                    var deps = p.type.GetCustomAttributes<BepInDependency>().ToList();
                    if (deps.Any(d => pending.Any(q => q.type != p.type && q.meta.GUID == d.DependencyGUID))) continue;
                    pending.Remove(p);
                    progress = true;
                    var plugin = Load(p.type, p.meta, deps, found.Select(f => f.meta.GUID).ToList(), location, gameRoot);
                    if (plugin != null) loaded.Add(plugin);
                }
            }
            foreach (var p in pending)
                log.LogError($"Could not load [{p.meta.Name} {p.meta.Version}] because its dependencies form a cycle");
            return loaded;
        }

        private static BaseUnityPlugin Load(Type type, BepInPlugin meta, List<BepInDependency> deps, List<string> found, string location, string gameRoot)
        {
            string name = $"[{meta.Name} {meta.Version}]";
            // GUIDs in provided count as present even though no plugin for them is loaded.
            var missing = deps.Where(d => d.Flags == BepInDependency.DependencyFlags.HardDependency
                                          && !provided.Contains(d.DependencyGUID) && !PluginInfos.ContainsKey(d.DependencyGUID))
                .Select(d => d.DependencyGUID).ToList();
            if (missing.Count > 0)
            {
                log.LogError($"Could not load {name} because it has missing dependencies: {string.Join(", ", missing)}");
                return null;
            }
            var clash = type.GetCustomAttributes<BepInIncompatibility>().Select(i => i.IncompatibilityGUID)
                .Where(g => provided.Contains(g) || PluginInfos.ContainsKey(g) || found.Contains(g)).ToList();
            if (clash.Count > 0)
            {
                log.LogWarning($"Skipping {name} because it is incompatible with loaded plugin(s): {string.Join(", ", clash)}");
                return null;
            }
            if (PluginInfos.ContainsKey(meta.GUID))
            {
                log.LogWarning($"Skipping {name} because a plugin with GUID {meta.GUID} is already loaded");
                return null;
            }

            log.LogInfo("Loading " + name);
            var info = new PluginInfo { Metadata = meta, Location = location };
            PluginInfos[meta.GUID] = info;
            BaseUnityPlugin.Pending = (info, new ConfigFile(Path.Combine(gameRoot, "BepInEx", "config", meta.GUID + ".cfg"), meta),
                                       new ManualLogSource(meta.Name));
            try
            {
                return (BaseUnityPlugin)ManagerObject.AddComponent(type);
            }
            catch (Exception e)
            {
                PluginInfos.Remove(meta.GUID);
                log.LogError($"Error loading {name}: {e}");
                return null;
            }
            finally
            {
                BaseUnityPlugin.Pending = default;
            }
        }
    }
}
