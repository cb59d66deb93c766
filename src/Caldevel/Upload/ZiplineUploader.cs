/*
 * Sends one file to the configured URL as a multipart POST and returns the link found in the JSON
 * response. UploadAsync wraps the caller's stream in ProgressContent, which copies it in 80 KB
 * chunks and reports the fraction sent. It copies the configured headers and sends the request
 * through one shared HttpClient. Timeouts, network errors and non-success statuses become
 * UploadException, and ReadUrl walks UrlPath through the response body.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Caldevel.Upload;

/// <summary>
/// Its message is the text shown to the user, and the cause is kept as the inner exception.
/// </summary>
public sealed class UploadException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>
/// Uploads a file as multipart/form-data to a Zipline server, the way a
/// ShareX-compatible uploader does.
/// </summary>
public static class ZiplineUploader
{
    /// <summary>
    /// One client is shared by every upload. Its 10-minute timeout surfaces as a
    /// TaskCanceledException, which is handled below.
    /// </summary>
    private static readonly HttpClient Client = new()
    {
        Timeout = TimeSpan.FromMinutes(10),
    };

    static ZiplineUploader()
    {
        Client.DefaultRequestHeaders.UserAgent.Add(new System.Net.Http.Headers.ProductInfoHeaderValue("caldevel", "1.0"));
    }

    /// <returns>The URL the server wants shared for this file.</returns>
    public static async Task<string> UploadAsync(
        UploaderConfig config,
        Stream data,
        string fileName,
        string contentType,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (!config.IsConfigured)
            throw new UploadException("Er is nog geen uploadbestemming ingesteld (Instellingen > Uploaden).");

        using var content = new MultipartFormDataContent();
        // The stream is read from its current position onward; ProgressContent does not rewind it.
        var file = new ProgressContent(data, progress);
        file.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
        content.Add(file, config.FileFormName, fileName);

        using var request = new HttpRequestMessage(HttpMethod.Post, config.RequestUrl) { Content = content };
        // A header that neither the request nor the content accepts is dropped without an error.
        foreach (var (name, value) in config.Headers)
        {
            // Headers the uploader relies on sometimes belong to the multipart
            // content rather than the request (content-type is set above).
            if (!request.Headers.TryAddWithoutValidation(name, value))
                content.Headers.TryAddWithoutValidation(name, value);
        }

        HttpResponseMessage response;
        try
        {
            response = await Client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            throw new UploadException("De server reageert niet (time-out).", ex);
        }
        catch (HttpRequestException ex)
        {
            throw new UploadException($"Kan {config.DisplayName} niet bereiken.\n\n{ex.Message}", ex);
        }

        using (response)
        {
            // The body is read before the status is checked, so that a failed upload can report
            // the server's own error text.
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                // The error text comes from the JSON error or message field, then from a short
                // plain body, then from the reason phrase. A 401 response adds the hint to import
                // the uploader again.
                var error = ReadError(body) ?? response.ReasonPhrase ?? string.Empty;
                var hint = response.StatusCode == System.Net.HttpStatusCode.Unauthorized
                    ? "\n\nDe token is ongeldig of verlopen; importeer de uploader opnieuw."
                    : string.Empty;
                throw new UploadException($"De server weigerde de upload ({(int)response.StatusCode}): {error}{hint}");
            }

            return ReadUrl(body, config.UrlPath)
                ?? throw new UploadException($"De upload is gelukt, maar er staat geen link in het antwoord op '{config.UrlPath}'.");
        }
    }

    /// <summary>
    /// In a JSON object, "error" is checked before "message", and the first string value wins. If
    /// neither exists or the body isn't JSON, a body of 1 to 199 characters is returned trimmed; an
    /// empty or longer body gives null.
    /// </summary>
    private static string? ReadError(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                foreach (var key in new[] { "error", "message" })
                    if (doc.RootElement.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String)
                        return value.GetString();
            }
        }
        catch (JsonException)
        {
        }
        return body.Length is > 0 and < 200 ? body.Trim() : null;
    }

    /// <summary>
    /// Walks a dotted path like "files[0].url" through the JSON response.
    /// </summary>
    internal static string? ReadUrl(string body, string path)
    {
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(body);
        }
        catch (JsonException)
        {
            return null;
        }

        using (doc)
        {
            var current = doc.RootElement;

            // "files[0].url" splits into files, [0] and url. Names are matched with case. A wrong
            // value kind, a missing property or an index past the end gives null, and so does a
            // final value that is not a string.
            foreach (Match match in Regex.Matches(path, @"([^.\[\]]+)|\[(\d+)\]"))
            {
                if (match.Groups[2].Success)
                {
                    var index = int.Parse(match.Groups[2].Value);
                    if (current.ValueKind != JsonValueKind.Array || index >= current.GetArrayLength())
                        return null;
                    current = current[index];
                    continue;
                }

                if (current.ValueKind != JsonValueKind.Object || !current.TryGetProperty(match.Groups[1].Value, out var next))
                    return null;
                current = next;
            }

            return current.ValueKind == JsonValueKind.String ? current.GetString() : null;
        }
    }

    /// <summary>
    /// A request content that reports how much of the file has been read.
    /// </summary>
    private sealed class ProgressContent : HttpContent
    {
        private readonly Stream _source;
        private readonly IProgress<double>? _progress;

        public ProgressContent(Stream source, IProgress<double>? progress)
        {
            _source = source;
            _progress = progress;
        }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
            => SerializeToStreamAsync(stream, context, CancellationToken.None);

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancellationToken)
        {
            var buffer = new byte[81920];
            // The total is what remains of a seekable stream. A stream that can't seek, or an
            // empty one, gives no progress reports.
            var total = _source.CanSeek ? _source.Length - _source.Position : -1L;
            long sent = 0;
            int read;

            while ((read = await _source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                await stream.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                sent += read;
                if (total > 0)
                    _progress?.Report((double)sent / total);
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            // For a seekable stream the remaining length is reported as the content length.
            // Otherwise false is returned, and the length of the request body stays unknown.
            length = _source.CanSeek ? _source.Length - _source.Position : -1;
            return _source.CanSeek;
        }
    }
}
