using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Example;
using GameNetcodeStuff;
using LCF.Game;
using LCF.Net;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace LCF.Tests;

/// <summary>
/// The stand-in objects of one game: netcode, the round, the HUD, four player objects (slot 0 is
/// the host's body, the rest unused server-owned seats), a breaker box, a loose scrap item, a big
/// door, an enemy and the time of day.
/// </summary>
sealed class SpectateShip : IDisposable
{
    public readonly NetworkManager Nm;
    public readonly StartOfRound Sor;
    public readonly RoundManager Rm;
    public readonly HUDManager Hud;
    public readonly PlayerControllerB[] P = new PlayerControllerB[4];
    public readonly BreakerBox Breaker;
    public readonly GrabbableObject Item;
    public readonly TerminalAccessibleObject Door;
    public readonly EnemyAI Enemy;
    public readonly TimeOfDay Clock;
    public readonly AnimatedObjectTrigger DoorTrigger;
    public readonly SelectableLevel Level;
    readonly List<GameObject> _all = new();

    public SpectateShip(ulong hostSteamId)
    {
        Nm = Add<NetworkManager>("NetworkManager");
        UnityEngine.Object.DontDestroyOnLoad(Nm.gameObject);   // as the game's own
        NetworkManager.Singleton = Nm;
        Sor = Add<StartOfRound>("StartOfRound");
        Rm = Add<RoundManager>("RoundManager");
        Hud = Add<HUDManager>("HUDManager");
        Hud.gameOverAnimator = Hud.gameObject.AddComponent<Animator>();
        Hud.loadingText = Add<TextMeshProUGUI>("LoadingText");
        Hud.spectatingPlayerText = Add<TextMeshProUGUI>("SpectatingText");
        Hud.spectatingPlayerText.text = "(Spectating: someone)";
        Sor.spectateCamera = Add<Camera>("SpectateCamera");
        Add<QuickMenuManager>("QuickMenu");
        Sor.shipRoomLights = Add<Unnamed_ShipLights>("ShipLights");
        Breaker = Add<BreakerBox>("BreakerBox");
        Level = new SelectableLevel();
        Level.PlanetName = "41 Experimentation";
        Level.sceneName = "Level1Experimentation";
        Sor.levels = new[] { Level };
        var objects = new GameObject[4];
        for (int i = 0; i < 4; i++)
        {
            var go = new GameObject("Player" + i);
            _all.Add(go);
            go.AddComponent<NetworkObject>();
            var p = go.AddComponent<PlayerControllerB>();
            p.playerClientId = (ulong)i;
            p.playerUsername = "Player #" + i;
            p.spectateCameraPivot = new GameObject("Pivot").transform;
            p.spectateCameraPivot.SetParent(go.transform);
            p.lowerSpine = new GameObject("Spine").transform;
            p.lowerSpine.SetParent(go.transform);
            p.thisPlayerBody = go.transform;
            P[i] = p;
            objects[i] = go;
        }
        P[0].playerSteamId = hostSteamId;
        P[0].isPlayerControlled = true;
        Sor.allPlayerScripts = P;
        Sor.allPlayerObjects = objects;
        var scrap = new Item();
        scrap.isScrap = true;
        Item = Add<GrabbableObject>("Scrap");
        Item.itemProperties = scrap;
        Item.gameObject.AddComponent<NetworkObject>().NetworkObjectId = 9001;
        Door = Add<TerminalAccessibleObject>("BigDoor");
        Door.gameObject.AddComponent<NetworkObject>().NetworkObjectId = 9100;
        Door.isBigDoor = Door.initializedValues = true;
        Door.objectCode = "c3";
        DoorTrigger = Door.gameObject.AddComponent<AnimatedObjectTrigger>();
        DoorTrigger.animationString = "open";
        DoorTrigger.triggerAnimator = Door.gameObject.AddComponent<Animator>();
        Enemy = Add<CentipedeAI>("Centipede");
        Enemy.thisNetworkObject = Enemy.gameObject.AddComponent<NetworkObject>();
        Enemy.thisNetworkObject.NetworkObjectId = 9200;
        Enemy.enemyType = new EnemyType { enemyName = "Centipede" };
        Enemy.enemyBehaviourStates = new Unnamed_EnemyBehaviourState[3];
        Clock = Add<TimeOfDay>("TimeOfDay");
    }

    T Add<T>(string name) where T : Component
    {
        var go = new GameObject(name);
        _all.Add(go);
        return go.AddComponent<T>();
    }

    /// <summary>Connected to a game: the game's ship scene replaces the menu (these objects stand for it).</summary>
    public void EnterGameScene()
    {
        foreach (var go in _all) UnityEngine.Object.DontDestroyOnLoad(go);
        SceneManager.LoadScene("SampleSceneRelay");
    }

    /// <summary>The game's way back to the menu after leaving a game: netcode stops, the ship scene goes, the menu loads.</summary>
    public void BackToMenu()
    {
        Nm.Shutdown();
        foreach (var go in _all) if (go != null && go != Nm.gameObject) UnityEngine.Object.DestroyImmediate(go);
        World.LoadMainMenu();
    }

    /// <summary>Spawns the item, the door and the enemy on the current netcode session (a shutdown forgets spawned objects).</summary>
    public void SpawnObjects()
    {
        Item.GetComponent<NetworkObject>().Spawn();
        Door.GetComponent<NetworkObject>().Spawn();
        Enemy.thisNetworkObject.Spawn();
    }

    public void Dispose()
    {
        foreach (var go in _all) if (go != null) UnityEngine.Object.DestroyImmediate(go);
        NetworkManager.Singleton = null;
        StartOfRound.Instance = null;
        RoundManager.Instance = null;
        HUDManager.Instance = null;
        TimeOfDay.Instance = null;
        GameNetworkManager.Instance.localPlayerController = null;
    }
}

/// <summary>Reaches the host's callbacks and the director's role flags the way the game and the hosting routine do.</summary>
static class Spec
{
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

    /// <summary>What the hosting routine sets once the match's own ship is up.</summary>
    public static void Hosting(bool on) => typeof(GameDirector).GetProperty("HostedMatch").GetSetMethod(true).Invoke(null, new object[] { on });

    /// <summary>The game's connection approval callback on the host.</summary>
    public static NetworkManager.ConnectionApprovalResponse Approve(ulong client, string payload)
    {
        var response = new NetworkManager.ConnectionApprovalResponse();
        var request = new NetworkManager.ConnectionApprovalRequest { ClientNetworkId = client, Payload = System.Text.Encoding.ASCII.GetBytes(payload) };
        typeof(GameNetworkManager).GetMethod("ConnectionApproval", Any).Invoke(GameNetworkManager.Instance, new object[] { request, response });
        return response;
    }

    public static void Callback(string name, ulong client) =>
        typeof(GameNetworkManager).GetMethod(name, Any).Invoke(GameNetworkManager.Instance, new object[] { client });

    public static HashSet<ulong> Watchers => (HashSet<ulong>)typeof(SpectateJoin).GetField("_watchers", Any).GetValue(Core.I.Joiner);

    public static HashSet<ulong> SpecClients => (HashSet<ulong>)typeof(SpectateJoin).GetField("SpecClients", Any).GetValue(null);

    public static void Send(string name, ulong to, byte[] b)
    {
        using var w = new FastBufferWriter(b.Length, Allocator.Temp);
        w.WriteBytesSafe(b);
        NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(name, to, w, NetworkDelivery.ReliableSequenced);
    }

    public static byte[] Read(FastBufferReader r)
    {
        var b = new byte[r.Length - r.Position];
        r.ReadBytesSafe(ref b, b.Length);
        return b;
    }

    public static MatchSession Session(string id, bool spectator, params Profile[] players) => new MatchSession
    {
        MatchId = id, Kind = "custom", IsParty = true, IsSpectator = spectator, Me = Core.I.Net.Me,
        PartyPlayers = players.ToList(), Settings = new GameSettings { Moon = "Experimentation", Seed = 4242 },
        Phase = spectator ? MatchPhase.Loading : MatchPhase.Playing,
    };

    /// <summary>Back to the known menu state after a test that touched the game's roles.</summary>
    public static void Reset()
    {
        Hosting(false);
        Core.I.Joiner.StopForRanked();
        Core.I.Director.EndSpectatorClient();
        Core.I.Match = null;
        Core.I.Joiner.SetWatchers(null, null);
        SpecClients.Clear();
        if (SceneManager.GetActiveScene().name != "MainMenu" || SceneManager.GetSceneByName("Level1Experimentation").isLoaded) World.LoadMainMenu();
        GameNetworkManager.Instance.disconnectionReasonMessage = "";
        GameNetworkManager.Instance.currentLobby = null;
    }
}

public class SpectateHostTests
{
    // Booted before a test method is compiled: its server and network types load only after the boot.
    public SpectateHostTests() => Game.Boot();

    const ulong BobId = 76561190000000161;

    [Fact]
    public void SpectateHostAdmitsOnlyWatchersAndGivesThemNoPlayerSlot()
    {
        Game.Fresh();
        SpectateHostAdmitsOnlyWatchersAndGivesThemNoPlayerSlotAfterBoot();
    }

    // Apart from the fact: the plug-in's client types load only after the boot.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void SpectateHostAdmitsOnlyWatchersAndGivesThemNoPlayerSlotAfterBoot()
    {
        var core = Core.I;
        var gnm = GameNetworkManager.Instance;
        using var ship = new SpectateShip(Game.Id);
        core.Match = Spec.Session("spec-host", false, core.Net.Me);
        string bobPayload = "81," + BobId + ",lcfspec";
        LCF.Server.Match played = null;
        try
        {
            var lobby = (object)new Steamworks.Data.Lobby();
            typeof(Steamworks.Data.Lobby).GetProperty("Id").SetValue(lobby, (Steamworks.SteamId)990011ul);
            gnm.currentLobby = (Steamworks.Data.Lobby)lobby;
            Spec.Hosting(true);
            ship.Nm.StartHost();
            ship.Sor.inShipPhase = false;             // the host's ship is on the moon
            Assert.Equal(64, gnm.currentLobby.Value.MaxMembers);
            // Nobody has asked to watch yet: Bob is a stranger to this game.
            Assert.Equal("LCF: you are not a spectator of this match.", Spec.Approve(11, bobPayload).Reason);

            // Bob, whose run in this match is over, asks to watch: the server names him to the host.
            using (var bob = new Peer("Bob", BobId))
            {
                lock (Game.Server.Sync)
                {
                    played = new LCF.Server.Match { Id = "spec-host", Kind = "custom", Party = true, Phase = "playing" };
                    played.Entries.Add(new LCF.Server.Entry { P = Game.Server.Players[Game.Id.ToString()] });
                    played.Entries.Add(new LCF.Server.Entry { P = Game.Server.Players[bob.SteamId], Finished = true });
                    Game.Server.Matches[played.Id] = played;
                    Game.Server.Players[bob.SteamId].Match = played;
                }
                bob.Send(new { t = "party_watch" });
                bob.Wait("party_watch");
                Game.Until(() => Spec.Watchers.Contains(BobId), 5, "the watcher list");
                lock (Game.Server.Sync) Game.Server.Players[bob.SteamId].Match = null;   // his leave forfeits nothing
            }

            Assert.StartsWith("Game version mismatch", Spec.Approve(11, "80," + BobId + ",lcfspec").Reason);
            var ok = Spec.Approve(11, bobPayload);
            Assert.Equal("", ok.Reason);
            Assert.True(ok.Approved);
            Assert.False(ok.CreatePlayerObject);
            // A player's own connection is left to the game's approval.
            var player = Spec.Approve(12, "81," + Game.Id);
            Assert.False(player.Approved);
            Assert.Null(player.Reason);

            // The spectator takes no player slot; the player does.
            int before = gnm.connectedPlayers;
            Spec.Callback("Singleton_OnClientConnectedCallback", 11);
            Assert.Equal(before, gnm.connectedPlayers);
            Spec.Callback("Singleton_OnClientConnectedCallback", 12);
            Assert.Equal(before + 1, gnm.connectedPlayers);
            // Its server RPCs are dropped before they are read; a player's go through.
            var spectatorRpc = new NetworkContext { SenderId = 11 };
            var playerRpc = new NetworkContext { SenderId = 12 };
            Assert.False(new ServerRpcMessage().Deserialize(ref spectatorRpc));
            Assert.True(new ServerRpcMessage().Deserialize(ref playerRpc));
            Spec.Callback("Singleton_OnClientDisconnectCallback", 12);
            Spec.Callback("Singleton_OnClientDisconnectCallback", 11);
            Assert.Equal(before, gnm.connectedPlayers);
            Assert.Empty(Spec.SpecClients);

            // Sixty spectators fit; the sixty-first is refused.
            for (ulong c = 100; c < 160; c++) Assert.True(Spec.Approve(c, bobPayload).Approved);
            Assert.Equal("LCF: too many spectators in this game.", Spec.Approve(160, bobPayload).Reason);
            Assert.Contains("LCF spectate admission: approved=False, players=", Game.Log.ToString());
            Assert.Contains("spectators=60/60", Game.Log.ToString());
            for (ulong c = 100; c < 160; c++) Spec.Callback("Singleton_OnClientDisconnectCallback", c);

            ship.Sor.shipIsLeaving = true;
            Assert.Equal("LCF: the ship has left the moon.", Spec.Approve(11, bobPayload).Reason);
            ship.Sor.shipIsLeaving = false;
            core.Match.Phase = MatchPhase.Finished;
            Assert.Equal("LCF: this game is over.", Spec.Approve(11, bobPayload).Reason);
            Spec.Hosting(false);
            Assert.Equal("LCF: no match to watch here.", Spec.Approve(11, bobPayload).Reason);

            // Leaving the game gives the lobby its own size back.
            gnm.Disconnect();
            Assert.Equal(4, ((Steamworks.Data.Lobby)lobby).MaxMembers);
        }
        finally
        {
            lock (Game.Server.Sync)
                if (played != null)
                {
                    Game.Server.Matches.Remove(played.Id);
                    foreach (var p in Game.Server.Players.Values) if (p.Match == played) p.Match = null;
                }
            Spec.Reset();
        }
    }
}

public class SpectateCountTests
{
    // Booted before a test method is compiled: its server and network types load only after the boot.
    public SpectateCountTests() => Game.Boot();

    const ulong WatcherId = 76561190000000171, MateId = 76561190000000172;

    [Fact]
    public void SpectateHostCountsWhoWatchesEachPlayerAndKeepsItsPlayerMoving()
    {
        Game.Fresh();
        SpectateHostCountsAfterBoot();
    }

    static void Report(ulong from, ulong watched)
    {
        var id = System.Text.Encoding.UTF8.GetBytes("spec-count");
        var b = new byte[17 + id.Length];
        b[0] = 1;
        Bytes.W32(b, 1, (uint)watched);
        Bytes.W32(b, 5, (uint)(watched >> 32));
        Array.Copy(id, 0, b, 17, id.Length);
        NetworkManager.Singleton.LocalClientId = from;
        Spec.Send("LCF.SpecTarget1", 0, b);
        NetworkManager.Singleton.LocalClientId = 0;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void SpectateHostCountsAfterBoot()
    {
        var core = Core.I;
        var gnm = GameNetworkManager.Instance;
        using var ship = new SpectateShip(Game.Id);
        var counts = new List<byte[]>();
        var host = ship.P[0];
        try
        {
            core.Match = Spec.Session("spec-count", false, core.Net.Me);
            core.Joiner.SetWatchers("spec-count", new[] { WatcherId.ToString() });
            Spec.Hosting(true);
            ship.Nm.StartHost();
            ship.Sor.inShipPhase = false;             // the host's ship is on the moon
            gnm.localPlayerController = host;
            // A teammate plays slot 1 from client 12; a spectator connects as client 7 and lands.
            ship.P[1].isPlayerControlled = true;
            ship.P[1].playerSteamId = MateId;
            ship.P[1].actualClientId = 12;
            ship.Nm.Clients[12] = new NetworkClient { ClientId = 12 };
            ship.Nm.Clients[7] = new NetworkClient { ClientId = 7 };
            Assert.Equal("", Spec.Approve(7, "81," + WatcherId + ",lcfspec").Reason);
            ship.Nm.LocalClientId = 7;
            Spec.Send("LCF.SpecC", 0, new byte[] { 1 });
            ship.Nm.LocalClientId = 0;
            host.cameraUp = 20f;
            host.updatePlayerLookInterval = 1f;
            Game.Frames(0.1f);
            // Alone on its ship, the host still sends its look to the spectators.
            Assert.Equal(1, host.oldConnectedPlayersAmount);
            Assert.Equal(20f, host.oldCameraUp);

            ship.Nm.CustomMessagingManager.RegisterNamedMessageHandler("LCF.SpecCount1", (_, r) => counts.Add(Spec.Read(r)));
            Report(7, Game.Id);
            Game.Until(() => SpectateJoin.ViewerCount(host) == 1, 3, "the host's own count");
            Game.ShowsSoon("SPECTATORS · 1");
            // The spectator turns to the teammate: the teammate's client is told, the host's count drops.
            Report(7, MateId);
            Game.Until(() => counts.Any(c => Bytes.R32(c, 1) == unchecked((uint)MateId) && Bytes.R32(c, 9) == 1), 3, "the teammate's count");
            Assert.Equal(0, SpectateJoin.ViewerCount(host));
            Spec.Callback("Singleton_OnClientDisconnectCallback", 7);
            Game.Frames(0.1f);
            Assert.Equal(0, host.oldConnectedPlayersAmount);
        }
        finally
        {
            Spec.Callback("Singleton_OnClientDisconnectCallback", 7);
            Spec.Reset();
        }
    }
}

public class SpectateJoinTests
{
    // Booted before a test method is compiled: its server and network types load only after the boot.
    public SpectateJoinTests() => Game.Boot();

    const ulong BobId = 76561190000000161, CarlId = 76561190000000163;

    static LCF.Server.Member MeInRoom(string code)
    {
        lock (Game.Server.Sync)
            return Game.Server.Rooms.TryGetValue(code, out var r) ? r.Members.Find(x => x.P.SteamId == Game.Id.ToString()) : null;
    }

    [Fact]
    public void SpectateRoomSpectatorJoinsTheWatchedGameAndGetsItsState()
    {
        Game.Fresh();
        SpectateRoomSpectatorJoinsTheWatchedGameAndGetsItsStateAfterBoot();
    }

    // Apart from the fact: the plug-in's client types load only after the boot.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void SpectateRoomSpectatorJoinsTheWatchedGameAndGetsItsStateAfterBoot()
    {
        var core = Core.I;
        var gnm = GameNetworkManager.Instance;
        using var ship = new SpectateShip(BobId);
        using var bob = new Peer("Bob", BobId);
        using var carl = new Peer("Carl", CarlId);
        var packets = new List<byte[]>();
        var fromSpectator = new List<byte>();
        var powered = new List<bool>();
        try
        {
            // Bob's game as its host sends it to a spectator who says it has landed.
            core.Match = Spec.Session("spec-stream", false, core.Net.Me);
            core.Joiner.SetWatchers("spec-stream", new[] { Game.Id.ToString() });
            Spec.Hosting(true);
            ship.Nm.StartHost();
            ship.Sor.inShipPhase = false;             // the host's ship is on the moon
            ship.SpawnObjects();
            ship.P[0].health = 57;
            ship.P[0].isInsideFactory = true;
            ship.Breaker.isPowerOn = false;
            ship.Sor.shipRoomLights.areLightsOn = true;
            ship.Item.transform.position = new Vector3(3, 1, 2);
            ship.Item.scrapValue = 57;
            ship.Item.isInFactory = true;
            ship.Door.isDoorOpen = ship.DoorTrigger.boolValue = true;
            ship.Enemy.currentBehaviourStateIndex = 2;
            ship.Enemy.enemyHP = 1;
            Assert.Equal("", Spec.Approve(7, "81," + Game.Id + ",lcfspec").Reason);
            ship.Nm.CustomMessagingManager.RegisterNamedMessageHandler("LCF.SpecS", (_, r) => packets.Add(Spec.Read(r)));
            ship.Nm.LocalClientId = 7;
            Spec.Send("LCF.SpecC", 0, new byte[] { 1 });
            ship.Nm.LocalClientId = 0;
            Assert.Equal(new byte[] { 1, 1 }, packets[0].Take(2));                       // full state block
            Assert.Contains(packets, p => p[0] == 3 && p[1] == 3);                       // loose items
            Assert.Contains(packets, p => p[0] == 3 && p[1] == 4);                       // big doors
            // The spectator asks for enemy state; the host sends it every two seconds.
            var enemies = new List<byte[]>();
            Game.Frames(0.05f);
            ship.Nm.CustomMessagingManager.RegisterNamedMessageHandler("LCF.SpecEnemy1", (_, r) => enemies.Add(Spec.Read(r)));
            ship.Nm.LocalClientId = 7;
            Spec.Send("LCF.SpecEnemyQ1", 0, new byte[] { 1 });
            ship.Nm.LocalClientId = 0;
            Game.Until(() => enemies.Count > 0, 3, "the enemy state");
            packets.RemoveAll(p => p[0] == 1 && p[1] == 0);                             // the once-a-second blocks
            Spec.Callback("Singleton_OnClientDisconnectCallback", 7);
            Spec.Hosting(false);
            core.Match = null;
            ship.Nm.Shutdown();
            ship.SpawnObjects();

            // The spectator's own copy of that game is behind.
            ship.P[0].health = 100;
            ship.P[0].isInsideFactory = false;
            ship.Breaker.isPowerOn = true;
            ship.Sor.shipRoomLights.areLightsOn = false;
            ship.Item.transform.position = Vector3.zero;
            ship.Item.scrapValue = 0;
            ship.Item.isInFactory = false;
            ship.Door.isDoorOpen = ship.DoorTrigger.boolValue = false;
            ship.Sor.inShipPhase = true;
            ship.Enemy.currentBehaviourStateIndex = 0;
            ship.Enemy.enemyHP = 3;
            ship.Rm.onPowerSwitch.AddListener(on => powered.Add(on));

            // A room spectator is sent to watch when Bob's and Carl's runs start (party_watch).
            bob.Send(new { t = "create_party", options = new { moon = "Experimentation", ban_count = 0, @event = "none" } });
            string code = (string)bob.Wait("party_state")["code"];
            core.Net.Send(new { t = "join_room", code });
            carl.Send(new { t = "join_room", code });
            Game.Until(() => MeInRoom(code) != null, 10, "in the room");
            core.Net.Send(new { t = "party_spectate", on = true });
            Game.Until(() => MeInRoom(code).Spectator && Game.Server.Rooms[code].Members.Count == 3, 10, "spectating in the room");
            Game.Server.TimeScale = 0.05;
            bob.Send(new { t = "party_start" });
            Game.ShowsSoon("Joining Bob's game to watch...", 15);
            Assert.True(core.Match.IsSpectator);
            Assert.True(ship.Nm.IsListening);
            Assert.Equal(",0,lcfspec", System.Text.Encoding.ASCII.GetString(ship.Nm.NetworkConfig.ConnectionData));

            // Connected: it sits in an unused seat (never the host's) and waits for the host's go.
            ship.Nm.CustomMessagingManager.RegisterNamedMessageHandler("LCF.SpecC", (_, r) =>
            {
                byte kind = Spec.Read(r)[0];
                fromSpectator.Add(kind);
                if (kind != 1) return;
                foreach (var p in packets) Spec.Send("LCF.SpecS", 7, p);
                foreach (var p in enemies) Spec.Send("LCF.SpecEnemy1", 7, p);
            });
            var reports = new List<byte[]>();
            ship.Nm.CustomMessagingManager.RegisterNamedMessageHandler("LCF.SpecTarget1", (_, r) => reports.Add(Spec.Read(r)));
            ship.EnterGameScene();
            ship.Nm.IsConnectedClient = true;
            Game.ShowsSoon("In Bob's game - waiting for their ship to land...");
            Assert.Equal(new byte[] { 2 }, fromSpectator);
            Assert.Same(ship.P[3], gnm.localPlayerController);
            Spec.Send("LCF.SpecS", 7, new byte[] { 2 });
            Game.ShowsSoon("Loading Experimentation...");
            SceneManager.LoadScene("Level1Experimentation", LoadSceneMode.Additive);
            Game.Until(() => SpectateJoin.WatchingNow, 20, "watching");
            Assert.Equal(core.Match.Settings.Seed, ship.Sor.randomMapSeed);    // the facility from the match's seed
            Assert.True(ship.Rm.dungeonCompletedGenerating);
            Assert.Contains((byte)1, fromSpectator);

            // The host's state as the spectator applied it.
            Assert.Equal("Bob", ship.P[0].playerUsername);
            Assert.Equal(57, ship.P[0].health);
            Assert.True(ship.P[0].isInsideFactory);
            Assert.Equal((1, 0), (ship.Sor.livingPlayers, ship.Sor.connectedPlayersAmount));
            Assert.Equal(new[] { false }, powered);
            Assert.True(ship.Sor.shipRoomLights.areLightsOn);
            Assert.Equal(new Vector3(3, 1, 2), ship.Item.transform.position);
            Assert.Equal(57, ship.Item.scrapValue);
            Assert.True(ship.Item.isInFactory);
            Assert.True(ship.P[3].isPlayerDead);
            Game.Until(() => ship.Door.isDoorOpen && ship.DoorTrigger.boolValue && ship.DoorTrigger.triggerAnimator.GetBool("open"), 3, "the big door opened");
            Game.Until(() => ship.Enemy.currentBehaviourStateIndex == 2 && ship.Enemy.enemyHP == 1, 3, "the enemy's state");
            // The spectator's own player takes Bob's surroundings: inside the facility.
            Assert.True(ship.P[3].isInsideFactory);
            Assert.True(ship.Clock.insideLighting);
            Game.Until(() => ship.Hud.spectatingPlayerText.text == "(Spectating: Bob)", 5, "the spectate label");
            Game.Until(() => !core.Ui.LoadingVisible, 5, "the loading screen gone");

            Game.ShowsSoon("WATCHING · BOB");
            // It tells the host whom its camera is on.
            var report = reports.Last();
            Assert.Equal(BobId, Bytes.R32(report, 1) | (ulong)Bytes.R32(report, 5) << 32);
            Assert.Equal(core.Match.MatchId, System.Text.Encoding.UTF8.GetString(report, 17, report.Length - 17));

            // Esc opens the pause menu with the games to watch; picking Carl's leaves Bob's game for it.
            Game.Key("Escape");
            Game.ShowsSoon("Pick a player.");
            Game.Click("CARL");
            Game.ShowsSoon("Switching to Carl's game...");
            Game.Frames(0.05f);
            Assert.False(ship.P[3].isInsideFactory);            // its own surroundings back
            Assert.Null(gnm.currentLobby);            // left Bob's game
            ship.BackToMenu();
            Game.ShowsSoon("Joining Carl's game to watch...");
            Assert.True(ship.Nm.IsListening);

            // Both runs end, the server decides the match: the watch stops.
            bob.Send(new { t = "forfeit" });
            carl.Send(new { t = "forfeit" });
            Game.Until(() => core.Match == null || core.Match.Decided, 10, "the result");
            Game.Frames(0.2f);
            Assert.False(ship.Nm.IsListening);
            Assert.False(GameDirector.SpectatorClient);
            Assert.False(SpectateJoin.WatchingNow);
            Assert.False(core.Joiner.Busy);
        }
        finally
        {
            Game.Server.TimeScale = 1;
            core.Net.Send(new { t = "leave" });
            Spec.Reset();
        }
    }

    [Fact]
    public void SpectateAfterYourShipLeftEarlyWatchesAnotherPlayer()
    {
        Game.Fresh();
        SpectateAfterShipLeftAfterBoot();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void SpectateAfterShipLeftAfterBoot()
    {
        var core = Core.I;
        var gnm = GameNetworkManager.Instance;
        using var ship = new SpectateShip(Game.Id);
        var clock = ship.Clock;
        try
        {
            var m = Spec.Session("spec-left", false, core.Net.Me, new Profile { SteamId = BobId.ToString(), Name = "Bob" });
            core.Match = m;
            Spec.Hosting(true);
            ship.Nm.StartHost();
            ship.Sor.inShipPhase = false;             // the host's ship is on the moon
            gnm.localPlayerController = ship.P[0];
            clock.normalizedTimeOfDay = 0.1f;
            ship.Sor.ShipHasLeft();
            Assert.Equal(MatchPhase.Finished, m.Phase);
            Game.ShowsSoon("SHIP LEFT");
            // A few seconds later the finished player becomes a spectator and leaves its own game.
            Game.Until(() => m.IsSpectator && gnm.currentLobby == null && core.Joiner.Busy, 6, "leaving for the watch");
            ship.BackToMenu();
            Game.ShowsSoon("Joining Bob's game to watch...");
            Assert.Equal(",0,lcfspec", System.Text.Encoding.ASCII.GetString(ship.Nm.NetworkConfig.ConnectionData));
            Assert.False(GameDirector.HostedMatch);
            Assert.True(GameDirector.SpectatorClient);
        }
        finally
        {
            Spec.Reset();
        }
    }

    [Fact]
    public void SpectateJoinRetriesAnotherGameThenGivesUpAndCancels()
    {
        Game.Fresh();
        SpectateJoinRetriesAnotherGameThenGivesUpAndCancelsAfterBoot();
    }

    // Apart from the fact: the plug-in's client types load only after the boot.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void SpectateJoinRetriesAnotherGameThenGivesUpAndCancelsAfterBoot()
    {
        var core = Core.I;
        var gnm = GameNetworkManager.Instance;
        var nm = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        NetworkManager.Singleton = nm;
        var bob = new Profile { SteamId = BobId.ToString(), Name = "Bob" };
        var carl = new Profile { SteamId = CarlId.ToString(), Name = "Carl" };
        try
        {
            void Refuse(string who, string why)
            {
                Game.ShowsSoon(who);
                gnm.disconnectionReasonMessage = why;
                nm.IsListening = false;
            }
            var m = Spec.Session("spec-retry", true, carl, bob);
            m.Scores = new List<PartyPlayerState> { new() { SteamId = bob.SteamId, Score = 300 }, new() { SteamId = carl.SteamId, Score = 100 } };
            core.Match = m;
            core.Ui.ShowLoading(m);
            core.Joiner.Begin(m);
            // The highest score is watched first; its refusal moves the watch to the other game.
            Refuse("Joining Bob's game to watch...", "LCF: this game is over.");
            Refuse("Joining Carl's game to watch...", "LCF: no match to watch here.");
            Refuse("Waiting for Carl's ship to be on the moon...", "LCF: the ship has left the moon.");
            Game.ShowsSoon("Could not join the game to spectate: refused: LCF: the ship has left the moon.");
            Assert.Null(core.Match);
            Assert.False(GameDirector.SpectatorClient);
            Assert.Contains("LCF spectate: trying another live side (1 unavailable)", Game.Log.ToString());

            // Backing out from the loading screen while joining.
            gnm.disconnectionReasonMessage = "";
            m = Spec.Session("spec-cancel", true, bob);
            core.Match = m;
            core.Ui.ShowLoading(m);
            core.Joiner.Begin(m);
            Game.ShowsSoon("Joining Bob's game to watch...");
            Game.Click("CANCEL");
            Assert.Null(core.Match);
            Assert.False(nm.IsListening);
            Assert.False(GameDirector.SpectatorClient);
            Assert.False(core.Joiner.Busy);
        }
        finally
        {
            UnityEngine.Object.DestroyImmediate(nm.gameObject);
            NetworkManager.Singleton = null;
            Spec.Reset();
        }
    }
}

public class SpectateChatTests
{
    // Booted before a test method is compiled: its server and network types load only after the boot.
    public SpectateChatTests() => Game.Boot();

    [Fact]
    public void SpectateChatShowsTheSpectatorsOwnLineInsteadOfTheGamesChat()
    {
        Game.Fresh();
        SpectateChatAfterBoot();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void SpectateChatAfterBoot()
    {
        var core = Core.I;
        using var ship = new SpectateShip(76561190000000161);
        var field = new GameObject("ChatField").AddComponent<TMP_InputField>();
        try
        {
            core.Match = Spec.Session("spec-chat", true, new Profile { SteamId = "76561190000000161", Name = "Bob" });
            core.Director.BeginSpectatorClient();
            var me = ship.P[3];
            GameNetworkManager.Instance.localPlayerController = me;
            me.isPlayerDead = me.isTypingChat = true;
            ship.Hud.chatTextField = field;
            ship.Hud.chatTextField.text = "nice dodge";
            typeof(HUDManager).GetMethod("SubmitChat_performed", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(ship.Hud, new object[] { new UnityEngine.InputSystem.InputAction.CallbackContext(true) });
            string line = ship.Hud.ChatMessageHistory.Single();
            Assert.Contains("nice dodge", line);
            Assert.Contains(core.Net.Me.Name, line);
            Assert.False(me.isTypingChat);
            Assert.Equal("", ship.Hud.chatTextField.text);
        }
        finally
        {
            UnityEngine.Object.DestroyImmediate(field.gameObject);
            Spec.Reset();
        }
    }
}

public class SpectateControlTests
{
    // Booted before a test method is compiled: its server and network types load only after the boot.
    public SpectateControlTests() => Game.Boot();

    internal const ulong BobId = 76561190000000161, CarlId = 76561190000000163;

    /// <summary>A room spectator of Bob's and Carl's runs: it joins Bob's game (the higher score), whose ship is already down, and watches.</summary>
    internal static MatchSession WatchBob(SpectateShip ship)
    {
        var core = Core.I;
        var m = Spec.Session("spec-keys", true, new Profile { SteamId = BobId.ToString(), Name = "Bob" }, new Profile { SteamId = CarlId.ToString(), Name = "Carl" });
        m.Scores = new List<PartyPlayerState> { new() { SteamId = BobId.ToString(), Score = 300 }, new() { SteamId = CarlId.ToString(), Score = 100 } };
        core.Match = m;
        core.Ui.ShowLoading(m);
        core.Joiner.Begin(m);
        Game.ShowsSoon("Joining Bob's game to watch...");
        ship.EnterGameScene();
        ship.Nm.IsConnectedClient = true;
        Game.ShowsSoon("waiting for their ship to land");
        ship.Sor.inShipPhase = false;
        ship.Sor.shipDoorsEnabled = true;
        Spec.Send("LCF.SpecS", 7, new byte[] { 2 });
        SceneManager.LoadScene("Level1Experimentation", LoadSceneMode.Additive);
        Game.Until(() => SpectateJoin.WatchingNow, 10, "watching");
        return m;
    }

    [Fact]
    public void SpectateControlsClickToTheNextPlayerAndEHopsToTheNextGame()
    {
        Game.Fresh();
        SpectateControlsAfterBoot();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void SpectateControlsAfterBoot()
    {
        using var ship = new SpectateShip(BobId);
        ship.P[0].playerUsername = "Bob";
        ship.P[1].GetComponent<NetworkObject>().OwnerClientId = 5;   // Bob's teammate Dana plays slot 1
        ship.P[1].playerUsername = "Dana";
        try
        {
            WatchBob(ship);
            Game.Until(() => ship.Hud.spectatingPlayerText.text == "(Spectating: Bob)", 3, "the camera on Bob");
            // A click moves the camera to the next living player of that game.
            UnityEngine.InputSystem.Mouse.current.leftButton.Press();
            Game.Until(() => ship.Hud.spectatingPlayerText.text == "(Spectating: Dana)", 3, "the camera on Dana");
            // E leaves Bob's game for the next one that can be watched (even before the loading screen has faded out).
            UnityEngine.InputSystem.Keyboard.Press(UnityEngine.InputSystem.Key.E);
            Game.ShowsSoon("Switching to Carl's game...");
            Assert.False(SpectateJoin.WatchingNow);
            ship.BackToMenu();
            Game.Frames(1.3f);
            Assert.Contains("Joining Carl's game to watch...", Game.Screen());
            Assert.True(ship.Nm.IsListening);
        }
        finally
        {
            Spec.Reset();
        }
    }

    [Fact]
    public void SpectateStopsWhenTheWatchedGameDropsItOrNothingIsLeftToWatch()
    {
        Game.Fresh();
        SpectateStopsAfterBoot();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void SpectateStopsAfterBoot()
    {
        var core = Core.I;
        using var ship = new SpectateShip(BobId);
        var sent = new List<string>();
        Action<string, Newtonsoft.Json.Linq.JObject> heard = (id, msg) => { if (id == Game.Id.ToString()) lock (sent) sent.Add((string)msg["t"]); };
        Game.Server.Received += heard;
        bool Unwatched() { lock (sent) return sent.Contains("party_unwatch"); }
        try
        {
            // Bob's game drops the spectator: the game leaves it, and the watch does not come back.
            WatchBob(ship);
            GameNetworkManager.Instance.Disconnect();
            ship.BackToMenu();
            Game.Until(Unwatched, 5, "party_unwatch");
            Assert.Null(core.Match);
            Assert.False(core.Joiner.Busy);
            Assert.False(GameDirector.SpectatorClient);
            Game.Frames(0.5f);
            Assert.False(ship.Nm.IsListening);

            // Bob finishes while the watch is on its way to his game, and Carl already has: nothing is left.
            lock (sent) sent.Clear();
            var m = Spec.Session("spec-none", true, new Profile { SteamId = BobId.ToString(), Name = "Bob" }, new Profile { SteamId = CarlId.ToString(), Name = "Carl" });
            m.Scores = new List<PartyPlayerState> { new() { SteamId = BobId.ToString() }, new() { SteamId = CarlId.ToString(), Done = true } };
            core.Match = m;
            core.Ui.ShowLoading(m);
            core.Joiner.Begin(m);
            Assert.True(core.Joiner.Busy);
            m.Scores[0].Done = true;
            Game.Until(Unwatched, 5, "party_unwatch");
            Assert.Null(core.Match);
            Assert.False(core.Joiner.Busy);
            Assert.False(ship.Nm.IsListening);
            Assert.Contains("LCF spectate: no game left to watch", Game.Log.ToString());
        }
        finally
        {
            Game.Server.Received -= heard;
            Spec.Reset();
        }
    }
}

public class SpectateChatKeyTests
{
    // Booted before a test method is compiled: its server and network types load only after the boot.
    public SpectateChatKeyTests() => Game.Boot();

    [Fact]
    public void SpectateChatKeyOpensTheBoxEscClosesItNotTheMenuAndTheHudKeepsOnlyChat()
    {
        Game.Fresh();
        SpectateChatKeysAfterBoot();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void SpectateChatKeysAfterBoot()
    {
        using var ship = new SpectateShip(SpectateControlTests.BobId);
        var field = new GameObject("ChatField").AddComponent<TMP_InputField>();
        var inventory = new HUDElement { canvasGroup = new GameObject("Inventory").AddComponent<CanvasGroup>(), targetAlpha = 1f };
        UnityEngine.Object.DontDestroyOnLoad(field.gameObject);   // parts of the HUD: they stay with it in the game's scene
        UnityEngine.Object.DontDestroyOnLoad(inventory.canvasGroup.gameObject);
        ship.Hud.chatTextField = field;
        ship.Hud.HUDElements = new[] { ship.Hud.Chat, inventory };
        HUDManager hud = null;
        try
        {
            SpectateControlTests.WatchBob(ship);
            var me = ship.P[3];
            var menu = UnityEngine.Object.FindObjectOfType<QuickMenuManager>();
            // Watching, the HUD shows only the chat.
            Assert.Equal(0f, inventory.canvasGroup.alpha);
            // The chat key opens the box; while typing, E is a letter and not a hop.
            UnityEngine.InputSystem.Keyboard.Press(UnityEngine.InputSystem.Key.Slash);
            Game.Frames(0.05f);
            Assert.True(me.isTypingChat);
            UnityEngine.InputSystem.Keyboard.Press(UnityEngine.InputSystem.Key.E);
            Game.Frames(0.05f);
            Assert.True(SpectateJoin.WatchingNow);
            // Esc closes the chat and leaves the pause menu shut; the next Esc opens it.
            UnityEngine.InputSystem.Keyboard.Press(UnityEngine.InputSystem.Key.Escape);
            Game.Frames(0.05f);
            Assert.False(me.isTypingChat);
            Assert.False(menu.isMenuOpen);
            UnityEngine.InputSystem.Keyboard.Press(UnityEngine.InputSystem.Key.Escape);
            Game.Frames(0.05f);
            Assert.True(menu.isMenuOpen);
            // Another game's HUD (the last one went with its scene) is cleared the same way.
            UnityEngine.Object.DestroyImmediate(ship.Hud.gameObject);
            hud = new GameObject("NextHUD").AddComponent<HUDManager>();
            hud.HUDElements = new[] { hud.Chat, inventory };
            inventory.canvasGroup.alpha = 1f;
            Game.Frames(0.05f);
            Assert.Equal(0f, inventory.canvasGroup.alpha);
            // The watch over, the HUD comes back.
            Core.I.Director.EndSpectatorClient();
            Game.Frames(0.05f);
            Assert.Equal(1f, inventory.canvasGroup.alpha);
        }
        finally
        {
            UnityEngine.Object.DestroyImmediate(field.gameObject);
            UnityEngine.Object.DestroyImmediate(inventory.canvasGroup.gameObject);
            if (hud != null) UnityEngine.Object.DestroyImmediate(hud.gameObject);
            Spec.Reset();
        }
    }
}
