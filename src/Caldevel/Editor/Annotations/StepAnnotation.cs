using System.Windows;
using System.Windows.Media;

namespace Caldevel.Editor.Annotations;

/// <summary>A numbered marker bubble whose label depends on its position in the sequence.</summary>
public sealed class StepAnnotation : Annotation
{
    public Point Center { get; set; }

    public override ToolKind Kind => ToolKind.Step;

    public override Rect Bounds
    {
        get
        {
            var half = Style.Size / 2;
            return new Rect(Center.X - half, Center.Y - half, Style.Size, Style.Size);
        }
    }

    public override void Render(DrawingContext dc, EditorDocument document)
    {
        var half = Style.Size / 2;
        var circle = new EllipseGeometry(Center, half, half);
        // A fully transparent fill falls back to red so the bubble stays visible.
        var fillColor = Style.Fill.A == 0 ? Palette.Red : Style.Fill;
        // The outline scales with size but never drops below 1.5; size 48 gives 3.
        var pen = RenderHelpers.CreatePen(Style.Foreground, Math.Max(1.5, Style.Size / 16), LineDash.Solid);
        RenderHelpers.DrawWithShadow(dc, circle, RenderHelpers.BrushOrNull(fillColor), pen, Style.Shadow);

        var label = document.GetStepLabel(this);
        // Longer labels get smaller text to fit the bubble; size 40 with "12" gives 18.4.
        var scale = label.Length switch { 1 => 0.55, 2 => 0.46, 3 => 0.36, _ => 0.30 };
        var text = RenderHelpers.FormatText(label, Style.Size * scale, Style.Foreground, bold: true);
        dc.DrawText(text, new Point(Center.X - text.Width / 2, Center.Y - text.Height / 2));
    }

    public override bool HitTest(Point point, double tolerance)
        => (point - Center).Length <= Style.Size / 2 + tolerance;

    public override void Move(Vector delta)
    {
        Center += delta;
    }

    /// <summary>The label for a step's ordinal in the given numbering.</summary>
    public static string FormatLabel(int ordinal, StepNumbering numbering) => numbering switch
    {
        StepNumbering.LowerAlpha => Alpha(ordinal).ToLowerInvariant(),
        StepNumbering.UpperAlpha => Alpha(ordinal),
        StepNumbering.Roman => Roman(ordinal),
        _ => ordinal.ToString(),
    };

    // 1 = A, 26 = Z, 27 = AA — the A1 spreadsheet scheme rather than base-26, because
    // "AA" following "Z" is what an annotation author expects to see.
    private static string Alpha(int n)
    {
        var sb = new System.Text.StringBuilder();
        while (n > 0)
        {
            // Decrementing before the modulo is what gives the A1 scheme. 28 becomes 27, giving
            // 'B', then 1 becomes 0, giving 'A', so the label is "AB".
            n--;
            sb.Insert(0, (char)('A' + n % 26));
            n /= 26;
        }
        return sb.ToString();
    }

    private static string Roman(int n)
    {
        if (n <= 0 || n > 3999) return n.ToString();  // out of range — fall back rather than fake it
        // These are parallel arrays that must stay aligned, largest first, and include subtractive
        // pairs so greedy matching works.
        int[] values = { 1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1 };
        string[] glyphs = { "M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I" };

        var sb = new System.Text.StringBuilder();
        // The matching is greedy: 1994 yields M, CM, XC, IV, which gives "MCMXCIV".
        for (var i = 0; i < values.Length; i++)
            while (n >= values[i])
            {
                sb.Append(glyphs[i]);
                n -= values[i];
            }
        return sb.ToString();
    }
}
