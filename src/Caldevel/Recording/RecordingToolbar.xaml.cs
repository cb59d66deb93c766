/*
 * A floating toolbar window whose visible controls follow a ToolbarState set from outside through
 * SetState. Button clicks only raise events and change nothing here, so the window's state changes
 * only when SetState or SetCountdown is called. While in Recording, a stopwatch measures the
 * elapsed time and a 250 ms timer shows it. Placement runs in two steps: first an early park at
 * the region's corner, then a final position once the rendered size is known.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Caldevel.Interop;

namespace Caldevel.Recording;

/// <summary>
/// In Finishing, only the frozen time and the busy text remain visible; Cancel is hidden only in
/// this state.
/// </summary>
internal enum ToolbarState
{
    Ready,        // instellen: audio aan/uit, op [Opnemen] klikken
    Countdown,    // 3-2-1 voor de start
    Recording,
    Paused,
    Finishing
}

/// Zwevende knoppenbalk naast het opnamekader, WPF.
///
/// Het venster wordt via [PhysicalWindow.ExcludeFromCapture] uit de opname gehouden.
public partial class RecordingToolbar : Window
{
    private readonly Rectangle _region;
    private readonly Rectangle _workArea;

    /// <summary>
    /// Runs only while in Recording; Stop keeps the total, so Paused followed by Recording
    /// continues counting from the same time.
    /// </summary>
    private readonly Stopwatch _elapsed = new();
    /// <summary>
    /// SetState never stops this timer, only Closed does; while paused it keeps showing the same
    /// frozen value.
    /// </summary>
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromMilliseconds(250) };

    internal RecordingToolbar(Rectangle region, Rectangle workArea, bool systemAudio, bool microphone)
    {
        InitializeComponent();

        _region = region;
        _workArea = workArea;

        SystemAudioToggle.IsChecked = systemAudio;
        MicrophoneToggle.IsChecked = microphone;

        _clock.Tick += (_, _) => UpdateClock();

        SourceInitialized += (_, _) =>
        {
            PhysicalWindow.ExcludeFromCapture(this);
            // Voor ContentRendered, anders ziet de gebruiker hem even op de linkerbovenhoek.
            PhysicalWindow.Place(this, new Rectangle(region.X, region.Y, 0, 0), false);
        };
        // The final position needs the real rendered size, which is only known after the first
        // render.
        ContentRendered += (_, _) => PlaceNearRegion();
        Closed += (_, _) => _clock.Stop();
    }

    public event Action? RecordRequested;
    public event Action? PauseRequested;
    public event Action? StopRequested;
    public event Action? CancelRequested;

    public bool SystemAudio => SystemAudioToggle.IsChecked == true;
    public bool Microphone => MicrophoneToggle.IsChecked == true;

    internal void SetState(ToolbarState state)
    {
        // The Pause and Stop buttons and the time display belong together in these two states.
        bool busy = state is ToolbarState.Recording or ToolbarState.Paused;

        SystemAudioToggle.Visibility = Show(state is ToolbarState.Ready or ToolbarState.Countdown);
        MicrophoneToggle.Visibility = SystemAudioToggle.Visibility;

        RecordButton.Visibility = Show(state is ToolbarState.Ready or ToolbarState.Countdown);
        RecordButton.ToolTip = state == ToolbarState.Countdown ? "Nu meteen starten" : "Opname starten";
        PauseButton.Visibility = Show(busy);
        StopButton.Visibility = Show(busy);

        // Stays visible in Finishing, so the last measured duration remains on screen.
        TimePanel.Visibility = Show(busy || state == ToolbarState.Finishing);
        BusyText.Visibility = Show(state == ToolbarState.Finishing);
        CancelButton.Visibility = Show(state != ToolbarState.Finishing);

        PauseIcon.Text = state == ToolbarState.Paused
            ? "\uE768"
            : "\uE769";
        PauseButton.ToolTip = state == ToolbarState.Paused ? "Hervatten" : "Pauzeren";
        RecordDot.Opacity = state == ToolbarState.Recording ? 1 : 0.35;

        // Terug naar begin na een afgebroken poging.
        if (state == ToolbarState.Ready)
        {
            RecordButtonDot.Visibility = Visibility.Visible;
            RecordButtonText.Text = "Opnemen";
        }

        // Calling Start again on an already running Stopwatch or timer has no effect, so setting
        // Recording twice is harmless.
        if (state == ToolbarState.Recording)
        {
            _elapsed.Start();
            _clock.Start();
        }
        else
        {
            _elapsed.Stop();
        }

        // Refreshes immediately so the display does not wait up to 250 ms for the next tick.
        UpdateClock();
    }

    internal void SetCountdown(int seconds)
    {
        RecordButtonDot.Visibility = Visibility.Collapsed;
        // With seconds = 3 the button reads "Start over 3..."; SetState(Ready) restores the dot
        // and the "Opnemen" text.
        RecordButtonText.Text = $"Start over {seconds}...";
    }

    private static Visibility Show(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

    private void UpdateClock()
    {
        TimeSpan span = _elapsed.Elapsed;
        // At 65 seconds this shows "1:05"; at 3725 seconds it shows "1:02:05".
        TimeText.Text = span.TotalHours >= 1
            ? span.ToString(@"h\:mm\:ss")
            : span.ToString(@"m\:ss");
    }

    private void PlaceNearRegion()
    {
        Rectangle actual = PhysicalWindow.GetBounds(this);

        // Centred under the region: with a region at X 100, width 800, and a toolbar 300 wide, x =
        // 100 + 250 = 350. Math.Max keeps the clamp's upper bound from falling below the lower one
        // when the toolbar is wider than the work area, because Math.Clamp throws if min > max.
        int x = _region.X + ((_region.Width - actual.Width) / 2);
        x = Math.Clamp(x, _workArea.Left, Math.Max(_workArea.Left, _workArea.Right - actual.Width));

        // Onder het kader; anders erboven; anders binnen de onderrand van het kader.
        int y;
        // Example: with the work area bottom at 1040, region bottom at 1000 and height 60, the
        // toolbar does not fit below, so it goes above if the top has room.
        if (_region.Bottom + actual.Height <= _workArea.Bottom)
            y = _region.Bottom;
        else if (_region.Top - actual.Height >= _workArea.Top)
            y = _region.Top - actual.Height;
        else
            y = Math.Max(_workArea.Top, _region.Bottom - actual.Height);

        PhysicalWindow.Place(this, new Rectangle(x, y, actual.Width, actual.Height), false);
    }

    private void Background_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove only works while the left button is held down, so it is called only on a press.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    /// <summary>
    /// The handlers only pass the click on; the listener decides the new state.
    /// </summary>
    private void Record_Click(object sender, System.Windows.RoutedEventArgs e) => RecordRequested?.Invoke();
    private void Pause_Click(object sender, System.Windows.RoutedEventArgs e) => PauseRequested?.Invoke();
    private void Stop_Click(object sender, System.Windows.RoutedEventArgs e) => StopRequested?.Invoke();
    private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e) => CancelRequested?.Invoke();
}
