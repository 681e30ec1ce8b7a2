/*
 * A snapshot of one page object as PDFium reports it: its type, its page-space bounds (zero when
 * they could not be read) and the translation of its matrix when it has one.
 */
namespace WindowsPdf.Core;

internal readonly record struct ObjShot(int Kind, float Left3, float Bottom3, float Right3, float Top3,
    bool HasMatrix, float MatrixE, float MatrixF)
{
    public PdfObjectKind Type => (PdfObjectKind)Kind;
    public bool HasBounds => Left3 != 0 || Bottom3 != 0 || Right3 != 0 || Top3 != 0;
}
