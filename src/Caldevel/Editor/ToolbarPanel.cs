using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;

using Point = System.Windows.Point;
using Size = System.Windows.Size;
using Rect = System.Windows.Rect;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Cursors = System.Windows.Input.Cursors;
using Panel = System.Windows.Controls.Panel;
using Orientation = System.Windows.Controls.Orientation;

namespace Caldevel.Editor;

/// <summary>
/// Toolbar / status bar hybrid!
/// </summary>
public sealed class ToolbarPanel : Panel
{
    public static readonly DependencyProperty OrientationProperty =
        DependencyProperty.Register(nameof( Orientation ), typeof( Orientation ), typeof( ToolbarPanel ),
            new FrameworkPropertyMetadata( Orientation.Horizontal,
                FrameworkPropertyMetadataOptions.AffectsMeasure, OnOrientationChanged ) );

    public Orientation Orientation
    {
        get => (Orientation) GetValue( OrientationProperty );
        set => SetValue( OrientationProperty, value );
    }

    public static readonly DependencyProperty IsLockedProperty =
        DependencyProperty.Register(nameof( IsLocked ), typeof( bool ), typeof( ToolbarPanel ),
            new PropertyMetadata( true, OnIsLockedChanged ) );

    public bool IsLocked
    {
        get => (bool) GetValue( IsLockedProperty );
        set => SetValue( IsLockedProperty, value );
    }

    public static readonly DependencyProperty ItemIdProperty =
        DependencyProperty.RegisterAttached("ItemId", typeof( string ), typeof( ToolbarPanel ),
            new PropertyMetadata() );

    public static string? GetItemId( DependencyObject element ) => (string?) element.GetValue( ItemIdProperty );

    public static void SetItemId( DependencyObject element, string? value ) => element.SetValue( ItemIdProperty, value );

    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.RegisterAttached("Title", typeof( string ), typeof( ToolbarPanel ),
            new PropertyMetadata() );

    public static string? GetTitle( DependencyObject element ) => (string?) element.GetValue( TitleProperty );

    public static void SetTitle( DependencyObject element, string? value ) => element.SetValue( TitleProperty, value );

    public event EventHandler? OrderChanged;

    public double SingleLineLength { get; private set; }

    // Keep track of visual lines!
    private readonly List<ToolbarLine>    _lines   = [];
    private readonly HashSet<UIElement>   _skipped = [];

    public IEnumerable<UIElement> Items => InternalChildren.Cast<UIElement>();


    private bool    Horizontal          => Orientation == Orientation.Horizontal;
    private double  Main(    Size size) => Horizontal ? size.Width  : size.Height;
    private double  Cross(   Size size) => Horizontal ? size.Height : size.Width;

    private static void OnOrientationChanged( DependencyObject d, DependencyPropertyChangedEventArgs e )
    {
        // Separators measure differently depending on the orientation
        foreach( UIElement child in ((ToolbarPanel) d).InternalChildren )
            child.InvalidateMeasure();
    }

    private static void OnIsLockedChanged( DependencyObject d, DependencyPropertyChangedEventArgs e )
    {
        ToolbarPanel panel = (ToolbarPanel) d;

        // Unlocked, the whole panel takes the pointer so items can be picked up anywhere on it
        panel.Cursor     = panel.IsLocked ? null : Cursors.SizeAll;
        panel.Background = panel.IsLocked ? null : Brushes.Transparent;
        panel.EndDrag( false );
    }

    protected override Size MeasureOverride( Size availableSize )
    {
        Size unbounded = new Size( double.PositiveInfinity, double.PositiveInfinity );
        foreach( UIElement child in InternalChildren )
            child.Measure( unbounded );

        _lines.Clear();
        _skipped.Clear();

        // Make sure loose separators are removed before laying out the lines
        List<UIElement> items = WithoutLooseSeparators(
            InternalChildren.Cast<UIElement>().Where( c => c.Visibility != Visibility.Collapsed ) );

        SingleLineLength = items.Sum( c => Main( c.DesiredSize ) );
        double limit     = Main( availableSize );

        if( SingleLineLength <= limit )
        {
            ToolbarLine line = new ToolbarLine( 0.0 );  // Align to 0 as it is the only line
            items.ForEach( c => line.Add( c, Main( c.DesiredSize ), Cross( c.DesiredSize ) ) );
            _lines.Add( line );
        }
        else
        {
            WrapInto( items, limit );
        }

        double mainLength  = _lines.Count == 0 ? 0.0 : _lines.Max( l => l.Main );
        double crossLength = _lines.Sum( l => l.Cross );
        return Horizontal ? new Size( mainLength, crossLength ) : new Size( crossLength, mainLength );
    }

    private void WrapInto( List<UIElement> items, double limit )
    {
        ToolbarLine? current = null;

        // With two or more spacers the items between the first two are centred; otherwise whatever follows the first
        // spacer goes to the end
        bool hasMiddleGroup = items.Count( i => i is ToolbarSpacer ) >= 2;

        int spacersPassed = 0;
        foreach( UIElement child in items )
        {
            // Wrapped spacers aren't laid out; each one ends the current line and moves the alignment along
            if( child is ToolbarSpacer )
            {
                _skipped.Add( child );
                spacersPassed++;
                current = null;
                continue;
            }

            double size = Main( child.DesiredSize );

            if( current != null && current.Items.Count > 0 && current.Main + size > limit )
            {
                current.TrimTrailingSeparator( _skipped );
                current = null;
            }

            if( current == null )
            {
                // A separator at the start of a line divides nothing
                if( child is ToolbarSeparator )
                {
                    _skipped.Add( child );
                    continue;
                }

                double align = spacersPassed == 0                   ? 0.0 :     // Items before the first spacer go at the start
                               hasMiddleGroup && spacersPassed == 1 ? 0.5 :     // Those between the first two spacers in the middle...
                               /* everything else */                  1.0;      // ...and the rest at the end

                current = new ToolbarLine( align );
                _lines.Add( current );
            }

            current.Add( child, size, Cross( child.DesiredSize ) );
        }

        // Nothing ever follows the final item, so a separator could be dangling if it ends a wrapped line
        current?.TrimTrailingSeparator( _skipped );
    }

    // A separator is a gap between groups: one at the start has nothing before it, two in a row divide nothing,
    // one next to a spacer is redundant, and one at the end has nothing after it
    private List<UIElement> WithoutLooseSeparators( IEnumerable<UIElement> source )
    {
        List<UIElement> filtered = [];

        foreach( UIElement child in source )
        {
            bool redundant = child is ToolbarSeparator &&
                             ( filtered.Count == 0 ||
                               filtered[filtered.Count - 1] is ToolbarSeparator ||
                               filtered[filtered.Count - 1] is ToolbarSpacer );

            // A separator already stands next to a spacer so it divides nothing; claim it before the spacer takes a gap
            if( child is ToolbarSpacer && filtered.Count > 0 && filtered[filtered.Count - 1] is ToolbarSeparator )
            {
                _skipped.Add( filtered[filtered.Count - 1] );
                filtered.RemoveAt( filtered.Count - 1 );
            }

            if( redundant )
                _skipped.Add( child );
            else
                filtered.Add( child );
        }

        if( filtered.Count > 0 && filtered[filtered.Count - 1] is ToolbarSeparator last )
        {
            _skipped.Add( last );
            filtered.RemoveAt( filtered.Count - 1 );
        }

        return filtered;
    }

    protected override Size ArrangeOverride( Size finalSize )
    {
        foreach( UIElement child in _skipped )
            child.Arrange( default );

        double limit  = Main( finalSize );
        double across = 0.0;  // How far down (or along) the lines are

        foreach( ToolbarLine line in _lines )
        {
            double extra   = Math.Max( 0.0, limit - line.Main );
            // Spacers take up the extra space; without any, the line as a whole is placed by its alignment
            Queue<double> gaps = SpacerGaps( line, limit, extra );
            double start = gaps.Count == 0 ? extra * line.Align : 0.0;

            foreach( UIElement child in line.Items )
            {
                double main = Main( child.DesiredSize ) + ( child is ToolbarSpacer ? gaps.Dequeue() : 0.0 );

                child.Arrange( Horizontal
                    ? new Rect( start, across, main,  line.Cross )
                    : new Rect( across, start, line.Cross, main ) );

                start += main;
            }

            across += line.Cross;
        }
        return finalSize;
    }

    // Spacers share the extra space evenly, except for a pair: that one centres the items between them in the line,
    // as far as the items beside them allow
    private Queue<double> SpacerGaps( ToolbarLine line, double total, double extra )
    {
        List<int> spacers = line.Items
            .Select( ( item, index ) => ( item, index ) ).Where( x => x.item is ToolbarSpacer ).Select( x => x.index ).ToList();

        if( spacers.Count != 2 )
            return new Queue<double>( spacers.Select( _ => extra / spacers.Count ) );

        double Length( int from, int to ) => line.Items.Skip( from ).Take( to - from ).Sum( i => Main( i.DesiredSize ) );

        double left   = Length( 0,              spacers[0]       );
        double middle = Length( spacers[0] + 1, spacers[1]       );
        double right  = Length( spacers[1] + 1, line.Items.Count );

        // Center gap!
        double middleStart = Math.Clamp( (total - middle) / 2.0, left, Math.Max( left, total - right - middle ) );

        return new Queue<double>( new[] { middleStart - left, Math.Max( 0.0, total - right - middle - middleStart ) } );
    }

    // Dragging starts as soon as the pointer travels across this threshold, so an ordinary click never counts as one
    private const double DragThreshold = 4.0;

    private UIElement?                          _pressedItem;
    private Point                               _pressPoint;
    private bool                                _dragging;
    private int                                 _insertIndex = -1;
    private InsertionAdorner?                   _adorner;

    protected override void OnPreviewMouseLeftButtonDown( System.Windows.Input.MouseButtonEventArgs e )
    {
        base.OnPreviewMouseLeftButtonDown( e );
        if( IsLocked )
            return;

        // While unlocked the children don't get the click, so they can be dragged instead
        e.Handled = true;

        Point point = e.GetPosition( this );

        UIElement? item = ItemAt( point );
        if( item is null or ToolbarSpacer )
            return;

        _pressedItem = item;
        _pressPoint  = point;

        // Whether this becomes a drag is decided once the pointer moves past the threshold
        CaptureMouse();
    }

    protected override void OnPreviewMouseMove( System.Windows.Input.MouseEventArgs e )
    {
        base.OnPreviewMouseMove( e );
        if( _pressedItem == null )
            return;

        Point point = e.GetPosition( this );

        if( !_dragging )
        {
            // Still held still, so it could be a click after all
            if( Math.Abs( point.X - _pressPoint.X ) < DragThreshold &&
                Math.Abs( point.Y - _pressPoint.Y ) < DragThreshold )
                return;

            _dragging = true;
            _pressedItem.Opacity = 0.4;

            AdornerLayer? layer = AdornerLayer.GetAdornerLayer( this );
            if( layer != null )
            {
                _adorner = new InsertionAdorner( this );
                layer.Add( _adorner );
            }
        }

        _insertIndex = FindInsertIndex( point, out Rect marker );

        // No target, no marker
        _adorner?.Show( _insertIndex < 0 ? Rect.Empty : marker );

        e.Handled = true;
    }

    protected override void OnPreviewMouseLeftButtonUp( System.Windows.Input.MouseButtonEventArgs e )
    {
        base.OnPreviewMouseLeftButtonUp( e );
        if( _pressedItem == null )
            return;

        EndDrag( commit: _dragging );
        e.Handled = true;
    }

    // Something else took the mouse away, so drop the drag rather than leaving an item stuck to the pointer
    protected override void OnLostMouseCapture( System.Windows.Input.MouseEventArgs e )
    {
        base.OnLostMouseCapture( e );
        EndDrag( commit: false );
    }

    private void EndDrag( bool commit )
    {
        UIElement? item   = _pressedItem;
        int        target = _insertIndex;

        _pressedItem = null;
        _insertIndex = -1;
        _dragging    = false;

        if( _adorner != null )
        {
            AdornerLayer.GetAdornerLayer( this )?.Remove( _adorner );
            _adorner = null;
        }

        if( item == null )
            return;
        item.Opacity = 1.0;

        if( IsMouseCaptured )
            ReleaseMouseCapture();

        if( !commit || target < 0 )
            return;

        int current = InternalChildren.IndexOf( item );

        // The target is an index before the slot freed up, so moving it down shifts everything after it by one
        if( target > current )
            target--;
        if( target == current )
            return;

        InternalChildren.RemoveAt( current );
        InternalChildren.Insert( target, item );
        OrderChanged?.Invoke( this, EventArgs.Empty );
    }

    private UIElement? ItemAt( Point p ) => InternalChildren.Cast<UIElement>().FirstOrDefault( child =>
        child.Visibility != Visibility.Collapsed && !_skipped.Contains( child ) && LayoutInformation.GetLayoutSlot( (FrameworkElement) child ).Contains( p ) );

    private int FindInsertIndex( Point p, out Rect marker )
    {
        marker = Rect.Empty;

        // The visible item nearest to the pointer decides
        UIElement? nearest = null;
        Rect       slot    = Rect.Empty;
        double     best    = double.MaxValue;

        foreach( UIElement child in InternalChildren )
        {
            if( child.Visibility == Visibility.Collapsed || _skipped.Contains( child ) )
                continue;

            Rect bounds = LayoutInformation.GetLayoutSlot( (FrameworkElement) child );
            if( bounds.Width <= 0.0 || bounds.Height <= 0.0 )
                continue;

            // Distance to the box, not to its centre, so elongated items are still easy to hit
            double dx = Math.Max( 0.0, Math.Max( bounds.Left - p.X, p.X - bounds.Right ) );
            double dy = Math.Max( 0.0, Math.Max( bounds.Top - p.Y, p.Y - bounds.Bottom ) );
            double distance = dx * dx + dy * dy;
            if( distance < best )
            {
                best = distance;
                nearest = child;
                slot = bounds;
            }
        }

        if( nearest == null )
            return -1;

        // On whichever side of the nearest item the pointer is, tells whether it goes before or after it
        bool after = Horizontal ? p.X > slot.Left + slot.Width / 2.0 : p.Y > slot.Top + slot.Height / 2.0;

        marker = Horizontal
            ? new Rect(((after ? slot.Right : slot.Left ) - 1.0), slot.Top    + 3.0, 2.0, Math.Max( 0.0, slot.Height - 6.0 ) )
            : new Rect( slot.Left + 3.0, ( after ? slot.Bottom : slot.Top     ) - 1.0, Math.Max( 0.0, slot.Width - 6.0 ), 2.0 );

        // This counts the dragged item itself, hence the adjustment down in EndDrag
        return InternalChildren.IndexOf( nearest ) + (after ? 1 : 0);
    }

    // A row or column of children. `Align` places the line within the space left over: 0 at the start, 1 at the end
    private sealed class ToolbarLine
    {
        public ToolbarLine( double align )   => Align = align;

        public double                       Align   { get; }
        public List<UIElement>              Items { get; } = [];
        public double                       Main    { get; private set; }
        public double                       Cross   { get; private set; }

        public void Add( UIElement child, double main, double cross )
        {
            Items.Add(   child );
            Main  += main;
            Cross  = Math.Max( Cross, cross );
        }

        public void TrimTrailingSeparator( HashSet<UIElement> skipped )
        {
            if( Items.Count <= 0 )
                return;

            if( Items[Items.Count - 1] is ToolbarSeparator separator )
            {
                Items.RemoveAt( Items.Count - 1 );
                Main -= separator.DesiredSize.Width + separator.DesiredSize.Height;  // One of the two is zero
                skipped.Add( separator );
            }
        }
    }

    // Marks where a dragged item would be dropped; drawn in the adorner layer so it doesn't change the panel's layout
    private sealed class InsertionAdorner : Adorner
    {
        private Rect _marker = Rect.Empty;

        public InsertionAdorner( UIElement adornedElement ) : base( adornedElement )
        {
            IsHitTestVisible = false;
        }

        public void Show( Rect marker )
        {
            _marker = marker;
            InvalidateVisual();
        }

        protected override void OnRender( DrawingContext dc )
        {
            if( !_marker.IsEmpty )
                dc.DrawRectangle( TryFindResource( "AccentBrush" ) as Brush ?? Brushes.DodgerBlue, null, _marker );
        }
    }
}

/// <summary>
/// Takes up the spare space of its line in a <see cref="ToolbarPanel"/>. Draws nothing itself
/// </summary>
public sealed class ToolbarSpacer : FrameworkElement
{
}

/// <summary>
/// Separator of two different kinds of things...
/// </summary>
public sealed class ToolbarSeparator : FrameworkElement
{
    public ToolbarSeparator()
    {
        SetResourceReference( LineBrushProperty, "DividerBrush" );
    }

    private Brush?           LineBrush => (Brush?) GetValue( LineBrushProperty );

    private bool Vertical => VisualTreeHelper.GetParent( this ) is ToolbarPanel panel && panel.Orientation == Orientation.Vertical;

    private const double Thickness = 13.0;

    // Takes its thickness along the panel's axis and nothing across it
    protected override Size MeasureOverride( Size availableSize ) => Vertical
        ? new Size( 0.0, Thickness )
        : new Size( Thickness, 0.0 );

    protected override void OnRender( DrawingContext dc )
    {
        if( RenderSize.Width <= 0.0 || RenderSize.Height <= 0.0 )
            return;
        Brush brush = LineBrush!;

        // 1 px, snapped onto a pixel boundary so it isn't blurred
        Rect line = Vertical
            ? new Rect( 6, Math.Floor(RenderSize.Height / 2.0 ), Math.Max( 0.0, RenderSize.Width - 12 ), 1 )
            : new Rect( Math.Floor(RenderSize.Width / 2.0 ), 6, 1, Math.Max( 0.0, RenderSize.Height - 12 ) );

        dc.DrawRectangle( brush, null, line );
    }

    private static readonly DependencyProperty LineBrushProperty = DependencyProperty.Register(
		nameof ( LineBrush ), typeof ( Brush ), typeof ( ToolbarSeparator ),
        new FrameworkPropertyMetadata( Brushes.LightGray, FrameworkPropertyMetadataOptions.AffectsRender ) );
}
