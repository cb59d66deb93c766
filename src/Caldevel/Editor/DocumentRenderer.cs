/*
 * Draws the image, then each non-hidden annotation in list order, so later items paint over
 * earlier ones. Export runs the same drawing into a clipped visual and rasterizes it.
 */
using System.Windows;
using Caldevel.Editor.Annotations;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Caldevel.Editor;

/// <summary>Renders a document's image with its visible annotations, both for drawing and for export.</summary>
internal static class DocumentRenderer
{
    public static void Render(DrawingContext dc, EditorDocument document)
    {
        dc.DrawImage(document.Image, new Rect(0, 0, document.Width, document.Height));
        foreach (var item in document.Items)
        {
            if (!item.IsHidden) item.Render(dc, document);
        }
    }

    public static BitmapSource Export(EditorDocument document)
    {
        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.NearestNeighbor);
        TextOptions.SetTextRenderingMode(visual, TextRenderingMode.Grayscale);
        using (var dc = visual.RenderOpen())
        {
            // The clip keeps annotations that reach past the image edge out of the bitmap.
            dc.PushClip(new RectangleGeometry(new Rect(0, 0, document.Width, document.Height)));
            Render(dc, document);
            dc.Pop();
        }

        // At 96 DPI one device-independent unit equals one pixel, so the image Rect fills exactly
        // Width×Height pixels.
        var target = new RenderTargetBitmap(document.Width, document.Height, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        target.Freeze();
        return target;
    }
}
