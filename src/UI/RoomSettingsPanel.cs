/*
 * Collects room options for a public, private or solo room through seven Selector rows and passes
 * them to the create callback as a RoomOptions object. The constructor builds the rows and fills
 * the fixed lists. Open runs before each showing: it rebuilds the moon list from the network's
 * moon catalog, refreshes the dimming of hidden events and resets the event detail. Changing the
 * moon or the event toggles the rerolls and detail rows, and Submit turns the selected keys into
 * options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LCF.Net;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LCF.UI
{
    /// <summary>Room settings modal: before a Public/Private/Solo room becomes visible, the host picks the
    /// options, which ride along in the listing. Create sends the room then.</summary>
    public class RoomSettingsPanel
    {
        public readonly RectTransform Root;
        private readonly TextMeshProUGUI _title;
        private readonly Selector _moon, _rerolls, _bans, _secretVote, _event, _detail, _lock;
        /// <summary>
        /// Receives the room kind and the options built by Submit.
        /// </summary>
        private readonly Action<string, object> _create;
        /// <summary>
        /// Overwritten by every Open call and passed unchanged to the create callback.
        /// </summary>
        private string _kind = "public";

        public RoomSettingsPanel(Transform parent, Action<string, object> create, Action back)
        {
            _create = create;
            Root = UiKit.At(UiKit.Box(parent, UiKit.Panel2, "RoomSettings").rectTransform, 0.5f, 1f, 0f, -170f, 1180f, 540f);
            _title = UiKit.Label(Root, "", 30f, UiKit.Orange, TextAlignmentOptions.Left);
            UiKit.At(_title.rectTransform, 0f, 1f, 24f, -10f, 1100f, 48f);

            var fields = UiKit.At(UiKit.Rect("Fields", Root), 0.5f, 1f, 0f, -62f, 1140f, 372f);
            UiKit.VList(fields, 6f, TextAnchor.UpperLeft);
            _moon = new Selector(fields, "Moon");
            _rerolls = new Selector(fields, "Moon rerolls");
            _bans = new Selector(fields, "Tool ban");
            _secretVote = new Selector(fields, "Secret Vote");
            _event = new Selector(fields, "Event");
            _detail = new Selector(fields, "Event detail");
            _lock = new Selector(fields, "Ranked mod lock");

            _rerolls.SetValues(new[] { ("2", "2"), ("1", "1"), ("0", "0") });
            _bans.SetValues(new[] { ("on", "On"), ("off", "Off") });
            _secretVote.SetValues(new[] { ("on", "On"), ("off", "Off") });
            _lock.SetValues(new[] { ("off", "Off (any mods)"), ("on", "On (ranked-approved mods only)") });
            _event.SetValues(EventChoices(Events));
            // SetValues does not raise Changed, so these handlers fire only on user input; Open
            // calls UpdateDetail itself to bring the dependent rows in line.
            _moon.Changed += UpdateVisibility;
            _event.Changed += UpdateDetail;

            UiKit.At(UiKit.Btn(Root, "[Create room]", Submit, UiKit.Accent, 28f).GetComponent<RectTransform>(), 1f, 0f, -24f, 20f, 300f, 60f);
            UiKit.At(UiKit.Btn(Root, "[Back]", back, UiKit.Panel2, 24f).GetComponent<RectTransform>(), 0f, 0f, 24f, 20f, 200f, 60f);
        }

        public void Open(string kind)
        {
            _kind = kind;
            _title.text = kind == "solo" ? "SOLO TEST SETTINGS  (vs Dev Bot)"
                : kind == "private" ? "PRIVATE ROOM SETTINGS" : "PUBLIC ROOM SETTINGS";
            // Roll and vote always come first, so index 0, the fallback when the previous moon is
            // gone from the catalog, is Roll.
            var moonChoices = new List<(string key, string label)> { ("roll", "Roll (random)") };
            moonChoices.Add(("vote", "Moon Vote"));
            // A null catalog leaves only the two fixed choices; each moon name serves as both key
            // and label.
            moonChoices.AddRange((Core.I.Net.Moons ?? new List<string>()).Select(m => (m, m)));
            // Passing the current key keeps the host's earlier moon across openings if it is still
            // listed.
            _moon.SetValues(moonChoices, _moon.Key);
            // Rebuilt on every opening so the dimmed labels match the current hidden-event list,
            // while the chosen event is kept.
            _event.SetValues(EventChoices(Events), _event.Key);
            UpdateDetail();
            Root.gameObject.SetActive(true);
        }

        /// <summary>
        /// Before the first Open the moon list is empty, so Key is null and the rerolls row stays
        /// hidden.
        /// </summary>
        private void UpdateVisibility() { _rerolls.Visible = _moon.Key == "roll"; }

        private void UpdateDetail()
        {
            var key = _event.Key;
            // SetValues without a key resets the detail to index 0, Random, so switching events
            // never carries over a detail from another list.
            if (key == "weather") _detail.SetValues(Weathers);
            else if (key == "infestation") _detail.SetValues(Infestations);
            else if (key == "gold_rush") _detail.SetValues(GoldRush);
            // For any other event the detail row keeps its old list but is hidden, and Submit
            // ignores its value.
            _detail.Visible = key is "weather" or "infestation" or "gold_rush";
            // Called here because Open relies on UpdateDetail to also settle the rerolls row.
            UpdateVisibility();
        }

        private void Submit()
        {
            // Fallbacks matter only for an empty selector: moon and event default to roll and
            // rerolls to 2. Bans count as on for any key but off, while secret vote and mod lock
            // need an explicit on. EventDetail is set only for the three detailed events when not
            // Random: weather with stormy gives stormy, weather with random gives null.
            var opts = new RoomOptions
            {
                Moon = _moon.Key ?? "roll",
                Rerolls = int.TryParse(_rerolls.Key, out var r) ? r : 2,
                Bans = _bans.Key != "off",
                SecretVote = _secretVote.Key == "on",
                Event = _event.Key ?? "roll",
                EventDetail = _event.Key is "weather" or "infestation" or "gold_rush" && _detail.Key != "random" ? _detail.Key : null,
                ModLock = _lock.Key == "on",
            };
            _create(_kind, opts);
        }

        /// <summary>Catalog order preserved; events the host hid from the roll are dimmed as "(not in random)".</summary>
        public static IEnumerable<(string key, string label)> EventChoices(IEnumerable<(string key, string label)> events)
        {
            // The null-conditional chain lets this run with no core or network, and then nothing
            // is dimmed. The iterator is lazy, so the hidden list is read when the caller
            // enumerates, which SetValues does at once.
            var hidden = Core.I?.Net?.HiddenEvents ?? new List<string>();
            // Keys stay unchanged, so selection lookups and Submit work the same for dimmed
            // entries.
            foreach (var (key, label) in events)
                yield return hidden.Contains(key)
                    ? (key, $"<color=#9a7a9e>{label}</color> <size=70%><color=#9a7a9e>(not in random)</color></size>")
                    : (key, label);
        }

        /// <summary>
        /// Array order is the display order; roll sits first, so it is the default event.
        /// </summary>
        public static readonly (string key, string label)[] Events =
        {
            ("roll", "Roll (random)"), ("none", "None"), ("weather", "Weather"), ("indoor_fog", "Indoor fog"),
            ("infestation", "Infestation"), ("hardcore", "Hardcore (20 HP)"), ("allow_twohanded", "Allow two-handed"),
            ("no_weight", "No weight"), ("sid", "Single item day"), ("meteor_shower", "Meteor shower"),
            ("booombers", "Booombers"), ("outside_meta", "Outside is meta"),
            ("no_fire_exit", "You can't go fire"), ("darkness", "Darkness"), ("gold_rush", "Gold rush"),
        };
        /// <summary>
        /// Each detail list starts with random, which Submit turns into a null EventDetail.
        /// </summary>
        private static readonly (string, string)[] Weathers =
            { ("random", "Random"), ("rainy", "Rainy"), ("stormy", "Stormy"), ("flooded", "Flooded"), ("eclipsed", "Eclipsed") };
        private static readonly (string, string)[] GoldRush =
            { ("random", "Random"), ("gold_bar", "Gold bar"), ("cash_register", "Cash register") };
        private static readonly (string, string)[] Infestations =
            { ("random", "Random"), ("hoarding_bug", "Hoarding bug"), ("nutcracker", "Nutcracker") };
    }
}
