/*
 * Runs the mod as one Unity component: Awake adds the UI, game director, spectate joiner, corpse
 * camera and menu music to the same object, subscribes Route to server messages, and Update drives
 * identity, networking and idle tracking every frame. Route dispatches each message by its type
 * string, creating, updating or dropping the shared Match session and forwarding to Ui and
 * Director. A Ranked handoff runs as a coroutine that tears down the current session, waits for
 * the Director, then confirms the offer. While that handoff runs, Route drops most messages. After
 * an explicit party quit, late messages for the quit match are dropped as well.
 */
using System.Collections;
using System.Collections.Generic;
using LCF.Game;
using LCF.Net;
using LCF.UI;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace LCF
{
/// Top-level mod component and network message router.
public class Core : MonoBehaviour
{
    /// <summary>
    /// Set to this component in Awake; if several Core components ran Awake, it holds the last one.
    /// </summary>
    public static Core I;

    /// <summary>
    /// Its message, authentication and disconnect events are wired in Awake; it is ticked from
    /// Update and closed in OnApplicationQuit.
    /// </summary>
    public readonly LcfClient Net = new LcfClient();
    /// <summary>
    /// Filled from party_chat messages and emptied through Leave when the connection drops.
    /// </summary>
    public readonly RoomChatJournal RoomChat = new RoomChatJournal();
    /// <summary>
    /// The session the player is currently in; null means no game, and most Route cases test it
    /// first. It is replaced wholesale by match_found, daily_go, party_setup, party_start and
    /// party_watch, and nulled by quits, cancels, shutdown and the Ranked handoff.
    /// </summary>
    public MatchSession Match;
    public Ui Ui;
    public GameDirector Director;
    public SpectateJoin Joiner;
    public CorpseCamera CorpseView;

    /// A Ranked offer is outcome-neutral: the player may leave before starting it.
    /// Once the game handoff is actually performed, Ranked owns the session until it ends.
    public bool RankedQueued { get; private set; }
    /// <summary>
    /// True from an accepted ranked_offer until the handoff finishes or the queue ends. While it is
    /// true, Route ignores most messages, and StartLayout and RequestPartyWatch do nothing. Most
    /// paths clear it only when no handoff coroutine is running, so an in-flight handoff keeps it
    /// set.
    /// </summary>
    public bool RankedSwitching { get; private set; }
    /// <summary>
    /// Offer id from the latest ranked_offer, echoed in ranked_switch_ready; null means there is no
    /// offer left to confirm.
    /// </summary>
    string _rankedOffer;
    /// <summary>
    /// The running SwitchToRanked coroutine. While it is non-null, no second handoff starts and
    /// queue changes leave RankedSwitching alone. The coroutine nulls it itself after its wait.
    /// </summary>
    Coroutine _rankedHandoff;
    // Quitting a completed party run does not remove the player from the
    // lobby; remembered so the server's setup message, which can still be in
    // flight after the leave, does not drag them back into the game.
    string _quitPartyMatchId;
    /// <summary>
    /// Room code captured when a party session is created; party_state copies fresh profiles into
    /// Match only when the room it reports has this same code.
    /// </summary>
    string _partyMatchRoomCode;

    /// Explicit leave from a party game. The UI closes first so this also works
    /// from the death-loss, game-over and result screens.
    public void QuitPartyGame(MatchSession m)
    {
        // A screen holding an older session cannot quit the current one.
        if (m == null || Match != m) return;
        // Route compares party_setup, party_start, party_watch and party_result against this id
        // and drops any that match.
        _quitPartyMatchId = m.MatchId;
        Match = null;
        Joiner.StopForRanked();
        Ui.PartyResult.Pending = null; Ui.PartyResult.PendingTeamPalette = null;
        Ui.CloseAll();
        // An undecided spectator stops watching. A player who is still alive in an undecided,
        // unfinished match forfeits. Anyone already eliminated, decided or finished just leaves
        // without telling the server.
        if (m.IsSpectator && !m.Decided)
            Net.Send(new { t = "party_unwatch" });
        else if (!m.Eliminated && !m.Decided && m.Phase != MatchPhase.Finished)
            Net.Send(new { t = "forfeit" });
    }

    // Party lobbies expose Spectate only to players who are not already in
    // the party. This loads that same Director for a player already standing
    // in the target lobby, without joining a slot.
    public void RequestPartyWatch()
    {
        // No-op while a session exists, a game scene is running or a Ranked handoff is in
        // progress.
        if (Match != null || GameDirector.InGame || RankedSwitching) return;
        // Clearing the quit id stops Route from dropping the answering party_watch when it carries
        // a match id the player quit earlier.
        _quitPartyMatchId = null;
        Net.Send(new { t = "party_watch" });
    }

    /// <summary>
    /// Reached from a queued message of kind ranked. Any earlier offer is forgotten.
    /// RankedSwitching is only cleared when no handoff coroutine is running.
    /// </summary>
    public void SetRankedQueued()
    {
        RankedQueued = true; _rankedOffer = null;
        if (_rankedHandoff == null) RankedSwitching = false;
    }

    /// <summary>
    /// Tells the server first, then clears local queue state; SwitchToRanked also calls this when
    /// the Director never becomes ready.
    /// </summary>
    public void CancelRanked()
    {
        Net.Send(new { t = "cancel_ranked" });
        RankedQueued = false; _rankedOffer = null;
        if (_rankedHandoff == null) RankedSwitching = false;
    }

    /// <summary>
    /// Teardown order: notice, spectate joiner, session, room, pending results, daily result and
    /// augments, then the Director. The coroutine then polls Director.ReadyForRanked once per
    /// frame, waits one extra frame, reports the old activity, and either confirms the offer or
    /// cancels the search.
    /// </summary>
    IEnumerator SwitchToRanked()
    {
        // Both ids are read before Match and the room are cleared below, because they are reported
        // to the server after the wait.
        string oldMatchId = Match?.MatchId;
        string oldRoomCode = Ui.Room.State?.Code;
        Ui.DismissNotice();
        Joiner.StopForRanked();
        Match = null;
        Ui.Room.Clear();
        Ui.PartyResult.Pending = null; Ui.PartyResult.PendingTeamPalette = null; Ui.DailyResult.Hide(); Ui.Augments.Reset();
        Director.LeaveForRanked();

        // Never advance Ranked while the solo game or its party can still
        // report an outcome.
        float until = Time.realtimeSinceStartup + 80f;
        while (!Director.ReadyForRanked && Time.realtimeSinceStartup < until)
            yield return null;
        // Let URP/HDRP cleanup from the quit scene drain before the
        // replacement gameplay scene asks GameNetworkManager to start the host.
        yield return null;
        // Nulled before anything is sent, so CancelRanked and later queue messages can clear
        // RankedSwitching again.
        _rankedHandoff = null;

        // Sent whether or not the Director became ready; either id is null when no match or room
        // was active.
        Net.Send(new { t = "ranked_activity_left", match_id = oldMatchId, room_code = oldRoomCode });

        // The wait timed out: the search is cancelled instead of starting Ranked on top of a game
        // that may still report.
        if (!Director.ReadyForRanked)
        {
            CancelRanked();
            Ui.Toast("Could not leave the current game. Ranked search cancelled.", UiKit.Bad);
            yield break;
        }
        // If the queue was left or the offer cleared during the wait, no confirmation is sent and
        // switching simply ends.
        if (RankedQueued && _rankedOffer != null)
            Net.Send(new { t = "ranked_switch_ready", offer_id = _rankedOffer });
        else RankedSwitching = false;
    }

    void Awake()
    {
        // Every added component lives on this same GameObject, so they share its lifetime.
        I = this;
        Ui = gameObject.AddComponent<Ui>();
        Director = gameObject.AddComponent<GameDirector>();
        Joiner = gameObject.AddComponent<SpectateJoin>();
        CorpseView = gameObject.AddComponent<CorpseCamera>();
        gameObject.AddComponent<MenuMusic>();
        Net.OnMessage += Route;
        // The disconnect toast speaks of reconnecting, so this handler can run again after the
        // first login. The mod notice appears only on the first call. Later calls fall through to
        // a LastError toast only when integrity passed or listed no issues.
        Net.OnAuthenticated += () =>
        {
            Ui.OnProfileChanged();
            bool first = !_initialModNoticeChecked;
            _initialModNoticeChecked = true;
            // On a failed check with issues, the notice shows only the first time; the else branch
            // is skipped, so LastError is not toasted then.
            if (!Net.IntegrityOk && Net.IntegrityIssues.Length > 0)
            { if (first) Ui.Notice(ModNotice(Net.IntegrityIssues)); }
            else if (Net.LastError != null) Ui.Toast(Net.LastError, UiKit.Bad);
            // Room state from before authentication is dropped. The lobby replaces the room screen
            // only when that screen was in front and no session exists.
            if (Ui.Room != null && Ui.Room.InRoom)
            {
                bool current = Ui.IsCurrent(Ui.Room.Root.gameObject);
                Ui.Room.Clear();
                if (current && Match == null) Ui.ShowLobby();
            }
            // Restores the party palette for a party session and otherwise passes null to Proto.
            Proto.SetTeamPalette(Match?.IsParty == true ? Match.TeamPalette : null);
        };
        Net.OnDisconnected += () =>
        {
            // Queue state is dropped locally because the server side is gone; a running handoff
            // keeps RankedSwitching until it ends.
            RoomChat.Leave(); RankedQueued = false; _rankedOffer = null;
            if (_rankedHandoff == null) RankedSwitching = false;
            Ui.Toast("Disconnected from LCF server. Reconnecting...", UiKit.Bad);
        };
    }

    void Update()
    {
        // Retried every frame until an identity is set.
        EnsureIdentity();
        Net.Tick();
        // PlayerActivity is told each frame whether the augment picker is visible.
        SoloMicrophone.Tick(); PlayerActivity.Tick(Ui?.Augments?.Visible == true);
        // Each Consume call reports a pending warning or expiry; a warning plays an alarm and an
        // expiry is handed to the Director.
        if (PlayerActivity.ConsumeWarning()) SoundFx.EventAlarm();
        if (PlayerActivity.ConsumeExpired()) Director.OnAfkTimeout();
    }

    void OnApplicationQuit()
    {
        SoloMicrophone.Reset(); PlayerActivity.Reset();
        // Only a live match that is in game and not yet Over is forfeited on exit.
        if (Match != null && Match.InGame && Match.Phase != MatchPhase.Over)
            Net.Send(new { t = "forfeit" });
        Net.Close();
    }

    // The game may not have finished launching when the mod first loads;
    // Steam is only reachable then through GameNetworkManager.
    void EnsureIdentity()
    {
        // Returns at once after the identity is set, or while the game's network manager does not
        // exist yet.
        if (Net.HasIdentity || GameNetworkManager.Instance == null) return;
        try
        {
            // Any exception from the Steam client is logged as a warning and falls through to the
            // check below, so the next frame tries again.
            if (!GameNetworkManager.Instance.disableSteam && Steamworks.SteamClient.IsValid)
            {
                Net.SetIdentity(Steamworks.SteamClient.SteamId.Value.ToString(),
                                Steamworks.SteamClient.Name);
                return;
            }
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("Steam identity unavailable: " + e.Message); }
        // With Steam disabled, the mod is marked unavailable once. With Steam enabled but the
        // client not yet valid, nothing is set and the next frame retries.
        if (GameNetworkManager.Instance.disableSteam && !_warnedNoSteam)
        { _warnedNoSteam = true; Net.SetUnavailable("Steam is required for LCF (LAN mode is not supported)."); }
    }
    bool _warnedNoSteam;

    /// <summary>
    /// Static, so it survives a new Core instance; the integrity notice shows at most once per
    /// process.
    /// </summary>
    static bool _initialModNoticeChecked;

    /// Explains a rejection in plain words.
    static string ModNotice(string[] issues)
    {
        var list = new List<string>(); var others = new List<string>();
        foreach (string issue in issues)
        {
            // Local helper that cuts the given prefix off the issue currently being examined.
            string Rest(string prefix) => issue.Substring(prefix.Length);
            if (issue.StartsWith("other mods loaded:"))
            {
                list.AddRange(Rest("other mods loaded:").Split(','));
            }
            else if (issue.StartsWith("foreign code patches"))
            {
                var sources = System.Text.RegularExpressions.Regex.Match(issue, @"\) by ([^:]+):");
                if (sources.Success) list.AddRange(sources.Groups[1].Value.Split(','));
                else foreach (System.Text.RegularExpressions.Match m in
                         System.Text.RegularExpressions.Regex.Matches(issue, @" by ([^;]+)"))
                    list.Add(m.Groups[1].Value);
            }
            else others.Add(issue);
        }
        var named = new List<string>();
        foreach (string raw in list)
        {
            // Trim first, then strip trailing dots and spaces, so "ModA. " becomes "ModA"; empty
            // names and a bare "..." are dropped.
            string name = raw.Trim().TrimEnd('.', ' ');
            if (name.Length == 0 || name == "...") continue;
            // Every auto-named Harmony patch maps to the same label, so the duplicate check below
            // keeps just one such line.
            if (name.StartsWith("harmony-auto-")) name = "unknown mod (unnamed Harmony patch)";
            // First occurrence wins, so names keep the order in which they were reported.
            if (!named.Contains(name)) named.Add(name);
        }

        // The result uses Unity rich-text color tags, so it only reads right in a rich-text label.
        var sb = new System.Text.StringBuilder("RANKED AND MOD-LOCKED ROOMS ARE UNAVAILABLE\n");
        if (named.Count > 0)
        {
            sb.Append("\n<color=#c25604>NOT APPROVED:</color>\n");
            foreach (string name in named)
                sb.Append("<color=#fdac0d>- ").Append(name).Append("</color>\n");
        }
        foreach (string one in others) sb.Append("\n<color=#c25604>- ").Append(one).Append("</color>");
        sb.Append("\n\nDaily runs remain playable but cannot enter the leaderboard.\n" +
                  "Remove these mods and restart the game for ranked, or play in " +
                  "rooms without the mod lock.");
        return sb.ToString();
    }

    /// Prepares the current ship as a local layout-practice session.  There
    /// is no network match, recording, resume record, or ranked credit.
    public void StartLayout()
    {
        if (RankedSwitching) return;
        if (Match != null) { Ui.Toast("Leave your current game first.", UiKit.Bad); return; }
        Match = new MatchSession
        {
            MatchId = "layout", Kind = "layout", IsLayout = true, Me = Net.Me,
            Phase = MatchPhase.Loading,
            Settings = new GameSettings
            { Seed = UnityEngine.Random.Range(1, 100000000), Moon = "Experimentation",
              Weather = "mild", Banned = new List<string> { "cruiser" } },
        };
        Ui.ShowLoading(Match);
        Director.BeginMatch(Match);
    }

    /// Shows an incoming spectator's message only when that player's own
    /// game shows it: they are alive in this round and using their mic.
    static bool GameShowsChatOf(string steamId)
    {
        var sor = StartOfRound.Instance;
        var local = GameNetworkManager.Instance?.localPlayerController;
        if (sor == null || local == null || local.isPlayerDead
            || GameDirector.SpectatorClient || !ulong.TryParse(steamId, out ulong sid))
            return false;  // dead/spectating: the spooky ghost chat belongs there
        foreach (var player in sor.allPlayerScripts)
        {
            // Null slots, other ids and uncontrolled slots are skipped.
            if (player == null || player.playerSteamId != sid || !player.isPlayerControlled) continue;
            return !player.isPlayerDead;
        }
        return false;
    }

    /// Lines about the room itself, which spectators see as toasts instead.
    static bool RoomOnlyLine(string text)
    {
        if (string.IsNullOrEmpty(text)) return true;
        foreach (string marker in new[] { "joined the room", "left the room", "was kicked",
                   "was banned from the room", "is the host now", "is spectating now",
                   "is a player again", "Room settings updated" })
            if (text.Contains(marker)) return true;
        return false;
    }

    /// <summary>
    /// The palette is applied first. A missing teams array gives an empty list and turns TeamMode
    /// off. MyTeam is found by own Steam id; with no profile, "" is searched. team_respawn must be
    /// literally true. ScoreMode defaults to "ship_cruiser".
    /// </summary>
    static void ApplyTeams(MatchSession match, JObject m)
    {
        ApplyTeamPalette(match, m);
        match.Teams = m["teams"]?.ToObject<List<TeamInfo>>() ?? new List<TeamInfo>();
        match.TeamMode = match.Teams.Count > 0;
        match.MyTeam = match.Teams.Find(t => t.Members.Contains(match.Me?.SteamId ?? ""));
        match.TeamRespawn = (bool?)m["team_respawn"] == true; match.ScoreMode = (string)m["score_mode"] ?? "ship_cruiser";
        // Reads as TeamRespawn ? (respawn_pool ?? 0) : 0, so respawns are 0 without team respawn
        // and also 0 when the pool is missing.
        match.RespawnsLeft = match.TeamRespawn ? (int?)m["respawn_pool"] ?? 0 : 0;
    }

    static void ApplyTeamPalette(MatchSession match, JObject m)
    {
        // Falls back to Proto's default palette when the message carries none, and Proto is set to
        // whichever palette is chosen.
        match.TeamPalette = m["team_palette"]?.ToObject<List<TeamDefinition>>() ?? Proto.DefaultTeamPalette();
        Proto.SetTeamPalette(match.TeamPalette);
    }

    /// Death announcements for party runs: everyone sees who died, how and
    /// with what consequence.
    void OnPartyDeath(JObject m)
    {
        if (Match == null || !Match.IsParty) return;
        string who = (string)m["steam_id"];
        // Angle brackets are removed, as in opponent chat, so a name cannot open rich-text tags.
        string name = ((string)m["name"] ?? "?").Replace("<", "").Replace(">", "");
        int? team = (int?)m["team"];
        bool outOfGame = (bool?)m["out"] == true;
        // Team color when the message has a team index, otherwise the Bad color.
        Color tone = team.HasValue ? UiKit.Hex(Proto.TeamColorHex(team)) : UiKit.Bad;
        // team_left is the server's respawn count authoritatively; a player's
        // private lives value must not label teammates' lives as respawns.
        int left = (int?)m["respawns_left"] ?? 0;
        string consequence = team.HasValue
            ? "Team " + Proto.TeamName(team) + "  -  " + (outOfGame ? "no respawn left" : $"respawning  ({left} left)")
            : outOfGame ? $"Out  ({(int?)m["deaths"] ?? 0}/{(int?)m["lives"] ?? Match.Lives})"
                        : $"Deaths {(int?)m["deaths"] ?? 0}/{(int?)m["lives"] ?? Match.Lives}";
        // The local player's own death returns here, after the consequence text is built but
        // before any alert or chat line.
        if (who == Net.Me?.SteamId) return;
        // Team color for the chat tag, otherwise a fixed red.
        string tagHex = team.HasValue ? Proto.TeamColorHex(team) : "#ff4d4d";
        string cause = (string)m["cause"], label = Proto.DeathLabel(cause);
        Ui.Alert(name.ToUpperInvariant() + " DIED" + Proto.DeathSuffix(cause), consequence, tone);
        Director.ShowSystemChat("<color=" + tagHex + ">" + name + " died"
            + (label == null ? "" : " (" + label + ")") + " - " + consequence + "</color>");
    }

    /// <summary>
    /// Handles one server message by type. Two filters come first: party messages for the match the
    /// player quit, and anything outside a small allow-list during a Ranked handoff. Unknown types
    /// fall through the switch and are ignored.
    /// </summary>
    void Route(string t, JObject m)
    {
        // Only the four party message types are filtered here, and only when their match_id equals
        // the remembered quit id.
        if ((t == "party_setup" || t == "party_start" || t == "party_watch" || t == "party_result")
            && _quitPartyMatchId != null && (string)m["match_id"] == _quitPartyMatchId) return;
        // Ranked either starts or cancels before session changes.  Other
        // messages are only acknowledging the queue and would retarget
        // Director by altering Match.Kind during the switch.
        if (RankedSwitching && t != "ranked_offer" && t != "queued"
            && t != "ranked_queue_left"
            && t != "match_found" && t != "server_notice" && t != "server_shutdown"
            && t != "error" && t != "welcome" && t != "pong") return;
        switch (t)
        {
            // An offer that arrives after the player left the queue is declined with
            // cancel_ranked. A second offer during a handoff only replaces _rankedOffer, which
            // SwitchToRanked reads at its end.
            case "ranked_offer":
                if (!RankedQueued) { Net.Send(new { t = "cancel_ranked" }); break; }
                RankedQueued = true;
                RankedSwitching = true; _rankedOffer = (string)m["offer_id"];
                if (_rankedHandoff == null) _rankedHandoff = StartCoroutine(SwitchToRanked());
                break;
            case "ranked_queue_left":
                RankedQueued = false; _rankedOffer = null;
                if (_rankedHandoff == null) RankedSwitching = false;
                break;
            case "error":
                Ui.Toast((string)m["message"], UiKit.Bad);
                break;
            case "rooms":
                // A missing rooms array shows an empty list.
                Ui.Lobby.SetRooms(m["rooms"]?.ToObject<RoomInfo[]>() ?? System.Array.Empty<RoomInfo>());
                break;
            case "lobby_stats":
                // Missing counts show as 0, except quick_members, which passes -1.
                Ui.Lobby.SetStats((int?)m["searching"] ?? 0, (int?)m["playing"] ?? 0,
                                  (int?)m["rooms"] ?? 0, (int?)m["online"] ?? 0);
                Ui.Lobby.SetQuickStats((int?)m["quick_members"] ?? -1, (int?)m["quick_playing"] ?? 0);
                break;
            // A profile whose Steam id is the local player's replaces Net.Me. With updated set,
            // every copy held by the session is swapped and any open profile view is refreshed.
            // Without it, the profile is opened in the lobby as a view.
            case "player_profile": {
                var profile = m["profile"]?.ToObject<Profile>();
                if (profile == null) break;
                if (!string.IsNullOrEmpty(profile.SteamId) && profile.SteamId == Net.Me?.SteamId)
                {
                    Net.Me = profile; Ui.OnProfileChanged();
                }
                if ((bool?)m["updated"] == true)
                {
                    if (Match != null)
                    {
                        if (Match.Me?.SteamId == profile.SteamId) Match.Me = profile;
                        if (Match.Opponent?.SteamId == profile.SteamId) Match.Opponent = profile;
                        // Every party slot with the same Steam id is replaced, not only the first.
                        for (int i = 0; i < Match.PartyPlayers.Count; i++)
                            if (Match.PartyPlayers[i]?.SteamId == profile.SteamId)
                                Match.PartyPlayers[i] = profile;
                    }
                    Ui.RefreshOpenProfile(profile);
                }
                else Ui.Lobby.ShowProfile(profile);
                break;
            }
            case "daily_info":
                Ui.Lobby.Daily?.Set(m);
                break;
            // Creates a daily session in Loading with lives defaulting to MaxDeaths and starts its
            // pace tracking; nothing here begins the game scene.
            case "daily_go":
                Match = new MatchSession { MatchId = (string)m["match_id"], Kind = "daily", Me = Net.Me,
                    Lives = (int?)m["lives"] ?? MatchSession.MaxDeaths, Phase = MatchPhase.Loading };
                Match.DailyPace.Start(Match.MatchId, (string)m["day"], (bool?)m["first"]);
                break;
            case "daily_pace":
                // Ignored outside a daily session, or when entries is missing or not a JSON array;
                // a missing score counts as 0.
                if (Match == null || !Match.IsDaily) break;
                if (!(m["entries"] is JArray pace)) break; var paceEntries = new List<DailyPace.Entry>();
                foreach (var e in pace) paceEntries.Add(new DailyPace.Entry
                { SteamId = (string)e["steam_id"], Name = (string)e["name"], Score = (long?)e["score"] ?? 0L });
                Match.DailyPace.Apply((string)m["match_id"], (string)m["day"],
                                      (bool?)m["first"] == true, paceEntries);
                break;
            case "daily_result":
                // Ends a running daily session first; the result screen opens even when no daily
                // session exists.
                if (Match != null && Match.IsDaily) { Match.Phase = MatchPhase.Over; Director.OnMatchOver(); }
                Ui.DailyResult.Show(m);
                break;
            case "party_state": {
                // The room screen always gets the new state. Profiles are copied into the session
                // only for a party match that is not Over, whose room is in game and has the same
                // code as when it started. Members not already in PartyPlayers are skipped.
                PartyState partyState = m.ToObject<PartyState>();
                Ui.Room.SetState(partyState);
                if (Match != null && Match.IsParty && Match.Phase != MatchPhase.Over
                    && partyState.InGame && !string.IsNullOrEmpty(_partyMatchRoomCode)
                    && partyState.Code == _partyMatchRoomCode)
                {
                    List<Profile> changed = new List<Profile>();
                    foreach (PartyMember member in partyState.Members)
                    {
                        Profile profile = member?.Profile;
                        if (string.IsNullOrEmpty(profile?.SteamId)) continue;
                        int index = Match.PartyPlayers.FindIndex(p => p?.SteamId == profile.SteamId);
                        if (index < 0) continue;
                        Match.PartyPlayers[index] = profile;
                        if (Match.Me?.SteamId == profile.SteamId) Match.Me = profile;
                        if (Match.Opponent?.SteamId == profile.SteamId) Match.Opponent = profile;
                        changed.Add(profile);
                    }
                    // Refreshes run after all swaps, so each open view sees the updated session.
                    foreach (Profile profile in changed) Ui.RefreshOpenProfile(profile);
                }
                // The room screen opens only when there is no session and no result screen is
                // open.
                if (Match == null && !Ui.ResultOpen) Ui.ShowRoom();
                break; }
            case "party_chat": {
                var sender = (string)m["steam_id"];
                string name = (string)m["name"], line = (string)m["text"];
                bool system = (bool?)m["system"] == true;
                // This system line is dropped entirely and never reaches the chat journal.
                if (system && line == "Room settings updated") break;
                // A prefix is used only when the prefix field is a JSON object; the chat HUD is
                // ensured before any line is added.
                string linePrefix = UiKit.PrefixSpace(m["prefix"] is JToken prefixToken && prefixToken.Type == JTokenType.Object ? m["prefix"].ToObject<NamePrefix>() : null); RoomChatHud.Ensure(HUDManager.Instance);
                int? teamIndex = (int?)m["team"];
                // A sender listed in the room takes the room's spectator flag. Otherwise, within a
                // party session, a sender with no party profile counts as a spectator.
                bool spectator = Ui.Room.State?.Members.Find(x => x.Profile?.SteamId == sender) is PartyMember member
                    ? member.Spectator
                    : Match != null && Match.IsParty && sender != null && Match.PartyProfile(sender) == null;
                // The last argument is true for player lines and for system lines that are not
                // about the room itself.
                RoomChat.Add(sender, name, line, system, linePrefix, teamIndex,
                             sender == Net.Me?.SteamId, spectator, !system || !RoomOnlyLine(line));
                Ui.Room.SyncChat(); Ui.Setup.SyncRoomChat(); Ui.PartyResult.SyncRoomChat();
                // In a running party game, system lines that are not room-only show in gold in
                // game chat and room-only ones show nowhere there; either way the case ends.
                if (Match != null && Match.IsParty && GameDirector.InGame)
                {
                    if (system)
                    {
                        if (!RoomOnlyLine(line)) Director.ShowSystemChat(
                            "<color=#ffd34d>" + line + "</color>");
                        break;
                    }
                    // Own lines are not repeated, nor teammates' lines that
                    // their own game already shows in the moon.
                    if (sender != Net.Me?.SteamId
                        && !(sender == null && name == Net.Me?.Name)
                        && !(Match.TeamMode && Match.MyTeam != null
                             && Match.MyTeam.Members.Contains(sender ?? "")
                             && GameShowsChatOf(sender)))
                        Director.ShowOpponentChat(linePrefix + SpectatorChat.Name(name, sender, teamIndex), line);
                }
                break; }
            // Ignored unless the message marks this client as a spectator or lists the local Steam
            // id among the players. Here TeamMode comes from the captains list, while ApplyTeams
            // later derives it from the team count. BanCount defaults to 1.
            case "party_setup": {
                var players = m["players"]?.ToObject<List<Profile>>() ?? new List<Profile>();
                bool watching = (bool?)m["spectator"] == true;
                if (!watching && !players.Exists(p => p.SteamId == Net.Me?.SteamId)) break;
                _partyMatchRoomCode = Ui.Room.State?.Code;
                Match = new MatchSession
                {
                    MatchId = (string)m["match_id"],
                    Kind = (string)m["kind"] ?? "custom",
                    IsParty = true, IsSpectator = watching,
                    Me = players.Find(p => p.SteamId == Net.Me?.SteamId) ?? Net.Me,
                    PartyPlayers = players, Lives = (int?)m["lives"] ?? PartyOptions.DefaultLives,
                    BanCount = (int?)m["ban_count"] ?? 1,
                    Phase = MatchPhase.Setup
                };
                Match.Captains = m["captains"]?.ToObject<List<string>>() ?? new List<string>();
                Match.TeamMode = Match.Captains.Count > 0;
                ApplyTeamPalette(Match, m);
                Match.Teams = m["teams"]?.ToObject<List<TeamInfo>>() ?? new List<TeamInfo>();
                Match.MyTeam = Match.Teams.Find(x => x.Members.Contains(Match.Me?.SteamId ?? ""));
                Match.VersusMs = (int?)m["versus_ms"] ?? 0;
                // The versus screen shows only with a positive delay and two sides, for example
                // 3000 ms becoming 3 seconds. Otherwise spectators wait for setup and players get
                // no screen change here.
                if (Match.VersusMs > 0 && Match.TwoSides)
                {
                    Match.Phase = MatchPhase.Found;
                    Ui.ShowVersus(Match, Match.VersusMs / 1000f);
                }
                else if (watching) Ui.Setup.WaitForSetup();
                break;
            }
            // Without a matching player session (none, a spectator one, or another match id), the
            // session is built from this message, but only if the local id is listed. A matching
            // session gets settings, lives and teams, then loads once the setup screen has closed.
            case "party_start": {
                if (Match == null || !Match.IsParty || Match.IsSpectator
                    || Match.MatchId != (string)m["match_id"])
                {
                    // No matching setup here: the session is built from the start message.
                    var startPlayers = m["players"]?.ToObject<List<Profile>>() ?? new List<Profile>();
                    if (!startPlayers.Exists(p => p.SteamId == Net.Me?.SteamId)) break;
                    _partyMatchRoomCode = Ui.Room.State?.Code;
                    Match = new MatchSession
                    {
                        MatchId = (string)m["match_id"], Kind = (string)m["kind"] ?? "custom",
                        IsParty = true, Me = startPlayers.Find(p => p.SteamId == Net.Me?.SteamId) ?? Net.Me,
                        PartyPlayers = startPlayers, Lives = (int?)m["lives"] ?? PartyOptions.DefaultLives,
                        Settings = m["settings"]?.ToObject<GameSettings>(), Phase = MatchPhase.Loading
                    };
                    ApplyTeams(Match, m);
                    Ui.ShowLoading(Match);
                    // As after a setup: only captains open the ship.
                    if (Match.IsCaptain) Director.BeginMatch(Match);
                    else Ui.SetLoadingStatus("Waiting for your captain to open the ship...");
                    break;
                }
                Match.Settings = m["settings"]?.ToObject<GameSettings>();
                Match.Lives = (int?)m["lives"] ?? Match.Lives;
                Match.Phase = MatchPhase.Loading;
                ApplyTeams(Match, m);
                // Captured so the callback can tell whether the session was replaced while the
                // setup screen closed.
                var starting = Match;
                Ui.Setup.CloseThen(() =>
                {
                    // A replaced session or a Ranked handoff begun during the close cancels the
                    // load.
                    if (Match != starting || RankedSwitching) return;
                    Ui.ShowLoading(starting);
                    if (starting.IsCaptain) Director.BeginMatch(starting);
                    else Ui.SetLoadingStatus("Waiting for your captain to open the ship...");
                }); break;
            }
            case "join_team_lobby":
                // Only non-spectator, non-captain players of a team match follow their captain's
                // lobby.
                if (Match == null || Match.IsSpectator || !Match.TeamMode || Match.IsCaptain) break;
                Director.JoinTeamGame((string)m["lobby_id"], (string)m["captain"]);
                break;
            case "team_death":
                if (Match == null || !Match.TeamMode) break;
                // A missing respawn count keeps the current value.
                Match.RespawnsLeft = (int?)m["respawns_left"] ?? Match.RespawnsLeft;
                Director.OnTeamDeath((string)m["steam_id"], (string)m["name"], (bool?)m["revive"] == true);
                break;
            case "party_death":
                OnPartyDeath(m);
                break;
            case "party_watch": {
                // Watching is allowed with no session, or to complete a pending spectator session
                // for the same match still in Setup or Found. Since && binds before ||, a running
                // game scene blocks it in every case.
                bool pendingWatch = Match != null && Match.IsParty && Match.IsSpectator
                    && Match.MatchId == (string)m["match_id"]
                    && (Match.Phase == MatchPhase.Setup || Match.Phase == MatchPhase.Found);
                if (Match != null && !pendingWatch || GameDirector.InGame) break;
                var watchers = m["players"]?.ToObject<List<Profile>>() ?? new List<Profile>();
                _partyMatchRoomCode = Ui.Room.State?.Code;
                Match = new MatchSession
                {
                    MatchId = (string)m["match_id"], Kind = (string)m["kind"] ?? "custom",
                    IsParty = true, IsSpectator = true, Me = Net.Me, PartyPlayers = watchers,
                    Lives = (int?)m["lives"] ?? PartyOptions.DefaultLives, Settings = m["settings"]?.ToObject<GameSettings>(),
                    ScoreMode = (string)m["score_mode"] ?? "ship_cruiser", Phase = MatchPhase.Loading
                };
                ApplyTeamPalette(Match, m);
                Match.Teams = m["teams"]?.ToObject<List<TeamInfo>>() ?? new List<TeamInfo>();
                Match.TeamMode = Match.Teams.Count > 0;
                var watching = Match;
                // Spectators load through the joiner, not Director.BeginMatch, with the same
                // replaced-session and Ranked checks.
                Ui.Setup.CloseThen(() => {
                    if (Match != watching || RankedSwitching) return;
                    Ui.ShowLoading(watching);
                    Joiner.Begin(watching);
                });
                break; }
            case "augment_offer":
                // Augment offers reach only non-spectators whose settings name the augment mode.
                if (Match == null || Match.IsSpectator || Match.Settings?.Mode != "augment") break;
                Ui.Augments?.Offer(m.ToObject<AugmentOffer>());
                break;
            case "party_update_result":
                Ui.Room.SettingsApplied((string)m["request_id"]); break;
            case "augment_picked":
                if (Match == null || Match.IsSpectator || Match.Settings?.Mode != "augment"
                    || Match.MatchId != (string)m["match_id"]) break;
                // Also requires the same match id; the selection is copied into a new list before
                // being passed to AugmentRules and the picker.
                var picked = m.ToObject<AugmentPicked>(); Match.SelectedAugments = new List<string>(picked.Selected);
                AugmentRules.SetSelected(Match.SelectedAugments); Ui.Augments?.Picked(picked); break;
            case "party_watchers":
                Joiner.SetWatchers((string)m["match_id"], m["watchers"]?.ToObject<List<string>>());
                break;
            case "party_scores":
                if (Match == null || !Match.IsParty) break;
                // A missing players array keeps the previous scores.
                Match.Scores = m["players"]?.ToObject<List<PartyPlayerState>>() ?? Match.Scores;
                break;
            case "party_result":
                // The pending standings and palette are stored whether or not they belong to the
                // current session, and the palette is applied to Proto at once.
                var partyStandings = m["standings"]?.ToObject<List<Standing>>() ?? new List<Standing>();
                Ui.PartyResult.PendingTeamPalette = m["team_palette"]?.ToObject<List<TeamDefinition>>() ?? Proto.DefaultTeamPalette();
                Proto.SetTeamPalette(Ui.PartyResult.PendingTeamPalette);
                Ui.PartyResult.Pending = partyStandings;
                // For the current party match: standings saved, match Over, then out of the scene.
                // With no scene running, the session is dropped and the room screen shown
                // directly.
                if (Match != null && Match.IsParty && Match.MatchId == (string)m["match_id"])
                {
                    Match.Standings = partyStandings;
                    Match.Phase = MatchPhase.Over;
                    Director.OnMatchOver();
                    if (GameDirector.InGame) Director.LeaveToMenu();
                    else { Match = null; Ui.ShowRoom(); }
                }
                break;
            case "party_left":
                // Pending results are cleared with the room. The lobby is shown only when no
                // session exists; any reason is toasted.
                Ui.Room.Clear();
                Ui.PartyResult.Pending = null; Ui.PartyResult.PendingTeamPalette = null;
                string partyReason = (string)m["reason"];
                if (!string.IsNullOrEmpty(partyReason)) Ui.Toast(partyReason, UiKit.Bad);
                if (Match == null) Ui.ShowLobby();
                break;
            case "leaderboard":
                Ui.Lobby.SetLeaderboard(m["entries"]?.ToObject<LeaderboardEntry[]>()
                    ?? System.Array.Empty<LeaderboardEntry>(), (int?)m["total"] ?? 0);
                break;
            case "room_created":
                Ui.ShowWaiting((string)m["code"], (string)m["kind"], m["options"]?.ToObject<RoomOptions>());
                break;
            case "queued":
                // Ranked queueing only updates the flags; every other kind shows the waiting
                // screen as quick.
                if ((string)m["kind"] == "ranked") SetRankedQueued();
                else Ui.ShowWaiting(null, "quick", null);
                break;
            case "server_notice": {
                // A restart reservation is advisory; already-started scenes
                // continue until the server's deadline, while new games and
                // prepared handoffs are refused normally.
                string notice = (string)m["message"] ?? ""; long? rs = (long?)m["shutdown_in"];
                // Seconds are rounded up to minutes with a floor of 1: 61 gives 2, 60 gives 1, and
                // 0 gives 1.
                string title = rs.HasValue ? $"SERVER RESTART IN {System.Math.Max(1L, (rs.Value + 59L) / 60L)} MIN" : "SERVER NOTICE";
                Ui.Alert(title, notice, UiKit.Gold);
                if (GameDirector.InGame) Director.ShowSystemChat("<color=#ffd34d>[LCF] " + notice + "</color>");
                break;
            }
            case "server_shutdown":
                // Clears the queue and the session but not RankedSwitching. In a scene, the
                // Director aborts to the menu; otherwise a toast is shown and the lobby opens.
                RankedQueued = false; _rankedOffer = null;
                string shutdown = (string)m["message"] ?? "The LCF server is shutting down.";
                bool inScene = GameDirector.InGame; Match = null;
                if (inScene) Director.AbortToMenu(shutdown);
                else { Ui.Toast(shutdown, UiKit.Bad); Ui.ShowLobby(); }
                break;
            case "left":
                if (Match == null) Ui.ShowLobby();
                break;
            case "seed_reroll_vote":
                // Seed votes apply only to non-party matches. The timeout defaults to 60000 ms,
                // which is 60 seconds.
                if (Match == null || Match.IsParty) break;
                float seedVoteTimeout = ((long?)m["timeout_ms"] ?? 60000) / 1000f;
                string seedVoter = (string)m["name"] ?? "Opponent";
                // The local player's own vote starts the local deadline. An opponent's vote starts
                // the opponent deadline and prompts the player to answer through ESC.
                if (m["mine"] != null && (bool?)m["mine"] == true)
                {
                    Match.MySeedVoteUntil = Time.realtimeSinceStartup + seedVoteTimeout;
                    Director.ShowSystemChat(string.Format("<color=#ffd34d>Seed reroll vote sent. Waiting for {0} ({1:0}s).</color>",
                        seedVoter, seedVoteTimeout));
                }
                else
                {
                    Match.OppSeedVoteUntil = Time.realtimeSinceStartup + seedVoteTimeout;
                    Ui.Alert(seedVoter.ToUpperInvariant() + " WANTS A NEW SEED",
                             string.Format("ESC  >  vote within {0:0}s to restart on a new map (same moon, bans and events)", seedVoteTimeout),
                             UiKit.Gold);
                    Director.ShowSystemChat(string.Format("<color=#ffd34d>{0} wants to reroll the seed. Press ESC and vote within {1:0}s.</color>",
                        seedVoter, seedVoteTimeout));
                }
                break;
            case "seed_rerolled":
                if (Match == null || Match.IsParty) break;
                // New generation on both clients: the server sent fresh
                // settings for the same moon, bans and events.
                Match.Settings = m["settings"]?.ToObject<GameSettings>() ?? Match.Settings;
                Match.SeedRerollsLeft = (int?)m["rerolls_left"] ?? Match.SeedRerollsLeft - 1;
                // Deadlines, deaths, scores and finish flags are reset because the run restarts
                // from Loading on a new map.
                Match.MySeedVoteUntil = Match.OppSeedVoteUntil = 0f;
                Match.OppDeaths = Match.MyDeaths = 0; Match.MyScore = Match.OppScore = 0;
                Match.OppFinished = false; Match.Eliminated = false; Match.Hurt = false;
                Match.Phase = MatchPhase.Loading;
                Ui.Alert("NEW SEED", "Both voted: restarting on " + Match.Settings?.Moon + " with a new map...", UiKit.Gold);
                Director.RestartWithNewSeed();
                break;
            case "rematch_status":
                Ui.Result.SetRematch((bool?)m["you"] == true, (bool?)m["opponent"] == true,
                                     (bool?)m["available"] == true);
                break;
            case "match_found":
                // A ranked match clears every Ranked flag, including RankedSwitching, without
                // checking whether a handoff coroutine is still running.
                if ((string)m["kind"] == "ranked") { RankedQueued = RankedSwitching = false; _rankedOffer = null; }
                // A running scene is left before the new session replaces Match.
                if (GameDirector.InGame) Director.LeaveForSpectate();
                Match = new MatchSession
                {
                    MatchId = (string)m["match_id"],
                    Kind = (string)m["kind"],
                    Me = m["you"]?.ToObject<Profile>(),
                    Opponent = m["opponent"]?.ToObject<Profile>(),
                    Phase = MatchPhase.Found
                };
                // The versus delay defaults to 3500 ms, shown for 3.5 seconds.
                Ui.ShowVersus(Match, ((long?)m["delay_ms"] ?? 3500) / 1000f);
                break;
            case "moon_rolled":
                if (Match == null) break;
                Match.Phase = MatchPhase.Setup;
                // rerolls_left and can_vote are cast without defaults, so the message must carry
                // them. The vote timeout defaults to 20 seconds.
                Ui.Setup.MoonRolled((string)m["moon"], m["pool"]?.ToObject<string[]>(),
                    (int)m["rerolls_left"], (bool)m["can_vote"],
                    ((long?)m["vote_timeout_ms"] ?? 20000) / 1000f,
                    (bool?)m["fixed"] == true);
                break;
            case "moon_vote_status":
                // opponent_voted is read without a default and must be present.
                Ui.Setup.MoonVoteStatus((bool?)m["you"], (bool)m["opponent_voted"],
                                        (int?)m["voted"], (int?)m["total"],
                                        m["votes"]?.ToObject<List<PlayerVote>>());
                break;
            case "moon_final":
                Ui.Setup.MoonFinal((string)m["moon"]);
                break;
            case "moon_choice_phase":
                if (Match == null) break;
                Ui.Setup.MoonChoicePhase(m["pool"]?.ToObject<string[]>() ?? System.Array.Empty<string>(),
                    ((long?)m["timeout_ms"] ?? 20000) / 1000f);
                break;
            case "moon_choice_status":
                if (Match == null) break;
                Ui.Setup.MoonChoiceStatus(m["votes"]?.ToObject<List<PlayerMoonChoice>>());
                break;
            case "moon_choice_result":
                if (Match == null) break;
                Ui.Setup.MoonChoiceResult((string)m["moon"], m["tie"]?.ToObject<string[]>() ?? System.Array.Empty<string>(),
                    m["votes"]?.ToObject<List<PlayerMoonChoice>>());
                break;
            case "ban_phase":
                // The tool list falls back to Proto.Tools, and the timeout to 30 seconds.
                Ui.Setup.BanPhase(m["tools"]?.ToObject<string[]>() ?? Proto.Tools,
                    ((long?)m["timeout_ms"] ?? 30000) / 1000f,
                    (bool?)m["secret_vote"] == true);
                break;
            case "ban_status":
                // opponent_picked is read without a default and must be present.
                Ui.Setup.BanStatus((bool)m["opponent_picked"], (int?)m["picked"], (int?)m["total"],
                    m["picks"]?.ToObject<List<PlayerPick>>());
                break;
            case "bans_revealed":
                Ui.Setup.BansRevealed((string)m["your_ban"], (string)m["opponent_ban"],
                    m["banned"]?.ToObject<string[]>() ?? System.Array.Empty<string>(),
                    m["tally"]?.ToObject<List<ToolVotes>>(), m["tie"]?.ToObject<string[]>(),
                    m["picks"]?.ToObject<List<PlayerPick>>());
                break;
            case "event_rolled":
                // An explicit JSON null event becomes null rather than an empty object.
                Ui.Setup.EventRolled((bool)m["triggered"],
                    m["event"]?.Type == JTokenType.Null ? null : m["event"]?.ToObject<GameEvent>(),
                    m["pool"]?.ToObject<string[]>() ?? System.Array.Empty<string>(),
                    (bool?)m["fixed"] == true,
                    m["extra"]?.ToObject<List<GameEvent>>() ?? new List<GameEvent>());
                break;
            case "game_start": {
                // Spectators ignore it. Settings are read without a null check, so a game_start
                // must carry them. Lives from settings override the session only when positive.
                if (Match == null || Match.IsSpectator) break;
                Match.Settings = m["settings"].ToObject<GameSettings>();
                if (Match.Settings != null && Match.Settings.Lives > 0) Match.Lives = Match.Settings.Lives;
                Match.Phase = MatchPhase.Loading;
                var starting = Match;
                // Same pattern as party_start: load only if the session survived the setup close
                // and no Ranked handoff began.
                Ui.Setup.CloseThen(() =>
                {
                    if (Match != starting || RankedSwitching) return;
                    Ui.ShowLoading(starting);
                    Director.BeginMatch(starting);
                });
                break; }
            case "go":
                Director.OnGo();
                break;
            case "opponent_chat": {
                // A prefix is used only when the prefix field is a JSON object.
                string op = UiKit.PrefixSpace(m["prefix"]?.Type == JTokenType.Object ? m["prefix"].ToObject<NamePrefix>() : null);
                // Angle brackets are stripped so a name cannot open rich-text tags.
                string who = ((string)m["name"] ?? "").Replace("<", "").Replace(">", "");
                // The setup chat gets the line first, then the result chat; only when both return
                // false does it go to in-game chat.
                if (!Ui.Setup.AddChat(who, (string)m["text"], false, op) && !Ui.Result.AddChat(who, (string)m["text"], op))
                    Director.ShowOpponentChat(op + "<color=#ff3b1f>" + who + "</color>", (string)m["text"]);
                break;
            }
            case "opponent_death":
                if (Match == null) break;
                Match.OppDeaths = (int)m["deaths"];
                string cause = (string)m["cause"], causeLabel = Proto.DeathLabel(cause);
                // Out when deaths reach lives: with 3 lives, the third death marks the opponent
                // out. The text then depends on whether the local player is also eliminated.
                bool oppOut = Match.OppDeaths >= Match.Lives;
                Ui.Alert(Match.Opponent?.Name + " DIED" + Proto.DeathSuffix(cause),
                         oppOut ? (Match.Eliminated ? "Both out of lives"
                                                    : "OUT OF LIVES  -  leave the moon alive to win")
                                : $"Deaths {Match.OppDeaths}/{Match.Lives}",
                         UiKit.Bad);
                Director.ShowSystemChat($"<color=#ff4d4d>{Match.Opponent?.Name} died"
                    + (causeLabel == null ? "" : " (" + causeLabel + ")")
                    + $" ({Match.OppDeaths}/{Match.Lives})</color>");
                break;
            case "opponent_score":
                if (Match == null) break;
                // Score and death counts in these messages are read without defaults and must be
                // present.
                Match.OppScore = (long)m["value"];
                break;
            case "opponent_finished":
                if (Match == null) break;
                // Marks the opponent finished and replaces their score with the final one.
                Match.OppFinished = true;
                Match.OppScore = (long)m["score"];
                Ui.Alert(Match.Opponent?.Name + " LEFT THE MOON",
                         "Final: " + UiKit.Money(Match.OppScore), UiKit.Gold);
                break;
            case "opponent_connection":
                if (Match == null) break;
                Match.OppConnected = (bool)m["connected"];
                // Each connection change toasts; a disconnect is shown as a 90 second window to
                // return.
                Ui.Toast(Match.OppConnected ? "Opponent reconnected." : "Opponent disconnected (90s to come back).",
                         Match.OppConnected ? UiKit.Good : UiKit.Bad);
                break;
            case "death_ack":
                if (Match == null) break;
                Match.MyDeaths = (int)m["deaths"];
                // The eliminated flag is required; true hands elimination to the Director.
                if ((bool)m["eliminated"]) Director.OnEliminated();
                break;
            case "match_result":
                // Any note is shown and any profile replaces Net.Me. With no session, only a
                // summary toast of the last match appears. Otherwise the session ends at once and
                // the result screen opens.
                var res = m.ToObject<MatchResult>();
                // One-time note from the server.
                string note = (string)m["note"];
                if (!string.IsNullOrEmpty(note)) Ui.Toast(note, UiKit.Blue);
                if (res.Profile != null) Net.Me = res.Profile;
                if (Match == null)
                {
                    // Any result other than "win" or "draw" is shown as a loss with its reason.
                    Ui.Toast(res.Result == "win" ? "Your last match: WIN"
                        : res.Result == "draw" ? "Your last match: DRAW"
                        : "Your last match: LOSS (" + res.Reason + ")",
                        res.Result == "win" ? UiKit.Gold : UiKit.Bad);
                    Ui.OnProfileChanged();
                }
                else
                {
                    // End the game immediately.
                    Match.Result = res;
                    Match.Phase = MatchPhase.Over;
                    Director.OnMatchOver();
                    Ui.ShowResult(Match);
                }
                break;
            case "match_cancelled":
                string why = (string)m["reason"];
                // Inside a running scene, the Director aborts to the menu with the reason.
                // Otherwise the session is dropped, the lobby shown and the reason toasted.
                if (Match != null && GameDirector.InGame) { Match = null; Director.AbortToMenu("Match cancelled: " + why); }
                else { Match = null; Ui.ShowLobby(); Ui.Toast("Match cancelled: " + why, UiKit.Bad); }
                break;
            case "resume":
                // Daily pace restarts only when daily_first is a real JSON boolean for the same
                // daily match.
                if (Match != null && Match.IsDaily && Match.MatchId == (string)m["match_id"]
                    && m["daily_first"]?.Type == JTokenType.Boolean)
                    Match.DailyPace.Start(Match.MatchId, (string)m["daily_day"], (bool?)m["daily_first"]);
                // An eliminated player of the same match only restores the opponent's figures.
                if (Match != null && Match.MatchId == (string)m["match_id"] && Match.Eliminated)
                {
                    Match.OppDeaths = (int)m["opponent_deaths"];
                    Match.OppScore = (long)m["opponent_score"];
                }
                else if (Match != null && Match.MatchId == (string)m["match_id"]
                         && GameDirector.HostedMatch)
                {
                    // As host of the same match, all counters are restored from the server before
                    // the started flag picks between resuming in place and reporting ready.
                    Match.MyDeaths = (int)m["your_deaths"];
                    Match.OppDeaths = (int)m["opponent_deaths"];
                    Match.OppScore = (long)m["opponent_score"];
                    // A run already in progress must resume where it is:
                    // restarting the scene would roll the game back to the
                    // starting ship.
                    if ((bool)m["started"]) Director.OnResumed();
                    else Net.Send(new
                    {
                        t = "ready", integrity = Integrity.Snapshot(), baseline = Watchdog.BaselineObject
                    });
                }
                else
                {
                    // Any resume that matches neither branch is forfeited, including when there is
                    // no session at all or the match id differs.
                    Net.Send(new { t = "forfeit" });
                }
                break;
            case "welcome":
                Ui.OnProfileChanged();
                long? shutdownIn = (long?)m["shutdown_in"];
                if (shutdownIn.HasValue) { long seconds = shutdownIn.Value;
                    // Same rounding as server_notice: (seconds + 59) / 60 with a floor of 1, so 125
                    // seconds show as 3 minutes.
                    Ui.Alert($"SERVER RESTART IN {System.Math.Max(1L, (seconds + 59L) / 60L)} MIN", "Running games go on; no new games can start.", UiKit.Gold); }
                // Runs on every welcome, after the restart check.
                RemoteIcons.Refresh();
                break;
            case "my_badges":
                // Without a worn array, an array of two nulls is used; own profile and prefix
                // update only when Net.Me exists, while the lobby badges always update.
                long?[] worn = m["worn"]?.ToObject<long?[]>() ?? new long?[2];
                if (Net.Me != null) { Net.Me.Worn = worn; Net.Me.Prefix = m["prefix"]?.ToObject<NamePrefix>(); Ui.OnProfileChanged(); }
                Ui.Lobby.SetMyBadges(m["badges"]?.ToObject<List<BadgeRef>>() ?? new List<BadgeRef>(), worn);
                break;
        }
    }

}
}
