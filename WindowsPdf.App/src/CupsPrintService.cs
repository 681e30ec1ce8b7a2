/*
 * Prints on systems without the Windows spooler by driving CUPS command-line tools through Run.
 * Every member uses Run, which turns launch failures into exit code -1 instead of exceptions.
 * Printer names and the default printer come from parsing tool output. Papers are not queried, so
 * the choice rests on the current region and a standard list. Print writes the selected pages to a
 * temporary PDF and passes it to the print tool with the job's options.
 */
using System.Diagnostics;
using WindowsPdf.Core;

namespace WindowsPdf.App;

/// <summary>
/// Print backend for systems other than Windows, built on the CUPS command line tools. The
/// selected pages are extracted into a temporary PDF that is handed to CUPS together with the
/// job options.
/// </summary>
internal sealed class CupsPrintService : IPrintService
{
    /// <summary>Runs a CUPS tool and returns its exit code and output, or -1 and the error message when it cannot be started.</summary>
    private static (int Exit, string Output) Run(string exe, params string[] args)
    {
        try
        {
            // Both output streams are redirected and no shell is used, so the output can be read
            // back and arguments reach the tool as given.
            var info = new ProcessStartInfo(exe)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            foreach (var arg in args)
            {
                // ArgumentList passes each argument separately, so names containing spaces need no
                // quoting.
                info.ArgumentList.Add(arg);
            }

            using var process = Process.Start(info)!;
            // Standard output is read to its end, then standard error, and both are returned as
            // one string.
            var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            // After the output is read, waits at most 15 seconds for the process to exit.
            process.WaitForExit(15000);
            return (process.ExitCode, output);
        }
        catch (Exception e)
        {
            return (-1, e.Message);
        }
    }

    public IReadOnlyList<string> Printers
    {
        get
        {
            var (code, output) = Run(ManagerTranslationExtractor.text11g6uzh7(), ManagerTranslationExtractor.textbg8b52elp());
            // Each non-empty trimmed output line is one printer name; a failing tool gives an
            // empty list.
            return code == 0
                ? output.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList()
                : new List<string>();
        }
    }

    public string? DefaultPrinter
    {
        get
        {
            var (code, output) = Run(ManagerTranslationExtractor.text11g6uzh7(), ManagerTranslationExtractor.text2c76nxae());
            var colon = output.IndexOf(':');
            // The name is the text after the first colon; a failed run or output without a colon
            // yields null.
            return code == 0 && colon >= 0 ? output[(colon + 1)..].Trim() : null;
        }
    }

    /// <summary>A4 for most of the world, Letter for the few regions that still use it.</summary>
    public PaperInfo GetPaper(string? printer)
    {
        var region = System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName;
        // Three region codes get Letter and every other region gets A4.
        return region == ManagerTranslationExtractor.textqt9ekeli()
            || region == ManagerTranslationExtractor.text2u27c37g()
            || region == ManagerTranslationExtractor.textm2iumacv()
            ? PaperInfo.Letter
            : PaperInfo.A4;
    }

    /// <summary>
    /// The same standard list is offered for every printer, since the driver's own sizes are not
    /// queried.
    /// </summary>
    public IReadOnlyList<PaperInfo> GetPapers(string? printer) => PaperSizes.Standard;

    public void Print(PdfDocument document, PrintJob job)
    {
        #region Method Body
        if (job.Pages.Count == 0)
        {
            throw new InvalidOperationException(ManagerTranslationExtractor.textHo4uc7uw());
        }

        // Spool only the selected pages.
        var path = Path.Combine(Path.GetTempPath(), ManagerTranslationExtractor.textjdxojhc4() + Guid.NewGuid().ToString(ManagerTranslationExtractor.textk7d3e0qn()) + ManagerTranslationExtractor.text3gy9blxo());
        // The GUID keeps temporary file names distinct, and the using block disposes the extracted
        // document once it is saved, before the tool reads the file.
        using (var subset = document.ExtractPages(job.Pages))
        {
            subset.Save(path);
        }

        var args = new List<string>();
        // Without a printer name no destination option is passed.
        if (!string.IsNullOrEmpty(job.Printer))
        {
            args.Add(ManagerTranslationExtractor.text2c76nxae());
            args.Add(job.Printer);
        }

        args.Add(ManagerTranslationExtractor.text9q1f736o());
        // Copies are clamped to 1–999 and written with invariant digits.
        args.Add(Math.Clamp(job.Copies, 1, 999).ToString(System.Globalization.CultureInfo.InvariantCulture));
        args.Add(ManagerTranslationExtractor.textwis3lb06());
        args.Add(job.DocumentName);

        if (job.Paper is { } paper)
        {
            args.Add(ManagerTranslationExtractor.text3ysh1gud());
            // The paper is sent as a size in whole millimetres between fixed text: A4, 210 by 297
            // mm, becomes 210x297.
            args.Add(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"{ManagerTranslationExtractor.text480et7v4()}{paper.WidthMm:F0}x{paper.HeightMm:F0}{ManagerTranslationExtractor.text51kxmx55()}"));
        }

        // An extra scaling option is sent only when scaling is not Fit.
        if (job.Scaling != PrintScaling.FitToPage)
        {
            args.Add(ManagerTranslationExtractor.text3ysh1gud());
            args.Add(ManagerTranslationExtractor.textea4v6d2y());
        }

        if (job.Grayscale)
        {
            args.Add(ManagerTranslationExtractor.text3ysh1gud());
            args.Add(ManagerTranslationExtractor.text11mp1sl5());
        }

        if (job.Collate)
        {
            args.Add(ManagerTranslationExtractor.text3ysh1gud());
            args.Add(ManagerTranslationExtractor.text5ldk1r8i());
        }

        // The file path goes last, after all the options.
        args.Add(path);
        var (code, output) = Run(ManagerTranslationExtractor.text26ih1ce4(), args.ToArray());
        // A non-zero exit, including -1 when the tool cannot start, becomes an exception carrying
        // the tool's trimmed output.
        if (code != 0)
        {
            throw new InvalidOperationException(ManagerTranslationExtractor.text9wb5kcb2() + output.Trim());
        }
        #endregion
    }
}
