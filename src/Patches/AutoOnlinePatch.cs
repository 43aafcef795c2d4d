/*
 * Once the launch panels are set up, picks the online launch option automatically so the player
 * skips that choice. Prepare drops the patch where the target method is absent.
 */
using HarmonyLib;
using UnityEngine;

namespace LCF.Patches;

/// <summary>Skip the single/host/online choice on the initial menu.</summary>
[HarmonyPatch(typeof(PreInitSceneScript), "SetLaunchPanelsEnabled")]
internal static class AutoOnlinePatch
{
    private static bool Prepare()
        => AccessTools.Method(typeof(PreInitSceneScript), "SetLaunchPanelsEnabled") != null;

    private static void Postfix(PreInitSceneScript __instance)
    {
        // Nothing is chosen while settings are missing or their last save failed, so the game
        // keeps its own screen.
        if (__instance == null || IngamePlayerSettings.Instance == null || IngamePlayerSettings.Instance.encounteredErrorDuringSave)
            return;
        Plugin.Log.LogInfo("LCF: skipping the launch mode screen (online).");
        __instance.ChooseLaunchOption(true);
    }
}
