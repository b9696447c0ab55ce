/*
 * Keeps user filter presets and deleted built-in preset names in one JSON document at a given
 * path. Every public member rereads and validates the file through ReadDocument, so nothing is
 * cached between calls, and a missing file yields a default document. Mutating members edit that
 * copy and pass it to Write, which swaps a freshly written temporary file into place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MapTracker;

public sealed class FilterPresetStore {
    readonly string path;
    public FilterPresetStore(string file) => path = file;
    public FilterPresetDocument ReadSnapshot() => ReadDocument();
    public List<FilterPreset> Read() => ReadDocument().presets.OrderBy(p => p.name, StringComparer.OrdinalIgnoreCase).ToList();
    FilterPresetDocument ReadDocument() {
        if (!File.Exists(path)) return new FilterPresetDocument();
        var document = DataJson.Read<FilterPresetDocument>(File.ReadAllText(path, Encoding.UTF8));
        if (document == null || document.schema != 1 || document.presets == null) throw new InvalidDataException("Unsupported filter preset document.");
        var list = document.presets;
        // One bad entry, or two names that differ only in case such as "Ores" and "ores", rejects
        // the whole document.
        if (list.Any(p => p == null || string.IsNullOrWhiteSpace(p.name) || p.types == null) || list.GroupBy(p => p.name, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1)) throw new InvalidDataException("Invalid filter presets.");
        // Normalized so callers can use Contains and Add when the file omits the list.
        if (document.deletedBuiltIns == null) document.deletedBuiltIns = new List<string>();
        return document;
    }
    public bool BuiltInDeleted(BuiltInFilterPreset kind) => ReadDocument().deletedBuiltIns.Contains(kind.ToString());
    public void DeleteBuiltIn(BuiltInFilterPreset kind) { var document = ReadDocument(); if (!document.deletedBuiltIns.Contains(kind.ToString())) { document.deletedBuiltIns.Add(kind.ToString()); Write(document); } }
    public void Save(FilterPreset preset) {
        // The limit applies to the trimmed name, which is what gets stored.
        if (preset == null || string.IsNullOrWhiteSpace(preset.name) || preset.name.Trim().Length > 80 || preset.types == null) throw new ArgumentException("Enter a preset name (1–80 characters).");
        preset.name = preset.name.Trim();
        var document = ReadDocument();
        var presets = document.presets;
        // Acts as an upsert: a preset whose name matches ignoring case is replaced.
        presets.RemoveAll(p => string.Equals(p.name, preset.name, StringComparison.OrdinalIgnoreCase));
        presets.Add(preset); Write(document);
    }
    public string Import(FilterPreset preset) {
        if (preset == null || string.IsNullOrWhiteSpace(preset.name) || preset.name.Length > 80 || preset.types == null) throw new ArgumentException("Invalid shared preset.");
        var document = ReadDocument(); string stem = preset.name.Trim(), name = stem; int copy = 2;
        // On a clash with a built-in enum name or an existing preset, appends " (2)", " (3)" and
        // so on, cutting the stem so the name stays within 80 characters: an 80-character stem
        // becomes its first 76 characters plus " (2)".
        while (Enum.GetNames(typeof(BuiltInFilterPreset)).Contains(name, StringComparer.OrdinalIgnoreCase) || document.presets.Any(p => string.Equals(p.name, name, StringComparison.OrdinalIgnoreCase))) {
            string suffix = " (" + (copy++) + ")"; name = stem.Substring(0, Math.Min(stem.Length, 80 - suffix.Length)) + suffix;
        }
        document.presets.Add(new FilterPreset { name = name, types = preset.types.ToDictionary(p => p.Key, p => new FilterPresetType { selected = p.Value.selected, keep = p.Value.keep, notify = p.Value.notify }) });
        Write(document); return name;
    }
    public bool Delete(string name) { var document = ReadDocument(); bool removed = document.presets.RemoveAll(p => string.Equals(p.name, name, StringComparison.OrdinalIgnoreCase)) > 0; if (removed) Write(document); return removed; }
    void Write(FilterPresetDocument document) {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        string temporary = path + ".tmp";
        // File.Replace keeps the old file as .bak; if any step throws, the finally block removes
        // the leftover temporary file.
        try { File.WriteAllText(temporary, DataJson.Write(document, true), new UTF8Encoding(false)); if (File.Exists(path)) File.Replace(temporary, path, path + ".bak"); else File.Move(temporary, path); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
