/*
 * Runs the three-round augment pick screen: a newer offer is queued as pending and shown on a
 * later frame once its show time has passed, and three cards are dealt into a fan. A click or a
 * 1/2/3 key sends a pick to the network. The card only flies into the chosen-augments tray after
 * the confirmation comes back through Picked. Tick must be called every frame: it shows queued
 * offers, keeps the cursor free and the player's look, move and chat flags held, eases cards
 * toward their hover pose, and animates the tray's reveal, idle fade and inspect highlight.
 * HoldInput and ReleaseInput bracket the time the screen owns input. Reset and ClearChoice tear
 * the state down when the match changes or ends.
 */
using System.IO;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using LCF.Game;
using LCF.Net;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace LCF.UI;

public sealed class AugmentScreen
{
    /// <summary>
    /// One dealt card; Hit is a separate transparent pad in the fan, not a child of Root, so the
    /// card's rotation and scale never move its click area.
    /// </summary>
    private sealed class Card
    {
        public RectTransform Root, Hit;
        public CanvasGroup Group;
        public Image Face;
        public Button Button;
        /// <summary>
        /// Resting position in the fan, used as the target for deal and hover easing.
        /// </summary>
        public Vector2 Home;
        public float Angle;
        public string Id;
    }

    private readonly Ui _ui;
    private readonly RectTransform _root;
    private readonly RectTransform _fan;
    private readonly RectTransform _tray;
    private readonly CanvasGroup _group;
    private readonly CanvasGroup _trayGroup;
    private readonly Image _dim;
    private readonly TextMeshProUGUI _name;
    private readonly TextMeshProUGUI _description;
    private readonly TextMeshProUGUI _step;
    private readonly TextMeshProUGUI _hint;
    private readonly List<Card> _cards = new();
    private readonly Dictionary<string, Sprite> _icons = new();
    /// <summary>
    /// _offer is the offer on screen; _pending is a newer offer waiting for its show time or for
    /// the current animation to end.
    /// </summary>
    private AugmentOffer _offer, _pending;
    private string _matchId;
    /// <summary>
    /// Server-confirmed picks for this match, replaced wholesale by each Picked message; its count
    /// says how many rounds are done.
    /// </summary>
    private List<string> _selected = new();
    private List<string> _traySelection;
    private string _trayMatchId;
    private readonly List<Image> _trayBackgrounds = new();
    private bool _trayWasInspecting;
    /// <summary>
    /// Inspect blend eases from _trayInspectFrom toward 0 or 1, starting at _trayInspectAt,
    /// whenever the quick-menu inspect state flips.
    /// </summary>
    private float _trayInspectBlend, _trayInspectFrom, _trayInspectAt;
    /// <summary>
    /// _trayShownAt restarts the reveal and the later idle fade; _trayRevealFrom is the alpha the
    /// reveal starts from.
    /// </summary>
    private float _trayShownAt, _trayIdleAlpha = 1f, _trayRevealFrom = 1f;
    private int _traySeenCount;
    /// <summary>
    /// Index of the focused card, or -1 for none.
    /// </summary>
    private int _hover = -1;
    /// <summary>
    /// _until is the pick deadline and _showAt the earliest show time, both on the real-time clock,
    /// so they are unaffected by time scale.
    /// </summary>
    private float _until, _showAt;
    /// <summary>
    /// _busy blocks input and re-showing during deal or collect animations; _submitted blocks
    /// further picks until a confirmation arrives.
    /// </summary>
    private bool _busy, _submitted, _inputHeld;
    private Coroutine _animation;
    private PlayerControllerB _inputPlayer;
    /// <summary>
    /// Player and cursor state captured by HoldInput, restored by ReleaseInput.
    /// </summary>
    private bool _oldLook, _oldMove, _oldTyping, _oldCursor;
    private CursorLockMode _oldLock;
    public bool Visible => _root.gameObject.activeSelf;

    public AugmentScreen(RectTransform root, Ui ui)
    {
        _root = root;
        _ui = ui;
        _group = UiKit.Group(root);
        _dim = UiKit.Box(root, new Color(0f, 0f, 0f, .58f), "Dim", true);
        UiKit.Fill(_dim.rectTransform, 0, 0, 0, 0);
        _step = UiKit.Label(root, "AUGMENT", 22f, UiKit.Gold,
            TextAlignmentOptions.Center, "Label");
        _step.characterSpacing = 5f;
        UiKit.At(_step.rectTransform, .5f, .5f, 0, 365, 1100, 35);
        _name = UiKit.Label(root, "Choose an augment", 54f,
            UiKit.Hex("#fff1db"), TextAlignmentOptions.Center, "Label");
        _name.fontStyle = FontStyles.Bold;
        UiKit.At(_name.rectTransform, .5f, .5f, 0, 295, 1300, 76);
        _description = UiKit.Label(root,
            "Hover a card for its full effect.", 25f,
            UiKit.Hex("#f1c6a3"), TextAlignmentOptions.Center, "Label");
        UiKit.At(_description.rectTransform, .5f, .5f, 0, 202, 1100, 100);
        _fan = UiKit.Fill(UiKit.Rect("Cards", root), 0, 0, 0, 0);
        // The tray is parented to the screen's parent rather than the screen root, so it stays up
        // after the pick screen is hidden.
        _tray = UiKit.At(UiKit.Rect("ChosenAugments", root.parent),
            1f, 0f, -32f, 28f, 660f, 80f);
        _trayGroup = UiKit.Group(_tray);
        _trayGroup.blocksRaycasts = _trayGroup.interactable = false;
        _tray.gameObject.SetActive(false);
        _hint = UiKit.Label(root,
            "CLICK A CARD OR PRESS 1 / 2 / 3  ·  THE GAME CONTINUES",
            17f, UiKit.Hex("#e8b76d"), TextAlignmentOptions.Center,
            "Label");
        UiKit.At(_hint.rectTransform, .5f, 1f, 0, -38, 1300, 30);
        root.gameObject.SetActive(false);
    }

    /// <summary>
    /// Queues an offer without showing it; Tick calls ShowPending later. Offers for another match,
    /// for spectators, or without exactly three choices are dropped.
    /// </summary>
    public void Offer(AugmentOffer offer)
    {
        MatchSession match = Core.I?.Match;
        if (offer == null || match == null || match.IsSpectator
            || match.MatchId != offer.MatchId
            || offer.Choices?.Count != 3)
        {
            return;
        }

        // A new match id wipes all earlier state before the id is recorded.
        if (_matchId != offer.MatchId)
        {
            Reset();
            _matchId = offer.MatchId;
        }

        // Drops stale rounds: with two confirmed picks, an offer for round 1 is rejected, as is
        // any round not newer than the one on screen.
        if (offer.Round < _selected.Count || (_offer != null
            && offer.Round <= _offer.Round))
        {
            return;
        }

        // A later qualifying offer simply replaces an earlier unshown one.
        _pending = offer;
        AugmentRules.BeginSelectionProtection(offer.MatchId,
            Mathf.Max(0, offer.TimeoutMs) / 1000f);
        // The deadline counts from arrival, not from display; negative timeouts and delays clamp
        // to zero, so such an offer is due at once.
        _until = Time.realtimeSinceStartup + Mathf.Max(0, offer.TimeoutMs) / 1000f;
        _showAt = Time.realtimeSinceStartup + Mathf.Max(0, offer.ShowInMs) / 1000f;
    }

    /// <summary>
    /// Called from Tick once the show time passes, or from the end of Collect when an offer queued
    /// up meanwhile; it promotes _pending, so _pending must be non-null.
    /// </summary>
    private void ShowPending()
    {
        _offer = _pending;
        _pending = null;
        _submitted = false;
        _hover = -1;
        UiKit.Clear(_fan);
        _cards.Clear();
        // Passes only the time left before _until, so any delay before showing shortens the
        // protection window.
        AugmentRules.OnSelectionShown(_offer.MatchId,
            Mathf.Max(0f, _until - Time.realtimeSinceStartup));
        _root.gameObject.SetActive(true);
        _trayGroup.blocksRaycasts = _trayGroup.interactable = false;
        // Moving the root to the last sibling draws it above its siblings; Tick repeats this every
        // frame.
        _root.SetAsLastSibling();
        _group.alpha = 1f;
        _group.blocksRaycasts = _group.interactable = true;
        // Snapshots the player's input state once; Tick applies the overrides.
        HoldInput();
        _name.text = "Choose an augment";
        _description.text = "Hover a card for its full effect.\nYour choice applies immediately.";
        _hint.text = "CLICK A CARD OR PRESS 1 / 2 / 3  ·  THE GAME CONTINUES";
        RefreshTray(Core.I?.Match);
        for (int i = 0; i < 3; i++)
        {
            BuildCard(i, _offer.Choices[i]);
        }

        SoundFx.Reveal();
        _animation = _ui.StartCoroutine(Deal());
    }

    /// <summary>
    /// Lays cards at x = -295, 0, 295 with the middle one raised (y -220 versus -265). They are
    /// tilted 13, 0 and -13 degrees, so the fan opens outward.
    /// </summary>
    private void BuildCard(int index, string id)
    {
        AugmentEntry entry = AugmentCatalog.Find(id);
        Image face = UiKit.Box(_fan, UiKit.Hex("#590001"), "Augment_" + id, false);
        RectTransform root = UiKit.At(face.rectTransform, .5f, .5f,
            (index - 1) * 295, index == 1 ? -220 : -265, 330f, 430f);
        root.pivot = new Vector2(.5f, .5f);
        UiKit.Frame(root, UiKit.Hex("#d7a52b"), 3f);
        UiKit.At(UiKit.Label(root, (index + 1).ToString(), 17f,
            UiKit.Hex("#d7a52b"), TextAlignmentOptions.Center, "Label").rectTransform,
            0f, 1f, 20, -14, 24, 24);

        Image icon = UiKit.Box(root, Color.white, "Icon", false);
        icon.sprite = LoadIcon(entry?.Icon);
        icon.preserveAspect = true;
        if (icon.sprite == null)
        {
            icon.color = Color.clear;
        }

        UiKit.At(icon.rectTransform, .5f, 1f, 0, -54, 156, 156);
        TextMeshProUGUI cardName = UiKit.Label(root,
            entry?.Name ?? id, 29f, UiKit.Gold,
            TextAlignmentOptions.Center, "Label");
        cardName.fontStyle = FontStyles.Bold;
        UiKit.At(cardName.rectTransform, .5f, 1f, 0, -226, 286, 68);
        TextMeshProUGUI desc = UiKit.Label(root, entry?.Description ?? "", 21f,
            UiKit.Hex("#f1c6a3"), TextAlignmentOptions.Center, "Label");
        UiKit.At(desc.rectTransform, .5f, 0f, 0, 52, 280, 62);
        desc.overflowMode = TextOverflowModes.Ellipsis;
        desc.maxVisibleLines = 2;
        Image hitPad = UiKit.Box(_fan, Color.clear, "Hit_" + id, true);
        // The hit pad is 360x570 and centred 70 units above the card. It covers the card plus the
        // room it rises into on hover (110 up), so focus is not lost as it lifts.
        RectTransform hit = UiKit.At(hitPad.rectTransform, .5f, .5f, root.anchoredPosition.x, root.anchoredPosition.y + 70, 360, 570);
        Button button = hit.gameObject.AddComponent<Button>();
        button.transition = Selectable.Transition.None;
        Card card = new() { Root = root, Face = face, Group = UiKit.Group(root),
            Button = button, Hit = hit, Home = root.anchoredPosition,
            Angle = (1 - index) * 13f, Id = id };
        // The lambdas capture the index, so callbacks refer to the slot, not to the Card object.
        button.onClick.AddListener(() => Pick(index));
        hit.gameObject.AddComponent<AugmentCardFocus>().Init(() => Hover(index),
            () => Unhover(index));
        _cards.Add(card);
    }

    /// <summary>Resolve an icon's archive-relative path, rejecting traversal.</summary>
    private static string ResolveIconPath(string directory, string relative)
    {
        // Only names under a scraps/ or scraps\ prefix are accepted. The prefix length is the same
        // for both separators, so one Substring strips either.
        if (string.IsNullOrEmpty(directory) || string.IsNullOrEmpty(relative)
            || Path.IsPathRooted(relative)
            || !(relative.StartsWith("scraps/", System.StringComparison.OrdinalIgnoreCase)
                || relative.StartsWith(@"scraps\", System.StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }

        string file = relative.Substring("scraps/".Length);
        // The remainder must be a bare .png file name. For "scraps/sub/a.png" the remainder
        // "sub/a.png" differs from its file name "a.png", so it is refused.
        if (file != Path.GetFileName(file)
            || !file.EndsWith(".png", System.StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The resolved path must also sit strictly inside assets/scraps next to the plugin
        // assembly and exist on disk.
        string root = Path.GetFullPath(Path.Combine(directory, "assets", "scraps"));
        string path = Path.GetFullPath(Path.Combine(root, file));
        if (!path.StartsWith(root + Path.DirectorySeparatorChar,
                System.StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
        {
            return null;
        }

        return path;
    }

    /// <summary>Sprite for an icon path, cached; null on any failure.</summary>
    private Sprite LoadIcon(string relative)
    {
        if (string.IsNullOrEmpty(relative))
        {
            return null;
        }
        // Only successful loads are cached; a missing or undecodable icon is tried again, and
        // warned about again, on every request.
        if (_icons.TryGetValue(relative, out Sprite cached))
        {
            return cached;
        }

        Texture2D texture = null;
        try
        {
            string directory = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
            string path = ResolveIconPath(directory, relative);
            if (path == null)
            {
                Plugin.Log.LogWarning("Augment icon missing: " + relative
                    + " (plugin: " + directory + ")");
                return null;
            }

            byte[] bytes = File.ReadAllBytes(path);
            // The 2x2 size is a placeholder; LoadImage resizes the texture to the decoded image.
            texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(texture, bytes))
            {
                // The texture is destroyed on decode failure or exception, so a failed load leaves
                // no orphaned texture.
                Object.Destroy(texture);
                return null;
            }
            Sprite sprite = Sprite.Create(texture,
                new Rect(0, 0, texture.width, texture.height),
                Vector2.one * .5f, 100f);
            _icons[relative] = sprite;
            return sprite;
        }
        catch (System.Exception ex)
        {
            if (texture != null)
            {
                Object.Destroy(texture);
            }
            Plugin.Log.LogWarning("Augment icon " + relative + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Deals the cards from below with a stagger; input stays off until the whole tween finishes.
    /// </summary>
    private IEnumerator Deal()
    {
        _busy = true;
        foreach (Card card in _cards)
        {
            card.Button.interactable = false;
            card.Group.alpha = 0;
        }

        yield return Tween.Run(.65f, k =>
        {
            for (int i = 0; i < _cards.Count; i++)
            {
                // Each card starts 0.1 later and takes 0.8 of the run: at k = .5, card 0 is at
                // .625, card 1 at .5 and card 2 at .375; card 2 reaches 1 only at k = 1.
                float local = Mathf.Clamp01((k - i * .1f) / .8f);
                Card card = _cards[i];
                card.Group.alpha = local;
                // LerpUnclamped keeps the path continuous if the easing function overshoots.
                card.Root.anchoredPosition = Vector2.LerpUnclamped(new Vector2(0, -720),
                    card.Home, Ease.OutCubic(local));
                card.Root.localScale = Vector3.one * Mathf.Lerp(.72f, 1,
                    Ease.OutCubic(local));
                card.Root.localEulerAngles = new Vector3(0, 0,
                    Mathf.Lerp(0, card.Angle, local));
            }
        });
        foreach (Card card in _cards)
        {
            card.Button.interactable = true;
        }

        _busy = false;
        _animation = null;
    }

    /// <summary>
    /// Shows the hovered augment's full name and text in the header. The card and then its hit pad
    /// move to the end of the sibling list, so the card draws on top and its pad still sits above
    /// it for clicks.
    /// </summary>
    private void Hover(int index)
    {
        if (_busy || _submitted || index < 0 || index >= _cards.Count)
        {
            return;
        }

        // The sound plays only on a change of focus, not on repeat hover events for the same card.
        if (_hover != index)
        {
            SoundFx.Hover();
        }

        _hover = index;
        AugmentEntry entry = AugmentCatalog.Find(_cards[index].Id);
        _name.text = entry?.Name ?? _cards[index].Id;
        _description.text = entry?.Description ?? "";
        _cards[index].Root.SetAsLastSibling();
        _cards[index].Hit.SetAsLastSibling();
    }

    /// <summary>
    /// Only the card that currently holds focus can clear it, so leaving one card after entering
    /// another does not reset the header.
    /// </summary>
    private void Unhover(int index)
    {
        if (_hover != index || _submitted || _busy)
        {
            return;
        }

        _hover = -1;
        _name.text = "Choose an augment";
        _description.text = "Hover a card for its full effect.\nYour choice applies immediately.";
    }

    /// <summary>
    /// Sends the choice and locks the screen, but applies nothing locally; the card animates only
    /// when Picked confirms it.
    /// </summary>
    private void Pick(int index)
    {
        if (_busy || _submitted || _offer == null || index < 0 || index >= _cards.Count)
        {
            return;
        }

        _submitted = true;
        _hover = index;
        foreach (Card card in _cards)
        {
            card.Button.interactable = false;
        }

        _hint.text = "CONFIRMING YOUR CHOICE...";
        Core.I.Net.Send(new { t = "augment_pick", match_id = _offer.MatchId,
            round = _offer.Round, id = _cards[index].Id });
    }

    /// <summary>
    /// Handles the server's confirmation: adopts its selection list, drops pending offers it
    /// supersedes, and either animates the confirmed card or hides the screen.
    /// </summary>
    public void Picked(AugmentPicked picked)
    {
        if (picked == null || picked.MatchId != Core.I?.Match?.MatchId)
        {
            return;
        }

        if (_matchId != picked.MatchId)
        {
            Reset();
            _matchId = picked.MatchId;
        }

        List<string> selected = new(picked.Selected ?? new List<string>());
        // The sound plays only when the confirmed list grew, so a repeated confirmation is silent.
        if (selected.Count > _selected.Count)
        {
            SoundFx.AugmentPicked();
        }
        _selected = selected;
        // A queued offer for the confirmed round or an earlier one is now stale and is discarded.
        if (_pending != null && _pending.Round <= picked.Round)
        {
            _pending = null;
        }

        // A late confirmation of an earlier round leaves the newer offer on screen.
        if (Visible && _offer != null && _offer.Round > picked.Round)
        {
            return;
        }

        // The confirmation does not match what is on screen, so the screen is hidden outright
        // without animation. Protection ends only when all three picks are in.
        if (!Visible || _offer == null || _offer.Round != picked.Round)
        {
            if (_animation != null)
            {
                _ui.StopCoroutine(_animation);
            }
            _animation = null;
            _root.gameObject.SetActive(false);
            ReleaseInput();
            _offer = null;
            _busy = _submitted = false;
            if (_selected.Count >= 3)
            {
                _pending = null;
                AugmentRules.EndSelectionProtection();
            }
            return;
        }

        // A confirmed id that is not among the dealt cards leaves the screen locked in its
        // submitted state until a later offer or reset.
        int found = _cards.FindIndex(c => c.Id == picked.Id);
        if (found < 0)
        {
            return;
        }
        if (_animation != null)
        {
            _ui.StopCoroutine(_animation);
        }
        // Stays busy and submitted for the whole collect animation, so Tick neither eases cards
        // nor takes keys.
        _busy = _submitted = true;
        _hover = found;
        _animation = _ui.StartCoroutine(Collect(found));
    }

    /// <summary>
    /// Moves the chosen card to the centre while the others fade and sink, then arcs it down to its
    /// tray slot. After that it shows a queued offer or, once three are chosen, fades the screen
    /// out.
    /// </summary>
    private IEnumerator Collect(int index)
    {
        Card card = _cards[index];
        card.Root.SetAsLastSibling();
        foreach (Card other in _cards)
        {
            other.Button.interactable = false;
        }

        _name.text = AugmentCatalog.Find(card.Id)?.Name ?? card.Id;
        _description.text = "";
        _hint.text = "";
        Vector2 start = card.Root.anchoredPosition;
        Vector3 scale = card.Root.localScale;
        yield return Tween.Run(.24f, t =>
        {
            card.Root.anchoredPosition = Vector2.LerpUnclamped(start,
                new Vector2(0, -35), Ease.OutCubic(t));
            card.Root.localScale = Vector3.LerpUnclamped(scale,
                Vector3.one * 1.12f, Ease.OutBack(t));
            card.Root.localEulerAngles = Vector3.zero;
            foreach (Card other in _cards)
            {
                if (other != card)
                {
                    other.Group.alpha = 1f - t;
                    // This drift is per frame at 180 units per second, so it depends on frame
                    // timing, not on t.
                    other.Root.anchoredPosition += Vector2.down * Time.unscaledDeltaTime * 180f;
                }
            }
        });
        yield return Tween.Wait(.14f);
        // The slot matches BuildTray's 220-unit spacing: after the second confirmed pick, Count is
        // 2, so slot 1 targets 43 + 220 units from the tray's left side.
        int slot = Mathf.Max(0, _selected.Count - 1);
        // Converts the tray point into the screen root's space, because the tray lives under a
        // different parent.
        Vector2 tray = (Vector2)_root.InverseTransformPoint(
            _tray.TransformPoint(new Vector3(-_tray.rect.width + 43f + slot * 220,
                _tray.rect.height * .5f, 0)));
        yield return Tween.Run(.48f, t =>
        {
            float eased = Ease.OutCubic(t);
            card.Root.anchoredPosition = Vector2.Lerp(new Vector2(0, -35),
                tray, eased)
                + Vector2.up * (Mathf.Sin(t * Mathf.PI) * 95f);
            card.Root.localScale = Vector3.one * Mathf.Lerp(1.12f, .14f, eased);
            card.Group.alpha = 1f - t * .8f;
        });
        card.Group.alpha = 0;
        RefreshTray(Core.I?.Match);
        _busy = false;
        _animation = null;
        // If neither branch runs, the screen stays visible with _submitted set; Tick then still
        // shows the next offer, because it also accepts submitted screens.
        if (_pending != null)
        {
            ShowPending();
        }
        else if (_selected.Count >= 3)
        {
            _busy = true;
            yield return Tween.Wait(.35f);
            yield return Tween.Run(.22f, t => _group.alpha = 1f - t);
            _root.gameObject.SetActive(false);
            ReleaseInput();
            AugmentRules.EndSelectionProtection();
            _busy = false;
        }
    }

    /// <summary>
    /// The tray can be inspected only while it is showing, the pick screen is hidden and the local
    /// player's quick menu is open.
    /// </summary>
    private bool CanInspectTray => _tray.gameObject.activeSelf && !Visible
        && GameNetworkManager.Instance?.localPlayerController?.quickMenuManager?.isMenuOpen == true;

    /// <summary>
    /// Called every frame from Tick, so its time-based blends advance without a coroutine.
    /// </summary>
    private void RefreshTray(MatchSession match)
    {
        bool active = GameDirector.InGame && match != null && !match.IsSpectator
            && match.Settings?.Mode == "augment"
            && match.SelectedAugments?.Count > 0;
        if (_tray.gameObject.activeSelf != active)
        {
            _tray.gameObject.SetActive(active);
        }
        _trayGroup.blocksRaycasts = _trayGroup.interactable = active && CanInspectTray;
        if (!active)
        {
            return;
        }
        // The tray is rebuilt on a new match, a new list instance or a change in count. The reveal
        // restarts only for a new match (from full alpha) or for added picks, starting from the
        // current idle alpha.
        if (_trayMatchId != match.MatchId
            || !ReferenceEquals(_traySelection, match.SelectedAugments)
            || _traySeenCount != match.SelectedAugments.Count)
        {
            if (_trayMatchId != match.MatchId
                || match.SelectedAugments.Count > _traySeenCount)
            {
                _trayRevealFrom = _trayMatchId != match.MatchId
                    ? 1f : _trayIdleAlpha;
                _trayShownAt = Time.realtimeSinceStartup;
            }
            _trayMatchId = match.MatchId;
            _traySelection = match.SelectedAugments;
            _traySeenCount = match.SelectedAugments.Count;
            BuildTray(_traySelection);
        }
        bool inspecting = CanInspectTray;
        float now = Time.realtimeSinceStartup;
        if (inspecting != _trayWasInspecting)
        {
            _trayWasInspecting = inspecting;
            _trayInspectFrom = _trayInspectBlend;
            _trayInspectAt = now;
        }
        _trayInspectBlend = Mathf.Lerp(_trayInspectFrom, inspecting ? 1f : 0f,
            Mathf.SmoothStep(0f, 1f, (now - _trayInspectAt) / .25f));
        float revealBlend = Mathf.SmoothStep(0f, 1f,
            (now - _trayShownAt) / .25f);
        float reveal = Mathf.Lerp(_trayRevealFrom, 1f, revealBlend);
        // The reveal takes 0.25 s; the fade to .55 starts 3 s after showing and lasts 1 s. At 3.5
        // s the fade is .5, giving an idle alpha of .775.
        float fade = Mathf.SmoothStep(0f, 1f, (now - _trayShownAt - 3f) / 1f);
        _trayIdleAlpha = Mathf.Lerp(reveal, .55f, fade);
        _trayGroup.alpha = Mathf.Lerp(_trayIdleAlpha, 1f, _trayInspectBlend);
        // Plaque backgrounds appear only while inspecting; they are disabled at zero so they draw
        // nothing.
        foreach (Image background in _trayBackgrounds)
        {
            Color color = background.color;
            color.a = _trayInspectBlend;
            background.color = color;
            background.enabled = _trayInspectBlend > 0f;
        }
    }

    private void BuildTray(IList<string> selected)
    {
        UiKit.Clear(_tray);
        _trayBackgrounds.Clear();
        // At most three plaques, 220 units apart.
        for (int i = 0; i < selected.Count && i < 3; i++)
        {
            AugmentEntry entry = AugmentCatalog.Find(selected[i]);
            Image plaque = UiKit.Box(_tray, new Color(.16f, 0f, 0f, 1f), "Chosen_" + i,
                true);
            RectTransform root = UiKit.At(plaque.rectTransform,
                0, .5f, i * 220, 0, 208, 76);
            UiKit.Frame(root, UiKit.Hex("#8d621d"), 1f);
            // Collects the plaque's images before the icon is added, so only the background and
            // frame fade with the inspect state, not the icon.
            foreach (Image image in plaque.GetComponentsInChildren<Image>())
            {
                image.enabled = CanInspectTray;
                _trayBackgrounds.Add(image);
            }
            // The tooltip reads the state through a callback, so it shows only while the tray can
            // be inspected.
            HoverTip.Add(plaque,
                () => entry == null ? "" : "<b>" + entry.Name + "</b>\n"
                    + entry.Description, () => CanInspectTray);
            Image icon = UiKit.Box(root, Color.white, "Icon", false);
            icon.sprite = LoadIcon(entry?.Icon);
            icon.preserveAspect = true;
            if (icon.sprite == null)
            {
                icon.color = Color.clear;
            }
            UiKit.At(icon.rectTransform, 0, .5f, 16, 0, 54, 54);
            UiKit.At(UiKit.Label(root, entry?.Name ?? selected[i], 17f,
                UiKit.Gold, TextAlignmentOptions.Left, "Label").rectTransform,
                0, .5f, 80, 0, 118, 56);
        }
    }

    /// <summary>
    /// Per-frame driver; the order matters. The tray is refreshed first, then the choice is cleared
    /// when the match no longer allows picking, then queued offers are shown, then the input
    /// overrides, timer, card easing and keys are applied.
    /// </summary>
    public void Tick()
    {
        MatchSession match = Core.I?.Match;
        RefreshTray(match);
        if (match == null || match.IsSpectator || match.Decided
            || match.Eliminated || match.Phase == MatchPhase.Finished)
        {
            if (Visible || _pending != null || _offer != null)
            {
                ClearChoice();
            }
            return;
        }
        // Waits for the show time, for normal play and for no running animation; a screen already
        // waiting on a submitted pick may be replaced.
        if (!_busy && _pending != null && Time.realtimeSinceStartup >= _showAt
            && match.Phase == MatchPhase.Playing && (!Visible || _submitted))
        {
            ShowPending();
        }
        if (!Visible)
        {
            return;
        }
        _root.SetAsLastSibling();
        if (_tray.gameObject.activeSelf)
        {
            _tray.SetAsLastSibling();
        }
        // Cursor and player input flags are re-applied every frame while visible, so values
        // changed elsewhere are overwritten.
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        if (_inputPlayer != null)
        {
            Compat.Set(_inputPlayer, "disableLookInput", true);
            Compat.Set(_inputPlayer, "disableMoveInput", true);
            Compat.Set(_inputPlayer, "isTypingChat", true);
        }

        // Rounds up, so 4.2 s left shows 5s; round 0 is displayed as 1 / 3.
        int remaining = Mathf.Max(0, Mathf.CeilToInt(_until - Time.realtimeSinceStartup));
        _step.text = string.Format("AUGMENT  {0} / 3     ·     {1}s",
            _offer.Round + 1, remaining);
        if (!_busy)
        {
            for (int i = 0; i < _cards.Count; i++)
            {
                Card card = _cards[i];
                bool focused = i == _hover;
                Vector2 target = card.Home + (focused ? Vector2.up * 110f : Vector2.zero);
                // Frame-rate independent smoothing: at 60 fps this is about .21 of the remaining
                // distance per frame.
                float blend = 1f - Mathf.Exp(-14f * Time.unscaledDeltaTime);
                card.Root.anchoredPosition = Vector2.Lerp(card.Root.anchoredPosition,
                    target, blend);
                card.Root.localScale = Vector3.Lerp(card.Root.localScale,
                    Vector3.one * (focused ? 1.08f : 1f), blend);
                card.Root.localRotation = Quaternion.Slerp(card.Root.localRotation,
                    Quaternion.Euler(0, 0, focused ? 0 : card.Angle), blend);
                card.Face.color = focused ? UiKit.Hex("#8e0101") : UiKit.Hex("#590001");
            }
        }

        Keyboard keyboard = Keyboard.current;
        if (keyboard != null && !_busy && !_submitted)
        {
            // Returns after a pick so a second key in the same frame cannot count.
            if (keyboard.digit1Key.wasPressedThisFrame)
            {
                Pick(0);
                return;
            }
            if (keyboard.digit2Key.wasPressedThisFrame)
            {
                Pick(1);
                return;
            }
            if (keyboard.digit3Key.wasPressedThisFrame)
            {
                Pick(2);
                return;
            }
        }
    }

    /// <summary>
    /// The flag keeps a second offer from overwriting the originals with the screen's own
    /// overrides.
    /// </summary>
    private void HoldInput()
    {
        if (_inputHeld)
        {
            return;
        }
        _inputPlayer = GameNetworkManager.Instance?.localPlayerController;
        _oldLock = Cursor.lockState;
        _oldCursor = Cursor.visible;
        _oldLook = Compat.Get(_inputPlayer, "disableLookInput", false);
        _oldMove = Compat.Get(_inputPlayer, "disableMoveInput", false);
        _oldTyping = Compat.Get(_inputPlayer, "isTypingChat", false);
        _inputHeld = true;
    }

    private void ReleaseInput()
    {
        if (!_inputHeld)
        {
            return;
        }
        if (_inputPlayer != null)
        {
            Compat.Set(_inputPlayer, "disableLookInput", _oldLook);
            Compat.Set(_inputPlayer, "disableMoveInput", _oldMove);
            Compat.Set(_inputPlayer, "isTypingChat", _oldTyping);
        }
        // The cursor is restored only if the quick menu is not open, so an open menu keeps its
        // free cursor.
        if (_inputPlayer is null || !(_inputPlayer.quickMenuManager?.isMenuOpen ?? false))
        {
            Cursor.lockState = _oldLock;
            Cursor.visible = _oldCursor;
        }
        _inputHeld = false;
        _inputPlayer = null;
    }

    /// <summary>
    /// Full teardown for a new match: clears the choice and forgets the tray state, so the next
    /// RefreshTray rebuilds it with a fresh reveal.
    /// </summary>
    public void Reset()
    {
        ClearChoice();
        _tray.gameObject.SetActive(false);
        _traySelection = null;
        _trayMatchId = null;
        _traySeenCount = 0;
        _trayShownAt = 0f;
        _trayWasInspecting = false;
        _trayInspectBlend = _trayInspectFrom = _trayInspectAt = 0f;
        _trayIdleAlpha = _trayRevealFrom = 1f;
    }

    /// <summary>
    /// Hides the screen and drops offers, picks and the match id; the tray state is kept for Reset
    /// to clear.
    /// </summary>
    private void ClearChoice()
    {
        AugmentRules.EndSelectionProtection();
        if (_animation != null)
        {
            _ui.StopCoroutine(_animation);
        }
        _animation = null;
        ReleaseInput();
        _root.gameObject.SetActive(false);
        _offer = _pending = null;
        _selected.Clear();
        _cards.Clear();
        _matchId = null;
        _busy = _submitted = false;
    }
}
