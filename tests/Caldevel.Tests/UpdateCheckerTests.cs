/*
 * Runs UpdateChecker against an HttpListener on a free loopback port, with each test serving one
 * canned reply while GetReleasesAsync runs. One test feeds a list mixing an old release, a newer
 * one with two assets, a draft and a prerelease, and checks filtering, order and field mapping.
 * The other checks that a 500 status and a non-JSON body both end in UpdateException. ReleasesUrl
 * is static, so each instance points it at its own port.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Caldevel.Update;

namespace Caldevel.Tests;

/// <summary>
/// De updatecheck: releases van een Gitea-achtige server op 127.0.0.1 lezen, en fouten van die server.
/// </summary>
public sealed class UpdateCheckerTests : IDisposable
{
    private readonly HttpListener _listener = new();

    public UpdateCheckerTests()
    {
        // Binding to port 0 makes the system choose a free port, which is read and released so
        // HttpListener can claim it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        UpdateChecker.ReleasesUrl = $"http://127.0.0.1:{port}/api/v1/repos/team/caldevel/releases";
    }

    /// <summary>Beantwoordt één verzoek met <paramref name="status"/> en <paramref name="body"/>.</summary>
    private async Task ServeOnceAsync(int status, string body)
    {
        // WaitAsync bounds the wait, so a request that never arrives fails the test after 20
        // seconds instead of hanging it.
        var context = await _listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(20));
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
        context.Response.Close();
    }

    [Fact]
    public async Task ReleasesAreReadNewestFirstWithoutDraftsOrPrereleases()
    {
        // The server task starts before the call, so the listener is already waiting when the
        // request comes in.
        var server = ServeOnceAsync(200, """
            [
              {"tag_name":"v1.1.0","name":"","draft":false,"prerelease":false,"published_at":"2026-03-01T10:00:00Z",
               "body":"Oud","html_url":"https://git.example/team/caldevel/releases/tag/v1.1.0","assets":[]},
              {"tag_name":"v2.0.0","name":"Grote update","draft":false,"prerelease":false,"published_at":"2026-05-02T08:30:00Z",
               "body":"- Nieuw: GIF","html_url":"https://git.example/team/caldevel/releases/tag/v2.0.0",
               "assets":[{"name":"bron.zip","browser_download_url":"https://git.example/d/bron.zip","size":9},
                         {"name":"caldevel-setup.exe","browser_download_url":"https://git.example/d/caldevel-setup.exe","size":1234}]},
              {"tag_name":"v3.0.0","name":"Concept","draft":true,"prerelease":false,"assets":[]},
              {"tag_name":"v2.1.0","name":"Proef","draft":false,"prerelease":true,"assets":[]}
            ]
            """);

        var releases = await UpdateChecker.GetReleasesAsync(CancellationToken.None);
        await server;

        // The draft v3.0.0 and the prerelease v2.1.0 are gone, and 2.0.0 sorts ahead of 1.1.0
        // although it was listed second.
        Assert.Equal([new Version(2, 0, 0), new Version(1, 1, 0)], releases.Select(r => r.Version));
        var newest = releases[0];
        Assert.Equal(("v2.0.0", "Grote update", "- Nieuw: GIF"), (newest.Tag, newest.Title, newest.Body));
        Assert.Equal(new DateTimeOffset(2026, 5, 2, 8, 30, 0, TimeSpan.Zero), newest.Date);
        // Of bron.zip and caldevel-setup.exe, only the .exe is taken as the installer, with its
        // listed size.
        Assert.Equal(("https://git.example/d/caldevel-setup.exe", 1234L), (newest.InstallerUrl, newest.InstallerSize));
        // The empty name falls back to the tag, and the empty asset list leaves no installer URL.
        Assert.Equal(("v1.1.0", null), (releases[1].Title, releases[1].InstallerUrl));
    }

    [Theory]
    [InlineData(500, """{"message":"intern"}""")]
    [InlineData(200, "<html>onderhoud</html>")]
    public async Task ServerErrorOrUnreadableAnswerThrowsUpdateException(int status, string body)
    {
        var server = ServeOnceAsync(status, body);

        // The 500 fails the status check; the HTML body sent with 200 fails JSON parsing.
        await Assert.ThrowsAsync<UpdateException>(() => UpdateChecker.GetReleasesAsync(CancellationToken.None));
        await server;
    }

    public void Dispose() => _listener.Close();
}
