/*
 * Describes one catalogued object type and the document that holds the whole catalog, both
 * serializable. The config entries and icon are attached at runtime and are not serialized. Label
 * picks a display name: a dungeon landmark name first, then the localized name, then a readable
 * form of the prefab (or of the key when the prefab is blank). FilterLabel adds a suffix to that
 * name for dropped items and for pickable plants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using UnityEngine;

namespace MapTracker;

[Serializable]
public sealed class CatalogEntry
{
    public string key;
    public string prefab;
    public string name;
    public string category;
    public string source;
    public string[] components;
    public string[] products;
    public bool creature;
    public bool dungeon;
    public bool renewable;
    public bool playerPiece;
    public bool technical;
    public float respawnMinutes;

    [NonSerialized] internal ConfigEntry<bool> Selected;
    [NonSerialized] internal ConfigEntry<bool> KeepVisible;
    [NonSerialized] internal Sprite Icon;
    internal string Label
    {
        get
        {
            // When the dungeon lookup gives a name, it wins, and the two Get calls supply
            // Plugin.Text's two language variants.
            var landmark = dungeon ? DungeonNames.Get(prefab, false) : null;
            if (landmark != null) return Plugin.Text(DungeonNames.Get(prefab, true), landmark);
            var localized = Plugin.Localize(name);
            // A result of "[" plus the name without its leading "$" counts as untranslated, so
            // "$item_x" localized to "[item_x]" falls back.
            var untranslated = localized == "[" + (name ?? "").TrimStart('$') + "]";
            if ((string.IsNullOrWhiteSpace(localized) || localized.StartsWith("$", StringComparison.Ordinal) || untranslated) || localized == prefab) localized = ReadableName(string.IsNullOrWhiteSpace(prefab) ? key : prefab);
            return localized;
        }
    }
    /// <summary>
    /// Pickable plants get " (bush)" when the prefab ends with "Bush" in any case, otherwise "
    /// (pickable)".
    /// </summary>
    internal string FilterLabel => category switch
    {
        "Dropped items" => Label + Plugin.Text(" (на земле)", " (dropped)"),
        "Plants and pickables" when components != null && components.Contains("Pickable") => Label + (prefab != null && prefab.EndsWith("Bush", StringComparison.OrdinalIgnoreCase) ? Plugin.Text(" (куст)", " (bush)") : Plugin.Text(" (сбор)", " (pickable)")),
        _ => Label,
    };

    /// <summary>
    /// By default it splits lower-to-upper and letter-to-digit boundaries, turns underscores into
    /// spaces and collapses runs of spaces, so "CaveRock3_big" becomes "Cave Rock 3 big".
    /// </summary>
    private static string ReadableName(string value) => value switch
    {
        "Crypt2" or "Crypt3" or "Crypt4" => Plugin.Text("Погребальные камеры", "Burial Chambers"),
        "SunkenCrypt4" => Plugin.Text("Затонувший склеп", "Sunken Crypt"),
        "TrollCave02" => Plugin.Text("Пещера тролля", "Troll Cave"),
        "MountainCave02" => Plugin.Text("Морозная пещера", "Frost Cave"),
        "Mistlands_DvergrTownEntrance1" or "Mistlands_DvergrTownEntrance2" => Plugin.Text("Заражённые шахты", "Infested Mines"),
        "Mistlands_DvergrBossEntrance1" => Plugin.Text("Цитадель Королевы", "Queen's Citadel"),
        "MorgenHole2" or "MorgenHole1" or "MorgenHole3" => Plugin.Text("Пещера моргена", "Morgen Cave"),
        "Hildir_cave" => Plugin.Text("Воющая пещера", "Howling Cavern"),
        "Hildir_crypt" => Plugin.Text("Тлеющая гробница", "Smouldering Tomb"),
        _ => Regex.Replace(Regex.Replace(Regex.Replace(value ?? "", "([a-z])([A-Z])", "$1 $2"), "([a-zA-Z])([0-9])", "$1 $2").Replace('_', ' '), "\\s+", " ").Trim(),
    };
}

[Serializable]
public sealed class CatalogDocument
{
    public int schema = 1;
    public string modVersion;
    public string gameVersion;
    public string generatedUtc;
    public List<CatalogEntry> entries;
    public List<string> warnings;
}
