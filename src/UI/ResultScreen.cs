/*
 * Builds and animates the end-of-match screen under Root: a dim and a flash, the verdict title, a
 * reason line, a tallied score with any perfect bonus, a rating walk with any rank change, and
 * finally an unlocked Continue button. Play stops any running sequence and its looping coroutines,
 * clears Root, and starts Run on the Ui host. For a ranked or quick match against a non-bot
 * opponent, Run also adds a Rematch button and a ChatPanel. SetRematch, AddChat and Tick feed
 * these from outside and do nothing while Root is inactive. ToggleRematch and OnContinue report
 * the rematch choice through Core.I.Net.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LCF.Net;
using UnityEngine;
using UnityEngine.UI;

namespace LCF.UI;

public class ResultScreen
{
    public readonly RectTransform Root;
    readonly Ui _ui;
    public ResultScreen(RectTransform root, Ui ui) { Root = root; _ui = ui; }

    /// <summary>
    /// _routine is the Run sequence. _loops holds coroutines that never finish on their own (ray
    /// spin, title pulse, FadeWith), so they must be stopped explicitly.
    /// </summary>
    Coroutine _routine;
    readonly List<Coroutine> _loops = new();
    ChatPanel _chat;
    Button _rematch;
    Game.MatchSession _m;
    /// <summary>
    /// Local opt-in, opponent opt-in, and whether the rematch has fallen through; Run resets all
    /// three on every play.
    /// </summary>
    bool _wantRematch, _oppRematch, _rematchGone;

    public void Play(Game.MatchSession m)
    {
        // Old loops and the old Run are stopped before Root is cleared, so a previous sequence
        // cannot keep building into the new screen.
        foreach (var c in _loops) if (c != null) _ui.StopCoroutine(c);
        _loops.Clear();
        if (_routine != null) _ui.StopCoroutine(_routine);
        UiKit.Clear(Root);
        _routine = _ui.StartCoroutine(Run(m));
    }

    /// <summary>
    /// Turns the server's reason code into text from the local player's side, with won flipping the
    /// wording. Unknown codes are shown as they are and null becomes empty. A draw passes won =
    /// false, so a two-sided reason reads as the losing side.
    /// </summary>
    static string ReasonText(string reason, bool won) => reason switch
    {
        "score" => "Highest ship value wins",
        "eliminated" => won ? "Opponent ran out of lives" : "You ran out of lives",
        "speedrun" => won ? "You reached the target first" : "Opponent reached the target first",
        "forfeit" => won ? "Opponent forfeited" : "You forfeited",
        "disconnected" => won ? "Opponent disconnected - you win by default" : "You disconnected",
        "failed to load" => won ? "Opponent failed to load" : "You failed to load",
        "integrity" => won ? "Opponent's client failed the mod check" : "Your client failed the mod check",
        "cheating" => won ? "Opponent's game broke the match rules" : "Your game broke the match rules",
        "timeout" => "Time limit reached",
        "tiebreak" => "Equal ship value - decided by respawns left x 20 + health",
        "finish time" => "Equal ship value and health - the first to leave the moon wins",
        "banned" => won ? "Opponent was banned" : "You were banned",
        _ => reason ?? ""
    };

    // Keeps `follow` hidden and locked until `lead` becomes interactable.
    static IEnumerator FadeWith(CanvasGroup lead, CanvasGroup follow)
    {
        // Follow is hidden and locked at once. If lead is destroyed, the loop ends and follow is
        // shown as long as it still exists.
        follow.alpha = 0f;
        follow.interactable = false;
        while (lead != null && follow != null && !lead.interactable) yield return null;
        if (follow == null) yield break;
        follow.alpha = 1f;
        follow.interactable = true;
    }

    void ToggleRematch()
    {
        // Clicks are ignored once the rematch is gone, even though the button is also made
        // non-interactable.
        if (_rematchGone) return;
        SoundFx.Lock();
        // Flips the local choice and sends the new state; a later SetRematch from the server can
        // overwrite it.
        _wantRematch = !_wantRematch;
        Core.I.Net.Send(new { t = "rematch", on = _wantRematch });
        RefreshRematch();
    }

    void RefreshRematch()
    {
        if (_rematch == null) return;
        // Label precedence: unavailable, then waiting on the opponent, then opponent already in,
        // then plain. Selected highlights the button when either side has opted in.
        var name = _m?.Opponent?.Name ?? "opponent";
        _rematch.interactable = !_rematchGone;
        UiKit.SetLabel(_rematch, _rematchGone ? "[Rematch unavailable]"
            : _wantRematch ? $"[Waiting for {name}...]" : _oppRematch ? $"[Rematch - {name} is in!]" : "[Rematch]");
        UiKit.Lc(_rematch).Selected = _wantRematch || _oppRematch;
    }

    // `you`/`opponent` = who wants a rematch, `available` = whether one can still happen.
    // Posts a chat line when the opponent opts in or the rematch falls through.
    public void SetRematch(bool you, bool opponent, bool available)
    {
        // Does nothing before Run has built a rematch button or while the screen is hidden.
        if (_rematch == null || !Root.gameObject.activeSelf) return;
        // Chat lines are posted only when a flag changes (opponent false to true, or available to
        // gone), so repeated updates do not repeat them.
        if (opponent && !_oppRematch) _chat?.Add(null, _m?.Opponent?.Name + " wants a rematch.");
        if (!available && !_rematchGone) _chat?.Add(null, "The rematch is no longer available.");
        // Once unavailable, both wish flags are cleared whatever the server sent.
        _wantRematch = available && you;
        _oppRematch = available && opponent;
        _rematchGone = !available;
        RefreshRematch();
    }

    public bool AddChat(string name, string text, string prefix = null)
    {
        // Returns false when there is no chat panel (no rematch-capable opponent) or the screen is
        // hidden, so the caller knows the line was not shown.
        if (_chat == null || !Root.gameObject.activeSelf) return false;
        _chat.Add(name, text, prefix: prefix);
        return true;
    }

    public void Tick() { if (Root.gameObject.activeSelf) _chat?.Tick(); }

    void OnContinue()
    {
        // Withdraws any opt-in by sending on = false unless the rematch is already gone; this is
        // sent even if the player never opted in.
        if (_rematch != null && !_rematchGone) Core.I.Net.Send(new { t = "rematch", on = false });
        foreach (var c in _loops) if (c != null) _ui.StopCoroutine(c);
        _loops.Clear();
        SoundFx.Click();
        // Inside a game the director leaves to the menu; otherwise the match is cleared and the
        // lobby shown.
        if (Game.GameDirector.InGame) { Core.I.Director.LeaveToMenu(); return; }
        Core.I.Match = null;
        _ui.ShowLobby();
    }

    /// <summary>
    /// Palette for confetti bits, one colour picked uniformly per bit.
    /// </summary>
    static readonly Color[] ConfettiColors =
    {
        UiKit.Hex("#ffd34d"), UiKit.Hex("#ff7a1a"), UiKit.Hex("#3ddc84"),
        UiKit.Hex("#4f8cff"), UiKit.Hex("#ff45ff"), Color.white,
    };

    IEnumerator Run(Game.MatchSession m)
    {
        // Any result other than "win" or "draw" is treated as a loss, and the accent colour
        // follows the same three-way split.
        var won = m.Result.Result == "win";
        var draw = m.Result.Result == "draw";
        var accent = won ? UiKit.Gold : draw ? UiKit.Blue : UiKit.Bad;

        var dim = UiKit.Box(Root, new Color(0f, 0f, 0f, 0f), "Dim", true);
        UiKit.Fill(dim.rectTransform);
        // The dim is fully opaque over the MainMenu scene and 0.82 elsewhere, so the game scene
        // still shows faintly behind it.
        var dimTo = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "MainMenu" ? 1f : 0.82f;

        var stage = UiKit.Fill(UiKit.Rect("Stage", Root));

        // Victory read: a slow-turning beam behind the title, and the whole set lands as a punch.
        RectTransform rays = null;
        // 16 beams at 22.5° steps cover the full 360°. Bottom pivots make them fan out from one
        // centre. They start at zero scale until SpinRays grows them.
        if (won)
        {
            rays = UiKit.At(UiKit.Rect("Rays", stage), 0.5f, 0.62f, 0, 0, 10, 10);
            for (var i = 0; i < 16; i++)
            {
                var r = UiKit.Box(rays, new Color(1f, 0.85f, 0.3f, 0.08f), "Ray", false);
                r.rectTransform.pivot = new Vector2(0.5f, 0f);
                r.rectTransform.sizeDelta = new Vector2(70, 1300);
                r.rectTransform.localRotation = Quaternion.Euler(0, 0, i * 22.5f);
            }
            rays.localScale = Vector3.zero;
        }

        var title = UiKit.Label(stage, won ? "VICTORY" : draw ? "DRAW" : "DEFEAT", 190, accent);
        UiKit.At(title.rectTransform, 0.5f, 0.62f, 0, 0, 1600, 240);
        title.fontStyle = TMPro.FontStyles.Bold | TMPro.FontStyles.Italic;
        title.enableWordWrapping = false;
        title.characterSpacing = 6;
        // Zero scale keeps the title invisible until the slam tween scales it in.
        title.transform.localScale = Vector3.zero;

        var reason = UiKit.Label(stage, ReasonText(m.Result.Reason, won), 34, UiKit.Muted);
        UiKit.At(reason.rectTransform, 0.5f, 0.62f, 0, -150, 1400, 50);
        var reasonG = UiKit.Group(reason); reasonG.alpha = 0f;

        var scores = UiKit.RawLabel(stage, "", 52);
        UiKit.At(scores.rectTransform, 0.5f, 0.42f, 0, 0, 1600, 80);
        scores.enableWordWrapping = false;

        var deaths = UiKit.Label(stage, $"Deaths  {m.Result.YourDeaths}/{m.Lives}  -  {m.Result.OpponentDeaths}/{m.Lives}", 28, UiKit.Muted);
        UiKit.At(deaths.rectTransform, 0.5f, 0.42f, 0, -62, 1200, 40);

        var table = UiKit.Group(scores);
        table.alpha = 0f;
        UiKit.Group(deaths).alpha = 0f;

        // Rating reveal
        RectTransform rating = null;
        TMPro.TextMeshProUGUI trText = null, deltaText = null;
        Image badge = null;
        // The rating panel is built hidden only when rating data exists. The unranked note appears
        // only when there is no rating and the kind is not "ranked", so a ranked match without
        // rating data shows neither.
        if (m.Result.Rating != null)
        {
            rating = UiKit.At(UiKit.Box(stage, UiKit.Window, "Rating", false).rectTransform, 0.5f, 0.24f, 0, 0, 900, 150);
            UiKit.Frame(rating, UiKit.WindowEdge);
            badge = UiKit.RankBadge(rating, m.Result.Rating.DisplayRankBefore, 90);
            UiKit.At(badge.rectTransform, 0f, 0.5f, 40, 0, 112, 90);
            trText = UiKit.Label(rating, m.Result.Rating.TrText(0), 50, UiKit.Text, TMPro.TextAlignmentOptions.MidlineLeft);
            UiKit.At(trText.rectTransform, 0f, 0.5f, 180, 18, 520, 70);
            trText.fontStyle = TMPro.FontStyles.Bold;
            deltaText = UiKit.Label(rating, "", 34, won ? UiKit.Good : UiKit.Bad, TMPro.TextAlignmentOptions.MidlineLeft);
            UiKit.At(deltaText.rectTransform, 0f, 0.5f, 182, -38, 520, 46);
            UiKit.At(UiKit.Label(rating, m.Result.Rating.GlickoText, 22, UiKit.Muted, TMPro.TextAlignmentOptions.MidlineRight).rectTransform, 1f, 0f, -24, 14, 300, 36);
            UiKit.Group(rating).alpha = 0f;
        }
        else if (m.Kind != "ranked")
        {
            UiKit.At(UiKit.Label(stage, "Unranked match - rating unchanged", 26, UiKit.Muted).rectTransform, 0.5f, 0.24f, 0, 0, 1000, 40);
        }

        var cont = UiKit.Btn(stage, Game.GameDirector.InGame ? "[Return to menu]" : "[Continue]", OnContinue, UiKit.Accent, 32);
        var contG = UiKit.Group(cont.transform);
        contG.alpha = 0f;
        contG.interactable = false;    // stays locked through the animation

        // _chat and _rematch stay null unless the rematch branch below creates them, which makes
        // SetRematch and AddChat no-ops otherwise.
        _m = m; _wantRematch = _oppRematch = _rematchGone = false; _chat = null; _rematch = null;

        // Both buttons sit on one row when the chat panel's up; Continue slides left to make room.
        var withRematch = (m.Kind == "ranked" || m.Kind == "quick") && m.Opponent != null && (m.Opponent.SteamId ?? "").Length > 0 && !m.Opponent.SteamId.StartsWith("bot:");
        UiKit.At(cont.GetComponent<RectTransform>(), 0.5f, 0.08f, withRematch ? -230 : 0, 0, 420, 84);
        if (withRematch)
        {
            // The rematch button stays hidden until Continue unlocks.
            _rematch = UiKit.Btn(stage, "[Rematch]", ToggleRematch, UiKit.Accent, 32);
            UiKit.At(_rematch.GetComponent<RectTransform>(), 0.5f, 0.08f, 230, 0, 420, 84);
            _rematch.transform.SetParent(cont.transform.parent, false);
            var rematchG = UiKit.Group(_rematch.transform);
            // Tracked in _loops so that Play and OnContinue stop it along with the other loops.
            _loops.Add(_ui.StartCoroutine(FadeWith(contG, rematchG)));
            // The send callback transmits the chat text and echoes it locally under our own name,
            // or "You" if that is unknown.
            _chat = new ChatPanel(Root, text => { Core.I.Net.Send(new { t = "chat", text }); _chat.Add(Core.I.Net.Me?.Name ?? "You", text, true, UiKit.PrefixSpace(Core.I.Net.Me?.Prefix)); }, $"Chat with {m.Opponent.Name}.", 430, 250, 7);
            RefreshRematch();   // seeds the label
        }

        // Full-screen flash (white for a win, red for a loss) that decays over ~half a second.
        var flash = UiKit.Box(Root, won ? Color.white : new Color(1f, 0.1f, 0.1f), "Flash", false);
        UiKit.Fill(flash.rectTransform);
        // Over 0.5s the flash alpha falls from 0.9 (win) or 0.55 to zero while the dim rises to
        // dimTo. The flash object is left in place at alpha 0.
        yield return Tween.Run(0.5f, k =>
        {
            flash.color = new Color(flash.color.r, flash.color.g, flash.color.b, (1f - k) * (won ? 0.9f : 0.55f));
            dim.color = new Color(0, 0, 0, dimTo * k);
        });

        // Title hit with an overshoot, plus the verdict sting.
        SoundFx.Slam();
        if (won) SoundFx.Victory(); else if (!draw) SoundFx.Defeat();
        // A win shrinks the title from 3.2 to 1 with OutBack; a loss or a draw grows it from 0.2
        // to 1 with OutElastic. LerpUnclamped lets the easing overshoot past 1.
        yield return Tween.Run(0.45f, k => title.transform.localScale = Vector3.one * Mathf.LerpUnclamped(won ? 3.2f : 0.2f, 1f, won ? Ease.OutBack(k) : Ease.OutElastic(k)));

        if (won)
        {
            Burst(stage, 160);
            _loops.Add(_ui.StartCoroutine(SpinRays(rays)));
            _loops.Add(_ui.StartCoroutine(Pulse(title.transform, 0.035f)));
        }
        else if (!draw)
        {
            // Only a loss shakes the stage; a draw gets neither the shake nor a pulse.
            yield return Shake(stage, 0.5f, 24);
            _loops.Add(_ui.StartCoroutine(Pulse(title.transform, 0.015f)));
        }

        yield return Tween.Fade(reasonG, 0f, 1f, 0.3f);

        // The headline number counts up like it's being tallied.
        var yourBase = m.Result.YourScore - m.Result.YourPerfect;
        var opponentBase = m.Result.OpponentScore - m.Result.OpponentPerfect;
        var mode = m.Settings?.WinCondition ?? "value";
        // A bonus of −1 means "omit"; the callers pass −1 whenever a side has no positive perfect
        // bonus.
        string sidePerfect(long v, long bonus) => UiKit.Score(v, mode) + (bonus >= 0 ? $"<size=60%><color=#ffd34d> ({UiKit.Plus(bonus, mode)})</color></size>" : "");
        string scoreLine(long a, long b, long ab = -1, long bb = -1)
            => $"<color=#ffb27a>{m.Me?.Name}</color>  {sidePerfect(a, ab)}   <color=#8b93a7>vs</color>   {sidePerfect(b, bb)}  <color=#ff4d4d>{m.Opponent?.Name}</color>";
        table.alpha = 1f;
        UiKit.Group(deaths).alpha = 1f;
        SoundFx.Scan();
        SoundFx.ScrapStart();
        yield return Tween.Run(1.1f, k =>
        {
            // Each frame the values are truncated to long, so the line after the tween sets the
            // exact final values.
            long a = (long)(yourBase * k), b = (long)(opponentBase * k);
            SoundFx.ScrapAdd(a + b);
            scores.text = scoreLine(a, b);
        }, Ease.OutCubic);
        scores.text = scoreLine(yourBase, opponentBase);
        SoundFx.ScrapDone(yourBase + opponentBase);

        // Perfect-value bonus, stamped on as its own number.
        if (m.Result.YourPerfect > 0 || m.Result.OpponentPerfect > 0)
        {
            yield return new WaitForSeconds(0.3f);
            // The stamp is centred when both sides scored perfect, −330 (your side) when only you
            // did, and +330 (opponent side) otherwise.
            var sideP = m.Result.YourPerfect > 0 && m.Result.OpponentPerfect > 0 ? 0f : m.Result.YourPerfect > 0 ? -330f : 330f;
            var stamp = UiKit.Label(stage, "PERFECT!", 46, UiKit.Hex("#ffd34d"), TMPro.TextAlignmentOptions.Center);
            UiKit.At(stamp.rectTransform, 0.5f, 0.42f, sideP, 74, 600, 60);
            stamp.fontStyle = TMPro.FontStyles.Bold;
            stamp.enableWordWrapping = false; stamp.overflowMode = TMPro.TextOverflowModes.Overflow;
            stamp.transform.localRotation = Quaternion.Euler(0, 0, 4);
            SoundFx.Reveal();
            yield return Tween.Run(0.3f, k => stamp.transform.localScale = Vector3.one * Mathf.LerpUnclamped(2.4f, 1f, Ease.OutBack(k)));
            SoundFx.ScrapStart();
            yield return Tween.Run(0.7f, k =>
            {
                long a = (long)(m.Result.YourPerfect * k), b = (long)(m.Result.OpponentPerfect * k);
                SoundFx.ScrapAdd(a + b);
                scores.text = scoreLine(yourBase, opponentBase, m.Result.YourPerfect > 0 ? a : -1, m.Result.OpponentPerfect > 0 ? b : -1);
            }, Ease.OutCubic);
            scores.text = scoreLine(yourBase, opponentBase, m.Result.YourPerfect > 0 ? m.Result.YourPerfect : -1, m.Result.OpponentPerfect > 0 ? m.Result.OpponentPerfect : -1);
            SoundFx.ScrapDone(m.Result.YourPerfect + m.Result.OpponentPerfect);
            yield return new WaitForSeconds(0.45f);
            // After the bonus, the line switches to the server totals with a small 1.12 to 1 bump.
            scores.text = scoreLine(m.Result.YourScore, m.Result.OpponentScore);
            yield return Tween.Run(0.25f, k => scores.transform.localScale = Vector3.one * Mathf.LerpUnclamped(1.12f, 1f, Ease.OutBack(k)));
        }

        // Rating walk: the number counts to its new value, then the rank badge updates.
        if (m.Result.Rating != null)
        {
            var rc = m.Result.Rating;
            yield return Tween.Fade(UiKit.Group(rating), 0f, 1f, 0.3f);
            deltaText.text = "";
            yield return Tween.Run(1.4f, k =>
            {
                trText.text = rc.TrText(k);
                deltaText.text = rc.DeltaText(k);
                // A tick sounds every fourth frame, rising in pitch from 1.1 to 1.6, and none
                // plays at k = 1.
                if (Time.frameCount % 4 == 0 && k < 1f) SoundFx.Tick(1.1f + k * 0.5f);
            }, Ease.OutCubic);
            UiKit.SetRank(badge, rc.DisplayRankAfter);
            // The banner appears only when the rating is visible both before and after and the
            // rank actually changed.
            if (!rc.RatingHiddenBefore && !rc.RatingHiddenAfter && rc.RankAfter != rc.RankBefore)
            {
                // A smaller RankIndex counts as a higher rank, so a falling index is a rank up.
                var up = UiKit.RankIndex(rc.RankAfter) < UiKit.RankIndex(rc.RankBefore);
                var banner = UiKit.Label(rating, up ? "RANK UP!" : "RANK DOWN", 30, up ? UiKit.Gold : UiKit.Bad, TMPro.TextAlignmentOptions.Center);
                UiKit.At(banner.rectTransform, 0f, 1f, 40, 36, 300, 40);
                banner.fontStyle = TMPro.FontStyles.Bold;
                if (up) SoundFx.RankUp(); else SoundFx.Slam();
                var bt = badge.transform;
                yield return Tween.Run(0.5f, k => bt.localScale = Vector3.one * Mathf.LerpUnclamped(1.8f, 1f, Ease.OutElastic(k)));
                // Confetti bursts from the rating panel, converted into the stage's local space.
                if (up) Burst(stage, 60, stage.InverseTransformPoint(rating.position));
            }
        }

        // Continue fades in and unlocks once everything else has played out.
        yield return Tween.Fade(contG, 0f, 1f, 0.3f);
        // Making Continue interactable also releases FadeWith, which then reveals the Rematch
        // button.
        contG.interactable = true;
    }

    // ---- little set-pieces ------------------------------------------------

    static IEnumerator SpinRays(RectTransform rays)
    {
        // The rays grow with OutBack over 0.6s, then turn 12°/s on unscaled time until destroyed.
        yield return Tween.Run(0.6f, k => rays.localScale = Vector3.one * Ease.OutBack(k));
        while (rays != null) { rays.Rotate(0, 0, 12 * Time.unscaledDeltaTime); yield return null; }
    }

    static IEnumerator Pulse(Transform t, float amount)
    {
        float time = 0;
        while (t != null)
        {
            time += Time.unscaledDeltaTime;
            // Scale oscillates between 1−amount and 1+amount; sin(5t) gives a period of about
            // 1.26s.
            t.localScale = Vector3.one * (1 + amount * Mathf.Sin(time * 5));
            yield return null;
        }
    }

    IEnumerator Shake(RectTransform rt, float duration, float strength)
    {
        yield return Tween.Run(duration, k =>
        {
            // Amplitude decays linearly from strength to 0, and the stage snaps back to zero
            // afterwards.
            var a = (1 - k) * strength;
            rt.anchoredPosition = new Vector2(UnityEngine.Random.Range(-a, a), UnityEngine.Random.Range(-a, a));
        });
        rt.anchoredPosition = Vector2.zero;
    }

    /// <summary>
    /// Confetti is not tracked in _loops; it ends by itself or when its layer is destroyed. The
    /// default origin (0,160) is measured from the centre of the layer.
    /// </summary>
    void Burst(RectTransform parent, int count, Vector2? origin = null)
        => _ui.StartCoroutine(Confetti(parent, count, origin ?? new Vector2(0, 160)));

    // Each bit carries its own per-frame velocity: a random burst that gravity pulls back down,
    // spinning, fading out as it falls.
    static IEnumerator Confetti(RectTransform parent, int count, Vector2 origin)
    {
        var bits = new List<(RectTransform rt, Image img, Vector2 vel, float spin)>();
        var layer = UiKit.Fill(UiKit.Rect("Confetti", parent));

        for (var i = 0; i < count; i++)
        {
            var img = UiKit.Box(layer, ConfettiColors[UnityEngine.Random.Range(0, ConfettiColors.Length)], "Bit", false);
            var rt = img.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(UnityEngine.Random.Range(10f, 22f), UnityEngine.Random.Range(6f, 14f));
            rt.anchoredPosition = origin;
            var a = UnityEngine.Random.Range(0f, Mathf.PI * 2);
            var speed = UnityEngine.Random.Range(500f, 1500f);
            // The y factor sin·0.8+0.6 lies in [−0.2, 1.4], biasing launches upward. Speed is 500
            // to 1500, and spin is ±720°/s.
            bits.Add((rt, img, new Vector2(Mathf.Cos(a), Mathf.Sin(a) * 0.8f + 0.6f) * speed, UnityEngine.Random.Range(-720f, 720f)));
        }

        var t = 0f;
        const float life = 3.2f;
        while (t < life && layer != null)
        {
            var dt = Time.unscaledDeltaTime;
            t += dt;
            for (var i = 0; i < bits.Count; i++)
            {
                var b = bits[i];
                // Gravity is 1800 units/s² and drag multiplies velocity by 1−0.9·dt; at 60 fps
                // that is about 0.985 per frame.
                b.vel.y -= 1800f * dt;
                b.vel *= 1f - 0.9f * dt;
                b.rt.anchoredPosition += b.vel * dt;
                b.rt.Rotate(0, 0, b.spin * dt);
                // Alpha stays full until one second before life ends, then fades linearly from
                // 2.2s to 3.2s.
                var c = b.img.color; c.a = Mathf.Clamp01((life - t) / 1f);
                b.img.color = c;
                // The tuple is a value copy, so the updated velocity must be written back.
                bits[i] = b;
            }
            yield return null;
        }
        // The layer is destroyed after its life unless Root was already cleared.
        if (layer != null) UnityEngine.Object.Destroy(layer.gameObject);
    }
}
