/*
 * The window's licence service over the core's Licensing.LicenseClient. The verdict is the
 * client's: licensed or trial only when the client's stored token says so. Requests go to the
 * client; a changed licence is reported through the client's change handlers.
 */
using Licensing;
using WindowsPdf.Licensing;

namespace WindowsPdf.App;

internal interface ILicenceService : ILicensingService
{
    event Action? Changed;
    /// <summary>The stored verdict, asking the server first when a check is due.</summary>
    Task<LicensePlan> VerifyAsync();
    /// <summary>Asks the server now.</summary>
    Task<LicensePlan> RefreshAsync();
}

internal sealed class LicenceService : ILicenceService, ILicenseProvider, IDisposable
{
    private readonly LicenseClient _client;
    private string? _error;

    public LicenceService(string appVersion) => _client = new LicenseClient(appVersion);

    public event Action? Changed { add => _client.AddChanged(value!); remove => _client.Completed(value!); }
    public event Action? LicenseChanged { add => _client.AddChanged(value!); remove => _client.Completed(value!); }

    public string? Account => _client.LicenseKey;
    public LicensePlan Status => GetStatus();
    public LicensePlan GetStatus() => Plan(_error);

    public async Task<LicensePlan> VerifyAsync() => _client.IsReady() ? await RefreshAsync() : GetStatus();

    public async Task<LicensePlan> RefreshAsync()
    {
        var result = await _client.Refresh();
        _error = result.GetIsActive() ? null : result.GetMessage();
        return Plan(_error);
    }

    // An order number goes to the server as the key, with the e-mail as its label; an e-mail alone
    // asks for a licence by e-mail.
    public Task<LicenseActionResult> Activate(string email, string orderNumber, CancellationToken cancellation)
        => Run(orderNumber.Trim().Length > 0 ? _client.Activate(orderNumber, email, cancellation) : _client.RequestEmailLicense(email, cancellation));
    public Task<LicenseActionResult> StartTrial(CancellationToken cancellation) => Run(_client.Refresh(cancellation));
    public Task<LicenseActionResult> Redeem(string key, CancellationToken cancellation) => Run(_client.Activate(key, "", cancellation));
    // The client's LoadAsync sends the stored key to the deactivate path.
    public Task<LicenseActionResult> Deactivate(CancellationToken cancellation) => Run(_client.LoadAsync(cancellation));

    private static async Task<LicenseActionResult> Run(Task<ActivationResult> request)
    {
        var result = await request;
        return new LicenseActionResult(result.GetIsActive(), result.GetMessage());
    }

    private LicensePlan Plan(string? error)
    {
        var info = _client.GetStatus();
        var state = info.GetState() switch
        {
            UpdateState.Licensed => LicenseState.Licensed,
            UpdateState.Evaluation => LicenseState.Trial,
            _ => LicenseState.Unlicensed,
        };
        var expires = info.GetExpiresOn();
        var type = state != LicenseState.Licensed ? LicenseTypes.None : expires is null ? LicenseTypes.Lifetime : LicenseTypes.Subscription;
        return new LicensePlan(state, type, info.DescribeState(), info.DescribeEdition(),
            state == LicenseState.Licensed ? info.GetDisplayName() : "", expires,
            Account is null ? AccountState.SignedOut : AccountState.SignedIn, error);
    }

    public void Dispose() => _client.Dispose();
}
