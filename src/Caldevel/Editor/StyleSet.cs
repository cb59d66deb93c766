/*
 * Holds the style values of a shape or of the active tool as one mutable set. DefaultFor builds a
 * new set on each call from the property defaults and overrides a few per tool; for example,
 * Highlight gets a yellow 20-thick stroke and Blur gets Pixelate. PropsFor returns flags naming
 * the properties the inspector offers for a tool. Tools missing from its switch get
 * StyleProps.None.
 */
using System.Windows.Media;

namespace Caldevel.Editor;

/// <summary>
/// The editable property values of a shape or the active tool.
/// </summary>
public sealed class StyleSet
{
    /// <summary>
    /// These plain defaults are what DefaultFor returns for unlisted tools such as Rectangle and
    /// Ellipse: a red stroke 3 thick with a transparent fill.
    /// </summary>
    public Color Stroke { get; set; } = Palette.Red;
    public Color Fill { get; set; } = Colors.Transparent;
    public Color Foreground { get; set; } = Colors.White;
    public LineDash Dash { get; set; }
    public double Thickness { get; set; } = 3;
    public double CornerRadius { get; set; }
    public bool Shadow { get; set; }
    public double FontSize { get; set; } = 20;
    public bool Bold { get; set; }
    /// <summary>
    /// DefaultFor seeds this at 32 for Step and Cursor and at 48 for Emoji.
    /// </summary>
    public double Size { get; set; } = 32;
    public StepNumbering StepNumbering { get; set; }
    public BlurMode BlurMode { get; set; }
    public int BlurStrength { get; set; } = 6;
    public CursorKind CursorKind { get; set; }
    public SkinTone SkinTone { get; set; }
    public string Emoji { get; set; } = "1f44d";

    /// <summary>
    /// MemberwiseClone copies each property value. The Emoji string is shared, which is harmless
    /// since strings are immutable.
    /// </summary>
    public StyleSet Clone() => (StyleSet)MemberwiseClone();

    /// <summary>The seed a tool uses when the shape is created.</summary>
    public static StyleSet DefaultFor(ToolKind tool) => tool switch
    {
        ToolKind.Line or ToolKind.Arrow => new StyleSet { Thickness = 4, Shadow = true },
        ToolKind.Text => new StyleSet { Stroke = Palette.Red, Fill = Colors.White, Foreground = Palette.Ink, Thickness = 2, CornerRadius = 4, FontSize = 20, Shadow = true },
        ToolKind.Step => new StyleSet { Fill = Palette.Red, Foreground = Colors.White, Size = 32, Shadow = true },
        ToolKind.Cursor => new StyleSet { Size = 32, Shadow = true },
        ToolKind.Emoji => new StyleSet { Size = 48 },
        ToolKind.Highlight => new StyleSet { Stroke = Palette.Yellow, Thickness = 20 },
        ToolKind.Blur => new StyleSet { BlurMode = BlurMode.Pixelate, BlurStrength = 6 },
        _ => new StyleSet()
    };

    /// <summary>Which properties the inspector offers for a tool or shape.</summary>
    public static StyleProps PropsFor(ToolKind tool) => tool switch
    {
        ToolKind.Rectangle => StyleProps.Stroke | StyleProps.Fill | StyleProps.Thickness | StyleProps.Dash | StyleProps.Corner | StyleProps.Shadow,
        ToolKind.Ellipse => StyleProps.Stroke | StyleProps.Fill | StyleProps.Thickness | StyleProps.Dash | StyleProps.Shadow,
        ToolKind.Line or ToolKind.Arrow => StyleProps.Stroke | StyleProps.Thickness | StyleProps.Dash | StyleProps.Shadow,
        ToolKind.Text => StyleProps.Stroke | StyleProps.Fill | StyleProps.Foreground | StyleProps.Thickness | StyleProps.Dash | StyleProps.Corner | StyleProps.Shadow | StyleProps.Font,
        ToolKind.Step => StyleProps.Fill | StyleProps.Foreground | StyleProps.Shadow | StyleProps.Numbering | StyleProps.Size,
        ToolKind.Cursor => StyleProps.Shadow | StyleProps.Size | StyleProps.CursorKind,
        ToolKind.Emoji => StyleProps.Shadow | StyleProps.Size | StyleProps.Emoji,
        ToolKind.Highlight => StyleProps.Stroke | StyleProps.Thickness | StyleProps.Straight,
        ToolKind.Blur => StyleProps.Blur,
        _ => StyleProps.None
    };
}
