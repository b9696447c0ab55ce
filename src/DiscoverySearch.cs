/*
 * Filters and orders marker records for a search list, and turns a bearing into a compass label.
 * DiscoverySearch spreads the work over frames. Begin creates a lazy Prepare iterator, and the
 * caller then calls Advance repeatedly, which hands the iterator to FrameWork.Advance with a time
 * and item budget. Results is replaced only when a run started by the latest Begin finishes,
 * because a generation counter bumped on each Cancel marks older runs stale. DiscoveryQuery.Search
 * does the same filtering and ordering in one call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MapTracker
{
    internal sealed class DiscoverySearch
    {
        internal List<MarkerRecord> Results { get; private set; } = new List<MarkerRecord>();
        /// <summary>
        /// Null while no search is running; Pending reports exactly this.
        /// </summary>
        private IEnumerator<byte> preparation;
        /// <summary>
        /// Each Prepare run captures this value when it starts and publishes its results only if
        /// the value is unchanged when it finishes.
        /// </summary>
        private int generation;
        internal bool Pending { get { return preparation != null; } }

        internal void Begin(IEnumerable<MarkerRecord> source, string search, bool favorites,
                            float originX, float originZ, Func<MarkerRecord, string> name, Func<MarkerRecord, bool> current)
        {
            // Cancel runs before the generation is captured, so any older enumerator is disposed
            // and the new run receives the bumped number.
            Cancel();
            string term = (search ?? "").Trim();
            preparation = Prepare(source, term, favorites, originX, originZ, name, current, generation)
                .GetEnumerator();
        }

        /// <summary>
        /// The field is passed by ref, so FrameWork.Advance can replace or clear the enumerator,
        /// which in turn changes Pending.
        /// </summary>
        internal bool Advance(int milliseconds = 2, int maximumItems = 512, Func<long> clock = null) => FrameWork.Advance(ref preparation, milliseconds, maximumItems, clock);

        internal void Cancel()
        {
            generation++;
            preparation?.Dispose();
            preparation = null;
        }

        internal void Reset() { Cancel(); Results = new List<MarkerRecord>(); }

        /// <summary>
        /// Shared, dynamic, creature and catalog-less records never qualify. When favorites is set,
        /// only favorite records remain.
        /// </summary>
        internal static bool Eligible(MarkerRecord record, bool favorites)
        {
            return record != null && !record.dynamic && !record.shared && record.entry != null
                && !record.entry.creature && (!favorites || record.favorite);
        }

        private IEnumerable<byte> Prepare(IEnumerable<MarkerRecord> source, string term, bool favorites,
            float originX, float originZ, Func<MarkerRecord, string> name, Func<MarkerRecord, bool> current, int request)
        {
            // The source is copied up front, so changes to the collection during the frames the
            // search spans cannot break enumeration.
            MarkerRecord[] snapshot = source.ToArray();
            // Each yield is a point where FrameWork.Advance may pause the work until a later call.
            yield return 0;
            var candidates = new List<Candidate>();
            foreach (MarkerRecord record in snapshot)
            {
                // Matching is a case-insensitive substring test on the display name, the type or
                // the portal tag. An empty term matches every eligible record that is still
                // current.
                if (current(record) && Eligible(record, favorites)
                    && (term.Length == 0
                        || name(record).IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0
                        || (record.type ?? "").IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0
                        || (record.portalTag ?? "").IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    // Distance is measured on the horizontal X/Z plane only. For example, dx 3 and
                    // dz 4 give 5, whatever the height difference.
                    float dx = record.position.x - originX, dz = record.position.z - originZ;
                    candidates.Add(new Candidate { Record = record, Id = record.id,
                        Favorite = record.favorite, Distance = (float)Math.Sqrt(dx * dx + dz * dz) });
                }
                yield return 0;
            }

            Candidate[] ordered = candidates.ToArray();
            yield return 0;
            // Sorting is also split into steps, and its yields are passed straight through.
            foreach (byte step in FrameWork.StableSort(ordered, ordered.Length, Compare)) yield return step;

            var result = new List<MarkerRecord>(ordered.Length);
            foreach (Candidate candidate in ordered)
            {
                // The checks are repeated because records may have been removed or changed during
                // the frames the sort took.
                if (current(candidate.Record) && Eligible(candidate.Record, favorites)) result.Add(candidate.Record);
                yield return 0;
            }
            // Publish only after the complete ordering is known; an older query can never replace a newer one.
            if (request == generation) Results = result;
        }

        private static int Compare(Candidate a, Candidate b)
        {
            // The reversed operands put favorites first. For example, a favorite 10 units away
            // comes before a non-favorite 2 units away. Ties then go to the nearer record, and
            // finally to the ordinal id, so records at equal distance keep a fixed order.
            int order = b.Favorite.CompareTo(a.Favorite);
            if (order == 0) order = a.Distance.CompareTo(b.Distance);
            if (order == 0) order = StringComparer.Ordinal.Compare(a.Id, b.Id);
            return order;
        }

        /// <summary>
        /// Id, Distance and Favorite are captured at filter time, so the sort keys stay fixed even
        /// if the record changes during the sort.
        /// </summary>
        private struct Candidate { internal MarkerRecord Record; internal string Id; internal float Distance; internal bool Favorite; }
    }

    internal static class DiscoveryQuery
    {
        private static readonly string[] Directions = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
        internal static float Distance(MarkerRecord record, UnityEngine.Vector3 origin)
        {
            float dx = record.position.x - origin.x, dz = record.position.z - origin.z;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Same filter and ordering as DiscoverySearch, done at once and without the per-record
        /// current check.
        /// </summary>
        internal static List<MarkerRecord> Search(IEnumerable<MarkerRecord> records, string search, bool favorites,
                                                  UnityEngine.Vector3 origin, Func<MarkerRecord, string> name)
        {
            string term = (search ?? "").Trim();
            return records.Where(r => !r.dynamic && !r.shared && r.entry != null && !r.entry.creature
                && (!favorites || r.favorite)
                && (term.Length == 0
                    || name(r).IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0
                    || (r.type ?? "").IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0
                    || (r.portalTag ?? "").IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0))
                .OrderByDescending(r => r.favorite).ThenBy(r => Distance(r, origin), Comparer<float>.Default)
                .ThenBy(r => r.id, StringComparer.Ordinal).ToList();
        }

        internal static string Direction(UnityEngine.Vector3 origin, UnityEngine.Vector3 destination)
        {
            // Atan2(x, z) measures clockwise from +Z, so +Z gives 0 degrees (N) and +X gives 90
            // degrees (E).
            double bearing = Math.Atan2(destination.x - origin.x, destination.z - origin.z) * 180.0 / Math.PI;
            // Adding 360 makes negative bearings positive, and the extra 22.5 centres each
            // 45-degree sector on its label. Example: -30 becomes 352.5, and 352.5 / 45 = 7.83, so
            // the index is 7 ("NW"). Example: 100 becomes 482.5 % 360 = 122.5, and 122.5 / 45 =
            // 2.72, so the index is 2 ("E").
            int index = (int)Math.Floor(((bearing + 360.0 + 45.0 / 2.0) % 360.0) / 45.0) % Directions.Length;
            return Directions[index];
        }
    }
}
