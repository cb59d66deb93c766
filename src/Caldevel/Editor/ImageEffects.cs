/*
 * Bakes pixelation or blur over a rectangle of the document's 4-byte-per-pixel buffer, with row
 * stride width * 4. Each effect returns a new bitmap the size of the area with the fourth byte
 * forced to 255, and it only reads doc.Pixels. Blur blurs a padded copy in place. It does so
 * through three rounds of BoxBlurHorizontal into a temp buffer and BoxBlurVertical back, then
 * crops out the area.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using Caldevel.Infrastructure;

namespace Caldevel.Editor;

/// <summary>Destructive raster effects baked from the origin pixels.</summary>
internal static class ImageEffects
{
    public static BitmapSource Pixelate(EditorDocument doc, Int32Rect area, int blockSize)
    {
        byte[] src = doc.Pixels;
        int srcStride = doc.Width * 4;
        var output = new byte[area.Width * area.Height * 4];
        int outStride = area.Width * 4;

        // Tiles start at the area's top-left and shrink at the edges, so width 10 with blockSize 4
        // gives tiles 4, 4 and 2 wide. blockSize must be positive and the area must lie inside the
        // document.
        for (int y = 0; y < area.Height; y += blockSize)
        {
            int bh = Math.Min(blockSize, area.Height - y);

            for (int x = 0; x < area.Width; x += blockSize)
            {
                int bw = Math.Min(blockSize, area.Width - x);
                long sr = 0, sg = 0, sb = 0;
                for (int by = 0; by < bh; by++)
                {
                    int row = (area.Y + y + by) * srcStride + (area.X + x) * 4;
                    for (int bx = 0; bx < bw; bx++)
                    {
                        int i = row + bx * 4;
                        sb += src[i]; sg += src[i + 1]; sr += src[i + 2];
                    }
                }

                // The average truncates, so a channel sum of 10 over 4 pixels gives 2.
                int count = bw * bh;
                byte b = (byte)(sb / count), g = (byte)(sg / count), r = (byte)(sr / count);

                for (int by = 0; by < bh; by++)
                {
                    int row = (y + by) * outStride + x * 4;
                    for (int bx = 0; bx < bw; bx++)
                    {
                        int i = row + bx * 4;
                        output[i] = b; output[i + 1] = g; output[i + 2] = r; output[i + 3] = 255;
                    }
                }
            }
        }

        return PixelUtil.CreateBitmap(output, area.Width, area.Height);
    }

    public static BitmapSource Blur(EditorDocument doc, Int32Rect area, int radius)
    {
        // Blur against a padded copy so the region edges fade into real pixels.
        int pad = radius * 3;
        // Clamping keeps the pad inside the document. With radius 6 the pad is 18, but an area at
        // X = 5 gets ox = 0 and only 5 pixels of left margin.
        int ox = Math.Max(0, area.X - pad), oy = Math.Max(0, area.Y - pad);
        int ex = Math.Min(doc.Width, area.X + area.Width + pad);
        int ey = Math.Min(doc.Height, area.Y + area.Height + pad);
        int width = ex - ox, height = ey - oy;

        var src = new byte[width * height * 4];
        int srcStride = doc.Width * 4;
        for (int y = 0; y < height; y++)
        {
            Buffer.BlockCopy(doc.Pixels, ((oy + y) * srcStride) + (ox * 4), src, y * width * 4, width * 4);
        }

        var temp = new byte[src.Length];

        // Several box-blur passes approximate a Gaussian; run horizontal + vertical per pass.
        for (int pass = 0; pass < 3; pass++)
        {
            BoxBlurHorizontal(src, temp, width, height, radius);
            BoxBlurVertical(temp, src, width, height, radius);
        }

        var output = new byte[area.Width * area.Height * 4];
        // Offset of the area inside the padded buffer, 5 in the example above.
        int outX = area.X - ox, outY = area.Y - oy;
        for (int y = 0; y < area.Height; y++)
        {
            Buffer.BlockCopy(src, ((outY + y) * width + outX) * 4, output, y * area.Width * 4, area.Width * 4);
        }

        // The passes write only the first three bytes, so the fourth still holds the document's
        // value until it is set here.
        for (int i = 3; i < output.Length; i += 4) output[i] = 255;

        return PixelUtil.CreateBitmap(output, area.Width, area.Height);
    }

    private static void BoxBlurHorizontal(byte[] src, byte[] dst, int w, int h, int r)
    {
        // Running-sum box filter over 2r + 1 pixels, with reads clamped to the row. With r = 2,
        // the sum seeded for x = 0 holds pixel 0 three times plus pixels 1 and 2. Each step adds
        // the pixel entering at x + r + 1 and removes the one leaving at x - r. Each output is
        // therefore found in constant time, whatever r is.
        int diameter = 2 * r + 1;

        for (int y = 0; y < h; y++)
        {
            int row = y * w * 4;

            for (int c = 0; c < 3; c++)
            {
                int sum = 0;
                for (int i = -r; i <= r; i++) sum += src[row + (Math.Clamp(i, 0, w - 1) * 4) + c];

                for (int x = 0; x < w; x++)
                {
                    dst[row + (x * 4) + c] = (byte)(sum / diameter);
                    int add = Math.Min(x + r + 1, w - 1);
                    int sub = Math.Max(x - r, 0);
                    sum += src[row + (add * 4) + c] - src[row + (sub * 4) + c];
                }
            }
        }
    }

    private static void BoxBlurVertical(byte[] src, byte[] dst, int w, int h, int r)
    {
        // Same running sum as BoxBlurHorizontal, walked down each column one stride per row, with
        // reads clamped to the height.
        int diameter = 2 * r + 1;
        int stride = w * 4;

        for (int x = 0; x < w; x++)
        {
            int col = x * 4;

            for (int c = 0; c < 3; c++)
            {
                int sum = 0;
                for (int i = -r; i <= r; i++) sum += src[(Math.Clamp(i, 0, h - 1) * stride) + col + c];

                for (int y = 0; y < h; y++)
                {
                    dst[(y * stride) + col + c] = (byte)(sum / diameter);
                    int add = Math.Min(y + r + 1, h - 1);
                    int sub = Math.Max(y - r, 0);
                    sum += src[(add * stride) + col + c] - src[(sub * stride) + col + c];
                }
            }
        }
    }
}
