// Stand-in for the game's Minimap: small and large map, pins with their UI, player pins and map clicks.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Keeps a list of pins and places each pin's UI marker on the small or large map image, using a
/// linear world-to-map scale around the player. Unlike the game, no map texture or explored area is
/// drawn, and the mode changes only through SetMapMode, not by input.
/// </summary>
public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    /// <summary>
    /// There are only three values, so their numbers differ from the game's PinType, which has many
    /// more kinds (numbered icons, death, bed, boss and others).
    /// </summary>
    public enum PinType { Icon3, Player, Ping }

    public struct SpriteData { public PinType m_name; public Sprite m_icon; }

    public class PinNameData
    {
        public TMP_Text PinNameText;
        public GameObject PinNameGameObject;
        public RectTransform PinNameRectTransform;
    }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public long m_ownerID;
        public bool m_checked;
        public RectTransform m_uiElement;
        public Image m_iconElement;
        public PinNameData m_NamePinData;
    }

    // World metres the full map width covers at zoom 1 (the game's texture size x pixel size).
    public const float WorldSize = 16384f;
    public static Minimap instance;
    public MapMode m_mode = MapMode.None;
    public GameObject m_smallRoot, m_largeRoot;
    public RawImage m_mapImageSmall, m_mapImageLarge;
    public RectTransform m_pinRootSmall, m_pinRootLarge, m_pinNameRootLarge;
    public RectTransform m_smallMarker, m_largeMarker;
    public GameObject m_selectedIconDeath, m_selectedIconBoss;
    public TMP_Text m_biomeNameSmall, m_biomeNameLarge;
    public List<SpriteData> m_icons = new List<SpriteData>();
    public float m_smallZoom = 0.01f, m_largeZoom = 0.1f, m_minZoom = 0.01f, m_maxZoom = 1f, m_showNamesZoom = 0.5f;
    public float m_pinSizeSmall = 16f, m_pinSizeLarge = 32f, m_clickRadius = 16f;
    public float LargeZoom => m_largeZoom;
    public float SmallZoom => m_smallZoom;
    private List<PinData> m_pins = new List<PinData>();
    private bool m_pinUpdateRequired;
    private Vector3 m_mapOffset;
    private Vector3 m_mapCenter;
    private List<PinData> m_playerPins = new List<PinData>();
    private List<ZNet.PlayerInfo> m_tempPlayerInfo = new List<ZNet.PlayerInfo>();
    private PinData m_pingPin;
    private readonly Vector3[] m_corners = new Vector3[4];

    // Host-side view of every pin (the game keeps them private).
    public IReadOnlyList<PinData> AllPins => m_pins;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;

    public void SetMapMode(MapMode mode)
    {
        if (mode == m_mode) return;
        if (mode != MapMode.Large) m_mapOffset = Vector3.zero;
        m_mode = mode;
        if (m_smallRoot != null) m_smallRoot.SetActive(mode == MapMode.Small);
        if (m_largeRoot != null) m_largeRoot.SetActive(mode == MapMode.Large);
        m_pinUpdateRequired = true;
    }

    /// <summary>
    /// The author argument is ignored here; the game stores it on the pin.
    /// </summary>
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, Splatform.PlatformUserID author = default)
    {
        var pin = new PinData { m_type = type, m_name = name ?? "", m_pos = pos, m_icon = GetSprite(type), m_save = save,
            m_checked = isChecked, m_ownerID = ownerID };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        DestroyPinMarker(pin);
        m_pins.Remove(pin);
    }

    public Sprite GetSprite(PinType type) => m_icons.FirstOrDefault(icon => icon.m_name == type).m_icon;

    private void Update()
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        Vector3 position = player.transform.position;
        CenterMap(m_mode == MapMode.Large ? position + m_mapOffset : position);
        UpdatePlayerPins();
        if (m_largeMarker != null && m_mapImageLarge != null) m_largeMarker.anchoredPosition = WorldToMapLocal(position, m_mapImageLarge);
        if (m_mode == MapMode.Large && m_mapImageLarge != null &&
            RectTransformUtility.RectangleContainsScreenPoint(m_mapImageLarge.rectTransform, ZInput.pointerPosition, null))
        {
            if (Input.GetKeyDown(KeyCode.Mouse0)) OnMapLeftClick();
            if (Input.GetKeyDown(KeyCode.Mouse1)) OnMapRightClick();
            if (Input.GetKeyDown(KeyCode.Mouse2)) OnMapMiddleClick();
            // The wheel zooms the large map in (up) or out (down), in steps relative to the current zoom.
            if (Input.mouseScrollDelta.y != 0f) m_largeZoom = Mathf.Clamp(m_largeZoom - Input.mouseScrollDelta.y * 0.2f * m_largeZoom, m_minZoom, m_maxZoom);
        }
        UpdatePins();
    }

    // Sets the world point shown at the centre of the current map.
    private void CenterMap(Vector3 centerPoint) => m_mapCenter = centerPoint;

    private float Zoom(RawImage image) => image == m_mapImageLarge ? m_largeZoom : m_smallZoom;
    private float MetresPerUnit(RawImage image) => Zoom(image) * WorldSize / Mathf.Max(1f, image.rectTransform.rect.width);

    // Position of a world point in the image's local units, measured from its bottom-left corner.
    private Vector2 WorldToMapLocal(Vector3 world, RawImage image)
    {
        Rect rect = image.rectTransform.rect; float metres = MetresPerUnit(image);
        return new Vector2(rect.width * 0.5f + (world.x - m_mapCenter.x) / metres, rect.height * 0.5f + (world.z - m_mapCenter.z) / metres);
    }

    // Inverse of the pin placement: a screen pixel over the current map image to a world point (y = 0).
    private Vector3 ScreenToWorldPoint(Vector3 screen)
    {
        var image = m_mode == MapMode.Small ? m_mapImageSmall : m_mapImageLarge;
        image.rectTransform.GetWorldCorners(m_corners);
        Rect rect = image.rectTransform.rect; float metres = MetresPerUnit(image);
        float x = (screen.x - m_corners[0].x) / (m_corners[2].x - m_corners[0].x) * rect.width;
        float y = (screen.y - m_corners[0].y) / (m_corners[2].y - m_corners[0].y) * rect.height;
        return new Vector3(m_mapCenter.x + (x - rect.width * 0.5f) * metres, 0f, m_mapCenter.z + (y - rect.height * 0.5f) * metres);
    }

    // One Player pin per other public player, index-parallel to m_tempPlayerInfo.
    private void UpdatePlayerPins()
    {
        m_tempPlayerInfo.Clear();
        if (ZNet.instance != null)
            foreach (var info in ZNet.instance.GetPlayerList())
                if (info.m_characterID.UserID != ZNet.GetUID() && info.m_publicPosition) m_tempPlayerInfo.Add(info);
        while (m_playerPins.Count > m_tempPlayerInfo.Count) { RemovePin(m_playerPins[m_playerPins.Count - 1]); m_playerPins.RemoveAt(m_playerPins.Count - 1); }
        while (m_playerPins.Count < m_tempPlayerInfo.Count) m_playerPins.Add(AddPin(Vector3.zero, PinType.Player, "", false, false));
        for (int i = 0; i < m_playerPins.Count; i++)
        {
            var pin = m_playerPins[i];
            if (pin.m_name != m_tempPlayerInfo[i].m_name) { pin.m_name = m_tempPlayerInfo[i].m_name; m_pinUpdateRequired = true; }
            pin.m_pos = m_tempPlayerInfo[i].m_position;
        }
    }

    // Rebuilds the pin UI when requested, then places every pin on the current map each frame.
    private void UpdatePins()
    {
        bool large = m_mode == MapMode.Large;
        RawImage image = large ? m_mapImageLarge : m_mapImageSmall;
        RectTransform root = large ? m_pinRootLarge : m_pinRootSmall;
        if (m_pinUpdateRequired)
        {
            m_pinUpdateRequired = false;
            foreach (var pin in m_pins)
            {
                DestroyPinMarker(pin);
                if (root != null && m_mode != MapMode.None) CreatePinMarker(pin, root, large);
            }
        }
        if (image == null) return;
        GameObject modeRoot = large ? m_largeRoot : m_smallRoot;
        bool shown = m_mode != MapMode.None && modeRoot != null && modeRoot.activeInHierarchy;
        bool names = large && m_largeZoom <= m_showNamesZoom;
        Rect rect = image.rectTransform.rect;
        foreach (var pin in m_pins)
        {
            if (pin.m_uiElement == null) continue;
            Vector2 local = WorldToMapLocal(pin.m_pos, image);
            bool active = shown && local.x >= 0f && local.y >= 0f && local.x <= rect.width && local.y <= rect.height;
            pin.m_uiElement.anchoredPosition = local;
            if (pin.m_uiElement.gameObject.activeSelf != active) pin.m_uiElement.gameObject.SetActive(active);
            var label = pin.m_NamePinData;
            if (label?.PinNameGameObject == null) continue;
            label.PinNameRectTransform.anchoredPosition = local;
            if (label.PinNameGameObject.activeSelf != (active && names)) label.PinNameGameObject.SetActive(active && names);
        }
    }

    private void CreatePinMarker(PinData pin, RectTransform root, bool large)
    {
        float size = large ? m_pinSizeLarge : m_pinSizeSmall;
        var rect = NewRect("pin", root, typeof(CanvasRenderer), typeof(Image));
        rect.sizeDelta = new Vector2(size, size);
        pin.m_uiElement = rect;
        pin.m_iconElement = rect.GetComponent<Image>();
        pin.m_iconElement.sprite = pin.m_icon;
        if (!large || string.IsNullOrEmpty(pin.m_name)) return;
        var anchor = NewRect("PinName", m_pinNameRootLarge != null ? m_pinNameRootLarge : root);
        var textRect = NewRect("Name", anchor, typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        textRect.anchorMin = textRect.anchorMax = new Vector2(0.5f, 0.5f);
        textRect.sizeDelta = new Vector2(200f, 30f);
        textRect.anchoredPosition = new Vector2(0f, -size * 0.5f - 15f);
        var text = textRect.GetComponent<TextMeshProUGUI>();
        text.font = m_biomeNameLarge != null ? m_biomeNameLarge.font : null; // the pin name prefab's font is the map's Averia
        text.text = Localization.instance.Localize(pin.m_name);
        text.fontSize = 16f;
        text.alignment = TextAlignmentOptions.Top;
        pin.m_NamePinData = new PinNameData { PinNameGameObject = anchor.gameObject, PinNameRectTransform = anchor, PinNameText = text };
    }

    // A UI object anchored at its parent's bottom-left corner (map-local coordinates).
    private static RectTransform NewRect(string name, Transform parent, params Type[] components)
    {
        var go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
        go.transform.SetParent(parent, false);
        var rect = (RectTransform)go.transform;
        rect.anchorMin = rect.anchorMax = Vector2.zero;
        rect.pivot = new Vector2(0.5f, 0.5f);
        return rect;
    }

    private static void DestroyPinMarker(PinData pin)
    {
        if (pin.m_uiElement != null) Destroy(pin.m_uiElement.gameObject);
        if (pin.m_NamePinData?.PinNameGameObject != null) Destroy(pin.m_NamePinData.PinNameGameObject);
        pin.m_uiElement = null; pin.m_iconElement = null; pin.m_NamePinData = null;
    }

    // Saved pins only, as in the game; radius in world metres.
    private PinData GetClosestPin(Vector3 pos, float radius)
    {
        PinData best = null; float bestDistance = radius;
        foreach (var pin in m_pins)
        {
            if (!pin.m_save || pin.m_uiElement == null || !pin.m_uiElement.gameObject.activeInHierarchy) continue;
            float distance = Utils.DistanceXZ(pos, pin.m_pos);
            if (distance <= bestDistance) { best = pin; bestDistance = distance; }
        }
        return best;
    }

    private float ClickRadius => m_clickRadius * MetresPerUnit(m_mapImageLarge);

    // Left click: toggles the checked mark of the saved pin under the pointer.
    private void OnMapLeftClick()
    {
        var pin = GetClosestPin(ScreenToWorldPoint(ZInput.pointerPosition), ClickRadius);
        if (pin != null) { pin.m_checked = !pin.m_checked; m_pinUpdateRequired = true; }
    }

    // Right click: removes the saved pin under the pointer.
    private void OnMapRightClick()
    {
        var pin = GetClosestPin(ScreenToWorldPoint(ZInput.pointerPosition), ClickRadius);
        if (pin != null) RemovePin(pin);
    }

    // Middle click: a ping marker (one at a time).
    private void OnMapMiddleClick()
    {
        // Here the ping is only a local pin; the game also sends it to other players through chat.
        if (m_pingPin != null) RemovePin(m_pingPin);
        m_pingPin = AddPin(ScreenToWorldPoint(ZInput.pointerPosition), PinType.Ping, "", false, false);
    }
}
