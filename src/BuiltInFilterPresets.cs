/*
 * Decides, for each catalog entry and preset kind, whether a map type is selected and whether its
 * discovered markers stay visible, and packs the results into a FilterPreset keyed by entry key.
 * Includes holds the per-kind membership rules and never admits technical entries. For the Default
 * kind, selection goes through DefaultSelected, which lets a DefaultSettings value stored under
 * the sanitized key override that rule. IsGrowingCollectible matches a plant's prefab and products
 * against a list of substring tokens.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Linq.Expressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

namespace MapTracker;

public static class BuiltInFilterPresets
{
    /// <summary>
    /// Tokens are matched as case-insensitive substrings, so a prefab named "Pickable_Mushroom" or
    /// a product named "Blueberries" qualifies through "mushroom" or "berries".
    /// </summary>
    private static readonly string[] PlantTokens = { "berry", "berries", "bush", "mushroom", "thistle", "dandelion", "carrot", "turnip", "onion", "flax", "barley", "fiddlehead", "oat", "kale", "vine", "seed", "jotunpuff", "magecap", "smokepuff", "herb", "flower" };
    /// <summary>
    /// ToDictionary throws on duplicate keys, so entry keys must be unique. Keep is never set for
    /// creatures, dropped items or plants, and under Default it also needs KeepByDefault for the
    /// entry's dungeon flag and category.
    /// </summary>
    public static FilterPreset Build(IEnumerable<CatalogEntry> entries, BuiltInFilterPreset kind) => new() {types = entries.ToDictionary(e => e.key, e => new FilterPresetType {
        selected = kind == BuiltInFilterPreset.Default ? DefaultSelected(e) : Includes(e, kind),
        keep = Includes(e, kind) && !e.creature && e.category != "Dropped items" && e.category != "Plants and pickables"
            && (kind != BuiltInFilterPreset.Default || DiscoveryVisibility.KeepByDefault(e.dungeon, e.category))
    })};
    /// <summary>
    /// The key is sanitized the same way as the config key in Catalog.BindSettings. For example,
    /// "a[b]=c" becomes "a_b__c", so a default and its stored setting share one name.
    /// </summary>
    internal static bool DefaultSelected(CatalogEntry entry) => DefaultSettings.Value("Types", entry.key.Replace('=', '_').Replace('[', '_').Replace(']', '_'), Includes(entry, BuiltInFilterPreset.Default));

    internal static bool IsPlantMarker(CatalogEntry entry) => entry.category == "Plants and pickables" || entry.category == "Wild beehives";

    private static bool Includes(CatalogEntry entry, BuiltInFilterPreset kind)
    {
        if (entry.technical) return false;
        switch (kind)
        {
            // Ore counts only when it has a product other than Stone or Grausten: products
            // {"Stone","CopperOre"} qualify, while {"Stone"} or null do not.
            case BuiltInFilterPreset.Default: return entry.dungeon || entry.category == "Portals" || entry.creature || (entry.category == "Ore" && (entry.products ?? Array.Empty<string>()).Any(p => !string.Equals(p, "Stone", StringComparison.OrdinalIgnoreCase) && !string.Equals(p, "Grausten", StringComparison.OrdinalIgnoreCase)));
            case BuiltInFilterPreset.Gathering: return IsGrowingCollectible(entry);
            case BuiltInFilterPreset.Exploration: return entry.dungeon || entry.category == "Portals" || entry.category == "Locations" || HasComponent(entry, "Trader") || HasComponent(entry, "OfferingBowl");
            case BuiltInFilterPreset.Household: return entry.creature || entry.category == "Portals" || entry.category == "Sap collectors" || (entry.category == "Player structures" && HasComponent(entry, "Beehive"));
            default: return false;
        }
    }
    private static bool HasComponent(CatalogEntry entry, string component) => entry.components != null && entry.components.Contains(component);

    private static bool IsGrowingCollectible(CatalogEntry entry)
    {
        if (entry.category == "Wild beehives") return true;
        if (entry.category != "Plants and pickables") return false;
        return new[] { entry.prefab ?? "" }.Concat(entry.products ?? Array.Empty<string>())
            .Any(identity => PlantTokens.Any(token => identity.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0));
    }
}
