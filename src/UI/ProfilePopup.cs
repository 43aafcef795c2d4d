/*
 * Builds several UI pieces: a slanted parallelogram graphic, a hover recolour helper, an
 * invincibility countdown label, a ranked queue banner and a player profile popup. The indicator
 * and banner rebuild their state on each Tick call their owner makes. The popup creates its whole
 * hierarchy once in its constructor and keeps it hidden. Show then fills it from a Profile, or
 * from a LeaderboardEntry copied into one, and scales it in. Show stores the steam id, ranked
 * total and a copy of the caller's actions, so Refresh can redraw an open popup and OpenProfile
 * knows whose page to open.
 */
using System;
using System.Collections.Generic;
using LCF.Game;
using LCF.Net;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LCF.UI
{
    // Slanted panel. Used for the popup's ribbon and its shadow.
    public class SlantedBox : MaskableGraphic
    {
        /// <summary>
        /// Horizontal inset in pixels. The top edge runs from xMin + Slant to xMax and the bottom
        /// edge from xMin to xMax - Slant, so the box leans right. For a 100 px wide rect with
        /// Slant 16, the bottom spans 0..84 and the top spans 16..100.
        /// </summary>
        public float Slant = 16f;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            // Clearing first leaves only this quad in the mesh, replacing whatever the base
            // graphic would have generated.
            vh.Clear();
            Rect r = GetPixelAdjustedRect();
            Color32 c = color;
            // Vertices are 0 bottom-left, 1 top-left, 2 top-right and 3 bottom-right. UVs are zero
            // because the graphic draws flat colour.
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, Vector2.zero);
            vh.AddVert(new Vector3(r.xMin + Slant, r.yMax), c, Vector2.zero);
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, Vector2.zero);
            vh.AddVert(new Vector3(r.xMax - Slant, r.yMin), c, Vector2.zero);
            // The two triangles 0-1-2 and 2-3-0 share the 0-2 diagonal and together cover the
            // whole parallelogram.
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }
    }

    // Text label that recolours itself on hover.
    public class TextHover : MonoBehaviour,
        UnityEngine.EventSystems.IPointerEnterHandler,
        UnityEngine.EventSystems.IPointerExitHandler
    {
        /// <summary>
        /// Stays null until Init runs, and each handler does nothing while it is null.
        /// </summary>
        private TextMeshProUGUI _t;
        private Color _normal;
        private Color _hover;

        public void Init(TextMeshProUGUI t, Color normal, Color hover)
        { _t = t; _normal = normal; _hover = hover; }

        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData e)
        { if (_t != null) _t.color = _hover; }

        public void OnPointerExit(UnityEngine.EventSystems.PointerEventData e)
        { if (_t != null) _t.color = _normal; }

        /// <summary>
        /// Restores the normal colour whenever the object is disabled, so a label hidden while
        /// hovered comes back unhovered.
        /// </summary>
        private void OnDisable()
        { if (_t != null) _t.color = _normal; }
    }

    /// <summary>
    /// Shows the local player's remaining protection time as a whole-second countdown near the top
    /// of the screen.
    /// </summary>
    public sealed class ProtectionIndicator
    {
        private readonly TextMeshProUGUI _label;

        public ProtectionIndicator(RectTransform parent)
        {
            // Raycasts are off so the label never blocks clicks on whatever lies beneath it. It
            // starts hidden until the first Tick finds time left.
            _label = UiKit.Label(parent, "", 22f, UiKit.Gold, TextAlignmentOptions.Center);
            UiKit.At(_label.rectTransform, 0.5f, 1f, 0f, -118f, 420f, 30f);
            _label.fontStyle = FontStyles.Bold; _label.raycastTarget = false;
            _label.gameObject.SetActive(false);
        }

        public void Tick()
        {
            // The null-conditional passes null as the controller when there is no network manager
            // instance.
            float left = PlayerProtection.Remaining(GameNetworkManager.Instance?.localPlayerController);
            _label.gameObject.SetActive(left > 0f);
            if (left <= 0f) { _label.text = ""; return; }
            // CeilToInt rounds up, so 0.3 s left shows as "1s" and the label only disappears once
            // nothing remains.
            _label.text = "INVINCIBLE · " + Mathf.CeilToInt(left) + "s";
            // Moving it to the last sibling on every visible tick keeps it drawn above siblings
            // added later.
            _label.rectTransform.SetAsLastSibling();
        }
    }

    // A non-modal ranked queue status banner.
    public sealed class RankedQueueBanner
    {
        private readonly RectTransform _root;
        private readonly TextMeshProUGUI _status;
        private readonly Button _cancel;
        /// <summary>
        /// Holds the realtime at which the current queue began. It is read for the elapsed seconds
        /// display.
        /// </summary>
        private float _since;
        /// <summary>
        /// Holds the queued flag from the previous Tick, so the start of a new queue can be
        /// detected.
        /// </summary>
        private bool _shown;

        public RankedQueueBanner(RectTransform root)
        {
            _root = root;
            UiKit.At(root, 0.5f, 1f, 0f, -14f, 510f, 62f);
            UiKit.Fill(UiKit.Box(root, UiKit.Window, "Background", true).rectTransform, 0f, 0f, 0f, 0f);
            UiKit.Frame(root, UiKit.WindowEdge, 3f);
            _status = UiKit.Label(root, "", 22f, UiKit.Text, TextAlignmentOptions.Center);
            UiKit.At(_status.rectTransform, 0f, 0.5f, 12f, 0f, 324f, 46f);
            _status.fontStyle = FontStyles.Bold;
            // The cancel button sits on the right and asks Core to cancel the ranked search. The
            // banner starts hidden.
            _cancel = UiKit.Btn(root, "CANCEL", () => Core.I.CancelRanked(), UiKit.Bad, 20f, "Button");
            UiKit.At(_cancel.transform.GetComponent<RectTransform>(), 1f, 0.5f, -10f, 0f, 140f, 42f);
            root.gameObject.SetActive(false);
        }

        public void Tick(bool queued, bool switching)
        {
            // The timer restarts only when the state changes from not queued to queued, so
            // repeated queued ticks keep counting from the same start. Real time is used, so time
            // scale does not affect it.
            if (queued && !_shown) _since = Time.realtimeSinceStartup;
            _shown = queued;
            _root.gameObject.SetActive(queued);
            if (!queued) return;

            // In game it sits at the top left; elsewhere it is centred at the top.
            float x = GameDirector.InGame ? 0f : 0.5f;
            // In game the anchor and pivot are (0,1) with position (14,-14). Elsewhere they are
            // (0.5,1) with position (0,-14).
            _root.anchorMin = _root.anchorMax = new Vector2(x, 1f);
            _root.pivot = new Vector2(x, 1f);
            _root.anchoredPosition = new Vector2(x == 0f ? 14 : 0, -14);
            _root.SetAsLastSibling();

            // The switching text takes priority over the timer. Elapsed time is floored, so 65.9 s
            // shows "65s".
            _status.text = switching
                ? "RANKED FOUND · SWITCHING..."
                : "RANKED SEARCH · " + Mathf.FloorToInt(Time.realtimeSinceStartup - _since) + "s";
            _cancel.interactable = true;
        }
    }

    public class ProfilePopup
    {
        /// <summary>
        /// W is the card width and Side is the horizontal margin shared by the avatar, the name,
        /// the tiles and the action row.
        /// </summary>
        private const float W = 890f;
        private const float Side = 40f;
        private const float TileH = 114f;
        private const float TileGap = 14f;

        // Rows, top to bottom.
        private const float HeaderTop = 40f;          // identity row: name + rank badge
        private const float AvatarSize = 106f;
        private const float RibbonY = 163f;           // the ribbon's row; an unplaced player's tiles sit here instead
        private const float RibbonH = 60f;
        private const float ActionH = 48f;

        private readonly RectTransform _root, _card, _ribbon, _tilesRow, _badgeBox, _ladderTag;
        private readonly RectTransform _view;
        private readonly RawImage _avatar;
        private readonly Image _rank, _ladderTagBg;
        private readonly SlantedBox _ribbonBg;
        private readonly TextMeshProUGUI _name, _ribbonText, _ladderTagText;
        private readonly TextMeshProUGUI _tr, _trSub, _record, _recordSub, _daily, _dailySub;

        private static readonly Color DimTxt = UiKit.Hex("#b4500c");
        private static readonly Color Light = UiKit.Hex("#ffe3c4");
        private static readonly Color Ink = UiKit.Hex("#2a0000");
        private static readonly Color TileBg = UiKit.Hex("#590001");
        private static readonly Color BadgeBox = UiKit.Hex("#4a0001");

        public struct PopupAction
        {
            public string Label; public Action Run; public bool Confirm, Danger;
            public PopupAction(string label, Action run, bool confirm = false, bool danger = false)
            { Label = label; Run = run; Confirm = confirm; Danger = danger; }
        }

        /// <summary>
        /// Visibility is simply whether the root object is active. Show sets it and Hide clears it.
        /// </summary>
        public bool Visible => _root.gameObject.activeSelf;

        // Re-shows the popup with fresh data when it is open on this player.
        // Otherwise does nothing, so a closed popup is never reopened.
        public void Refresh(Profile profile)
        {
            // It reuses the ranked total and caller actions from the last Show. The Edit action is
            // not stored, so Show adds it again instead of duplicating it.
            if (Visible && profile != null && profile.SteamId == _steamId)
                Show(profile, _shownRankedTotal, _shownActions);
        }

        /// <summary>
        /// Two badge slots exist, but Show only ever fills the first one and hides the rest.
        /// </summary>
        private readonly Image[] _worn = new Image[2];

        public ProfilePopup(RectTransform parent)
        {
            // Children are created in draw order, so each later element renders over the earlier
            // ones.
            _root = UiKit.Fill(UiKit.Rect("ProfilePopup", parent));

            // The full-screen 65% black backdrop closes the popup when clicked. With transition
            // None, clicking it causes no tint flash.
            Image dim = UiKit.Box(_root, new Color(0f, 0f, 0f, 0.65f), "Dim", true);
            UiKit.Fill(dim.rectTransform);
            Button dimBtn = dim.gameObject.AddComponent<Button>();
            dimBtn.transition = Selectable.Transition.None;
            dimBtn.onClick.AddListener(Hide);

            // The 510 height is only initial. Show resizes the card to fit its content.
            _card = UiKit.Card(_root, "", W, 510f);
            RectTransform card = _card;

            _avatar = SteamAvatar.Create(card, AvatarSize);
            UiKit.At(_avatar.rectTransform, 0f, 1f, Side, -40f, AvatarSize, AvatarSize);

            _name = UiKit.RawLabel(card, "", 46f, UiKit.Orange,
                TextAlignmentOptions.MidlineLeft);
            // The name starts 166 px from the card's left edge, which is the margin plus the
            // avatar plus a 20 px gap. Its width is capped at 560 px and overflow becomes an
            // ellipsis.
            UiKit.At(_name.rectTransform, 0f, 1f, Side + AvatarSize + 20f, -HeaderTop - 2f, 560f, 52f);
            _name.enableWordWrapping = false;
            _name.overflowMode = TextOverflowModes.Ellipsis;

            // Sits next to the name, moved along as the name widens (Show).
            _rank = UiKit.RankBadge(card, "z", 34f);
            // The x of 0 is a placeholder. Show moves the badge to just right of the measured
            // name.
            UiKit.At(_rank.rectTransform, 0f, 1f, 0f, -HeaderTop - 11f, 34f, 34f);

            _badgeBox = UiKit.At(UiKit.Box(card, BadgeBox, "WornBox", false).rectTransform,
                0f, 1f, Side + AvatarSize + 20f, -AvatarSize, 100f, 42f);
            for (int i = 0; i < 2; i++)
            {
                _worn[i] = UiKit.WornBadge(_badgeBox, null, 32f);
                // The slots sit at x 8 and 46, 32 px wide with a 6 px gap. That spacing matches
                // the 8 + len * 38 width Show gives the box.
                UiKit.At(_worn[i].rectTransform, 0f, 0.5f, 8 + i * 38, 0f,
                    32f, 32f);
            }

            TextMeshProUGUI close = UiKit.Label(card, "X", 44f, DimTxt, TextAlignmentOptions.Center);
            UiKit.At(close.rectTransform, 1f, 1f, -32f, -38f, 44f, ActionH);
            // Raycasting is enabled so the label itself can receive the Button's clicks.
            close.raycastTarget = true;
            Button closeBtn = close.gameObject.AddComponent<Button>();
            closeBtn.transition = Selectable.Transition.None;
            closeBtn.onClick.AddListener(Hide);
            close.gameObject.AddComponent<TextHover>().Init(close, DimTxt, UiKit.Orange);

            // "LADDER CHAMPION" - slanted edges, a hard dark-red shadow
            // underneath, dark text. Only when the player actually placed.
            _ribbon = UiKit.At(UiKit.Rect("Ribbon", card), 0.5f, 1f, 0f, -RibbonY, 1040f, RibbonH);
            RectTransform shadow = UiKit.Fill(UiKit.Rect("Shadow", _ribbon));
            // Offsetting min and max by the same vector keeps the shadow the ribbon's size while
            // moving it 10 px right and 8 px down.
            shadow.offsetMin = new Vector2(10f, -8f);
            shadow.offsetMax = new Vector2(10f, -8f);
            // The shadow is added before the face, so the face draws over it.
            Graphic ribbonShadow = shadow.gameObject.AddComponent<SlantedBox>();
            ribbonShadow.color = new Color(0.08f, 0f, 0f, 1f);
            ribbonShadow.raycastTarget = false;
            RectTransform face = UiKit.Fill(UiKit.Rect("Face", _ribbon));
            _ribbonBg = face.gameObject.AddComponent<SlantedBox>();
            _ribbonBg.color = UiKit.Orange;
            _ribbonBg.raycastTarget = false;
            _ribbonText = UiKit.Label(face, "", 30f, Ink, TextAlignmentOptions.Center);
            UiKit.Fill(_ribbonText.rectTransform);
            _ribbonText.characterSpacing = 10f;

            _tilesRow = UiKit.At(UiKit.Rect("Tiles", card), 0f, 1f, 0f, -249f, W, TileH);

            // The three tiles share the width left after both margins and the two gaps: (890 - 80
            // - 28) / 3 ≈ 260.67 px each.
            float w = (W - 2 * Side - 2 * TileGap) / 3f;
            RectTransform trTile, dailyTile, recordTile;
            TextMeshProUGUI titleLabel;
            _tr = Tile(_tilesRow, 0, w, "Ranked", out _trSub, out trTile, out titleLabel);
            _daily = Tile(_tilesRow, 1, w, "Daily  -  first run", out _dailySub, out dailyTile, out titleLabel);
            _record = Tile(_tilesRow, 2, w, "Record", out _recordSub, out recordTile, out titleLabel);

            // "#3" in the corner of the ranked tile, tinted with their placement colour.
            _ladderTagBg = UiKit.Box(trTile, UiKit.Item, "PlaceTag", false);
            _ladderTag = UiKit.At(_ladderTagBg.rectTransform, 1f, 1f, 0f, 0f, 56f, 24f);
            _ladderTagText = UiKit.Label(_ladderTag, "", 16f, Light, TextAlignmentOptions.Center);
            UiKit.Fill(_ladderTagText.rectTransform);

            TextMeshProUGUI view = UiKit.Label(card, "[ View Full Profile ]", 24f, DimTxt, TextAlignmentOptions.Center);
            _view = UiKit.At(view.rectTransform, 0.5f, 0f, 0f, 52f, 360f, 34f);
            view.characterSpacing = 6f;
            view.raycastTarget = true;
            Button viewBtn = view.gameObject.AddComponent<Button>();
            viewBtn.transition = Selectable.Transition.None;
            viewBtn.onClick.AddListener(OpenProfile);
            view.gameObject.AddComponent<TextHover>().Init(view, DimTxt, UiKit.Orange);

            // The action row sits 98 px above the card bottom and spans the card width minus both
            // margins, 810 px.
            _actions = UiKit.At(UiKit.Rect("Actions", card), 0.5f, 0f, 0f, Side + 18f + 40, W - 2 * Side, ActionH);
            HorizontalLayoutGroup group = _actions.gameObject.AddComponent<HorizontalLayoutGroup>();
            group.childAlignment = TextAnchor.MiddleCenter;
            group.spacing = 20f;
            // The layout group sizes each button from its LayoutElement preferred values without
            // stretching, and centres the row.
            group.childControlWidth = group.childControlHeight = true;
            group.childForceExpandWidth = group.childForceExpandHeight = false;

            _root.gameObject.SetActive(false);
        }

        private readonly RectTransform _actions;
        private string _steamId;
        private int _shownRankedTotal;
        /// <summary>
        /// This is a copy of the caller's list only. Refresh hands it back to Show.
        /// </summary>
        private IList<PopupAction> _shownActions;

        private void BuildActions(IList<PopupAction> actions)
        {
            // Previous buttons are cleared, so the row always matches the latest list. A null list
            // leaves the row empty.
            UiKit.Clear(_actions);
            if (actions == null) return;
            foreach (PopupAction action in actions)
            {
                // Each button gets its own copy of the action and its own armedUntil, which its
                // click closure captures.
                PopupAction act = action;
                string label = act.Label.ToUpperInvariant();
                string confirmLabel = "CONFIRM " + Localization.Text(label) + "?";
                float armedUntil = 0f;
                // The button is declared before the call so the closure can relabel the button it
                // belongs to.
                Button btn = null;
                btn = UiKit.Btn(_actions, label, () =>
                {
                    // The first click on a confirm action arms it for 4 s and changes the label. A
                    // click before the deadline runs it. For example, a click at 10 s arms until
                    // 14 s, a click at 12 s runs, and a click at 15 s arms again.
                    if (act.Confirm && Time.realtimeSinceStartup > armedUntil)
                    {
                        armedUntil = Time.realtimeSinceStartup + 4f;
                        UiKit.SetLabel(btn, confirmLabel);
                        SoundFx.Tick(1.2f);
                        return;
                    }
                    SoundFx.Lock();
                    // After the action runs, the popup always hides.
                    act.Run?.Invoke();
                    Hide();
                }, act.Danger ? UiKit.Bad : UiKit.Text, 24f, act.Label);
                TextMeshProUGUI text = btn.GetComponentInChildren<TextMeshProUGUI>();
                text.enableWordWrapping = false;
                text.characterSpacing = 2f;
                LayoutElement le = btn.gameObject.AddComponent<LayoutElement>();
                // For confirm actions the width is measured from the longer confirm label, so the
                // button keeps its width when relabelled. Width is at least 120 px plus 36 px
                // padding, so 80 px of text gives 156 px.
                le.preferredWidth = Mathf.Max(text.GetPreferredValues(Localization.Text(act.Confirm ? confirmLabel : label)).x, 120f) + 36f;
                le.preferredHeight = ActionH;
            }
        }

        private static TextMeshProUGUI Tile(RectTransform row, int i, float w,
            string title, out TextMeshProUGUI sub, out RectTransform tile, out TextMeshProUGUI titleLabel)
        {
            // Tiles start at x 40, about 314.67 and about 589.33. The last one ends at 850, which
            // is W minus the margin.
            tile = UiKit.At(UiKit.Box(row, TileBg, title, false).rectTransform, 0f, 1f, Side + i * (w + TileGap), 0f, w, TileH);
            TextMeshProUGUI t = titleLabel = UiKit.Label(tile, title.ToUpperInvariant(), 14f, DimTxt, TextAlignmentOptions.TopLeft);
            // The title is 72 px narrower than the tile, which leaves the top-right corner for the
            // ranked tile's 56 px place tag.
            UiKit.At(t.rectTransform, 0f, 1f, 12f, -8f, w - 72f, 20f);
            t.characterSpacing = 3f;
            // The value shrinks to fit the tile rather than wrapping.
            TextMeshProUGUI value = UiKit.Label(tile, "", 32f, UiKit.Orange, TextAlignmentOptions.Center);
            UiKit.At(value.rectTransform, 0.5f, 0.5f, 0f, 4f, w - 20f, 44f);
            value.enableWordWrapping = false;
            value.enableAutoSizing = true;
            value.fontSizeMin = 16f;
            value.fontSizeMax = 32f;
            sub = UiKit.Label(tile, "", 14f, Light, TextAlignmentOptions.Center);
            UiKit.At(sub.rectTransform, 0.5f, 0f, 0f, 8f, w - 16f, 22f);
            return value;
        }

        // 1/2/3: gold, silver, bronze.
        private static Color? PlaceColor(int? place)
        {
            switch (place)
            {
                case 1: return UiKit.Orange;
                case 2: return UiKit.Hex("#d6dbe3");
                case 3: return UiKit.Hex("#e0904f");
                default: return null;
            }
        }

        /// <summary>
        /// Only the listed entry fields are copied into the new Profile, and no actions are passed.
        /// Edit can still appear if the entry is the local player.
        /// </summary>
        public void Show(LeaderboardEntry e, int rankedTotal) => Show(new Profile
        {
            SteamId = e.SteamId, Name = e.Name, Tr = e.Tr, Glicko = e.Glicko, Rd = e.Rd,
            RatingHidden = e.RatingHidden, Rank = e.Rank, Games = e.Games, Wins = e.Wins,
            Position = e.Position,
            Worn = e.Worn, Daily = e.Daily,
        }, rankedTotal);

        public void Show(Profile p, int rankedTotal = 0, IList<PopupAction> actions = null)
        {
            // A null profile leaves the popup exactly as it was.
            if (p == null) return;

            var allActions = new List<PopupAction>();
            if (actions != null)
            {
                allActions.AddRange(actions);
            }
            // Edit is appended only when the id is non-empty and equals the local player's id. The
            // null-conditional chain makes the comparison false while Core, Net or Me is missing.
            if (!string.IsNullOrEmpty(p.SteamId) && p.SteamId == Core.I?.Net?.Me?.SteamId)
            {
                allActions.Add(new PopupAction("Edit", () => Core.I.Ui.ShowLcfSettings()));
            }
            BuildActions(allActions);
            bool hasActions = allActions.Count > 0;
            _steamId = p.SteamId;
            _shownRankedTotal = rankedTotal;
            // The list is copied, so later changes to the caller's list do not alter what Refresh
            // rebuilds.
            _shownActions = actions == null ? null : new List<PopupAction>(actions);

            SteamAvatar.Set(_avatar, p.SteamId);

            _name.text = p.Name ?? "?";
            // The measurement is capped at the label's 560 px width, so an ellipsised name never
            // pushes the rank badge further right.
            float nameW = Mathf.Min(_name.GetPreferredValues(_name.text).x, 560f);

            bool ranked = UiKit.HasRank(p.Rank);
            if (ranked)
            {
                UiKit.SetRank(_rank, p.DisplayRank);
                UiKit.SetRankDetail(_rank, p.Tr >= 0 ? p.FormatTr("N0", " TR") : null);
            }
            _rank.gameObject.SetActive(ranked);
            // Right of the name.
            _rank.rectTransform.anchoredPosition = new Vector2(
                Side + AvatarSize + 20f + nameW + 12f, -HeaderTop - 11f);

            // The worn badge, if they have one.
            int len = 0;
            // A missing badge and -1 both mean no badge.
            if (p.WornBadge.HasValue && p.WornBadge != -1)
            {
                UiKit.SetWorn(_worn[0], p.WornBadge, p.DisplayRank);
                _worn[0].gameObject.SetActive(true);
                len = 1;
            }
            for (int i = len; i < 2; i++)
                _worn[i].gameObject.SetActive(false);

            _badgeBox.gameObject.SetActive(len > 0);
            // One badge gives a 46 px box. An empty box is hidden.
            _badgeBox.sizeDelta = new Vector2(8 + len * 38, 42f);

            int? place = p.Position;
            Color? placeColor = PlaceColor(place);
            _ribbon.gameObject.SetActive(placeColor.HasValue);

            if (placeColor.HasValue)
            {
                _ribbonBg.color = placeColor.Value;
                // The default branch only ever means third place, because a colour exists only for
                // places 1 to 3.
                _ribbonText.text = "LADDER " + (place switch { 1 => "CHAMPION", 2 => "RUNNER-UP", _ => "THIRD PLACE" });
            }

            // An unplaced player's tiles sit higher; a placed one's slide down.
            float dy = placeColor.HasValue ? 249f : RibbonY;
            _tilesRow.anchoredPosition = new Vector2(0f, -dy);
            _card.sizeDelta = new Vector2(W,
                dy + TileH + 120f + (hasActions ? 16 + ActionH : 0f));

            bool hasTr = p.Tr >= 0;
            _tr.text = p.FormatTr("N0", "<size=50%> TR</size>");
            // A hidden rating shows "?". With a place and a positive total, only the rounded
            // rating is shown. Otherwise it is shown with ± the deviation.
            string glicko = p.IsRatingHidden
                ? "?"
                : (place.HasValue && rankedTotal > 0
                    ? string.Format("{0:0}", p.Glicko)
                    : string.Format("{0:0} ±{1:0}", p.Glicko, p.Rd));
            // On the ladder, the top percentage is shown ahead of the Glicko rating.
            _trSub.text = hasTr
                ? (place.HasValue && rankedTotal > 0
                    ? "top " + Math.Max(1, (int)Math.Ceiling(100.0 * place.Value / rankedTotal)) + "%  -  Glicko " + glicko
                    : "Glicko " + glicko)
                : "";

            // The tag shows for any place. Places 1 to 3 get their colour with dark text; other
            // places get the Item background with light text.
            _ladderTag.gameObject.SetActive(place.HasValue);
            if (place.HasValue)
            {
                _ladderTagText.text = "#" + place;
                _ladderTagBg.color = placeColor ?? UiKit.Item;
                _ladderTagText.color = placeColor.HasValue ? Ink : Light;
            }

            _daily.text = p.Daily != null ? UiKit.Money(p.Daily.Score) : "-";
            _dailySub.text = p.Daily != null ? "#" + p.Daily.Place + " of " + p.Daily.Total + " today" : "not played today";
            _record.text = p.Wins + "<size=55%> / " + p.Games + "</size>";
            // The Games > 0 check avoids dividing by zero. For example, 7 wins out of 20 games
            // gives "35.0%".
            _recordSub.text = p.Games > 0 ? string.Format("wins  -  {0:0.0}%", 100.0 * p.Wins / p.Games) : "no rated games";

            _root.gameObject.SetActive(true);
            _root.SetAsLastSibling();
            // Every Show, Refresh included, replays a 0.22 s scale from 0.9 to 1 with an OutBack
            // overshoot, run as a coroutine on Core's UI object.
            Core.I.Ui.StartCoroutine(Tween.Run(0.22f, t =>
            {
                _card.localScale = Vector3.one * Mathf.LerpUnclamped(0.9f, 1f, Ease.OutBack(t));
            }));
        }

        public void Hide()
        {
            // Returning early makes the cancel sound play only when the popup actually closes.
            if (!_root.gameObject.activeSelf) return;
            SoundFx.Cancel();
            _root.gameObject.SetActive(false);
        }

        private void OpenProfile()
        {
            // Nothing opens until a Show has stored a non-empty steam id.
            if (string.IsNullOrEmpty(_steamId)) return;
            SoundFx.Click();
            Application.OpenURL(RemoteIcons.SiteUrl + "/players/" + _steamId);
        }
    }
}
