/*
 * Draws the current navigation target's icon on a map panel as one lazily built UI object. The
 * object is a plain Image with a child DungeonGraphic stretched over it, and only one of the two
 * is shown per call. Apply is meant to be called repeatedly. It builds the objects once, rebuilds
 * them when the parent changes, and writes position, size, sprite and symbol kind only when they
 * differ. Dispose destroys the objects and resets the cached kind.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace MapTracker
{
    internal sealed class NavigationTargetIcon : IDisposable
    {
        private RectTransform root;
        private Image image;
        private DungeonGraphic dungeon;
        private int dungeonKind = -1;

        /// <summary>
        /// Entries in the Navigation category, such as the shared destination built by
        /// NavigationTargets.SetShared, get no icon here.
        /// </summary>
        internal static bool HasIcon(MarkerRecord target) => target?.entry != null && target.entry.category != "Navigation";

        internal void Apply(RectTransform parent, Minimap map, MarkerRecord target, Vector2 position, float size)
        {
            // With nothing to show, the object is only hidden and not destroyed, so the next valid
            // target reuses it.
            if (!HasIcon(target) || map == null || parent == null)
            {
                if (root != null) root.gameObject.SetActive(false);
                return;
            }
            // A new parent destroys the old object, and the code falls through to build a fresh
            // one under that parent instead of reparenting it.
            if (root != null && root.parent != parent) Dispose();
            if (root == null)
            {
                GameObject created = new GameObject("NavigationTargetIcon", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                created.layer = parent.gameObject.layer;
                root = (RectTransform)created.transform;
                root.SetParent(parent, false);
                // Centre anchors and pivot make anchoredPosition an offset from the parent's
                // centre, which the subtraction below relies on.
                root.anchorMin = root.anchorMax = root.pivot = new Vector2(0.5f, 0.5f);
                image = created.GetComponent<Image>();
                image.preserveAspect = true;
                image.raycastTarget = false;

                GameObject symbol = new GameObject("Dungeon", typeof(RectTransform), typeof(CanvasRenderer), typeof(DungeonGraphic));
                symbol.layer = created.layer;
                symbol.transform.SetParent(root, false);
                RectTransform fill = (RectTransform)symbol.transform;
                fill.anchorMin = Vector2.zero;
                fill.anchorMax = Vector2.one;
                fill.offsetMin = fill.offsetMax = Vector2.zero;
                dungeon = symbol.GetComponent<DungeonGraphic>();
                dungeon.raycastTarget = false;
                dungeon.color = Color.white;
            }
            root.gameObject.SetActive(true);
            // The position is in the parent's local rect space, and subtracting the rect centre
            // turns it into that offset. For example, in a 200x100 rect with a bottom-left pivot
            // the centre is (100,50), so a position of (100,50) maps to (0,0).
            Vector2 anchored = position - parent.rect.center;
            if (root.anchoredPosition != anchored) root.anchoredPosition = anchored;
            Vector2 extent = new Vector2(size, size);
            if (root.sizeDelta != extent) root.sizeDelta = extent;

            bool dungeonSymbol = DungeonIcon.HasSymbol(target.entry);
            image.enabled = !dungeonSymbol;
            dungeon.gameObject.SetActive(dungeonSymbol);
            if (dungeonSymbol)
            {
                int kind = DungeonIcon.Kind(target.entry.prefab);
                // dungeonKind starts at -1 so the first real kind gets written. After that, the
                // mesh is marked dirty only when the kind changes.
                if (kind != dungeonKind)
                {
                    dungeonKind = kind;
                    dungeon.Kind = kind;
                    dungeon.SetVerticesDirty();
                }
                return;
            }
            // The sprite comes from the catalogue entry, then the map pin, then a stock minimap
            // icon: the player icon for the Players category and Icon3 for anything else.
            Sprite sprite = target.entry?.Icon;
            if (sprite == null) sprite = target.pin?.m_icon;
            if (sprite == null)
            {
                Minimap.PinType fallback = target.entry?.category == "Players" ? Minimap.PinType.Player : Minimap.PinType.Icon3;
                sprite = map.m_icons.Find(icon => icon.m_name == fallback).m_icon;
            }
            if (image.sprite != sprite) image.sprite = sprite;
            // Disabling the image when no sprite was found avoids drawing a plain white rectangle.
            image.enabled = sprite != null;
        }

        /// <summary>
        /// Resetting dungeonKind makes a newly built symbol receive its kind again.
        /// </summary>
        public void Dispose()
        {
            if (root != null) UnityEngine.Object.Destroy(root.gameObject);
            root = null;
            image = null;
            dungeon = null;
            dungeonKind = -1;
        }
    }
}
