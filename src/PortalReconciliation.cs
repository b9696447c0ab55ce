using System.Collections.Generic;
using UnityEngine;

namespace MapTracker
{
    /// <summary>Confirms a previously local portal against several complete local area lists before forgetting it.</summary>
    internal sealed class PortalReconciliation
    {
        private sealed class Missing { internal float first, last; internal int checks; }
        private readonly Dictionary<string, Missing> missing = new Dictionary<string, Missing>();

        /// <summary>Only non-dynamic portal markers are forgettable.</summary>
        internal static bool Eligible(MarkerRecord record) => record != null && !record.dynamic && record.entry?.category == "Portals";

        /// <summary>Returns true after loaded complete coverage shows absence continuously for 12 seconds and at least three checks.</summary>
        internal bool Check(string id, bool areaReady, bool exists, float now)
        {
            // If the area is not ready or the portal is seen, any pending absence is dropped and
            // the streak starts over.
            if (!areaReady || exists) { missing.Remove(id); return false; }
            // A gap of more than 3 s, or the clock going backwards, restarts the streak, so
            // absence must be observed continuously.
            if (!missing.TryGetValue(id, out Missing pending) || now < pending.last || now - pending.last > 3f)
                missing[id] = pending = new Missing { first = now };
            pending.last = now; pending.checks++;
            // For example, checks at 0, 4, 8 and 12 s return true on the fourth. Three checks
            // within 12 s are not enough.
            if (pending.checks < 3 || now - pending.first < 12f) return false;
            missing.Remove(id);
            return true;
        }
        internal void Clear() => missing.Clear();
        internal void Forget(string id) => missing.Remove(id);
    }
}
