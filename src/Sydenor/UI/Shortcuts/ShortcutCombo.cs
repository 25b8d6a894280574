/*
 * Describes one keyboard shortcut as a key, two required modifiers, an optional modifier and a
 * platform, and formats it for display. ToString(bool) joins the modifiers that are not None and
 * the key's readable name with " + ". ToReadableString supplies the key names, turning punctuation
 * into its character and digit and keypad keys into short labels.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Sydenor.UI.Shortcuts
{
    [Serializable]
    public class ShortcutCombo
    {
        public KeyCode Key;

        public Modifier Modifier1; // always mandatory
        public Modifier Modifier2; // always mandatory
        public Modifier Optional; // in-place replacement for Modifier1 or Modifier2

        public Platform Platform;

        /// <summary>
        /// Builds the label in a fixed order: Modifier1, Modifier2, then Optional only when asked,
        /// then the key. For example, Control, None and Alpha1 give "Cmd + 1", and with Optional
        /// set to Shift and optional true they give "Cmd + Shift + 1".
        /// </summary>
        public string ToString(bool optional)
        {
            List<string> parts = new();
            Add(Modifier1, false);
            Add(Modifier2, false);
            if (optional)
            {
                Add(Optional, true);
            }

            parts.Add(ToReadableString(Key));

            return parts.Count > 0 ? string.Join(" + ", parts) : "";

            // Appends a modifier's display name, skipping None; Control is always shown as Cmd
            // whatever the Platform field holds, and unlisted modifiers use their enum name.
            void Add(Modifier mod, bool opt = false)
            {
                if (mod == Modifier.None)
                {
                    return;
                }

                string key = mod switch
                {
                    Modifier.Control => "Cmd",
                    Modifier.Shift => "Shift",
                    Modifier.Alt => "Alt",
                    _ => mod.ToString()
                };

                parts.Add(key);
            }
        }

        /// <summary>
        /// The default text leaves out the optional modifier.
        /// </summary>
        public override string ToString() =>
            ToString(false);

        /// <summary>
        /// Keys not listed fall back to the KeyCode name, e.g. KeyCode.A gives "A" and KeyCode.F5
        /// gives "F5".
        /// </summary>
        public static string ToReadableString(KeyCode key) => key switch
        {
            // special readable formats for some keys
            // https://learn.microsoft.com/en-us/dotnet/api/system.text.encoding.ascii?view=net-5.0
            KeyCode.Comma => ",",
            KeyCode.Period => ".",
            KeyCode.Slash => "/",
            KeyCode.Backslash => "\\",
            KeyCode.Semicolon => ";",
            KeyCode.Colon => ":",
            KeyCode.Quote => "'",
            KeyCode.DoubleQuote => "\"",
            KeyCode.Minus => "-",
            KeyCode.Equals => "=",
            KeyCode.Plus => "+",
            KeyCode.Underscore => "_",
            KeyCode.LeftBracket => "[",
            KeyCode.RightBracket => "]",
            KeyCode.LeftParen => "(",
            KeyCode.RightParen => ")",
            KeyCode.Space => "Space",
            KeyCode.Return => "Enter",
            KeyCode.Escape => "Esc",
            KeyCode.Tab => "Tab",

            // capitalized numbers
            KeyCode.Alpha0 => "0",
            KeyCode.Alpha1 => "1",
            KeyCode.Alpha2 => "2",
            KeyCode.Alpha3 => "3",
            KeyCode.Alpha4 => "4",
            KeyCode.Alpha5 => "5",
            KeyCode.Alpha6 => "6",
            KeyCode.Alpha7 => "7",
            KeyCode.Alpha8 => "8",
            KeyCode.Alpha9 => "9",

            // Numpad
            KeyCode.Keypad0 => "Numpad 0",
            KeyCode.Keypad1 => "Numpad 1",
            KeyCode.Keypad2 => "Numpad 2",
            KeyCode.Keypad3 => "Numpad 3",
            KeyCode.Keypad4 => "Numpad 4",
            KeyCode.Keypad5 => "Numpad 5",
            KeyCode.Keypad6 => "Numpad 6",
            KeyCode.Keypad7 => "Numpad 7",
            KeyCode.Keypad8 => "Numpad 8",
            KeyCode.Keypad9 => "Numpad 9",
            KeyCode.KeypadDivide => "Numpad /",
            KeyCode.KeypadMultiply => "Numpad *",
            KeyCode.KeypadMinus => "Numpad -",
            KeyCode.KeypadPlus => "Numpad +",
            KeyCode.KeypadPeriod => "Numpad .",
            KeyCode.KeypadEnter => "Numpad Enter",

            // default behavior
            _ => key.ToString()
        };

    }
}
