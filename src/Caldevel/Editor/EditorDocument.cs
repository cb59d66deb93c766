using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Caldevel.Editor.Annotations;
using Caldevel.Infrastructure;
using System.Windows.Media.Imaging;

namespace Caldevel.Editor;

/// <summary>Owns the image being edited and the annotations drawn over it; crop, flatten and undo/redo snapshots all go through here.</summary>
public sealed class EditorDocument
{
    public byte[] Pixels { get; private set; } = [];
    public List<Annotation> Items { get; private set; } = [];

    public EditorDocument(BitmapSource source)
    {
        SetPixels(PixelUtil.ToOpaqueBgra(source), source.PixelWidth, source.PixelHeight);
    }

    public BitmapSource Image { get; private set; }
    public int Width => Image.PixelWidth;
    public int Height => Image.PixelHeight;

    private void SetPixels(byte[] pixels, int width, int height)
    {
        Image = PixelUtil.CreateBitmap(pixels, width, height);
        Pixels = pixels;
    }

    /// <summary>
    /// Items are cloned so later edits cannot change the snapshot. Image and Pixels are shared,
    /// since this class only replaces them and never writes into them.
    /// </summary>
    public DocumentState CaptureState() => new(Image, Pixels, Items.Select(i => i.Clone()).ToList());

    public void Restore(DocumentState state)
    {
        Image = state.Image;
        Pixels = state.Pixels;
        // Cloned again so the same history entry can be restored more than once.
        Items = state.Items.Select(i => i.Clone()).ToList();
    }

    public void Crop(Int32Rect area)
    {
        var cropped = new byte[area.Width * area.Height * 4];
        for (var row = 0; row < area.Height; row++)
        {
            // Width still reads the old image, so copying must finish before SetPixels. Area at
            // (10,5) in a 100-pixel-wide image starts at byte (5*100+10)*4 = 2040.
            System.Buffer.BlockCopy(Pixels, ((area.Y + row) * Width + area.X) * 4, cropped, row * area.Width * 4, area.Width * 4);
        }
        SetPixels(cropped, area.Width, area.Height);

        var shift = new Vector(-area.X, -area.Y);
        foreach (var item in Items) item.Move(shift);
    }

    /// <summary>Bakes the current annotations into the image and discards them, ready for further cropping or saving.</summary>
    public void Flatten(BitmapSource rendered)
    {
        SetPixels(PixelUtil.ToOpaqueBgra(rendered), rendered.PixelWidth, rendered.PixelHeight);
        Items = [];
    }

    /// <summary>1-based position of <paramref name="step"/> among the document's step annotations that share its numbering style.</summary>
    public string GetStepLabel(StepAnnotation step)
    {
        var ordinal = 0;
        foreach (var item in Items)
        {
            if (item is StepAnnotation other && other.Style.StepNumbering == step.Style.StepNumbering)
            {
                ordinal++;
                // Stopping at the step gives its position. Max keeps the label at 1 when nothing
                // matches.
                if (ReferenceEquals(other, step)) break;
            }
        }
        return StepAnnotation.FormatLabel(System.Math.Max(1, ordinal), step.Style.StepNumbering);
    }
}
