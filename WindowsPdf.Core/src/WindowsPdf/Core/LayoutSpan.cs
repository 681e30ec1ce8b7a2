namespace WindowsPdf.Core;

/// <summary>One formatted run for rich text drawing.</summary>
public sealed record LayoutSpan(
    string Text,
    string Family,
    double Size,
    bool Bold,
    bool Italic,
    Rgba Color,
    string? Link = null);
