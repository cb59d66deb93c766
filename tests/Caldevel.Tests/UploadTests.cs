/*
 * Drives UploaderImporter and ZiplineUploader against an HttpListener on a free loopback port that
 * acts as a Zipline server. It reads one multipart request, checks the authorization header, the
 * form field and file name, and the PNG bytes, then answers with a JSON file list or an error.
 * ServeOnceAsync returns what it found wrong, so a null result means the request was as expected.
 * Configs come from an .sxcu text built around the listener's URL, from that text saved as a file,
 * or from a curl shell script.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Caldevel.Upload;

namespace Caldevel.Tests;

/// <summary>
/// De uploadtaak: een Zipline-uploader importeren en een PNG naar een server op 127.0.0.1 sturen die
/// het formulierveld, de bestandsnaam en de token controleert en antwoordt zoals Zipline.
/// </summary>
public sealed class UploadTests : IDisposable
{
    private const string Token = "zipline-token-123";
    /// <summary>
    /// The PNG signature followed by four payload bytes; the signature's 0x89 byte lies outside
    /// ASCII, so the server side needs an encoding that maps each byte to one character.
    /// </summary>
    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3, 4];

    private readonly HttpListener _listener = new();
    private readonly string _folder = Directory.CreateTempSubdirectory("caldevel-upload-").FullName;
    private readonly int _port;

    public UploadTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{_port}/");
        _listener.Start();
    }

    private string UploadUrl => $"http://127.0.0.1:{_port}/api/upload";

    /// <summary>
    /// With $$, single braces stay literal JSON and only the double-braced values are filled in, so
    /// "{json:files[0].url}" reaches the importer as text. The body parameter lets a test swap the
    /// request body type.
    /// </summary>
    private string Sxcu(string body = "MultipartFormData") => $$"""
        {
          "Version": "17.0.0",
          "Name": "Zipline - testserver",
          "DestinationType": "ImageUploader, TextUploader, FileUploader",
          "RequestMethod": "POST",
          "RequestURL": "{{UploadUrl}}",
          "Headers": { "authorization": "{{Token}}", "x-zipline-format": "random" },
          "URL": "{json:files[0].url}",
          "Body": "{{body}}",
          "FileFormName": "file"
        }
        """;

    /// <summary>Beantwoordt één verzoek; geeft de fout terug die de server in het verzoek zag.</summary>
    private async Task<string?> ServeOnceAsync(int status = 200)
    {
        var context = await _listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(20));
        string body;
        // Latin1 maps each byte to exactly one character, so the binary PNG bytes survive in the
        // string and can be found with Contains.
        using (var reader = new StreamReader(context.Request.InputStream, Encoding.Latin1))
            body = await reader.ReadToEndAsync();

        string? fault = null;
        if (context.Request.Headers["authorization"] != Token)
            fault = "authorization: " + context.Request.Headers["authorization"];
        else if (!Regex.IsMatch(body, "Content-Disposition: form-data; name=\"?file\"?; filename=\"?snip.png\"?"))
            fault = "formulierveld of bestandsnaam ontbreekt";
        else if (!body.Contains(Encoding.Latin1.GetString(Png)))
            fault = "de PNG ontbreekt";

        context.Response.StatusCode = status;
        // A 200 reply has the shape whose files[0].url the config's URL template reads; any other
        // status gets an error body.
        var answer = status == 200
            ? $$"""{"files":[{"id":"abc","type":"image/png","url":"http://127.0.0.1:{{_port}}/u/abc.png"}]}"""
            : """{"error":"Unauthorized"}""";
        var bytes = Encoding.UTF8.GetBytes(answer);
        context.Response.ContentType = "application/json";
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
        return fault;
    }

    private static Task<string> UploadAsync(UploaderConfig config)
        => ZiplineUploader.UploadAsync(config, new MemoryStream(Png), "snip.png", "image/png");

    /// <summary>
    /// Keeps every reported value in order, so a test can read the last one.
    /// </summary>
    private sealed class ProgressLog : List<double>, IProgress<double>
    {
        public void Report(double value) => Add(value);
    }

    [Fact]
    public async Task ImportedSxcuUploadsPngAndReturnsTheLinkFromTheAnswer()
    {
        var path = Path.Combine(_folder, "zipline.sxcu");
        File.WriteAllText(path, Sxcu());
        var config = UploaderImporter.FromFile(path);

        var server = ServeOnceAsync();
        var link = await UploadAsync(config);

        Assert.Null(await server);
        Assert.Equal($"http://127.0.0.1:{_port}/u/abc.png", link);
    }

    [Fact]
    public async Task ProgressOfAStreamReadFromMidwayEndsAtOne()
    {
        var config = UploaderImporter.FromSxcu(Sxcu());
        // Position 4 skips the "skip" prefix, so only the 12 PNG bytes are sent; counted against
        // the whole 16-byte length, progress would stop at 0.75 instead of 1.0.
        var data = new MemoryStream([.. "skip"u8, .. Png]) { Position = 4 };
        var progress = new ProgressLog();

        var server = ServeOnceAsync();
        await ZiplineUploader.UploadAsync(config, data, "snip.png", "image/png", progress);

        Assert.Null(await server);
        Assert.Equal(1.0, progress.Last());
    }

    [Fact]
    public void ShellScriptUploaderImportsToTheSameConfig()
    {
        // The script carries the same URL, token and x-zipline-format header as the sxcu, the form
        // field "file", and jq's .files[0].url as the link path.
        var script = $"""
            #!/bin/bash
            TOKEN="{Token}"
            URL='{UploadUrl}'
            curl -H "authorization: $TOKEN" -H 'x-zipline-format: random' "$URL" \
                -F "file=@$1;type=$(file --mime-type -b "$1")" -H "Content-Type: multipart/form-data" | jq -r '.files[0].url' | xclip -selection clipboard
            """;
        var path = Path.Combine(_folder, "zipline.sh");
        File.WriteAllText(path, script);

        var fromScript = UploaderImporter.FromFile(path);
        var fromSxcu = UploaderImporter.FromSxcu(Sxcu());

        Assert.Equal(fromSxcu.RequestUrl, fromScript.RequestUrl);
        Assert.Equal(fromSxcu.FileFormName, fromScript.FileFormName);
        Assert.Equal(fromSxcu.UrlPath, fromScript.UrlPath);
        // Headers are sorted by key before comparing, so the order in which each importer
        // collected them does not matter.
        Assert.Equal(fromSxcu.Headers.OrderBy(h => h.Key), fromScript.Headers.OrderBy(h => h.Key));
    }

    [Fact]
    public async Task RefusedUploadEndsInUploadExceptionWithTheTokenHint()
    {
        var config = UploaderImporter.FromSxcu(Sxcu());

        // The server answers 401 with an error body, which the upload must turn into
        // UploadException.
        var server = ServeOnceAsync(401);
        var error = await Assert.ThrowsAsync<UploadException>(() => UploadAsync(config));
        await server;

        Assert.Contains("401", error.Message);
        // The message must name the status code and mention the token.
        Assert.Contains("token", error.Message);
    }

    [Fact]
    public void SxcuThatIsNotAFileUploaderIsRefused()
    {
        // A body of "JSON" instead of "MultipartFormData" means no file upload, and the import
        // refuses it with a message containing "geen bestanden".
        var error = Assert.Throws<InvalidDataException>(() => UploaderImporter.FromSxcu(Sxcu("JSON")));
        Assert.Contains("geen bestanden", error.Message);
    }

    public void Dispose()
    {
        _listener.Close();
        // The recursive delete also removes the .sxcu and .sh files that the tests saved.
        Directory.Delete(_folder, true);
    }
}
