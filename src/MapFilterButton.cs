/*
 * Keeps a filter button on the large map that toggles the filter window. Tick rebuilds the button
 * when Minimap.instance changes. It creates the button once the selected-pin icons exist, shows it
 * only in large mode and repositions it every frame. Create copies the look of the native panel.
 * Position stacks the button above the panel and the boss icon and keeps it inside the map image.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace MapTracker;

// Opens the filter window from a button placed above the large map's selected-pin panel.
internal sealed class MapFilterButton
{
    private readonly FilterWindow window;
    private Minimap map;
    private GameObject root;
    private RectTransform rect;
    private RectTransform nativePanel;
    /// <summary>
    /// Corner buffer reused by every InParent call.
    /// </summary>
    private readonly Vector3[] corners = new Vector3[4];

    internal MapFilterButton(FilterWindow filterWindow) { window = filterWindow; }

    internal void Tick()
    {
        var current = Minimap.instance;
        if (current != map)
        {
            // Dispose clears map, so the new instance is assigned after it.
            Dispose();
            map = current;
        }
        if (map == null || map.m_largeRoot == null || map.m_selectedIconDeath == null) return;
        if (root == null) Create();
        // Create leaves root null when the death icon's parent has no Image, and the next Tick
        // tries again.
        if (root == null) return;
        root.SetActive(map.m_mode == Minimap.MapMode.Large);
        if (root.activeSelf) Position();
    }

    // Builds the button with the native panel's background sprite and colors.
    private void Create()
    {
        var owner = map.m_selectedIconDeath.transform.parent.GetComponent<Image>();
        if (owner == null) return;
        nativePanel = owner.transform.parent as RectTransform;
        root = new GameObject("MapTrackerFilters", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
        root.transform.SetParent(map.m_largeRoot.transform, false);
        root.layer = owner.gameObject.layer;
        rect = (RectTransform)root.transform;
        rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);

        var image = root.GetComponent<Image>();
        var panelImage = nativePanel != null ? nativePanel.GetComponent<Image>() : null;
        // The fallback takes the first image in the panel, outside the death icon's parent and the
        // boss icon's parent, that is at least as large as the death icon's parent in panel space.
        if (panelImage == null && nativePanel != null)
        {
            foreach (var candidate in nativePanel.GetComponentsInChildren<Image>(true))
            {
                if (candidate.transform == owner.transform || candidate.transform.IsChildOf(owner.transform)) continue;
                if (map.m_selectedIconBoss != null &&
                    candidate.transform.IsChildOf(map.m_selectedIconBoss.transform.parent)) continue;
                var bounds = InParent(candidate.rectTransform, nativePanel);
                if (bounds.width >= owner.rectTransform.rect.width &&
                    bounds.height >= owner.rectTransform.rect.height)
                {
                    panelImage = candidate;
                    break;
                }
            }
        }
        image.sprite = panelImage != null ? panelImage.sprite : null;
        image.type = panelImage != null ? panelImage.type : Image.Type.Simple;
        image.material = panelImage != null ? panelImage.material : null;
        image.color = panelImage != null ? panelImage.color : new Color(0.15f, 0.15f, 0.15f, 0.85f);
        image.raycastTarget = true;

        var button = root.GetComponent<Button>();
        var nativeButton = owner.GetComponent<Button>();
        if (nativeButton != null) button.colors = nativeButton.colors;
        else
        {
            var colors = button.colors;
            colors.highlightedColor = Color.white;
            colors.pressedColor = new Color(0.8f, 0.8f, 0.8f);
            button.colors = colors;
        }
        var navigation = button.navigation;
        // Navigation is turned off so keyboard and gamepad focus never moves onto the button.
        navigation.mode = Navigation.Mode.None;
        button.navigation = navigation;
        button.onClick.AddListener(window.Toggle);

        // The gear fills the middle 76% of the button, and the button's color transitions tint the
        // gear instead of the background.
        var gear = new GameObject("Gear", typeof(RectTransform), typeof(CanvasRenderer), typeof(GearGraphic))
        {
            layer = root.layer
        };
        gear.transform.SetParent(root.transform, false);
        var icon = (RectTransform)gear.transform;
        icon.anchorMin = new Vector2(0.12f, 0.12f);
        icon.anchorMax = new Vector2(0.88f, 0.88f);
        icon.offsetMin = icon.offsetMax = Vector2.zero;
        var gearGraphic = gear.GetComponent<GearGraphic>();
        gearGraphic.color = Color.white;
        gearGraphic.raycastTarget = false;
        button.targetGraphic = gearGraphic;

        image.canvasRenderer.SetColor(Color.white);
    }

    /// <summary>
    /// Returns the axis-aligned bounds of the source's four world corners in the parent's local
    /// space.
    /// </summary>
    private Rect InParent(RectTransform source, Transform parent)
    {
        source.GetWorldCorners(corners);
        var first = parent.InverseTransformPoint(corners[0]);
        var minX = first.x; var maxX = first.x; var minY = first.y; var maxY = first.y;
        for (var i = 1; i < corners.Length; i++)
        {
            var point = parent.InverseTransformPoint(corners[i]);
            minX = Mathf.Min(minX, point.x); maxX = Mathf.Max(maxX, point.x);
            minY = Mathf.Min(minY, point.y); maxY = Mathf.Max(maxY, point.y);
        }
        return Rect.MinMaxRect(minX, minY, maxX, maxY);
    }

    private void Position()
    {
        var deathBounds = map.m_selectedIconDeath.transform.parent as RectTransform;
        if (deathBounds == null) return;
        var skullBounds = InParent(deathBounds, rect.parent);
        var width = skullBounds.width;
        var height = skullBounds.height;
        var centerX = skullBounds.center.x;
        var top = skullBounds.yMax;
        if (nativePanel != null)
        {
            var panelBounds = InParent(nativePanel, rect.parent);
            // The width stays between 1 and 1.6 times the skull icon's width. Example: a 40-wide
            // skull and a 100-wide panel give 64.
            width = Mathf.Clamp(panelBounds.width, skullBounds.width, skullBounds.width * 1.6f);
            centerX = panelBounds.center.x;
            // The panel height is halved only when the boss icon sits directly in the panel.
            if (map.m_selectedIconBoss?.transform.parent?.parent == nativePanel)
                height = Mathf.Clamp(panelBounds.height * 0.5f, skullBounds.height, skullBounds.height * 1.6f);
            top = Mathf.Max(top, panelBounds.yMax);
        }
        var bossIcon = map.m_selectedIconBoss?.transform.parent as RectTransform;
        if (bossIcon != null) top = Mathf.Max(top, InParent(bossIcon, rect.parent).yMax);
        // The button's center sits half its height plus 8 units above the highest edge found.
        var desired = new Vector2(centerX, top + height * 0.5f + 8f);
        if (map.m_mapImageLarge != null)
        {
            var bounds = InParent(map.m_mapImageLarge.rectTransform, rect.parent);
            var margin = Mathf.Max(width, height) * 0.6f;
            // Clamping only happens when the map image is wider and taller than twice the margin.
            // Example: a 64x40 button gives a margin of 38.4, so the center stays at least 38.4
            // units from the image's top and bottom.
            if (bounds.width > margin * 2f && bounds.height > margin * 2f)
                desired.y = Mathf.Clamp(desired.y, bounds.yMin + margin, bounds.yMax - margin);
        }
        rect.sizeDelta = new Vector2(width, height);
        rect.localPosition = new Vector3(desired.x, desired.y, 0f);
    }

    internal bool ContainsPointer()
    {
        if (root == null || !root.activeInHierarchy) return false;
        var canvas = root.GetComponentInParent<Canvas>();
        var camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        return RectTransformUtility.RectangleContainsScreenPoint(rect, ZInput.pointerPosition, camera);
    }

    internal void Dispose()
    {
        if (root != null) UnityEngine.Object.Destroy(root);
        root = null;
        rect = nativePanel = null;
        map = null;
    }
}
