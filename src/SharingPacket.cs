using System.Collections.Generic;

namespace MapTracker
{
    // Composite sharing packet.  Carries a versioned list of markers (may be empty).
    internal sealed class SharingPacket
    {
        public int schema = 2;
        public int sequence;
        public string world;
        public string kind;
        public string session;
        public int creatureLeaseSeconds;
        /// <summary>
        /// May be null; Confirm commits markers only when the list is present.
        /// </summary>
        public List<MarkerRecord> markers;
        public NavigationShare target;
    }
}
