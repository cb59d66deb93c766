/*
 * Builds the context-menu commands for one history entry and carries out opening, copying and
 * showing it in Explorer. Each command's enabled state comes from whether the file is on disk now,
 * whether there is a link, and whether the entry is a snip on disk. Process launches go through
 * Run, which turns any exception into a warning dialog. Clipboard writes show a "clipboard busy"
 * message when ClipboardWriter reports failure.
 */
using Caldevel.Editor;
using Caldevel.Infrastructure;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace Caldevel.History;

/// <summary>
/// De opdrachten die bij een geschiedenis-rij horen: in beide weergaven het contextmenu van
/// elke rij, en het openen van een rij met een dubbelklik.
/// </summary>
public static class HistoryActions
{
    public static IReadOnlyList<HistoryCommand> CommandsFor(HistoryEntry entry)
    {
        // FileExists checks the disk at the moment the menu is built, so a deleted file disables
        // its commands the next time the menu opens.
        bool onDisk = entry.FileExists;
        bool link = !string.IsNullOrEmpty(entry.Url);
        bool image = onDisk && entry.Kind == HistoryKind.Snip;

        // A null item marks a separator; callers must handle nulls in the list.
        return
        [
            new("Openen", "\uE8E5", onDisk || link, () => Open(entry)),
            new("Openen in de editor", "\uE70F", image, () => App.Instance.OpenFile(entry.FilePath!)),
            new("Link openen", "\uE774", link, () => Launch(entry.Url!)),
            null, // splitter
            new("Link kopiëren", "\uE71B", link, () => Copy(entry.Url!)),
            new("Afbeelding kopiëren", "\uE8C8", image, () => CopyImage(entry.FilePath!)),
            new("Pad kopiëren", "\uE8C8", onDisk, () => Copy(entry.FilePath!)),
            new("Tonen in map", "\uE838", onDisk, () => ShowInFolder(entry.FilePath!)),
        ];
    }

    public static void Open(HistoryEntry entry)
    {
        // The local file is preferred over the link; with neither, the message shows the old path,
        // which is empty when there was none.
        if (entry.FileExists) Launch(entry.FilePath!);
        else if (!string.IsNullOrEmpty(entry.Url)) Launch(entry.Url!);
        else MessageBox.Show($"Het bestand bestaat niet meer:\n{entry.FilePath}",
            "caldevel", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    public static void OpenFolder(string folder)
    {
        // Creating the folder first means opening a folder that does not exist yet still works; it
        // does nothing if the folder already exists.
        Directory.CreateDirectory(folder);
        Launch(folder);
    }

    /// <summary>
    /// The /select switch opens the folder with the file highlighted; the quotes keep paths with
    /// spaces intact.
    /// </summary>
    private static void ShowInFolder(string path) => Run(()
        => Process.Start("explorer.exe", $"/select,\"{path}\""));

    /// <summary>
    /// Shell execute is what lets a file path or URL open in its associated application rather than
    /// being started as an executable.
    /// </summary>
    private static void Launch(string target) => Run(()
        => Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }));

    private static void Copy(string text)
    {
        if (!ClipboardWriter.SetText(text)) ClipboardBusy();
    }

    private static void CopyImage(string path)
    {
        try
        {
            // Loading can throw for an unreadable or missing file, which leads to the warning
            // below; a false result means the clipboard could not be written.
            if (!ClipboardWriter.SetImage(PixelUtil.LoadFile(path), path)) ClipboardBusy();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Kan '{Path.GetFileName(path)}' niet kopiëren.\n\n{ex.Message}",
                "caldevel", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private static void ClipboardBusy() => MessageBox.Show(
        "Kopiëren is mislukt: het klembord is bezet. Probeer het opnieuw.",
        "caldevel", MessageBoxButton.OK, MessageBoxImage.Warning);

    private static void Run(Action action)
    {
        try { action(); }
        catch (Exception ex)
        {
            MessageBox.Show($"Openen is mislukt.\n\n{ex.Message}", "caldevel",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
