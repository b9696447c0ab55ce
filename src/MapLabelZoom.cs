namespace MapTracker;

// One predicate is shared by native icons, cluster badges, and fixed text so their zoom handoffs cannot drift apart.
internal static class MapLabelZoom
{
    internal static bool Visible(float zoom, float minimum, float nativeThreshold)
    {
        // With minimum 0.01 and a native threshold of 0.05, labels show only at zoom 0.025 or
        // below.
        return zoom <= System.Math.Min(nativeThreshold, minimum * 2.5f);
    }
}
