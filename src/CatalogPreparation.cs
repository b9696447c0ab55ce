/*
 * Copies the items that pass a filter from a sequence into a destination collection, and can drop
 * later items whose string key repeats. It yields one zero per source item so a caller can step
 * through the work in slices.
 */
using System;
using System.Collections.Generic;

namespace MapTracker
{
    internal static class CatalogPreparation
    {
        internal static IEnumerable<byte> CollectDistinct<T>(IEnumerable<T> source, ICollection<T> destination, Predicate<T> include, Func<T, string> key)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in source)
            {
                // Keys compare ordinally, and a key is recorded only for included items, so an
                // excluded item never blocks a later item with the same key.
                if (include(item) && seen.Add(key(item))) destination.Add(item);
                yield return 0;
            }
        }
        internal static IEnumerable<byte> Collect<T>(IEnumerable<T> source, ICollection<T> destination, Predicate<T> include)
        {
            foreach (var item in source) { if (include(item)) destination.Add(item); yield return 0; }
        }
    }
}
