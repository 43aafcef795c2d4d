// The host's part: the config folder, the plug-in component, the "MainMenu" scene with the
// game's menu objects and the Steam identity; and the text commands that use the screens.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using LCF;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Example;

public static class World
{
    /// <summary>
    /// Set once by Boot; its object is kept across scene loads, so the reference stays valid.
    /// </summary>
    public static Plugin Plugin;
    /// <summary>
    /// Replaced on every MainMenu load, because the sceneLoaded handler rebuilds the menu each
    /// time.
    /// </summary>
    public static MenuManager Menu;

    /// <summary>The mod loader's part, then the game's main menu.</summary>
    public static void Boot(string configDir, string server, string name, ulong id)
    {
        // Made first, because the .cfg file written below needs the folder to exist.
        Directory.CreateDirectory(configDir);
        // Set before the plug-in component is added further down, so it is in place when the
        // plug-in starts.
        Paths.ConfigPath = configDir;
        SteamClient.SteamId = id;
        SteamClient.Name = name;

        // The network manager is made by hand, registered as Instance and kept across scene loads,
        // all before the plug-in or the menu exist.
        var gnm = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        gnm.gameVersionNum = 81;
        GameNetworkManager.Instance = gnm;
        UnityEngine.Object.DontDestroyOnLoad(gnm.gameObject);

        // The main menu's objects come with its scene, before the plug-in hears of the load.
        SceneManager.sceneLoaded += (scene, mode) => { if (scene.name == "MainMenu") BuildMainMenu(); };
        // The player's setting points the plug-in at the given server before it starts.
        new BepInEx.Configuration.ConfigFile(Path.Combine(configDir, Plugin.Guid + ".cfg")).Bind("Server", "Url", server, "").Value = server;
        var loader = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(loader);
        // Adding the component starts the plug-in, so the server setting and the sceneLoaded
        // handler must already be in place.
        Plugin = loader.AddComponent<Plugin>();
        // Registers the plug-in's own info under its Guid, so lookups in Chainloader.PluginInfos
        // find it.
        Chainloader.PluginInfos[Plugin.Guid] = Plugin.Info;

        // Loaded last, so both the plug-in and the handler above see this load.
        LoadMainMenu();
    }

    public static void LoadMainMenu() => SceneManager.LoadScene("MainMenu");

    /// <summary>
    /// Every screen is a full-size panel under one canvas, and only the button list starts active.
    /// Host and Join just show their panels, Back hides the notification, and Settings and Credits
    /// do nothing.
    /// </summary>
    static void BuildMainMenu()
    {
        var canvas = new GameObject("Canvas", typeof(RectTransform)).AddComponent<Canvas>();
        Menu = new GameObject("MenuManager").AddComponent<MenuManager>();
        Menu.menuButtons = Panel(canvas.transform, "MenuContainer", true);
        Menu.HostSettingsScreen = Panel(canvas.transform, "HostSettingsContainer", false);
        Menu.serverListUIContainer = Panel(canvas.transform, "LobbyList", false);
        Menu.loadingScreen = Panel(canvas.transform, "LoadingScreen", false);
        Menu.menuNotification = Panel(canvas.transform, "MenuNotification", false);
        Menu.menuNotificationText = Text(Menu.menuNotification.transform, "");
        Button(Menu.menuNotification.transform, "[ Back ]", () => Menu.menuNotification.SetActive(false));
        Button(Menu.menuButtons.transform, "> Host", () => Menu.HostSettingsScreen.SetActive(true));
        Button(Menu.menuButtons.transform, "> Join", () => Menu.serverListUIContainer.SetActive(true));
        Button(Menu.menuButtons.transform, "> Settings", () => { });
        Button(Menu.menuButtons.transform, "> Credits", () => { });
        Button(Menu.menuButtons.transform, "> Quit", Application.Quit);
        var logo = new GameObject("HeaderImage", typeof(RectTransform)).AddComponent<Image>();
        logo.transform.SetParent(canvas.transform, false);
        logo.rectTransform.sizeDelta = new Vector2(800, 320);
        var tex = new Texture2D(8, 8);
        logo.sprite = Sprite.Create(tex, new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f), 100f);
        logo.sprite.name = "logo";
    }

    static GameObject Panel(Transform parent, string name, bool active)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rt = (RectTransform)go.transform;
        // Anchors from 0 to 1 stretch the panel over its whole parent.
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
        go.SetActive(active);
        return go;
    }

    static TextMeshProUGUI Text(Transform parent, string text)
    {
        var t = new GameObject("Text", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        t.transform.SetParent(parent, false);
        t.text = text;
        return t;
    }

    static void Button(Transform parent, string label, Action click)
    {
        // The label becomes both the object's name and a child text, so Screen prints it in
        // brackets and Buttons matches on it.
        var go = new GameObject(label, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        go.AddComponent<Button>().onClick.AddListener(() => click());
        Text(go.transform, label);
    }

    // ---------- commands ----------

    /// <summary>Runs one command line; returns what it prints and whether to quit.</summary>
    public static (string, bool) Command(string line, Action<float> frames)
    {
        line = line.Trim();
        int sp = line.IndexOf(' ');
        // The verb runs up to the first space and the arg is the trimmed rest. For example, "click
        // > Host" gives "click" and "> Host"; a line with no space gets an empty arg.
        string verb = sp < 0 ? line : line.Substring(0, sp), arg = sp < 0 ? "" : line.Substring(sp + 1).Trim();
        switch (verb)
        {
            case "screen": return (Screen(), false);
            case "click": return (Click(arg) ? "" : "no button: " + arg, false);
            case "type": return (Type(arg) ? "" : "no input field", false);
            case "key":
                // Key names match the Key enum ignoring case ("enter" gives Key.Enter). One frame
                // then runs, so the press gets a frame before the next command.
                if (!Enum.TryParse(arg, true, out Key key)) return ("no key: " + arg, false);
                Keyboard.Press(key);
                frames(1f / 60f);
                return ("", false);
            // Missing or unreadable seconds mean 1. The invariant culture reads "0.5" as half a
            // second whatever the machine's locale.
            case "wait": frames(float.TryParse(arg, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float s) ? s : 1f); return ("", false);
            case "quit": return ("", true);
            case "": return ("", false);
            default: return ("commands: screen, click TEXT, type TEXT, key NAME, wait SECONDS, quit", false);
        }
    }

    /// <summary>
    /// Visible only when active in the hierarchy and no CanvasGroup on the object or any ancestor
    /// has alpha at or below 0.01. So a faded-out panel counts as hidden even while it is active.
    /// </summary>
    static bool Visible(GameObject go)
    {
        if (!go.activeInHierarchy) return false;
        for (var t = go.transform; t != null; t = t.parent)
        {
            var g = t.GetComponent<CanvasGroup>();
            if (g != null && g.alpha <= 0.01f) return false;
        }
        return true;
    }

    /// <summary>
    /// Depth first: a parent comes before its children, and children come in sibling order.
    /// </summary>
    static IEnumerable<Transform> Walk(Transform t)
    {
        yield return t;
        foreach (Transform c in t)
            foreach (var x in Walk(c)) yield return x;
    }

    static IEnumerable<Transform> Roots() =>
        UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.parent == null);

    /// <summary>The visible texts and buttons of the active screens, in hierarchy order.</summary>
    public static string Screen()
    {
        var sb = new StringBuilder();
        foreach (var root in Roots())
            foreach (var t in Walk(root))
            {
                if (!Visible(t.gameObject)) continue;
                var text = t.GetComponent<TMP_Text>();
                if (text == null || string.IsNullOrWhiteSpace(text.text)) continue;
                // Inside an input field only its own text component is kept, which drops any other
                // text in the field, such as a placeholder; the field itself is listed again below
                // as an input line.
                if (text.GetComponentInParent<TMP_InputField>() is { } input && input.textComponent != text) continue;
                var button = text.GetComponentInParent<Button>();
                // Rich-text tags are stripped and newlines become spaces, so "<b>> Host</b>" under
                // a button prints "[> Host]".
                string s = System.Text.RegularExpressions.Regex.Replace(text.text, "<[^>]*>", "").Replace("\n", " ").Trim();
                if (s.Length == 0) continue;
                sb.AppendLine(button != null ? "[" + s + "]" : s);
            }
        foreach (var input in UnityEngine.Object.FindObjectsOfType<TMP_InputField>())
            if (Visible(input.gameObject)) sb.AppendLine("<input " + input.name + ": " + input.text + ">");
        // TrimEnd drops the last line break; with nothing visible, the result is empty.
        return sb.ToString().TrimEnd();
    }

    /// <summary>Visible, interactable buttons with this label, the topmost canvas first.</summary>
    public static IEnumerable<Button> Buttons(string label) =>
        UnityEngine.Object.FindObjectsOfType<Button>()
            .OrderByDescending(b => b.GetComponentInParent<Canvas>()?.sortingOrder ?? 0)
            .Where(b => Visible(b.gameObject) && b.interactable)
            .Where(b => b.GetComponentsInChildren<TMP_Text>().Any(t => (t.text ?? "").IndexOf(label, StringComparison.OrdinalIgnoreCase) >= 0));

    public static bool Click(string label)
    {
        // The first match sits on the canvas with the highest sortingOrder (no canvas counts as
        // 0). Labels match any substring ignoring case, so "host" finds "> Host".
        var b = Buttons(label).FirstOrDefault();
        if (b == null) return false;
        // The click may destroy the button (a scene load), so it is not asked again afterwards.
        b.onClick.Invoke();
        return true;
    }

    public static bool Type(string text)
    {
        var fields = UnityEngine.Object.FindObjectsOfType<TMP_InputField>().Where(f => Visible(f.gameObject))
            .OrderByDescending(f => f.GetComponentInParent<Canvas>()?.sortingOrder ?? 0).ToList();
        // A focused field wins; otherwise the first visible one on the topmost canvas is used.
        var field = fields.FirstOrDefault(f => f.isFocused) ?? fields.FirstOrDefault();
        if (field == null) return false;
        // The text is set first, then onSubmit and onEndEdit fire with it, in that order.
        field.text = text;
        field.onSubmit.Invoke(text);
        field.onEndEdit.Invoke(text);
        return true;
    }
}
