using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Caldevel.Infrastructure;

/// <summary>
/// File names from the user's template: %J %M %D (the date), %V (the program's name),
/// %R6 (six random characters), %N3 (the next free number, three digits); a / makes
/// subfolders. The caller adds the extension; without a template the default name applies.
/// </summary>
internal static class FileNameTemplate
{
    private static readonly Regex Code = new(@"%(?:([JMDV])|([RN])(\d+))");

    /// <summary>
    /// The full path in <paramref name="directory"/>, its subfolders created. An unusable
    /// template, or a folder that cannot be made, throws.
    /// </summary>
    public static string Resolve(string directory, string? template, string windowName, string defaultName, string extension)
    {
        var numbered = template?.Contains("%N") == true;
        for (var number = 1; ; number++)
        {
            var path = Path.Combine(directory, Path.Combine(Segments(template, windowName, defaultName, number)) + extension);
            if (numbered && File.Exists(path))
                continue;

            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            return path;
        }
    }

    /// <summary>The file name, without folders and extension, for the save dialog.</summary>
    public static string SuggestedName(string? template, string windowName, string defaultName)
    {
        try
        {
            return Segments(template, windowName, defaultName, 1)[^1];
        }
        catch (Exception)
        {
            return defaultName;
        }
    }

    /// <summary>What the template makes, or why it cannot be used.</summary>
    public static string Preview(string? template, string windowName, string defaultName, string extension)
    {
        try
        {
            return string.Join("/", Segments(template, windowName, defaultName, 1)) + extension;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    private static string[] Segments(string? template, string windowName, string defaultName, int number)
    {
        if (string.IsNullOrWhiteSpace(template))
            return [defaultName];

        if (Code.Replace(template, string.Empty).Contains('%'))
            throw new ArgumentException($"Het sjabloon \"{template}\" bevat een onbekende code.");

        var now = DateTime.Now;
        var program = string.Concat(windowName.Split(Path.GetInvalidFileNameChars()));
        var segments = Code.Replace(template.Trim(), m => m.Groups[1].Value switch
        {
            "J" => now.ToString("yyyy"),
            "M" => now.ToString("MM"),
            "D" => now.ToString("dd"),
            "V" => program,
            _ when m.Groups[2].Value == "R" =>
                RandomNumberGenerator.GetString("abcdefghijklmnopqrstuvwxyz0123456789", int.Parse(m.Groups[3].Value)),
            _ => number.ToString("D" + m.Groups[3].Value),
        }).Split('/', '\\');

        if (segments.Any(s => string.IsNullOrWhiteSpace(s) || s is "." or ".." || s.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
            throw new ArgumentException($"Het sjabloon \"{template}\" geeft geen bruikbare bestandsnaam.");

        return segments;
    }
}
