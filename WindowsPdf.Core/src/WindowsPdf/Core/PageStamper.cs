namespace WindowsPdf.Core;

/// <summary>
/// Stamps repeated over a set of pages: each is added to the document as one element set covering those pages.
/// </summary>
public static class PageStamper
{
    /// <summary>
    /// {N} → the page's number, {Pages} → the page count, {Date} → the date ("yyyy-MM-dd"), matched without regard to case. A template with none of them is repeated as
    /// it is.
    /// </summary>
    public static string Expand(string template, int page, int pages, DateTime date) =>
        template.Replace("{N}", page.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{Pages}", pages.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{Date}", date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The Bates label for `number` — an affix either side of the number, padded with zeros to `digits` places (1 to 15); a number already that wide keeps all its digits.
    /// </summary>
    public static string BatesNumber(string prefix, int number, int digits, string suffix) =>
        prefix + number.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(Math.Clamp(digits, 1, 15), '0') + suffix;

    /// <summary>A centered watermark on the given pages, or on every page.</summary>
    public static string? Watermark(PdfDocument doc, string text, float size, Rgba color, double opacity, double angle,
        IEnumerable<int>? pages = null, string font = "Helvetica-Bold") =>
        doc.AddElementSet(new ElementProps
        {
            Kind = ElementKind.Watermark, Text = text, Size = size, Color = color, Opacity = opacity, Rotation = -angle,
            Font = font, Align = HAlign.Center
        }, (pages ?? Enumerable.Range(0, doc.PageCount)).ToList());

    /// <summary>A header or a footer — a text's template {N} / {Pages} / {Date} filled in per page.</summary>
    public static string? HeaderFooter(PdfDocument doc, string template, StampPosition position, float size, Rgba color,
        double margin = 28, IEnumerable<int>? pages = null, string font = "Helvetica", double opacity = 1) =>
        doc.AddElementSet(new ElementProps
        {
            Kind = ElementKind.HeaderFooter, Text = template, Position = position, Size = size, Color = color, Margin = margin, Font = font, Opacity = opacity
        }, (pages ?? Enumerable.Range(0, doc.PageCount)).ToList());

    /// <summary>
    /// Bates numbering — a label per page counting from `start`, on the given pages or on every page; the result is one set.
    /// </summary>
    public static string? Bates(PdfDocument doc, string prefix, int start, int digits, string suffix, StampPosition position,
        float size, Rgba color, double margin = 28, IEnumerable<int>? pages = null, string font = "Helvetica", double opacity = 1) =>
        doc.AddElementSet(new ElementProps
        {
            Kind = ElementKind.Bates, Prefix = prefix, Start = start, Digits = digits, Suffix = suffix, Position = position, Size = size,
            Color = color, Margin = margin, Font = font, Opacity = opacity
        }, (pages ?? Enumerable.Range(0, doc.PageCount)).ToList());
}
