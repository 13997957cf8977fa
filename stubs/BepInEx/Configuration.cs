// Stand-in for BepInEx.Configuration: ConfigFile reads the "[Section]" and "Key = Value" lines of its file when it
// exists, binds typed entries (bool, enums, numbers, strings) that keep their default when the file has no usable
// value, and writes the file back, with each description as "## " comments, after every Bind and Value change.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public string Description { get; }
        internal ConfigEntryBase(ConfigFile file, ConfigDefinition definition, string description)
        {
            ConfigFile = file; Definition = definition; Description = description;
        }
        internal abstract string Serialized { get; }
        internal abstract string DefaultSerialized { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public T DefaultValue { get; }

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
            : base(file, definition, description) { DefaultValue = value = defaultValue; }

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                // A change here only saves the file; a BepInEx entry also raises its
                // SettingChanged event, which this stub does not have.
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        internal void Load(string text)
        {
            // A text that does not parse is dropped silently here and the default stays; BepInEx
            // also keeps the default but logs a warning naming the setting.
            if (ConfigFile.TryParse(text, typeof(T), out object parsed)) value = (T)parsed;
        }

        internal override string Serialized => ConfigFile.Format(value);
        internal override string DefaultSerialized => ConfigFile.Format(DefaultValue);
    }

    public class ConfigFile
    {
        readonly Dictionary<(string, string), string> stored = new();
        readonly List<ConfigEntryBase> entries = new();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            foreach (var existing in entries)
                if (existing.Definition.Section == section && existing.Definition.Key == key)
                    return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, description);
            if (stored.TryGetValue((section, key), out string text)) entry.Load(text);
            entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            stored.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int equals = line.IndexOf('=');
                if (equals <= 0) continue;
                stored[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        // Bound entries are written with their current values; lines of the file that nothing bound are kept.
        public void Save()
        {
            var sections = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
            List<string> Lines(string name) => sections.TryGetValue(name, out var list) ? list : sections[name] = new List<string>();
            var bound = new HashSet<(string, string)>();
            foreach (var entry in entries)
            {
                var lines = Lines(entry.Definition.Section);
                if (!string.IsNullOrEmpty(entry.Description))
                    foreach (string part in entry.Description.Split('\n')) lines.Add("## " + part.TrimEnd('\r'));
                // Only the default-value line is written above each key here; BepInEx also writes
                // a "# Setting type:" line there.
                lines.Add("# Default value: " + entry.DefaultSerialized);
                lines.Add(entry.Definition.Key + " = " + entry.Serialized);
                lines.Add("");
                bound.Add((entry.Definition.Section, entry.Definition.Key));
            }
            foreach (var pair in stored)
                if (!bound.Contains(pair.Key)) { Lines(pair.Key.Item1).Add(pair.Key.Item2 + " = " + pair.Value); Lines(pair.Key.Item1).Add(""); }
            var text = new StringBuilder();
            foreach (var section in sections)
            {
                text.Append('[').Append(section.Key).Append("]\n\n");
                foreach (string line in section.Value) text.Append(line).Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            try
            {
                if (type == typeof(string)) value = text;
                else if (type.IsEnum) value = Enum.Parse(type, text, true);
                else if (type == typeof(bool)) value = bool.Parse(text);
                else value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception exception) when (exception is FormatException || exception is ArgumentException ||
                                              exception is OverflowException || exception is InvalidCastException)
            {
                return false;
            }
        }

        internal static string Format(object value) => value switch
        {
            null => "",
            bool b => b ? "true" : "false",
            IFormattable f when !(value is Enum) => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };
    }
}
