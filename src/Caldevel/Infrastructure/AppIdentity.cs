namespace Caldevel.Infrastructure;

/// <summary>
/// The names the application goes by.
/// </summary>
internal static class AppIdentity
{
    /// <summary>
    /// Two spellings of one name: Key is capitalised, DisplayName is all lower case.
    /// </summary>
    public const string Key = "Caldevel";
    public const string DisplayName = "caldevel";

    public static bool IsTest { get; } = false;

}
