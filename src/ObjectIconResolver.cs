/*
 * Reads an embedded JSON catalogue on first use and answers lookups against three tables built
 * from it. The catalogue maps keys to icon sources and also lists excluded keys and keys with
 * native markers. Resolve splits a source of the form kind:name and gets a sprite from a bundled
 * model image, an item prefab or a piece prefab. It caches successful results by source string.
 * Dispose empties every table and clears the loaded flag, so the next lookup reads the catalogue
 * again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace MapTracker
{
    // Maps catalogue keys to icon sources (model, item or piece) listed in the
    // embedded object icon catalogue.
    internal static class ObjectIconResolver
    {
        /// <summary>
        /// Ordinal comparers make key matching case-sensitive and culture-independent.
        /// </summary>
        private static readonly Dictionary<string, string> assignments = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly HashSet<string> excluded = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> nativeMarkers = new HashSet<string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>(StringComparer.Ordinal);
        private static bool loaded;

        private static void EnsureLoaded()
        {
            if (loaded) return;
            // The flag is set before reading, so a failed read is not retried until Dispose clears
            // it. Until then the tables stay empty and queries answer false or null.
            loaded = true;
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("MapTracker.ObjectIcons.catalog.json"))
                using (StreamReader reader = new StreamReader(stream ?? throw new FileNotFoundException("Object icon catalog is missing.")))
                {
                    Document document = DataJson.Read<Document>(reader.ReadToEnd());
                    if (document?.schema != 1 || document.icons == null) throw new InvalidDataException("Invalid object icon catalog.");
                    foreach (Binding icon in document.icons)
                        if (!string.IsNullOrEmpty(icon.key) && !string.IsNullOrEmpty(icon.source)) assignments.Add(icon.key, icon.source);
                    foreach (string key in document.excluded ?? new string[0]) excluded.Add(key);
                    foreach (string key in document.nativeMarkers ?? new string[0]) nativeMarkers.Add(key);
                }
            }
            catch (Exception error)
            {
                // Clearing removes whatever was added before the failure, so a half-read catalogue
                // is never used.
                assignments.Clear();
                excluded.Clear();
                nativeMarkers.Clear();
                Plugin.Instance?.Report("Could not read the object icon catalog", error);
            }
        }

        internal static bool IsServiceDefinition(CatalogEntry entry)
        {
            EnsureLoaded();
            // An entry with its own icon is never treated as a service definition, even when its
            // key is excluded.
            return entry != null && entry.Icon == null && !string.IsNullOrEmpty(entry.key) && excluded.Contains(entry.key);
        }

        internal static bool HasAssignment(string key)
        {
            EnsureLoaded();
            return key != null && assignments.ContainsKey(key);
        }

        internal static bool HasNativeMarker(string key)
        {
            EnsureLoaded();
            return key != null && nativeMarkers.Contains(key);
        }

        // Returned sprites are shared catalogue assets; callers compare only
        // references and must never destroy this cache.
        internal static Sprite Resolve(CatalogEntry entry, GameObject self = null)
        {
            // Creatures, entries that already carry an icon and entries drawn as dungeon symbols
            // skip the catalogue. They get entry.Icon back, which may be null.
            if (entry == null || entry.creature || entry.Icon != null || DungeonIcon.HasSymbol(entry)) return entry?.Icon;
            EnsureLoaded();
            string source;
            if (entry.key == null || !assignments.TryGetValue(entry.key, out source)) return null;
            Sprite cached;
            // The cached != null test catches sprites that Unity has destroyed since caching,
            // because those compare equal to null.
            if (sprites.TryGetValue(source, out cached) && cached != null) return cached;

            int separator = source.IndexOf(':');
            // A missing colon or a colon at index 0 rejects the source. For example,
            // "piece:Example" splits into kind "piece" and name "Example".
            if (separator <= 0) return null;
            string kind = source.Substring(0, separator), name = source.Substring(separator + 1);
            Sprite sprite = null;
            // For item and piece sources, self is used when the name equals the entry's own
            // prefab, which avoids the ObjectDB or ZNetScene lookup. Unknown kinds leave the
            // sprite null.
            if (kind == "model") sprite = CustomCreatureIcons.Load(name, "ObjectIcons");
            else if (kind == "item")
                sprite = (self != null && name == entry.prefab ? self.GetComponent<ItemDrop>() : ObjectDB.instance?.GetItemPrefab(name)?.GetComponent<ItemDrop>())?.m_itemData.GetIcon();
            else if (kind == "piece")
                sprite = (self != null && name == entry.prefab ? self : ZNetScene.instance?.GetPrefab(name))?.GetComponent<Piece>()?.m_icon;
            // Misses are not cached, so a prefab that is not registered yet can still resolve on a
            // later call.
            if (sprite != null) sprites[source] = sprite;
            return sprite;
        }

        /// <summary>
        /// Cached sprites are only dropped from the table and not destroyed, in line with the note
        /// on Resolve.
        /// </summary>
        internal static void Dispose()
        {
            sprites.Clear();
            assignments.Clear();
            excluded.Clear();
            nativeMarkers.Clear();
            loaded = false;
        }

        private sealed class Binding
        {
            public string key { get; set; }
            public string source { get; set; }
        }

        /// <summary>
        /// Property names match the JSON fields directly. schema must be 1 and icons must be
        /// present, while excluded and nativeMarkers may be absent.
        /// </summary>
        private sealed class Document
        {
            public int schema { get; set; }
            public List<Binding> icons { get; set; }
            public string[] excluded { get; set; }
            public string[] nativeMarkers { get; set; }
        }
    }
}
