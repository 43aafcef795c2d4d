// Stand-in for the plug-in's backend: the in-memory state (players, rooms, matches), the
// catalogues it rolls from and the profile the plug-in deserialises (Profile in Net/Proto.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace LCF.Server;

/// <summary>A player seen by the server, kept after they disconnect.</summary>
public class Player
{
    public string SteamId = "", Name = "";
    public bool Bot;
    public int GameVersion;
    public double Tr = 1000;
    public int RankedGames;
    public long Games, Wins;
    public long?[] Worn = new long?[2];
    public HashSet<long> Granted = new HashSet<long>();
    public bool IntegrityOk = true;
    public List<string> Issues = new List<string>();
    public bool HostedRoom, DailyDone;
    public string? SeenDay;
    public DateTime LastSeen = DateTime.UtcNow;

    internal LcfServer.Conn? Conn;
    public bool IsOnline => Conn != null;
    public Room? Room;
    public Match? Match;
    /// <summary>The last decided 1v1, for rematch and post-match chat.</summary>
    public Match? LastMatch;
    public bool RankedQueued;
    public DateTime QueuedAt;
    public string? OfferId;
    public bool OfferReady;
}

public class Member
{
    public Player P = null!;
    public bool Host, Captain, Spectator;
    public int? Team;
    public int? LastPlace;
    public long? LastScore;
}

/// <summary>A party room (kind custom or quick) or a 1v1 room made by create_room.</summary>
public class Room
{
    public string Code = "", Kind = "custom";
    public JObject Options = new JObject();
    public List<Member> Members = new List<Member>();
    public int GameVersion;
    public DateTime Created = DateTime.UtcNow;
    public int TeamCount = 2;
    public HashSet<string> Banned = new HashSet<string>();
    public Match? Match;
    public DateTime? StartAt;
    public int Countdown;
    public bool Party => Kind == "custom" || Kind == "quick";
    public Member? Find(Player p) => Members.Find(x => x.P == p);
    public IEnumerable<Member> Playing => Members.Where(x => !x.Spectator);
    public bool InGame => Match != null && !Match.Over;
}

/// <summary>One side's run in a match.</summary>
public class Entry
{
    public Player P = null!;
    public int? Team;
    public bool Captain;
    public bool Ready, Finished, Eliminated, Forfeit, Hurt, Disconnected, Out;
    public int Deaths, Hp = 100;
    public long Score, FinalScore, FinishMs;
    public bool Rematch;
    public DateTime SeedVote;
    public List<string> Augments = new List<string>();
    public List<string>? Offer;
    public int Round;
    public bool Done => Finished || Eliminated || Forfeit;
    public string Status => Forfeit ? (Disconnected ? "disconnected" : "forfeit")
        : Eliminated ? "eliminated" : Finished ? "finished" : "playing";
}

public class Match
{
    public string Id = "", Kind = "";
    public Room? Room;
    public bool Duel, Party, Daily, TeamMode;
    public List<Entry> Entries = new List<Entry>();
    public HashSet<Player> Watchers = new HashSet<Player>();
    /// <summary>Room spectators that watch the setup (party_setup spectator: true).</summary>
    public List<Player> SetupSpectators = new List<Player>();
    public JObject? Settings;
    public JObject Options = new JObject();
    public int Lives = 3;
    /// <summary>setup, loading, playing or over.</summary>
    public string Phase = "setup";
    public SetupState? Setup;
    public DateTime GoAt;
    public int SeedRerollsLeft = 3;
    public Dictionary<int, int> TeamRespawns = new Dictionary<int, int>();
    public string? DailyDay;
    public bool DailyFirst;
    public int Epoch;
    public bool Over => Phase == "over";
    public Entry? E(Player p) => Entries.Find(e => e.P == p);
    public Entry? Other(Entry e) => Entries.Find(x => x != e);
    public IEnumerable<Player> Humans => Entries.Where(e => !e.P.Bot).Select(e => e.P);
}

public partial class LcfServer
{
    public static readonly string[] Moons =
    {
        "Experimentation", "Assurance", "Vow", "Offense", "March", "Adamance",
        "Rend", "Dine", "Titan", "Artifice", "Embrion",
    };
    public static readonly string[] Tools =
    {
        "shovel", "cruiser", "jetpack", "flash", "keys",
        "beltbag", "stungrenade", "weedkiller", "tzp", "ladder", "boombox", "spray_paint",
    };
    /// <summary>Tools the essential tool protection keeps out of the ban vote.</summary>
    public static readonly string[] Protected = { "shovel", "flash" };
    public static readonly string[] EventKinds =
    {
        "weather", "indoor_fog", "infestation", "hardcore", "allow_twohanded", "no_weight", "sid",
        "meteor_shower", "booombers", "outside_meta", "no_fire_exit", "darkness", "gold_rush",
    };
    static readonly string[] TeamNames = { "Red", "Orange", "Yellow", "Green", "Blue", "Indigo", "Violet" };
    static readonly string[] TeamHex = { "#ff3b30", "#ff9500", "#ffd60a", "#34c759", "#0a84ff", "#5e5ce6", "#bf5af2" };
    public static readonly string[] Augments =
    {
        "second_wind", "fleet_foot", "high_step", "long_reach", "light_pack", "steady_grip", "soft_landing",
        "sure_footed", "field_medic", "lucky_strike", "fog_vision", "night_vision", "battery_saver",
        "treasure_sense", "second_chance", "key_master",
    };
    /// <summary>Rank ids from the bottom, with the TR each starts at.</summary>
    public static readonly (string Id, string Name, double From)[] Ranks =
    {
        ("intern", "Intern", 0), ("part_timer", "Part-timer", 1050), ("employee", "Employee", 1150),
        ("leader", "Leader", 1300), ("boss", "Boss", 1500), ("zed_dog", "Zed Dog", 1800),
    };

    static int EventMinVersion(string kind) => kind switch
    {
        "booombers" => 50, "sid" or "indoor_fog" => 60, "infestation" or "meteor_shower" => 65, _ => 0,
    };

    /// <summary>Events the random roll leaves out: outside_meta until a moon is reported able to host it.</summary>
    internal List<string> HiddenEvents() =>
        MoonInfo.Values.Any(v => v) ? new List<string>() : new List<string> { "outside_meta" };

    static JArray Palette(int count) => new JArray(Enumerable.Range(0, Math.Min(count, TeamNames.Length))
        .Select(i => new JObject { ["team"] = i, ["name"] = TeamNames[i], ["color"] = TeamHex[i] }));

    internal static string RankOf(Player p)
    {
        string id = Ranks[0].Id;
        foreach (var r in Ranks) if (p.Tr >= r.From) id = r.Id;
        return id;
    }

    internal static double Rd(Player p) => Math.Max(50, 350 - 60 * p.RankedGames);

    /// <summary>Place on the ladder among players with a ranked game, best TR first.</summary>
    internal List<Player> Ladder() => Players.Values.Where(p => p.RankedGames > 0 && !p.Bot)
        .OrderByDescending(p => p.Tr).ThenByDescending(p => p.Wins).ThenBy(p => p.SteamId).ToList();

    internal int? Position(Player p)
    {
        int i = Ladder().IndexOf(p);
        return i < 0 ? (int?)null : i + 1;
    }

    internal JObject Profile(Player p) => JObject.FromObject(new
    {
        steam_id = p.SteamId, name = p.Name,
        tr = p.Bot ? -1 : p.Tr, glicko = p.Tr + 500, rd = Rd(p),
        rating_hidden = !p.Bot && p.RankedGames == 0,
        rank = p.Bot ? null : RankOf(p),
        games = p.Games, wins = p.Wins, position = Position(p),
        daily = DailyStat(p), worn = p.Worn, prefix = Prefix(p),
    });

    internal static Player NewBot() => new Player { SteamId = "bot:dev", Name = "Dev Bot", Bot = true, Tr = -1 };

    internal string NewCode()
    {
        const string abc = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        string code;
        do code = new string(Enumerable.Range(0, 6).Select(_ => abc[_rng.Next(abc.Length)]).ToArray());
        while (Rooms.ContainsKey(code));
        return code;
    }

    internal string NewId() => Guid.NewGuid().ToString("N").Substring(0, 12);

    internal T Pick<T>(IList<T> list) => list[_rng.Next(list.Count)];
}
