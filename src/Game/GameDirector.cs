/*
 * Runs a match from this client's side, as host of a private ship under its own save, as a
 * teammate on a captain's ship, or as a spectator. The hosted path is BeginMatch, then HostRoutine
 * (load the ship, run PrepareShip, send "ready"), then OnGo and PullLever, then Update detects the
 * landing and calls OnLanded. After that, OnScrapSynced reports the level total and OnShipLeft
 * reports the final score. Static role flags (HostedMatch, TeamClient, SpectatorClient) make up
 * InGame, and _hosting marks a load in progress. _keepMatch and _rehost steer what
 * OnGameDisconnecting and Cleanup do once the ship is left. Cleanup undoes the changes to items,
 * enemies, save name and helpers, then picks the next screen from the match's phase and result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using GameNetcodeStuff;
using LCF.Net;
using LCF.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using static LCF.UI.UiKit;

namespace LCF.Game
{
    /// <summary>
    /// Drives the actual game. The host starts a private game, prepares the
    /// ship with the chosen moon/weather, spawns the cruiser and tools, waits
    /// for the opponent, then both players land together.
    /// </summary>
    public class GameDirector : MonoBehaviour
    {
        /// <summary>
        /// Private save used for hosted matches; HostRoutine deletes it and switches the game's
        /// current save to it, and Cleanup restores the previous name and deletes it again.
        /// </summary>
        public const string SaveName = "LCF_Match";

        /// <summary>True while this client hosts its own match ship.</summary>
        public static bool HostedMatch { get; private set; }

        /// <summary>True while our own host start is in progress.</summary>
        public static bool AllowHost { get; private set; }

        /// <summary>True while this client is on a teammate's ship.</summary>
        public static bool TeamClient { get; private set; }

        /// <summary>True while this client is joining another player's ship.</summary>
        public static bool AllowJoin { get; private set; }

        /// <summary>True while this client is spectating another player's ship.</summary>
        public static bool SpectatorClient { get; private set; }

        /// <summary>
        /// AllowHost and AllowJoin are only transient load gates and are not part of InGame.
        /// </summary>
        public static bool InGame => HostedMatch || TeamClient || SpectatorClient;

        /// <summary>
        /// Active also needs a current match with settings, so code that checks Active first can
        /// read S and M without null checks.
        /// </summary>
        public static bool Active => InGame && Core.I != null && Core.I.Match != null && Core.I.Match.Settings != null;

        /// <summary>Team respawns still in flight.</summary>
        public static int PendingRevives { get; private set; }
        /// <summary>
        /// Set before a deliberate disconnect (spectating, ranked, explicit quit) so
        /// OnGameDisconnecting neither forfeits nor drops the match; Cleanup clears it.
        /// </summary>
        private bool _keepMatch;
        // A match can be restarted into a fresh seeded run. The old ship is cleaned
        // up ordinarily, then the same host starts a new hosted attempt.
        private bool _rehost;
        /// <summary>
        /// Sum of the level's scrap values from OnScrapSynced; static like the score properties,
        /// reset to 0 on each host start, and the base of SpeedrunTarget.
        /// </summary>
        private static long _levelTotal;
        /// <summary>
        /// Set once the speedrun target is met so CheckSpeedrun starts the take-off only once per
        /// run.
        /// </summary>
        private bool _speedDone;
        /// <summary>
        /// Real-time moment of the next held/kill/speedrun pass in Update, which runs every 0.25 s.
        /// </summary>
        private float _nextHeldAt;
        /// <summary>
        /// Null when no match is current; S is then null too.
        /// </summary>
        public static MatchSession M => Core.I?.Match;
        public static LCF.Net.GameSettings S => M?.Settings;
        /// <summary>Ship value for ship-based modes, scrap count in scrap mode.</summary>
        public static long CurrentShipValue { get; private set; }

        /// <summary>Score of the scrap being carried.</summary>
        public static long LiveScore { get; private set; }

        /// <summary>Score shown on the HUD for the current score mode.</summary>
        public static long HudScore { get; private set; }

        /// <summary>
        /// Save name in use before hosting; Cleanup puts it back only if the game still points at
        /// SaveName.
        /// </summary>
        private string _prevSaveName;
        /// <summary>
        /// Per-run flags, all reset when a host start, team join or spectator join begins.
        /// </summary>
        private bool _readySent;
        /// <summary>
        /// Guards OnGo so a repeated go signal cannot pull the lever twice.
        /// </summary>
        private bool _goReceived;
        private bool _leverPulled;
        private bool _landed;
        /// <summary>
        /// Keeps OnScrapSynced from sending "landed" more than once per run.
        /// </summary>
        private bool _landedSent;
        /// <summary>
        /// Lever found lazily in Update and cleared in Cleanup, since it belongs to the ship scene.
        /// </summary>
        private StartMatchLever _lever;
        /// <summary>
        /// Real-time moment of the next two-second score and health report in Update.
        /// </summary>
        private float _nextScoreAt;
        /// <summary>
        /// Pending respawn; kept so a later death, elimination, ship departure or match end can
        /// stop it.
        /// </summary>
        private Coroutine _respawn;
        /// <summary>
        /// Runs on Core.I rather than on this component, so StopAllCoroutines here does not end it;
        /// CancelSpectateTransition stops it explicitly.
        /// </summary>
        private Coroutine _spectateTransition;
        /// <summary>
        /// The match moon found in PrepareShip; PullLever switches back to it if the ship's current
        /// level differs.
        /// </summary>
        private SelectableLevel _level;
        /// <summary>
        /// True while a host start, team join or spectator join is loading; OnSceneLoaded skips
        /// Cleanup while it is set and LoadingShip reads it.
        /// </summary>
        private bool _hosting;
        /// <summary>
        /// A leave asked for while the hosted ship was still loading; HostRoutine disconnects once
        /// StartOfRound exists instead of leaving at once.
        /// </summary>
        private bool _leaveWhenLoaded;
        private Component _cruiser;
        /// <summary>
        /// Starts at -1 so the first HudScore after a host start, even 0, differs and gets sent.
        /// </summary>
        private long _lastSentScore = -1;
        /// <summary>
        /// Steam ids of teammates with no respawn left; a later revive removes the id again, and
        /// CanLeaveAfterTeamWipe reads the set.
        /// </summary>
        private readonly HashSet<string> _teamOut = new HashSet<string>();
        /// <summary>
        /// Original twoHanded and weight of each item, recorded once before the first change so
        /// RestoreItemTweaks can put them back.
        /// </summary>
        private readonly Dictionary<Item, (bool, float)> _itemBackup = new Dictionary<Item, (bool, float)>();
        /// <summary>
        /// Enemy entries PrepareInfestation added to a level's list; RestoreItemTweaks removes them
        /// so the change does not outlive the match.
        /// </summary>
        private readonly List<(SelectableLevel, SpawnableEnemyWithRarity)> _addedEnemies = new List<(SelectableLevel, SpawnableEnemyWithRarity)>();
        // Value of scrap items seen carried, by network object id.
        private static readonly Dictionary<ulong, int> _held = new Dictionary<ulong, int>();

        /// <summary>
        /// In count mode each scrap item scores 1 instead of its value.
        /// </summary>
        private static bool Counting => S != null && S.CountMode;

        /// <summary>
        /// Kill mode wins over count mode: kill mode gives the kill count, count mode the number of
        /// scrap items in the ship, otherwise their total value.
        /// </summary>
        private static int ShipScore(StartOfRound sor)
        {
            if (S != null && S.KillMode) return EnemyRules.Kills;
            return Counting ? Compat.ShipScrapCount(sor) : Compat.ShipScrapValue(sor);
        }

        private static void UpdateHudScore()
        {
            var sor = StartOfRound.Instance;
            // A kills score mode shows kills even when the settings are not in kill mode.
            if ((S != null && S.KillMode) || M?.ScoreMode == "kills")
            {
                HudScore = EnemyRules.Kills;
                return;
            }

            // A null score mode falls to "ship_cruiser", which the default case handles along with
            // any other unknown name; e.g. 300 in the ship plus 120 in the cruiser shows 420.
            switch (M?.ScoreMode ?? "ship_cruiser")
            {
                case "held":
                    HudScore = LiveScore;
                    return;
                case "ship":
                    HudScore = ShipScore(sor);
                    return;
                default:
                    HudScore = ShipScore(sor) + (Counting ? Compat.CruiserScrapCount() : Compat.CruiserScrapValue());
                    return;
            }
        }

        /// <summary>Ship value at which a speedrun match ends, 0 when not in speedrun mode.</summary>
        public static long SpeedrunTarget
        {
            get
            {
                if (S == null || !S.SpeedrunMode || _levelTotal <= 0) return 0;
                // Percentage of the level total, rounded up and clamped to 1..100; e.g. a total of
                // 1235 at 50 % gives (61750 + 99) / 100 = 618, the ceiling of 617.5.
                return (_levelTotal * Mathf.Clamp(S.TargetPct, 1, 100) + 99) / 100;
            }
        }

        private void CheckSpeedrun(StartOfRound sor)
        {
            // Only the host checks, and only while playing with the ship on the moon; the
            // comparison always uses scrap value, even in count mode.
            if (_speedDone || !HostedMatch || M.IsSpectator || M.Phase != MatchPhase.Playing || sor.shipIsLeaving || sor.inShipPhase) return;
            long target = SpeedrunTarget;
            if (target <= 0) return;
            int value = Compat.ShipScrapValue(sor);
            if (value < target) return;
            // Set before starting the coroutine so the next 0.25 s pass does not start a second
            // take-off.
            _speedDone = true;
            Ui.Alert("TARGET REACHED!", Money(value) + " / " + Money(target) + "  -  the ship takes off", Gold);
            StartCoroutine(SpeedrunTakeOff());
        }

        /// <summary>
        /// Asks the game to end the round for the local client, then after 3 s calls ShipLeave
        /// directly if the ship still has not started leaving.
        /// </summary>
        private IEnumerator SpeedrunTakeOff()
        {
            yield return Tween.Wait(1.5f);
            var sor = StartOfRound.Instance;
            var local = GameNetworkManager.Instance?.localPlayerController;
            // Conditions are checked again after the wait because the match or the ship may have
            // changed meanwhile.
            if (!Active || sor == null || local == null || sor.shipIsLeaving) yield break;
            Compat.Call(sor, "EndGameServerRpc", (int)local.playerClientId);
            yield return Tween.Wait(3f);
            if (Active && !sor.shipIsLeaving && !sor.inShipPhase)
                Compat.Call(sor, "ShipLeave");
        }

        /// <summary>
        /// Prepares a spectator join: per-run state is reset, _hosting keeps a main-menu load from
        /// triggering Cleanup, and AllowJoin stays true until SpectatorClientLoaded.
        /// </summary>
        public void BeginSpectatorClient()
        {
            Core.I.CorpseView?.End();
            SpectatorClient = true;
            _hosting = true;
            _readySent = _goReceived = _leverPulled = _landed = _landedSent = false;
            CurrentShipValue = 0; LiveScore = 0;
            _held.Clear();
            PendingRevives = 0;
            AllowJoin = true;
        }

        /// <summary>
        /// Sets _landed directly, because Update's landing check excludes spectator clients; this
        /// turns on the periodic held and score passes for them.
        /// </summary>
        public void SpectatorClientLoaded()
        {
            AllowJoin = false;
            _hosting = false;
            _landed = true;
            if (M != null && M.Phase == MatchPhase.Loading)
                M.Phase = MatchPhase.Playing;
        }

        /// <summary>
        /// Clears only the spectator role and load flags; the rest of the state is left for
        /// Cleanup.
        /// </summary>
        public void EndSpectatorClient()
        {
            SpectatorClient = false;
            AllowJoin = false;
            _hosting = false;
        }

        /// <summary>
        /// Gives None for "none" and for any name WantedWeather does not map. A wanted weather the
        /// moon lists is used as is. Otherwise the first fallback in the order below that the moon
        /// has is used; e.g. "flooded" on a moon with only Rainy and Foggy gives Rainy.
        /// </summary>
        public static LevelWeatherType ResolveWeather(SelectableLevel level, string weather)
        {
            // A moon with no randomWeathers list counts as having none of them.
            bool Has(LevelWeatherType t) => level.randomWeathers != null && level.randomWeathers.Any(r => r.weatherType == t);
            var wanted = WantedWeather(weather);
            if (wanted == LevelWeatherType.None) return wanted;
            if (Has(wanted)) return wanted;
            LevelWeatherType[] order = { LevelWeatherType.Stormy, LevelWeatherType.Rainy, LevelWeatherType.Eclipsed, LevelWeatherType.Flooded, LevelWeatherType.Foggy };
            // fall back to the first weather in this order the moon does have.
            foreach (var t in order) if (Has(t)) return t;
            return LevelWeatherType.None;
        }

        /// <summary>
        /// Writes the resolved weather straight into the level with the override off; PrepareShip
        /// and PullLever both call it, so the weather is set again just before landing.
        /// </summary>
        public static void ApplyWeather()
        {
            if (!Active || StartOfRound.Instance == null) return;
            var level = FindLevel(S.Moon);
            if (level == null) return;
            level.overrideWeather = false;
            level.currentWeather = ResolveWeather(level, S.Weather);
            // With no weather and the darkness event, use fog where the moon has it.
            if (level.currentWeather == LevelWeatherType.None && S.Has("darkness") && level.randomWeathers != null
                && level.randomWeathers.Any(r => r.weatherType == LevelWeatherType.Foggy))
                level.currentWeather = LevelWeatherType.Foggy;
        }

        /// <summary>
        /// Only these four names map to a weather; anything else, including null, gives None.
        /// </summary>
        private static LevelWeatherType WantedWeather(string w)
        {
            switch (w)
            {
                case "rainy": return LevelWeatherType.Rainy;
                case "flooded": return LevelWeatherType.Flooded;
                case "stormy": return LevelWeatherType.Stormy;
                case "eclipsed": return LevelWeatherType.Eclipsed;
                default: return LevelWeatherType.None;
            }
        }

        /// <summary>Remembers the value of scrap carried by the local player (or any
        /// teammate in team mode) and sums it into LiveScore.</summary>
        private void UpdateHeld()
        {
            // Called every 0.25 s while playing, and right away after a death in party or
            // team-host play.
            var local = GameNetworkManager.Instance?.localPlayerController;
            long total = 0;

            foreach (var g in FindObjectsOfType<GrabbableObject>())
            {
                // Only scrap counts, and carried bodies are skipped even though they are
                // grabbable.
                if (g == null || g.itemProperties == null || !g.itemProperties.isScrap) continue;
                if (g is RagdollGrabbableObject) continue;

                ulong id;
                // Items whose network id cannot be read are skipped instead of breaking the scan.
                try { id = g.NetworkObjectId; } catch { continue; }

                var by = g.isHeld ? g.playerHeldBy : null;
                // An item enters _held when the local player holds it (or any player in team
                // mode). Once tracked, its value keeps being refreshed after it is dropped, so
                // LiveScore sums all scrap ever carried this run; carrying a 40 and a 60 item and
                // dropping one still gives 100. Items no longer found keep their last value.
                if ((by != null && (M.TeamMode || by == local)) || _held.ContainsKey(id))
                    _held[id] = Counting ? 1 : g.scrapValue;
            }

            foreach (var v in _held.Values) total += v;
            LiveScore = total;
        }
        /// <summary>True while the hardcore settings are in effect.</summary>
        public static bool Hardcore => Active && S.Has("hardcore");

        public bool LeverPulled => _leverPulled;

        public bool Landed => _landed;

        /// <summary>The lever stays locked until the match pulls it, and after the round is over.</summary>
        public bool LeverLocked => !_leverPulled || M == null || M.Phase == MatchPhase.Finished
            || M.Phase == MatchPhase.Over || M.Eliminated;
        /// <summary>
        /// At most one transition runs; starting a new one stops the previous one.
        /// </summary>
        private void StartSpectateTransition(System.Collections.IEnumerator routine)
        {
            CancelSpectateTransition();
            _spectateTransition = Core.I.StartCoroutine(routine);
        }

        private void CancelSpectateTransition()
        {
            if (_spectateTransition != null) Core.I.StopCoroutine(_spectateTransition);
            _spectateTransition = null;
        }

        /// <summary>All team respawns are spent and every teammate is out or disconnected.</summary>
        public bool CanLeaveAfterTeamWipe
        {
            // Needs team mode, a non-empty team and no pending revives; each member must be in
            // _teamOut or be a player whose disconnectedMidGame reads as the boolean true, and a
            // missing or null value counts as still present.
            get
            {
                var sor = StartOfRound.Instance;
                return M != null && M.TeamMode && M.MyTeam != null && M.MyTeam.Members.Count > 0 && PendingRevives == 0
                    && M.MyTeam.Members.All(sid => _teamOut.Contains(sid)
                        || (sor != null && sor.allPlayerScripts.Any(p =>
                            p != null && p.playerSteamId.ToString() == sid && Compat.Get(p, "disconnectedMidGame") is true)));
            }
        }

        /// <summary>
        /// The handler is how a return to the main menu ends up in Cleanup.
        /// </summary>
        private void Awake()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Back at the main menu while we thought we were in a match.
            if (scene.name == "MainMenu" && InGame && !_hosting)
                Cleanup();
        }

        /// <summary>
        /// Shortcuts to shared services on the Core singleton; they assume Core.I exists.
        /// </summary>
        private static Ui Ui => Core.I.Ui;
        private static LcfClient Net => Core.I.Net;

        /// <summary>Begin hosting the match.</summary>
        public void BeginMatch(MatchSession m)
        {
            // Only the current, non-spectator match starts a host, and not during a ranked switch.
            if (m == null || m.IsSpectator || Core.I.Match != m || Core.I.RankedSwitching) return;

            StartCoroutine(HostRoutine(m));
        }

        /// <summary>
        /// Hosting has to begin from the main menu; otherwise the match is forfeited and dropped at
        /// once.
        /// </summary>
        private IEnumerator HostRoutine(MatchSession m)
        {
            var gnm = GameNetworkManager.Instance;
            if (gnm == null || FindObjectOfType<MenuManager>() == null
                || SceneManager.GetActiveScene().name != "MainMenu")
            {
                Ui.Toast("You must be in the main menu to start a match. Forfeiting.", Bad);
                Net.Send(new { t = "forfeit" });
                Core.I.Match = null;
                Ui.CloseAll();
                yield break;
            }

            // HostedMatch is set first so InGame holds while the scene changes; all scores, kills
            // and run flags are reset here.
            HostedMatch = true;
            _teamOut.Clear();
            _hosting = true;
            _leaveWhenLoaded = false;
            _readySent = _goReceived = _leverPulled = _landed = _landedSent = false;
            _lastSentScore = -1;
            CurrentShipValue = 0; LiveScore = 0;
            _held.Clear();
            EnemyRules.ResetKills();
            _levelTotal = 0;
            _speedDone = false;
            Ui.SetLoadingStatus("Starting private game...");

            // Host with a private save so this does not touch anyone's main game.
            _prevSaveName = gnm.currentSaveFileName;
            // The old match save is deleted and seeded with the stored furniture before the game
            // switches to it.
            DeleteMatchSave();
            FurnitureLayout.SeedSave(SaveName);
            gnm.currentSaveFileName = SaveName;
            gnm.lobbyHostSettings = Compat.NewHostSettings("LCF 1v1", false);
            // AllowHost is true only during StartHost; the finally clears it even if StartHost
            // throws.
            AllowHost = true;
            try { gnm.StartHost(); }
            finally { AllowHost = false; }

            // Waits up to 90 s of real time for the ship, the controlled local player, at least
            // one fully loaded player and the terminal.
            float timeout = Time.realtimeSinceStartup + 90f;
            while (StartOfRound.Instance == null || gnm.localPlayerController == null
                || !gnm.localPlayerController.isPlayerControlled
                || StartOfRound.Instance.fullyLoadedPlayers.Count < 1
                || FindObjectOfType<Terminal>() == null)
            {
                if (Time.realtimeSinceStartup > timeout)
                {
                    _hosting = false;
                    AbortToMenu("Failed to load the ship.");
                    yield break;
                }
                // A leave asked for mid-load can only disconnect once StartOfRound exists; before
                // that the loop keeps waiting or times out.
                if (_leaveWhenLoaded && StartOfRound.Instance != null)
                {
                    _leaveWhenLoaded = false;
                    _hosting = false;
                    gnm.Disconnect();
                    yield break;
                }
                yield return null;
            }
            _hosting = false;
            // Checked again after the loop because the request may have come on the frame the ship
            // finished loading.
            if (_leaveWhenLoaded)
            {
                _leaveWhenLoaded = false;
                gnm.Disconnect();
                yield break;
            }

            // A failed moon report is only logged and does not stop the match.
            try { CustomEvents.ReportMoons(); }
            catch (Exception e) { Plugin.Log.LogWarning("LCF moon report failed: " + e.Message); }

            // Other players may connect only in team mode, where teammates join this ship.
            gnm.disallowConnection = !m.TeamMode;
            Watchdog.Reset();
            // The watchdog baseline is taken from the local player before the ship is prepared.
            Watchdog.CaptureBaseline(gnm.localPlayerController);
            Ui.HideLoading();
            Ui.ShowBanner("PREPARING SHIP...", MatchSummary());
            yield return Tween.Wait(1.5f);
            // The match may have ended during the banner wait.
            if (!Active) yield break;

            try
            {
                // Any exception here, including a missing moon, aborts to the menu.
                PrepareShip();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"PrepareShip failed: {e}");
                AbortToMenu("Failed to prepare the ship: " + e.Message);
                yield break;
            }

            // The cruiser engine is started a second after PrepareShip spawned it.
            yield return Tween.Wait(1f);
            StartCruiserEngine();

            // Layout mode stops here without sending "ready", so no go arrives and the lever stays
            // locked.
            if (M.IsLayout)
            {
                Ui.ShowBanner("FURNITURE LAYOUT", "Move the furniture in build mode (B). It is saved for your next matches. The ship cannot land. Reset or leave from the pause menu (ESC).");
                yield break;
            }

            if (M.TeamMode)
            {
                // In team mode the captain waits for teammates before declaring ready.
                yield return OpenShipForTeam();
                if (!Active) yield break;
                Ui.ShowBanner("WAITING FOR THE OTHER TEAMS...", "The lever pulls automatically when every captain is ready.  " + MatchSummary());
            }
            else if (M.IsParty)
                Ui.ShowBanner("WAITING FOR ALL PLAYERS...", "The lever pulls automatically when everyone is ready.  " + MatchSummary());
            else if (M.IsDaily)
                Ui.ShowBanner("DAILY CHALLENGE", "The ship lands as soon as it is ready.  " + MatchSummary());
            else
                Ui.ShowBanner("WAITING FOR " + (M.Opponent?.Name?.ToUpperInvariant() ?? "OPPONENT") + "...", "The lever pulls automatically when both players are ready.  " + MatchSummary());

            _readySent = true;
            // The lever now waits for OnGo; the ready message carries the integrity snapshot and
            // the watchdog baseline.
            Net.Send(new { t = "ready", integrity = Integrity.Snapshot(), baseline = Watchdog.BaselineObject });
        }

        /// <summary>
        /// Waits up to 20 s for the Steam lobby, makes it invisible but joinable, and sends its id
        /// to the match server.
        /// </summary>
        private IEnumerator OpenShipForTeam()
        {
            var gnm = GameNetworkManager.Instance;
            float until = Time.realtimeSinceStartup + 20f;
            while (!gnm.currentLobby.HasValue && Time.realtimeSinceStartup < until)
                yield return null;
            if (!gnm.currentLobby.HasValue)
            {
                Ui.Toast("Could not open the ship for your team (no Steam lobby).", Bad);
                yield break;
            }

            var lobby = gnm.currentLobby.Value;
            try
            {
                lobby.SetInvisible();
                lobby.SetJoinable(true);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Lobby setup failed: " + e.Message);
            }
            Net.Send(new { t = "party_lobby", lobby_id = lobby.Id.Value.ToString() });

            // The host counts as one player; e.g. a team of 3 with one connected client shows 2/3.
            // After 90 s it goes on with whoever has joined.
            int expected = M.MyTeam?.Members.Count ?? 1;
            until = Time.realtimeSinceStartup + 90f;
            while (Active && Time.realtimeSinceStartup < until)
            {
                int have = StartOfRound.Instance.connectedPlayersAmount + 1;
                if (have >= expected) break;
                Ui.ShowBanner($"WAITING FOR TEAMMATES  {have}/{expected}", "Your teammates are joining your ship.");
                yield return Tween.Wait(0.5f);
            }
        }

        /// <summary>
        /// Runs on a teammate's client when the captain's lobby id arrives.
        /// </summary>
        public void JoinTeamGame(string lobbyId, string captain)
        {
            StartCoroutine(JoinTeamRoutine(lobbyId, captain));
        }

        /// <summary>
        /// A bad lobby id or not being at the main menu only shows a toast; no role flags are set
        /// yet.
        /// </summary>
        private IEnumerator JoinTeamRoutine(string lobbyId, string captain)
        {
            var gnm = GameNetworkManager.Instance;
            if (gnm == null || !ulong.TryParse(lobbyId, out var id)
                || SceneManager.GetActiveScene().name != "MainMenu")
            {
                Ui.Toast("Could not join your captain's ship.", Bad);
                yield break;
            }

            // _hosting keeps the main-menu logic out of the way, and AllowJoin lets the join go
            // through until the player is loaded.
            TeamClient = true;
            _hosting = true;
            _readySent = _goReceived = _leverPulled = _landed = _landedSent = false;
            CurrentShipValue = 0; LiveScore = 0;
            _held.Clear();
            PendingRevives = 0;
            Ui.SetLoadingStatus("Joining " + captain + "'s ship...");
            _teamOut.Clear();
            AllowJoin = true;

            // A join that throws is only logged; the 90 s wait below then turns it into an abort.
            try
            {
                var lobby = Compat.MakeLobby(id);
                gnm.JoinLobby(lobby, lobby.Id);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Team join failed: {e}");
            }

            float until = Time.realtimeSinceStartup + 90f;
            // Waits for the local player to become controlled on the captain's ship, up to 90 s.
            while (StartOfRound.Instance == null || gnm.localPlayerController == null || !gnm.localPlayerController.isPlayerControlled)
            {
                if (Time.realtimeSinceStartup > until)
                {
                    AllowJoin = false;
                    _hosting = false;
                    TeamClient = false;
                    AbortToMenu("Could not join " + captain + "'s ship.");
                    yield break;
                }
                yield return null;
            }

            // Loaded: the join gates close, and landing is detected later in Update via
            // TeamClient.
            AllowJoin = false;
            _hosting = false;
            Ui.HideLoading();
            Ui.ShowBanner("IN " + captain.ToUpperInvariant() + "'S SHIP", "The ship lands automatically when every team is ready.  " + MatchSummary());
        }

        /// <summary>
        /// A failed delete is only logged, so hosting and Cleanup go on.
        /// </summary>
        private void DeleteMatchSave()
        {
            try { Compat.DeleteSave(SaveName); }
            catch (Exception e) { Plugin.Log.LogWarning("Could not delete LCF_Match: " + e.Message); }
        }

        /// <summary>
        /// Builds "moon / weather / events / bans", plus " / perfect game" when set; banned tools
        /// are shown by their labels.
        /// </summary>
        private static string MatchSummary()
        {
            var s = S;
            if (s == null) return "";
            string events = s.EventsLabel("no event");
            string bans = s.Banned.Count == 0 ? "no bans" : "banned: " + string.Join(", ", s.Banned.ConvertAll<string>(Proto.ToolLabel));
            return s.Moon + " / " + s.Weather + " / " + events + " / " + bans + (s.Perfect ? " / perfect game" : "");
        }

        /// <summary>
        /// Case-insensitive substring match, first on planet names and then on scene names, taking
        /// the first hit in level order; a null or empty moon gives null.
        /// </summary>
        public static SelectableLevel FindLevel(string moon)
        {
            var sor = StartOfRound.Instance;
            if (sor == null || string.IsNullOrEmpty(moon)) return null;
            return sor.levels.FirstOrDefault(l => l != null && l.PlanetName != null && l.PlanetName.IndexOf(moon, StringComparison.OrdinalIgnoreCase) >= 0)
                ?? sor.levels.FirstOrDefault(l => l != null && l.sceneName != null && l.sceneName.IndexOf(moon, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Runs once on the host after load. Order: switch the level, set weather, add the
        /// infestation enemy, fix the seed, restore furniture, spawn tools, then the cruiser. A
        /// missing moon throws and HostRoutine aborts.
        /// </summary>
        private void PrepareShip()
        {
            var sor = StartOfRound.Instance;
            _level = FindLevel(S.Moon);
            if (_level == null) throw new Exception("Moon '" + S.Moon + "' not found");
            sor.ChangeLevel(Array.IndexOf(sor.levels, _level));
            sor.ChangePlanet();
            ApplyWeather();
            PrepareInfestation();
            // The same seed is applied again in PullLever just before landing.
            ApplySeed();
            try { FurnitureLayout.Restore(); }
            catch (Exception e) { Plugin.Log.LogWarning("Furniture restore failed: " + e.Message); }
            FurnitureLayout.TrackStorage(true);
            SpawnTools(sor);
            // The cruiser is skipped when banned under the key "cruiser" or when Compat reports
            // none is available.
            if (!S.Banned.Contains("cruiser") && Compat.HasCruiser)
                SpawnCruiser(sor);
        }

        /// <summary>
        /// Makes the round use the match seed instead of a random one.
        /// </summary>
        public static void ApplySeed()
        {
            var sor = StartOfRound.Instance;
            if (sor == null || !Active) return;
            sor.overrideRandomSeed = true;
            sor.overrideSeedNumber = S.Seed;
        }

        /// <summary>
        /// Adds the infestation enemy to the moon's spawn list when the moon lacks it, borrowing
        /// its type from any level; rarity is 0 and the entry is recorded for removal in
        /// RestoreItemTweaks.
        /// </summary>
        private void PrepareInfestation()
        {
            if (!S.Has("infestation")) return;
            string enemyName = InfestationEnemyName();
            // Nothing is added when the moon already spawns this enemy.
            if (_level.Enemies.Any(e => e.enemyType != null && e.enemyType.enemyName == enemyName)) return;

            var type = StartOfRound.Instance.levels
                .SelectMany(l => l.Enemies)
                .Select(e => e.enemyType)
                .FirstOrDefault(t => t != null && t.enemyName == enemyName);
            if (type == null)
            {
                Plugin.Log.LogWarning("Infestation enemy '" + enemyName + "' not found");
                return;
            }

            // Created without running a constructor, so every field but the two set below keeps
            // its default value.
            var entry = (SpawnableEnemyWithRarity)FormatterServices.GetUninitializedObject(typeof(SpawnableEnemyWithRarity));
            entry.enemyType = type;
            entry.rarity = 0;
            _level.Enemies.Add(entry);
            _addedEnemies.Add((_level, entry));
        }

        /// <summary>
        /// Only the detail "nutcracker" picks the Nutcracker; any other detail, or none, gives the
        /// Hoarding bug.
        /// </summary>
        public static string InfestationEnemyName()
            => S?.Get("infestation")?.Detail == "nutcracker" ? "Nutcracker" : "Hoarding bug";

        /// <summary>
        /// For each layout slot whose key is not banned, the slot's part index picks the part and
        /// part.Count copies of its item are spawned at the slot's spot. Slots with a bad index are
        /// skipped silently; items that cannot be found are logged and skipped.
        /// </summary>
        private void SpawnTools(StartOfRound sor)
        {
            foreach (var slot in ToolLayout.Slots)
            {
                if (S.Banned.Contains(slot.Key)) continue;
                var parts = ToolCatalog.PartsOf(slot.Key);
                if (parts == null || slot.PartIndex < 0 || slot.PartIndex >= parts.Length) continue;

                var part = parts[slot.PartIndex];
                var item = ToolCatalog.Find(part.Match);
                if (item == null || item.spawnPrefab == null)
                {
                    Plugin.Log.LogWarning("Tool '" + slot.Id + "' not found in item list");
                    continue;
                }

                var pos = ToolPlacement.WorldPosition(sor, ToolLayout.Position(slot.Id));
                for (int i = 0; i < part.Count; i++)
                {
                    // Parented to the ship's elevator transform and flagged as in the ship room.
                    var obj = Instantiate(item.spawnPrefab, pos, Quaternion.identity, sor.elevatorTransform).GetComponent<GrabbableObject>();
                    obj.fallTime = 0f;
                    obj.isInElevator = true;
                    obj.isInShipRoom = true;
                    // Spawned over the network with destroyWithScene false.
                    obj.NetworkObject.Spawn(false);
                }
            }
        }

        private void SpawnCruiser(StartOfRound sor)
        {
            try { _cruiser = Compat.SpawnCruiser(sor); }
            catch (Exception e) { Plugin.Log.LogWarning("Cruiser spawn failed: " + e.Message); }
        }

        private void StartCruiserEngine()
        {
            if (_cruiser == null) return;
            try { Compat.StartCruiserEngine(_cruiser); }
            catch (Exception e) { Plugin.Log.LogWarning("Cruiser ignition failed: " + e.Message); }
        }

        /// <summary>Everyone is ready: close the team lobby and pull the lever.</summary>
        public void OnGo()
        {
            // Only the first go counts, and only while a match is active.
            if (!Active || _goReceived) return;
            _goReceived = true;
            // A team captain closes the lobby and stops connections once everyone is ready.
            if (M.TeamMode && HostedMatch)
            {
                var gnm = GameNetworkManager.Instance;
                gnm.disallowConnection = true;
                try
                {
                    if (gnm.currentLobby.HasValue) gnm.currentLobby.Value.SetJoinable(false);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Lobby close failed: " + e.Message);
                }
            }
            StartCoroutine(PullLever());
        }

        /// <summary>
        /// Waits for any level travel to finish, then switches back to the match moon, applies
        /// weather and seed again, animates the lever as pulled and starts the game.
        /// </summary>
        private IEnumerator PullLever()
        {
            var sor = StartOfRound.Instance;
            while (sor.travellingToNewLevel) yield return null;
            if (sor.currentLevel != _level)
            {
                sor.ChangeLevel(Array.IndexOf(sor.levels, _level));
                sor.ChangePlanet();
            }
            ApplyWeather();
            ApplySeed();

            var lever = FindObjectOfType<StartMatchLever>();
            if (lever != null)
            {
                lever.leverHasBeenPulled = true;
                lever.leverAnimatorObject.SetBool("pullLever", true);
                // The lever trigger is disabled so no player can pull it again.
                lever.triggerScript.interactable = false;
            }

            // The phase becomes Playing before StartGame, so the landing check in Update can fire.
            M.Phase = MatchPhase.Playing;
            _leverPulled = true;
            Ui.ShowBanner(M.IsDaily ? "DAILY CHALLENGE" : M.IsParty ? "ALL PLAYERS READY" : "OPPONENT READY", "Landing on " + S.Moon + "...");
            sor.StartGame();
        }

        /// <summary>
        /// Repeats the go after a resume; OnGo's own _goReceived guard still applies.
        /// </summary>
        public void OnResumed()
        {
            if (_leverPulled) return;
            OnGo();
        }

        private void Update()
        {
            if (!Active) return;
            var sor = StartOfRound.Instance;
            if (sor == null) return;

            // Storage tracking only ticks while the ship is in orbit.
            if (sor.inShipPhase) FurnitureLayout.TickStorage();

            // While locked, the lever trigger is switched off again each frame it is found
            // interactable.
            if (sor.inShipPhase && LeverLocked)
            {
                if (_lever == null) _lever = FindObjectOfType<StartMatchLever>();
                if (_lever != null && _lever.triggerScript != null && _lever.triggerScript.interactable)
                    _lever.triggerScript.interactable = false;
            }

            // Landing is the first frame out of ship phase with doors enabled, after the lever
            // pull (host) or at any time for a team client; spectator clients are excluded.
            if ((_leverPulled || TeamClient) && !SpectatorClient && !_landed && !sor.inShipPhase && sor.shipDoorsEnabled)
            {
                _landed = true;
                // A team client never runs PullLever, so it enters the Playing phase here.
                if (TeamClient) M.Phase = MatchPhase.Playing;
                OnLanded();
            }

            var me = GameNetworkManager.Instance?.localPlayerController;
            AugmentRules.Tick(me);

            // Kills, speedrun, held scrap and HUD score are updated four times a second.
            if (_landed && M.Phase == MatchPhase.Playing && Time.realtimeSinceStartup >= _nextHeldAt)
            {
                _nextHeldAt = Time.realtimeSinceStartup + 0.25f;
                EnemyRules.CountKills();
                if (S.SpeedrunMode) CheckSpeedrun(sor);
                UpdateHeld();
                UpdateHudScore();
            }

            // Every 2 s: the host sends its score only when it changed, and every player with a
            // local controller sends health, 0 when dead and clamped to 0..100 otherwise.
            if (_landed && Time.realtimeSinceStartup >= _nextScoreAt)
            {
                _nextScoreAt = Time.realtimeSinceStartup + 2f;
                if (M.Phase == MatchPhase.Playing)
                {
                    CurrentShipValue = ShipScore(sor);
                    if (HostedMatch && HudScore != _lastSentScore)
                    {
                        _lastSentScore = HudScore;
                        Net.Send(new { t = "score", value = HudScore, final_score = CurrentShipValue });
                    }
                    if (me != null)
                        Net.Send(new { t = "health", hp = me.isPlayerDead ? 0 : Mathf.Clamp(me.health, 0, 100) });
                }
            }

            // Hardcore caps a living player's health at 20 every frame after the lever pull.
            if (Hardcore && _leverPulled && me != null && !me.isPlayerDead && me.health > 20)
                SetHealth(me, 20);

            // The watchdog runs only on the host while playing.
            if (_landed && M.Phase == MatchPhase.Playing && HostedMatch && !M.IsSpectator)
                Watchdog.Tick(me, S, Hardcore);

            // While the result screen is open, look and move input are disabled again every frame.
            if (me != null && Ui.ResultOpen)
            {
                Compat.Set(me, "disableLookInput", true);
                Compat.Set(me, "disableMoveInput", true);
            }
        }

        /// <summary>
        /// Outside a game the rehost starts at once; otherwise the ship is left with _rehost set,
        /// and Cleanup starts the rehost when it runs.
        /// </summary>
        public void RestartWithNewSeed()
        {
            if (M == null) return;
            if (!InGame) { StartCoroutine(RehostRoutine(M)); return; }
            _rehost = true;
            LeaveForSpectate();
        }

        /// <summary>
        /// Waits up to 30 s for the main menu and for Netcode to stop listening and finish shutting
        /// down, plus one more frame. It rehosts only if the same match is still current and in
        /// Loading.
        /// </summary>
        private IEnumerator RehostRoutine(MatchSession m)
        {
            Ui.ShowLoading(m);
            Ui.SetLoadingStatus("New seed - loading the ship again...");
            float timeout = Time.realtimeSinceStartup + 30f;
            while (Time.realtimeSinceStartup < timeout &&
                (SceneManager.GetActiveScene().name != "MainMenu" ||
                 FindObjectOfType<MenuManager>() == null ||
                 (Unity.Netcode.NetworkManager.Singleton != null &&
                  (Unity.Netcode.NetworkManager.Singleton.IsListening ||
                   Unity.Netcode.NetworkManager.Singleton.ShutdownInProgress))))
                yield return null;
            yield return null;
            if (Core.I.Match != m || m.Phase != MatchPhase.Loading) yield break;
            BeginMatch(m);
        }

        /// <summary>True when back at the main menu with no game or network session left open.</summary>
        public bool ReadyForRanked =>
            !InGame && SceneManager.GetActiveScene().name == "MainMenu"
            && FindObjectOfType<MenuManager>() != null
            && (Unity.Netcode.NetworkManager.Singleton == null
                || (!Unity.Netcode.NetworkManager.Singleton.IsListening
                    && !Unity.Netcode.NetworkManager.Singleton.ShutdownInProgress));

        /// <summary>Revives a teammate after the team respawn delay.</summary>
        private IEnumerator TeamReviveRoutine(string steamId)
        {
            // The pending count drops after the delay even if the revive is then abandoned; Max
            // keeps it at 0 or above when Cleanup already zeroed it.
            yield return new WaitForSeconds(Plugin.RespawnDelay);
            PendingRevives = Mathf.Max(0, PendingRevives - 1);
            var sor = StartOfRound.Instance;
            // Gives up if the match ended, the ship is leaving, or the id is not numeric.
            if (!Active || sor == null || sor.shipIsLeaving || !ulong.TryParse(steamId, out var sid)) yield break;

            var p = sor.allPlayerScripts.FirstOrDefault(x => x != null && x.playerSteamId == sid);
            Plugin.Log.LogInfo($"LCF team respawn {steamId}: player={(p != null ? p.playerUsername : "not found")} dead={p?.isPlayerDead} local={p == GameNetworkManager.Instance.localPlayerController}");

            if (p == null || !p.isPlayerDead) yield break;
            try
            {
                // The local player gets the full Revive with respawn health; other players only
                // get the lighter RemoteRevive on this client.
                if (p == GameNetworkManager.Instance.localPlayerController)
                {
                    Revive(p);
                    SetHealth(p, Plugin.RespawnHealth);
                    ShowSystemChat($"Respawned in the ship with {Plugin.RespawnHealth} HP.");
                    yield break;
                }
                RemoteRevive(p);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Team respawn failed: {e}");
            }
        }

        /// <summary>
        /// Reverses a remote player's death on this client: removes their body, restores flags and
        /// health and shows their model again.
        /// </summary>
        internal static void RemoteRevive(PlayerControllerB p)
        {
            var sor = StartOfRound.Instance;
            int clientId = (int)p.playerClientId;
            if (p.deadBody != null)
            {
                Destroy(p.deadBody.gameObject);
                p.deadBody = null;
            }
            foreach (var r in FindObjectsOfType<RagdollGrabbableObject>())
            {
                // Bodies someone is carrying are left alone. Only the server may despawn; a
                // client destroys its copy locally.
                if (r == null || Compat.Int(r, "bodyID", -1) != clientId || (r.isHeld && r.playerHeldBy != null)) continue;
                if (r.NetworkObject != null && r.NetworkObject.IsSpawned && r.IsServer)
                    r.NetworkObject.Despawn();
                else
                    Destroy(r.gameObject);
            }
            p.isPlayerDead = false;
            p.isPlayerControlled = true;
            p.health = 100;
            p.isInElevator = p.isInHangarShipRoom = true;
            p.isInsideFactory = false;
            p.setPositionOfDeadPlayer = false;
            p.DisablePlayerModel(sor.allPlayerObjects[clientId], true, true);
            // Adds one living player but never more than the connected players plus the host; e.g.
            // 2 connected with 3 living stays at 3.
            sor.livingPlayers = Mathf.Min(sor.livingPlayers + 1, sor.connectedPlayersAmount + 1);
            sor.allPlayersDead = false;
        }

        /// <summary>
        /// Leaves only if this client still hosts a party match that is not playing.
        /// </summary>
        private IEnumerator LeaveAfter(float seconds)
        {
            yield return Tween.Wait(seconds);
            if (HostedMatch && M != null && M.IsParty && M.Phase != MatchPhase.Playing)
                LeaveToMenu();
        }

        /// <summary>Respawn in the ship after a death.</summary>
        private IEnumerator RespawnRoutine()
        {
            // Gives up if the match ended, the ship is leaving, or the player was eliminated
            // during the delay.
            yield return new WaitForSeconds(Plugin.RespawnDelay);
            var sor = StartOfRound.Instance;
            if (!Active || sor == null || sor.shipIsLeaving || M.Phase != MatchPhase.Playing || M.Eliminated) yield break;

            var p = GameNetworkManager.Instance.localPlayerController;
            if (p == null || !p.isPlayerDead) yield break;

            // A failed revive is only logged; health is still set and the message shown.
            try
            {
                Revive(p);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Respawn failed: {e}");
            }

            SetHealth(p, Plugin.RespawnHealth);
            ShowSystemChat($"Respawned in the ship with {Plugin.RespawnHealth} HP.");
            SpectateJoin.HostStateChanged();
        }

        /// <summary>
        /// Brings the local player back to life in the ship, resetting player, HUD, sound and round
        /// state to alive values.
        /// </summary>
        private static void Revive(PlayerControllerB p)
        {
            Core.I.CorpseView?.End();
            var sor = StartOfRound.Instance;
            var hud = HUDManager.Instance;
            int clientId = (int)p.playerClientId;

            // Get rid of the body, wherever it ended up.
            if (p.deadBody != null)
            {
                Destroy(p.deadBody.gameObject);
                p.deadBody = null;
            }

            // Same rule as RemoteRevive: bodies being carried stay, the server despawns, others
            // are destroyed locally.
            foreach (var rag in FindObjectsOfType<RagdollGrabbableObject>())
            {
                if (rag == null || Compat.Int(rag, "bodyID", -1) != clientId) continue;
                if (rag.isHeld && rag.playerHeldBy != null) continue; // somebody is carrying it
                if (rag.NetworkObject != null && rag.NetworkObject.IsSpawned && rag.IsServer)
                    rag.NetworkObject.Despawn();
                else
                    Destroy(rag.gameObject);
            }

            p.ResetPlayerBloodObjects(true);
            p.isClimbingLadder = false;
            Compat.Set(p, "clampLooking", false);

            Vector3 localEulerAngles = p.gameplayCamera.transform.localEulerAngles;
            // Only the camera's yaw is reset; pitch and roll are kept.
            p.gameplayCamera.transform.localEulerAngles = new Vector3(localEulerAngles.x, 0.0f, localEulerAngles.z);

            Compat.Set(p, "inVehicleAnimation", false);
            Compat.Set(p, "overridePoisonValue", false);
            Compat.Set(p, "disableMoveInput", false);
            p.ResetZAndXRotation();
            p.thisController.enabled = true;
            p.health = 100;
            p.hasBeenCriticallyInjured = false;
            Compat.Set(p, "disableLookInput", false);
            Compat.Set(p, "disableInteract", false);
            if (Compat.Get(p, "nightVisionRadar") is Behaviour nightVision) nightVision.enabled = false;
            p.isPlayerDead = false;
            Compat.Set(p, "enemyWaitingForBodyRagdoll", null);
            p.isPlayerControlled = true;

            p.isInElevator = true;
            p.isInHangarShipRoom = true;
            p.isInsideFactory = false;
            Compat.Set(p, "parentedToElevatorLastFrame", false);
            Compat.Set(p, "overrideGameOverSpectatePivot", null);

            sor.SetPlayerObjectExtrapolate(false);
            // Teleports to the spawn point for this client id, clamped into the spawn array.
            p.TeleportPlayer(sor.playerSpawnPositions[Mathf.Clamp(clientId, 0, sor.playerSpawnPositions.Length - 1)].position, false, 0f, false, true);
            p.setPositionOfDeadPlayer = false;
            p.DisablePlayerModel(sor.allPlayerObjects[clientId], true, true);

            p.helmetLight.enabled = false;
            p.Crouch(false);
            p.criticallyInjured = false;
            if (p.playerBodyAnimator != null) p.playerBodyAnimator.SetBool("Limp", false);
            p.bleedingHeavily = false;
            p.activatingItem = false;
            p.twoHanded = false;
            p.inShockingMinigame = false;
            p.inSpecialInteractAnimation = false;
            Compat.Set(p, "freeRotationInInteractAnimation", false);
            Compat.Set(p, "disableSyncInAnimation", false);
            p.inAnimationWithEnemy = null;
            p.holdingWalkieTalkie = false;
            p.speakingToWalkieTalkie = false;
            p.isSinking = false;
            p.isUnderwater = false;
            p.sinkingValue = 0f;
            p.statusEffectAudio.Stop();
            p.DisableJetpackControlsLocally();
            p.mapRadarDotAnimator.SetBool("dead", false);
            Compat.Set(p, "externalForceAutoFade", Vector3.zero);

            // Carry weight goes back to the empty base of 1, and hindrance and sinking are
            // cleared.
            p.carryWeight = 1f;
            p.hinderedMultiplier = 1f;
            p.isMovementHindered = 0;
            p.sourcesCausingSinking = 0;

            p.reverbPreset = sor.shipReverb;
            p.hasBegunSpectating = false;
            p.spectatedPlayerScript = null;
            p.isInGameOverAnimation = 0f;
            p.voiceMuffledByEnemy = false;

            // Visor cracks, gas effect, spectate UI and health display are reset, and the HUD is
            // shown again.
            Compat.Call(hud, "SetCracksOnVisor", 100f);
            hud.gasHelmetAnimator.SetBool("gasEmitting", false);
            hud.RemoveSpectateUI();
            hud.gameOverAnimator.SetTrigger("revive");
            Compat.Set(hud, "spitOnCameraAlpha", 1f);
            Compat.Set(hud, "cadaverFilter", 0f);
            hud.UpdateHealthUI(100, false);
            hud.audioListenerLowPass.enabled = false;
            hud.HideHUD(false);
            hud.SetNearDepthOfFieldEnabled(false);

            Compat.Call(sor, "SendChangedWeightEvent");
            var sound = SoundManager.Instance;
            sound.earsRingingTimer = 0f;
            Compat.Set(sound, "alternateEarsRinging", false);
            sound.playerVoicePitchTargets[clientId] = 1f;
            sound.SetPlayerPitch(1f, clientId);
            sound.SetDiageticMixerSnapshot(0, 0.5f);

            sor.SetSpectateCameraToGameOverMode(false, p);
            // Every connected player plus the host counts as living afterwards, unlike the single
            // increment in RemoteRevive.
            sor.livingPlayers = sor.connectedPlayersAmount + 1;
            sor.allPlayersDead = false;
            sor.UpdatePlayerVoiceEffects();
            PlayerProtection.OnRespawn(p);
        }

        /// <summary>
        /// Applies the death penalty percent, 10 when no settings exist, then recomputes the ship
        /// score.
        /// </summary>
        private static void ApplyDeathPenalty()
        {
            Watchdog.ApplyDeathPenalty(S?.DeathPenalty ?? 10);
            if (StartOfRound.Instance != null)
                CurrentShipValue = ShipScore(StartOfRound.Instance);
        }

        /// <summary>
        /// Empty when the penalty is 0 or less; e.g. prefix " All " with 10 gives " All scrap value
        /// -10%".
        /// </summary>
        private static string PenaltyText(string prefix)
            => (S?.DeathPenalty ?? 10) > 0
                ? $"{prefix}scrap value -{S?.DeathPenalty ?? 10}%"
                : "";

        /// <summary>This player has used up all their lives and is out.</summary>
        public void OnEliminated()
        {
            // Runs at most once per match.
            if (M == null || M.Eliminated) return;
            Core.I.CorpseView?.End();
            M.Eliminated = true;
            // With a kills score mode but settings not in kill mode, the ship score is kept
            // instead of the HUD kill count.
            long score = M.ScoreMode == "kills" && S?.KillMode != true ? CurrentShipValue : HudScore;
            // Wipe, assumed on when settings are missing, zeroes the score.
            M.MyScore = (S?.Wipe ?? true) ? 0 : score;
            if (_respawn != null)
                StopCoroutine(_respawn);

            // Daily and team players are only told they are out; they do not become spectators
            // here.
            if (M.IsDaily || M.TeamMode)
            {
                Ui.Alert("ELIMINATED", $"You died {M.Lives} times.", Bad);
                return;
            }

            // Others become spectators; after 3 s EliminatedSpectate hands the same run to the
            // joiner.
            M.IsSpectator = true;
            if (M.IsParty)
            {
                string kept = (S?.Wipe ?? true) ? "Your score is 0" : "Your earned score is kept";
                Ui.Alert("OUT OF LIVES", $"You died {M.Lives} times.  {kept} - watching the others.", Bad);
                Net.Send(new { t = "party_watch" });
            }
            else
            {
                Ui.Alert("OUT OF LIVES", $"Watching {M.Opponent?.Name ?? "your opponent"}.  If they run out of lives too, it is a draw.", Bad);
            }
            StartSpectateTransition(EliminatedSpectate());
        }

        private IEnumerator EliminatedSpectate()
        {
            var run = M;
            yield return Tween.Wait(3f);
            // Abandons the spectate if the run changed, was decided, or a ranked switch began
            // during the wait.
            if (run == null || Core.I.Match != run || Core.I.RankedSwitching || !run.Eliminated || run.Decided) yield break;
            Core.I.Joiner.Begin(run);
        }

        /// <summary>The ship has left the moon: report the final score.</summary>
        public void OnShipLeft()
        {
            // Only the first departure while playing counts.
            if (!Active || M.Phase != MatchPhase.Playing) return;
            Core.I.CorpseView?.End();
            // Spectators report nothing.
            if (SpectatorClient) return;

            if (M.IsSpectator)
                return;

            var tod = TimeOfDay.Instance;
            // Decided now, at departure, and passed to FinishedSpectate.
            bool canWatch = tod != null && BeforeSpectateCutoff(tod.normalizedTimeOfDay, tod.numberOfHours);

            // A team client only finishes and spectates; the captain reports the team's score.
            if (TeamClient)
            {
                M.Phase = MatchPhase.Finished;
                Ui.Alert("SHIP LEFT", "Your team's ship value counts. Waiting for the other teams.", Gold);
                StartSpectateTransition(FinishedSpectate(canWatch));
                return;
            }

            var sor = StartOfRound.Instance;
            int value = ShipScore(sor);
            M.MyScore = value; CurrentShipValue = value;
            M.Phase = MatchPhase.Finished;
            // A pending respawn is stopped once the score is final.
            if (_respawn != null) StopCoroutine(_respawn);

            // The finished report carries the final score, integrity snapshot and item origin
            // counts.
            var (inside, outside) = ItemOrigins.ShipCounts(sor);
            Net.Send(new { t = "finished", score = value, integrity = Integrity.Snapshot(), items_inside = inside, items_outside = outside });

            Ui.Alert("SHIP LEFT",
                (S.KillMode ? $"Enemies killed {value}"
                : Counting ? $"Final scrap count {value}" : $"Final ship value {Money(value)}") + (M.IsDaily
                    ? "  -  submitting your run" : M.IsParty ? "  -  waiting for the other players"
                    : M.OppFinished ? "" : "  -  waiting for opponent"), Gold);
            // Daily runs do not spectate after leaving.
            if (!M.IsDaily) StartSpectateTransition(FinishedSpectate(canWatch));
        }

        /// <summary>
        /// Elapsed minutes plus 360 must stay below 1350; with 17 hours, 0.97 gives 989 + 360 =
        /// 1349 (allowed) and 0.98 gives 999 + 360 = 1359 (too late).
        /// </summary>
        private static bool BeforeSpectateCutoff(float normalizedTime, int numberOfHours)
            => (int)(normalizedTime * (60f * numberOfHours)) + 360 < 1350;

        private IEnumerator FinishedSpectate(bool canWatch)
        {
            var run = M;
            yield return Tween.Wait(3f);
            // Abandons if the run changed, was decided or is no longer Finished during the 3 s
            // wait.
            if (run == null || Core.I.Match != run || Core.I.RankedSwitching || run.Decided || run.Phase != MatchPhase.Finished) yield break;

            if (!canWatch)
            {
                // Too late to watch, so the ship is left without spectating.
                LeaveForSpectate();
                yield break;
            }

            run.IsSpectator = true;
            if (run.IsParty) Net.Send(new { t = "party_watch" });
            Core.I.Joiner.Begin(run);
        }

        /// <summary>The level's scrap has been synced: report the landing with its total value.</summary>
        public void OnScrapSynced(Unity.Netcode.NetworkObjectReference[] refs, int[] values)
        {
            // Host only, once per run while playing.
            if (!Active || !HostedMatch || _landedSent || values == null || M.Phase != MatchPhase.Playing || M.IsSpectator) return;

            Watchdog.Track(refs, values);
            ItemOrigins.Reset(refs);
            long total = 0;
            // Values are summed into a long, and the total also sets the speedrun target base.
            foreach (var v in values) total += v;
            _landedSent = true;
            _levelTotal = total;
            Net.Send(new { t = "landed", scrap_total = total, scrap_count = values.Length });
            Plugin.Log.LogInfo($"LCF landed: {values.Length} scrap items, total ${total}");
        }

        /// <summary>
        /// Stops spectate transitions, respawn, corpse view and the joiner once the match is over.
        /// </summary>
        public void OnMatchOver()
        {
            CancelSpectateTransition();
            if (_respawn != null) StopCoroutine(_respawn);
            Core.I.CorpseView?.End();
            Core.I.Joiner?.StopForMatchEnd();
        }

        /// <summary>First frame of the match, once you have landed.</summary>
        private void OnLanded()
        {
            // Runs once, on the frame Update detects the landing.
            Ui.HideLoading();
            Ui.HideBanner();
            ApplyItemTweaks();
            if (!string.IsNullOrWhiteSpace(S.StartAlert))
            {
                // The alert title is the room name in party matches and the match kind label
                // otherwise, falling back to "LCF".
                string room = (M.IsParty ? Ui.Room?.State?.Options?.Name : M.KindLabel);
                Ui.Alert(string.IsNullOrWhiteSpace(room) ? "LCF" : room.Trim().ToUpperInvariant(),
                    S.StartAlert.Trim().ToUpperInvariant(), Hex(string.IsNullOrEmpty(S.StartAlertColor) ? "#fdac0d" : S.StartAlertColor));
            }
            var me = GameNetworkManager.Instance.localPlayerController;
            if (Hardcore)
                SetHealth(me, 20);
            ShowSystemChat($"<color=#ffd34d>[LCF]</color>: glhf");
        }

        /// <summary>
        /// Sets health and refreshes the HUD; a null player is ignored.
        /// </summary>
        private static void SetHealth(PlayerControllerB p, int hp)
        {
            if (p == null) return;
            p.health = hp;
            HUDManager.Instance.UpdateHealthUI(hp, false);
        }

        /// <summary>The local player took damage.</summary>
        public void OnLocalHurt()
        {
            // Marks the perfect game as lost only once, and only after landing while playing.
            var run = M;
            if (!Active || run == null || run.Hurt || run.IsSpectator || run.Phase != MatchPhase.Playing || !_landed) return;
            if (!run.Settings.Perfect) return;

            run.Hurt = true;
            Net.Send(new { t = "hurt" });
            ShowSystemChat("<color=#c25604>Perfect game lost (you took damage).</color>");
        }

        public void OnLocalDeath(CauseOfDeath cause)
        {
            // A death counts as damage for the perfect game first.
            OnLocalHurt();

            if (!Active || M.Phase != MatchPhase.Playing || M.Eliminated || M.IsSpectator) return;

            var sor = StartOfRound.Instance;
            // Deaths before landing or while the ship is leaving are not counted.
            if (sor == null || sor.shipIsLeaving || !_landed) return;

            M.MyDeaths++;
            // Unknown causes are sent as null; the label may then be null too.
            string deathCause = cause == CauseOfDeath.Unknown ? null : cause.ToString();
            var label = Proto.DeathLabel(deathCause);
            var title = label == null ? "YOU DIED" : "YOU DIED  -  " + label.ToUpperInvariant();

            // Team deaths are only reported here; respawns come back through OnTeamDeath.
            if (M.TeamMode)
            {
                Net.Send(new { t = "health", hp = 0 });
                Net.Send(new { t = "death", cause = deathCause });
                Ui.Alert(title, M.TeamRespawn ? $"Team respawns left: {M.RespawnsLeft}" : "Spectating your team", Bad);
                return;
            }

            if (M.IsParty)
            {
                // Price the local side of party deaths immediately instead of
                // waiting for the periodic score update.
                ApplyDeathPenalty();
                UpdateHeld();
                UpdateHudScore();
                _lastSentScore = HudScore;
                Net.Send(new { t = "score", value = HudScore, final_score = CurrentShipValue });
                Net.Send(new { t = "death", cause = deathCause });
            }
            else
            {
                // Here the death is sent before the penalty is applied; the score follows at the
                // next two-second report.
                Net.Send(new { t = "death", cause = deathCause });
                ApplyDeathPenalty();
            }

            // Reaching the life count eliminates the player instead of respawning.
            if (M.MyDeaths >= M.Lives)
            {
                OnEliminated();
                return;
            }

            ShowSystemChat($"<color=#ff4d4d>You died{(label == null ? "" : " (" + label + ")")} ({M.MyDeaths}/{M.Lives}).{PenaltyText(" All ")}</color>");
            Ui.Alert(title, $"{M.MyDeaths}/{M.Lives}{PenaltyText("  -  ")}  -  respawning with {Plugin.RespawnHealth} HP...", Bad);
            // A new respawn replaces any pending one.
            if (_respawn != null) StopCoroutine(_respawn);
            _respawn = StartCoroutine(RespawnRoutine());
            Core.I.CorpseView?.Begin();
        }

        /// <summary>A team member died; either a team respawn follows or they are out.</summary>
        public void OnTeamDeath(string steamId, string name, bool revive)
        {
            Plugin.Log.LogInfo($"LCF team death: {name} ({steamId}) revive={revive} left={M?.RespawnsLeft} active={Active} host={HostedMatch}");
            if (!Active) return;

            // The captain prices each team death at once and sends the updated score.
            if (HostedMatch)
            {
                ApplyDeathPenalty();
                UpdateHeld();
                UpdateHudScore();
                _lastSentScore = HudScore;
                Net.Send(new { t = "score", value = HudScore, final_score = CurrentShipValue });
            }

            var my = Core.I.Net.Me?.SteamId;
            // A revive puts the player back in the team, adds a pending revive and starts the
            // delayed respawn.
            if (revive)
            {
                _teamOut.Remove(steamId);
                if (my == steamId) Core.I.CorpseView?.Begin();
                PendingRevives++;
                StartCoroutine(TeamReviveRoutine(steamId));
                ShowSystemChat($"<color=#ffd34d>{name} respawns in {Plugin.RespawnDelay:0}s  ({M.RespawnsLeft} team respawns left)</color>");
            }
            else
            {
                _teamOut.Add(steamId);
                if (my == steamId)
                {
                    Core.I.CorpseView?.End();
                    Ui.Alert("NO RESPAWN LEFT", "Spectate your team until the ship leaves.", Bad);
                }
            }

            var sor = StartOfRound.Instance;
            // Once every member is out with no revive pending, the ship is made to leave
            // automatically.
            if (CanLeaveAfterTeamWipe && !M.IsSpectator && M.Phase == MatchPhase.Playing
                && sor != null && !sor.shipIsLeaving)
            {
                sor.allPlayersDead = true;
                sor.livingPlayers = 0;
                sor.ShipLeaveAutomatically(false);
            }
        }

        /// <summary>
        /// Applies the two-handed and weight events to every item definition, backing each up once,
        /// then recomputes the local player's load.
        /// </summary>
        private void ApplyItemTweaks()
        {
            bool twoHand = S.Has("allow_twohanded");
            bool noWeight = S.Has("no_weight");
            if (!twoHand && !noWeight) return;

            foreach (var item in StartOfRound.Instance.allItemsList.itemsList)
            {
                if (item == null) continue;
                if (!_itemBackup.ContainsKey(item))
                    _itemBackup[item] = (item.twoHanded, item.weight);
                if (twoHand) item.twoHanded = false;
                if (noWeight) item.weight = 1f;
            }

            // Recompute what the local player already carries.
            var local = GameNetworkManager.Instance.localPlayerController;
            if (local != null)
            {
                // Weight above 1 adds up; e.g. carried items of 1.2 and 1.5 give 1.7, clamped to
                // 1..10, and become 1 with no_weight.
                float carry = 1f;
                foreach (var slot in local.ItemSlots)
                    if (slot != null) carry += slot.itemProperties.weight - 1f;
                local.carryWeight = Mathf.Clamp(carry, 1f, 10f);
                local.twoHanded = local.currentlyHeldObjectServer != null && local.currentlyHeldObjectServer.itemProperties.twoHanded;
            }
        }

        /// <summary>
        /// Restores every backed-up item and removes every enemy entry added for infestation.
        /// </summary>
        private void RestoreItemTweaks()
        {
            foreach (var kv in _itemBackup)
            {
                if (kv.Key == null) continue;
                kv.Key.twoHanded = kv.Value.Item1;
                kv.Key.weight = kv.Value.Item2;
            }
            _itemBackup.Clear();

            foreach (var (level, entry) in _addedEnemies)
            {
                if (!(level is null)) level.Enemies?.Remove(entry);
            }
            _addedEnemies.Clear();
        }

        public void LeaveForSpectate()
        {
            Core.I.CorpseView?.End();
            // _keepMatch keeps the coming disconnect from forfeiting or dropping the match.
            _keepMatch = true;
            _hosting = false;
            var gnm = GameNetworkManager.Instance;
            // In a ship the disconnect is done first, and Cleanup follows from OnSceneLoaded when
            // the main menu loads with _hosting cleared.
            if (gnm != null && StartOfRound.Instance != null) { gnm.Disconnect(); return; }
            Cleanup();
        }

        /// <summary>Back at the main menu after spectating.</summary>
        public void SpectateEnded(MatchSession m)
        {
            // Only for the current match, and only once back out of every game role.
            if (m == null || Core.I.Match != m || InGame) return;

            // A run that is over stays current while waiting for its result.
            bool over = m.Eliminated || m.Phase == MatchPhase.Finished;
            if (over)
            {
                if (m.Result == null && m.Standings == null && m.Phase != MatchPhase.Over)
                    Ui.ShowWaiting(null, "result");
                return;
            }

            // An unfinished spectated party is left with a message, and the lobby is shown.
            if (m.Phase != MatchPhase.Over) Net.Send(new { t = "party_unwatch" });
            Core.I.Match = null;
            Ui.ShowLobby();
        }

        /// <summary>
        /// Shown in the game chat while in a match with a HUD, otherwise as a toast.
        /// </summary>
        public void ShowOpponentChat(string name, string text)
        {
            if (InGame && HUDManager.Instance != null)
                Compat.ChatMessage(text, name);
            else
                Ui.Toast($"{name}: {text}", Blue);
        }

        public void ShowSystemChat(string text)
        {
            if (InGame && HUDManager.Instance != null)
                Compat.ChatMessage(text, "");
        }

        /// <summary>The local player was idle too long and forfeits.</summary>
        public void OnAfkTimeout()
        {
            // Forfeits only a live, undecided, playing run of a non-spectator.
            var run = M;
            if (!Active || run == null || run.Phase != MatchPhase.Playing || run.Decided
                || run.IsSpectator || run.IsLayout || run.Eliminated) return;

            Net.Send(new { t = "forfeit" });
            run.Eliminated = true;
            run.MyScore = 0;
            run.Phase = MatchPhase.Finished;
            Ui.Alert("AFK LOSS", "No input for 2 minutes. Waiting for the result.", Bad);
            LeaveForSpectate();
        }

        public void OnExplicitQuit()
        {
            var run = M;
            // Only party matches that are not daily or layout can be quit this way.
            if (!InGame || run == null || !run.IsParty || run.IsDaily || run.IsLayout || Core.I.RankedSwitching) return;

            CancelSpectateTransition();
            // Stops this component's coroutines, including respawn; the spectate transition on
            // Core.I was cancelled separately above.
            StopAllCoroutines();
            _keepMatch = true; _rehost = false; _hosting = false; _leaveWhenLoaded = false;
            _respawn = null;
            PendingRevives = 0;
            Core.I.CorpseView?.End();

            Core.I.QuitPartyGame(run);
        }

        public void OnGameDisconnecting()
        {
            // Only a host ship leaving without _keepMatch is handled.
            if (!HostedMatch) return;
            if (_keepMatch) return;
            var run = M;
            if (run != null && run.IsLayout) { Core.I.Match = null; return; }

            // A spectator's run is kept when eliminated or finished; otherwise it is unwatched and
            // dropped.
            if (run != null && run.IsSpectator)
            {
                if (run.Eliminated || run.Phase == MatchPhase.Finished) return;
                if (run.Phase != MatchPhase.Over) Net.Send(new { t = "party_unwatch" });
                Core.I.Match = null; return;
            }
            // Leaving an undecided, unfinished match forfeits it.
            if (run != null && run.Result == null && run.Phase != MatchPhase.Finished)
            {
                // Leaving an undecided match forfeits it.
                Net.Send(new { t = "forfeit" });
                Core.I.Match = null;
            }
        }

        public void LeaveToMenu()
        {
            var run = M;
            // The match is dropped only once decided or over.
            if (run != null && (run.Result != null || run.Phase == MatchPhase.Over)) Core.I.Match = null;
            Ui.CloseAll();
            var gnm = GameNetworkManager.Instance;
            if (gnm != null && StartOfRound.Instance != null)
            {
                gnm.Disconnect();
                return;
            }
            // While a hosted ship is still loading, the leave is deferred to HostRoutine.
            if (LoadingShip) { _leaveWhenLoaded = true; return; }
            Cleanup();
        }

        public void LeaveForRanked()
        {
            CancelSpectateTransition();
            _keepMatch = true; _rehost = false;
            Ui.CloseAll();
            var gnm = GameNetworkManager.Instance;
            // Team and spectator clients that have finished loading are also disconnected even
            // before StartOfRound exists.
            if (gnm != null && (StartOfRound.Instance != null || (TeamClient || SpectatorClient) && !LoadingShip))
            {
                _hosting = false;
                gnm.Disconnect();
                return;
            }
            if (LoadingShip) { _leaveWhenLoaded = true; return; }
            _hosting = false;
            Cleanup();
        }

        /// <summary>
        /// Shows the reason, then leaves the same way as LeaveToMenu.
        /// </summary>
        public void AbortToMenu(string reason)
        {
            Ui.Toast(reason, Bad);
            Ui.CloseAll();
            var gnm = GameNetworkManager.Instance;
            if (gnm != null && StartOfRound.Instance != null) { gnm.Disconnect(); return; }
            if (LoadingShip) { _leaveWhenLoaded = true; return; }
            Cleanup();
        }

        /// <summary>
        /// True only during a host start, never for team clients.
        /// </summary>
        private bool LoadingShip => _hosting && HostedMatch && !TeamClient;

        /// <summary>
        /// Resets every role, helper and match change, restores the save name if it still points at
        /// the match save, and deletes that save. It then picks the next screen from the match
        /// state.
        /// </summary>
        private void Cleanup()
        {
            Core.I.CorpseView?.End();
            SpectatorEnvironment.ResetClient();
            FurnitureLayout.TrackStorage(false);
            Ui.HideBanner();
            HostedMatch = false;
            TeamClient = false;
            SpectatorClient = false;
            AllowJoin = false;
            PendingRevives = 0;
            _hosting = false;
            _teamOut.Clear();
            _leaveWhenLoaded = false;
            _keepMatch = false;
            StopAllCoroutines();
            Ui.Augments?.Reset();
            AugmentRules.Reset();
            PlayerProtection.Reset();
            PlayerActivity.Reset();
            SoloMicrophone.Reset();
            Watchdog.Reset();
            RestoreItemTweaks();
            CustomEvents.Restore();
            EnemyRules.Restore();

            var gnm = GameNetworkManager.Instance;
            if (gnm != null && !string.IsNullOrEmpty(_prevSaveName) &&
                gnm.currentSaveFileName == SaveName)
                gnm.currentSaveFileName = _prevSaveName;
            DeleteMatchSave();
            _cruiser = null;
            _lever = null;
            _level = null;

            // The old ship is gone, so a new seeded hosted run can start.
            if (_rehost)
            {
                _rehost = false;
                if (M != null && M.Phase == MatchPhase.Loading)
                {
                    StartCoroutine(RehostRoutine(M));
                    return;
                }
            }
            // Waiting and setup phases keep the current screen.
            if (M != null && (M.Phase == MatchPhase.Waiting || M.Phase == MatchPhase.Setup))
                return;
            var match = M;
            // The joiner may take over the return to the menu.
            if (Core.I.Joiner != null && Core.I.Joiner.OnMenu())
                return;

            // An undecided spectated match goes through SpectateEnded.
            if (match != null && match.IsSpectator && match.Result == null && match.Standings == null && match.Phase != MatchPhase.Over)
            { SpectateEnded(match); return; }

            match = M;
            if (match != null && match.IsLayout)
            {
                Core.I.Match = null;
                Ui.ShowLobby();
                return;
            }

            // Party matches wait for standings if finished; otherwise they return to the lobby.
            if (match != null && match.IsParty)
            {
                if (match.Standings == null && match.Phase == MatchPhase.Finished)
                    Ui.ShowWaiting(null, "result");
                else
                { Core.I.Match = null; Ui.ShowLobby(); }
                return;
            }

            // Finished without a result waits, a decided match shows its result, and anything else
            // returns to the lobby.
            if (match != null && match.Result == null && match.Phase == MatchPhase.Finished)
                Ui.ShowWaiting(null, "result");
            else if (match != null && match.Result != null)
                Ui.ShowResult(match);
            else
            {
                Core.I.Match = null;
                Ui.ShowLobby();
            }
        }
    }
}
