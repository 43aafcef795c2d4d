// Stand-in for the plug-in's backend: starting 1v1 and party matches and their setup steps
// (moon roll and votes or moon choice, tool bans, event roll), then the start with settings.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace LCF.Server;

/// <summary>The rules and votes of a match's setup.</summary>
public class SetupState
{
    public string MoonMode = "random", Moon = "", Step = "";
    public int RerollsLeft = 2, BanCount = 1, EventCount = 1, Token;
    public bool Secret, Protect;
    public string Event = "roll";
    public string? EventDetail;
    public List<string> FixedBans = new List<string>();
    public Dictionary<Player, bool> MoonVotes = new Dictionary<Player, bool>();
    public Dictionary<Player, string> MoonChoices = new Dictionary<Player, string>();
    public Dictionary<Player, (string? Tool, bool Locked)> Bans = new Dictionary<Player, (string?, bool)>();
    public List<string> BanTools = new List<string>(), Banned = new List<string>();
    public List<JObject> Events = new List<JObject>();
}

public partial class LcfServer
{
    const int VoteMs = 20000, BanMs = 30000;

    /// <summary>A wait in milliseconds as the client is told it (scaled like every wait).</summary>
    internal long Ms(double ms) => (long)(ms * TimeScale);

    internal void StartDuel(string kind, Player a, Player b, JObject? roomOptions)
    {
        var m = new Match { Id = NewId(), Kind = kind, Duel = true, Options = roomOptions ?? new JObject() };
        foreach (var p in new[] { a, b })
        {
            m.Entries.Add(new Entry { P = p, Ready = p.Bot });
            if (p.Bot) continue;
            DropRematch(p);
            p.Match = m;
        }
        // Ranked lives follow the lower rank: boss and above get 2, everyone else 3.
        int lower = m.Entries.Min(e => Array.FindIndex(Ranks, r => r.Id == RankOf(e.P)));
        m.Lives = kind == "ranked" && lower >= 4 ? 2 : 3;
        var o = m.Options;
        string moon = (string?)o["moon"] ?? "roll";
        m.Setup = new SetupState
        {
            MoonMode = moon == "roll" ? "random" : moon, RerollsLeft = (int?)o["rerolls"] ?? 2,
            BanCount = (bool?)o["bans"] == false ? 0 : 1, Secret = (bool?)o["secret_vote"] == true,
            Event = (string?)o["event"] ?? "roll", EventDetail = (string?)o["event_detail"], Protect = kind == "ranked",
        };
        Matches[m.Id] = m;
        foreach (var e in m.Entries.Where(x => !x.P.Bot))
            Send(e.P, "match_found", new { match_id = m.Id, kind, you = Profile(e.P), opponent = Profile(m.Other(e)!.P), delay_ms = Ms(3500) });
        After(4, () => { if (!m.Over) MoonStep(m); });
    }

    internal void StartParty(Room r)
    {
        var o = r.Options;
        bool teams = r.Kind == "custom" && (bool?)o["teams"] == true;
        var m = new Match
        {
            Id = NewId(), Kind = r.Kind, Party = true, Room = r, TeamMode = teams,
            Options = (JObject)o.DeepClone(), Lives = (int?)o["lives"] ?? 3,
        };
        var players = r.Playing.ToList();
        if (teams)
        {
            // Players without a team join the smallest; each team with players has a captain.
            foreach (var x in players.Where(x => x.Team == null))
                x.Team = Enumerable.Range(0, r.TeamCount).OrderBy(t => players.Count(y => y.Team == t)).First();
            foreach (var t in players.Select(x => x.Team).Distinct().ToList())
                if (!players.Any(x => x.Team == t && x.Captain)) players.First(x => x.Team == t).Captain = true;
            foreach (var t in players.Select(x => x.Team!.Value).Distinct())
                m.TeamRespawns[t] = (bool?)o["team_respawn"] == true ? m.Lives : 0;
        }
        foreach (var x in players)
        {
            m.Entries.Add(new Entry { P = x.P, Team = teams ? x.Team : null, Captain = teams && x.Captain });
            DropRematch(x.P);
            x.P.Match = m;
        }
        m.SetupSpectators = r.Members.Where(x => x.Spectator).Select(x => x.P).ToList();
        m.Setup = new SetupState
        {
            MoonMode = (string?)o["moon"] ?? "random", RerollsLeft = (int?)o["rerolls"] ?? 2,
            BanCount = (int?)o["ban_count"] ?? 2, Secret = (bool?)o["secret_vote"] == true,
            Protect = (bool?)o["essential_tool_protection"] == true, Event = (string?)o["event"] ?? "roll",
            EventDetail = (string?)o["event_detail"], EventCount = (int?)o["event_count"] ?? 1,
            FixedBans = (o["banned"] as JArray)?.Select(x => (string?)x).OfType<string>().Where(Tools.Contains).ToList() ?? new List<string>(),
        };
        Matches[m.Id] = m;
        r.Match = m;
        r.StartAt = null;
        r.Countdown++;
        int sides = teams ? m.TeamRespawns.Count : m.Entries.Count;
        int versusMs = sides == 2 ? 4000 : 0;
        var profiles = m.Entries.Select(x => Profile(x.P)).ToList();
        foreach (var x in r.Members)
            Send(x.P, "party_setup", new
            {
                match_id = m.Id, kind = m.Kind, players = profiles, spectator = x.Spectator, lives = m.Lives,
                ban_count = m.Setup.BanCount, captains = m.Entries.Where(e => e.Captain).Select(e => e.P.SteamId),
                team_palette = Palette(r.TeamCount), teams = TeamsOf(m), versus_ms = Ms(versusMs),
            });
        PushState(r);
        After(versusMs / 1000.0 + 0.5, () => { if (!m.Over) MoonStep(m); });
    }

    JArray TeamsOf(Match m) => new JArray(m.Entries.Where(e => e.Team != null).GroupBy(e => e.Team!.Value)
        .Select(g => JObject.FromObject(new
        {
            team = g.Key, captain = g.FirstOrDefault(e => e.Captain)?.P.SteamId, members = g.Select(e => e.P.SteamId),
        })));

    /// <summary>Everyone who sees the setup: the players and the room's spectators.</summary>
    IEnumerable<Player> Audience(Match m) =>
        m.Humans.Concat(m.SetupSpectators.Where(p => p.Room == m.Room)).Distinct().ToList();

    /// <summary>Who votes: the captains in team mode, else every player still in.</summary>
    List<Player> Voters(Match m) => m.Entries.Where(e => !e.P.Bot && !e.Forfeit && (!m.TeamMode || e.Captain))
        .Select(e => e.P).ToList();

    void ToAll(Match m, string t, object body)
    {
        foreach (var p in Audience(m)) Send(p, t, body);
    }

    /// <summary>Runs the step later unless the match moved on in the meantime.</summary>
    void Later(Match m, double seconds, Action step)
    {
        int token = m.Setup!.Token;
        After(seconds, () => { if (!m.Over && m.Setup.Token == token) step(); });
    }

    SetupState? Step(Player p, string step)
    {
        var s = p.Match?.Setup;
        if (p.Match == null || p.Match.Over || s == null || s.Step != step || !Voters(p.Match).Contains(p)) return null;
        return s;
    }

    void MoonStep(Match m)
    {
        var s = m.Setup!;
        s.Token++;
        s.Step = "moon";
        s.MoonVotes.Clear();
        if (s.MoonMode == "vote")
        {
            ToAll(m, "moon_rolled", new { moon = "vote", pool = Moons, rerolls_left = 0, can_vote = false, vote_timeout_ms = 0, @fixed = true });
            Later(m, 2.5, () => ChoicePhase(m));
        }
        else if (Moons.Contains(s.MoonMode))
        {
            s.Moon = s.MoonMode;
            ToAll(m, "moon_rolled", new { moon = s.Moon, pool = Moons, rerolls_left = 0, can_vote = false, vote_timeout_ms = 0, @fixed = true });
            Later(m, 2, () => MoonFinal(m));
        }
        else RollMoon(m);
    }

    void RollMoon(Match m)
    {
        var s = m.Setup!;
        s.Token++;
        s.MoonVotes.Clear();
        s.Moon = Pick(Moons.Where(x => x != s.Moon).ToList());
        bool canVote = s.RerollsLeft > 0 && Voters(m).Count > 0;
        ToAll(m, "moon_rolled", new
        {
            moon = s.Moon, pool = Moons, rerolls_left = s.RerollsLeft, can_vote = canVote,
            vote_timeout_ms = Ms(VoteMs), @fixed = false,
        });
        if (canVote) Later(m, 3.6 + VoteMs / 1000.0, () => ResolveMoon(m));
        else Later(m, 4, () => MoonFinal(m));
    }

    void VoteMoon(Player p, JObject msg)
    {
        var s = Step(p, "moon");
        if (s == null || s.MoonVotes.ContainsKey(p)) return;
        var m = p.Match!;
        s.MoonVotes[p] = (bool?)msg["reroll"] == true;
        var voters = Voters(m);
        foreach (var a in Audience(m))
        {
            bool? you = s.MoonVotes.TryGetValue(a, out bool v) ? v : (bool?)null;
            if (m.Duel)
                Send(a, "moon_vote_status", new { you, opponent_voted = voters.Any(x => x != a && s.MoonVotes.ContainsKey(x)) });
            else
                Send(a, "moon_vote_status", new
                {
                    you, opponent_voted = false, voted = s.MoonVotes.Count, total = voters.Count,
                    votes = voters.Select(x => new
                    {
                        steam_id = x.SteamId, name = x.Name, team = m.E(x)?.Team,
                        vote = s.MoonVotes.TryGetValue(x, out bool w) ? w : (bool?)null,
                    }),
                });
        }
        if (voters.All(s.MoonVotes.ContainsKey)) ResolveMoon(m);
    }

    /// <summary>1v1: both must vote reroll; party: more than half of the voters.</summary>
    void ResolveMoon(Match m)
    {
        var s = m.Setup!;
        var voters = Voters(m);
        int rerolls = voters.Count(v => s.MoonVotes.TryGetValue(v, out bool r) && r);
        bool reroll = m.Duel ? voters.Count > 0 && rerolls == voters.Count : rerolls * 2 > voters.Count;
        if (reroll && s.RerollsLeft > 0)
        {
            s.RerollsLeft--;
            RollMoon(m);
        }
        else MoonFinal(m);
    }

    void MoonFinal(Match m)
    {
        var s = m.Setup!;
        s.Token++;
        s.Step = "";
        ToAll(m, "moon_final", new { moon = s.Moon });
        Later(m, 1.5, () => BanStep(m));
    }

    void ChoicePhase(Match m)
    {
        var s = m.Setup!;
        s.Token++;
        s.Step = "choice";
        s.MoonChoices.Clear();
        ToAll(m, "moon_choice_phase", new { pool = Moons, timeout_ms = Ms(VoteMs) });
        Later(m, VoteMs / 1000.0, () => ResolveChoice(m));
    }

    object ChoiceVotes(Match m) => Voters(m).Select(x => new
    {
        steam_id = x.SteamId, name = x.Name, team = m.E(x)?.Team,
        moon = m.Setup!.MoonChoices.TryGetValue(x, out var c) ? c : null,
    }).ToList();

    void ChooseMoon(Player p, JObject msg)
    {
        var s = Step(p, "choice");
        string moon = (string?)msg["moon"] ?? "";
        if (s == null || s.MoonChoices.ContainsKey(p) || !Moons.Contains(moon)) return;
        var m = p.Match!;
        s.MoonChoices[p] = moon;
        ToAll(m, "moon_choice_status", new { votes = ChoiceVotes(m) });
        if (Voters(m).All(s.MoonChoices.ContainsKey)) ResolveChoice(m);
    }

    /// <summary>Most votes wins; tied moons are drawn at random.</summary>
    void ResolveChoice(Match m)
    {
        var s = m.Setup!;
        s.Token++;
        s.Step = "";
        var counts = s.MoonChoices.Values.GroupBy(x => x).ToDictionary(g => g.Key, g => g.Count());
        var top = counts.Count == 0 ? Moons.ToList() : counts.Where(c => c.Value == counts.Values.Max()).Select(c => c.Key).ToList();
        s.Moon = Pick(top);
        var tie = counts.Count > 0 && top.Count > 1 ? top : new List<string>();
        ToAll(m, "moon_choice_result", new { moon = s.Moon, tie, votes = ChoiceVotes(m) });
        Later(m, tie.Count > 0 ? 4.5 : 2.5, () => BanStep(m));
    }

    void BanStep(Match m)
    {
        var s = m.Setup!;
        s.Token++;
        s.Bans.Clear();
        s.Banned = new List<string>(s.FixedBans);
        if (s.BanCount <= 0) { EventStep(m); return; }
        s.Step = "bans";
        s.BanTools = Tools.Where(t => !(s.Protect && Protected.Contains(t))).ToList();
        ToAll(m, "ban_phase", new { tools = s.BanTools, timeout_ms = Ms(BanMs), secret_vote = s.Secret });
        Later(m, BanMs / 1000.0 + 0.5, () => ResolveBans(m));
    }

    void BanPick(Player p, JObject msg, bool lockIn)
    {
        var s = Step(p, "bans");
        if (s == null || (s.Bans.TryGetValue(p, out var had) && had.Locked)) return;
        string? tool = (string?)msg["tool"];
        if (tool != null && !s.BanTools.Contains(tool)) { Error(p, "That tool cannot be banned."); return; }
        var m = p.Match!;
        s.Bans[p] = (tool, lockIn);
        var voters = Voters(m);
        foreach (var a in Audience(m))
        {
            if (m.Duel)
                Send(a, "ban_status", new { opponent_picked = voters.Any(x => x != a && s.Bans.TryGetValue(x, out var b) && b.Locked) });
            else
                Send(a, "ban_status", new
                {
                    opponent_picked = false, picked = s.Bans.Count(b => b.Value.Locked), total = voters.Count,
                    picks = Picks(m, s.Secret),
                });
        }
        if (voters.All(v => s.Bans.TryGetValue(v, out var b) && b.Locked)) ResolveBans(m);
    }

    object Picks(Match m, bool secret) => Voters(m).Select(x =>
    {
        bool has = m.Setup!.Bans.TryGetValue(x, out var b);
        return new
        {
            steam_id = x.SteamId, name = x.Name, team = m.E(x)?.Team,
            state = !has ? "choosing" : b.Locked ? "locked" : "selected", tool = secret || !has ? null : b.Tool,
        };
    }).ToList();

    /// <summary>1v1: both picks are banned. Party: the ban_count most voted, ties drawn at random.</summary>
    void ResolveBans(Match m)
    {
        var s = m.Setup!;
        s.Token++;
        s.Step = "";
        var voters = Voters(m);
        string? ToolOf(Player p) => s.Bans.TryGetValue(p, out var b) ? b.Tool : null;
        if (m.Duel)
        {
            s.Banned.AddRange(voters.Select(ToolOf).OfType<string>());
            s.Banned = s.Banned.Distinct().ToList();
            foreach (var e in m.Entries.Where(x => !x.P.Bot))
                Send(e.P, "bans_revealed", new
                {
                    your_ban = ToolOf(e.P), opponent_ban = ToolOf(m.Other(e)!.P), banned = s.Banned,
                    tally = (object?)null, tie = (object?)null, picks = (object?)null,
                });
        }
        else
        {
            var tally = voters.Select(ToolOf).OfType<string>().GroupBy(t => t)
                .Select(g => new { tool = g.Key, votes = g.Count() }).OrderByDescending(x => x.votes).ToList();
            var chosen = new List<string>();
            var tie = new List<string>();
            foreach (var level in tally.GroupBy(x => x.votes).OrderByDescending(g => g.Key))
            {
                int room = s.BanCount - chosen.Count;
                if (room <= 0) break;
                var tools = level.Select(x => x.tool).ToList();
                if (tools.Count > room)
                {
                    tie = tools;
                    tools = tools.OrderBy(_ => _rng.Next()).Take(room).ToList();
                }
                chosen.AddRange(tools);
            }
            s.Banned = s.Banned.Concat(chosen).Distinct().ToList();
            var picks = Picks(m, false);
            foreach (var a in Audience(m))
                Send(a, "bans_revealed", new { your_ban = ToolOf(a), opponent_ban = (string?)null, banned = s.Banned, tally, tie, picks });
        }
        Later(m, 1.5 + 0.6 * s.Banned.Count, () => EventStep(m));
    }

    static JObject Ev(string kind, string? detail, Random rnd)
    {
        string[] details = kind switch
        {
            "weather" => new[] { "rainy", "stormy", "flooded", "eclipsed" },
            "infestation" => new[] { "hoarding_bug", "nutcracker" },
            "gold_rush" => new[] { "gold_bar", "cash_register" },
            _ => new string[0],
        };
        if (detail == null && details.Length > 0) detail = details[rnd.Next(details.Length)];
        return new JObject { ["kind"] = kind, ["detail"] = detail };
    }

    /// <summary>Events the roll may give on this moon for these players' game version.</summary>
    List<string> EventPool(string moon, int version) => EventKinds.Where(k =>
        !HiddenEvents().Contains(k) && (version <= 0 || version >= EventMinVersion(k))
        && (k != "outside_meta" || (MoonInfo.TryGetValue(moon, out bool ok) && ok))).ToList();

    void EventStep(Match m)
    {
        var s = m.Setup!;
        s.Token++;
        s.Step = "event";
        var versions = m.Humans.Select(p => p.GameVersion).Where(v => v > 0).ToList();
        var pool = EventPool(s.Moon, versions.Count > 0 ? versions.Min() : 0);
        bool fixedEvent = s.Event != "roll";
        JObject? ev = null;
        var extra = new List<JObject>();
        if (EventKinds.Contains(s.Event)) ev = Ev(s.Event, s.EventDetail, _rng);
        else if (s.Event == "roll")
        {
            if (pool.Count > 0 && _rng.NextDouble() < EventChance) ev = Ev(Pick(pool), null, _rng);
            for (int i = 1; i < s.EventCount; i++)
            {
                var rest = pool.Where(k => (string?)ev?["kind"] != k && !extra.Any(x => (string?)x["kind"] == k)).ToList();
                if (rest.Count > 0 && _rng.NextDouble() < EventChance) extra.Add(Ev(Pick(rest), null, _rng));
            }
        }
        s.Events = new[] { ev }.OfType<JObject>().Concat(extra).ToList();
        ToAll(m, "event_rolled", new { triggered = ev != null, @event = ev, pool, @fixed = fixedEvent, extra });
        Later(m, (fixedEvent ? 2 : ev != null ? 5.5 : 2.5) + 2.8 * extra.Count, () => BeginGame(m));
    }

    /// <summary>GameSettings: the setup's moon, bans and events, the room's rules, a fresh seed.</summary>
    internal JObject Settings(int seed, string moon, List<JObject> events, List<string> banned, JObject? options, int lives)
    {
        var o = JObject.FromObject(new
        {
            mode = "", seed, moon, @event = events.FirstOrDefault(), events, perfect = false,
            instant_takeoff = false, instant_landing = false, no_enemy_cap = false, banned,
            weather = (string?)events.FirstOrDefault(e => (string?)e["kind"] == "weather")?["detail"] ?? "mild",
            death_penalty = 10, wipe = true, win_condition = "value", target_pct = 20, spawn_mult = 1.0,
            min_inside = -1, invincible_enemies = true, start_alert = "", lives, start_alert_color = "#fdac0d",
        });
        if (options != null)
            foreach (var key in new[] { "mode", "perfect", "instant_takeoff", "instant_landing", "no_enemy_cap", "death_penalty",
                         "wipe", "win_condition", "target_pct", "spawn_mult", "min_inside", "invincible_enemies",
                         "start_alert", "start_alert_color" })
                if (options[key] is JToken v && v.Type != JTokenType.Null) o[key] = v.DeepClone();
        return o;
    }

    void BeginGame(Match m)
    {
        var s = m.Setup!;
        s.Token++;
        s.Step = "";
        m.Settings = Settings(_rng.Next(1, 100000000), s.Moon, s.Events, s.Banned, m.Party ? m.Options : null, m.Lives);
        m.Phase = "loading";
        if (m.Duel)
        {
            foreach (var p in m.Humans) Send(p, "game_start", new { settings = m.Settings });
            return;
        }
        var start = new
        {
            match_id = m.Id, kind = m.Kind, players = m.Entries.Select(e => Profile(e.P)), lives = m.Lives,
            settings = m.Settings, teams = TeamsOf(m), team_respawn = (bool?)m.Options["team_respawn"] == true,
            score_mode = (string?)m.Options["score_mode"] ?? "ship_cruiser",
            respawn_pool = m.TeamRespawns.Count > 0 ? m.TeamRespawns.Values.First() : 0,
            team_palette = Palette(m.Room?.TeamCount ?? 2),
        };
        foreach (var p in m.Humans) Send(p, "party_start", start);
        // Room spectators who watched the setup now watch the game.
        var info = WatchInfo(m);
        foreach (var p in m.SetupSpectators.Where(p => p.Room == m.Room))
        {
            m.Watchers.Add(p);
            Send(p, "party_watch", info);
        }
        if (m.Watchers.Count > 0) PushWatchers(m);
        if (m.Room != null) PushState(m.Room);
    }
}
