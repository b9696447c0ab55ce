/*
 * Holds a destination that is serialized with Json.NET, where fields marked Required.Always must
 * appear in the JSON, and offers two checks used before a received share is used: Allowed filters
 * out malformed, oversized or other-world entries, and Caption turns any name into one bounded
 * display line.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;

namespace MapTracker
{
    // A destination that one player shares with the others on the same world.
    [Serializable]
    public sealed class NavigationShare
    {
        [JsonProperty(Required = Required.Always)] public int schema = 1;
        [JsonProperty(Required = Required.Always)] public string world;
        [JsonProperty(Required = Required.Always)] public string name;
        public string type, objectId;
        [JsonProperty(Required = Required.Always)] public Vector3 position;

        /// <summary>
        /// A share is rejected when the feature or sharing is off, or when its world differs from
        /// the current one, even if every field is well formed.
        /// </summary>
        internal static bool Allowed(NavigationShare target, string currentWorld, bool enabled, bool sharing)
        {
            if (!enabled || !sharing || target == null || target.schema != 1 || string.IsNullOrEmpty(currentWorld) ||
                target.world != currentWorld || string.IsNullOrWhiteSpace(target.name) || target.name.Length > 160 ||
                (target.type != null && target.type.Length > 256) || (target.objectId != null && target.objectId.Length > 256)) return false;
            Vector3 p = target.position;
            // NaN or infinite coordinates fail first, then the box limits apply: x and z within
            // ±20000 and height within ±3000.
            return PlayerNavigation.Finite(p) && Math.Abs(p.x) <= 20000f && Math.Abs(p.z) <= 20000f && Math.Abs(p.y) <= 3000f;
        }

        internal static string Caption(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "Map destination";
            // The 160-character cap matches the limit Allowed enforces, and replacing CR and LF
            // keeps the caption on one line.
            string clean = name.Length > 160 ? name.Substring(0, 160) : name;
            return clean.Replace('\r', ' ').Replace('\n', ' ');
        }
    }
}
