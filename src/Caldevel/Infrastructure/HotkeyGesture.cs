using System.Windows.Input;

namespace Caldevel.Infrastructure;

/// <summary>
/// A keyboard gesture the user may bind: modifiers plus one key.
/// </summary>
internal readonly record struct HotkeyGesture(ModifierKeys Modifiers, Key Key) : IEquatable<HotkeyGesture>
{
    public ModifierKeys Modifiers { get; init; } = Modifiers;
    public Key Key { get; init; } = Key;

    // -----------------------------------------------------------------------

    public static bool TryParse(string text, out HotkeyGesture gesture)
    {
        gesture = default;
        if (string.IsNullOrWhiteSpace(text)) return false;

        // "Ctrl + Shift + F5" yields Ctrl, Shift and F5. Empty pieces are dropped, so text of only
        // '+' gives none.
        string[] parts = text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0) return false;

        var modifiers = ModifierKeys.None;
        // Every part but the last must be a modifier. Repeats just OR in again, so "Ctrl+Ctrl+A"
        // equals "Ctrl+A".
        for (int i = 0; i < parts.Length - 1; i++)
        {
            switch (parts[i].ToLowerInvariant())
            {
                case "ctrl" or "control": modifiers |= ModifierKeys.Control; break;
                case "alt": modifiers |= ModifierKeys.Alt; break;
                case "shift": modifiers |= ModifierKeys.Shift; break;
                case "win" or "windows": modifiers |= ModifierKeys.Windows; break;
                default: return false;
            }
        }

        // Spaces are removed so a shown name such as "Page Up" parses as PageUp.
        string keyName = parts[^1].Replace(" ", string.Empty);

        // A bare digit names the digit key of the main keyboard ("D1").
        if (keyName.Length == 1 && char.IsAsciiDigit(keyName[0]))
            keyName = "D" + keyName;

        // A gesture needs exactly one key that is neither None nor a modifier.
        if (!Enum.TryParse(keyName, ignoreCase: true, out Key key) || key == Key.None || IsModifierKey(key))
            return false;

        gesture = new HotkeyGesture(modifiers, key);
        return true;
    }

    public static bool IsModifierKey(Key key) => key is
        Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
        or Key.LeftShift or Key.RightShift
        or Key.LWin or Key.RWin
        or Key.System;

    /// <summary>
    /// Whether the gesture may be bound: any chord with Ctrl, Alt or Win, or else a
    /// function key, Print Screen, Pause or Scroll Lock, bare or with Shift.
    /// </summary>
    public bool IsAllowed => Modifiers is not (ModifierKeys.None or ModifierKeys.Shift)
        || Key is >= Key.F1 and <= Key.F24 or Key.Scroll or Key.Pause or Key.PrintScreen;

    // -----------------------------------------------------------------------

    public override string ToString() => Join("+", Names.TryGetValue(Key, out var n) ? n.Settings : Key.ToString());

    /// <summary>
    /// ToString gives the stored form that TryParse reads back, such as "Ctrl+D1". This one is for
    /// display only, as "Ctrl + 1".
    /// </summary>
    public string DisplayText => Join(" + ", Names.TryGetValue(Key, out var n) ? n.Label : DisplayKey(Key));

    private string Join(string separator, string key)
    {
        // Room for four modifiers and the key. The fixed order gives equal gestures the same text
        // however they were typed.
        var parts = new List<string>(5);
        if (Modifiers.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
        if (Modifiers.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
        if (Modifiers.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
        if (Modifiers.HasFlag(ModifierKeys.Windows)) parts.Add("Win");
        parts.Add(key);
        return string.Join(separator, parts);
    }

    /// <summary>
    /// D0 to D9 are consecutive, so Key.D7 - Key.D0 = 7 gives '7'. NumPad keys work the same way.
    /// </summary>
    private static string DisplayKey(Key key) => key switch
    {
        >= Key.D0 and <= Key.D9 => ((char)('0' + (key - Key.D0))).ToString(),
        >= Key.NumPad0 and <= Key.NumPad9 => $"Num {key - Key.NumPad0}",
        _ => key.ToString(),
    };

    // The two names a key has: Settings is the name it is stored and read back under,
    // Label what the user is shown.
    private static readonly Dictionary<Key, (string Settings, string Label)> Names = new()
    {
        [Key.PrintScreen] = ("PrintScreen", "Print Screen"),
        [Key.CapsLock] = ("CapsLock", "Caps Lock"),
        [Key.PageUp] = ("PageUp", "Page Up"),
        [Key.PageDown] = ("PageDown", "Page Down"),
        [Key.Scroll] = ("Scroll", "Scroll Lock"),
        [Key.Back] = ("Back", "Backspace"),
        [Key.Enter] = ("Enter", "Enter"),
    };
}
