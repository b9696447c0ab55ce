/*
 * Places native large-map pin names without overlaps. Apply clears every record's shown flag, then
 * gathers visible named pins inside the map image and sorts them with NameOrder. It builds two
 * screen boxes for each pin and lets the shared two-anchor selection pick one box or none. Each
 * chosen name is then moved to the center of its box with LabelLeader.Move. Preferred text sizes
 * are cached per text object and measured again only when the name, font size or style changes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MapTracker;

// Native large-map labels stay on their native pins, with two comparably close anchors.
internal sealed class LargeMapLabelLayout
{
    private readonly List<LabelBox> boxes = new();
    private readonly List<LabelBox> alternatives = new();
    private readonly List<Candidate> candidates = new();
    private readonly LabelLayout.TwoAnchorSelection selection = new();
    /// <summary>
    /// ConditionalWeakTable does not keep its text keys alive, so measurements of destroyed labels
    /// need no explicit removal.
    /// </summary>
    private readonly ConditionalWeakTable<TMP_Text, Measure> measurements = new();

    private sealed class Measure
    {
        internal string Name;
        internal float FontSize;
        internal Vector2 Size;
    }

    internal void Apply(IEnumerable<MarkerRecord> records, Minimap map, Plugin host)
    {
        // The flag is cleared before the early return, so a record left out for any reason reports
        // its name as hidden.
        foreach (var record in records) record.largeNameShown = false;
        if (map.m_mode != Minimap.MapMode.Large || !host.LargeMap.Value || !host.Enabled.Value ||
            host.HideLargeMapNames.Value || !MapLabelZoom.Visible(map.LargeZoom, map.m_minZoom, map.m_showNamesZoom))
            return;

        var canvas = map.m_mapImageLarge.GetComponentInParent<Canvas>()?.rootCanvas;
        // Overlay canvases use a null camera in RectTransformUtility conversions.
        var camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        var scale = canvas != null ? canvas.scaleFactor : 1f;
        var player = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
        candidates.Clear();
        foreach (var record in records)
        {
            if (record.nameGroupFollower) continue;
            if (record.pin?.m_uiElement == null || !record.pin.m_uiElement.gameObject.activeInHierarchy) continue;
            var data = record.pin.m_NamePinData;
            if (data?.PinNameText == null || data.PinNameGameObject == null) continue;
            var point = RectTransformUtility.WorldToScreenPoint(camera, record.pin.m_uiElement.position);
            if (!RectTransformUtility.RectangleContainsScreenPoint(map.m_mapImageLarge.rectTransform, point, camera)) continue;
            candidates.Add(new Candidate
            {
                Record = record,
                Target = host.Tracking.Discoveries.IsNavigationTarget(record),
                Portal = record.entry.category == "Portals",
                Distance = Tracking.NearbyNameDistance(record, player),
                Id = record.id
            });
        }
        candidates.Sort((a, b) => NameOrder(a.Target, a.Portal, a.Distance, a.Id, b.Target, b.Portal, b.Distance, b.Id));

        boxes.Clear();
        alternatives.Clear();
        var safe = MarkerPresentation.MapArea(map.m_mapImageLarge.rectTransform, camera);
        for (var i = 0; i < candidates.Count; i++)
        {
            var record = candidates[i].Record;
            var pin = record.pin;
            // Pin placement and label measurement stay native; only the final name position is relocated.
            pin.m_NamePinData.PinNameRectTransform.anchoredPosition = pin.m_uiElement.anchoredPosition;
            var text = pin.m_NamePinData.PinNameText;
            var changed = NameTextStyle.Apply(
                text,
                record.entry.creature ? host.CreatureNameSize.Value : host.ObjectNameSize.Value,
                false);
            var cached = measurements.GetValue(text, _ => new Measure());
            // The style flag forces a new measurement even when the text and font size compare
            // equal.
            if (cached.Name != text.text || cached.FontSize != text.fontSize || changed)
            {
                cached.Name = text.text;
                cached.FontSize = text.fontSize;
                cached.Size = text.GetPreferredValues(text.text);
            }
            var size = cached.Size;
            var rect = text.rectTransform;
            var local = (Vector3)rect.rect.center;
            if (record.nameGroupMembers != null)
            {
                // Native text updates can reset its position after this pass; keep deliberate members anchored to the pin center.
                var center = RectTransformUtility.WorldToScreenPoint(camera, rect.TransformPoint(local));
                LabelLeader.Move(pin.m_NamePinData.PinNameRectTransform, camera, record.nameGroupScreen - center);
            }
            // Opposite corners of the preferred-size box around the text center are converted to
            // screen points. Min and Abs keep the width and height positive when an axis is
            // flipped. Example: an 80x20 name centered at (100,200) gives the box (60,190,80,20).
            var a = RectTransformUtility.WorldToScreenPoint(camera, rect.TransformPoint(local - new Vector3(size.x * 0.5f, size.y * 0.5f)));
            var b = RectTransformUtility.WorldToScreenPoint(camera, rect.TransformPoint(local + new Vector3(size.x * 0.5f, size.y * 0.5f)));
            var primary = new LabelBox(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Abs(b.x - a.x), Mathf.Abs(b.y - a.y));
            var icon = MarkerPresentation.MapArea(pin.m_uiElement, camera);
            // The alternative box keeps the primary's X and size and starts 5 scaled pixels past
            // the icon's far Y edge.
            var second = new LabelBox(primary.X, icon.Y + icon.Height + 5 * scale, primary.Width, primary.Height);
            // Group members have only one position, so both choices are the same box.
            if (record.nameGroupMembers != null) second = primary;
            var isPortal = record.entry.category == "Portals";
            // Portals swap the two boxes, so their preferred spot is the one by the icon.
            boxes.Add(isPortal ? second : primary);
            alternatives.Add(isPortal ? primary : second);
        }

        // The selection returns one index per candidate. A negative index hides the name, 0 uses
        // the box in boxes, and any other value uses the alternative. 4*scale is passed as a
        // spacing value.
        var indexes = selection.Choose(boxes, alternatives, safe,
            MarkerPresentation.PlayerArea(map, true, camera, scale), 4 * scale);
        for (var i = 0; i < candidates.Count; i++)
        {
            var record = candidates[i].Record;
            record.largeNameShown = indexes[i] >= 0;
            if (!record.largeNameShown) continue;
            // PinNameRectTransform is the anchor itself, so the safe rectangle's center is the target.
            var box = indexes[i] == 0 ? boxes[i] : alternatives[i];
            var name = record.pin.m_NamePinData.PinNameText;
            var anchor = RectTransformUtility.WorldToScreenPoint(camera,
                name.rectTransform.TransformPoint(name.rectTransform.rect.center));
            // Example: a text centered at (100,200) with a chosen box (60,230,80,20) moves by
            // (0,40).
            var delta = new Vector2(box.X + box.Width * 0.5f, box.Y + box.Height * 0.5f) - anchor;
            LabelLeader.Move(record.pin.m_NamePinData.PinNameRectTransform, camera, delta);
        }
    }

    /// <summary>
    /// Targets come before non-targets, because comparing b with a sorts true first. Portals come
    /// next, and ties fall back to MarkerPresentation.NameOrder.
    /// </summary>
    internal static int NameOrder(bool aTarget, bool aPortal, float aDistance, string aId,
        bool bTarget, bool bPortal, float bDistance, string bId)
    {
        var result = bTarget.CompareTo(aTarget);
        if (result == 0) result = bPortal.CompareTo(aPortal);
        if (result == 0) return MarkerPresentation.NameOrder(aTarget, aDistance, aId, bTarget, bDistance, bId);
        return result;
    }

    private struct Candidate
    {
        internal MarkerRecord Record;
        internal bool Target;
        internal bool Portal;
        internal float Distance;
        internal string Id;
    }
}
