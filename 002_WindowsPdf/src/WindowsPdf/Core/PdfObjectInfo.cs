namespace WindowsPdf.Core;

/// <summary>One PDF object's summary.</summary>
public sealed record PdfObjectInfo(
    int Index, PdfObjectKind Kind, RectD Bounds, string Text, float FontSize);
