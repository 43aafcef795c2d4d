using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LCF.Net;

/// <summary>Typed mirrors of the control-server JSON envelopes.
/// Field names are the protocol; unknown/extra keys are ignored on deserialize.</summary>
public class LeaderboardEntry
{
    [JsonProperty("position")] public int Position;
    [JsonProperty("steam_id")] public string SteamId;
    [JsonProperty("name")] public string Name;
    // A negative tr never counts as hidden; otherwise the explicit flag wins, falling back to the RD threshold.
    [JsonProperty("tr")] public double Tr;
    [JsonProperty("glicko")] public double Glicko;
    [JsonProperty("rd")] public double Rd;
    [JsonProperty("rating_hidden")] public bool? RatingHidden;
    [JsonProperty("rank")] public string Rank;
    /// <summary>
    /// Example: Tr 1200 with no flag hides at Rd 150 or more and shows at Rd 149.9. Tr -1 shows
    /// even with the flag set.
    /// </summary>
    public bool IsRatingHidden => Tr >= 0 && (RatingHidden ?? Rd >= 150.0);
    [JsonIgnore]
    public string DisplayRank => IsRatingHidden ? Proto.UnknownRank : Rank;
    public string FormatTr(string format = "0.00", string suffix = " TR") => Proto.TrText(Tr, IsRatingHidden, format, suffix);
    [JsonProperty("games")] public long Games;
    [JsonProperty("wins")] public long Wins;
    /// <summary>Worn name-prefix badge ids, two slots. Each null = none.</summary>
    [JsonProperty("worn")] public long?[] Worn = new long?[2];
    /// <summary>
    /// Stays null when the server omits the key.
    /// </summary>
    [JsonProperty("daily")] public DailyStat Daily;
}

public class DailyStat
{
    [JsonProperty("score")] public long Score;
    [JsonProperty("place")] public int Place;
    [JsonProperty("total")] public int Total;
}

/// <summary>One entry of a badges list.</summary>
public class BadgeRef
{
    [JsonProperty("id")] public long Id;
    [JsonProperty("name")] public string Name;
    [JsonProperty("description")] public string Description;
    [JsonProperty("image")] public string Image;
    [JsonProperty("owned")] public bool Owned;
    [JsonProperty("prefix")] public NamePrefix Prefix;
}

/// <summary>Match record delivered to both sides of a finished duel.
/// rating may be omitted by the server — consumers must tolerate null.</summary>
public class MatchResult
{
    [JsonProperty("result")] public string Result;
    [JsonProperty("reason")] public string Reason;
    [JsonProperty("your_score")] public long YourScore;
    [JsonProperty("opponent_score")] public long OpponentScore;
    [JsonProperty("your_deaths")] public int YourDeaths;
    [JsonProperty("opponent_deaths")] public int OpponentDeaths;
    [JsonProperty("rating")] public RatingChange Rating;
    /// <summary>
    /// Like Rating, this is null when the key is absent.
    /// </summary>
    [JsonProperty("profile")] public Profile Profile;
    [JsonProperty("your_perfect")] public long YourPerfect;
    [JsonProperty("opponent_perfect")] public long OpponentPerfect;
}

/// <summary>One server-delivered room chat line.</summary>
public sealed class RoomChatEntry
{
    /// <summary>
    /// Setters are internal, so only this assembly builds or changes entries.
    /// </summary>
    public string SteamId { get; internal set; }
    public string Name { get; internal set; }
    public string Text { get; internal set; }
    public bool System { get; internal set; }
    public string Prefix { get; internal set; }
    public int? Team { get; internal set; }
    public bool Mine { get; internal set; }
    public bool Spectator { get; internal set; }
    public bool HudVisible { get; internal set; }
}

/// <summary>Room-scoped chat presentation journal. Leaving the room
/// drops everything, so a lobby never inherits a previous room's log.</summary>
public sealed class RoomChatJournal
{
    private readonly List<RoomChatEntry> _entries = new List<RoomChatEntry>();
    /// <summary>Current room code, or null outside one.</summary>
    public string Code { get; private set; }
    /// <summary>Monotonic epoch, bumped on every enter and leave. Cursors carry it so a journal
    /// reentered with the same code still invalidates every stale cursor.</summary>
    public int Session { get; private set; }
    public bool Active => Code != null;

    public void Enter(string code)
    {
        // A null or empty code means leaving the room.
        if (string.IsNullOrEmpty(code))
        {
            Leave();
            return;
        }
        // Re-entering the same room keeps the log and Session, so cursors continue from where they
        // stopped.
        if (Code == code) return;
        Code = code;
        _entries.Clear();
        // Bumped after clearing, so every cursor's next Replay clears its view before drawing the
        // new room.
        Session++;
    }

    public void Leave()
    {
        // When already outside a room, Session is left alone, so consumers are not cleared a
        // second time.
        if (!Active) return;
        Code = null;
        _entries.Clear();
        Session++;
    }

    /// <summary>Unfiltered: every line is stored, with its HUD visibility flag.</summary>
    public void Add(string steamId, string name, string text, bool system,
        string prefix, int? team, bool mine, bool spectator, bool hudVisible)
    {
        // Lines that arrive outside a room are dropped.
        if (!Active) return;
        _entries.Add(new RoomChatEntry
        {
            SteamId = steamId, Name = name, Text = text, System = system,
            Prefix = prefix, Team = team, Mine = mine, Spectator = spectator, HudVisible = hudVisible,
        });
    }

    /// <summary>Last <paramref name="lines"/> HUD-visible entries.</summary>
    public IEnumerable<RoomChatEntry> HudTail(int lines)
    {
        if (lines <= 0) yield break;
        int start = _entries.Count;
        // Walk back counting visible lines.
        while (start > 0 && lines > 0)
        {
            start--;
            if (_entries[start].HudVisible) lines--;
        }
        for (int i = start; i < _entries.Count; i++)
            if (_entries[i].HudVisible) yield return _entries[i];
    }

    /// <summary>clear + replay iff the journal epoch moved since this consumer last drained it;
    /// otherwise shows only the entries added since.</summary>
    public void Replay(ref RoomChatCursor cursor, Action<RoomChatEntry> show, Action clear)
    {
        // A fresh cursor never matches once a room has been entered, so its first drain clears and
        // replays the whole log.
        if (cursor.Session != Session)
        {
            clear();
            cursor.Session = Session;
            cursor.Next = 0;
        }
        while (cursor.Next < _entries.Count)
        {
            // Next advances only after show returns, so an entry whose show throws is shown again
            // on the next call. Entries added during show are drained in the same call.
            show(_entries[cursor.Next]);
            cursor.Next++;
        }
    }
}

/// <summary>A consumer's read position in a <see cref="RoomChatJournal"/>. The default value is a
/// fresh cursor: Session 0 predates every room, so its first Replay clears and replays.</summary>
public struct RoomChatCursor
{
    public int Session;
    public int Next;
}
