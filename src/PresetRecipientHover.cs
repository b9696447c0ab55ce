/*
 * Provides two UI components for preset sharing: PresetRecipientHover forwards pointer enter and
 * exit events to assignable callbacks, and SharePresetGraphic draws a share glyph of three dots
 * joined by two bars, scaled to its rect.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace MapTracker
{
    public sealed class PresetRecipientHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        internal Action Enter, Exit;
        public void OnPointerEnter(PointerEventData data) => Enter?.Invoke();
        public void OnPointerExit(PointerEventData data) => Exit?.Invoke();
        /// <summary>
        /// Exit also fires when the object is disabled, so a hover state ends when the element
        /// hides under the pointer.
        /// </summary>
        private void OnDisable() => Exit?.Invoke();
    }

    /// <summary>Three-node share glyph drawn as a maskable UI graphic.</summary>
    public sealed class SharePresetGraphic : UnityEngine.UI.MaskableGraphic
    {
        protected override void OnPopulateMesh(UnityEngine.UI.VertexHelper mesh)
        {
            mesh.Clear();
            // The dots sit at 20% and 78% of the width, the outer two at 20% and 80% of the
            // height; the dot radius is 14% of the shorter side. The bars are drawn first so the
            // dots cover their ends.
            Rect rect = GetPixelAdjustedRect();
            Vector2 middle = new Vector2(rect.xMin + rect.width * 0.2f, rect.center.y);
            Vector2 top = new Vector2(rect.xMin + rect.width * 0.78f, rect.yMin + rect.height * 0.8f);
            Vector2 bottom = new Vector2(top.x, rect.yMin + rect.height * 0.2f);
            float radius = Mathf.Min(rect.width, rect.height) * 0.14f;
            Edge(mesh, middle, top, radius * 0.55f);
            Edge(mesh, middle, bottom, radius * 0.55f);
            Dot(mesh, middle, radius);
            Dot(mesh, top, radius);
            Dot(mesh, bottom, radius);
        }

        private void Edge(UnityEngine.UI.VertexHelper mesh, Vector2 a, Vector2 b, float width)
        {
            // The unit perpendicular scaled by width gives a bar 2 × width thick; equal endpoints
            // give a zero normal and a collapsed quad.
            Vector2 normal = (b - a).normalized; normal = new Vector2(-normal.y, normal.x) * width;
            // currentVertCount makes the triangle indices correct whatever shapes came before.
            int i = mesh.currentVertCount;
            mesh.AddVert(a - normal, color, Vector2.zero); mesh.AddVert(a + normal, color, Vector2.zero);
            mesh.AddVert(b + normal, color, Vector2.zero); mesh.AddVert(b - normal, color, Vector2.zero);
            mesh.AddTriangle(i, i + 1, i + 2); mesh.AddTriangle(i, i + 2, i + 3);
        }

        private void Dot(UnityEngine.UI.VertexHelper mesh, Vector2 center, float radius)
        {
            int c = mesh.currentVertCount; mesh.AddVert(center, color, Vector2.zero);
            for (int i = 0; i < 12; ++i)
            {
                float angle = i * Mathf.PI / 6f;
                mesh.AddVert(center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius, color, Vector2.zero);
            }
            // A fan of 12 triangles in 30° steps; (i + 1) % 12 closes the ring back to the first
            // rim vertex.
            for (int i = 0; i < 12; ++i) mesh.AddTriangle(c, c + 1 + i, c + 1 + (i + 1) % 12);
        }
    }
}
