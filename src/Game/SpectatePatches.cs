/*
 * Harmony patches let a client join a host as a spectator without a player object. The joining
 * client marks its connection payload with a third token. The host's approval prefix spots that
 * token, asks SpectateJoin.Approve, and records approved ids with HostAdd. Connect and disconnect
 * prefixes keep those ids away from vanilla's handlers, calling HostRemove on disconnect. Server
 * RPCs are blocked at both ends: a spectator client does not send them, and the host drops any
 * that spectator senders deliver.
 */
using System;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Unity.Netcode;

namespace LCF.Game
{
    // If a spectator request is armed, append a spectator token to the
    // connection data, padding it to two tokens first if needed.
    [HarmonyPatch(typeof(GameNetworkManager), "SetConnectionDataBeforeConnecting")]
    static class SpectatorConnectionDataPatch
    {
        static void Postfix()
        {
            // Acts only while a spectator join is in progress; with no NetworkManager there is no
            // config to change.
            if (!SpectateJoin.Connecting || NetworkManager.Singleton == null)
            {
                return;
            }

            var config = NetworkManager.Singleton.NetworkConfig;
            var data = Encoding.ASCII.GetString(config.ConnectionData ?? new byte[0]);
            // Approval reads the token at index 2, so a payload with fewer than two fields is
            // padded first; for example "a" becomes "a,0,lcfspec".
            if (data.Split(',').Length < 2)
            {
                data += ",0";
            }
            config.ConnectionData = Encoding.ASCII.GetBytes(data + ",lcfspec");
        }
    }

    // Run before vanilla. Spectator requests are approved or refused here
    // and skip vanilla's handler; all other requests go on to vanilla.
    [HarmonyPatch(typeof(GameNetworkManager), "ConnectionApproval")]
    static class SpectatorApprovalPatch
    {
        static bool Prefix(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
        {
            // The host's own connection is left to vanilla.
            if (NetworkManager.Singleton != null && request.ClientNetworkId == NetworkManager.Singleton.LocalClientId)
            {
                return true;
            }

            string[] tokens;
            try
            {
                tokens = Encoding.ASCII.GetString(request.Payload ?? new byte[0]).Split(',');
            }
            catch
            {
                // A payload that cannot be read is treated as an ordinary request.
                return true;
            }

            if (tokens.Length < 3 || tokens[2] != "lcfspec")
            {
                return true;
            }

            string refusal;
            try
            {
                // Approve returns null to accept and a reason string to refuse; an exception
                // becomes the reason with an "LCF: " prefix.
                refusal = SpectateJoin.Approve(tokens[0], tokens[1]);
            }
            catch (Exception e)
            {
                refusal = "LCF: " + e.Message;
            }

            // No player object is spawned for a spectator, and the decision is final at once
            // rather than pending.
            response.CreatePlayerObject = false;
            response.Approved = refusal == null;
            response.Reason = refusal ?? "";
            response.Pending = false;

            if (refusal == null)
            {
                // Only approved ids are recorded, which is how the later patches recognise this
                // client as a spectator.
                SpectateJoin.HostAdd(request.ClientNetworkId);
            }
            else
            {
                Plugin.Log.LogInfo("LCF spectate: refused " + tokens[1] + ": " + refusal);
            }
            // Vanilla approval is skipped for every spectator request, whether approved or
            // refused.
            return false;
        }
    }

    [HarmonyPatch(typeof(GameNetworkManager), "Singleton_OnClientConnectedCallback")]
    static class SpectatorConnectedPatch
    {
        static bool Prefix(ulong clientId)
        {
            var nm = NetworkManager.Singleton;
            // Returns false, skipping vanilla, only on the server for a recorded spectator id;
            // everything else runs vanilla.
            return !(nm != null && nm.IsServer && SpectateJoin.IsSpectatorClient(clientId));
        }
    }

    [HarmonyPatch(typeof(GameNetworkManager), "Singleton_OnClientDisconnectCallback")]
    static class SpectatorDisconnectedPatch
    {
        static bool Prefix(ulong clientId)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer || !SpectateJoin.IsSpectatorClient(clientId))
            {
                return true;
            }

            // The spectator is dropped from the host's record, and vanilla's disconnect handling
            // is skipped.
            SpectateJoin.HostRemove(clientId);
            return false;
        }
    }

    // Spectator clients never send server RPCs.
    [HarmonyPatch]
    static class SpectatorSendsNothingPatch
    {
        static MethodBase Target()
        {
            return AccessTools.Method(typeof(NetworkBehaviour), "__endSendServerRpc");
        }

        static bool Prepare()
        {
            // If the method is not found, Prepare returns false and Harmony does not apply this
            // patch.
            return Target() != null;
        }

        static MethodBase TargetMethod()
        {
            return Target();
        }

        static bool Prefix()
        {
            // While this game runs as a spectator client, every server RPC send is skipped.
            return !GameDirector.SpectatorClient;
        }
    }

    // On the host, drop server RPCs sent by spectator clients.
    [HarmonyPatch]
    static class SpectatorRpcWallPatch
    {
        static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(ServerRpcMessage), "Handle");
        }

        static bool Prefix(ref NetworkContext context)
        {
            // The count check avoids the lookup entirely when no spectators are recorded.
            return SpectateJoin.SpecClients.Count == 0 || !SpectateJoin.IsSpectatorClient(context.SenderId);
        }
    }

    [HarmonyPatch]
    static class SpectatorRpcWallEarlyPatch
    {
        static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(ServerRpcMessage), "Deserialize");
        }

        // Refuse to deserialize server RPCs sent by spectator clients.
        static bool Prefix(ref NetworkContext context, ref bool __result)
        {
            if (SpectateJoin.SpecClients.Count == 0 || !SpectateJoin.IsSpectatorClient(context.SenderId))
            {
                return true;
            }

            // Setting the result to false and skipping the original reports deserialization as
            // failed instead of reading the message.
            __result = false;
            return false;
        }
    }
}
