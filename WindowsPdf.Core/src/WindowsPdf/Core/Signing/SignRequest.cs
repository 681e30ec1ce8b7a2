/*
 * Holds the settings for a new signature: its reason, location, certification level, placement and
 * field name, with the time defaulting to when the request is made.
 */
namespace WindowsPdf.Core.Signing;

/// <summary>What a signature says and where it goes.</summary>
public sealed record SignRequest
{
    /// <summary>Why the signer signed — shows up in readers' panels and lists.</summary>
    public string Reason { get; init; } = "";
    public string Location { get; init; } = "";
    public CertifyLevel Certify { get; init; }
    /// <summary>Index of the page the signature goes on (0 = first); it shows only when Area is set.</summary>
    public int Page { get; init; }
    /// <summary>Where the visible signature goes on the page.</summary>
    public RectD? Area { get; init; }
    /// <summary>Signature field name; null lets the library name it.</summary>
    public string? FieldName { get; init; }
    /// <summary>
    /// The time defaults to the moment the request is created, not when it is used.
    /// </summary>
    public DateTimeOffset Time { get; init; } = DateTimeOffset.Now;
}
