// Stand-in for TextMeshPro's input field: plain state for the plug-in's code; not the real TextMeshPro package.
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Keeps the text, selection and focus. Focus follows the engine's order: ActivateInputField
    /// (or selecting the field) asks for it, and it is taken in the field's next LateUpdate.
    /// </summary>
    public class TMP_InputField : Selectable
    {
        public enum ContentType { Standard, IntegerNumber, DecimalNumber }
        public enum InputType { Standard, AutoCorrect, Password }
        public enum CharacterValidation { None, Integer, Decimal, Alphanumeric }

        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }

        protected bool m_ShouldActivateNextUpdate;
        private string _text = "";
        private bool _focused;
        private int _anchor, _focus, _limit;
        private ContentType _contentType;
        private InputType _inputType;

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();

        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public RectTransform textViewport { get; set; }
        public bool readOnly { get; set; }
        public bool onFocusSelectAll { get; set; } = true;
        public char asteriskChar { get; set; } = '*';
        public CharacterValidation characterValidation { get; set; }
        public bool isFocused => _focused;

        /// <summary>0 = no limit; a longer text is cut.</summary>
        public int characterLimit
        {
            get => _limit;
            set { _limit = Mathf.Max(0, value); SetText(_text, true); }
        }

        public ContentType contentType
        {
            get => _contentType;
            set
            {
                _contentType = value;
                characterValidation = value == ContentType.IntegerNumber ? CharacterValidation.Integer
                    : value == ContentType.DecimalNumber ? CharacterValidation.Decimal
                    : CharacterValidation.None;
            }
        }

        public InputType inputType { get => _inputType; set => _inputType = value; }

        public string text { get => _text; set => SetText(value, true); }

        public void SetTextWithoutNotify(string input) { SetText(input, false); }

        public int selectionStringAnchorPosition { get => _anchor; set => _anchor = Mathf.Clamp(value, 0, _text.Length); }
        public int selectionStringFocusPosition { get => _focus; set => _focus = Mathf.Clamp(value, 0, _text.Length); }
        public int stringPosition
        {
            get => _focus;
            set { selectionStringAnchorPosition = value; selectionStringFocusPosition = value; }
        }

        public void ActivateInputField()
        {
            // Only the enabled state is checked here; TextMeshPro also refuses to activate a field
            // that is not interactable or has no text component or font.
            if (!isActiveAndEnabled) return;
            m_ShouldActivateNextUpdate = true;
        }

        public void DeactivateInputField()
        {
            if (!_focused) return;
            _focused = false;
            m_ShouldActivateNextUpdate = false;
            onEndEdit.Invoke(_text);
        }

        /// <summary>Shows the text again in the label (masked for passwords).</summary>
        public void ForceLabelUpdate()
        {
            if (textComponent != null)
                textComponent.text = _inputType == InputType.Password ? new string(asteriskChar, _text.Length) : _text;
            if (placeholder != null) placeholder.enabled = _text.Length == 0;
        }

        public override void OnSelect(BaseEventData eventData) { ActivateInputField(); }
        public override void OnDeselect(BaseEventData eventData) { DeactivateInputField(); }

        /// <summary>
        /// Stand-in: types characters at the caret as a keyboard would, whether or not the field has
        /// focus: the selection is replaced, characters that the validation refuses or that pass the
        /// limit are dropped, '\b' erases, and '\n' submits (onSubmit, then the field ends editing).
        /// </summary>
        public void TypeText(string chars)
        {
            if (readOnly || !IsInteractable() || chars == null) return;
            foreach (var c in chars)
            {
                if (c == '\n' || c == '\r')
                {
                    onSubmit.Invoke(_text);
                    DeactivateInputField();
                    return;
                }
                int from = Mathf.Min(_anchor, _focus), to = Mathf.Max(_anchor, _focus);
                if (c == '\b')
                {
                    if (from == to && from > 0) from--;
                    if (from < to) { SetText(_text.Remove(from, to - from), true); stringPosition = from; }
                    continue;
                }
                var next = _text.Remove(from, to - from);
                if ((_limit > 0 && next.Length >= _limit) || !Accepts(next, from, c)) continue;
                SetText(next.Insert(from, c.ToString()), true);
                stringPosition = from + 1;
            }
        }

        private void LateUpdate()
        {
            if (!m_ShouldActivateNextUpdate) return;
            m_ShouldActivateNextUpdate = false;
            if (_focused) return;
            _focused = true;
            if (onFocusSelectAll) { _anchor = 0; _focus = _text.Length; }
            else stringPosition = _text.Length;
            var es = EventSystem.current;
            if (es != null && es.currentSelectedGameObject != gameObject) es.SetSelectedGameObject(gameObject);
        }

        private void OnDisable() { DeactivateInputField(); }

        private void SetText(string value, bool notify)
        {
            value = value ?? "";
            if (characterValidation != CharacterValidation.None)
            {
                var kept = new StringBuilder();
                foreach (var c in value) if (Accepts(kept.ToString(), kept.Length, c)) kept.Append(c);
                value = kept.ToString();
            }
            if (_limit > 0 && value.Length > _limit) value = value.Substring(0, _limit);
            if (value == _text) return;
            _text = value;
            _anchor = Mathf.Min(_anchor, _text.Length);
            _focus = Mathf.Min(_focus, _text.Length);
            ForceLabelUpdate();
            if (notify) onValueChanged.Invoke(_text);
        }

        private bool Accepts(string text, int at, char c)
        {
            switch (characterValidation)
            {
                case CharacterValidation.Integer:
                    return char.IsDigit(c) || (c == '-' && at == 0 && text.IndexOf('-') < 0);
                case CharacterValidation.Decimal:
                    return char.IsDigit(c) || (c == '-' && at == 0 && text.IndexOf('-') < 0) ||
                        ((c == '.' || c == ',') && text.IndexOf('.') < 0 && text.IndexOf(',') < 0);
                case CharacterValidation.Alphanumeric:
                    return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9');
                default:
                    return true;
            }
        }
    }
}
