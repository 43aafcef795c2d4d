/*
 * Easing curves that map 0 to 1 progress, plus coroutine helpers that drive them on unscaled time
 * so they keep running when the time scale is zero. Run calls its step every frame and once more
 * at the end. Fade is Run applied to a CanvasGroup alpha with InOutSine.
 */
using System;
using System.Collections;
using UnityEngine;

namespace LCF.UI;

public static class Ease
{
    public static float OutCubic(float t) => 1 - Mathf.Pow(1 - t, 3);
    public static float OutQuart(float t) => 1 - Mathf.Pow(1 - t, 4);
    public static float InOutSine(float t) => -(Mathf.Cos(Mathf.PI * t) - 1) / 2;
    public static float InCubic(float t) => t * t * t;
    /// <summary>Slight overshoot at the end - for UI popups.</summary>
    public static float OutBack(float t)
    {
        var c = 1.70158f;
        // At t 1 both powers vanish and the result is exactly 1. Before that the curve rises
        // slightly above 1, which gives the overshoot.
        return 1 + (c + 1) * Mathf.Pow(t - 1, 3) + c * Mathf.Pow(t - 1, 2);
    }
    public static float OutElastic(float t)
    {
        if (t <= 0) return 0;
        if (t >= 1) return 1;
        return Mathf.Pow(2, -10 * t) * Mathf.Sin((t * 10 - 0.75f) * (2 * Mathf.PI / 3)) + 1;
    }
}

public static class Tween
{
    /// <summary>
    /// Coroutine driver: calls step(k) from 0 to 1 over duration seconds.
    /// Unscaled Time - works while the game is paused.
    /// </summary>
    public static IEnumerator Run(float duration, Action<float> step, Func<float, float> ease = null)
    {
        var t = 0f;
        while (t < duration)
        {
            t += Time.unscaledDeltaTime;
            var k = Mathf.Clamp01(t / duration);
            step(ease != null ? ease(k) : k);
            yield return null;
        }
        // This final step with k at 1 guarantees the end value. It matters most when duration is
        // zero or negative, because then the loop never runs.
        step(ease != null ? ease(1) : 1);
    }

    public static IEnumerator Wait(float seconds)
    {
        var t = 0f;
        while (t < seconds)
        {
            t += Time.unscaledDeltaTime;
            yield return null;
        }
    }

    public static IEnumerator Fade(CanvasGroup g, float from, float to, float duration)
    {
        return Run(duration, k =>
        {
            // A null or destroyed group is skipped, so a fade that outlives its target does not
            // throw.
            if (g != null) g.alpha = Mathf.Lerp(from, to, k);
        }, Ease.InOutSine);
    }
}
