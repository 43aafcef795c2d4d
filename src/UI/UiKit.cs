using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LCF.Game;
using LCF.Net;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LCF.UI;

/// <summary>
/// The plug-in's UI toolkit: the palette, and the widgets every screen is built from. Everything
/// is placed on a 1920x1080 canvas; At and Fill do the placing.
/// </summary>
public static class UiKit
{
    // ---------- palette: dark red terminal, orange ink ----------
    public static readonly Color
        Orange = Hex("#fdac0d"), OrangeDim = Hex("#7a3a08"), Gold = Hex("#ffd34d"),
        Text = Hex("#ffb27a"), Muted = Hex("#b4500c"), Ink = Hex("#2a0000"), Accent = Hex("#f48210"),
        Bad = Hex("#ff4d4d"), Good = Hex("#3ddc84"), Blue = Hex("#4da3ff"),
        Item = Hex("#590001"), ItemHover = Hex("#a8250a"), ItemDim = Hex("#300000"),
        Panel2 = Hex("#3a0000"), Window = Hex("#1a0000"), WindowEdge = Hex("#c25604"), WindowEdge2 = Hex("#590001"),
        TermLine = Hex("#a23c05"), TermPanel = Hex("#240000"), Bg = Hex("#100001");

    /// <summary>
    /// "#rrggbb" or "#rrggbbaa". Colours also come from the server, so anything else gives white
    /// instead of an exception.
    /// </summary>
    public static Color Hex(string hex) => TryHex(hex, out var c) ? c : Color.white;

    static bool TryHex(string? hex, out Color c)
    {
        c = Color.white;
        string s = (hex ?? "").Trim().TrimStart('#');
        if ((s.Length != 6 && s.Length != 8)
            || !uint.TryParse(s, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint v)) return false;
        if (s.Length == 6) v = v << 8 | 0xff;
        c = new Color((v >> 24) / 255f, (v >> 16 & 0xff) / 255f, (v >> 8 & 0xff) / 255f, (v & 0xff) / 255f);
        return true;
    }

    static TMP_FontAsset? _font;

    /// <summary>
    /// Labels use the font the game's own interface texts use, looked up once before the UI is
    /// built. Without one, TextMeshPro's default font stays.
    /// </summary>
    public static void EnsureFont()
    {
        if (_font != null) return;
        foreach (var t in Object.FindObjectsOfType<TextMeshProUGUI>(true))
            if (t.font != null) { _font = t.font; return; }
    }

    // ---------- placing ----------

    public static RectTransform Rect(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }

    /// <summary>Stretch over the parent, inset by left, top, right and bottom.</summary>
    public static RectTransform Fill(RectTransform rt, float left = 0, float top = 0, float right = 0, float bottom = 0)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.offsetMin = new Vector2(left, bottom);
        rt.offsetMax = new Vector2(-right, -top);
        return rt;
    }

    /// <summary>Anchor and pivot at (ax, ay) of the parent, offset by (x, y), sized w x h.</summary>
    public static RectTransform At(RectTransform rt, float ax, float ay, float x, float y, float w, float h)
    {
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(ax, ay);
        rt.anchoredPosition = new Vector2(x, y);
        rt.sizeDelta = new Vector2(w, h);
        return rt;
    }

    /// <summary>Preferred size inside a layout group; -1 leaves the width to the group.</summary>
    public static void Pref(RectTransform rt, float height, float width = -1f)
    {
        var le = rt.GetComponent<LayoutElement>() ?? rt.gameObject.AddComponent<LayoutElement>();
        le.preferredHeight = height;
        le.preferredWidth = width;
    }

    /// <summary>Children stacked top-down at their preferred heights, each as wide as the list.</summary>
    public static VerticalLayoutGroup VList(RectTransform content, float spacing, TextAnchor align = TextAnchor.UpperLeft)
    {
        var v = content.gameObject.AddComponent<VerticalLayoutGroup>();
        v.spacing = spacing;
        v.childAlignment = align;
        v.childControlWidth = v.childControlHeight = true;
        v.childForceExpandWidth = true;
        v.childForceExpandHeight = false;
        return v;
    }

    /// <summary>A thin bar down the right side of area that drives and follows scroll.</summary>
    public static void VScrollbar(RectTransform area, ScrollRect scroll, float width = 12f)
    {
        var track = Box(area, Window, "Scrollbar", true);
        var rt = track.rectTransform;
        rt.anchorMin = new Vector2(1f, 0f); rt.anchorMax = Vector2.one; rt.pivot = new Vector2(1f, 0.5f);
        rt.sizeDelta = new Vector2(width, 0f); rt.anchoredPosition = Vector2.zero;
        var handle = Box(rt, Muted, "Handle", true);
        Fill(handle.rectTransform);
        var bar = track.gameObject.AddComponent<Scrollbar>();
        bar.handleRect = handle.rectTransform;
        bar.targetGraphic = handle;
        bar.direction = Scrollbar.Direction.BottomToTop;
        scroll.verticalScrollbar = bar;
    }

    public static CanvasGroup Group(Component c)
        => c.GetComponent<CanvasGroup>() ?? c.gameObject.AddComponent<CanvasGroup>();

    public static void Clear(Transform t)
    {
        for (int i = t.childCount - 1; i >= 0; i--) Object.Destroy(t.GetChild(i).gameObject);
    }

    // ---------- panels ----------

    /// <summary>A coloured panel. Only a clickable box takes the pointer.</summary>
    public static Image Box(Transform parent, Color color, string name, bool clickable = true)
    {
        var img = Rect(name, parent).gameObject.AddComponent<Image>();
        img.color = color;
        img.raycastTarget = clickable;
        return img;
    }

    /// <summary>A terminal panel with a thin outline. A panel that scrolls takes the pointer.</summary>
    public static Image TermBox(Transform parent, string name, bool clickable = false)
    {
        var img = Box(parent, TermPanel, name, clickable);
        Frame(img.rectTransform, TermLine, 2f);
        return img;
    }

    /// <summary>Four edge lines inside rt, named EdgeT, EdgeB, EdgeL and EdgeR.</summary>
    public static void Frame(RectTransform rt, Color color, float thickness = 2f)
    {
        Edge(rt, "EdgeT", new Vector2(0, 1), Vector2.one, new Vector2(0, thickness), color);
        Edge(rt, "EdgeB", Vector2.zero, new Vector2(1, 0), new Vector2(0, thickness), color);
        Edge(rt, "EdgeL", Vector2.zero, new Vector2(0, 1), new Vector2(thickness, 0), color);
        Edge(rt, "EdgeR", new Vector2(1, 0), Vector2.one, new Vector2(thickness, 0), color);
    }

    static void Edge(RectTransform rt, string name, Vector2 min, Vector2 max, Vector2 size, Color color)
    {
        var e = Box(rt, color, name, false).rectTransform;
        e.anchorMin = min; e.anchorMax = max; e.pivot = (min + max) * 0.5f;
        e.sizeDelta = size; e.anchoredPosition = Vector2.zero;
    }

    /// <summary>The full-screen background a screen is built on; it also keeps clicks off the game.</summary>
    public static void Backdrop(Transform root) => Fill(Box(root, Bg, "Backdrop", true).rectTransform);

    /// <summary>A framed window centred in parent, with its title on a tab above the top edge.</summary>
    public static RectTransform Card(Transform parent, string title, float width, float height)
    {
        var card = At(Box(parent, Window, "Card").rectTransform, 0.5f, 0.5f, 0, 0, width, height);
        Frame(card, WindowEdge, 3f);
        if (!string.IsNullOrEmpty(title))
        {
            var t = Label(card, title, 22, Orange, TextAlignmentOptions.BottomLeft, "Title");
            At(t.rectTransform, 0, 1, 4, 40, width - 8, 34);
            t.characterSpacing = 4;
            t.enableWordWrapping = false;
        }
        return card;
    }

    // ---------- text ----------

    /// <summary>A label in the player's language: it stays translated when it or the language changes.</summary>
    public static TextMeshProUGUI Label(Transform parent, string text, float size, Color? color = null,
        TextAlignmentOptions align = TextAlignmentOptions.Center, string name = "Text")
    {
        var t = MakeText(parent, size, color, align, name);
        LocalizationBinding.Set(t, text);
        return t;
    }

    /// <summary>A label shown as written: names, numbers, typed text.</summary>
    public static TextMeshProUGUI RawLabel(Transform parent, string text, float size, Color? color = null,
        TextAlignmentOptions align = TextAlignmentOptions.Center, string name = "Text")
    {
        var t = MakeText(parent, size, color, align, name);
        t.text = text ?? "";
        return t;
    }

    static TextMeshProUGUI MakeText(Transform parent, float size, Color? color, TextAlignmentOptions align, string name)
    {
        var t = Rect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
        if (_font != null) t.font = _font;
        t.fontSize = size;
        t.color = color ?? Text;
        t.alignment = align;
        t.raycastTarget = false;
        return t;
    }

    public static void SetLocalizedText(TMP_Text t, string text) => LocalizationBinding.Set(t, text);

    public static void SetRawText(TMP_Text t, string text) => LocalizationBinding.Set(t, text, false);

    // ---------- controls ----------

    /// <summary>A flat button: fill, a label in tint and the LcButton hover look. onClick runs on click.</summary>
    public static Button Btn(Transform parent, string label, System.Action onClick, Color tint, float size = 28f, string? name = null)
    {
        var fill = Box(parent, Item, name ?? label, true);
        var b = fill.gameObject.AddComponent<Button>();
        b.transition = Selectable.Transition.None;
        b.targetGraphic = fill;
        var text = Label(fill.rectTransform, label, size, tint, TextAlignmentOptions.Center, "Label");
        Fill(text.rectTransform, 8, 0, 8, 0);
        text.enableWordWrapping = false;
        fill.gameObject.AddComponent<LcButton>().Init(b, fill, text, tint);
        if (onClick != null) b.onClick.AddListener(() => onClick());
        return b;
    }

    public static LcButton Lc(Button b) => b.GetComponent<LcButton>();

    public static void SetLabel(Button b, string text) => SetLocalizedText(b.GetComponentInChildren<TextMeshProUGUI>(), text);

    public static void SetRawLabel(Button b, string text) => SetRawText(b.GetComponentInChildren<TextMeshProUGUI>(), text);

    /// <summary>A one-line text field on an Image background; the placeholder is translated, the text is not.</summary>
    public static TMP_InputField Input(Transform parent, string placeholder, float size, int characterLimit)
    {
        var bg = Box(parent, Panel2, "Input");
        var area = Fill(Rect("Text Area", bg.rectTransform), 14, 4, 14, 4);
        area.gameObject.AddComponent<RectMask2D>();
        var hint = Label(area, placeholder, size, Muted, TextAlignmentOptions.MidlineLeft, "Placeholder");
        var text = RawLabel(area, "", size, Text, TextAlignmentOptions.MidlineLeft);
        foreach (var t in new[] { hint, text }) { Fill(t.rectTransform); t.enableWordWrapping = false; }
        hint.fontStyle = FontStyles.Italic;
        var input = bg.gameObject.AddComponent<TMP_InputField>();
        input.targetGraphic = bg;
        input.transition = Selectable.Transition.None;
        input.textViewport = area;
        input.textComponent = text;
        input.placeholder = hint;
        input.characterLimit = characterLimit;
        return input;
    }

    // ---------- ranks and badges ----------

    /// <summary>A rank to show; the unknown rank of a hidden rating counts as none.</summary>
    public static bool HasRank(string? rank) => !string.IsNullOrEmpty(rank) && rank != Proto.UnknownRank;

    /// <summary>
    /// Place on the ladder, lower is higher: ranks go by the share of players they hold ("top"
    /// in /api/ranks). A rank without one comes last.
    /// </summary>
    public static int RankIndex(string? rank)
        => RemoteIcons.RankTop(rank) is double top ? (int)System.Math.Round(System.Math.Min(top, 1e6) * 1000) : int.MaxValue;

    public static string RankName(string? rank)
        => string.IsNullOrEmpty(rank) ? "UNRANKED" : rank!.Replace('_', ' ').ToUpperInvariant();

    public static Image RankBadge(Transform parent, string rank, float size)
    {
        var img = Icon(parent, "Rank", size);
        SetRank(img, rank);
        HoverTip.AddRaw(img, () => RankTip(img.GetComponent<RankBadgeTag>()));
        return img;
    }

    public static void SetRank(Image img, string? rank)
    {
        if (img == null) return;
        var tag = img.GetComponent<RankBadgeTag>() ?? img.gameObject.AddComponent<RankBadgeTag>();
        tag.Rank = rank;
        Show(img, RemoteIcons.Rank(rank), 1f);
    }

    /// <summary>Extra line for the rank's tip, such as "1,234 TR"; null for none.</summary>
    public static void SetRankDetail(Image img, string? detail)
    {
        if (img == null) return;
        (img.GetComponent<RankBadgeTag>() ?? img.gameObject.AddComponent<RankBadgeTag>()).Detail = detail;
    }

    static string? RankTip(RankBadgeTag? tag)
    {
        if (tag == null || string.IsNullOrEmpty(tag.Rank)) return null;
        string tip = "<b>" + RankName(tag.Rank) + "</b>";
        if (RemoteIcons.RankTop(tag.Rank) is double top)
            tip += "\nTOP " + top.ToString("0.##", CultureInfo.InvariantCulture) + "%";
        return string.IsNullOrEmpty(tag.Detail) ? tip : tip + "\n" + tag.Detail;
    }

    /// <summary>A worn badge; Proto.TierBadge wears the rank emblem of rank.</summary>
    public static Image WornBadge(Transform parent, long? badgeId, float size, string? rank = null)
    {
        var img = Icon(parent, "Worn", size);
        SetWorn(img, badgeId, rank);
        HoverTip.AddRaw(img, () => WornTip(img.GetComponent<WornBadgeTag>()));
        return img;
    }

    public static void SetWorn(Image img, long? badgeId, string? rank)
    {
        if (img == null) return;
        var tag = img.GetComponent<WornBadgeTag>() ?? img.gameObject.AddComponent<WornBadgeTag>();
        tag.Id = badgeId;
        tag.Rank = rank;
        var sprite = badgeId == Proto.TierBadge ? RemoteIcons.Rank(rank)
            : badgeId.HasValue ? RemoteIcons.Badge(badgeId.Value) : null;
        Show(img, sprite, tag.Alpha);
    }

    static string? WornTip(WornBadgeTag? tag)
    {
        if (tag?.Id == null) return null;
        if (tag.Id == Proto.TierBadge) return "<b>Tier - " + RankName(tag.Rank) + "</b>";
        return RemoteIcons.BadgeInfo(tag.Id.Value) is { } info
            ? "<b>" + info.Name + "</b>" + (string.IsNullOrEmpty(info.Description) ? "" : "\n" + info.Description) : null;
    }

    static Image Icon(Transform parent, string name, float size)
    {
        var img = Box(parent, Color.clear, name, false);
        img.rectTransform.sizeDelta = new Vector2(size, size);
        img.preserveAspect = true;
        return img;
    }

    /// <summary>An icon without its picture (not downloaded yet, or none) stays invisible.</summary>
    static void Show(Image img, Sprite? sprite, float alpha)
    {
        img.sprite = sprite;
        img.color = sprite != null ? new Color(1f, 1f, 1f, alpha) : Color.clear;
    }

    // ---------- names and numbers ----------

    /// <summary>"[TAG]" in the prefix's colour, or sliding through its colours; "" without a prefix.</summary>
    public static string PrefixRich(NamePrefix? prefix)
    {
        string text = (prefix?.Text ?? "").Replace("<", "").Replace(">", "").Trim();
        if (text.Length == 0) return "";
        var colors = (prefix!.Colors ?? new List<string>())
            .Where(c => TryHex(c, out _)).Select(c => "#" + c.Trim().TrimStart('#')).ToList();
        string first = colors.Count > 0 ? colors[0] : "#fdac0d";
        string tag = "[" + text + "]";
        if (colors.Count > 1)
            tag = "<link=\"" + GradientText.LinkPrefix + string.Join("|", colors.ToArray()) + "\">" + tag + "</link>";
        return "<color=" + first + ">" + tag + "</color>";
    }

    public static string PrefixSpace(NamePrefix? prefix)
    {
        string rich = PrefixRich(prefix);
        return rich.Length > 0 ? rich + " " : "";
    }

    public static string Money(long value)
        => (value < 0 ? "-$" : "$") + System.Math.Abs(value).ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>A score as its win condition counts it: kills, scrap items, or ship value.</summary>
    public static string Score(long value, string winCondition)
    {
        switch (winCondition)
        {
            case "kills": return value + (value == 1 ? " KILL" : " KILLS");
            case "count": return value + (value == 1 ? " ITEM" : " ITEMS");
            default: return Money(value);
        }
    }

    public static string Plus(long value, string winCondition)
        => (value < 0 ? "-" : "+") + Score(System.Math.Abs(value), winCondition);

    /// <summary>"A  VS  B": the two players (with prefixes), or the two teams in their colours.</summary>
    public static string MatchVersusTitle(MatchSession m)
    {
        const string vs = "  <color=#ffd34d>VS</color>  ";
        if (m.IsParty && m.TeamMode)
        {
            var (a, b) = m.VersusTeams();
            return TeamSide(a) + vs + TeamSide(b);
        }
        var (p1, p2) = m.IsParty ? m.VersusPlayers() : (m.Me, m.Opponent);
        return PlayerSide(p1) + vs + PlayerSide(p2);
    }

    static string TeamSide(TeamInfo? t) => t == null ? "?"
        : "<color=" + Proto.TeamColorHex(t.Team) + ">"
          + Localization.Text("TEAM " + Proto.TeamName(t.Team).ToUpperInvariant()) + "</color>";

    static string PlayerSide(Profile? p) => PrefixSpace(p?.Prefix) + (p?.Name ?? "?").Replace("<", "").Replace(">", "");
}
