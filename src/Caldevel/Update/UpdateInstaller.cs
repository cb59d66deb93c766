/*
 * Streams a release's installer into the temp folder through UpdateChecker's shared HttpClient,
 * reporting progress per chunk. It then compares the byte count with the size the release listed
 * before handing back the path, which Start opens through the shell. Server errors and timeouts
 * become UpdateException as in UpdateChecker.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Caldevel.Update;

// Fetches a release's installer into the temp folder and starts it.
public static class UpdateInstaller
{
    // Downloads the installer of `release`, reporting 0..1; returns the file's path.
    public static async Task<string> DownloadAsync(ReleaseInfo release, IProgress<double> progress, CancellationToken cancellationToken)
    {
        var url = release.InstallerUrl ?? throw new UpdateException($"Versie {release.Version} heeft geen installer.");
        // The last segment of the URL path names the file, so ".../d/caldevel-setup.exe" lands in
        // the temp folder as caldevel-setup.exe; File.Create below overwrites a file already
        // there.
        var path = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(url).LocalPath));
        long written = 0;
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the loop below reads the
            // body in chunks and can report progress as it goes.
            using var response = await UpdateChecker.Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (!response.IsSuccessStatusCode)
                throw new UpdateException($"De updateserver gaf een fout: {(int)response.StatusCode} {response.ReasonPhrase}.");

            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using var target = File.Create(path);
            var buffer = new byte[81920];
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                written += read;
                // Reports the fraction of the listed size, capped at 1; for example, 81920 of
                // 163840 bytes reports 0.5. With a size of 0 it stays 0.
                progress.Report(release.InstallerSize > 0 ? Math.Min(1, (double)written / release.InstallerSize) : 0);
            }
        }
        catch (HttpRequestException ex)
        {
            throw new UpdateException($"De updateserver is niet bereikbaar: {ex.Message}", ex);
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            throw new UpdateException("De updateserver antwoordt niet.", ex);
        }

        // The using blocks have closed the file by this point, so an incomplete download can be
        // deleted here.
        if (written != release.InstallerSize)
        {
            File.Delete(path);
            throw new UpdateException($"De download is onvolledig ({written} van {release.InstallerSize} bytes).");
        }

        return path;
    }

    /// <summary>
    /// UseShellExecute opens the file by its type, so an .msi goes through its associated handler
    /// rather than being started as an executable.
    /// </summary>
    public static void Start(string installerPath) =>
        Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true });
}
