/*
 * Chooses, for one peer, which markers go into the next sharing batch, and remembers what that
 * peer has confirmed. Select takes at most 8 records per call. It drains the urgent queue fed by
 * Prioritize first, then continues a round-robin scan over the caller's list. A record is skipped
 * when its last committed snapshot still matches and its resend interval has not passed. Commit
 * stores snapshots only for a confirmed batch, so a batch that is never confirmed is picked again
 * later. Current, Retained and Prepare are optional caller hooks used during selection and commit.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MapTracker
{
    // Per-peer delta tracking.  Sends only markers that are new to this peer or
    // whose fields have materially changed since the last send.
    internal sealed class SharingDelta
    {
        /// <summary>
        /// One shared empty result returned by every instance; callers must not add to it.
        /// </summary>
        private static readonly List<MarkerRecord> Empty = new List<MarkerRecord>(0);
        /// <summary>
        /// Snapshot of each marker as last committed, keyed by id; no entry means the peer has
        /// nothing confirmed for that id.
        /// </summary>
        private readonly Dictionary<string, State> sent = new Dictionary<string, State>();
        /// <summary>
        /// Scratch list for keys to remove after enumeration, because a dictionary cannot be
        /// modified while it is being iterated.
        /// </summary>
        private readonly List<string> retired = new List<string>();
        /// <summary>
        /// Markers to send ahead of the scan, capped at 64 entries by Prioritize.
        /// </summary>
        private readonly Dictionary<string, MarkerRecord> urgent = new Dictionary<string, MarkerRecord>();
        /// <summary>
        /// Records scanned with nothing due since the last find; reaching the list size means a
        /// full empty pass.
        /// </summary>
        private int emptyExamined;
        private float idleUntil;
        private int cursor;
        /// <summary>
        /// -1 makes the first Select treat the list as changed.
        /// </summary>
        private int lastRecordCount = -1;
        internal Func<MarkerRecord, bool> Current;
        internal Func<string, bool> Retained;
        internal Action<MarkerRecord> Prepare;

        internal void Prioritize(MarkerRecord record)
        {
            if (!Eligible(record)) return;
            // When the queue is full and the id is new, the first key in enumeration order is
            // evicted; an id already queued only has its record replaced.
            if (urgent.Count >= 64 && !urgent.ContainsKey(record.id))
            {
                string oldest = null;
                foreach (string id in urgent.Keys) { oldest = id; break; }
                urgent.Remove(oldest);
            }
            urgent[record.id] = record;
            idleUntil = 0f;
        }

        private static bool Eligible(MarkerRecord record)
        {
            // Rejects null records, an empty id or type, and any id, type or portal tag longer
            // than 256 characters; a null portalTag is allowed.
            return record != null && !string.IsNullOrEmpty(record.id) && record.id.Length <= 256 &&
                !string.IsNullOrEmpty(record.type) && record.type.Length <= 256 &&
                (record.portalTag == null || record.portalTag.Length <= 256);
        }

        private static bool Selected(List<MarkerRecord> records, string id)
        {
            // A linear search is enough because the batch never holds more than 8 records.
            foreach (MarkerRecord record in records) if (record.id == id) return true;
            return false;
        }

        internal List<MarkerRecord> Select(IReadOnlyList<MarkerRecord> records, float now, bool creatures)
        {
            // A change in list length clears the idle backoff so that added or removed markers are
            // scanned at once; a change of content at the same length does not.
            if (records.Count != lastRecordCount)
            {
                lastRecordCount = records.Count;
                emptyExamined = 0;
                idleUntil = 0f;
            }
            // After a full empty pass no scan runs for 0.1 s, unless urgent work is queued.
            if (now < idleUntil && urgent.Count == 0) return Empty;
            List<MarkerRecord> due = null;
            retired.Clear();
            foreach (KeyValuePair<string, MarkerRecord> pair in urgent)
            {
                MarkerRecord urgentRecord = pair.Value;
                // An urgent entry is dropped if its record's id no longer matches the key, if it
                // is no longer eligible, or if Current rejects it.
                if (pair.Key != urgentRecord.id || !Eligible(urgentRecord) || Current != null && !Current(urgentRecord))
                {
                    retired.Add(pair.Key);
                    continue;
                }
                // Prepare runs before the comparison, so the record's fields are brought up to
                // date before they are checked against the snapshot.
                Prepare?.Invoke(urgentRecord);
                State urgentState;
                // An urgent record that already matches its snapshot is dropped whatever its age;
                // the scan's resend interval does not apply here.
                if (sent.TryGetValue(urgentRecord.id, out urgentState) && urgentState.EquivalentTo(urgentRecord, creatures))
                {
                    retired.Add(pair.Key);
                    continue;
                }
                if (due == null) due = new List<MarkerRecord>(8);
                // A copy is queued, so later edits to the live record do not change the batch that
                // will be committed.
                due.Add(Copy(urgentRecord));
                // Urgent entries not reached stay queued for the next call.
                if (due.Count == 8) break;
            }
            foreach (string key in retired) urgent.Remove(key);
            retired.Clear();
            // At most 128 records are examined per call; with 500 records, a full pass takes four
            // calls.
            int examined = Math.Min(records.Count, 128);
            for (int step = 0; step < examined && (due == null || due.Count < 8); step++)
            {
                // Wrapping before indexing also covers a list that has shrunk below the saved
                // cursor.
                if (cursor >= records.Count) cursor = 0;
                MarkerRecord record = records[cursor++];
                // Skips records already taken from the urgent queue for this batch.
                if (!Eligible(record) || due != null && Selected(due, record.id)) continue;
                Prepare?.Invoke(record);
                State previous;
                // An unchanged record is still resent after 3 s for creatures, 15 s for observed
                // markers and 120 s otherwise; a static unobserved marker committed at 10 s is
                // skipped until now reaches 130 s.
                if (sent.TryGetValue(record.id, out previous) && previous.EquivalentTo(record, creatures) &&
                    now - previous.Sent < (creatures ? 3 : record.observed ? 15 : 120)) continue;
                if (due == null) due = new List<MarkerRecord>(8);
                due.Add(Copy(record));
            }
            if (due != null) emptyExamined = 0;
            else
            {
                // With 300 records and 128 per call, three empty calls add up to 384, which is at
                // least 300, so the idle window starts.
                emptyExamined += examined;
                if (emptyExamined >= records.Count)
                {
                    idleUntil = now + 0.1f;
                    emptyExamined = 0;
                }
            }
            return due ?? Empty;
        }

        /// <summary>
        /// Call with the batch the peer confirmed. Ids that Retained rejects lose their snapshot
        /// and urgent entry. For the rest, the snapshot and send time are updated, and the urgent
        /// entry is cleared only if it is still exactly the sent version, so an edit made while the
        /// batch was in flight stays queued.
        /// </summary>
        internal void Commit(IReadOnlyList<MarkerRecord> records, float now)
        {
            for (int index = 0; index < records.Count; index++)
            {
                MarkerRecord record = records[index];
                if (Retained != null && !Retained(record.id))
                {
                    Forget(record.id);
                    continue;
                }
                State state;
                if (!sent.TryGetValue(record.id, out state)) sent.Add(record.id, state = new State());
                state.Capture(record, now);
                MarkerRecord pending;
                if (urgent.TryGetValue(record.id, out pending) && Equivalent(pending, record, false))
                    urgent.Remove(record.id);
            }
        }

        /// <summary>
        /// Returns to a fresh-peer state, so every eligible marker becomes due again.
        /// </summary>
        internal void Reset()
        {
            sent.Clear();
            urgent.Clear();
            cursor = 0;
            emptyExamined = 0;
            lastRecordCount = -1;
            idleUntil = 0f;
        }

        /// <summary>
        /// A null id is ignored; clearing the idle state makes the next Select scan immediately.
        /// </summary>
        internal void Forget(string id)
        {
            if (id == null) return;
            sent.Remove(id);
            urgent.Remove(id);
            emptyExamined = 0;
            idleUntil = 0f;
        }

        /// <summary>
        /// Drops snapshots whose id is not in current; the urgent queue is not touched.
        /// </summary>
        internal void Prune(ISet<string> current)
        {
            retired.Clear();
            foreach (string id in sent.Keys) if (!current.Contains(id)) retired.Add(id);
            foreach (string id in retired) sent.Remove(id);
            retired.Clear();
        }

        /// <summary>
        /// Checks the same fields as State.EquivalentTo. Positions must match exactly, except for
        /// creatures, where a squared distance up to 0.01 (0.1 units) is tolerated. favorite,
        /// shared, sourcePeer and runtime fields are not compared.
        /// </summary>
        internal static bool Equivalent(MarkerRecord a, MarkerRecord b, bool creatures)
        {
            Vector3 delta = a.position - b.position;
            return a.type == b.type &&
                delta.x * delta.x + delta.y * delta.y + delta.z * delta.z <= (creatures ? 0.01f : 0f) &&
                a.creatureLevel == b.creatureLevel &&
                a.creatureRelation == b.creatureRelation &&
                a.collected == b.collected &&
                a.visited == b.visited &&
                a.completed == b.completed &&
                a.completionRevision == b.completionRevision &&
                a.completionAuthor == b.completionAuthor &&
                a.portalTag == b.portalTag &&
                a.pickedTime == b.pickedTime &&
                a.observed == b.observed &&
                a.imported == b.imported &&
                Nullable.Equals(a.dungeonOrigin, b.dungeonOrigin) &&
                SameAliases(a.dungeonAliases, b.dungeonAliases);
        }

        internal static bool SameAliases(string[] a, string[] b)
        {
            // The same reference, including both null, is equal; null counts as length zero, so
            // null equals an empty array.
            if (a == b) return true;
            int count = a == null ? 0 : a.Length;
            if (count != (b == null ? 0 : b.Length)) return false;
            for (int index = 0; index < count; index++) if (a[index] != b[index]) return false;
            return true;
        }

        /// <summary>
        /// Copies only the fields that are compared and shared. The alias array is cloned so that
        /// later edits to it cannot alter the copy.
        /// </summary>
        internal static MarkerRecord Copy(MarkerRecord r)
        {
            return new MarkerRecord
            {
                id = r.id,
                type = r.type,
                position = r.position,
                collected = r.collected,
                visited = r.visited,
                completed = r.completed,
                pickedTime = r.pickedTime,
                portalTag = r.portalTag,
                imported = r.imported,
                completionRevision = r.completionRevision,
                completionAuthor = r.completionAuthor,
                observed = r.observed,
                creatureLevel = r.creatureLevel,
                creatureRelation = r.creatureRelation,
                dungeonOrigin = r.dungeonOrigin,
                dungeonAliases = r.dungeonAliases == null ? null : (string[])r.dungeonAliases.Clone()
            };
        }

        // Minimal per-marker snapshot stored on the sharing side
        private sealed class State
        {
            private string type;
            private string portalTag;
            private Vector3 position;
            private bool collected;
            private bool visited;
            private bool completed;
            private bool observed;
            private bool imported;
            private long completionRevision;
            private long completionAuthor;
            private long pickedTime;
            private int creatureLevel;
            private int creatureRelation;
            private Vector3? dungeonOrigin;
            private string[] dungeonAliases;
            /// <summary>
            /// Time of the confirmed send, used for the resend intervals in Select.
            /// </summary>
            internal float Sent;

            internal void Capture(MarkerRecord record, float now)
            {
                type = record.type;
                portalTag = record.portalTag;
                position = record.position;
                collected = record.collected;
                visited = record.visited;
                completed = record.completed;
                observed = record.observed;
                imported = record.imported;
                completionRevision = record.completionRevision;
                completionAuthor = record.completionAuthor;
                pickedTime = record.pickedTime;
                creatureLevel = record.creatureLevel;
                creatureRelation = record.creatureRelation;
                dungeonOrigin = record.dungeonOrigin;
                // The aliases are cloned only when they differ from the stored copy.
                if (!SharingDelta.SameAliases(dungeonAliases, record.dungeonAliases))
                    dungeonAliases = record.dungeonAliases == null ? null : (string[])record.dungeonAliases.Clone();
                Sent = now;
            }

            internal bool EquivalentTo(MarkerRecord record, bool creatures)
            {
                Vector3 delta = position - record.position;
                return type == record.type &&
                    delta.x * delta.x + delta.y * delta.y + delta.z * delta.z <= (creatures ? 0.01f : 0f) &&
                    creatureLevel == record.creatureLevel &&
                    creatureRelation == record.creatureRelation &&
                    collected == record.collected &&
                    visited == record.visited &&
                    completed == record.completed &&
                    completionRevision == record.completionRevision &&
                    completionAuthor == record.completionAuthor &&
                    portalTag == record.portalTag &&
                    pickedTime == record.pickedTime &&
                    observed == record.observed &&
                    imported == record.imported &&
                    Nullable.Equals(dungeonOrigin, record.dungeonOrigin) &&
                    SharingDelta.SameAliases(dungeonAliases, record.dungeonAliases);
            }
        }
    }
}
