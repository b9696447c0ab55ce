/*
 * A UI mesh effect that draws a black outline behind a graphic. For each ring from 1 to Thickness
 * it emits copies of the graphic's triangles shifted in eight directions, and it then adds the
 * unshifted mesh last so it draws on top.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace MapTracker
{
    public sealed class CreatureContour : BaseMeshEffect
    {
        private readonly List<UIVertex> original = new List<UIVertex>();
        private int thickness = 1;
        internal int Thickness
        {
            get { return thickness; }
            set
            {
                // Clamped to 1–4, and the mesh is marked dirty only when the value actually
                // changes.
                int next = Mathf.Clamp(value, 1, 4);
                if (next == thickness) return;
                thickness = next;
                if (graphic != null) graphic.SetVerticesDirty();
            }
        }
        public override void ModifyMesh(VertexHelper mesh)
        {
            if (!IsActive()) return;
            // The stream is a triangle list, so every three vertices form one triangle; both
            // AddTriangle loops rely on this.
            original.Clear(); mesh.GetUIVertexStream(original);
            if (original.Count == 0) return;
            mesh.Clear();
            // Outline copies are added before the original so they render underneath it.
            for (int layer = 1; layer <= thickness; layer++) Layer(mesh, layer, new Color32(0, 0, 0, 255));
            for (int index = 0; index < original.Count; index++) mesh.AddVert(original[index]);
            int mainBase = mesh.currentVertCount - original.Count;
            for (int index = 0; index < original.Count; index += 3) mesh.AddTriangle(mainBase + index, mainBase + index + 1, mainBase + index + 2);
        }
        private void Layer(VertexHelper mesh, float radius, Color32 tint)
        {
            for (int step = 0; step < 8; step++)
            {
                // Steps are 45° apart; at radius 1, step 1 shifts by about (0.707, 0.707).
                float angle = step * Mathf.PI / 4f;
                Vector3 offset = new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, 0f);
                int output = mesh.currentVertCount;
                for (int index = 0; index < original.Count; index++)
                {
                    UIVertex v = original[index];
                    v.position += offset;
                    // Tint alpha is scaled by the vertex alpha: tint 255 with vertex alpha 128
                    // gives 128, so faded glyphs get faded outlines.
                    v.color = new Color32(tint.r, tint.g, tint.b, (byte)(tint.a * v.color.a / 255));
                    mesh.AddVert(v);
                }
                for (int index = 0; index < original.Count; index += 3)
                    mesh.AddTriangle(output + index, output + index + 1, output + index + 2);
            }
        }
    }
}
