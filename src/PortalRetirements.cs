/*
 * Keeps one retired copy of each marker record, keyed by id. Add checks the id and type, returns
 * any record already stored under that id unchanged, and otherwise stores a new copy marked as
 * collected. Current compares by reference, so an equal but separate object does not count as
 * current.
 */
using System;
using System.Collections.Generic;

namespace MapTracker
{
  internal sealed class PortalRetirements
  {
    public IEnumerable<MarkerRecord> Records { get { return records.Values; } }

    public bool Contains(string id) { return id != null && records.ContainsKey(id); }

    public bool Current(MarkerRecord record)
    {
      MarkerRecord current;
      return record != null && records.TryGetValue(record.id, out current) && object.ReferenceEquals(record, current);
    }

    /// <summary>
    /// Accepts two colon-separated numbers, a nonzero long then a nonzero uint, in at most 64
    /// characters; "42:7" passes, while "0:7", "42" and "1:2:3" fail.
    /// </summary>
    public static bool ValidId(string id)
    {
      if (string.IsNullOrEmpty(id) || id.Length > 64) return false;
      var parts = id.Split(':');
      long creator;
      uint serial;
      return parts.Length == 2 &&
             long.TryParse(parts[0], out creator) && creator != 0 &&
             uint.TryParse(parts[1], out serial) && serial != 0;
    }

    public MarkerRecord Add(MarkerRecord source)
    {
      if (source == null || !ValidId(source.id) || string.IsNullOrEmpty(source.type)) return null;
      MarkerRecord existing;
      if (records.TryGetValue(source.id, out existing)) return existing;
      var retired = new MarkerRecord
      {
        id = source.id,
        type = source.type,
        position = source.position,
        collected = true,
        entry = source.entry
      };
      records.Add(retired.id, retired);
      return retired;
    }

    public void Remove(string id) { records.Remove(id); }
    public void Clear() { records.Clear(); }

    private readonly Dictionary<string, MarkerRecord> records = new Dictionary<string, MarkerRecord>();
  }
}
