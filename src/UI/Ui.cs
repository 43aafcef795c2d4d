/*
 * Builds and runs one overlay canvas for the mod. It holds the HUD, a layer of full-screen screens
 * (lobby, room, party result, setup, result, waiting, versus reveal, loading), free-floating
 * panels, and overlay widgets such as the banner, alerts, notice, spectate line and toasts. Build
 * runs once, from Start or lazily from a public show method; after that, Update ticks every screen
 * and panel each frame, creates an EventSystem when input is needed, and frees the cursor while
 * the result or a cancellable loading screen is up. Show and CrossfadeTo track the one active
 * screen in _current. Coroutines for fades, alerts and toasts share that field and the slot lists,
 * and check or clean them up as they finish.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using LCF.Game;
using LCF.Net;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace LCF.UI;

public class Ui : MonoBehaviour
{
    /// <summary>
    /// Canvas root created in BuildInner; it is null until the build has run.
    /// </summary>
    public RectTransform Root { get; private set; }

    /// <summary>
    /// Parent of every full-screen screen, including the waiting, versus and loading screens built
    /// here; Show and CrossfadeTo turn off its other children.
    /// </summary>
    private RectTransform _screens;
    /// <summary>
    /// Layer above the screens for the banner, alerts, notice, spectate line and toasts;
    /// HideOverTerminal fades it together with the HUD.
    /// </summary>
    private RectTransform _overlay;
    private ProtectionIndicator _protection;
    private MatchStatusIndicator _matchStatus;
    public MatchInfoPanel MatchInfo;
    public SpectateTargetsPanel SpectateTargets;
    public SeedRerollPanel SeedReroll;
    public DailyResultPanel DailyResult;
    public LobbyScreen Lobby { get; private set; }
    public RoomScreen Room { get; private set; }
    public PartyResultScreen PartyResult { get; private set; }
    public SetupScreen Setup { get; private set; }
    public ResultScreen Result { get; private set; }
    public Hud Hud { get; private set; }
    public AugmentScreen Augments { get; private set; }
    public RankedQueueBanner RankedQueue { get; private set; }
    /// <summary>
    /// Screen last passed to Show or CrossfadeTo, or null after CloseAll. It can stay set while its
    /// object is inactive (FadeOutThen deactivates without clearing it), so ScreenOpen also checks
    /// activeSelf.
    /// </summary>
    private GameObject _current;

    public bool ScreenOpen => _current != null && _current.activeSelf;
    /// <summary>
    /// True only when the lobby is the current, active screen and is showing the given mode.
    /// </summary>
    public bool LobbyOpen(LobbyScreen.Mode mode)
        => Lobby != null && ScreenOpen && _current == Lobby.Root.gameObject && Lobby.Current == mode;
    /// <summary>
    /// Reads the result root's own active flag rather than _current, so it also holds if the result
    /// was shown without becoming current.
    /// </summary>
    public bool ResultOpen => Result != null && Result.Root.gameObject.activeSelf;
    public bool VersusOpen => _versus != null && _versus.activeSelf;

    private GameObject _waiting, _versus, _loading;
    private TextMeshProUGUI _waitingTitle, _waitingCode, _waitingInfo;
    private TextMeshProUGUI _loadingTitle, _loadingInfo, _loadingStatus;
    /// <summary>
    /// Realtime timestamp taken when the waiting screen opens; Update subtracts it to show elapsed
    /// seconds.
    /// </summary>
    private float _waitingSince;
    /// <summary>
    /// Room options summary shown above the elapsed line; null drops that line.
    /// </summary>
    private string _waitingOptions;
    private Button _waitingCancel;

    private bool _built;
    private RectTransform _hudRoot;
    /// <summary>
    /// Last hide state applied by HideOverTerminal, so layer alphas are written only when it
    /// changes.
    /// </summary>
    private bool _terminalHidden;

    /// <summary>
    /// Scene-name check that many flows branch on: room, lobby and cursor handling differ inside
    /// and outside the main menu.
    /// </summary>
    static bool InMainMenu => SceneManager.GetActiveScene().name == "MainMenu";

    void Start()
    {
        // Public methods also call Build, so the UI can be created before Start if one of them
        // runs first.
        Build();
    }

    void OnDestroy()
    {
        // Pairs with the RemoteIcons.Tick call in Update.
        RemoteIcons.Stop(this);
    }

    private void Build()
    {
        // The flag is set before the attempt, so a build that throws is logged once and not
        // retried on later calls.
        if (_built) return;
        _built = true;
        try { BuildInner(); }
        catch (Exception e) { Plugin.Log.LogError($"LCF UI build failed: {e}"); }
    }

    private void BuildInner()
    {
        // The font is prepared before any label is created below.
        UiKit.EnsureFont();
        var canvasGo = new GameObject("LCF.Canvas", typeof(RectTransform));
        canvasGo.transform.SetParent(transform, false);
        var canvasComponent = canvasGo.AddComponent<Canvas>();
        canvasComponent.renderMode = RenderMode.ScreenSpaceOverlay;
        // An overlay canvas with a higher sorting order draws above ones with lower order.
        canvasComponent.sortingOrder = 900;
        var scaler = canvasGo.AddComponent<CanvasScaler>();
        // Layout values passed to UiKit.At are in 1920x1080 reference pixels; at 2560x1440 both
        // axes scale by 1.333, so a 700-wide card becomes about 933 screen pixels.
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        scaler.matchWidthOrHeight = 0.5f;
        // Without a raycaster on the canvas, buttons and click targets on it would not receive
        // pointer events.
        canvasGo.AddComponent<GraphicRaycaster>();

        Root = (RectTransform)canvasGo.transform;
        // Sibling order sets draw order: HUD at the bottom, then screens, then overlay, then the
        // panels and indicators added to Root afterwards.
        _hudRoot = UiKit.Fill(UiKit.Rect("Hud", Root));
        Hud = new Hud(_hudRoot);
        _screens = UiKit.Fill(UiKit.Rect("Screens", Root));
        _overlay = UiKit.Fill(UiKit.Rect("Overlay", Root));

        Lobby = new LobbyScreen(UiKit.Fill(UiKit.Rect("Lobby", _screens)), this);
        Room = new RoomScreen(UiKit.Fill(UiKit.Rect("Room", _screens)), this);
        PartyResult = new PartyResultScreen(UiKit.Fill(UiKit.Rect("PartyResult", _screens)), this);
        Setup = new SetupScreen(UiKit.Fill(UiKit.Rect("Setup", _screens)), this);
        Result = new ResultScreen(UiKit.Fill(UiKit.Rect("Result", _screens)), this);
        BuildWaiting();
        BuildVersusShell();
        BuildLoading();
        BuildBanner();
        MatchInfo = new MatchInfoPanel(UiKit.Fill(UiKit.Rect("MatchInfo", Root)));
        SpectateTargets = new SpectateTargetsPanel(UiKit.Fill(UiKit.Rect("SpectateTargets", Root)));
        SeedReroll = new SeedRerollPanel(UiKit.Fill(UiKit.Rect("SeedReroll", Root)));
        DailyResult = new DailyResultPanel(UiKit.Fill(UiKit.Rect("DailyResult", Root)));
        Augments = new AugmentScreen(UiKit.Fill(UiKit.Rect("Augments", Root)), this);
        RankedQueue = new RankedQueueBanner(UiKit.Rect("RankedQueue", Root));
        _protection = new ProtectionIndicator(Root);
        _matchStatus = new MatchStatusIndicator(Root);

        // Every child of the screens layer, including waiting, versus and loading, starts hidden
        // until something shows it.
        foreach (RectTransform child in _screens)
            child.gameObject.SetActive(false);
    }

    void Update()
    {
        // Nothing is ticked until Build has run.
        if (!_built) return;
        var core = Core.I;
        RemoteIcons.Tick();
        // MenuHook is ticked only in the main menu scene, and only once a menu manager that is not
        // the init-scene one is found.
        if (InMainMenu && FindMenuManager()) MenuHook.Tick(_mm, this);
        Hud.Update(core.Match);
        // Escape closes the versus profile popup only when no dropdown has claimed Escape.
        if (VersusOpen && (_versusProfile?.Visible ?? false) && !Dropdown.OwnsEsc
            && Keyboard.current?.escapeKey.wasPressedThisFrame == true)
            _versusProfile.Hide();
        // Outside the main menu, the settings shortcut closes once the quick menu is no longer
        // open; a null anywhere in the chain counts as closed, because the test is "!= true".
        if (Lobby.SettingsShortcutOpen && !InMainMenu
            && GameNetworkManager.Instance?.localPlayerController?.quickMenuManager?.isMenuOpen != true)
            Lobby.CloseLcfSettings();
        Lobby.Tick();
        Room.Tick();
        Setup.Tick();
        MatchInfo?.Tick();
        SpectateTargets?.Tick();
        SeedReroll?.Tick();
        Result?.Tick();
        PartyResult?.Tick();
        DailyResult?.Tick();
        Augments?.Tick();
        RankedQueue?.Tick(core.RankedQueued, core.RankedSwitching);
        _protection?.Tick();
        _matchStatus?.Tick();
        HideOverTerminal();
        if (_waiting.activeSelf)
        {
            // Whole seconds only: 12.7 s waited shows as "Elapsed 12s".
            float waited = Mathf.FloorToInt(Time.realtimeSinceStartup - _waitingSince);
            _waitingInfo.text = (_waitingOptions != null ? _waitingOptions + "\n" : "") + $"Elapsed {waited}s";
        }
        // An EventSystem is created only when something interactive is up and none exists. It uses
        // the Input System UI module and is parented here, so it is destroyed with this object.
        if (ScreenOpen || (Augments?.Visible ?? false) || (core.RankedQueued && Cursor.lockState == CursorLockMode.None))
            if (EventSystem.current == null)
            {
                var esGo = new GameObject("LCF.EventSystem", typeof(EventSystem), typeof(InputSystemUIInputModule));
                esGo.transform.SetParent(transform, false);
            }
        // This runs every frame outside the main menu while the result or a cancellable loading
        // screen is shown, so the cursor stays free even if the game locks it again.
        if ((ResultOpen || LoadingCancelShown) && !InMainMenu)
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }

    // Fade the HUD and overlay layers out while the local player is using the
    // terminal, and back in once they leave it.
    void HideOverTerminal()
    {
        var local = GameNetworkManager.Instance?.localPlayerController;
        bool hide = !InMainMenu && local != null && local.inTerminalMenu;
        // Alphas are written only on a state change; raycast blocking on the layers is left as it
        // is.
        if (hide == _terminalHidden) return;
        _terminalHidden = hide;
        foreach (var layer in new[] { _hudRoot, _overlay })
            if (layer != null) UiKit.Group(layer).alpha = hide ? 0f : 1f;
    }

    private MenuManager _mm;
    private RectTransform _versusRoot;
    private ProfilePopup _versusProfile;
    private Button _loadingCancel;
    private Action _loadingCancelAction;

    private bool FindMenuManager()
    {
        // The lookup is cached and repeated only while the cached reference is null, which
        // includes after the manager is destroyed.
        if (_mm == null) _mm = FindObjectOfType<MenuManager>();
        // A manager flagged as the init scene's does not count as found.
        return _mm != null && !_mm.isInitScene;
    }

    // ============ screen registry ============

    private void Show(GameObject screen)
    {
        // Build ensures the layers exist even if Show runs before Start.
        Build();
        // Leaving the versus screen hides its profile popup.
        if (screen != _versus) _versusProfile?.Hide();
        // Leaving the lobby cancels any open settings page there.
        if (screen != Lobby.Root.gameObject) Lobby.CancelLcfSettings();
        // Instant switch: all other screens go off right away, unlike CrossfadeTo, which waits for
        // its fade to finish.
        foreach (Transform child in _screens)
            if (child.gameObject != screen) child.gameObject.SetActive(false);
        _current = screen;
        if (screen != null)
        {
            screen.SetActive(true);
            screen.transform.SetAsLastSibling();
            // The group and scale are reset because an earlier fade or tween may have left the
            // screen transparent, non-blocking or scaled.
            var g = UiKit.Group(screen.transform);
            g.alpha = 1f;
            g.interactable = true;
            g.blocksRaycasts = true;
            screen.transform.localScale = Vector3.one;
        }
    }

    /// <summary>
    /// Hides every screen and clears _current; overlay widgets and panels are not touched.
    /// </summary>
    public void CloseAll() => Show(null);

    public bool IsCurrent(GameObject screen) => screen != null && _current == screen;

    /// <summary>
    /// Fades the new screen in over the ones still active; they are deactivated only when the fade
    /// ends.
    /// </summary>
    public void CrossfadeTo(GameObject screen, float duration = 0.45f)
    {
        Build();
        if (screen != _versus) _versusProfile?.Hide();
        if (screen != Lobby.Root.gameObject) Lobby.CancelLcfSettings();
        // A null target behaves like CloseAll.
        if (screen == null) { CloseAll(); return; }
        // Asking again for the screen already shown does not restart the fade.
        if (_current == screen && screen.activeSelf) return;
        _current = screen;
        screen.SetActive(true);
        screen.transform.SetAsLastSibling();
        screen.transform.localScale = Vector3.one;
        var group = UiKit.Group(screen.transform);
        // Starts fully transparent but already interactive, so it accepts clicks during the
        // fade-in.
        group.alpha = 0f;
        group.interactable = true;
        group.blocksRaycasts = true;
        StartCoroutine(CrossfadeRoutine(screen, group, duration));
    }

    private IEnumerator CrossfadeRoutine(GameObject screen, CanvasGroup group, float duration)
    {
        yield return Tween.Run(duration, k => group.alpha = k, Ease.OutCubic);
        // Forces an exact final alpha after the eased tween.
        group.alpha = 1f;
        // If another screen became current during the fade, its siblings are left alone so the
        // newer switch decides what stays visible.
        if (_current != screen) yield break;
        foreach (Transform child in _screens)
            if (child.gameObject != screen) child.gameObject.SetActive(false);
    }

    public void ShowLobby(LobbyScreen.Mode mode)
    {
        Build();
        if (Lobby == null) return;
        // While the player is in a room, the room screen replaces any requested lobby mode.
        if (Room != null && Room.InRoom) { ShowRoom(); return; }
        // When the network is not ready, the lobby still opens, but with a warning toast; Title
        // mode skips the warning.
        if (!Core.I.Net.Ready && mode != LobbyScreen.Mode.Title)
            Toast(Core.I.Net.LastError != null ? "Not connected: " + Core.I.Net.LastError : "Connecting to LCF server...", UiKit.Bad);
        Show(Lobby.Root.gameObject);
        Lobby.OnShow(mode);
    }

    public void ShowRoom()
    {
        Build();
        // The room screen exists only in the main menu.
        if (Room == null || !InMainMenu) return;
        // An open settings shortcut page in the lobby is not pulled away.
        if (Lobby.SettingsShortcutOpen && IsCurrent(Lobby.Root.gameObject)) return;
        // A party result that is already playing is not interrupted.
        if (PartyResult != null && IsCurrent(PartyResult.Root.gameObject))
            return;
        // A pending party result is shown before the room. It is read into a local first, then
        // played after Show.
        if (PartyResult?.Pending != null)
        {
            var pending = PartyResult.Pending;
            Show(PartyResult.Root.gameObject);
            PartyResult.Play(pending);
            return;
        }
        // With no room to show, the current screen is left as it is.
        if (!Room.InRoom) return;
        if (!IsCurrent(Room.Root.gameObject))
        {
            Show(Room.Root.gameObject);
        }
    }

    public void ClosePartyResult()
    {
        // Back to the room if the player is still in one, otherwise to the lobby.
        if (Room != null && Room.InRoom) Show(Room.Root.gameObject);
        else ShowLobby();
    }

    public void ShowLobby()
    {
        // Outside the main menu there is no lobby to return to, so all screens close instead.
        if (!InMainMenu) { CloseAll(); return; }
        if (Room != null && Room.InRoom) { ShowRoom(); return; }
        Build();
        if (Lobby == null) return;
        Show(Lobby.Root.gameObject);
        // Resume is used rather than OnShow, so no mode is chosen here.
        Lobby.Resume();
    }

    /// Rating or crew data changed while the lobby/profile page is open.
    public void OnProfileChanged()
    {
        Lobby?.RefreshProfile();
    }

    public void RefreshOpenProfile(Profile profile)
    {
        // The same profile is pushed to each place that may be displaying it: lobby, match info
        // and the versus popup.
        Lobby?.RefreshOpenProfile(profile);
        MatchInfo?.RefreshProfile(profile);
        _versusProfile?.Refresh(profile);
    }

    // ---- in-game settings page ----

    public void ShowLcfSettings()
    {
        Build();
        // No-op if the lobby is already showing its settings page.
        if (IsCurrent(Lobby.Root.gameObject) && Lobby.LcfSettingsPageOpen) return;
        var match = Core.I.Match;
        // Whether match info was open, and which match was active, are captured so the close
        // callback can restore the panel.
        bool fromMatchInfo = MatchInfo?.Visible ?? false;
        MatchInfo?.Hide();
        Show(Lobby.Root.gameObject);
        Lobby.OpenLcfSettings(() =>
        {
            // If the player has already moved to another screen, closing the settings leaves that
            // screen alone.
            if (!IsCurrent(Lobby.Root.gameObject))
                return;
            if (InMainMenu)
                ShowLobby();
            else
            {
                CloseAll();
                // Match info reopens only for the same match, and only while the quick menu is
                // still open.
                if (fromMatchInfo && Core.I.Match == match
                    && GameNetworkManager.Instance?.localPlayerController?.quickMenuManager?.isMenuOpen == true)
                    MatchInfo?.Show();
            }
        });
    }

    // ============ waiting ============

    private void BuildWaiting()
    {
        var go = UiKit.Fill(UiKit.Rect("Waiting", _screens));
        UiKit.Backdrop(go);
        var card = UiKit.Card(go, "LCF  //  Matchmaking", 760, 460);
        _waitingTitle = UiKit.Label(card, "WAITING FOR OPPONENT", 44, UiKit.Text);
        UiKit.At(_waitingTitle.rectTransform, .5f, 1f, 0, -40, 700, 60); _waitingTitle.fontStyle = FontStyles.Bold;
        _waitingCode = UiKit.Label(card, "", 96, UiKit.Accent);
        UiKit.At(_waitingCode.rectTransform, .5f, .5f, 0, 40, 700, 130); _waitingCode.characterSpacing = 18;
        _waitingInfo = UiKit.Label(card, "", 26, UiKit.Muted);
        UiKit.At(_waitingInfo.rectTransform, .5f, .5f, 0, -64, 700, 70);
        var spin = UiKit.Box(card, UiKit.Accent, "Spinner", false);
        UiKit.At(spin.rectTransform, .5f, .5f, 0, -122, 22, 22);
        spin.gameObject.AddComponent<Spin>();
        // The cancel button's label and visibility are set per wait kind in ShowWaiting.
        _waitingCancel = UiKit.Btn(card, "[Cancel]", CancelWaiting, UiKit.Bad);
        UiKit.At(_waitingCancel.GetComponent<RectTransform>(), .5f, 0, 0, 36, 280, 66);
        _waiting = go.gameObject;
    }

    private void CancelWaiting()
    {
        // Cancel is ignored while a ranked switch is in progress.
        if (Core.I.RankedSwitching) return;
        var match = Core.I.Match;
        if (match != null)
        {
            // Inside a match, cancel does something only in an undecided party game where the
            // local player is spectating, eliminated or finished; in any other case it is a no-op.
            if (!match.IsParty || match.Decided || !(match.IsSpectator || match.Eliminated || match.Phase == MatchPhase.Finished)) return;
            SoundFx.Cancel();
            Core.I.QuitPartyGame(match);
            ShowLobby();
            return;
        }
        SoundFx.Cancel();
        // With no match, a leave message goes to the server; the waiting screen is not closed
        // here.
        Core.I.Net.Send(new { t = "leave" });
    }

    public void ShowWaiting(string code, string kind, RoomOptions options = null)
    {
        // Ranked waits never show this screen: the queue flag is set, and Update passes it to the
        // ranked queue banner instead.
        if (kind == "ranked")
        {
            Core.I.SetRankedQueued();
            return;
        }
        Show(_waiting);
        // For a result wait, cancel appears only in party matches, where it leads back to the
        // room.
        _waitingCancel.gameObject.SetActive(kind != "result" || Core.I.Match?.IsParty == true);
        UiKit.SetLabel(_waitingCancel, kind == "result" ? "[Back to room]" : "[Cancel]");
        // Restarts the elapsed counter for this wait.
        _waitingSince = Time.realtimeSinceStartup;
        _waitingOptions = options?.Summary;
        if (kind == "result")
        {
            _waitingTitle.text = Core.I.Match?.IsParty == true
                ? "WAITING FOR THE OTHER PLAYERS" : "WAITING FOR OPPONENT TO FINISH";
            // While waiting on others to finish, the large line shows the player's own score.
            _waitingCode.text = Core.I.Match != null ? UiKit.Money(Core.I.Match.MyScore) : "";
            _waitingCode.fontSize = 72;
        }
        else if (kind == "quick")
        {
            _waitingTitle.text = "SEARCHING QUICK PLAY";
            _waitingCode.text = "ANY OPPONENT  -  UNRATED";
            _waitingCode.fontSize = 48;
        }
        else if (kind == "ranked")
        {
            _waitingTitle.text = "SEARCHING RANKED MATCH";
            _waitingCode.text = Core.I.Net.Me != null ? Core.I.Net.Me.TrText : "";
            _waitingCode.fontSize = 48;
        }
        else
        {
            _waitingTitle.text = kind == "private"
                ? "PRIVATE ROOM  -  SHARE THIS CODE"
                : "PUBLIC ROOM  -  WAITING";
            // Streamer mode masks the room code.
            _waitingCode.text = Plugin.StreamerMode?.Value == true ? "????" : code;
            _waitingCode.fontSize = 96;
        }
    }

    // ============ VS reveal ============

    private void BuildVersusShell()
    {
        // An empty container that ShowVersus clears and refills for each reveal.
        _versusRoot = UiKit.Fill(UiKit.Rect("Versus", _screens));
        _versus = _versusRoot.gameObject;
    }

    public void ShowVersus(MatchSession m, float seconds)
    {
        Show(_versus);
        // Removes the previous reveal's widgets before the routine builds new ones.
        UiKit.Clear(_versusRoot);
        // The old popup was created under _versusRoot, so the reference is dropped; VersusRoutine
        // creates a new one.
        _versusProfile = null;
        StartCoroutine(VersusRoutine(m, seconds));
    }

    // Every player row on the versus screen carries the shared popup binding.
    private void BindVersusProfile(GameObject target, Profile profile)
    {
        // Without a profile, no click target is added.
        if (profile == null) return;
        var button = target.AddComponent<Button>();
        button.transition = Selectable.Transition.None;
        // No transition and no navigation, so the row neither tints nor gets selected by keyboard
        // or gamepad navigation.
        button.navigation = new UnityEngine.UI.Navigation { mode = UnityEngine.UI.Navigation.Mode.None };
        button.onClick.AddListener(() =>
        {
            // Clicks after the versus screen has closed are ignored.
            if (!VersusOpen) return;
            SoundFx.Click();
            _versusProfile?.Show(profile);
        });
    }

    private RectTransform PlayerCard(Transform parent, Profile p, Color edge, bool left)
    {
        var card = UiKit.Box(parent, UiKit.Window, "Card", true).rectTransform;
        card.sizeDelta = new Vector2(700, 300);
        BindVersusProfile(card.gameObject, p);
        UiKit.Frame(card, UiKit.WindowEdge, 6);
        var band = UiKit.Box(card, edge, "Edge", false).rectTransform;
        // The colour band is 14 wide and full height, on the outer edge: left for the left card,
        // right for the right card.
        band.anchorMin = new Vector2(left ? 0 : 1, 0);
        band.anchorMax = new Vector2(left ? 0 : 1, 1);
        band.pivot = new Vector2(left ? 0 : 1, 0.5f);
        band.sizeDelta = new Vector2(14, 0);
        var icon = SteamAvatar.Create(card, 200);
        UiKit.At(icon.rectTransform, left ? 0 : 1, .5f, left ? 40 : -40, 0, 200, 200);
        SteamAvatar.Set(icon, p?.SteamId);
        // The text column is moved 120 toward the inner side, away from the avatar placed 40 in
        // from the outer edge.
        float cx = left ? 120f : -120f;
        // Angle brackets are stripped so a name cannot add rich-text tags to the raw label.
        var name = UiKit.RawLabel(card, UiKit.PrefixSpace(p?.Prefix) + (p?.Name ?? "?").Replace("<", "").Replace(">", ""), 48, UiKit.Text);
        UiKit.At(name.rectTransform, .5f, 1f, cx, -40, 420, 80);
        GradientText.On(name);
        name.fontStyle = FontStyles.Bold;
        name.enableAutoSizing = true; name.fontSizeMin = 24; name.fontSizeMax = 48;
        // A worn badge of -1 means no badge.
        bool wearBadge = p?.WornBadge != null && p.WornBadge != -1;
        // With both a rank and a badge they sit 46 either side of the column: on the left card,
        // rank at x 74 and badge at x 166.
        if (UiKit.HasRank(p?.Rank))
            UiKit.At(UiKit.RankBadge(card, p.DisplayRank, 70).rectTransform, .5f, .5f,
                cx - (wearBadge ? 46 : 0), -10, 88, 70);
        if (wearBadge)
            UiKit.At(UiKit.WornBadge(card, p.WornBadge, 70, p.DisplayRank).rectTransform, .5f, .5f,
                cx + (UiKit.HasRank(p.Rank) ? 46 : 0), -10, 70, 70);
        var trText = UiKit.Label(card, p?.TrText ?? "", 30, UiKit.Muted, TextAlignmentOptions.Center);
        UiKit.At(trText.rectTransform, .5f, 0, cx, 30, 420, 50);
        return card;
    }

    private RectTransform TeamCard(Transform parent, MatchSession m, TeamInfo team, bool left)
    {
        Color color = UiKit.Hex(Proto.TeamColorHex(team.Team));
        var members = team.Members ?? new List<string>();
        float rowH = 104f;
        var card = UiKit.Box(parent, UiKit.Window, "TeamCard", true).rectTransform;
        // Height is an 84 header, plus 104 per member, plus 20; zero members still get one row,
        // and 3 members give 84+312+20 = 416.
        card.sizeDelta = new Vector2(700, 84 + Mathf.Max(1, members.Count) * rowH + 20);
        UiKit.Frame(card, UiKit.WindowEdge, 6);
        var band = UiKit.Box(card, color, "Edge", false).rectTransform;
        band.anchorMin = new Vector2(left ? 0 : 1, 0);
        band.anchorMax = new Vector2(left ? 0 : 1, 1);
        band.pivot = new Vector2(left ? 0 : 1, 0.5f);
        band.sizeDelta = new Vector2(14, 0);
        var head = UiKit.RawLabel(card, $"{Localization.Text("TEAM")} {Localization.Text(Proto.TeamName(team.Team).ToUpperInvariant())}", 46, color);
        UiKit.At(head.rectTransform, .5f, 1f, 0, -16, 640, 60);
        head.fontStyle = FontStyles.Bold;
        var nameAlign = left ? TextAlignmentOptions.MidlineLeft : TextAlignmentOptions.MidlineRight;
        const float barLeft = 150f, rankInset = 70f, rankWidth = 60f, badgeInset = 126f;
        for (int i = 0; i < members.Count; i++)
        {
            var p = m.PartyProfile(members[i]);
            // Row centres run down from the header: row 0 at -136, row 1 at -240.
            float cy = -84 - i * rowH - rowH / 2;
            var icon = SteamAvatar.Create(card, 84);
            UiKit.At(icon.rectTransform, left ? 0 : 1, 1f, left ? 40 : -40, cy, 84, 84);
            SteamAvatar.Set(icon, members[i]);
            // The captain gets a small gold tag after the name.
            string captain = members[i] == team.Captain
                ? $"  <size=60%><color=#ffd34d>{Localization.Text("CAPTAIN")}</color></size>" : "";
            var name = UiKit.RawLabel(card,
                UiKit.PrefixSpace(p?.Prefix) + (p?.Name ?? "?").Replace("<", "").Replace(">", "") + captain, 36, UiKit.Text, nameAlign);
            UiKit.At(name.rectTransform, left ? 0 : 1, 1f, left ? barLeft : -barLeft, cy + 16, 380, 50);
            GradientText.On(name);
            name.fontStyle = FontStyles.Bold;
            name.enableAutoSizing = true; name.fontSizeMin = 20; name.fontSizeMax = 36;
            var rep = UiKit.Label(card, p?.TrText ?? "", 24, UiKit.Muted, nameAlign);
            UiKit.At(rep.rectTransform, left ? 0 : 1, 1f, left ? barLeft : -barLeft, cy - 22, 380, 34);
            if (UiKit.HasRank(p?.Rank))
                UiKit.At(UiKit.RankBadge(card, p.DisplayRank, 48).rectTransform, left ? 1 : 0, 1f,
                    left ? -rankInset : rankInset, cy, rankWidth, 48);
            if (p?.WornBadge != null && p.WornBadge != -1)
                UiKit.At(UiKit.WornBadge(card, p.WornBadge, 44, p.DisplayRank).rectTransform, left ? 1 : 0, 1f,
                    left ? -badgeInset : badgeInset, cy, 44, 44);
            // A transparent box spanning the row, added after the row's other widgets, is what
            // receives the profile click.
            var row = UiKit.Box(card, Color.clear, "Member", true).rectTransform;
            UiKit.At(row, .5f, 1f, 0, cy + 20, 700, rowH);
            BindVersusProfile(row.gameObject, p);
        }
        return card;
    }

    private IEnumerator VersusRoutine(MatchSession m, float seconds)
    {
        UiKit.Backdrop(_versusRoot);
        var head = UiKit.Label(_versusRoot, m.KindLabel + " MATCH" + (m.IsParty ? "" : " FOUND"), 40, UiKit.Accent);
        UiKit.At(head.rectTransform, .5f, 1f, 0, -90, 1200, 60);
        head.fontStyle = FontStyles.Bold;
        RectTransform leftCard, rightCard;
        // Team cards are used only for party team mode; otherwise two player cards are shown,
        // taken from the party pairing or from self and opponent.
        if (m.IsParty && m.TeamMode)
        {
            var (leftTeam, rightTeam) = m.VersusTeams();
            leftCard = TeamCard(_versusRoot, m, leftTeam, true);
            rightCard = TeamCard(_versusRoot, m, rightTeam, false);
        }
        else
        {
            var (leftPlayer, rightPlayer) = m.IsParty ? m.VersusPlayers() : (m.Me, m.Opponent);
            leftCard = PlayerCard(_versusRoot, leftPlayer, UiKit.Blue, true);
            rightCard = PlayerCard(_versusRoot, rightPlayer, UiKit.Bad, false);
        }
        // Centre anchors make the slide positions below offsets from the middle of the screen.
        leftCard.anchorMin = leftCard.anchorMax = leftCard.pivot = new Vector2(.5f, .5f);
        rightCard.anchorMin = rightCard.anchorMax = rightCard.pivot = new Vector2(.5f, .5f);
        var vs = UiKit.Label(_versusRoot, "VS", 150, UiKit.Gold);
        UiKit.At(vs.rectTransform, .5f, .5f, 0, 0, 300, 200);
        vs.fontStyle = FontStyles.Bold | FontStyles.Italic;
        // VS starts at zero scale and appears with the slam tween.
        vs.transform.localScale = Vector3.zero;
        var flash = UiKit.Box(_versusRoot, Color.white, "Flash", false);
        UiKit.Fill(flash.rectTransform);
        flash.color = new Color(1, 1, 1, 0);
        _versusProfile = new ProfilePopup(_versusRoot);

        // The cards slide in from x ±1500 to ±420 over 0.55 s.
        yield return Tween.Run(0.55f, k =>
        {
            leftCard.anchoredPosition = new Vector2(Mathf.Lerp(-1500, -420, k), 0);
            rightCard.anchoredPosition = new Vector2(Mathf.Lerp(1500, 420, k), 0);
        }, Ease.OutCubic);
        SoundFx.MatchFound();
        // The flash rises to 0.6 alpha in 0.12 s. Its 0.4 s fade runs as a separate coroutine, so
        // the VS slam from 3x to 1x with overshoot plays at the same time.
        yield return Tween.Run(0.12f, k => flash.color = new Color(1, 1, 1, 0.6f * k));
        StartCoroutine(Tween.Run(0.4f, k => flash.color = new Color(1, 1, 1, 0.6f * (1 - k))));
        yield return Tween.Run(0.45f, k => vs.transform.localScale = Vector3.one * Mathf.LerpUnclamped(3f, 1f, Ease.OutBack(k)));

        // The intro takes about 1.12 s, so the hold is the rest of the given time, with a minimum
        // of 0.5: 5 s gives a 3.8 s hold.
        float hold = Mathf.Max(0.5f, seconds - 1.2f), t = 0f;
        while (t < hold)
        {
            t += Time.unscaledDeltaTime;
            // The shake starts at 14 pixels and falls to zero over the first 0.4 s, using unscaled
            // time.
            float jitter = Mathf.Max(0, 1f - t / 0.4f) * 14f;
            vs.rectTransform.anchoredPosition = new Vector2(UnityEngine.Random.Range(-jitter, jitter), UnityEngine.Random.Range(-jitter, jitter));
            // A ±4% pulse follows the shake; the routine ends without closing the screen.
            vs.transform.localScale = Vector3.one * (1f + 0.04f * Mathf.Sin(t * 8f));
            yield return null;
        }
    }

    // ============ loading ============

    private void BuildLoading()
    {
        var go = UiKit.Fill(UiKit.Rect("Loading", _screens));
        UiKit.Fill(UiKit.Box(go, UiKit.Bg, "Black", true).rectTransform);
        _loadingTitle = UiKit.Label(go, "", 64, UiKit.Text);
        UiKit.At(_loadingTitle.rectTransform, .5f, .5f, 0, 150, 1400, 90); _loadingTitle.fontStyle = FontStyles.Bold;
        _loadingInfo = UiKit.Label(go, "", 32, UiKit.Muted);
        UiKit.At(_loadingInfo.rectTransform, .5f, .5f, 0, 0, 1400, 200);
        _loadingStatus = UiKit.Label(go, "", 34, UiKit.Accent);
        UiKit.At(_loadingStatus.rectTransform, .5f, .5f, 0, -170, 1400, 60);
        var spin = UiKit.Box(go, UiKit.Accent, "Spinner", false);
        UiKit.At(spin.rectTransform, .5f, .5f, 0, -240, 30, 30);
        spin.gameObject.AddComponent<Spin>();
        // The button calls whatever cancel action is installed at click time.
        _loadingCancel = UiKit.Btn(go, "CANCEL", () => _loadingCancelAction?.Invoke(), UiKit.Bad, 28, "Cancel");
        UiKit.At(_loadingCancel.GetComponent<RectTransform>(), .5f, .5f, 0, -330, 280, 64);
        _loadingCancel.gameObject.SetActive(false);
        _loading = go.gameObject;
    }

    // The cancel button is shown only while a cancel action is installed.
    public void SetLoadingCancel(Action cancel)
    {
        _loadingCancelAction = cancel;
        // The null check lets this be called before the loading screen is built.
        if (_loadingCancel != null) _loadingCancel.gameObject.SetActive(cancel != null);
    }

    /// <summary>
    /// Update uses this to keep the cursor free while cancel is offered.
    /// </summary>
    private bool LoadingCancelShown => _loadingCancelAction != null && LoadingVisible;

    private Coroutine _loadingFade;

    public void ShowLoading(MatchSession m)
    {
        // A fade-out left running by HideLoading would close this screen again when it ends.
        if (_loadingFade != null)
        {
            StopCoroutine(_loadingFade);
            _loadingFade = null;
            var g = UiKit.Group(_loading.transform);
            g.alpha = 1f;
            g.blocksRaycasts = true;
        }
        // A cancel action from an earlier load does not carry over.
        SetLoadingCancel(null);
        CrossfadeTo(_loading, 0.45f);
        // The title and info rise 30 units into place while the screen fades in.
        StartCoroutine(Tween.Run(0.6f, k =>
        {
            float off = Mathf.Lerp(-30, 0, k);
            _loadingTitle.rectTransform.anchoredPosition = new Vector2(0, 150 + off);
            _loadingInfo.rectTransform.anchoredPosition = new Vector2(0, 0 + off);
        }, Ease.OutCubic));
        var s = m.Settings;
        // Layout and daily matches, and matches without a versus title, get a fixed localized
        // title; the rest show the versus title raw.
        if (!m.IsLayout && !m.IsDaily && m.VersusTitle != null)
            UiKit.SetRawText(_loadingTitle, UiKit.MatchVersusTitle(m));
        else
            UiKit.SetLocalizedText(_loadingTitle, m.IsLayout
                ? "FURNITURE LAYOUT"
                : m.IsDaily
                    ? "DAILY CHALLENGE"
                    : $"FREE FOR ALL  <color=#ffd34d>-</color>  {m.PartyPlayers.Count} PLAYERS");
        string evt = s.EventsLabel("none");
        // An empty ban list reads "none"; otherwise the tool labels are joined with commas.
        string banned = s.Banned.Count == 0 ? "none" : string.Join(", ", s.Banned.ConvertAll(Proto.ToolLabel));
        _loadingInfo.text =
            $"MOON  <color=#e9edf5>{s.Moon.ToUpperInvariant()}</color>     WEATHER  <color=#e9edf5>{s.Weather.ToUpperInvariant()}</color>\n" +
            $"EVENT  <color=#e9edf5>{evt}</color>\n" +
            $"BANNED  <color=#e9edf5>{banned}</color>\n" +
            $"SEED  <color=#e9edf5>{s.Seed}</color>";
        SetLoadingStatus("Preparing ship...");
    }

    public void SetLoadingStatus(string s)
    {
        if (_loadingStatus != null) _loadingStatus.text = s;
    }

    public bool LoadingVisible => _loading != null && _loading.activeSelf;

    public void HideLoading()
    {
        // Does nothing if loading is not visible.
        if (_loading == null || !_loading.activeSelf) return;
        // The fade is kept so ShowLoading can stop it. Screens close after 1.2 s only if loading
        // is still current, so a screen opened in between survives.
        _loadingFade = StartCoroutine(FadeOutThen(_loading, 1.2f, () => { if (_current == _loading) CloseAll(); }));
    }

    public IEnumerator FadeOutThen(GameObject go, float duration, Action then)
    {
        var group = UiKit.Group(go.transform);
        // The screen stops taking clicks as soon as the fade starts.
        group.blocksRaycasts = false;
        yield return Tween.Fade(group, group.alpha, 0f, duration);
        // The object is deactivated first; then alpha and raycast blocking are restored so its
        // next show starts fully visible.
        go.SetActive(false);
        group.alpha = 1f;
        group.blocksRaycasts = true;
        then?.Invoke();
    }

    // ============ banner / alert / notice ============

    private RectTransform _banner;
    private TextMeshProUGUI _bannerTitle, _bannerSub;

    private void BuildBanner()
    {
        _banner = UiKit.At(UiKit.Box(_overlay, UiKit.Window, "Banner", false).rectTransform, .5f, 1f, 0, -90, 1100, 110);
        UiKit.Frame(_banner, UiKit.WindowEdge, 5);
        var g = UiKit.Group(_banner);
        // The banner never blocks input to what lies beneath it.
        g.blocksRaycasts = false;
        g.interactable = false;
        var spin = UiKit.Box(_banner, UiKit.Orange, "Spinner", false);
        UiKit.At(spin.rectTransform, 0, .5f, 34, 0, 22, 22);
        spin.gameObject.AddComponent<Spin>();
        _bannerTitle = UiKit.Label(_banner, "", 36, UiKit.Orange, TextAlignmentOptions.MidlineLeft);
        UiKit.At(_bannerTitle.rectTransform, 0, 1f, 80, -10, 1000, 50);
        _bannerSub = UiKit.Label(_banner, "", 20, UiKit.Text, TextAlignmentOptions.MidlineLeft);
        UiKit.At(_bannerSub.rectTransform, 0, 0, 80, 10, 1000, 44);
        _banner.gameObject.SetActive(false);
    }

    public void ShowBanner(string title, string sub)
    {
        Build();
        if (_banner == null) return;
        _bannerTitle.text = title;
        _bannerSub.text = sub;
        // The pop-in tween plays only when the banner appears; new text on a visible banner just
        // replaces the old text.
        if (!_banner.gameObject.activeSelf)
        {
            _banner.gameObject.SetActive(true);
            // A vertical pop from 20% height with overshoot, over 0.3 s.
            StartCoroutine(Tween.Run(0.3f, k => _banner.localScale = new Vector3(1f, Mathf.Lerp(0.2f, 1f, Ease.OutBack(k)), 1f)));
        }
    }

    public void HideBanner()
    {
        if (_banner != null) _banner.gameObject.SetActive(false);
    }

    private TextMeshProUGUI _spectate;

    // The line of text shown while watching another player; built on first use.
    public void ShowSpectate(string text)
    {
        Build();
        if (_spectate == null)
        {
            _spectate = UiKit.RawLabel(_overlay, "", 34, UiKit.Text);
            UiKit.At(_spectate.rectTransform, .5f, 0, 0, 120, 1600, 50);
        }
        _spectate.text = text;
        _spectate.gameObject.SetActive(true);
    }

    public void HideSpectate()
    {
        if (_spectate != null) _spectate.gameObject.SetActive(false);
    }

    public void ShowResult(MatchSession m)
    {
        // Queued and visible alerts are removed before the result screen opens.
        ClearAlerts();
        Show(Result.Root.gameObject);
        Result.Play(m);
    }

    // ============ alerts & notice ============

    private readonly List<AlertSlot> _alerts = new();

    public void Alert(string title, string sub, Color color)
    {
        Build();
        var slot = new AlertSlot();
        // The slot is listed before the coroutine starts. The coroutine runs synchronously up to
        // its first yield, so Box is already set when Alert returns and ClearAlerts can destroy
        // it.
        _alerts.Add(slot);
        slot.Routine = StartCoroutine(AlertRoutine(title, sub, color, slot));
    }

    public void ClearAlerts()
    {
        foreach (var slot in _alerts)
        {
            // The routine is stopped before its box is destroyed, so it cannot resume on a
            // destroyed object.
            if (slot.Routine != null) StopCoroutine(slot.Routine);
            if (slot.Box != null) Destroy(slot.Box);
        }
        _alerts.Clear();
    }

    private sealed class AlertSlot
    {
        public GameObject Box;
        public Coroutine Routine;
    }

    private IEnumerator AlertRoutine(string title, string sub, Color color, AlertSlot slot)
    {
        var box = UiKit.At(UiKit.Box(_overlay, UiKit.Window, "Alert", false).rectTransform, .5f, .68f, 0, 0, 1100, 150);
        slot.Box = box.gameObject;
        UiKit.Frame(box, UiKit.WindowEdge, 5);
        var stripe = UiKit.Box(box, color, "Stripe", false).rectTransform;
        stripe.anchorMin = new Vector2(0, 0); stripe.anchorMax = new Vector2(1, 0); stripe.pivot = new Vector2(.5f, 0);
        stripe.sizeDelta = new Vector2(0, 6);
        var t = UiKit.Label(box, title, 56, color);
        UiKit.At(t.rectTransform, .5f, 1f, 0, -12, 1060, 76); t.fontStyle = FontStyles.Bold; t.enableWordWrapping = false;
        t.enableAutoSizing = true; t.fontSizeMin = 22; t.fontSizeMax = 56;
        var s = UiKit.Label(box, sub, 30, UiKit.Text);
        UiKit.At(s.rectTransform, .5f, 0, 0, 16, 1060, 46); s.enableWordWrapping = false;
        s.enableAutoSizing = true; s.fontSizeMin = 16; s.fontSizeMax = 30;
        var g = UiKit.Group(box); g.alpha = 0;
        SoundFx.Reveal();
        // Each alert fades in for 0.25 s, holds 2.6 s and fades out for 0.4 s, about 3.25 s in
        // all, and then removes its own slot.
        yield return Tween.Run(0.25f, k => { g.alpha = k; box.localScale = new Vector3(1f, Mathf.Lerp(0.3f, 1f, Ease.OutBack(k)), 1f); });
        yield return Tween.Wait(2.6f);
        yield return Tween.Run(0.4f, k => g.alpha = 1f - k);
        _alerts.Remove(slot);
        Destroy(box.gameObject);
    }

    private RectTransform _notice;
    private TextMeshProUGUI _noticeText;
    private Action _noticeAccepted;

    public void Notice(string text, Action accepted = null)
    {
        Build();
        // The notice is built on first use and reused afterwards.
        if (_notice == null)
        {
            _notice = UiKit.Fill(UiKit.Rect("Notice", _overlay));
            UiKit.Fill(UiKit.Box(_notice, new Color(0, 0, 0, 0.75f), "Dim", true).rectTransform);
            var card = UiKit.Card(_notice, "", 1100, 600);
            var head = UiKit.Label(card, "> NOTICE", 28, UiKit.Orange, TextAlignmentOptions.TopLeft);
            UiKit.At(head.rectTransform, 0, 1f, 28, -20, 600, 40);
            head.characterSpacing = 6;
            _noticeText = UiKit.Label(card, "", 28, UiKit.Text);
            UiKit.Fill(_noticeText.rectTransform, 40, 70, 40, 110);
            _noticeText.enableAutoSizing = true; _noticeText.fontSizeMin = 14; _noticeText.fontSizeMax = 28;
            // OK hides the notice and clears the callback before running it, so a callback that
            // opens another notice keeps its new callback.
            var ok = UiKit.Btn(card, "[OK]", () => { _notice.gameObject.SetActive(false); var cb = _noticeAccepted; _noticeAccepted = null; cb?.Invoke(); }, UiKit.Accent);
            UiKit.At(ok.GetComponent<RectTransform>(), .5f, 0, 0, 30, 240, 60);
        }
        _noticeText.text = text;
        // A new notice replaces an unconfirmed earlier callback, which then never runs.
        _noticeAccepted = accepted;
        _notice.gameObject.SetActive(true);
        // Keeps the notice above other overlay widgets such as alerts and toasts.
        _notice.transform.SetAsLastSibling();
    }

    // Closes the notice without running its OK callback.
    public void DismissNotice()
    {
        _noticeAccepted = null;
        if (_notice != null) _notice.gameObject.SetActive(false);
    }

    private readonly List<int> _toastSlots = new();

    public void Toast(string msg, Color color)
    {
        // Null or empty messages show nothing.
        if (string.IsNullOrEmpty(msg)) return;
        Build();
        StartCoroutine(ToastRoutine(msg, color));
    }

    private IEnumerator ToastRoutine(string msg, Color color)
    {
        // Each toast takes the lowest slot no visible toast holds, over four heights: 40, 110, 180
        // and 250. A fifth toast while four are up reuses 40.
        int slot = 0;
        while (_toastSlots.Contains(slot)) slot++;
        _toastSlots.Add(slot);
        // Slot 2, for example, sits at height 40 + 70*2 = 180.
        var box = UiKit.At(UiKit.Box(_overlay, UiKit.Item, "Toast", false).rectTransform, .5f, 0, 0, 40 + 70 * (slot % 4), 1000, 60);
        var band = UiKit.Box(box, color, "Edge", false).rectTransform;
        band.anchorMin = new Vector2(0, 0); band.anchorMax = new Vector2(0, 1); band.pivot = new Vector2(0, 0.5f);
        band.sizeDelta = new Vector2(8, 0);
        // The text is inset past the 8-wide colour band on the left.
        UiKit.Fill(UiKit.Label(box, msg, 26, UiKit.Text).rectTransform, 24, 4, 16, 4);
        var g = UiKit.Group(box);
        // A toast lives about 4.1 s: 0.2 s fade-in, 3.5 s hold, 0.4 s fade-out.
        yield return Tween.Fade(g, 0, 1, 0.2f);
        yield return Tween.Wait(3.5f);
        yield return Tween.Fade(g, 1, 0, 0.4f);
        Destroy(box.gameObject);
        // An expired toast frees its slot for later toasts.
        _toastSlots.Remove(slot);
    }
}
