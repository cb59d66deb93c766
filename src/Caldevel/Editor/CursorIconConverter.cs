/*
 * Maps a bound CursorKind to its geometry from CursorGeometries. Any other value, including null,
 * falls back to Arrow, and ConvertBack throws.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Caldevel.Editor.Annotations;

namespace Caldevel.Editor;

public sealed class CursorIconConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture) => CursorGeometries.For(value is CursorKind k ? k : CursorKind.Arrow);

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
