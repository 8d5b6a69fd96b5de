// Stand-in for BepInEx 5 (the mod loader): only the members RunCard calls, plus Paths.SetRoot for a host.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute {
        public BepInPlugin(string GUID, string Name, string Version) =>
            (this.GUID, this.Name, this.Version) = (GUID, Name, System.Version.TryParse(Version, out var v) ? v : null);
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) =>
            (DependencyGUID, Flags) = (guid, flags);
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo {
        public BepInPlugin Metadata { get; set; }
        public string Location { get; set; }
    }

    public static class Paths {
        static Paths() => SetRoot(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BepInEx"));
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }

        // Host: sets the BepInEx folder; ConfigPath becomes root/config. Creates nothing.
        public static void SetRoot(string root) => (BepInExRootPath, ConfigPath) = (root, Path.Combine(root, "config"));
    }

    public abstract class BaseUnityPlugin : MonoBehaviour {
        protected BaseUnityPlugin() {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
                ?? throw new InvalidOperationException(GetType() + " has no [BepInPlugin]");
            // Info is always a new PluginInfo here. BepInEx 5 takes the entry already in
            // Chainloader.PluginInfos for the plug-in's GUID when there is one, so a Location a
            // host puts there is not seen.
            Info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false);
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap {
    public static class Chainloader {
        // Loaded plug-ins by GUID; a host adds entries to mark other mods as loaded.
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
    }
}

namespace BepInEx.Logging {
    public class ManualLogSource {
        private readonly string source;
        public ManualLogSource(string sourceName) => source = sourceName;
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        /// <summary>
        /// Writes straight to standard output; in BepInEx, messages go to the registered log
        /// listeners, such as the console and the log file.
        /// </summary>
        private void Write(string level, object data) => Console.Out.WriteLine($"[{level,-7}:{source}] {data}");
    }
}

namespace BepInEx.Configuration {
    public class ConfigDefinition {
        public ConfigDefinition(string section, string key) => (Section, Key) = (section, key);
        public string Section { get; }
        public string Key { get; }
    }

    public class ConfigDescription {
        /// <summary>
        /// A null description becomes empty here, whereas BepInEx throws ArgumentNullException.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) =>
            (Description, AcceptableValues) = (description ?? "", acceptableValues);
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable {
        public AcceptableValueRange(T minValue, T maxValue) {
            // Equal bounds are accepted here, whereas BepInEx throws unless the minimum is below
            // the maximum.
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue is below minValue");
            (MinValue, MaxValue) = (minValue, maxValue);
        }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) =>
            ((T)value).CompareTo(MinValue) < 0 ? MinValue : ((T)value).CompareTo(MaxValue) > 0 ? MaxValue : value;
    }

    public struct KeyboardShortcut {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);
        public KeyboardShortcut(KeyCode mainKey) => MainKey = mainKey;
        public KeyCode MainKey { get; }
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey);
        public override string ToString() => MainKey == KeyCode.None ? "" : MainKey.ToString();
        // Reads a key name such as "F2"; empty or unknown text gives Empty.
        public static KeyboardShortcut Parse(string text) {
            try { return new KeyboardShortcut((KeyCode)Enum.Parse(typeof(KeyCode), text, true)); }
            catch (Exception) { return Empty; }
        }
    }

    public abstract class ConfigEntryBase {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, ConfigDescription description) =>
            (ConfigFile, Definition, SettingType, Description) = (file, definition, type, description ?? new ConfigDescription(""));
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase {
        private T current;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, T value, ConfigDescription description)
            : base(file, definition, typeof(T), description) {
            DefaultValue = defaultValue;
            current = Clamp(value);
        }
        public T DefaultValue { get; }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
        // Setting it clamps to the acceptable range, if any, and saves the file.
        public T Value { get => current; set { current = Clamp(value); ConfigFile.Save(); } }
        private T Clamp(T v) => Description.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);
    }

    public class ConfigFile {
        // By (section, key): a bound ConfigEntryBase, or the text read from the file for an entry not bound yet.
        private readonly Dictionary<(string, string), object> items = new();

        public ConfigFile(string configPath, bool saveOnInit) {
            ConfigFilePath = configPath;
            string section = "";
            foreach (var raw in File.Exists(configPath) ? File.ReadAllLines(configPath) : new string[0]) {
                var line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && eq > 0) items[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            if (saveOnInit) Save();
        }
        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        // A value already in the file wins over the default. Binding a key again returns the first entry.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) {
            T value = defaultValue;
            if (items.TryGetValue((section, key), out var old)) {
                if (old is ConfigEntryBase) return (ConfigEntry<T>)old;
                try { value = (T)FromText((string)old, typeof(T)); }
                catch (Exception) { }
            }
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, value, configDescription);
            items[(section, key)] = entry;
            Save();
            return entry;
        }

        public void Save() {
            var sb = new StringBuilder();
            foreach (var section in items.GroupBy(i => i.Key.Item1).OrderBy(g => g.Key, StringComparer.Ordinal)) {
                sb.AppendLine("[" + section.Key + "]").AppendLine();
                foreach (var item in section) {
                    var entry = item.Value as ConfigEntryBase;
                    var desc = entry?.Description.Description.Trim();
                    if (!string.IsNullOrEmpty(desc)) sb.AppendLine("## " + desc.Replace("\n", "\n## "));
                    sb.AppendLine(item.Key.Item2 + " = " + Convert.ToString(entry != null ? entry.BoxedValue : item.Value, CultureInfo.InvariantCulture)).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        private static object FromText(string text, Type type) =>
            type == typeof(string) ? text
            : type == typeof(KeyboardShortcut) ? KeyboardShortcut.Parse(text)
            : type.IsEnum ? Enum.Parse(type, text, true)
            : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
}
