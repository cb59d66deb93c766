using System.Collections.Generic;

namespace Caldevel.Editor.Emoji;

/// <summary>
/// An emoji with its position on the sprite sheet; <see cref="Skins"/> holds a variant per <see cref="SkinTone"/>
/// </summary>
public sealed class EmojiInfo
{
	public required string   Unified     { get; init; }
	public required string   Name        { get; init; }
	public required string   ShortName   { get; init; }
	public required string   Category    { get; init; }
	public required string   Keywords    { get; init; }
	public required int      SheetX      { get; init; }
	public required int      SheetY      { get; init; }


	// Null when the emoji has no skin tone variants
	public IReadOnlyDictionary<SkinTone,(string Unified, int X, int Y)>? Skins { get; init; }
	public bool HasSkinTones => Skins != null;
}
