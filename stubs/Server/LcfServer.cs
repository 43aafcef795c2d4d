// Stand-in for the plug-in's backend: one loopback port serves the WebSocket at /ws and the few
// HTTP routes the plug-in reads. Everything is kept in memory; answers are built from the
// requests and this state. No ratings science and no anti-cheat: the simplest rule per job.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace LCF.Server;

public partial class LcfServer
{
    /// <summary>The protocol welcome reports (a test sets another to play an older or newer server).</summary>
    public int Protocol { get; set; } = 10;

    readonly object _sync = new object();
    readonly List<(DateTime Due, Action Act)> _timers = new List<(DateTime, Action)>();
    readonly Dictionary<string, Action<Player, JObject>> _handlers;
    readonly Random _rng = new Random();
    HttpServer? _http;
    Thread? _clock;
    volatile bool _running;

    /// <summary>Lock to hold while reading the state from another thread.</summary>
    public object Sync => _sync;
    public int Port { get; private set; }
    public bool Running => _running;
    /// <summary>Multiplies every wait (setup phases, countdowns, grace times). Tests set it low.</summary>
    public double TimeScale { get; set; } = 1.0;
    /// <summary>Chance that a rolled event (and each extra roll) triggers.</summary>
    public double EventChance { get; set; } = 0.5;
    /// <summary>The game version ranked is played on (welcome.ranked_version).</summary>
    public int RankedVersion { get; set; } = 81;
    /// <summary>Plugin GUIDs that pass the integrity check besides the plug-in itself.</summary>
    public HashSet<string> AllowedPlugins { get; } = new HashSet<string> { "mirilio.lcf" };
    /// <summary>Steam ids holding the Developer badge (and named in the credits).</summary>
    public HashSet<string> Developers { get; } = new HashSet<string>();
    /// <summary>Every player seen, by Steam id.</summary>
    public Dictionary<string, Player> Players { get; } = new Dictionary<string, Player>();
    /// <summary>Open rooms, by code.</summary>
    public Dictionary<string, Room> Rooms { get; } = new Dictionary<string, Room>();
    /// <summary>Matches, by id (finished ones stay for rematch and lookups).</summary>
    public Dictionary<string, Match> Matches { get; } = new Dictionary<string, Match>();
    /// <summary>Moons that can host outside_meta, from moon_info reports.</summary>
    public Dictionary<string, bool> MoonInfo { get; } = new Dictionary<string, bool>();
    /// <summary>When set, welcome carries shutdown_in (seconds left).</summary>
    public DateTime? RestartAt { get; set; }

    /// <summary>Stand-in only: every parsed message, with the sender's Steam id (null before hello), so a test
    /// sees what a client sent.</summary>
    public event Action<string?, JObject>? Received;

    public LcfServer()
    {
        _handlers = new Dictionary<string, Action<Player, JObject>>
        {
            ["ping"] = (p, m) => Send(p, "pong"),
            ["lobby_stats"] = LobbyStats, ["list_rooms"] = ListRooms,
            ["create_party"] = CreateParty, ["create_room"] = CreateRoom, ["join_room"] = JoinRoom,
            ["leave"] = Leave, ["chat"] = Chat, ["queue_quick"] = QueueQuick,
            ["party_update"] = PartyUpdate, ["party_pick_team"] = PickTeam, ["party_add_team"] = AddTeam,
            ["party_make_captain"] = MakeCaptain, ["party_set_host"] = SetHost,
            ["party_kick"] = (p, m) => KickOrBan(p, m, false), ["party_ban"] = (p, m) => KickOrBan(p, m, true),
            ["party_spectate"] = Spectate, ["party_start"] = PartyStart,
            ["party_watch"] = Watch, ["party_unwatch"] = Unwatch, ["party_lobby"] = PartyLobby,
            ["queue_ranked_background"] = QueueRanked, ["cancel_ranked"] = CancelRanked,
            ["ranked_switch_ready"] = SwitchReady, ["ranked_activity_left"] = ActivityLeft,
            ["vote_moon"] = VoteMoon, ["choose_moon"] = ChooseMoon,
            ["ban_select"] = (p, m) => BanPick(p, m, false), ["ban_tool"] = (p, m) => BanPick(p, m, true),
            ["ready"] = Ready, ["score"] = Score, ["health"] = Health, ["death"] = Death, ["hurt"] = Hurt,
            ["finished"] = Finished, ["forfeit"] = (p, m) => Forfeit(p, "forfeit"),
            ["landed"] = (p, m) => { }, ["violation"] = (p, m) => { }, ["moon_info"] = MoonInfoReport,
            ["rematch"] = Rematch, ["seed_reroll"] = SeedReroll, ["augment_pick"] = AugmentPick,
            ["daily_info"] = DailyInfo, ["daily_seen"] = DailySeen, ["daily_start"] = DailyStart,
            ["daily_pace"] = DailyPace, ["leaderboard"] = Leaderboard, ["get_profile"] = GetProfile,
            ["my_badges"] = (p, m) => MyBadges(p), ["equip_badge"] = EquipBadge,
        };
    }

    /// <summary>Listens on 127.0.0.1:port: WebSocket at /ws, HTTP routes beside it.</summary>
    public void Start(int port)
    {
        if (_running) throw new InvalidOperationException("The server is already running.");
        var http = new HttpServer(IPAddress.Loopback, port);
        http.Log.Output = (d, s) => { };
        http.AddWebSocketService<Conn>("/ws", c => c.Server = this);
        http.OnGet += (s, e) => ServeHttp(e);
        http.Start();
        _http = http;
        Port = port;
        _running = true;
        _clock = new Thread(Clock) { IsBackground = true, Name = "LCF stand-in clock" };
        _clock.Start();
    }

    public void Stop()
    {
        if (!_running) return;
        _running = false;
        try { _http?.Stop(); } catch { }
        _http = null;
        _clock?.Join(1000);
        lock (_sync) _timers.Clear();
    }

    /// <summary>A gold notice to everyone online (server_notice).</summary>
    public void Notice(string message, long? shutdownInSeconds = null)
    {
        lock (_sync)
            foreach (var p in Online()) Send(p, "server_notice", new { message, shutdown_in = shutdownInSeconds });
    }

    /// <summary>Tells everyone online that the server goes down (server_shutdown).</summary>
    public void Shutdown(string message)
    {
        lock (_sync)
            foreach (var p in Online()) Send(p, "server_shutdown", new { message });
    }

    /// <summary>Hands a badge to a player by hand (Youtuber, Beta tester ...).</summary>
    public void GrantBadge(string steamId, long badgeId)
    {
        lock (_sync) PlayerOf(steamId).Granted.Add(badgeId);
    }

    // ---- plumbing ---------------------------------------------------------------------------

    internal IEnumerable<Player> Online() => Players.Values.Where(p => p.Conn != null).ToList();

    internal Player PlayerOf(string steamId)
    {
        if (!Players.TryGetValue(steamId, out var p))
            Players[steamId] = p = new Player { SteamId = steamId, Name = "Player " + steamId };
        return p;
    }

    /// <summary>Runs the action under the lock after seconds × TimeScale.</summary>
    internal void After(double seconds, Action act)
    {
        _timers.Add((DateTime.UtcNow.AddSeconds(Math.Max(0, seconds * TimeScale)), act));
    }

    void Clock()
    {
        while (_running)
        {
            Thread.Sleep(10);
            lock (_sync)
            {
                var now = DateTime.UtcNow;
                var due = _timers.Where(t => t.Due <= now).ToList();
                if (due.Count == 0) continue;
                _timers.RemoveAll(t => t.Due <= now);
                foreach (var t in due.OrderBy(t => t.Due))
                {
                    try { t.Act(); }
                    catch (Exception e) { Console.Error.WriteLine("LCF stand-in timer: " + e); }
                }
            }
        }
    }

    internal static JObject Msg(string t, object? body = null)
    {
        var o = new JObject { ["t"] = t };
        if (body != null)
            foreach (var prop in JObject.FromObject(body).Properties()) o[prop.Name] = prop.Value;
        return o;
    }

    internal void Send(Player? p, string t, object? body = null)
    {
        p?.Conn?.Out(Msg(t, body).ToString(Formatting.None));
    }

    internal void Error(Player p, string message) => Send(p, "error", new { message });

    void Receive(Conn c, string text)
    {
        JObject m;
        try { m = JObject.Parse(text); } catch { return; }
        string t = (string?)m["t"] ?? "";
        Received?.Invoke(c.P?.SteamId, m);
        lock (_sync)
        {
            try
            {
                if (t == "hello") { Hello(c, m); return; }
                var p = c.P;
                if (p == null) { c.Out(Msg("error", new { message = "Say hello first." }).ToString(Formatting.None)); return; }
                p.LastSeen = DateTime.UtcNow;
                if (_handlers.TryGetValue(t, out var h)) h(p, m);
                else Error(p, "Unknown message: " + t);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"LCF stand-in: {t}: {e}");
                if (c.P != null) Error(c.P, "Server error on " + t + ".");
            }
        }
    }

    /// <summary>One WebSocket connection; bound to a player by hello.</summary>
    public sealed class Conn : WebSocketBehavior
    {
        internal LcfServer _server = null!;
        internal Player? P;

        internal LcfServer Server { set => _server = value; }

        protected override void OnMessage(MessageEventArgs e)
        {
            if (e.IsText) _server.Receive(this, e.Data);
        }

        protected override void OnClose(CloseEventArgs e)
        {
            lock (_server._sync) _server.Closed(this);
        }

        internal void Out(string json)
        {
            try { if (State == WebSocketState.Open) Send(json); }
            catch (Exception e) { Console.Error.WriteLine("LCF stand-in send: " + e.Message); }
        }

        /// <summary>Closes this connection off the lock: a close waits for the peer's reply.</summary>
        internal void Drop()
        {
            ThreadPool.QueueUserWorkItem(_ => { try { Sessions.CloseSession(ID); } catch { } });
        }
    }
}
