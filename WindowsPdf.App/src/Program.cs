/*
 * Starts the application in one of three modes chosen from the command line: OCR of a PDF into a
 * searchable PDF, printing a PDF to a file through a Windows driver, or the Avalonia desktop
 * interface. Both command-line modes write a text report next to their output path. They return 0
 * on success, 2 when a prerequisite is missing and 3 when an exception occurs.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using WindowsPdf.Core;

namespace WindowsPdf.App;

internal static class Program
{
    /// <summary>
    /// Runs the main thread in a single-threaded apartment, as Windows UI components expect.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // Each command-line mode needs its mode keyword plus at least an input and an output path;
        // anything else starts the desktop interface.
        if (args.Length >= 3 && args[0] == ManagerTranslationExtractor.text5p6pr08())
        {
            // The optional fourth argument is the OCR language; without it a fixed default is
            // used.
            return RunOcr(args[1], args[2], args.Length > 3 ? args[3] : ManagerTranslationExtractor.text860qc17a());
        }

        if (args.Length >= 3 && args[0] == ManagerTranslationExtractor.textkx43ly4b())
        {
            return PrintToFile(args);
        }

        // The font import folder sits under the application data folder and is set before the
        // interface starts.
        FontLibrary.ImportDirectory = Path.Combine(AppData.Folder, ManagerTranslationExtractor.text42u454am());
        // The graphics option is the value after its flag. A missing flag, or a flag in last
        // position, passes null, leaving only the saved setting to Graphics.Begin.
        var graphicsArg = Array.IndexOf(args, ManagerTranslationExtractor.textyzd5c9gk());
        var resolution = Graphics.Begin(AppData.Folder,
            graphicsArg >= 0 && graphicsArg + 1 < args.Length ? args[graphicsArg + 1] : null,
            AppSettings.Load(AppData.Folder).Graphics);

        // The resolution from Graphics.Begin is applied to the builder before the desktop lifetime
        // starts, and StartWithClassicDesktopLifetime blocks until the application closes.
        var builder = Graphics.Apply(BuildAvaloniaApp(), resolution);
        builder.StartWithClassicDesktopLifetime(args);
        return 0;
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();

    #region Print Audit Helper

    /// <summary>
    /// Prints all pages of a PDF to a file through the printer's own driver and writes a report
    /// with the printer's papers and the resolved paper next to that file.
    /// </summary>
    private static int PrintToFile(string[] args)
    {
        // The report path is the output path plus a fixed suffix, so every outcome, failures
        // included, is written next to the requested file.
        var outputFile = args[2] + ManagerTranslationExtractor.text2w8u8str();
        try
        {
            // Driver printing needs the Windows spooler, so other systems only get a report and
            // exit code 2.
            if (!OperatingSystem.IsWindows())
            {
                File.WriteAllText(outputFile, ManagerTranslationExtractor.textt944nve4());
                return 2;
            }

            var service = new WindowsPrintService();
            // Without a printer argument a fixed driver name is used, and the name must be among
            // the installed printers.
            var printer = args.Length > 3 ? args[3] : "Microsoft XPS Document Writer v4";
            if (!service.Printers.Contains(printer))
            {
                File.WriteAllText(outputFile, ManagerTranslationExtractor.textuby6atu3() + printer + ManagerTranslationExtractor.textd98vujas());
                return 2;
            }

            using var document = PdfDocument.Open(args[1]);
            // Fit scaling applies only when the fifth argument matches its keyword; anything else
            // prints at actual size.
            var scaling = args.Length > 4 && args[4] == ManagerTranslationExtractor.text0yei7qse() ? PrintScaling.FitToPage : PrintScaling.ActualSize;
            var papers = service.GetPapers(printer);
            PaperInfo? wanted = null;
            if (args.Length > 5)
            {
                var parts = args[5].Split('x');
                // The paper argument is first matched by name among the driver's papers. Otherwise
                // it must split into exactly two parts around an x, such as 210x297, which
                // PaperSizes.Custom turns into a custom paper.
                wanted = papers.FirstOrDefault(p => string.Equals(p.Name, args[5], StringComparison.OrdinalIgnoreCase));
                if (wanted == null)
                {
                    if (parts.Length != 2)
                    {
                        throw new InvalidOperationException(ManagerTranslationExtractor.text8r69aku4() + args[5] + ManagerTranslationExtractor.textzht9ud1e());
                    }

                    wanted = PaperSizes.Custom(parts[0], parts[1]);
                }
            }

            // Every page is printed once, and the job is named after the input file.
            var job = new PrintJob(printer, Enumerable.Range(0, document.PageCount).ToList(), 1,
                scaling, true, true, false, true, Path.GetFileName(args[1]), wanted);
            // The three-argument Print overload sends the driver output to args[2] instead of the
            // printer.
            service.Print(document, job, args[2]);
            // The paper is resolved again after printing so the report shows the size and
            // printable area the driver accepted.
            var resolved = wanted != null ? service.Resolve(printer, wanted) : service.GetPaper(printer);
            // The report holds the paper count, at most the first 40 paper names, the printer, the
            // resolved name with its size and printable size as formatted numbers, and the page
            // count.
            File.WriteAllText(outputFile, ManagerTranslationExtractor.textghrnclpw() + papers.Count + ManagerTranslationExtractor.text7xrkxlyh()
                + string.Join(",", papers.Take(40).Select(p => p.Name))
                + ManagerTranslationExtractor.text1wku1nmh() + printer + ManagerTranslationExtractor.textq7x2hd0s() + resolved.Name
                + ManagerTranslationExtractor.text530qc3r8() + resolved.Size.Width.ToString(ManagerTranslationExtractor.textf0r8pq2m())
                + ManagerTranslationExtractor.text0s2x2kxg() + resolved.Size.Height.ToString(ManagerTranslationExtractor.textf0r8pq2m())
                + ManagerTranslationExtractor.text49w2xjg4()
                + resolved.Printable.Width.ToString(ManagerTranslationExtractor.textf0r8pq2m())
                + ManagerTranslationExtractor.text0s2x2kxg() + resolved.Printable.Height.ToString(ManagerTranslationExtractor.textf0r8pq2m())
                + ManagerTranslationExtractor.text0m5psj97()
                + job.Pages.Count + ManagerTranslationExtractor.text7l0w5wyw());
            return 0;
        }
        catch (Exception ex)
        {
            File.WriteAllText(outputFile, ex.ToString());
            return 3;
        }
    }

    /// <summary>
    /// Runs OCR on a PDF, saves the searchable PDF to <paramref name="output"/> and writes a
    /// status report next to it.
    /// </summary>
    private static int RunOcr(string input, string output, string language)
    {
        var outputFile = output + ManagerTranslationExtractor.text2w8u8str();
        try
        {
            using var modelManager = new OcrModelManager(MainWindow.AppVersion);
            if (modelManager.NeedsDownload)
            {
                // Missing OCR models are downloaded synchronously, blocking until the download
                // ends.
                modelManager.EnsureModelsAsync().GetAwaiter().GetResult();
            }

            // Even after the download the model state must be ready; otherwise its detail goes
            // into the report with exit code 2.
            if (!modelManager.State.IsReady)
            {
                File.WriteAllText(outputFile, ManagerTranslationExtractor.text9nt5wsbs() + modelManager.State.Detail);
                return 2;
            }

            // When no OCR engine is found, the reason given by Detect becomes the whole report.
            var engine = OcrEngines.Detect(out var reason);
            if (engine == null)
            {
                File.WriteAllText(outputFile, reason);
                return 2;
            }

            // The font list is refreshed before the document opens, and the report later counts
            // the fonts whose source is Extracted.
            FontLibrary.Refresh();
            using var doc = PdfDocument.Open(input);
            // Pages are recognized one after another in page order, and ToList runs every
            // recognition before any result is applied.
            var results = Enumerable.Range(0, doc.PageCount).Select(p => OcrService.RecognizePage(doc, p, engine, language)).ToList();
            // Apply's returned count is reported next to the number of pages and the number of
            // skipped pages.
            var applied = OcrService.Apply(doc, results);
            doc.Save(output);
            File.WriteAllText(outputFile, ManagerTranslationExtractor.text72ywoke4() + engine.Name + ManagerTranslationExtractor.text9y991r25()
                + results.Count + ManagerTranslationExtractor.texta8r3q0hv() + results.Count(r => r.Skipped) + ManagerTranslationExtractor.text1ohjk4hr()
                + applied + ManagerTranslationExtractor.text7l0w5wyw() + ManagerTranslationExtractor.text3lj8gsa4() + FontLibrary.All.Count(f => f.Source == FontSource.Imported) + ManagerTranslationExtractor.text7l0w5wyw());
            return 0;
        }
        catch (Exception ex)
        {
            File.WriteAllText(outputFile, ex.ToString());
            return 3;
        }
    }
    #endregion
}
