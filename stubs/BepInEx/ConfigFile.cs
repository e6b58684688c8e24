// Stand-in for BepInEx's config file: "Key = Value" lines under "[Section]" headers, read when the
// file is opened and written back whole when an entry is bound or changed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        private readonly Dictionary<string, string> _fileValues = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath))
            {
                return;
            }

            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    _fileValues[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>
        /// Takes the file's value when it has one that parses; otherwise the default, with a
        /// warning for a value that does not parse. The file is then saved with the entry in it.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Every call builds and adds a new entry, so binding the same section and key twice
            // lists it twice in the saved file. BepInEx instead returns the entry it already holds
            // for that key.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (_fileValues.TryGetValue(section + "." + key, out string text))
            {
                if (ConfigEntryBase.TryParse(text, typeof(T), out object parsed))
                {
                    entry.SetSilently((T)parsed);
                }
                else
                {
                    Log.LogWarning(string.Format("Config value of setting \"{0}.{1}\" could not be parsed and will be ignored. Reason: \"{2}\" is not a valid {3}.", section, key, text, typeof(T).Name));
                }
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            string section = null;
            foreach (ConfigEntryBase entry in _entries)
            {
                if (entry.Section != section)
                {
                    section = entry.Section;
                    sb.Append('[').Append(section).AppendLine("]").AppendLine();
                }
                sb.Append("## ").AppendLine(entry.Description);
                sb.Append("# Default value: ").AppendLine(ConfigEntryBase.Format(entry.DefaultValue));
                sb.Append(entry.Key).Append(" = ").AppendLine(ConfigEntryBase.Format(entry.BoxedValue)).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, object defaultValue, string description)
        {
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public string Description { get; }
        public abstract object BoxedValue { get; }

        internal static string Format(object value)
        {
            return value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// Only bool, float and enum values parse in this stub. BepInEx's own converter also reads
        /// strings, integers and other types, which here always fall back to the default with a
        /// warning.
        /// </summary>
        internal static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            if (type == typeof(bool) && bool.TryParse(text, out bool b))
            {
                value = b;
            }
            else if (type == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f))
            {
                value = f;
            }
            else if (type.IsEnum && Enum.TryParse(type, text, true, out object e) && Enum.IsDefined(type, e))
            {
                value = e;
            }
            return value != null;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(section, key, defaultValue, description)
        {
            _file = file;
            _value = defaultValue;
        }

        /// <summary>
        /// Setting a different value saves the file at once.
        /// </summary>
        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value))
                {
                    return;
                }
                _value = value;
                _file.Save();
            }
        }

        public override object BoxedValue => _value;

        internal void SetSilently(T value) => _value = value;
    }
}
