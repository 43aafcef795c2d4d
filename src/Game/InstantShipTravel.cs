/*
 * Skips the waits in the ship's landing and takeoff coroutines while the active match asks for
 * instant travel. Harmony postfixes replace the coroutines returned by OpenShipDoors,
 * openingDoorsSequence and unloadSceneForAllPlayers with a wrapper that drops their WaitForSeconds
 * and WaitForSecondsRealtime yields. After openingDoorsSequence, the wrapper forces the ship and
 * door animators into their landed, open end states. On takeoff, a postfix on ShipLeave runs the
 * ship animator to its end and calls ShipHasLeft at once. A first-priority prefix on ShipHasLeft
 * lets it through once per departure, tracked per StartOfRound in a weak table that every landing
 * clears.
 */
using System.Collections;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace LCF.Game;

/// <summary>Skips the waiting in the ship's travel sequences while an LCF match
/// has instant takeoff or landing switched on.</summary>
internal static class InstantShipTravel
{
    private static bool TakeoffEnabled => GameDirector.Active && GameDirector.S.InstantTakeoff;

    /// <summary>
    /// Picks the landing or takeoff flag; both read false whenever no match is active.
    /// </summary>
    internal static bool Enabled(bool landing) => GameDirector.Active &&
        (landing ? GameDirector.S.InstantLanding : GameDirector.S.InstantTakeoff);

    /// <summary>Forget this round's departure state.</summary>
    internal static void ResetLanding(StartOfRound round) => States.Remove(round);

    /// <summary>
    /// Jumps layer 0 to the end (normalized time 1) of the named state and evaluates it with a
    /// zero-length Update, so the pose applies this frame. Returns false for a null animator or a
    /// state the controller lacks, so the caller can fall back to CompleteAnimation.
    /// </summary>
    private static bool SnapAnimation(Animator animator, string stateName, string trigger = null)
    {
        if (animator == null) return false;

        // Only play a state the controller actually has.
        int state = Animator.StringToHash(stateName);
        if (!animator.HasState(0, state))
        {
            Plugin.Log.LogWarning($"LCF instant landing: controller has no {stateName}; keeping animation fallback.");
            return false;
        }

        // Clearing the trigger keeps one still set from the sequence from starting a transition
        // away from the snapped state.
        if (trigger != null) animator.ResetTrigger(trigger);
        animator.Play(state, 0, 1f);
        animator.Update(0f);
        return true;
    }

    /// <summary>
    /// Fast-forwards by stepping the animator 1000 seconds at normal speed, so the current clip
    /// reaches its end and events it passes may fire. The first zero-length Update applies
    /// parameters set just before. The finally puts the caller's speed back even if an update
    /// throws.
    /// </summary>
    private static void CompleteAnimation(Animator animator)
    {
        if (animator == null) return;
        float speed = animator.speed;
        try
        {
            animator.speed = 1f;
            animator.Update(0f);
            animator.Update(1000f);
        }
        finally { animator.speed = speed; }
    }

    /// <summary>
    /// Runs after ShipLeave. With instant takeoff on and the ship leaving, it finishes the ship
    /// animation and makes sure ShipHasLeft has run for this departure.
    /// </summary>
    internal static void AfterShipLeave(StartOfRound round)
    {
        if (!TakeoffEnabled || !round.shipIsLeaving) return;
        var state = States.GetOrCreateValue(round);
        // The departure is already complete, so a repeated ShipLeave does nothing.
        if (state.Left) return;
        CompleteAnimation(round.shipAnimator);
        // The finished animation may already have called ShipHasLeft.
        if (!state.Left) round.ShipHasLeft();
    }

    /// <summary>
    /// Prefix result for ShipHasLeft, where false skips the original. Once Left is recorded, every
    /// later call is skipped, even if instant takeoff was switched off meanwhile. With the setting
    /// off and nothing recorded, the call passes untouched. The first call during an instant
    /// departure sets Left and runs.
    /// </summary>
    internal static bool BeforeShipHasLeft(StartOfRound round)
    {
        // TryGetValue comes first so a call with the setting off does not create an entry.
        if (States.TryGetValue(round, out var known) && known.Left) return false;
        if (!TakeoffEnabled || !round.shipIsLeaving) return true;
        var state = States.GetOrCreateValue(round);
        if (state.Left) return false;
        state.Left = true;
        return true;
    }

    // Weak keys, so a finished round is not kept alive.
    private static readonly ConditionalWeakTable<StartOfRound, TravelState> States = new();

    /// <summary>
    /// Left becomes true once ShipHasLeft has been let through; only removing the entry clears it.
    /// </summary>
    private sealed class TravelState { internal bool Left; }

    // Passes everything through except the waits while the setting is on.
    internal static IEnumerator Accelerate(StartOfRound round, IEnumerator native, bool landing, bool completeLanding = true)
    {
        // A landing begins a new cycle, so the previous departure's Left flag is dropped.
        if (landing) ResetLanding(round);

        // The finally disposes the wrapped iterator even when the caller stops this one early, so
        // the wrapped iterator's own finally blocks still run.
        try
        {
            while (native.MoveNext())
            {
                // Enabled is read again on every step, so a mid-sequence change takes effect at
                // once. Yields other than the two wait types, such as null or nested coroutines,
                // always pass through.
                if (!Enabled(landing) || native.Current is not (WaitForSeconds or WaitForSecondsRealtime))
                    yield return native.Current;
            }

            // Bring the ship and its doors to their landed, open state.
            if (landing && completeLanding && Enabled(true))
            {
                if (!SnapAnimation(round.shipAnimator, "Base Layer.ShipIdleLanded", "OpenShip"))
                    CompleteAnimation(round.shipAnimator);

                if (!SnapAnimation(round.shipDoorsAnimator, "Base Layer.ShipDoorOpen"))
                    CompleteAnimation(round.shipDoorsAnimator);

                if (round.hangarDoorsClosed) round.SetShipDoorsClosed(false);
            }
        }
        finally
        {
            (native as System.IDisposable)?.Dispose();
        }
    }
}

/// <summary>Wraps the ship's travel coroutines so their waits can be skipped.</summary>
[HarmonyPatch]
internal static class InstantShipTravelSequencePatch
{
    /// <summary>
    /// Each name that exists on StartOfRound and returns IEnumerator is patched; absent names are
    /// skipped instead of failing the patch.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        foreach (string name in new[] { "OpenShipDoors", "openingDoorsSequence", "unloadSceneForAllPlayers" })
        {
            var method = AccessTools.Method(typeof(StartOfRound), name);
            if (method != null && method.ReturnType == typeof(IEnumerator)) yield return method;
        }
    }

    private static void Postfix(StartOfRound __instance, System.Reflection.MethodBase __originalMethod,
        ref IEnumerator __result)
    {
        // openingDoorsSequence marks a new landing, so the departure record is cleared even when
        // instant landing is off.
        if (__originalMethod.Name == "openingDoorsSequence")
            InstantShipTravel.ResetLanding(__instance);

        // Every sequence except the unload belongs to landing.
        bool landing = __originalMethod.Name != "unloadSceneForAllPlayers";
        if (GameDirector.Active)
        {
            Plugin.Log.LogInfo($"LCF ship travel: {__originalMethod.Name}, " +
                $"instant takeoff={GameDirector.S.InstantTakeoff}, instant landing={GameDirector.S.InstantLanding}");
        }
        // Only openingDoorsSequence gets the final snap to the landed state; OpenShipDoors just
        // loses its waits.
        if (__result != null && InstantShipTravel.Enabled(landing))
        {
            __result = InstantShipTravel.Accelerate(__instance, __result, landing,
                __originalMethod.Name == "openingDoorsSequence");
        }
    }
}

/// <summary>Complete the departure at once when instant takeoff is on.</summary>
[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipLeave))]
internal static class InstantShipLeavePatch
{
    private static void Postfix(StartOfRound __instance) => InstantShipTravel.AfterShipLeave(__instance);
}

/// <summary>Lets ShipHasLeft run only once per departure.</summary>
[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipHasLeft))]
internal static class InstantShipLeftOncePatch
{
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(StartOfRound __instance) => InstantShipTravel.BeforeShipHasLeft(__instance);
}
