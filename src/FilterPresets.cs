/*
 * Converts between the live catalog settings and a FilterPreset. Capture snapshots every catalog
 * entry by key. Apply writes a preset back with configuration autosave suspended, then saves once
 * and requests a pin refresh.
 */
using System.Linq;

namespace MapTracker;

internal static class FilterPresets {
    internal static FilterPreset Capture(Plugin host, string name) => new() {
        name = name,
        types = host.Catalog.Entries.ToDictionary(e => e.key, e => new FilterPresetType {
            selected = e.Selected.Value,
            keep = e.KeepVisible != null && e.KeepVisible.Value,
            // Dropped items carry no notification setting in the document.
            notify = e.category == "Dropped items" ? null : host.Tracking.Discoveries.Notifies(e.key),
        }),
    };
    internal static void Apply(Plugin host, FilterPreset preset) {
        // The previous SaveOnConfigSet value is restored in finally even if applying throws, and
        // the single Save runs afterwards.
        bool saveOnSet = host.Config.SaveOnConfigSet; host.Config.SaveOnConfigSet = false;
        try {
            ApplyTypes(host.Catalog.Entries, preset, (entries, value) => host.Tracking.Discoveries.SetNotify(entries, value));
        }
        finally { host.Config.SaveOnConfigSet = saveOnSet; }
        host.Config.Save(); host.Tracking.RequestPinRefresh();
    }
    internal static void ApplyTypes(System.Collections.Generic.IEnumerable<CatalogEntry> entries, FilterPreset preset, System.Action<System.Collections.Generic.IEnumerable<CatalogEntry>, bool> notification = null) {
        var enabled = new System.Collections.Generic.List<CatalogEntry>();
        var disabled = new System.Collections.Generic.List<CatalogEntry>();
        foreach (CatalogEntry entry in entries) {
            preset.types.TryGetValue(entry.key, out FilterPresetType type);
            // Entries missing from the preset are reset to unselected and not kept visible, rather
            // than left alone.
            entry.Selected.Value = type != null && type.selected;
            if (entry.KeepVisible != null) entry.KeepVisible.Value = type?.keep == true;
            // A null notify leaves that entry's notification untouched; the rest are batched into
            // at most two callbacks, enabled first.
            if (type?.notify.HasValue == true) (type.notify.Value ? enabled : disabled).Add(entry);
        }
        if (enabled.Count > 0 && notification != null) notification(enabled, true);
        if (disabled.Count > 0 && notification != null) notification(disabled, false);
    }
}
