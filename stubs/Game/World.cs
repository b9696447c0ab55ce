// Stand-in for the game's scene setup: the host-side world builder (not a game API).
using System;
using System.Collections.Generic;
using System.Linq;
using SoftReferenceableAssets;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Builds a small game world in the stand-in. Create ZNet first (its UID names new ZDOs), then:
/// <list type="bullet">
/// <item><c>Canvas Create()</c>: the singletons ZNetScene, ZDOMan, ObjectDB, ZoneSystem, Game, InventoryGui, Menu,
///   TextInput, Hud (m_rootObject), MessageHud and Minimap (small map top right, large map full screen, pin roots,
///   player markers, biome labels with the "AveriaSerifLibre-Bold SDF" TMP font, icon panel, an icon per PinType, mode Small) on a ScreenSpaceOverlay canvas sized by
///   Screen.width/height (set them first); once per process also Console and an EventSystem. Registers the "Player"
///   and "LocationProxy" prefabs. Localization.instance always exists (SetLanguageFiles gives its words).</item>
/// <item><c>Sprite Icon(string name)</c>: a plain 32 x 32 sprite.</item>
/// <item><c>GameObject Prefab(string name, params Type[] components)</c>: an inactive template with a ZNetView and the
///   components, in ZNetScene.m_prefabs (and ObjectDB.m_items with an ItemDrop, Game.PortalPrefabHash with a
///   TeleportWorld). Set its components' fields (GetComponent&lt;T&gt;()) before spawning.</item>
/// <item><c>GameObject Item(string name, string displayName)</c>: an ItemDrop prefab (trophy, ore, produce) with its icon.</item>
/// <item><c>GameObject Location(string name, float radius = 20, string enterText = null, string discoverLabel = "")</c>:
///   a location template in ZoneSystem.m_locations. With enterText it is a dungeon: child "Entrance" (Teleport with
///   m_enterText) at the radius' half leads to "Interior/Exit" (Teleport) 5000 m above, beside a DungeonGenerator.</item>
/// <item><c>ZNetView Spawn(string prefab, Vector3 position)</c>: instantiates the template,
///   gives it a ZDO (ZDOID(ZNet.GetUID(), n), n counting from 1 per Create; prefab name hash) and registers it in
///   ZNetScene (private m_instances) and ZDOMan.</item>
/// <item><c>ZNetView SpawnLocation(string location, Vector3 position)</c>: a "LocationProxy" object whose ZDO has
///   ZDOVars.s_location = the name's hash and whose child is the location instance (Location, its Teleports).</item>
/// <item><c>Player SpawnPlayer(string name, long playerID, Vector3 position)</c>: spawns "Player" and makes it Player.m_localPlayer.</item>
/// <item><c>ZNetView Find(string id)</c>: the loaded object whose ZDOID prints as id ("UserID:ID"), or null.</item>
/// <item><c>GameObject Scenery(string name, Vector3 position, params Type[] components)</c>: a plain scene object
///   without a ZDO (a BoxCollider rock, a ParticleMist volume).</item>
/// <item><c>void Remove(ZNetView view)</c>: destroys the object and its ZDO; ZDOMan raises m_onZDODestroyed.</item>
/// <item><c>void Leave()</c>: leaves the world: every object made here is destroyed at the end of the frame, ZDOs
///   are dropped without destroy events, ZDOMan.instance is null at once (Console and EventSystem stay).</item>
/// </list>
/// Game actions the host can call on spawned objects: Pickable.Interact, MineRock5.Damage(area, damage),
/// Container.Interact, Teleport.Interact, TeleportWorld.SetText, Character.SetTamed/SetLevel,
/// Minimap.instance.SetMapMode/AddPin/AllPins, Console.instance.TryRunCommand, ZInput.pointerPosition.
/// </summary>
public static class World
{
    private static readonly List<GameObject> s_objects = new List<GameObject>();

    public static Canvas Create()
    {
        Track(new GameObject("_GameMain", typeof(ZNetScene), typeof(ObjectDB), typeof(ZoneSystem), typeof(Game),
            typeof(InventoryGui), typeof(Menu), typeof(TextInput)));
        new ZDOMan();
        if (Console.instance == null) new GameObject("Console", typeof(Console));
        if (EventSystem.current == null) EventSystem.current = new GameObject("EventSystem", typeof(EventSystem)).GetComponent<EventSystem>();
        var gui = Track(new GameObject("IngameGui", typeof(RectTransform), typeof(Canvas)));
        var canvas = gui.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        var screen = (RectTransform)gui.transform;
        var full = new Vector2(Screen.width, Screen.height);
        var center = new Vector2(0.5f, 0.5f);

        gui.AddComponent<Hud>().m_rootObject = UI("hudroot", screen, center, full).gameObject;
        gui.AddComponent<MessageHud>();
        var map = gui.AddComponent<Minimap>();
        var small = UI("small", screen, Vector2.one, new Vector2(256f, 256f), new Vector2(-20f, -20f));
        map.m_smallRoot = small.gameObject;
        map.m_mapImageSmall = UI("map", small, center, small.sizeDelta, default, typeof(RawImage)).GetComponent<RawImage>();
        map.m_pinRootSmall = UI("pin_root", map.m_mapImageSmall.rectTransform, center, small.sizeDelta);
        map.m_smallMarker = UI("player_marker", map.m_mapImageSmall.rectTransform, center, new Vector2(24f, 24f), default, typeof(Image));
        map.m_biomeNameSmall = UI("biome", small, new Vector2(0.5f, 0f), new Vector2(256f, 30f), new Vector2(0f, -20f), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        var large = UI("large", screen, center, full);
        map.m_largeRoot = large.gameObject;
        map.m_mapImageLarge = UI("map", large, center, full, default, typeof(RawImage)).GetComponent<RawImage>();
        map.m_pinRootLarge = UI("pin_root", map.m_mapImageLarge.rectTransform, center, full);
        map.m_pinNameRootLarge = UI("pin_name_root", map.m_mapImageLarge.rectTransform, center, full);
        map.m_largeMarker = UI("player_marker", map.m_mapImageLarge.rectTransform, Vector2.zero, new Vector2(32f, 32f), default, typeof(Image));
        map.m_largeMarker.pivot = center;
        map.m_biomeNameLarge = UI("biome", large, new Vector2(0.5f, 1f), new Vector2(400f, 40f), new Vector2(0f, -40f), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        // The game's map labels use its Averia font asset (with its SDF material).
        var font = ScriptableObject.CreateInstance<TMP_FontAsset>();
        font.name = "AveriaSerifLibre-Bold SDF";
        font.material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = font.name + " Material" };
        map.m_biomeNameSmall.font = map.m_biomeNameLarge.font = font;
        var panel = UI("IconPanel", large, new Vector2(1f, 0f), new Vector2(100f, 120f), new Vector2(-70f, 80f), typeof(Image));
        var death = UI("Death", panel, center, new Vector2(40f, 40f), new Vector2(0f, -25f), typeof(Image), typeof(Button));
        map.m_selectedIconDeath = UI("Selected", death, center, new Vector2(40f, 40f), default, typeof(Image)).gameObject;
        var boss = UI("Boss", panel, center, new Vector2(40f, 40f), new Vector2(0f, 25f), typeof(Image), typeof(Button));
        map.m_selectedIconBoss = UI("Selected", boss, center, new Vector2(40f, 40f), default, typeof(Image)).gameObject;
        foreach (Minimap.PinType type in Enum.GetValues(typeof(Minimap.PinType)))
            map.m_icons.Add(new Minimap.SpriteData { m_name = type, m_icon = Icon("mapicon_" + type.ToString().ToLowerInvariant()) });
        large.gameObject.SetActive(false);
        map.SetMapMode(Minimap.MapMode.Small);

        Prefab("Player", typeof(Player)).GetComponent<Player>().m_name = "Human";
        Prefab("LocationProxy");
        return canvas;
    }

    public static Sprite Icon(string name)
    {
        var sprite = Sprite.Create(new Texture2D(32, 32), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
        sprite.name = name;
        return sprite;
    }

    public static GameObject Prefab(string name, params Type[] components)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.AddComponent<ZNetView>();
        foreach (var type in components) if (type != typeof(ZNetView)) go.AddComponent(type);
        ZNetScene.instance.m_prefabs.Add(go);
        if (go.GetComponent<ItemDrop>() != null) ObjectDB.instance.m_items.Add(go);
        if (go.GetComponent<TeleportWorld>() != null) Game.instance.PortalPrefabHash.Add(name.GetStableHashCode());
        return Track(go);
    }

    public static GameObject Item(string name, string displayName)
    {
        var go = Prefab(name, typeof(ItemDrop));
        var shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = displayName;
        shared.m_icons = new[] { Icon(name) };
        return go;
    }

    public static GameObject Location(string name, float radius = 20f, string enterText = null, string discoverLabel = "")
    {
        var go = Track(new GameObject(name));
        go.SetActive(false);
        var location = go.AddComponent<Location>();
        location.m_exteriorRadius = radius;
        location.m_discoverLabel = discoverLabel ?? "";
        if (enterText != null)
        {
            var interior = Child("Interior", go.transform, new Vector3(0f, 5000f, 0f));
            interior.AddComponent<DungeonGenerator>();
            var exit = Child("Exit", interior.transform, Vector3.zero).AddComponent<Teleport>();
            var entrance = Child("Entrance", go.transform, new Vector3(0f, 0f, radius * 0.5f)).AddComponent<Teleport>();
            entrance.m_enterText = enterText;
            entrance.m_targetPoint = exit;
            exit.m_targetPoint = entrance;
        }
        ZoneSystem.instance.m_locations.Add(new ZoneSystem.ZoneLocation { m_prefabName = name, m_prefab = new SoftReference<GameObject>(go) });
        return go;
    }

    public static ZNetView Spawn(string prefab, Vector3 position)
    {
        var template = ZNetScene.instance.GetPrefab(prefab) ?? throw new ArgumentException("Unknown prefab " + prefab);
        var go = Track(UnityEngine.Object.Instantiate(template));
        go.transform.position = position;
        var view = go.GetComponent<ZNetView>();
        var zdo = ZDOMan.instance.CreateNewZDO(position, template.name.GetStableHashCode());
        view.SetZDO(zdo);
        ZNetScene.instance.AddInstance(zdo, view);
        go.SetActive(true);
        return view;
    }

    public static ZNetView SpawnLocation(string location, Vector3 position)
    {
        var zone = ZoneSystem.instance.GetLocation(location) ?? throw new ArgumentException("Unknown location " + location);
        var view = Spawn("LocationProxy", position);
        view.GetZDO().Set(ZDOVars.s_location, location.GetStableHashCode());
        var reference = zone.m_prefab;
        reference.LoadAsync();
        var instance = UnityEngine.Object.Instantiate(reference.Asset, view.transform);
        reference.Release();
        instance.transform.localPosition = Vector3.zero;
        instance.SetActive(true);
        return view;
    }

    public static Player SpawnPlayer(string name, long playerID, Vector3 position)
    {
        var player = Spawn("Player", position).GetComponent<Player>();
        player.m_playerName = name;
        player.m_playerID = playerID;
        Player.m_localPlayer = player;
        return player;
    }

    public static ZNetView Find(string id)
    {
        var parts = (id ?? "").Split(':');
        if (parts.Length != 2 || !long.TryParse(parts[0], out long user) || !uint.TryParse(parts[1], out uint number) || ZNetScene.instance == null) return null;
        return ZNetScene.instance.Instances.FirstOrDefault(v => v.GetZDO().m_uid == new ZDOID(user, number));
    }

    public static void Remove(ZNetView view) => ZNetScene.instance.Destroy(view.gameObject);

    public static void Leave()
    {
        foreach (var go in s_objects) if (go != null) UnityEngine.Object.Destroy(go);
        s_objects.Clear();
        ZDOMan.instance?.Shutdown();
    }

    // A plain scene object (rock, mist) with the components; Leave destroys it.
    public static GameObject Scenery(string name, Vector3 position, params Type[] components)
    {
        var go = Track(new GameObject(name, components));
        go.transform.position = position;
        return go;
    }

    private static GameObject Track(GameObject go) { s_objects.Add(go); return go; }

    private static GameObject Child(string name, Transform parent, Vector3 localPosition)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    // A UI rect with point anchors (anchor = pivot = the given point unless changed), explicit size and offset.
    private static RectTransform UI(string name, Transform parent, Vector2 anchor, Vector2 size, Vector2 offset = default, params Type[] components)
    {
        var go = new GameObject(name, new[] { typeof(RectTransform), typeof(CanvasRenderer) }.Concat(components).ToArray());
        go.transform.SetParent(parent, false);
        var rect = (RectTransform)go.transform;
        rect.anchorMin = rect.anchorMax = rect.pivot = anchor;
        rect.sizeDelta = size;
        rect.anchoredPosition = offset;
        return rect;
    }
}
