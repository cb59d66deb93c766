using System.Collections.Generic;
using System.Windows.Media.Imaging;
using Caldevel.Editor.Annotations;

namespace Caldevel.Editor;

/// <summary>Snapshot of an <see cref="EditorDocument"/> used for undo/redo. Annotations are deep-copied on capture so later edits cannot mutate a history entry.</summary>
public sealed record DocumentState(BitmapSource Image, byte[] Pixels, List<Annotation> Items);
