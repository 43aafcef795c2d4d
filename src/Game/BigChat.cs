using System;
using System.Collections.Generic;

namespace LCF.Game;

/// <summary>A longer chat log than the HUD keeps: every line the HUD adds to its own short history
/// is kept here too, up to <see cref="Lines"/>, and shown in the HUD's chat text.</summary>
public static class BigChat
{
    public const int Lines = 12;
    static readonly List<string> _lines = new();
    static readonly List<string> _seen = new(); // the HUD's history as last read
    static HUDManager _hud;

    public static void Tick(HUDManager hud)
    {
        var history = hud != null ? hud.ChatMessageHistory : null;
        if (history == null || hud.chatText == null) return;
        if (_hud != hud) { _hud = hud; _lines.Clear(); _seen.Clear(); }
        // The HUD appends at the end and drops from the front, so the lines after the longest
        // overlap of the last read's end with the history's start are new.
        int n = Math.Min(_seen.Count, history.Count);
        while (n > 0 && !Overlaps(history, n)) n--;
        if (n == history.Count && n == _seen.Count) return;
        for (int i = n; i < history.Count; i++) _lines.Add(history[i]);
        _seen.Clear(); _seen.AddRange(history);
        if (n == history.Count) return;
        if (_lines.Count > Lines) _lines.RemoveRange(0, _lines.Count - Lines);
        hud.chatText.text = string.Join("\n", _lines);
    }

    /// <summary>Drops the kept lines, so the HUD's next lines start a new log.</summary>
    public static void ClearHistory(HUDManager hud)
    {
        _hud = hud; _lines.Clear(); _seen.Clear();
    }

    static bool Overlaps(List<string> history, int n)
    {
        for (int i = 0; i < n; i++)
            if (history[i] != _seen[_seen.Count - n + i]) return false;
        return true;
    }
}
