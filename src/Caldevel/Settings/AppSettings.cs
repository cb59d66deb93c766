using System.Windows.Controls;
using Caldevel.Editor;
using Caldevel.Recording;
using Caldevel.Upload;

namespace Caldevel.Settings;

/// <summary>
/// Everything caldevel remembers between runs. A new instance holds the defaults.
/// </summary>
public sealed class AppSettings
{
    // Hotkeys, in HotkeyGesture.ToString form; empty means none.
    public string SnipHotkey { get; set; } = "PrintScreen";
    public string WindowHotkey { get; set; } = "Alt+PrintScreen";
    public string RecordHotkey { get; set; } = string.Empty;
    public string GifHotkey { get; set; } = string.Empty;
    public string ClipboardHotkey { get; set; } = string.Empty;

    // Capturing and picking up screenshots.
    public CaptureAction Action { get; set; } = CaptureAction.Notify;
    public int CaptureDelaySeconds { get; set; }
    public bool ShowMagnifier { get; set; } = true;
    public bool WatchClipboard { get; set; } = true;
    public bool OnlyFromSnippingTool { get; set; } = true;
    public bool WatchScreenshotsFolder { get; set; } = true;

    public ColorMode ColorMode { get; set; } = ColorMode.System;
    public bool CheckForUpdates { get; set; } = true;

    // Saving: fixed folders (null asks every time), the folders last chosen in the dialog,
    // and the file name templates (null is the default name).
    public string? SnipSaveFolder { get; set; }
    public string? LastSaveFolder { get; set; }
    public string? VideoSaveFolder { get; set; }
    public string? LastVideoFolder { get; set; }
    public string? SnipFileNameTemplate { get; set; }
    public string? VideoFileNameTemplate { get; set; }
    public SaveButtonChoice SaveButton { get; set; } = SaveButtonChoice.SaveOnly;

    public UploaderConfig? Uploader { get; set; }

    // Editor state.
    public EditorLayout EditorLayout { get; set; } = EditorLayout.Split;
    public Dock ToolbarPosition { get; set; } = Dock.Top;
    public bool ToolbarLocked { get; set; } = true;
    public List<string> ToolbarOrder { get; set; } = new();
    public List<string> SplitToolbarOrder { get; set; } = new();
    public List<string> ToolbarHidden { get; set; } = new();
    public ToolKind LastTool { get; set; } = ToolKind.Rectangle;
    public Dictionary<ToolKind, StyleSet> ToolStyles { get; set; } = new();
    public bool StraightHighlight { get; set; }
    public List<string> RecentEmoji { get; set; } = new();

    // Recording.
    public bool RecordSystemAudio { get; set; } = true;
    public bool RecordMicrophone { get; set; }
    public bool RecordShowCursor { get; set; } = true;
    public bool RecordHighlightClicks { get; set; }
    public int RecordFps { get; set; } = 30;
    public int GifFps { get; set; } = 10;
    public int GifMaxWidth { get; set; } = 800;
    public ScreencastFormat LastScreencastFormat { get; set; } = ScreencastFormat.Mp4;

    /// <summary>The tool's own style, seeded from its default the first time; changes stick.</summary>
    public StyleSet StyleFor(ToolKind tool)
    {
        if (!ToolStyles.TryGetValue(tool, out var style))
            ToolStyles[tool] = style = StyleSet.DefaultFor(tool);
        return style;
    }
}

public enum ColorMode
{
    Light,
    Dark,
    System,
}

public enum SaveButtonChoice
{
    SaveOnly,
    SaveAndCopy,
}

/// <summary>What happens with a screenshot that caldevel picks up.</summary>
public enum CaptureAction
{
    Notify,
    OpenEditor,
    Nothing,
}
