/*
 * Reads a page's boxes by their PDF names for the window's page information. The values are the
 * file's own, in PDF points from the bottom-left corner; a box the page does not set gives null.
 */
using System.Runtime.InteropServices;

namespace WindowsPdf.Core;

public sealed partial class PdfDocument
{
    private delegate int BoxGetter(IntPtr page, out float left, out float bottom, out float right, out float top);

    [DllImport("pdfium", CallingConvention = CallingConvention.Cdecl)]
    private static extern int FPDFPage_GetBleedBox(IntPtr page, out float left, out float bottom, out float right, out float top);

    [DllImport("pdfium", CallingConvention = CallingConvention.Cdecl)]
    private static extern int FPDFPage_GetTrimBox(IntPtr page, out float left, out float bottom, out float right, out float top);

    [DllImport("pdfium", CallingConvention = CallingConvention.Cdecl)]
    private static extern int FPDFPage_GetArtBox(IntPtr page, out float left, out float bottom, out float right, out float top);

    /// <summary>MediaBox, CropBox, BleedBox, TrimBox or ArtBox of the page; null for another name or an unset box.</summary>
    public RectD? PageBox(int page, string name)
    {
        BoxGetter? getter = name switch
        {
            "MediaBox" => FPDFPage_GetMediaBox,
            "CropBox" => FPDFPage_GetCropBox,
            "BleedBox" => FPDFPage_GetBleedBox,
            "TrimBox" => FPDFPage_GetTrimBox,
            "ArtBox" => FPDFPage_GetArtBox,
            _ => null,
        };
        if (getter is null) return null;
        return WithPage<RectD?>(page, p => getter(p, out var left, out var bottom, out var right, out var top) != 0
            ? new RectD(left, bottom, right - left, top - bottom)
            : null);
    }
}
