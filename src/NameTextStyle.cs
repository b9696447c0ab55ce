using TMPro;
using UnityEngine;

namespace MapTracker
{
    internal static class NameTextStyle
    {
        /// <summary>
        /// Returns true only when something changed. An already matching label skips
        /// ForceMeshUpdate.
        /// </summary>
        internal static bool Apply(TMP_Text text, int size, bool ellipsis = false)
        {
            if (text == null) return false;
            TextOverflowModes expected = ellipsis ? TextOverflowModes.Ellipsis : TextOverflowModes.Overflow;
            if (!text.enableAutoSizing && text.fontSize == size && text.fontSizeMin == size
                && text.fontSizeMax == size && text.textWrappingMode == TextWrappingModes.NoWrap
                && text.overflowMode == expected) return false;
            text.enableAutoSizing = false;
            // TMP mesh generation can consult the maximum range on this path,
            // not only fontSize, so establish one fixed valid range first.
            text.fontSizeMin = text.fontSizeMax = size;
            text.fontSize = size;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = expected;
            // Rebuild the mesh now so the new size is used right away.
            text.ForceMeshUpdate(true);
            return true;
        }
    }
}
