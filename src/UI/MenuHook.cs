using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace LCF.UI;

/// <summary>
/// Takes over the vanilla main menu: its host and server-list panels lead to the LCF lobby
/// screen, and its notification strip is shown through the LCF UI instead.
/// </summary>
public static class MenuHook
{
    private static MenuManager _relabeled;          // the menu this pass's labels were written on
    private static bool _restoreMenuButtons;        // a lobby panel opened over the mode list
    private static Dictionary<GameObject, bool> _before; // scene panel states, captured by OpenVanilla
    private static int _settleFrames;               // OpenVanilla → begin capturing what it opened
    private static readonly List<GameObject> _vanillaPanels = new();
    private static Sprite _logo;

    public static void Tick(MenuManager mm, Ui ui)
    {
        if (mm == null) return;

        // A new MenuManager means the menu was loaded again, so every piece of state tied to the
        // previous one is reset and the buttons are relabelled once for this instance.
        if (_relabeled != mm)
        {
            _relabeled = mm;
            _vanillaPanels.Clear();
            _restoreMenuButtons = false;
            _settleFrames = 0;
            Relabel(mm);
        }

        // Vanilla's host and server-list panels open the lobby screen in the matching mode instead.
        Redirect(mm, ui, mm.HostSettingsScreen, LobbyScreen.Mode.Create);
        Redirect(mm, ui, mm.serverListUIContainer, LobbyScreen.Mode.Find);

        TrackVanillaPanels(mm);
        TakeOverNotification(mm, ui);

        // Plain title → LCF lobby. A vanilla panel that is still open, or one that is opening,
        // owns the screen — never draw over it.
        if (!ui.ScreenOpen && !VanillaBusy && MenuIdle(mm))
            ui.ShowLobby(LobbyScreen.Mode.Title);

        // A lobby panel took the place of the mode list: show the list again.
        if (_restoreMenuButtons)
        {
            _restoreMenuButtons = false;
            if (mm.menuButtons != null && !mm.menuButtons.activeSelf
                && (mm.loadingScreen == null || !mm.loadingScreen.activeSelf))
                mm.menuButtons.SetActive(true);
        }
    }

    /// <summary>
    /// A vanilla panel that is open, or one that has just been asked to open and has not been
    /// measured yet.
    /// </summary>
    private static bool VanillaBusy => _settleFrames > 0 || _vanillaPanels.Count > 0;

    /// <summary>
    /// Steam events arrive as messages on a strip of their own. Keep the delivery wiring, hide this
    /// presentation, and let the LCF UI show the same text. Messages about the save file, and any
    /// that arrive while a join is in progress, are dropped.
    /// </summary>
    private static void TakeOverNotification(MenuManager mm, Ui ui)
    {
        GameObject strip = mm.menuNotification;
        if (strip == null || !strip.activeSelf || VanillaBusy) return;

        string text = mm.menuNotificationText != null ? mm.menuNotificationText.text : "";
        // The text is read before the click, and the strip's own active button is pressed first so
        // that vanilla's dismiss handler still runs.
        Button button = strip.GetComponentsInChildren<Button>(true).FirstOrDefault(b => b.isActiveAndEnabled);
        button?.onClick.Invoke();
        // The strip is hidden even when the message is then dropped below.
        if (strip.activeSelf) strip.SetActive(false);
        if (Core.I?.Joiner != null && Core.I.Joiner.Busy) return;
        if (text.IndexOf("save file", StringComparison.OrdinalIgnoreCase) >= 0) return;
        if (!string.IsNullOrWhiteSpace(text)) ui.Notice(text.Trim());
    }

    /// <summary>
    /// The menu is idle when its button panel is visible and none of the things that take over
    /// the screen are up.
    /// </summary>
    private static bool MenuIdle(MenuManager mm)
    {
        if (mm.menuButtons == null || !mm.menuButtons.activeInHierarchy) return false;
        if (mm.loadingScreen != null && mm.loadingScreen.activeSelf) return false;
        if (mm.menuNotification != null && mm.menuNotification.activeSelf) return false;
        return true;
    }

    /// <summary>
    /// The main-menu logo, cached: of the Images whose sprite or GameObject name mentions "logo",
    /// the one with the largest rect.
    /// </summary>
    public static Sprite FindLogo()
    {
        // A failed search is not cached, so every call searches again until a logo turns up.
        if (_logo != null) return _logo;
        Image best = null;
        foreach (var image in UnityEngine.Object.FindObjectsOfType<Image>(true))
        {
            if (image == null || image.sprite == null) continue;
            string id = (image.sprite.name + " " + image.gameObject.name).ToLowerInvariant();
            if (!id.Contains("logo")) continue;
            Rect r = image.rectTransform.rect;
            Rect b = best != null ? best.rectTransform.rect : default;
            if (best == null || r.width * r.height > b.width * b.height) best = image;
        }
        _logo = best?.sprite;
        if (_logo != null) Plugin.Log.LogInfo($"LCF: menu logo '{_logo.name}' from '{best.gameObject.name}'");
        else Plugin.Log.LogWarning("LCF: no menu logo found, using the text fallback");
        return _logo;
    }

    /// <summary>
    /// The vanilla game modes are switched off; say so instead of failing quietly.
    /// </summary>
    public static void Blocked()
    {
        SoundFx.Cancel();
        Core.I?.Ui?.Toast("LCF: normal games are disabled. Use Create room / Find room.", UiKit.Bad);
    }

    /// <summary>
    /// Presses the vanilla menu button whose label contains <paramref name="label"/>. Which objects
    /// were active is recorded first, so the panel the press opens can be told apart a few frames
    /// later.
    /// </summary>
    public static void OpenVanilla(string label)
    {
        var mm = UnityEngine.Object.FindObjectOfType<MenuManager>();
        var b = mm?.menuButtons?.GetComponentsInChildren<Button>(true)
            .FirstOrDefault(x => (x.GetComponentInChildren<TextMeshProUGUI>(true)?.text ?? "")
                .IndexOf(label, StringComparison.OrdinalIgnoreCase) >= 0);
        if (b == null)
        {
            Core.I?.Ui?.Toast($"'{label}' is not available here.", UiKit.Bad);
            return;
        }
        // This snapshot covers every object under the menu's root, so anything the click turns on
        // shows up as a change.
        _before = mm.menuButtons.transform.root.GetComponentsInChildren<Transform>(true)
            .ToDictionary(t => t.gameObject, t => t.gameObject.activeSelf);
        _vanillaPanels.Clear();
        // VanillaBusy holds from here on. The measurement runs on the Tick that brings this to
        // zero, so the third Tick after the press.
        _settleFrames = 3;
        // LCF screens are closed first so the vanilla panel is not drawn over.
        Core.I.Ui.CloseAll();
        b.onClick.Invoke();
    }

    /// <summary>
    /// A few frames after OpenVanilla, every object that became active since it and is at least
    /// 400x250 counts as a panel it opened. If none is found while the button panel has gone
    /// inactive, the button panel itself stands in for it.
    ///
    /// Open vanilla panels are watched afterwards and dropped once they close; the button panel
    /// stand-in clears everything once the buttons are visible again.
    /// </summary>
    private static void TrackVanillaPanels(MenuManager mm)
    {
        if (_settleFrames > 0)
        {
            if (--_settleFrames > 0) return;
            foreach (var t in mm.menuButtons.transform.root.GetComponentsInChildren<Transform>(true))
            {
                var go = t.gameObject;
                if (!go.activeSelf) continue;
                // Objects that were already active are skipped. Objects created after the snapshot
                // are not in it, so they count as new.
                if (_before != null && _before.TryGetValue(go, out var was) && was) continue;
                // The size floor leaves out the small buttons and labels that turn on along with a
                // panel. Only activeSelf is tested, so a new child of a panel that is still hidden
                // can also qualify.
                if (t is RectTransform rt && rt.rect.width >= 400f && rt.rect.height >= 250f) _vanillaPanels.Add(go);
            }
            _before = null;
            // Some buttons only hide the mode list. In that case the list itself is watched until
            // it shows again.
            if (_vanillaPanels.Count == 0 && !mm.menuButtons.activeInHierarchy) _vanillaPanels.Add(mm.menuButtons);
            return;
        }

        if (_vanillaPanels.Count == 0) return;

        // Still open: stay out of the way.
        if (_vanillaPanels.Contains(mm.menuButtons))
        {
            if (mm.menuButtons.activeInHierarchy) _vanillaPanels.Clear();
            return;
        }
        _vanillaPanels.RemoveAll(go => go == null || !go.activeInHierarchy);
    }

    /// <summary>
    /// Hide a vanilla panel that has opened and show the lobby screen in its place.
    /// </summary>
    private static void Redirect(MenuManager mm, Ui ui, GameObject vanilla, LobbyScreen.Mode mode)
    {
        if (vanilla == null || !vanilla.activeSelf) return;
        vanilla.SetActive(false);
        // The flag is acted on later in the same Tick, after the lobby has been shown. If a
        // loading screen is up by then, the flag is cleared and the list stays hidden.
        if (mm.menuButtons != null && !mm.menuButtons.activeSelf) _restoreMenuButtons = true;
        // This keeps the lobby from reopening every frame while it already shows this mode.
        if (!ui.LobbyOpen(mode)) ui.ShowLobby(mode);
    }

    /// <summary>
    /// Rename the vanilla host and join buttons after the lobby actions they now lead to.
    /// </summary>
    private static void Relabel(MenuManager mm)
    {
        if (mm.menuButtons == null) return;
        foreach (var t in mm.menuButtons.GetComponentsInChildren<TextMeshProUGUI>(true))
        {
            string s = t.text ?? "";
            // "Host" is tested first, so a label that mentions both becomes Create room.
            if (s.IndexOf("Host", StringComparison.OrdinalIgnoreCase) >= 0) t.text = "> Create room";
            else if (s.IndexOf("Join", StringComparison.OrdinalIgnoreCase) >= 0) t.text = "> Find room";
        }
    }
}
