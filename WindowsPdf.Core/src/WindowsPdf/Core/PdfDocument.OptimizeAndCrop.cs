/*
 * Shrinks a PDF by re-encoding its pictures as JPEG, and rolls back any page whose rendering no
 * longer matches. It also crops and resizes pages, groups a page's text objects into lines and
 * paragraphs for editing, and lists a page's pictures. Optimize snapshots the file as bytes,
 * re-encodes pictures used only once through ReducedJpeg, re-renders the changed pages, and then
 * compacts and reloads the result. The text path runs in a fixed order: CollectRuns, then
 * MapCharacters, then GroupParagraphs (which uses TypicalWordGap), then Compose. Almost all page
 * access goes through WithPage, which hands each callback a live PDFium page handle.
 */
using System.Buffers.Binary;
using System.Collections;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.AcroForms;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using WindowsPdf.Core.Native;
using static WindowsPdf.Core.Native.Pdfium;

namespace WindowsPdf.Core;

/// <summary>A PDF document with display and annotation-editing abilities.</summary>
public sealed partial class PdfDocument : IDisposable
{
    /// <summary>
    /// Returns JPEG bytes for a picture object, or null when nothing is gained or its bitmap cannot
    /// be read. The bitmap taken from PDFium is always destroyed in the finally block, on every
    /// path that reaches the try.
    /// </summary>
    private static unsafe byte[]? ReducedJpeg(nint image, ImageMetadata meta, bool alreadyJpeg, OptimizeOptions o)
    {
        double res = Math.Max(meta.HorizontalDpi, meta.VerticalDpi);
        // Scales down only when the larger of the two resolutions is more than 10% over the limit.
        // For example, with a 150 limit a 300 dpi picture gets factor 0.5, while a 160 dpi picture
        // keeps factor 1.
        double factor = res > o.MaxDpi * 1.1 ? o.MaxDpi / res : 1.0;
        // A picture that is already JPEG and needs no downscaling would only lose quality by being
        // encoded again, so it is left alone.
        if (factor >= 1 && alreadyJpeg) return null;
        nint bitmap = FPDFImageObj_GetBitmap(image);
        if (bitmap == 0) return null;
        try
        {
            int w = FPDFBitmap_GetWidth(bitmap), h = FPDFBitmap_GetHeight(bitmap);
            int stride = FPDFBitmap_GetStride(bitmap), format = FPDFBitmap_GetFormat(bitmap);
            nint buffer = FPDFBitmap_GetBuffer(bitmap);
            // Maps the PDFium bitmap format to bytes per pixel: gray is 1, BGR is 3, and both
            // four-byte layouts are 4. Any other format yields 0 and is rejected on the next line.
            int bpp = format switch { 1 => 1, 2 => 3, 3 or 4 => 4, _ => 0 };
            // Pictures larger than 120 million pixels are skipped, which keeps the raw copy and
            // the Skia bitmap to a bounded size.
            if (w <= 0 || h <= 0 || bpp == 0 || buffer == 0 || (long)w * h > 120_000_000) return null;
            byte[] raw = new byte[stride * h];
            Marshal.Copy(buffer, raw, 0, raw.Length);
            bool gray = bpp == 1;
            using SkiaSharp.SKBitmap source = new(new SkiaSharp.SKImageInfo(w, h, gray ? SkiaSharp.SKColorType.Gray8 : SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Opaque));
            byte* px = (byte*)source.GetPixels();
            // Skia's row length can differ from PDFium's stride, so each row is copied on its own,
            // offset by its own stride.
            int sourceRow = source.RowBytes;
            for (int y = 0; y < h; y++)
            {
                int sourceOffset = y * stride;
                byte* destination = px + (long)y * sourceRow;
                if (gray) for (int x = 0; x < w; x++) destination[x] = raw[sourceOffset + x];
                else for (int x = 0; x < w; x++, destination += 4)
                {
                    // For both three- and four-byte sources only the first three bytes are read,
                    // in blue, green, red order.
                    int at = sourceOffset + x * bpp; // BGRA
                    destination[0] = raw[at];
                    destination[1] = raw[at + 1];
                    destination[2] = raw[at + 2];
                    // Alpha is forced to opaque because the target bitmap is declared Opaque, so
                    // any source alpha is dropped.
                    destination[3] = 255;
                }
            }
            // New dimensions are rounded and never fall below one pixel. For example, a 2000 by
            // 1000 bitmap at factor 0.5 becomes 1000 by 500.
            int nw = Math.Max(1, (int)Math.Round(w * factor)), nh = Math.Max(1, (int)Math.Round(h * factor));
            using SkiaSharp.SKBitmap target = factor < 1 ? source.Resize(new SkiaSharp.SKImageInfo(nw, nh, source.ColorType, SkiaSharp.SKAlphaType.Opaque), SkiaSharp.SKFilterQuality.High)! : null!;
            using SkiaSharp.SKImage image2 = SkiaSharp.SKImage.FromBitmap(target ?? (SkiaSharp.SKBitmap)source);
            using SkiaSharp.SKData encoded = image2.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, Math.Clamp(o.JpegQuality, WidgetSubtype, 95))!;
            // A failed encode gives null, which the caller treats as a picture it cannot change.
            return encoded?.ToArray();
        }
        finally { Pdfium.FPDFBitmap_Destroy(bitmap); }
    }

    /// <summary>Creates an independent copy of this file, including unsaved annotation edits.</summary>
    public PdfDocument Clone() => FromBytes(ToBytes(), _password);

    /// <summary>Rebuilds the file to strip unused objects and recompresses pictures whose change leaves the page looking the same.</summary>
    public OptimizeResult Optimize(OptimizeOptions? options = null)
    {
        // These defaults apply when the caller passes no options.
        OptimizeOptions o = options ?? new OptimizeOptions(150, 75);
        // This snapshot is the rollback point: if any page fails its visual check, the whole file
        // reloads from these bytes.
        byte[] before = ToBytes();
        long originalSize = before.Length;
        int found = 0, reencoded = 0;
        HashSet<int> flattened = [];
        // There are at most two passes. The second pass runs only after a rollback, and it skips
        // the pages that failed in the first.
        for (int pass = 0; pass < 2; pass++)
        {
            found = 0;
            reencoded = 0;
            List<(int Page, double Scale, RenderedPage Raster, List<RectD> Touched)> rasterized = [];
            Dictionary<string, int> uses = [];
            // Every picture is counted by its PDF object number: one drawn in several
            // places must keep a form that is valid everywhere at once.
            for (int p = 0; p < PageCount; p++) WithPage(p, page =>
            {
                int objects = FPDFPage_CountObjects(page);
                for (int i = 0; i < objects; i++)
                    if (FPDFPageObj_GetType(FPDFPage_GetObject(page, i)) == FPDF_PAGEOBJ_IMAGE)
                        uses[GetObjectNumber(page, i)] = uses.GetValueOrDefault(GetObjectNumber(page, i)) + 1;
                return 0;
            });
            for (int p = 0; p < PageCount; p++)
            {
                // Pages without pictures are skipped before any rendering is done.
                if (!WithPage(p, page =>
                {
                    int n = FPDFPage_CountObjects(page);
                    for (int i = 0; i < n; i++) if (FPDFPageObj_GetType(FPDFPage_GetObject(page, i)) == FPDF_PAGEOBJ_IMAGE) return true;
                    return false;
                })) continue;
                int changedHere = 0;
                bool skip = flattened.Contains(p);
                SizeD size = GetPageSize(p);
                // Renders at most 700 pixels on the longer side. For example, a 1400-point page
                // gets scale 0.5, while a 600-point page stays at 1.
                double vectorScale = Math.Min(1, 700.0 / Math.Max(1, Math.Max(size.Width, size.Height)));
                // A baseline rendering is made only in the first pass, so changes made in the
                // second pass are not compared again.
                RenderedPage? original = pass == 0 ? Render(p, vectorScale, annotations: false, forms: false) : null;
                List<RectD> touched = [];
                WithPage(p, page =>
                {
                    // Maps page coordinates into view coordinates, so the touched rectangles share
                    // the space of the rendering.
                    Affine toView = ViewToPage(page).Invert();
                    int n = FPDFPage_CountObjects(page);
                    for (int i = 0; i < n; i++)
                    {
                        nint obj = FPDFPage_GetObject(page, i);
                        if (FPDFPageObj_GetType(obj) != FPDF_PAGEOBJ_IMAGE) continue;
                        found++;
                        // A shared picture cannot be changed for one of its uses alone.
                        if (skip || uses.GetValueOrDefault(GetObjectNumber(page, i)) != 1) continue;
                        ImageMetadata meta = GetImageMetadata(obj);
                        // DCTDecode and JPXDecode are the JPEG and JPEG 2000 filters; such
                        // pictures are only re-encoded when they also need downscaling.
                        bool already = ImageFilters(obj).Any(f => f == "DCTDecode" || f == "JPXDecode");
                        byte[]? jpeg = ReducedJpeg(obj, meta, already, o);
                        // The new JPEG replaces the image data inside the object itself. If
                        // loading fails, the picture is neither counted nor recorded.
                        if (jpeg == null || FPDFImageObj_LoadJpegFileInline(IntPtr.Zero, 0, obj, jpeg) == 0) continue;
                        changedHere++;
                        if (FPDFPageObj_GetBounds(obj, out float l, out float b, out float r, out float t) != 0)
                            touched.Add(toView.MapBounds(l, b, r, t));
                    }
                    // The new image streams reach the file only through regenerated page content.
                    if (changedHere > 0) { TouchOwnObjects(page); FPDFPage_GenerateContent(page); }
                    return 0;
                });
                reencoded += changedHere;
                // Only pages that have both a change and a baseline rendering are queued for
                // comparison.
                if (changedHere > 0 && original != null) rasterized.Add((p, vectorScale, original, touched));
            }
            // Each queued page is rendered again at its baseline scale and compared with the
            // baseline, together with the areas whose pictures changed.
            List<int> mismatches = rasterized.Where(item => PageGuard.Damaged(item.Raster, Render(item.Page, item.Scale, annotations: false, forms: false), item.Touched, item.Scale))
                .Select(item => item.Page).ToList();
            if (mismatches.Count > 0)
            {
                // The entire file reverts, including pages that passed. The next pass then redoes
                // those pages while leaving the failed ones untouched.
                Reload(before);
                flattened.UnionWith(mismatches);
                continue;
            }
            byte[] rebuilt = ToBytes();
            // Removes unused objects from the rebuilt bytes, using the same password.
            byte[] compacted = PdfCompactor.Compact(rebuilt, _password);
            // When compaction saves nothing and no picture changed, the document is left as it is
            // and is not marked modified.
            if (compacted.Length >= rebuilt.Length && reencoded <= 0) break;
            byte[] result = compacted.Length >= rebuilt.Length ? rebuilt : compacted;
            // If the compacted bytes cannot be reopened, the uncompacted rebuild is loaded
            // instead.
            try { Reload(result); } catch (PdfException) { Reload(rebuilt); }
            IsModified = true;
            break;
        }
        // The final size is measured on the document as it ends up, whether or not anything
        // changed.
        return new OptimizeResult(originalSize, ToBytes().Length, found, reencoded);
    }

    /// <summary>
    /// Chooses the page's visible rectangle in page space: the crop box if it is wider and taller
    /// than one point, then the media box under the same test, and finally a rectangle from the
    /// origin sized to the page.
    /// </summary>
    private static (float Left, float Bottom, float Right, float Top) VisibleBox(nint page)
    {
        if (FPDFPage_GetCropBox(page, out float left, out float bottom, out float right, out float top) != 0
            && right - left > 1 && top - bottom > 1) return (left, bottom, right, top);
        if (FPDFPage_GetMediaBox(page, out left, out bottom, out right, out top) != 0 && right - left > 1 && top - bottom > 1)
            return (left, bottom, right, top);
        return (0, 0, (float)Pdfium.FPDF_GetPageWidth(page), (float)Pdfium.FPDF_GetPageHeight(page));
    }

    /// <summary>Restricts the visible region of a page to the chosen area, in saved-view points.</summary>
    /// <remarks>Only the boxes change; the content lying outside remains in the file, just not
    /// shown. A copy can still restore it, as with any PDF cropping tool.</remarks>
    public void CropPage(int page, RectD area)
    {
        SizeD size = GetPageSize(page);
        // The requested area is clamped to the page first. For example, an area reaching past the
        // right edge is cut back to the page width.
        double x = Math.Clamp(area.X, 0, size.Width), y = Math.Clamp(area.Y, 0, size.Height);
        double right = Math.Clamp(area.Right, 0, size.Width), bottom = Math.Clamp(area.Bottom, 0, size.Height);
        // An area narrower or shorter than 10 points after clamping is rejected. For example, a 5
        // by 100 area throws.
        if (right - x < 10 || bottom - y < 10) throw new PdfException("The crop area is too small.");
        WithPage(page, current =>
        {
            (float left, _, _, float high) = VisibleBox(current);
            // The offsets are measured from the upper-left corner of the current visible box, so
            // cropping an already cropped page works relative to what is shown.
            FPDFPage_SetCropBox(current, (float)(left + x), (float)(high - bottom), (float)(left + right), (float)(high - y));
        });
        IsModified = true;
    }

    /// <summary>Resizes a page to the given size in points, optionally scaling its existing content to fit.</summary>
    public void ResizePage(int page, double width, double height, bool scaleContent)
    {
        // Accepts sizes from 36 to 14,400 points on each side.
        if (width < 36 || height < 36 || width > 14_400 || height > 14_400) throw new PdfException("The page size is outside the supported range.");
        WithPage(page, current =>
        {
            (float left, float low, float oldRight, float oldTop) = VisibleBox(current);
            // Scale factors compare the new size with the visible box. For example, going from 612
            // to 306 points wide gives sx 0.5. Math.Max guards against dividing by a near-zero
            // box.
            double sx = width / Math.Max(1, oldRight - left), sy = height / Math.Max(1, oldTop - low);
            // Both boxes are set to the same rectangle, anchored at the old lower-left corner, so
            // the new size is also what is shown.
            FPDFPage_SetMediaBox(current, left, low, (float)(left + width), (float)(low + height));
            FPDFPage_SetCropBox(current, left, low, (float)(left + width), (float)(low + height));
            if (!scaleContent) return;
            int n = FPDFPage_CountObjects(current);
            for (int i = n - 1; i >= 0; i--)
            {
                nint obj = FPDFPage_GetObject(current, i);
                int type = FPDFPageObj_GetType(obj);
                // Only text and image objects get the scaling transform; other object types keep
                // their geometry.
                if (type == FPDF_PAGEOBJ_TEXT || type == FPDF_PAGEOBJ_IMAGE)
                    FPDFPageObj_Transform(obj, sx, 0, 0, sy, left - left * sx, low - low * sy);
            }
        }, scaleContent);
        IsModified = true;
    }

    /// <summary>
    /// Sets each run's first and last non-whitespace character index within the page's text, and
    /// gives every run the same text string. Runs that own no characters keep their earlier
    /// indices.
    /// </summary>
    private static void MapCharacters(nint textPage, IEnumerable<Run> runs, Affine toView)
    {
        if (textPage == 0) return;
        Dictionary<nint, Run> byObject = new();
        // Runs are keyed by their PDFium object handle, which is how each text-page character
        // names its owning object.
        foreach (Run run in runs) byObject[run.Handle] = run;
        // At most 300,000 characters are read from a page.
        int count = Math.Min(FPDFText_CountChars(textPage), 300_000);
        if (count <= 0 || byObject.Count == 0) return;
        char[] characters = new char[count];
        for (int i = 0; i < count; i++)
        {
            uint unicode = FPDFText_GetUnicode(textPage, i);
            // Characters outside the basic multilingual plane, and zero, also become the
            // placeholder, so the string stays one char per character index.
            characters[i] = unicode is > 0 and < 0x10000 ? (char)unicode : (char)120; // 'x' for glyphs without Unicode mapping
            if (byObject.TryGetValue(FPDFText_GetTextObject(textPage, i), out Run? owner) && !char.IsWhiteSpace(characters[i]))
            {
                if (owner.FirstChar < 0) owner.FirstChar = i;
                owner.LastChar = i;
            }
        }
        string pageText = new(characters);
        foreach (Run run in byObject.Values) run.PageText = pageText;
        // The glyph pass runs only after the runs and page text are set; the early returns above
        // skip it.
        MapGlyphs(textPage, byObject, toView);
    }

    /// <summary>True when two neighbouring runs are separate words: whitespace lies between their characters, or the gap is wide enough.</summary>
    private static bool SeparateWords(Run before, Run after, double size)
    {
        double gap = after.View.X - before.View.Right;
        // When both runs have character positions at most four apart, the page text between them
        // decides. For example, with size 10, runs with nothing between them split only if the gap
        // exceeds 5.
        if (before.LastChar >= 0 && after.FirstChar > before.LastChar && after.FirstChar - before.LastChar <= 4)
        {
            for (int i = before.LastChar + 1; i < after.FirstChar; i++)
                if (char.IsWhiteSpace(before.PageText[i])) return true;
            return gap > size * 0.5; // a hyphenated break whose soft hyphen is not stored
        }
        // Without usable character positions, a gap over 18% of the size counts as a word break;
        // at size 10 that means over 1.8.
        return gap > size * 0.18;
    }

    /// <summary>
    /// Returns the smallest rectangle containing both; the inputs are assumed to have non-negative
    /// size.
    /// </summary>
    private static RectD Union(RectD a, RectD b)
    {
        double x = Math.Min(a.X, b.X), y = Math.Min(a.Y, b.Y);
        return new RectD(x, y, Math.Max(a.Right, b.Right) - x, Math.Max(a.Bottom, b.Bottom) - y);
    }

    /// <summary>Collects the visible text objects on the page with their formatting.</summary>
    private List<Run> CollectRuns(nint page)
    {
        List<Run> runs = new();
        Affine toView = ViewToPage(page).Invert();
        nint textPage = FPDFText_LoadPage(page);
        try
        {
            int objectCount = FPDFPage_CountObjects(page);
            // Stops collecting after 4000 runs, which bounds the work done on dense pages.
            for (int i = 0; i < objectCount && runs.Count < 4000; i++)
            {
                nint obj = FPDFPage_GetObject(page, i);
                if (FPDFPageObj_GetType(obj) != FPDF_PAGEOBJ_TEXT) continue;
                if (IsHiddenText(obj)) continue;
                // Objects without bounds are skipped, as are blank runs and runs thinner or
                // shorter than half a point on the next lines.
                if (FPDFPageObj_GetBounds(obj, out float l, out float b, out float r, out float t) == 0) continue;
                string text = textPage == 0 ? Messages.Messages.S() : ReadObjectText(obj, textPage);
                if (string.IsNullOrWhiteSpace(text) || r - l < 0.5 || t - b < 0.5) continue;
                FPDFTextObj_GetFontSize(obj, out float fontSize);
                bool hasMatrix = FPDFPageObj_GetMatrix(obj, out Native.FS_MATRIX m) != 0;
                // Without a matrix the run is treated as unscaled and placed at the lower-left of
                // its bounds. Such a run is never marked upright.
                if (!hasMatrix) m = new Native.FS_MATRIX { a = 1, d = 1, e = l, f = b };
                // The effective scale is the square root of the matrix determinant. For example,
                // a=2 and d=2 gives 2, so a 12-point font measures 24.
                double scale = Math.Sqrt(Math.Abs(m.a * m.d - m.b * m.c));
                FPDFPageObj_GetFillColor(obj, out uint red, out uint green, out uint blue, out uint alpha);
                runs.Add(new Run
                {
                    Index = i, Handle = obj, Font = FPDFTextObj_GetFont(obj),
                    View = toView.MapBounds(l, b, r, t), Text = text.Replace('\xA0', ' '),
                    Size = (float)(fontSize * scale), SizeParam = fontSize, Matrix = m,
                    Red = red, Green = green, Blue = blue, Alpha = alpha,
                    Mode = FPDFTextObj_GetTextRenderMode(obj),
                    Upright = hasMatrix && Math.Abs(m.b) < 1e-4 && Math.Abs(m.c) < 1e-4 && m.a > 0 && m.d > 0,
                    OriginX = m.e, OriginY = m.f
                });
            }
            // Characters are mapped once, after every run is known, so all runs share a single
            // page-text string.
            MapCharacters(textPage, runs, toView);
        }
        finally { if (textPage != 0) FPDFText_ClosePage(textPage); }
        return runs;
    }

    /// <summary>Typical spacing between runs on a line; where a distinct cluster of wide gaps exists, the median of that cluster.</summary>
    private static double TypicalWordGap(List<Run> runs)
    {
        List<double> gaps = new();
        List<Run> line = new();
        double lineY = double.NaN;
        void RecordLineGaps()
        {
            line.Sort((a, b) => a.View.X.CompareTo(b.View.X));
            for (int i = 1; i < line.Count; i++)
            {
                double gap = line[i].View.X - line[i - 1].View.Right;
                if (gap > 0) gaps.Add(gap);
            }
            line.Clear();
        }
        // Upright runs are sorted by baseline. A new line begins when the baseline moves more than
        // 0.3 of the run size, and each line's positive gaps are recorded.
        foreach (Run run in runs.Where(r => r.Upright).OrderBy(r => r.OriginY))
        {
            if (line.Count > 0 && run.OriginY - lineY > run.Size * 0.3) RecordLineGaps();
            if (line.Count == 0) lineY = run.OriginY;
            line.Add(run);
        }
        RecordLineGaps();
        // With fewer than 8 gaps there is too little data, and 0 means no typical gap is known.
        if (gaps.Count < 8) return 0;
        double[] ordered = gaps.Order().ToArray();
        double medianSize = runs.Select(r => (double)r.Size).Order().ElementAt(runs.Count / 2), bestScore = 0;
        int split = -1;
        double total = ordered.Sum(), before = 0;
        for (int i = 1; i < ordered.Length; i++)
        {
            before += ordered[i - 1];
            // Between-cluster separation of a two-means split of the sorted gaps.
            double lowMean = before / i, highMean = (total - before) / (ordered.Length - i);
            double score = i * (double)(ordered.Length - i) * (highMean - lowMean) * (highMean - lowMean);
            // Keeps the split that best separates the low and high means. Ties keep the earliest
            // split.
            if (score > bestScore) { bestScore = score; split = i; }
        }
        if (split > 0)
        {
            double low = ordered[..split].Average(), high = ordered[split..].Average();
            // The high cluster counts as word gaps only if it is at least 1.8 times the low mean
            // (or 3% of the median size), at least 15% of the median size, and holds four or more
            // gaps. For example, five gaps of 1 and four of 5 at size 10 return 5.
            if (high >= 1.8 * Math.Max(low, medianSize * 0.03) && high >= medianSize * 0.15 && ordered.Length - split >= 4)
                return ordered[split..][(ordered.Length - split) / 2];
        }
        // Otherwise the median of all gaps is used.
        return ordered[ordered.Length / 2];
    }

    /// <summary>Clusters runs into text lines and merges lines of matching size into paragraphs; title-like lines stand alone.</summary>
    private static List<List<Row>> GroupParagraphs(List<Run> runs)
    {
        List<Row> rows = new();
        double typicalGap = TypicalWordGap(runs);
        // Runs are taken left to right, and each one joins the first existing row that accepts it
        // or else starts a new row.
        foreach (Run run in runs.OrderBy(r => r.View.X).ThenBy(r => r.View.Y))
        {
            Row? target = null;
            foreach (Row row in rows)
            {
                Run last = row.Runs[^1];
                double horizontalGap = run.View.X - row.View.Right;
                double lineScale = Math.Max(run.Size, last.Size);
                bool consistentSize = Math.Min(run.Size, last.Size) >= lineScale * 0.7;
                bool sameLine = run.Upright && last.Upright
                    ? Math.Abs(run.OriginY - last.OriginY) < lineScale * 0.3 // row midpoints differ whenever capital and small letters mix
                    : Math.Abs(run.View.Y + run.View.Height / 2 - (row.View.Y + row.View.Height / 2)) < lineScale * 0.45;
                // Also accepts a run that starts close to the row's right end and stays within the
                // row's vertical band, even when the baselines differ.
                bool newLine = run.Upright && last.Upright && Math.Min(run.Size, last.Size) >= lineScale * 0.4
                    && horizontalGap > -lineScale * 0.3 && horizontalGap < lineScale * 0.4
                    && run.View.Y > row.View.Y - lineScale * 0.45 && run.View.Bottom < row.View.Bottom + lineScale * 0.45;
                if (!(sameLine && consistentSize) && newLine || sameLine && consistentSize
                    && last.Upright == run.Upright && horizontalGap > -lineScale * ScanCoverage && horizontalGap < Math.Max(lineScale, typicalGap * 1.6)) { target = row; break; }
            }
            if (target == null) rows.Add(target = new Row { View = run.View });
            target.Runs.Add(run);
            target.View = Union(target.View, run.View);
        }
        foreach (Row row in rows) row.Runs.Sort((a, b) => a.View.X.CompareTo(b.View.X));
        // This width is the horizontal span of all text, not the page width.
        double pageWidth = rows.Count == 0 ? 0 : (rows.Max(r => r.View.Right) - rows.Min(r => r.View.X));
        HashSet<Row> narrow = new();
        // A row under 40% of that span is marked narrow when it overlaps another row not yet
        // marked. The result therefore depends on row order.
        foreach (Row row in rows) if (row.View.Width < pageWidth * 0.4 && rows.Any(other => !ReferenceEquals(other, row) && !narrow.Contains(other) && new RowNeighborTest { row = row }.IsSideBySide(other))) narrow.Add(row);
        List<List<Row>> groups = new();
        // Rows are visited top to bottom, and each joins the first paragraph whose last row fits
        // it.
        foreach (Row row in rows.OrderBy(r => r.View.Y).ThenBy(r => r.View.X))
        {
            List<Row>? target = null;
            if (row.First.Upright) foreach (List<Row> group in groups)
            {
                Row previous = group[^1];
                // Paragraph rows must both be upright, with sizes within 6% of each other. Rows
                // that are not upright always stand alone.
                if (!previous.First.Upright || Math.Abs(previous.Size - row.Size) > Math.Max(previous.Size, row.Size) * 0.06) continue;
                double step = row.View.Y - previous.View.Y;
                // The line step is capped at 1.9 times the size, or 1.45 next to narrow rows. For
                // example, at size 10 a step of 20 starts a new paragraph.
                if (step < row.Size * ScanCoverage || step > row.Size * (narrow.Contains(row) || narrow.Contains(previous) ? 1.45 : 1.9)) continue;
                double overlap = Math.Min(row.View.Right, previous.View.Right) - Math.Max(row.View.X, previous.View.X);
                bool centered = Math.Abs(row.View.X - previous.View.X) < row.Size * 1.2;
                // Rows must overlap horizontally, and by at least 40% of the narrower row unless
                // their left edges lie within 1.2 sizes of each other.
                if (overlap <= 0 || overlap < Math.Min(row.View.Width, previous.View.Width) * 0.4 && !centered) continue;
                target = group;
                break;
            }
            if (target == null) groups.Add(target = new List<Row>());
            target.Add(row);
        }
        return groups;
    }

    /// <summary>Concatenates the runs of a paragraph with newlines between lines and spaces between words.</summary>
    private static (string Text, List<Run> ByLine, RectD Bounds) Compose(List<Row> rows, double pageWidth)
    {
        RectD bounds = rows[0].View;
        foreach (Row row in rows) bounds = Union(bounds, row.View);
        // Counts how many lines other than the last span at least 85% of the block's width.
        int coveringLines = rows.Take(rows.Count - 1).Count(r => r.View.Width >= bounds.Width * 0.85);
        // A block is continuous when its lines fill the column; then a hyphen at a line end
        // joins the word without a space and lines join with spaces.
        bool continuous = rows.Count == 2 ? coveringLines == 1 && bounds.Width >= pageWidth * ScanCoverage && rows[0].View.Width >= rows[1].View.Width : bounds.Width >= pageWidth * 0.4 && coveringLines >= 2;
        StringBuilder text = new();
        // The mapping holds one run for each character of the text, so the two must stay the same
        // length through every append and removal.
        List<Run> mapping = new();

        void AddCharacter(char ch, Run run)
        {
            text.Append(ch);
            mapping.Add(run);
        }

        void TrimTrailingSpaces()
        {
            while (text.Length > 0 && text[^1] == ' ')
            {
                text.Length--;
                mapping.RemoveAt(mapping.Count - 1);
            }
        }

        for (int r = 0; r < rows.Count; r++)
        {
            Row row = rows[r];
            if (r > 0 && mapping.Count > 0)
            {
                TrimTrailingSpaces();
                // After a full-width line in a continuous block the lines join with a space;
                // otherwise they are separated by a newline.
                bool wide = continuous && rows[r - 1].View.Width >= bounds.Width * 0.85;
                // A join counts as hyphenated when the previous line ends with a letter and a
                // hyphen and the next line starts in lower case. For example, "infor-" and
                // "mation" become "information".
                bool hyphenated = wide && text.Length > 1 && text[^1] == '-' && char.IsLetter(text[^2]) && char.IsLower(row.Runs[0].Text.TrimStart().FirstOrDefault());
                if (hyphenated) { text.Length--; mapping.RemoveAt(mapping.Count - 1); } // soft hyphen: the word continues without a space
                else AddCharacter(wide ? ' ' : '\n', mapping[^1]);
            }
            foreach ((char ch, Run run) in RowChars(row)) AddCharacter(ch, run);
        }
        TrimTrailingSpaces();
        return (text.ToString(), mapping, bounds);
    }

    /// <summary>Finds the runs outside the given ones that duplicate one of them; the kept run takes the more opaque fill.</summary>
    private static List<Run> Twins(List<Run> all, List<Run> runs)
    {
        HashSet<Run> chosen = new(runs);
        List<Run> twins = new();
        foreach (Run other in all)
        {
            if (chosen.Contains(other)) continue;
            // A duplicate has the same text and lies within one point of a chosen run on both
            // axes.
            Run? match = runs.FirstOrDefault(run => run.Text == other.Text
                && Math.Abs(run.View.X - other.View.X) < 1 && Math.Abs(run.View.Y - other.View.Y) < 1);
            if (match == null) continue;
            twins.Add(other);
            if (other.Alpha > match.Alpha)
            {
                match.Red = other.Red;
                match.Green = other.Green;
                match.Blue = other.Blue;
                match.Alpha = other.Alpha;
            }
        }
        return twins;
    }

    private static TextParagraph Describe(List<Row> rows, double pageWidth)
    {
        (string text, _, RectD bounds) = Compose(rows, pageWidth);
        // Object indices follow row order and then the left-to-right order of runs within each
        // row. The size given is that of the first row.
        return new TextParagraph(rows.SelectMany(r => r.Runs).Select(r => r.Index).ToList(), bounds, text, rows[0].Size, rows.Count);
    }

    /// <summary>Lists the paragraphs of a page in reading order.</summary>
    public List<TextParagraph> ListParagraphs(int page) => WithPage(page, current =>
    {
        // Composition uses the page width from PDFium, while grouping uses the span of the text.
        double pageWidth = FPDF_GetPageWidth(current);
        return GroupParagraphs(CollectRuns(current)).Select(rows => Describe(rows, pageWidth)).ToList();
    });

    /// <summary>Returns the smallest paragraph containing the point, if any.</summary>
    public TextParagraph? ParagraphAt(int page, PointD point)
        => ListParagraphs(page)
            .Where(p => point.X >= p.Bounds.X && point.X <= p.Bounds.Right && point.Y >= p.Bounds.Y && point.Y <= p.Bounds.Bottom)
            .OrderBy(p => p.Bounds.Width * p.Bounds.Height)
            .FirstOrDefault();

    /// <summary>Replaces the text of a paragraph, retrying with the fallback font when the original font lacks glyphs.</summary>
    public ParagraphEdit SetParagraphText(int page, IReadOnlyList<int> objectIndices, string text, string? substituteFont = null, string? fallbackFont = null)
    {
        // Complex-script text is rejected before any edit is attempted.
        if (OcrLanguages.IsComplexScript(text)) throw new PdfException(Messages.Messages.eo());
        // An explicit substitute font is used directly, with no fallback attempt.
        if (substituteFont != null) return SetParagraphTextCore(page, objectIndices, text, substituteFont);
        var request = new ParagraphEditRequest { ParagraphDocument = this, page = page, objectIndices = objectIndices, text = text, fallbackFont = fallbackFont };
        return WithFontFallback(request.Apply, request.ApplyWithFallbackFont);
    }

    private ParagraphEdit SetParagraphTextCore(int page, IReadOnlyList<int> objectIndices, string text, string? substituteFont)
    {
        // An empty selection is rejected before the page is opened.
        if (objectIndices.Count == 0) throw new PdfException(Messages.Messages.Fr());
        return WithPage(page, new CoreParagraphEditRequest { objectIndices = objectIndices, Document = this, text = text, substituteFont = substituteFont }.BuildParagraphEdit, true);
    }

    /// <summary>Lists the pictures drawn on a page.</summary>
    public List<ExtractedPicture> GetPictures(int page) => WithPage(page, current => ExtractPictures(current, page));
}
