// Stand-in for the plug-in's backend: ranked matchmaking, a running match (ready, scores,
// deaths, finish, forfeit), its result, rematch, seed reroll votes and augment offers.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace LCF.Server;

public partial class LcfServer
{
    const double TimeLimitSeconds = 25 * 60;

    // ---- ranked queue -----------------------------------------------------------------------

    void QueueRanked(Player p, JObject m)
    {
        if (!p.IntegrityOk) { Error(p, "Ranked is unavailable with your current mods."); return; }
        if (!p.RankedQueued)
        {
            DropRematch(p);
            p.RankedQueued = true;
            p.QueuedAt = DateTime.UtcNow;
            p.OfferId = null;
        }
        Send(p, "queued", new { kind = "ranked" });
        TryPair();
    }

    /// <summary>The two longest-waiting free players get an offer; both confirm to play.</summary>
    void TryPair()
    {
        var queue = Players.Values.Where(x => x.RankedQueued && x.IsOnline && x.OfferId == null)
            .OrderBy(x => x.QueuedAt).ToList();
        for (int i = 0; i + 1 < queue.Count; i += 2)
        {
            string id = NewId();
            foreach (var x in new[] { queue[i], queue[i + 1] })
            {
                x.OfferId = id;
                x.OfferReady = false;
                Send(x, "ranked_offer", new { offer_id = id });
            }
            After(90, () =>
            {
                foreach (var x in Players.Values.Where(x => x.OfferId == id && !x.OfferReady).ToList())
                {
                    DropRanked(x);
                    Send(x, "ranked_queue_left");
                }
            });
        }
    }

    void SwitchReady(Player p, JObject m)
    {
        if (p.OfferId == null || p.OfferId != (string?)m["offer_id"] || !p.RankedQueued)
        {
            Send(p, p.RankedQueued ? "queued" : "ranked_queue_left", new { kind = "ranked" });
            return;
        }
        p.OfferReady = true;
        var partner = Players.Values.FirstOrDefault(x => x != p && x.OfferId == p.OfferId);
        if (partner == null)
        {
            p.OfferId = null;
            Send(p, "queued", new { kind = "ranked" });
            TryPair();
            return;
        }
        if (!partner.OfferReady) return;
        foreach (var x in new[] { p, partner }) { x.RankedQueued = false; x.OfferId = null; x.OfferReady = false; }
        StartDuel("ranked", partner, p, null);
    }

    void CancelRanked(Player p, JObject m)
    {
        DropRanked(p);
        Send(p, "ranked_queue_left");
    }

    /// <summary>Out of the queue; an offer partner goes back to waiting.</summary>
    void DropRanked(Player p)
    {
        p.RankedQueued = false;
        var offer = p.OfferId;
        p.OfferId = null;
        p.OfferReady = false;
        if (offer == null) return;
        foreach (var x in Players.Values.Where(x => x.OfferId == offer).ToList())
        {
            x.OfferId = null;
            x.OfferReady = false;
            if (x.RankedQueued) Send(x, "queued", new { kind = "ranked" });
        }
        TryPair();
    }

    /// <summary>Sent before confirming an offer: the player has left their room and game.</summary>
    void ActivityLeft(Player p, JObject m)
    {
        if (p.Room != null) LeaveRoom(p, null, notify: false);
        if (Busy(p) && p.Match!.Id == (string?)m["match_id"]) Forfeit(p, "forfeit");
        Unwatch(p, m);
    }

    // ---- the run ----------------------------------------------------------------------------

    Entry? Run(Player p)
    {
        var m = p.Match;
        var e = m?.E(p);
        return m == null || m.Over || e == null || e.Done ? null : e;
    }

    void Ready(Player p, JObject msg)
    {
        var e = Run(p);
        var m = p.Match;
        if (e == null || m == null || m.Phase == "setup") return;
        e.Ready = true;
        e.Disconnected = false;
        if (m.Phase == "playing") { Send(p, "go"); return; }
        if (m.Entries.Where(x => !x.Forfeit && (!m.TeamMode || x.Captain)).All(x => x.Ready)) Go(m);
    }

    void Go(Match m)
    {
        m.Phase = "playing";
        m.GoAt = DateTime.UtcNow;
        int epoch = ++m.Epoch;
        foreach (var p in m.Humans) Send(p, "go");
        if ((string?)m.Settings?["mode"] == "augment")
            foreach (var e in m.Entries.Where(x => !x.P.Bot && !x.Done)) Offer(m, e, 0);
        After(TimeLimitSeconds, () => { if (!m.Over && m.Epoch == epoch) TimeUp(m); });
    }

    void Score(Player p, JObject msg)
    {
        var e = Run(p);
        if (e == null) return;
        var m = p.Match!;
        e.Score = (long?)msg["value"] ?? e.Score;
        e.FinalScore = (long?)msg["final_score"] ?? e.FinalScore;
        if (m.Duel) Send(m.Other(e)!.P, "opponent_score", new { value = e.Score });
        if (m.Party) PartyScores(m);
    }

    void Health(Player p, JObject msg)
    {
        if (Run(p) is Entry e) e.Hp = Math.Max(0, Math.Min(100, (int?)msg["hp"] ?? e.Hp));
    }

    void Hurt(Player p, JObject msg)
    {
        if (Run(p) is Entry e) e.Hurt = true;
    }

    void PartyScores(Match m)
    {
        var players = m.Entries.Select(e => new
        {
            steam_id = e.P.SteamId, name = e.P.Name, score = e.Score, deaths = e.Deaths,
            done = e.Done, status = e.Status, team = e.Team,
        }).ToList();
        foreach (var p in m.Humans.Concat(m.Watchers).Distinct()) Send(p, "party_scores", new { players });
    }

    void Death(Player p, JObject msg)
    {
        var e = Run(p);
        var m = p.Match;
        if (e == null || m == null || m.Phase != "playing") return;
        e.Deaths++;
        e.Hp = 0;
        string? cause = (string?)msg["cause"];
        var everyone = m.Humans.Concat(m.Watchers).Distinct().ToList();
        if (m.TeamMode)
        {
            // Teams share a respawn pool; an empty pool puts the player out.
            int team = e.Team ?? 0;
            m.TeamRespawns.TryGetValue(team, out int left);
            bool revive = left > 0;
            if (revive) m.TeamRespawns[team] = --left;
            else e.Out = true;
            foreach (var x in m.Entries.Where(x => x.Team == e.Team))
                Send(x.P, "team_death", new { steam_id = p.SteamId, name = p.Name, revive, respawns_left = left });
            foreach (var x in everyone)
                Send(x, "party_death", new
                {
                    steam_id = p.SteamId, name = p.Name, team = e.Team, @out = !revive, cause,
                    deaths = e.Deaths, lives = m.Lives, respawns_left = left,
                });
            PartyScores(m);
            return;
        }
        bool eliminated = e.Deaths >= m.Lives;
        Send(p, "death_ack", new { deaths = e.Deaths, eliminated });
        if (m.Duel) Send(m.Other(e)!.P, "opponent_death", new { deaths = e.Deaths, cause });
        if (m.Party)
        {
            foreach (var x in everyone)
                Send(x, "party_death", new
                {
                    steam_id = p.SteamId, name = p.Name, team = (int?)null, @out = eliminated, cause,
                    deaths = e.Deaths, lives = m.Lives, respawns_left = 0,
                });
        }
        if (!eliminated) { if (m.Party) PartyScores(m); return; }
        e.Eliminated = true;
        if ((bool?)m.Settings?["wipe"] != false) e.Score = 0;
        if (m.Party) PartyScores(m);
        if (m.Daily) DailyEnd(m, e, "eliminated");
        else CheckEnd(m);
    }

    void Finished(Player p, JObject msg)
    {
        var e = Run(p);
        var m = p.Match;
        if (e == null || m == null || m.Phase == "setup") return;
        e.Finished = true;
        e.Score = (long?)msg["score"] ?? e.Score;
        e.FinishMs = (long)(DateTime.UtcNow - m.GoAt).TotalMilliseconds;
        if (m.Duel) Send(m.Other(e)!.P, "opponent_finished", new { score = e.Score });
        if (m.Party) PartyScores(m);
        if (m.Daily) DailyEnd(m, e, "finished");
        else CheckEnd(m);
    }

    internal void Forfeit(Player p, string reason)
    {
        var e = Run(p);
        var m = p.Match;
        if (e == null || m == null) return;
        e.Forfeit = true;
        e.Disconnected = reason == "disconnected";
        if (m.Daily) { DailyEnd(m, e, reason); return; }
        if (m.Duel) { EndDuel(m, m.Other(e), reason); return; }
        m.Watchers.Remove(p);
        PartyScores(m);
        CheckEnd(m);
    }

    /// <summary>Decides once every side is done: 1v1 both, party every player (team mode every captain).</summary>
    void CheckEnd(Match m)
    {
        if (m.Over) return;
        if (m.Duel)
        {
            // The Dev Bot ends its run with the human's.
            foreach (var bot in m.Entries.Where(x => x.P.Bot && !x.Done))
                if (m.Other(bot)!.Done) { bot.Finished = true; bot.FinishMs = long.MaxValue; }
            if (m.Entries.All(x => x.Done)) DecideDuel(m, null);
        }
        else if (m.Entries.Where(x => !m.TeamMode || x.Captain).All(x => x.Done)) PartyResult(m);
    }

    long Perfect(Match m, Entry e) =>
        (bool?)m.Settings?["perfect"] == true && e.Finished && !e.Hurt && e.Deaths == 0 ? e.Score / 10 : 0;

    long Tiebreak(Match m, Entry e) => (m.Lives - e.Deaths) * 20 + e.Hp;

    /// <summary>Score first; equal scores go to respawns left × 20 + health, then to the first home.</summary>
    void DecideDuel(Match m, string? reasonOverride)
    {
        Entry a = m.Entries[0], b = m.Entries[1];
        Entry? win;
        string reason;
        if (a.Eliminated || b.Eliminated)
        {
            win = a.Eliminated && b.Eliminated ? null : a.Eliminated ? b : a;
            reason = "eliminated";
        }
        else
        {
            long sa = a.Score + Perfect(m, a), sb = b.Score + Perfect(m, b);
            long ta = Tiebreak(m, a), tb = Tiebreak(m, b);
            if (sa != sb) { win = sa > sb ? a : b; reason = "score"; }
            else if (ta != tb) { win = ta > tb ? a : b; reason = "tiebreak"; }
            else if (a.FinishMs != b.FinishMs) { win = a.FinishMs < b.FinishMs ? a : b; reason = "finish time"; }
            else { win = null; reason = "score"; }
        }
        EndDuel(m, win, reasonOverride ?? reason);
    }

    void EndDuel(Match m, Entry? win, string reason)
    {
        m.Phase = "over";
        m.Epoch++;
        var before = m.Entries.ToDictionary(e => e, e => (Tr: e.P.Tr, Hidden: e.P.RankedGames == 0, Rank: RankOf(e.P)));
        bool rated = m.Kind == "ranked" && m.Entries.All(e => !e.P.Bot);
        foreach (var e in m.Entries.Where(x => !x.P.Bot))
        {
            e.P.Games++;
            if (e == win) e.P.Wins++;
            if (!rated) continue;
            // No ratings science: +25 TR for a win, -25 for a loss, never below 0.
            e.P.RankedGames++;
            e.P.Tr = Math.Max(0, e.P.Tr + (win == null ? 0 : e == win ? 25 : -25));
        }
        foreach (var e in m.Entries.Where(x => !x.P.Bot))
        {
            var o = m.Other(e)!;
            var was = before[e];
            var p = e.P;
            if (p.Match == m) p.Match = null;
            p.LastMatch = m;
            e.Rematch = false;
            Send(p, "match_result", new
            {
                result = win == null ? "draw" : win == e ? "win" : "loss", reason,
                your_score = e.Score, opponent_score = o.Score, your_deaths = e.Deaths, opponent_deaths = o.Deaths,
                rating = rated ? new
                {
                    tr_before = was.Tr, tr_after = p.Tr, glicko_before = was.Tr + 500, glicko_after = p.Tr + 500,
                    rd_after = Rd(p), rank_before = was.Rank, rank_after = RankOf(p),
                    rating_hidden_before = was.Hidden, rating_hidden_after = false,
                } : null,
                profile = Profile(p), your_perfect = Perfect(m, e), opponent_perfect = Perfect(m, o),
                note = (string?)null,
            });
        }
    }

    void TimeUp(Match m)
    {
        foreach (var e in m.Entries.Where(x => !x.Done))
        {
            e.Finished = true;
            e.FinishMs = (long)(DateTime.UtcNow - m.GoAt).TotalMilliseconds;
        }
        if (m.Daily) DailyEnd(m, m.Entries[0], "timeout");
        else if (m.Duel) DecideDuel(m, "timeout");
        else PartyResult(m);
    }

    /// <summary>Standings: score (plus the perfect bonus) first, speedrun by finish time; team rows by captain.</summary>
    void PartyResult(Match m)
    {
        m.Phase = "over";
        m.Epoch++;
        bool speedrun = (string?)m.Settings?["win_condition"] == "speedrun";
        var sides = m.TeamMode
            ? m.Entries.GroupBy(e => e.Team).Select(g => (Lead: g.FirstOrDefault(e => e.Captain) ?? g.First(), All: g.ToList()))
            : m.Entries.Select(e => (Lead: e, All: new List<Entry> { e }));
        var rows = sides.Select(s => new
        {
            s.Lead, s.All, Total = s.Lead.Score + Perfect(m, s.Lead), Tie = Tiebreak(m, s.Lead),
            Finish = s.Lead.Finished ? s.Lead.FinishMs : long.MaxValue,
        }).ToList();
        rows = (speedrun
            ? rows.OrderByDescending(r => r.Lead.Finished).ThenBy(r => r.Finish).ThenByDescending(r => r.Total)
            : rows.OrderByDescending(r => r.Total).ThenByDescending(r => r.Tie).ThenBy(r => r.Finish)).ToList();
        var standings = new JArray();
        for (int i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            standings.Add(JObject.FromObject(new
            {
                place = i + 1, steam_id = r.Lead.P.SteamId, name = m.TeamMode ? "Team " + TeamNames[(r.Lead.Team ?? 0) % TeamNames.Length] : r.Lead.P.Name,
                score = r.Lead.Score, deaths = r.All.Sum(e => e.Deaths), status = r.Lead.Status, team = r.Lead.Team,
                tiebreak = r.Tie, finish_ms = r.Lead.Finished ? r.Lead.FinishMs : (long?)null, completed = r.Lead.Finished,
                perfect_bonus = Perfect(m, r.Lead), members = m.TeamMode ? r.All.Select(e => e.P.Name).ToList() : new List<string>(),
            }));
            foreach (var e in r.All)
            {
                e.P.Games++;
                if (i == 0) e.P.Wins++;
                if (m.Room?.Find(e.P) is Member mem) { mem.LastPlace = i + 1; mem.LastScore = r.Lead.Score; }
            }
        }
        var to = m.Humans.Concat(m.Watchers).Concat(m.Room?.Members.Select(x => x.P) ?? new Player[0]).Distinct().ToList();
        foreach (var p in to) Send(p, "party_result", new { match_id = m.Id, standings, team_palette = Palette(m.Room?.TeamCount ?? 2) });
        foreach (var p in m.Humans) if (p.Match == m) p.Match = null;
        m.Watchers.Clear();
        var room = m.Room;
        if (room == null) return;
        if (room.Members.Count == 0) { Rooms.Remove(room.Code); return; }
        PushState(room);
        QuickCheck(room);
    }

    // ---- after a 1v1 ------------------------------------------------------------------------

    void Rematch(Player p, JObject msg)
    {
        var m = p.LastMatch;
        var e = m?.E(p);
        var o = e == null ? null : m!.Other(e);
        if (m == null || e == null || o == null)
        {
            Send(p, "rematch_status", new { you = false, opponent = false, available = false });
            return;
        }
        e.Rematch = (bool?)msg["on"] == true;
        bool available = !o.P.Bot && o.P.IsOnline && o.P.LastMatch == m && !Busy(o.P) && !Busy(p);
        if (available && e.Rematch && o.Rematch)
        {
            p.LastMatch = o.P.LastMatch = null;
            StartDuel(m.Kind, o.P, p, m.Options);
            return;
        }
        Send(p, "rematch_status", new { you = e.Rematch, opponent = o.Rematch, available });
        Send(o.P, "rematch_status", new { you = o.Rematch, opponent = e.Rematch, available });
    }

    /// <summary>The player moved on: the opponent's rematch is no longer available.</summary>
    void DropRematch(Player p)
    {
        var m = p.LastMatch;
        p.LastMatch = null;
        var e = m?.E(p);
        var o = e == null ? null : m!.Other(e);
        if (o != null && o.P.LastMatch == m) Send(o.P, "rematch_status", new { you = o.Rematch, opponent = false, available = false });
    }

    /// <summary>1v1: both vote within the window, then both restart on a new seed.</summary>
    void SeedReroll(Player p, JObject msg)
    {
        var e = Run(p);
        var m = p.Match;
        if (e == null || m == null || !m.Duel || m.Settings == null || m.Phase == "setup") return;
        if (m.SeedRerollsLeft <= 0) { Error(p, "No seed rerolls left."); return; }
        var o = m.Other(e)!;
        e.SeedVote = DateTime.UtcNow;
        double window = 60 * TimeScale;
        if (!o.P.Bot && (DateTime.UtcNow - o.SeedVote).TotalSeconds > window)
        {
            Send(p, "seed_reroll_vote", new { name = o.P.Name, mine = true, timeout_ms = Ms(60000) });
            Send(o.P, "seed_reroll_vote", new { name = p.Name, mine = false, timeout_ms = Ms(60000) });
            return;
        }
        m.SeedRerollsLeft--;
        m.Settings["seed"] = _rng.Next(1, 100000000);
        m.Phase = "loading";
        m.Epoch++;
        foreach (var x in m.Entries)
        {
            x.Deaths = 0; x.Score = x.FinalScore = x.FinishMs = 0; x.Hp = 100;
            x.Finished = x.Eliminated = x.Hurt = false;
            x.Ready = x.P.Bot;
            x.SeedVote = DateTime.MinValue;
        }
        foreach (var x in m.Humans) Send(x, "seed_rerolled", new { settings = m.Settings, rerolls_left = m.SeedRerollsLeft });
    }

    // ---- augments ---------------------------------------------------------------------------

    /// <summary>Three augments not yet taken; three rounds, each after the last pick.</summary>
    void Offer(Match m, Entry e, int round)
    {
        var choices = Augments.Where(a => !e.Augments.Contains(a)).OrderBy(_ => _rng.Next()).Take(3).ToList();
        e.Offer = choices;
        e.Round = round;
        double showIn = round == 0 ? 3 : 0;
        Send(e.P, "augment_offer", new { match_id = m.Id, round, choices, timeout_ms = Ms(30000), show_in_ms = Ms(showIn * 1000) });
        After(30 + showIn + 2, () => { if (!m.Over && e.Offer == choices) Picked(m, e, choices[0]); });
    }

    void AugmentPick(Player p, JObject msg)
    {
        var m = p.Match;
        var e = m?.E(p);
        if (m == null || e?.Offer == null || (string?)msg["match_id"] != m.Id || (int?)msg["round"] != e.Round) return;
        string id = (string?)msg["id"] ?? "";
        if (!e.Offer.Contains(id)) { Error(p, "That augment was not offered."); return; }
        Picked(m, e, id);
    }

    void Picked(Match m, Entry e, string id)
    {
        e.Augments.Add(id);
        e.Offer = null;
        Send(e.P, "augment_picked", new { match_id = m.Id, round = e.Round, id, selected = e.Augments });
        if (e.Augments.Count < 3 && !e.Done) Offer(m, e, e.Round + 1);
    }
}
