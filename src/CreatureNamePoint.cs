namespace MapTracker;

// One creature name for CreatureNameGroupMath: world position for grouping, screen position and count for centring.
internal sealed class CreatureNamePoint
{
    internal float WorldX, WorldZ, ScreenX, ScreenY;
    internal int Count;
    internal string Kind;
}
