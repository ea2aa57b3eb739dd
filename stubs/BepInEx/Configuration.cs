/*
 * Stand-in for BepInEx.Configuration: a config file of "key = value" lines under [section]
 * headers. Bind takes the saved value when there is one, kept within the entry's acceptable
 * values; setting a value that differs raises SettingChanged and saves the file. Reload reads the
 * file again into the bound entries; values of keys not bound are kept and written back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
            => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The tags are dropped in this stub, unlike BepInEx, which keeps them in the description's
        /// Tags, where its configuration manager finds display hints such as
        /// ConfigurationManagerAttributes.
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
        protected ConfigEntryBase(ConfigFile file, string section, string key, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        internal string Text => BoxedValue is bool b ? (b ? "true" : "false") : Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

        /// <summary>A value that doesn't parse leaves the entry as it is.</summary>
        internal void SetText(string text)
        {
            // This stub catches only a FormatException and logs nothing. BepInEx ignores any value
            // that fails to convert and logs a warning.
            try { BoxedValue = Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture); }
            catch (FormatException) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), defaultValue, description)
        {
            _value = defaultValue;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                var v = Description.AcceptableValues is { } acceptable ? (T)acceptable.Clamp(value) : value;
                if (EqualityComparer<T>.Default.Equals(_value, v)) return;
                _value = v;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new();
        private readonly Dictionary<(string, string), string> _saved = new();
        private bool _loading;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Read();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>The entry already bound under that key, or a new one.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.Find(e => e.Section == section && e.Key == key) is ConfigEntry<T> bound) return bound;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            _loading = true;
            if (_saved.TryGetValue((section, key), out var text)) entry.SetText(text);
            _loading = false;
            _entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet && !_loading) Save();
        }

        public void Reload()
        {
            Read();
            _loading = true;
            foreach (var e in _entries)
                if (_saved.TryGetValue((e.Section, e.Key), out var text)) e.SetText(text);
            _loading = false;
        }

        private void Read()
        {
            _saved.Clear();
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line[1..^1].Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _saved[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
        }

        public void Save()
        {
            foreach (var e in _entries) _saved[(e.Section, e.Key)] = e.Text;
            var text = new StringBuilder();
            foreach (var section in _saved.Keys.Select(k => k.Item1).Distinct())
            {
                text.Append('[').Append(section).Append("]\n");
                foreach (var ((s, key), value) in _saved)
                {
                    if (s != section) continue;
                    var entry = _entries.Find(e => e.Section == s && e.Key == key);
                    // For each entry this stub writes only the description and the default value,
                    // whereas BepInEx also writes the setting type and any acceptable values.
                    if (!string.IsNullOrEmpty(entry?.Description.Description)) text.Append("\n## ").Append(entry.Description.Description).Append('\n');
                    if (entry != null) text.Append("# Default value: ").Append(Convert.ToString(entry.DefaultValue, CultureInfo.InvariantCulture)).Append('\n');
                    text.Append(key).Append(" = ").Append(value).Append('\n');
                }
                text.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
