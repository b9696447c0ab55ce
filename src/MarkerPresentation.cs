/*
 * Helpers for map markers and labels: a name sort order, screen-space boxes for the map area and
 * the player marker, an on-map test, and a distance test that keeps shown items a little longer.
 */
using System;
using UnityEngine;

namespace MapTracker
{
    internal static class MarkerPresentation
    {
        /// <summary>
        /// Navigation targets sort first, because true compares above false; then nearer distances;
        /// then ordinal id, so equal entries still get a fixed order.
        /// </summary>
        internal static int NameOrder(bool aTarget, float aDistance, string aId, bool bTarget, float bDistance, string bId)
        {
            int result = bTarget.CompareTo(aTarget);
            if (result == 0) result = aDistance.CompareTo(bDistance);
            return result == 0 ? StringComparer.Ordinal.Compare(aId, bId) : result;
        }

        internal static LabelBox MapArea(RectTransform area, Camera camera)
        {
            var min = RectTransformUtility.WorldToScreenPoint(camera, area.TransformPoint(area.rect.min));
            var max = RectTransformUtility.WorldToScreenPoint(camera, area.TransformPoint(area.rect.max));
            // Min and Abs keep the box valid even when the transformed corners arrive swapped.
            return new LabelBox(Mathf.Min(min.x, max.x), Mathf.Min(min.y, max.y), Mathf.Abs(max.x - min.x), Mathf.Abs(max.y - min.y));
        }

        /// <summary>
        /// Adds hysteresis: with maximum 100 and margin 10, an item already shown at distance 105
        /// stays, while a new one at 105 is rejected.
        /// </summary>
        internal static bool Nearby(bool previouslyShown, float distance, int maximum, int margin)
        {
            return distance <= maximum + (previouslyShown ? margin : 0);
        }

        internal static bool OnMap(RectTransform area, Camera camera, RectTransform marker)
        {
            return RectTransformUtility.RectangleContainsScreenPoint(area, RectTransformUtility.WorldToScreenPoint(camera, marker.position), camera);
        }

        internal static LabelBox PlayerArea(Minimap map, bool large, Camera camera, float scale)
        {
            var marker = large ? map.m_largeMarker : map.m_smallMarker;
            // Without a player marker the box is centered far off-screen, so it overlaps nothing.
            var center = marker != null ? RectTransformUtility.WorldToScreenPoint(camera, marker.position) : new Vector2(-10000f, -10000f);
            float size = 20f * scale;
            return new LabelBox(center.x - size, center.y - size, size * 2f, size * 2f);
        }
    }
}
