/*
 * Runs the end-of-party results screen. Play resets the shared state (team palette, win condition,
 * pending data), stops any earlier ceremony and looping animations, clears Root and starts the Run
 * coroutine on the Ui host. ResultRow builds one row per standing, with place, name, stats, score
 * and a hidden PERFECT stamp, and formats scores through the static win condition that Play sets
 * first. Tick, SyncRoomChat and AddChat reach the chat panel only while Root is active, and Close
 * stops every coroutine before asking Ui to close the screen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LCF.Net;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LCF.UI
{
    public partial class PartyResultScreen
    {
        public readonly RectTransform Root;
        private readonly Ui _ui;
        /// <summary>
        /// Handle of the running ceremony coroutine. It is stopped before a restart in Play and in
        /// Close, so two ceremonies never run on the same Root.
        /// </summary>
        private Coroutine _routine;
        private bool _skip;
        /// <summary>
        /// Play sets this back to null, so data parked here before a Play call is dropped once the
        /// ceremony starts.
        /// </summary>
        public List<Standing> Pending;
        /// <summary>
        /// Play uses this palette ahead of the match and room palettes, then clears it so it
        /// applies to one ceremony only.
        /// </summary>
        public List<TeamDefinition> PendingTeamPalette;
        private ChatPanel _chat;
        /// <summary>
        /// Background animation coroutines for this screen; StopLoops stops and empties the list.
        /// </summary>
        private readonly List<Coroutine> _loops = new();

        private static readonly Color Glow = UiKit.Hex("#ffd34d");
        /// <summary>
        /// Static, so every instance and every Row shares it. Play overwrites it each time, falling
        /// back to "value", and it decides both the score format and the "speedrun" stats wording.
        /// </summary>
        private static string _winCondition = "value";

        /// <summary>
        /// Keeps references to a built row's labels, so scores, places and the PERFECT stamp can be
        /// changed after the row exists.
        /// </summary>
        private sealed class Row
        {
            public Standing S;
            public RectTransform Rt, Inner;
            public TextMeshProUGUI Place, Score, Perfect;
            public bool First;

            public void SetScore(long v) => Score.text = UiKit.Score(v, _winCondition);
            /// <summary>
            /// Shows the score followed by the bonus in smaller gold text, both formatted for the
            /// current win condition.
            /// </summary>
            public void SetBonus(long v, long bonus) => Score.text =
                UiKit.Score(v, _winCondition) + "<size=55%><color=#ffd34d>  (" + UiKit.Plus(bonus, _winCondition) + ")</color></size>";
            public void SetPlace(int p) => Place.text = $"<size=40%>№</size>{p}";
        }

        public PartyResultScreen(RectTransform root, Ui ui) { Root = root; _ui = ui; }

        public void Play(List<Standing> standings)
        {
            // Takes the first palette that is not null: pending, then the match's, then the room
            // state's.
            Proto.SetTeamPalette(PendingTeamPalette ?? Core.I.Match?.TeamPalette ?? Core.I.Ui.Room?.State?.TeamPalette);
            PendingTeamPalette = null;
            Pending = null;
            _ui.ClearAlerts();
            // Match settings come first, then room options, then "value".
            _winCondition = Core.I.Match?.Settings?.WinCondition ?? Core.I.Ui.Room?.State?.Options?.WinCondition ?? "value";
            StopLoops();
            // The old coroutine is stopped before Root is cleared, so it cannot keep working on
            // objects that Clear removes.
            if (_routine != null) _ui.StopCoroutine(_routine);
            UiKit.Clear(Root);
            // A null list becomes an empty one, so Run always gets a list.
            _routine = _ui.StartCoroutine(Run(standings ?? new List<Standing>()));
        }

        // Stop the looping background animations so they do not burn CPU after this
        // screen closes (they are only meant to play while it is on top).
        private void StopLoops()
        {
            // Null handles are skipped; the list is cleared afterwards so handles are not stopped
            // twice.
            foreach (var c in _loops) if (c != null) _ui.StopCoroutine(c);
            _loops.Clear();
        }

        private static string StandingName(Standing standing)
        {
            // A standing without a team shows the player's name in upper case, or "?" when the
            // name is null; a team standing shows the localized team name followed by the
            // localized word TEAM.
            if (!standing.Team.HasValue)
                return (standing.Name ?? "?").ToUpperInvariant();
            return Localization.Text(Proto.TeamName(standing.Team).ToUpperInvariant()) + " " + Localization.Text("TEAM");
        }

        private static TextMeshProUGUI BigName(RectTransform parent, string text, Color c)
        {
            var t = UiKit.RawLabel(parent, text, 190, c, TextAlignmentOptions.Center, "Label");
            UiKit.Fill(t.rectTransform, 0, 0, 0, 0);
            t.fontStyle = FontStyles.Bold;
            t.enableWordWrapping = false;
            // Auto-sizing lets long names shrink from 190 down to 60 instead of wrapping.
            t.enableAutoSizing = true;
            t.fontSizeMin = 60;
            t.fontSizeMax = 190;
            t.overflowMode = TextOverflowModes.Overflow;
            return t;
        }

        // Fast flicker with the odd dropout, alpha multiplying over each layer's own
        // base. Stops when the first layer is destroyed.
        private static IEnumerator GlowFlicker(List<TextMeshProUGUI> layers)
        {
            // Base alphas are read once here, so any later alpha change made elsewhere on a layer
            // is overwritten each frame.
            var bases = layers.ConvertAll(l => l.color.a);
            float time = 0;
            while (layers.Count > 0 && layers[0] != null)
            {
                time += Time.unscaledDeltaTime;
                // The sine keeps k between 0.5 and 1.0. On about 3% of frames 0.3 is taken off,
                // giving 0.2 to 0.7, which is the dropout.
                float k = 0.75f + 0.25f * Mathf.Sin(time * 6f)
                          + (UnityEngine.Random.value < 0.03f ? -0.3f : 0);
                for (int i = 0; i < layers.Count; i++)
                {
                    var c = layers[i].color;
                    c.a = bases[i] * k;
                    layers[i].color = c;
                }
                yield return null;
            }
        }

        /// <summary>
        /// Every size in the row is scaled from h; mine picks the highlighted box and the YOU tag,
        /// and all is used to find ties.
        /// </summary>
        private static Row ResultRow(RectTransform list, Standing s, bool mine, float h,
            List<Standing> all)
        {
            bool first = s.Place == 1;
            var box = UiKit.Box(list, mine ? UiKit.ItemHover : UiKit.Item, "Row", false).rectTransform;
            box.anchorMin = new Vector2(0, 1);
            box.anchorMax = new Vector2(1, 1);
            box.pivot = new Vector2(0.5f, 1);
            box.sizeDelta = new Vector2(0, h);
            // The winner's row gets a thicker orange frame, the local player's a muted one, and
            // other rows the terminal line colour.
            UiKit.Frame(box, first ? UiKit.Orange : mine ? UiKit.Muted : UiKit.TermLine, first ? 3 : 2);
            var inner = UiKit.Fill(UiKit.Rect("C", box), 0, 0, 0, 0);

            // fits the row height
            float nameSize = h * 0.62f;
            var place = UiKit.Label(inner, $"<size=40%>№</size>{s.Place}",
                nameSize, first ? Glow : UiKit.Orange, TextAlignmentOptions.MidlineRight, "Label");
            UiKit.At(place.rectTransform, 0, 0.5f, 0, 0, 170, h);
            place.fontStyle = FontStyles.Bold;

            var nm = StandingName(s);
            if (s.Team.HasValue)
                nm = "<color=" + Proto.TeamColorHex(s.Team) + ">" + nm + "</color>";
            var name = UiKit.RawLabel(inner, nm + (mine
                ? "  <size=45%><color=#ffd34d>[ " + Localization.Text("YOU") + " ]</color></size>" : ""),
                h * 0.38f, first ? Glow : UiKit.Orange, TextAlignmentOptions.BottomLeft, "Label");
            UiKit.At(name.rectTransform, 0, 0.5f, 200, h * 0.15f, 1000f, h * 0.48f);
            name.enableWordWrapping = false;
            name.overflowMode = TextOverflowModes.Ellipsis;

            string stats = Localization.Text(StatusText(s.Status)) + "  -  "
                           + Localization.Text($"{s.Deaths} {(s.Deaths == 1 ? "DEATH" : "DEATHS")}");
            if (s.Completed && s.FinishMs.HasValue)
                stats = Localization.Text($"<color=#ffd34d>COMPLETED IN {s.FinishMs.Value / 60000}:{s.FinishMs.Value / 1000 % 60:00}.{s.FinishMs.Value / 100 % 10}</color>") + "  -  " + stats;
            else if (_winCondition == "speedrun")
                stats = Localization.Text("TARGET NOT REACHED") + "  -  " + stats;
            if (s.Members != null && s.Members.Count > 0)
                stats = string.Join(", ", s.Members).ToUpperInvariant() + "  -  " + stats;
            // The tiebreak value is shown only when another standing has the same score. If the
            // tiebreak also matches, the leave time (minutes:seconds) or DID NOT LEAVE is added as
            // well.
            if (all.Count(o => o.Score == s.Score) > 1)
            {
                stats += "  -  " + Localization.Text($"TIEBREAK {s.Tiebreak}");
                if (all.Count(o => o.Score == s.Score && o.Tiebreak == s.Tiebreak) > 1)
                    stats += "  -  " + Localization.Text(s.FinishMs.HasValue
                        ? $"LEFT AT {s.FinishMs.Value / 60000}:{s.FinishMs.Value / 1000 % 60:00}" : "DID NOT LEAVE");
            }
            var deaths = UiKit.RawLabel(inner, stats, h * 0.16f, UiKit.Muted, TextAlignmentOptions.TopLeft, "Label");
            UiKit.At(deaths.rectTransform, 0, 0.5f, 202, -h * 0.26f, 1100f, h * 0.26f);
            deaths.characterSpacing = 4;
            deaths.enableWordWrapping = false;
            deaths.overflowMode = TextOverflowModes.Ellipsis;

            var score = UiKit.Label(inner, UiKit.Score(s.Score, _winCondition), h * 0.46f, first ? Glow : UiKit.Gold,
                TextAlignmentOptions.MidlineRight, "Label");
            UiKit.At(score.rectTransform, 1, 0.5f, -32, -h * 0.06f, 520, h * 0.7f);
            score.fontStyle = FontStyles.Bold;
            score.enableWordWrapping = false;

            // PERFECT stamp, hidden at first.
            var stamp = UiKit.Label(inner, "PERFECT!", h * 0.2f, Glow,
                TextAlignmentOptions.MidlineRight, "Label");
            UiKit.At(stamp.rectTransform, 1, 0.5f, -32, h * 0.33f, 300, h * 0.26f); // right edge with the score, above it
            stamp.fontStyle = FontStyles.Bold;
            stamp.enableWordWrapping = false;
            stamp.overflowMode = TextOverflowModes.Overflow;
            stamp.transform.localRotation = Quaternion.Euler(0, 0, 4);
            // The stamp stays inactive until code that holds the Row turns Perfect on.
            stamp.gameObject.SetActive(false);

            return new Row { S = s, Rt = box, Inner = inner, Place = place,
                             Score = score, Perfect = stamp, First = first };
        }

        /// <summary>
        /// Turns known status codes into display phrases. Any other code is shown in upper case,
        /// and null becomes an empty string.
        /// </summary>
        internal static string StatusText(string status)
        {
            switch (status)
            {
                case "finished": return "LEFT THE MOON";
                case "eliminated": return "OUT OF DEATHS";
                case "forfeit": return "FORFEITED";
                case "disconnected": return "DISCONNECTED";
                case "failed to load": return "FAILED TO LOAD";
                case "cheating": return "BROKE THE RULES";
                case "timeout": return "OUT OF TIME";
                default: return (status ?? "").ToUpperInvariant();
            }
        }

        /// <summary>
        /// The click sound plays first, then loops and the ceremony are stopped, so nothing keeps
        /// running once Ui closes the screen.
        /// </summary>
        private void Close()
        {
            SoundFx.Click();
            StopLoops();
            if (_routine != null) _ui.StopCoroutine(_routine);
            _routine = null;
            _ui.ClosePartyResult();
        }

        /// <summary>
        /// Returns false when there is no chat panel or the screen is hidden, which tells the
        /// caller the message was not added here.
        /// </summary>
        public bool AddChat(string name, string text, bool mine, string prefix = null)
        {
            if (_chat == null || !Root.gameObject.activeSelf) return false;
            _chat.Add(name, text, mine, prefix);
            return true;
        }

        /// <summary>
        /// Does nothing while the screen is hidden. Otherwise it syncs room chat and then ticks the
        /// chat panel.
        /// </summary>
        public void Tick()
        {
            if (!Root.gameObject.activeSelf) return;
            SyncRoomChat();
            _chat?.Tick();
        }

        public void SyncRoomChat()
        {
            if (Root.gameObject.activeSelf) _chat?.SyncRoomChat();
        }

        // ---------- the ceremony ----------------------------------------

        private static int BasePlace(List<Standing> order, Standing s)
        {
            // Places are ranked on scores with the perfect bonus removed. For example, base scores
            // 500, 400, 400 and 300 give places 1, 2, 2 and 4.
            long mine = s.Score - s.PerfectBonus;
            return 1 + order.Count(o => o.Score - o.PerfectBonus > mine); // standard competition ranking
        }
    }
}
