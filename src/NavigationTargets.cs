/*
 * Keeps the personal and shared navigation targets side by side. Helpers compare marker positions,
 * look up a tracked object by id and type, and build or drop the shared marker.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MapTracker
{
    // A shared target is kept apart from the personal one.
    internal sealed class NavigationTargets
    {
        internal MarkerRecord Personal;
        internal MarkerRecord Shared;

        internal static bool SamePoint(MarkerRecord a, MarkerRecord b)
        {
            if (a == null || b == null) return false;
            float dx = a.position.x - b.position.x, dz = a.position.z - b.position.z, dy = a.position.y - b.position.y;
            // The horizontal tolerance is 0.5 units (0.25 squared) and the vertical tolerance is 1
            // unit. For example, markers 0.4 apart in x and 0.9 apart in height count as the same
            // point (0.16 and 0.81).
            return dx * dx + dz * dz <= .25f && dy * dy <= 1f;
        }

        internal static MarkerRecord FindObject(IDictionary<string, MarkerRecord> records, string id, string type)
        {
            MarkerRecord record;
            // A missing id, an unknown id or a record whose type differs all yield null.
            return string.IsNullOrEmpty(id) || !records.TryGetValue(id, out record) || record.type != type ? null : record;
        }

        internal void SetShared(Vector3 position, string name)
        {
            string display = "[Shared] " + NavigationShare.Caption(name);
            // The id and type are fixed for every shared target. The Navigation category keeps
            // NavigationTargetIcon from drawing an icon for it.
            Shared = new MarkerRecord { id = "navigation:shared", type = "navigation:shared", position = position, nameCache = display, entry = new CatalogEntry { key = "navigation:shared", name = display, prefab = "Map destination", category = "Navigation" } };
        }

        internal void ClearShared() => Shared = null;
    }
}
