/*
 * Opens the saved bytes with PDFsharp, sets the user and owner passwords and the permission flags
 * on its security settings, switches the handler to AES-256 and saves to a new byte array. Each
 * option maps onto several PDFsharp flags: printing covers both print flags, and changes covers
 * modify, assemble, annotations and form filling.
 */
using System.Security.Cryptography;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Security;
using ps = PdfSharp.Pdf;

namespace WindowsPdf.Core;

/// <summary>What an encrypted save lets whoever opens the file without the owner password do.</summary>
/// <param name="AllowPrinting">Printing, at any quality.</param>
/// <param name="AllowCopying">Selecting or extracting the text.</param>
/// <param name="AllowChanges">Commenting and filling forms, and assembling, changing, and saving the document.</param>
public sealed record SecurityOptions(bool AllowPrinting = true, bool AllowCopying = true, bool AllowChanges = true)
{
    /// <summary>Whether any of the three is withheld — what makes an empty user password still worth encrypting with.</summary>
    public bool Restricts => !AllowPrinting || !AllowCopying || !AllowChanges;
}

/// <summary>Encrypts a document at save: who may open it, and what an opened one may be used for. The encryption is always AES-256.</summary>
public static class PdfSecurity
{
    /// <summary>
    /// The bytes of an AES-256 encryption of the document. A user password is enough on its own; when rights are withheld and no owner password is given, a random one is
    /// used so the restrictions cannot be lifted with the user password.
    /// </summary>
    public static byte[] Encrypt(byte[] pdf, string? userPassword, string? ownerPassword = null, SecurityOptions? options = null)
    {
        options ??= new SecurityOptions();
        userPassword ??= "";
        // With no user password and nothing withheld, encrypting would change nothing, so the call
        // is refused.
        if (userPassword.Length == 0 && !options.Restricts) throw new ArgumentException("A document needs a password, rights to withhold, or both", nameof(userPassword));
        // The owner password is the given one if there is one. Otherwise, when rights are
        // withheld, it is 24 random bytes as a 32-character Base64 string that is never returned.
        // Failing both, it is the user password itself.
        var owner = !string.IsNullOrEmpty(ownerPassword) ? ownerPassword
            : options.Restricts ? Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)) : userPassword;
        using var source = new MemoryStream(pdf);
        using var work = PdfReader.Open(source);
        var settings = work.SecuritySettings;
        settings.UserPassword = userPassword;
        settings.OwnerPassword = owner;
        // Normal and full-quality printing are allowed or withheld together.
        settings.PermitPrint = settings.PermitFullQualityPrint = options.AllowPrinting;
        settings.PermitExtractContent = options.AllowCopying;
        settings.PermitModifyDocument = settings.PermitAssembleDocument = options.AllowChanges;
        settings.PermitAnnotations = settings.PermitFormsFill = options.AllowChanges;
        // V5 is the PDF encryption revision that uses AES-256.
        work.SecurityHandler.SetEncryptionToV5(true);
        using var encrypted = new MemoryStream();
        // closeStream: false leaves the stream open, so its bytes are read here before the using
        // disposes it.
        work.Save(encrypted, closeStream: false);
        return encrypted.ToArray();
    }
}
