// Stand-in for the plug-in's backend: the daily challenge (today's settings from the date, runs,
// boards, pace, result), the leaderboard and profiles of the players seen, and badges.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace LCF.Server;

/// <summary>One daily challenge attempt.</summary>
public class DailyRun
{
    public Player P = null!;
    public string Day = "", MatchId = "";
    public long Score;
    public bool First, Listed, Done;
    public int GameVersion;
}

public partial class LcfServer
{
    /// <summary>Every daily attempt, all days.</summary>
    public List<DailyRun> DailyRuns { get; } = new List<DailyRun>();

    public static readonly (long Id, string Name, string Description, string Prefix, string[] Colors)[] Badges =
    {
        (1, "Developer", "Works on LCF.", "DEV", new[] { "#ff3b1f", "#fdac0d" }),
        (2, "Youtuber", "Makes videos about LCF.", "YT", new[] { "#ff0000", "#ffe3c4" }),
        (3, "Beta tester", "Played LCF before its release.", "BETA", new[] { "#34c759", "#0a84ff" }),
        (4, "First win", "Won a match.", "WIN", new[] { "#ffd34d" }),
        (5, "Daily runner", "Finished a daily challenge run.", "DAILY", new[] { "#fdac0d" }),
        (6, "Room host", "Opened a room.", "HOST", new[] { "#5e5ce6" }),
    };

    internal bool Owns(Player p, long id) => p.Granted.Contains(id) || id switch
    {
        1 => Developers.Contains(p.SteamId),
        4 => p.Wins > 0,
        5 => p.DailyDone,
        6 => p.HostedRoom,
        _ => false,
    };

    /// <summary>The worn badge's prefix; -1 is the rank emblem.</summary>
    internal object? Prefix(Player p)
    {
        long? worn = p.Worn.Length > 0 ? p.Worn[0] : null;
        if (worn == -1) return new { text = RankOf(p).ToUpperInvariant(), rank = RankOf(p), colors = new string[0] };
        var b = Badges.FirstOrDefault(x => x.Id == worn);
        return worn == null || b.Id == 0 ? null : new { text = b.Prefix, rank = (string?)null, colors = b.Colors };
    }

    void MyBadges(Player p)
    {
        var badges = Badges.Select(b => new
        {
            id = b.Id, name = b.Name, description = b.Description, image = $"/api/badges/{b.Id}/image?v=1",
            owned = Owns(p, b.Id), prefix = new { text = b.Prefix, rank = (string?)null, colors = b.Colors },
        });
        Send(p, "my_badges", new { badges, worn = p.Worn, prefix = Prefix(p) });
    }

    void EquipBadge(Player p, JObject m)
    {
        int slot = Math.Max(0, Math.Min(p.Worn.Length - 1, (int?)m["slot"] ?? 0));
        long? id = (long?)m["id"];
        if (id != null && id != -1 && !Owns(p, id.Value)) { Error(p, "You do not own that badge."); return; }
        p.Worn[slot] = id;
        MyBadges(p);
        if (p.Room != null && p.Room.Party) PushState(p.Room);
    }

    void GetProfile(Player p, JObject m)
    {
        if (Players.TryGetValue((string?)m["steam_id"] ?? "", out var who)) Send(p, "player_profile", new { profile = Profile(who) });
        else Error(p, "Unknown player.");
    }

    void Leaderboard(Player p, JObject m)
    {
        var ladder = Ladder();
        int limit = Math.Max(1, Math.Min(100, (int?)m["limit"] ?? 100));
        var entries = ladder.Take(limit).Select((x, i) => new
        {
            position = i + 1, steam_id = x.SteamId, name = x.Name, tr = x.Tr, glicko = x.Tr + 500, rd = Rd(x),
            rating_hidden = false, rank = RankOf(x), games = x.Games, wins = x.Wins, worn = x.Worn, daily = DailyStat(x),
        });
        Send(p, "leaderboard", new { entries, total = ladder.Count });
    }

    // ---- daily ------------------------------------------------------------------------------

    /// <summary>The daily challenge's clock (UTC); a test moves it to another day or minute.</summary>
    public Func<DateTime> DailyClock { get; set; } = () => DateTime.UtcNow;

    string Today() => DailyClock().ToString("yyyy-MM-dd");

    /// <summary>The same for everyone on a day: drawn from a generator seeded by the date.</summary>
    JObject DailySettings(string day)
    {
        var rnd = new Random(int.Parse(day.Replace("-", "")));
        string moon = Moons[rnd.Next(Moons.Length)];
        int seed = rnd.Next(1, 100000000);
        var kinds = EventKinds.Where(k => !HiddenEvents().Contains(k) && k != "outside_meta").OrderBy(_ => rnd.Next()).Take(rnd.Next(0, 3));
        var events = kinds.Select(k => Ev(k, null, rnd)).ToList();
        var banned = Tools.Where(t => !Protected.Contains(t)).OrderBy(_ => rnd.Next()).Take(rnd.Next(1, 3)).ToList();
        var s = Settings(seed, moon, events, banned, null, 3);
        s["start_alert"] = "DAILY CHALLENGE";
        return s;
    }

    /// <summary>First-play board (each player's first listed run) or best board (each player's best).</summary>
    List<DailyRun> Board(string day, bool first)
    {
        var runs = DailyRuns.Where(r => r.Day == day && r.Done && r.Listed && (!first || r.First));
        return runs.GroupBy(r => r.P).Select(g => g.OrderByDescending(r => r.Score).First())
            .OrderByDescending(r => r.Score).ToList();
    }

    static object Rows(List<DailyRun> board) => board.Select((r, i) => new
    {
        place = i + 1, steam_id = r.P.SteamId, name = r.P.Name, game_version = r.GameVersion, score = r.Score,
    }).ToList();

    internal object? DailyStat(Player p)
    {
        var board = Board(Today(), true);
        int i = board.FindIndex(r => r.P == p);
        return i < 0 ? null : new { score = board[i].Score, place = i + 1, total = board.Count };
    }

    bool Locked => DailyClock().TimeOfDay < TimeSpan.FromMinutes(1);

    void DailyInfo(Player p, JObject m)
    {
        string day = Today();
        var mine = DailyRuns.Where(r => r.Day == day && r.P == p).ToList();
        var listed = mine.Where(r => r.Done && r.Listed).ToList();
        var firstRun = listed.FirstOrDefault(r => r.First);
        Send(p, "daily_info", new
        {
            settings = DailySettings(day), day,
            ends_in = (long)(DailyClock().Date.AddDays(1) - DailyClock()).TotalSeconds, locked = Locked,
            my_first = firstRun?.Score, my_best = listed.Count > 0 ? listed.Max(r => r.Score) : (long?)null,
            my_runs = mine.Count, players = DailyRuns.Where(r => r.Day == day).Select(r => r.P).Distinct().Count(),
            first_used = mine.Any(r => r.First), first = Rows(Board(day, true)), best = Rows(Board(day, false)),
            seen = p.SeenDay == day,
        });
    }

    void DailySeen(Player p, JObject m) => p.SeenDay = Today();

    void DailyStart(Player p, JObject msg)
    {
        if (Locked) { Error(p, "The new daily challenge opens at 00:01 UTC."); return; }
        if (Busy(p)) { Error(p, "Leave your current game first."); return; }
        string day = Today();
        bool first = !DailyRuns.Any(r => r.Day == day && r.P == p);
        var m = new Match { Id = NewId(), Kind = "daily", Daily = true, Lives = 3, DailyDay = day, DailyFirst = first };
        m.Entries.Add(new Entry { P = p });
        m.Settings = DailySettings(day);
        m.Phase = "loading";
        Matches[m.Id] = m;
        DailyRuns.Add(new DailyRun { P = p, Day = day, MatchId = m.Id, First = first, GameVersion = p.GameVersion });
        DropRematch(p);
        p.Match = m;
        Send(p, "daily_go", new { match_id = m.Id, lives = m.Lives, day, first });
        Send(p, "game_start", new { settings = m.Settings });
    }

    void DailyPace(Player p, JObject msg)
    {
        var m = p.Match;
        if (m == null || !m.Daily || (string?)msg["match_id"] != m.Id) return;
        var entries = Board(m.DailyDay!, m.DailyFirst).Where(r => r.P != p)
            .Select(r => new { steam_id = r.P.SteamId, name = r.P.Name, score = r.Score }).ToList();
        Send(p, "daily_pace", new { match_id = m.Id, day = m.DailyDay, first = m.DailyFirst, entries });
    }

    /// <summary>A run ends: only a finished run scores; mods that are not approved leave it unlisted.</summary>
    void DailyEnd(Match m, Entry e, string reason)
    {
        if (m.Over) return;
        m.Phase = "over";
        m.Epoch++;
        var p = e.P;
        if (p.Match == m) p.Match = null;
        var run = DailyRuns.First(r => r.MatchId == m.Id);
        run.Score = reason == "finished" || reason == "timeout" ? e.Score : 0;
        run.Done = true;
        run.Listed = p.IntegrityOk;
        if (run.Score > 0) p.DailyDone = true;
        var first = Board(run.Day, true);
        var best = Board(run.Day, false);
        int place = first.IndexOf(run), bestPlace = best.FindIndex(r => r.P == p);
        Send(p, "daily_result", new
        {
            score = run.Score, first = run.First, place = run.First && place >= 0 ? place + 1 : (int?)null,
            best_place = bestPlace >= 0 ? bestPlace + 1 : (int?)null, best = bestPlace >= 0 ? best[bestPlace].Score : run.Score,
            total = first.Count, reason,
            unlisted_reason = run.Listed ? null : "Your mods are not approved, so this run is not listed.",
        });
    }
}
