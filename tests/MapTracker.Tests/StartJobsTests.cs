/*
 * Drives the tracker plugin end to end by sending an ExampleSession text commands (frames, config,
 * spawn, move, draw, press, quit) and checking the game's pins, the config and world JSON files,
 * the HUD tree and the filter window. Each test opens its own session with using, so it is
 * disposed when the test ends. The restart test reuses one folder across two sessions to see what
 * persists. Shown, Pin and SetCatalogReady are called unqualified through the static import of
 * ExampleSession.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using MapTracker;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static ExampleSession;

// The start's jobs (issue 5), driven through the start program as a person would.
[Collection("host")]
public class StartJobsTests
{
    /// <summary>
    /// Keeps only pins that Shown accepts and sorts their names ordinally, so duplicates such as
    /// two Greydwarf pins stay and the result does not depend on the order of the pin list.
    /// </summary>
    static string[] Names() => Minimap.instance.AllPins.Where(Shown).Select(p => p.m_name).OrderBy(n => n, StringComparer.Ordinal).ToArray();
    /// <summary>
    /// Applies the same ordinal order to expected names so Assert.Equal compares them as multisets;
    /// Sorted("Greydwarf", "Camp", "Copper deposit") gives Camp, Copper deposit, Greydwarf.
    /// </summary>
    static string[] Sorted(params string[] names) => names.OrderBy(n => n, StringComparer.Ordinal).ToArray();
    /// <summary>
    /// The part is escaped, so brackets or dots in it match literally; the result is the number of
    /// non-overlapping occurrences.
    /// </summary>
    static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;
    /// <summary>
    /// Polls up to 100 times at 20 ms, about two seconds, and returns as soon as the file exists;
    /// returns false if it never appears.
    /// </summary>
    static bool Written(string path) { for (int i = 0; i < 100 && !File.Exists(path); i++) System.Threading.Thread.Sleep(20); return File.Exists(path); } // files are written on a worker
    /// <summary>
    /// Single throws unless exactly one world file in MapTracker/worlds matches the pattern, so a
    /// missing or duplicated save fails the test.
    /// </summary>
    static JObject WorldFile(ExampleSession s) =>
        JObject.Parse(File.ReadAllText(Directory.GetFiles(s.ConfigFile("MapTracker/worlds"), "20240611_*.json").Single()));

    [Fact]
    public void SettingsMoveFromTheirOldSectionsIntoTheCfg()
    {
        // A fresh temp folder per run, so the seeded config cannot meet files from another run.
        string folder = Path.Combine(Path.GetTempPath(), "maptracker-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
        // Seeds the old layout ([Maps], [Names], [General]) before the session starts, so the
        // plugin has to move each value on load.
        File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "Belbevel.MapTracker.cfg"),
            "[Maps]\nMinimap = false\n\n[Names]\nMinimap name distance = 42\n\n[General]\nDetection radius = 50.5\nGroup threshold = 5\n");
        using var s = new ExampleSession(folder);
        s.Run("frames 30");
        var plugin = Plugin.Instance;
        Assert.False(plugin.SmallMap.Value);
        Assert.Equal(42, plugin.MinimapNameDistance.Value);
        // The old 50.5 comes back as 51, so the move rounds the radius to a whole number.
        Assert.Equal(51, plugin.DetectionRadius.Value);
        Assert.Equal(5, plugin.GroupThreshold.Value);
        string cfg = File.ReadAllText(s.ConfigFile("Belbevel.MapTracker.cfg"));
        // Each [^\[]* stops at the next header, so the pattern passes only if the keys sit inside
        // the named section.
        Assert.Matches(@"\[Minimap\][^\[]*\nMinimap = false[^\[]*\nMinimap name distance = 42", cfg);
        Assert.Matches(@"\[Detection\][^\[]*\nDetection radius = 51", cfg);
        Assert.Matches(@"\[Grouping\][^\[]*\nGroup threshold = 5", cfg);
        Assert.Matches(@"\[Internal\][^\[]*\nRadius slider revision = 2", cfg);
        // The old section and the fractional value must both be gone after the rewrite.
        Assert.DoesNotContain("[Maps]", cfg);
        Assert.DoesNotContain("Detection radius = 50.5", cfg);
    }

    [Fact]
    public void RadiusSliderShowsItsEndsAndRescans()
    {
        using var s = new ExampleSession();
        s.Run("frames 30");
        // With no seeded config the slider starts at 301, its top end, which is labelled as the
        // client maximum.
        Assert.Contains("drawn Detection radius: ∞ — client maximum; value 301", s.Run("draw \"Detection radius\""));
        Assert.Contains("Copper deposit", Names());
        Assert.Contains("drawn Detection radius: 20 m; value 20", s.Run("draw \"Detection radius\" slide 20", "frames 20"));
        Assert.DoesNotContain("Copper deposit", Names()); // 36 m away
        // Zero switches the radius from a distance to line of sight.
        Assert.Contains("drawn Detection radius: Line of sight; value 0", s.Run("draw \"Detection radius\" slide 0"));
        // In view but behind the rock ahead and behind the mist to its left, until the player walks to a clear view.
        bool At(float x, float z) => Minimap.instance.AllPins.Any(p => p.m_pos == new Vector3(x, 0f, z) && Shown(p));
        s.Run("spawn MineRock_Copper 0 14", "spawn MineRock_Copper -16 16", "frames 30");
        // Right after spawning, both rocks are hidden at radius 0 even though they are within
        // about 23 m.
        Assert.False(At(0f, 14f) || At(-16f, 16f));
        s.Run("move 8 0"); s.Until(() => At(0f, 14f));
        // After the first move only the rock at (0, 14) is revealed; the one at (-16, 16) stays
        // hidden until the second move.
        Assert.True(At(0f, 14f) && !At(-16f, 16f));
        s.Run("move -16 8"); s.Until(() => At(-16f, 16f));
        Assert.True(At(-16f, 16f));
        // Sliding back to 301 brings the distant deposit back and writes the value to the cfg.
        s.Run("draw \"Detection radius\" slide 301", "frames 20");
        Assert.Contains("Copper deposit", Names());
        Assert.Contains("Detection radius = 301", File.ReadAllText(s.ConfigFile("Belbevel.MapTracker.cfg")));
    }

    [Fact]
    public void NamesStayEnglishInAnotherGameLanguage()
    {
        using var s = new ExampleSession();
        // Waits for three known pins before switching language, and turns on new-dungeon cards so
        // the crypt spawned later produces one.
        s.Until(() => Pin("Copper deposit") != null && Pin("Burial Chambers") != null && Pin("Charred Fortress") != null).Run("config Notifications \"New dungeons\" true");
        // The reply lists the loaded languages and sample names the game now shows in German,
        // while the checks that follow see English pin names.
        Assert.Contains("language German (of English, German); the game shows Graugnom, Hirsch, Wolf, Dvergr", s.Run("language German"));
        Assert.Contains("Greydwarf", Names());
        Assert.Contains("Copper deposit", Names());
        s.Run("spawn Crypt2 100 100", "frames 20");
        // The discovery card and, below, the window's row label both keep the English name.
        Assert.Contains("Title \"Discovered\"\n    Name \"Burial Chambers\"", s.Run("ui hudroot").Replace("\r", ""));
        Assert.Contains("Label \"Copper deposit\"", s.Run("console maptracker", "ui Rows"));
        // A language no file holds loads English, as does choosing it.
        Assert.Contains("language English (of English, German); the game shows Greydwarf, Deer", s.Run("language Klingon"));
        s.Run("language German");
        // German is chosen first so that choosing English is a real switch back.
        Assert.Contains("the game shows Greydwarf", s.Run("language English"));
    }

    [Fact]
    public void CatalogIsBuiltOnceAndExportedAutomaticallyAndFromItsButton()
    {
        using var s = new ExampleSession();
        // Readiness is saved so it can be restored after the catalog is forced back to collecting.
        bool wasReady = Plugin.Instance.Catalog.Ready;
        SetCatalogReady(false); // put back to collecting
        Assert.Contains("Catalog is still being collected; export deferred until complete.", s.Run("draw \"Export catalog\" click \"Export catalog\""));
        Assert.Contains("Load a world and wait for the catalog first.", s.Run("console maptracker"));
        // The refused console command leaves the window closed.
        Assert.False(Plugin.Instance.Window.Open);
        SetCatalogReady(wasReady);

        string file = s.ConfigFile("MapTracker/catalog.json");
        // After readiness is restored, 60 frames let the automatic export run, and Written waits
        // for the worker to finish the file.
        s.Run("frames 60");
        Assert.True(Plugin.Instance.Catalog.Ready);
        Assert.True(Written(file));
        var keys = JObject.Parse(File.ReadAllText(file))["entries"].Select(e => (string)e["key"]).ToArray();
        Assert.Contains("location:Crypt2", keys);
        Assert.Contains("prefab:portal_wood", keys);
        s.Run("frames 90");
        Assert.False(File.Exists(file + ".bak")); // one scan, one export
        string first = File.ReadAllText(file);
        s.Run("draw \"Export catalog\" click \"Export catalog\"", "frames 5");
        // A manual export keeps the previous file as .bak, so the backup appearing proves the
        // button wrote a second time.
        Assert.True(Written(file + ".bak"));
        Assert.Equal(first, File.ReadAllText(file + ".bak")); // the last file is kept as the backup

        // The console command and the Open filters button open the window once it is ready.
        s.Run("console maptracker");
        Assert.True(Plugin.Instance.Window.Open);
        // Open filters toggles: the first press closes the window the console opened, the second
        // opens it again.
        s.Run("draw \"Open filters\" click \"Open filters\"");
        Assert.False(Plugin.Instance.Window.Open);
        s.Run("draw \"Open filters\" click \"Open filters\"");
        Assert.True(Plugin.Instance.Window.Open);
    }

    [Fact]
    public void PinsFollowTypesRelationsAndMovingCreaturesOnBothMaps()
    {
        using var s = new ExampleSession();
        s.Run("frames 30");
        // The default view shows seven pins, two of them Greydwarf; the large map shows the same
        // seven.
        Assert.Equal(Sorted("Camp", "Greydwarf", "Greydwarf", "Copper deposit", "Portal: Home", "Burial Chambers", "Charred Fortress"), Names());
        s.Run("map large");
        Assert.Equal(7, Names().Length);
        s.Run("map small", "config Creatures Animals true", "config Creatures Tamed true", "config Creatures Friendly true", "frames 20");
        Assert.Contains("Deer", Names()); Assert.Contains("Wolf", Names()); Assert.Contains("Dvergr", Names());
        // Hostile off drops the Greydwarfs and Tamed off drops the Wolf. The Deer's own type key
        // hides it although Animals is on, and the bush type adds two Raspberries pins.
        s.Run("config Creatures Hostile false", "config Creatures Tamed false", "config Types prefab:Deer false", "config Types prefab:RaspberryBush true", "frames 20");
        Assert.Equal(Sorted("Camp", "Copper deposit", "Portal: Home", "Burial Chambers", "Charred Fortress", "Dvergr", "Raspberries", "Raspberries"), Names());

        // A creature's pin moves with it.
        s.Run("config Creatures Hostile true", "frames 5");
        // World.Find("1:1") is the creature whose pin is followed; the check below first makes
        // sure it really moved.
        var greydwarf = World.Find("1:1").transform;
        Vector3 before = greydwarf.position;
        s.Run("frames 10");
        Assert.NotEqual(before, greydwarf.position);
        // The pin must lie within 0.2 m of the creature's current position, not where it was.
        Assert.Contains(Minimap.instance.AllPins, p => p.m_name == "Greydwarf" && Vector3.Distance(p.m_pos, greydwarf.position) < 0.2f);
    }

    [Fact]
    public void PickedDepletedAndDestroyedObjectsChangeTheirPins()
    {
        using var s = new ExampleSession();
        s.Run("config Types prefab:RaspberryBush true", "config \"Keep discovered markers\" prefab:RaspberryBush true", "frames 30", "pick 1:5", "pick 1:7", "frames 20");
        // Picked objects get a Collected pin that stays hidden until the Completed categories are
        // switched on.
        Assert.Null(Pin("Raspberries — Collected"));
        Assert.Null(Pin("Copper deposit — Collected"));
        s.Run("config Completed Plants true", "config Completed Ore true");
        Assert.True(Pin("Raspberries — Collected").m_checked);
        Assert.True(Pin("Copper deposit — Collected").m_checked);
        // Destroying the kept bush 1:6 gives a second checked Collected pin, while destroying 1:2
        // leaves a single Greydwarf pin.
        s.Run("destroy 1:6", "destroy 1:2", "frames 20");
        Assert.Equal(2, Minimap.instance.AllPins.Count(p => p.m_name == "Raspberries — Collected" && p.m_checked));
        Assert.Single(Minimap.instance.AllPins, p => p.m_name == "Greydwarf");
    }

    [Fact]
    public void DiscoveriesAndARetiredPortalSurviveARestart()
    {
        string folder;
        using (var s = new ExampleSession())
        {
            // The folder is kept so the second session can open the same saved state.
            folder = s.Folder;
            s.Run("frames 30");
            Assert.True(Shown(Pin("Portal: Home")));
            s.Run("destroy 1:8", "frames 5");
            Assert.Null(Pin("Portal: Home"));
            // Quit writes the world file, which is read before the session is disposed.
            s.Run("config \"Keep discovered markers\" prefab:MineRock_Copper true", "config Detection \"Detection radius\" 5", "quit");
            var file = WorldFile(s);
            // Saved markers are 1:7, 1:11 and 1:12 in that order, and the destroyed portal is
            // recorded separately as removed.
            Assert.Equal(new[] { "1:7", "1:11", "1:12" }, file["markers"].Select(m => (string)m["id"]).ToArray());
            Assert.Equal("1:8", (string)file["removedPortals"].Single()["id"]);
        }
        // The same folder again: nothing is within 5 m, the kept discoveries come from the file, the portal stays retired.
        using (var s = new ExampleSession(folder))
        {
            s.Run("frames 30");
            // The portal pin does not come back after the restart.
            Assert.Equal(Sorted("Camp", "Copper deposit", "Burial Chambers", "Charred Fortress"), Names());
        }
    }

    [Fact]
    public void MinimapCreatureNamesKeepTheirDistanceWithHysteresisAndAreDiagnosed()
    {
        using var s = new ExampleSession();
        string log = s.Run("frames 30", "config Creatures Animals true", "frames 30");
        // The diagnostic must report the small map, a 60 m name radius, at least one character and
        // the expected font, and no glyph failure.
        Assert.Matches(@"Minimap name diagnostic: mode=Small, visibleCreatures=\d, nameRadius=60m, .*chars=[1-9].*font=AveriaSerifLibre-Bold SDF", log);
        Assert.DoesNotContain("produced no glyphs", log);
        // Returns the Deer's label line from the small map's pin root; a hidden label shows as
        // (transparent).
        string Deer() => Regex.Match(s.Run("ui small/map/pin_root"), "MapTrackerNearbyCreatureName.*\"Deer\"").Value;
        Assert.Equal("MapTrackerNearbyCreatureName \"Deer\"", Deer()); // 32 m away
        s.Run("config Minimap \"Minimap name distance\" 30", "frames 5");
        // Lowering the distance to 30 keeps the 32 m Deer shown, because the default hysteresis
        // adds 5 m once a name is visible.
        Assert.Equal("MapTrackerNearbyCreatureName \"Deer\"", Deer()); // within 30 + 5 m once shown
        s.Run("config Names \"Name distance hysteresis meters\" 0", "frames 5");
        // With hysteresis 0 the limit is exactly 30 m, so the Deer at 32 m goes transparent, and
        // 35 shows it again.
        Assert.Equal("MapTrackerNearbyCreatureName (transparent) \"Deer\"", Deer());
        s.Run("config Minimap \"Minimap name distance\" 35", "frames 5");
        Assert.Equal("MapTrackerNearbyCreatureName \"Deer\"", Deer());
    }

    [Fact]
    public void CardsForANewDungeonANotifyTypeAndTheCreatureSearchArrow()
    {
        using var s = new ExampleSession();
        // Spawning a crypt with new-dungeon cards on puts a Discovered card on the HUD.
        s.Run("frames 30", "config Notifications \"New dungeons\" true", "spawn Crypt2 100 100", "frames 20");
        Assert.Contains("MapTrackerDiscoveryCard\n    Title \"Discovered\"\n    Name \"Burial Chambers\"", s.Run("ui hudroot").Replace("\r", ""));
        // Notify from the window on the bush row, then a bush appears.
        s.Run("frames 200", "config Types prefab:RaspberryBush true", "frames 20", "console maptracker", "press \"Rows/Content/Raspberries (bush)/Notify\"",
            "press \"MapTracker Filters/Title/Close\"", "spawn RaspberryBush 30 30", "frames 20");
        Assert.Contains("Title \"Discovered\"\n    Name \"Raspberries\"", s.Run("ui hudroot").Replace("\r", ""));
        // Adding prefab:Deer to the notify keys produces a Creature found card and a search
        // destination.
        s.Run("frames 200", "config Creatures Animals true", "config Notifications \"Object type keys\" prefab:Deer", "frames 20");
        string hud = s.Run("ui hudroot").Replace("\r", "");
        Assert.Contains("Title \"Creature found\"\n    Name \"Deer\"", hud);
        // The destination text carries the creature's name and its distance, 32 m.
        Assert.Contains("Destination \"[Search] Deer\\n32 m\"", hud);
        var arrow = Hud.instance.m_rootObject.transform.Find("MapTrackerNavigationHud").Find("Direction").GetComponent<Graphic>();
        // The navigation arrow for a creature search is drawn in light green (0.5, 1, 0.5).
        Assert.Equal(new Color(.5f, 1f, .5f), arrow.color);
    }

    [Fact]
    public void AnySettingChangeRefreshesThePinsAtOnce()
    {
        using var s = new ExampleSession();
        s.Run("frames 30");
        // Turning the minimap off leaves only Camp among the shown pins.
        s.Run("config Minimap Minimap false");
        Assert.Equal(new[] { "Camp" }, Names());
        // With Enabled off the plugin's pins leave AllPins altogether, not only the shown list.
        s.Run("config Minimap Minimap true", "config General Enabled false");
        Assert.Equal(new[] { "Camp" }, Minimap.instance.AllPins.Select(p => p.m_name));
        s.Run("config General Enabled true", "frames 1", "config \"Map categories\" \"Minimap: Portals\" false");
        // Turning off the minimap portal category keeps all seven pins and only hides the portal.
        Assert.Equal(7, Minimap.instance.AllPins.Count);
        Assert.False(Shown(Pin("Portal: Home")));
        // Each map has its own category switch.
        s.Run("map large");
        Assert.True(Shown(Pin("Portal: Home")));
        s.Run("config \"Map categories\" \"Large map: Portals\" false");
        // The large map's own portal switch hides the portal while other pins stay shown.
        Assert.True(!Shown(Pin("Portal: Home")) && Shown(Pin("Burial Chambers")));
    }

    [Fact]
    public void QuittingSavesTheLastChangeAndGivesTheGameItsInputBack()
    {
        // The TakeInput method is looked up so the Harmony patch on it can be checked before and
        // after quitting.
        var takeInput = AccessTools.Method(typeof(Player), "TakeInput");
        using var s = new ExampleSession();
        s.Run("frames 30", "console maptracker", "pick 1:7");
        Assert.True(TextInput.IsVisible()); // the open window owns the cursor
        Assert.NotNull(Harmony.GetPatchInfo(takeInput));
        string output = s.Run("quit");
        Assert.DoesNotContain("failed", output);
        // The pick made just before quit is saved as collected.
        Assert.True((bool)WorldFile(s)["markers"].Single(m => (string)m["id"] == "1:7")["collected"]);
        Assert.Null(Plugin.Instance);
        Assert.False(TextInput.IsVisible());
        // After quit no patch on TakeInput belongs to the plugin's Guid, the cursor is released
        // and no MapTracker object is left.
        Assert.DoesNotContain(Harmony.GetPatchInfo(takeInput)?.Owners ?? Enumerable.Empty<string>(), o => o == Plugin.Guid);
        Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<GameObject>(), go => go.name.StartsWith("MapTracker"));
    }

    [Fact]
    public void UpdateErrorsAreLoggedAtMostEveryFifteenSeconds()
    {
        using var s = new ExampleSession();
        var plugin = Plugin.Instance;
        var window = plugin.Window;
        plugin.Window = null; // a fault inside the frame's work
        try
        {
            // The first failure is logged once within 30 frames; the next 400 frames log nothing,
            // and the following 60 log exactly one more.
            Assert.Equal(1, Count(s.Run("frames 30"), "MapTracker update failed"));
            Assert.Equal(0, Count(s.Run("frames 400"), "MapTracker update failed"));
            Assert.Equal(1, Count(s.Run("frames 60"), "MapTracker update failed"));
        }
        finally { plugin.Window = window; }
    }
}
