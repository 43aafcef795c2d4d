/*
 * Routes hosting and joining through the match flow. The host button opens the lobby screen in
 * create mode instead of the game's host path. StartHost, JoinLobby and StartClient run only while
 * GameDirector allows them and otherwise call MenuHook.Blocked. Steam friend join requests are
 * blocked in every case.
 */
using HarmonyLib;
using LCF.Game;
using LCF.UI;
using UnityEngine;

namespace LCF.Patches;

[HarmonyPatch(typeof(MenuManager), "ClickHostButton")]
internal static class ClickHostButtonPatch
{
    private static bool Prefix()
    {
        SoundFx.Click();
        Core.I?.Ui?.ShowLobby(LobbyScreen.Mode.Create);
        // Returning false skips the game's own host button handler entirely.
        return false;
    }
}

/// <summary>Hosting only through the match flow.</summary>
[HarmonyPatch(typeof(GameNetworkManager), "StartHost")]
internal static class StartHostPatch
{
    private static bool Prefix()
    {
        if (GameDirector.AllowHost) return true;
        MenuHook.Blocked();
        return false;
    }
}

/// <summary>Joining a lobby only through the match flow.</summary>
[HarmonyPatch(typeof(GameNetworkManager), "JoinLobby")]
internal static class JoinLobbyPatch
{
    private static bool Prefix()
    {
        if (GameDirector.AllowJoin) return true;
        MenuHook.Blocked();
        return false;
    }
}

[HarmonyPatch(typeof(GameNetworkManager), "StartClient")]
internal static class StartClientPatch
{
    /// <summary>
    /// StartClient is gated by AllowJoin like JoinLobby, so a direct client start cannot get past
    /// the join check.
    /// </summary>
    private static bool Prefix()
    {
        if (GameDirector.AllowJoin) return true;
        MenuHook.Blocked();
        return false;
    }
}

/// <summary>Steam friend "Join Game" must not bypass the match flow.</summary>
[HarmonyPatch(typeof(GameNetworkManager), "SteamFriends_OnGameLobbyJoinRequested")]
internal static class JoinRequestedPatch
{
    private static bool Prefix()
    {
        MenuHook.Blocked();
        return false;
    }
}
