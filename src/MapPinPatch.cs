using HarmonyLib;

namespace MapTracker
{
    // Restyles MapTracker pins each time the game's minimap rebuilds and places its pins.
    [HarmonyPatch(typeof(Minimap), "UpdatePins")]
    internal static class MapPinPatch
    {
        /// <summary>Stale shared-pin masks are released before the native rebuild.</summary>
        private static void Prefix() => Plugin.Instance?.Tracking?.PrepareSharedPins();
        /// <summary>Newly spawned pins are styled before they are drawn.</summary>
        private static void Postfix() => Plugin.Instance?.Tracking?.StylePins();
    }
}
