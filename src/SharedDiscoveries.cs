/*
 * Merges marker records reported by remote peers into a caller-owned dictionary keyed by id.
 * Records are matched to a local record by id, by dungeon alias or by spatial proximity, and a
 * local record is preferred over a shared copy. SharedDiscoveryIndex files non-dynamic,
 * non-creature records into 2-unit cells per type, plus 64-unit columns and alias ids for
 * dungeons, so that Resolve, FindSite and the duplicate sweep avoid scanning every record. Because
 * the index stores computed cells, Add must be called again after a record's position, type,
 * entry, origin or alias array changes. Per-peer expiry times on each record decide how long a
 * remote observation stays visible. SharedPinMask hides a minimap pin's icon and name, and
 * SharingBudget is a token bucket that limits outbound bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MapTracker
{
    /// <summary>
    /// Holds no state of its own: every method works on the dictionary and records passed in and
    /// changes those records in place.
    /// </summary>
    internal static class SharedDiscoveries
    {
        // Exact-location candidates. Takes precedence over proximity when the
        // wire id names a record in the same category.
        internal static MarkerRecord Find(IDictionary<string, MarkerRecord> records, string id, string type, Vector3 position)
        {
            MarkerRecord exact;
            if (!string.IsNullOrEmpty(id) && records.TryGetValue(id, out exact) && exact.type == type)
                return exact;

            // The proximity fallback skips dynamic and creature records. OrderBy on a bool puts
            // false first, so a local record (shared == false) beats a shared copy at the same
            // spot, and null comes back when nothing qualifies.
            return records.Values
                .Where(r => !r.dynamic && r.entry != null && !r.entry.creature &&
                            (r.type == type || r.entry.key == type) && Near(r, position))
                .OrderBy(r => r.shared)
                .FirstOrDefault();
        }

        // Cross-peer identity match. A chest is a chest only within a few
        // centimetres; dungeons are larger and far fewer, so a looser
        // bound still keeps unrelated entrances apart.
        internal static bool Near(MarkerRecord record, Vector3 position)
        {
            // Dungeon entrances use SameEntrance with no origin hint, so their bound is whatever
            // that method applies rather than the radii below.
            if (record.entry.dungeon)
                return DungeonDiscoveries.SameEntrance(record, record.type, position, false, null);

            // Squared distances avoid a square root. For a portal the bound is 0.25 squared =
            // 0.0625, so an offset of 0.2 (0.04) matches and 0.3 (0.09) does not; other kinds use
            // 0.1 squared = 0.01.
            float distance = record.entry.category == "Portals" ? 0.25f : 0.1f;
            return (record.position - position).sqrMagnitude < distance * distance;
        }

        /// <summary>
        /// Tracks when each peer's latest report lapses: a sighting stores now + lifetime for that
        /// peer, and a non-sighting drops the peer. remoteSeenUntil becomes the latest expiry, or 0
        /// when no peer remains. Example: peers expiring at 130 and 140 give 140, and removing the
        /// second leaves 130. Lapsed entries are not pruned here, so readers compare
        /// remoteSeenUntil with the current time.
        /// </summary>
        internal static void Observe(MarkerRecord record, long peer, bool seen, float now, float lifetime)
        {
            // The per-peer map is created on the first report.
            if (record.remoteObservers == null)
                record.remoteObservers = new Dictionary<long, float>();
            if (seen)
                record.remoteObservers[peer] = now + lifetime;
            else
                record.remoteObservers.Remove(peer);
            record.remoteSeenUntil = record.remoteObservers.Count == 0 ? 0f :
                record.remoteObservers.Values.Max();
        }

        internal static void ObserveCreature(MarkerRecord record, MarkerRecord incoming, long peer, float now)
        {
            // Creature sightings lapse after 15 seconds unless refreshed, far sooner than the 40
            // seconds ReceiveTracked gives catalogued records.
            RefreshCreatureObservation(record, incoming, peer, now, 15);
        }

        // Creatures share live rather than as catalogued discoveries. This keeps a remote peer's
        // tracked creature visible only for as long as that peer reports it, without mutating the
        // local peer's own creature table. Callers must establish that the creatures are compatible
        // or represent the same live encounter before invoking this utility.
        internal static void RefreshCreatureObservation(MarkerRecord record, MarkerRecord incoming, long peer, float now, int lifetime)
        {
            // Only the remote mirror fields are written; the position, level and relation used by
            // the local pin stay untouched until HandOffCreature copies them across.
            record.remoteCreaturePosition = incoming.position;
            record.remoteCreatureLevel = incoming.creatureLevel;
            record.remoteCreatureRelation = incoming.creatureRelation;
            Observe(record, peer, true, now, lifetime);
        }

        // A live remote creature is allowed to become the local pin when the local peer cannot see it
        // anymore. This keeps the pin alive exactly as long as some remote peer continues reporting it.
        internal static bool HandOffCreature(MarkerRecord record, float now)
        {
            // A hand-off needs a dynamic creature record with at least one remote report that has
            // not lapsed yet.
            if (!record.dynamic || record.entry == null || !record.entry.creature || record.remoteSeenUntil <= now)
                return false;
            // From here the record acts as a shared pin: the local character link is dropped, and
            // the pin expires when the last remote report does.
            record.shared = true;
            record.character = null;
            record.expiresAt = record.remoteSeenUntil;
            record.position = record.remoteCreaturePosition;
            record.creatureLevel = record.remoteCreatureLevel;
            record.creatureRelation = record.remoteCreatureRelation;
            if (record.remoteObservers != null)
                record.sourcePeer = record.remoteObservers.OrderByDescending(p => p.Value).First().Key;
            return true;
        }

        // Incoming record adopted or merged.
        internal static MarkerRecord Receive(IDictionary<string, MarkerRecord> records, MarkerRecord incoming, long peer, float now, SharedDiscoveryIndex index = null)
        {
            // Variant with no pin-removal callback and no filter; dungeon reconciliation then gets
            // a no-op removal callback.
            return ReceiveTracked(records, incoming, peer, now, index, null);
        }

        /// <summary>
        /// Picks the local record that an incoming report should update, or returns null when the
        /// report is new. Lookups run in order: exact id, then (for non-portals) the index's alias
        /// table, then the report's own dungeon aliases, then proximity. A local or dynamic id
        /// match wins outright; a shared one yields to a local nearby record but is kept over a
        /// shared one. The optional allow filter rejects candidates and also bypasses FindSite in
        /// favour of the candidate scan.
        /// </summary>
        internal static MarkerRecord Resolve(
            IDictionary<string, MarkerRecord> records, MarkerRecord incoming, SharedDiscoveryIndex index,
            Predicate<MarkerRecord> allow = null)
        {
            records.TryGetValue(incoming.id, out MarkerRecord existing);
            // Portals are matched by id alone, so an unknown portal id resolves to null and is
            // adopted as a new record.
            if (incoming.entry?.category == "Portals")
                return existing;
            MarkerRecord aliased = index?.FindAlias(incoming.id);
            // An alias hit counts only if the types agree and the filter accepts it. Its stored
            // origin must also lie within 100 units of the incoming position, and when both sides
            // carry an origin, DungeonDiscoveries.Close must accept the pair.
            if (aliased != null && aliased.type == incoming.type &&
                (allow == null || allow(aliased)) &&
                (!aliased.dungeonOrigin.HasValue ||
                    Vector3.Distance(aliased.dungeonOrigin.Value, incoming.position) <= 100f) &&
                (!aliased.dungeonOrigin.HasValue || !incoming.dungeonOrigin.HasValue ||
                    DungeonDiscoveries.Close(aliased.dungeonOrigin.Value, incoming.dungeonOrigin.Value)))
                return aliased;
            if (incoming.dungeonAliases != null)
            {
                // Checks the sender's alias ids against local records. A candidate replaces the
                // current pick only when nothing is chosen yet or when it swaps a shared pick for
                // a local one, so once a local alias is chosen, later aliases cannot displace it.
                foreach (string id in incoming.dungeonAliases)
                {
                    if (!string.IsNullOrEmpty(id) && records.TryGetValue(id, out MarkerRecord alias) &&
                        alias.type == incoming.type && alias.entry?.dungeon == true &&
                        incoming.dungeonOrigin.HasValue &&
                        Vector3.Distance(alias.position, incoming.dungeonOrigin.Value) <= 100f &&
                        (allow == null || allow(alias)) &&
                        (!alias.dungeonOrigin.HasValue || incoming.dungeonOrigin.HasValue &&
                         DungeonDiscoveries.Close(alias.dungeonOrigin.Value, incoming.dungeonOrigin.Value)) &&
                        (existing == null || (existing.shared && !alias.shared)))
                        existing = alias;
                }
            }
            // Local or dynamic matches found so far are final; a shared one may still lose to a
            // local record found by proximity below.
            if (existing != null && (!existing.shared || existing.dynamic))
                return existing;
            if (index != null && allow == null)
            {
                MarkerRecord site = index.FindSite(incoming.type, incoming.position, incoming.dungeonOrigin);
                // Example: if existing is shared and FindSite returns another shared record,
                // existing is kept. If FindSite returns a local record, that record wins. If
                // FindSite finds nothing, existing is returned, possibly null.
                return site == null || (site.shared && existing != null) ? existing : site;
            }
            // Without an index, every record is scanned with the same eligibility rules as Find;
            // with one, Candidates is used. Either way the filter applies and local records sort
            // first.
            MarkerRecord nearby = (index == null
                ? records.Values.Where(r =>
                    !r.dynamic && r.entry != null && !r.entry.creature &&
                    ((r.type == incoming.type || r.entry.key == incoming.type) &&
                     (!r.entry.dungeon
                         ? Near(r, incoming.position)
                         : DungeonDiscoveries.SameEntrance(r, incoming.type, incoming.position, false, incoming.dungeonOrigin))))
                : index.Candidates(incoming.type, incoming.position, incoming.dungeonOrigin))
                .Where(r => allow == null || allow(r))
                .OrderBy(r => r.shared)
                .FirstOrDefault();
            return nearby == null || (nearby.shared && existing != null) ? existing : nearby;
        }

        /// <summary>
        /// Applies one incoming report and returns the record that now represents it. A resolved
        /// record that is dynamic, a creature, or of another kind is returned untouched. A new
        /// report is adopted under its own id. A shared match is overwritten from the report, while
        /// a local match keeps its fields and only gains dungeon progress, identity and the
        /// observation. The index is refreshed after each change so later lookups see new cells and
        /// aliases.
        /// </summary>
        internal static MarkerRecord ReceiveTracked(IDictionary<string, MarkerRecord> records, MarkerRecord incoming, long peer, float now,
            SharedDiscoveryIndex index, Action<MarkerRecord> removePin, Predicate<MarkerRecord> allow = null)
        {
            MarkerRecord existing = Resolve(records, incoming, index, allow);
            if (existing != null && (existing.dynamic || (existing.entry?.creature == true) ||
                (existing.type != incoming.type && existing.entry?.key != incoming.type)))
                return existing;
            if (existing == null)
            {
                // The sender's favorite mark is not carried over, and the adopted record is tied
                // to the sending peer.
                incoming.shared = true;
                incoming.sourcePeer = peer;
                incoming.favorite = false;
                incoming.dynamic = false;
                records[incoming.id] = incoming;
                existing = incoming;
                index?.Add(incoming);
            }
            else if (existing.shared)
            {
                // Keep this computer's existing anchor when another screen has
                // not finished loading the same dungeon yet. Otherwise adopt it.
                bool keepAnchor = existing.dungeonOrigin.HasValue &&
                    !incoming.dungeonOrigin.HasValue &&
                    ((existing.dungeonAliases != null &&
                        existing.dungeonAliases.Contains(incoming.id)) ||
                    (DungeonDiscoveries.Close(incoming.position, existing.dungeonOrigin.Value) &&
                        !DungeonDiscoveries.Close(existing.position, existing.dungeonOrigin.Value)));
                // The anchor is kept only when this side has an origin and the report does not. In
                // addition, either the sender's id must already be one of this record's aliases,
                // or the reported position must sit close to the known origin while the stored
                // position does not.
                if (!keepAnchor)
                    existing.position = incoming.position;
                if (incoming.dungeonOrigin.HasValue)
                    existing.dungeonOrigin = incoming.dungeonOrigin;
                existing.portalTag = incoming.portalTag;
                // For dungeons these two flags are not copied here; DungeonProgress.Merge runs
                // below instead.
                if (existing.entry?.dungeon != true && incoming.entry?.dungeon != true)
                {
                    existing.completed = incoming.completed;
                    existing.visited = incoming.visited;
                }
                // Collected state and pick time are overwritten rather than OR-ed, so the latest
                // report wins even when it clears collected.
                existing.collected = incoming.collected;
                existing.pickedTime = incoming.pickedTime;
                existing.sourcePeer = peer;
                // Clearing the cached name forces a rebuild from the possibly new entry.
                existing.nameCache = null;
                if (incoming.entry != null)
                    existing.entry = incoming.entry;
                // Position and entry may have changed; Add re-keys the record only if its cells differ.
                index?.Add(existing);
            }
            // Runs for local and shared matches alike, and also when only one side is a dungeon.
            if (existing.entry?.dungeon == true || incoming.entry?.dungeon == true)
                DungeonProgress.Merge(existing, incoming);
            if (existing.entry?.dungeon == true)
            {
                // Same name from another save is not the same dungeon. Refresh
                // this remote's identity while it remains here; do not remove it.
                if (!existing.live && incoming.dungeonAliases != null &&
                    incoming.dungeonAliases.Contains(existing.id))
                    existing.position = incoming.position;
                DungeonDiscoveries.AdoptOrigin(existing, incoming);
                DungeonDiscoveries.AdoptAliases(existing, incoming);
                // Keep the wire id whose hash is the pin object's name.
                if (!ReferenceEquals(existing, incoming))
                    DungeonDiscoveries.RememberAlias(existing, incoming.id);
                // Re-added after alias adoption, because the index re-reads aliases only when the
                // array instance differs from the one it last stored.
                index?.Add(existing);
                // Reconcile is skipped without an index, and a null removePin becomes a no-op.
                if (index != null)
                    DungeonDiscoveries.Reconcile(records, existing, index, removePin ?? (_ => { }), allow);
            }
            // A report with observed set keeps the peer counted for 40 seconds; a report without
            // it removes the peer at once.
            Observe(existing, peer, incoming.observed, now, 40f);
            return existing;
        }

        /// <summary>
        /// Drains the incremental sweep in one call and reports whether any record was merged away.
        /// </summary>
        internal static bool RemoveDuplicates(IDictionary<string, MarkerRecord> records, Action<MarkerRecord> removePin)
        {
            bool changed = false;
            foreach (byte _ in RemoveDuplicatesIncrementally(records, removePin, () => changed = true)) { }
            return changed;
        }

        /// <summary>
        /// Merges records that occupy the same site, yielding after each record and each sort step
        /// so a caller can spread the work over frames. Eligible records are sorted so the
        /// preferred member of any duplicate group is met first and claims its site in the index.
        /// Later records at that site are merged into it and forgotten. The completed callback gets
        /// the built index only if enumeration runs to the end.
        /// </summary>
        internal static IEnumerable<byte> RemoveDuplicatesIncrementally(
            IDictionary<string, MarkerRecord> records, Action<MarkerRecord> removePin,
            Action changed,
            Action<SharedDiscoveryIndex> completed = null,
            SharedDiscoveryIndex workingIndex = null)
        {
            // Prefer local, live records and keep the earlier ordinal id among the rest;
            // the losing duplicate is forgotten.
            var index = workingIndex ?? new SharedDiscoveryIndex(Enumerable.Empty<MarkerRecord>());
            // Every index lookup during and after the sweep re-checks candidates with
            // MarkerLifetime.Current against the live dictionary.
            index.CandidateIsCurrent = r => MarkerLifetime.Current(records, r);
            // The array copy lets the dictionary change while the loops below run.
            MarkerRecord[] snapshot = records.Values.ToArray();
            PreparationEntry[] ordered = new PreparationEntry[snapshot.Length];
            int count = 0;
            foreach (MarkerRecord record in snapshot)
            {
                // Dynamic, creature and entry-less records never take part in deduplication.
                if (!record.dynamic && record.entry != null && !record.entry.creature)
                    ordered[count++] = new PreparationEntry(record);
                yield return 0;
            }
            // StableSort yields its own progress steps, which are forwarded to the caller.
            foreach (byte step in FrameWork.StableSort(ordered, count, PreparationEntry.Compare))
                yield return step;
            for (int i = 0; i < count; i++)
            {
                MarkerRecord record = ordered[i].Record;
                if (MarkerLifetime.Current(records, record))
                {
                    // Portals are indexed but never merged with each other by proximity.
                    if (record.entry.category == "Portals")
                        index.Add(record);
                    else
                    {
                        MarkerRecord existing = index.FindSite(record.type, record.position, record.dungeonOrigin);
                        if (existing == null)
                            index.Add(record);
                        else if (!ReferenceEquals(existing, record))
                        {
                            // If the current record ranks ahead of the one already at this site,
                            // the roles swap so existing holds the winner and record the loser;
                            // the winner is re-added so it owns the site.
                            if (PreparationEntry.Compare(new PreparationEntry(record), new PreparationEntry(existing)) < 0)
                            {
                                MarkerRecord choice = existing; existing = record; record = choice;
                                index.Add(existing);
                            }
                            // Dungeon duplicates merge into the winner whatever their sharing
                            // state, and the winner is re-indexed because the merge may move its
                            // cells or aliases.
                            if (existing.entry?.dungeon == true) { DungeonDiscoveries.Merge(existing, record); index.Add(existing); }
                            // Flags are OR-ed only between two local or two shared copies, so a
                            // shared duplicate never sets flags on a local record.
                            if (existing.shared == record.shared)
                            {
                                // Dungeon completion belongs to the transient session that loaded that sector;
                                // never let an older in-RAM copy overwrite the directory's persisted status.
                                if (existing.entry?.dungeon != true)
                                {
                                    existing.visited |= record.visited;
                                    existing.completed |= record.completed;
                                }
                                existing.collected |= record.collected;
                                existing.favorite |= record.favorite;
                            }
                            existing.nameCache = null;
                            // The loser goes to MarkerLifetime.Forget together with the
                            // pin-removal callback.
                            MarkerLifetime.Forget(records, record, removePin);
                            changed();
                        }
                    }
                }
                yield return 0;
            }
            completed?.Invoke(index);
        }

        /// <summary>
        /// Sort key captured once per record: local before shared, then live before not live, then
        /// ordinal id. Example: two local, non-live records with ids "b7" and "a3" sort "a3" first,
        /// so "a3" survives.
        /// </summary>
        private struct PreparationEntry
        {
            internal readonly MarkerRecord Record;
            private readonly bool shared, live;
            private readonly string id;
            internal PreparationEntry(MarkerRecord record)
            {
                Record = record; shared = record.shared; live = record.live; id = record.id;
            }
            internal static int Compare(PreparationEntry a, PreparationEntry b)
            {
                int result = a.shared.CompareTo(b.shared);
                // The arguments are reversed here so true (live) sorts before false.
                if (result == 0) result = b.live.CompareTo(a.live);
                return result != 0 ? result : StringComparer.Ordinal.Compare(a.id, b.id);
            }
        }
    }

    /// <summary>
    /// A spatial hash over trackable static records. Each record is filed under 2-unit cells keyed
    /// by type, and dungeons are also filed under a 64-unit column and under their alias ids. The
    /// indexed map remembers which cells each record occupies, so Add can re-key it and Remove can
    /// clean up without searching.
    /// </summary>
    internal sealed class SharedDiscoveryIndex
    {
        private struct Cell : IEquatable<Cell>
        {
            internal string Type;
            internal int X;
            internal int Y;
            internal int Z;
            public bool Equals(Cell other) => Type == other.Type && X == other.X && Y == other.Y && Z == other.Z;
            public override bool Equals(object other) => other is Cell && Equals((Cell)other);
            /// <summary>
            /// Combines type and all three coordinates; area keys leave Y at 0, so they compare on
            /// type, X and Z only.
            /// </summary>
            public override int GetHashCode() => ((((Type.GetHashCode() * 397) ^ X) * 397 ^ Y) * 397 ^ Z);
        }
        /// <summary>
        /// Maps each cell to the records filed in it; empty buckets are removed.
        /// </summary>
        private readonly Dictionary<Cell, List<MarkerRecord>> cells = new Dictionary<Cell, List<MarkerRecord>>();
        /// <summary>
        /// Maps each record to the exact cells it was filed under, in the order: position,
        /// entry-key position, origin, entry-key origin.
        /// </summary>
        private readonly Dictionary<MarkerRecord, Cell[]> indexed = new Dictionary<MarkerRecord, Cell[]>();
        /// <summary>
        /// Maps each 64-unit XZ column to the dungeon records whose position falls in it.
        /// </summary>
        private readonly Dictionary<Cell, HashSet<MarkerRecord>> dungeonAreas = new Dictionary<Cell, HashSet<MarkerRecord>>();
        private readonly Dictionary<MarkerRecord, Cell> dungeonAreaKeys = new Dictionary<MarkerRecord, Cell>();
        /// <summary>
        /// Maps each alias id to a dungeon record; the last record to index an id owns it.
        /// </summary>
        private readonly Dictionary<string, MarkerRecord> dungeonIds = new Dictionary<string, MarkerRecord>(StringComparer.Ordinal);
        /// <summary>
        /// The alias array instance last indexed per record, compared by reference.
        /// </summary>
        private readonly Dictionary<MarkerRecord, string[]> indexedAliases = new Dictionary<MarkerRecord, string[]>();
        /// <summary>
        /// Optional filter applied by every lookup; null accepts all.
        /// </summary>
        internal Predicate<MarkerRecord> CandidateIsCurrent;

        internal SharedDiscoveryIndex(IEnumerable<MarkerRecord> records)
        {
            foreach (MarkerRecord record in records)
                Add(record);
        }

        /// <summary>
        /// 2-unit cells. Floor rather than truncation keeps negative coordinates apart: x = -0.5
        /// gives floor(-0.25) = -1, while x = 0.5 gives 0.
        /// </summary>
        private static Cell Key(string type, Vector3 point) => new Cell {
            Type = type,
            X = (int)Math.Floor(point.x / 2),
            Y = (int)Math.Floor(point.y / 2),
            Z = (int)Math.Floor(point.z / 2) };

        /// <summary>
        /// 64-unit columns ignore height.
        /// </summary>
        private static Cell AreaKey(string type, Vector3 point) => new Cell {
            Type = type, X = (int)Math.Floor(point.x / 64f), Z = (int)Math.Floor(point.z / 64f) };

        /// <summary>
        /// Keeps a dungeon record's area column and alias ids in step with its current position and
        /// alias array.
        /// </summary>
        private void AddDungeonIdentity(MarkerRecord record, string type)
        {
            if (record.entry?.dungeon != true) return;
            Cell area = AreaKey(type, record.position);
            // The record is re-filed only when its column changed.
            if (!dungeonAreaKeys.TryGetValue(record, out Cell old) || !old.Equals(area))
            {
                RemoveDungeonIdentity(record);
                dungeonAreaKeys[record] = area;
                if (!dungeonAreas.TryGetValue(area, out HashSet<MarkerRecord> members))
                    dungeonAreas.Add(area, members = new HashSet<MarkerRecord>());
                members.Add(record);
            }
            // If the array is the same instance as last time, the aliases are treated as
            // unchanged, so editing that array in place is not picked up.
            if (indexedAliases.TryGetValue(record, out string[] oldAliases) &&
                ReferenceEquals(oldAliases, record.dungeonAliases))
                return;
            // Old ids are released only if this record still owns them, since another dungeon may
            // have claimed an id since.
            if (oldAliases != null)
                foreach (string id in oldAliases)
                    if (dungeonIds.TryGetValue(id, out MarkerRecord owner) && ReferenceEquals(owner, record))
                        dungeonIds.Remove(id);
            indexedAliases[record] = record.dungeonAliases;
            if (record.dungeonAliases != null)
                foreach (string id in record.dungeonAliases)
                    if (!string.IsNullOrEmpty(id)) dungeonIds[id] = record;
        }

        private void RemoveDungeonIdentity(MarkerRecord record)
        {
            if (dungeonAreaKeys.TryGetValue(record, out Cell area))
            {
                if (dungeonAreas.TryGetValue(area, out HashSet<MarkerRecord> members))
                {
                    members.Remove(record);
                    if (members.Count == 0) dungeonAreas.Remove(area);
                }
                dungeonAreaKeys.Remove(record);
            }
            if (indexedAliases.TryGetValue(record, out string[] aliases))
            {
                if (aliases != null)
                    foreach (string id in aliases)
                        if (dungeonIds.TryGetValue(id, out MarkerRecord owner) && ReferenceEquals(owner, record))
                            dungeonIds.Remove(id);
                indexedAliases.Remove(record);
            }
        }

        internal MarkerRecord FindAlias(string id)
        {
            // Null ids, and records rejected by CandidateIsCurrent, give null.
            return id != null && dungeonIds.TryGetValue(id, out MarkerRecord record) &&
                (CandidateIsCurrent == null || CandidateIsCurrent(record))
                ? record : null;
        }

        internal IEnumerable<MarkerRecord> DungeonsInArea(string type, Vector3 origin, float radius)
        {
            // Radius must lie in (0, 100]; the first test already rejects NaN. Example: origin.x =
            // 10 with radius 100 covers columns floor(-90/64) = -2 to floor(110/64) = 1 along X.
            // Records come back by column only, with no distance check.
            if (!(radius > 0f) || radius > 100f || float.IsNaN(radius)) yield break;
            int minX = (int)Math.Floor((origin.x - radius) / 64f);
            int maxX = (int)Math.Floor((origin.x + radius) / 64f);
            int minZ = (int)Math.Floor((origin.z - radius) / 64f);
            int maxZ = (int)Math.Floor((origin.z + radius) / 64f);
            for (int x = minX; x <= maxX; x++)
                for (int z = minZ; z <= maxZ; z++)
                    if (dungeonAreas.TryGetValue(new Cell { Type = type, X = x, Z = z }, out HashSet<MarkerRecord> members))
                        foreach (MarkerRecord record in members)
                            if (CandidateIsCurrent == null || CandidateIsCurrent(record)) yield return record;
        }

        internal void Add(MarkerRecord record)
        {
            // Dynamic, untrackable and creature records are dropped from the index instead of
            // filed.
            if (record.dynamic || !CatalogContent.CanTrack(record.entry) || record.entry.creature)
            {
                Remove(record);
                return;
            }
            // The explicit type is used first and the entry key as fallback; with neither, nothing
            // is filed.
            string type = string.IsNullOrEmpty(record.type) ? record.entry.key : record.type;
            if (string.IsNullOrEmpty(type)) return;
            Cell point = Key(type, record.position);
            // When the entry key differs from the type, the record is also filed under the key so
            // lookups by either name find it.
            bool cross = !string.IsNullOrEmpty(record.entry.key) && record.entry.key != type;
            Cell explicitPoint = cross ? Key(record.entry.key, record.position) : point;
            bool originPair = record.entry.dungeon && record.dungeonOrigin.HasValue;
            Cell originPoint = originPair ? Key(type, record.dungeonOrigin.Value) : point;
            // A dungeon's origin gets its own cell only if it falls in a different cell from the
            // position.
            bool stableOrigin = originPair && !originPoint.Equals(point);
            Cell explicitOrigin = cross && stableOrigin
                ? Key(record.entry.key, record.dungeonOrigin.Value)
                : explicitPoint;
            // Example: a dungeon whose entry key differs from its type and whose origin is in
            // another cell occupies 2 × 2 = 4 cells.
            int wanted = (cross ? 2 : 1) * (stableOrigin ? 2 : 1);
            Cell[] previous;
            // Fast path: if the cells are identical, only the dungeon identity may need
            // refreshing.
            if (indexed.TryGetValue(record, out previous) && previous.Length == wanted &&
                previous[0].Equals(point) && (!cross || previous[1].Equals(explicitPoint)) &&
                (!stableOrigin || previous[cross ? 2 : 1].Equals(originPoint)) &&
                (!cross || !stableOrigin || previous[3].Equals(explicitOrigin)))
            {
                AddDungeonIdentity(record, type);
                return;
            }
            // Otherwise every old membership is dropped and the record is refiled; the array order
            // must match the checks above.
            Remove(record);
            Cell[] keys = cross
                ? (stableOrigin ? new[] { point, explicitPoint, originPoint, explicitOrigin }
                                : new[] { point, explicitPoint })
                : (stableOrigin ? new[] { point, originPoint } : new[] { point });
            indexed[record] = keys;
            foreach (Cell key in keys)
                AddCell(key, record);
            AddDungeonIdentity(record, type);
        }

        internal void Remove(MarkerRecord record)
        {
            RemoveDungeonIdentity(record);
            if (!indexed.TryGetValue(record, out Cell[] keys)) return;
            foreach (Cell key in keys)
                if (cells.TryGetValue(key, out List<MarkerRecord> bucket))
                {
                    // Empty buckets are dropped so the cell map does not keep stale keys.
                    bucket.Remove(record);
                    if (bucket.Count == 0) cells.Remove(key);
                }
            indexed.Remove(record);
        }

        private void AddCell(Cell key, MarkerRecord record)
        {
            if (!cells.TryGetValue(key, out List<MarkerRecord> bucket))
                cells.Add(key, bucket = new List<MarkerRecord>());
            bucket.Add(record);
        }

        /// <summary>
        /// Searches the 3×3×3 block of 2-unit cells around the position, which covers well beyond
        /// the 0.1 and 0.25 proximity bounds. The first local record that passes Near is returned
        /// at once; otherwise the first shared one met is returned, or null.
        /// </summary>
        internal MarkerRecord Find(string type, Vector3 position)
        {
            if (string.IsNullOrEmpty(type)) return null;
            Cell center = Key(type, position);
            MarkerRecord sharedFallback = null;
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        Cell key = new Cell { Type = type, X = center.X + dx, Y = center.Y + dy, Z = center.Z + dz };
                        if (!cells.TryGetValue(key, out List<MarkerRecord> bucket)) continue;
                        foreach (MarkerRecord candidate in bucket)
                        {
                            if (CandidateIsCurrent != null && !CandidateIsCurrent(candidate)) continue;
                            if (!SharedDiscoveries.Near(candidate, position)) continue;
                            if (!candidate.shared) return candidate;
                            sharedFallback = sharedFallback ?? candidate;
                        }
                    }
            return sharedFallback;
        }


        // Reconcile the view observed by this session first.
        internal MarkerRecord FindSite(string type, Vector3 position, Vector3? origin)
        {
            // Without an origin this is plain Find. With one, Candidates also searches around the
            // origin and tests dungeons with SameEntrance, and a local record is still preferred
            // over the first shared one.
            if (!origin.HasValue) return Find(type, position);
            MarkerRecord sharedFallback = null;
            foreach (MarkerRecord candidate in Candidates(type, position, origin))
            {
                if (!candidate.shared) return candidate;
                sharedFallback = sharedFallback ?? candidate;
            }
            return sharedFallback;
        }

        internal IEnumerable<MarkerRecord> Candidates(string type, Vector3 position, Vector3? origin)
        {
            // A lazy iterator: nothing is searched until it is enumerated, and an empty type
            // yields nothing.
            if (string.IsNullOrEmpty(type)) yield break;
            HashSet<MarkerRecord> seen = new HashSet<MarkerRecord>();
            // Up to two centres, the position and the optional origin, each adding 27 cells; their
            // blocks can overlap, which the seen set also covers.
            Cell[] centers = origin.HasValue
                ? new[] { Key(type, position), Key(type, origin.Value) }
                : new[] { Key(type, position) };
            foreach (Cell center in centers)
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                        for (int dz = -1; dz <= 1; dz++)
                        {
                            Cell key = new Cell { Type = type, X = center.X + dx, Y = center.Y + dy, Z = center.Z + dz };
                            if (!cells.TryGetValue(key, out List<MarkerRecord> bucket)) continue;
                            foreach (MarkerRecord candidate in bucket)
                                // A record can occupy both its displayed and canonical cells.
                                if ((CandidateIsCurrent == null || CandidateIsCurrent(candidate)) && seen.Add(candidate) &&
                                    (candidate.entry.dungeon
                                        ? DungeonDiscoveries.SameEntrance(candidate, type, position, false, origin)
                                        : SharedDiscoveries.Near(candidate, position)))
                                    yield return candidate;
                        }
        }
    }

    // Hides a pin's icon and name behind a temporary canvas mask.
    internal sealed class SharedPinMask
    {
        /// <summary>
        /// Icon and name are handled independently, and each Part tracks one target object at a
        /// time.
        /// </summary>
        private readonly Part icon = new Part(), name = new Part();

        /// <summary>
        /// Calling again for the same pin only re-applies the hidden state; a different pin first
        /// releases the previous objects and leaves them inactive.
        /// </summary>
        internal void Hide(Minimap.PinData pin)
        {
            icon.Hide(pin.m_uiElement != null ? pin.m_uiElement.gameObject : null);
            name.Hide(pin.m_NamePinData?.PinNameGameObject);
        }

        /// <summary>
        /// Ends the mask for both parts and returns each object to the active state it had before
        /// it was hidden.
        /// </summary>
        internal void Restore()
        {
            icon.Release(true);
            name.Release(true);
        }

        private sealed class Part
        {
            private GameObject root;
            private CanvasGroup mask;
            /// <summary>
            /// The active state captured when a new target is first hidden, restored by
            /// Release(true).
            /// </summary>
            private bool previouslyActive;

            internal void Hide(GameObject target)
            {
                // Switching targets releases the old one without restoring it.
                if (root != target)
                {
                    Release(false);
                    root = target;
                    if (root != null)
                    {
                        previouslyActive = root.activeSelf;
                        root.SetActive(false);
                        // The CanvasGroup also stops the object from taking input or raycasts if
                        // something reactivates it.
                        mask = root.AddComponent<CanvasGroup>();
                        mask.interactable = false;
                        mask.blocksRaycasts = false;
                    }
                }
                // Newly spawned pins enter Minimap.UpdatePins after the Harmony Postfix and may
                // replace alpha. The canvas mask keeps them fully out of Valheim's pin raycasts.
                if (mask != null && mask.alpha != 0f) mask.alpha = 0f;
                // Re-applied on each call, because other code may reactivate the object between
                // calls.
                if (root != null && root.activeSelf) root.SetActive(false);
            }

            internal void Release(bool restoreActive)
            {
                // The normal path hides the vanilla pin. The failure/cleanup path is different:
                // leave the object disabled so MapTracker's new pin is the only live representation.
                if (!restoreActive && root != null)
                    root.SetActive(false);
                if (mask != null)
                {
                    mask.alpha = 1f;
                    // Alpha is reset before Destroy because Unity removes the component only at
                    // the end of the frame, and the object would otherwise stay transparent until
                    // then.
                    UnityEngine.Object.Destroy(mask);
                }
                if (restoreActive && root != null)
                    root.SetActive(previouslyActive);
                // Clearing both fields lets the next Hide start fresh and makes a second Release
                // do nothing.
                root = null;
                mask = null;
            }
        }
    }

    // Keeps a peer's reports intact while putting a hard ceiling on outbound
    // bursts and queueing even when there are many connected peers.
    internal sealed class SharingBudget
    {
        internal const int PacketBytes = 4096;
        internal const int EnvelopeBytes = 128;
        internal const int SocketQueueBytes = 4096;

        /// <summary>
        /// Token bucket: rate is the refill per second and capacity is the cap. The bucket starts
        /// full, with updated at 0, so the first Allows call refills from time 0 within that cap.
        /// </summary>
        private readonly float rate, capacity;
        private float available, updated;

        internal SharingBudget(float bytesPerSecond, float burstBytes)
        {
            rate = bytesPerSecond;
            capacity = burstBytes;
            available = burstBytes;
        }

        /// <summary>
        /// Refills by elapsed time times rate, capped at capacity, then checks without deducting,
        /// so callers follow a true result with Spend. Example: with rate 1000, capacity 4096, and
        /// an empty bucket at time 10, at time 12 available is 2000, so 1500 bytes pass but 4096 do
        /// not until about 14.1. Zero or negative sizes are refused, and a clock that goes
        /// backwards adds nothing.
        /// </summary>
        internal bool Allows(int bytes, float now)
        {
            available = Math.Min(capacity, available + Math.Max(0f, now - updated) * rate);
            updated = now;
            return bytes > 0 && bytes <= available;
        }

        /// <summary>
        /// Deducts without checking, so spending more than was allowed leaves a negative balance
        /// that later refills pay back first.
        /// </summary>
        internal void Spend(int bytes) => available -= bytes;
    }
}
