/*
 * Builds a translucent dark red score bar with a framed edge inside the given root, then on each
 * Update call fills its left, right and centre labels from a MatchSession. The root is hidden at
 * construction and shown only while in game with a live round, either playing outside the ship
 * phase or finished. Party matches rank the player among all score entries and show one rival.
 * Daily matches show a projected board place and the entry above it. All other matches show a
 * one-on-one view. The daily fields persist between calls to throttle network requests and cache
 * the projection.
 */
using System.Collections.Generic;
using LCF.Game;
using LCF.Net;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LCF.UI
{
    public class Hud
    {
        readonly RectTransform _root;
        readonly TextMeshProUGUI _me, _opp, _center;
        /// <summary>
        /// Match the refresh timer belongs to. Seeing a new match resets the timer so a pace
        /// request can go out at once.
        /// </summary>
        string _dailyMatchId;
        float _dailyNextRefresh;
        /// <summary>
        /// Cache key for _dailyProjection: the projection is recomputed only when the rows object
        /// changes by reference or the player's score changes.
        /// </summary>
        IReadOnlyList<DailyPace.Entry> _dailyRows;
        long _dailyProjectedScore;
        DailyPace.Projection _dailyProjection;

        public Hud(RectTransform root)
        {
            _root = root;
            var bar = UiKit.At(UiKit.Box(root, new Color(.22f, 0f, 0f, .85f), "Bar", false).rectTransform, 1, 1,
                -16, -16, 900, 64);
            UiKit.Frame(bar, UiKit.WindowEdge, 4f);
            _me = UiKit.Label(bar, "", 24, UiKit.Text, TextAlignmentOptions.MidlineRight);
            UiKit.At(_me.rectTransform, 0, .5f, 12, 0, 380, 60);
            _opp = UiKit.Label(bar, "", 24, UiKit.Text, TextAlignmentOptions.MidlineLeft);
            UiKit.At(_opp.rectTransform, 1, .5f, -12, 0, 380, 60);
            _center = UiKit.Label(bar, "VS", 30, UiKit.Gold, TextAlignmentOptions.Center);
            UiKit.At(_center.rectTransform, .5f, .5f, 0, 0, 100, 60);
            _center.fontStyle = FontStyles.Bold;
            // Stays hidden until Update's visibility check passes.
            root.gameObject.SetActive(false);
        }

        /// <summary>
        /// With up to five lives, draws one mark per life: a red X for each life lost and a grey o
        /// otherwise, so deaths 2 and lives 3 gives XXo. With more lives it shows "deaths/lives"
        /// instead.
        /// </summary>
        static string Skulls(int deaths, int lives)
        {
            if (lives > 5)
                return $"<color=#ff4d4d>{deaths}</color><color=#555b6b>/{lives}</color>";
            var s = "";
            for (int i = 0; i < lives; i++) s += i < deaths ? "<color=#ff4d4d>X</color>" : "<color=#555b6b>o</color>";
            return s;
        }

        static string TeamLabel(int team)
            => "<color=" + Proto.TeamColorHex(team) + ">" + Localization.Text(Proto.TeamName(team).ToUpperInvariant())
               + " " + Localization.Text("TEAM") + "</color>";

        /// <summary>
        /// The 11–13 check on n % 100 runs before the last-digit checks, so 12 gives 12TH, 22 gives
        /// 22ND and 111 gives 111TH.
        /// </summary>
        static string Ordinal(int n)
            => n + (n % 100 >= 11 && n % 100 <= 13 ? "TH" : n % 10 == 1 ? "ST" : n % 10 == 2 ? "ND" : n % 10 == 3 ? "RD" : "TH");

        /// <summary>
        /// Unfinished players in a kills session rank by kills. Everyone else uses the settings'
        /// win condition, or "value" when settings or the condition is null. Finished and running
        /// players can therefore sit in different modes.
        /// </summary>
        static string ScoreMode(MatchSession m, bool finished)
            => !finished && m.ScoreMode == "kills" ? "kills" : m.Settings?.WinCondition ?? "value";

        /// <summary>
        /// Starts at 1 and adds one for each other player in the same mode with a strictly higher
        /// score, so ties share the better place. With others at 500, 300 and 300 and a value of
        /// 300, the result is 2.
        /// </summary>
        static int ScorePlace(MatchSession m, long value, string mode)
        {
            int place = 1;
            foreach (var s in m.Scores)
                if (!m.IsMine(s) && ScoreMode(m, s.Done) == mode && s.Score > value) place++;
            return place;
        }

        /// <summary>
        /// Picks the rival to display. Among other players in the same mode, a spectator gets the
        /// highest score and a player gets the smallest gap to their own score, with the earlier
        /// entry winning ties. The first player in another mode is the fallback. With no score
        /// entries, it uses the first other team's captain in team mode, or else the first other
        /// party player.
        /// </summary>
        static PartyPlayerState Comparison(MatchSession m, long mine, string mode)
        {
            PartyPlayerState best = null, unfinished = null;
            decimal bestGap = 0;
            foreach (var s in m.Scores)
            {
                if (m.IsMine(s)) continue;
                if (ScoreMode(m, s.Done) != mode)
                {
                    if (unfinished == null) unfinished = s;
                    continue;
                }
                // Decimal keeps the difference of two longs from overflowing.
                decimal gap = System.Math.Abs((decimal)s.Score - mine);
                if (best != null && (m.IsSpectator ? s.Score <= best.Score : gap >= bestGap)) continue;
                best = s; bestGap = gap;
            }
            if (best != null || unfinished != null) return best ?? unfinished;
            if (m.TeamMode)
            {
                foreach (var t in m.Teams)
                {
                    if (m.MyTeam != null && t.Team == m.MyTeam.Team) continue;
                    if (t.Captain == m.Me?.SteamId || t.Members.Contains(m.Me?.SteamId ?? "")) continue;
                    return new PartyPlayerState { SteamId = t.Captain, Name = m.PartyProfile(t.Captain)?.Name, Team = t.Team };
                }
                return null;
            }
            foreach (var p in m.PartyPlayers)
                if (p.SteamId != m.Me?.SteamId) return new PartyPlayerState { SteamId = p.SteamId, Name = p.Name };
            return null;
        }

        public void Update(MatchSession m)
        {
            bool show = m != null && GameDirector.InGame && StartOfRound.Instance != null &&
                        (m.Phase == MatchPhase.Playing && !StartOfRound.Instance.inShipPhase ||
                         m.Phase == MatchPhase.Finished);
            // Toggles only on change to avoid calling SetActive every frame.
            if (_root.gameObject.activeSelf != show) _root.gameObject.SetActive(show);
            if (!show) return;

            // Live HUD score while playing; the session's MyScore replaces it once finished.
            long my = GameDirector.HudScore;
            if (m.IsParty)
            {
                string mode = ScoreMode(m, m.Phase == MatchPhase.Finished);
                long myVal = m.Phase == MatchPhase.Finished ? m.MyScore : my;
                // Either list may lag the other, so the larger count is used. Players scored in a
                // different mode are then removed so the denominator counts only comparable
                // players. Max(1, total) keeps it at least 1.
                int total = m.TeamMode ? System.Math.Max(m.Teams.Count, m.Scores.Count)
                                       : System.Math.Max(m.PartyPlayers.Count, m.Scores.Count);
                foreach (var s in m.Scores)
                    if (!m.IsMine(s) && ScoreMode(m, s.Done) != mode) total--;
                _center.text = m.Phase == MatchPhase.Finished ? "<size=20>WAIT</size>"
                    : $"<size=24>{Ordinal(ScorePlace(m, myVal, mode))}</size><size=16>/{System.Math.Max(1, total)}</size>";
                // Overrides the centre text set just above.
                if (m.IsSpectator)
                {
                    _center.text = "<size=18>WATCH</size>";
                    UiKit.SetLocalizedText(_me, "<color=#ffd34d><b>SPECTATING</b></color>");
                }
                else if (m.TeamMode && m.MyTeam != null)
                {
                    string life = m.TeamRespawn
                        ? $"<color=#ffd34d>{m.RespawnsLeft}</color><color=#555b6b> resp</color>" : "";
                    UiKit.SetLocalizedText(_me,
                        $"<b>{TeamLabel(m.MyTeam.Team)}</b>  {life}  <color=#3ddc84>{UiKit.Score(myVal, mode)}</color>");
                }
                else
                    UiKit.SetRawText(_me,
                        $"<b>{m.Me?.Name}</b>  {Skulls(m.MyDeaths, m.Lives)}  <color=#3ddc84>{UiKit.Score(myVal, mode)}</color>" +
                        (GameDirector.SpeedrunTarget > 0
                            ? $"<color=#555b6b>" +
                              (mode == "kills" ? "  " + Localization.Text("Speedrun target") + " "
                                               : " / ") +
                              $"{UiKit.Money(GameDirector.SpeedrunTarget)}</color>"
                            : ""));

                var rival = Comparison(m, myVal, mode);
                if (rival == null)
                {
                    UiKit.SetLocalizedText(_opp, "<color=#555b6b>no other players</color>");
                    return;
                }
                string tag = rival.Done
                    ? (rival.Status == "eliminated"
                        ? " <color=#ff4d4d>[OUT]</color>"
                        : " <color=#ffd34d>[DONE]</color>") : "";
                // ScorePlace skips the player's own entry, so one is added when the player is
                // strictly ahead of the rival. With the rival at 400, the player at 500 and no one
                // else, the rival shows 2ND. A rival in another mode gets 0, meaning no rank.
                int place = ScoreMode(m, rival.Done) == mode
                    ? ScorePlace(m, rival.Score, mode) + (m.IsSpectator || myVal <= rival.Score ? 0 : 1) : 0;
                string rankText = place > 0 ? $"<color={(place == 1 ? "#ff4d4d" : "#555b6b")}>{Ordinal(place)}</color>" : "";
                string rvName = rival.Team.HasValue ? TeamLabel(rival.Team.Value) : rival.Name;
                UiKit.SetRawText(_opp,
                    $"<color=#3ddc84>{UiKit.Score(rival.Score, ScoreMode(m, rival.Done))}</color>  {Localization.Text(rankText)}  <b>{rvName}</b>{Localization.Text(tag)}");
                return;
            }
            if (m.IsDaily)
            {
                long daily = m.Phase == MatchPhase.Finished ? m.MyScore : my;
                UiKit.SetRawText(_me,
                    $"<b>{m.Me?.Name}</b>  {Skulls(m.MyDeaths, m.Lives)}  <color=#3ddc84>{UiKit.Money(daily)}</color>");
                var pace = m.DailyPace;
                // A new match id resets the timer so the request is not held back by the previous
                // match's 15-second wait.
                if (_dailyMatchId != m.MatchId) { _dailyMatchId = m.MatchId; _dailyNextRefresh = 0f; }
                // Requests pace only when First is known, the round is playing, the network is
                // ready and 15 real-time seconds have passed, which is unaffected by time scale.
                if (pace.First.HasValue && m.Phase == MatchPhase.Playing && Core.I.Net.Ready
                    && Time.realtimeSinceStartup >= _dailyNextRefresh)
                {
                    _dailyNextRefresh = Time.realtimeSinceStartup + 15f;
                    Core.I.Net.Send(new { t = "daily_pace", match_id = m.MatchId });
                }
                // First true gives FIRST; false or null gives REPLAY.
                string mode = pace.First == true ? "FIRST" : "REPLAY";
                // A known First value means the board is still loading; a null value means it is
                // unavailable.
                if (!pace.Ready)
                {
                    _center.text = "<size=20>--</size>";
                    UiKit.SetLocalizedText(_opp, pace.First.HasValue
                        ? "<size=18>DAILY BOARD LOADING...</size>"
                        : "<size=18>DAILY BOARD UNAVAILABLE</size>");
                    return;
                }
                if (_dailyProjection == null || !ReferenceEquals(_dailyRows, pace.Rows)
                    || _dailyProjectedScore != daily)
                {
                    _dailyRows = pace.Rows;
                    _dailyProjectedScore = daily;
                    _dailyProjection = DailyPace.Project(pace.Rows, m.Me?.SteamId, daily);
                }
                var projection = _dailyProjection;
                _center.text = $"<size=12>{mode} PACE</size>\n<size=24>{(projection.Place == null ? "--" : Ordinal(projection.Place.Value))}</size>";
                if (projection.Place == null) { UiKit.SetLocalizedText(_opp, "<size=18>NO SCORE TO RANK YET</size>"); return; }
                if (projection.Above == null) { UiKit.SetLocalizedText(_opp, "<color=#ffd34d><size=18>LEADING - NO PLAYER ABOVE</size></color>"); return; }
                var above = projection.Above;
                // Removes angle brackets and line breaks so the name cannot add rich-text markup
                // or split the line when passed as raw text.
                string aboveName = (above.Name ?? "?").Replace("<", "").Replace(">", "").Replace("\n", " ").Replace("\r", " ");
                UiKit.SetRawText(_opp,
                    $"<color=#ffd34d>{UiKit.Money(above.Score)}</color>  <size=16>{Localization.Text(Ordinal(projection.Place.Value - 1))}  <b>{aboveName}</b></size>");
                return;
            }
            // One-on-one layout, used when the match is neither party nor daily.
            _center.text = m.Phase == MatchPhase.Finished ? "<size=20>WAIT</size>" : "VS";
            string scoreMode = ScoreMode(m, m.Phase == MatchPhase.Finished);
            UiKit.SetRawText(_me,
                $"<b>{m.Me?.Name}</b>  {Skulls(m.MyDeaths, m.Lives)}  <color=#3ddc84>{UiKit.Score(m.Phase == MatchPhase.Finished ? m.MyScore : my, scoreMode)}</color>" +
                (GameDirector.SpeedrunTarget > 0
                    ? $"<color=#555b6b>" +
                      (scoreMode == "kills" ? "  " + Localization.Text("Speedrun target") + " " : " / ") +
                      $"{UiKit.Money(GameDirector.SpeedrunTarget)}</color>"
                    : ""));
            // DONE takes precedence over DC when both apply.
            string oppTag = m.OppFinished ? " <color=#ffd34d>[DONE]</color>" : (m.OppConnected ? "" : " <color=#ff4d4d>[DC]</color>");
            UiKit.SetRawText(_opp,
                $"<color=#3ddc84>{UiKit.Score(m.OppScore, ScoreMode(m, m.OppFinished))}</color>  {Skulls(m.OppDeaths, m.Lives)}  <b>{m.Opponent?.Name}</b>" +
                Localization.Text(oppTag));
        }
    }
}
