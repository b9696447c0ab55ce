// Stand-in for BepInEx's ConfigFile, ConfigDefinition, ConfigDescription and SettingChangedEventArgs (BepInEx not available here).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file whose key is not bound (yet).
        private readonly Dictionary<ConfigDefinition, string> orphaned = new Dictionary<ConfigDefinition, string>();
        private readonly string path;

        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public ICollection<ConfigDefinition> Keys => entries.Keys;
        public ConfigEntryBase this[ConfigDefinition key] => entries[key];

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = Path.GetFullPath(configPath);
            if (!File.Exists(path)) { if (saveOnInit) Save(); return; }
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                var split = line.Split(new[] { '=' }, 2);
                if (split.Length == 2) orphaned[new ConfigDefinition(section, split[0].Trim())] = split[1].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out var raw)) return (ConfigEntry<T>)raw;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            entries[definition] = entry;
            if (orphaned.TryGetValue(definition, out var stored))
            {
                entry.SetSerializedValue(stored);
                orphaned.Remove(definition);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry) =>
            TryGetEntry(new ConfigDefinition(section, key), out entry);
        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
        {
            entries.TryGetValue(configDefinition, out var raw);
            entry = (ConfigEntry<T>)raw;
            return raw != null;
        }

        // Forgets the entry; its value is not written again.
        public bool Remove(ConfigDefinition key) => entries.Remove(key);

        /// <summary>
        /// Only section headers and "key = value" lines are written here, with no descriptions;
        /// BepInEx's Save also writes each setting's description, type and default value as #
        /// comment lines above it.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var w = new StringBuilder();
            var all = entries.Select(x => (def: x.Key, value: x.Value.GetSerializedValue())).Concat(orphaned.Select(x => (def: x.Key, value: x.Value)));
            foreach (var section in all.GroupBy(x => x.def.Section).OrderBy(x => x.Key, StringComparer.Ordinal))
            {
                w.Append('[').Append(section.Key).Append(']').AppendLine();
                foreach (var item in section) w.AppendLine().Append(item.def.Key).Append(" = ").Append(item.value).AppendLine();
                w.AppendLine();
            }
            File.WriteAllText(path, w.ToString(), new UTF8Encoding(false));
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet) Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs());
        }
    }

    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// Section and key are stored here without checks, while BepInEx's ConfigDefinition throws
        /// on a null section or key and on characters such as '=' or brackets.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }

        public override bool Equals(object obj) => obj is ConfigDefinition other && Section == other.Section && Key == other.Key;
        public override int GetHashCode() => (Section.GetHashCode() * 397) ^ Key.GetHashCode();
    }

    public class ConfigDescription
    {
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        /// <summary>
        /// The description text is dropped in this stub, while BepInEx keeps it in a Description
        /// property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
    }

    /// <summary>
    /// Carries no data here, while BepInEx's event args give the changed entry in ChangedSetting.
    /// </summary>
    public sealed class SettingChangedEventArgs : EventArgs { }
}
