/*
 * PDFium's bitmap formats (FPDFBitmap_* in fpdfview.h): the numbers FPDFBitmap_GetFormat returns
 * and FPDFBitmap_CreateEx takes.
 */
namespace WindowsPdf.Core.Native;

internal enum ImageFormat
{
    Unknown = 0,
    Gray = 1,
    Bgr = 2,
    Bgrx = 3,
    Bgra = 4,
}
