namespace MapTracker
{
    internal static class DiscoveryNotification
    {
        /// <summary>
        /// Whether a first local detection gets a card: a dungeon entrance with New dungeons on, or
        /// a type chosen with Notify. Creatures get theirs from the creature search; dropped items
        /// and shared records get none.
        /// </summary>
        internal static bool Allowed(MarkerRecord record, bool notifyDungeons, bool typeSelected) =>
            record?.entry != null && !record.shared && !record.entry.creature && record.entry.category != "Dropped items" &&
            (notifyDungeons && record.entry.dungeon || typeSelected);
    }
}
