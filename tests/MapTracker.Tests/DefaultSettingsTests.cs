/*
 * Tests DefaultSettings, which reads default values for settings from MapTracker/defaults.cfg
 * under the config path and falls back to the value supplied by the caller. Each test instance
 * points the global Paths.ConfigPath at its own new temp folder, and Dispose restores the old path
 * and deletes the folder. Because that path is shared, the class sits in the "host" collection,
 * and xUnit doesn't run tests of one collection in parallel.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using MapTracker;
using Xunit;

[Collection("host")]
public class DefaultSettingsTests : IDisposable
{
    readonly string previous = Paths.ConfigPath;
    readonly string folder = Path.Combine(Path.GetTempPath(), "maptracker-defaults-" + Guid.NewGuid().ToString("N"));

    public DefaultSettingsTests() => Paths.ConfigPath = folder;

    public void Dispose()
    {
        Paths.ConfigPath = previous;
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    [Fact]
    public void WithoutADefaultsFileEveryLookupGivesTheFallback()
    {
        // The folder doesn't even exist yet, and lookups still give the supplied fallback.
        Assert.Equal(60, DefaultSettings.Value("Minimap", "Minimap name distance", 60));
        var entry = DefaultSettings.Bind(new ConfigFile(Path.Combine(folder, "a.cfg"), false), "General", "Maps", "Tool", true, null);
        Assert.True(entry.Value);
    }

    [Fact]
    public void DefaultsFileGivesValuesThroughCurrentSectionsAndFallsBackPerKey()
    {
        Directory.CreateDirectory(Path.Combine(folder, "MapTracker"));
        File.WriteAllText(Path.Combine(folder, "MapTracker", "defaults.cfg"),
            "## Settings\n[Maps]\n# Setting type: Boolean\nMinimap = false\n\n[Grouping]\nGroup threshold = 5\nGroup distance = far\n" +
            "[Types]\nlocation:Crypt2 = true\n");
        // "Maps/Minimap" now lives in "Minimap".
        Assert.False(DefaultSettings.Value("Minimap", "Minimap", true));
        // The file's [Maps] line answers the "Minimap" lookup above. Asking under the name "Maps"
        // itself gives the fallback, so callers must use the current section name.
        Assert.True(DefaultSettings.Value("Maps", "Minimap", true));
        Assert.Equal(5, DefaultSettings.Value("Grouping", "Group threshold", 3));
        // A value that doesn't parse as the requested type, such as "far" for an int, gives the
        // fallback rather than an error.
        Assert.Equal(400, DefaultSettings.Value("Grouping", "Group distance", 400));
        Assert.Equal(7, DefaultSettings.Value("Grouping", "Missing", 7));
        Assert.True(DefaultSettings.Value("Types", "location:Crypt2", false));

        var entry = DefaultSettings.Bind(new ConfigFile(Path.Combine(folder, "a.cfg"), false), "Maps", "Minimap", "Minimap", true, null);
        // The entry made by Bind starts false, taken from the defaults file rather than from the
        // true passed in.
        Assert.False(entry.Value);
    }
}
