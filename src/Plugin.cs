/*
 * Serves as the BepInEx entry point for the map tracker: Awake binds every setting, builds the
 * shared collaborators in a fixed order, wires setting changes to Tracking, applies Harmony
 * patches and registers a console command. Update then drives those collaborators once per frame,
 * and LateUpdate re-applies shared pin visibility. Both swallow exceptions behind one shared
 * 15-second logging throttle, so a persistent failure does not flood the log or stop the
 * component. OnDestroy tears everything down and unpatches. The static Instance lets other code
 * reach the settings and collaborators while the plugin is alive.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Random = System.Random;

namespace MapTracker
{
    /// <summary>User-configurable MapTracker setting shown through installed ConfigurationManager.</summary>
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>
        /// ConfigurationManager reads these fields by name. DispName replaces the shown key,
        /// Browsable = false hides the entry, and CustomDrawer replaces the default editor for that
        /// entry.
        /// </summary>
        public string DispName;
        public bool? Browsable;
        public Action<ConfigEntryBase> CustomDrawer;
    }

    /// <summary>
    /// The same Guid constant also names the Harmony instance, so UnpatchSelf in OnDestroy removes
    /// only patches made under this id.
    /// </summary>
    [BepInPlugin(Guid, "MapTracker", Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "Belbevel.MapTracker";
        public const string Version = "1.0.10";
        /// <summary>
        /// Assigned at the start of Awake and reset to null at the end of OnDestroy, so it is null
        /// before load and after teardown.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// Every ConfigEntry field stays null until Awake binds it, so collaborators must not read
        /// settings before Awake reaches their construction.
        /// </summary>
        internal ConfigEntry<bool> Enabled, SmallMap, LargeMap, OtherPlayerPins, Hostile, Friendly, Animals, Tamed;
        internal ConfigEntry<bool> ShowPickedPlants, ShowMined, ShowCompleted, HideMinimapNames, HideLargeMapNames;
        internal ConfigEntry<bool> CreatureIcons, MinimapCreatureIcons, ContrastCreatureIcons, ContrastObjectIcons;
        /// <summary>
        /// PresetRevision is bound only after Presets, MarkerSharing and PresetSharing are
        /// constructed, so it is still null while their constructors run.
        /// </summary>
        internal ConfigEntry<int> ObjectOutlineThickness, PresetRevision;
        internal ConfigEntry<bool> GroupMarkers, GroupCreatures, GroupPlants, ShareMarkers, ShareCreatures, BlockPresetOffers;
        internal PresetSharing PresetSharing;
        internal ConfigEntry<int> GroupThreshold, GroupDistance;
        internal ConfigEntry<int> MinimapCreatureIconSize, LargeMapCreatureIconSize, MinimapNameDistance, CreatureOutlineThickness, CreatureNameSize, ObjectNameSize;
        internal ConfigEntry<bool> GroupCreatureNames;
        internal ConfigEntry<int> CreatureNameGroupRadius;
        internal ConfigEntry<int> DetectionRadius, ScanBudget, NameMargin;
        internal ConfigEntry<bool> NotifyDungeons, ShowCreatureSearchArrow;
        internal ConfigEntry<string> NotifyTypes;
        internal ConfigEntry<BepInEx.Configuration.KeyboardShortcut> CancelNavigationKey;
        internal ConfigEntry<BepInEx.Configuration.KeyboardShortcut> SelectNavigationKey;
        internal ConfigEntry<BepInEx.Configuration.KeyboardShortcut> ShareNavigationKey;
        internal ConfigEntry<bool> ShowNavigationArrow;
        internal MapCategoryVisibility MapCategories;
        internal PresetCycler Presets;
        internal Catalog Catalog;
        internal Tracking Tracking;
        internal FilterWindow Window;
        /// <summary>
        /// Assigned near the end of Awake, after Tracking and Presets exist; ProgressChanged uses a
        /// null-conditional call so an earlier call is ignored rather than throwing.
        /// </summary>
        internal MarkerSharing sharing;
        Harmony harmony;
        /// <summary>
        /// One timestamp is shared by the Update and LateUpdate handlers, so an error logged by
        /// either one mutes both for the next 15 seconds.
        /// </summary>
        float nextError;

        /// <summary>Distance in meters for one detection setting; 0 remains the sight-only sentinel.</summary>
        internal float DetectionDistance => RadiusSetting.Distance(DetectionRadius.Value);
        /// <summary>
        /// Compares the raw setting with 0 instead of the converted distance, so the result does
        /// not depend on what RadiusSetting.Distance returns for 0.
        /// </summary>
        internal bool SightDetection => DetectionRadius.Value == 0;

        /// <summary>
        /// The order matters: settings first, then collaborators that receive this plugin, then
        /// change handlers, then sharing, then Harmony and the command.
        /// </summary>
        void Awake()
        {
            // Set before anything else so code constructed later in Awake can already reach the
            // plugin through Instance.
            Instance = this;
            // The local Bind helper ignores its Russian argument; only the key and the English
            // description reach the configuration.
            Enabled = Bind("General", "Enabled", true, "Включить мод", "Enable map markers.");
            SmallMap = Bind("Minimap", "Minimap", true, "Показывать на мини-карте", "Show MapTracker markers on the minimap.");
            LargeMap = Bind("Large map", "Large map", true, "Показывать на большой карте", "Show MapTracker markers on the large map.");
            HideMinimapNames = Bind("Minimap", "Hide minimap names", false, "Скрывать подписи на мини-карте", "Hide MapTracker creature names on the minimap. When off, names show within Minimap name distance; a group uses its nearest member. Icons, stars and counts remain visible.");
            // The default comes from DefaultSettings under the Minimap section rather than a
            // literal alone, and the stored value is limited to 5 through 200 meters.
            MinimapNameDistance = ConfigSections.Bind(Config, "Names", "Minimap", "Minimap name distance", DefaultSettings.Value<int>("Minimap", "Minimap name distance", 60),
                new ConfigDescription("Maximum distance from the character for creature names on the minimap, in whole meters. Separate from detection radius: distant creature markers retain icons or dots without names. Applies when Hide minimap names is off.", new AcceptableValueRange<int>(5, 200), new ConfigurationManagerAttributes { DispName = "Minimap name distance (m)" }));
            // Bound directly on Config, with no section migration or default lookup, and limited
            // to font sizes 8 through 28.
            CreatureNameSize = Config.Bind("Names", "Creature name size", 14,
                new ConfigDescription("Creature name font size on both maps and in hover labels. Larger text automatically leaves less room for other names.", new AcceptableValueRange<int>(8, 28)));
            ObjectNameSize = Config.Bind("Names", "Object name size", 18,
                new ConfigDescription("Font size for portal, dungeon and other object names, including hover labels. Does not change native/manual pin names or navigation HUD text.", new AcceptableValueRange<int>(8, 28)));
            GroupCreatureNames = Config.Bind("Names", "Group creature names", true,
                "Combine nearby names of the same creature type into one centered name and count. Enabled by default. Marker positions and icon grouping are unchanged. The selected navigation target keeps its individual name.");
            CreatureNameGroupRadius = Config.Bind("Names", "Creature name group radius", 15,
                new ConfigDescription("Nearby creatures of the same type share a centered name within this world-distance radius, default 15 meters. Applies when Group creature names is enabled; separate from discovery radius and icon grouping.", new AcceptableValueRange<int>(1, 100), new ConfigurationManagerAttributes { DispName = "Creature name group radius (m)" }));
            HideLargeMapNames = Bind("Large map", "Hide large map names", false, "Скрывать подписи на большой карте", "Hide persistent MapTracker names on the large map. Creature names remain available on hover and group details on click. Does not affect native/manual pins.");
            CreatureIcons = Bind("Large map", "Creature icons", true, "Показывать существ иконками на большой карте", "Use creature trophy icons on the large map at close zoom. Turn off to use relationship-colored dots; stars and group counts remain visible.");
            // No range is given, so this entry is a plain toggle; only its displayed name is
            // overridden.
            MinimapCreatureIcons = ConfigSections.Bind(Config, "Icons", "Minimap", "Minimap creature icons", DefaultSettings.Value<bool>("Minimap", "Minimap creature icons", true),
                new ConfigDescription("Use creature trophy icons on the minimap independently of the large map. Turn off to use relationship-colored dots; names, stars and group counts retain their own settings.", null, new ConfigurationManagerAttributes { DispName = "Creature icons on minimap" }));
            ContrastCreatureIcons = Bind("Icons", "Contrast creature icons", true, "Контрастные значки существ", "Add a solid black outline along each creature icon's transparent silhouette on both maps. No circular background, colored copies or clipping. Turn off for plain heads. Stars remain; relationship colors apply in dot mode. Applies when creature icons are enabled.");
            CreatureOutlineThickness = Config.Bind("Icons", "Creature outline thickness", 1,
                new ConfigDescription("Thickness of the solid black outline along the icon silhouette, in whole UI pixels, on both maps. Requires Contrast creature icons and icon mode. The head itself keeps its chosen size.", new AcceptableValueRange<int>(1, 4)));
            ContrastObjectIcons = Config.Bind("Icons", "Contrast object icons", true,
                "Add a solid black silhouette outline to MapTracker's non-creature icons on both maps: portals, resources, plants, structures and other objects. Dungeon and ruin symbols retain their own built-in outlines without an extra layer. Does not change creature icons, marker positions or navigation highlight colors.");
            ObjectOutlineThickness = Config.Bind("Icons", "Object outline thickness", 1,
                new ConfigDescription("Black outline thickness for non-creature MapTracker icons, in whole UI pixels, on both maps. Requires Contrast object icons.", new AcceptableValueRange<int>(1, 4)));
            MinimapCreatureIconSize = ConfigSections.Bind(Config, "Icons", "Minimap", "Minimap creature icon size", DefaultSettings.Value<int>("Minimap", "Minimap creature icon size", 26),
                new ConfigDescription("Creature icon size on the minimap, in UI pixels. Applies to icon mode; colored dot sizes remain unchanged.", new AcceptableValueRange<int>(12, 48), new ConfigurationManagerAttributes { DispName = "Minimap creature icon size" }));
            LargeMapCreatureIconSize = ConfigSections.Bind(Config, "Icons", "Large map", "Large map creature icon size", DefaultSettings.Value<int>("Large map", "Large map creature icon size", 30),
                new ConfigDescription("Creature icon size on the large map, in UI pixels. Applies at icon-visible zoom; distant colored dots remain unchanged.", new AcceptableValueRange<int>(12, 64), new ConfigurationManagerAttributes { DispName = "Large map creature icon size" }));
            OtherPlayerPins = Bind("Sharing", "Other player pins", true, "Показывать метки других игроков", "Show ordinary player-created pins shared through the game's cartography table. Does not control MapTracker discoveries, creature exchange, navigation destinations, live player positions or your own pins.");
            ShareMarkers = Bind("Sharing", "Share discoveries", false, "Делиться метками с другими игроками", "Send and receive static discoveries and shared navigation destinations with MapTracker players on this server. Enable on both clients. Independent of Share creature positions; Other player pins only controls ordinary game pins. All remembered local discoveries are eligible, with dungeons and portals sent first. Received discoveries merge without duplicates and follow your Show object and Keep discovered filters. Disabling sharing does not delete retained discoveries. With both Share settings off, automatic discovery and creature exchange sends no data, announcements or acknowledgements. Manual preset offers are sent only on request. No server plugin is required.");
            ShareCreatures = Config.Bind("Sharing", "Share creature positions", false, "Send and receive detected creature positions, levels and relationships with MapTracker players. Enable on both clients. Disabled by default. Independent of Share discoveries and Other player pins. Received creatures follow your creature display filters and disappear when updates stop. Explicit shared navigation targets use Share discoveries and their separate map gesture.");
            BlockPresetOffers = Config.Bind("Sharing", "Block incoming preset offers", false, "Silently ignore filter preset offers from other players. Disabled by default. Accepted presets are added to your own list without applying them or replacing existing presets. Manual preset sharing is independent of discovery and creature sharing. Opening its recipient list checks compatibility; preset contents are sent only after you choose a player and they accept.");
            // RadiusSetting binds the entry and receives DrawRadius as the drawer, so the
            // detection radius is edited with the slider defined below rather than a numeric
            // field.
            DetectionRadius = RadiusSetting.Bind(Config, DrawRadius);
            GroupMarkers = Bind("Grouping", "Group markers", true, "Группировать близкие метки", "Combine overlapping markers of the same type; groups split when zooming in.");
            GroupPlants = Bind("Grouping", "Group plants", false, "Группировать растения", "Group plants, pickables and wild beehives when general marker grouping is enabled. Off keeps each marker at its actual location. Filter presets do not change this setting.");
            GroupCreatures = Bind("Grouping", "Group creatures", true, "Группировать существ", "Allow creature markers to group when general marker grouping is enabled. Turn off to keep creatures separate while portals and other objects still group.");
            // Placed in the General file section under a Grouping display section, with the
            // default looked up by the old Grouping section and key.
            GroupThreshold = ConfigSections.Bind(Config, "General", "Grouping", "Group threshold", DefaultSettings.Value<int>("Grouping", "Group threshold", 3),
                new ConfigDescription("Minimum number of nearby markers to form a group.", new AcceptableValueRange<int>(2, 10), new ConfigurationManagerAttributes { DispName = "Minimum markers per group" }));
            GroupDistance = ConfigSections.Bind(Config, "General", "Grouping", "Group distance", DefaultSettings.Value<int>("Grouping", "Group distance", 400),
                new ConfigDescription("Maximum distance between the furthest members of a group in world meters. Default: 400; maximum: 800. Markers only group when their displayed icons overlap or nearly touch. Zooming in splits groups as soon as the icons have room. This limit never forces separated screen markers into a group. Click a group to reveal exact member locations.", new AcceptableValueRange<int>(8, 800), new ConfigurationManagerAttributes { DispName = "Maximum group span (m)" }));
            Hostile = Bind("Creatures", "Hostile", true, "Враждебные существа", "Creatures hostile to your character.");
            Friendly = Bind("Creatures", "Friendly", false, "Дружественные существа", "Friendly creatures, including calm Dvergr.");
            Animals = Bind("Creatures", "Animals", false, "Нейтральные животные", "Non-aggressive wildlife.");
            Tamed = Bind("Creatures", "Tamed", false, "Приручённые существа", "Tamed creatures.");
            ShowPickedPlants = Bind("Completed", "Plants", false, "Показывать собранное: растения и добыча", "Show collected plants and loot with a completed mark.");
            ShowMined = Bind("Completed", "Ore", false, "Показывать собранное: руда", "Show depleted deposits with a completed mark.");
            ShowCompleted = Bind("Completed", "Dungeons", true, "Показывать пройденные подземелья", "Show manually completed dungeon entrances.");
            // Limited to 1 through 8 milliseconds of scan work per frame.
            ScanBudget = Config.Bind("Performance", "Scan budget ms", 2, new ConfigDescription("Maximum scan work per frame in milliseconds. A single object inspection may exceed this budget.", new AcceptableValueRange<int>(1, 8)));
            NameMargin = Config.Bind("Names", "Name distance hysteresis meters", 5, new ConfigDescription("Names appear inside their distance limit and disappear this many meters beyond it, reducing flicker.", new AcceptableValueRange<int>(0, 30)));
            NotifyDungeons = Config.Bind("Notifications", "New dungeons", false, "Notify once when a new local dungeon entrance is actually detected. Previously saved entrances do not notify.");
            NotifyTypes = Config.Bind("Notifications", "Object type keys", "", "Comma-separated catalog keys. Static types use discovery notification cards. Creature types show a Creature found card and an independent green search arrow at the same time. Use Notify in the map filter window to select types. Creature search follows detection and creature display filters; no creature discoveries are retained.");
            ShowCreatureSearchArrow = Config.Bind("Notifications", "Show creature search arrow", true,
                "Show a Creature found card together with an independent green HUD arrow for creature types selected with Notify. Choose the nearest detected creature; keep it until it disappears, dies or you arrive within 5 meters, then choose the next nearest. Reached creatures are excluded for the rest of that detection encounter, preventing repeated acquisition when stepping back. Uses existing local observations and fresh shared creatures when sharing is enabled. Respects Show object, creature relationship and detection filters. Does not set map pins, save creatures or change personal/shared navigation. Disable this setting or clear creature Notify selections to stop searching.");
            // The first KeyCode is the main key and the rest are modifiers, so the default means
            // left mouse button while holding left Alt.
            SelectNavigationKey = Config.Bind("Navigation", "Select navigation key",
                new BepInEx.Configuration.KeyboardShortcut(KeyCode.Mouse0, KeyCode.LeftAlt),
                "Select an object, public player or temporary destination under the pointer on the large map. Default: Alt + left-click (either Alt key). Press again on the selected target to cancel, or right-click it. Mouse bindings replace that button's normal map action; keyboard bindings work while pointing at the map. Share navigation key has priority if both bindings match. Disabled while typing or using menus.");
            ShareNavigationKey = Config.Bind("Navigation", "Share navigation key",
                new BepInEx.Configuration.KeyboardShortcut(KeyCode.Mouse2, KeyCode.LeftAlt),
                "Share the object, public player or map location under the pointer as a separate blue navigation destination. Default: Alt + middle-click (either Alt key). Requires Share discoveries; automatic creature transmission is independent. Change the mouse button, keyboard key or modifiers, or clear the binding to disable it. Mouse bindings replace that button's normal map action; keyboard bindings work while pointing at the large map. Takes priority if Select navigation key also matches. Disabled while typing or using menus.");
            CancelNavigationKey = Config.Bind("Navigation", "Cancel navigation key", new BepInEx.Configuration.KeyboardShortcut(KeyCode.F10),
                "Cancel both personal and shared navigation destinations. Right-click a map target to cancel only that target. Automatic arrival stops navigation within 5 meters. Disabled while typing or using menus.");
            ShowNavigationArrow = Config.Bind("Navigation", "Show navigation arrow", true,
                "Show direction arrows, destination names and distances at the top of the gameplay screen. Personal navigation is gold; shared navigation is blue, side by side when both exist. The arrow turns relative to the camera: up is ahead and down is behind. Hides while the large map or menus are open; turning this off keeps the map destination and navigation active.");
            // MapCategories is created before Catalog, and all these constructors run after the
            // settings above are bound, so they can read them. The tool buttons and PresetRevision
            // are bound later and are not available yet.
            MapCategories = new MapCategoryVisibility(Config);
            Catalog = new Catalog(this);
            Window = new FilterWindow(this);
            Tracking = new Tracking(this);
            Presets = new PresetCycler(this);
            // This event fires for a change to any entry in this config file. Every change
            // therefore reaches Tracking.SettingsChanged, in addition to the per-entry handlers
            // below.
            Config.SettingChanged += (_, __) => Tracking.SettingsChanged();
            // The lambdas read the Tracking field when they fire, not when they are subscribed;
            // subscribing after Tracking is constructed means the field is already set by then.
            OtherPlayerPins.SettingChanged += (_, __) => Tracking.RequestPinRefresh();
            Enabled.SettingChanged += (_, __) => Tracking.RequestPinRefresh();
            // Name visibility and name distance also reset the name diagnostics, so they are
            // reported again for the new setting.
            HideMinimapNames.SettingChanged += (_, __) => { Tracking.RequestPinRefresh(); Tracking.ResetNameDiagnostics(); };
            MinimapNameDistance.SettingChanged += (_, __) => { Tracking.RequestPinRefresh(); Tracking.ResetNameDiagnostics(); };
            CreatureNameSize.SettingChanged += (_, __) => Tracking.RequestPinRefresh();
            ObjectNameSize.SettingChanged += (_, __) => Tracking.RequestPinRefresh();
            HideLargeMapNames.SettingChanged += (_, __) => Tracking.RequestPinRefresh();
            CreatureIcons.SettingChanged += (_, __) => Tracking.RequestPinRefresh();
            MinimapCreatureIcons.SettingChanged += (_, __) => Tracking.RequestPinRefresh();
            ContrastCreatureIcons.SettingChanged += (_, __) => Tracking.RequestPinRefresh();
            CreatureOutlineThickness.SettingChanged += (_, __) => Tracking.RequestPinRefresh();
            ContrastObjectIcons.SettingChanged += (_, __) => Tracking.RequestPinRefresh();
            ObjectOutlineThickness.SettingChanged += (_, __) => Tracking.RequestPinRefresh();
            MinimapCreatureIconSize.SettingChanged += (_, __) => Tracking.RequestPinRefresh();
            LargeMapCreatureIconSize.SettingChanged += (_, __) => Tracking.RequestPinRefresh();
            GroupCreatures.SettingChanged += (_, __) => Tracking.RequestPinRefresh();
            GroupPlants.SettingChanged += (_, __) => Tracking.RequestPinRefresh();
            GroupDistance.SettingChanged += (_, __) => Tracking.RequestPinRefresh();
            // The detection radius calls DetectionChanged instead of a pin refresh; the file-level
            // handler above still calls SettingsChanged as well.
            DetectionRadius.SettingChanged += (_, __) => Tracking.DetectionChanged();
            sharing = new MarkerSharing(this);
            PresetSharing = new PresetSharing(this);
            // Browsable = false keeps this internal revision out of the ConfigurationManager list
            // while it still persists in the file.
            PresetRevision = Config.Bind("Internal", "Minimal preset revision", 0,
                new ConfigDescription("Migration revision for the initial minimal filter set.", null, new ConfigurationManagerAttributes { Browsable = false }));
            // The boolean entry exists only to give ConfigurationManager a row. Its CustomDrawer
            // draws a button in place of a checkbox, and its value is never changed.
            ConfigSections.Bind(Config, "General", "Tools", "Open filters", false, new ConfigDescription("Open the searchable category and type selector.", null, new ConfigurationManagerAttributes { DispName = "Filters", CustomDrawer = entry =>
            {
                // Clicking toggles the filter window.
                if (GUILayout.Button(Text("Открыть фильтры", "Open filters"))) Window.Toggle();
            }}));
            ConfigSections.Bind(Config, "General", "Tools", "Export catalog", false, new ConfigDescription("Export the game-derived catalog to BepInEx/config/MapTracker/catalog.json.", null, new ConfigurationManagerAttributes { DispName = "Export catalog", CustomDrawer = entry =>
            {
                // Writes the catalog through Catalog.Export when clicked; the drawer does no
                // readiness check of its own.
                if (GUILayout.Button(Text("Выгрузить каталог", "Export catalog"))) Catalog.Export();
            }}));
            // Patching happens only after every collaborator is constructed; moving it earlier
            // would let patched game methods run while the plugin fields they read are still null.
            harmony = new Harmony(Guid);
            harmony.PatchAll();
            // Constructing the command registers it with the game's terminal; the object itself is
            // not kept.
            new Terminal.ConsoleCommand("maptracker", "Open MapTracker filters", args =>
            {
                // The window opens only after the catalog is ready and a local player exists;
                // otherwise the console gets a hint. Exceptions are logged and reported in the
                // console instead of propagating into the terminal.
                try { if (!Catalog.Ready || Player.m_localPlayer == null) { Console.instance?.Print(Text("Сначала загрузи мир и дождись каталога.", "Load a world and wait for the catalog first.")); return; } Window.Toggle(); }
                catch (Exception e) { Report("MapTracker command failed", e); Console.instance?.Print(Text("Команда не выполнена; подробности в журнале.", "Command failed; see the log.")); }
            });
        }

        // Preserve retired setting identities by key while showing the simplified section.
        internal ConfigEntry<T> Bind<T>(string section, string key, T value, string ru, string description)
            => DefaultSettings.Bind(Config, ConfigSections.PreviousSection(section, key), section, key, value,
                new ConfigDescription(description, null, new ConfigurationManagerAttributes { DispName = key }));

        /// <summary>
        /// Custom drawer for the detection radius: a slider spans RadiusSetting.LineOfSight to
        /// RadiusSetting.Unlimited, and a fixed-width label beside it names the current value.
        /// </summary>
        private static void DrawRadius(ConfigEntryBase entry)
        {
            // The cast is valid only for integer entries; this drawer is handed solely to the
            // integer detection radius binding.
            var setting = (ConfigEntry<int>)entry;
            GUILayout.BeginHorizontal();
            // The float slider position is rounded to a whole setting, for example 37.6 becomes
            // 38.
            var slider = Mathf.RoundToInt(GUILayout.HorizontalSlider(setting.Value, RadiusSetting.LineOfSight, RadiusSetting.Unlimited));
            // Assigning Value raises SettingChanged, which here leads to DetectionChanged and
            // SettingsChanged; the comparison keeps an untouched slider from writing on every GUI
            // pass.
            if (setting.Value != slider) setting.Value = slider;
            // The two ends get words instead of numbers: the Unlimited end reads as the client
            // maximum and the LineOfSight end as line of sight. Any other value is shown as
            // meters, such as "120 m".
            string text = slider == RadiusSetting.Unlimited ? Text("∞ — максимум клиента", "∞ — client maximum")
                : slider == RadiusSetting.LineOfSight ? Text("В поле зрения", "Line of sight") : slider + Text(" м", " m");
            GUILayout.Label(text, GUILayout.Width(180));
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Always returns the English text; the Russian argument is accepted but unused.
        /// </summary>
        internal static string Text(string ru, string en) => en;
        /// <summary>
        /// Null and empty input both return an empty string without calling the translator.
        /// </summary>
        internal static string Localize(string value) => string.IsNullOrEmpty(value) ? "" : EnglishLocalization.Translate(value);

        /// <summary>
        /// Runs once per frame: catalog, preset sharing, window, tracking, navigation keys, cancel
        /// key, then marker sharing. One try block covers all of them, so an exception in an early
        /// step skips the later ones for that frame.
        /// </summary>
        void Update()
        {
            try
            {
                Catalog.Tick();
                PresetSharing.Tick();
                Window.Tick();
                Tracking.Tick(); Tracking.HandleNavigationKey(); Tracking.Discoveries.HandleCancelKey(); sharing.Tick();
            }
            catch (Exception e) { if (Time.realtimeSinceStartup >= nextError) { Logger.LogError("MapTracker update failed: " + e); nextError = Time.realtimeSinceStartup + 15f; } }
        }
        /// <summary>
        /// Logged as a warning; the exception text is appended after a colon only when one is
        /// given.
        /// </summary>
        internal void Report(string message, Exception e = null) => Logger.LogWarning(message + (e == null ? "" : ": " + e));
        /// <summary>
        /// Prefixes every message so minimap name diagnostics can be found in the log.
        /// </summary>
        internal void NameDiagnostic(string message) => Logger.LogInfo("Minimap name diagnostic: " + message);
        /// <summary>
        /// Forwards a record whose progress changed to marker sharing, which prioritizes it; this
        /// does nothing while sharing is not yet constructed.
        /// </summary>
        internal void ProgressChanged(MarkerRecord record) => sharing?.PrioritizeDiscovery(record);
        /// <summary>
        /// Runs after every Update of the frame, so shared pins are hidden again after other code
        /// has touched them during that frame.
        /// </summary>
        void LateUpdate()
        {
            // The null-conditional covers a frame in which Awake has not assigned Tracking.
            try { Tracking?.KeepSharedPinsHidden(); }
            catch (Exception e) { if (Time.realtimeSinceStartup >= nextError) { Report("Shared pin visibility update failed", e); nextError = Time.realtimeSinceStartup + 15f; } }
        }

        /// <summary>
        /// The null-conditional calls tolerate an Awake that failed part way; the static icon
        /// caches and the pool are cleared unconditionally.
        /// </summary>
        void OnDestroy()
        {
            // The window is disposed first, before the tracking state it may refer to is disposed.
            Window?.Dispose();
            PresetSharing?.Reset();
            Tracking?.Dispose();
            CreatureNearbyName.ClearPool();
            // Harmony patches are removed before Instance is cleared, and Instance is cleared
            // last, so other code that reads Instance still finds it during this teardown.
            CustomCreatureIcons.Dispose(); ObjectIconResolver.Dispose(); harmony?.UnpatchSelf(); Instance = null;
        }
    }
}
