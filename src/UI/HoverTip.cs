using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LCF.UI
{
/// <summary>A mouse-following help box for any widget.
///
/// Built on demand on the root canvas the first time anything hovers. It lives on the root canvas rather than
/// the window's own canvas so scroll masks can't clip it, and it follows the cursor.</summary>
public class HoverTip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public Func<string> Text;    // evaluated on hover, so tips can reflect live config
    public Func<bool> CanShow;   // optional: skip the tip (e.g. the field is open for keyboard entry)

    /// <summary>Most tips are help text for the player's language; raw tips are shown as they are.</summary>
    public bool Localize = true;

    /// <summary>
    /// One tip box is shared by every HoverTip, so only one tip shows at a time.
    /// </summary>
    private static RectTransform _tip;
    private static RectTransform _canvas;
    private static TextMeshProUGUI _label;
    /// <summary>
    /// The widget the tip currently belongs to.
    /// </summary>
    private static HoverTip _owner;

    public static HoverTip Add(Graphic g, Func<string> text, Func<bool> canShow = null)
    {
        // Hover needs pointer events.
        g.raycastTarget = true;
        // Reuses an existing component, so calling Add again replaces the text instead of stacking
        // tips.
        var h = g.gameObject.GetComponent<HoverTip>() ?? g.gameObject.AddComponent<HoverTip>();
        h.Text = text;
        h.CanShow = canShow;
        // Reset because a reused component may have been made raw earlier.
        h.Localize = true;
        return h;
    }

    /// <summary>A tip whose text is dynamic and already in the player's language: never translated.</summary>
    public static HoverTip AddRaw(Graphic g, Func<string> text, Func<bool> canShow = null)
    {
        var h = Add(g, text, canShow);
        // Set after Add, which always resets Localize to true.
        h.Localize = false;
        return h;
    }

    public void OnPointerEnter(PointerEventData e)
    {
        if (CanShow != null && !CanShow()) return;
        var s = Text?.Invoke();
        // Null or empty text shows no tip.
        if (string.IsNullOrEmpty(s)) return;
        Show(this, s);
    }

    public void OnPointerExit(PointerEventData e)
    {
        // Only the owner hides the tip, so leaving an earlier widget doesn't hide a tip another
        // widget has since taken.
        if (_owner == this) Hide();
    }

    /// <summary>
    /// A disabled widget gets no exit event, so without this the tip would stay up.
    /// </summary>
    private void OnDisable() { if (_owner == this) Hide(); }

    private void Update()
    {
        if (_owner != this) return;
        // CanShow is rechecked every frame, so the tip closes as soon as it turns false.
        if (CanShow != null && !CanShow()) { Hide(); return; }
        Follow();
    }

    private static void Show(HoverTip owner, string text)
    {
        var cv = owner.GetComponentInParent<Canvas>()?.rootCanvas;
        if (cv == null) return;
        var root = (RectTransform)cv.transform;

        // A widget under another root canvas gets a fresh tip there, and the old one is destroyed.
        if (_tip == null || _canvas != root)
        {
            if (_tip != null) UnityEngine.Object.Destroy(_tip.gameObject);
            _canvas = root;
            _tip = UiKit.Box(root, UiKit.Hex("#1a0000"), "LCF Tooltip").rectTransform;
            _tip.anchorMin = _tip.anchorMax = new Vector2(0.5f, 0.5f);
            UiKit.Frame(_tip, UiKit.Orange, 2f);
            _label = UiKit.Label(_tip, "", 20f, UiKit.Hex("#ffe3c4"),
                TMPro.TextAlignmentOptions.TopLeft);
            UiKit.Fill(_label.rectTransform, 14, 10, 14, 10);
            _label.raycastTarget = false;
            // The tip takes no pointer events, so it never takes hover or clicks from the widgets
            // beneath it.
            var cg = _tip.gameObject.AddComponent<CanvasGroup>();
            cg.blocksRaycasts = false;
            cg.interactable = false;
        }

        _owner = owner;
        if (owner.Localize) UiKit.SetLocalizedText(_label, text);
        else UiKit.SetRawText(_label, text);
        // Wraps at 460. A tip whose text is 300 wide becomes 328 wide, and long text is capped at
        // 488.
        var pref = _label.GetPreferredValues(_label.text, 460f, 0f);
        _tip.sizeDelta = new Vector2(Mathf.Min(pref.x, 460f) + 28f, pref.y + 20f);
        _tip.gameObject.SetActive(true);
        _tip.SetAsLastSibling();
        // Placed at the cursor now rather than one frame later.
        Follow();
    }

    private static void Hide()
    {
        _owner = null;
        if (_tip != null) _tip.gameObject.SetActive(false);
    }

    private static void Follow()
    {
        if (_tip == null || _canvas == null || UnityEngine.InputSystem.Mouse.current == null) return;
        var mouse = UnityEngine.InputSystem.Mouse.current.position.ReadValue();
        var c = _canvas.GetComponent<Canvas>();
        // Overlay canvases convert with a null camera.
        var cam = c != null && c.renderMode != RenderMode.ScreenSpaceOverlay ? c.worldCamera : null;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_canvas, mouse, cam, out var local)) return;

        // Nudge off the cursor so the arrow doesn't cover the text, and keep it on screen.
        bool right = local.x + 20f + _tip.sizeDelta.x > _canvas.rect.xMax;
        bool below = local.y - 24f - _tip.sizeDelta.y < _canvas.rect.yMin;
        _tip.pivot = new Vector2(right ? 1f : 0f, below ? 0f : 1f);
        _tip.anchoredPosition = local + new Vector2(right ? -16 : 20, below ? 16 : -24);
    }
}
}
