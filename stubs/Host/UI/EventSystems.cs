// Stand-in for UnityEngine.EventSystems: plain state for the plug-in's code; not the real Unity event system.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public abstract class BaseInputModule : UIBehaviour { }
    public abstract class BaseRaycaster : UIBehaviour { }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }

    public abstract class AbstractEventData { }

    public class BaseEventData : AbstractEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        /// <summary>Overlay canvases only here, so there is no camera.</summary>
        public Camera pressEventCamera => null;
    }

    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> Systems = new List<EventSystem>();
        private GameObject _selected;
        private bool _selecting;

        /// <summary>The first enabled event system.</summary>
        public static EventSystem current => Systems.Count > 0 ? Systems[0] : null;

        public GameObject currentSelectedGameObject => _selected;

        private void OnEnable() { if (!Systems.Contains(this)) Systems.Add(this); }

        private void OnDisable() { Systems.Remove(this); }

        /// <summary>Moves the selection: the old object's deselect handlers run, then the new one's select handlers.</summary>
        public void SetSelectedGameObject(GameObject selected)
        {
            // A call made from inside a select or deselect handler returns here without a word,
            // where Unity's EventSystem logs an error before dropping it.
            if (_selecting || ReferenceEquals(selected, _selected)) return;
            _selecting = true;
            try
            {
                var old = _selected;
                _selected = selected;
                var data = new BaseEventData(this);
                if (old != null)
                    foreach (var b in old.GetComponents<MonoBehaviour>())
                        if (b is IDeselectHandler h && b.isActiveAndEnabled) h.OnDeselect(data);
                if (selected != null)
                    foreach (var b in selected.GetComponents<MonoBehaviour>())
                        if (b is ISelectHandler h && b.isActiveAndEnabled) h.OnSelect(data);
            }
            finally { _selecting = false; }
        }
    }
}

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : UnityEngine.EventSystems.BaseInputModule { }
}
