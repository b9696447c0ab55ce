/*
 * Steps through the filter presets and applies the next one, and keeps row objects for sharing
 * recipients in step with the player list. On every call, Cycle rebuilds the list from the
 * built-in presets that are not marked deleted, followed by the saved presets sorted by name. It
 * finds the last applied name and applies the preset after it, wrapping at the end.
 * PresetRecipientRows creates rows for new players and updates every listed row with its index. It
 * hands the rows of players no longer listed to a remove callback.
 */
using System;
using System.IO;
using System.Linq;

namespace MapTracker
{
  internal sealed class PresetCycler
  {
    private readonly Plugin host;
    private readonly FilterPresetStore store = new FilterPresetStore(Path.Combine(BepInEx.Paths.ConfigPath, "MapTracker", "presets.json"));
    private string current;

    public PresetCycler(Plugin plugin) { host = plugin; }

    /// <summary>
    /// Records a preset name applied elsewhere, so the next Cycle continues from it.
    /// </summary>
    public void Loaded(string name) { current = name; }

    public void Cycle()
    {
      try
      {
        if (!host.Catalog.Ready) return;
        var document = store.ReadSnapshot();
        var all = new System.Collections.Generic.List<FilterPreset>();
        foreach (var builtIn in (BuiltInFilterPreset[])Enum.GetValues(typeof(BuiltInFilterPreset)))
        {
          if (document.deletedBuiltIns.Contains(builtIn.ToString())) continue;
          var preset = BuiltInFilterPresets.Build(host.Catalog.Entries, builtIn);
          preset.name = "Built-in: " + builtIn;
          all.Add(preset);
        }
        all.AddRange(document.presets.OrderBy(p => p.name, StringComparer.OrdinalIgnoreCase));
        if (all.Count == 0)
        {
          Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, "No presets available.");
          return;
        }
        // When current is null or no longer listed, FindIndex gives -1 and the first preset is
        // chosen; with three presets and current at index 2, (2+1)%3 picks index 0.
        int index = all.FindIndex(p => p.name == current);
        var next = all[(index + 1) % all.Count];
        FilterPresets.Apply(host, next);
        current = next.name;
        Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, "Preset: " + current);
        host.Window.Refresh();
      }
      catch (Exception error) { host.Report("Preset cycling failed", error); }
    }
  }

  internal sealed class PresetRecipientRows<TRow> where TRow : class
  {
    private readonly System.Collections.Generic.Dictionary<long, TRow> rows = new System.Collections.Generic.Dictionary<long, TRow>();
    private readonly System.Collections.Generic.HashSet<long> present = new System.Collections.Generic.HashSet<long>();
    private readonly System.Collections.Generic.List<long> removed = new System.Collections.Generic.List<long>();

    public void Refresh(System.Collections.Generic.IList<PresetSharing.Recipient> players,
                        Func<PresetSharing.Recipient, TRow> create,
                        Action<TRow, PresetSharing.Recipient, int> update,
                        Action<TRow> remove)
    {
      present.Clear();
      for (int i = 0; i < players.Count; i++)
      {
        var player = players[i];
        present.Add(player.Id);
        TRow row;
        if (!rows.TryGetValue(player.Id, out row)) rows.Add(player.Id, row = create(player));
        update(row, player, i);
      }
      removed.Clear();
      // Keys are gathered first because a Dictionary cannot be changed while it is being
      // enumerated.
      foreach (var entry in rows) if (!present.Contains(entry.Key)) removed.Add(entry.Key);
      foreach (var id in removed)
      {
        var row = rows[id];
        rows.Remove(id);
        remove(row);
      }
    }

    public void Clear() { rows.Clear(); present.Clear(); removed.Clear(); }
  }
}
