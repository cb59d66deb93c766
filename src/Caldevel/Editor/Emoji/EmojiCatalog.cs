/*
 * Static emoji catalog backed by a sprite sheet PNG and a JSON metadata file in the application
 * resources. Both are loaded lazily, and Preload can start them on a worker thread. Lookups map
 * unified codes to entries and crop 64-pixel cells from the sheet, caching them by sheet position.
 * Search filters entries by keyword prefixes and ranks them by the first word.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Caldevel.Editor.Emoji;

public static class EmojiCatalog
{
    public static readonly IReadOnlyList<EmojiCategory> Categories = new[]
    {
        new EmojiCategory("Smileys & Emotion", "Smileys en emotie", "1f600"),
        new EmojiCategory("People & Body", "Mensen", "1f44b"),
        new EmojiCategory("Animals & Nature", "Dieren en natuur", "1f43b"),
        new EmojiCategory("Food & Drink", "Eten en drinken", "1f354"),
        new EmojiCategory("Activities", "Activiteiten", "26bd"),
        new EmojiCategory("Travel & Places", "Reizen en plaatsen", "1f697"),
        new EmojiCategory("Objects", "Objecten", "1f4a1"),
        new EmojiCategory("Symbols", "Symbolen", "2764-fe0f"),
        new EmojiCategory("Flags", "Vlaggen", "1f3c1"),
    };

    private const int CellSize = 64;
    /// <summary>
    /// Cells sit 66 pixels apart with a 1-pixel border on each side. The crop for cell (2,3)
    /// therefore starts at (133,199) and is 64×64.
    /// </summary>
    private const int CellStride = 66;
    private const string AssetRoot = "pack://application:,,,/Assets/Emoji/";

    /// <summary>
    /// Lazy&lt;T&gt; built from a factory uses thread-safe initialization, so Preload and a first
    /// lookup on the UI thread share a single load.
    /// </summary>
    private static readonly Lazy<BitmapSource> SheetLoader = new(LoadSheet);
    private static readonly Lazy<Data> DataLoader = new(LoadData);
    /// <summary>
    /// Keying by sheet position lets every entry or skin variant that points at the same cell reuse
    /// one frozen crop.
    /// </summary>
    private static readonly ConcurrentDictionary<(int X, int Y), ImageSource> Cells = new();
    private static readonly ImageSource Placeholder = CreatePlaceholder();

    public static IReadOnlyList<EmojiInfo> All => DataLoader.Value.All;

    /// <summary>Starts decoding sheet and data off the UI thread.</summary>
    public static void Preload() => Task.Run(() => { _ = SheetLoader.Value; _ = DataLoader.Value; });

    public static EmojiInfo? Find(string unified) => DataLoader.Value.ByUnified.GetValueOrDefault(unified);

    /// <summary>
    /// An unknown code falls back to the "1f44d" entry. Only when that entry is also absent is the
    /// grey placeholder returned.
    /// </summary>
    public static ImageSource Get(string unified, SkinTone tone) => (Find(unified) ?? Find("1f44d")) is { } info
        ? Get(info, tone)
        : Placeholder;

    public static ImageSource Get(EmojiInfo info, SkinTone tone)
    {
        // A skin tone is used only when it is not None and the entry lists that tone; otherwise
        // the base cell is used.
        var (x, y) = tone != SkinTone.None && info.Skins is not null && info.Skins.TryGetValue(tone, out var skin)
            ? (skin.X, skin.Y)
            : (info.SheetX, info.SheetY);
        return Cells.GetOrAdd((x, y), key =>
        {
            var crop = new CroppedBitmap(SheetLoader.Value,
                new Int32Rect(key.X * CellStride + 1, key.Y * CellStride + 1, CellSize, CellSize));
            crop.Freeze();
            return crop;
        });
    }

    /// <summary>Unicode text for the glyph, for pasting back into the document.</summary>
    public static string ToText(EmojiInfo info, SkinTone tone)
    {
        // Each hyphen-separated hex code point becomes UTF-16 text. "2764-fe0f", for example,
        // gives U+2764 followed by U+FE0F.
        var unified = tone != SkinTone.None && info.Skins is not null && info.Skins.TryGetValue(tone, out var skin)
            ? skin.Unified
            : info.Unified;
        var pieces = unified.Split('-').Select(cp => char.ConvertFromUtf32(Convert.ToInt32(cp, 16)));
        return string.Concat(pieces);
    }

    /// <summary>Prefix search applied word by word.</summary>
    public static IReadOnlyList<EmojiInfo> Search(string query)
    {
        // An empty or blank query returns an empty list rather than every emoji.
        var words = query.Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            return Array.Empty<EmojiInfo>();
        }
        var first = words[0];
        // Every word must start some keyword. Only the first word decides the rank, and OrderBy is
        // stable, so equal ranks keep catalog order.
        return All.Where(e => words.All(w => HasWordStartingWith(e, w)))
            .Select(e => (Info: e, Rank: Rank(e, first)))
            .OrderBy(r => r.Rank)
            .Select(r => r.Info)
            .ToList();
    }

    /// <summary>Keywords are "|word|word|"; both the start of the string and the separator count as word boundaries.</summary>
    private static bool HasWordStartingWith(EmojiInfo e, string word) =>
        e.Keywords.Contains('|' + word, StringComparison.Ordinal) ||
        e.Keywords.Contains(' ' + word, StringComparison.Ordinal);

    private static int Rank(EmojiInfo e, string word)
    {
        // Rank 0 means the short name or name starts with the word. Rank 1 means the word is a
        // whole keyword, and rank 2 means any other prefix match.
        if (e.ShortName.StartsWith(word, StringComparison.OrdinalIgnoreCase) ||
            e.Name.StartsWith(word, StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }
        return e.Keywords.Contains('|' + word + '|', StringComparison.Ordinal) ? 1 : 2;
    }

    private static ImageSource CreatePlaceholder()
    {
        var placeholder = new DrawingImage(new GeometryDrawing(
            Brushes.LightGray, null,
            new RectangleGeometry(new System.Windows.Rect(0, 0, CellSize, CellSize))));
        placeholder.Freeze();
        return placeholder;
    }

    private static BitmapSource LoadSheet()
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.UriSource = new Uri(AssetRoot + "twemoji-64.png");
        // OnLoad reads the whole file during EndInit, and IgnoreImageCache skips WPF's shared
        // image cache. Freezing lets a sheet loaded by Preload on a worker thread be used on the
        // UI thread.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
        image.EndInit();
        image.Freeze();
        return image;
    }

    private static Data LoadData()
    {
        var all = new List<EmojiInfo>();
        var byUnified = new Dictionary<string, EmojiInfo>(StringComparer.OrdinalIgnoreCase);
        // Each array item needs the properties u, c, x, y, s, n and k; a missing one throws. The
        // optional t maps tone numbers to [unified, x, y].
        using var stream = Application.GetResourceStream(new Uri(AssetRoot + "emoji.json")).Stream;
        using var document = JsonDocument.Parse(stream);
        foreach (var item in document.RootElement.EnumerateArray())
        {
            Dictionary<SkinTone, (string Unified, int X, int Y)>? skins = null;
            if (item.TryGetProperty("t", out var tones))
            {
                skins = new Dictionary<SkinTone, (string, int, int)>();
                foreach (var tone in tones.EnumerateObject())
                {
                    skins[(SkinTone)int.Parse(tone.Name)] =
                        (tone.Value[0].GetString()!, tone.Value[1].GetInt32(), tone.Value[2].GetInt32());
                }
            }
            var info = new EmojiInfo
            {
                Unified = item.GetProperty("u").GetString()!,
                Category = item.GetProperty("c").GetString()!,
                SheetX = item.GetProperty("x").GetInt32(),
                SheetY = item.GetProperty("y").GetInt32(),
                ShortName = item.GetProperty("s").GetString()!,
                Name = item.GetProperty("n").GetString()!,
                Keywords = "|" + item.GetProperty("k").GetString()!,
                Skins = skins,
            };
            all.Add(info);
            // A repeated unified code overwrites the lookup entry, but both items stay in All.
            byUnified[info.Unified] = info;
        }
        return new Data(all, byUnified);
    }

    private sealed record Data(IReadOnlyList<EmojiInfo> All, IReadOnlyDictionary<string, EmojiInfo> ByUnified);
}
