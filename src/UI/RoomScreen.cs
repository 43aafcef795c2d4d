/*
 * Builds and runs the party room screen: a member list, a team picker strip, the room code plate,
 * a chat panel and a three-tab settings pane, all laid out once in the constructor. SetState takes
 * each room snapshot from the server. It rebuilds member rows and team buttons, resyncs the
 * countdown and chat, and then either rebuilds the open tab or reruns the refresh closures that
 * each settings control registered when it was built. Host edits go through Change, which mutates
 * the local option copy, sends a party_update with a fresh request id and redraws at once.
 * SettingsApplied with the matching id reloads the copy from the confirmed state. Tick runs every
 * frame and drives chat replay, the quickplay countdown, the player-list scroll thumb and the
 * Escape-to-leave shortcut.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LCF.Game;
using LCF.Net;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace LCF.UI
{
    // The party room: code, players, chat and the host's settings. Setting edits go to the server
    // as requests; the confirmed room state replaces the local copy once they are applied.
    public class RoomScreen
    {
        /// <summary>
        /// The screen's root object. Tick reads its activeSelf to decide whether the per-frame work
        /// runs at all.
        /// </summary>
        public readonly RectTransform Root;
        private readonly Ui _ui;

        /// <summary>
        /// The last snapshot passed to SetState. It is null outside a room, and Clear sets it back
        /// to null; most members test it before reading members or options.
        /// </summary>
        public PartyState State { get; private set; }
        public bool InRoom => State != null;

        // The settings being edited locally until the server confirms the update.
        private PartyOptions _edit;
        /// <summary>
        /// The request id of the last party_update this client sent. While it is set, SetState
        /// keeps _edit instead of overwriting it, so a snapshot that arrives before the server
        /// confirms does not undo the local edit. It is cleared on a new room, when this client is
        /// not host, on Clear, and by a matching SettingsApplied.
        /// </summary>
        private string _pendingUpdateId;
        /// <summary>
        /// The index (0 to 2) of the visible settings tab. SetState rebuilds the same tab through
        /// ShowTab(_tab) when the room or its allowed modes change.
        /// </summary>
        private int _tab;
        /// <summary>
        /// Set around the refresh closure's own write to a text field, so the onEndEdit handler in
        /// TextField ignores anything raised during that write.
        /// </summary>
        private bool _suppress;

        // Views built once in the constructor; everything else in this file fills them in.
        private readonly TextMeshProUGUI _code, _playersTitle, _roomTitle, _hint, _kind;
        private readonly RectTransform _players, _chat, _settingsList;
        /// <summary>
        /// The viewport of the player list and the thumb of its hand-drawn scroll indicator. Tick
        /// sizes and places the thumb every frame from the list's scroll position.
        /// </summary>
        private readonly RectTransform _playersVp, _thumb;
        private readonly ScrollRect _chatScroll, _playersScroll;
        private readonly TMP_InputField _chatInput;
        private readonly Button _start, _role, _watch;
        private readonly RectTransform _leaveOutline;
        private readonly ProfileCard _card;
        private readonly RectTransform _listBox, _teamBar, _chatPanel, _codeBox;
        private readonly TextMeshProUGUI _rule;
        // Team selection lives in its own fixed-height strip above the chat.
        private readonly RectTransform _teamContent;
        private readonly ScrollRect _teamScroll;
        private readonly Button _addTeam;
        /// <summary>
        /// A fingerprint of the team palette that the buttons were last built from. RefreshTeams
        /// rebuilds the buttons only when the fingerprint differs. Clear nulls it so the next room
        /// always rebuilds.
        /// </summary>
        private string _teamPaletteKey;
        /// <summary>
        /// Passed by ref to Core.I.RoomChat.Replay in SyncChat, which can update it between calls.
        /// </summary>
        private RoomChatCursor _chatCursor;
        /// <summary>
        /// Passed by ref to ChatKey.Tick and ChatKey.Cancel, which keep the chat hotkey's state in
        /// it across frames.
        /// </summary>
        private ChatKey.State _chatStrip;

        /// <summary>
        /// True only when the local player is a captain on the given team; a null team gives false.
        /// ProfileCard uses it to offer Make captain.
        /// </summary>
        private bool IsCaptainOf(int? team) =>
            team.HasValue && State != null && State.Members.Any(m =>
                m.Captain && m.Team == team && m.Profile?.SteamId == Core.I.Net.Me?.SteamId);

        /// <summary>
        /// The local player's member entry, matched by SteamId. It is null when there is no room or
        /// no match.
        /// </summary>
        private PartyMember Mine =>
            State?.Members.FirstOrDefault(m => m.Profile?.SteamId == Core.I.Net.Me?.SteamId);

        /// <summary>
        /// True while the room's game is running but this client is not in it (no current match and
        /// GameDirector not in game). It decides whether Spectate replaces Start and guards
        /// WatchGame.
        /// </summary>
        private bool Outside => State != null && State.InGame && Core.I.Match == null && !GameDirector.InGame;

        /// <summary>
        /// Quickplay rooms never count a host, even if a member carries the Host flag.
        /// </summary>
        internal bool IsHost =>
            !IsQuick && State != null &&
            State.Members.Any(m => m.Host && m.Profile?.SteamId == Core.I.Net.Me?.SteamId);

        private bool IsQuick => State?.Kind == "quick";

        /// <summary>
        /// Gates every settings control, Change, kicks and Add team: the client must be host of a
        /// non-quickplay room whose game is not running.
        /// </summary>
        private bool CanEdit => IsHost && !IsQuick && State?.InGame != true;

        private bool CanSeeSpecialEvents => State?.AllowedModes?.Contains("augment") ?? false;

        /// <summary>
        /// The host sees its own uncommitted buffer, so edits show before the server answers;
        /// everyone else sees the server's options.
        /// </summary>
        private PartyOptions View => IsHost ? _edit : State?.Options;

        private static readonly Color Bg = UiKit.Window, PanelC = UiKit.Panel2, ItemC = UiKit.Item, ItemHov = UiKit.ItemHover;
        private static readonly Color Txt = UiKit.Text, Bright = UiKit.Orange, DimTxt = UiKit.Hex("#b4500c"), Light = UiKit.Hex("#ffe3c4");

        // Stepper positions for Max deaths. 1 = out on the first death.
        private static readonly int[] LifeSteps = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 12, 15, 20, 25, 30, 50, 99 };
        /// <summary>
        /// Synced from the snapshot's start time in SetState and cleared in Clear. Tick and
        /// RefreshChrome read it for the quickplay label, the final-seconds pulse and the chime.
        /// </summary>
        private readonly RoomCountdown _countdown = new RoomCountdown();
        /// <summary>
        /// The arm-and-confirm state of the Escape leave shortcut. TickLeaveShortcut feeds it every
        /// frame, and its Armed flag shows the yellow outline on Leave.
        /// </summary>
        private readonly RoomLeaveShortcut _leaveShortcut = new RoomLeaveShortcut();

        private readonly Button[] _tabs = new Button[3];
        /// <summary>
        /// One closure per control on the current tab, which copies values from View into that
        /// control. BuildTab clears and refills the list, and RefreshAll runs every entry and then
        /// RefreshChrome.
        /// </summary>
        private readonly List<Action> _refresh = new List<Action>();
        /// <summary>
        /// One entry per palette team, in palette order. RefreshTeams rebuilds the entries when the
        /// palette changes and updates counts, outline and interactable on every call.
        /// </summary>
        private readonly List<(int team, Image box, TextMeshProUGUI label, RectTransform outline, Button btn)> _teamButtons =
            new List<(int, Image, TextMeshProUGUI, RectTransform, Button)>();

        /// <summary>
        /// Builds the whole fixed layout. ShowTab(0) runs last because it needs _hint and
        /// _settingsList. With State still null, the refresh closures leave the new controls empty
        /// and non-interactive.
        /// </summary>
        public RoomScreen(RectTransform root, Ui ui)
        {
            Root = root;
            _ui = ui;
            // A full-screen black backdrop under a window inset 8 px on every side, with a 6 px
            // outer edge and a 2 px inner edge 10 px further in.
            UiKit.Fill(UiKit.Box(root, Color.black, "Black", true).rectTransform);
            var w = UiKit.Fill(UiKit.Box(root, Bg, "Window", true).rectTransform, 8, 8, 8, 8);
            UiKit.Frame(w, UiKit.WindowEdge, 6f);
            UiKit.Frame(UiKit.Fill(UiKit.Rect("Inner", w), 10, 10, 10, 10), UiKit.WindowEdge2, 2f);

            _playersTitle = UiKit.Label(w, "", 36, Txt, TextAlignmentOptions.MidlineLeft);
            UiKit.At(_playersTitle.rectTransform, 0f, 1f, 30, -30, 400, 56);

            // The team strip sits at the top right under the 74 px code plate: ADD TEAM uses the
            // top 32 px, and the picker fills the area below a 38 px offset.
            _teamBar = UiKit.At(UiKit.Rect("Teams", w), 1f, 1f, -20, -106, 390f, 94f);
            _addTeam = UiKit.Btn(_teamBar, "ADD TEAM", AddTeam, Bright, 18);
            UiKit.At(_addTeam.GetComponent<RectTransform>(), 1f, 1f, 0f, 0f, 150f, 32f);
            var pick = UiKit.Fill(UiKit.Rect("Picker", _teamBar), 0, 38, 0, 0);
            // A transparent full-size surface catches scroll input; the viewport masks the buttons.
            UiKit.Fill(UiKit.Box(pick, Color.clear, "Hit", true).rectTransform);
            var view = UiKit.Fill(UiKit.Rect("Viewport", pick), 4, 4, 4, 8);
            view.gameObject.AddComponent<RectMask2D>();
            // The content starts 390 px wide; RefreshTeams later widens it to max(382, teams ×
            // 56).
            _teamContent = UiKit.At(UiKit.Rect("Content", view), 0f, .5f, 0f, 0f, 390f, 44f);
            _teamScroll = pick.gameObject.AddComponent<ScrollRect>();
            _teamScroll.viewport = view; _teamScroll.content = _teamContent;
            _teamScroll.horizontal = true; _teamScroll.vertical = false;
            // Clamped stops the strip at its ends without overscroll; a scroll notch moves it 56
            // px, the same as one team button's spacing.
            _teamScroll.movementType = ScrollRect.MovementType.Clamped;
            _teamScroll.scrollSensitivity = 56f;
            // A 5 px bar along the bottom of the picker, wired below as the strip's horizontal
            // scrollbar, with a dim handle that fills it.
            var track = UiKit.Box(pick, Bg, "Track", true).rectTransform;
            track.anchorMin = new Vector2(0f, 0f);
            track.anchorMax = new Vector2(1f, 0f);
            track.pivot = new Vector2(.5f, 0f);
            track.sizeDelta = new Vector2(0f, 5f);
            var handle = UiKit.Fill(UiKit.Box(track, DimTxt, "Handle", true).rectTransform);
            var teamBar = track.gameObject.AddComponent<Scrollbar>();
            teamBar.handleRect = handle;
            teamBar.targetGraphic = handle.GetComponent<Image>();
            teamBar.direction = Scrollbar.Direction.LeftToRight;
            _teamScroll.horizontalScrollbar = teamBar;

            // LEFT: members (own list so any group size scrolls)
            _listBox = UiKit.Rect("PlayersBox", w);
            _listBox.anchorMin = new Vector2(0f, 0f);
            _listBox.anchorMax = new Vector2(0f, 1f);
            _listBox.pivot = new Vector2(0f, .5f);
            // Leaves 112 px at the bottom for the Role button and 100 px at the top for the player
            // count title.
            _listBox.offsetMin = new Vector2(20, 112);
            _listBox.offsetMax = new Vector2(400, -100);
            // A 22 px right gap with no built-in bar, to leave room for the 14 px custom thumb
            // track added next. Tick moves the thumb, since the ScrollRect has no scrollbar wired.
            _players = Scroll(_listBox, out _playersScroll, 8f, out _playersVp, 22f);
            var thumbTrack = UiKit.Box(_listBox, UiKit.Hex("#2a0000"), "Track", false).rectTransform;
            thumbTrack.anchorMin = new Vector2(1f, 0f); thumbTrack.anchorMax = new Vector2(1f, 1f);
            thumbTrack.pivot = new Vector2(1f, .5f); thumbTrack.sizeDelta = new Vector2(14f, 0f);
            thumbTrack.anchoredPosition = Vector2.zero;
            _thumb = UiKit.Box(thumbTrack, ItemC, "Thumb", false).rectTransform;
            _thumb.anchorMin = new Vector2(0f, 1f); _thumb.anchorMax = new Vector2(1f, 1f);
            _thumb.pivot = new Vector2(.5f, 1f);

            // RIGHT: room code + chat.
            _codeBox = UiKit.At(UiKit.Box(w, PanelC, "Code", true).rectTransform, 1, 1, -20, -24, 390, 74);
            // The whole plate copies the code.
            _codeBox.gameObject.AddComponent<Button>().transition = Selectable.Transition.None;
            _codeBox.gameObject.GetComponent<Button>().onClick.AddListener(CopyCode);
            _code = UiKit.RawLabel(_codeBox, "", 40, Light);
            UiKit.Fill(_code.rectTransform, 24, 0, 10, 14);
            UiKit.Fill(UiKit.Label(_codeBox, "click to copy", 15, DimTxt, TextAlignmentOptions.BottomRight).rectTransform, 10, 4, 12, 4);
            // Gives the code plate its hover tint, between the panel color and a dark red.
            _codeBox.gameObject.AddComponent<RowHint>().Init(_codeBox.gameObject.GetComponent<Image>(), PanelC, UiKit.Hex("#6e0a02"));
            _chatPanel = UiKit.Box(w, PanelC, "Chat", true).rectTransform;
            _chatPanel.anchorMin = new Vector2(1f, 0f);
            _chatPanel.anchorMax = new Vector2(1f, 1f);
            _chatPanel.pivot = new Vector2(1f, .5f);
            // The top offset of -112 holds only in free for all; SetState moves it to -208 when
            // the team strip is shown.
            _chatPanel.offsetMin = new Vector2(-410, 112);
            _chatPanel.offsetMax = new Vector2(-20, -112);
            UiKit.At(UiKit.Label(_chatPanel, "Chat", 26, Txt).rectTransform, 0, 1, 16, -8, 300, 40);
            var clip = UiKit.Fill(UiKit.Rect("Messages", _chatPanel), 8, 52, 8, 64);
            // The chat list has no right gap and no scrollbar; AddChat snaps it to the bottom
            // after each line.
            _chat = Scroll(clip, out _chatScroll, 4f, out _, 0f);
            _chatInput = UiKit.Input(_chatPanel, "message...  ( / )", 20f, 120);
            UiKit.At(_chatInput.GetComponent<RectTransform>(), .5f, 0f, 0, 10, 370, 44);
            _chatInput.GetComponent<Image>().color = Bg;
            // Enter submits through SendChat, which clears the field and keeps focus in it.
            _chatInput.onSubmit.AddListener(SendChat);

            // CENTER: settings.
            var s = UiKit.Box(w, PanelC, "Settings", false).rectTransform;
            s.anchorMin = new Vector2(0, 0);
            s.anchorMax = new Vector2(1, 1);
            s.offsetMin = new Vector2(420, 112);
            s.offsetMax = new Vector2(-430, -24);
            _roomTitle = UiKit.RawLabel(s, "", 36, Txt);
            UiKit.At(_roomTitle.rectTransform, 0, 1, 24, -14, 900, 56);
            _kind = UiKit.Label(s, "", 18, DimTxt, TextAlignmentOptions.MidlineRight);
            UiKit.At(_kind.rectTransform, 1, 1, -24, -22, 400, 40);

            // Three tabs share the settings header.
            var tabs = new[] { "Room", "Match", "Game" };
            // idx copies the loop variable so each button's lambda keeps its own index; the
            // buttons sit at x = 24, 234 and 444.
            for (int i = 0; i < 3; i++)
            {
                int idx = i;
                var t = UiKit.Btn(s, tabs[i], () =>
                {
                    SoundFx.Tick(1.1f);
                    ShowTab(idx);
                }, UiKit.Accent, 24);
                UiKit.At(t.GetComponent<RectTransform>(), 0, 1, 24 + i * 210, -78, 200, 46);
                _tabs[i] = t;
            }

            // Leaves 138 px at the top for the room title and tab buttons, and 58 px at the bottom
            // for the hint line.
            var area = UiKit.Fill(UiKit.Rect("Rows", s), 16, 138, 16, 58);
            // bar: true with an 18 px gap gives a scrollbar min(12, 18 − 4) = 12 px wide.
            _settingsList = Scroll(area, out _, spacing: 8f, out _, rightGap: 18f, bar: true);

            _hint = BuildHint(s);
            // Switches between player and spectator.
            _role = UiKit.Btn(w, "[Role: Player]", ToggleRole, UiKit.Accent, 24);
            UiKit.At(_role.GetComponent<RectTransform>(), 0, 0, 20, 28, 380, 56);
            _rule = UiKit.Label(w, "Free for all  -  highest ship value wins", 24, DimTxt,
                TextAlignmentOptions.MidlineLeft);
            UiKit.At(_rule.rectTransform, 0, 0, 420, 30, 700, 50);
            // The Leave button gets a yellow frame 4 px outside its edges, which is hidden until
            // the Escape shortcut arms.
            var leave = UiKit.Btn(w, "[Leave]", LeaveRoom, UiKit.Accent, 26);
            UiKit.At(leave.GetComponent<RectTransform>(), 1, 0, -394, 28, 170, 56);
            _leaveOutline = UiKit.Fill(UiKit.Rect("Escape confirmation", leave.transform), -4f, -4f, -4f, -4f);
            UiKit.Frame(_leaveOutline, Color.yellow, 3f);
            _leaveOutline.gameObject.SetActive(false);
            _start = UiKit.Btn(w, "[Start]", StartGame, UiKit.Accent, 26);
            UiKit.At(_start.GetComponent<RectTransform>(), 1, 0, -20, 28, 360, 56);
            // Spectate takes the same spot as Start; RefreshChrome and Tick keep exactly one of
            // them active, depending on Outside.
            _watch = UiKit.Btn(w, "[Spectate]", WatchGame, UiKit.Accent, 26);
            UiKit.At(_watch.GetComponent<RectTransform>(), 1, 0, -20, 28, 360, 56);
            _watch.gameObject.SetActive(false); // RefreshChrome shows it outside a game

            // The profile card is parented to the screen root, so it overlays the whole window.
            _card = new ProfileCard(root, this);
            ShowTab(0);
        }

        // A vertical scrolling list inside area; an optional bar sits in the right gap.
        private static RectTransform Scroll(RectTransform area, out ScrollRect sr, float spacing,
            out RectTransform viewport, float rightGap, bool bar = false)
        {
            // A clear full-area box takes scroll and drag input over empty space. The content is
            // anchored across the top and grows through a ContentSizeFitter as VList children are
            // added, and the returned content is where callers add rows.
            UiKit.Fill(UiKit.Box(area, Color.clear, "Hit", true).rectTransform);
            var view = UiKit.Fill(UiKit.Rect("Viewport", area), 0, 0, rightGap, 0);
            view.gameObject.AddComponent<RectMask2D>();
            var content = UiKit.Rect("Content", view);
            content.anchorMin = new Vector2(0, 1);
            content.anchorMax = new Vector2(1, 1);
            content.pivot = new Vector2(0.5f, 1);
            content.sizeDelta = Vector2.zero;
            content.anchoredPosition = Vector2.zero;
            UiKit.VList(content, spacing);
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            sr = area.gameObject.AddComponent<ScrollRect>();
            sr.viewport = view;
            sr.content = content;
            sr.horizontal = false;
            sr.movementType = ScrollRect.MovementType.Clamped;
            sr.scrollSensitivity = 36f;
            // A bar only where the gap is wide enough to spare it.
            if (bar && rightGap >= 8f)
                UiKit.VScrollbar(area, sr, Mathf.Min(12f, rightGap - 4f));
            viewport = view;
            return content;
        }

        // A single row: label on the left, control on the right.
        private RectTransform Row(string label, string help, float h = 66, float controlWidth = 400)
        {
            // Each row is added to _settingsList, so settings controls can only be built while
            // BuildTab is filling the current tab.
            var row = UiKit.Box(_settingsList, ItemC, "Row", true);
            var rt = row.rectTransform;
            UiKit.Pref(rt, h);
            // Transparent until hovered; the edge images light up with the hint.
            UiKit.Frame(rt, Color.clear, 2f);
            // The label leaves room for the control on the right.
            var l = UiKit.Label(rt, label, 26, Txt, TextAlignmentOptions.MidlineLeft);
            // The label's right inset clears the control: with controlWidth 400 the label stops 26
            // + 400 + 18 = 444 px from the row's right edge.
            UiKit.Fill(l.rectTransform, 22, 0, 26 + controlWidth + 18, 0);
            l.enableWordWrapping = false;
            // Whole row is the hover target.
            HoverTip.Add(row, () => help);
            // The frame images are collected now, before the caller adds its control, so a
            // control's own frame (such as Toggle's check box) is not recolored on hover.
            var edges = rt.GetComponentsInChildren<Image>().Where(i => i.name.StartsWith("Edge")).ToArray();
            // Hovering the row puts its help into the hint bar and lights the edges; leaving
            // restores the tab hint and clears the edges.
            row.gameObject.AddComponent<RowHint>().Init(row, ItemC, ItemHov, () =>
            {
                _hint.text = help;
                foreach (var e in edges)
                    e.color = Bright;
            }, () =>
            {
                _hint.text = TabHint();
                foreach (var e in edges)
                    e.color = Color.clear;
            });
            return rt;
        }

        /// <summary>
        /// A single-line strip 40 px tall along the bottom of the settings panel, cut with an
        /// ellipsis when the help is too long.
        /// </summary>
        private static TextMeshProUGUI BuildHint(RectTransform center)
        {
            var hint = UiKit.Label(center, "", 18, DimTxt);
            var hr = hint.rectTransform;
            hr.anchorMin = Vector2.zero;
            hr.anchorMax = new Vector2(1, 0);
            hr.offsetMin = new Vector2(24, 10);
            hr.offsetMax = new Vector2(-24, 50);
            hint.enableWordWrapping = false;
            hint.overflowMode = TextOverflowModes.Ellipsis;
            return hint;
        }

        private void Section(string title)
        {
            // A section heading is only a label, 42 px tall; it registers no refresh closure.
            var t = UiKit.Label(_settingsList, title, 22, DimTxt, TextAlignmentOptions.BottomLeft);
            UiKit.Pref(t.rectTransform, 42);
            t.margin = new Vector4(8, 0, 0, 4);
        }

        // A framed checkbox whose inner fill shows the value.
        private void Toggle(string label, string help, Func<PartyOptions, bool> get, Action<PartyOptions, bool> set)
        {
            // A 38 px check box set 26 px in from the row's right edge, with a fill inset 8 px
            // that is visible only when the value is on.
            var c = UiKit.At(UiKit.Box(Row(label, help, controlWidth: 38), Color.clear, "Check", true).rectTransform,
                1, 0.5f, -26, 0, 38, 38);
            UiKit.Frame(c, Bright, 3f);
            var fill = UiKit.Fill(UiKit.Box(c, Bright, "Fill", false).rectTransform, 8, 8, 8, 8);
            var btn = c.gameObject.AddComponent<Button>();
            btn.transition = Selectable.Transition.None;
            // Flips the value read from the edit buffer. Change drops the click when this client
            // cannot edit.
            btn.onClick.AddListener(() => Change(o => set(o, !get(o))));
            _refresh.Add(() =>
            {
                // With no View (no room yet) the fill stays hidden.
                bool on = View != null && get(View);
                fill.gameObject.SetActive(on);
                btn.interactable = CanEdit;
            });
        }

        // The stepper: [<] value [>], wrapping at both ends. Where the choices suit a list, the
        // value box opens a dropdown instead and the arrows are hidden.
        private void Cycle(string label, string help, Func<PartyOptions, IList<(string key, string text)>> values,
            Func<PartyOptions, string> get, Action<PartyOptions, string> set,
            Func<PartyOptions, bool> visible = null)
        {
            var row = Row(label, help, controlWidth: 400);
            var box = UiKit.At(UiKit.Box(row, PanelC, "Value", true).rectTransform, 1, 0.5f, -26, 0, 400, 44);
            var value = UiKit.Label(box, "", 24, Light, TextAlignmentOptions.Center);
            UiKit.Fill(value.rectTransform, 50f, 0, 50f, 0);
            // The disclosure arrow appears only where the whole value box opens the picker.
            var chevron = UiKit.Label(box, "v", 22, Bright, TextAlignmentOptions.Center);
            UiKit.At(chevron.rectTransform, 1, 0.5f, -6, 0, 40, 44);
            // Set by the refresh closure and read by the value box's click, so the box ignores
            // clicks until the first refresh has judged the choices to suit a list.
            bool asList = false;
            var boxBtn = box.gameObject.AddComponent<Button>();
            boxBtn.transition = Selectable.Transition.None;
            boxBtn.onClick.AddListener(() =>
            {
                var o = View;
                if (!asList || !CanEdit || o == null)
                    return;
                // Opens a list of the current choices with the current key marked; the chosen key
                // goes through Change like a step does.
                Dropdown.Open(box, values(o), get(o), key => Change(e => set(e, key)));
            });
            box.gameObject.AddComponent<RowHint>().Init(box.gameObject.GetComponent<Image>(), PanelC, ItemHov);

            // Steps inside Change, so it reads and writes the edit buffer and wraps at both ends.
            // With keys 0,1,2 and current "2", +1 gives (2+1+3)%3 = 0. A current key missing from
            // the list counts as index 0, so + moves to the second entry.
            void Step(int step) => Change(o =>
            {
                var vs = values(o);
                if (vs.Count == 0) return;
                int d = Mathf.Max(0, vs.ToList().FindIndex(v => v.key == get(o)));
                set(o, vs[(d + step + vs.Count) % vs.Count].key);
            });
            var prev = Arrow(box, "<", 0f, () => Step(-1));
            var next = Arrow(box, ">", 1f, () => Step(1));
            var prevLabel = prev.GetComponentInChildren<TextMeshProUGUI>(true);
            var nextLabel = next.GetComponentInChildren<TextMeshProUGUI>(true);

            // Hides the row when its visible predicate fails (for example Team respawns with Teams
            // off), calling SetActive only on a change. A key missing from the choices shows as
            // its raw text, because the default tuple's text is null.
            _refresh.Add(() =>
            {
                var o = View;
                if (o == null) return;
                bool shown = visible == null || visible(o);
                if (row.gameObject.activeSelf != shown) row.gameObject.SetActive(shown);

                string key = get(o);
                var vs = values(o);
                var cur = vs.FirstOrDefault(v => v.key == key);
                value.text = cur.text ?? key;
                // The list-or-stepper choice is made again on every refresh, so a row can switch
                // modes when its choice list changes.
                asList = Dropdown.Suits(vs);
                // Stepper arrows stay only for steppers; list boxes get a chevron.
                prev.SetActive(CanEdit && !asList);
                next.SetActive(CanEdit && !asList);
                // Numeric steppers show - and + instead of arrows.
                bool numeric = Dropdown.Numeric(vs);
                prevLabel.text = numeric ? "-" : "<";
                nextLabel.text = numeric ? "+" : ">";
                chevron.gameObject.SetActive(CanEdit && asList);
                boxBtn.interactable = CanEdit && asList;
            });
        }

        /// <summary>
        /// A clear 48 × 44 hit area pinned to the value box's left (side 0) or right (side 1) edge,
        /// with a hover tint.
        /// </summary>
        private static GameObject Arrow(RectTransform box, string text, float side, Action onClick)
        {
            var arrowImg = UiKit.Box(box, Color.clear, text, true);
            UiKit.At(arrowImg.rectTransform, side, .5f, 0, 0, 48, 44);
            UiKit.Fill(UiKit.Label(arrowImg.rectTransform, text, 28, Bright, TextAlignmentOptions.Center).rectTransform);
            var b = arrowImg.gameObject.AddComponent<Button>();
            b.transition = Selectable.Transition.None;
            b.onClick.AddListener(() => onClick());
            arrowImg.gameObject.AddComponent<RowHint>().Init(arrowImg, Color.clear, ItemHov);
            return arrowImg.gameObject;
        }

        // A text input that commits when editing ends.
        private void TextField(string label, string help, Func<PartyOptions, string> get,
            Action<PartyOptions, string> set, Func<string, bool> valid = null,
            TMP_InputField.ContentType contentType = TMP_InputField.ContentType.Standard)
        {
            var row = Row(label, help, controlWidth: 640);
            var input = UiKit.Input(row, "", 24f, 32);
            input.contentType = contentType;
            UiKit.At(input.GetComponent<RectTransform>(), 1, 0.5f, -26, 0, 640, 44);
            input.GetComponent<Image>().color = PanelC;
            input.onEndEdit.AddListener(v =>
            {
                if (_suppress)
                    return;
                // Commits only for an editing host, only when the text differs from the buffer,
                // and only when the validator passes.
                if (CanEdit && _edit != null && v != get(_edit) && (valid == null || valid(v)))
                    Change(o => set(o, v));
                // After every edit the field is rewritten from View, so rejected input snaps back:
                // typing 1 into Player slots fails the check and the stored value returns.
                if (View != null) input.SetTextWithoutNotify(get(View));
            });
            _refresh.Add(() =>
            {
                var o = View;
                if (o == null)
                    return;
                input.interactable = CanEdit;
                // A focused field keeps what is being typed.
                if (!input.isFocused && input.text != get(o))
                {
                    _suppress = true;
                    input.text = get(o);
                    _suppress = false;
                }
            });
        }

        /// <summary>
        /// A read-only row with a fixed value; it registers no refresh closure.
        /// </summary>
        private void Info(string label, string value, string help)
        {
            UiKit.At(UiKit.Label(Row(label, help, controlWidth: 600), value, 22, Light,
                TextAlignmentOptions.MidlineRight).rectTransform, 1, 0.5f, -26, 0, 600, 44);
        }

        // The three settings screens. One screen at a time instead of all rows in one pane.

        private void BuildTab(int tab)
        {
            // The rows and their refresh closures are cleared together, so no closure is left
            // pointing at a destroyed control.
            UiKit.Clear(_settingsList);
            _refresh.Clear();
            if (tab == 0)
            {
                Section("General");
                TextField("Room name", "Shown in the room listing.", o => o.Name,
                    (o, v) => o.Name = v);
                Toggle("Public room", "Listed in ROOM LISTING. Off: join with the code only.",
                    o => o.Public, (o, v) => o.Public = v);
                // Parsed with the invariant culture. The validator accepts 0 or any integer of at
                // least 2, so 1 or -3 reverts.
                TextField("Player slots", "Enter 0 for unlimited player slots, or an integer of at least 2. " +
                          "Room entry is unlimited: new arrivals spectate when slots are full. " +
                          "Lowering this keeps existing players. Teams still allow 4 players each.",
                    o => o.MaxPlayers.ToString(CultureInfo.InvariantCulture),
                    (o, v) => { if (int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)) o.MaxPlayers = n; },
                    v => int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) && (n == 0 || n >= 2),
                    TMP_InputField.ContentType.IntegerNumber);
                Toggle("Ranked mod lock", "Only players whose mods pass the ranked check can join.",
                    o => o.ModLock, (o, v) => o.ModLock = v);

                Section("Mode");
                // Maps the Teams flag onto two keys.
                Cycle("Mode", "Teams: pick a color; each team plays together in its captain's ship " +
                    "(up to 4 per team). The team's ship value counts.",
                    _ => new[] { ("ffa", "Free for all"), ("teams", "Teams") },
                    o => o.Teams ? "teams" : "ffa",
                    (o, v) => o.Teams = v == "teams");
            }
            else if (tab == 1)
            {
                Section("Preset");
                // The getter shows Custom for a null preset, and ApplyPreset overwrites the rule
                // fields; Change keeps the new preset key because it differs from the one before.
                Cycle("Preset", "Default: 3 deaths and 10% death penalty. Monster hunter: 20x enemies, no enemy limits or invincible enemies, 20+ inside, one life, Wipe off and instant takeoff / landing. Most kills wins.",
                    _ => Presets(), o => o.Preset ?? "custom", ApplyPreset);

                Section("Rules");
                // The choices come from LifeSteps, so the stepper goes 10 → 12 → 15 and wraps from
                // 99 back to 1. A stored 11 is not a step, so it shows as "11" and + moves to 2.
                Cycle("Max deaths", "Free for all: on this death you are out. Ranked uses 2 or 3 based on the lower rank. Teams: the respawns the whole team shares.",
                    _ => LifeSteps.Select(n => (n.ToString(), n.ToString())).ToList(),
                    o => o.Lives.ToString(), (o, v) => o.Lives = int.Parse(v));
                Cycle("Live score", "What the top bar and live standings count during the game. " +
                    "Kills counts enemies killed. The final score follows the win condition.\n" +
                    "Ship + cruiser: scrap in the ship and in the cruiser (a destroyed cruiser counts for nothing). " +
                    "Ship: scrap in the ship. Held once: every scrap a player has picked up.",
                    _ => new[] { ("ship_cruiser", "Ship + cruiser"), ("ship", "Ship only"),
                        ("held", "Held once"), ("kills", "Kills") },
                    o => o.ScoreMode ?? "ship_cruiser", (o, v) => o.ScoreMode = v);
                Cycle("Team respawns", "On: dead teammates respawn while the team's shared Max deaths last " +
                    "(3: after three respawns the next death is final). Off: the dead spectate.",
                    _ => new[] { ("off", "Off"), ("on", "On") },
                    o => o.TeamRespawn ? "on" : "off", (o, v) => o.TeamRespawn = v == "on",
                    o => o.Teams);
                Toggle("Perfect game", "Leave the moon without taking any damage (no hit, no fall damage, " +
                    "no death) and your final score gets +5 %. On in ranked and quick play.",
                    o => o.Perfect, (o, v) => o.Perfect = v);

                Section("Setup  (rolled like a ranked match)");
                // Random and Moon Vote come first, then every name in Core.I.Net.Moons, used as
                // both key and text; when that list is null only the first two are offered.
                Cycle("Moon", "Random: roll a moon or Moon Vote. Moon Vote: choose by votes; tied " +
                    "top choices are picked randomly. Everyone gets the same moon and seed.",
                    _ => new[] { ("random", "Random roll"), ("vote", "Moon Vote") }
                    .Concat((Core.I.Net.Moons ?? new List<string>()).Select(m => (m, m))).ToList(),
                    o => o.Moon, (o, v) => o.Moon = v);
                // Shown only while Moon is random.
                Cycle("Moon rerolls", "Rerolls after the moon roll. A reroll happens when more than " +
                    "half of the players vote for it.",
                    _ => new[] { ("0", "0"), ("1", "1"), ("2", "2") },
                    o => o.Rerolls.ToString(), (o, v) => o.Rerolls = int.Parse(v),
                    o => o.Moon == "random");
                // Offers 0 to Proto.Tools.Length; with 10 tools that is 11 choices, and 0 reads
                // Off.
                Cycle("Tool bans", "Everyone votes for a tool; this many of the most voted tools are removed. Off: no ban vote.",
                    _ => Enumerable.Range(0, Proto.Tools.Length + 1)
                        .Select(n => (n.ToString(), n == 0 ? "Off" : n.ToString())).ToList(),
                    o => o.BanCount.ToString(), (o, v) => o.BanCount = int.Parse(v));
                Toggle("Secret Vote", "Hide everyone's tool choices until voting ends. " +
                    "Only choosing / locked-in status is shown.",
                    o => o.SecretVote, (o, v) => o.SecretVote = v);
                Toggle("Essential Tool Protection", "Protect essential tools on each moon. " +
                    "Conflicting bans are decided randomly.", o => o.EssentialToolProtection,
                    (o, v) => o.EssentialToolProtection = v);
            }
            else
            {
                Section("Event");
                // Roll and none are always offered; any other event is offered only if
                // Proto.EventAvailable accepts it for the room's game version, with 0 when there
                // is no state. Changing the event clears EventDetail so a detail from the old
                // event does not carry over.
                Cycle("Event", "Roll: a random event or none, with the odds the LCF admins set " +
                    "(see the website). Plus the seed's own anomalies. Only events this game version has.",
                    _ => RoomSettingsPanel.EventChoices(RoomSettingsPanel.Events.Where(e =>
                            e.Item1 == "roll" || e.Item1 == "none" ||
                            Proto.EventAvailable(e.Item1, State?.GameVersion ?? 0))).ToList(),
                    o => o.Event, (o, v) => { o.Event = v; o.EventDetail = null; });
                // Shown only when Event is roll; 1 to 5.
                Cycle("Event count", "How many events are rolled. 1: one roll, which can also be no event. " +
                    "2 or more: that many different events, always.",
                    _ => Enumerable.Range(1, 5).Select(n => (n.ToString(), n.ToString())).ToList(),
                    o => o.EventCount.ToString(), (o, v) => o.EventCount = int.Parse(v),
                    o => o.Event == "roll");
                // The detail list follows the Event value, and the last branch covers infestation.
                // The empty key means Random and is stored as null.
                Cycle("Event detail", "Which weather / which enemy. Random: rolled at start.",
                    o => o.Event == "weather" ? new[] { ("", "Random"), ("rainy", "Rainy"), ("stormy", "Stormy"), ("flooded", "Flooded"), ("eclipsed", "Eclipsed") }
                        : o.Event == "gold_rush" ? new[] { ("", "Random"), ("gold_bar", "Gold bar"), ("cash_register", "Cash register") }
                        : new[] { ("", "Random"), ("hoarding_bug", "Hoarding bug"), ("nutcracker", "Nutcracker") },
                    o => o.EventDetail ?? "", (o, v) => o.EventDetail = string.IsNullOrEmpty(v) ? null : v,
                    o => o.Event == "weather" || o.Event == "infestation" || o.Event == "gold_rush");
                Section("Match");
                Cycle("Win condition", "Ship value: the most scrap value on your ship wins. Scrap count: the most scrap items on your ship wins, whatever they are worth. Kill enemies: the most enemies killed in your game wins (you still have to leave the moon).",
                    _ => new[] { ("value", "Ship value"), ("count", "Scrap count"), ("kills", "Kill enemies"), ("speedrun", "Speedrun") },
                    o => o.WinCondition ?? "value", (o, v) => o.WinCondition = v);
                // Shown only for the speedrun win condition.
                Cycle("Speedrun target", "The run is complete once the ship holds this share of all the scrap the moon spawned " +
                    "(20%: $200 of $1,000); the ship then takes off by itself. The fastest complete run wins; runs that never got there come after, by ship value.",
                    _ => new[] { ("5", "5%"), ("10", "10%"), ("20", "20%"), ("30", "30%"), ("50", "50%"), ("75", "75%"), ("100", "100%") },
                    o => o.TargetPct.ToString(), (o, v) => o.TargetPct = int.Parse(v),
                    o => o.WinCondition == "speedrun");
                Cycle("Death penalty", "Each death takes this much off the value of every scrap item. " +
                    "Ranked: 5% or 10% based on the lower rank. Quick play: 10%.",
                    _ => new[] { ("0", "Off"), ("5", "-5%"), ("10", "-10%"), ("50", "-50%") },
                    o => o.DeathPenalty.ToString(), (o, v) => o.DeathPenalty = int.Parse(v));
                Toggle("Wipe", "Reset the score to zero when all lives are lost or the team is wiped. Off: keep the earned score; the separate death penalty still applies.",
                    o => o.Wipe, (o, v) => o.Wipe = v);
                Toggle("Instant Takeoff", "Skip ship departure delays while keeping score submission and scene unloading. Hunter enables this by default.",
                    o => o.InstantTakeoff, (o, v) => o.InstantTakeoff = v);
                Toggle("Instant Landing", "Skip landing delays once players and level generation are ready. Hunter enables this by default.",
                    o => o.InstantLanding, (o, v) => o.InstantLanding = v);
                Info("Time limit", "25 minutes", "Anyone still on the moon when time runs out scores 0.");
                Section("Start alert");
                // The setter also marks the preset Custom.
                TextField("Start alert", "Shown big to everyone when the ship lands. Leave it empty for no alert.",
                    o => o.StartAlert ?? "", (o, v) => { o.StartAlert = v; o.Preset = "custom"; });
                Cycle("Alert color", "The color of the start alert.",
                    _ => new[] { ("#fdac0d", "Orange"), ("#ff3b1f", "Red"), ("#ffd34d", "Yellow"), ("#3ddc84", "Green"), ("#4da3ff", "Blue"), ("#ffffff", "White") },
                    o => o.StartAlertColor ?? "#fdac0d", (o, v) => o.StartAlertColor = v);

                Section("Monsters");
                // Whole values show with one decimal (20 → "20.0") and others in round-trip form
                // (1.25 → "1.25"). The validator needs a finite number from 1 to 100.
                TextField("Spawn multiplier", "Enter a multiplier from 1 to 100. Decimals such as 1.25 are allowed. Multiply the moon's enemy power capacity. Ranked uses the lower player's configured rank range.",
                    o => o.SpawnMult.ToString(o.SpawnMult % 1f == 0f ? "0.0" : "R", CultureInfo.InvariantCulture),
                    (o, v) => { if (float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float n)) o.SpawnMult = n; },
                    v => float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float n) && !float.IsNaN(n) && !float.IsInfinity(n) && n >= 1f && n <= 100f,
                    TMP_InputField.ContentType.DecimalNumber);
                // Accepts 0 to 100. The -1 that SetDefault writes shows as "-1" until a valid
                // number replaces it.
                TextField("Inside minimum", "Enter an integer from 0 to 100. At least this many enemies are planned inside each hour, keeping any higher game minimum. An existing -1 keeps the legacy weather-based minimum until edited.",
                    o => o.MinInside.ToString(CultureInfo.InvariantCulture), (o, v) => { if (int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)) o.MinInside = n; },
                    v => int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) && n >= 0 && n <= 100,
                    TMP_InputField.ContentType.IntegerNumber);
                Toggle("No enemy limit", "Every enemy's own limit is lifted: two brackens, several jesters...",
                    o => o.NoEnemyCap, (o, v) => o.NoEnemyCap = v);
                Toggle("Invincible enemies", "Enemies that cannot be killed (coil-head, jester, ghost girl, ...) " +
                    "can spawn. Off: they never do.",
                    o => o.InvincibleEnemies, (o, v) => o.InvincibleEnemies = v);
                // Built only when the room's allowed modes include augment; SetState rebuilds the
                // tab when that set changes.
                if (CanSeeSpecialEvents)
                {
                    Section("Events");
                    // Mode holds "augment" when on and an empty string when off.
                    Toggle("Augment", "Personal augment choices after landing. Developer / Youtuber badge owners can enable this event; everyone can use augments. The Augment preset uses Default rules with this event enabled.",
                        o => o.Mode == "augment", (o, v) => o.Mode = v ? "augment" : "");
                }
            }
            // Fills the new controls from the current View.
            RefreshAll();
        }
        /// <summary>
        /// Resets the rule, scoring, alert, vote and event fields. Name, Public, MaxPlayers,
        /// ModLock, Teams, Moon, Rerolls and TeamRespawn keep their values, and Preset is set by
        /// ApplyPreset.
        /// </summary>
        private static void SetDefault(PartyOptions o)
        {
            o.Mode = "";
            o.Lives = PartyOptions.DefaultLives;
            o.WinCondition = "value";
            o.ScoreMode = "ship_cruiser";
            o.DeathPenalty = 10;
            o.Wipe = true;
            o.InstantTakeoff = false;
            o.InstantLanding = false;
            o.Perfect = true;
            o.SpawnMult = 1f;
            o.MinInside = -1;
            o.NoEnemyCap = false;
            o.InvincibleEnemies = true;
            o.StartAlert = "COLLECT AS MUCH SCRAP AS YOU CAN";
            o.StartAlertColor = "#fdac0d";
            o.TargetPct = 20;
            o.BanCount = 2;
            o.SecretVote = true;
            o.EssentialToolProtection = true;
            o.Event = "roll";
            o.EventDetail = null;
            o.EventCount = 1;
        }

        /// <summary>
        /// Starts from Default and then sets only what differs: one life, kills for both the win
        /// condition and live score, no ban vote, and no event.
        /// </summary>
        private static void SetHunter(PartyOptions o)
        {
            SetDefault(o);
            o.SpawnMult = 20f;
            o.Wipe = false;
            o.InstantTakeoff = true;
            o.InstantLanding = true;
            o.NoEnemyCap = true;
            o.MinInside = 20;
            o.InvincibleEnemies = false;
            o.Lives = 1;
            o.WinCondition = o.ScoreMode = "kills";
            o.BanCount = 0;
            o.Event = "none";
            o.EventDetail = null;
            o.StartAlert = "KILL AS MANY MONSTERS AS YOU CAN";
            o.StartAlertColor = "#ff3b1f";
        }

        /// <summary>
        /// Default rules with the speedrun win condition at a 20% target and its own alert.
        /// </summary>
        private static void SetSpeedrun(PartyOptions o)
        {
            SetDefault(o);
            o.WinCondition = "speedrun";
            o.TargetPct = 20;
            o.StartAlert = "SPEEDRUN: BRING BACK 20% OF THE SCRAP, FAST";
            o.StartAlertColor = "#3ddc84";
        }

        /// <summary>
        /// An unknown key, including custom, leaves every field as it is and only records the key.
        /// </summary>
        private static void ApplyPreset(PartyOptions o, string preset)
        {
            if (preset == "default") SetDefault(o);
            else if (preset == "hunter") SetHunter(o);
            else if (preset == "speedrun") SetSpeedrun(o);
            else if (preset == "augment") { SetDefault(o); o.Mode = "augment"; }
            o.Preset = preset;
        }

        /// <summary>
        /// Augment is listed when the room allows it, and also for viewers who cannot edit when the
        /// current mode is augment, so their box shows the label and not the raw key.
        /// </summary>
        private IList<(string key, string text)> Presets()
        {
            var values = new List<(string, string)>
            {
                ("custom", "Custom"), ("default", "Default (ranked)"), ("hunter", "Monster hunter"),
                ("speedrun", "Speedrun")
            };
            if ((State?.AllowedModes?.Contains("augment") ?? false) || (!CanEdit && View?.Mode == "augment"))
                values.Add(("augment", "Augment"));
            return values;
        }

        /// <summary>
        /// Marks the selected tab button, resets the hint, then rebuilds the rows for that tab.
        /// </summary>
        private void ShowTab(int tab)
        {
            _tab = tab;
            for (int i = 0; i < 3; i++) UiKit.Lc(_tabs[i]).Selected = (i == tab);
            _hint.text = TabHint();
            BuildTab(tab);
        }

        /// <summary>
        /// The checks run in order: quickplay first, then a room this client cannot edit, and
        /// otherwise the general hint, which also covers the case with no room.
        /// </summary>
        private string TabHint()
        {
            if (IsQuick)
                return "Quickplay rules are chosen by the server. Two players start a 15-second countdown.";
            if (!CanEdit && State != null)
                return "Settings are chosen by the host.";
            return "Hover over a setting for more info. A Developer or Youtuber badge is required to enable Augment.";
        }

        /// <summary>
        /// Mutates the buffer in place and then sends the whole options object, not just the
        /// changed field.
        /// </summary>
        private void Change(Action<PartyOptions> edit)
        {
            if (!CanEdit || _edit == null)
                return;
            SoundFx.Tick(1.1f);
            string previous = _edit.Preset;
            edit(_edit);
            // Choosing a preset sets its key; every other edit makes the options Custom.
            if (_edit.Preset == previous)
                _edit.Preset = "custom";
            // Redraw now; SettingsApplied replaces the edit buffer once the server confirms.
            _pendingUpdateId = Guid.NewGuid().ToString("N");
            Core.I.Net.Send(new { t = "party_update", options = _edit, request_id = _pendingUpdateId });
            RefreshAll();
        }

        /// <summary>
        /// Ignores empty or stale ids. On a match it clears the pending id and copies whatever
        /// options State holds at that moment into the buffer.
        /// </summary>
        public void SettingsApplied(string requestId)
        {
            if (string.IsNullOrEmpty(requestId) || _pendingUpdateId != requestId) return;
            _pendingUpdateId = null;
            if (State != null) _edit = State.Options.Clone();
            RefreshAll();
        }

        private void RefreshAll() { foreach (var a in _refresh) a(); RefreshChrome(); }

        /// <summary>
        /// Order matters. The palette is set first so rows and team buttons use this room's colors,
        /// newRoom is worked out before State is replaced, and scopeChanged compares the old and
        /// new allowed modes with null treated as empty.
        /// </summary>
        public void SetState(PartyState s)
        {
            Proto.SetTeamPalette(s.TeamPalette);
            Core.I.RoomChat.Enter(s.Code);
            bool newRoom = State == null || State.Code != s.Code;
            if (newRoom)
                ResetLeaveShortcut();
            bool scopeChanged = !(State?.AllowedModes ?? new List<string>()).SequenceEqual(s.AllowedModes ?? new List<string>());
            State = s;
            foreach (var m in s.Members)
                _card.Refresh(m.Profile);
            // Keyed by room code, so the countdown follows this room's start time.
            _countdown.Sync(s.Code, s.StartInMs, Time.realtimeSinceStartup);
            if (newRoom)
            {
                _pendingUpdateId = null;
                _card.Hide();
            }
            // Only a host can have an edit pending; this also drops a pending id after host is
            // handed to someone else.
            if (!IsHost)
                _pendingUpdateId = null;
            // While a host edit is pending, the local buffer is kept.
            if (_pendingUpdateId == null)
                _edit = s.Options.Clone();
            RefreshCode();
            _kind.text = IsQuick ? "quickplay" : (s.Options.Public ? "public room" : "private room");
            // Example: version 49 and name Fun give "[v49] [Fun]", with the version in dim color;
            // version 0 leaves out the tag.
            _roomTitle.text = (s.GameVersion > 0
                ? "<color=#b4500c>[v" + s.GameVersion + "]</color> " : "")
                + "[" + s.Options.Name + "]";
            int spectators = s.Members.Count(x => x.Spectator), players = s.Members.Count - spectators;
            // Example: 3 players, MaxPlayers 0 and 1 spectator give "3 Players / Unlimited +1
            // spectating".
            _playersTitle.text = players + " Player" + (players == 1 ? "" : "s")
                + "  <size=60%><color=#b4500c>/ " + (s.Options.MaxPlayers == 0 ? "Unlimited" : s.Options.MaxPlayers.ToString())
                + (spectators > 0 ? "   +" + spectators + " spectating" : "") + "</color></size>";

            UiKit.Clear(_players);
            var me = Core.I.Net.Me?.SteamId;
            bool teams = s.Options.Teams;
            _teamBar.gameObject.SetActive(teams);
            // The chat panel's top moves down 96 px to make room for the team strip.
            _chatPanel.offsetMax = new Vector2(-20, teams ? -208f : -112f);
            _rule.text = teams ? "Teams  -  highest team ship value wins"
                               : "Free for all  -  highest ship value wins";
            RefreshTeams();
            // With teams, members are sorted by team, with those without a team last
            // (int.MaxValue), and captains first within each team. The stable OrderBy then moves
            // spectators to the end without changing that order.
            var order = teams
                ? (IEnumerable<PartyMember>)s.Members.OrderBy(x => x.Team ?? int.MaxValue).ThenByDescending(x => x.Captain)
                : s.Members;
            foreach (var m in order.ToList().OrderBy(x => x.Spectator))
                PlayerRow(m, m.Profile?.SteamId == me);
            // A new room or a changed set of allowed modes rebuilds the tab.
            if (newRoom || scopeChanged) ShowTab(_tab); else RefreshAll();
            SyncChat();
        }

        /// <summary>
        /// Leaves room chat and drops the room state. The team palette falls back to the running
        /// match's palette only when that match is a party match.
        /// </summary>
        public void Clear()
        {
            ResetLeaveShortcut();
            Core.I.RoomChat.Leave();
            SyncChat();
            State = null;
            Proto.SetTeamPalette(Core.I.Match?.IsParty == true ? Core.I.Match.TeamPalette : null);
            _teamPaletteKey = null;
            RefreshCode();
            _countdown.Sync(null, null, Time.realtimeSinceStartup);
            _edit = null;
            _pendingUpdateId = null;
            _card.Hide();
        }

        /// <summary>
        /// An 84 px row. The local player's row gets an orange frame, and in teams mode a 7 px team
        /// color stripe sits on the left edge.
        /// </summary>
        private void PlayerRow(PartyMember m, bool mine)
        {
            var row = UiKit.Box(_players, ItemC, "Player", true);
            var rt = row.rectTransform;
            UiKit.Pref(rt, 84);
            UiKit.Frame(rt, mine ? Bright : Color.clear, 3f);
            // Teams get a colored stripe; free for all goes without.
            if (State != null && State.Options.Teams && m.Team.HasValue)
                UiKit.At(UiKit.Box(rt, UiKit.Hex(Proto.TeamColorHex(m.Team)), "Team", false).rectTransform,
                    0, 0.5f, 0, 0, 7, 84);
            var av = SteamAvatar.Create(rt, 66);
            UiKit.At(av.rectTransform, 0, 0.5f, 9, 0, 66, 66);
            SteamAvatar.Set(av, m.Profile?.SteamId);

            var name = UiKit.RawLabel(rt, m.Profile?.Name ?? "?", 28,
                m.Spectator ? DimTxt : Bright, TextAlignmentOptions.TopLeft);
            UiKit.At(name.rectTransform, 0, 1, 88, -8, 240, 36);
            name.enableWordWrapping = false;
            string score = m.Profile?.FormatTr() ?? "-";
            UiKit.At(UiKit.Label(rt, score, 18, DimTxt, TextAlignmentOptions.BottomLeft).rectTransform, 0, 0, 88, 10, 200, 26);
            if (UiKit.HasRank(m.Profile?.Rank)) UiKit.At(UiKit.RankBadge(rt, m.Profile.DisplayRank, 22).rectTransform, 0, 0, 196, 12, 28, 22);

            // Precedence: spectator, then captain, then host, then last place such as "#2"; a
            // member with none of these gets no tag.
            var tag = m.Spectator ? (m.Host ? "HOST  SPEC" : "SPEC")
                : m.Captain ? (m.Host ? "HOST  CPT" : "CAPTAIN")
                : m.Host ? "HOST"
                : m.LastPlace.HasValue ? "#" + m.LastPlace : "";
            if (tag.Length > 0)
            {
                var t = UiKit.Label(rt, tag, 18, m.Host ? Bright : DimTxt, TextAlignmentOptions.TopRight);
                UiKit.At(t.rectTransform, 1, 1, -12, -10, 110, 26);
            }

            var pick = rt.gameObject.AddComponent<Button>();
            pick.transition = Selectable.Transition.None;
            pick.onClick.AddListener(() =>
            {
                SoundFx.Click();
                _card.Show(m);
            });
            row.gameObject.AddComponent<RowHint>().Init(row, ItemC, ItemHov);

            // Kick only outside a running game.
            if (CanEdit && !mine && State != null && !State.InGame)
            {
                // The SteamId is captured when the row is built; SetState rebuilds every row on
                // each snapshot.
                string sid = m.Profile?.SteamId;
                UiKit.At(UiKit.Btn(rt, "KICK", () => Core.I.Net.Send(new { t = "party_kick", steam_id = sid }), UiKit.Bad, 18)
                    .GetComponent<RectTransform>(), 1, 0, -8, 8, 76, 32);
            }
        }

        /// <summary>
        /// Start label cases: "[In game]" while running; quickplay shows the countdown or waiting;
        /// an editing host sees the joined count, such as "[Start - 3 players]"; others see
        /// "[Waiting for host]".
        /// </summary>
        private void RefreshChrome()
        {
            bool canEdit = CanEdit;
            _addTeam.gameObject.SetActive(IsHost);
            _addTeam.interactable = canEdit && State?.Options.Teams == true;
            bool starting = State?.InGame == true;
            _start.interactable = canEdit && !starting;
            int joined = State?.Members.Count(x => !x.Spectator) ?? 0;
            // Counts joined players, not spectators.
            UiKit.SetLabel(_start, starting ? "[In game]"
                : IsQuick ? (_countdown.Running ? CountdownLabel() : "[Waiting for 2 players]")
                : canEdit ? $"[Start  -  {joined} player{(joined == 1 ? "" : "s")}]" : "[Waiting for host]");
            // Outside the running game the Start button gives way to Spectate.
            bool outside = Outside;
            // Start and Spectate are each toggled only when their state differs from Outside.
            if (_start.gameObject.activeSelf == outside) _start.gameObject.SetActive(!outside);
            if (_watch.gameObject.activeSelf != outside) _watch.gameObject.SetActive(outside);
            bool watchable = State?.Watchable ?? false;
            _watch.interactable = watchable;
            UiKit.SetLabel(_watch, watchable ? "[Spectate the game]" : "[Game is being set up...]");
            // A spectator can only become a player again while a slot is free.
            bool spec = Mine?.Spectator ?? false;
            UiKit.SetLabel(_role, spec ? "[Role: Spectator]" : "[Role: Player]");
            UiKit.Lc(_role).Selected = spec;
            // "Full" needs a positive limit. With MaxPlayers 4 and 4 joined, a spectator cannot
            // switch back, while a player can still switch to spectator.
            bool full = State?.Options.MaxPlayers > 0 && joined >= State.Options.MaxPlayers;
            _role.interactable = !spec || !full;
            if (spec && full)
                UiKit.SetLabel(_role, "[Spectator - player slots full]");
        }

        /// <summary>
        /// Asks the server for the opposite of the current role; the displayed role changes only
        /// when a new snapshot arrives.
        /// </summary>
        private void ToggleRole()
        {
            var m = Mine; if (m == null) return;
            SoundFx.Tick(1.2f);
            Core.I.Net.Send(new { t = "party_spectate", on = !m.Spectator });
        }

        // Joins the running party game as a spectator.
        private void WatchGame()
        {
            if (!Outside || State?.Watchable != true)
                return;
            SoundFx.Lock();
            Core.I.RequestPartyWatch();
        }

        /// <summary>
        /// Sends the start request only from an editing host while the game is not running.
        /// </summary>
        private void StartGame()
        {
            if (!CanEdit || State == null || State.InGame) return;
            SoundFx.Lock();
            Core.I.Net.Send(new { t = "party_start" });
        }
        /// <summary>
        /// Copies the raw code without the leading #, even in streamer mode where the plate shows
        /// ????.
        /// </summary>
        private void CopyCode()
        {
            if (State == null || IsQuick) return;
            GUIUtility.systemCopyBuffer = State.Code;
            SoundFx.Tick(1.3f);
            _ui.Toast("Room code copied to clipboard.", UiKit.Good);
        }

        /// <summary>
        /// The plate is hidden in quickplay and outside a room; streamer mode masks the code on
        /// screen.
        /// </summary>
        private void RefreshCode()
        {
            bool room = State != null && !IsQuick;
            _codeBox.gameObject.SetActive(room);
            _code.text = room ? (Plugin.StreamerMode?.Value == true ? "????" : "#" + State.Code) : "";
        }

        /// <summary>
        /// Each replayed line is added through AddChat; the second callback empties the chat view
        /// whenever Replay calls it.
        /// </summary>
        public void SyncChat() => Core.I.RoomChat.Replay(ref _chatCursor, line =>
                AddChat(line.Name, line.Text, line.System, line.Prefix), () => UiKit.Clear(_chat));

        /// <summary>
        /// The field is cleared and refocused even when the message is blank; only non-blank
        /// trimmed text is sent.
        /// </summary>
        private void SendChat(string text)
        {
            text = (text ?? "").Trim();
            _chatInput.text = "";
            _chatInput.ActivateInputField();
            if (text.Length == 0) return;
            Core.I.Net.Send(new { t = "chat", text });
        }

        /// <summary>
        /// Name and text pass through Esc so they cannot add rich text tags, while the prefix is
        /// inserted as given and turns on the gradient. Only the newest 80 lines are kept, and
        /// forcing a canvas update lets the new height count before the view snaps to the bottom
        /// (0).
        /// </summary>
        public void AddChat(string name, string text, bool system, string prefix = null)
        {
            var line = system ? "<color=#b4500c><i>" + Esc(text) + "</i></color>"
                : prefix + "<color=#fdac0d>" + Esc(name) + "</color>  <color=#ffe3c4>" + Esc(text) + "</color>";
            var lh = UiKit.RawLabel(_chat, line, 19, Light, TextAlignmentOptions.TopLeft);
            if (!string.IsNullOrEmpty(prefix)) GradientText.On(lh);
            lh.overflowMode = TextOverflowModes.Overflow;
            lh.margin = new Vector4(8, 2, 8, 2);
            lh.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            while (_chat.childCount > 80) Object.DestroyImmediate(_chat.GetChild(0).gameObject);
            Canvas.ForceUpdateCanvases();
            _chatScroll.verticalNormalizedPosition = 0f;
        }

        /// <summary>
        /// Example: 7 s shows "[Starts in 7s]", 2 s shows a large "2 STARTING", and 0 shows
        /// "[Starting...]".
        /// </summary>
        private string CountdownLabel()
        {
            int remaining = _countdown.Seconds(Time.realtimeSinceStartup);
            if (remaining == 0) return "[Starting...]";
            // Last 3 s: big numerals.
            return remaining <= 3 ? $"<size=125%><b>{remaining}</b></size>  STARTING" : $"[Starts in {remaining}s]";
        }

        /// <summary>
        /// Deletes angle brackets rather than escaping them: "a&lt;b&gt;c" becomes "abc"; null
        /// becomes empty.
        /// </summary>
        private static string Esc(string s) => (s ?? "").Replace("<", "").Replace(">", "");

        /// <summary>
        /// Chat replays even while the screen is hidden. When it is hidden, the leave shortcut and
        /// chat hotkey are reset and nothing else runs.
        /// </summary>
        public void Tick()
        {
            SyncChat();
            if (!Root.gameObject.activeSelf)
            {
                ResetLeaveShortcut(); ChatKey.Cancel(_chatInput, ref _chatStrip); return;
            }
            if (State != null)
            {
                RefreshCode();
                if (IsQuick && !State.InGame)
                {
                    // Quickplay: the server runs the countdown; the button shows it and pulses
                    // over the final 3 s.
                    UiKit.SetLabel(_start, _countdown.Running ? CountdownLabel() : "[Waiting for 2 players]");
                    _start.interactable = false;
                    int remaining = _countdown.Seconds(Time.realtimeSinceStartup);
                    bool final = _countdown.Running && remaining <= 3;
                    UiKit.Lc(_start).Selected = final;
                    // The scale pulses between 0.965 and 1.035 at 12 radians per second, in
                    // unscaled time.
                    _start.transform.localScale = Vector3.one * (final ? 1f + 0.035f * Mathf.Sin(Time.unscaledTime * 12f) : 1f);
                    // The chime sounds only on frames where the countdown reports that one is due.
                    if (_countdown.TakeChime(Time.realtimeSinceStartup))
                        SoundFx.Countdown();
                }
            }
            // RefreshChrome runs again when Outside has flipped since the last time it ran, so
            // Start and Spectate swap without waiting for a snapshot.
            if (State != null && _watch.gameObject.activeSelf != Outside)
                RefreshChrome();
            // Example: content 1000 and viewport 400 give a ratio of 0.4; a 500 px track gets a
            // 200 px thumb at y 0 at the top (position 1) and at y -300 at the bottom (position
            // 0). Empty content fills the whole track.
            float content = _players.rect.height, view = _playersVp.rect.height;
            float ratio = content <= 0 ? 1f : Mathf.Clamp01(view / content);
            float track = ((RectTransform)_thumb.parent).rect.height;
            _thumb.sizeDelta = new Vector2(0, track * ratio);
            _thumb.anchoredPosition = new Vector2(0, -(1f - _playersScroll.verticalNormalizedPosition) * track * (1f - ratio));
            TickLeaveShortcut();
            var keyboard = Keyboard.current;
            // The chat key stands down while Escape or a submenu owns the keyboard.
            if (!(keyboard?.escapeKey.wasPressedThisFrame ?? false) && !_card.Visible && !Dropdown.OwnsEsc)
            {
                ChatKey.Tick(_chatInput, ref _chatStrip);
            }
        }

        /// <summary>
        /// Disarms the shortcut and hides its outline.
        /// </summary>
        private void ResetLeaveShortcut()
        {
            _leaveShortcut.Reset();
            _leaveOutline.gameObject.SetActive(false);
        }

        /// <summary>
        /// Only sends the request; local room state is dropped by Clear, which is not called here.
        /// </summary>
        private void LeaveRoom()
        {
            ResetLeaveShortcut();
            SoundFx.Cancel();
            Core.I.Net.Send(new { t = "leave" });
        }

        /// <summary>
        /// Any key other than Escape, any mouse button or any scroll this frame counts as
        /// declining. The shortcut is disabled with no room, in quickplay, while a dropdown owns
        /// Escape, while the card is open, or while a text field has focus.
        /// </summary>
        private void TickLeaveShortcut()
        {
            var keyboard = Keyboard.current;
            bool escape = keyboard?.escapeKey.wasPressedThisFrame ?? false;
            bool decline = false;
            if (keyboard != null)
            {
                foreach (var key in keyboard.allKeys)
                    if (!ReferenceEquals(key, keyboard.escapeKey) && key.wasPressedThisFrame)
                    {
                        decline = true;
                        break;
                    }
            }
            var mouse = Mouse.current;
            if (mouse != null)
                decline |= mouse.leftButton.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame ||
                    mouse.middleButton.wasPressedThisFrame || mouse.forwardButton.wasPressedThisFrame ||
                    mouse.backButton.wasPressedThisFrame || mouse.scroll.ReadValue().sqrMagnitude > 0f;
            // True when the selected UI object is a focused text input, so Escape inside a field
            // does not arm leaving.
            bool editing = EventSystem.current?.currentSelectedGameObject?.GetComponent<TMP_InputField>()?.isFocused ?? false;
            bool disabled = State == null || IsQuick || Dropdown.OwnsEsc || _card.Visible || editing;
            if (escape)
                ChatKey.Cancel(_chatInput, ref _chatStrip);
            bool leave = _leaveShortcut.Tick(escape, decline, disabled);
            _leaveOutline.gameObject.SetActive(_leaveShortcut.Armed);
            // Escape closes an open card unless a dropdown claims Escape; while the card is open
            // the shortcut is disabled, so that Escape does not arm it.
            if (escape && _card.Visible && !Dropdown.OwnsEsc) _card.Hide();
            if (leave) LeaveRoom();
        }

        // ROOM-ONLY TEAM UI -------------------------------------------------------------------
        // The strip is shown only for a party that opted into teams.
        private void PickTeam(int team)
        {
            // Team picks are sent only in teams mode outside a game; picking your own team plays
            // the tick and sends nothing.
            if (State == null || !State.Options.Teams || State.InGame) return;
            int? mine = State.Members.FirstOrDefault(
                x => x.Profile?.SteamId == Core.I.Net.Me?.SteamId)?.Team;
            SoundFx.Tick(1.2f);
            if (mine == team)
                return;
            Core.I.Net.Send(new { t = "party_pick_team", team = (int?)team });
        }

        private void AddTeam()
        {
            // Only an editing host in teams mode can request another team.
            if (!CanEdit || State?.Options.Teams != true) return;
            SoundFx.Tick(1.2f);
            Core.I.Net.Send(new { t = "party_add_team" });
        }

        /// <summary>
        /// Called only from SetState, so State is set. The buttons are rebuilt only when the
        /// palette fingerprint changes.
        /// </summary>
        private void RefreshTeams()
        {
            var palette = State.TeamPalette ?? Proto.DefaultTeamPalette();
            string key = string.Join("|", palette.Select(t => $"{t.Team}:{t.Name}:{t.Color}"));
            if (_teamPaletteKey != key)
            {
                // grew is true only when a palette already built gets longer; the host then
                // scrolls to the end to show the new team, and others keep their old scroll
                // position.
                bool grew = _teamPaletteKey != null && palette.Count > _teamButtons.Count;
                float oldX = _teamScroll.horizontalNormalizedPosition;
                UiKit.Clear(_teamContent);
                _teamButtons.Clear();
                for (int i = 0; i < palette.Count; i++)
                {
                    int team = palette[i].Team;
                    var box = UiKit.Box(_teamContent, UiKit.Hex(Proto.TeamColorHex(team)), "Team" + team, true);
                    // Buttons are 48 px wide and spaced 56 px apart; with 8 teams the content is
                    // max(382, 448) = 448 px wide.
                    UiKit.At(box.rectTransform, 0, .5f, i * 56 + 4, 0, 48, 36);
                    var label = UiKit.Label(box.rectTransform, "", 20f, UiKit.Ink, TextAlignmentOptions.Center);
                    UiKit.Fill(label.rectTransform);
                    label.fontStyle = FontStyles.Bold;
                    var outline = UiKit.Fill(UiKit.Rect("Sel", box.rectTransform), -3, -3, -3, -3);
                    UiKit.Frame(outline, Color.white, 3f);
                    var btn = box.gameObject.AddComponent<Button>();
                    btn.transition = Selectable.Transition.None;
                    btn.onClick.AddListener(() => PickTeam(team));
                    box.gameObject.AddComponent<RowHint>().Init(box, box.color,
                        Color.Lerp(box.color, Color.white, .3f),
                        () => _hint.text = $"Team {Proto.TeamName(team)}  -  the first to pick captains " +
                            $"the team and hosts its game (max {Proto.TeamMaxPlayers}).",
                        () => _hint.text = TabHint());
                    _teamButtons.Add((team, box, label, outline, btn));
                }
                _teamContent.sizeDelta = new Vector2(Mathf.Max(382, palette.Count * 56), 44);
                _teamPaletteKey = key;
                Canvas.ForceUpdateCanvases();
                _teamScroll.horizontalNormalizedPosition = grew && IsHost ? 1f : oldX;
            }
            var me = Mine;
            foreach (var (team, _, label, outline, btn) in _teamButtons)
            {
                // Counts non-spectating members per team. Spectators cannot pick, and a full team
                // stays open only to its own members.
                int count = State.Members.Count(x => !x.Spectator && x.Team == team);
                label.text = count > 0 ? count.ToString() : "";
                outline.gameObject.SetActive(me?.Team == team);
                btn.interactable = !State.InGame && me != null && !me.Spectator && (me.Team == team || count < Proto.TeamMaxPlayers);
            }
        }

        // The profile popup of a member, with the host's and captain's actions on that member.
        private class ProfileCard
        {
            /// <summary>
            /// The screen that owns the card; Show reads its state and host status.
            /// </summary>
            private readonly RoomScreen _owner;
            private readonly ProfilePopup _popup;

            public bool Visible => _popup.Visible;

            public ProfileCard(RectTransform parent, RoomScreen room)
            {
                _owner = room;
                _popup = new ProfilePopup(parent);
            }

            /// <summary>
            /// Shows nothing for a member without a profile. Kick and Ban are offered only outside
            /// a game, Make host whenever the viewer is host, and Make captain when the viewer
            /// captains that member's team; own profile gets no actions.
            /// </summary>
            public void Show(PartyMember m)
            {
                var profile = m?.Profile;
                if (profile == null)
                    return;
                string sid = profile.SteamId;
                bool other = sid != Core.I.Net.Me?.SteamId;
                bool host = _owner.IsHost && !_owner.IsQuick;
                bool open = _owner.State != null && !_owner.State.InGame;
                var actions = new List<ProfilePopup.PopupAction>();
                if (other && host && open)
                {
                    actions.Add(new ProfilePopup.PopupAction("Kick",
                        () => Core.I.Net.Send(new { t = "party_kick", steam_id = sid }), true, true));
                    actions.Add(new ProfilePopup.PopupAction("Ban",
                        () => Core.I.Net.Send(new { t = "party_ban", steam_id = sid }), true, true));
                }
                if (other && host)
                    actions.Add(new ProfilePopup.PopupAction("Make host",
                        () => Core.I.Net.Send(new { t = "party_set_host", steam_id = sid }), false, false));
                if (other && (_owner.State?.Options.Teams ?? false) && m.Team.HasValue && _owner.IsCaptainOf(m.Team))
                    actions.Add(new ProfilePopup.PopupAction("Make captain",
                        () => Core.I.Net.Send(new { t = "party_make_captain", steam_id = sid }), false, false));
                _popup.Show(profile, 0, actions);
            }

            public void Hide() => _popup.Hide();

            /// <summary>
            /// SetState passes every member's profile here, so an open card picks up profile
            /// changes.
            /// </summary>
            public void Refresh(Profile profile) => _popup.Refresh(profile);
        }
    }
}
