/*
 * Immutable record with value equality that bundles release metadata; only Date and InstallerUrl
 * may be null.
 */
using System;

namespace Caldevel.Update;

public sealed record ReleaseInfo(
    Version Version,
    string Tag,
    string Title,
    DateTimeOffset? Date,
    string Body,
    string HtmlUrl,
    string? InstallerUrl,
    long InstallerSize);
