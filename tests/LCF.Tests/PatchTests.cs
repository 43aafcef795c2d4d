/*
 * Runs the mod's game patches inside a hosted match and checks the game state they leave behind.
 * PatchShip boots the plug-in and resets the game. It captures three GameNetworkManager fields,
 * then starts a session through Core and the director. On Dispose it loads the main menu and
 * writes those fields back. Each test class boots in its constructor, builds a PatchShip or a bare
 * menu, and invokes patched game methods, many of them non-public, through the reflective Call
 * helper. Settings objects stay shared with the live match, so a test can change them mid-way and
 * call again to reach another branch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Example;
using GameNetcodeStuff;
using LCF.Game;
using LCF.Net;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace LCF.Tests;

/// <summary>
/// A match hosted the way Core starts it on game_start (the session with its settings, then
/// Director.BeginMatch) on the stand-in game's ship scene. Dispose goes back to the menu as a disconnect
/// does, which ends the match (GameDirector's cleanup) and destroys the scene's objects.
/// </summary>
public sealed class PatchShip : IDisposable
{
    /// <summary>
    /// Each of these getters looks the singleton or scene object up again on every read, so after a
    /// scene reload they return what the new scene holds rather than a cached object.
    /// </summary>
    public NetworkManager Net => NetworkManager.Singleton;
    public StartOfRound Sor => StartOfRound.Instance;
    public RoundManager Rm => RoundManager.Instance;
    public TimeOfDay Tod => TimeOfDay.Instance;
    public Terminal Terminal => UnityEngine.Object.FindObjectOfType<Terminal>();
    public PlayerControllerB Me => GameNetworkManager.Instance.localPlayerController;
    /// <summary>
    /// Tests add enemies and scrap to this first level and read the match weather from it, and the
    /// level-change check expects it to stay the current level.
    /// </summary>
    public SelectableLevel Level => Sor.levels[0];
    /// <summary>
    /// Set by Host and left null until then; Dispose clears Core's reference but not this field.
    /// </summary>
    public MatchSession Match;
    /// <summary>
    /// These hold the GameNetworkManager values from construction and are written back after the
    /// menu loads, so one match's save name, lobby settings or connection flag do not carry into
    /// the next test.
    /// </summary>
    readonly string _saveName;
    readonly HostSettings _hostSettings;
    readonly bool _disallow;

    public PatchShip()
    {
        Game.Boot(); // before Fresh: Fresh's own code loads websocket-sharp, which only the booted plug-in resolves
        Game.Fresh();
        // Captured after Fresh, so Dispose restores the reset game's own values.
        var gnm = GameNetworkManager.Instance;
        (_saveName, _hostSettings, _disallow) = (gnm.currentSaveFileName, gnm.lobbyHostSettings, gnm.disallowConnection);
    }

    /// <summary>
    /// Stores the session on Core before BeginMatch, so the director and the patches see the match
    /// and its settings while the ship is set up. The default phase is Playing; pass Loading to
    /// test behaviour before the server's go. It returns the same session, so callers can keep its
    /// Settings and change them later.
    /// </summary>
    public MatchSession Host(GameSettings settings, MatchPhase phase = MatchPhase.Playing)
    {
        // Only Me comes from the live net client; the id, kind and opponent are fixed values that
        // the code under test only carries along.
        Match = new MatchSession
        {
            MatchId = "patch-test", Kind = "quick", Me = Core.I.Net.Me, Phase = phase, Settings = settings,
            Opponent = new Profile { SteamId = "76561190000000002", Name = "Bob" },
        };
        Core.I.Match = Match;
        Core.I.Director.BeginMatch(Match);
        // Fails at once if the director did not take the match, instead of letting later asserts
        // fail for an unrelated reason.
        Assert.True(GameDirector.HostedMatch && GameDirector.Active, "the match ship is hosted");
        // Waits for the ship preparation text to appear, so the scene and host are up before the
        // caller touches them.
        Game.ShowsSoon("PREPARING SHIP");
        return Match;
    }

    /// <summary>
    /// Builds the entries that GameSettings.Events carries; the patches act on the Kind string,
    /// such as "infestation" or "sid".
    /// </summary>
    public static GameEvent Event(string kind, string detail = null) => new() { Kind = kind, Detail = detail };

    /// <summary>
    /// Invokes an instance method by name whatever its access, so tests can run private entry
    /// points like Start or Update directly. GetMethod returns null for an unknown name, which
    /// makes this line throw, and throws AmbiguousMatchException when the name is overloaded.
    /// Returns the method's result boxed, or null for a void method.
    /// </summary>
    public static object Call(object target, string method, params object[] args)
        => target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(target, args);

    /// <summary>
    /// Makes an enemy type with a fresh prefab whose AI component points back at the type, which is
    /// how spawn code gets from a spawned enemy to its type. The ai type must derive from EnemyAI;
    /// otherwise GetComponent&lt;EnemyAI&gt; gives null and the assignment throws.
    /// </summary>
    public static EnemyType Enemy(string name, int rarity, Type ai = null)
    {
        var t = new EnemyType();
        t.enemyName = name;
        t.enemyPrefab = new GameObject(name + "Prefab");
        t.enemyPrefab.AddComponent(ai ?? typeof(HoarderBugAI)).GetComponent<EnemyAI>().enemyType = t;
        return t;
    }

    /// <summary>
    /// Makes a scrap item whose spawn prefab carries the given grabbable component, GrabbableObject
    /// by default; the booombers test passes StunGrenadeItem here.
    /// </summary>
    public static Item Scrap(string name, Type component = null)
    {
        var item = new Item();
        item.itemName = name; item.isScrap = true;
        item.spawnPrefab = new GameObject(name + "Prefab");
        item.spawnPrefab.AddComponent(component ?? typeof(GrabbableObject));
        return item;
    }

    /// <summary>
    /// Stops the body from running a second time when a test disposes mid-way and its using block
    /// ends later.
    /// </summary>
    bool _ended;

    public void Dispose()
    {
        if (_ended) return;
        _ended = true;
        // Core forgets the match first; loading the menu then ends the hosted match and destroys
        // the ship scene's objects.
        Core.I.Match = null;
        var gnm = GameNetworkManager.Instance;
        World.LoadMainMenu();
        (gnm.currentSaveFileName, gnm.lobbyHostSettings, gnm.disallowConnection) = (_saveName, _hostSettings, _disallow);
    }
}

public class PatchShipPhaseTests
{
    // Booted before a test method is compiled: its server and network types load only after the boot.
    public PatchShipPhaseTests() => Game.Boot();

    [Fact]
    public void ShipPhaseHoldsTheLeverAndStartsWithNoCreditsIntroOrTravel()
    {
        using var ship = new PatchShip();
        // Loading phase: the ship is hosted but the server has not given its go, so the lever must
        // stay locked.
        ship.Host(new GameSettings { Seed = 777, Moon = "Experimentation", Weather = "stormy" }, MatchPhase.Loading);
        var lever = UnityEngine.Object.FindObjectOfType<StartMatchLever>();
        Assert.True(ship.Net.IsServer, "the director's own host start goes through");

        // Runs the terminal's Start by hand; in a match the starting credits stay at 0.
        PatchShip.Call(ship.Terminal, "Start");
        Assert.Equal(0, ship.Terminal.groupCredits);
        Assert.Equal(0, ship.Terminal.startingCreditsAmount);
        // The first-day ship animation is suppressed, so its played flag stays false.
        PatchShip.Call(ship.Sor, "PlayFirstDayShipAnimation");
        Assert.False(ship.Sor.firstDayAnimationPlayed);
        // A request to move to level 1 is ignored, and the match's level stays current.
        PatchShip.Call(ship.Sor, "ChangeLevelServerRpc", 1, 0);
        Assert.Same(ship.Level, ship.Sor.currentLevel);
        // The weather comes from the match setting "stormy", not from the game's roll.
        PatchShip.Call(ship.Sor, "SetPlanetsWeather");
        Assert.Equal(LevelWeatherType.Stormy, ship.Level.currentWeather);

        // A player's pull, together with its animation callback, is held back: the lever stays
        // unpulled and the ship stays in ship phase.
        lever.PullLever();
        lever.LeverAnimation();
        Assert.False(lever.leverHasBeenPulled);
        Assert.True(ship.Sor.inShipPhase);

        // The server's go: the director pulls the lever itself, with the match's seed and weather.
        ship.Level.currentWeather = LevelWeatherType.None;
        // The weather was cleared just before this call, so the Stormy check below shows that OnGo
        // applies the match weather again when it pulls the lever.
        Core.I.Director.OnGo();
        Assert.True(lever.leverHasBeenPulled);
        Assert.False(ship.Sor.inShipPhase);
        // Seed 777 from the settings replaces the random seed, so the level is generated from the
        // match's seed.
        Assert.True(ship.Sor.overrideRandomSeed);
        Assert.Equal(777, ship.Sor.overrideSeedNumber);
        Assert.Equal(LevelWeatherType.Stormy, ship.Level.currentWeather);
        // The go also moves the session from Loading to Playing.
        Assert.Equal(MatchPhase.Playing, ship.Match.Phase);
    }
}

public class PatchEnemyTests
{
    // Booted before a test method is compiled: its server and network types load only after the boot.
    public PatchEnemyTests() => Game.Boot();

    [Fact]
    public void SpawnTablesFollowTheMatchAndAreRestoredAfter()
    {
        using var ship = new PatchShip();
        // SpawnMult 2 doubles the power caps, NoEnemyCap lifts the per-type count,
        // InvincibleEnemies false keeps out enemies that cannot die, and MinInside raises the
        // inside minimum.
        var settings = new GameSettings { Moon = "Experimentation", SpawnMult = 2, NoEnemyCap = true, InvincibleEnemies = false, MinInside = 2 };
        ship.Host(settings);
        var level = ship.Level;
        (level.maxEnemyPowerCount, level.maxOutsideEnemyPowerCount, level.maxDaytimeEnemyPowerCount) = (4, 6, 2);
        var bug = PatchShip.Enemy("Hoarding bug", 50);
        var coil = PatchShip.Enemy("Coil-head", 50);
        // canDie false makes the coil the enemy that InvincibleEnemies false must keep out.
        coil.canDie = false;
        ship.Level.Enemies.Add(new SpawnableEnemyWithRarity { enemyType = bug, rarity = 50 });
        ship.Level.Enemies.Add(new SpawnableEnemyWithRarity { enemyType = coil, rarity = 50 });
        // Vents are made out of order at x = 3, 1, 2, so the refresh can be seen to reorder them
        // to 1, 2, 3.
        var vents = new[] { 3f, 1f, 2f }.Select(x =>
        {
            var v = new GameObject("Vent").AddComponent<Unnamed_EnemyVent>();
            v.transform.position = new Vector3(x, 0, 0);
            return v;
        }).ToArray();
        ship.Rm.allEnemyVents = vents;
        // The bug prefab's AI, used below to check that an enemy's death does not lower the power
        // already spent.
        var enemy = bug.enemyPrefab.GetComponent<EnemyAI>();

        PatchShip.Call(ship.Rm, "RefreshEnemyVents");
        Assert.Equal(new[] { 1f, 2f, 3f }, ship.Rm.allEnemyVents.Select(v => v.transform.position.x));

        // Traced: inside 4 × 2 = 8, outside 6 × 2 = 12, daytime 2 × 2 = 4. The bug's MaxCount
        // becomes 999 because there is no cap, and only the coil is disabled.
        ship.Rm.RefreshEnemiesList();
        Assert.Equal(8f, ship.Rm.currentMaxInsidePower);
        Assert.Equal(12f, ship.Rm.currentMaxOutsidePower);
        Assert.Equal(4, ship.Level.maxDaytimeEnemyPowerCount);
        Assert.Equal(999, bug.MaxCount);
        Assert.True(coil.spawningDisabled);
        Assert.False(bug.spawningDisabled);
        // Even a direct spawn call for the disabled coil creates nothing, while the bug spawns
        // once.
        ship.Rm.SpawnEnemyGameObject(Vector3.zero, 0f, -1, coil);
        Assert.Empty(ship.Rm.SpawnedEnemies);
        ship.Rm.SpawnEnemyGameObject(Vector3.zero, 0f, -1, bug);
        Assert.Single(ship.Rm.SpawnedEnemies);

        // Eclipse floors both minimums at the weather value; the room's inside minimum raises it further.
        ship.Tod.currentLevelWeather = LevelWeatherType.Eclipsed;
        ship.Tod.currentWeatherVariable = 3;
        ship.Rm.minEnemiesToSpawn = 1;
        PatchShip.Call(ship.Rm, "PlotOutEnemiesForNextHour");
        Assert.Equal(3, ship.Rm.minEnemiesToSpawn);
        // Settings is the match's own object, so raising MinInside here takes effect on the next
        // plot without hosting again.
        settings.MinInside = 6;
        PatchShip.Call(ship.Rm, "PlotOutEnemiesForNextHour");
        Assert.Equal(6, ship.Rm.minEnemiesToSpawn);
        // MinInside touches only the inside count; the outside minimum keeps the weather's 3.
        PatchShip.Call(ship.Rm, "SpawnEnemiesOutside");
        Assert.Equal(3, ship.Rm.minOutsideEnemiesToSpawn);

        // With power at 5, the bug's removal leaves it at 5: spent power is not handed back during
        // the match.
        ship.Rm.currentEnemyPower = 5;
        enemy.SubtractFromPowerLevel();
        Assert.Equal(5f, ship.Rm.currentEnemyPower);

        // Disposing early ends the match so the restore can be checked: MaxCount back to 1, coil
        // spawning back on, daytime cap back to 2.
        ship.Dispose();
        Assert.Equal(1, bug.MaxCount);
        Assert.False(coil.spawningDisabled);
        Assert.Equal(2, level.maxDaytimeEnemyPowerCount);
    }

    [Fact]
    public void InfestationAndIndoorFogShapeTheInsideSpawns()
    {
        using var ship = new PatchShip();
        // Both events take effect when the enemy list is refreshed below.
        ship.Host(new GameSettings { Moon = "Experimentation", Events = { PatchShip.Event("infestation"), PatchShip.Event("indoor_fog") } });
        // The bug has rarity 1 against 1000 for each of the others, so a weighted pick would
        // almost never choose it; only the infestation override makes it every vent's enemy.
        var bug = PatchShip.Enemy("Hoarding bug", 1);
        var others = new[] { PatchShip.Enemy("Bracken", 1000), PatchShip.Enemy("Thumper", 1000) };
        ship.Level.Enemies.Add(new SpawnableEnemyWithRarity { enemyType = others[0], rarity = 1000 });
        // Listed second, at index 1, which is the enemyRushIndex the infestation is expected to
        // set.
        ship.Level.Enemies.Add(new SpawnableEnemyWithRarity { enemyType = bug, rarity = 1 });
        ship.Level.Enemies.Add(new SpawnableEnemyWithRarity { enemyType = others[1], rarity = 1000 });
        // The fog light starts inactive, and indoor_fog must switch it on.
        var fog = new GameObject("IndoorFog").AddComponent<Light>();
        fog.gameObject.SetActive(false);
        ship.Rm.indoorFog = fog;

        ship.Rm.RefreshEnemiesList();
        Assert.True(fog.gameObject.activeSelf);
        Assert.Equal(1, ship.Rm.enemyRushIndex);
        // During the infestation the inside power is expected to be 30.
        Assert.Equal(30f, ship.Rm.currentMaxInsidePower);

        var vent = new GameObject("Vent").AddComponent<Unnamed_EnemyVent>();
        // Five picks in a row that are all the bug rule out chance.
        for (int i = 0; i < 5; i++)
        {
            PatchShip.Call(ship.Rm, "AssignRandomEnemyToVent", vent, 0f);
            Assert.Same(bug, vent.enemyType);
        }
        // The rush changes only the pick; the other enemies are not disabled.
        Assert.All(others, t => Assert.False(t.spawningDisabled));
    }
}

public class PatchEventTests
{
    // Booted before a test method is compiled: its server and network types load only after the boot.
    public PatchEventTests() => Game.Boot();

    [Fact]
    public void MeteorShowerAndSingleItemDayFollowTheEvents()
    {
        using var ship = new PatchShip();
        var settings = ship.Host(new GameSettings { Moon = "Experimentation" }).Settings;
        ship.Level.spawnableScrap.Add(new SpawnableItemWithRarity { spawnableItem = PatchShip.Scrap("Bottles"), rarity = 50 });
        ship.Level.spawnableScrap.Add(new SpawnableItemWithRarity { spawnableItem = PatchShip.Scrap("Airhorn"), rarity = 50 });

        // A natural shower set for 0.4 with no meteor event is cancelled to -1 and logged.
        ship.Tod.meteorShowerAtTime = 0.4f;
        PatchShip.Call(ship.Tod, "DecideRandomDayEvents");
        Assert.Equal(-1f, ship.Tod.meteorShowerAtTime);
        Assert.Contains("natural meteor shower suppressed", Game.Log.ToString());

        // A seeded AnomalyRandom makes the five scrap spawns repeatable. None may become a
        // single-item day without the sid event, and the random object itself must not be
        // replaced.
        var random = ship.Rm.AnomalyRandom = new System.Random(5);
        for (int i = 0; i < 5; i++)
        {
            PatchShip.Call(ship.Rm, "SpawnScrapInLevel");
            Assert.False(ship.Rm.singleItemDay);
        }
        Assert.Same(random, ship.Rm.AnomalyRandom);

        // The events go into the live settings, so the same match now has both.
        settings.Events.Add(PatchShip.Event("meteor_shower"));
        settings.Events.Add(PatchShip.Event("sid"));
        PatchShip.Call(ship.Tod, "DecideRandomDayEvents");
        // The event's shower time falls between 0.05 and 0.8, and a second decision keeps the same
        // time instead of rolling again.
        float at = ship.Tod.meteorShowerAtTime;
        Assert.InRange(at, 0.05f, 0.8f);
        PatchShip.Call(ship.Tod, "DecideRandomDayEvents");
        Assert.Equal(at, ship.Tod.meteorShowerAtTime);
        // With sid, every spawned scrap is one and the same item.
        PatchShip.Call(ship.Rm, "SpawnScrapInLevel");
        Assert.True(ship.Rm.singleItemDay);
        Assert.Single(ship.Rm.spawnedScrapItems.Distinct());
    }

    [Fact]
    public void BooombersAndGoldRushReplaceTheScrapForTheSpawnOnly()
    {
        using var ship = new PatchShip();
        // gold_rush alone turns every spawned item into the gold bar from the game's item list.
        var settings = ship.Host(new GameSettings { Moon = "Experimentation", Events = { PatchShip.Event("gold_rush") } }).Settings;
        var egg = PatchShip.Scrap("Easter egg", typeof(StunGrenadeItem));
        var bottles = PatchShip.Scrap("Bottles");
        var gold = ship.Sor.allItemsList.itemsList.Single(i => i.itemName == "Gold bar");
        // The egg is in the global item list but not in the level's pool, so the booombers spawn
        // must take it from the global list.
        ship.Sor.allItemsList.itemsList.AddRange(new[] { bottles, egg });
        var pool = ship.Level.spawnableScrap;
        pool.Add(new SpawnableItemWithRarity { spawnableItem = bottles, rarity = 100 });

        PatchShip.Call(ship.Rm, "SpawnScrapInLevel");
        Assert.All(ship.Rm.spawnedScrapItems, i => Assert.Same(gold, i));
        // The level keeps the same pool list object, so the replacement lasts for the spawn only.
        Assert.Same(pool, ship.Level.spawnableScrap);

        // With gold_rush still on, booombers wins: ten items, all eggs and no gold.
        settings.Events.Add(PatchShip.Event("booombers"));
        PatchShip.Call(ship.Rm, "SpawnScrapInLevel");
        Assert.Equal(10, ship.Rm.spawnedScrapItems.Count);
        Assert.All(ship.Rm.spawnedScrapItems, i => Assert.Same(egg, i));
        Assert.Same(pool, ship.Level.spawnableScrap);
    }

    [Fact]
    public void DarknessFireExitsAndOutsideMetaApplyWhenTheLevelIsReady()
    {
        using var ship = new PatchShip();
        ship.Host(new GameSettings
        {
            Moon = "Experimentation",
            Events = { PatchShip.Event("darkness"), PatchShip.Event("no_fire_exit"), PatchShip.Event("outside_meta") },
        });
        // A breaker box for the darkness patch to turn off; onPowerSwitch calls are recorded to
        // show that power never comes back on.
        var breaker = new GameObject("Breaker").AddComponent<BreakerBox>();
        var switched = new List<bool>();
        ship.Rm.onPowerSwitch.AddListener(switched.Add);
        // Builds an entrance: entranceId 1 is a fire exit, isEntranceToBuilding true puts it
        // outside, and the exit point's x marks where a teleport lands.
        EntranceTeleport Door(int id, bool outside, float x)
        {
            var e = new GameObject("Entrance" + id).AddComponent<EntranceTeleport>();
            e.entranceId = id; e.isEntranceToBuilding = outside;
            e.exitPoint = new GameObject("Exit").transform;
            e.exitPoint.position = new Vector3(x, 0, 0);
            return e;
        }
        var main = Door(0, true, 5);
        var fireOutside = Door(1, true, 7);
        var fireInside = Door(1, false, 9);
        var bees = PatchShip.Enemy("Circuit bees", 10, typeof(RedLocustBees));
        // Power level 1 with an outside cap of 3 allows three bees, below MaxCount 5, so the
        // expected count of 3 comes from the cap.
        bees.MaxCount = 5; bees.PowerLevel = 1;
        ship.Level.OutsideEnemies.Add(new SpawnableEnemyWithRarity { enemyType = bees, rarity = 10 });
        ship.Rm.outsideAINodes = new[] { new GameObject("Node1"), new GameObject("Node2") };
        ship.Rm.currentMaxOutsidePower = 3;

        // Darkness turns the power off at the start for good, and a later switch-on is dropped.
        PatchShip.Call(ship.Rm, "SetPowerOffAtStart");
        Assert.False(breaker.isPowerOn);
        Assert.True(ship.Rm.powerOffPermanently);
        ship.Rm.SwitchPower(true);
        Assert.DoesNotContain(true, switched);

        // With no_fire_exit a fire door does nothing and the player stays at the origin, while the
        // main door still moves them to x 5.
        fireOutside.TeleportPlayer();
        Assert.Equal(Vector3.zero, ship.Me.transform.position);
        main.TeleportPlayer();
        Assert.Equal(new Vector3(5, 0, 0), ship.Me.transform.position);

        // The level-ready RPC plus one host loop step apply the deferred changes: the inside fire
        // door is destroyed, the outside one loses its exit point, and the main entrance is kept.
        ship.Rm.FinishGeneratingNewLevelClientRpc();
        HostLoop.Step();
        // Unity's overloaded == reports a destroyed object as null, which Assert.Null would not
        // see, so the check uses Assert.True.
        Assert.True(fireInside == null);
        Assert.Null(fireOutside.exitPoint);
        Assert.True(main.exitPoint != null);
        // outside_meta spawns bees at once, up to the outside cap, then disables further spawning
        // of them until Dispose undoes it.
        Assert.Equal(3, ship.Rm.SpawnedEnemies.Count(e => e is RedLocustBees));
        Assert.Equal(3, bees.numberSpawned);
        Assert.True(bees.spawningDisabled);

        ship.Dispose();
        Assert.False(bees.spawningDisabled);
    }
}

public class PatchShipTravelTests
{
    // Booted before a test method is compiled: its server and network types load only after the boot.
    public PatchShipTravelTests() => Game.Boot();

    [Fact]
    public void ShipStaysOnAWipeAndTravelsInstantly()
    {
        using var ship = new PatchShip();
        var m = ship.Host(new GameSettings { Moon = "Experimentation", InstantLanding = true, InstantTakeoff = true });
        // Out of ship phase, as when the ship has landed on a moon.
        ship.Sor.inShipPhase = false;

        // With instant landing, the door sequence finishes within 0.1 s of frames: doors enabled
        // and hangar open.
        ship.Sor.hangarDoorsClosed = true;
        ship.Sor.StartCoroutine((IEnumerator)PatchShip.Call(ship.Sor, "openingDoorsSequence"));
        Game.Frames(0.1f);
        Assert.True(ship.Sor.shipDoorsEnabled);
        Assert.False(ship.Sor.hangarDoorsClosed);

        // One connected player, all dead, then an automatic leave that is not for midnight: in a
        // match the ship stays, the dead flag clears and livingPlayers becomes 2.
        ship.Sor.connectedPlayersAmount = 1;
        ship.Sor.allPlayersDead = true;
        ship.Sor.ShipLeaveAutomatically(false);
        Assert.False(ship.Sor.shipIsLeaving);
        Assert.False(ship.Sor.allPlayersDead);
        Assert.Equal(2, ship.Sor.livingPlayers);

        // Midnight still sends the ship away, and instant takeoff completes the departure at once.
        ship.Sor.ShipLeaveAutomatically(true);
        // Ship phase comes back at once and the session is marked Finished.
        Assert.True(ship.Sor.inShipPhase);
        Assert.Equal(MatchPhase.Finished, m.Phase);
        // Set back by hand so it can be seen that ShipHasLeft, after the instant departure, does
        // not turn ship phase on again.
        ship.Sor.inShipPhase = false;
        ship.Sor.ShipHasLeft();
        Assert.False(ship.Sor.inShipPhase);
    }
}

public class PatchPlayerTests
{
    // Booted before a test method is compiled: its server and network types load only after the boot.
    public PatchPlayerTests() => Game.Boot();

    [Fact]
    public void SoloMicStaysMutedAndScrapKeepsItsOrigin()
    {
        using var ship = new PatchShip();
        ship.Host(new GameSettings { Moon = "Experimentation" });
        // A voice module in place for the solo-mic patch to mute.
        var voice = new GameObject("Voice").AddComponent<Dissonance.DissonanceComms>();
        ship.Sor.voiceChatModule = voice;
        // Spawned scrap with a factory flag and a value; the origin recorded when it is grabbed is
        // what ShipCounts later counts.
        GrabbableObject Item(bool inFactory, int value)
        {
            var go = new GameObject("Scrap");
            go.AddComponent<NetworkObject>().Spawn();
            var g = go.AddComponent<GrabbableObject>();
            g.itemProperties = new Item();
            g.itemProperties.isScrap = true;
            g.isInFactory = inFactory; g.scrapValue = value;
            return g;
        }
        var inside = Item(true, 30);
        var outside = Item(false, 20);

        // Update mutes the mic in the match, and the mute holds even when it is set to false.
        PatchShip.Call(ship.Sor, "Update");
        Assert.True(voice.IsMuted);
        voice.IsMuted = false;
        Assert.True(voice.IsMuted);

        // One item is grabbed locally and the other through the grab RPC, so both grab paths
        // record an origin.
        inside.GrabItemOnClient();
        PatchShip.Call(ship.Me, "GrabObjectClientRpc", new NetworkObjectReference(outside.NetworkObject));
        // The flags are rewritten so both items sit in the ship room looking alike; the count of
        // one per origin can only come from what was recorded at grab time.
        foreach (var g in new[] { inside, outside }) { g.isInFactory = false; g.isInShipRoom = true; g.isHeld = false; }
        Assert.Equal((1, 1), ItemOrigins.ShipCounts(ship.Sor));

        // Leaving the match clears InGame and releases the mute.
        ship.Dispose();
        Assert.False(GameDirector.InGame);
        Assert.False(voice.IsMuted);
    }
}

public class PatchFurnitureTests
{
    // Booted before a test method is compiled: its server and network types load only after the boot.
    public PatchFurnitureTests() => Game.Boot();

    /// <summary>
    /// The furniture layout file in the config directory; placing a piece writes to it.
    /// </summary>
    static string LayoutFile => Path.Combine(Game.ConfigDir, "mirilio.lcf.furniture.json");

    [Fact]
    public void FurnitureIsRememberedResetFromThePauseMenuAndFilteredOnSync()
    {
        using var ship = new PatchShip();
        // Layout mode hosts its own match, so there is no Host call; the IsLayout check confirms
        // the mode.
        Core.I.StartLayout();
        Assert.True(GameDirector.HostedMatch && Core.I.Match.IsLayout);
        Game.ShowsSoon("PREPARING SHIP");
        // The elevator moves to x 10 so the saved offset shows: placing at world x 12 stores pos x
        // 2 and wpos x 12.
        ship.Sor.elevatorTransform.position = new Vector3(10, 0, 0);
        var builder = ShipBuildModeManager.Instance;
        var piece = UnityEngine.Object.FindObjectOfType<PlaceableShipObject>();
        // A placeable with none of a real piece's data, which the unlockables sync must leave out.
        var broken = new GameObject("Broken").AddComponent<PlaceableShipObject>();
        var menu = UnityEngine.Object.FindObjectOfType<QuickMenuManager>();
        // The pause menu's invite-friends button is used as the reset button, and its label is
        // checked below.
        var button = menu.inviteFriendsTextAlpha.GetComponent<Button>();
        var label = button.GetComponentInChildren<TextMeshProUGUI>(true);

        PatchShip.Call(ship.Sor, "SyncShipUnlockablesServerRpc");
        Assert.Equal(new[] { piece }, ship.Sor.syncedShipObjects);
        Assert.Contains("excluded 1 invalid map/furniture object(s)", Game.Log.ToString());

        builder.PlaceShipObject(new Vector3(12, 0, 3), new Vector3(0, 90, 0), piece);
        var saved = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(LayoutFile))["Couch"];
        Assert.Equal(new[] { 2f, 0f, 3f }, saved["pos"].ToObject<float[]>());
        Assert.Equal(new[] { 12f, 0f, 3f }, saved["wpos"].ToObject<float[]>());
        // Resetting one piece removes its entry from the file.
        builder.ResetShipObjectToDefaultPosition(piece);
        Assert.DoesNotContain("Couch", File.ReadAllText(LayoutFile));

        builder.PlaceShipObject(new Vector3(12, 0, 3), new Vector3(0, 90, 0), piece);
        // A piece put in storage, to check that the reset takes it out again.
        ship.Sor.unlockablesList.unlockables[0].inStorage = true;
        menu.OpenQuickMenu();
        Assert.Equal("> Reset furniture", label.text);
        // The first click only asks for confirmation; the file survives until the second click
        // deletes it.
        button.onClick.Invoke();
        Assert.Equal("> Click again to reset", label.text);
        Assert.True(File.Exists(LayoutFile));
        button.onClick.Invoke();
        Assert.Equal("> Furniture reset", label.text);
        Assert.False(File.Exists(LayoutFile));
        Assert.False(ship.Sor.unlockablesList.unlockables[0].inStorage);
    }

    [Fact]
    public void EscapeClosesOnlyTheToolLayoutOverThePauseMenu()
    {
        Game.Boot(); // before Fresh: Fresh's own code loads websocket-sharp, which only the booted plug-in resolves
        Game.Fresh();
        // A bare quick menu with no match, so the settings UI opens over the pause menu.
        var menu = new GameObject("QuickMenu").AddComponent<QuickMenuManager>();
        try
        {
            menu.OpenQuickMenu();
            Core.I.Ui.ShowLcfSettings();
            Game.Frames(1f);
            Game.Click("TOOL LAYOUT");
            Game.ShowsSoon("DEFAULT LAYOUT");

            // The first Escape with a close request closes only the tool layout; the pause menu
            // stays open.
            Keyboard.Press(Key.Escape);
            menu.CloseQuickMenu();
            Assert.True(menu.isMenuOpen);
            HostLoop.Step();
            Game.Frames(0.5f);
            Assert.DoesNotContain("DEFAULT LAYOUT", Game.Screen());

            // With no editor open, Escape now closes the pause menu.
            Keyboard.Press(Key.Escape);
            menu.CloseQuickMenu();
            Assert.False(menu.isMenuOpen);
            Game.Frames(0.5f);
        }
        finally { UnityEngine.Object.Destroy(menu.gameObject); }
    }
}

public class PatchMenuTests
{
    // Booted before a test method is compiled: its server and network types load only after the boot.
    public PatchMenuTests() => Game.Boot();

    [Fact]
    public void MenuPatchesSkipTheIntrosAndBlockVanillaLobbies()
    {
        Game.Boot(); // before Fresh: Fresh's own code loads websocket-sharp, which only the booted plug-in resolves
        Game.Fresh();
        var go = new GameObject("Boot");
        try
        {
            // The settings component comes first so its Instance exists for the save-error check
            // below.
            go.AddComponent<IngamePlayerSettings>();
            var pre = go.AddComponent<PreInitSceneScript>();
            // With no save error the launch panels are skipped into online mode; after a save
            // error launchedOnline stays false.
            PatchShip.Call(pre, "SetLaunchPanelsEnabled");
            Assert.True(pre.launchedOnline);
            IngamePlayerSettings.Instance.encounteredErrorDuringSave = true;
            var afterError = go.AddComponent<PreInitSceneScript>();
            PatchShip.Call(afterError, "SetLaunchPanelsEnabled");
            Assert.False(afterError.launchedOnline);

            // The intro cinematics and the boot screen are off as soon as the component exists.
            var init = go.AddComponent<InitializeGame>();
            Assert.False(init.playColdOpenCinematic || init.playColdOpenCinematic2 || init.runBootUpScreen);

            var gnm = GameNetworkManager.Instance;
            gnm.firstTimeInMenu = true;
            // Running the menu's Start clears firstTimeInMenu.
            PatchShip.Call(World.Menu, "Start");
            Assert.False(gnm.firstTimeInMenu);

            // The ordinary server list is never requested.
            var lobbies = go.AddComponent<SteamLobbyManager>();
            lobbies.LoadServerList();
            Assert.False(lobbies.serverListRequested);

            // A real NetworkManager is in place, so the host and client starts would succeed if
            // the patches let them through.
            var net = go.AddComponent<NetworkManager>();
            NetworkManager.Singleton = net;
            // Every ordinary way to host or join is blocked, including a friend's lobby invite and
            // the menu's client start: no host, no client, no lobby, and a notice on screen.
            gnm.StartHost();
            gnm.StartClient(default);
            gnm.JoinLobby(default, default);
            PatchShip.Call(gnm, "SteamFriends_OnGameLobbyJoinRequested");
            World.Menu.StartAClient();
            Assert.False(net.IsHost || net.IsClient);
            Assert.Null(gnm.currentLobby);
            Game.ShowsSoon("normal games are disabled");

            // The director's own join (here as a spectator client) goes through.
            Core.I.Director.BeginSpectatorClient();
            // Only after the director starts its spectator client do the same join calls go
            // through.
            gnm.JoinLobby(default, default);
            gnm.StartClient(default);
            Assert.NotNull(gnm.currentLobby);
            Assert.True(net.IsClient);
        }
        finally
        {
            // Cleanup undoes every singleton the test set, so later tests start without this
            // lobby, settings component or NetworkManager.
            Core.I.Director.EndSpectatorClient();
            GameNetworkManager.Instance.currentLobby = null;
            UnityEngine.Object.Destroy(go);
            IngamePlayerSettings.Instance = null;
            NetworkManager.Singleton = null;
        }
    }
}
