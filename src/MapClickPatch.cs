using HarmonyLib;
using UnityEngine;

namespace MapTracker
{
    // Large-map clicks reach MapTracker markers and the mouse navigation bindings first.
    [HarmonyPatch(typeof(Minimap))]
    internal static class MapClickPatch
    {
        /// <summary>Toggles or expands the marker under the pointer; Alt bindings select or share.</summary>
        [HarmonyPatch("OnMapLeftClick"), HarmonyPrefix]
        private static bool LeftClick() => Click(KeyCode.Mouse0, true);
        /// <summary>Cancels the target or hides the portal under the pointer.</summary>
        [HarmonyPatch("OnMapRightClick"), HarmonyPrefix]
        private static bool RightClick() => Click(KeyCode.Mouse1, false, true);
        /// <summary>Shares or selects what is under the pointer when a binding matches; otherwise the game acts.</summary>
        [HarmonyPatch("OnMapMiddleClick"), HarmonyPrefix]
        private static bool MiddleClick()
        {
            Tracking tracking = Plugin.Instance?.Tracking;
            if (tracking == null) return true;
            bool bound = tracking.ShareNavigationMouse(KeyCode.Mouse2) || tracking.NavigationMouse(KeyCode.Mouse2);
            return !bound || Click(KeyCode.Mouse2, false);
        }

        // A true result lets the click continue to the game's map.
        private static bool Click(KeyCode button, bool toggle, bool cancel = false)
        {
            Tracking tracking = Plugin.Instance?.Tracking;
            if (tracking == null) return true;
            bool share = tracking.ShareNavigationMouse(button), select = !share && tracking.NavigationMouse(button);
            // A select binding on any button is a select click.
            return tracking.MapClick(toggle || select, select, cancel, share, cancel);
        }
    }
}
