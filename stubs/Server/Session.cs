// Stand-in for the plug-in's backend: hello/welcome with the integrity judgement, reconnects and
// the lobby counters.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace LCF.Server;

public partial class LcfServer
{
    void Hello(Conn c, JObject m)
    {
        string id = ((string?)m["steam_id"] ?? "").Trim();
        if (!ulong.TryParse(id, out ulong sid) || sid == 0)
        {
            c.Out(Msg("error", new { message = "A Steam id is required." }).ToString(Newtonsoft.Json.Formatting.None));
            return;
        }
        var p = PlayerOf(id);
        string name = ((string?)m["name"] ?? "").Trim();
        if (name.Length > 0) p.Name = name;
        if (p.Conn != null && p.Conn != c)
        {
            // A second login replaces the first connection.
            var old = p.Conn;
            old.P = null;
            p.Conn = null;
            old.Drop();
        }
        if (c.P != null && c.P != p) Closed(c);
        p.Conn = c;
        c.P = p;
        p.GameVersion = (int?)m["game_version"] ?? 0;
        p.LastSeen = DateTime.UtcNow;
        Judge(p, m["integrity"] as JObject);
        long? shutdownIn = RestartAt.HasValue ? (long)Math.Max(0, (RestartAt.Value - DateTime.UtcNow).TotalSeconds) : (long?)null;
        Send(p, "welcome", new
        {
            profile = Profile(p), moons = Moons, integrity_ok = p.IntegrityOk, ranked_version = RankedVersion,
            hidden_events = HiddenEvents(), integrity_issues = p.Issues, protocol = Protocol, shutdown_in = shutdownIn,
        });
        Resume(p);
    }

    /// <summary>Approved when every plugin in the report is the plug-in itself or on the allow-list.</summary>
    void Judge(Player p, JObject? report)
    {
        var issues = new List<string>();
        if (report == null) issues.Add("no integrity report");
        else
        {
            var others = (report["plugins"] as JArray ?? new JArray())
                .Select(x => ((string?)x ?? "").Split('@')[0])
                .Where(g => !AllowedPlugins.Contains(g)).Distinct().ToList();
            if (others.Count > 0) issues.Add("other mods loaded: " + string.Join(", ", others));
        }
        p.Issues = issues;
        p.IntegrityOk = issues.Count == 0;
    }

    void Closed(Conn c)
    {
        var p = c.P;
        if (p == null || p.Conn != c) return;
        c.P = null;
        p.Conn = null;
        if (p.Room != null)
        {
            if (p.Room.Party) LeaveRoom(p, null, notify: false);
            else Rooms.Remove(p.Room.Code);
            p.Room = null;
        }
        DropRanked(p);
        DropRematch(p);
        var m = p.Match;
        var e = m?.E(p);
        if (m == null || e == null || m.Over || e.Done) return;
        if (m.Duel && m.Phase == "setup")
        {
            // A 1v1 that has not started yet is called off.
            CancelMatch(m, p.Name + " left.");
            return;
        }
        e.Disconnected = true;
        if (m.Duel) Send(m.Other(e)?.P, "opponent_connection", new { connected = false });
        int epoch = m.Epoch;
        After(90, () =>
        {
            if (!m.Over && e.Disconnected && !e.Done && m.Epoch == epoch) Forfeit(p, "disconnected");
        });
    }

    /// <summary>A player back while their run is still going gets its counters.</summary>
    void Resume(Player p)
    {
        var m = p.Match;
        var e = m?.E(p);
        if (m == null || e == null || m.Over || e.Done || !e.Disconnected) return;
        e.Disconnected = false;
        var o = m.Duel ? m.Other(e) : null;
        if (o != null) Send(o.P, "opponent_connection", new { connected = true });
        if (m.Phase == "setup") return;
        Send(p, "resume", new
        {
            match_id = m.Id, started = m.Phase == "playing", your_deaths = e.Deaths,
            opponent_deaths = o?.Deaths ?? 0, opponent_score = o?.Score ?? 0,
            daily_day = m.Daily ? m.DailyDay : null, daily_first = m.Daily ? m.DailyFirst : (bool?)null,
        });
    }

    void CancelMatch(Match m, string reason)
    {
        m.Phase = "over";
        m.Epoch++;
        foreach (var p in m.Humans)
        {
            if (p.Match == m) p.Match = null;
            Send(p, "match_cancelled", new { reason });
        }
    }

    void LobbyStats(Player p, JObject m)
    {
        var quick = Rooms.Values.FirstOrDefault(r => r.Kind == "quick");
        Send(p, "lobby_stats", new
        {
            searching = Players.Values.Count(x => x.RankedQueued),
            playing = Matches.Values.Where(x => x.Duel && !x.Over).Sum(x => x.Humans.Count()),
            rooms = Listed().Count(),
            online = Online().Count(),
            quick_members = quick?.Members.Count ?? 0,
            quick_playing = quick?.Match != null && !quick.Match.Over ? quick.Match.Entries.Count : 0,
        });
    }

    IEnumerable<Room> Listed() => Rooms.Values.Where(r => r.Kind == "quick" || (r.Kind == "custom" && (bool?)r.Options["public"] == true));

    void ListRooms(Player p, JObject m)
    {
        var rooms = Listed().OrderBy(r => r.Created).Select(r => new
        {
            code = r.Code, kind = r.Kind, host = r.Members.Find(x => x.Host) is Member h ? Profile(h.P) : null,
            name = (string?)r.Options["name"], game_version = r.GameVersion,
            players = r.Playing.Count(), max_players = (int?)r.Options["max_players"] ?? 0,
            in_game = r.InGame, created_secs_ago = (long)(DateTime.UtcNow - r.Created).TotalSeconds,
            options = r.Options,
        });
        Send(p, "rooms", new { rooms });
    }

    void MoonInfoReport(Player p, JObject m)
    {
        foreach (var x in m["moons"] as JArray ?? new JArray())
            if ((string?)x["moon"] is string moon) MoonInfo[moon] = (bool?)x["outside_meta"] == true;
    }
}
