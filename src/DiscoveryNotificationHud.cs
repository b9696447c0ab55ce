using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace MapTracker
{
    /// <summary>
    ///     A discovery card on the native HUD below the navigation arrows: the notice's icon, a
    ///     title and its name.
    /// </summary>
    internal sealed class DiscoveryNotificationHud : IDisposable
    {
        RectTransform root;
        TextMeshProUGUI title, text;
        MarkerRecord previous;
        readonly NavigationTargetIcon icon = new NavigationTargetIcon();

        /// <summary>The navigation HUD's hide rules: no player or HUD, the large map, a menu,
        /// the inventory or console open, teleporting, a cutscene or death.</summary>
        internal static bool CanShow(Minimap map, bool enabled)
        {
            var player = Player.m_localPlayer; var hud = Hud.instance;
            return enabled && player != null && map != null && hud != null && hud.IsVisible() && map.m_mode != Minimap.MapMode.Large &&
                !Menu.IsVisible() && !InventoryGui.IsVisible() && !Console.IsVisible() && !player.IsTeleporting() &&
                !player.InCutscene() && !player.IsDead();
        }

        internal void Apply(Minimap map, MarkerRecord notice, bool visible, float top)
        {
            var parent = Hud.instance?.m_rootObject?.transform as RectTransform;
            // Only hidden, never destroyed, while there is nothing to show.
            if (!visible || notice == null || map == null || parent == null)
            {
                if (root != null) root.gameObject.SetActive(false);
                return;
            }
            // Rebuilt when the HUD root changes, so the card never stays on a stale canvas.
            if (root != null && root.parent != parent) Dispose();
            if (root == null) Create(parent, map);
            if (!root.gameObject.activeSelf) root.gameObject.SetActive(true);
            root.anchoredPosition = new Vector2(0f, -top);
            // Caption and icon change only with a new notice (by reference).
            if (ReferenceEquals(previous, notice)) return;
            previous = notice;
            title.text = notice.entry?.creature == true ? "Creature found" : "Discovered";
            text.text = notice.nameCache ?? notice.type ?? "";
            icon.Apply(root, map, notice, new Vector2(-120f, -32f), 40f);
        }

        private void Create(RectTransform parent, Minimap map)
        {
            var holder = new GameObject("MapTrackerDiscoveryCard", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            holder.layer = parent.gameObject.layer;
            root = (RectTransform)holder.transform;
            root.SetParent(parent, false);
            root.anchorMin = root.anchorMax = new Vector2(.5f, 1f);
            root.pivot = new Vector2(.5f, 1f);
            root.sizeDelta = new Vector2(300f, 64f);
            var background = holder.GetComponent<Image>();
            background.color = new Color(0f, 0f, 0f, .6f);
            background.raycastTarget = false;
            title = Text("Title", map, 14f, new Color(1f, .85f, .35f), -6f);
            text = Text("Name", map, 18f, Color.white, -28f);
        }

        // Left-aligned single line to the right of the icon.
        private TextMeshProUGUI Text(string name, Minimap map, float size, Color color, float y)
        {
            var label = NativeMapText.Create(name, root, map);
            label.fontSize = size;
            label.color = color;
            label.richText = false;
            label.raycastTarget = false;
            label.alignment = TextAlignmentOptions.TopLeft;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Ellipsis;
            label.rectTransform.anchorMin = label.rectTransform.anchorMax = new Vector2(.5f, 1f);
            label.rectTransform.pivot = new Vector2(.5f, 1f);
            label.rectTransform.sizeDelta = new Vector2(220f, 24f);
            label.rectTransform.anchoredPosition = new Vector2(30f, y);
            return label;
        }

        public void Dispose()
        {
            icon.Dispose();
            if (root != null) UnityEngine.Object.Destroy(root.gameObject);
            root = null; title = text = null; previous = null;
        }
    }
}
