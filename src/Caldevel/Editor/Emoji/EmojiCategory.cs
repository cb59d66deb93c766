/*
 * Immutable record grouping a category's Id, Title and IconEmoji strings, compared by value.
 */
namespace Caldevel.Editor.Emoji;

public sealed record EmojiCategory( string Id, string Title, string IconEmoji );
