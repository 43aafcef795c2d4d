/*
 * Draws the ship floor outline as a UI mesh: each outline point is scaled into this graphic's
 * rect, the band between the first half of the points and the reversed second half is filled in
 * the graphic's colour, and each side of the closed loop gets an edge strip in EdgeColor.
 */
using System;
using System.Collections.Generic;
using LCF.Game;
using UnityEngine;
using UnityEngine.UI;

namespace LCF.UI
{
    /// <summary>The ship's floor outline, filled and edged.</summary>
    public sealed class ShipFloorDiagram : MaskableGraphic
    {
        public float EdgeThickness = 2f;
        public Color EdgeColor;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = rectTransform.rect;
            IReadOnlyList<Vector2> o = ShipFloor.Outline;
            var v = new Vector2[o.Count];
            for (int i = 0; i < v.Length; i++)
            {
                Vector2 d = ShipFloor.ToDiagram(o[i]);
                v[i] = new Vector2(r.xMin + r.width * d.x, r.yMin + r.height * d.y);
                vh.AddVert(new Vector3(v[i].x, v[i].y), color, Vector2.zero);
            }

            // Vertex i is paired with its mirror j = n-1-i, and each pair of neighbours becomes a
            // quad; with 8 points the quads are 0-1-6-7, 1-2-5-6 and 2-3-4-5.
            for (int i = 0; i < v.Length / 2 - 1; i++)
            {
                int j = v.Length - 1 - i;
                vh.AddTriangle(i, i + 1, j - 1);
                vh.AddTriangle(j - 1, j, i);
            }

            for (int i = 0; i < v.Length; i++)
            {
                Vector2 a = v[i], b = v[(i + 1) % v.Length];
                float dx = b.x - a.x, dy = b.y - a.y;
                float len = (float)Math.Sqrt(dx * dx + dy * dy);
                if (len <= 0f)
                    continue;

                // The unit normal times half the thickness: a side from (0,0) to (10,0) with
                // thickness 2 gives offsets of ±1 in y.
                float nx = -dy / len * EdgeThickness * 0.5f;
                float ny = dx / len * EdgeThickness * 0.5f;
                int k = vh.currentVertCount;
                vh.AddVert(new Vector3(a.x + nx, a.y + ny), EdgeColor, Vector2.zero);
                vh.AddVert(new Vector3(b.x + nx, b.y + ny), EdgeColor, Vector2.zero);
                vh.AddVert(new Vector3(b.x - nx, b.y - ny), EdgeColor, Vector2.zero);
                vh.AddVert(new Vector3(a.x - nx, a.y - ny), EdgeColor, Vector2.zero);
                vh.AddTriangle(k, k + 1, k + 2);
                vh.AddTriangle(k + 2, k + 3, k);
            }
        }
    }
}
