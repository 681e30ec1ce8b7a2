/*
 * Provides the page and document operations of the PDF core on top of PDFium, all under the shared
 * Pdfium.Sync lock. Images are decoded at their stored size and hashed to count duplicates. Areas
 * are redacted by deleting annotations, text and other objects, and whole pages can be flattened
 * into a single picture. Sanitized copies are written, signature dictionaries are read, text can
 * be restyled and font previews are drawn. Object removals and reshapes go through a queue that
 * Merge collapses to one entry per handle, which ApplyDirect then applies to the live page.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using WindowsPdf.Core.Native;
using static WindowsPdf.Core.Native.Pdfium;
using WindowsPdf.Core.Signing;

namespace WindowsPdf.Core;

public sealed partial class PdfDocument : IDisposable
{
    #region edit

    /// <summary>Writes a cleaned copy: no JavaScript, attachments, AcroForm, bookmarks or signatures.</summary>
    /// <remarks>Pages, text and images are kept.</remarks>
    public byte[] ToSanitizedBytes()
    {
        // The lock also guards s_stream, the static stream that the s_writePtr write callback
        // fills. Two saves running at once would write into each other's buffer.
        lock (Pdfium.Sync)
        {
            // Only pages are imported into a fresh document, so anything held at document level is
            // simply never copied. The new document is always closed in the finally block, whether
            // the save succeeds or fails.
            nint saved = Pdfium.FPDF_CreateNewDocument();
            try
            {
                // Passing null as the page range imports every page, starting at index 0 of the
                // new document.
                if (Pdfium.FPDF_ImportPages(saved, _doc, null, 0) == 0)
                    throw new PdfException("Could not copy the pages.", false);

                using (var stream = new MemoryStream())
                {
                    // s_stream must be set before FPDF_SaveAsCopy, because the callback writes
                    // into it during that call. It is cleared afterwards even when the save
                    // throws.
                    s_stream = stream;
                    try
                    {
                        var writer = new FPDF_FILEWRITE { version = 1, WriteBlock = s_writePtr };
                        var ok = Pdfium.FPDF_SaveAsCopy(saved, ref writer, Pdfium.CreateCULong(2));
                        if (ok == 0) throw new PdfException("Could not write the sanitized file.", false);
                    }
                    finally
                    {
                        s_stream = null;
                    }
                    // The stream is copied out while it is still open, so the caller gets its own
                    // array.
                    return stream.ToArray();
                }
            }
            finally
            {
                Pdfium.FPDF_CloseDocument(saved);
            }
        }
    }

    /// <summary>The signature dictionaries, checked by PDFium (so the byte range and values are its own view of them).</summary>
    internal List<RawSignature> RawSignatures()
    {
        // Decodes the ASCII fields and drops the trailing NUL bytes that the buffer may carry.
        static string Ascii(byte[] b) => Encoding.ASCII.GetString(b).TrimEnd('\0');

        lock (Pdfium.Sync)
        {
            var found = new List<RawSignature>();
            // A closed or empty document yields an empty list rather than calling PDFium with a
            // null handle.
            if (_doc == IntPtr.Zero) return found;
            // No more than 200 signatures are read, however many the file declares.
            var count = Math.Min(FPDF_GetSignatureCount(_doc), 200);
            for (var i = 0; i < count; i++)
            {
                nint sig = FPDF_GetSignatureObject(_doc, i);
                // Signatures with no handle, or with an empty Contents, are skipped and never
                // reported.
                if (sig == IntPtr.Zero) continue;
                var cms = ReadBuffer((b, n) => FPDFSignatureObj_GetContents(sig, b, n));
                if (cms.Length == 0) continue;
                // The first call, with a null buffer, returns the number of integers in the byte
                // range. That number is clamped to 0..64 before the array is sized, and a second
                // call then fills the array.
                var range = new int[Math.Clamp((int)FPDFSignatureObj_GetByteRange(sig, null, new CULong(0)).Value, 0, 64)];
                if (range.Length != 0) FPDFSignatureObj_GetByteRange(sig, range, new CULong((uint)range.Length));
                var claimed = ReadBuffer((b, n) => FPDFSignatureObj_GetSubFilter(sig, b, n));
                var reason = ReadBuffer((b, n) => FPDFSignatureObj_GetReason(sig, b, n));
                // Reason is decoded as UTF-16, while the sub-filter and the time are decoded as
                // ASCII.
                found.Add(new RawSignature(
                    cms, range,
                    Ascii(claimed),
                    Utf16(reason, reason.Length),
                    Ascii(ReadBuffer((b, n) => FPDFSignatureObj_GetTime(sig, b, n))),
                    (int)FPDFSignatureObj_GetDocMDPPermission(sig)));
            }
            return found;
        }
    }

    /// <summary>True when the document carries at least one signature.</summary>
    public bool IsSigned => RawSignatures().Count > 0;

    /// <summary>
    /// Every signature in the current document bytes. Read-only: the signatures cover the bytes,
    /// so nothing is appended to this document.
    /// </summary>
    public List<WindowsPdf.Core.Signing.SignatureReport> Signatures()
    {
        // SignedFile is null for an unsigned document, and also once a signed one has been
        // changed, so both cases return an empty list.
        byte[]? bytes = SignedFile;
        if (bytes is null) return [];
        // The report is read from a fresh document parsed from the signed bytes with the same
        // password, and that document is disposed when the method returns. This instance is never
        // touched.
        using var doc = PdfDocument.FromBytes(bytes, _password);
        return WindowsPdf.Core.Signing.PdfSignatures.Read(doc, bytes);
    }

    // The copy that was signed: exactly what the cryptography covers.
    /// <summary>The signed bytes of a signed document; <c>null</c> once the document has been changed.</summary>
    /// <remarks>Kept only when <see cref="RawSignatures"/> finds a signature.</remarks>
    public byte[]? SignedFile { get; private set; }

    /// <summary>
    /// Keeps the loaded bytes only if PDFium finds at least one signature, so an unsigned file
    /// never has a SignedFile.
    /// </summary>
    private void KeepIfSigned(byte[] data) => SignedFile = RawSignatures().Count > 0 ? data : null;

    /// <summary>
    /// PDFium reports rotation as quarter turns, so a value of 1 becomes 90 and 3 becomes 270.
    /// </summary>
    internal int PageRotationDegrees(int page) => WithPage(page, p => Pdfium.FPDFPage_GetRotation(p) * 90);
    #endregion

    #region images

    /// <summary>The image object exactly as the file stores it, decoded.</summary>
    /// <remarks>
    /// Distinct from rendering the object: PDFium draws whatever the image's own stream
    /// describes, unscaled, unrotated and unclipped. The object is put back the way it was.
    /// <c>null</c> when the index is wrong, the object is not an image, or the picture cannot be
    /// decoded.
    /// </remarks>
    public RenderedPage? GetPicture(int page, int objectIndex)
        => WithPage(page, p =>
        {
            // An index outside the page gives an object whose type is not Image, so the result is
            // null.
            var obj = FPDFPage_GetObject(p, objectIndex);
            return (PdfObjectKind)FPDFPageObj_GetType(obj) == PdfObjectKind.Image
                ? ReadPicture(p, obj)
                : null;
        });

    private RenderedPage? ReadPicture(nint page, nint obj)
    {
        // The width and height are the image's own stored pixel dimensions, not the size at which
        // it is placed on the page.
        if (FPDFImageObj_GetImageMetadata(obj, page, out ImageMetadata metadata) == 0) return null;
        var width = (int)metadata.Width;
        var height = (int)metadata.Height;
        // Pictures smaller than 8 pixels on either side, or larger than 60 million pixels in
        // total, are rejected.
        if (width < 8 || height < 8 || (long)width * height > 60_000_000L) return null;

        // The placement matrix is saved first so that the finally block can restore it. The new
        // matrix then scales the unit image to exactly width by height with no rotation or offset.
        // For example, a 100×50 image gets a=100 and d=50.
        if (Pdfium.FPDFPageObj_GetMatrix(obj, out FS_MATRIX original) == 0) return null;
        var stored = new FS_MATRIX { a = width, d = height, b = 0f, c = 0f, e = 0f, f = 0f };
        Pdfium.FPDFPageObj_SetMatrix(obj, ref stored);
        nint bitmap = IntPtr.Zero;
        try
        {
            // The rendering uses the temporary matrix, so the bitmap comes out at the stored pixel
            // size.
            bitmap = FPDFImageObj_GetRenderedBitmap(_doc, page, obj);
            if (bitmap == IntPtr.Zero) return null;
            int w = FPDFBitmap_GetWidth(bitmap), h = FPDFBitmap_GetHeight(bitmap);
            int stride = FPDFBitmap_GetStride(bitmap), format = FPDFBitmap_GetFormat(bitmap);
            nint buffer = FPDFBitmap_GetBuffer(bitmap);
            if (w < 1 || h < 1 || buffer == IntPtr.Zero) return null;

            // Gray has 1 byte per pixel and Bgr has 3. Any other format is read as 4 bytes per
            // pixel.
            int source = format switch { (int)ImageFormat.Gray => 1, (int)ImageFormat.Bgr => 3, _ => 4 };
            var row = new byte[w * source];
            var pixels = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
            {
                // Rows are copied one at a time because the stride can be wider than w times the
                // bytes per pixel.
                Marshal.Copy(buffer + y * stride, row, 0, row.Length);
                for (int x = 0; x < w; x++)
                {
                    int p = x * source, o = (y * w + x) * 4;
                    pixels[o + 0] = row[p]; // B
                    // A gray value is copied into B, G and R alike.
                    pixels[o + 1] = source == 1 ? row[p] : row[p + 1];
                    pixels[o + 2] = source == 1 ? row[p] : row[p + 2];
                    // Only Bgra keeps its own alpha. Every other format is made fully opaque.
                    pixels[o + 3] = format == (int)ImageFormat.Bgra ? row[p + 3] : (byte)255;
                }
            }
            return new RenderedPage(pixels, w, h);
        }
        finally
        {
            if (bitmap != IntPtr.Zero) Pdfium.FPDFBitmap_Destroy(bitmap);
            // The matrix is restored even when decoding fails part way, so the page looks as it
            // did before the call.
            Pdfium.FPDFPageObj_SetMatrix(obj, ref original);
        }
    }

    /// <summary>Identifies a picture for duplicate counting: size plus the SHA-256 of its pixels.</summary>
    public static string PictureFingerprint(RenderedPage image)
        => $"{image.Width}x{image.Height}:{Convert.ToHexString(SHA256.HashData(image.Pixels), 0, AnnotStrikeout)}";
    #endregion

    #region redact

    /// <summary>What a redaction removed on one page.</summary>
    public sealed record RedactionReport(int Page, int RemovedText, int Trimmed, int Images, int Other, int Annots, int Unclean);

    /// <summary>Irreversibly removes everything on a page inside the given areas.</summary>
    /// <remarks>
    /// <para>
    /// Text inside an area is deleted, not hidden, so the file no longer contains it. Text that
    /// cannot be removed cleanly is counted as <c>Unclean</c>.
    /// </para>
    /// <para>
    /// Images and shapes inside an area are deleted outright. Annotations and form widgets are
    /// removed when they overlap an area, so a widget left behind cannot reproduce a removed
    /// field value.
    /// </para>
    /// </remarks>
    public RedactionReport Redact(int page, IReadOnlyList<RectD> areas, Rgba? fill = null)
        => WithFontFallback(() => RedactCore(page, areas, fill, true), () => RedactCore(page, areas, fill, false));

    private RedactionReport RedactCore(int page, IReadOnlyList<RectD> areas, Rgba? fill, bool ownFonts)
    {
        // With no areas the page is left untouched and an all-zero report is returned.
        if (areas.Count == 0) return new RedactionReport(page, 0, 0, 0, 0, 0, 0);
        int removedText = 0, trimmed = 0, images = 0, removedOther = 0, annots = 0, unclean = 0;
        var color = fill ?? Rgba.Black;

        WithPage(page, p =>
        {
            // The areas come in view space (y down); the bounds below are in page space.
            var toPage = ViewToPage(p);
            areas = areas.Select(a => toPage.MapBounds(a.X, a.Y, a.Right, a.Bottom)).ToList();
            // Annotations and widgets first; removing one can change what is under it.
            var annotCount = FPDFPage_GetAnnotCount(p);
            // Annotations are visited from the last to the first, so removing one at index i does
            // not shift the ones still to be visited.
            for (var i = annotCount - 1; i >= 0; i--)
            {
                nint annot = FPDFPage_GetAnnot(p, i);
                if (annot == IntPtr.Zero) continue;
                try
                {
                    // An annotation counts as hit when its rectangle intersects any of the areas.
                    // A failed rectangle read means it is not removed.
                    bool hit = FPDFAnnot_GetRect(annot, out RectF r) != 0
                               && areas.Any(a => new Box(r.Left, r.Bottom, r.Right, r.Top).Intersects(new Box(a.Left, a.Top, a.Right, a.Bottom)));
                    if (hit && FPDFPage_RemoveAnnot(p, i) != 0) annots++;
                }
                finally { FPDFPage_CloseAnnot(annot); }
            }

            // Shots takes the bounds of every object once, before any changes are made. Entry i
            // describes the object that FPDFPage_GetObject(p, i) returns.
            var shots = Shots(p);
            var count = shots.Count;

            for (var i = count - 1; i >= 0; i--)
            {
                var s = shots[i];
                // Objects whose bounds could not be measured are never removed.
                if (!s.HasBounds) continue;
                var b = new Box(s.Left, s.Bottom, s.Right, s.Top);
                bool overlap = areas.Any(a => b.Intersects(new Box(a.Left, a.Top, a.Right, a.Bottom)));
                if (!overlap) continue;

                nint obj = FPDFPage_GetObject(p, i);
                switch (s.Type)
                {
                    case PdfObjectKind.Text:
                    {
                        // Text is handed to RemoveInside, which reports separately whether
                        // anything was removed and whether it was removed cleanly, so one object
                        // can raise both counters.
                        var ok = RemoveInside(p, obj, clean: out bool clean);
                        if (ok) removedText++;
                        if (!clean) unclean++;
                        break;
                    }
                    case PdfObjectKind.Image:
                        // Images and all other object types are queued through Discard rather than
                        // deleted here.
                        Remove(p, obj); images++; break;
                    default:
                        Remove(p, obj); removedOther++; break;
                }
            }

            // Something that was shown under other content would show again.
            if (ownFonts) CleanUp(p, areas, color);
        }, generate: true);

        return new RedactionReport(page, removedText, trimmed, images, removedOther, annots, unclean);
    }

    /// <summary>
    /// Queues the object for removal. The page argument is not used, and the actual deletion
    /// happens when the queue is applied.
    /// </summary>
    private void Remove(nint page, nint obj) => Discard(obj);

    // True when the rendered image has visible pixels inside any of the regions, and also
    // when that cannot be told.
    private bool ShowsUnder(nint page, nint image, PdfDocument.Box bounds, PdfDocument.Box[] regions)
    {
        var bitmap = FPDFImageObj_GetRenderedBitmap(_doc, page, image);
        // Every case where the pixels cannot be inspected (no bitmap, a format other than BGRA,
        // zero sizes or a null buffer) counts as showing.
        if (bitmap == IntPtr.Zero) return true;
        try
        {
            if (FPDFBitmap_GetFormat(bitmap) != (int)WindowsPdf.Core.Native.ImageFormat.Bgra) return true;
            var w = FPDFBitmap_GetWidth(bitmap);
            var h = FPDFBitmap_GetHeight(bitmap);
            var stride = FPDFBitmap_GetStride(bitmap);
            var buffer = FPDFBitmap_GetBuffer(bitmap);
            var bw = bounds.Right - bounds.Left;
            var bh = bounds.Top - bounds.Bottom;
            if (w <= 0 || h <= 0 || buffer == IntPtr.Zero || bw <= 0 || bh <= 0) return true;

            unsafe
            {
                var p = (byte*)buffer;
                foreach (var region in regions)
                {
                    // Page coordinates are mapped proportionally onto the rendered bitmap, padded
                    // by one pixel on each side and clamped to the bitmap. For example, bounds
                    // from 100 to 300 with w=400 map a region left edge of 150 to floor(100)-1=99.
                    var x0 = Math.Clamp((int)Math.Floor((region.Left - bounds.Left) / bw * w) - 1, 0, w);
                    var x1 = Math.Clamp((int)Math.Ceiling((region.Right - bounds.Left) / bw * w) + 1, 0, w);
                    // Bitmap rows run from the top down while page y runs upward, so y is measured
                    // down from bounds.Top.
                    var y0 = Math.Clamp((int)Math.Floor((bounds.Top - region.Top) / bh * h) - 1, 0, h);
                    var y1 = Math.Clamp((int)Math.Ceiling((bounds.Top - region.Bottom) / bh * h) + 1, 0, h);
                    for (var y = y0; y < y1; y++)
                    {
                        // The pointer starts at the alpha byte, offset 3, of the first pixel in
                        // the row, and it advances 4 bytes per pixel.
                        var a = p + (long)y * stride + x0 * 4 + 3;
                        for (var x = x0; x < x1; x++, a += 4)
                            if (*a >= 8) return true;
                    }
                }
            }
            return false;
        }
        finally { Pdfium.FPDFBitmap_Destroy(bitmap); }
    }

    // A copy of the image with the redaction colour painted over the regions, placed where the
    // original was; zero when that copy cannot be made.
    private nint BlackOutImage(nint image, PdfDocument.Box[] regions, Rgba color)
    {
        // The inverse of the placement matrix maps page points back into the image's unit square.
        // A matrix that cannot be inverted gives zero.
        if (Pdfium.FPDFPageObj_GetMatrix(image, out FS_MATRIX source) == 0) return IntPtr.Zero;
        var m = new Affine(source.a, source.b, source.c, source.d, source.e, source.f);
        Affine invert;
        try { invert = m.Invert(); }
        catch (InvalidOperationException) { return IntPtr.Zero; }

        // This reads the stored bitmap, not a rendered one, so the copy keeps the image's own
        // resolution.
        var bitmap = FPDFImageObj_GetBitmap(image);
        if (bitmap == IntPtr.Zero) return IntPtr.Zero;
        try
        {
            var iw = FPDFBitmap_GetWidth(bitmap);
            var ih = FPDFBitmap_GetHeight(bitmap);
            var stride = FPDFBitmap_GetStride(bitmap);
            var format = FPDFBitmap_GetFormat(bitmap);
            nint buffer = FPDFBitmap_GetBuffer(bitmap);
            var channels = format switch
            {
                (int)ImageFormat.Gray => 1,
                (int)ImageFormat.Bgr => 3,
                (int)ImageFormat.Bgrx or (int)ImageFormat.Bgra => 4,
                _ => 0,
            };
            // Formats other than Gray, Bgr, Bgrx and Bgra leave channels at 0 and give up, as do
            // images over 120 million pixels.
            if (iw <= 0 || ih <= 0 || channels == 0 || buffer == IntPtr.Zero || (long)iw * ih > 120_000_000L) return IntPtr.Zero;

            // The whole buffer, including any stride padding, is copied once. It is then repacked
            // into tight BGRA rows of iw×4 bytes.
            var raw = new byte[stride * ih];
            Marshal.Copy(buffer, raw, 0, raw.Length);
            var shown = new byte[iw * ih * 4];
            for (var y = 0; y < ih; y++)
            {
                int read = y * stride, write = y * iw * 4;
                for (var x = 0; x < iw; x++)
                {
                    if (channels == 1) { byte v = raw[read + x]; shown[write] = v; shown[write + 1] = v; shown[write + 2] = v; shown[write + 3] = 255; }
                    else
                    {
                        var i = read + x * channels;
                        shown[write] = raw[i]; shown[write + 1] = raw[i + 1]; shown[write + 2] = raw[i + 2];
                        // Bgrx and Bgr have no alpha, so they are made opaque. Only Bgra keeps its
                        // own alpha.
                        shown[write + 3] = format == (int)ImageFormat.Bgra ? raw[i + 3] : (byte)255;
                    }
                    write += 4;
                }
            }

            // Each covering quad, in shown-image pixels.
            foreach (var region in regions)
            {
                // All four corners are transformed, because under a rotated or skewed matrix any
                // of them can give the minimum or the maximum.
                var quad = new[] { invert.Apply(region.Left, region.Bottom), invert.Apply(region.Right, region.Bottom), invert.Apply(region.Left, region.Top), invert.Apply(region.Right, region.Top) };
                // Unit-square coordinates are scaled to pixels and padded by one pixel. For
                // example, with matrix a=200 and e=50, a page x of 100 becomes 0.25, which with
                // iw=400 gives 100 and then 99.
                int x0 = (int)Math.Floor(quad.Min(q => q.X) * iw) - 1, x1 = (int)Math.Ceiling(quad.Max(q => q.X) * iw) + 1;
                // Image row 0 is the top of the unit square, so y is flipped with 1 - y.
                int y0 = (int)Math.Floor((1 - quad.Max(q => q.Y)) * ih) - 1, y1 = (int)Math.Ceiling((1 - quad.Min(q => q.Y)) * ih) + 1;
                x0 = Math.Clamp(x0, 0, iw); x1 = Math.Clamp(x1, 0, iw);
                y0 = Math.Clamp(y0, 0, ih); y1 = Math.Clamp(y1, 0, ih);
                for (var y = y0; y < y1; y++)
                    for (var x = x0; x < x1; x++)
                    {
                        var i = (y * iw + x) * 4;
                        // Covered pixels are written as the fill colour in B, G, R order with full
                        // alpha, so nothing under them shows through.
                        shown[i] = color.B; shown[i + 1] = color.G; shown[i + 2] = color.R; shown[i + 3] = 255;
                    }
            }

            // The array is pinned because FPDFBitmap_CreateEx wraps the managed memory instead of
            // allocating its own. It stays pinned until the bitmap has been handed to the image
            // object.
            var pinned = GCHandle.Alloc(shown, GCHandleType.Pinned);
            try
            {
                nint overlay = Pdfium.FPDFBitmap_CreateEx(iw, ih, (int)ImageFormat.Bgra, pinned.AddrOfPinnedObject(), iw * 4);
                nint obj = Pdfium.FPDFPageObj_NewImageObj(_doc);
                // The overlay bitmap handle is destroyed in every case. A zero is returned if
                // either the bitmap or the image object could not be made.
                bool ok = overlay != IntPtr.Zero && obj != IntPtr.Zero && Pdfium.FPDFImageObj_SetBitmap(IntPtr.Zero, 0, obj, overlay) != 0;
                if (overlay != IntPtr.Zero) Pdfium.FPDFBitmap_Destroy(overlay);
                if (!ok) return IntPtr.Zero;
                // The copy is given the original's matrix, so it covers exactly the same place on
                // the page.
                Pdfium.FPDFPageObj_SetMatrix(obj, ref source);
                return obj;
            }
            finally { pinned.Free(); }
        }
        finally { Pdfium.FPDFBitmap_Destroy(bitmap); }
    }
    #endregion

    #region reconstruct

    /// <summary>Rasterises a page and replaces its content with the picture.</summary>
    /// <remarks>
    /// The whole visible page becomes one image, so anything drawn under text, behind an image,
    /// or invisibly in the content stream is discarded. The page keeps its size.
    /// </remarks>
    public void FlattenPageToImage(int page, int dpi = 200)
    {
        // The size is read before rendering so that the replacement page gets the same dimensions.
        var size = GetPageSize(page);
        // The dpi is clamped to 72..400 and turned into a scale. The default of 200 gives about
        // 2.78, so a page 612 points wide renders about 1700 pixels wide.
        var image = Render(page, Math.Clamp(dpi, 72, 400) / 72.0);
        // Opaque throughout, so the empty parts of the page are white and not a second layer.
        for (var i = 3; i < image.Pixels.Length; i += 4) image.Pixels[i] = 255;

        // The new page is inserted after the original, so the original's index stays valid for the
        // delete that follows. Once the original is gone, the new page takes its index.
        InsertBlankPage(page + 1, size.Width, size.Height);
        // The picture is stretched over the full page rectangle, from (0,0) to the page width and
        // height.
        AddImage(page + 1, image.Pixels, image.Width, image.Height, new RectD(0, 0, size.Width, size.Height));
        lock (Pdfium.Sync) { Pdfium.FPDFPage_Delete(_doc, page); IsModified = true; }
    }
    #endregion

    #region rewrite

    /// <summary>Text objects in the areas, ordered along the page.</summary>
    /// <remarks>
    /// The indices shift as objects are deleted, so removing by <c>Index</c> one after another
    /// removes the wrong objects.
    /// </remarks>
    public List<PdfObjectInfo> TextObjectsIn(int page, IReadOnlyList<RectD> areas)
        => ListTextObjects(page, 3000).Where(o => areas.Any(a =>
               o.Bounds.X >= a.Left && o.Bounds.Right <= a.Right && o.Bounds.Y >= a.Top && o.Bounds.Bottom <= a.Bottom)).ToList();

    /// <summary>Changes a text object's font, size and colour. Returns the object's new index.</summary>
    /// <remarks>
    /// Only the given properties change; omitted ones keep their value. Changing a font can
    /// renumber objects, so other objects' indices should be re-read afterwards.
    /// </remarks>
    public int RestyleText(int page, int index, string? font = null, float? size = null, Rgba? color = null)
    {
        // _renumbered is cleared before the call, so any index mapping left over from an earlier
        // restyle is never used.
        _renumbered = null;
        // A true result from RestyleObject is taken to mean the object now sits last on the page,
        // so its index is the object count minus one.
        if (WithPage(page, p => RestyleObject(p, index, font, size, color), generate: true))
            return CountObjects(page) - 1;
        var afterwards = _renumbered;
        // Otherwise a mapping set during the restyle gives the new index. Without one, the index
        // is unchanged.
        var result = afterwards?.Invoke(index) ?? index;
        _renumbered = null;
        return result;
    }
    #endregion

    #region draw

    /// <summary>Rasterises one font's glyphs for a picker preview; <c>null</c> when nothing can be drawn.</summary>
    public static RenderedPage? RenderFontPreview(string fontName, string sample, int pixelHeight = 30, int maxPixelWidth = 360)
    {
        Pdfium.EnsureInitialized();
        if (string.IsNullOrWhiteSpace(sample)) return null;
        lock (Pdfium.Sync)
        {
            nint source = Pdfium.FPDF_CreateNewDocument();
            nint buffer = IntPtr.Zero, fontHandle = IntPtr.Zero, page = IntPtr.Zero;
            try
            {
                // The preview page is 520 by 24 points, and only its left part is rendered, into a
                // bitmap whose width depends on the text.
                page = Pdfium.FPDFPage_New(source, 0, 520, 24);
                if (page == IntPtr.Zero) return null;
                // Embed the face itself, so a font name is shown as that font even when its
                // name is not one PDFium knows.
                nint text = IntPtr.Zero;
                // A font file found on disk is loaded into unmanaged memory and embedded. That
                // memory is freed only after the document has been closed.
                var path = FontLibrary.Resolve(fontName);
                if (path != null && File.Exists(path))
                {
                    var data = File.ReadAllBytes(path);
                    buffer = Marshal.AllocHGlobal(data.Length);
                    Marshal.Copy(data, 0, buffer, data.Length);
                    fontHandle = Pdfium.FPDFText_LoadFont(source, buffer, (uint)data.Length,
                        2 /* TrueType */, 1);
                    if (fontHandle != IntPtr.Zero) text = Pdfium.FPDFPageObj_CreateTextObj(source, fontHandle, 15f);
                }
                // When a path was resolved but its face could not be used, Helvetica is tried. The
                // bare font name is tried only when no path was found.
                if (text == IntPtr.Zero) text = Pdfium.FPDFPageObj_NewTextObj(source, path == null ? fontName : "Helvetica", 15f);
                if (text == IntPtr.Zero) text = Pdfium.FPDFPageObj_NewTextObj(source, "Helvetica", 15f);
                if (text == IntPtr.Zero) return null;
                Pdfium.FPDFText_SetText(text, sample);
                // Start at the glyphs' own left edge, not at the left edge of their advance
                // box: a left side bearing or a negative origin would otherwise leave the
                // first letter clipped.
                var origin = 0d;
                // This is a rough width used when the bounds cannot be measured: half the 15-point
                // size per character, so 10 characters give 75 points.
                var width = sample.Length * 15f * 0.5;
                if (Pdfium.FPDFPageObj_GetBounds(text, out var bl, out _, out var br, out _) != 0 && br - bl > 1f)
                {
                    origin = bl;
                    width = br - bl;
                }
                // The 7pt offset leaves room below the baseline for descenders within the band.
                var place = new FS_MATRIX { a = 1, d = 1, e = (float)(4 - origin), f = 7 };
                Pdfium.FPDFPageObj_SetMatrix(text, ref place);
                Pdfium.FPDFPageObj_SetFillColor(text, 31, 35, 40, 255);
                Pdfium.FPDFPage_InsertObject(page, text);
                Pdfium.FPDFPage_GenerateContent(page);
                // The 24-point page height is mapped onto pixelHeight. With the default of 30 the
                // scale is 1.25.
                var scale = pixelHeight / 24.0;
                // The width gets 10 points of margin and is clamped to 24..maxPixelWidth. For
                // example, a width of 75 gives ceil(85 × 1.25) = 107 pixels.
                var pw = Math.Clamp((int)Math.Ceiling((width + 10) * scale), 24, maxPixelWidth);
                var ph = pixelHeight;
                var pixels = new byte[pw * ph * 4];
                var pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
                try
                {
                    nint bitmap = Pdfium.FPDFBitmap_CreateEx(pw, ph, (int)ImageFormat.Bgra, pin.AddrOfPinnedObject(), pw * 4);
                    if (bitmap == IntPtr.Zero) return null;
                    // The bitmap is filled with opaque white so that the glyphs are drawn on a
                    // solid background.
                    Pdfium.FPDFBitmap_FillRect(bitmap, 0, 0, pw, ph, Pdfium.CreateCULong(0xFFFFFFFFL));
                    // The page is rendered at its full scaled width into the narrower bitmap,
                    // which keeps points and pixels at the same ratio and crops the unused right
                    // part.
                    Pdfium.FPDF_RenderPageBitmap(bitmap, page, 0, 0, (int)Math.Round(520 * scale), ph, 0, 0);
                    Pdfium.FPDFBitmap_Destroy(bitmap);
                }
                finally { pin.Free(); }
                return new RenderedPage(pixels, pw, ph);
            }
            finally
            {
                // Teardown runs in order: page, font, document, and the font bytes last.
                if (page != IntPtr.Zero) Pdfium.FPDF_ClosePage(page);
                if (fontHandle != IntPtr.Zero) Pdfium.FPDFFont_Close(fontHandle);
                Pdfium.FPDF_CloseDocument(source);
                if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
            }
        }
    }
    #endregion

    #region content-fidelity

    private void Expect(IntPtr obj, string text)
    {
        // Expectations are recorded only while an _expect map is active. Otherwise the call does
        // nothing.
        if (_expect != null) _expect[obj] = text;
    }

    /// <summary>
    /// Text is compared with every whitespace character removed, so differences in spacing or line
    /// breaks do not count as a mismatch.
    /// </summary>
    private static string Squash(string? text) => string.Concat(FontGlyphs.Plain(text ?? "").Where(c => !char.IsWhiteSpace(c)));

    // Reads the saved copy back and compares each expected text, whitespace aside.
    private static bool ReadsBack(PdfDocument saved, int page, List<(int Index, string Text)> expect, IReadOnlyCollection<int> gone)
    {
        foreach (var (index, original) in expect)
        {
            // A removed object shifts every index after it ahead of the now empty slot.
            var lower = index - gone.Count(g => g < index);
            // A missing object has null text, which compares as empty. It only matches an original
            // that is itself empty after squashing.
            if (Squash(saved.GetObject(page, lower)?.Text) != Squash(original)) return false;
        }
        return true;
    }
    #endregion

    #region font-fallback

    // Tries the first way; when its fonts cannot be used, runs the second once, flagged as a retry.
    private T WithFontFallback<T>(Func<T> ownFont, Func<T> otherFont)
    {
        // Only FontUnusableException moves on to the second attempt. Any other exception from the
        // first attempt propagates.
        try { return ownFont(); }
        catch (FontUnusableException) { }
        // _fontRetry stays set only while the second attempt runs, and it is reset even if that
        // attempt throws.
        _fontRetry = true;
        try { return otherFont(); }
        finally { _fontRetry = false; }
    }

    /// <summary>How the last rewrite on this page was carried out; empty when nothing was rewritten.</summary>
    internal string LastRewrite { get; private set; } = "";

    /// <summary>Why the first attempt was abandoned; empty when it was not.</summary>
    internal string LastRewriteReason { get; private set; } = "";
    #endregion

    #region queue

    // Keyed by where PDFium put the object, which is the only thing that stays put.
    private void Discard(IntPtr obj) => (_pending ?? throw new InvalidOperationException()).Add(new Pending(obj, true, Affine.Identity, null, IntPtr.Zero));
    /// <summary>
    /// The entry is a removal that also carries a replacement object, which is kept when entries
    /// are merged.
    /// </summary>
    private void Substitute(IntPtr obj, IntPtr replacement) =>
        (_pending ?? throw new InvalidOperationException()).Add(new Pending(obj, true, Affine.Identity, null, replacement));
    /// <summary>
    /// Each queue method throws InvalidOperationException when no pending list is open.
    /// </summary>
    private void Reshape(IntPtr obj, Affine transform, Rgba? fill = null) => (_pending ?? throw new InvalidOperationException()).Add(new Pending(obj, false, transform, fill, IntPtr.Zero));

    // One entry per object, in order. A removal wins over reshaping; later reshapes compose.
    private static List<Pending> Merge(List<Pending> pending)
    {
        var byHandle = new Dictionary<IntPtr, Pending>();
        var order = new List<IntPtr>();
        foreach (var p in pending)
        {
            // The first entry for a handle fixes that handle's place in the output order. Later
            // entries only change its contents.
            if (!byHandle.TryGetValue(p.Handle, out var exists)) { order.Add(p.Handle); byHandle[p.Handle] = p; continue; }
            // Once a handle is marked for removal it stays removed. A later non-zero replacement
            // takes the place of an earlier one.
            if (exists.Remove || p.Remove) byHandle[p.Handle] = exists with { Remove = true, ReplaceWith = p.ReplaceWith != IntPtr.Zero ? p.ReplaceWith : exists.ReplaceWith };
            else byHandle[p.Handle] = exists with { Transform = exists.Transform.Then(p.Transform), Fill = p.Fill ?? exists.Fill };
        }
        // For example, the entries reshape A, remove B, reshape A again give two entries: A with
        // both transforms composed, then B removed.
        return order.Select(h => byHandle[h]).ToList();
    }

    // Carries out one pending entry on the live page: removes the object, or transforms and
    // recolours it.
    private static void ApplyDirect(nint page, nint obj, bool remove, Affine t, Rgba? fill)
    {
        if (remove)
        {
            // A failed removal throws before Destroy is called, so an object still owned by the
            // page is never freed.
            if (Pdfium.FPDFPage_RemoveObject(page, obj) == 0) throw new PdfException("Could not remove the object.", false);
            Pdfium.FPDFPageObj_Destroy(obj);
            return;
        }
        // The identity transform is skipped, so an entry that only recolours leaves the geometry
        // untouched.
        if (t != Affine.Identity) Pdfium.FPDFPageObj_Transform(obj, t.A, t.B, t.C, t.D, t.E, t.F);
        if (fill is { } c) Pdfium.FPDFPageObj_SetFillColor(obj, c.R, c.G, c.B, c.A);
    }
    #endregion

    #region rewrite

    private static List<ObjShot> Shots(nint page)
    {
        var count = Pdfium.FPDFPage_CountObjects(page);
        var shots = new List<ObjShot>(count);
        for (var i = 0; i < count; i++)
        {
            nint obj = Pdfium.FPDFPage_GetObject(page, i);
            var type = Pdfium.FPDFPageObj_GetType(obj);
            // An object whose bounds cannot be read is recorded with zero bounds, but it still
            // keeps its slot, so list indices keep matching object indices.
            bool measured = Pdfium.FPDFPageObj_GetBounds(obj, out var l, out var b, out var r, out var t) != 0;
            bool placed = Pdfium.FPDFPageObj_GetMatrix(obj, out FS_MATRIX m) != 0;
            shots.Add(measured
                ? new ObjShot(type, l, b, r, t, placed, m.e, m.f)
                : new ObjShot(type, 0, 0, 0, 0, placed, m.e, m.f));
        }
        return shots;
    }

    /// <summary>
    /// Takes the snapshot through WithPage, which supplies the page handle for the given index.
    /// </summary>
    private List<ObjShot> Shots(int page) => WithPage(page, p => Shots(p));
    #endregion
}
