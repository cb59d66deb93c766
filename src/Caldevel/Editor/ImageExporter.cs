/*
 * Encodes bitmaps with WPF's encoders, either to a file or to an in-memory PNG stream.
 */
using System.IO;
using System.Windows.Media.Imaging;

namespace Caldevel.Editor;

internal static class ImageExporter
{
    public static void Save(BitmapSource image, string path)
    {
        string extension = Path.GetExtension(path).ToLowerInvariant();
        // Only .jpg or .jpeg, in any case, gives JPEG at quality 92. Any other extension, or none,
        // gets PNG.
        BitmapEncoder encoder = extension is ".jpg" or ".jpeg"
            ? new JpegBitmapEncoder { QualityLevel = 92 }
            : new PngBitmapEncoder();

        // JPEG carries no alpha, so the image is converted to 24-bit BGR first.
        BitmapSource toWrite = encoder is JpegBitmapEncoder
            ? new FormatConvertedBitmap(image, System.Windows.Media.PixelFormats.Bgr24, null, 0)
            : image;

        encoder.Frames.Add(BitmapFrame.Create(toWrite));
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        encoder.Save(stream);
    }

    public static MemoryStream EncodePng(BitmapSource image)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        var stream = new MemoryStream();
        encoder.Save(stream);
        // Rewound so the caller reads from the start.
        stream.Position = 0;
        return stream;
    }
}
