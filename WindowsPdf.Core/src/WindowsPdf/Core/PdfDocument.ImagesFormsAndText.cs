/*
 * Adds images and repeated shape sets to pages, fills form fields, maps date formats found in form
 * scripts, and reads, searches and fingerprints page text. Most page work runs inside WithPage or
 * WithPageCore callbacks that receive the native page handle; element changes regenerate the page
 * content so new objects persist. Text reading turns PDFium characters into per-run glyphs, and
 * RowChars then rebuilds each row's words from the glyph gaps. The form environment must be set up
 * by InitForm before field work and released by CloseForm.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using WindowsPdf.Core.Native;

namespace WindowsPdf.Core;

public sealed partial class PdfDocument : IDisposable
{
    // ── Elements ──
    public ElementInfo AddImageElement(int page, byte[] bgra, int pixelWidth, int pixelHeight, ElementProps props)
    {
        // Four bytes per pixel are required, so a 10×5 image needs at least 200 bytes.
        if (bgra.Length < pixelWidth * pixelHeight * 4) throw new ArgumentException(Messages.Messages.en(), Messages.Messages.eO());
        // Width and height are raised to at least 1 so the placement matrix never collapses to
        // zero size.
        props = (props with
        {
            Kind = ElementKind.Image,
            Width = Math.Max(1, props.Width),
            Height = Math.Max(1, props.Height),
        }).Normalized();
        // The id is created before the page pass so that GetElement can find the new object by it
        // afterwards.
        var id = NewElementId();
        WithPage(page, p =>
        {
            var img = Pdfium.FPDFPageObj_NewImageObj(_doc);
            // The bitmap wraps the caller's array, pinned, with a stride of pixelWidth*4. It is
            // destroyed and the array released in the finally block whether or not SetBitmap
            // succeeds.
            var pin = GCHandle.Alloc(bgra, GCHandleType.Pinned);
            var bitmap = Pdfium.FPDFBitmap_CreateEx(pixelWidth, pixelHeight, Pdfium.FPDFBitmap_BGRA,
                Marshal.UnsafeAddrOfPinnedArrayElement(bgra, 0), pixelWidth * 4).OrThrow(LocaleRes.bcn());
            try
            {
                Pdfium.FPDFImageObj_SetBitmap(new[] { p }, 1, img, bitmap).OrThrow(LocaleRes.bco());
            }
            finally
            {
                Pdfium.FPDFBitmap_Destroy(bitmap);
                pin.Free();
            }
            // Placement and marking happen before insertion, so the object enters the page already
            // positioned and tagged with its kind, id and props.
            PlaceImage(img, ViewToPage(p), props);
            TagElement(img, id, Encode(props), ElementKind.Image);
            Pdfium.FPDFPage_InsertObject(p, img);
            // Rewrites the page content stream so the inserted object is kept in the document.
            Pdfium.FPDFPage_GenerateContent(p);
        }, generate: true);
        // Reads the element back through the normal element lookup and throws if the mark cannot
        // be found.
        return GetElement(page, id) ?? throw new PdfException(Messages.Messages.eu());
    }

    /// <summary>
    /// Maps the image's unit square so that the centre sits at (props.X, props.Y), then converts
    /// from view to page space and applies opacity through the fill alpha.
    /// </summary>
    private static void PlaceImage(nint img, Affine v2p, ElementProps props)
    {
        var flipH = props.FlipH ? -1.0 : 1.0;
        var flipV = props.FlipV ? -1.0 : 1.0;
        var w = props.Width;
        var h = props.Height;

        // F_pdf ≡ T(cx,cy) · F_screen.
        var fScreen = new Affine(flipH * w, 0, 0, -flipV * h, -flipH * w / 2, flipV * h / 2)
            .Then(Affine.RotateViewCcw(-props.Rotation))
            .Then(Affine.Translate(props.X, props.Y));
        var m = fScreen.Then(v2p);
        SetMatrix(img, m);
        // Opacity becomes an alpha from 0 to 255. 0.5 rounds to 128, and values outside 0..1 are
        // clamped.
        Pdfium.FPDFPageObj_SetFillColor(img, 255, 255, 255, (uint)Math.Clamp(Math.Round(props.Opacity * 255), 0, 255));
    }

    /// <summary>
    /// Repositions an existing image from new props and overwrites the props encoded in its element
    /// mark. It throws if the object has no element mark or the write fails.
    /// </summary>
    private void UpdateImageObject(nint page, FoundElement found, ElementProps requested)
    {
        var p = (requested with
        {
            Kind = ElementKind.Image,
            Width = Math.Max(1, requested.Width),
            Height = Math.Max(1, requested.Height),
        }).Normalized();
        // The image is taken to be the first page object listed for the element.
        var img = FPDF_GetObjectChecked(page, found.Indices[0]);
        PlaceImage(img, ViewToPage(page), p);
        var existing = ReadElementMark(img);
        if (existing is not { } mark || Pdfium.FPDFPageObjMark_SetStringParam(_doc, img, mark.Item3, "ZalraVio.Props", Encode(p)) == 0)
            throw new PdfException(Messages.Messages.eV());
    }

    /// <summary>
    /// Turns a missing object at the given index into a PdfException instead of returning a null
    /// handle.
    /// </summary>
    private static nint FPDF_GetObjectChecked(nint page, int index)
    {
        var obj = Pdfium.FPDFPage_GetObject(page, index);
        return obj == IntPtr.Zero ? throw new PdfException(Messages.Messages.ev()) : obj;
    }

    // ── Element sets (no native backing: derived from the per-object SET param) ──
    public string AddElementSet(ElementProps template, IReadOnlyList<int> pages)
    {
        // Only props whose IsSetKind is true can form a set.
        if (template.IsSetKind is false)
            throw new PdfException(Messages.Messages.eW());
        // Duplicate page numbers are removed, so a page listed twice still gets one member.
        var distinct = pages.Distinct().Order().ToList();
        if (distinct.Count == 0)
            throw new PdfException(Messages.Messages.ew());
        // All pages are checked before any page is changed, so one bad index adds nothing
        // anywhere.
        if (distinct.Any(p => p < 0 || p >= PageCount))
            throw new PdfException(Messages.Messages.eX());
        var set = NewElementId();
        var context = new ElementSetContext { Document = this, template = template, @set = set, list = distinct };
        for (var o = 0; o < distinct.Count; o++)
        {
            // The loop variable is copied into index so the callback uses the value from its own
            // iteration. Every member shares the one set id and is drawn with its own ordinal.
            var index = o;
            WithPage(distinct[index], new ElementSetPageContext { Ordinal = index, Context = context }.EmitPage, generate: true);
        }
        return set;
    }

    /// <summary>
    /// Scans every page, so members come back in page order and the cost grows with PageCount.
    /// </summary>
    public List<ElementInfo> GetElementSet(string set) =>
        Enumerable.Range(0, PageCount).SelectMany(GetElements).Where(e => e.Props.Set == set).ToList();

    public List<(string Set, ElementKind Kind, int Members)> GetElementSets()
    {
        var sets = new Dictionary<string, (ElementKind Kind, int Count)>();
        for (var p = 0; p < PageCount; p++)
            foreach (var e in GetElements(p).Where(e => e.Props.Set != null))
            {
                // The first member found fixes the set's kind, and each later member only raises
                // the count.
                sets[e.Props.Set!] = sets.TryGetValue(e.Props.Set!, out var s)
                    ? (s.Kind, s.Count + 1) : (e.Props.Kind, 1);
            }
        return sets.Select(kv => (kv.Key, kv.Value.Kind, kv.Value.Count)).ToList();
    }

    public int UpdateElementSet(string set, ElementProps template)
    {
        var items = GetElementSet(set);
        var context = new CopyContext { Document = this, template = template, @set = set };
        // Each member is drawn again from the template under its own id and kind, with its
        // position in the set list as its ordinal, and its old objects are removed.
        foreach (var (o, item) in items.Select((item, o) => (o, item)))
#if UNBUILT // first-commit code left out of the build (README); the part after #else runs
            WithPage(item.Page, p =>
            {
                // Each member's new props come from the template. The creator and border style are
                // kept from the old member, the creator falls back to the document's Creator, and
                // ElementIndex becomes the member's position in the set list.
                var next = template with
                {
                    Set = set,
                    ElementIndex = o,
                    Creator = item.Props.Creator ?? Creator,
                    ModificationDate = DateTime.Now,
                    BorderStyle = item.Props.BorderStyle,
                };
                var (img, _) = CreateDrawingObject(p, next, textCapable: IsTextKind(item.Props.Kind));
                var old = Pdfium.FPDFPage_GetObject(p, item.Indices[0]);
                Pdfium.FPDFPage_RemoveObject(p, old);
                Pdfium.FPDFPageObj_Destroy(old);
                GenerateContent(p);
            }, modify: true);
#else
            WithPage(item.Page, new ElementCopier { item = item, Ordinal = o, Context = context }.CopyElement, generate: true);
#endif
        // Returns the number of members found before the update.
        return items.Count;
    }

    public int DeleteElementSet(string set)
    {
        // Members are collected before any deletion, so deleting does not change the list being
        // walked.
        var hit = GetElementSet(set);
        foreach (var e in hit) DeleteElement(e.Page, e.Id);
        return hit.Count;
    }

    internal static string? DateFormatIn(string script)
    {
        // A named format in the script wins. Otherwise a numbered reference selects one of the
        // fixed formats below.
        var named = Regex.Match(script, Messages.Messages.ex());
        if (named.Success) return named.Groups[1].Value;
        var indexed = Regex.Match(script, Messages.Messages.eY());
        string[] formats =
        [
            Messages.Messages.ey(), Messages.Messages.eZ(), Messages.Messages.ez(), Messages.Messages.FA(),
            Messages.Messages.Fa(), Messages.Messages.FB(), Messages.Messages.Fb(), Messages.Messages.FC(),
            Messages.Messages.Fc(), Messages.Messages.FD(), Messages.Messages.Fd(), Messages.Messages.FE(),
            Messages.Messages.Fe(), Messages.Messages.FF(),
        ];
        // A number past the end of the table yields null, the same as a script with no format.
        if (indexed.Success && int.Parse(indexed.Groups[1].Value) is var i && i < formats.Length)
            return formats[i];
        return null;
    }

    /// <summary>
    /// Converts each regex token: one token has a fixed replacement, three are wrapped in a fixed
    /// delimiter, and any other token becomes a run of 'M' of the same length, so a three-character
    /// token becomes "MMM".
    /// </summary>
    public static string NetDateFormat(string pdfFormat) =>
        Regex.Replace(pdfFormat, Messages.Messages.Ff(), m =>
        {
            var token = m.Value;
            if (token == Messages.Messages.SR()) return Messages.Messages.Hq();
            if (token == Messages.Messages.da() || token == Messages.Messages.FQ() || token == Messages.Messages.P())
                return Messages.Messages.aM() + m.Value + Messages.Messages.aM();
            return new string('M', m.Length);
        });

    /// <summary>
    /// Builds the callback structure that PDFium's form-fill environment reads and initializes the
    /// environment once per open document.
    /// </summary>
    private void InitForm()
    {
        // Each slot is pointer-sized, so slot n sits at byte n*IntPtr.Size. The delegates must
        // stay referenced while the environment exists, because native code calls through these
        // pointers.
        void Slot(int index, Delegate d) =>
            Marshal.WriteIntPtr(_formInfo, index * IntPtr.Size, Marshal.GetFunctionPointerForDelegate(d));

        if (_form != IntPtr.Zero || _doc == IntPtr.Zero) return;
        _formInfo = Marshal.AllocHGlobal(1024);
        // Zeroing the whole block leaves every callback slot that is not set explicitly null.
        for (var o = 0; o < 1024; o += 8) Marshal.WriteInt64(_formInfo, o, 0);
        // The first 32-bit field is set to 1 before any callback is written.
        Marshal.WriteInt32(_formInfo, 0, 1);
        Slot(2, s_noRect);
        Slot(3, s_noRect);
        Slot(4, s_noInt);
        Slot(5, s_setTimer);
        Slot(6, s_noInt);
        Slot(7, s_localTime);
        Slot(8, s_noVoid);
        Slot(9, s_getPage);
        Slot(10, s_currentPage);
        Slot(11, s_rotation);
        _form = FPDFDOC_InitFormFillEnvironment(_doc, _formInfo);
        // On failure the block is freed and the handle reset, so CloseForm will not free it a
        // second time.
        if (_form == IntPtr.Zero)
        {
            Marshal.FreeHGlobal(_formInfo);
            _formInfo = IntPtr.Zero;
        }
    }

    private void CloseForm()
    {
        // The environment is exited before its callback block is freed. Both handles are reset, so
        // repeated calls are harmless and InitForm can run again.
        if (_form != IntPtr.Zero) { FPDFDOC_ExitFormFillEnvironment(_form); _form = IntPtr.Zero; }
        if (_formInfo != IntPtr.Zero) { Marshal.FreeHGlobal(_formInfo); _formInfo = IntPtr.Zero; }
    }

    /// <summary>
    /// Uses the usual two-call pattern: a null buffer asks for the size in bytes, then a second
    /// call fills the buffer.
    /// </summary>
    private static string ReadWide(Func<ushort[]?, CULong, CULong> read)
    {
        // The returned size includes the NUL terminator copied into the buffer.
        var bytes = (long)read(null, Pdfium.CreateCULong(0)).Value;
        // A size of 2 or less holds only the terminator. For "Hi" the size is 6 bytes, so the
        // buffer holds 4 UTF-16 units and the text stops at the first zero.
        if (bytes <= 2) return string.Empty;
        var buffer = new ushort[bytes / 2 + 1];
        read(buffer, Pdfium.CreateCULong(bytes));
        return new string(buffer.TakeWhile(c => c != 0).Select(c => (char)c).ToArray());
    }

    public bool HasForm { get { lock (Pdfium.Sync) return _doc != IntPtr.Zero && FPDF_GetFormType(_doc) != 0; } }

    /// <summary>
    /// Tries every annotation on the page. FormFieldReader skips annotations that are not fields,
    /// and each annotation is closed after its field is taken.
    /// </summary>
    public List<FormField> GetFormFields(int page) =>
        WithPage(page, new FormFieldReader { Document = this, page = page }.ReadFormFields);

    /// <summary>
    /// When field bounds overlap, the last field in annotation order wins.
    /// </summary>
    public FormField? FormFieldAt(int page, PointD point) =>
        GetFormFields(page).LastOrDefault(f => f.Bounds.Contains(point));

    /// <summary>
    /// Runs a change on one field through ActionContext, which checks that the annotation is a
    /// widget of one of the allowed kinds and not read-only, and always closes the annotation.
    /// </summary>
    private void WithField(int page, int index, FormFieldKind[] allowed, Action<nint, nint> action)
    {
        WithPage(page, new ActionContext { Document = this, index = index, allowed = allowed, action = action }.ApplyToAnnotation, generate: false);
        // The document is marked modified only after the change succeeds, because the page pass
        // itself is run without the generate flag.
        IsModified = true;
    }

    public void SetFieldText(int page, int index, string text) => WithField(page, index,
        [FormFieldKind.Text, FormFieldKind.ComboBox],
        new SetFieldTextContext { TextFieldDocument = this, text = text }.FillText);

    public void SetFieldChecked(int page, int index, bool isChecked) => WithField(page, index,
        [FormFieldKind.CheckBox, FormFieldKind.RadioButton],
        new CheckBoxToggle { CheckBoxDocument = this, isChecked = isChecked }.ToggleCheck);

    /// Sets a combo box's or list box's selection, named by its option index. The option index
    /// must lie within the field's option count, or a PdfException is thrown before the selection
    /// changes.
    public void SetFieldChoice(int page, int index, int optionIndex) => WithField(page, index,
        [FormFieldKind.ComboBox, FormFieldKind.ListBox],
        new ChoiceOptionSelect { optionIndex = optionIndex, ChoiceDocument = this }.SelectOption);

    /// <summary>
    /// Adds one Glyph per usable PDFium character to the run that owns its text object. At most
    /// 300,000 characters are read.
    /// </summary>
    private static void MapGlyphs(nint textPage, Dictionary<nint, Run> byObject, Affine toView)
    {
        for (int count = Math.Min(Pdfium.FPDFText_CountChars(textPage), 300000), i = 0; i < count; i++)
        {
            // Characters outside the mapped runs are skipped, and so are characters PDFium
            // generated rather than read from the page.
            if (!byObject.TryGetValue(FPDFText_GetTextObject(textPage, i), out var run) ||
                FPDFText_IsGenerated(textPage, i) != 0)
                continue;
            var unicode = FPDFText_GetUnicode(textPage, i);
            // Drops null, the noncharacters FFFE and FFFF, and lone surrogate values, none of
            // which can become text.
            if (unicode is 0 or 0xFFFE or 0xFFFF or (>= 0xD800 and <= 0xDFFF)) continue;
            if (FPDFText_GetLooseCharBox(textPage, i, out var loose) == 0) continue;
            var box = toView.MapBounds(loose.Left, loose.Bottom, loose.Right, loose.Top);
            var text = char.ConvertFromUtf32((int)Math.Min(unicode, 0x10FFFF));
            var isSpace = unicode is 0x20 or 0xA0 or 0x2009 or 0x200A or 0x2002 or 0x2003;
            // The tight ink box is used when it has positive width. Otherwise the loose box stands
            // in for it.
            var ink = FPDFText_GetCharBox(textPage, i, out var l, out var r, out var b, out var t) != 0 && r > l
                ? toView.MapBounds(l, b, r, t)
                : box;
            (run.Glyphs ??= new List<Glyph>()).Add(new Glyph(
                isSpace ? Messages.Messages.at() : FontGlyphs.Plain(text), box.X, box.Right, isSpace, ink.X, ink.Right));
        }
    }

    /// <summary>
    /// The length written by PDFium includes the terminator, so one unit is dropped. Math.Max
    /// guards against a zero result.
    /// </summary>
    private static string PageTextOf(nint textPage)
    {
        var count = Pdfium.FPDFText_CountChars(textPage);
        if (count <= 0) return Messages.Messages.S();
        var buffer = new ushort[count + 1];
        var written = Pdfium.FPDFText_GetText(textPage, 0, count, buffer);
        return new string(buffer.Take(Math.Max(0, written - 1)).Select(c => (char)c).ToArray());
    }

    /// <summary>
    /// Detects text set with spaces between letters. It needs at least 8 tokens, and more than 35%
    /// of them must be single letters other than the three excluded ones; for example 4 such tokens
    /// out of 10 passes, since 4 &gt; 3.5.
    /// </summary>
    internal static bool LooksLetterSpaced(string raw)
    {
        var tokens = raw.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length < 8) return false;
        return tokens.Count(t => t.Length == 1 && char.IsLetter(t[0]) &&
                                 t != Messages.Messages.Sr() && t != Messages.Messages.SS() && t != Messages.Messages.Ss()) > tokens.Length * 0.35;
    }

    private string LayoutPageText(int index)
    {
        try
        {
            // Lines are ordered top to bottom by rounded baseline, then left to right, so lines
            // sharing a baseline join in reading order.
            var layout = ExtractLayout(index);
            return string.Join(Environment.NewLine,
                layout.Lines.OrderBy(l => Math.Round(l.Baseline)).ThenBy(l => l.Bounds.X).Select(l => l.Text));
        }
        catch (PdfException) { return null!; }
    }

    /// Whitespace is stripped first, from the needle and from the page's glyphs alike.
    private static List<List<RectD>> FindLetters(nint textPage, Affine toView, string text, bool matchCase)
    {
        // Because whitespace is removed from both sides, "ab" also matches a page that reads "a
        // b".
        var needle = new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray());
        var results = new List<List<RectD>>();
        if (needle.Length == 0) return results;
        var glyphs = new List<(char Ch, RectD Box)>();
        for (int count = Math.Min(Pdfium.FPDFText_CountChars(textPage), 300000), i = 0; i < count; i++)
        {
            if (FPDFText_IsGenerated(textPage, i) != 0) continue;
            var unicode = FPDFText_GetUnicode(textPage, i);
            // Only BMP characters are kept, one per glyph, so each haystack index lines up with
            // its glyph box.
            if (unicode is 0 or > char.MaxValue || char.IsWhiteSpace((char)unicode) ||
                FPDFText_GetCharBox(textPage, i, out var l, out var r, out var b, out var t) == 0)
                continue;
            glyphs.Add(((char)unicode, toView.MapBounds(l, b, r, t)));
        }
        var comparison = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        var haystack = new string(glyphs.Select(g => g.Ch).ToArray());
        var at = haystack.IndexOf(needle, comparison);
        while (at >= 0)
        {
            var rects = new List<RectD>();
            foreach (var (_, q) in glyphs.GetRange(at, needle.Length))
            {
                // A glyph whose centre lies within ScanCoverage of its height from the previous
                // box joins that box. This yields one rectangle per line of a match.
                if (rects.Count > 0 && Math.Abs(rects[^1].Center.Y - q.Center.Y) < q.Height * ScanCoverage)
                    rects[^1] = new RectD(Math.Min(rects[^1].X, q.X), Math.Min(rects[^1].Y, q.Y),
                        Math.Max(rects[^1].Right, q.Right) - Math.Min(rects[^1].X, q.X),
                        Math.Max(rects[^1].Bottom, q.Bottom) - Math.Min(rects[^1].Y, q.Y));
                else rects.Add(q);
            }
            results.Add(rects);
            // The next search starts after the current match, so matches never overlap.
            at = haystack.IndexOf(needle, at + needle.Length, comparison);
        }
        return results;
    }

    /// Where a gap of this size between two glyphs is a word break. A fixed
    /// ratio of the size serves by default; when the row's own gaps show two
    /// populations instead, the cut sits in their largest clear step.
    private static double SpaceGap(List<double> gaps, double size)
    {
        // The fallback is a quarter of the size. Fewer than three gaps give too little evidence to
        // find two groups.
        var fallback = size * 0.25;
        if (gaps.Count < 3) return fallback;
        // Overlapping glyphs give negative gaps, which count as zero.
        var ordered = gaps.Select(g => Math.Max(0, g)).Order().ToArray();
        var split = -1;
        var widest = 0.0;
        for (var i = 0; i + 1 < ordered.Length; i++)
        {
            var (tight, wide) = (ordered[i], ordered[i + 1]);
            // For size 10 and gaps 0.2, 0.3, 0.4, 3, 3.2, only the step from 0.4 to 3 qualifies.
            // It clears 1.2 and 0.64, so the cut is 1.7 rather than 2.5.
            if (wide >= size * 0.12 && wide >= 1.6 * Math.Max(tight, size * 0.03) && wide - tight > widest)
                (split, widest) = (i, wide - tight);
        }
        return split < 0 ? fallback : (ordered[split] + ordered[split + 1]) / 2;
    }

    private static List<(char Ch, Run Run)> RowChars(Row row)
    {
        var chars = new List<(char Ch, Run Run)>();
        if (row.Runs.Count == 0) return chars;
        // If any run has no glyphs, the whole row uses run text instead of gap analysis.
        if (row.Runs.Any(r => r.Glyphs is not { Count: > 0 })) return LegacyRowChars(row);
        var glyphs = new List<(PdfDocument.Glyph G, Run R)>();
        foreach (var run in row.Runs)
            foreach (var g in run.Glyphs!)
                glyphs.Add((g, run));
        var committedGaps = new List<double>();
        for (var i = 1; i < glyphs.Count; i++)
            if (!glyphs[i].G.IsSpace && !glyphs[i - 1].G.IsSpace) committedGaps.Add(glyphs[i].G.Left - glyphs[i - 1].G.Right);
        var space = SpaceGap(committedGaps, row.Size);
        Glyph? prev = null;
        var pending = false;
        Run? prevRun = null;
        foreach (var (g, run) in glyphs)
        {
            // A space glyph only marks a break. Leading spaces are dropped because no glyph
            // precedes them.
            if (g.IsSpace) { pending = prev != null; continue; }
            // At most one space is inserted, and only before a following glyph, so repeated and
            // trailing spaces collapse. The space is credited to the previous run.
            if (prev != null && (pending || g.Left - prev.Value.Right > space))
                if (prevRun != null) chars.Add(new(' ', prevRun));
            foreach (var ch in g.Text) chars.Add(new(ch, run));
            prev = g; prevRun = run; pending = false;
        }
        return chars;
    }

    /// <summary>
    /// Joins run texts directly, trimming the row's start. A space is added between runs only when
    /// SeparateWords asks for one and neither side already has one.
    /// </summary>
    private static List<(char Ch, Run Run)> LegacyRowChars(Row row)
    {
        var chars = new List<(char, Run)>();
        for (var j = 0; j < row.Runs.Count; j++)
        {
            var run = row.Runs[j];
            var part = j == 0 ? run.Text.TrimStart() : run.Text;
            if (j > 0 && chars.Count > 0 && SeparateWords(row.Runs[j - 1], run, row.Size) &&
                chars[^1].Item1 != ' ' && !part.StartsWith(' '))
                chars.Add((' ', chars[^1].Item2));
            foreach (var ch in part) chars.Add((ch, run));
        }
        return chars;
    }

    /// <summary>
    /// Fingerprints a page from its object count, size and rotation plus the type and bounds of
    /// sampled objects. With 100 objects the step is 2, so 50 objects are sampled.
    /// </summary>
    private long PageMark(int index) => WithPageCore(index, p =>
    {
        var count = Pdfium.FPDFPage_CountObjects(p);
        var h = new HashCode();
        h.Add(count);
        h.Add(Pdfium.FPDF_GetPageWidth(p));
        h.Add(Pdfium.FPDF_GetPageHeight(p));
        h.Add(Pdfium.FPDFPage_GetRotation(p));
        for (int i = 0, step = Math.Max(1, count / 40); i < count; i += step)
        {
            var obj = Pdfium.FPDFPage_GetObject(p, i);
            h.Add(Pdfium.FPDFPageObj_GetType(obj));
            if (Pdfium.FPDFPageObj_GetBounds(obj, out var l, out var b, out var r, out var t) != 0)
            {
                h.Add(l); h.Add(b); h.Add(r); h.Add(t);
            }
        }
        // The object count fills the high 32 bits, so pages with different counts never share a
        // mark.
        return ((long)count << 32) ^ (uint)h.ToHashCode();
    }, false);

    private void RememberSafe(int index)
    {
        // A mark is recorded only outside nested page work, with a document open and an index
        // below PageCount.
        if (_pageDepth == 0 && _doc != IntPtr.Zero && index < PageCount)
            _pagesSafe.Add(PageMark(index));
    }

    /// <summary>
    /// Replays the graphics and text state operators across the streams in order. It returns true
    /// when the streams leave state changed, and false when any stream fails to parse.
    /// </summary>
    private static bool KeepsSettings(byte[][] streams)
    {
        var b = Settings.Default;
        var saved = new Stack<Settings>();
        foreach (var bytes in streams)
        {
            CSequence seq;
            try { seq = ContentReader.ReadContent(bytes); }
            catch (Exception) { return false; }
            foreach (var o in seq)
            {
                if (o is not COperator op) continue;
                double GetOperand(int i) => Number(op.Operands[i]);
                switch (op.OpCode.Name)
                {
                    case "q": saved.Push(b); break;
                    // A Q with no matching q is ignored instead of failing.
                    case "Q": if (saved.Count > 0) b = saved.Pop(); break;
                    case "Tc": b = b with { CharSpacing = GetOperand(0) }; break;
                    case "Tw": b = b with { WordSpacing = GetOperand(0) }; break;
                    case "Tz": b = b with { HorizontalScale = GetOperand(0) }; break;
                    case "Ts": b = b with { Rise = GetOperand(0) }; break;
                    case "W": case "W*": b = b with { Clipped = true }; break;
                    // The new matrix is m times the current one. With the current matrix
                    // translating by (10,20) and m scaling by 2, the result is [2,0,0,2,10,20].
                    case "cm":
                        if (op.Operands.Count >= 6)
                        {
                            var m = Enumerable.Range(0, 6).Select(GetOperand).ToArray();
                            var c = b.Ctm;
                            b = b with
                            {
                                Ctm = new[]
                                {
                                    m[0] * c[0] + m[1] * c[2], m[0] * c[1] + m[1] * c[3],
                                    m[2] * c[0] + m[3] * c[2], m[2] * c[1] + m[3] * c[3],
                                    m[4] * c[0] + m[5] * c[2] + c[4], m[4] * c[1] + m[5] * c[3] + c[5],
                                },
                            };
                        }
                        break;
                }
            }
        }
        // An unclosed q, any clip, non-default spacing, scale or rise, or a changed matrix all
        // count as state that outlasts the streams.
        return saved.Count > 0 || b.Clipped || IsDifferent(b.CharSpacing, 0) || IsDifferent(b.WordSpacing, 0) ||
               IsDifferent(b.HorizontalScale, 100) || IsDifferent(b.Rise, 0) ||
               b.Ctm!.Zip(Settings.Default.Ctm!).Any(p => IsDifferent(p.First, p.Second));
    }

    /// <summary>
    /// Anything other than a real or integer operand reads as NaN.
    /// </summary>
    private static double Number(CObject o) => o switch { CReal r => r.Value, CInteger i => i.Value, _ => double.NaN };
}
