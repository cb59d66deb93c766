namespace Caldevel.Editor;

/// <summary>The editor's tools; the toolbar's RadioButton Tags parse by name.</summary>
public enum ToolKind
{
    Select,
    Rectangle,
    Ellipse,
    Line,
    Arrow,
    Text,
    Step,
    Cursor,
    Emoji,
    Highlight,
    Blur,
    Crop,
}

public enum LineDash
{
    Solid,
    Dash,
    Dot,
}

public enum StepNumbering
{
    Numbers,
    LowerAlpha,
    UpperAlpha,
    Roman,
}

public enum BlurMode
{
    Pixelate,
    Blur,
}

public enum CursorKind
{
    Arrow,
    Click,
    Hand,
}

/// <summary>The emoji skin tones; 1..5 are the keys of the skin variants in emoji.json.</summary>
public enum SkinTone
{
    None,
    Default = None,
    Light,
    MediumLight,
    Medium,
    MediumDark,
    Dark,
}

/// <summary>The style values the inspector offers for a tool or shape.</summary>
[Flags]
public enum StyleProps
{
    None = 0,
    Stroke = 1 << 0,
    Fill = 1 << 1,
    Foreground = 1 << 2,
    Thickness = 1 << 3,
    Dash = 1 << 4,
    Corner = 1 << 5,
    Shadow = 1 << 6,
    Font = 1 << 7,
    Numbering = 1 << 8,
    Size = 1 << 9,
    CursorKind = 1 << 10,
    Emoji = 1 << 11,
    Straight = 1 << 12,
    Blur = 1 << 13,
}

/// <summary>Split: tools on top and the save actions in a bar below; Single: one toolbar.</summary>
public enum EditorLayout
{
    Split,
    Single,
}
