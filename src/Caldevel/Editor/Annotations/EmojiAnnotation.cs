/*
 * Draws an emoji glyph from the catalog as a square of Style.Size centred on Center. When Shadow
 * is set, two offset translucent layers are drawn first, masked by the glyph. The glyph then goes
 * through a DrawingGroup so it is scaled with high quality.
 */
using System.Windows;
using System.Windows.Media;
using Caldevel.Editor.Emoji;

namespace Caldevel.Editor.Annotations;

public sealed class EmojiAnnotation : Annotation
{
    private static readonly Brush ShadowFar =
        RenderHelpers.Freeze(new SolidColorBrush(Color.FromArgb(40, 0, 0, 0)));
    private static readonly Brush ShadowNear =
        RenderHelpers.Freeze(new SolidColorBrush(Color.FromArgb(55, 0, 0, 0)));

    public Point Center { get; set; }

    public override ToolKind Kind => ToolKind.Emoji;

    public override Rect Bounds
    {
        get
        {
            // With Size 48 at Center (100,100), the bounds are (76,76,48,48).
            var half = Style.Size / 2;
            return new Rect(Center.X - half, Center.Y - half, Style.Size, Style.Size);
        }
    }

    public override void Render(DrawingContext dc, EditorDocument document)
    {
        var image = EmojiCatalog.Get(Style.Emoji, Style.SkinTone);
        var bounds = Bounds;
        // Two offset layers, masked by the glyph itself, form a soft drop shadow.
        if (Style.Shadow)
        {
            // The offset grows with size but never drops below 2. Size 96 gives 4, with the far
            // layer at 6.4. The far layer is drawn first so the darker near layer lies over it.
            var offset = Math.Max(2, Style.Size / 24);
            // Using the glyph image as an opacity mask limits each shadow rectangle to the glyph's
            // opaque pixels.
            var mask = RenderHelpers.Freeze(new ImageBrush(image));
            DrawShadowLayer(dc, mask, bounds, ShadowFar, offset * 1.6);
            DrawShadowLayer(dc, mask, bounds, ShadowNear, offset);
        }
        // A DrawingGroup carries the high-quality bitmap scaling mode.
        var scaled = new DrawingGroup();
        RenderOptions.SetBitmapScalingMode(scaled, BitmapScalingMode.HighQuality);
        using (var gdc = scaled.Open())
        {
            gdc.DrawImage(image, bounds);
        }
        dc.DrawDrawing(scaled);
    }

    private static void DrawShadowLayer(DrawingContext dc, Brush mask, Rect bounds, Brush brush, double offset)
    {
        // Rect is a struct, so Offset only shifts this method's copy and the caller's bounds stay
        // put.
        bounds.Offset(offset, offset);
        // Each pushed mask is popped right after its rectangle, so the mask does not affect later
        // drawing.
        dc.PushOpacityMask(mask);
        dc.DrawRectangle(brush, null, bounds);
        dc.Pop();
    }

    public override void Move(Vector delta) => Center += delta;
}
