namespace WindowsPdf.Core;

/// <summary>
/// Style used when drawing a piece of text.
/// </summary>
public sealed record TextStyle(
    float Size = 12,
    Rgba? Color = null,
    string? Font = "Helvetica",
    double Angle = 0,
    HAlign Align = HAlign.Left,
    bool VCenter = false,
    bool Invisible = false,
    double? FitWidth = null,
    string? Mark = null);
