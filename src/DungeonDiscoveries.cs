/*
 * Merges map markers that describe the same dungeon entrance into one surviving record, and draws
 * a vector dungeon symbol on minimap pins. Two records match when their types agree and their
 * positions or dungeon origins lie within 2 units of each other. The survivor absorbs the
 * duplicate's progress, flags, origin and ids, and the duplicate is then dropped through
 * MarkerLifetime.Forget with the removePin callback. Reconcile and ReconcileOwnedLocation merge
 * around one survivor using a SharedDiscoveryIndex, and RebindTracked moves an existing record to
 * a new runtime id. RemoveDuplicatesIncrementally is an iterator that deduplicates the whole
 * dictionary and yields after each bounded piece of work. DungeonIcon picks a silhouette kind from
 * the prefab name, and DungeonGraphic builds that silhouette as triangles.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MapTracker
{
    internal static class DungeonDiscoveries
    {
        /// <summary>
        /// Per-record cap on stored aliases; once it is reached, later ids are dropped and the
        /// earliest ones are kept.
        /// </summary>
        internal const int MaxAliases = 8;

        /// <summary>
        /// Only records with a dungeon origin collect aliases. An id is ignored when it is null or
        /// empty, longer than 64 characters, equal to the record's own id, already stored, or when
        /// 8 aliases already exist. A new array replaces the old one instead of being modified in
        /// place.
        /// </summary>
        internal static void RememberAlias(MarkerRecord record, string id)
        {
            if (!record.dungeonOrigin.HasValue || string.IsNullOrEmpty(id) || id.Length > 64 ||
                id == record.id ||
                record.dungeonAliases != null &&
                (record.dungeonAliases.Length >= MaxAliases || record.dungeonAliases.Contains(id)))
                return;
            // Keep runtime ids owned by this tile bounded without discarding the first
            // identity that revealed it.
            record.dungeonAliases = (record.dungeonAliases ?? new string[0]).Concat(new[] { id }).ToArray();
        }

        /// <summary>
        /// Runs each incoming alias through RememberAlias, so the same limits apply. The incoming
        /// record's own id is not added here; Merge adds it separately.
        /// </summary>
        internal static void AdoptAliases(MarkerRecord record, MarkerRecord incoming)
        {
            if (incoming.dungeonAliases != null)
                foreach (var alias in incoming.dungeonAliases) RememberAlias(record, alias);
        }

        /// <summary>
        /// Only non-shared, non-dynamic records whose catalog entry is a dungeon take part in
        /// rebinding and in the full duplicate pass. A null entry makes the record ineligible.
        /// </summary>
        private static bool Eligible(MarkerRecord record)
        {
            return !record.shared && !record.dynamic && record.entry?.dungeon == true;
        }

        private static bool Legacy(MarkerRecord record)
        {
            return record.imported && record.type != null &&
                record.type.StartsWith("legacy:", System.StringComparison.Ordinal);
        }

        /// <summary>
        /// Compares squared distance against 4, so no square root is needed, and the test is
        /// strict. For example, offsets of 1.5 on x and 1.5 on z give 2.25 + 2.25 = 4.5, which is
        /// not close.
        /// </summary>
        internal static bool Close(Vector3 a, Vector3 b)
        {
            const float radius = 2f;
            float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            return dx * dx + dy * dy + dz * dz < radius * radius;
        }

        /// <summary>
        /// The type check passes when the record's type or its entry key equals type, or when
        /// either side is legacy. When both sides have origins, only the origins are compared and
        /// the positions are ignored. Otherwise any pairing of a position or origin with the other
        /// side's position or origin within 2 units counts as a match.
        /// </summary>
        internal static bool SameEntrance(MarkerRecord record, string type, Vector3 position, bool legacy,
            Vector3? origin = null)
        {
            if (record.type != type && record.entry?.key != type && !Legacy(record) && !legacy)
                return false;
            if (record.dungeonOrigin.HasValue && origin.HasValue)
                return Close(record.dungeonOrigin.Value, origin.Value);
            return Close(record.position, position) ||
                record.dungeonOrigin.HasValue && Close(record.dungeonOrigin.Value, position) ||
                origin.HasValue && Close(record.position, origin.Value);
        }

        /// <summary>
        /// Completion progress is merged first. Collected and favorite are OR-ed, while imported is
        /// AND-ed, so the survivor stays imported only if both records were imported. The
        /// duplicate's id becomes an alias, and the name cache is cleared so the display name is
        /// rebuilt.
        /// </summary>
        internal static void Merge(MarkerRecord survivor, MarkerRecord duplicate)
        {
            DungeonProgress.Merge(survivor, duplicate);
            survivor.collected |= duplicate.collected;
            survivor.imported &= duplicate.imported;
            survivor.favorite |= duplicate.favorite;
            AdoptOrigin(survivor, duplicate);
            AdoptAliases(survivor, duplicate);
            RememberAlias(survivor, duplicate.id);
            survivor.nameCache = null;
        }

        /// <summary>
        /// Skips an incoming record that has no origin, or whose origin is 2 or more units from the
        /// record's own origin. A record that is not live takes the incoming position when its own
        /// position sits at the incoming origin. An existing origin is never overwritten.
        /// </summary>
        internal static void AdoptOrigin(MarkerRecord record, MarkerRecord incoming)
        {
            if (!incoming.dungeonOrigin.HasValue ||
                record.dungeonOrigin.HasValue && !Close(record.dungeonOrigin.Value, incoming.dungeonOrigin.Value))
                return;
            if (!record.live && Close(record.position, incoming.dungeonOrigin.Value))
                record.position = incoming.position;
            if (!record.dungeonOrigin.HasValue)
                record.dungeonOrigin = incoming.dungeonOrigin;
        }

        /// <summary>
        /// Returns false unless the survivor is a dungeon with an origin. The candidate and alias
        /// sequences are copied before looping because index.Remove and Forget change the
        /// collections during each merge. The survivor is re-added to the index after a pass that
        /// changed it; the second Add also runs when only the first pass merged.
        /// </summary>
        internal static bool Reconcile(IDictionary<string, MarkerRecord> records, MarkerRecord survivor,
            SharedDiscoveryIndex index, System.Action<MarkerRecord> removePin,
            System.Predicate<MarkerRecord> allow = null)
        {
            if (survivor.entry?.dungeon != true || !survivor.dungeonOrigin.HasValue)
                return false;
            bool changed = false;
            foreach (var duplicate in index.Candidates(survivor.type, survivor.position, survivor.dungeonOrigin).ToList())
            {
                if (ReferenceEquals(survivor, duplicate) || duplicate.entry?.dungeon != true ||
                    allow != null && !allow(duplicate)) continue;
                Merge(survivor, duplicate);
                index.Remove(duplicate);
                MarkerLifetime.Forget(records, duplicate, removePin);
                changed = true;
            }
            if (changed)
                index.Add(survivor);
            // foreach reads the alias array once, and RememberAlias assigns a new array, so
            // aliases gained during this loop are not visited in this call. An alias is merged
            // only if it still keys a separate dungeon record of the same type whose origin, if it
            // has one, is within 2 units.
            foreach (var alias in survivor.dungeonAliases ?? new string[0])
            {
                if (string.IsNullOrEmpty(alias) || !records.TryGetValue(alias, out var duplicate) ||
                    ReferenceEquals(duplicate, survivor) || duplicate.entry?.dungeon != true ||
                    duplicate.type != survivor.type || allow != null && !allow(duplicate) ||
                    duplicate.dungeonOrigin.HasValue && !Close(duplicate.dungeonOrigin.Value, survivor.dungeonOrigin.Value))
                    continue;
                Merge(survivor, duplicate);
                index.Remove(duplicate);
                MarkerLifetime.Forget(records, duplicate, removePin);
                changed = true;
            }
            if (changed)
                index.Add(survivor);
            return changed;
        }

        /// <summary>
        /// Absorbs only origin-less, non-dynamic dungeon records within radius of the survivor's
        /// origin that the owns predicate accepts. Records that already have an origin are left
        /// alone.
        /// </summary>
        internal static bool ReconcileOwnedLocation(IDictionary<string, MarkerRecord> records, MarkerRecord survivor,
            SharedDiscoveryIndex index, float radius, System.Predicate<MarkerRecord> owns,
            System.Action<MarkerRecord> removePin)
        {
            if (!survivor.dungeonOrigin.HasValue || survivor.entry?.dungeon != true)
                return false;
            bool changed = false;
            foreach (var duplicate in index.DungeonsInArea(
                         survivor.type, survivor.dungeonOrigin.Value, radius).ToList())
            {
                if (ReferenceEquals(survivor, duplicate) || duplicate.dynamic || duplicate.entry?.dungeon != true ||
                    duplicate.dungeonOrigin.HasValue || !owns(duplicate)) continue;
                Merge(survivor, duplicate);
                index.Remove(duplicate);
                MarkerLifetime.Forget(records, duplicate, removePin);
                changed = true;
            }
            if (changed)
                index.Add(survivor);
            return changed;
        }

        internal static MarkerRecord Rebind(IDictionary<string, MarkerRecord> records, string id,
            CatalogEntry entry, Vector3 position, System.Action<MarkerRecord> removePin)
        {
            return RebindTracked(records, id, entry, position, removePin, null);
        }

        /// <summary>
        /// Takes the first eligible record matching the entry key at this position, so with several
        /// matches the dictionary's enumeration order decides which one is used. It returns null
        /// when nothing matches. The record is removed under its old key and not re-inserted; the
        /// caller receives it already carrying the new id.
        /// </summary>
        internal static MarkerRecord RebindTracked(IDictionary<string, MarkerRecord> records, string id,
            CatalogEntry entry, Vector3 position, System.Action<MarkerRecord> removePin,
            System.Action<string> identityRetired)
        {
            var matches = records.Values.Where(r => Eligible(r) &&
                SameEntrance(r, entry.key, position, false));
            MarkerRecord record = matches.FirstOrDefault();
            if (record == null) return null;
            // A record matched through its entry key or as legacy has a pin drawn for its old
            // type, so that pin is removed.
            if (record.type != entry.key)
                removePin(record);
            string oldId = record.id;
            records.Remove(oldId);
            identityRetired?.Invoke(oldId);
            record.id = id;
            record.type = entry.key;
            record.entry = entry;
            record.position = position;
            RememberAlias(record, oldId);
            record.imported = false;
            return record;
        }

        /// <summary>
        /// Drains the incremental iterator in one go; the closure sets changed whenever a merge
        /// happens.
        /// </summary>
        internal static bool RemoveDuplicates(IDictionary<string, MarkerRecord> records,
            System.Action<MarkerRecord> removePin)
        {
            bool changed = false;
            foreach (var _ in RemoveDuplicatesIncrementally(records, removePin, () => { changed = true; }))
            {
            }
            return changed;
        }

        /// <summary>
        /// Snapshot of the sort keys, so comparisons during the sort do not read the records again.
        /// </summary>
        private struct PreparationEntry
        {
            internal MarkerRecord Record;
            internal bool Live, Origin, Legacy, Imported;
            internal string Id;
        }

        /// <summary>
        /// Live records come first, then records with an origin, then non-legacy, then
        /// non-imported, with ordinal id order breaking ties. For example, a live imported record
        /// sorts before a non-live one that has an origin, because the live check runs first.
        /// Earlier entries become the survivors.
        /// </summary>
        private static int ComparePreparation(PreparationEntry first, PreparationEntry second)
        {
            // Priority first, then record id to break ties.
            int comparison = second.Live.CompareTo(first.Live);
            if (comparison == 0) comparison = second.Origin.CompareTo(first.Origin);
            if (comparison == 0) comparison = first.Legacy.CompareTo(second.Legacy);
            if (comparison == 0) comparison = first.Imported.CompareTo(second.Imported);
            return comparison != 0
                ? comparison
                : System.StringComparer.Ordinal.Compare(first.Id, second.Id);
        }

        /// <summary>
        /// Yields after each record is collected, after each entry is built, for each sort step,
        /// after each processed entry and every 64 comparisons, so the caller can spread the work
        /// across frames. The records are copied with ToArray so that Forget can change the
        /// dictionary during the pass. changed is invoked once per merge.
        /// </summary>
        internal static IEnumerable<byte> RemoveDuplicatesIncrementally(
            IDictionary<string, MarkerRecord> records, System.Action<MarkerRecord> removePin, System.Action changed)
        {
            var candidates = new List<MarkerRecord>();
            foreach (var record in records.Values.ToArray())
            {
                if (Eligible(record)) candidates.Add(record);
                yield return 0;
            }

            // Materialize preparation work into bounded frames. The stable sort keeps
            // equal-key order deterministic while its merge operations are slice-bounded.
            var entrances = new PreparationEntry[candidates.Count];
            for (int index = 0; index < candidates.Count; index++)
            {
                var record = candidates[index];
                entrances[index] = new PreparationEntry {
                    Record = record,
                    Live = record.live,
                    Origin = record.dungeonOrigin.HasValue,
                    Legacy = Legacy(record),
                    Imported = record.imported,
                    Id = record.id
                };
                yield return 0;
            }
            foreach (var step in FrameWork.StableSort(entrances, entrances.Length, ComparePreparation))
                yield return step;
            var retained = new List<MarkerRecord>();
            // Entries are visited in priority order and retained ones are never replaced, so each
            // group of matching entrances collapses into its highest-priority record.
            foreach (var prepared in entrances)
            {
                var record = prepared.Record;
                // Each yield lets other code run, and a record may stop being current in the
                // meantime, so the check is repeated before and after the scan.
                if (!MarkerLifetime.Current(records, record)) { yield return 0; continue; }
                MarkerRecord survivor = null;
                // Candidate search itself can become a long tail when a pathological
                // realm retains many dungeons without a survivor. Bound each retained
                // candidate scan even though only one candidate turns into a merge.
                int comparisons = 0;
                foreach (var candidate in retained)
                {
                    if (!MarkerLifetime.Current(records, record)) break;
                    // Passes the record's legacy flag and origin so that SameEntrance compares
                    // origins when both records have them.
                    if (MarkerLifetime.Current(records, candidate) && SameEntrance(
                            candidate, record.type, record.position, Legacy(record), record.dungeonOrigin))
                    {
                        survivor = candidate;
                        break;
                    }
                    if (++comparisons == 64)
                    {
                        comparisons = 0;
                        yield return 0;
                    }
                }
                if (!MarkerLifetime.Current(records, record))
                {
                    yield return 0;
                    continue;
                }
                if (survivor == null)
                {
                    retained.Add(record);
                    yield return 0;
                }
                else
                {
                    Merge(survivor, record);
                    MarkerLifetime.Forget(records, record, removePin);
                    changed();
                    yield return 0;
                }
            }
        }

    }

    /// Adds a vector dungeon symbol to a minimap pin and hides the pin's ordinary icon,
    /// taking over its color.
    internal sealed class DungeonIcon
    {
        /// <summary>
        /// The single symbol renderer for this icon; it is recreated whenever the pin's UI element
        /// changes.
        /// </summary>
        private DungeonGraphic graphic;
        internal UnityEngine.UI.Graphic Graphic => graphic;

        internal static bool HasSymbol(CatalogEntry entry)
        {
            // Every dungeon entry qualifies, plus the one AshlandRuins entry that is not marked as
            // a dungeon.
            return entry != null && (entry.dungeon ||
                // Ashlands Ruins is deliberately excluded from the generic dungeon category;
                // only its concrete prefab receives this compact motif.
                entry.key == "location:AshlandRuins" && entry.prefab == "AshlandRuins");
        }

        internal void Update(Minimap.PinData pin, string prefab)
        {
            // Minimap can rebuild a pin's retained UI after scrolling or mode changes.
            // Keep the unique vector renderer attached to the current retained canvas.
            if (graphic != null && graphic.transform.parent != pin.m_uiElement)
            {
                UnityEngine.Object.Destroy(graphic.gameObject);
                graphic = null;
            }
            if (graphic == null)
            {
                var shape = new UnityEngine.GameObject("DungeonEntranceIcon",
                    typeof(RectTransform), typeof(CanvasRenderer), typeof(DungeonGraphic));
                shape.layer = pin.m_uiElement.gameObject.layer;
                shape.transform.SetParent(pin.m_uiElement, false);
                // As the first sibling it draws beneath the pin's other children. The anchors from
                // 0 to 1 with zero offsets make it fill the pin element.
                shape.transform.SetAsFirstSibling();
                var rect = (RectTransform)shape.transform;
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = rect.offsetMax = Vector2.zero;
                graphic = shape.GetComponent<DungeonGraphic>();
                graphic.raycastTarget = false;
                // The kind is fixed when the graphic is created; a later call with another prefab
                // does not change it unless the graphic is rebuilt.
                graphic.Kind = Kind(prefab);
            }
            // Runs on every call, so the symbol keeps following the icon's current tint while the
            // icon itself stays hidden.
            if (pin.m_iconElement != null)
            {
                pin.m_iconElement.enabled = false;
                graphic.color = pin.m_iconElement.color;
            }
        }

        /// <summary>
        /// Case-insensitive checks run in order, and the first hit wins.
        /// "Mistlands_DvergrBossEntrance1" contains "boss", so it returns 3 before the mistlands
        /// test is reached. "TrollCave02" matches "cave" and returns 1, while only an exact "troll"
        /// matches that word. Anything unmatched returns 0.
        /// </summary>
        internal static int Kind(string prefab)
        {
            string value = (prefab ?? "").ToLowerInvariant();
            if (value == "ashlandruins") return 4;
            if (value.Contains("boss") || value.Contains("fortress") || value.Contains("tower")) return 3;
            if (value.Contains("mistlands") || value.Contains("mine")) return 2;
            if (value.Contains("cave") || value.Contains("hole") || value.Contains("morgen") ||
                value == "troll") return 1;
            return 0;
        }
    }

    /// Small vertex-drawn dungeon silhouette in the pin's icon color over a dark outline.
    public sealed class DungeonGraphic : UnityEngine.UI.MaskableGraphic
    {
        internal int Kind;
        Vector2 center;
        float scale;

        protected override void OnPopulateMesh(UnityEngine.UI.VertexHelper mesh)
        {
            mesh.Clear();
            // Shape coordinates lie in -1..1, so a scale of 0.47 of the smaller side makes the
            // silhouette span 94% of the rect. The dark shade keeps the icon's alpha.
            var r = GetPixelAdjustedRect(); center = r.center; scale = Mathf.Min(r.width, r.height) * .47f;
            var shade = new UnityEngine.Color(.08f, .07f, .06f, color.a);
            // In every kind, later shapes draw over earlier ones, so the shade outline goes first,
            // the color fill on top, and the shade details last.
            if (Kind == 1)
            {
                // concave rock wall + rough vault
                Shape(mesh, shade, -1, -.9f, -.85f, .25f, -.25f, 1, .25f, .8f, .95f, .3f, 1, -.9f);
                Shape(mesh, color, -.84f, -.74f, -.69f, .17f, -.22f, .81f, .18f, .64f, .79f, .21f, .84f, -.74f);
                Shape(mesh, shade, -.46f, -.75f, -.35f, .08f, 0, .39f, .35f, .08f, .46f, -.75f);
            }
            else if (Kind == 2)
            {
                // minecart rails and supports
                Bar(mesh, shade, -.8f, -.8f, .72f, .71f, .28f); Bar(mesh, shade, .8f, -.8f, -.72f, .71f, .28f);
                Bar(mesh, color, -.75f, -.75f, .65f, .65f, .13f); Bar(mesh, color, .75f, -.75f, -.65f, .65f, .13f);
                Bar(mesh, shade, .15f, .96f, 1, .08f, .32f); Bar(mesh, shade, -.15f, .96f, -1, .08f, .32f);
                Bar(mesh, color, .17f, .91f, .93f, .11f, .16f); Bar(mesh, color, -.17f, .91f, -.93f, .11f, .16f);
            }
            else if (Kind == 3)
            {
                // fortress superstructure and battlements
                Shape(mesh, shade, -.88f, -1, -.88f, .62f, .88f, .62f, .88f, -1);
                Shape(mesh, shade, -.88f, .6f, -.88f, .95f, -.36f, .95f, -.36f, .6f);
                Shape(mesh, shade, .36f, .6f, .36f, .95f, .88f, .95f, .88f, .6f);
                Shape(mesh, color, -.7f, -.83f, -.7f, .45f, .7f, .45f, .7f, -.83f);
                Shape(mesh, color, -.7f, .4f, -.7f, .77f, -.53f, .77f, -.53f, .4f);
                Shape(mesh, color, .53f, .4f, .53f, .77f, .7f, .77f, .7f, .4f);
                Shape(mesh, shade, -.27f, -.85f, -.27f, -.22f, 0, -.03f, .27f, -.22f, .27f, -.85f);
            }
            else if (Kind == 4)
            {
                // Ashlands ruin: two columns, a broken crossbeam and steps
                Shape(mesh, shade, -.87f, -.96f, -.87f, .33f, -.39f, .33f, -.39f, -.96f);
                Shape(mesh, shade, .39f, -.96f, .39f, .2f, .87f, .2f, .87f, -.96f);
                Shape(mesh, shade, -.98f, .27f, -.12f, 1, .04f, .7f, -.68f, .07f);
                Shape(mesh, shade, .14f, .69f, .39f, .78f, .98f, .21f, .69f, .01f);
                Shape(mesh, color, -.73f, -.82f, -.73f, .25f, -.53f, .25f, -.53f, -.82f);
                Shape(mesh, color, .53f, -.82f, .53f, .12f, .73f, .12f, .73f, -.82f);
                Shape(mesh, color, -.78f, .25f, -.16f, .79f, -.13f, .68f, -.67f, .22f);
                Shape(mesh, color, .32f, .61f, .38f, .61f, .77f, .23f, .69f, .19f);
                Shape(mesh, shade, -.24f, -.98f, -.19f, -.67f, .03f, -.73f, .08f, -.98f);
                Shape(mesh, color, -.12f, -.86f, -.1f, -.81f, -.04f, -.83f, -.02f, -.86f);
            }
            else
            {
                // tall stone portal
                Shape(mesh, shade, -.92f, -1, -.92f, .44f, -.52f, .88f, 0, 1, .52f, .88f, .92f, .44f, .92f, -1);
                Shape(mesh, color, -.73f, -.82f, -.73f, .36f, -.43f, .71f, 0, .83f, .43f, .71f, .73f, .36f, .73f, -.82f);
                Shape(mesh, shade, -.39f, -.85f, -.39f, .17f, -.2f, .37f, 0, .43f, .2f, .37f, .39f, .17f, .39f, -.85f);
                Bar(mesh, color, 0, -.64f, 0, .16f, .08f);
                Bar(mesh, color, -.25f, -.22f, .25f, -.22f, .08f);
            }
        }

        /// <summary>
        /// p holds flat x,y pairs in unit space, which are scaled around the rect center. It
        /// triangulates as a fan from the first vertex; four points give triangles (0,1,2) and
        /// (0,2,3).
        /// </summary>
        void Shape(UnityEngine.UI.VertexHelper mesh, UnityEngine.Color fill, params float[] p)
        {
            int first = mesh.currentVertCount;
            for (int i = 0; i < p.Length; i += 2)
                mesh.AddVert(center + new Vector2(p[i], p[i + 1]) * scale, fill, Vector4.zero);
            for (int i = 1; i < p.Length / 2 - 1; i++) mesh.AddTriangle(first, first + i, first + i + 1);
        }

        /// <summary>
        /// Builds a quad around segment a to b, offset by a perpendicular of half the width. For
        /// example, (0,-.64) to (0,.16) with width .08 gives an offset of (-.04,0).
        /// </summary>
        void Bar(UnityEngine.UI.VertexHelper mesh, UnityEngine.Color fill, float x1, float y1, float x2, float y2, float width)
        {
            var a = new Vector2(x1, y1); var b = new Vector2(x2, y2);
            var n = new Vector2(-(b - a).y, (b - a).x).normalized * width * .5f;
            Shape(mesh, fill, (a + n).x, (a + n).y, (b + n).x, (b + n).y, (b - n).x, (b - n).y, (a - n).x, (a - n).y);
        }
    }
}
