/*
 * Reuses the pause menu's invite-friends button. In a hosted layout match it becomes a two-click
 * furniture reset, and in any other in-game match it opens match info. Otherwise its original
 * click event and label come back. The original event and text are captured once per button
 * instance, so reopening the menu never saves a handler that was already replaced.
 */
using GameNetcodeStuff;
using HarmonyLib;
using LCF.Game;
using UnityEngine;

namespace LCF.Patches;

[HarmonyPatch(typeof(QuickMenuManager), "OpenQuickMenu")]
internal static class LayoutMenuPatch
{
    // "Reset furniture" needs one click to arm and a second to confirm.
    private static UnityEngine.UI.Button _button;
    private static UnityEngine.UI.Button.ButtonClickedEvent _original;
    private static string _originalText;
    private static float _armedUntil;

    private static void Postfix(QuickMenuManager __instance)
    {
        var anchor = __instance.inviteFriendsTextAlpha;
        var btn = anchor != null ? anchor.GetComponentInParent<UnityEngine.UI.Button>(true) : null;
        if (btn == null) return;
        var label = btn.GetComponentInChildren<TMPro.TextMeshProUGUI>(true);
        if (_button != btn)
        {
            _button = btn;
            _original = btn.onClick;
            _originalText = label != null ? label.text : null;
        }
        _armedUntil = 0; // re-opening the menu drops a stale confirmation

        var match = Core.I?.Match;
        if (match != null && match.IsLayout && GameDirector.HostedMatch)
        {
            Take(btn, anchor, label, "> Reset furniture", () => ResetClicked(label));
            return;
        }
        if (match != null && GameDirector.InGame)
        {
            Take(btn, anchor, label, "> Match info", () => Core.I.Ui.MatchInfo.Show());
            return;
        }

        // Restoring the saved event also drops the listener Take added, because Take swapped in a
        // new event object rather than adding to the old one.
        btn.onClick = _original;
        if (label != null && _originalText != null) label.text = _originalText;
    }

    private static void Take(UnityEngine.UI.Button btn, CanvasGroup group, TMPro.TextMeshProUGUI label, string text, UnityEngine.Events.UnityAction action)
    {
        btn.onClick = new UnityEngine.UI.Button.ButtonClickedEvent();
        btn.onClick.AddListener(action);
        btn.interactable = true;
        // The anchor group is forced fully opaque so the taken-over button shows.
        group.alpha = 1;
        if (label != null) label.text = text;
    }

    private static void ResetClicked(TMPro.TextMeshProUGUI label)
    {
        // The first click, or one after the window has lapsed, only arms the button. A click at
        // 10.0s arms it until 14.0s, and a second click before then resets the furniture.
        if (Time.realtimeSinceStartup > _armedUntil)
        {
            _armedUntil = Time.realtimeSinceStartup + 4f;
            if (label != null) label.text = "> Click again to reset";
            return;
        }
        _armedUntil = 0;
        FurnitureLayout.ResetInShip();
        if (label != null) label.text = "> Furniture reset";
    }
}
