/*
 * A colour trigger with a palette of clickable chips, plus a transparent chip when
 * AllowTransparent is set, and a route to the Windows Forms colour dialog. Both routes end in
 * Pick, which unchecks Toggle, stores the colour and raises ColorChanged. Setting SelectedColor
 * directly only redraws and raises nothing. UpdateSwatch redraws the trigger from the colour and
 * the outline and text flags, and runs from the constructor and from every setter.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Caldevel.Editor.Annotations;

namespace Caldevel.Editor;

/// <summary>Fluent colour trigger with a preset-palette popup and an "Eigen…" escape hatch to the full colour dialog.</summary>
public partial class ColorPickerButton : UserControl
{
    private Color _color = Colors.Red;
    private bool _allowTransparent;

    public ColorPickerButton()
    {
        InitializeComponent();
        // The chips are built before the trigger is first drawn, and UpdateSwatch then shows the
        // default red.
        BuildSwatches();
        UpdateSwatch();
    }

    public event System.Action<Color>? ColorChanged;

    /// <summary>Adds a "no colour" cell to the palette.</summary>
    public bool AllowTransparent
    {
        get => _allowTransparent;
        // Rebuilds the whole grid, so the transparent chip is added or removed at the end.
        set { _allowTransparent = value; BuildSwatches(); }
    }

    public Color SelectedColor
    {
        get => _color;
        set { _color = value; UpdateSwatch(); }
    }

    private void BuildSwatches()
    {
        // Clearing first keeps repeated rebuilds from duplicating chips.
        SwatchGrid.Children.Clear();
        // A copy, so adding Transparent never changes Palette.Swatches itself.
        List<Color> entries = new(Palette.Swatches);
        if (_allowTransparent) entries.Add(Colors.Transparent);

        foreach (var c in entries)
        {
            // A chip whose alpha is 0 shows the Checker resource instead of a solid fill.
            var chip = new Border
            {
                Width = 22,
                Height = 22,
                CornerRadius = new CornerRadius(4),
                BorderBrush = new SolidColorBrush(Color.FromArgb(40, 0, 0, 0)),
                BorderThickness = new Thickness(1),
                Background = c.A == 0 ? (Brush)FindResource("Checker") : new SolidColorBrush(c),
            };
            // The tooltip gives RGB in hex and leaves out alpha. For example, R=255, G=128, B=0
            // gives #FF8000.
            var button = new Button
            {
                Style = (Style)FindResource("FlatButton"),
                MinWidth = 0,
                MinHeight = 0,
                Padding = new Thickness(3),
                Margin = new Thickness(1),
                Content = chip,
                ToolTip = c.A == 0 ? "Geen (transparant)" : $"#{c.R:X2}{c.G:X2}{c.B:X2}",
            };
            // Each lambda captures that iteration's c, so every chip picks its own colour.
            button.Click += (_, _) => Pick(c);
            SwatchGrid.Children.Add(button);
        }
    }

    private void Pick(Color color)
    {
        Toggle.IsChecked = false;
        SelectedColor = color;
        ColorChanged?.Invoke(color);
    }

    private void MoreColors_Click(object sender, RoutedEventArgs e)
    {
        Toggle.IsChecked = false;
        // The dialog has no alpha channel, so it is seeded with the colour at full opacity. Its
        // result comes back as opaque RGB.
        using var dialog = new System.Windows.Forms.ColorDialog { FullOpen = true, AnyColor = true, Color = System.Drawing.Color.FromArgb(255, _color.R, _color.G, _color.B) };
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            Pick(Color.FromRgb(dialog.Color.R, dialog.Color.G, dialog.Color.B));
    }

    /// <summary>Outline-only variant for plain shapes (rectangle/ellipse): the swatch becomes a hollow ring in its colour.</summary>
    public bool ShowAsOutline
    {
        get => _showAsOutline;
        set { _showAsOutline = value; UpdateSwatch(); }
    }
    public bool ShowAsText
    {
        get => _showAsText;
        set { _showAsText = value; UpdateSwatch(); }
    }

    private bool _showAsOutline;
    private bool _showAsText;

    private void UpdateSwatch()
    {
        TextGlyph.Visibility = _showAsText ? Visibility.Visible : Visibility.Collapsed;

        TextBar.Background = new SolidColorBrush(_color);
        TextBar.BorderBrush = new SolidColorBrush(Color.FromArgb(50, 0, 0, 0));
        // Only near-white colours, with every channel above 230, get a 1px border. For example,
        // 240,240,240 gets one, while 230,255,255 gets none.
        TextBar.BorderThickness = new Thickness((_color.R > 230 && _color.G > 230 && _color.B > 230) ? 1 : 0);

        bool transparent = _color.A == 0;
        // The checkerboard shows behind any colour that is not fully opaque.
        CheckerBack.Visibility = transparent || _color.A < 255 ? Visibility.Visible : Visibility.Collapsed;
        Swatch.Background = transparent ? Brushes.Transparent : new SolidColorBrush(_color);
        Swatch.BorderBrush = new SolidColorBrush(Color.FromArgb(40, 0, 0, 0));
        Swatch.BorderThickness = new Thickness(transparent ? 1 : 0);
        // The hollow ring needs the outline flag and a colour whose alpha is not 0.
        OutlineHole.Visibility = _showAsOutline && !transparent ? Visibility.Visible : Visibility.Collapsed;
    }
}
