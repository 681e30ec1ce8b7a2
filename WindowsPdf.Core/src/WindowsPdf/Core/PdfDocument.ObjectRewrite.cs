/*
 * Applies object edits to one page and answers text questions about pages. RewriteObjects first
 * tries TrySurgery, which splices the edits into the raw content streams with PdfSharp, saves,
 * reopens the result in PDFium and checks every drawn object's kind and bounds against what the
 * edit predicts. If that check fails, RewriteObjects rebuilds the page through PDFium instead and
 * keeps the rebuild only when a render comparison finds no damage; otherwise it reloads the
 * original bytes. _freshLost, _renumbered and LastRewrite carry the outcome between the two paths
 * and to callers, and the static delegates stay referenced for as long as native code holds
 * pointers to them.
 */
using System.Runtime.InteropServices;
using WindowsPdf.Core.Native;

namespace WindowsPdf.Core;

/// <summary>
/// An open PDF document backed by PDFium.
/// </summary>
public sealed partial class PdfDocument : IDisposable
{
    private void RewriteObjects(int page, List<(int, UnitChange)> changes, List<ObjShot> live, int inserted, byte[] original, List<(int, string)> expect)
    {
        // The change set travels as one object so RebuildPage, run later inside WithPage, sees the
        // changes, the insert count and the lists built below.
        var set = new ChangeSet();
        set.inserted = inserted;
        set.changes = changes;
        // current is the document as it stands now; original is used only to render the before
        // image and to revert.
        byte[] current = ToBytes();
        // Both are reset before every attempt because TrySurgery sets them, and _freshLost is read
        // right after it returns.
        _freshLost = false;
        _renumbered = null;
        if (TrySurgery(page, set.changes, live, set.inserted, current, expect, out byte[] result))
        {
            Reload(result);
            IsModified = true;
            LastRewrite = "Surgery";
            return;
        }

        // TrySurgery sets _freshLost when freshly inserted objects vanished or a read-back failed.
        // Regenerating would not help then, so unless this is a font retry the original is
        // restored and the font is reported unusable.
        if (_freshLost && !_fontRetry)
        {
            Reload(original);
            LastRewrite = "ProbeRejectedOriginal";
            throw new FontUnusableException();
        }

        var (width, height) = WithPage(page, p => (Pdfium.FPDF_GetPageWidth(p), Pdfium.FPDF_GetPageHeight(p)));
        // Renders are capped at about 1000 pixels on the long side. A 612 x 792 page gives min(1,
        // 1000/792) = 1.0, and a 2000 x 1000 page gives 0.5.
        double scale = Math.Min(1.0, 1000.0 / Math.Max(1.0, Math.Max(width, height)));
        RenderedPage before;
        // The before image comes from a separate instance opened on the original bytes, so it is
        // not affected by the rebuild of the live page.
        using (PdfDocument fresh = FromBytes(original, _password))
            before = fresh.Render(page, scale, true, null);
        // touched starts empty and is read by PageGuard after RebuildPage has run with this same
        // set.
        set.touched = new List<RectD>();
        // standIns holds every index that some change names as its replacement source; negative
        // ReplaceWith means no source.
        set.standIns = new HashSet<int>(set.changes.Where(c => c.Item2.ReplaceWith >= 0).Select(c => c.Item2.ReplaceWith));
        WithPage(page, new Action<nint>(set.RebuildPage));
        RenderedPage after = Render(page, scale, true, null);
        if (!_fontRetry && expect.Count > 0)
        {
            bool readsBack;
            // The read-back runs on a copy reopened from freshly saved bytes, so it sees what a
            // save would keep and not PDFium's in-memory state.
            using (PdfDocument check = FromBytes(ToBytes(), _password))
                readsBack = ReadsBack(check, page, expect, set.changes.Where(c => c.Item2.Remove).Select(c => c.Item1).ToList());
            if (!readsBack)
            {
                Reload(original);
                LastRewrite = "ProbeRejectedOriginal";
                throw new FontUnusableException();
            }
        }

        // Only damage outside what the comparison allows for, given the touched rectangles and
        // scale, forces the revert below.
        if (!PageGuard.Damaged(before, after, set.touched, scale))
        {
            IsModified = true;
            LastRewrite = "BindingMutation";
            return;
        }

        Reload(original);
        LastRewrite = "SafetyNetReverted";
        throw new PdfException("The page changed in a way that cannot be verified as safe. It was restored to its original form.", false);
    }

    /// <summary>
    /// Decides whether a content-stream unit can be the source of a PDFium object of the given
    /// type. Any kind not listed, such as XObject, may surface as either an image or a form object.
    /// </summary>
    private static bool Compatible(DrawKind unit, int pdfiumKind) => unit switch
    {
        DrawKind.Text => pdfiumKind == FPDF_PAGEOBJ_TEXT,
        DrawKind.Path => pdfiumKind == FPDF_PAGEOBJ_PATH,
        DrawKind.Shading => pdfiumKind == FPDF_PAGEOBJ_SHADING,
        DrawKind.InlineImage => pdfiumKind == FPDF_PAGEOBJ_IMAGE,
        _ => pdfiumKind == FPDF_PAGEOBJ_IMAGE || pdfiumKind == FPDF_PAGEOBJ_FORM,
    };

    /// <summary>
    /// Follows one level of indirect reference; direct items are returned as they are.
    /// </summary>
    private static PdfSharp.Pdf.PdfItem Deref(PdfSharp.Pdf.PdfItem item) =>
        item is PdfSharp.Pdf.Advanced.PdfReference r ? r.Value : item;

    /// <summary>
    /// Applies the changes directly to the page's content streams and proves the result by reading it back.
    /// Returns false, with the reason in LastRewriteReason, when any step fails.
    /// </summary>
    private bool TrySurgery(int page, List<(int, UnitChange)> changes, List<ObjShot> live, int inserted, byte[] current, List<(int, string)> expect, out byte[] result)
    {
        // result stays null on every failure path; every exception except out-of-memory and access
        // violation becomes a false return.
        result = null;
        try
        {
            var model = new PageModel();
            List<ObjShot> shots;
            int pages;
            using (PdfDocument snapshot = FromBytes(current, _password))
            {
                shots = snapshot.Shots(page);
                pages = snapshot.PageCount;
            }
            model.shots = shots;
            // Example: with 10 live objects of which 2 were just inserted, a snapshot of 8 or 9
            // shots means inserted objects were dropped. The count check below then throws, and
            // the flag tells RewriteObjects to stop rather than regenerate.
            if (shots.Count < live.Count && shots.Count >= live.Count - inserted)
                _freshLost = true;
            if (shots.Count != live.Count)
                throw new FormatException($"the snapshot listed {live.Count} objects but its own shot ledger says {shots.Count} were drawn");
            for (int i = 0; i < shots.Count; i++)
                if (shots[i].Kind != live[i].Kind || !Near(shots[i], live[i], 0.5f))
                    throw new FormatException($"the snapshot contradicts itself at object {i} of the page's {shots.Count}: listed kind {live[i].Kind} but its own shot says kind {shots[i].Kind}, bounds ({live[i].Left:0.##}, {live[i].Bottom:0.##}, {live[i].Right:0.##}, {live[i].Top:0.##}) against ({shots[i].Left:0.##}, {shots[i].Bottom:0.##}, {shots[i].Right:0.##}, {shots[i].Top:0.##}) — so the mapping below would be arithmetic against numbers that disagree");
            // PdfSharp below is opened without a password, so encrypted documents go straight to
            // the fallback.
            if (!string.IsNullOrEmpty(_password))
                throw new FormatException("the document is encrypted, so the content streams cannot be read directly");

            using (var stream = new MemoryStream(current))
            using (PdfSharp.Pdf.PdfDocument doc = PdfSharp.Pdf.IO.PdfReader.Open(stream, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify))
            {
                // The PdfSharp page index must mean the same page as the PDFium index used for
                // shots.
                if (doc.PageCount != pages)
                    throw new FormatException("the document's own writer does not agree with the reader about the page count");
                PdfSharp.Pdf.PdfPage p = doc.Pages[page];

                var streams = new List<PdfSharp.Pdf.PdfDictionary>();
                // /Contents may be a single stream or an array of streams; every element must
                // resolve to a dictionary that carries a stream.
                PdfSharp.Pdf.PdfItem contents = Deref(p.Elements["/Contents"]);
                if (contents is PdfSharp.Pdf.PdfArray array)
                    foreach (PdfSharp.Pdf.PdfItem item in array.Elements)
                    {
                        if (Deref(item) is not PdfSharp.Pdf.PdfDictionary d || d.Stream == null)
                            throw new FormatException("the page has no usable content stream");
                        streams.Add(d);
                    }
                else if (contents is PdfSharp.Pdf.PdfDictionary d && d.Stream != null)
                    streams.Add(d);
                else throw new FormatException("the page has no usable content stream");

                // Decoded bytes of each segment; the scanner treats the segments as one continuous
                // program.
                byte[][] raw = streams.Select(d => d.Stream.UnfilteredValue).ToArray();
                List<DrawUnit> units = ContentScanner.Scan(raw);
                model.units = units;

                // Map the page's shots onto the content-stream objects strictly in drawing order.
                SizeD size = GetPageSize(page);
                double pageArea = size.Width * size.Height;
                var shotOf = new int[shots.Count];
                model.objectOf = new Dictionary<int, int>();
                int j = 0;
                // This is a greedy walk in drawing order: a unit likely to draw nothing, or of a
                // kind incompatible with the next unmatched shot, is skipped. Each other unit
                // claims the next shot. objectOf maps unit to shot and shotOf maps shot to unit.
                for (int u = 0; u < units.Count && j < shots.Count; u++)
                {
                    if (units[u].LikelyEmpty) continue;
                    if (!Compatible(units[u].Kind, shots[j].Kind)) continue;
                    model.objectOf[u] = j;
                    shotOf[j++] = u;
                }
                // If any shot is left unmatched, the whole surgery is abandoned, because every
                // later index lookup depends on a complete mapping.
                if (j != shots.Count)
                    throw new FormatException($"only {j} of the page's {shots.Count} objects could be matched to a content-stream object (text {model.CountUnitsOfKind(DrawKind.Text)}/{model.CountShotsOfKind(PdfObjectKind.Text)}, paths {model.CountUnitsOfKind(DrawKind.Path)}/{model.CountShotsOfKind(PdfObjectKind.Path)}, images {model.CountUnitsOfKind(DrawKind.XObject)}/{model.CountShotsOfKind(PdfObjectKind.Image)}, forms {model.CountShotsOfKind(PdfObjectKind.Form)}, inline-image {model.CountUnitsOfKind(DrawKind.InlineImage)}, shading {model.CountUnitsOfKind(DrawKind.Shading)}/{model.CountShotsOfKind(PdfObjectKind.Shading)}) across {raw.Length} stream segments; a mismatch anywhere switches the whole page to regeneration");

                var resolved = new Dictionary<int, UnitChange>();
                model.relocated = new Dictionary<int, int>();
                var lifted = new List<int>();
                foreach ((int index, UnitChange ch) in changes)
                {
                    int unit = shotOf[index];
                    var filter = new ChangeIndexFilter();
                    filter.@with = ch.ReplaceWith;
                    int source = filter.@with;
                    // A removal that names a source becomes a relocation only when no other change
                    // matches the source filter, the removed unit is neither text nor inside a
                    // text block, and the source is an XObject outside text. The removed unit then
                    // takes over the source's drawing, and the source unit is deleted.
                    if (ch.Remove && source >= 0 && source < shots.Count &&
                        !changes.Any(filter.MatchesIndex) &&
                        units[unit].Kind != DrawKind.Text && !units[unit].InText &&
                        units[shotOf[source]].Kind == DrawKind.XObject && !units[shotOf[source]].InText)
                    {
                        model.relocated[index] = source;
                        resolved[unit] = ch with { ReplaceWith = shotOf[source] };
                        resolved[shotOf[source]] = new UnitChange(true, Affine.Identity, null);
                        continue;
                    }
                    DrawUnit u = units[unit];
                    bool lift = false;
                    // Lifting applies only to moved or transformed objects that are not clipping
                    // paths.
                    if (!ch.Remove && ch.Transform != Affine.Identity)
                    {
                        if (u.Kind != DrawKind.Path || !u.Clips)
                        {
                            // The transformed bounds are compared with the clip in force at the
                            // unit. If the object would stick out by more than 0.5 on any side, it
                            // is lifted out to escape that clip. b.Bottom is the upper y edge
                            // here, matching ClipT.
                            RectD b = ch.Transform.MapBounds(shots[index].Left, shots[index].Bottom, shots[index].Right, shots[index].Top);
                            lift = b.X < u.ClipL - 0.5 || b.Y < u.ClipB - 0.5 || b.Right > u.ClipR + 0.5 || b.Bottom > u.ClipT + 0.5;
                            // Non-text objects covering more than a quarter of the page stay in
                            // place. On a 612 x 792 page, that threshold is 121176 square units.
                            if (u.Kind != DrawKind.Text && b.Width * b.Height > pageArea * 0.25) lift = false;
                        }
                    }
                    if (lift) lifted.Add(index);
                    resolved[unit] = ch with { ReplaceWith = -1, Lift = lift };
                }
                // Sorted so that lifted objects are expected at the end of the page in ascending
                // index order.
                lifted.Sort();

                // relaid receives content that must be drawn after everything else, which is where
                // lifted objects go.
                byte[][] newStreams = ContentSurgeon.Apply(raw, units, resolved, model.MatrixPositionOf, out string relaid);

                var array2 = new PdfSharp.Pdf.PdfArray(doc);
                for (int i = 0; i < streams.Count; i++)
                {
                    // This is a reference comparison, so only a segment that Apply returned as the
                    // very same array keeps its original stream object.
                    if (newStreams[i] == raw[i])
                    {
                        array2.Elements.Add(streams[i].Reference ?? throw new FormatException("a content stream has no object reference"));
                        continue;
                    }
                    var rewritten = new PdfSharp.Pdf.PdfDictionary(doc);
                    doc.Internals.AddObject(rewritten);
                    using (var raw2 = new MemoryStream())
                    {
                        // Each changed segment is written as a new Flate-compressed stream object.
                        // leaveOpen keeps raw2 readable after the zlib stream is disposed and
                        // flushed.
                        using (var compressed = new System.IO.Compression.ZLibStream(raw2, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
                            compressed.Write(newStreams[i]);
                        rewritten.CreateStream(raw2.ToArray());
                    }
                    rewritten.Elements.SetName("/Filter", "/FlateDecode");
                    array2.Elements.Add(rewritten.Reference);
                }
                // The surgery's own insertions go at the end of the content array as one stream.
                if (relaid.Length > 0)
                {
                    var fresh = new PdfSharp.Pdf.PdfDictionary(doc);
                    doc.Internals.AddObject(fresh);
                    using (var raw2 = new MemoryStream())
                    {
                        using (var compressed = new System.IO.Compression.ZLibStream(raw2, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
                            compressed.Write(System.Text.Encoding.Latin1.GetBytes(relaid));
                        fresh.CreateStream(raw2.ToArray());
                    }
                    fresh.Elements.SetName("/Filter", "/FlateDecode");
                    array2.Elements.Add(fresh.Reference);
                }
                // /Contents is always replaced by an array, even when the page originally had a
                // single stream.
                p.Elements["/Contents"] = array2;

                using var saved = new MemoryStream();
                doc.Save(saved);
                byte[] result2 = saved.ToArray();

                // Prove the snapshot names exactly what the surgery left on the page.
                var directiveOf = changes.ToDictionary(c => c.Item1, c => c.Item2);
                // Builds the predicted shot list in the order PDFium should report it. Untouched
                // objects must match within 0.35, and moved ones within 1 because their bounds
                // went through a transform.
                var expected = new List<(ObjShot Shot, float Tolerance)>();
                var landAt = new HashSet<int>(model.relocated.Values);
                for (int i = 0; i < shots.Count; i++)
                {
                    // Relocation sources and lifted objects are not expected at their old
                    // positions; lifted ones are appended after the loop.
                    if (landAt.Contains(i) || lifted.Contains(i)) continue;
                    // A relocated index is expected to look like its source, since the source's
                    // drawing now sits there.
                    if (model.relocated.TryGetValue(i, out int to)) { expected.Add((shots[to], 1f)); continue; }
                    if (!directiveOf.TryGetValue(i, out UnitChange d)) { expected.Add((shots[i], 0.35f)); continue; }
                    if (d.Remove) continue;
                    RectD b = d.Transform.MapBounds(shots[i].Left, shots[i].Bottom, shots[i].Right, shots[i].Top);
                    expected.Add((shots[i] with { Left = (float)b.X, Bottom = (float)b.Y, Right = (float)b.Right, Top = (float)b.Bottom }, 1f));
                }
                model.movedTo = new Dictionary<int, int>();
                foreach (int i in lifted)
                {
                    RectD b = directiveOf[i].Transform.MapBounds(shots[i].Left, shots[i].Bottom, shots[i].Right, shots[i].Top);
                    // movedTo records where each lifted index now sits in the page's object order.
                    model.movedTo[i] = expected.Count;
                    expected.Add((shots[i] with { Left = (float)b.X, Bottom = (float)b.Y, Right = (float)b.Right, Top = (float)b.Bottom }, 1f));
                }
                using (PdfDocument after = FromBytes(result2))
                {
                    // The reopened result must keep the page count, the object count, and each
                    // object's kind and bounds in order, or the surgery is rejected.
                    if (after.PageCount != pages)
                        throw new FormatException("the surgery changed the number of pages the writer reads");
                    List<ObjShot> found = after.Shots(page);
                    if (found.Count != expected.Count)
                        throw new FormatException("the surgery leaves a different number of drawn objects than the edit expects");
                    for (int i = 0; i < found.Count; i++)
                        if (found[i].Kind != expected[i].Shot.Kind || !Near(found[i], expected[i].Shot, expected[i].Tolerance))
                            throw new FormatException("the surgery did not land where the edit expects");
                    // Indices that are truly removed, plus relocation sources and lifted indices,
                    // are passed to ReadsBack as exclusions.
                    var kept = changes.Where(model.IsRemovedNotRelocated).Select(c => c.Item1)
                        .Concat(landAt).Concat(lifted).ToList();
                    if (!_fontRetry && !ReadsBack(after, page, expect, kept))
                    {
                        _freshLost = true;
                        throw new FormatException("the saved page did not keep every key the edit argued to survive — the form differs from what the snapshot found");
                    }
                }
                model.goneNow = changes.Where(model.IsRemovedNotRelocatedChange).Select(c => c.Item1)
                    .Concat(landAt).Concat(lifted).ToList();
                // Callers use this delegate to translate old object indices into the new numbering
                // after removals.
                _renumbered = model.MapIndexAfterRemovals;
                result = result2;
                return true;
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not AccessViolationException)
        {
            LastRewriteReason = $"{ex.GetType().Name}: {ex.Message}";
            return false;
        }
    }

    /// <summary>Near‑equality for bounds that crossed one float round trip.</summary>
    private static bool Near(ObjShot a, ObjShot b, float tolerance)
    {
        // The slack grows with the larger side of a: tolerance 0.35 on a 100 x 50 box gives 0.35 +
        // 0.002 x 100 = 0.55.
        float ulp = tolerance + 2e-3f * Math.Max(Math.Abs(a.Right - a.Left), Math.Abs(a.Top - a.Bottom));
        return Math.Abs(a.Left - b.Left) <= ulp && Math.Abs(a.Right - b.Right) <= ulp && Math.Abs(a.Bottom - b.Bottom) <= ulp && Math.Abs(a.Top - b.Top) <= ulp;
    }

    /// <summary>
    /// The view point is first mapped into page space; the same tolerance is used in both x and y.
    /// </summary>
    private static int CharIndexAt(nint textPage, Affine viewToPage, PointD viewPoint, double tolerance)
    {
        PointD point = viewToPage.Apply(viewPoint);
        return FPDFText_GetCharIndexAtPos(textPage, point.X, point.Y, tolerance, tolerance);
    }

    public bool IsTextAt(int page, PointD point, double tolerance = 4)
    {
        // The arguments are carried in an object whose method runs inside WithPage with the page
        // handle.
        var query = new TextHitQuery();
        query.point = point;
        query.tolerance = tolerance;
        return WithPage(page, new Func<nint, bool>(query.HitsText));
    }

    public TextSelection SelectText(int page, PointD from, PointD to)
    {
        var bounds = new SelectionBounds();
        bounds.from = from;
        bounds.to = to;
        return WithPage(page, new Func<nint, TextSelection>(bounds.SelectBetween));
    }

    public List<PdfObjectInfo> ListTextObjects(int page, int max = 3000)
    {
        var collector = new TextObjectCollector();
        collector.max = max;
        return WithPage(page, new Func<nint, List<PdfObjectInfo>>(collector.CollectTextObjects));
    }

    public string WhyTextIsNotEditable(int page)
    {
        // A cap of 1 is enough to tell whether any editable text object exists; null means the
        // text is editable.
        if (ListTextObjects(page, 1).Count > 0)
            return null;
        // Checking for non-whitespace page text separates pages that show text from pages that
        // contain only images.
        bool hasText = GetPageText(page).Any(c => !char.IsWhiteSpace(c));
        int forms = WithPage(page, p =>
        {
            int count = Pdfium.FPDFPage_CountObjects(p);
            int found = 0;
            for (int i = 0; i < count; i++)
                if (Pdfium.FPDFPageObj_GetType(Pdfium.FPDFPage_GetObject(p, i)) == FPDF_PAGEOBJ_FORM)
                    found++;
            return found;
        });
        // Text that exists while form objects are present is reported as held in forms.
        if (hasText && forms > 0)
            return "The text on this page is held inside form objects and cannot be edited directly.";
        if (hasText)
            return "The text on this page is not stored as editable text objects.";
        return "This page has no text to edit; it may be a scanned image.";
    }

    /// <summary>
    /// Each delegate is kept in a static field next to its function pointer, because a pointer from
    /// GetFunctionPointerForDelegate does not keep the delegate alive.
    /// </summary>
    private static readonly WriteBlockDelegate s_write = WriteBlock;
    private static readonly nint s_writePtr = Marshal.GetFunctionPointerForDelegate(s_write);


    /// <summary>
    /// Native font data and its size, keyed case-insensitively by name.
    /// </summary>
    private static readonly Dictionary<string, (nint Data, int Size)> s_fontFiles = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Absolute TrueType paths used as font file candidates.
    /// </summary>
    private static readonly string[] s_fontCandidates = [
        "/usr/share/fonts/truetype/dejavu/DejaVuSerif.ttf", "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf",
        "/usr/share/fonts/truetype/liberation/LiberationSerif-Regular.ttf", "/usr/share/fonts/truetype/liberation/LiberationSans-Regular.ttf",
        "/usr/share/fonts/truetype/msttcorefonts/times.ttf", "/usr/share/fonts/truetype/msttcorefonts/arial.ttf",
        "/usr/share/fonts/truetype/packagefonts/times.ttf", "/usr/share/fonts/truetype/packagefonts/arial.ttf",
        "/mnt/c/Windows/Fonts/times.ttf", "/mnt/c/Windows/Fonts/arial.ttf",
        "/usr/share/fonts/truetype/ubuntu/Ubuntu-R.ttf", "/usr/share/fonts/truetype/noto/NotoSans-Regular.ttf" ];

    /// <summary>
    /// Callback stubs for PDFium's environment: most do nothing or return zero handles.
    /// </summary>
    private static readonly RectCallback s_noRect = (_, _, _, _, _, _) => { };
    private static readonly IntCallback s_noInt = (_, _) => { };
    /// <summary>
    /// s_setTimer always returns 1.
    /// </summary>
    private static readonly SetTimerCallback s_setTimer = (_, _, _) => 1;
    /// <summary>
    /// The current local time is copied into SystemTime field by field; DayOfWeek counts from
    /// Sunday as 0.
    /// </summary>
    private static readonly LocalTimeCallback s_localTime = _ => { DateTime n = DateTime.Now;
        return new SystemTime { Year = (ushort)n.Year, Month = (ushort)n.Month, DayOfWeek = (ushort)n.DayOfWeek, Day = (ushort)n.Day, Hour = (ushort)n.Hour, Minute = (ushort)n.Minute, Second = (ushort)n.Second, Milliseconds = (ushort)n.Millisecond }; };
    private static readonly VoidCallback s_noVoid = _ => { };
    private static readonly GetPageCallback s_getPage = (_, _, _) => nint.Zero;
    private static readonly CurrentPageCallback s_currentPage = (_, _) => nint.Zero;
    private static readonly RotationCallback s_rotation = (_, _) => 0;

    private static readonly GetBlockDelegate s_getBlock = GetBlock;
    private static readonly nint s_getBlockPtr = Marshal.GetFunctionPointerForDelegate(s_getBlock);

    /// <summary>
    /// Maps a point from view space to page space using the context's viewToPage transform.
    /// </summary>
    private static PointD MapPoint(double x, double y, ref PathContext a) => a.viewToPage.Apply(x, y);
}
