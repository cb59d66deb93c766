using System.Windows;

namespace Caldevel.Editor.Annotations;

/// <summary>Shared drag/move logic for shapes defined by a rectangle: rectangle and ellipse.</summary>
public abstract class RectAnnotation : Annotation
{
    public Rect Rect { get; set; }

    public override Rect Bounds => Rect;

    /// <summary>
    /// Either dimension under 3 makes the shape degenerate, unlike a highlight, which needs both.
    /// </summary>
    public override bool IsDegenerate => Rect.Width < 3 || Rect.Height < 3;

    public override void Move(Vector delta)
    {
        // Rect is a value type; the static Offset returns a moved copy that is stored back.
        Rect = Rect.Offset(Rect, delta);
    }

    /// <summary>The eight resize handles: corners clockwise from top-left, then edge midpoints.</summary>
    public override IReadOnlyList<Point> GetHandles()
    {
        var r = Rect;
        var midX = r.Left + r.Width / 2;
        var midY = r.Top + r.Height / 2;
        // This order defines the indices MoveHandle switches on: even indices are corners, odd are
        // edges.
        return new[]
        {
            r.TopLeft, new Point(midX, r.Top), r.TopRight, new Point(r.Right, midY),
            r.BottomRight, new Point(midX, r.Bottom), r.BottomLeft, new Point(r.Left, midY),
        };
    }

    public override void BeginHandleDrag(int index)
    {
        // The frozen rectangle is the reference for every MoveHandle until the next drag begins.
        _dragOrigin = Rect;
    }

    private Rect _dragOrigin;

    /// <summary>
    /// Resizes against a rectangle frozen at drag start rather than accumulating deltas,
    /// which is what makes Shift-constrain (square) behave stably.
    /// </summary>
    public override void MoveHandle(int index, Point p, bool constrain)
    {
        var o = _dragOrigin;
        // Corners anchor the opposite corner and honour constrain. Edges move one coordinate only
        // and ignore it. Any other index leaves Rect as it is.
        Rect = index switch
        {
            0 => FromAnchor(o.BottomRight, p, constrain),
            1 => new(new Point(o.Left, p.Y), o.BottomRight),
            2 => FromAnchor(o.BottomLeft, p, constrain),
            3 => new(o.TopLeft, new Point(p.X, o.Bottom)),
            4 => FromAnchor(o.TopLeft, p, constrain),
            5 => new(o.TopLeft, new Point(o.Right, p.Y)),
            6 => FromAnchor(o.TopRight, p, constrain),
            7 => new(new Point(p.X, o.Top), o.BottomRight),
            _ => Rect,
        };
    }

    /// <summary>
    /// Builds a rectangle spanning an anchor corner and the dragged point. With
    /// <paramref name="square"/> the larger dimension wins, so the square keeps growing
    /// in the drag direction.
    /// </summary>
    public static Rect FromAnchor(Point anchor, Point p, bool square)
    {
        if (square)
        {
            // With anchor (0,0) and p (30,-10), side is 30 and p becomes (30,-30).
            var side = Math.Max(Math.Abs(p.X - anchor.X), Math.Abs(p.Y - anchor.Y));
            p = new Point(anchor.X + (p.X >= anchor.X ? side : -side),
                          anchor.Y + (p.Y >= anchor.Y ? side : -side));
        }
        // The two-point constructor orders the corners, so dragging past the anchor flips the
        // shape instead of giving a negative size.
        return new Rect(anchor, p);
    }
}
