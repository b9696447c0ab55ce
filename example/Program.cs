// The start: a console program that plays BepInEx's and the game's part around the MapTracker plug-in,
// through the stand-ins of stubs/ only. Usage: dotnet run --project example -- [folder] [host PORT | join PORT]
// then one command a line on standard input (see Help below). No mod logic lives here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Console driver for the plug-in: Main reads the folder and network words, Start builds the
/// session, then every input line goes through Run until quit or end of input, and Quit tears the
/// session down in the game's exit order.
/// </summary>
static class Program
{
    /// <summary>
    /// Printed once the world is ready and again for any unknown command; Split keeps a quoted
    /// group as one word, so names with spaces reach the commands whole.
    /// </summary>
    const string Help = "commands: frames N | move X Z | key|hold|release NAME | pointer X Y | scroll N | map small|large|none | console TEXT | " +
        "spawn PREFAB X Z | destroy ID | pick ID | config SECTION KEY VALUE | draw KEY [click LABEL | slide VALUE] | pins | ui [PATH] | " +
        "press PATH | type PATH TEXT | language NAME | host PORT | join PORT | quit   (quote words with spaces: \"Large map\")";
    /// <summary>
    /// WorldUID is handed to ZNet before the world is built; WorldCreator is the ZNet id that is
    /// current while the world's objects are created.
    /// </summary>
    const long WorldUID = 20240611L, WorldCreator = 1L; // the world's objects were created by its server
    /// <summary>
    /// Every number is parsed and printed with the invariant culture, so "1.5" means the same on
    /// any machine.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Kept so Quit can destroy them; manager is null before Start and after Quit, and Quit uses
    /// that to do nothing a second time.
    /// </summary>
    static GameObject manager, znet;
    /// <summary>
    /// The walking keys Move presses; it releases all four when it stops.
    /// </summary>
    static readonly KeyCode[] Walk = { KeyCode.W, KeyCode.A, KeyCode.S, KeyCode.D };

    /// <summary>
    /// Returns 1 only when Start fails and 0 otherwise; a failing command prints its error and the
    /// loop carries on.
    /// </summary>
    static int Main(string[] args)
    {
        var rest = args.ToList();
        string folder = Path.Combine(AppContext.BaseDirectory, "world");
        // The first argument is the folder unless it is a network word: "save1 host 2456" gives
        // folder save1 with [host, 2456], and "join 2456" keeps the default folder.
        if (rest.Count > 0 && rest[0] != "host" && rest[0] != "join") { folder = rest[0]; rest.RemoveAt(0); }
        if (!Start(folder, rest)) return 1;

        string line;
        // System.Console is spelled out because the bare name Console means the game's console,
        // which the console command calls.
        while ((line = System.Console.ReadLine()) != null)
        {
            line = line.Trim();
            // Blank lines and lines starting with # are skipped without being echoed.
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Out("> " + line);
            // Run returns false only for quit, which has already called Quit, so the program ends
            // at once.
            try { if (!Run(line)) return 0; }
            catch (Exception e) { Out("error: " + e.Message); }
        }
        // End of input ends the session the same way quit does.
        Quit();
        return 0;
    }

    // BepInEx starts with the game, then the game loads a world.
    internal static bool Start(string folder, List<string> network)
    {
        // The full path is used so that the player name and id below come out the same however the
        // folder was written.
        folder = Path.GetFullPath(folder);
        // BepInEx: its config folder lives under this program's own folder, so every file survives a restart.
        Paths.ConfigPath = Path.Combine(folder, "BepInEx", "config");
        Directory.CreateDirectory(Paths.ConfigPath);
        // The trailing separator is trimmed first, otherwise GetFileName of "saves/world/" would
        // return an empty name.
        string name = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar));
        // Folds the path's characters into a 64-bit hash by xor and multiply, which wraps on
        // overflow; taking it modulo 10^12 and adding 10^6 gives a player id between 1,000,000 and
        // 1,000,999,999,999 that is always the same for the same folder.
        long id = 1000000L + (long)(folder.Aggregate(14695981039346656037UL, (h, c) => (h ^ c) * 1099511628211UL) % 1000000000000UL);
        Out($"folder {folder} (config {Paths.ConfigPath}), player {name} #{id}");

        // BepInEx's chainloader adds the plug-in to its manager object when the game starts.
        manager = new GameObject("BepInEx_Manager");
        // The plug-in is added before any world exists, and three frames let it start up with no
        // map, player or network yet.
        manager.AddComponent<MapTracker.Plugin>();
        Frames(3);

        // The game loads a world: network, scene, map and HUD, objects, the local player.
        znet = new GameObject("ZNet", typeof(ZNet));
        // The world's id is set before BuildWorld so everything created there belongs to this
        // world.
        ZNet.SetWorldUID(WorldUID);
        BuildWorld(name, id);
        // Network words take effect only as a pair; a failure to host or to reach a host makes
        // Start return false and Main exit with 1.
        if (network.Count >= 2 && !Network(network[0], network[1])) return false;
        Frames(5);
        Out("ready; " + Help);
        return true;
    }

    /// <summary>
    /// Builds the world in a fixed order: words, items, prefabs, placed objects, scenery, then the
    /// player, camera and a pin, with the ZNet id switched from the world's creator to the player
    /// just before the player spawns.
    /// </summary>
    static void BuildWorld(string playerName, long playerID)
    {
        // The game's language file for the world's words: English and one other language.
        var words = new[] {
            ("enemy_greydwarf", "Greydwarf", "Graugnom"), ("enemy_deer", "Deer", "Hirsch"), ("enemy_wolf", "Wolf", "Wolf"),
            ("item_trophy_greydwarf", "Greydwarf trophy", "Graugnom-Trophäe"), ("item_trophy_deer", "Deer trophy", "Hirschtrophäe"),
            ("item_trophy_wolf", "Wolf trophy", "Wolfstrophäe"), ("item_raspberries", "Raspberries", "Himbeeren"), ("item_copperore", "Copper ore", "Kupfererz"),
            ("item_coins", "Coins", "Münzen"), ("piece_deposit_copper", "Copper deposit", "Kupfervorkommen"), ("piece_portal", "Portal", "Portal"),
            ("piece_chest_treasure", "Treasure chest", "Schatztruhe"), ("location_forestcrypt", "Burial Chambers", "Grabkammern"),
            ("location_charredfortress", "Charred Fortress", "Verkohlte Festung"), ("enemy_dvergr", "Dvergr", "Dvergr") };
        // The language file is CSV with a header row key,English,German and one row per word;
        // names such as "$enemy_deer" refer to these keys.
        Localization.instance.SetLanguageFiles(new TextAsset("key,English,German\n" + string.Concat(words.Select(w => $"{w.Item1},{w.Item2},{w.Item3}\n"))));
        // Objects stored in the world carry the id of the server that created them, the same in every copy.
        ZNet.SetUID(WorldCreator);
        World.Create();
        // Items are registered first because the creatures, bush, rock and chests below look up
        // their drops by these prefab names.
        World.Item("TrophyGreydwarf", "$item_trophy_greydwarf"); World.Item("TrophyDeer", "$item_trophy_deer");
        World.Item("TrophyWolf", "$item_trophy_wolf"); World.Item("Raspberry", "$item_raspberries");
        World.Item("CopperOre", "$item_copperore"); World.Item("Coins", "$item_coins");
        // Each creature differs only in name, AI type, faction and the item it drops.
        Creature("Greydwarf", "$enemy_greydwarf", typeof(MonsterAI), Character.Faction.ForestMonsters, "TrophyGreydwarf");
        Creature("Deer", "$enemy_deer", typeof(AnimalAI), Character.Faction.AnimalsVeg, "TrophyDeer");
        Creature("Wolf", "$enemy_wolf", typeof(MonsterAI), Character.Faction.MountainMonsters, "TrophyWolf");
        Creature("Dverger", "$enemy_dvergr", typeof(MonsterAI), Character.Faction.Dverger, "Coins"); // peaceful: a friendly creature
        var bush = World.Prefab("RaspberryBush", typeof(Pickable)).GetComponent<Pickable>();
        // The bush gives Raspberry and comes back after 300 minutes.
        bush.m_itemPrefab = ObjectDB.instance.GetItemPrefab("Raspberry"); bush.m_respawnTimeMinutes = 300f;
        var rock = World.Prefab("MineRock_Copper", typeof(MineRock5)).GetComponent<MineRock5>();
        rock.m_name = "$piece_deposit_copper"; rock.m_dropItems.m_drops.Add(new DropTable.DropData { m_item = ObjectDB.instance.GetItemPrefab("CopperOre") });
        var portal = World.Prefab("portal_wood", typeof(TeleportWorld), typeof(Piece)).GetComponent<Piece>();
        portal.m_name = "$piece_portal"; portal.m_icon = World.Icon("portal_wood");
        foreach (var chest in new[] { "TreasureChest_meadows", "TreasureChest_charredfortress" })
        {
            var container = World.Prefab(chest, typeof(Container)).GetComponent<Container>();
            container.m_name = "$piece_chest_treasure"; container.m_defaultItems.m_drops.Add(new DropTable.DropData { m_item = ObjectDB.instance.GetItemPrefab("Coins") });
        }
        // Locations are registered here and placed with SpawnLocation below, the same choice the
        // spawn command makes by asking ZoneSystem.
        World.Location("Crypt2", 20f, "$location_forestcrypt");
        World.Location("CharredFortress", 30f, null, "$location_charredfortress");

        // One Greydwarf is set to level 2 and the wolf is tamed, so these creatures differ from
        // their plain copies.
        World.Spawn("Greydwarf", new Vector3(15f, 0f, 10f)).GetComponent<Character>().SetLevel(2);
        World.Spawn("Greydwarf", new Vector3(18f, 0f, 13f));
        World.Spawn("Deer", new Vector3(-20f, 0f, 25f));
        World.Spawn("Wolf", new Vector3(6f, 0f, -8f)).GetComponent<Character>().SetTamed(true);
        World.Spawn("RaspberryBush", new Vector3(10f, 0f, -15f)); World.Spawn("RaspberryBush", new Vector3(12f, 0f, -17f));
        World.Spawn("MineRock_Copper", new Vector3(-30f, 0f, -20f));
        World.Spawn("portal_wood", new Vector3(25f, 0f, -5f)).GetComponent<TeleportWorld>().SetText("Home");
        World.Spawn("TreasureChest_meadows", new Vector3(-10f, 0f, 12f));
        World.Spawn("Coins", new Vector3(3f, 0f, 4f));
        // The two locations are placed 60 to 80 units away, and a charred fortress chest sits at
        // (-76, 64) close to the fortress.
        World.SpawnLocation("Crypt2", new Vector3(60f, 0f, 40f));
        World.SpawnLocation("CharredFortress", new Vector3(-80f, 0f, 60f));
        World.Spawn("TreasureChest_charredfortress", new Vector3(-76f, 0f, 64f));
        World.Spawn("Dverger", new Vector3(-15f, 0f, -25f));
        // A rock taller than the player ahead of the start, and a bank of mist to its left: both block sight.
        World.Scenery("Rock", new Vector3(0f, 2f, 10f), typeof(BoxCollider)).GetComponent<BoxCollider>().size = new Vector3(3f, 4f, 1f);
        World.Scenery("Mist", new Vector3(-12f, 1f, 12f), typeof(ParticleMist)).GetComponent<ParticleMist>().m_radius = 3f;
        // From here on the ZNet id is the player's own, so the player object belongs to the player
        // and not to the world's creator.
        ZNet.SetUID(playerID);
        var player = World.SpawnPlayer(playerName, playerID, Vector3.zero);
        // The MainCamera tag lets code find it as Camera.main; GameCamera keeps it behind the
        // player.
        var camera = new GameObject("Main Camera", typeof(Camera), typeof(GameCamera));
        camera.tag = "MainCamera";
        // A pin another player left on the cartography table, as the game adds it when the table is read.
        Minimap.instance.AddPin(new Vector3(-40f, 0f, -35f), Minimap.PinType.Icon3, "Camp", true, false, 76561190000000001L);
        // Lists every loaded object as its id, prefab name and (x, z) position, which are the ids
        // destroy and pick expect.
        Out("world " + WorldUID + ": " + string.Join(", ", ZNetScene.instance.Instances.Select(v => v.GetZDO().m_uid + " " +
            ZNetScene.instance.GetPrefab(v.GetZDO().GetPrefab()).name + V(v.transform.position))));
    }

    /// <summary>
    /// A creature prefab has a Character, the given AI type and a CharacterDrop whose single drop
    /// is the named item, which must already be registered.
    /// </summary>
    static void Creature(string prefab, string name, Type ai, Character.Faction faction, string trophy)
    {
        var go = World.Prefab(prefab, typeof(Character), ai, typeof(CharacterDrop));
        var character = go.GetComponent<Character>(); character.m_name = name; character.m_faction = faction;
        go.GetComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = ObjectDB.instance.GetItemPrefab(trophy) });
    }

    /// <summary>
    /// Returns false only for a failed host or a join nobody answers; any other word prints the
    /// usage and returns true, so startup goes on without a network.
    /// </summary>
    static bool Network(string mode, string portText)
    {
        int port = int.Parse(portText, Inv);
        if (mode == "host")
        {
            // A port that is already taken or refused throws SocketException, which is reported
            // and ends the startup.
            try { ZNet.Host(port); } catch (System.Net.Sockets.SocketException e) { Out("cannot host on 127.0.0.1:" + port + ": " + e.Message); return false; }
            Out("hosting on 127.0.0.1:" + port); return true;
        }
        if (mode != "join") { Out("usage: host PORT | join PORT"); return true; }
        bool joined = ZNet.Join(port);
        // The null-conditional keeps the message printable when no ZNet instance is present.
        Out(joined ? "joined 127.0.0.1:" + port + ", world " + ZNet.instance?.GetWorldUID() : "nobody answers on 127.0.0.1:" + port);
        return joined;
    }

    /// <summary>
    /// Splits the line into words; cmd is the lower-cased first word, rest is the raw text after
    /// the first space with any quotes kept, and path is the other words joined by single spaces
    /// with quotes removed, so ui "IngameGui/large map" gives the path IngameGui/large map.
    /// </summary>
    internal static bool Run(string line)
    {
        var t = Split(line);
        string cmd = t[0].ToLowerInvariant(), rest = t.Count > 1 ? line.Substring(line.IndexOf(' ') + 1).Trim() : "", path = string.Join(" ", t.Skip(1));
        switch (cmd)
        {
            case "frames":
                // A missing or non-numeric count throws here, and Main prints the error; the
                // reported position is "-" when there is no local player.
                Frames(int.Parse(t[1], Inv));
                Out($"t={Time.realtimeSinceStartup.ToString("F1", Inv)}s, player at {V(Player.m_localPlayer?.transform.position)}");
                return true;
            case "move": Move(F(t[1]), F(t[2])); return true;
            case "key": case "hold": case "release":
                // Key names are matched without regard to case; key taps the key once, hold keeps
                // it down and release lets it up, each followed by one frame.
                var key = (KeyCode)Enum.Parse(typeof(KeyCode), t[1], true);
                if (cmd == "key") Input.Tap(key); else Input.SetKey(key, cmd == "hold");
                Frames(1); Out(cmd + " " + key); return true;
            case "pointer":
                ZInput.pointerPosition = new Vector3(F(t[1]), F(t[2]), 0f);
                Frames(1); Out("pointer at " + F(t[1]) + ", " + F(t[2])); return true;
            case "scroll": // N wheel notches, one a frame (positive zooms in)
                // One notch a frame in the sign's direction: scroll -3 runs three frames with a
                // wheel delta of (0, -1), and scroll 0 runs none.
                for (int i = 0, n = int.Parse(t[1], Inv); i < Math.Abs(n); i++) { Input.mouseScrollDelta = new Vector2(0f, Math.Sign(n)); Frames(1); }
                Out("zoom " + Minimap.instance.LargeZoom.ToString("0.###", Inv)); return true;
            case "map":
                Minimap.instance.SetMapMode((Minimap.MapMode)Enum.Parse(typeof(Minimap.MapMode), t[1], true));
                Frames(1); Out("map " + Minimap.instance.m_mode); return true;
            // The console gets rest, the raw remainder, so its own quoting reaches it unchanged.
            case "console": Console.instance.TryRunCommand(rest); Frames(1); return true;
            case "spawn":
                var at = new Vector3(F(t[2]), 0f, F(t[3]));
                // A name ZoneSystem knows as a location is placed as a location, any other as a
                // prefab, always at height 0.
                var view = ZoneSystem.instance.GetLocation(t[1]) != null ? World.SpawnLocation(t[1], at) : World.Spawn(t[1], at);
                Frames(1); Out($"spawned {t[1]} {view.GetZDO().m_uid} at {V(at)}"); return true;
            // Find throws for an id that is not loaded, so destroy and pick report an error
            // instead of acting.
            case "destroy": World.Remove(Find(t[1])); Frames(1); Out("destroyed " + t[1]); return true;
            case "pick": Out(Use(Find(t[1]))); Frames(1); return true;
            case "config": SetConfig(t[1], t[2], string.Join(" ", t.Skip(3))); return true;
            case "draw": Draw(t[1], t.Count > 2 ? t[2] : null, string.Join(" ", t.Skip(3))); return true;
            case "pins": Pins(); return true;
            case "ui":
                var sb = new StringBuilder();
                // With a path only that object's subtree is printed, otherwise every root canvas.
                foreach (var root in t.Count > 1 ? new[] { Resolve(path) } : Roots()) Tree(root, 0, sb);
                System.Console.Write(sb); return true;
            case "press":
                var button = Resolve(path).GetComponent<Button>();
                // A button that is inactive or not interactable is left alone, as a real click
                // could not reach it.
                if (!button.gameObject.activeInHierarchy || !button.interactable) { Out(path + " is not clickable"); return true; }
                button.onClick.Invoke(); Frames(1); Out("pressed " + path); return true;
            case "type":
                // The field is selected, given its text and then deselected, with a frame after
                // each step, so code watching the field's selection and its text runs in frames as
                // it would during real typing.
                var field = Resolve(t[1]).GetComponent<TMP_InputField>();
                EventSystem.current.SetSelectedGameObject(field.gameObject);
                field.text = string.Join(" ", t.Skip(2));
                Frames(1);
                EventSystem.current.SetSelectedGameObject(null);
                Frames(1); Out($"typed \"{field.text}\" into {t[1]}"); return true;
            case "language": // as the game's settings menu selects its language
                // path joins all the words, so a language name with spaces works with or without
                // quotes.
                Localization.instance.SetLanguage(path);
                Frames(1);
                // Hover names of every loaded creature except the player, localized in the new
                // language, each name once.
                var hover = ZNetScene.instance.Instances.Select(v => v.GetComponent<Character>()).Where(c => c != null && !c.IsPlayer())
                    .Select(c => Localization.instance.Localize(c.GetHoverName())).Distinct();
                Out($"language {Localization.instance.GetSelectedLanguage()} (of {string.Join(", ", Localization.instance.GetLanguages())}); the game shows {string.Join(", ", hover)}");
                return true;
            // Unlike at startup, a network failure here only prints its message and the program
            // goes on.
            case "host": case "join": Network(cmd, t[1]); Frames(1); return true;
            case "quit": Quit(); return false;
            default: Out(Help); return true;
        }
    }

    // The game on exit: the world is left (its objects go), then Unity destroys the plug-in's object.
    static void Quit()
    {
        if (manager == null) return;
        World.Leave();
        UnityEngine.Object.Destroy(znet);
        Frames(2);
        UnityEngine.Object.Destroy(manager);
        Frames(1);
        ZNet.Disconnect();
        manager = null;
        Out("quit");
    }

    /// <summary>
    /// Each pass is one engine frame; a count of 0 or less runs none.
    /// </summary>
    static void Frames(int count) { for (int i = 0; i < count; i++) EngineLoop.Frame(); }

    // Walks with W/A/S/D held (the player moves only while the game lets it take input).
    static void Move(float x, float z)
    {
        var player = Player.m_localPlayer;
        Vector3 last = player.transform.position;
        int still = 0;
        for (int i = 0; i < 20000 && still < 15; i++)
        {
            Vector3 p = player.transform.position;
            float dx = x - p.x, dz = z - p.z;
            if (Mathf.Abs(dx) <= 0.15f && Mathf.Abs(dz) <= 0.15f) break;
            Input.SetKey(KeyCode.D, dx > 0.15f); Input.SetKey(KeyCode.A, dx < -0.15f);
            Input.SetKey(KeyCode.W, dz > 0.15f); Input.SetKey(KeyCode.S, dz < -0.15f);
            Frames(1);
            // Any change of position resets the count, so only 15 unbroken still frames count as
            // blocked.
            still = player.transform.position == last ? still + 1 : 0;
            last = player.transform.position;
        }
        // All four keys are released, and one more frame lets the player stop before the position
        // is printed.
        foreach (var key in Walk) Input.SetKey(key, false);
        Frames(1);
        Out((still >= 15 ? "blocked; player stays at " : "player at ") + V(player.transform.position));
    }

    // The player's hands on an object: pick a plant, open a chest, mine a rock, use a dungeon's door.
    static string Use(ZNetView view)
    {
        var player = Player.m_localPlayer;
        if (view.GetComponent<Pickable>() is Pickable pickable) return "pick: " + pickable.Interact(player, false, false);
        if (view.GetComponent<Container>() is Container container) return "open: " + container.Interact(player, false, false) + " (key Escape closes it)";
        // Every area takes its full health in damage, so the whole rock breaks at once.
        if (view.GetComponent<MineRock5>() is MineRock5 rock5) { for (int i = 0; i < rock5.m_areaCount; i++) rock5.Damage(i, rock5.m_health); return "mined"; }
        if (view.GetComponent<MineRock>() is MineRock rock) { for (int i = 0; i < rock.m_areaCount; i++) rock.Damage(i, rock.m_health); return "mined"; }
        // Inactive children are searched too, so a location's doors are found even when not shown.
        var door = view.GetComponentsInChildren<Teleport>(true)
            .OrderBy(d => Vector3.Distance(d.transform.position, player.transform.position)).FirstOrDefault();
        if (door != null) return $"use {door.name}: " + door.Interact(player, false, false);
        return "nothing to use";
    }

    static ZNetView Find(string id) => World.Find(id) ?? throw new ArgumentException("no loaded object " + id);

    /// <summary>
    /// Section and key match without regard to case; a null section matches any section, so when
    /// two sections share a key name the first one in Config.Keys wins.
    /// </summary>
    static ConfigEntryBase Entry(string section, string key)
    {
        var config = manager.GetComponent<BaseUnityPlugin>().Config;
        var definition = config.Keys.FirstOrDefault(d => (section == null || d.Section.Equals(section, StringComparison.OrdinalIgnoreCase)) &&
            d.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
        return definition != null ? config[definition] : throw new ArgumentException("no setting " + (section == null ? "" : section + "/") + key);
    }

    // As the configuration manager sets an entry from its editor.
    static void SetConfig(string section, string key, string value)
    {
        var entry = Entry(section, key);
        entry.SetSerializedValue(value);
        Frames(1);
        Out($"[{entry.Definition.Section}] {entry.Definition.Key} = {entry.GetSerializedValue()}");
    }

    // As the configuration manager draws an entry with its CustomDrawer (one GUI pass), with a click or slider value.
    static void Draw(string key, string action, string value)
    {
        var entry = Entry(null, key);
        // Null tags are skipped by the null-conditional.
        var tag = entry.Description.Tags.FirstOrDefault(x => x?.GetType().GetField("CustomDrawer") != null);
        if (!(tag?.GetType().GetField("CustomDrawer").GetValue(tag) is Action<ConfigEntryBase> drawer))
        { Out($"{key}: no custom drawer; value {entry.GetSerializedValue()}"); return; }
        // Drawn is cleared first so the output lists only this pass.
        GUILayout.Drawn.Clear();
        GUILayout.ClickLabel = action == "click" ? value : null;
        GUILayout.SliderValue = action == "slide" ? F(value) : (float?)null;
        // The click and slider settings are cleared in finally, so a drawer that throws leaves
        // none of them for later passes.
        try { drawer(entry); }
        finally { GUILayout.ClickLabel = null; GUILayout.SliderValue = null; }
        Frames(1);
        Out($"drawn {key}: {string.Join(" | ", GUILayout.Drawn)}; value {entry.GetSerializedValue()}");
    }

    /// <summary>
    /// One line per pin: name, type, position and icon, then only what differs from the plain case:
    /// a different sprite shown, a tint other than white, checked, an owner, and where its UI and
    /// name label are.
    /// </summary>
    static void Pins()
    {
        var pins = Minimap.instance.AllPins;
        Out(pins.Count + " pins (" + Minimap.instance.m_mode + " map)");
        foreach (var pin in pins)
        {
            var ui = pin.m_uiElement;
            // A pin counts as shown only when its UI element exists and is active in the
            // hierarchy.
            bool active = ui != null && ui.gameObject.activeInHierarchy;
            var sb = new StringBuilder($"  \"{pin.m_name}\" {pin.m_type} at {V(pin.m_pos)} icon={pin.m_icon?.name ?? "-"}");
            var shown = pin.m_iconElement?.sprite;
            if (shown != null && shown != pin.m_icon) sb.Append(" shows=" + shown.name);
            if (pin.m_iconElement != null && pin.m_iconElement.color != Color.white) sb.Append(" tint=" + Hex(pin.m_iconElement.color));
            if (pin.m_checked) sb.Append(" checked");
            if (pin.m_ownerID != 0L) sb.Append(" owner=" + pin.m_ownerID);
            sb.Append(active ? $" ui@({ui.position.x.ToString("F0", Inv)},{ui.position.y.ToString("F0", Inv)})" : ui != null ? " ui hidden" : " no ui");
            var label = pin.m_NamePinData;
            // The label is marked hidden when its object is missing, inactive or has a CanvasGroup
            // at alpha 0; with no CanvasGroup the comparison is null != 0, which is true, so it
            // counts as shown.
            if (label?.PinNameText != null) sb.Append($" label{(label.PinNameGameObject != null && label.PinNameGameObject.activeInHierarchy && label.PinNameGameObject.GetComponent<CanvasGroup>()?.alpha != 0f ? "" : "(hidden)")}=\"{Flat(label.PinNameText.text)}\" {label.PinNameText.fontSize.ToString("0", Inv)}pt@({label.PinNameText.rectTransform.position.x.ToString("F0", Inv)},{label.PinNameText.rectTransform.position.y.ToString("F0", Inv)})");
            System.Console.WriteLine(sb);
        }
    }

    /// <summary>
    /// Canvases without a parent are the roots; FindObjectsOfTypeAll also returns inactive ones, so
    /// hidden windows appear in ui and Resolve.
    /// </summary>
    static IEnumerable<Transform> Roots() =>
        Resources.FindObjectsOfTypeAll<Canvas>().Where(c => c != null && c.transform.parent == null).Select(c => c.transform);

    /// <summary>
    /// Indents two spaces per level and appends only the markers that apply: (off) for an inactive
    /// object, (transparent) for a CanvasGroup at alpha 0, text, input text, sprite and button
    /// state.
    /// </summary>
    static void Tree(Transform t, int depth, StringBuilder sb)
    {
        var go = t.gameObject;
        sb.Append(' ', depth * 2).Append(go.name);
        if (!go.activeSelf) sb.Append(" (off)");
        if (go.GetComponent<CanvasGroup>() is CanvasGroup group && group.alpha == 0f) sb.Append(" (transparent)");
        var text = go.GetComponent<TMP_Text>();
        if (text != null) sb.Append(" \"").Append(Flat(text.text)).Append('"');
        var input = go.GetComponent<TMP_InputField>();
        if (input != null) sb.Append(" [input \"").Append(input.text).Append("\"]");
        var image = go.GetComponent<Image>();
        if (image != null && image.sprite != null) sb.Append(" sprite=").Append(image.sprite.name);
        var button = go.GetComponent<Button>();
        // A button's colour is its Image's colour, printed as hex, when it has one.
        if (button != null) sb.Append(button.interactable ? " [button" : " [button disabled").Append(image != null ? " " + Hex(image.color) + "]" : "]");
        sb.AppendLine();
        for (int i = 0; i < t.childCount; i++) Tree(t.GetChild(i), depth + 1, sb);
    }

    // A path names an object by its names from a canvas ("IngameGui/large/map"); its last names are enough.
    static Transform Resolve(string path)
    {
        var found = new List<Transform>();
        void Walk(Transform t, string prefix)
        {
            string full = prefix.Length == 0 ? t.name : prefix + "/" + t.name;
            if (full == path || full.EndsWith("/" + path, StringComparison.Ordinal)) found.Add(t);
            for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), full);
        }
        foreach (var root in Roots()) Walk(root, "");
        // An active match wins over an inactive one that comes earlier; with no match at all it
        // throws.
        return found.FirstOrDefault(x => x.gameObject.activeInHierarchy) ?? found.FirstOrDefault() ?? throw new ArgumentException("no UI object " + path);
    }

    /// <summary>
    /// Spaces outside quotes end a word and the quote marks themselves are dropped: press "Large
    /// map" gives [press, Large map], and a pair of quotes on its own gives an empty word, since a
    /// quote marks a word as started.
    /// </summary>
    static List<string> Split(string line)
    {
        var words = new List<string>(); var word = new StringBuilder(); bool quoted = false, any = false;
        foreach (char ch in line)
        {
            if (ch == '"') { quoted = !quoted; any = true; }
            else if (ch == ' ' && !quoted) { if (any) words.Add(word.ToString()); word.Clear(); any = false; }
            else { word.Append(ch); any = true; }
        }
        if (any) words.Add(word.ToString());
        return words;
    }

    /// <summary>
    /// Parsing uses the invariant culture, so the decimal mark is always a point.
    /// </summary>
    static float F(string s) => float.Parse(s, Inv);
    /// <summary>
    /// Prints x and z with one decimal and leaves out height; a null position prints "-".
    /// </summary>
    static string V(Vector3? v) => v is Vector3 p ? $"({p.x.ToString("F1", Inv)}, {p.z.ToString("F1", Inv)})" : "-";
    /// <summary>
    /// Each channel is clamped to 0..1, scaled to 255 and rounded: 0.5 gives 127.5, which rounds to
    /// 128, or "80".
    /// </summary>
    static string Hex(Color c) => "#" + string.Concat(new[] { c.r, c.g, c.b }.Select(x => Mathf.RoundToInt(Mathf.Clamp01(x) * 255f).ToString("X2")));
    /// <summary>
    /// Line breaks become \n so each element prints on one line; null prints as empty.
    /// </summary>
    static string Flat(string s) => (s ?? "").Replace("\n", "\\n");
    static void Out(string s) => System.Console.WriteLine(s);
}

// The game's camera: follows the local player from behind and above, looking ahead.
sealed class GameCamera : MonoBehaviour
{
    /// <summary>
    /// Runs in LateUpdate, after the player has moved, and places the camera 3 up and 6 behind,
    /// pitched 15 degrees down.
    /// </summary>
    void LateUpdate()
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        transform.position = player.transform.position + new Vector3(0f, 3f, -6f);
        transform.rotation = Quaternion.Euler(15f, 0f, 0f);
    }
}
