/*
 * Fixed colors for the editor: named ones used as tool defaults, and Swatches, the ordered
 * quick-pick list.
 */
using System.Windows.Media;

namespace Caldevel.Editor;

/// <summary>The App's quick colors. Red is the default pen.</summary>
public static class Palette
{
    /// <summary>
    /// StyleSet takes Red as every set's starting stroke and Yellow for the highlighter.
    /// </summary>
    public static readonly Color Red = Color.FromRgb(0xE8, 0x11, 0x23);
    public static readonly Color Yellow = Color.FromRgb(0xFF, 0xE6, 0x00);
    public static readonly Color Ink = Color.FromRgb(0x1A, 0x1A, 0x1A);
    public static readonly Color Accent = Color.FromRgb(0x00, 0x67, 0xC0);

    /// <summary>
    /// Starts with the Red value and includes Yellow, the same colors as the named fields.
    /// </summary>
    public static readonly Color[] Swatches =
    [
        Red,
        Color.FromRgb(0xF7, 0x63, 0x0C),
        Color.FromRgb(0xFF, 0xB9, 0x00),
        Yellow,
        Color.FromRgb(0x16, 0xC6, 0x0C),
        Color.FromRgb(0x00, 0xB7, 0xC3),
        Color.FromRgb(0x00, 0x78, 0xD4),
        Color.FromRgb(0x87, 0x64, 0xB8),
        Color.FromRgb(0xE3, 0x00, 0x8C),
        Color.FromRgb(0x00, 0x00, 0x00),
        Color.FromRgb(0x50, 0x50, 0x50),
        Color.FromRgb(0xA0, 0xA0, 0xA0),
        Color.FromRgb(0xFF, 0xFF, 0xFF)
    ];
}
