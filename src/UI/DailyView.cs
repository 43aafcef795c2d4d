/*
 * Runs the daily challenge screen. The constructor builds the layout once, and after that three
 * outside calls drive it. Request sends a daily_info message. Set takes the reply and fills the
 * header, your own summary line and both leaderboards. Tick updates the countdown every frame and
 * asks again when the day ends or while the challenge is locked. If the challenge has not been
 * seen yet, Set starts the Reveal coroutine on Core.I.Ui, which spins the moon, event and ban
 * reels in turn, then shows the banned-tool cards and sends daily_seen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using LCF.Game;
using LCF.Net;

namespace LCF.UI;

// The daily challenge screen: today's moon, events and banned tools on slot reels,
// and the first-play and best-score boards.
public class DailyView
{
    const float ReelItem = 56f;                  // item height inside a reel
    /// <summary>
    /// RowBg and Ink share one hex value: RowBg colours plain leaderboard rows, and Ink is the dark
    /// text used on the bright podium badges.
    /// </summary>
    static readonly Color Cream = UiKit.Hex("#ffe3c4"), RowBg = UiKit.Hex("#2a0000"), Ink = UiKit.Hex("#2a0000");

    /// <summary>
    /// _moonNote, _eventsList and _bansList are the text lists under the three reels; Box creates
    /// them and hands them back through its out parameter.
    /// </summary>
    readonly TextMeshProUGUI _day, _ends, _mine, _eventsList, _bansList, _moonNote;
    readonly RectTransform _first, _best;
    readonly TextMeshProUGUI _firstEmpty, _bestEmpty;
    readonly SlotReel _moonReel, _eventReel, _banReel;
    readonly RectTransform _bannedTools;
    /// <summary>
    /// _endsAt stays -1 until Set gives a deadline, and Tick does nothing before then. _nextRefresh
    /// is the earliest realtime at which Tick may call Request again; each Request moves it 10
    /// seconds ahead.
    /// </summary>
    float _endsAt = -1f, _nextRefresh;
    /// <summary>
    /// _waiting is true from sending daily_info until Set runs, so Tick does not stack up repeat
    /// requests. When offline it never becomes true.
    /// </summary>
    bool _locked, _waiting;
    /// <summary>
    /// _reveal holds the running reel coroutine so that a later Set can stop it before anything
    /// else writes to the reels.
    /// </summary>
    Coroutine _reveal;
    public bool Locked => _locked;

    public DailyView(RectTransform root)
    {
        var head = UiKit.At(UiKit.TermBox(root, "DailyHead").rectTransform, 0, 1, 0, -84, 1500, 96);
        _day = UiKit.Label(head, "", 44, Cream);
        UiKit.At(_day.rectTransform, 0, .5f, 32, 0, 700, 60); _day.fontStyle = FontStyles.Bold;
        _ends = UiKit.Label(head, "", 30, UiKit.Gold, TextAlignmentOptions.MidlineRight);
        UiKit.At(_ends.rectTransform, 1, .5f, -32, 0, 760, 50); _ends.characterSpacing = 4;

        _moonReel = Box(root, 0, "MOON", out _moonNote);
        _eventReel = Box(root, 1, "EVENTS", out _eventsList);
        _banReel = Box(root, 2, "BANNED TOOLS", out _bansList);
        // The card grid sits in the same box as the ban reel, over the reel area, and is 456 wide
        // (488 minus 16 of padding on each side). It stays hidden until ShowBannedTools swaps it
        // in for the reel.
        _bannedTools = UiKit.At(UiKit.Rect("BannedTools", _banReel.Root.parent), 0, 1, 16, -42, 488 - 32, 240);
        _bannedTools.gameObject.SetActive(false);
        _mine = UiKit.Label(root, "", 24, Cream);
        UiKit.At(_mine.rectTransform, 0, 1, 32, -512, 1450, 40); _mine.characterSpacing = 3;

        (_first, _firstEmpty) = Board(root, 0, "FIRST PLAY  -  EVERYONE'S FIRST RUN");
        (_best, _bestEmpty) = Board(root, 1, "BEST  -  ANY NUMBER OF RUNS");
    }

    // A bordered slot-reel box with a text list under the reel.
    static SlotReel Box(RectTransform root, int i, string title, out TextMeshProUGUI list)
    {
        // The boxes sit side by side at x = i * 506, so 0, 506 and 1012, all 196 below the top.
        var box = UiKit.At(UiKit.TermBox(root, title).rectTransform, 0, 1, i * (488 + 18), -196, 488, 300);
        var t = UiKit.Label(box, title, 20, UiKit.Muted, TextAlignmentOptions.TopLeft);
        UiKit.At(t.rectTransform, 0, 1, 16, -10, 400, 28); t.characterSpacing = 4;
        var reel = new SlotReel(box, 440, ReelItem, 34);
        UiKit.At(reel.Root, .5f, 1, 0, -42, 440, 168);
        list = UiKit.Label(box, "", 19, Cream, TextAlignmentOptions.TopLeft);
        // The text list sits under the 168-high reel, starting 220 below the box top.
        UiKit.At(list.rectTransform, 0, 1, 18, -220, 488 - 32, 76);
        list.enableWordWrapping = false;
        return reel;
    }

    // Every banned tool as a card with its picture, a ban mark in the corner,
    // its name and a tooltip on hover; up to 4 cards per row.
    void ShowBannedTools(List<string> tools)
    {
        // Hides the previous cards in this frame, before UiKit.Clear removes them.
        for (int c = 0; c < _bannedTools.childCount; c++)
            _bannedTools.GetChild(c).gameObject.SetActive(false);
        UiKit.Clear(_bannedTools);
        // Swaps the reel and its count text for the card grid; Reveal swaps them back before a new
        // roll.
        _banReel.Root.gameObject.SetActive(false);
        _bansList.gameObject.SetActive(false);
        _bannedTools.gameObject.SetActive(true);
        if (tools == null || tools.Count == 0)
        {
            var none = UiKit.Label(_bannedTools, "NONE", 24, UiKit.Muted, TextAlignmentOptions.Center);
            UiKit.Fill(none.rectTransform, 0, 0, 0, 0);
            return;
        }
        // The grid is at most 4 columns wide. For example, 6 tools give cols 4, rows 2, w 114, h
        // min(112, 120) = 112 and 64-pixel pictures; 9 tools give rows 3, h 80 and 44-pixel
        // pictures; a single tool takes the full 456 width.
        int cols = Mathf.Min(4, tools.Count);
        int rows = (tools.Count + cols - 1) / cols;
        float w = 456f / cols;
        float h = Mathf.Min(112f, 240f / rows);
        float iconSize = rows > 2 ? 44 : 64;       // shrink the pict to fit more rows
        for (int i = 0; i < tools.Count; i++)
        {
            string id = tools[i];
            string name = Proto.ToolLabel(id).ToUpperInvariant();
            // Cards fill row by row, so index 5 with 4 columns lands in column 1 of row 1.
            int col = i % cols, row = i / cols;
            var card = UiKit.Box(_bannedTools, Color.clear, "BannedTool", true);
            UiKit.At(card.rectTransform, 0, 1, col * w, -row * h, w - 8, h - 8);
            // The text is built inside the callback, so Localization.Text runs whenever HoverTip
            // calls it, not when the card is made.
            HoverTip.Add(card, () =>
            {
                return string.Format(Localization.Text("BANNED: {0}"), Localization.Text(name));
            });
            var picture = UiKit.Box(card.rectTransform, UiKit.Hex("#2a0000"), "ToolPicture");
            UiKit.At(picture.rectTransform, .5f, 1, 0, 0, iconSize, iconSize);
            var icons = ToolCatalog.Icons(id);
            // For flash the last icon in the list is used, for every other tool the first; an
            // empty list gives null and falls through to the drawn or "?" picture.
            var icon = id == "flash" ? icons.LastOrDefault() : icons.FirstOrDefault();
            if (icon != null)
            {
                var shot = UiKit.Box(picture.rectTransform, new Color(1, 1, 1, .82f), "Icon");
                UiKit.Fill(shot.rectTransform, 3, 3, 3, 3);
                shot.sprite = icon; shot.preserveAspect = true;
            }
            else if (id == "cruiser")
            {
                // No icon: a simple cruiser silhouette.
                var ochre = new Color(.85f, .80f, .74f, .82f);
                var wrap = UiKit.Box(picture.rectTransform, ochre, "CruiserCab");
                // Every cruiser shape is sized as a fraction of iconSize, so the drawing scales
                // with the 44 or 64 pixel picture.
                UiKit.At(wrap.rectTransform, .5f, .5f, 0, iconSize * .12f, iconSize * .52f, iconSize * .3f);
                UiKit.Fill(UiKit.Box(wrap.rectTransform, UiKit.Hex("#2a0000"), "CruiserWindow").rectTransform, 3, 3, 3, 3);
                var chassis = UiKit.Box(picture.rectTransform, ochre, "CruiserBody");
                UiKit.At(chassis.rectTransform, .5f, .5f, 0, -iconSize * .08f, iconSize * .8f, iconSize * .28f);
                foreach (float side in new[] { -1f, 1f })
                {
                    var wheel = UiKit.Box(picture.rectTransform, ochre, "CruiserWheel");
                    UiKit.At(wheel.rectTransform, .5f, .5f, side * iconSize * .25f, -iconSize * .26f, iconSize * .14f, iconSize * .2f);
                }
            }
            else UiKit.Fill(UiKit.Label(picture.rectTransform, "?", 30, UiKit.Muted, TextAlignmentOptions.Center).rectTransform, 0, 0, 0, 0);
            // the ban symbol in the pict corner
            var badge = UiKit.Box(picture.rectTransform, UiKit.Hex("#2a0000"), "BanMark");
            // The badge is anchored at the picture's bottom-right corner and nudged 2 pixels
            // outward.
            UiKit.At(badge.rectTransform, 1, 0, 2, -2, 22, 22);
            // Twelve short bars at 30-degree steps on a radius of 8 form the ring. Each is turned
            // b*30+90 so it lies along the circle: bar 0 sits at (8, 0) and stands upright.
            for (int b = 0; b < 12; b++)
            {
                float a = b * Mathf.PI / 6f;
                UiKit.At(UiKit.Box(badge.rectTransform, UiKit.Bad, "BanRing").rectTransform, .5f, .5f, Mathf.Cos(a) * 8, Mathf.Sin(a) * 8, 5, 2)
                    .localEulerAngles = new Vector3(0, 0, b * 30 + 90);
            }
            UiKit.At(UiKit.Box(badge.rectTransform, UiKit.Bad, "BanSlash").rectTransform, .5f, .5f, 0, 0, 20, 3)
                .localEulerAngles = new Vector3(0, 0, 45);
            var nameLabel = UiKit.Label(card.rectTransform, name, rows > 2 ? 14 : 17, Cream, TextAlignmentOptions.Center, "ToolName");
            // The name sits just under the picture and is 12 narrower than the column.
            UiKit.At(nameLabel.rectTransform, .5f, 1, 0, -iconSize - 4, w - 12, 24);
            nameLabel.enableWordWrapping = false; nameLabel.overflowMode = TextOverflowModes.Ellipsis;
        }
    }

    // A bordered leaderboard box with a scrolling list inside.
    static (RectTransform list, TextMeshProUGUI empty) Board(RectTransform root, int i, string title)
    {
        var box = UiKit.At(UiKit.TermBox(root, title, true).rectTransform, 0, 1, i * (741 + 18), -560, 741, 264);
        var t = UiKit.Label(box, title, 20, UiKit.Muted, TextAlignmentOptions.TopLeft);
        UiKit.At(t.rectTransform, 0, 1, 16, -10, 700, 28); t.characterSpacing = 4;
        // The viewport is inset 44 at the top to leave room for the title, and RectMask2D clips
        // any rows that scroll out of it.
        var viewport = UiKit.Fill(UiKit.Rect("Viewport", box), 12, 44, 12, 10);
        viewport.gameObject.AddComponent<RectMask2D>();
        var content = UiKit.Rect("Content", viewport);
        // Content is pinned to the top and stretches across; VList stacks the rows, and
        // ContentSizeFitter grows its height to fit them so the clamped ScrollRect can scroll
        // vertically.
        content.anchorMin = new Vector2(0, 1); content.anchorMax = new Vector2(1, 1); content.pivot = new Vector2(.5f, 1);
        content.sizeDelta = Vector2.zero;
        UiKit.VList(content, 4, 0);
        content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        var scroll = box.gameObject.AddComponent<ScrollRect>();
        scroll.viewport = viewport; scroll.content = content;
        scroll.horizontal = false; scroll.movementType = ScrollRect.MovementType.Clamped; scroll.scrollSensitivity = 30;
        var empty = UiKit.Label(box, "", 20, UiKit.Muted, TextAlignmentOptions.Center);
        UiKit.At(empty.rectTransform, .5f, .5f, 0, -16, 700, 40);
        return (content, empty);
    }

    /// <summary>
    /// Places 1 to 3 get podium colours. Any other place gives null, which FillBoard turns into a
    /// dark red badge with cream text.
    /// </summary>
    static Color? Podium(int place) => place switch
    {
        3 => UiKit.Hex("#e0904f"), 2 => UiKit.Hex("#d6dbe3"), 1 => UiKit.Orange, _ => null,
    };

    static void FillBoard(RectTransform list, TextMeshProUGUI empty, JArray rows, string me)
    {
        UiKit.Clear(list);
        // A null or empty array shows the empty message. Null also returns before the loop.
        empty.text = rows == null || rows.Count == 0 ? "NO RUNS YET. BE THE FIRST." : "";
        if (rows == null) return;
        foreach (JToken e in rows)
        {
            // A missing place becomes 0, which shows as "#0" with no podium colour.
            int pl = (int?)e["place"] ?? 0;
            string sid = (string)e["steam_id"];
            var mine = sid == me;
            var r = UiKit.Box(list, mine ? UiKit.OrangeDim : RowBg, "Row", true);
            var rr = r.rectTransform; UiKit.Pref(rr, 40, -1);
            var btn = r.gameObject.AddComponent<Button>();
            btn.transition = Selectable.Transition.None;
            // Clicking a row asks for that player's profile, but only when the network is ready
            // and the row has a steam_id.
            btn.onClick.AddListener(() =>
            {
                SoundFx.Click();
                if (Core.I.Net.Ready && !string.IsNullOrEmpty(sid))
                    Core.I.Net.Send(new { t = "get_profile", steam_id = sid });
            });
            // RowTint gets the row's own background and #590001 as its two colours.
            r.gameObject.AddComponent<RowTint>().Init(r, mine ? UiKit.OrangeDim : RowBg, UiKit.Hex("#590001"));
            var pod = Podium(pl);
            var badge = UiKit.Box(rr, pod ?? UiKit.Hex("#590001"), "Place");
            UiKit.At(badge.rectTransform, 0, .5f, 0, 0, 52, 40);
            var pt = UiKit.Label(badge.rectTransform, "#" + pl, 18, pod != null ? Ink : Cream, TextAlignmentOptions.Center);
            UiKit.Fill(pt.rectTransform, 0, 0, 0, 0); pt.fontStyle = FontStyles.Bold;
            var av = SteamAvatar.Create(rr, 30);
            UiKit.At(av.rectTransform, 0, .5f, 62, 0, 30, 30);
            SteamAvatar.Set(av, sid);
            // The name is upper-cased and "?" stands in when it is missing. Your own row gets a
            // smaller localized "YOU" tag in rich text.
            var nt = UiKit.RawLabel(rr, ((string)e["name"] ?? "?").ToUpperInvariant() + (mine ? "  <size=70%><color=#b4500c>" + Localization.Text("YOU") + "</color></size>" : ""), 20, mine ? UiKit.Orange : Cream);
            UiKit.At(nt.rectTransform, 0, .5f, 104, 0, 310, 36); nt.enableWordWrapping = false; nt.overflowMode = TextOverflowModes.Ellipsis;
            int? gv = (int?)e["game_version"];
            // A null, zero or negative game_version shows UNKNOWN.
            var ver = UiKit.Label(rr, gv is > 0 ? "v" + gv : "UNKNOWN", 16, UiKit.Muted, TextAlignmentOptions.MidlineRight);
            UiKit.At(ver.rectTransform, 1, .5f, -208, 0, 90, 36);
            var sc = UiKit.Label(rr, UiKit.Money((long?)e["score"] ?? 0), 22, UiKit.Gold, TextAlignmentOptions.MidlineRight);
            UiKit.At(sc.rectTransform, 1, .5f, -14, 0, 200, 36);
        }
    }

    public void Request()
    {
        // The retry time is set even when offline, so Tick calls Request at most once every 10
        // seconds.
        _nextRefresh = Time.realtimeSinceStartup + 10f;
        // Offline, the header says so and _waiting stays false, which lets Tick keep retrying.
        if (!Core.I.Net.Ready) { _day.text = "DAILY CHALLENGE"; _ends.text = "[ OFFLINE ]"; return; }
        _waiting = true;
        Core.I.Net.Send(new { t = "daily_info" });
    }

    public void Set(JObject m)
    {
        _waiting = false;
        // If the settings are missing, Set stops here: _waiting is already cleared, but nothing
        // else on screen changes.
        var s = m["settings"]?.ToObject<GameSettings>(); if (s == null) return;
        _day.text = "DAILY  " + (string)m["day"] + "  <size=60%><color=#b4500c>UTC</color></size>";
        // ends_in is in seconds and becomes a realtime deadline. When it is missing the deadline
        // is now, so Tick soon shows the "on its way" text and asks again.
        _endsAt = Time.realtimeSinceStartup + ((long?)m["ends_in"] ?? 0);
        _locked = (bool?)m["locked"] ?? false;

        // Your runs and both boards (first play + best).
        var sid = Core.I.Net.Me?.SteamId;
        long? myFirst = (long?)m["my_first"], myBest = (long?)m["my_best"]; int runs = (int?)m["my_runs"] ?? 0, players = (int?)m["players"] ?? 0;
        bool firstUsed = (bool?)m["first_used"] ?? false;
        // Shows your first-run score if there is one, otherwise USED when first_used is set,
        // otherwise "-".
        string first = myFirst is { } f0 ? UiKit.Money(f0) : firstUsed ? "USED <size=70%>(NO LISTED SCORE)</size>" : "-";
        _mine.text = $"YOUR FIRST RUN  <color=#ffd34d>{first}</color>     " +
                     $"BEST  <color=#ffd34d>{(myBest is { } b0 ? UiKit.Money(b0) : "-")}</color>     " +
                     $"RUNS  {runs}     <color=#b4500c>{players} {(players == 1 ? "PLAYER" : "PLAYERS")} TODAY</color>";
        FillBoard(_first, _firstEmpty, m["first"] as JArray, sid);
        FillBoard(_best, _bestEmpty, m["best"] as JArray, sid);

        // A challenge already seen shows its results at once; a fresh one rolls
        // the moon, the events and the bans one after another.
        var events = s.Events ?? new();
        var eventLines = events.Select(e => LocalizedGameText.EventLabel(e.Kind, e.Detail)).ToList();
        var banNames = (s.Banned ?? new()).Select(t => Proto.ToolLabel(t).ToUpperInvariant()).ToList();
        // A missing seen flag counts as seen, so the static results are shown.
        bool freshRoll = !((bool?)m["seen"] ?? true);
        // Any running reveal is stopped on both paths, so two coroutines never drive the same
        // reels.
        if (_reveal != null) Core.I.Ui.StopCoroutine(_reveal);
        _reveal = null;
        if (!freshRoll)
        {
            _moonReel.ShowStatic(s.Moon.ToUpperInvariant());
            // For example, 0 events shows "NO EVENT", 1 shows "1 EVENT" and 3 shows "3 EVENTS".
            _eventReel.ShowStatic(events.Count == 0 ? "NO EVENT" : events.Count == 1 ? "1 EVENT" : $"{events.Count} EVENTS");
            _moonNote.text = $"SEED  {s.Seed}";
            if (events.Count == 0) UiKit.SetLocalizedText(_eventsList, "<color=#b4500c>NOTHING SPECIAL TODAY</color>");
            else UiKit.SetRawText(_eventsList, string.Join("\n", eventLines));
            ShowBannedTools(s.Banned);
        }
        else _reveal = Core.I.Ui.StartCoroutine(Reveal(s, eventLines, banNames));
    }

    /// <summary>
    /// Rolls in a fixed order: moon, then each event, then each ban. Every step waits for the spin
    /// or delay it yields before moving on.
    /// </summary>
    IEnumerator Reveal(GameSettings s, List<string> events, List<string> bans)
    {
        // Blank slate for the roll.
        _moonNote.text = _bansList.text = "";
        UiKit.SetLocalizedText(_eventsList, "");
        _bannedTools.gameObject.SetActive(false);
        _banReel.Root.gameObject.SetActive(true);
        _bansList.gameObject.SetActive(true);
        _eventReel.ShowStatic("?");
        _banReel.ShowStatic("?");

        // Moon: spin through every known moon, then stop on today's.
        var planets = Core.I.Net.Moons ?? new List<string> { s.Moon };
        var spin = planets.Select(x => x.ToUpperInvariant()).ToList();
        yield return _moonReel.Spin(spin, s.Moon.ToUpperInvariant(), 2.6f, 26);
        _moonNote.text = $"SEED  {s.Seed}";
        yield return new WaitForSeconds(.3f);

        // Events: each one rolls in turn.
        var eventPool = new[] { "weather", "indoor_fog", "infestation", "hardcore", "allow_twohanded",
            "no_weight", "sid", "meteor_shower", "booombers", "outside_meta", "no_fire_exit", "darkness", "gold_rush" }
            .Select(k => Proto.EventLabel(k).ToUpperInvariant()).ToList();
        // With no events, "NO EVENT" is added to the pool so the reel can land on it, and the loop
        // below runs zero times.
        if (events.Count == 0)
        {
            eventPool.Add("NO EVENT");
            yield return _eventReel.Spin(eventPool, "NO EVENT");
            UiKit.SetLocalizedText(_eventsList, "<color=#b4500c>NOTHING SPECIAL TODAY</color>");
        }
        var shown = new List<string>();
        foreach (string e in events)
        {
            yield return _eventReel.Spin(eventPool, e);
            SoundFx.EventAlarm();
            // The event list grows by one line as each event lands.
            shown.Add(e); UiKit.SetRawText(_eventsList, string.Join("\n", shown));
            yield return new WaitForSeconds(.25f);
        }

        // Bans roll last, one at a time.
        var toolPool = Proto.Tools.Select(t => Proto.ToolLabel(t).ToUpperInvariant()).ToList();
        var banned = new List<string>();
        foreach (string x in bans)
        {
            yield return _banReel.Spin(toolPool, x, 1.3f, wheels: 12);
            SoundFx.Slam();
            // The text under the ban reel shows a running count instead of names.
            banned.Add(x); _bansList.text = $"{banned.Count} BANNED";
            yield return new WaitForSeconds(.2f);
        }
        // Finish on the banned-tools board.
        ShowBannedTools(s.Banned);
        // Reports the reveal as watched, but only when connected.
        if (Core.I.Net.Ready) Core.I.Net.Send(new { t = "daily_seen" });
        // Cleared at the end so a later Set has nothing to stop.
        _reveal = null;
    }

    public void Tick()
    {
        if (_endsAt < 0) return;
        float now = Time.realtimeSinceStartup;
        // Rounding up means 0.2 seconds left still reads 00:00:01. For example, 3725 seconds gives
        // 01:02:05.
        int left = Mathf.CeilToInt(_endsAt - now);
        if (left > 0)
        {
            int h = left / 3600, mi = left / 60 % 60, s = left % 60;
            _ends.text = _locked ? "NEW CHALLENGE OPENS AT 00:01 UTC" : $"ENDS IN  {h:00}:{mi:00}:{s:00}";
            // While locked, the screen asks again every 10 seconds once no reply is pending.
            if (_locked && now > _nextRefresh && !_waiting) Request();  // flip at the new day
        }
        else
        {
            // Once the deadline passes, the screen asks again every 10 seconds until Set brings a
            // new deadline.
            _ends.text = "A NEW CHALLENGE IS ON ITS WAY";
            if (now > _nextRefresh && !_waiting) Request();
        }
    }
}
