/*
 * Opens each listed PDF in turn, hands it to one step as a BatchFile, and records one
 * BatchFileResult per input, in input order. A step is a Func<BatchFile, string> built by one of
 * the factory methods below. It reads or changes the opened document, asks BatchFile.Output for
 * every path it writes, and returns a message. Output records each path it hands out, so Run can
 * delete whatever a failing step wrote, and all files in a run share one set of claimed paths.
 * Steps report refusal or failure by throwing, which Run turns into a failed result before moving
 * on to the next file.
 */
using System.Security.Cryptography.X509Certificates;
using WindowsPdf.Core.Archive;
using WindowsPdf.Core.Export;
using WindowsPdf.Core.Signing;

namespace WindowsPdf.Core;

/// <summary>One file's result in a batch.</summary>
public sealed record BatchFileResult(
    string Input,
    bool Ok,
    string Message,
    IReadOnlyList<string> Outputs);

/// <summary>What a batch step may work on.</summary>
public sealed class BatchFile
{
    private readonly string _folder;
    /// <summary>
    /// Shared with every other BatchFile of the same run, it holds the full paths already handed
    /// out, compared without regard to case.
    /// </summary>
    private readonly HashSet<string> _taken;
    public string Input { get; }
    public PdfDocument Document { get; }
    public CancellationToken Cancel { get; }

    /// <summary>
    /// Every path Output handed out for this file, whether or not the step wrote to it. On success
    /// Run keeps only those that exist, and on failure it deletes them all.
    /// </summary>
    internal List<string> Made { get; } = [];

    internal BatchFile(
        string input,
        PdfDocument document,
        string folder,
        HashSet<string> taken,
        CancellationToken cancel)
    {
        Input = input;
        Document = document;
        _folder = folder;
        _taken = taken;
        Cancel = cancel;
    }

    public string Name => Path.GetFileNameWithoutExtension(Input);

    /// <summary>
    /// A path for an output, never for the source, and never one that
    /// another file in the batch already has.
    /// </summary>
    public string Output(string extension, string ending = "")
    {
        // The first candidate is the bare name, then a counter starting at 2 goes before the
        // extension. For input report.pdf and extension .docx the tries run report.docx, report
        // (2).docx, report (3).docx. The loop has no bound and ends only when a free name turns
        // up.
        var stem = Name + ending;
        for (var i = 1; ; i++)
        {
            var file = i == 1
                ? $"{stem}{extension}"
                : $"{stem} ({i}){extension}";

            var path = Path.Combine(_folder, file);
            // A path is free only if nothing is on disk there and no other file in the run has
            // claimed it. Since the source exists on disk, a source in the output folder is never
            // chosen. Add both tests the claim and makes it in one call.
            if (!File.Exists(path) && _taken.Add(path))
            {
                Made.Add(path);
                return path;
            }
        }
    }

    /// <summary>Refuses documents whose rights say no to copying.</summary>
    public void MayCopy()
    {
        if (!Document.Permissions.AllowCopying)
        {
            throw new PdfException(
                "This file's rights do not allow copying its content.",
                false);
        }
    }

    /// <summary>Refuses documents whose rights say no to changing it.</summary>
    public void MayChange()
    {
        if (!Document.Permissions.AllowChanges)
        {
            throw new PdfException(
                "This file's rights do not allow changing it.", false);
        }

        // A signed document is refused even when its rights allow changes.
        if (Document.SignedFile is not null)
        {
            throw new PdfException(
                "A signed file cannot be changed without breaking its " +
                "signature.", false);
        }
    }
}

/// <summary>
/// Runs the same job over many files, one at a time, and keeps going when
/// a file fails. A copy the owner's rights leave alone is still a failure
/// for that file - and never a reason to stop the rest.
/// </summary>
public static class Batch
{
    /// <param name="folder">
    /// Where the outputs go. The sources are never written.
    /// </param>
    /// <param name="progress">File index (0-based) and name, or null.</param>
    public static List<BatchFileResult> Run(
        IReadOnlyList<string> files,
        string folder,
        Func<BatchFile, string> step,
        Action<int, string>? progress = null,
        CancellationToken cancel = default)
    {
        // Created up front so every step can write into it; an existing folder is left as it is.
        Directory.CreateDirectory(folder);

        var results = new List<BatchFileResult>();

        // One taken-list for the whole batch, so two inputs that share a
        // name cannot be given the same output.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (var i = 0; i < files.Count; i++)
        {
            var input = files[i];

            // After cancellation every remaining input still gets a failed result, so the list
            // always has one entry per input.
            if (cancel.IsCancellationRequested)
            {
                results.Add(new BatchFileResult(
                    input, false, "Stopped before it was reached.", []));
                continue;
            }

            // Reported before the file is opened, with the index counted from zero.
            progress?.Invoke(i, Path.GetFileName(input));

            BatchFile? file = null;
            try
            {
                // The document is disposed when this block ends, whether the step returned or
                // threw.
                using var document = PdfDocument.Open(input);
                file = new BatchFile(input, document, folder, taken, cancel);

                var message = step(file);
                // Paths a step claimed but never wrote are dropped from the outputs.
                results.Add(new BatchFileResult(
                    input, true, message,
                    file.Made.Where(File.Exists).ToList()));
            }
            catch (Exception e)
            {
                // Whatever the step wrote before it threw is not an
                // output; it would read as having succeeded.
                foreach (var partial in file?.Made ?? [])
                {
                    TryDelete(partial);
                }

                // A locked file and a cancelled step get fixed wording, and other errors pass
                // their own message through. A cancellation thrown inside a step is reported in
                // the same words as a file that was never reached.
                var message = e is PdfException { PasswordRequired: true }
                    ? "Open it with its password, then try again."
                    : e is OperationCanceledException
                        ? "Stopped before it was reached."
                        : e.Message;
                results.Add(new BatchFileResult(
                    input, false, message, []));
            }
        }

        return results;
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A file left behind is the lesser harm; the failure itself
            // is what gets reported.
        }
    }

    /// <summary>
    /// Indices of every page, from 0 to PageCount - 1, for calls that take a page list.
    /// </summary>
    private static List<int> All(PdfDocument d) => Enumerable.Range(0, d.PageCount).ToList();

    // -------------------------------------------------------------------
    // The steps. Each returns what happened to the file, nothing more.
    // -------------------------------------------------------------------

    /// <summary>Exports to Word, Excel or PowerPoint.</summary>
    public static Func<BatchFile, string> ToOffice(ExportFormat format) => f =>
    {
        f.MayCopy();

        // A null result from the export becomes a cancellation, so Run removes the partial output
        // and reports the file as stopped.
        var result = DocumentExport.Save(
            f.Document, format,
            f.Output("." + DocumentExport.Extension(format)),
            All(f.Document), null, f.Cancel) ?? throw new OperationCanceledException();

        return result.PagesWithoutText > 0
            ? $"Converted. {result.PagesWithoutText} pages had no text to read."
            : "Converted.";
    };

    /// <summary>Writes the embedded text layer beside the file.</summary>
    public static Func<BatchFile, string> ToText() => f =>
    {
        f.MayCopy();
        var text = new System.Text.StringBuilder();
        for (var p = 0; p < f.Document.PageCount; p++)
        {
            f.Cancel.ThrowIfCancellationRequested();
            // Each page's text is followed by a blank line, which keeps pages apart in the output.
            text.AppendLine(f.Document.GetPageText(p)).AppendLine();
        }

        File.WriteAllText(f.Output(".txt"), text.ToString());
        // The text file is written even when it holds only whitespace; only the message tells the
        // two cases apart.
        return text.ToString().Any(c => !char.IsWhiteSpace(c))
            ? "Converted."
            : "This file had no text in it.";
    };

    /// <summary>
    /// Each page as its own image. <paramref name="save"/> receives the
    /// rendered page and the path the image must be written to - it is the
    /// caller that knows the format, and writes it.
    /// </summary>
    public static Func<BatchFile, string> ToImages(
        int dpi,
        string extension,
        Action<RenderedPage, string> save) => f =>
    {
        f.MayCopy();
        for (var p = 0; p < f.Document.PageCount; p++)
        {
            f.Cancel.ThrowIfCancellationRequested();
            // dpi / 72.0 is the scale from PDF points, so 144 dpi renders at 2.0. Page numbers in
            // the names start at 1: page 0 of report goes to report-1 plus the extension.
            save(f.Document.Render(p, dpi / 72.0), f.Output(extension, $"-{p + 1}"));
        }

        return $"{f.Document.PageCount} pages saved.";
    };

    /// <summary>Rewrites the file as PDF/A-2b.</summary>
    public static Func<BatchFile, string> ToPdfA(PdfAMethod method) => f =>
    {
        // Only the rights are checked here, not whether the file is signed as MayChange also does.
        if (!f.Document.Permissions.AllowChanges)
        {
            throw new PdfException(
                "This file's rights do not allow changing it.", false);
        }

        var result = PdfAConverter.Save(
            f.Document, f.Output(".pdf"), method,
            cancel: f.Cancel);

        return result.KeptContent
            ? "Archived, with its text still there."
            : "Archived.";
    };

    /// <summary>
    /// Adds a written overlay to each page - a watermark, header or
    /// footer, or anything else composed onto the document by
    /// <c>PageStamper</c>.
    /// </summary>
    public static Func<BatchFile, string> Stamp(
        Action<PdfDocument> stamp,
        string done) => f =>
    {
        f.MayChange();
        stamp(f.Document);
        f.Document.Save(f.Output(".pdf"));
        return done;
    };

    /// <summary>Numbers the pages. The numbers continue across files.</summary>
    public static Func<BatchFile, string> Bates(
        string prefix,
        int start,
        int digits,
        string suffix,
        StampPosition position,
        float size,
        Rgba color)
    {
        // next lives in the closure, so it carries across every file this step handles, and across
        // runs if the same step is reused.
        var next = start;
        return f =>
        {
            f.MayChange();
            var from = next;
            var pages = f.Document.PageCount;
            PageStamper.Bates(
                f.Document, prefix, next, digits, suffix,
                position, size, color);
            f.Document.Save(f.Output(".pdf"));

            // Advanced only after the save succeeds, so a file that fails before then uses up no
            // numbers. For example, with start 1 a 3-page file covers numbers 1 to 3 and the next
            // file starts at 4.
            next += pages;
            return
                $"{PageStamper.BatesNumber(prefix, from, digits, suffix)} to " +
                $"{PageStamper.BatesNumber(prefix, from + pages - 1, digits, suffix)}.";
        };
    }

    /// <summary>Encrypts each file with the same passwords.</summary>
    public static Func<BatchFile, string> Protect(
        string openPassword,
        string ownerPassword,
        SecurityOptions options) => f =>
    {
        f.MayChange();
        // The document's current bytes are encrypted in memory, and an empty owner password is
        // passed on as null.
        var secured = PdfSecurity.Encrypt(
            f.Document.ToFileBytes(), openPassword,
            ownerPassword.Length > 0 ? ownerPassword : null, options);
        // Atomic so a kill mid-write cannot truncate the file.
        PdfDocument.WriteAtomic(f.Output(".pdf"), secured);
        return "Protected.";
    };

    /// <summary>Compresses each file, keeping whichever copy is smaller.</summary>
    public static Func<BatchFile, string> ReduceSize(OptimizeOptions options) => f =>
    {
        f.MayChange();
        // The size is taken from the source on disk, not from the opened document.
        var before = new FileInfo(f.Input).Length;
        f.Document.Optimize(options);
        var output = f.Output(".pdf");
        f.Document.Save(output);

        var after = new FileInfo(output).Length;
        // For example, a 900 KB source that saves as 600 KB reports 900 KB to 600 KB. Integer
        // division truncates each size to whole kilobytes.
        if (after < before)
        {
            return $"{before / 1024} KB to {after / 1024} KB.";
        }

        // Nothing was gained; write the original back unchanged.
        File.Copy(f.Input, output, true);
        return "Already as small as it can be; left unchanged.";
    };

    /// <summary>Signs each file with the certificate.</summary>
    public static Func<BatchFile, string> Sign(
        X509Certificate2 certificate,
        SignRequest request,
        Func<PdfDocument, SignRequest, SignRequest> where) => f =>
    {
        if (!f.Document.Permissions.AllowChanges)
        {
            throw new PdfException(
                "This file's rights do not allow changing it.", false);
        }

        byte[] signed;
        try
        {
            // where places the signature for this document, and the time is set per file at the
            // moment of signing.
            var placed = where(f.Document, request) with { Time = DateTimeOffset.Now };
            // Signs the source bytes read from disk, not the opened document.
            signed = PdfSigner.Sign(
                File.ReadAllBytes(f.Input), certificate, placed);
        }
        catch (System.Security.Cryptography.CryptographicException e)
        {
            // Certificate and key errors become a PdfException, so Run reports their message.
            throw new PdfException(e.Message, false);
        }

        // The output name gets the ending (signed) before the extension, such as report
        // (signed).pdf, or report (signed) (2).pdf when that name is taken.
        PdfDocument.WriteAtomic(f.Output(".pdf", " (signed)"), signed);
        return "Signed.";
    };

    /// <summary>
    /// Lays a text layer over each file, choosing the engine from how
    /// many pages the file has.
    /// </summary>
    public static Func<BatchFile, string> Ocr(
        Func<int, (IOcrEngine Engine, string Language, int Threads)> choose) => f =>
    {
        f.MayChange();

        // The engine, language and thread count are chosen from this file's page count alone.
        var (engine, language, threads) = choose(f.Document.PageCount);

        var run = OcrService.ReadPages(
            f.Document, All(f.Document), engine, language, threads,
            stop: f.Cancel);

        if (run.Stopped)
        {
            throw new OperationCanceledException();
        }

        // Any page the engine could not run on fails the whole file, and the message shows those
        // page numbers counted from 1.
        if (run.Failed.Count > 0)
        {
            throw new PdfException(
                $"The engine did not run on pages " +
                $"{string.Join(", ", run.Failed.Select(p => p + 1))}. " +
                run.FirstProblem, false);
        }

        // Results are applied in page order, leaving out pages marked skipped. added counts the
        // words laid down.
        var added = OcrService.Apply(
            f.Document,
            run.Pages.OrderBy(p => p.Key).Select(p => p.Value).Where(p => !p.Skipped));

        f.Document.Save(f.Output(".pdf"));
        return added > 0
            ? $"Read {added} words."
            : "Already readable; left unchanged.";
    };
}
