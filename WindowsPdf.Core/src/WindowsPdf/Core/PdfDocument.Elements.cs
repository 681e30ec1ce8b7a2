/*
 * Edits the objects on a PDF page through PDFium, and manages tagged elements that are drawn from
 * a stored description. Page objects are read, hit-tested, deleted, resized and retyped by index,
 * with each operation running inside WithPage; edits pass generate: true, so WithPage regenerates
 * the page content afterwards. An element is one or more page objects that carry a mark with a
 * shared id, and one of them also carries a Base64 JSON payload of its ElementProps. ScanElements
 * groups marked objects by id to rebuild elements. EmitElement lays out, draws and tags them, so
 * adding, updating and deleting an element are scans followed by object removal and re-emission.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SkiaSharp;
using WindowsPdf.Core.Native;

namespace WindowsPdf.Core;

public sealed partial class PdfDocument : IDisposable
{
    /// <summary>
    /// Whether a text object shows nothing: it uses the invisible rendering mode, or every paint
    /// its rendering mode uses (fill, stroke or both) is almost fully transparent.
    /// </summary>
    private static bool IsHiddenText(nint obj)
    {
        // Modes 0 to 7 follow the PDF text rendering modes, where 3 draws nothing. Mode 7 is in
        // neither set below, so both flags stay true and it also counts as hidden.
        var mode = FPDFTextObj_GetTextRenderMode(obj);
        if (mode == 3) return true;
        var fillsInvisible = mode is 0 or 2 or 4 or 6;
        var strokesInvisible = mode is 1 or 2 or 5 or 6;
        // A paint the mode does not use counts as hidden. A color that cannot be read counts as
        // visible. Alpha below 6 out of 255 counts as hidden: for mode 2 with fill alpha 3 and
        // stroke alpha 255, the fill is hidden but the stroke is not, so the text is visible.
        var fillHidden = !fillsInvisible ||
            Pdfium.FPDFPageObj_GetFillColor(obj, out _, out _, out _, out var fillA) != 0 && fillA < 6;
        var strokeHidden = !strokesInvisible ||
            Pdfium.FPDFPageObj_GetStrokeColor(obj, out _, out _, out _, out var strokeA) != 0 && strokeA < 6;
        return fillHidden && strokeHidden;
    }

    /// <summary>
    /// The object count is taken from the loaded page, so it gives the upper bound for the indices
    /// that GetObject and DeleteObject accept.
    /// </summary>
    public int CountObjects(int page) => WithPage(page, Pdfium.FPDFPage_CountObjects);

    public PdfObjectInfo GetObject(int page, int index) =>
        WithPage(page, new ObjectInfoReader { index = index }.ReadObjectInfo);

    public PdfObjectInfo HitTest(int page, PointD point, bool textOnly) =>
#if UNBUILT // first-commit code left out of the build (README); the part after #else runs
        WithPage(page, p =>
        {
            var toPage = GeometryFor(p).ViewToPage;
            // Objects are walked from the highest index down, so the object painted last (on top)
            // wins when several overlap the point.
            for (var i = Pdfium.FPDFPage_CountObjects(p) - 1; i >= 0; i--)
            {
                var obj = Pdfium.FPDFPage_GetObject(p, i);
                // With textOnly set, paths, images and other non-text objects are skipped even
                // when they lie under the point.
                if (textOnly && Pdfium.FPDFPageObj_GetType(obj) != Pdfium.Type.Text) continue;
                if (!PdfObjectInfo.HitTest(obj, toPage, point)) continue;
                return PdfObjectInfo.Parse(obj, i, PdfiumText.Read(p, obj), IsHiddenText(obj), IsRightAligned(p, obj));
            }
            // No object under the point gives null.
            return null;
        });
#else
        WithPage(page, new HitTestQuery { textOnly = textOnly, point = point }.FindObjectAt);
#endif

    public void DeleteObject(int page, int index) =>
        WithPage(page, p =>
        {
            var obj = FPDF_GetObjectChecked(p, index);
            if (Pdfium.FPDFPage_RemoveObject(p, obj) == 0) throw new PdfException("The object could not be deleted.");
            // The content stream is regenerated only after a successful removal, so the saved page
            // matches the object list.
            if (Pdfium.FPDFPage_GenerateContent(p) == 0) throw new PdfException("The page could not be updated.");
        }, generate: true);

    /// <summary>
    /// Whether a text object on an unrotated page shares its right edge with more text objects
    /// (whose left edges differ from its own) than it shares its left edge with.
    /// </summary>
    private static bool IsRightAligned(nint page, nint obj)
    {
        // Rotated pages and objects without bounds never count as right-aligned.
        if (Pdfium.FPDFPage_GetRotation(page) != 0 ||
            Pdfium.FPDFPageObj_GetBounds(obj, out var l, out var _, out var r, out var _) == 0)
            return false;
        var continues = 0;
        var unrelated = 0;
        // At most the first 6000 objects are compared, which bounds the quadratic cost on very
        // dense pages.
        var count = Math.Min(Pdfium.FPDFPage_CountObjects(page), 6000);
        for (var i = 0; i < count; i++)
        {
            var other = Pdfium.FPDFPage_GetObject(page, i);
            // Non-text objects, objects without bounds, and objects narrower than half a point are
            // ignored.
            if (other == obj || Pdfium.FPDFPageObj_GetType(other) != Pdfium.Type.Text ||
                Pdfium.FPDFPageObj_GetBounds(other, out var ol, out var _, out var or_, out var _) == 0 ||
                or_ - ol < 0.5f) continue;
            // A shared left edge (within 0.8) counts against right alignment. A shared right edge
            // counts for it only when the left edges differ by more than 2.
            if (Math.Abs(ol - l) < 0.8f) unrelated++;
            else if (Math.Abs(or_ - r) < 0.8f && Math.Abs(ol - l) > 2f) continues++;
        }
        // Three lines ending at x = 500 with left edges 100, 180 and 260 and no shared left edge
        // give continues = 2, unrelated = 0, so the result is true.
        return continues > 0 && continues > unrelated;
    }

    public void DeleteObjects(int page, IEnumerable<int> indices) =>
        WithPage(page, p =>
        {
            // Remove from the highest index down so earlier indices stay valid.
            foreach (var i in indices.Distinct().OrderByDescending(i => i))
            {
                // An index that does not resolve makes FPDF_GetObjectChecked fail before later removals,
                // but objects removed earlier in this loop stay removed.
                var obj = FPDF_GetObjectChecked(p, i);
                if (Pdfium.FPDFPage_RemoveObject(p, obj) == 0) throw new PdfException("The object could not be deleted.");
            }
            // The content is generated once after all removals rather than once per object.
            if (Pdfium.FPDFPage_GenerateContent(p) == 0) throw new PdfException("The page could not be updated.");
        }, generate: true);

    /// <summary>
    /// Moves and resizes an object to the given bounds and returns the object's index afterwards.
    /// Callers must track selections by the returned index, not the one passed in.
    /// </summary>
    public int SetObjectBounds(int page, int index, RectD newBounds)
    {
        // _renumbered carries an index mapping out of the WithPage callback. It is cleared first
        // so that a mapping left over from an earlier call is never used.
        _renumbered = null;
#if UNBUILT // first-commit code left out of the build (README); the part after #else runs
        WithPage(page, p =>
        {
            var obj = RequireObject(p, index);
            var t = PdfiumText.Of(p, obj);
            // Text flagged with IsPdfXchangeLayout is repositioned through SetPlacedTextBounds and
            // keeps its index.
            if (t.IsPdfXchangeLayout)
            {
                SetPlacedTextBounds(p, obj, newBounds, t.Value);
                GraphicsEditor.RevisionEnd(p);
                return;
            }

            if (Pdfium.FPDFPageObj_GetType(obj) == Pdfium.Type.Text)
            {
                // Text is resized directly in two cases. The first is a half-height OCR layout
                // shrunk below three quarters of its current height: a current height of 20 and a
                // new height of 14, which is below 15, takes this path. The second is text whose
                // glyph text is a single surrogate pair.
                if ((OcrLayout.HalfHeightOf(p, t.Value) && newBounds.Height < NewBounds(obj).Height * 0.75) ||
                    t.GlyphText(IndirectResourceBytes) is { Length: 2 } glyph &&
                        char.IsSurrogatePair(glyph[0], glyph[1]))
                {
                    var geom = GeometryFor(p);
                    // The new bounds are clamped to the page in view space, then mapped to page
                    // space.
                    ResizeObject(p, obj, geom.ViewToPage.Apply(geom.ClampToPage(newBounds)));
                    GraphicsEditor.RevisionEnd(p);
                    return;
                }
                // Redrawable paragraphs are moved with ApplyBounds but leave no mapping, so the
                // caller gets back the same index.
                if (TextParagraphEditor.IsRedrawable(obj, out _))
                {
                    ApplyBounds(p, obj, newBounds);
                    GraphicsEditor.RevisionEnd(p);
                    return;
                }
            }
            ApplyBounds(p, obj, newBounds);
            GraphicsEditor.RevisionEnd(p);
            // Only this general path sets a mapping. It is called after WithPage returns, to turn
            // the passed index into the object's current one.
            _renumbered = a => OldIndexOfObjectNow(p, a);
        }, dirty: true);
#else
        // The move is queued through ObjectReshaper and applied when the page is generated; a
        // rewrite of the page's content may leave a mapping for the object's new index.
        WithPage(page, new ObjectReshaper { index = index, newBounds = newBounds, Document = this }.ReshapeObject, generate: true);
#endif
        var renumber = _renumbered;
        // With no mapping, the index passed in is returned unchanged.
        var after = renumber is null ? index : renumber(index);
        _renumbered = null;
        return after;
    }

    /// <summary>
    /// Replaces a text object's text. Text in a complex script is refused. With
    /// <paramref name="substituteFont"/> the text is set through a substitute font straight away;
    /// otherwise the object's own font is tried first and a substitute font is used when it fails.
    /// Returns whether that fallback was needed.
    /// </summary>
    public bool SetObjectText(int page, int index, string text, bool substituteFont, string font = "Helvetica")
    {
        // Complex-script text is refused before any page is opened or changed.
        if (OcrLanguages.IsComplexScript(text))
            throw new PdfException("Text in this script cannot be edited in place.");
        if (substituteFont)
        {
            // A direct substitute-font edit never reports a fallback, so false is returned.
            SetObjectTextCore(page, index, text, true, font);
            return false;
        }
        // The first delegate edits with the object's own font and reports false. The second, run
        // only as the fallback, uses the substitute font and reports true.
        return WithFontFallback(
            () =>
            {
                SetObjectTextCore(page, index, text, false, font);
                return false;
            },
            () =>
            {
                SetObjectTextCore(page, index, text, true, font);
                return true;
            });
    }

    /// <summary>Replaces the text of one object on a page, optionally through a substitute font.</summary>
    private void SetObjectTextCore(int page, int index, string text, bool substituteFont, string font) =>
#if UNBUILT // first-commit code left out of the build (README); the part after #else runs
        WithPage(page, p =>
        {
            var obj = RequireObject(p, index);
            // Later checks and in-place edits work on the object that TextTargetObject picks,
            // which may differ from the indexed object.
            var target = TextTargetObject(p, obj);
            // Glyphs that decode to U+00FF or U+FFFD have no usable characters. The edit is
            // refused before anything changes.
            if (Pdfium.FPDFPageObj_GetType(target) == Pdfium.Type.Text &&
                PdfiumText.Of(p, target).GlyphText(IndirectResourceBytes) is { } glyphs &&
                glyphs.Any(c => c is '\u00FF' or '\uFFFD'))
            {
                throw new PdfException("This text has no extractable characters to edit.",
                    CannotEditCause.UntranscribableText);
            }
            // The IsCocoaLayoutText flag both keeps text away from the paragraph rewriter and
            // allows a redraw of visible text further down.
            var coco = PdfiumText.Of(p, obj).IsCocoaLayoutText;
            // The strategies are tried in order: paragraph rewrite, single-line block edit,
            // redraw, then in-place SetText. The first one that applies ends the edit.
            if (TextParagraphEditor.IsRedrawable(obj, out _) && !coco)
            {
                if (!TextParagraphEditor.TrySetParagraphText(_doc, p, obj, text, substituteFont, out _))
                    throw new PdfException(
                        "This paragraph's font layout could not be rewritten. Select one line instead.",
                        CannotEditCause.ParagraphRewriteFailed);
                GraphicsEditor.RevisionEnd(p);
                return;
            }
            if (PlainTextBlockEditor.TrySetLineText(_doc, p, page, obj, text, substituteFont))
            {
                GraphicsEditor.RevisionEnd(p);
                return;
            }
            if (IsRedrawable(target) || (coco && Pdfium.FPDFText_GetTextRenderMode(target) != Pdfium.TextRenderMode.Invisible))
            {
                RedrawReplacedText(p, target, text);
                GraphicsEditor.RevisionEnd(p);
                return;
            }
            // When the font cannot encode the new text, SubstituteEditedObject may replace the
            // target object. If that also fails, the edit is refused with a message about the
            // target.
            if (!Pdfium.FPDFText_SetText(target, PdfiumText.Utf16Units(text)))
            {
                if (SubstituteEditedObject(p, ref target, text)) return;
                throw new PdfException(EditRefusalMessage(target), CannotEditCause.TextReplaceRefused);
            }
            if (!Pdfium.FPDFPage_GenerateContent(p)) throw new PdfException("The page could not be updated.");
            GraphicsEditor.RevisionEnd(p);
        }, dirty: true);
#else
        WithPage(page, new SetObjectTextCoreAction
        {
            index = index, substituteFont = substituteFont, Document = this, text = text, font = font,
        }.ReplaceText, generate: true);
#endif

    /// <summary>
    /// Five random bytes give a 10-character lowercase hex id, unique for practical purposes across
    /// a page's elements.
    /// </summary>
    private static string NewElementId() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(5));

    /// <summary>Reads the name of a page-object mark ("" when the name does not decode).</summary>
    private static string MarkName(nint mark)
    {
        // The buffer holds 32 UTF-16 units, so its size is passed as 64 bytes. Characters up to
        // the first NUL are kept.
        var buffer = new ushort[32];
        return Pdfium.FPDFPageObjMark_GetName(mark, buffer, Pdfium.CreateCULong(buffer.Length * 2), out _) != 0
            ? new string(buffer.TakeWhile(c => c != 0).Select(c => (char)c).ToArray())
            : "";
    }

    private static string? ReadParam(nint mark, string key)
    {
        // A first call with a null buffer asks only for the size in bytes. A zero result means the
        // key is absent, which gives null.
        if (Pdfium.FPDFPageObjMark_GetParamStringValue(mark, key, null, Pdfium.CreateCULong(0), out var size) == 0)
            return null;
        // For example, a size of 10 bytes gives 5 units: 4 characters plus the NUL.
        var length = (int)(size.Value / 2);   // length incl. NUL
        // A size covering only the terminator, or less, means an empty value, returned as ""
        // rather than null.
        if (length <= 1) return "";
        var buffer = new ushort[length];
        return Pdfium.FPDFPageObjMark_GetParamStringValue(mark, key, buffer,
                   Pdfium.CreateCULong(buffer.Length * 2), out _) != 0
            ? new string(buffer.TakeWhile(c => c != 0).Select(c => (char)c).ToArray())
            : null;
    }

    /// <summary>The element mark an object carries: its id parameter, then its payload parameter.</summary>
    private static (string Id, string? Payload, nint Mark)? ReadElementMark(nint obj)
    {
        // The loop variable i holds the mark count, while m walks the marks.
        for (int i = Pdfium.FPDFPageObj_CountMarks(obj), m = 0; m < i; m++)
        {
            var mark = Pdfium.FPDFPageObj_GetMark(obj, Pdfium.CreateCULong(m));
            // Marks with any other name are skipped, but only the first "ZalraVio.Element" mark is
            // read. If it has no id, the object counts as untagged even when later marks exist.
            if (mark == nint.Zero || MarkName(mark) != "ZalraVio.Element") continue;
            var id = ReadParam(mark, "ZalraVio.EleId");
            // The payload is null on objects tagged with the id only.
            return id is null ? null : (id, ReadParam(mark, "ZalraVio.Props"), mark);
        }
        return null;
    }

    /// <summary>
    /// Props are stored as Base64 of their UTF-8 JSON, so any JSON text fits in a PDF string
    /// parameter.
    /// </summary>
    private static string Encode(ElementProps props) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(props.ToJson()));

    private static ElementProps? Decode(string? payload)
    {
        if (string.IsNullOrEmpty(payload)) return null;
        // Invalid Base64 gives null, so ScanElements treats the payload as missing rather than
        // failing.
        try { return ElementProps.FromJson(Encoding.UTF8.GetString(Convert.FromBase64String(payload))); }
        catch (FormatException) { return null; }
    }

    private void TagElement(nint obj, string id, string? payload, ElementKind kind)
    {
        // Any failure to add the mark or to set its id or payload aborts the placement with an
        // exception.
        var mark = Pdfium.FPDFPageObj_AddMark(obj, "ZalraVio.Element");
        if (mark == nint.Zero ||
            Pdfium.FPDFPageObjMark_SetStringParam(_doc, obj, mark, "ZalraVio.EleId", id) == 0 ||
            (payload is not null && Pdfium.FPDFPageObjMark_SetStringParam(_doc, obj, mark, "ZalraVio.Props", payload) == 0))
            throw new PdfException("The element could not be tagged.");
        // Watermark, header/footer and Bates objects also get their stamp-kind mark alongside the
        // element mark.
        if (kind == ElementKind.Watermark)
            Pdfium.FPDFPageObj_AddMark(obj, StampMark(StampKind.Watermark));
        else if (kind == ElementKind.HeaderFooter)
            Pdfium.FPDFPageObj_AddMark(obj, StampMark(StampKind.HeaderFooter));
        else if (kind == ElementKind.Bates)
            Pdfium.FPDFPageObj_AddMark(obj, StampMark(StampKind.Bates));
    }

    private static List<FoundElement> ScanElements(nint page)
    {
        // byId gathers every object that shares an id into one FoundElement. order keeps them in
        // first-seen order.
        var byId = new Dictionary<string, FoundElement>();
        var order = new List<FoundElement>();
        var count = Pdfium.FPDFPage_CountObjects(page);
        for (var i = 0; i < count; i++)
        {
            var obj = Pdfium.FPDFPage_GetObject(page, i);
            if (ReadElementMark(obj) is not var (id, payload, _)) continue;
            if (!byId.TryGetValue(id, out var found))
            {
                found = new FoundElement { Id = id };
                byId[id] = found;
                order.Add(found);
            }
            found.Indices.Add(i);
            // The props come from the first object whose payload decodes, normally the first
            // object EmitElement tagged.
            found.Props ??= Decode(payload);
        }
        // Elements without decodable props are dropped. The rest are sorted by their topmost
        // object, so the last in the list is drawn on top.
        return order.Where(f => f.Props is not null).OrderBy(f => f.Indices[^1]).ToList();
    }

    /// <summary>The live descriptor of a found element, geometry measured from its objects' bounds.</summary>
    private static ElementInfo Info(nint page, Affine toView, FoundElement f, int pageIndex)
    {
        // The union starts empty, at MaxValue and MinValue, so l <= r afterwards only when at
        // least one object reported bounds.
        var l = double.MaxValue; var b = double.MaxValue; var r = double.MinValue; var t = double.MinValue;
        foreach (var index in f.Indices)
        {
            var obj = Pdfium.FPDFPage_GetObject(page, index);
            if (Pdfium.FPDFPageObj_GetBounds(obj, out var pl, out var pb, out var pr, out var pt) == 0) continue;
            var rect = toView.MapBounds(pl, pb, pr, pt);
            // Each object's bounds are mapped to view space before the union, so a rotated page
            // still gives an axis-aligned view rectangle.
            l = Math.Min(l, rect.X); b = Math.Min(b, rect.Y); r = Math.Max(r, rect.Right); t = Math.Max(t, rect.Bottom);
        }
        // When no object has bounds, the box falls back to the geometry stored in the props.
        var bounds = l <= r ? new RectD(l, b, r - l, t - b) : ElementGeometry.Bounds(f.Props!);
        return new ElementInfo(f.Id, pageIndex, f.Props!, bounds);
    }

    public IReadOnlyList<ElementInfo> GetElements(int page) =>
        WithPage(page, p => ScanElements(p).ConvertAll(f => Info(p, ViewToPage(p).Invert(), f, page)));

    public ElementInfo? GetElement(int page, string id) =>
        GetElements(page).FirstOrDefault(e => e.Id == id);

    public ElementInfo? ElementAt(int page, PointD view, double tolerance = 3) =>
        GetElements(page).LastOrDefault(e => ElementGeometry.Hits(e.Props, view, tolerance));

    public ElementInfo? ElementOfObject(int page, int objectIndex) =>
        WithPage(page, p => ScanElements(p).FirstOrDefault(f => f.Indices.Contains(objectIndex)) is { } f
            ? Info(p, ViewToPage(p).Invert(), f, page) : null);

    /// <summary>Counts the tagged elements of a kind across the whole document.</summary>
    public int CountElements(ElementKind kind) =>
        Enumerable.Range(0, PageCount).Sum(page => GetElements(page).Count(e => e.Props.Kind == kind));

    private static Rgba Fade(Rgba c, double opacity)
    {
        // The alpha is scaled and clamped: alpha 200 at opacity 0.5 gives 100.
        c.A = (byte)Math.Clamp(Math.Round(c.A * opacity), 0, 255);
        return c;
    }

    private static void ApplyDash(nint path, DashStyle dash, double width)
    {
        if (dash == DashStyle.Solid) return;
        // The unit is the stroke width, but never under 0.5. A width of 2 gives dashes [8, 6]. A
        // width of 0.2 gives the minimums [6, 4].
        var unit = (float)Math.Max(0.5, width);
        float[] pattern = dash == DashStyle.Dashed
            ? [(float)Math.Max(6, unit * 4), (float)Math.Max(4, unit * 3)]
            : [0.01f, (float)Math.Max(3, unit * 2)];
        Pdfium.FPDFPageObj_SetDashArray(path, pattern, (nuint)pattern.Length, 0);
    }

    /// <summary>Expands a stamp's tokens as placement would resolve them on the given page.</summary>
    private static string ResolveText(ElementProps p, int ordinal, int pageIndex, int pageCount) => p.Kind switch
    {
        ElementKind.HeaderFooter => PageStamper.Expand(p.Text, pageIndex + 1, pageCount, DateTime.Today),
        ElementKind.Bates => PageStamper.BatesNumber(p.Prefix, p.Start + ordinal, p.Digits, p.Suffix),
        _ => p.Text,
    };

    /// <summary>
    /// Lays out a text-like element's lines and sizes its box from the text plus padding. A
    /// watermark is centered on the page plus its offset; other set kinds are placed by their
    /// position and margin plus their offset; any other element is placed under the given top-left
    /// when there is one.
    /// </summary>
    private ElementProps LayoutText(ElementProps props, double pageW, double pageH,
        PointD? topLeft, int ordinal, int pageIndex, int pageCount, out List<TextLine> lines)
    {
        var text = ResolveText(props, ordinal, pageIndex, pageCount);
        // Text that is empty or only whitespace after token expansion is refused before any
        // layout.
        if (string.IsNullOrWhiteSpace(text)) throw new PdfException("The element has no text.");

        lines = [];
        foreach (var line in (text ?? "").Replace("\r\n", "\n").Split('\n'))
            lines.Add(new TextLine(line, props.Size,
                line.Length == 0 ? 0 : MeasureText(line, props.Size, props.Font), props.Size * props.LineSpacing));
        // A stamp's detail lines follow in the same style, at half the size.
        if (props.Kind == ElementKind.Stamp && props.Detail.Length > 0)
        {
            // Detail lines are half the main size but never under 5: a size of 8 gives 5, not 4.
            var detailSize = Math.Max(5f, props.Size * 0.5f);
            foreach (var line in props.Detail.Replace("\r\n", "\n").Split('\n'))
                lines.Add(new TextLine(line, detailSize,
                    line.Length == 0 ? 0 : MeasureText(line, detailSize, props.Font), detailSize * props.LineSpacing));
        }
        var contentW = lines.Max(l => l.Width);
        var contentH = lines.Sum(l => l.Height);
        var pad = props.Padding;
        // The box is the widest line and the total line height plus padding on both sides, at
        // least 1 each way. Two 12-point lines at spacing 1.2 with padding 4 give a height of 28.8
        // + 8 = 36.8.
        var w = Math.Max(1, contentW + 2 * pad);
        var h = Math.Max(1, contentH + 2 * pad);
        var resolved = props with { Width = w, Height = h };

        if (props.IsSetKind)
        {
            if (props.Kind == ElementKind.Watermark)
                return resolved with { X = pageW / 2 + props.OffsetX, Y = pageH / 2 + props.OffsetY };
            var top = props.Position is StampPosition.TopLeft or StampPosition.TopCenter or StampPosition.TopRight;
            var align = props.Position switch
            {
                StampPosition.TopCenter or StampPosition.BottomCenter => HAlign.Center,
                StampPosition.TopRight or StampPosition.BottomRight => HAlign.Right,
                _ => HAlign.Left,
            };
            var left = align switch
            {
                HAlign.Center => (pageW - w) / 2,
                HAlign.Right => pageW - props.Margin - w,
                _ => props.Margin,
            };
            // Top positions sit a margin below y = 0, so y grows downward here. Bottom positions
            // sit a margin above pageH minus the box height.
            var bottom = top ? props.Margin : pageH - props.Margin - h;
            // With BottomRight, pageW 612, pageH 792, margin 36, w 100 and h 36.8, left is 476 and
            // the center is (526, 737.6) before offsets.
            return resolved with { Align = align, X = left + w / 2 + props.OffsetX, Y = bottom + h / 2 + props.OffsetY };
        }

        // A free element placed by topLeft gets its center half a box from that corner. Without
        // one, it keeps the X and Y it came with.
        return topLeft is { } tl
            ? resolved with { X = tl.X + w / 2, Y = tl.Y + h / 2 }
            : resolved;
    }

    /// <summary>
    /// Draws an element's objects on a page, tags each of them with the element's id (the first
    /// one also with its payload) and returns the laid-out props.
    /// </summary>
    private ElementProps EmitElement(nint p, Affine v2p, string id, ElementProps requested,
        int pageIndex, PointD? topLeft = null, int ordinal = 0)
    {
        // Normalized props are used from here on, so the stored payload holds the cleaned values.
        var props = requested.Normalized();
        var pageW = Pdfium.FPDF_GetPageWidth(p);
        var pageH = Pdfium.FPDF_GetPageHeight(p);
        var objects = new List<nint>();
        List<TextLine>? lines = null;

        switch (props.Kind)
        {
            case ElementKind.Image:
                throw new PdfException("Put a picture in with the placement tool instead.");
            case ElementKind.Line or ElementKind.Arrow or ElementKind.Freehand:
                // Points hold flat x,y pairs, so four values are the minimum for two endpoints.
                if (props.Points.Length < 4) throw new PdfException("A line needs two endpoints.");
                break;
            case ElementKind.Stamp or ElementKind.Text or ElementKind.Signature or ElementKind.Watermark
                or ElementKind.HeaderFooter or ElementKind.Bates:
                props = LayoutText(props, pageW, pageH, topLeft, ordinal, pageIndex, PageCount, out lines);
                break;
            default:
                // Shapes get at least a 1 × 1 box so no path collapses to nothing.
                props = props with
                {
                    Width = Math.Max(1, props.Width),
                    Height = Math.Max(1, props.Height),
                };
                break;
        }
        // The payload is encoded after layout, so it holds the computed size, position and
        // alignment that a later update and scan will see.
        var payload = Encode(props);

        // Element-local coordinates, relative to the box center, go through ElementGeometry.ToPage
        // and then view-to-page.
        PointD ToPagePoint(double x, double y) => v2p.Apply(ElementGeometry.ToPage(props, x, y));

        void Tag(nint obj)
        {
            // Only the first tagged object carries the payload. The rest carry the id alone and
            // are grouped by it when scanning.
            TagElement(obj, id, objects.Count == 0 ? payload : null, props.Kind);
            objects.Add(obj);
        }

        void Emit(nint obj)
        {
            Pdfium.FPDFPage_InsertObject(p, obj);
            Tag(obj);
        }

        var hw = props.Width / 2;
        var hh = props.Height / 2;
        switch (props.Kind)
        {
            case ElementKind.Rectangle or ElementKind.Ellipse:
            {
                var path = (props.Kind == ElementKind.Ellipse
                    ? PathPlan.Ellipse(hw, hh)
                    : PathPlan.RoundRect(hw, hh, props.Corner)).Build(ToPagePoint);
                // A stroke is drawn only when its width exceeds 0.01. The fill is drawn only when
                // Fill is set.
                var stroke = props.StrokeWidth > 0.01;
                StylePath(path,
                    props.Fill is { } fill ? Fade(fill, props.Opacity) : null,
                    stroke ? Fade(props.Color, props.Opacity) : null,
                    props.StrokeWidth, null);
                if (stroke) ApplyDash(path, props.Dash, props.StrokeWidth);
                Emit(path);
                break;
            }
            case ElementKind.Whiteout or ElementKind.Highlight:
            {
                var path = PathPlan.RoundRect(hw, hh, 0).Build(ToPagePoint);
                // Whiteout and highlight are square-cornered fills with no stroke. A highlight
                // also gets the highlight stamp mark through StylePath.
                StylePath(path, Fade(props.Color, props.Opacity), null, 0,
                    props.Kind == ElementKind.Highlight ? StampMark(StampKind.Highlight) : null);
                Emit(path);
                break;
            }
            case ElementKind.Line or ElementKind.Arrow or ElementKind.Freehand:
                EmitLine(props, v2p, Emit);
                break;
            default:
            {
                // Only stamps and text boxes get a background, and only when a fill or border is
                // set. It is emitted first so the text paints over it.
                if (props.Kind is ElementKind.Stamp or ElementKind.Text && (props.Fill ?? props.Border) is not null)
                {
                    var back = PathPlan.RoundRect(hw, hh, props.Corner).Build(ToPagePoint);
                    StylePath(back,
                        props.Fill is { } fill ? Fade(fill, props.Opacity) : null,
                        props.Border is { } border && props.StrokeWidth > 0.01 ? Fade(border, props.Opacity) : null,
                        props.StrokeWidth, null);
                    if (props.Border is not null && props.StrokeWidth > 0.01) ApplyDash(back, props.Dash, props.StrokeWidth);
                    Emit(back);
                }

                // Lines run from the top down, a full line height apart, placed by the element's alignment.
                if (lines is null) throw new PdfException("The element has no text.");
                var blockW = lines.Max(l => l.Width);
                // y starts at the block's top edge, half the total height above the center.
                var y = -lines.Sum(l => l.Height) / 2;
                var color = Fade(props.Color, props.Opacity);
                foreach (var line in lines)
                {
                    // Empty lines still advance y, which keeps blank rows in the layout.
                    var rowCenterY = y + line.Height / 2;
                    y += line.Height;
                    if (line.Text.Length == 0) continue;
                    // The anchor X is the block's left edge, center or right edge, matching the
                    // alignment InsertTextLine is given.
                    var localX = props.Align switch
                    {
                        HAlign.Center => 0,
                        HAlign.Right => blockW / 2,
                        _ => -blockW / 2,
                    };
                    // The baseline sits 0.35 of the size below the row center. Two 12-point rows
                    // of height 14.4 put the first baseline at -7.2 + 4.2 = -3.0.
                    var page = ElementGeometry.ToPage(props, localX, rowCenterY + line.Size * 0.35);
                    // The rotation is negated for the text style, so the text turns with the shape
                    // drawn through ElementGeometry.
                    var style = new TextStyle(line.Size, color, props.Font, -props.Rotation,
                        props.Align, false, false, null, null);
                    // Tag is passed as the callback, so every object that InsertTextLine creates
                    // joins the element.
                    InsertTextLine(p, v2p, line.Text, page.X, page.Y, style, false, Tag);
                }
                break;
            }
        }
        // If nothing was emitted, the element would have no tagged object and could not be found
        // again, so the method throws.
        if (objects.Count == 0) throw new PdfException("The element produced no visible content.");
        return props;
    }

    /// <summary>Strokes a line through its points, plus filled arrowheads at its arrowed ends.</summary>
    private void EmitLine(ElementProps props, Affine v2p, Action<nint> add)
    {
        var pts = new List<PointD>();
        // The stored points are absolute. Subtracting X and Y makes them local to the element
        // before mapping. A trailing unpaired value is ignored.
        for (var i = 0; i + 1 < props.Points.Length; i += 2)
            pts.Add(v2p.Apply(ElementGeometry.ToPage(props, props.Points[i] - props.X, props.Points[i + 1] - props.Y)));

        // The scale is the square root of the absolute determinant of v2p, its uniform scale
        // factor: a uniform scale of 2 gives a determinant of 4 and a scale of 2. It turns the
        // stroke width and the 8-unit minimum into the coordinates of pts.
        var scale = Math.Sqrt(Math.Abs(v2p.A * v2p.D - v2p.B * v2p.C));  // view points per PDF point
        // A stroke width of 2 at scale 1 gives a head of max(8, 9) = 9.
        var headLen = Math.Max(8, props.StrokeWidth * 4.5) * scale;
        const double spread = 0.45;

        // An arrowhead is steered from the first point that is actually distinct from its tip.
        PointD Away(PointD tip, IEnumerable<PointD> others)
        {
            // The distance test is Manhattan distance against half a scaled unit, which skips
            // repeated or near-identical points.
            foreach (var q in others)
                if (Math.Abs(q.X - tip.X) + Math.Abs(q.Y - tip.Y) > 0.5 * scale) return q;
            // When every point coincides with the tip, a point one unit to its left is used, so
            // the head points along +x.
            return new PointD(tip.X - 1, tip.Y);
        }

        // Shortens an arrowed end so the shaft stops inside its head.
        PointD Pull(PointD tip, PointD from)
        {
            var dx = from.X - tip.X; var dy = from.Y - tip.Y;
            var len = Math.Sqrt(dx * dx + dy * dy);
            // The shaft stops where the head's sides meet its axis, plus half the stroke width: 9
            // × cos 0.45 + 1 ≈ 9.10 for the example above.
            var pull = headLen * Math.Cos(spread) + props.StrokeWidth * scale / 2;
            // A segment too short to pull back is left at the tip, so the shaft is never reversed
            // past its end.
            if (len <= pull + 0.5 * scale) return tip;
            return new PointD(tip.X + dx / len * pull, tip.Y + dy / len * pull);
        }

        void Head(PointD tip, PointD from)
        {
            // The head's two back corners lie headLen from the tip, at ±0.45 radians around the
            // reverse direction of the shaft.
            var angle = Math.Atan2(tip.Y - from.Y, tip.X - from.X);
            var a = new PointD(tip.X - headLen * Math.Cos(angle - spread), tip.Y - headLen * Math.Sin(angle - spread));
            var b = new PointD(tip.X - headLen * Math.Cos(angle + spread), tip.Y - headLen * Math.Sin(angle + spread));
            var head = Pdfium.FPDFPageObj_CreateNewPath((float)tip.X, (float)tip.Y);
            Pdfium.FPDFPath_LineTo(head, (float)a.X, (float)a.Y);
            Pdfium.FPDFPath_LineTo(head, (float)b.X, (float)b.Y);
            Pdfium.FPDFPath_Close(head);
            StylePath(head, Fade(props.Color, props.Opacity), null, 0, null);
            add(head);
        }

        var arrowEnd = props.Arrow is ArrowEnds.End or ArrowEnds.Both;
        var arrowStart = props.Arrow is ArrowEnds.Start or ArrowEnds.Both;
        // EmitElement has already ensured at least two points, so the first and last points exist.
        var tip = pts[^1];
        var tipFrom = Away(tip, pts.Take(pts.Count - 1).Reverse());
        var start = pts[0];
        var startFrom = Away(start, pts.Skip(1));

        // The element's own points stay as they are; only the drawn shaft is shortened.
        var ends = new List<PointD>(pts);
        if (arrowEnd) ends[^1] = Pull(tip, tipFrom);
        if (arrowStart) ends[0] = Pull(start, startFrom);
        var stroke = Pdfium.FPDFPageObj_CreateNewPath((float)ends[0].X, (float)ends[0].Y);
        for (var n = 1; n < ends.Count; n++)
            Pdfium.FPDFPath_LineTo(stroke, (float)ends[n].X, (float)ends[n].Y);
        // The shaft is stroke-only, while heads are fills of the same faded color.
        StylePath(stroke, null, Fade(props.Color, props.Opacity), props.StrokeWidth, null);
        ApplyDash(stroke, props.Dash, props.StrokeWidth);
        add(stroke);

        // Heads are added after the shaft, so they paint over its end.
        if (arrowEnd) Head(tip, tipFrom);
        if (arrowStart) Head(start, startFrom);
    }

    /// <summary>Creates an element on a page and returns its descriptor (bounds in view points).</summary>
    public ElementInfo AddElement(int page, ElementProps props, PointD? topLeft = null)
    {
        // Images and set kinds are refused before any page work, so nothing is tagged for them.
        if (props.Kind == ElementKind.Image) throw new PdfException("Put a picture in with the placement tool instead.");
        if (props.IsSetKind) throw new PdfException("Create the started run first; extend it by typing.");
        // The id is made first so the new element can be found again by id once WithPage has
        // finished.
        var id = NewElementId();
        WithPage(page, p =>
        {
            var stored = EmitElement(p, ViewToPage(p), id, props, page, topLeft);
            return stored;
        }, generate: true);
        // The element is read back by id, so the returned bounds are measured from the drawn
        // objects rather than taken from the requested props.
        var info = GetElement(page, id);
        return info ?? throw new PdfException("The element could not be created.");
    }

    /// <summary>
    /// Rewrites a tagged element in place on its page and returns the refreshed descriptor. The same
    /// element id is kept, so handles and selection holders stay valid.
    /// </summary>
    public ElementInfo UpdateElement(int page, string id, ElementProps props)
    {
        // A member of a set keeps its place in the set, so its numbering stays in order.
        var set = GetElement(page, id)?.Props.Set;
        // The ordinal is the element's position in its set. An id not found there gives -1, which
        // is clamped to 0.
        var ordinal = 0;
        if (set is not null)
            ordinal = Math.Max(0, GetElementSet(set).FindIndex(e => e.Id == id));
        WithPage(page, p =>
        {
            var element = ScanElements(p).FirstOrDefault(f => f.Id == id)
                ?? throw new PdfException("The element could not be found.");
            // Object handles are collected before any removal, because removing objects shifts the
            // indices that follow them.
            var toRemove = element.Indices.Select(i => Pdfium.FPDFPage_GetObject(p, i)).ToList();
            // Only the first removal is checked. If it fails, the page is left untouched and the
            // update fails.
            if (Pdfium.FPDFPage_RemoveObject(p, toRemove[0]) == 0) throw new PdfException("The element could not be replaced.");
            foreach (var extra in toRemove.Skip(1)) Pdfium.FPDFPage_RemoveObject(p, extra);
            // `id` is kept so external handles stay valid.
            _ = EmitElement(p, ViewToPage(p), id,
                props with { Set = element.Props!.Set ?? props.Set }, page, null, ordinal);
        }, generate: true);
        return GetElement(page, id) ?? throw new PdfException("The element could not be updated.");
    }

    /// <summary>Removes an element's objects from its page.</summary>
    public void DeleteElement(int page, string id) =>
        WithPage(page, p =>
        {
            var element = ScanElements(p).FirstOrDefault(f => f.Id == id)
                ?? throw new PdfException("The element could not be found.");
            // Removing from the highest index down keeps the remaining recorded indices pointing
            // at the same objects.
            foreach (var index in element.Indices.OrderByDescending(i => i))
                Pdfium.FPDFPage_RemoveObject(p, Pdfium.FPDFPage_GetObject(p, index));
            if (Pdfium.FPDFPage_GenerateContent(p) == 0) throw new PdfException("The page could not be updated.");
        }, generate: true);
}
