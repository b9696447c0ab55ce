using UnityEngine;

namespace MapTracker;

// Moves a label by a screen-space offset; negligible offsets are ignored.
internal static class LabelLeader {
    internal static void Move(RectTransform label, Camera camera, Vector2 offset) {
        // Offsets shorter than 0.1 pixels are ignored.
        if (offset.sqrMagnitude < 0.01f) return;
        Vector2 start = RectTransformUtility.WorldToScreenPoint(camera, label.position);
        // If the shifted point misses the label's plane, the label stays where it is.
        if (RectTransformUtility.ScreenPointToWorldPointInRectangle(label, start+offset, camera, out Vector3 moved))
            label.position=moved;
    }
}
