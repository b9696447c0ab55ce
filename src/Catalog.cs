/*
 * Builds the list of trackable map types from the game's prefab, item and location registries,
 * once for each new ZNetScene instance. Tick clears every collection when the scene changes,
 * preloads definitions from the last exported catalog.json, and starts the Scan coroutine. Scan
 * snapshots and de-duplicates the registries, reads prefabs within a per-frame time budget, loads
 * location assets one at a time, applies the one-time config presets, saves and exports. Until
 * Scan completes, GetSavedDefinition answers from the cached file. An export copies entries
 * incrementally on later Tick calls, and CatalogPersistence then writes the JSON on a chain of
 * background tasks that replaces the file atomically.
 */
using BepInEx;
using BepInEx.Configuration;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

namespace MapTracker;

internal sealed class Catalog
{
    private readonly Plugin host;
    /// <summary>
    /// The scene this catalog was built for. Tick compares it by reference to ZNetScene.instance to
    /// detect when a rebuild is needed.
    /// </summary>
    private ZNetScene scene;
    private Coroutine scan;
    /// <summary>
    /// The export currently being copied. Only one runs at a time, and the others wait in
    /// pendingExports.
    /// </summary>
    private IEnumerator<byte> exportPreparation;
    /// <summary>
    /// The two revision settings read 0 until the first completed Scan sets them to 1. While they
    /// read 0, BindSettings overwrites the stored keep flags with defaults.
    /// </summary>
    private readonly ConfigEntry<int> keepDefaultsRevision;
    private readonly ConfigEntry<int> plantKeepRevision;
    internal readonly List<CatalogEntry> Entries = new();
    /// <summary>
    /// Prefabs and Locations are keyed by the prefab name's stable hash. They hold only trackable
    /// entries, and a later entry with the same name overwrites an earlier one.
    /// </summary>
    internal readonly Dictionary<int, CatalogEntry> Prefabs = new();
    internal readonly Dictionary<int, CatalogEntry> Locations = new();
    /// <summary>
    /// liveTypes holds every entry added during this scan, technical ones included, keyed ordinally
    /// by entry key.
    /// </summary>
    private readonly Dictionary<string, CatalogEntry> liveTypes = new(StringComparer.Ordinal);
    /// <summary>
    /// Definitions read from the previous export. GetSavedDefinition consults them only while Ready
    /// is false.
    /// </summary>
    private readonly Dictionary<string, CatalogEntry> cachedTypes = new(StringComparer.Ordinal);
    /// <summary>
    /// Untrackable entries are kept only so that Export can write them out. They get no settings
    /// and no index slot.
    /// </summary>
    private readonly List<CatalogEntry> ignoredTechnical = new();
    internal bool Ready { get; private set; }
    /// <summary>
    /// Progress counters. Total is set only after de-duplication, so it counts distinct definitions
    /// plus enabled locations.
    /// </summary>
    internal int Processed;
    internal int Total;
    internal string Status = "Waiting for game registries";
    internal string ExportPath => Path.Combine(Paths.ConfigPath, "MapTracker", "catalog.json");
    private readonly List<string> warnings = new();
    private readonly CatalogPersistence persistence = new();
    private readonly Queue<IEnumerator<byte>> pendingExports = new();
    internal Catalog(Plugin plugin)
    {
        host = plugin;
        // Both revision settings default to 0 and are hidden from the configuration manager
        // through Browsable = false.
        keepDefaultsRevision = host.Config.Bind("Internal", "Keep discovered defaults revision", 0,
            new ConfigDescription(
                "One-time application of the portals-and-dungeons memory preset.",
                null,
                new ConfigurationManagerAttributes { Browsable = false }));
        plantKeepRevision = host.Config.Bind("Internal", "Plant keep defaults revision", 0,
            new ConfigDescription(
                "One-time reset of Plants and pickables to nearby-only markers.",
                null,
                new ConfigurationManagerAttributes { Browsable = false }));
    }
    /// <summary>
    /// Error reporting and export advancement run before the instance checks, so a queued export
    /// keeps progressing even after the game instances are gone.
    /// </summary>
    internal void Tick()
    {
        var writeError = persistence.TakeError();
        if (writeError != null) host.Report("Catalog export failed", writeError);
        AdvanceExport();
        if (ZNetScene.instance == null || ObjectDB.instance == null || ZoneSystem.instance == null)
            return;
        // A rebuild happens at most once per ZNetScene instance. Later calls for the same scene
        // return here.
        if (scene == ZNetScene.instance)
            return;
        // The previous scan is stopped first so that it does not keep filling the collections that
        // are about to be cleared.
        if (scan != null)
            host.StopCoroutine(scan);
        scene = ZNetScene.instance;
        Ready = false;
        Entries.Clear();
        Prefabs.Clear();
        Locations.Clear();
        warnings.Clear();
        liveTypes.Clear();
        cachedTypes.Clear();
        ignoredTechnical.Clear();
        try
        {
            // The cache is used only for schema 1 with a non-null entry list. Null entries,
            // entries with empty keys and service definitions are skipped, and a later duplicate
            // key overwrites an earlier one. A read or parse failure is reported, and the scan
            // continues with an empty cache.
            if (File.Exists(ExportPath))
            {
                CatalogDocument cached;
                using (var fallbackSource = new StreamReader(ExportPath, Encoding.UTF8))
                    cached = DataJson.ReadFrom<CatalogDocument>(fallbackSource);
                if (cached != null && cached.schema == 1 && cached.entries != null)
                    foreach (var definition in cached.entries)
                        if (definition != null && !string.IsNullOrEmpty(definition.key) && !CatalogContent.IsServiceDefinition(definition))
                            cachedTypes[definition.key] = definition;
            }
        }
        catch (Exception ex) { host.Report("Cached catalog could not be read; collecting fresh definitions", ex); }
        scan = host.StartCoroutine(Scan(scene, ZoneSystem.instance));
    }
    private IEnumerator Scan(ZNetScene current, ZoneSystem world)
    {
        yield return null;
        yield return null;
        // The registries are copied to arrays so that the deferred, multi-frame work below
        // enumerates a fixed set.
        var prefabs = current.m_prefabs.ToArray();
        var pickables = current.m_nonNetViewPrefabs.ToArray();
        var items = ObjectDB.instance.m_items.ToArray();
        var locationSnapshot = world.m_locations.ToArray();
        var definitions = new List<GameObject>(prefabs.Length + pickables.Length + items.Length);
        var locations = new List<ZoneSystem.ZoneLocation>(locationSnapshot.Length);
        {
            // The combined prefab, non-net-view and item sequence is passed with a non-null filter
            // and the object name as the key selector.
            var preparation = CatalogPreparation.CollectDistinct(prefabs.Concat(pickables).Concat(items),
                definitions, prefab => prefab != null, prefab => prefab.name).GetEnumerator();
            try
            {
                IEnumerator<byte> work = preparation;
                // Collection is advanced in budgeted chunks with one frame between chunks, and it
                // stops as soon as the scene instance changes. The finally block disposes the
                // enumerator on every exit, including yield break.
                while (!FrameWork.Advance(ref work, host.ScanBudget.Value))
                {
                    if (current != ZNetScene.instance) yield break;
                    yield return null;
                }
            }
            finally { preparation?.Dispose(); }
            // Only locations that are enabled and have a valid prefab reference are collected.
            preparation = CatalogPreparation.Collect(locationSnapshot, locations,
                location => location.m_enable && location.m_prefab.IsValid).GetEnumerator();
            try
            {
                IEnumerator<byte> work = preparation;
                while (!FrameWork.Advance(ref work, host.ScanBudget.Value))
                {
                    if (current != ZNetScene.instance) yield break;
                    yield return null;
                }
            }
            finally { preparation?.Dispose(); }
        }
        Processed = 0;
        Total = definitions.Count + locations.Count;
        // Prefab reading is time-sliced: after each prefab, if the slice has run past ScanBudget,
        // the coroutine yields a frame and starts a new slice.
        long sliceStart = Stopwatch.GetTimestamp();
        foreach (var prefab in definitions)
        {
            if (current != ZNetScene.instance) yield break;
            // A failure on one prefab becomes a warning and does not stop the scan, and Processed
            // still advances.
            try { Add(ReadPrefab(prefab), Prefabs, prefab); }
            catch (Exception ex) { warnings.Add(prefab.name + ": " + ex.Message); }
            Status = prefab.name;
            Processed++;
            if (!ScanTimeBudget.WithinBudget(sliceStart, host.ScanBudget.Value))
            {
                yield return null;
                sliceStart = Stopwatch.GetTimestamp();
            }
        }
        foreach (var location in locations)
        {
            if (current != ZNetScene.instance) yield break;
            Status = location.m_prefabName;
            var reference = location.m_prefab;
            bool loadStarted = false;
            // Release is reached only when LoadAsync returned without throwing, so a failed start
            // never releases a reference it never loaded.
            try { reference.LoadAsync(); loadStarted = true; }
            catch (Exception ex) { warnings.Add(Status + ": " + ex.Message); }
            if (loadStarted)
                try
                {
                    // Each location asset gets up to 15 real-time seconds to load. On timeout a
                    // warning is added, and the finally block releases the reference on success,
                    // timeout and scene-change exit alike.
                    float loadDeadline = Time.realtimeSinceStartup + 15f;
                    while (!reference.IsLoaded && Time.realtimeSinceStartup < loadDeadline)
                    {
                        if (current != ZNetScene.instance) yield break;
                        yield return null;
                    }
                    if (reference.IsLoaded && reference.Asset != null)
                        ReadLocationSafe(location, reference.Asset);
                    else warnings.Add(Status + ": definition loading timed out");
                }
                finally { reference.Release(); }
            Processed++;
            // Locations always yield after each one, whatever the budget, so at most one asset is
            // processed per frame.
            yield return null;
        }
        // Catalog initialization may run while BepInEx is loading config, before
        // its background settings watcher is ready. Persisting there replaces a
        // user's complete filter map with defaults and trips that watcher's
        // asynchronous exception handler. Batch first seeds, then explicitly
        // save after location classification has completed.
        bool saveConfigChanges = host.Config.SaveOnConfigSet;
        // The flag is restored in finally, so the preset and revision writes below are held until
        // the explicit Save.
        host.Config.SaveOnConfigSet = false;
        try
        {
            // The minimal preset is applied only while PresetRevision is still 0, and with save
            // false. Setting both revision flags to 1 stops BindSettings from reapplying the
            // one-time resets on later scenes.
            if (host.PresetRevision.Value == 0) ApplyMinimalPreset(false);
            keepDefaultsRevision.Value = 1;
            plantKeepRevision.Value = 1;
        }
        finally { host.Config.SaveOnConfigSet = saveConfigChanges; }
        // Ready must be true before Export, because Export refuses to run otherwise. Setting it
        // also makes GetSavedDefinition stop returning cached entries.
        Ready = true;
        Status = "Ready";
        scan = null;
        host.Config.Save();
        Export();
    }

    /// <summary>
    /// Service definitions are dropped entirely. Untrackable entries go only to liveTypes and
    /// ignoredTechnical. Trackable entries get config bindings, an icon, a place in Entries and an
    /// index slot.
    /// </summary>
    private void Add(CatalogEntry entry, Dictionary<int, CatalogEntry> index,
                     GameObject prefab = null)
    {
        if (CatalogContent.IsServiceDefinition(entry)) return;
        if (!CatalogContent.CanTrack(entry))
        {
            ignoredTechnical.Add(entry);
            liveTypes[entry.key] = entry;
            return;
        }
        BindSettings(entry);
        // Creature icons are resolved in ReadPrefab, so only non-creatures fall back to
        // ObjectIconResolver here.
        if (!entry.creature && entry.Icon == null)
            entry.Icon = ObjectIconResolver.Resolve(entry, prefab);
        Entries.Add(entry);
        index[entry.prefab.GetStableHashCode()] = entry;
        liveTypes[entry.key] = entry;
    }

    /// <summary>
    /// Live entries take priority, and a live technical entry yields null instead of falling
    /// through to the cache. Once Ready is set, keys absent from liveTypes return null. A cached
    /// entry is bound and given an icon the first time it is requested, which is detected by
    /// Selected being null.
    /// </summary>
    internal CatalogEntry GetSavedDefinition(string key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        if (liveTypes.TryGetValue(key, out var live))
            return CatalogContent.CanTrack(live) ? live : null;
        if (Ready || !cachedTypes.TryGetValue(key, out var cached))
            return null;
        if (!CatalogContent.CanTrack(cached)) return null;
        // Cached toggles are restored before the game scan. Existing configs retain
        // hide-before-scan behavior, while first-run defaults remain complete.
        if (cached.Selected == null)
        {
            BindSettings(cached);
            // The icon comes from the current scene's prefab when one exists. The lookup is
            // skipped when the cached prefab name is empty.
            var prefab = string.IsNullOrEmpty(cached.prefab) ? null : ZNetScene.instance?.GetPrefab(cached.prefab);
            cached.Icon = cached.creature ? CreatureIconResolver.Resolve(prefab, cached.prefab)
                : prefab?.GetComponent<Piece>()?.m_icon ?? prefab?.GetComponent<ItemDrop>()?.m_itemData.GetIcon();
            if (!cached.creature && cached.Icon == null) cached.Icon = ObjectIconResolver.Resolve(cached, prefab);
        }
        return cached;
    }
    private void BindSettings(CatalogEntry entry)
    {
        // Classification runs first because category and dungeon feed the defaults bound below.
        ClassifyLocation(entry);
        // Disabling save-on-set prevents our own additions from writing until an
        // explicit save; external edits still reload normally.
        bool saveConfigChanges = host.Config.SaveOnConfigSet;
        host.Config.SaveOnConfigSet = false;
        try
        {
        var key = entry.key.Replace('=', '_').Replace('[', '_').Replace(']', '_');
        host.MapCategories.Register(entry.category);
        // Bind returns the stored value when the key already exists in the config. The default
        // applies only to keys not yet stored.
        entry.Selected = host.Config.Bind("Types", key,
            BuiltInFilterPresets.DefaultSelected(entry),
            new ConfigDescription(entry.prefab, null,
                new ConfigurationManagerAttributes { Browsable = false }));
        // Creatures and dropped items get no KeepVisible setting. It stays null for them, which
        // ApplyMinimalPreset checks.
        if (!entry.creature && entry.category != "Dropped items")
        {
            bool keepDefault = DefaultSettings.Value("Keep discovered markers", key,
                DiscoveryVisibility.KeepByDefault(entry.dungeon, entry.category));
            entry.KeepVisible = host.Config.Bind("Keep discovered markers", key,
                keepDefault,
                new ConfigDescription(
                    "Keep this type visible after leaving the client-loaded detection area. Turning this off hides remembered markers outside that area without deleting discoveries.",
                    null, new ConfigurationManagerAttributes { Browsable = false }));
            // While the revision reads 0, the stored value is overwritten with the default even if
            // the key already existed.
            if (keepDefaultsRevision.Value == 0) entry.KeepVisible.Value = keepDefault;
            // One-time revision: existing clients stop keeping Plants and pickable
            // markers permanently.
            if (plantKeepRevision.Value == 0 && entry.category == "Plants and pickables")
                entry.KeepVisible.Value = false;
        }
        } finally { host.Config.SaveOnConfigSet = saveConfigChanges; }
    }

    /// <summary>
    /// A change is made only when both key and prefab match one of the two names. Because
    /// BindSettings calls this, it also corrects cached entries read from an older export.
    /// </summary>
    internal static void ClassifyLocation(CatalogEntry entry)
    {
        // Charred Fortress is treated as a dungeon; Ashlands Ruins stays a plain location.
        if (entry?.key == "location:CharredFortress" && entry.prefab == "CharredFortress")
        {
            entry.category = "Dungeons";
            entry.dungeon = true;
        }
        else if (entry?.key == "location:AshlandRuins" && entry.prefab == "AshlandRuins")
        {
            entry.category = "Locations";
            entry.dungeon = false;
        }
    }
    /// <summary>
    /// Resets Selected and KeepVisible for every trackable entry to the same defaults used at
    /// binding, then sets the creature group toggles and marks PresetRevision as applied. All
    /// writes are batched into at most one save.
    /// </summary>
    internal void ApplyMinimalPreset(bool save = true)
    {
        bool saveConfigChanges = host.Config.SaveOnConfigSet;
        host.Config.SaveOnConfigSet = false;
        try
        {
            foreach (var definition in Entries)
            {
                definition.Selected.Value = BuiltInFilterPresets.DefaultSelected(definition);
                if (definition.KeepVisible != null)
                    definition.KeepVisible.Value = DefaultSettings.Value("Keep discovered markers", definition.KeepVisible.Definition.Key,
                        DiscoveryVisibility.KeepByDefault(definition.dungeon, definition.category));
            }
            host.Hostile.Value = true;
            host.Friendly.Value = false;
            host.Animals.Value = false;
            host.Tamed.Value = false;
            host.PresetRevision.Value = 1;
        }
        finally { host.Config.SaveOnConfigSet = saveConfigChanges; }
        if (save) host.Config.Save(); // one write for one interaction, not one per type
    }

    /// <summary>
    /// Entries are reused by the "legacy:" key within a scene. A new entry is added with a
    /// throwaway index, so it lands in Entries and liveTypes but not in Prefabs or Locations, and
    /// it is recreated after a scene change clears them.
    /// </summary>
    internal CatalogEntry GetLegacyDungeon(string name)
    {
        string key = "legacy:" + name;
        if (liveTypes.TryGetValue(key, out var entry)) return entry;
        entry = new CatalogEntry { key = key, prefab = name, name = name,
            category = "Dungeons", dungeon = true, source = "AutoMapPins saved map pin", products = new string[0], components = new string[0] };
        Add(entry, new Dictionary<int, CatalogEntry>());
        return entry;
    }
    /// <summary>
    /// Falls back from the item's shared name to the object name, and then to an empty string.
    /// </summary>
    private static string ItemName(GameObject go) => go?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name ?? go?.name ?? "";
    /// <summary>
    /// Returns distinct product prefab names, skipping drops with no item. With no table it returns
    /// an empty array.
    /// </summary>
    private static string[] Products(DropTable table) =>
        table?.m_drops?.Where(d => d.m_item != null).Select(d => d.m_item.name).Distinct().ToArray() ?? new string[0];
    /// <summary>
    /// Category comes from the first matching component in the if/else chain. The name-based and
    /// component checks that follow override it in order, so a later match wins. For example, a
    /// prefab with both Container and TeleportWorld ends up in Portals.
    /// </summary>
    private static CatalogEntry ReadPrefab(GameObject go)
    {
        var entry = new CatalogEntry { key = "prefab:" + go.name, prefab = go.name, name = go.name, category = "Other", source = "ZNetScene/ObjectDB",
            components = go.GetComponents<Component>().Where(c => c != null).Select(c => c.GetType().Name).ToArray(), products = new string[0] };
        var character = go.GetComponent<Character>(); var piece = go.GetComponent<Piece>(); var pickable = go.GetComponent<Pickable>();
        var mineRock = go.GetComponent<MineRock>(); var mineRock5 = go.GetComponent<MineRock5>();
        var container = go.GetComponent<Container>(); var item = go.GetComponent<ItemDrop>();
        if (character != null) { entry.category = "Creatures"; entry.creature = true; entry.name = character.m_name; }
        else if (mineRock != null) { entry.category = "Ore"; entry.name = mineRock.m_name; entry.products = Products(mineRock.m_dropItems); }
        else if (mineRock5 != null) { entry.category = "Ore"; entry.name = mineRock5.m_name; entry.products = Products(mineRock5.m_dropItems); }
        else if (pickable != null) { entry.category = "Plants and pickables"; entry.name = string.IsNullOrEmpty(pickable.m_overrideName) ? ItemName(pickable.m_itemPrefab) : pickable.m_overrideName;
            entry.products = pickable.m_itemPrefab == null ? new string[0] : new[] { pickable.m_itemPrefab.name }; entry.respawnMinutes = pickable.m_respawnTimeMinutes; entry.renewable = entry.respawnMinutes > 0f; }
        else if (container != null) { entry.category = "Containers"; entry.name = container.m_name; entry.products = Products(container.m_defaultItems); }
        else if (item != null) { entry.category = "Dropped items"; entry.name = ItemName(go); entry.Icon = item.m_itemData.GetIcon(); }
        else if (piece != null) { entry.category = "Player structures"; entry.playerPiece = true; entry.name = piece.m_name; entry.Icon = piece.m_icon; }
        else if (go.GetComponent<TreeBase>() != null || go.GetComponent<TreeLog>() != null)
            entry.category = "Trees";
        else if (go.GetComponent<Destructible>() != null) entry.category = "Destructibles";
        if (go.name == "dvergrprops_crate_long")
        {
            // Dvergr crates are shown as Dvergr loot instead of generic containers.
            entry.category = "Dvergr loot";
            entry.name = "$item_dvergrneedle"; // localized to item name at display
            entry.products = new[] { "DvergrNeedle" };
        }
        if (go.name == "DvergrNeedle" && item != null)
            entry.category = "Dvergr loot";
        // Wild hives without a piece get their own category; built hives remain structures.
        if (go.name == "Beehive" && piece == null)
        {
            entry.category = "Wild beehives";
            entry.name = "$item_queenbee"; // localized hover/menu text shows Honey
        }
        var collector = go.GetComponent<SapCollector>();
        if (collector != null) { entry.category = "Sap collectors"; entry.name = collector.m_name; }
        if (go.GetComponent<TeleportWorld>() != null)
            entry.category = "Portals";
        // Any YggaRoot prefab is classified as a sap root, even over a portal classification.
        if (go.name.IndexOf("YggaRoot", StringComparison.OrdinalIgnoreCase) >= 0)
            entry.category = "Sap roots";
        if (entry.creature)
            entry.Icon = CreatureIconResolver.Resolve(go, entry.prefab);
        // For example, products {"Stone","TinOre"} resolve through TinOre, while products
        // {"Stone"} resolve through Stone itself.
        if (entry.category == "Ore" &&
            (string.IsNullOrWhiteSpace(entry.name) || entry.name == go.name ||
             entry.name == "Rock" || entry.name == "$piece_rock"))
        {
            // Ordinary ore rocks resolve to their product: the product prefab's
            // localized name and icon replace the generic scene object. Stone is
            // skipped in favour of another product when one exists.
            string material = entry.products.FirstOrDefault(name => name != "Stone")
                              ?? entry.products.FirstOrDefault();
            if (material != null)
            {
                // If the item prefab is missing, ItemName returns an empty string and the icon
                // stays null. The empty name then triggers the hover-name fallback below.
                var drop = ObjectDB.instance.GetItemPrefab(material);
                entry.name = ItemName(drop);
                entry.Icon = drop?.GetComponent<ItemDrop>()?.m_itemData.GetIcon();
            }
        }
        if (entry.name == go.name || string.IsNullOrWhiteSpace(entry.name))
        {
            // Fall back to the prefab's hover name when no better name was found.
            var hoverable = go.GetComponent<Hoverable>();
            // Any exception from GetHoverName is swallowed, and the name found so far is kept.
            if (hoverable != null)
                try { var hoverName = hoverable.GetHoverName(); if (!string.IsNullOrWhiteSpace(hoverName)) entry.name = hoverName; }
                catch { }
        }
        // Only entries still in "Other" can be technical. For example, an unclassified "vfx_Hit"
        // or any "Other" entry with a ParticleSystem component is marked technical and later
        // excluded from tracking.
        entry.technical = entry.category == "Other" &&
                          (entry.components.Any(c => c == "Projectile" || c == "Aoe" || c == "TimedDestruction" ||
                           c == "ParticleSystem" || c == "ZSFX") ||
                           go.name.StartsWith("sfx_", StringComparison.OrdinalIgnoreCase) ||
                           go.name.StartsWith("vfx_", StringComparison.OrdinalIgnoreCase) ||
                           go.name.StartsWith("fx_", StringComparison.OrdinalIgnoreCase));
        // As a last resort, the icon is taken from the first product's item data.
        if (entry.Icon == null && entry.products.Length > 0)
        {
            var drop = ObjectDB.instance.GetItemPrefab(entry.products[0])?.GetComponent<ItemDrop>();
            if (drop != null) entry.Icon = drop.m_itemData.GetIcon();
        }
        return entry;
    }
    private void ReadLocationSafe(ZoneSystem.ZoneLocation location, GameObject go)
    {
        try
        {
            var definition = go.GetComponent<Location>();
            var teleport = go.GetComponentsInChildren<Teleport>(true).FirstOrDefault();
            var entry = new CatalogEntry
            {
                key = "location:" + location.m_prefabName, prefab = location.m_prefabName,
                name = definition != null && !string.IsNullOrEmpty(definition.m_discoverLabel) ? definition.m_discoverLabel : location.m_prefabName,
                source = "ZoneSystem", category = "Locations", products = new string[0], components = new[] { "Location" }
            };
            // The true argument includes inactive children, so a disabled Teleport or
            // DungeonGenerator still marks the location as a dungeon.
            entry.dungeon = teleport != null || go.GetComponentInChildren<DungeonGenerator>(true) != null;
            if (entry.dungeon)
            {
                entry.category = "Dungeons";
                // Prefer the teleport's enter text for dungeon rows, while
                // leaving names untouched for every non-dungeon type.
                if (teleport != null && !string.IsNullOrEmpty(teleport.m_enterText))
                    entry.name = teleport.m_enterText;
            }
            // Any exception here, including one from Add, becomes a warning for this location
            // only.
            Add(entry, Locations);
        }
        catch (Exception ex) { warnings.Add(location.m_prefabName + ": " + ex.Message); }
    }
    /// <summary>
    /// Entry lists are copied to arrays now, so the set of entries is fixed at this call. Field
    /// values are read later, as AdvanceExport steps through the copy, and the finished snapshot is
    /// handed to the background writer.
    /// </summary>
    internal void Export()
    {
        if (!Ready)
        {
            host.Report("Catalog is still being collected; export deferred until complete.", null);
            return;
        }
        try
        {
            var entries = Entries.ToArray();
            var technical = ignoredTechnical.ToArray();
            var destination = ExportPath;
            pendingExports.Enqueue(CatalogPersistence.Prepare(entries.Concat(technical), warnings,
                Plugin.Version,
                global::Version.GetVersionString(false), snapshot => persistence.Enqueue(destination, snapshot)).GetEnumerator());
        }
        catch (Exception ex) { host.Report("Catalog export failed", ex); }
    }

    private void AdvanceExport()
    {
        // A queued export starts only while exportPreparation is null. Here that happens in the
        // catch below or through the ref argument to FrameWork.Advance.
        if (exportPreparation == null && pendingExports.Count > 0) exportPreparation = pendingExports.Dequeue();
        if (exportPreparation == null) return;
        try { FrameWork.Advance(ref exportPreparation, host.ScanBudget.Value); }
        catch (Exception ex) { exportPreparation?.Dispose(); exportPreparation = null; host.Report("Catalog export preparation failed", ex); }
    }
}

internal static class CatalogContent
{
    // Technical implementations are retained only for attributing discovered
    // placeholders and attacks. Service placeholders, death attacks, rituals,
    // and internal boss-music reference points are not player map pins.
    internal static bool CanTrack(CatalogEntry entry) =>
        entry != null && !entry.technical;

    /// <summary>
    /// Creatures, dungeons and location keys are never service definitions. For example, components
    /// {CreatureSpawner, ZNetView} make an entry a service definition, while {CreatureSpawner,
    /// Destructible} do not.
    /// </summary>
    internal static bool IsServiceDefinition(CatalogEntry entry)
    {
        if (entry == null || entry.creature || entry.dungeon ||
            (entry.key ?? "").StartsWith("location:", StringComparison.Ordinal))
            return false;
        if (ObjectIconResolver.IsServiceDefinition(entry)) return true;
        string prefab = entry.prefab ?? "";
        var components = entry.components ?? new string[0];
        if (prefab == "Abomination_attack1" || prefab == "Abomination_attack2" ||
            prefab == "Abomination_attack3") return true;
        if (components.Contains("MusicLocation")) return true;
        // Generated interior pieces define or spawn a dungeon but their
        // placeholder itself is not the player's map pin.
        if (prefab.StartsWith("DG_", StringComparison.Ordinal) &&
            components.Contains("DungeonGenerator")) return true;
        if (components.Contains("CreatureSpawner"))
            return !components.Any(c => c == "Destructible" || c == "Piece" ||
                c == "Container" || c == "MineRock" || c == "MineRock5");
        return false;
    }
}

internal sealed class CatalogPersistence
{
    /// <summary>
    /// Each write is chained onto the previous task, so writes never overlap and run in enqueue
    /// order.
    /// </summary>
    private Task tail = Task.CompletedTask;
    /// <summary>
    /// Background write failures are held here until Tick drains one per call through TakeError.
    /// </summary>
    private readonly ConcurrentQueue<Exception> errors = new();
    /// <summary>
    /// Drains Prepare synchronously, which runs completed after the last entry, so the document is
    /// always assigned before it is returned.
    /// </summary>
    internal static CatalogDocument Snapshot(IEnumerable<CatalogEntry> entries,
        IEnumerable<string> warnings, string version, string gameVersion)
    {
        CatalogDocument result = null;
        foreach (var _ in Prepare(entries, warnings, version, gameVersion, snapshot => result = snapshot))
        {
        }
        return result;
    }

    /// <summary>
    /// Prepare is not an iterator, so the header, timestamp and warnings copy are taken when it is
    /// called. Only the entries are copied lazily as the returned sequence is enumerated.
    /// </summary>
    internal static IEnumerable<byte> Prepare(IEnumerable<CatalogEntry> entries,
        IEnumerable<string> warnings, string version, string gameVersion,
        Action<CatalogDocument> completed)
    {
        // Copy data on the Unity thread. JSON is generated from this
        // detached document by a serialized background task.
        var snapshot = new CatalogDocument
        {
            modVersion = version, gameVersion = gameVersion,
            generatedUtc = System.DateTime.UtcNow.ToString("o"),
            entries = new List<CatalogEntry>(),
            warnings = new List<string>(warnings)
        };
        return Capture(entries, snapshot, completed);
    }

    /// <summary>
    /// Yields once per copied entry so that callers can spread the work over frames. The arrays are
    /// cloned so that later edits to live entries do not reach the snapshot, and Icon and the
    /// config bindings are not copied. completed runs only if the sequence is enumerated to the
    /// end.
    /// </summary>
    private static IEnumerable<byte> Capture(IEnumerable<CatalogEntry> entries,
        CatalogDocument snapshot, Action<CatalogDocument> completed)
    {
        foreach (var definition in entries)
        {
            snapshot.entries.Add(new CatalogEntry
            {
                key = definition.key, prefab = definition.prefab, name = definition.name,
                category = definition.category, source = definition.source,
                components = definition.components == null ? null : (string[])definition.components.Clone(),
                products = definition.products == null ? null : (string[])definition.products.Clone(),
                creature = definition.creature, dungeon = definition.dungeon,
                renewable = definition.renewable, playerPiece = definition.playerPiece,
                technical = definition.technical, respawnMinutes = definition.respawnMinutes
            });
            yield return 0;
        }
        completed(snapshot);
    }

    internal Task Enqueue(string path, CatalogDocument snapshot)
    {
        // ContinueWith runs whatever the previous task's outcome was. Catching here keeps the
        // chain from carrying a fault into later writes.
        return tail = tail.ContinueWith(_ =>
        {
            try { Write(path, snapshot); }
            catch (Exception ex) { errors.Enqueue(ex); }
        }, TaskScheduler.Default);
    }

    internal Exception TakeError() => errors.TryDequeue(out var error) ? error : null;

    /// <summary>
    /// Writes UTF-8 without a BOM to a temporary file. It then swaps the temporary file in with
    /// File.Replace, which keeps the previous catalog as a .bak file, or moves it into place when
    /// no catalog exists yet.
    /// </summary>
    private static void Write(string path, CatalogDocument snapshot)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string temporary = path + ".tmp";
        using (var output = new StreamWriter(temporary, false, new UTF8Encoding(false), 16 * 1024))
            DataJson.WriteTo(output, snapshot);
        // A write failure leaves the prior catalog untouched.
        if (File.Exists(path)) File.Replace(temporary, path, path + ".bak");
        else File.Move(temporary, path);
    }
}
