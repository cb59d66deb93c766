/*
 * Copies or trims an MP4 into a target path, creating its folder first. A range within 50 ms of
 * both ends is copied byte for byte. Otherwise the clip is trimmed and re-rendered through a
 * Windows media composition that uses the source's own encoding profile. Progress reaches the
 * caller as 0..1. If rendering fails or is cancelled, the partial target is deleted and the error
 * rethrown.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Windows.Media.Editing;
using Windows.Media.Transcoding;
using Windows.Storage;

namespace Caldevel.Recording;

internal static class VideoExporter
{
    public static async Task TrimMp4Async(string source, string target, TimeSpan start, TimeSpan end, TimeSpan duration, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        var parent = Path.GetDirectoryName(Path.GetFullPath(target));

        Directory.CreateDirectory(parent!);

        if (start <= TimeSpan.FromMilliseconds(50) && end >= duration - TimeSpan.FromMilliseconds(50))
        {
            await Task.Run(() => File.Copy(source, target, overwrite: true), cancellationToken);
            progress?.Report(1);
            return;
        }

        var sourceFile = await StorageFile.GetFileFromPathAsync(source);
        var clip = await MediaClip.CreateFromFileAsync(sourceFile);
        clip.TrimTimeFromStart = start;
        // TrimTimeFromEnd counts back from the end, so a 60 s original with an end of 45 s trims
        // 15 s.
        clip.TrimTimeFromEnd = clip.OriginalDuration > end ? clip.OriginalDuration - end : TimeSpan.Zero;

        var composition = new MediaComposition();
        composition.Clips.Add(clip);

        var profile = await Windows.Media.MediaProperties.MediaEncodingProfile.CreateFromFileAsync(sourceFile);
        var video = profile.Video;
        if (video is not null)
        {
            // A 1920×1080 frame gives 6,220,800 bps, capped at 20 Mbps, and the source bitrate is
            // only ever raised.
            var targetBitrate = (uint)Math.Min(20_000_000L, video.Width * video.Height * 3L);
            video.Bitrate = Math.Max(video.Bitrate, targetBitrate);
        }

        var folder = await StorageFolder.GetFolderFromPathAsync(parent);
        var outputFile = await folder.CreateFileAsync(Path.GetFileName(target), CreationCollisionOption.ReplaceExisting);
        // Rendering reports percent, which is scaled here to 0..1.
        var progressReporter = new Progress<double>(value => progress?.Report(value / 100.0));

        try
        {
            var result = await composition.RenderToFileAsync(outputFile, MediaTrimmingPreference.Precise, profile)
                .AsTask(cancellationToken, progressReporter);
            if (result != TranscodeFailureReason.None)
            {
                throw new InvalidOperationException($"Windows kon de video niet opslaan ({result}).");
            }
        }
        catch
        {
            // Delete errors are swallowed so that the original failure propagates.
            try { File.Delete(target); } catch { }
            throw;
        }
    }
}
