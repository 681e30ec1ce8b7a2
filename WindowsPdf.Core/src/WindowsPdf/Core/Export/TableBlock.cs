namespace WindowsPdf.Core.Export;

/// <summary>一张表格：<c>Columns</c> = 列边界（x0,x1），<c>Rows[r][c]</c> = 该单元格的文本行。</summary>
internal sealed record TableBlock(
    RectD Bounds,
    List<(double Left, double Right)> Columns,
    List<List<LayoutLine>[]> Rows) : Block(Bounds);
