/*
 * Recognises words on rendered page images with one of two IOcrEngine implementations, and both
 * receive the page through BmpEncoder as the same 24-bit bitmap. The library engine hands those
 * bytes to the engine in-process. The command-line engine writes them to a temporary file, runs
 * the executable with tab-separated output and parses its word rows. OcrEngines.Detect prefers the
 * library engine on 64-bit Windows when its native library and bundled language data sit beside
 * the host; otherwise it uses an executable found on PATH or in fixed folders. WithGraphicsCard
 * can put a graphics-card engine in front of either.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using Tesseract;

namespace WindowsPdf.Core;

/// <summary>
/// A recognised word: its text, its box on the rendered page and the
/// engine's confidence. Two engines produce these – the engine's library
/// bound in-process, and its executable driven through pipes.
/// </summary>
public sealed record OcrWord(string Text, RectD Box, float Confidence);

/// <summary>What a language pass found on one page.</summary>
public sealed record OcrPageResult(
    int Page, List<(string Text, RectD Box)> Words, double MeanConfidence, bool Skipped);

/// <summary>Encodes a rendered page as an uncompressed 24-bit bitmap – a
/// format the engine reads on its command line and through its library
/// alike, with no codec dependency of its own.</summary>
public static class BmpEncoder
{
    public static byte[] Encode(RenderedPage page)
    {
        int width = page.Width, height = page.Height;
        // For example, a width of 101 gives 303 bytes of pixels, which rounds up to 304.
        int row = (width * 3 + 3) & ~3; // Rows pad to four bytes.
        int pixels = row * height;
        // The 54 bytes are the 14-byte file header and the 40-byte info header. The new array
        // starts zeroed, so header fields left unset and the row padding stay 0.
        var bmp = new byte[54 + pixels];
        void I32(int offset, int v) => BitConverter.TryWriteBytes(bmp.AsSpan(offset, 4), v);
        bmp[0] = (byte)'B'; bmp[1] = (byte)'M';
        I32(2, bmp.Length);
        I32(10, 54);            // Pixel data offset.
        I32(14, 40);            // Info header size.
        I32(18, width); I32(22, height);
        bmp[26] = 1;            // Planes.
        bmp[28] = 24;           // Bits per pixel.
        I32(34, pixels);
        I32(38, 11811); I32(42, 11811); // 300 dpi in pixels per metre.
        for (int y = 0; y < height; y++)
        {
            // Source pixels are four bytes each, in blue, green, red order, in rows Stride bytes
            // apart; the fourth byte of each pixel is dropped.
            int source = y * page.Stride;
            int target = 54 + (height - 1 - y) * row; // BMP rows run bottom-up.
            for (int x = 0; x < width; x++)
            {
                bmp[target] = page.Pixels[source];         // Blue.
                bmp[target + 1] = page.Pixels[source + 1]; // Green.
                bmp[target + 2] = page.Pixels[source + 2]; // Red.
                source += 4; target += 3;
            }
        }
        return bmp;
    }
}

/// <summary>
/// The engine bound through its own library, in-process. OcrEngines.Detect
/// only offers it where the native library and language data are bundled.
/// </summary>
public sealed class TesseractLibraryEngine : IOcrEngine
{
    readonly string _tessdata;

    public TesseractLibraryEngine(string tessdataDirectory)
    {
        _tessdata = tessdataDirectory;
        // The language list is fixed here at construction. The search path set next is a static
        // property, so it applies to every engine in the process. Trimming the trailing separator
        // makes C:\app\OcrData\ resolve to C:\app rather than to the data folder itself.
        Languages = OcrEngines.LanguagesIn(tessdataDirectory);
        // The wrapper looks for its native library below its search path;
        // point that at the folder holding the language data folder.
        Tesseract.TesseractEnviornment.CustomSearchPath =
            Path.GetDirectoryName(Path.GetFullPath(tessdataDirectory)
                .TrimEnd(Path.DirectorySeparatorChar));
    }

    public string Name => "Processing engine (the engine's library – the file that builds in this one)";
    public IReadOnlyList<string> Languages { get; }

    public List<OcrWord> Recognize(RenderedPage image, string language, int dpi)
    {
        var words = new List<OcrWord>();
        // A fresh engine is created and disposed on every call, so nothing carries over between
        // pages or languages.
        using var engine = new TesseractEngine(_tessdata, language, EngineMode.Default);
        engine.SetVariable("user_defined_dpi", dpi.ToString(CultureInfo.InvariantCulture));
        using var pix = Pix.LoadFromMemory(BmpEncoder.Encode(image));
        using var page = engine.Process(pix);
        using var walk = page.GetIterator();
        walk.Begin();
        do
        {
            // Inside a do-while loop, continue jumps to the Next condition, so skipped entries
            // still advance the iterator.
            if (!walk.TryGetBoundingBox(PageIteratorLevel.Word, out var box)) continue;
            var text = walk.GetText(PageIteratorLevel.Word)?.Trim();
            if (string.IsNullOrEmpty(text)) continue;
            // Boxes are in pixels of the rendered image, the same bitmap that was handed to the
            // engine.
            words.Add(new OcrWord(text,
                new RectD(box.X1, box.Y1, box.Width, box.Height),
                walk.GetConfidence(PageIteratorLevel.Word)));
        } while (walk.Next(PageIteratorLevel.Word));
        return words;
    }
}

/// <summary>
/// The engine over plain pipes: its executable, optionally with a bundled
/// language-data folder passed on its command line.
/// </summary>
public sealed class TesseractCliEngine : IOcrEngine
{
    readonly string _exe;
    readonly string? _bundledData;   // The folder, present only when language files were found.
    readonly HashSet<string> _system;

    public TesseractCliEngine(string executable, string? bundledTessdata = null)
    {
        _exe = executable;
        // ListLanguages runs the executable here, so constructing this engine starts a process.
        _system = new HashSet<string>(ListLanguages());
        // One list for the UI: the executable's own languages and the bundle's.
        var all = new SortedSet<string>(_system, StringComparer.Ordinal);
        if (bundledTessdata != null)
        {
            var bundled = OcrEngines.LanguagesIn(bundledTessdata);
            // The bundle folder is kept only when it holds at least one language file, so
            // Arguments never points the engine at an empty folder.
            if (bundled.Count > 0) _bundledData = bundledTessdata;
            all.UnionWith(bundled);
        }
        Languages = all.ToList();
    }

    public string Name => "Processing engine (one of its two builds: run on a command line instead)";
    public IReadOnlyList<string> Languages { get; }

    // The support-file folder is passed only when the language belongs to it
    // alone – a name the stock language files share keeps its stock model.
    public string[] Arguments(string imageFile, string language, int dpi)
    {
        var args = new List<string> { imageFile, "stdout", "-l", language,
                                      "--dpi", dpi.ToString(CultureInfo.InvariantCulture) };
        // Example: when the bundle is kept, a language found only in the bundle adds
        // --tessdata-dir, while a language the executable already lists does not.
        if (_bundledData != null && !_system.Contains(language))
            args.AddRange(["--tessdata-dir", _bundledData]);
        // Giving stdout as the output base makes the executable print its result instead of
        // writing a file, and the trailing tsv selects the tab-separated output that ParseTsv
        // reads.
        args.Add("tsv");
        return args.ToArray();
    }

    (int Code, string Output, string Error) Run(params string[] args)
    {
        var info = new ProcessStartInfo(_exe)
        {
            RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true,
        };
        info.StandardOutputEncoding = System.Text.Encoding.UTF8;
        foreach (var a in args) info.ArgumentList.Add(a); // No quoting puzzles.
        using var process = Process.Start(info) ?? throw new InvalidOperationException(
            "The processor could not be run.");
        // Standard error is read in the background while standard output is read here, so a full
        // pipe on either side cannot stall the child before WaitForExit.
        var error = process.StandardError.ReadToEndAsync(); // Drain pipes while waiting.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error.Result);
    }

    List<string> ListLanguages()
    {
        try
        {
            var (code, output, _) = Run("--list-langs");
            if (code != 0) return [];
            // Only single-token lines count as language names: a heading line containing spaces or
            // a colon is dropped, and so is osd, as in LanguagesIn.
            return output.Split('\n').Select(l => l.Trim())
                .Where(l => l.Length > 0 && !l.Contains(' ') &&
                            !l.Contains(':') && l != "osd").ToList();
        }
        catch (Exception) // A broken install lists no languages, nothing more.
        {
            return [];
        }
    }

    public List<OcrWord> Recognize(RenderedPage image, string language, int dpi)
    {
        // A bitmap needs no codec that a build might lack.
        var path = Path.Combine(Path.GetTempPath(), $"ocr-{Guid.NewGuid():N}.bmp");
        try
        {
            // The GUID in the file name keeps concurrent calls from sharing one temporary image.
            File.WriteAllBytes(path, BmpEncoder.Encode(image));
            var (code, output, error) = Run(Arguments(path, language, dpi));
            // A nonzero exit becomes an exception carrying the engine's error text, and the
            // finally block still removes the temporary file.
            if (code != 0) throw new InvalidOperationException(
                "The processor ran but failed: " + error.Trim());
            return ParseTsv(output);
        }
        finally
        {
            // Only an IOException from the delete is swallowed, so a leftover file never replaces
            // the real result or exception.
            try { File.Delete(path); } catch (IOException) { }
        }
    }

    // Word rows are the level-5 rows with text in them; columns 6 to 9 hold
    // the box, 10 the confidence and 11 the text.
    public static List<OcrWord> ParseTsv(string tsv)
    {
        var words = new List<OcrWord>();
        foreach (var raw in tsv.Split('\n'))
        {
            var c = raw.TrimEnd('\r').Split('\t');
            // Rows with fewer than twelve columns, the header row and rows of any other level are
            // skipped.
            if (c.Length < 12 || c[0] != "5") continue; // Level 5 is the word row.
            var text = c[11].Trim();
            if (text.Length == 0) continue; // Whitespace boxes carry none.
            // Example: the tab-separated row 5,1,1,1,1,1,20,30,80,18,96.5,Murder becomes the word
            // Murder in a box at 20,30, sized 80 by 18, with confidence 96.5. A row whose box has
            // a non-integer value is dropped.
            if (!int.TryParse(c[6], out int x) || !int.TryParse(c[7], out int y) ||
                !int.TryParse(c[8], out int w) || !int.TryParse(c[9], out int h)) continue;
            // A confidence that cannot be parsed is not fatal: the word is kept with confidence 0.
            float.TryParse(c[10], NumberStyles.Float, CultureInfo.InvariantCulture, out float conf);
            words.Add(new OcrWord(text, new RectD(x, y, w, h), conf));
        }
        return words;
    }
}

/// <summary>
/// Finds and builds the text engines the host can offer, and renders the picture used to test an
/// engine.
/// </summary>
public static class OcrEngines
{
    /// <summary>The languages stocked in a folder of language data: one per
    /// language file, named after the file, sorted.</summary>
    public static List<string> LanguagesIn(string tessdataDirectory) =>
        !Directory.Exists(tessdataDirectory) ? [] :
        Directory.GetFiles(tessdataDirectory, "*.traineddata")
            .Select(f => Path.GetFileNameWithoutExtension(f)!)
            .Where(n => n != "osd").OrderBy(n => n).ToList();

    /// <summary>Where the graphics-card engine is installed on 64-bit Windows,
    /// an engine that tries it first – started against the self-test picture –
    /// and falls back to the given processor engine; otherwise null.</summary>
    public static FallbackOcrEngine? WithGraphicsCard(IOcrEngine processor) =>
        (OperatingSystem.IsWindows()
            && RuntimeInformation.ProcessArchitecture == Architecture.X64
            && GpuOcrEngine.IsInstalled()
            ? new FallbackOcrEngine(processor, () =>
                GpuOcrEngine.Start(SelfTestPicture)) : null);

    /// <summary>The rendered test picture: two lines of plain text, with the
    /// words a working engine is expected to read from it.</summary>
    public static (RenderedPage Image, string[] Expected) SelfTestPicture()
    {
        // The document is disposed when the method returns, after Render has produced the page
        // image.
        using var doc = PdfDocument.CreateBlank(420, 110);
        doc.AddText(0, "Murder Mystery Map", 20, 22,
            new TextStyle(24, null, StandardFont.Helvetica, 0, HAlign.Left));
        doc.AddText(0, "Diving and dune", 20, 64,
            new TextStyle(18, null, StandardFont.Helvetica, 0, HAlign.Left));
        // Expected holds four of the six words drawn on the page.
        return (doc.Render(0, 25.0 / 12), ["Murder", "Mystery", "Diving", "dune"]);
    }

    /// <summary>The processing engine if it is already installed beside the
    /// host or on the system, with a reason the window shows otherwise.</summary>
    public static IOcrEngine? Detect(out string explanation)
    {
        // The same OcrData folder serves both engines: it is the library engine's only language
        // data, and it supplies extra languages for an executable.
        var bundledData = Path.Combine(AppContext.BaseDirectory, "OcrData");
        // The library only goes to a 64-bit Windows build that ships its
        // native library and language data beside it.
        if (OperatingSystem.IsWindows()
            && RuntimeInformation.ProcessArchitecture == Architecture.X64
            && File.Exists(Path.Combine(AppContext.BaseDirectory, "x64", "libtesseract50.dll"))
            && LanguagesIn(bundledData).Count > 0)
        {
            explanation = "";
            return new TesseractLibraryEngine(bundledData);
        }
        var exe = FindSystemTesseract();
        if (exe != null)
        {
            var cli = new TesseractCliEngine(exe, bundledData); // Bundled languages are offered too.
            // An executable that lists no languages and finds none in the bundle is passed over,
            // so Detect returns null with the explanation below.
            if (cli.Languages.Count > 0) { explanation = ""; return cli; }
        }
        explanation = "No text recognition engine was found.";
        return null;
    }

    static string? FindSystemTesseract()
    {
        var names = new List<string>();
        // PATH entries are tried in order, trimmed, before the fixed install folders, and the
        // first existing file wins; an unset PATH leaves only the fixed list.
        var onPath = OperatingSystem.IsWindows() ? "tesseract.exe" : "tesseract";
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            names.Add(Path.Combine(dir.Trim(), onPath));
        names.AddRange(["C:\\Tesseract-OCR\\tesseract.exe",
                        "C:\\Program Files\\Tesseract-OCR\\tesseract.exe",
                        "/usr/bin/tesseract", "/usr/local/bin/tesseract"]);
        return names.FirstOrDefault(File.Exists);
    }
}
