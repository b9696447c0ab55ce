using UnityEngine;

namespace MapTracker
{
    // Per-peer iteration state.  Separate delta snapshots prevent a creature
    // cadence from hiding a due discovery.
    internal sealed class SharingPeer
    {
        internal int NextSequence = 1;
        internal float Seen;
        internal float Attempt;
        internal int LastReceived;
        internal SharingPacket Pending;
        internal bool PendingSent;
        internal string PendingJson;
        internal readonly SharingDelta Static = new SharingDelta();
        internal readonly SharingDelta Creatures = new SharingDelta();
        internal readonly SharingBudget Budget = new SharingBudget(2048f, 4224f);
        internal NavigationShare Target;
        // The one static batch in a mixed packet follows a creatures-only batch,
        // restoring fair alternation when both classes are due independently.
        internal bool NextCreatures;
        // Learned from the peer's own announcement.
        internal bool AcceptsDiscoveries;
        internal bool AcceptsCreatures;
        internal bool AcceptsTargets;
        internal string Session;

        internal bool Confirm(int sequence, float now)
        {
            // Only an acknowledgement of the pending packet, after it was sent, counts. Other
            // sequences leave it pending.
            if (Pending == null || !PendingSent || Pending.sequence != sequence) return false;
            if (Pending.markers != null)
                (Pending.kind == "creatures" ? Creatures : Static).Commit(Pending.markers, now);
            Pending = null;
            PendingJson = null;
            PendingSent = false;
            return true;
        }
    }
}
