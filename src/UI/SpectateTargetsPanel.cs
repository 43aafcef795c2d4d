/*
 * Shows a scrollable card of spectate targets while a match is running in game, the quick menu is
 * open and SpectateJoin reports watching. Tick runs those checks, builds a key string from every
 * target's shown fields and calls Build only when that key changes. Build clears and refills the
 * rows, sizes the card to fit the screen and restores the scroll offset. Row lays out one target
 * and, for targets that can still be picked, wires a click that switches to watching them.
 */
using System.Collections.Generic;
using System.Text;
using LCF.Game;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LCF.UI
{
    /// <summary>
    /// The teammates to spectate, beside the quick menu's choices.
    /// </summary>
    public class SpectateTargetsPanel
    {
        private readonly RectTransform _root;
        private readonly RectTransform _card, _list;
        private readonly TextMeshProUGUI _hint;
        private readonly ScrollRect _scroll;
        private string _shown;

        private const float W = 520f, Side = 20f, Top = 96f;
        private static readonly Color DimTxt = UiKit.Hex("#b4500c");
        private static readonly Color Light = UiKit.Hex("#ffe3c4");
        private static readonly Color RowBg = UiKit.Hex("#590001");

        public SpectateTargetsPanel(RectTransform root)
        {
            _root = root;
            Image bg = UiKit.Box(_root, UiKit.Window, "Card", true);
            // Anchored to the right edge, vertically centred, 48 units in; the 300 height is
            // replaced by Build.
            _card = UiKit.At(bg.rectTransform, 1, .5f, -48, 0, W, 300);
            UiKit.Frame(_card, UiKit.WindowEdge, 5);

            UiKit.At(UiKit.Label(_card, "WATCH", 34, UiKit.Orange, TextAlignmentOptions.MidlineLeft).rectTransform,
                0, 1, Side, -16, 300, 44);
            _hint = UiKit.Label(_card, "", 16, DimTxt, TextAlignmentOptions.MidlineLeft);
            UiKit.At(_hint.rectTransform, 0, 1, Side, -58, W - Side * 2, 26);

            // The viewport leaves Top units above and 12 below, the same margins Build subtracts
            // when sizing the visible area.
            RectTransform vp = UiKit.Fill(UiKit.Rect("TargetViewport", _card), 0, Top, 0, 12);
            Image hit = UiKit.Box(vp, Color.clear, "ScrollHit", true); // catches the wheel between rows
            UiKit.Fill(hit.rectTransform);
            vp.gameObject.AddComponent<RectMask2D>();
            _list = UiKit.Rect("Rows", vp);
            _list.anchorMin = new Vector2(0, 1);
            _list.anchorMax = new Vector2(1, 1);
            _list.pivot = new Vector2(.5f, 1);
            _scroll = vp.gameObject.AddComponent<ScrollRect>();
            _scroll.viewport = vp;
            _scroll.content = _list;
            _scroll.horizontal = false;
            _scroll.movementType = ScrollRect.MovementType.Clamped;
            _scroll.scrollSensitivity = 36f;
            _root.gameObject.SetActive(false);
        }

        public void Tick()
        {
            MatchSession m = Core.I.Match;
            GameNetcodeStuff.PlayerControllerB local =
                GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            bool open = local != null && local.quickMenuManager != null && local.quickMenuManager.isMenuOpen;

            if (m == null || !open || !GameDirector.InGame || !SpectateJoin.WatchingNow)
            {
                if (_root.gameObject.activeSelf)
                    _root.gameObject.SetActive(false);
                // Clearing the key forces a full rebuild the next time the panel opens.
                _shown = null;
                return;
            }

            var rows = SpectateJoin.Targets(m);
            var key = new StringBuilder();
            // The key joins every displayed field of each target, so any visible change, including
            // order, triggers a rebuild.
            foreach (SpectateJoin.Target t in rows)
                key.Append(t.Id).Append(t.Current ? '*' : ' ')
                   .Append(t.Done ? 'x' : ' ').Append(t.Score)
                   .Append(t.Label).Append(t.Hex).Append(t.Detail).Append('|');

            string k = key.ToString();
            if (k != _shown)
            {
                _shown = k;
                Build(m, rows);
            }

            // Activation and reordering happen only on the hidden-to-visible change, not every
            // tick.
            if (!_root.gameObject.activeSelf)
            {
                _root.gameObject.SetActive(true);
                // Drawn above the quick menu.
                _root.SetAsLastSibling();
            }
        }

        private void Build(MatchSession m, List<SpectateJoin.Target> rows)
        {
            // The scroll offset is kept across rebuilds and inertia stopped, so a refreshed list
            // does not jump or keep sliding.
            float kept = _list.anchoredPosition.y;
            _scroll.StopMovement();
            UiKit.Clear(_list);
            _hint.text = rows.Count == 0 ? "Nobody left to watch." :
                m.Teams.Count > 0 ? "Pick a team.  In the game: left click = next teammate." : "Pick a player.";

            float y = 0;
            foreach (SpectateJoin.Target t in rows)
                y += Row(t, y) + 8;

            // Drops the last row's 8-unit gap and keeps the content at least 64 high.
            y = Mathf.Max(64, y - 8);
            _list.sizeDelta = new Vector2(0, y);
            // The card may grow to the root height less 64, kept between 220 and 760; while the
            // root height is still 0, 760 is used.
            float screen = _root.rect.height > 0 ? Mathf.Min(760, Mathf.Max(220, _root.rect.height - 64)) : 760;
            float height = Mathf.Min(screen, Top + y + 12);
            _card.sizeDelta = new Vector2(W, height);
            // The kept offset is clamped to the content's overflow: with 800 of rows and a 736
            // card, 628 is visible, so offsets above 172 become 172.
            _list.anchoredPosition = new Vector2(0,
                Mathf.Clamp(kept, 0, Mathf.Max(0, y - (height - Top - 12))));
        }

        private float Row(SpectateJoin.Target t, float offset)
        {
            Image row = UiKit.Box(_list, RowBg, "Target", true);
            RectTransform rt = UiKit.At(row.rectTransform, 0, 1, Side, -offset, W - Side * 2, 64);
            UiKit.Frame(rt, t.Current ? UiKit.Orange : Color.clear, 3);

            float x = 14;
            RectTransform colour = null;
            if (t.Hex != null)
            {
                colour = UiKit.Box(rt, UiKit.Hex(t.Hex), "Team", false).rectTransform;
                x += 6;
            }

            // Done targets are dimmed first, then team colour applies, then orange for the current
            // one, else the light tone.
            Color nameColor = t.Done ? DimTxt : t.Hex != null ? UiKit.Hex(t.Hex) :
                t.Current ? UiKit.Orange : Light;
            // Team labels of the form "TEAM X" are localized word by word, the part after the
            // five-character prefix looked up separately.
            string label = t.Hex != null && t.Label.StartsWith("TEAM ", System.StringComparison.Ordinal) ?
                Localization.Text("TEAM") + " " + Localization.Text(t.Label.Substring(5)) : t.Label;
            TextMeshProUGUI name = UiKit.RawLabel(rt, label, 26, nameColor,
                TextAlignmentOptions.TopLeft);
            name.richText = false;
            name.fontStyle = FontStyles.Bold;
            name.overflowMode = TextOverflowModes.Overflow;
            float textW = W - Side * 2 - x - 12;
            // Heights come from the text measured at the available width, with minimums of 34 for
            // the name and 22 for the detail.
            float nameH = Mathf.Max(34, name.GetPreferredValues(name.text, textW, float.PositiveInfinity).y);
            UiKit.At(name.rectTransform, 0, 1, x, -6, textW, nameH);

            string status = t.Current ? "WATCHING" : t.Done ? "DONE" : "";
            // A status label takes 124 units off the detail's width: its 120 width plus a gap.
            float detailW = textW - (status.Length > 0 ? 124 : 0);
            string detail = t.Detail ?? "";
            if (t.Hex == null)
            {
                // Player details are split on " - " and each piece localized on its own before
                // rejoining.
                string[] parts = detail.Split(new[] { " - " }, System.StringSplitOptions.None);
                for (int i = 0; i < parts.Length; i++)
                    parts[i] = Localization.Text(parts[i]);
                detail = string.Join(" - ", parts);
            }

            TextMeshProUGUI det = UiKit.RawLabel(rt, detail, 15, DimTxt, TextAlignmentOptions.TopLeft);
            det.richText = false;
            det.overflowMode = TextOverflowModes.Overflow;
            float detH = Mathf.Max(22, det.GetPreferredValues(det.text, detailW, float.PositiveInfinity).y);
            UiKit.At(det.rectTransform, 0, 1, x, -nameH - 10, detailW, detH);

            // The row leaves 8 units below the detail; at the minimum heights a row is 74 high.
            float h = nameH + detH + 18;
            rt.sizeDelta = new Vector2(W - Side * 2, h);
            if (colour != null)
                UiKit.At(colour, 0, 1, 0, 0, 7, h);

            if (status.Length > 0)
                UiKit.At(UiKit.Label(rt, status, 16,
                    t.Current ? UiKit.Orange : DimTxt, TextAlignmentOptions.TopRight).rectTransform,
                    1, 1, -12, -nameH - 10, 120, 24);

            // Rows for the current or a finished target get no button and cannot be picked.
            if (t.Done || t.Current)
                return h;

            Button b = row.gameObject.AddComponent<Button>();
            b.transition = Selectable.Transition.None;
            // The id is copied to a local so the click handler keeps this row's target.
            ulong id = t.Id;
            b.onClick.AddListener(() => { SoundFx.Lock(); SpectateJoin.Watch(id); });
            row.gameObject.AddComponent<RowTint>().Init(row, RowBg, UiKit.OrangeDim);
            return h;
        }
    }
}
