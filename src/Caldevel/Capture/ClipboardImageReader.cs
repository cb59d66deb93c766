using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;
using Caldevel.Infrastructure;

namespace Caldevel.Capture;

/// <summary>Reads an image from the clipboard or from something dropped on a window.</summary>
internal static class ClipboardImageReader
{
    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".bmp", ".gif"];

    /// <summary>The image on the clipboard — PNG, bitmap or, with <paramref name="includeFiles"/>,
    /// a copied image file — or null when there is none or the clipboard is busy.</summary>
    public static BitmapSource? TryRead(bool includeFiles)
    {
        try
        {
            return Clipboard.GetDataObject() is { } data ? Read(data, includeFiles) : null;
        }
        catch (ExternalException)
        {
            return null;
        }
    }

    public static bool CanDrop(IDataObject data) =>
        data.GetDataPresent("PNG") || data.GetDataPresent(DataFormats.Bitmap) || ImageFile(data) != null;

    public static BitmapSource? FromDrop(IDataObject data) => Read(data, includeFiles: true);

    private static BitmapSource? Read(IDataObject data, bool includeFiles)
    {
        try
        {
            if (data.GetDataPresent("PNG") && data.GetData("PNG") is MemoryStream png)
                return PixelUtil.Decode(png);

            // A plain bitmap's alpha channel means nothing and is often zero.
            if (data.GetDataPresent(DataFormats.Bitmap) && data.GetData(DataFormats.Bitmap) is BitmapSource bitmap)
                return PixelUtil.CreateBitmap(PixelUtil.ToOpaqueBgra(bitmap), bitmap.PixelWidth, bitmap.PixelHeight);

            return includeFiles && ImageFile(data) is { } path ? PixelUtil.LoadFile(path) : null;
        }
        catch (Exception)
        {
            // Unreadable or not an image after all.
            return null;
        }
    }

    public static bool IsImageFile(string path) => ImageExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    /// <summary>The first image file among the files on the clipboard or being dropped.</summary>
    private static string? ImageFile(IDataObject data) =>
        data.GetDataPresent(DataFormats.FileDrop) && data.GetData(DataFormats.FileDrop) is string[] files
            ? files.FirstOrDefault(IsImageFile)
            : null;
}
