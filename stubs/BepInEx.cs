// Stand-in for the BepInEx plug-in loader's API (BepInEx, BepInEx.Configuration, BepInEx.Logging),
// which can't be had here. The host sets Paths and adds the plug-in class to an object, as the
// loader does; the config file is read, values held to their ranges, and every bound entry is
// written back with its description.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    /// <summary>Folders of the loader's install; the host sets them.</summary>
    public static class Paths
    {
        public static string PluginPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "plugins");
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public class PluginInfo
    {
        /// <summary>The plug-in's DLL as installed in <see cref="Paths.PluginPath"/>.</summary>
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Location = Path.Combine(Paths.PluginPath, Path.GetFileName(GetType().Assembly.Location)) };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string sourceName;
        /// <summary>Every line logged by any source: level, source, message.</summary>
        public static event Action<string, string, string> Logged;

        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }

        void Log(string level, object data)
        {
            Console.WriteLine($"[{level}:{sourceName}] {data}");
            Logged?.Invoke(level, sourceName, Convert.ToString(data, CultureInfo.InvariantCulture));
        }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) => Log("Debug", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// Bounds are taken as given; BepInEx's class throws ArgumentException when the minimum is
        /// not below the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigFile.Format(MinValue) + " to " + ConfigFile.Format(MaxValue);
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        internal abstract Type SettingType { get; }
        internal abstract object Default { get; }
        internal abstract object Boxed { get; }
        internal abstract void Load(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        readonly T defaultValue;
        T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            this.file = file;
            Section = section;
            Key = key;
            Description = description ?? new ConfigDescription("");
            this.defaultValue = defaultValue;
            value = Held(defaultValue);
        }

        public T Value
        {
            get => value;
            // Always clamps and rewrites the file, even when the value is unchanged, and raises no
            // event. BepInEx skips unchanged values, fires SettingChanged and saves only when
            // SaveOnConfigSet is on.
            set { this.value = Held(value); file.Save(); }
        }

        T Held(T v) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;
        internal override Type SettingType => typeof(T);
        internal override object Default => defaultValue;
        internal override object Boxed => value;

        internal override void Load(string text)
        {
            // Text that Convert.ChangeType cannot turn into T, such as an enum name, is dropped
            // silently and the default stays. BepInEx converts through its TOML converters and
            // logs a warning on failure.
            try { value = Held((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
            catch (Exception) { }
        }
    }

    public class ConfigFile
    {
        readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        public string ConfigFilePath { get; }

        /// <summary>
        /// saveOnInit is ignored, so a missing file is first written by Bind, not by this
        /// constructor.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) saved[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>The saved value when the file has one, else the default, held to the range.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            foreach (var e in entries)
                if (e.Section == section && e.Key == key) return (ConfigEntry<T>)e;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (saved.TryGetValue(section + "\n" + key, out var text)) entry.Load(text);
            entries.Add(entry);
            Save();
            return entry;
        }

        internal static string Format(object v) => Convert.ToString(v, CultureInfo.InvariantCulture);

        /// <summary>
        /// Writes only bound entries, so keys read from the file but never bound are lost; BepInEx
        /// writes such orphaned entries back.
        /// </summary>
        public void Save()
        {
            var sections = new List<string>();
            foreach (var e in entries) if (!sections.Contains(e.Section)) sections.Add(e.Section);
            var sb = new StringBuilder();
            foreach (var section in sections)
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (var e in entries)
                {
                    if (e.Section != section) continue;
                    foreach (var d in e.Description.Description.Split('\n'))
                        if (d.Length > 0) sb.Append("## ").Append(d).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(Format(e.Default)).Append('\n');
                    if (e.Description.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(Format(e.Boxed)).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
