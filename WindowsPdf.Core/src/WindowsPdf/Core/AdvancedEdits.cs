namespace WindowsPdf.Core;

/// <summary>A paragraph reflowed from the text lines extracted for it (F021).</summary>
/// <param name="ObjectIndices">Page-graphics positions of the objects the paragraph owns, in
///     drawing order.</param>
/// <param name="Bounds">Page-space bounds of the ink being cut.</param>
/// <param name="EditText">Text as the user sees it: lines rejoined at breaks and hyphenations.</param>
public sealed record TextParagraph(
    IReadOnlyList<int> ObjectIndices, RectD Bounds, string EditText,
    float FontSize, int LineCount);

/// <summary>The layout of an edited paragraph, in the document's own points (F021).</summary>
/// <param name="ContentBelowMoved">The content below the paragraph was moved to follow it.</param>
/// <param name="MayOverlap">The new ink may sit on top of the next content block.</param>
/// <param name="FontReplaced">The run does not keep the paragraph's face, so the drawing falls
///     back to this document's embedded simple font (F021a).</param>
public sealed record ParagraphEdit(
    RectD Bounds, int LineCount, int PreviousLineCount,
    bool ContentBelowMoved, bool MayOverlap, bool FontReplaced = false);
