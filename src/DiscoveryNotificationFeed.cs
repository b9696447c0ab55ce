using System.Collections.Generic;

namespace MapTracker
{
    /// <summary>
    /// Queue of notification cards. Each card shows for Seconds of visible time, then the next one.
    /// Cards are compared by reference, so enqueuing a queued or shown card again does nothing.
    /// </summary>
    internal sealed class DiscoveryNotificationFeed
    {
        internal const float Seconds = 4f;
        private readonly List<MarkerRecord> queue = new List<MarkerRecord>();
        private float shown, previous = -1f;

        internal MarkerRecord Current { get; private set; }

        internal void Enqueue(MarkerRecord notice)
        {
            if (notice != null && notice != Current && !queue.Contains(notice)) queue.Add(notice);
        }

        internal void Remove(MarkerRecord notice)
        {
            if (notice == null) return;
            queue.Remove(notice);
            if (notice == Current) Current = null;
        }

        /// <summary>Only time while visible counts toward the current card.</summary>
        internal void Tick(float now, bool visible)
        {
            if (visible && Current != null && previous >= 0f) shown += now - previous;
            previous = now;
            if (Current != null && shown >= Seconds) Current = null;
            if (Current == null && queue.Count > 0) { Current = queue[0]; queue.RemoveAt(0); shown = 0f; }
        }

        internal void Clear() { queue.Clear(); Current = null; shown = 0f; previous = -1f; }
    }
}
