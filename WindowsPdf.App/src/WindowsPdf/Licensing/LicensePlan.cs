/*
 * What the licence window reads and asks for: the licence as a plan of keys and dates, the service
 * that reports it and the provider that runs the requests. LicenceService implements both over the
 * core's Licensing.LicenseClient.
 */
namespace WindowsPdf.Licensing;

internal enum LicenseState { Unlicensed, Trial, Licensed }

internal enum LicenseTypes { None, Lifetime, Annual, Subscription }

internal enum AccountState { SignedOut, SignedIn }

internal sealed record LicenseActionResult(bool Success, string MessageKey);

/// <summary>
/// The licence as the windows show it. <see cref="Error"/> holds the message of the last server
/// exchange that failed, or null.
/// </summary>
internal sealed record LicensePlan(LicenseState State, LicenseTypes LicenseType, string TitleKey, string DetailKey,
    string OwnerHint, DateTime? RenewalDate, AccountState AccountState, string? Error = null)
{
    public bool HasExpiry => RenewalDate.HasValue;
    /// <summary>True for a licence or a running trial.</summary>
    public bool IsValid => State != LicenseState.Unlicensed;
    /// <summary>No verdict could be had: the last exchange found no server, and no licence holds.</summary>
    public bool ServerUnreachable => !IsValid && Error == global::Messages.Messages.OfflineMessage();
}

internal interface ILicensingService
{
    LicensePlan Status { get; }
    LicensePlan GetStatus();
}

internal interface ILicenseProvider
{
    /// <summary>The stored key, or null while none is.</summary>
    string? Account { get; }
    event Action? LicenseChanged;
    Task<LicenseActionResult> Activate(string email, string orderNumber, CancellationToken cancellation);
    Task<LicenseActionResult> StartTrial(CancellationToken cancellation);
    Task<LicenseActionResult> Redeem(string key, CancellationToken cancellation);
    Task<LicenseActionResult> Deactivate(CancellationToken cancellation);
}
