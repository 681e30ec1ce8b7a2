/*
 * Re-applies recorded edits to the page objects of a loaded page and collects the view-space areas
 * they touch. It also reads and selects page text, lists, creates, updates and removes
 * annotations, forwards form-field moves and changes to a PdfSharp document, and renders pages
 * into managed pixel buffers. Most nested classes hold captured values so that one of their
 * methods can be passed as a page callback or LINQ predicate. Each such method receives an open
 * PDFium page handle and closes any text page or annotation it opens before returning. The structs
 * and Cdecl delegates at the end declare layouts and callback signatures exchanged with PDFium.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using WindowsPdf.Core.Native;

namespace WindowsPdf.Core;

public sealed partial class PdfDocument : IDisposable
{
    private sealed partial class ChangeSet
    {
        /// <summary>
        /// The edits by object index, how many objects were inserted at the end of the page, the
        /// indices that stand in for replaced objects, and the view-space areas the rebuild touched.
        /// </summary>
        public List<(int, UnitChange)> changes;
        public int inserted;
        public HashSet<int> standIns;
        public List<RectD> touched;

        /// <summary>
        /// Re-applies this change set to an open page and adds to touched the view-space bounds of
        /// every object it inserts, moves, restyles or deletes, then regenerates the page content.
        /// </summary>
        internal void RebuildPage(nint page)
        {
            PageViewMapping mapping;
            // PDFium reports bounds in page space, so the inverse of the view-to-page transform
            // maps them back to the view coordinates stored in touched.
            mapping.toView = ViewToPage(page).Invert();
            int count = Pdfium.FPDFPage_CountObjects(page);
            // Inserted objects sit at the end of the object list, so only the last `inserted`
            // indices are visited; Math.Max keeps the start at zero when inserted exceeds count.
            // Example: count 10, inserted 3 visits 7, 8 and 9.
            for (int i = Math.Max(0, count - inserted); i < count; i++)
            {
                if (!standIns.Contains(i))
                    RecordBounds(Pdfium.FPDFPage_GetObject(page, i), ref mapping);
            }
            // Changes run from the highest object index down, so a removal at one index has no
            // effect on the indices of changes still waiting to run, which are all lower.
            foreach (var (index, change) in changes.OrderByDescending(c => c.Item1))
            {
                nint obj = Pdfium.FPDFPage_GetObject(page, index);
                if (obj == IntPtr.Zero)
                    throw new PdfException(Messages.Messages.ef(), false);
                // Bounds before the change are recorded only when there is no replacement object
                // (ReplaceWith is -1), so the old area gets repainted.
                if (change.ReplaceWith < 0)
                    RecordBounds(obj, ref mapping);
                if (!change.Remove)
                {
                    // The object is transformed and refilled in place, and its new bounds are
                    // recorded too, so both the old and the new area are marked.
                    ApplyDirect(page, obj, false, change.Transform, change.Fill);
                    RecordBounds(obj, ref mapping);
                }
                else
                {
                    // A removal passes the identity transform and no fill, since only the removal
                    // flag matters here.
                    ApplyDirect(page, obj, true, Affine.Identity, null);
                }
            }
            // The count is read again because removals above changed it; every object still on the
            // page gets tagged.
            for (int i = Pdfium.FPDFPage_CountObjects(page) - 1; i >= 0; i--)
                Tag(Pdfium.FPDFPage_GetObject(page, i));
            TouchOwnObjects(page);
            // Nothing reaches the page content stream until FPDFPage_GenerateContent runs; a zero
            // return is a failure and throws.
            if (Pdfium.FPDFPage_GenerateContent(page) == 0)
                throw new PdfException(Messages.Messages.ef(), false);
        }

        internal void RecordBounds(nint obj, ref PageViewMapping mapping)
        {
            // Bounds come back as left, bottom, right, top in page space; when the call fails
            // (returns zero) the object adds no area.
            if (Pdfium.FPDFPageObj_GetBounds(obj, out float left, out float bottom, out float right, out float top) != 0)
                touched.Add(mapping.toView.MapBounds(left, bottom, right, top));
        }
    }

    /// <summary>
    /// Index bookkeeping for one page: objectOf maps a draw unit to its entry in shots, relocated
    /// is keyed by change index, and movedTo and goneNow translate indices after removals.
    /// </summary>
    private sealed class PageModel
    {
        public List<DrawUnit> units;
        public List<ObjShot> shots;
        public Dictionary<int, int> objectOf;
        public Dictionary<int, int> relocated;
        public Dictionary<int, int> movedTo;
        public List<int> goneNow;

        /// <summary>
        /// Counts units of the given kind, skipping those flagged LikelyEmpty, and returns the
        /// number as text.
        /// </summary>
        internal string CountUnitsOfKind(DrawKind kind)
        {
            var filter = new DrawKindFilter { kind3 = kind };
            return units.Count(filter.MatchesKind).ToString();
        }

        internal string CountShotsOfKind(PdfObjectKind kind)
        {
            var filter = new ObjectKindFilter { kind4 = kind };
            return shots.Count(filter.MatchesKind).ToString();
        }

        /// <summary>
        /// Returns the translation (matrix E and F) of the object behind a unit, or null when the
        /// unit has no object or that object has no matrix.
        /// </summary>
        internal PointD? MatrixPositionOf(int unit)
        {
            if (!objectOf.TryGetValue(unit, out int shot) || !shots[shot].HasMatrix)
                return null;
            return new PointD(shots[shot].MatrixE, shots[shot].MatrixF);
        }

        /// <summary>
        /// True for a change that removes its unit, unless that change's index is listed in
        /// relocated.
        /// </summary>
        internal bool IsRemovedNotRelocated((int, UnitChange) c) =>
            c.Item2.Remove && !relocated.ContainsKey(c.Item1);

        internal bool IsRemovedNotRelocatedChange((int, UnitChange) c) =>
            c.Item2.Remove && !relocated.ContainsKey(c.Item1);

        /// <summary>
        /// An index listed in movedTo returns its recorded target; any other index drops by one for
        /// each removed index below it. Example: index 7 with goneNow {2, 5, 9} gives 7 - 2 = 5.
        /// </summary>
        internal int MapIndexAfterRemovals(int index)
        {
            var filter = new IndexLimitFilter { limit = index };
            if (!movedTo.TryGetValue(filter.limit, out int moved))
                return filter.limit - goneNow.Count(filter.IsBefore);
            return moved;
        }
    }

    private sealed class DrawKindFilter
    {
        public DrawKind kind3;

        /// <summary>
        /// Units flagged LikelyEmpty never match, even when their kind does.
        /// </summary>
        internal bool MatchesKind(DrawUnit x) => x.Kind == kind3 && !x.LikelyEmpty;
    }

    private sealed class ObjectKindFilter
    {
        public PdfObjectKind kind4;

        /// <summary>
        /// ObjShot stores its kind as an int, so the enum is cast before comparing.
        /// </summary>
        internal bool MatchesKind(ObjShot x) => x.Kind == (int)kind4;
    }

    private sealed class ChangeIndexFilter
    {
        public int @with;

        internal bool MatchesIndex((int, UnitChange) c) => c.Item1 == @with;
    }

    private sealed class IndexLimitFilter
    {
        public int limit;

        /// <summary>
        /// Strictly less than: a removal at the limit itself does not shift it.
        /// </summary>
        internal bool IsBefore(int gone) => gone < limit;
    }

    private sealed class TextHitQuery
    {
        public PointD point;
        public double tolerance;

        /// <summary>
        /// True when some character lies within tolerance of the point; a page whose text cannot be
        /// loaded counts as a miss.
        /// </summary>
        internal bool HitsText(nint page)
        {
            nint text = Pdfium.FPDFText_LoadPage(page);
            if (text == IntPtr.Zero)
                return false;
            try
            {
                return CharIndexAt(text, ViewToPage(page), point, tolerance) >= 0;
            }
            finally
            {
                Pdfium.FPDFText_ClosePage(text);
            }
        }
    }

    private sealed class AnnotStringReader
    {
        public nint annot;
        public string key;

        /// <summary>
        /// Binds the annotation and key so the string read fits a (buffer, length) reader
        /// signature.
        /// </summary>
        internal CULong ReadString(ushort[] buffer, CULong length) =>
            FPDFAnnot_GetStringValue(annot, key, buffer, length);
    }

    private sealed class SelectionBounds
    {
        public PointD from;
        public PointD to;

        /// <summary>
        /// Returns the text and view-space line rectangles between two view points, in either
        /// order, or null when the text page cannot load or either point hits no character.
        /// </summary>
        internal TextSelection SelectBetween(nint page)
        {
            nint text = Pdfium.FPDFText_LoadPage(page);
            if (text == IntPtr.Zero)
                return null;
            try
            {
                Affine view = ViewToPage(page);
                int start = CharIndexAt(text, view, from, 8d);
                // The end point is searched with a wider tolerance (24) than the start (8).
                int end = CharIndexAt(text, view, to, 24d);
                if (start < 0 || end < 0)
                    return null;
                int first = Math.Min(start, end);
                // Both ends are included. Example: start 12 and end 5 give first 5 and count 8.
                int count = Math.Abs(start - end) + 1;
                // One extra slot holds the terminator that FPDFText_GetText writes.
                var buffer = new ushort[count + 1];
                int written = Pdfium.FPDFText_GetText(text, first, count, buffer);
                // The count written includes that terminator, so it is dropped; Math.Max keeps the
                // length at zero when nothing was written.
                var chars = new char[Math.Max(0, written - 1)];
                for (int i = 0; i < chars.Length; i++)
                    chars[i] = (char)buffer[i];
                Affine toView = view.Invert();
                int rectCount = Pdfium.FPDFText_CountRects(text, first, count);
                var rects = new List<RectD>(Math.Max(0, rectCount));
                for (int i = 0; i < rectCount; i++)
                {
                    // PDFium yields left, top, right, bottom, but MapBounds takes left, bottom,
                    // right, top, hence the order; rectangles that fail to read are skipped.
                    if (Pdfium.FPDFText_GetRect(text, i, out double left, out double top, out double right, out double bottom) != 0)
                        rects.Add(toView.MapBounds(left, bottom, right, top));
                }
                return new TextSelection(new string(chars), rects);
            }
            finally
            {
                Pdfium.FPDFText_ClosePage(text);
            }
        }
    }

    private sealed class TextObjectCollector
    {
        public int max;

        /// <summary>
        /// Lists up to max text objects on the page, in page order, skipping those with blank text
        /// or bounds no more than 0.5 wide or high.
        /// </summary>
        internal List<PdfObjectInfo> CollectTextObjects(nint page)
        {
            const int TextObject = 1;
            var found = new List<PdfObjectInfo>();
            Affine toView = ViewToPage(page).Invert();
            nint text = Pdfium.FPDFText_LoadPage(page);
            try
            {
                // The loop stops as soon as max objects are found, so zero or a negative max
                // returns an empty list.
                for (int n = Pdfium.FPDFPage_CountObjects(page), i = 0; i < n && found.Count < max; i++)
                {
                    if (Pdfium.FPDFPageObj_GetType(Pdfium.FPDFPage_GetObject(page, i)) != TextObject)
                        continue;
                    PdfObjectInfo info = Describe(page, text, toView, i);
                    if (string.IsNullOrWhiteSpace(info.Text))
                        continue;
                    if (info.Bounds.Width > 0.5 && info.Bounds.Height > 0.5)
                        found.Add(info);
                }
            }
            finally
            {
                // The text page is closed only when it opened; a zero handle is still passed on to
                // Describe.
                if (text != IntPtr.Zero)
                    Pdfium.FPDFText_ClosePage(text);
            }
            return found;
        }
    }

    private sealed class CommentCollector
    {
        public int page;
        public PdfDocument document;

        /// <summary>
        /// Builds a PdfComment for every annotation on the page except popups and widgets, keeping
        /// each annotation's page index so it can be addressed later.
        /// </summary>
        internal List<PdfComment> CollectComments(nint handle)
        {
            const int LinkSubtype = 2;
            const int PopupSubtype = 16;
            var found = new List<PdfComment>();
            Affine view = ViewToPage(handle).Invert();
            int n = FPDFPage_GetAnnotCount(handle);
            for (int i = 0; i < n; i++)
            {
                nint annot = FPDFPage_GetAnnot(handle, i);
                // A null annotation is skipped before the try, so no close is attempted for it.
                if (annot == IntPtr.Zero)
                    continue;
                try
                {
                    int subtype = FPDFAnnot_GetSubtype(annot);
                    if (subtype == PopupSubtype || subtype == WidgetSubtype)
                        continue;
                    // Annotations whose rectangle cannot be read are left out; the continue still
                    // runs the finally and closes the annotation.
                    if (FPDFAnnot_GetRect(annot, out RectF rect) == 0)
                        continue;
                    // Min and max normalise the corners, so a rectangle stored with swapped edges
                    // still maps to a proper view-space box.
                    var comment = new PdfComment(page, i, KindOf(subtype),
                        view.MapBounds(Math.Min(rect.Left, rect.Right), Math.Min(rect.Bottom, rect.Top),
                            Math.Max(rect.Left, rect.Right), Math.Max(rect.Bottom, rect.Top)),
                        AnnotString(annot, Messages.Messages.sf()), AnnotString(annot, Messages.Messages.sG()),
                        subtype == LinkSubtype ? document.UriOf(annot) : null);
                    // The color is read only for comments that allow recoloring; other comments
                    // keep the color they were built with.
                    found.Add(comment.CanRecolor ? comment with { Color = ColorOf(annot) } : comment);
                }
                finally
                {
                    FPDFPage_CloseAnnot(annot);
                }
            }
            return found;
        }
    }

    private sealed class CommentHitFilter
    {
        public PointD point;

        /// <summary>
        /// A two-unit margin around the comment bounds still counts as a hit.
        /// </summary>
        internal bool HitsComment(PdfComment c) => c.Bounds.Contains(point, 2d);
    }

    private sealed class AnnotCreation
    {
        public int subtype;
        public RectD bounds;
        public Action<nint, Affine> setup;

        /// <summary>
        /// Creates an annotation of the given subtype over view-space bounds, lets setup write its
        /// content, regenerates appearances and returns the index of the page's last annotation,
        /// taken as the new one.
        /// </summary>
        internal int CreateAnnotation(nint page)
        {
            const int PrintFlag = 4;
            Affine viewToPage = ViewToPage(page);
            nint annot = FPDFPage_CreateAnnot(page, subtype);
            if (annot == IntPtr.Zero)
                throw new PdfException(Messages.Messages.sg(), false);
            try
            {
                // The view rectangle's Y maps to the page bottom and its Bottom to the page top,
                // since the page y axis runs the other way.
                RectD mapped = viewToPage.MapBounds(bounds.X, bounds.Y, bounds.Right, bounds.Bottom);
                var rect = new RectF
                {
                    Left = (float)mapped.X, Bottom = (float)mapped.Y,
                    Right = (float)mapped.Right, Top = (float)mapped.Bottom,
                };
                FPDFAnnot_SetRect(annot, ref rect);
                FPDFAnnot_SetFlags(annot, PrintFlag);
                // Every new annotation gets a string value built from a fixed prefix and the
                // current local time.
                FPDFAnnot_SetStringValue(annot, Messages.Messages.av(),
                    Messages.Messages.NY() + DateTime.Now.ToString(Messages.Messages.mp()));
                // setup receives the open annotation and the view-to-page transform; the
                // annotation is closed before appearances are regenerated.
                setup(annot, viewToPage);
            }
            finally
            {
                FPDFPage_CloseAnnot(annot);
            }
            GenerateAppearances(page);
            return FPDFPage_GetAnnotCount(page) - 1;
        }
    }

    private sealed class FieldMover
    {
        public int page;
        public int index;
        public double[] rect;

        internal void ApplyMove(PdfSharp.Pdf.PdfDocument doc) => FormWriter.Move(doc, page, index, rect);
    }

    private sealed class NoteAnnotationWriter
    {
        public string text;
        public string author;
        public Rgba color2;
        public RectD icon;

        /// <summary>
        /// The text and a fixed string value are always written, the author only when non-empty,
        /// and the normal appearance is built from the icon rectangle and color.
        /// </summary>
        internal void WriteNote(nint annot, Affine v2p)
        {
            const int NormalAppearance = 0;
            FPDFAnnot_SetStringValue(annot, Messages.Messages.sf(), text);
            if (author.Length > 0)
                FPDFAnnot_SetStringValue(annot, Messages.Messages.sG(), author);
            FPDFAnnot_SetStringValue(annot, Messages.Messages.sH(), Messages.Messages.sh());
            StoreColor(annot, color2);
            FPDFAnnot_SetAP(annot, NormalAppearance, NoteAppearance(v2p, icon, color2));
        }
    }

    private sealed class MarkupAnnotationWriter
    {
        public IReadOnlyList<RectD> lines;
        public Rgba color;
        public string author;
        public string text;

        internal void WriteMarkup(nint annot, Affine v2p)
        {
            foreach (RectD line in lines)
            {
                // Each view line becomes one quad whose corners are stored in the order top-left,
                // top-right, bottom-left, bottom-right after mapping to page space.
                PointD topLeft = v2p.Apply(line.X, line.Y);
                PointD topRight = v2p.Apply(line.Right, line.Y);
                PointD bottomLeft = v2p.Apply(line.X, line.Bottom);
                PointD bottomRight = v2p.Apply(line.Right, line.Bottom);
                var quad = new QuadPoints
                {
                    X1 = (float)topLeft.X, Y1 = (float)topLeft.Y,
                    X2 = (float)topRight.X, Y2 = (float)topRight.Y,
                    X3 = (float)bottomLeft.X, Y3 = (float)bottomLeft.Y,
                    X4 = (float)bottomRight.X, Y4 = (float)bottomRight.Y,
                };
                FPDFAnnot_AppendAttachmentPoints(annot, ref quad);
            }
            StoreColor(annot, color);
            // Empty author or text leaves that value unset rather than storing an empty string.
            if (author.Length > 0)
                FPDFAnnot_SetStringValue(annot, Messages.Messages.sG(), author);
            if (text.Length > 0)
                FPDFAnnot_SetStringValue(annot, Messages.Messages.sf(), text);
        }
    }

    private sealed class LinkAnnotationWriter
    {
        public string uri;

        internal void WriteLink(nint annot, Affine viewToPage)
        {
            // A failed URI write throws, so the creating call never returns an index for a link
            // with no URI.
            if (FPDFAnnot_SetURI(annot, uri) == 0)
                throw new PdfException(Messages.Messages.sI(), false);
        }
    }

    private sealed class CommentTextUpdate
    {
        public int index;
        public string text;

        /// <summary>
        /// Overwrites the text of the annotation at index; an index with no annotation throws.
        /// </summary>
        internal void WriteText(nint page)
        {
            nint annot = FPDFPage_GetAnnot(page, index);
            if (annot == IntPtr.Zero)
                throw new PdfException(Messages.Messages.Ev(), false);
            try
            {
                FPDFAnnot_SetStringValue(annot, Messages.Messages.sf(), text);
            }
            finally
            {
                FPDFPage_CloseAnnot(annot);
            }
        }
    }

    private sealed class CommentUpdate
    {
        public int index;
        public CommentChange change;
        public string uri;
        public PdfComment current;

        internal bool IsAtIndex(PdfComment c) => c.Index == index;

        /// <summary>
        /// Applies only the parts of change that are non-null (bounds and color via HasValue);
        /// current must describe the same annotation and supplies the fallback values.
        /// </summary>
        internal void ApplyChange(nint page)
        {
            const int NormalAppearance = 0;
            Affine viewToPage = ViewToPage(page);
            nint annot = FPDFPage_GetAnnot(page, index);
            if (annot == IntPtr.Zero)
                throw new PdfException(Messages.Messages.Ev(), false);
            try
            {
                if (change.Text != null)
                    FPDFAnnot_SetStringValue(annot, Messages.Messages.sf(), change.Text);
                if (change.Author != null)
                    FPDFAnnot_SetStringValue(annot, Messages.Messages.sG(), change.Author);
                if (uri != null && FPDFAnnot_SetURI(annot, uri) == 0)
                    throw new PdfException(Messages.Messages.si(), false);

                bool isNote = current.Kind == CommentKind.Note;
                // The stored appearance is cleared whenever the color changes, and also when a
                // note moves, so a new one must be built or generated.
                if (change.Color.HasValue || change.Bounds.HasValue && isNote)
                {
                    Rgba? color = change.Color ?? current.Color;
                    FPDFAnnot_SetAP(annot, NormalAppearance, null);
                    if (color is Rgba fill)
                        StoreColor(annot, fill);
                }

                RectD bounds = current.Bounds;
                if (change.Bounds is RectD moved)
                {
                    // Non-notes take the new rectangle with each side at least 4; notes move but
                    // keep their size. Example: moved (100, 50, 2, 30) on a highlight gives (100,
                    // 50, 4, 30).
                    RectD target = !isNote
                        ? new RectD(moved.X, moved.Y, Math.Max(4d, moved.Width), Math.Max(4d, moved.Height))
                        : new RectD(moved.X, moved.Y, current.Bounds.Width, current.Bounds.Height);
                    RectD mapped = viewToPage.MapBounds(target.X, target.Y, target.Right, target.Bottom);
                    var rect = new RectF
                    {
                        Left = (float)mapped.X, Bottom = (float)mapped.Y,
                        Right = (float)mapped.Right, Top = (float)mapped.Bottom,
                    };
                    FPDFAnnot_SetRect(annot, ref rect);
                    bounds = target;
                }

                // A note's appearance is rebuilt at its final bounds, with color falling back from
                // the change to current and then to yellow.
                if (isNote && (change.Color.HasValue || change.Bounds.HasValue))
                    FPDFAnnot_SetAP(annot, NormalAppearance,
                        NoteAppearance(viewToPage, bounds, change.Color ?? current.Color ?? Rgba.Yellow));

                // The timestamp value is rewritten on every update, even when nothing else
                // changed.
                FPDFAnnot_SetStringValue(annot, Messages.Messages.av(),
                    Messages.Messages.NY() + DateTime.Now.ToString(Messages.Messages.mp()));
            }
            finally
            {
                FPDFPage_CloseAnnot(annot);
            }
            GenerateAppearances(page);
        }

        internal bool HasIndex(PdfComment c) => c.Index == index;
    }

    private sealed class AnnotationRemover
    {
        public int index;

        internal void RemoveAnnotation(nint page)
        {
            // A zero return from PDFium means nothing was removed and throws.
            if (FPDFPage_RemoveAnnot(page, index) == 0)
                throw new PdfException(Messages.Messages.sJ(), false);
        }
    }

    private sealed class AttachmentNameReader
    {
        public nint attachment;

        /// <summary>
        /// Binds the attachment so the name read fits a (buffer, length) reader signature.
        /// </summary>
        internal CULong ReadAttachmentName(ushort[] buffer, CULong length) =>
            FPDFAttachment_GetName(attachment, buffer, length);
    }

    private sealed class ChangeFieldRequest
    {
        public int page;
        public int index;
        public FieldDesign design;

        internal void ApplyFieldChange(PdfSharp.Pdf.PdfDocument doc) => FormWriter.Change(doc, page, index, design);
    }

    private sealed class PageObjectMap<T>
    {
        public Dictionary<nint, int> indexOf;

        /// <summary>
        /// Turns a pending change keyed by object handle into one keyed by page index; the
        /// dictionary indexer throws if the handle is absent, while a zero or unknown replacement
        /// handle becomes -1.
        /// </summary>
        internal (int, UnitChange) ToIndexedChange(Pending c) =>
            (indexOf[c.Handle], new UnitChange(c.Remove, c.Transform, c.Fill,
                c.ReplaceWith != IntPtr.Zero && indexOf.TryGetValue(c.ReplaceWith, out int replacement) ? replacement : -1,
                false));

        /// <summary>
        /// Meant to filter entries before ToIndexedValue, whose indexer would throw on an unknown
        /// handle.
        /// </summary>
        internal bool HasIndex(KeyValuePair<nint, string> e) => indexOf.ContainsKey(e.Key);

        internal (int, string) ToIndexedValue(KeyValuePair<nint, string> e) => (indexOf[e.Key], e.Value);
    }

    private sealed class ActionPageCallback
    {
        public Action<nint> action;

        /// <summary>
        /// Adapts an Action to a callback that must return a value; the result is always 0.
        /// </summary>
        internal int InvokeAction(nint page)
        {
            action(page);
            return 0;
        }
    }

    private sealed class PageRenderer
    {
        public double scale;
        public bool annotations;
        public PdfDocument document;
        public bool? forms;

        /// <summary>
        /// Renders a page at scale into a BGRA buffer of width x height x 4 bytes, drawing
        /// annotations and the form layer on request.
        /// </summary>
        internal RenderedPage RenderPage(nint page)
        {
            const int BgraFormat = 4;
            const int AnnotFlag = 1;
            // Page size in points times scale, rounded, at least 1 pixel. Example: 612 points at
            // scale 1.5 gives 918 pixels.
            int width = Math.Max(1, (int)Math.Round(Pdfium.FPDF_GetPageWidth(page) * scale));
            int height = Math.Max(1, (int)Math.Round(Pdfium.FPDF_GetPageHeight(page) * scale));
            var pixels = new byte[width * height * 4];
            // The array is pinned so PDFium can write straight into it through the external-buffer
            // bitmap; it is unpinned only after that bitmap is destroyed.
            GCHandle pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try
            {
                nint bitmap = Pdfium.FPDFBitmap_CreateEx(width, height, BgraFormat, pin.AddrOfPinnedObject(), width * 4);
                if (bitmap == IntPtr.Zero)
                    throw new PdfException(Messages.Messages.sB(), false);
                // The bitmap is filled before rendering, so areas the page leaves unpainted keep
                // this fill instead of the array's zeros.
                Pdfium.FPDFBitmap_FillRect(bitmap, 0, 0, width, height, Pdfium.CreateCULong(0xFFFFFFFFL));
                Pdfium.FPDF_RenderPageBitmap(bitmap, page, 0, 0, width, height, 0, annotations ? AnnotFlag : 0);
                // The form layer is drawn only when a form handle exists, and forms, when null,
                // follows annotations.
                if (document._form != IntPtr.Zero && (forms ?? annotations))
                    FPDF_FFLDraw(document._form, bitmap, page, 0, 0, width, height, 0, AnnotFlag);
                Pdfium.FPDFBitmap_Destroy(bitmap);
            }
            finally
            {
                pin.Free();
            }
            return new RenderedPage(pixels, width, height);
        }
    }

    private struct PathContext
    {
        public Affine viewToPage;
        public nint path;
    }

    private struct ObjectBudget
    {
        public int budget;
    }

    private struct PageContext
    {
        public Affine toView;
    }

    private struct LineState
    {
        public List<Run> line;
        public List<double> gaps;
    }

    private struct PictureScan
    {
        public List<ExtractedPicture> found;
        public nint page2;
    }

    private struct PageViewMapping
    {
        public Affine toView;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint CurrentPageCallback(nint self, nint doc);

    /// <summary>
    /// Field order must match PDFium's file-access struct: length, block reader pointer, then the
    /// parameter passed back to that reader.
    /// </summary>
    private struct FileAccess
    {
        public CULong Length;
        public nint GetBlock;
        public nint Param;
    }

    /// <summary>
    /// CULong matches C unsigned long, whose width differs between platforms; any delegate handed
    /// to native code must stay referenced as long as PDFium may call it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int GetBlockDelegate(nint param, CULong position, nint buffer, CULong size);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint GetPageCallback(nint self, nint doc, int index);

    /// <summary>
    /// Field order and types must match PDFium's image metadata struct, since it is filled by
    /// native code.
    /// </summary>
    private struct ImageMetadata
    {
        public uint Width;
        public uint Height;
        public float HorizontalDpi;
        public float VerticalDpi;
        public uint BitsPerPixel;
        public int ColorSpace;
        public int MarkedContentId;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void IntCallback(nint self, int value);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate SystemTime LocalTimeCallback(nint self);

    /// <summary>
    /// Four corner points laid out as PDFium expects for annotation quad points.
    /// </summary>
    private struct QuadPoints
    {
        public float X1;
        public float Y1;
        public float X2;
        public float Y2;
        public float X3;
        public float Y3;
        public float X4;
        public float Y4;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void RectCallback(nint self, nint page, double l, double t, double r, double b);

    /// <summary>
    /// Sequential layout with Left, Top, Right, Bottom is what PDFium's rectangle struct expects,
    /// whatever order the code assigns them in.
    /// </summary>
    private struct RectF
    {
        public float Left;
        public float Top;
        public float Right;
        public float Bottom;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int RotationCallback(nint self, nint page);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int SetTimerCallback(nint self, int elapse, nint timerFunc);

    /// <summary>
    /// Eight ushort fields in the order PDFium's system-time struct uses; reordering them would
    /// scramble the time fields.
    /// </summary>
    private struct SystemTime
    {
        public ushort Year;
        public ushort Month;
        public ushort DayOfWeek;
        public ushort Day;
        public ushort Hour;
        public ushort Minute;
        public ushort Second;
        public ushort Milliseconds;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void VoidCallback(nint self);
}
