using System.Collections.Generic;
using System.Text.Json.Serialization;
using Caldevel.Settings;

namespace Caldevel.Upload;

/// <summary>
/// Everything needed to upload a file to a ShareX-compatible uploader, read
/// notably from a <c>.sxcu</c> file that the Zipline user downloads from their
/// panel. It contains the token, so it is stored (encrypted) with the settings
/// and never written through as-is.
/// </summary>
public sealed class UploaderConfig
{
    /// <summary>A destination is configured when the request is an absolute URL.</summary>
    [JsonIgnore]
    public bool IsConfigured => Uri.TryCreate(RequestUrl, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);

    /// <summary>The host name, shown in the settings instead of the full URL.</summary>
    [JsonIgnore]
    public string DisplayName => Uri.TryCreate(RequestUrl, UriKind.Absolute, out var uri)
        ? uri.Authority
        : RequestUrl;

    /// <summary>
    /// Set by the importers from the .sxcu "Name" field; when that is missing or empty, and always
    /// for shell scripts, it is the host shown by DisplayName.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>The full upload URL, e.g. ".../api/upload/".</summary>
    public string RequestUrl { get; set; } = string.Empty;

    /// <summary>
    /// HTTP headers for the request, e.g. "authorization" carrying the
    /// ziplineV4 token. Values are encrypted.
    /// </summary>
    [JsonConverter(typeof(SettingsStore.ProtectedHeadersConverter))]
    public Dictionary<string, string> Headers { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The form field the file is sent as, usually "file".</summary>
    public string FileFormName { get; set; } = "file";

    /// <summary>
    /// Where the link is in the JSON response, as a dotted path with bracketed
    /// indexes, e.g. "files[0].url".
    /// </summary>
    public string UrlPath { get; set; } = "files[0].url";
}
