// Stand-in for BepInEx's configuration: settings bound from, and saved to, a real .cfg text file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    /// <summary>
    /// One settings file. Lines are `[Section]`, `## description`, `# ...` comments and `Key = value`.
    /// Values found in the file when it is opened win over the defaults given to Bind; every Bind and
    /// every change of a Value writes the whole file again.
    /// </summary>
    public class ConfigFile
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        private readonly string _path;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // Values read from the file that no Bind has claimed yet, by "section\nkey".
        private readonly Dictionary<string, string> _unclaimed = new Dictionary<string, string>();
        private readonly List<(string Section, string Key)> _unclaimedOrder = new List<(string, string)>();

        /// <summary>
        /// Unlike BepInEx, whose ConfigFile constructors also take a saveOnInit flag, this stub
        /// takes only the path and reads the file at once.
        /// </summary>
        public ConfigFile(string configPath)
        {
            _path = configPath;
            Read();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            foreach (var e in _entries)
                if (e.Section == section && e.Key == key) return (ConfigEntry<T>)e;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            string id = section + "\n" + key;
            if (_unclaimed.TryGetValue(id, out string text))
            {
                _unclaimed.Remove(id);
                _unclaimedOrder.Remove((section, key));
                if (!entry.TrySetText(text))
                    Log.LogWarning($"{Path.GetFileName(_path)}: [{section}] {key} = '{text}' is not a {typeof(T).Name}, using the default {entry.Text}");
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var sections = new SortedDictionary<string, StringBuilder>(StringComparer.Ordinal);
            StringBuilder For(string section)
            {
                if (!sections.TryGetValue(section, out var sb)) sections[section] = sb = new StringBuilder();
                return sb;
            }
            foreach (var e in _entries)
            {
                var sb = For(e.Section);
                if (!string.IsNullOrEmpty(e.Description))
                    foreach (string line in e.Description.Split('\n')) sb.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
                sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                sb.Append("# Default value: ").Append(e.DefaultText).Append('\n');
                sb.Append(e.Key).Append(" = ").Append(e.Text).Append("\n\n");
            }
            foreach (var (section, key) in _unclaimedOrder)
                For(section).Append(key).Append(" = ").Append(_unclaimed[section + "\n" + key]).Append("\n\n");

            var file = new StringBuilder();
            foreach (var s in sections) file.Append('[').Append(s.Key).Append("]\n\n").Append(s.Value);
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, file.ToString());
        }

        private void Read()
        {
            if (!File.Exists(_path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string key = line.Substring(0, eq).Trim();
                string id = section + "\n" + key;
                if (!_unclaimed.ContainsKey(id)) _unclaimedOrder.Add((section, key));
                _unclaimed[id] = line.Substring(eq + 1).Trim();
            }
        }
    }

    /// <summary>What the file needs from an entry, whatever its value type.</summary>
    public abstract class ConfigEntryBase
    {
        internal readonly ConfigFile Owner;
        internal readonly string Section;
        internal readonly string Key;
        internal readonly string Description;

        protected ConfigEntryBase(ConfigFile file, string section, string key, string description)
        {
            Owner = file;
            Section = section;
            Key = key;
            Description = description;
        }

        internal abstract Type SettingType { get; }
        internal abstract string Text { get; }
        internal abstract string DefaultText { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly T _default;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, description)
        {
            _default = defaultValue;
            _value = defaultValue;
        }

        /// <summary>Setting a different value saves the file.</summary>
        public T Value
        {
            get => _value;
            set
            {
                // A changed value saves the file, but this stub raises no SettingChanged event,
                // which BepInEx's ConfigEntry and ConfigFile do.
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                Owner.Save();
            }
        }

        internal override Type SettingType => typeof(T);
        internal override string Text => ToText(_value);
        internal override string DefaultText => ToText(_default);

        internal bool TrySetText(string text)
        {
            try
            {
                object v = typeof(T).IsEnum
                    ? Enum.Parse(typeof(T), text, true)
                    : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                _value = (T)v;
                return true;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException || e is OverflowException)
            {
                return false;
            }
        }

        private static string ToText(T v)
        {
            if (v is bool b) return b ? "true" : "false";
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }
    }
}
