using Caldevel.Infrastructure;
using Caldevel.Settings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Caldevel.History;

/// <summary>
/// De geschiedenis: wat er is opgenomen, blijft bewaard tot je het zelf wist. Een opname
/// met een voorbeeld krijgt een verkleind beeldje, zodat de lijst met afbeeldingen
/// niet elke regel uit de bron hoeft te halen.
/// </summary>
public static class HistoryStore
{
    /// <summary>Het grootste aantal stappen dat bewaard blijft; de oudste vallen eraf.</summary>
    private const int MaxEntries = 500;

    /// <summary>De langste zijde van het beeldje in de lijst.</summary>
    private const int ThumbnailSize = 240;

    private static readonly JsonSerializerOptions Options = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private static string FilePath => Path.Combine(SettingsStore.Folder, "history.json");
    public static string ThumbnailFolder => Path.Combine(SettingsStore.Folder, "history");

    public static event Action? Changed;

    /// <summary>
    /// Filled on first use. Every method reads and changes this same list.
    /// </summary>
    private static List<HistoryEntry>? _entries;

    public static IReadOnlyList<HistoryEntry> Entries => Load();

    public static void Add(HistoryKind kind, string? filePath, string? url,
        System.Windows.Media.Imaging.BitmapSource? preview)
    {
        var entry = new HistoryEntry { Kind = kind, FilePath = filePath, Url = url };

        if (preview is not null)
        {
            entry.Width = preview.PixelWidth;
            entry.Height = preview.PixelHeight;
            // Written before the entry is stored. If writing fails, Thumbnail stays null and the
            // entry is kept anyway.
            entry.Thumbnail = SaveThumbnail(entry.Id, preview);
        }

        var entries = Load();
        // Newest first. Trimming and Recent both depend on this order.
        entries.Insert(0, entry);

        // The oldest entries fall off the end, and their thumbnails are deleted with them.
        while (entries.Count > MaxEntries)
        {
            DeleteThumbnail(entries[^1]);
            entries.RemoveAt(entries.Count - 1);
        }

        Save();
    }

    public static void Remove(HistoryEntry entry)
    {
        // Removal is by reference. The thumbnail is only deleted when the entry was really in the
        // list.
        if (Load().Remove(entry))
        {
            DeleteThumbnail(entry);
            Save();
        }
    }

    public static void Clear()
    {
        // Thumbnails are deleted first, while the list to find them still exists.
        foreach (var entry in Load()) DeleteThumbnail(entry);
        Load().Clear();
        Save();
    }

    public static string? ThumbnailPath(HistoryEntry entry) => entry.Thumbnail is { Length: > 0 } name
        ? Path.Combine(ThumbnailFolder, name)
        : null;

    /// <summary>
    /// Het beeld van een bestand dat al op schijf staat, of <c>null</c> als het
    /// niet te lezen is.
    /// </summary>
    public static BitmapSource? PreviewOf(string file)
    {
        try { return PixelUtil.LoadFile(file); }
        catch (Exception) { return null; }
    }

    private static List<HistoryEntry> Load()
    {
        if (_entries is not null) return _entries;

        try
        {
            // A missing, unreadable or corrupt file gives an empty history, which the next Save
            // writes over the file.
            if (File.Exists(FilePath))
                _entries = JsonSerializer.Deserialize<List<HistoryEntry>>(File.ReadAllText(FilePath), Options);
        }
        catch (Exception) { }

        _entries ??= [];
        // A JSON null, as the whole file or as an element, would otherwise reach callers.
        _entries.RemoveAll(entry => entry is null);
        return _entries;
    }

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(SettingsStore.Folder);
            // Write errors are ignored. Changed is still raised, so open windows show the
            // in-memory list.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Load(), Options));
        }
        catch (Exception) { }

        Changed?.Invoke();
    }

    private static string? SaveThumbnail(string id, BitmapSource image)
    {
        try
        {
            // For example, a 1920 x 1080 preview gets scale 240 / 1920 = 0.125 and becomes 240 x
            // 135. Smaller images keep scale 1 and are not enlarged.
            double scale = Math.Min(1, (double)ThumbnailSize / Math.Max(image.PixelWidth, image.PixelHeight));
            var small = scale < 1
                ? new TransformedBitmap(image, new ScaleTransform(scale, scale))
                : image;

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(small));

            Directory.CreateDirectory(ThumbnailFolder);
            string name = id + ".png";
            using var stream = new FileStream(Path.Combine(ThumbnailFolder, name), FileMode.Create, FileAccess.Write);
            encoder.Save(stream);
            return name;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static void DeleteThumbnail(HistoryEntry entry)
    {
        // Entries without a thumbnail are skipped, and delete errors are ignored.
        if (ThumbnailPath(entry) is not string path) return;
        try { File.Delete(path); } catch (Exception) { }
    }

    /// <summary>De nieuwste stappen, voor het menu van het systeemvak.</summary>
    public static IEnumerable<HistoryEntry> Recent(int count) => Load().Take(count);
}
