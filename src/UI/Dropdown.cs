using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace LCF.UI
{
public static class Dropdown
{
    private const float RowH = 40f;
    /// <summary>
    /// Kept as a float so the row and scroll arithmetic below stays in floating point.
    /// </summary>
    private const float MaxRows = 8f;

    private static readonly Color ListBg = UiKit.Hex("#3a0000");
    private static readonly Color RowBg  = UiKit.Hex("#3a0000");
    private static readonly Color RowHover = UiKit.Hex("#6a0a0a");
    private static readonly Color Light  = UiKit.Hex("#ffe3c4");

    private static RectTransform _layer;
    public static bool IsOpen => _layer != null;

    /// <summary>The frame in which Esc last closed the list. Read by the window that's open under it, so the
    /// Esc that closes the list doesn't also close that window in the same frame.</summary>
    public static int EscFrame = -1;

    /// <summary>True while the open list gets this frame's Esc (panels defer to it).</summary>
    public static bool OwnsEsc => IsOpen || EscFrame == Time.frameCount;

    /// <summary>
    /// Empty or null lists are not numeric, and a single non-integer value makes the whole list
    /// non-numeric.
    /// </summary>
    public static bool Numeric(IList<(string value, string label)> options)
    {
        return options != null && options.Count > 0
            && options.All(o => int.TryParse(o.value, out _));
    }

    /// <summary>
    /// Needs at least two choices and at least one value that is not an integer.
    /// </summary>
    public static bool Suits(IList<(string value, string label)> options)
    {
        return options != null && options.Count >= 2 && !Numeric(options);
    }

    /// <summary>Row labels are localized unless told otherwise: dynamic lists such as scene names must not
    /// be translated.</summary>
    public static void Open(RectTransform anchor, IList<(string value, string label)> options, string selected, Action<string> pick)
    {
        Open(anchor, options, selected, pick, localize: true);
    }

    public static void Open(RectTransform anchor, IList<(string value, string label)> options, string selected, Action<string> pick, bool localize)
    {
        // Only one list can exist because the layer is a single static, so opening again replaces
        // it.
        Close();
        if (anchor == null || options == null || options.Count == 0) return;
        var cv = anchor.GetComponentInParent<Canvas>()?.rootCanvas;
        if (cv == null) return;
        var root = (RectTransform)cv.transform;
        var cam = cv.renderMode == RenderMode.ScreenSpaceOverlay ? null : cv.worldCamera;

        _layer = UiKit.Fill(UiKit.Rect("LCF Dropdown", root), 0, 0, 0, 0);
        // As the last sibling, the list draws over every open window and takes clicks first.
        _layer.SetAsLastSibling();
        _layer.gameObject.AddComponent<EscCloser>();

        // Full-screen invisible blocker that closes the list when the player clicks away.
        var blocker = UiKit.Box(_layer, Color.clear, "Blocker");
        UiKit.Fill(blocker.rectTransform, 0, 0, 0, 0);
        var bb = blocker.gameObject.AddComponent<Button>();
        bb.transition = Selectable.Transition.None;
        // The blocker is added before the list, so the list sits above it and only clicks outside
        // the list reach the blocker.
        bb.onClick.AddListener(Close);

        // Anchor's canvas rect, so placement works for any window.
        var c = new Vector3[4];
        anchor.GetWorldCorners(c);
        Vector2 Local(Vector3 p)
        {
            RectTransformUtility.ScreenPointToLocalPointInRectangle(root, RectTransformUtility.WorldToScreenPoint(cam, p), cam, out var l);
            return l;
        }
        // GetWorldCorners runs bottom-left, top-left, top-right, bottom-right. The list hangs
        // from the field's bottom-left or sits on its top-left.
        var bottomLeft = Local(c[0]);
        var topLeft = Local(c[1]);
        float fieldW = Local(c[3]).x - bottomLeft.x;   // width is layout-dependent: multi-cell fields span more

        // Open downward when the list fits below the field; otherwise open upward.
        float shown = Mathf.Min(options.Count, MaxRows);
        // For 12 options, shown is 8 and listH is 8*40+8 = 328. For 3 options it is 128.
        float listH = shown * RowH + 8f;
        bool downOk = bottomLeft.y - listH - 4f >= root.rect.yMin;

        var list = UiKit.Box(_layer, ListBg, "List");
        var lr = list.rectTransform;
        // Centre anchors make anchoredPosition share the origin of the points from Local when the
        // root's pivot is centred.
        lr.anchorMin = lr.anchorMax = new Vector2(0.5f, 0.5f);
        // The pivot is on the list's top edge when opening down and its bottom edge when opening
        // up, so the 2-unit gap separates it from the field either way.
        lr.pivot = new Vector2(0f, downOk ? 1f : 0f);
        lr.anchoredPosition = downOk ? bottomLeft + new Vector2(0f, -2f) : topLeft + new Vector2(0f, 2f);
        lr.sizeDelta = new Vector2(Mathf.Max(fieldW, 220f), listH);
        UiKit.Frame(lr, UiKit.OrangeDim, 2f);

        // ---- Content (vertical list inside a mask) ----
        bool scrolls = options.Count > MaxRows;
        // When scrolling, one inset widens by 12, the same 12 taken off the row label width below.
        var viewport = UiKit.Fill(UiKit.Rect("Viewport", lr), 4, 4, scrolls ? 16 : 4, 4);
        viewport.gameObject.AddComponent<RectMask2D>();

        var contentRt = UiKit.Rect("Content", viewport);
        contentRt.anchorMin = new Vector2(0f, 1f);
        contentRt.anchorMax = new Vector2(1f, 1f);
        contentRt.pivot = new Vector2(0.5f, 1f);
        contentRt.sizeDelta = Vector2.zero;
        UiKit.VList(contentRt, 0f);
        // Content height follows the rows' preferred heights, so the ScrollRect knows how far it
        // can scroll.
        var fit = contentRt.gameObject.AddComponent<ContentSizeFitter>();
        fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        // ---- Scroll view over the list ----
        var sr = list.gameObject.AddComponent<ScrollRect>();
        sr.viewport = viewport;
        sr.content = contentRt;
        sr.horizontal = false;
        sr.movementType = ScrollRect.MovementType.Clamped;
        sr.scrollSensitivity = 30f;

        // Custom scrollbar, only when the list is longer than MaxRows.
        if (scrolls)
        {
            UiKit.VScrollbar(UiKit.Fill(UiKit.Rect("BarArea", lr), 4, 4, 4, 4), sr, 9f);
        }

        // Rows: tinted on hover.
        int curI = 0;
        for (int i = 0; i < options.Count; i++)
        {
            // Copied per iteration so each row's listener captures its own value, not the shared
            // loop index.
            string k = options[i].value;
            string label = options[i].label;
            bool isCur = k == selected;
            if (isCur) curI = i;

            var rowBg = UiKit.Box(contentRt, RowBg, "Option");
            UiKit.Pref(rowBg.rectTransform, RowH, -1f);
            var rb = rowBg.gameObject.AddComponent<Button>();
            rb.transition = Selectable.Transition.None;
            rb.onClick.AddListener(() =>
            {
                SoundFx.Tick(1.1f);
                // Close runs before pick, so a callback that opens another list doesn't have it
                // destroyed straight after.
                Close();
                pick(k);
            });
            rowBg.gameObject.AddComponent<RowTint>().Init(rowBg, RowBg, RowHover);

            // Orange check mark on the selected row.
            if (isCur)
            {
                var ck = UiKit.Box(rowBg.rectTransform, UiKit.Orange, "Check").rectTransform;
                UiKit.At(ck, 0f, 0.5f, 14f, 0f, 12f, 12f);
            }

            var t = localize
                ? UiKit.Label(rowBg.rectTransform, label, 22f, isCur ? UiKit.Orange : Light, TMPro.TextAlignmentOptions.MidlineLeft)
                : UiKit.RawLabel(rowBg.rectTransform, label, 22f, isCur ? UiKit.Orange : Light, TMPro.TextAlignmentOptions.MidlineLeft);
            // Starts at 38 to clear the check mark, which is 12 wide at 14. A 220-wide list leaves
            // 170 for the label, or 158 with a scrollbar.
            UiKit.At(t.rectTransform, 0f, 0.5f, 38f, 0f, lr.sizeDelta.x - (scrolls ? 62 : 50), RowH);
            t.enableWordWrapping = false;
            t.overflowMode = TMPro.TextOverflowModes.Ellipsis;
        }

        // Scroll so the selected row sits in view when the list is taller than MaxRows.
        if (options.Count > MaxRows)
        {
            // Forces the layout pass so the content has its full height before the normalized
            // position is set.
            Canvas.ForceUpdateCanvases();
            float extra = options.Count - MaxRows;
            // 1 is the top. With 20 options (extra 12) and row 10 selected, 1 - (10 - 4 + 0.5)/12
            // ≈ 0.46, which roughly centres the row. Early rows clamp to the top.
            sr.verticalNormalizedPosition = 1f - Mathf.Clamp01((curI - MaxRows / 2f + 0.5f) / extra);
        }
        SoundFx.Click();
    }

    public static void Close()
    {
        if (_layer == null) return;
        // Destroy happens at the end of the frame. Nulling _layer now makes IsOpen false at once
        // and makes repeat calls harmless.
        UnityEngine.Object.Destroy(_layer.gameObject);
        _layer = null;
    }

    /// <summary>Esc closes the open list and records the frame, so the window underneath can tell that this
    /// Esc is already taken.</summary>
    private class EscCloser : MonoBehaviour
    {
        private void Update()
        {
            var kb = UnityEngine.InputSystem.Keyboard.current;
            // EscFrame is set before Close, so OwnsEsc stays true for the rest of this frame after
            // IsOpen turns false.
            if (kb != null && kb.escapeKey.wasPressedThisFrame) { EscFrame = Time.frameCount; Close(); }
        }
    }
}
}
