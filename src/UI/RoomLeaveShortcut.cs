namespace LCF.UI;

/// <summary>
/// Double-Esc leave shortcut for the room hub. The first Esc arms the shortcut; a second Esc
/// while armed means leave. Pure state, driven once per input read.
/// </summary>
internal sealed class RoomLeaveShortcut
{
    internal bool Armed { get; private set; }

    /// <summary>
    /// Reads this frame's input once. escape is "the player pressed Esc this frame"; otherAction
    /// is any other player action. Returns true exactly once, when a second Esc arrives while armed.
    /// </summary>
    internal bool Tick(bool escape, bool otherAction, bool blocked)
    {
        // any other input, or a blocked state, means the player is doing something else: never look like a double Esc
        if (blocked || otherAction)
        {
            Reset();
            return false;
        }

        // An idle frame leaves the armed state alone, so the two presses may be any number of
        // frames apart.
        if (!escape)
        {
            return false;
        }

        if (Armed)
        {
            // Disarm before reporting, so a third Esc starts a new pair instead of leaving again.
            Reset();
            return true;
        }

        Armed = true;
        return false;
    }

    internal void Reset() => Armed = false;
}
