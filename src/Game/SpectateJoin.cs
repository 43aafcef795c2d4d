/*
 * Lets this client watch another player's live game, and lets a hosting player serve such
 * watchers. On the watcher side, Begin picks a target and leaves the current game for the menu.
 * OnMenu then starts JoinRoutine, which connects to the target host by Steam id, takes a spare
 * server-owned player object, replays the level change and landing locally, and turns on the
 * spectate camera. Any failure goes through Failed, which retries, moves to another target or
 * gives up. On the host side, Approve admits spectators, who move from WaitingClients to
 * ReadyClients. LateUpdate then sends them a go signal and state blocks once a second, while a
 * separate viewer-count exchange tells playing clients how many watch them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Steamworks;
using Unity.Collections;
using Unity.Netcode;
using LCF.Net;
using LCF.UI;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UiKit = LCF.UI.UiKit;
using Unity.Netcode.Transports.UTP;

namespace LCF.Game {
    // Watch another player's live game from this one:
    //
    //   - Party match: pick who to watch from a list. Versus: the opponent.
    //
    //   - This client connects to the watched player's game the way a player joins a
    //     friend, takes an unused server-owned player object, lands with them and
    //     follows their players with the spectate camera.
    //
    //   - The host admits only approved spectators, tells them when its ship is on the
    //     moon, and sends them player, enemy and ship state.
    public class SpectateJoin : MonoBehaviour {
        /// <summary>
        /// Tag searched for in the NetworkManager connection data; ClearMarker cuts the data off at
        /// a comma followed by this tag.
        /// </summary>
        private const string Marker = "lcfspec";
        /// <summary>
        /// The first byte picks the kind: 2 is the go signal, 3 is a world snapshot for
        /// SpectateWorld.Apply, and any other value is parsed by ApplyState, which accepts only 1.
        /// </summary>
        private const string MsgToClient = "LCF.SpecS";          // host -> spectators: game state
        /// <summary>
        /// A single byte: 2 is the hello sent while waiting for the landing; anything else, or an
        /// empty payload, means landed and asks for the full state.
        /// </summary>
        private const string MsgToHost = "LCF.SpecC";            // spectator -> host
        /// <summary>
        /// Payloads on this channel and the next are built by ViewerPacket and carry the match id,
        /// so a packet from another match is dropped.
        /// </summary>
        private const string MsgViewerTarget = "LCF.SpecTarget1"; // spectator -> host: who they are watching
        private const string MsgViewerCount = "LCF.SpecCount1";   // host -> player: how many watch them
        /// <summary>
        /// Caps how many spectators Approve admits, and bounds any viewer count a playing client
        /// accepts from the host.
        /// </summary>
        private const int MaxSpectators = 60;
        /// <summary>
        /// Transient failures against one target are retried up to this many times before GiveUp.
        /// </summary>
        private const int MaxTries = 12;
        // How long to keep waiting for a host that is not yet in a watchable match.
        private const float MaxWaitSeconds = 180f;
        // How long a connected spectator waits for the host's ship to land.
        private const float MaxLandingWait = 300f;

        /// <summary>
        /// The match this watch serves; cleared when the watch ends, and most steps stop as soon as
        /// Core.I.Match is no longer this object.
        /// </summary>
        private MatchSession _match;
        /// <summary>
        /// Steam id of the game being watched or joined; it is passed to StartClient and compared
        /// against targets.
        /// </summary>
        private ulong _host;
        /// <summary>
        /// _tries counts failed connects and _waits counts "not ready" refusals for the current
        /// target; both reset on a target change, and a sum of 3 makes Failed look for another
        /// target.
        /// </summary>
        private int _tries, _waits;
        /// <summary>
        /// Host-side time of the next periodic state send; setting it to 0 makes HostTick send on
        /// its next frame.
        /// </summary>
        private float _nextStateAt;
        /// <summary>
        /// Time of the first "not ready" refusal for the current target; used for the seconds shown
        /// while waiting and checked against MaxWaitSeconds.
        /// </summary>
        private float _waitingSince;
        /// <summary>
        /// _running means JoinRoutine is active, _spectating means the camera is live, and
        /// _userQuit blocks any restart. _hopping marks a deliberate leave to the menu, _go is set
        /// by the host's go byte, and _gaveUp stops retries until Begin runs again.
        /// </summary>
        private bool _running, _spectating, _userQuit, _hopping, _go, _gaveUp;
        /// <summary>
        /// The spare server-owned player object this client occupies as its seat in the watched
        /// game.
        /// </summary>
        private PlayerControllerB _dummy;
        /// <summary>
        /// Spectate camera pitch in degrees, clamped to -80..80 and reset to 10 by EnterSpectate.
        /// </summary>
        private float _pitch;
        /// <summary>
        /// Steam ids that may watch this host's game; they count only while _watchersMatch equals
        /// the current match id.
        /// </summary>
        private readonly HashSet<ulong> _watchers = new HashSet<ulong>();
        private string _watchersMatch;
        /// <summary>
        /// The messaging manager that the spectator-side handler was registered with; a new manager
        /// after a reconnect gets the handler registered again.
        /// </summary>
        private object _clientHandlersFor;
        /// <summary>
        /// Same registration marker for the host-side handler, shared by all instances.
        /// </summary>
        private static object _hostHandlersFor;
        /// <summary>
        /// _syncOn remembers whether look sync ran last frame, so oldConnectedPlayersAmount can be
        /// put back to 0. _syncBroken stops sync for good after one exception, and _wasJumping
        /// turns isJumping into a one-frame jump edge.
        /// </summary>
        private bool _syncOn, _syncBroken, _wasJumping;

        /// <summary>
        /// The match, NetworkManager and StartOfRound that the viewer-count data below belongs to;
        /// ViewerSession clears everything when any of the three changes.
        /// </summary>
        private static MatchSession _viewerMatch;
        private static object _viewerNetwork;
        private static object _viewerRound;
        private static object _viewerHandlersFor;
        /// <summary>
        /// On a playing client: the player the host last reported a count for, that count, and when
        /// the report stops counting (4 s after arrival).
        /// </summary>
        private static ulong _viewerPlayer;
        private static int _viewerCount;
        private static float _viewerUntil;
        /// <summary>
        /// Spectator's next forced report time; the host's next count broadcast time; and the last
        /// reported target, which starts at MaxValue so the first report always differs.
        /// </summary>
        private static float _nextViewerReportAt;
        private static float _nextViewerCountAt;
        private static ulong _lastViewerTarget = ulong.MaxValue;
        // spectator client -> (watched player's Steam id, valid until)
        private static readonly Dictionary<ulong, (ulong Player, float Until)> ViewerTargets = new Dictionary<ulong, (ulong Player, float Until)>();

        // Watch order, refreshed from the match.
        private readonly List<ulong> _targets = new List<ulong>();
        /// <summary>
        /// Targets that already failed in this watch; RefreshTargets skips them until Begin,
        /// SwitchTo or Hop clears the set.
        /// </summary>
        private readonly HashSet<ulong> _failedTargets = new HashSet<ulong>();

        // One game that can be watched.
        public struct Target {
            /// <summary>
            /// Steam id to connect to; for a team this is the captain's id.
            /// </summary>
            public ulong Id;
            /// <summary>
            /// Upper-cased player name, or "TEAM " plus the team name.
            /// </summary>
            public string Label;
            /// <summary>
            /// Money and deaths text; for a finished party player, the upper-cased status is
            /// appended.
            /// </summary>
            public string Detail;
            /// <summary>
            /// Team color, set only for team entries.
            /// </summary>
            public string Hex;
            /// <summary>
            /// Sort key for Targets; zero when no score entry exists.
            /// </summary>
            public long Score;
            /// <summary>
            /// Current marks the game this client is watching now (always true for the versus
            /// opponent); Done marks a side that has finished.
            /// </summary>
            public bool Current, Done;
        }

        // ========================================================================
        // Viewer counts
        // ========================================================================

        // True while a network session with a match and a round is up; a new session
        // starts the counts over.
        private static bool ViewerSession() {
            // Compares the live match, NetworkManager and StartOfRound against the ones recorded
            // last time, and wipes all viewer state when any differs or the network is not
            // listening. For example, a reconnect to another host that keeps the same
            // NetworkManager but creates a new StartOfRound starts the counts over.
            var nm = NetworkManager.Singleton;
            var m = Core.I?.Match;
            var sor = StartOfRound.Instance;
            // The casts to object make these reference comparisons rather than going through
            // Unity's overloaded equality.
            if ((object)_viewerMatch != m || _viewerNetwork != (object)nm || _viewerRound != (object)sor || nm == null || !nm.IsListening) {
                ViewerTargets.Clear();
                _viewerPlayer = 0;
                _viewerCount = 0;
                _nextViewerCountAt = _nextViewerReportAt = _viewerUntil = 0f;
                _lastViewerTarget = ulong.MaxValue;
                _viewerMatch = m;
                _viewerNetwork = nm;
                _viewerRound = sor;
            }
            // True only with a listening network, a current match and a round; the reset above has
            // already happened when this is false.
            return nm != null && nm.IsListening && m != null && sor != null;
        }

        /// <summary>
        /// Viewer counts apply only while this machine is a player (not a spectator) in a match
        /// that is still Playing and has no result or standings yet.
        /// </summary>
        private static bool ViewerGamePlaying() {
            var m = Core.I?.Match;
            return m != null && !m.IsSpectator && m.Phase == MatchPhase.Playing && m.Result == null && m.Standings == null;
        }

        /// <summary>
        /// A Steam id of zero never matches. A player object counts if it is controlled or dead, so
        /// a dead player still gets viewers, while an empty slot that only carries the id does not.
        /// </summary>
        private static bool ViewerPlayerExists(ulong steam) {
            var players = StartOfRound.Instance?.allPlayerScripts;
            if (steam == 0 || players == null) return false;
            foreach (var p in players)
                if (p != null && p.playerSteamId == steam && (p.isPlayerControlled || p.isPlayerDead)) return true;
            return false;
        }

        /// <summary>
        /// Host only. Counts spectators whose report names this Steam id and has not expired, and
        /// who are still in SpecClients, ReadyClients and the NetworkManager's connected clients.
        /// For example, a report received at t=100 stays valid until t=104, and the 1 s resend
        /// keeps it alive.
        /// </summary>
        private static int CountViewers(ulong steam) {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer || !GameDirector.HostedMatch || !ViewerGamePlaying() || !ViewerPlayerExists(steam)) return 0;
            int n = 0;
            foreach (var kv in ViewerTargets) {
                if (kv.Value.Player == steam && kv.Value.Until > Time.realtimeSinceStartup && SpecClients.Contains(kv.Key)
                    && ReadyClients.Contains(kv.Key) && nm.ConnectedClients.ContainsKey(kv.Key)) n++;
            }
            return n;
        }

        // How many spectators watch this machine's own player right now.
        public static int ViewerCount(PlayerControllerB player) {
            if (!ViewerSession() || !ViewerGamePlaying() || (!GameDirector.HostedMatch && !GameDirector.TeamClient)
                || player == null || player != GameNetworkManager.Instance?.localPlayerController || !ViewerPlayerExists(player.playerSteamId)) return 0;
            if (NetworkManager.Singleton.IsServer) return CountViewers(player.playerSteamId);
            if (_viewerPlayer != player.playerSteamId || !(_viewerUntil > Time.realtimeSinceStartup)) return 0;
            return _viewerCount;
        }

        /// <summary>
        /// Layout: byte 0 is 1, then the low and high 32 bits of player at 1 and 5, the low and
        /// high 32 bits of count at 9 and 13, and the UTF-8 match id from 17. A 10-byte id
        /// therefore gives a 27-byte packet.
        /// </summary>
        private static byte[] ViewerPacket(ulong player, ulong count, string match) {
            byte[] id = System.Text.Encoding.UTF8.GetBytes(match ?? "");
            byte[] b = new byte[17 + id.Length];
            b[0] = 1;
            Bytes.W32(b, 1, (uint)player);
            Bytes.W32(b, 5, (uint)(player >> 32));
            Bytes.W32(b, 9, (uint)count);
            Bytes.W32(b, 13, (uint)(count >> 32));
            Array.Copy(id, 0, b, 17, id.Length);
            return b;
        }

        /// <summary>
        /// The remaining length must be 18..273, that is at least one and at most 256 id bytes,
        /// matching SendViewerPacket's 256-byte limit. The packet is rejected on another version
        /// byte or when its match id differs from this machine's current match.
        /// </summary>
        private static bool ReadViewerPacket(FastBufferReader reader, out ulong player, out ulong count) {
            player = 0;
            count = 0;
            int n = reader.Length - reader.Position;
            if (n <= 17 || n > 273) return false;
            byte[] b = new byte[n];
            reader.ReadBytesSafe(ref b, n);
            if (b[0] != 1 || System.Text.Encoding.UTF8.GetString(b, 17, n - 17) != Core.I?.Match?.MatchId) return false;
            player = Bytes.R32(b, 1) | (ulong)Bytes.R32(b, 5) << 32;
            count = Bytes.R32(b, 9) | (ulong)Bytes.R32(b, 13) << 32;
            return true;
        }

        /// <summary>
        /// Both handlers are registered on every role, once per messaging manager; each handler
        /// checks its own role before acting on a message.
        /// </summary>
        private static void EnsureViewerHandlers() {
            var cmm = NetworkManager.Singleton?.CustomMessagingManager;
            if (cmm == null || _viewerHandlersFor == (object)cmm) return;
            _viewerHandlersFor = cmm;
            // Accepted only on the host of a hosted, playing match, and only from a spectator that
            // is ready and still connected.
            cmm.RegisterNamedMessageHandler(MsgViewerTarget, (sender, reader) => {
                var nm = NetworkManager.Singleton;
                if (!ViewerSession() || !nm.IsServer || !GameDirector.HostedMatch || !ViewerGamePlaying()
                    || !SpecClients.Contains(sender) || !ReadyClients.Contains(sender) || !nm.ConnectedClients.ContainsKey(sender)) return;
                try {
                    if (!ReadViewerPacket(reader, out ulong player, out ulong _)) return;
                    // The old entry is removed first, so a report naming no existing player (such
                    // as 0) simply stops counting that spectator.
                    ViewerTargets.Remove(sender);
                    // The entry stays valid for 4 s; the spectator resends at least once a second.
                    if (ViewerPlayerExists(player)) ViewerTargets[sender] = (player, Time.realtimeSinceStartup + 4f);
                    // Forces the next TickViewerCounts to broadcast counts right away instead of
                    // waiting out the second.
                    _nextViewerCountAt = 0f;
                } catch { }
            });
            cmm.RegisterNamedMessageHandler(MsgViewerCount, (sender, reader) => {
                // Taken only from the server (sender 0), and only by a team client in a playing
                // match.
                if (!ViewerSession() || NetworkManager.Singleton.IsServer || sender != 0 || !GameDirector.TeamClient || !ViewerGamePlaying()) return;
                try {
                    // A count above MaxSpectators is dropped. Only a count for this machine's own player is
                    // kept.
                    if (!ReadViewerPacket(reader, out ulong player, out ulong count) || count > MaxSpectators || player == 0
                        || player != GameNetworkManager.Instance?.localPlayerController?.playerSteamId) return;
                    _viewerPlayer = player;
                    _viewerCount = (int)count;
                    _viewerUntil = Time.realtimeSinceStartup + 4f;
                } catch { }
            });
        }

        /// <summary>
        /// Does nothing without a match id or when the id is over 256 UTF-8 bytes, which keeps
        /// every sent packet inside ReadViewerPacket's length limit.
        /// </summary>
        private static void SendViewerPacket(string name, ulong to, ulong player, ulong count) {
            var nm = NetworkManager.Singleton;
            string match = Core.I?.Match?.MatchId;
            if (nm?.CustomMessagingManager == null || string.IsNullOrEmpty(match) || System.Text.Encoding.UTF8.GetByteCount(match) > 256) return;
            byte[] b = ViewerPacket(player, count, match);
            using (var w = new FastBufferWriter(b.Length, Allocator.Temp)) {
                w.WriteBytesSafe(b, b.Length);
                nm.CustomMessagingManager.SendNamedMessage(name, to, w, NetworkDelivery.ReliableSequenced);
            }
        }

        // Host: tell every playing client how many watch them, once a second.
        // Spectator: tell the host whom this camera is on.
        private void TickViewerCounts() {
            // Runs every frame from LateUpdate; the session check also clears stale data after any
            // network or round change.
            if (!ViewerSession()) return;
            EnsureViewerHandlers();
            var nm = NetworkManager.Singleton;
            float now = Time.realtimeSinceStartup;
            if (nm.IsServer && GameDirector.HostedMatch) {
                // Old reports are dropped once the game stops playing, so they cannot count again
                // later.
                if (!ViewerGamePlaying()) ViewerTargets.Clear();
                if (now < _nextViewerCountAt) return;
                // Throttles the broadcast to once a second unless a handler reset the timer to 0.
                _nextViewerCountAt = now + 1f;
                var players = StartOfRound.Instance.allPlayerScripts;
                if (players == null) return;
                foreach (var p in players) {
                    if (p == null || p.playerSteamId == 0 || (!p.isPlayerControlled && !p.isPlayerDead)) continue;
                    // Skips the host's own player, which reads its count directly, plus spectator
                    // connections and clients that are no longer connected.
                    if (p.actualClientId != nm.LocalClientId && !SpecClients.Contains(p.actualClientId) && nm.ConnectedClients.ContainsKey(p.actualClientId))
                        SendViewerPacket(MsgViewerCount, p.actualClientId, p.playerSteamId, (ulong)CountViewers(p.playerSteamId));
                }
                return;
            }
            // Spectator side: reports only while connected and while this component still serves
            // the current match.
            if (GameDirector.SpectatorClient && nm.IsConnectedClient && _match == Core.I.Match) {
                // Reports nobody (0) when the camera is not live or is overridden, for example in
                // game-over mode.
                var watched = _spectating && _dummy != null && !StartOfRound.Instance.overrideSpectateCamera ? _dummy.spectatedPlayerScript : null;
                ulong steam = watched != null ? watched.playerSteamId : 0;
                // Sends when the watched player changes, and otherwise at most once a second,
                // which keeps the host's 4 s entry from expiring.
                if (steam == _lastViewerTarget && now < _nextViewerReportAt) return;
                _lastViewerTarget = steam;
                _nextViewerReportAt = now + 1f;
                SendViewerPacket(MsgViewerTarget, 0, steam, 0);
            }
        }

        // ========================================================================
        // Who may watch, and whom to watch
        // ========================================================================

        public void SetWatchers(string matchId, IEnumerable<string> steamIds) {
            // Replaces the whole set; entries that are not numbers, or that parse to 0, are
            // skipped.
            _watchersMatch = matchId;
            _watchers.Clear();
            if (steamIds == null) return;
            foreach (var s in steamIds)
                if (ulong.TryParse(s, out ulong id) && id != 0) _watchers.Add(id);
        }

        /// <summary>
        /// Host-side permission check used by Approve. An id passes if it is listed for the current
        /// match, or, in a non-party match, if it is the opponent once they have finished or have
        /// used up their lives.
        /// </summary>
        internal bool MayWatch(ulong id) {
            var m = Core.I?.Match;
            if (m == null || id == 0) return false;
            if (_watchersMatch == m.MatchId && _watchers.Contains(id)) return true;
            if (!m.IsParty && (m.OppFinished || m.OppDeaths >= m.Lives) && ulong.TryParse(m.Opponent?.SteamId, out ulong opp)) return opp == id;
            return false;
        }

        /// <summary>
        /// True while a join is running or a deliberate leave to the menu is in progress.
        /// </summary>
        public bool Busy { get { return _running || _hopping; } }

        /// <summary>
        /// True only while a match exists and the joiner has its spectate camera live.
        /// </summary>
        public static bool WatchingNow {
            get {
                var core = Core.I;
                if (core == null || core.Match == null) return false;
                return core.Joiner != null && core.Joiner._spectating;
            }
        }

        /// <summary>
        /// Null unless this client is a spectator with a live camera. Otherwise it is the team name
        /// when the watched host belongs to a team, then the party profile name, then the opponent
        /// name, then "PLAYER".
        /// </summary>
        public static string WatchingLabel {
            get {
                var core = Core.I;
                var m = core?.Match;
                var j = core?.Joiner;
                if (j == null || !j._spectating || m == null || !m.IsSpectator) return null;
                string id = j._host.ToString();
                var team = m.Teams.Find(t => t.Captain == id || t.Members.Contains(id));
                if (team != null) return "TEAM " + Proto.TeamName(team.Team).ToUpperInvariant();
                return m.PartyProfile(id)?.Name ?? m.Opponent?.Name ?? "PLAYER";
            }
        }

        // Everyone in the match whose game can be watched, highest score first.
        public static List<Target> Targets(MatchSession m) {
            // Versus gives a single entry, the opponent, marked current. Team matches give one
            // entry per other team, connected through its captain. Party matches give one entry
            // per other player. Both of the latter are sorted by score, highest first.
            var list = new List<Target>();
            if (m == null) return list;
            var joiner = Core.I.Joiner;
            // The Steam id of the game being watched right now, or 0 when not spectating; used to
            // set Current.
            ulong cur = joiner != null && joiner._spectating ? joiner._host : 0;
            string me = Core.I.Net.Me?.SteamId;
            if (!m.IsParty) {
                if (ulong.TryParse(m.Opponent?.SteamId, out var oid) && oid != 0)
                    list.Add(new Target { Id = oid, Label = (m.Opponent.Name ?? "OPPONENT").ToUpperInvariant(),
                        Detail = string.Format("{0}  -  {1}/{2} DEATHS", UiKit.Money(m.OppScore), m.OppDeaths, m.Lives),
                        Current = true, Done = m.OppFinished, Score = m.OppScore });
                return list;
            }
            // Teams that contain this player are skipped; the score comes from the team's score
            // entry, or else from the captain's own.
            if (m.Teams.Count > 0) { // teams: watch another team through its captain
                foreach (var t in m.Teams) {
                    if (t == null || !ulong.TryParse(t.Captain, out var cid) || cid == 0) continue;
                    if (t.Members.Contains(me ?? "")) continue;
                    var s = m.Scores.Find(x => x.Team == t.Team) ?? m.Scores.Find(x => x.SteamId == t.Captain);
                    var names = new List<string>();
                    foreach (var ci in t.Members) names.Add(m.PartyProfile(ci)?.Name ?? "?");
                    bool here = false;
                    // A team counts as current when any member is the watched host, not only the
                    // captain.
                    foreach (var ci in t.Members) if (ulong.TryParse(ci, out var mu) && mu == cur) here = true;
                    list.Add(new Target { Id = cid, Label = "TEAM " + Proto.TeamName(t.Team).ToUpperInvariant(), Hex = Proto.TeamColorHex(t.Team),
                        Detail = (s != null ? UiKit.Money(s.Score) + "  -  " : "") + string.Join(", ", names),
                        Current = here || cid == cur, Done = s != null && s.Done, Score = s != null ? s.Score : 0 });
                }
                // OrderByDescending is stable, so tied scores keep the order of the team list.
                return new List<Target>(list.OrderByDescending(t => t.Score));
            }
            foreach (var p in m.PartyPlayers) {
                if (p == null || p.SteamId == me || !ulong.TryParse(p.SteamId, out var id) || id == 0) continue;
                var s = m.Scores.Find(x => x.SteamId == p.SteamId);
                list.Add(new Target { Id = id, Label = (p.Name ?? "?").ToUpperInvariant(),
                    Detail = s == null ? "" : string.Format("{0}  -  {1} DEATHS", UiKit.Money(s.Score), s.Deaths)
                        + (s.Done ? "  -  " + (s.Status ?? "done").ToUpperInvariant() : ""),
                    Current = id == cur, Done = s != null && s.Done, Score = s != null ? s.Score : 0 });
            }
            return new List<Target>(list.OrderByDescending(t => t.Score));
        }

        /// <summary>
        /// Closes the quick menu, then acts only on a watch whose camera is already live. Picking
        /// the game already watched does nothing; any other id switches to it.
        /// </summary>
        public static void Watch(ulong id) {
            var core = Core.I;
            if (core == null || core.Match == null || id == 0) return;
            var j = core.Joiner;
            var lp = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (lp != null && lp.quickMenuManager != null && lp.quickMenuManager.isMenuOpen) lp.quickMenuManager.CloseQuickMenu();
            if (j != null && j._spectating) {
                if (id == j._host) return;
                j.SwitchTo(id);
                return;
            }
        }

        /// <summary>
        /// Clears the failed list and the counters, marks a hop and shows the loading banner. It
        /// then leaves for the menu, where OnMenu starts the join to the new _host.
        /// </summary>
        private void SwitchTo(ulong id) {
            _failedTargets.Clear();
            _host = id;
            _tries = 0;
            _waits = 0;
            _spectating = false;
            _hopping = true;
            ShowJoinLoading(_match);
            Ui.SetLoadingStatus("Switching to " + NameOf(_host) + "'s game...");
            Core.I.Director.LeaveForSpectate();
        }

        private static Ui Ui { get { return Core.I.Ui; } }

        /// <summary>
        /// The loading banner gets a cancel button only in party matches; in other matches the
        /// button is removed.
        /// </summary>
        private void ShowJoinLoading(MatchSession m) {
            if (m == null) return;
            Ui.ShowLoading(m);
            Ui.SetLoadingCancel(m.IsParty ? new Action(Cancel) : null);
        }

        // Backing out of a party join while it is still loading: the player leaves the party game.
        public void Cancel() {
            // Does nothing once the camera is live, or when no join, hop or connection is in
            // progress.
            if (_spectating || !_running && !_hopping && !Connecting) return;
            var m = _match;
            // Only a party match that is still current, undecided and not being switched by ranked
            // can be backed out of.
            if (m == null || !m.IsParty || Core.I.Match != m || m.Decided || Core.I.RankedSwitching) return;
            Plugin.Log.LogInfo("LCF spectate: joining " + _host + " cancelled");
            Core.I.QuitPartyGame(m);
            _lastError = null;
            // Already in the watched game's scene: leave through the director, keeping the banner
            // up.
            if (StartOfRound.Instance != null && GameNetworkManager.Instance != null) {
                Ui.ShowLoading(m);
                Ui.SetLoadingStatus("Returning to room..."); // the banner stays up the whole way back
                Core.I.Director.LeaveForSpectate();
                return;
            }
            // Still on the menu mid-connection: shut the client down and reset the
            // GameNetworkManager's join fields by reflection, then return to the lobby.
            try { // cancelled before the scene changed: stop the connection client here
                var nm = NetworkManager.Singleton;
                if (nm != null && nm.IsListening) nm.Shutdown();
                var gnm = GameNetworkManager.Instance;
                if (gnm != null) {
                    Compat.Set(gnm, "localClientWaitingForApproval", false);
                    Compat.Call(gnm, "SetInstanceValuesBackToDefault");
                }
            } catch (Exception e) { Plugin.Log.LogWarning("LCF spectate: closing the cancelled connection: " + e.Message); }
            Core.I.Director.EndSpectatorClient();
            Ui.ShowLobby();
        }

        /// <summary>
        /// If the match is still live and undecided, the director is told the spectate ended;
        /// otherwise only the loading banner is hidden.
        /// </summary>
        private static void EndCancelled(MatchSession m) {
            if (m != null && Core.I.Match == m && m.Phase != MatchPhase.Over && m.Result == null && m.Standings == null)
                Core.I.Director.SpectateEnded(m);
            else
                Ui.HideLoading();
        }

        /// <summary>
        /// Starts a watch only for a current, undecided match in which this client is a spectator,
        /// is eliminated, or has finished its own run. It resets all counters and flags and picks
        /// the first target, which is the highest-scoring live one.
        /// </summary>
        public void Begin(MatchSession m) {
            if (m == null || m.Settings == null || m.Decided || Core.I.Match != m || Core.I.RankedSwitching
                || (!m.IsSpectator && !m.Eliminated && m.Phase != MatchPhase.Finished)) return;
            _match = m;
            _tries = 0;
            _waits = 0;
            _gaveUp = false;
            _userQuit = false;
            _lastError = null;
            _cancelled = false;
            _cancelledMatch = null;
            _failedTargets.Clear();
            RefreshTargets();
            if (_targets.Count == 0) { NothingToWatch(); return; }
            _host = _targets[0];
            Go();
        }

        // Nobody left to watch, so the watch neither connects nor waits.
        private void NothingToWatch() {
            // Clears the match before reporting, so later Failed or StartJoin calls for this watch
            // do nothing.
            var done = _match;
            _match = null;
            _running = false;
            Plugin.Log.LogInfo("LCF spectate: no game left to watch");
            if (!GameDirector.InGame) Core.I.Director.EndSpectatorClient();
            Core.I.Director.SpectateEnded(done);
        }

        /// <summary>
        /// Rebuilds the watch order from Targets, skipping sides that are done, out of the match,
        /// already failed, or duplicated. Team captains and party players therefore keep their
        /// score order.
        /// </summary>
        private void RefreshTargets() {
            _targets.Clear();
            var m = _match;
            if (m == null || m.Decided) return;
            foreach (var t in Targets(m)) {
                if (t.Done
                    || m.IsOut(t.Id.ToString())
                    || _failedTargets.Contains(t.Id)
                    || _targets.Contains(t.Id)) continue;
                _targets.Add(t.Id);
            }
        }

        private void Go() {
            // Inside a game scene the join cannot start directly: leave first, and OnMenu
            // continues from the menu.
            if (GameDirector.InGame && StartOfRound.Instance != null) {
                _hopping = true;
                Core.I.Director.LeaveForSpectate(); // back to the menu; the join happens there
                return;
            }
            StartJoin();
        }

        // True when the watch owns what just happened on the menu and has started the join
        // (the caller then leaves the menu alone).
        public bool OnMenu() {
            // A give-up or cancel set this flag: tear everything down and report the end, claiming
            // the menu only if that match is still current.
            if (_cancelled) {
                var m = _cancelledMatch;
                _cancelled = false;
                _cancelledMatch = null;
                StopRoutine();
                _spectating = _running = _hopping = false;
                _dummy = null;
                _userQuit = false;
                Core.I.Director.EndSpectatorClient();
                if (m == null || Core.I.Match != m) return false;
                EndCancelled(m);
                return true;
            }
            // Our own leave or join also brings the main menu up: connect to the watched game from here.
            bool wasUp = _running || _hopping, quit = _userQuit;
            StopRoutine(); _spectating = false; _dummy = null; _hopping = false; _userQuit = false;
            var m2 = _match;
            // Nothing is resumed for a match that is over or has a result or standings.
            if (!wasUp || m2 == null || Core.I.Match != m2 || m2.Phase == MatchPhase.Over || m2.Result != null || m2.Standings != null) return false;
            if (quit) { _match = null; return false; } // the player chose to leave
            StartJoin();
            return true;
        }

        private void StartJoin() {
            // Any of these means the watch no longer owns the connection, so no new attempt
            // starts.
            if (_match == null || Core.I.Match != _match || Core.I.RankedSwitching || _match.Decided
                || _userQuit || _cancelled || _gaveUp) return;
            StopRoutine();
            _running = true;
            // Only one JoinRoutine runs at a time; StopRoutine above ends any earlier one.
            _routine = StartCoroutine(JoinRoutine());
        }

        private Coroutine _routine;

        private void StopRoutine() {
            if (_routine != null) StopCoroutine(_routine);
            _routine = null;
            // Connecting is reset here as well, so Cancel no longer treats a stopped attempt as in
            // progress.
            _running = Connecting = false;
        }

        // Ranked is switching games: the watch must not come back into the new game.
        public void StopForRanked() {
            // Drops the match and all flags without leaving any scene; the caller handles that.
            StopRoutine();
            _hopping = _spectating = _cancelled = false;
            _match = null;
            _cancelledMatch = null;
            _dummy = null;
            ClearMarker();
            Ui.SetLoadingCancel(null);
        }

        // The match ended while this client was spectating: leave the watched game.
        public void StopForMatchEnd() {
            // Read before StopForRanked, which does not change the director's role; only a
            // spectator client has a watched game to leave.
            bool was = GameDirector.SpectatorClient;
            StopForRanked();
            if (!was) return;
            if (StartOfRound.Instance != null && GameNetworkManager.Instance != null) {
                Core.I.Director.LeaveForSpectate();
                return;
            }
            var nm = NetworkManager.Singleton;
            if (nm != null && nm.IsListening) nm.Shutdown();
            Core.I.Director.EndSpectatorClient();
        }

        // The watched game dropped this spectator for a reason other than our own hop: stop retrying.
        internal void NoteDisconnect() {
            // Unless the leave was our own hop, a drop from the watched game sets _userQuit, which
            // stops Failed and StartJoin and makes OnMenu drop the match. A disconnectReason of 1
            // is the one exception.
            var gnm = GameNetworkManager.Instance;
            if (GameDirector.SpectatorClient && !_hopping && gnm != null
                && Compat.Int(gnm, "disconnectReason") != 1) _userQuit = true;
        }

        private string NameOf(ulong id) {
            string sid = id.ToString();
            var m = _match;
            // Party names come from profiles, versus names from the opponent; anything else reads
            // "the player".
            string n = m == null ? null : m.IsParty ? m.PartyProfile(sid)?.Name : m.Opponent?.Name;
            return !string.IsNullOrEmpty(n) ? n : "the player";
        }

        /// <summary>
        /// Runs the join as eight steps; any step that fails calls Failed and ends the coroutine,
        /// and Failed decides whether and where to try again.
        /// </summary>
        private IEnumerator JoinRoutine() {
            MatchSession m = _match;
            GameNetworkManager gnm = GameNetworkManager.Instance;
            float until;

            // 1) Still on the menu from leaving our game: wait for startup to finish.
            until = Time.realtimeSinceStartup + 30f;
            // Waits up to 30 s for the main menu scene, its MenuManager and the
            // GameNetworkManager, and for the NetworkManager to be neither listening nor shutting
            // down.
            while (SceneManager.GetActiveScene().name != "MainMenu" || UnityEngine.Object.FindObjectOfType<MenuManager>() == null
                || gnm == null || (NetworkManager.Singleton != null && (NetworkManager.Singleton.IsListening || NetworkManager.Singleton.ShutdownInProgress))) {
                if (Time.realtimeSinceStartup > until) { Failed("the main menu did not come back"); yield break; }
                yield return null;
                gnm = GameNetworkManager.Instance;
            }
            // A short pause on the first attempt and 3 s between retries.
            yield return new WaitForSecondsRealtime(_tries == 0 && _waits == 0 ? 0.3f : 3f);
            if (Core.I.Match != m || m.Decided) { _running = false; yield break; }

            // Whoever was picked may have dropped out meanwhile: take a remaining one,
            // and stop watching only when nobody is left.
            RefreshTargets();
            if (!_targets.Contains(_host)) {
                if (_targets.Count == 0) { NothingToWatch(); yield break; }
                _host = _targets[0];
                _tries = 0; _waits = 0;
            }
            ShowJoinLoading(m);
            {
                // On a retry the text carries the attempt and last error; for example, _tries 2
                // shows "try 3/12". While waiting, it shows seconds since _waitingSince.
                Ui.SetLoadingStatus(_waits > 0
                    ? "Waiting for " + NameOf(_host) + "'s ship to be on the moon...  (" + Mathf.CeilToInt(Time.realtimeSinceStartup - _waitingSince) + "s)"
                    : "Joining " + NameOf(_host) + "'s game to watch..." + (_tries > 0 ? "  (try " + (_tries + 1) + "/" + MaxTries + ", last: " + _lastError + ")" : ""));
            }
            Core.I.Director.BeginSpectatorClient();

            // 2) Connect as a client to the host's game.
            var nm = NetworkManager.Singleton;
            Connecting = true;
            try {
                // Connects as an ordinary client to the host whose Steam id is _host.
                gnm.StartClient(new SteamId { Value = _host });
            } catch (Exception e) { Connecting = false; Failed("could not start the connection: " + e.Message); yield break; }

            until = Time.realtimeSinceStartup + 40f;
            float started = Time.realtimeSinceStartup;
            // Up to 40 s for the round, network connection, RoundManager and HUD to exist.
            while (StartOfRound.Instance == null || nm == null || !nm.IsConnectedClient
                || RoundManager.Instance == null || HUDManager.Instance == null) {
                nm = NetworkManager.Singleton;
                // A NetworkManager that stopped listening counts as closed only after a 1 s grace
                // from the start.
                bool dead = nm == null || (!nm.IsListening && Time.realtimeSinceStartup > started + 1f);
                if (dead || Time.realtimeSinceStartup > until) {
                    Connecting = false;
                    string why = "";
                    // The host's refusal text, read from the NetworkManager by reflection, falling
                    // back to the GameNetworkManager's message.
                    try { why = (nm != null ? Compat.Get(nm, "DisconnectReason") as string : null) ?? gnm.disconnectionReasonMessage ?? ""; }
                    catch { }
                    if (!dead) {
                        // Read the transport's end state so the log shows why.
                        Failed("connection timed out" + TransportEnd(nm));
                    }
                    else if (why.Length == 0) Failed("their game closed the connection without a reason" + TransportEnd(nm));
                    else if (why.Contains("no match to watch")) Failed("refused: " + why, Fail.NotReady);
                    else if (why.Contains("not a spectator")) Failed("refused: " + why);
                    else Failed("refused: " + why, Fail.Never);
                    yield break;
                }
                yield return null;
            }
            Connecting = false;
            // Connection approval is over; the flag is cleared by hand.
            Compat.Set(gnm, "localClientWaitingForApproval", false);

            var sor = StartOfRound.Instance;
            var rm = RoundManager.Instance;
            // Fails for good when every slot past slot 0 is either client-owned or controlled.
            if (!TakeSeat(sor, gnm)) { Failed("no unused player object in that game (4 players)", Fail.Never); yield break; }
            // Handlers and the per-client world, environment and enemy state are set up fresh for
            // each connection.
            RegisterClientHandlers();
            SpectateWorld.ResetClient();
            SpectatorEnvironment.ResetClient();
            SpectatorEnemyState.ResetClient();
            Plugin.Log.LogInfo("LCF spectate: connected to " + _host + "'s game, waiting for their ship to be on the moon");

            try { GameDirector.ApplyWeather(); } catch (Exception e) { Plugin.Log.LogWarning("LCF spectate: weather: " + e.Message); }

            // 3) Wait for the host to land. The host only says go (byte 2) once its ship
            //    is on the moon. The hello is resent every few seconds so a dropped
            //    message does not strand us here.
            _go = false;
            // Waits up to MaxLandingWait for the host's go; each pass also checks the connection.
            float waitFrom = Time.realtimeSinceStartup, nextHello = 0f;
            while (!_go) {
                if (Lost()) { Failed("lost the connection while waiting for the landing"); yield break; }
                if (Time.realtimeSinceStartup > waitFrom + MaxLandingWait) { Failed("their ship did not land", Fail.Never); yield break; }
                // Another game can be watched meanwhile: move on to it instead of waiting here.
                if (Time.realtimeSinceStartup > waitFrom + 9f) {
                    RefreshTargets();
                    if (_targets.Exists(id => id != _host)) { Failed("their ship has not landed yet"); yield break; }
                }
                if (Time.realtimeSinceStartup >= nextHello) {
                    nextHello = Time.realtimeSinceStartup + 3f;
                    // The hello puts this client in the host's WaitingClients and resets the
                    // host's timer, so the go follows on the host's next tick if the ship is down.
                    try { SendByte(MsgToHost, 0, 2); } catch (Exception e) { Plugin.Log.LogWarning("LCF spectate: hello failed: " + e.Message); }
                    Ui.SetLoadingStatus("In " + NameOf(_host) + "'s game - waiting for their ship to land...  (" + Mathf.CeilToInt(Time.realtimeSinceStartup - waitFrom) + "s)");
                }
                yield return null;
            }
            Plugin.Log.LogInfo("LCF spectate: host is on the moon");

            // 4) Find the match's moon among the game's own level list.
            SelectableLevel level = GameDirector.FindLevel(m.Settings.Moon);
            // The index into StartOfRound.levels is what ChangeLevel and the generation RPC take;
            // -1 means the match's moon is not in the list.
            int levelId = level == null ? -1 : System.Array.IndexOf(sor.levels, level);
            if (levelId < 0) { Failed("moon '" + m.Settings.Moon + "' not found", Fail.Never); yield break; }

            // 5) Wait for the moon scene, then run the client side of the level change locally.
            Ui.SetLoadingStatus("Loading " + m.Settings.Moon + "...");
            until = Time.realtimeSinceStartup + 60f;
            // The watched host loads the moon scene; this waits up to 60 s for it to arrive here.
            while (!SceneManager.GetSceneByName(level.sceneName).isLoaded) {
                if (Lost() || Time.realtimeSinceStartup > until) { Failed("the moon did not load"); yield break; }
                yield return null;
            }
            yield return null; // let the scene's own Awake finish registering
            yield return null;

            // The facility is built here only when the level spawns enemies and scrap and has not
            // already been generated.
            bool generate = level.spawnEnemiesAndScrap && !rm.dungeonCompletedGenerating;
            Plugin.Log.LogInfo("LCF spectate: level scene loaded; facility " + (generate ? "to be generated here" : "already generated") + ", ship " + (sor.inShipPhase ? "to be landed here" : "already landed"));
            try {
                // Puts the round on the match's level and seed, and hides the planet and space sun
                // used in orbit.
                if (sor.currentLevel != level) sor.ChangeLevel(levelId);
                sor.randomMapSeed = m.Settings.Seed;
                if (sor.currentPlanetPrefab != null) sor.currentPlanetPrefab.SetActive(false);
                if (sor.outerSpaceSunAnimator != null) sor.outerSpaceSunAnimator.gameObject.SetActive(false);
                GameDirector.ApplyWeather();
                // Weather presentation for the level: without it the picture shows
                // the wrong sky and none of the weather's effects.
                Compat.Call(rm, "SetToCurrentLevelWeather");
                // Already landed: the current weather effect is switched on directly, after
                // checking that the index is inside the effects array.
                if (!sor.inShipPhase) {
                    TimeOfDay tod = TimeOfDay.Instance;
                    int wi = (int)level.currentWeather;
                    if (tod != null && tod.effects != null && wi >= 0 && wi < tod.effects.Length && tod.effects[wi] != null) {
                        tod.effects[wi].effectEnabled = true;
                        if (tod.effects[wi].effectPermanentObject != null) tod.effects[wi].effectPermanentObject.SetActive(true);
                    }
                }
                // The same seed and level index build the same facility here.
                if (generate) RunClientRpcLocally(rm, "GenerateNewLevelClientRpc", m.Settings.Seed, levelId);
            } catch (Exception e) { Failed("level generation failed: " + e.Message); yield break; }

            // 6) Wait for this client's facility to finish.
            Ui.SetLoadingStatus("Building the facility...");
            until = Time.realtimeSinceStartup + 90f;
            // Up to 90 s; levels without enemies and scrap skip the wait.
            while (level.spawnEnemiesAndScrap && !rm.dungeonCompletedGenerating) {
                if (Lost() || Time.realtimeSinceStartup > until) { Failed("the facility did not finish generating"); yield break; }
                yield return null;
            }

            // 7) Land: run the landing epilogue locally, and put the ship in its landed
            //    state by hand when that did not happen in time.
            bool rpcRuns = true;
            // The landing RPC body runs only while the ship is still in its ship phase; rpcRuns is
            // false when it threw.
            try { if (sor.inShipPhase) rpcRuns = RunClientRpcLocally(rm, "FinishGeneratingNewLevelClientRpc"); }
            catch (Exception e) { rpcRuns = false; Plugin.Log.LogWarning("LCF spectate: landing: " + e); }
            Ui.SetLoadingStatus("Landing...");
            // If the RPC ran, the landing gets 8 s before ForceLanded; if it failed, the ship is
            // forced at once. The whole wait is capped at 40 s.
            float forceAt = Time.realtimeSinceStartup + (rpcRuns ? 8f : 0f);
            bool forced = false;
            until = Time.realtimeSinceStartup + 40f;
            while (!sor.shipDoorsEnabled || sor.inShipPhase) {
                if (Lost()) { Failed("lost the connection while landing"); yield break; }
                if (!forced && Time.realtimeSinceStartup >= forceAt) {
                    forced = true;
                    Plugin.Log.LogWarning("LCF spectate: the landing did not run here; putting the ship in its landed state");
                    ForceLanded(sor, level);
                }
                if (Time.realtimeSinceStartup > until) { Failed("the ship did not land"); yield break; }
                yield return null;
            }
            // Byte 1 tells the host this client is landed, so it moves to ReadyClients and
            // receives the full state.
            try { SendByte(MsgToHost, 0, 1); } catch (Exception e) { Plugin.Log.LogWarning("LCF spectate: could not ask the host for its state: " + e.Message); }

            // 8) Step out of the ship phase and spectate.
            try {
                // The seat is checked again because a real player may have been given it during
                // loading.
                if (!SeatStillOurs(sor, gnm)) { Failed("no unused player object in that game (4 players)", Fail.Never); yield break; }
                EnterSpectate(sor);
            } catch (Exception e) { Failed("could not start spectating: " + e.Message, Fail.Retry); yield break; }

            // Counters reset on success, so a later failure starts a fresh retry budget.
            _tries = 0; _waits = 0; _lastError = null;
            _spectating = true;
            Core.I.Director.SpectatorClientLoaded();
            Ui.SetLoadingCancel(null);
            Ui.HideLoading();
            Ui.HideBanner();
            Plugin.Log.LogInfo("LCF spectate: watching " + _host + " in their game");
        }

        /// <summary>
        /// NotReady waits for the host's match within MaxWaitSeconds, Retry counts toward MaxTries,
        /// and Never ends the attempt on this target at once.
        /// </summary>
        private enum Fail { NotReady, Retry, Never }
        private string _lastError;
        /// <summary>
        /// Set by GiveUp inside a scene so the next OnMenu ends the watch instead of rejoining;
        /// _cancelledMatch is the match to report ended.
        /// </summary>
        private bool _cancelled;                  // backed out while still loading
        private MatchSession _cancelledMatch;

        // How the transport ended the attempt, for the log.
        private static string TransportEnd(NetworkManager nm) {
            try {
                var t = nm != null && nm.NetworkConfig != null ? nm.NetworkConfig.NetworkTransport : null;
                var ci = t == null ? null : Compat.Get(t, "connectionManager");
                if (ci == null) return "";
                var info = Compat.Get(ci, "ConnectionInfo");
                if (info == null) return "";
                return " [steam: " + Compat.Get(info, "State") + ", " + Compat.Get(info, "EndReason") + ", '" + Compat.Get(info, "endDebug") + "']";
            } catch { return ""; }
        }

        /// <summary>
        /// True when the client is no longer connected or the round object is gone.
        /// </summary>
        private static bool Lost() {
            var nm = NetworkManager.Singleton;
            return nm == null || !nm.IsConnectedClient || StartOfRound.Instance == null;
        }

        private void Failed(string why, Fail kind = Fail.Retry) {
            // Ignored once the watch no longer owns the attempt, so late failures from a stopped
            // routine change nothing.
            if (_match == null || Core.I.Match != _match || Core.I.RankedSwitching || _match.Decided || _userQuit || _cancelled || _gaveUp) return;
            Connecting = false;
            _running = false; _routine = null; _spectating = false; _dummy = null;
            ClearMarker();
            // NotReady example: the first refusal sets _waitingSince and retries. At the third
            // refusal (_tries + _waits = 3) another target is tried. With none left and no failed
            // targets, the watch keeps waiting until MaxWaitSeconds.
            if (kind == Fail.NotReady) {
                // The host really answered and is not in a watchable match - wait
                // for one to begin instead of failing.
                if (_waits++ == 0) _waitingSince = Time.realtimeSinceStartup;
                float waited = Time.realtimeSinceStartup - _waitingSince;
                // Three refusals move the watch on to a remaining game, if there is one.
                if (_tries + _waits >= 3 && TryNextTarget()) return;
                // Every remaining game refusing is as conclusive as the picked one did.
                if (_failedTargets.Count > 0 && _tries + _waits >= 3) { GiveUp(why); return; }
                if (_waits == 1 || _waits % 5 == 0) Plugin.Log.LogInfo("LCF spectate: current game is not ready (" + why + "), waited " + waited.ToString("0") + "s");
                if (waited > MaxWaitSeconds) { GiveUp(why); return; }
                Retry();
                return;
            }
            // Transient failures retry a few times on the same match.
            Plugin.Log.LogWarning("LCF spectate: joining current game failed (" + why + ")" + (kind == Fail.Never ? "" : ", try " + (_tries + 1) + "/" + MaxTries) + "");
            // Retry example: each transient failure raises _tries. Once _tries + _waits reaches 3,
            // TryNextTarget switches if it can. With no other target but earlier failures, the
            // watch gives up; otherwise it keeps retrying until _tries reaches 12.
            _tries++;
            _lastError = why;
            if (kind == Fail.Never || _tries + _waits >= 3) {
                // A target that keeps refusing or failing may not be the only game still alive.
                if (TryNextTarget()) return;
                if (_failedTargets.Count > 0) { GiveUp(why); return; }
            }
            if (kind != Fail.Never && _tries < MaxTries) Ui.SetLoadingStatus("Could not join: " + why + ". Retrying (" + (_tries + 1) + "/" + MaxTries + ")...");
            // Never, or a spent retry budget, ends the watch.
            if (kind == Fail.Never || _tries >= MaxTries) { GiveUp(why); return; }
            Retry();
        }
        /// <summary>
        /// Switches to the first refreshed target that is not the current host and records the
        /// current host as failed. Returns false when no other target exists.
        /// </summary>
        private bool TryNextTarget() {
            if (_match == null || Core.I.Match != _match || Core.I.RankedSwitching || _match.Decided || _userQuit || _cancelled || _gaveUp) return false;
            RefreshTargets();
            foreach (var t in _targets) {
                if (t == _host) continue;
                _failedTargets.Add(_host);
                _host = t;
                _tries = _waits = 0;
                _lastError = null;
                Plugin.Log.LogInfo("LCF spectate: trying another live side (" + _failedTargets.Count + " unavailable)");
                Retry();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Cuts the connection data off at the marker so the next connection does not carry it;
        /// errors are ignored.
        /// </summary>
        private static void ClearMarker() {
            try {
                var nm = NetworkManager.Singleton;
                if (nm == null || nm.NetworkConfig == null || nm.NetworkConfig.ConnectionData == null) return;
                string cd = System.Text.Encoding.ASCII.GetString(nm.NetworkConfig.ConnectionData);
                int i = cd.IndexOf("," + Marker, StringComparison.Ordinal);
                if (i >= 0) nm.NetworkConfig.ConnectionData = System.Text.Encoding.ASCII.GetBytes(cd.Substring(0, i));
            } catch { }
        }

        private void Retry() {
            // In a scene: go back to the menu and retry from there. On the
            // menu: tear the connection down and retry right away.
            var gnm = GameNetworkManager.Instance;
            // Inside a scene: the retry happens after OnMenu brings the menu back.
            if (StartOfRound.Instance != null && gnm != null) {
                _hopping = true;
                Core.I.Director.LeaveForSpectate(); // back to the menu; the retry happens there
                return;
            }
            // Already on the menu: shut the half-open client down, reset the GameNetworkManager,
            // then start the next attempt straight away.
            try {
                var nm = NetworkManager.Singleton;
                if (nm != null && nm.IsListening) nm.Shutdown();
                if (gnm != null) {
                    Compat.Set(gnm, "localClientWaitingForApproval", false);
                    Compat.Call(gnm, "SetInstanceValuesBackToDefault");
                }
            } catch (Exception e) { Plugin.Log.LogWarning("LCF spectate: closing the failed connection: " + e.Message); }
            Core.I.Director.EndSpectatorClient();
            StartJoin();
        }

        private void GiveUp(string why) {
            // Runs once per watch; Begin clears the flag.
            if (_gaveUp) return;
            _gaveUp = true;
            var m = _match;
            _match = null;
            _running = false;
            Plugin.Log.LogWarning("LCF spectate: direct spectating unavailable (" + why + ")");
            // A match that is gone or over ends without a toast.
            if (m == null || Core.I.Match != m || m.Phase == MatchPhase.Over) return; // game already over: nothing to watch
            Ui.SetLoadingCancel(null);
            Ui.Toast("Could not join the game to spectate: " + why, UiKit.Bad);
            // Inside the watched game: mark the cancel so OnMenu finishes the end after the leave.
            if (StartOfRound.Instance != null && GameDirector.SpectatorClient) {
                _cancelled = true; _cancelledMatch = m;
                Core.I.Director.LeaveForSpectate(); // nothing to watch - back to the lobby
                return;
            }
            var nm = NetworkManager.Singleton;
            if (nm != null && nm.IsListening) nm.Shutdown();
            Core.I.Director.EndSpectatorClient();
            Core.I.Director.SpectateEnded(m);
        }

        // Move to the next or previous game that can be watched (E / Q).
        private void Hop(int dir) {
            // A manual hop gives every side a fresh chance, so the failed list is cleared.
            _failedTargets.Clear();
            RefreshTargets();
            // Nothing to do when there are no targets, or when the only one is the game already
            // watched.
            if (_targets.Count < 2 && (_targets.Count == 0 || _targets[0] == _host)) return;
            int i = _targets.IndexOf(_host);
            // Wraps in both directions. With 3 targets and the host at index 0, dir -1 gives
            // ((0-1)%3+3)%3 = 2. A host missing from the list goes to index 0.
            _host = _targets[((i < 0 ? 0 : i + dir) % _targets.Count + _targets.Count) % _targets.Count];
            _tries = 0;
            _waits = 0;
            _spectating = false;
            _hopping = true;
            ShowJoinLoading(_match);
            Ui.SetLoadingStatus("Switching to " + NameOf(_host) + "'s game...");
            Core.I.Director.LeaveForSpectate();
        }

        private bool TakeSeat(StartOfRound sor, GameNetworkManager gnm) {
            // a server-owned player that is not being controlled
            PlayerControllerB seat = null;
            // Searches from the last slot down, and never uses slot 0.
            for (int i = sor.allPlayerScripts.Length - 1; i >= 1; i--) { // not slot 0, so we never share the host's body
                var p = sor.allPlayerScripts[i];
                if (p != null && p.IsOwnedByServer && !p.isPlayerControlled) { seat = p; break; }
            }
            if (seat == null) return false;
            _dummy = seat;
            // The seat becomes the local player for both the network manager and the round.
            gnm.localPlayerController = seat;
            sor.localPlayerController = seat;
            sor.thisClientPlayerId = (int)seat.playerClientId;
            // Marked dead, not controlled, so the game treats this client as a spectator rather
            // than a player.
            seat.isPlayerDead = true; // kept true for the whole watch
            seat.isPlayerControlled = false;
            seat.playerUsername = Core.I.Net.Me?.Name ?? "Spectator";
            // Every other player object is one the host may send us: show it here.
            for (int i = 0; i < sor.allPlayerScripts.Length; i++) {
                var p = sor.allPlayerScripts[i];
                if (p == null || p == seat) continue;
                if (i == 0 || !p.IsOwnedByServer) MarkPlaying(sor, p, i);
                if (!sor.OtherClients.Contains(p)) sor.OtherClients.Add(p);
            }
            return true;
        }

        // Keep our player object while it is still server-owned; otherwise hand it
        // back to the player it was given to and take another.
        private bool SeatStillOurs(StartOfRound sor, GameNetworkManager gnm) {
            // Still server-owned means no joining player has been given it.
            var d = _dummy;
            if (d != null && d.IsOwnedByServer) return true;
            // The object now belongs to a player: clear the dead flag and mark it playing before
            // taking another seat.
            if (d != null) { d.isPlayerDead = false; MarkPlaying(sor, d, (int)d.playerClientId); }
            return TakeSeat(sor, gnm);
        }

        private static void MarkPlaying(StartOfRound sor, PlayerControllerB p, int index) {
            // Does nothing for an object already controlled or dead, so live or dead states set
            // elsewhere are kept.
            if (p.isPlayerControlled || p.isPlayerDead) return;
            p.isPlayerControlled = true;
            try { p.DisablePlayerModel(sor.allPlayerObjects[index], true, true); }
            catch (Exception e) { Plugin.Log.LogWarning("LCF spectate: player model " + index + ": " + e.Message); }
        }

        /// <summary>
        /// Puts the seat into spectate mode: dead flag, spectate camera, audio on that camera,
        /// game-over HUD, locked cursor and a starting pitch of 10 degrees.
        /// </summary>
        private void EnterSpectate(StartOfRound sor) {
            var d = _dummy;
            d.isPlayerDead = true;
            d.isPlayerControlled = false;
            d.spectatedPlayerScript = null;
            Compat.Set(d, "isInGameOverAnimation", 0f);
            Compat.Set(d, "hasBegunSpectating", true);
            sor.SwitchCamera(sor.spectateCamera);
            sor.SetSpectateCameraToGameOverMode(false, d);
            try { d.ChangeAudioListenerToObject(sor.spectateCamera.gameObject); }
            catch (Exception e) { Plugin.Log.LogWarning("LCF spectate: audio listener: " + e.Message); }
            var hud = HUDManager.Instance;
            hud.HideHUD(true);
            hud.gameOverAnimator.SetTrigger("gameOver");
            hud.loadingText.enabled = false;
            (Compat.Get(hud, "LoadingScreen") as Animator)?.SetBool("IsLoading", false);
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            _pitch = 10f;
        }

        /// <summary>
        /// Runs the host-side jobs (enemy state, viewer counts, state sends, look sync) before the
        /// spectator-side camera work, so one component serves both roles.
        /// </summary>
        private void LateUpdate() {
            try { SpectatorEnemyState.Tick(ReadyClients); }
            catch (Exception e) { Plugin.Log.LogDebug("LCF spectate: enemy state update: " + e.Message); }
            try { TickViewerCounts(); }
            catch (Exception e) { Plugin.Log.LogDebug("LCF spectate: viewer count update: " + e.Message); }
            HostTick();
            // Runs while spectators are connected, plus one more frame after the last leaves so
            // _syncOn can put the player count back.
            if (!_syncBroken && (SpecClients.Count > 0 || _syncOn)) {
                try { HostSyncPlayer(); }
                catch (Exception e) {
                    _syncBroken = true;
                    Plugin.Log.LogWarning("LCF spectate: cannot send the player's animations to spectators on this game version: " + e.Message);
                }
            }
            // Without a live camera, the spectator environment is reset every frame.
            if (!_spectating) {
                SpectatorEnvironment.ResetClient();
                return;
            }
            try {
                DriveSpectate();
                SpectateWorld.TickClient();
                var sor = StartOfRound.Instance;
                SpectatorEnvironment.Tick(_dummy, sor != null && !sor.overrideSpectateCamera ? _dummy?.spectatedPlayerScript : null);
            } catch (Exception e) {
                _spectating = false;
                Failed("spectate camera failed: " + e.Message);
            }
        }

        private void DriveSpectate() {
            var sor = StartOfRound.Instance;
            var d = _dummy;
            if (sor == null || d == null || Lost()) return;
            // Our seat was given to a joining player: take another spare object and enter spectate
            // on it again.
            if (!d.IsOwnedByServer) {
                if (!SeatStillOurs(sor, GameNetworkManager.Instance)) throw new Exception("our player object was given to a player and none is left");
                EnterSpectate(sor);
                d = _dummy;
            }
            if (!d.isPlayerDead) d.isPlayerDead = true;
            var hud = HUDManager.Instance;
            var watched = d.spectatedPlayerScript;
            // The label is replaced only while the game shows one, so an empty text stays empty.
            if (hud != null && hud.spectatingPlayerText != null && watched != null && hud.spectatingPlayerText.text.Length > 0) {
                string label = "(Spectating: " + watched.playerUsername + ")";
                if (hud.spectatingPlayerText.text != label) hud.spectatingPlayerText.text = label;
            }
            if (d.cursorTip != null && d.cursorTip.text.Length > 0) d.cursorTip.text = "";
            if (d.cursorIcon != null && d.cursorIcon.enabled) d.cursorIcon.enabled = false;
            if (d.quickMenuManager == null) d.quickMenuManager = UnityEngine.Object.FindObjectOfType<QuickMenuManager>();
            var kb = Keyboard.current;
            // Escape toggles the quick menu, except while typing chat, on the frame chat closed,
            // or while the result screen is open.
            if (kb != null && kb.escapeKey.wasPressedThisFrame && d.quickMenuManager != null && !d.isTypingChat
                && SpectatorChat.ClosedFrame != Time.frameCount && !Ui.ResultOpen) {
                if (!d.quickMenuManager.isMenuOpen) d.quickMenuManager.OpenQuickMenu();
                else d.quickMenuManager.CloseQuickMenu();
            }
            if (!(d.quickMenuManager != null && d.quickMenuManager.isMenuOpen) && !Ui.ResultOpen) {
                var mouse = Mouse.current;
                if (mouse != null && d.spectateCameraPivot != null) {
                    var settings = IngamePlayerSettings.Instance;
                    int sensitivity = settings != null ? settings.settings.lookSensitivity : 10;
                    // Mouse delta times 0.008 times sensitivity. For example, 50 pixels at
                    // sensitivity 10 gives 4 degrees of yaw.
                    Vector2 look = mouse.delta.ReadValue() * 0.008f * sensitivity;
                    if (settings != null && settings.settings.invertYAxis) look.y = -look.y;
                    d.spectateCameraPivot.Rotate(new Vector3(0f, look.x, 0f));
                    _pitch = Mathf.Clamp(_pitch - look.y, -80f, 80f);
                    d.spectateCameraPivot.localEulerAngles = new Vector3(_pitch, d.spectateCameraPivot.localEulerAngles.y, 0f);
                    // A left click moves to the next player only while a living player is being
                    // followed.
                    if (mouse.leftButton.wasPressedThisFrame && !sor.overrideSpectateCamera && d.spectatedPlayerScript != null && !d.spectatedPlayerScript.isPlayerDead)
                        Compat.Call(d, "SpectateNextPlayer");
                }
                kb = Keyboard.current;
                if (kb != null && !d.isTypingChat) {
                    // A hop leaves the game, so the rest of the frame is skipped.
                    if (kb.eKey.wasPressedThisFrame) { Hop(1); return; }
                    if (kb.qKey.wasPressedThisFrame) { Hop(-1); return; }
                }
            }
            if (!sor.overrideSpectateCamera) {
                // Uses the game's own target selection when the player class has SetWhoToSpectate,
                // and the manual follow below otherwise.
                if (Compat.Has(typeof(PlayerControllerB), "SetWhoToSpectate")) {
                    Compat.Call(d, "SetWhoToSpectate");
                    return;
                }
                DriveLegacySpectate(sor, d);
            }
        }

        // The game's own follow-the-living camera, for versions without SetWhoToSpectate.
        private static void DriveLegacySpectate(StartOfRound sor, PlayerControllerB d) {
            // A dead target is held on its body for 1.5 s, then the camera moves to the next
            // player.
            var watched = d.spectatedPlayerScript;
            if (watched != null && watched.isPlayerDead) {
                float timer = Compat.Get<float>(d, "spectatedPlayerDeadTimer", 0f) + Time.deltaTime;
                Compat.Set(d, "spectatedPlayerDeadTimer", timer);
                if (timer < 1.5f) {
                    if (watched.deadBody != null) {
                        d.spectateCameraPivot.position = watched.deadBody.bodyParts[0].position;
                        Compat.Call(d, "RaycastSpectateCameraAroundPivot");
                    }
                    return;
                }
                Compat.Set(d, "spectatedPlayerDeadTimer", 0f);
                Compat.Call(d, "SpectateNextPlayer");
                watched = d.spectatedPlayerScript;
            }
            if (watched != null && !watched.isPlayerDead) {
                // A living target is followed from 0.7 units above its lower spine.
                d.spectateCameraPivot.position = watched.lowerSpine.position + Vector3.up * 0.7f;
                Compat.Call(d, "RaycastSpectateCameraAroundPivot");
                return;
            }
            // With everyone dead, the camera goes to game-over mode.
            if (sor.allPlayersDead) {
                sor.SetSpectateCameraToGameOverMode(true, null);
                Compat.Call(d, "SetSpectatedPlayerEffects", true);
                return;
            }
            Compat.Call(d, "SpectateNextPlayer");
        }

        // ========================================================================
        // Host side
        // ========================================================================

        internal static readonly HashSet<ulong> SpecClients = new HashSet<ulong>();
        /// <summary>
        /// A client reaches this set by sending anything other than the hello byte.
        /// </summary>
        private static readonly HashSet<ulong> ReadyClients = new HashSet<ulong>(); // those on the moon: get state updates
        private static readonly HashSet<ulong> WaitingClients = new HashSet<ulong>(); // connected but not yet on the moon: get the go when it opens
        /// <summary>
        /// Scratch copy of WaitingClients that HostTick iterates when sending the go.
        /// </summary>
        private static readonly List<ulong> Tmp = new List<ulong>();
        /// <summary>
        /// Set while JoinRoutine waits on the connection and cleared by StopRoutine and Failed;
        /// Cancel reads it.
        /// </summary>
        internal static bool Connecting {
            get; private set;
        } // our client is between StartClient and a usable world

        internal static bool IsSpectatorClient(ulong clientId) {
            return SpecClients.Contains(clientId);
        }

        // Host-side gate for a spectator connection: a null return admits it.
        internal static string Approve(string version, string steamId) {
            var gnm = GameNetworkManager.Instance;
            var sor = StartOfRound.Instance;
            var m = Core.I?.Match;
            if (gnm == null || sor == null || m == null || !GameDirector.Active
                || !GameDirector.HostedMatch || m.IsSpectator) return "LCF: no match to watch here."; // not the watched game
            if (version != gnm.gameVersionNum.ToString()) return "Game version mismatch (host v" + gnm.gameVersionNum + ").";
            if (!ulong.TryParse(steamId, out ulong sid) || !Core.I.Joiner.MayWatch(sid)) return "LCF: you are not a spectator of this match."; // never a player or an invited stranger
            if (m.Phase != MatchPhase.Loading && m.Phase != MatchPhase.Playing) return "LCF: this game is over."; // nothing to watch
            // Refused when the ship is leaving, or when it has landed once and is back in its ship
            // phase.
            if (sor.shipIsLeaving || (Core.I.Director.Landed && sor.inShipPhase)) return "LCF: the ship has left the moon.";
            if (SpecClients.Count >= MaxSpectators) return "LCF: too many spectators in this game.";
            return null;
        }

        /// <summary>
        /// True only while the hosted match is playing, the director has landed, and the ship is
        /// down and not leaving.
        /// </summary>
        private static bool OnTheMoon() {
            var sor = StartOfRound.Instance;
            var m = Core.I?.Match;
            return sor != null && m != null && m.Phase == MatchPhase.Playing && Core.I.Director.Landed
                && !sor.inShipPhase && !sor.shipIsLeaving;
        }

        private static void SendByte(string name, ulong to, byte value) {
            var nm = NetworkManager.Singleton;
            if (nm == null || nm.CustomMessagingManager == null) return;
            using (var w = new FastBufferWriter(1, Allocator.Temp)) {
                w.WriteBytesSafe(new byte[] { value });
                nm.CustomMessagingManager.SendNamedMessage(name, to, w, NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>
        /// Registers the host-side handler on first use for each messaging manager.
        /// </summary>
        internal static void HostAdd(ulong clientId) {
            SpecClients.Add(clientId);
            EnsureHostHandlers();
            Plugin.Log.LogInfo("LCF spectate: spectator connected (client " + clientId + "), " + SpecClients.Count + " watching this game");
        }

        /// <summary>
        /// Removes every trace of the client and forces the next viewer-count broadcast, so counts
        /// drop at once.
        /// </summary>
        internal static void HostRemove(ulong clientId) {
            ViewerTargets.Remove(clientId);
            _nextViewerCountAt = 0f;
            ReadyClients.Remove(clientId);
            WaitingClients.Remove(clientId);
            if (SpecClients.Remove(clientId)) Plugin.Log.LogInfo("LCF spectate: spectator left (client " + clientId + ")");
        }

        private static void EnsureHostHandlers() {
            var cmm = NetworkManager.Singleton?.CustomMessagingManager;
            if (cmm == null || _hostHandlersFor == (object)cmm) return;
            _hostHandlersFor = cmm;
            cmm.RegisterNamedMessageHandler(MsgToHost, (sender, reader) => {
                if (!SpecClients.Contains(sender)) return;
                // Defaults to 1, so an empty or unreadable message is handled as landed.
                byte kind = 1;
                try {
                    byte[] one = new byte[1];
                    if (reader.Length - reader.Position >= 1) {
                        reader.ReadBytesSafe(ref one, 1);
                        kind = one[0];
                    }
                } catch { }
                if (kind == 2) { // hello: in the game, waiting for the landing
                    if (!ReadyClients.Contains(sender) && WaitingClients.Add(sender))
                        Plugin.Log.LogInfo("LCF spectate: spectator " + sender + " is in and waits for the landing");
                    // Resets the state timer so a waiting client gets the go on the next tick if
                    // the ship is already down.
                    if (Core.I?.Joiner != null) Core.I.Joiner._nextStateAt = 0f;
                    return;
                }
                // landed: send the full state
                WaitingClients.Remove(sender);
                ReadyClients.Add(sender);
                try {
                    var lp = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                    // Marks the host's player to send its position for a newly joined client, and
                    // asks the round to sync held items to this sender.
                    if (lp != null) Compat.Set(lp, "updatePositionForNewlyJoinedClient", true);
                    StartOfRound.Instance?.SyncAlreadyHeldObjectsServerRpc((int)sender);
                } catch (Exception e) { Plugin.Log.LogWarning("LCF spectate: held item sync failed: " + e.Message); }
                // A full block goes first, then the world snapshot.
                SendState(sender, true);
                try { SpectateWorld.Send(sender); }
                catch (Exception e) { Plugin.Log.LogWarning("LCF spectate: world snapshot failed: " + e.Message); }
            });
        }

        /// <summary>
        /// Sends the first len bytes of b on the state channel with fragmented, reliable, sequenced
        /// delivery, so large blocks arrive whole and in order.
        /// </summary>
        internal static void SendRaw(ulong to, byte[] b, int len) {
            var nm = NetworkManager.Singleton;
            if (nm == null || nm.CustomMessagingManager == null || len <= 0) return;
            using (var w = new FastBufferWriter(len, Allocator.Temp)) {
                w.WriteBytesSafe(b, len);
                nm.CustomMessagingManager.SendNamedMessage(MsgToClient, to, w, NetworkDelivery.ReliableFragmentedSequenced);
            }
        }

        // State block: power, every player's slot/flags/health/Steam id, and on a full
        // block every spawned enemy; the ship block follows.
        private static void SendState(ulong to, bool full) {
            var nm = NetworkManager.Singleton;
            var sor = StartOfRound.Instance;
            if (nm == null || sor == null || nm.CustomMessagingManager == null) return;
            byte[] b = new byte[4096];
            int n = 0;
            b[n++] = 1;
            b[n++] = (byte)(full ? 1 : 0);
            var breaker = UnityEngine.Object.FindObjectOfType<BreakerBox>();
            b[n++] = (byte)(breaker == null ? 2 : breaker.isPowerOn ? 1 : 0);
            int countAt = n++;
            int count = 0;
            // Only controlled or dead players are written, and slots stop at 250 so each slot fits
            // in one byte.
            for (int i = 0; i < sor.allPlayerScripts.Length && i < 250; i++) {
                var p = sor.allPlayerScripts[i];
                if (p == null || (!p.isPlayerControlled && !p.isPlayerDead)) continue;
                b[n++] = (byte)i;
                b[n++] = (byte)((p.isPlayerControlled ? 1 : 0) | (p.isPlayerDead ? 2 : 0) | (p.isInsideFactory ? 4 : 0)
                    | (p.isInElevator ? 8 : 0) | (p.isInHangarShipRoom ? 16 : 0));
                b[n++] = (byte)Mathf.Clamp(p.health, 0, 255);
                Bytes.W32(b, n, (uint)p.playerSteamId);
                Bytes.W32(b, n + 4, (uint)(p.playerSteamId >> 32));
                n += 8;
                count++;
            }
            b[countAt] = (byte)count;
            if (full) {
                var enemies = RoundManager.Instance?.SpawnedEnemies;
                int enemyAt = n;
                n += 2;
                int enemyCount = 0;
                if (enemies != null) {
                    foreach (var enemy in enemies) {
                        // An enemy is left out when its 10 bytes would not fit in the 4096-byte
                        // buffer.
                        if (enemy == null || n + 10 > b.Length) continue;
                        ulong id;
                        try { id = enemy.NetworkObjectId; } catch { continue; }
                        Bytes.W32(b, n, (uint)id);
                        Bytes.W32(b, n + 4, (uint)(id >> 32));
                        b[n + 8] = (byte)Mathf.Clamp(enemy.currentBehaviourStateIndex, 0, 255);
                        b[n + 9] = (byte)(enemy.isEnemyDead ? 1 : 0);
                        n += 10;
                        enemyCount++;
                    }
                }
                Bytes.W16(b, enemyAt, (short)enemyCount);
            }
            // If the ship block throws, n stays at the end of the earlier data.
            try { n = SpectateWorld.WriteShip(b, n); }
            catch (Exception e) { Plugin.Log.LogDebug("LCF spectate: ship block: " + e.Message); }
            using (var w = new FastBufferWriter(n, Allocator.Temp)) {
                w.WriteBytesSafe(b, n);
                nm.CustomMessagingManager.SendNamedMessage(MsgToClient, to, w, NetworkDelivery.ReliableFragmentedSequenced);
            }
        }

        /// <summary>
        /// Makes the next HostTick send state to ready spectators at once.
        /// </summary>
        public static void HostStateChanged() {
            if (Core.I?.Joiner != null) Core.I.Joiner._nextStateAt = 0f;
        }

        private void HostTick() {
            if (SpecClients.Count == 0) return;
            var nm = NetworkManager.Singleton;
            // This machine no longer hosts a hosted match: every spectator set is emptied.
            if (nm == null || !nm.IsListening || !nm.IsServer || !GameDirector.HostedMatch) {
                SpecClients.Clear();
                ReadyClients.Clear();
                WaitingClients.Clear();
                return;
            }
            if (Time.realtimeSinceStartup < _nextStateAt) return;
            _nextStateAt = Time.realtimeSinceStartup + 1f;
            try {
                // Waiting clients get the go once a second while the ship is down, until they
                // report landed.
                if (WaitingClients.Count > 0 && OnTheMoon()) {
                    Tmp.Clear();
                    Tmp.AddRange(WaitingClients);
                    foreach (ulong id in Tmp) SendByte(MsgToClient, id, 2);
                }
                // Ready clients get a partial block, without enemies, once a second.
                foreach (ulong id in ReadyClients) SendState(id, false);
            } catch (Exception e) { Plugin.Log.LogWarning("LCF spectate: state send failed: " + e.Message); }
        }

        // While spectators watch, the host's own player sends its look and jumps as if
        // it had company, so spectators see it move.
        private void HostSyncPlayer() {
            var sor = StartOfRound.Instance;
            var nm = NetworkManager.Singleton;
            var lp = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            bool on = SpecClients.Count > 0 && lp != null && sor != null && nm != null && nm.IsServer && GameDirector.HostedMatch;
            if (lp != null && (on || _syncOn)) {
                int amount = on ? 1 : 0;
                if (lp.oldConnectedPlayersAmount != amount) lp.oldConnectedPlayersAmount = amount;
            }
            _syncOn = on;
            if (!on || sor.connectedPlayersAmount > 0 || !lp.isPlayerControlled || lp.isPlayerDead) {
                _wasJumping = false;
                return;
            }
            if (lp.jetpackControls || lp.disablingJetpackControls) {
                Compat.Call(lp, "SyncFullRotWithClients");
            } else if (lp.updatePlayerLookInterval > 0.05f) {
                lp.updatePlayerLookInterval = 0f;
                if (Mathf.Abs(lp.oldCameraUp + lp.previousYRot - (lp.cameraUp + lp.thisPlayerBody.eulerAngles.y)) > 1.5f && !sor.newGameIsLoading) {
                    lp.UpdatePlayerRotationServerRpc((short)lp.cameraUp, (short)lp.thisPlayerBody.localEulerAngles.y);
                    lp.oldCameraUp = lp.cameraUp;
                    lp.previousYRot = lp.thisPlayerBody.localEulerAngles.y;
                }
            }
            // Only the frame a jump starts sends the jump RPC.
            if (lp.isJumping && !_wasJumping) Compat.Call(lp, "PlayerJumpedServerRpc");
            _wasJumping = lp.isJumping;
        }

        // ========================================================================
        // Spectator side
        // ========================================================================

        private void RegisterClientHandlers() {
            var cmm = NetworkManager.Singleton?.CustomMessagingManager;
            if (cmm == null || _clientHandlersFor == (object)cmm) return;
            _clientHandlersFor = cmm;
            cmm.RegisterNamedMessageHandler(MsgToClient, (sender, reader) => {
                // Messages from any sender other than the host (client 0) are ignored.
                if (sender != 0) return; // only the host sends these
                try {
                    int n = reader.Length - reader.Position;
                    // Payloads of 1..8192 bytes are accepted; anything else is dropped.
                    if (n < 1 || n > 8192) return;
                    byte[] b = new byte[n];
                    reader.ReadBytesSafe(ref b, n);
                    if (b[0] == 2) _go = true;
                    else if (b[0] == 3) SpectateWorld.Apply(b, n);
                    else ApplyState(b, n);
                } catch (Exception e) { Plugin.Log.LogWarning("LCF spectate: bad state message: " + e.Message); }
            });
        }

        /// <summary>
        /// Parses a SendState block. Player entries update names, life, location flags and health,
        /// and the counts feed the round. A full block also sets power and queues enemy states;
        /// every block passes its ship data to SpectateWorld.
        /// </summary>
        private void ApplyState(byte[] b, int len) {
            var sor = StartOfRound.Instance;
            if (sor == null || _dummy == null || len < 4 || b[0] != 1) return;
            bool full = b[1] == 1;
            byte power = b[2];
            int count = b[3];
            int at = 4, present = 0, living = 0;
            bool renamed = false;
            var m = _match;
            // Stops at the declared count or when the next 11-byte entry would run past len.
            for (int i = 0; i < count && at + 11 <= len; i++, at += 11) {
                int slot = b[at];
                byte flags = b[at + 1];
                if (slot >= sor.allPlayerScripts.Length) continue;
                var p = sor.allPlayerScripts[slot];
                if (p == null || p == _dummy) continue;
                present++;
                bool dead = (flags & 2) != 0;
                if (!dead) living++;
                ulong steam = Bytes.R32(b, at + 3) | (ulong)Bytes.R32(b, at + 7) << 32;
                // Renames when the Steam id changed, or when the name is still the game's default
                // "Player #" label.
                if (steam != 0 && (p.playerSteamId != steam || p.playerUsername.StartsWith("Player #"))) {
                    p.playerSteamId = steam;
                    string sid = steam.ToString();
                    // The name comes from the party profile or the versus opponent first, then
                    // from the Steam friend name.
                    string name = m == null ? null : m.IsParty ? m.PartyProfile(sid)?.Name
                        : m.Opponent?.SteamId == sid ? m.Opponent?.Name : null;
                    if (string.IsNullOrEmpty(name)) {
                        try { name = new Friend((SteamId)steam).Name; } catch { }
                    }
                    if (!string.IsNullOrEmpty(name)) {
                        p.playerUsername = name;
                        if (p.usernameBillboardText != null) p.usernameBillboardText.text = name;
                        renamed = true;
                    }
                }
                // Newly dead players lose their model, revived ones are revived on screen, and
                // other living ones are marked playing.
                if (dead && !p.isPlayerDead) {
                    p.isPlayerDead = true;
                    p.isPlayerControlled = false;
                    try { p.DisablePlayerModel(sor.allPlayerObjects[slot], false, false); } catch { }
                } else if (!dead && p.isPlayerDead) {
                    try { GameDirector.RemoteRevive(p); }
                    catch (Exception e) { Plugin.Log.LogWarning("LCF spectate: revive on screen failed: " + e.Message); }
                } else if (!dead) {
                    MarkPlaying(sor, p, slot);
                }
                p.isInsideFactory = (flags & 4) != 0;
                p.isInElevator = (flags & 8) != 0;
                p.isInHangarShipRoom = (flags & 16) != 0;
                // Health is taken only for living players.
                if (!dead) p.health = b[at + 2];
            }
            if (present > 0) {
                // Our seat is not counted in present, so the other players count as connected
                // players.
                sor.connectedPlayersAmount = present - 1;
                sor.livingPlayers = living;
            }
            if (renamed) {
                try {
                    var hud = HUDManager.Instance;
                    if (hud != null) {
                        hud.RemoveSpectateUI();
                        hud.UpdateBoxesSpectateUI();
                    }
                } catch (Exception e) { Plugin.Log.LogWarning("LCF spectate: spectator boxes: " + e.Message); }
            }
            // The next block is found from the declared count, even when entries were skipped
            // above.
            at = 4 + count * 11;
            if (!full) {
                SpectateWorld.ReadShip(b, at, len, false);
                return;
            }
            try {
                var breaker = UnityEngine.Object.FindObjectOfType<BreakerBox>();
                // A power value of 2 means the host had no breaker box, so the local power is left
                // alone.
                if (power < 2 && breaker != null && breaker.isPowerOn != (power == 1)) RoundManager.Instance.SwitchPower(power == 1);
            } catch (Exception e) { Plugin.Log.LogWarning("LCF spectate: breaker state: " + e.Message); }
            if (at + 2 > len) return;
            int enemies = (ushort)Bytes.R16(b, at);
            at += 2;
            // The ship block sits past the enemy entries and is read before the enemies are
            // queued.
            SpectateWorld.ReadShip(b, at + enemies * 10, len, true);
            for (int i = 0; i < enemies && at + 10 <= len; i++, at += 10)
                SpectatorEnemyState.QueueLegacy(Bytes.R32(b, at) | (ulong)Bytes.R32(b, at + 4) << 32, b[at + 8], b[at + 9] == 1);
        }

        // Put the ship in its landed state by hand, step by step.
        private static void ForceLanded(StartOfRound sor, SelectableLevel level) {
            // Each step logs its own exception, so one failed step does not stop the rest.
            void Step(string what, Action act) {
                try { act(); }
                catch (Exception e) { Plugin.Log.LogWarning("LCF spectate: landed state (" + what + "): " + e.Message); }
            }
            Step("loading screen", () => {
                var hud = HUDManager.Instance;
                if (hud.loadingText != null) hud.loadingText.enabled = false;
                (Compat.Get(hud, "LoadingScreen") as Animator)?.SetBool("IsLoading", false);
            });
            Step("lights", () => Compat.Call(RoundManager.Instance, "RefreshLightsList"));
            Step("ship", () => sor.shipAnimatorObject.gameObject.GetComponent<Animator>().SetTrigger("OpenShip"));
            // The phase flags are set outside Step, so they are applied even when earlier steps
            // threw.
            sor.newGameIsLoading = false;
            sor.inShipPhase = false;
            Compat.Set(sor, "beganLoadingNewLevel", false);
            sor.shipDoorsEnabled = true;
            Step("time", () => {
                if (!level.planetHasTime) return;
                TimeOfDay.Instance.currentDayTimeStarted = true;
                TimeOfDay.Instance.movingGlobalTimeForward = true;
            });
            Step("weather", () => {
                TimeOfDay tod = TimeOfDay.Instance;
                int wi = (int)level.currentWeather;
                if (tod == null || tod.effects == null || wi < 0 || wi >= tod.effects.Length || tod.effects[wi] == null) return;
                tod.effects[wi].effectEnabled = true;
                if (tod.effects[wi].effectPermanentObject != null) tod.effects[wi].effectPermanentObject.SetActive(true);
            });
            Step("door buttons", () => UnityEngine.Object.FindObjectOfType<HangarShipDoor>()?.SetDoorButtonsEnabled(true));
            Step("doors", () => sor.shipDoorsAnimator.SetBool("Closed", false));
            sor.shipHasLanded = true;
        }

        /// <summary>
        /// Returns false when the RPC body threw, and throws when the stage field, stage value or
        /// method cannot be found.
        /// </summary>
        internal static bool RunClientRpcLocally(NetworkBehaviour target, string method, params object[] args) {
            // Temporarily set the behaviour's RPC stage to the executing one, run the
            // RPC body here, then put the previous stage back.
            if (StageField == null) throw new Exception("netcode RPC stage field not found");
            var enumType = StageField.FieldType;
            object execute = null;
            // Takes whichever of the two stage names the Netcode enum defines.
            foreach (var want in new[] { "Execute", "Client" })
                if (Enum.IsDefined(enumType, want)) { execute = Enum.Parse(enumType, want); break; }
            if (execute == null) throw new Exception("netcode RPC stage not recognised");
            var m = HarmonyLib.AccessTools.Method(target.GetType(), method);
            if (m == null) throw new Exception(target.GetType().Name + "." + method + " not found");
            var ps = m.GetParameters();
            var full = new object[ps.Length];
            // Arguments not passed are filled with the parameters' default values.
            for (int i = 0; i < ps.Length; i++) full[i] = i < args.Length ? args[i] : ps[i].DefaultValue;
            // The saved stage is put back in finally, even when the body throws.
            var saved = StageField.GetValue(target);
            StageField.SetValue(target, execute);
            try { m.Invoke(target, full); return true; }
            catch (TargetInvocationException e) { Plugin.Log.LogWarning("LCF spectate: " + target.GetType().Name + "." + method + " threw: " + (e.InnerException ?? e) + ""); return false; }
            finally { StageField.SetValue(target, saved); }
        }

        /// <summary>
        /// Found by reflection on NetworkBehaviour; when it is null, RunClientRpcLocally throws on
        /// every call.
        /// </summary>
        private static readonly FieldInfo StageField =
            HarmonyLib.AccessTools.Field(typeof(NetworkBehaviour), "__rpc_exec_stage");
    }
}
