using HarmonyLib;

namespace MapTracker
{
    // A used dungeon entrance marks its dungeon visited once the player is inside.
    [HarmonyPatch(typeof(Teleport), "Interact")]
    internal static class DungeonEntryPatch
    {
        private static void Postfix(Teleport __instance, bool __result)
        { if (__result) Plugin.Instance?.Tracking?.Enter(__instance); }
    }
}
