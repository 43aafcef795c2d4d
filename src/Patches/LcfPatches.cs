using System.Reflection;
using HarmonyLib;
using UnityEngine;
using LCF.Net;
using LCF.UI;

namespace LCF.Patches
{
    /// <summary>
    /// Skips the boot cinematics and the boot-up screen right after InitializeGame.Awake.
    /// </summary>
    [HarmonyPatch(typeof(InitializeGame), "Awake")]
    internal static class SkipColdOpenPatch
    {
        private static readonly FieldInfo ColdOpen1 = AccessTools.Field(typeof(InitializeGame), "playColdOpenCinematic");
        private static readonly FieldInfo ColdOpen2 = AccessTools.Field(typeof(InitializeGame), "playColdOpenCinematic2");

        static void Postfix(InitializeGame __instance)
        {
            // The non-short-circuit | makes sure both flags are cleared, even when the first was
            // already set.
            if (ClearFlag(ColdOpen1, __instance) | ClearFlag(ColdOpen2, __instance))
                Plugin.Log.LogInfo("LCF: skipping the boot cinematic.");
            __instance.runBootUpScreen = false;
        }

        /// <summary>
        /// Returns whether the flag was set. A field AccessTools did not find (null) counts as not
        /// set and is left untouched.
        /// </summary>
        private static bool ClearFlag(FieldInfo field, InitializeGame instance)
        {
            if (field == null)
                return false;
            bool was = (bool)field.GetValue(instance);
            field.SetValue(instance, false);
            return was;
        }
    }

    /// <summary>
    /// Vanilla plays a first-time intro when the menu loads (when firstTimeInMenu is set).
    /// Clearing the flag skips it.
    /// </summary>
    [HarmonyPatch(typeof(MenuManager), "Start")]
    internal static class SkipMenuIntroPatch
    {
        static void Prefix(MenuManager __instance)
        {
            // The init scene is skipped. As a prefix, this clears the flag before Start runs.
            if (__instance == null || __instance.isInitScene || GameNetworkManager.Instance == null)
                return;
            GameNetworkManager.Instance.firstTimeInMenu = false;
        }
    }

    /// <summary>
    /// Stops vanilla's lobby discovery (LoadServerList). LCF never uses vanilla lobbies.
    /// </summary>
    [HarmonyPatch(typeof(SteamLobbyManager), "LoadServerList")]
    internal static class LoadServerListPatch
    {
        /// <summary>
        /// Returning false skips the original method, so no vanilla lobby list is ever requested.
        /// </summary>
        static bool Prefix() => false;
    }

    /// <summary>
    /// Vanilla's StartAClient is not used by LCF; it is blocked and handed to MenuHook instead.
    /// </summary>
    [HarmonyPatch(typeof(MenuManager), "StartAClient")]
    internal static class StartAClientPatch
    {
        /// <summary>
        /// Returning false means vanilla StartAClient never runs on any path.
        /// </summary>
        static bool Prefix()
        {
            MenuHook.Blocked();
            return false;
        }
    }
}
