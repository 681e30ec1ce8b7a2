/*
 * Wraps one PDFium document handle and does all native work under the lock on Pdfium.Sync. Pages
 * are loaded, acted on and closed through WithPage. Notes, text markup, links and attachments are
 * edited in place on the live handles. Form fields and the outline take another path: the current
 * bytes are rewritten with PdfSharp or PdfOutlines and then reloaded, which replaces every native
 * handle. Every mutator sets IsModified. The loaded bytes live in unmanaged memory that must
 * outlive the document handle, and CloseHandles frees that memory last.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using WindowsPdf.Core.Native;
using static WindowsPdf.Core.Native.Pdfium;
namespace WindowsPdf.Core;
using Messages = global::Messages.Messages;

public sealed partial class PdfDocument : IDisposable
{
    /// <summary>
    /// Takes the current bytes from ToBytes, opens them as a PdfSharp document with the stored
    /// password, lets the caller change that document, and reloads from the saved result. Reload
    /// closes and reopens every handle, so no page or annotation handle taken before this call
    /// stays valid. The lock is held for the whole round trip, so no other locked call can run
    /// between the close and the reload.
    /// </summary>
    private void RewriteForm(Action<PdfSharp.Pdf.PdfDocument> change)
    {
        lock (Pdfium.Sync)
        {
            // The PdfSharp document is disposed when the lambda's scope ends, which is after its
            // bytes have been saved and reloaded.
            using var doc = FormWriter.Open(ToBytes(), _password);
            change(doc);
            Reload(FormWriter.Save(doc));
            IsModified = true;
        }
    }

    // The view rectangle becomes a page rectangle in PDF point coordinates.
    internal double[] PageRectangle(int page, RectD view)
        => WithPage(page, p =>
        {
            // All four corners are mapped, not just two, because the transform may rotate or flip
            // the page; after that, any corner can end up as the minimum or maximum.
            var v2p = ViewToPage(p);
            var corners = new[]
            {
                v2p.Apply(view.X, view.Y), v2p.Apply(view.X + view.Width, view.Y),
                v2p.Apply(view.X, view.Y + view.Height), v2p.Apply(view.X + view.Width, view.Y + view.Height)
            };
            // The result is { minX, minY, maxX, maxY } in page points, the /Rect array that
            // FormWriter receives.
            return new[]
            {
                corners.Min(c => c.X), corners.Min(c => c.Y), corners.Max(c => c.X), corners.Max(c => c.Y)
            };
        });

    /// <summary>
    /// The design is checked before any native work is done. A view rectangle under 6 units on
    /// either side is rejected, so a 5×40 rectangle throws. The page rectangle is computed from the
    /// current page before the round trip starts.
    /// </summary>
    public void AddFormField(int page, RectD bounds, FieldDesign design)
    {
        FormWriter.Check(design);
        if (bounds.Width < 6 || bounds.Height < 6) throw new ArgumentException(Messages.FormOnPage());
        var rect = PageRectangle(page, bounds);
        RewriteForm(doc => FormWriter.Add(doc, page, rect, design));
    }

    /// <summary>
    /// Each of these form edits costs a full serialise-and-reload of the document.
    /// </summary>
    public void DeleteFormField(int page, int index)
        => RewriteForm(doc => FormWriter.Delete(doc, page, index));

    public void MoveFormField(int page, int index, RectD bounds)
    {
        var rect = PageRectangle(page, bounds);
        RewriteForm(doc => FormWriter.Move(doc, page, index, rect));
    }

    public void ChangeFormField(int page, int index, FieldDesign design)
        => RewriteForm(doc => FormWriter.Change(doc, page, index, design));

    /// <summary>
    /// Collects the names of all fields on every page with ordinal comparison, so names that differ
    /// only in case count as different. It then counts n upward from 1 until stem + FormNumber() +
    /// n is not taken. Example: if Text{sep}1 and Text{sep}2 exist, the stem Text returns
    /// Text{sep}3. The set is finite, so the loop always ends.
    /// </summary>
    public string UnusedFieldName(string stem)
    {
        var taken = Enumerable.Range(0, PageCount)
            .SelectMany(GetFormFields)
            .Select(f => f.Name)
            .ToHashSet(StringComparer.Ordinal);
        for (int n = 1; ; n++)
            if (!taken.Contains($"{stem}{Messages.FormNumber()}{n}")) return $"{stem}{Messages.FormNumber()}{n}";
    }

    // The "#rrggbbaa" form kept in /RGBA is read back first; the annotation's
    // own colour is the fallback.
    private static Rgba? ColorOf(IntPtr annot)
    {
        if (TryReadColor(AnnotString(annot, "RGBA"), out var color)) return color;
        // A zero return means no colour could be read, and the comment is then reported with no
        // colour (null).
        if (FPDFAnnot_GetColor(annot, 0, out var r, out var g, out var b, out var a) == 0) return null;
        return new Rgba((byte)r, (byte)g, (byte)b, (byte)a);
    }

    /// <summary>
    /// Accepts only '#' followed by eight hex digits, read as one 32-bit value with red in the high
    /// byte and alpha in the low byte. Example: '#FF800040' gives R 255, G 128, B 0, A 64. Any
    /// other length, a missing '#' or a non-hex digit returns false and leaves color at its
    /// default.
    /// </summary>
    private static bool TryReadColor(string text, out Rgba color)
    {
        color = default;
        if (text.Length != 9 || text[0] != '#' || !uint.TryParse(
            text.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value)) return false;
        color = new Rgba((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value);
        return true;
    }

    /// <summary>
    /// The colour is written twice: once to the engine's colour slot (/C) and once as a /RGBA
    /// string in the form TryReadColor parses. This lets ColorOf return the exact bytes that were
    /// stored, alpha included.
    /// </summary>
    private static void StoreColor(IntPtr annot, Rgba color)
    {
        FPDFAnnot_SetColor(annot, 0, color.R, color.G, color.B, color.A);
        FPDFAnnot_SetStringValue(annot, "RGBA", $"#{color.R:X2}{color.G:X2}{color.B:X2}{color.A:X2}");
    }

    /// <summary>
    /// Builds a content stream for a note icon. It fills a rectangle inset 4% on each side with the
    /// note colour, then strokes three bars running from 22% to 78% of the width. Each point is a
    /// fraction (u, v) of area mapped through v2p, so the drawing follows any rotation the
    /// transform carries. Numbers have at most two decimals and use the invariant culture, because
    /// a comma decimal separator would break the PDF operators.
    /// </summary>
    private static string NoteAppearance(Affine v2p, RectD area, Rgba color)
    {
        string N(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
        string P(double u, double v)
        {
            var q = v2p.Apply(area.X + (u * area.Width), area.Y + (v * area.Height));
            return N(q.X) + " " + N(q.Y);
        }
        var sb = new StringBuilder();
        // The stroke colour is chosen from luma with weights 0.299, 0.587 and 0.114: below 110 out
        // of 255 the bars are white, otherwise black. Example: yellow (255, 255, 0) gives about
        // 226, so black bars; blue (0, 0, 255) gives about 29, so white bars.
        var glyph = color.R * .299 + color.G * .587 + color.B * .114 < 110 ? "1 1 1 RG" : "0 0 0 RG";
        // The rg operator takes fill components from 0 to 1, hence the division by 255. The
        // glyph's RG sets the stroke colour.
        sb.Append("/Tx BMC q ").Append(N(color.R / 255.0)).Append(' ').Append(N(color.G / 255.0))
          .Append(' ').Append(N(color.B / 255.0)).Append(" rg ");
        sb.Append(P(.04, .04)).Append(" m ").Append(P(.96, .04)).Append(" l ")
          .Append(P(.96, .96)).Append(" l ").Append(P(.04, .96)).Append(" l h f ");
        // "1.8 w" sets the line width and "1 J" sets round line caps for the bars.
        sb.Append(glyph).Append(" 1.8 w 1 J ");
        // Three short bars in the opposite tone.
        foreach (var f in new[] { .30, .50, .70 })
            sb.Append(P(.22, f)).Append(" m ").Append(P(.78, f)).Append(" l S ");
        // Q restores the graphics state saved by the q at the start.
        return sb.Append('Q').ToString();
    }

    // Rendering each page once lets the engine build the normal appearances.
    internal void EnsureAppearances()
    {
        // The page count is read once. Each page is then loaded, rendered into a tiny bitmap and
        // closed through WithPage.
        for (int i = 0, n = PageCount; i < n; i++)
            WithPage(i, GenerateAppearances);
    }

    /// <summary>
    /// Renders into a pinned 4×4 pixel buffer of 4 bytes per pixel with a 16-byte stride, so the
    /// engine writes straight into the managed array. The pixels are discarded; only the side
    /// effect of rendering matters.
    /// </summary>
    private static void GenerateAppearances(IntPtr page)
    {
        var pixels = GCHandle.Alloc(new byte[4 * 4 * 4], GCHandleType.Pinned);
        try
        {
            var bitmap = FPDFBitmap_CreateEx(4, 4, 4, pixels.AddrOfPinnedObject(), 4 * 4);
            // If the bitmap cannot be created, the page is skipped without an error, and the
            // finally block still unpins the array.
            if (bitmap == IntPtr.Zero) return;
            FPDF_RenderPageBitmap(bitmap, page, 0, 0, 4, 4, 0, 1);
            // The bitmap is destroyed before the finally block frees the pin, because the bitmap
            // points into the pinned array.
            FPDFBitmap_Destroy(bitmap);
        }
        finally { pixels.Free(); }
    }

    /// <summary>
    /// Any subtype not in this table becomes Other, which GetComments skips.
    /// </summary>
    private static CommentKind KindOf(int subtype) => subtype switch
    {
        AnnotText => CommentKind.Note,
        AnnotHighlight => CommentKind.Highlight,
        AnnotUnderline => CommentKind.Underline,
        AnnotStrikeout => CommentKind.Strikeout,
        AnnotLink => CommentKind.Link,
        AnnotFreeText => CommentKind.FreeText,
        _ => CommentKind.Other
    };

    private static string AnnotString(IntPtr annot, string key)
        => ReadWide((b, n) => FPDFAnnot_GetStringValue(annot, key, b, n));

    // The URI a link annotation points at, or null.
    private string? UriOf(IntPtr annot)
    {
        var link = FPDFAnnot_GetLink(annot);
        if (link == IntPtr.Zero) return null;
        var action = FPDFLink_GetAction(link);
        if (action == IntPtr.Zero || FPDFAction_GetType(action).Value != 3) return null;
        var needed = (long)FPDFAction_GetURIPath(_doc, action, null, Pdfium.CreateCULong(0)).Value;
        if (needed <= 1) return null;
        var buffer = new byte[needed];
        FPDFAction_GetURIPath(_doc, action, buffer, Pdfium.CreateCULong(needed));
        return Encoding.UTF8.GetString(buffer, 0, (int)needed - 1);
    }

    /// <summary>
    /// Walks every annotation on the page by position and keeps every kind except popups and
    /// widgets, in view coordinates. Each PdfComment index is the annotation's position on the page, which is the index
    /// SetCommentText, UpdateComment and DeleteComment take. Each handle is closed after it is
    /// read.
    /// </summary>
#if UNBUILT // first-commit code left out of the build (README); the part after #else runs
    public List<PdfComment> GetComments(int page) => WithPage(page, p =>
    {
        var comments = new List<PdfComment>();
        for (int i = 0, n = FPDFPage_GetAnnotCount(p); i < n; i++)
        {
            var annot = FPDFPage_GetAnnot(p, i);
            var kind = KindOf(FPDFAnnot_GetSubtype(annot));
            if (kind == CommentKind.Other || kind == CommentKind.Link) continue;
            // A markup comment is placed by the first point (x1, y1) of its first quad, as a 1×1
            // rectangle. Notes, and markup with no quads, use the annotation rectangle from
            // ReadBounds.
            var bounds = kind != CommentKind.Note && FPDFAnnot_GetAttachmentPoints(annot, 0,
                out var x1, out var y1, out _, out _, out _, out _, out _, out _) != 0
                ? new RectD(x1, y1, 1, 1) : ReadBounds(annot);
            // The modified date M is passed as raw text, while CreationDate is parsed through
            // DateConvert.FromPdf. Only notes get the Note icon.
            comments.Add(new PdfComment(i, kind, DevicePoint(p, bounds.X, bounds.Bottom),
                AnnotString(annot, "Contents"), AnnotString(annot, "T"),
                AnnotString(annot, "M"), DateConvert.FromPdf(AnnotString(annot, "CreationDate")), Confidence.Known,
                bounds, [bounds], ColorOf(annot),
                kind == CommentKind.Note ? IconKind.Note : IconKind.None, AlignKind.Left, FormField.NoIndex, string.Empty));
            FPDFPage_CloseAnnot(annot);
        }
        return comments;
    });
#else
    public List<PdfComment> GetComments(int page)
        => WithPage<List<PdfComment>>(page, new CommentCollector { page = page, document = this }.CollectComments);
#endif

    /// <summary>
    /// Indexes are per page, so comments from different pages can share an index.
    /// </summary>
    public List<PdfComment> GetAllComments()
    {
        var all = new List<PdfComment>();
        for (int i = 0, n = PageCount; i < n; ++i) all.AddRange(GetComments(i));
        return all;
    }

    /// <summary>
    /// LastOrDefault picks the highest-index match, which is the annotation drawn last when several
    /// overlap, and returns the default when none contains the point, with a two-unit margin.
    /// </summary>
    public PdfComment CommentAt(int page, PointD point)
        => GetComments(page).LastOrDefault(new CommentHitFilter { point = point }.HitsComment);

    /// <summary>
    /// Creates the annotation, maps the view bounds to its page rectangle, and passes setup the
    /// view-to-page transform. PDFium appends new annotations, so the last index on the page is the new one, matching the
    /// index GetComments reports.
    /// </summary>
    private int CreateAnnot(int page, int subtype, RectD bounds, Action<IntPtr, Affine> setup)
    {
        var creation = new AnnotCreation { subtype = subtype, bounds = bounds, setup = setup };
        var index = WithPage<int>(page, creation.CreateAnnotation);
        // IsModified is set only after the annotation was created and placed without an exception.
        IsModified = true;
        return index;
    }

    /// <summary>
    /// The note gets a 20×20 rectangle with its corner at the given point, in view coordinates,
    /// and is yellow when no colour is given. Its flags are set to print only.
    /// </summary>
    public int AddNote(int page, PointD at, string text, string author = "", Rgba? color = null)
    {
        var color2 = color ?? Rgba.Yellow;
        var icon = new RectD(at.X, at.Y, 20, 20);
        var writer = new NoteAnnotationWriter { text = text, author = author, color2 = color2, icon = icon };
        return CreateAnnot(page, AnnotText, icon, writer.WriteNote);
    }

    public int AddTextMarkup(int page, CommentKind kind, IReadOnlyList<RectD> lines, Rgba color,
        string author = "", string text = "")
    {
        // At least one line rectangle is required.
        if (lines.Count == 0) throw new PdfException(Messages.AnnotMarkupNeedsText(), false);
        var subtype = kind switch
        {
            CommentKind.Highlight => AnnotHighlight,
            CommentKind.Underline => AnnotUnderline,
            CommentKind.Strikeout => AnnotStrikeout,
            _ => throw new PdfException(Messages.AnnotNotMarkup(), false)
        };
        // The annotation rectangle is the union of all line rectangles; with a single line, it is
        // that line.
        var bounds = lines[0];
        foreach (var r in lines) bounds = Union(bounds, r);
#if UNBUILT // first-commit code left out of the build (README); the part after #else runs
        return CreateAnnot(page, subtype, bounds, (a, v2p) =>
        {
            ValidateText(text);
            foreach (var line in lines)
            {
                var p0 = v2p.Apply(line.X, line.Y);
                var p1 = v2p.Apply(line.Right, line.Bottom);
                // The x1/y1 and x2/y2 points take the Y of the Bottom corner, and x3/y3 and x4/y4
                // take the Y of the top-left corner. Example: a line with X 10, Y 20, Right 60 and
                // Bottom 30, shifted for a bounds origin of (10, 20), gives p0 (0, 0) and p1 (50,
                // 10), so the quad is (0,10), (50,10), (0,0), (50,0).
                var quad = new FS_QUADPOINTSF { x1 = (float)p0.X, y1 = (float)p1.Y, x2 = (float)p1.X, y2 = (float)p1.Y,
                    x3 = (float)p0.X, y3 = (float)p0.Y, x4 = (float)p1.X, y4 = (float)p0.Y };
                // Every line becomes one quad, and the first quad that the engine refuses aborts
                // the call.
                if (FPDFAnnot_AppendAttachmentPoints(a, ref quad) == 0) throw new PdfException(Messages.AnnotCannotDraw(), false);
            }
            FPDFAnnot_SetStringValue(a, "Contents", text);
            FPDFAnnot_SetStringValue(a, "T", author);
            WritePdfDateTime(a, "CreationDate");
            StoreColor(a, color);
        });
#else
        var writer = new MarkupAnnotationWriter { lines = lines, color = color, author = author, text = text };
        return CreateAnnot(page, subtype, bounds, writer.WriteMarkup);
#endif
    }

    /// <summary>Normalises and checks the address of a new link: a scheme is
    /// added when the address reads as a web site or an e-mail address, and
    /// only http, https and mailto addresses are let through.</summary>
    public static string CheckLinkAddress(string uri)
    {
        uri = uri.Trim();
        if (uri.Length == 0) throw new PdfException(Messages.LinkAddressNeeded(), false);
        if (!uri.Contains("://") && !uri.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
        {
            // An address with an "@" and no slash is an e-mail address;
            // anything else is a web site.
            uri = (uri.Contains('@') && !uri.Contains('/') ? "mailto:" : "https://") + uri;
        }
        // The check runs after trimming, so only whitespace inside the address is rejected, as in
        // "a b.org".
        if (uri.Any(char.IsWhiteSpace)) throw new PdfException(Messages.LinkAddressNoSpaces(), false);
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsed)
            || parsed.Scheme is not ("https" or "http" or "mailto"))
            throw new PdfException(Messages.LinkAddressNotUnderstood(), false);
        return uri;
    }

    /// <summary>
    /// The address is normalised and checked before anything is created. Setup then sets the URI
    /// action on the new link annotation.
    /// </summary>
    public int AddLink(int page, RectD area, string uri)
    {
        uri = CheckLinkAddress(uri);
        return CreateAnnot(page, AnnotLink, area, new LinkAnnotationWriter { uri = uri }.WriteLink);
    }

    /// <summary>
    /// Writes only the text; colour, flags and rectangle stay as they are.
    /// </summary>
    public void SetCommentText(int page, int index, string text)
    {
        WithPage(page, new CommentTextUpdate { index = index, text = text }.WriteText);
        IsModified = true;
    }

    /// <summary>
    /// Checks the requested change against what the listed comment allows before any page is
    /// opened. A comment must appear in GetComments for this page, or the call throws.
    /// </summary>
    public PdfComment UpdateComment(int page, int index, CommentChange change)
    {
        var current = GetComments(page).FirstOrDefault(c => c.Index == index)
            ?? throw new PdfException(Messages.AnnotNotOpen(), false);
        if (change.Color != null && !current.CanRecolor) throw new PdfException(Messages.AnnotNoColourHere(), false);
        if (change.Uri != null && current.Kind != CommentKind.Link) throw new PdfException(Messages.AnnotNoLinkHere(), false);
        if (change.Bounds != null && !current.CanMove) throw new PdfException(Messages.AnnotNoKindOfMove(), false);
        // The address is normalised before the page is opened, so a bad address leaves the comment
        // unchanged.
        var uri = change.Uri == null ? null : CheckLinkAddress(change.Uri);
#if UNBUILT // first-commit code left out of the build (README); the part after #else runs
        WithPage(page, p =>
        {
            var annot = GetAnnot(p, index);
            // Text is always written, so a caller that only recolours must pass the current text
            // to keep it.
            ValidateText(change.Text);
            FPDFAnnot_SetStringValue(annot, "Contents", change.Text);
            // The flag set is replaced by exactly one flag: print when shown, hidden otherwise.
            FPDFAnnot_SetFlags(annot, change.Shown ? FPDF_ANNOT_FLAG_PRINT : FPDF_ANNOT_FLAG_HIDDEN);
            if (change.Color is { } color)
                StoreColor(annot, color);
            if (uri != null)
            {
                var link = FPDFAnnot_GetLink(annot);
                if (link == IntPtr.Zero) throw new PdfException(Messages.AnnotLinkNoAction(), false);
                var action = FPDFLink_GetAction(link);
                // The URI is replaced only when the existing action has type value 3; any other
                // action is left as it is.
                if (action != IntPtr.Zero && FPDFAction_GetType(action).Value == 3)
                {
                    if (FPDFAnnot_SetURI(annot, uri) == 0) throw new PdfException(Messages.AnnotLinkCannotSet(), false);
                }
            }
            // Bounds are handed to SetRect without conversion, in the same coordinates CreateAnnot
            // uses.
            if (change.Bounds is { } b)
                if (FPDFAnnot_SetRect(annot, (float)b.X, (float)b.Y, (float)(b.X + b.Width), (float)(b.Y + b.Height)) == 0)
                    throw new PdfException(Messages.AnnotCannotPlace(), false);
            WritePdfDateTime(annot, "M");
            FPDFPage_CloseAnnot(annot);
        });
#else
        var update = new CommentUpdate { index = index, change = change, uri = uri, current = current };
        WithPage(page, update.ApplyChange);
#endif
        IsModified = true;
        // The comment is read back, so the caller gets the values as stored, such as the colour
        // parsed from /C.
        return GetComments(page).First(update.HasIndex);
    }

    /// <summary>
    /// Removing an annotation moves every later annotation on the page down one index, so indexes
    /// from an earlier GetComments are stale afterwards.
    /// </summary>
    public void DeleteComment(int page, int index)
    {
        WithPage(page, new AnnotationRemover { index = index }.RemoveAnnotation);
        IsModified = true;
    }
    /// <summary>
    /// A null attachment handle is skipped, but the loop index still counts it, so each
    /// PdfAttachment index stays the one GetAttachment and DeleteAttachment take. The size comes
    /// from a size-only call with no buffer.
    /// </summary>
    public List<PdfAttachment> GetAttachments()
    {
        lock (Pdfium.Sync)
        {
            var list = new List<PdfAttachment>();
            for (int i = 0, n = FPDFDoc_GetAttachmentCount(_doc); i < n; i++)
            {
                var attachment = FPDFDoc_GetAttachment(_doc, i);
                if (attachment == IntPtr.Zero) continue;
                FPDFAttachment_GetFile(attachment, null, Pdfium.CreateCULong(0), out var size);
                list.Add(new PdfAttachment(i, ReadWide((b, length) => FPDFAttachment_GetName(attachment, b, length)), (int)size.Value));
            }
            return list;
        }
    }

    /// <summary>
    /// 100 MiB, which is 104,857,600 bytes.
    /// </summary>
    private const int MaxAttachmentBytes = 100 * 1024 * 1024;

    public void AddAttachment(string name, byte[] contents)
    {
        // Trims the name and keeps only its file-name part, so " C:\tmp\a.txt " becomes "a.txt". A
        // path ending in a separator leaves an empty name, which is rejected.
        name = Path.GetFileName(name.Trim());
        if (name.Length == 0) throw new PdfException(Messages.AttachmentNeedsName(), false);
        if (contents.Length > MaxAttachmentBytes)
            throw new PdfException(Messages.AttachmentTooLarge(), false);
        lock (Pdfium.Sync)
        {
            var a = FPDFDoc_AddAttachment(_doc, name);
            if (a == IntPtr.Zero) throw new PdfException(Messages.AttachmentCouldNot() + name + Messages.AttachmentCouldNotEnd(), false);
            if (FPDFAttachment_SetFile(a, _doc, contents, Pdfium.CreateCULong(contents.Length)) == 0)
                throw new PdfException(Messages.AttachmentCannotWrite(), false);
            IsModified = true;
        }
    }

    /// <summary>
    /// Asks for the size first, then reads into an array of exactly that size. An empty file skips
    /// the second call and returns an empty array.
    /// </summary>
    public byte[] GetAttachment(int index)
    {
        lock (Pdfium.Sync)
        {
            var a = FPDFDoc_GetAttachment(_doc, index);
            if (a == IntPtr.Zero) throw new PdfException(Messages.AttachmentNotHeld(), false);
            FPDFAttachment_GetFile(a, null, Pdfium.CreateCULong(0), out var size);
            var data = new byte[(int)size.Value];
            if (data.Length != 0 && FPDFAttachment_GetFile(a, data, Pdfium.CreateCULong(data.Length), out _) == 0)
                throw new PdfException(Messages.AttachmentCannotRead(), false);
            return data;
        }
    }

    public void DeleteAttachment(int index)
    {
        lock (Pdfium.Sync)
        {
            if (FPDFDoc_DeleteAttachment(_doc, index) == 0) throw new PdfException(Messages.AttachmentCannotDelete(), false);
            IsModified = true;
        }
    }

    public string? FilePath { get; set; }
    /// <summary>
    /// Everything is allowed until Load reads the permissions, so a blank document keeps all three
    /// flags true.
    /// </summary>
    public SecurityOptions Permissions { get; private set; } = new SecurityOptions(true, true, true);
    public bool IsModified { get; set; }
    private readonly Dictionary<string, IntPtr> _fileFonts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<IntPtr, string> _matched = new();
    private readonly Dictionary<(IntPtr face, char glyph), bool> _glyphs = new();
    private readonly HashSet<long> _pagesSafe = new();
    private string primaryLabel = Messages.Undone(), secondaryLabel = Messages.Redone();

    private PdfDocument() { }

    /// <summary>
    /// The whole file is read into memory. FilePath is set only after loading succeeds, so a failed
    /// open leaves no document behind.
    /// </summary>
    public static PdfDocument Open(string path, string? password = null)
    {
        var document = FromBytes(File.ReadAllBytes(path), password);
        document.FilePath = path;
        return document;
    }

    public static PdfDocument FromBytes(byte[] data, string? password = null)
    {
        // The library must be initialised before any PDFium call.
        Pdfium.EnsureInitialized();
        var document = new PdfDocument();
        document.Load(data, password);
        document.KeepIfSigned(data);
        return document;
    }

    /// <summary>Creates a document of one or more blank pages.</summary>
    public static PdfDocument CreateBlank(double width = 595, double height = 842, int pages = 1)
    {
        Pdfium.EnsureInitialized();
        var doc = new PdfDocument();
        lock (Pdfium.Sync)
        {
            doc._doc = FPDF_CreateNewDocument();
            for (int i = 0; i < pages; ++i)
                FPDF_ClosePage(FPDFPage_New(doc._doc, i, width, height));
        }
        doc.IsModified = true;
        return doc;
    }

    private void Load(byte[] data, string? password)
    {
        lock (Pdfium.Sync)
        {
        // FPDF_LoadMemDocument reads from this buffer for as long as the document is open. The
        // buffer is therefore kept in _mem and freed only in CloseHandles, or right here when
        // loading fails. At least one byte is allocated even for empty data.
        var mem = Marshal.AllocHGlobal(Math.Max(1, data.Length));
        Marshal.Copy(data, 0, mem, data.Length);
        var document = FPDF_LoadMemDocument(mem, data.Length, password);
        if (document == IntPtr.Zero)
        {
            var error = (long)FPDF_GetLastError().Value;
            Marshal.FreeHGlobal(mem);
            // Error code 4 raises an exception flagged true, with the password message. Codes 2, 3
            // and 5 map to their own messages, and anything else to a generic one.
            if (error == 4) throw new PdfException(Messages.PdfNeedsPassword(), true);
            throw new PdfException(error switch
            {
                2 => Messages.DocFileMissing(),
                3 => Messages.DocNotPdf(),
                5 => Messages.DocTooNew(),
                _ => Messages.DocUnreadable()
            }, false);
        }
        _doc = document;
        _mem = mem;
        _password = password;
        // Permissions are read only on the first load, so a Reload keeps what the first load
        // found. Bits 4, 16 and 8 feed the three SecurityOptions arguments in that order.
        if (!_permissionsKnown)
        {
            var permissions = (uint)FPDF_GetDocPermissions(document).Value;
            Permissions = new SecurityOptions(
                (permissions & 4u) != 0,
                (permissions & 16u) != 0,
                (permissions & 8u) != 0);
            _permissionsKnown = true;
        }
        // The form environment is set up only after _doc holds the new document.
        InitForm();
        }
    }

    /// <summary>
    /// Closes in dependency order: form, fonts, document, and the memory last, because the document
    /// reads from it. Each handle is zeroed after it is closed, so a second call, such as a
    /// repeated Dispose, closes nothing twice.
    /// </summary>
    private void CloseHandles()
    {
        lock (Pdfium.Sync)
        {
        CloseForm();
        CloseFileFonts();
        if (_unicodeFont != IntPtr.Zero) { FPDFFont_Close(_unicodeFont); _unicodeFont = IntPtr.Zero; }
        if (_doc != IntPtr.Zero) { FPDF_CloseDocument(_doc); _doc = IntPtr.Zero; }
        if (_mem != IntPtr.Zero) { Marshal.FreeHGlobal(_mem); _mem = IntPtr.Zero; }
        }
    }

    /// <summary>Replace the content after an edit.</summary>
    public void Reload(byte[] data)
    {
        lock (Pdfium.Sync)
        {
        var password = _password;
        CloseHandles();
        Load(data, password);
        }
    }

    public void Dispose() => CloseHandles();

    /// <summary>Loads a page, runs the action on it, may generate its
    /// content, and closes it.</summary>
    private T WithPage<T>(int index, Func<IntPtr, T> action, bool generate = false)
    {
        lock (Pdfium.Sync)
        {
        if (_doc == IntPtr.Zero) throw new ObjectDisposedException(Messages.DocGone());
        var safe = generate && IsolateTextSettings(index);
        _pageDepth++;
        T result;
        try
        {
            result = WithPageCore(index, action, generate);
        }
        finally
        {
            _pageDepth--;
        }
        if (safe) RememberSafe(index);
        return result;
        }
    }

    /// <summary>
    /// With generate, the shared change state (_pending, _inserted, _expect) is swapped for empty
    /// values, so only changes queued by this action are applied to this page. The saved values are
    /// restored in the finally block even on failure. The form environment is told about the page
    /// after loading and before closing.
    /// </summary>
    private T WithPageCore<T>(int index, Func<IntPtr, T> action, bool generate)
    {
        lock (Pdfium.Sync)
        {
        var page = FPDF_LoadPage(_doc, index);
        if (page == IntPtr.Zero) throw new PdfException(Messages.PageNotOpen(index + 1), false);
        if (_form != IntPtr.Zero) FORM_OnAfterLoadPage(page, _form);
        var saved = _pending;
        var before = _inserted;
        var reported = _expect;
        if (generate)
        {
            _pending = new();
            _inserted = 0;
            _expect = new();
        }
        var beside = new List<(int, string)>();
        List<(int, UnitChange)>? units = null;
        List<ObjShot>? shots = null;
        byte[]? image = null;
        int upTo = 0;
        T result;
        try
        {
            result = action(page);
            if (generate)
            {
                var planned = Merge(_pending);
                upTo = _inserted;
                if (planned.Count > 0)
                {
                    // When every planned change targets a tagged object, the changes are applied
                    // directly and the content is regenerated. Returning from inside try still
                    // runs the finally block that restores state and closes the page.
                    if (planned.All(c => IsTagged(c.Handle)))
                    {
                        foreach (var x in planned) ApplyDirect(page, x.Handle, x.Remove, x.Transform, x.Fill);
                        LastRewrite = Messages.UndoChange();
                        TouchOwnObjects(page);
                        if (FPDFPage_GenerateContent(page) == 0) throw new PdfException(Messages.PageRewriteFailed(), false);
                        IsModified = true;
                        return result;
                    }
                    // Otherwise each object handle is mapped to its position on the page. A
                    // planned handle that is not on the page throws KeyNotFoundException.
                    var indexOf = new Dictionary<IntPtr, int>();
                    for (int i = FPDFPage_CountObjects(page) - 1; i >= 0; --i)
                        indexOf[FPDFPage_GetObject(page, i)] = i;
                    units = planned.Select(x => (indexOf[x.Handle], new UnitChange(x.Remove, x.Transform, x.Fill))).ToList();
                    shots = Shots(page);
                    beside = _expect.Where(c => indexOf.ContainsKey(c.Key))
                        .Select(c => (indexOf[c.Key], c.Value)).ToList();
                    // The image is serialised before GenerateContent rewrites the page.
                    image = ToBytes();
                }
                TouchOwnObjects(page);
                if (FPDFPage_GenerateContent(page) == 0) throw new PdfException(Messages.PageRewriteFailed(), false);
                IsModified = true;
            }
        }
        finally
        {
            if (generate)
            {
                _pending = saved;
                _inserted = before;
                _expect = reported;
            }
            if (_form != IntPtr.Zero) FORM_OnBeforeClosePage(page, _form);
            FPDF_ClosePage(page);
        }
        // RewriteObjects runs after the page is closed, using the object indexes, shots and bytes
        // captured before GenerateContent ran.
        if (units != null)
            RewriteObjects(index, units, shots!, upTo, image!, beside);
        return result;
        }
    }

    /// <summary>
    /// A version of WithPage for actions with no result; it returns a dummy 0.
    /// </summary>
    private void WithPage(int index, Action<IntPtr> action, bool generate = false)
        => WithPage<int>(index, p => { action(p); return 0; }, generate);

    /// <summary>
    /// Asks PDFium where three device points land on a bitmap scaled to 16 device pixels per point
    /// (at least 1 pixel): the origin, the right edge and the bottom edge. The 16× scale keeps the
    /// integer device coordinates from rounding the result much. Dividing each delta by the page
    /// width or height gives per-point steps. Example: on an unrotated 600×800 page, the origin
    /// lands at (0, 800), the right edge at (600, 800) and the bottom edge at (0, 0), giving
    /// coefficients 1, 0, 0, -1 and an offset of (0, 800).
    /// </summary>
    private static Affine ViewToPage(IntPtr page)
    {
        double w = FPDF_GetPageWidth(page), h = FPDF_GetPageHeight(page);
        int bw = Math.Max(1, (int)Math.Round(w * 16.0)), bh = Math.Max(1, (int)Math.Round(h * 16.0));
        FPDF_DeviceToPage(page, 0, 0, bw, bh, 0, 0, 0, out var x0, out var y0);
        FPDF_DeviceToPage(page, 0, 0, bw, bh, 0, bw, 0, out var rx, out var ry);
        FPDF_DeviceToPage(page, 0, 0, bw, bh, 0, 0, bh, out var ux, out var uy);
        return new Affine((rx - x0) / w, (ry - y0) / w, (ux - x0) / h, (uy - y0) / h, x0, y0);
    }

    private static string Utf16(byte[] buffer, int byteCount)
    {
        // Two bytes or fewer hold at most the UTF-16 terminator, so the result is empty; trailing
        // zero characters are trimmed.
        if (byteCount <= 2) return string.Empty;
        return Encoding.Unicode.GetString(buffer, 0, byteCount).TrimEnd('\0');
    }

    /// <summary>
    /// Returns 0 after disposal instead of throwing.
    /// </summary>
    public int PageCount { get { lock (Pdfium.Sync) return _doc == IntPtr.Zero ? 0 : FPDF_GetPageCount(_doc); } }

    public SizeD GetPageSize(int index)
    {
        // Falls back to 595×842 when the size cannot be read, which includes an index out of
        // range.
        lock (Pdfium.Sync)
            return FPDF_GetPageSizeByIndex(_doc, index, out var w, out var h) != 0 ? new SizeD(w, h) : new SizeD(595, 842);
    }

    /// <summary>Info-dictionary keys that GetMetadata takes.</summary>
    public const string MetaTitle = "Title", MetaAuthor = "Author", MetaSubject = "Subject", MetaKeywords = "Keywords";

    public string GetMetadata(string tag)
    {
        lock (Pdfium.Sync)
        {
            // The first call with no buffer returns the byte count including the two-byte
            // terminator; 2 or less means an empty value.
            var needed = (long)FPDF_GetMetaText(_doc, tag, null, Pdfium.CreateCULong(0)).Value;
            if (needed <= 2) return string.Empty;
            var buffer = new byte[needed];
            FPDF_GetMetaText(_doc, tag, buffer, Pdfium.CreateCULong(needed));
            return Utf16(buffer, (int)needed);
        }
    }

    /// <summary>The document outline, in document order.</summary>
    public List<BookmarkNode> GetBookmarks()
    {
        lock (Pdfium.Sync)
        {
            // One counter is passed by reference, so the same budget is shared across the whole
            // outline walk.
            int limit = 5000;
            return ReadBookmarks(IntPtr.Zero, 0, ref limit);
        }
    }

    /// <summary>Replaces the document outline with <paramref name="nodes"/>.</summary>
    public void SetBookmarks(IReadOnlyList<BookmarkNode> nodes)
    {
        byte[] image;
        // Any error other than a PdfException is wrapped with its message appended, while a
        // PdfException passes through unchanged. Reload runs only on success, so a failed rewrite
        // leaves the document as it was.
        try { image = PdfOutlines.Rewrite(ToBytes(), nodes, _password); }
        catch (Exception ex) when (ex is not PdfException) { throw new PdfException(Messages.OutlineWriteFailed() + ex.Message, false); }
        Reload(image);
        IsModified = true;
    }
}
