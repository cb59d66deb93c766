using System.Windows;
using System.Windows.Media;

namespace Caldevel.Editor.Annotations;

/// <summary>Text in a box; <see cref="Position"/> is the box's top-left corner.</summary>
public sealed class TextAnnotation : Annotation
{
    public Point Position { get; set; }

    public string Text { get; set; } = string.Empty;

    public override ToolKind Kind => ToolKind.Text;

    /// <summary>
    /// From the box's outer edge to the text: the border plus a gap that grows with the font.
    /// The inline editor derives its own padding from this, so typed and rendered text line up.
    /// </summary>
    public double Padding => BorderWidth + Math.Round(Style.FontSize * 0.3);

    private double BorderWidth => Style.Thickness > 0 && Style.Stroke.A > 0 ? Style.Thickness : 0;

    public override Rect Bounds
    {
        get
        {
            var text = FormatText();
            return new Rect(Position, new Size(text.Width + 2 * Padding, text.Height + 2 * Padding));
        }
    }

    public override void Render(DrawingContext dc, EditorDocument document)
    {
        var text = FormatText();
        var box = new Rect(Position, new Size(text.Width + 2 * Padding, text.Height + 2 * Padding));
        // The border lies inside the box, as the editor's TextBox draws it.
        box.Inflate(-BorderWidth / 2, -BorderWidth / 2);

        RenderHelpers.DrawWithShadow(dc,
            new RectangleGeometry(box, Style.CornerRadius, Style.CornerRadius),
            RenderHelpers.BrushOrNull(Style.Fill),
            RenderHelpers.CreatePen(Style.Stroke, Style.Thickness, Style.Dash),
            Style.Shadow);
        dc.DrawText(text, Position + new Vector(Padding, Padding));
    }

    public override void Move(Vector delta) => Position += delta;

    private FormattedText FormatText()
        => RenderHelpers.FormatText(Text, Style.FontSize, Style.Foreground, Style.Bold);
}
