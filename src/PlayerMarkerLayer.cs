/*
 * Keeps the local player's large-map and small-map markers drawn above their map by giving each
 * one a Canvas. That Canvas uses override sorting one order above the root canvas. Each Part
 * remembers the marker it manages, whether it added the Canvas itself, and the sorting values it
 * found when it first saw the marker. Apply is called repeatedly with the current state. Dispose
 * restores those values and removes any Canvas that was added.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace MapTracker
{
    // Raising only lifts the local player's marker above the map canvas; the
    // previous sorting is restored when it is lowered again.
    internal sealed class PlayerMarkerLayer : IDisposable
    {
        private readonly Part large = new Part();
        private readonly Part small = new Part();

        internal void Apply(Minimap map, bool raised)
        {
            large.Update(map != null ? map.m_largeMarker : null, raised);
            small.Update(map != null ? map.m_smallMarker : null, raised);
        }

        public void Dispose()
        {
            large.Release();
            small.Release();
        }

        private sealed class Part
        {
            private Transform marker;
            private Canvas canvas;
            private bool owned;
            private bool previousOverride;
            private int previousOrder;
            private int previousLayer;

            internal void Update(Transform target, bool raised)
            {
                if (marker != target)
                {
                    // Switching markers first restores and releases the old one, so its saved
                    // values are neither lost nor applied to the new marker.
                    Release();
                    marker = target;
                    if (marker != null)
                    {
                        canvas = marker.GetComponent<Canvas>();
                        // An existing Canvas is reused and left in place on release; only a Canvas
                        // added here is owned and later destroyed.
                        owned = canvas == null;
                        if (owned) canvas = marker.gameObject.AddComponent<Canvas>();
                        // These values are captured once per marker, before any raising, and
                        // Restore returns to them.
                        previousOverride = canvas.overrideSorting;
                        previousOrder = canvas.sortingOrder;
                        previousLayer = canvas.sortingLayerID;
                    }
                }
                if (canvas == null || marker == null) return;
                // The search starts at the parent so the marker's own Canvas is not mistaken for
                // its root.
                Canvas rootCanvas = marker.parent == null ? null : marker.parent.GetComponentInParent<Canvas>()?.rootCanvas;
                if (raised && rootCanvas != null)
                {
                    if (!canvas.overrideSorting) canvas.overrideSorting = true;
                    // The marker goes on the root's sorting layer at one order higher; for
                    // example, a root order of 5 gives the marker order 6.
                    if (canvas.sortingOrder != rootCanvas.sortingOrder + 1)
                        canvas.sortingOrder = rootCanvas.sortingOrder + 1;
                    if (canvas.sortingLayerID != rootCanvas.sortingLayerID)
                        canvas.sortingLayerID = rootCanvas.sortingLayerID;
                }
                else Restore();
            }

            /// <summary>
            /// Restore runs on every call while the marker is not raised, but it writes each
            /// property only when it differs.
            /// </summary>
            private void Restore()
            {
                if (canvas == null) return;
                if (canvas.overrideSorting != previousOverride) canvas.overrideSorting = previousOverride;
                if (canvas.sortingOrder != previousOrder) canvas.sortingOrder = previousOrder;
                if (canvas.sortingLayerID != previousLayer) canvas.sortingLayerID = previousLayer;
            }

            internal void Release()
            {
                Restore();
                if (owned && canvas != null) UnityEngine.Object.Destroy(canvas);
                canvas = null;
                marker = null;
                owned = false;
            }
        }
    }
}
