using TMPro;
using UnityEngine;

namespace MapTracker;

// Shows the exact number of markers in an unexpanded group at the center of its native primary pin.
internal sealed class ClusterBadge
{
    private TextMeshProUGUI text;
    /// <summary>
    /// -1 forces the first Show to write the text.
    /// </summary>
    private int previousCount = -1;

    internal void Hide()
    {
        if (text != null && text.gameObject.activeSelf) text.gameObject.SetActive(false);
    }

    internal void Show(RectTransform parent, Minimap map, int count)
    {
        // A native marker pool can return a stale primary to another parent.
        if (text != null && text.transform.parent != parent)
        {
            // The count is reset so the replacement text is written on this call.
            Object.Destroy(text.gameObject);
            text = null;
            previousCount = -1;
        }
        if (text == null)
        {
            text = NativeMapText.Create("MapTrackerGroupCount", parent, map);
            text.fontSize = 16f;
            text.color = new Color(1f, 0.83f, 0.25f);
            text.alignment = TextAlignmentOptions.CenterGeoAligned;
            text.raycastTarget = false;
            text.richText = false;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
            text.rectTransform.pivot = text.rectTransform.anchorMax = text.rectTransform.anchorMin =
                new Vector2(0.5f, 0.5f);
            text.rectTransform.anchoredPosition = Vector2.zero;
            text.rectTransform.sizeDelta = new Vector2(60f, 24f);
        }
        // As the last sibling the badge draws over the pin's other children; checking first avoids
        // touching the hierarchy on every call.
        if (text.transform.GetSiblingIndex() != text.transform.parent.childCount - 1)
            text.transform.SetAsLastSibling();
        if (!text.gameObject.activeSelf) text.gameObject.SetActive(true);
        if (previousCount != count)
        {
            previousCount = count;
            // Four-digit counts get a smaller font to stay within the pin.
            text.fontSize = count >= 1000 ? 13f : 16f;
            text.text = count.ToString();
        }
    }
}
