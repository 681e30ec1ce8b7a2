/*
 * Saves a chosen list of page indexes from an open document in one of four formats, working only
 * on a copy made by PrepareForExport. Save creates just the writer for the chosen format. The
 * local RunWriter then walks the pages in list order: it extracts each page's layout from the
 * copy, counts pages with no lines, and passes the layout to that writer, along with a text-free
 * render of the page where the writer takes one. Cancellation is checked before each page and once
 * more at the end. Bytes are produced and written to the path only after the last page.
 */
namespace WindowsPdf.Core.Export;



/// <summary>How many pages one save was asked to write and how many of them held no text.</summary>

public sealed record ExportResult(int Pages, int PagesWithoutText);



/// <summary>Writes whole documents out as Word, Excel, PowerPoint or HTML.</summary>

public static class DocumentExport

{

    /// <summary>The file extension for the chosen format.</summary>

    public static string Extension(ExportFormat format) => format switch

    {

        ExportFormat.Word => "docx",

        ExportFormat.Excel => "xlsx",

        ExportFormat.PowerPoint => "pptx",

        ExportFormat.Html => "html",

        _ => "pdf"

    };



    /// <summary>Writes a new document containing the given pages, each rebuilt from its recognised text.</summary>

    /// <remarks>

    /// Runs against a <see cref="PdfDocument.PrepareForExport">prepared copy</see> — the original is never mutated — and writes the output

    /// file atomically, so a failure or cancellation leaves nothing half-written at <paramref name="path"/>.

    /// Returns <see langword="null"/> when cancelled (the partial output is discarded, not saved).

    /// </remarks>

    public static ExportResult? Save(PdfDocument document, ExportFormat format, string path, IReadOnlyList<int> pages, Action<int, int>? progress = null,

        CancellationToken cancel = default)

    {

        // An empty list throws before any copy is made, so a returned ExportResult never reports
        // zero pages.
        if (pages.Count == 0)

        {

            throw new ArgumentException("There are no pages to export.", nameof(pages));

        }



        // The whole save works on a copy: if anything below throws, the open document still holds exactly what the user had.

        var (copy, links) = document.PrepareForExport();

        // The copy is disposed when Save returns, whether it finished, was cancelled or threw.
        using var copyScope = copy;

        // Exactly one of these four is non-null; a using declaration on a null value is simply
        // skipped at disposal.
        using var writer = format == ExportFormat.Word ? new WordWriter() : null;

        using var excel = format == ExportFormat.Excel ? new ExcelWriter() : null;

        using var pptx = format == ExportFormat.PowerPoint ? new PowerPointWriter() : null;

        var html = format == ExportFormat.Html ? new HtmlWriter(Path.GetFileNameWithoutExtension(path)) : null;

        return RunWriter();



        ExportResult? RunWriter()

        {

            var withoutText = 0;

            for (var i = 0; i < pages.Count; i++)

            {

                // Returning here skips Finish and WriteAtomic, so nothing reaches the path.
                if (cancel.IsCancellationRequested)

                {

                    return null;

                }



                // Progress is reported with the zero-based position before the page is done, so
                // five pages give (0, 5) through (4, 5), never (5, 5).
                progress?.Invoke(i, pages.Count);



                var PageIndex = pages[i];

                // links is indexed by the page's own index, not by its position in the list;
                // pictures is true only for Word.
                var layout = copy.ExtractLayout(PageIndex, links[PageIndex], pictures: format == ExportFormat.Word);

                if (!layout.Lines.Any())

                {

                    withoutText++;

                }



                if (writer is not null)

                {

                    // A text-free page would otherwise be a blank one here, which on a scanned source is most of the pages.

                    // When recognition found nothing, a picture of the page goes in instead.

                    if (!layout.Lines.Any() && layout.Pictures.Count == 0)

                    {

                        layout.Pictures.Add(new LayoutPicture(new RectD(0, 0, layout.Size.Width, layout.Size.Height), RenderPage()));

                    }



                    // Word gets RenderPage itself rather than a rendered page, so whether a render
                    // happens is left to that writer.
                    writer.AddPage(layout, RenderPage);

                }

                else if (excel is not null)

                {

                    excel.AddPage(layout);

                }

                else if (pptx is not null)

                {

                    // PowerPoint and HTML always get a render; for a 612 by 792 point page the
                    // scale is min(150/72 ≈ 2.08, 3000/792 ≈ 3.79), which is 150 dpi.
                    pptx.AddPage(layout, RenderPage());

                }

                else

                {

                    html!.AddPage(layout, RenderPage());

                }



                // At most 150 dpi, and no more than 3000 pixels along the page's longer side.

                RenderedPage? RenderPage()

                    => copy.RenderWithoutText(PageIndex, Math.Min(150d / 72, 3000d / Math.Max(layout.Size.Width, layout.Size.Height)));

            }



            // A cancellation that arrives during the last page still discards the whole output.
            if (cancel.IsCancellationRequested)

            {

                return null;

            }



            // Exactly one of the writers was created for the chosen format.

            var bytes = writer?.Finish() ?? excel?.Finish() ?? pptx?.Finish() ?? html!.Finish();

            PdfDocument.WriteAtomic(path, bytes);

            // Pages is the list length, so an index listed twice is counted twice.
            return new ExportResult(pages.Count, withoutText);

        }

    }

}
