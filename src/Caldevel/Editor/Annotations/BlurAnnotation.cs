/*
 * Renders a blurred or pixelated copy of the document pixels under the annotation's rectangle. The
 * processed bitmap is cached. It is rebuilt only when the pixel area, mode, strength or document
 * image changes.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Caldevel.Editor.Annotations;

public sealed class BlurAnnotation : RectAnnotation
{
    public override ToolKind Kind => ToolKind.Blur;

    private BitmapSource? _cache;
    private (Int32Rect Area, BlurMode Mode, int Strength, BitmapSource Source)? _cacheKey;

    public override void Render(DrawingContext dc, EditorDocument document)
    {
        var area = ToPixelArea(Rect, document.Width, document.Height);
        // An area that lies fully outside the document, or is thinner than a pixel, gets width or
        // height 0 and draws nothing.
        if (area.Width < 1 || area.Height < 1)
        {
            return;
        }
        // The key holds document.Image, so a different image object forces a new cache even when
        // the area is unchanged.
        var key = (area, Style.BlurMode, Style.BlurStrength, document.Image);
        if (_cache is null || _cacheKey != key)
        {
            // Pixelate gets a cell size of at least 2 and Blur a strength of at least 1, so
            // strength 0 still produces a visible effect.
            _cache = Style.BlurMode == BlurMode.Pixelate
                ? ImageEffects.Pixelate(document, area, Math.Max(2, Style.BlurStrength * 2))
                : ImageEffects.Blur(document, area, Math.Max(1, Style.BlurStrength));
            _cacheKey = key;
        }
        dc.DrawImage(_cache, new Rect(area.X, area.Y, area.Width, area.Height));
    }

    private static Int32Rect ToPixelArea(Rect r, int width, int height)
    {
        // Left and top round down and right and bottom round up, so partly covered pixels are
        // included; every edge is then clamped into the document. For example,
        // Rect(-3.5,10.2,20,5) in a 100×100 image gives x 0, y 10, right 17 and bottom 16, which
        // is (0,10,17,6).
        int x = Math.Clamp((int)Math.Floor(r.Left), 0, width);
        int y = Math.Clamp((int)Math.Floor(r.Top), 0, height);
        int right = Math.Clamp((int)Math.Ceiling(r.Right), 0, width);
        int bottom = Math.Clamp((int)Math.Ceiling(r.Bottom), 0, height);
        return new Int32Rect(x, y, Math.Max(0, right - x), Math.Max(0, bottom - y));
    }
}
