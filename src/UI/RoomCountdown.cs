using System;

namespace LCF.UI;

/// <summary>
/// Last seconds cadence for the room hub: the countdown is anchored on a broadcast
/// remainder in milliseconds. The boundary is re-anchored when a new remainder (or a fresh
/// room) is received and ticks locally in between. TakeChime fires once per 3, 2, 1
/// boundary; pure state with an injected clock.
/// </summary>
public sealed class RoomCountdown
{
    private string? _room;
    private double _until;
    private int _lastChime;

    public bool Running { get; private set; }

    /// <summary>Anchor the countdown on a broadcast remainder (null means stopped).</summary>
    public void Sync(string? room, long? remainingMs, double now)
    {
        // a changed room, a stop, or returning after a stop may be a new game, so the chime from the previous countdown is allowed again
        if (_room != room || !Running || remainingMs == null)
        {
            _lastChime = 0;
        }

        _room = room;
        Running = remainingMs != null;
        // Negative remainders clamp to zero. For example, now 10.0 with 2500 ms gives an end of
        // 12.5, which Seconds reads as 3.
        _until = now + Math.Max(0L, remainingMs ?? 0L) / 1000.0;
    }

    /// <summary>Whole seconds left, rounded up so 2.1s reads as 3; 0 when not running.</summary>
    public int Seconds(double now) =>
        Running ? Math.Max(0, (int)Math.Ceiling(_until - now)) : 0;

    /// <summary>True exactly once per 3, 2, 1 boundary as it ticks down.</summary>
    public bool TakeChime(double now)
    {
        var s = Seconds(now);
        // Only seconds 3 to 1 chime, and neither the last chimed second nor one above it chimes
        // again. A same-room re-sync while running keeps that memory.
        if (s < 1 || s > 3 || (_lastChime > 0 && s >= _lastChime))
        {
            return false;
        }

        _lastChime = s;
        return true;
    }
}
