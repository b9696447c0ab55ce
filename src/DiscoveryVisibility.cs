/*
 * Decides whether a marker is displayed. Dungeon and portal markers are kept by default.
 */
namespace MapTracker
{
    internal static class DiscoveryVisibility
    {
        internal static bool KeepByDefault(bool dungeon, string category) { return dungeon || category == "Portals"; }
        internal static bool ShowSight(bool keep, bool seen, bool remoteOnly, bool remoteVisible = false) =>
            keep || !remoteOnly && seen || remoteVisible;
        /// <summary>
        /// A remotely visible marker always shows. Otherwise it needs local loading, must not be
        /// remote-only, and must lie within the radius; a radius of zero or less means no limit.
        /// </summary>
        internal static bool Show(bool keep, bool loadedLocally, bool remoteOnly, float radius, float distance,
            bool remoteVisible = false) =>
            keep || remoteVisible || loadedLocally && !remoteOnly && (radius <= 0f || distance <= radius);
    }
}
