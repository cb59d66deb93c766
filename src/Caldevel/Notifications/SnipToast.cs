/*
 * Shows one small toast that does not take focus, in the lower right of the work area, with a
 * thumbnail of the image. A click closes it and runs the open callback; otherwise a six-second
 * timer closes it. The static field tracks the toast on screen, so a new call closes the previous
 * one first. Each toast's Closed handler stops its timer and clears that field.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Caldevel.Notifications;

/// <summary>
/// Een klein bericht rechtsonder, boven het systeemvak, met het knipsel als miniatuur.
/// Een klik opent het in de editor; na een paar seconden verdwijnt het vanzelf.
/// </summary>
internal static class SnipToast
{
    private const double Margin = 12;

    /// <summary>Het bericht dat nu in beeld staat; een nieuw knipsel vervangt het.</summary>
    private static Window? _current;

    public static void ShowFor(BitmapSource image, Action open)
    {
        // Closing the old toast runs its Closed handler, which stops its timer and clears the
        // field before the new toast is assigned.
        _current?.Close();

        var content = new Border
        {
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Color.FromArgb(0xF0, 0x20, 0x20, 0x20)),
            Padding = new Thickness(10),
            Child = new StackPanel
            {
                Children =
                {
                    new Image { Source = image, MaxWidth = 280, MaxHeight = 160, HorizontalAlignment = HorizontalAlignment.Left },
                    new TextBlock
                    {
                        Text = "Schermafbeelding ontvangen",
                        Foreground = Brushes.White,
                        FontWeight = FontWeights.SemiBold,
                        Margin = new Thickness(0, 8, 0, 0),
                    },
                    new TextBlock { Text = "Klik om hem te bewerken.", Foreground = Brushes.White, Opacity = 0.7 },
                },
            },
        };

        // Vooraf meten, zodat het venster meteen op zijn plek verschijnt.
        content.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // WorkArea excludes the taskbar and is in DIPs. With a right edge of 1920 and a toast 300
        // wide, Left is 1920 - 300 - 12 = 1608.
        var area = SystemParameters.WorkArea;
        var toast = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            ShowActivated = false,
            Topmost = true,
            SizeToContent = SizeToContent.WidthAndHeight,
            Cursor = Cursors.Hand,
            Content = content,
            Left = area.Right - content.DesiredSize.Width - Margin,
            Top = area.Bottom - content.DesiredSize.Height - Margin,
        };

        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
        timer.Tick += (_, _) => toast.Close();
        toast.MouseLeftButtonUp += (_, _) =>
        {
            toast.Close();
            open();
        };
        toast.Closed += (_, _) =>
        {
            timer.Stop();
            // Only clears the field when no newer toast has replaced this one.
            if (_current == toast) _current = null;
        };

        _current = toast;
        toast.Show();
        timer.Start();
    }
}
