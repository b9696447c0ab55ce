/*
 * Visibility rules for creature markers: heads show when icons are on and, on the large map, only
 * when MapLabelZoom.Visible allows the zoom; names show within a maximum distance, 30 by default.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MapTracker
{
    internal static class CreatureDisplay
    {
        internal static bool ShowHead(bool large, float distance, float zoom, float minimum, float nativeThreshold, bool iconsEnabled = true) {
            return iconsEnabled && (!large || MapLabelZoom.Visible(zoom, minimum, nativeThreshold));
        }
        internal static bool ShowNearbyName(float distance, float maximum = 30f) { return distance <= maximum; }
    }
}
