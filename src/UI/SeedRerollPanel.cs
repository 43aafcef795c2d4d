/*
 * Shows a seed reroll vote card beside the in-game quick menu during hosted ranked or quick
 * matches against a human opponent. Tick is called repeatedly: it shows or hides the card from the
 * menu and match state, and relabels the vote button from the two vote deadlines. Vote checks the
 * same conditions again and sends a seed_reroll message through the network.
 */
using System;
using LCF.Game;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LCF.UI
{
    /// <summary>In-game "New seed" action shown on the Esc menu for ranked/quick games: lets the player vote
    /// to reroll the seed.</summary>
    public class SeedRerollPanel
    {
        private readonly RectTransform _root, _card;
        private readonly TextMeshProUGUI _hint;
        private readonly Button _vote;

        public SeedRerollPanel(RectTransform root)
        {
            // Starts hidden; Tick decides visibility from then on.
            _root = root; root.gameObject.SetActive(false);
            var card = UiKit.Box(_root, UiKit.Window, "Card", true);
            _card = UiKit.At(card.rectTransform, 1f, 0.5f, -48f, 0f, 520f, 230f);
            UiKit.Frame(_card, UiKit.WindowEdge, 5f);
            UiKit.At(UiKit.Label(_card, "NEW SEED", 34f, UiKit.Orange, TextAlignmentOptions.Left).rectTransform, 0f, 1f, 20f, -16f, 400f, 44f);
            _hint = UiKit.Label(_card, "", 17f, UiKit.Hex("#b4500c"), TextAlignmentOptions.TopLeft);
            UiKit.At(_hint.rectTransform, 0f, 1f, 20f, -62f, 480f, 70f);
            _vote = UiKit.Btn(_card, "[Vote: reroll the seed]", Vote, UiKit.Accent, 24f);
            UiKit.At(_vote.GetComponent<RectTransform>(), 0.5f, 0f, 0f, 20f, 480f, 56f);
        }

        /// <summary>Ranked/quick hosted games against a live opponent only, while loading or playing.</summary>
        private static bool Available(MatchSession m) => m != null && !m.IsParty
            && (m.Kind == "ranked" || m.Kind == "quick") && m.Settings != null
            && GameDirector.HostedMatch
            && (m.Phase == MatchPhase.Playing || m.Phase == MatchPhase.Loading)
            && !m.Eliminated && !m.IsSpectator && !m.OppFinished
            && m.Opponent != null && !(m.Opponent.SteamId ?? "").StartsWith("bot:");

        public void Tick()
        {
            var m = Core.I.Match;
            var pc = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // Short-circuit order matters: Available rejects a null match before SeedRerollsLeft
            // is read.
            var show = pc != null && pc.quickMenuManager != null && pc.quickMenuManager.isMenuOpen
                       && Available(m) && m.SeedRerollsLeft > 0;
            // Toggles only on a change instead of calling SetActive on every tick.
            if (_root.gameObject.activeSelf != show) _root.gameObject.SetActive(show);
            if (!show) return;
            // Keeps the card drawn above its siblings.
            _root.SetAsLastSibling();

            var now = Time.realtimeSinceStartup;
            // Deadlines are realtimeSinceStartup timestamps, so this is the seconds remaining: a
            // deadline of 130.2 at now 125 gives 5.2, shown as 6s. Zero or less means no pending
            // vote.
            var myLeft = m.MySeedVoteUntil - now;
            var oppLeft = m.OppSeedVoteUntil - now;
            var opp = m.Opponent?.Name ?? "your opponent";
            _hint.text = $"Same moon, bans and events; a new map. Both players vote within a minute and both games start over."
                         + $"  ({m.SeedRerollsLeft} left)";
            // This player's pending vote disables the button; otherwise an opponent's pending vote
            // turns it into an accept, and with neither it is a plain vote.
            if (myLeft > 0) { _vote.interactable = false; UiKit.SetLabel(_vote, $"[Voted - waiting for {opp}  {Mathf.CeilToInt(myLeft)}s]"); }
            else if (oppLeft > 0) { _vote.interactable = true; UiKit.SetLabel(_vote, $"[{opp} wants one - accept  {Mathf.CeilToInt(oppLeft)}s]"); }
            else { _vote.interactable = true; UiKit.SetLabel(_vote, "[Vote: reroll the seed]"); }
            // Highlighted only while the opponent waits on this player's answer.
            UiKit.Lc(_vote).Selected = oppLeft > 0 && myLeft <= 0;
        }

        private static void Vote()
        {
            // Rechecked because a click can land between ticks, after the match left a votable
            // state or while this player's own vote is still pending.
            if (!Available(Core.I.Match) || Core.I.Match.MySeedVoteUntil > Time.realtimeSinceStartup) return;
            SoundFx.Lock();
            Core.I.Net.Send(new { t = "seed_reroll" });
        }
    }
}
