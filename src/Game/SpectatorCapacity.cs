/*
 * Makes room for up to 60 spectators in a hosted match alongside the 4 native player slots. Before
 * the host starts, the Steam lobby member limit is raised to 64, and the earlier limit is kept in
 * two static fields that a disconnect prefix uses to put it back. On the server, clients that
 * SpectateJoin marks as spectators are kept out of StartOfRound's player-slot handling. The
 * outcome of each spectator approval is written to the log.
 */
using System;
using System.Collections;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Steamworks;
using Steamworks.Data;
using TMPro;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.InputSystem;

namespace LCF.Game
{
    internal static class SpectatorCapacity
    {
        /// <summary>
        /// 60 spectators plus the 4 native slots gives the limit of 64 that PrepareHost sets.
        /// </summary>
        internal const int MaxSpectators = 60;
        private const int NativePlayerSlots = 4;
        /// <summary>
        /// Id of the lobby whose limit was raised, and that lobby's limit before the change; both
        /// are 0 when there is nothing to restore.
        /// </summary>
        private static ulong _lobby;
        private static int _previous;

        // Raise the hosted lobby's member limit so spectators fit, remembering
        // the original limit so it can be restored on disconnect.
        internal static void PrepareHost()
        {
            if (!GameDirector.HostedMatch) return;
            var gm = GameNetworkManager.Instance;
            if (gm == null || !gm.currentLobby.HasValue) return;
            var lobby = gm.currentLobby.Value;
            // The original limit is captured only the first time a lobby is seen, so a repeat call
            // for the same lobby does not overwrite it with 64.
            if (_lobby != lobby.Id) { _lobby = lobby.Id; _previous = lobby.MaxMembers; }
            if (lobby.MaxMembers < 64) lobby.MaxMembers = 64;
        }

        internal static void Restore()
        {
            var gm = GameNetworkManager.Instance;
            if (_lobby != 0 && gm != null && gm.currentLobby.HasValue)
            {
                var lobby = gm.currentLobby.Value;
                // If the current lobby is a different one, or the original limit is unknown, the
                // lobby is left as it is; the saved state is cleared either way.
                if (lobby.Id == _lobby && _previous > 0) lobby.MaxMembers = _previous;
            }
            _lobby = 0; _previous = 0;
        }

        // On the server, spectator clients never take one of the native
        // player slots.
        internal static bool AllowPlayerSlot(ulong clientId)
        {
            // Every client is allowed when this is not the server or there is no NetworkManager,
            // so the filter only acts on the server.
            return NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer || !SpectateJoin.IsSpectatorClient(clientId);
        }

        internal static void LogAdmission(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
        {
            if (!GameDirector.HostedMatch || request.Payload == null) return;
            try
            {
                // The payload is read as comma-separated ASCII, and only requests whose third
                // field is lcfspec get logged.
                var parts = System.Text.Encoding.ASCII.GetString(request.Payload).Split(',');
                if (parts.Length < 3 || parts[2] != "lcfspec") return;
                var gm = GameNetworkManager.Instance;
                var net = NetworkManager.Singleton;
                var clients = Compat.Get(net?.NetworkConfig?.NetworkTransport, "connectedClients") as IDictionary;
                // Line breaks are flattened and the reason is capped at 160 characters, so each
                // admission stays on one log line.
                var reason = (response.Reason ?? "").Replace('\r', ' ').Replace('\n', ' ');
                if (reason.Length > 160) reason = reason.Substring(0, 160);
                Plugin.Log.LogInfo(string.Format(
                    "LCF spectate admission: approved={0}, players={1}/{2}, spectators={3}/{4}, " +
                    "connectionsBeforeApproval={5}, transportConnections={6}, lobbyCapacity={7}, reason={8}",
                    response.Approved, gm?.connectedPlayers, NativePlayerSlots,
                    SpectateJoin.SpecClients.Count, MaxSpectators,
                    net?.ConnectedClients.Count, clients?.Count, gm != null && gm.currentLobby.HasValue ? gm.currentLobby.Value.MaxMembers : 0, reason));
            }
            catch
            {
            }
        }
    }

    [HarmonyPatch(typeof(NetworkManager), "StartHost")]
    internal static class SpectatorCapacityHostPatch
    {
        /// <summary>
        /// Runs before the host starts, so the lobby limit is raised first.
        /// </summary>
        private static void Prefix()
        {
            SpectatorCapacity.PrepareHost();
        }
    }

    [HarmonyPatch(typeof(GameNetworkManager), "Disconnect")]
    internal static class SpectatorCapacityDisconnectPatch
    {
        private static void Prefix()
        {
            SpectatorCapacity.Restore();
        }
    }

    [HarmonyPatch(typeof(StartOfRound), "OnClientConnect")]
    internal static class SpectatorPlayerSlotPatch
    {
        /// <summary>
        /// Returning false makes Harmony skip the game's OnClientConnect for spectator clients.
        /// </summary>
        private static bool Prefix(ulong clientId)
        {
            return SpectatorCapacity.AllowPlayerSlot(clientId);
        }
    }

    [HarmonyPatch(typeof(GameNetworkManager), "ConnectionApproval")]
    internal static class SpectatorAdmissionDiagnosticsPatch
    {
        /// <summary>
        /// This is a postfix, so it logs the response that the game's approval produced.
        /// </summary>
        private static void Postfix(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
        {
            SpectatorCapacity.LogAdmission(request, response);
        }
    }
}
