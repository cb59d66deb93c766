using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Caldevel.Recording;

/// Maakt een geanimeerde GIF die blijft herhalen van een stuk video.
///
/// Elk beeld krijgt een eigen palet van 256 kleuren (gekozen door WPF) en wordt met een eigen
/// LZW-encoder geschreven; zo staan de herhaling (NETSCAPE2.0) en de wachttijd per beeld erin.
internal static class GifExporter
{
    public static Task ExportAsync(string source, string target, TimeSpan start, TimeSpan end, int fps, int maxWidth,
        IProgress<double>? progress, CancellationToken cancellationToken) => Task.Run(async () =>
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target))!);
        using var reader = new VideoFrameReader(source);
        var width = maxWidth > 0 && maxWidth < reader.Width ? maxWidth : reader.Width;
        var height = Math.Max(1, (int)Math.Round(reader.Height * width / (double)reader.Width));
        var count = Math.Max(1, (int)Math.Ceiling((end - start).TotalSeconds * fps));
        try
        {
            using var output = File.Create(target);
            WriteHeader(output, width, height);
            for (var i = 0; i < count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var frame = await reader.ReadAsync(start + TimeSpan.FromSeconds(i / (double)fps), width, height);
                // In honderdsten van een seconde, zo afgerond dat de fouten niet optellen.
                var delay = (int)Math.Round((i + 1) * 100.0 / fps) - (int)Math.Round(i * 100.0 / fps);
                var (indices, palette) = Quantize(frame);
                WriteFrame(output, frame.Width, frame.Height, indices, palette, delay);
                progress?.Report((i + 1) / (double)count);
            }
            output.WriteByte(0x3B);
        }
        catch
        {
            try { File.Delete(target); } catch (Exception) { }
            throw;
        }
    }, cancellationToken);

    /// Het beste palet van 256 kleuren voor dit beeld, en per pixel de index daarin.
    private static (byte[] Indices, IList<Color> Palette) Quantize(VideoFrame frame)
    {
        var bitmap = BitmapSource.Create(frame.Width, frame.Height, 96, 96, PixelFormats.Bgr32, null, frame.Pixels, frame.Width * 4);
        var palette = new BitmapPalette(bitmap, 256);
        var indices = new byte[frame.Width * frame.Height];
        new FormatConvertedBitmap(bitmap, PixelFormats.Indexed8, palette, 0).CopyPixels(indices, frame.Width, 0);
        return (indices, palette.Colors);
    }

    private static void WriteHeader(Stream output, int width, int height)
    {
        // Geen globaal palet: elk beeld heeft een eigen.
        output.Write("GIF89a"u8);
        WriteShort(output, width);
        WriteShort(output, height);
        output.Write([0, 0, 0]);
        // Herhalen, eindeloos.
        output.Write([0x21, 0xFF, 0x0B, .."NETSCAPE2.0"u8, 0x03, 0x01, 0x00, 0x00, 0x00]);
    }

    private static void WriteFrame(Stream output, int width, int height, byte[] indices, IList<Color> palette, int delay)
    {
        // Graphic Control Extension: niet wissen, wachttijd, geen transparantie.
        output.Write([0x21, 0xF9, 0x04, 0x04]);
        WriteShort(output, delay);
        output.Write([0, 0]);

        output.WriteByte(0x2C);
        WriteShort(output, 0);
        WriteShort(output, 0);
        WriteShort(output, width);
        WriteShort(output, height);
        output.WriteByte(0x87); // eigen palet van 256 kleuren
        for (var i = 0; i < 256; i++)
        {
            var color = i < palette.Count ? palette[i] : Colors.Black;
            output.Write([color.R, color.G, color.B]);
        }

        WriteLzw(output, indices);
    }

    /// De pixelindices als LZW-codes (beginnend op 9 bits, tot 12), in blokken van hoogstens 255 bytes.
    private static void WriteLzw(Stream output, byte[] indices)
    {
        const int ClearCode = 256, EndCode = 257, MaxCodes = 4096;
        var block = new byte[256]; // block[0] is de lengte
        var codes = new Dictionary<int, int>();
        int next = EndCode + 1, codeSize = 9, bits = 0, bitCount = 0;

        void Put(int value)
        {
            block[++block[0]] = (byte)value;
            if (block[0] == 255)
            {
                output.Write(block, 0, 256);
                block[0] = 0;
            }
        }

        void Emit(int code)
        {
            bits |= code << bitCount;
            for (bitCount += codeSize; bitCount >= 8; bitCount -= 8, bits >>= 8) Put(bits & 0xFF);
        }

        output.WriteByte(8);
        Emit(ClearCode);
        int prefix = indices[0];
        for (var i = 1; i < indices.Length; i++)
        {
            var key = prefix << 8 | indices[i];
            if (codes.TryGetValue(key, out var code))
            {
                prefix = code;
                continue;
            }
            Emit(prefix);
            if (next < MaxCodes)
            {
                codes[key] = next++;
                // De lezer loopt één code achter: pas bij 2^n + 1 codes een bit breder.
                if (next > 1 << codeSize) codeSize++;
            }
            else
            {
                // Tabel vol: opnieuw beginnen.
                Emit(ClearCode);
                codes.Clear();
                next = EndCode + 1;
                codeSize = 9;
            }
            prefix = indices[i];
        }
        Emit(prefix);
        Emit(EndCode);
        if (bitCount > 0) Put(bits);
        if (block[0] > 0) output.Write(block, 0, block[0] + 1);
        output.WriteByte(0);
    }

    private static void WriteShort(Stream output, int value)
    {
        output.WriteByte((byte)value);
        output.WriteByte((byte)(value >> 8));
    }
}
