/*
 * Rewrites, reads and inspects PDF pages through two libraries: PDFsharp rewrites the raw file
 * when a page's content streams must be wrapped, and the Pdfium calls read objects, text, fonts
 * and bitmaps inside WithPage callbacks. IsolateTextSettings wraps a page's streams once, then
 * reloads the document from the rewritten bytes. The link methods merge annotation links with
 * addresses found in the page text; AddLinksFromText turns the text-only ones into annotations.
 * The scan methods build a key for a scanned page, cut or cover pieces of it by rendering the
 * page, and report which areas are already taken.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using WindowsPdf.Core.Native;
using static WindowsPdf.Core.Native.Pdfium;
using Strings = Messages.Messages;

namespace WindowsPdf.Core;

public sealed partial class PdfDocument : IDisposable
{
    /// <summary>Wraps the content streams of one page in a pair of extra streams, so that the state they
    /// leave behind does not reach what is drawn after them.</summary>
    /// <remarks>Returns the rewritten file, or null when the page is already wrapped, keeps no settings,
    /// or cannot be read.</remarks>
    private static byte[] WrapPageContent(byte[] pdf, int page, string password, out bool alreadyWrapped)
    {
        // Cleared before any early return, so callers only see true when the wrap test below
        // actually ran.
        alreadyWrapped = false;
        try
        {
        using var input = new MemoryStream(pdf);
        using var doc = string.IsNullOrEmpty(password)
            ? PdfSharp.Pdf.IO.PdfReader.Open(input, PdfDocumentOpenMode.Modify)
            : PdfSharp.Pdf.IO.PdfReader.Open(input, password, PdfDocumentOpenMode.Modify);
        // An index past the last page gives null rather than an exception.
        if (page >= doc.PageCount) return null;

        var p = doc.Pages[page];
        // Contents may be a reference, a direct array or a single stream; each is resolved before
        // its shape is checked.
        var content = p.Elements["/Contents"] is PdfReference reference
            ? reference.Value : p.Elements["/Contents"];
        var streams = new List<PdfDictionary>();
        if (content is PdfArray array)
        {
            foreach (var item in array.Elements)
            {
                // Any array entry that is not a stream dictionary makes the whole page
                // unwrappable, so nothing is half-rewritten.
                if ((item is PdfReference r ? r.Value : item) is not PdfDictionary d || d.Stream == null)
                    return null;
                streams.Add(d);
            }
        }
        else if (content is PdfDictionary single && single.Stream != null)
            streams.Add(single);
        else return null;

        var parts = streams.Select(d => d.Stream.UnfilteredValue).ToArray();
        // The wrap test reads each stream's unfiltered bytes as trimmed text; it needs at least
        // three streams, a first one that trims to "q", and a later one that trims to "Q".
        alreadyWrapped = parts.Length >= 3
            && Encoding.ASCII.GetString(parts[0]).Trim() == "q"
            && parts.Skip(1).Any(x => Encoding.ASCII.GetString(x).Trim() == "Q");
        // A page that is already wrapped, or whose streams fail KeepsSettings, keeps its content
        // untouched.
        if (alreadyWrapped || !KeepsSettings(parts)) return null;

        var next = new PdfArray(doc);
        next.Elements.Add(Stream(" q\n").Reference);
        // Every existing stream must be an indirect object to be listed by reference; a direct
        // stream throws here, and the catch below turns that into null.
        foreach (var d in streams) next.Elements.Add(d.Reference ?? throw new FormatException(Strings.FH()));
        next.Elements.Add(Stream("Q \n").Reference);
        p.Elements["/Contents"] = next;

        using var o = new MemoryStream();
        // The rewritten file is returned as bytes; the caller reloads from them, and this method
        // changes nothing else.
        doc.Save(o, false);
        return o.ToArray();

        PdfDictionary Stream(string text)
        {
            var s = new PdfDictionary(doc);
            // The new stream is registered as an indirect object first, so its Reference is valid
            // when added to the array.
            doc.Internals.AddObject(s);
            s.CreateStream(Encoding.ASCII.GetBytes(text));
            return s;
        }
        }
        catch (Exception e) when (e is not OutOfMemoryException) { return null; }
    }

    /// <summary>Whether the page can be changed as it is; a page whose content gets wrapped first
    /// is reloaded and reported as not ready.</summary>
    private bool IsolateTextSettings(int index)
    {
        // Nothing is wrapped while _pageDepth is above zero or while the document handle is zero.
        if (_pageDepth > 0 || _doc == IntPtr.Zero) return false;

        // Pages already recorded in _pagesSafe skip the whole check.
        if (_pagesSafe.Contains(PageMark(index))) return true;

        // A page without a single object has nothing to guard.
        if (!WithPageCore(index, p => FPDFPage_CountObjects(p) > 0, false)) return true;

        // The wrap runs on a full byte copy of the current document with the stored password.
        var wrapped = WrapPageContent(ToBytes(), index, _password, out var alreadyWrapped);
        // Reload replaces the document; the modified flag is saved and restored around it, and
        // false tells the caller this page changed under it.
        if (wrapped != null) { var m = IsModified; Reload(wrapped); IsModified = m; return false; }
        // With no rewrite, the page is ready as it is.
        return true;
    }

    /// <summary>
    /// Collects the web links of every page, then returns a flattened copy of the document
    /// together with those links.
    /// </summary>
    public (PdfDocument Flat, List<List<LayoutLink>> Layouts) PrepareForExport()
    {
        // Links are gathered from this document before the flat copy exists, so they come from the
        // unflattened pages; only links with a web address are kept.
        var layouts = Enumerable.Range(0, PageCount)
            .Select(i => GetPageLinks(i)
                .Where(l => l.Uri != null)
                .Select(l => new LayoutLink(l.Bounds, l.Uri)).ToList())
            .ToList();
        var flat = FromBytes(ToBytes(), _password);
        // If flattening fails, the copy is disposed before the exception goes on, so the caller
        // never holds a half-made copy.
        try { flat.Flatten(); }
        catch { flat.Dispose(); throw; }
        return (flat, layouts);
    }

    /// <summary>Reads the layout of one page, with the given links attached.</summary>
    public PageLayout ExtractLayout(int page, IReadOnlyList<LayoutLink> links = null, bool pictures = true)
    {
        // A null link list becomes an empty one, so layout building never checks for null.
        links ??= Array.Empty<LayoutLink>();
        var request = new LayoutRequest { pictures = pictures, LayoutDocument = this, links = links, page = page };
        return WithPage<PageLayout>(request.page, request.Build, false);
    }

    /// <summary>Turns one row of characters into a line of styled spans.</summary>
    private LayoutLine ToLine(Row row, Dictionary<nint, (string, bool, bool)> styles, IReadOnlyList<LayoutLink> links)
    {
        var builder = new LineBuilder
        {
            styles = styles,
            links = links,
            spans = new List<LayoutSpan>(),
            text = new StringBuilder(),
            current = null,
        };
        // Consecutive characters that share the same run object, by reference, are joined into one
        // span; a new run flushes the text gathered so far.
        foreach (var (ch, run) in RowChars(row))
        {
            if (!ReferenceEquals(run, builder.current))
            {
                builder.Flush();
                builder.current = run;
            }
            builder.text.Append(ch);
        }
        builder.Flush();
        // A row that produced no span still gets one default span of size 10, so every line has at
        // least one span.
        if (builder.spans.Count == 0)
            builder.spans.Add(new LayoutSpan(Strings.at(), Strings.cg(), 10, false, false, Rgba.Black, null));

        int last = builder.spans.Count - 1;
        // Only the last span loses trailing whitespace; spaces between spans stay.
        builder.spans[last] = builder.spans[last] with { Text = builder.spans[last].Text.TrimEnd() };

        bool upright = row.Runs.All(r => r.Upright);
        // When every run is upright the baseline is the first run's OriginY; otherwise the bottom
        // of the row's view box stands in.
        return new LayoutLine(row.View, upright ? row.First.OriginY : row.View.Bottom, upright, builder.spans);
    }

    /// <summary>Family, bold and italic of a Pdfium font.</summary>
    private static (string, bool, bool) FontStyleOf(nint font)
    {
        // A null font handle gives a default family, neither bold nor italic.
        if (font == IntPtr.Zero) return (Strings.cg(), false, false);

        string name = Strings.S();
        // The first call with a null buffer only asks for the needed size; a size of 1 or less
        // holds no name, and the name stays as set above.
        int length = (int)FPDFFont_GetBaseFontName(font, null, (nuint)0);
        if (length > 1)
        {
            var buffer = new byte[length];
            FPDFFont_GetBaseFontName(font, buffer, (nuint)length);
            // The name ends at the first zero byte; if there is none, the whole buffer is used.
            int end = Array.IndexOf(buffer, (byte)0);
            name = Encoding.UTF8.GetString(buffer, 0, end >= 0 ? end : length);
        }

        // A negative flags result is clamped to 0, so no flag bit reads as set.
        int flags = Math.Max(0, FPDFFont_GetFlags(font));
        int weight = FPDFFont_GetWeight(font);
        var lower = name.ToLowerInvariant();
        // Bold holds when any one test passes: weight of at least 600, the flag bit 262144, or a
        // marker string in the lower-cased name.
        bool bold = weight >= 600 || (flags & 262144) != 0 || lower.Contains(Strings.Cj());
        bool italic = (flags & 64) != 0 || lower.Contains(Strings.CM()) || lower.Contains(Strings.Cm())
            || FPDFFont_GetItalicAngle(font, out int angle) != 0 && angle != 0;
        // Flag bit 2 is passed on as serif and bit 1 as fixed pitch; they only matter when
        // FontFamilyName falls back to a generic family.
        return (FontFamilyName(name, (flags & 2) != 0, (flags & 1) != 0), bold, italic);
    }

    /// <summary>A family name usable for drawing, made from a PDF base font name.</summary>
    internal static string FontFamilyName(string pdfName, bool serif = false, bool fixedPitch = false)
    {
        // Names that start with this prefix are handled as if empty, which leads to the generic
        // fallback below.
        if (pdfName.StartsWith(Strings.FI(), StringComparison.OrdinalIgnoreCase))
            pdfName = Strings.S();

        string name = pdfName;
        int plus = name.IndexOf('+');
        // A plus sign at position 1 to 7 ends a prefix that is dropped, so "ABCDEF+Name" becomes
        // "Name"; a plus at position 0 or later than 7 is kept.
        if (plus > 0 && plus <= 7) name = name.Substring(plus + 1);

        int cut = name.IndexOfAny(new[] { '-', ',' });
        // Everything from the first hyphen or comma is cut off, so "Name-Bold" and "Name,Italic"
        // both give "Name".
        if (cut > 0) name = name.Substring(0, cut);

        foreach (var suffix in new[] { Strings.Fi(), Strings.FJ(), Strings.Fj() })
        {
            // A suffix is removed only when more than two characters would remain, so a short name
            // is never reduced to its suffix; each suffix is tested once, in list order.
            if (name.Length > suffix.Length + 2 && name.EndsWith(suffix, StringComparison.Ordinal))
                name = name.Substring(0, name.Length - suffix.Length);
        }
        foreach (var suffix in new[] { Strings.FK(), Strings.Fk(), Strings.FL(), Strings.Ci(), Strings.Fl(), Strings.FM(), Strings.cY() })
        {
            if (name.Length > suffix.Length + 2 && name.EndsWith(suffix, StringComparison.Ordinal))
                name = name.Substring(0, name.Length - suffix.Length);
        }

        name = name.Replace('_', ' ').Trim();
        // The lookup key drops one string and is lower-cased, so a few known names map to fixed
        // families whatever their spacing or case.
        var key = name.Replace(Strings.at(), Strings.S()).ToLowerInvariant();
        if (key == Strings.cm()) return Strings.cg();
        if (key == Strings.CU() || key == Strings.Fm() || key == Strings.cN()) return Strings.FN();
        if (key == Strings.CS() || key == Strings.cn()) return Strings.Fn();

        // An empty name, or one starting with these prefixes, gets a generic family chosen from
        // the fixed-pitch flag first and then the serif flag.
        if (name.Length == 0 || name.StartsWith(Strings.FO(), StringComparison.OrdinalIgnoreCase)
            || name.StartsWith(Strings.Fo(), StringComparison.Ordinal) && name.Length <= 6)
            return fixedPitch ? Strings.Fn() : serif ? Strings.FN() : Strings.cg();

        return Regex.Replace(name, Strings.FP(), Strings.at());
    }

    public System.Collections.Generic.List<PageLink> GetPageLinks(int page)
    {
        // Link annotations come first; only those without a web address get an internal target
        // page, the rest carry -1.
        var addresses = new System.Collections.Generic.List<PageLink>();
        foreach (var annot in GetComments(page).Where(c => c.Kind == CommentKind.Link))
            addresses.Add(new PageLink(annot.Bounds, annot.Uri, annot.Uri == null ? InternalTarget(page, annot.Index) : -1, annot.Index));
        // Only the annotation links counted here are compared against text finds, so two text
        // finds never hide each other.
        var real = addresses.Count;
        foreach (var found in TextAddresses(page))
        {
            // A real link lying under the same characters is a better address than the found text.
            var matcher = new LinkOverlapMatcher { found = found };
            if (!addresses.Take(real).Any(matcher.Matches)) addresses.Add(found);
        }
        return addresses;
    }

    static double Overlap(RectD a, RectD b)
    {
        // Overlap is the intersection area as a share of b's area; for a at (0,0,10,10) and b at
        // (5,5,10,10) it is 5*5/100 = 0.25.
        var intersection = Math.Min(a.Right, b.Right) - Math.Max(a.X, b.X);
        var height = Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Y, b.Y);
        // No intersection, or a b with no width or height, gives 0, which also avoids dividing by
        // zero.
        return intersection <= 0 || height <= 0 || b.Width <= 0 || b.Height <= 0 ? 0 : intersection * height / (b.Width * b.Height);
    }

    /// <summary>The page an internal link annotation jumps to.</summary>
    private int InternalTarget(int page, int annotationIndex)
    {
        var lookup = new AnnotationTargetLookup { annotationIndex = annotationIndex, LinkDocument = this };
        // The target page is read inside WithPage for the page that holds the annotation.
        return WithPage<int>(page, lookup.ResolvePageIndex, false);
    }

    /// <summary>Web addresses written out in the page's text, with the boxes of their characters.</summary>
    private System.Collections.Generic.List<PageLink> TextAddresses(int page) => WithPage(page, p =>
    {
        var addresses = new System.Collections.Generic.List<PageLink>();
        var textPage = FPDFText_LoadPage(p);
        if (textPage == IntPtr.Zero) return addresses;

        try
        {
            // At most 200000 characters are read, which bounds both the buffer and the search.
            int charCount = Math.Min(FPDFText_CountChars(textPage), 200000);
            if (charCount <= 0) return addresses;

            var text = new char[charCount];
            for (int i = 0; i < charCount; i++)
            {
                uint unicode = FPDFText_GetUnicode(textPage, i);
                // Code points that are zero or above the 16-bit range become spaces, so each array
                // index still matches Pdfium's character index.
                text[i] = unicode is 0 or >= 0x10000 ? ' ' : (char)unicode;
            }
            var toView = ViewToPage(p).Invert();
            // At most 500 addresses per page are turned into boxes.
            foreach (var address in WebAddresses.Find(new string(text)).Take(500))
            {
                // An address spanning several lines yields several rectangles; each one becomes
                // its own link.
                int rectangles = FPDFText_CountRects(textPage, address.Start, address.Length);
                for (int i = 0; i < rectangles; i++)
                {
                    if (FPDFText_GetRect(textPage, i, out double left, out double top, out double right, out double bottom) == 0) continue;
                    // Pdfium gives left, top, right, bottom; MapBounds takes them in left, bottom,
                    // right, top order.
                    var box = toView.MapBounds(left, bottom, right, top);
                    // Boxes of 1 unit or less in either direction are dropped.
                    if (box.Width > 1 && box.Height > 1) addresses.Add(new PageLink(box, address.Uri, -1, -1));
                }
            }
            return addresses;
        }
        finally { FPDFText_ClosePage(textPage); }
    }, false);

    /// <summary>Adds a link annotation over every web address written in the text of the given pages.
    /// Returns how many links were added.</summary>
    public int AddLinksFromText(IEnumerable<int> pages)
    {
        int added = 0;
        // Links are read per page before any is added on that page, so each found address gets
        // exactly one new annotation here.
        foreach (int i in pages)
            foreach (var link in GetPageLinks(i).Where(l => l.FromText))
            {
                AddLink(i, link.Bounds, link.Uri);
                added++;
            }
        return added;
    }

    /// <summary>
    /// A key for a scanned page: the name of its largest picture plus the page's size and rotation.
    /// Null when pictures cover too little of the page, or when the page carries readable text of its own.
    /// </summary>
    public string ScanKey(int page) => WithPage(page, p =>
    {
        double width = FPDF_GetPageWidth(p);
        double height = FPDF_GetPageHeight(p);
        // Pages smaller than one unit in either direction have no key.
        if (width < 1 || height < 1) return null;

        var toView = ViewToPage(p).Invert();
        // The page is sampled as a 40 by 40 grid of cell centres; a cell counts as covered when
        // the centre lies inside any image or form box.
        var covered = new bool[1600];
        nint largest = IntPtr.Zero;
        double largestArea = 0;
        bool marked = false;
        var texts = new List<nint>();
        int count = FPDFPage_CountObjects(p);
        for (int i = 0; i < count; i++)
        {
            var obj = FPDFPage_GetObject(p, i);
            var kind = (PdfObjectKind)FPDFPageObj_GetType(obj);
            // A marked object only records that the page carries the mark; such objects take no
            // part in coverage or text counting.
            if (HasMark(obj, Strings.fR()))
                marked = true;
            else if (kind == PdfObjectKind.Text)
                texts.Add(obj);
            else if (kind == PdfObjectKind.Image || kind == PdfObjectKind.Form)
            {
                if (FPDFPageObj_GetBounds(obj, out float left, out float bottom, out float right, out float top) == 0) continue;
                var box = toView.MapBounds(left, bottom, right, top);
                for (int row = 0; row < 40; row++)
                    for (int column = 0; column < 40; column++)
                        if (box.Contains(new PointD((column + 0.5) * width / 40, (row + 0.5) * height / 40), 0))
                            covered[row * 40 + column] = true;
                // The largest image or form box by area becomes the object named in the key.
                if (box.Width * box.Height > largestArea)
                {
                    largestArea = box.Width * box.Height;
                    largest = obj;
                }
            }
        }

        // At least 960 of the 1600 cells, that is 60 per cent of the page, must be covered.
        if (largest == IntPtr.Zero || covered.Count(c => c) < 960) return null;

        // Text is only counted on pages without the mark; hidden text is skipped, and 100 visible
        // non-space characters rule out a scan.
        if (!marked && texts.Count > 0)
        {
            int letters = 0;
            var textPage = FPDFText_LoadPage(p);
            try
            {
                foreach (var obj in texts)
                {
                    if (IsHiddenText(obj) || textPage == IntPtr.Zero) continue;
                    letters += ReadObjectText(obj, textPage).Count(c => !char.IsWhiteSpace(c));
                    if (letters >= 100) return null;
                }
            }
            finally
            {
                if (textPage != IntPtr.Zero) FPDFText_ClosePage(textPage);
            }
        }

        // The key joins the largest object's name with width, height and rotation formatted in the
        // invariant culture, so it reads the same on every system.
        return ImageName(largest)
            + string.Format(CultureInfo.InvariantCulture, Strings.fr(), width, height, FPDFPage_GetRotation(p));
    }, false);

    /// <summary>Cuts a piece out of the scan into an image object of its own, covering the place it came
    /// from with paper colour. Returns the index of the new object.</summary>
    public int LiftScanPiece(int page, RectD area)
    {
        // The piece is cut before the area is covered, because CutPiece renders the page and would
        // otherwise pick up the patch.
        var (pixels, width, height, paper, box) = CutPiece(page, area);
        CoverScanArea(page, box, paper);
        AddImage(page, pixels, width, height, box);
        // The result is the index of the last object on the page after the image was added.
        return CountObjects(page) - 1;
    }

    /// <summary>Covers a piece of the scan with paper colour.</summary>
    public void EraseScanPiece(int page, RectD area)
    {
        // Erasing reuses the cut only for its paper colour and box; the pixels are thrown away.
        var (_, _, _, paper, box) = CutPiece(page, area);
        CoverScanArea(page, box, paper);
    }

    /// <summary>Renders the area, samples its paper colour and returns its pixels with everything
    /// close to the paper made transparent, along with the area actually cut.</summary>
    private (byte[], int, int, Rgba, RectD) CutPiece(int page, RectD area)
    {
        var size = GetPageSize(page);
        // The area is padded by one unit on every side and clamped to the page.
        double left = Math.Clamp(area.X - 1, 0, size.Width - 1);
        double top = Math.Clamp(area.Y - 1, 0, size.Height - 1);
        var padded = new RectD(left, top,
            Math.Max(1, Math.Min(size.Width, area.Right + 1) - left),
            Math.Max(1, Math.Min(size.Height, area.Bottom + 1) - top));
        // Scale is at most 300/72 and is lowered so the page has at most 4e7 pixels; a 612 by 792
        // page gives sqrt(4e7/484704) ≈ 9.08, so the cap 4.17 applies.
        double scale = Math.Min(300.0 / 72, Math.Sqrt(4e7 / Math.Max(1, size.Width * size.Height)));

        var rendered = Render(page, scale, false, null);
        int x0 = Math.Clamp((int)Math.Floor(padded.X * scale), 0, rendered.Width - 1);
        // Pixel bounds are clamped so the cut is at least one pixel wide and tall and stays inside
        // the bitmap.
        int x1 = Math.Clamp((int)Math.Ceiling(padded.Right * scale), x0 + 1, rendered.Width);
        int y0 = Math.Clamp((int)Math.Floor(padded.Y * scale), 0, rendered.Height - 1);
        int y1 = Math.Clamp((int)Math.Ceiling(padded.Bottom * scale), y0 + 1, rendered.Height);
        // The paper colour is sampled from the cut region of the rendered page.
        var paper = OcrService.SampleColours(rendered, new RectD(x0, y0, x1 - x0, y1 - y0)).Item1;

        int width = x1 - x0;
        int height = y1 - y0;
        var pixels = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // Rendered pixels are stored blue, green, red, alpha, four bytes each, with rows
                // Stride bytes apart.
                int source = (y0 + y) * rendered.Stride + (x0 + x) * 4;
                int target = (y * width + x) * 4;
                byte blue = rendered.Pixels[source];
                byte green = rendered.Pixels[source + 1];
                byte red = rendered.Pixels[source + 2];
                // Distance to the paper is the largest difference over the three channels.
                int distance = Math.Max(Math.Abs(blue - paper.B), Math.Max(Math.Abs(green - paper.G), Math.Abs(red - paper.R)));
                pixels[target] = blue;
                pixels[target + 1] = green;
                pixels[target + 2] = red;
                // Alpha ramps from 0 at distance 18 to 255 at distance 48; distance 33 gives
                // 15*255/30 = 127.
                pixels[target + 3] = (byte)Math.Clamp((distance - 18) * 255 / 30, 0, 255);
            }
        }
        // The returned box comes from the whole-pixel bounds, so it can be slightly larger than
        // the padded area.
        return (pixels, width, height, paper, new RectD(x0 / scale, y0 / scale, width / scale, height / scale));
    }

    /// <summary>
    /// Covering writes an empty text line whose background is the paper colour, through
    /// ReplaceScanLine.
    /// </summary>
    private void CoverScanArea(int page, RectD box, Rgba paper)
        => ReplaceScanLine(page, new CoveredTextLine(Strings.S(), box, box.X, box.Bottom, 1f, paper, Rgba.Black), Strings.BY());

    /// <summary>An image's size and content hash; for other objects, their bounds.</summary>
    private string ImageName(nint obj)
    {
        // Objects that are not images are named by their bounds instead of their pixels.
        if ((PdfObjectKind)FPDFPageObj_GetType(obj) != PdfObjectKind.Image)
        {
            FPDFPageObj_GetBounds(obj, out float left, out float bottom, out float right, out float top);
            return string.Format(CultureInfo.InvariantCulture, Strings.Fp(), left, bottom, right, top);
        }

        // The first call with a null buffer gives the decoded size; sizes that are zero or do not
        // fit an int leave the data empty.
        long length = (long)FPDFImageObj_GetImageDataDecoded(obj, null, CreateCULong(0L)).Value;
        var data = new byte[length > 0 && length < int.MaxValue ? length : 0];
        if (data.Length != 0)
            FPDFImageObj_GetImageDataDecoded(obj, data, CreateCULong(length));
        // The name joins the data length with a hex prefix of the SHA-256 hash of the decoded
        // data.
        return data.Length + Strings.FQ() + Convert.ToHexString(SHA256.HashData(data), 0, AnnotStrikeout);
    }

    /// <summary>Areas of the page already taken by visible text or by objects we placed.</summary>
    public List<RectD> TakenScanAreas(int page) => WithPage(page, p =>
    {
        var areas = new List<RectD>();
        var toView = ViewToPage(p).Invert();
        int count = FPDFPage_CountObjects(p);
        for (int i = 0; i < count; i++)
        {
            var obj = FPDFPage_GetObject(p, i);
            // Text counts as taken unless hidden; every other object counts only when it carries
            // the mark.
            bool skip = (PdfObjectKind)FPDFPageObj_GetType(obj) == PdfObjectKind.Text
                ? IsHiddenText(obj)
                : !HasMark(obj, Strings.fR());
            if (!skip && FPDFPageObj_GetBounds(obj, out float left, out float bottom, out float right, out float top) != 0)
                areas.Add(toView.MapBounds(left, bottom, right, top));
        }
        return areas;
    }, false);

    /// <summary>Covers a line of the scan and writes its text over it.</summary>
    public void ReplaceScanLine(int page, CoveredTextLine line, string font = "Helvetica")
    {
        // The line and font are held by the highlighter, whose ApplyHighlight runs inside WithPage
        // with the last argument true, unlike the reading methods here.
        var highlighter = new CoverHighlighter { line = line, HighlightDocument = this, font = font };
        WithPage(page, highlighter.ApplyHighlight, true);
    }

    /// <summary>Covering patches and text for several lines, all at once.</summary>
    public void AddCoveredTextLines(int page, System.Collections.Generic.IReadOnlyList<CoveredTextLine> lines, string font = "Helvetica")
    {
        var applier = new CoverLinesApplier { lines = lines, LineDocument = this, font = font };
        // An empty list returns before the page is opened.
        if (applier.lines.Count == 0) return;
        WithPage(page, applier.ApplyAll, true);
    }

    /// <summary>Whether an image object lets what lies beneath it show through.</summary>
    bool IsSeeThrough(IntPtr page, IntPtr image)
    {
        const int Bgra = 4;

        // Pdfium's own transparency report settles the question before any pixel is read.
        if (FPDFPageObj_HasTransparency(image) != 0) return true; // soft masks, alpha

        var bitmap = FPDFImageObj_GetRenderedBitmap(_doc, page, image);
        if (bitmap == IntPtr.Zero) return true;              // cannot tell; assume it does

        try
        {
            // A bitmap in another format has no alpha to read and is taken as opaque.
            if (FPDFBitmap_GetFormat(bitmap) != Bgra) return false;
            int width = FPDFBitmap_GetWidth(bitmap), height = FPDFBitmap_GetHeight(bitmap);
            int stride = FPDFBitmap_GetStride(bitmap);
            var buffer = FPDFBitmap_GetBuffer(bitmap);
            // A bitmap with no size or no buffer is taken as see-through, like a failed render.
            if (width <= 0 || height <= 0 || buffer == IntPtr.Zero) return true;

            unsafe
            {
                byte* scan = (byte*)buffer;
                for (int y = 0; y < height; y++)
                {
                    byte* pixel = scan + (long)y * stride + 3;    // the fourth byte of a pixel is its alpha
                    for (int x = 0; x < width; x++, pixel += 4)
                        if (*pixel < 250) return true;            // any translucent pixel
                }
            }
            return false;
        }
        finally { FPDFBitmap_Destroy(bitmap); }
    }

    static int GetBlock(IntPtr param, System.Runtime.InteropServices.CULong position,
        IntPtr buffer, System.Runtime.InteropServices.CULong size)
    {
        // The array is read once, so the bounds check and the copy use the same data.
        var data = s_jpeg;
        long p = (long)position.Value, s = (long)size.Value;
        // Returns 0 when there is no data or the requested block runs past its end, and 1 after a
        // full copy.
        if (data == null || p < 0 || s < 0 || p + s > data.Length) return 0;
        Marshal.Copy(data, (int)p, buffer, (int)s);
        return 1;
    }

    /// <summary>Raw content of an image object, whatever container its codec uses.</summary>
    static byte[] RawImageData(IntPtr image)
    {
        // The first call with a null buffer gives the raw size; empty or oversized data gives an
        // empty array.
        long length = (long)FPDFImageObj_GetImageDataRaw(image, null, CreateCULong(0L)).Value;
        if (length <= 0 || length > int.MaxValue) return Array.Empty<byte>();
        var data = new byte[length];
        FPDFImageObj_GetImageDataRaw(image, data, CreateCULong(length));
        return data;
    }

    static System.Collections.Generic.List<string> ImageFilters(IntPtr image)
    {
        var filters = new System.Collections.Generic.List<string>();
        int count = FPDFImageObj_GetImageFilterCount(image);
        for (int i = 0; i < count; i++)
        {
            var name = new byte[64];
            // The returned length counts the trailing zero byte, so length - 1 characters are
            // taken; names longer than 63 bytes are skipped.
            long length = (long)FPDFImageObj_GetImageFilter(image, i, name, CreateCULong(name.Length)).Value;
            if (length > 1 && length <= name.Length) filters.Add(System.Text.Encoding.ASCII.GetString(name, 0, (int)length - 1));
        }
        return filters;
    }

    /// <summary>Renders one page on its own, at the given scale.</summary>
    public RenderedPage RenderWithoutText(int page, double scale)
    {
        var renderer = new TextlessPageRenderer { scale = scale };
        // The page is copied into a one-page document, rendered as its page 0, and that document
        // is disposed afterwards.
        using var single = ExtractPages(new[] { page });
        return single.WithPage<RenderedPage>(0, renderer.RenderWithoutText, false);
    }

    /// <summary>
    /// Whether an address is a web or mail address that may be opened without asking.
    /// </summary>
    public static bool IsOpenableAddress(string uri)
        => Uri.TryCreate(uri, UriKind.Absolute, out var parsed)
           && (parsed.Scheme is "http" or "https" or "mailto");
}
