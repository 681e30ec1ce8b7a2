/*
 * Holds the small state objects that the document's page operations pass to per-page work:
 * form-field edits, layout scanning, rendering, link lookup, covering and rewriting text lines,
 * image re-encoding, cropping and fitting pages, and matching rows and paragraphs. Each class
 * keeps its inputs in public fields, which must be set before its method runs, and the methods
 * take a PDFium page handle or a row, run or paragraph. Form edits go through
 * ActionContext.ApplyToAnnotation, which checks the widget and then calls the fill, toggle or
 * select method. Image work takes two passes: ImageHashCounter counts SHA-256 hashes of raw image
 * data, then ImageRecompressor reads those counts through its Counter, along with the document and
 * options held by ImageGuard. Layout work flows from LayoutRequest into LayoutScan, which walks
 * page objects into runs, and LineBuilder turns the buffered text of runs into styled spans.
 */
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text;
using PdfSharp.Pdf.Content.Objects;
using WindowsPdf.Core.Native;

namespace WindowsPdf.Core;

public sealed partial class PdfDocument : IDisposable
{
    private sealed partial class ActionContext
    {
        /// <summary>
        /// Validates the annotation at index on the given page and then runs action on it. It
        /// throws when no form environment exists, when no annotation is at that index, when it is
        /// not a widget of an allowed field kind, or when the field is read-only.
        /// </summary>
        internal void ApplyToAnnotation(nint page)
        {
            if (Document._form == IntPtr.Zero)
                throw new PdfException(Messages.Messages.SY(), false);
            nint annot = FPDFPage_GetAnnot(page, index);
            if (annot == IntPtr.Zero)
                throw new PdfException(Messages.Messages.Dn(), false);
            try
            {
                // The field type is cast to FormFieldKind so that it can be tested against the
                // allowed set in one check together with the widget subtype.
                var kind = (FormFieldKind)FPDFAnnot_GetFormFieldType(Document._form, annot);
                if (FPDFAnnot_GetSubtype(annot) != WidgetSubtype || !allowed.Contains(kind))
                    throw new PdfException(Messages.Messages.Sy(), false);
                // Read-only fields are not changed.
                if ((FPDFAnnot_GetFormFieldFlags(Document._form, annot) & 1) != 0)
                    throw new PdfException(Messages.Messages.SZ(), false);
                action(page, annot);
            }
            finally
            {
                // This runs even when the action throws, so focus set by FillText or SelectOption
                // is always released before the annotation handle is closed.
                FORM_ForceToKillFocus(Document._form);
                FPDFPage_CloseAnnot(annot);
            }
        }
    }

    private sealed class SetFieldTextContext
    {
        public PdfDocument TextFieldDocument;
        public string text;

        /// <summary>
        /// Replaces the field's whole content instead of appending to it. It focuses the widget,
        /// selects all existing text and then replaces that selection, and this order is required
        /// because the replace acts only on the focused field's selection.
        /// </summary>
        internal void FillText(nint page, nint annot)
        {
            if (FORM_SetFocusedAnnot(TextFieldDocument._form, annot) == 0)
                throw new PdfException(Messages.Messages.Sz(), false);
            FORM_SelectAllText(TextFieldDocument._form, page);
            FORM_ReplaceSelection(TextFieldDocument._form, page, text);
        }
    }

    private sealed class CheckBoxToggle
    {
        public PdfDocument CheckBoxDocument;
        public bool isChecked;

        /// <summary>
        /// Sets a check box by simulating a click at the centre of its rectangle; for example, a
        /// rectangle from left 100 to right 120 gives x = 110. Because a click toggles the box, the
        /// method returns first when the current state already equals isChecked, and otherwise it
        /// would flip the box back.
        /// </summary>
        internal void ToggleCheck(nint page, nint annot)
        {
            if ((FPDFAnnot_IsChecked(CheckBoxDocument._form, annot) != 0) == isChecked)
                return;
            FPDFAnnot_GetRect(annot, out RectF rect);
            double x = (rect.Left + rect.Right) / 2d;
            double y = (rect.Top + rect.Bottom) / 2d;
            // Move, press, release with no modifier flags, in the order a real click delivers them
            // to the form.
            FORM_OnMouseMove(CheckBoxDocument._form, page, 0, x, y);
            FORM_OnLButtonDown(CheckBoxDocument._form, page, 0, x, y);
            FORM_OnLButtonUp(CheckBoxDocument._form, page, 0, x, y);
        }
    }

    private sealed class ChoiceOptionSelect
    {
        public int optionIndex;
        public PdfDocument ChoiceDocument;

        /// <summary>
        /// Selects one option of a choice field. The only valid range is 0 to count minus 1, so a
        /// count of zero or less rejects every index. The widget must hold focus before
        /// FORM_SetIndexSelected can act on it.
        /// </summary>
        internal void SelectOption(nint page, nint annot)
        {
            if (optionIndex < 0 || optionIndex >= FPDFAnnot_GetOptionCount(ChoiceDocument._form, annot))
                throw new PdfException(Messages.Messages.sA(), false);
            if (FORM_SetFocusedAnnot(ChoiceDocument._form, annot) == 0)
                throw new PdfException(Messages.Messages.Sz(), false);
            if (FORM_SetIndexSelected(ChoiceDocument._form, page, optionIndex, 1) == 0)
                throw new PdfException(Messages.Messages.sa(), false);
        }
    }

    private sealed class ContentOperatorContext
    {
        public COperator Operator;

        /// <summary>
        /// Returns NaN when the operator has fewer than i + 1 operands, so a missing operand shows
        /// up as NaN instead of an exception.
        /// </summary>
        internal double GetOperand(int i)
        {
            if (i >= Operator.Operands.Count)
                return double.NaN;
            return Number(Operator.Operands[i]);
        }
    }

    private sealed class LayoutRequest
    {
        public bool pictures;
        public PdfDocument LayoutDocument;
        public IReadOnlyList<LayoutLink> links;
        public int page;

        /// <summary>
        /// Builds the layout of one page by walking every top-level object into visible and hidden
        /// text runs and pictures. It then maps characters onto those runs, groups them into
        /// paragraphs of lines and attaches the links. The text page is always closed, even when
        /// the scan throws.
        /// </summary>
        internal PageLayout Build(nint pageHandle)
        {
            var scan = new LayoutScan
            {
                LayoutBuilder = this,
                Page = pageHandle,
            };
            scan.toView = ViewToPage(scan.Page).Invert();
            scan.visible = new List<Run>();
            scan.hidden = new List<Run>();
            scan.styles = new Dictionary<nint, (string, bool, bool)>();
            scan.found = new List<LayoutPicture>();
            scan.textPage = Pdfium.FPDFText_LoadPage(scan.Page);
            try
            {
                // One budget of 60000 visits is shared by reference across all nested form
                // objects, so very deep or very large pages stop being scanned after that many
                // objects in total.
                ObjectBudget budget;
                budget.budget = 60000;
                int count = Pdfium.FPDFPage_CountObjects(scan.Page);
                for (int i = 0; i < count; i++)
                    scan.VisitObject(Pdfium.FPDFPage_GetObject(scan.Page, i), Affine.Identity, 0, ref budget);

                MapCharacters(scan.textPage, scan.visible.Concat(scan.hidden), scan.toView);
                // A page whose only text is invisible (an OCR layer) is read from that layer.
                bool onlyHidden = scan.visible.Count == 0 && scan.hidden.Count > 0;
                // Paragraphs whose rows turn into no lines are dropped. Each remaining paragraph's
                // bounds are the union of its lines' bounds, starting from the first line.
                List<LayoutParagraph> paragraphs = GroupParagraphs(onlyHidden ? scan.hidden : scan.visible)
                    .Select(scan.ConvertRows)
                    .Where(lines => lines.Count > 0)
                    .Select(lines => new LayoutParagraph(
                        lines.Skip(1).Aggregate(lines[0].Bounds, (all, line) => Union(all, line.Bounds)),
                        lines))
                    .ToList();
                return new PageLayout(
                    page,
                    new SizeD(Pdfium.FPDF_GetPageWidth(scan.Page), Pdfium.FPDF_GetPageHeight(scan.Page)),
                    paragraphs,
                    scan.found,
                    links.ToList(),
                    onlyHidden);
            }
            finally
            {
                // FPDFText_LoadPage can return zero. In that case VisitObject skips all text, and
                // this check avoids closing a handle that does not exist.
                if (scan.textPage != IntPtr.Zero)
                    Pdfium.FPDFText_ClosePage(scan.textPage);
            }
        }
    }

    private sealed class LayoutScan
    {
        public nint textPage;
        public Affine toView;
        public nint Page;
        public List<Run> hidden;
        public List<Run> visible;
        public List<LayoutPicture> found;
        public Dictionary<nint, (string, bool, bool)> styles;
        public LayoutRequest LayoutBuilder;
        public Func<Row, LayoutLine> RowToLine;

        /// <summary>
        /// Visits one page object with the combined transform of its enclosing forms. Forms recurse
        /// up to depth 8, and a form at depth 8 matches no branch and is ignored. Text becomes a
        /// Run and an image becomes a LayoutPicture. The shared budget is decremented before
        /// anything else, so every visit counts, including skipped ones.
        /// </summary>
        internal void VisitObject(nint obj, Affine outer, int depth, ref ObjectBudget budget)
        {
            if (--budget.budget < 0)
                return;

            var kind = (PdfObjectKind)Pdfium.FPDFPageObj_GetType(obj);
            // When the matrix cannot be read, the identity matrix is used.
            if (Pdfium.FPDFPageObj_GetMatrix(obj, out FS_MATRIX raw) == 0)
                raw = new FS_MATRIX { a = 1f, d = 1f };
            var matrix = new Affine(raw.a, raw.b, raw.c, raw.d, raw.e, raw.f);

            if (kind == PdfObjectKind.Form && depth < 8)
            {
                int count = FPDFFormObj_CountObjects(obj);
                Affine inner = matrix.Then(outer);
                for (int i = 0; i < count; i++)
                    VisitObject(FPDFFormObj_GetObject(obj, (uint)i), inner, depth + 1, ref budget);
                return;
            }

            if (kind == PdfObjectKind.Text && textPage != IntPtr.Zero)
            {
                // Non-breaking spaces become plain spaces so that the whitespace test and later
                // matching treat them alike.
                string text = ReadObjectText(obj, textPage).Replace('\u00A0', ' ');
                float left, bottom, right, top;
                if (string.IsNullOrWhiteSpace(text) || Pdfium.FPDFPageObj_GetBounds(obj, out left, out bottom, out right, out top) == 0)
                    return;
                // The bounds are taken through the enclosing form transforms only. The object's
                // own matrix enters just the size and orientation values computed below.
                RectD view = outer.Then(toView).MapBounds(left, bottom, right, top);
                if (view.Width < 0.3 || view.Height < 0.3)
                    return;
                // Runs that lie entirely outside the page area are skipped; tiny runs under 0.3 in
                // either direction were dropped just above.
                if (view.Right <= 0d || view.Bottom <= 0d || view.X >= Pdfium.FPDF_GetPageWidth(Page) || view.Y >= Pdfium.FPDF_GetPageHeight(Page))
                    return;

                Pdfium.FPDFTextObj_GetFontSize(obj, out float fontSize);
                Affine full = matrix.Then(outer).Then(toView);
                // The scale is the square root of the determinant's magnitude. For example, a
                // uniform scale of 2 gives a determinant of 4 and a scale of 2, so a font size of
                // 12 is stored as Size 24 while SizeParam keeps 12.
                double scale = Math.Sqrt(Math.Abs(full.A * full.D - full.B * full.C));
                Pdfium.FPDFPageObj_GetFillColor(obj, out uint red, out uint green, out uint blue, out uint alpha);
                // A run counts as Upright when the combined transform has almost no shear (B under
                // 0.001 times the scale, C under 0.5 times the scale), a positive A and a negative
                // D, so it reverses the vertical axis.
                var run = new Run
                {
                    Handle = obj,
                    Font = FPDFTextObj_GetFont(obj),
                    View = view,
                    Text = text,
                    Size = (float)(fontSize * scale),
                    SizeParam = fontSize,
                    Red = red,
                    Green = green,
                    Blue = blue,
                    Alpha = alpha,
                    Upright = Math.Abs(full.B) < 0.001 * scale && Math.Abs(full.C) < 0.5 * scale && full.A > 0d && full.D < 0d,
                    OriginX = full.E,
                    OriginY = full.F,
                };
                (IsHiddenText(obj) ? hidden : visible).Add(run);
                return;
            }

            // At most 300 pictures are collected per page, and pictures are collected only when
            // pictures is set.
            if (kind == PdfObjectKind.Image && LayoutBuilder.pictures && found.Count < 300)
            {
                float left, bottom, right, top;
                if (Pdfium.FPDFPageObj_GetBounds(obj, out left, out bottom, out right, out top) == 0)
                    return;
                RectD bounds = outer.Then(toView).MapBounds(left, bottom, right, top);
                // Images smaller than 4 units on either side are ignored, as is any image for
                // which ReadPicture returns null.
                if (bounds.Width < 4d || bounds.Height < 4d)
                    return;
                RenderedPage picture = LayoutBuilder.LayoutDocument.ReadPicture(Page, obj);
                if (picture is not null)
                    found.Add(new LayoutPicture(bounds, picture));
            }
        }

        internal List<LayoutLine> ConvertRows(List<Row> rows)
        {
            // The delegate is created on the first call and cached in RowToLine, so later
            // paragraphs reuse it.
            return rows.Select(RowToLine ??= new Func<Row, LayoutLine>(ConvertRow)).ToList();
        }

        internal LayoutLine ConvertRow(Row row)
        {
            return LayoutBuilder.LayoutDocument.ToLine(row, styles, LayoutBuilder.links);
        }
    }

    private sealed class LineBuilder
    {
        public Run current;
        public StringBuilder text;
        public Dictionary<nint, (string, bool, bool)> styles;
        public IReadOnlyList<LayoutLink> links;
        public List<LayoutSpan> spans;

        /// <summary>
        /// Turns the buffered text of the current run into a span and always clears the buffer.
        /// With no current run or empty text it only clears. The font style for each font handle is
        /// looked up once and cached in styles.
        /// </summary>
        internal void Flush()
        {
            if (current == null || text.Length == 0)
            {
                text.Clear();
                return;
            }

            if (!styles.TryGetValue(current.Font, out (string, bool, bool) style))
                styles[current.Font] = style = FontStyleOf(current.Font);
            // The fill colour's alpha is dropped and the ink is always opaque.
            var ink = new Rgba((byte)current.Red, (byte)current.Green, (byte)current.Blue, 255);
            // The span takes the URI of the first link whose bounds contain the run's centre
            // within a tolerance of 1 unit.
            string? uri = links.FirstOrDefault(IsLinkHit)?.Uri;
            // The size is at least 1 and rounded to one decimal; for example, 0.4 becomes 1.0 and
            // 11.96 becomes 12.0.
            var span = new LayoutSpan(text.ToString(), style.Item1, Math.Round((double)Math.Max(1f, current.Size), 1), style.Item2, style.Item3, ink, uri);

            // A span styled exactly like the previous one extends it.
            if (spans.Count > 0 && (spans[^1] with { Text = span.Text }) == span)
                spans[^1] = spans[^1] with { Text = spans[^1].Text + span.Text };
            else
                spans.Add(span);
            text.Clear();
        }

        internal bool IsLinkHit(LayoutLink l)
        {
            return l.Bounds.Contains(current.View.Center, 1d);
        }
    }

    private sealed class FormFieldAdder
    {
        public int page;
        public double[] rect;
        public FieldDesign design;

        /// <summary>
        /// Adds a form field to the PDFsharp document through FormWriter, using the page, rect and
        /// design held in the fields.
        /// </summary>
        internal void Apply(PdfSharp.Pdf.PdfDocument doc)
        {
            FormWriter.Add(doc, page, rect, design);
        }
    }

    private sealed class TextlessPageRenderer
    {
        public double scale;

        /// <summary>
        /// Renders a page into a new BGRA pixel buffer at the given scale. First HideRotatedText is
        /// applied to each top-level object, with the identity transform and a shared context
        /// carrying toView. For example, a page 612 wide at scale 1.5 gives 918 pixels, and each
        /// side is at least 1 pixel.
        /// </summary>
        internal RenderedPage RenderWithoutText(nint page)
        {
            PageContext context;
            context.toView = ViewToPage(page).Invert();
            int count = Pdfium.FPDFPage_CountObjects(page);
            for (int i = 0; i < count; i++)
                HideRotatedText(Pdfium.FPDFPage_GetObject(page, i), Affine.Identity, 0, ref context);

            int width = Math.Max(1, (int)Math.Round(Pdfium.FPDF_GetPageWidth(page) * scale));
            int height = Math.Max(1, (int)Math.Round(Pdfium.FPDF_GetPageHeight(page) * scale));
            var pixels = new byte[width * height * 4];
            // The managed array is pinned so that PDFium can write straight into it through the
            // address passed to FPDFBitmap_CreateEx, with a stride of 4 bytes per pixel. It stays
            // pinned until after the bitmap is destroyed.
            GCHandle pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try
            {
                nint bitmap = Pdfium.FPDFBitmap_CreateEx(width, height, 4, pin.AddrOfPinnedObject(), width * 4);
                if (bitmap == IntPtr.Zero)
                    throw new PdfException(Messages.Messages.sB(), false);
                // 0xFFFFFFFF is opaque white, so areas the page does not paint come out white
                // instead of transparent.
                Pdfium.FPDFBitmap_FillRect(bitmap, 0, 0, width, height, Pdfium.CreateCULong(4294967295L));
                Pdfium.FPDF_RenderPageBitmap(bitmap, page, 0, 0, width, height, 0, 0);
                Pdfium.FPDFBitmap_Destroy(bitmap);
            }
            finally
            {
                pin.Free();
            }
            return new RenderedPage(pixels, width, height);
        }
    }

    private sealed class LinkOverlapMatcher
    {
        public PageLink found;

        /// <summary>
        /// True when Overlap between the candidate link's bounds and the found link's bounds is
        /// above 0.4.
        /// </summary>
        internal bool Matches(PageLink l)
        {
            return Overlap(l.Bounds, found.Bounds) > 0.4;
        }
    }

    private sealed class AnnotationTargetLookup
    {
        public int annotationIndex;
        public PdfDocument LinkDocument;

        /// <summary>
        /// Returns the page index that the annotation at annotationIndex points to, or -1 when
        /// there is no annotation, no link or no destination. A direct link destination is tried
        /// first, and after it the destination of the link's action. The annotation is always
        /// closed.
        /// </summary>
        internal int ResolvePageIndex(nint page)
        {
            nint annot = FPDFPage_GetAnnot(page, annotationIndex);
            if (annot == IntPtr.Zero)
                return -1;
            try
            {
                nint link = FPDFAnnot_GetLink(annot);
                if (link == IntPtr.Zero)
                    return -1;
                nint dest = FPDFLink_GetDest(LinkDocument._doc, link);
                if (dest == IntPtr.Zero)
                {
                    nint action = FPDFLink_GetAction(link);
                    // Only go-to actions inside the document carry a destination.
                    if (action != IntPtr.Zero && FPDFAction_GetType(action).Value == 1ul)
                        dest = FPDFAction_GetDest(LinkDocument._doc, action);
                }
                return dest == IntPtr.Zero ? -1 : Pdfium.FPDFDest_GetDestPageIndex(LinkDocument._doc, dest);
            }
            finally
            {
                FPDFPage_CloseAnnot(annot);
            }
        }
    }

    private sealed class CoverHighlighter
    {
        public CoveredTextLine line;
        public PdfDocument HighlightDocument;
        public string font;

        /// <summary>
        /// Covers one line with its background and rewrites it. Hidden text objects whose centre
        /// lies inside the cover (within 1 unit) are discarded. Then a filled background path and,
        /// if the line has text, a new text line are inserted, both tagged with the same mark.
        /// </summary>
        internal void ApplyHighlight(nint page)
        {
            Affine toPage = ViewToPage(page);
            Affine toView = toPage.Invert();
            var covered = new List<nint>();
            int count = Pdfium.FPDFPage_CountObjects(page);
            for (int i = 0; i < count; i++)
            {
                nint obj = Pdfium.FPDFPage_GetObject(page, i);
                float left, bottom, right, top;
                if ((PdfObjectKind)Pdfium.FPDFPageObj_GetType(obj) == PdfObjectKind.Text && IsHiddenText(obj) && Pdfium.FPDFPageObj_GetBounds(obj, out left, out bottom, out right, out top) != 0)
                {
                    RectD bounds = toView.MapBounds(left, bottom, right, top);
                    if (line.Cover.Contains(new PointD(bounds.X + bounds.Width / 2d, bounds.Y + bounds.Height / 2d), 1d))
                        covered.Add(obj);
                }
            }
            // Discarding happens only after the scan ends, so the count and the indices read in
            // the loop refer to the unchanged page.
            foreach (nint obj in covered)
                HighlightDocument.Discard(obj);

            nint path = PolyPath(toPage, Corners(line.Cover), true);
            // Fill only: no stroke colour and zero stroke width.
            StylePath(path, line.Background, null, 0d, null);
            Pdfium.FPDFPageObj_AddMark(path, Messages.Messages.fR());
            HighlightDocument.Insert(page, path);
            if (!string.IsNullOrWhiteSpace(line.Text))
                HighlightDocument.InsertTextLine(page, toPage, line.Text, line.X, line.Baseline,
                    new TextStyle(line.Size, line.Ink, font, 0d, HAlign.Left, false, false, null, Messages.Messages.fR()), true, null);
        }
    }

    private sealed class CoverLinesApplier
    {
        public IReadOnlyList<CoveredTextLine> lines;
        public PdfDocument LineDocument;
        public string font;

        /// <summary>
        /// Inserts every line's background before any text, so no line's cover is inserted after
        /// another line's text. Blank lines get a background but no text.
        /// </summary>
        internal void ApplyAll(nint page)
        {
            Affine toPage = ViewToPage(page);
            foreach (CoveredTextLine line in lines)
            {
                nint path = PolyPath(toPage, Corners(line.Cover), true);
                StylePath(path, line.Background, null, 0d, null);
                LineDocument.Insert(page, path);
            }
            foreach (CoveredTextLine line in lines)
            {
                if (!string.IsNullOrWhiteSpace(line.Text))
                    LineDocument.InsertTextLine(page, toPage, line.Text, line.X, line.Baseline,
                        new TextStyle(line.Size, line.Ink, font, 0d, HAlign.Left, false, false, null, (string)null), true, null);
            }
        }
    }

    private sealed class ImageGuard
    {
        public int found;
        public PdfDocument RenderDocument;
        public OptimizeOptions Options;
        public Func<(int Page, double Scale, RenderedPage Before, List<RectD> Touched), bool> Checker;

        /// <summary>
        /// Renders the page again at the same scale and lets PageGuard.Damaged compare it with the
        /// earlier render, limited to the touched rectangles.
        /// </summary>
        internal bool IsDamaged((int Page, double Scale, RenderedPage Before, List<RectD> Touched) check)
        {
            return PageGuard.Damaged(check.Before, RenderDocument.Render(check.Page, check.Scale, true, null), check.Touched, check.Scale);
        }
    }

    private sealed class ImageHashCounter
    {
        public Dictionary<string, int> uses;
        public ImageGuard Guard;
        public Func<nint, int> PageVisitor;

        /// <summary>
        /// Adds one count per image object on the page to uses, keyed by the hex SHA-256 of the raw
        /// image data. An image that appears on two pages, or twice on one page, ends with a count
        /// of 2. It always returns 0.
        /// </summary>
        internal int HashImages(nint page)
        {
            int count = Pdfium.FPDFPage_CountObjects(page);
            for (int i = 0; i < count; i++)
            {
                nint obj = Pdfium.FPDFPage_GetObject(page, i);
                if ((PdfObjectKind)Pdfium.FPDFPageObj_GetType(obj) == PdfObjectKind.Image)
                {
                    string hash = Convert.ToHexString(SHA256.HashData(RawImageData(obj)));
                    uses[hash] = uses.GetValueOrDefault(hash) + 1;
                }
            }
            return 0;
        }
    }

    private sealed class ImageRecompressor
    {
        public bool skip;
        public List<RectD> touched;
        public int changedHere;
        public ImageHashCounter Counter;

        /// <summary>
        /// Re-encodes qualifying images on one page as JPEG and records their view-space bounds in
        /// touched. Every image adds to Guard.found, even when skip is set. When anything changed,
        /// the page content is regenerated, and a failure there throws.
        /// </summary>
        internal int Recompress(nint page)
        {
            Affine toView = ViewToPage(page).Invert();
            int count = Pdfium.FPDFPage_CountObjects(page);
            for (int i = 0; i < count; i++)
            {
                nint obj = Pdfium.FPDFPage_GetObject(page, i);
                if ((PdfObjectKind)Pdfium.FPDFPageObj_GetType(obj) != PdfObjectKind.Image)
                    continue;
                Counter.Guard.found++;
                if (skip)
                    continue;

                // Only large, single-use, non-trivial images are re-encoded.
                byte[] raw = RawImageData(obj);
                // For example, a 100000-byte image used once, 8 bits per pixel and 640 by 480
                // passes these tests, while an image with a count of 2 in uses never does, because
                // replacing it would alter its other uses.
                if (raw.Length < 12000
                    || Counter.uses.GetValueOrDefault(Convert.ToHexString(SHA256.HashData(raw))) != 1
                    || FPDFImageObj_GetImageMetadata(obj, page, out ImageMetadata metadata) == 0
                    || metadata.BitsPerPixel <= 1u
                    || metadata.Width < 48u
                    || metadata.Height < 48u)
                    continue;

                List<string> filters = ImageFilters(obj);
                if (filters.Any(f => f == Messages.Messages.ST() || f == Messages.Messages.St() || f == Messages.Messages.SU())
                    || Counter.Guard.RenderDocument.IsSeeThrough(page, obj))
                    continue;

                byte[]? jpeg = ReducedJpeg(obj, metadata, filters.Contains(Messages.Messages.sb()), Counter.Guard.Options);
                // The new data must be at most 85% of the raw size; for 100000 raw bytes, a JPEG
                // over 85000 bytes is rejected.
                if (jpeg == null || jpeg.Length > raw.Length * 0.85)
                    continue;

                // The load callback reads the bytes from s_jpeg. The field is set only for the
                // duration of the load and is cleared in finally, even when the load fails and the
                // loop continues.
                s_jpeg = jpeg;
                try
                {
                    var access = new FileAccess { Length = Pdfium.CreateCULong(jpeg.Length), GetBlock = s_getBlockPtr };
                    if (FPDFImageObj_LoadJpegFileInline(new nint[] { page }, 1, obj, ref access) == 0)
                        continue;
                }
                finally
                {
                    s_jpeg = null;
                }

                Tag(obj);
                float left, bottom, right, top;
                if (Pdfium.FPDFPageObj_GetBounds(obj, out left, out bottom, out right, out top) != 0)
                    touched.Add(toView.MapBounds(left, bottom, right, top));
                changedHere++;
            }

            if (changedHere > 0)
            {
                // Called before FPDFPage_GenerateContent, so the content regenerated for the page
                // includes the changed images.
                TouchOwnObjects(page);
                if (Pdfium.FPDFPage_GenerateContent(page) == 0)
                    throw new PdfException(Messages.Messages.ef(), false);
            }
            return 0;
        }
    }

    private sealed class CropBounds
    {
        public double x0;
        public double y0;
        public double x1;
        public double y1;

        /// <summary>
        /// Sets the crop box from a rectangle given in view coordinates (x0, y0 to x1, y1),
        /// converted into page space through ViewToPage.
        /// </summary>
        internal void ApplyCrop(nint page)
        {
            RectD box = ViewToPage(page).MapBounds(x0, y0, x1, y1);
            FPDFPage_SetCropBox(page, (float)box.X, (float)box.Y, (float)box.Right, (float)box.Bottom);
        }
    }

    private sealed class PageFitter
    {
        public double height;
        public double width;
        public bool scaleContent;

        /// <summary>
        /// Resizes the page to width by height. With scaleContent, the visible content is scaled
        /// uniformly and centred. Otherwise the box keeps its left and top edges and grows or
        /// shrinks toward the right and bottom. Media box and crop box are set to the same
        /// rectangle.
        /// </summary>
        internal void Fit(nint page)
        {
            (float left, float bottom, float right, float top) = VisibleBox(page);
            // Rotations 1 and 3 are quarter turns, so the target width and height swap.
            bool quarterTurn = Pdfium.FPDFPage_GetRotation(page) % 2 == 1;
            double targetWidth = quarterTurn ? height : width;
            double targetHeight = quarterTurn ? width : height;
            if (scaleContent)
            {
                // For example, a visible box of 612 by 792 fitted to 595 by 842 gives a scale of
                // min(0.972, 1.063) = 0.972. Then e = 0 and f = (842 - 770) / 2 = 36, so the
                // content is centred vertically.
                double scale = Math.Min(targetWidth / (right - left), targetHeight / (top - bottom));
                var matrix = new FS_MATRIX
                {
                    a = (float)scale,
                    d = (float)scale,
                    e = (float)((targetWidth - (right - left) * scale) / 2d - left * scale),
                    f = (float)((targetHeight - (top - bottom) * scale) / 2d - bottom * scale),
                };
                if (FPDFPage_TransFormWithClip(page, ref matrix, IntPtr.Zero) == 0)
                    throw new PdfException(Messages.Messages.sC(), false);
                // Annotations get the same scale and offset so they stay over the content they
                // belong to.
                FPDFPage_TransformAnnots(page, matrix.a, 0d, 0d, matrix.d, matrix.e, matrix.f);
                FPDFPage_SetMediaBox(page, 0f, 0f, (float)targetWidth, (float)targetHeight);
                FPDFPage_SetCropBox(page, 0f, 0f, (float)targetWidth, (float)targetHeight);
                return;
            }
            FPDFPage_SetMediaBox(page, left, (float)(top - targetHeight), (float)(left + targetWidth), top);
            FPDFPage_SetCropBox(page, left, (float)(top - targetHeight), (float)(left + targetWidth), top);
        }
    }

    private sealed class RowNeighborTest
    {
        public Row row;

        /// <summary>
        /// True for a different row whose vertical centre is within 0.45 times this row's size and
        /// which lies wholly to the left or right without overlap. For example, with size 10 the
        /// centres must be less than 4.5 apart.
        /// </summary>
        internal bool IsSideBySide(Row other)
        {
            if (!ReferenceEquals(other, row) && Math.Abs(other.View.Center.Y - row.View.Center.Y) < row.Size * 0.45)
                return other.View.X >= row.View.Right || other.View.Right <= row.View.X;
            return false;
        }
    }

    private sealed class ComposedText
    {
        public RectD bounds;
        public StringBuilder text;
        public List<Run> styles;

        /// <summary>
        /// A row counts as wide when it covers at least 85% of the composed bounds' width.
        /// </summary>
        internal bool IsWide(Row r)
        {
            return r.View.Width >= bounds.Width * 0.85;
        }

        /// <summary>
        /// text and styles grow together, one style per character, so position i in each always
        /// refers to the same character.
        /// </summary>
        internal void AddCharacter(char c, Run style)
        {
            text.Append(c);
            styles.Add(style);
        }

        /// <summary>
        /// Removes trailing spaces along with their styles, which keeps text and styles the same
        /// length.
        /// </summary>
        internal void TrimTrailingSpaces()
        {
            while (text.Length > 0 && text[text.Length - 1] == ' ')
            {
                text.Length--;
                styles.RemoveAt(styles.Count - 1);
            }
        }
    }

    private sealed class RunDuplicateTest
    {
        public Run Reference;

        /// <summary>
        /// Treats two runs as duplicates when their text is equal, X and Y are within 0.3 times the
        /// size, widths differ by less than the larger of 1 or 6%, and sizes differ by less than
        /// 8%. For example, with size 10, X must be within 3.
        /// </summary>
        internal bool Matches(Run r)
        {
            return r.Text == Reference.Text
                && Math.Abs(r.View.X - Reference.View.X) < r.Size * 0.3
                && Math.Abs(r.View.Y - Reference.View.Y) < r.Size * 0.3
                && Math.Abs(r.View.Width - Reference.View.Width) < Math.Max(1d, r.View.Width * 0.06)
                && Math.Abs(r.Size - Reference.Size) < r.Size * 0.08;
        }
    }

    private sealed class ParagraphContext
    {
        public double pageWidth;

        internal TextParagraph DescribeRows(List<Row> rows)
        {
            // Fixes pageWidth so that DescribeRows can be passed where a function of rows alone is
            // expected.
            return Describe(rows, pageWidth);
        }
    }

    private sealed class ParagraphHitTest
    {
        public PointD point;

        internal bool Contains(TextParagraph p)
        {
            // Hit test with a tolerance of 2 units around the paragraph bounds.
            return p.Bounds.Contains(point, 2d);
        }
    }

    private sealed class ParagraphEditRequest
    {
        public PdfDocument ParagraphDocument;
        public int page;
        public IReadOnlyList<int> objectIndices;
        public string text;
        public string fallbackFont;

        internal ParagraphEdit Apply()
        {
            return ParagraphDocument.SetParagraphTextCore(page, objectIndices, text, null);
        }

        /// <summary>
        /// Rewrites the paragraph with fallbackFont, or a default font name when that is null, and
        /// always marks the result with FontReplaced set.
        /// </summary>
        internal ParagraphEdit ApplyWithFallbackFont()
        {
            return ParagraphDocument.SetParagraphTextCore(page, objectIndices, text, fallbackFont ?? Messages.Messages.SW()) with { FontReplaced = true };
        }
    }

    private sealed partial class CoreParagraphEditRequest
    {
        /// <summary>
        /// Inputs for a paragraph edit: the object indices to replace, the target document, the new
        /// text and the font to use in place of the original.
        /// </summary>
        public IReadOnlyList<int> objectIndices;
        public PdfDocument Document;
        public string text;
        public string substituteFont;
    }
}
