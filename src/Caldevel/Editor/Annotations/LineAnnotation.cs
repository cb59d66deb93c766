using System.Windows;
using System.Windows.Media;

namespace Caldevel.Editor.Annotations;

/// <summary>A straight line or an arrow.</summary>
/// <remarks>
/// A line may also carry <see cref="Bends"/> — intermediate points it is routed through. The shape
/// is then a smoothed curve (a Catmull-Rom spline, rendered as Bézier segments) rather than a
/// polyline, so the whole thing still reads as a line and not as a path you traced yourself.
/// </remarks>
public sealed class LineAnnotation : Annotation
{
    private const int SamplesPerSegment = 16;

    // A press on a midpoint handle only becomes a new bend once the pointer moves,
    // so the choice has to be made one move late.
    private int _dragBend = -1;
    private int _pendingGhost = -1;

    public LineAnnotation(bool isArrow)
    {
        IsArrow = isArrow;
    }

    public bool IsArrow { get; }

    public Point Start { get; set; }

    public Point End { get; set; }

    /// <summary>Intermediate points, in order from <see cref="Start"/> to <see cref="End"/>.</summary>
    public List<Point> Bends { get; set; } = new();

    public override ToolKind Kind => IsArrow ? ToolKind.Arrow : ToolKind.Line;

    public override Rect Bounds
    {
        get
        {
            var pts = Flatten();
            var rect = new Rect(pts[0], pts[0]);
            foreach (var p in pts) rect.Union(p);

            var inflate = Style.Thickness / 2 + (IsArrow ? HeadLength / 2 : 0);
            rect.Inflate(inflate, inflate);
            return rect;
        }
    }

    public override bool IsDegenerate
        => Bends.Count == 0 && (End - Start).Length < 4;

    private double HeadLength => Math.Max(12, Style.Thickness * 4);

    /// <summary>Start, the bends, and End — the points the curve passes through, in order.</summary>
    private List<Point> ThroughPoints()
    {
        var points = new List<Point>(Bends.Count + 2) { Start };
        points.AddRange(Bends);
        points.Add(End);
        return points;
    }

    /// <summary>The curve's pieces, one between each adjacent pair of <see cref="ThroughPoints"/>.</summary>
    /// <remarks>
    /// A Catmull-Rom spline through P[0..n-1], expressed in Bézier form so each piece carries
    /// its own control points:
    ///
    ///   C1[i] = P[i]   + (P[i+1] - P[i-1]) / 6
    ///   C2[i] = P[i+1] - (P[i+2] - P[i]  ) / 6
    ///
    /// Consecutive pieces meet at the point they share, where both use the same formula, so
    /// the tangent is continuous.
    ///
    /// The ends clamp their neighbours (P[-1] = P[0], P[n] = P[n-1]).
    /// </remarks>
    private List<Segment> Segments()
    {
        var pts = ThroughPoints();
        var n = pts.Count - 1;
        var segments = new List<Segment>(n);
        for (var i = 0; i < n; i++)
        {
            var before = pts[Math.Max(i - 1, 0)];
            var after  = pts[Math.Min(i + 2, n)];
            segments.Add(new Segment(
                pts[i],
                pts[i] + (pts[i + 1] - before) / 6,
                pts[i + 1] - (after - pts[i]) / 6,
                pts[i + 1]));
        }
        return segments;
    }

    /// <summary>
    /// A polyline through the line — straight endpoints, and each segment sampled along its curve.
    ///
    /// Sampling is what carries <see cref="Bounds"/>, hit-testing and the arrow head's notion of
    /// "the line's total length" through the bend without each of them learning about Bézier.
    /// </summary>
    private List<Point> Flatten()
    {
        // No bends — no curve.
        if (Bends.Count == 0) return new List<Point> { Start, End };

        var pts = new List<Point> { Start };
        foreach (var s in Segments())
            for (var k = 1; k <= SamplesPerSegment; k++)
                pts.Add(s.At(k / (double)SamplesPerSegment));
        return pts;
    }

    /// <summary>Chord length of the polyline.</summary>
    private static double PathLength(List<Point> points)
    {
        double total = 0;
        for (var i = 1; i < points.Count; i++)
            total += (points[i] - points[i - 1]).Length;
        return total;
    }

    /// <summary>One cubic Bézier piece of the curve.</summary>
    private readonly record struct Segment(Point A, Point C1, Point C2, Point B)
    {
        /// <summary>Point on the piece at parameter <paramref name="t"/> in [0, 1].</summary>
        public Point At(double t)
        {
            var u = 1 - t;
            var b0 = u * u * u;
            var b1 = 3 * u * u * t;
            var b2 = 3 * u * t * t;
            var b3 = t * t * t;
            return new Point(
                b0 * A.X + b1 * C1.X + b2 * C2.X + b3 * B.X,
                b0 * A.Y + b1 * C1.Y + b2 * C2.Y + b3 * B.Y);
        }
    }

    /// <summary>
    /// The line's shape. With no bends it is the straight segment the tool drew. With bends
    /// it is the same spline <see cref="Flatten"/> samples from — two representations of one
    /// curve, which the hit-test depends on them agreeing about.
    /// </summary>
    private Geometry BuildGeometry(List<Segment> segments)
    {
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(segments[0].A, isFilled: false, isClosed: false);
            foreach (var s in segments)
            {
                if (Bends.Count == 0) context.LineTo(s.B, true, true);
                else context.BezierTo(s.C1, s.C2, s.B, true, true);
            }
        }
        geometry.Freeze();
        return geometry;
    }

    public override void Render(DrawingContext dc, EditorDocument document)
    {
        // Short gestures produce nothing useful to see.
        if (PathLength(Flatten()) < 1) return;

        var pen = RenderHelpers.CreatePen(Style.Stroke, Style.Thickness, Style.Dash, PenLineCap.Round);
        if (pen is null) return;
        var segments = Segments();

        if (IsArrow)
        {
            // The head is a filled wedge whose tip sits at End. Its length is capped by the path.
            var last = segments[^1];

            // The head points the way the last piece of the curve is going — its incoming tangent.
            // With no bends that is just Start toward End.
            var direction = last.B - last.C2;
            if (direction.Length < 1e-6) direction = last.B - last.A;
            direction.Normalize();
            var head = Math.Min(HeadLength, PathLength(Flatten()));
            var width = head * 0.45;

            var baseCenter = End - direction * head;
            var perpendicular = new Vector(-direction.Y, direction.X);

            // The shaft stops just inside the wedge's base.
            var shaftEnd = baseCenter + direction * Math.Min(2, head / 4);

            // Pull the last piece's end back to the shaft's end, moving its second control point with it.
            segments[^1] = last with { C2 = last.C2 + (shaftEnd - last.B), B = shaftEnd };

            var headGeometry = new StreamGeometry();
            using (var context = headGeometry.Open())
            {
                context.BeginFigure(End, isFilled: true, isClosed: true);
                context.LineTo(baseCenter + perpendicular * width, isStroked: true, isSmoothJoin: true);
                context.LineTo(baseCenter - perpendicular * width, isStroked: true, isSmoothJoin: true);
            }
            headGeometry.Freeze();

            var fill = RenderHelpers.BrushOrNull(Style.Stroke);
            RenderHelpers.DrawWithShadow(dc, BuildGeometry(segments), null, pen, Style.Shadow);

            var headPen = RenderHelpers.CreatePen(Style.Stroke, Math.Max(1, Style.Thickness / 3),
                LineDash.Solid, PenLineCap.Round);
            RenderHelpers.DrawWithShadow(dc, headGeometry, fill, headPen, Style.Shadow);
            return;
        }

        RenderHelpers.DrawWithShadow(dc, BuildGeometry(segments), null, pen, Style.Shadow);
    }

    public override bool HitTest(Point point, double tolerance)
    {
        var threshold = tolerance + Style.Thickness / 2 + (IsArrow ? 4 : 0);

        var pts = Flatten();
        for (var i = 1; i < pts.Count; i++)
            if (RenderHelpers.DistanceToSegment(point, pts[i - 1], pts[i]) <= threshold)
                return true;
        return false;
    }

    public override void Move(Vector delta)
    {
        Start += delta;
        End += delta;
        for (var i = 0; i < Bends.Count; i++) Bends[i] += delta;
    }

    // ── Handles ───────────────────────────────────────────────────────────
    // 0 = start, 1 = end, then one per bend, then a midpoint ghost per piece of the curve.
    // Dragging a ghost adds a bend there.
    public override IReadOnlyList<Point> GetHandles()
    {
        var handles = new List<Point> { Start, End };
        handles.AddRange(Bends);
        foreach (var s in Segments()) handles.Add(s.At(0.5));
        return handles;
    }

    public override bool IsGhostHandle(int index) => index >= 2 + Bends.Count;

    public override void BeginHandleDrag(int index)
    {
        // A press on a midpoint adds a bend, and only once the pointer actually moves.
        _pendingGhost = IsGhostHandle(index) ? index - 2 - Bends.Count : -1;

        // A press on a bend drags that bend.
        _dragBend = index >= 2 && _pendingGhost < 0 ? index - 2 : -1;
    }

    public override void MoveHandle(int index, Point point, bool constrain)
    {
        if (_pendingGhost >= 0)
        {
            Bends.Insert(_pendingGhost, point);
            _dragBend = _pendingGhost;
            _pendingGhost = -1;
            return;
        }

        if (_dragBend >= 0)
        {
            Bends[_dragBend] = point;
            return;
        }

        if (index == 0)
            Start = constrain ? RenderHelpers.SnapAngle(Bends.Count > 0 ? Bends[0] : End, point) : point;
        else if (index == 1)
            End = constrain ? RenderHelpers.SnapAngle(Bends.Count > 0 ? Bends[^1] : Start, point) : point;
    }

    public override bool RemoveHandle(int index)
    {
        var bend = index - 2;
        if (bend < 0 || bend >= Bends.Count) return false;
        Bends.RemoveAt(bend);
        return true;
    }

    public override Annotation Clone()
    {
        var clone = (LineAnnotation)base.Clone();
        clone.Bends = new List<Point>(Bends);
        return clone;
    }
}
