/*
 * Widgets for a game mod's interface, built on Unity UI and TextMeshPro. AugmentCardFocus routes
 * pointer and selection events into one pair of callbacks. ChatKey focuses a text box when '/' is
 * pressed and removes the '/' that focusing can insert. ChatPanel uses ChatKey's State overload
 * from its per-frame Tick and replays room chat through its own Add. CreditsView fills a scrolling
 * list with names fetched from a web endpoint and with credit text read from the game's own
 * objects, while DailyResultPanel shows a challenge result taken from a JSON object until Continue
 * closes it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using LCF.Game;
using LCF.Net;

namespace LCF.UI
{
    /// Puts a card in the focused state while it has controller focus, so a
    /// pad or the d-pad shows where it is. Hover already carries the same
    /// cue; this lets focus reuse it without duplicating the visuals.
    public sealed class AugmentCardFocus : MonoBehaviour,
        IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        /// <summary>
        /// Both callbacks stay null until Init runs, and the null-conditional invokes make every
        /// event a no-op until then.
        /// </summary>
        Action _enter, _exit;

        /// <summary>
        /// Calling Init again replaces both callbacks. Pointer enter and select share _enter, and
        /// pointer exit and deselect share _exit, so a card that is hovered and focused at once
        /// gets the enter call twice.
        /// </summary>
        public void Init(Action enter, Action exit)
        {
            _enter = enter;
            _exit = exit;
        }

        public void OnPointerEnter(PointerEventData e) { _enter?.Invoke(); }
        public void OnPointerExit(PointerEventData e) { _exit?.Invoke(); }
        public void OnSelect(BaseEventData e) { _enter?.Invoke(); }
        public void OnDeselect(BaseEventData e) { _exit?.Invoke(); }
    }

    /// Opens a text box with '/' from anywhere in a play scene. A '/' that the
    /// box inserts while opening is removed again, so it never stays in the text.
    public static class ChatKey
    {
        /// <summary>
        /// Per-box state that the caller keeps and passes by ref each frame. The default value,
        /// with Frames 0, means idle. StartFrame holds the frame when '/' started a window, or the
        /// frame when Cancel ran.
        /// </summary>
        public struct State
        {
            internal int Frames, StartFrame;
            internal string Before;       // the box's text from before '/' was typed
            /// <summary>
            /// SelectAll keeps the box's original onFocusSelectAll for restoring. RestoreSelectAll
            /// says that restore is still owed. OwnsActivation marks an activation this helper
            /// requested. Canceled works with StartFrame to block further work in the same frame.
            /// </summary>
            internal bool SelectAll, RestoreSelectAll, OwnsActivation, Canceled;
        }

        /// <summary>
        /// Called once per frame. When idle and the box is unfocused, a '/' press snapshots the
        /// text, focuses the box and opens a window of Frames ticks. During that window each tick
        /// strips an inserted '/', restores select-all once focused or retries focus, and the
        /// window ends in Cancel.
        /// </summary>
        public static void Tick(TMP_InputField input, ref State state)
        {
            // Cancel stamps the current frame, so any later call in that same frame returns here
            // at once.
            if (state.Canceled && state.StartFrame == Time.frameCount)
                return; // already canceled this frame
            // An unavailable box (inactive, IME composing, another input field selected) drops any
            // window in progress.
            if (!Available(input))
            {
                Cancel(input, ref state);
                return;
            }
            // Guards against skipped ticks: a window started at frame 100 is canceled at frame 104
            // (104 - 100 = 4 > 3) even if Frames has not reached 0; the idle path below can then
            // start a new one.
            if (state.Frames > 0 && Time.frameCount - state.StartFrame > 3)
                Cancel(input, ref state);
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            var key = keyboard != null &&
                (keyboard.slashKey.wasPressedThisFrame || keyboard.numpadDivideKey.wasPressedThisFrame);
            if (state.Frames > 0)
            {
                state.Frames--;
                // A press on a later frame than the start is a '/' the user really typed, so
                // clearing Before stops it from being stripped.
                if (key && Time.frameCount != state.StartFrame)
                    state.Before = null; // a new '/' after focus: keep it
                // The box may have handled '/' while opening: remove only an inserted '/'.
                var text = input.text ?? "";
                // b is -1 when Before is null, which fails the first test below and turns
                // stripping off.
                int b = state.Before?.Length ?? -1;
                // Strips only when the text is the old text with a '/' right after it. Example:
                // Before "hi" (b = 2), text "hi/" has '/' at index 2, so the result is "hi". A
                // changed prefix leaves the text alone.
                if (b >= 0 && text.Length > b && text.StartsWith(state.Before, StringComparison.Ordinal) && text[b] == '/')
                {
                    // Selection positions past the removed character shift left by one and the
                    // others stay put: a caret at 3 in "hi/" moves to 2.
                    int anchor = input.selectionStringAnchorPosition, focus = input.selectionStringFocusPosition;
                    input.text = text.Remove(b, 1);
                    input.selectionStringAnchorPosition = anchor > b ? anchor - 1 : anchor;
                    input.selectionStringFocusPosition = focus > b ? focus - 1 : focus;
                    // Clearing Before caps the stripping at one '/' per window.
                    state.Before = null;
                }
                // Restore the normal focused-box behavior once TMP has consumed
                // its end-of-frame focus/select handling.
                if (input.isFocused && state.RestoreSelectAll)
                {
                    input.onFocusSelectAll = state.SelectAll;
                    state.RestoreSelectAll = false;
                    // The box is focused, so activation is done and Cancel must no longer clear
                    // TMP's pending flag.
                    state.OwnsActivation = false;
                }
                else if (!input.isFocused && state.RestoreSelectAll && state.Frames > 0)
                {
                    // Retry until TMP has actually serviced its pending activation.
                    state.OwnsActivation |= Focus(input);
                }
                // When the counter runs out, Cancel puts back what remains and marks the frame
                // canceled.
                if (state.Frames == 0) Cancel(input, ref state);
                return;
            }
            // Only a fresh press while the box is unfocused opens a window.
            if (!key || input.isFocused) return;
            // The window starts on this frame and is worked on by the next three ticks. Each tick
            // decrements Frames, and the one that reaches 0 cancels.
            state = new State
            {
                Frames = 3,
                StartFrame = Time.frameCount,
                Before = input.text ?? "",
                SelectAll = input.onFocusSelectAll,
                RestoreSelectAll = true,
            };
            // With select-all off and the caret at the end, focusing keeps the existing text and
            // typing appends to it.
            input.onFocusSelectAll = false;
            input.stringPosition = input.text.Length;
            state.OwnsActivation = Focus(input);
        }

        /// <summary>
        /// Reflection handle to TMP's private pending-activation flag, looked up by name through
        /// Harmony's AccessTools. The ?. at its use skips the write when this is null.
        /// </summary>
        static readonly System.Reflection.FieldInfo PendingActivation =
            HarmonyLib.AccessTools.Field(typeof(TMP_InputField), "m_ShouldActivateNextUpdate");

        // Simpler form: focuses the box on '/' and, for the next 3 frames,
        // clears a lone '/' that reached it and keeps retrying the focus.
        public static void Tick(TMP_InputField input, ref int stripFrames)
        {
            if (!Available(input))
            {
                stripFrames = 0;
                return;
            }
            if (stripFrames > 0)
            {
                stripFrames--;
                if (input.text == "/") input.text = "";
                // Focus is retried only while frames remain, so the last tick of the window does
                // not retry.
                if (!input.isFocused && stripFrames > 0) Focus(input);
            }
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            if (keyboard == null || input.isFocused) return;
            if (!(keyboard.slashKey.wasPressedThisFrame || keyboard.numpadDivideKey.wasPressedThisFrame)) return;
            Focus(input);
            // Set after Focus, so stripping and retries start on the following ticks.
            stripFrames = 3;
        }

        /// <summary>
        /// False when the box is missing, inactive, not interactable or read-only, while an IME has
        /// composition text, or when a different TMP or legacy input field holds the selection, so
        /// a '/' typed into another field never moves focus here.
        /// </summary>
        static bool Available(TMP_InputField input)
        {
            if (input == null || !input.IsActive() || !input.IsInteractable() || input.readOnly) return false;
            if (!string.IsNullOrEmpty(UnityEngine.Input.compositionString)) return false;
            var selected = EventSystem.current?.currentSelectedGameObject;
            return selected == null || selected == input.gameObject ||
                (selected.GetComponent<TMP_InputField>() == null && selected.GetComponent<InputField>() == null);
        }

        /// <summary>
        /// Returns whether Select and ActivateInputField were issued; the State overload ORs this
        /// into OwnsActivation.
        /// </summary>
        static bool Focus(TMP_InputField input)
        {
            // Select() needs an active EventSystem; otherwise report failure so
            // Tick can retry later.
            if (EventSystem.current == null || !EventSystem.current.isActiveAndEnabled)
                return false;
            input.Select();
            input.ActivateInputField();
            return true;
        }

        // Returns the box to its normal focus behavior and marks the state as
        // canceled for the current frame.
        public static void Cancel(TMP_InputField input, ref State state)
        {
            // Only release a pending activation that this helper started.
            if (input != null && state.OwnsActivation && !input.isFocused)
                PendingActivation?.SetValue(input, false);
            if (input != null && state.RestoreSelectAll)
                input.onFocusSelectAll = state.SelectAll;
            // Rebuilding the whole state clears every flag, while StartFrame and Canceled feed the
            // same-frame guard at the top of Tick.
            state = new State { StartFrame = Time.frameCount, Canceled = true };
        }
    }

    /// Chat log + input for the running game. Created once, focused with '/'
    /// during a play scene. Lines are formatted by Add.
    public class ChatPanel
    {
        public readonly RectTransform Root;
        readonly TextMeshProUGUI _log;
        readonly TMP_InputField _input;
        readonly Action<string> _send;
        readonly int _max;
        /// <summary>
        /// Carries the '/' hotkey window between frames for ChatKey's State overload.
        /// </summary>
        ChatKey.State _strip;
        /// <summary>
        /// Position in Core.I.RoomChat, passed by ref to Replay and advanced there.
        /// </summary>
        RoomChatCursor _roomChatCursor;
        /// <summary>
        /// Replay gets two callbacks: one adds an entry, shown as a system line with no name when
        /// System is set; the other empties the log so it can be rebuilt.
        /// </summary>
        public void SyncRoomChat() => Core.I.RoomChat.Replay(ref _roomChatCursor,
            delegate (RoomChatEntry line)
            { Add(line.System ? null : line.Name, line.Text, line.Mine, line.Prefix); },
            delegate { _lines.Clear(); _log.text = ""; });

        /// <summary>
        /// Formatted lines now shown, oldest first, capped at _max.
        /// </summary>
        readonly List<string> _lines = new List<string>();

        /// <summary>
        /// The log starts with the hint in italic orange. The first Add replaces it, because that
        /// call sees _lines empty.
        /// </summary>
        public ChatPanel(RectTransform parent, Action<string> send, string hint,
            float w = 430f, float h = 250f, int lines = 7)
        {
            _send = send;
            _max = lines;
            Root = UiKit.At(UiKit.Box(parent, new Color(0.08f, 0f, 0f, 0.92f), "Chat", true).rectTransform,
                0f, 0f, 16f, 16f, w, h);
            UiKit.Frame(Root, UiKit.WindowEdge, 3f);

            _log = UiKit.Label(Root, "<color=#b4500c><i>" + hint + "</i></color>",
                19f, UiKit.Text, TextAlignmentOptions.BottomLeft);
            UiKit.Fill(_log.rectTransform, 12f, 8f, 12f, 58f);
            _log.overflowMode = TextOverflowModes.Truncate; // cut off, never ellipsis
            GradientText.On(_log);

            _input = UiKit.Input(Root, "chat...  ( / )", 19f, 100);
            UiKit.At(_input.GetComponent<RectTransform>(), 0.5f, 0f, 0f, 8f, w - 24f, 40f);
            _input.GetComponent<Image>().color = UiKit.Panel2;
            _input.onSubmit.AddListener(Submit);
        }

        /// <summary>
        /// Trims the text and clears the box before sending. Empty or whitespace-only input is
        /// never passed to _send.
        /// </summary>
        void Submit(string text)
        {
            text = (text ?? "").Trim();
            _input.text = "";
            _input.ActivateInputField(); // keep typing without re-clicking
            if (text.Length > 0) _send(text);
        }

        /// <summary>
        /// Angle brackets are removed from name and text so neither can open rich-text tags. A null
        /// name gives an italic system line, and mine chooses the player's own name color. prefix
        /// is placed before the name as given.
        /// </summary>
        public void Add(string name, string text, bool mine = false, string prefix = null)
        {
            name = name?.Replace("<", "").Replace(">", ""); // steam names can contain tags
            text = (text ?? "").Replace("<", "").Replace(">", "");
            if (_lines.Count == 0) _log.text = ""; // late text set would re-enable auto-size
            _lines.Add(name == null
                ? "<color=#b4500c><i>" + text + "</i></color>"
                : prefix + "<color=" + (mine ? "#fdac0d" : "#ffb27a") + ">" + name + "</color>  <color=#ffe3c4>" + text + "</color>");
            while (_lines.Count > _max) _lines.RemoveAt(0);
            UiKit.SetRawText(_log, string.Join("\n", _lines));
        }

        public bool Visible => Root != null && Root.gameObject.activeInHierarchy;

        /// <summary>
        /// Does nothing while hidden. SetAsLastSibling draws the panel above its siblings each
        /// frame, and then the '/' hotkey is handled.
        /// </summary>
        public void Tick()
        {
            if (!Visible) return;
            Root.SetAsLastSibling();
            ChatKey.Tick(_input, ref _strip);
        }
    }

    /// Credits screen reached from the menu. The "Developer" and "Beta tester"
    /// names load from /api/credits; the designer credits are fixed and the
    /// vanilla credits are copied from the game.
    public class CreditsView
    {
        readonly RectTransform _root;
        readonly ScrollRect _scroll;
        readonly TextMeshProUGUI _devs, _testers, _vanilla;
        /// <summary>
        /// _loading stops a second Load from starting while one runs. _loadedNames keeps names
        /// already shown from being replaced by OFFLINE when a later reload fails.
        /// </summary>
        bool _loading, _loadedNames;
        /// <summary>
        /// Static, so every CreditsView shares one successful lookup.
        /// </summary>
        static string _vanillaText; // cached, the credit text never changes at runtime

        static readonly Color Cream = UiKit.Hex("#ffe3c4");

        /// <summary>
        /// Builds a scroll list: a viewport clipped by RectMask2D, and content anchored to the top
        /// that a ContentSizeFitter grows to its preferred height, scrolled vertically only and
        /// clamped at the ends.
        /// </summary>
        public CreditsView(RectTransform root)
        {
            _root = root;
            var panel = UiKit.At(UiKit.TermBox(root, "CreditsPanel", true).rectTransform, 0f, 1f, 0f, -90f, 1500f, 930f);
            var viewport = UiKit.Fill(UiKit.Rect("Viewport", panel), 48f, 20f, 40f, 20f);
            viewport.gameObject.AddComponent<RectMask2D>();

            var content = UiKit.Rect("Content", viewport);
            content.anchorMin = new Vector2(0f, 1f); content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.sizeDelta = Vector2.zero; content.anchoredPosition = Vector2.zero;
            var cs = UiKit.VList(content, 10f); cs.padding = new RectOffset(0, 24, 12, 40);
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            _scroll = panel.gameObject.AddComponent<ScrollRect>();
            _scroll.viewport = viewport;
            _scroll.content = content;
            _scroll.horizontal = false;
            _scroll.movementType = ScrollRect.MovementType.Clamped;
            _scroll.scrollSensitivity = 40f;
            UiKit.VScrollbar(panel, _scroll, 12f);

            Header(content, "LETHAL COMPANY FIGHT", "THE PEOPLE BEHIND LCF");
            Section(content, "DEVELOPER");
            _devs = Body(content, "LOADING...", 32f);
            Section(content, "BETA TESTER");
            _testers = Body(content, "LOADING...", 32f);
            Section(content, "LOGO DESIGNER");
            Body(content, "Rowan Pell", 32f);
            Section(content, "SCRAP ICON DESIGNER");
            Body(content, "Iris Dane and Milo Fenn", 32f);
            Gap(content, 36f);
            Header(content, "VANILLA CREDITS", "LETHAL COMPANY BY ZEEKERSS");
            _vanilla = Body(content, "", 24f, UiKit.Text);
            _vanilla.alignment = TextAlignmentOptions.TopLeft; // long text reads best left-aligned
        }

        /// <summary>
        /// Each call scrolls to the top, fills in the vanilla text (cached after the first success)
        /// and starts a name reload unless one is already running.
        /// </summary>
        public void Enter()
        {
            _scroll.verticalNormalizedPosition = 1f; // start at the top
            var credits = FindVanillaCredits();
            if (string.IsNullOrWhiteSpace(credits))
                UiKit.SetLocalizedText(_vanilla, "<color=#c25604>[ THE GAME'S CREDITS COULD NOT BE FOUND ]</color>");
            else UiKit.SetRawText(_vanilla, credits); // game credits never change
            if (!_loading) // API-loaded names
                if (Core.I?.Ui != null) Core.I.Ui.StartCoroutine(Load());
        }

        /// <summary>
        /// Coroutine run on Core.I.Ui. The finally block clears _loading both after success and
        /// after the early exit.
        /// </summary>
        IEnumerator Load()
        {
            _loading = true;
            try
            {
                JObject j = null;
                yield return RemoteIcons.GetJson("/api/credits", r => j = r);
                // A null result counts as offline.
                if (j == null)
                {
                    if (!_loadedNames)
                    {
                        UiKit.SetLocalizedText(_devs, Muted("[ OFFLINE ]"));
                        UiKit.SetLocalizedText(_testers, Muted("[ OFFLINE ]"));
                    }
                    yield break;
                }
                // A missing field or one that is not an array reaches Names as null and shows a
                // muted dash.
                UiKit.SetRawText(_devs, Names(j["developers"] as JArray));
                UiKit.SetRawText(_testers, Names(j["beta_testers"] as JArray));
                _loadedNames = true;
            }
            finally
            {
                _loading = false;
            }
        }

        /// <summary>
        /// Each element is cast to string and blank entries are dropped. An empty or null array
        /// gives a muted "-"; otherwise each name goes on its own line.
        /// </summary>
        static string Names(JArray a)
        {
            var list = a?.Select(x => (string)x).Where(s => !string.IsNullOrWhiteSpace(s)).ToList() ?? new List<string>();
            if (list.Count == 0) return Muted("-");
            // Steam names can contain angle brackets. Noparse neutralizes the
            // names; a closing noparse tag inside a name is stripped so it can't escape.
            return string.Join("\n", list.Select(n => "<noparse>" + n.Replace("</noparse>", "") + "</noparse>"));
        }

        static string Muted(string s) => "<color=#c25604>" + s + "</color>";

        // The game's credits text, cached once found. Prefers the texts under
        // any object whose name contains "credit" (button labels excluded);
        // failing that, a long text naming the vanilla author.
        string FindVanillaCredits()
        {
            // Only a successful lookup is cached, so a failed one scans the scene again on every
            // Enter.
            if (!string.IsNullOrEmpty(_vanillaText)) return _vanillaText;
            try
            {
                string best = "";
                // Many texts share one credit-named ancestor; the set makes sure each ancestor is
                // collected once.
                var roots = new HashSet<Transform>();
                foreach (var tmp in UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>(true))
                {
                    // Texts of this view are skipped so its own credit labels never match.
                    if (tmp == null || tmp.transform.IsChildOf(_root)) continue;
                    Transform panel = null;
                    // Walks up to the nearest ancestor whose name contains "credit", ignoring
                    // case.
                    for (var t = tmp.transform; t != null; t = t.parent)
                        if (t.name.IndexOf("credit", StringComparison.OrdinalIgnoreCase) >= 0) { panel = t; break; }
                    if (panel == null || !roots.Add(panel)) continue;
                    var text = Collect(panel);
                    // The longest collected panel text wins.
                    if (text.Length > best.Length) best = text;
                }
                // Fallback when under 100 chars: any single text longer than 200 chars that names
                // the vanilla author and beats the current best.
                if (best.Length < 100)
                    foreach (var tmp in UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>(true))
                    {
                        if (tmp == null || tmp.transform.IsChildOf(_root)) continue;
                        var text = tmp.text ?? "";
                        if (text.Length > best.Length && text.Length > 200
                            && text.IndexOf("zeekerss", StringComparison.OrdinalIgnoreCase) >= 0)
                            best = text.Trim();
                    }
                // Under 40 chars counts as not found: null is returned and Enter shows the
                // not-found message.
                if (best.Length >= 40)
                {
                    _vanillaText = best;
                    Plugin.Log.LogInfo($"LCF: vanilla credits found ({best.Length} chars)");
                }
                else Plugin.Log.LogWarning("LCF: vanilla credits text not found");
                return best.Length >= 40 ? best : null;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("LCF: reading the vanilla credits failed: " + e.Message);
                return null;
            }
        }

        // Text under one transform (the game's CreditsPanel), excluding any
        // button labels so "BACK" never ends up inside the credits.
        static string Collect(Transform panel)
        {
            var sb = new StringBuilder();
            foreach (var tmp in panel.GetComponentsInChildren<TextMeshProUGUI>(true))
            {
                if (tmp == null || tmp.GetComponentInParent<Button>(true) != null) continue;
                var t = (tmp.text ?? "").Trim();
                if (t.Length == 0) continue;
                if (sb.Length > 0) sb.Append("\n\n");
                sb.Append(t);
            }
            return sb.ToString();
        }

        // A flat heading (big title + small subtitle), no panel behind it.
        static void Header(RectTransform list, string title, string sub)
        {
            var r = UiKit.Rect("Header", list);
            UiKit.Pref(r, 96f);
            var t = UiKit.Label(r, title, 52f, UiKit.Orange, TextAlignmentOptions.BottomLeft);
            UiKit.At(t.rectTransform, 0f, 1f, 0f, 0f, 1100f, 62f);
            t.fontStyle = FontStyles.Bold; t.characterSpacing = 6f; t.enableWordWrapping = false;
            var s = UiKit.Label(r, sub, 20f, UiKit.Muted, TextAlignmentOptions.MidlineRight);
            UiKit.At(s.rectTransform, 1f, 1f, 0f, -26f, 600f, 30f);
            s.characterSpacing = 4f;
            var line = UiKit.Box(r, UiKit.TermLine, "Rule", false).rectTransform;
            line.anchorMin = new Vector2(0f, 0f); line.anchorMax = new Vector2(1f, 0f);
            line.pivot = new Vector2(0.5f, 0f);
            line.sizeDelta = new Vector2(0f, 3f); line.anchoredPosition = new Vector2(0f, 14f);
        }

        // Framed section label with the terminal's orange edge.
        static void Section(RectTransform list, string title)
        {
            var item = UiKit.Box(list, UiKit.Item, "Section", false);
            UiKit.Pref(item.rectTransform, 52f);
            UiKit.Frame(item.rectTransform, UiKit.TermLine, 2f);
            var edge = UiKit.Box(item.rectTransform, UiKit.Orange, "Edge", false).rectTransform;
            edge.anchorMin = new Vector2(0f, 0f); edge.anchorMax = new Vector2(0f, 1f);
            edge.pivot = new Vector2(0f, 0.5f);
            edge.sizeDelta = new Vector2(4f, 0f); edge.anchoredPosition = Vector2.zero;
            var t = UiKit.Label(item.rectTransform, "> " + title, 30f, UiKit.Orange, TextAlignmentOptions.MidlineLeft);
            UiKit.Fill(t.rectTransform, 20f, 0f, 20f, 0f);
            t.fontStyle = FontStyles.Bold; t.characterSpacing = 6f; t.enableWordWrapping = false;
        }

        /// <summary>
        /// Defaults to cream. Overflow lets long text draw past its rect instead of being cut.
        /// </summary>
        static TextMeshProUGUI Body(RectTransform list, string text, float size = 32f, Color? color = null)
        {
            var t = UiKit.Label(list, text, size, color ?? Cream, TextAlignmentOptions.TopLeft, "Body");
            t.overflowMode = TextOverflowModes.Overflow;
            t.margin = new Vector4(26f, 4f, 0f, 10f);
            return t;
        }

        /// <summary>
        /// An empty row whose preferred height adds vertical space to the list.
        /// </summary>
        static void Gap(RectTransform list, float h) { UiKit.Pref(UiKit.Rect("Gap", list), h); }
    }

    /// After a run ends: the score, whether it counts (first) and the place.
    public class DailyResultPanel
    {
        readonly RectTransform _root, _card;
        readonly TextMeshProUGUI _score, _line, _note;

        static readonly Color DimTxt = UiKit.Muted;
        static readonly Color Light = UiKit.Hex("#ffe3c4");

        /// <summary>
        /// Full-screen dim behind a card of absolutely placed labels. The Continue label becomes a
        /// Button with no transition, with TextHover changing its color, and the panel starts
        /// hidden.
        /// </summary>
        public DailyResultPanel(RectTransform root)
        {
            _root = root;
            UiKit.Fill(UiKit.Box(_root, new Color(0f, 0f, 0f, 0.7f), "Dim", true).rectTransform);

            _card = UiKit.Card(_root, "", 760f, 400f);

            // Labels above the buttons are positioned explicitly (absolute anchors) so no
            // anchoring trick can let one overlap another.
            var head = UiKit.Label(_card, "DAILY CHALLENGE", 30f, DimTxt, TextAlignmentOptions.Center);
            UiKit.At(head.rectTransform, 0.5f, 1f, 0f, -34f, 700f, 40f);
            head.characterSpacing = 10f;

            _score = UiKit.Label(_card, "", 96f, UiKit.Orange, TextAlignmentOptions.Center);
            UiKit.At(_score.rectTransform, 0.5f, 1f, 0f, -84f, 700f, 110f);
            _score.fontStyle = FontStyles.Bold;

            _line = UiKit.Label(_card, "", 28f, Light, TextAlignmentOptions.Center);
            UiKit.At(_line.rectTransform, 0.5f, 1f, 0f, -204f, 700f, 40f);
            _note = UiKit.Label(_card, "", 20f, DimTxt, TextAlignmentOptions.Center);
            UiKit.At(_note.rectTransform, 0.5f, 1f, 0f, -250f, 700f, 30f);

            var go = UiKit.Label(_card, "[ Continue ]", 26f, DimTxt, TextAlignmentOptions.Center);
            UiKit.At(go.rectTransform, 0.5f, 0f, 0f, 40f, 300f, 40f);
            go.characterSpacing = 6f;
            go.raycastTarget = true;
            var goBtn = go.gameObject.AddComponent<Button>();
            goBtn.transition = Selectable.Transition.None;
            goBtn.onClick.AddListener(Continue);
            go.gameObject.AddComponent<TextHover>().Init(go, DimTxt, UiKit.Orange);

            _root.gameObject.SetActive(false);
        }

        public bool Visible => _root.gameObject.activeSelf;

        /// <summary>
        /// Missing fields fall back: score 0, best equal to score, total 0, reason empty; place and
        /// best_place may stay null.
        /// </summary>
        public void Show(JObject r)
        {
            long score = (long?)r["score"] ?? 0L;
            bool first = (bool?)r["first"] ?? false;
            int? place = (int?)r["place"];
            int? best_place = (int?)r["best_place"];
            long best = (long?)r["best"] ?? score;
            int total = (int?)r["total"] ?? 0;
            string reason = (string)r["reason"] ?? "";

            _score.text = UiKit.Money(score);
            // First run with place 3 and total 50 gives "FIRST RUN - #3 OF 50". A replay shows the
            // best score and adds #best_place only when present.
            _line.text = first
                ? (place.HasValue ? $"FIRST RUN  -  <color=#ffd34d>#{place}</color> OF {total}" : "FIRST RUN")
                : "REPLAY  -  YOUR BEST " + UiKit.Money(best)
                    + (best_place.HasValue ? $"  <color=#ffd34d>#{best_place}</color>" : "");
            // A positive score gets a note only on a first run; a zero score explains itself from
            // reason, and unknown reasons are shown in parentheses.
            if (score > 0)
                _note.text = first
                    ? "Your first run counts for the FIRST PLAY board. Replays only count for BEST."
                    : "";
            else
                _note.text = reason == "eliminated" ? "Out of lives: the run scores 0."
                    : reason == "forfeit" || reason == "disconnected" ? "Run abandoned: it scores 0."
                    : "The run scored 0 (" + reason + ").";

            // Why it didn't count (unknown word, outside a list...): replaces the
            // plain note so the player knows what to change. Their first attempt
            // is already spent.
            string unlisted = (string)r["unlisted_reason"];
            // A non-empty unlisted reason overrides both the line and the note.
            if (!string.IsNullOrEmpty(unlisted))
            {
                _line.text = (first ? "FIRST RUN" : "REPLAY") + "  -  UNLISTED";
                _note.text = unlisted + (first ? " Your first attempt was used." : "");
            }
            _note.enableWordWrapping = true; // a long unlisted note must wrap, not ellipsis
            _note.rectTransform.sizeDelta = new Vector2(700f, 66f); // fits two lines

            // Shows the panel on top, plays a sound and scales the card from 0.85 to 1 over 0.3 s,
            // with OutBack overshooting past 1 before settling.
            _root.gameObject.SetActive(true);
            _root.SetAsLastSibling();
            SoundFx.MatchFound();
            Core.I.Ui.StartCoroutine(Tween.Run(0.3f, k =>
                _card.localScale = Vector3.one * Mathf.LerpUnclamped(0.85f, 1f, Ease.OutBack(k)), null));
        }

        /// <summary>
        /// Each frame while visible, the cursor is unlocked and shown again, undoing anything that
        /// locked it in the meantime.
        /// </summary>
        public void Tick()
        {
            if (!Visible) return;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        // Closes the panel; from inside a game this leaves to the menu,
        // otherwise it returns to the lobby.
        void Continue()
        {
            SoundFx.Click();
            _root.gameObject.SetActive(false);
            // Inside a game the lobby step is skipped: the player goes straight to the menu.
            if (GameDirector.InGame) { Core.I.Director.LeaveToMenu(); return; }
            Core.I.Ui.ShowLobby();
        }

        /// <summary>
        /// Hides without a sound or any navigation, unlike Continue.
        /// </summary>
        public void Hide()
        {
            _root.gameObject.SetActive(false);
        }
    }
}
