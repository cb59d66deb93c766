/*
 * Shows a borderless, topmost number in the middle of the screen that counts down once a second
 * from the given start, then closes and raises Elapsed. Cancel closes it early and raises
 * Cancelled instead. Start must be called to show the window and run the timer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Caldevel.Capture;

/// <summary>
/// Telt af voor een uitgesteld knipsel, midden op het scherm. Het venster neemt de focus
/// niet over, zodat een menu dat de gebruiker intussen opent open blijft.
/// </summary>
internal sealed class CountdownWindow : Window
{
    /// <summary>
    /// Ticks on the UI thread, and the first tick comes a full second after Start.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly TextBlock _number = new()
    {
        FontSize = 64,
        Foreground = Brushes.White,
        HorizontalAlignment = HorizontalAlignment.Center,
    };
    private int _remaining;

    public CountdownWindow(int seconds)
    {
        _remaining = seconds;

        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Content = new Border
        {
            CornerRadius = new CornerRadius(12),
            Background = new SolidColorBrush(Color.FromArgb(0xF0, 0x20, 0x20, 0x20)),
            Padding = new Thickness(36, 8, 36, 14),
            Child = new StackPanel
            {
                Children =
                {
                    _number,
                    new TextBlock
                    {
                        Text = "Esc: annuleren",
                        Foreground = Brushes.White,
                        Opacity = 0.7,
                        HorizontalAlignment = HorizontalAlignment.Center,
                    },
                },
            },
        };

        _timer.Tick += (_, _) => Tick();
    }

    public event Action? Elapsed;
    public event Action? Cancelled;

    public void Start()
    {
        _number.Text = _remaining.ToString();
        Show();
        _timer.Start();
    }

    /// <summary>
    /// The Esc hint is not handled in this class; a caller ends the countdown here.
    /// </summary>
    public void Cancel()
    {
        _timer.Stop();
        Close();
        Cancelled?.Invoke();
    }

    private void Tick()
    {
        // Decrements before comparing. From 3, the ticks show 2, then 1, and the third tick closes
        // the window. A start of 0 or 1 ends on the first tick.
        if (--_remaining > 0)
        {
            _number.Text = _remaining.ToString();
            return;
        }

        // The window is closed before Elapsed, so handlers run with it already gone.
        _timer.Stop();
        Close();
        Elapsed?.Invoke();
    }
}
