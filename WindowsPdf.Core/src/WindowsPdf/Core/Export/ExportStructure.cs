/*
 * Recovers a page's block structure. Blocks first finds tables among rows of upright lines that
 * VisualRows groups by baseline. It then cuts each paragraph's lines around any line a table
 * claimed, adds the pictures, and orders everything by recursive gap splitting. FindTables
 * proposes ranges of rows, Continues admits wrapped single-line rows, and Build assigns lines to
 * columns or rejects the range. Around is the shared bounds union. IsWrapped stands apart from
 * this path and judges a set of lines against their bounds.
 */
namespace WindowsPdf.Core.Export;

/// <summary>
/// Structure recovery shared by the reflowing exporters: tables, paragraphs and
/// pictures of a page, each with its bounds, in reading order.
/// </summary>
internal static class ExportStructure
{
    /// <summary>Relationship types and the picture namespace the Word writer names.</summary>
    public const string Hyperlink = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/hyperlink";
    public const string Image = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/image";
    public const string Picture = "http://schemas.openxmlformats.org/drawingml/2006/picture";
    /// <summary>The page's paragraphs and tables in reading order, each with its bounds.</summary>
    public static List<Block> Blocks(PageLayout page)
    {
        var tables = FindTables(page);
        // Reference equality makes the check below match the very line objects placed in cells,
        // not equal-valued copies. Every line of an accepted table's rows lands here, including
        // wrapped single-line rows.
        var inTable = new HashSet<LayoutLine>(
            tables.SelectMany(t => t.Rows.SelectMany(r => r.SelectMany(c => c))),
            ReferenceEqualityComparer.Instance);
        var blocks = new List<Block>(tables);
        foreach (var para in page.Paragraphs)
        {
            // part collects a run of non-table lines, so a paragraph broken by a table becomes
            // separate blocks: lines A, B, a table line, C give blocks [A,B] and [C].
            var part = new List<LayoutLine>();
            void Take()
            {
                if (part.Count > 0)
                    blocks.Add(new ParagraphBlock(Around(part.Select(l => l.Bounds)), part.ToList()));
                part.Clear();
            }
            foreach (var l in para.Lines)
            {
                if (inTable.Contains(l))
                    Take();                      // a table's lines are not paragraph text
                else
                    part.Add(l);
            }
            Take();
        }
        blocks.AddRange(page.Pictures.Select(p => new PictureBlock(p.Bounds, p.Image)));
        // Tables, paragraphs and pictures are added in any order; InReadingOrder decides the final
        // sequence from positions alone.
        return InReadingOrder(blocks, 0);
    }

    public static RectD Around(IEnumerable<RectD> rects)
    {
        // With no rects x0 stays above x1 and the empty default is returned. For example,
        // (0,0,10,5) and (20,2,5,10) give (0,0,25,12).
        double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
        foreach (var r in rects)
        {
            x0 = Math.Min(x0, r.X); y0 = Math.Min(y0, r.Y);
            x1 = Math.Max(x1, r.Right); y1 = Math.Max(y1, r.Bottom);
        }
        return x0 > x1 ? default : new RectD(x0, y0, x1 - x0, y1 - y0);
    }

    /// <summary>
    /// Lines that sit on the same text row, left to right. Rows are grouped by
    /// baseline, so lines whose baselines lie within about half a line of each other
    /// share a row.
    /// </summary>
    public static List<List<LayoutLine>> VisualRows(IEnumerable<LayoutLine> lines)
    {
        var buckets = new List<List<LayoutLine>>();
        foreach (var line in lines.OrderBy(l => l.Baseline))
        {
            var last = buckets.Count > 0 ? buckets[^1] : null;
            // A line is compared with the row's first line, the one with the smallest baseline, so
            // a row cannot drift down through a chain of close lines. With sizes 10 and 12 the
            // limit is 5.5: baselines 100 and 104 join, 100 and 106 do not.
            if (last != null && Math.Abs(last[0].Baseline - line.Baseline) < Math.Min(last[0].Size, line.Size) * 0.55)
                last.Add(line);
            else
                buckets.Add([line]);
        }
        foreach (var b in buckets) b.Sort((a, c) => a.Bounds.X.CompareTo(c.Bounds.X));
        return buckets;
    }

    // ------------------------------------------------------------------ tables

    const int MaxColumnLines = 40;

    static List<TableBlock> FindTables(PageLayout page)
    {
        // Only upright lines take part, so rotated text never forms or joins a table.
        var rows = VisualRows(page.Lines.Where(l => l.Upright));
        var tables = new List<TableBlock>();
        int i = 0;
        while (i < rows.Count)
        {
            // A table can only start on a row with two or more lines.
            if (rows[i].Count < 2) { i++; continue; }
            var start = i;

            int lastFull = i;
            // lastFull marks the last multi-line row seen. Single-line rows between two multi-line
            // rows end up inside the range, while trailing ones get in only through the extension
            // below.
            for (int k = i + 1; k < rows.Count; k++)
            {
                double size = rows[k][0].Size;
                // With 10pt text on the row's first line, up to 26pt may separate this row's top
                // from the previous row's bottom.
                if (rows[k].Min(l => l.Bounds.Y) - rows[k - 1].Max(l => l.Bounds.Bottom) > size * 2.6)
                    break;                                  // a gap of more than a blank line
                if (rows[k].Count >= 2) { lastFull = k; continue; }
                // The first single-line row after a multi-line row passes unchecked; a further one
                // must satisfy Continues or the scan stops.
                if (k - lastFull > 1 && !Continues(rows, lastFull, k)) break;
            }
            // Single lines that wrap on from the last multi-column row still belong to the table.
            if (lastFull > start)
                while (lastFull + 1 < rows.Count && Continues(rows, lastFull, lastFull + 1)) lastFull++;

            // The range must hold at least two multi-column rows; one multi-column row alone is
            // never a table.
            var table = lastFull > start ? Build(rows.GetRange(start, lastFull - start + 1), page.Size.Width) : null;
            // On rejection the start moves on by just one row, so a later row of the same range
            // can still begin a table.
            if (table != null)
            {
                tables.Add(table);
                i = lastFull + 1;
            }
            else i++;
        }
        return tables;
    }

    /// <summary>
    /// Whether a single wrapped line on row k belongs under a multi-column table's line
    /// on row full.
    /// </summary>
    static bool Continues(List<List<LayoutLine>> rows, int full, int k)
    {
        // FindLastIndex searches backward from full for the nearest multi-column row, giving -1 if
        // there is none.
        if (rows[full].Count < 2)
            full = rows.FindLastIndex(full, r => r.Count >= 2);
        if (full < 0 || rows[k].Count != 1) return false;
        var c = rows[k][0];
        // The wrapped line must lie less than 1.65 of its size below the lowest baseline of the
        // row just above it.
        if (c.Baseline - rows[k - 1].Max(l => l.Baseline) >= c.Size * 1.65) return false;
        var cols = rows[full];
        for (int j = 0; j < cols.Count; j++)
        {
            // Only the first column line with a matching left edge and size decides. For example,
            // with columns at X 50 and 200, a line at X 51 ending at 190 continues, since 190 <
            // 197. The last column allows 40 points past its line's right edge.
            if (Math.Abs(cols[j].Bounds.X - c.Bounds.X) < 3 && Math.Abs(cols[j].Size - c.Size) < 1)
                return c.Bounds.Right < (j + 1 < cols.Count ? cols[j + 1].Bounds.X - 3 : cols[j].Bounds.Right + 40);
        }
        return false;
    }

    static TableBlock? Build(List<List<LayoutLine>> rows, double pageWidth)
    {
        var columns = new List<(double Left, double Right)>();
        // Columns come only from multi-line rows. Lines sorted by left edge merge into the current
        // column when they start within 3 points of its right edge, so [50,120], [52,110] and
        // [200,260] give columns (50,120) and (200,260).
        foreach (var l in rows.Where(r => r.Count >= 2).SelectMany(r => r).OrderBy(l => l.Bounds.X))
        {
            if (columns.Count > 0 && l.Bounds.X <= columns[^1].Right + 3)
                columns[^1] = (columns[^1].Left, Math.Max(columns[^1].Right, l.Bounds.Right));
            else
                columns.Add((l.Bounds.X, l.Bounds.Right));
        }
        if (columns.Count < 2 || columns.Count > MaxColumnLines) return null;

        // A two-column table whose cells run across much of the page width is two
        // columns of a flowing document, not one table. A real table leaves at least
        // half its cells narrow.
        if (columns.Count == 2)
        {
            // Measured on the lines of the multi-column rows.
            var widths = rows.Where(r => r.Count >= 2).SelectMany(r => r).Select(l => l.Bounds.Width).ToArray();
            Array.Sort(widths);
            // After sorting, index Length/2 is the median, the upper middle for an even count. On
            // a 612-point-wide page the limit is 183.6.
            if (widths[widths.Length / 2] > pageWidth * 0.30) return null;
        }

        var cells = new List<List<LayoutLine>[]>();
        var used = new List<LayoutLine>();
        foreach (var row in rows)
        {
            var into = new List<LayoutLine>[columns.Count];
            for (int i = 0; i < columns.Count; i++) into[i] = new List<LayoutLine>();
            foreach (var l in row)
            {
                // Each line inside the table belongs to exactly one column it overlaps;
                // a line that overlaps none goes to the column whose left edge is nearest.
                int[] hits = Enumerable.Range(0, columns.Count).Where(c =>
                    l.Bounds.X < columns[c].Right - 1 && l.Bounds.Right > columns[c].Left + 1).ToArray();
                // A line overlapping two columns by more than the 1-point inset rejects the whole
                // range, not just this row.
                if (hits.Length > 1) return null;                   // rows disagree about the columns
                int col = hits.Length == 1 ? hits[0]
                    : Enumerable.Range(0, columns.Count).MinBy(c => Math.Abs(columns[c].Left - l.Bounds.X));
                into[col].Add(l);
                used.Add(l);
            }
            // A row with a blank first column this close below the row above continues
            // that row's cells, as long as it adds nothing to a cell that was empty.
            if (cells.Count > 0 && into[0].Count == 0)
            {
                // first is the new row's smallest baseline and last the largest baseline already
                // in the previous table row. The size comes from row[0], the row's leftmost line.
                double first = row.Min(l => l.Baseline), last = cells[^1].SelectMany(c => c).Max(l => l.Baseline);
                if (first - last < row[0].Size * 1.65 && Enumerable.Range(0, columns.Count).All(c => into[c].Count == 0 || cells[^1][c].Count > 0))
                {
                    for (int c = 0; c < columns.Count; c++) cells[^1][c].AddRange(into[c]);
                    continue;
                }
            }
            cells.Add(into);
        }
        // The bounds cover every placed line, including lines merged into earlier table rows.
        return new TableBlock(Around(used.Select(l => l.Bounds)), columns, cells);
    }

    // ------------------------------------------------------------------ reading order

    static List<Block> InReadingOrder(List<Block> blocks, int depth)
    {
        // The depth cap ends recursion on layouts that keep splitting; past it, and for fewer than
        // two blocks, order is top edge then left edge.
        if (blocks.Count < 2 || depth > 20)
            return blocks.OrderBy(b => b.Bounds.Y).ThenBy(b => b.Bounds.X).ToList();

        // Bands split by a wide horizontal gap first, then columns, then rows with any gap.
        var parts = Split(blocks, vertical: false, 22);
        // Side-by-side columns that overlap vertically fail the 22-point band split and separate
        // here at a 10-point horizontal gap, left first; each column is then recursed into bands.
        if (parts.Count < 2) parts = Split(blocks, vertical: true, 10);
        if (parts.Count < 2) parts = Split(blocks, vertical: false, 0.5);
        if (parts.Count < 2) return blocks.OrderBy(b => b.Bounds.Y).ThenBy(b => b.Bounds.X).ToList();

        return parts.SelectMany(p => InReadingOrder(p, depth + 1)).ToList();
    }

    /// <summary>
    /// Groups blocks along one axis whenever the gap to the next block is at least
    /// <paramref name="gap"/>; one group means nothing was separable that way.
    /// </summary>
    static List<List<Block>> Split(List<Block> blocks, bool vertical, double gap)
    {
        var groups = new List<List<Block>>();
        double extent = double.MinValue;
        // extent holds the farthest end seen so far, so a tall block covers later blocks that
        // start inside it. With gap 22, spans 0–100, 30–50 and 130–150 give groups {first two} and
        // {third}, since 130 − 100 = 30.
        foreach (var b in blocks.OrderBy(b => vertical ? b.Bounds.X : b.Bounds.Y))
        {
            double from = vertical ? b.Bounds.X : b.Bounds.Y;
            double to = vertical ? b.Bounds.Right : b.Bounds.Bottom;
            if (groups.Count == 0 || from - extent >= gap)
                groups.Add(new List<Block>());
            groups[^1].Add(b);
            extent = Math.Max(extent, to);
        }
        return groups;
    }

    // ------------------------------------------------------------------ what was wrapped

    /// <summary>
    /// Whether these lines read as one line of text that wrapped rather than one short
    /// paragraph per line. Lines that are each a paragraph leave their ragged right
    /// edges behind; lines that wrap leave every line but the last filled to the same
    /// measure.
    /// </summary>
    public static bool IsWrapped(IReadOnlyList<LayoutLine> lines, RectD bounds, double pageWidth)
    {
        if (lines.Count < 2) return false;
        // The last line is left out because a wrapped paragraph's final line may be short; the
        // others count as filled at 85% of the block's width.
        int filled = lines.Take(lines.Count - 1).Count(l => l.Bounds.Width >= bounds.Width * 0.85);
        // Two lines count as wrapped only when the first is filled and at least as wide as the
        // second, and the block spans at least 55% of the page.
        if (lines.Count == 2) return filled == 1 && bounds.Width >= pageWidth * 0.55 && lines[0].Bounds.Width >= lines[1].Bounds.Width;
        // For example, with 5 lines there are 4 candidates, and 0.7 × 4 = 2.8 means at least 3
        // must be filled, on a block at least 30% of the page wide.
        return bounds.Width >= pageWidth * 0.30 && filled >= (lines.Count - 1) * 0.7;
    }
}
