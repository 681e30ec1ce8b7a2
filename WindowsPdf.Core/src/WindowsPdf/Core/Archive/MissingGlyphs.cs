/*
 * Scans each page's content stream, and the form XObjects it draws, for text shown with a two-byte
 * code of zero while the current font is a Type0 font whose /BaseFont starts with Tag. Used stops
 * at the first page that matches. Search follows the font state operator by operator and recurses
 * into forms, while Strings and HasZeroCode inspect the shown strings. All pages share one seen
 * set.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.Advanced;

namespace WindowsPdf.Core.Archive;

using PdfDocument = PdfSharp.Pdf.PdfDocument;

// Reports whether a page shows text containing code 0 while the current font is a
// Type0 font whose /BaseFont starts with the tag. q/Q save and restore that state.
// Form XObjects are searched recursively up to eight levels deep, each one once.
static partial class MissingGlyphs
{
    /// <summary>
    /// The /BaseFont prefix of the fonts searched. Empty, so every Type0 font is: through
    /// Identity-H, code 0 is glyph 0, the .notdef box.
    /// </summary>
    private const string Tag = "";

    /// <summary>
    /// Follows an indirect reference to its object; anything that is not a dictionary, including
    /// null, yields null.
    /// </summary>
    private static PdfDictionary? Dict(PdfItem? item) =>
        item is PdfReference reference ? reference.Value as PdfDictionary : item as PdfDictionary;

    public static bool Used(PdfDocument doc)
    {
        // Compares dictionaries by identity, so a form drawn on several pages is searched only
        // where it is first met.
        var seen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        return doc.Pages.Cast<PdfPage>().Any(page =>
            Search(ContentReader.ReadContent(page),
                   Dict(((PdfDictionary)page).Elements["/Resources"]), seen, 0));
    }

    private static bool Search(CSequence content, PdfDictionary? resources,
        HashSet<PdfDictionary> seen, int depth)
    {
        var fonts = Dict(resources?.Elements[PdfResources.Keys.Font]);
        var xobjects = Dict(resources?.Elements[PdfResources.Keys.XObject]);
        var missing = false;
        // Each stream starts with missing false, so a nested form does not inherit the caller's
        // font state.
        var saved = new Stack<bool>();
        foreach (var item in content)
        {
            if (item is not COperator op) continue;
            switch (op.OpCode.Name)
            {
                case "q":
                    saved.Push(missing);
                    break;
                case "Q":
                    // An unbalanced Q leaves the state unchanged instead of throwing.
                    if (saved.Count > 0) missing = saved.Pop();
                    break;
                case "Tf":
                    // An unknown font name or a Tf without a name operand clears the flag.
                    var font = op.Operands.Count > 0 && op.Operands[0] is CName name
                        ? Dict(fonts?.Elements[name.Name]) : null;
                    missing = font is not null
                        && font.Elements.GetName("/Subtype") == "/Type0"
                        && font.Elements.GetName("/BaseFont").StartsWith(Tag, StringComparison.Ordinal);
                    break;
                case "Tj" or "'" or "\"" or "TJ" when missing:
                    if (Strings(op.Operands).Any(HasZeroCode)) return true;
                    break;
                case "Do" when depth < 8 && op.Operands.Count > 0 && op.Operands[0] is CName xo:
                    var form = Dict(xobjects?.Elements[xo.Name]);
                    // A form with no /Resources reuses the caller's, and a filtered stream that
                    // cannot be uncompressed is skipped.
                    if (form?.Stream is not null
                        && form.Elements.GetName("/Subtype") == "/Form"
                        && seen.Add(form)
                        && (form.Stream.TryUncompress() || !form.Elements.ContainsKey("/Filter"))
                        && Search(ContentReader.ReadContent(form.Stream.Value),
                                  Dict(form.Elements["/Resources"]) ?? resources, seen, depth + 1))
                        return true;
                    break;
            }
        }
        return false;
    }

    private static bool HasZeroCode(string value)
    {
        // Reads characters in pairs from even offsets, so "\0\0A" matches at offset 0 but "A\0\0B"
        // does not, and an odd last character is ignored.
        for (var i = 0; i + 1 < value.Length; i += 2)
            if (value[i] == 0 && value[i + 1] == 0) return true;
        return false;
    }

    private static IEnumerable<string> Strings(CSequence operands)
    {
        foreach (var operand in operands)
        {
            if (operand is CString s) yield return s.Value;
            else if (operand is CArray array)
                foreach (var str in array.OfType<CString>())
                    yield return str.Value;
        }
    }
}
