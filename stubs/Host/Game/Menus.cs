// Stand-in for the host game's HUD, menus, terminal, boot and connection classes: plain state for the plug-in's code; not the real game.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Steamworks;
using Steamworks.Data;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using static System.Runtime.CompilerServices.MethodImplOptions;

public class HUDElement { public CanvasGroup canvasGroup; public float targetAlpha; }

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;
    public HUDElement Chat = new HUDElement();
    public List<string> ChatMessageHistory = new List<string>();
    public TextMeshProUGUI chatText, loadingText, spectatingPlayerText, typingIndicator;
    public TMP_InputField chatTextField;
    public GameObject HUDContainer;
    public Animator HUDAnimator, gameOverAnimator, gasHelmetAnimator;
    public Behaviour audioListenerLowPass;
    public AudioClip addToScrapTotalSFX, displayCollectedScrapSFX, finishAddingToTotalSFX, globalNotificationSFX, levelDecreaseSFX;
    public AudioClip levelIncreaseSFX, reachedQuotaSFX, scanSFX, shipAlarmHornSFX;
    public AudioClip[] warningSFX = new AudioClip[0];
    public HUDElement[] HUDElements = new HUDElement[0];

    void Awake() => Instance = this;

    // The game's input actions: the chat key (/) and Esc reach the HUD's handlers.
    [MethodImpl(NoInlining)]
    void Update()
    {
        var kb = Keyboard.current;
        if (kb.slashKey.wasPressedThisFrame) EnableChat_performed(new InputAction.CallbackContext(true));
        if (kb.escapeKey.wasPressedThisFrame) OpenMenu_performed(new InputAction.CallbackContext(true));
    }
    [MethodImpl(NoInlining)] void EnableChat_performed(InputAction.CallbackContext context) { }
    // Esc opens the living local player's pause menu, or closes it when open.
    [MethodImpl(NoInlining)]
    void OpenMenu_performed(InputAction.CallbackContext context)
    {
        var menu = GameNetworkManager.Instance?.localPlayerController?.quickMenuManager;
        if (menu == null || GameNetworkManager.Instance.localPlayerController.isPlayerDead) return;
        if (menu.isMenuOpen) menu.CloseQuickMenu(); else menu.OpenQuickMenu();
    }
    [MethodImpl(NoInlining)] void SubmitChat_performed(InputAction.CallbackContext context) { }

    // Appends the line to the history and shows the history in the chat text.
    [MethodImpl(NoInlining)]
    public void AddChatMessage(string chatMessage, string nameOfUserWhoTyped)
    {
        ChatMessageHistory.Add(string.IsNullOrEmpty(nameOfUserWhoTyped) ? chatMessage : nameOfUserWhoTyped + ": " + chatMessage);
        if (chatText != null) chatText.text = string.Join("\n", ChatMessageHistory);
    }
    public void ClearControlTips() { }
    // Shows the element at endAlpha at once (the stand-in does not fade).
    public void PingHUDElement(HUDElement element, float delay, float startAlpha = 1f, float endAlpha = 1f)
    {
        if (element == null) return;
        element.targetAlpha = endAlpha;
        if (element.canvasGroup != null) element.canvasGroup.alpha = endAlpha;
    }
    public void DisplayTip(string headerText, string bodyText, bool isWarning, bool useSave, string prefsKey) { }
    public void HideHUD(bool hide) { }
    public void RemoveSpectateUI() { }
    public void SetNearDepthOfFieldEnabled(bool enabled) { }
    public void UpdateBoxesSpectateUI() { }
    public void UpdateHealthUI(int health, bool hurtPlayer) { }
}

public class MenuManager : MonoBehaviour
{
    public bool isInitScene;
    public GameObject HostSettingsScreen, loadingScreen, menuButtons, menuNotification, serverListUIContainer;
    public TextMeshProUGUI menuNotificationText;
    public AudioSource MenuAudio;
    public AudioClip menuMusic, openMenuSound;
    [MethodImpl(NoInlining)] void Start() { }
    [MethodImpl(NoInlining)] public void ClickHostButton() { if (HostSettingsScreen != null) HostSettingsScreen.SetActive(true); }
    [MethodImpl(NoInlining)] public void StartAClient() { }
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
    public CanvasGroup inviteFriendsTextAlpha;
    // Stand-in: the panel shown while the menu is open.
    public GameObject menuContainer;
    [MethodImpl(NoInlining)] public void OpenQuickMenu() { isMenuOpen = true; if (menuContainer != null) menuContainer.SetActive(true); }
    [MethodImpl(NoInlining)] public void CloseQuickMenu() { isMenuOpen = false; if (menuContainer != null) menuContainer.SetActive(false); }
    [MethodImpl(NoInlining)] public void LeaveGameConfirm() => GameNetworkManager.Instance?.Disconnect();
}

public class Terminal : NetworkBehaviour
{
    public Item[] buyableItemsList = new Item[0];
    public BuyableVehicle[] buyableVehicles = new BuyableVehicle[0];
    public int groupCredits, numberOfItemsInDropship, startingCreditsAmount = 60;
    [MethodImpl(NoInlining)] void Start() => groupCredits = startingCreditsAmount;
    public void SyncGroupCreditsClientRpc(int newGroupCredits, int numItemsInShip)
    {
        groupCredits = newGroupCredits; numberOfItemsInDropship = numItemsInShip;
    }
}

public class TerminalAccessibleObject : NetworkBehaviour
{
    public bool isBigDoor, isDoorOpen, isPoweredOn = true, initializedValues;
    public string objectCode = "";
}

public class HostSettings
{
    public string lobbyName;
    public bool isLobbyPublic;
    public HostSettings(string name, bool isPublic) { lobbyName = name; isLobbyPublic = isPublic; }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
    public Lobby? currentLobby;
    public HostSettings lobbyHostSettings;
    public string currentSaveFileName = "", disconnectionReasonMessage = "";
    public bool disableSteam, disallowConnection, firstTimeInMenu = true;
    public int connectedPlayers, gameVersionNum = 1;
    public AudioClip buttonCancelSFX, buttonPressSFX, buttonSelectSFX, buttonTuneSFX;

    void Awake() => Instance = this;
    // Starts the netcode host: the ship scene loads on the next frame, as the game's own start takes a moment.
    [MethodImpl(NoInlining)] public void StartHost() => StartCoroutine(LoadShip(true));
    IEnumerator LoadShip(bool host) { yield return host ? null : new WaitForSecondsRealtime(1f); ShipScene.Load(this, host); }
    // Sets the connection data, then starts the netcode client (which never connects by itself).
    [MethodImpl(NoInlining)] public void StartClient(SteamId steamId) { SetConnectionDataBeforeConnecting(); NetworkManager.Singleton?.StartClient(); }
    // Entering the lobby connects to its host, whose ship scene arrives a second later: here the ship is
    // this process's own copy, as nothing of the host's game travels between processes.
    [MethodImpl(NoInlining)] public void JoinLobby(Lobby lobby, SteamId id) { currentLobby = lobby; StartCoroutine(LoadShip(false)); }
    // Leaving a game stops netcode and goes back to the main menu.
    [MethodImpl(NoInlining)]
    public void Disconnect()
    {
        currentLobby = null;
        if (SceneManager.GetActiveScene().name == "MainMenu") return;
        NetworkManager.Singleton?.Shutdown();
        SceneManager.LoadScene("MainMenu");
    }
    [MethodImpl(NoInlining)] void SetConnectionDataBeforeConnecting() { }
    [MethodImpl(NoInlining)] void ConnectionApproval(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response) { }
    [MethodImpl(NoInlining)] void Singleton_OnClientConnectedCallback(ulong clientId) => connectedPlayers++;
    [MethodImpl(NoInlining)] void Singleton_OnClientDisconnectCallback(ulong clientId) { if (connectedPlayers > 0) connectedPlayers--; }
    [MethodImpl(NoInlining)] void SteamFriends_OnGameLobbyJoinRequested() { }
}

public class SteamLobbyManager : MonoBehaviour
{
    // Stand-in: set when the lobby list is requested.
    public bool serverListRequested;
    [MethodImpl(NoInlining)] public void LoadServerList() => serverListRequested = true;
}

public class InitializeGame : MonoBehaviour
{
    public bool runBootUpScreen = true, playColdOpenCinematic = true, playColdOpenCinematic2 = true;
    [MethodImpl(NoInlining)] void Awake() { }
}

public class PreInitSceneScript : MonoBehaviour
{
    public bool launchedOnline;
    [MethodImpl(NoInlining)] void SetLaunchPanelsEnabled() { }
    public void ChooseLaunchOption(bool online) => launchedOnline = online;
}
