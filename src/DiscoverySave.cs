/*
 * Saves marker data for a world and character to disk without blocking the caller. Snapshot copies
 * the fields of every non-dynamic record into new records in a fresh MarkerFile. WriteAsync or
 * WritePreparedAsync then runs Write on a thread-pool task. Write fills a temporary file and swaps
 * it into place over any existing one.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace MapTracker
{
    internal static class DiscoverySave
    {
        /// <summary>
        /// Dynamic records are skipped. Each field is assigned to a new record. The alias array is
        /// cloned, so the snapshot never shares that array with the live record; editing one array
        /// cannot change the other.
        /// </summary>
        internal static MarkerFile Snapshot(string world, string character, System.Collections.Generic.IEnumerable<MarkerRecord> records)
        {
            var snapshot = new MarkerFile { world = world, character = character };
            foreach (MarkerRecord source in records)
            {
                if (source.dynamic) continue;
                snapshot.markers.Add(new MarkerRecord
                {
                    id = source.id, type = source.type, position = source.position,
                    collected = source.collected, visited = source.visited, completed = source.completed,
                    pickedTime = source.pickedTime, completionRevision = source.completionRevision,
                    completionAuthor = source.completionAuthor,
                    portalTag = source.portalTag, imported = source.imported,
                    favorite = source.favorite, shared = source.shared, observed = source.observed,
                    sourcePeer = source.sourcePeer,
                    creatureLevel = source.creatureLevel, creatureRelation = source.creatureRelation,
                    dungeonOrigin = source.dungeonOrigin,
                    dungeonAliases = source.dungeonAliases == null ? null : (string[])source.dungeonAliases.Clone()
                });
            }
            return snapshot;
        }

        internal static Task WriteAsync(string path, MarkerFile file)
        {
            return Task.Run(() => Write(path, file));
        }

        internal static Task WritePreparedAsync(string path, SavedMarkerFile file)
        {
            return Task.Run(() => Write(path, file));
        }

        private static void Write(string path, object file)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Content goes to path + ".tmp" first, so a write that fails partway leaves the
            // existing save untouched. UTF8Encoding(false) writes no byte-order mark.
            string temporary = path + ".tmp";
            using (var stream = new StreamWriter(temporary, false, new UTF8Encoding(false), 16 * 1024))
            {
                // SavedMarkerFile writes itself; any other object is serialized through DataJson.
                if (file is SavedMarkerFile saved) saved.WriteTo(stream);
                else DataJson.WriteTo(stream, file);
            }
            // When a save already exists, File.Replace swaps the new content in and keeps the
            // previous file as path + ".bak". On the first save there is nothing to replace, so
            // the temporary file is only renamed.
            if (File.Exists(path)) File.Replace(temporary, path, path + ".bak");
            else File.Move(temporary, path);
        }
    }
}
