/*
 * Contract for print backends. By default, GetPapers offers only the GetPaper result and Resolve
 * returns the requested paper unchanged.
 */
using WindowsPdf.Core;

namespace WindowsPdf.App;

/// <summary>
/// A print backend: lists the printers and their papers, resolves a paper against a printer and
/// prints a document.
/// </summary>
internal interface IPrintService
{
    IReadOnlyList<string> Printers { get; }

    string? DefaultPrinter { get; }

    PaperInfo GetPaper(string? printer);

    void Print(PdfDocument document, PrintJob job);

    public IReadOnlyList<PaperInfo> GetPapers(string? printer) => new[] { GetPaper(printer) };

    public PaperInfo Resolve(string? printer, PaperInfo paper) => paper;
}
