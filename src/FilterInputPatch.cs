using HarmonyLib;

namespace MapTracker
{
    // Blocks player input while the filter window or the sharing dialog is open.
    [HarmonyPatch(typeof(Player), "TakeInput")]
    internal static class FilterInputPatch
    {
        /// <summary>
        /// Forces false only while blocked; otherwise the game's result stands. Null-conditionals
        /// keep this inert before the plugin or window exists.
        /// </summary>
        private static void Postfix(ref bool __result)
        { if (Plugin.Instance?.Window?.InputBlocked == true) __result = false; }
    }
    // Reports a visible text input while the filter window or the sharing dialog is open.
    [HarmonyPatch(typeof(TextInput), "IsVisible")]
    internal static class FilterCursorPatch
    {
        /// <summary>
        /// Forced true only while blocked; otherwise the original result is kept.
        /// </summary>
        private static void Postfix(ref bool __result)
        { if (Plugin.Instance?.Window?.InputBlocked == true) __result = true; }
    }
}
