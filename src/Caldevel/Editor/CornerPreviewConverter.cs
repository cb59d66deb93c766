using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Caldevel.Editor;

/// <summary>Shows a rounding preset as a single rounded corner, scaled down and capped so large presets stay within the preview.</summary>
public sealed class CornerPreviewConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Non-double values show a square corner.
        var radius = value is double d ? d : 0;
        // Rounds only the top-left corner at 70% of the preset, capped at 14: 10 gives 7, 30 gives
        // 14.
        return new CornerRadius(Math.Min(14, radius * 0.7), 0, 0, 0);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
