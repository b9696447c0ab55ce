/*
 * Covers the startup jobs that touch configuration and disk: converting and migrating the
 * detection radius, moving keys between config sections, filtering and exporting the catalog,
 * removing destroyed markers and preparing the saved-marker file in steps. Each test writes cfg
 * text into a fresh temporary folder that also serves as BepInEx's Paths.ConfigPath. The test
 * reads that text back through a new ConfigFile and inspects the file after Save. Because
 * Paths.ConfigPath is process-wide, the class joins the "host" collection, so xUnit never runs it
 * in parallel with that collection's other classes. Dispose puts the previous path back before
 * deleting the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using MapTracker;
using UnityEngine;
using Xunit;

// The rules the start's jobs rest on: the radius conversion and migration, moved settings, the catalog's
// service filter and export, a destroyed portal or unknown id, and when a discovery save completes.
[Collection("host")]
public class SettingsRuleTests : IDisposable
{
    /// <summary>
    /// Holds the process-wide config path as it was at construction; Dispose restores it.
    /// </summary>
    readonly string previous = Paths.ConfigPath;
    /// <summary>
    /// The GUID is new per instance, and xUnit makes one instance per test, so each test gets its
    /// own folder.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "maptracker-rules-" + Guid.NewGuid().ToString("N"));
    string CfgPath => Path.Combine(folder, "test.cfg");

    public SettingsRuleTests() { Directory.CreateDirectory(folder); Paths.ConfigPath = folder; } // no defaults.cfg here

    public void Dispose()
    {
        Paths.ConfigPath = previous;
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// Opens the file with saveOnInit false, so it keeps exactly the given text until Saved is
    /// called.
    /// </summary>
    ConfigFile Config(string text) { File.WriteAllText(CfgPath, text); return new ConfigFile(CfgPath, false); }
    string Saved(ConfigFile config) { config.Save(); return File.ReadAllText(CfgPath); }

    [Fact]
    public void RadiusConvertRoundsIntoWholeMetresAndTurnsTheRestIntoUnlimited()
    {
        // NaN, infinity, zero and negatives all mean no limit.
        foreach (float unlimited in new[] { float.NaN, float.PositiveInfinity, 0f, -3f })
            Assert.Equal(RadiusSetting.Unlimited, RadiusSetting.Convert(unlimited, false));
        // Values under one metre still give 1 and 2.5 gives 3, while 450 is held at 300.
        Assert.Equal(1, RadiusSetting.Convert(0.4f, false));
        Assert.Equal(3, RadiusSetting.Convert(2.5f, false));
        Assert.Equal(300, RadiusSetting.Convert(450f, false));
        Assert.Equal(300, RadiusSetting.Convert(301f, false)); // an old 301 m was a distance
        // With the second flag set, 301 passes through unchanged.
        Assert.Equal(301, RadiusSetting.Convert(301f, true));
        // Both special values, line of sight and unlimited, give a distance of 0.
        Assert.Equal(0f, RadiusSetting.Distance(RadiusSetting.LineOfSight));
        Assert.Equal(0f, RadiusSetting.Distance(RadiusSetting.Unlimited));
        Assert.Equal(120f, RadiusSetting.Distance(120));
    }

    [Fact]
    public void RadiusBindMovesTheOldValueOnceAndKeepsTheCurrentOneAcrossStarts()
    {
        // At revision 1 a stored 0 is migrated to 301. At revision 2 the stored value is kept as
        // it is, whether that is 0 or 301.
        var cases = new (string file, int expected)[]
        {
            ("[Detection]\nDetection radius = 0\n[Internal]\nRadius slider revision = 1\n", 301),   // before revision 2 too
            ("[Detection]\nDetection radius = 0\n[Internal]\nRadius slider revision = 2\n", 0),     // line of sight stays
            ("[Detection]\nDetection radius = 301\n[Internal]\nRadius slider revision = 2\n", 301),
        };
        foreach (var (text, expected) in cases)
        {
            var config = Config(text);
            // Besides migrating, Bind must turn on SaveOnConfigSet so that later changes reach the
            // file.
            Assert.Equal(expected, RadiusSetting.Bind(config, null).Value);
            Assert.True(config.SaveOnConfigSet);
            string saved = Saved(config);
            // The saved file must have no [General] section, must record revision 2 and must hold
            // the bound radius. The \r characters are stripped so the check holds with either line
            // ending.
            Assert.DoesNotContain("[General]", saved);
            Assert.Contains("Radius slider revision = 2", saved);
            Assert.Contains("Detection radius = " + expected + "\n", saved.Replace("\r", ""));
            // Binding again from a freshly loaded file gives the same value, which shows the
            // migration runs only once.
            Assert.Equal(expected, RadiusSetting.Bind(new ConfigFile(CfgPath, false), null).Value); // the next start
        }
    }

    [Fact]
    public void ConfigSectionsMoveAKeyAndTheNewSectionWins()
    {
        var description = new ConfigDescription("d");
        // The key exists in both Names and Minimap with different values, so the result shows
        // which section wins.
        var config = Config("[Names]\nHide minimap names = true\n\n[Minimap]\nHide minimap names = false\n\n[Grouping]\nGroup threshold = 4\n");
        var moved = ConfigSections.Bind(config, "Names", "Minimap", "Hide minimap names", true, description);
        Assert.False(moved.Value);
        // Binding the same move twice returns the same entry instance.
        Assert.Same(moved, ConfigSections.Bind(config, "Names", "Minimap", "Hide minimap names", true, description));
        // When the old and new sections are the same, this acts as a plain bind and reads the
        // stored 4.
        Assert.Equal(4, ConfigSections.Bind(config, "Grouping", "Grouping", "Group threshold", 3, description).Value);
        // An old entry already bound with its type is moved with its value.
        var old = config.Bind("Display", "Creature outline thickness", 1, description);
        old.Value = 3;
        Assert.Equal(3, ConfigSections.Bind(config, "Display", "Icons", "Creature outline thickness", 1, description).Value);
        // After the move the old entry is gone from the ConfigFile, and saving drops both old
        // sections from the text.
        Assert.False(config.TryGetEntry<int>("Display", "Creature outline thickness", out _));
        string saved = Saved(config).Replace("\r", "");
        Assert.DoesNotContain("[Names]", saved);
        Assert.DoesNotContain("[Display]", saved);

        // PreviousSection maps a current section and key to the section the key used to live in,
        // and keys that never moved keep their section. CurrentSection maps in the other
        // direction.
        Assert.Equal("Icons", ConfigSections.PreviousSection("Minimap", "Minimap creature icon size"));
        Assert.Equal("Names", ConfigSections.PreviousSection("Large map", "Hide large map names"));
        Assert.Equal("Creatures", ConfigSections.PreviousSection("Grouping", "Group creatures"));
        Assert.Equal("General", ConfigSections.PreviousSection("Sharing", "Other player pins"));
        Assert.Equal("Display", ConfigSections.PreviousSection("Icons", "Contrast creature icons"));
        Assert.Equal("Creatures", ConfigSections.PreviousSection("Creatures", "Hostile"));
        Assert.Equal("Minimap", ConfigSections.CurrentSection("Maps", "Minimap"));
        Assert.Equal("Large map", ConfigSections.CurrentSection("Icons", "Large map creature icon size"));
        Assert.Equal("Minimap", ConfigSections.CurrentSection("Names", "Minimap name distance"));
        Assert.Equal("Names", ConfigSections.CurrentSection("Names", "Creature name size"));
    }

    [Fact]
    public void CatalogDropsServiceDefinitionsAndAnExportHoldsItsOwnCopyAndQueuesItsError()
    {
        // A local helper that builds a catalog entry keyed "prefab:" plus the name, with the given
        // component names.
        CatalogEntry Entry(string prefab, params string[] components) => new CatalogEntry { key = "prefab:" + prefab, prefab = prefab, components = components };
        // Service definitions are recognised by name or by components: an attack prefab, a music
        // location, a dungeon generator or a bare creature spawner.
        Assert.True(CatalogContent.IsServiceDefinition(Entry("Abomination_attack2")));
        Assert.True(CatalogContent.IsServiceDefinition(Entry("BossMusic", "MusicLocation")));
        Assert.True(CatalogContent.IsServiceDefinition(Entry("DG_Cave", "DungeonGenerator")));
        Assert.True(CatalogContent.IsServiceDefinition(Entry("Spawner_Greydwarf", "CreatureSpawner")));
        // These stay in the catalog: a spawner that is also a Container, a dungeon generator under
        // a location key, and an attack prefab flagged as a creature.
        Assert.False(CatalogContent.IsServiceDefinition(Entry("Spawner_Chest", "CreatureSpawner", "Container")));
        Assert.False(CatalogContent.IsServiceDefinition(new CatalogEntry { key = "location:DG_Cave", prefab = "DG_Cave", components = new[] { "DungeonGenerator" } }));
        Assert.False(CatalogContent.IsServiceDefinition(new CatalogEntry { key = "prefab:Abomination_attack1", prefab = "Abomination_attack1", creature = true }));
        // An entry marked technical can never be tracked.
        Assert.False(CatalogContent.CanTrack(new CatalogEntry { technical = true }));

        var entries = new[] { Entry("MineRock_Copper", "MineRock5") };
        var document = CatalogPersistence.Snapshot(entries, new[] { "w" }, "1.0.10", "0.220.5");
        entries[0].components[0] = "changed"; // the export holds its own copy
        Assert.Equal("MineRock5", document.entries.Single().components.Single());
        // A failed write is queued as an error, once.
        var persistence = new CatalogPersistence();
        // A plain file named blocked sits where the write expects a folder, so writing
        // catalog.json beneath it has to fail.
        File.WriteAllText(Path.Combine(folder, "blocked"), "");
        // Wait blocks until the queued write finishes, so its error is recorded before TakeError
        // runs.
        persistence.Enqueue(Path.Combine(folder, "blocked", "catalog.json"), document).Wait();
        // TakeError hands the error over once and returns null after that.
        Assert.NotNull(persistence.TakeError());
        Assert.Null(persistence.TakeError());
    }

    [Fact]
    public void DestroyedIgnoresUnknownIdsAndForgetsPortalsAndTheSaveCompletesOnlyAtItsEnd()
    {
        // Only the portal's category is Portals. The creature stays out of the dictionary and is
        // used only in the save below.
        var rock = new MarkerRecord { id = "1:7", entry = new CatalogEntry { category = "Ore" }, live = true };
        var portal = new MarkerRecord { id = "1:8", entry = new CatalogEntry { category = "Portals" }, live = true };
        var creature = new MarkerRecord { id = "1:1", dynamic = true, live = true };
        var records = new Dictionary<string, MarkerRecord> { [rock.id] = rock, [portal.id] = portal };
        var removed = new List<MarkerRecord>();
        // An id that is not in records returns false and never calls the callback.
        Assert.False(MarkerLifetime.Destroyed(records, "9:9", removed.Add));
        Assert.True(MarkerLifetime.Destroyed(records, "1:8", removed.Add)); // a portal is retired
        Assert.Equal(new[] { portal }, removed);
        // The portal leaves the dictionary, so only the rock remains.
        Assert.Equal(new[] { "1:7" }, records.Keys);

        // The save completes only at its end.
        SavedMarkerFile file = null;
        // The steps are lazy: the callback receives the file only when enumeration reaches the
        // end, and that file carries the given world and character.
        var steps = SavedMarkerPreparation.PrepareWithRetirements("20240611", "42", new[] { rock, creature }, new[] { portal },
            f => file = f, new[] { "1:9" });
        Assert.Equal(2, steps.Take(2).Count());
        Assert.Null(file);
        // Count() enumerates through all three steps, and the file is handed over at the last one.
        Assert.Equal(3, steps.Count());
        Assert.Equal(("20240611", "42"), (file.world, file.character));
    }
}
