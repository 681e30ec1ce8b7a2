/*
 * Members of PdfDocument that the picture, redaction and restyle code of
 * PdfDocument.OptimizeAndCrop and PdfDocument.Redaction calls: PDFium's page-object type numbers,
 * picture lookups, the JPEG loader over an in-memory buffer, and the per-object steps of a
 * redaction and of a text restyle. Each takes an open page handle from WithPage and queues removals
 * through Discard/Substitute like the code around it.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using WindowsPdf.Core.Native;

namespace WindowsPdf.Core;

public sealed partial class PdfDocument : IDisposable
{
    /// <summary>FPDF_PAGEOBJ_* from fpdf_edit.h (C macros, so not exported).</summary>
    private const int FPDF_PAGEOBJ_TEXT = 1, FPDF_PAGEOBJ_PATH = 2, FPDF_PAGEOBJ_IMAGE = 3,
        FPDF_PAGEOBJ_SHADING = 4, FPDF_PAGEOBJ_FORM = 5;

    /// <summary>Advance of one character (Unicode) of a font at a size, in text-space units.</summary>
    [DllImport("pdfium", CallingConvention = CallingConvention.Cdecl)]
    private static extern int FPDFFont_GetGlyphWidth(IntPtr font, uint glyph, float fontSize, out float width);

    /// <summary>
    /// Identifies the stored picture behind an image object, so uses of one picture in several
    /// places share a key: the SHA-256 of its raw stream data, as ImageHashCounter counts them.
    /// </summary>
    private static string GetObjectNumber(nint page, int index)
        => Convert.ToHexString(SHA256.HashData(RawImageData(Pdfium.FPDFPage_GetObject(page, index))));

    /// <summary>Size and resolution of an image object; without a page PDFium leaves the colour fields unset.</summary>
    private static ImageMetadata GetImageMetadata(nint image)
    {
        FPDFImageObj_GetImageMetadata(image, IntPtr.Zero, out ImageMetadata metadata);
        return metadata;
    }

    /// <summary>Loads JPEG bytes into an image object through the s_jpeg block reader.</summary>
    private static int FPDFImageObj_LoadJpegFileInline(nint page, int count, nint image, byte[] jpeg)
    {
        s_jpeg = jpeg;
        try
        {
            var access = new FileAccess { Length = Pdfium.CreateCULong(jpeg.Length), GetBlock = s_getBlockPtr };
            return FPDFImageObj_LoadJpegFileInline(count > 0 ? new[] { page } : null!, count, image, ref access);
        }
        finally { s_jpeg = null; }
    }

    /// <summary>The pictures drawn directly on the page, numbered from 1 in drawing order.</summary>
    private List<ExtractedPicture> ExtractPictures(nint page, int pageIndex)
    {
        var found = new List<ExtractedPicture>();
        for (int i = 0, n = Pdfium.FPDFPage_CountObjects(page); i < n; i++)
        {
            nint obj = Pdfium.FPDFPage_GetObject(page, i);
            if (Pdfium.FPDFPageObj_GetType(obj) == FPDF_PAGEOBJ_IMAGE && ReadPicture(page, obj) is { } image)
                found.Add(new ExtractedPicture(found.Count + 1, image));
        }
        return found;
    }

    /// <summary>
    /// Queues a text object that reaches into a redaction area for removal. The whole object goes,
    /// so none of its text is left behind: it is removed, and removed cleanly.
    /// </summary>
    private bool RemoveInside(nint page, nint obj, out bool clean)
    {
        Discard(obj);
        clean = true;
        return true;
    }

    /// <summary>
    /// Keeps the parts of a removed picture that lie outside the areas: a picture that shows
    /// inside an area without lying wholly in one is replaced by a copy painted over there.
    /// </summary>
    private void CleanUp(nint page, IReadOnlyList<RectD> areas, Rgba color)
    {
        var regions = areas.Select(a => new Box(a.Left, a.Top, a.Right, a.Bottom)).ToArray();
        for (int i = Pdfium.FPDFPage_CountObjects(page) - 1; i >= 0; i--)
        {
            nint obj = Pdfium.FPDFPage_GetObject(page, i);
            if (Pdfium.FPDFPageObj_GetType(obj) != FPDF_PAGEOBJ_IMAGE
                || Pdfium.FPDFPageObj_GetBounds(obj, out float l, out float b, out float r, out float t) == 0) continue;
            var bounds = new Box(l, b, r, t);
            var hit = regions.Where(bounds.Intersects).ToArray();
            if (hit.Length == 0 || hit.Any(bounds.Inside) || !ShowsUnder(page, obj, bounds, hit)) continue;
            nint copy = BlackOutImage(obj, hit, color);
            if (copy == IntPtr.Zero) continue;
            Insert(page, copy);
            Substitute(obj, copy);
        }
    }

    /// <summary>
    /// Changes a text object's font, size or colour. A colour alone is changed in place (false);
    /// a new font or size needs a new object, which goes last on the page (true).
    /// </summary>
    private bool RestyleObject(nint page, int index, string? font, float? size, Rgba? color)
    {
        nint obj = Pdfium.FPDFPage_GetObject(page, index);
        if (obj == IntPtr.Zero || Pdfium.FPDFPageObj_GetType(obj) != FPDF_PAGEOBJ_TEXT)
            throw new PdfException("The object is not text.", false);
        if (font == null && size == null)
        {
            Reshape(obj, Affine.Identity, color);
            return false;
        }
        nint textPage = Pdfium.FPDFText_LoadPage(page);
        string text = textPage == IntPtr.Zero ? "" : ReadObjectText(obj, textPage);
        if (textPage != IntPtr.Zero) Pdfium.FPDFText_ClosePage(textPage);
        Pdfium.FPDFTextObj_GetFontSize(obj, out float current);
        float newSize = size ?? (current > 0 ? current : 12f);
        nint replacement;
        if (font != null) replacement = NewTextObject(text, newSize, font);
        else
        {
            replacement = Pdfium.FPDFPageObj_CreateTextObj(_doc, FPDFTextObj_GetFont(obj), newSize);
            if (replacement == IntPtr.Zero) throw new FontUnusableException();
            Pdfium.FPDFText_SetText(replacement, text);
        }
        // Position, colour and render mode carry over from the original.
        if (Pdfium.FPDFPageObj_GetMatrix(obj, out FS_MATRIX m) != 0) Pdfium.FPDFPageObj_SetMatrix(replacement, ref m);
        if (color is { } c) Pdfium.FPDFPageObj_SetFillColor(replacement, c.R, c.G, c.B, c.A);
        else if (Pdfium.FPDFPageObj_GetFillColor(obj, out uint red, out uint green, out uint blue, out uint alpha) != 0)
            Pdfium.FPDFPageObj_SetFillColor(replacement, red, green, blue, alpha);
        if (FPDFTextObj_GetTextRenderMode(obj) is > 0 and var mode) Pdfium.FPDFTextObj_SetTextRenderMode(replacement, mode);
        Expect(replacement, text);
        Discard(obj);
        Insert(page, replacement);
        return true;
    }
}
