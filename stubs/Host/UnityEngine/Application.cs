// Stand-in for the engine's application, screen, cursor, legacy input and immediate-mode GUI statics: plain state; not the real engine.
using System;

namespace UnityEngine
{
    public enum CursorLockMode { None, Locked, Confined }

    public class Application
    {
        /// <summary>Stand-in only: the last URL given to OpenURL.</summary>
        public static string LastOpenedUrl { get; private set; }
        /// <summary>Stand-in only: set once Quit was called.</summary>
        public static bool QuitRequested { get; private set; }

        public static void OpenURL(string url) => LastOpenedUrl = url;

        // Sends OnApplicationQuit to every live MonoBehaviour, as the engine does when the player quits.
        public static void Quit()
        {
            if (QuitRequested) return;
            QuitRequested = true;
            HostLoop.SendToAll("OnApplicationQuit");
        }
    }

    public class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public class Input
    {
        public static string compositionString => "";
    }

    public class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    public sealed class GUIStyle
    {
        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public GUIStyleState normal { get; set; } = new();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            alignment = other.alignment;
            fontSize = other.fontSize;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle box { get; set; } = new();
    }

    public class GUI
    {
        public static GUISkin skin { get; set; } = new();
        /// <summary>Stand-in only: the texts of the boxes drawn in this frame's OnGUI pass.</summary>
        public static readonly System.Collections.Generic.List<string> Drawn = new();
        public static void Box(Rect position, string text, GUIStyle style) => Drawn.Add(text);
    }
}
