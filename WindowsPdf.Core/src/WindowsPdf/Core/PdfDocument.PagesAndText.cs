/*
 * Wraps one PDFium document handle and runs every native call under the shared Pdfium.Sync lock,
 * either directly or through WithPage, which takes a page index, a callback and a flag that is
 * true on every call here that adds or removes content. Reading covers bookmarks, page text,
 * search and per-object descriptions. Editing changes the page list or inserts text, paths and
 * images, and Insert tags each inserted object with a fixed mark so it can be counted or removed
 * later. Saving streams FPDF_SaveAsCopy output through a static callback into memory, may
 * post-process fonts, and replaces the target file in one move. Font handles live in per-document
 * caches and font file bytes in process-wide caches; CloseFileFonts empties the per-document ones
 * together.
 */
using System.Runtime.InteropServices;
using System.Linq;
using System.Text;
using WindowsPdf.Core.Native;
using Strings = Messages.Messages;

namespace WindowsPdf.Core;

/// <summary>
/// One opened document. Page indices are zero-based.
/// </summary>
public sealed partial class PdfDocument : IDisposable
{
    /// <summary>
    /// Content-mark name that Tag adds to every object passed through Insert; StampMark also falls
    /// back to it for any StampKind other than Watermark and HeaderFooter.
    /// </summary>
    private const string InvisibleMarkName = "WindowsPdf.OcrInvisible";

    /// <summary>
    /// Walks the outline depth-first and stops below 12 levels of nesting. Because budget is passed
    /// by ref through the whole recursion, it caps the total number of nodes read, so even an
    /// endless sibling chain ends once it reaches zero.
    /// </summary>
    private List<BookmarkNode> ReadBookmarks(nint parent, int depth, ref int budget)
    {
        var list = new List<BookmarkNode>();
        if (depth > 12) return list;
        var bookmark = Pdfium.FPDFBookmark_GetFirstChild(_doc, parent);
        while (bookmark != nint.Zero && budget > 0)
        {
            budget--;
            // With a null buffer, PDFium returns the title's size in bytes as UTF-16LE, including
            // the two-byte terminator. A value of 2 or less therefore means an empty title;
            // "Intro" reports 12.
            var length = (long)Pdfium.FPDFBookmark_GetTitle(bookmark, null, Pdfium.CreateCULong(0)).Value;
            var title = Messages.Messages.eg();
            if (length > 2)
            {
                var buf = new byte[length];
                Pdfium.FPDFBookmark_GetTitle(bookmark, buf, Pdfium.CreateCULong(length));
                title = Utf16(buf, (int)length);
            }
            var dest = Pdfium.FPDFBookmark_GetDest(_doc, bookmark);
            // A bookmark without a destination gets page index -1.
            var pageIndex = dest == nint.Zero ? -1 : Pdfium.FPDFDest_GetDestPageIndex(_doc, dest);
            // Children are read before moving to the next sibling, so the budget is spent in
            // document order.
            list.Add(new BookmarkNode(title, pageIndex, ReadBookmarks(bookmark, depth + 1, ref budget)));
            bookmark = Pdfium.FPDFBookmark_GetNextSibling(_doc, bookmark);
        }
        return list;
    }

    /// <summary>
    /// Render settings travel in a PageRenderer, and its RenderPage runs through WithPage with the
    /// flag false. A null forms value is passed on unchanged.
    /// </summary>
    public RenderedPage Render(int index, double scale, bool annotations = true, bool? forms = null)
    {
        var renderer = new PageRenderer { scale = scale, annotations = annotations, document = this, forms = forms };
        return WithPage<RenderedPage>(index, renderer.RenderPage, false);
    }

    /// <summary>
    /// PDFium's extraction is tried first. Only when LooksLetterSpaced flags the result is the
    /// layout-based text used, and a null from LayoutPageText keeps the PDFium text.
    /// </summary>
    public string GetPageText(int index)
    {
        var text = PdfiumPageText(index);
        if (!LooksLetterSpaced(text)) return text;
        return LayoutPageText(index) ?? text;
    }

    /// <summary>
    /// FPDFText_GetText writes count characters plus a NUL and returns that total. For 5 characters
    /// the buffer holds 6, written is 6 and the string gets 5; Math.Max keeps a zero return from
    /// giving a negative length.
    /// </summary>
    private string PdfiumPageText(int index) => WithPage<string>(index, page =>
    {
        var textPage = Pdfium.FPDFText_LoadPage(page);
        if (textPage == nint.Zero) return string.Empty;
        // The finally closes the text page on every path, including exceptions thrown while
        // copying.
        try
        {
            var count = Pdfium.FPDFText_CountChars(textPage);
            if (count <= 0) return string.Empty;
            var buf = new ushort[count + 1];
            var written = Pdfium.FPDFText_GetText(textPage, 0, count, buf);
            var chars = new char[Math.Max(0, written - 1)];
            for (var i = 0; i < chars.Length; i++) chars[i] = (char)buf[i];
            return new string(chars);
        }
        finally { Pdfium.FPDFText_ClosePage(textPage); }
    }, false);

    /// <summary>
    /// All pages share one SearchContext, so hits from every page collect in a single list. A null
    /// or empty query returns that empty list without opening any page.
    /// </summary>
    public List<SearchHit> Search(string text, bool matchCase = false, bool wholeWord = false, int maxHits = 5000)
    {
        var search = new SearchContext { text = text, matchCase = matchCase, wholeWord = wholeWord, maxHits = maxHits, hits = new List<SearchHit>() };
        if (string.IsNullOrEmpty(search.text)) return search.hits;
        // The hit limit is checked only before each page starts, and the page count is read once
        // at the start.
        for (int n = PageCount, p = 0; p < n && search.hits.Count < search.maxHits; p++)
        {
            var pageSearch = new PageSearch { search = search, pageIndex = p };
            WithPage(pageSearch.pageIndex, pageSearch.CollectPageHits, false);
        }
        return search.hits;
    }

    public List<RectD> TextRectsIn(int index, RectD region)
    {
        var finder = new RegionRectFinder { region = region };
        return WithPage<List<RectD>>(index, finder.GetRegionRects, false);
    }

    /// <summary>
    /// PDFium calls this during FPDF_SaveAsCopy with each block of output. The block is copied from
    /// native memory and appended to s_stream, which is set only while ToBytes holds Pdfium.Sync.
    /// Empty blocks are skipped, and every call returns 1.
    /// </summary>
    private static int WriteBlock(nint self, nint data, CULong size)
    {
        var n = (int)size.Value;
        if (n <= 0) return 1;
        var buf = new byte[n];
        Marshal.Copy(data, buf, 0, n);
        s_stream!.Write(buf, 0, n);
        return 1;
    }

    public byte[] ToBytes()
    {
        lock (Pdfium.Sync)
        {
            // Disposal is checked inside the lock, so the handle cannot change between the check
            // and the save.
            if (_doc == nint.Zero) throw new ObjectDisposedException(nameof(PdfDocument));
            using var mem = new MemoryStream();
            // s_stream is static, so it must point at this call's stream before saving starts; the
            // finally clears it so no later callback can write into this MemoryStream.
            s_stream = mem;
            try
            {
                var writer = new FPDF_FILEWRITE { version = 1, WriteBlock = s_writePtr };
                if (Pdfium.FPDF_SaveAsCopy(_doc, ref writer, Pdfium.CreateCULong(2)) == 0)
                    throw new PdfException(Strings.Get("Err.SaveFailed"), false);
            }
            finally { s_stream = null; }
            // The bytes are copied out here, while mem is still open, before the using scope
            // disposes it.
            return mem.ToArray();
        }
    }

    public byte[] ToFileBytes()
    {
        // An unmodified document that has stored original bytes returns that same array, so
        // nothing is re-serialised. Save relies on this reference identity.
        if (!IsModified && SignedFile is { } original) return original;

        var saved = ToBytes();
        // _embeddedFonts is set once NewTextObject has placed text in a font loaded from a file.
        // Only then are the saved bytes passed through FontGlyphs.RepairMaps, using the document
        // password.
        return !_embeddedFonts ? saved : FontGlyphs.RepairMaps(saved, _password);
    }

    public void Save(string path)
    {
        var bytes = ToFileBytes();
        WriteAtomic(path, bytes);
        // A freshly serialised array differs from SignedFile, so the stored original is dropped
        // and later unmodified saves serialise again. Returning the original keeps it.
        if (SignedFile != null && !ReferenceEquals(bytes, SignedFile)) SignedFile = null;
        FilePath = path;
        // State is updated only after WriteAtomic returns; if the write throws, FilePath and
        // IsModified keep their old values.
        IsModified = false;
    }

    /// <summary>Writes the whole file beside the target, then replaces the target.</summary>
    public static void WriteAtomic(string path, byte[] bytes)
    {
        // The temporary file sits in the same folder as the target, so the move replaces it in one
        // step, and a failed write leaves the target untouched.
        var tmp = path + ".wwptmp";
        File.WriteAllBytes(tmp, bytes);
        File.Move(tmp, path, overwrite: true);
    }

    public void InsertBlankPage(int index, double width, double height)
    {
        lock (Pdfium.Sync)
        {
            // Only the page added to the document is needed, so the handle PDFium returns is
            // closed right away.
            var page = Pdfium.FPDFPage_New(_doc, index, width, height);
            if (page == nint.Zero) throw new PdfException(Strings.Get("Err.PageCreate"), false);
            Pdfium.FPDF_ClosePage(page);
            IsModified = true;
        }
    }

    public void DeletePage(int index)
    {
        lock (Pdfium.Sync)
        {
            // Refuses to delete the only remaining page; the count is read under the same lock as
            // the delete.
            if (Pdfium.FPDF_GetPageCount(_doc) <= 1)
                throw new PdfException(Strings.Get("Err.LastPage"), false);
            Pdfium.FPDFPage_Delete(_doc, index);
            IsModified = true;
        }
    }

    public void RotatePage(int index, int quarterTurns)
    {
        var rotator = new PageRotator { quarterTurns = quarterTurns };
        // The rotation runs through WithPage with the flag false, and the document is then marked
        // modified.
        WithPage(index, rotator.Rotate, false);
        IsModified = true;
    }

    public void MovePage(int @from, int to)
    {
        lock (Pdfium.Sync)
        {
            // Moving a page onto its own index returns early, so IsModified stays unchanged.
            if (from == to) return;
            if (Pdfium.FPDF_MovePages(_doc, [from], Pdfium.CreateCULong(1), to) == 0)
                throw new PdfException(Strings.Get("Err.PageMove"), false);
            IsModified = true;
        }
    }

    public PdfDocument ExtractPages(IReadOnlyList<int> indices)
    {
        lock (Pdfium.Sync)
        {
            // The copy has no file behind it, so it starts out marked modified.
            var copy = new PdfDocument { _doc = Pdfium.FPDF_CreateNewDocument(), IsModified = true };
            // Pages are imported into the empty document at position 0, in the order given, and
            // repeated indices are passed through as they are.
            if (Pdfium.FPDF_ImportPagesByIndex(copy._doc, _doc, indices.ToArray(), Pdfium.CreateCULong(indices.Count), 0) == 0)
            {
                // The new native document is released before throwing, so a failed import leaves
                // no open handle.
                copy.Dispose();
                throw new PdfException(Strings.Get("Err.PageImport"), false);
            }
            return copy;
        }
    }

    public void Append(PdfDocument other, int? insertAt = null)
    {
        lock (Pdfium.Sync)
        {
            // A null page range imports every page of other. With no insertAt they go after the
            // current last page; other stays owned by the caller.
            if (Pdfium.FPDF_ImportPages(_doc, other._doc, null, insertAt ?? Pdfium.FPDF_GetPageCount(_doc)) == 0)
                throw new PdfException(Strings.Get("Err.PageImport"), false);
            IsModified = true;
        }
    }

    public void Flatten()
    {
        for (int p = 0, n = PageCount; p < n; p++)
            WithPage(p, page =>
            {
                // Form appearances are generated first because FPDFPage_Flatten draws annotations
                // into page content from their appearance streams.
                GenerateAppearances(page);
                Pdfium.FPDFPage_Flatten(page, 0);
            }, false);
        IsModified = true;
    }

    private static bool IsTagged(nint obj) => HasMark(obj, InvisibleMarkName);

    /// <summary>
    /// Compares each content mark's name with name. Names are read as UTF-16 into a 24-unit buffer
    /// (48 bytes) and cut at the first NUL. Null marks and failed reads are skipped.
    /// </summary>
    private static bool HasMark(nint obj, string name)
    {
        var n = Pdfium.FPDFPageObj_CountMarks(obj);
        var buf = new ushort[24];
        for (var j = 0; j < n; j++)
        {
            var mark = Pdfium.FPDFPageObj_GetMark(obj, Pdfium.CreateCULong(j));
            if (mark == nint.Zero) continue;
            if (Pdfium.FPDFPageObjMark_GetName(mark, buf, Pdfium.CreateCULong(buf.Length * 2), out _) == 0)
                continue;
            var found = new string(buf.TakeWhile(c => c != 0).Select(c => (char)c).ToArray());
            if (found == name) return true;
        }
        return false;
    }

    public static string StampMark(StampKind kind) => kind switch
    {
        StampKind.Watermark => FontMatching.Watermark,
        StampKind.HeaderFooter => FontMatching.HeaderFooter,
        StampKind.Bates => FontMatching.Bates,
        _ => InvisibleMarkName,
    };

    /// <summary>
    /// MarkCounter counts matching objects on each page with the flag false, and the results are
    /// summed. PageCount is read again on every pass.
    /// </summary>
    public int CountStamps(StampKind kind)
    {
        var counter = new MarkCounter { mark = StampMark(kind) };
        var n = 0;
        for (var p = 0; p < PageCount; p++)
            n += WithPage<int>(p, counter.CountMarkedObjects, false);
        return n;
    }

    /// <summary>
    /// Each page is first checked with the flag false, and only pages that hold a matching object
    /// are opened again with the flag true. The return value is the total removed.
    /// </summary>
    public int RemoveStamps(StampKind kind)
    {
        var remover = new MarkRemover { mark = StampMark(kind) };
        var n = 0;
        for (var p = 0; p < PageCount; p++)
            if (WithPage<bool>(p, remover.HasMarkedObject, false))
                n += WithPage<int>(p, remover.RemoveMarkedObjects, true);
        return n;
    }

    private static void Tag(nint obj)
    {
        // A null handle is ignored, and an object that already carries the mark gets no second
        // copy.
        if (obj != nint.Zero && !IsTagged(obj)) Pdfium.FPDFPageObj_AddMark(obj, InvisibleMarkName);
    }

    private void Insert(nint page, nint obj)
    {
        // The mark is added before insertion, so every object passed through here is found by
        // IsTagged and counted by StampMark's fallback kind. _inserted counts these calls.
        Tag(obj);
        Pdfium.FPDFPage_InsertObject(page, obj);
        _inserted++;
    }

    private static void TouchOwnObjects(nint page)
    {
        // Gives every tagged object on the page the identity matrix, which leaves its placement
        // unchanged. The walk runs from the last object to the first.
        for (int i = Pdfium.FPDFPage_CountObjects(page) - 1; i >= 0; i--)
        {
            var o = Pdfium.FPDFPage_GetObject(page, i);
            if (o != nint.Zero && IsTagged(o)) Pdfium.FPDFPageObj_Transform(o, 1, 0, 0, 1, 0, 0);
        }
    }

    /// <summary>A text object in the font file the family resolves to; the file is read once per process
    /// and loaded once per document.</summary>
    private nint FileFontObject(string font, float size)
    {
        // Returns zero when the family does not resolve to a path or the file is missing, and
        // NewTextObject then falls back to other fonts.
        var path = FontLibrary.Resolve(font);
        if (path == null) return nint.Zero;
        if (!_fileFonts.TryGetValue(path, out var handle))
        {
            if (!s_fontFiles.TryGetValue(path, out var data))
            {
                if (!File.Exists(path)) return nint.Zero;
                var bytes = File.ReadAllBytes(path);
                // FPDFText_LoadFont takes a native pointer, so the bytes are copied to unmanaged
                // memory. The allocation is kept in s_fontFiles for later documents.
                data = (Marshal.AllocHGlobal(bytes.Length), bytes.Length);
                Marshal.Copy(bytes, 0, data.Item1, bytes.Length);
                s_fontFiles[path] = data;
            }
            handle = Pdfium.FPDFText_LoadFont(_doc, data.Item1, (uint)data.Item2, 2, 1);
            // A zero handle from a failed load is cached too, so that path is not loaded again for
            // this document.
            _fileFonts[path] = handle;
        }
        return handle != nint.Zero ? Pdfium.FPDFPageObj_CreateTextObj(_doc, handle, size) : nint.Zero;
    }

    private void CloseFileFonts()
    {
        // Only non-zero handles are closed. _matched and _glyphs are keyed by these handles, so
        // they are cleared together with _fileFonts.
        foreach (var handle in _fileFonts.Values)
            if (handle != nint.Zero) Pdfium.FPDFFont_Close(handle);
        _fileFonts.Clear();
        _matched.Clear();
        _glyphs.Clear();
    }

    private nint UnicodeFont()
    {
        // The handle is loaded once per document; the candidate files are probed once per process.
        if (_unicodeFont != nint.Zero) return _unicodeFont;
        if (!s_fontProbed)
        {
            // s_fontProbed is set before any file is read, so the probe runs only once per
            // process. If no candidate exists, s_fontData stays zero and every later call returns
            // zero.
            s_fontProbed = true;
            var path = s_fontCandidates.FirstOrDefault(File.Exists);
            if (path != null)
            {
                var bytes = File.ReadAllBytes(path);
                s_fontData = Marshal.AllocHGlobal(bytes.Length);
                Marshal.Copy(bytes, 0, s_fontData, bytes.Length);
                s_fontSize = bytes.Length;
                s_fontPath = path;
            }
        }
        if (s_fontData == nint.Zero) return nint.Zero;
        _unicodeFont = Pdfium.FPDFText_LoadFont(_doc, s_fontData, (uint)s_fontSize, 2, 1);
        return _unicodeFont;
    }

    /// <summary>True when every character is printable ASCII or Latin-1.</summary>
    internal static bool IsLatin(string text) =>
        text.All(c => (c >= ' ' && c <= '~') || (c >= '\u00A0' && c <= '\u00FF'));

    private string MatchFor(nint font)
    {
        if (font == nint.Zero) return Messages.Messages.BY();
        // Matches are cached per font handle until CloseFileFonts clears them.
        if (_matched.TryGetValue(font, out var hit)) return hit;
        var name = "Helvetica";
        // A first call with a null buffer returns the byte size of the base name, including its
        // terminator.
        var byName = (int)Pdfium.FPDFFont_GetBaseFontName(font, null, 0);
        if (byName > 1)
        {
            var buf = new byte[byName];
            Pdfium.FPDFFont_GetBaseFontName(font, buf, (nuint)byName);
            // Decodes up to the first NUL, or the whole buffer if there is none; "Arial" plus a
            // NUL gives a size of 6 and 5 decoded bytes.
            name = Encoding.UTF8.GetString(buf, 0, Math.Max(0, Array.IndexOf(buf, (byte)0) is var z && z >= 0 ? z : byName));
        }
        var flags = Pdfium.FPDFFont_GetFlags(font);
        var metrics = Pdfium.FPDFFont_GetWeight(font);
        // A negative flags value is treated as no flags.
        if (flags < 0) flags = 0;
        // Italic when descriptor bit 6 (value 64) is set, or when the italic angle is read and is
        // non-zero.
        var italic = (flags & (1 << 6)) != 0 || Pdfium.FPDFFont_GetItalicAngle(font, out var a) != 0 && a != 0;
        // Bold when the weight is 600 or more, so 700 counts, or when bit 18 is set.
        var bold = metrics >= 600 || (flags & (1 << 18)) != 0;
        return _matched[font] = FontMatching.Match(name, bold, italic, (flags & 2) != 0, (flags & 1) != 0);
    }

    /// <summary>Bounds of <paramref name="s"/> set in <paramref name="font"/> at size 100.</summary>
    private (float Left, float Bottom, float Right, float Top)? GlyphBox(nint font, string s)
    {
        // A text object at size 100 that is never inserted into a page. It is measured and then
        // always destroyed in the finally, whether or not setting the text or reading the bounds
        // succeeds.
        var obj = Pdfium.FPDFPageObj_CreateTextObj(_doc, font, 100f);
        if (obj == nint.Zero) return null;
        try
        {
            if (Pdfium.FPDFText_SetText(obj, s) == 0 || Pdfium.FPDFPageObj_GetBounds(obj, out var l, out var b, out var r, out var t) == 0)
                return null;
            return (l, b, r, t);
        }
        finally { Pdfium.FPDFPageObj_Destroy(obj); }
    }

    private bool OwnFontShows(nint font, string text, string knownGood)
    {
        // Returns false only when some character is found missing and the probe proves reliable.
        // Whitespace, no-break spaces and characters in knownGood are skipped, and results are
        // cached per font and character.
        var tester = new MissingGlyphTester { document = this, font = font, missing = null };
        bool? reliable = null;
        foreach (var c in text.Distinct())
        {
            if (char.IsWhiteSpace(c) || c == '\u00A0' || knownGood.Contains(c)) continue;
            if (!_glyphs.TryGetValue((font, c), out var shows))
                _glyphs[(font, c)] = shows = !tester.IsMissingGlyph(c);
            if (shows) continue;
            // The probe counts only when the characters the font is known to show pass it.
            reliable ??= !knownGood.Where(k => !char.IsWhiteSpace(k) && k != '\u00A0').Distinct().Take(6).Any(tester.IsMissingGlyph);
            if (reliable.Value) return false;
        }
        return true;
    }

    private nint NewTextObject(string text, float size, string font)
    {
        // Tries fonts in order: a file for the family FontMatching.ForText picks; then, for text
        // that is not Latin, the process-wide Unicode font; then a PDFium font by family name;
        // then one further name. It throws if all fail.
        font = FontMatching.ForText(font, text);
        var obj = FileFontObject(font, size);
        var fontPath = obj != nint.Zero ? FontLibrary.Resolve(font) : null;
        // Latin text with no file font skips the Unicode font and goes straight to the font-name
        // fallbacks.
        if (obj == nint.Zero && !IsLatin(text))
        {
            var unicode = UnicodeFont();
            if (unicode != nint.Zero)
            {
                obj = Pdfium.FPDFPageObj_CreateTextObj(_doc, unicode, size);
                fontPath = s_fontPath;
            }
        }
        if (fontPath != null && obj != nint.Zero)
        {
            // Text drawn in a file-backed font is rewritten by FontGlyphs.ForEmbedding, and the
            // flag set next makes ToFileBytes run RepairMaps when saving.
            text = FontGlyphs.ForEmbedding(fontPath, text);
            _embeddedFonts = true;
        }
        if (obj == nint.Zero) obj = Pdfium.FPDFPageObj_NewTextObj(_doc, font, size);
        if (obj == nint.Zero) obj = Pdfium.FPDFPageObj_NewTextObj(_doc, Messages.Messages.BY(), size);
        if (obj == nint.Zero) throw new PdfException(Messages.Messages.em(), false);
        Pdfium.FPDFText_SetText(obj, text);
        return obj;
    }

    private static void SetMatrix(nint obj, Affine m)
    {
        // Affine A through F become PDF matrix entries a through f, narrowed to float.
        var fm = new FS_MATRIX { a = (float)m.A, b = (float)m.B, c = (float)m.C, d = (float)m.D, e = (float)m.E, f = (float)m.F };
        Pdfium.FPDFPageObj_SetMatrix(obj, ref fm);
    }

    /// <summary>Width of <paramref name="text"/> laid out at <paramref name="size"/> in
    /// <paramref name="font"/>.</summary>
    public double MeasureText(string text, float size, string font = "Helvetica")
    {
        // NewTextObject reads and fills shared font caches, so measuring holds the same lock as
        // editing.
        lock (Pdfium.Sync)
        {
            var obj = NewTextObject(text, size, font);
            var w = Pdfium.FPDFPageObj_GetBounds(obj, out float l, out _, out float r, out _) != 0
                ? r - l : text.Length * size * 0.5;
            // The measuring object was never inserted into a page, so it is destroyed here.
            Pdfium.FPDFPageObj_Destroy(obj);
            return w;
        }
    }

    public void AddText(int page, string text, double x, double yTop, TextStyle? style = null)
    {
        var context = new AddTextContext { yTop = yTop, style = style, document = this, x = x };
        context.style ??= new TextStyle(12f, null, Messages.Messages.BY(), 0, HAlign.Left, false, false, null, null);
        // CRLF becomes LF before splitting, so each line break gives one line; a lone CR stays
        // inside its line.
        context.lines = text.Replace("\r\n", "\n").Split('\n');
        WithPage(page, context.DrawTextLines, true);
    }

    public void AddInvisibleText(int page, IReadOnlyList<(string Text, RectD Box)> words, string? font = null)
    {
        var context = new InvisibleTextContext { words = words, font = font, document = this };
        // An empty word list returns without opening the page.
        if (context.words.Count == 0) return;
        WithPage(page, context.DrawWords, true);
    }

    private void InsertTextLine(nint page, Affine v2p, string text, double x, double baseline, TextStyle s, bool inkAtX = false, Action<nint>? tag = null)
    {
        var obj = NewTextObject(text, s.Size, s.Font);
        double leftFromOrigin = 0, inkWidth = 0;
        // Bounds are in unscaled text space: l is the ink's offset from the origin and r − l its
        // width. If the bounds cannot be read, both stay 0.
        if (Pdfium.FPDFPageObj_GetBounds(obj, out float l, out _, out float r, out _) != 0)
        { leftFromOrigin = l; inkWidth = r - l; }

        // Center puts the ink's midpoint at x, Right puts its right edge there, and Left puts the
        // origin there, or the left ink edge when inkAtX is set. With l = 2 and width 100, Center
        // gives a lead of −52, so the ink spans −50 to 50 around x.
        double lead = s.Align switch
        {
            HAlign.Center => -(leftFromOrigin + inkWidth / 2),
            HAlign.Right => -(leftFromOrigin + inkWidth),
            _ => inkAtX ? -leftFromOrigin : 0
        };
        // A vertically centred line shifts by 0.35 of its size; at size 20 that is −7 in text
        // space, which becomes +7 after the y flip.
        double dropBelowBaseline = s.VCenter ? -s.Size * 0.35 : 0;

        var toText = Affine.Translate(lead, dropBelowBaseline);
        // A stretch to the fit width is applied only above 0.01 of ink width, which avoids
        // dividing by near zero; a fit of 200 on 100 of ink scales x by 2.
        if (s.FitWidth is { } fit && inkWidth > 0.01) toText = toText.Then(Affine.Scale(fit / inkWidth, 1));
        // Steps are applied in this order: alignment offset and stretch, y flip, rotation by the
        // style angle, move to x and the baseline, then v2p into page space.
        var toPdf = toText.Then(new Affine(1, 0, 0, -1, 0, 0)).Then(Affine.RotateViewCcw(s.Angle)).Then(Affine.Translate(x, baseline)).Then(v2p);

        SetMatrix(obj, toPdf);
        var ink = s.Color ?? Rgba.Black;
        Pdfium.FPDFPageObj_SetFillColor(obj, (uint)ink.R, (uint)ink.G, (uint)ink.B, (uint)ink.A);
        // Only styles marked Invisible change the render mode.
        if (s.Invisible) Pdfium.FPDFTextObj_SetTextRenderMode(obj, 3);
        if (s.Mark is { } mark) Pdfium.FPDFPageObj_AddMark(obj, mark);
        // The optional style mark and the tag callback run before Insert adds the document's own
        // mark.
        tag?.Invoke(obj);
        Insert(page, obj);
    }

    private static void StylePath(nint path, Rgba? fill, Rgba? stroke, double strokeWidth, string? blend)
    {
        // Color, width, cap and join are set only for the colors given. The draw mode then fills
        // and strokes only when the matching color is present.
        if (fill is { } fc) Pdfium.FPDFPageObj_SetFillColor(path, (uint)fc.R, (uint)fc.G, (uint)fc.B, (uint)fc.A);
        if (stroke is { } sc)
        {
            Pdfium.FPDFPageObj_SetStrokeColor(path, (uint)sc.R, (uint)sc.G, (uint)sc.B, (uint)sc.A);
            Pdfium.FPDFPageObj_SetStrokeWidth(path, (float)strokeWidth);
            Pdfium.FPDFPageObj_SetLineCap(path, 1);
            Pdfium.FPDFPageObj_SetLineJoin(path, 1);
        }
        Pdfium.FPDFPath_SetDrawMode(path, fill != null ? 1 : 0, stroke != null ? 1 : 0);
        if (blend != null) Pdfium.FPDFPageObj_SetBlendMode(path, blend);
    }

    private static nint PolyPath(Affine v2p, IReadOnlyList<PointD> pts, bool close)
    {
        // Needs at least one point, because pts[0] is read unguarded. Every point is mapped
        // through v2p before it is added.
        var a = v2p.Apply(pts[0]);
        nint path = Pdfium.FPDFPageObj_CreateNewPath((float)a.X, (float)a.Y);
        for (int i = 1; i < pts.Count; i++)
        {
            var p = v2p.Apply(pts[i]);
            Pdfium.FPDFPath_LineTo(path, (float)p.X, (float)p.Y);
        }
        if (close) Pdfium.FPDFPath_Close(path);
        return path;
    }

    /// <summary>
    /// The corners go around the rectangle in order, so a closed path through them does not cross
    /// itself.
    /// </summary>
    private static PointD[] Corners(RectD r) =>
    [
        new(r.X, r.Y), new(r.Right, r.Y), new(r.Right, r.Bottom), new(r.X, r.Bottom),
    ];

    public void AddRect(int page, RectD rect, Rgba? fill, Rgba? stroke = null, double strokeWidth = 1, string? blend = null) =>
        AddRects(page, [rect], fill, stroke, strokeWidth, blend);

    public void AddRects(int page, IReadOnlyList<RectD> rects, Rgba? fill, Rgba? stroke = null, double strokeWidth = 1, string? blend = null)
    {
        var context = new AddRectsContext { rects = rects, fill = fill, stroke = stroke, strokeWidth = strokeWidth, blend = blend, document = this };
        // An empty list returns without opening the page.
        if (context.rects.Count == 0) return;
        WithPage(page, context.DrawRects, true);
    }

    public void AddEllipse(int page, RectD rect, Rgba? fill, Rgba? stroke, double strokeWidth = 1)
    {
        var context = new AddEllipseContext { rect = rect, fill = fill, stroke = stroke, strokeWidth = strokeWidth, Document = this };
        WithPage(page, context.DrawEllipse, true);
    }

    public void AddPolyline(int page, IReadOnlyList<PointD> points, Rgba stroke, double strokeWidth, bool arrowHead = false)
    {
        var context = new AddPolylineContext { points = points, stroke = stroke, strokeWidth = strokeWidth, Document = this, arrowHead = arrowHead };
        // Fewer than two points draws nothing. DrawArrow runs whether or not arrowHead is set, and
        // reads the flag from the context.
        if (context.points.Count < 2) return;
        WithPage(page, context.DrawArrow, true);
    }

    public void AddImage(int page, byte[] bgra, int pixelWidth, int pixelHeight, RectD dest)
    {
        var context = new AddImageContext { bgra = bgra, pixelWidth = pixelWidth, pixelHeight = pixelHeight, Document = this, dest = dest };
        // BGRA uses 4 bytes per pixel, so a 10 by 5 image needs at least 200 bytes; longer buffers
        // are accepted.
        if (context.bgra.Length < context.pixelWidth * context.pixelHeight * 4)
            throw new ArgumentException(Messages.Messages.en(), Messages.Messages.eO());
        WithPage(page, context.InsertBitmap, true);
    }

    private static string ReadObjectText(nint obj, nint textPage)
    {
        // The size is in bytes and includes a two-byte terminator, so 2 or less means no text.
        // "Hi" reports 6 and gets a 4-unit buffer.
        var length = (long)Pdfium.FPDFTextObj_GetText(obj, textPage, null, Pdfium.CreateCULong(0)).Value;
        if (length <= 2) return string.Empty;
        var buf = new ushort[length / 2 + 1];
        Pdfium.FPDFTextObj_GetText(obj, textPage, buf, Pdfium.CreateCULong(length));
        // Characters are taken up to the first NUL and then passed through FontGlyphs.Plain.
        return FontGlyphs.Plain(new string(buf.TakeWhile(u => u != 0).Select(u => (char)u).ToArray()));
    }

    private static PdfObjectInfo Describe(nint page, nint textPage, Affine toView, int index)
    {
        var obj = Pdfium.FPDFPage_GetObject(page, index);
        var kind = (PdfObjectKind)Pdfium.FPDFPageObj_GetType(obj);
        // Object bounds are in page space, and toView maps them into the caller's view
        // coordinates.
        Pdfium.FPDFPageObj_GetBounds(obj, out float l, out float b, out float r, out float t);
        string? text = null;
        float size = 0f;
        if (kind == PdfObjectKind.Text)
        {
            // Text is read only when a text page is supplied; otherwise text stays null while size
            // is still read.
            if (textPage != nint.Zero) text = ReadObjectText(obj, textPage);
            Pdfium.FPDFTextObj_GetFontSize(obj, out size);
            if (Pdfium.FPDFPageObj_GetMatrix(obj, out FS_MATRIX m) != 0)
                size *= (float)Math.Sqrt(Math.Abs(m.a * m.d - m.b * m.c));
        }
        return new PdfObjectInfo(index, kind, toView.MapBounds(l, b, r, t), text, size);
    }
}
