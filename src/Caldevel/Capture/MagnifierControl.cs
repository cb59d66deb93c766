using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Point = System.Drawing.Point;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace Caldevel.Capture;

/// <summary>
/// A loupe beside the cursor: the pixels around it, enlarged, with the cursor's pixel
/// framed and its position in device pixels underneath.
/// </summary>
public sealed class MagnifierControl : Canvas
{
    private const int Cells = 15;
    private const double Zoom = 8;
    private const double Offset = 20;

    private readonly ImageBrush _pixels = new() { ViewboxUnits = BrushMappingMode.Absolute, Stretch = Stretch.Fill };
    private readonly TextBlock _position = new() { Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 3, 0, 1) };
    private readonly Border _box;

    public MagnifierControl()
    {
        IsHitTestVisible = false;
        Visibility = Visibility.Collapsed;

        var lens = new Grid { Width = Cells * Zoom, Height = Cells * Zoom, ClipToBounds = true };
        var pixels = new Rectangle { Fill = _pixels };
        RenderOptions.SetBitmapScalingMode(pixels, BitmapScalingMode.NearestNeighbor);
        lens.Children.Add(pixels);
        lens.Children.Add(new Rectangle { Width = Zoom + 2, Height = Zoom + 2, Stroke = Brushes.White, StrokeThickness = 1 });

        _box = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xCC, 0, 0, 0)),
            BorderBrush = Brushes.White,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(2),
            Child = new StackPanel { Children = { lens, _position } },
        };
        Children.Add(_box);
    }

    /// <param name="frozen">The still of the screen the loupe enlarges.</param>
    /// <param name="pixelInFrozen">The cursor's pixel in that still.</param>
    /// <param name="cursorPhysical">The cursor on the desktop, shown as text.</param>
    /// <param name="positionDip">The cursor in this control.</param>
    /// <param name="windowDip">The room there is; the loupe flips to stay inside it.</param>
    public void Show(BitmapSource frozen, Point pixelInFrozen, Point cursorPhysical, System.Windows.Point positionDip, Size windowDip)
    {
        // The brush's viewbox is in the image's DIPs, not its pixels.
        var scale = frozen.Width / frozen.PixelWidth;
        if (!ReferenceEquals(_pixels.ImageSource, frozen))
            _pixels.ImageSource = frozen;
        _pixels.Viewbox = new Rect((pixelInFrozen.X - Cells / 2) * scale, (pixelInFrozen.Y - Cells / 2) * scale,
            Cells * scale, Cells * scale);
        _position.Text = $"{cursorPhysical.X}, {cursorPhysical.Y}";
        Visibility = Visibility.Visible;

        _box.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var size = _box.DesiredSize;
        var x = positionDip.X + Offset;
        if (x + size.Width > windowDip.Width) x = positionDip.X - Offset - size.Width;
        var y = positionDip.Y + Offset;
        if (y + size.Height > windowDip.Height) y = positionDip.Y - Offset - size.Height;
        SetLeft(_box, x);
        SetTop(_box, y);
    }

    public void Hide() => Visibility = Visibility.Collapsed;
}
