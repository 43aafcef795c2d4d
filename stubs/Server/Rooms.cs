// Stand-in for the plug-in's backend: party rooms (custom and quick play), the 1v1 rooms of
// create_room, room chat, host and team actions, watching a room's game.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace LCF.Server;

public partial class LcfServer
{
    /// <summary>The PartyOptions defaults, so partial options from a request fill in.</summary>
    static JObject DefaultPartyOptions() => JObject.FromObject(new
    {
        name = "", @public = true, max_players = 28, lives = 3, moon = "random", rerolls = 2, ban_count = 2,
        secret_vote = true, essential_tool_protection = true, banned = new string[0], @event = "roll",
        mod_lock = false, teams = false, team_respawn = true, respawn_pool = 3, score_mode = "ship_cruiser",
        perfect = true, death_penalty = 10, wipe = true, win_condition = "value", spawn_mult = 1.0,
        min_inside = -1, invincible_enemies = true, target_pct = 20,
        start_alert = "COLLECT AS MUCH SCRAP AS YOU CAN", start_alert_color = "#fdac0d",
        event_detail = (string?)null, event_count = 1, preset = "default", mode = "",
        instant_takeoff = false, instant_landing = false, no_enemy_cap = false,
    });

    static int Clamp(JToken? v, int lo, int hi, int fallback)
    {
        int n = v != null && v.Type is JTokenType.Integer or JTokenType.Float ? (int)(double)v : fallback;
        return Math.Max(lo, Math.Min(hi, n));
    }

    /// <summary>Keeps the options in range; augment mode only where the room allows it.</summary>
    void Sanitize(JObject o, Room r, Player host)
    {
        int max = Clamp(o["max_players"], 0, 28, 28);
        o["max_players"] = max == 1 ? 2 : max;
        o["lives"] = Clamp(o["lives"], 1, 99, 3);
        o["rerolls"] = Clamp(o["rerolls"], 0, 9, 2);
        o["ban_count"] = Clamp(o["ban_count"], 0, Tools.Length - Protected.Length, 2);
        o["event_count"] = Clamp(o["event_count"], 1, 5, 1);
        o["target_pct"] = Clamp(o["target_pct"], 1, 100, 20);
        o["death_penalty"] = Clamp(o["death_penalty"], 0, 100, 10);
        o["min_inside"] = Clamp(o["min_inside"], -1, 100, -1);
        o["spawn_mult"] = Math.Max(1.0, Math.Min(100.0, (double?)o["spawn_mult"] ?? 1.0));
        string moon = (string?)o["moon"] ?? "random";
        if (moon != "random" && moon != "vote" && !Moons.Contains(moon)) o["moon"] = "random";
        if ((string?)o["mode"] == "augment" && !AllowedModes(host).Contains("augment")) o["mode"] = "";
        string name = ((string?)o["name"] ?? "").Trim();
        o["name"] = name.Length == 0 ? host.Name + "'s room" : name.Length > 32 ? name.Substring(0, 32) : name;
    }

    /// <summary>Augment rooms need a host with the Developer or Youtuber badge.</summary>
    List<string> AllowedModes(Player? host) =>
        host != null && (Owns(host, 1) || Owns(host, 2)) ? new List<string> { "augment" } : new List<string>();

    bool Busy(Player p) => p.Match != null && !p.Match.Over && p.Match.E(p) is Entry e && !e.Done;

    void CreateParty(Player p, JObject m)
    {
        if (Busy(p)) { Error(p, "Leave your current game first."); return; }
        LeaveRoom(p, null, notify: false);
        var o = DefaultPartyOptions();
        if (m["options"] is JObject given) o.Merge(given);
        var r = new Room { Code = NewCode(), Kind = "custom", GameVersion = p.GameVersion };
        Sanitize(o, r, p);
        r.Options = o;
        Rooms[r.Code] = r;
        r.Members.Add(new Member { P = p, Host = true });
        p.Room = r;
        p.HostedRoom = true;
        DropRematch(p);
        PushState(r);
    }

    /// <summary>A 1v1 room: the code is shared, the next to join plays. Solo plays the Dev Bot.</summary>
    void CreateRoom(Player p, JObject m)
    {
        if (Busy(p)) { Error(p, "Leave your current game first."); return; }
        LeaveRoom(p, null, notify: false);
        string kind = (string?)m["kind"] == "public" ? "public" : "private";
        var options = m["options"] as JObject ?? new JObject();
        var r = new Room { Code = NewCode(), Kind = kind, Options = options, GameVersion = p.GameVersion };
        r.Members.Add(new Member { P = p, Host = true });
        Rooms[r.Code] = r;
        p.Room = r;
        Send(p, "room_created", new { code = r.Code, kind, options });
        if ((bool?)m["solo"] == true)
            After(1.5, () =>
            {
                if (p.Room != r) return;
                Rooms.Remove(r.Code);
                p.Room = null;
                StartDuel(kind, p, NewBot(), options);
            });
    }

    void JoinRoom(Player p, JObject m)
    {
        string code = ((string?)m["code"] ?? "").Trim().ToUpperInvariant();
        if (!Rooms.TryGetValue(code, out var r)) { Error(p, "Room not found."); return; }
        if (r.Find(p) != null) { if (r.Party) PushState(r); return; }
        if (Busy(p)) { Error(p, "Leave your current game first."); return; }
        if (r.GameVersion > 0 && p.GameVersion > 0 && r.GameVersion != p.GameVersion)
        { Error(p, $"That room plays on v{r.GameVersion}."); return; }
        if (!r.Party)
        {
            var host = r.Members[0].P;
            LeaveRoom(p, null, notify: false);
            Rooms.Remove(r.Code);
            host.Room = null;
            StartDuel(r.Kind, host, p, r.Options);
            return;
        }
        if (r.Banned.Contains(p.SteamId)) { Error(p, "You are banned from this room."); return; }
        if ((bool?)r.Options["mod_lock"] == true && !p.IntegrityOk)
        { Error(p, "This room only allows ranked-approved mods."); return; }
        LeaveRoom(p, null, notify: false);
        int max = (int?)r.Options["max_players"] ?? 0;
        r.Members.Add(new Member { P = p, Spectator = max > 0 && r.Playing.Count() >= max });
        p.Room = r;
        DropRematch(p);
        SystemLine(r, p.Name + " joined the room");
        PushState(r);
        QuickCheck(r);
    }

    void QueueQuick(Player p, JObject m)
    {
        if (Busy(p)) { Error(p, "Leave your current game first."); return; }
        var r = Rooms.Values.FirstOrDefault(x => x.Kind == "quick" && (x.GameVersion == p.GameVersion || x.GameVersion == 0));
        if (r == null)
        {
            var o = DefaultPartyOptions();
            o["name"] = "Quick play";
            o["max_players"] = 0;
            r = new Room { Code = NewCode(), Kind = "quick", Options = o, GameVersion = p.GameVersion };
            Rooms[r.Code] = r;
        }
        if (r.Find(p) != null) { PushState(r); return; }
        LeaveRoom(p, null, notify: false);
        r.Members.Add(new Member { P = p });
        p.Room = r;
        DropRematch(p);
        SystemLine(r, p.Name + " joined the room");
        PushState(r);
        QuickCheck(r);
    }

    /// <summary>Quick play: two players start a 15 s countdown; fewer stop it.</summary>
    void QuickCheck(Room r)
    {
        if (r.Kind != "quick" || r.InGame) return;
        bool enough = r.Playing.Count() >= 2;
        if (enough == r.StartAt.HasValue) return;
        int token = ++r.Countdown;
        r.StartAt = enough ? DateTime.UtcNow.AddSeconds(15 * TimeScale) : (DateTime?)null;
        if (enough)
            After(15, () =>
            {
                if (r.Countdown != token || !Rooms.ContainsKey(r.Code) || r.InGame) return;
                r.StartAt = null;
                if (r.Playing.Count() >= 2) StartParty(r); else PushState(r);
            });
        PushState(r);
    }

    void Leave(Player p, JObject m)
    {
        var r = p.Room;
        if (r != null && r.Party) { LeaveRoom(p, null); return; }
        if (r != null) { Rooms.Remove(r.Code); p.Room = null; }
        Send(p, "left");
    }

    /// <summary>Takes the player out of their room; the host and captaincy pass on.</summary>
    void LeaveRoom(Player p, string? reason, bool notify = true, string? line = null)
    {
        var r = p.Room;
        if (r == null) return;
        p.Room = null;
        if (!r.Party) { Rooms.Remove(r.Code); return; }
        var mem = r.Find(p);
        if (mem != null) r.Members.Remove(mem);
        if (notify) Send(p, "party_left", new { reason });
        if (r.Members.Count == 0)
        {
            if (!r.InGame) Rooms.Remove(r.Code);
            return;
        }
        SystemLine(r, line ?? p.Name + " left the room");
        if (mem != null && mem.Host && r.Kind != "quick")
        {
            var next = r.Playing.FirstOrDefault() ?? r.Members[0];
            next.Host = true;
            SystemLine(r, next.P.Name + " is the host now");
        }
        if (mem != null && mem.Captain) PassCaptain(r, mem.Team);
        PushState(r);
        QuickCheck(r);
    }

    /// <summary>Closes a room by hand (a moderator's close): every member is sent back with the reason.</summary>
    public void CloseRoom(string code, string reason)
    {
        lock (_sync)
        {
            if (!Rooms.TryGetValue(code, out var r)) return;
            Rooms.Remove(code);
            foreach (var x in r.Members)
            {
                x.P.Room = null;
                if (r.Party) Send(x.P, "party_left", new { reason });
            }
            r.Members.Clear();
            r.StartAt = null;
        }
    }

    void PassCaptain(Room r, int? team)
    {
        if (team == null || r.Members.Any(x => x.Team == team && x.Captain)) return;
        var next = r.Members.FirstOrDefault(x => x.Team == team && !x.Spectator);
        if (next != null) next.Captain = true;
    }

    internal void PushState(Room r)
    {
        var host = r.Members.Find(x => x.Host)?.P;
        long? startIn = r.StartAt.HasValue ? (long)Math.Max(0, (r.StartAt.Value - DateTime.UtcNow).TotalMilliseconds) : (long?)null;
        var state = new
        {
            code = r.Code, kind = r.Kind,
            members = r.Members.Select(x => new
            {
                profile = Profile(x.P), host = x.Host, team = x.Team, captain = x.Captain,
                spectator = x.Spectator, last_place = x.LastPlace, last_score = x.LastScore,
            }),
            game_version = r.GameVersion, options = r.Options, team_palette = Palette(r.TeamCount),
            allowed_modes = AllowedModes(host), in_game = r.InGame,
            watchable = r.InGame && r.Match!.Phase != "setup", start_in_ms = startIn,
        };
        foreach (var x in r.Members) Send(x.P, "party_state", state);
    }

    void SystemLine(Room r, string text)
    {
        foreach (var x in r.Members)
            Send(x.P, "party_chat", new { steam_id = (string?)null, name = (string?)null, text, system = true, prefix = (object?)null, team = (int?)null });
    }

    void Chat(Player p, JObject m)
    {
        string text = ((string?)m["text"] ?? "").Trim();
        if (text.Length == 0) return;
        if (text.Length > 200) text = text.Substring(0, 200);
        // 1v1: to the opponent, during the match and after it (result screen) until either moves on.
        var duel = p.Match is Match pm && pm.Duel && !pm.Over ? pm : p.Room == null ? p.LastMatch : null;
        if (duel != null && duel.E(p) is Entry e && duel.Other(e) is Entry o && !o.P.Bot
            && (duel == p.Match || o.P.LastMatch == duel))
        {
            Send(o.P, "opponent_chat", new { name = p.Name, text, prefix = Prefix(p) });
            return;
        }
        var r = p.Room;
        if (r == null || !r.Party) return;
        var team = r.Find(p)?.Team;
        foreach (var x in r.Members)
            Send(x.P, "party_chat", new { steam_id = p.SteamId, name = p.Name, text, system = false, prefix = Prefix(p), team });
    }

    /// <summary>The room and member when p may act on it; otherwise an error is sent.</summary>
    Member? Own(Player p, bool host, bool idle)
    {
        var r = p.Room;
        var mem = r?.Find(p);
        if (r == null || !r.Party || mem == null) { Error(p, "You are not in a room."); return null; }
        if (host && (!mem.Host || r.Kind == "quick")) { Error(p, "Only the host can do that."); return null; }
        if (idle && r.InGame) { Error(p, "The room's game is running."); return null; }
        return mem;
    }

    void PartyUpdate(Player p, JObject m)
    {
        if (Own(p, true, true) == null) return;
        var r = p.Room!;
        var o = (JObject)r.Options.DeepClone();
        if (m["options"] is JObject given) o.Merge(given, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
        Sanitize(o, r, p);
        bool teams = (bool?)o["teams"] == true;
        if (!teams) foreach (var x in r.Members) { x.Team = null; x.Captain = false; }
        r.Options = o;
        PushState(r);
        Send(p, "party_update_result", new { request_id = (string?)m["request_id"] });
        SystemLine(r, "Room settings updated");
    }

    void PickTeam(Player p, JObject m)
    {
        var mem = Own(p, false, true);
        if (mem == null) return;
        var r = p.Room!;
        int? team = (int?)m["team"];
        if ((bool?)r.Options["teams"] != true) { Error(p, "This room does not play in teams."); return; }
        if (mem.Spectator) { Error(p, "Spectators do not join teams."); return; }
        if (team != null && (team < 0 || team >= r.TeamCount)) { Error(p, "No such team."); return; }
        if (team != null && team != mem.Team && r.Playing.Count(x => x.Team == team) >= 4) { Error(p, "That team is full."); return; }
        int? old = mem.Team;
        bool wasCaptain = mem.Captain;
        mem.Team = team;
        mem.Captain = team != null && !r.Members.Any(x => x != mem && x.Team == team && x.Captain);
        if (wasCaptain) PassCaptain(r, old);
        PushState(r);
    }

    void AddTeam(Player p, JObject m)
    {
        if (Own(p, true, true) == null) return;
        var r = p.Room!;
        if ((bool?)r.Options["teams"] != true || r.TeamCount >= TeamNames.Length) { Error(p, "No more teams can be added."); return; }
        r.TeamCount++;
        PushState(r);
    }

    Member? Target(Player p, JObject m)
    {
        var mem = p.Room?.Members.Find(x => x.P.SteamId == (string?)m["steam_id"]);
        if (mem == null) Error(p, "That player is not in the room.");
        return mem;
    }

    void MakeCaptain(Player p, JObject m)
    {
        var mem = Own(p, false, false);
        if (mem == null || Target(p, m) is not Member t) return;
        if (!mem.Captain || t.Team != mem.Team || t.Spectator) { Error(p, "Only the team's captain can do that."); return; }
        mem.Captain = false;
        t.Captain = true;
        PushState(p.Room!);
    }

    void SetHost(Player p, JObject m)
    {
        var mem = Own(p, true, false);
        if (mem == null || Target(p, m) is not Member t || t == mem) return;
        mem.Host = false;
        t.Host = true;
        SystemLine(p.Room!, t.P.Name + " is the host now");
        PushState(p.Room!);
    }

    void KickOrBan(Player p, JObject m, bool ban)
    {
        var mem = Own(p, true, true);
        if (mem == null || Target(p, m) is not Member t || t == mem) return;
        var r = p.Room!;
        if (ban) r.Banned.Add(t.P.SteamId);
        LeaveRoom(t.P, ban ? "You were banned from the room." : "You were kicked from the room.", true,
                  t.P.Name + (ban ? " was banned from the room" : " was kicked"));
    }

    void Spectate(Player p, JObject m)
    {
        var mem = Own(p, false, true);
        if (mem == null) return;
        var r = p.Room!;
        bool on = (bool?)m["on"] == true;
        if (on == mem.Spectator) { PushState(r); return; }
        int max = (int?)r.Options["max_players"] ?? 0;
        if (!on && max > 0 && r.Playing.Count() >= max) { Error(p, "The player slots are full."); return; }
        mem.Spectator = on;
        if (on)
        {
            int? team = mem.Team;
            bool captain = mem.Captain;
            mem.Team = null;
            mem.Captain = false;
            if (captain) PassCaptain(r, team);
        }
        SystemLine(r, p.Name + (on ? " is spectating now" : " is a player again"));
        PushState(r);
        QuickCheck(r);
    }

    void PartyStart(Player p, JObject m)
    {
        if (Own(p, true, true) == null) return;
        if (!p.Room!.Playing.Any()) { Error(p, "Nobody is playing."); return; }
        StartParty(p.Room!);
    }

    /// <summary>party_watch: a room member outside the game, or a player whose run is over, watches.</summary>
    void Watch(Player p, JObject m)
    {
        var match = p.Match != null && !p.Match.Over && p.Match.Party ? p.Match : p.Room?.Match;
        if (match == null || match.Over || !match.Party || match.Phase == "setup")
        { Error(p, "There is no game to watch yet."); return; }
        if (match.E(p) is Entry e && !e.Done) { Error(p, "You are still playing."); return; }
        match.Watchers.Add(p);
        Send(p, "party_watch", WatchInfo(match));
        PushWatchers(match);
    }

    object WatchInfo(Match m) => new
    {
        match_id = m.Id, kind = m.Kind, players = m.Entries.Select(x => Profile(x.P)), lives = m.Lives,
        settings = m.Settings, score_mode = (string?)m.Options["score_mode"] ?? "ship_cruiser",
        teams = TeamsOf(m), team_palette = Palette(m.Room?.TeamCount ?? 2),
    };

    void Unwatch(Player p, JObject m)
    {
        foreach (var match in Matches.Values.Where(x => x.Watchers.Remove(p)).ToList()) PushWatchers(match);
    }

    void PushWatchers(Match m)
    {
        var watchers = m.Watchers.Select(x => x.SteamId).ToList();
        foreach (var p in m.Humans) Send(p, "party_watchers", new { match_id = m.Id, watchers });
    }

    /// <summary>A captain's ship is open: the teammates are told where to join.</summary>
    void PartyLobby(Player p, JObject m)
    {
        var match = p.Match;
        var e = match?.E(p);
        if (match == null || e == null || !match.TeamMode || !e.Captain) return;
        foreach (var x in match.Entries.Where(x => x.Team == e.Team && x != e))
            Send(x.P, "join_team_lobby", new { lobby_id = (string?)m["lobby_id"], captain = p.Name });
    }
}
