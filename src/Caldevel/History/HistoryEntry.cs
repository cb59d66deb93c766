using System;
using System.IO;
using System.Text.Json.Serialization;

namespace Caldevel.History;

/// <summary>Wat het resultaat van een opname was.</summary>
public enum HistoryKind
{
    Snip,
    Mp4,
    Gif,
}

/// <summary>
/// Eén stap in de geschiedenis: een knipsel of een screencast, met het bestand dat nog op
/// schijf staat en de link als die er is.
/// </summary>
public sealed class HistoryEntry
{
    /// <summary>Unieke naam, en tegelijk de naam van het verkleinde beeldje.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Local time, as shown in the history list.
    /// </summary>
    public DateTime Time { get; set; } = DateTime.Now;

    public HistoryKind Kind { get; set; }

    /// <summary>Het bestand waar het resultaat opstond; kan in de tussentijd zijn verdwenen.</summary>
    public string? FilePath { get; set; }

    public string? Url { get; set; }

    /// <summary>De bestandsnaam van het verkleinde voorbeeld, los van de map met alles daarin.</summary>
    public string? Thumbnail { get; set; }

    public int Width { get; set; }
    public int Height { get; set; }

    /// <summary>
    /// This value and the ones below are derived, so they are not written to history.json.
    /// </summary>
    [JsonIgnore]
    public string Name => FilePath is { Length: > 0 }
        ? Path.GetFileName(FilePath)
        : Url is { Length: > 0 } url ? url[(url.TrimEnd('/').LastIndexOf('/') + 1)..] : "";

    [JsonIgnore]
    public string KindText => Kind switch
    {
        HistoryKind.Mp4 => "Screencast (MP4)",
        HistoryKind.Gif => "Screencast (GIF)",
        _ => "Knipsel",
    };

    [JsonIgnore]
    public bool FileExists => FilePath is { Length: > 0 } && File.Exists(FilePath);
}
