/*
 * Turns a rendered page into an ink mask by comparing each pixel with the median paper color,
 * blanks the ink under the given word boxes, then sweeps the mask row by row and column by column
 * for long thin runs. Those runs become rule boxes in points and are erased from the mask. The ink
 * that is left is spread, flood-filled into clusters, filtered by size and amount of ink, and
 * merged where the boxes touch. Find is the only entry point; Ink, Rules, Spread and Median are
 * its steps and share nothing but the arrays passed between them. `scale` is pixels per point, so
 * every point constant is multiplied by it before it touches pixels, and every pixel box is
 * divided by it on the way out.
 */
namespace WindowsPdf.Core;

/// <summary>
/// Finds the graphics on a scanned page that are not words: straight horizontal and vertical rules, and the clusters of ink left once the words and the rules are cleared.
/// </summary>
public static class ScanGraphics
{
    // The shortest run, in points, that counts as a rule.
    private const double RuleLength = 60;

    // The thickest line, in points, that counts as a rule, and the least height or width a found rule is given.
    private const double RuleThickness = 6;

    /// <summary>
    /// The rules and ink clusters on the page, in points. The ink under each word, with a margin of 1.5 points, is ignored. The rules come first; after them come the clusters
    /// of the remaining ink, those that touch merged into one, and any covering 60% of the page or more left out.
    /// </summary>
    public static List<RectD> Find(RenderedPage image, double scale, IReadOnlyList<RectD> words)
    {
        var (w, h) = (image.Width, image.Height);
        // Pages under 8 pixels either way yield nothing, before any mask is built.
        if (w < 8 || h < 8) return [];
        var ink = Ink(image);
        foreach (var word in words)
        {
            // Word boxes are in points. After the 1.5-point margin is added, left and top are
            // floored, right and bottom are ceiled, and all are clamped to the image, so a word
            // partly off the page clears only its visible part. At scale 2 a word at X 10 and
            // width 20 clears columns 17 through 62.
            var (l, r) = (Math.Max(0, (int)((word.X - 1.5) * scale)), Math.Min(w, (int)Math.Ceiling((word.Right + 1.5) * scale)));
            for (var y = Math.Max(0, (int)((word.Y - 1.5) * scale)); y < Math.Min(h, (int)Math.Ceiling((word.Bottom + 1.5) * scale)); y++)
                if (r > l) Array.Clear(ink, y * w + l, r - l);
        }
        var found = new List<RectD>();
        // Both sweeps read the same mask, so a vertical rule crossing a horizontal one is found by
        // each; rules are erased only afterwards. At scale 2 a rule must run 120 pixels and be at
        // most 12 thick.
        var horizontal = Rules(ink, w, h, (int)(RuleLength * scale), (int)(RuleThickness * scale), true);
        var vertical = Rules(ink, w, h, (int)(RuleLength * scale), (int)(RuleThickness * scale), false);
        foreach (var (x0, y0, x1, y1) in horizontal.Concat(vertical))
        {
            // Erasing the rule pixels keeps them from being counted again as an ink cluster below.
            for (var y = y0; y < y1; y++) Array.Clear(ink, y * w + x0, x1 - x0);
            var box = new RectD(x0 / scale, y0 / scale, (x1 - x0) / scale, (y1 - y0) / scale);
            if (box.Height < RuleThickness) box = new RectD(box.X, box.Y - (RuleThickness - box.Height) / 2, box.Width, RuleThickness);
            if (box.Width < RuleThickness) box = new RectD(box.X - (RuleThickness - box.Width) / 2, box.Y, RuleThickness, box.Height);
            found.Add(box);
        }
        // Kept so the clusters can be inserted after the rules.
        var rules = found.Count;
        // The remaining ink, spread by 2.5 points, falls into connected clusters; each cluster's box is that of the ink inside it.
        var reach = Math.Max(1, (int)Math.Round(2.5 * scale));
        // After spreading, ink pixels up to 2 × reach + 1 apart along a row or column fall into
        // one cluster; at scale 2 reach is 5 pixels, so the gap is 11.
        var near = Spread(ink, w, h, reach);
        var seen = new bool[near.Length];
        var stack = new Stack<int>();
        var page = w / scale * (h / scale);
        var knots = new List<RectD>();
        // Each unseen spread pixel starts a fill over its four neighbours, driven by an explicit
        // stack so that a page-sized blob cannot exhaust the call stack.
        foreach (var start in Enumerable.Range(0, near.Length))
        {
            if (!near[start] || seen[start]) continue;
            int minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1, inkCount = 0;
            seen[start] = true; stack.Push(start);
            while (stack.Count > 0)
            {
                var i = stack.Pop();
                var (x, y) = (i % w, i / w);
                // The fill walks the spread mask, but only real ink is counted and widens the box,
                // so the box does not take in the reach margin.
                if (ink[i])
                {
                    inkCount++;
                    if (x < minX) minX = x; if (x > maxX) maxX = x; if (y < minY) minY = y; if (y > maxY) maxY = y;
                }
                void Visit(int n) { if (!seen[n] && near[n]) { seen[n] = true; stack.Push(n); } }
                if (x > 0) Visit(i - 1);
                if (x < w - 1) Visit(i + 1);
                if (y > 0) Visit(i - w);
                if (y < h - 1) Visit(i + w);
            }
            // The ink threshold is 12 square points, which at scale 2 is 48 pixels.
            if (maxX < 0 || inkCount < 12 * scale * scale) continue;    // too little ink to count
            var knot = new RectD(minX / scale, minY / scale, (maxX - minX + 1) / scale, (maxY - minY + 1) / scale);
            // Clusters narrower or shorter than 7 points are dropped.
            if (knot.Width < 7 || knot.Height < 7) continue;
            knots.Add(knot);
        }
        // Clusters whose boxes touch are folded into one.
        var merged = true;
        // After a merge the grown box may now touch one already passed, so the scan restarts from
        // the beginning until a full pass merges nothing. Boxes whose edges only meet count as
        // touching, because the comparisons use <=.
        while (merged)
        {
            merged = false;
            for (var i = 0; i < knots.Count && !merged; i++)
                for (var j = i + 1; j < knots.Count && !merged; j++)
                    if (knots[i].X <= knots[j].Right && knots[j].X <= knots[i].Right && knots[i].Y <= knots[j].Bottom && knots[j].Y <= knots[i].Bottom)
                    {
                        var (x, y) = (Math.Min(knots[i].X, knots[j].X), Math.Min(knots[i].Y, knots[j].Y));
                        knots[i] = new RectD(x, y, Math.Max(knots[i].Right, knots[j].Right) - x, Math.Max(knots[i].Bottom, knots[j].Bottom) - y);
                        knots.RemoveAt(j); merged = true;
                    }
        }
        // Clusters covering 60% or more of the page area are left out; inserting at `rules` keeps
        // every rule ahead of every cluster.
        found.InsertRange(rules, knots.Where(d => d.Width * d.Height < page * 0.6));
        return found;
    }

    // Which pixels are ink: those differing by more than 48 in any channel from the paper's color, taken as the median of each channel over every third pixel of every
    // third row.
    private static bool[] Ink(RenderedPage image)
    {
        // Per-channel histograms over a one-in-nine sample, with `counts` holding the first byte
        // of each pixel. Pixels are read as 4 bytes each, with `Stride` bytes per row, and only
        // the first three bytes are used.
        Span<int> counts = stackalloc int[256], green = stackalloc int[256], blue = stackalloc int[256];
        for (var y = 0; y < image.Height; y += 3)
            for (var x = 0; x < image.Width; x += 3)
            {
                var i = y * image.Stride + x * 4;
                counts[image.Pixels[i]]++; green[image.Pixels[i + 1]]++; blue[image.Pixels[i + 2]]++;
            }
        // On a mostly blank page the median of each channel lands on the paper color.
        var (paperR, paperG, paperB) = (Median(counts), Median(green), Median(blue));
        var ink = new bool[image.Width * image.Height];
        for (var y = 0; y < image.Height; y++)
            for (var x = 0; x < image.Width; x++)
            {
                var i = y * image.Stride + x * 4;
                // A pixel is ink when its largest channel difference exceeds 48: against paper at
                // 250, a channel at 202 is not ink and one at 201 is.
                ink[y * image.Width + x] = Math.Max(Math.Abs(image.Pixels[i] - paperR), Math.Max(Math.Abs(image.Pixels[i + 1] - paperG), Math.Abs(image.Pixels[i + 2] - paperB))) > 48;
            }
        return ink;
    }

    // The straight runs of ink at least `length` long that are no thicker than `thickness`, as boxes (left, top, right, bottom; right and bottom exclusive) in pixel
    // coordinates — rows swept for the horizontal ones and columns for the vertical ones, a gap of up to three pixels allowed inside a run so a line broken by another
    // stroke crossing it still counts once.
    private static List<(int x0, int y0, int x1, int y1)> Rules(bool[] ink, int w, int h, int length, int thickness, bool horizontal)
    {
        // `lines` are the lines swept and `span` is their length; for vertical rules x and y swap
        // roles.
        var (lines, span) = horizontal ? (h, w) : (w, h);
        var done = new List<(int x0, int y0, int x1, int y1)>();
        var open = new List<(int x0, int x1, int from, int line)>();
        for (var line = 0; line < lines; line++)
        {
            var runs = new List<(int from, int to)>();
            var start = -1; var gap = 0;
            // Running one step past the end gives an unlit sentinel that closes any run touching
            // the edge.
            for (var at = 0; at <= span; at++)
            {
                var lit = at < span && (horizontal ? ink[line * w + at] : ink[at * w + line]);
                if (lit) { if (start < 0) start = at; gap = 0; }
                else if (start >= 0 && (++gap > 3 || at >= span))
                {
                    // A run closes after four unlit pixels in a row or at the edge. Its exclusive
                    // end is the last lit pixel plus one, so a run lit over 10–129 and closed at
                    // 133 with a gap of 4 ends at 130. Runs shorter than `length` are dropped.
                    if (at - gap + 1 - start >= length) runs.Add((start, at - gap + 1));
                    start = -1; gap = 0;
                }
            }
            var continued = new List<(int x0, int x1, int from, int line)>();
            foreach (var run in runs)
            {
                // A run extends an open band whose last line is at most two back and whose span
                // overlaps its own. The band's span grows to the union and keeps its first line,
                // and each band is taken by at most one run.
                var join = open.FindIndex(o => o.line >= line - 2 && run.from < o.x1 && run.to > o.x0);
                if (join < 0) continued.Add((run.from, run.to, line, line));
                else { var o = open[join]; open.RemoveAt(join); continued.Add((Math.Min(run.from, o.x0), Math.Max(run.to, o.x1), o.from, line)); }
            }
            // An unextended band last seen on the previous line stays open one more line, so a
            // band may skip a single line with no run in it; older bands are closed.
            foreach (var o in open)
                if (o.line >= line - 1) continued.Add((o.x0, o.x1, o.from, o.line));
                else Accept(o);
            open = continued;
        }
        // Bands still open after the last line are closed too.
        foreach (var o in open) Accept(o);
        return done;

        void Accept((int x0, int x1, int from, int line) r)
        {
            // Bands spanning more lines than `thickness` are dropped, so a solid block of ink is
            // not taken for a rule. The box covers the first through the last line inclusive.
            if (r.line - r.from + 1 > thickness) return;
            done.Add(horizontal ? (r.x0, r.from, r.x1, r.line + 1) : (r.from, r.x0, r.line + 1, r.x1));
        }
    }

    /// <summary>
    /// Sets a pixel when ink lies within `reach` pixels of it along both axes, a square
    /// neighbourhood. A row pass followed by a column pass keeps the cost independent of reach.
    /// </summary>
    private static bool[] Spread(bool[] ink, int w, int h, int reach)
    {
        var near = new bool[ink.Length];
        // Across each row, then down each column of the result — each to the reach either side of it.
        for (var y = 0; y < h; y++)
        {
            // Starting `last` just out of reach keeps the row's first pixels unset until ink is
            // met.
            var last = -reach - 1;
            for (var x = 0; x < w; x++) { if (ink[y * w + x]) last = x; near[y * w + x] = x - last <= reach; }
            last = w + reach;
            // The backward pass covers ink lying to the right, and OR-ing keeps what the forward
            // pass set.
            for (var x = w - 1; x >= 0; x--) { if (ink[y * w + x]) last = x; near[y * w + x] |= last - x <= reach; }
        }
        var whole = new bool[ink.Length];
        for (var x = 0; x < w; x++)
        {
            var last = -reach - 1;
            for (var y = 0; y < h; y++) { if (near[y * w + x]) last = y; whole[y * w + x] = y - last <= reach; }
            last = h + reach;
            for (var y = h - 1; y >= 0; y--) { if (near[y * w + x]) last = y; whole[y * w + x] |= last - y <= reach; }
        }
        return whole;
    }

    /// <summary>
    /// Returns the first level at which the running count reaches half the total; all-zero counts
    /// give 0.
    /// </summary>
    internal static int Median(ReadOnlySpan<int> counts)
    {
        long total = 0, seen = 0;
        foreach (var count in counts) total += count;
        for (var level = 0; level < 256; level++)
            if ((seen += counts[level]) * 2 >= total) return level;
        return 255;
    }
}
