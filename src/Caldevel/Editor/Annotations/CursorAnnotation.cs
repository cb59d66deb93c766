using System.Windows;
using System.Windows.Media;

namespace Caldevel.Editor.Annotations;

public sealed class CursorAnnotation : Annotation
{
    // Paths are drawn on a 24px canvas and scaled to Style.Size, so the body and the details
    // always share the same proportions.
    private const double DesignSize = 24;

    public Point Position { get; set; }

    public override ToolKind Kind => ToolKind.Cursor;

    /// <summary>
    /// Size 48 gives a scale of 2.
    /// </summary>
    private double Scale => Style.Size / DesignSize;

    public override Rect Bounds
    {
        get
        {
            var r = CursorGeometries.For(Style.CursorKind).Bounds;
            var s = Scale;
            // Position maps to the design origin, not the top-left, so geometry bounds are scaled
            // by the same factor and then offset by Position.
            return new Rect(Position.X + r.X * s, Position.Y + r.Y * s, r.Width * s, r.Height * s);
        }
    }

    public override void Render(DrawingContext dc, EditorDocument document)
    {
        // Translate first, then scale, so the cursor scales about Position rather than the
        // document origin.
        dc.PushTransform(new TranslateTransform(Position.X, Position.Y));
        dc.PushTransform(new ScaleTransform(Scale, Scale));
        var parts = CursorGeometries.PartsFor(Style.CursorKind);
        RenderHelpers.DrawWithShadow(dc, parts.Body, Brushes.White, CursorGeometries.OutlinePen, Style.Shadow);
        if (parts.Details is not null)
        {
            dc.DrawGeometry(null, CursorGeometries.DetailPen, parts.Details);
        }
        if (parts.Rays is not null)
        {
            // Rays are red on top of the outlined cursor.
            dc.DrawGeometry(null, CursorGeometries.RayPen, parts.Rays);
        }
        // One Pop per push; a missing Pop leaves the scale on whatever is drawn next.
        dc.Pop();
        dc.Pop();
    }

    public override void Move(Vector delta) => Position += delta;
}
