using System.Collections;
using System.Collections.Generic;

namespace MapTracker
{
    /// <summary>
    /// The player's own static discoveries offered for sharing: dungeons and portals first, then the
    /// rest. Membership is by reference; each change costs O(1) (removal swaps in the last record).
    /// </summary>
    internal sealed class DiscoveryRoster : IReadOnlyList<MarkerRecord>
    {
        private readonly List<MarkerRecord> first = new List<MarkerRecord>(), rest = new List<MarkerRecord>();
        /// <summary>Index in first, or -1 - index in rest.</summary>
        private readonly Dictionary<MarkerRecord, int> slots = new Dictionary<MarkerRecord, int>();

        public int Count => first.Count + rest.Count;
        public MarkerRecord this[int index] => index < first.Count ? first[index] : rest[index - first.Count];

        /// <summary>
        /// Keeps the record while it qualifies as in Tracking.ContainsDiscovery: not dynamic, not
        /// shared, its entry trackable. Retired-portal copies qualify the same way.
        /// </summary>
        internal void Update(MarkerRecord record)
        {
            if (record.dynamic || record.shared || !CatalogContent.CanTrack(record.entry)) { Remove(record); return; }
            bool leading = record.entry.dungeon || record.entry.category == "Portals";
            if (slots.TryGetValue(record, out int slot))
            {
                // Already in the right part; a changed entry moves it.
                if ((slot >= 0) == leading) return;
                Remove(record);
            }
            List<MarkerRecord> list = leading ? first : rest;
            slots[record] = leading ? list.Count : -1 - list.Count;
            list.Add(record);
        }

        internal void Remove(MarkerRecord record)
        {
            if (!slots.TryGetValue(record, out int slot)) return;
            slots.Remove(record);
            List<MarkerRecord> list = slot >= 0 ? first : rest;
            int index = slot >= 0 ? slot : -1 - slot, last = list.Count - 1;
            if (index != last) { list[index] = list[last]; slots[list[index]] = slot; }
            list.RemoveAt(last);
        }

        internal void Clear() { first.Clear(); rest.Clear(); slots.Clear(); }

        public IEnumerator<MarkerRecord> GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
