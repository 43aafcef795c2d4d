/*
 * Gives a UI row a hover effect. Init stores an image, its normal and hover colors and optional
 * callbacks; pointer enter and exit swap the color and run the matching callback, and disabling
 * restores the normal color.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LCF.UI
{
    /// <summary>Hover handler that swaps an Image's color on enter/exit.</summary>
    public class RowHint : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        private Image _img;
        private Color _base;
        private Color _hover;
        private Action _enter;
        private Action _exit;
        public void Init(Image img, Color normal, Color hover, Action enter = null, Action exit = null)
        {
            _img = img; _base = normal; _hover = hover; _enter = enter; _exit = exit;
        }

        public void OnPointerEnter(PointerEventData e)
        {
            // Before Init the image is null, so only the callback, if any, runs.
            if (_img != null) _img.color = _hover;
            _enter?.Invoke();
        }

        public void OnPointerExit(PointerEventData e)
        {
            if (_img != null) _img.color = _base;
            _exit?.Invoke();
        }

        private void OnDisable()
        {
            // Resets the color so a row disabled while hovered shows its normal color when enabled
            // again; the exit callback is not run here.
            if (_img != null) _img.color = _base;
        }
    }
}
