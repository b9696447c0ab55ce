/*
 * Builds the gear icon's mesh as a filled ring. Each of 32 evenly spaced spokes adds an outer
 * vertex and an inner vertex at 35% of the radius. Two triangles join each spoke to the next,
 * wrapping from 31 back to 0.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MapTracker;

public sealed class GearGraphic : MaskableGraphic
{
    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        var rect = GetPixelAdjustedRect();
        var center = rect.center;
        var outer = Mathf.Min(rect.width, rect.height) * 0.5f;
        for (var i = 0; i < 32; i++)
        {
            var angle = (i + 0.5f) * Mathf.PI * 2f / 32;
            // Steps 1 and 2 of every group of four reach full radius and the others stop at 78%,
            // so the 32 spokes form 8 teeth.
            var radius = i % 4 == 1 || i % 4 == 2 ? outer : outer * 0.78f;
            var direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            mesh.AddVert(center + direction * radius, color, Vector2.zero);
            mesh.AddVert(center + direction * outer * 0.35f, color, Vector2.zero);
        }
        for (var i = 0; i < 32; i++)
        {
            var next = (i + 1) % 32;
            mesh.AddTriangle(i * 2, next * 2, next * 2 + 1);
            mesh.AddTriangle(i * 2, next * 2 + 1, i * 2 + 1);
        }
    }
}
