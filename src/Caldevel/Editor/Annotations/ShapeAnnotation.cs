/*
 * Draws the inherited rectangle either as a rectangle with the style's corner radius or as the
 * ellipse inscribed in it, using the style's fill, stroke and shadow.
 */
using System.Windows;
using System.Windows.Media;

namespace Caldevel.Editor.Annotations;

/// <summary>A rectangle or ellipse outline.</summary>
public sealed class ShapeAnnotation : RectAnnotation
{
    public ShapeAnnotation(bool isEllipse)
    {
        IsEllipse = isEllipse;
    }

    public bool IsEllipse { get; }

    public override ToolKind Kind => IsEllipse ? ToolKind.Ellipse : ToolKind.Rectangle;

    public override void Render(DrawingContext dc, EditorDocument document)
    {
        var rect = Rect;
        // The shape is skipped only when both sides are under 1, so a flat shape still draws as a
        // line.
        if (rect.Width < 1 && rect.Height < 1) return;

        Geometry geometry = IsEllipse
            ? new EllipseGeometry(rect)
            : new RectangleGeometry(rect, Style.CornerRadius, Style.CornerRadius);

        RenderHelpers.DrawWithShadow(dc, geometry,
            RenderHelpers.BrushOrNull(Style.Fill),
            RenderHelpers.CreatePen(Style.Stroke, Style.Thickness, Style.Dash, PenLineCap.Round),
            Style.Shadow);
    }

    public override bool HitTest(Point point, double tolerance)
    {
        if (!IsEllipse) return base.HitTest(point, tolerance);

        // An ellipse is hit anywhere inside its outline, grown by the tolerance.
        var grown = Rect;
        grown.Inflate(tolerance + Style.Thickness / 2, tolerance + Style.Thickness / 2);
        // Containment uses the filled ellipse, so the interior counts as a hit. For a rect 100 by
        // 50 with thickness 4 and tolerance 3, the tested ellipse is 110 by 60.
        return new EllipseGeometry(grown).FillContains(point);
    }
}
