/*
 * Turns a rendered page into words, each with a box and a confidence, in two model passes.
 * FindLines scales the page to a multiple of 32, runs the detector, and flood-fills its map into
 * line boxes in page pixels. Recognize groups those boxes by the patch width they need and passes
 * batches to ReadBatch, which runs the reader and decodes its per-frame scores into words. Fill
 * copies and normalises pixels for both models, and Tighten shrinks each decoded word to its own
 * ink. Start picks a device by reading a test page, and both model runs share one lock.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System.Text;

namespace WindowsPdf.Core;

/// <summary>
/// PP-OCRv5 on the graphics card: find the lines, then read them. Two models and the reader's dictionary.
/// </summary>
public sealed class GpuOcrEngine : IOcrEngine, IDisposable
{
    /// <summary>
    /// Both sessions are opened on the same device in the constructor and released together in
    /// Dispose.
    /// </summary>
    private readonly InferenceSession _detect;
    private readonly InferenceSession _read;

    /// <summary>The model pair and the reader's dictionary.</summary>
    private const string DetectModel = "ch_PP-OCRv5_mobile_det.onnx";
    private const string ReadModel = "latin_PP-OCRv5_rec_mobile_infer.onnx";
    private const string Dictionary = "ppocrv5_latin_dict.txt";

    /// <summary>Recognition height, and the step that patch widths are rounded up to.</summary>
    private const int RecHeight = 48;
    /// <summary>
    /// A patch that needs 500 pixels lands in the 640-wide group, since (500 + 319) / 320 * 320 =
    /// 640.
    /// </summary>
    private const int RecWidthStep = 320;

    /// <summary>How many words go to the card at once, and the widest a group of patches is drawn.</summary>
    private const int RecBatch = 8;
    private const int RecMaxWidth = 3200;

    /// <summary>Detection never looks at more than this many pixels a side; anything bigger is shrunk first.</summary>
    private const int DetMaxSide = 2560;

    /// <summary>How much a line is stretched across when it is scaled to the recognition height.</summary>
    private const double Stretch = 1.5;

    /// <summary>PaddleOCR's <c>--det_db_unclip_ratio</c> default: how far past the detected text the box reaches.</summary>
    private const float DetUnclip = 1.4f;

    /// <summary>PaddleOCR's defaults: a pixel is text above <c>det_db_thresh</c>; a finished box is kept when at least <c>det_db_box_thresh</c> of its pixels are.</summary>
    private const float DetThreshold = 0.3f;
    private const float DetBoxThreshold = 0.5f;

    /// <summary>
    /// The codes CanRead accepts and Languages lists; the comparison is ordinal, so case and the
    /// exact form of a regional tag must match.
    /// </summary>
    private static readonly HashSet<string> s_latin = new(StringComparer.Ordinal)
        { "cs", // Czech
            "da", // Danish
            "de", // German
            "en", // English
            "es", // Spanish
            "et", // Estonian
            "fi", // Finnish
            "fr", // French
            "fr-CA", // French (Canada)
            "ga", // Irish
            "hr", // Croatian
            "hu", // Hungarian
            "is", // Icelandic
            "it", // Italian
            "lt", // Lithuanian
            "lv", // Latvian
            "nl", // Dutch
            "no", // Norwegian
            "pl", // Polish
            "pt", // Portuguese
            "pt-BR", // Portuguese (Brazil)
            "ro", // Romanian
            "sk", // Slovak
            "sl", // Slovenian
            "sq", // Albanian
            "sr", // Serbian
            "sv", // Swedish
            "sw", // Swahili
            "tl", // Tagalog
            "tr", // Turkish
            "vi", // Vietnamese
            "zu", // Zulu
        };

    public int Device { get; }

    /// <summary>
    /// Device is -1 only for an engine made by OnProcessor.
    /// </summary>
    public string Name => Device < 0 ? "Processor OCR" : "Card OCR";

    /// <summary>
    /// A fresh sorted copy is built on every read of the property.
    /// </summary>
    public IReadOnlyList<string> Languages => s_latin.OrderBy(s => s).ToList();

    /// <summary>True when every language of a '+'-joined list is one this engine reads.</summary>
    public static bool CanRead(string language) => language.Split('+').All(s_latin.Contains);

    /// <summary>Next to the program.</summary>
    public static string ModelFolder => Path.Combine(AppContext.BaseDirectory, "gpu-ocr");

    /// <summary>
    /// True only when all three files exist; their contents are not checked.
    /// </summary>
    public static bool IsInstalled(string? folder = null)
    {
        folder ??= ModelFolder;
        return new[] { DetectModel, ReadModel, Dictionary }.All(f => File.Exists(Path.Combine(folder, f)));
    }

    /// <summary>
    /// Tries the first three devices Windows offers in turn, reads the rendered test page on each, and
    /// keeps the first engine whose words on it come back. A software GPU driver loads a model fine and
    /// then returns numbers that mean nothing, so loading proves nothing; the test page does.
    /// </summary>
    public static GpuOcrEngine Start(Func<(RenderedPage Page, string[] Words)> selfTest, string? folder = null)
    {
        folder ??= ModelFolder;
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("OCR on the GPU runs under DirectML, which is Windows-only.");
        if (!IsInstalled(folder)) throw new FileNotFoundException("The OCR models are not here yet.");

        // One entry per device, so the final exception carries every device's result.
        var failed = new List<string>();
        // The test page is rendered once and the same page is read on every device.
        var (page, checks) = selfTest();
        // Adapters 0, 1 and 2 are tried in order, and the first that passes is returned without
        // trying the rest.
        for (var device = 0; device < 3; device++)
        {
            GpuOcrEngine? engine = null;
            try
            {
                engine = new GpuOcrEngine(folder, device);
                // A device passes only when every expected word appears, ignoring case, somewhere
                // in the space-joined reading; an empty check list passes the first device that
                // loads.
                var read = string.Join(" ", engine.Recognize(page, "eng", 150).Select(w => w.Text));
                if (checks.All(w => read.Contains(w, StringComparison.OrdinalIgnoreCase))) return engine;
                failed.Add($"device {device} read it as '{read}'");
            }
            catch (Exception ex)
            {
                // Only the first line of the message is kept, so each device takes one line in the
                // report.
                failed.Add($"device {device}: {ex.Message.Split('\n')[0]}");
            }

            // Runs after both a failed check and an exception; the engine is null here when the
            // constructor itself threw.
            engine?.Dispose();
        }

        // Reached only when all three devices failed; the message lists each one on its own line.
        throw new InvalidOperationException(string.Join("\n", failed));
    }

    /// <summary>Runs both models on the processor.</summary>
    internal static GpuOcrEngine OnProcessor(string? folder = null) => new(folder ?? ModelFolder, -1);

    /// <param name="device">The DirectML adapter index, or -1 for the processor.</param>
    private GpuOcrEngine(string folder, int device)
    {
        // A missing file or a failed session load throws out of the constructor, which Start
        // catches per device.
        Device = device;
        _detect = new InferenceSession(Path.Combine(folder, DetectModel), Options(device));
        _read = new InferenceSession(Path.Combine(folder, ReadModel), Options(device));
        // Line i of the dictionary is class i + 1 of the reader, because class 0 is the blank (see
        // ReadBatch).
        _letters = File.ReadAllLines(Path.Combine(folder, Dictionary), Encoding.UTF8);
    }

    public void Dispose()
    {
        // The dictionary is a plain array and needs no release.
        _detect.Dispose();
        _read.Dispose();
    }

    public List<OcrWord> Recognize(RenderedPage image, string language, int dpi)
    {
        // Boxes come back in page pixels, already widened by the unclip margin.
        var lines = FindLines(image);
        var words = new List<OcrWord>();

        // Cards run a batch of at most eight in one go, and a batch as wide as its widest patch: one long
        // word draws its narrow neighbours out to its own width as well. So patches that need a similar
        // width are read together.
        var groups = lines.Select(box => (box, Math.Min(RecMaxWidth, (int)Math.Ceiling(box.Width * RecHeight * Stretch / Math.Max(1, box.Height))))).ToList()
            .GroupBy(c => Math.Min(RecMaxWidth, (c.Item2 + RecWidthStep - 1) / RecWidthStep * RecWidthStep));

        // Example: a box 200 wide and 40 high needs ceil(200 * 48 * 1.5 / 40) = 360 pixels and
        // joins group 640. Each group is cut into chunks of at most eight, and the batch width is
        // never below 320.
        foreach (var group in groups)
        foreach (var batch in group.Chunk(RecBatch))
            words.AddRange(ReadBatch(image, batch.Select(b => b.box).ToArray(), Math.Max(RecWidthStep, group.Key)));

        // Grouping by width has mixed up the reading order, so all words are sorted by top edge
        // and then by left edge.
        return words.OrderBy(w => w.Box.Y).ThenBy(w => w.Box.X).ToList();
    }

    // The shape PaddleOCR's DBPostProcess uses, to the same constants: a pixel is text above 0.3, the
    // box grows by unclip_ratio times area over perimeter, and boxes below 4 pixels a side are thrown out.
    private List<RectD> FindLines(RenderedPage image)
    {
        // The scale never goes above 1. A 5000 × 3000 page gets 0.512 and becomes a 2560 × 1536
        // tensor.
        var scale = Math.Min(1.0, DetMaxSide / (double)Math.Max(image.Width, image.Height));
        // Each side is rounded to the nearest multiple of 32, at least 32, so the aspect ratio can
        // shift slightly.
        var width = Math.Max(32, (int)Math.Round(image.Width * scale / 32) * 32);
        var height = Math.Max(32, (int)Math.Round(image.Height * scale / 32) * 32);

        // Layout is batch, channel, row, column, with a single image.
        var tensor = new DenseTensor<float>([1, 3, height, width]);
        // The whole page fills the whole tensor from offset 0, with row width and plane size equal
        // to the target size.
        Fill(tensor.Buffer.Span, 0, width, image, new RectD(0, 0, image.Width, image.Height), width, height,
            [0.485f, 0.456f, 0.406f], [0.229f, 0.224f, 0.225f], width, height);

        // One model at a time: the reader gets the card only after this has given it back.
        float[] map;
        // The same lock guards the reader in ReadBatch, so one engine never runs both sessions at
        // once, even when called from several threads.
        lock (_run)
        using (var output = _detect.Run([NamedOnnxValue.CreateFromTensor(_detect.InputMetadata.Keys.First(), tensor)]))
            map = output[0].AsTensor<float>().ToArray();

        // The indexing below assumes exactly one score per tensor pixel, row by row.
        if (map.Length != width * height) throw new InvalidOperationException("The detector returned a map of the wrong size.");

        // A card whose drivers have gone wrong says nothing at all: no exception, no obviously broken
        // output, just a map of NaN.
        if (map.Any(float.IsNaN)) throw new InvalidOperationException("The card returned numbers that could not be right.");

        // Marks pixels already claimed by a region, so each pixel is counted in at most one box.
        var seen = new bool[map.Length];
        var boxes = new List<RectD>();
        var stack = new Stack<int>();

        // A pixel is marked when pushed rather than when popped, so none enters the stack twice.
        void Visit(int k)
        {
            if (seen[k] || map[k] <= DetThreshold) return;
            seen[k] = true;
            stack.Push(k);
        }

        // Factors from tensor pixels back to page pixels. They differ per axis because rounding to
        // 32 changes the aspect ratio.
        var toPageX = (double)image.Width / width;
        var toPageY = (double)image.Height / height;
        // Every unclaimed pixel above the threshold seeds a new 4-connected region. The explicit
        // stack keeps large regions off the call stack.
        for (var start = 0; start < map.Length; start++)
        {
            if (seen[start] || map[start] <= DetThreshold) continue;

            int left = int.MaxValue, top = int.MaxValue, right = 0, bottom = 0, pixels = 0;
            double score = 0;
            seen[start] = true;
            stack.Push(start);
            while (stack.Count > 0)
            {
                var k = stack.Pop();
                var x = k % width;
                var y = k / width;
                if (x < left) left = x;
                if (x > right) right = x;
                if (y < top) top = y;
                if (y > bottom) bottom = y;
                score += map[k];
                pixels++;
                // The x checks stop a neighbour step from wrapping onto the next or previous row.
                if (x > 0) Visit(k - 1);
                if (x < width - 1) Visit(k + 1);
                if (y > 0) Visit(k - width);
                if (y < height - 1) Visit(k + width);
            }

            // The extents are inclusive, so a single pixel is 1 wide.
            double w = right - left + 1;
            double h = bottom - top + 1;
            // Regions under 4 map pixels a side are dropped, as are regions whose mean score is
            // below 0.5.
            if (w < 4 || h < 4 || score / pixels < DetBoxThreshold) continue;

            // The margin is area times the ratio over the perimeter. A 100 × 20 region grows by
            // 2000 * 1.4 / 240 ≈ 11.7 map pixels on every side.
            var grow = w * h * DetUnclip / (2 * (w + h));
            // The grown box is clamped to the page; its right and bottom edges use right + 1 and
            // bottom + 1 because the extents are inclusive.
            var pageX = Math.Max(0, (left - grow) * toPageX);
            var pageY = Math.Max(0, (top - grow) * toPageY);
            boxes.Add(new RectD(pageX, pageY, Math.Min(image.Width, (right + 1 + grow) * toPageX) - pageX, Math.Min(image.Height, (bottom + 1 + grow) * toPageY) - pageY));
        }

        return boxes;
    }

    /// <summary>
    /// Writes a width × height resample of `from` into one image's planes, beginning at `start`.
    /// rowWidth and the plane size can exceed width, so the rest of a narrow patch's row keeps the
    /// tensor's initial zero, which after normalisation equals a mid-grey pixel.
    /// </summary>
    private static void Fill(Span<float> target, int start, int rowWidth, RenderedPage image, RectD from, int width, int height,
        float[] mean, float[] spread, int planeWidth, int planeHeight)
    {
        var planeSize = planeWidth * planeHeight;
        // Page pixels per target pixel; above 1 the page is shrunk, at or below 1 it is enlarged.
        var stepX = from.Width / width;
        var stepY = from.Height / height;
        // Three channel accumulators; the fourth byte of each 4-byte page pixel is never read.
        Span<float> pixel = stackalloc float[3];
        for (var row = 0; row < height; row++)
        {
            // Where this target pixel falls on the page, and how much of the page it stands for.
            double top = from.Y + row * stepY, bottom = top + Math.Max(1, stepY);
            for (var col = 0; col < width; col++)
            {
                double left = from.X + col * stepX, right = left + Math.Max(1, stepX);
                pixel.Clear();

                // One page pixel for one target pixel: interpolate, so the small letters are
                // not aliased away before the recogniser sees them.
                if (stepX <= 1.01 && stepY <= 1.01)
                {
                    // Maps the target pixel's centre onto page coordinates, clamped to the page.
                    var sx = Math.Clamp(from.X + (col + 0.5) * stepX - 0.5, 0, image.Width - 1.0);
                    var sy = Math.Clamp(from.Y + (row + 0.5) * stepY - 0.5, 0, image.Height - 1.0);
                    // x1 and y1 are clamped, so the last row and column blend with themselves.
                    int x0 = (int)sx, y0 = (int)sy, x1 = Math.Min(x0 + 1, image.Width - 1), y1 = Math.Min(y0 + 1, image.Height - 1);
                    var fx = (float)(sx - x0);
                    var fy = (float)(sy - y0);
                    for (var channel = 0; channel < 3; channel++)
                    {
                        var top2 = image.Pixels[y0 * image.Stride + x0 * 4 + channel] * (1 - fx) + image.Pixels[y0 * image.Stride + x1 * 4 + channel] * fx;
                        var bottom2 = image.Pixels[y1 * image.Stride + x0 * 4 + channel] * (1 - fx) + image.Pixels[y1 * image.Stride + x1 * 4 + channel] * fx;
                        pixel[channel] = top2 * (1 - fy) + bottom2 * fy;
                    }
                }
                else
                {
                    // Averages every page pixel the target pixel covers. With stepX = 2.5 and
                    // from.X = 0, column 1 spans 2.5 to 5.0 and takes x = 2, 3 and 4.
                    var samples = 0;
                    for (var y = Math.Clamp((int)top, 0, image.Height - 1); y < Math.Min(image.Height, (int)Math.Ceiling(bottom)); y++)
                    for (var x = Math.Clamp((int)left, 0, image.Width - 1); x < Math.Min(image.Width, (int)Math.Ceiling(right)); x++)
                    {
                        var at = y * image.Stride + x * 4;
                        pixel[0] += image.Pixels[at];
                        pixel[1] += image.Pixels[at + 1];
                        pixel[2] += image.Pixels[at + 2];
                        samples++;
                    }

                    // samples is 0 only when the span lies wholly off the page, and the pixel then
                    // stays 0.
                    if (samples > 0) { pixel[0] /= samples; pixel[1] /= samples; pixel[2] /= samples; }
                }

                // Planar layout: channel c of a pixel sits at start + c * planeSize + row *
                // rowWidth + col.
                for (var channel = 0; channel < 3; channel++)
                    target[start + channel * planeSize + row * rowWidth + col] = (pixel[channel] / 255f - mean[channel]) / spread[channel];
            }
        }
    }

    /// <summary>Reads one batch of patches, each scaled to the recognition height and padded out to the batch's width.</summary>
    private List<OcrWord> ReadBatch(RenderedPage image, RectD[] boxes, int width)
    {
        // The batch always has eight rows; unused rows stay zero and their output is never
        // decoded, since the loops run only over boxes.Length.
        var tensor = new DenseTensor<float>([RecBatch, 3, RecHeight, width]);
        var used = new int[boxes.Length];
        for (var i = 0; i < boxes.Length; i++)
        {
            // Each patch keeps its own stretched width, clamped to 8..width, and the rest of the
            // row is padding.
            used[i] = Math.Clamp((int)Math.Ceiling(boxes[i].Width * RecHeight * Stretch / Math.Max(1, boxes[i].Height)), 8, width);
            Fill(tensor.Buffer.Span, i * 3 * RecHeight * width, width, image, boxes[i], used[i], RecHeight,
                [0.5f, 0.5f, 0.5f], [0.5f, 0.5f, 0.5f], width, RecHeight);
        }

        // The reader too runs one at a time.
        int frames, classes;
        float[] output;
        lock (_run)
        using (var result = _read.Run([NamedOnnxValue.CreateFromTensor(_read.InputMetadata.Keys.First(), tensor)]))
        {
            var scores = result[0].AsTensor<float>();
            // Output is laid out as batch × frames × classes, with frames running across the patch
            // width.
            frames = scores.Dimensions[1];
            classes = scores.Dimensions[2];
            output = scores.ToArray();
        }

        // Class 0 is the blank; a class past the end of the dictionary, when the reader has one,
        // is decoded as a space.
        if (classes != _letters.Length + 2 && classes != _letters.Length + 1) throw new InvalidOperationException("The reader returned scores for the wrong number of letters.");

        var words = new List<OcrWord>();
        for (var word = 0; word < boxes.Length; word++)
        {
            // Page pixels per output frame. Width 640 over 80 frames is 8 tensor pixels per frame;
            // a box 200 pixels wide drawn 360 wide turns that into about 4.4 page pixels.
            var perStep = (double)width / frames * boxes[word].Width / used[word];

            // One letter per run of the same class, the blank (index 0) between repeats, and a space
            // ending the word.
            var text = new StringBuilder();
            // first and last are the frames the current word spans; previous is the class of the
            // last frame, used to collapse repeats.
            int first = -1, last = -1, previous = 0, letters = 0;
            double confidence = 0;

            // Emits the word built so far, if any, and always resets, so back-to-back spaces
            // produce nothing.
            void EndWord()
            {
                if (text.Length > 0)
                {
                    // The left edge is at the word's first frame; the right edge, just past its
                    // last frame, is clamped to the line box, with a width of at least 1.
                    var left = boxes[word].X + first * perStep;
                    var right = boxes[word].X + (last + 1) * perStep;
                    var extent = new RectD(left, boxes[word].Y, Math.Max(1, Math.Min(right, boxes[word].Right) - left), boxes[word].Height);

                    // A patch is cut from the whole line's height, so the word's box is tightened to its own ink.
                    extent = Tighten(image, extent, boxes[word], perStep);
                    // The confidence is the mean winning score over the word's letters, times 100.
                    words.Add(new OcrWord(text.ToString(), extent, (float)(confidence / letters * 100)));
                }

                text.Clear();
                first = last = -1;
                letters = 0;
                confidence = 0;
            }

            for (var step = 0; step < frames; step++)
            {
                // Flat offset of this frame in the batch × frames × classes output.
                var at = (word * frames + step) * classes;
                var best = 0;
                // Picks the top class by strict comparison, so a tie goes to the lower index and
                // the blank wins ties.
                var top = output[at];
                for (var i = 1; i < classes; i++)
                    if (output[at + i] > top) { top = output[at + i]; best = i; }

                // A NaN here means the card's driver has gone wrong.
                if (float.IsNaN(top)) throw new InvalidOperationException("The card returned numbers that could not be right.");

                // A letter is added only when the class changes, so the frames a, a, blank, a read
                // as "aa".
                if (best != 0 && best != previous)
                {
                    // An index past the dictionary is treated as a space.
                    var letter = best - 1 < _letters.Length ? _letters[best - 1] : " ";
                    // A whitespace entry closes the current word instead of being added to it.
                    if (string.IsNullOrWhiteSpace(letter)) EndWord();
                    else
                    {
                        if (first < 0) first = step;
                        text.Append(letter);
                        confidence += top;
                        letters++;
                        last = step;
                    }
                }
                else if (best != 0 && text.Length > 0)
                {
                    // Further frames of the same letter stretch the word's right edge without
                    // adding text.
                    last = step;
                }

                previous = best;
            }

            // Emits the patch's last word, which no space has closed.
            EndWord();
        }

        return words;
    }

    /// <summary>
    /// Shared by FindLines and ReadBatch.
    /// </summary>
    private readonly object _run = new();

    private static SessionOptions Options(int device)
    {
        // Every engine gets full graph optimisation and sequential execution; only the device
        // choice differs.
        var options = new SessionOptions { GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL, ExecutionMode = ExecutionMode.ORT_SEQUENTIAL };
        if (device >= 0)
        {
            // DirectML runs with memory patterns off.
            options.EnableMemoryPattern = false;
            // Adds DirectML on the adapter with this index; with -1 the session stays on the
            // processor.
            options.AppendExecutionProvider_DML(device);
        }

        return options;
    }

    /// <summary>
    /// Shrinks a word's box to its own ink: the rows that run out from the middle of the line without a
    /// long gap, and the columns inked within those rows.
    /// </summary>
    private static RectD Tighten(RenderedPage image, RectD word, RectD line, double slack)
    {
        // Both are assigned before Inked is first called.
        int paper, need;

        // Brightness of one pixel.
        int Light(int x, int y) { var o = y * image.Stride + x * 4; return (image.Pixels[o] * 29 + image.Pixels[o + 1] * 150 + image.Pixels[o + 2] * 77) >> 8; }

        // A pixel is ink when it stands far enough from the paper.
        bool Inked(int x, int y) => Math.Abs(Light(x, y) - paper) > need;

        // The crop widens the word by one frame on the left and half a frame on the right, and
        // spans the whole line's height.
        var left = Math.Clamp((int)(word.X - slack), 0, image.Width - 1);
        var right = Math.Clamp((int)Math.Ceiling(word.Right + slack * 0.5), 1, image.Width);
        var first = Math.Clamp((int)line.Y, 0, image.Height - 1);
        var last = Math.Clamp((int)Math.Ceiling(line.Bottom), 1, image.Height);
        // A crop under 2 pixels either way is left as it was.
        if (right - left < 2 || last - first < 2) return word;

        // The paper is the median brightness along the crop's top and bottom rows.
        var samples = new List<int>();
        for (var x = left; x < right; x++) { samples.Add(Light(x, first)); samples.Add(Light(x, last - 1)); }
        samples.Sort();
        // Median of the top and bottom rows of the crop.
        paper = samples[samples.Count / 2];
        var contrast = 0;
        for (var y = first; y < last; y++)
        for (var x = left; x < right; x++) contrast = Math.Max(contrast, Math.Abs(Light(x, y) - paper));
        // contrast is the largest difference from the paper anywhere in the crop.
        if (contrast < 40) return word; // a blank crop, or ink too faint to judge

        // A pixel is ink when it differs from the paper by more than 40% of the contrast; a
        // contrast of 200 gives 80.
        need = contrast * 2 / 5;

        // Which rows of the crop hold any ink.
        var rows = new bool[last - first];
        for (var y = first; y < last; y++)
            for (var x = left; x < right && !rows[y - first]; x++) rows[y - first] = Inked(x, y);

        // From the middle row out, the ink runs until `gap` empty rows in a row; beyond that lie the
        // lines above and below.
        var floor = (last - first) / 2;
        // For a 48-row crop the walk starts at row 24 and stops after 6 empty rows.
        var gap = Math.Max(2, (last - first) / 8);

        var deepUpper = -1;
        var deepLower = -1;
        // Empty rows are counted only after ink has been met, so a blank middle row does not end
        // the walk early.
        for (int y = floor, gone = 0; y >= 0 && gone < gap; y--)
        {
            if (rows[y]) { deepUpper = y; gone = 0; }
            else if (deepUpper >= 0) gone++;
        }

        for (int y = floor, gone = 0; y < rows.Length && gone < gap; y++)
        {
            if (rows[y]) { deepLower = y; gone = 0; }
            else if (deepLower >= 0) gone++;
        }

        // With no ink reachable from the middle, the word keeps its box.
        if (deepUpper < 0 && deepLower < 0) return word;
        // If only one direction found ink, the other falls back to the outermost inked row in the
        // crop.
        if (deepUpper < 0) deepUpper = Array.IndexOf(rows, true);
        if (deepLower < 0) deepLower = Array.LastIndexOf(rows, true);

        var top = deepUpper;
        var bottom = deepLower;

        // The width shrinks to the columns that hold ink within that height.
        var found = -1;
        var done = -1;
        // found and done end up as the first and last inked columns, in page x.
        for (var x = left; x < right; x++)
        {
            var hit = false;
            for (var y = first + top; y <= first + bottom && !hit; y++) hit = Inked(x, y);
            if (!hit) continue;
            if (found < 0) found = x;
            done = x;
        }

        // The result is in page pixels; the box is kept as it was when no column held ink.
        return found < 0 || bottom < top ? word : new RectD(found, first + top, done - found + 1, bottom - top + 1);
    }
    /// <summary>
    /// Indexed as class - 1 when decoding the reader's output.
    /// </summary>
    private readonly string[] _letters;
}
