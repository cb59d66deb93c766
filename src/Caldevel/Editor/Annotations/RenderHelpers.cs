/*
 * Builds the frozen pens, brushes and text that the annotations draw with, and the point math used
 * for hit-testing and angle snapping. CreatePen and BrushOrNull return null for anything that
 * would be invisible. DrawWithShadow passes those nulls on to DrawingContext, which then skips
 * that part. The two shadow brushes are built once and shared by every shadow layer.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Caldevel.Editor.Annotations;

/// <summary>Small drawing utilities shared by the annotations.</summary>
internal static class RenderHelpers
{
    private static readonly FontFamily UiFont = new("Segoe UI");

    // The two shadow layers' brushes, frozen once.
    private static readonly Brush ShadowFar = Freeze(new SolidColorBrush(Color.FromArgb(40, 0, 0, 0)));
    private static readonly Brush ShadowNear = Freeze(new SolidColorBrush(Color.FromArgb(55, 0, 0, 0)));

    /// <summary>
    /// Freezing makes a WPF object read-only, so the shared static brushes can be reused across
    /// renders. The same instance is returned so that a constructor call can be wrapped inline.
    /// </summary>
    public static T Freeze<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }

    public static Brush? BrushOrNull(Color color)
        => color.A == 0 ? null : Freeze(new SolidColorBrush(color));

    public static Pen? CreatePen(Color color, double thickness, LineDash dash,
        PenLineCap cap = PenLineCap.Round)
    {
        if (thickness <= 0 || color.A == 0) return null;

        var pen = new Pen(new SolidColorBrush(color), thickness)
        {
            LineJoin = PenLineJoin.Round,
            StartLineCap = cap,
            EndLineCap = cap,
        };
        switch (dash)
        {
            case LineDash.Dash:
                // Dash lengths are multiples of the pen thickness, so this draws three thicknesses
                // and skips two.
                pen.DashStyle = new DashStyle(new[] { 3.0, 2.0 }, 0);
                pen.DashCap = PenLineCap.Flat;
                break;
            case LineDash.Dot:
                // A zero-length dash shows only its round caps, which gives dots one thickness
                // wide that repeat every two thicknesses.
                pen.DashStyle = new DashStyle(new[] { 0.0, 2.0 }, 0);
                pen.DashCap = PenLineCap.Round;
                break;
        }
        return Freeze(pen);
    }

    /// <summary>
    /// Strokes and/or fills a geometry, with a soft two-pass shadow when
    /// <paramref name="shadow"/> is set. The shadow repeats the shape, offset, in dark
    /// rather than blurring the context, which keeps the two-pass effect in plain vectors.
    /// </summary>
    public static void DrawWithShadow(DrawingContext dc, Geometry geometry, Brush? fill, Pen? pen, bool shadow)
    {
        if (shadow)
        {
            // A pen of thickness 10 gives offsets of 6 and 9.6. With no pen the base is 1.2, which
            // is raised to the minimum of 2, and the far layer then uses 3.2. The far layer is
            // painted first so that the near layer and the shape land on top.
            var offset = Math.Max(2, (pen?.Thickness ?? 2) * 0.6);
            DrawShadowLayer(dc, geometry, fill is not null, pen, ShadowFar, offset * 1.6);
            DrawShadowLayer(dc, geometry, fill is not null, pen, ShadowNear, offset);
        }
        dc.DrawGeometry(fill, pen, geometry);
    }

    private static void DrawShadowLayer(DrawingContext dc, Geometry geometry, bool filled,
        Pen? pen, Brush brush, double offset)
    {
        Pen? shadowPen = null;
        if (pen is not null)
        {
            shadowPen = new Pen(brush, pen.Thickness)
            {
                LineJoin = pen.LineJoin,
                StartLineCap = pen.StartLineCap,
                EndLineCap = pen.EndLineCap,
                DashStyle = pen.DashStyle,
                DashCap = pen.DashCap,
            };
            shadowPen.Freeze();
        }

        // The translation must be popped after drawing, or it would shift everything drawn later
        // in the same context.
        dc.PushTransform(new TranslateTransform(offset, offset));
        dc.DrawGeometry(filled ? brush : null, shadowPen, geometry);
        dc.Pop();
    }

    public static FormattedText FormatText(string text, double fontSize, Color color, bool bold)
    {
        return new FormattedText(
            text,
            CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            new Typeface(UiFont, FontStyles.Normal, bold ? FontWeights.Bold : FontWeights.Normal,
                FontStretches.Normal),
            fontSize,
            Freeze(new SolidColorBrush(color)),
            pixelsPerDip: 1.0);
    }

    /// <summary>Distance from a point to a segment — used for hit-testing thin shapes.</summary>
    public static double DistanceToSegment(Point p, Point a, Point b)
    {
        var ab = b - a;
        var lengthSq = ab.LengthSquared;
        if (lengthSq < 1e-9) return (p - a).Length;

        // t is where p projects onto the segment, as a fraction of its length, clamped so that
        // points past either end measure to that end. For p (15,0) against (0,0)-(10,0), t clamps
        // from 1.5 to 1 and the result is 5.
        var t = Math.Clamp(Vector.Multiply(p - a, ab) / lengthSq, 0, 1);
        return (p - (a + t * ab)).Length;
    }

    /// <summary>
    /// Snaps to a multiple of <paramref name="stepDegrees"/> around the origin, keeping
    /// the distance.
    /// </summary>
    public static Point SnapAngle(Point origin, Point target, double stepDegrees = 45)
    {
        var delta = target - origin;
        var length = delta.Length;
        if (length < 1e-6) return target;

        var step = stepDegrees * Math.PI / 180;
        // Target (10,1) from the origin lies at about 5.7 degrees, which rounds to 0, giving
        // roughly (10.05,0) at the same distance.
        var angle = Math.Round(Math.Atan2(delta.Y, delta.X) / step) * step;
        return origin + new Vector(Math.Cos(angle) * length, Math.Sin(angle) * length);
    }
}
