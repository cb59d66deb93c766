using System.Windows.Input;

using Gesture = System.Windows.Input.ModifierKeys;
using Keys = System.Windows.Input.Key;

namespace Caldevel.Infrastructure;

/// <summary>
/// A keyboard gesture the user may bind: modifiers plus one key.
/// </summary>
internal readonly record struct HotkeyGesture(Gesture Modifiers, Key Key) : IEquatable<HotkeyGesture>
{
    public Gesture Modifiers { get; init; } = Modifiers;
    public Key Key { get; init; } = Key;

    // -----------------------------------------------------------------------

    public static bool TryParse(string text, out HotkeyGesture gesture)
    {
        gesture = default;
        if (string.IsNullOrWhiteSpace(text)) return false;

        string[] parts = text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0) return false;

        var modifiers = Gesture.None;
        for (int i = 0; i < parts.Length - 1; i++)
        {
            switch (parts[i].ToLowerInvariant())
            {
                case "ctrl" or "control": modifiers |= Gesture.Control; break;
                case "alt": modifiers |= Gesture.Alt; break;
                case "shift": modifiers |= Gesture.Shift; break;
                case "win" or "windows": modifiers |= Gesture.Windows; break;
                default: return false;
            }
        }

        string keyName = parts[^1].Replace(" ", string.Empty);

        // A bare digit names the digit key of the main keyboard ("D1").
        if (keyName.Length == 1 && char.IsAsciiDigit(keyName[0]))
            keyName = "D" + keyName;

        if (!Enum.TryParse(keyName, ignoreCase: true, out Keys key) || key == Keys.None || IsModifierKey(key))
            return false;

        gesture = new HotkeyGesture(modifiers, key);
        return true;
    }

    public static bool IsModifierKey(Keys key) => key is
        Keys.LeftCtrl or Keys.RightCtrl or Keys.LeftAlt or Keys.RightAlt
        or Keys.LeftShift or Keys.RightShift
        or Keys.LWin or Keys.RWin
        or Keys.System;

    /// <summary>
    /// Whether the gesture may be bound: any chord with Ctrl, Alt or Win, or else a
    /// function key, Print Screen, Pause or Scroll Lock, bare or with Shift.
    /// </summary>
    public bool IsAllowed => Modifiers is not (Gesture.None or Gesture.Shift)
        || Key is >= Keys.F1 and <= Keys.F24 or Keys.Scroll or Keys.Pause or Keys.PrintScreen;

    // -----------------------------------------------------------------------

    public override string ToString() => Join("+", Names.TryGetValue(Key, out var n) ? n.Settings : Key.ToString());

    public string DisplayText => Join(" + ", Names.TryGetValue(Key, out var n) ? n.Label : DisplayKey(Key));

    private string Join(string separator, string key)
    {
        var parts = new List<string>(5);
        if (Modifiers.HasFlag(Gesture.Control)) parts.Add("Ctrl");
        if (Modifiers.HasFlag(Gesture.Alt)) parts.Add("Alt");
        if (Modifiers.HasFlag(Gesture.Shift)) parts.Add("Shift");
        if (Modifiers.HasFlag(Gesture.Windows)) parts.Add("Win");
        parts.Add(key);
        return string.Join(separator, parts);
    }

    private static string DisplayKey(Keys key) => key switch
    {
        >= Keys.D0 and <= Keys.D9 => ((char)('0' + (key - Keys.D0))).ToString(),
        >= Keys.NumPad0 and <= Keys.NumPad9 => $"Num {key - Keys.NumPad0}",
        _ => key.ToString(),
    };

    // The two names a key has: Settings is the name it is stored and read back under,
    // Label what the user is shown.
    private static readonly Dictionary<Keys, (string Settings, string Label)> Names = new()
    {
        [Keys.PrintScreen] = ("PrintScreen", "Print Screen"),
        [Keys.CapsLock] = ("CapsLock", "Caps Lock"),
        [Keys.PageUp] = ("PageUp", "Page Up"),
        [Keys.PageDown] = ("PageDown", "Page Down"),
        [Keys.Scroll] = ("Scroll", "Scroll Lock"),
        [Keys.Back] = ("Back", "Backspace"),
        [Keys.Enter] = ("Enter", "Enter"),
    };
}
