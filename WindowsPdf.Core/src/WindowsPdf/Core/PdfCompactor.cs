/*
 * Re-saves PDF bytes with content-stream compression switched on, opening the document in Modify
 * mode with or without a password. Any exception during opening or saving is caught, and the input
 * is handed back as the result.
 */
#nullable disable

using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace WindowsPdf.Core;

public static class PdfCompactor
{
    /// <summary>
    /// Re-saves a PDF with content-stream compression enabled. Returns the input
    /// unchanged if the document can't be opened or saved.
    /// </summary>
    public static byte[] Compact(byte[] pdf, string password = null)
    {
        try
        {
            using var stream = new MemoryStream(pdf);
            using var doc = string.IsNullOrEmpty(password)
                ? PdfReader.Open(stream, PdfDocumentOpenMode.Modify)
                : PdfReader.Open(stream, password, PdfDocumentOpenMode.Modify);
            doc.Options.CompressContentStreams = true;
            doc.Options.NoCompression = false;
            using var output = new MemoryStream();
            doc.Save(output, false);
            return output.ToArray();
        }
        catch (Exception)
        {
            // This is the same array reference the caller passed in, not a copy, so comparing
            // references shows whether compaction failed.
            return pdf;
        }
    }
}
