/*
 * Converts a PdfDocument into PDF/A-2b bytes along one of two roads. Convert first tries to keep
 * the content: it adds form appearances on a reopened copy, then Clean strips forbidden entries
 * and annotations and embeds substitute faces through FixFont and LookAlike, returning null while
 * any obstacle remains. On null or a fault, and unless KeepContent was asked for, AsPictures
 * renders every page to a bitmap with an invisible text layer, and that output goes through Clean
 * again. Either cleaned result goes to Finish, which appends a colour profile, XMP metadata and a
 * fresh Info dictionary as an incremental update, and Save writes the bytes out.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using PdfDictionary = PdfSharp.Pdf.PdfDictionary;
using Strings = Messages.Messages;

namespace WindowsPdf.Core.Archive;

/// <summary>
/// Writes <b>PDF/A-2b</b>: the kind that is protected for the long term.
///
/// A PDF/A file promises three things. It must <b>always look the same</b>, so
/// the fonts are packed <i>inside</i> it and no passing is allowed. It must be
/// <b>machine-readable</b>, so every character can be lifted out - including a
/// scanned page, for which the words are put <i>behind</i> the page as text that
/// the eye never sees but a search or a screen reader finds. And nothing, not a
/// script, not a movie, not a sound, may make one copy behave differently from
/// the next.
/// </summary>
public static class PdfAConverter
{
    public static PdfAResult Save(PdfDocument document, string path,
        PdfAMethod method = PdfAMethod.Automatic, Action<int, int>? progress = null,
        CancellationToken cancel = default)
    {
        // Convert does all the work in memory; the cancellation check that follows means a cancel
        // arriving during the last step still stops WriteAtomic from running, so the target path
        // is only written with a finished byte array.
        var (bytes, result) = Convert(document, method, progress, cancel);
        cancel.ThrowIfCancellationRequested();
        PdfDocument.WriteAtomic(path, bytes);
        return result;
    }

    /// <summary>
    /// The result's first value is true only when the content road succeeded; on the picture road
    /// the result carries the obstacles that forced it. Pictures skips the content attempt
    /// entirely, KeepContent throws instead of falling back, and Automatic tries content first and
    /// then pictures.
    /// </summary>
    public static (byte[] Pdf, PdfAResult Result) Convert(PdfDocument document,
        PdfAMethod method = PdfAMethod.Automatic, Action<int, int>? progress = null,
        CancellationToken cancel = default)
    {
        // Every face a PDF/A file names must be carried in it.
        if (FontLibrary.Resolve(Writing.SerifRoman) is null) FontLibrary.Refresh(true);

        // changes collects what the user is told was altered; obstacles collects why the content
        // could not be kept, and it survives into the picture result.
        var changes = new List<string>();
        var obstacles = new List<string>();
        // Metadata and the clock are read once, before either road, so whichever road finishes
        // writes the same title, author and timestamp.
        var about = new Description(
            document.GetMetadata(PdfDocument.MetaTitle), document.GetMetadata(PdfDocument.MetaAuthor),
            document.GetMetadata(PdfDocument.MetaSubject), document.GetMetadata(PdfDocument.MetaKeywords),
            DateTimeOffset.Now);

        // FORM FIELDS FIRST. The cleanup removes the widgets, so every field is
        // given an appearance now, while its widget is still intact.
        if (method != PdfAMethod.Pictures)
        {
            byte[] sealedCopy;
            // Appearances are generated on a document opened from the file bytes rather than on
            // the argument, and that document is disposed as soon as its bytes are taken.
            using (var copy = PdfDocument.FromBytes(document.ToFileBytes()))
            { copy.EnsureAppearances(); sealedCopy = copy.ToBytes(); }
            // A Latin-1 decode maps each byte to exactly one character, so this search works on
            // the raw file bytes; a match ends the conversion on every method but Pictures.
            if (System.Text.Encoding.Latin1.GetString(sealedCopy).Contains("/AAPL"))
                throw new PdfException(Strings.PdfAScript, false);

            try
            {
                // A non-null result is already a finished content-preserving file, so it goes
                // straight to Finish with an empty obstacle list.
                var cleaned = Clean(sealedCopy, changes, obstacles);
                if (cleaned is not null) return (Finish(cleaned, about), new PdfAResult(true, changes, []));
            }
            catch (Exception e) when (e is not PdfException and not OperationCanceledException)
            { obstacles.Add(Strings.PdfAFault + e.Message + "."); }   // a real fault, never swallowed

            // A PdfException or a cancellation from Clean is not caught above and leaves Convert
            // unchanged; any other exception has become one more obstacle message, which
            // KeepContent reports here.
            if (method == PdfAMethod.KeepContent)
                throw new PdfException(Strings.PdfAHold + string.Join(" ", obstacles), false);

            // Changes noted by the abandoned attempt describe a file that is thrown away, so they
            // are cleared, while the obstacles are kept to explain why pictures were used.
            changes.Clear();
        }

        // Otherwise the document is carried over as PICTURES. Every page becomes a
        // bitmap with the words - including the words of a scan, which carry no
        // characters of their own - laid out beneath it as text the eye never
        // sees: a search and a screen reader read it, nothing else does.
        var fullPdf = AsPictures(document, changes, progress, cancel);
        // A signed source loses its signature on this road, and the change list says so.
        if (document.SignedFile is not null)
            changes.Add(SignatureLeftOut);
        // The second cleanup's changes and obstacles are kept apart and never reported, so the
        // result lists only what the picture road did plus the earlier obstacles; if the pictured
        // file still has obstacles, nothing else is tried and the method throws.
        var pictureChanges = new List<string>();
        var pictureObstacles = new List<string>();
        var cleanedFull = Clean(fullPdf, pictureChanges, pictureObstacles)
            ?? throw new PdfException(Strings.PdfAStill + string.Join(" ", pictureObstacles), false);
        return (Finish(cleanedFull, about), new PdfAResult(false, changes, obstacles));
    }

    private const string SignatureLeftOut =
        "The digital signature is not carried over: this copy is not signed, although what the signature showed on the page is still drawn there. Keep the signed original.";

    /// <summary>
    /// Renders every page to a picture and lays its words invisibly over it,
    /// reporting progress page by page.
    /// </summary>
    private static byte[] AsPictures(PdfDocument document, List<string> changes,
        Action<int, int>? progress, CancellationToken cancel)
    {
        // Pages are rendered from a flattened document opened from the file bytes, not from the
        // argument.
        using var copy = PdfDocument.FromBytes(document.ToFileBytes());
        copy.Flatten();

        // The output starts with one blank page sized like input page 0, which page 0 reuses;
        // every later page gets a blank page inserted at index p, so output page p always has the
        // size of input page p.
        using var driver = PdfDocument.CreateBlank(copy.GetPageSize(0).Width, copy.GetPageSize(0).Height, 1);
        int count = copy.PageCount;
        for (int p = 0; p < count; p++)
        {
            cancel.ThrowIfCancellationRequested();
            // Progress is reported before each page is drawn, so the calls run from (0, count) to
            // (count - 1, count).
            progress?.Invoke(p, count);
            var size = copy.GetPageSize(p);
            if (p > 0) driver.InsertBlankPage(p, size.Width, size.Height);

            // At most 200 dpi, and never more than 4 000 pixels a side.
            var scale = Math.Min(2.7777777777777777, 4000.0 / Math.Max(size.Width, size.Height));
            // The scale is pixels per point, and 2.777… is 200/72. A 612 by 792 point page takes
            // min(2.78, 4000/792 = 5.05), giving 1700 by 2200 pixels; a page with a 2000-point
            // side takes 4000/2000 = 2, capping that side at 4000 pixels.
            var page = copy.Render(p, scale, true);
            // The bitmap is stretched over the full page rectangle in points, whatever its pixel
            // size.
            driver.AddImage(p, page.Pixels, page.Width, page.Height,
                new RectD(0, 0, size.Width, size.Height));

            // OCR text (and any other invisible text) must survive as real selectable
            // text in PDF/A, so keep it as an invisible overlay on the pictured page.
            var lines = copy.ExtractLayout(p).Lines.Select(l => (Writable(l.Text), l.Bounds)).ToList();
            // Each line's text has passed through Writable, so the invisible layer only asks the
            // serif face for characters it can draw.
            driver.AddInvisibleText(p, lines, Writing.SerifRoman);
        }

        changes.Add(Strings.PdfAPictured);
        return driver.ToFileBytes();
    }

    /// <summary>What the face can carry: a line of PDF/A is worth more than a character.</summary>
    internal static string Writable(string line)
    {
        // Whitespace is put down as a space, and every other invisible Unicode is
        // dropped outright - these are words, and a zero-width joiner is not one.
        var clean = new StringBuilder(line.Length);
        // Runes, not chars, are walked, so a surrogate pair is tested and kept as one character.
        // Example: "a", a tab, "b", a zero-width space, "c" becomes "a bc": the tab is whitespace
        // and turns into a space, and the zero-width space is a Format character and is dropped.
        foreach (var rune in line.EnumerateRunes())
        {
            if (Rune.IsWhiteSpace(rune)) { clean.Append(' '); continue; }
            var cat = Rune.GetUnicodeCategory(rune);
            if (cat is UnicodeCategory.Format or UnicodeCategory.Control
                or UnicodeCategory.PrivateUse or UnicodeCategory.OtherNotAssigned) continue;
            // The replacement character U+FFFD is an ordinary symbol by category, so it needs this
            // separate test to be dropped.
            if (rune.Value == 0xFFFD || rune.Value == 0xFFFE || rune.Value == 0xFFFF) continue;
            clean.Append(rune.ToString());
        }
        var text = clean.ToString();

        var face = FontMatching.ForText(Writing.SerifRoman, text);
        // The whole line is tested first, so a fully covered line costs one coverage check; only a
        // failing line is tested rune by rune.
        if (FontMatching.Covers(face, text)) return text;

        // A line the face covers is kept whole. Anything it cannot cover becomes a
        // space, one character at a time, so the rest of the words survive.
        var fitted = new StringBuilder(text.Length);
        // Spaces are kept without asking the face, and each uncovered rune becomes exactly one
        // space, so the line keeps its length in runes and word breaks stay where they were.
        foreach (var rune in text.EnumerateRunes())
            fitted.Append(rune.Value == 0x20 || FontMatching.Covers(face, rune.ToString())
                ? rune.ToString() : " ");
        return fitted.ToString();
    }

    // ---- PDF/A cleanup, on the produced document itself ------------------

    private static PdfDictionary? Dict(PdfItem? item) => item is PdfReference r ? r.Value as PdfDictionary : item as PdfDictionary;
    /// <summary>
    /// Dict and List follow one level of indirect reference and return null for anything else, so
    /// callers treat a missing entry and a wrong-typed one alike.
    /// </summary>
    private static PdfArray? List(PdfItem? item) => item is PdfReference r ? r.Value as PdfArray : item as PdfArray;
    /// <summary>
    /// NameOf returns "" for a missing key, which is what the callers compare against.
    /// </summary>
    private static string NameOf(PdfDictionary d, string key) => (d.Elements[key] is PdfReference r ? r.Value?.ToString() : d.Elements[key]?.ToString()) ?? "";

    /// <summary>
    /// Opens the bytes for modification, removes or rewrites what PDF/A forbids, and returns the
    /// compressed file, or null when any obstacle was recorded along the way. Exceptions from
    /// reading or saving are not caught here.
    /// </summary>
    private static byte[]? Clean(byte[] pdf, List<string> changes, List<string> obstacles)
    {
        var noted = new HashSet<string>();
        // Each change message is reported once however many objects trigger it; obstacles are
        // de-duplicated the same way by value.
        void AddChange(string what) { if (noted.Add(what)) changes.Add(what); }
        void AddObstacle(string what) { if (!obstacles.Contains(what)) obstacles.Add(what); }

        using var input = new MemoryStream(pdf);
        using var doc = PdfReader.Open(input, PdfDocumentOpenMode.Modify);

        var catalog = doc.Internals.Catalog;
        var names = Dict(catalog.Elements["/Names"]);
        if (names is not null)
        {
            if (names.Elements.ContainsKey("/EmbeddedFiles")) { names.Elements.Remove("/EmbeddedFiles"); AddChange("attached files removed, including whatever is inside them"); }
            if (names.Elements.ContainsKey("/JavaScript")) { names.Elements.Remove("/JavaScript"); AddChange("scripted actions removed"); }
        }
        // The catalog's /AA is removed without a change message, as are /Suspects,
        // /StructTreeRoot, /Lang and /NeedAppearances below.
        catalog.Elements.Remove("/AA");
        if (catalog.Elements.ContainsKey("/Metadata")) { catalog.Elements.Remove("/Metadata"); AddChange("the document summary is rewritten to match this standard"); }
        var open = Dict(catalog.Elements["/OpenAction"]);
        // An open action survives only when Allowed accepts its /S type.
        if (open is not null && !Allowed(open)) { catalog.Elements.Remove("/OpenAction"); AddChange("an action that ran when the file was opened"); }
        var markInfo = Dict(catalog.Elements["/MarkInfo"]);
        if (markInfo is not null)
        {
            markInfo.Elements.Remove("/Suspects");
            // The structure tree is always removed just below, so a Marked declaration would no
            // longer be backed by any tags.
            if (markInfo.Elements.ContainsKey("/Marked")) { markInfo.Elements.Remove("/Marked"); AddChange("a declaration of how the document's content falls into tagged structure that was not backed up by actual structure tags"); }
        }
        catalog.Elements.Remove("/StructTreeRoot");
        catalog.Elements.Remove("/Lang");
        Dict(catalog.Elements["/AcroForm"])?.Elements.Remove("/NeedAppearances");

        foreach (var page in doc.Pages)
        {
            if (((PdfDictionary)page).Elements.ContainsKey("/AA")) { ((PdfDictionary)page).Elements.Remove("/AA"); AddChange("a scripted action in a page"); }
            var annots = List(((PdfDictionary)page).Elements["/Annots"]);
            if (annots is not null)
                for (int i = annots.Elements.Count - 1; i >= 0; i--)
                {
                    // The index runs backwards so RemoveAt never shifts an entry not yet visited;
                    // an entry that does not resolve to a dictionary is simply dropped.
                    var a = Dict(annots.Elements[i]);
                    if (a is null) { annots.Elements.RemoveAt(i); continue; }
                    var sub = a.Elements.GetName("/Subtype");
                    if (sub is "/Movie" or "/Widget" or "/Screen" or "/FileAttachment" or "/Sound" or "/3D") { annots.Elements.RemoveAt(i); AddChange("an annotation that moves, plays, or runs rather than sits still"); continue; }
                    // For every annotation but a link, /F gains Print (4) and loses Invisible (1),
                    // Hidden (2), NoView (32) and ToggleNoView (256); for example flags 2 | 32 =
                    // 34 become (34 | 4) with those bits cleared, which is 4.
                    if (sub != "/Link") a.Elements.SetInteger("/F", (a.Elements.GetInteger("/F") | 4) & ~(1 | 2 | 32 | 256));
                    if (a.Elements.ContainsKey("/AA")) { a.Elements.Remove("/AA"); AddChange("scripted actions in annotations"); }
                    var aAction = Dict(a.Elements["/A"]);
                    // An /A action is dropped under the same Allowed test used for the open
                    // action.
                    if (aAction is not null && !Allowed(aAction)) { a.Elements.Remove("/A"); AddChange("annotations that open other files or run other programs"); }
                    // An annotation without an appearance cannot look the same
                    // everywhere, so a visible one is taken out.
                    if (sub is not ("/Widget" or "/Link") && !a.Elements.ContainsKey("/AP"))
                    {
                        // An annotation with either side at most half a point counts as invisible
                        // and stays even without /AP; only one larger than that on both sides is
                        // removed.
                        var r = a.Elements.GetRectangle("/Rect");
                        if (r.Width > 0.5 && r.Height > 0.5) { annots.Elements.RemoveAt(i); AddChange("a form field with no picture of itself (removed by University of Manufacturing Science and Application)"); }
                    }
                }
        }

        // The object list is snapshotted with ToList because FixFont adds new objects to the
        // document while this loop runs.
        foreach (var o in doc.Internals.GetAllObjects().OfType<PdfDictionary>().ToList())
        {
            if (o.Elements.GetName("/Type") == "/Metadata" && o.Elements.ContainsKey("/Subtype") && o.Elements.GetName("/Subtype") != "/XML") { o.Elements.SetName("/Subtype", "/XML"); AddChange("the document summary is rewritten to match this standard"); }
            if (o.Elements.ContainsKey("/Type") && o.Elements.ContainsKey("/AA")) { o.Elements.Remove("/AA"); AddChange("scripted actions in annotations"); }

            var type = o.Elements.GetName("/Type");
            var subtype = o.Elements.ContainsKey("/Subtype") ? NameOf(o, "/Subtype") : "";
            if (o.Elements.ContainsKey("/Filter") && NameOf(o, "/Filter").Contains("Standard")) AddObstacle("file encryption");
            if (subtype == "/JBIG2Decode")
            {
                if (o.Elements.ContainsKey("/JBIG2Globals")) o.Elements.Remove("/JBIG2Globals");
                o.Elements.Remove("/DecodeParms"); o.Elements.Remove("/Filter");
                if (NameOf(o, "/ColorSpace") == "/Indexed") AddObstacle("an indexed JBIG2 image");
            }
            if (subtype == "/CCITTFaxDecode") AddObstacle("a CCITT image, which is barred - use JPEG 2000 instead");
            // Graphics states lose transfer functions and halftones, and an existing /TR2 is reset
            // to /Default; the second test also catches dictionaries without /Type that carry both
            // /TR and /SA.
            if (type == "/ExtGState" || (o.Elements.ContainsKey("/TR") && o.Elements.ContainsKey("/SA")))
            {
                o.Elements.Remove("/TR");
                o.Elements.Remove("/HTP");
                if (o.Elements.ContainsKey("/TR2")) o.Elements.SetName("/TR2", "/Default");
            }

            if (type == "/Font") FixFont(doc, o, AddChange, AddObstacle);

            // The CMYK test runs only on streams that are images or have neither /Type nor
            // /Subtype.
            if (o.Stream is not null)
                if (subtype == "/Image" || (type == "" && subtype == ""))
                    if (UsesCmyk(o)) AddObstacle("a CMYK image; PDF/A 2b permits only RGB, grey, or indexed colour");
        }

        // A glyph the face did not paint is reported, because what the reader
        // sees is then wrong.
        if (MissingGlyphs.Used(doc)) AddObstacle(Strings.PdfAMissingGlyphs);

        // Any obstacle now means "flatten instead", which drops everything - so
        // writing is wasted; return null so the caller does exactly that.
        if (obstacles.Count > 0) return null;

        using var output = new MemoryStream();
        // Saving is reached only with an empty obstacle list, and content streams are compressed
        // on the way out.
        doc.Options.CompressContentStreams = true;
        doc.Save(output, false);
        return output.ToArray();
    }

    /// <summary>
    /// Only these navigation and link actions are kept; any other /S value, including an empty one,
    /// makes the caller remove the action.
    /// </summary>
    private static bool Allowed(PdfDictionary action) =>
        action.Elements.GetName("/S") is "/GoTo" or "/GoToR" or "/GoToDp" or "/Thread" or "/URI";

    /// <summary>
    /// CMYK in an image. Read from the STREAM rather than assumed from the filter.
    /// </summary>
    private static bool UsesCmyk(PdfDictionary stream)
    {
        try
        {
            // A stream whose filter could not be undone, a stream over 20 000 000 bytes, and any
            // exception all count as no CMYK; Latin-1 again gives one character per byte for the
            // text searches.
            if (NameOf(stream, "/ColorSpace").Contains("/DeviceCMYK")) return true;
            if (!stream.Stream.TryUncompress() && stream.Elements.ContainsKey("/Filter")) return false;
            if (stream.Stream.Value.Length > 20_000_000) return false;
            var text = Encoding.Latin1.GetString(stream.Stream.Value);
            return (text.Contains("/DeviceCMYK") || text.Contains("/CMYK") || text.Contains("Adobe"))
                && Regex.IsMatch(text, @"/Decode(ArrayMode)?\s*\[");
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Gives a font that the file names but does not carry a look-alike face of
    /// our own, embedded with its widths; where no such face fits, the font is
    /// reported as an obstacle instead.
    /// </summary>
    private static void FixFont(PdfSharp.Pdf.PdfDocument doc, PdfDictionary font,
        Action<string> note, Action<string> obstacle)
    {
        var subtype = font.Elements.GetName("/Subtype");
        var baseFont = font.Elements.GetName("/BaseFont").TrimStart('/');

        // Type3 fonts are returned untouched, embedded or not.
        if (subtype is "/Type3")
            return;

        var descriptor = Dict(font.Elements["/FontDescriptor"]);
        // A Type0 font keeps its descriptor on its descendant CIDFont.
        if (descriptor is null && subtype == "/Type0")
            descriptor = Dict(Dict(List(font.Elements["/DescendantFonts"])?.Elements.FirstOrDefault())?.Elements["/FontDescriptor"]);
        bool embedded = descriptor is not null && (descriptor.Elements.ContainsKey("/FontFile") || descriptor.Elements.ContainsKey("/FontFile2") || descriptor.Elements.ContainsKey("/FontFile3"));
        // A Type0 font that carries its own font file but names no encoding is given /Identity-H.
        if (subtype == "/Type0" && !font.Elements.ContainsKey("/Encoding")
            && embedded)
            font.Elements.SetName("/Encoding", "/Identity-H");

        // Every embedded font stops here, so only unembedded fonts reach the substitution below.
        if (embedded) return;

        var donor = LookAlike(baseFont);
        var variant = font.Elements.ContainsKey("/Encoding")
            ? NameOf(font, "/Encoding") : "";
        var path = donor is null ? null : FontLibrary.Resolve(donor);
        // Only a font with a byte encoding can be given a face of its own.
        if (!(subtype is "/Type1" or "/MMType1" or "/TrueType" or "/Type0") || path is null || variant is not ("" or "/WinAnsiEncoding"))
        {
            // Each unfixable font adds one obstacle naming it, which makes Clean return null and
            // sends Convert down the picture road.
            obstacle(Strings.PdfAUnEmbedded + baseFont + Strings.PdfAMetricUnknown);
            return;
        }

        var bytes = File.ReadAllBytes(path);
        var widths = new TrueTypeWidths(bytes);

        var w = new PdfArray(doc);
        // The widths array has 224 entries, codes 32 to 255, matching /FirstChar and /LastChar
        // below; codes 128 to 159 go through WindowsLetter first, and a code with no width gets 0.
        for (int c = 32; c <= 255; c++) w.Elements.Add(new PdfInteger(widths.Width(WindowsLetter(c)) ?? 0));

        var stream = new MemoryStream();
        // The face is deflated with a zlib wrapper, the form /FlateDecode reads, while /Length1
        // records the uncompressed length.
        using (var z = new ZLibStream(stream, CompressionLevel.Optimal, true)) z.Write(bytes);
        var file = new PdfDictionary(doc);
        doc.Internals.AddObject(file);
        file.CreateStream(stream.ToArray());
        file.Elements.SetName("/Filter", "/FlateDecode");
        file.Elements.SetInteger("/Length1", bytes.Length);

        // The donor name without spaces becomes both /FontName and /BaseFont, so the two always
        // match.
        var tag = donor!.Replace(" ", "");
        var desc = new PdfDictionary(doc);
        doc.Internals.AddObject(desc);
        desc.Elements.SetName("/Type", "/FontDescriptor");
        desc.Elements.SetName("/FontName", "/" + tag);
        // Flags start from 32 and add bits from words in the donor name: a donor containing both
        // Bold and Italic gives 32 + 1 + 64 = 97, a plain one gives 32.
        int flags = 32                                                            // nonsymbolic
            | (donor.Contains("Bold") ? 1 : 0)
            | (donor.Contains("Italic") && !donor.Contains("Bold") ? 2 : 0)
            | (donor.Contains("Italic") ? 64 : 0);
        desc.Elements.SetInteger("/Flags", flags);
        var box = new PdfArray(doc);
        foreach (var v in widths.Box) box.Elements.Add(new PdfInteger(v));
        desc.Elements["/FontBBox"] = box;
        desc.Elements.SetInteger("/ItalicAngle", donor.Contains("Italic") ? -12 : 0);
        desc.Elements.SetInteger("/Ascent", widths.Ascent);
        desc.Elements.SetInteger("/Descent", widths.Descent);
        // CapHeight is fixed at 700 for every donor, and StemV depends only on whether the name
        // contains Bold.
        desc.Elements.SetInteger("/CapHeight", 700);
        desc.Elements.SetInteger("/StemV", donor.Contains("Bold") ? 140 : 80);
        desc.Elements["/FontFile2"] = file.Reference;

        // The font dictionary is rewritten in place, so every page resource that references it now
        // draws with the embedded face through WinAnsi codes.
        font.Elements.SetName("/Subtype", "/TrueType");
        font.Elements.SetName("/BaseFont", "/" + tag);
        font.Elements.SetName("/Encoding", "/WinAnsiEncoding");
        font.Elements.SetInteger("/FirstChar", 32);
        font.Elements.SetInteger("/LastChar", 255);
        font.Elements["/Widths"] = w;
        font.Elements["/FontDescriptor"] = desc.Reference;
        note($"{Strings.PdfAUnEmbedded}{baseFont}) with no usable alphabet declared in it is given one drawn for {donor} (the font the writing was read from was never carried in the file at all)");
    }

    /// <summary>
    /// Which of our donor faces a font whose name says it is something else
    /// is standing in for. Deliberately conservative: only names that start
    /// with "NimbusRoman"/"Times", "Arial" or "Courier", with optional Bold and
    /// Italic. Any other family returns null, because a face of another kind
    /// in its place is wrong in exactly the way no pixel check is.
    /// </summary>
    private static string? LookAlike(string name)
    {
        // A subset prefix before '+' is cut off first. Example: "ABCDEF+Times-BoldItalic" leaves
        // "Times-BoldItalic", which normalises to "timesbolditalic".
        var core = name.Contains('+') ? name[(name.IndexOf('+') + 1)..] : name;
        var n = core.ToLowerInvariant().Replace(" ", "").Replace("-", "").Replace(",", "").Replace("_", "")
            .Replace("psmt", "").Replace("regular", "");
        var family = n.StartsWith("nimbusroman") || n.StartsWith("times")
            ? Writing.SerifRoman
            : n.StartsWith("arial") ? Writing.SansRoman
            : n.StartsWith("courier") ? Writing.Monospace
            : null;
        // Names containing condensed or compressed, or still containing mt after normalising,
        // return null just as an unknown family does.
        if (family is null || n.Contains("mt") || n.Contains("condensed") || n.Contains("compressed")) return null;
        bool bold = n.Contains("bold");
        bool italic = n.Contains("italic") || n.Contains("oblique");
        // With both bold and italic, as in the example above, the family is joined with
        // Writing.SerifBoldItalic; with neither it is returned alone.
        return family + (bold && italic ? Writing.SerifBoldItalic : bold ? Writing.SerifBold : italic ? Writing.SerifItalic : "");
    }

    /// <summary>Windows-1252 puts some letters where Latin-1 would put controls;
    /// a symbol font's built-in encoding does not, so map them back before asking.</summary>
    private static int WindowsLetter(int code) => code is >= 128 and < 160
        ? "€\0‚ƒ„…†‡ˆ‰Š‹Œ\0Ž\0\0‘’“”•–—˜™š›œ\0žŸ"[code - 128]
        : code;

    // ---- the part a conformance checker actually reads -------------------

    /// <summary>What the document says about itself - one copy written twice, for the two directories a PDF/A file must keep agreeing.</summary>
    private sealed record Description(string Title, string Author, string Subject, string Keywords, DateTimeOffset Now);

    private static byte[] Finish(byte[] pdf, Description about)
    {
        // The original bytes are never re-written: everything is appended after
        // them in an incremental update, so a signed file and an unsigned one go
        // down one road.
        using var input = new MemoryStream(pdf);
        using var doc = PdfReader.Open(input, PdfDocumentOpenMode.Import);
        // New object numbers start above the highest number in use; DefaultIfEmpty keeps Max from
        // throwing when no object is found, and an object without a reference counts as 0.
        var update = new WindowsPdf.Core.Signing.IncrementalUpdate(pdf,
            doc.Internals.GetAllObjects().Select(o => o.Reference?.ObjectNumber ?? 0).DefaultIfEmpty(0).Max());

        var catalog = doc.Internals.Catalog;

        using var profile = new MemoryStream();
        using (var z = new ZLibStream(profile, CompressionLevel.Optimal, true)) z.Write(SrgbProfile.Bytes);
        // All four numbers are reserved before anything is written because the objects refer to
        // one another by number: the output intent names the profile, and the catalog and trailer
        // name the rest.
        var icc = update.NewNumber();
        var dictNumber = update.NewNumber();
        var xmp = update.NewNumber();
        var info = update.NewNumber();
        // /N 3 declares a three-component profile, matching the /DeviceRGB alternate.
        update.Set(icc, 0, WindowsPdf.Core.Signing.IncrementalUpdate.Stream(
            "/Filter /FlateDecode /N 3 /Alternate /DeviceRGB", profile.ToArray()));
        update.Set(dictNumber, 0, $"<< /Type /OutputIntent /S /GTS_PDFA1 /OutputConditionIdentifier {WindowsPdf.Core.Signing.IncrementalUpdate.String(SrgbProfile.ProfileName)} /Info {WindowsPdf.Core.Signing.IncrementalUpdate.String(SrgbProfile.ProfileName)} /DestOutputProfile {icc} 0 R >>");
        update.Set(xmp, 0, WindowsPdf.Core.Signing.IncrementalUpdate.Stream(
            "/Type /Metadata /Subtype /XML", System.Text.Encoding.UTF8.GetBytes(Xmp(about))));

        var offset = about.Now.Offset;
        // The offset is written as a sign and an absolute value, so a clock at UTC minus five
        // hours gives "-05'00'" after the fourteen date and time digits.
        var z2 = (offset < TimeSpan.Zero ? "-" : "+") + offset.Duration().ToString(@"hh\'mm\'", System.Globalization.CultureInfo.InvariantCulture);
        var stamp = WindowsPdf.Core.Signing.IncrementalUpdate.String(
            "D:" + about.Now.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture) + z2);

        var entries = new StringBuilder("<<");
        // Empty metadata values are left out of the Info dictionary rather than written as empty
        // strings, just as Xmp leaves them out.
        void Entry(string key, string value)
        {
            if (value.Length > 0) entries.Append(' ').Append(key).Append(' ').Append(
                WindowsPdf.Core.Signing.IncrementalUpdate.TextString(value));
        }
        Entry("/Title", about.Title);
        Entry("/Author", about.Author);
        Entry("/Subject", about.Subject);
        Entry("/Keywords", about.Keywords);
        Entry("/Producer", Writing.Producer);
        Entry("/Creator", Writing.Producer);
        entries.Append($" /CreationDate {stamp} /ModDate {stamp} >>");

        update.Set(info, 0, entries.ToString());

        var rootRef = catalog.Reference;
        // The catalog is written again under its own number and generation with these three
        // entries set; being later in the file, it supersedes the old one.
        update.Set(rootRef.ObjectNumber, rootRef.GenerationNumber,
            WindowsPdf.Core.Signing.IncrementalUpdate.Dictionary(catalog, 0, new Dictionary<string, string>
            {
                ["/Metadata"] = $"{xmp} 0 R",
                ["/OutputIntents"] = $"[{dictNumber} 0 R]",
                ["/Version"] = "/1.7",
            }));

        // /ID is derived from the body, so the same document gives the same
        // answer on every run.
        var id = System.Convert.ToHexString(MD5.HashData(pdf));
        // Both halves of /ID carry the same hash of the cleaned bytes.
        return update.Build(
            $"/Root {rootRef.ObjectNumber} {rootRef.GenerationNumber} R /Info {info} 0 R /ID [<{id}><{id}>]");
    }

    private static string Xmp(Description about)
    {
        static string E(string s) => Export.Package.Esc(s);
        // CreateDate, ModifyDate and MetadataDate use the same captured time as the Info dictionary,
        // in ISO form with its offset, so the two directories agree.
        var xml = about.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK", System.Globalization.CultureInfo.InvariantCulture);
        var dc = new StringBuilder();
        dc.Append("<x:xmpmeta xmlns:x=\"adobe:ns:meta/\"><rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">");
        // The pdfaid block declares part 2, conformance B, which is what marks the file as
        // PDF/A-2b.
        dc.Append("<rdf:Description rdf:about=\"\" xmlns:pdfaid=\"http://www.aiim.org/pdfa/ns/id/\"><pdfaid:part>2</pdfaid:part><pdfaid:conformance>B</pdfaid:conformance></rdf:Description>");
        dc.Append("<rdf:Description rdf:about=\"\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\" xmlns:xmp=\"http://ns.adobe.com/xap/1.0/\" xmlns:pdf=\"http://ns.adobe.com/pdf/1.3/\">");
        // Each field is written only when its Info counterpart is, so the XMP and the Info
        // dictionary list the same values.
        if (about.Title.Length > 0) dc.Append($"<dc:title><rdf:Alt><rdf:li xml:lang=\"x-default\">{E(about.Title)}</rdf:li></rdf:Alt></dc:title>");
        if (about.Author.Length > 0) dc.Append($"<dc:creator><rdf:Seq><rdf:li>{E(about.Author)}</rdf:li></rdf:Seq></dc:creator>");
        if (about.Subject.Length > 0) dc.Append($"<dc:description><rdf:Alt><rdf:li xml:lang=\"x-default\">{E(about.Subject)}</rdf:li></rdf:Alt></dc:description>");
        dc.Append("<dc:format>application/pdf</dc:format>");
        dc.Append($"<xmp:CreateDate>{xml}</xmp:CreateDate><xmp:ModifyDate>{xml}</xmp:ModifyDate><xmp:MetadataDate>{xml}</xmp:MetadataDate>");
        dc.Append($"<xmp:CreatorTool>{E(Writing.Producer)}</xmp:CreatorTool>");
        // The producer string is inserted as it stands, without passing through E.
        dc.Append($"<pdf:Producer>{Writing.Producer}</pdf:Producer>");
        if (about.Keywords.Length > 0) dc.Append($"<pdf:Keywords>{E(about.Keywords)}</pdf:Keywords>");
        dc.Append("</rdf:Description></rdf:RDF></x:xmpmeta>");
        return dc.ToString();
    }
}
