using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Caldevel.Update;

// Reads the published releases of caldevel from the project's Gitea server. WPF-free: the tests
// compile this file and point ReleasesUrl at a server on this machine.
public static class UpdateChecker
{
    /// <summary>
    /// Snake-case naming maps JSON keys such as tag_name, html_url and browser_download_url onto
    /// the PascalCase record parameters below.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    // The releases API of https://git.example/team/caldevel (the release page the settings open).
    public static string ReleasesUrl { get; set; } = "https://git.example/api/v1/repos/team/caldevel/releases";

    // Major.minor.build, the form release tags are written in, so both sides compare alike.
    public static Version CurrentVersion { get; } = Normalize(typeof(UpdateChecker).Assembly.GetName().Version!);

    // Shared with UpdateInstaller; declared after CurrentVersion, which its User-Agent names.
    internal static readonly HttpClient Http = CreateClient();

    // The published releases (no drafts or pre-releases), newest first.
    public static async Task<IReadOnlyList<ReleaseInfo>> GetReleasesAsync(CancellationToken cancellationToken)
    {
        List<GiteaRelease>? releases;
        try
        {
            using var response = await Http.GetAsync(ReleasesUrl, cancellationToken);
            if (!response.IsSuccessStatusCode)
                throw new UpdateException($"De updateserver gaf een fout: {(int)response.StatusCode} {response.ReasonPhrase}.");
            // A body of JSON null yields null here, which the ?? [] below turns into an empty
            // list.
            releases = await response.Content.ReadFromJsonAsync<List<GiteaRelease>>(Json, cancellationToken);
        }
        catch (HttpRequestException ex)
        {
            throw new UpdateException($"De updateserver is niet bereikbaar: {ex.Message}", ex);
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            throw new UpdateException("De updateserver antwoordt niet.", ex);
        }
        catch (JsonException ex)
        {
            throw new UpdateException("Het antwoord van de updateserver is onleesbaar.", ex);
        }

        // OfType drops the nulls that ToReleaseInfo returns for tags that are not versions.
        return (releases ?? [])
            .Where(r => !r.Draft && !r.Prerelease)
            .Select(ToReleaseInfo)
            .OfType<ReleaseInfo>()
            .OrderByDescending(r => r.Version)
            .ToList();
    }

    static ReleaseInfo? ToReleaseInfo(GiteaRelease release)
    {
        // Leading v's are trimmed, so "v1.1.0" and "V1.1.0" both parse; a tag such as "latest"
        // fails and the release is skipped.
        if (!Version.TryParse(release.TagName.TrimStart('v', 'V'), out var version))
            return null;

        // Takes the first asset whose name ends in .exe or .msi, in any case; of "bron.zip" and
        // "caldevel-setup.exe" that is the second. With none, InstallerUrl stays null and the size
        // 0.
        var installer = release.Assets?.FirstOrDefault(a =>
            a.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || a.Name.EndsWith(".msi", StringComparison.OrdinalIgnoreCase));
        return new ReleaseInfo(
            Normalize(version),
            release.TagName,
            string.IsNullOrWhiteSpace(release.Name) ? release.TagName : release.Name,
            release.PublishedAt,
            release.Body ?? "",
            release.HtmlUrl ?? "",
            installer?.BrowserDownloadUrl,
            installer?.Size ?? 0);
    }

    static Version Normalize(Version version) => new(version.Major, version.Minor, Math.Max(version.Build, 0));

    static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd($"caldevel/{CurrentVersion}");
        return client;
    }

    sealed record GiteaRelease(string TagName, string? Name, bool Draft, bool Prerelease, DateTimeOffset? PublishedAt,
        string? Body, string? HtmlUrl, List<GiteaAsset>? Assets);

    sealed record GiteaAsset(string Name, string BrowserDownloadUrl, long Size);
}
