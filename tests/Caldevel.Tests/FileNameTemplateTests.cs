/*
 * Exercises FileNameTemplate.Resolve, Preview and SuggestedName against a fresh temp folder per
 * test instance, which Dispose deletes. The cases cover the template codes, slash-separated
 * subfolders, the counter that skips numbers already on disk, and the fallback to the given
 * default name when the template is null or blank. They also cover the exceptions on which callers
 * fall back to the dialog.
 */
using System.IO;
using Caldevel.Infrastructure;

namespace Caldevel.Tests;

/// <summary>
/// De namen waaronder knipsels en screencasts zonder dialoog in de map uit de instellingen komen:
/// de codes van het sjabloon, submappen, het volgende vrije nummer, de standaardnaam, en een
/// onbruikbaar sjabloon of map, waarop de aanroepers terugvallen op de dialoog.
/// </summary>
public sealed class FileNameTemplateTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("caldevel-template-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void CodesGiveDateProgramNameAndRandomCharacters()
    {
        // The arguments are passed in this order: folder, template, program name, default name,
        // extension.
        var path = FileNameTemplate.Resolve(_folder, "%J-%M-%D %V %R6", "Cursor", "Knipsel", ".png");

        Assert.Equal(_folder, Path.GetDirectoryName(path));
        // "%J-%M-%D" must give today's date as yyyy-MM-dd, "%V" the program name and "%R6" six
        // lowercase letters or digits.
        Assert.Matches($@"^{DateTime.Now:yyyy-MM-dd} Cursor [a-z0-9]{{6}}\.png$", Path.GetFileName(path));
    }

    [Fact]
    public void SlashMakesSubfoldersAndNumberTakesTheNextFreeOne()
    {
        const string template = "%V/Knipsel %N3";
        var first = FileNameTemplate.Resolve(_folder, template, "Cursor", "Knipsel", ".png");
        Assert.Equal(Path.Combine(_folder, "Cursor", "Knipsel 001.png"), first);
        Assert.True(Directory.Exists(Path.Combine(_folder, "Cursor")));

        File.WriteAllText(first, string.Empty);
        // With 001 and 002 now on disk, %N3 must give 003, the next unused number padded to three
        // digits.
        File.WriteAllText(Path.Combine(_folder, "Cursor", "Knipsel 002.png"), string.Empty);
        Assert.Equal(Path.Combine(_folder, "Cursor", "Knipsel 003.png"),
            FileNameTemplate.Resolve(_folder, template, "Cursor", "Knipsel", ".png"));

        // Preview takes no folder, so it shows the first number and keeps the forward slash;
        // SuggestedName keeps only the file part without folder or extension.
        Assert.Equal("Cursor/Knipsel 001.png", FileNameTemplate.Preview(template, "Cursor", "Knipsel", ".png"));
        Assert.Equal("Knipsel 001", FileNameTemplate.SuggestedName(template, "Cursor", "Knipsel"));
    }

    [Fact]
    public void NoTemplateGivesTheDefaultName()
    {
        Assert.Equal(Path.Combine(_folder, "Knipsel 1.png"),
            FileNameTemplate.Resolve(_folder, null, "Cursor", "Knipsel 1", ".png"));
        Assert.Equal("Knipsel 1", FileNameTemplate.SuggestedName(" ", "Cursor", "Knipsel 1"));
    }

    [Theory]
    [InlineData("%X")]
    [InlineData("%V//x")]
    [InlineData("../%V")]
    public void UnusableTemplateThrowsAndTheDialogGetsTheDefaultName(string template)
    {
        // Each template must throw ArgumentException: an unknown code, an empty folder segment,
        // and a path leading out of the folder.
        Assert.Throws<ArgumentException>(() => FileNameTemplate.Resolve(_folder, template, "Cursor", "Knipsel", ".png"));
        Assert.Equal("Knipsel", FileNameTemplate.SuggestedName(template, "Cursor", "Knipsel"));
    }

    [Fact]
    public void FolderThatCannotBeMadeThrows()
    {
        var file = Path.Combine(_folder, "bestand");
        File.WriteAllText(file, string.Empty);

        // The target folder is an existing file, so it cannot be created or used, and an
        // IOException or a subtype is expected.
        Assert.ThrowsAny<IOException>(() => FileNameTemplate.Resolve(file, "%V", "Cursor", "Knipsel", ".png"));
    }
}
