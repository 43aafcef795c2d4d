// Stand-in for the host game's round, level, weather and time classes: plain state for the plug-in's code; not the real game.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using static System.Runtime.CompilerServices.MethodImplOptions;

// None is -1 so that a weather value indexes TimeOfDay.effects and "no weather" indexes nothing.
public enum LevelWeatherType { None = -1, Rainy, Stormy, Foggy, Flooded, Eclipsed }

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB localPlayerController;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public GameObject[] allPlayerObjects = new GameObject[0];
    public List<PlayerControllerB> OtherClients = new List<PlayerControllerB>();
    public List<ulong> fullyLoadedPlayers = new List<ulong>();
    public SelectableLevel[] levels = new SelectableLevel[0];
    public SelectableLevel currentLevel;
    public Transform[] playerSpawnPositions = new Transform[0];
    public Unnamed_ItemsList allItemsList = new Unnamed_ItemsList();
    public Unnamed_UnlockablesList unlockablesList = new Unnamed_UnlockablesList();
    public int collidersAndRoomMaskAndDefault = -1, connectedPlayersAmount, livingPlayers, overrideSeedNumber, randomMapSeed, thisClientPlayerId;
    public bool allPlayersDead, hangarDoorsClosed, inShipPhase = true, newGameIsLoading, overrideRandomSeed, overrideSpectateCamera;
    public bool shipDoorsEnabled, shipHasLanded, shipIsLeaving, travellingToNewLevel;
    public GameObject currentPlanetPrefab;
    public Transform elevatorTransform, shipAnimatorObject;
    public Animator outerSpaceSunAnimator, shipAnimator, shipDoorsAnimator;
    public Unnamed_ReverbPreset shipReverb;
    public Unnamed_ShipLights shipRoomLights;
    public Camera spectateCamera;
    public Dissonance.DissonanceComms voiceChatModule;
    // Stand-in: set when the first-day intro plays.
    public bool firstDayAnimationPlayed;

    void Awake() => Instance = this;
    [MethodImpl(NoInlining)] void Update() { }
    // The ship leaves orbit and lands: the doors open after the landing sequence.
    [MethodImpl(NoInlining)] public void StartGame() { inShipPhase = false; StartCoroutine(openingDoorsSequence()); }
    [MethodImpl(NoInlining)] public void ShipLeave() => shipIsLeaving = true;
    [MethodImpl(NoInlining)] public void ShipLeaveAutomatically(bool leavingOnMidnight) => ShipLeave();
    [MethodImpl(NoInlining)] public void ShipHasLeft() { shipIsLeaving = false; shipHasLanded = false; inShipPhase = true; }
    /// <summary>
    /// newGroupCreditsAmount is ignored here; the game's server RPC also updates the group's
    /// credits.
    /// </summary>
    [MethodImpl(NoInlining)] void ChangeLevelServerRpc(int levelID, int newGroupCreditsAmount) => ChangeLevel(levelID);
    [MethodImpl(NoInlining)] void OnClientConnect(ulong clientId) { }
    [MethodImpl(NoInlining)] void PlayFirstDayShipAnimation() => firstDayAnimationPlayed = true;
    [MethodImpl(NoInlining)] void SetPlanetsWeather() { }
    [MethodImpl(NoInlining)] IEnumerator OpenShipDoors() { shipDoorsEnabled = true; yield break; }
    [MethodImpl(NoInlining)] IEnumerator openingDoorsSequence() { yield return new WaitForSeconds(1f); yield return OpenShipDoors(); }
    [MethodImpl(NoInlining)] IEnumerator unloadSceneForAllPlayers() { yield break; }

    // Both bodies pass the ship's placeable objects through FindObjectsOfType, where a transpiler filters them.
    public PlaceableShipObject[] syncedShipObjects = new PlaceableShipObject[0];
    [MethodImpl(NoInlining)] void SyncShipUnlockablesServerRpc() => syncedShipObjects = FindObjectsOfType<PlaceableShipObject>();
    [MethodImpl(NoInlining)] void SyncShipUnlockablesClientRpc() => syncedShipObjects = FindObjectsOfType<PlaceableShipObject>();

    public void ChangeLevel(int levelID)
    {
        if (levelID < 0 || levelID >= levels.Length) return;
        currentLevel = levels[levelID];
        if (RoundManager.Instance != null) RoundManager.Instance.currentLevel = currentLevel;
    }
    public void ChangePlanet() { }
    /// <summary>
    /// onlyNewScrap is ignored here, so scrap kept from earlier days still counts; in the game,
    /// that flag leaves such scrap out.
    /// </summary>
    public int GetValueOfAllScrap(bool onlyScrapCollected, bool onlyNewScrap)
    {
        int total = 0;
        foreach (var g in FindObjectsOfType<GrabbableObject>())
            if (g.itemProperties != null && g.itemProperties.isScrap && !g.itemUsedUp && (!onlyScrapCollected || g.isInShipRoom)) total += g.scrapValue;
        return total;
    }
    public void ReturnUnlockableFromStorageServerRpc(int unlockableID)
    {
        var list = unlockablesList?.unlockables;
        if (list != null && unlockableID >= 0 && unlockableID < list.Count && list[unlockableID] != null) list[unlockableID].inStorage = false;
    }
    public void SetMagnetOn(bool on) { }
    public void SetPlayerObjectExtrapolate(bool enable) { }
    public void SetShipDoorsClosed(bool closed) => hangarDoorsClosed = closed;
    public void SetSpectateCameraToGameOverMode(bool enableGameOver, PlayerControllerB localPlayer) => overrideSpectateCamera = enableGameOver;
    public void SwitchCamera(Camera newCamera) { }
    public void SyncAlreadyHeldObjectsServerRpc(int joiningClientId) { }
    public void UpdatePlayerVoiceEffects() { }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public SelectableLevel currentLevel;
    public System.Random AnomalyRandom = new System.Random();
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public Unnamed_EnemyVent[] allEnemyVents = new Unnamed_EnemyVent[0];
    public GameObject[] outsideAINodes = new GameObject[0];
    public UnityEvent<bool> onPowerSwitch = new UnityEvent<bool>();
    public bool dungeonCompletedGenerating, powerOffPermanently;
    public int enemyRushIndex = -1, minEnemiesToSpawn, minOutsideEnemiesToSpawn;
    public float currentEnemyPower, currentMaxInsidePower, currentMaxOutsidePower;
    public Component indoorFog;
    // Stand-in: the scrap items the last SpawnScrapInLevel picked, and whether it rolled a single item day.
    public List<Item> spawnedScrapItems = new List<Item>();
    public bool singleItemDay;

    void Awake() => Instance = this;

    // The stand-in has no dungeon to build: the level is ready at once.
    public void GenerateNewLevelClientRpc(int seed, int levelId)
    {
        AnomalyRandom = new System.Random(seed);
        dungeonCompletedGenerating = true;
    }
    [MethodImpl(NoInlining)] public void FinishGeneratingNewLevelClientRpc() { }
    // Gives the vent an enabled inside enemy, drawn by rarity.
    [MethodImpl(NoInlining)]
    void AssignRandomEnemyToVent(Unnamed_EnemyVent vent, float spawnTime)
    {
        // spawnTime is ignored here, and the vent keeps only the enemy type, null when nothing can
        // spawn; the game's version also stores the spawn time and marks the vent occupied.
        var pool = currentLevel == null ? new List<SpawnableEnemyWithRarity>()
            : currentLevel.Enemies.FindAll(e => e.enemyType != null && !e.enemyType.spawningDisabled && e.rarity > 0);
        if (vent != null) vent.enemyType = Pick(pool.ConvertAll(e => e.rarity)) is int i and >= 0 ? pool[i].enemyType : null;
    }
    [MethodImpl(NoInlining)] void PlotOutEnemiesForNextHour() { }
    // Takes the day's power budgets from the level.
    [MethodImpl(NoInlining)]
    public void RefreshEnemiesList()
    {
        if (currentLevel == null) return;
        currentMaxInsidePower = currentLevel.maxEnemyPowerCount;
        currentMaxOutsidePower = currentLevel.maxOutsideEnemyPowerCount;
    }
    [MethodImpl(NoInlining)] void RefreshEnemyVents() { }
    [MethodImpl(NoInlining)] void SetPowerOffAtStart() { }
    [MethodImpl(NoInlining)] void SpawnEnemiesOutside() { }
    // Rolls the single item day (a 0..500 draw of 20 or less) and draws ten items from the moon's scrap by rarity.
    [MethodImpl(NoInlining)]
    void SpawnScrapInLevel()
    {
        spawnedScrapItems.Clear();
        singleItemDay = AnomalyRandom.Next(0, 500) <= 20;
        var pool = currentLevel != null ? currentLevel.spawnableScrap : new List<SpawnableItemWithRarity>();
        int first = Pick(pool.ConvertAll(e => e.rarity));
        // Ten is a fixed count here, and the items are only listed, never spawned; the game takes
        // the count from the level's scrap range and spawns each item with a value.
        for (int n = 0; n < 10 && first >= 0; n++)
            spawnedScrapItems.Add(pool[singleItemDay ? first : Pick(pool.ConvertAll(e => e.rarity))].spawnableItem);
    }

    int Pick(List<int> weights)
    {
        int total = 0;
        foreach (var w in weights) total += w;
        if (total <= 0) return -1;
        int roll = AnomalyRandom.Next(0, total);
        for (int i = 0; i < weights.Count; i++) { roll -= weights[i]; if (roll < 0) return i; }
        return -1;
    }
    [MethodImpl(NoInlining)] public void SwitchPower(bool on) => onPowerSwitch?.Invoke(on);
    /// <summary>
    /// An empty body here; in the game, this RPC sets each spawned item's scrap value on the
    /// clients.
    /// </summary>
    [MethodImpl(NoInlining)] public void SyncScrapValuesClientRpc(NetworkObjectReference[] spawnedScrap, int[] allScrapValue) { }

    [MethodImpl(NoInlining)]
    public void SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType)
    {
        var enemies = currentLevel != null ? currentLevel.Enemies : null;
        if (enemyType == null && enemies != null && enemyNumber >= 0 && enemyNumber < enemies.Count) enemyType = enemies[enemyNumber].enemyType;
        if (enemyType == null || enemyType.enemyPrefab == null) return;
        // A plain Instantiate with no network spawn here; the game also spawns the enemy's
        // NetworkObject so that clients receive it.
        var spawned = Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        var ai = spawned.GetComponent<EnemyAI>();
        if (ai != null) SpawnedEnemies.Add(ai);
        enemyType.numberSpawned++;
    }

    // A point around the position within the radius, drawn from the given generator (no navigation mesh here).
    public Vector3 GetRandomNavMeshPositionInBoxPredictable(Vector3 pos, float radius, NavMeshHit navHit, System.Random randomSeed, int layerMask)
    {
        // navHit and layerMask are ignored, and the point is never checked against a mesh, while
        // the game samples the navigation mesh for a reachable spot; a null generator returns pos
        // unchanged.
        if (randomSeed == null) return pos;
        float x = (float)(randomSeed.NextDouble() * 2 - 1) * radius, z = (float)(randomSeed.NextDouble() * 2 - 1) * radius;
        return pos + new Vector3(x, 0f, z);
    }
    public void TurnBreakerSwitchesOff()
    {
        foreach (var box in FindObjectsOfType<BreakerBox>()) box.isPowerOn = false;
    }
    public void TurnOnAllLights(bool on) { }
}

public class SelectableLevel : ScriptableObject
{
    public string PlanetName = "", sceneName = "";
    public bool overrideWeather, planetHasTime = true, spawnEnemiesAndScrap = true;
    public LevelWeatherType currentWeather = LevelWeatherType.None;
    public Unnamed_RandomWeather[] randomWeathers = new Unnamed_RandomWeather[0];
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>(), OutsideEnemies = new List<SpawnableEnemyWithRarity>(), DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableItemWithRarity> spawnableScrap = new List<SpawnableItemWithRarity>();
    public int maxEnemyPowerCount, maxOutsideEnemyPowerCount, maxDaytimeEnemyPowerCount;
}

public class SpawnableEnemyWithRarity { public EnemyType enemyType; public int rarity; }
public class SpawnableItemWithRarity { public Item spawnableItem; public int rarity; }
public class Unnamed_RandomWeather { public LevelWeatherType weatherType; }
public class Unnamed_WeatherEffect { public bool effectEnabled; public GameObject effectPermanentObject; }
public class Unnamed_EnemyVent : MonoBehaviour { public EnemyType enemyType; }

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance;
    public bool currentDayTimeStarted, insideLighting, movingGlobalTimeForward;
    public LevelWeatherType currentLevelWeather = LevelWeatherType.None;
    public float currentWeatherVariable, normalizedTimeOfDay;
    public int numberOfHours = 18;
    public Unnamed_WeatherEffect[] effects = new Unnamed_WeatherEffect[0];
    public Light sunDirect;
    public float meteorShowerAtTime = -1f;

    void Awake() => Instance = this;
    [MethodImpl(NoInlining)] void DecideRandomDayEvents() { }
    [MethodImpl(NoInlining)] public void VoteShipToLeaveEarly() { }
    public void DisableAllWeather(bool deactivateObjects)
    {
        foreach (var e in effects)
        {
            if (e == null) continue;
            e.effectEnabled = false;
            if (deactivateObjects && e.effectPermanentObject != null) e.effectPermanentObject.SetActive(false);
        }
    }
}

public class BreakerBox : NetworkBehaviour { public bool isPowerOn = true; }
public class InteractTrigger : NetworkBehaviour { public bool interactable = true; }

public class StartMatchLever : NetworkBehaviour
{
    public Animator leverAnimatorObject;
    public bool leverHasBeenPulled;
    public InteractTrigger triggerScript;
    [MethodImpl(NoInlining)] public void LeverAnimation() { }
    [MethodImpl(NoInlining)] public void PullLever() => leverHasBeenPulled = true;
}
