using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Caldevel.Interop;
using Rectangle = System.Drawing.Rectangle;

namespace Caldevel.Recording;

/// Een zichtbaar venster op het bureaublad, met zijn rand in apparaatpixels.
internal sealed record SnappedWindow(Rectangle Bounds, uint ProcessId);

/// Vensters in apparaatpixels: de vensters op het bureaublad, en het plaatsen van
/// caldevels eigen overlays precies op een gebied van het scherm.
internal static class PhysicalWindow
{
    /// De zichtbare vensters van boven naar onder, met hun zichtbare rand (zonder de
    /// onzichtbare schaduwrand). Geminimaliseerde en verborgen (cloaked) vensters vallen weg.
    public static List<SnappedWindow> Snapshot(bool includeUntitled = false, bool excludeCaldevel = true)
    {
        var windows = new List<SnappedWindow>();
        NativeMethods.EnumWindows((hwnd, _) =>
        {
            if (!NativeMethods.IsWindowVisible(hwnd) || NativeMethods.IsIconic(hwnd)) return true;
            if (!includeUntitled && NativeMethods.GetWindowTextLength(hwnd) == 0) return true;
            NativeMethods.DwmGetWindowAttribute(hwnd, NativeMethods.DWMWA_CLOAKED, out int cloaked, sizeof(int));
            if (cloaked != 0) return true;
            NativeMethods.GetWindowThreadProcessId(hwnd, out var processId);
            if (excludeCaldevel && processId == Environment.ProcessId) return true;
            if (NativeMethods.DwmGetWindowAttribute(hwnd, NativeMethods.DWMWA_EXTENDED_FRAME_BOUNDS,
                    out NativeMethods.RECT rect, Marshal.SizeOf<NativeMethods.RECT>()) != 0)
                NativeMethods.GetWindowRect(hwnd, out rect);
            var bounds = Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
            if (bounds.Width > 0 && bounds.Height > 0)
                windows.Add(new SnappedWindow(bounds, processId));
            return true;
        }, IntPtr.Zero);
        return windows;
    }

    /// De naam van het programma waarvan het venster midden in het gebied ligt (de
    /// bestandsbeschrijving, anders de procesnaam), of null als daar geen venster is.
    public static string? ProgramNameAt(List<SnappedWindow> snapshot, Rectangle area)
    {
        var center = new System.Drawing.Point(area.X + area.Width / 2, area.Y + area.Height / 2);
        if (snapshot.FirstOrDefault(w => w.Bounds.Contains(center)) is not { } window) return null;
        try
        {
            using var process = Process.GetProcessById((int)window.ProcessId);
            try
            {
                var description = process.MainModule?.FileVersionInfo.FileDescription;
                if (!string.IsNullOrWhiteSpace(description)) return description.Trim();
            }
            catch (Exception)
            {
                // Verhoogde of beschermde processen laten hun module niet zien.
            }
            return process.ProcessName;
        }
        catch (ArgumentException)
        {
            return null; // het proces is intussen gestopt
        }
    }

    /// Houdt het venster uit schermopnames en schermafbeeldingen.
    public static void ExcludeFromCapture(Window window) =>
        NativeMethods.SetWindowDisplayAffinity(Handle(window), NativeMethods.WDA_EXCLUDEFROMCAPTURE);

    /// Zet het venster op een plek in apparaatpixels; met <paramref name="size"/> ook op die maat.
    public static void Place(Window window, Rectangle physical, bool size)
    {
        var flags = NativeMethods.SWP_NOZORDER | NativeMethods.SWP_NOACTIVATE | (size ? 0 : NativeMethods.SWP_NOSIZE);
        // Twee keer: komt het venster op een scherm met een andere schaal, dan past WPF de
        // maat bij de eerste verplaatsing aan die schaal aan.
        for (int i = 0; i < 2; i++)
            NativeMethods.SetWindowPos(Handle(window), IntPtr.Zero, physical.X, physical.Y, physical.Width, physical.Height, flags);
    }

    public static Rectangle GetBounds(Window window)
    {
        NativeMethods.GetWindowRect(Handle(window), out var rect);
        return Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
    }

    /// Apparaatpixels per DIP op het scherm van het venster.
    public static double Scale(Window window) => VisualTreeHelper.GetDpi(window).DpiScaleX;

    public static IntPtr Handle(Window window) => new WindowInteropHelper(window).Handle;
}
