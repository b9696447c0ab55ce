// Stand-in for HarmonyX's UnpatchSelf (BepInEx ships HarmonyX; Lib.Harmony lacks this extension).
namespace HarmonyLib
{
    public static class HarmonyCompat
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
