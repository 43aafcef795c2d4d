// Stand-in for the host game's ship scene ("SampleSceneRelay") that hosting or joining loads: the round's objects as plain
// state (the moons, the ship's tools, the local player and three empty seats, the HUD, the pause menu); no
// physics, no AI, no rendering; nothing moves or dies by itself. Not the real game.
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Steamworks;
using Steamworks.Data;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class ShipScene
{
    static readonly string[] Moons = { "Experimentation", "Assurance", "Vow", "Offense", "March", "Adamance", "Rend", "Dine", "Titan", "Artifice", "Embrion" };
    static readonly List<Object> Assets = new List<Object>();
    // Kept for the whole run, as the game's own clips are.
    static AudioClip[] _tracks;

    // Lobby ids as Steam's look: the lobby account type over a running number.
    static ulong _lastLobby = 0x0186000000000000;

    /// <summary>The game's part of hosting (a Steam lobby opens, netcode starts as host) or of joining a lobby (a
    /// connected client in the second seat): the ship scene replaces the menu, the local player is loaded.</summary>
    public static void Load(GameNetworkManager gnm, bool host = true)
    {
        foreach (var a in Assets) Object.DestroyImmediate(a);
        Assets.Clear();
        // Unity's LoadScene finishes loading on the next frame, but this stub scene manager
        // destroys the old root objects and raises sceneLoaded before it returns, so every object
        // built below already belongs to the new scene.
        SceneManager.LoadScene("SampleSceneRelay");
        var nm = NetworkManager.Singleton ?? new GameObject("NetworkManager").AddComponent<NetworkManager>();
        if (host)
        {
            // No Steam lobby is created: the id is only the next value of a local counter, whereas
            // a real lobby gets its id from Steam when it is made.
            gnm.currentLobby = new Lobby { Id = ++_lastLobby };
            nm.StartHost();
        }
        else
        {
            // In real Netcode a client is connected, and gets its client id from the server, only
            // after the server approves its connection; here it counts as connected client 1 as
            // soon as StartClient returns.
            nm.StartClient();
            nm.IsConnectedClient = true;
            nm.LocalClientId = 1;
        }

        var prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);
        _tracks ??= Enumerable.Range(1, 5).Select(i => new AudioClip { name = "Track " + i }).ToArray();
        var tools = new[]
        {
            Tool<Shovel>(prefabs, "Shovel", 1.2f), Tool<JetpackItem>(prefabs, "Jetpack", 1.5f),
            Tool<FlashlightItem>(prefabs, "Pro-flashlight"), Tool<FlashlightItem>(prefabs, "Flashlight"),
            Tool<KeyItem>(prefabs, "Key"), Tool<LockPicker>(prefabs, "Lockpicker"), Tool<StunGrenadeItem>(prefabs, "Stun grenade"),
            Tool<TetraChemicalItem>(prefabs, "TZP-Inhalant"), Tool<ExtensionLadderItem>(prefabs, "Extension ladder"),
            Tool<BoomboxItem>(prefabs, "Boombox"),
        };
        tools.Last().spawnPrefab.GetComponent<BoomboxItem>().musicAudios = _tracks;
        var gold = Tool<GrabbableObject>(prefabs, "Gold bar", 1.5f);
        gold.isScrap = gold.twoHanded = true;

        var sor = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        sor.elevatorTransform = new GameObject("HangarShip").transform;
        var weathers = new[] { LevelWeatherType.Rainy, LevelWeatherType.Stormy, LevelWeatherType.Foggy, LevelWeatherType.Flooded, LevelWeatherType.Eclipsed };
        sor.levels = Moons.Select(m => Asset(new SelectableLevel
        {
            PlanetName = m, sceneName = "Level" + m,
            randomWeathers = weathers.Select(w => new Unnamed_RandomWeather { weatherType = w }).ToArray(),
        })).ToArray();
        sor.currentLevel = sor.levels[0];
        sor.allItemsList.itemsList.AddRange(tools.Append(gold));
        var spawn = new GameObject("Spawn").transform;
        spawn.position = new Vector3(1, 0, 2);
        sor.playerSpawnPositions = new[] { spawn };
        sor.shipReverb = new Unnamed_ReverbPreset();
        sor.spectateCamera = new GameObject("SpectateCamera").AddComponent<Camera>();
        sor.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = "Couch" });
        var couch = new GameObject("Couch").AddComponent<PlaceableShipObject>();
        couch.parentObject = couch.gameObject;
        new GameObject("ShipBuildModeManager").AddComponent<ShipBuildModeManager>();
        new GameObject("RoundManager").AddComponent<RoundManager>().currentLevel = sor.currentLevel;
        new GameObject("TimeOfDay").AddComponent<TimeOfDay>().normalizedTimeOfDay = 0.1f;
        new GameObject("Terminal").AddComponent<Terminal>().buyableItemsList = tools;
        new GameObject("SoundManager").AddComponent<SoundManager>();
        var lever = new GameObject("Lever").AddComponent<StartMatchLever>();
        lever.leverAnimatorObject = lever.gameObject.AddComponent<Animator>();
        lever.triggerScript = lever.gameObject.AddComponent<InteractTrigger>();

        var hud = new GameObject("HUDManager").AddComponent<HUDManager>();
        hud.chatText = Child<TextMeshProUGUI>(hud.gameObject, "ChatText");
        hud.chatTextField = Child<TMP_InputField>(hud.gameObject, "ChatField");
        hud.gameOverAnimator = hud.gameObject.AddComponent<Animator>();
        hud.gasHelmetAnimator = Child<Animator>(hud.gameObject, "Helmet");
        hud.audioListenerLowPass = hud.gameObject.AddComponent<AudioListener>();

        // The pause menu: its panel shows while open; the invite line is the button the plug-in takes over.
        var menu = new GameObject("QuickMenu", typeof(RectTransform));
        menu.AddComponent<Canvas>();
        var pause = menu.AddComponent<QuickMenuManager>();
        pause.menuContainer = new GameObject("MenuContainer", typeof(RectTransform));
        pause.menuContainer.transform.SetParent(menu.transform, false);
        pause.menuContainer.SetActive(false);
        var invite = Child<Button>(pause.menuContainer, "InviteFriends").gameObject;
        pause.inviteFriendsTextAlpha = invite.AddComponent<CanvasGroup>();
        Child<TextMeshProUGUI>(invite, "Label").text = "> Invite friends";
        var quit = Child<Button>(pause.menuContainer, "Quit");
        quit.onClick.AddListener(pause.LeaveGameConfirm);
        Child<TextMeshProUGUI>(quit.gameObject, "Label").text = "> Quit";

        sor.allPlayerScripts = Enumerable.Range(0, 4).Select(i => Player((ulong)i, pause)).ToArray();
        sor.allPlayerObjects = sor.allPlayerScripts.Select(p => p.gameObject).ToArray();
        var me = sor.allPlayerScripts[nm.LocalClientId];
        me.playerSteamId = SteamClient.SteamId; me.playerUsername = SteamClient.Name; me.isPlayerControlled = true;
        sor.localPlayerController = gnm.localPlayerController = me;
        sor.fullyLoadedPlayers.Add(nm.LocalClientId);
    }

    // A player seat: empty until someone takes it.
    static PlayerControllerB Player(ulong client, QuickMenuManager pause)
    {
        var go = new GameObject("Player #" + client);
        go.AddComponent<NetworkObject>().OwnerClientId = client;
        var p = go.AddComponent<PlayerControllerB>();
        p.playerClientId = client; p.playerUsername = "Player #" + client;
        p.movementSpeed = 4.6f; p.jumpForce = 13f;
        p.gameplayCamera = Child<Camera>(go, "Camera");
        p.thisController = go.AddComponent<CharacterController>();
        p.helmetLight = Child<Light>(go, "Helmet");
        p.statusEffectAudio = go.AddComponent<AudioSource>();
        p.mapRadarDotAnimator = Child<Animator>(go, "Radar");
        p.playerBodyAnimator = go.AddComponent<Animator>();
        p.quickMenuManager = pause;
        p.spectateCameraPivot = Child<Transform>(go, "Pivot");
        return p;
    }

    static T Child<T>(GameObject parent, string name) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent.transform, false);
        return go.GetComponent<T>() ?? go.AddComponent<T>();
    }

    static T Asset<T>(T o) where T : Object { Assets.Add(o); return o; }

    static Item Tool<T>(GameObject holder, string name, float weight = 1f) where T : GrabbableObject
    {
        var item = Asset(new Item { itemName = name, weight = weight });
        var go = new GameObject(name);
        go.transform.SetParent(holder.transform, false);
        go.AddComponent<NetworkObject>();
        go.AddComponent<T>().itemProperties = item;
        item.spawnPrefab = go;
        return item;
    }
}
