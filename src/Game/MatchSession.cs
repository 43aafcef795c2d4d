/*
 * Holds one client's view of a match: identities, phase, settings, deaths, scores, party and team
 * rosters, and the answers the UI derives from them. Most members are plain fields written from
 * elsewhere, and the computed members read several of them together. IsOut combines Scores, Lives
 * and TeamMode. VersusTitle chooses between one-on-one, two-team and two-player party layouts.
 * Lists start empty rather than null, while Result and Standings stay null until set, which
 * Decided relies on.
 */
using System.Collections.Generic;
using System;
using LCF.Net;

namespace LCF.Game;

/// <summary>The state of one match as this client sees it.</summary>
public class MatchSession
{
    public const int MaxDeaths = 3;

    public string MatchId, Kind;
    public Profile Me, Opponent;
    public MatchPhase Phase;
    public GameSettings Settings;
    public int MyDeaths, OppDeaths;
    public long MyScore, OppScore;
    public bool OppFinished; // the opponent's run is over
    // Augments picked for this match.
    public List<string> SelectedAugments = new();
    public bool Eliminated, Hurt; // out of the match; took damage (ends a Perfect run)
    public float MySeedVoteUntil, OppSeedVoteUntil;
    /// <summary>
    /// Defaults to MaxDeaths; IsOut compares deaths against this, not against the constant.
    /// </summary>
    public int Lives = MaxDeaths; // deaths that put a player out
    // Daily Challenge pacing, kept with the match.
    public readonly DailyPace DailyPace = new();
    public int BanCount = 1;                              // party mode: how many moons each side bans
    public List<TeamInfo> Teams = new();                  // team mode: the two teams
    public List<TeamDefinition> TeamPalette = Proto.DefaultTeamPalette();
    public List<string> Captains = new();                 // team mode: the two captain steam ids
    public string ScoreMode = "ship_cruiser";             // party: how scores are counted
    public MatchResult Result;
    public int VersusMs;
    public bool IsParty;                                  // self-made lobby
    public bool IsLayout;                                 // a local layout-practice session
    public bool IsSpectator;                              // watching rather than playing
    public bool TeamMode;                                 // party plays as two teams
    public bool IsDaily => Kind == "daily";
    public List<Profile> PartyPlayers = new();
    public List<PartyPlayerState> Scores = new();
    public bool OppConnected = true;
    // Late-joiner spectating.
    public bool TeamRespawn;
    public int RespawnsLeft;
    public List<Standing> Standings;
    public TeamInfo MyTeam;           // your team in team mode
    public int SeedRerollsLeft = 3;
    /// <summary>
    /// With no MyTeam everyone counts as captain; in team mode only the team's captain id does.
    /// </summary>
    public bool IsCaptain => MyTeam == null || MyTeam.Captain == Me?.SteamId;
    /// <summary>
    /// A Perfect run lasts until the first hit or death, and spectators never have one.
    /// </summary>
    public bool PerfectAlive => Settings != null && Settings.Perfect && !Hurt && MyDeaths == 0 && !IsSpectator;
    /// <summary>
    /// Over still counts as in game while GameDirector.InGame is true.
    /// </summary>
    public bool InGame => Phase == MatchPhase.Loading || Phase == MatchPhase.Playing || Phase == MatchPhase.Finished
        || (Phase == MatchPhase.Over && GameDirector.InGame);
    /// <summary>
    /// Two sides exist only in a party with exactly two teams, or, without teams, exactly two
    /// players.
    /// </summary>
    public bool TwoSides => IsParty && (TeamMode ? Teams.Count == 2 : PartyPlayers.Count == 2);
    public Profile PartyProfile(string steamId) => PartyPlayers.Find(p => p.SteamId == steamId);

    /// <summary>Whether this player is out of the match.</summary>
    public bool IsOut(string steamId)
    {
        // A missing id always counts as out.
        if (string.IsNullOrEmpty(steamId)) return true;
        // Outside a party only the opponent can be out here; any other id, including your own,
        // gives false.
        if (!IsParty)
            return steamId == Opponent?.SteamId && (OppFinished || OppDeaths >= Lives);

        var row = Scores.Find(x => x.SteamId == steamId);
        if (row == null) return false;              // not reported yet: do not presume
        // A finished run or any status other than playing retires the player, in team mode too.
        if (row.Done || (row.Status != null && row.Status != "playing")) return true;
        // Lives do not retire anyone in team mode.
        return !TeamMode && row.Deaths >= Lives;
    }

    /// <summary>The match has ended, has a result, or has final standings.</summary>
    public bool Decided => Phase == MatchPhase.Over || Result != null || Standings != null;

    /// <summary>Team versus: your team first. Both null otherwise.</summary>
    public (TeamInfo mine, TeamInfo theirs) VersusTeams()
    {
        if (!TeamMode || Teams.Count != 2) return (null, null);
        // If Me is on neither team, FindIndex gives -1 and Teams[0] is taken as yours.
        int mine = Teams.FindIndex(t => t.Members.Contains(Me?.SteamId ?? ""));
        return mine == 1 ? (Teams[1], Teams[0]) : (Teams[0], Teams[1]);
    }

    /// <summary>Versus solo party: your own name first. Both null otherwise.</summary>
    public (Profile mine, Profile theirs) VersusPlayers()
    {
        if (TeamMode || PartyPlayers.Count != 2) return (null, null);
        // As with teams, an unmatched Me leaves PartyPlayers[0] first.
        int mine = PartyPlayers.FindIndex(p => p.SteamId == Me?.SteamId);
        return mine == 1 ? (PartyPlayers[1], PartyPlayers[0]) : (PartyPlayers[0], PartyPlayers[1]);
    }

    public string VersusTitle
    {
        get
        {
            if (IsLayout || IsDaily) return null;
            if (!IsParty)
                return $"{Me?.Name}  <color=#ffd34d>VS</color>  {Opponent?.Name}";
            if (!TwoSides) return null;
            // TwoSides with TeamMode already guarantees two teams, so a and b are both set here.
            if (TeamMode)
            {
                var (a, b) = VersusTeams();
                return $"<color={Proto.TeamColorHex(a.Team)}>TEAM {Proto.TeamName(a.Team).ToUpperInvariant()}</color>" +
                       $"  <color=#ffd34d>VS</color>  <color={Proto.TeamColorHex(b.Team)}>TEAM {Proto.TeamName(b.Team).ToUpperInvariant()}</color>";
            }
            var (p1, p2) = VersusPlayers();
            return $"{p1?.Name}  <color=#ffd34d>VS</color>  {p2?.Name}";
        }
    }

    /// <summary>
    /// The checks run in order, so a spectator always shows SPECTATING, and any other party shows
    /// CUSTOM unless Kind is quick.
    /// </summary>
    public string KindLabel => IsLayout ? "LAYOUT" : IsSpectator ? "SPECTATING"
        : Kind == "quick" ? "QUICK PLAY" : IsParty ? "CUSTOM" : Kind == "ranked" ? "RANKED"
        : Kind == "daily" ? "DAILY CHALLENGE" : Kind == "private" ? "PRIVATE" : "PUBLIC";
    /// <summary>
    /// Place is one plus the count of rows not counted as yours with a strictly higher score, so
    /// ties share a place. Example: other rows at 500 and 300 with yours at 300 give place 2.
    /// </summary>
    public int PartyPlace(long myScore)
    {
        int ahead = 0;
        foreach (var s in Scores) if (!IsMine(s) && s.Score > myScore) ahead++;
        return ahead + 1;
    }
    /// <summary>
    /// In team mode every row of your team, plus the captain's row, counts as yours; otherwise only
    /// your own id does.
    /// </summary>
    public bool IsMine(PartyPlayerState s)
        => TeamMode && MyTeam != null ? (s.Team == MyTeam.Team || s.SteamId == MyTeam.Captain) : s.SteamId == Me?.SteamId;
}

/// <summary>Where a match stands for this client: Finished is the own run over, Over the match decided.</summary>
public enum MatchPhase { Waiting, Found, Setup, Loading, Playing, Finished, Over }
