using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LCF.UI
{
    /// <summary>A vertical slot reel: a fixed three-row window (dim above, orange-framed highlighted middle row,
    /// dim below) over a masked scrolling strip. <see cref="Spin"/> fast-scrolls random pool text and decelerates
    /// onto the target - the slot-machine reveal for moon roll, weather and events.</summary>
    public class SlotReel
    {
        public readonly RectTransform Root;
        private readonly RectTransform _content;
        private readonly float _itemH;
        private readonly float _fontSize;
        private readonly List<TextMeshProUGUI> _items = new();

        public SlotReel(Transform parent, float width, float itemH, float fontSize)
        {
            _itemH = itemH; _fontSize = fontSize;
            var frame = UiKit.Box(parent, UiKit.Panel2, "Reel");
            Root = frame.rectTransform;
            UiKit.Frame(Root, UiKit.Orange, 2f);
            // Exactly three rows tall. The fade math and the rest offset assume the window center
            // sits 1.5 rows below its top.
            Root.sizeDelta = new Vector2(width, itemH * 3f);
            var view = UiKit.Fill(UiKit.Rect("View", Root), 0f, 0f, 0f, 0f);
            view.gameObject.AddComponent<RectMask2D>();
            _content = UiKit.Rect("Content", view);
            _content.anchorMin = new Vector2(0f, 1f); _content.anchorMax = new Vector2(1f, 1f);
            _content.pivot = new Vector2(0.5f, 1f);
            _content.sizeDelta = new Vector2(0f, 0f);
            // Middle-row highlight band + the two frame lines at the band's edges.
            var band = UiKit.Box(Root, UiKit.Item, "Highlight").rectTransform;
            band.anchorMin = new Vector2(0f, 0.5f); band.anchorMax = new Vector2(1f, 0.5f);
            band.sizeDelta = new Vector2(0f, itemH);
            // Moved to the first child so it draws behind the masked strip. The frame lines are
            // added after and draw over it.
            band.SetSiblingIndex(0);
            foreach (var edge in new[] { itemH / 2f, -itemH / 2f })
            {
                var line = UiKit.Box(Root, UiKit.Accent, "Line").rectTransform;
                line.anchorMin = new Vector2(0f, 0.5f); line.anchorMax = new Vector2(1f, 0.5f);
                line.anchoredPosition = new Vector2(0f, edge);
                line.sizeDelta = new Vector2(0f, 3f);
            }
        }

        /// <summary>A still display on the middle row (e.g. "Moon Vote", or a result when the animation ran elsewhere).</summary>
        public void ShowStatic(string text)
        {
            // Three rows put the text at index 1, which is the middle row at offset 0.
            Build(new List<string> { "", text, "" });
            SetOffset(0f);
            Highlight(1);
        }

        private void Build(List<string> entries)
        {
            UiKit.Clear(_content);
            _items.Clear();
            for (var i = 0; i < entries.Count; i++)
            {
                var t = UiKit.Label(_content, entries[i], _fontSize, UiKit.Text, TextAlignmentOptions.Center);
                t.fontStyle = FontStyles.Bold;
                t.enableWordWrapping = false;
                t.rectTransform.anchorMin = new Vector2(0f, 1f);
                t.rectTransform.anchorMax = new Vector2(1f, 1f);
                t.rectTransform.pivot = new Vector2(0.5f, 1f);
                t.rectTransform.anchoredPosition = new Vector2(0f, -i * _itemH);
                t.rectTransform.sizeDelta = new Vector2(0f, _itemH);
                _items.Add(t);
            }
        }

        /// <summary>offset = how far up the whole strip is shifted (px); item centers relative to the window
        /// center fade the middle row bright and the rows above/below dim.</summary>
        private void SetOffset(float offset)
        {
            _content.anchoredPosition = new Vector2(0f, offset);
            for (var i = 0; i < _items.Count; i++)
            {
                // The distance from row i's center to the window center, in units of 1.5 rows.
                // With itemH 60 and offset 0: row 1 gives d 0 and alpha 1; rows 0 and 2 give |±60|
                // / 90 = 0.67 and alpha 0.6; row 3 gives d 1 and alpha 0.35.
                var d = Mathf.Abs(-(i * _itemH) + offset - _itemH / 2f + _itemH * 1.5f) / (_itemH * 1.5f);
                var c = _items[i].color;
                c.a = Mathf.Clamp01(1.1f - d * 0.75f);
                _items[i].color = c;
            }
        }

        private void Highlight(int index)
        {
            for (var i = 0; i < _items.Count; i++)
                _items[i].color = i == index ? UiKit.Gold : new Color(UiKit.Muted.r, UiKit.Muted.g, UiKit.Muted.b, 0.35f);
        }

        /// <summary>Fast-scroll random pool text, decelerate onto the target, then pop-flash it on the middle row.</summary>
        public IEnumerator Spin(IList<string> pool, string target, float duration = 2.6f, int wheels = 26)
        {
            // The leading blank fills the top row at offset 0, when entries[1] sits in the middle.
            var entries = new List<string> { "" };
            for (var i = 0; i < wheels; i++)
                entries.Add(pool != null && pool.Count > 0 ? pool[Random.Range(0, pool.Count)] : "???");
            entries.Add(target);
            var targetIdx = entries.Count - 1;
            entries.Add(pool != null && pool.Count > 0 ? pool[Random.Range(0, pool.Count)] : ""); // so it rests mid-window
            Build(entries);
            // Row t is centered when offset = (t - 1) * itemH. With the default 26 spins, the
            // target is at index 27, so the reel ends 26 rows up.
            var end = (targetIdx - 1) * _itemH; // rest with the target at the middle row
            var lastRow = 0;
            yield return Tween.Run(duration, k =>
            {
                var s = Mathf.Lerp(0f, end, k);
                SetOffset(s);
                // Rounds the offset to the row now in the middle. lastRow starts at 0 to match
                // offset 0, so a tick sounds each time a new entry crosses the center.
                var row = Mathf.FloorToInt(s / _itemH + 0.5f);
                if (row != lastRow)
                {
                    lastRow = row;
                    SoundFx.Tick(Mathf.Lerp(0.9f, 1.35f, k)); // ticks rise in pitch as the reel slows
                }
            }, Ease.OutQuart);
            // Replaces the distance-based fade alphas with the fixed gold and muted colors.
            Highlight(targetIdx);
            SoundFx.Reveal();
            var t = _items[targetIdx].transform;
            // LerpUnclamped passes an easing value outside 0..1 straight through instead of
            // clamping it.
            yield return Tween.Run(0.35f, k => t.localScale = Vector3.one * Mathf.LerpUnclamped(1.35f, 1f, Ease.OutBack(k)));
        }
    }
}
