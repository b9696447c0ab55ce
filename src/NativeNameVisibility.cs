using System;
using UnityEngine;

namespace MapTracker
{
    /// <summary>
    ///     Hides Valheim pin names without Harmony patching or changing the pin or its icon.
    ///     It adds a CanvasGroup to the native name object and writes its alpha only when the
    ///     requested visibility changes.
    /// </summary>
    internal sealed class NativeNameVisibility : IDisposable
    {
        GameObject root;
        CanvasGroup mask;

        internal void Apply(GameObject target, bool visible)
        {
            // Switching targets disposes the old one first, which restores that name object and
            // removes its CanvasGroup.
            if (root != target)
            {
                Dispose();
                root = target;
                // Non-interactive and non-blocking, so a hidden name still lets pointer events
                // through.
                if (root != null) { mask = root.AddComponent<CanvasGroup>(); mask.interactable = false; mask.blocksRaycasts = false; }
            }
            if (mask != null && mask.alpha != (visible ? 1 : 0)) mask.alpha = visible ? 1 : 0;
            // Only showing reactivates the object, undoing a deactivation from elsewhere.
            if (root != null && visible && !root.activeSelf) root.SetActive(true);
        }

        public void Dispose()
        {
            // After Dispose the name object is active and fully visible again.
            if (root != null) root.SetActive(true);
            if (mask != null) { mask.alpha = 1f; UnityEngine.Object.Destroy(mask); }
            root = null; mask = null;
        }
    }
}
