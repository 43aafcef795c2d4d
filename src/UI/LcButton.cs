/*
 * Recolours a button's fill, label and edge images after every frame, based on its Selected flag,
 * whether the Button is interactable, and whether the pointer is over it. Init must run first,
 * because until then _b is null and Apply does nothing.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LCF.UI;

/// <summary>
/// Scripted hover state for our buttons.
/// Fill, label and edge lines are recoloured every frame from the selected, interactable
/// and hover state; the edge lines mark the hover.
/// </summary>
public class LcButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public Color Tint;
    public bool Selected;

    private Button _b;
    private Image _fill;
    private TextMeshProUGUI _label;
    private bool _hover;
    private Image[] _edges;

    public void Init(Button b, Image fill, TextMeshProUGUI label, Color tint)
    {
        _b = b;
        _fill = fill;
        _label = label;
        Tint = tint;
        UiKit.Frame((RectTransform)transform, tint, 3f);

        // Edges are looked up by child name after UiKit.Frame has run. Children that are missing
        // are dropped, so their colouring is simply skipped.
        _edges = new[] { "EdgeT", "EdgeB", "EdgeL", "EdgeR" }
            .Select(n => transform.Find(n)?.GetComponent<Image>())
            .Where(i => i != null).ToArray();
        Apply();
    }

    public void OnPointerEnter(PointerEventData e)
    {
        _hover = true;
        if (_b != null && _b.interactable) SoundFx.Hover();
    }
    public void OnPointerExit(PointerEventData e) => _hover = false;
    /// <summary>
    /// Clearing hover on disable stops a button that was hidden under the pointer from coming back
    /// highlighted.
    /// </summary>
    private void OnDisable() => _hover = false;

    private void LateUpdate() => Apply();

    private void Apply()
    {
        if (_b == null) return;
        var live = _b.interactable;
        // Red is decided by exact colour equality with UiKit.Bad.
        var red = Tint == UiKit.Bad;
        var hot = _hover && live;

        Color fill, label, edge;
        // Selection is checked before interactability, so a selected button keeps its highlight
        // even when disabled. Hover only shows on a live, unselected button.
        if (red && Selected) { fill = UiKit.Hex("#2a0000"); label = UiKit.Bad; edge = UiKit.Bad; }
        else if (Selected) { fill = UiKit.ItemHover; label = UiKit.Orange; edge = UiKit.Orange; }
        else if (!live) { fill = UiKit.ItemDim; label = UiKit.Hex("#a23c05"); edge = Color.clear; }
        else
        {
            fill = hot ? UiKit.ItemHover : UiKit.Item;
            label = red ? UiKit.Bad : hot ? UiKit.Orange : Tint;
            edge = hot ? UiKit.Orange : Color.clear;
        }

        _fill.color = fill;
        _label.color = label;
        foreach (var e in _edges)
            e.color = edge;
    }
}
