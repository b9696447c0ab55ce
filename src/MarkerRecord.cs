/*
 * Holds the data for one map marker and the file that stores a list of them. The public fields of
 * MarkerRecord are its saved and shared state, serialized with Newtonsoft JSON. The internal
 * non-serialized fields hold per-session links to live pins, icons, characters and name-grouping
 * data. MarkerFile groups the records under a world and character, together with removed portals
 * and locally hidden portal tags.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace MapTracker
{
    [Serializable]
    public sealed class MarkerRecord
    {
        public string id;
        public string type;
        public Vector3 position;
        public bool collected;
        public bool visited;
        // Acknowledging a completed pin is a permanent classification, unlike visited's disposable pin-area reset.
        public bool completed;
        // Completion among users is an authoritative newest-state LWW: (revision, author) where
        // author is the completer's PlayerID. 0 = no shared completion (legacy/local complete).
        public long completionRevision;
        /// <summary>
        /// The second half of the completion pair: SharingDelta compares it together with
        /// completionRevision when deciding whether a marker must be resent.
        /// </summary>
        public long completionAuthor;
        public long pickedTime;
        public string portalTag;
        public bool imported;
        public bool favorite;
        public bool shared;
        public bool observed;
        public long sourcePeer;
        public int creatureLevel;
        public int creatureRelation;
        /// <summary>
        /// A null origin or a null alias array is left out of the JSON rather than written as null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Vector3? dungeonOrigin;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string[] dungeonAliases;
        /// <summary>
        /// Fields from here down are runtime-only: they are not written to the marker file and
        /// SharingDelta.Copy does not carry them into shared packets.
        /// </summary>
        [NonSerialized] internal float expiresAt;
        [NonSerialized] internal float remoteSeenUntil;
        [NonSerialized] internal Dictionary<long, float> remoteObservers;
        [NonSerialized] internal Vector3 remoteCreaturePosition;
        [NonSerialized] internal int remoteCreatureLevel;
        [NonSerialized] internal int remoteCreatureRelation;
        [NonSerialized] internal bool live;
        [NonSerialized] internal bool dynamic;
        [NonSerialized] internal bool sightVisible;
        [NonSerialized] internal bool groupHidden;
        [NonSerialized] internal bool onMap;
        // Round-robin cursor for the pin's own occlusion re-scan.
        [NonSerialized] internal int observationScan;
        [NonSerialized] internal Character character;
        [NonSerialized] internal CatalogEntry entry;
        [NonSerialized] internal Minimap.PinData pin;
        [NonSerialized] internal CreatureStars stars;
        [NonSerialized] internal DungeonIcon dungeonIcon;
        [NonSerialized] internal ObjectIconContrast objectContrast;
        [NonSerialized] internal CreatureMapIcon creatureIcon;
        [NonSerialized] internal TargetMarkerHighlight targetHighlight;
        [NonSerialized] internal CreatureNearbyName nearbyName;
        [NonSerialized] internal List<MarkerRecord> group;
        [NonSerialized] internal ClusterBadge badge;
        [NonSerialized] internal NativeNameVisibility nameVisibility;
        [NonSerialized] internal string nameCache;
        [NonSerialized] internal SavedMarkerSnapshot savedSnapshot;
        [NonSerialized] internal bool nearbyNameShown;
        [NonSerialized] internal bool largeNameShown;
        [NonSerialized] internal bool nameGroupFollower;
        [NonSerialized] internal List<MarkerRecord> nameGroupMembers;
        [NonSerialized] internal Vector2 nameGroupScreen;
        [NonSerialized] internal string nameGroupCaption;
        [NonSerialized] internal string nameGroupBase;
        [NonSerialized] internal int nameGroupCount;
    }

    [Serializable]
    public sealed class MarkerFile
    {
        /// <summary>
        /// A newly constructed file starts at schema 1; a deserialized file keeps whatever value it
        /// stored.
        /// </summary>
        public int schema = 1;
        public string world;
        public string character;
        /// <summary>
        /// The lists start empty rather than null, so a newly constructed file can be filled
        /// directly.
        /// </summary>
        public List<MarkerRecord> markers = new List<MarkerRecord>();
        public List<PortalDeletion> removedPortals = new List<PortalDeletion>();
        public List<string> locallyHiddenPortals = new List<string>();
    }
}
