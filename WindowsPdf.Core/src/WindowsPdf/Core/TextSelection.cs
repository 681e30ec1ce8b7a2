/*
 * Selected page text with the view-space rectangles that cover it.
 */
namespace WindowsPdf.Core;

public sealed record TextSelection(string Text, List<RectD> Rects);
