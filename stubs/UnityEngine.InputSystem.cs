// Stand-in for Unity's Input System package (keyboard, mouse, actions). The host sets the devices
// and their state: a key held is isPressed; wasPressedThisFrame is true only in the frame of the press.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash,
        LeftBracket, RightBracket, Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q,
        R, S, T, U, V, W, X, Y, Z, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8,
        Digit9, Digit0, LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta,
        RightMeta, ContextMenu, Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown,
        PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public abstract class InputControl { }

    public abstract class InputControl<TValue> : InputControl
    {
        public abstract TValue ReadValue();
    }

    public class Pointer : InputControl
    {
        public Vector2Control position { get; } = new Vector2Control();
    }

    public class Mouse : Pointer
    {
        public static Mouse current { get; set; }
        public ButtonControl leftButton { get; } = new ButtonControl();
    }

    public class Keyboard : InputControl
    {
        public static Keyboard current { get; set; }
        private readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();

        public KeyControl this[Key key]
        {
            get
            {
                if (!_keys.TryGetValue(key, out KeyControl c)) _keys[key] = c = new KeyControl();
                return c;
            }
        }

        public KeyControl aKey => this[Key.A];
        public KeyControl dKey => this[Key.D];
        public KeyControl sKey => this[Key.S];
        public KeyControl wKey => this[Key.W];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl rightCtrlKey => this[Key.RightCtrl];
        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl rightAltKey => this[Key.RightAlt];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
    }

    public static class InputSystem
    {
        // Controls by path ("<Keyboard>/w"), as the host registers them.
        public static readonly Dictionary<string, InputControl> Controls = new Dictionary<string, InputControl>(StringComparer.OrdinalIgnoreCase);
        public static InputControl FindControl(string path) => Controls.TryGetValue(path, out InputControl c) ? c : null;
    }

    public struct InputBinding
    {
        public string name { get; set; }
        public string path { get; set; }
        public bool isComposite { get; set; }
        public string effectivePath => path;
    }

    public class InputAction
    {
        /// <summary>
        /// This is a plain settable flag here. In the Input System it is read-only and changes only
        /// through Enable() and Disable().
        /// </summary>
        public bool enabled { get; set; }
        public Vector2 Value { get; set; }
        public ReadOnlyArray<InputBinding> bindings { get; set; } = new ReadOnlyArray<InputBinding>(new InputBinding[0]);
        /// <summary>
        /// When Value is not a TValue, this stub returns default. The Input System instead throws
        /// InvalidOperationException when the requested type does not match the control's value
        /// type.
        /// </summary>
        public TValue ReadValue<TValue>() where TValue : struct => Value is TValue v ? v : default;
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float>
    {
        // Set by the host: held state and the frame of the last press.
        public bool isPressed { get; set; }
        public int PressedFrame = -1;
        public bool wasPressedThisFrame => PressedFrame == Time.frameCount;
        public override float ReadValue() => isPressed ? 1f : 0f;
    }

    public class KeyControl : ButtonControl { }

    public class Vector2Control : InputControl<Vector2>
    {
        public Vector2 Value { get; set; }
        public override Vector2 ReadValue() => Value;
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue> : IEnumerable<TValue>
    {
        private readonly TValue[] _items;
        public ReadOnlyArray(TValue[] items) { _items = items; }
        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(_items ?? new TValue[0])).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
