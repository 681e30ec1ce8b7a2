/*
 * Lays out one source page on a physical sheet, chooses the page indexes to print, and greys a
 * pixel buffer. Place compares page and sheet orientation, turns the sheet and its printable box
 * together when auto-rotation applies, then scales and optionally centres the page inside that
 * box. SelectPages narrows and orders the pages that PageRange.Parse returns. ToGrayscale
 * overwrites colour channels in place.
 */
using PdfSharp.Pdf;

namespace WindowsPdf.Core;

/// <summary>Where one source page lands on the physical sheet, plus the sheet geometry.</summary>
public sealed record PrintPlacement(RectD Destination, bool Landscape, double Scale,
    SizeD Sheet, RectD Printable);

/// <summary>A complete print request, free of any driver specifics.</summary>
public sealed record PrintJob(string Printer, IReadOnlyList<int> Pages, int Copies = 1,
    PrintScaling Scaling = PrintScaling.FitToPage, bool AutoRotate = true, bool Center = true,
    bool Grayscale = false, bool Collate = true, string DocumentName = "Document",
    PaperInfo? Paper = null);

/// <summary>Fits a page of any size onto a sheet of any size: scale, centre, and optionally turn the page.</summary>
public static class PrintLayout
{
    /// <summary>Places one source page on the paper. With <paramref name="autoRotate"/>, a page whose
    /// orientation disagrees with the sheet is turned to match, and the printable box is rotated with it.
    /// Without it, the sheet keeps the orientation it already has.</summary>
    public static PrintPlacement Place(PaperInfo paper, SizeD page, PrintScaling scaling,
        bool autoRotate, bool center)
    {
        // A page counts as landscape only past a 0.1% margin, so a page a fraction wider
        // than tall keeps its orientation rather than tipping onto its side.
        var sheetLandscape = paper.Size.Width > paper.Size.Height;
        var pageLandscape = page.Width > page.Height * 1.001;
        // Rotation happens only when it is allowed and the two orientations differ; for example, a
        // 595×842 portrait sheet with an 842×595 page becomes an 842×595 sheet.
        var rotate = autoRotate && sheetLandscape != pageLandscape;

        var sheet = rotate ? new SizeD(paper.Size.Height, paper.Size.Width) : paper.Size;
        // Match the printable box to the drawn sheet: rotate it one way, clockwise —
        // (x,y,w,h) → (y, W−x−w, h, w) — and pages land where the mapping below drew them, not
        // corner to corner opposite.
        var printable = rotate
            ? new RectD(paper.Printable.Y, paper.Size.Width - paper.Printable.Right,
                        paper.Printable.Height, paper.Printable.Width)
            : paper.Printable;

        // The largest scale that keeps both sides inside the printable box; for example, a 500×800
        // box and a 612×792 page give min(0.817, 1.010) = 0.817.
        var fit = Math.Min(printable.Width / page.Width, printable.Height / page.Height);
        // ActualSize may overflow the box, and ShrinkOversized never enlarges a small page.
        var scale = scaling switch
        {
            PrintScaling.ActualSize => 1.0,
            PrintScaling.ShrinkOversized => Math.Min(1.0, fit),
            _ => fit // FitToPage
        };

        var width = page.Width * scale;
        var height = page.Height * scale;
        // Centring offsets by half the leftover space, so an oversized ActualSize page gets a
        // negative leftover and starts before the printable origin.
        var x = center ? printable.X + (printable.Width - width) / 2 : printable.X;
        var y = center ? printable.Y + (printable.Height - height) / 2 : printable.Y;
        // The reported orientation is that of the sheet as drawn, so rotation flips the paper's
        // own orientation.
        return new PrintPlacement(new RectD(x, y, width, height), rotate ? !sheetLandscape : sheetLandscape,
            scale, sheet, printable);
    }

    /// <summary>Which pages to send: the range, narrowed by odd/even, flipped when reversed.</summary>
    public static List<int> SelectPages(int pageCount, string? range, PageSubset subset = PageSubset.All,
        bool reverse = false)
    {
        var pages = PageRange.Parse(range, pageCount);
        if (subset == PageSubset.Odd) pages = [.. pages.Where(p => p % 2 == 0)]; // even indexes = odd pages
        else if (subset == PageSubset.Even) pages = [.. pages.Where(p => p % 2 == 1)];
        if (reverse) pages.Reverse();
        return pages;
    }

    /// <summary>Luminance-weighted desaturation of a BGRA buffer, in place — BT.601 (299/587/114),
    /// alpha untouched, so photos keep their detail instead of going flat.</summary>
    public static void ToGrayscale(byte[] bgra)
    {
        // The loop stops at the last complete 4-byte pixel, so trailing bytes are left as they
        // are.
        for (var i = 0; i + 3 < bgra.Length; i += 4)
        {
            // The weights sum to 1000, so the result stays within 0–255, and the +500 rounds to
            // nearest; for example, pure red gives (255·299 + 500)/1000 = 76.
            var luma = (byte)((bgra[i] * 114 + bgra[i + 1] * 587 + bgra[i + 2] * 299 + 500) / 1000);
            bgra[i] = bgra[i + 1] = bgra[i + 2] = luma;
        }
    }
}
