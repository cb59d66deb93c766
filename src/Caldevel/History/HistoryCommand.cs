namespace Caldevel.History;

/// <summary>
/// Een actie voor een geschiedenisitem: label, optioneel pictogram,
/// of ze beschikbaar is en wat ze uitvoert.
/// </summary>
public sealed record HistoryCommand(string Label, string? Glyph, bool Enabled, Action Run);
