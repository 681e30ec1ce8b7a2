namespace WindowsPdf.Core;

/// <summary>One search result on a page with its highlight rectangles.</summary>
public sealed record SearchHit(int Page, IReadOnlyList<RectD> Rects);
