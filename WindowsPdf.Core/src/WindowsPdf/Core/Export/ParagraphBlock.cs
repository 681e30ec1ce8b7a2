namespace WindowsPdf.Core.Export;

/// <summary>一段文本块——按行归属的 <see cref="LayoutLine"/> 列表。</summary>
internal sealed record ParagraphBlock(RectD Bounds, List<LayoutLine> Lines) : Block(Bounds);
