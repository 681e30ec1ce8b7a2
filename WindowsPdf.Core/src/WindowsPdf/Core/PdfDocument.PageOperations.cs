/*
 * Builds and edits the content of PDFium pages: each private class holds the inputs of one page
 * operation as fields and exposes a method that takes a native page handle. Positions arrive in
 * view coordinates and are mapped into page space through ViewToPage(p), or back through its
 * inverse when results are reported. New objects are created through PDFium, styled, and added
 * with Document.Insert; removals go through Document.Discard. Elements are groups of page objects
 * that share a tagged id, which ScanElements finds again. Form fields are read through the page's
 * widget annotations and the document's form handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using WindowsPdf.Core.Native;

namespace WindowsPdf.Core;

public sealed partial class PdfDocument
{
    private sealed partial class AddEllipseContext
    {
        internal void DrawEllipse(nint p)
        {
            // Cubic Bézier control-point factor for approximating a quarter circle.
            const double kappa = 0.5522847498;
            PathContext context = default;
            // Every point of the ellipse passes through this view-to-page transform inside
            // MapPoint and AddBezierCorners.
            context.viewToPage = ViewToPage(p);
            double cx = rect.Center.X;
            double cy = rect.Center.Y;
            double rx = rect.Width / 2d;
            double ry = rect.Height / 2d;
            // The path starts at the right end of the horizontal axis. For a rect centred at
            // (50,50), 40 wide and 20 high, rx=20 and ry=10, so the start is (70,50).
            PointD start = MapPoint(cx + rx, cy, ref context);
            context.path = Pdfium.FPDFPageObj_CreateNewPath((float)start.X, (float)start.Y);
            // Four cubic quarters run through (cx,cy+ry), (cx-rx,cy) and (cx,cy-ry) and end back
            // at the start. In the example the first quarter's controls are (70,55.52) and
            // (61.05,60), and it ends at (50,60).
            AddBezierCorners(cx + rx, cy + kappa * ry, cx + kappa * rx, cy + ry, cx, cy + ry, ref context);
            AddBezierCorners(cx - kappa * rx, cy + ry, cx - rx, cy + kappa * ry, cx - rx, cy, ref context);
            AddBezierCorners(cx - rx, cy - kappa * ry, cx - kappa * rx, cy - ry, cx, cy - ry, ref context);
            AddBezierCorners(cx + kappa * rx, cy - ry, cx + rx, cy - kappa * ry, cx + rx, cy, ref context);
            // Closing the path joins the last quarter to the start, so the fill has no gap.
            Pdfium.FPDFPath_Close(context.path);
            StylePath(context.path, fill, stroke, strokeWidth, null);
            Document.Insert(p, context.path);
        }
    }

    private sealed class AddPolylineContext
    {
        public IReadOnlyList<PointD> points;
        public Rgba stroke;
        public double strokeWidth;
        public PdfDocument Document;
        /// <summary>
        /// When true, the last two points must exist, because the head's direction comes from the
        /// final segment.
        /// </summary>
        public bool arrowHead;

        internal void DrawArrow(nint p)
        {
            Affine viewToPage = ViewToPage(p);
            // The shaft is built as an open path (false), while the head below is built with true
            // and is filled.
            nint line = PolyPath(viewToPage, points, false);
            StylePath(line, null, stroke, strokeWidth, null);
            Document.Insert(p, line);
            if (arrowHead)
            {
                PointD tip = points[points.Count - 1];
                PointD previous = points[points.Count - 2];
                // The head's direction is the angle of the last segment, from the previous point
                // to the tip.
                double angle = Math.Atan2(tip.Y - previous.Y, tip.X - previous.X);
                // The head length grows with the stroke and never drops below 8. A width of 4
                // gives 18, and a width of 1 gives 8.
                double length = Math.Max(8d, strokeWidth * 4.5);
                double spread = 0.45;
                // Each wing point lies back from the tip along the segment, rotated 0.45 radians
                // to one side. With the tip at (100,0), the previous point at (0,0) and length 8,
                // the wings are (92.80,3.48) and (92.80,-3.48).
                PointD left = new PointD(tip.X - length * Math.Cos(angle - spread), tip.Y - length * Math.Sin(angle - spread));
                PointD right = new PointD(tip.X - length * Math.Cos(angle + spread), tip.Y - length * Math.Sin(angle + spread));
                nint head = PolyPath(viewToPage, new PointD[] { tip, left, right }, true);
                // The head is filled in the stroke colour and has no outline of its own.
                StylePath(head, stroke, null, 0d, null);
                Document.Insert(p, head);
            }
        }
    }

    private sealed class AddImageContext
    {
        /// <summary>
        /// These are raw BGRA bytes, 4 per pixel, read row by row with a stride of pixelWidth*4.
        /// The array must therefore hold at least pixelWidth*pixelHeight*4 bytes.
        /// </summary>
        public byte[] bgra;
        public int pixelWidth;
        public int pixelHeight;
        public PdfDocument Document;
        public RectD dest;

        internal void InsertBitmap(nint p)
        {
            Affine viewToPage = ViewToPage(p);
            // Pinning keeps the managed array at a fixed address while PDFium reads it through the
            // bitmap created over that memory.
            GCHandle pin = GCHandle.Alloc(bgra, GCHandleType.Pinned);
            try
            {
                nint bmp = Pdfium.FPDFBitmap_CreateEx(pixelWidth, pixelHeight, 4, pin.AddrOfPinnedObject(), pixelWidth * 4);
                nint obj = Pdfium.FPDFPageObj_NewImageObj(Document._doc);
                // The image object gets the bitmap with no page list and a count of 0. Any failure
                // in the three steps ends in a PdfException.
                if (bmp == nint.Zero || obj == nint.Zero || Pdfium.FPDFImageObj_SetBitmap(nint.Zero, 0, obj, bmp) == 0)
                {
                    throw new PdfException(Messages.Messages.SV(), false);
                }
                // An image object fills its unit square, so the matrix scales it to dest and flips
                // it vertically. Unit (0,0) lands at (dest.X, dest.Bottom) and (1,1) at
                // (dest.X+Width, dest.Bottom-Height), before the view-to-page step is applied.
                SetMatrix(obj, new Affine(dest.Width, 0d, 0d, -dest.Height, dest.X, dest.Bottom).Then(viewToPage));
                Document.Insert(p, obj);
                Pdfium.FPDFBitmap_Destroy(bmp);
            }
            finally
            {
                pin.Free();
            }
        }
    }

    private sealed class ObjectInfoReader
    {
        public int index;

        internal PdfObjectInfo? ReadObjectInfo(nint p)
        {
            // An index outside the page's object list yields null rather than an exception.
            if (index < 0 || index >= Pdfium.FPDFPage_CountObjects(p))
            {
                return null;
            }
            nint textPage = Pdfium.FPDFText_LoadPage(p);
            try
            {
                // Describe receives the page-to-view transform, so the reported geometry is in
                // view coordinates.
                return Describe(p, textPage, ViewToPage(p).Invert(), index);
            }
            finally
            {
                if (textPage != nint.Zero)
                {
                    Pdfium.FPDFText_ClosePage(textPage);
                }
            }
        }
    }

    private sealed class HitTestQuery
    {
        /// <summary>
        /// When true, only visible text objects count, and the topmost hit is returned at once
        /// instead of the smallest one.
        /// </summary>
        public bool textOnly;
        public PointD point;

        internal PdfObjectInfo? FindObjectAt(nint p)
        {
            Affine toView = ViewToPage(p).Invert();
            double pageArea = Pdfium.FPDF_GetPageWidth(p) * Pdfium.FPDF_GetPageHeight(p);
            int count = Pdfium.FPDFPage_CountObjects(p);
            nint textPage = Pdfium.FPDFText_LoadPage(p);
            try
            {
                int best = -1;
                double bestArea = double.MaxValue;
                // The loop walks from the last object to the first, so the topmost object in paint
                // order is met first.
                for (int i = count - 1; i >= 0; i--)
                {
                    nint obj = Pdfium.FPDFPage_GetObject(p, i);
                    PdfObjectKind kind = (PdfObjectKind)Pdfium.FPDFPageObj_GetType(obj);
                    if (textOnly && (kind != PdfObjectKind.Text || IsHiddenText(obj)))
                    {
                        continue;
                    }
                    // Non-text objects that carry this mark are never hit.
                    if (kind != PdfObjectKind.Text && HasMark(obj, Messages.Messages.fR()))
                    {
                        continue;
                    }
                    if (Pdfium.FPDFPageObj_GetBounds(obj, out float left, out float bottom, out float right, out float top) == 0)
                    {
                        continue;
                    }
                    RectD bounds = toView.MapBounds(left, bottom, right, top);
                    // The second argument sets the tolerance passed to Contains; here it is 2.
                    if (!bounds.Contains(point, 2d))
                    {
                        continue;
                    }
                    double area = bounds.Width * bounds.Height;
                    // Non-text objects larger than 85% of the page area are skipped, so
                    // backgrounds do not capture the hit.
                    if (kind != PdfObjectKind.Text && area > pageArea * 0.85)
                    {
                        continue;
                    }
                    if (textOnly)
                    {
                        return Describe(p, textPage, toView, i);
                    }
                    // A later, lower object replaces the current best only if it is at least 0.1%
                    // smaller. With a best area of 1000, an object of 999.5 does not replace it
                    // (999.5 is not below 999), so the topmost object wins near-ties.
                    if (area < bestArea * 0.999)
                    {
                        bestArea = area;
                        best = i;
                    }
                }
                // The text page is loaded only for Describe, and the finally block closes it on
                // every exit.
                return best < 0 ? null : Describe(p, textPage, toView, best);
            }
            finally
            {
                if (textPage != nint.Zero)
                {
                    Pdfium.FPDFText_ClosePage(textPage);
                }
            }
        }
    }

    private sealed class DeleteObjectAction
    {
        public int index;
        public PdfDocument Document;

        internal void DiscardObject(nint p)
        {
            nint obj = Pdfium.FPDFPage_GetObject(p, index);
            if (obj == nint.Zero)
            {
                throw new PdfException(Messages.Messages.Ft(), false);
            }
            Document.Discard(obj);
        }
    }

    private sealed class DeleteObjectsAction
    {
        public IEnumerable<int> indices;
        public PdfDocument Document;

        internal void DiscardObjects(nint p)
        {
            // Distinct keeps a repeated index from discarding the same object twice. The first
            // index that has no object throws.
            foreach (int index in indices.Distinct())
            {
                nint obj = Pdfium.FPDFPage_GetObject(p, index);
                if (obj == nint.Zero)
                {
                    throw new PdfException(Messages.Messages.Ft(), false);
                }
                Document.Discard(obj);
            }
        }
    }

    private sealed class ObjectReshaper
    {
        public int index;
        /// <summary>
        /// The requested bounds are in view coordinates and are mapped to page space below.
        /// </summary>
        public RectD newBounds;
        public PdfDocument Document;

        internal void ReshapeObject(nint p)
        {
            nint obj = Pdfium.FPDFPage_GetObject(p, index);
            if (obj == nint.Zero || Pdfium.FPDFPageObj_GetBounds(obj, out float left, out float bottom, out float right, out float top) == 0)
            {
                throw new PdfException(Messages.Messages.Sv(), false);
            }
            RectD target = ViewToPage(p).MapBounds(newBounds.X, newBounds.Y, newBounds.Right, newBounds.Bottom);
            // A scale is computed only when the current extent is above 0.01, which avoids
            // dividing by a near-zero width; otherwise that axis keeps scale 1.
            double scaleX = right - left > 0.01 ? target.Width / (right - left) : 1d;
            double scaleY = top - bottom > 0.01 ? target.Height / (top - bottom) : 1d;
            // The translation sends the old left/bottom edge to the target's. With left=100,
            // right=200, target X=50 and width 300: scaleX=3, tx=50-300=-250, so 100 maps to 50
            // and 200 maps to 350.
            Document.Reshape(obj, new Affine(scaleX, 0d, 0d, scaleY, target.X - scaleX * left, target.Y - scaleY * bottom), null);
        }
    }

    private sealed class SetObjectTextAction
    {
        public PdfDocument Document;
        public int page;
        public int index;
        public string text;
        public string font;

        /// <summary>
        /// The return value reports which path ran: false for the object's own font, true for the
        /// substitute path.
        /// </summary>
        internal bool ApplyPlainText() { Document.SetObjectTextCore(page, index, text, false, font); return false; }
        /// <summary>
        /// Passing SW() as the font makes ReplaceText use MatchFor on the original font rather than
        /// a named font.
        /// </summary>
        internal bool ApplySubstitutedText() { Document.SetObjectTextCore(page, index, text, true, Messages.Messages.SW()); return true; }
    }

    private sealed class SetObjectTextCoreAction
    {
        public int index;
        public bool substituteFont;
        public PdfDocument Document;
        public string text;
        public string font;

        internal void ReplaceText(nint p)
        {
            nint original = Pdfium.FPDFPage_GetObject(p, index);
            // Type 1 is PDFium's text object type; any other object, or a missing one, throws.
            if (original == nint.Zero || Pdfium.FPDFPageObj_GetType(original) != 1)
                throw new PdfException(Messages.Messages.Sw(), false);
            float rawSize;
            Pdfium.FPDFTextObj_GetFontSize(original, out rawSize);
            float size;
            // A non-positive size read from the original falls back to 12.
            size = rawSize > 0f ? rawSize : 12f;
            nint fontHandle = FPDFTextObj_GetFont(original);
            nint replacement;
            FS_MATRIX originalMatrix;
            uint red, green, blue, alpha;
            int renderMode;
            if (substituteFont)
            {
                replacement = Document.NewTextObject(text, size, font == Messages.Messages.SW() ? Document.MatchFor(fontHandle) : font);
            }
            else
            {
                // The original text starts as this Messages value and stays so if the text page
                // cannot be loaded.
                string originalText = Messages.Messages.S();
                nint page = Pdfium.FPDFText_LoadPage(p);
                if (page != nint.Zero)
                {
                    originalText = ReadObjectText(original, page);
                    Pdfium.FPDFText_ClosePage(page);
                }
                // The own-font path needs the original font handle and OwnFontShows to accept both
                // the new and the old text. Otherwise it throws FontUnusableException, which marks
                // this path as unusable.
                if (fontHandle == nint.Zero || !Document.OwnFontShows(fontHandle, text, originalText))
                    throw new FontUnusableException();
                replacement = Pdfium.FPDFPageObj_CreateTextObj(Document._doc, fontHandle, size);
                if (replacement == nint.Zero || Pdfium.FPDFText_SetText(replacement, text) == 0)
                {
                    // A created object that refused the text is destroyed before the throw, so it
                    // never reaches the page.
                    if (replacement != nint.Zero)
                        Pdfium.FPDFPageObj_Destroy(replacement);
                    throw new FontUnusableException();
                }
                Document.Expect(replacement, text);
            }
            // The replacement takes the original's full transform, which keeps its position, scale
            // and rotation.
            if (Pdfium.FPDFPageObj_GetMatrix(original, out originalMatrix) != 0)
            {
                Pdfium.FPDFPageObj_SetMatrix(replacement, ref originalMatrix);
                float oldLeft, oldBottom, oldRight, oldTop, newLeft, newBottom, newRight, newTop;
                // Right-aligned text that is neither rotated nor skewed, with a positive x-scale,
                // keeps its right edge. Both bounds are read after the matrix is copied, so they
                // are in the same space.
                if (Math.Abs(originalMatrix.b) < 0.0001 && Math.Abs(originalMatrix.c) < 0.0001 && originalMatrix.a > 0f && IsRightAligned(p, original) && Pdfium.FPDFPageObj_GetBounds(original, out oldLeft, out oldBottom, out oldRight, out oldTop) != 0 && Pdfium.FPDFPageObj_GetBounds(replacement, out newLeft, out newBottom, out newRight, out newTop) != 0)
                {
                    // The shift moves the replacement's right edge onto the old one. With
                    // oldRight=400 and newRight=380, e grows by 20.
                    originalMatrix.e += oldRight - newRight;
                    Pdfium.FPDFPageObj_SetMatrix(replacement, ref originalMatrix);
                }
            }
            if (Pdfium.FPDFPageObj_GetFillColor(original, out red, out green, out blue, out alpha) != 0)
                Pdfium.FPDFPageObj_SetFillColor(replacement, red, green, blue, alpha);
            renderMode = FPDFTextObj_GetTextRenderMode(original);
            // Render mode 0 is the default fill mode, so only other modes are copied.
            if (renderMode > 0)
                Pdfium.FPDFTextObj_SetTextRenderMode(replacement, renderMode);
            // The original is discarded before the replacement is inserted, so the page never
            // holds both.
            Document.Discard(original);
            Document.Insert(p, replacement);
        }
    }

    private sealed class ElementScanner
    {
        public int page;

        internal IReadOnlyList<ElementInfo> ScanAll(nint p)
        {
            var mapper = new ElementMapper();
            mapper.Owner = this;
            mapper.Page = p;
            mapper.toView = ViewToPage(mapper.Page).Invert();
            // Each found element becomes an ElementInfo in view coordinates, tagged with this
            // scanner's page index.
            return ScanElements(mapper.Page).Select(mapper.MapElement).ToList();
        }
    }

    private sealed class ElementMapper
    {
        public nint Page;
        public Affine toView;
        public ElementScanner Owner;

        internal ElementInfo MapElement(FoundElement f)
        {
            return Info(Page, toView, f, Owner.page);
        }
    }

    private sealed class ElementByIdQuery
    {
        public string id;

        internal bool MatchesId(ElementInfo e)
        {
            return e.Id == id;
        }
    }

    private sealed class ElementFinder
    {
        public int objectIndex;
        public int page;

        internal ElementInfo? FindById(nint p)
        {
            // This looks up the element owning the object at objectIndex. It returns null for a
            // bad index, an untagged object or an id that ScanElements no longer finds.
            if (objectIndex < 0 || objectIndex >= Pdfium.FPDFPage_CountObjects(p))
            {
                return null;
            }
            (string, string, nint)? mark = ReadElementMark(Pdfium.FPDFPage_GetObject(p, objectIndex));
            if (!mark.HasValue)
            {
                return null;
            }
            var matcher = new MarkMatcher();
            matcher.Mark = mark.GetValueOrDefault();
            FoundElement? found = ScanElements(p).FirstOrDefault(matcher.MatchesMark);
            return found is null ? null : Info(p, ViewToPage(p).Invert(), found, page);
        }
    }

    private sealed class MarkMatcher
    {
        public (string, string, nint) Mark;

        internal bool MatchesMark(FoundElement e)
        {
            // Only the mark's first item, the element id, is compared.
            return e.Id == Mark.Item1;
        }
    }

    private sealed class CountElementsQuery
    {
        public PdfDocument Document;
        public ElementKind kind;
        public Func<ElementInfo, bool> KindPredicate;

        internal int CountByKind(int p)
        {
            // The predicate is created once per query instance and reused on later calls.
            return Document.GetElements(p).Count(KindPredicate ??= MatchesKind);
        }

        internal bool MatchesKind(ElementInfo e)
        {
            return e.Props.Kind == kind;
        }
    }

    private sealed class ElementEmitter
    {
        public Affine viewToPage;
        public ElementProps props;
        public PdfDocument Document;
        public string id;
        /// <summary>
        /// Objects emitted so far for this element. Its count decides whether the payload is still
        /// to be attached.
        /// </summary>
        public List<nint> objects;
        public string payload;
        public nint Page;
        public Action<nint> Emitted;

        /// <summary>
        /// Element-local coordinates go through the element's own geometry first and then through
        /// view-to-page.
        /// </summary>
        internal PointD ToPagePoint(double lx, double ly)
        {
            return viewToPage.Apply(ElementGeometry.ToPage(props, lx, ly));
        }

        internal void EmitAndInsert(nint obj)
        {
            // Only the element's first object carries the payload, and later objects are tagged
            // with null, so the payload is stored once per element.
            Document.TagElement(obj, id, objects.Count == 0 ? payload : null, props.Kind);
            objects.Add(obj);
            Document.Insert(Page, obj);
        }

        /// <summary>
        /// This tags and records the object like EmitAndInsert but leaves it off the page.
        /// </summary>
        internal void EmitTagOnly(nint obj)
        {
            Document.TagElement(obj, id, objects.Count == 0 ? payload : null, props.Kind);
            objects.Add(obj);
        }
    }

    private sealed class AddElementState
    {
        public PdfDocument Document;
        public string id;
        public ElementProps props;
        public int page;
        public PointD? topLeft;

        internal ElementProps EmitPlaced(nint p)
        {
            // A new element is placed at topLeft with ordinal 0.
            return Document.EmitElement(p, ViewToPage(p), id, props, page, topLeft, 0);
        }
    }

    private sealed class ElementUpdater
    {
        public string id;
        public ElementProps props;
        public PdfDocument Document;
        public int page;
        public int ordinal;
        public Func<FoundElement, bool> Predicate;

        internal bool MatchesElementId(ElementInfo e)
        {
            return e.Id == id;
        }

        internal void UpdateElement(nint p)
        {
            var resolver = new ObjectResolver();
            resolver.Page = p;
            // An id with no matching element on the page throws.
            FoundElement found = ScanElements(resolver.Page).FirstOrDefault(Predicate ??= MatchesFoundId)
                ?? throw new PdfException(Messages.Messages.ev(), false);
            // An update may not change an element's kind.
            if (found.Props.Kind != props.Kind)
            {
                throw new PdfException(Messages.Messages.SX(), false);
            }
            // Image elements are updated in place instead of being re-emitted.
            if (props.Kind == ElementKind.Image)
            {
                Document.UpdateImageObject(resolver.Page, found, props);
                return;
            }
            // Old objects are resolved to handles before anything changes, so the discard loop
            // works on handles rather than on indices that could move as the page's object list
            // changes.
            List<nint> previous = found.Indices.Select(resolver.ObjectAt).ToList();
            // The element is re-emitted under the same id, keeping the Set it already belonged to,
            // and the old objects are removed only afterwards.
            Document.EmitElement(resolver.Page, ViewToPage(resolver.Page), id, props with { Set = found.Props.Set }, page, null, ordinal);
            foreach (nint obj in previous)
            {
                Document.Discard(obj);
            }
        }

        internal bool MatchesFoundId(FoundElement f)
        {
            return f.Id == id;
        }
    }

    private sealed class ObjectResolver
    {
        public nint Page;

        internal nint ObjectAt(int i)
        {
            return Pdfium.FPDFPage_GetObject(Page, i);
        }
    }

    private sealed class DeleteElementState
    {
        public string id;
        public PdfDocument Document;
        public Func<FoundElement, bool> Predicate;

        internal void RemoveElement(nint p)
        {
            var indexer = new ObjectIndexer();
            indexer.Page = p;
            // A missing id throws instead of being ignored.
            FoundElement? found = ScanElements(indexer.Page).FirstOrDefault(Predicate ??= MatchesFoundId);
            if (found == null)
            {
                throw new PdfException(Messages.Messages.ev(), false);
            }
            // ToList resolves every handle before the first Discard runs.
            foreach (nint obj in found.Indices.Select(indexer.IndexMapper ??= indexer.GetObjectAt).ToList())
            {
                Document.Discard(obj);
            }
        }

        internal bool MatchesFoundId(FoundElement f)
        {
            return f.Id == id;
        }
    }

    private sealed class ObjectIndexer
    {
        public nint Page;
        public Func<int, nint> IndexMapper;

        internal nint GetObjectAt(int i)
        {
            return Pdfium.FPDFPage_GetObject(Page, i);
        }
    }

    private sealed class ImageElementEmitter
    {
        public byte[] bgra;
        public int pixelWidth, pixelHeight;
        public PdfDocument Document;
        public ElementProps props;
        public string id;

        internal void InsertImage(nint p)
        {
            GCHandle pin = GCHandle.Alloc(bgra, GCHandleType.Pinned);
            try
            {
                // The bitmap borrows the pinned array, which stays pinned until the finally block.
                nint bmp = Pdfium.FPDFBitmap_CreateEx(pixelWidth, pixelHeight, 4, pin.AddrOfPinnedObject(), pixelWidth * 4);
                nint obj = Pdfium.FPDFPageObj_NewImageObj(Document._doc);
                if (bmp == nint.Zero || obj == nint.Zero || Pdfium.FPDFImageObj_SetBitmap(nint.Zero, 0, obj, bmp) == 0)
                {
                    throw new PdfException(Messages.Messages.SV(), false);
                }
                // The bitmap is destroyed once SetBitmap has succeeded and before the object is
                // placed.
                Pdfium.FPDFBitmap_Destroy(bmp);
                PlaceImage(obj, ViewToPage(p), props);
                // The full props are encoded as the payload on the element's single image object.
                Document.TagElement(obj, id, Encode(props), ElementKind.Image);
                Document.Insert(p, obj);
            }
            finally
            {
                pin.Free();
            }
        }
    }

    private sealed class BoundsGetter
    {
        public RectD view;

        internal double[] GetPageBounds(nint p)
        {
            RectD bounds = ViewToPage(p).MapBounds(view.X, view.Y, view.Right, view.Bottom);
            // The array holds page-space left, top-or-bottom and right edges in the order X, Y,
            // Right, Bottom of the mapped rectangle.
            return new double[] { bounds.X, bounds.Y, bounds.Right, bounds.Bottom };
        }
    }

    private sealed class ElementSetContext
    {
        public PdfDocument Document;
        public ElementProps template;
        public string @set;
        /// <summary>
        /// Page indices indexed by ordinal, so the Nth copy goes to list[N].
        /// </summary>
        public List<int> list;

        internal bool IsPageOutOfRange(int i) { return i < 0 || i >= Document.PageCount; }
    }

    private sealed class ElementSetPageContext
    {
        public int Ordinal;
        public ElementSetContext Context;

        internal ElementProps EmitPage(nint p)
        {
            // Each copy gets a fresh id, the shared Set and its own ordinal.
            return Context.Document.EmitElement(p, ViewToPage(p), NewElementId(), Context.template with { Set = Context.@set }, Context.list[Ordinal], null, Ordinal);
        }
    }

    private sealed class ElementSetQuery
    {
        public string @set;
        public Func<ElementInfo, bool> Filter;

        internal bool MatchesSet(ElementInfo e)
        {
            return e.Props.Set == @set;
        }
    }

    private sealed class CopyContext
    {
        public PdfDocument Document;
        public ElementProps template;
        public string @set;
    }

    private sealed class ElementCopier
    {
        public ElementInfo item;
        public int Ordinal;
        public CopyContext Context;
        public Func<FoundElement, bool> Predicate;

        internal void CopyElement(nint p)
        {
            var checker = new ObjectChecker();
            checker.Page = p;
            List<FoundElement> found = ScanElements(checker.Page);
            // First throws when no element has item.Id, and the old handles are collected before
            // re-emitting.
            List<nint> previous = found.First(Predicate ??= MatchesCopyId).Indices.Select(checker.GetObjectChecked).ToList();
            // The copy keeps the item's id, page and kind but takes the template's other
            // properties and the target Set.
            Context.Document.EmitElement(checker.Page, ViewToPage(checker.Page), item.Id, Context.template with { Kind = item.Props.Kind, Set = Context.@set }, item.Page, null, Ordinal);
            foreach (nint obj in previous)
            {
                Context.Document.Discard(obj);
            }
        }

        internal bool MatchesCopyId(FoundElement f)
        {
            return f.Id == item.Id;
        }
    }

    private sealed class ObjectChecker
    {
        public nint Page;

        internal nint GetObjectChecked(int i)
        {
            return FPDF_GetObjectChecked(Page, i);
        }
    }

    private sealed class FormFieldReader
    {
        public PdfDocument Document;
        public int page;

        internal List<FormField> ReadFormFields(nint p)
        {
            var fields = new List<FormField>();
            // Without a form handle the page reports no fields.
            if (Document._form == nint.Zero)
            {
                return fields;
            }
            Affine toView = ViewToPage(p).Invert();
            int count = FPDFPage_GetAnnotCount(p);
            for (int i = 0; i < count; i++)
            {
                var context = new AnnotContext();
                context.Owner = this;
                context.annot = FPDFPage_GetAnnot(p, i);
                if (context.annot == nint.Zero)
                {
                    continue;
                }
                try
                {
                    // Only widget annotations are fields. The continue still passes through the
                    // finally block, so the annotation is closed.
                    if (FPDFAnnot_GetSubtype(context.annot) != WidgetSubtype)
                    {
                        continue;
                    }
                    var kind = (FormFieldKind)FPDFAnnot_GetFormFieldType(Document._form, context.annot);
                    // Unknown types, values beyond Signature and annotations without a readable
                    // rectangle are skipped.
                    if (kind == FormFieldKind.Unknown || kind > FormFieldKind.Signature
                        || FPDFAnnot_GetRect(context.annot, out RectF r) == 0)
                    {
                        continue;
                    }
                    // The field flag bits follow the PDF field flags: 1 is ReadOnly, 2 is
                    // Required, and 4096 (bit 13) is Multiline for text fields.
                    int flags = FPDFAnnot_GetFormFieldFlags(Document._form, context.annot);
                    var options = new List<string>();
                    if (kind == FormFieldKind.ComboBox || kind == FormFieldKind.ListBox)
                    {
                        // Choice options are read only for combo and list boxes; other kinds get
                        // an empty list.
                        int n = FPDFAnnot_GetOptionCount(Document._form, context.annot);
                        for (int o = 0; o < n; o++)
                        {
                            var reader = new OptionReader();
                            reader.Context = context;
                            reader.index = o;
                            options.Add(ReadWide(reader.GetOptionLabel));
                        }
                    }
                    // Only text fields are checked for a date format, which comes from their
                    // format-action JavaScript.
                    string? date = kind == FormFieldKind.Text
                        ? DateFormatIn(ReadWide(context.GetJavaScript))
                        : null;
                    // The length is 0 when the annotation has no such number entry.
                    int maxLength = FPDFAnnot_GetNumberValue(context.annot, Messages.Messages.Sx(), out float maxLen) != 0
                        ? (int)maxLen : 0;
                    // The checked state is read only for check boxes and radio buttons and is
                    // false for every other kind.
                    bool checkedState = (kind == FormFieldKind.CheckBox || kind == FormFieldKind.RadioButton)
                        && FPDFAnnot_IsChecked(Document._form, context.annot) != 0;
                    fields.Add(new FormField(page, i, kind,
                        ReadWide(context.GetFieldName),
                        ReadWide(context.GetFieldValue),
                        toView.MapBounds(r.Left, r.Bottom, r.Right, r.Top),
                        checkedState, (flags & 1) != 0,
                        (flags & 4096) != 0, options)
                    {
                        DateFormat = date,
                        Required = (flags & 2) != 0,
                        MaxLength = maxLength,
                        Hint = ReadWide(context.GetAlternateName),
                    });
                }
                finally
                {
                    FPDFPage_CloseAnnot(context.annot);
                }
            }
            return fields;
        }
    }

    private sealed class AnnotContext
    {
        public nint annot;
        public FormFieldReader Owner;

        /// <summary>
        /// Each getter binds the form handle and this annotation into the buffer-and-length shape
        /// that ReadWide calls.
        /// </summary>
        internal CULong GetJavaScript(ushort[] b, CULong len) =>
            FPDFAnnot_GetFormAdditionalActionJavaScript(Owner.Document._form, annot, FormatAction, b, len);

        internal CULong GetFieldName(ushort[] b, CULong len) =>
            FPDFAnnot_GetFormFieldName(Owner.Document._form, annot, b, len);

        internal CULong GetFieldValue(ushort[] b, CULong len) =>
            FPDFAnnot_GetFormFieldValue(Owner.Document._form, annot, b, len);

        internal CULong GetAlternateName(ushort[] b, CULong len) =>
            FPDFAnnot_GetFormFieldAlternateName(Owner.Document._form, annot, b, len);
    }

    private sealed class OptionReader
    {
        public int index;
        public AnnotContext Context;

        /// <summary>
        /// This adds the option index to the same binding, so ReadWide can read one option label at
        /// a time.
        /// </summary>
        internal CULong GetOptionLabel(ushort[] b, CULong len) =>
            FPDFAnnot_GetOptionLabel(Context.Owner.Document._form, Context.annot, index, b, len);
    }

    private sealed class FormFieldHitContext
    {
        public PointD point;

        internal bool ContainsPoint(FormField f)
        {
            // The hit test uses a tolerance argument of 1, tighter than the 2 used for page
            // objects.
            return f.Bounds.Contains(point, 1d);
        }
    }

    private sealed partial class ActionContext
    {
        public PdfDocument Document;
        public int index;
        /// <summary>
        /// The form field kinds the action may be applied to.
        /// </summary>
        public FormFieldKind[] allowed;
        public Action<nint, nint> action;
    }
}
