namespace WindowsPdf.Core.Export;



/// <summary>One block of an exported page, in reading order.</summary>

internal abstract record Block(RectD Bounds);
