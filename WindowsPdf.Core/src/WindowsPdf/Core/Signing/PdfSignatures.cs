/*
 * Reads every signature the document exposes and checks each in a fixed order: a well-formed
 * signed-bytes range, a hole holding only the signature's hex, a CMS container with exactly one
 * signer whose signature verifies over the two signed parts, and then an offline chain build and a
 * SHA-1 flag. The first failing step returns a not-intact report naming the problem, and the later
 * steps are skipped. Reports are numbered from 1 in the order the signatures are listed.
 */
using System.Formats.Asn1;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace WindowsPdf.Core.Signing;

/// <summary>One signature found in or added to a file.</summary>
public sealed record SignatureReport(
    int Number, string Signer, bool Intact, string? Problem,
    bool CoversWholeFile, bool Trusted, DateTimeOffset? SignedAt,
    string? Reason, CertifyLevel Certification,
    string Issuer, DateTime? CertificateExpires);

/// <summary>
/// Structure checks for the signatures a file carries: that the bytes they signed are still
/// the file's, whether the signature ends the file (covers everything in it), and who signed it.
/// "Intact" means the arithmetic checks out over the signed bytes; whether the certificate
/// chains to a trusted root is reported too but judged separately.
/// </summary>
public static class PdfSignatures
{
    public static List<SignatureReport> Read(PdfDocument document, byte[] file)
    {
        var reports = new List<SignatureReport>();
        foreach (var raw in document.RawSignatures())
            reports.Add(Check(reports.Count + 1, raw, file));
        return reports;
    }

    private static SignatureReport Check(int number, RawSignature raw, byte[] file)
    {
        // Permissions are what the file asks for: a changes-permitted (2) or forms-and-
        // annotations (3) signature is reported, not enforced.
        var certification = raw.DocMdp is >= 1 and <= 3 ? (CertifyLevel)raw.DocMdp : CertifyLevel.None;
        if (raw.SubFilter is not ("adbe.pkcs7.detached" or "ETSI.CAdES.detached"))
            return Bad($"Unsupported signature encoding ({(raw.SubFilter.Length > 0 ? raw.SubFilter : "unknown")}) — not checked");

        var range = raw.ByteRange;
        // The range is [start, end of first part, start of second part, length of second part].
        // The first part must start at 0, the hole must be non-empty, and the second part must end
        // inside the file. The cast to long keeps the sum from overflowing int. For example,
        // 0,100,200,50 passes in a 250-byte file.
        if (range.Length != 4 || range[0] != 0 || range[1] <= 0 || range[2] <= range[1]
            || range[3] < 0 || (long)range[2] + range[3] > file.Length)
            return Bad("Broken signed-bytes range");

        // Whatever is in the hole must be the signature and nothing else.
        var hole = file.AsSpan(range[1], range[2] - range[1]);
        if (hole.Length < 2 || hole[0] != '<' || hole[^1] != '>'
            || !HoldsOnly(hole[1..^1], raw.Contents))
            return Bad("Signature block doesn't hold just the signature");
        // The signed bytes are the first part followed by the second part, skipping the hole. With
        // 0,100,200,50 that is 100 + 50 = 150 bytes.
        var signed = new byte[range[1] + range[3]];
        Buffer.BlockCopy(file, 0, signed, 0, range[1]);
        Buffer.BlockCopy(file, range[2], signed, range[1], range[3]);

        // Only zero padding may follow the encoded signature container.
        int length, hole2;
        // The length is the whole encoded container, header included, so everything after it must
        // be padding.
        try { AsnDecoder.ReadEncodedValue(raw.Contents, AsnEncodingRules.BER, out _, out hole2, out length); }
        catch (AsnContentException) { return Bad("Signature container doesn't decode"); }
        if (raw.Contents.AsSpan(length).IndexOfAnyExcept((byte)0) >= 0)
            return Bad("Signature block doesn't hold just the signature");

        SignedCms cms;
        try
        {
            // The detached flag supplies the spliced bytes as the signed content, since the
            // container does not carry them.
            cms = new SignedCms(new ContentInfo(signed), true);
            cms.Decode(raw.Contents.AsSpan(0, length).ToArray());
        }
        catch (Exception ex) when (ex is CryptographicException or AsnContentException)
        { return Bad("Signature container doesn't decode"); }
        if (cms.SignerInfos.Count != 1)
            return Bad("Expected exactly one signer");

        var signer = cms.SignerInfos[0];
        var signerCert = signer.Certificate;
        if (signerCert is null) return Bad("Signature names no certificate");
        var who = PdfSigner.SignerName(signerCert);
        // This checks only the signature over the spliced bytes; the certificate is judged by the
        // chain below.
        try { cms.CheckSignature(verifySignatureOnly: true); }
        catch (CryptographicException) { return Bad("Hash doesn't match", who); }

        // This starts from the date string in the file; any signing-time attribute in the signed
        // attributes replaces it, and the last one wins.
        var signedAt = ReadDate(raw.Time);
        foreach (var attr in signer.SignedAttributes)
            foreach (var value in attr.Values)
                if (value is Pkcs9SigningTime st)
                    signedAt = new DateTimeOffset(DateTime.SpecifyKind(st.SigningTime, DateTimeKind.Utc)).ToLocalTime();

        // Chain check without the network: no revocation check and no certificates fetched,
        // so trust is judged only against what is actually installed as a root.
        using var chain = new X509Chain();
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.DisableCertificateDownloads = true;
        chain.ChainPolicy.ExtraStore.AddRange(cms.Certificates);
        // The signing time comes from the signer, so the chain is judged at the current time.
        chain.ChainPolicy.VerificationTime = DateTime.Now;
        var trusted = chain.Build(signerCert);

        // A SHA-1 digest is reported as a problem, not buried with the trust verdict.
        var weak = signer.DigestAlgorithm.Value == Oids.Sha1 ? "uses SHA-1, a signature type that can be forged" : null;
        // This is true only when the second part ends exactly at the file's last byte, so any
        // bytes appended after signing make it false.
        var atEnd = (long)range[2] + range[3] == file.Length;

        return new SignatureReport(number, who, true, weak,
            atEnd, trusted, signedAt, raw.Reason, certification,
            signerCert.GetNameInfo(X509NameType.SimpleName, forIssuer: true),
            signerCert.NotAfter);

        // Failure reports keep the number, reason, certification and file date, but are never
        // intact, trusted or at the end.
        SignatureReport Bad(string problem, string signer = "Unknown signer")
            => new(number, signer, false, problem, false, false, ReadDate(raw.Time), raw.Reason, certification, "", null);
    }

    /// <summary>The hex inside the hole: hex summing to the signature's length, and to its bytes.</summary>
    private static bool HoldsOnly(ReadOnlySpan<byte> hex, byte[] contents)
    {
        var cleaned = new System.Text.StringBuilder(hex.Length);
        // Whitespace between hex digits is dropped, and the comparison ignores case, so upper- and
        // lower-case hex both match.
        foreach (var c in hex) if (!char.IsWhiteSpace((char)c)) cleaned.Append((char)c);
        var text = cleaned.ToString();
        return text.Length % 2 == 0 && text.Equals(Convert.ToHexString(contents), StringComparison.OrdinalIgnoreCase);
    }

    private static DateTimeOffset? ReadDate(string pdf)
    {
        // This accepts D: followed by fourteen digits, then Z or a sign, then hours, an apostrophe
        // and minutes; anything else gives null.
        var match = Regex.Match(pdf, @"^D:(\d{14})(Z|[+-])(\d{2})'(\d{2})");
        if (!match.Success || !DateTime.TryParseExact(match.Groups[1].Value, "yyyyMMddHHmmss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)) return null;
        var offset = match.Groups[3].Success
            ? new TimeSpan(int.Parse(match.Groups[3].Value), match.Groups[4].Success ? int.Parse(match.Groups[4].Value) : 0, 0) : TimeSpan.Zero;
        if (match.Groups[2].Value == "-") offset = -offset;
        // The constructor throws for offsets beyond fourteen hours, which gives null.
        try { return new DateTimeOffset(date, offset); } catch (ArgumentException) { return null; }
    }
}
