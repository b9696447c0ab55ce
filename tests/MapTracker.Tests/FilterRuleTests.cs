/*
 * Builds catalog entries with Entry and, where a test needs them, binds their Selected and
 * KeepVisible settings to a ConfigFile in a fresh temp folder. The tests cover
 * FilterPresets.ApplyTypes, FilterPresetStore, preset cycling in the running plugin and
 * BuiltInFilterPresets.Build. The cycling test starts an ExampleSession, drives it with text
 * commands and reads the shown preset label from its output. The "host" collection keeps these
 * tests from running in parallel with the other tests of that collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using MapTracker;
using UnityEngine;
using Xunit;

// The rules the filter window rests on: presets and their file, cycling, built-ins, the discoveries' directions.
[Collection("host")]
public class FilterRuleTests
{
    /// <summary>
    /// Each call uses a new GUID folder, which keeps files apart between tests; the folder itself
    /// is not created here.
    /// </summary>
    static string TempFile(string name) => Path.Combine(Path.GetTempPath(), "maptracker-" + Guid.NewGuid().ToString("N"), name);

    static CatalogEntry Entry(string key, string category = "Ore", bool creature = false, bool dungeon = false, bool technical = false,
        string[] products = null, string[] components = null) =>
        new CatalogEntry { key = key, prefab = key, name = key, category = category, creature = creature, dungeon = dungeon,
            technical = technical, products = products, components = components };

    static FilterPreset Named(string name) => new FilterPreset { name = name };

    [Fact]
    public void ApplyingPresetsResetsMissingTypesAndBatchesNotifications()
    {
        var config = new ConfigFile(TempFile("test.cfg"), false);
        CatalogEntry Bound(string key, bool keepable)
        {
            var entry = Entry(key);
            entry.Selected = config.Bind("Types", key, true);
            if (keepable) entry.KeepVisible = config.Bind("Keep discovered markers", key, true);
            return entry;
        }
        // c gets no KeepVisible setting, so the keep flag in its preset entry has nowhere to go.
        CatalogEntry a = Bound("a", true), b = Bound("b", true), c = Bound("c", false), d = Bound("d", true);
        var preset = new FilterPreset { types = {
            ["a"] = new FilterPresetType { selected = true, keep = false, notify = false },
            ["b"] = new FilterPresetType { selected = false, keep = true },
            ["c"] = new FilterPresetType { selected = true, keep = true, notify = true } } };
        var calls = new List<(string[] Keys, bool On)>();
        FilterPresets.ApplyTypes(new[] { a, b, c, d }, preset, (entries, on) => calls.Add((entries.Select(e => e.key).ToArray(), on)));
        // d is absent from the preset, so both its settings end false. a's keep follows its preset
        // value of false.
        Assert.Equal(new[] { true, false, true, false }, new[] { a, b, c, d }.Select(e => e.Selected.Value));
        Assert.Equal(new[] { false, true, false }, new[] { a, b, d }.Select(e => e.KeepVisible.Value));
        // A null notify (b) and a missing type (d) leave notification alone; enabled goes first, one call each.
        Assert.Equal("c on, a off", string.Join(", ", calls.Select(x => string.Join("+", x.Keys) + (x.On ? " on" : " off"))));
        calls.Clear();
        // A preset with no types makes no notification call at all.
        FilterPresets.ApplyTypes(new[] { a }, new FilterPreset(), (entries, on) => calls.Add((null, on)));
        Assert.Empty(calls);
    }

    [Fact]
    public void StoreRefusesBadNamesAndNeverOverwritesAnUnreadableFile()
    {
        string path = TempFile("presets.json");
        var store = new FilterPresetStore(path);
        // Every one of these fails with the same message, and nothing is written, not even an
        // empty file.
        foreach (var bad in new[] { null, Named(""), Named("   "), Named(new string('x', 81)), new FilterPreset { name = "n", types = null } })
            Assert.Equal("Enter a preset name (1–80 characters).", Assert.Throws<ArgumentException>(() => store.Save(bad)).Message);
        Assert.False(File.Exists(path));
        // Deleting an unknown name reports false and, like the failed saves, creates no file.
        Assert.False(store.Delete("none"));
        Assert.False(File.Exists(path));

        // Names are trimmed (80 characters after trimming is fine); the same name in other casing replaces, and wins.
        store.Save(Named("  " + new string('y', 80) + " "));
        store.Save(Named("b")); store.Save(Named("Alpha")); store.Save(Named("ALPHA"));
        // ALPHA replaced Alpha, leaving three presets, and the 80-y name was stored without its
        // spaces.
        Assert.Equal(new[] { "ALPHA", "b", new string('y', 80) }, store.Read().Select(p => p.name));
        store.DeleteBuiltIn(BuiltInFilterPreset.Gathering); store.DeleteBuiltIn(BuiltInFilterPreset.Gathering);
        Assert.True(store.BuiltInDeleted(BuiltInFilterPreset.Gathering));
        Assert.False(store.BuiltInDeleted(BuiltInFilterPreset.Default));
        // Deleting the same built-in twice records it only once in the file.
        Assert.Single(Regex.Matches(File.ReadAllText(path), "Gathering"));
        // Delete matches the name in any casing.
        Assert.True(store.Delete("alpha"));
        Assert.Equal(new[] { "b", new string('y', 80) }, store.Read().Select(p => p.name));

        // The texts are broken JSON, an unknown schema, a null list, two names differing only by
        // case, a blank name and null types. With each one in the file, every store call must
        // throw and leave the file exactly as it was.
        foreach (string text in new[] { "{broken", "{\"schema\":2,\"presets\":[]}", "{\"schema\":1,\"presets\":null}",
                     "{\"schema\":1,\"presets\":[{\"name\":\"a\",\"types\":{}},{\"name\":\"A\",\"types\":{}}]}",
                     "{\"schema\":1,\"presets\":[{\"name\":\" \",\"types\":{}}]}", "{\"schema\":1,\"presets\":[{\"name\":\"a\"," + "\"types\":null}]}" })
        {
            File.WriteAllText(path, text);
            Assert.ThrowsAny<Exception>(() => store.Read());
            Assert.ThrowsAny<Exception>(() => store.Save(Named("new")));
            Assert.ThrowsAny<Exception>(() => store.Delete("a"));
            Assert.ThrowsAny<Exception>(() => store.DeleteBuiltIn(BuiltInFilterPreset.Default));
            Assert.Equal(text, File.ReadAllText(path));
        }
    }

    [Fact]
    public void CyclerStartsAtTheFirstSkipsDeletedBuiltInsAndSaysWhenNoneAreLeft()
    {
        using var s = new ExampleSession();
        // The store writes the session's presets file, so the plugin sees the Gathering deletion
        // made through it.
        var store = new FilterPresetStore(s.ConfigFile("MapTracker/presets.json"));
        store.DeleteBuiltIn(BuiltInFilterPreset.Gathering);
        // Runs 60 frames, then the maptracker console command, then presses the Presets tab,
        // before any cycling starts.
        s.Run("frames 60", "console maptracker", "press Tabs/Presets");
        string Next(string current)
        {
            // Loaded sets which preset counts as current. The label after [TopLeft] in the output
            // of pressing Next is the preset cycled to.
            Plugin.Instance.Presets.Loaded(current);
            return Regex.Match(s.Run("press Presets/Next"), @"\[TopLeft\] (.*)").Groups[1].Value.Trim();
        }
        // With no current name, or one that matches no preset, cycling starts at the first
        // built-in.
        Assert.Equal("Preset: Built-in: Default", Next(null));
        Assert.Equal("Preset: Built-in: Default", Next("unknown"));
        // Gathering, deleted above, is skipped, so Exploration follows Default.
        Assert.Equal("Preset: Built-in: Exploration", Next("Built-in: Default"));
        foreach (BuiltInFilterPreset kind in Enum.GetValues(typeof(BuiltInFilterPreset))) store.DeleteBuiltIn(kind);
        // With every built-in deleted and no saved presets, the cycler shows a message instead of
        // a name.
        Assert.Equal("No presets available.", Next(null));
    }

    [Fact]
    public void BuiltInPresetsFollowTheirKindRules()
    {
        CatalogEntry copper = Entry("copper", products: new[] { "CopperOre", "Stone" }), stone = Entry("stone", products: new[] { "stone", "GRAUSTEN" }),
            bare = Entry("bare"), crypt = Entry("crypt", "Dungeons", dungeon: true), wolf = Entry("wolf", "Creatures", creature: true),
            portal = Entry("portal", "Portals"), berry = Entry("RaspberryBush", "Plants and pickables"),
            flax = Entry("wildplant", "Plants and pickables", products: new[] { "Flax" }), rock = Entry("Rock", "Plants and pickables"),
            hive = Entry("hive", "Wild beehives"), beehive = Entry("beehive", "Player structures", components: new[] { "Beehive" }),
            trader = Entry("trader", "Other", components: new[] { "Trader" }), ruin = Entry("ruin", "Locations"),
            sap = Entry("sap", "Sap collectors"), hidden = Entry("hidden", "Portals", technical: true);
        var all = new[] { copper, stone, bare, crypt, wolf, portal, berry, flax, rock, hive, beehive, trader, ruin, sap, hidden };
        string Picked(BuiltInFilterPreset kind, bool keep)
        {
            var preset = BuiltInFilterPresets.Build(all, kind);
            // When keep is true each entry's keep flag is read, otherwise its selected flag. The
            // matching keys are listed in the order of all.
            return string.Join(",", all.Where(e => keep ? preset.types[e.key].keep : preset.types[e.key].selected).Select(e => e.key));
        }
        // Of the three Ore entries only copper is picked. The technical entry hidden appears in no
        // preset.
        Assert.Equal("copper,crypt,wolf,portal", Picked(BuiltInFilterPreset.Default, false));
        Assert.Equal("crypt,portal", Picked(BuiltInFilterPreset.Default, true));
        // Rock stays out although it shares a category with the picked plants, and only the wild
        // hive is kept.
        Assert.Equal("RaspberryBush,wildplant,hive", Picked(BuiltInFilterPreset.Gathering, false));
        Assert.Equal("hive", Picked(BuiltInFilterPreset.Gathering, true));
        Assert.Equal("crypt,portal,trader,ruin", Picked(BuiltInFilterPreset.Exploration, false));
        Assert.Equal("crypt,portal,trader,ruin", Picked(BuiltInFilterPreset.Exploration, true));
        // Household shows wolf but doesn't keep it, unlike the portal, the beehive and the sap
        // collector.
        Assert.Equal("wolf,portal,beehive,sap", Picked(BuiltInFilterPreset.Household, false));
        Assert.Equal("portal,beehive,sap", Picked(BuiltInFilterPreset.Household, true));
        // Two entries with one key can't make a preset.
        Assert.Throws<ArgumentException>(() => BuiltInFilterPresets.Build(new[] { copper, Entry("copper") }, BuiltInFilterPreset.Default));
    }

    [Fact]
    public void DirectionsAreSectorsCentredOnTheirNames()
    {
        var o = Vector3.zero;
        // x is east and z is north: (0, 9) reads N and (9, 0) reads E.
        Assert.Equal(new[] { "N", "NE", "E", "SE", "S", "SW", "W", "NW" },
            new[] { (0f, 9f), (5f, 5f), (9f, 0f), (5f, -5f), (0f, -9f), (-5f, -5f), (-9f, 0f), (-5f, 5f) }.Select(p => DiscoveryQuery.Direction(o, new Vector3(p.Item1, 0f, p.Item2))));
        // 22° is still north, 23° north-east.
        float Rad(float degrees) => degrees * Mathf.PI / 180f;
        Assert.Equal("N", DiscoveryQuery.Direction(o, new Vector3(Mathf.Sin(Rad(22f)), 0f, Mathf.Cos(Rad(22f)))));
        Assert.Equal("NE", DiscoveryQuery.Direction(o, new Vector3(Mathf.Sin(Rad(23f)), 0f, Mathf.Cos(Rad(23f)))));
        // -22° is north as well, so the north sector reaches equally far to either side of due
        // north.
        Assert.Equal("N", DiscoveryQuery.Direction(o, new Vector3(Mathf.Sin(Rad(-22f)), 0f, Mathf.Cos(Rad(-22f)))));
    }
}
