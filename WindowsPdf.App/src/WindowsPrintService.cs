/*
 * Prints through the Windows spooler and converts every driver measure from hundredths of an inch
 * to points by multiplying by 0.72, so Letter's 850×1100 becomes 612×792. GetPaper, GetPapers and
 * Resolve each build fresh PrinterSettings for the named printer. They fall back to A4 or to the
 * given paper whenever the printer is invalid or the driver throws. Print resolves the paper once,
 * then for each page QueryPageSettings picks the orientation and PrintPage places, renders and
 * draws it. Both handlers share the counter of printed pages, so they depend on the spooler
 * calling them alternately.
 */
using System.Drawing.Printing;
using System.Runtime.Versioning;
using WindowsPdf.Core;

namespace WindowsPdf.App;

/// <summary>
/// Documents are printed through the standard Windows print pipeline (<see cref="System.Drawing.Printing"/>):
/// every printer exposed by Windows — local printers, network queues, XPS, Microsoft Print to
/// PDF — can be selected. The printer's <see cref="PageSettings.PrintableArea"/> drives the
/// fit-to-page calculation, and each page is drawn as a bitmap in display units (hundredths of
/// an inch).
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsPrintService : IPrintService
{
    public IReadOnlyList<string> Printers
    {
        get
        {
            try
            {
                // Printers are sorted by name, and any failure while enumerating them yields an
                // empty list rather than an exception.
                return PrinterSettings.InstalledPrinters.Cast<string>().OrderBy(n => n).ToList();
            }
            catch (Exception)
            {
                return Array.Empty<string>();
            }
        }
    }

    public string? DefaultPrinter
    {
        get
        {
            try
            {
                var ps = new PrinterSettings();
                // An invalid default means no usable default printer, which is reported as null.
                return ps.IsValid ? ps.PrinterName : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    public PaperInfo GetPaper(string? printer)
    {
        try
        {
            // A new PrinterSettings starts on the system default printer, so a null or empty name
            // keeps that printer.
            var ps = new PrinterSettings();
            if (!string.IsNullOrEmpty(printer))
            {
                ps.PrinterName = printer;
            }

            if (!ps.IsValid)
            {
                return PaperInfo.A4;
            }

            var page = (PageSettings)ps.DefaultPageSettings.Clone();
            page.Landscape = false;
            var width = page.PaperSize.Width * 0.72;
            var height = page.PaperSize.Height * 0.72;

            var area = page.PrintableArea;
            var printable = new RectD(area.X * 0.72, area.Y * 0.72, area.Width * 0.72, area.Height * 0.72);
            // A printable area under one inch (72 pt) on either side is not used, and the whole
            // sheet becomes the printable area instead.
            if (printable.Width < 72 || printable.Height < 72)
            {
                printable = new RectD(0, 0, width, height);
            }

            // RawKind is kept as DriverCode so that DriverPaper can find this exact driver entry
            // again later.
            return new PaperInfo(page.PaperSize.PaperName.Trim(), new SizeD(width, height), printable)
            {
                DriverCode = page.PaperSize.RawKind
            };
        }
        catch (Exception)
        {
            return PaperInfo.A4;
        }
    }

    public IReadOnlyList<PaperInfo> GetPapers(string? printer)
    {
        try
        {
            var ps = new PrinterSettings();
            if (!string.IsNullOrEmpty(printer))
            {
                ps.PrinterName = printer;
            }

            if (!ps.IsValid)
            {
                return new[] { PaperInfo.A4 };
            }

            var papers = new List<PaperInfo>();
            foreach (PaperSize size in ps.PaperSizes)
            {
                // Entries narrower or shorter than 0.4 inch, or without a name, are skipped.
                if (size.Width < 40 || size.Height < 40 || string.IsNullOrWhiteSpace(size.PaperName))
                {
                    continue;
                }

                var width = size.Width * 0.72;
                var height = size.Height * 0.72;
                // The margin is 4% of the shorter side, capped at 12 pt: A4 (595 pt wide) gets 12,
                // while a 100 pt wide label gets 4.
                var margin = Math.Min(12, Math.Min(width, height) * 0.04);
                var paper = PaperInfo.Simple(size.PaperName.Trim(), width, height, margin) with { DriverCode = size.RawKind };
                // An entry that SameAs matches to an earlier one is dropped, so the first
                // occurrence wins.
                if (!papers.Any(p => p.SameAs(paper)))
                {
                    papers.Add(paper);
                }
            }

            // Falls back to the single default paper when no entry survived the filter.
            return papers.Count > 0 ? papers : new[] { GetPaper(printer) };
        }
        catch (Exception)
        {
            return new[] { GetPaper(printer) };
        }
    }

    public PaperInfo Resolve(string? printer, PaperInfo paper)
    {
        try
        {
            var ps = new PrinterSettings();
            if (!string.IsNullOrEmpty(printer))
            {
                ps.PrinterName = printer;
            }

            if (!ps.IsValid)
            {
                return paper;
            }

            // Works on a clone so that the printer's own default page settings are left unchanged.
            var defaults = (PageSettings)ps.DefaultPageSettings.Clone();
            // Portrait is forced so the measured width and height line up with the paper as given,
            // not swapped.
            defaults.Landscape = false;
            defaults.PaperSize = DriverPaper(ps, paper);
            var width = defaults.PaperSize.Width * 0.72;
            var height = defaults.PaperSize.Height * 0.72;
            var area = defaults.PrintableArea;
            var printable = new RectD(area.X * 0.72, area.Y * 0.72, area.Width * 0.72, area.Height * 0.72);
            // A printable area reaching more than 1 pt past the sheet means the driver did not
            // take the size. A custom size then falls back to the driver default marked
            // NotAccepted, while a named paper is kept as requested.
            if (printable.Right > width + 1 || printable.Bottom > height + 1)
            {
                return paper.IsCustom ? GetPaper(printer) with { NotAccepted = true } : paper;
            }

            // A printable area under half an inch (36 pt) on either side is ignored. Otherwise the
            // driver's exact size and printable area replace the requested ones.
            return printable.Width < 36 || printable.Height < 36
                ? paper
                : paper with { Size = new SizeD(width, height), Printable = printable };
        }
        catch (Exception)
        {
            return paper;
        }
    }

    private static PaperSize DriverPaper(PrinterSettings settings, PaperInfo paper)
    {
        // A named paper must match both the driver code and the trimmed driver name, ignoring
        // case.
        if (!paper.IsCustom)
        {
            foreach (PaperSize size in settings.PaperSizes)
            {
                if (size.RawKind == paper.DriverCode
                    && string.Equals(size.PaperName.Trim(), paper.Name, StringComparison.OrdinalIgnoreCase))
                {
                    return size;
                }
            }
        }

        // Otherwise a custom size is built from the points converted back to hundredths of an inch
        // and rounded: 595 pt becomes 826.
        return new PaperSize(ManagerTranslationExtractor.text9xk0u(), (int)Math.Round(paper.Size.Width / 0.72), (int)Math.Round(paper.Size.Height / 0.72));
    }

    public void Print(PdfDocument document, PrintJob job)
    {
        Print(document, job, null);
    }

    /// <summary>
    /// Prints the job. When <paramref name="outputFile"/> is given the spooler writes the driver
    /// output to that file instead of sending it to the printer.
    /// </summary>
    public void Print(PdfDocument document, PrintJob job, string? outputFile)
    {
        #region Method Body
        // An empty page list is rejected before any spooler work starts.
        if (job.Pages.Count == 0)
        {
            throw new InvalidOperationException(ManagerTranslationExtractor.textHo4uc7uw());
        }

        using var printDocument = new PrintDocument();
        if (!string.IsNullOrEmpty(job.Printer))
        {
            printDocument.PrinterSettings.PrinterName = job.Printer;
        }

        if (outputFile != null)
        {
            // PrintToFile makes the driver write its output to PrintFileName instead of sending it
            // to the device.
            printDocument.PrinterSettings.PrintToFile = true;
            printDocument.PrinterSettings.PrintFileName = outputFile;
        }

        if (!printDocument.PrinterSettings.IsValid)
        {
            throw new InvalidOperationException(ManagerTranslationExtractor.textXr31re4i() + job.Printer + ManagerTranslationExtractor.textVq8wyc6e());
        }

        printDocument.DocumentName = job.DocumentName;
        // Copies is a short, so the count is clamped to 1–999 before the cast.
        printDocument.PrinterSettings.Copies = (short)Math.Clamp(job.Copies, 1, 999);
        printDocument.PrinterSettings.Collate = job.Collate;
        // StandardPrintController spools the job without showing a progress dialog.
        printDocument.PrintController = new StandardPrintController();
        // With OriginAtMargins false, the drawing origin is the corner of the printable area, and
        // the DrawImage offsets below rely on that.
        printDocument.OriginAtMargins = false;

        PaperInfo paper;
        if (job.Paper != null)
        {
            // The requested paper is resolved against the driver first, so placement uses the size
            // and margins the printer will actually apply.
            paper = Resolve(job.Printer, job.Paper);
            printDocument.DefaultPageSettings.PaperSize = DriverPaper(printDocument.PrinterSettings, paper);
        }
        else
        {
            paper = GetPaper(job.Printer);
        }

        // Both handlers share next: QueryPageSettings reads it before each page and PrintPage
        // advances it after drawing, so it always indexes the page about to print.
        var next = 0;
        Exception? failure = null;
        printDocument.QueryPageSettings += (_, e) =>
        {
            if (next < job.Pages.Count)
            {
                var placement = PrintLayout.Place(paper, document.GetPageSize(job.Pages[next]), job.Scaling, job.AutoRotate, job.Center);
                // Landscape is chosen when placement rotated the sheet, so that its width no
                // longer matches the paper width, and only if the paper is not square, where
                // rotation would change nothing.
                e.PageSettings.Landscape = Math.Abs(placement.Sheet.Width - paper.Size.Width) > 0.5
                    && Math.Abs(paper.Size.Width - paper.Size.Height) > 0.5;
            }
        };

        printDocument.PrintPage += (_, e) =>
        {
            try
            {
                var pageIndex = job.Pages[next];
                var placement = PrintLayout.Place(paper, document.GetPageSize(pageIndex), job.Scaling, job.AutoRotate, job.Center);
                var graphics = e.Graphics!;
                var pageWidth = e.PageBounds.Width * 0.72;
                var pageHeight = e.PageBounds.Height * 0.72;

                // When the driver's page bounds differ from the computed sheet, place the page
                // again on those bounds, inset by the hard margins.
                if (Math.Abs(pageWidth - placement.Sheet.Width) > 3 || Math.Abs(pageHeight - placement.Sheet.Height) > 3)
                {
                    // Each hard margin is capped at a quarter of the page side, so the printable
                    // box keeps at least half of each dimension.
                    var inset = Math.Min(e.PageSettings!.HardMarginX * 0.72, pageWidth / 4);
                    var insetY = Math.Min(e.PageSettings.HardMarginY * 0.72, pageHeight / 4);
                    var safePaper = new PaperInfo("Standard", new SizeD(pageWidth, pageHeight),
                        new RectD(inset, insetY, pageWidth - 2 * inset, pageHeight - 2 * insetY));
                    // Auto-rotation is off here because QueryPageSettings has already fixed this
                    // page's orientation.
                    placement = PrintLayout.Place(safePaper, document.GetPageSize(pageIndex), job.Scaling, false, job.Center);
                }

                // Render at the printer resolution, clamped to 96–300 DPI, and keep the bitmap
                // below about 40 megapixels.
                var deviceDpi = Math.Clamp(Math.Min(graphics.DpiX, graphics.DpiY), 96f, 300f);
                var pageSize = document.GetPageSize(pageIndex);
                // Pixels per point combine the placement scale with device dots per point: scale 1
                // at 300 DPI gives about 4.17.
                var pixelsPerPt = placement.Scale * deviceDpi / 72d;
                // The cap keeps the page's point area times pixelsPerPt squared at or below 4e7,
                // so an A4 page (595×842 pt) is limited to about 8.9 pixels per point.
                pixelsPerPt = Math.Min(pixelsPerPt, Math.Sqrt(4e7 / Math.Max(1, pageSize.Width * pageSize.Height)));
                var render = document.Render(pageIndex, pixelsPerPt);
                if (job.Grayscale)
                {
                    // The rendered pixels are converted to gray before they are copied into the
                    // bitmap.
                    PrintLayout.ToGrayscale(render.Pixels);
                }

                using var bitmap = new System.Drawing.Bitmap(render.Width, render.Height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                var data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, render.Width, render.Height),
                    System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                // Rows are copied one at a time because the bitmap's stride can differ from the
                // render's.
                for (var y = 0; y < render.Height; y++)
                {
                    System.Runtime.InteropServices.Marshal.Copy(render.Pixels, y * render.Stride, data.Scan0 + y * data.Stride, render.Stride);
                }

                bitmap.UnlockBits(data);

                // Display units are hundredths of an inch, so positions in points are multiplied
                // by 100/72. Subtracting the printable origin moves sheet coordinates onto the
                // graphics origin at the printable corner.
                graphics.PageUnit = System.Drawing.GraphicsUnit.Display;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(bitmap,
                    (float)(placement.Destination.X - placement.Printable.X) * (100f / 72),
                    (float)(placement.Destination.Y - placement.Printable.Y) * (100f / 72),
                    (float)placement.Destination.Width * (100f / 72),
                    (float)placement.Destination.Height * (100f / 72));

                // The counter advances only after a successful draw. HasMorePages tells the
                // spooler whether to raise both events again.
                next++;
                e.HasMorePages = next < job.Pages.Count;
            }
            catch (Exception ex)
            {
                // An exception inside the handler is stored and the job is cancelled, so Print
                // returns and the error is rethrown below with the original as its inner
                // exception.
                failure = ex;
                e.Cancel = true;
            }
        };

        printDocument.Print();
        if (failure != null)
        {
            throw new InvalidOperationException(ManagerTranslationExtractor.textVb53uq6e() + failure.Message, failure);
        }
        #endregion
    }
}
