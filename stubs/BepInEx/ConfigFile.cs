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
        private readonly BepInPlugin owner;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public ICollection<ConfigDefinition> Keys => entries.Keys;
        public ConfigEntryBase this[ConfigDefinition key] => entries[key];

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
            if (entries.TryGetValue(configDefinition, out var raw)) return (ConfigEntry<T>)raw;
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            entries[configDefinition] = entry;
            if (orphaned.TryGetValue(configDefinition, out var stored))
            {
                entry.SetSerializedValue(stored);
                orphaned.Remove(configDefinition);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry) =>
            TryGetEntry(new ConfigDefinition(section, key), out entry);
        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
        {
            if (entries.TryGetValue(configDefinition, out var raw)) { entry = (ConfigEntry<T>)raw; return true; }
            entry = null;
            return false;
        }

        // Forgets the entry; its value is not written again.
        public bool Remove(ConfigDefinition key) => entries.Remove(key);

        public void Reload()
        {
            orphaned.Clear();
            string section = string.Empty;
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                var split = line.Split(new[] { '=' }, 2);
                if (split.Length != 2) continue;
                var definition = new ConfigDefinition(section, split[0].Trim(), false);
                if (entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(split[1].Trim());
                else orphaned[definition] = split[1].Trim();
            }
        }

        public void Save()
        {
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var w = new StringBuilder();
            if (owner != null)
                w.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").Append(owner.Version).AppendLine()
                 .Append("## Plugin GUID: ").Append(owner.GUID).AppendLine().AppendLine();
            var all = entries.Select(x => (def: x.Key, entry: x.Value, value: x.Value.GetSerializedValue()))
                .Concat(orphaned.Select(x => (def: x.Key, entry: (ConfigEntryBase)null, value: x.Value)));
            foreach (var section in all.GroupBy(x => x.def.Section).OrderBy(x => x.Key, StringComparer.Ordinal))
            {
                w.Append('[').Append(section.Key).Append(']').AppendLine();
                foreach (var item in section)
                {
                    w.AppendLine();
                    item.entry?.WriteDescription(w);
                    w.Append(item.def.Key).Append(" = ").Append(item.value).AppendLine();
                }
                w.AppendLine();
            }
            File.WriteAllText(ConfigFilePath, w.ToString(), new UTF8Encoding(false));
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changed)
        {
            if (SaveOnConfigSet) Save();
            var handlers = SettingChanged;
            if (handlers == null) return;
            var args = new SettingChangedEventArgs(changed);
            foreach (EventHandler<SettingChangedEventArgs> h in handlers.GetInvocationList())
            {
                try { h(sender, args); }
                catch (Exception e) { Log.LogError(e); }
            }
        }
    }

    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        private static readonly char[] invalid = { '=', '\n', '\t', '\\', '"', '\'', '[', ']' };
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key) : this(section, key, true) { }
        internal ConfigDefinition(string section, string key, bool check)
        {
            if (check) { Check(section); Check(key); }
            Section = section; Key = key;
        }
        private static void Check(string val)
        {
            if (val == null) throw new ArgumentNullException();
            if (val.Trim() != val) throw new ArgumentException("Cannot use whitespace characters at start or end of section and key names");
            if (val.IndexOfAny(invalid) >= 0) throw new ArgumentException("Cannot use any of the following characters in section and key names: = \\n \\t \\ \" ' [ ]");
        }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section.GetHashCode() * 397) ^ Key.GetHashCode();
        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }
}
