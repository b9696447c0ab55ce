/*
 * Draws a tinted corner-bracket frame over a map pin that is a selected target. The tint is gold
 * for personal, blue for shared, and a halfway blend when both are set. TargetMarkerHighlight
 * keeps one overlay per pin: it creates the overlay under the given parent, recreates it when the
 * parent changes, and hides it when neither flag is set. TargetSelectionGraphic builds the frame
 * mesh from four L-shaped corners of two bars each.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MapTracker
{
    internal static class TargetHighlight
    {
        internal static readonly Color Personal = new Color(1f, 0.8f, 0.25f);
        internal static readonly Color Shared = new Color(0.35f, 0.85f, 1f);
        internal static Color Tint(bool personal, bool shared)
        {
            // Both flags blend the two colors 50/50; neither flag falls through to Personal,
            // though Apply hides the overlay before reaching here in that case.
            return personal && shared ? Color.Lerp(Personal, Shared, 0.5f) : shared ? Shared : Personal;
        }
    }

    // Selection overlay placed over a map pin.
    internal sealed class TargetMarkerHighlight
    {
        private TargetSelectionGraphic graphic;

        internal void Apply(RectTransform parent, bool personal, bool shared)
        {
            // An overlay left under an old parent is destroyed so it is rebuilt under the new one.
            if (graphic != null && graphic.transform.parent != parent)
            { UnityEngine.Object.Destroy(graphic.gameObject); graphic = null; }
            if (!personal && !shared)
            {
                if (graphic != null) graphic.gameObject.SetActive(false);
                return;
            }
            if (graphic == null)
            {
                GameObject overlay = new GameObject("MapTrackerSelectedTarget",
                    typeof(RectTransform), typeof(CanvasRenderer), typeof(TargetSelectionGraphic));
                overlay.layer = parent.gameObject.layer;
                overlay.transform.SetParent(parent, false);
                RectTransform rect = (RectTransform)overlay.transform;
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                // Stretches the overlay over the parent, with 4 units extra on every side.
                rect.offsetMin = new Vector2(-4f, -4f);
                rect.offsetMax = new Vector2(4f, 4f);
                graphic = overlay.GetComponent<TargetSelectionGraphic>();
                // raycastTarget is turned off so the overlay does not take clicks meant for the
                // pin.
                graphic.raycastTarget = false;
            }
            graphic.gameObject.SetActive(true);
            graphic.color = TargetHighlight.Tint(personal, shared);
        }
    }

    // Four L-corners instead of a font glyph or full border: clear without
    // obscuring the map texture.
    internal sealed class TargetSelectionGraphic : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            Rect rect = GetPixelAdjustedRect();
            // Each arm is 28% of the shorter side, clamped to 4–10: a 24-wide rect gives 6.72, and
            // a 48-wide rect gives 13.44, which is capped at 10.
            float arm = Mathf.Clamp(Mathf.Min(rect.width, rect.height) * 0.28f, 4f, 10f);
            Corner(mesh, rect.xMin, rect.yMin, 1f, 1f, arm);
            Corner(mesh, rect.xMax, rect.yMin, -1f, 1f, arm);
            Corner(mesh, rect.xMin, rect.yMax, 1f, -1f, arm);
            Corner(mesh, rect.xMax, rect.yMax, -1f, -1f, arm);
        }
        private void Corner(VertexHelper mesh, float x, float y, float dx, float dy, float arm)
        {
            // Each corner is one horizontal and one vertical bar, 2 units thick, pointing inward
            // along dx and dy.
            Bar(mesh, x, y, x + dx * arm, y + dy * 2f);
            Bar(mesh, x, y, x + dx * 2f, y + dy * arm);
        }
        private void Bar(VertexHelper mesh, float x1, float y1, float x2, float y2)
        {
            // Each bar is a quad made of four vertices and two triangles, indexed from the current
            // vertex count.
            int vert = mesh.currentVertCount;
            mesh.AddVert(new Vector3(x1, y1), color, Vector2.zero);
            mesh.AddVert(new Vector3(x2, y1), color, Vector2.zero);
            mesh.AddVert(new Vector3(x2, y2), color, Vector2.zero);
            mesh.AddVert(new Vector3(x1, y2), color, Vector2.zero);
            mesh.AddTriangle(vert, vert + 1, vert + 2);
            mesh.AddTriangle(vert, vert + 2, vert + 3);
        }
    }
}
