/*
 * Runs a screen-region recording on the UI dispatcher. A selector window on each screen picks a
 * region, then a frame and toolbar appear, a short countdown runs, and a RecordingSession captures
 * until the user stops, pauses or cancels. Every stage change goes through SetStage, which raises
 * StageChanged, and the shortcut and tray entry points branch on the current Stage. Session
 * callbacks either hand the finished file out through RecordingFinished, delete it when discarded,
 * or retry once without audio when starting fails. EndAll resets all per-recording state and
 * returns to Idle.
 */
using System.Drawing;
using System.IO;
using Caldevel.Capture;
using Caldevel.Interop;
using Caldevel.Settings;
using WinForms = System.Windows.Forms;

namespace Caldevel.Recording;

/// Phases of the region recorder: arm at a chosen stage, select a region,
/// then ready → countdown → recording → paused → finishing.
internal sealed class RecordingController
{
    private const int CountdownSeconds = 3;

    private readonly AppSettings _settings;
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    /// <summary>
    /// Holds one selector per screen while Selecting; OnRegionChosen unsubscribes, closes and
    /// clears them all.
    /// </summary>
    private readonly List<RegionSelectorWindow> _selectors = [];
    private readonly System.Windows.Threading.DispatcherTimer _countdownTimer = new()
    {
        Interval = TimeSpan.FromSeconds(1),
    };
    /// <summary>
    /// Desktop window list taken when selection begins, kept only until a region is chosen so the
    /// program under the region can be looked up.
    /// </summary>
    private List<SnappedWindow> _snapshot = [];
    private RegionFrameWindow? _frame;
    private RecordingToolbar? _toolbar;
    private RecordingSession? _session;
    private RecordingRegion? _region;
    private int _countdown;
    /// <summary>
    /// Set by Cancel during a recording, so OnCompleted deletes the file instead of reporting it
    /// and OnFailed neither retries nor shows an error.
    /// </summary>
    private bool _discard;
    /// <summary>
    /// Limits the audio-less retry in OnFailed to one per recording; EndAll clears it.
    /// </summary>
    private bool _retriedWithoutAudio;
    /// <summary>
    /// Null when started through the plain toggle or the tray; passed unchanged to
    /// RecordingFinished.
    /// </summary>
    private ScreencastFormat? _format;
    private string? _windowName;

    public RecordingController(AppSettings settings, System.Windows.Threading.Dispatcher dispatcher)
    {
        _settings = settings;
        _dispatcher = dispatcher;
        _countdownTimer.Tick += (_, _) => CountdownTick();
    }

    public RecordingStage Stage { get; private set; }

    public event Action<RecordingStage>? StageChanged;
    public event Action<string, ScreencastFormat?, string?>? RecordingFinished;
    public event Action<string, string>? Notify;

    /// <summary>
    /// Only an Idle start records the format; in any other stage the argument is ignored and the
    /// call acts like Toggle().
    /// </summary>
    public void Toggle(ScreencastFormat format)
    {
        if (Stage == RecordingStage.Idle)
        {
            BeginSelection(format);
            return;
        }
        Toggle();
    }

    /// The recorder shortcut is a toggle for the whole flow.
    public void Toggle()
    {
        switch (Stage)
        {
            case RecordingStage.Idle: BeginSelection(null); break;
            // Passing null closes the selectors and returns to Idle, so the shortcut cancels an
            // open selection.
            case RecordingStage.Selecting: OnRegionChosen(null); break;
            case RecordingStage.Ready: StartCountdown(); break;
            // Pressing during the countdown skips the remaining seconds and starts at once.
            case RecordingStage.Countdown:
                _countdownTimer.Stop();
                StartRecording(CurrentOptions());
                break;
            // Finishing has no case, so presses while the file is being finalized do nothing.
            case RecordingStage.Recording:
            case RecordingStage.Paused: Stop(); break;
        }
    }

    /// The tray's primary action: start, or stop/cancel a running recording.
    public void TrayAction()
    {
        switch (Stage)
        {
            case RecordingStage.Idle: BeginSelection(null); break;
            case RecordingStage.Recording:
            case RecordingStage.Paused: Stop(); break;
            case RecordingStage.Finishing: break;
            // Selecting, Ready and Countdown all fall here and are cancelled.
            default: Cancel(); break;
        }
    }

    private void SetStage(RecordingStage stage)
    {
        Stage = stage;
        StageChanged?.Invoke(stage);
    }

    private void BeginSelection(ScreencastFormat? format)
    {
        _format = format;
        SetStage(RecordingStage.Selecting);
        // Snap against the whole desktop the user sees, own windows included.
        _snapshot = PhysicalWindow.Snapshot(excludeCaldevel: false);
        var desktopWindows = _snapshot.Select(w => w.Bounds).ToList();
        NativeMethods.GetCursorPos(out var cursor);
        var cursorPoint = new Point(cursor.X, cursor.Y);
        // Backdrops are grabbed only when ShowMagnifier is set, and ToList makes every capture
        // happen before any selector is shown.
        foreach (var (screen, backdrop) in WinForms.Screen.AllScreens.Select(
            screen => (screen, _settings.ShowMagnifier ? ScreenGrabber.Capture(screen.Bounds) : null)).ToList())
        {
            var selector = new RegionSelectorWindow(screen, desktopWindows, backdrop);
            selector.Finished += OnRegionChosen;
            _selectors.Add(selector);
            selector.Show();
        }
        // Activates the selector under the cursor, falling back to the first; with no selectors
        // nothing is focused.
        var active = _selectors.FirstOrDefault(s => s.ContainsCursor(cursorPoint)) ?? _selectors.FirstOrDefault();
        active?.Activate();
        active?.Focus();
    }

    private void OnRegionChosen(RecordingRegion? region)
    {
        foreach (var selector in _selectors)
        {
            selector.Finished -= OnRegionChosen;
            selector.Close();
        }
        _selectors.Clear();
        // Kept in a local before the field is reset so ProgramNameAt can still use it.
        var snapshot = _snapshot;
        _snapshot = [];
        if (region is null)
        {
            SetStage(RecordingStage.Idle);
            return;
        }
        _region = region;
        _windowName = PhysicalWindow.ProgramNameAt(snapshot, region.Bounds);
        // Falls back to the primary screen when no screen has the region's device name.
        var screen = WinForms.Screen.AllScreens.FirstOrDefault(s => s.DeviceName == region.DeviceName)
            ?? WinForms.Screen.PrimaryScreen!;
        _frame = new RegionFrameWindow(region.Bounds);
        _frame.Show();
        _toolbar = new RecordingToolbar(region.Bounds, screen.WorkingArea, _settings.RecordSystemAudio, _settings.RecordMicrophone);
        _toolbar.RecordRequested += Toggle;
        _toolbar.PauseRequested += TogglePause;
        _toolbar.StopRequested += Stop;
        _toolbar.CancelRequested += Cancel;
        _toolbar.SetState(ToolbarState.Ready);
        _toolbar.Show();
        _toolbar.Activate();
        SetStage(RecordingStage.Ready);
    }

    private RecordingOptions CurrentOptions()
    {
        // Copies the toolbar's audio toggles into the shared settings, so the next toolbar starts
        // with the same choice.
        if (_toolbar is not null)
        {
            _settings.RecordSystemAudio = _toolbar.SystemAudio;
            _settings.RecordMicrophone = _toolbar.Microphone;
        }
        return new RecordingOptions(
            _settings.RecordSystemAudio, _settings.RecordMicrophone,
            _settings.RecordShowCursor, _settings.RecordHighlightClicks,
            Math.Clamp(_settings.RecordFps, 5, 60));
    }

    private void StartCountdown()
    {
        // Ignores requests outside Ready or without a toolbar, so a repeated press cannot restart
        // the countdown.
        if (Stage != RecordingStage.Ready || _toolbar is null) return;
        _countdown = CountdownSeconds;
        _toolbar.SetState(ToolbarState.Countdown);
        _toolbar.SetCountdown(_countdown);
        SetStage(RecordingStage.Countdown);
        _countdownTimer.Start();
    }

    private void CountdownTick()
    {
        // Starting at 3, the first tick shows 2, the second shows 1, and the third reaches 0,
        // stops the timer and starts recording.
        _countdown--;
        if (_countdown > 0)
        {
            _toolbar?.SetCountdown(_countdown);
            return;
        }
        _countdownTimer.Stop();
        StartRecording(CurrentOptions());
    }

    private void StartRecording(RecordingOptions options)
    {
        // _region is null after EndAll, so a late tick or press starts nothing.
        if (_region is null) return;
        var session = new RecordingSession(_region, options, _dispatcher);
        // Handlers are attached before Start so callbacks raised once the session runs reach this
        // controller.
        session.Completed += OnCompleted;
        session.Failed += OnFailed;
        _session = session;
        // The UI shows Recording before Start; if Start throws, OnFailed with started false either
        // retries or tears everything down.
        _toolbar?.SetState(ToolbarState.Recording);
        _frame?.SetRecording(true);
        SetStage(RecordingStage.Recording);
        try
        {
            session.Start();
        }
        catch (Exception ex)
        {
            OnFailed(ex.Message, started: false);
            return;
        }
        // A non-null MissingAudio names a requested source that was absent; recording continues
        // and the user is notified.
        if (session.MissingAudio is { } missing)
            Notify?.Invoke($"Opname zonder {missing}",
                $"Er is geen {missing} gevonden op deze pc; de opname gaat daarzonder verder.");
    }

    private void TogglePause()
    {
        if (_session is null) return;
        // Only Recording and Paused swap; other stages ignore pause requests.
        if (Stage == RecordingStage.Paused)
        {
            _session.Resume();
            _toolbar?.SetState(ToolbarState.Recording);
            SetStage(RecordingStage.Recording);
        }
        else if (Stage == RecordingStage.Recording)
        {
            _session.Pause();
            _toolbar?.SetState(ToolbarState.Paused);
            SetStage(RecordingStage.Paused);
        }
    }

    private void Stop()
    {
        // A second Stop during Finishing returns here, so the session is stopped only once.
        if (_session is null || (Stage != RecordingStage.Recording && Stage != RecordingStage.Paused))
            return;
        _toolbar?.SetState(ToolbarState.Finishing);
        SetStage(RecordingStage.Finishing);
        // The outcome arrives later through the Completed or Failed callback.
        _session.Stop();
    }

    /// Cancels at any stage; a recording in progress is stopped and its file discarded.
    private void Cancel()
    {
        _countdownTimer.Stop();
        if (_session is not null && (Stage == RecordingStage.Recording || Stage == RecordingStage.Paused))
        {
            _discard = true;
            // The file is still finalized; OnCompleted then sees _discard and deletes it.
            Stop();
            return;
        }
        if (Stage == RecordingStage.Selecting)
        {
            OnRegionChosen(null);
            return;
        }
        // Otherwise EndAll closes toolbar and frame and returns to Idle.
        EndAll();
    }

    private void OnCompleted(string path)
    {
        // Copied first because EndAll clears these fields.
        var discard = _discard;
        var format = _format;
        var window = _windowName;
        EndAll();
        if (discard)
            TryDelete(path);
        else
            RecordingFinished?.Invoke(path, format, window);
    }

    private void OnFailed(string error, bool started)
    {
        // Read before DisposeSession sets _session to null.
        var options = _session?.Options;
        var outputPath = _session?.OutputPath;
        DisposeSession();
        // If audio could not be set, give the capture one audio-less attempt.
        if (!started && options is { HasAudio: true } && !_retriedWithoutAudio && !_discard)
        {
            // Set before retrying so a second failed start falls through to the teardown below.
            _retriedWithoutAudio = true;
            Notify?.Invoke("Opname zonder geluid",
                "Opnemen met geluid lukte niet; caldevel neemt nu op zonder geluid.");
            StartRecording(options with { SystemAudio = false, Microphone = false });
            return;
        }
        var discard = _discard;
        EndAll();
        // Any partial output is deleted whenever no retry happens.
        if (outputPath is not null)
            TryDelete(outputPath);
        // A cancelled recording ends silently without the error box.
        if (!discard)
            System.Windows.MessageBox.Show($"De opname is mislukt.\n\n{error}", "caldevel",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
    }

    private void DisposeSession()
    {
        // Handlers are removed first so a late callback from this session cannot act on a later
        // one.
        if (_session is null) return;
        _session.Completed -= OnCompleted;
        _session.Failed -= OnFailed;
        var session = _session;
        _session = null;
        // Dispose later, outside the session's own callback.
        _dispatcher.BeginInvoke(new Action(session.Dispose), System.Windows.Threading.DispatcherPriority.Background);
    }

    private void EndAll()
    {
        _countdownTimer.Stop();
        DisposeSession();
        _toolbar?.Close();
        _toolbar = null;
        _frame?.Close();
        _frame = null;
        // Clearing the region makes any later StartRecording call a no-op.
        _region = null;
        _windowName = null;
        _format = null;
        _discard = false;
        _retriedWithoutAudio = false;
        SetStage(RecordingStage.Idle);
    }

    private static void TryDelete(string path)
    {
        // Deletion errors are ignored; the file may simply remain.
        try { File.Delete(path); } catch (Exception) { }
    }
}

/// The recorded area in screen coordinates, with the bounds of the monitor it lies on.
internal sealed record RecordingRegion(string DeviceName, Rectangle Bounds, Rectangle MonitorBounds)
{
    /// Even, positive dimensions — encoders need them — clamped to the monitor.
    public static RecordingRegion Create(string deviceName, Rectangle bounds, Rectangle monitorBounds)
    {
        // For bounds (10,10,101,51) on a monitor at (0,0,1920,1080), the intersection keeps the
        // rectangle, the widths round down to even, and the result is (10,10,100,50); a region
        // entirely off the monitor intersects to empty and becomes 2×2 at (0,0).
        var clamped = Rectangle.Intersect(bounds, monitorBounds);
        var width = Math.Max(2, clamped.Width & ~1);
        var height = Math.Max(2, clamped.Height & ~1);
        return new RecordingRegion(deviceName, new Rectangle(clamped.X, clamped.Y, width, height), monitorBounds);
    }

    /// <summary>
    /// Offsets from the monitor's origin; a region at X 2020 on a monitor starting at X 1920 gives
    /// X 100.
    /// </summary>
    public Rectangle MonitorRelative => new(
        Bounds.X - MonitorBounds.X, Bounds.Y - MonitorBounds.Y, Bounds.Width, Bounds.Height);
}

internal sealed record RecordingOptions(
    bool SystemAudio, bool Microphone, bool ShowCursor, bool HighlightClicks, int Fps)
{
    /// <summary>
    /// OnFailed offers its audio-less retry only when this is true.
    /// </summary>
    public bool HasAudio => SystemAudio || Microphone;
}
