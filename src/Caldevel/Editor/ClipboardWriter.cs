/*
 * Puts images, file paths, custom markers and text on the Windows clipboard. Image, file and
 * marker writes build a WPF DataObject and pass it to TrySet, which retries while another process
 * holds the clipboard. Text first takes the raw Win32 path: TrySetUnicodeText opens the clipboard
 * with a hidden owner window, and PutUnicodeText hands over a global memory block. Only if that
 * fails does text fall back to the DataObject route.
 */
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Caldevel.Interop;

namespace Caldevel.Editor;

internal static class ClipboardWriter
{
    /// <summary>
    /// Win32 values passed to GlobalAlloc, for a movable block, and to SetClipboardData, for UTF-16
    /// text.
    /// </summary>
    private const uint GmemMoveable = 2;
    private const uint CfUnicodeText = 13;

    /// <summary>A hidden window owns the clipboard for the brief moment of a write.</summary>
    private static HwndSource? _owner;

    /// <summary>
    /// Sets an image as bitmap + PNG + Caldevel marker, and also as a file drop when
    /// <paramref name="filePath"/> is given. One clipboard ownership for everything.
    /// </summary>
    public static bool SetImage(BitmapSource image, string? filePath = null)
    {
        var data = new DataObject();
        data.SetImage(image);
        // With autoConvert false, the encoded stream is offered only under the PNG format name.
        data.SetData("PNG", ImageExporter.EncodePng(image), autoConvert: false);
        data.SetData("Caldevel.Export", "1");

        if (!string.IsNullOrEmpty(filePath))
        {
            data.SetFileDropList(new StringCollection { filePath });
        }

        return TrySet(data);
    }

    public static bool SetFile(string path)
    {
        var data = new DataObject();
        data.SetFileDropList(new StringCollection { path });
        return TrySet(data);
    }

    /// <summary>Sets a single custom clipboard format with the given value.</summary>
    public static bool SetMarker(string format, string value)
    {
        var data = new DataObject();
        data.SetData(format, value);
        return TrySet(data);
    }

    public static bool SetText(string text)
    {
        if (TrySetUnicodeText(text)) return true;

        var data = new DataObject();
        data.SetText(text);
        return TrySet(data);
    }

    /// <summary>
    /// A window parented to HWND_MESSAGE is message-only and never shown, yet it has a handle
    /// OpenClipboard can own. ??= builds it once and reuses it.
    /// </summary>
    private static IntPtr OwnerHandle => (_owner ??= new HwndSource(new HwndSourceParameters("CaldevelClipboardWriter")
    {
        ParentWindow = NativeMethods.HWND_MESSAGE,
        WindowStyle = 0
    })).Handle;

    private static bool TrySetUnicodeText(string text)
    {
        IntPtr owner = OwnerHandle;
        // Up to 20 tries 50 ms apart, about one second. Once the clipboard is open, the result is
        // returned at once without retrying.
        for (int attempt = 0; attempt < 20; attempt++)
        {
            if (!NativeMethods.OpenClipboard(owner))
            {
                Thread.Sleep(50);
                continue;
            }

            try
            {
                return NativeMethods.EmptyClipboard() && PutUnicodeText(text);
            }
            finally
            {
                NativeMethods.CloseClipboard();
            }
        }

        return false;
    }

    private static bool PutUnicodeText(string text)
    {
        // Holds the UTF-16 text plus a null char. "Hi" needs (2 + 1) * 2 = 6 bytes, with the
        // terminator written at byte offset 4.
        IntPtr block = NativeMethods.GlobalAlloc(GmemMoveable, (nuint)((text.Length + 1) * sizeof(char)));
        if (block == IntPtr.Zero) return false;

        IntPtr locked = NativeMethods.GlobalLock(block);
        if (locked == IntPtr.Zero)
        {
            NativeMethods.GlobalFree(block);
            return false;
        }

        try
        {
            Marshal.Copy(text.ToCharArray(), 0, locked, text.Length);
            Marshal.WriteInt16(locked, text.Length * sizeof(char), 0);
        }
        finally
        {
            NativeMethods.GlobalUnlock(block);
        }

        // On success the clipboard owns the block, so it is freed only on failure.
        if (NativeMethods.SetClipboardData(CfUnicodeText, block) == IntPtr.Zero)
        {
            NativeMethods.GlobalFree(block);
            return false;
        }

        return true;
    }

    private static bool TrySet(DataObject data)
    {
        for (int attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                // copy: true leaves the data on the clipboard after the app exits. The loop gives
                // five tries 60 ms apart.
                Clipboard.SetDataObject(data, copy: true);
                return true;
            }
            catch (COMException)
            {
                Thread.Sleep(60);
            }
            catch (ExternalException)
            {
                Thread.Sleep(60);
            }
        }

        return false;
    }
}
