// UI building blocks: a press/hover bar, catalogue-based localization of
// interface text, a component that keeps a text field localized, and labels
// for game events.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using LCF.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LCF.UI
{
    // Horizontal press/hover feedback for a control bar: the fill brightens and
    // the content shifts a few pixels on hover (the leading edge stretches
    // to meet it), and recedes on release. Eased both ways.
    public class BarHover : MonoBehaviour,
                            IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Child that slides when MoveSelf is off. LateUpdate also searches it for labels and
        /// icons, falling back to this transform when it is null.
        /// </summary>
        private RectTransform _content;
        private Image _fill;
        private Image _edge;
        /// <summary>
        /// Fill colours at rest and at full hover. _base is read from the fill in Init, so the fill
        /// must show its resting colour at that moment.
        /// </summary>
        private Color _base, _hover;
        /// <summary>
        /// Horizontal offset in pixels at full hover. A value of 0 leaves every position unchanged.
        /// </summary>
        private float _shift;
        /// <summary>
        /// Hover progress from 0 (rest) to 1 (full hover). It moves linearly, and easing is applied
        /// only when it is rendered in Apply.
        /// </summary>
        private float _t;
        private bool _over;
        private Button _btn;     // a disabled/busy button must not animate on hover

        // On hover the labels invert to ink, together with any "Icon" or
        // "Caret" graphics in the bar.
        public bool Invert;

        // The whole button is the pressable thing: its own rect slides a few px
        // and its thin tick-frame brightens.
        public bool MoveSelf;
        /// <summary>
        /// Anchored position captured in Init. With MoveSelf, every Apply places the rect relative
        /// to this point.
        /// </summary>
        private Vector2 _home;
        private Image[] _frame;
        /// <summary>
        /// Only the first frame edge's colour is stored, and it serves as the resting colour for
        /// every edge.
        /// </summary>
        private Color _frameBase;
        /// <summary>
        /// Gathered lazily on the first hover with Invert set. Null means "not gathered yet", which
        /// is also what Refresh restores.
        /// </summary>
        private TextMeshProUGUI[] _labels;
        private Color[] _labelBase;
        private Graphic[] _icons;       // caret + icon: coloured, never TMP text
        private Color[] _iconBase;

        /// <summary>
        /// Must run before any effect shows, because Apply returns early while _fill is null. The
        /// frame edges are looked up by child name under this transform, and any that are missing
        /// are simply left out.
        /// </summary>
        public void Init(RectTransform content, Image fill, Color hover, Image edge = null, float shift = 0f)
        {
            _content = content;
            _fill = fill;
            _base = fill.color;
            _hover = hover;
            _edge = edge;
            _shift = shift;
            _btn = GetComponent<Button>();
            _home = ((RectTransform)transform).anchoredPosition;
            // The button's tick-frame edges, where present.
            _frame = new[] { "EdgeT", "EdgeB", "EdgeL", "EdgeR" }
                .Select(n => transform.Find(n)?.GetComponent<Image>())
                .Where(i => i != null)
                .ToArray();
            if (_frame.Length > 0) _frameBase = _frame[0].color;
        }

        // Reset to the base look and drop the label cache — the language can change
        // between opens, and a stale cache would stop a rebuilt screen inverting.
        public void Refresh()
        {
            // Apply runs before the cache is dropped. Labels and icons still cached are therefore
            // restored to their stored base colours before the references are forgotten.
            _t = 0f;
            Apply();
            _labels = null;
        }

        /// <summary>
        /// The hover sound plays only for an interactable button, or never when there is no Button;
        /// the hover flag is set either way.
        /// </summary>
        public void OnPointerEnter(PointerEventData e) { _over = true; if (_btn != null && _btn.interactable) SoundFx.Hover(); }
        public void OnPointerExit(PointerEventData e) { _over = false; }
        /// <summary>
        /// Snaps straight to rest without easing, so a bar hidden mid-hover reappears
        /// unhighlighted.
        /// </summary>
        private void OnDisable() { _over = false; _t = 0f; Apply(); }

        private void LateUpdate()
        {
            // A non-interactable button eases back to rest even while the pointer stays over it.
            float target = _over && (_btn == null || _btn.interactable) ? 1f : 0f;
            // Once _t sits at its target, nothing is written each frame.
            if (Mathf.Approximately(_t, target)) return;
            // Gathering includes inactive children (the true argument). Base colours are captured
            // just before the first move away from rest, so they hold the un-hovered look.
            if (Invert && _labels == null && target > 0f)
            {
                Transform root = _content != null ? _content : transform;
                _labels = root.GetComponentsInChildren<TextMeshProUGUI>(true);
                _labelBase = Array.ConvertAll(_labels, l => l.color);
                // Icons and carets invert along with the labels.
                _icons = Array.FindAll(root.GetComponentsInChildren<Graphic>(true),
                    g => g.name == "Icon" || g.name == "Caret");
                _iconBase = Array.ConvertAll(_icons, g => g.color);
            }
            // Unscaled time keeps the animation running when the time scale is zero. Rising at 14
            // per second takes about 0.07 s from 0 to 1; falling at 8 per second takes 0.125 s.
            _t = Mathf.MoveTowards(_t, target, Time.unscaledDeltaTime * (target > _t ? 14f : 8f));
            Apply();
        }

        private void Apply()
        {
            if (_fill == null) return;
            float e = Ease.OutCubic(_t);
            // e is the eased progress. The fill, offsets, frame, edge width and inverted colours
            // all interpolate by the same value.
            _fill.color = Color.Lerp(_base, _hover, e);
            // Either the button itself moves from its home position, or its
            // content child shifts inside it.
            if (MoveSelf) ((RectTransform)transform).anchoredPosition = _home + new Vector2(_shift * e, 0f);
            else if (_content != null) _content.anchoredPosition = new Vector2(_shift * e, 0f);
            // Frame edges change colour only in MoveSelf mode, although Init collects them in both
            // modes.
            if (MoveSelf)
            {
                // The surrounding frame brightens towards orange with the press.
                foreach (var f in _frame)
                    if (f != null) f.color = Color.Lerp(_frameBase, UiKit.Orange, e);
            }
            // The edge width runs from 3 to 8 px with e, and its height delta is forced to 0; for
            // example, e = 0.5 gives a width of 5.5.
            if (_edge != null) _edge.rectTransform.sizeDelta = new Vector2(Mathf.Lerp(3f, 8f, e), 0f);
            // _labelBase and _iconBase are parallel to _labels and _icons and are only filled
            // together in LateUpdate. Null entries from destroyed objects are skipped.
            if (Invert && _labels != null)
            {
                for (int i = 0; i < _labels.Length; i++)
                    if (_labels[i] != null) _labels[i].color = Color.Lerp(_labelBase[i], UiKit.Ink, e);
                for (int i = 0; i < _icons.Length; i++)
                    if (_icons[i] != null) _icons[i].color = Color.Lerp(_iconBase[i], UiKit.Ink, e);
            }
        }
    }

    // English source text remains at every call site and is translated through
    // per-language JSON catalogues; a missing or malformed entry is skipped, so
    // the English source text is shown instead.
    public static class Localization
    {
        /// <summary>
        /// Each id is also a catalogue file name (id + ".json") and must line up index by index
        /// with LanguageNames.
        /// </summary>
        public static readonly string[] LanguageIds = { "en", "ko", "ru", "fr", "ja" };
        public static readonly string[] LanguageNames =
        {
            "English", "한국어", "Русский", "Français", "日本語"
        };
        public static string CurrentLanguage { get; private set; } = "en";
        /// <summary>
        /// Incremented on each actual language change. LocalizationBinding compares its stored
        /// value with this to decide when to re-render.
        /// </summary>
        public static int Revision { get; private set; }
        /// <summary>
        /// Callbacks from Initialize: _save receives the chosen id, and _warn receives problem
        /// messages. Either may be null.
        /// </summary>
        private static System.Action<string> _save;
        private static System.Action<string> _warn;
        /// <summary>
        /// Raised only after the cache is cleared and Revision is bumped, so handlers calling Text
        /// already see the new language.
        /// </summary>
        public static event System.Action Changed;

        /// <summary>
        /// Rebuilds all catalogues from the directory. A missing file leaves that language without
        /// a catalogue. A file that fails to read, parse or validate is reported through warn and
        /// skipped, and its text then falls back as described in Text.
        /// </summary>
        public static void Initialize(string directory, string selected = "en",
                                      System.Action<string> save = null,
                                      System.Action<string> warn = null)
        {
            _save = save;
            _warn = warn;
            Catalogs.Clear();
            foreach (string id in LanguageIds)
            {
                try
                {
                    string path = Path.Combine(directory ?? "", id + ".json");
                    if (File.Exists(path)) Catalogs[id] = ReadCatalog(path, id);
                }
                catch (Exception e)
                {
                    _warn?.Invoke("LCF language " + id + ": " + e.Message + "; using English source text.");
                }
            }
            // Blanking the language means SetLanguage always sees a change. Even re-selecting "en"
            // clears the cache, bumps Revision and raises Changed for the freshly loaded
            // catalogues.
            CurrentLanguage = "";
            SetLanguage(selected);
        }

        /// <summary>
        /// An unknown or null id falls back to "en" and returns false. The result is true only for
        /// a listed id.
        /// </summary>
        public static bool SetLanguage(string id)
        {
            bool ok = Array.IndexOf(LanguageIds, id ?? "") >= 0;
            string value = ok ? id : "en";
            // If an invalid request lands on the "en" that is already current, "en" is still
            // passed to _save, but no event fires.
            if (CurrentLanguage == value) { if (!ok) _save?.Invoke(value); return ok; }
            CurrentLanguage = value;
            Cache.Clear();
            Revision++;
            _save?.Invoke(value);
            Changed?.Invoke();
            return ok;
        }

        public static string CurrentLanguageName
        {
            get
            {
                int i = Array.IndexOf(LanguageIds, CurrentLanguage);
                // An id not in the list, such as the blank value during Initialize, reports the
                // first name.
                return LanguageNames[i < 0 ? 0 : i];
            }
        }

        public static string Text(string source)
        {
            // Null becomes "" and "" stays "", both without touching the cache.
            if (string.IsNullOrEmpty(source)) return source ?? "";
            Catalog catalog;
            // With neither the current nor the English catalogue loaded, text passes through
            // untranslated and is not cached.
            if (!Catalogs.TryGetValue(CurrentLanguage, out catalog)
                && !Catalogs.TryGetValue("en", out catalog)) return source;
            string cached;
            // The cache is keyed by source alone. It matches the current language only because
            // SetLanguage clears it on each change.
            if (Cache.TryGetValue(source, out cached)) return cached;
            string v = Translate(source, catalog, 0);
            Catalog english;
            // If the current catalogue leaves the text unchanged, the English catalogue is tried
            // next. English entries whose value differs from their key therefore also apply under
            // other languages.
            if (v == source && CurrentLanguage != "en" && Catalogs.TryGetValue("en", out english))
                v = Translate(source, english, 0);
            // At 4096 entries the cache is emptied entirely rather than trimmed.
            if (Cache.Count >= 4096) Cache.Clear();
            Cache[source] = v;
            return v;
        }

        /// <summary>
        /// Parses one catalogue file. Missing metadata throws, which Initialize catches. Invalid
        /// entries are only reported and skipped, so one bad entry never discards the whole
        /// language.
        /// </summary>
        private static Catalog ReadCatalog(string path, string id)
        {
            JObject root = JObject.Parse(File.ReadAllText(path));
            JObject strings;
            if ((string)root["language"] != id || (strings = root["strings"] as JObject) == null)
                throw new FormatException("Expected matching language metadata and a strings object");
            Catalog catalog = new Catalog();
            foreach (JProperty property in strings.Properties())
            {
                string source = property.Name;
                string value = property.Value.Type == JTokenType.String ? (string)property.Value : null;
                // An entry is kept only if its value is a non-empty string, its placeholder
                // indices match the source's with equal counts in any order, and its tags match in
                // the same order. For example, "{0} vs {1}" may become "{1} contre {0}", but a
                // value of just "{0}" is rejected.
                if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(value)
                    || !Placeholders(source).SequenceEqual(Placeholders(value))
                    || !RichTag.Matches(source).Cast<Match>().Select(m => m.Value)
                        .SequenceEqual(RichTag.Matches(value).Cast<Match>().Select(m => m.Value)))
                    _warn?.Invoke("LCF language " + id + ": invalid placeholders or markup for '" + source + "'.");
                else
                {
                    MatchCollection placeholders = Placeholder.Matches(source);
                    // Entries without placeholders are plain literals, looked up by exact ordinal
                    // key.
                    if (placeholders.Count == 0)
                    {
                        catalog.Strings[source] = value;
                        // The largest leading and trailing whitespace over all literal keys bounds
                        // how much whitespace TryLiteral keeps when it peels a source. For
                        // example, a key " OK" makes LeadingWhitespace at least 1.
                        catalog.LeadingWhitespace = Math.Max(catalog.LeadingWhitespace,
                            source.Length - source.TrimStart().Length);
                        catalog.TrailingWhitespace = Math.Max(catalog.TrailingWhitespace,
                            source.Length - source.TrimEnd().Length);
                    }
                    else if (value != source)
                    {
                        // Templates identical to their source are dropped by the check above. This
                        // text without placeholders and tags must contain a letter, so a bare
                        // "{0}" or "<b>{0}</b>" never becomes a match-everything pattern.
                        string withoutPlaceholders = Placeholder.Replace(source, "");
                        string plainText = RichTag.Replace(withoutPlaceholders, "");
                        if (!plainText.Any(char.IsLetter))
                        {
                            _warn?.Invoke("LCF language " + id + ": template has no identifying text: '" + source + "'.");
                            continue;
                        }
                        // Captures may span line breaks only when the template itself has them;
                        // otherwise a single-line template cannot swallow several lines.
                        string openRepeatable = source.IndexOf('\n') >= 0 || source.IndexOf('\r') >= 0
                            ? @"[\s\S]*?" : @"[^\r\n]*?";
                        // For example, "{0} killed {1}" becomes \A(?<p0>[^\r\n]*?)\ killed\
                        // (?<p1>[^\r\n]*?)\z. The surrounding text is escaped and the whole input
                        // must match.
                        StringBuilder pattern = new StringBuilder(@"\A");
                        HashSet<string> captures = new HashSet<string>();
                        int cursor = 0;
                        foreach (Match placeholder in placeholders)
                        {
                            pattern.Append(Regex.Escape(source.Substring(cursor, placeholder.Index - cursor)));
                            string name = placeholder.Groups[1].Value;
                            // The first use of an index opens a named group. A repeat becomes a
                            // backreference, so every position with that index must hold identical
                            // text.
                            pattern.Append(captures.Add(name)
                                ? "(?<p" + name + ">" + openRepeatable + ")"
                                : @"\k<p" + name + ">");
                            cursor = placeholder.Index + placeholder.Length;
                        }
                        pattern.Append(Regex.Escape(source.Substring(cursor))).Append(@"\z");
                        string withoutRich = RichTag.Replace(source, "");
                        // Templates like "{0}s", "{0} ago" or "{0} kills" (with tags removed)
                        // record which capture must hold a number. This stops "{0}s" from matching
                        // a word such as "Hours".
                        Match numericUnit = NumericUnitTemplate.Match(withoutRich);
                        if (!numericUnit.Success) numericUnit = NumericCounterTemplate.Match(withoutRich);
                        // A 30 ms match timeout bounds each attempt. Specificity counts the
                        // literal characters, and MarkupSpecificity counts the tag characters.
                        catalog.Templates.Add(new Template
                        {
                            Pattern = new Regex(pattern.ToString(), RegexOptions.CultureInvariant,
                                TimeSpan.FromMilliseconds(30)),
                            Translation = value,
                            NumericCapture = numericUnit.Success ? "p" + numericUnit.Groups["index"].Value : null,
                            Specificity = plainText.Length,
                            MarkupSpecificity = withoutPlaceholders.Length - plainText.Length,
                            CaptureCount = captures.Count
                        });
                    }
                }
            }
            // Most literal text first, then most markup, then fewest captures. For example, "{0}
            // killed {1}" (8 literal characters) is tried before "{0} kills" (6).
            catalog.Templates.Sort((a, b) => {
                int order = b.Specificity.CompareTo(a.Specificity);
                if (order != 0) return order;
                order = b.MarkupSpecificity.CompareTo(a.MarkupSpecificity);
                return order != 0 ? order : a.CaptureCount.CompareTo(b.CaptureCount);
            });
            return catalog;
        }

        /// <summary>
        /// Placeholder indices sorted ordinally with duplicates kept, so "{0} {0}" and "{0}"
        /// compare unequal.
        /// </summary>
        private static IEnumerable<string> Placeholders(string text)
        {
            return Placeholder.Matches(text).Cast<Match>().Select(m => m.Groups[1].Value)
                .OrderBy(s => s, StringComparer.Ordinal);
        }

        /// <summary>
        /// Tries an exact or peeled literal first, then templates against each input window. After
        /// that it recursively peels one layer (a prefix, a trailing underscore, whitespace, an
        /// outer tag pair, lines, or tag-separated runs), translating the rest and keeping the
        /// peeled parts verbatim.
        /// </summary>
        private static string Translate(string source, Catalog catalog, int depth)
        {
            string exact;
            if (TryLiteral(source, catalog, depth, out exact)) return exact;
            List<TemplateInput> inputs = TemplateInputs(source, depth);
            // Templates form the outer loop, so the most specific template wins on any window
            // before a less specific one is tried.
            foreach (Template template in catalog.Templates)
                foreach (TemplateInput input in inputs)
                    try
                    {
                        Match match = template.Pattern.Match(input.Value);
                        // When a numeric capture is required, its text with tags removed and
                        // trimmed must satisfy NumericValue. For example, "12s" passes, while
                        // "Hours" against "{0}s" gives "Hour" and fails.
                        if (match.Success && (template.NumericCapture == null
                            || NumericValue.IsMatch(RichTag.Replace(match.Groups[template.NumericCapture].Value, "").Trim())))
                            return source.Substring(0, input.Start) + Placeholder.Replace(template.Translation,
                                p => match.Groups["p" + p.Groups[1].Value].Value)
                                + source.Substring(input.End);
                    }
                    catch (RegexMatchTimeoutException) { }
            // Recursion stops at MaxWrapperDepth, returning the remainder untranslated.
            if (depth >= MaxWrapperDepth) return source;
            // "> LCF // " must stay ahead of "> ", which is its own prefix, or the longer form
            // would never be peeled whole.
            foreach (string prefix in Prefixes)
                if (source.StartsWith(prefix, StringComparison.Ordinal))
                    return prefix + Translate(source.Substring(prefix.Length), catalog, depth + 1);
            if (source.EndsWith("_", StringComparison.Ordinal))
                return Translate(source.Substring(0, source.Length - 1), catalog, depth + 1) + "_";
            string trimmed = source.Trim();
            if (trimmed.Length > 0 && trimmed.Length != source.Length)
            {
                // The first occurrence of the trimmed text is exactly after the leading
                // whitespace, because the trimmed text begins with a non-whitespace character.
                int at = source.IndexOf(trimmed, StringComparison.Ordinal);
                return source.Substring(0, at) + Translate(trimmed, catalog, depth + 1)
                    + source.Substring(at + trimmed.Length);
            }
            int innerStart, innerEnd;
            if (TryOuterWrapper(source, out innerStart, out innerEnd))
                return source.Substring(0, innerStart)
                    + Translate(source.Substring(innerStart, innerEnd - innerStart), catalog, depth + 1)
                    + source.Substring(innerEnd);
            // Splits on '\n' only. A '\r' stays at the end of its line and is then kept by the
            // trim step.
            if (source.IndexOf('\n') >= 0)
                return string.Join("\n", source.Split('\n').Select(line =>
                    Translate(line, catalog, depth + 1)));
            // Last resort: text runs between tags are translated independently, and the tags
            // themselves are kept in place.
            MatchCollection tags = RichTag.Matches(source);
            if (tags.Count > 0)
            {
                StringBuilder translated = new StringBuilder();
                int cursor = 0;
                foreach (Match tag in tags)
                {
                    translated.Append(Translate(source.Substring(cursor, tag.Index - cursor), catalog, depth + 1));
                    translated.Append(tag.Value);
                    cursor = tag.Index + tag.Length;
                }
                return translated.Append(Translate(source.Substring(cursor), catalog, depth + 1)).ToString();
            }
            return source;
        }

        /// <summary>
        /// Lists the windows a template may match: at each level the current span and its trimmed
        /// form, then the inside of an outer tag pair. Inner levels are inserted first, and
        /// untrimmed comes before trimmed within a level. For example, "&lt;b&gt; Hi &lt;/b&gt;"
        /// yields " Hi ", "Hi", "&lt;b&gt; Hi &lt;/b&gt;".
        /// </summary>
        private static List<TemplateInput> TemplateInputs(string source, int depth)
        {
            List<TemplateInput> inputs = new List<TemplateInput>();
            int start = 0, end = source.Length;
            for (int level = depth; level <= MaxWrapperDepth; level++)
            {
                TemplateInput existing = new TemplateInput(source, start, end);
                while (start < end && char.IsWhiteSpace(source[start])) start++;
                while (end > start && char.IsWhiteSpace(source[end - 1])) end--;
                TemplateInput normalized = new TemplateInput(source, start, end);
                if (existing.Start != start || existing.End != end) inputs.Insert(0, normalized);
                inputs.Insert(0, existing);
                int innerStart, innerEnd;
                if (!TryOuterWrapper(normalized.Value, out innerStart, out innerEnd)) break;
                // end must be set from the old start before start moves, because innerStart and
                // innerEnd are relative to the previous window.
                end = start + innerEnd;
                start += innerStart;
            }
            return inputs;
        }

        /// <summary>
        /// Succeeds only when the text starts with an opening tag and ends with the matching
        /// closing tag (name compared case-insensitively), giving the bounds between them.
        /// </summary>
        private static bool TryOuterWrapper(string source, out int innerStart, out int innerEnd)
        {
            innerStart = 0;
            innerEnd = source.Length;
            MatchCollection tags = RichTag.Matches(source);
            if (tags.Count < 2 || tags[0].Index != 0 || tags[0].Value[1] == '/') return false;
            Match open = tags[0], close = tags[tags.Count - 1];
            string name = open.Groups["tag"].Value;
            if (close.Value[1] != '/' || close.Index + close.Length != source.Length
                || !string.Equals(close.Groups["tag"].Value, name, StringComparison.OrdinalIgnoreCase)) return false;
            // Counting only same-named tags rejects pairs that close early. In "<b>a</b>
            // <b>c</b>", the depth reaches 0 at the first </b>, so this is not one wrapper.
            int depth = 0;
            foreach (Match tag in tags)
                if (string.Equals(tag.Groups["tag"].Value, name, StringComparison.OrdinalIgnoreCase))
                {
                    depth += tag.Value[1] == '/' ? -1 : 1;
                    if (!ReferenceEquals(tag, close) && depth <= 0) return false;
                }
            innerStart = open.Length;
            innerEnd = close.Index;
            return true;
        }

        /// <summary>
        /// Exact lookup first. Otherwise it peels leading and trailing whitespace and tags, then
        /// tries each start and end pair in order and splices the first literal hit between the
        /// untouched outer parts.
        /// </summary>
        private static bool TryLiteral(string source, Catalog catalog, int depth, out string translated)
        {
            if (catalog.Strings.TryGetValue(source, out translated)) return true;
            translated = source;
            // Peeling is attempted only when the text starts or ends with whitespace, '<' or '>'.
            if (source.Length == 0 || (!char.IsWhiteSpace(source[0]) && source[0] != '<'
                && !char.IsWhiteSpace(source[source.Length - 1]) && source[source.Length - 1] != '>')) return false;
            string trimmed = source.Trim();
            string value;
            if (trimmed.Length > 0 && catalog.Strings.TryGetValue(trimmed, out value))
            {
                int at = source.IndexOf(trimmed, StringComparison.Ordinal);
                translated = source.Substring(0, at) + value + source.Substring(at + trimmed.Length);
                return true;
            }

            // Candidate starts begin at 0. Each whitespace run adds positions keeping at most
            // LeadingWhitespace of its characters, and each leading tag adds the position after
            // it. At most MaxWrapperDepth - depth tags are peeled from either side.
            List<int> starts = new List<int>{0};
            List<int> ends = new List<int>{source.Length};
            MatchCollection tags = RichTag.Matches(source);
            int i = 0, tag = 0, markup = 0;
            while (i < source.Length)
            {
                if (char.IsWhiteSpace(source[i]))
                {
                    int backup = i;
                    while (i < source.Length && char.IsWhiteSpace(source[i])) i++;
                    // For example, with LeadingWhitespace 1, "   <b>Go</b>" gives starts 0, 2, 3,
                    // 6 and ends 12, 8; the pair (6, 8) finds "Go".
                    for (int sep = Math.Min(catalog.LeadingWhitespace, i - backup); sep >= 0; sep--)
                        if (i - sep > backup) starts.Add(i - sep);
                }
                else if (tag < tags.Count && tags[tag].Index == i && markup < MaxWrapperDepth - depth)
                {
                    i += tags[tag].Length;
                    tag++; markup++;
                    starts.Add(i);
                }
                else break;
            }
            i = source.Length;
            tag = tags.Count - 1; markup = 0;
            while (i > 0)
            {
                if (char.IsWhiteSpace(source[i - 1]))
                {
                    int backup = i;
                    while (i > 0 && char.IsWhiteSpace(source[i - 1])) i--;
                    for (int sep = Math.Min(catalog.TrailingWhitespace, backup - i); sep >= 0; sep--)
                        if (i + sep < backup) ends.Add(i + sep);
                }
                else if (tag >= 0 && tags[tag].Index + tags[tag].Length == i && markup < MaxWrapperDepth - depth)
                {
                    i = tags[tag].Index;
                    tag--; markup++;
                    ends.Add(i);
                }
                else break;
            }
            // Wider spans are tried before narrower ones, so the largest matching key wins.
            foreach (int a in starts)
                foreach (int b in ends)
                    if (b > a && catalog.Strings.TryGetValue(source.Substring(a, b - a), out value))
                    {
                        translated = source.Substring(0, a) + value + source.Substring(b);
                        return true;
                    }
            return false;
        }

        /// <summary>
        /// Strings holds literal entries. Templates are sorted most specific first, and the
        /// whitespace fields hold the maxima over the literal keys.
        /// </summary>
        private sealed class Catalog { public readonly Dictionary<string, string> Strings = new Dictionary<string, string>(StringComparer.Ordinal); public readonly List<Template> Templates = new List<Template>(); public int LeadingWhitespace, TrailingWhitespace; }
        private sealed class Template { public Regex Pattern; public string Translation; public string NumericCapture; public int Specificity, MarkupSpecificity, CaptureCount; }
        /// <summary>
        /// A span of the source together with its own bounds, so a template match can be spliced
        /// back in place.
        /// </summary>
        private sealed class TemplateInput { public string Value; public int Start, End; public TemplateInput(string source, int start, int end) { Value = source.Substring(start, end - start); Start = start; End = end; } }
        private static readonly Regex Placeholder = new Regex(@"\{(\d+)\}", RegexOptions.CultureInvariant);
        private static readonly Regex NumericUnitTemplate = new Regex(@"\A\{(?<index>\d+)\}\s*(?:s|m|h|st|nd|rd|th)(?:\s+ago)?\z", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private static readonly Regex NumericCounterTemplate = new Regex(@"\A\{(?<index>\d+)\}[ \t]+(?:bans?|deaths?|players?|points?|items?|kills?|events?|match(?:es)?)(?:\{\d+\})?\z", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        /// <summary>
        /// An optional sign followed by digit groups separated by '.', ',', a space, a no-break
        /// space or a narrow no-break space; for example, "-3", "1,000" and "1 000" pass.
        /// </summary>
        private static readonly Regex NumericValue = new Regex(@"\A[+-]?[0-9]+(?:[., \u00a0\u202f][0-9]+)*\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Opening or closing tags from a fixed list of rich-text names, with an optional "=value"
        /// or attributes, matched case-insensitively.
        /// </summary>
        private static readonly Regex RichTag = new Regex(@"</?(?<tag>b|i|u|s|color|size|alpha|font|material|sprite|link|align|voffset|cspace|mspace|indent|line-indent|line-height|margin|mark|nobr|noparse|rotate|sub|sup|uppercase|lowercase|smallcaps|width)(?:=[^<>]*|\s+[^<>]*)?>",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        /// <summary>
        /// Loaded catalogues by language id; a language with no usable file has no entry.
        /// </summary>
        private static readonly Dictionary<string, Catalog> Catalogs = new Dictionary<string, Catalog>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> Cache = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Bounds both the translation recursion and the number of tags peeled from each side.
        /// </summary>
        private const int MaxWrapperDepth = 5;
        private static readonly string[] Prefixes = { "> LCF // ", "// ", "> " };
    }

    /// <summary>
    /// Keeps a text field showing the localized form of its source text. It re-renders on language
    /// changes and treats any outside write to the field as a new source.
    /// </summary>
    public sealed class LocalizationBinding : MonoBehaviour
    {
        /// <summary>
        /// Attaches a binding to the field if none exists yet and records the source text. An
        /// unchanged call only refreshes, so it is cheap to repeat every frame.
        /// </summary>
        public static void Set(TMP_Text target, string source, bool localize = true)
        {
            if (target == null) return;
            // Compared with ==, as the engine's placeholder for a missing component is not a real null.
            LocalizationBinding binding = target.GetComponent<LocalizationBinding>();
            if (binding == null) binding = target.gameObject.AddComponent<LocalizationBinding>();
            source = source ?? "";
            if (binding._target == target && binding._source == source && binding._localize == localize
                && target.text == binding._rendered) { binding.Refresh(); return; }
            binding._target = target;
            binding._source = source;
            // Recording the field's current text stops Refresh from mistaking it for an outside
            // write that would replace the new source.
            binding._rendered = target.text;
            binding._localize = localize;
            // -1 never equals Revision, which only counts up from 0, so the next Refresh always
            // renders.
            binding._revision = -1;
            binding.Refresh();
        }

        /// <summary>
        /// Subscription is paired with OnDisable, so an enabled binding holds exactly one handler.
        /// </summary>
        private void OnEnable() { Localization.Changed += Refresh; Refresh(); }
        private void OnDisable() { Localization.Changed -= Refresh; }
        /// <summary>
        /// Polls every frame to catch direct writes to the field that bypass Set.
        /// </summary>
        private void LateUpdate() { Refresh(); }
        private void Refresh()
        {
            if (_target == null) return;
            // Text differing from what was last rendered came from elsewhere and becomes the new
            // source, so it gets localized too.
            bool changed = _target.text != _rendered;
            if (changed) _source = _target.text ?? "";
            if (!changed && _revision == Localization.Revision) return;
            _rendered = _localize ? Localization.Text(_source) : _source;
            _revision = Localization.Revision;
            // Writes only when the text actually differs.
            if (_target.text != _rendered) _target.text = _rendered;
        }

        private TMP_Text _target;
        private string _source = "", _rendered = "";
        private bool _localize = true;
        private int _revision = -1;
    }

    /// <summary>
    /// Localized display labels for game events, built from the labels that Proto produces.
    /// </summary>
    internal static class LocalizedGameText
    {
        public static string EventLabel(string kind, string detail = null)
        {
            return Localization.Text(Proto.EventLabel(kind, detail));
        }

        /// <summary>
        /// Uses the Events list when it is non-empty, skipping null entries; otherwise it uses the
        /// single Event. Labels are joined with " + ", for example "A + B".
        /// </summary>
        public static string EventsLabel(GameSettings settings)
        {
            List<string> labels = new List<string>();
            if (settings.Events != null && settings.Events.Count > 0)
            {
                foreach (GameEvent e in settings.Events)
                    if (e != null) labels.Add(EventLabel(e.Kind, e.Detail));
            }
            else if (settings.Event != null) labels.Add(EventLabel(settings.Event.Kind, settings.Event.Detail));
            // The localized "NO EVENT" also appears when Events holds only null entries.
            return labels.Count > 0 ? string.Join(" + ", labels.ToArray()) : Localization.Text("NO EVENT");
        }
    }
}
