/*
 * A snapshot of one page object as PDFium reports it: its type, its page-space bounds (zero when
 * they could not be read) and the translation of its matrix when it has one.
 */
namespace WindowsPdf.Core;

internal readonly record struct ObjShot(int Kind, float Left, float Bottom, float Right, float Top,
    bool HasMatrix, float MatrixE, float MatrixF)
{
    public PdfObjectKind Type => (PdfObjectKind)Kind;
    public bool HasBounds => Left != 0 || Bottom != 0 || Right != 0 || Top != 0;
}
