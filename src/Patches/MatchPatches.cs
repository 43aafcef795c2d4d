using System;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using LCF.Game;
using LCF.Net;
using LCF.UI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace LCF.Patches;

/// <summary>Force the match weather once StartOfRound has built the levels.</summary>
[HarmonyPatch(typeof(StartOfRound), "SetPlanetsWeather")]
internal static class SetPlanetsWeatherPatch
{
    /// <summary>
    /// As a postfix, the match weather overwrites whatever the game has just rolled.
    /// </summary>
    private static void Postfix() => GameDirector.ApplyWeather();
}

/// <summary>Second guard after the lobby: seed + weather locked in before the day rolls.</summary>
[HarmonyPatch(typeof(StartOfRound), "StartGame")]
internal static class StartGamePatch
{
    private static void Prefix()
    {
        if (!GameDirector.Active) return;
        GameDirector.ApplyWeather();
        GameDirector.ApplySeed();
    }
}

internal static class LeverGuard
{
    /// <summary>
    /// The lever is only held in ship phase; after landing it behaves normally. Core.I is used
    /// unchecked once Active is true.
    /// </summary>
    public static bool Blocked => GameDirector.Active
        && StartOfRound.Instance != null
        && StartOfRound.Instance.inShipPhase
        && Core.I.Director.LeverLocked;

    /// <summary>Layout has its own flow: the ship never lands, the player leaves from the pause menu.</summary>
    public static bool Allow()
    {
        if (!Blocked) return true;
        var done = Core.I.Director.LeverPulled;
        var layout = Core.I.Match?.IsLayout ?? false;
        var text = layout
            ? "Furniture layout: the ship cannot land. Leave from the pause menu."
            : done ? "You have finished. Wait for the other players."
            : "The ship lands automatically when every player is ready.";
        HUDManager.Instance?.DisplayTip("LCF", text, false, false, "LCF_Lever");
        // Returning false skips the game's own method.
        return false;
    }
}

/// <summary>The lever stays locked while the match holds it.</summary>
[HarmonyPatch(typeof(StartMatchLever), "LeverAnimation")]
internal static class LeverAnimationPatch
{
    private static bool Prefix() => LeverGuard.Allow();
}

/// <summary>PullLever runs on every machine, so it is guarded the same way as the animation.</summary>
[HarmonyPatch(typeof(StartMatchLever), "PullLever")]
internal static class PullLeverPatch
{
    private static bool Prefix() => LeverGuard.Allow();
}

/// <summary>Moon-to-moon travel is not supported in a match.</summary>
[HarmonyPatch(typeof(StartOfRound), "ChangeLevelServerRpc")]
internal static class ChangeLevelServerRpcPatch
{
    /// <summary>
    /// While a match is active, the RPC body never runs.
    /// </summary>
    private static bool Prefix() => !GameDirector.Active;
}

/// <summary>No first-day intro cinematic in a hosted match.</summary>
[HarmonyPatch(typeof(StartOfRound), "PlayFirstDayShipAnimation")]
internal static class FirstDayAnimationPatch
{
    private static bool Prefix() => !GameDirector.HostedMatch;
}

/// <summary>Enemies never give their power level back in a match.</summary>
[HarmonyPatch(typeof(EnemyAI), "SubtractFromPowerLevel")]
internal static class SubtractFromPowerLevelPatch
{
    /// <summary>
    /// Power already counted is never taken back for the rest of the day.
    /// </summary>
    private static bool Prefix() => !GameDirector.Active;
}
