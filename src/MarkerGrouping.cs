/*
 * Groups overlapping map markers into clusters by their on-screen boxes and hides every member but
 * the first, which shows a count badge; a selected cluster on the large map is instead shown in
 * full, with a tooltip listing its members. Apply runs first each update. It filters the records,
 * rebuilds clusters at most every 0.2 s unless an input changes, and sets the group, groupHidden
 * and tooltipMembers state that DrawTooltip and UpdateNames read afterwards. MarkerLifetime
 * decides whether a record still owns its id in the record dictionary, and removes or marks
 * records whose objects were destroyed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace MapTracker
{
    internal sealed class MarkerGrouping : IDisposable
    {
        /// <summary>
        /// Cluster results are indices into this list, so it must not change between a rebuild and
        /// the mapping of indices back to records.
        /// </summary>
        private readonly List<MarkerRecord> eligible = new List<MarkerRecord>();
        private readonly List<ClusterPoint> points = new List<ClusterPoint>();
        /// <summary>
        /// Records that passed this frame's filter; a cached group with a member outside this set
        /// is stale.
        /// </summary>
        private readonly HashSet<MarkerRecord> visible = new HashSet<MarkerRecord>();
        /// <summary>
        /// Representatives that showed a badge this frame; ApplyVisibility hides the badge on every
        /// other record.
        /// </summary>
        private readonly HashSet<MarkerRecord> badgeOwners = new HashSet<MarkerRecord>();
        private GameObject tooltip; private TextMeshProUGUI tooltipText; private Sprite tooltipFrame; private List<List<MarkerRecord>> cachedGroups = new List<List<MarkerRecord>>();
        /// <summary>
        /// The previous* fields hold the inputs of the last rebuild; a difference in any of them
        /// forces an early rebuild.
        /// </summary>
        private float nextBuild; private int previousCount = -1; private float previousZoom, previousScale;
        private readonly GroupTooltipLayout.Placement tooltipPlacement = new GroupTooltipLayout.Placement();
        /// <summary>
        /// selectedGroup holds the id of the expanded group's representative, so the selection
        /// follows that record across rebuilds; tooltipMembers is cleared and set again on each
        /// Apply.
        /// </summary>
        private Minimap.MapMode previousMode; private string selectedGroup; private List<MarkerRecord> tooltipMembers;
        /// <summary>
        /// tooltipGeometry is a hash of everything that affects tooltip placement; while it stays
        /// equal the placer keeps its previous result.
        /// </summary>
        private int previousMinimum, previousDistance; private int? tooltipGeometry; private readonly List<LabelBox> tooltipObstacles = new List<LabelBox>(); private readonly Vector3[] tooltipCorners = new Vector3[4];
        internal void Invalidate() { nextBuild = 0f; previousCount = -1; }
        /// <summary>
        /// Clicking the already selected representative clears the selection; clicking another
        /// selects it, and the placement restarts in both cases.
        /// </summary>
        internal void Toggle(MarkerRecord representative) { selectedGroup = selectedGroup == representative.id ? null : representative.id; tooltipPlacement.Reset(); tooltipGeometry = null; }
        internal void Close() { selectedGroup = null; tooltipMembers = null; tooltipGeometry = null; tooltipPlacement.Reset(); if (tooltip != null) tooltip.SetActive(false); }
        internal bool IsExpanded(MarkerRecord record) { return selectedGroup == record.id; }
        internal bool ShowsDetails(MarkerRecord record) { return tooltip != null && tooltip.activeInHierarchy && tooltipMembers != null && tooltipMembers.Contains(record); }
        /// <summary>
        /// Only the large map can expand a group or show the tooltip; on the small map grouping
        /// still hides members and shows badges.
        /// </summary>
        internal void Apply(IEnumerable<MarkerRecord> records, Minimap map, Plugin host, Func<MarkerRecord,string> name)
        {
            eligible.Clear(); visible.Clear(); badgeOwners.Clear(); tooltipMembers = null;
            if (map.m_mode != Minimap.MapMode.Large || host.Window.InputBlocked) Close();
            // Resets group state on every record, then admits only markers with a UI element that
            // are on the map, not favorites, not the navigation target, and allowed by the
            // grouping, creature and plant settings.
            foreach (var record in records) { record.group = null; record.groupHidden = false; if (record.pin?.m_uiElement == null || !record.onMap || record.favorite || host.Tracking.Discoveries.IsNavigationTarget(record) || !host.GroupMarkers.Value) continue; if (record.entry.creature && !host.GroupCreatures.Value) continue; if (BuiltInFilterPresets.IsPlantMarker(record.entry) && !host.GroupPlants.Value) continue; eligible.Add(record); visible.Add(record); }
            // Below the threshold nothing is grouped, but ApplyVisibility still runs so markers
            // hidden by an earlier grouping reappear.
            if (!host.GroupMarkers.Value || eligible.Count < host.GroupThreshold.Value) { previousCount = -1; Close(); ApplyVisibility(records); return; }
            var parent = map.m_largeRoot.GetComponentInParent<Canvas>(); float scale = parent?.rootCanvas.scaleFactor ?? 1f;
            // The camera stays null for overlay canvases, which is what the screen-point
            // conversions expect in that mode.
            var canvas = map.m_largeRoot.GetComponentInParent<Canvas>()?.rootCanvas; var camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            float zoom = map.m_mode == Minimap.MapMode.Large ? map.LargeZoom : map.SmallZoom;
            if (Time.realtimeSinceStartup >= nextBuild || previousCount != eligible.Count || previousMode != map.m_mode || previousZoom != zoom || previousScale != scale || previousMinimum != host.GroupThreshold.Value || previousDistance != host.GroupDistance.Value)
            {
                points.Clear();
                // The kind string joins type, collection, visit and completion state, and for
                // creatures the level and icon color; portals share one kind regardless of type.
                // Half extents come from the icon's screen rectangle, widened by the outline
                // thickness times scale when outlined creature icons are drawn.
                foreach (var record in eligible) { var screen = RectTransformUtility.WorldToScreenPoint(camera, record.pin.m_uiElement.position); string kind = record.entry.category == "Portals" ? "Portals" : record.type; kind += ":" + record.collected + ":" + record.visited + ":" + record.completed; if (record.entry.creature) kind += ":" + (record.shared ? record.creatureLevel : record.character != null ? record.character.GetLevel() : 1) + ":" + record.pin.m_iconElement.color; var area = record.pin.m_uiElement; var min = RectTransformUtility.WorldToScreenPoint(camera, area.TransformPoint(area.rect.min)); var max = RectTransformUtility.WorldToScreenPoint(camera, area.TransformPoint(area.rect.max)); bool creatureIcon = map.m_mode == Minimap.MapMode.Large ? host.CreatureIcons.Value : host.MinimapCreatureIcons.Value; float contour = record.entry.creature && creatureIcon && host.ContrastCreatureIcons.Value && (map.m_mode != Minimap.MapMode.Large || MapLabelZoom.Visible(map.LargeZoom, map.m_minZoom, map.m_showNamesZoom)) ? host.CreatureOutlineThickness.Value * scale : 0f; points.Add(new ClusterPoint { X = screen.x, Y = screen.y, Kind = kind, WorldX = record.pin.m_pos.x, WorldZ = record.pin.m_pos.z, HalfWidth = Mathf.Abs(max.x - min.x) * 0.5f + contour, HalfHeight = Mathf.Abs(max.y - min.y) * 0.5f + contour }); }
                // The spacing argument scales with the canvas but is clamped: scale 0.1 still
                // gives 3 × 0.25 = 0.75. Index lists are mapped back to records through eligible.
                cachedGroups = ClusterMath.BuildOverlapping(points, 3f * Mathf.Max(scale, .25f), host.GroupThreshold.Value, host.GroupDistance.Value).Select(indices => indices.Select(i => eligible[i]).ToList()).ToList(); nextBuild = Time.realtimeSinceStartup + 0.2f; previousCount = eligible.Count; previousMode = map.m_mode; previousZoom = zoom; previousMinimum = host.GroupThreshold.Value; previousScale = scale; previousDistance = host.GroupDistance.Value;
            }
            bool expandedVisible = false;
            foreach (var members in cachedGroups)
            {
                // A member that left the eligible set invalidates this group; zeroing nextBuild
                // makes the next Apply rebuild, and the group is skipped for now.
                if (members.Any(member => !visible.Contains(member))) { nextBuild = 0f; continue; }
                // The representative is the first member; its current anchored position is written
                // back and copied to its name label below, keeping the label on the icon.
                var representative = members[0]; var anchored = representative.pin.m_uiElement.anchoredPosition; representative.group = members; representative.pin.m_uiElement.anchoredPosition = anchored;
                if (representative.pin.m_NamePinData != null && representative.pin.m_NamePinData.PinNameRectTransform != null)
                    representative.pin.m_NamePinData.PinNameRectTransform.anchoredPosition = anchored;
                if (representative.badge == null) representative.badge = new ClusterBadge(); representative.badge.Show(representative.pin.m_uiElement, map, members.Count); badgeOwners.Add(representative);
                // The other members stay visible only while this group is the selected one on the
                // large map.
                foreach (var member in members.Skip(1)) if (selectedGroup != representative.id || map.m_mode != Minimap.MapMode.Large) member.groupHidden = true;
                if (selectedGroup == representative.id && !host.Window.InputBlocked && map.m_mode == Minimap.MapMode.Large) { expandedVisible = true; tooltipMembers = members; }
            }
            // When the selected group was not found, for example after a split or a switch to the
            // small map, the selection and tooltip are cleared before visibility is applied.
            if (!expandedVisible) Close(); ApplyVisibility(records);
        }
        /// <summary>
        /// A marker is active only when it is on the map and not hidden by a group; SetActive is
        /// called only on a change.
        /// </summary>
        private void ApplyVisibility(IEnumerable<MarkerRecord> records) { foreach (var record in records) { if (!badgeOwners.Contains(record)) record.badge?.Hide(); var element = record.pin?.m_uiElement; bool active = record.onMap && !record.groupHidden; if (element != null && element.gameObject.activeSelf != active) element.gameObject.SetActive(active); } }
        internal void DrawTooltip(Minimap map, Plugin host, Func<MarkerRecord,string> name)
        {
            // tooltipMembers is set only by Apply, so this draws nothing unless Apply ran first
            // and found the selected group.
            if (tooltipMembers == null || tooltipMembers.Count == 0 || map.m_mode != Minimap.MapMode.Large) { if (tooltip != null) tooltip.SetActive(false); return; }
            var canvas = map.m_largeRoot.GetComponentInParent<Canvas>()?.rootCanvas; var camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null; var representative = tooltipMembers[0].pin?.m_uiElement;
            if (representative == null) { Close(); return; } var screen = RectTransformUtility.WorldToScreenPoint(camera, representative.position); ShowTooltip(map, host, tooltipMembers, screen, name);
        }
        internal void UpdateNames(IEnumerable<MarkerRecord> records, Func<MarkerRecord,string> name)
        {
            foreach (var record in records)
            {
                var text = record.pin?.m_NamePinData?.PinNameText; if (text == null || record.pin.m_uiElement == null || !record.pin.m_uiElement.gameObject.activeInHierarchy) continue;
                // A record with nameGroupMembers keeps its prepared caption; a representative gets
                // its member count appended, such as " ×5" for five members.
                string value = record.nameGroupMembers != null ? record.nameGroupCaption : name(record) + (record.group != null ? " ×" + record.group.Count : "");
                if (text.text != value) text.text = value;
            }
        }
        private void ShowTooltip(Minimap map, Plugin host, List<MarkerRecord> members, Vector2 screen, Func<MarkerRecord,string> name)
        {
            var owner = map.m_largeRoot.transform;
            if (tooltip == null)
            {
                // The tooltip is built once and parented under the large map root, on that root's
                // layer.
                tooltip = new GameObject("MapTrackerGroupTooltip", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image)); tooltip.layer = owner.gameObject.layer; tooltip.transform.SetParent(owner, false);
                var background = tooltip.GetComponent<Image>(); background.color = new Color(0.10f, 0.07f, 0.04f, 1f); background.raycastTarget = false;
                var frameObject = new GameObject("WoodFrame", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image)); frameObject.layer = tooltip.layer; frameObject.transform.SetParent(tooltip.transform, false); var frameRect = (RectTransform)frameObject.transform; frameRect.anchorMin = Vector2.zero; frameRect.anchorMax = Vector2.one; frameRect.offsetMin = frameRect.offsetMax = Vector2.zero;
                // Atlases named "UIAtlas" sort first, since true orders above false; the search
                // stops at the first atlas that holds the frame sprite.
                foreach (var atlas in Resources.FindObjectsOfTypeAll<UnityEngine.U2D.SpriteAtlas>().OrderByDescending(a => a.name == "UIAtlas")) { tooltipFrame = atlas.GetSprite("woodpanel_trophys"); if (tooltipFrame != null) break; }
                var frameImage = frameObject.GetComponent<Image>(); frameImage.sprite = tooltipFrame; frameImage.type = Image.Type.Sliced; frameImage.raycastTarget = false; frameImage.material = Resources.FindObjectsOfTypeAll<Material>().FirstOrDefault(m => m.name == "litpanel");
                tooltipText = NativeMapText.Create("Text", tooltip.transform, map); tooltipText.fontSize = 16f; tooltipText.richText = false; tooltipText.raycastTarget = false; tooltipText.enableAutoSizing = false; tooltipText.textWrappingMode = TMPro.TextWrappingModes.NoWrap; tooltipText.overflowMode = TMPro.TextOverflowModes.Overflow; tooltipText.color = new Color(1f, 0.86f, 0.63f); tooltipText.rectTransform.anchorMin = Vector2.zero; tooltipText.rectTransform.anchorMax = Vector2.one; tooltipText.rectTransform.offsetMin = new Vector2(18f, 16f); tooltipText.rectTransform.offsetMax = new Vector2(-18f, -16f);
            }
            // Names are deduplicated and capped at 12; with more than 12 members an ellipsis line
            // follows. Moving the tooltip to the last sibling draws it above the markers.
            tooltip.transform.SetAsLastSibling(); var names = members.Select(name).Distinct().Take(12).ToList(); var text = Plugin.Text("Объектов: ", "Objects: ") + members.Count + "\n" + string.Join("\n", names.ToArray()) + (members.Count > 12 ? "\n…" : ""); if (tooltipText.text != text) tooltipText.text = text;
            // Each name line, the count line and the ellipsis line take 24 units, plus 36 for
            // padding: three names give 24*4+36 = 132.
            var rect = (RectTransform)tooltip.transform; float height = 24 * (names.Count + 1 + (members.Count > 12 ? 1 : 0)) + 36; rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(.5f, .5f);
            var parent = owner as RectTransform; var parentCanvas = owner.GetComponentInParent<Canvas>()?.rootCanvas; var parentCamera = parentCanvas != null && parentCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? parentCanvas.worldCamera : null;
            // The tooltip is positioned in the parent's local space; if the screen point cannot be
            // converted it is hidden.
            Vector2 local; if (parent == null || !RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, screen, parentCamera, out local)) { tooltip.SetActive(false); return; }
            // The hash mixes zoom, parent size, both name sizes and each member's id, position and
            // name, with the object name size shifted left by 8 bits first.
            int geometry = map.LargeZoom.GetHashCode() ^ parent.rect.GetHashCode() ^ host.CreatureNameSize.Value ^ host.ObjectNameSize.Value << 8; foreach (var record in members) geometry += record.id.GetHashCode() * 397 ^ record.position.GetHashCode() ^ name(record).GetHashCode();
            if (tooltipGeometry != geometry) { tooltipPlacement.Reset(); tooltipGeometry = geometry; }
            // Each member's icon, and its name label sized to the text it would show, become
            // obstacles; labels count even while hidden so an expanded name does not later overlap
            // the tooltip.
            tooltipObstacles.Clear(); foreach (var record in members) { ProtectTooltip(record.pin?.m_uiElement, parent); if (record.pin?.m_NamePinData?.PinNameText != null) { var label = record.pin.m_NamePinData.PinNameText; string value = name(record) + (record.group != null ? " ×" + record.group.Count : ""); ProtectTooltip(label.rectTransform, parent, label.GetPreferredValues(value), true); } }
            // Leaves a 12-unit margin on each side of the parent rectangle.
            var padded = new LabelBox(parent.rect.xMin + 12f, parent.rect.yMin + 12f, parent.rect.width - 24f, parent.rect.height - 24f); LabelBox placed;
            // Places a box 320 wide and of the computed height near the anchor point while
            // avoiding the obstacles; without a spot the tooltip is hidden.
            if (!tooltipPlacement.TryPlace(tooltipObstacles, padded, 320f, height, local.x, local.y, 20f, out placed, true)) { tooltip.SetActive(false); return; }
            // The placed box is given by its lower-left corner in the parent's rect space, and the
            // anchors sit at the parent's center, so the box center minus the parent center gives
            // the anchored position.
            rect.sizeDelta = new Vector2(placed.Width, placed.Height); rect.anchoredPosition = new Vector2(placed.X + placed.Width * .5f, placed.Y + placed.Height * .5f) - parent.rect.center; tooltip.SetActive(true);
        }
        private void ProtectTooltip(RectTransform element, RectTransform parent, Vector2? textSize = null, bool reserveHidden = false)
        { if (element == null || !reserveHidden && (!element.gameObject.activeInHierarchy || (element.GetComponent<CanvasGroup>()?.alpha ?? 1f) < .01f)) return; if (textSize != null) { var center = element.rect.center; var half = textSize.Value * .5f; tooltipCorners[0] = element.TransformPoint(new Vector3(center.x - half.x, center.y - half.y)); tooltipCorners[1] = element.TransformPoint(new Vector3(center.x - half.x, center.y + half.y)); tooltipCorners[2] = element.TransformPoint(new Vector3(center.x + half.x, center.y + half.y)); tooltipCorners[3] = element.TransformPoint(new Vector3(center.x + half.x, center.y - half.y)); } else element.GetWorldCorners(tooltipCorners); float left = float.MaxValue, bottom = float.MaxValue, right = float.MinValue, top = float.MinValue; foreach (var corner in tooltipCorners) { var local = parent.InverseTransformPoint(corner); left = Mathf.Min(left, local.x); bottom = Mathf.Min(bottom, local.y); right = Mathf.Max(right, local.x); top = Mathf.Max(top, local.y); } tooltipObstacles.Add(new LabelBox(left, bottom, right - left, top - bottom)); }
        public void Dispose()
        {
            // Destroying the tooltip also destroys its frame and text children.
            if (tooltip != null) UnityEngine.Object.Destroy(tooltip);
            if (tooltipFrame != null) UnityEngine.Object.Destroy(tooltipFrame);
            tooltipFrame = null; tooltip = null; tooltipText = null; cachedGroups.Clear();
            previousCount = -1; nextBuild = 0f; badgeOwners.Clear(); eligible.Clear(); visible.Clear(); Close();
        }
    }

    internal static class MarkerLifetime
    {
        /// <summary>
        /// A record is current only when the dictionary holds this same instance under its id, so a
        /// replaced or copied record with the same id is not.
        /// </summary>
        internal static bool Current(IDictionary<string, MarkerRecord> records, MarkerRecord record)
        { MarkerRecord owner; return record != null && !string.IsNullOrEmpty(record.id) && records.TryGetValue(record.id, out owner) && ReferenceEquals(owner, record); }
        /// <summary>
        /// The release callback runs even when the record no longer owns its id; only the
        /// dictionary entry is kept in that case.
        /// </summary>
        internal static bool Forget(IDictionary<string, MarkerRecord> records, MarkerRecord record, Action<MarkerRecord> release)
        { bool owned = Current(records, record); if (owned) records.Remove(record.id); release(record); return owned; }
        /// <summary>
        /// Dynamic records and portals are removed, but only portals report true; other records
        /// stay in the dictionary, marked collected and not live. An unknown id returns false.
        /// </summary>
        internal static bool Destroyed(IDictionary<string, MarkerRecord> records, string id, Action<MarkerRecord> removePin)
        { MarkerRecord record; if (!records.TryGetValue(id, out record)) return false; if (record.dynamic || record.entry?.category == "Portals") { Forget(records, record, removePin); return !record.dynamic; } record.collected = true; record.live = false; return true; }
        /// <summary>
        /// Keys are gathered into a list first so entries can be removed without changing the
        /// dictionary while it is enumerated.
        /// </summary>
        internal static bool RemoveDestroyedPortals(IDictionary<string, MarkerRecord> records, Action<MarkerRecord> removePin)
        { var ids = records.Where(kv => kv.Value.collected && kv.Value.entry?.category == "Portals").Select(kv => kv.Key).ToList(); foreach (var key in ids) { MarkerRecord record; if (records.TryGetValue(key, out record)) Forget(records, record, removePin); } return ids.Count != 0; }
    }
}
