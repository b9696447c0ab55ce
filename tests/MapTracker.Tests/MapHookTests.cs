/*
 * Exercises the game hooks end to end. A session is started, and Settled waits until the catalog
 * is ready and the portal and dungeon pins are in place. Commands then move the player, click on
 * the large map and change config, while the tests inspect pins, their child parts, marker
 * records, navigation state and the saved world file. Parts are found by game object name under
 * each pin's UI element, including inactive ones. Saved polls the world json, which is written on
 * a worker thread, so disk checks do not race the write.
 */
using System;
using System.IO;
using System.Linq;
using MapTracker;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static ExampleSession;

// The game hooks driven from the start program: the pin rebuild, the large map's clicks, a dungeon's door and a chest.
[Collection("host")]
public class MapHookTests
{
    /// <summary>
    /// Searches inactive children too, so a part that exists but is hidden is still found; it
    /// returns null when no child has the name.
    /// </summary>
    static Transform Part(Minimap.PinData pin, string name) =>
        pin.m_uiElement.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.gameObject.name == name);
    /// <summary>
    /// True only when the part exists and is active through all of its parents.
    /// </summary>
    static bool PartShown(Minimap.PinData pin, string name) => Part(pin, name)?.gameObject.activeInHierarchy == true;
    /// <summary>
    /// With no CanvasGroup on the label, the null alpha compares unequal to 0, so the label counts
    /// as shown.
    /// </summary>
    static bool LabelShown(Minimap.PinData pin) => pin.m_NamePinData?.PinNameGameObject is GameObject label &&
        label.activeInHierarchy && label.GetComponent<CanvasGroup>()?.alpha != 0f;
    /// <summary>
    /// Invariant formatting keeps a decimal point in the pointer command whatever the machine's
    /// culture.
    /// </summary>
    static string Point(Minimap.PinData pin) => FormattableString.Invariant($"pointer {pin.m_uiElement.position.x} {pin.m_uiElement.position.y}");
    /// <summary>
    /// Alt is held only around the one key press.
    /// </summary>
    static string[] AltClick(string button) => new[] { "hold LeftAlt", "key " + button, "release LeftAlt" };
    /// <summary>
    /// First throws if no record has the type.
    /// </summary>
    static MarkerRecord Record(string type) => Plugin.Instance.Tracking.Records.First(r => r.type == type);
    // Waits as a player would until the world's catalog is ready and the portal and both dungeons are pinned (a cold start scans slower).
    static ExampleSession Settled(ExampleSession s) => s.Until(() => Plugin.Instance.Catalog.Ready && new[] { "Portal: Home", "Burial Chambers", "Charred Fortress" }.All(n => Shown(Pin(n))));
    static DiscoveryTools Navigation => Plugin.Instance.Tracking.Discoveries;
    // The world file is written on a worker thread: waits (also in real time) until it holds the value, then reports it.
    static bool? Saved(ExampleSession s, string type, string key, bool value)
    {
        // IO or JSON errors from a half-written file give null, so the loop below simply tries
        // again.
        bool? Read()
        {
            try
            {
                // Single throws unless exactly one world file exists, and that exception is not
                // caught here.
                string file = Directory.GetFiles(Path.Combine(s.Folder, "BepInEx", "config", "MapTracker", "worlds"), "*.json").Single();
                // A missing marker or a missing key also gives null.
                return (bool?)JObject.Parse(File.ReadAllText(file))["markers"].FirstOrDefault(m => (string)m["type"] == type)?[key];
            }
            catch (Exception e) when (e is IOException || e is Newtonsoft.Json.JsonException) { return null; }
        }
        bool? saved = null;
        // Up to 200 rounds, each running five frames and sleeping 10 ms, stop as soon as the read
        // matches. On timeout the last read is returned, so the caller's assert fails on that
        // value.
        for (int i = 0; i < 200 && (saved = Read()) != value; i++) { s.Run("frames 5"); System.Threading.Thread.Sleep(10); }
        return saved;
    }

    [Fact]
    public void CreaturePinsShowTrophiesOrRelationDotsWithStars()
    {
        using var s = Settled(new ExampleSession());
        // Tamed is set once the first catalog has applied the minimal preset.
        s.Run("config Creatures Tamed true");
        // Waits for the wolf pin, which is used below as the tamed case.
        s.Until(() => Shown(Pin("Wolf")));
        var greydwarfs = Minimap.instance.AllPins.Where(p => p.m_name == "Greydwarf").ToList();
        // The minimap shows trophy heads; only the level 2 Greydwarf has a star.
        Assert.All(greydwarfs, p => Assert.Equal("TrophyGreydwarf", Part(p, "Head").GetComponent<Image>().sprite.name));
        // Single with a predicate passes only when exactly one Greydwarf shows the stars part.
        Assert.Single(greydwarfs, p => PartShown(p, "MapTrackerCreatureStars"));
        // The large map at its opening zoom shows dots coloured by relation: hostile red, tamed cyan.
        s.Run("map large", "frames 2");
        // At the opening zoom the badge part is hidden, and the plain icon carries the relation
        // colour instead.
        Assert.All(greydwarfs, p => Assert.False(PartShown(p, "MapTrackerCreatureBadge")));
        Assert.True(greydwarfs.All(p => p.m_iconElement.enabled && p.m_iconElement.color == Color.red));
        Assert.Equal(Color.cyan, Pin("Wolf").m_iconElement.color);
        // The stars stay visible on the large map as well.
        Assert.Single(greydwarfs, p => PartShown(p, "MapTrackerCreatureStars"));
        // Zoomed in, heads; with Creature icons off, dots again.
        s.Run("pointer 960 540", "scroll 7");
        Assert.All(greydwarfs, p => Assert.True(PartShown(p, "MapTrackerCreatureBadge") && !p.m_iconElement.enabled));
        // Turning creature icons off brings back the coloured dot at the same zoom.
        s.Run("config \"Large map\" \"Creature icons\" false");
        Assert.All(greydwarfs, p => Assert.True(!PartShown(p, "MapTrackerCreatureBadge") && p.m_iconElement.enabled));
    }

    [Fact]
    public void DungeonPinsShowTheirSymbol()
    {
        using var s = Settled(new ExampleSession());
        // Both dungeon kinds carry the entrance part on the minimap.
        Assert.True(PartShown(Pin("Burial Chambers"), "DungeonEntranceIcon") && PartShown(Pin("Charred Fortress"), "DungeonEntranceIcon"));
        // The portal pin has no such child at all, not just a hidden one.
        Assert.Null(Part(Pin("Portal: Home"), "DungeonEntranceIcon"));
        s.Run("map large", "frames 2");
        Assert.True(PartShown(Pin("Burial Chambers"), "DungeonEntranceIcon"));
    }

    [Fact]
    public void OverlappingMarkersGroupWithACountAndExpandOnClick()
    {
        using var s = Settled(new ExampleSession());
        // Three more deposits are spawned near the first one, making four close enough to group on
        // the large map.
        s.Run("spawn MineRock_Copper -31 -20", "spawn MineRock_Copper -30 -22", "spawn MineRock_Copper -32 -21");
        s.Until(() => Minimap.instance.AllPins.Count(p => p.m_name == "Copper deposit") == 4).Run("map large", "frames 2");
        var rocks = Minimap.instance.AllPins.Where(p => p.m_name == "Copper deposit").ToList();
        // Exactly one pin of the group stays shown and carries the count.
        var shown = Assert.Single(rocks, Shown);
        Assert.Equal("4", Part(shown, "MapTrackerGroupCount").GetComponent<TMP_Text>().text);
        // A click expands the group with its tooltip; a second click closes it.
        string output = s.Run(Point(shown), "key Mouse0", "ui MapTrackerGroupTooltip");
        Assert.All(rocks, p => Assert.True(Shown(p)));
        Assert.Contains("\"Objects: 4\\nCopper deposit\"", output);
        Assert.DoesNotContain("MapTrackerGroupTooltip (off)", output);
        // The pointer stays on the pin, so the second click collapses the group again.
        s.Run("key Mouse0");
        Assert.Single(rocks, Shown);
        Assert.Contains("MapTrackerGroupTooltip (off)", s.Run("ui MapTrackerGroupTooltip"));
    }

    [Fact]
    public void LargeMapNamesAreLaidOutAndFollowHidingSizesAndZoom()
    {
        using var s = Settled(new ExampleSession());
        s.Run("map large", "frames 2");
        Minimap.PinData portal = Pin("Portal: Home"), crypt = Pin("Burial Chambers"), camp = Pin("Camp");
        // Far out the map's own names stay, MapTracker's wait for a close zoom.
        Assert.True(LabelShown(camp) && !LabelShown(portal) && !LabelShown(crypt));
        s.Run("pointer 960 540", "scroll 7");
        Assert.True(LabelShown(portal) && LabelShown(crypt));
        // 18 is the name size before the config change below.
        Assert.Equal(18f, portal.m_NamePinData.PinNameText.fontSize);
        // A portal's name goes above its icon, others keep the map's place below.
        Assert.True(portal.m_NamePinData.PinNameText.rectTransform.position.y > portal.m_uiElement.position.y);
        Assert.True(crypt.m_NamePinData.PinNameText.rectTransform.position.y < crypt.m_uiElement.position.y);
        s.Run("config Names \"Object name size\" 24");
        Assert.Equal(24f, portal.m_NamePinData.PinNameText.fontSize);
        // Hiding large map names affects the portal's name but not the camp's.
        s.Run("config \"Large map\" \"Hide large map names\" true");
        Assert.True(!LabelShown(Pin("Portal: Home")) && LabelShown(Pin("Camp")));
        s.Run("config \"Large map\" \"Hide large map names\" false");
        Assert.True(LabelShown(Pin("Portal: Home")));
        // Zooming back out hides the name again.
        s.Run("scroll -7");
        Assert.False(LabelShown(Pin("Portal: Home")));
        // A name helper handed another name object gives the first one back shown.
        var name = new GameObject("PinName"); var helper = new NativeNameVisibility();
        helper.Apply(name, false); helper.Apply(new GameObject("PinName"), false);
        Assert.True(name.activeSelf && name.GetComponent<CanvasGroup>().alpha == 1f);
    }

    [Fact]
    public void HoverLabelShowsTheMarkerUnderThePointer()
    {
        using var s = Settled(new ExampleSession());
        s.Run("map large", "frames 2");
        // With the pointer on the portal pin the hover label shows its name; over an empty spot
        // the label is off.
        Assert.Contains("MapTrackerCreatureHoverName \"Portal: Home\"", s.Run(Point(Pin("Portal: Home")), "ui MapTrackerCreatureHoverName"));
        Assert.Contains("MapTrackerCreatureHoverName (off)", s.Run("pointer 1500 300", "ui MapTrackerCreatureHoverName"));
    }

    [Fact]
    public void AnotherPlayersPinHidesWhileOtherPlayerPinsIsOff()
    {
        using var s = Settled(new ExampleSession());
        // Turning other player pins off hides the camp pin and its name, while the portal stays.
        s.Run("map large", "config Sharing \"Other player pins\" false");
        Assert.True(!Shown(Pin("Camp")) && !LabelShown(Pin("Camp")) && Shown(Pin("Portal: Home")));
        s.Run("map small");
        Assert.False(Shown(Pin("Camp")));
        s.Run("config Sharing \"Other player pins\" true");
        // Turning it back on shows the camp on the small map at once.
        Assert.True(Shown(Pin("Camp")));
        s.Run("map large");
        Assert.True(Shown(Pin("Camp")) && LabelShown(Pin("Camp")));
    }

    [Fact]
    public void ClickingADungeonTogglesItsCompletion()
    {
        using var s = Settled(new ExampleSession());
        s.Run("map large", "frames 2");
        // Clicking a dungeon pin toggles completion: the checked flag, the record, the grey icon
        // and the saved file all change together.
        s.Run(Point(Pin("Burial Chambers")), "key Mouse0", "frames 2");
        var crypt = Pin("Burial Chambers");
        Assert.True(crypt.m_checked && Record("location:Crypt2").completed);
        Assert.Equal(Color.gray, crypt.m_iconElement.color);
        // Saved waits for the worker-thread write to reach disk.
        Assert.True(Saved(s, "location:Crypt2", "completed", true));
        // The pointer is still on the pin, so a second click clears completion and restores white.
        s.Run("key Mouse0", "frames 2");
        Assert.False(Pin("Burial Chambers").m_checked || Record("location:Crypt2").completed);
        Assert.Equal(Color.white, Pin("Burial Chambers").m_iconElement.color);
        // If the file never shows false, the last value read (true or null) makes the assert fail.
        Assert.False(Saved(s, "location:Crypt2", "completed", false));
    }

    [Fact]
    public void AltClickSelectsATargetAndRightClickOrF10CancelsIt()
    {
        using var s = Settled(new ExampleSession());
        // Sharing discoveries is turned on so the shared destination below can be set.
        s.Run("config Sharing \"Share discoveries\" true", "map large", "frames 2");
        s.Run(Point(Pin("Portal: Home")));
        s.Run(AltClick("Mouse0"));
        var portal = Record("prefab:portal_wood");
        // Alt with a left click on the portal makes its record the target, tints the pin, shows
        // the selected part and fills the large map's distance line.
        Assert.True(Navigation.IsTarget(portal));
        Assert.Equal(new Color(1f, 0.8f, 0.25f), Pin("Portal: Home").m_iconElement.color);
        Assert.True(PartShown(Pin("Portal: Home"), "MapTrackerSelectedTarget"));
        Assert.Contains("MapTrackerNavigation \"Portal: Home\\n25 m · E\"", s.Run("ui IngameGui/large/MapTrackerNavigation"));
        // Right click on a target (here the dungeon) cancels it.
        s.Run(Point(Pin("Burial Chambers")));
        s.Run(AltClick("Mouse0"));
        // Selecting the crypt replaces the portal as the target.
        Assert.True(Navigation.IsTarget(Record("location:Crypt2")));
        // The pointer is on the crypt, so the right click cancels the target without removing the
        // pin.
        s.Run("key Mouse1");
        Assert.Null(Navigation.Target);
        Assert.NotNull(Pin("Burial Chambers"));
        // A map point becomes the target with its gold waypoint; a shared destination there too, and F10 cancels both.
        int pins = Minimap.instance.AllPins.Count;
        s.Run("pointer 1100 450");
        s.Run(AltClick("Mouse0"));
        Assert.Equal("navigation:point", Navigation.Target.type);
        // Skipping the earlier pins, Single requires exactly one pin to have been added.
        var waypoint = Assert.Single(Minimap.instance.AllPins.Skip(pins));
        Assert.True(Shown(waypoint) && waypoint.m_iconElement.color == new Color(1f, 0.8f, 0.25f));
        // Alt with the middle button sets the shared destination at the same point.
        s.Run(AltClick("Mouse2"));
        Assert.NotNull(Navigation.SharedTarget);
        // On the small map the HUD lists both the own destination and the shared one, each 142 m
        // away.
        string hud = s.Run("map small", "frames 2", "ui IngameGui/hudroot");
        Assert.Contains("Destination \"Map destination\\n142 m\"", hud);
        Assert.Contains("Destination \"[Shared] Map destination\\n142 m\"", hud);
        Assert.DoesNotContain("MapTrackerNavigationHud (off)", hud);
        // F10 clears both targets and removes the waypoint, bringing the pin count back.
        s.Run("key F10");
        Assert.True(Navigation.Target == null && Navigation.SharedTarget == null);
        Assert.Equal(pins, Minimap.instance.AllPins.Count);
        // The pattern matches only a HUD line with nothing after its name, so an absent HUD or one
        // marked off both pass.
        Assert.DoesNotMatch("MapTrackerNavigationHud\r?\n", s.Run("ui IngameGui/hudroot"));
    }

    [Fact]
    public void WalkingWithinFiveMetresEndsNavigation()
    {
        using var s = Settled(new ExampleSession());
        s.Run("map large", "frames 2");
        s.Run(Point(Pin("Portal: Home")));
        s.Run(AltClick("Mouse0"));
        // The first stop is still too far away to end navigation; the second, six metres further,
        // is within five metres.
        s.Run("map small", "move 15 -5");
        Assert.NotNull(Navigation.Target);
        s.Run("move 21 -5", "frames 2");
        Assert.Null(Navigation.Target);
        Assert.Contains("MapTrackerNavigationHud (off)", s.Run("ui IngameGui/hudroot"));
    }

    [Fact]
    public void SelectBoundToTheMiddleButtonSelectsInsteadOfPinging()
    {
        using var s = Settled(new ExampleSession());
        // Select is rebound to Alt with the middle button and the share key is left empty, so that
        // press selects instead of sharing.
        s.Run("config Navigation \"Select navigation key\" \"Mouse2 + LeftAlt\"", "config Navigation \"Share navigation key\" \"\"",
            "map large", "frames 2");
        s.Run(Point(Pin("Portal: Home")));
        s.Run(AltClick("Mouse2"));
        Assert.True(Navigation.IsTarget(Record("prefab:portal_wood")));
        // No ping pin is created by the Alt and middle-button press.
        Assert.DoesNotContain(Minimap.instance.AllPins, p => p.m_type == Minimap.PinType.Ping);
        // Without Alt the game's own middle click pings.
        s.Run("key Mouse2");
        Assert.Contains(Minimap.instance.AllPins, p => p.m_type == Minimap.PinType.Ping);
    }

    [Fact]
    public void RightClickHidesAPortalAcrossARestartUntilItIsSeenAgain()
    {
        string folder;
        using (var s = Settled(new ExampleSession()))
        {
            folder = s.Folder;
            // With the radius at 10, the portal comes back only after the player walks near it,
            // later in the test.
            s.Run("config Detection \"Detection radius\" 10", "map large", "frames 30");
            // With no target set, a right click on the portal hides it.
            s.Run(Point(Pin("Portal: Home")), "key Mouse1", "frames 30");
            Assert.Null(Pin("Portal: Home"));
        }
        // The second session opens the same folder, so the hidden state must come from the saved
        // world file.
        using var again = new ExampleSession(folder);
        again.Run("frames 30");
        Assert.Null(Pin("Portal: Home"));
        // The world file's locallyHiddenPortals list holds exactly this one entry.
        Assert.Equal("1:8", (string)JObject.Parse(File.ReadAllText(Directory.GetFiles(Path.Combine(folder, "BepInEx", "config", "MapTracker", "worlds"), "*.json").Single()))["locallyHiddenPortals"].Single());
        // Walking near the portal lets it be seen again, which unhides it.
        again.Run("move 20 -5", "frames 30");
        Assert.True(Shown(Pin("Portal: Home")));
    }

    [Fact]
    public void EnteringTheDungeonMarksItVisited()
    {
        using var s = Settled(new ExampleSession());
        Assert.False(Record("location:Crypt2").visited);
        // Picking the entrance and running frames uses it, and the output reports success.
        Assert.Contains("use Entrance: True", s.Run("pick 1:11", "frames 60"));
        Assert.True(Record("location:Crypt2").visited);
        // The visited tint differs from the white and the grey used for completion.
        Assert.Equal(new Color(0.45f, 0.75f, 1f), Pin("Burial Chambers").m_iconElement.color);
        Assert.True(Saved(s, "location:Crypt2", "visited", true));
    }

    [Fact]
    public void OpeningTheCharredChestMarksTheFortressVisited()
    {
        using var s = Settled(new ExampleSession());
        // An earlier pick at another spot leaves the fortress unvisited.
        s.Run("move -20 20", "pick 1:9", "key Escape", "frames 5");
        Assert.False(Record("location:CharredFortress").visited);
        // Opening the chest after walking into the fortress marks it visited, and the flag is then
        // saved.
        Assert.Contains("open: True", s.Run("move -72 60", "pick 1:13", "key Escape", "frames 30"));
        Assert.True(Record("location:CharredFortress").visited);
        Assert.True(Saved(s, "location:CharredFortress", "visited", true));
    }
}
