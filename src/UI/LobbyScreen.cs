/*
 * Builds the lobby menu as a set of pages and runs navigation between them. The constructor
 * creates every page at once under one "Pages" rect and registers each page's sliding elements,
 * with their rest positions, through Page.Add. Navigation keeps a stack of pages: Go pushes, Back
 * pops, OnShow rebuilds the stack, and every change goes through Switch, which runs one coroutine
 * on the Ui object that slides the old page out and the new one in while _busy blocks clicks.
 * Tick, called each frame by the owner, polls the server on timers, blinks the header cursor and
 * handles Escape. Server replies come back through SetStats, SetRooms, SetLeaderboard and
 * SetMyBadges, which rebuild the matching rows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using LCF.Net;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace LCF.UI
{
    /// <summary>
    /// The pages that replace the vanilla main menu: Main Menu (Multiplayer, Daily Challenge, Config,
    /// Credits, Quit and a language picker), Multiplayer (Ranked / Quick Play / Custom Game / Room
    /// Listing), Ranked with its leaderboard, Custom Game with its room settings, Room Listing, Config
    /// with the LCF settings page, Daily Challenge and Credits.
    ///
    /// Pages keep a back stack; switching slides the leaving page's elements out and the new page's in.
    /// </summary>
    public class LobbyScreen
    {
        /// <summary>
        /// WallBar is the visible width of the main bars, Pad is the left inset that text lines up
        /// on, and WallBleed is how far each bar reaches past the page's left edge; Bar adds the
        /// bleed to the width and insets the labels by the same amount.
        /// </summary>
        const float WallBar = 1545, Pad = 140, WallBleed = 200;

        /// <summary>
        /// Short aliases into the UiKit palette, used by the builders below.
        /// </summary>
        static readonly Color
            HeaderBg = Color.clear,           // header and footer are see-through
            Edge     = UiKit.TermLine,        // bar outlines
            Cream    = UiKit.Orange,          // bar titles
            Amber    = UiKit.ItemHover,
            PanelBg  = UiKit.TermPanel,
            RowBg    = UiKit.Item;               // rows and info boxes

        /// <summary>
        /// The four colours one bar is drawn with: the bar fill, the "&gt;" caret, the title and
        /// the sub-line.
        /// </summary>
        struct Theme
        {
            public Color Fill, Glyph, Title, Sub;
            /// <summary>
            /// Each colour is parsed from a hex string through UiKit.Hex, so a theme is fixed once
            /// the static fields are initialised.
            /// </summary>
            public Theme(string fill, string glyph, string title, string sub)
            {
                Fill = UiKit.Hex(fill); Glyph = UiKit.Hex(glyph);
                Title = UiKit.Hex(title); Sub = UiKit.Hex(sub);
            }
        }
        /// <summary>
        /// Each bar builder takes one of these. Most share the same fill and differ only in their
        /// text colours.
        /// </summary>
        static readonly Theme
            // Main Menu / Multiplayer: red fill, bright orange text (#fdac0d/#fdac0d).
            RankedTheme = new Theme("#8e0101", "#ffd34d", "#fdac0d", "#f48210"),
            CustomTheme = new Theme("#8e0101", "#fdac0d", "#fdac0d", "#f48210"),
            ListTheme   = new Theme("#8e0101", "#fdac0d", "#fdac0d", "#f48210"),
            // Developer items: dark red fill, orange text (#c25604/#c25604).
            DevTheme    = new Theme("#5e0b06", "#c25604", "#c25604", "#a24804"),
            // Plain / Config / About / Quit: red fill, orange text.
            PlainTheme  = new Theme("#8e0101", "#fdac0d", "#fdac0d", "#f48210"),
            ConfigTheme = new Theme("#8e0101", "#f48210", "#f48210", "#d06a10"),
            AboutTheme  = new Theme("#8e0101", "#f48210", "#f48210", "#d06a10"),
            QuitTheme   = new Theme("#8e0101", "#c25604", "#c25604", "#a24804");

        /// <summary>
        /// A page: its root, its header texts, and the elements that slide, each with its home position.
        /// </summary>
        sealed class Page
        {
            /// <summary>
            /// The page's full-screen rect; SwitchRoutine turns it on and off as a whole.
            /// </summary>
            public RectTransform Root;
            /// <summary>
            /// Title is both the GameObject name and the header text; Hint is shown in the footer
            /// after "// ".
            /// </summary>
            public string Title, Hint;
            /// <summary>
            /// Runs each time the page becomes current, before it slides in. Pages use it to
            /// request fresh data or rebuild state.
            /// </summary>
            public Action OnEnter;
            /// <summary>
            /// The order elements are added in is the order they slide in, except the clicked bar,
            /// which Slide moves to the end.
            /// </summary>
            public readonly List<RectTransform> Slides = new List<RectTransform>();
            /// <summary>
            /// The rest position Slide returns each element to. It must match the element's final
            /// anchoredPosition, or the element settles somewhere else after every slide.
            /// </summary>
            public readonly Dictionary<RectTransform, Vector2> Home = new Dictionary<RectTransform, Vector2>();
            /// <summary>
            /// Records anchoredPosition at the moment of the call. Callers that position an element
            /// after adding it write Home again, as the constructor does for the logo, the ranked
            /// band and the info box.
            /// </summary>
            public T Add<T>(T c) where T : Component
            {
                // The cast requires the component to sit on a RectTransform; any UI element does.
                var rt = (RectTransform)c.transform;
                Slides.Add(rt); Home[rt] = rt.anchoredPosition;
                return c;
            }
        }

        public readonly RectTransform Root;
        readonly Ui _ui;
        readonly Page _title, _home, _ranked, _board, _listing, _custom, _settingsPage, _config, _badgesPage, _dailyPage, _creditsPage;
        public DailyView Daily { get; private set; }
        readonly CreditsView _credits;
        TextMeshProUGUI _quickCounter;
        Button _streamer, _language;
        readonly RectTransform _badgeGrid;
        readonly TextMeshProUGUI _badgeEmpty, _badgeHint;
        /// <summary>
        /// Index of the badge slot being edited, 0 or 1.
        /// </summary>
        int _slot;
        readonly Image[] _slotIcons = new Image[2];
        readonly Image[] _slotBgs = new Image[2];
        /// <summary>
        /// Badge ids worn in the two slots, filled from the profile or the my_badges reply; a null
        /// entry is an empty slot.
        /// </summary>
        long?[] _worn = new long?[2];

        /// <summary>
        /// The page now shown. It is set inside SwitchRoutine once the old page has left, or
        /// directly by CancelLcfSettings.
        /// </summary>
        Page _page;
        /// <summary>
        /// Back stack. OnShow always puts _title at the bottom, so Back stops there.
        /// </summary>
        readonly List<Page> _stack = new List<Page>();
        /// <summary>
        /// The running SwitchRoutine, kept so a new switch can stop it first.
        /// </summary>
        Coroutine _nav;
        /// <summary>
        /// True while a page switch runs. Bar clicks, Go, Back, Escape, the tool layout button and
        /// room polling all wait for it to clear.
        /// </summary>
        bool _busy;
        /// <summary>
        /// Non-null only while the LCF settings page was opened through OpenLcfSettings. It holds
        /// what to call when that shortcut closes.
        /// </summary>
        Action _settingsReturn;

        public bool SettingsShortcutOpen => _settingsReturn != null;
        public bool LcfSettingsPageOpen => _page == _badgesPage;
        /// <summary>
        /// True only when the shortcut is open and the tool layout panel claims Escape for itself.
        /// </summary>
        public bool ToolLayoutOwnsEscape => SettingsShortcutOpen && _toolLayout.OwnsEscape;

        readonly TextMeshProUGUI _header, _hint;
        /// <summary>
        /// Header text without the blinking cursor; Tick adds the cursor each frame.
        /// </summary>
        string _headerText = "";
        readonly TextMeshProUGUI _chipName, _chipTr, _chipConn;
        readonly RawImage _chipAvatar;
        readonly Image _chipBadge;
        /// <summary>
        /// The Steam id the avatar was last loaded for, so RefreshProfile reloads the image only
        /// when the id changes.
        /// </summary>
        string _avatarFor;
        readonly ProfilePopup _profile;
        readonly ToolLayoutPanel _toolLayout;
        /// <summary>
        /// Total ranked players from the last leaderboard reply. Profile cards show positions out
        /// of it, and it stays 0 until a leaderboard arrives.
        /// </summary>
        int _boardTotal;

        readonly RectTransform _back;
        /// <summary>
        /// Last server counters from SetStats. RefreshRanked shows them only once _haveStats is
        /// set.
        /// </summary>
        int _searching, _playing, _rooms;
        bool _haveStats;
        /// <summary>
        /// Realtime deadlines for the next lobby_stats and list_rooms requests.
        /// </summary>
        float _nextStats, _nextRooms;
        readonly TextMeshProUGUI _rankedCounter, _listCounter, _counts, _onlineCounter;
        int _online;
        readonly TextMeshProUGUI _tr, _trSub, _position;
        readonly Image _bigBadge;
        readonly RectTransform _boardList, _roomList;
        readonly TextMeshProUGUI _boardEmpty, _roomEmpty, _boardTitle;
        readonly TMP_InputField _listCode, _roomName;
        readonly RoomSettingsPanel _settings;
        readonly RectTransform _soloBar;
        readonly Image _logo;
        readonly TextMeshProUGUI _logoFallback;
        /// <summary>
        /// The bar being clicked, set only for the duration of its onClick, so a Go called from
        /// inside it can slide that bar last.
        /// </summary>
        RectTransform _clicked;

        /// <summary>
        /// Picks the starting stack in OnShow: Title alone, or Title with Multiplayer (Create) or
        /// with Room Listing (Find) on top.
        /// </summary>
        public enum Mode { Title, Create, Find }
        public Mode Current { get; private set; }

        /// <summary>
        /// Builds all pages top-down in one pass. The header, footer and back button are created
        /// after the pages so they draw above them. At the end every page is switched off until
        /// OnShow or Resume picks one.
        /// </summary>
        public LobbyScreen(RectTransform root, Ui ui)
        {
            Root = root; _ui = ui;

            // Concrete behind everything (NOT the leaking default black).
            UiKit.Backdrop(root);
            // Parent of every page root, filling the screen.
            var pages = UiKit.Fill(UiKit.Rect("Pages", root), 0f, 0, 0, 0);

            // Every page builds top-down: the header (page name + a one-line page description), then
            // each paragraph at the height its lines need, then the control - all flush left.
            _title = NewPage(pages, "MAIN MENU", "LCF 0.2.7  -  LETHAL COMPANY 1V1 LEAGUE");
            // The logo is created white and sized before its sprite exists; LoadLogo fills it in
            // later.
            _logo = _title.Add(UiKit.Box(_title.Root, Color.white, "Logo", false));
            _logo.preserveAspect = true;
            UiKit.At(_logo.rectTransform, 0f, 1f, 120f, -86f, 820f, 330f);
            // UiKit.At moved the logo after Page.Add recorded it, so its rest position is written
            // again here.
            _title.Home[_logo.rectTransform] = _logo.rectTransform.anchoredPosition;
            // Text shown inside the logo rect when no logo sprite can be found.
            _logoFallback = UiKit.Label(_logo.rectTransform, "LETHAL\nCOMPANY", 120f, UiKit.Hex("#ff4b33"));
            UiKit.Fill(_logoFallback.rectTransform, 0f, 0f, 0f, 0f);
            _logoFallback.fontStyle = FontStyles.Bold;
            // The logo is looked up each time the title page is entered, until a sprite is found.
            _title.OnEnter = LoadLogo;

            // One bar per destination. `counter` is the headline number on the bar's right.
            _onlineCounter = ModeBar(_title, -440, 120, RankedTheme, "MLT", "MULTIPLAYER",
                                        "RANKED 1V1, CUSTOM ROOMS AND THE ROOM LISTING", p => Go(_home), true);
            // Bars are placed by a negative y from the top of the page with their own heights.
            // Each next y leaves room for the previous bar plus a gap, for example -572 + -92 - 10
            // = -674.
            ModeBar(_title, -572, 92, RankedTheme, "DLY", "DAILY CHALLENGE",
                             "TODAY'S MOON, SEED, EVENTS AND BANS - THE SAME FOR EVERYONE. SOLO.", p => Go(_dailyPage));
            ModeBar(_title, -674, 92, ConfigTheme, "CFG", "CONFIG",
                             "BADGES, FURNITURE LAYOUT AND THE GAME'S OWN SETTINGS (VANILLA)", p => Go(_config));
            ModeBar(_title, -776, 92, AboutTheme, "ABT", "CREDITS", "THE PEOPLE BEHIND LCF AND LETHAL COMPANY", p => Go(_creditsPage));
            ModeBar(_title, -878, 92, QuitTheme, "EXT", "QUIT", "CLOSE THE GAME", p => MenuHook.OpenVanilla("Quit"));
            BuildLanguagePicker();

            _home = NewPage(pages, "MULTIPLAYER", "PICK A GAME MODE");
            // Bars created with the last argument true return their counter label, which SetStats
            // and SetQuickStats fill in later.
            _rankedCounter = ModeBar(_home, -110, 110, RankedTheme, "RNK", "RANKED MATCH",
                                       "1V1 AGAINST A PLAYER OF YOUR SKILL. RATED.", p => Go(_ranked), true);
            _quickCounter = ModeBar(_home, -234, 110, RankedTheme, "QCK", "QUICK PLAY",
                                       "V81 FREE FOR ALL. UNLIMITED PLAYERS. AUTO STARTS 15S AFTER TWO PLAYERS JOIN.", p =>
                {
                    // Quick play is refused with a toast unless the running game reports version
                    // 81. Otherwise the queue request goes through Send, which also checks the
                    // connection.
                    if (LcfClient.GameVersion != 81) { _ui.Toast("Quickplay is available on Lethal Company v81 only.", UiKit.Bad); return; }
                    Send(new { t = "queue_quick" });
                }, true);
            ModeBar(_home, -358, 110, CustomTheme, "CTM", "CUSTOM GAME",
                                   "OPEN ROOMS, SEPARATE PLAYER SLOTS. YOUR RULES.", p => Go(_custom));
            _listCounter = ModeBar(_home, -482, 110, ListTheme, "LST", "ROOM LISTING", "JOIN PUBLIC ROOMS",
                                     p => Go(_listing), true);

            // -- Ranked: headline + counters
            _ranked = NewPage(pages, "MULTIPLAYER / RANKED", "FACE OFF IN 1V1 AND CLIMB THE LADDER");
            // A full-width band pinned to the top of the ranked page, holding the player's TR,
            // sub-line, badge and ladder position.
            var bar = _ranked.Add(UiKit.TermBox(_ranked.Root, "Band", false));
            var rt = bar.rectTransform;
            rt.anchorMin = new Vector2(0, 1); rt.anchorMax = new Vector2(1, 1); rt.pivot = new Vector2(0, 1);
            rt.sizeDelta = new Vector2(0, 210); rt.anchoredPosition = new Vector2(0, -84);
            // The anchors and position were set after Page.Add, so the rest position is recorded
            // again.
            _ranked.Home[rt] = rt.anchoredPosition;
            // The labels and badge below are children of the band, so they slide with it and are
            // not added to the page themselves.
            _tr = UiKit.Label(rt, "", 110, Cream, TextAlignmentOptions.BottomLeft);
            UiKit.At(_tr.rectTransform, 0f, 1f, 120, -10, 1200, 130);
            _tr.enableWordWrapping = false; _tr.fontStyle = FontStyles.Bold;
            _trSub = UiKit.Label(rt, "", 26, UiKit.Muted);
            UiKit.At(_trSub.rectTransform, 0f, 0f, 126, 18, 1300, 40);
            _bigBadge = UiKit.RankBadge(rt, "z", 110);
            UiKit.At(_bigBadge.rectTransform, 1f, 0.5f, -240, -6, 138, 110);
            _position = UiKit.Label(rt, "", 64, Cream, TextAlignmentOptions.MidlineRight);
            UiKit.At(_position.rectTransform, 1f, 0.5f, -410, -6, 360, 90);
            _position.fontStyle = FontStyles.Bold;
            // Server-wide queue and game counts plus the version note, written by RefreshRanked.
            _counts = _ranked.Add(UiKit.Label(_ranked.Root, "", 30, UiKit.Muted));
            UiKit.At(_counts.rectTransform, 0f, 1f, Pad, -306, 1400, 116);
            // Overflow is allowed because RefreshRanked can append a second, version line under
            // the enlarged counts.
            _counts.overflowMode = TextOverflowModes.Overflow;
            _ranked.Home[_counts.rectTransform] = _counts.rectTransform.anchoredPosition;
            // Matchmaking runs in the background; the request goes through Send, which toasts
            // instead when offline.
            BigBar(_ranked, -430, 150, RankedTheme, "ENTER MATCHMAKING",
                   "SEARCH IN THE BACKGROUND WHILE PLAYING QUICKPLAY, DAILY OR ARRANGING YOUR SHIP. SWITCHES WHEN A MATCH IS FOUND.",
                   () => Send(new { t = "queue_ranked_background" }));
            // How ranked works: one info box, the LEADERBOARD button pinned into its top-right corner.
            var how = UiKit.At(_ranked.Add(UiKit.TermBox(_ranked.Root, "Info", false)).rectTransform,
                               0f, 1f, 0, -596, 1500, 236);
            // The box was positioned after Page.Add, so its rest position is written again.
            _ranked.Home[how] = how.anchoredPosition;
            var howTitle = UiKit.Label(how, "> HOW DOES IT WORK?", 36, RankedTheme.Title, TextAlignmentOptions.TopLeft);
            UiKit.At(howTitle.rectTransform, 0f, 1f, Pad, -18, 900, 52);
            howTitle.fontStyle = FontStyles.Bold;
            // The explanation text and the LEADERBOARD button are children of the info box and
            // slide with it.
            UiKit.At(UiKit.Label(how,
                "ENTER MATCHMAKING AND YOU WILL BE PAIRED WITH A PLAYER OF SIMILAR TR. BOTH OF YOU LAND ON THE SAME MOON WITH THE SAME SEED: WHOEVER BRINGS BACK MORE SCRAP VALUE WINS. RANKED LIVES FOLLOW THE LOWER RANK: INTERN THROUGH LEADER GET 3; BOSS AND ZED DOG GET 2.\nEVERYONE STARTS AS AN INTERN. WIN TO CLIMB THE LADDER: PART-TIMER, EMPLOYEE, LEADER, BOSS. THE TOP 0.2% ARE ZED DOGS.",
                21, RankedTheme.Sub, TextAlignmentOptions.TopLeft).rectTransform,
                     0f, 1f, Pad, -76, 1300, 150);
            UiKit.At(UiKit.Btn(how, "LEADERBOARD", () => Go(_board), UiKit.Accent, 24).GetComponent<RectTransform>(),
                           1f, 1f, -24, -18, 260, 50);
            // RefreshRanked also runs every Tick while this page is current and after each
            // SetStats, so the values stay live.
            _ranked.OnEnter = RefreshRanked;

            _dailyPage = NewPage(pages, "DAILY CHALLENGE", "SAME MOON, SEED, EVENTS AND BANS FOR EVERYONE  -  RESETS AT 00:00 UTC");
            // DailyView is given only the page root, not the Page, so whatever it builds is not
            // registered to slide; only the start bar below slides.
            Daily = new DailyView(_dailyPage.Root);
            // Start order: a locked daily only plays a cancel sound and toasts. If the integrity
            // check fails, a notice comes first and daily_start is sent only from its OK callback.
            // Otherwise daily_start is sent at once. Both paths go through Send.
            BigBar(_dailyPage, -836, 110, RankedTheme, "START DAILY RUN",
                   "SOLO  -  3 LIVES  -  YOUR FIRST RUN OF THE DAY COUNTS FOR FIRST PLAY",
                   () => { if (Daily.Locked) { SoundFx.Cancel(); Core.I.Ui.Toast("The new daily challenge opens at 00:01 UTC.",
                             UiKit.Bad); return; } if (!Core.I.Net.IntegrityOk) Core.I.Ui.Notice("UNLISTED DAILY RUN\n\nYour current mods are not approved. You can play and finish normally, but this attempt cannot enter either leaderboard.\n\nStarting still uses your first attempt of the day. Changing mods or reconnecting will not make this attempt eligible.\n\nPress OK to start.", () => Send(new { t = "daily_start" })); else Send(new { t = "daily_start" }); });
            // Each visit asks DailyView for fresh data; Tick drives it while the page is current.
            _dailyPage.OnEnter = () => Daily.Request();


            _creditsPage = NewPage(pages, "CREDITS", "THE PEOPLE BEHIND LCF  -  AND LETHAL COMPANY ITSELF");
            _credits = new CreditsView(_creditsPage.Root);
            // The credits view handles its own entry.
            _creditsPage.OnEnter = _credits.Enter;

            // -- Config: LCF settings only - the game's own settings are vanilla  -----------------
            _config = NewPage(pages, "CONFIG", "LCF SETTINGS  -  THE GAME'S OWN SETTINGS ARE UNDER VANILLA");
            // The first bar hands off to the game's own settings screen.
            SlimBar(_config, -110, "VANILLA", "LETHAL COMPANY SETTINGS: CONTROLS, AUDIO AND DISPLAY",
                       () => MenuHook.OpenVanilla("Settings"), ConfigTheme);
            SlimBar(_config, -214, "LCF SETTINGS", "BADGES, NAME PREFIXES AND STREAMER MODE", () => Go(_badgesPage), ConfigTheme);
            // Starts the furniture layout mode through Core.
            SlimBar(_config, -318, "FURNITURE LAYOUT", "OPEN YOUR SHIP (EVERY TOOL BUT THE CRUISER) AND ARRANGE THE FURNITURE FOR YOUR MATCHES",
                     () => Core.I.StartLayout(), ConfigTheme);
            SlimBar(_config, -422, "TOOL LAYOUT", "DRAG TOOL ICONS TO ARRANGE YOUR SHIP", OpenToolLayout, ConfigTheme);
            _badgesPage = NewPage(pages, "CONFIG / LCF SETTINGS", "BADGES AND STREAMER MODE");
            // On the LCF settings page the tool layout button is positioned before Page.Add, so
            // its recorded rest position is already final.
            var toolLayoutButton = ToolLayoutPanel.FitButton(UiKit.Btn(_badgesPage.Root, "TOOL LAYOUT", OpenToolLayout, UiKit.Accent, 23));
            UiKit.At(toolLayoutButton.GetComponent<RectTransform>(), 0f, 1f, Pad, -146, 330, 60); _badgesPage.Add(toolLayoutButton);
            // Flips the streamer mode setting, relabels the button and plays a tick. Tick picks up
            // the new value for the room code field on its next frame.
            _streamer = UiKit.Btn(_badgesPage.Root, "", () => { Plugin.StreamerMode.Value = !Plugin.StreamerMode.Value; RefreshStreamer(); SoundFx.Tick(1.1f); }, UiKit.Accent, 23);
            UiKit.At(_streamer.GetComponent<RectTransform>(), 0f, 1f, 1020, -146, 450, 60);
            _badgesPage.Add(_streamer);
            var streamerHint = UiKit.Label(_badgesPage.Root, "HIDE ROOM CODES ON SCREEN\nCLICK A CODE TO COPY IT", 18, UiKit.Muted, TextAlignmentOptions.Center);
            UiKit.At(streamerHint.rectTransform, 0f, 1f, 1020, -216, 450, 54);
            _badgesPage.Add(streamerHint);
            // Gives the toggle its first label from the current setting.
            RefreshStreamer();
            _badgeHint = UiKit.Label(_badgesPage.Root, "", 18, UiKit.Muted, TextAlignmentOptions.Center);
            UiKit.At(_badgeHint.rectTransform, 0f, 1f, 0, -88, 1500, 28);
            _badgeHint.characterSpacing = 4f;
            // RefreshSlots writes the text of this hint whenever the worn badges change.
            GradientText.On(_badgeHint);
            _badgesPage.Add(_badgeHint);

            // Two wear slots, square like the badges below: rank emblem, then a freely chosen one.
            var slots = UiKit.At(UiKit.Rect("SlotBand", _badgesPage.Root), 0f, 1f, 520, -124, 460, 164);
            // A slanted dark band behind the two wear slots; raycasts are off so clicks reach the
            // slots on top of it.
            var band = slots.gameObject.AddComponent<SlantedBox>();
            band.Slant = 44f;
            band.color = UiKit.Hex("#2a0000"); band.raycastTarget = false;
            // Builds the two wear slots side by side, 148 apart, each a 128-unit square with a
            // number label and a badge icon.
            for (int slot = 0; slot < 2; slot++)
            {
                // The lambda below captures this copy, not the loop variable, which is shared by
                // every pass of a for loop.
                int capturedSlot = slot;
                var img = _slotBgs[slot] = UiKit.Box(slots, UiKit.Panel2, "Slot" + slot, clickable: true);
                UiKit.At(img.rectTransform, 0.5f, 0.5f, slot == 0 ? 0 : 148, 0, 128, 128);
                if (slot == 1) img.gameObject.SetActive(false);   // the second badge slot stays hidden
                var b = img.gameObject.AddComponent<Button>(); b.transition = Selectable.Transition.None;
                b.onClick.AddListener(() => { SoundFx.Click(); _slot = capturedSlot; RefreshSlots(); });
                UiKit.At(UiKit.Label(img.rectTransform, (slot + 1).ToString(), 18, UiKit.Muted, TextAlignmentOptions.TopLeft).rectTransform, 0f, 1f, 8, -4, 30, 24);
                // The icon starts empty; RefreshSlots draws the worn badge into it.
                _slotIcons[slot] = UiKit.WornBadge(img.rectTransform, null, 104);
                UiKit.At(_slotIcons[slot].rectTransform, 0.5f, 0.5f, 0, 0, 104, 104);
            }
            // Added once as a whole band, so the slots slide together rather than one by one.
            _badgesPage.Add(slots);
            var mine = UiKit.Label(_badgesPage.Root, "YOUR BADGES", 44, UiKit.Orange, TextAlignmentOptions.MidlineLeft);
            UiKit.At(mine.rectTransform, 0f, 1f, 24, -306, 800, 56);
            mine.fontStyle = FontStyles.Bold;
            _badgesPage.Add(mine);
            // A scrolling grid of badge cards: a masked viewport, a content rect laid out three
            // cards wide, and a ScrollRect tying them together.
            var grid = UiKit.At(UiKit.TermBox(_badgesPage.Root, "BadgeGrid", true).rectTransform,
                                0f, 1f, 0, -368, 1500, 600);
            var view = UiKit.Fill(UiKit.Rect("Viewport", grid), 14, 14, 14, 14);
            view.gameObject.AddComponent<RectMask2D>();
            _badgeGrid = UiKit.Rect("Content", view);
            _badgeGrid.anchorMin = new Vector2(0, 1); _badgeGrid.anchorMax = new Vector2(1, 1);
            _badgeGrid.pivot = new Vector2(0.5f, 1f); _badgeGrid.sizeDelta = Vector2.zero;
            var cells = _badgeGrid.gameObject.AddComponent<GridLayoutGroup>();
            cells.cellSize = new Vector2(482, 120); cells.spacing = new Vector2(8, 8);
            // The column count is fixed at 3, so the content grows downwards. With 482-wide cells
            // and 8 spacing a row is 3 × 482 + 2 × 8 = 1462 wide.
            cells.constraint = GridLayoutGroup.Constraint.FixedColumnCount; cells.constraintCount = 3;
            // The fitter sets the content height to what the grid needs, which is what lets the
            // ScrollRect scroll.
            _badgeGrid.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            var scroll = grid.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = view; scroll.content = _badgeGrid;
            scroll.horizontal = false; scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 40;
            // Centre message for the loading and offline states; SetMyBadges clears it.
            _badgeEmpty = UiKit.Label(grid, "", 26, UiKit.Muted, TextAlignmentOptions.Center);
            UiKit.At(_badgeEmpty.rectTransform, 0.5f, 0.5f, 0, 0, 1000, 80);
            _badgesPage.Add(grid);
            // On entry the slots show the badges worn in the cached profile right away. The grid
            // is cleared and refilled when the my_badges reply reaches SetMyBadges; when offline
            // the request is not sent at all.
            _badgesPage.OnEnter = () => {
                _worn = Core.I.Net.Me?.Worn ?? new long?[2]; RefreshSlots();
                UiKit.Clear(_badgeGrid); _badgeEmpty.text = "LOADING...";
                if (Core.I.Net.Ready) Core.I.Net.Send(new { t = "my_badges" });
                else _badgeEmpty.text = "[ OFFLINE ]";
            };

            // -- Leaderboard
            _board = NewPage(pages, "RANKED / LEADERBOARD", "THE TOP OF THE LADDER");
            // Column headers: a positive x is an offset from the left text inset, and a negative x
            // anchors the header to the right edge.
            ListPanel(_board, -160, 860, out _boardList, out _boardEmpty,
                 ("#", 24), ("PLAYER", 220), ("TR", -360), ("WINS / GAMES", -40));
            _boardTitle = UiKit.Label(_board.Root, "", 24, UiKit.Muted);
            UiKit.At(_boardTitle.rectTransform, 0f, 1f, Pad, -104, 1000, 44);
            _board.Add(_boardTitle);
            // Rows are rebuilt from scratch on every visit. The top 100 are requested and arrive
            // through SetLeaderboard.
            _board.OnEnter = () =>
            {
                UiKit.Clear(_boardList); _boardEmpty.text = "LOADING...";
                if (Core.I.Net.Ready) Core.I.Net.Send(new { t = "leaderboard", limit = 100 });
                else _boardEmpty.text = "[ OFFLINE ]";
            };

            // -- Room listing
            _listing = NewPage(pages, "MULTIPLAYER / ROOM LISTING", "PICK A ROOM TO JOIN  -  OR TYPE A ROOM CODE");
            // Typing a code and pressing Enter joins through JoinCode.
            _listCode = CodeInput(_listing, -96, 1000);
            // Manual refresh, in addition to the automatic poll in Tick.
            var refresh = _listing.Add(UiKit.At(UiKit.Btn(_listing.Root, "REFRESH",
                RefreshRooms, UiKit.Accent, 22).GetComponent<RectTransform>(), 0f, 1f, 1160, -96, 220, 46));
            ListPanel(_listing, -160, 860, out _roomList, out _roomEmpty,
                 ("ROOM", 24), ("RULES", 520), ("PLAYERS", -40));
            // The list is requested on entry, then every 8 seconds from Tick while this page stays
            // current.
            _listing.OnEnter = RefreshRooms;

            // -- Custom game / room settings
            _custom = NewPage(pages, "MULTIPLAYER / CUSTOM GAME", "SEPARATE PLAYER SLOTS  -  FREE FOR ALL OR TEAMS  -  UNRATED");
            // Optional room name; CreateParty falls back to the player's name when it is left
            // empty.
            _roomName = NameInput(_custom, -96, 1000);
            // Public and private rooms are created straight from these bars with only a name and
            // the public flag; the room settings page is not involved.
            SlimBar(_custom, -160, "PUBLIC ROOM", "LISTED IN ROOM LISTING. ANYONE CAN JOIN.", () => CreateParty(true));
            SlimBar(_custom, -264, "PRIVATE ROOM", "JOIN WITH THE 6 CHARACTER ROOM CODE ONLY.", () => CreateParty(false));
            // Developer aid: shown only with the Dev mode setting
            _soloBar = SlimBar(_custom, -368, "SOLO TEST  (DEV)", "PLAY ALONE AGAINST A SERVER BOT. UNRATED, NOT RECORDED.", () => OpenSettings("solo"), DevTheme);
            // The solo test bar is shown or hidden on each visit to follow the Dev mode setting.
            // Slide skips inactive elements, so a hidden bar does not take a slot in the stagger.
            _custom.OnEnter = () => _soloBar.gameObject.SetActive(Plugin.DevMode.Value);

            _settingsPage = NewPage(pages, "CUSTOM GAME / ROOM SETTINGS", "SET THE RULES, THEN CREATE THE ROOM");
            // A framed box holding the room settings panel, registered to slide as one element.
            var box = UiKit.At(_settingsPage.Add(UiKit.TermBox(_settingsPage.Root, "SettingsBg", false)).rectTransform, 0f, 1f, 0, -160, 1500, 600);
            _settingsPage.Home[box] = box.anchoredPosition;
            // The panel's create callback sends create_room. A solo request becomes a private room
            // with solo set. The cast to object gives the two anonymous types of the conditional a
            // common type.
            _settings = new RoomSettingsPanel(box, (kind, options) => Send(kind == "solo"
                    ? (object)new { t = "create_room", kind = "private", options, solo = true }
                    : new { t = "create_room", kind, options }), Back);
            UiKit.At(_settings.Root, 0f, 1f, Pad, -30, 1180, 540);
            // The panel's own background is made clear so only the framed box behind it shows.
            _settings.Root.GetComponent<Image>().color = Color.clear;

            // -- Header + footer bars (created last, so they draw over the scrolling pages)
            var header = UiKit.Box(root, HeaderBg, "Header", false).rectTransform;
            // The header is a strip 72 high across the top; Line draws its outline along its
            // bottom edge.
            header.anchorMin = new Vector2(0, 1); header.anchorMax = new Vector2(1, 1); header.pivot = new Vector2(0.5f, 1);
            header.sizeDelta = new Vector2(0, 72); header.anchoredPosition = Vector2.zero;
            Line(header, false);
            _header = UiKit.Label(header, "", 40, UiKit.Text, TextAlignmentOptions.MidlineLeft);
            UiKit.At(_header.rectTransform, 0f, 0.5f, 24, 0, 1200, 60);
            _header.enableWordWrapping = false;
            // The profile chip sits at the header's right. It holds the avatar, name, TR and rank
            // badge, all filled in by RefreshProfile.
            var chip = UiKit.At(UiKit.TermBox(header, "Profile", false).rectTransform, 1f, 0.5f, -12, 0, 460, 60);
            _chipAvatar = SteamAvatar.Create(chip, 52);
            UiKit.At(_chipAvatar.rectTransform, 1f, 0.5f, -4, 0, 52, 52);
            _chipName = UiKit.RawLabel(chip, "", 26, Cream, TextAlignmentOptions.MidlineRight);
            UiKit.At(_chipName.rectTransform, 1f, 1f, -66, -2, 330, 32);
            _chipName.fontStyle = FontStyles.Bold;
            _chipTr = UiKit.Label(chip, "", 18, UiKit.Gold, TextAlignmentOptions.MidlineRight);
            UiKit.At(_chipTr.rectTransform, 1f, 0f, -66, 4, 330, 24);
            _chipBadge = UiKit.RankBadge(chip, "z", 40);
            UiKit.At(_chipBadge.rectTransform, 0, 0.5f, 10, 0, 44, 44);
            // The chip's image is made a raycast target so it can take the click that opens the
            // popup.
            chip.GetComponent<Image>().raycastTarget = true;
            var chipButton = chip.gameObject.AddComponent<Button>(); chipButton.transition = Selectable.Transition.None;
            var chipNavigation = chipButton.navigation; chipNavigation.mode = Navigation.Mode.None; chipButton.navigation = chipNavigation;
            // Opens the player's own profile card, and does nothing while no profile is loaded.
            chipButton.onClick.AddListener(() =>
            {
                var me = Core.I.Net.Me;
                if (me == null) return;
                SoundFx.Click();
                _profile.Show(me, _boardTotal);     // your own profile card
            });
            chip.gameObject.AddComponent<BarHover>().Init(chip, chip.GetComponent<Image>(), UiKit.ItemHover);
            // Connection status: its own box, left of the Profile chip - never under the header text.
            _chipConn = UiKit.Label(header, "", 18, UiKit.Muted, TextAlignmentOptions.MidlineRight);
            // Placed 486 in from the right: the 460-wide chip sits 12 in, so the status label
            // stays clear of it.
            UiKit.At(_chipConn.rectTransform, 1f, 0.5f, -486, 0, 220, 40);

            // Back button under the header; SwitchRoutine hides it on the title page.
            var back = UiKit.Btn(root, "[Back]", () => { SoundFx.Cancel(); Back(); }, UiKit.Accent, 26);
            _back = UiKit.At(back.GetComponent<RectTransform>(), 1f, 1f, -28, -92, 190, 54);
            var footer = UiKit.Box(root, HeaderBg, "Footer", false).rectTransform;
            footer.anchorMin = new Vector2(0, 0); footer.anchorMax = new Vector2(1, 0); footer.pivot = new Vector2(0.5f, 0);
            footer.sizeDelta = new Vector2(0, 44); footer.anchoredPosition = Vector2.zero;
            Line(footer, true);
            _hint = UiKit.Label(footer, "", 24, UiKit.Muted);
            UiKit.At(_hint.rectTransform, 0f, 0.5f, 16, 0, 1600, 40);
            _hint.characterSpacing = 4f;

            // Every page starts off; the first Switch turns one on.
            foreach (var page in AllPages()) page.Root.gameObject.SetActive(false);
            // The popup and tool layout panel are created last, so they draw above the header,
            // footer and pages.
            _profile = new ProfilePopup(root);
            _toolLayout = new ToolLayoutPanel(root);
        }

        void LoadLogo()
        {
            // Once a sprite is set the lookup is never repeated.
            if (_logo.sprite != null) return;
            // A missing sprite leaves the image clear and shows the fallback text; the next entry
            // tries again.
            var sprite = MenuHook.FindLogo();
            _logo.sprite = sprite;
            _logo.color = sprite != null ? Color.white : Color.clear;
            _logoFallback.gameObject.SetActive(sprite == null);
        }

        IEnumerable<Page> AllPages()
        {
            // Every page must be listed here. SwitchRoutine hides pages only through this list,
            // and the constructor switches them off through it too.
            yield return _title; yield return _home; yield return _ranked;
            yield return _board; yield return _listing; yield return _custom; yield return _settingsPage;
            yield return _config; yield return _badgesPage;
            yield return _dailyPage; yield return _creditsPage;
        }

        void BuildLanguagePicker()
        {
            // The dropdown pairs each language id with the name at the same index, so the two
            // Localization lists have to be in the same order. Picking one sets the language and
            // relabels the button.
            _language = UiKit.Btn(_title.Root, "", () =>
            {
                var options = Localization.LanguageIds.Select((id, index) => (id, Localization.LanguageNames[index])).ToList();
                Dropdown.Open(_language.GetComponent<RectTransform>(), options, Localization.CurrentLanguage, id =>
                {
                    Localization.SetLanguage(id);
                    RefreshLanguagePicker();
                });
            }, UiKit.Accent, 24, "LanguagePicker");
            // Anchored to the bottom-right corner of the title page; it is not registered with
            // Page.Add, so it does not slide.
            UiKit.At(_language.GetComponent<RectTransform>(), 1f, 0f, -28, 60, 310, 54);
            RefreshLanguagePicker();
        }

        void RefreshLanguagePicker()
        {
            // Returns when the button does not exist yet. Tick calls this every frame while the
            // title page is shown, so the label follows language changes made elsewhere.
            if (_language == null) return;
            UiKit.SetRawLabel(_language, "[ " + Localization.CurrentLanguageName + "  v ]");
        }

        /// <summary>
        /// A page root fills the Pages rect and is named after its title.
        /// </summary>
        static Page NewPage(RectTransform parent, string title, string hint) => new Page
        {
            Root = UiKit.Fill(UiKit.Rect(title, parent), 0f, 0, 0, 0), Title = title, Hint = hint,
        };

        static void Line(RectTransform rt, bool top)
        {
            // A 2-unit edge line along the top or bottom of a bar. The header gets it at its
            // bottom, the footer at its top.
            var line = UiKit.Box(rt, Edge, "Line", false).rectTransform;
            line.anchorMin = new Vector2(0, top ? 1 : 0); line.anchorMax = new Vector2(1, top ? 1 : 0);
            line.pivot = new Vector2(0.5f, top ? 1 : 0); line.sizeDelta = new Vector2(0, 2);
            line.anchoredPosition = Vector2.zero;
        }

        /// <summary>
        /// Scales each channel by 1 + k, adds a small lift to red and green, caps every channel at
        /// 1 and keeps alpha. For example, red 0.5 with k = 0.32 gives 0.5 × 1.32 + 0.03 = 0.69.
        /// </summary>
        static Color Brighten(Color c, float k = 0.32f) =>
            new Color(Mathf.Min(1f, c.r * (1f + k) + 0.03f), Mathf.Min(1f, c.g * (1f + k) + 0.015f),
                      Mathf.Min(1f, c.b * (1f + k)), c.a);

        // -- Controls -------------------------------------------------------------------------

        /// <summary>
        /// A slanted bar that starts WallBleed left of the page edge, slides on hover and plays one
        /// click. Returns the bar and the content rect its labels go into.
        /// </summary>
        (RectTransform box, RectTransform content) Bar(Page page, float y, float w, float h, Color fill,
                                           Action<RectTransform> onClick, string name)
        {
            // The bar is built wider than it looks. With WallBar 1545 the rect is 1745 wide and
            // starts at x = -200, so its left part lies past the page edge.
            var box = UiKit.Box(page.Root, fill, name, true).rectTransform;
            var rt = UiKit.At(box, 0f, 1f, -WallBleed, y, w + WallBleed, h);
            // Added after UiKit.At, so the rest position Page.Add records is already the final
            // one.
            page.Add(box.GetComponent<Image>());
            var btn = box.gameObject.AddComponent<Button>();
            // The bar has no transition tint, so only BarHover changes its look.
            btn.transition = Selectable.Transition.None;  // flat: no palette tint to mask the hover
            // No automatic EventSystem navigation for the bars.
            var nav = btn.navigation; nav.mode = Navigation.Mode.None;
            btn.navigation = nav;
            // Clicks are dropped during a page switch. _clicked is set only while onClick runs, so
            // a Go inside it slides this bar last and later calls see null.
            btn.onClick.AddListener(() => { if (_busy) return; SoundFx.Click(); _clicked = rt; onClick(rt); _clicked = null; });
            UiKit.Frame(rt, UiKit.TermLine);

            // The labels live in a content rect past the bleed; an orange edge runs down the right side.
            var content = UiKit.Fill(UiKit.Rect("Content", rt), WallBleed, 0f, 0f, 0f);
            var edge = UiKit.Box(rt, UiKit.Orange, "Edge", false).rectTransform;
            edge.anchorMin = new Vector2(1, 0); edge.anchorMax = new Vector2(1, 1);
            edge.pivot = new Vector2(1, 0.5f); edge.sizeDelta = new Vector2(3, 0);
            edge.anchoredPosition = Vector2.zero;
            var hover = box.gameObject.AddComponent<BarHover>();
            // BarHover gets the content rect, the fill and the orange edge; the bar itself slides
            // on hover.
            hover.Init(content, box.GetComponent<Image>(), UiKit.ItemHover, edge.GetComponent<Image>(), 36f);
            hover.MoveSelf = true;
            return (rt, content);
        }

        /// <summary>
        /// A page's main choice: a caret, a title and a subtitle on the slanted bar, with a small
        /// "// glyph" tag in the top-right corner. Returns the optional counter label on the bar's right.
        /// </summary>
        TextMeshProUGUI ModeBar(Page page, float y, float h, Theme t, string glyph, string title, string sub, Action<RectTransform> onClick, bool counter = false)
        {
            // Every mode bar uses the full WallBar width with this theme's fill.
            var box = Bar(page, y, WallBar, h, t.Fill, onClick, title);
            var content = box.content;
            // The caret scales with the bar height, for example 120 × 0.46 = 55.2 for the
            // MULTIPLAYER bar.
            var caret = UiKit.At(UiKit.Label(content, ">", h * 0.46f, t.Glyph, TextAlignmentOptions.MidlineLeft, "Caret").rectTransform,
                 0f, 0.5f, 68f, 2f, 60, h);
            float textX = Pad;
            var hdr = UiKit.Label(content, title, 50, t.Title, TextAlignmentOptions.BottomLeft);
            hdr.alignment = TextAlignmentOptions.MidlineLeft;
            UiKit.At(hdr.rectTransform, 0f, 0.5f, textX, 16, 1100, 52);
            hdr.characterSpacing = 6f; hdr.enableWordWrapping = false; hdr.overflowMode = TextOverflowModes.Overflow;
            var sb = UiKit.Label(content, sub, 20, t.Sub, TextAlignmentOptions.TopLeft);
            sb.alignment = TextAlignmentOptions.MidlineLeft;
            UiKit.At(sb.rectTransform, 0f, 0.5f, textX + 2f, -28, 1100, 26);
            sb.characterSpacing = 3f;
            // The glyph tag always uses this fixed orange, whatever the theme.
            var corner = UiKit.Label(content, "// " + glyph, 16, UiKit.Hex("#c25604"), TextAlignmentOptions.TopRight);
            UiKit.At(corner.rectTransform, 1f, 1f, -16, -8, 200, 22);
            corner.characterSpacing = 4f;
            // Bars built without a counter return null, and the setters null-check their counter
            // fields before writing them.
            if (!counter) return null;
            var count = UiKit.Label(content, "", 32, Cream, TextAlignmentOptions.MidlineRight);
            // The counter is 60% of the bar height, right-aligned 36 in from the bar's right edge.
            UiKit.At(count.rectTransform, 1f, 0.5f, -36, -4, 420, h * 0.6f);
            count.enableWordWrapping = false;
            return count;
        }

        /// <summary>
        /// The two primary actions (daily run, enter matchmaking). Same bar as the page choices,
        /// just taller, with a bigger glyph and title, and a sub-line that explains the action.
        /// </summary>
        void BigBar(Page page, float y, float h, Theme t, string title, string sub, Action onClick)
        {
            // A 1500-wide bar, narrower than WallBar; the click ignores the bar rect that Bar
            // passes along.
            var box = Bar(page, y, 1500, h, t.Fill, _p => onClick(), title);
            var content = box.content;
            UiKit.At(UiKit.Label(content, ">", 64, t.Glyph, TextAlignmentOptions.MidlineLeft, "Caret").rectTransform,
                     0f, 0.5f, 64f, 14f, 60, 90);
            var hdr = UiKit.Label(content, title, 72, t.Title, TextAlignmentOptions.BottomLeft);
            hdr.alignment = TextAlignmentOptions.MidlineLeft;
            UiKit.At(hdr.rectTransform, 0f, 0.5f, Pad, 18, 1300, 80);
            hdr.characterSpacing = 10f; hdr.enableWordWrapping = false; hdr.overflowMode = TextOverflowModes.Overflow;
            var subl = UiKit.Label(content, sub, 24, t.Sub, TextAlignmentOptions.TopLeft);
            subl.alignment = TextAlignmentOptions.MidlineLeft;
            UiKit.At(subl.rectTransform, 0f, 0.5f, Pad + 4f, -44, 1300, 30);
            subl.characterSpacing = 3f;
        }

        RectTransform SlimBar(Page page, float y, string title, string sub, Action onClick, Theme? theme = null)
        {
            // A bar with no theme uses PlainTheme.
            var t = theme ?? PlainTheme;
            // The height is fixed at 90, so slim bars stacked 104 apart leave a 14 gap.
            var box = Bar(page, y, WallBar, 90, t.Fill, _p => onClick(), title);
            var c = box.box; var content = box.content;
            UiKit.At(UiKit.Label(content, ">", 40, t.Glyph, TextAlignmentOptions.MidlineLeft, "Caret").rectTransform,
                     0f, 0.5f, 76f, 2f, 60, 90);
            var hdr = UiKit.Label(content, title, 42, t.Title, TextAlignmentOptions.BottomLeft);
            hdr.alignment = TextAlignmentOptions.MidlineLeft;
            UiKit.At(hdr.rectTransform, 0f, 0.5f, Pad, 14, 1200, 46);
            hdr.characterSpacing = 6f; hdr.enableWordWrapping = false; hdr.overflowMode = TextOverflowModes.Overflow;
            var subl = UiKit.Label(content, sub, 20, t.Sub, TextAlignmentOptions.TopLeft);
            subl.alignment = TextAlignmentOptions.MidlineLeft;
            UiKit.At(subl.rectTransform, 0f, 0.5f, Pad + 2f, -26, 1200, 26);
            subl.characterSpacing = 3f;
            // Returns the bar rect so a caller can show or hide the whole bar later, as the solo
            // test bar does.
            return c;
        }

        TMP_InputField CodeInput(Page page, float y, float w)
        {
            // Input field for room codes.
            var input = UiKit.Input(page.Root, "> enter room code and hit enter_", 24, 6);
            var rt = UiKit.At(input.GetComponent<RectTransform>(), 0f, 1f, Pad, y, w, 46);
            input.GetComponent<Image>().color = UiKit.Panel2;
            page.Add(input);
            // The field is positioned before Page.Add, and its rest position is then written again
            // explicitly.
            page.Home[rt] = rt.anchoredPosition;
            // Only letters and digits can be typed.
            input.characterValidation = TMP_InputField.CharacterValidation.Alphanumeric;
            // In streamer mode the code is masked with '?' characters. Tick keeps this in step
            // when the setting changes later.
            input.inputType = Plugin.StreamerMode?.Value == true ? TMP_InputField.InputType.Password : TMP_InputField.InputType.Standard;
            input.asteriskChar = '?';
            // Upper-cases what is typed. Setting text raises onValueChanged once more, but then up
            // equals v, so there is no loop; the tick sound plays on both passes.
            input.onValueChanged.AddListener(v =>
            {
                var up = v.ToUpperInvariant();
                if (up != v) input.text = up;
                SoundFx.Tick(1.2f);
            });
            // Pressing Enter passes the text to JoinCode, which checks the length.
            input.onSubmit.AddListener(v => JoinCode(v));
            return input;
        }

        RectTransform ListPanel(Page page, float y, float h, out RectTransform list, out TextMeshProUGUI empty, params (string t, float x)[] columns)
        {
            // A framed, 1500-wide list box with column headers, a scrolling rows area and a
            // centred empty-state label.
            var panel = UiKit.At(page.Add(UiKit.TermBox(page.Root, "ListPanel", true)).rectTransform, 0f, 1f, 0, y, 1500, h);
            page.Home[panel] = panel.anchoredPosition;
            foreach (var (t, x) in columns)
            {
                // A negative x right-anchors the header at x - 20; a positive x left-anchors it at
                // Pad + x - 24. For example ("PLAYER", 220) lands at 140 + 220 - 24 = 336 and
                // ("TR", -360) at -380 from the right.
                bool right = x < 0; var holder = UiKit.Label(panel, t, 18, UiKit.Muted, right ? TextAlignmentOptions.MidlineRight : TextAlignmentOptions.MidlineLeft);
                UiKit.At(holder.rectTransform, right ? 1 : 0, 1f, right ? x - 20 : Pad + x - 24, -8, 400, 32);
                holder.characterSpacing = 4f;
            }
            // The masked viewport that the rows scroll inside.
            var view = UiKit.Fill(UiKit.Rect("Viewport", panel), 116, 46, 20, 12);
            view.gameObject.AddComponent<RectMask2D>();
            var content = UiKit.Rect("Content", view);
            content.anchorMin = new Vector2(0, 1); content.anchorMax = new Vector2(1, 1);
            content.pivot = new Vector2(0.5f, 1); content.sizeDelta = Vector2.zero; content.anchoredPosition = Vector2.zero;
            // Rows stack vertically with 8 between them, and the fitter grows the content to their
            // total height.
            UiKit.VList(content, 8, 0);
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            var scroll = panel.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = view; scroll.content = content; scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped; scroll.scrollSensitivity = 40;

            // Callers set this to LOADING, OFFLINE or a no-results message and clear it when rows
            // arrive.
            empty = UiKit.Label(panel, "", 26, UiKit.Muted, TextAlignmentOptions.Center);
            UiKit.At(empty.rectTransform, 0.5f, 0.5f, 0, 0, 1000, 80);
            list = content;
            return panel;
        }

        /// One list row of a fixed height: a 4px orange left edge when highlighted, and a button
        /// plus hover slide when clickable.
        RectTransform Row(RectTransform list, float h, Action onClick, bool highlight = false)
        {
            // A highlighted row uses the hover colour as its fill. Only clickable rows get a
            // clickable box.
            var row = UiKit.Box(list, highlight ? UiKit.ItemHover : RowBg, "Row", onClick != null);
            // Sets the row's preferred height for the vertical list, which then sizes it.
            var rt = row.rectTransform; UiKit.Pref(rt, h);
            var content = UiKit.Fill(UiKit.Rect("Content", rt), 0f, 0, 0, 0);   // no inner inset
            if (onClick != null)
            {
                var b = row.gameObject.AddComponent<Button>(); b.transition = Selectable.Transition.None;
                var nav = b.navigation; nav.mode = Navigation.Mode.None;  // no EventSystem navigation, see Bar()
                b.navigation = nav;
                b.onClick.AddListener(() => { SoundFx.Click(); onClick(); });
            }
            Image edgeImage = null;
            if (highlight || onClick != null)
            {
                // An orange edge strip down the row's left side, 4 wide on a highlighted row and 0
                // otherwise.
                var edge = UiKit.Box(rt, UiKit.Orange, "Edge", false).rectTransform;
                edge.anchorMin = new Vector2(0, 0); edge.anchorMax = new Vector2(0, 1);
                edge.pivot = new Vector2(0, 0.5f);
                edge.sizeDelta = new Vector2(highlight ? 4 : 0, 0);
                edge.anchoredPosition = Vector2.zero;
                edgeImage = edge.GetComponent<Image>();
            }
            // Clickable rows slide 14px on hover, their edge with them; other rows stay put.
            var hov = row.gameObject.AddComponent<BarHover>();
            // Only clickable rows get a hover slide of 14 and hand their edge to BarHover; other
            // rows get no slide distance and no edge.
            hov.Init(content, row, UiKit.ItemHover, onClick != null ? edgeImage : null, onClick != null ? 14f : 0f);
            hov.MoveSelf = false;
            // Callers place their labels in the returned content rect.
            return content;
        }

        // -- Navigation -----------------------------------------------------------------------

        /// <summary>Enter a page: rebuild the stack and land on its first step.</summary>
        public void OnShow(Mode mode)
        {
            // Clears any open settings shortcut first, so its callback and stack entry do not leak
            // into the new stack.
            CancelLcfSettings();
            Current = mode;
            _stack.Clear(); _stack.Add(_title);                 // the backstop under the whole tree
            // For example Mode.Find gives [title, listing], so Back from the listing lands on the
            // main menu.
            if (mode != Mode.Title) _stack.Add(mode == Mode.Create ? _home : _listing);
            // The first page of a fresh stack appears without sliding the old one out.
            Switch(_stack[_stack.Count - 1], null, false);      // first stop: no slide
            RefreshProfile();
            RequestStats();
        }

        /// <summary>
        /// Back onto this screen without rebuilding the stack: the page that was open stays open,
        /// except the room settings page, which drops back to the page below it.
        /// </summary>
        public void Resume()
        {
            // With no stack yet, this falls back to a full OnShow in the last mode.
            if (_stack.Count == 0) { OnShow(Current); return; }
            var page = _stack[_stack.Count - 1];
            // The room settings page is popped only when a page lies under it; the page below is
            // then shown instead.
            if (page == _settingsPage && _stack.Count > 1) { _stack.RemoveAt(_stack.Count - 1); page = _stack[_stack.Count - 1]; }
            Switch(page, null, false);
            RefreshProfile();
            RequestStats();
        }

        /// <summary>
        /// Does nothing during a switch or when the target is already current; otherwise pushes it
        /// so Back returns here.
        /// </summary>
        void Go(Page next)
        {
            if (_busy || next == _page) return;
            _stack.Add(next);
            Switch(next, _clicked, true);
        }

        /// <summary>
        /// Opens this screen straight on Config -> LCF Settings when the user takes vanilla's button.
        /// Cancel or Escape restores the exact same screen; Back keeps the normal menu navigation.
        /// </summary>
        public void OpenLcfSettings(Action onBack)
        {
            // A second call while the shortcut is open is ignored.
            if (SettingsShortcutOpen) return;
            _settingsReturn = onBack;
            // The badges page is pushed onto whatever stack exists, and CancelLcfSettings pops it
            // again.
            _stack.Add(_badgesPage);
            Switch(_badgesPage, null, false);
            RefreshProfile();
        }

        public void CloseLcfSettings()
        {
            // The callback is read first because CancelLcfSettings clears it. The page now on top
            // is shown, then the caller is told.
            var onBack = _settingsReturn;
            if (onBack == null) return;
            CancelLcfSettings();
            Switch(_stack.Count > 0 ? _stack[_stack.Count - 1] : _title, null, false);
            onBack();
        }

        public void CancelLcfSettings()
        {
            // The tool layout is hidden even when no shortcut is open, which is why OnShow can
            // call this unconditionally.
            _toolLayout.Hide();
            if (!SettingsShortcutOpen) return;
            _settingsReturn = null;
            // A switch still running is stopped and _busy cleared, since the stopped coroutine
            // would never clear them itself.
            if (_nav != null) _ui.StopCoroutine(_nav);
            _nav = null; _busy = false;
            // Pops the badges page only when it is on top, so a stack changed meanwhile is not
            // damaged.
            if (_stack.Count > 0 && _stack[_stack.Count - 1] == _badgesPage) _stack.RemoveAt(_stack.Count - 1);
            // _page is set directly without Switch. Callers that need the page to appear, such as
            // OnShow and CloseLcfSettings, call Switch themselves.
            _page = _stack.Count > 0 ? _stack[_stack.Count - 1] : _title;
        }

        void Back()
        {
            // An open tool layout is closed alone and nothing else happens.
            if (_toolLayout.Visible) { _toolLayout.Hide(); return; }
            Dropdown.Close();
            _profile?.Hide();   // the profile popup closes first
            // The dropdown and profile popup close even during a switch; page navigation waits for
            // it to finish.
            if (_busy) return;
            // When the settings shortcut is open, Back leaves through its callback instead of
            // popping the stack.
            if (SettingsShortcutOpen) { CloseLcfSettings(); return; }
            if (_stack.Count <= 1) return;          // already at the title: Escape can't leave the page
            _stack.RemoveAt(_stack.Count - 1);      // the page below returns
            Switch(_stack[_stack.Count - 1], null, true);
        }

        void OpenToolLayout()
        {
            // Opening is ignored during a page switch; the dropdown and popup are closed first so
            // they do not sit over the panel.
            if (_busy) return;
            Dropdown.Close();
            _profile.Hide();
            _toolLayout.Show();
        }

        void CreateParty(bool isPublic)
        {
            // An empty or blank name becomes "<player>'s room"; with no profile loaded, "Player's
            // room".
            var me = Core.I.Net.Me?.Name ?? "Player";
            var name = (_roomName.text ?? "").Trim();
            if (name.Length == 0) name = me + "'s room";
            Send(new { t = "create_party", options = new PartyOptions { Public = isPublic, Name = name } });
        }

        TMP_InputField NameInput(Page page, float y, float w)
        {
            // Plain input with no validation or submit handler, unlike the code field.
            var input = UiKit.Input(page.Root, "> room name (optional)_", 24, 32);
            var rt = UiKit.At(input.GetComponent<RectTransform>(), 0f, 1f, Pad, y, w, 46);
            input.GetComponent<Image>().color = UiKit.Panel2;
            page.Add(input);
            page.Home[rt] = rt.anchoredPosition;
            return input;
        }

        // -- Room settings ----------------------------------------------------------------------

        void OpenSettings(string kind)
        {
            // The panel is set up for the given kind before the page is pushed, so it is ready
            // when the page slides in.
            _settings.Open(kind);
            Go(_settingsPage);
        }

        // -- The slide engine -------------------------------------------------------------------

        // The clicked element, if any, slides last; a running switch is stopped before the next one.
        void Switch(Page next, RectTransform clicked, bool animateOut)
        {
            // Every page change closes the tool layout first.
            _toolLayout?.Hide();
            Page from = _page, to = next;
            // Stopping a running switch can leave elements mid-slide. The next slide-in recomputes
            // each position from Home, so a page is whole again on its next entry.
            if (_nav != null) _ui.StopCoroutine(_nav);
            _nav = _ui.StartCoroutine(SwitchRoutine(from, to, clicked, animateOut));
        }

        /// <summary>
        /// Hides every page that is not involved, slides the old page out when asked, then makes
        /// the new page current, runs its OnEnter and slides it in.
        /// </summary>
        IEnumerator SwitchRoutine(Page from, Page to, RectTransform clicked, bool animateOut)
        {
            _busy = true;
            // The leaving and entering pages are left as they are; every other page is switched
            // off.
            foreach (var p in AllPages()) if (p != from && p != to) p.Root.gameObject.SetActive(false);

            // Re-entering the same page doesn't animate out.
            if (from != null && from != to && animateOut && from.Root.gameObject.activeSelf)
                yield return Slide(from, false, clicked);      // leaving: slides back off-screen
            // The old page is switched off whether it slid out or not.
            if (from != null && from != to) from.Root.gameObject.SetActive(false);

            _page = to; _headerText = "> LCF // " + to.Title;
            _header.text = _headerText + "_";
            // The back button only hides on the title page itself, even if the title page is not
            // the bottom of the stack.
            _back.gameObject.SetActive(to != _title);
            _hint.text = "// " + to.Hint;
            to.Root.gameObject.SetActive(true);
            // OnEnter runs before the slide so requests go out and labels fill while the page
            // comes in.
            to.OnEnter?.Invoke();
            yield return Slide(to, true, null);           // entering: slides in
            // Cleared only when the routine finishes; Switch or CancelLcfSettings clear them when
            // they stop it early.
            _busy = false; _nav = null;
        }

        /// Each element moves for 0.26s, each one 0.045s after the one before it; the clicked
        /// element goes last.
        IEnumerator Slide(Page page, bool enter, RectTransform clicked)
        {
            // Works on a copy so reordering never changes the page's own list.
            var order = new List<RectTransform>(page.Slides);
            // The clicked element moves to the end only if it belongs to this page.
            if (clicked != null && order.Remove(clicked)) order.Add(clicked);
            // Destroyed and inactive elements are dropped, so they do not delay the others.
            order.RemoveAll(rt => rt == null || !rt.gameObject.activeSelf);
            // Each element takes 0.26 s, each starting 0.045 s after the one before it. With 10
            // elements the whole slide takes 0.26 + 0.045 × 9 = 0.665 s.
            float total = 0.26f + 0.045f * Mathf.Max(0, order.Count - 1);
            var groups = order.ConvertAll(rt => UiKit.Group(rt));
            // Step-off room: far enough that the element leaves the screen on the left.
            var dist = order.ConvertAll(rt =>
            {
                // A left-anchored element moves its own width plus its x plus 80. For example a
                // mode bar at x = -200 that is 1745 wide moves 1625, which is 80 past the screen's
                // left edge.
                var home = page.Home[rt];
                // Centre- or right-anchored elements cannot use that sum, so they move a fixed
                // 2600.
                if (rt.anchorMin.x != 0f || rt.anchorMax.x != 0f)     // centre/right anchored
                    return 2600f;                                     // a whole offscreen canvas
                return rt.sizeDelta.x + home.x + 80f;
            });
            yield return Tween.Run(total, k =>
            {
                // Tween hands in a fraction, which is turned back into seconds so each element's
                // stagger can be subtracted.
                float t = k * total;
                for (int i = 0; i < order.Count; i++)
                {
                    // The element's own progress. For example element 2 at t = 0.2 has c = (0.2 -
                    // 0.09) / 0.26 ≈ 0.42, while elements not yet due stay at 0.
                    float c = Mathf.Clamp01((t - i * 0.045f) / 0.26f);
                    // e is how far off-screen the element is. Entering, it eases from 1 down to 0;
                    // leaving, it eases from 0 up to 1. Alpha follows as 1 - e.
                    float e = enter ? 1f - Ease.OutCubic(c) : Ease.InCubic(c);
                    var home = page.Home[order[i]];
                    order[i].anchoredPosition = new Vector2(home.x - dist[i] * e, home.y);
                    groups[i].alpha = 1f - e;
                }
            });
            // Park every element back on home and fully present, or the page is left mid-motion.
            if (!enter) yield break;
            // Only an entering page is snapped to its exact rest state. A leaving page keeps its
            // elements off-screen and transparent and is switched off next.
            for (int i = 0; i < order.Count; i++)
            {
                order[i].anchoredPosition = page.Home[order[i]];
                groups[i].alpha = 1f;
            }
        }

        // -- Actions ----------------------------------------------------------------------------

        void Send(object msg)
        {
            // When not connected the message is dropped and the player gets a toast instead.
            if (!Core.I.Net.Ready) { _ui.Toast("Not connected to the LCF server.", UiKit.Bad); return; }
            Core.I.Net.Send(msg);
        }

        void JoinCode(string text)
        {
            // For example " ab12cd " becomes "AB12CD".
            var code = (text ?? "").Trim().ToUpperInvariant();
            // The trimmed code must be exactly 6 characters; any other length is refused before
            // anything is sent.
            if (code.Length != 6) { SoundFx.Cancel(); _ui.Toast("Room codes are 6 characters.", UiKit.Bad); return; }
            Send(new { t = "join_room", code });
        }

        void RefreshRooms()
        {
            // The timer restarts even when offline, so the automatic poll in Tick waits another 8
            // seconds either way.
            _nextRooms = Time.realtimeSinceStartup + 8f;
            if (!Core.I.Net.Ready) { UiKit.Clear(_roomList); _roomEmpty.text = "[ OFFLINE ]"; return; }
            // The reply comes back through SetRooms.
            Core.I.Net.Send(new { t = "list_rooms" });
        }

        // Re-requested every 3s while the lobby is shown.
        void RequestStats()
        {
            // The 3-second timer restarts even when offline; the request itself goes out only when
            // connected.
            _nextStats = Time.realtimeSinceStartup + 3f;
            if (Core.I.Net.Ready) Core.I.Net.Send(new { t = "lobby_stats" });
        }

        public void Tick()
        {
            // Nothing runs while the lobby is hidden.
            if (!Root.gameObject.activeSelf) return;
            // While the tool layout panel is up it takes the whole frame. It ticks, can close on
            // Escape, and every other step below is skipped.
            if (_toolLayout.Visible)
            {
                _toolLayout.Tick();
                // Escape is left to the dropdown when one is open.
                if (!Dropdown.OwnsEsc && Keyboard.current?.escapeKey.wasPressedThisFrame == true)
                {
                    SoundFx.Cancel();
                    _toolLayout.CloseOnEscape();
                }
                return;
            }
            // Keeps the language button label current while the title page is shown.
            if (_page == _title) RefreshLanguagePicker();
            // Follow the streamer mode setting.
            if (_listCode != null)
            {
                var want = Plugin.StreamerMode?.Value == true
                    ? TMP_InputField.InputType.Password : TMP_InputField.InputType.Standard;
                // The field is relabelled only when streamer mode actually changed, so the masking
                // follows the setting without work every frame.
                if (_listCode.inputType != want) { _listCode.inputType = want; _listCode.ForceLabelUpdate(); }
            }
            // The profile chip is refreshed every frame, so connection state, name and TR follow
            // the client state.
            RefreshProfile();
            float now = Time.realtimeSinceStartup;
            if (now > _nextStats) RequestStats();
            // (int)(now × 2) changes every half second, so the cursor blinks once a second. The
            // transparent underscore keeps the text width the same.
            _header.text = _headerText + ((int)(now * 2) % 2 == 0 ? "_" : "<alpha=#00>_");
            // Rooms are polled only while the listing page is settled, not during a switch.
            if (_page == _listing && !_busy && now > _nextRooms) RefreshRooms();
            if (_page == _ranked) RefreshRanked();
            if (_page == _dailyPage) Daily.Tick();
            // Escape closes the profile popup first; otherwise it goes back, unless a text field
            // has focus or a page is mid-transition.
            var kb = Keyboard.current;
            // With a dropdown open Escape is ignored here, because the dropdown closes itself.
            if (Dropdown.OwnsEsc) kb = null;   // the dropdown is up: Escape closes it alone
            // An open profile popup takes Escape first and ends the frame.
            if (kb != null && kb.escapeKey.wasPressedThisFrame && _profile.Visible) { _profile.Hide(); return; }
            if (kb != null && kb.escapeKey.wasPressedThisFrame && !_busy)
            {
                var sel = EventSystem.current?.currentSelectedGameObject;
                // Escape goes back only when no text field has focus, so clearing or leaving an
                // input field does not change the page.
                if (sel == null || sel.GetComponent<TMP_InputField>() == null)
                { SoundFx.Cancel(); Back(); }
            }
        }

        public void RefreshProfile()
        {
            var net = Core.I.Net;
            // ONLINE when Ready, CONNECTING while the client connects, OFFLINE otherwise.
            _chipConn.text = net.Ready ? "<color=#79e36b>ONLINE</color>"
                : net.Status == LcfClient.State.Connecting ? "CONNECTING..." : "<color=#ff2b2b>OFFLINE</color>";
            var me = net.Me;
            // The avatar comes from the server's profile, or from Steam itself while there is none.
            var id = me?.SteamId ?? LocalSteamId();
            // The avatar is reloaded only when the id changes, not every frame.
            if (id != _avatarFor) { _avatarFor = id; SteamAvatar.Set(_chipAvatar, id); }
            if (me == null) { UiKit.SetLocalizedText(_chipName, "NOT LOGGED IN"); }
            else { UiKit.SetRawText(_chipName, me.Name?.ToUpperInvariant() ?? "?"); }
            // Without a profile the TR line shows the client's last error, or stays empty.
            _chipTr.text = me != null ? me.FormatTr("N0", " TR") : (net.LastError ?? "");
            var rank = me?.DisplayRank;
            bool hasRank = UiKit.HasRank(me?.Rank);
            // The badge is only updated when there is a rank to show, and the next line hides it
            // otherwise.
            if (hasRank) { UiKit.SetRank(_chipBadge, rank); UiKit.SetRankDetail(_chipBadge, me?.FormatTr("N0", " TR")); }
            // The active state is set only when it changes.
            if (_chipBadge.gameObject.activeSelf != hasRank) _chipBadge.gameObject.SetActive(hasRank);
        }

        void RefreshRanked()
        {
            var me = Core.I.Net.Me;
            if (me == null)
            {
                // Without a profile the page shows placeholders and hides the badge.
                _tr.text = "? <size=55%>TR</size>"; _trSub.text = "NOT LOGGED IN"; _position.text = "";
                _bigBadge.gameObject.SetActive(false);
            }
            else
            {
                _tr.text = me.FormatTr("N0", "<size=55%>TR</size>");
                // The win rate has two decimals and only shows once at least one game was played.
                // For example 7 wins of 20 gives " (35.00%)".
                var pct = me.Games > 0 ? $" ({100d * me.Wins / me.Games:0.00}%)" : "";
                // A hidden rating shows "?" instead of the Glicko value and its deviation.
                var rating = me.IsRatingHidden ? "?" : $"{me.Glicko:0}±{me.Rd:0}";
                _trSub.text = $"GLICKO: <color=#ffd9b0>{rating}</color>  -  " +
                              $"GAMES WON: <color=#ffd9b0>{me.Wins}</color> / {me.Games}{pct}";
                // Shows nothing when the player has no position.
                _position.text = me.Position.HasValue ? $"№{me.Position}" : "";
                bool hasRank = UiKit.HasRank(me.Rank);
                if (hasRank) { UiKit.SetRank(_bigBadge, me.DisplayRank); UiKit.SetRankDetail(_bigBadge, me.FormatTr("N0", " TR")); }
                if (_bigBadge.gameObject.activeSelf != hasRank) _bigBadge.gameObject.SetActive(hasRank);
            }
            // Server-wide queue and game counts, then the game version ranked requires.
            _counts.text = _haveStats
                ? $"<size=200%><color=#ffd9b0><b>{_searching}</b></color></size> IN QUEUE   <size=200%>-</size>   <size=200%><color=#ffd9b0><b>{_playing}</b></color></size> IN GAME"
                : "";
            // When the server names a ranked game version, a note is appended. It is plain when
            // the running game matches and red otherwise; a version of 0 reads as an unknown
            // version. For example required 81 while on 73 gives "RANKED NEEDS LETHAL COMPANY v81
            // - YOU ARE ON v73".
            var required = Core.I.Net.RankedVersion;
            if (required.HasValue)
            {
                int playing = LcfClient.GameVersion;
                _counts.text += playing == required.Value
                    ? $"\n<size=60%>LETHAL COMPANY v{required} ONLY</size>"
                    : $"\n<size=60%><color=#ff3b1f>RANKED NEEDS LETHAL COMPANY v{required}  -  YOU ARE ON {(playing > 0 ? "v" + playing : "AN UNKNOWN VERSION")}</color></size>";
            }
        }

        /// <summary>Server counters for the lobby pages.</summary>
        public void SetStats(int searching, int playing, int rooms, int online)
        {
            // Called when the server sends lobby counters. It stores them for RefreshRanked and
            // rewrites the counters on the Multiplayer and Multiplayer-page bars.
            _online = online; if (_onlineCounter != null) _onlineCounter.text = $"[ {online} <size=60%>ONLINE</size> ]";
            _haveStats = true; _searching = searching; _playing = playing; _rooms = rooms;
            if (_rankedCounter != null)
                _rankedCounter.text = $"[ {searching} <size=60%>IN QUEUE</size>  {playing} <size=60%>IN GAME</size> ]";
            if (_listCounter != null)
                _listCounter.text = $"[ {rooms} <size=60%>{(rooms == 1 ? "ROOM" : "ROOMS")}</size> ]";
            // The ranked page is redrawn at once when it is current.
            if (_page == _ranked) RefreshRanked();
        }

        /// <summary>Open a player's profile from an overlay (queue card, friend, member list).</summary>
        public void ShowProfile(Profile p) => _profile.Show(p, _boardTotal);
        /// <summary>Refresh the open profile popup if it is showing this player.</summary>
        public void RefreshOpenProfile(Profile p) => _profile.Refresh(p);

        /// <summary>Member count on the Quick Play bar.</summary>
        public void SetQuickStats(int members, int playing)
        {
            // A negative member count is shown as "?".
            if (_quickCounter != null) _quickCounter.text = "[ " + (members < 0 ? "?" : members.ToString()) + " <size=60%>IN ROOM</size> ]";
        }

        public void SetRooms(RoomInfo[] rooms)
        {
            // Rows are rebuilt from scratch on every reply, and the Room Listing counter on the
            // Multiplayer page follows the list length.
            UiKit.Clear(_roomList);
            _roomEmpty.text = rooms.Length == 0 ? "NO PUBLIC ROOMS.  CREATE ONE FROM CUSTOM GAME." : "";
            _rooms = rooms.Length;
            if (_listCounter != null) _listCounter.text = $"[ {_rooms} <size=60%>{(_rooms == 1 ? "ROOM" : "ROOMS")}</size> ]";
            foreach (var r in rooms)
            {
                var code = r.Code;
                bool inGame = r.InGame;
                int gv = r.GameVersion;
                // A room is only marked as another version when both versions are known (above 0)
                // and differ. For example a v73 room seen from v81 gets a red tag, and clicking it
                // toasts instead of joining.
                bool other = gv > 0 && LcfClient.GameVersion > 0 && gv != LcfClient.GameVersion;
                var row = Row(_roomList, 72, () =>
                {
                    if (other) { _ui.Toast($"That room plays on Lethal Company v{gv} (you are on v{LcfClient.GameVersion}).", UiKit.Bad); return; }
                    // The captured code belongs to this row, since each pass of a foreach gets its
                    // own variable.
                    Send(new { t = "join_room", code });
                });
                // Unnamed rooms read as "<HOST>'s room", with "?" when the host is unknown; the
                // whole title is upper-cased.
                var name = (string.IsNullOrEmpty(r.Name) ? (r.Host?.Name ?? "?") + "'s room" : r.Name).ToUpperInvariant();
                var title = (gv > 0 ? $"<color={(other ? "#ff3b1f" : "#c25604")}>[v{gv}]</color> " : "") + name;
                var t = UiKit.RawLabel(row, title, 32, Cream, TextAlignmentOptions.TopLeft);
                UiKit.At(t.rectTransform, 0f, 1f, 18, -6, 480, 40);
                t.fontStyle = FontStyles.Bold;
                var owner = r.Host?.Name?.ToUpperInvariant() ?? "?";
                // Quick play rooms say they start on their own; other rooms name their host.
                var kind = r.Kind == "quick" ? "QUICKPLAY - AUTO START" : ("HOST " + owner);
                // The room's age uses whole units: 59 gives "59S AGO", 125 gives "2M AGO" and 7300
                // gives "2H AGO".
                var detail = UiKit.Label(row, (inGame ? "<color=#ff3b1f>IN GAME</color>  -  JOIN TO WATCH" : "OPEN") +
                    "  -  " + kind + "  -  " + Age(r.CreatedSecsAgo), 16, UiKit.Muted, TextAlignmentOptions.BottomLeft);
                UiKit.At(detail.rectTransform, 0f, 0f, 18, 6, 480, 22);
                detail.characterSpacing = 3f;
                var rules = UiKit.Label(row, (r.Options?.Summary ?? "").ToUpperInvariant(),
                    18, UiKit.Muted, TextAlignmentOptions.MidlineLeft);
                UiKit.At(rules.rectTransform, 0f, 0.5f, 520, 0f, 560, 60);
                // A max of 0 means no cap and shows "Unlimited". A capped room that is full dims
                // its count.
                var count = UiKit.Label(row, $"{r.Players}<size=60%>/{(r.MaxPlayers == 0 ? "Unlimited" : r.MaxPlayers.ToString())}</size>",
                    40, r.MaxPlayers > 0 && r.Players >= r.MaxPlayers ? UiKit.Muted : Cream, TextAlignmentOptions.MidlineRight);
                UiKit.At(count.rectTransform, 1f, 0.5f, -18, 0, 200, 60);
                count.fontStyle = FontStyles.Bold;
            }
        }

        public void SetLeaderboard(LeaderboardEntry[] entries, int total)
        {
            // The title reads, for example, "TOP 100 OF 2345 RANKED PLAYERS"; an empty reply shows
            // the no-players message instead.
            UiKit.Clear(_boardList);
            _boardTitle.text = $"TOP {entries.Length} OF {total} RANKED PLAYERS";
            _boardTotal = total;   // profile cards show positions out of this total
            _boardEmpty.text = entries.Length == 0 ? "NO RANKED PLAYERS YET." : "";
            // The player's own row is found by Steam id and drawn highlighted.
            var me = Core.I.Net.Me?.SteamId;
            foreach (var e in entries)
            {
                // Clicking a row opens that player's profile card, with its position out of the
                // total.
                var row = Row(_boardList, 58, () => _profile.Show(e, total), e.SteamId == me);
                // The top three read in gold.
                var pos = UiKit.Label(row, $"#{e.Position}", 28,
                    e.Position <= 3 ? UiKit.Gold : UiKit.Text, TextAlignmentOptions.MidlineLeft);
                // Positions 1 to 3 are drawn in gold.
                UiKit.At(pos.rectTransform, 0f, 0.5f, 18, 0, 120, 50);
                pos.fontStyle = FontStyles.Bold;
                if (UiKit.HasRank(e.Rank))
                {
                    var badge = UiKit.RankBadge(row, e.DisplayRank, 50);
                    UiKit.At(badge.rectTransform, 0, 0.5f, 136, 0, 50, 50);
                    UiKit.SetRankDetail(badge, e.FormatTr("N0", " TR"));
                }
                // The name starts at 200. A shown trophy adds 48 and a gap of 4, so the name moves
                // to 252.
                float off = 200f;  // the name clears the trophy column
                // The trophy is the badge worn in slot 0, if any.
                long? trophy = e.Worn != null && e.Worn.Length > 0 ? e.Worn[0] : null;
                // The rank emblem is skipped here because the rank badge column already shows it.
                if (trophy is long t && t != Proto.TierBadge) // the rank emblem has its own column
                {
                    UiKit.At(UiKit.WornBadge(row, trophy, 40, e.DisplayRank).rectTransform, 0, 0.5f, off, 0, 40, 40);
                    off += 48f;
                }
                if (off > 200f) off += 4f;
                UiKit.At(UiKit.RawLabel(row, (e.Name ?? "?").ToUpperInvariant(), 28, Cream,
                    TextAlignmentOptions.MidlineLeft).rectTransform, 0f, 0.5f, off, 0, 640, 50);
                // The TR column uses two decimals here; the profile chip uses none.
                var tr = UiKit.Label(row, e.FormatTr("N2", ""), 26, UiKit.Gold, TextAlignmentOptions.MidlineRight);
                UiKit.At(tr.rectTransform, 1f, 0.5f, -360, 0, 240, 50);
                var wins = UiKit.Label(row, $"{e.Wins} / {e.Games}", 24, UiKit.Muted, TextAlignmentOptions.MidlineRight);
                UiKit.At(wins.rectTransform, 1f, 0.5f, -18, 0, 280, 50);
            }
        }

        // -- Badge picker -----------------------------------------------------------------------

        void RefreshSlots()
        {
            _slot = 0;
            for (int i = 0; i < 2; i++)
            {
                // The selected slot gets the dim orange fill and the other slot the panel colour.
                // A worn array shorter than two leaves the missing slot empty.
                _slotBgs[i].color = i == _slot ? UiKit.OrangeDim : UiKit.Panel2;
                UiKit.SetWorn(_slotIcons[i], _worn.Length > i ? _worn[i] : null, Core.I.Net.Me?.DisplayRank);
            }
            var pre = UiKit.PrefixRich(Core.I.Net.Me?.Prefix);
            // Angle brackets are removed from the name so they cannot open rich-text tags inside
            // the colour tag. The "NOW:" part only appears when a prefix exists.
            _badgeHint.text = "WEAR ONE BADGE  -  IT PUTS ITS [PREFIX] BEFORE YOUR NAME  -  CLICK IT AGAIN TO TAKE IT OFF"
                              + (pre.Length > 0 ? "     NOW: " + pre + " <color=#ffe3c4>" + (Core.I.Net.Me?.Name ?? "").Replace("<", "").Replace(">", "") + "</color>" : "");
        }

        void RefreshStreamer()
        {
            // The label and the selected look both follow the streamer mode setting.
            UiKit.SetLabel(_streamer, Plugin.StreamerMode?.Value == true ? "[STREAMER MODE: ON]" : "[STREAMER MODE: OFF]");
            UiKit.Lc(_streamer).Selected = Plugin.StreamerMode?.Value == true;
        }

        public void SetMyBadges(List<BadgeRef> badges, long?[] worn)
        {
            // Returns when the grid does not exist.
            if (_badgeGrid == null) return;
            // A null worn list from the server counts as two empty slots.
            _worn = worn ?? new long?[2];
            RefreshSlots();
            UiKit.Clear(_badgeGrid);
            _badgeEmpty.text = "";
            var me = Core.I.Net.Me;
            // The rank tier is always available, whatever you actually EARNED: it is your own title.
            var all = new List<BadgeRef> { new BadgeRef
            {
                // The tier badge is always first and always owned. Its prefix is the upper-cased
                // rank, and it has none while the player has no rank.
                Id = Proto.TierBadge, Owned = true,
                Name = "Tier - " + UiKit.RankName(me?.DisplayRank),
                Description = "Your rank emblem. Its prefix follows your rank.",
                Prefix = UiKit.HasRank(me?.Rank) ? new NamePrefix { Text = me.Rank.ToUpperInvariant(), Rank = me.Rank } : null,
            } };
            // Only owned, non-null badges from the reply follow the tier badge; a null list adds
            // nothing.
            all.AddRange((badges ?? new List<BadgeRef>()).Where(b => b != null && b.Owned));
            foreach (var b in all)
            {
                long id = b.Id;
                // -1 when the badge is not worn. Any worn slot gives the dim orange card.
                int at = Array.IndexOf(_worn, id);
                var img = UiKit.Box(_badgeGrid, at >= 0 ? UiKit.OrangeDim : UiKit.Hex("#2a0000"), "Badge", true);
                var card = img.rectTransform;
                // Clicking the worn badge takes it off: slot 0 with no id.
                var btn = img.gameObject.AddComponent<Button>(); btn.transition = Selectable.Transition.None;
                // Every card equips into slot 0. Clicking the badge already in slot 0 sends a null
                // id, which takes it off.
                btn.onClick.AddListener(() => { SoundFx.Lock(); Core.I.Net.Send(new { t = "equip_badge", slot = 0, id = _worn != null && _worn.Length > 0 && _worn[0] == id ? (long?)null : id }); });
                UiKit.At(UiKit.WornBadge(card, id, 96, me?.DisplayRank).rectTransform, 0f, 0.5f, 16, 0, 96, 96);
                var title = UiKit.RawLabel(card, (b.Name ?? "?").ToUpperInvariant(), 26, Cream,
                    TextAlignmentOptions.TopLeft);
                UiKit.At(title.rectTransform, 0f, 1f, 128, -14, 330, 34);
                title.enableWordWrapping = false;
                title.fontStyle = FontStyles.Bold;
                var desc = UiKit.RawLabel(card, (b.Description ?? ""), 17, UiKit.Muted,
                    TextAlignmentOptions.TopLeft);
                UiKit.At(desc.rectTransform, 0f, 1f, 128, -50, 336, 44);
                // The badge's name prefix is shown under its description, and only when it has
                // one.
                string pre = UiKit.PrefixRich(b.Prefix);
                if (pre.Length > 0)
                {
                    var lbl = UiKit.RawLabel(card, pre, 18, Cream, TextAlignmentOptions.BottomLeft);
                    UiKit.At(lbl.rectTransform, 0f, 0f, 128, 8, 336, 26);
                    lbl.enableWordWrapping = false;
                    GradientText.On(lbl);
                }
                // Only a badge in slot 0 is tagged WORN.
                string mark = at == 0 ? "WORN" : "";
                if (mark.Length > 0)
                {
                    var lbl = UiKit.Label(card, mark, 16, UiKit.Gold, TextAlignmentOptions.TopRight);
                    UiKit.At(lbl.rectTransform, 1f, 1f, -12, -14, 120, 24);
                    lbl.characterSpacing = 3f;
                }
            }
        }

        /// <summary>Age of a listed room in short units (seconds/minutes/hours).</summary>
        static string Age(long secs) => secs >= 3600 ? $"{secs / 3600}H AGO" : (secs >= 60 ? $"{secs / 60}M AGO" : $"{secs}S AGO");

        /// <summary>The local player's Steam ID, for avatars before the server has a profile.</summary>
        static string LocalSteamId()
        {
            // Null when the Steam client is not running or the call throws, which leaves
            // RefreshProfile with no avatar id.
            try { return Steamworks.SteamClient.IsValid ? Steamworks.SteamClient.SteamId.Value.ToString() : null; }
            catch { return null; }
        }
    }
}
