using GameNetcodeStuff;
using HarmonyLib;
using LCF.Game;
using LCF.Net;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LCF.Patches;

[HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "DamagePlayer")]
internal static class DamagePlayerPatch
{
    /// <summary>
    /// Health before the hit, so the postfix can tell whether damage actually landed.
    /// </summary>
    private static void Prefix(GameNetcodeStuff.PlayerControllerB __instance, out int __state) => __state = __instance.health;

    private static void Postfix(GameNetcodeStuff.PlayerControllerB __instance, int __state)
    {
        if (!GameDirector.Active || __instance != GameNetworkManager.Instance.localPlayerController) return;
        // A call that left health unchanged and the player alive is not reported.
        if (__instance.health < __state || __instance.isPlayerDead)
            Core.I.Director.OnLocalHurt();
    }
}

[HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "KillPlayer")]
internal static class KillPlayerPatch
{
    /// <summary>
    /// Only an alive-to-dead change is reported, so a repeated KillPlayer counts once.
    /// </summary>
    private static void Prefix(GameNetcodeStuff.PlayerControllerB __instance, out bool __state) => __state = __instance.isPlayerDead;

    private static void Postfix(GameNetcodeStuff.PlayerControllerB __instance, bool __state, CauseOfDeath causeOfDeath)
    {
        if (!GameDirector.Active || __state || !__instance.isPlayerDead) return;
        if (__instance != GameNetworkManager.Instance.localPlayerController) return;
        Core.I.Director.OnLocalDeath(causeOfDeath);
    }
}

[HarmonyPatch(typeof(StartOfRound), "ShipLeaveAutomatically")]
internal static class ShipLeaveAutomaticallyPatch
{
    private static bool Prefix(StartOfRound __instance, bool leavingOnMidnight)
    {
        // A midnight departure, or a ship that is already leaving, always goes through.
        if (!GameDirector.Active || leavingOnMidnight || __instance.shipIsLeaving) return true;
        var ph = GameDirector.M.Phase;
        if (ph != MatchPhase.Playing && ph != MatchPhase.Over) return true;
        if (!__instance.allPlayersDead) return true;
        if (GameDirector.M.TeamMode && Core.I.Director.CanLeaveAfterTeamWipe) return true;

        // spoof "alive players" so the ship does not leave on a wipe
        __instance.allPlayersDead = false;
        // For example, with 4 connected the count becomes 5, so the game sees living players and
        // keeps the ship.
        __instance.livingPlayers = __instance.connectedPlayersAmount + 1;
        // The game's automatic leave is skipped.
        return false;
    }
}

[HarmonyPatch(typeof(TimeOfDay), "VoteShipToLeaveEarly")]
internal static class SpectatorNoEarlyLeavePatch
{
    /// <summary>
    /// Spectators cannot vote to leave early.
    /// </summary>
    private static bool Prefix() => !GameDirector.Active || !GameDirector.M.IsSpectator;
}

/// <summary>Gift boxes spawn loot when opened; in a hosted match the spawn is passed to the watchdog
/// as allowed. The patch only applies where OpenGiftBoxClientRpc exists.</summary>
[HarmonyPatch]
internal static class GiftBoxOpenPatch
{
    private static System.Reflection.MethodBase Target()
        => AccessTools.Method(AccessTools.TypeByName("GiftBoxItem"), "OpenGiftBoxClientRpc");

    private static bool Prepare() => Target() != null;
    private static System.Reflection.MethodBase TargetMethod() => Target();

    private static void Postfix(Unity.Netcode.NetworkObjectReference netObjectRef, int presentValue)
    {
        if (GameDirector.Active && GameDirector.HostedMatch)
            Watchdog.AllowSpawn(netObjectRef, presentValue);
    }
}

[HarmonyPatch(typeof(StartOfRound), "ShipHasLeft")]
internal static class ShipHasLeftPatch
{
    private static void Prefix()
    {
        // Runs as a prefix, so the director is told before the game handles the departure.
        if (GameDirector.Active) Core.I.Director.OnShipLeft();
    }
}

[HarmonyPatch(typeof(QuickMenuManager), "LeaveGameConfirm")]
internal static class ExplicitQuitPatch
{
    private static void Prefix()
    {
        if (Core.I == null || GameNetworkManager.Instance == null || HUDManager.Instance == null) return;
        // A quit made while retrievingSteamLeaderboard is set is not reported.
        if (Compat.Get(HUDManager.Instance, "retrievingSteamLeaderboard", false)) return;
        Core.I.Director.OnExplicitQuit();
    }
}

/// <summary>The joiner notes every disconnect; a hosted match is also told the game is going away.</summary>
[HarmonyPatch(typeof(GameNetworkManager), "Disconnect")]
internal static class DisconnectPatch
{
    private static void Prefix()
    {
        // Called on every disconnect, even outside a match.
        Core.I.Joiner?.NoteDisconnect();
        if (GameDirector.HostedMatch) Core.I.Director.OnGameDisconnecting();
    }
}

/// <summary>In a match the host starts with no credits: every Terminal.Start on the server zeroes
/// the credits and the starting amount and syncs that to the clients.</summary>
[HarmonyPatch(typeof(Terminal), "Start")]
internal static class NoStartingCreditsPatch
{
    private static void Postfix(Terminal __instance)
    {
        // Only the server zeroes the credits, and only in a hosted or active match.
        if (!__instance.IsServer || (!GameDirector.HostedMatch && !GameDirector.Active)) return;
        __instance.groupCredits = 0;
        Compat.Set(__instance, "startingCreditsAmount", 0);
        // If the sync fails it is logged, and the local zeroing stays in place.
        try { __instance.SyncGroupCreditsClientRpc(0, __instance.numberOfItemsInDropship); }
        catch (System.Exception e) { Plugin.Log.LogWarning("LCF credits: sync failed: " + e.Message); }
    }
}

/// <summary>Spectator chat goes only over the match connection; players' chat in a running
/// match is sent there as well as through the game.</summary>
[HarmonyPatch(typeof(HUDManager), "SubmitChat_performed")]
internal static class SubmitChatPatch
{
    private static bool Prefix(HUDManager __instance, InputAction.CallbackContext context)
    {
        if (!context.performed) return true;
        var player = GameNetworkManager.Instance?.localPlayerController;
        if (player == null || !player.isTypingChat) return true;

        var text = __instance.chatTextField?.text;
        // Only non-blank text under 50 characters is relayed; text of 50 or more is not sent.
        var send = !string.IsNullOrWhiteSpace(text) && text.Length < 50;

        if (SpectatorChat.Applies(player))
        {
            // The own line is shown locally because it does not pass through the game's chat.
            if (send) { Core.I.Net.Send(new { t = "chat", text }); SpectatorChat.ShowOwn(text); }
            SpectatorChat.Close(__instance, player);
            return false; // the vanilla path ends with DecideChatPermissionServerRpc
        }

        // Chat from dead players is not relayed.
        if (!GameDirector.Active || player.isPlayerDead) return true;
        var ph = GameDirector.M.Phase;
        if (ph != MatchPhase.Loading && ph != MatchPhase.Playing && ph != MatchPhase.Finished) return true;

        if (send) Core.I.Net.Send(new { t = "chat", text });
        // Returning true lets the game's own chat handling run as well.
        return true;
    }
}
