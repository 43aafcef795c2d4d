/*
 * Runs the pregame setup screen through three steps: a moon roll with an accept or reroll vote (or
 * a vote among listed moons), a tool ban, and an event roll. Server-driven public methods such as
 * MoonRolled, MoonChoicePhase, BanPhase and EventRolled switch the visible panel through Open.
 * They start animations as coroutines on the Ui object, and Restart keeps at most one of them in
 * _spin. Player clicks send messages through Core.I.Net and lock the local controls through flags
 * such as _voted and _banned. Tick must run every frame while the screen is shown, since it drives
 * the chat box and the countdown bar set by SetTimer. CloseThen plays the exit animation before
 * handing control on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using LCF.Game;
using LCF.Net;

namespace LCF.UI
{
    // Pregame showcase: roll moon → ban a tool → roll the event.
    public class SetupScreen
    {
        /// <summary>
        /// The class has no coroutine support of its own, so every StartCoroutine and StopCoroutine
        /// call and the crossfade go through this Ui object.
        /// </summary>
        readonly Ui _ui;
        readonly TextMeshProUGUI _stage, _players, _status, _timerText;
        readonly Image _timerBar;
        readonly RectTransform _moonPanel, _banPanel, _eventPanel, _card;
        readonly SlotReel _moonReel, _eventReel;
        readonly TextMeshProUGUI _rerollInfo, _eventChance, _eventDesc, _banReveal;
        readonly Button _accept, _reroll, _noBan;
        readonly RectTransform _moonChoices, _moonChoiceContent;
        readonly ScrollRect _moonChoiceScroll;
        /// <summary>
        /// One indicator box per step: index 0 is the moon, 1 the tool ban and 2 the event,
        /// matching the step argument of Open.
        /// </summary>
        readonly Image[] _steps = new Image[3];
        /// <summary>
        /// Keyed by moon id and rebuilt by MoonChoicePhase; ChooseMoon and MoonChoiceResult ignore
        /// any id not present here.
        /// </summary>
        readonly Dictionary<string, Button> _moonButtons = new Dictionary<string, Button>();
        /// <summary>
        /// Filled once in the constructor, one button per entry of Proto.Tools, and never rebuilt;
        /// later phases only relabel, retint and enable or disable these buttons.
        /// </summary>
        readonly Dictionary<string, Button> _toolButtons = new Dictionary<string, Button>();
        /// <summary>
        /// Starts as every tool and is replaced in BanPhase with the list the server sends. A tool
        /// outside this set shows LOCKED, and ClickBan and Ban ignore it.
        /// </summary>
        readonly HashSet<string> _allowedBanTools = new HashSet<string>(Proto.Tools);
        static readonly Color IconBanned = new Color(1f, 0.35f, 0.35f, 0.75f);
        readonly Dictionary<string, RectTransform> _toolIcons = new Dictionary<string, RectTransform>();
        /// <summary>
        /// One small label under each tool button that lists who picked that tool, plus an entry
        /// under NoBan for the no-ban row; ShowPicks writes to every entry.
        /// </summary>
        readonly Dictionary<string, TextMeshProUGUI> _toolMarks = new Dictionary<string, TextMeshProUGUI>();
        readonly TextMeshProUGUI _noBanMark, _banInfo, _voteList;
        /// <summary>
        /// _choosingMoon is true only from MoonChoicePhase until MoonChoiceResult. _iconsLoaded
        /// stays false until at least one sprite is found, so icon loading is retried on each ban
        /// phase.
        /// </summary>
        bool _choosingMoon, _iconsLoaded;

        /// <summary>
        /// Also stands in for a null tool as a key in _toolMarks, in the byTool map of ShowPicks
        /// and in _selection, because Dictionary keys cannot be null.
        /// </summary>
        const string NoBan = "";   // sentinel value sent to the server for "no ban"
        string _selection;          // tool id currently highlighted (first click)
        bool _hasSelection, _secretVote;
        /// <summary>
        /// _deadline is measured on Time.realtimeSinceStartup, so the countdown ignores
        /// Time.timeScale. A _timerTotal of zero or less means no timer is shown.
        /// </summary>
        float _deadline, _timerTotal;
        /// <summary>
        /// _voted covers both the accept or reroll vote and the moon choice, and the phase-start
        /// methods clear it. _banned blocks further ban clicks after lock-in or reveal.
        /// </summary>
        bool _voted, _banned;
        /// <summary>
        /// The single running animation coroutine; Restart and the phase methods stop it before
        /// another one takes over the same widgets.
        /// </summary>
        Coroutine _spin;

        public readonly RectTransform Root;
        /// <summary>
        /// The last whole-second value Tick saw, so the countdown beep fires once per second change
        /// rather than once per frame.
        /// </summary>
        int _lastWhole = -1;
        TextMeshProUGUI _chatLog;
        TMP_InputField _chatInput;
        RectTransform _chatBox;
        /// <summary>
        /// Match id the local chat log was last reset for; TickChat compares it with the current
        /// match so the reset happens once per match.
        /// </summary>
        string _chatMatch;
        RoomChatCursor _roomChatCursor;
        /// <summary>
        /// True while the log mirrors the party room chat through _roomChatCursor; TickChat clears
        /// it when the match is no longer a party.
        /// </summary>
        bool _roomChat;
        /// <summary>
        /// Cap on stored chat lines; AddChat drops the oldest lines first.
        /// </summary>
        const int ChatLines = 7;
        readonly List<string> _chatLines = new List<string>();
        /// <summary>
        /// State passed by ref to ChatKey.Tick on every TickChat call.
        /// </summary>
        ChatKey.State _chatStrip;
        /// <summary>
        /// Set by EventRolled before the spin starts, because EventSpin reads it to choose the
        /// short host-set reveal.
        /// </summary>
        bool _fixedEvent;

        /// <summary>
        /// False when there is no current match.
        /// </summary>
        static bool Party => Core.I.Match?.IsParty ?? false;
        /// <summary>
        /// True for spectators, and in a team-mode party for any player whose SteamId is not among
        /// the captains. A null Me compares as an empty string. Every vote and ban control checks
        /// this and stays disabled for such watchers.
        /// </summary>
        static bool Spectating => Core.I.Match is MatchSession s && (s.IsSpectator || (s.IsParty && s.TeamMode && !s.Captains.Contains(s.Me?.SteamId ?? "")));

        public SetupScreen(RectTransform root, Ui ui)
        {
            // Everything is built once here and later shown, hidden or relabelled. The only
            // objects created afterwards are the moon choice buttons, the tool icons and the
            // closing flash.
            Root = root; _ui = ui;
            UiKit.Backdrop(root);
            _card = UiKit.Card(root, "LCF  //  Game setting", 1500, 880);
            _players = UiKit.Label(_card, "", 28, UiKit.Muted); UiKit.At(_players.rectTransform, .5f, 1f, 0, -40, 1400, 44);
            _stage = UiKit.Label(_card, "", 58); UiKit.At(_stage.rectTransform, .5f, 1f, 0, -80, 1400, 80); _stage.fontStyle = FontStyles.Bold;
            // The chat is built on root rather than on the card, so the card's pop-in and closing
            // scale animations do not move it.
            BuildChat(root);

            // step indicator
            string[] names = { "MOON", "TOOL BAN", "EVENT" };
            for (int i = 0; i < 3; i++)
            {
                _steps[i] = UiKit.Box(_card, UiKit.Panel2, "Step", false);
                // (i - 1) * 260 places the three boxes at -260, 0 and +260 around the card's
                // centre.
                UiKit.At(_steps[i].rectTransform, .5f, 1f, (i - 1) * 260, -166, 240, 40);
                UiKit.Frame(_steps[i].rectTransform, UiKit.OrangeDim);
                UiKit.Fill(UiKit.Label(_steps[i].transform, names[i], 22).rectTransform, 0, 0, 0, 0);
            }

            // --- moon -------------------------------------------------------
            _moonPanel = UiKit.At(UiKit.Rect("Moon", _card), 0.5f, 0.5f, 0, -70, 1400, 580);
            _moonReel = new SlotReel(_moonPanel, 900, 120, 84); UiKit.At(_moonReel.Root, .5f, 1f, 0, 0, 900, 360);
            _rerollInfo = UiKit.Label(_moonPanel, "", 28, UiKit.Muted); UiKit.At(_rerollInfo.rectTransform, .5f, 1f, 0, -380, 1200, 44);
            _accept = UiKit.Btn(_moonPanel, "[Accept]", () => Vote(false), UiKit.Good, 36); UiKit.At(_accept.GetComponent<RectTransform>(), .5f, 0f, -190, 60, 340, 90);
            _reroll = UiKit.Btn(_moonPanel, "REROLL", () => Vote(true), UiKit.Accent, 36); UiKit.At(_reroll.GetComponent<RectTransform>(), .5f, 0f, 190, 60, 340, 90);
            _voteList = UiKit.Label(_moonPanel, "", 26, UiKit.Text); UiKit.At(_voteList.rectTransform, .5f, 1f, 0, -428, 1350, 42);
            // Auto-sizing lets a long per-player vote line shrink from 26 down to 16 points
            // instead of wrapping, since wrapping is turned off.
            _voteList.enableAutoSizing = true; _voteList.fontSizeMin = 16; _voteList.fontSizeMax = 26; _voteList.enableWordWrapping = false;
            // Covers the same area as the moon reel; MoonChoicePhase shows this list and hides the
            // reel, and MoonRolled and WaitForSetup do the reverse.
            _moonChoices = UiKit.At(UiKit.Rect("MoonChoices", _moonPanel), .5f, 1f, 0, 0, 1340, 350);
            UiKit.Fill(UiKit.Box(_moonChoices, Color.clear, "Hit", true).rectTransform);
            RectTransform moonViewport = UiKit.Fill(UiKit.Rect("Viewport", _moonChoices), 0, 0, 20);
            // RectMask2D clips the moon buttons to the viewport while the content scrolls.
            moonViewport.gameObject.AddComponent<RectMask2D>();
            _moonChoiceContent = UiKit.Rect("Content", moonViewport);
            // Anchored across the top edge with a top pivot, so the height set in MoonChoicePhase
            // grows downward and a normalized position of 1 shows the first row.
            _moonChoiceContent.anchorMin = new Vector2(0, 1); _moonChoiceContent.anchorMax = new Vector2(1, 1); _moonChoiceContent.pivot = new Vector2(.5f, 1);
            _moonChoiceScroll = _moonChoices.gameObject.AddComponent<ScrollRect>();
            _moonChoiceScroll.viewport = moonViewport; _moonChoiceScroll.content = _moonChoiceContent;
            // Scrolling is vertical only and clamped, so the list cannot be dragged past its ends.
            _moonChoiceScroll.horizontal = false; _moonChoiceScroll.movementType = ScrollRect.MovementType.Clamped; _moonChoiceScroll.scrollSensitivity = 36;
            UiKit.VScrollbar(_moonChoices, _moonChoiceScroll);
            _moonChoices.gameObject.SetActive(false);
            // --- tool ban ---------------------------------------------------
            _banPanel = UiKit.At(UiKit.Rect("Ban", _card), 0.5f, 0.5f, 0, -70, 1400, 580);
            _banInfo = UiKit.Label(_banPanel, "Pick ONE tool to remove for BOTH players. Bans are revealed when both have picked.", 26, UiKit.Muted);
            UiKit.At(_banInfo.rectTransform, .5f, 1f, 0, 0, 1300, 44); _banInfo.enableAutoSizing = true; _banInfo.fontSizeMin = 14; _banInfo.fontSizeMax = 26;
            // Lays the tools out six per row; cols counts the buttons in the current row so a
            // short last row is centred. With 8 tools, row 0 column 0 sits at (0 - 2.5) * 225 =
            // -562.5, and row 1 (cols = 2) puts its two buttons at -112.5 and +112.5.
            for (int i = 0; i < Proto.Tools.Length; i++)
            {
                string tool = Proto.Tools[i];
                // The lambda captures the per-iteration local tool, not i, so each button bans its
                // own tool.
                Button b = UiKit.Btn(_banPanel, ToolText(tool), () => ClickBan(tool), UiKit.Panel2, 22);
                int row = i / 6, col = i % 6, cols = Mathf.Min(6, Proto.Tools.Length - row * 6);
                // Rows step down 162 units while buttons are 138 tall, leaving room for the pick
                // label placed beneath each one.
                UiKit.At(b.GetComponent<RectTransform>(), .5f, 1f, (col - (cols - 1) / 2f) * 225, -56 - row * 162, 210, 138);
                // icons on top, name and marker underneath
                RectTransform icons = UiKit.At(UiKit.Rect("Icons", b.transform), .5f, 1f, 0, -8, 190, 66);
                // The icon sprites are added later by LoadToolIcons; this layout group centres
                // however many there turn out to be, 10 units apart.
                var iconRow = icons.gameObject.AddComponent<HorizontalLayoutGroup>();
                iconRow.childAlignment = TextAnchor.MiddleCenter; iconRow.spacing = 10; iconRow.childControlWidth = iconRow.childControlHeight = false; iconRow.childForceExpandWidth = iconRow.childForceExpandHeight = false;
                _toolIcons[tool] = icons; _toolButtons[tool] = b;
                // The pick label is parented to the panel rather than the button, 140 units below
                // the button top, so the scale pops in SlamBan and TieSpin do not affect it.
                var mark = UiKit.Label(_banPanel, "", 17, UiKit.Text, TextAlignmentOptions.Center);
                UiKit.At(mark.rectTransform, .5f, 1f, (col - (cols - 1) / 2f) * 225, -56 - row * 162 - 140, 215, 20); mark.enableAutoSizing = true; mark.fontSizeMin = 11; mark.fontSizeMax = 17; mark.enableWordWrapping = false;
                _toolMarks[tool] = mark;
            }
            // ClickBan(null) is the no-ban choice; ClickBan maps null to NoBan for the selection
            // state.
            _noBan = UiKit.Btn(_banPanel, "[No ban]", () => ClickBan(null), UiKit.Panel2, 28); UiKit.At(_noBan.GetComponent<RectTransform>(), .5f, 1f, 0, -386, 300, 60);
            _noBanMark = UiKit.Label(_banPanel, "", 17, UiKit.Text, TextAlignmentOptions.MidlineLeft);
            UiKit.At(_noBanMark.rectTransform, .5f, 1f, 400, -404, 460, 24); _noBanMark.enableAutoSizing = true; _noBanMark.fontSizeMin = 11; _noBanMark.fontSizeMax = 17; _noBanMark.enableWordWrapping = false;
            // Registering the no-ban label under NoBan lets ShowPicks fill it in the same loop as
            // the tool labels.
            _toolMarks[NoBan] = _noBanMark;
            _banReveal = UiKit.Label(_banPanel, "", 32); UiKit.At(_banReveal.rectTransform, .5f, 0f, 0, 10, 1300, 120);

            // --- event ------------------------------------------------------
            _eventPanel = UiKit.At(UiKit.Rect("Event", _card), 0.5f, 0.5f, 0, -70, 1400, 580);
            // Shows the roll title; EventSpin replaces it with the fixed-event, triggered or bonus
            // wording.
            _eventChance = UiKit.Label(_eventPanel, "EVENT ROLL", 30, UiKit.Muted); UiKit.At(_eventChance.rectTransform, .5f, 1f, 0, 0, 1200, 44);
            _eventReel = new SlotReel(_eventPanel, 1100, 110, 64); UiKit.At(_eventReel.Root, .5f, 1f, 0, -60, 1100, 330);
            _eventDesc = UiKit.Label(_eventPanel, "", 30, UiKit.Text); UiKit.At(_eventDesc.rectTransform, .5f, 0f, 0, 40, 1300, 110);
            _eventDesc.enableAutoSizing = true; _eventDesc.fontSizeMin = 18; _eventDesc.fontSizeMax = 30;

            // countdown bar (per phase)
            RectTransform bar = UiKit.At(UiKit.Box(_card, UiKit.Panel2, "TimerBg", false).rectTransform, .5f, 0f, 0, 30, 1300, 12);
            // The fill starts stretched over the whole bar; Tick shrinks its anchorMax.x to the
            // remaining fraction of the countdown.
            _timerBar = UiKit.Box(bar, UiKit.Accent, "Timer", false);
            _timerBar.rectTransform.anchorMin = Vector2.zero; _timerBar.rectTransform.anchorMax = new Vector2(1, 1);
            _timerBar.rectTransform.offsetMin = _timerBar.rectTransform.offsetMax = Vector2.zero;
            _timerText = UiKit.Label(_card, "", 22, UiKit.Muted, TextAlignmentOptions.MidlineRight); UiKit.At(_timerText.rectTransform, 1f, 0f, -100, 46, 200, 30);

            // Shared status line for vote counts, selections and lock-ins; Open clears it at every
            // step change.
            _status = UiKit.Label(_card, "", 28, UiKit.Gold); UiKit.At(_status.rectTransform, .5f, 0f, 0, 54, 1100, 40);
        }

        // ------------------------------------------------------------------ shared
        void Open(int step, string title)
        {
            // The pop-in and crossfade run only when this screen is not already current, so moving
            // from one step to the next only swaps panels.
            if (!Root.gameObject.activeSelf || !_ui.IsCurrent(Root.gameObject))
            {
                _card.localScale = Vector3.one * 0.85f;   // pop in
                _ui.CrossfadeTo(Root.gameObject);
                // Ease.OutBack combined with LerpUnclamped lets the scale overshoot past 1 briefly
                // before settling, which a clamped lerp would cut off.
                _ui.StartCoroutine(Tween.Run(0.45f, k => _card.localScale = Vector3.one * Mathf.LerpUnclamped(0.85f, 1f, Ease.OutBack(k))));
            }
            MatchSession ms = Core.I.Match;
            // Uses the versus title when the match has one; otherwise it shows a free-for-all line
            // with the party player count, or nothing when there is no match.
            if (ms?.VersusTitle != null) UiKit.SetRawText(_players, Localization.Text(ms.KindLabel) + "   " + UiKit.MatchVersusTitle(ms));
            else
                UiKit.SetLocalizedText(_players, ms == null ? "" : $"CUSTOM   FREE FOR ALL  <color=#ffd34d>-</color>  {ms.PartyPlayers.Count} PLAYERS");
            _stage.text = title;
            // Finished steps turn dim orange, the current one takes the accent colour and later
            // ones stay Panel2. For step 1 that gives OrangeDim, Accent, Panel2.
            for (int i = 0; i < 3; i++) _steps[i].color = i < step ? UiKit.OrangeDim : (i == step ? UiKit.Accent : UiKit.Panel2);
            for (int i = 0; i < 3; i++) { var t = _steps[i].GetComponentInChildren<TextMeshProUGUI>(); if (t != null) t.color = i == step ? UiKit.Ink : UiKit.Text; }
            _moonPanel.gameObject.SetActive(step == 0); _banPanel.gameObject.SetActive(step == 1); _eventPanel.gameObject.SetActive(step == 2);
            // Open always clears the status and stops the countdown; callers that need a timer
            // call SetTimer after it.
            _status.text = ""; SetTimer(0);
        }

        /// <summary>
        /// Shows the moon step with the reel visible and every vote control hidden, for use before
        /// any roll arrives; no spin starts here.
        /// </summary>
        public void WaitForSetup()
        {
            Open(0, "WATCHING SETUP");
            _choosingMoon = false;
            _moonChoices.gameObject.SetActive(false);
            _moonReel.Root.gameObject.SetActive(true);
            _accept.gameObject.SetActive(false);
            _reroll.gameObject.SetActive(false);
            _rerollInfo.text = "Waiting for the moon roll...";
            _voteList.text = "";
        }

        /// <summary>
        /// Passing zero hides the bar and the seconds text on the next Tick.
        /// </summary>
        void SetTimer(float seconds)
        {
            _timerTotal = seconds;
            _deadline = Time.realtimeSinceStartup + seconds;
        }

        // Always-visible chat box pinned bottom-left.
        void BuildChat(RectTransform root)
        {
            // Pinned to the bottom-left corner of the root, 430 by 250, outside the card.
            _chatBox = UiKit.At(UiKit.Box(root, new Color(.08f, 0, 0, 0.92f), "Chat", true).rectTransform, 0f, 0f, 16, 16, 430, 250);
            UiKit.Frame(_chatBox, UiKit.WindowEdge, 3f);
            _chatLog = UiKit.RawLabel(_chatBox, "", 19, UiKit.Text, TextAlignmentOptions.BottomLeft);
            UiKit.Fill(_chatLog.rectTransform, 12, 8, 12, 58);
            // The log is bottom-aligned and truncated, so only what fits is drawn; AddChat
            // separately caps the stored lines at ChatLines.
            _chatLog.overflowMode = TextOverflowModes.Truncate;
            _chatInput = UiKit.Input(_chatBox, "chat...  ( / )", 19, 100);
            UiKit.At(_chatInput.GetComponent<RectTransform>(), .5f, 0f, 0, 8, 406, 40);
            _chatInput.GetComponent<Image>().color = UiKit.Panel2;
            // onSubmit fires when the player presses Enter in the field.
            _chatInput.onSubmit.AddListener(SendChat);
        }

        /// <summary>
        /// The field is cleared and refocused even for blank input, so the player can keep typing.
        /// Only non-empty trimmed text is sent as a "chat" message.
        /// </summary>
        void SendChat(string text)
        {
            text = (text ?? "").Trim();
            _chatInput.text = ""; _chatInput.ActivateInputField();
            if (text.Length == 0) return;
            MatchSession ms = Core.I.Match;
            Core.I.Net.Send(new { t = "chat", text });
            // Outside a party the player's own line is added locally right away. In a party, lines
            // reach the log only through SyncRoomChat.
            if (ms != null && !ms.IsParty)
                AddChat(Core.I.Net.Me?.Name ?? "You", text, true, UiKit.PrefixSpace(Core.I.Net.Me?.Prefix));
        }
        /// <summary>
        /// Returns false without storing anything while the screen is hidden. A null name marks a
        /// system line drawn in italics, and mine picks the highlight colour for the player's own
        /// name.
        /// </summary>
        public bool AddChat(string name, string text, bool mine = false, string prefix = null)
        {
            if (_chatLog == null || !Root.gameObject.activeSelf) return false;
            GradientText.On(_chatLog);
            // Player-supplied name and text are stripped of angle brackets before being placed
            // inside the colour tags below, so they cannot add rich-text tags of their own.
            Esc(ref name); Esc(ref text);
            _chatLines.Add(name == null
                ? "<color=#b4500c><i>" + text + "</i></color>"
                : prefix + "<color=" + (mine ? "#fdac0d" : "#ffb27a") + ">" + name + "</color>  <color=#ffe3c4>" + text + "</color>");
            while (_chatLines.Count > ChatLines) _chatLines.RemoveAt(0);
            // Rebuilds the whole log from the stored lines after the oldest were dropped, keeping
            // at most 7.
            UiKit.SetRawText(_chatLog, string.Join("\n", _chatLines));
            return true;
        }

        /// <summary>
        /// Removes the characters rather than escaping them, so "a&lt;b&gt;c" becomes "abc".
        /// </summary>
        static void Esc(ref string s)
        {
            if (s != null) s = s.Replace("<", "").Replace(">", "");
        }

        /// <summary>
        /// Mirrors the party room chat into the log and does nothing outside a party or while
        /// hidden. On the first sync it starts a fresh cursor and clears the local lines.
        /// </summary>
        public void SyncRoomChat()
        {
            if (_chatLog == null || !Root.gameObject.activeSelf || Core.I.Match?.IsParty != true) return;
            if (!_roomChat) { _roomChat = true; _roomChatCursor = new RoomChatCursor(); _chatLines.Clear(); _chatLog.text = ""; }
            // Replay receives two callbacks: each delivered line goes through AddChat, with system
            // lines passed as a null name, and the second callback empties the log whenever Replay
            // invokes it.
            Core.I.RoomChat.Replay(ref _roomChatCursor,
                line => AddChat(line.System ? null : line.Name, line.Text, line.Mine, line.Prefix),
                () => { _chatLines.Clear(); _chatLog.text = ""; });
        }
        void TickChat()
        {
            // In a party the room chat is mirrored every tick. Otherwise the log is reset to a
            // hint once, when room-chat mode ends or the match id changes.
            string id = Core.I.Match?.MatchId;
            if (Core.I.Match?.IsParty == true) SyncRoomChat();
            else if (_roomChat || id != _chatMatch)
            {
                _roomChat = false; _chatMatch = id; _chatLines.Clear();
                UiKit.SetLocalizedText(_chatLog, "<color=#b4500c><i>Chat with the other players while the game is set up.</i></color>");
            }
            // Reactivates the box if it was hidden and moves it to the last sibling so it draws
            // above everything else under the root.
            if (!_chatBox.gameObject.activeSelf) _chatBox.gameObject.SetActive(true);
            _chatBox.SetAsLastSibling();
            ChatKey.Tick(_chatInput, ref _chatStrip);
        }

        /// <summary>
        /// Per-frame update; returns at once while the screen is hidden, so neither the chat nor
        /// the countdown advances then.
        /// </summary>
        public void Tick()
        {
            if (!Root.gameObject.activeSelf) return;
            TickChat();
            // With no active timer the fill collapses to zero width and the seconds text is
            // cleared.
            if (_timerTotal <= 0f) { _timerBar.rectTransform.anchorMax = new Vector2(0, 1); _timerText.text = ""; return; }
            float remaining = Mathf.Max(0f, _deadline - Time.realtimeSinceStartup);
            // Rounds up, so 4.2 seconds left shows 5. The beep plays each time the value changes
            // to 5, 4, 3, 2 or 1, and not at 0.
            int whole = Mathf.CeilToInt(remaining);
            if (whole != _lastWhole)
            {
                _lastWhole = whole;
                if (whole > 0 && whole <= 5) SoundFx.Countdown();   // 5-4-3-2-1 beeps
            }
            // The fill width is the remaining fraction; for example 7.5 seconds left of 30 gives
            // anchorMax.x of 0.25.
            _timerBar.rectTransform.anchorMax = new Vector2(remaining / _timerTotal, 1f);
            _timerText.text = Mathf.CeilToInt(remaining) + "s";
        }

        /// <summary>
        /// Stops the previous animation before starting the new one, so two spins never drive the
        /// same reel or buttons at once.
        /// </summary>
        void Restart(IEnumerator routine)
        {
            if (_spin != null) _ui.StopCoroutine(_spin);
            _spin = _ui.StartCoroutine(routine);
        }

        // ------------------------------------------------------------------ steps
        public void MoonRolled(string moon, string[] pool, int rerollsLeft, bool canVote, float voteTimeout, bool fixedMoon)
        {
            // A host-fixed moon gets the plain title. Vote state is reset and the buttons stay
            // hidden until MoonSpin finishes, so nobody can vote on a moon still spinning.
            Open(0, fixedMoon ? "MOON" : "MOON ROLL");
            _choosingMoon = false;
            _moonChoices.gameObject.SetActive(false);
            _moonReel.Root.gameObject.SetActive(true);
            _voted = false;
            _accept.gameObject.SetActive(false); _reroll.gameObject.SetActive(false);
            _rerollInfo.text = ""; _voteList.text = "";
            Restart(MoonSpin(moon, pool, rerollsLeft, canVote, voteTimeout, fixedMoon));
        }

        /// <summary>
        /// A null pool spins over an empty label list. A fixed moon gets a short spin and no vote.
        /// The moon id "vote" means a moon vote comes next, so nothing else is shown. Otherwise the
        /// vote buttons and countdown appear only after the spin ends.
        /// </summary>
        IEnumerator MoonSpin(string moon, string[] pool, int rerollsLeft, bool canVote, float voteTimeout, bool fixedMoon)
        {
            string[] labels = (pool ?? new string[0]).Select(Proto.MoonLabel).ToArray();
            if (fixedMoon)
            {
                _rerollInfo.text = "Moon chosen by the room host.";
                yield return _moonReel.Spin(labels, Proto.MoonLabel(moon), 1.2f, 6);
                if (moon == "vote") _rerollInfo.text = "Players will vote for a moon.";
                yield break;
            }
            // The normal roll spins longer than the host-fixed one (3.6 seconds against 1.2).
            yield return _moonReel.Spin(labels, Proto.MoonLabel(moon), 3.6f, 26);
            if (moon == "vote") { _rerollInfo.text = "Players will vote for a moon."; yield break; }
            if (canVote)
            {
                // Party rolls need a majority of players to vote reroll, while 1v1 rolls need both
                // players; either way the remaining reroll count is shown.
                _rerollInfo.text = Party
                    ? $"Reroll happens if MORE THAN HALF of the players vote reroll.   Rerolls left: {rerollsLeft}"
                    : $"Reroll only happens if BOTH players vote reroll.   Rerolls left: {rerollsLeft}";
                // Watchers get the countdown and an explanation but no buttons.
                if (Spectating) { _rerollInfo.text = Core.I.Match?.TeamMode == true ? "Team captains vote on the reroll." : "Watching the players vote on the reroll."; SetTimer(voteTimeout); }
                else
                {
                    _accept.gameObject.SetActive(true); _reroll.gameObject.SetActive(true);
                    _accept.interactable = _reroll.interactable = true;
                    // Clears the highlight left on either button from the previous reroll round.
                    UiKit.Lc(_accept).Selected = UiKit.Lc(_reroll).Selected = false;
                    UiKit.SetLabel(_reroll, $"[Reroll ({rerollsLeft})]");
                    SetTimer(voteTimeout);
                }
            }
            else _rerollInfo.text = "No rerolls left - this moon is final.";
        }

        /// <summary>
        /// One vote per roll: _voted is cleared only by MoonRolled and MoonChoicePhase. The chosen
        /// button stays highlighted and both are disabled after sending.
        /// </summary>
        void Vote(bool reroll)
        {
            if (_voted || Spectating) return;
            _voted = true;
            // cushioned click - gold, then LOCK
            SoundFx.Lock();
            UiKit.Lc(reroll ? _reroll : _accept).Selected = true;
            _accept.interactable = _reroll.interactable = false;
            Core.I.Net.Send(new { t = "vote_moon", reroll });
            _status.text = reroll ? "You voted REROLL" : "You voted ACCEPT";
        }

        /// <summary>
        /// Accepts two shapes of update. A party update carries voted and total counts plus a
        /// per-player list; a 1v1 update carries only whether the opponent voted. A null you means
        /// the player has not voted yet.
        /// </summary>
        public void MoonVoteStatus(bool? you, bool opponentVoted, int? voted = null, int? total = null, List<PlayerVote> votes = null)
        {
            // Plays a tick whenever the update reports any vote activity.
            if (opponentVoted || (votes != null && votes.Count > 0)) SoundFx.Tick(0.8f);
            string mark = you == null ? "..." : (you.Value ? "REROLL" : "ACCEPT");
            _status.text = voted != null
                ? (Spectating ? $"Votes: {voted}/{total}" : $"You: {mark}     Votes: {voted}/{total}")
                : $"You: {mark}     Opponent: " + (opponentVoted ? "voted" : "deciding...");
            if (votes != null && votes.Count > 0)
            {
                var parts = new List<string>();
                foreach (var v in votes)
                {
                    // A null vote reads as deciding, true as REROLL and false as ACCEPT.
                    string word = !v.Vote.HasValue ? "<color=#8b93a7>deciding...</color>" : v.Vote.Value ? "<color=#ffa040>REROLL</color>" : "<color=#79e36b>ACCEPT</color>";
                    parts.Add(WhoName(v.SteamId, v.Name, v.Team) + ": " + Localization.Text(word));
                }
                UiKit.SetRawText(_voteList, string.Join("      ", parts));
            }
        }

        /// <summary>
        /// The local player is shown as the localized YOU, and a missing name as "?". A non-null
        /// team wraps the name in that team's colour.
        /// </summary>
        static string WhoName(string steamId, string name, int? team)
        {
            string who = steamId == Core.I.Match?.Me?.SteamId ? Localization.Text("YOU") : (name ?? "?");
            return team == null ? who : "<color=" + Proto.TeamColorHex(team) + ">" + who + "</color>";
        }

        /// <summary>
        /// Ends the moon step by hiding the vote buttons, stopping the countdown and showing the
        /// locked-in moon. It serves both the reroll path and the moon vote, and the moon must be
        /// non-null because of ToUpperInvariant.
        /// </summary>
        public void MoonFinal(string moon)
        {
            _accept.gameObject.SetActive(false); _reroll.gameObject.SetActive(false);
            SetTimer(0);
            _rerollInfo.text = "<color=#79e36b>" + moon.ToUpperInvariant() + " LOCKED IN</color>";
            SoundFx.Tune();
            _status.text = "";
        }

        /// <summary>
        /// Stops any spin directly instead of calling Restart, because no new animation starts
        /// here; the reel is swapped for a button list.
        /// </summary>
        public void MoonChoicePhase(string[] pool, float timeout)
        {
            if (_spin != null) { _ui.StopCoroutine(_spin); _spin = null; }
            Open(0, "MOON VOTE");
            _choosingMoon = true; _voted = false;
            _accept.gameObject.SetActive(false); _reroll.gameObject.SetActive(false);
            _moonReel.Root.gameObject.SetActive(false); _moonChoices.gameObject.SetActive(true);
            UiKit.Clear(_moonChoiceContent); _moonButtons.Clear();
            // Drops empty ids and the "vote" marker, and removes duplicates so each moon gets
            // exactly one button and one dictionary key.
            string[] moons = pool.Where(m => !string.IsNullOrEmpty(m) && m != "vote").Distinct().ToArray();
            // Four buttons per row with 108-unit rows; 10 moons give ceil(2.5) = 3 rows and a
            // content height of 324.
            _moonChoiceContent.sizeDelta = new Vector2(0, Mathf.CeilToInt(moons.Length / 4f) * 108);
            // Scrolls back to the top so the new list starts at its first row.
            _moonChoiceContent.anchoredPosition = Vector2.zero; _moonChoiceScroll.verticalNormalizedPosition = 1;
            for (int i = 0; i < moons.Length; i++)
            {
                string moon = moons[i];
                Button b = UiKit.Btn(_moonChoiceContent, Proto.MoonLabel(moon), () => ChooseMoon(moon), UiKit.Panel2, 28);
                // Columns sit at (i % 4 - 1.5) * 326, that is -489, -163, 163 and 489, and each
                // row steps down 108 units.
                UiKit.At(b.GetComponent<RectTransform>(), .5f, 1f, (i % 4 - 1.5f) * 326, -8 - (i / 4) * 108, 310, 96);
                // Watchers see the choices but cannot click them.
                b.interactable = !Spectating;
                var t = b.GetComponentInChildren<TextMeshProUGUI>(); t.enableAutoSizing = true; t.fontSizeMin = 18; t.fontSizeMax = 28;
                _moonButtons[moon] = b;
            }
            _rerollInfo.text = Spectating ? "Watching the players choose a moon." : "Pick one moon. Most votes wins; tied moons get a random draw.";
            _voteList.text = "";
            SetTimer(timeout);
        }

        /// <summary>
        /// Ignores the click after the phase ended, after a vote was already cast, for watchers, or
        /// for an id that is not listed. After sending, the chosen button turns gold, the rest
        /// orange, and all are disabled.
        /// </summary>
        void ChooseMoon(string moon)
        {
            if (!_choosingMoon || _voted || Spectating || !_moonButtons.ContainsKey(moon)) return;
            _voted = true; SoundFx.Lock();
            Core.I.Net.Send(new { t = "choose_moon", moon });
            foreach (var kv in _moonButtons)
            {
                kv.Value.interactable = false; UiKit.Lc(kv.Value).Selected = kv.Key == moon; UiKit.Lc(kv.Value).Tint = kv.Key == moon ? UiKit.Gold : UiKit.Orange;
            }
            _status.text = $"You voted {moon.ToUpperInvariant()}";
        }

        /// <summary>
        /// The votes list has one entry per voter, with a null Moon meaning not voted yet. For
        /// example, 3 voters with 2 on one moon label that button "2 VOTES" and show "Votes: 2/3".
        /// </summary>
        public void MoonChoiceStatus(List<PlayerMoonChoice> votes)
        {
            if (!_choosingMoon || votes == null) return;
            foreach (var kv in _moonButtons)
            {
                int count = votes.Count(v => v.Moon == kv.Key);
                UiKit.SetLabel(kv.Value, $"{Proto.MoonLabel(kv.Key)}\n<size=20>{count} VOTE{(count == 1 ? "" : "S")}</size>");
            }
            int cast = votes.Count(v => v.Moon != null);
            _status.text = $"Votes: {cast}/{votes.Count}";
            UiKit.SetLocalizedText(_voteList, string.Join("     ", votes.Where(v => v.Moon != null).GroupBy(v => v.Moon)
                .Select(g => $"{Proto.MoonLabel(g.Key)}: {g.Count()}")));
        }

        /// <summary>
        /// Ignored when the phase is already over or the moon is unknown, so a repeated result does
        /// nothing. It refreshes the counts, clears every highlight and hands the reveal to
        /// MoonChoiceReveal.
        /// </summary>
        public void MoonChoiceResult(string moon, string[] tie, List<PlayerMoonChoice> votes)
        {
            if (!_choosingMoon || !_moonButtons.ContainsKey(moon)) return;
            MoonChoiceStatus(votes);
            _choosingMoon = false; _voted = true; SetTimer(0);
            foreach (var kv in _moonButtons) { kv.Value.interactable = false; UiKit.Lc(kv.Value).Selected = false; UiKit.Lc(kv.Value).Tint = UiKit.Orange; kv.Value.transform.localScale = Vector3.one; }
            Restart(MoonChoiceReveal(moon, tie));
        }

        /// <summary>
        /// Only tie entries that have a button count, and duplicates are dropped before the check.
        /// </summary>
        IEnumerator MoonChoiceReveal(string moon, string[] tie)
        {
            var tied = (tie ?? new string[0]).Where(m => _moonButtons.ContainsKey(m)).Distinct().ToList();
            // The tie spin runs only when at least two known moons tied and the winner is among
            // them; otherwise the winner is highlighted straight away.
            if (tied.Count > 1 && tied.Contains(moon))
            {
                _rerollInfo.text = "TIE!  Randomly choosing one of the top-voted moons...";
                yield return TieSpin(tied, new List<string> { moon }, _moonButtons);
            }
            UiKit.Lc(_moonButtons[moon]).Selected = true; UiKit.Lc(_moonButtons[moon]).Tint = UiKit.Gold;
            MoonFinal(moon);
        }

        /// <summary>
        /// Resets every piece of ban state for a new phase. A null tools list allows every tool in
        /// Proto.Tools.
        /// </summary>
        public void BanPhase(string[] tools, float timeout, bool secretVote = false)
        {
            Open(1, "TOOL BAN");
            _secretVote = secretVote; _banned = false; _hasSelection = false; _selection = null; _banReveal.text = "";
            _allowedBanTools.Clear(); _allowedBanTools.UnionWith(tools ?? Proto.Tools);
            foreach (var m in _toolMarks.Values) m.text = "";
            foreach (var kv in _toolButtons)
            {
                kv.Value.gameObject.SetActive(true);
                // A button is enabled only for an allowed tool and a non-watcher. Labels are
                // rebuilt so the LOCKED wording follows the new allowed set, and the scale is
                // reset after any earlier slam.
                kv.Value.interactable = _allowedBanTools.Contains(kv.Key) && !Spectating; UiKit.Lc(kv.Value).Tint = UiKit.Orange; UiKit.Lc(kv.Value).Selected = false;
                UiKit.SetLabel(kv.Value, ToolText(kv.Key)); kv.Value.transform.localScale = Vector3.one;
            }
            // TintIcons(null) returns every icon to white after a previous phase left banned
            // tints.
            LoadToolIcons(); TintIcons(null);
            _noBan.gameObject.SetActive(true);
            _noBan.interactable = !Spectating;
            // Watchers get every tool button disabled, whatever the allowed set says.
            if (Spectating) { foreach (var kv in _toolButtons) kv.Value.interactable = false; _banInfo.text = "Team captains pick the bans. The most voted tools are removed for everyone."; }
            UiKit.Lc(_noBan).Selected = false; UiKit.Lc(_noBan).Tint = UiKit.Orange; UiKit.SetLabel(_noBan, "[No ban]");
            SetTimer(timeout);
            // Defaults to one ban when there is no match, which picks the singular wording below.
            int bc = Core.I.Match?.BanCount ?? 1;
            _banInfo.text = Spectating ? "Watching the tool vote. The most voted tools are removed for everyone."
                : Party ? $"Click a tool to select it, click it AGAIN to lock in. The {(bc == 1 ? "MOST voted tool is" : bc + " most voted tools are")} removed for EVERYONE."
                : "Click a tool to select it, click it AGAIN to lock in. Both picks are removed for BOTH players.";
            // Ranked matches, and parties with Essential Tool Protection enabled, replace the
            // instructions with the protection rules.
            if (Core.I.Match?.Kind == "ranked" || (Party && (Core.I.Ui.Room?.State?.Options?.EssentialToolProtection ?? false)))
                _banInfo.text = "Essential Tool Protection: click twice to lock a ban. Protected tools are locked. Conflicting bans are decided randomly.";
            // The secret-vote notice is appended to whichever instruction text was chosen above.
            if (_secretVote) _banInfo.text += "\nSECRET VOTE: choices are revealed when voting ends.";
            // A party starts at 0 votes out of the party size; a 1v1 shows the opponent as still
            // choosing.
            _status.text = Party ? $"Votes: 0/{(Core.I.Match?.PartyPlayers.Count ?? 0)}" : "Opponent: choosing...";
        }

        /// <summary>
        /// Allowed tools show their catalog count under the name, and every other tool shows
        /// LOCKED.
        /// </summary>
        string ToolText(string tool)
        {
            string count = _allowedBanTools.Contains(tool) ? ToolCatalog.CountLabel(tool) : "LOCKED";
            return Proto.ToolLabel(tool).ToUpperInvariant() + "\n<size=18>" + count + "</size>";
        }

        /// <summary>
        /// Existing icon children are destroyed first, so a retry does not stack duplicates. The
        /// name label moves below the icons when a tool has sprites and otherwise fills the button.
        /// </summary>
        void LoadToolIcons()
        {
            if (_iconsLoaded) return;
            int total = 0;
            foreach (var kv in _toolIcons)
            {
                for (int i = kv.Value.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(kv.Value.GetChild(i).gameObject);
                List<Sprite> sprites = ToolCatalog.Icons(kv.Key);
                total += sprites.Count;
                foreach (Sprite s in sprites)
                {
                    Image img = UiKit.Box(kv.Value, Color.white, "Icon", false);
                    img.sprite = s; img.preserveAspect = true;
                    img.rectTransform.sizeDelta = new Vector2(66, 66);
                }
                var name = _toolButtons[kv.Key].GetComponentInChildren<TextMeshProUGUI>().rectTransform;
                if (sprites.Count == 0) UiKit.Fill(name, 10, 4, 10, 4);
                else UiKit.At(name, .5f, 0f, 0, 4, 200, 54);
            }
            // Marked as loaded only when at least one sprite was found in total, so a catalog with
            // none is queried again on the next ban phase.
            _iconsLoaded = total > 0;
        }

        /// <summary>
        /// With null every icon returns to white. With a tool id only that tool's icons take the
        /// banned tint and the others are left as they are, so earlier banned tints stay.
        /// </summary>
        void TintIcons(string banned)
        {
            foreach (var kv in _toolIcons)
                if (banned == null || kv.Key == banned)
                    foreach (Image img in kv.Value.GetComponentsInChildren<Image>())
                        img.color = (kv.Key == banned ? IconBanned : Color.white);
        }

        // First click selects, second click (on the same one) locks in the ban.
        void ClickBan(string tool)
        {
            // Ignored after lock-in, for watchers, and for tools outside the allowed set; null,
            // the no-ban choice, is always accepted.
            if (_banned || Spectating || (tool != null && !_allowedBanTools.Contains(tool))) return;
            string s = tool ?? NoBan;
            // A second click on the current selection locks it in. For example, clicking A selects
            // A, clicking B moves the selection to B, and clicking B again calls Ban(B).
            if (_hasSelection && _selection == s) { Ban(tool); return; }
            _hasSelection = true; _selection = s;
            SoundFx.Click();
            // Each new selection is sent as "ban_select", with a null tool for no ban.
            Core.I.Net.Send(new { t = "ban_select", tool });
            ShowSelection();
        }

        /// <summary>
        /// Highlights only the selected button in gold, swaps its label for the click-again hint,
        /// and restores every other label through ToolText.
        /// </summary>
        void ShowSelection()
        {
            foreach (var kv in _toolButtons)
            {
                bool sel = _hasSelection && _selection == kv.Key;
                UiKit.Lc(kv.Value).Tint = sel ? UiKit.Gold : UiKit.Orange; UiKit.Lc(kv.Value).Selected = sel;
                UiKit.SetLabel(kv.Value, sel ? Proto.ToolLabel(kv.Key).ToUpperInvariant() + "\n<size=18><color=#ffd34d>CLICK AGAIN TO LOCK</color></size>" : ToolText(kv.Key));
            }
            // The no-ban selection is stored as NoBan, so it is compared separately from the tool
            // buttons.
            bool noSel = _hasSelection && _selection == NoBan;
            UiKit.Lc(_noBan).Tint = noSel ? UiKit.Gold : UiKit.Orange; UiKit.Lc(_noBan).Selected = noSel;
            UiKit.SetLabel(_noBan, noSel ? "[No ban - click again]" : "[No ban]");
            if (_hasSelection) _status.text = _selection == NoBan
                ? "Selected: NO BAN  -  click it again to lock in"
                : "Selected: " + Proto.ToolLabel(_selection).ToUpperInvariant() + "  -  click it again to lock in";
        }

        void Ban(string tool)
        {
            // The same guards as ClickBan, checked again here. _banned makes the lock-in one-shot.
            if (_banned || Spectating || (tool != null && !_allowedBanTools.Contains(tool))) return;
            _banned = true; _hasSelection = false;
            SoundFx.Lock();   // locked in! thud
            Core.I.Net.Send(new { t = "ban_tool", tool });
            foreach (var kv in _toolButtons)
            {
                kv.Value.interactable = false;
                if (kv.Key == tool) { UiKit.Lc(kv.Value).Tint = UiKit.Bad; UiKit.Lc(kv.Value).Selected = true; }
            }
            // Only a real tool gets its icons tinted; no ban leaves every icon white.
            if (tool != null) TintIcons(tool);
            foreach (var kv in _toolButtons)
                if (kv.Key != tool) { UiKit.Lc(kv.Value).Tint = UiKit.Orange; UiKit.Lc(kv.Value).Selected = false; UiKit.SetLabel(kv.Value, ToolText(kv.Key)); }
            if (tool != null) UiKit.SetLabel(_toolButtons[tool], Proto.ToolLabel(tool).ToUpperInvariant() + "\n<size=18>LOCKED</size>");
            // For no ban, the no-ban button takes the red lock colour instead of a tool button;
            // either way it is disabled afterwards.
            UiKit.Lc(_noBan).Tint = tool == null ? UiKit.Bad : UiKit.Orange; UiKit.Lc(_noBan).Selected = tool == null;
            UiKit.SetLabel(_noBan, tool == null ? "[No ban - LOCKED]" : "[No ban]");
            _noBan.interactable = false;
            _status.text = tool == null ? "Locked in: NO BAN" : "Locked in: " + Proto.ToolLabel(tool).ToUpperInvariant();
        }

        /// <summary>
        /// A party update carries picked and total counts; a 1v1 update carries only whether the
        /// opponent locked in.
        /// </summary>
        public void BanStatus(bool opponentPicked, int? picked = null, int? total = null, List<PlayerPick> picks = null)
        {
            if (picks != null && picks.Count > 0) ShowPicks(picks);
            // While the player still has a pending selection, the status line is left alone so the
            // click-again hint stays visible.
            bool selecting = _hasSelection && !_banned;
            if (picked != null)
            {
                if (!selecting && (_banned || Spectating)) _status.text = $"Locked in: {picked}/{total}";
                if (picked > 0) SoundFx.Tick(0.8f);
            }
            else { if (!selecting && !_banned) _status.text = opponentPicked ? "Opponent: locked in" : "Opponent: choosing..."; if (opponentPicked) SoundFx.Tick(0.8f); }
        }

        /// <summary>
        /// In secret mode only locked or choosing states are listed. Otherwise each pick is shown
        /// in the reveal line and its player's name is grouped under the label of the chosen tool.
        /// </summary>
        void ShowPicks(List<PlayerPick> picks)
        {
            var byTool = new Dictionary<string, List<string>>();
            var parts = new List<string>();
            foreach (var p in picks)
            {
                string who = WhoName(p.SteamId, p.Name, p.Team);
                if (_secretVote) parts.Add(who + ": " + Localization.Text(p.Locked ? "<color=#ff4d4d>LOCKED</color>" : "<color=#8b93a7>choosing...</color>"));
                else if (p.Choosing) parts.Add(who + ": " + Localization.Text("<color=#8b93a7>choosing...</color>"));
                else
                {
                    // A null tool is grouped under NoBan, so it lands on the no-ban label.
                    string tool = p.Tool ?? NoBan;
                    string label = Localization.Text(p.Tool == null ? "NO BAN" : Proto.ToolLabel(p.Tool).ToUpperInvariant());
                    string choice = p.Locked ? who + " " + Localization.Text("<color=#ff4d4d>LOCKED</color>") : who + "<color=#ffd34d>?</color>";
                    if (!byTool.TryGetValue(tool, out var l)) byTool[tool] = l = new List<string>();
                    l.Add(choice);
                    parts.Add(p.Locked ? who + ": <color=#ff4d4d>" + label + "  " + Localization.Text("LOCKED") + "</color>" : who + ": <color=#ffd34d>" + label + "</color> " + Localization.Text("<color=#8b93a7>(selecting)</color>"));
                }
            }
            // Every pick label is rewritten, and one with no picks is cleared, so stale names from
            // an earlier update do not linger.
            foreach (var kv in _toolMarks) UiKit.SetRawText(kv.Value, byTool.TryGetValue(kv.Key, out var l) ? string.Join("  ", l) : "");
            UiKit.SetRawText(_banReveal, string.Join("      ", parts));
        }

        /// <summary>
        /// Ends secret mode and locks banning for good. The banned array must be non-null, since
        /// Array.IndexOf throws on null.
        /// </summary>
        public void BansRevealed(string yours, string theirs, string[] banned, List<ToolVotes> tally = null, string[] tie = null, List<PlayerPick> picks = null)
        {
            _secretVote = false; _banned = true;
            SetTimer(0);
            _status.text = "";
            _hasSelection = false;
            foreach (var kv in _toolButtons) kv.Value.interactable = false;
            _noBan.gameObject.SetActive(false);
            // Only the tools that survived are reset here; banned ones keep their state until
            // RevealAnim slams them.
            foreach (var kv in _toolButtons)
                if (Array.IndexOf(banned, kv.Key) < 0) { UiKit.Lc(kv.Value).Tint = UiKit.Orange; UiKit.Lc(kv.Value).Selected = false; UiKit.SetLabel(kv.Value, ToolText(kv.Key)); }
            TintIcons(null);
            string mine = yours == null ? "NO BAN" : Proto.ToolLabel(yours).ToUpperInvariant();
            if (Party)
            {
                // Formats the tally as "NAME xN" per tool, or NO VOTES when it is empty.
                string votes = tally == null || tally.Count == 0
                    ? "NO VOTES"
                    : string.Join("  ", tally.ConvertAll(t => Proto.ToolLabel(t.Tool).ToUpperInvariant() + " x" + t.Votes));
                UiKit.SetLocalizedText(_banReveal, "You: <color=#ff4d4d>" + mine + "</color>     Votes: <color=#ff4d4d>" + votes + "</color>");
            }
            else
                UiKit.SetLocalizedText(_banReveal, "You: <color=#ff4d4d>" + mine + "</color>     Opponent: <color=#ff4d4d>" + (theirs == null ? "NO BAN" : Proto.ToolLabel(theirs).ToUpperInvariant()) + "</color>");
            // The picks are shown again after secret mode was turned off, so the chosen tools are
            // now listed.
            if (picks != null && picks.Count > 0) ShowPicks(picks);
            Restart(RevealAnim(banned, tie));
        }

        /// <summary>
        /// A tie spin runs only when some, but not all, tied tools are among the banned ones. For
        /// example, with tied A, B, C and banned A, D: D is slammed first, then the spin lands on A
        /// and A is slammed. If no tied tool or every tied tool won, the tie list is dropped and
        /// every banned tool is slammed in order.
        /// </summary>
        IEnumerator RevealAnim(string[] banned, string[] tie = null)
        {
            var tied = (tie ?? new string[0]).Where(t => _toolButtons.ContainsKey(t)).ToList();
            var winners = banned.Where(t => tied.Contains(t)).ToList();
            if (winners.Count == 0 || winners.Count >= tied.Count) tied.Clear();
            foreach (var t in banned)
                if (!tied.Contains(t)) yield return SlamBan(t);
            if (tied.Count == 0) yield break;
            yield return new WaitForSeconds(0.25f);
            // winners.Count of tied.Count, for example "1 of 3 tools will be banned".
            _status.text = $"<color=#ffd34d>TIE!</color>  {winners.Count} of {tied.Count} tools will be banned...";
            yield return TieSpin(tied, winners);
            _status.text = "";
            foreach (var t in winners) yield return SlamBan(t);
        }

        IEnumerator SlamBan(string t)
        {
            // An id with no button is skipped. Otherwise the button turns red, gets a
            // struck-through BANNED label and bounces from 1.4 back to full size.
            if (!_toolButtons.TryGetValue(t, out var b)) yield break;
            UiKit.Lc(b).Tint = UiKit.Bad; UiKit.Lc(b).Selected = true;
            SoundFx.Slam();
            UiKit.SetLabel(b, "<s>" + Proto.ToolLabel(t).ToUpperInvariant() + "</s>\n<size=18>BANNED</size>");
            TintIcons(t);
            Transform tr = b.transform;
            yield return Tween.Run(0.35f, k => tr.localScale = Vector3.one * Mathf.LerpUnclamped(1.4f, 1f, Ease.OutBack(k)));
        }

        /// <summary>
        /// The pool must be non-null.
        /// </summary>
        public void EventRolled(bool triggered, GameEvent ev, string[] pool, bool fixedEvent, List<GameEvent> extra = null)
        {
            _fixedEvent = fixedEvent;
            Open(2, "EVENT ROLL");
            UiKit.SetLocalizedText(_eventDesc, "");
            var labels = new List<string>();
            foreach (string k in pool) labels.Add(LocalizedGameText.EventLabel(k));
            // Three extra NO EVENT entries weight the reel toward showing no event.
            labels.Add("NO EVENT"); labels.Add("NO EVENT"); labels.Add("NO EVENT");   // events are rare
            Restart(EventSpin(triggered, ev, labels, extra ?? new List<GameEvent>()));
        }

        /// <summary>
        /// Returns the player-facing description for an event kind. A null event gets the
        /// standard-rules line, and an unknown kind gets an empty string.
        /// </summary>
        static string Describe(GameEvent ev)
        {
            if (ev == null) return "Standard rules. Good luck.";
            switch (ev.Kind)
            {
                case "weather": return "Forced weather: " + ev.Detail?.ToUpperInvariant();
                case "indoor_fog": return "Thick fog fills the facility.";
                case "infestation": return ev.Detail == "nutcracker"
                    ? "The facility is infested with Nutcrackers."
                    : "The facility is infested with Hoarding bugs.";
                case "hardcore": return "You start with 20 HP.";
                case "allow_twohanded": return "Two-handed items can be held like normal items.";
                case "no_weight": return "Items weigh nothing.";
                case "sid": return "Single item day: every scrap on the moon is the same item.";
                case "meteor_shower": return "Meteors rain down on the moon during the day.";
                case "booombers": return "Every scrap on the moon is an easter egg.";
                case "outside_meta": return "As many bee hives as the moon allows, and a giant sapsucker where one can live.";
                case "no_fire_exit": return "Indoor fire exits are removed. Main entrance only.";
                case "darkness": return "The facility's lights are out and fog fills it. Outside: fog, where the moon has it.";
                case "gold_rush": return ev.Detail == "cash_register"
                    ? "Every scrap on the moon is a cash register."
                    : "Every scrap on the moon is a gold bar.";
                default: return "";
            }
        }

        static string LocalizedDescription(GameEvent ev)
        {
            // Weather goes through a format string so the weather name is localized separately
            // from the sentence around it.
            if (ev?.Kind == "weather") return string.Format(Localization.Text("Forced weather: {0}"), Localization.Text(ev.Detail?.ToUpperInvariant()));
            return Localization.Text(Describe(ev));
        }

        /// <summary>
        /// A host-set event gets a short spin and its description. Otherwise a triggered roll spins
        /// longer (4.2 against 1.8 seconds), then alarms and shakes the card, and any extra events
        /// are spun and appended one by one.
        /// </summary>
        IEnumerator EventSpin(bool triggered, GameEvent ev, List<string> labels, List<GameEvent> extra)
        {
            _eventChance.text = _fixedEvent ? "EVENT SET BY THE ROOM HOST" : "EVENT ROLL";
            // When the roll did not trigger, the reel lands on NO EVENT even if ev is set.
            string won = triggered ? LocalizedGameText.EventLabel(ev?.Kind, ev?.Detail) : "NO EVENT";
            if (_fixedEvent)
            {
                yield return _eventReel.Spin(labels, won, 1.2f, 6);
                UiKit.SetRawText(_eventDesc, LocalizedDescription(ev));
            }
            else
            {
                yield return _eventReel.Spin(labels, won, triggered ? 4.2f : 1.8f, triggered ? 30 : 14);
                if (triggered)
                {
                    SoundFx.EventAlarm();
                    _eventChance.text = "<color=#ffc640>EVENT TRIGGERED!</color>";
                    RectTransform card = _card;
                    // The shake amplitude falls from 12 to 0 over 0.4 seconds; at k = 0.5 the card
                    // jitters within plus or minus 6 units.
                    yield return Tween.Run(0.4f, k => { float s = (1 - k) * 12; card.anchoredPosition = new Vector2(UnityEngine.Random.Range(-s, s), UnityEngine.Random.Range(-s, s)); });
                    // The card is put back at the origin, because the last tween frame can leave a
                    // small offset.
                    card.anchoredPosition = Vector2.zero;
                }
                var desc = new List<string>();
                if (ev != null) desc.Add(LocalizedDescription(ev));
                // Without an event the description falls back to the standard-rules line.
                UiKit.SetRawText(_eventDesc, desc.Count > 0 ? desc[0] : LocalizedDescription(null));
                if (extra.Count == 0) yield break;

                // extra events are revealed one at a time after the base roll, each with its own spin
                var bonusPool = new List<string>
                {
                    LocalizedGameText.EventLabel("indoor_fog"), LocalizedGameText.EventLabel("infestation"),
                    LocalizedGameText.EventLabel("sid"), LocalizedGameText.EventLabel("meteor_shower"), "NO BONUS"
                };
                foreach (GameEvent bonus in extra)
                {
                    yield return new WaitForSeconds(0.4f);
                    // The four seed-bonus kinds spin on the short bonus reel; any other extra
                    // event reuses the main event labels.
                    bool seedBonus = bonus.Kind == "indoor_fog" || bonus.Kind == "infestation" || bonus.Kind == "sid" || bonus.Kind == "meteor_shower";
                    _eventChance.text = seedBonus ? "<color=#ffc640>SEED BONUS ROLL</color>" : "<color=#ffc640>EXTRA EVENT ROLL</color>";
                    yield return _eventReel.Spin(seedBonus ? bonusPool : labels, LocalizedGameText.EventLabel(bonus.Kind, bonus.Detail), 2.2f, 16);
                    SoundFx.EventAlarm();
                    _eventChance.text = "<color=#ffc640>BONUS EVENT ADDED!</color>";
                    desc.Add(LocalizedDescription(bonus));
                    UiKit.SetRawText(_eventDesc, string.Join("  ", desc));
                }
            }
        }

        // ------------------------------------------------------------------ exit
        public void CloseThen(Action then)
        {
            // When the screen is already hidden the callback runs at once, with no animation.
            if (!Root.gameObject.activeSelf) { then(); return; }
            _ui.StartCoroutine(CloseRoutine(then));
        }

        /// <summary>
        /// The card squashes to zero height while a white flash peaks at alpha 0.5 halfway, and
        /// input is blocked meanwhile. After the callback runs, the screen fades out only if it is
        /// still current. The card is left squashed, and Open scales it back up on the next pop-in.
        /// </summary>
        IEnumerator CloseRoutine(Action then)
        {
            if (_spin != null) { _ui.StopCoroutine(_spin); _spin = null; }
            CanvasGroup g = UiKit.Group(Root);
            g.blocksRaycasts = false;
            Image flash = UiKit.Box(Root, new Color(1, 1, 1, 0), "Flash", false);
            UiKit.Fill(flash.rectTransform);

            // FLASH - and the screen slices shut
            SoundFx.MatchFound();
            yield return Tween.Run(0.7f, k =>
            {
                _card.localScale = new Vector3(Mathf.Lerp(1f, 1.4f, k), Mathf.Lerp(1f, 0.02f, Ease.InCubic(k)), 1f);
                flash.color = new Color(1, 1, 1, Mathf.Sin(k * Mathf.PI) * 0.5f);
            }, Ease.InOutSine);
            // Sets the end scale exactly, whatever the last eased frame produced.
            _card.localScale = new Vector3(1.4f, 0f, 1f);
            UnityEngine.Object.Destroy(flash.gameObject);
            g.blocksRaycasts = true;
            // The callback runs before the fade-out, so it can switch the UI; if another screen
            // became current, this screen stays as it is.
            then();
            if (_ui.IsCurrent(Root.gameObject))
            {
                yield return Tween.Run(0.3f, k => g.alpha = 1 - k);
                // Alpha is reset to 1 after hiding, so the next crossfade starts from a fully
                // opaque group.
                Root.gameObject.SetActive(false); g.alpha = 1;
                _ui.CloseAll();
            }
        }

        // Few passes that light a handful of the tied buttons at a time, over and over, landing on `winners`.
        // Pace: from 50 ms (fast blur) up to 470 ms (slow), i.e. 50 + 420 * (i/21)^2.
        IEnumerator TieSpin(List<string> tied, List<string> winners, Dictionary<string, Button> buttons = null)
        {
            // Defaults to the tool buttons; the moon reveal passes _moonButtons. Every tied id
            // must be a key in the map, and both callers filter the list so it is.
            buttons ??= _toolButtons;
            int k = winners.Count;
            var rng = new System.Random();
            const int steps = 21;
            List<string> prev = null;
            for (int i = 0; i <= steps; i++)
            {
                List<string> on;
                // The final pass always lights exactly the winners.
                if (i == steps) on = winners;
                else if (k == 1)
                {
                    int idx = tied.IndexOf(winners[0]);
                    // With a single winner the light steps one position per pass and lands on it.
                    // For example, with 3 tied and the winner at index 0: pass 0 lights (-21 mod
                    // 3) = 0, pass 1 lights 1, pass 2 lights 2, pass 20 lights 2, and pass 21
                    // lights the winner.
                    on = new List<string> { tied[((idx - (steps - i)) % tied.Count + tied.Count) % tied.Count] };
                }
                else
                {
                    // With several winners a random set of that size is drawn, redrawn while it
                    // repeats the previous set, but only when more tools tied than won, since
                    // otherwise no other set exists.
                    do { on = tied.OrderBy(_ => rng.Next()).Take(k).ToList(); }
                    while (prev != null && tied.Count > k && on.All(prev.Contains));
                }
                prev = on;
                foreach (string t in tied)
                {
                    Button b = buttons[t]; bool onSel = on.Contains(t);
                    UiKit.Lc(b).Tint = onSel ? UiKit.Gold : UiKit.Orange; UiKit.Lc(b).Selected = onSel;
                    b.transform.localScale = Vector3.one * (onSel ? 1.06f : 1f);
                }
                // frac runs from 0 to 1 across the 21 passes; the tick pitch falls from 1.35 to
                // 0.85 as the pauses grow.
                float frac = i / (float)steps;
                SoundFx.Tick(1.35f - 0.5f * frac);   // same tick, tuned lower as it slows
                yield return new WaitForSeconds(0.05f + 0.42f * frac * frac);   // 50 ms → 470 ms
            }
            yield return new WaitForSeconds(0.3f);
            // After a 0.3-second hold the losers are reset. The winners keep their gold highlight
            // and 1.06 scale for the caller to finish.
            foreach (string t in tied) if (!winners.Contains(t))
            {
                Button b = buttons[t]; UiKit.Lc(b).Tint = UiKit.Orange; UiKit.Lc(b).Selected = false; b.transform.localScale = Vector3.one;
            }
        }
    }
}
