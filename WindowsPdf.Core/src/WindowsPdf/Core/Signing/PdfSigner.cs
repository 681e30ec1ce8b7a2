/*
 * Signs a PDF with a certificate as an incremental update, so every byte of the original stays as
 * it was: a signature field (a new one, or the empty field the request names) gets a /Sig value
 * whose /Contents hole is filled with a detached CMS signature (adbe.pkcs7.detached, SHA-256) over
 * the two byte ranges around that hole, which is what PdfSignatures checks on reading. A visible
 * signature gets a small text appearance in the request's area. Certification adds a DocMDP
 * reference and the catalog's /Perms entry.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace WindowsPdf.Core.Signing;

/// <summary>Signs files and answers questions about signing certificates.</summary>
public static class PdfSigner
{
    /// <summary>Bytes reserved for the CMS container; its hex form fills twice as many.</summary>
    private const int Reserved = 16384;
    private const string RangeHole = "/ByteRange [ 0 0000000000 0000000000 0000000000 ]";

    /// <summary>
    /// Returns the whole signed file: the original bytes followed by the update. The extra
    /// certificates, when given, travel in the signature so readers can build the chain.
    /// </summary>
    public static byte[] Sign(byte[] pdf, X509Certificate2 certificate, SignRequest request,
        X509Certificate2Collection? extraCertificates = null)
    {
        if (WhyNotUsable(certificate) is { } why) throw new PdfException(why, false);
        PdfSharp.Pdf.PdfDocument doc;
        try { doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Modify); }
        catch (Exception e) when (e is not PdfException) { throw new PdfException("The file cannot be read for signing: " + e.Message, false); }
        using (doc)
        {
            var catalog = doc.Internals.Catalog;
            int highest = doc.Internals.GetAllObjects().Select(o => o.Reference?.ObjectNumber ?? 0).DefaultIfEmpty(0).Max();
            var update = new IncrementalUpdate(pdf, highest);
            int sigNumber = update.NewNumber();
            string sigRef = $"{sigNumber} 0 R";

            // The field: the named empty signature field when there is one, else a new widget.
            var acroForm = catalog.Elements.GetDictionary("/AcroForm");
            var fields = acroForm?.Elements.GetArray("/Fields");
            var existing = fields?.Elements.Select(Resolve).OfType<PdfDictionary>().FirstOrDefault(f => request.FieldName != null
                && f.Reference != null && f.Elements.GetString("/T") == request.FieldName && f.Elements.GetName("/FT") == "/Sig");
            if (existing?.Elements["/V"] != null)
                throw new PdfException("That signature field is already signed.", false);

            var fieldRefs = fields?.Elements.Select(e => IncrementalUpdate.Value(e, 1)).ToList() ?? [];
            if (existing != null)
            {
                var changes = new Dictionary<string, string> { ["/V"] = sigRef };
                var rect = existing.Elements.GetRectangle("/Rect");
                if (rect.Width > 1 && rect.Height > 1)
                    changes["/AP"] = $"<< /N {Appearance(update, certificate, request, rect.Width, rect.Height)} >>";
                Rewrite(update, existing, changes);
            }
            else
            {
                int pageIndex = Math.Clamp(request.Page, 0, doc.PageCount - 1);
                var page = doc.Pages[pageIndex];
                var area = request.Area is { } a ? PageRect(page, a) : (0.0, 0.0, 0.0, 0.0);
                int widget = update.NewNumber();
                string name = request.FieldName ?? $"Signature{fieldRefs.Count + 1}";
                string ap = area.Item3 - area.Item1 > 1 && area.Item4 - area.Item2 > 1
                    ? $" /AP << /N {Appearance(update, certificate, request, area.Item3 - area.Item1, area.Item4 - area.Item2)} >>" : "";
                update.Set(widget, 0, $"<< /Type /Annot /Subtype /Widget /FT /Sig /T {IncrementalUpdate.TextString(name)} /V {sigRef} /F 132" +
                    $" /Rect [ {N(area.Item1)} {N(area.Item2)} {N(area.Item3)} {N(area.Item4)} ] /P {page.Reference!.ObjectNumber} {page.Reference.GenerationNumber} R{ap} >>");
                var annots = page.Elements.GetArray("/Annots")?.Elements.Select(e => IncrementalUpdate.Value(e, 1)).ToList() ?? [];
                annots.Add($"{widget} 0 R");
                Rewrite(update, page, new Dictionary<string, string> { ["/Annots"] = $"[ {string.Join(' ', annots)} ]" });
                fieldRefs.Add($"{widget} 0 R");
            }

            // AcroForm with the field listed and SigFlags 3 (signatures exist, append only).
            var formChanges = new Dictionary<string, string> { ["/Fields"] = $"[ {string.Join(' ', fieldRefs)} ]", ["/SigFlags"] = "3" };
            var catalogChanges = new Dictionary<string, string>();
            if (acroForm?.Reference != null)
                Rewrite(update, acroForm, formChanges);
            else
                catalogChanges["/AcroForm"] = acroForm != null ? IncrementalUpdate.Dictionary(acroForm, 1, formChanges)
                    : $"<< /Fields {formChanges["/Fields"]} /SigFlags 3 >>";
            if (request.Certify != CertifyLevel.None)
                catalogChanges["/Perms"] = $"<< /DocMDP {sigRef} >>";
            if (catalogChanges.Count > 0)
                Rewrite(update, catalog, catalogChanges);

            // The signature value, with a zero-filled hole and a range to be filled in below.
            var sig = new StringBuilder("<< /Type /Sig /Filter /Adobe.PPKLite /SubFilter /adbe.pkcs7.detached ")
                .Append(RangeHole).Append(" /Contents <").Append('0', Reserved * 2).Append('>')
                .Append(" /M ").Append(IncrementalUpdate.String(PdfDate(request.Time)))
                .Append(" /Name ").Append(IncrementalUpdate.TextString(SignerName(certificate)));
            if (request.Reason.Length > 0) sig.Append(" /Reason ").Append(IncrementalUpdate.TextString(request.Reason));
            if (request.Location.Length > 0) sig.Append(" /Location ").Append(IncrementalUpdate.TextString(request.Location));
            if (request.Certify != CertifyLevel.None)
                sig.Append($" /Reference [ << /Type /SigRef /TransformMethod /DocMDP /TransformParams << /Type /TransformParams /P {(int)request.Certify} /V /1.2 >> >> ]");
            update.Set(sigNumber, 0, sig.Append(" >>").ToString());

            var trailer = $"/Root {IncrementalUpdate.Value(catalog.Reference)}";
            // Reading Info makes PDFsharp create one when the file has none; only an existing one is named.
            if (doc.Info.Reference is { } info && info.ObjectNumber <= highest) trailer += $" /Info {info.ObjectNumber} {info.GenerationNumber} R";
            byte[] file = update.Build(trailer);
            return Seal(file, pdf.Length, certificate, request, extraCertificates);
        }
    }

    /// <summary>Fills in the byte range, signs the bytes around the hole and writes the signature into it.</summary>
    private static byte[] Seal(byte[] file, int from, X509Certificate2 certificate, SignRequest request, X509Certificate2Collection? extra)
    {
        int range = Find(file, Encoding.Latin1.GetBytes(RangeHole), from);
        int start = Array.IndexOf(file, (byte)'<', range + RangeHole.Length);
        int end = start + Reserved * 2 + 2;
        var numbers = $"[ 0 {start} {end} {file.Length - end}";
        Encoding.Latin1.GetBytes((numbers + new string(' ', RangeHole.Length - "/ByteRange ".Length - numbers.Length - 1) + "]"))
            .CopyTo(file, range + "/ByteRange ".Length);

        var signed = new byte[start + file.Length - end];
        Buffer.BlockCopy(file, 0, signed, 0, start);
        Buffer.BlockCopy(file, end, signed, start, file.Length - end);
        var cms = new SignedCms(new ContentInfo(signed), detached: true);
        var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, certificate)
        {
            DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1"), // SHA-256
            IncludeOption = X509IncludeOption.EndCertOnly,
        };
        if (extra != null) signer.Certificates.AddRange(extra);
        signer.SignedAttributes.Add(new Pkcs9SigningTime(request.Time.UtcDateTime));
        cms.ComputeSignature(signer, silent: true);
        byte[] encoded = cms.Encode();
        if (encoded.Length > Reserved) throw new PdfException("The signature is too large for the space reserved for it.", false);
        Encoding.Latin1.GetBytes(Convert.ToHexString(encoded)).CopyTo(file, start + 1);
        return file;
    }

    /// <summary>The certificate holder's common name, or the whole subject when it has none.</summary>
    public static string SignerName(X509Certificate2 certificate)
    {
        var name = certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
        return string.IsNullOrWhiteSpace(name) ? certificate.Subject : name;
    }

    /// <summary>Loads a .pfx/.p12 file with its private key; a bad file or password becomes a PdfException.</summary>
    public static X509Certificate2 LoadCertificate(string path, string password)
    {
        try { return X509CertificateLoader.LoadPkcs12FromFile(path, password, X509KeyStorageFlags.Exportable); }
        catch (Exception e) when (e is CryptographicException or IOException or UnauthorizedAccessException)
        { throw new PdfException($"The certificate could not be opened: {e.Message}", false); }
    }

    /// <summary>Why the certificate cannot sign, or null when it can.</summary>
    public static string? WhyNotUsable(X509Certificate2 certificate)
    {
        if (!certificate.HasPrivateKey) return "This certificate has no private key, so it cannot sign.";
        if (DateTime.Now > certificate.NotAfter) return $"This certificate expired on {certificate.NotAfter:d}.";
        if (DateTime.Now < certificate.NotBefore) return $"This certificate is not valid until {certificate.NotBefore:d}.";
        var usage = certificate.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
        if (usage != null && (usage.KeyUsages & (X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation)) == 0)
            return "This certificate is not meant for signing documents.";
        return null;
    }

    /// <summary>A form XObject that shows who signed, when, why and where; returns its reference.</summary>
    private static string Appearance(IncrementalUpdate update, X509Certificate2 certificate, SignRequest request, double width, double height)
    {
        var lines = new List<string> { "Digitally signed by " + SignerName(certificate), "Date: " + request.Time.ToString("yyyy.MM.dd HH:mm:ss zzz", CultureInfo.InvariantCulture) };
        if (request.Reason.Length > 0) lines.Add("Reason: " + request.Reason);
        if (request.Location.Length > 0) lines.Add("Location: " + request.Location);
        // Helvetica averages about half an em per character; the text fills the height or the width, whichever is tighter.
        double size = Math.Clamp(Math.Min(height / (lines.Count * 1.2 + 0.4), (width - 4) / (lines.Max(l => l.Length) * 0.5)), 2, 12);
        var content = new StringBuilder($"q 0.1 0.1 0.1 rg BT /Helv {N(size)} Tf {N(size * 1.2)} TL 2 {N(height - size * 1.1)} Td");
        foreach (var line in lines)
            content.Append(" (").Append(Literal(line)).Append(") Tj T*");
        content.Append(" ET Q");
        int number = update.NewNumber();
        update.Set(number, 0, IncrementalUpdate.Stream(
            $"/Type /XObject /Subtype /Form /BBox [ 0 0 {N(width)} {N(height)} ] /Resources << /Font << /Helv << /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >> >> >>",
            Encoding.Latin1.GetBytes(content.ToString())));
        return $"{number} 0 R";
    }

    /// <summary>Maps a view rectangle (points, y down, on the page as shown) to page space, following /Rotate.</summary>
    private static (double, double, double, double) PageRect(PdfPage page, RectD area)
    {
        var box = page.Elements.ContainsKey("/CropBox") ? page.CropBoxReadOnly : page.MediaBoxReadOnly;
        double l = box.X1, b = box.Y1, r = box.X2, t = box.Y2;
        (double X, double Y) Map(double x, double y) => ((page.Rotate % 360 + 360) % 360) switch
        {
            90 => (l + y, b + x),
            180 => (r - x, b + y),
            270 => (r - y, t - x),
            _ => (l + x, t - y),
        };
        var p = Map(area.X, area.Y);
        var q = Map(area.Right, area.Bottom);
        return (Math.Min(p.X, q.X), Math.Min(p.Y, q.Y), Math.Max(p.X, q.X), Math.Max(p.Y, q.Y));
    }

    /// <summary>Writes a new revision of an existing indirect object with some entries changed.</summary>
    private static void Rewrite(IncrementalUpdate update, PdfDictionary d, Dictionary<string, string> changes) =>
        update.Set(d.Reference!.ObjectNumber, d.Reference.GenerationNumber, IncrementalUpdate.Dictionary(d, 0, changes));

    private static PdfItem Resolve(PdfItem item) => item is PdfReference r ? r.Value : item;

    private static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>A PDF literal string body in WinAnsi; characters outside Latin-1 become '?'.</summary>
    private static string Literal(string text) =>
        new string(text.Select(c => c < 256 ? c : '?').ToArray()).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");

    /// <summary>D:YYYYMMDDHHmmSS+HH'mm', the form PdfSignatures reads back.</summary>
    private static string PdfDate(DateTimeOffset time)
    {
        var offset = time.Offset;
        return $"D:{time.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)}{(offset < TimeSpan.Zero ? '-' : '+')}{Math.Abs(offset.Hours):00}'{Math.Abs(offset.Minutes):00}'";
    }

    private static int Find(byte[] data, byte[] pattern, int from)
    {
        int at = data.AsSpan(from).IndexOf(pattern);
        if (at < 0) throw new PdfException("The signature placeholder was not written.", false);
        return from + at;
    }
}
