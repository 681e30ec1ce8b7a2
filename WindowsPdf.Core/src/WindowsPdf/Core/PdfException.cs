/*
 * Carries a PDF failure whose message suits the user, plus a flag callers can check to ask for a
 * password.
 */
namespace WindowsPdf.Core;

/// <summary>A PDF failure whose message is meant for the user.</summary>
public class PdfException : Exception
{
    /// <summary>
    /// The flag defaults to false, so ordinary failures need only a message.
    /// </summary>
    public PdfException(string message, bool passwordRequired = false) : base(message)
        => PasswordRequired = passwordRequired;

    public bool PasswordRequired { get; }
}
