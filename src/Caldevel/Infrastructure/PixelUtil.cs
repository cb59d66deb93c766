/*
 * Turns WPF bitmaps into raw BGRA bytes with alpha forced to 255, rebuilds frozen bitmaps from
 * such bytes, and decodes the first frame of an image file or stream. ComputeHash hashes the
 * opaque bytes, so images differing only in transparency share a hash.
 */
using System.IO;
using System.Security.Cryptography;
using System.Windows.Media.Imaging;

using PixelFormats = System.Windows.Media.PixelFormats;

namespace Caldevel.Infrastructure;

internal static class PixelUtil
{
    public static byte[] ToOpaqueBgra(BitmapSource source)
    {
        var bgra = source.Format == PixelFormats.Bgra32 ? source : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        int stride = bgra.PixelWidth * 4;
        var pixels = new byte[stride * bgra.PixelHeight];
        bgra.CopyPixels(pixels, stride, 0);

        // Index 3 is the first pixel's alpha byte in BGRA order, and a step of 4 reaches each
        // later pixel's alpha.
        for (int i = 3; i < pixels.Length; i += 4)
            pixels[i] = 255;

        return pixels;
    }

    public static BitmapSource CreateBitmap(byte[] pixels, int width, int height)
    {
        // The stride of width * 4 expects pixels to hold width * height * 4 bytes, the layout
        // ToOpaqueBgra returns.
        var bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4);
        bitmap.Freeze();
        return bitmap;
    }

    public static string ComputeHash(BitmapSource source) =>
        $"{source.PixelWidth}x{source.PixelHeight}:{Convert.ToHexString(SHA256.HashData(ToOpaqueBgra(source)))}";

    public static BitmapSource LoadFile(string path) => Decode(new MemoryStream(File.ReadAllBytes(path)));

    public static BitmapSource Decode(Stream stream)
    {
        var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        frame.Freeze();
        return frame;
    }
}
