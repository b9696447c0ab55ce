using HarmonyLib;

namespace MapTracker
{
    // Opening the charred fortress chest marks the fortress visited.
    [HarmonyPatch(typeof(Container), "Interact")]
    internal static class FortressChestPatch
    {
        private static void Postfix(Container __instance, bool __result)
        { if (__result) Plugin.Instance?.Tracking?.CharredChestOpened(__instance); }
    }
}
