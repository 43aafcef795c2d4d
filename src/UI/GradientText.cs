using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace LCF.UI
{
/// <summary>Animated gradient for text tagged <c>&lt;link="lcfg|#rrggbb|#rrggbb|..."&gt;like this&lt;/link&gt;</c>: the
/// stops are spread across the <b>tagged letters</b> (not the whole label) and slide along them.
///
/// Works by rewriting each tagged character's vertex colours every frame.</summary>
public class GradientText : MonoBehaviour
{
    public const string LinkPrefix = "lcfg|";

    /// <summary>Shared attach point so call sites just say GradientText.On(label).</summary>
    public static void On(TMP_Text t)
    {
        // Adds at most one component per label.
        if (t != null && t.GetComponent<GradientText>() == null) t.gameObject.AddComponent<GradientText>();
    }

    private const float Speed = 0.35f;   // cycles per second
    private const float Span = 0.5f;     // half a cycle maps across the tagged letters (ping-pong, so 0->1 over Span)

    private TMP_Text _text;
    private readonly Dictionary<string, Color32[]> _parsed = new Dictionary<string, Color32[]>();

    private void Awake() { _text = GetComponent<TMP_Text>(); }

    private void LateUpdate()
    {
        // Without rich text the link tags aren't parsed, so there are no links to colour.
        if (_text == null || !_text.isActiveAndEnabled || !_text.richText) return;
        var info = _text.textInfo;
        if (info == null || info.linkCount == 0 || info.characterCount == 0) return;

        bool dirty = false;
        float slide = Time.unscaledTime * Speed;
        for (int l = 0; l < info.linkCount; l++)
        {
            var link = info.linkInfo[l];
            var id = link.GetLinkID();
            // Links without the prefix are left alone.
            if (id == null || !id.StartsWith(LinkPrefix)) continue;
            var stops = Stops(id);
            // A gradient needs two stops, so ids with fewer parseable colours are skipped.
            if (stops == null || stops.Length < 2) continue;

            int nChars = link.linkTextLength;
            for (int k = 0; k < nChars; k++)
            {
                int idx = link.linkTextfirstCharacterIndex + k;
                // Indices only rise from here, so the rest of the link is out of range too.
                if (idx < 0 || idx >= info.characterCount) break;
                var ch = info.characterInfo[idx];
                // Invisible characters such as spaces have no quad to colour.
                if (!ch.isVisible) continue;

                // Position along the tagged letters (0..1) + per-frame slide, ping-ponged so there's no hard
                // seam where the gradient wraps.
                float local = nChars <= 1 ? 0f : (float)k / (nChars - 1);
                float p = local * Span - slide;
                // A triangle wave over the fraction of p: 0 gives 0, 0.5 gives 1, and 1 gives 0
                // again. For example, p = 0.25 gives t = 0.5, and p = -0.1 has fraction 0.9 and
                // gives 0.2.
                float t = 1f - Mathf.Abs(2f * (p - Mathf.Floor(p)) - 1f);

                var c = Sample(stops, t);
                var mesh = info.meshInfo[ch.materialReferenceIndex];
                if (mesh.colors32 == null || ch.vertexIndex + 3 >= mesh.colors32.Length) continue;
                c.a = mesh.colors32[ch.vertexIndex].a;   // keep the label's own (fade) alpha
                // Each character is a four-vertex quad.
                for (int v = 0; v < 4; v++) mesh.colors32[ch.vertexIndex + v] = c;
                dirty = true;
            }
        }
        if (dirty) _text.UpdateVertexData(TMP_VertexDataUpdateFlags.Colors32);
    }

    private Color32[] Stops(string id)
    {
        if (_parsed.TryGetValue(id, out var arr)) return arr;
        // Parts that aren't valid HTML colours are dropped.
        var parts = id.Substring(LinkPrefix.Length).Split('|');
        var list = new List<Color32>();
        foreach (var hex in parts)
            if (ColorUtility.TryParseHtmlString(hex, out var c)) list.Add(c);
        arr = list.ToArray();
        // Don't let this cache grow forever.
        if (_parsed.Count > 64) _parsed.Clear();
        _parsed[id] = arr;
        return arr;
    }

    private static Color32 Sample(Color32[] stops, float t)
    {
        // With three stops and t = 0.75, f = 1.5 and i = 1, giving halfway between stops 1 and 2.
        // At t = 1, i is capped at 1, so the result is the last stop.
        float f = Mathf.Clamp01(t) * (stops.Length - 1);
        int i = Mathf.Min((int)f, stops.Length - 2);
        return Color32.Lerp(stops[i], stops[i + 1], f - i);
    }
}
}
