/*
 * Copies a desktop rectangle, given in device pixels, into a GDI+ bitmap and wraps its locked
 * pixel rows as a frozen WPF image at 96 DPI, so one pixel becomes one DIP.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Drawing = System.Drawing;

namespace Caldevel.Capture;

internal static class ScreenGrabber
{
    /// <summary>Takes a picture of an area of the desktop, in device pixels.</summary>
    public static BitmapSource Capture(Drawing.Rectangle area)
    {
        // Format32bppRgb keeps pixels as blue, green, red and an unused byte, the layout Bgr32
        // reads below.
        using var bitmap = new Drawing.Bitmap(area.Width, area.Height, Drawing.Imaging.PixelFormat.Format32bppRgb);
        // CopyFromScreen takes one operation only: SourceCopy | CaptureBlt throws.
        using (var graphics = Drawing.Graphics.FromImage(bitmap))
            graphics.CopyFromScreen(area.Location, Drawing.Point.Empty, area.Size,
                Drawing.CopyPixelOperation.SourceCopy);

        var data = bitmap.LockBits(new Drawing.Rectangle(Drawing.Point.Empty, area.Size),
            Drawing.Imaging.ImageLockMode.ReadOnly, bitmap.PixelFormat);
        try
        {
            var image = BitmapSource.Create(area.Width, area.Height, 96, 96, PixelFormats.Bgr32, null,
                data.Scan0, data.Stride * area.Height, data.Stride);
            // Frozen so other threads can use it.
            image.Freeze();
            return image;
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
    }
}
