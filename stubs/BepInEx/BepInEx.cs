// A stand-in for BepInEx 5 (BepInEx.dll), the plugin loader, which can't be had here: only the
// members that Everlit's Plugin and the example call, written from those callers. The settings file
// works for real; the loader's part (finding plugins and adding them) is the example's.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name; this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// BepInEx/config under the folder the server was started in.
        /// </summary>
        public static string ConfigPath { get; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A plugin's settings file and log are named by its attribute.
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public record ConfigDefinition(string Section, string Key);

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description; AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// BepInEx throws ArgumentException for a minimum above the maximum; this stub takes any
        /// pair without a check.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToDescriptionString() => $"# Acceptable range: {MinValue} to {MaxValue}";
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, object defaultValue,
            ConfigDescription description)
        {
            File = file; Definition = definition; DefaultValue = defaultValue; Description = description;
        }

        public ConfigFile File { get; }
        public ConfigDefinition Definition { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        /// <summary>
        /// The value as the file holds it. Setting it throws FormatException or OverflowException
        /// on text that isn't of the entry's type, and the value stays.
        /// </summary>
        internal string Text
        {
            get => Format(BoxedValue);
            set => BoxedValue = DefaultValue is string ? value
                              : Convert.ChangeType(value, DefaultValue.GetType(), CultureInfo.InvariantCulture);
        }

        internal static string Format(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, defaultValue, description) { }

        public T Value
        {
            get => value;
            set
            {
                // A value out of the entry's range is brought into it.
                this.value = Description?.AcceptableValues == null ? value : (T) Description.AcceptableValues.Clamp(value);
                // In BepInEx the setter returns early when the clamped value equals the current
                // one, and otherwise raises SettingChanged before saving; this stub raises no
                // event and saves the file on every set, even an unchanged one.
                if (File.SaveOnConfigSet) File.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T) value; }
    }

    public class ConfigFile
    {
        private static readonly ManualLogSource log = new ManualLogSource("BepInEx");
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        /// <summary>
        /// The file's values for keys not bound (yet): kept, and written back by Save.
        /// </summary>
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (System.IO.File.Exists(configPath)) Reload();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            // BepInEx throws when a key already bound with another type is bound again; in this
            // stub the pattern match fails and a second entry with the same definition is added.
            if (entries.FirstOrDefault(e => e.Definition == configDefinition) is ConfigEntry<T> bound) return bound;
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            entries.Add(entry);
            // The file's value wins over the default when it can be read.
            if (!orphans.Remove(configDefinition, out string text) || !Read(entry, text)) entry.Value = defaultValue;
            return entry;
        }

        public bool Remove(ConfigDefinition key) => entries.RemoveAll(e => e.Definition == key) > 0;

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var lines = new List<string>();
            var values = entries.Select(e => (Definition: e.Definition, Text: e.Text, Entry: e))
                .Concat(orphans.Select(o => (Definition: o.Key, Text: o.Value, Entry: (ConfigEntryBase) null)));
            foreach (var section in values.GroupBy(v => v.Definition.Section).OrderBy(s => s.Key, StringComparer.Ordinal))
            {
                lines.Add($"[{section.Key}]");
                foreach (var (definition, text, entry) in section)
                {
                    lines.Add("");
                    if (entry != null)
                    {
                        if (!string.IsNullOrEmpty(entry.Description?.Description)) lines.Add("# " + entry.Description.Description);
                        lines.Add("# Default value: " + ConfigEntryBase.Format(entry.DefaultValue));
                        if (entry.Description?.AcceptableValues != null) lines.Add(entry.Description.AcceptableValues.ToDescriptionString());
                    }
                    lines.Add($"{definition.Key} = {text}");
                }
                lines.Add("");
            }
            System.IO.File.WriteAllLines(ConfigFilePath, lines);
        }

        /// <summary>
        /// Reads the file again into every bound entry. Throws when the file can't be read.
        /// </summary>
        public void Reload()
        {
            var values = new Dictionary<ConfigDefinition, string>();
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && equals > 0)
                    values[new ConfigDefinition(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
            orphans.Clear();
            foreach (var value in values)
            {
                var entry = entries.FirstOrDefault(e => e.Definition == value.Key);
                if (entry != null) Read(entry, value.Value);
                else orphans[value.Key] = value.Value;
            }
        }

        // A value that can't be read as the entry's type leaves the entry as it was.
        private static bool Read(ConfigEntryBase entry, string text)
        {
            try { entry.Text = text; return true; }
            catch (Exception e) when (e is FormatException || e is OverflowException)
            {
                log.LogWarning($"[{entry.Definition.Section}] {entry.Definition.Key} = {text} can't be read, so it stays {entry.Text}");
                return false;
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level}: {SourceName}] {data}");
    }
}
