/*
 * Data records for recognised lines, per-page rebuild plans and the counts from making pages
 * editable. ScanPlan equality compares its list references, not their contents.
 */
using System.Collections.Generic;

namespace WindowsPdf.Core;

/// <summary>One recognised line: its text, bounds and whether it has a descender.</summary>
public sealed record OcrLine(string Text, RectD Bounds, bool HasDescender);

/// <summary>Outcome of baking editable OCR into the document.</summary>
public sealed record EditableOcrOutcome(int Lines, int EditablePages, int SearchableOnlyPages);
/// <summary>A text band to rebuild plus the graphics that go with it.</summary>
public sealed record ScanPlan(List<ScanLine> Lines, List<RectD> Graphics);
/// <summary>
/// Replacement is nullable, so a band can be planned without a CoveredTextLine.
/// </summary>
public sealed record ScanLine(string Text, RectD Bounds, CoveredTextLine? Replacement);
