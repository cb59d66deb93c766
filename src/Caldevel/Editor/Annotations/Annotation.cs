/*
 * Base type for editor annotations that draw themselves onto a document. Each subclass supplies
 * its kind, bounds, rendering and movement. Hit testing is by bounds, and the handle editing
 * members do nothing by default. Clone makes a visible copy with its own style.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Caldevel.Editor.Annotations;

public abstract class Annotation
{
    public abstract ToolKind Kind { get; }

    public abstract Rect Bounds { get; }

    public bool IsHidden { get; set; }

    public StyleSet Style { get; set; } = new StyleSet();

    public virtual bool IsDegenerate => false;

    public abstract void Render(DrawingContext dc, EditorDocument document);

    public abstract void Move(Vector delta);

    /// <summary>
    /// The bounds grow by tolerance on every side before the test. For example, bounds (0,0,10,10)
    /// with tolerance 3 become (-3,-3,16,16), so the point (12,5) still hits.
    /// </summary>
    public virtual bool HitTest(Point point, double tolerance)
    {
        var bounds = Bounds;
        bounds.Inflate(tolerance, tolerance);
        return bounds.Contains(point);
    }

    public virtual IReadOnlyList<Point> GetHandles() => Array.Empty<Point>();

    public virtual bool IsGhostHandle(int index) => false;

    public virtual void BeginHandleDrag(int index)
    {
    }

    public virtual void MoveHandle(int index, Point point, bool constrain)
    {
    }

    public virtual bool RemoveHandle(int index) => false;

    public virtual Annotation Clone()
    {
        // MemberwiseClone only copies fields, so Style is replaced with Style.Clone() and the copy
        // no longer shares the original's style reference. A clone always starts visible, even if
        // the source was hidden.
        var copy = (Annotation)MemberwiseClone();
        copy.Style = Style.Clone();
        copy.IsHidden = false;
        return copy;
    }
}
