// Stand-in for the Input System package's Key, Keyboard and KeyControl (UnityEngine.InputSystem). The host sets
// Keyboard.current and calls Press(key) (a host hook); the key then reports wasPressedThisFrame until the
// end of the next EngineLoop.Step.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock,
        PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, OEM1, OEM2, OEM3, OEM4, OEM5, IMESelected
    }

    public class KeyControl
    {
        internal bool m_Pressed;
        internal KeyControl(Key key) => keyCode = key;

        public Key keyCode { get; }
        public bool wasPressedThisFrame => m_Pressed;
    }

    public class Keyboard
    {
        static readonly List<KeyControl> s_Pressed = new();
        readonly Dictionary<Key, KeyControl> m_Keys = new();

        public static Keyboard current { get; set; }

        public KeyControl this[Key key]
        {
            get
            {
                if (key == Key.None || !Enum.IsDefined(key)) throw new ArgumentOutOfRangeException(nameof(key));
                if (!m_Keys.TryGetValue(key, out var control)) m_Keys[key] = control = new KeyControl(key);
                return control;
            }
        }

        // Host hook (not Input System API): a tap of the key that lasts until the end of the next EngineLoop.Step.
        public void Press(Key key)
        {
            var control = this[key];
            control.m_Pressed = true;
            s_Pressed.Add(control);
        }

        internal static void EndFrame()
        {
            foreach (var control in s_Pressed) control.m_Pressed = false;
            s_Pressed.Clear();
        }
    }
}
