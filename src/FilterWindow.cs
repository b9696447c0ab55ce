/*
 * Holds the filter panel's view state (search text, category, focused key and the keep-only and
 * selected-only toggles), turns it into the list of choices the panel shows, and writes selection
 * changes back to config entries. Toggle, Focus and Close drive the panel's visibility, while Tick
 * is meant to run every frame to update the map button, route Escape and tick the panel. The three
 * setters all follow one pattern: suspend the config's save-on-set, write every member entry of
 * the affected choices, restore the flag, then save once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MapTracker
{
    /// <summary>
    ///     Bridges the map button and MapTracker's config-backed selection model. Each choice
    ///     groups catalog entries; selecting a choice writes exactly the entries it represents,
    ///     so reopening the menu reflects the same state.
    /// </summary>
    internal sealed class FilterWindow
    {
        private readonly MapFilterButton mapButton;
        private readonly NativeFilterPanel panel;
        internal readonly Plugin Host;
        internal bool Open { get; private set; }
        /// <summary>
        /// Stays true while a sharing dialog is open even after the window closes; FilterInputPatch
        /// and FilterCursorPatch read it to suppress player input and report a visible text input.
        /// </summary>
        internal bool InputBlocked => Open || panel.SharingModalOpen;

        /// <summary>Current panel state; owned here rather than by the panel it drives.</summary>
        internal string Search = "";
        internal string Category = "";

        /// <summary>
        /// FocusedKey is set only by Focus; KeepOnly and SelectedOnly narrow the list returned by
        /// Filtered.
        /// </summary>
        internal string FocusedKey; internal bool KeepOnly, SelectedOnly;

        internal FilterWindow(Plugin plugin)
        {
            Host = plugin;
            mapButton = new MapFilterButton(this);
            panel = new NativeFilterPanel(this);
        }
        /// <summary>
        /// Does nothing without a local player, so the window cannot be opened outside a loaded
        /// game.
        /// </summary>
        internal void Toggle() { if (Player.m_localPlayer != null) { Open = !Open; panel.SetVisible(Open); } }
        internal void Close() { Open = false; panel.SetVisible(false); }
        internal void Refresh() => panel.Refresh();

        /// <summary>
        /// Clears the search and both toggles and switches to the entry's category, so the focused
        /// entry cannot be hidden by earlier filters.
        /// </summary>
        internal void Focus(CatalogEntry entry)
        {
            if (entry == null || Player.m_localPlayer == null) return;
            Category = entry.category;
            Search = "";
            FocusedKey = entry.key;
            KeepOnly = SelectedOnly = false;
            Open = true;
            panel.SetVisible(true);
            panel.Focus(entry.key);
        }

        internal void Tick()
        {
            mapButton.Tick();
            // Without a local player the window is closed and the panel disposed on every tick.
            // Escape goes first to the sharing dialog, even when the window is closed, then to the
            // discoveries and presets views, and closes the window only if none of them consumed
            // it.
            if (Player.m_localPlayer == null) { Close(); panel.Dispose(); }
            else if (Input.GetKeyDown(KeyCode.Escape) &&
                     !panel.DismissSharing() &&
                     Open && !panel.DismissDiscoveries() && !panel.DismissPresets()) Close();
            if (Open) panel.Tick();
            // Sharing keeps ticking while the window is closed, matching InputBlocked, which also
            // covers an open sharing dialog.
            if (Player.m_localPlayer != null) panel.TickSharing();
        }

        internal bool ContainsMapButtonPointer() => mapButton.ContainsPointer();
        internal void Dispose() { Close(); panel.Dispose(); mapButton.Dispose(); }

        /// <summary>
        /// An empty Category keeps every entry, and an empty Search keeps every choice. Otherwise
        /// the search matches, case-insensitively, either the choice label or any member's prefab
        /// name.
        /// </summary>
        internal List<FilterChoice> Filtered() => FilterChoice.Build(
                Host.Catalog.Entries.Where(e => Category == "" || Category == e.category),
                e => e.FilterLabel)
            .Where(c => !KeepOnly || c.KeepVisible)
            .Where(c => !SelectedOnly || c.Selected)
            .Where(c => Search.Length == 0 || c.Label.IndexOf(Search, StringComparison.OrdinalIgnoreCase) >= 0
                     || c.Members.Any(e => e.prefab.IndexOf(Search, StringComparison.OrdinalIgnoreCase) >= 0))
            .ToList();

        internal void SetSelected(FilterChoice choice, bool selected)
        {
            // With saving suspended, a choice of N members writes the config file once instead of
            // N times; the finally block restores the flag even if a setter throws.
            bool oldSave = Host.Config.SaveOnConfigSet;
            Host.Config.SaveOnConfigSet = false;
            try
            { foreach (var entry in choice.Members) entry.Selected.Value = selected; }
            finally { Host.Config.SaveOnConfigSet = oldSave; }
            Host.Config.Save();
            // Refreshing is needed only when deselecting can remove the choice from the
            // selected-only list.
            if (SelectedOnly) panel.Refresh();
        }

        internal void SelectAll(bool selected)
        {
            bool oldSave = Host.Config.SaveOnConfigSet;
            Host.Config.SaveOnConfigSet = false;
            try
            { foreach (var choice in Filtered()) foreach (var entry in choice.Members) entry.Selected.Value = selected; }
            finally { Host.Config.SaveOnConfigSet = oldSave; }
            Host.Config.Save();
            panel.Refresh();
        }

        internal void SetKeepVisible(FilterChoice choice, bool keep)
        {
            bool oldSave = Host.Config.SaveOnConfigSet;
            Host.Config.SaveOnConfigSet = false;
            try
            { foreach (var entry in choice.Members) if (entry.KeepVisible != null) entry.KeepVisible.Value = keep; }
            finally { Host.Config.SaveOnConfigSet = oldSave; }
            Host.Config.Save();
            if (KeepOnly) panel.Refresh();
        }

        /// <summary>
        /// Known group keys pair a Russian label with the key itself for Plugin.Text; the empty key
        /// means all categories, and any unknown key falls back to the catch-all label.
        /// </summary>
        internal static string GroupName(string group) => group switch
        {
            "" => Plugin.Text("Все категории", "All categories"),
            "Ore" => Plugin.Text("Руда и залежи", group),
            "Plants and pickables" => Plugin.Text("Растения и сбор", group),
            "Creatures" => Plugin.Text("Существа", group),
            "Dungeons" => Plugin.Text("Подземелья", group),
            "Locations" => Plugin.Text("Локации", group),
            "Portals" => Plugin.Text("Порталы", group),
            "Containers" => Plugin.Text("Контейнеры", group),
            "Dvergr loot" => Plugin.Text("Двергрские экстракторы", group),
            "Sap collectors" => Plugin.Text("Сборщики сока", group),
            "Sap roots" => Plugin.Text("Корни для сока", group),
            "Wild beehives" => Plugin.Text("Дикие ульи", group),
            "Player structures" => Plugin.Text("Постройки", group),
            "Dropped items" => Plugin.Text("Предметы на земле", group),
            "Trees" => Plugin.Text("Деревья", group),
            "Destructibles" => Plugin.Text("Разрушаемые объекты", group),
            _ => Plugin.Text("Прочее", group)
        };
    }
}
