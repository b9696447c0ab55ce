/*
 * Watches the game's loaded networked objects and matches them against a catalog. It keeps one
 * MarkerRecord per tracked object, saves it per world and character, and draws it as a native
 * minimap pin. Tick drives the flow: it finishes pending saves, resets and reloads when the world
 * or player changes, and resolves saved markers in budgeted steps. It then walks a copied snapshot
 * of the scene's object table through Observe over several frames and expires whatever a full pass
 * did not see. Observe, the destroy callback and peer updates fill the shared records map and its
 * subset sets, and changed records wait in pinChanges until RefreshPins turns them into pins.
 * StylePins and KeepSharedPinsHidden restyle pins, labels and other players' pins, while MapClick
 * and HandleNavigationKey turn map input into navigation, stack expansion, portal hiding or
 * dungeon progress.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using BepInEx;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Splatform;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MapTracker;

/// <summary>
/// Owns loaded-ZDO observation, detection filtering, persistence and minimap pins.
/// Pins are deliberately limited to loaded objects while the game remains authoritative for placement.
/// </summary>
internal sealed class Tracking : IDisposable
{
    /// <summary>
    /// Instance members of both visibilities, so the reflection lookups below can reach the game's
    /// private fields and methods.
    /// </summary>
    private const BindingFlags GameMembers = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// The scene's private map from each loaded ZDO to its ZNetView; each new scan copies it into
    /// snapshotBuffer.
    /// </summary>
    private static readonly FieldInfo Instances = typeof(ZNetScene).GetField("m_instances",
        GameMembers);

    /// <summary>
    /// The minimap's native pin list, read by ApplySharedPinVisibility to find pins owned by other
    /// players.
    /// </summary>
    private static readonly FieldInfo NativePins = typeof(Minimap).GetField("m_pins",
        GameMembers);
    /// <summary>
    /// Setting this flag on the live minimap asks it to rebuild pin layout; RequestPinRefresh is
    /// the only writer in this class.
    /// </summary>
    private static readonly FieldInfo PinUpdateRequired = typeof(Minimap).GetField("m_pinUpdateRequired",
        GameMembers);

    // Native status methods avoid reading private Valheim drop fields through reflection.
    private static readonly MethodInfo RockEmpty = typeof(MineRock).GetMethod("AllDestroyed",
        GameMembers, null, Type.EmptyTypes, null);
    /// <summary>
    /// Either lookup may find no method; Observe checks for null before invoking and then leaves
    /// the object counted as not collected.
    /// </summary>
    private static readonly MethodInfo Rock5Empty = typeof(MineRock5).GetMethod("AllDestroyed",
        GameMembers, null, Type.EmptyTypes, null);
    /// <summary>
    /// Canonical store, keyed by id text (the ZDO uid for observed objects). The sets below hold
    /// subsets of these same instances, and ReleaseRecord removes a record from all of them.
    /// </summary>
    private readonly Dictionary<string, MarkerRecord> records = new Dictionary<string, MarkerRecord>();
    /// <summary>
    /// Records that currently own a native pin: RefreshPin adds, RemovePin removes. Styling, labels
    /// and click hit-testing iterate only this set.
    /// </summary>
    private readonly HashSet<MarkerRecord> pinnedRecords = new HashSet<MarkerRecord>();
    /// <summary>
    /// Creatures and dropped items, whether local or received from peers. Each tick moves their
    /// pins, and records whose observation or lease has lapsed are forgotten.
    /// </summary>
    private readonly HashSet<MarkerRecord> dynamicRecords = new HashSet<MarkerRecord>();
    /// <summary>
    /// Records seen by a scan. After a full pass, entries not stamped with the current scanSerial
    /// are marked not live and dropped from this set.
    /// </summary>
    private readonly HashSet<MarkerRecord> liveRecords = new HashSet<MarkerRecord>();
    /// <summary>
    /// Static discoveries received from peers whose remote-seen lease Tick ages by wall clock,
    /// since no local ZDO refreshes them.
    /// </summary>
    private readonly HashSet<MarkerRecord> remoteStaticRecords = new HashSet<MarkerRecord>();
    /// <summary>
    /// Scratch list so lease-expired entries can be removed from remoteStaticRecords after
    /// iterating it.
    /// </summary>
    private readonly List<MarkerRecord> expiredRemote = new List<MarkerRecord>();
    private readonly DiscoveryRoster discoveryRoster = new DiscoveryRoster();
    private readonly PortalRetirements portalRetirements = new PortalRetirements();
    /// <summary>
    /// Portal ids the player removed from the map. They are persisted, skipped by Load, and
    /// restored when the portal is observed again or a peer reports it as observed.
    /// </summary>
    private readonly HashSet<string> locallyHiddenPortals = new HashSet<string>();
    /// <summary>
    /// Reused storage for the scan snapshot so each scan does not allocate a new list.
    /// </summary>
    private readonly List<KeyValuePair<ZDO, ZNetView>> snapshotBuffer = new List<KeyValuePair<ZDO, ZNetView>>();
    /// <summary>
    /// Records whose pin must be re-evaluated on the next RefreshPins(false); filled by Observe,
    /// Destroyed, the receive methods and progress changes.
    /// </summary>
    private readonly HashSet<MarkerRecord> pinChanges = new HashSet<MarkerRecord>();
    private readonly List<MarkerRecord> pinRemovalBuffer = new List<MarkerRecord>();
    private readonly List<Teleport> dungeonTeleports = new List<Teleport>();
    private readonly List<MarkerRecord> expiredRecords = new List<MarkerRecord>();
    /// <summary>
    /// One mask per exact native PinData of another player, kept until ReleaseSharedMasks restores
    /// it.
    /// </summary>
    private readonly Dictionary<Minimap.PinData, SharedPinMask> hiddenSharedPins = new Dictionary<Minimap.PinData, SharedPinMask>();
    private readonly List<Minimap.PinData> releasedSharedPins = new List<Minimap.PinData>();
    private readonly MarkerGrouping grouping = new MarkerGrouping();
    private readonly CreatureNameGroups creatureNameGroups = new CreatureNameGroups();
    private readonly CreatureHoverName creatureHover = new CreatureHoverName();
    private readonly List<MarkerRecord> nearbyNames = new List<MarkerRecord>();
    private readonly List<NearbyNameKey> nearbyNameKeys = new List<NearbyNameKey>();
    private readonly List<LabelBox> nearbyNameBoxes = new List<LabelBox>();
    private readonly LabelLayout.Selection nearbySelection = new LabelLayout.Selection();
    /// <summary>
    /// Cached once so sorting nearby creature names each frame does not allocate a delegate.
    /// </summary>
    private static readonly Comparison<NearbyNameKey> CompareNearbyNames = (a, b) => MarkerPresentation.NameOrder(
        a.Target, a.Distance, a.Record.id, b.Target, b.Distance, b.Record.id);
    private readonly LargeMapLabelLayout largeLabels = new LargeMapLabelLayout();
    private readonly PlayerMarkerLayer playerLayer = new PlayerMarkerLayer();
    private readonly SightVisibility sight = new SightVisibility();
    private readonly Plugin host;
    private SharedDiscoveryIndex discoveryIndex;
    /// <summary>
    /// Cached method delegate handed to CreatureSearch, built once in the constructor.
    /// </summary>
    private readonly Func<MarkerRecord, bool> creatureSearchAvailable;
    /// <summary>
    /// Earliest time moving creature pins may trigger another map refresh; Tick advances it by 0.1
    /// seconds.
    /// </summary>
    private float nextMovingPinRefresh;
    /// <summary>
    /// fullPinRefresh restarts incremental preparation of every pin; receivedPinChanges makes the
    /// end of Tick flush pinChanges.
    /// </summary>
    private bool fullPinRefresh, receivedPinChanges;
    private string language;
    private readonly PortalReconciliation portalReconciliation = new PortalReconciliation();
    private readonly List<MarkerRecord> portalCandidates = new List<MarkerRecord>();
    private readonly HashSet<MarkerRecord> portalRecords = new HashSet<MarkerRecord>();
    /// <summary>
    /// Flipped every tick while saved markers are unresolved, so archive parsing runs only on
    /// alternate frames.
    /// </summary>
    private bool archiveTurn = true;

    /// <summary>
    /// A null snapshot means no scan is running. cursor is the next index to observe, and
    /// scanSerial is stamped onto each record the current scan sees.
    /// </summary>
    private List<KeyValuePair<ZDO, ZNetView>> snapshot;
    private int cursor, scanSerial;
    private float nextScan, nextSave;
    private bool dirty, loaded;
    /// <summary>
    /// Async file write in flight; CompleteSave collects its result or failure.
    /// </summary>
    private Task pendingSave;
    /// <summary>
    /// Multi-frame enumerator that builds the save file before the async write starts.
    /// </summary>
    private IEnumerator<byte> savePreparation;
    /// <summary>
    /// Path the in-flight write targets, so a failure marks dirty only if it still belongs to the
    /// current save file.
    /// </summary>
    private string pendingSavePath;
    private string world, character, savePath;
    private Minimap map;
    private ZDOMan manager;
    /// <summary>
    /// Dungeon entrance the player just used; Tick marks the nearest dungeon visited once the
    /// player is inside.
    /// </summary>
    private Teleport pendingEntrance;
    private float nextPortalCheck, pendingDeadline;
    /// <summary>
    /// Incremental jobs: saved-marker resolution and pin preparation, each advanced by
    /// FrameWork.Advance under the scan budget.
    /// </summary>
    private IEnumerator<byte> savedPreparation, pinPreparation;
    /// <summary>
    /// True once PrepareSavedMarkers has finished for the current load; part of Ready and of which
    /// records pin preparation uses.
    /// </summary>
    private bool definitionsResolved;

    internal readonly DiscoveryTools Discoveries;

    internal Tracking(Plugin plugin)
    {
        host = plugin;
        Discoveries = new DiscoveryTools(this, plugin);
        creatureSearchAvailable = CanSearchCreature;
    }
    internal IEnumerable<MarkerRecord> Records => records.Values;
    /// <summary>
    /// Membership check delegated to MarkerLifetime.Current over records; used everywhere instead
    /// of a plain key lookup so replaced instances are not treated as current.
    /// </summary>
    internal bool Contains(MarkerRecord record) => MarkerLifetime.Current(records, record);
    /// <summary>
    /// True for a retired portal id, or for a current-keyed static record owned locally (not
    /// dynamic, not shared) whose catalog entry can still be tracked.
    /// </summary>
    internal bool ContainsDiscovery(string id) => portalRetirements.Contains(id) || id != null &&
        records.TryGetValue(id, out MarkerRecord record) && !record.dynamic && !record.shared &&
        CatalogContent.CanTrack(record.entry);
    internal bool ContainsOutboundDiscovery(MarkerRecord record) => portalRetirements.Current(record) || Contains(record);

    /// <summary>
    /// Ids whose type starts with "navigation:" are synthetic targets and never resolve. An exact
    /// id/type match wins; otherwise a position falls back to the shared discovery index, which
    /// yields null before the first scan or receipt builds that index.
    /// </summary>
    internal MarkerRecord FindNavigationObject(string id, string type, Vector3? position = null)
    {
        if (string.IsNullOrEmpty(type) || type.StartsWith("navigation:", StringComparison.Ordinal))
            return null;
        MarkerRecord exact = NavigationTargets.FindObject(records, id, type);
        if (exact != null || !position.HasValue) return exact;
        return discoveryIndex?.Find(type, position.Value);
    }

    /// <summary>Marks a discovery change for saving and a full pin refresh.</summary>
    internal void DiscoveryChanged(MarkerRecord record)
    {
        // Clearing the cached label makes Name rebuild it with the new favourite or progress text.
        record.nameCache = null;
        dirty = true;
        SettingsChanged();
    }

    /// <summary>
    /// Requires a loaded save, resolved saved definitions and a ready catalog; CharredChestOpened
    /// refuses to act until all three hold.
    /// </summary>
    internal bool Ready => loaded && definitionsResolved && host.Catalog.Ready;

    /// <summary>
    /// Decides whether a creature record may appear in a search. A local creature must be live and
    /// alive, and its position is refreshed from the character as a side effect. A shared one needs
    /// creature sharing enabled and an unexpired lease. Both then pass through Visible.
    /// </summary>
    internal bool CanSearchCreature(MarkerRecord record)
    {
        if (!host.Enabled.Value || !Contains(record) || !record.dynamic ||
            record.entry?.creature != true)
            return false;
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead() || player.IsTeleporting() || player.InInterior())
            return false;
        if (record.shared)
        {
            if (!host.ShareCreatures.Value || record.expiresAt <= Time.realtimeSinceStartup) return false;
        }
        else if (!record.live || record.character == null || record.character.IsDead())
        {
            return false;
        }
        else record.position = record.character.transform.position;
        return Visible(record);
    }

    /// <summary>
    /// Only dynamicRecords is searched, so static discoveries never appear as creature results.
    /// </summary>
    internal void UpdateCreatureSearch(CreatureSearch search, ISet<string> types, Vector3 origin) =>
        search.Update(dynamicRecords, types, origin, creatureSearchAvailable);

    /// <summary>
    /// Forces every pin to be re-evaluated and drops cached stack and name groups, because labels,
    /// filters or visibility rules may have changed.
    /// </summary>
    internal void SettingsChanged()
    {
        fullPinRefresh = true;
        grouping.Invalidate();
        creatureNameGroups.Invalidate();
    }

    private int nameDiagnosticSamples;
    private float nextNameDiagnostic;

    internal void ResetNameDiagnostics()
    {
        // The first minimap name sample is delayed two seconds so the map can settle after a
        // reset.
        nameDiagnosticSamples = 0; nextNameDiagnostic = Time.realtimeSinceStartup + 2f;
    }

    /// <summary>
    /// Per-frame driver; each early return below leaves later stages for a following tick.
    /// </summary>
    internal void Tick()
    {
        // Collects a finished async write first, so a later Save in this tick can start the next
        // one.
        CompleteSave(false);
        AdvanceSavePreparation(false);
        Player player = Player.m_localPlayer;
        // Leaving the game resets state only if a save was loaded, so repeated menu ticks do
        // nothing.
        if (player == null || ZNet.instance == null || ZNetScene.instance == null)
        {
            if (loaded) Reset();
            return;
        }
        // World UID plus player id select the save file. A change resets and reloads from
        // ConfigPath/MapTracker/worlds/<world>_<character>.json.
        string world = ZNet.instance.GetWorldUID().ToString(), character = player.GetPlayerID().ToString();
        if (!loaded || world != this.world || character != this.character)
        {
            Reset(); this.world = world; this.character = character;
            savePath = Path.Combine(Paths.ConfigPath, "MapTracker", "worlds", world + "_" + character + ".json");
            Load(); loaded = true;
        }
        // Destroy notifications are rebound whenever the ZDO manager instance changes, so
        // Destroyed never stays attached to a stale manager.
        if (!ReferenceEquals(manager, ZDOMan.instance))
        {
            if (manager != null) manager.m_onZDODestroyed -= Destroyed;
            manager = ZDOMan.instance;
            if (manager != null) manager.m_onZDODestroyed += Destroyed;
        }
        // A new minimap cannot own pins made on the old one, so all pins are dropped and rebuilt.
        if (!ReferenceEquals(map, Minimap.instance)) { RemovePins(); map = Minimap.instance; fullPinRefresh = true; }
        // When disabled, any running scan is abandoned but pin preparation still runs; Visible
        // then returns false, so a pending full refresh removes existing pins.
        if (!host.Enabled.Value) { snapshot = null; AdvancePinPreparation(); return; }
        // Saved markers and shared discoveries can exist before the first scan.
        // Complete archive parsing before UI text, menus or external callbacks can read them.
        if (!definitionsResolved && host.Catalog.Ready && !(archiveTurn = !archiveTurn))
        {
            savedPreparation ??= PrepareSavedMarkers().GetEnumerator();
            // Runs saved-marker resolution within the scan budget and stores its result as
            // definitionsResolved; the tick then ends so scanning waits for resolution.
            definitionsResolved = FrameWork.Advance(ref savedPreparation, host.ScanBudget.Value, 512, null);
            return;
        }
        // With no prefab or location definitions nothing could match, so scanning is skipped.
        if (host.Catalog.Prefabs.Count == 0 && host.Catalog.Locations.Count == 0) return;
        string selectedLanguage = Localization.instance?.GetSelectedLanguage();
        // Labels come from the localized catalog, so a language switch invalidates every name.
        if (language != selectedLanguage) { language = selectedLanguage; SettingsChanged(); }
        AdvancePinPreparation();
        // A new scan copies the scene table into a reused list so later frames can walk it while
        // the game keeps changing the original dictionary.
        if (snapshot == null && Time.realtimeSinceStartup >= nextScan)
        {
            scanSerial++;
            var instances = Instances.GetValue(ZNetScene.instance) as Dictionary<ZDO, ZNetView>;
            snapshotBuffer.Clear();
            if (instances != null) foreach (KeyValuePair<ZDO, ZNetView> item in instances) snapshotBuffer.Add(item);
            snapshot = snapshotBuffer;
            // Creates an empty discovery index on first scan; it is filled as Observe adds
            // records.
            discoveryIndex ??= new SharedDiscoveryIndex(Array.Empty<MarkerRecord>()) { CandidateIsCurrent = Contains };
            cursor = 0;
        }
        if (snapshot != null)
        {
            long scanStarted = System.Diagnostics.Stopwatch.GetTimestamp();
            int count = snapshot.Count;
            // The budget check is skipped at cursor 0, so every scan observes at least its first
            // object.
            while (cursor < count)
            {
                if (cursor > 0 && !ScanTimeBudget.WithinBudget(scanStarted, host.ScanBudget.Value)) break;
                KeyValuePair<ZDO, ZNetView> pair = snapshot[cursor];
                // Pairs whose view no longer points to the same ZDO are skipped. Observe returning
                // false breaks without advancing the cursor, so that object is retried next frame.
                // A thrown exception is reported and the scan moves past the object.
                if (pair.Value != null && pair.Value.GetZDO() == pair.Key) try
                {
                    if (!Observe(pair.Key, pair.Value)) break;
                }
                catch (Exception exception) { host.Report("Could not inspect loaded object " + pair.Key.GetPrefab(), exception); }
                cursor++;
            }
            // Expire disappeared objects only after a full loaded-ZDO pass. Otherwise a
            // temporary cursor jump behind the local player can hide still-existing objects.
            if (cursor >= snapshot.Count)
            {
                // A local record not stamped by this scan was not found in the scene, so its pin
                // is queued if it was showing and it stops being live and sight-visible.
                foreach (MarkerRecord record in liveRecords)
                    if (!record.shared && record.observationScan != scanSerial)
                    {
                        if (record.live || record.sightVisible) pinChanges.Add(record);
                        record.live = record.sightVisible = false;
                        SharedDiscoveries.HandOffCreature(record, Time.realtimeSinceStartup);
                    }
                expiredRecords.Clear();
                // Local dynamic records that are not live and whose remote lease has ended are
                // collected first, then forgotten, because ForgetRecord changes dynamicRecords.
                foreach (MarkerRecord record in dynamicRecords)
                    if (!record.shared && !record.live && record.remoteSeenUntil <= Time.realtimeSinceStartup)
                        expiredRecords.Add(record);
                foreach (MarkerRecord record in expiredRecords) ForgetRecord(record);
                // Prunes subsets after the pass so they only hold live, current records.
                liveRecords.RemoveWhere(record => !record.live || !Contains(record));
                dynamicRecords.RemoveWhere(record => !Contains(record));
                // Sight detection rescans after 0.15 seconds, ordinary detection after 0.5
                // seconds.
                snapshot = null; nextScan = Time.realtimeSinceStartup + (host.SightDetection ? 0.15f : 0.5f);
                RefreshPins(false);
            }
        }
        // Shared creatures expire by their own expiresAt lease whether or not a scan finished this
        // tick.
        expiredRecords.Clear();
        foreach (MarkerRecord record in dynamicRecords)
            if (record.shared && Time.realtimeSinceStartup > record.expiresAt) expiredRecords.Add(record);
        foreach (MarkerRecord record in expiredRecords) ForgetRecord(record);
        // Shared non-creature discoveries have no ZDO unless this client also loads
        // them, so age their foreign-player observation from wall-clock time.
        expiredRemote.Clear();
        // A remote static record leaves this set when it is no longer current or its lease has
        // ended; its pin is removed only if Visible now rejects it.
        foreach (MarkerRecord record in remoteStaticRecords)
        {
            if (!Contains(record) || record.remoteSeenUntil <= Time.realtimeSinceStartup)
            {
                record.remoteSeenUntil = 0f; record.remoteObservers?.Clear();
                if (record.pin != null && !Visible(record)) RemovePin(record);
                expiredRemote.Add(record);
            }
        }
        foreach (MarkerRecord record in expiredRemote) remoteStaticRecords.Remove(record);
        // Loaded creatures are alive game objects. Animate their existing pins,
        // with at most ten map refreshes per second.
        bool movingPin = false;
        // Moves the pins of loaded creatures to their characters each tick; dropped items have no
        // character and keep their position.
        foreach (MarkerRecord record in dynamicRecords)
            if (record.dynamic && record.pin != null && record.character != null)
            {
                Vector3 current = record.character.transform.position;
                record.position = current;
                if (record.pin.m_pos != current) { record.pin.m_pos = current; movingPin = true; }
            }
        // Pin positions change every frame, but the native refresh is requested at most once per
        // 0.1 seconds.
        if (movingPin && Time.realtimeSinceStartup >= nextMovingPinRefresh)
        {
            nextMovingPinRefresh = Time.realtimeSinceStartup + 0.1f;
            RequestPinRefresh();
        }
        ReconcilePortals(player);
        Discoveries.Tick();
        // The entrance counts as used once the player is inside and not teleporting; after the
        // 20-second deadline set by Enter it is dropped.
        if (pendingEntrance != null)
        {
            if (!player.IsTeleporting() && player.InInterior()) { MarkVisited(pendingEntrance); pendingEntrance = null; }
            else if (Time.realtimeSinceStartup > pendingDeadline) pendingEntrance = null;
        }
        // Saves are throttled by nextSave, which Save sets 10 seconds ahead and failures push 30
        // seconds ahead.
        if (dirty && Time.realtimeSinceStartup >= nextSave) Save();
        if (receivedPinChanges) { receivedPinChanges = false; RefreshPins(false); }
    }

    /// <summary>
    /// Creates or updates the record for one loaded object. Returning true means the scan can move
    /// on, including for ignored objects. False means the sight check could not decide yet and the
    /// same object should be retried. confirmedObservation skips the distance and sight checks.
    /// </summary>
    private bool Observe(ZDO zdo, ZNetView view, bool confirmedObservation = false)
    {
        // Location proxies are matched by their stored location hash, other objects by prefab
        // hash; anything missing from the catalog is ignored.
        bool isLocation = zdo.GetPrefab() == "LocationProxy".GetStableHashCode();
        CatalogEntry entry; if (isLocation) { if (!host.Catalog.Locations.TryGetValue(zdo.GetInt(ZDOVars.s_location, 0), out entry)) return true; }
        else if (!host.Catalog.Prefabs.TryGetValue(zdo.GetPrefab(), out entry)) return true;
        if (!CatalogContent.CanTrack(entry)) return true;
        Vector3 objectPosition = view.transform.position;
        // Distance is measured horizontally, so height differences do not affect detection range.
        if (!confirmedObservation && host.DetectionDistance > 0f && Player.m_localPlayer != null &&
            Utils.DistanceXZ(objectPosition, Player.m_localPlayer.transform.position) > host.DetectionDistance) return true;
        // A dungeon proxy without child objects has nothing generated yet to take an entrance
        // from.
        if (isLocation && entry.dungeon && view.transform.childCount == 0) return true;
        Character character = view.GetComponent<Character>(); if (character != null) { if (character.IsPlayer() || character.IsDead()) return true; }
        // Non-location objects above 3000 units are ignored; dungeon entrances are filtered by the
        // same height below.
        if (!isLocation && objectPosition.y > 3000f) return true;
        // Creatures and dropped items form the dynamic class: they follow live positions and their
        // changes do not mark the save dirty.
        bool isSharedObject = entry.creature || view.GetComponent<ItemDrop>() != null;
        // Objects are wanted for sharing even when their category is unselected: static non-item
        // objects when marker sharing is on, creatures when creature sharing is on.
        bool wanted = host.Enabled.Value &&
            (!isSharedObject && host.ShareMarkers.Value || entry.creature && host.ShareCreatures.Value);
        string id = zdo.m_uid.ToString();
        // A retired portal id is never tracked again by observation.
        if (entry.category == "Portals" && portalRetirements.Contains(id)) return true;
        // Most scene objects are irrelevant. Only retain them after an explicit match.
        if (!entry.dungeon && !entry.Selected.Value && !wanted && !records.ContainsKey(id)) return true;
        Vector3 pinPosition = objectPosition;
        // The pin moves to the first active, enabled Teleport below 3000 units. If the location
        // has teleports but none qualifies, the proxy is skipped this pass.
        if (entry.dungeon)
        {
            dungeonTeleports.Clear();
            view.GetComponentsInChildren(true, dungeonTeleports);
            Teleport entrance = null;
            foreach (Teleport candidate in dungeonTeleports)
                if (candidate.gameObject.activeInHierarchy && candidate.enabled && candidate.transform.position.y < 3000f) { entrance = candidate; break; }
            bool entranceDataValid = dungeonTeleports.Count > 0;
            dungeonTeleports.Clear();
            if (isLocation && entranceDataValid && entrance == null) return true;
            if (entrance != null) pinPosition = entrance.transform.position;
        }
        bool confirmedSightLine = confirmedObservation;
        // Under sight detection an object that is not yet seen is not created, but an existing
        // record is still updated with sightVisible false.
        if (host.SightDetection && !confirmedObservation)
        {
            if (!sight.Check(view, pinPosition, Player.m_localPlayer, out confirmedSightLine)) return false;
            if (!confirmedSightLine && !records.ContainsKey(id)) return true;
        }
        if (entry.category == "Portals") RestoreLocallyHiddenPortal(id);
        // A new id first tries to take over a matching dungeon record, then a matching static
        // discovery by type and position; only when both fail is a fresh record created and marked
        // settled.
        bool created = !records.TryGetValue(id, out MarkerRecord record);
        bool settled = false;
        if (created)
        {
            // Location instances can be current dungeons, completed world locations
            // or old saved pins. Rebind before discovery sharing forgets the previous identity.
            if (entry.dungeon)
                record = DungeonDiscoveries.RebindTracked(records, id, entry, pinPosition, RemovePin,
                    previousId => host.sharing?.ForgetDiscovery(previousId));
            if (record == null && !isSharedObject && entry.category != "Portals")
                record = discoveryIndex != null ? discoveryIndex.Find(entry.key, pinPosition) :
                    SharedDiscoveries.Find(records, id, entry.key, pinPosition);
            if (record != null)
            {
                // A matched record still stored under another id is renamed to this ZDO id, its
                // old id is forgotten by sharing, and a dungeon remembers the old id as an alias.
                if (records.ContainsKey(record.id))
                { string previous = record.id; records.Remove(previous); host.sharing?.ForgetDiscovery(previous);
                    record.id = id; record.type = entry.key; record.entry = entry;
                    if (entry.dungeon) DungeonDiscoveries.RememberAlias(record, previous); }
                dirty = true;
            }
            else { record = new MarkerRecord { id = id, type = entry.key, entry = entry, position = pinPosition, dynamic = isSharedObject }; settled = true; }
            records.Add(id, record);
            if (!isSharedObject) dirty = true;
            discoveryIndex?.Add(record);
        }
        // Dynamic objects always count as changed so their pins follow movement.
        bool changed = created || !record.live || record.entry != entry || record.sightVisible != confirmedSightLine || isSharedObject;
        record.entry = entry; record.character = character; record.dynamic = isSharedObject;
        record.live = true; liveRecords.Add(record);
        if (isSharedObject) dynamicRecords.Add(record); else dynamicRecords.Remove(record);
        record.observationScan = scanSerial; record.sightVisible = confirmedSightLine;
        // A peer's record becomes locally owned once this client sees it, or as soon as it is
        // observed when sight detection is off.
        if (record.shared && (!host.SightDetection || confirmedSightLine)) { record.shared = false; record.sourcePeer = 0L; if (!isSharedObject) dirty = true; }
        // Portal tag text is part of the label, so a tag change rewrites the pin and the save.
        TeleportWorld teleportWorld = view.GetComponent<TeleportWorld>(); if (teleportWorld != null) { string text = teleportWorld.GetText(); if (record.portalTag != text) { record.portalTag = text; dirty = changed = true; } }
        if (record.position != pinPosition) { record.position = pinPosition; changed = true; if (!isSharedObject) dirty = true; }
        if (isLocation && entry.dungeon)
        {
            // The proxy origin is stored only within 100 units of the pin: an entrance 40 units
            // away keeps it, one 150 units away clears it. ValidSharedRecord enforces the same
            // bound.
            Vector3 proxyOrigin = objectPosition;
            Vector3? origin = Vector3.Distance(proxyOrigin, pinPosition) <= 100f ? proxyOrigin : (Vector3?)null;
            if (record.dungeonOrigin != origin) { record.dungeonOrigin = origin; dirty = changed = true; }
            discoveryIndex?.Add(record);
            // Merges duplicates against the index. A merge clears settled so Detected is not
            // raised for a record that already existed under another id.
            if (discoveryIndex != null && DungeonDiscoveries.Reconcile(records, record, discoveryIndex, ForgetRecord,
                candidate => CanMergeDungeon(candidate, proxyOrigin)))
            { dirty = changed = true; settled = false; }
            // Only reconcile native descendants with the actual generated Location's maximum bounds so
            // two distinct caves with identical data keep independent discovery state.
            Location nativeLocation = view.GetComponentInChildren<Location>(true);
            if (discoveryIndex != null && nativeLocation != null && DungeonDiscoveries.ReconcileOwnedLocation(records,
                record, discoveryIndex, nativeLocation.GetMaxRadius(), candidate => CanMergeDungeon(candidate, proxyOrigin) &&
                    !Character.InInterior(candidate.position) && Mathf.Abs(candidate.position.y - proxyOrigin.y) <= nativeLocation.GetMaxRadius() &&
                    Location.GetLocation(candidate.position, true) == nativeLocation, ForgetRecord))
            { dirty = changed = true; settled = false; }
        }
        if (!isSharedObject) discoveryIndex?.Add(record);
        discoveryRoster.Update(record);
        // Collected state comes from Pickable, else from MineRock or MineRock5 through
        // AllDestroyed; other objects are never collected.
        bool collected = false; Pickable pickable = view.GetComponent<Pickable>();
        if (pickable != null) { collected = pickable.GetPicked(); record.pickedTime = zdo.GetLong(ZDOVars.s_pickedTime, 0L); }
        else
        {
            MineRock rock = view.GetComponent<MineRock>();
            if (rock != null && RockEmpty != null) collected = (bool)RockEmpty.Invoke(rock, null);
            else { MineRock5 rock5 = view.GetComponent<MineRock5>(); if (rock5 != null && Rock5Empty != null) collected = (bool)Rock5Empty.Invoke(rock5, null); }
        }
        if (record.collected != collected) { record.collected = collected; changed = true; if (!isSharedObject) dirty = true; }
        if (changed) { record.nameCache = null; pinChanges.Add(record); }
        // Only records created fresh in this call are reported to Discoveries.
        if (settled) Discoveries.Detected(record);
        return true;
    }

    /// <summary>
    /// Decides whether a candidate may merge with a dungeon at origin. An id that is not two
    /// colon-separated numbers, or whose ZDO is not loaded or is not a location proxy, allows the
    /// merge. A loaded proxy must pass DungeonDiscoveries.Close, for example id "12:34" is looked
    /// up as sector 12, id 34.
    /// </summary>
    private bool CanMergeDungeon(MarkerRecord candidate, Vector3 origin)
    {
        string[] pair = candidate.id.Split(':');
        if (pair.Length != 2 || !long.TryParse(pair[0], out long sector) ||
            !uint.TryParse(pair[1], out uint uniqueId))
            return true;
        var zdo = manager?.GetZDO(new ZDOID(sector, uniqueId));
        return zdo == null || zdo.GetPrefab() != "LocationProxy".GetStableHashCode() ||
            DungeonDiscoveries.Close(zdo.GetPosition(), origin);
    }

    /// <summary>
    /// Handles the manager's destroy event. A destroyed portal without a record still gets a
    /// retirement built from the ZDO, while other untracked objects are ignored. Tracked
    /// non-portals go through MarkerLifetime.Destroyed, and receivedPinChanges makes the tick's end
    /// apply the pin change.
    /// </summary>
    private void Destroyed(ZDO zdo)
    {
        try
        {
            if (!records.TryGetValue(zdo.m_uid.ToString(), out MarkerRecord record))
            {
                if (!loaded || !host.Catalog.Prefabs.TryGetValue(zdo.GetPrefab(), out CatalogEntry entry) ||
                    entry.category != "Portals") return;
                record = new MarkerRecord
                {
                    id = zdo.m_uid.ToString(), type = entry.key,
                    position = zdo.GetPosition(), entry = entry
                };
            }
            record.nameCache = null; record.entry ??= host.Catalog.GetSavedDefinition(record.type);
            if (record.entry?.category == "Portals") RetirePortal(record);
            else dirty |= MarkerLifetime.Destroyed(records, record.id, ForgetRecord);
            if (Contains(record)) pinChanges.Add(record);
            receivedPinChanges = true;
        }
        catch (Exception exception) { host.Report("Destroyed-object tracking failed", exception); }
    }

    /// <summary>
    /// Runs at most once a second and clears reconciliation state while teleporting, indoors or
    /// disconnected. A portal is only judged absent if it is within 32 horizontal units and its
    /// area is active and ready. The id is then parsed to check whether its ZDO is still portal
    /// data, and PortalReconciliation.Check decides when to retire it.
    /// </summary>
    private void ReconcilePortals(Player player)
    {
        float now = Time.realtimeSinceStartup;
        if (now < nextPortalCheck) return;
        nextPortalCheck = now + 1f;
        if (player.IsTeleporting() || player.InInterior() || manager == null ||
            ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected) { portalReconciliation.Clear(); return; }
        portalCandidates.Clear();
        foreach (MarkerRecord record in portalRecords)
            if (Contains(record) && PortalReconciliation.Eligible(record)) portalCandidates.Add(record);
        if (portalCandidates.Count == 0) return;
        bool changed = false;
        foreach (MarkerRecord record in portalCandidates)
        {
            bool absent = Utils.DistanceXZ(record.position, player.transform.position) <= 32f &&
                ZNetScene.InActiveArea(record.position, ZNet.instance.GetReferencePosition()) &&
                ZNetScene.instance.IsAreaReady(record.position);
            bool stillPortal = false;
            if (absent)
            {
                string[] pair = record.id.Split(':');
                if (pair.Length != 2 || !long.TryParse(pair[0], out long sector) ||
                    !uint.TryParse(pair[1], out uint uniqueId)) absent = false;
                else
                {
                    ZDO current = manager.GetZDO(new ZDOID(sector, uniqueId));
                    stillPortal = current != null && current.IsValid() && IsPortalData(current);
                }
            }
            if (portalReconciliation.Check(record.id, absent, stillPortal, now)) { RetirePortal(record); changed = true; }
        }
        if (changed) RefreshPins();
    }

    /// <summary>
    /// Portal data is recognised either by catalog category or by the game's own portal prefab
    /// hashes.
    /// </summary>
    private bool IsPortalData(ZDO zdo) =>
        host.Catalog.Prefabs.TryGetValue(zdo.GetPrefab(), out CatalogEntry entry) && entry.category == "Portals" ||
        Game.instance.PortalPrefabHash.Contains(zdo.GetPrefab());

    /// <summary>
    /// Decides whether a record gets a pin, checking in order: enabled, local navigation target,
    /// selected category, sight rules, detection distance, then per-kind filters.
    /// </summary>
    private bool Visible(MarkerRecord record)
    {
        CatalogEntry entry = record.entry;
        if (!host.Enabled.Value || entry == null) return false;
        // A local static navigation target stays visible even when its category is unselected.
        if (!record.dynamic && !record.shared && Discoveries.IsTarget(record)) return true;
        if (!entry.Selected.Value) return false;
        // Shared sight data follows its explicit transmitter-range lease.
        bool sharedStillInRange = record.remoteSeenUntil > Time.realtimeSinceStartup;
        // Dynamic records never use the keep-visible option, so a creature disappears once it
        // leaves sight.
        if (host.SightDetection && !DiscoveryVisibility.ShowSight(
                record.dynamic ? false : entry.KeepVisible?.Value ?? true,
                record.sightVisible && record.live, record.shared, sharedStillInRange)) return false;
        if (!record.dynamic && !DiscoveryVisibility.Show(entry.KeepVisible?.Value ?? true,
                record.live, record.shared, host.DetectionDistance,
                Player.m_localPlayer != null ? Utils.DistanceXZ(record.position, Player.m_localPlayer.transform.position) : float.MaxValue,
                sharedStillInRange)) return false;
        if (entry.creature)
        {
            // Foreign hostile creatures use a dedicated type filter because every
            // player can naturally have a different hostility result.
            if (record.shared) return record.creatureRelation switch { 1 => host.Hostile.Value,
                2 => host.Friendly.Value, 3 => host.Animals.Value, 4 => host.Tamed.Value, _ => false };
            Character ch = record.character; if (ch == null || ch.IsDead()) return false;
            if (!sharedStillInRange && host.DetectionDistance > 0f &&
                Utils.DistanceXZ(ch.transform.position, Player.m_localPlayer.transform.position) > host.DetectionDistance) return false;
            // Relation is taken in the order tamed, animal AI, not hostile, hostile, matching
            // OwnCreatures' codes.
            return ch.IsTamed() ? host.Tamed.Value : (ch.GetBaseAI() is AnimalAI) ? host.Animals.Value : !BaseAI.IsEnemy(ch, Player.m_localPlayer) ? host.Friendly.Value : host.Hostile.Value;
        }
        // Completed dungeons and collected objects appear only when their matching show option is
        // on.
        if (entry.dungeon) return !record.completed || host.ShowCompleted.Value;
        if (!record.collected) return true;
        return entry.category == "Ore" ? host.ShowMined.Value : host.ShowPickedPlants.Value;
    }

    /// <summary>
    /// Builds and caches the pin label: a portal appends ": tag", a favourite gets a "[Fav] "
    /// prefix, and a collected object appends a localized collected suffix. For example, a
    /// favourite portal X tagged home becomes "[Fav] X: home".
    /// </summary>
    internal string Name(MarkerRecord record)
    {
        if (record.nameCache != null) return record.nameCache;
        string label = record.entry.Label;
        if (record.entry.category == "Portals" && !string.IsNullOrWhiteSpace(record.portalTag)) label += ": " + record.portalTag;
        if (record.favorite) label = "[Fav] " + label;
        return record.nameCache = record.collected
            ? label + " — " + Plugin.Text("Собрано", "Collected") : label;
    }

    /// <summary>
    /// A stack shows its size, for example a record grouped with three gets " ×3"; a creature name
    /// group uses its precomputed caption instead.
    /// </summary>
    private string DisplayName(MarkerRecord record)
    {
        if (record.nameGroupMembers == null)
            return Name(record) + (record.group == null ? "" : " ×" + record.group.Count);
        return record.nameGroupCaption;
    }
    internal IReadOnlyList<MarkerRecord> OwnDiscoveries() => discoveryRoster;
    /// <summary>
    /// A discovery counts as observed for sharing only while live and, under sight detection,
    /// actually seen.
    /// </summary>
    internal void PrepareSharedDiscovery(MarkerRecord record) => record.observed = record.live &&
        (!host.SightDetection || record.sightVisible);
    /// <summary>
    /// Gathers local creatures fit to send: live, alive, seen when sight applies, and within
    /// detection range. Each one's position, level and relation code (1 hostile, 2 friendly, 3
    /// animal, 4 tamed) is refreshed before it is added.
    /// </summary>
    internal List<MarkerRecord> OwnCreatures()
    {
        var result = new List<MarkerRecord>();
        foreach (MarkerRecord record in dynamicRecords)
        {
            Character ch = record.character;
            if (!record.dynamic || record.shared || !record.live || !record.entry.creature ||
                ch == null || ch.IsDead() || (host.SightDetection && !record.sightVisible) ||
                (host.DetectionDistance > 0f && Utils.DistanceXZ(ch.transform.position,
                Player.m_localPlayer.transform.position) > host.DetectionDistance)) continue;
            record.position = ch.transform.position; record.creatureLevel = ch.GetLevel();
            record.creatureRelation = ch.IsTamed() ? 4 : ch.GetBaseAI() is AnimalAI ? 3 :
                BaseAI.IsEnemy(ch, Player.m_localPlayer) ? 1 : 2;
            result.Add(record);
        }
        return result;
    }

    /// <summary>
    /// Ignored until a save is loaded. The lease is clamped, then each valid creature either
    /// refreshes an existing dynamic record of the same type or is added as a new shared record
    /// with expiresAt taken from its lease.
    /// </summary>
    internal void ReceiveCreatures(long sender, List<MarkerRecord> incoming, int leaseSeconds = 30)
    {
        if (!loaded) return;
        leaseSeconds = CreatureSharingLease.Clamp(leaseSeconds);
        foreach (MarkerRecord record in incoming)
        {
            if (record == null) continue;
            // Relation must be 1 to 4 and level 1 to 100, matching what OwnCreatures produces.
            if (!ValidSharedRecord(record) || record.creatureRelation < 1 || record.creatureRelation > 4 ||
                record.creatureLevel < 1 || record.creatureLevel > 100) continue;
            CatalogEntry entry = host.Catalog.GetSavedDefinition(record.type); if (entry == null || !entry.creature) continue;
            if (records.TryGetValue(record.id, out MarkerRecord existing))
            {
                // A static record or a different type under the same id is never overwritten by a
                // creature update.
                if (!existing.dynamic || existing.type != record.type) continue;
                SharedDiscoveries.RefreshCreatureObservation(existing, record, sender,
                    Time.realtimeSinceStartup, leaseSeconds);
                if (existing.shared)
                {
                    // A heartbeat has no marker-visible delta. Avoid repainting every icon each tick.
                    bool changed = !SharingDelta.Equivalent(existing, record, true);
                    // Position and level are copied even when unchanged, but a pin repaint is
                    // queued only for a visible difference.
                    existing.position = record.position; existing.creatureLevel = record.creatureLevel;
                    existing.creatureRelation = record.creatureRelation; existing.sourcePeer = sender;
                    existing.expiresAt = existing.remoteSeenUntil;
                    if (changed) { pinChanges.Add(existing); receivedPinChanges = true; }
                }
                continue;
            }
            // Incoming objects become the stored records themselves, marked shared and dynamic
            // with their sender.
            record.entry = entry; record.shared = true; record.sourcePeer = sender; record.dynamic = true;
            records[record.id] = record;
            SharedDiscoveries.RefreshCreatureObservation(record, record, sender, Time.realtimeSinceStartup, leaseSeconds);
            record.expiresAt = record.remoteSeenUntil; dynamicRecords.Add(record);
            pinChanges.Add(record); receivedPinChanges = true;
        }
    }

    /// <summary>
    /// Bounds for peer data: at most MaxAliases aliases, each 1 to 64 characters and requiring an
    /// origin. An origin must be finite and within 100 units of the position. id and type must be 1
    /// to 256 characters. The position must be finite, with x and z within ±20000 and y within
    /// ±3000, and the revision between 0 and long.MaxValue exclusive.
    /// </summary>
    private static bool ValidSharedRecord(MarkerRecord record)
    {
        if (record.dungeonAliases != null && (record.dungeonAliases.Length > DungeonDiscoveries.MaxAliases ||
            !record.dungeonOrigin.HasValue || record.dungeonAliases.Any(id => string.IsNullOrEmpty(id) || id.Length > 64))) return false;
        if (record.dungeonOrigin.HasValue && (!PlayerNavigation.Finite(record.dungeonOrigin.Value) ||
            Vector3.Distance(record.dungeonOrigin.Value, record.position) > 100f)) return false;
        return !string.IsNullOrEmpty(record.id) && record.id.Length <= 256 &&
            !string.IsNullOrEmpty(record.type) && record.type.Length <= 256 &&
            !float.IsNaN(record.position.x) && !float.IsNaN(record.position.y) && !float.IsNaN(record.position.z) &&
            !float.IsInfinity(record.position.x) && !float.IsInfinity(record.position.y) &&
            !float.IsInfinity(record.position.z) && Mathf.Abs(record.position.x) <= 20000f &&
            Mathf.Abs(record.position.z) <= 20000f && Mathf.Abs(record.position.y) <= 3000f &&
            record.completionRevision >= 0 && record.completionRevision < long.MaxValue;
    }

    /// <summary>
    /// Merges peer static discoveries. Each valid record is resolved against local ones, tracked
    /// through SharedDiscoveries.ReceiveTracked, added to the remote lease set, and queued for a
    /// pin update only when a saved field or the observation state changed.
    /// </summary>
    internal void ReceiveDiscoveries(long sender, List<MarkerRecord> incoming)
    {
        if (!loaded) return;
        // Builds the index from all current records if no scan has created it yet.
        discoveryIndex ??= new SharedDiscoveryIndex(records.Values) { CandidateIsCurrent = Contains };
        SharedDiscoveryIndex candidateIndex = discoveryIndex;
        foreach (MarkerRecord record in incoming)
        {
            if (record == null || !ValidSharedRecord(record)) continue;
            CatalogEntry entry = host.Catalog.GetSavedDefinition(record.type);
            // Imported legacy dungeon types are resolved through the legacy name table.
            if (entry == null && record.imported && record.type.StartsWith("legacy:", StringComparison.Ordinal))
                entry = host.Catalog.GetLegacyDungeon(record.type.Substring("legacy:".Length));
            // Creatures and dropped items never enter as static discoveries; ReceiveCreatures
            // handles creatures.
            if (!CatalogContent.CanTrack(entry) || entry.creature || entry.category == "Dropped items") continue;
            // Dungeon origin and aliases are meaningless for other kinds, so they are cleared
            // before merging.
            if (!entry.dungeon) { record.dungeonOrigin = null; record.dungeonAliases = null; }
            record.entry = entry;
            // Invalid, collected, retired or locally hidden portals are consumed here and not
            // tracked.
            if (HandlePortalState(record)) continue;
            System.Predicate<MarkerRecord> dungeonMatch = entry.dungeon && record.dungeonOrigin.HasValue ?
                candidate => CanMergeDungeon(candidate, record.dungeonOrigin.Value) : null;
            MarkerRecord existing = SharedDiscoveries.Resolve(records, record, candidateIndex, dungeonMatch);
            if (existing != null && (existing.dynamic || existing.type != record.type &&
                existing.entry?.key != record.type)) continue; // Never downgrade a creature to a static marker.
            // Ignore full snapshots that would not change anything, especially when replayed for a late joiner.
            int recordsBefore = records.Count;
            bool newlyShared = existing == null; string wasPortalTag = existing?.portalTag;
            bool wasCollected = existing?.collected ?? false; long wasPicked = existing?.pickedTime ?? 0L;
            bool wasCompleted = existing?.completed ?? false, wasVisited = existing?.visited ?? false;
            long wasRevision = existing?.completionRevision ?? 0L, wasAuthor = existing?.completionAuthor ?? 0L;
            Vector3? wasOrigin = existing?.dungeonOrigin; Vector3? wasPosition = existing?.position;
            string[] wasAliases = existing?.dungeonAliases;
            // refreshed is true when the incoming observed flag differs from whether the local
            // lease is still running.
            bool refreshed = existing == null || existing.remoteSeenUntil > Time.realtimeSinceStartup != record.observed;
            MarkerRecord tracked = SharedDiscoveries.ReceiveTracked(records, record, sender,
                Time.realtimeSinceStartup, candidateIndex, ForgetRecord, dungeonMatch);
            bool changed = newlyShared || records.Count != recordsBefore ||
                wasOrigin != tracked.dungeonOrigin || !SharingDelta.SameAliases(wasAliases, tracked.dungeonAliases) ||
                wasPosition != tracked.position || tracked.portalTag != wasPortalTag ||
                tracked.collected != wasCollected || tracked.pickedTime != wasPicked ||
                tracked.completed != wasCompleted || tracked.visited != wasVisited ||
                tracked.completionRevision != wasRevision || tracked.completionAuthor != wasAuthor;
            candidateIndex.Add(tracked); // Dungeon merging may change position or aliases.
            remoteStaticRecords.Add(tracked); discoveryRoster.Update(tracked);
            dirty |= changed;
            if (changed || refreshed) { pinChanges.Add(tracked); receivedPinChanges = true; }
        }
    }

    /// <summary>
    /// With all true this only sets the full-refresh flag for incremental preparation. Otherwise it
    /// re-evaluates queued records now and asks the map to refresh if any pin changed.
    /// </summary>
    private void RefreshPins(bool all = true)
    {
        if (map == null) return;
        if (all) { fullPinRefresh = true; return; }
        bool refreshed = false;
        foreach (MarkerRecord record in pinChanges)
            // A record can be removed and recreated at the same unchanged position.
            // Reference identity prevents refreshing its new pin during on-demand scans.
            if (records.TryGetValue(record.id, out MarkerRecord current) && ReferenceEquals(current, record))
                refreshed |= RefreshPin(record);
        pinChanges.Clear();
        if (refreshed) RequestPinRefresh();
    }

    /// <summary>
    /// A full refresh restarts the enumerator. Before saved definitions are resolved only
    /// already-pinned records are walked, then pins advance within the scan budget.
    /// </summary>
    private void AdvancePinPreparation()
    {
        if (fullPinRefresh)
        {
            fullPinRefresh = false;
            pinPreparation?.Dispose();
            // During startup, route the native map through the small assigned-pin working set
            // first. Canonical records are spliced from their last observation afterwards.
            pinPreparation = PreparePins(definitionsResolved ? records.Values.ToArray() : pinnedRecords.ToArray()).GetEnumerator();
        }
        FrameWork.Advance(ref pinPreparation, host.ScanBudget.Value, 8192, null);
    }

    /// <summary>
    /// Yields once per record so FrameWork.Advance can spread the work across frames; a final
    /// layout refresh follows the last record.
    /// </summary>
    private IEnumerable<byte> PreparePins(IEnumerable<MarkerRecord> source)
    {
        foreach (MarkerRecord record in source)
        {
            if (Contains(record))
            {
                record.nameCache = null;
                if (RefreshPin(record)) RequestPinRefresh();
            }
            yield return 0;
        }
        RequestPinRefresh();
    }

    /// <summary>
    /// Syncs the portal reconciliation set and the discovery roster, then creates, moves, rechecks
    /// or removes the native pin. Returns true when the native pin changed.
    /// </summary>
    private bool RefreshPin(MarkerRecord record)
    {
        if (PortalReconciliation.Eligible(record)) portalRecords.Add(record);
        else portalRecords.Remove(record);
        discoveryRoster.Update(record); // Completion mutation and portal retirement alters ownership.
        if (map == null) return false;
        bool changed = false;
        if (!Visible(record))
        {
            changed = record.pin != null;
            RemovePin(record);
            return changed;
        }
        string display = Name(record);
        // Recreate only when the full visible text differs; positions mutate the same pin.
        if (record.pin != null && record.pin.m_name != display) { RemovePin(record); changed = true; }
        if (record.pin == null)
        {
            // Leave collected markers visible; they are shown checked.
            record.pin = map.AddPin(record.position, Minimap.PinType.Icon3, display, false, record.collected || record.completed);
            pinnedRecords.Add(record);
            changed = true;
            if (!record.entry.creature && record.entry.Icon != null) record.pin.m_icon = record.entry.Icon;
        }
        if (record.pin.m_pos != record.position) { record.pin.m_pos = record.position; changed = true; }
        bool itemChecked = record.collected || record.completed;
        if (record.pin.m_checked != itemChecked)
        {
            record.pin.m_checked = itemChecked;
            changed = true;
        }
        return changed;
    }

    internal void RequestPinRefresh()
    {
        if (Minimap.instance != null) PinUpdateRequired.SetValue(Minimap.instance, true);
    }

    /// <summary>
    /// Sight flags are cleared and a new scan starts at once, followed by a full pin refresh.
    /// </summary>
    internal void DetectionChanged()
    {
        // The next scan can distinguish visible-but-covered objects from occluded ones.
        foreach (MarkerRecord record in liveRecords) record.sightVisible = false;
        snapshot = null; nextScan = 0f; RefreshPins(true); RequestPinRefresh();
    }

    /// <summary>
    /// On a replaced minimap only other players' pins are masked. Otherwise each pinned record is
    /// placed on or off the map, tinted, sized and outlined. Grouping, name groups, labels and
    /// native name visibility are then applied in that order.
    /// </summary>
    internal void StylePins()
    {
        if (map == null || map != Minimap.instance) { ApplySharedPinVisibility(Minimap.instance); return; }
        // Native map callbacks rebuild pins from placement rules. Reapply those rules
        // immediately before any custom size or tint so filtered pins cannot flash visible.
        bool modeEnabled = map.m_mode == Minimap.MapMode.Large ? host.LargeMap.Value : host.SmallMap.Value;
        RectTransform mapRect = map.m_mode == Minimap.MapMode.Large ? map.m_mapImageLarge.rectTransform : map.m_mapImageSmall.rectTransform;
        var mapCanvas = mapRect.GetComponentInParent<Canvas>()?.rootCanvas;
        Camera mapCamera = mapCanvas != null && mapCanvas.renderMode != RenderMode.ScreenSpaceOverlay ?
            mapCanvas.worldCamera : null;
        foreach (MarkerRecord record in pinnedRecords)
        {
            Minimap.PinData pin = record.pin;
            if (pin?.m_uiElement == null) continue;
            // A pin is on the map when its map mode and the plugin are enabled, the map image is
            // active, its category is visible (or it is a navigation target) and its element lies
            // inside the map rect.
            bool onMap = modeEnabled && host.Enabled.Value && mapRect.gameObject.activeInHierarchy &&
                (Discoveries.IsNavigationTarget(record) ||
                 host.MapCategories.Visible(record.entry.category, map.m_mode == Minimap.MapMode.Large)) &&
                MarkerPresentation.OnMap(mapRect, mapCamera, pin.m_uiElement);
            record.onMap = onMap;
            // A grouped-away pin stays logically on the map for grouping but its element is
            // hidden.
            bool pinVisible = onMap && !record.groupHidden;
            if (pin.m_uiElement.gameObject.activeSelf != pinVisible) pin.m_uiElement.gameObject.SetActive(pinVisible);
            if (!onMap) { record.nearbyName?.Hide(); continue; }
            bool navigationTarget = Discoveries.IsTarget(record);
            bool sharedEncounter = Discoveries.IsSharedObject(record);
            record.targetHighlight ??= new TargetMarkerHighlight();
            record.targetHighlight.Apply(pin.m_uiElement, navigationTarget, sharedEncounter);
            // Tint the whole native pin for navigational priority: target > shared >
            // completion > visited > status.
            if (pin.m_iconElement != null) pin.m_iconElement.color = navigationTarget || sharedEncounter ?
                TargetHighlight.Tint(navigationTarget, sharedEncounter) : record.collected || record.completed ? Color.gray :
                    record.visited ? new Color(0.45f, 0.75f, 1f) : record.entry.creature ? record.shared ? SharedCreatureColor(record.creatureRelation) : CreatureColor(record.character) :
                    record.favorite || Discoveries.IsTarget(record) ? new Color(1f, 0.8f, 0.25f) : Color.white;
            if (record.entry.creature)
            {
                bool largeMap = map.m_mode == Minimap.MapMode.Large;
                float zoom = largeMap ? map.LargeZoom : map.SmallZoom, baseZoom = largeMap ? 0.1f : 0.01f;
                // Creature dots scale with the square root of zoom. Large map: 7·√(0.1/zoom)
                // clamped to 3–12, so zoom 0.1 gives 7 and 0.025 gives 12. Minimap:
                // 10·√(0.01/zoom) clamped to 6–16, so 0.01 gives 10 and 0.04 gives 6.
                float diameter = largeMap ? Mathf.Clamp(7f * Mathf.Sqrt(baseZoom / Mathf.Max(zoom, 0.0001f)), 3f, 12f)
                    : Mathf.Clamp(10f * Mathf.Sqrt(baseZoom / Mathf.Max(zoom, 0.0001f)), 6f, 16f);
                Sprite creatureSprite = record.entry.Icon;
                bool showHead = creatureSprite != null && CreatureDisplay.ShowHead(largeMap,
                    Player.m_localPlayer != null ? Utils.DistanceXZ(record.position, Player.m_localPlayer.transform.position) : float.MaxValue,
                    zoom, map.m_minZoom, map.m_showNamesZoom,
                    largeMap ? host.CreatureIcons.Value : host.MinimapCreatureIcons.Value);
                // When a head icon is shown the configured icon size replaces the zoom-based dot
                // size and the native icon is hidden.
                if (showHead) diameter = largeMap ? host.LargeMapCreatureIconSize.Value :
                    host.MinimapCreatureIconSize.Value;
                SetPinSize(pin.m_uiElement, diameter);
                if (pin.m_iconElement != null) pin.m_iconElement.enabled = !showHead;
                record.creatureIcon ??= new CreatureMapIcon();
                record.creatureIcon.Update(pin.m_uiElement, creatureSprite, diameter, showHead,
                    host.ContrastCreatureIcons.Value, host.CreatureOutlineThickness.Value);
                record.stars ??= new CreatureStars();
                // Stars are level minus one, so a level-1 creature has none; shared creatures use
                // their transmitted level.
                int level = record.shared ? record.creatureLevel - 1 :
                    record.character != null ? record.character.GetLevel() - 1 : 0;
                record.stars.Update(pin.m_uiElement, level, diameter);
            }
            else if (DungeonIcon.HasSymbol(record.entry))
            {
                // Dungeon symbols use a fixed 24 units on the large map and 18 on the minimap.
                float diameter = map.m_mode == Minimap.MapMode.Large ? 24f : 18f;
                SetPinSize(pin.m_uiElement, diameter);
                // Valheim can reuse this sprite pin between categories during a map refresh.
                record.dungeonIcon ??= new DungeonIcon();
                record.dungeonIcon.Update(pin, record.entry.prefab);
            }
            if (!record.entry.creature)
            {
                record.objectContrast ??= new ObjectIconContrast();
                record.objectContrast.Apply(DungeonIcon.HasSymbol(record.entry) ? record.dungeonIcon.Graphic : pin.m_iconElement,
                    host.ContrastObjectIcons.Value, host.ObjectOutlineThickness.Value);
            }
        }
        // Shared placement grouping accounts for enlarged pins and both map scales.
        grouping.Apply(pinnedRecords, map, host, Name);
        // Name grouping reads the positions grouping has just settled, and the label passes run
        // after both.
        creatureNameGroups.Apply(pinnedRecords, map, host);
        grouping.UpdateNames(pinnedRecords, Name);
        largeLabels.Apply(pinnedRecords, map, host);
        EnforceNameVisibility();
        grouping.DrawTooltip(map, host, Name);
        ApplySharedPinVisibility(map);
    }

    /// <summary>
    /// Resizing is skipped when width and height already match, avoiding layout rebuilds every
    /// frame.
    /// </summary>
    private static void SetPinSize(RectTransform rect, float size)
    {
        // Rewrite only when the rect size genuinely drifts from what we want.
        if (rect.rect.width != size) rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size);
        if (rect.rect.height != size) rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size);
    }

    /// <summary>
    /// When other players' pins are turned off, every native pin with a nonzero owner is hidden
    /// through a mask created once per PinData.
    /// </summary>
    private void ApplySharedPinVisibility(Minimap currentMap)
    {
        if (currentMap == null || !host.Enabled.Value || host.OtherPlayerPins.Value) return;
        if (!(NativePins.GetValue(currentMap) is List<Minimap.PinData> nativePins)) return;
        foreach (Minimap.PinData pin in nativePins)
        {
            if (pin.m_ownerID == 0L) continue;
            if (!hiddenSharedPins.TryGetValue(pin, out SharedPinMask mask))
            {
                mask = new SharedPinMask();
                hiddenSharedPins.Add(pin, mask);
            }
            mask.Hide(pin);
        }
    }

    /// <summary>
    /// Restores masks that no longer apply before the native map updates its pins.
    /// </summary>
    internal void PrepareSharedPins() => ReleaseSharedMasks(false);
    internal bool HasGroupDetails(MarkerRecord record) => grouping.ShowsDetails(record);
    /// <summary>
    /// Releases masks that no longer apply and re-hides the rest, then redraws names, nearby
    /// labels, navigation, creature hover text and the player layer.
    /// </summary>
    internal void KeepSharedPinsHidden()
    {
        ReleaseSharedMasks(false);
        foreach (KeyValuePair<Minimap.PinData, SharedPinMask> mask in hiddenSharedPins) mask.Value.Hide(mask.Key);
        EnforceNameVisibility(); UpdateNearbyNames(); Discoveries.DrawNavigation(map);
        // Vanilla's next hover layout can position its label before either canvas is corrected.
        creatureHover.Apply(pinnedRecords, map, host, Name);
        playerLayer.Apply(Minimap.instance, host.Enabled.Value && !host.Window.InputBlocked);
        DiagnoseMinimapNames();
    }

    // Field diagnostics: starting two seconds after a reset, at most four samples
    // eight seconds apart audit what Valheim actually left on screen.
    private void DiagnoseMinimapNames()
    {
        // Samples only the visible minimap with names enabled, stopping after four samples and
        // waiting for nextNameDiagnostic between them.
        if (map == null || Player.m_localPlayer == null || map.m_mode == Minimap.MapMode.Large ||
            !map.m_smallRoot.activeInHierarchy || host.HideMinimapNames.Value || nameDiagnosticSamples >= 4 ||
            Time.realtimeSinceStartup < nextNameDiagnostic) return;
        var visible = pinnedRecords.Where(record => record.entry?.creature == true &&
            record.pin?.m_uiElement != null && record.pin.m_uiElement.gameObject.activeInHierarchy).ToList();
        if (visible.Count == 0) return;
        Vector3 player = Player.m_localPlayer.transform.position;
        // The nearest visible creature is reported by name and distance with its label state, or
        // "label=not-created" when it has no label object.
        MarkerRecord nearest = visible.OrderBy(record => NearbyNameDistance(record, player)).First();
        float nearestDistance = NearbyNameDistance(nearest, player);
        var canvas = map.m_smallRoot.GetComponentInParent<Canvas>()?.rootCanvas;
        Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        host.NameDiagnostic("mode=" + map.m_mode + ", visibleCreatures=" + visible.Count +
            ", nameRadius=" + host.MinimapNameDistance.Value + "m, withinNameRadius=" +
            visible.Count(record => CreatureDisplay.ShowNearbyName(NearbyNameDistance(record, player), host.MinimapNameDistance.Value)) +
            ", nearest=" + Name(nearest) + ", distance=" + nearestDistance.ToString("0.0", CultureInfo.InvariantCulture) + "m, " +
            (nearest.nearbyName?.RenderState(cam) ?? "label=not-created"));
        nameDiagnosticSamples++; nextNameDiagnostic = Time.realtimeSinceStartup + 8f;
    }

    // Native pin names show only on the enabled large map at a readable zoom.
    private void EnforceNameVisibility()
    {
        // Large-map names require the plugin, the large map, names not hidden, large mode and a
        // readable zoom.
        if (map == null || map != Minimap.instance) return;
        bool largeNames = host.Enabled.Value && host.LargeMap.Value && !host.HideLargeMapNames.Value &&
            map.m_mode == Minimap.MapMode.Large && MapLabelZoom.Visible(map.LargeZoom, map.m_minZoom, map.m_showNamesZoom);
        foreach (MarkerRecord record in pinnedRecords)
        {
            // Pins with no name object and no visibility controller are skipped. When names are
            // off, pins whose name is already inactive are skipped too, so controllers are only
            // created where needed.
            if (record.pin == null || (record.nameVisibility == null &&
                record.pin.m_NamePinData?.PinNameGameObject == null)) continue;
            if (!largeNames && record.nameVisibility == null &&
                record.pin.m_NamePinData?.PinNameGameObject?.activeSelf != true) continue;
            if (largeNames)
                NameTextStyle.Apply(record.pin.m_NamePinData?.PinNameText,
                    record.entry?.creature == true ? host.CreatureNameSize.Value : host.ObjectNameSize.Value, false);
            record.nameVisibility ??= new NativeNameVisibility();
            // A name is shown only if the layout pass chose it and the pin element is active.
            record.nameVisibility.Apply(record.pin.m_NamePinData?.PinNameGameObject, largeNames && record.largeNameShown &&
                record.pin.m_uiElement != null && record.pin.m_uiElement.gameObject.activeInHierarchy);
        }
    }

    // Keeps a small deterministic set of creature names readable on the local minimap.
    private void UpdateNearbyNames()
    {
        // When the minimap view does not qualify, every label is hidden and the working lists are
        // cleared.
        if (map == null) return;
        Player player = Player.m_localPlayer;
        if (!(host.Enabled.Value && host.SmallMap.Value && !host.HideMinimapNames.Value &&
            map.m_mode != Minimap.MapMode.Large && map.m_smallRoot.activeInHierarchy && player != null))
        {
            foreach (MarkerRecord record in nearbyNames)
            {
                record.nearbyNameShown = false;
                record.nearbyName?.Hide();
            }
            nearbyNames.Clear(); nearbyNameBoxes.Clear();
            return;
        }
        nearbyNames.Clear(); nearbyNameKeys.Clear(); nearbyNameBoxes.Clear();
        Vector3 origin = player.transform.position;
        foreach (MarkerRecord record in pinnedRecords)
        {
            if (record.entry?.creature != true) continue;
            bool navigationTarget = Discoveries.IsNavigationTarget(record);
            // Followers of a name group draw no label of their own; their leader's caption covers
            // them.
            bool drawn = !record.nameGroupFollower && record.pin?.m_uiElement != null &&
                record.pin.m_uiElement.gameObject.activeInHierarchy;
            float distance = drawn ? NearbyNameDistance(record, origin) : 0f;
            // Navigation targets always qualify. Others go through MarkerPresentation.Nearby,
            // which also receives the previous shown state and NameMargin.
            bool withinRange = drawn && (navigationTarget ||
                MarkerPresentation.Nearby(record.nearbyNameShown, distance,
                    host.MinimapNameDistance.Value, host.NameMargin.Value));
            record.nearbyNameShown = withinRange;
            if (!withinRange) { record.nearbyName?.Hide(); continue; }
            record.nearbyName ??= new CreatureNearbyName();
            record.nearbyName.Show(record.pin.m_uiElement, map, DisplayName(record), host.CreatureNameSize.Value,
                record.nameGroupMembers == null ? (Vector2?)null : record.nameGroupScreen);
            nearbyNameKeys.Add(new NearbyNameKey { Record = record, Target = navigationTarget, Distance = distance });
        }
        // Navigation targets sort first, then by distance; an exact order keeps frames stable.
        nearbyNameKeys.Sort(CompareNearbyNames);
        foreach (NearbyNameKey key in nearbyNameKeys) nearbyNames.Add(key.Record);
        nearbyNameKeys.Clear();
        if (nearbyNames.Count == 0) return;
        // The player's own area is reserved first; labels outside the minimap are hidden.
        var mapCanvas = map.m_smallRoot.GetComponentInParent<Canvas>()?.rootCanvas;
        Camera cam = mapCanvas != null && mapCanvas.renderMode != RenderMode.ScreenSpaceOverlay ?
            mapCanvas.worldCamera : null;
        // Box 0 is the player's own area, so label i maps to shown[i + 1] below.
        nearbyNameBoxes.Add(MarkerPresentation.PlayerArea(map, false, cam, mapCanvas != null ? mapCanvas.scaleFactor : 1f));
        LabelBox areaBox = MarkerPresentation.MapArea(map.m_mapImageSmall.rectTransform, cam);
        int inside = 0;
        // Labels falling outside the minimap area are hidden and the list is compacted in place.
        for (int i = 0; i < nearbyNames.Count; i++)
        {
            MarkerRecord record = nearbyNames[i];
            LabelBox box = record.nearbyName.Bounds(cam);
            if (!LabelLayout.Inside(box, areaBox)) { record.nearbyName.Hide(); continue; }
            nearbyNames[inside++] = record;
            nearbyNameBoxes.Add(box);
        }
        nearbyNames.RemoveRange(inside, nearbyNames.Count - inside);
        // Labels are kept at least 3 units apart, scaled by the canvas scale factor.
        bool[] shown = nearbySelection.Choose(nearbyNameBoxes, 3f * (mapCanvas != null ? mapCanvas.scaleFactor : 1f));
        for (int i = 0; i < nearbyNames.Count; i++)
            nearbyNames[i].nearbyName.SetVisible(shown[i + 1]);
    }

    /// <summary>
    /// Uses the smallest horizontal distance from the player to the record, its stack members or
    /// its name-group members. For example, a record 30 units away whose stack member is 12 away
    /// returns 12.
    /// </summary>
    internal static float NearbyNameDistance(MarkerRecord record, Vector3 player)
    {
        // A visible stack shares the nearest member's label with all of its pins.
        float distance = Utils.DistanceXZ(record.position, player);
        if (record.group != null)
            foreach (MarkerRecord member in record.group)
                distance = Mathf.Min(distance, Utils.DistanceXZ(member.position, player));
        if (record.nameGroupMembers != null)
            foreach (MarkerRecord member in record.nameGroupMembers)
                distance = Mathf.Min(distance, Utils.DistanceXZ(member.position, player));
        return distance;
    }

    // A mask belongs to its exact native PinData.
    private void ReleaseSharedMasks(bool force)
    {
        // With force every mask is restored. Otherwise masks stay only while hiding is enabled and
        // the pin is still foreign and still has a UI element or name object.
        releasedSharedPins.Clear();
        foreach (KeyValuePair<Minimap.PinData, SharedPinMask> item in hiddenSharedPins)
        {
            Minimap.PinData pin = item.Key;
            if (!force && host.Enabled.Value && !host.OtherPlayerPins.Value && pin.m_ownerID != 0L &&
                (pin.m_uiElement != null || pin.m_NamePinData?.PinNameGameObject != null)) continue;
            item.Value.Restore(); releasedSharedPins.Add(pin);
        }
        foreach (Minimap.PinData pin in releasedSharedPins) hiddenSharedPins.Remove(pin);
    }

    private bool NavigationAvailable()
    {
        // Navigation input needs the enabled large map, unblocked input, a local player and no
        // focused text field, chat, console, text input, inventory or menu.
        if (!host.Enabled.Value || map == null || map.m_mode != Minimap.MapMode.Large ||
            host.Window.InputBlocked || Player.m_localPlayer == null) return false;
        GameObject selected = EventSystem.current?.currentSelectedGameObject;
        if (selected != null && (selected.GetComponent<InputField>()?.isFocused == true ||
            selected.GetComponent<TMPro.TMP_InputField>()?.isFocused == true)) return false;
        return Chat.instance?.HasFocus() != true && !Console.IsVisible() && !TextInput.IsVisible() &&
            !InventoryGui.IsVisible() && !Menu.IsVisible();
    }

    /// <summary>
    /// Maps the pressed button to select, share or nothing through the configured bindings, and
    /// returns nothing whenever navigation is unavailable.
    /// </summary>
    private NavigationBindingAction NavigationBinding(KeyCode button) => NavigationAvailable()
        ? MapTargetGesture.BindingAction(host.SelectNavigationKey.Value, host.ShareNavigationKey.Value, button,
            UnityEngine.Input.GetKey, host.ShareMarkers.Value)
        : NavigationBindingAction.None;
    internal bool NavigationMouse(KeyCode button) => NavigationBinding(button) == NavigationBindingAction.Select;
    internal bool ShareNavigationMouse(KeyCode button) => NavigationBinding(button) == NavigationBindingAction.Share;
    // Mouse buttons reach navigation through map clicks; other bindings are read here.
    private static bool UnhookedNavigationKey(KeyCode key) => key != KeyCode.None &&
        key != KeyCode.Mouse0 && key != KeyCode.Mouse1 && key != KeyCode.Mouse2;

    /// <summary>
    /// Handles keyboard navigation bindings; share takes precedence over select, and both act only
    /// with the pointer over the large map image.
    /// </summary>
    internal void HandleNavigationKey()
    {
        if (!NavigationAvailable()) return;
        KeyCode shareKey = host.ShareNavigationKey.Value.MainKey;
        bool shareRequested = UnhookedNavigationKey(shareKey) && UnityEngine.Input.GetKeyDown(shareKey) &&
            ShareNavigationMouse(shareKey);
        KeyCode selectKey = host.SelectNavigationKey.Value.MainKey;
        bool selectRequested = !shareRequested && UnhookedNavigationKey(selectKey) &&
            UnityEngine.Input.GetKeyDown(selectKey) && NavigationMouse(selectKey);
        if (!shareRequested && !selectRequested) return;
        var mapCanvas = map.m_largeRoot.GetComponentInParent<Canvas>()?.rootCanvas;
        Camera cam = mapCanvas != null && mapCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? mapCanvas.worldCamera : null;
        // Key bindings act only while the pointer is over the large map.
        if (RectTransformUtility.RectangleContainsScreenPoint(map.m_mapImageLarge.rectTransform,
            (Vector2)ZInput.pointerPosition, cam))
            MapClick(navigation: selectRequested, shareTarget: shareRequested);
    }

    /// <summary>
    /// Interprets a map press. Returning true passes the click to native handling, which happens
    /// only with no map or a press on empty map; false consumes it.
    /// </summary>
    internal bool MapClick(bool toggle = true, bool navigation = false, bool clearSelected = false,
        bool shareTarget = false, bool removePortal = false)
    {
        if (host.Window.InputBlocked) return false;
        if (map == null) return true;
        var pointer = (Vector2)ZInput.pointerPosition;
        // The external native maximize button owns its exact click and hover behaviour.
        // Ignore this whole frame's click/pin state so a long press ending on it cannot
        // toggle the full map again or paint native pins beneath its highlight.
        if (host.Window.ContainsMapButtonPointer()) return false;
        // Every pinned record is hit-tested and the nearest within its radius wins. The radius is
        // 18 units, or for a creature half its scaled width if larger, so width 40 at scale 1
        // gives 20.
        MarkerRecord selected = null; float bestDistance = float.MaxValue;
        float canvasScale = map.m_largeRoot.GetComponentInParent<Canvas>()?.rootCanvas.scaleFactor ?? 1f;
        // Consider every pin and select the nearest circle; foreground draw order must not steal clicks.
        foreach (MarkerRecord record in pinnedRecords)
        {
            if (record.pin?.m_uiElement == null || !record.pin.m_uiElement.gameObject.activeInHierarchy) continue;
            float distance = Vector2.Distance(RectTransformUtility.WorldToScreenPoint(null, record.pin.m_uiElement.position), pointer);
            float radius = record.entry.creature ? Mathf.Max(18f, record.pin.m_uiElement.rect.width * 0.5f * canvasScale) : 18f;
            if (distance <= radius && distance < bestDistance) { bestDistance = distance; selected = record; }
        }
        // A hit on the local waypoint marker counts as hitting the current target.
        bool sharedTargetHit = Discoveries.IsWaypointTarget && Discoveries.WaypointUI != null &&
            Vector2.Distance(RectTransformUtility.WorldToScreenPoint(null, Discoveries.WaypointUI.position), pointer) <= 18f * canvasScale;
        // A hit on a peer's shared waypoint can clear it or navigate to it, and always consumes
        // the click.
        if (!sharedTargetHit && Discoveries.SharedWaypointUI != null && Vector2.Distance(
            RectTransformUtility.WorldToScreenPoint(null, Discoveries.SharedWaypointUI.position), pointer) <= 18f * canvasScale)
        {
            if (clearSelected && NavigationAvailable()) { Discoveries.ClearSharedTarget(); return false; }
            if (navigation && toggle) Discoveries.SelectPosition(map, Discoveries.SharedTarget.position,
                Discoveries.SharedTarget.nameCache, Discoveries.SharedTarget.entry);
            return false;
        }
        // Relative navigation shares the player's current live coordinates; no waypoint or modal text is created.
        ZNet.PlayerInfo playerInfo = default; string playerName = null; float playerDistance = float.MaxValue;
        // A player marker is picked only when the press is for navigation, clearing or sharing and
        // it is at least as close as the nearest pin.
        bool playerNavigation = (navigation || clearSelected || shareTarget) && !sharedTargetHit &&
            PlayerNavigation.TryPick(map, pointer, out playerInfo, out playerName, out playerDistance) && playerDistance <= bestDistance;
        if (shareTarget)
        {
            MarkerRecord target = sharedTargetHit ? Discoveries.Target :
                (playerNavigation ? new MarkerRecord { position = playerInfo.m_position, nameCache = playerName,
                    type = "navigation:player" } : selected);
            // Synthetic navigation targets send their entry key if they have one; ordinary records
            // send their type.
            if (target != null) host.sharing.SendNavigationTarget(target.position,
                target.nameCache ?? Name(target),
                target.type?.StartsWith("navigation:", StringComparison.Ordinal) == true ?
                    target.entry?.key ?? target.type : target.type ?? target.entry?.key,
                target.id);
            else if (DiscoveryTools.TryMapPosition(map, pointer, out Vector3 point))
                host.sharing.SendNavigationTarget(point, "Map destination", null, null);
            return false;
        }
        // Removal is intentionally limited to portals.
        if (removePortal && !navigation && !sharedTargetHit && selected?.entry?.category == "Portals")
        {
            grouping.Close();
            if (Discoveries.IsTarget(selected)) Discoveries.ClearTarget();
            if (Discoveries.IsSharedObject(selected)) Discoveries.ClearSharedTarget();
            HidePortalLocally(selected);
            RequestPinRefresh();
            return false;
        }
        if (clearSelected && NavigationAvailable() && (sharedTargetHit ||
            (playerNavigation ? Discoveries.IsPlayerTarget(playerInfo) : selected != null && Discoveries.IsTarget(selected))))
        {
            grouping.Close();
            Discoveries.ClearTarget();
            RequestPinRefresh();
            return false;
        }
        // All foreign discoveries support the same temporary navigation as the local player.
        if (clearSelected && NavigationAvailable() && selected != null && Discoveries.IsSharedObject(selected))
        {
            Discoveries.ClearSharedTarget();
            return false;
        }
        // MapTargetGesture decides between expanding a collapsed stack, selecting, clearing or
        // placing a point from the press kind and what was hit.
        MapTargetAction action = MapTargetGesture.Resolve(
            navigation, toggle, selected != null || sharedTargetHit || playerNavigation,
            sharedTargetHit || (playerNavigation ? Discoveries.IsPlayerTarget(playerInfo) :
                selected != null && Discoveries.IsTarget(selected)),
            !playerNavigation && selected?.group != null && !grouping.IsExpanded(selected));
        if (action != MapTargetAction.None)
        {
            if (action == MapTargetAction.Expand) grouping.Toggle(selected);
            else if (action == MapTargetAction.Select)
            {
                grouping.Close();
                if (playerNavigation) Discoveries.SelectPlayer(playerInfo, playerName);
                else Discoveries.Select(selected);
            }
            else if (action == MapTargetAction.Clear) { grouping.Close(); Discoveries.ClearTarget(); }
            else if (action == MapTargetAction.Place) { grouping.Close(); Discoveries.SelectPoint(map, pointer); }
            RequestPinRefresh(); return false;
        }
        if (sharedTargetHit) return false;
        // An empty-map press closes any expanded stack and passes the click on.
        if (selected == null) { if (toggle) { grouping.Close(); RequestPinRefresh(); } return true; }
        // Ctrl+click opens the marker's entry in the window.
        if (toggle && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)))
        {
            grouping.Close(); RequestPinRefresh();
            host.Window.Focus(selected.entry);
            return false;
        }
        // A stacked marker is expanded first.
        if (toggle && selected.group != null) { grouping.Toggle(selected); RequestPinRefresh(); return false; }
        if (toggle) { grouping.Close(); RequestPinRefresh(); }
        // Clicking a dungeon toggles its completion.
        if (toggle && selected.entry.dungeon)
        {
            // Toggling records the local player as author, makes the record locally owned and
            // saves at once.
            DungeonProgress.Toggle(selected, Player.m_localPlayer.GetPlayerID());
            selected.shared = false; selected.sourcePeer = 0L;
            host.ProgressChanged(selected); dirty = true; pinChanges.Add(selected);
            RefreshPins(false);
            Save();
        }
        return false;
    }

    /// <summary>
    /// Uses the same relation order as OwnCreatures: tamed cyan, animal yellow, friendly green,
    /// hostile red.
    /// </summary>
    private static Color CreatureColor(Character ch)
    {
        if (ch == null) return Color.white;
        return ch.IsTamed() ? Color.cyan : ch.GetBaseAI() is AnimalAI ? Color.yellow : !BaseAI.IsEnemy(ch, Player.m_localPlayer) ? Color.green : Color.red;
    }
    /// <summary>
    /// Mirrors the relation codes; code 4 and any unknown value fall to cyan.
    /// </summary>
    private static Color SharedCreatureColor(int relation) => relation switch
    { 3 => Color.yellow, 2 => Color.green, 1 => Color.red, _ => Color.cyan };

    /// <summary>
    /// The entrance is remembered for 20 seconds while the player enters the interior.
    /// </summary>
    internal void Enter(Teleport entrance) { pendingEntrance = entrance; pendingDeadline = Time.realtimeSinceStartup + 20f; }

    /// <summary>
    /// Marks a charred fortress visited when its treasure chest is opened.
    /// </summary>
    internal void CharredChestOpened(Container chest)
    {
        if (!host.Enabled.Value || !Ready || chest == null) return;
        ZDO chestZdo = chest.GetComponent<ZNetView>()?.GetZDO();
        // Only the fortress chest prefab counts, and only while its in-use value is 1.
        if (chestZdo == null || chestZdo.GetPrefab() != FortressVisit.Chest.GetStableHashCode() ||
            chestZdo.GetInt(ZDOVars.s_inUse, 0) != 1) return;
        Location location = Location.GetLocation(chest.transform.position, true);
        ZNetView proxy = location != null ? location.GetComponentInParent<ZNetView>() : null;
        ZDO proxyZdo = proxy != null ? proxy.GetZDO() : null;
        // The chest must sit in a generated location whose proxy holds the CharredFortress
        // location hash.
        if (proxyZdo == null || proxyZdo.GetPrefab() != "LocationProxy".GetStableHashCode() ||
            proxyZdo.GetInt(ZDOVars.s_location, 0) != "CharredFortress".GetStableHashCode()) return;
        string id = proxyZdo.m_uid.ToString();
        if (!records.TryGetValue(id, out MarkerRecord record) || record.type != FortressVisit.Type)
        {
            // An unseen fortress is observed directly with confirmed observation, bypassing
            // distance and sight so the record exists to mark.
            Observe(proxyZdo, proxy, true);
            if (!records.TryGetValue(id, out record) || record.type != FortressVisit.Type) return;
        }
        if (!FortressVisit.Mark(record, true)) return;
        host.ProgressChanged(record); dirty = true; pinChanges.Add(record);
        receivedPinChanges = true;
    }
    private void MarkVisited(Teleport entrance)
    {
        // Picks the dungeon record closest to the entrance; anything 20 units or farther away is
        // not marked.
        MarkerRecord nearest = records.Values.Where(r => r.entry?.dungeon == true)
            .OrderBy(r => Vector3.Distance(r.position, entrance.transform.position)).FirstOrDefault();
        if (nearest == null || Vector3.Distance(nearest.position, entrance.transform.position) >= 20f) return;
        nearest.visited = true; nearest.shared = false; nearest.sourcePeer = 0L;
        host.ProgressChanged(nearest); dirty = true; pinChanges.Add(nearest);
        RefreshPins(false);
        Save();
    }

    private void Load()
    {
        // A missing file leaves the state empty. A file for another schema, world or character is
        // ignored.
        if (!File.Exists(savePath)) return;
        try
        {
            MarkerFile file;
            using (var streamReader = new StreamReader(savePath, System.Text.Encoding.UTF8, true, 16384))
                file = DataJson.ReadFrom<MarkerFile>(streamReader);
            if (file == null || file.schema != 1 || file.world != world ||
                file.character != character) return;
            // Only ids accepted by PortalRetirements.ValidId are restored as hidden portals or
            // retirements.
            if (file.locallyHiddenPortals != null)
                foreach (string id in file.locallyHiddenPortals)
                    if (PortalRetirements.ValidId(id)) locallyHiddenPortals.Add(id);
            if (file.removedPortals != null)
                foreach (PortalDeletion deletion in file.removedPortals)
                    if (deletion != null && PortalRetirements.ValidId(deletion.id) &&
                        !string.IsNullOrEmpty(deletion.type) && deletion.type.Length <= 256 &&
                        PlayerNavigation.Finite(deletion.position))
                        portalRetirements.Add(new MarkerRecord { id = deletion.id, type = deletion.type, position = deletion.position });
            if (file.markers == null) return;
            // Records without id or type are dropped, as are locally hidden portals; a duplicate
            // id keeps the later entry.
            foreach (MarkerRecord record in file.markers)
                if (record != null && !string.IsNullOrEmpty(record.id) && !string.IsNullOrEmpty(record.type) &&
                    !locallyHiddenPortals.Contains(record.id)) records[record.id] = record;
        }
        catch (Exception exception)
        {
            host.Report("Saved markers could not be loaded; original file retained", exception);
            savePath = null; // Prevent overwriting the unreadable file.
        }
    }

    // Resolves saved markers against the catalog in small steps.
    private IEnumerable<byte> PrepareSavedMarkers()
    {
        // Retirements are copied first because removing one changes the collection being walked.
        foreach (MarkerRecord record in portalRetirements.Records.ToArray())
        {
            record.entry = host.Catalog.GetSavedDefinition(record.type);
            // Retirements whose type is no longer a portal are dropped.
            if (record.entry != null && record.entry.category != "Portals")
            { portalRetirements.Remove(record.id); dirty = true; }
            else if (record.entry != null) discoveryRoster.Update(record);
            yield return 0;
        }
        // Resolves each saved record against the current catalog; a changed definition drops the
        // old pin, and collected or retired portals become retirements.
        List<MarkerRecord> saved = records.Values.ToList();
        foreach (MarkerRecord record in saved)
        {
            if (!Contains(record)) { yield return 0; continue; }
            CatalogEntry recordDefinition = host.Catalog.GetSavedDefinition(record.type);
            // Older saves distinguished duplicate locations by translated display name.
            if (recordDefinition == null && record.imported && record.type.StartsWith("legacy:", StringComparison.Ordinal))
                recordDefinition = host.Catalog.GetLegacyDungeon(record.type.Substring("legacy:".Length));
            if (recordDefinition != null && recordDefinition != record.entry)
            { RemovePin(record); record.entry = recordDefinition; record.nameCache = null; }
            if (record.entry?.category == "Portals" && (record.collected || portalRetirements.Contains(record.id)))
                RetirePortal(record);
            yield return 0;
        }
        // Merge duplicate dungeon discoveries.
        foreach (byte _ in DungeonDiscoveries.RemoveDuplicatesIncrementally(records, ForgetRecord, () => dirty = true)) yield return _;
        // Fold equivalent shared discoveries into the local marker instead of listing both.
        foreach (byte _ in SharedDiscoveries.RemoveDuplicatesIncrementally(records, ForgetRecord,
            () => dirty = true, index => { index.CandidateIsCurrent = Contains; discoveryIndex = index; },
            discoveryIndex)) yield return _;
        // The pins are rebuilt in the next loop, so any pending full refresh is cleared here.
        fullPinRefresh = false;
        foreach (MarkerRecord record in saved)
        {
            if (Contains(record) && RefreshPin(record)) RequestPinRefresh();
            yield return 0;
        }
    }

    private bool Save()
    {
        // Returns false while a save is still being prepared or written, or when there is no save
        // path; a failed load leaves that path null so the unreadable file is not overwritten.
        if (!dirty) return true;
        if (savePreparation != null) return false;
        if (pendingSave != null && !CompleteSave(false)) return false;
        if (string.IsNullOrEmpty(savePath)) return false;
        try
        {
            // Prepare the save file over several frames, then write it asynchronously.
            pendingSavePath = savePath;
            string destination = savePath;
            // The callback starts the asynchronous write when preparation finishes, and
            // pendingSave then holds that task.
            savePreparation = SavedMarkerPreparation.PrepareWithRetirements(world, character, records.Values,
                portalRetirements.Records, (SavedMarkerFile file) =>
                    pendingSave = DiscoverySave.WritePreparedAsync(destination, file), locallyHiddenPortals).GetEnumerator();
            // Dirty is cleared now; a later preparation or write failure sets it again and delays
            // the retry by 30 seconds.
            dirty = false; nextSave = Time.realtimeSinceStartup + 10f;
            return true;
        }
        catch (Exception exception)
        {
            host.Report("Saving markers failed", exception);
            nextSave = Time.realtimeSinceStartup + 30f; return false;
        }
    }

    private void AdvanceSavePreparation(bool finish)
    {
        // With finish true the preparation is drained synchronously within this call; otherwise it
        // advances within the scan budget.
        if (savePreparation == null) return;
        try
        {
            if (finish)
            {
                while (savePreparation.MoveNext()) { }
                savePreparation.Dispose(); savePreparation = null;
            }
            else FrameWork.Advance(ref savePreparation, host.ScanBudget.Value, 8192, null);
        }
        catch (Exception exception)
        {
            savePreparation?.Dispose(); savePreparation = null;
            dirty = true; nextSave = Time.realtimeSinceStartup + 30f;
            host.Report("Preparing marker save failed; previous file retained", exception);
        }
    }

    private bool CompleteSave(bool wait)
    {
        // With wait false an unfinished write is left running and false is returned; with wait
        // true the caller blocks until it ends.
        if (pendingSave == null) return true;
        if (!wait && !pendingSave.IsCompleted) return false;
        var task = pendingSave; string path = pendingSavePath;
        pendingSave = null; pendingSavePath = null;
        try { task.GetAwaiter().GetResult(); return true; }
        catch (Exception exception)
        {
            // A failure marks dirty only when the write targeted the current save path, so a write
            // for a previous world does not dirty the new one.
            if (path == savePath) dirty = true;
            nextSave = Time.realtimeSinceStartup + 30f;
            host.Report("Saving markers failed; previous file retained", exception); return false;
        }
    }

    private void RemovePin(MarkerRecord record)
    {
        // Clears map state and disposes custom label objects even if the record never had a native
        // pin.
        pinnedRecords.Remove(record);
        record.onMap = record.groupHidden = false;
        // Custom labels are GameObjects outside the native pin, so they are disposed with it.
        record.nearbyName?.Dispose(); record.nearbyName = null;
        record.nameVisibility?.Dispose(); record.nameVisibility = null;
        if (record.pin != null && map != null) map.RemovePin(record.pin);
        record.pin = null;
    }

    /// <summary>
    /// Removal from records goes through MarkerLifetime, which calls ReleaseRecord to detach the
    /// record from every subset.
    /// </summary>
    private void ForgetRecord(MarkerRecord record) =>
        MarkerLifetime.Forget(records, record, ReleaseRecord);

    private bool HidePortalLocally(MarkerRecord record)
    {
        // Only current portal records with an id accepted by ValidId can be hidden; the id is
        // saved so later loads skip it.
        if (record?.entry?.category != "Portals" || !Contains(record) || !PortalRetirements.ValidId(record.id)) return false;
        locallyHiddenPortals.Add(record.id);
        ForgetRecord(record);
        dirty = true;
        receivedPinChanges = true;
        return true;
    }

    private void RestoreLocallyHiddenPortal(string id)
    {
        if (locallyHiddenPortals.Remove(id)) dirty = true;
    }

    // Returns true when an incoming portal record must not be tracked.
    private bool HandlePortalState(MarkerRecord record)
    {
        // Returns true when the incoming record must be dropped: a non-valid id, a collected
        // portal (retired here), an already retired id, or a hidden portal the peer did not
        // observe.
        if (record.entry?.category != "Portals") return false;
        if (!PortalRetirements.ValidId(record.id)) return true;
        if (record.collected) { RetirePortal(record); return true; }
        if (portalRetirements.Contains(record.id)) return true;
        if (locallyHiddenPortals.Contains(record.id))
        {
            if (!record.observed) return true;
            RestoreLocallyHiddenPortal(record.id);
        }
        return false;
    }

    private void RetirePortal(MarkerRecord source)
    {
        // A null result from Add means no retirement was recorded and nothing changes. Otherwise
        // any visible portal under the id is forgotten, and a new retirement dirties the save and
        // is prioritised for sharing.
        bool alreadyRetired = portalRetirements.Contains(source.id);
        MarkerRecord retirement = portalRetirements.Add(source);
        if (retirement == null) return;
        RestoreLocallyHiddenPortal(source.id);
        if (records.TryGetValue(source.id, out MarkerRecord visible) &&
            visible.entry?.category == "Portals")
        {
            ForgetRecord(visible); dirty = true; receivedPinChanges = true;
        }
        discoveryRoster.Update(retirement);
        if (!alreadyRetired)
        {
            dirty = true; host?.sharing?.PrioritizeDiscovery(retirement);
        }
    }

    private void ReleaseRecord(MarkerRecord record)
    {
        // Detaches a forgotten record from pins, subsets, roster, index and portal checks; sharing
        // forgets the id only when no retirement or owned discovery still claims it.
        RemovePin(record);
        dynamicRecords.Remove(record); liveRecords.Remove(record); remoteStaticRecords.Remove(record);
        portalRecords.Remove(record);
        discoveryRoster.Remove(record);
        if (!ContainsDiscovery(record.id)) host?.sharing?.ForgetDiscovery(record.id);
        pinChanges.Remove(record); discoveryIndex?.Remove(record);
        portalReconciliation.Forget(record.id);
    }

    private void RemovePins()
    {
        // Copy first: RemovePin mutates the pinned set.
        pinRemovalBuffer.Clear();
        // RemovePin changes pinnedRecords, so the set is copied before iterating.
        pinRemovalBuffer.AddRange(pinnedRecords);
        foreach (MarkerRecord record in pinRemovalBuffer) RemovePin(record);
        pinRemovalBuffer.Clear();
    }

    private void Reset()
    {
        // Drains any preparation and write, saves pending changes, then drains again, so state is
        // cleared only after the current data reaches disk or its failure is reported.
        AdvanceSavePreparation(true);
        CompleteSave(true);
        // Never bypass or compete with an already-started asynchronous write.
        Save();
        AdvanceSavePreparation(true);
        CompleteSave(true);
        RemovePins(); records.Clear(); pinChanges.Clear(); snapshotBuffer.Clear(); snapshot = null;
        discoveryIndex = null; pendingEntrance = null; pinnedRecords.Clear(); dynamicRecords.Clear(); liveRecords.Clear(); remoteStaticRecords.Clear(); expiredRemote.Clear();
        portalRecords.Clear(); discoveryRoster.Clear(); portalRetirements.Clear();
        locallyHiddenPortals.Clear();
        nextMovingPinRefresh = 0f; receivedPinChanges = false;
        Discoveries.Reset(); creatureNameGroups.Reset(); grouping.Dispose(); creatureHover.Dispose();
        if (manager != null) manager.m_onZDODestroyed -= Destroyed;
        manager = null; loaded = false; dirty = false; map = null;
        portalReconciliation.Clear(); portalCandidates.Clear(); nextPortalCheck = 0f;
        savedPreparation?.Dispose(); savedPreparation = null; definitionsResolved = false;
        pinPreparation?.Dispose(); pinPreparation = null; archiveTurn = true;
        ResetNameDiagnostics();
    }

    /// <summary>
    /// Shared pin masks are released unconditionally, since nothing will restore them afterwards.
    /// </summary>
    public void Dispose() { Reset(); ReleaseSharedMasks(true); playerLayer.Dispose(); }

    /// <summary>
    /// Sort key for nearby creature names: navigation target first, then distance, then record id.
    /// </summary>
    private struct NearbyNameKey
    {
        internal MarkerRecord Record;
        internal bool Target;
        internal float Distance;
    }
}
