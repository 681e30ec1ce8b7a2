/*
 * Rebuilds a PDF's bookmark tree from a list of nodes and returns the re-saved bytes. The document
 * is opened from memory and its existing outlines are cleared. A local recursive function then
 * adds each node under its parent's collection, and the node's children under the new entry.
 */
#nullable disable

using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace WindowsPdf.Core;

public static class PdfOutlines
{
    public static byte[] Rewrite(byte[] pdf, IReadOnlyList<BookmarkNode> nodes, string password = null)
    {
        var stream = new MemoryStream(pdf);
        try
        {
            PdfSharp.Pdf.PdfDocument doc = string.IsNullOrEmpty(password) ? PdfReader.Open(stream) : PdfReader.Open(stream, password, PdfDocumentOpenMode.Modify);
            try
            {
                doc.Outlines.Clear();
                void Add(PdfOutlineCollection target, IReadOnlyList<BookmarkNode> list)
                {
                    foreach (var n in list)
                    {
                        // Out-of-range page indexes are clamped: with 10 pages, -3 becomes 0 and
                        // 42 becomes 9.
                        var idx = Math.Clamp(n.PageIndex, 0, doc.PageCount - 1);
                        // A title that is null, empty or whitespace is replaced by a placeholder.
                        var o = target.Add(string.IsNullOrWhiteSpace(n.Title) ? "(bookmark)" : n.Title, doc.Pages[idx], true);
                        Add(o.Outlines, n.Children);
                    }
                }
                Add(doc.Outlines, nodes);
                using var ms = new MemoryStream();
                doc.Save(ms, false);
                return ms.ToArray();
            }
            finally { doc.Dispose(); }
        }
        finally { stream.Dispose(); }
    }
}
