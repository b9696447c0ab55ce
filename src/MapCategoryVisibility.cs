/*
 * Keeps hidden per-category toggles for each map. Register binds two bool entries, "Minimap: X"
 * and "Large map: X", which default to true. Visible reads the entry for the requested map, and a
 * category never registered counts as visible.
 */
using System.Collections.Generic;
using BepInEx.Configuration;

namespace MapTracker;

// Map-only controls. Browsable=false hides them from the global ConfigurationManager view.
internal sealed class MapCategoryVisibility
{
    private readonly ConfigFile config;
    private readonly Dictionary<string, ConfigEntry<bool>> entries = new();

    internal MapCategoryVisibility(ConfigFile file) { config = file; }

    internal void Register(string category)
    {
        var mapNames = new[]
        {
            "Minimap",
            "Large map"
        };
        for (var i = 0; i < mapNames.Length; i++)
        {
            var key = mapNames[i] + ": " + category;
            // Registering the same category again leaves the existing entries in place.
            if (!entries.ContainsKey(key))
                entries.Add(key, config.Bind("Map categories", key, true,
                    new ConfigDescription("Show this category on the " + mapNames[i].ToLowerInvariant() +
                        ". Discovery and saved locations are unaffected.", null,
                        new ConfigurationManagerAttributes { Browsable = false })));
        }
    }

    internal bool Visible(string category, bool large)
    {
        ConfigEntry<bool> entry;
        return !entries.TryGetValue((large ? "Large map: " : "Minimap: ") + category, out entry) || entry.Value;
    }
}
