/*
 * Sizes itself to the current document, draws it, and then overlays the selected item's outline
 * and handles and, when a crop rectangle is set, a darkened area outside it. Sizes that must look
 * the same on screen at any zoom (pen widths, handle size, outline spacing) are divided by
 * ViewScale, and HitHandle tests clicks against the same handle size that DrawSelection draws.
 * Document, Selected, CropRect and ViewScale are plain properties, so changing them does not by
 * itself re-measure or re-render the element.
 */
using Caldevel.Editor.Annotations;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Caldevel.Editor;

public sealed class AnnotationSurface : FrameworkElement
{
    private static readonly Brush AccentBrush = RenderHelpers.Freeze(new SolidColorBrush(Palette.Accent));
    private static readonly Brush GhostHandleBrush = RenderHelpers.Freeze(new SolidColorBrush(Color.FromArgb(170, 255, 255, 255)));
    private static readonly Brush CropShadeBrush = RenderHelpers.Freeze(new SolidColorBrush(Color.FromArgb(120, 0, 0, 0)));

    public AnnotationSurface()
    {
        Focusable = true;
        FocusVisualStyle = null;

        // Handles and outlines near the document edge reach past the element's size; clipping cuts
        // them off at the edge.
        ClipToBounds = true;
    }

    public EditorDocument? Document { get; set; }
    public Annotation? Selected { get; set; }
    public Rect? CropRect { get; set; }

    /// <summary>Hoe ver de document-afbeelding in het beeld is ingezoomd, om handvatten in beeldschermpixels te kunnen tekenen.</summary>
    public double ViewScale { get; set; } = 1.0;

    /// <summary>Grootte van de handvatten in document-pixels, gelijk gehouden in het beeld.</summary>
    public double HandleSize => 9 / ViewScale;

    protected override Size MeasureOverride(Size availableSize)
    {
        // The requested size is always the document size in document pixels, whatever space is
        // offered, or zero without a document.
        return Document is { } document
            ? new Size(document.Width, document.Height)
            : new Size(0, 0);
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (Document is null) return;

        DocumentRenderer.Render(dc, Document);

        // A selection that is hidden, or no longer in Document.Items, gets no outline or handles.
        if (Selected is { IsHidden: false } selected && Document.Items.Contains(selected))
            DrawSelection(dc, selected);

        if (CropRect is { } crop)
        {
            // The full document rectangle minus the crop rectangle, so only the area outside the
            // crop is shaded.
            var shade = Geometry.Combine(
                new RectangleGeometry(new Rect(0, 0, Document.Width, Document.Height)),
                new RectangleGeometry(crop),
                GeometryCombineMode.Exclude, null);

            dc.DrawGeometry(CropShadeBrush, null, shade);
            dc.DrawRectangle(null, CreateDashedPen(Brushes.White), crop);
            // Offsetting the accent dashes by one dash length (4) fills the gaps between the white
            // dashes, giving a two-tone line.
            dc.DrawRectangle(null, CreateDashedPen(AccentBrush, 4), crop);
        }
    }

    private void DrawSelection(DrawingContext dc, Annotation item)
    {
        var bounds = item.Bounds;
        // 3 screen pixels at any zoom, for example 1.5 document pixels at ViewScale 2.
        double inflate = 3 / ViewScale;
        bounds.Inflate(inflate, inflate);
        dc.DrawRectangle(null, CreateDashedPen(AccentBrush), bounds);

        var handles = item.GetHandles();
        if (handles.Count == 0) return;

        double size = HandleSize;
        var borderPen = new Pen(AccentBrush, 1.2 / ViewScale);

        for (int i = 0; i < handles.Count; i++)
        {
            var p = handles[i];

            if (item.IsGhostHandle(i))
            {
                // Ghost handles are smaller translucent circles; at ViewScale 1 the radius is 9 ×
                // 0.35 = 3.15, while normal handles are 9 × 9 squares centred on the point.
                double radius = size * 0.35;
                dc.DrawEllipse(GhostHandleBrush, borderPen, p, radius, radius);
            }
            else
            {
                dc.DrawRoundedRectangle(
                    Brushes.White, borderPen,
                    new Rect(p.X - size / 2, p.Y - size / 2, size, size),
                    1.5 / ViewScale, 1.5 / ViewScale);
            }
        }
    }

    private Pen CreateDashedPen(Brush brush, double offset = 0)
    {
        var pen = new Pen(brush, 1 / ViewScale);

        // Dash lengths are multiples of the pen width, so with a width of 1/ViewScale each dash
        // and gap is 4 screen pixels.
        pen.DashStyle = new DashStyle([4, 4], offset);

        return pen;
    }

    public int HitHandle(Annotation item, Point p)
    {
        var handles = item.GetHandles();
        // Half a handle plus 2 screen pixels of slack: 6.5 document pixels at ViewScale 1. The
        // test is per axis, so the hit area is a square.
        double radius = HandleSize / 2 + 2 / ViewScale;

        int ghostHit = -1;
        // Walking backwards gives handles drawn later priority. A normal handle wins at once; a
        // ghost handle is returned only if no normal handle is hit, and then it is the
        // lowest-index ghost that was hit. The result is -1 when nothing is hit.
        for (int i = handles.Count - 1; i >= 0; i--)
        {
            if (System.Math.Abs(handles[i].X - p.X) > radius) continue;
            if (System.Math.Abs(handles[i].Y - p.Y) > radius) continue;

            if (!item.IsGhostHandle(i)) return i;
            ghostHit = i;
        }

        return ghostHit;
    }
}
