using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;

namespace MapTracker
{
    /// <summary>
    /// Defaults from an optional defaults.cfg in the mod's config folder, written in BepInEx's .cfg
    /// form. Former sections are read as their current ones. The file is read once per folder; a
    /// missing file, key or unreadable value gives the fallback, and a lookup never throws.
    /// </summary>
    internal static class DefaultSettings
    {
        private static string loadedPath;
        private static Dictionary<string, string> values;

        internal static T Value<T>(string section, string key, T fallback)
        {
            try
            {
                // Values are read as BepInEx reads its .cfg files.
                return Values().TryGetValue(section + "\n" + key, out string text) ? TomlTypeConverter.ConvertToValue<T>(text) : fallback;
            }
            catch (Exception) { return fallback; }
        }

        /// <summary>ConfigSections.Bind with the default taken from Value.</summary>
        internal static ConfigEntry<T> Bind<T>(ConfigFile config, string previousSection, string section, string key, T value, ConfigDescription description)
            => ConfigSections.Bind(config, previousSection, section, key, Value(section, key, value), description);

        private static Dictionary<string, string> Values()
        {
            string path = Path.Combine(Paths.ConfigPath, "MapTracker", "defaults.cfg");
            if (values != null && path == loadedPath) return values;
            var read = new Dictionary<string, string>(StringComparer.Ordinal);
            // Set first, so an unreadable file is not retried on every lookup.
            loadedPath = path; values = read;
            if (!File.Exists(path)) return read;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '[' && line[line.Length - 1] == ']') { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int equals = line.IndexOf('=');
                if (equals <= 0) continue;
                string key = line.Substring(0, equals).Trim();
                read[ConfigSections.CurrentSection(section, key) + "\n" + key] = line.Substring(equals + 1).Trim();
            }
            return read;
        }
    }
}
