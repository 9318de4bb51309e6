using System;
using UnityEngine.InputSystem;

namespace IxreNia;

/// <summary>
/// Parses a hotkey spec like "Shift+F8" or "F10" and tests whether it was
/// pressed this frame against the Unity InputSystem keyboard.
/// Parse returns null when the spec is empty or invalid.
/// </summary>
internal sealed class Hotkey
{
    private readonly bool _ctrl, _alt, _shift;
    private readonly Key _key;
    private readonly string _text;

    private Hotkey(bool ctrl, bool alt, bool shift, Key key, string text)
    {
        _ctrl = ctrl; _alt = alt; _shift = shift; _key = key; _text = text;
    }

    public override string ToString() => _text;

    internal static Hotkey Parse(string spec)
    {
        if (string.IsNullOrEmpty(spec)) return null;
        bool ctrl = false, alt = false, shift = false;
        string main = null;
        // The last non-modifier part wins, so "A+B" binds B. Empty parts from "Shift++F8" or a
        // trailing plus are skipped.
        foreach (var part in spec.Split(new[] { '+' }, StringSplitOptions.None))
        {
            var t = part.Trim();
            if (t.Length == 0) continue;
            var lower = t.ToLowerInvariant();
            if (lower == "ctrl" || lower == "control") ctrl = true;
            else if (lower == "alt") alt = true;
            else if (lower == "shift") shift = true;
            else main = t;
        }
        if (main == null) return null;
        try
        {
            // Case-insensitive, and Enum.Parse also accepts numeric strings, so "5" maps to
            // whatever Key has value 5. None and numbers outside Key name no key.
            var key = (Key)Enum.Parse(typeof(Key), main, true);
            if (key == Key.None || !Enum.IsDefined(typeof(Key), key)) return null;
            // The trimmed original text is kept for display.
            return new Hotkey(ctrl, alt, shift, key, spec.Trim());
        }
        catch (Exception) { return null; } // unknown key name → unparseable; treat as "no hotkey"
    }

    internal bool WasPressedThisFrame(Keyboard kb)
    {
        if (kb == null) return false;
        bool ctrlHeld  = kb.leftCtrlKey.isPressed  || kb.rightCtrlKey.isPressed;
        bool altHeld   = kb.leftAltKey.isPressed   || kb.rightAltKey.isPressed;
        bool shiftHeld = kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed;
        // Modifiers must match exactly, so Shift+F8 does not fire while Ctrl is also held, and a
        // bare F10 does not fire with any modifier down. Either left or right side counts.
        if (ctrlHeld != _ctrl || altHeld != _alt || shiftHeld != _shift) return false;
        if (kb[_key].wasPressedThisFrame) return true;
        // Accept NumpadEnter when the configured key is Enter.
        if (_key == Key.Enter && kb[Key.NumpadEnter].wasPressedThisFrame) return true;
        return false;
    }
}
