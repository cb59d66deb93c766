using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Caldevel.Infrastructure;
using Caldevel.Interop;
using Caldevel.Settings;

namespace Caldevel.Capture;

/// <summary>
/// Picks up the screenshots Windows makes: a new image on the clipboard (Win+Shift+S,
/// Print Screen, the snipping tool) and new image files in the Screenshots folder
/// (Win+Print Screen).
/// </summary>
internal sealed class CaptureCoordinator : IDisposable
{
    /// <summary>The processes of Windows' snipping tool (Windows 10 and 11).</summary>
    private static readonly string[] SnippingToolProcesses = ["ScreenClippingHost", "SnippingTool"];
    private static readonly Guid ScreenshotsFolderId = new("b7bede81-df94-4682-a7d8-57a52620b86f");

    /// <summary>The marker ClipboardWriter puts on caldevel's own exports.</summary>
    private static readonly uint ExportFormat = (uint)DataFormats.GetDataFormat("Caldevel.Export").Id;

    private readonly Dispatcher _dispatcher;
    private readonly HwndSource _listener;
    private readonly HashSet<string> _ignoredPaths = new(StringComparer.OrdinalIgnoreCase);
    private FileSystemWatcher? _watcher;
    private bool _watchClipboard;
    private bool _onlyFromSnippingTool;
    private string? _lastHash;

    public CaptureCoordinator(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
        _listener = new HwndSource(new HwndSourceParameters("CaldevelClipboardListener")
        {
            ParentWindow = NativeMethods.HWND_MESSAGE,
            WindowStyle = 0
        });
        _listener.AddHook(WndProc);
        NativeMethods.AddClipboardFormatListener(_listener.Handle);
    }

    /// <summary>While paused, new screenshots are let go.</summary>
    public bool Paused { get; set; }

    /// <summary>A new screenshot; raised on the UI thread.</summary>
    public event Action<BitmapSource>? CaptureReceived;

    /// <summary>The user's Screenshots folder, where Win+Print Screen saves; null when unknown.</summary>
    public static string? ScreenshotsFolder =>
        NativeMethods.SHGetKnownFolderPath(ScreenshotsFolderId, NativeMethods.KF_FLAG_CREATE, IntPtr.Zero, out var path) == 0
            ? path
            : null;

    public void ApplySettings(AppSettings settings)
    {
        _watchClipboard = settings.WatchClipboard;
        _onlyFromSnippingTool = settings.OnlyFromSnippingTool;

        _watcher?.Dispose();
        _watcher = settings.WatchScreenshotsFolder && ScreenshotsFolder is { } folder ? new FileSystemWatcher(folder) : null;
        if (_watcher == null) return;
        _watcher.Created += (_, e) => OnFileCreated(e.FullPath);
        _watcher.EnableRaisingEvents = true;
    }

    /// <summary>A file caldevel itself saves; it is not picked up as a new screenshot.</summary>
    public void IgnorePath(string path)
    {
        lock (_ignoredPaths) _ignoredPaths.Add(Path.GetFullPath(path));
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == NativeMethods.WM_CLIPBOARDUPDATE && _watchClipboard && !Paused
            && !NativeMethods.IsClipboardFormatAvailable(ExportFormat)
            && (!_onlyFromSnippingTool || IsFromSnippingTool())
            && ClipboardImageReader.TryRead(includeFiles: false) is { } image)
        {
            Raise(image);
        }
        return IntPtr.Zero;
    }

    private static bool IsFromSnippingTool()
    {
        NativeMethods.GetWindowThreadProcessId(NativeMethods.GetClipboardOwner(), out var processId);
        try
        {
            using var process = Process.GetProcessById((int)processId);
            return SnippingToolProcesses.Contains(process.ProcessName, StringComparer.OrdinalIgnoreCase);
        }
        catch (ArgumentException)
        {
            return false; // no owner, or its process is gone
        }
    }

    /// <summary>Runs on a thread of the watcher.</summary>
    private void OnFileCreated(string path)
    {
        if (!ClipboardImageReader.IsImageFile(path)) return;
        lock (_ignoredPaths)
        {
            if (_ignoredPaths.Contains(Path.GetFullPath(path))) return;
        }

        // Windows is still writing the file: wait until it reads as a whole image.
        for (int attempt = 0; attempt < 20; attempt++)
        {
            Thread.Sleep(250);
            try
            {
                var image = PixelUtil.LoadFile(path);
                _dispatcher.BeginInvoke(() => Raise(image));
                return;
            }
            catch (Exception)
            {
                // Still in use or not complete yet.
            }
        }
    }

    private void Raise(BitmapSource image)
    {
        if (Paused) return;

        // One screenshot often arrives twice: on the clipboard and as a file.
        var hash = PixelUtil.ComputeHash(image);
        if (hash == _lastHash) return;
        _lastHash = hash;
        CaptureReceived?.Invoke(image);
    }

    public void Dispose()
    {
        NativeMethods.RemoveClipboardFormatListener(_listener.Handle);
        _listener.Dispose();
        _watcher?.Dispose();
    }
}
