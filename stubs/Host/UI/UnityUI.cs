// Stand-in for UnityEngine.UI (uGUI components): plain state for the plug-in's code; not the real Unity UI package.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        private Color _color = Color.white;
        private bool _raycastTarget = true;

        /// <summary>
        /// The vertices are dirtied on every set, even to the same colour, which Unity skips; on
        /// TMP text this drops the built textInfo and any vertex colours edited in it.
        /// </summary>
        public virtual Color color { get => _color; set { _color = value; SetVerticesDirty(); } }
        public virtual bool raycastTarget { get => _raycastTarget; set => _raycastTarget = value; }

        public RectTransform rectTransform => transform as RectTransform ?? GetComponent<RectTransform>();

        /// <summary>
        /// The rect comes back as it is, without the rounding to whole pixels that Unity applies on
        /// a pixel-perfect canvas.
        /// </summary>
        public Rect GetPixelAdjustedRect() => rectTransform != null ? rectTransform.rect : default(Rect);

        // Nothing renders here, so no mesh is rebuilt.
        public virtual void SetVerticesDirty() { }

        /// <summary>
        /// Only clears the helper, so no vertices come out; Unity's Graphic adds a quad in its
        /// colour covering the pixel-adjusted rect.
        /// </summary>
        protected virtual void OnPopulateMesh(VertexHelper vh) { vh.Clear(); }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    /// <summary>Collects the vertices and triangles a graphic's OnPopulateMesh produces.</summary>
    public class VertexHelper
    {
        private readonly List<Vector3> _positions = new List<Vector3>();
        private readonly List<Color32> _colors = new List<Color32>();
        private readonly List<Vector2> _uv0 = new List<Vector2>();
        private readonly List<int> _indices = new List<int>();

        public int currentVertCount => _positions.Count;

        public void Clear()
        {
            _positions.Clear(); _colors.Clear(); _uv0.Clear(); _indices.Clear();
        }

        public void AddVert(Vector3 position, Color32 color, Vector2 uv0)
        {
            _positions.Add(position); _colors.Add(color); _uv0.Add(uv0);
        }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            _indices.Add(idx0); _indices.Add(idx1); _indices.Add(idx2);
        }
    }

    public struct Navigation
    {
        [System.Flags]
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }

        public Mode mode { get; set; }
    }

    public class Selectable : UIBehaviour, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }

        private bool _interactable = true;

        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
        public Transition transition { get; set; } = Transition.ColorTint;
        public Graphic targetGraphic { get; set; }

        public bool interactable
        {
            get => _interactable;
            set
            {
                if (_interactable == value) return;
                _interactable = value;
                // A control that turns non-interactable loses the selection.
                var es = EventSystem.current;
                if (!value && es != null && es.currentSelectedGameObject == gameObject) es.SetSelectedGameObject(null);
            }
        }

        /// <summary>Interactable itself and not blocked by an enabled, non-interactable CanvasGroup above it.</summary>
        public bool IsInteractable()
        {
            if (!_interactable) return false;
            // Every ancestor's CanvasGroup is checked up to the root, whereas Unity stops climbing
            // at a group whose ignoreParentGroups is set.
            for (var t = transform; t != null; t = t.parent)
            {
                var group = t.GetComponent<CanvasGroup>();
                if (group != null && group.enabled && !group.interactable) return false;
            }
            return true;
        }

        public virtual void Select()
        {
            var es = EventSystem.current;
            if (es == null || !IsActive()) return;
            es.SetSelectedGameObject(gameObject);
        }

        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    /// <summary>The old text field: only looked up, never driven.</summary>
    public class InputField : Selectable { }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }

        private float _value;

        public Direction direction { get; set; }
        public RectTransform handleRect { get; set; }
        public float value { get => _value; set => _value = Mathf.Clamp01(value); }
    }

    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }

        private float _h, _v = 1f;

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar horizontalScrollbar { get; set; }
        public Scrollbar verticalScrollbar { get; set; }

        /// <summary>
        /// Both positions are only stored, clamped to 0..1, with the scrollbar kept in step; in
        /// Unity the getter is worked out from the content and viewport bounds and setting it moves
        /// the content.
        /// </summary>
        public float horizontalNormalizedPosition
        {
            get => _h;
            set { _h = Mathf.Clamp01(value); if (horizontalScrollbar != null) horizontalScrollbar.value = _h; }
        }

        public float verticalNormalizedPosition
        {
            get => _v;
            set { _v = Mathf.Clamp01(value); if (verticalScrollbar != null) verticalScrollbar.value = _v; }
        }

        // Nothing scrolls by itself here, so there is no motion to stop.
        public void StopMovement() { }
    }

    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour { }

    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour
    {
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; } = TextAnchor.UpperLeft;
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }

        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;
    }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }

        public FitMode verticalFit { get; set; }
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
    }

    public class GraphicRaycaster : BaseRaycaster { }
}
