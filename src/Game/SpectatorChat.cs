/*
 * Lets dead players and spectator clients read and type chat during a match, and colors and
 * prefixes chat sender names. When Applies holds, Harmony patches on HUDManager send the Enter and
 * Escape inputs to SpectatorChat instead of the game's handlers. The Update postfix calls Tick on
 * every frame to reveal the HUD and fade out the other HUD elements. Tick keeps the faded elements
 * and their alphas in static fields tied to one HUDManager, and restores them once the local
 * player no longer qualifies. Incoming chat names get profile prefixes through ProfileByName.
 */
using System;
using System.Collections.Generic;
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
    internal static class SpectatorChat
    {
        public const string SpectatorHex = "#9a9a9a";
        public const string OpponentHex = "#ff3b1f";
        private static HUDManager _hiddenFor;
        private static List<(HUDElement, float)> _hidden;

        /// <summary>
        /// True only in game while a Core match exists; spectator clients always qualify, and other
        /// players qualify only while dead.
        /// </summary>
        internal static bool Applies(PlayerControllerB p)
        {
            if (p == null || Core.I == null || Core.I.Match == null || !GameDirector.InGame) return false;
            return GameDirector.SpectatorClient || p.isPlayerDead;
        }

        // Sender names are tinted by team: a sender outside the party roster
        // reads gray, and a sender with no team is shown as the red opponent.
        internal static string Name(string name, string steamId, int? team)
        {
            var m = Core.I?.Match;
            string color;
            // The party roster check comes first: in a party match, a sender who has a Steam id
            // but no party profile is gray even when a team is given.
            if (m != null && m.IsParty && !string.IsNullOrEmpty(steamId) && m.PartyProfile(steamId) == null)
                color = SpectatorHex;
            else if (team.HasValue)
                color = Net.Proto.TeamColorHex(team);
            else
                color = OpponentHex;
            return "<color=" + color + ">" + name + "</color>";
        }

        internal static void ShowOwn(string text)
        {
            var m = Core.I.Match;
            var me = Core.I.Net.Me;
            int? team = null;
            // A team is passed only in team mode, so outside team mode Name falls back to gray or
            // the opponent color.
            if (m != null && m.TeamMode && m.MyTeam != null) team = m.MyTeam.Team;
            string display;
            if (m != null && m.IsParty)
                display = Name(me?.Name ?? "You", me?.SteamId, team);
            else
                display = "<color=" + SpectatorHex + ">" + (me?.Name ?? "You") + "</color>";
            Compat.ChatMessage(text, UI.UiKit.PrefixSpace(me?.Prefix) + display);
        }

        // A chat sender shown solely by name: match them to a profile,
        // preferring the Steam id when the current roster has a player with
        // that name.
        internal static Net.Profile ProfileByName(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string sid = null;
            var sor = StartOfRound.Instance;
            if (sor != null && sor.allPlayerScripts != null)
                foreach (var p in sor.allPlayerScripts)
                    if (p != null && p.playerSteamId != 0 && p.playerUsername == name) { sid = p.playerSteamId.ToString(); break; }
            var me = Core.I?.Net?.Me;
            var m = Core.I?.Match;
            // Matches by Steam id when the roster lookup found one, and by display name otherwise.
            // The checks run in this order: local player, then opponent, then party players.
            bool Mine(Net.Profile x) => x != null && (sid == null ? x.Name == name : x.SteamId == sid);
            if (Mine(me)) return me;
            if (m == null) return null;
            if (Mine(m.Opponent)) return m.Opponent;
            return m.PartyPlayers.Find(Mine);
        }

        // Dead players and spectators keep the HUD revealed so they can
        // still use chat.
        internal static void Tick(HUDManager hud)
        {
            // A different HUDManager instance (also one whose old HUD was destroyed with its scene)
            // drops the saved list without restoring it, because those elements belong to the old HUD.
            if (!ReferenceEquals(_hiddenFor, null) && _hiddenFor != hud) { _hiddenFor = null; _hidden = null; }
            if (Applies(GameNetworkManager.Instance?.localPlayerController))
            {
                var cg = hud.HUDContainer != null ? hud.HUDContainer.GetComponent<CanvasGroup>() : null;
                // The reveal trigger fires only while the HUD container is fully transparent, so
                // it does not retrigger on every frame.
                if (cg != null && cg.alpha == 0f && hud.HUDAnimator != null)
                {
                    hud.HUDAnimator.SetTrigger("revealHud");
                    hud.ClearControlTips();
                }
                // Everything except the chat element goes away while watching, so
                // radar text and objective popups never sit on top of the match.
                if (_hidden != null) return;
                var all = Compat.Get(hud, "HUDElements") as HUDElement[];
                if (all == null) return;
                _hidden = new List<(HUDElement, float)>();
                _hiddenFor = hud;
                foreach (var el in all)
                {
                    if (el == null || el == hud.Chat || el.canvasGroup == null) continue;
                    // The saved alpha is the larger of the target alpha and the current alpha, so
                    // an element caught mid-fade comes back visible; for example, a target of 0
                    // with a current alpha of 0.6 restores to 0.6.
                    _hidden.Add((el, Mathf.Max(el.targetAlpha, el.canvasGroup.alpha)));
                    Compat.Call(hud, "PingHUDElement", el, 0f, 0f, 0f);
                }
            }
            else if (_hidden != null)
            {
                foreach (var e in _hidden)
                {
                    var el = e.Item1;
                    // Elements destroyed since they were hidden are skipped; each of the rest is
                    // pinged back to its saved alpha.
                    if (el != null) Compat.Call(hud, "PingHUDElement", el, 0f, e.Item2, e.Item2);
                }
                _hidden = null; _hiddenFor = null;
            }
        }

        internal static void Close(HUDManager hud, PlayerControllerB p)
        {
            p.isTypingChat = false;
            if (hud.chatTextField != null) hud.chatTextField.text = "";
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
            if (hud.typingIndicator != null) hud.typingIndicator.enabled = false;
            Compat.Call(hud, "PingHUDElement", hud.Chat, 1f);
        }

        /// <summary>
        /// Frame on which Escape last closed spectator chat; it stays -1 until that first happens.
        /// </summary>
        internal static int ClosedFrame = -1;
    }

    [HarmonyPatch(typeof(HUDManager), "EnableChat_performed")]
    internal static class SpectatorChatOpenPatch
    {
        private static bool Prefix(HUDManager __instance, InputAction.CallbackContext context)
        {
            var p = GameNetworkManager.Instance?.localPlayerController;
            // Other inputs, and players who don't qualify, fall through to the game's own handler.
            if (!context.performed || !SpectatorChat.Applies(p)) return true;
            // If the player is already typing, in the terminal or in the quick menu, the press is
            // swallowed and chat does not open.
            if (p.isTypingChat || p.inTerminalMenu) return false;
            if (p.quickMenuManager != null && p.quickMenuManager.isMenuOpen) return false;
            p.isTypingChat = true;
            __instance.chatTextField.Select();
            Compat.Call(__instance, "PingHUDElement", __instance.Chat, 0.1f, 1f, 1f);
            if (__instance.typingIndicator != null) __instance.typingIndicator.enabled = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(HUDManager), "AddChatMessage")]
    internal static class ChatPrefixPatch
    {
        private static void Prefix(ref string nameOfUserWhoTyped)
        {
            RoomChatHud.Ensure(HUDManager.Instance);
            // Names that already hold rich-text tags, such as names colored by Name, are left
            // untouched.
            if (string.IsNullOrEmpty(nameOfUserWhoTyped) || nameOfUserWhoTyped.IndexOf('<') >= 0) return;
            var pre = UI.UiKit.PrefixSpace(SpectatorChat.ProfileByName(nameOfUserWhoTyped)?.Prefix);
            // Only a sender with a prefix is rewritten, and the name is then shown in red; because
            // the parameter is ref, the change alters what the game's AddChatMessage receives.
            if (pre.Length > 0) nameOfUserWhoTyped = pre + "<color=#FF0000>" + nameOfUserWhoTyped + "</color>";
        }
    }

    [HarmonyPatch(typeof(HUDManager), "Update")]
    internal static class SpectatorChatHudPatch
    {
        private static void Postfix(HUDManager __instance)
        {
            RoomChatHud.Ensure(__instance);
            // Mod isolation: an exception in SpectatorChat.Tick runs every HUD
            // frame and must not stop BigChat.Tick from running.
            try { SpectatorChat.Tick(__instance); } catch { }
            BigChat.Tick(__instance);
            // Applied on every HUD update, after BigChat.Tick.
            if (__instance.chatText != null) UI.GradientText.On(__instance.chatText);
        }
    }

    [HarmonyPatch(typeof(HUDManager), "OpenMenu_performed")]
    internal static class SpectatorChatEscPatch
    {
        private static bool Prefix(HUDManager __instance, InputAction.CallbackContext context)
        {
            var p = GameNetworkManager.Instance?.localPlayerController;
            // Escape is consumed only while a qualifying player is typing; otherwise the menu
            // opens normally.
            if (!context.performed || !SpectatorChat.Applies(p) || !p.isTypingChat) return true;
            SpectatorChat.Close(__instance, p);
            SpectatorChat.ClosedFrame = Time.frameCount;
            return false;
        }
    }
}
