/*
 * The page operations that PdfDocument.PagesAndText hands to WithPage: searching, collecting text
 * rectangles in a region, rotating, counting and removing marked objects, probing a font for
 * missing glyphs, and drawing text lines, invisible words, rectangles and ellipses. Like the other
 * nested classes, each holds its inputs as fields and exposes one method that takes an open PDFium page handle.
 * Positions arrive in view coordinates and are mapped through ViewToPage(p), or back through its
 * inverse when results are reported.
 */
using WindowsPdf.Core.Native;

namespace WindowsPdf.Core;

public sealed partial class PdfDocument
{
    private sealed class SearchContext
    {
        public string text;
        public bool matchCase;
        public bool wholeWord;
        public int maxHits;
        public List<SearchHit> hits;
    }

    private sealed class PageSearch
    {
        public SearchContext search;
        public int pageIndex;

        /// <summary>
        /// Adds one hit per match on the page, with the match's view-space line rectangles, until
        /// the shared hit limit is reached. Flag 1 is PDFium's match case, flag 2 whole word.
        /// </summary>
        internal void CollectPageHits(nint page)
        {
            nint text = Pdfium.FPDFText_LoadPage(page);
            if (text == nint.Zero) return;
            try
            {
                Affine toView = ViewToPage(page).Invert();
                int flags = (search.matchCase ? 1 : 0) | (search.wholeWord ? 2 : 0);
                nint find = Pdfium.FPDFText_FindStart(text, search.text, Pdfium.CreateCULong(flags), 0);
                if (find == nint.Zero) return;
                try
                {
                    while (search.hits.Count < search.maxHits && Pdfium.FPDFText_FindNext(find) != 0)
                    {
                        var rects = RunRects(text, toView, Pdfium.FPDFText_GetSchResultIndex(find), Pdfium.FPDFText_GetSchCount(find));
                        if (rects.Count > 0) search.hits.Add(new SearchHit(pageIndex, rects));
                    }
                }
                finally { Pdfium.FPDFText_FindClose(find); }
            }
            finally { Pdfium.FPDFText_ClosePage(text); }
        }
    }

    /// <summary>
    /// The view-space rectangles PDFium gives for a run of characters, one per line piece. PDFium
    /// yields left, top, right, bottom, while MapBounds takes left, bottom, right, top.
    /// </summary>
    private static List<RectD> RunRects(nint text, Affine toView, int start, int count)
    {
        var rects = new List<RectD>();
        int n = Pdfium.FPDFText_CountRects(text, start, count);
        for (int i = 0; i < n; i++)
            if (Pdfium.FPDFText_GetRect(text, i, out double left, out double top, out double right, out double bottom) != 0)
                rects.Add(toView.MapBounds(left, bottom, right, top));
        return rects;
    }

    private sealed class RegionRectFinder
    {
        public RectD region;

        /// <summary>
        /// The line rectangles of the text whose characters have their centre inside the region.
        /// Whitespace neither starts nor ends a run, so the words of one line join up.
        /// </summary>
        internal List<RectD> GetRegionRects(nint page)
        {
            var rects = new List<RectD>();
            nint text = Pdfium.FPDFText_LoadPage(page);
            if (text == nint.Zero) return rects;
            try
            {
                Affine toView = ViewToPage(page).Invert();
                int n = Pdfium.FPDFText_CountChars(text), start = -1;
                for (int i = 0; i < n; i++)
                {
                    if (char.IsWhiteSpace((char)FPDFText_GetUnicode(text, i))) continue;
                    bool inside = FPDFText_GetCharBox(text, i, out double l, out double r, out double b, out double t) != 0
                        && region.Contains(toView.Apply((l + r) / 2, (b + t) / 2));
                    if (inside && start < 0) start = i;
                    else if (!inside && start >= 0)
                    {
                        rects.AddRange(RunRects(text, toView, start, i - start));
                        start = -1;
                    }
                }
                if (start >= 0) rects.AddRange(RunRects(text, toView, start, n - start));
            }
            finally { Pdfium.FPDFText_ClosePage(text); }
            return rects;
        }
    }

    private sealed class PageRotator
    {
        public int quarterTurns;

        /// <summary>Adds the quarter turns to the page's /Rotate, wrapping into 0 to 3.</summary>
        internal void Rotate(nint page)
            => Pdfium.FPDFPage_SetRotation(page, (((Pdfium.FPDFPage_GetRotation(page) + quarterTurns) % 4) + 4) % 4);
    }

    private sealed class MarkCounter
    {
        public string mark;

        internal int CountMarkedObjects(nint page)
        {
            int found = 0;
            for (int i = 0, n = Pdfium.FPDFPage_CountObjects(page); i < n; i++)
                if (HasMark(Pdfium.FPDFPage_GetObject(page, i), mark)) found++;
            return found;
        }
    }

    private sealed class MarkRemover
    {
        public string mark;

        internal bool HasMarkedObject(nint page) => new MarkCounter { mark = mark }.CountMarkedObjects(page) > 0;

        /// <summary>
        /// Removes every object carrying the mark, walking from the last object so the indices
        /// still to be visited do not shift. Returns how many were removed.
        /// </summary>
        internal int RemoveMarkedObjects(nint page)
        {
            int removed = 0;
            for (int i = Pdfium.FPDFPage_CountObjects(page) - 1; i >= 0; i--)
            {
                nint obj = Pdfium.FPDFPage_GetObject(page, i);
                if (!HasMark(obj, mark) || Pdfium.FPDFPage_RemoveObject(page, obj) == 0) continue;
                Pdfium.FPDFPageObj_Destroy(obj);
                removed++;
            }
            return removed;
        }
    }

    private sealed class MissingGlyphTester
    {
        public PdfDocument document;
        public nint font;
        /// <summary>The box the font draws for a character it lacks, read once on first need.</summary>
        public (float Left, float Bottom, float Right, float Top)? missing;
        private bool probed;

        /// <summary>
        /// A character is missing when the font draws nothing for it, or draws the same box it draws
        /// for U+FFFF, a code point no font maps.
        /// </summary>
        internal bool IsMissingGlyph(char c)
        {
            var box = document.GlyphBox(font, c.ToString());
            if (box is not { } b || (b.Right - b.Left < 0.01f && b.Top - b.Bottom < 0.01f)) return true;
            if (!probed)
            {
                missing = document.GlyphBox(font, "\uFFFF");
                probed = true;
            }
            return missing is { } m && Math.Abs(m.Left - b.Left) < 0.01f && Math.Abs(m.Bottom - b.Bottom) < 0.01f
                && Math.Abs(m.Right - b.Right) < 0.01f && Math.Abs(m.Top - b.Top) < 0.01f;
        }
    }

    private sealed class AddTextContext
    {
        public double yTop;
        public TextStyle? style;
        public PdfDocument document;
        public double x;
        public string[] lines;

        /// <summary>
        /// Lines run down from yTop, 1.2 sizes apart, each baseline 0.35 of the size below its
        /// row centre; empty lines still take their row.
        /// </summary>
        internal void DrawTextLines(nint page)
        {
            Affine v2p = ViewToPage(page);
            double row = style!.Size * 1.2;
            for (int i = 0; i < lines.Length; i++)
                if (lines[i].Length > 0)
                    document.InsertTextLine(page, v2p, lines[i], x, yTop + (i * row) + (row / 2) + (style.Size * 0.35), style);
        }
    }

    private sealed class InvisibleTextContext
    {
        public IReadOnlyList<(string Text, RectD Box)> words;
        public string? font;
        public PdfDocument document;

        /// <summary>
        /// Sets each word as invisible text stretched over its box, sized to the box height with
        /// the baseline a fifth of the height above the bottom, so it can be selected and searched.
        /// </summary>
        internal void DrawWords(nint page)
        {
            Affine v2p = ViewToPage(page);
            foreach (var (text, box) in words)
            {
                if (string.IsNullOrWhiteSpace(text) || box.Width <= 0 || box.Height <= 0) continue;
                var style = new TextStyle((float)box.Height, null, font ?? "Helvetica", 0, HAlign.Left, false, true, box.Width, null);
                document.InsertTextLine(page, v2p, text, box.X, box.Bottom - (box.Height * 0.2), style, true);
            }
        }
    }

    private sealed class AddRectsContext
    {
        public IReadOnlyList<RectD> rects;
        public Rgba? fill;
        public Rgba? stroke;
        public double strokeWidth;
        public string? blend;
        public PdfDocument document;

        internal void DrawRects(nint page)
        {
            Affine v2p = ViewToPage(page);
            foreach (RectD rect in rects)
            {
                nint path = PolyPath(v2p, Corners(rect), true);
                StylePath(path, fill, stroke, strokeWidth, blend);
                document.Insert(page, path);
            }
        }
    }

    private sealed partial class AddEllipseContext
    {
        public RectD rect;
        public Rgba? fill;
        public Rgba? stroke;
        public double strokeWidth;
        public PdfDocument Document;
    }
}
