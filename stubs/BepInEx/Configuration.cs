// Small working replacement for the mod loader's config file: a plain text file of [Section]
// headers and "Key = value" lines, read when the plug-in starts and written on Save. Entries
// read from the file that nothing binds are kept until removed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public sealed record ConfigDefinition(string Section, string Key);

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _minValue, _maxValue;

        /// <summary>
        /// A minimum that is not below the maximum is accepted in this stub. BepInEx throws
        /// ArgumentException for it.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            _minValue = minValue;
            _maxValue = maxValue;
        }

        internal override object Clamp(object value)
        {
            if (_minValue.CompareTo(value) > 0) return _minValue;
            return _maxValue.CompareTo(value) < 0 ? _maxValue : value;
        }
    }

    public sealed class ConfigDescription
    {
        /// <summary>
        /// The tags are dropped in this stub, whereas BepInEx keeps them in the description's Tags.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigDefinition definition, ConfigDescription description)
        {
            Definition = definition;
            Description = description;
        }

        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }

        internal abstract string Serialize();

        /// <summary>
        /// Takes a value from the file; one that does not parse leaves the entry as it is.
        /// </summary>
        internal abstract void Deserialize(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(definition, description)
        {
            Value = defaultValue;
        }

        public T Value
        {
            get => _value;
            // Setting a value here raises no event and does not save the file. In BepInEx it
            // raises SettingChanged and, with SaveOnConfigSet on by default, saves the file.
            set => _value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }

        internal override string Serialize() => Convert.ToString(_value, CultureInfo.InvariantCulture);

        /// <summary>
        /// Only bool, float and enum text is read back here, so entries of other types, strings and
        /// integers among them, keep their default. BepInEx converts those too.
        /// </summary>
        internal override void Deserialize(string text)
        {
            if (typeof(T) == typeof(bool) && bool.TryParse(text, out bool flag)) Value = (T)(object)flag;
            else if (typeof(T) == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float number)) Value = (T)(object)number;
            else if (typeof(T).IsEnum && Enum.TryParse(typeof(T), text, true, out object named)) Value = (T)named;
        }
    }

    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _unbound = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0)
                {
                    _unbound[new ConfigDefinition(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out ConfigEntryBase bound)) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(definition, defaultValue, configDescription);
            if (_unbound.Remove(definition, out string text)) entry.Deserialize(text);
            _entries[definition] = entry;
            return entry;
        }

        public bool Remove(ConfigDefinition key) => _entries.Remove(key) | _unbound.Remove(key);

        public void Save()
        {
            var values = _entries.Values.Select(e => (e.Definition, Text: e.Serialize(), e.Description.Description))
                .Concat(_unbound.Select(u => (Definition: u.Key, Text: u.Value, Description: "")));
            var lines = new List<string>();
            foreach (var section in values.GroupBy(v => v.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                lines.Add("[" + section.Key + "]");
                foreach (var value in section.OrderBy(v => v.Definition.Key, StringComparer.Ordinal))
                {
                    if (value.Description != "") lines.Add("# " + value.Description);
                    lines.Add(value.Definition.Key + " = " + value.Text);
                }
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, lines);
        }
    }
}
