namespace WindowsPdf.Core;

/// <summary>
/// Read-only description of an existing comment annotation in a PDF.
/// </summary>
/// <param name="Page">Zero-based page index that owns the annotation.</param>
/// <param name="Index">Position of the annotation on its page, used to select it for change/remove.</param>
/// <param name="Kind">Logical comment flavor; <see cref="CommentKind.Unsupported"/> for annotations this code does not edit.</param>
/// <param name="Bounds">Page-space rectangle covering the annotation.</param>
/// <param name="Text">Comment text (the annotation's <c>Contents</c> entry), or <c>null</c> when absent.</param>
/// <param name="Author">Author recorded on the annotation (<c>T</c> entry), or <c>null</c> when absent.</param>
/// <param name="Uri">Link target URI (the action <c>URI</c>), or <c>null</c> unless <see cref="Kind"/> is <see cref="CommentKind.Link"/>.</param>
public sealed record PdfComment(
    int Page,
    int Index,
    CommentKind Kind,
    RectD Bounds,
    string? Text,
    string? Author,
    string? Uri)
{
    /// <summary>Stroke color (the annotation's <c>C</c> entry), or <c>null</c> when the annotation carries none.</summary>
    public Rgba? Color { get; init; }

    /// <summary>
    /// Whether the annotation kind has a single recolorable stroke (sticky note, square, circle, line).
    /// </summary>
    public bool CanRecolor => Kind is CommentKind.Note or CommentKind.Square or CommentKind.Circle or CommentKind.Line;

    /// <summary>
    /// Whether the annotation kind has a position a move gesture can reposition: sticky notes and links.
    /// </summary>
    public bool CanMove => Kind is CommentKind.Note or CommentKind.Link;

    /// <summary>
    /// Whether the annotation kind has a single <see cref="Bounds"/> a corner drag can stretch — currently only link hit
    /// areas.
    /// </summary>
    public bool CanResize => Kind == CommentKind.Link;
}

/// <summary>
/// Caller-supplied set of comment properties to apply. <see langword="null"/> means "leave this as is", and a supplied
/// value — including the empty string — becomes the new value, so callers clear a <see cref="string"/> by passing
/// <c>""</c>.
/// </summary>
public sealed record CommentChange
{
    /// <summary>New value for the comment's Contents entry, or <see langword="null"/> to leave unchanged.</summary>
    public string? Text { get; init; }

    /// <summary>New value for the annotation's T (title/author) entry, or <see langword="null"/> to leave unchanged.</summary>
    public string? Author { get; init; }

    /// <summary>New stroke color, or <see langword="null"/> to leave unchanged.</summary>
    public Rgba? Color { get; init; }

    /// <summary>New link URI, or <see langword="null"/> to leave unchanged. Only meaningful for <see cref="CommentKind.Link"/> comments.</summary>
    public string? Uri { get; init; }

    /// <summary>New annotation rectangle, or <see langword="null"/> to leave unchanged.</summary>
    public RectD? Bounds { get; init; }
}
