/*
 * Displays one labelled choice from a list of key/label pairs and lets the user change it, either
 * through the Dropdown list opened by clicking the value box or through stepper buttons. Refresh
 * picks the mode from Dropdown.Suits and shows either the chevron or the steppers. User changes
 * raise Changed, but SetValues replaces the list and selection without raising it, so owners sync
 * dependent rows themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LCF.UI
{
    /// <summary>Settings row: a value shown as a dropdown box (lists suited to a click+scroll); a single-step box keeps the &lt; &gt; steppers.</summary>
    public class Selector
    {
        public readonly RectTransform Root;
        public event Action Changed;
        private readonly TextMeshProUGUI _value;
        /// <summary>
        /// Never null; an empty list makes Key null and shows a dash.
        /// </summary>
        private List<(string key, string label)> _values = new();
        /// <summary>
        /// Kept in range by SetValues, Step and the dropdown callback whenever the list is
        /// non-empty.
        /// </summary>
        private int _index;
        private readonly RectTransform _box;
        private readonly TextMeshProUGUI _chevron;
        private readonly GameObject _prev, _next;

        public Selector(Transform parent, string label)
        {
            Root = UiKit.Box(parent, UiKit.Item, "Selector").rectTransform;
            UiKit.Pref(Root, 56f);
            UiKit.At(UiKit.Label(Root, label, 26f, UiKit.Text, TextAlignmentOptions.Left).rectTransform, 0f, 0.5f, 24f, 0f, 420f, 50f);
            var boxImg = UiKit.Box(Root, UiKit.Panel2, "ValueBox", true);
            _box = UiKit.At(boxImg.rectTransform, 1f, 0.5f, -90f, 0f, 440f, 42f);
            _value = UiKit.Label(_box, "", 24f, UiKit.Text);
            UiKit.Fill(_value.rectTransform, 8f, 0f, 8f, 0f);
            _chevron = UiKit.Label(_box, "v", 22f, UiKit.Orange);
            UiKit.At(_chevron.rectTransform, 1f, 0.5f, -4f, 0f, 36f, 42f);
            _prev = UiKit.Btn(Root, "<", () => Step(-1), UiKit.Accent, 26f).gameObject;
            UiKit.At(_prev.GetComponent<RectTransform>(), 1f, 0.5f, -540f, 0f, 52f, 42f);
            _next = UiKit.Btn(Root, ">", () => Step(1), UiKit.Accent, 26f).gameObject;
            UiKit.At(_next.GetComponent<RectTransform>(), 1f, 0.5f, -20f, 0f, 52f, 42f);
            // Clicking the value box opens the list dropdown when it suits the choices.
            var btn = boxImg.gameObject.AddComponent<Button>();
            btn.transition = Selectable.Transition.None;
            btn.onClick.AddListener(() =>
            {
                // Lists the Dropdown does not suit use the steppers, so clicking the box does
                // nothing for them.
                if (!Dropdown.Suits(_values)) return;
                Dropdown.Open(_box, _values, Key, (key) =>
                {
                    // A key missing from the list gives -1, which is clamped to the first entry.
                    _index = Mathf.Max(0, _values.FindIndex(v => v.key == key));
                    Refresh();
                    Changed?.Invoke();
                });
            });
        }

        public void SetValues(IEnumerable<(string key, string label)> values, string selectKey = null)
        {
            _values = values.ToList();
            // A null or unknown selectKey selects index 0; ToList copies the values, so the source
            // is enumerated only once.
            var idx = selectKey == null ? -1 : _values.FindIndex(v => v.key == selectKey);
            _index = idx >= 0 ? idx : 0;
            Refresh();
        }

        public string Key => _values.Count == 0 ? null : _values[_index].key;

        private void Step(int d)
        {
            if (_values.Count == 0) return;
            // Wraps in both directions: with 3 values at index 0, a step of -1 gives (0 - 1 + 3) %
            // 3 = 2.
            _index = (_index + d + _values.Count) % _values.Count;
            SoundFx.Tick(1.1f);
            Refresh();
            Changed?.Invoke();
        }

        private void Refresh()
        {
            _value.text = _values.Count == 0 ? "-" : _values[_index].label;
            // Dropdown mode shows the chevron and hides both steppers; the other mode does the
            // opposite.
            var multi = Dropdown.Suits(_values);
            _chevron.gameObject.SetActive(multi);
            _prev.SetActive(!multi);
            _next.SetActive(!multi);
            // Numeric choices step with -/+; everything else keeps the arrows.
            var numeric = Dropdown.Numeric(_values);
            UiKit.SetLabel(_prev.GetComponent<Button>(), numeric ? "-" : "<");
            UiKit.SetLabel(_next.GetComponent<Button>(), numeric ? "+" : ">");
        }

        /// <summary>
        /// Write-only; hides or shows the whole row, label included.
        /// </summary>
        public bool Visible { set => Root.gameObject.SetActive(value); }
    }
}
