/*
 * Runs the program as a tray-resident process that turns snips, incoming captures, clipboard
 * images, files and screencasts into editor windows. Startup first handles maintenance switches.
 * It then claims a single-instance lock, or forwards its arguments to the copy that already holds
 * it and exits. Only the primary instance loads settings and builds the capture coordinator,
 * recorder, tray icon and global hotkey hook, and it wires their events to the methods here. Snips
 * share state: an optional countdown, one overlay per screen and a window snapshot. While these
 * exist, new snips are refused and the hotkey table changes. SaveSettings pushes edits back into
 * theme, capture, hotkeys and update checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Caldevel.Capture;
using Caldevel.Editor;
using Caldevel.History;
using Caldevel.Infrastructure;
using Caldevel.Interop;
using Caldevel.Notifications;
using Caldevel.Recording;
using Caldevel.Settings;
using Caldevel.Update;
using Application = System.Windows.Application;

namespace Caldevel;

public partial class App : Application
{
    /// <summary>
    /// Replaced by the loaded settings during startup. The same object is handed to editors, the
    /// recorder and the settings window, so their edits share it until SaveSettings persists it.
    /// </summary>
    public AppSettings Settings { get; private set; } = new();
    public UpdateNotifier Updates { get; } = new();

    private readonly List<RegionCaptureWindow> _snipWindows = new();
    /// <summary>
    /// Window list taken when a snip starts and kept until it finishes, so the selected area can be
    /// matched to the program whose window it fell in.
    /// </summary>
    private List<SnappedWindow> _snipSnapshot = new();
    /// <summary>
    /// Non-null only in the primary instance; OnExit uses this to decide whether settings are
    /// saved.
    /// </summary>
    private SingleInstance? _singleInstance;
    private TrayIcon? _tray;
    private SettingsWindow? _settingsWindow;
    private HistoryWindow? _historyWindow;
    /// <summary>
    /// Non-null while a capture-delay countdown is showing; it blocks new snips and makes
    /// ApplyHotkeys add an Esc binding.
    /// </summary>
    private CountdownWindow? _snipCountdown;
    /// <summary>
    /// Clipboard sequence number recorded by IgnoreCurrentClipboard; OpenFromClipboard skips the
    /// clipboard while the system number still equals it.
    /// </summary>
    private uint? _ignoredClipboardSequence;

    public static App Instance => (App)Current;
    /// <summary>
    /// Assigned in OnStartup, but left unset when startup ends early for maintenance switches or a
    /// second instance, which is why OnExit uses null-conditional access.
    /// </summary>
    internal CaptureCoordinator Capture { get; private set; } = null!;
    internal RecordingController Recorder { get; private set; } = null!;
    internal GlobalHotkeyHook? HotkeyHook { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Unhandled exceptions on the UI dispatcher go to OnUnhandledException, which logs them
        // and keeps the app running.
        DispatcherUnhandledException += OnUnhandledException;

        var args = e.Args;
        // Maintenance switches do their shell registration work and exit without taking the
        // single-instance lock, so they can run while a primary instance is active.
        if (HandleMaintenanceArguments(args))
        {
            Shutdown();
            return;
        }

        _singleInstance = new SingleInstance();
        // When another instance holds the lock, the arguments (such as file paths) are sent to it.
        // The field is then nulled so OnExit neither saves settings nor disposes the lock twice.
        if (!_singleInstance.TryAcquire())
        {
            SingleInstance.SendToPrimary(args);
            _singleInstance.Dispose();
            _singleInstance = null;
            Shutdown();
            return;
        }

        System.Windows.Forms.Application.EnableVisualStyles();

        try
        {
            ShellIntegration.MigrateLegacyRegistration();
        }
        catch (Exception)
        {
            // Het bijwerken van de registratie mag het opstarten nooit blokkeren.
        }

        // Loaded before the coordinator, recorder, tray and hotkeys are built, since each of them
        // reads it.
        Settings = SettingsStore.Load();
        ThemeManager.Apply(Settings.ColorMode);

        Capture = new CaptureCoordinator(Dispatcher);
        Capture.ApplySettings(Settings);
        Capture.CaptureReceived += OnCaptureReceived;

        RecordingSession.CleanupTempFolder();
        Recorder = new RecordingController(Settings, Dispatcher);
        Recorder.StageChanged += OnRecordingStageChanged;
        Recorder.RecordingFinished += OpenScreencast;
        Recorder.Notify += (title, text) => _tray?.ShowBalloon(title, text);

        _tray = new TrayIcon();
        _tray.OpenFromClipboardRequested += OpenFromClipboard;
        _tray.OpenFileRequested += OpenFileWithDialog;
        _tray.SnipRequested += BeginRegionSnip;
        _tray.WindowSnipRequested += BeginWindowSnip;
        _tray.SetCaptureDelay(Settings.CaptureDelaySeconds);
        _tray.CaptureDelayChanged += seconds =>
        {
            Settings.CaptureDelaySeconds = seconds;
            SettingsStore.Save(Settings);
        };
        // The single record entry starts an MP4 recording when idle. Otherwise it hands off to the
        // recorder's tray action, whose label OnRecordingStageChanged sets to stop, finish or
        // cancel.
        _tray.RecordRequested += () =>
        {
            if (Recorder.Stage == RecordingStage.Idle)
                Recorder.Toggle(ScreencastFormat.Mp4);
            else
                Recorder.TrayAction();
        };
        _tray.GifRequested += () => Recorder.Toggle(ScreencastFormat.Gif);
        _tray.SettingsRequested += ShowSettings;
        _tray.HistoryRequested += ShowHistory;
        _tray.FoldersProvider = TrayFolders;
        _tray.ExitRequested += ExitApplication;
        // Tray pause and recording stage both feed the one Capture.Paused flag, so either one
        // suppresses capture handling.
        _tray.PauseChanged += _ => UpdateCapturePaused();
        _tray.ApplyTheme(ThemeManager.IsDark);
        ThemeManager.Changed += () => _tray?.ApplyTheme(ThemeManager.IsDark);

        // Created after the tray, because ApplyHotkeys pushes hotkey labels into the tray menu.
        // HotkeyDisplay in the first-start balloon also needs the hook.
        HotkeyHook = new GlobalHotkeyHook(Dispatcher);
        ApplyHotkeys();
        Updates.Apply(Settings.CheckForUpdates);

        // Arguments from later launches are marshalled onto the dispatcher and handled as
        // non-first starts.
        _singleInstance.StartServer(received =>
            Dispatcher.BeginInvoke(new Action(() => HandleArguments(received, isFirstStart: false))));

        HandleArguments(args, isFirstStart: true);
    }

    private static bool HandleMaintenanceArguments(string[] args)
    {
        // Matching is case-insensitive. If both switches are given, only --register-openwith runs.
        // --unregister also turns autostart off.
        if (args.Contains("--register-openwith", StringComparer.OrdinalIgnoreCase))
        {
            ShellIntegration.RegisterOpenWith();
            return true;
        }

        if (args.Contains("--unregister", StringComparer.OrdinalIgnoreCase))
        {
            ShellIntegration.UnregisterOpenWith();
            ShellIntegration.SetAutostart(false);
            return true;
        }

        return false;
    }

    private void HandleArguments(string[] args, bool isFirstStart)
    {
        // Every argument not starting with "--" is treated as a file path; a failing file shows
        // its own message box in OpenFile and the rest still open.
        var files = args.Where(a => !a.StartsWith("--", StringComparison.Ordinal)).ToArray();
        foreach (var file in files)
            OpenFile(file);

        // After an update the balloon is the only reaction; no blank editor opens even when no
        // files were given.
        if (args.Contains("--updated", StringComparer.OrdinalIgnoreCase))
        {
            _tray?.ShowBalloon("caldevel is bijgewerkt", $"Je gebruikt nu versie {UpdateChecker.CurrentVersion}.");
            return;
        }

        // A blank editor opens only when no files were given and --tray is absent. With no
        // arguments, the first start shows the hint balloon and then the editor; a forwarded empty
        // launch skips the balloon and just opens the editor.
        if (files.Length > 0 || args.Contains("--tray", StringComparer.OrdinalIgnoreCase))
            return;

        if (isFirstStart)
        {
            // Null when the hook is inactive or the snip hotkey can't be parsed; the balloon then
            // points to the system snipping shortcut instead.
            var hotkey = HotkeyDisplay(Settings.SnipHotkey);
            _tray?.ShowBalloon(
                "caldevel is actief",
                hotkey != null
                    ? $"Druk op {hotkey} en sleep een rechthoek om te knippen en te bewerken."
                    : "Maak een knipsel met Win + Shift + S. caldevel biedt het daarna aan om te bewerken.");
        }

        OpenBlankEditor();
    }

    private void OnCaptureReceived(BitmapSource image)
    {
        // Any other CaptureAction value drops the capture silently.
        switch (Settings.Action)
        {
            case CaptureAction.Notify:
                // The toast keeps the image and opens the editor only if its callback runs.
                SnipToast.ShowFor(image, () => OpenEditor(image));
                break;
            case CaptureAction.OpenEditor:
                OpenEditor(image);
                break;
            default:
                break;
        }
    }

    public void OpenEditor(BitmapSource image, string? windowName = null)
    {
        var editor = new EditorWindow(image, Settings, isBlank: false, windowName);
        editor.Show();
        BringToFront(editor);
    }

    // ---------- Capture & record ----------

    public void StartNewSnip()
    {
        // Give any window the user may still be using a moment to close before snapshotting the desktop.
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        // Stopped on its first tick, so it fires once; BeginSnip still refuses if a snip,
        // countdown or recording selection is active by then.
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            BeginSnip(pickWindow: false);
        };
        timer.Start();
    }

    /// <summary>Region snip — the primary workflow, reachable from the tray and from its hotkey.</summary>
    public void BeginRegionSnip() => BeginDelayedSnip(pickWindow: false);

    public void BeginWindowSnip() => BeginDelayedSnip(pickWindow: true);

    private void BeginDelayedSnip(bool pickWindow)
    {
        // A countdown already running makes repeated requests no-ops.
        if (_snipCountdown != null)
            return;

        var seconds = Settings.CaptureDelaySeconds;
        // With no delay configured, or overlays already up, the request goes straight to
        // BeginSnip, which ignores it in the latter case.
        if (seconds <= 0 || _snipWindows.Count > 0)
        {
            BeginSnip(pickWindow);
            return;
        }

        var countdown = new CountdownWindow(seconds);
        // Clears the countdown and re-applies hotkeys first, so the Esc binding is removed and
        // BeginSnip's countdown guard passes.
        countdown.Elapsed += () =>
        {
            EndCountdown();

            // Geef het aftelvenster een moment om te verdwijnen, anders staat het nog in beeld.
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                BeginSnip(pickWindow);
            };
            timer.Start();
        };
        // Cancelling only clears state; no snip follows.
        countdown.Cancelled += EndCountdown;
        _snipCountdown = countdown;
        // Re-applied after the field is set, so the binding table gains Esc for cancelling.
        ApplyHotkeys();
        countdown.Start();
    }

    private void EndCountdown()
    {
        _snipCountdown = null;
        ApplyHotkeys();
    }

    /// <param name="pickWindow">Laat de gebruiker een venster aanwijzen in plaats van een
    /// rechthoek te slepen.</param>
    private void BeginSnip(bool pickWindow)
    {
        // Prevents overlapping snips and snipping while the recorder is choosing an area.
        if (_snipWindows.Count > 0 || _snipCountdown != null || Recorder.Stage == RecordingStage.Selecting)
            return;

        // Read before any overlay is shown, so focus can go to the overlay on the screen the user
        // is on.
        NativeMethods.GetCursorPos(out var cursorPos);
        var cursorPoint = new System.Drawing.Point(cursorPos.X, cursorPos.Y);
        _snipSnapshot = PhysicalWindow.Snapshot(includeUntitled: true);
        // In window mode each snapshot window's bounds becomes a pick target; in region mode picks
        // stays null.
        List<System.Drawing.Rectangle>? picks = pickWindow
            ? _snipSnapshot.Select(w => w.Bounds).ToList()
            : null;

        // Eén venster per scherm, elk met een eigen schermafbeelding.
        foreach (var (screen, shot) in System.Windows.Forms.Screen.AllScreens
                     .Select(screen => (screen, shot: ScreenGrabber.Capture(screen.Bounds)))
                     .ToList())
        {
            var window = new RegionCaptureWindow(screen, shot, picks, Settings.ShowMagnifier);
            window.Finished += OnRegionSnipFinished;
            _snipWindows.Add(window);
            window.Show();
        }

        // Het venster op het scherm onder de cursor krijgt de focus.
        var activeWindow = _snipWindows.FirstOrDefault(w => w.ContainsCursor(cursorPoint))
                        ?? _snipWindows.FirstOrDefault();
        activeWindow?.Activate();
        activeWindow?.Focus();

        // While overlays are up, the hook's Capture delegate receives key presses;
        // OnRegionSnipFinished clears it again.
        if (HotkeyHook is { IsActive: true } hook)
            hook.Capture = gesture => OnRegionSnipKey(gesture);
    }

    /// <param name="pressed">De toetscombinatie zoals die nu is ingedrukt.</param>
    private void OnRegionSnipKey(HotkeyGesture pressed)
    {
        // Esc annuleert het knippen, Enter neemt het hele scherm. Alleen de kale toets telt.
        NativeMethods.GetCursorPos(out var cursorPos);
        var cursorPoint = new System.Drawing.Point(cursorPos.X, cursorPos.Y);
        var active = _snipWindows.FirstOrDefault(w => w.ContainsCursor(cursorPoint))
                  ?? _snipWindows.FirstOrDefault();
        // The key goes to the overlay under the cursor, else the first one. Presses with any
        // modifier and keys other than Esc or Enter are ignored.
        if (active == null || pressed.Modifiers != ModifierKeys.None)
            return;

        if (pressed.Key == Key.Escape)
            active.Cancel();
        else if (pressed.Key == Key.Return)
            active.SelectWholeScreen();
    }

    private void OnRegionSnipFinished(BitmapSource? image)
    {
        if (HotkeyHook != null)
            HotkeyHook.Capture = null;

        // Read before closing: the first overlay that has a selected area supplies it.
        var selected = _snipWindows.Select(w => w.SelectedArea).FirstOrDefault(a => a.HasValue);
        foreach (var window in _snipWindows)
        {
            // Unsubscribed before Close, so a Finished raised while closing cannot re-enter this
            // method.
            window.Finished -= OnRegionSnipFinished;
            window.Close();
        }

        _snipWindows.Clear();
        // Swapped out so the next snip starts with an empty list. A null image, as from a cancel,
        // opens nothing.
        var snapshot = _snipSnapshot;
        _snipSnapshot = new List<SnappedWindow>();

        if (image != null)
            OpenEditor(image, selected is { } area ? PhysicalWindow.ProgramNameAt(snapshot, area) : null);
    }

    private string? HotkeyDisplay(string hotkey)
    {
        // Returns display text only for an active hook and a parseable setting, otherwise null.
        return HotkeyHook is { IsActive: true } && HotkeyGesture.TryParse(hotkey, out var gesture)
            ? gesture.DisplayText
            : null;
    }

    private void ApplyHotkeys()
    {
        if (HotkeyHook != null)
        {
            // Rebuilt from settings on every call and assigned whole, so stale bindings never
            // linger.
            var bindings = new Dictionary<HotkeyGesture, Action>();
            void Bind(string hotkey, Action action)
            {
                if (HotkeyGesture.TryParse(hotkey, out var gesture))
                    bindings.TryAdd(gesture, action);
            }

            Bind(Settings.SnipHotkey, BeginRegionSnip);
            Bind(Settings.WindowHotkey, BeginWindowSnip);
            Bind(Settings.RecordHotkey, () => Recorder.Toggle(ScreencastFormat.Mp4));
            Bind(Settings.GifHotkey, () => Recorder.Toggle(ScreencastFormat.Gif));
            Bind(Settings.ClipboardHotkey, OpenFromClipboard);

            // Tijdens het aftellen annuleert Esc de countdown.
            if (_snipCountdown is { } countdown)
            {
                // The indexer overwrites any user binding on bare Esc for as long as the countdown
                // lasts.
                bindings[new HotkeyGesture(ModifierKeys.None, Key.Escape)] = countdown.Cancel;
            }

            HotkeyHook.Bindings = bindings;
        }

        // Tray labels are refreshed even without a hook, in which case every label is null.
        _tray?.SetHotkeys(
            HotkeyDisplay(Settings.SnipHotkey),
            HotkeyDisplay(Settings.WindowHotkey),
            HotkeyDisplay(Settings.RecordHotkey),
            HotkeyDisplay(Settings.GifHotkey),
            HotkeyDisplay(Settings.ClipboardHotkey));
    }

    /// <summary>Start a recording from settings (no-op if one is already in progress).</summary>
    public void StartRecording()
    {
        if (Recorder.Stage == RecordingStage.Idle)
            Recorder.Toggle();
    }

    /// <summary>Stop the current recording. Does nothing when there is none.</summary>
    public void StopRecording()
    {
        if (Recorder.Stage is RecordingStage.Recording or RecordingStage.Paused)
            Recorder.Toggle();
    }

    private void OnRecordingStageChanged(RecordingStage stage)
    {
        // Idle gives a null label. Any stage not listed, such as selecting, offers cancellation.
        var recordLabel = stage switch
        {
            RecordingStage.Idle => (string?)null,
            RecordingStage.Recording or RecordingStage.Paused => "Opname stoppen",
            RecordingStage.Finishing => "Opname afronden...",
            _ => "Opname annuleren",
        };

        // The second argument is true only while recording or paused.
        _tray?.SetRecordItem(recordLabel, stage is RecordingStage.Recording or RecordingStage.Paused);
        UpdateCapturePaused();
    }

    /// <summary>Stop reacting to new screenshots while recording or when the user has paused it.</summary>
    private void UpdateCapturePaused() =>
        Capture.Paused = (_tray?.IsPaused ?? false) || Recorder.Stage != RecordingStage.Idle;

    private void OpenScreencast(string path, ScreencastFormat? format, string? windowName)
    {
        var window = new ScreencastWindow(path, Settings, format, windowName);
        window.Show();
        BringToFront(window);
    }

    // ---------- Opening images ----------

    /// <summary>Forget whatever is on the clipboard right now, so opening from the
    /// clipboard does not pick up the same image a second time.</summary>
    public void IgnoreCurrentClipboard() =>
        _ignoredClipboardSequence = NativeMethods.GetClipboardSequenceNumber();

    public void OpenFromClipboard()
    {
        var sequence = _ignoredClipboardSequence;
        // The match holds only while the sequence number is unchanged; new clipboard content
        // changes it and reading resumes.
        var ignored = sequence.HasValue && sequence.Value == NativeMethods.GetClipboardSequenceNumber();
        var image = ignored ? null : ClipboardImageReader.TryRead(includeFiles: true);
        // When the clipboard is ignored or has no image, a blank editor opens instead.
        if (image == null)
        {
            OpenBlankEditor();
            return;
        }

        OpenEditor(image);
    }

    public void OpenBlankEditor(Window? placeLike = null)
    {
        // Every byte is 0xFF, so the canvas is opaque white. At 1280×720 Bgra32 that is 3,686,400
        // bytes, with a stride of 1280 × 4 = 5120 bytes per row.
        var pixels = Enumerable.Repeat((byte)0xFF, 1280 * 720 * 4).ToArray();
        var image = BitmapSource.Create(1280, 720, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, pixels, 1280 * 4);
        var editor = new EditorWindow(image, Settings, isBlank: true);

        if (placeLike != null)
        {
            // A maximized or minimized source supplies its restore bounds. The new editor copies
            // the maximized state; a minimized source yields Normal.
            var bounds = placeLike.WindowState == WindowState.Normal
                ? new Rect(placeLike.Left, placeLike.Top, placeLike.Width, placeLike.Height)
                : placeLike.RestoreBounds;

            editor.WindowStartupLocation = WindowStartupLocation.Manual;
            editor.Left = bounds.Left;
            editor.Top = bounds.Top;
            editor.Width = bounds.Width;
            editor.Height = bounds.Height;
            editor.WindowState = placeLike.WindowState == WindowState.Maximized ? WindowState.Maximized : WindowState.Normal;
        }

        editor.Show();
        BringToFront(editor);
    }

    public void OpenFile(string path)
    {
        try
        {
            // Any exception from loading or opening the editor becomes a warning naming only the
            // file name.
            OpenEditor(PixelUtil.LoadFile(path));
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"Kan '{Path.GetFileName(path)}' niet openen.\n\n{ex.Message}",
                "caldevel", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OpenFileWithDialog()
    {
        var path = PickImageFile(null);
        if (path != null)
            OpenFile(path);
    }

    /// <summary>Shows the image picker and returns the chosen file, or null when cancelled.</summary>
    public string? PickImageFile(Window? owner)
    {
        // Starts in the screenshots folder, falling back to My Pictures when that is null.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Afbeelding openen in caldevel",
            Filter = "Afbeeldingen|*.png;*.jpg;*.jpeg;*.bmp;*.gif|Alle bestanden|*.*",
            InitialDirectory = CaptureCoordinator.ScreenshotsFolder
                            ?? Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
        };
        // ShowDialog returns bool?; only true yields a path, while cancel or close gives null.
        return (owner == null ? dialog.ShowDialog() : dialog.ShowDialog(owner)) == true ? dialog.FileName : null;
    }

    // ---------- Windows ----------

    public void ShowSettings()
    {
        // One settings window at a time. Closed clears the field so the next call builds a new
        // one; repeated calls just bring it forward.
        if (_settingsWindow == null)
        {
            _settingsWindow = new SettingsWindow(Settings);
            _settingsWindow.Closed += (_, _) => _settingsWindow = null;
            _settingsWindow.Show();
        }

        BringToFront(_settingsWindow);
    }

    public void ShowHistory(bool images)
    {
        if (_historyWindow == null)
        {
            _historyWindow = new HistoryWindow(images);
            _historyWindow.Closed += (_, _) => _historyWindow = null;
            _historyWindow.Show();
        }
        else
        {
            // An existing history window switches to the requested view instead of opening a
            // second one.
            _historyWindow.ShowImages(images);
        }

        BringToFront(_historyWindow);
    }

    /// <summary>Folders offered in the tray menu; each uses the first candidate that exists.</summary>
    private IReadOnlyList<(string Label, string Folder)> TrayFolders() =>
    [
        ("Schermafbeeldingen", BestFolder(CaptureCoordinator.ScreenshotsFolder)),
        ("Knipsels", BestFolder(Settings.SnipSaveFolder, Settings.LastSaveFolder,
            Environment.GetFolderPath(Environment.SpecialFolder.MyPictures))),
        ("Screencasts", BestFolder(Settings.VideoSaveFolder, Settings.LastVideoFolder,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "caldevel"))),
    ];

    /// <summary>
    /// Returns the first candidate that is non-empty and exists, or null when none does.
    /// </summary>
    internal static string BestFolder(params string?[] folders) =>
        folders.FirstOrDefault(folder => !string.IsNullOrEmpty(folder) && Directory.Exists(folder!))!;

    public void ShowBalloon(string title, string text) => _tray?.ShowBalloon(title, text);

    public void SaveSettings()
    {
        SettingsStore.Save(Settings);
        ThemeManager.Apply(Settings.ColorMode);
        Capture.ApplySettings(Settings);
        ApplyHotkeys();
        Updates.Apply(Settings.CheckForUpdates);
    }

    private static void BringToFront(Window window)
    {
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;

        // Briefly making the window topmost around Activate lifts it above other windows. Turning
        // it off again keeps it from staying pinned.
        window.Topmost = true;
        window.Activate();
        window.Topmost = false;
        window.Focus();
    }

    // ---------- Lifecycle ----------

    private void ExitApplication()
    {
        if (TryCloseAllWindows())
            Shutdown();
    }

    private bool TryCloseAllWindows()
    {
        // Refuses while the recorder is in any non-Idle stage, before any window is touched.
        if (Recorder.Stage != RecordingStage.Idle)
        {
            System.Windows.MessageBox.Show("Er loopt nog een screencast. Stop of annuleer die eerst.",
                "caldevel", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        // Kopie: het sluiten van een venster past de lijst met vensters aan.
        foreach (var window in Windows.Cast<Window>().ToList())
            window.Close();

        // A window's Close can be cancelled by its Closing handler. Only a remaining editor counts
        // as failure; other leftover windows don't block exit.
        return !Windows.OfType<EditorWindow>().Any();
    }

    /// <summary>Shut the whole app down and run the update installer, so the files it
    /// replaces are not locked by this running process.</summary>
    public void InstallUpdate(string installerPath)
    {
        if (!TryCloseAllWindows())
            return;

        try
        {
            // If the installer fails to start, the app keeps running, though its windows are
            // already closed.
            UpdateInstaller.Start(installerPath);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                $"De installer kon niet worden gestart.\n\n{ex.Message}",
                "caldevel", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Only the primary instance saves, so maintenance runs and second instances never write
        // settings.
        if (_singleInstance != null)
            SettingsStore.Save(Settings);

        // Null-conditional because these may be unset when startup ended early.
        Capture?.Dispose();
        HotkeyHook?.Dispose();
        _tray?.Dispose();
        _singleInstance?.Dispose();
        base.OnExit(e);
    }

    private void OnUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        try
        {
            Directory.CreateDirectory(SettingsStore.Folder);
            // Each failure appends a round-trip timestamp and the full exception text to error.log
            // in the settings folder.
            File.AppendAllText(Path.Combine(SettingsStore.Folder, "error.log"), $"{DateTime.Now:O}\n{e.Exception}\n\n");
        }
        catch (Exception)
        {
            // Logging failures should not crash the crash handler.
        }

        System.Windows.MessageBox.Show($"Er ging iets mis:\n\n{e.Exception.Message}", "caldevel", MessageBoxButton.OK, MessageBoxImage.Error);
        // Marking it handled keeps the app running after the message box.
        e.Handled = true;
    }
}
