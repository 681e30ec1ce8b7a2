/*
 * Holds one drawing operator found by the scanner in a page's content. It records where the
 * operator and its operands sit across the page's streams, the transformation, graphics state and
 * clip in force at that point, and text-positioning values when the unit draws text. StateOps
 * rebuilds the state operators as text, so an altered copy of the unit can be written with the
 * same state it had.
 */
using System.Text;

namespace WindowsPdf.Core;

/// <summary>
/// One thing a page draws.
/// <see cref="Clips"/> changes what is visible without putting ink down of
/// its own.
/// </summary>
internal sealed class DrawUnit
{
    public DrawKind Kind;

    /// <summary>
    /// Every operand this unit's operator read. A locally altered copy of
    /// the unit repeats them, since repeating the operator itself without
    /// them would draw nothing.
    /// </summary>
    public List<(int Stream, int Start, int End)> Operands = [];

    /// <summary>
    /// Where the operator itself is, across the streams that together form
    /// one content stream. Edits replace these portions of the document
    /// text.
    /// </summary>
    public List<(int Stream, int Start, int End)> Segments = [];

    public string Op = "";
    public int Stream;
    public int OpStart;
    public int End;

    /// <summary>The page transformation at this point of the drawing.</summary>
    public Affine Ctm;

    /// <summary>The graphics state set before this operator, by operator.</summary>
    public Dictionary<string, string> State = ContentScanner.NoState;

    /// <summary>Horizontal text scale.</summary>
    public double HScale = 1.0;

    public bool LikelyEmpty;
    public bool Clips;

    /// <summary>
    /// The clip box starts unbounded on every side, meaning nothing is clipped yet.
    /// </summary>
    public double ClipL = double.NegativeInfinity;
    public double ClipB = double.NegativeInfinity;
    public double ClipR = double.PositiveInfinity;
    public double ClipT = double.PositiveInfinity;

    // Text-block bookkeeping (Kind == Text).
    public bool InText;
    public bool Dependent;
    public int Block;
    public Affine LineMatrix;
    public double FontSize;
    public double Rise;
    public double InitKerning;

    /// <summary>The graphics state operators, in the scanner's order.</summary>
    public string StateOps()
    {
        var ops = new StringBuilder();
        // Walks the scanner's fixed order rather than the dictionary's, so the same state always
        // yields the same text. Operators that are not set are skipped, and an empty state gives
        // an empty string.
        foreach (var op in ContentScanner.StateOrder)
        {
            if (State.TryGetValue(op, out var value))
            {
                ops.Append(value).Append(' ');
            }
        }

        return ops.ToString();
    }
}
