// Stand-in for TextMeshPro text (TMP_Text, TextMeshProUGUI, its text info): plain state for the plug-in's code; not the real TextMeshPro package.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    public enum TextAlignmentOptions
    {
        TopLeft, Top, TopRight, Left, Center, Right, MidlineLeft, Midline, MidlineRight, BottomLeft, Bottom, BottomRight,
    }

    public enum TextOverflowModes { Overflow, Ellipsis, Truncate }

    [Flags]
    public enum TMP_VertexDataUpdateFlags { None = 0, Colors32 = 16 }

    /// <summary>A font: only held and handed on here, nothing is rasterised.</summary>
    public class TMP_FontAsset : ScriptableObject { }

    public struct TMP_CharacterInfo
    {
        public bool isVisible;
        public int materialReferenceIndex;
        public int vertexIndex;
    }

    public struct TMP_LinkInfo
    {
        internal string id;
        public int linkTextfirstCharacterIndex;
        public int linkTextLength;

        public string GetLinkID() => id;
    }

    public struct TMP_MeshInfo
    {
        public Color32[] colors32;
    }

    /// <summary>Characters, links and vertex colours of a text: four vertices per visible character.</summary>
    public class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
        public int linkCount;
        public TMP_LinkInfo[] linkInfo = new TMP_LinkInfo[0];
        /// <summary>
        /// There is a single mesh entry, so every character's materialReferenceIndex stays 0 and
        /// points at it, whatever materials the text would use in TextMeshPro.
        /// </summary>
        public TMP_MeshInfo[] meshInfo = { new TMP_MeshInfo { colors32 = new Color32[0] } };

        internal static TMP_TextInfo Build(string text, bool richText, Color32 color)
        {
            var chars = new List<TMP_CharacterInfo>();
            var links = new List<TMP_LinkInfo>();
            int open = -1, visible = 0;
            foreach (var (c, tag) in TMP_Text.Glyphs(text, richText))
            {
                if (tag != null)
                {
                    if (tag.StartsWith("link=", StringComparison.OrdinalIgnoreCase))
                    {
                        links.Add(new TMP_LinkInfo { id = tag.Substring(5).Trim('"', '\''), linkTextfirstCharacterIndex = chars.Count });
                        open = links.Count - 1;
                    }
                    else if (tag.Equals("/link", StringComparison.OrdinalIgnoreCase) && open >= 0)
                    {
                        var l = links[open];
                        l.linkTextLength = chars.Count - l.linkTextfirstCharacterIndex;
                        links[open] = l;
                        open = -1;
                    }
                    continue;
                }
                bool shown = !char.IsWhiteSpace(c);
                chars.Add(new TMP_CharacterInfo { isVisible = shown, vertexIndex = shown ? visible * 4 : 0 });
                if (shown) visible++;
            }
            if (open >= 0)
            {
                var l = links[open];
                l.linkTextLength = chars.Count - l.linkTextfirstCharacterIndex;
                links[open] = l;
            }
            var colors = new Color32[visible * 4];
            for (int i = 0; i < colors.Length; i++) colors[i] = color;
            return new TMP_TextInfo
            {
                characterCount = chars.Count, characterInfo = chars.ToArray(),
                linkCount = links.Count, linkInfo = links.ToArray(),
                meshInfo = new[] { new TMP_MeshInfo { colors32 = colors } },
            };
        }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private string _text = "";
        private bool _richText = true;
        private TMP_TextInfo _info;

        public virtual string text
        {
            get => _text;
            set { if (_text == (value ?? "")) return; _text = value ?? ""; SetVerticesDirty(); }
        }

        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public float characterSpacing { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;
        public int maxVisibleLines { get; set; } = 99999;
        public bool richText { get => _richText; set { if (_richText == value) return; _richText = value; SetVerticesDirty(); } }
        /// <summary>Left, top, right, bottom.</summary>
        public Vector4 margin { get; set; }

        /// <summary>Built again after the text, rich-text flag or colour changed; vertex colours start at the label's colour.</summary>
        public TMP_TextInfo textInfo => _info ?? (_info = TMP_TextInfo.Build(_text, _richText, color));

        public override void SetVerticesDirty()
        {
            base.SetVerticesDirty();
            _info = null;
        }

        // Nothing is drawn here: the edited vertex colours stay in textInfo.
        public virtual void UpdateVertexData(TMP_VertexDataUpdateFlags flags) { }

        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity);

        /// <summary>
        /// An estimate from character counts (a character is about 0.55 of the font size wide, a
        /// line 1.2 high), wrapped at word breaks when wrapping is on and a finite width is given.
        /// </summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float size = fontSize > 0 ? fontSize : 36f;
            float charW = size * 0.55f + characterSpacing * size * 0.01f, lineH = size * 1.2f;
            float inner = width - margin.x - margin.z;
            bool wrap = enableWordWrapping && !float.IsInfinity(width) && width > 0 && inner > charW;
            var plain = new StringBuilder();
            foreach (var (c, tag) in Glyphs(text ?? "", richText)) if (tag == null) plain.Append(c);
            int lines = 0;
            float widest = 0;
            foreach (var raw in plain.ToString().Split('\n'))
            {
                float line = 0;
                lines++;
                foreach (var word in raw.Split(' '))
                {
                    float w = word.Length * charW, gap = line > 0 ? charW : 0;
                    if (wrap && line > 0 && line + gap + w > inner)
                    {
                        widest = Mathf.Max(widest, line);
                        lines++;
                        line = w;
                    }
                    else line += gap + w;
                }
                widest = Mathf.Max(widest, line);
            }
            return new Vector2(widest + margin.x + margin.z, lines * lineH + margin.y + margin.w);
        }

        /// <summary>The text's characters in order, with each rich-text tag given as its inner text instead.</summary>
        internal static IEnumerable<(char c, string tag)> Glyphs(string text, bool richText)
        {
            for (int i = 0; i < text.Length; i++)
            {
                if (richText && text[i] == '<')
                {
                    int end = text.IndexOf('>', i + 1), next = text.IndexOf('<', i + 1);
                    // Any bracketed run with no '<' inside is taken as a tag here, while
                    // TextMeshPro treats only tags it recognises as markup and shows unknown ones
                    // as text.
                    if (end > i + 1 && (next < 0 || next > end))
                    {
                        yield return ('\0', text.Substring(i + 1, end - i - 1));
                        i = end;
                        continue;
                    }
                }
                yield return (text[i], null);
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
