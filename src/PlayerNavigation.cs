/*
 * Finds the player pin under the pointer on the large map and re-reads a player's live position by
 * character id. TryPick walks the two reflected lists index by index and skips private or hidden
 * players. It keeps the closest pin within its hit radius. TryPosition then takes the position
 * from a current player list instead of from the pin.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace MapTracker
{
    // Reads two private parallel lists Minimap owns: the player pins and the
    // player infos they were created from. The lists are only used when their
    // counts match; selection re-checks live marker/player presence.
    internal static class PlayerNavigation
    {
        private static readonly FieldInfo Pins = AccessTools.Field(typeof(Minimap), "m_playerPins");
        private static readonly FieldInfo Players = AccessTools.Field(typeof(Minimap), "m_tempPlayerInfo");

        internal static bool TryPick(Minimap map, Vector2 pointer, out ZNet.PlayerInfo selected, out string name, out float distance)
        {
            selected = default(ZNet.PlayerInfo);
            name = null;
            distance = float.MaxValue;
            // Picking works only on the large map while it is open.
            if (map == null || map.m_mode != Minimap.MapMode.Large) return false;
            Canvas parent = map.m_largeRoot.GetComponentInParent<Canvas>()?.rootCanvas;
            // A screen-space overlay canvas needs a null camera for the screen conversions below;
            // other render modes use the canvas's world camera.
            Camera camera = parent != null && parent.renderMode != RenderMode.ScreenSpaceOverlay ? parent.worldCamera : null;
            if (!RectTransformUtility.RectangleContainsScreenPoint(map.m_mapImageLarge.rectTransform, pointer, camera)) return false;
            List<Minimap.PinData> pins = Pins.GetValue(map) as List<Minimap.PinData>;
            List<ZNet.PlayerInfo> players = Players.GetValue(map) as List<ZNet.PlayerInfo>;
            // When the counts differ, index i would not pair a pin with its player, so nothing is
            // picked.
            if (pins == null || players == null || pins.Count != players.Count) return false;
            bool found = false;
            for (int i = 0; i < pins.Count; i++)
            {
                Minimap.PinData pin = pins[i];
                ZNet.PlayerInfo player = players[i];
                if (!player.m_publicPosition || player.m_characterID.IsNone() || pin.m_uiElement == null || !pin.m_uiElement.gameObject.activeInHierarchy) continue;
                float d = Vector2.Distance(pointer, RectTransformUtility.WorldToScreenPoint(camera, pin.m_uiElement.position));
                // The radius is at least 18 or half the pin width, then scaled to screen pixels.
                // For example, a pin 24 wide on a canvas with scale factor 2 gives max(18, 12) × 2
                // = 36.
                float hitRadius = Mathf.Max(18f, pin.m_uiElement.rect.width * 0.5f) * (parent != null ? parent.scaleFactor : 1f);
                // Requiring d < distance keeps the nearest pin. If nothing is in range, distance
                // stays at float.MaxValue.
                if (d <= hitRadius && d < distance) { found = true; selected = player; name = pin.m_name; distance = d; }
            }
            return found;
        }

        internal static bool Finite(Vector3 point) => !float.IsNaN(point.x) && !float.IsNaN(point.y) && !float.IsNaN(point.z) && !float.IsInfinity(point.x) && !float.IsInfinity(point.y) && !float.IsInfinity(point.z);

        // The pin holds a snapshot; the target position is re-read from the
        // current player list.
        internal static bool TryPosition(IEnumerable<ZNet.PlayerInfo> players, ZDOID id, out Vector3 position)
        {
            position = default(Vector3);
            if (id.IsNone()) return false;
            foreach (ZNet.PlayerInfo player in players)
            {
                // The first public player with a matching id and a finite position wins. Players
                // who hide their position are never returned.
                if (!player.m_publicPosition || player.m_characterID != id || !Finite(player.m_position)) continue;
                position = player.m_position;
                return true;
            }
            return false;
        }
    }
}
