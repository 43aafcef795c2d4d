/*
 * Sets up a hosted match on the ship scene with the second player in the next seat, and reads back
 * every message the plug-in sends to the server. A Round subscribes to the server's Received event
 * and queues only the local player's messages; Sent and WasSent drain that queue on the test
 * thread. Server messages are pushed straight into Core's private Route through reflection, so no
 * network round trip is involved. A test builds a Round, calls Duel or Party (which route the
 * start messages and wait for the ship in Load), then Ready or GoAndLand, then adds and syncs
 * scrap and checks what was sent. Dispose returns the game to the main menu and resets the network
 * manager fields the tests touch.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Example;
using GameNetcodeStuff;
using LCF.Game;
using LCF.Net;
using Newtonsoft.Json.Linq;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace LCF.Tests;

/// <summary>
/// A hosted match on the stand-in game's ship scene (what the director's host start loads), with Bob in
/// the second seat; what the plug-in sent to the server is read back from the stand-in server.
/// </summary>
public sealed class Round : IDisposable
{
    /// <summary>
    /// Kept as text because it travels in JSON profiles; Load parses it into the second seat's
    /// playerSteamId.
    /// </summary>
    public const string BobId = "76561190000000002";
    // Untyped: no plug-in or Newtonsoft type may load before the plug-in has booted (see Harness).
    readonly ConcurrentQueue<object> _inbox = new();
    /// <summary>
    /// Messages drained but not yet matched stay here, so a message skipped by one Sent call can
    /// still be found by a later call for another type.
    /// </summary>
    readonly List<object> _sent = new();
    public StartOfRound Sor;
    public RoundManager Rm;
    public HUDManager Hud;
    public PlayerControllerB Me, Bob;
    public StartMatchLever Lever;
    public QuickMenuManager Pause;
    public Item Scrap, Shovels, Jetpack;
    public PlaceableShipObject Couch;

    public Round()
    {
        Game.Fresh();
        // Set so the tests can check that leaving a match keeps the save file name; Dispose clears
        // it.
        GameNetworkManager.Instance.currentSaveFileName = "LCSaveFile1";
        Listen();
    }

    // Apart from the constructor: the server's type loads only once the plug-in has booted (see Harness).
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void Listen() => Game.Server.Received += Heard;

    void Heard(string steamId, object m)
    {
        // Only the local player's messages are kept; traffic from other peers is ignored.
        if (steamId == Game.Id.ToString()) _inbox.Enqueue(m);
    }

    /// <summary>Routes a server message as Core routes it.</summary>
    public static void Route(string t, object body)
    {
        var m = JObject.FromObject(body);
        // The message body carries its own type under "t" as well, matching what Core's router
        // receives; the private Route is invoked on Core.I with the type and the message.
        m["t"] = t;
        typeof(Core).GetMethod("Route", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Core.I, new object[] { t, m });
    }

    /// <summary>The next message of this type the plug-in sent (frames run meanwhile).</summary>
    public JObject Sent(string t, Func<JObject, bool> which = null, float seconds = 10)
    {
        JObject found = null;
        // Each frame drains the queue and takes the oldest message of the type that passes the
        // filter; removing it ensures the same message is never returned twice. After the timeout
        // Until fails naming the type.
        Game.Until(() =>
        {
            while (_inbox.TryDequeue(out var m)) _sent.Add(m);
            found = _sent.Cast<JObject>().FirstOrDefault(x => (string)x["t"] == t && (which == null || which(x)));
            if (found != null) _sent.Remove(found);
            return found != null;
        }, seconds, "'" + t + "' sent");
        return found;
    }

    public bool WasSent(string t, float seconds = 0.5f)
    {
        // Waits the whole window, then checks without removing; any earlier unconsumed message of
        // the type also counts.
        Game.Frames(seconds);
        while (_inbox.TryDequeue(out var m)) _sent.Add(m);
        return _sent.Cast<JObject>().Any(x => (string)x["t"] == t);
    }

    public static JObject Settings(object overrides)
    {
        var s = JObject.FromObject(new
        {
            seed = 1234, moon = "Experimentation", weather = "mild", banned = new string[0], events = new object[0],
            death_penalty = 10, lives = 3, win_condition = "value",
        });
        // Overrides replace top-level properties by name only: new { seed = 777 } keeps moon
        // "Experimentation" and changes only the seed; nested values are replaced whole, not
        // merged.
        if (overrides != null) foreach (var p in JObject.FromObject(overrides).Properties()) s[p.Name] = p.Value;
        return s;
    }

    static object Profile(string id, string name, object prefix = null) => new { steam_id = id, name, prefix };

    /// <summary>A 1v1 against Bob: match_found and game_start routed, then the ship loads as the host starts.</summary>
    public void Duel(object settings = null, string kind = "quick", bool load = true)
    {
        // delay_ms 0 makes the match start without a countdown; load false lets a test inspect the
        // hosting state before the ship exists.
        Route("match_found", new { match_id = "m-duel", kind, you = Profile(Game.Id.ToString(), "Tester"), opponent = Profile(BobId, "Bob"), delay_ms = 0 });
        Route("game_start", new { settings = Settings(settings) });
        if (load) Load();
    }

    /// <summary>A room run with Bob: party_start routed (with teams when given), then the ship loads.</summary>
    public readonly string PartyId = "m-party-" + Guid.NewGuid().ToString("N");

    public void Party(object settings = null, object[] teams = null, bool teamRespawn = false, int pool = 0, string scoreMode = "ship_cruiser")
    {
        Route("party_start", new
        {
            match_id = PartyId, kind = "custom", players = new[] { Profile(Game.Id.ToString(), "Tester"), Profile(BobId, "Bob", new { text = "DEV", colors = new[] { "#ff0000" } }) },
            lives = 3, settings = Settings(settings), teams = teams ?? new object[0], team_respawn = teamRespawn,
            score_mode = scoreMode, respawn_pool = pool,
        });
        Load();
    }

    /// <summary>The ship the director hosted or joined; Bob takes the first seat that is not the local player's.</summary>
    public void Load()
    {
        // The ship is ready only when both the round and the local controller exist; after 10 s
        // Until fails naming "the ship".
        Game.Until(() => StartOfRound.Instance != null && GameNetworkManager.Instance.localPlayerController != null, 10, "the ship");
        Sor = StartOfRound.Instance; Rm = RoundManager.Instance; Hud = HUDManager.Instance;
        Me = GameNetworkManager.Instance.localPlayerController;
        // The second player is the first seat that is not the local controller; its id and name
        // are set so HUD lines and messages show "Bob".
        Bob = Sor.allPlayerScripts.First(p => p != Me);
        Bob.playerSteamId = ulong.Parse(BobId); Bob.playerUsername = "Bob";
        Lever = UnityEngine.Object.FindObjectOfType<StartMatchLever>();
        Pause = UnityEngine.Object.FindObjectOfType<QuickMenuManager>();
        Couch = UnityEngine.Object.FindObjectOfType<PlaceableShipObject>();
        // First throws if the item list lacks the name, so a missing item fails the test here
        // rather than later.
        Item Find(string name) => Sor.allItemsList.itemsList.First(i => i.itemName == name);
        (Scrap, Shovels, Jetpack) = (Find("Gold bar"), Find("Shovel"), Find("Jetpack"));
    }

    /// <summary>A spawned scrap item of the level, on the ship or out on the moon.</summary>
    public GrabbableObject AddScrap(int value, bool inShip = true)
    {
        var go = new GameObject("Scrap");
        // The NetworkObject is spawned before the GrabbableObject is added; ship room and elevator
        // flags are set together, and inShip false means out on the moon.
        go.AddComponent<NetworkObject>().Spawn();
        var g = go.AddComponent<GrabbableObject>();
        g.itemProperties = Scrap; g.scrapValue = value; g.isInShipRoom = g.isInElevator = inShip;
        return g;
    }

    /// <summary>The level's scrap values synced to the clients (the patched game method).</summary>
    public void Sync(params GrabbableObject[] scrap) =>
        Rm.SyncScrapValuesClientRpc(scrap.Select(g => (NetworkObjectReference)g.NetworkObject).ToArray(), scrap.Select(g => g.scrapValue).ToArray());

    /// <summary>Hosted until `ready`, then `go` routed and the ship landed on the moon.</summary>
    public JObject Ready() => Sent("ready");

    public void GoAndLand()
    {
        // The plug-in must send ready before go is routed; the landing then has 5 s.
        Ready();
        Route("go", new { });
        Game.Until(() => Core.I.Director.Landed, 5, "the landing");
    }

    public static bool Chat(HUDManager hud, string text) => hud.ChatMessageHistory.Any(l => l.Contains(text));

    public void Dispose()
    {
        // Unsubscribing first keeps later server traffic out of a finished round's queue. Cleanup
        // is invoked only while still in game, then the lobby, save file and connection gate are
        // reset and a few frames let the menu settle.
        Game.Server.Received -= Heard;
        Core.I.Match = null;
        Core.I.RoomChat.Leave();
        World.LoadMainMenu();
        if (GameDirector.InGame) typeof(GameDirector).GetMethod("Cleanup", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Core.I.Director, null);
        var gnm = GameNetworkManager.Instance;
        gnm.currentSaveFileName = "";
        gnm.disallowConnection = false;
        gnm.currentLobby = null;
        Game.Frames(0.1f);
    }
}

public class DirectorMatchTests
{
    // Boots before the test method is compiled: the round types load only after the plug-in (see Harness).
    public DirectorMatchTests() => Game.Boot();

    [Fact]
    public void HostsAndPreparesTheShipThenReportsReady()
    {
        using var r = new Round();
        // The moon report goes out once per process: forget an earlier one.
        typeof(CustomEvents).GetField("_reported", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        r.Duel(new { moon = "Assurance", weather = "rainy", seed = 4321, banned = new[] { "jetpack" } });
        Game.ShowsSoon("PREPARING SHIP");
        var ready = r.Ready();
        // ready carries the player's baseline stats, here speed 4.6 and health 100, and an
        // integrity report.
        Assert.Equal(4.6f, (float)ready["baseline"]["movement_speed"]);
        Assert.Equal(100, (int)ready["baseline"]["health"]);
        Assert.NotNull(ready["integrity"]);
        Game.ShowsSoon("WAITING FOR BOB");
        var moons = r.Sent("moon_info")["moons"].Select(x => (string)x["moon"]).ToList();
        Assert.Contains("Assurance", moons);

        // Moon, weather and seed come from the settings: Assurance, rainy and 4321 override the
        // defaults.
        Assert.Same(GameDirector.FindLevel("Assurance"), r.Sor.currentLevel);
        Assert.Equal(LevelWeatherType.Rainy, r.Sor.currentLevel.currentWeather);
        Assert.True(r.Sor.overrideRandomSeed);
        Assert.Equal(4321, r.Sor.overrideSeedNumber);
        var shovels = UnityEngine.Object.FindObjectsOfType<Shovel>();
        // Five shovels sit at the saved shovel slot at height 0.36 on the ship, and the banned
        // jetpack is not spawned at all.
        Assert.Equal(5, shovels.Length);
        var saved = ShipFloor.ToLocal(ToolLayout.Position(ToolLayout.Slots.First(x => x.Key == "shovel").Id));
        Assert.All(shovels, s => Assert.True(s.isInShipRoom && s.transform.parent == r.Sor.elevatorTransform
            && Vector3.Distance(s.transform.position, new Vector3(saved.x, 0.36f, saved.y)) < 0.01f));
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<JetpackItem>());
        // Before go, other connections are refused and the lever cannot be pulled.
        Assert.True(GameNetworkManager.Instance.disallowConnection);
        Assert.False(r.Lever.triggerScript.interactable);
    }

    [Fact]
    public void GoPullsTheLeverAndLandsWithTheStartAlertHardcoreAndItemTweaks()
    {
        using var r = new Round();
        r.Duel(new
        {
            start_alert = "no mercy", events = new[] { new { kind = "hardcore" }, new { kind = "allow_twohanded" }, new { kind = "no_weight" } },
        });
        r.Ready();
        Round.Route("go", new { });
        Game.ShowsSoon("Landing on Experimentation");
        Assert.True(r.Lever.leverHasBeenPulled);
        Assert.Equal(MatchPhase.Playing, Core.I.Match.Phase);
        Game.ShowsSoon("NO MERCY");
        // The hardcore event caps health at 20; raising it to 80 is pulled back to 20 within a
        // frame.
        Assert.Equal(20, r.Me.health);
        Assert.True(Round.Chat(r.Hud, "glhf"));
        // allow_twohanded clears twoHanded and no_weight sets weight to 1; LeaveToMenu restores
        // 1.5 and two-handedness.
        Assert.False(r.Scrap.twoHanded);
        Assert.Equal(1f, r.Scrap.weight);
        r.Me.health = 80;
        Game.Frames(0.1f);
        Assert.Equal(20, r.Me.health);

        Core.I.Director.LeaveToMenu();
        Assert.True(r.Scrap.twoHanded);
        Assert.Equal(1.5f, r.Scrap.weight);
        Assert.False(GameDirector.InGame);
    }

    [Fact]
    public void ReportsLandingScoreAndHealth()
    {
        using var r = new Round();
        r.Duel();
        r.GoAndLand();
        // 150 in the ship plus 200 on the moon gives landed total 350 and count 2, while
        // final_score counts only the 150 in the ship.
        var a = r.AddScrap(150);
        var b = r.AddScrap(200, inShip: false);
        r.Sync(a, b);
        var landed = r.Sent("landed");
        Assert.Equal(350, (long)landed["scrap_total"]);
        Assert.Equal(2, (int)landed["scrap_count"]);
        Assert.Equal(150, (long)r.Sent("score", m => (long)m["value"] > 0)["final_score"]);
        Assert.Equal(100, (int)r.Sent("health")["hp"]);
        // Once the second item is in the ship the reported value becomes 350.
        b.isInShipRoom = true;
        r.Sent("score", m => (long)m["value"] == 350);
    }

    [Fact]
    public void HeldScoreModeCountsTheScrapEverCarried()
    {
        using var r = new Round();
        // In held mode only scrap a player has held counts: the 80 item is held once and the 500
        // item never is.
        r.Party(scoreMode: "held");
        Game.ShowsSoon("WAITING FOR ALL PLAYERS");
        r.GoAndLand();
        var a = r.AddScrap(80, inShip: false);
        r.Sync(a, r.AddScrap(500, inShip: false));
        a.isHeld = true; a.playerHeldBy = r.Me;
        r.Sent("score", m => (long)m["value"] == 80);
        // Dropping the item does not lower the score; after 2.5 s the HUD still shows 80.
        a.isHeld = false; a.playerHeldBy = null;
        Game.Frames(2.5f);
        Assert.Equal(80, GameDirector.HudScore);
    }

    [Fact]
    public void TeamCaptainOpensTheShipToTeammates()
    {
        using var r = new Round();
        var team = new { team = 0, captain = Game.Id.ToString(), members = new[] { Game.Id.ToString(), Round.BobId } };
        r.Party(teams: new object[] { team });
        // The captain reports its lobby id to the server; the lobby is invisible so only teammates
        // join through that id.
        Assert.Equal(GameNetworkManager.Instance.currentLobby.Value.Id.Value.ToString(), (string)r.Sent("party_lobby")["lobby_id"]);
        Assert.True(GameNetworkManager.Instance.currentLobby.Value.Invisible);
        Game.ShowsSoon("WAITING FOR TEAMMATES  1/2");
        Assert.False(GameNetworkManager.Instance.disallowConnection);
        // With one player connected the captain stops waiting for teammates and waits for the
        // other teams.
        r.Sor.connectedPlayersAmount = 1;
        Game.ShowsSoon("WAITING FOR THE OTHER TEAMS");
        r.GoAndLand();
        // After landing the lobby is closed and connections are refused again.
        Assert.False(GameNetworkManager.Instance.currentLobby.Value.Joinable);
        Assert.True(GameNetworkManager.Instance.disallowConnection);
    }

    [Fact]
    public void TeamMemberJoinsTheCaptainsShip()
    {
        using var r = new Round();
        var team = new { team = 0, captain = Round.BobId, members = new[] { Round.BobId, Game.Id.ToString() } };
        // With the second player as captain the local client does not host; join_team_lobby makes
        // it join lobby 9002.
        Round.Route("party_start", new
        {
            match_id = r.PartyId, kind = "custom", players = new[] { new { steam_id = Game.Id.ToString(), name = "Tester" }, new { steam_id = Round.BobId, name = "Bob" } },
            settings = Round.Settings(null), teams = new[] { team },
        });
        Game.ShowsSoon("Waiting for your captain to open the ship");
        Assert.False(GameDirector.HostedMatch);
        Round.Route("join_team_lobby", new { lobby_id = "9002", captain = "Bob" });
        Assert.Equal(9002ul, GameNetworkManager.Instance.currentLobby.Value.Id.Value);
        r.Load();
        Assert.False(NetworkManager.Singleton.IsHost);
        Game.ShowsSoon("IN BOB'S SHIP");
        Assert.True(GameDirector.TeamClient);
        // Clearing inShipPhase and enabling the doors plays the captain's landing on the member's
        // side.
        r.Sor.inShipPhase = false; r.Sor.shipDoorsEnabled = true;
        Game.Until(() => Core.I.Director.Landed, 5, "the landing");
        Assert.Equal(MatchPhase.Playing, Core.I.Match.Phase);
        // A team respawn on the member: only the captain's server may despawn the body, so the member destroys its copy.
        var body = AugmentKit.Thing<RagdollGrabbableObject>("Body", Vector3.zero);
        body.bodyID = (int)r.Me.playerClientId;
        r.Me.isPlayerDead = true;
        Round.Route("team_death", new { steam_id = Game.Id.ToString(), name = "Tester", revive = true, respawns_left = 0 });
        Game.Until(() => !r.Me.isPlayerDead, 6, "the respawn");
        // Unity's == null is true once the body copy is destroyed.
        Assert.True(body == null);
        Assert.Equal(20, r.Me.health);
        // On a member the ship leaving shows the team-value notice and sends no finished.
        r.Sor.ShipHasLeft();
        Game.ShowsSoon("Your team's ship value counts");
        Assert.False(r.WasSent("finished"));
    }

    [Fact]
    public void SpeedrunTargetTakesOffAndTheShipLeavingSendsTheFinalScore()
    {
        using var r = new Round();
        // target_pct 50 of a 601 total gives 300.5, which the assertion below expects as 301.
        r.Duel(new { win_condition = "speedrun", target_pct = 50 });
        r.GoAndLand();
        var a = r.AddScrap(300, inShip: false);
        var b = r.AddScrap(301, inShip: false);
        r.Sync(a, b);
        Assert.Equal(301, GameDirector.SpeedrunTarget);
        // Bringing the 301 item aboard reaches the target, and the ship then leaves on its own.
        b.isInShipRoom = true;
        Game.ShowsSoon("TARGET REACHED");
        Game.Until(() => r.Sor.shipIsLeaving, 10, "the ship leaving");
        // finished carries the score 301 and an integrity report, and the match is marked
        // finished.
        r.Sor.ShipHasLeft();
        var finished = r.Sent("finished");
        Assert.Equal(301, (long)finished["score"]);
        Assert.NotNull(finished["integrity"]);
        Game.ShowsSoon("SHIP LEFT");
        Assert.Equal(MatchPhase.Finished, Core.I.Match.Phase);
    }

    [Fact]
    public void ResumeAfterAReconnectKeepsTheHostedRun()
    {
        using var r = new Round();
        r.Duel();
        r.Ready();
        // resume with started false re-sends ready with the baseline and restores the death and
        // score counters.
        Round.Route("resume", new { match_id = "m-duel", started = false, your_deaths = 1, opponent_deaths = 2, opponent_score = 40 });
        Assert.NotNull(r.Sent("ready")["baseline"]);
        Assert.Equal(1, Core.I.Match.MyDeaths);
        Assert.Equal(40, Core.I.Match.OppScore);
        // resume with started true pulls the lever; a resume for another match id makes the client
        // forfeit this one.
        Round.Route("resume", new { match_id = "m-duel", started = true, your_deaths = 1, opponent_deaths = 2, opponent_score = 40 });
        Game.Until(() => r.Lever.leverHasBeenPulled, 5, "the lever");
        Round.Route("resume", new { match_id = "other", started = true, your_deaths = 0, opponent_deaths = 0, opponent_score = 0 });
        r.Sent("forfeit");
    }

    [Fact]
    public void LeavingAfterTheResultCleansUpAndShowsIt()
    {
        using var r = new Round();
        r.Duel();
        r.GoAndLand();
        Round.Route("match_result", new { result = "win", reason = "score", your_score = 10, opponent_score = 0, your_deaths = 0, opponent_deaths = 0 });
        Game.ShowsSoon("VICTORY");
        Game.Frames(0.1f);
        // Once the result is shown the local player's look and move input are disabled.
        Assert.True(r.Me.disableLookInput && r.Me.disableMoveInput);
        Core.I.Director.LeaveToMenu();
        // The match was already decided, so leaving sends no forfeit and clears the match.
        Assert.False(r.WasSent("forfeit"));
        Assert.False(GameDirector.InGame);
        Assert.Null(Core.I.Match);
        Assert.Equal("LCSaveFile1", GameNetworkManager.Instance.currentSaveFileName);
    }

    [Fact]
    public void MenuMusicPlaysTheBoomboxTracks()
    {
        using var r = new Round();
        r.Duel();
        r.GoAndLand();
        Round.Route("match_result", new { result = "draw", reason = "score", your_score = 0, opponent_score = 0, your_deaths = 0, opponent_deaths = 0 });
        // The draw result plays Track 5 on the plug-in's menu music.
        Game.Until(() => Playing() == "Track 5", 5, "the result track");
        Core.I.Director.LeaveToMenu();
        // The game's own menu audio is started after leaving; the plug-in's Track 2 must take over
        // and stop it.
        var vanilla = World.Menu.MenuAudio = World.Menu.gameObject.AddComponent<AudioSource>();
        vanilla.clip = World.Menu.menuMusic = new AudioClip { name = "Menu" };
        vanilla.Play();
        Game.Until(() => Playing() == "Track 2", 8, "the menu track");
        Assert.False(vanilla.isPlaying);
    }

    /// <summary>
    /// Among the plug-in's playing music sources, ordered by volume, the loudest clip's name is
    /// returned, or null if none plays.
    /// </summary>
    static string Playing() => Resources.FindObjectsOfTypeAll<AudioSource>()
        .Where(s => s.name.StartsWith("LCF.MenuMusic") && s.isPlaying).OrderBy(s => s.volume).Select(s => s.clip.name).LastOrDefault();

    [Fact]
    public void MenuClicksPlayTheGamesButtonSounds()
    {
        Game.Fresh();
        var gnm = GameNetworkManager.Instance;
        try
        {
            // Both clips are nulled in finally so later tests start without them.
            gnm.buttonPressSFX = new AudioClip { name = "Press" };
            MenuNav.Open("MULTIPLAYER", "MULTIPLAYER");
            Assert.Same(gnm.buttonPressSFX, LastSound());
            gnm.buttonCancelSFX = new AudioClip { name = "Cancel" };
            MenuNav.Back("MAIN MENU");
            Assert.Same(gnm.buttonCancelSFX, LastSound());
        }
        finally { gnm.buttonPressSFX = gnm.buttonCancelSFX = null; }
    }

    /// <summary>
    /// Single throws unless exactly one source named "LCF.Audio" exists.
    /// </summary>
    static AudioClip LastSound() => Resources.FindObjectsOfTypeAll<AudioSource>().Single(s => s.name == "LCF.Audio").lastPlayedOneShot;

    [Fact]
    public void CruiserWaitsOnTheMagnetUnlessBannedAndItsScrapCounts()
    {
        using var r = new Round();
        r.Duel();
        OfferCruiser();
        r.GoAndLand();
        var car = Assert.Single(UnityEngine.Object.FindObjectsOfType<VehicleController>());
        Assert.True(car.magnetedToShip && car.ignitionStarted && car.GetComponent<NetworkObject>().IsSpawned);
        var load = r.AddScrap(70, inShip: false);
        // Scrap parented to the car counts in value, 70 + 100 = 170, while final_score counts only
        // the 100 in the ship.
        load.transform.SetParent(car.transform, false);
        r.Sync(load, r.AddScrap(100));
        r.Sent("score", m => (long)m["value"] == 170 && (long)m["final_score"] == 100);
        Core.I.Director.LeaveToMenu();

        // With the cruiser banned no vehicle is spawned even though one is offered.
        r.Duel(new { banned = new[] { "cruiser" } });
        OfferCruiser();
        r.Ready();
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<VehicleController>());
    }

    // The terminal's buyable cruiser: a prefab kept inactive, as the game keeps its prefabs.
    static void OfferCruiser()
    {
        var holder = new GameObject("Vehicles");
        // An inactive holder keeps the prefab inactive; the terminal's vehicle list is replaced
        // with just this one.
        holder.SetActive(false);
        var prefab = new GameObject("Cruiser");
        prefab.transform.SetParent(holder.transform, false);
        prefab.AddComponent<NetworkObject>();
        prefab.AddComponent<VehicleController>();
        UnityEngine.Object.FindObjectOfType<Terminal>().buyableVehicles = new[] { new BuyableVehicle { vehiclePrefab = prefab } };
    }

    [Fact]
    public void KillModeScoresTheEnemiesKilled()
    {
        using var r = new Round();
        r.Duel(new { win_condition = "kills" });
        r.GoAndLand();
        r.Sync(r.AddScrap(150));
        var bug = new GameObject("Bug").AddComponent<HoarderBugAI>();
        r.Rm.SpawnedEnemies.Add(bug);
        bug.isEnemyDead = true;
        // In kill mode one dead enemy in SpawnedEnemies gives value 1 and final_score 1; the 150
        // scrap is ignored.
        r.Sent("score", m => (long)m["value"] == 1 && (long)m["final_score"] == 1);
    }

    [Fact]
    public void HostingAwayFromTheMenuForfeitsAndAShipThatNeverLoadsAborts()
    {
        using var r = new Round();
        // Hosting starts while a scene other than the menu is loaded, which makes the client
        // forfeit.
        SceneManager.LoadScene("SampleSceneRelay");
        r.Duel(load: false);
        r.Sent("forfeit");
        Assert.Null(Core.I.Match);
        World.LoadMainMenu();

        r.Duel(load: false);
        Assert.True(GameDirector.HostedMatch);
        // Stopping the network manager's coroutines keeps the ship from loading; 92 simulated
        // seconds let the director give up and abort.
        GameNetworkManager.Instance.StopAllCoroutines(); // the ship never loads
        for (int i = 0; i < 92; i++) HostLoop.Step(1f);
        Game.ShowsSoon("Failed to load the ship.");
        Assert.False(GameDirector.InGame);
        Assert.Null(Core.I.Match);
    }

    [Fact]
    public void DisconnectingFromAnUndecidedMatchForfeits()
    {
        using var r = new Round();
        r.Duel();
        r.GoAndLand();
        // Disconnecting while the match is undecided sends forfeit and drops the match.
        GameNetworkManager.Instance.Disconnect();
        r.Sent("forfeit");
        Assert.Null(Core.I.Match);
    }

    [Fact]
    public void QuittingARoomRunFromThePauseMenuForfeits()
    {
        using var r = new Round();
        r.Party();
        r.GoAndLand();
        r.Pause.LeaveGameConfirm();
        r.Sent("forfeit");
        Assert.Null(Core.I.Match);
        // A later party_start for the same match id does not start it again after the forfeit.
        Round.Route("party_start", new { match_id = r.PartyId, players = new[] { new { steam_id = Game.Id.ToString(), name = "Tester" } } });
        Assert.Null(Core.I.Match);
    }

    [Fact]
    public void SeedRerollVoteRestartsTheShipOnANewSeed()
    {
        using var r = new Round();
        r.Duel();
        r.GoAndLand();
        r.Pause.OpenQuickMenu();
        Game.Click("Vote: reroll the seed");
        r.Sent("seed_reroll");
        // The vote prompt is routed back with mine true; the client then waits for the second
        // player.
        Round.Route("seed_reroll_vote", new { name = "Bob", mine = true, timeout_ms = 60000 });
        Game.ShowsSoon("Voted - waiting for Bob");
        Round.Route("seed_rerolled", new { settings = Round.Settings(new { seed = 777 }), rerolls_left = 2 });
        Game.ShowsSoon("NEW SEED");
        // Loading the menu lets the director host again on the rerolled seed 777 with two rerolls
        // left.
        World.LoadMainMenu();
        Game.Until(() => GameDirector.HostedMatch, 5, "hosting again");
        r.Load();
        r.Ready();
        Assert.Equal(777, r.Sor.overrideSeedNumber);
        Assert.Equal(2, Core.I.Match.SeedRerollsLeft);
    }

    [Fact]
    public void IdlePlayerIsWarnedThenLosesTheMatch()
    {
        using var r = new Round();
        r.Duel();
        r.GoAndLand();
        // After 62 idle seconds the warning appears; 60 more end in a forfeit and elimination.
        for (int i = 0; i < 62; i++) HostLoop.Step(1f);
        Game.ShowsSoon("AFK LOSS IN");
        for (int i = 0; i < 60; i++) HostLoop.Step(1f);
        r.Sent("forfeit");
        Game.ShowsSoon("AFK LOSS");
        Assert.True(Core.I.Match.Eliminated);
    }

    [Fact]
    public void HudBarShowsTheScoresAndHidesInTheTerminal()
    {
        using var r = new Round();
        r.Duel();
        r.GoAndLand();
        r.Sync(r.AddScrap(120));
        Round.Route("opponent_score", new { value = 345 });
        Game.ShowsSoon("$345");
        Game.ShowsSoon("$120");
        // The score bar hides while the terminal menu is open and returns when it closes.
        r.Me.inTerminalMenu = true;
        Game.Frames(0.1f);
        Assert.DoesNotContain("$345", Game.Screen());
        r.Me.inTerminalMenu = false;
        Game.ShowsSoon("$345");
    }

    [Fact]
    public void PartyHudBarShowsThePlaceAndTheNearestRival()
    {
        using var r = new Round();
        r.Party();
        r.GoAndLand();
        r.Sync(r.AddScrap(120));
        // With 120 against 300 the local player is second of two and the nearest rival's line is
        // shown.
        Round.Route("party_scores", new { players = new[] { new { steam_id = Round.BobId, name = "Bob", score = 300 }, new { steam_id = Game.Id.ToString(), name = "Tester", score = 120 } } });
        Game.ShowsSoon("$120");
        var s = Game.Screen();
        Assert.Contains("2ND/2", s);
        Assert.Contains("$300  1ST  Bob", s);
    }

    [Fact]
    public void DailyRunLandsAtOnceAndShowsItsPaceOnTheHud()
    {
        using var r = new Round();
        // daily_go before game_start marks the run as daily, so the ship lands as soon as it is
        // ready.
        Round.Route("daily_go", new { match_id = "m-daily", lives = 3, day = "2031-03-07", first = true });
        Round.Route("game_start", new { settings = Round.Settings(null) });
        r.Load();
        Game.ShowsSoon("The ship lands as soon as it is ready");
        r.GoAndLand();
        r.Sync(r.AddScrap(120));
        Game.ShowsSoon("DAILY BOARD LOADING");
        // The client asks for the board with daily_pace; the reply with a 500 score places the
        // local 120 second.
        Assert.Equal("m-daily", (string)r.Sent("daily_pace")["match_id"]);
        Round.Route("daily_pace", new { match_id = "m-daily", day = "2031-03-07", first = true, entries = new[] { new { steam_id = Round.BobId, name = "Bob", score = 500 } } });
        Game.ShowsSoon("FIRST PACE 2ND");
        Assert.Contains("$500  1ST  Bob", Game.Screen());
    }

    [Fact]
    public void MatchInfoPanelOpensFromThePauseMenu()
    {
        using var r = new Round();
        r.Duel(new { moon = "Assurance" });
        r.Ready();
        r.Pause.OpenQuickMenu();
        Game.Click("Match info");
        Game.ShowsSoon("Bob");
        Assert.Contains("Assurance", Game.Screen());
    }

    [Fact]
    public void LayoutPracticeIsLocalAndItsFurnitureCarriesIntoMatches()
    {
        using var r = new Round();
        try
        {
            Core.I.StartLayout();
            r.Load();
            Game.ShowsSoon("Move the furniture in build mode");
            Assert.False(r.WasSent("ready"));
            Assert.Same(GameDirector.FindLevel("Experimentation"), r.Sor.currentLevel);
            Core.I.StartLayout();
            Game.ShowsSoon("Leave your current game first.");
            // Placed at (3, 0, -5) turned 90 degrees, this placement must carry into the duel
            // started after leaving.
            ShipBuildModeManager.Instance.PlaceShipObject(new Vector3(3, 0, -5), new Vector3(0, 90, 0), r.Couch);
            r.Pause.OpenQuickMenu();
            // Reset needs a second click; only one is made, so the couch stays where it was
            // placed.
            Game.Click("Reset furniture");
            Game.ShowsSoon("Click again to reset");
            r.Pause.CloseQuickMenu();
            // Leaving a layout practice clears the match and sends no forfeit.
            Core.I.Director.LeaveToMenu();
            Assert.Null(Core.I.Match);
            Assert.False(r.WasSent("forfeit"));

            r.Duel();
            r.Ready();
            Assert.True(Vector3.Distance(new Vector3(3, 0, -5), r.Couch.transform.position) < 0.01f);
        }
        finally { FurnitureLayout.Reset(); }
    }
}

public class DirectorDeathTests
{
    // Boots before the test method is compiled: the round types load only after the plug-in (see Harness).
    public DirectorDeathTests() => Game.Boot();

    [Fact]
    public void OwnDeathIsLabelledCostsTheDeathPenaltyAndRespawnsWith20Hp()
    {
        using var r = new Round();
        // A death penalty of 25 cuts every scrap value by 25 %: 200 becomes 150 and 100 becomes
        // 75, for a ship value of 225.
        r.Duel(new { death_penalty = 25 });
        r.GoAndLand();
        var a = r.AddScrap(200);
        var b = r.AddScrap(100);
        r.Sync(a, b);
        r.Me.KillPlayer(CauseOfDeath.Mauling);
        Assert.Equal("Mauling", (string)r.Sent("death")["cause"]);
        Game.ShowsSoon("YOU DIED  -  MAULED");
        Game.ShowsSoon("scrap value -25%");
        Game.Frames(0.1f);
        Assert.Equal(2f, r.Me.isInGameOverAnimation);
        Assert.Equal(150, a.scrapValue);
        Assert.Equal(75, b.scrapValue);
        Assert.Equal(225, GameDirector.CurrentShipValue);
        Game.Until(() => !r.Me.isPlayerDead, 6, "the respawn");
        Assert.Equal(20, r.Me.health);
        // Respawn puts the player at (1, 0, 2) in the ship with 20 HP, followed by an invincible
        // spell.
        Assert.Equal(new Vector3(1, 0, 2), r.Me.transform.position);
        Assert.True(Round.Chat(r.Hud, "Respawned in the ship with 20 HP."));
        Game.ShowsSoon("INVINCIBLE");
    }

    [Fact]
    public void LastLifeEliminatesAndWatchesTheOpponent()
    {
        using var r = new Round();
        // With one life the death eliminates the player, who then spectates the opponent with a
        // score of 0.
        r.Duel(new { lives = 1 });
        r.GoAndLand();
        r.Me.KillPlayer(CauseOfDeath.Gravity);
        r.Sent("death");
        Game.ShowsSoon("OUT OF LIVES");
        Assert.Contains("Watching Bob", Game.Screen());
        Assert.True(Core.I.Match.Eliminated && Core.I.Match.IsSpectator);
        Assert.Equal(0, Core.I.Match.MyScore);
    }

    [Fact]
    public void TeamDeathsShareRespawnsAndATeamWipeSendsTheShipAway()
    {
        using var r = new Round();
        var team = new { team = 0, captain = Game.Id.ToString(), members = new[] { Game.Id.ToString(), Round.BobId } };
        // Pool 1 with team respawn: the second player's revive uses it, and the chat announces a 4
        // s respawn.
        r.Party(teams: new object[] { team }, teamRespawn: true, pool: 1);
        r.Bob.isPlayerControlled = true;
        r.GoAndLand();
        r.Bob.isPlayerDead = true;
        Round.Route("team_death", new { steam_id = Round.BobId, name = "Bob", revive = true, respawns_left = 0 });
        r.Sent("score");
        Assert.True(Round.Chat(r.Hud, "Bob respawns in 4s"));
        Game.Until(() => !r.Bob.isPlayerDead, 6, "Bob's respawn");
        r.Me.KillPlayer(CauseOfDeath.Blast);
        r.Sent("health", m => (int)m["hp"] == 0);
        Assert.Equal("Blast", (string)r.Sent("death")["cause"]);
        // Each death with revive false ends that member; the ship leaves only once both members
        // are out.
        Round.Route("team_death", new { steam_id = Game.Id.ToString(), name = "Tester", revive = false, respawns_left = 0 });
        Game.ShowsSoon("NO RESPAWN LEFT");
        Assert.False(r.Sor.shipIsLeaving);
        Round.Route("team_death", new { steam_id = Round.BobId, name = "Bob", revive = false, respawns_left = 0 });
        Assert.True(r.Sor.shipIsLeaving);
    }

    [Fact]
    public void DamageLosesThePerfectGame()
    {
        using var r = new Round();
        r.Duel(new { perfect = true });
        r.GoAndLand();
        // In a perfect game the first damage reports hurt and loses it; later damage sends nothing
        // more.
        r.Me.DamagePlayer(10, CauseOfDeath.Bludgeoning);
        r.Sent("hurt");
        Assert.True(Round.Chat(r.Hud, "Perfect game lost"));
        r.Me.DamagePlayer(10, CauseOfDeath.Bludgeoning);
        Assert.False(r.WasSent("hurt"));
    }

    [Fact]
    public void WatchdogPutsBackRaisedValuesAndKeepsGiftBoxItems()
    {
        using var r = new Round();
        r.Duel();
        r.GoAndLand();
        var a = r.AddScrap(100);
        r.Sync(a);
        // Raised values are put back within a frame: scrap 9999 returns to 100 and speed 9 to 4.6.
        a.scrapValue = 9999;
        r.Me.movementSpeed = 9f;
        Game.Frames(0.1f);
        Assert.Equal(100, a.scrapValue);
        Assert.Equal(4.6f, r.Me.movementSpeed);

        var box = r.AddScrap(30).gameObject.AddComponent<GiftBoxItem>();
        var present = r.AddScrap(0);
        present.scrapValue = 55;
        // A value set by opening a gift box is accepted as the item's own, so 55 stays and a later
        // 500 is put back to 55.
        box.OpenGiftBoxClientRpc(present.NetworkObject, 55);
        Game.Frames(0.1f);
        Assert.Equal(55, present.scrapValue);
        present.scrapValue = 500;
        Game.Frames(0.1f);
        Assert.Equal(55, present.scrapValue);
    }
}

public class DirectorChatTests
{
    // Boots before the test method is compiled: the round types load only after the plug-in (see Harness).
    public DirectorChatTests() => Game.Boot();

    [Fact]
    public void RoomChatAndGameChatAreBridged()
    {
        using var r = new Round();
        Core.I.RoomChat.Enter("ROOM1");
        // A room message from before the match is replayed into the ship chat once the player
        // lands.
        Round.Route("party_chat", new { steam_id = Round.BobId, name = "Bob", text = "before the game" });
        r.Party();
        r.GoAndLand();
        Game.Frames(0.1f);
        Assert.True(Round.Chat(r.Hud, "before the game"));

        // Room lines and ship chat from the second player both carry the "DEV" prefix; the local
        // player's own room line is not echoed.
        Round.Route("party_chat", new { steam_id = Round.BobId, name = "Bob", text = "hello ship", prefix = new { text = "DEV", colors = new[] { "#ff0000" } } });
        Assert.Contains(r.Hud.ChatMessageHistory, l => l.Contains("DEV") && l.Contains("Bob") && l.Contains("hello ship"));
        r.Hud.AddChatMessage("from the moon", "Bob");
        Assert.Contains(r.Hud.ChatMessageHistory, l => l.Contains("DEV") && l.Contains("from the moon"));
        Round.Route("party_chat", new { steam_id = Game.Id.ToString(), name = "Tester", text = "my own line" });
        Assert.False(Round.Chat(r.Hud, "my own line"));

        r.Me.isTypingChat = true;
        r.Hud.chatTextField.text = "gg all";
        // The HUD's private submit handler is invoked directly, and the typed line is sent to the
        // server as chat.
        typeof(HUDManager).GetMethod("SubmitChat_performed", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(r.Hud, new object[] { new InputAction.CallbackContext(true) });
        Assert.Equal("gg all", (string)r.Sent("chat")["text"]);
    }
}
