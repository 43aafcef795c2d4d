/*
 * Places furniture outlines and their name captions over the ship floor diagram.
 * ShipFurnitureLayer reads the current pieces, rebuilds only when they differ from the last set
 * shown, splits them by which side of the centre they sit on, and stacks each side's captions
 * beside the floor. ShipFurnitureGraphic then draws the pieces' filled outlines and the leader
 * lines from each piece to its caption. Both classes map points through Local, so outlines and
 * leader starts share one coordinate space.
 */
using System;
using System.Collections.Generic;
using LCF.Game;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LCF.UI
{
    internal sealed class ShipFurnitureLayer
    {
        private readonly RectTransform _root;
        private readonly ShipFurnitureGraphic _graphic;
        private readonly Dictionary<string, TextMeshProUGUI> _labels = new Dictionary<string, TextMeshProUGUI>();
        private List<FurniturePreview.Piece> _shown;

        internal ShipFurnitureLayer(RectTransform floor)
        {
            _root = UiKit.At(UiKit.Rect("FurnitureLayer", floor), .5f, .5f, 0, 0, floor.rect.width, floor.rect.height);
            _graphic = _root.gameObject.AddComponent<ShipFurnitureGraphic>();
            _graphic.color = UiKit.Text;
            // Kept out of raycasts so the drawn lines do not catch pointer input meant for what
            // lies beneath.
            _graphic.raycastTarget = false;
        }

        internal void Refresh()
        {
            List<FurniturePreview.Piece> pieces = FurniturePreview.Read();
            // On the first call _shown is null, so Same returns false and the layer is built.
            if (Same(_shown, pieces))
                return;

            _shown = pieces;
            // Every cached label is hidden first; Captions re-enables only those whose pieces are
            // still present.
            foreach (TextMeshProUGUI old in _labels.Values)
                old.gameObject.SetActive(false);

            var leaders = new List<ShipFurnitureGraphic.Leader>();
            var left = new List<Caption>();
            var right = new List<Caption>();
            foreach (FurniturePreview.Piece piece in pieces)
            {
                // The piece's centre is the plain average of its corners, then mapped into layer
                // coordinates.
                Vector2 center = default;
                foreach (Vector2 c in piece.Corners)
                {
                    center.x += c.x;
                    center.y += c.y;
                }

                center = Local(_root.rect, new Vector2(
                    center.x / piece.Corners.Length,
                    center.y / piece.Corners.Length));
                // Pieces whose centre has x of zero or more are captioned on the right, the others
                // on the left.
                var caption = new Caption { Piece = piece, Center = center };
                (center.x >= 0f ? right : left).Add(caption);
            }

            Captions(left, -1, leaders);
            Captions(right, 1, leaders);
            _graphic.Set(pieces, leaders);
        }

        // Names are printed beside the floor, each tied to its piece by a leader line.
        private void Captions(List<Caption> captions, int side, List<ShipFurnitureGraphic.Leader> leaders)
        {
            // Sorted bottom to top, each caption's Y is clamped into the band 14 units inside the
            // rect and pushed up to sit at least one 26-unit row above the previous one; in a
            // 400-high rect, centres at -190, -180 and 100 give -186, -160 and 100.
            captions.Sort((a, b) => a.Center.y.CompareTo(b.Center.y));
            const float Top = 14f, Row = 26f;
            float bottom = _root.rect.yMin + Top;
            float ceiling = _root.rect.yMax - Top;
            float previous = bottom - Row;
            foreach (Caption caption in captions)
            {
                caption.Y = Mathf.Max(Mathf.Clamp(caption.Center.y, bottom, ceiling), previous + Row);
                previous = caption.Y;
            }

            // If the top caption ended above the ceiling, every caption on this side moves down by
            // the overshoot.
            float shift = Mathf.Max(0f, previous - ceiling);
            foreach (Caption caption in captions)
            {
                string id = caption.Piece.Id;
                // Labels are cached by piece id and reused across refreshes, so each id gets one
                // label object.
                if (!_labels.TryGetValue(id, out TextMeshProUGUI label))
                {
                    label = UiKit.Label(_root, "", 14f, UiKit.Muted,
                        TextAlignmentOptions.Center, "Furniture:" + id);
                    label.enableAutoSizing = true;
                    label.fontSizeMin = 10f;
                    label.fontSizeMax = 14f;
                    label.enableWordWrapping = false;
                    label.richText = false;
                    _labels.Add(id, label);
                }

                label.gameObject.SetActive(true);
                UiKit.SetLocalizedText(label, caption.Piece.Name);
                // The 150-wide label's centre sits 90 units outside the floor edge; the leader
                // ends 78 units short of that centre, just past the label's 75-unit half width.
                float x = side * (_root.rect.width * .5f + 90f);
                float y = caption.Y - shift;
                UiKit.At(label.rectTransform, .5f, .5f, x, y, 150f, 24f);
                leaders.Add(new ShipFurnitureGraphic.Leader
                {
                    Start = caption.Center,
                    End = new Vector2(x - side * 78, y)
                });
            }
        }

        /// <summary>
        /// Scales the point ShipFloor.ToDiagramUnclamped returns across the rect, so (0,0) lands on
        /// the lower-left corner and (1,1) on the upper-right.
        /// </summary>
        internal static Vector2 Local(Rect rect, Vector2 point)
        {
            Vector2 d = ShipFloor.ToDiagramUnclamped(point);
            return new Vector2(rect.xMin + rect.width * d.x, rect.yMin + rect.height * d.y);
        }

        /// <summary>
        /// Sets match only when ids, names and every corner coordinate are exactly equal and in the
        /// same order.
        /// </summary>
        private static bool Same(List<FurniturePreview.Piece> a, List<FurniturePreview.Piece> b)
        {
            if (a == null || a.Count != b.Count)
                return false;

            for (int p = 0; p < a.Count; p++)
            {
                if (a[p].Id != b[p].Id || a[p].Name != b[p].Name || a[p].Corners.Length != b[p].Corners.Length)
                    return false;

                for (int i = 0; i < a[p].Corners.Length; i++)
                {
                    if (a[p].Corners[i].x != b[p].Corners[i].x || a[p].Corners[i].y != b[p].Corners[i].y)
                        return false;
                }
            }

            return true;
        }

        private sealed class Caption
        {
            public FurniturePreview.Piece Piece;
            public Vector2 Center;
            public float Y;
        }
    }

    public sealed class ShipFurnitureGraphic : MaskableGraphic
    {
        public struct Leader
        {
            public Vector2 Start;
            public Vector2 End;
        }

        private List<FurniturePreview.Piece> _pieces = new List<FurniturePreview.Piece>();
        private List<Leader> _leaders = new List<Leader>();

        /// <summary>
        /// Holds the given lists and marks the mesh for rebuilding, so the change shows on the next
        /// canvas update.
        /// </summary>
        public void Set(List<FurniturePreview.Piece> pieces, List<Leader> leaders)
        {
            _pieces = pieces;
            _leaders = leaders;
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            // Fill and edge take the graphic's colour at fixed alphas of 0.14 and 0.65.
            Color fill = color;
            fill.a = .14f;
            Color edge = color;
            edge.a = .65f;
            foreach (FurniturePreview.Piece piece in _pieces)
            {
                int start = vh.currentVertCount;
                var p = new Vector2[piece.Corners.Length];
                for (int i = 0; i < p.Length; i++)
                {
                    p[i] = ShipFurnitureLayer.Local(rectTransform.rect, piece.Corners[i]);
                    vh.AddVert(new Vector3(p[i].x, p[i].y), fill, Vector2.zero);
                }

                // A fan from the first corner, which covers the piece when its corners run in
                // order around a convex shape.
                for (int i = 1; i < p.Length - 1; i++)
                    vh.AddTriangle(start, start + i, start + i + 1);

                for (int i = 0; i < p.Length; i++)
                    Line(vh, p[i], p[(i + 1) % p.Length], edge, 1.2f);
            }

            foreach (Leader leader in _leaders)
                Line(vh, leader.Start, leader.End, edge, .8f);
        }

        /// <summary>
        /// Draws the segment as a quad of the given width centred on it; a zero-length segment adds
        /// nothing.
        /// </summary>
        private static void Line(VertexHelper vh, Vector2 a, Vector2 b, Color color, float width)
        {
            float dx = b.x - a.x, dy = b.y - a.y;
            float len = (float)Math.Sqrt(dx * dx + dy * dy);
            if (len <= 0)
                return;

            float nx = -dy / len * width * .5f, ny = dx / len * width * .5f;
            int i = vh.currentVertCount;
            vh.AddVert(new Vector3(a.x + nx, a.y + ny), color, Vector2.zero);
            vh.AddVert(new Vector3(b.x + nx, b.y + ny), color, Vector2.zero);
            vh.AddVert(new Vector3(b.x - nx, b.y - ny), color, Vector2.zero);
            vh.AddVert(new Vector3(a.x - nx, a.y - ny), color, Vector2.zero);
            vh.AddTriangle(i, i + 1, i + 2);
            vh.AddTriangle(i + 2, i + 3, i);
        }
    }
}
