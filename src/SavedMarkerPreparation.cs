/*
 * Builds the saved marker file in steps. Prepare and PrepareWithRetirements are iterators that
 * yield one progress byte per record or retirement, so a caller can spread the work over frames.
 * They pass the finished SavedMarkerFile to the completed callback only after enumeration runs to
 * its end. Snapshots are cached on each record and reused while every field still matches. The
 * file's markers form a lazy sequence over fixed-size blocks, walked when WriteTo streams the JSON
 * through a hand-ordered JsonTextWriter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace MapTracker;

internal sealed class SavedMarkerFile
{
    public int schema = 1;
    public string world;
    public string character;
    public IEnumerable<SavedMarkerSnapshot> markers;
    public List<PortalDeletion> removedPortals = new();
    public List<string> locallyHiddenPortals = new();

    /// <summary>
    /// Writes fields in a fixed order by hand. dungeonOrigin and dungeonAliases are omitted when
    /// null, like the JsonProperty settings on the snapshot, and CloseOutput false leaves the
    /// caller's writer open.
    /// </summary>
    internal void WriteTo(System.IO.TextWriter output)
    {
        using var writer = new JsonTextWriter(output) { Formatting = Formatting.Indented, CloseOutput = false };
        writer.WriteStartObject();
        writer.WritePropertyName("schema"); writer.WriteValue(schema);
        writer.WritePropertyName("world"); writer.WriteValue(world);
        writer.WritePropertyName("character"); writer.WriteValue(character);
        writer.WritePropertyName("markers"); writer.WriteStartArray();
        // markers is enumerated here, so the lazy block sequence from Prepare is walked at write
        // time. It must not be null.
        foreach (var marker in markers)
        {
            writer.WriteStartObject();
            writer.WritePropertyName("id"); writer.WriteValue(marker.id);
            writer.WritePropertyName("type"); writer.WriteValue(marker.type);
            writer.WritePropertyName("position"); WritePosition(writer, marker.position);
            writer.WritePropertyName("collected"); writer.WriteValue(marker.collected);
            writer.WritePropertyName("visited"); writer.WriteValue(marker.visited);
            writer.WritePropertyName("completed"); writer.WriteValue(marker.completed);
            writer.WritePropertyName("completionRevision"); writer.WriteValue(marker.completionRevision);
            writer.WritePropertyName("completionAuthor"); writer.WriteValue(marker.completionAuthor);
            writer.WritePropertyName("pickedTime"); writer.WriteValue(marker.pickedTime);
            writer.WritePropertyName("portalTag"); writer.WriteValue(marker.portalTag);
            writer.WritePropertyName("imported"); writer.WriteValue(marker.imported);
            writer.WritePropertyName("favorite"); writer.WriteValue(marker.favorite);
            writer.WritePropertyName("shared"); writer.WriteValue(marker.shared);
            writer.WritePropertyName("observed"); writer.WriteValue(marker.observed);
            writer.WritePropertyName("sourcePeer"); writer.WriteValue(marker.sourcePeer);
            writer.WritePropertyName("creatureLevel"); writer.WriteValue(marker.creatureLevel);
            writer.WritePropertyName("creatureRelation"); writer.WriteValue(marker.creatureRelation);
            if (marker.dungeonOrigin.HasValue)
            {
                writer.WritePropertyName("dungeonOrigin");
                WritePosition(writer, marker.dungeonOrigin.Value);
            }
            if (marker.dungeonAliases != null)
            {
                writer.WritePropertyName("dungeonAliases"); writer.WriteStartArray();
                foreach (string alias in marker.dungeonAliases) writer.WriteValue(alias);
                writer.WriteEndArray();
            }
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        writer.WritePropertyName("removedPortals"); writer.WriteStartArray();
        // A null list still produces an empty array, so both portal arrays are always present in
        // the output.
        if (removedPortals != null) foreach (var item in removedPortals)
        {
            writer.WriteStartObject();
            writer.WritePropertyName("id"); writer.WriteValue(item.id);
            writer.WritePropertyName("type"); writer.WriteValue(item.type);
            writer.WritePropertyName("position"); WritePosition(writer, item.position);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        writer.WritePropertyName("locallyHiddenPortals"); writer.WriteStartArray();
        if (locallyHiddenPortals != null) foreach (string id in locallyHiddenPortals) writer.WriteValue(id);
        writer.WriteEndArray();
        writer.WriteEndObject();
    }

    private static void WritePosition(JsonTextWriter writer, Vector3 point)
    {
        writer.WriteStartObject();
        writer.WritePropertyName("x"); writer.WriteValue(point.x);
        writer.WritePropertyName("y"); writer.WriteValue(point.y);
        writer.WritePropertyName("z"); writer.WriteValue(point.z);
        writer.WriteEndObject();
    }
}

internal sealed class SavedMarkerSnapshot
{
    public string id, type;
    public Vector3 position;
    public bool collected, visited, completed;
    public long completionRevision, completionAuthor;
    public long pickedTime;
    public string portalTag;
    public bool imported, favorite, shared, observed;
    public long sourcePeer;
    public int creatureLevel, creatureRelation;
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public Vector3? dungeonOrigin;
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string[] dungeonAliases;

    /// <summary>
    /// Returns the record's cached snapshot when every field still matches. Otherwise it builds a
    /// new snapshot and stores it on the record for the next save.
    /// </summary>
    internal static SavedMarkerSnapshot Capture(MarkerRecord r)
    {
        var cached = r.savedSnapshot;
        if (cached != null && cached.Matches(r)) return cached;
        return r.savedSnapshot = new SavedMarkerSnapshot
        {
            id = r.id, type = r.type, position = r.position, collected = r.collected, visited = r.visited,
            completed = r.completed, completionRevision = r.completionRevision, completionAuthor = r.completionAuthor,
            pickedTime = r.pickedTime, portalTag = r.portalTag, imported = r.imported, favorite = r.favorite,
            shared = r.shared, observed = r.observed, sourcePeer = r.sourcePeer, creatureLevel = r.creatureLevel,
            creatureRelation = r.creatureRelation, dungeonOrigin = r.dungeonOrigin,
            dungeonAliases = r.dungeonAliases == null ? null : (string[])r.dungeonAliases.Clone()
        };
    }

    /// <summary>
    /// position uses Vector3.Equals, which compares components exactly, so any movement produces a
    /// new snapshot.
    /// </summary>
    private bool Matches(MarkerRecord r) =>
        id == r.id && type == r.type && position.Equals(r.position) && collected == r.collected &&
        visited == r.visited && completed == r.completed && completionRevision == r.completionRevision &&
        completionAuthor == r.completionAuthor && pickedTime == r.pickedTime && portalTag == r.portalTag &&
        imported == r.imported && favorite == r.favorite && shared == r.shared && observed == r.observed &&
        sourcePeer == r.sourcePeer && creatureLevel == r.creatureLevel && creatureRelation == r.creatureRelation &&
        Nullable.Equals(dungeonOrigin, r.dungeonOrigin) && SameAliases(dungeonAliases, r.dungeonAliases);

    private static bool SameAliases(string[] a, string[] b)
    {
        // Two null arrays match and a single null does not. Alias order matters.
        if (a == null || b == null) return a == b;
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
        return true;
    }
}

internal static class SavedMarkerPreparation
{
    internal static IEnumerable<byte> PrepareWithRetirements(string world, string character,
        IEnumerable<MarkerRecord> records, IEnumerable<MarkerRecord> retirements,
        Action<SavedMarkerFile> completed, IEnumerable<string> locallyHiddenPortals = null)
    {
        // Hidden ids and retirements are copied when enumeration starts, so later changes to the
        // caller's collections do not reach the file.
        var hidden = locallyHiddenPortals?.ToList() ?? new List<string>();
        var deleted = new List<PortalDeletion>();
        foreach (var retiring in retirements.ToArray())
        {
            deleted.Add(new PortalDeletion { id = retiring.id, type = retiring.type, position = retiring.position });
            // One zero step per retirement, so a long list is also spread over frames.
            yield return 0;
        }
        foreach (byte progress in Prepare(world, character, records, file =>
        {
            // Wraps the callback so the deletions and hidden ids are attached before the caller
            // sees the file.
            file.removedPortals = deleted; file.locallyHiddenPortals = hidden; completed(file);
        })) yield return progress;
    }

    internal static IEnumerable<byte> Prepare(string world, string character, IEnumerable<MarkerRecord> records,
        Action<SavedMarkerFile> completed)
    {
        // The record list is copied once, at the first step. Dynamic records are skipped but still
        // yield, so the step count equals the record count.
        var snapshot = records.ToArray();
        var blocks = new List<SavedMarkerSnapshot[]>();
        SavedMarkerSnapshot[] block = null;
        int count = 0;
        foreach (var record in snapshot)
        {
            if (!record.dynamic)
            {
                if (block == null || count == block.Length)
                {
                    // Fixed 1024-entry blocks grow storage without copying. For example, 2500
                    // static records need three blocks, the last holding 452 entries and 572 null
                    // slots.
                    block = new SavedMarkerSnapshot[1024]; blocks.Add(block); count = 0;
                }
                block[count++] = SavedMarkerSnapshot.Capture(record);
            }
            yield return 0;
        }
        completed(new SavedMarkerFile
        {
            world = world, character = character, markers = Rows(blocks)
        });
    }

    /// <summary>
    /// Skips the unused null slots at the end of the last block.
    /// </summary>
    private static IEnumerable<SavedMarkerSnapshot> Rows(List<SavedMarkerSnapshot[]> blocks)
    {
        foreach (var block in blocks) foreach (var row in block) if (row != null) yield return row;
    }
}
