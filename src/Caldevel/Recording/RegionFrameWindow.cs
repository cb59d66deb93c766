using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using Caldevel.Interop;

namespace Caldevel.Recording;

/// Rand om het opnamegebied. Blauw zolang er nog niet wordt opgenomen, rood tijdens de opname.
///
/// Het venster is transparant en doorklikbaar, wordt niet geactiveerd, staat niet in Alt-Tab
/// en wordt uit de opname gehouden.
sealed class RegionFrameWindow : Window
{
    /// Dikte van de rand in DIP.
    const double ThicknessDip = 2;

    /// <summary>
    /// Click-through, hidden from Alt-Tab, and never activated.
    /// </summary>
    const int WsExTransparent = 0x00000020;
    const int WsExToolWindow = 0x00000080;
    const int WsExNoActivate = 0x08000000;

    /// <summary>
    /// Frozen so that these static brushes can be shared by every frame window.
    /// </summary>
    static readonly Brush ReadyBrush = Freeze(new SolidColorBrush(Color.FromRgb(0x00, 0x67, 0xC0)));
    static readonly Brush RecordingBrush = Freeze(new SolidColorBrush(Color.FromRgb(0xE8, 0x11, 0x23)));

    private static Brush Freeze(Brush brush)
    {
        brush.Freeze();
        return brush;
    }

    private readonly System.Drawing.Rectangle _region;
    private readonly Rectangle _frame;

    public RegionFrameWindow(System.Drawing.Rectangle region)
    {
        // Dashes are measured in stroke-thickness units: 4 on, 2 off.
        _frame = new Rectangle { StrokeDashArray = [4, 2] };
        _region = region;

        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        Content = _frame;

        SetRecording(false);

        SourceInitialized += (_, _) =>
        {
            // Applied here because the window handle exists only from SourceInitialized onward.
            NativeMethods.AddExtendedStyle(PhysicalWindow.Handle(this), WsExNoActivate | WsExToolWindow | WsExTransparent);
            PhysicalWindow.ExcludeFromCapture(this);
            UpdatePlacement();
        };
        // The rounded stroke depends on the scale, so it is recomputed on a monitor change.
        DpiChanged += (_, _) => UpdatePlacement();
    }

    public void SetRecording(bool recording)
    {
        _frame.Stroke = recording ? RecordingBrush : ReadyBrush;
    }

    /// Plaatst het randvenster om het gebied, op de monitor waar het gebied ligt.
    private void UpdatePlacement()
    {
        double scale = PhysicalWindow.Scale(this);

        // In hele apparaatpixels, naar boven afgerond.
        int stroke = (int)Math.Ceiling(ThicknessDip * scale);
        _frame.StrokeThickness = stroke / scale;

        // De rand ligt net buiten het gebied.
        System.Drawing.Rectangle bounds = _region;
        // The shape draws its stroke inside its bounds, so growing by the stroke puts the border
        // just outside the captured area.
        bounds.Inflate(stroke, stroke);
        PhysicalWindow.Place(this, bounds, true);
    }
}
