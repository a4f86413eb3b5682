// Stand-in for the BepInEx loader: BaseUnityPlugin, BepInPlugin/BepInDependency, PluginInfo, Paths, logging
// (ManualLogSource → UnityEngine.Debug), configuration (ConfigFile reading and writing its .cfg, ConfigEntry<T>,
// TomlTypeConverter, KeyboardShortcut) and Bootstrap.Chainloader, which loads the [BepInPlugin] classes of a folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name;
            this.Version = System.Version.TryParse(Version, out Version v) ? v : new Version(0, 0);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1 }
        public string DependencyGUID { get; protected set; }
        public DependencyFlags Flags { get; protected set; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID; this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; } = Array.Empty<BepInDependency>();
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
    }

    public static class Paths
    {
        public static string PluginPath { get; internal set; }
        public static string ConfigPath { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            // A class with no [BepInPlugin] gets metadata made from its type name in this stub;
            // BepInEx instead throws when such a plugin is constructed.
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>() ?? new BepInPlugin(GetType().FullName, GetType().Name, "0.0.0");
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info) || info.Instance != null)
                info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            info.Instance = this;
            Info = info;
            Logger = Logging.Logger.CreateLogSource(metadata.Name);
            // When Chainloader.Start has not set Paths.ConfigPath, the .cfg goes to a config
            // folder beside the plugin's assembly; BepInEx always places it under its own config
            // path.
            string configFolder = Paths.ConfigPath ?? Path.Combine(Path.GetDirectoryName(info.Location) ?? ".", "config");
            Config = new ConfigFile(Path.Combine(configFolder, metadata.GUID + ".cfg"), false, metadata);
        }
    }
}

namespace BepInEx.Logging
{
    [Flags] public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            string line = $"[{level}:{SourceName}] {data}";
            // Messages go straight to the Unity log, with the level written into the text; BepInEx
            // instead passes them to its registered log listeners, such as its console and disk
            // log.
            if ((level & (LogLevel.Fatal | LogLevel.Error)) != 0) UnityEngine.Debug.LogError(line);
            else if ((level & LogLevel.Warning) != 0) UnityEngine.Debug.LogWarning(line);
            else UnityEngine.Debug.Log(line);
        }
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }

    public static class Logger
    {
        private static readonly Dictionary<string, ManualLogSource> sources = new Dictionary<string, ManualLogSource>();
        public static ManualLogSource CreateLogSource(string sourceName)
        {
            // This stub caches one source per name and returns it again; BepInEx's CreateLogSource
            // makes a new source on every call.
            if (!sources.TryGetValue(sourceName, out ManualLogSource source)) sources[sourceName] = source = new ManualLogSource(sourceName);
            return source;
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section ?? "").GetHashCode() * 31 + (Key ?? "").GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, params object[] tags) { Description = description ?? ""; Tags = tags ?? Array.Empty<object>(); }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile; Definition = definition; SettingType = settingType; DefaultValue = defaultValue;
            Description = description ?? ConfigDescription.Empty;
        }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e) { UnityEngine.Debug.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}"); }
        }

        internal void Write(StringBuilder text)
        {
            if (!string.IsNullOrEmpty(Description.Description)) text.AppendLine("## " + Description.Description.Replace("\n", "\n## "));
            text.AppendLine("# Setting type: " + SettingType.Name);
            text.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            text.AppendLine($"{Definition.Key} = {GetSerializedValue()}");
        }

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        public event EventHandler SettingChanged;
        private T typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            typedValue = defaultValue;
            configFile.SettingChanged += (sender, args) => { if (args.ChangedSetting == this) SettingChanged?.Invoke(sender, args); };
        }

        public T Value
        {
            get => typedValue;
            set
            {
                // No acceptable-value clamping happens before this comparison, because this stub's
                // ConfigDescription has no AcceptableValues; BepInEx clamps the value first.
                if (Equals(typedValue, value)) return;
                typedValue = value;
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> orphanedEntries = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin ownerMetadata;
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            this.ownerMetadata = ownerMetadata;
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public void Reload()
        {
            orphanedEntries.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int split = line.IndexOf('=');
                if (split < 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                string value = line.Substring(split + 1).Trim();
                if (entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                else orphanedEntries[definition] = value;
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            var text = new StringBuilder();
            if (ownerMetadata != null)
            {
                text.AppendLine($"## Settings file was created by plugin {ownerMetadata.Name} v{ownerMetadata.Version}");
                text.AppendLine($"## Plugin GUID: {ownerMetadata.GUID}");
                text.AppendLine();
            }
            var all = entries.Keys.Select(k => (k, entries[k].GetSerializedValue(), entries[k]))
                .Concat(orphanedEntries.Select(o => (o.Key, o.Value, (ConfigEntryBase)null)));
            foreach (var group in all.GroupBy(e => e.Item1.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.AppendLine($"[{group.Key}]");
                foreach (var (definition, value, entry) in group)
                {
                    text.AppendLine();
                    if (entry != null) entry.Write(text);
                    else text.AppendLine($"{definition.Key} = {value}");
                }
                text.AppendLine();
            }
            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T))) throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
            if (entries.TryGetValue(configDefinition, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            entries[configDefinition] = entry;
            if (orphanedEntries.TryGetValue(configDefinition, out string stored))
            {
                bool save = SaveOnConfigSet;
                SaveOnConfigSet = false;
                entry.SetSerializedValue(stored);
                SaveOnConfigSet = save;
                orphanedEntries.Remove(configDefinition);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
            if (SaveOnConfigSet) Save();
        }
    }

    public static class TomlTypeConverter
    {
        public static bool CanConvert(Type type) =>
            type == typeof(string) || type == typeof(bool) || type.IsEnum || type == typeof(KeyboardShortcut) || type == typeof(Color)
            || type == typeof(int) || type == typeof(uint) || type == typeof(long) || type == typeof(ulong) || type == typeof(short)
            || type == typeof(ushort) || type == typeof(byte) || type == typeof(sbyte) || type == typeof(float) || type == typeof(double) || type == typeof(decimal);

        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string)) return Escape((string)value ?? "");
            if (valueType == typeof(bool)) return ((bool)value).ToString().ToLowerInvariant();
            if (valueType == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            if (valueType == typeof(Color)) { Color c = (Color)value; return $"{Hex(c.r)}{Hex(c.g)}{Hex(c.b)}{Hex(c.a)}"; }
            if (valueType.IsEnum) return value.ToString();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            if (valueType == typeof(Color))
            {
                string h = value.TrimStart('#');
                float Part(int i) => h.Length >= i * 2 + 2 ? Convert.ToInt32(h.Substring(i * 2, 2), 16) / 255f : 1f;
                return new Color(Part(0), Part(1), Part(2), Part(3));
            }
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }

        private static string Hex(float f) => Mathf.RoundToInt(Mathf.Clamp01(f) * 255f).ToString("X2");
        private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
        private static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 >= s.Length) { sb.Append(s[i]); continue; }
                char n = s[++i];
                sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
            }
            return sb.ToString();
        }
    }

    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();
        private readonly KeyCode[] allKeys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            allKeys = new[] { mainKey }.Concat((modifiers ?? Array.Empty<KeyCode>()).Where(k => k != mainKey && k != KeyCode.None).Distinct()).ToArray();
        }

        public KeyCode MainKey => allKeys != null && allKeys.Length > 0 ? allKeys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => allKeys?.Skip(1) ?? Enumerable.Empty<KeyCode>();

        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                KeyCode[] keys = str.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
                return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }
            catch (ArgumentException e)
            {
                UnityEngine.Debug.LogError("Failed to read keybind from settings: " + e.Message);
                return Empty;
            }
        }

        public string Serialize() => allKeys == null ? "" : string.Join(" + ", allKeys.Select(k => k.ToString()));

        private bool ModifiersHeld() => Modifiers.All(Input.GetKey);
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();

        public override string ToString() => MainKey == KeyCode.None ? "Not set" : Serialize();
        public override bool Equals(object obj) => obj is KeyboardShortcut other && MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override int GetHashCode() => MainKey == KeyCode.None ? 0 : Serialize().GetHashCode();
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// These GUIDs are entered as loaded plugins with no instance, so hard dependencies on them
        /// pass; the real Chainloader lists only plugins it has found and loaded.
        /// </summary>
        private static readonly string[] standInLibraries =
        {
            "com.bepis.r2api", "com.bepis.r2api.prefab", "com.bepis.r2api.damagetype", "com.bepis.r2api.recalculatestats",
            "com.bepis.r2api.tempvisualeffect", "___riskofthunder.RoR2BepInExPack",
        };

        private static Assembly Resolve(object sender, ResolveEventArgs args)
        {
            string name = new AssemblyName(args.Name).Name;
            Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
            if (loaded != null) return loaded;
            string path = Paths.PluginPath == null ? null : Path.Combine(Paths.PluginPath, name + ".dll");
            return path != null && File.Exists(path) ? Assembly.LoadFrom(path) : null;
        }

        private static Assembly Load(string path)
        {
            string name = AssemblyName.GetAssemblyName(path).Name;
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(path);
        }

        public static void Start(string pluginFolder)
        {
            Paths.PluginPath = Path.GetFullPath(pluginFolder);
            if (Paths.ConfigPath == null) Paths.ConfigPath = Path.GetFullPath(Path.Combine(Paths.PluginPath, "..", "config"));
            AppDomain.CurrentDomain.AssemblyResolve -= Resolve;
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
            string ownLocation = typeof(Chainloader).Assembly.Location;
            foreach (string guid in standInLibraries)
                if (!PluginInfos.ContainsKey(guid))
                    PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, guid, "1.0.0"), Location = ownLocation };

            var found = new List<(Type type, PluginInfo info)>();
            // Only DLLs directly inside the folder are read, in ordinal name order; BepInEx also
            // searches the subfolders of its plugin folder.
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll").OrderBy(p => p, StringComparer.Ordinal))
            {
                Type[] types;
                try { types = Load(dll).GetTypes(); }
                catch (Exception e) when (e is BadImageFormatException || e is ReflectionTypeLoadException || e is FileLoadException) { continue; }
                foreach (Type type in types)
                {
                    BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (metadata == null || type.IsAbstract || !type.IsSubclassOf(typeof(BaseUnityPlugin)) || PluginInfos.ContainsKey(metadata.GUID)
                        || found.Any(f => f.info.Metadata.GUID == metadata.GUID)) continue;
                    found.Add((type, new PluginInfo { Metadata = metadata, Location = dll, Dependencies = type.GetCustomAttributes<BepInDependency>().ToArray() }));
                }
            }

            if (!ManagerObject)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            var pending = new List<(Type type, PluginInfo info)>(found);
            while (pending.Count > 0)
            {
                int next = pending.FindIndex(p => p.info.Dependencies.All(d => !pending.Any(q => q.info.Metadata.GUID == d.DependencyGUID)));
                if (next < 0) next = 0;
                var (type, info) = pending[next];
                pending.RemoveAt(next);
                // Only the GUID is checked; BepInEx's BepInDependency can also require a minimum
                // version, which this stub's attribute does not carry.
                string[] missing = info.Dependencies
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToArray();
                if (missing.Length > 0)
                {
                    UnityEngine.Debug.LogError($"Could not load [{info}] because it has missing dependencies: {string.Join(", ", missing)}");
                    continue;
                }
                PluginInfos[info.Metadata.GUID] = info;
                UnityEngine.Debug.Log($"Loading [{info}]");
                try { ManagerObject.AddComponent(type); }
                catch (Exception e)
                {
                    PluginInfos.Remove(info.Metadata.GUID);
                    UnityEngine.Debug.LogError($"Error loading [{info}]: {(e is TargetInvocationException t && t.InnerException != null ? t.InnerException : e)}");
                }
            }
        }
    }
}
