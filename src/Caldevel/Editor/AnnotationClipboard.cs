using Caldevel.Editor.Annotations;
using System;
using System.Runtime.InteropServices;
using System.Windows;

namespace Caldevel.Editor;

/// <summary>
/// Een kopie van een geselecteerd object, bewaard in het geheugen. Het klembord krijgt
/// alleen een eigen marker, zodat plakken kan zien of die kopie nog op het klembord staat.
/// </summary>
internal static class AnnotationClipboard
{
    private const string MarkerFormat = "Caldevel.Annotation";

    private static Annotation? _item;
    private static string? _token;

    public static bool Set(Annotation item)
    {
        string token = Guid.NewGuid().ToString("N");
        // The marker is written before the fields change, so a busy clipboard leaves the previous
        // copy and its token in place.
        if (!ClipboardWriter.SetMarker(MarkerFormat, token)) return false;

        _item = item.Clone();
        _token = token;
        return true;
    }

    /// <summary>Een nieuwe kopie van het laatst gekopieerde object, of <c>null</c> als er geen is.</summary>
    public static Annotation? Get()
    {
        if (_item is null) return null;

        try
        {
            // Any later copy, from this or another program, replaces the marker, so the token no
            // longer matches and nothing is pasted. Each paste gets its own clone, so pasting
            // twice never shares one instance.
            return Clipboard.GetData(MarkerFormat) is string s && s == _token ? _item.Clone() : null;
        }
        catch (ExternalException)
        {
            return null;
        }
    }
}
