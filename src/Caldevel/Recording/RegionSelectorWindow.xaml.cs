using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Caldevel.Capture;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using WinPoint = System.Windows.Point;
using WinSize = System.Windows.Size;
using Forms = System.Windows.Forms;

namespace Caldevel.Recording;

/// <summary>
/// One instance per display. Dims the whole screen and shows the area the
/// next recording will capture — the full display, or a dragged rectangle.
/// Esc cancels.
/// <para>
/// Click without dragging picks the window under the cursor, or the whole
/// display; drag picks the drawn area.
/// </para>
/// </summary>
public partial class RegionSelectorWindow : Window
{
    private const double DragThreshold = 4;
    private const int MinimumSize = 16;

    private readonly Forms.Screen _screen;
    private readonly IReadOnlyList<Rectangle> _windows;
    private readonly BitmapSource? _frozen;
    private WinPoint? _dragStart;
    private bool _dragging;

    private Rectangle? _hover;

    /// <summary>
    /// Fired with the chosen area in the display's device pixels, or null
    /// when cancelled.
    /// </summary>
    internal event Action<RecordingRegion>? Finished;

    /// <summary>
    /// Loaded runs the initial <see cref="ShowSelection"/>, which needs the
    /// window laid out.
    /// </summary>
    internal RegionSelectorWindow(Forms.Screen screen, IReadOnlyList<Rectangle> windows, BitmapSource? frozen = null)
    {
        InitializeComponent();
        _screen = screen;
        _windows = windows;
        _frozen = frozen;

        // SourceInitialized, not Loaded: the window is placed before its first render.
        SourceInitialized += (_, _) =>
            PhysicalWindow.Place(this, screen.Bounds, true);
        Loaded += (_, _) => ShowSelection(null);
        MouseLeave += (_, _) =>
        {
            Magnifier.Hide();
            // During a drag the drawn area is kept rather than being cleared.
            if (!_dragging)
            {
                _hover = null;
                ShowSelection(null);
            }
        };
    }

    /// <summary>
    /// Whether this overlay is on the display under the cursor — device
    /// pixels, like the display bounds.
    /// </summary>
    public bool ContainsCursor(Point cursor) => _screen.Bounds.Contains(cursor);

    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var position = e.GetPosition(this);

        // Magnifier over the frozen frame.
        if (_frozen is { } frozen)
        {
            var cursor = ToPhysical(position);
            var bounds = _screen.Bounds;
            Magnifier.Show(
                frozen,
                new Point(cursor.X - bounds.X, cursor.Y - bounds.Y),
                cursor,
                position,
                new WinSize(ActualWidth, ActualHeight));
        }
        if (_dragStart is { } start)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // Below 4 DIPs of travel the press still counts as a click, which picks the
                // hovered window or the whole display on release.
                if (!_dragging && (position - start).Length >= DragThreshold)
                {
                    _dragging = true;
                }
                if (_dragging)
                {
                    ShowSelection(ToPhysical(new Rect(start, position)));
                }
                // Return here so the hover lookup below does not replace the drawn area while the
                // button is held.
                return;
            }
        }

        // Hover: the window under the cursor, for click-to-select.
        _hover = FindWindowAt(ToPhysical(position));
        ShowSelection(_hover);
    }

    protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        _dragStart = e.GetPosition(this);
        _dragging = false;
        // Capture the mouse so the button-up still arrives when it is released outside the window.
        CaptureMouse();
    }

    protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonUp(e);
        ReleaseMouseCapture();
        if (_dragStart is not { } start)
        {
            return;
        }
        _dragStart = null;

        if (_dragging)
        {
            _dragging = false;
            var area = ToPhysical(new Rect(start, e.GetPosition(this)));
            // A drag under 16 device pixels on either side is ignored, and the overlay stays open
            // for another try.
            if (area.Width >= MinimumSize && area.Height >= MinimumSize)
            {
                Finish(area);
            }
            return;
        }
        Finish(_hover ?? _screen.Bounds);
    }

    protected override void OnMouseRightButtonUp(System.Windows.Input.MouseButtonEventArgs e)
    {
        base.OnMouseRightButtonUp(e);
        // Null signals cancellation to Finished handlers, although the event type is non-nullable.
        Finished?.Invoke(null!);
    }

    protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key == Key.Escape)
        {
            Finished?.Invoke(null!);
            return;
        }
        if (e.Key == Key.Enter)
        {
            Finish(_screen.Bounds);
        }
    }

    private void Finish(Rectangle area)
    {
        Finished?.Invoke(RecordingRegion.Create(_screen.DeviceName, area, _screen.Bounds));
    }

    // --- Windows under the cursor --------------------------------------

    /// <summary>
    /// The topmost window containing the point, clipped to this display, in
    /// device pixels.
    /// </summary>
    private Rectangle? FindWindowAt(Point point)
    {
        // The first hit wins, so the list must run from topmost to bottom.
        foreach (var bounds in _windows)
        {
            if (!bounds.Contains(point))
            {
                continue;
            }
            var clipped = Rectangle.Intersect(bounds, _screen.Bounds);
            // A window with no part on this display yields null, and windows beneath it are not
            // tried.
            return clipped.IsEmpty ? null : clipped;
        }
        return null;
    }

    // --- Geometry -------------------------------------------------------

    private double ScaleFactor => PhysicalWindow.Scale(this);

    /// <summary>
    /// Rounds to the nearest device pixel from the display origin. At scale 1.5 on a display at X
    /// 1920, 10.3 DIPs gives 1920 + 15 = 1935.
    /// </summary>
    private Point ToPhysical(WinPoint dip) => new(
        _screen.Bounds.X + (int)Math.Round(dip.X * ScaleFactor),
        _screen.Bounds.Y + (int)Math.Round(dip.Y * ScaleFactor));

    private Rectangle ToPhysical(Rect dip)
    {
        var topLeft = ToPhysical(dip.TopLeft);
        var bottomRight = ToPhysical(dip.BottomRight);
        // Rect built from two points already orders its corners, so a drag up or left still gives
        // a positive width.
        return Rectangle.FromLTRB(topLeft.X, topLeft.Y, bottomRight.X, bottomRight.Y);
    }

    private Rect ToDip(Rectangle physical)
    {
        var scale = ScaleFactor;
        // This reverses ToPhysical relative to the display. At scale 1.25 on a display at X 1920,
        // physical X 2020 gives 80 DIPs.
        return new Rect(
            (physical.X - _screen.Bounds.X) / scale,
            (physical.Y - _screen.Bounds.Y) / scale,
            physical.Width / scale,
            physical.Height / scale);
    }

    /// <summary>
    /// Dims everything but the given area — a drag or a hovered window;
    /// with none, the whole display is dimmed.
    /// </summary>
    private void ShowSelection(Rectangle? physical)
    {
        var whole = new Rect(0, 0, ActualWidth, ActualHeight);
        if (physical is not { IsEmpty: false } area)
        {
            Dim.Data = new RectangleGeometry(whole);
            SelectionRect.Visibility = Visibility.Collapsed;
            SizeBadge.Visibility = Visibility.Collapsed;
            return;
        }

        var selection = ToDip(area);
        // With EvenOdd, the selection lies inside both rectangles and is left unfilled, which cuts
        // the hole in the dim.
        var hole = new GeometryGroup { FillRule = FillRule.EvenOdd };
        hole.Children.Add(new RectangleGeometry(whole));
        hole.Children.Add(new RectangleGeometry(selection));
        Dim.Data = hole;

        SelectionRect.Margin = new Thickness(selection.X, selection.Y, 0, 0);
        SelectionRect.Width = selection.Width;
        SelectionRect.Height = selection.Height;
        SelectionRect.Visibility = Visibility.Visible;

        // The even size that actually gets captured; above the selection's
        // corner, or inside it when there is no room above.
        SizeText.Text = $"{area.Width & ~1} × {area.Height & ~1}";
        SizeBadge.Visibility = Visibility.Visible;
        // Measuring with unbounded space gives the badge's natural height before it is positioned.
        SizeBadge.Measure(new WinSize(double.PositiveInfinity, double.PositiveInfinity));
        var badgeY = selection.Y - SizeBadge.DesiredSize.Height - 4;
        // For example, with a selection at Y 10 and a 20-DIP badge, badgeY is -14, so the badge
        // sits at Y 14 inside the selection.
        SizeBadge.Margin = new Thickness(selection.X, badgeY < 0 ? selection.Y + 4 : badgeY, 0, 0);
    }

}
