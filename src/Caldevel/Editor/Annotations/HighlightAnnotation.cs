/*
 * Stores a highlighter stroke as a list of points and draws it as one open polyline at a fixed
 * translucency, keeping only the RGB of the style's stroke colour. Bounds, degeneracy and
 * hit-testing all work from the same points, widened by half the stroke thickness. Move and Clone
 * keep the point list consistent. Only a stroke marked Straight with exactly two points exposes
 * end handles, and dragging one keeps it on the other end's y.
 */
using System.Windows;
using System.Windows.Media;

namespace Caldevel.Editor.Annotations;

/// <summary>A freehand stroke of translucent colour.</summary>
public sealed class HighlightAnnotation : Annotation
{
    /// <summary>
    /// This replaces the alpha of the style colour, so every highlight shows the same translucency.
    /// </summary>
    private const byte HighlightAlpha = 110;

    public override ToolKind Kind => ToolKind.Highlight;

    /// <summary>When set, the stroke has exactly two points and draws as a straight, square-capped segment.</summary>
    public bool Straight { get; set; }

    public List<Point> Points { get; set; } = new();

    public override Rect Bounds
    {
        get
        {
            if (Points.Count == 0) return Rect.Empty;
            var minX = Points.Min(p => p.X);
            var maxX = Points.Max(p => p.X);
            var minY = Points.Min(p => p.Y);
            var maxY = Points.Max(p => p.Y);
            var rect = new Rect(new Point(minX, minY), new Point(maxX, maxY));
            rect.Inflate(Style.Thickness / 2, Style.Thickness / 2);
            return rect;
        }
    }

    public override bool IsDegenerate
    {
        get
        {
            if (Points.Count < 2) return true;
            var b = Bounds;
            // Subtracting the thickness undoes the inflation in Bounds, so this tests the raw
            // extents of the points: (0,0) and (2,1) at thickness 8 span 2 by 1 and count as
            // degenerate.
            return b.Width - Style.Thickness < 3 && b.Height - Style.Thickness < 3;
        }
    }

    public override void Render(DrawingContext dc, EditorDocument document)
    {
        if (Points.Count < 2) return;
        var stroke = Style.Stroke;
        var pen = RenderHelpers.CreatePen(
            Color.FromArgb(HighlightAlpha, stroke.R, stroke.G, stroke.B),
            Style.Thickness,
            LineDash.Solid,
            Straight ? PenLineCap.Square : PenLineCap.Round);
        if (pen is null) return;
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(Points[0], isFilled: false, isClosed: false);
            // Fewer than two points returned earlier, so Skip(1) always yields at least one
            // segment end.
            context.PolyLineTo(Points.Skip(1).ToList(), isStroked: true, isSmoothJoin: true);
        }
        geometry.Freeze();
        dc.DrawGeometry(null, pen, geometry);
    }

    public override bool HitTest(Point point, double tolerance)
    {
        var threshold = tolerance + Style.Thickness / 2;
        for (var i = 1; i < Points.Count; i++)
            if (RenderHelpers.DistanceToSegment(point, Points[i - 1], Points[i]) <= threshold)
                return true;
        return false;
    }

    public override void Move(Vector delta)
    {
        for (var i = 0; i < Points.Count; i++)
            Points[i] += delta;
    }

    public override IReadOnlyList<Point> GetHandles()
    {
        if (!Straight || Points.Count != 2) return Array.Empty<Point>();
        return new[] { Points[0], Points[1] };
    }

    public override void MoveHandle(int index, Point point, bool constrain)
    {
        if (!Straight || Points.Count != 2) return;

        // A horizontal rule: the dragged end can only travel along the line's own y.
        Points[index] = new Point(point.X, Points[1 - index].Y);
    }

    public override Annotation Clone()
    {
        var clone = (HighlightAnnotation)base.Clone();
        // The list is copied because Move rewrites its entries in place, and a shared list would
        // shift both annotations.
        clone.Points = new List<Point>(Points);
        return clone;
    }
}
