// Stand-in for the Input System package (keyboard, mouse, gamepad): plain state for the plug-in's code; not the real Unity Input System.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        /// <summary>Stand-in: per-frame resets (one-frame presses, deltas) run at the end of every frame.</summary>
        private static readonly List<Action> Resets = new List<Action>();

        static InputControl()
        {
            HostLoop.EndOfFrame += () =>
            {
                Action[] now;
                lock (Resets) { now = Resets.ToArray(); Resets.Clear(); }
                foreach (var reset in now) reset();
            };
        }

        // Locked: a console or test thread may press keys while the frame loop runs.
        internal static void AtEndOfFrame(Action reset) { lock (Resets) Resets.Add(reset); }
    }

    public abstract class InputControl<TValue> : InputControl
    {
        public abstract TValue ReadValue();
    }

    public class InputDevice : InputControl { }

    /// <summary>
    /// Shorter than the Input System's Key enum, which also has keys such as LeftMeta, CapsLock and
    /// PrintScreen.
    /// </summary>
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash,
        LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class Keyboard : InputDevice
    {
        private readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();

        private Keyboard()
        {
            var all = new List<KeyControl>();
            foreach (Key k in Enum.GetValues(typeof(Key)))
            {
                if (k == Key.None) continue;
                var c = new KeyControl();
                _keys[k] = c;
                all.Add(c);
            }
            allKeys = all.AsReadOnly();
            anyKey = new AnyKeyControl(allKeys);
        }

        /// <summary>Always present: the stand-in host has one keyboard.</summary>
        public static Keyboard current { get; } = new Keyboard();

        /// <summary>Stand-in: the key reads pressed (and pressed this frame) until the end of the next frame.</summary>
        public static void Press(Key key) { if (key != Key.None) current._keys[key].Press(); }

        public IReadOnlyList<KeyControl> allKeys { get; }
        public AnyKeyControl anyKey { get; }
        public KeyControl digit1Key => _keys[Key.Digit1];
        public KeyControl digit2Key => _keys[Key.Digit2];
        public KeyControl digit3Key => _keys[Key.Digit3];
        public KeyControl eKey => _keys[Key.E];
        public KeyControl qKey => _keys[Key.Q];
        public KeyControl escapeKey => _keys[Key.Escape];
        public KeyControl slashKey => _keys[Key.Slash];
        public KeyControl numpadDivideKey => _keys[Key.NumpadDivide];
    }

    public class Pointer : InputDevice
    {
        public Vector2Control position { get; } = new Vector2Control();
    }

    public class Mouse : Pointer
    {
        private Mouse() { }

        /// <summary>Always present: the stand-in host has one mouse.</summary>
        public static Mouse current { get; } = new Mouse();

        /// <summary>Motion and wheel since the last frame: the stand-in mouse does not move.</summary>
        public Vector2Control delta { get; } = new Vector2Control();
        public Vector2Control scroll { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();
        public ButtonControl forwardButton { get; } = new ButtonControl();
        public ButtonControl backButton { get; } = new ButtonControl();
    }

    public class Gamepad : InputDevice
    {
        /// <summary>No gamepad is connected in the stand-in host.</summary>
        public static Gamepad current => null;

        /// <summary>
        /// These controls cannot be reached through current, which is always null here; in the
        /// Input System, Gamepad.current gives the most recently used connected gamepad.
        /// </summary>
        public StickControl leftStick { get; } = new StickControl();
        public StickControl rightStick { get; } = new StickControl();
        public DpadControl dpad { get; } = new DpadControl();
        public ButtonControl buttonSouth { get; } = new ButtonControl();
        public ButtonControl buttonNorth { get; } = new ButtonControl();
        public ButtonControl buttonEast { get; } = new ButtonControl();
        public ButtonControl buttonWest { get; } = new ButtonControl();
        public ButtonControl leftShoulder { get; } = new ButtonControl();
        public ButtonControl rightShoulder { get; } = new ButtonControl();
        public ButtonControl leftTrigger { get; } = new ButtonControl();
        public ButtonControl rightTrigger { get; } = new ButtonControl();
        public ButtonControl leftStickButton { get; } = new ButtonControl();
        public ButtonControl rightStickButton { get; } = new ButtonControl();
        public ButtonControl startButton { get; } = new ButtonControl();
        public ButtonControl selectButton { get; } = new ButtonControl();
    }

    public sealed class InputAction
    {
        public struct CallbackContext
        {
            /// <summary>Stand-in: a context in the performed phase (or not), as the game's input callbacks receive it.</summary>
            public CallbackContext(bool performed) { this.performed = performed; }

            public bool performed { get; }
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float>
    {
        private bool _pressed, _pressedThisFrame;

        public virtual bool isPressed => _pressed;
        public virtual bool wasPressedThisFrame => _pressedThisFrame;

        public override float ReadValue() => isPressed ? 1f : 0f;

        /// <summary>Stand-in: pressed (and pressed this frame) until the end of the next frame.</summary>
        public void Press()
        {
            // In the Input System, isPressed stays true for as long as the key or button is held.
            // Here a press clears itself, together with wasPressedThisFrame, when the queued reset
            // runs at the end of frame.
            _pressed = _pressedThisFrame = true;
            AtEndOfFrame(() => _pressed = _pressedThisFrame = false);
        }
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl() { }
    }

    public class AnyKeyControl : ButtonControl
    {
        private readonly IReadOnlyList<KeyControl> _keys;

        internal AnyKeyControl(IReadOnlyList<KeyControl> keys) { _keys = keys; }

        public override bool isPressed { get { foreach (var k in _keys) if (k.isPressed) return true; return false; } }
        public override bool wasPressedThisFrame { get { foreach (var k in _keys) if (k.wasPressedThisFrame) return true; return false; } }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        /// <summary>
        /// This is always zero here. The Input System reads the device's current position, delta,
        /// scroll or stick value, so in this stub the pointer, the mouse motion, the wheel and the
        /// sticks never change.
        /// </summary>
        public override Vector2 ReadValue() => Vector2.zero;
    }

    public class StickControl : Vector2Control { }
    public class DpadControl : Vector2Control { }
}
