/*
 * Builds an in-match overlay that lists the players of the current match, plus the status lines
 * shown near the top of the screen. MatchInfoPanel creates its widgets once in the constructor.
 * Show and RefreshProfile rebuild the player rows from Core.I.Match through Build, Row and
 * StateText. Tick hides the panel once the pause menu or the match goes away. RowTint gives each
 * row its hover colour, and MatchStatusIndicator polls SpectateJoin and PlayerActivity on every
 * Tick to show or hide its three labels.
 */
using System.Collections.Generic;
using System.Linq;
using LCF.Game;
using LCF.Net;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LCF.UI;

/// Match ticker: a versus line in the header, a full-screen dimmer, a card
/// listing every player of the running match (avatar, name, deaths and
/// standing, team-coloured under team play), all inside a scroll view, plus an
/// X while the Esc menu is open.
public class MatchInfoPanel
{
    private const float W = 900f;   // card width
    /// <summary>
    /// Inner horizontal margin of the card; every row is W - 2 * Side = 836 wide.
    /// </summary>
    private const float Side = 32f;

    /// <summary>
    /// Panel root whose active flag is the visibility state read by Visible, Show, Hide and Tick.
    /// </summary>
    private readonly RectTransform _root;
    /// <summary>
    /// _list is the scrolling content that Build clears, refills and resizes to the rows' total
    /// height.
    /// </summary>
    private readonly RectTransform _card, _list;
    private readonly TextMeshProUGUI _title, _sub;
    /// <summary>
    /// Popup opened by clicking a row; it is hidden together with the panel.
    /// </summary>
    private readonly ProfilePopup _profile;

    /// <summary>
    /// Creates every widget once; later Build calls only replace the title, the subtitle and the
    /// rows.
    /// </summary>
    public MatchInfoPanel(RectTransform root)
    {
        _root = root;

        // Dimmer first so the card reads as a window; any click on it closes.
        var dim = UiKit.Box(_root, new Color(0, 0, 0, 0.6f), "Dim", true);
        UiKit.Fill(dim.rectTransform);
        var dimBtn = dim.gameObject.AddComponent<Button>();
        dimBtn.transition = Selectable.Transition.None;
        dimBtn.onClick.AddListener(Hide);

        _card = UiKit.Card(_root, "", W, 400f);

        _title = UiKit.Label(_card, "MATCH INFO", 40, UiKit.Orange, TextAlignmentOptions.MidlineLeft);
        // The title width stops 136 short so it does not run under the X in the top-right corner.
        UiKit.At(_title.rectTransform, 0f, 1f, Side, -28f, W - 2 * Side - 136, 48f);
        _sub = UiKit.Label(_card, "", 17, DimTxt, TextAlignmentOptions.TopLeft);
        UiKit.At(_sub.rectTransform, 0f, 1f, Side, -78f, W - 2 * Side, 48f);

        // The X.
        var close = UiKit.Label(_card, "X", 40, DimTxt);
        UiKit.At(close.rectTransform, 1f, 1f, -28f, -26f, 44f, 48f);
        // The label must take raycasts, or the Button added to it would never receive clicks.
        close.raycastTarget = true;
        var cb = close.gameObject.AddComponent<Button>();
        cb.transition = Selectable.Transition.None;
        cb.onClick.AddListener(Hide);
        close.gameObject.AddComponent<TextHover>().Init(close, DimTxt, UiKit.Orange);

        // Player list: an empty image to catch the scroll wheel,
        // then the content that actually scrolls. Anchored to the top.
        var port = UiKit.Fill(UiKit.Rect("PlayerViewport", _card), Side, 136f, Side, 28f);
        UiKit.Fill(UiKit.Box(port, Color.clear, "ScrollHit").rectTransform);
        // Clips rows that scroll outside the viewport.
        port.gameObject.AddComponent<RectMask2D>();
        _list = UiKit.Rect("Players", port);
        // Stretched across the top with a top pivot, so a growing sizeDelta.y extends the content
        // downward and anchoredPosition zero means scrolled to the top.
        _list.anchorMin = new Vector2(0, 1);
        _list.anchorMax = new Vector2(1, 1);
        _list.pivot = new Vector2(0.5f, 1);

        var sr = port.gameObject.AddComponent<ScrollRect>();
        sr.viewport = port;
        sr.content = _list;
        sr.horizontal = false;
        sr.movementType = ScrollRect.MovementType.Clamped;
        sr.scrollSensitivity = 36f;

        _profile = new ProfilePopup(_root);

        // Starts hidden; only Show activates it.
        _root.gameObject.SetActive(false);
    }

    public bool Visible => _root.gameObject.activeSelf;

    public void Show()
    {
        // Does nothing without a running match, and rebuilds the rows on every open so they
        // reflect current data.
        var m = Core.I.Match;
        if (m == null) return;
        Build(m);
        _root.gameObject.SetActive(true);
        _root.SetAsLastSibling();
        SoundFx.Click();
        // Scales the card from 0.92 up to 1 over 0.2 s, with OutBack giving a slight overshoot.
        Core.I.Ui.StartCoroutine(Tween.Run(0.20f, k =>
        {
            _card.localScale = Vector3.one * Mathf.LerpUnclamped(0.92f, 1f, Ease.OutBack(k));
        }));
    }

    public void Hide()
    {
        // Repeated calls are no-ops once the panel is already inactive.
        if (!_root.gameObject.activeSelf) return;
        _profile.Hide();
        _root.gameObject.SetActive(false);
    }

    public void RefreshProfile(Profile profile)
    {
        // Rebuilds the rows only while the panel is open, so an updated profile shows in its row,
        // then passes the profile on to the popup.
        if (Visible && Core.I.Match != null) Build(Core.I.Match);
        _profile.Refresh(profile);
    }

    /// Every frame : close when the Esc menu goes away.
    public void Tick()
    {
        if (!Visible) return;
        // The scene search runs only while the panel is visible, because of the early return
        // above.
        var pauseMenu = Object.FindObjectOfType<QuickMenuManager>();
        if (pauseMenu == null || !pauseMenu.isMenuOpen || Core.I.Match == null) Hide();
    }

    // ---------- build ----------

    private void Build(MatchSession m)
    {
        // Removes the previous rows before new ones are added.
        UiKit.Clear(_list);

        // Party matches with a versus title show only that title; other non-daily matches prefix
        // it with the kind label; otherwise the title is the daily label or the kind plus the
        // player count.
        if (!m.IsDaily && m.VersusTitle != null)
            UiKit.SetRawText(_title, m.IsParty
                ? UiKit.MatchVersusTitle(m)
                : Localization.Text(m.KindLabel) + "  -  " + UiKit.MatchVersusTitle(m));
        else
            UiKit.SetLocalizedText(_title, m.IsDaily ? "DAILY CHALLENGE" : string.Format("{0}  -  {1} PLAYERS", m.KindLabel, m.PartyPlayers.Count));

        var s = m.Settings;
        // Joins moon, weather, events and the banned tools, or NO BANS; it stays empty when the
        // match has no settings.
        UiKit.SetRawText(_sub, s == null ? "" :
            s.Moon?.ToUpperInvariant() + "  /  " +
            Localization.Text(s.Weather?.ToUpperInvariant()) + "  /  " +
            LocalizedGameText.EventsLabel(s) + "  /  " +
            (s.Banned != null && s.Banned.Count > 0
                ? string.Format(Localization.Text("BANNED: {0}"), string.Join(", ", s.Banned.Select(t => Localization.Text(Proto.ToolLabel(t).ToUpperInvariant()))))
                : Localization.Text("NO BANS")));

        var rows = new List<Profile>();
        if (m.IsParty)
        {
            rows.AddRange(m.PartyPlayers);
            // Groups players by team number, and puts players with no team last through
            // int.MaxValue. OrderBy is stable, so order within a team is kept.
            if (m.TeamMode) rows = rows.OrderBy(p => TeamOf(m, p.SteamId) ?? int.MaxValue).ToList();
        }
        else
        {
            // Outside party play there are at most two rows, the local player first.
            if (m.Me != null) rows.Add(m.Me);
            if (m.Opponent != null) rows.Add(m.Opponent);
        }

        float y = 0f;
        // Each row returns its own height, and 8 is the gap. Rows of 130 and 150 give 296, then
        // 288 after removing the trailing gap; no rows gives a height of 1.
        foreach (var p in rows) y += Row(m, p, y) + 8f;
        y = Mathf.Max(1f, y - 8f);

        // A zero width with stretched anchors makes the content exactly as wide as the viewport.
        _list.sizeDelta = new Vector2(0f, y);
        _list.anchoredPosition = Vector2.zero;

        // Header band + scroll height + two margins, capped to the screen.
        float room = _root.rect.height > 0f ? Mathf.Min(820f, Mathf.Max(220f, _root.rect.height - 64f)) : 820f;
        // With a root 700 high, room is 636 and two rows totalling 288 give a card min(636, 452) =
        // 452. A zero root height, before layout, falls back to 820.
        _card.sizeDelta = new Vector2(W, Mathf.Min(room, 136f + y + 28f));
    }

    /// <summary>
    /// Returns the first team whose members include the id, or null if there is none; a null id is
    /// matched as an empty string.
    /// </summary>
    private static int? TeamOf(MatchSession m, string sid) =>
        m.Teams.FirstOrDefault(t => t.Members.Contains(sid ?? ""))?.Team;

    /// <summary>
    /// Builds one row at the given downward offset and returns its height, which grows with a
    /// wrapped name and wrapped status text.
    /// </summary>
    private float Row(MatchSession m, Profile p, float offset)
    {
        var box = UiKit.Box(_list, RowBg, "Player");
        var r = UiKit.At(box.rectTransform, 0, 1, 0, -offset, W - 2 * Side, 100f);

        var btn = box.gameObject.AddComponent<Button>();
        btn.transition = Selectable.Transition.None;
        btn.onClick.AddListener(() => { SoundFx.Click(); _profile.Show(p); });
        box.gameObject.AddComponent<RowTint>().Init(box, RowBg, UiKit.OrangeDim);

        // Team colouring and the team lookup apply only in team mode.
        int? team = m.TeamMode ? TeamOf(m, p.SteamId) : null;
        float x = 12f;

        // Team side stripe first, so the avatar and the name keep their column.
        RectTransform stripe = null;
        if (team != null)
        {
            stripe = UiKit.Box(r, UiKit.Hex(Proto.TeamColorHex(team)), "Team", false).rectTransform;
            // The 6-wide stripe is sized last, once the row height is known; here only the content
            // shifts by 4.
            x += 4f;
        }

        var av = SteamAvatar.Create(r, 52);
        UiKit.At(av.rectTransform, 0, 1, x, -12f, 52, 52);
        SteamAvatar.Set(av, p.SteamId);
        // 52 for the avatar plus a 14 gap.
        x += 66f;

        bool me = p.SteamId == Core.I.Net.Me?.SteamId;
        // Angle brackets are removed from the name so it cannot add rich-text tags to the label
        // markup; the local player also gets the YOU tag.
        var name = UiKit.RawLabel(r, UiKit.PrefixSpace(p.Prefix) + (p.Name ?? "?").Replace("<", "").Replace(">", "")
            + (me ? "  <size=70%><color=#b4500c>" + Localization.Text("YOU") + "</color></size>" : ""), 28f, me ? UiKit.Orange : Light, TextAlignmentOptions.MidlineLeft);
        GradientText.On(name);
        // Without a team stripe x is 78, so the name gets 836 - 78 - 16 = 742.
        float nameW = W - 2 * Side - x - 16;
        name.enableWordWrapping = true;
        name.overflowMode = TextOverflowModes.Overflow;
        // The name's height is measured with wrapping at that width, and is at least 36.
        float nameH = Mathf.Max(36f, name.GetPreferredValues(name.text, nameW, float.PositiveInfinity).y);
        UiKit.At(name.rectTransform, 0f, 1f, x, -10f, nameW, nameH);

        // Rank badges under the name, plus a TR figure.
        float rankTop = Mathf.Max(66f, nameH + 18f);
        // A worn badge is shown only when one is set and is not -1, and it pushes the rank badge
        // 38 to the right.
        if (p.WornBadge is long bid && bid != -1L)
        {
            UiKit.At(UiKit.WornBadge(r, bid, 32f, p.DisplayRank).rectTransform, 0f, 1f, x, -rankTop, 32f, 32f);
            x += 38f;
        }
        if (UiKit.HasRank(p.Rank))
        {
            var rb = UiKit.RankBadge(r, p.DisplayRank, 36f);
            UiKit.At(rb.rectTransform, 0f, 1f, x + 4f, -rankTop, 36f, 36f);
            // The badge detail shows TR only when Tr is not negative.
            UiKit.SetRankDetail(rb, p.Tr >= 0 ? p.FormatTr("N0", " TR") : null);
        }
        UiKit.At(UiKit.Label(r, p.FormatTr("N0", "<size=60%> TR</size>"), 24f, UiKit.Gold, TextAlignmentOptions.MidlineRight).rectTransform, 1f, 1f, -16f, -rankTop, 240f, 36f);

        var sub = UiKit.RawLabel(r, StateText(m, p), 15f, DimTxt, TextAlignmentOptions.TopLeft);
        // Full row width minus 16 of padding on each side.
        float textW = W - 2 * Side - 32f;
        sub.overflowMode = TextOverflowModes.Overflow;
        float subH = Mathf.Max(22f, sub.GetPreferredValues(sub.text, textW, float.PositiveInfinity).y);
        UiKit.At(sub.rectTransform, 0f, 1f, 16f, -rankTop - 42f, textW, subH);

        // For example, rankTop 66 and one status line of 22 give 66 + 42 + 22 + 10 = 140.
        float needed = rankTop + 42f + subH + 10f;
        r.sizeDelta = new Vector2(W - 2 * Side, needed);
        if (stripe != null) UiKit.At(stripe, 0f, 1f, 0f, 0f, 6f, needed);
        return needed;
    }

    /// Second line of a row: the team's running total and this player's state.
    private static string StateText(MatchSession m, Profile p)
    {
        if (m.IsParty)
        {
            int? team = m.TeamMode ? TeamOf(m, p.SteamId) : null;
            // In team mode the score entry is looked up by team, otherwise by player id.
            var sc = m.TeamMode
                ? m.Scores.FirstOrDefault(s => s.Team == team)
                : m.Scores.FirstOrDefault(s => s.SteamId == p.SteamId);
            string prefix = team == null ? "" : Localization.Text("TEAM") + " " + Localization.Text(Proto.TeamName(team).ToUpperInvariant()) + "  -  ";
            // With no score entry yet, only the team prefix and the ladder position, if any, are
            // shown.
            if (sc == null) return prefix + (p.Position is int bp ? Localization.Text(string.Format("#{0} ON THE LADDER", bp)) : "");
            // The win condition falls back to "value" when the settings or the condition are
            // missing.
            return prefix + UiKit.Score(sc.Score, m.Settings?.WinCondition ?? "value") + "  -  " + Localization.Text(string.Format("{0} DEATHS", sc.Deaths)) + "  -  "
                + Localization.Text(sc.Status?.ToUpperInvariant());
        }

        // Any player whose id differs from Me is counted with the opponent's deaths.
        int deaths = p.SteamId == m.Me?.SteamId ? m.MyDeaths : m.OppDeaths;
        return Localization.Text(string.Format("{0}/{1} DEATHS", deaths, m.Lives))
            + (p.Position is int pos ? "  -  " + Localization.Text(string.Format("#{0} ON THE LADDER", pos)) : "");
    }

    private static readonly Color DimTxt = UiKit.Hex("#b4500c");
    private static readonly Color Light = UiKit.Hex("#ffe3c4");
    private static readonly Color RowBg = UiKit.Hex("#590001");
}

/// Tints an image on pointer hover and restores it on exit.
public class RowTint : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    private Image _img;
    private Color _normal, _hover;

    /// <summary>
    /// Until Init runs, _img is null and the handlers below do nothing.
    /// </summary>
    public void Init(Image img, Color normal, Color hover)
    {
        _img = img;
        _normal = normal;
        _hover = hover;
    }

    public void OnPointerEnter(PointerEventData e) { if (_img != null) _img.color = _hover; }
    public void OnPointerExit(PointerEventData e) { if (_img != null) _img.color = _normal; }
    /// <summary>
    /// Restores the normal colour so a row disabled while hovered is not still tinted when shown
    /// again.
    /// </summary>
    private void OnDisable() { if (_img != null) _img.color = _normal; }
}

/// The status lines near the top of the screen during a match: the spectator
/// count, the idle warning, and the player being spectated.
public sealed class MatchStatusIndicator
{
    private readonly TextMeshProUGUI _viewers, _idle, _watching;

    /// <summary>
    /// All three labels ignore raycasts so they never block clicks, and they start hidden.
    /// </summary>
    public MatchStatusIndicator(RectTransform parent)
    {
        _viewers = UiKit.Label(parent, "", 22, UiKit.Gold);
        UiKit.At(_viewers.rectTransform, 0f, 1f, 16f, -88f, 320f, 34f);
        _viewers.raycastTarget = false;

        _idle = UiKit.Label(parent, "", 26, UiKit.Bad);
        UiKit.At(_idle.rectTransform, 0.5f, 1f, 0f, -170f, 1100f, 70f);
        _idle.fontStyle = FontStyles.Bold;
        _idle.raycastTarget = false;

        _watching = UiKit.Label(parent, "", 22, UiKit.Gold);
        UiKit.At(_watching.rectTransform, 0.5f, 1f, 0f, -86f, 600f, 30f);
        _watching.raycastTarget = false;

        _viewers.gameObject.SetActive(false);
        _idle.gameObject.SetActive(false);
        _watching.gameObject.SetActive(false);
    }

    /// <summary>
    /// Polled every call: each label is shown only while it has something to say, and its text is
    /// cleared otherwise.
    /// </summary>
    public void Tick()
    {
        int viewers = SpectateJoin.ViewerCount(GameNetworkManager.Instance?.localPlayerController);
        _viewers.gameObject.SetActive(viewers > 0);
        _viewers.text = viewers > 0 ? $"SPECTATORS · {viewers}" : "";
        _idle.gameObject.SetActive(PlayerActivity.Warning);
        _idle.text = PlayerActivity.Warning
            ? $"MOVE OR PRESS A KEY\nAFK LOSS IN {Mathf.CeilToInt(PlayerActivity.TimeRemaining)}s"
            : "";
        string watching = SpectateJoin.WatchingLabel;
        _watching.gameObject.SetActive(!string.IsNullOrEmpty(watching));
        // Angle brackets are stripped from the spectated player's name, as with row names.
        _watching.text = string.IsNullOrEmpty(watching) ? "" : "WATCHING · " + watching.Replace("<", "").Replace(">", "");
        // Drawn last so each visible status line stays above anything
        // spawned after it.
        if (viewers > 0) _viewers.rectTransform.SetAsLastSibling();
        if (PlayerActivity.Warning) _idle.rectTransform.SetAsLastSibling();
        if (!string.IsNullOrEmpty(watching)) _watching.rectTransform.SetAsLastSibling();
    }
}
