/*
 * Plays the standings ceremony as a coroutine. Run builds the backdrop, rows, close button and
 * chat up front, then walks through timed phases. Each phase is a Beat (a tween that always
 * finishes on its end value) or a Hold (a pause). Both poll Skipped every frame. The shared _skip
 * flag is set by Esc or a click on the backdrop; once set, each remaining Beat applies only its
 * end value and each Hold returns at once. Sfx stays silent after a skip, so a skip reaches the
 * same final screen without sound; _skip is cleared when a run begins.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LCF.Net;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace LCF.UI
{
    partial class PartyResultScreen
    {
        // The standings ceremony: rows count up from last place to first on their base score,
        // perfect bonuses are stamped on and the rows settle into their final places, then the
        // winner's name lands. A click on the backdrop or Esc jumps to the end state.
        private IEnumerator Run(List<Standing> standings)
        {
            _skip = false;
            // Nulls are dropped and the rest sorted by Place, higher score first within a place;
            // this is the order the rows finally end in.
            var order = standings.Where(s => s != null).OrderBy(s => s.Place).ThenByDescending(s => s.Score).ToList();
            // Base order: ranked on the score without the perfect bonus.
            var baseOrder = order.OrderBy(s => BasePlace(order, s)).ToList();
            string me = Core.I.Net.Me?.SteamId;
            // Null when there is no local id or it is not among the room's members; team standings
            // then never count as the player's.
            int? myTeam = me == null ? null : _ui.Room?.State?.Members?.Find(x => x.Profile?.SteamId == me)?.Team;

            var dim = UiKit.Box(Root, new Color(0f, 0f, 0f, 0f), "Dim", true);
            UiKit.Fill(dim.rectTransform);
            // The backdrop is added before the stage, so it sits behind it; a click that reaches
            // the backdrop sets the skip flag.
            dim.gameObject.AddComponent<Button>().onClick.AddListener(() => _skip = true);
            var stage = UiKit.Fill(UiKit.Rect("Stage", Root));

            var caption = UiKit.Label(stage, order.Count == 0 ? "NO RESULTS" : "WINNER", 34, UiKit.Muted);
            UiKit.At(caption.rectTransform, 0.5f, 1f, 0, -50, 800, 50);
            caption.characterSpacing = 8;
            var winner = UiKit.At(UiKit.Rect("Winner", stage), 0.5f, 1f, 0, -100, 1600, 200);
            winner.localScale = Vector3.zero;

            // Rows share the space between the winner's name and the chat/close row.
            const float top = -320, room = 480, gap = 10;
            int n = Math.Max(1, order.Count);
            // The 480 units are shared among the rows. Four rows get (480 − 30) / 4 = 112.5, and
            // one row is capped at 120. Twelve rows would get about 30.8, which is raised to 48,
            // so the list runs past its room.
            float h = Mathf.Clamp((room - gap * (n - 1)) / n, 48, 120);
            var list = UiKit.At(UiKit.Rect("List", stage), 0.5f, 1f, 0, top, 1400, room);
            var rows = new List<Row>();
            var mineRows = new HashSet<Row>();
            foreach (var s in baseOrder)
            {
                // A team standing is the player's when it shares their team; a solo standing is
                // theirs when its SteamId matches.
                bool mine = s.Team.HasValue ? myTeam.HasValue && s.Team == myTeam : me != null && s.SteamId == me;
                var row = ResultRow(list, s, mine, h, order);
                row.Rt.anchoredPosition = new Vector2(0, -rows.Count * (h + gap));
                row.SetScore(0);
                row.SetPlace(BasePlace(order, s));
                UiKit.Group(row.Rt).alpha = 0f;
                rows.Add(row);
                if (mine) mineRows.Add(row);
            }

            var close = UiKit.Btn(stage, _ui.Room != null && _ui.Room.InRoom ? "[Back to the room]" : "[Continue]",
                Close, UiKit.Accent, 32);
            UiKit.At(close.GetComponent<RectTransform>(), 0.5f, 0.08f, 0, 0, 420, 84);
            var closeG = UiKit.Group(close.transform);
            closeG.alpha = 0f;
            closeG.interactable = false;    // locked until the ceremony ends or is skipped

            _chat = new ChatPanel(Root, text => Core.I.Net.Send(new { t = "chat", text }),
                "Chat with the room.", 430, 250, 7);
            SyncRoomChat();

            yield return Beat(0.4f, k => dim.color = new Color(0, 0, 0, 0.9f * k));

            // Last place first, each row sliding in and counting its base score.
            float tally = Mathf.Clamp(3f / n, 0.35f, 0.9f);
            for (int i = rows.Count - 1; i >= 0; i--)
            {
                var row = rows[i];
                // The perfect bonus is left out here; it is stamped on in the next phase.
                long score = row.S.Score - row.S.PerfectBonus;
                var g = UiKit.Group(row.Rt);
                var at = row.Rt.anchoredPosition;
                Sfx(SoundFx.Scan);
                yield return Beat(0.2f, k =>
                {
                    g.alpha = k;
                    row.Rt.anchoredPosition = new Vector2(80 * (1 - k), at.y);
                }, Ease.OutCubic);
                Sfx(() => SoundFx.ScrapStart());
                yield return Beat(tally, k =>
                {
                    long v = (long)(score * k);
                    Sfx(() => SoundFx.ScrapAdd(v));
                    row.SetScore(v);
                }, Ease.OutCubic);
                row.SetScore(score);
                Sfx(() => SoundFx.ScrapDone(score));
                yield return Hold(0.15f);
            }

            // Perfect bonuses are stamped on and merged into the score, then every row moves to its
            // final place.
            if (rows.Any(r => r.S.PerfectBonus > 0))
            {
                yield return Hold(0.3f);
                foreach (var row in rows.Where(r => r.S.PerfectBonus > 0))
                {
                    long score = row.S.Score - row.S.PerfectBonus, bonus = row.S.PerfectBonus;
                    row.Perfect.gameObject.SetActive(true);
                    Sfx(SoundFx.Reveal);
                    yield return Beat(0.3f, k => row.Perfect.transform.localScale =
                        Vector3.one * Mathf.LerpUnclamped(2.4f, 1f, Ease.OutBack(k)));
                    Sfx(() => SoundFx.ScrapStart());
                    yield return Beat(0.6f, k => row.SetBonus(score, (long)(bonus * k)), Ease.OutCubic);
                    row.SetBonus(score, bonus);
                    Sfx(() => SoundFx.ScrapDone(bonus));
                }
                yield return Hold(0.45f);
            }
            // This also runs when no row has a bonus, so every row ends on its full score and its
            // real place.
            foreach (var row in rows) { row.SetScore(row.S.Score); row.SetPlace(row.S.Place); }
            var from = rows.ConvertAll(r => r.Rt.anchoredPosition.y);
            // Rows move only when some row's base slot differs from its final index, for example
            // when a bonus lifts a row from slot 2 to slot 1.
            if (rows.Where((r, i) => order.IndexOf(r.S) != i).Any())
                yield return Beat(0.5f, k =>
                {
                    for (int i = 0; i < rows.Count; i++)
                        rows[i].Rt.anchoredPosition = new Vector2(0,
                            Mathf.LerpUnclamped(from[i], -order.IndexOf(rows[i].S) * (h + gap), k));
                }, Ease.OutBack);
            // The list's children follow the final order too.
            foreach (var s in order) rows.Find(r => r.S == s).Rt.SetAsLastSibling();

            // The winner's name lands with a glow behind it that keeps flickering.
            var winners = rows.Where(r => r.First).Select(r => r.S).ToList();
            if (winners.Count == 0 && order.Count > 0) winners.Add(order[0]);
            if (winners.Count > 0)
            {
                // Tied winners are joined as "A & B". The colour comes from the first winner's
                // team, or Glow when there is no team.
                string name = string.Join(" & ", winners.Select(StandingName));
                var colour = winners[0].Team.HasValue ? UiKit.Hex(Proto.TeamColorHex(winners[0].Team)) : Glow;
                var glow = new List<TextMeshProUGUI>();
                // Two faint, slightly larger copies are made before the solid name, so they lie
                // behind it: alpha 0.18 at scale 1.08 and alpha 0.35 at 1.04.
                foreach (var (a, scale) in new[] { (0.18f, 1.08f), (0.35f, 1.04f) })
                {
                    var layer = BigName(winner, name, new Color(colour.r, colour.g, colour.b, a));
                    layer.transform.localScale = Vector3.one * scale;
                    glow.Add(layer);
                }
                BigName(winner, name, colour);
                Sfx(SoundFx.Slam);
                if (mineRows.Any(r => r.First)) Sfx(SoundFx.Victory);
                yield return Beat(0.45f, k => winner.localScale = Vector3.one * Mathf.LerpUnclamped(2.6f, 1f, Ease.OutBack(k)));
                // The flicker runs as its own coroutine on _ui and is kept in _loops, so it
                // outlives this method.
                _loops.Add(_ui.StartCoroutine(GlowFlicker(glow)));
            }
            winner.localScale = Vector3.one;

            yield return Beat(0.3f, k => closeG.alpha = k);
            closeG.interactable = true;
        }

        // Tween.Run that ends at once (on its last step) when the ceremony is skipped.
        private IEnumerator Beat(float duration, Action<float> step, Func<float, float> ease = null)
        {
            // Time advances by unscaled delta, so the tween runs even with the time scale at zero.
            // Each step gets t/duration, clamped and then eased. When time runs out or a skip is
            // seen, the loop stops and the step runs once more at 1, so a zero duration or a skip
            // jumps straight to the end value.
            for (float t = 0; t < duration && !Skipped(); t += Time.unscaledDeltaTime)
            {
                step(ease != null ? ease(Mathf.Clamp01(t / duration)) : Mathf.Clamp01(t / duration));
                yield return null;
            }
            step(ease != null ? ease(1) : 1);
        }

        private IEnumerator Hold(float seconds)
        {
            for (float t = 0; t < seconds && !Skipped(); t += Time.unscaledDeltaTime)
                yield return null;
        }

        // A skipped ceremony plays its end state silently.
        private void Sfx(Action play) { if (!_skip) play(); }

        /// <summary>
        /// Esc is only noticed while a Beat or Hold is polling; once set, _skip stays on for the
        /// rest of the run.
        /// </summary>
        private bool Skipped()
        {
            if (Keyboard.current?.escapeKey.wasPressedThisFrame == true) _skip = true;
            return _skip;
        }
    }
}
