namespace WindowsPdf.Core;

/// <summary>One PDF object's summary.</summary>
public sealed record PdfObjectInfo(
    int Index, PdfObjectKind Kind, RectD Bounds, string Text, float FontSize)
{
    public double X => Bounds.X;
    public double Y => Bounds.Y;
    public double Width => Bounds.Width;
    public double Height => Bounds.Height;
}
