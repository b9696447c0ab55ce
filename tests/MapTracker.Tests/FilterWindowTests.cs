/*
 * Drives the filter window through text commands sent to an ExampleSession, then reads back UI
 * dumps, config entries, the config files on disk and the minimap pins after each step. Each test
 * builds its own session and disposes it at the end. The Discoveries test opens a second session
 * on the first one's folder to check that state survives a restart. The host collection keeps
 * these tests from running in parallel with the other classes in that collection, since all of
 * them read the shared Plugin.Instance and Minimap.instance. Labels and Value turn UI text and
 * config entries into plain values that the asserts compare.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using MapTracker;
using Xunit;
using static ExampleSession;

// The filter window driven from the start program as a player would: its type list, presets and discoveries.
[Collection("host")]
public class FilterWindowTests
{
    /// <summary>
    /// Pulls every quoted Label "..." value out of a UI dump in the order it appears, so a dump
    /// holding Label "A" then Label "B" gives {A, B}; an empty label gives an empty string.
    /// </summary>
    static string[] Labels(string ui) => Regex.Matches(ui, "Label \"([^\"]*)\"").Select(m => m.Groups[1].Value).ToArray();
    /// <summary>
    /// A missing section or key counts as false instead of throwing, so an assert that a value is
    /// False cannot tell an absent entry from one that is switched off.
    /// </summary>
    static bool Value(string section, string key) => Plugin.Instance.Config.TryGetEntry<bool>(section, key, out var e) && e.Value;

    [Fact]
    public void WindowListsTypesAndChangesTheirSettings()
    {
        // The using declaration disposes the session when the method ends.
        using var s = new ExampleSession();
        // While the catalog is not ready, the console command refuses to open the window and
        // prints the hint checked on the next line.
        SetCatalogReady(false); // put back to collecting
        Assert.Contains("Load a world and wait for the catalog first.", s.Run("console maptracker"));
        Assert.False(Plugin.Instance.Window.Open);
        // Once the catalog is ready, 60 frames let the world settle before the command is sent
        // again.
        SetCatalogReady(true);
        s.Run("frames 60", "console maptracker");
        Assert.True(Plugin.Instance.Window.Open);
        // Rows are read from the dump of the Rows content node; the deposit must be listed before
        // any filter is applied.
        Assert.Contains("Copper deposit", Labels(s.Run("ui \"Body/Rows/Content\"")));
        // The search ignores case: upper-case RASP still finds both raspberry rows, in this order.
        Assert.Equal(new[] { "Raspberries (bush)", "Raspberries (dropped)" }, Labels(s.Run("type Body/Search RASP", "ui \"Body/Rows/Content\"")));
        // The search matches a member's prefab as well as the label.
        Assert.Equal(new[] { "Copper deposit" }, Labels(s.Run("type Body/Search minerock", "ui \"Body/Rows/Content\"")));
        // Typing an empty string clears the search, so the category filter is tested on its own.
        s.Run("type Body/Search \"\"");
        // Choosing the Ore category narrows the rows to the single ore type.
        Assert.Equal(new[] { "Copper deposit" }, Labels(s.Run("press Categories/Content/Ore", "ui \"Body/Rows/Content\"")));
        // The Ore switch of the minimap hides the deposit there only.
        s.Run("press Body/Minimap");
        // The minimap and the large map keep separate per-category entries, so only the Minimap
        // key flips.
        Assert.False(Value("Map categories", "Minimap: Ore"));
        Assert.True(Value("Map categories", "Large map: Ore"));
        // Still on the small map, the deposit pin is hidden; it shows again once the large map is
        // open.
        Assert.False(Shown(Pin("Copper deposit")));
        s.Run("map large");
        Assert.True(Shown(Pin("Copper deposit")));
        // Goes back to the small map and to all categories, so the later row lookups see every
        // type.
        s.Run("map small", "press \"Categories/Content/All categories\"");
        // Intersect keeps the order of the rows shown, so this checks that the three kept types
        // appear in this order and the deposit is absent, whatever other rows exist.
        var kept = Labels(s.Run("press \"Body/Kept only\"", "ui \"Body/Rows/Content\""));
        Assert.Equal(new[] { "Burial Chambers", "Charred Fortress", "Portal" }, kept.Intersect(new[] { "Burial Chambers", "Charred Fortress", "Copper deposit", "Portal" }));
        // A second press turns the Kept only filter off again.
        s.Run("press \"Body/Kept only\"");
        // Selected only leaves out the chest, which is not shown yet; the press after it turns the
        // filter off.
        Assert.DoesNotContain("Treasure chest", Labels(s.Run("press \"Body/Selected only\"", "ui \"Body/Rows/Content\"")));
        s.Run("press \"Body/Selected only\"");

        // Show, Keep and Notify on the two chests of one row; the pins follow.
        Assert.Null(Pin("Treasure chest"));
        // The chest row stands for two prefabs, so each button changes the setting of both
        // members.
        s.Run("press \"Treasure chest/Show\"", "press \"Treasure chest/Keep\"", "press \"Treasure chest/Notify\"");
        // Pins are rebuilt a few frames later, so the test waits until both chests are shown
        // instead of asserting at once.
        s.Until(() => Minimap.instance.AllPins.Count(p => p.m_name == "Treasure chest" && Shown(p)) == 2);
        // Each member key must be on in both the Types section and the Keep discovered markers
        // section.
        foreach (var key in new[] { "prefab:TreasureChest_meadows", "prefab:TreasureChest_charredfortress" })
            Assert.True(Value("Types", key) && Value("Keep discovered markers", key));
        // The config file on disk holds the two keys on one comma-joined line, in this order.
        Assert.Contains("Object type keys = prefab:TreasureChest_charredfortress,prefab:TreasureChest_meadows", File.ReadAllText(s.ConfigFile("Belbevel.MapTracker.cfg")));
        Assert.Equal(2, Minimap.instance.AllPins.Count(p => p.m_name == "Treasure chest" && Shown(p)));
        // Turning Show off removes the deposit pin after some frames and sets its Types entry to
        // false.
        s.Run("press \"Copper deposit/Show\""); s.Until(() => Pin("Copper deposit") == null);
        Assert.False(Value("Types", "prefab:MineRock_Copper"));
        Assert.Null(Pin("Copper deposit"));

        // The player can't walk while it is open; Escape and Close close it; the map's gear and Open filters open it.
        Assert.Contains("blocked; player stays at (0.0, 0.0)", s.Run("move 3 0"));
        // Escape closes the window, and after that the same move succeeds.
        s.Run("key Escape");
        Assert.False(Plugin.Instance.Window.Open);
        Assert.Contains("player at (3.0, 0.0)", s.Run("move 3 0"));
        // MapTrackerFilters is the gear button on the large map.
        s.Run("map large", "press MapTrackerFilters");
        Assert.True(Plugin.Instance.Window.Open);
        s.Run("press \"MapTracker Filters/Title/Close\"");
        Assert.False(Plugin.Instance.Window.Open);
        // The draw command renders an Open filters control and clicks it, which is a second way to
        // open the window.
        s.Run("draw \"Open filters\" click \"Open filters\"");
        Assert.True(Plugin.Instance.Window.Open);

        // Ctrl+click on a marker of the large map opens the window on its row.
        s.Run("key Escape", "map large");
        // The portal pin's UI position gives the pointer its screen coordinates, rounded to whole
        // pixels by the 0 format.
        var at = Pin("Portal: Home").m_uiElement.position;
        // Control is held only around the click.
        s.Run($"pointer {at.x:0} {at.y:0}", "hold LeftControl", "key Mouse0", "release LeftControl");
        Assert.True(Plugin.Instance.Window.Open);
        // The window switches to the marker's category and focuses the portal's type key.
        Assert.Equal(("Portals", "prefab:portal_wood"), (Plugin.Instance.Window.Category, Plugin.Instance.Window.FocusedKey));
        // The focused category's button appears with a colour in the dump.
        Assert.Contains("Portals [button #4C8C47]", s.Run("ui \"Categories/Content/Portals\""));
        // Only the portal row stays listed.
        Assert.Equal(new[] { "Portal" }, Labels(s.Run("ui \"Body/Rows/Content\"")));
    }

    [Fact]
    public void PresetsSaveApplyCycleAndDelete()
    {
        using var s = new ExampleSession();
        string file = s.ConfigFile("MapTracker/presets.json");
        s.Run("frames 60", "console maptracker", "press Tabs/Presets", "press \"Presets/Save current\"");
        Assert.Contains("Message \"Enter a preset name (1–80 characters).\"", s.Run("press Presets/Save", "ui Presets/Message"));
        Assert.False(File.Exists(file));
        s.Run("type Presets/Name \"My set\"", "press Presets/Save");
        Assert.Contains("\"My set\"", File.ReadAllText(file));

        s.Run("press Tabs/Types", "press \"Copper deposit/Show\"", "frames 3");
        Assert.Null(Pin("Copper deposit"));
        s.Run("press Tabs/Presets", "press \"My set/Apply\"", "frames 3");
        Assert.True(Value("Types", "prefab:MineRock_Copper"));
        Assert.NotNull(Pin("Copper deposit"));
        s.Run("press \"Built-in: Gathering/Apply\"", "frames 30");
        Assert.True(Value("Types", "prefab:RaspberryBush"));
        Assert.False(Value("Types", "prefab:MineRock_Copper"));
        Assert.Equal(new[] { "Raspberries" }, Minimap.instance.AllPins.Where(p => p.m_ownerID == 0).Select(p => p.m_name).Distinct());

        // Next goes on from the applied preset, built-ins first, then the saved ones, and wraps.
        string next = s.Run("press Presets/Next", "press Presets/Next", "press Presets/Next", "press Presets/Next");
        Assert.Equal(new[] { "Built-in: Exploration", "Built-in: Household", "My set", "Built-in: Default" },
            Regex.Matches(next, @"\[TopLeft\] Preset: (.*)").Select(m => m.Groups[1].Value.Trim()));

        s.Run("press \"My set/Delete\"", "press \"Built-in: Exploration/Delete\"");
        Assert.Equal(new[] { "Built-in: Default", "Built-in: Gathering", "Built-in: Household" }, Labels(s.Run("ui Presets/List/Content")));
        string json = File.ReadAllText(file);
        Assert.DoesNotContain("My set", json);
        Assert.Contains("Exploration", json);

        s.Run("press \"Built-in: Gathering/Apply\"", "press Presets/Minimal", "frames 3");
        Assert.True(Value("Types", "prefab:MineRock_Copper") && Value("Creatures", "Hostile"));
        Assert.False(Value("Types", "prefab:RaspberryBush") || Value("Creatures", "Animals"));
    }

    [Fact]
    public void DiscoveriesListFavouriteNavigateAndLocate()
    {
        string folder;
        using (var s = new ExampleSession())
        {
            folder = s.Folder;
            s.Run("frames 60", "move 20 -10", "move 0 0", "console maptracker", "press Tabs/Discoveries", "frames 3");
            string list = s.Run("ui Discoveries/Results/Content");
            var known = new[] { "Charred Fortress", "Burial Chambers", "Copper deposit", "Portal: Home" };
            Assert.Equal(known.Reverse(), Labels(list).Intersect(known));
            Assert.Contains("Distance \"25 m E\"", list);
            Assert.Contains("Distance \"36 m SW\"", list);
            Assert.Equal(new[] { "Copper deposit" }, Labels(s.Run("type Discoveries/Search copper", "frames 3", "ui Discoveries/Results/Content")));
            s.Run("type Discoveries/Search \"\"", "frames 3", "press \"Copper deposit/Favourite\"", "frames 3");
            Assert.Equal("[Fav] Copper deposit", Labels(s.Run("ui Discoveries/Results/Content"))[0]);

            s.Run("press \"Portal: Home/Navigate\"", "frames 2");
            var tools = Plugin.Instance.Tracking.Discoveries;
            Assert.True(tools.IsTarget(Plugin.Instance.Tracking.Records.Single(r => r.portalTag == "Home")));
            // Escape closes the view first, then the window; then the HUD shows the target's arrow.
            s.Run("key Escape");
            Assert.Contains("Discoveries (off)", s.Run("ui \"MapTracker Filters\""));
            Assert.True(Plugin.Instance.Window.Open);
            s.Run("key Escape");
            Assert.False(Plugin.Instance.Window.Open);
            Assert.Contains("Destination \"Portal: Home\\n25 m\"", s.Run("frames 2", "ui hudroot/MapTrackerNavigationHud"));
            Assert.Matches("\"Portal: Home\" .* tint=#FFCC40", s.Run("pins"));

            s.Run("console maptracker", "press Tabs/Discoveries", "frames 3", "press \"Burial Chambers/Show on map\"", "frames 2");
            Assert.False(Plugin.Instance.Window.Open);
            Assert.Equal(Minimap.MapMode.Large, Minimap.instance.m_mode);
            Assert.Contains("\"Burial Chambers\" Icon3 at (60.0, 50.0) icon=mapicon_icon3 tint=#FFCC40 ui@(960,540)", s.Run("pins"));
        }
        using (var s = new ExampleSession(folder))
        {
            s.Run("frames 10", "console maptracker", "press Tabs/Discoveries", "frames 3");
            Assert.Equal("[Fav] Copper deposit", Labels(s.Run("ui Discoveries/Results/Content"))[0]);
        }
    }
}
