/*
 * Coordinates the map's navigation and discovery features. These cover search over tracked
 * records, a personal target (a tracked record, a map point or another player), a shared target,
 * their waypoint pins, creature search, detection notifications and the HUD arrows. The selection
 * methods set state in NavigationTargets and the waypoint fields, then report back to Tracking.
 * Tick, called repeatedly, follows moving targets, clears those reached or gone, reruns creature
 * search and advances notifications. DrawNavigation then renders pins, map overlays and HUD rows
 * from that state.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;

namespace MapTracker
{
    internal sealed class DiscoveryTools
    {
        private readonly Tracking tracking;
        private readonly Plugin host;
        /// <summary>
        /// Personal and shared targets are stored in NavigationTargets; these properties only
        /// forward to it.
        /// </summary>
        private MarkerRecord personalTarget { get { return targets.Personal; } set { targets.Personal = value; } }
        private MarkerRecord sharedTarget { get { return targets.Shared; } }
        private readonly NavigationOverlay navigation = new NavigationOverlay();
        private readonly NavigationHud navigationHud = new NavigationHud();
        private readonly NavigationOverlay sharedNavigation = new NavigationOverlay();
        private readonly NavigationHud sharedNavigationHud = new NavigationHud();
        private readonly NavigationHud creatureSearchHud = new NavigationHud();
        private readonly CreatureSearch creatureSearch = new CreatureSearch();
        private readonly DiscoverySearch discoverySearch = new DiscoverySearch();
        private readonly NavigationTargets targets = new NavigationTargets();
        /// <summary>
        /// Real time before which creature search may skip a rescan. Zero forces a rescan on the
        /// next tick.
        /// </summary>
        private float nextCreatureSearch;
        /// <summary>
        /// Reused buffer for GetOtherPublicPlayers; it is cleared before each fill.
        /// </summary>
        private readonly List<ZNet.PlayerInfo> publicPlayers = new List<ZNet.PlayerInfo>();
        private Minimap sharedWaypointMap; private Minimap.PinData sharedWaypointPin;
        /// <summary>
        /// The object's id and type are kept, so Tick can find the object again through Tracking
        /// when the linked record is no longer tracked.
        /// </summary>
        private MarkerRecord sharedObject; private string sharedObjectId, sharedObjectType;
        /// <summary>
        /// pointTarget and playerTarget mark personalTarget as a synthetic map point or a followed
        /// player rather than a tracked record. The selection methods clear both flags before
        /// setting one, so at most one is true.
        /// </summary>
        private bool pointTarget;
        private bool playerTarget;
        private ZDOID playerTargetId;
        private Minimap waypointMap;
        private Minimap.PinData waypointPin;
        /// <summary>
        /// Minimap.ScreenToWorldPoint is reached by reflection. It is looked up once and reused for
        /// every map click.
        /// </summary>
        private static readonly MethodInfo ScreenToWorld =
            AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint", new Type[] { typeof(Vector3) });
        // Notification types are a comma-separated config list; cache the parsed set and re-parse it only when the
        // text changes, instead of split-and-allocating on every detection and HUD tick.
        private string previousTypes;
        private readonly HashSet<string> notifyTypes = new HashSet<string>(StringComparer.Ordinal);
        private readonly DiscoveryNotificationFeed notifications = new DiscoveryNotificationFeed();
        private readonly DiscoveryNotificationHud notificationHud = new DiscoveryNotificationHud();

        internal DiscoveryTools(Tracking owner, Plugin plugin) { tracking = owner; host = plugin; }

        internal bool SearchPending { get { return discoverySearch.Pending; } }
        internal List<MarkerRecord> SearchResults { get { return discoverySearch.Results; } }

        internal void BeginSearch(string term, bool favorites)
        {
            Vector3 origin = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            // Passing tracking.Contains as the current test drops records that leave tracking
            // while the search is still running.
            discoverySearch.Begin(tracking.Records, term, favorites, origin.x, origin.z,
                tracking.Name, tracking.Contains);
        }

        /// <summary>
        /// Each call gets a 2 ms budget and a larger item allowance than the default 512.
        /// </summary>
        internal void AdvanceSearch() { discoverySearch.Advance(2, 8192); }

        internal void CancelSearch() { discoverySearch.Cancel(); }

        /// <summary>
        /// Toggles the flag and reports the record to Tracking so the change is recorded.
        /// </summary>
        internal void Favorite(MarkerRecord record) { record.favorite = !record.favorite; tracking.DiscoveryChanged(record); }
        internal void Select(MarkerRecord record)
        {
            // Any map-point pin is removed first, because a record target has no pin of its own
            // here.
            RemoveWaypoint();
            pointTarget = playerTarget = false;
            personalTarget = record;
            tracking.SettingsChanged();
        }

        internal void ClearTarget()
        {
            RemoveWaypoint();
            personalTarget = null;
            pointTarget = playerTarget = false;
            playerTargetId = default(ZDOID);
            tracking.SettingsChanged();
        }

        internal bool IsPlayerTarget(ZNet.PlayerInfo player) { return playerTarget && playerTargetId == player.m_characterID; }

        internal void SelectPlayer(ZNet.PlayerInfo player, string name)
        {
            // A player can be followed only with a public position, a valid character id and
            // finite coordinates; otherwise the current target is kept.
            if (!player.m_publicPosition || player.m_characterID.IsNone() || !PlayerNavigation.Finite(player.m_position)) return;
            ClearTarget();
            playerTarget = true;
            playerTargetId = player.m_characterID;
            // The synthetic record only carries the player's position and name. Tick refreshes its
            // position from the public player list.
            personalTarget = new MarkerRecord { id = "navigation:player", type = "navigation:player",
                position = player.m_position, nameCache = name,
                entry = new CatalogEntry { key = "navigation:player", name = name, prefab = "Player", category = "Players" } };
            tracking.RequestPinRefresh();
        }

        internal void SelectPoint(Minimap map, Vector2 pointer)
        {
            Vector3 world;
            if (TryMapPosition(map, pointer, out world)) SelectPosition(map, world, "Map destination");
        }

        internal static bool TryMapPosition(Minimap map, Vector2 pointer, out Vector3 position)
        {
            position = default(Vector3);
            if (map == null) return false;
            // Screen-space overlay canvases need no camera; other render modes map screen points
            // through the canvas camera.
            Canvas canvas = map.m_largeRoot.GetComponentInParent<Canvas>()?.rootCanvas;
            Camera camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            if (!RectTransformUtility.RectangleContainsScreenPoint(map.m_mapImageLarge.rectTransform, pointer, camera))
                return false;
            // Invoke returns a boxed Vector3. A non-finite result is rejected, so a bad conversion
            // never becomes a target.
            position = (Vector3)ScreenToWorld.Invoke(map, new object[] { new Vector3(pointer.x, pointer.y, 0f) });
            return PlayerNavigation.Finite(position);
        }

        internal void SelectPosition(Minimap map, Vector3 position, string name, CatalogEntry entry = null)
        {
            ClearTarget();
            personalTarget = new MarkerRecord
            {
                id = "navigation:point",
                type = "navigation:point",
                position = position,
                nameCache = name,
                entry = entry ?? new CatalogEntry { key = "navigation:point", name = name, prefab = "Map destination", category = "Navigation" }
            };
            pointTarget = true;
            waypointMap = map;
            // An unlabelled pin marks the point. It lives on this map until RemoveWaypoint or
            // ClearTarget removes it.
            waypointPin = map.AddPin(position, Minimap.PinType.Icon3, "", false, false, 0L,
                default(Splatform.PlatformUserID));
            tracking.RequestPinRefresh();
        }
        internal bool IsWaypointTarget { get { return pointTarget && personalTarget != null; } }
        internal MarkerRecord Target { get { return personalTarget; } }
        internal MarkerRecord SharedTarget { get { return targets.Shared; } }
        internal RectTransform SharedWaypointUI { get { return sharedWaypointPin?.m_uiElement; } }
        /// <summary>
        /// True when the shared target sits exactly on the personal map point, so the personal pin
        /// can stand for both.
        /// </summary>
        private bool SharedUsesPersonalPoint { get {
            return pointTarget && NavigationTargets.SamePoint(personalTarget, targets.Shared); } }

        internal void SelectSharedTarget(Minimap map, Vector3 position, string name, string type = null, string objectId = null)
        {
            RemoveSharedWaypoint();
            targets.SetShared(position, name);
            sharedObjectId = objectId; sharedObjectType = type;
            // The shared target is linked to a tracked object when one matches, which lets Tick
            // make it follow that object.
            sharedObject = tracking.FindNavigationObject(objectId, type, position);
            if (sharedObject != null) targets.Shared.entry = sharedObject.entry;
            // A saved catalog definition overrides the object's entry. Without one, a shared
            // player target gets a Players entry.
            CatalogEntry saved = host.Catalog.GetSavedDefinition(type);
            if (saved != null) targets.Shared.entry = saved;
            else if (type == "navigation:player") targets.Shared.entry = new CatalogEntry { key = type, name = name,
                prefab = "Player", category = "Players" };
            EnsureSharedWaypoint(map); tracking.SettingsChanged();
        }

        private void EnsureSharedWaypoint(Minimap map)
        {
            if (map == null || targets.Shared == null) return;
            // No separate shared pin is kept when the personal pin already marks the same point,
            // or when the object's own pin is visible on the map.
            if (SharedUsesPersonalPoint && waypointPin != null) { RemoveSharedWaypoint(); return; }
            if (sharedObject?.pin?.m_uiElement != null && sharedObject.pin.m_uiElement.gameObject.activeInHierarchy)
            { RemoveSharedWaypoint(); return; }
            // A pin belongs to one Minimap. When the map changes, the pin is removed and recreated
            // on the new map below.
            if (sharedWaypointMap != map) RemoveSharedWaypoint();
            if (sharedWaypointPin == null)
            {
                sharedWaypointMap = map;
                sharedWaypointPin = map.AddPin(targets.Shared.position, Minimap.PinType.Icon3, "", false,
                    false, 0L, default(Splatform.PlatformUserID));
            }
            else if (sharedWaypointPin.m_pos != targets.Shared.position)
            { sharedWaypointPin.m_pos = targets.Shared.position; tracking.RequestPinRefresh(); }
        }

        private void RemoveSharedWaypoint()
        {
            // The pin is removed from the map it was added to. Both fields are then cleared, so a
            // later Ensure call creates a fresh pin.
            if (sharedWaypointMap != null && sharedWaypointPin != null) sharedWaypointMap.RemovePin(sharedWaypointPin);
            sharedWaypointMap = null; sharedWaypointPin = null;
        }
        internal void ClearSharedTarget()
        {
            RemoveSharedWaypoint();
            targets.ClearShared();
            sharedObject = null; sharedObjectId = sharedObjectType = null;
            tracking.SettingsChanged();
        }

        internal RectTransform WaypointUI { get { return waypointPin?.m_uiElement; } }

        private void RemoveWaypoint()
        {
            if (waypointMap != null && waypointPin != null) waypointMap.RemovePin(waypointPin);
            waypointPin = null;
            waypointMap = null;
        }

        internal void HandleCancelKey()
        {
            GameObject selected = EventSystem.current?.currentSelectedGameObject;
            bool textFocused = selected != null && (selected.GetComponent<InputField>()?.isFocused == true
                || selected.GetComponent<TMPro.TMP_InputField>()?.isFocused == true);
            // The cancel key does nothing when there is no target, no local player, or while a
            // text field, chat, console, text input, inventory or menu has the player's attention.
            if ((personalTarget == null && targets.Shared == null) || Player.m_localPlayer == null
                || textFocused || (Chat.instance?.HasFocus() == true) || Console.IsVisible()
                || TextInput.IsVisible() || InventoryGui.IsVisible() || Menu.IsVisible()) return;
            if (host.CancelNavigationKey.Value.IsDown())
            {
                // One key press ends both the personal and the shared navigation.
                ClearTarget(); ClearSharedTarget();
            }
        }

        internal bool IsTarget(MarkerRecord record) { return record == personalTarget; }
        internal bool IsSharedObject(MarkerRecord record) { return targets.Shared != null && sharedObject == record; }
        internal bool IsNavigationTarget(MarkerRecord record) { return IsTarget(record) || IsSharedObject(record); }

        private void ReadNotificationTypes()
        {
            // Rebuilds the set only when the raw config text differs from the last parsed text,
            // keeping trimmed, non-blank entries.
            if (previousTypes == host.NotifyTypes.Value) return;
            previousTypes = host.NotifyTypes.Value;
            notifyTypes.Clear();
            foreach (string type in previousTypes.Split(','))
                if (!string.IsNullOrWhiteSpace(type)) notifyTypes.Add(type.Trim());
        }
        internal bool Notifies(string type) { ReadNotificationTypes(); return notifyTypes.Contains(type); }
        internal void ToggleNotify(string type)
        {
            ReadNotificationTypes();
            if (!notifyTypes.Remove(type)) notifyTypes.Add(type);
            // The set is written back sorted, so the stored text does not depend on the order in
            // which types were toggled.
            host.NotifyTypes.Value = string.Join(",", notifyTypes.OrderBy(t => t));
        }

        internal void SetNotify(IEnumerable<CatalogEntry> entries, bool enabled)
        {
            ReadNotificationTypes();
            foreach (CatalogEntry entry in entries)
                if (entry.category != "Dropped items")
                {
                    if (enabled) notifyTypes.Add(entry.key);
                    else notifyTypes.Remove(entry.key);
                }
            host.NotifyTypes.Value = string.Join(",", notifyTypes.OrderBy(t => t));
        }

        internal void Detected(MarkerRecord record)
        {
            ReadNotificationTypes();
            // A detached copy holds only what the notice needs, with the display name resolved at
            // detection time.
            if (host.Enabled.Value && DiscoveryNotification.Allowed(record, host.NotifyDungeons.Value, notifyTypes.Contains(record.type)))
                notifications.Enqueue(new MarkerRecord { id = record.id, type = record.type,
                    entry = record.entry, nameCache = tracking.Name(record) });
        }

        internal void Tick()
        {
            Player player = Player.m_localPlayer;
            UpdateCreatureSearch(player);
            if (sharedTarget != null)
            {
                // A linked object that is still tracked is kept; otherwise a new object is looked
                // up by id, type and position.
                MarkerRecord searched = sharedObject != null && tracking.Contains(sharedObject) ? sharedObject
                    : tracking.FindNavigationObject(sharedObjectId, sharedObjectType, sharedTarget.position);
                // If a linked object vanished and nothing replaces it, the shared target ends. A
                // target that never had an object stays as a fixed point.
                if (sharedObject != null && searched == null) ClearSharedTarget();
                else
                {
                    // A newly found or lost object is reported to Tracking once, at the moment the
                    // link changes.
                    if (sharedObject != searched) { sharedObject = searched; tracking.SettingsChanged(); }
                    if (sharedObject != null)
                    {
                        // The shared target follows its object's position, and its entry unless a
                        // saved catalog definition takes precedence, as at selection.
                        sharedTarget.position = sharedObject.position;
                        sharedTarget.entry = host.Catalog.GetSavedDefinition(sharedObjectType) ?? sharedObject.entry;
                    }
                }
            }
            if (playerTarget && personalTarget != null)
            {
                // The player list is refreshed every tick. The personal target ends once
                // TryPosition can no longer place the followed player.
                publicPlayers.Clear();
                ZNet.instance?.GetOtherPublicPlayers(publicPlayers);
                Vector3 position;
                if (PlayerNavigation.TryPosition(publicPlayers, playerTargetId, out position)) personalTarget.position = position;
                else ClearTarget();
            }
            // A record target ends when it leaves tracking, and any personal target ends on
            // arrival. pointTarget tells the arrival test that the target is a map point.
            if (personalTarget != null && (!pointTarget && !playerTarget && !tracking.Contains(personalTarget) ||
                player != null && NavigationArrival.Reached(player.transform.position, personalTarget.position,
                    player.InInterior(), player.IsTeleporting(), pointTarget))) ClearTarget();
            // The shared target ends when marker sharing is turned off or on arrival. Its
            // Navigation category tells the arrival test that it is a map point.
            if (sharedTarget != null && (!host.ShareMarkers.Value ||
                player != null && NavigationArrival.Reached(player.transform.position, sharedTarget.position,
                    player.InInterior(), player.IsTeleporting(), sharedTarget.entry.category == "Navigation")))
                ClearSharedTarget();
            bool notificationVisible = DiscoveryNotificationHud.CanShow(Minimap.instance,
                host.Enabled.Value && !host.Window.InputBlocked);
            notifications.Tick(Time.realtimeSinceStartup, notificationVisible);
            // Creature search is told which notice is on screen only while notifications are
            // visible.
            if (notificationVisible) creatureSearch.NoticeShown(notifications.Current);
            // The HUD root width, or 1000 when no HUD exists, feeds the layout that places
            // notifications below the arrow rows.
            float width = Hud.instance?.m_rootObject?.transform is RectTransform root ? root.rect.width : 1000f;
            notificationHud.Apply(Minimap.instance, notifications.Current, notificationVisible,
                NavigationHudLayout.NotificationTop(ArrowCount(), width));
        }

        private void UpdateCreatureSearch(Player player)
        {
            ReadNotificationTypes();
            // When the feature is off or there is no player, the creature notice is withdrawn and
            // the search reset. The timer is zeroed, so the search reruns as soon as it is
            // possible again.
            if (!host.Enabled.Value || !host.ShowCreatureSearchArrow.Value || player == null)
            {
                notifications.Remove(creatureSearch.Notice); creatureSearch.Reset(); nextCreatureSearch = 0f; return;
            }
            float now = Time.realtimeSinceStartup;
            // Rescans at most every 0.2 s. A current creature target that can no longer be
            // searched or is no longer selected forces an immediate rescan.
            if (now < nextCreatureSearch && (creatureSearch.Target == null || tracking.CanSearchCreature(
                creatureSearch.Target) && CreatureSearch.Selected(creatureSearch.Target, notifyTypes, player.transform.position))) return;
            MarkerRecord old = creatureSearch.Notice;
            tracking.UpdateCreatureSearch(creatureSearch, notifyTypes, player.transform.position);
            // A changed notice replaces the old one in the feed. The new one is queued only when
            // PrepareNotice returns one.
            if (old != creatureSearch.Notice) notifications.Remove(old);
            MarkerRecord notice = creatureSearch.PrepareNotice(tracking.Name);
            if (notice != null) notifications.Enqueue(notice);
            nextCreatureSearch = now + 0.2f;
        }

        // A navigation and creature arrow reserve separate rows; hidden rows are removed from layout.
        private int ArrowCount()
        {
            return (host.ShowNavigationArrow.Value && personalTarget != null ? 1 : 0)
                + (host.ShowNavigationArrow.Value && host.ShareMarkers.Value && targets.Shared != null ? 1 : 0)
                + (host.ShowCreatureSearchArrow.Value && creatureSearch.Ready && creatureSearch.Target != null ? 1 : 0);
        }

        /// <summary>
        /// The prefix sets creature search arrow labels apart from navigation labels.
        /// </summary>
        private string SearchName(MarkerRecord record) { return "[Search] " + tracking.Name(record); }

        internal void DrawNavigation(Minimap map)
        {
            // The shared pin is reconciled with the current targets and map before anything is
            // drawn.
            EnsureSharedWaypoint(map);
            if (map != null && waypointPin?.m_iconElement != null)
            {
                // The personal pin's tint depends on whether the shared target occupies the same
                // point.
                waypointPin.m_iconElement.color = TargetHighlight.Tint(true, SharedUsesPersonalPoint);
                // Pins follow the large-map or small-map setting for the map's current mode.
                bool visible = host.Enabled.Value &&
                    (map.m_mode == Minimap.MapMode.Large ? host.LargeMap.Value : host.SmallMap.Value);
                if (waypointPin.m_uiElement != null) waypointPin.m_uiElement.gameObject.SetActive(visible);
            }
            // Overlays receive null while the feature is disabled or window input is blocked,
            // which hides them.
            navigation.Apply(map, host.Enabled.Value && !host.Window.InputBlocked ? personalTarget : null, tracking.Name, false, false);
            if (map != null && sharedWaypointPin?.m_iconElement != null)
            {
                sharedWaypointPin.m_iconElement.color = new Color(0.35f, 0.85f, 1f);
                bool visible = host.Enabled.Value && host.ShareMarkers.Value &&
                    (map.m_mode == Minimap.MapMode.Large ? host.LargeMap.Value : host.SmallMap.Value);
                if (sharedWaypointPin.m_uiElement != null) sharedWaypointPin.m_uiElement.gameObject.SetActive(visible);
            }
            bool sharedVisible = host.Enabled.Value && host.ShareMarkers.Value && !host.Window.InputBlocked;
            sharedNavigation.Apply(map, sharedVisible ? targets.Shared : null, tracking.Name, true, personalTarget != null);
            bool navigationHudVisible = host.Enabled.Value && host.ShowNavigationArrow.Value && !host.Window.InputBlocked;
            bool creatureHudVisible = host.Enabled.Value && host.ShowCreatureSearchArrow.Value && !host.Window.InputBlocked;
            // Rows are handed out top-down as personal, shared, then creature. A row is used only
            // when that arrow actually shows, so hidden arrows leave no gap.
            int arrows = ArrowCount(); int row = 0;
            navigationHud.Apply(Minimap.instance, navigationHudVisible ? personalTarget : null, tracking.Name, false, false, row, arrows);
            if (navigationHudVisible && personalTarget != null) row++;
            sharedNavigationHud.Apply(Minimap.instance, navigationHudVisible && sharedVisible ? targets.Shared : null, tracking.Name, true, false, row, arrows);
            if (navigationHudVisible && sharedVisible && targets.Shared != null) row++;
            creatureSearchHud.Apply(Minimap.instance, creatureHudVisible && creatureSearch.Ready
                ? creatureSearch.Target : null, SearchName, false, true, row, arrows);
        }

        internal void Locate(MarkerRecord record)
        {
            Minimap map = Minimap.instance;
            if (map == null || Player.m_localPlayer == null) return;
            // Selecting first makes the record the personal target, and the window closes so the
            // map is visible.
            Select(record);
            host.Window.Close();
            // Pan the large map to the entry; mode changes to large if needed.
            map.SetMapMode(Minimap.MapMode.Large);
            // Sets the private map offset relative to the player, then centres on the record; both
            // go through reflection.
            AccessTools.Field(typeof(Minimap), "m_mapOffset")
                .SetValue(map, record.position - Player.m_localPlayer.transform.position);
            AccessTools.Method(typeof(Minimap), "CenterMap")
                .Invoke(map, new object[] { record.position });
            tracking.RequestPinRefresh();
        }

        internal void Reset()
        {
            // Tears down all search, target, pin, notification and overlay state directly. Unlike
            // ClearTarget, it does not report back to Tracking.
            discoverySearch.Reset();
            RemoveWaypoint();
            RemoveSharedWaypoint(); targets.ClearShared(); sharedObject = null; sharedObjectId = sharedObjectType = null;
            personalTarget = null; creatureSearch.Reset(); nextCreatureSearch = 0f;
            pointTarget = playerTarget = false; playerTargetId = default(ZDOID); publicPlayers.Clear();
            notifications.Clear(); notificationHud.Dispose(); navigation.Dispose();
            navigationHud.Dispose(); sharedNavigation.Dispose();
            sharedNavigationHud.Dispose(); creatureSearchHud.Dispose();
        }
    }
}
