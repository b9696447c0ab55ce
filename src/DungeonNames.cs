/*
 * Holds several small pieces that work on MarkerRecord and CatalogEntry. Dungeon prefab names are
 * mapped to English or Russian display names, and dungeon completion is toggled and merged using
 * an order of revision then author. $ tokens are resolved to the game's English text by reparsing
 * the loaded localization assets through reflection. Catalog entries are grouped into filter
 * choices, and the JSON-serialized filter preset classes are defined here.
 */
using System.Collections.Generic;
using HarmonyLib;
using System;
using System.Linq;

namespace MapTracker
{
    internal static class DungeonNames
    {
        /// <summary>
        /// Several prefab variants share one name. Unknown prefabs return null, so the caller
        /// decides the fallback.
        /// </summary>
        internal static string Get(string prefab, bool russian)
        {
            // Keep normalization in the one naming authority shared by inspect and catalog.
            switch (prefab)
            {
                case "Crypt2": case "Crypt3": case "Crypt4":
                    return russian ? "Погребальные камеры" : "Burial Chambers";
                case "SunkenCrypt4":
                    return russian ? "Затонувший склеп" : "Sunken Crypt";
                case "TrollCave02":
                    return russian ? "Пещера тролля" : "Troll Cave";
                case "MountainCave02":
                    return russian ? "Морозные пещеры" : "Frost Caves";
                case "Mistlands_DvergrTownEntrance1":
                case "Mistlands_DvergrTownEntrance2":
                    return russian ? "Заражённые шахты" : "Infested Mines";
                case "Mistlands_DvergrBossEntrance1":
                    return russian ? "Цитадель Королевы" : "Queen's Citadel";
                case "MorgenHole2": case "MorgenHole1": case "MorgenHole3":
                    return russian ? "Пещера моргена" : "Morgen Cave";
                case "Hildir_cave":
                    return russian ? "Воющая пещера" : "Howling Cavern";
                case "Hildir_crypt":
                    return russian ? "Тлеющая гробница" : "Smouldering Tomb";
                case "Hildir_plainsfortress":
                    return russian ? "Запечатанная башня" : "Sealed Tower";
                case "CharredFortress":
                    return russian ? "Обугленная крепость" : "Charred Fortress";
                default:
                    return null;
            }
        }
    }

    internal static class DungeonProgress
    {
        /// <summary>
        /// Each toggle raises the revision by one from at least zero and stamps the author, so a
        /// revision of -3 becomes 1. checked throws OverflowException at long.MaxValue instead of
        /// wrapping.
        /// </summary>
        internal static void Toggle(MarkerRecord record, long author)
        {
            record.completionRevision = checked(Math.Max(0, record.completionRevision) + 1L);
            record.completionAuthor = author;
            record.completed = !record.completed;
            record.nameCache = null;
        }

        /// <summary>
        /// Visited is always OR-ed. Completion is taken from incoming only when incoming has a
        /// positive revision that is newer, or equal with a higher author. For example, record rev
        /// 2 author 5 completed and incoming rev 2 author 7 not completed leaves the record not
        /// completed at rev 2 author 7. Incoming rev 0 against record rev 3 changes nothing but
        /// visited. The return value reports whether any of the four fields changed.
        /// </summary>
        internal static bool Merge(MarkerRecord record, MarkerRecord incoming)
        {
            bool oldCompleted = record.completed;
            bool oldVisited = record.visited;
            long oldRevision = record.completionRevision;
            long oldAuthor = record.completionAuthor;
            record.visited |= incoming.visited;
            // Monotonic shared deltas can arrive in reverse order. Their numeric revision and
            // stable author compare as a total order, so an older message cannot revive a
            // marker that another player already checked. Pre-revision records retain the
            // original OR-merge only while both actually have no known revision.
            if (incoming.completionRevision > 0 &&
                (incoming.completionRevision > oldRevision ||
                 incoming.completionRevision == oldRevision && incoming.completionAuthor > oldAuthor))
            {
                record.completed = incoming.completed;
                record.completionRevision = incoming.completionRevision;
                record.completionAuthor = incoming.completionAuthor;
            }
            else if (oldRevision == 0 && incoming.completionRevision == 0)
                record.completed |= incoming.completed;
            bool changed = oldCompleted != record.completed || oldVisited != record.visited ||
                           oldRevision != record.completionRevision || oldAuthor != record.completionAuthor;
            if (changed)
                record.nameCache = null;
            return changed;
        }
    }

    /// Resolves $-tokens to the game's own English text even when another language
    /// is selected.
    internal static class EnglishLocalization
    {
        /// <summary>
        /// Private Localization members are reached through reflection: the settings that list the
        /// language assets, and the game's CSV line parser.
        /// </summary>
        static readonly System.Reflection.FieldInfo Settings =
            AccessTools.Field(typeof(Localization), "m_localizationSettings");
        static readonly System.Reflection.MethodInfo Parse =
            AccessTools.Method(typeof(Localization), "DoQuoteLineSplit");
        /// <summary>
        /// Cache of English text keyed by token without the $. previousFiles starts at -1 so the
        /// first call always builds it.
        /// </summary>
        static readonly Dictionary<string, string> words = new Dictionary<string, string>();
        static int previousFiles = -1;

        internal static string Translate(string value)
        {
            // Null returns an empty string. Anything that is not a $ token, or a token that cannot
            // be resolved, is returned unchanged.
            if (string.IsNullOrEmpty(value) || value[0] != '$') return value ?? "";
            var localization = Localization.instance;
            // The loaded language answers this already, without touching text assets.
            if (localization.GetSelectedLanguage() == "English") return localization.Localize(value);
            var settings = Settings.GetValue(null);
            if (settings == null) return value;
            // Localizations is looked up as a field first, then as a property.
            var assets = (AccessTools.Field(settings.GetType(), "Localizations")?.GetValue(settings) ??
                AccessTools.Property(settings.GetType(), "Localizations")?.GetValue(settings, null))
                as System.Collections.ICollection;
            if (assets == null) return value;
            // The cache is rebuilt only when the number of assets changes.
            if (previousFiles != assets.Count)
            {
                // Official parser, carrying multi-line values without reimplementing its quoting rules
                words.Clear();
                foreach (var asset in assets.OfType<UnityEngine.TextAsset>())
                {
                    if (asset == null) continue;
                    using (var reader = new System.IO.StringReader(asset.text))
                    {
                        var header = reader.ReadLine();
                        if (header == null) continue;
                        // The English column is found by its header name, ignoring quotes and
                        // spaces; an asset without that column is skipped.
                        int index = System.Array.FindIndex(header.Split(','),
                            s => s.Trim().Trim('"') == "English");
                        if (index < 0) continue;
                        // The parser continues from the reader after the header. Rows keyed with
                        // // are skipped, and a blank English cell falls back to column 1. When
                        // keys repeat, later assets overwrite earlier ones.
                        foreach (var row in (System.Collections.Generic.List<System.Collections.Generic.List<string>>)Parse.Invoke(localization, new object[] { reader }))
                            if (row.Count > index && !string.IsNullOrEmpty(row[0]) &&
                                !row[0].StartsWith("//", StringComparison.Ordinal))
                                words[row[0]] = string.IsNullOrWhiteSpace(row[index]) && row.Count > 1 ? row[1] : row[index].Trim();
                    }
                }
                previousFiles = assets.Count;
            }
            return words.TryGetValue(value.Substring(1), out var translated) ? translated : value;
        }
    }

    /// <summary>
    /// One filter option standing for every catalog entry that shares a category and a label.
    /// </summary>
    internal sealed class FilterChoice
    {
        internal List<CatalogEntry> Members;
        internal string Label;
        /// <summary>
        /// Prefers the portal_wood member's icon, otherwise the first member icon that is not null.
        /// </summary>
        internal UnityEngine.Sprite Icon => Members.OrderByDescending(e => e.prefab == "portal_wood")
            .Select(e => e.Icon).FirstOrDefault(icon => icon != null);
        internal bool Selected => Members.Any(e => e.Selected.Value);
        // Showing an ordinary creature, bag or corpse writes no maker state anyway; this
        // locally useless command stays out of that otherwise universal hunter category.
        internal bool CanKeep => Members.All(e => !e.creature && e.category != "Dropped items");
        internal bool KeepVisible => Members.Any(e => e.KeepVisible?.Value == true);
        internal bool Contains(string key) => Members.Any(e => e.key == key);

        internal static List<FilterChoice> Build(IEnumerable<CatalogEntry> source,
            System.Func<CatalogEntry, string> label)
        {
            // Technical and service entries are excluded. Category and label are joined with a
            // newline, so the same label in two categories yields two choices. Each choice is
            // labelled from its first member and the list is sorted by label.
            return source.Where(e => !e.technical && !CatalogContent.IsServiceDefinition(e))
                .GroupBy(e => e.category + "\n" + label(e))
                .Select(g => new FilterChoice { Members = g.ToList(), Label = label(g.First()) })
                .OrderBy(c => c.Label).ToList();
        }
    }

    public sealed class FilterPresetType
    {
        public bool selected;
        public bool keep;
        // Null preserves visible-only presets instead of materializing a new opt-in.
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public bool? notify;
    }

    public sealed class FilterPreset
    {
        public string name;
        public Dictionary<string, FilterPresetType> types = new Dictionary<string, FilterPresetType>();
    }

    public sealed class FilterPresetDocument
    {
        /// <summary>
        /// Schema number written with every saved preset document.
        /// </summary>
        public int schema = 1;
        public List<FilterPreset> presets = new List<FilterPreset>();
        public List<string> deletedBuiltIns = new List<string>();
    }
}
