using System.IO;
using Windows.Graphics.Imaging;
using Windows.Media.Editing;
using Windows.Storage;

namespace Caldevel.Recording;

/// Leest de duur en losse beelden van een video, via Windows.Media zoals VideoExporter.
internal sealed class VideoFrameReader : IDisposable
{
    private readonly MediaComposition _composition = new();

    public VideoFrameReader(string path)
    {
        // Buiten de UI-thread wachten; de WinRT-aanroepen melden zich op een andere thread.
        var clip = Task.Run(async () =>
            await MediaClip.CreateFromFileAsync(await StorageFile.GetFileFromPathAsync(Path.GetFullPath(path))))
            .GetAwaiter().GetResult();
        _composition.Clips.Add(clip);
        Duration = clip.OriginalDuration;
        var video = clip.GetVideoEncodingProperties();
        Width = (int)video.Width;
        Height = (int)video.Height;
    }

    public TimeSpan Duration { get; }

    public int Width { get; }

    public int Height { get; }

    /// Het beeld op `time`, geschaald naar `width` × `height`, als BGRA-pixels.
    public async Task<VideoFrame> ReadAsync(TimeSpan time, int width, int height)
    {
        using var stream = await _composition.GetThumbnailAsync(time, width, height, VideoFramePrecision.NearestFrame);
        var decoder = await BitmapDecoder.CreateAsync(stream);
        var pixels = await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore,
            new BitmapTransform(), ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage);
        return new VideoFrame(pixels.DetachPixelData(), (int)decoder.PixelWidth, (int)decoder.PixelHeight, time);
    }

    /// Laat de clip, en daarmee het bestand, los.
    public void Dispose() => _composition.Clips.Clear();
}
