/*
 * Turns recognised words, each a text with a box in PDF points, into page output. RecognizePage
 * renders a page at a capped density, runs the engine and maps its boxes back to points. ReadPages
 * drives it over many pages on dedicated threads, with one lower-density retry per page.
 * GroupLines joins words into lines, and PlanPage uses those lines to choose one font size per
 * cluster, sample background and ink colours and place baselines. ApplyEditable writes the planned
 * lines, while Apply writes an invisible layer instead. FindAddresses, FreeGraphics and FreeLines
 * filter words, graphics and lines for other callers.
 */
namespace WindowsPdf.Core;

/// <summary>An OCR engine reading a rendered page image, resolved lazily for a language.</summary>
public static class OcrService
{
    /// <summary>The web addresses written in <paramref name="words"/>, each in PDF page
    /// coordinates, graphic aside. A screen shot usually has no link behind its address,
    /// so reading the words is all the click target there is.</summary>
    public static List<PageLink> FindAddresses(
        IReadOnlyList<(string Text, RectD Bounds)> words)
    {
        List<PageLink> links = [];
        foreach ((string text, RectD bounds) in words)
        {
            foreach (WebAddress address in WebAddresses.Find(text))
            {
                // The address's box is cut from the word's box in proportion to character offsets,
                // as if every character were equally wide: in a 100-point word of 20 characters,
                // an address starting at 5 with length 10 spans x+25 to x+75.
                double x = bounds.X + bounds.Width * address.Start / text.Length;
                links.Add(new PageLink(
                    new RectD(x, bounds.Y,
                        bounds.Width * address.Length / text.Length, bounds.Height),
                    address.Uri, -1, -1));
            }
        }
        return links;
    }

    /// <summary>Joins words into lines by position. A line caps its height: a big glyph
    /// (a currency symbol, a cut-off letter) may read on its own, or beside its own line,
    /// but two lines never merge into one OCR'd paragraph.</summary>
    public static List<OcrLine> GroupLines(IReadOnlyList<(string Text, RectD Bounds)> words)
    {
        List<List<(string Text, RectD Box)>> groups = [];
        // Words are taken left to right, so the word last placed in a group is the one the gap
        // test below measures from.
        foreach ((string text, RectD bounds) in words.OrderBy(w => w.Bounds.X))
        {
            List<(string Text, RectD Box)>? home = null;
            // Groups are tried in the order they were opened, and a word joins the first that
            // accepts it; when none does, it opens a new group.
            foreach (List<(string Text, RectD Box)> group in groups)
            {
                RectD last = group[^1].Box;
                double overlap = Math.Min(last.Bottom, bounds.Bottom) - Math.Max(last.Y, bounds.Y);
                double height = Math.Max(last.Height, bounds.Height);
                double gap = bounds.X - last.Right;
                // A box far taller than its neighbour does not join a line of real words:
                // the smaller word keeps a line of its own instead.
                string starved = last.Height < bounds.Height ? group[^1].Text : text;
                double small = Math.Min(last.Height, bounds.Height);
                // Example: a 25-point box beside a 10-point one gives 25 against 10 × 1.9 = 19, so
                // the two stay apart when the 10-point word has two or more letters or digits; a
                // one-character sliver can still join.
                if (height > small * 1.9 && starved.Count(char.IsLetterOrDigit) >= 2)
                    continue;
                // Joining needs vertical overlap of at least half the shorter box, horizontal
                // overlap under half the taller, and a gap below 2.5 times the lesser of the
                // taller height and 1.6 times the shorter height (at least 6): heights 10 and 12
                // allow a gap under min(12, 16) × 2.5 = 30 points.
                if (overlap >= small * 0.5 && gap > -height * 0.5
                    && gap < Math.Min(height, Math.Max(small, 6) * 1.6) * 2.5)
                {
                    home = group;
                    break;
                }
            }
            if (home is null)
                groups.Add(home = []);
            home.Add((text, bounds));
        }

        List<OcrLine> lines = [];
        foreach (List<(string Text, RectD Box)> group in groups)
        {
            // A line's box is the union of its words' boxes, and its text joins them with single
            // spaces in left-to-right order.
            double x = group.Min(w => w.Box.X);
            double top = group.Min(w => w.Box.Y);
            double right = group.Max(w => w.Box.Right);
            double bottom = group.Max(w => w.Box.Bottom);
            string joined = string.Join(" ", group.Select(w => w.Text));
            // Any one of these characters marks the line as having descenders, which PlanPage uses
            // to lift the baseline.
            bool descends = joined.IndexOfAny(['g', 'j', 'p', 'q', 'y', ',', ';', '(', ')']) >= 0;
            lines.Add(new OcrLine(joined, new RectD(x, top, right - x, bottom - top), descends));
        }
        // Lines come out top to bottom, and left to right where tops are equal.
        return lines.OrderBy(l => l.Bounds.Y).ThenBy(l => l.Bounds.X).ToList();
    }

    /// <summary>Draws the recognised text over its own pixels as editable lines. Latin
    /// scripts only; a page with complex script gets an invisible layer instead.</summary>
    public static EditableOcrOutcome ApplyEditable(
        PdfDocument doc, IEnumerable<OcrPageResult> results, string font = "Helvetica")
    {
        int lines = 0;
        int pages = 0;
        int clipped = 0;
        foreach (OcrPageResult result in results)
        {
            // Pages with no words are skipped and counted in none of the three totals.
            if (result.Words.Count == 0)
                continue;
            // A single complex-script word sends the whole page to the invisible layer, counted in
            // the third total rather than as an edited page.
            if (result.Words.Any(w => OcrLanguages.IsComplexScript(w.Text)))
            {
                doc.AddInvisibleText(result.Page, result.Words);
                clipped++;
            }
            else
            {
                // PlanLines renders the page again for colour sampling, and only each line's
                // coverage record is drawn.
                var coverage = PlanLines(doc, result.Page, result.Words, font)
                    .Select(l => l.Replacement).ToList();
                doc.AddCoveredTextLines(result.Page, coverage, font);
                lines += coverage.Count;
                pages++;
            }
        }
        return new EditableOcrOutcome(lines, pages, clipped);
    }

    /// <summary>Works out what an OCR run would change on a page, and writes nothing.</summary>
    public static List<ScanLine> PlanLines(
        PdfDocument doc, int page,
        IReadOnlyList<(string Text, RectD Bounds)> words, string font = "Helvetica")
        => PlanPage(doc, page, words, font).Lines;

    /// <summary>Works out what an OCR run would change on a page, and writes nothing. Both
    /// lists are in PDF points.</summary>
    public static ScanPlan PlanPage(
        PdfDocument doc, int page,
        IReadOnlyList<(string Text, RectD Bounds)> words, string font = "Helvetica")
    {
        // Rendered at scale 2, so page points times 2 give pixel positions for graphic detection
        // and colour sampling; the constant below must match this argument.
        RenderedPage image = doc.Render(page, 2);
        const double scale = 2;
        double[] heights = words.Where(x => x.Text.Count(char.IsLetterOrDigit) >= 2)
            .Select(x => x.Bounds.Height).Order().ToArray();
        // usual is the median height of words with at least two letters or digits, or 10 points
        // when there are none, so single characters and symbols don't skew it.
        double usual = heights.Length == 0 ? 10 : heights[heights.Length / 2];
        // Decide once, and then partition with the same answer: a word letterd onto a
        // graphic as large as usual would otherwise lose both its OCR and its blanking.
        bool over((string Text, RectD Bounds) x) => x.Bounds.Height > usual * 2.2;

        // Over-tall words are kept out of the boxes passed to graphic detection.
        var graphics = ScanGraphics.Find(image, scale, words.Where(x => !over(x))
            .Select(x => x.Bounds).ToList());
        bool spans((string Text, RectD Bounds) x) => over(x) && graphics.Any(g =>
            g.Contains(new PointD(x.Bounds.X + x.Bounds.Width / 2,
                                  x.Bounds.Y + x.Bounds.Height / 2), tolerance: 1)
            && g.Width * g.Height > x.Bounds.Width * x.Bounds.Height * 1.8);
        // Only an over-tall word whose centre lies within 1 point of a graphic more than 1.8 times
        // its area is dropped; an over-tall word with no such graphic stays and is drawn as text.
        var solid = words.Where(x => !spans(x));
        var boxes = GroupLines(solid.ToList())
            .Where(l => l.Text.Any(char.IsLetterOrDigit)).ToList();
        // A page with no lettered lines still returns its graphics.
        if (boxes.Count == 0)
            return new ScanPlan([], graphics);

        // The size OCR'd text is drawn at: its box width against its actual glyph
        // advances, so every line lands across the photograph it mirrors.
        float[] wanted = boxes.Select(l => (float)Math.Clamp(l.Bounds.Width
            / Math.Max(0.01, doc.MeasureText(l.Text, 100, font)) * 100, 4, 200)).ToArray();
        // Lines whose sizes lie within 12% of each other share one size: the median
        // of their cluster.
        float[] sorted = wanted.Order().ToArray();
        // wanted scales a 100-point measurement to the box width, clamped to 4–200: a 120-point
        // box whose text measures 400 at 100 points gets 30. The map is keyed by size value, so
        // equal sizes share one entry.
        var cluster = new Dictionary<float, float>();
        // Each cluster starts at the smallest unassigned size, takes every size up to 12% above it
        // and maps them all to its middle element: 10, 10.5, 11 and 13 give one cluster mapped to
        // 10.5, since 11 ≤ 11.2, and 13 alone.
        for (int i = 0; i < sorted.Length;)
        {
            int j = i;
            while (j < sorted.Length && sorted[j] <= sorted[i] * 1.12f)
                j++;
            float here = sorted[(i + j - 1) / 2];
            for (int k = i; k < j; k++)
                cluster[sorted[k]] = here;
            i = j;
        }

        var lines = new List<ScanLine>(boxes.Count);
        for (int i = 0; i < boxes.Count; i++)
        {
            // The size rounds to the nearest half point, so 10.3 becomes 10.5. Colours are sampled
            // on the 2x render, so the box is scaled to pixels. A descender lifts the baseline by
            // 0.21 × size, 2.1 points at size 10.
            OcrLine box = boxes[i];
            // The size is held on half points.
            float size = (float)Math.Round(cluster[wanted[i]] * 2) / 2;
            (Rgba back, Rgba ink) = SampleColours(image, new RectD(
                box.Bounds.X * scale, box.Bounds.Y * scale,
                box.Bounds.Width * scale, box.Bounds.Height * scale));
            // OCR puts a tail's foot on its box's bottom, so a line with descenders
            // has its baseline raised above the box's bottom.
            double baseline = box.Bounds.Bottom - (box.HasDescender ? size * 0.21 : 0);
            // The covered rectangle reaches 1.5 points past the line box on every side, while the
            // text starts at the box's own left edge.
            var coverage = new CoveredTextLine(
                box.Text,
                new RectD(box.Bounds.X - 1.5, box.Bounds.Y - 1.5,
                          box.Bounds.Width + 3, box.Bounds.Height + 3),
                box.Bounds.X, baseline, size, back, ink);
            lines.Add(new ScanLine(box.Text, box.Bounds, coverage));
        }
        return new ScanPlan(lines, graphics);
    }

    /// <summary>Colours for text drawn over a scanned box. The background is the median
    /// of a one-pixel ring around the box; the ink is the mean of pixels clearly unlike
    /// that background, or black where the box shows little contrast.</summary>
    internal static (Rgba Background, Rgba Ink) SampleColours(RenderedPage image, RectD box)
    {
        // The area is the box widened by 2 pixels on each side and clamped to the image, so even a
        // box off the page edge yields at least one pixel; pixels are 4 bytes in blue, green, red
        // order at Stride bytes per row.
        int left = Math.Clamp((int)box.X - 2, 0, image.Width - 1);
        int right = Math.Clamp((int)box.Right + 2, 0, image.Width - 1);
        int top = Math.Clamp((int)box.Y - 2, 0, image.Height - 1);
        int bottom = Math.Clamp((int)box.Bottom + 2, 0, image.Height - 1);

        var rs = new List<byte>();
        var gs = new List<byte>();
        var bs = new List<byte>();
        void Take(int x, int y)
        {
            int o = y * image.Stride + x * 4;
            bs.Add(image.Pixels[o]);
            gs.Add(image.Pixels[o + 1]);
            rs.Add(image.Pixels[o + 2]);
        }
        // The ring is the border of that area; corner pixels are taken twice, which barely moves a
        // median.
        for (int x = left; x <= right; x++)
        {
            Take(x, top);
            Take(x, bottom);
        }
        for (int y = top; y <= bottom; y++)
        {
            Take(left, y);
            Take(right, y);
        }
        byte Median(List<byte> v) { v.Sort(); return v[v.Count / 2]; }
        // Each channel's median is taken separately, so the background need not be a colour that
        // occurs in the ring.
        byte br = Median(rs), bg = Median(gs), bb = Median(bs);

        // contrast is the largest sum of absolute channel differences from the background anywhere
        // in the area, from 0 to 765.
        int contrast = 0;
        for (int y = top; y <= bottom; y++)
            for (int x = left; x <= right; x++)
            {
                int o = y * image.Stride + x * 4;
                contrast = Math.Max(contrast, Math.Abs(image.Pixels[o] - bb)
                    + Math.Abs(image.Pixels[o + 1] - bg) + Math.Abs(image.Pixels[o + 2] - br));
            }
        long r = 0, g = 0, b = 0, count = 0;
        for (int y = top; y <= bottom; y++)
            for (int x = left; x <= right; x++)
            {
                int o = y * image.Stride + x * 4;
                int d = Math.Abs(image.Pixels[o] - bb) + Math.Abs(image.Pixels[o + 1] - bg)
                      + Math.Abs(image.Pixels[o + 2] - br);
                // Only pixels near that peak count as ink: with contrast 300, pixels at distance
                // 246 or more are averaged.
                if (d < contrast * 0.82)
                    continue;
                b += image.Pixels[o];
                g += image.Pixels[o + 1];
                r += image.Pixels[o + 2];
                count++;
            }
        // Illegible at this size: pale picks read as ink, and a pale ink on pale paper
        // is the invisible text the line exists to replace. Black costs nothing either way.
        Rgba ink = count == 0 || contrast < 60
            ? Rgba.Black
            : new Rgba((byte)(r / count), (byte)(g / count), (byte)(b / count), 255);
        // Both colours are returned fully opaque.
        return (new Rgba(br, bg, bb, 255), ink);
    }

    /// <summary>Graphic rectangles the scan area finder should see: ones no area already
    /// taken on the page covers by more than half.</summary>
    public static List<RectD> FreeGraphics(PdfDocument doc, int page, IReadOnlyList<RectD> graphics)
    {
        // Coverage is measured against the graphic's own area, so a 100 × 100 graphic is dropped
        // only when more than 5,000 square points of it lie under a single taken area; a large
        // graphic touched by a small area stays.
        List<RectD> taken = doc.TakenScanAreas(page);
        return graphics.Where(g => !taken.Any(t =>
        {
            // The fraction of the graphic the area covers, not how much the two share.
            double overlap = Math.Min(t.Right, g.Right) - Math.Max(t.X, g.X);
            double high = Math.Min(t.Bottom, g.Bottom) - Math.Max(t.Y, g.Y);
            return overlap > 0 && high > 0 && overlap * high > g.Width * g.Height * 0.5;
        })).ToList();
    }

    /// <summary>Coverage lines the scan area finder should see: ones whose centre no area
    /// already taken on the page holds.</summary>
    public static List<ScanLine> FreeLines(PdfDocument doc, int page,
        IReadOnlyList<ScanLine> lines)
    {
        // A line is dropped when its centre lies in a taken area, allowing half a point of
        // tolerance.
        List<RectD> taken = doc.TakenScanAreas(page);
        return lines.Where(l => !taken.Any(t =>
            t.Contains(new PointD(l.Bounds.X + l.Bounds.Width / 2,
                                  l.Bounds.Y + l.Bounds.Height / 2), tolerance: 0.5))).ToList();
    }

    /// <summary>How many pages OCR can hold in memory together. Each holds its rendering
    /// (~300 MB) and decoding from it (another ~430 MB).</summary>
    public static int PagesAtOnce(int? threads = null, long? memoryBytes = null) => (int)Math.Clamp(
        (memoryBytes ?? GC.GetGCMemoryInfo().TotalAvailableMemoryBytes) / 734_003_200,
        1, Math.Clamp((threads ?? Environment.ProcessorCount) / 2 - 1, 1, 8));

    /// <summary>Whether the page already carries text worth copying.</summary>
    public static bool HasTextLayer(PdfDocument doc, int page) =>
        // A Word export's pages carry only page numbers: words only if they exist to copy.
        doc.GetPageText(page).Count(c => !char.IsWhiteSpace(c)) >= 20;

    /// <summary>
    /// Returns words in PDF points and the mean engine confidence; a page skipped for already
    /// having text carries no words and the last flag set.
    /// </summary>
    public static OcrPageResult RecognizePage(PdfDocument doc, int page, IOcrEngine engine,
        string language, int dpi = 300, bool skipIfText = true)
    {
        // Checked per page: a page that already has text is not read again.
        if (skipIfText && HasTextLayer(doc, page))
            return new OcrPageResult(page, [], 0, true);
        // The render is capped at 40 Mpx, so a very large page still renders at a size
        // the engine can take.
        SizeD size = doc.GetPageSize(page);
        // For a 612 × 792 page the cap allows about 9.1x, so 300 dpi gives scale 4.17; a 2384 ×
        // 3370 page is capped near 2.23, which the engine is told is 161 dpi.
        double scale = Math.Min(dpi / 72.0, Math.Sqrt(4e7 / Math.Max(1, size.Width * size.Height)));
        RenderedPage image = doc.Render(page, scale);
        // The dpi the engine is told the image is at - the one its own text detection
        // needs to size characters.
        List<OcrWord> words = engine.Recognize(image, language, (int)Math.Round(scale * 72));
        // Kept words are divided by scale so they land in the same points the page uses.
        var keep = words
            // At least 20 sure, and a real box: lone OCR slivers on a picture read as
            // one-letter lines across the image. A NaN size fails the comparisons too.
            .Where(w => w.Confidence >= 20 && w.Box.Width > 1 && w.Box.Height > 1)
            // Back to PDF points.
            .Select(w => (w.Text, new RectD(
                w.Box.X / scale, w.Box.Y / scale, w.Box.Width / scale, w.Box.Height / scale)))
            .ToList();
        // The confidence is the mean over every word read, kept or not.
        return new OcrPageResult(
            page, keep, words.Count == 0 ? 0 : words.Average(w => w.Confidence), false);
    }

    /// <summary>What one batch of recognition left behind.</summary>
    public sealed record OcrRun(
        IReadOnlyDictionary<int, OcrPageResult> Pages,
        IReadOnlyList<int> Failed,
        bool Stopped,
        string? FirstProblem);

    /// <summary>Reads several pages at once; each worker runs the engine on one page at a
    /// time, so the engine must be safe to call from parallel tasks. A page that fails
    /// is retried once at a lower density.</summary>
    public static OcrRun ReadPages(PdfDocument doc, IReadOnlyList<int> pages,
        IOcrEngine engine, string language, int atOnce = 1, bool skipIfText = true,
        Action<int>? progress = null, CancellationToken stop = default)
    {
        // Workers write these concurrently; each page index is handed to exactly one worker, so no
        // key is written twice.
        var read = new System.Collections.Concurrent.ConcurrentDictionary<int, OcrPageResult>();
        var failed = new System.Collections.Concurrent.ConcurrentBag<int>();
        string? problem = null;
        // next starts at -1 so the first Interlocked.Increment hands out index 0.
        int next = -1, finished = 0;
        // Workers are clamped between 1 and the page count; with no pages, one worker starts and
        // finds nothing to do.
        int workers = Math.Clamp(atOnce, 1, Math.Max(1, pages.Count));
        // A Task per worker would answer to the thread pool, which OCR's own threads share:
        // each worker must get a real thread of its own.
        Task.WaitAll(Enumerable.Range(0, workers).Select(_ => Task.Factory.StartNew(() => {
            while (!stop.IsCancellationRequested)
            {
                int index = Interlocked.Increment(ref next);
                if (index >= pages.Count) break;
                int page = pages[index];
                try
                {
                    // The 200 dpi retry runs only when the first failure came without
                    // cancellation; a failing retry, or a failure after cancellation, reaches the
                    // outer handler.
                    try
                    {
                        read[page] = RecognizePage(doc, page, engine, language, skipIfText: skipIfText);
                    }
                    catch (Exception) when (!stop.IsCancellationRequested)
                    {
                        // A lower density may still read a page the first try failed on.
                        read[page] = RecognizePage(doc, page, engine, language, 200, skipIfText);
                    }
                }
                catch (Exception e)
                {
                    // Only the first failure's message is kept, set atomically while still null;
                    // every failed page is listed.
                    Interlocked.CompareExchange(ref problem, e.Message, null);
                    failed.Add(page);
                }
                // Progress gets the running count of finished pages, failures included, from any
                // worker thread, so calls may arrive out of order.
                progress?.Invoke(Interlocked.Increment(ref finished));
            }
        }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default)).ToArray());
        // Failed pages come back sorted; Stopped is true only when cancellation left pages
        // unfinished, so a cancel after the last page reports a complete run.
        return new OcrRun(read, failed.Order().ToList(),
            stop.IsCancellationRequested && finished < pages.Count, problem);
    }

    /// <summary>Adds the recognised text as an invisible layer; returns how many words
    /// were drawn across all non failed pages.</summary>
    public static int Apply(PdfDocument doc, IEnumerable<OcrPageResult> results)
    {
        int count = 0;
        foreach (OcrPageResult result in results)
        {
            // Pages with no words, including those skipped for already having text, add nothing.
            if (result.Words.Count == 0) continue;
            doc.AddInvisibleText(result.Page, result.Words);
            count += result.Words.Count;
        }
        return count;
    }
}
