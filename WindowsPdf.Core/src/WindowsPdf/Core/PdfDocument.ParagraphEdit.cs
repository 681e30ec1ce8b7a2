/*
 * Rebuilds a selected paragraph on a PDFium page from edited text and swaps the new text objects
 * in for the old ones. BuildParagraphEdit collects the selected runs and reads their baselines,
 * line pitch and ink edges from them. It then gives every typed character the style of a matching
 * old character, works out the alignment, wraps the text to the old width and draws it through the
 * EditState helpers. When the line count changes, objects below are moved, the old objects are
 * removed and the new ones are inserted. The result records the new bounds and the old and new
 * line counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WindowsPdf.Core.Native;

namespace WindowsPdf.Core;

public sealed partial class PdfDocument : IDisposable
{
    private sealed partial class CoreParagraphEditRequest
    {
        /// <summary>
        /// Runs in a fixed order: validate the selection, map styles onto the typed characters,
        /// measure the old layout, plan the lines, draw them into state.fresh, shift the content
        /// below, then swap the objects. Every helper call goes through the shared EditState, so
        /// its fields must be set before the methods that read them.
        /// </summary>
        internal ParagraphEdit BuildParagraphEdit(IntPtr p)
        {
            var state = new EditState();
            state.painter = this;
            // The index set removes duplicates, so a request whose objectIndices repeat an index
            // fails the count check below.
            state.wanted = new HashSet<int>(objectIndices);
            var allRuns = Document.CollectRuns(p);
            var runs = allRuns.Where(state.IsWanted).ToList();
            // Every wanted index must produce exactly one collected run; any mismatch stops the
            // edit before the page is touched.
            if (runs.Count != state.wanted.Count)
            {
                throw new PdfException(Messages.Messages.PdfExt2(), false);
            }

            state.twins = Twins(allRuns, runs);
            var consumed = new List<IntPtr>();
            var pageW = Pdfium.FPDF_GetPageWidth(p);
            var collected = new HashSet<int>(allRuns.Select(r => r.Index));
            var viewToPage = ViewToPage(p);
            var pageToView = viewToPage.Invert();
            var total = Pdfium.FPDFPage_CountObjects(p);
            // Objects already collected as runs are skipped. The scan only runs when the page has
            // at most 20000 objects, so larger pages remove no extra objects here.
            for (var i = 0; i < total && total <= 20000; i++)
            {
                if (collected.Contains(i))
                {
                    continue;
                }

                var o = Pdfium.FPDFPage_GetObject(p, i);
                if (Pdfium.FPDFPageObj_GetType(o) != FPDF_PAGEOBJ_TEXT || IsHiddenText(o))
                {
                    continue;
                }

                if (Pdfium.FPDFPageObj_GetBounds(o, out var l, out var b, out var r, out var tt) == 0)
                {
                    continue;
                }
                // Visible text objects whose view-space box matches a selected run are recorded in
                // consumed and later discarded along with the runs.
                var matcher = new BoxMatcher { box = pageToView.MapBounds(l, b, r, tt) };
                if (runs.Any(matcher.MatchesBox))
                {
                    consumed.Add(o);
                }
            }

            if (runs.Any(r => !r.Upright))
            {
                throw new PdfException(Messages.Messages.PdfExt14(), false);
            }

            // One message string is replaced with another, and tabs and non-breaking spaces become
            // plain spaces, so that wrapping and comparison below only split on ' '.
            state.typed = text.Replace(Messages.Messages.PdfExt15(), Messages.Messages.PdfExt16()).Replace('\t', ' ').Replace('\u00A0', ' ');
            if (state.typed.Trim().Length == 0)
            {
                throw new PdfException(Messages.Messages.PdfExt26(), false);
            }

            // Rows are ordered top to bottom and then left to right in view space; rows[0] is the
            // first line and feeds baseSize and the fallback result box.
            var rows = GroupParagraphs(runs).SelectMany(x => x).OrderBy(r => r.View.Y).ThenBy(r => r.View.X).ToList();
            // Compose yields the current line text and a list of runs indexed in step with its
            // characters; aligned[k] is the style of pdfiumLine[k].
            var composed = Compose(rows, Pdfium.FPDF_GetPageWidth(p));
            var pdfiumLine = composed.Item1;
            var aligned = composed.Item2;
            state.rise = new Dictionary<Run, double>();
            state.lineBase = new Dictionary<Row, double>();
            foreach (var row in rows)
            {
                // Each row's baseline is the origin Y of its run with the largest trimmed length
                // times size, so small superscripts do not set the line.
                var baseline = row.Runs.MaxBy(r => r.Text.Trim().Length * (double)r.Size)!.OriginY;
                state.lineBase[row] = baseline;
                foreach (var r in row.Runs)
                {
                    // Rise is a run's offset from its row baseline. Offsets under 0.05 count as 0,
                    // and others are rounded to two decimals, so 3.456 becomes 3.46.
                    state.rise[r] = Math.Abs(r.OriginY - baseline) < 0.05 ? 0 : Math.Round(r.OriginY - baseline, 2);
                }
            }
            // Characters whose font, size, matrix, colour, mode and rise all agree are given one
            // shared Run instance, so equal styles compare as the same object later on.
            var dedup = new Dictionary<(IntPtr, float, float, float, float, float, uint, (uint, uint, uint, int, double)), Run>();
            for (var i = 0; i < aligned.Count; i++)
            {
                var st = aligned[i];
                var key = (st.Font, st.SizeParam, st.Matrix.a, st.Matrix.b, st.Matrix.c, st.Matrix.d, st.Red,
                    (st.Green, st.Blue, st.Alpha, st.Mode, state.rise.GetValueOrDefault(st)));
                if (!dedup.TryGetValue(key, out var twin))
                {
                    dedup[key] = twin = st;
                }
                aligned[i] = twin;
            }
            // head counts matching leading characters and tail counts matching trailing ones, with
            // tail limited so the two never overlap.
            var head = 0; var maxHead = Math.Min(pdfiumLine.Length, state.typed.Length);
            while (head < maxHead && pdfiumLine[head] == state.typed[head])
            {
                head++;
            }

            var tail = 0;
            while (tail < maxHead - head && pdfiumLine[pdfiumLine.Length - 1 - tail] == state.typed[state.typed.Length - 1 - tail])
            {
                tail++;
            }

            state.styles = new Run[state.typed.Length];
            // Trace with old "cat" and typed "cart": head is 2 and tail is 1. styles[0..1] come
            // from aligned[0..1], styles[3] from aligned[2], and only 'r' is left unstyled.
            for (var i = 0; i < head; i++)
            {
                state.styles[i] = aligned[i];
            }
            for (var i = state.typed.Length - tail; i < state.typed.Length; i++)
            {
                state.styles[i] = aligned[pdfiumLine.Length - (state.typed.Length - i)];
            }

            var q = pdfiumLine.Length - head - tail;
            var w = state.typed.Length - head - tail;
            // The middle parts are aligned by a longest-common-subsequence table, built only while
            // q*w is at most 9,000,000 cells. Past that limit, the gap-filling loop below styles
            // the middle.
            if (q > 0 && w > 0 && (long)q * w <= 9 * 1000 * 1000)
            {
                // table[i,j] holds the LCS length of the old suffix from i and the typed suffix
                // from j. The extra last row and column stay 0 as the base case.
                var table = new ushort[q + 1, w + 1];
                for (var i = q - 1; i >= 0; i--)
                {
                    for (var j = w - 1; j >= 0; j--)
                    {
                        table[i, j] = pdfiumLine[head + i] == state.typed[head + j]
                            ? (ushort)(table[i + 1, j + 1] + 1) : Math.Max(table[i + 1, j], table[i, j + 1]);
                    }
                }

                var i2 = 0;
                var j2 = 0;
                // Walks the table forward. A character that lies on an optimal match copies the
                // old style; otherwise the step moves along whichever side keeps the longer LCS.
                while (i2 < q && j2 < w)
                {
                    if (pdfiumLine[head + i2] == state.typed[head + j2] && table[i2, j2] == table[i2 + 1, j2 + 1] + 1)
                    {
                        state.styles[head + j2] = aligned[head + i2];
                        i2++;
                        j2++;
                    }
                    else if (table[i2 + 1, j2] >= table[i2, j2 + 1])
                    {
                        i2++;
                    }
                    else
                    {
                        j2++;
                    }
                }
            }

            // Each block of still-unstyled typed characters gets one style. It takes the style on
            // its right when the block starts a word and runs straight into styled non-space text,
            // and the style on its left otherwise.
            for (var i = 0; i < state.typed.Length; i++)
            {
                if (state.styles[i] != null)
                {
                    continue;
                }

                var runEnd = i;
                while (runEnd < state.typed.Length && state.styles[runEnd] == null)
                {
                    runEnd++;
                }

                var leftStyle = i > 0 ? state.styles[i - 1] : null;
                var rightStyle = runEnd < state.typed.Length ? state.styles[runEnd] : null;
                // In the "cart" trace, 'r' follows 'a', which is not whitespace, so it takes the
                // left style of 'a'. A prefix typed before a word would take that word's style
                // instead.
                var fill = rightStyle != null && !char.IsWhiteSpace(state.typed[runEnd]) && !char.IsWhiteSpace(state.typed[runEnd - 1])
                    && (i == 0 || char.IsWhiteSpace(state.typed[i - 1])) ? rightStyle : leftStyle ?? rightStyle;
                // A block with no neighbours on either side takes the style at aligned[head],
                // clamped to the list's last index.
                fill ??= aligned[Math.Min(head, aligned.Count - 1)];
                for (var k = i; k < runEnd; k++)
                {
                    state.styles[k] = fill;
                }
                i = runEnd - 1;
            }

            var baseSize = rows[0].Size;
            var baselines = rows.Select(state.GetLineBase).ToList();
            state.firstBaseline = baselines[0];
            // Pitch is the average baseline step: baselines 700, 686 and 672 give (700-672)/2 =
            // 14. A single row, or a pitch under half the size, falls back to 1.2 times the size.
            state.pitch = baselines.Count > 1 ? (baselines[0] - baselines[^1]) / (baselines.Count - 1) : baseSize * 1.2;
            if (state.pitch < baseSize * 0.5)
            {
                state.pitch = baseSize * 1.2;
            }

            var minX = rows.Min(r => r.First.OriginX);
            var minBaseline = double.MaxValue;
            var maxRight = double.MinValue;
            var lockY = double.MaxValue;
            // minBaseline takes the smallest left bound, maxRight the largest right bound and
            // lockY the lowest bottom of the selected runs.
            foreach (var r in runs)
            {
                Pdfium.FPDFPageObj_GetBounds(r.Handle, out var l, out var b, out var runRight, out _);
                minBaseline = Math.Min(minBaseline, l);
                maxRight = Math.Max(maxRight, runRight);
                lockY = Math.Min(lockY, b);
            }

            var originalWidth = maxRight - minBaseline;
            var rightEdgeLocked = false;
            // Only on an unrotated single-line selection: the right edge is locked when at least
            // one unselected run passes IsTrailingEdge and more pass it than pass IsLeadingEdge.
            if (rows.Count == 1 && Pdfium.FPDFPage_GetRotation(p) == 0)
            {
                var edges = new EdgeMatcher { box = rows[0].View };
                var all = allRuns.Where(state.IsOutsideSelection).ToList();
                var inside = all.Count(edges.IsTrailingEdge);
                var outside = all.Count(edges.IsLeadingEdge);
                rightEdgeLocked = inside > 0 && inside > outside;
            }

            var center = false;
            // Glyph ink is measured only when the page is unrotated and the view-to-page transform
            // has A = 1 and E = 0. Otherwise the object bounds are used.
            if (Pdfium.FPDFPage_GetRotation(p) == 0 && Math.Abs(ViewToPage(p).A - 1) < 0.000001)
            {
                center = Math.Abs(ViewToPage(p).E) < 0.000001;
            }

            state.rowLeft = new List<double>();
            state.rowRight = new List<double>();
            foreach (var row in rows)
            {
                var scannedLeft = double.MaxValue;
                var scannedRight = double.MinValue;
                foreach (var run in row.Runs)
                {
                    if (center)
                    {
                        var glyphs = run.Glyphs;
                        if (glyphs != null && glyphs.Count > 0)
                        {
                            // Leading and trailing space glyphs are ignored, so a row's edges
                            // follow its visible ink; runs with no non-space glyph fall through to
                            // their bounds.
                            if (glyphs.Any(g => !g.IsSpace))
                            {
                                scannedLeft = Math.Min(scannedLeft, glyphs.First(g => !g.IsSpace).InkLeft);
                                scannedRight = Math.Max(scannedRight, glyphs.Last(g => !g.IsSpace).InkRight);
                                continue;
                            }
                        }
                    }

                    if (Pdfium.FPDFPageObj_GetBounds(run.Handle, out var rl, out _, out var rr, out _) == 0)
                    {
                        continue;
                    }

                    scannedLeft = Math.Min(scannedLeft, rl);
                    scannedRight = Math.Max(scannedRight, rr);
                }

                state.rowLeft.Add(scannedLeft);
                state.rowRight.Add(scannedRight);
            }

            // The edge tolerance is at least 2 units: size 10 gives 2 and size 20 gives 4.
            state.edge = Math.Max(2, baseSize * 0.2);
            state.inkLeft = state.rowLeft.Min();
            state.inkRight = state.rowRight.Max();
            if (rows.Count > 1)
            {
                originalWidth = Math.Min(originalWidth, state.inkRight - state.inkLeft);
            }

            var allLeft = state.rowLeft.All(state.NearInkLeft);
            var allRight = state.rowRight.All(state.NearInkRight);
            // Treated as justified when there are at least three rows, all starting at the left
            // ink edge, every row but the last reaching the right edge, and the last ending more
            // than one size short of it. Three or more rows flush on both sides also count.
            var ragRight = rows.Count >= 3 && allLeft
                && Enumerable.Range(0, rows.Count - 1).All(state.RowNearInkRight)
                && state.rowRight[^1] < state.inkRight - baseSize;
            if (rows.Count >= 3 && allLeft && allRight)
            {
                ragRight = true;
            }

            // leftRag is set when two or more rows are flush to neither side and each passes
            // RowCentered. Its lines are later centred between inkLeft and inkRight.
            var leftRag = !ragRight && rows.Count >= 2 && !allLeft && !allRight
                && Enumerable.Range(0, rows.Count).All(state.RowCentered);
            var rightAligned = !ragRight && !leftRag && rows.Count >= 2 && allRight && !allLeft;
            // rightContent is the median right edge of all rows but the last. Four rows give three
            // sorted edges, and index 3/2 = 1 picks the middle one.
            var rightContent = rows.Count > 1
                ? state.rowRight.Take(rows.Count - 1).Order().ElementAt((rows.Count - 1) / 2)
                : state.inkRight;
            if (ragRight)
            {
                originalWidth = Math.Min(originalWidth, rightContent - state.inkLeft);
            }

            // Multi-line text wraps at the old width, with 2% slack unless justified. A single
            // line may widen up to the page width less a margin of max(36, min(minX, 72)); pageW
            // 612 and minX 50 give 612-50-50 = 512.
            var targetWidth = rows.Count > 1
                ? originalWidth * (ragRight ? 1.0 : 1.02)
                : Math.Max(originalWidth, pageW - minX - Math.Max(36, Math.Min(minX, 72)));
            state.inkCache = new Dictionary<(Run, string), double>();
            state.barOf = new Dictionary<Run, string>();
            // Without a substitute font, every styled fragment must be shown by its own font,
            // judged against all text already drawn in that font; otherwise FontUnusableException
            // aborts the edit.
            if (substituteFont == null)
            {
                var runSupports = new Dictionary<IntPtr, string>();
                foreach (var (style, fragment) in state.SplitRuns(0, state.typed.Length))
                {
                    var filter = new FontFilter { style = style };
                    if (!runSupports.TryGetValue(style.Font, out var covered))
                    {
                        runSupports[style.Font] = covered = string.Concat(allRuns.Where(filter.SameFont).Select(r => r.Text));
                    }

                    if (style.Font == IntPtr.Zero || !Document.OwnFontShows(style.Font, fragment, covered))
                    {
                        throw new FontUnusableException();
                    }
                }
            }

            var planned = new List<(int Start, int End, bool Wrap)>();
            var offset = 0;
            // Greedy wrapping within each hard line break. A line keeps taking words while the
            // range still measures within targetWidth, so a single word wider than the target
            // still gets a line of its own.
            foreach (var chunk in state.typed.Split('\n'))
            {
                var start = offset; var end = offset + chunk.Length; offset = end + 1;
                var pending = -1; var pendingEnd = -1;
                var at = start;
                while (at < end)
                {
                    while (at < end && state.typed[at] == ' ')
                    {
                        at++;
                    }
                    if (at >= end)
                    {
                        break;
                    }

                    var wordStart = at;
                    while (at < end && state.typed[at] != ' ')
                    {
                        at++;
                    }
                    if (pending < 0)
                    {
                        pending = wordStart; pendingEnd = at;
                        continue;
                    }
                    if (state.MeasureRange(pending, at) <= targetWidth)
                    {
                        pendingEnd = at;
                        continue;
                    }
                    // Lines ended by wrapping carry Wrap = true. The last line of each hard break
                    // carries false, and an empty hard line becomes a zero-length entry.
                    planned.Add((pending, pendingEnd, true));
                    pending = wordStart; pendingEnd = at;
                }
                planned.Add(pending < 0 ? (start, start, false) : (pending, pendingEnd, false));
            }
            // Trailing empty lines are dropped, so a typed text ending in '\n' does not add blank
            // lines.
            while (planned.Count > 0 && planned[^1].Start == planned[^1].End)
            {
                planned.RemoveAt(planned.Count - 1);
            }
            state.fresh = [];
            for (var n = 0; n < planned.Count; n++)
            {
                var chunk = state.SplitRuns(planned[n].Start, planned[n].End);
                var chunkWidth = state.MeasureParts(chunk);
                // The start x depends on layout: the locked right edge for a single line, the ink
                // right edge for right-aligned text, the ink centre for centred text, and
                // otherwise the leftmost row origin.
                var left = minX;
                if (rightEdgeLocked && planned.Count == 1)
                {
                    left = maxRight - chunkWidth;
                }
                else if (rightAligned)
                {
                    left = state.inkRight - chunkWidth;
                }
                else if (leftRag)
                {
                    left = (state.inkLeft + state.inkRight) / 2 - chunkWidth / 2;
                }
                // Unjustified lines, and the last line of each hard break, are drawn piece by
                // piece at their natural widths.
                if (!ragRight || !planned[n].Wrap)
                {
                    foreach (var (style, fragment) in chunk)
                    {
                        state.DrawPiece(style, fragment, left, n);
                        left += state.MeasureWidth(style, fragment);
                    }
                    continue;
                }
                // Justified lines are split into words that keep their trailing spaces, so
                // widening happens only after spaces.
                var words = new List<(Run Style, string Fragment)>();
                foreach (var (style, fragment) in chunk)
                {
                    for (var pos = 0; pos < fragment.Length;)
                    {
                        var stop = pos;
                        while (stop < fragment.Length && fragment[stop] != ' ')
                        {
                            stop++;
                        }
                        while (stop < fragment.Length && fragment[stop] == ' ')
                        {
                            stop++;
                        }
                        words.Add((style, fragment.Substring(pos, stop - pos)));
                        pos = stop;
                    }
                }
                while (words.Count > 0 && words[^1].Fragment.Trim().Length == 0)
                {
                    words.RemoveAt(words.Count - 1);
                }
                var gaps = words.Take(Math.Max(0, words.Count - 1)).Count(w => w.Fragment.EndsWith(' '));
                // The natural width counts every word but the last in full, and only the last
                // word's ink without its trailing spaces.
                var gapTotal = words.Take(Math.Max(0, words.Count - 1)).Sum(state.MeasurePart) + (words.Count > 0 ? state.MeasureInk(words[^1].Style, words[^1].Fragment.TrimEnd()) : 0);
                // The spare width up to rightContent is shared equally among the gaps. A negative
                // share, or one above 0.9 times the size, is dropped and the line is drawn at
                // natural width.
                var gap = gaps > 0 ? (rightContent - minX - gapTotal) / gaps : 0.0;
                if (gap < 0 || gap > baseSize * 0.9)
                {
                    gap = 0;
                }
                for (var k = 0; k < words.Count; k++)
                {
                    state.DrawPiece(words[k].Style, words[k].Fragment, left, n);
                    left += state.MeasureWidth(words[k].Style, words[k].Fragment) + (words[k].Fragment.EndsWith(' ') ? gap : 0);
                }
            }
            // Three old rows becoming four lines with pitch 14 give dy = 14, so content below
            // moves down by 14 page units.
            var dy = (planned.Count - rows.Count) * state.pitch;
            var reloaded = false;
            var created = false;
            if (Math.Abs(dy) > 0.01)
            {
                var scan = VisibleBox(p);
                var scanBottom = scan.Item2;
                var scanTop = scan.Item4;
                // The floor sits 7% of the visible height above its bottom; nothing below it is
                // moved.
                var scanFloor = scanBottom + (scanTop - scanBottom) * 0.07;
                var global = Pdfium.FPDFPage_GetRotation(p) == 0;
                var shifted = new List<IntPtr>();
                var shiftedBottom = double.MaxValue;
                if (global)
                {
                    var total2 = Pdfium.FPDFPage_CountObjects(p);
                    for (var i = 0; i < total2; i++)
                    {
                        var o = Pdfium.FPDFPage_GetObject(p, i);
                        var filter = new HandleFilter { handle = o };
                        if (runs.Any(filter.SameHandle))
                        {
                            continue;
                        }
                        if (Pdfium.FPDFPageObj_GetBounds(o, out var l, out var b, out var r, out var tt) == 0)
                        {
                            continue;
                        }
                        // An object is moved only if its top is at most ScanCoverage pitches above
                        // the paragraph's lowest bottom, its centre is at or below that bottom,
                        // its top is above the floor, and it overlaps the paragraph horizontally.
                        if (tt > lockY + state.pitch * ScanCoverage)
                        {
                            continue;
                        }
                        if ((tt + b) / 2 > lockY)
                        {
                            continue;
                        }
                        if (tt < scanFloor)
                        {
                            continue;
                        }
                        if (r <= minBaseline || l >= maxRight)
                        {
                            continue;
                        }
                        shifted.Add(o);
                        shiftedBottom = Math.Min(shiftedBottom, b);
                    }
                }
                // Objects are moved when the text shrinks, when nothing qualifies, or when the
                // lowest moved bottom still stays on or above the floor. A growing paragraph that
                // would push content below the floor, or one on a rotated page, sets created
                // instead.
                if (global && (dy < 0 || shifted.Count == 0 || shiftedBottom - dy >= scanFloor))
                {
                    foreach (var o in shifted)
                    {
                        Document.Reshape(o, Affine.Translate(0, -dy));
                    }
                    reloaded = shifted.Count > 0;
                }
                else if (dy > 0 && (shifted.Count > 0 || !global))
                {
                    created = true;
                }
            }
            // Old runs, their twins and the consumed overlapping objects are discarded only after
            // all measuring that reads their handles is done.
            foreach (var r in runs)
            {
                Document.Discard(r.Handle);
            }
            foreach (var t in state.twins)
            {
                Document.Discard(t.Handle);
            }
            foreach (var o in consumed)
            {
                Document.Discard(o);
            }
            // The transform is read again after the page changes, so the new bounds map through
            // the current view.
            viewToPage = ViewToPage(p);
            var pageToViewN = viewToPage.Invert();
            RectD? box2 = null;
            foreach (var o in state.fresh)
            {
                Document.Insert(p, o);
                if (Pdfium.FPDFPageObj_GetBounds(o, out var l, out var b, out var r, out var tt) != 0)
                {
                    var rect = pageToViewN.MapBounds(l, b, r, tt);
                    box2 = box2.HasValue ? Union(box2.Value, rect) : rect;
                }
            }

            // The box falls back to the first row's old view box when no inserted object reports
            // bounds.
            return new ParagraphEdit(box2 ?? rows[0].View, planned.Count, rows.Count, reloaded, created, false);
        }
    }

    /// <summary>
    /// The working state of one paragraph rebuild: the selection, the typed text with one style per
    /// character, the old layout (baselines, pitch, ink edges) and the new objects drawn so far.
    /// Widths are in page units; a style's matrix scale is applied to its font size.
    /// </summary>
    private sealed class EditState
    {
        public CoreParagraphEditRequest painter;
        public HashSet<int> wanted;
        public List<Run> twins;
        public string typed;
        public Run[] styles;
        public Dictionary<Run, double> rise;
        public Dictionary<Row, double> lineBase;
        public double firstBaseline;
        public double pitch;
        public List<double> rowLeft;
        public List<double> rowRight;
        public double edge;
        public double inkLeft;
        public double inkRight;
        public Dictionary<(Run, string), double> inkCache;
        /// <summary>The substitute font chosen for each style, when one is used.</summary>
        public Dictionary<Run, string> barOf;
        public List<nint> fresh;

        internal bool IsWanted(Run r) => wanted.Contains(r.Index);
        internal bool IsOutsideSelection(Run r) => !wanted.Contains(r.Index);
        internal double GetLineBase(Row row) => lineBase[row];
        internal bool NearInkLeft(double x) => Math.Abs(x - inkLeft) <= edge;
        internal bool NearInkRight(double x) => Math.Abs(x - inkRight) <= edge;
        internal bool RowNearInkRight(int row) => NearInkRight(rowRight[row]);
        internal bool RowCentered(int row) => Math.Abs((rowLeft[row] + rowRight[row]) / 2 - (inkLeft + inkRight) / 2) <= edge;

        /// <summary>Cuts typed[start..end) into pieces of one style each, in order.</summary>
        internal List<(Run Style, string Fragment)> SplitRuns(int start, int end)
        {
            var parts = new List<(Run Style, string Fragment)>();
            for (var i = start; i < end;)
            {
                var j = i + 1;
                while (j < end && ReferenceEquals(styles[j], styles[i])) j++;
                parts.Add((styles[i], typed.Substring(i, j - i)));
                i = j;
            }
            return parts;
        }

        internal double MeasureRange(int start, int end) => MeasureParts(SplitRuns(start, end));
        internal double MeasureParts(List<(Run Style, string Fragment)> parts) => parts.Sum(MeasurePart);
        internal double MeasurePart((Run Style, string Fragment) part) => MeasureWidth(part.Style, part.Fragment);

        /// <summary>Advance width of the piece: the sum of its glyph widths, or its bounds when a glyph has none.</summary>
        internal double MeasureWidth(Run style, string fragment)
        {
            if (fragment.Length == 0) return 0;
            var obj = Probe(style, fragment);
            try
            {
                var font = FPDFTextObj_GetFont(obj);
                double advance = 0;
                foreach (var rune in fragment.EnumerateRunes())
                {
                    if (FPDFFont_GetGlyphWidth(font, (uint)rune.Value, style.SizeParam, out var w) == 0) { advance = -1; break; }
                    advance += w;
                }
                if (advance < 0)
                    advance = Pdfium.FPDFPageObj_GetBounds(obj, out var l, out _, out var r, out _) != 0 ? r - l : fragment.Length * style.SizeParam * 0.5;
                return advance * style.Matrix.a;
            }
            finally { Pdfium.FPDFPageObj_Destroy(obj); }
        }

        /// <summary>Width of the piece's visible ink, without the space around it.</summary>
        internal double MeasureInk(Run style, string fragment)
        {
            if (fragment.Trim().Length == 0) return 0;
            if (inkCache.TryGetValue((style, fragment), out var cached)) return cached;
            var obj = Probe(style, fragment);
            try
            {
                return inkCache[(style, fragment)] = Pdfium.FPDFPageObj_GetBounds(obj, out var l, out _, out var r, out _) != 0
                    ? (r - l) * style.Matrix.a : MeasureWidth(style, fragment);
            }
            finally { Pdfium.FPDFPageObj_Destroy(obj); }
        }

        /// <summary>Draws one piece on line n (0 = the first baseline) with its origin at left, in the piece's style.</summary>
        internal void DrawPiece(Run style, string fragment, double left, int line)
        {
            if (fragment.Trim().Length == 0) return;
            var obj = Probe(style, fragment);
            var m = style.Matrix;
            m.e = (float)left;
            m.f = (float)(firstBaseline - line * pitch + rise.GetValueOrDefault(style));
            Pdfium.FPDFPageObj_SetMatrix(obj, ref m);
            Pdfium.FPDFPageObj_SetFillColor(obj, style.Red, style.Green, style.Blue, style.Alpha);
            if (style.Mode > 0) Pdfium.FPDFTextObj_SetTextRenderMode(obj, style.Mode);
            if (painter.substituteFont == null) painter.Document.Expect(obj, fragment);
            fresh.Add(obj);
        }

        /// <summary>
        /// A text object for the piece that is not on any page yet: in the style's own font, or
        /// in the substitute font when the request names one.
        /// </summary>
        private nint Probe(Run style, string text)
        {
            var document = painter.Document;
            if (painter.substituteFont != null)
            {
                if (!barOf.TryGetValue(style, out var font))
                    barOf[style] = font = painter.substituteFont == Messages.Messages.SW() ? document.MatchFor(style.Font) : painter.substituteFont;
                return document.NewTextObject(text, style.SizeParam, font);
            }
            var obj = Pdfium.FPDFPageObj_CreateTextObj(document._doc, style.Font, style.SizeParam);
            if (obj != IntPtr.Zero && Pdfium.FPDFText_SetText(obj, text) != 0) return obj;
            if (obj != IntPtr.Zero) Pdfium.FPDFPageObj_Destroy(obj);
            throw new FontUnusableException();
        }
    }

    /// <summary>Whether another run starts (leading) or ends (trailing) where the box does, within a point.</summary>
    private sealed class EdgeMatcher
    {
        public RectD box;

        internal bool IsLeadingEdge(Run r) => Math.Abs(r.View.X - box.X) < 1;
        internal bool IsTrailingEdge(Run r) => Math.Abs(r.View.Right - box.Right) < 1;
    }

    private sealed class FontFilter
    {
        public Run style;

        internal bool SameFont(Run r) => r.Font == style.Font;
    }

    private sealed class HandleFilter
    {
        public nint handle;

        internal bool SameHandle(Run r) => r.Handle == handle;
    }

    /// <summary>A run whose view box lies within a point of this box on every side.</summary>
    private sealed class BoxMatcher
    {
        public RectD box;

        internal bool MatchesBox(Run r) => Math.Abs(r.View.X - box.X) < 1 && Math.Abs(r.View.Y - box.Y) < 1
            && Math.Abs(r.View.Right - box.Right) < 1 && Math.Abs(r.View.Bottom - box.Bottom) < 1;
    }
}
