/*
 * Rebuilds the native HUD chat from the room chat's recent messages during a party match. Ensure
 * waits for the HUD, the local player and the first four player scripts, then clears the BigChat
 * and native histories. It then replays the bounded tail through Compat.ChatMessage. The HUD and
 * room session last replayed are remembered, so later calls do nothing until either changes.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Unity.Netcode;
using LCF.Net;
using LCF.UI;
using static LCF.Net.Proto;

namespace LCF.Game
{
    // Chat is native `HUDManager.AddChatMessage`. Replay only the bounded tail of
    // the local RoomChat view; the session check prevents stale or doubled
    // entries across scene/match reuse.
    internal static class RoomChatHud
    {
        static HUDManager _hud;
        static int _session = -1;
        static bool _replaying;

        internal static void Ensure(HUDManager hud)
        {
            if (_replaying || hud == null || hud.chatText == null ||
                hud.ChatMessageHistory == null || GameNetworkManager.Instance?.localPlayerController == null)
                return;
            var players = StartOfRound.Instance?.allPlayerScripts;
            if (players == null || players.Length < 4) return;
            for (int i = 0; i < 4; i++)
                if (players[i] == null) return;

            var core = Core.I;
            var room = core?.RoomChat;
            if (room == null || !room.Active || core.Match?.IsParty != true || !GameDirector.InGame) return;
            if (_hud == hud && _session == room.Session) return;   // already current; avoid callback recursion

            // The flag blocks re-entry while replayed messages pass through the native chat path.
            // _hud and _session are set only after a full replay, so an exception leaves the next
            // call to retry.
            _replaying = true;
            try
            {
                BigChat.Tick(hud);
                BigChat.ClearHistory(hud);
                hud.ChatMessageHistory.Clear();
                hud.chatText.text = "";
                foreach (var msg in room.HudTail(BigChat.Lines))
                {
                    string text = Escape(msg.Text);
                    if (msg.System) { Compat.ChatMessage("<color=#ffd34d>" + text + "</color>", ""); continue; }
                    string col = msg.Spectator ? SpectatorChat.SpectatorHex : msg.Team.HasValue ? Proto.TeamColorHex(msg.Team) : SpectatorChat.OpponentHex;
                    Compat.ChatMessage(text, msg.Prefix + $"<color={col}>" + Escape(msg.Name) + "</color>");
                }
                _hud = hud; _session = room.Session;
            }
            finally { _replaying = false; }
        }
        /// <summary>
        /// Angle brackets are stripped so names and texts cannot add rich-text tags, and null
        /// becomes empty.
        /// </summary>
        static string Escape(string s) => (s ?? "").Replace("<", "").Replace(">", "");
    }
}
