/*
 * Manages a per-machine license for the app by talking to a licensing server and keeping the
 * result on disk. Each network operation fetches a challenge and signs it with a device ECDSA key.
 * It then accepts a returned token only if the token is bound to this machine's fingerprint, that
 * key and the request nonce. Resolve turns the stored token, the corrected clock and the
 * accumulated offline time into a LicenseInfo. The async operations are serialized by one
 * semaphore, while shared LicenseData is read and written under a monitor lock. Every async
 * operation raises the change event when it finishes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WindowsPdf.Core;
using Strings = Messages.Messages;

namespace Licensing;

/// <summary>
/// The stored LicenseData is loaded once in the constructor and kept in memory. Every later change
/// is written back through the store, so this instance owns that data for its lifetime.
/// </summary>
public sealed class LicenseClient : IUpdateSource, IResolver, IDisposable
{
    /// <summary>
    /// Evaluate refuses once the number of constructions since the last successful server exchange
    /// exceeds this. Apply resets the count to zero.
    /// </summary>
    internal const int MaxOfflineStarts = 100;

    public static readonly Uri DefaultServerUri = new Uri(Strings.ServerUrl());
    /// <summary>
    /// IsReady treats a token as due for renewal at most this long after it was issued. It also
    /// treats it as due once this much offline time has accumulated.
    /// </summary>
    internal static readonly TimeSpan CheckInterval = TimeSpan.FromHours(2);
    /// <summary>
    /// Resolve flags a rollback when the corrected clock falls more than this far behind the latest
    /// time it has seen. Evaluate also refuses a token whose issue time is more than this far in
    /// the future.
    /// </summary>
    internal static readonly TimeSpan ClockSkewTolerance = TimeSpan.FromHours(48);

    private readonly Uri serverUri;
    private readonly HttpClient http;
    private readonly LicenseFileStore store;
    private readonly LicenseValidator validator;
    private readonly Func<DateTime> utcNow;
    /// <summary>
    /// Returns whole seconds of a monotonic counter. It is used only as a difference against
    /// lastTick, so a counter that restarts lower adds nothing rather than a negative amount.
    /// </summary>
    private readonly Func<long> tickSeconds;
    /// <summary>
    /// The hex SHA-256 of the salt plus the machine id. It is sent with every request, and a
    /// token's Keywords must match its derived form.
    /// </summary>
    private readonly string fingerprint;
    private readonly string appVersion;
    private readonly Func<string> machineProfile;
    /// <summary>
    /// The SubjectPublicKeyInfo bytes of deviceKey. Their hex hash must equal a token's Creator for
    /// the token to be accepted.
    /// </summary>
    private readonly byte[] publicKey;
    private readonly ECDsa deviceKey;
    private readonly LicenseData data;
    /// <summary>
    /// Guards data, lastTick and savedOfflineSeconds. It is held only for short synchronous work
    /// and never across an await.
    /// </summary>
    private readonly object sync = new object();
    /// <summary>
    /// Allows one network operation at a time. It is not reentrant, so code already holding it must
    /// call RefreshCoreAsync rather than Refresh.
    /// </summary>
    private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
    /// <summary>
    /// The tick reading at the last Resolve or Apply. The time between it and the next reading is
    /// added to the offline total.
    /// </summary>
    private long lastTick;
    /// <summary>
    /// The offline total as of the last save triggered by Resolve. It lets Resolve skip disk writes
    /// until the total moves by 300 seconds.
    /// </summary>
    private long savedOfflineSeconds;
    /// <summary>
    /// Handlers invoked after each async operation. It is replaced atomically by AddChanged and
    /// Completed rather than guarded by a lock.
    /// </summary>
    private Action changed;

    /// <summary>
    /// Adds a handler without locking. The loop rereads the delegate and tries again whenever
    /// another thread replaced it between the read and the exchange.
    /// </summary>
    public void AddChanged(Action handler)
    {
        Action observed = changed;
        Action expected;
        do
        {
            expected = observed;
            Action combined = (Action)Delegate.Combine(expected, handler);
            observed = Interlocked.CompareExchange(ref changed, combined, expected);
        }
        while (observed != expected);
    }

    /// <summary>
    /// Removes a handler from changed using the same compare-and-exchange retry loop as AddChanged.
    /// Removing a handler that was never added leaves the delegate unchanged.
    /// </summary>
    public void Completed(Action handler)
    {
        Action observed = changed;
        Action expected;
        do
        {
            expected = observed;
            Action reduced = (Action)Delegate.Remove(expected, handler);
            observed = Interlocked.CompareExchange(ref changed, reduced, expected);
        }
        while (observed != expected);
    }

    /// <summary>
    /// Passes null for every dependency, so the constructor below creates the default file store,
    /// validator, clock, tick source and HTTP handler.
    /// </summary>
    public LicenseClient(string appVersion)
        : this(appVersion, null, null, null, null, null, null)
    {
    }

    /// <summary>
    /// The optional parameters let each dependency be supplied from outside. A null value falls
    /// back to the real implementation. The constructor loads the latest stored data, makes sure a
    /// device key exists and counts this construction as an offline start before saving.
    /// </summary>
    internal LicenseClient(string appVersion, HttpMessageHandler handler, LicenseFileStore store, LicenseValidator validator, string machineId, Func<DateTime> utcNow, Func<long> tickSeconds, Func<string> machineProfile = null)
    {
        this.machineProfile = machineProfile ?? (() => MachineProfile.Collect().ToJson());
        this.appVersion = appVersion;
        serverUri = DefaultServerUri;
        string roamingDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), Strings.ProductName());
        string localDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), Strings.ProductName(), Strings.LicenseFolder());
        if (machineId == null)
        {
            machineId = MachineIdentity.GetMachineId(roamingDir);
        }
        // The store is given both the roaming and the local folder together with the machine id.
        this.store = store ?? new LicenseFileStore([roamingDir, localDir], machineId, true);
        this.validator = validator ?? new LicenseValidator(null);
        this.utcNow = utcNow ?? (() => DateTime.UtcNow);
        this.tickSeconds = tickSeconds ?? (() => Environment.TickCount64 / 1000L);
        fingerprint = LicenseValidator.Sha256Hex(Encoding.UTF8.GetBytes(Strings.FingerprintSalt() + machineId));
        // Without a supplied handler, redirects are disabled, so a request is never followed to
        // another host. A supplied handler is not disposed together with the client.
        http = handler == null
            ? new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false })
            : new HttpClient(handler, false);
        http.Timeout = TimeSpan.FromSeconds(20);
        http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue(Strings.ProductName(), appVersion));
        data = this.store.LoadLatest();
        // This must run before publicKey is computed. It may also replace the key and clear the
        // stored token, which the following Save persists.
        deviceKey = LoadDeviceKey(data);
        publicKey = deviceKey.ExportSubjectPublicKeyInfo();
        // This count grows on every start and goes back to zero only in Apply. Without server
        // contact it eventually exceeds MaxOfflineStarts.
        data.OfflineStarts++;
        lastTick = this.tickSeconds();
        this.store.Save(data);
    }

    /// <summary>
    /// Reuses the PKCS#8 key stored in the license when it imports. Otherwise it creates a fresh
    /// P-256 key, stores it and clears the token. The old token names the old key's hash in
    /// Creator, so CurrentToken would reject it anyway.
    /// </summary>
    private static ECDsa LoadDeviceKey(LicenseData license)
    {
        ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        if (license.DeviceKey != null)
        {
            try
            {
                key.ImportPkcs8PrivateKey(license.DeviceKey, out _);
                return key;
            }
            catch (CryptographicException)
            {
                // A stored key that fails to import is replaced, because the instance from the
                // failed import is not relied on after the exception.
                key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            }
        }
        license.DeviceKey = key.ExportPkcs8PrivateKey();
        license.Token = null;
        return key;
    }

    private static long ToUnixSeconds(DateTime value)
    {
        // Treats the value as UTC whatever its Kind. A local DateTime would therefore be converted
        // without any offset adjustment.
        return new DateTimeOffset(DateTime.SpecifyKind(value, DateTimeKind.Utc)).ToUnixTimeSeconds();
    }

    private static DateTime FromUnixSeconds(long seconds)
    {
        return DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime;
    }

    public string LicenseKey
    {
        get
        {
            lock (sync)
            {
                return data.LicenseKey;
            }
        }
    }

    internal string GetFingerprint()
    {
        return fingerprint;
    }

    public LicenseInfo GetStatus()
    {
        return Resolve();
    }

    /// <summary>
    /// Returns true when a server check is due. That is the case when no usable token exists, when
    /// the renewal time has passed, when the clock sits more than 300 seconds before the token's
    /// issue time, or when offline time has reached CheckInterval. For example, with CreatedTicks 0
    /// and ModifiedTicks 10000, the check is due from 7200.
    /// </summary>
    public bool IsReady()
    {
        lock (sync)
        {
            DocumentInfo token = CurrentToken();
            if (token == null)
            {
                return true;
            }
            // Skew shifts the local clock toward the server time recorded at the last Apply.
            long now = ToUnixSeconds(utcNow()) + data.Skew;
            long interval = (long)CheckInterval.TotalSeconds;
            // The pending offline time since lastTick is added here without being stored, so this
            // read-only check matches what Resolve would count.
            return now >= Math.Min(token.ModifiedTicks, token.CreatedTicks + interval)
                || now < token.CreatedTicks - 300
                || data.OfflineSeconds + Math.Max(0L, tickSeconds() - lastTick) >= interval;
        }
    }

    /// <summary>
    /// Returns the stored token only if it parses and is bound to this machine's fingerprint and
    /// device key. It also must agree with the stored key state: a key token needs a stored key
    /// ending with its five-character Author, and a trial token is rejected once a key is stored.
    /// Otherwise it returns null.
    /// </summary>
    private DocumentInfo CurrentToken()
    {
        DocumentInfo token = validator.ParseLicense(data.Token);
        if (token == null
            || token.Keywords != LicenseValidator.FingerprintOf(fingerprint)
            || token.Creator != LicenseValidator.Sha256Hex(publicKey))
        {
            return null;
        }
        if (token.Title == Strings.KeyKind())
        {
            if (data.LicenseKey == null || token.Author.Length != 5 || !data.LicenseKey.EndsWith(token.Author, StringComparison.Ordinal))
            {
                return null;
            }
        }
        if (token.Title == Strings.TrialKind() && data.LicenseKey != null)
        {
            return null;
        }
        return token;
    }

    /// <summary>
    /// Updates the clock bookkeeping, then evaluates the stored token. Offline time grows by the
    /// tick difference. LatestSeen only moves forward. The data is saved only when the offline
    /// total has moved by at least 300 seconds, or LatestSeen has advanced by at least 3600, which
    /// keeps frequent status calls from writing to disk each time.
    /// </summary>
    public LicenseInfo Resolve()
    {
        lock (sync)
        {
            long tick = tickSeconds();
            if (tick > lastTick)
            {
                data.OfflineSeconds += tick - lastTick;
            }
            lastTick = tick;
            long now = ToUnixSeconds(utcNow()) + data.Skew;
            long tolerance = (long)ClockSkewTolerance.TotalSeconds;
            // For example, if LatestSeen is 1,000,000, then any corrected time below 827,200 (48
            // hours earlier) counts as a rollback.
            bool clockRolledBack = now < data.LatestSeen - tolerance;
            // The absolute value makes the save trigger even if the offline total drops, for
            // example after Apply resets it.
            bool dirty = Math.Abs(data.OfflineSeconds - savedOfflineSeconds) >= 300;
            if (now > data.LatestSeen)
            {
                dirty |= now - data.LatestSeen >= 3600;
                data.LatestSeen = now;
            }
            if (dirty)
            {
                savedOfflineSeconds = data.OfflineSeconds;
                store.Save(data);
            }
            return Evaluate(now, clockRolledBack);
        }
    }

    /// <summary>
    /// The checks run in a fixed order. Without a usable token, the recorded refusal or a generic
    /// reason is reported. Then come the expiry, clock skew, validity window and offline limits.
    /// Only a token that passes all of them yields Licensed or Evaluation.
    /// </summary>
    private LicenseInfo Evaluate(long now, bool clockRolledBack)
    {
        DocumentInfo token = CurrentToken();
        if (token == null)
        {
            // None2 is the value this code uses for no recorded refusal. Any other value was
            // stored by a server answer or by deactivation.
            if (data.Refusal != Platform.None2)
            {
                return Refused(data.Refusal);
            }
            // Without a token, ServerRejected is reported once a server has answered or a key is
            // stored. Otherwise NeverVerified is reported.
            if (data.ServerAnswered || data.LicenseKey != null)
            {
                return Refused(Platform.ServerRejected);
            }
            return Refused(Platform.NeverVerified);
        }
        // A positive FileSize is the expiry time in Unix seconds, and zero or less means no
        // expiry. An expired trial is reported as Revoked, any other kind as Suspended.
        if (token.FileSize > 0 && now >= token.FileSize)
        {
            return Refused(token.Title == Strings.TrialKind() ? Platform.Revoked : Platform.Suspended);
        }
        if (clockRolledBack || now < token.CreatedTicks - (long)ClockSkewTolerance.TotalSeconds)
        {
            return Refused(Platform.ClockSkew);
        }
        // PageCount is the end of the token's validity window. The window's length also caps the
        // offline time. For example, CreatedTicks 1000 and PageCount 605800 give 604800 seconds,
        // so 604801 offline seconds are refused even if the clock seems fine.
        long validFor = token.PageCount - token.CreatedTicks;
        if (now >= token.PageCount || data.OfflineSeconds > validFor || data.OfflineStarts > MaxOfflineStarts)
        {
            return Refused(Platform.ServerRejected);
        }
        DateTime? expiresOn = token.FileSize <= 0 ? null : FromUnixSeconds(token.FileSize);
        if (token.Title != Strings.TrialKind())
        {
            // A license without expiry reports zero days left. Otherwise DaysLeft rounds the
            // remaining seconds up.
            LicenseInfo licensed = new LicenseInfo(UpdateState.Licensed, token.FileSize > 0 ? DaysLeft(token.FileSize - now) : 0, Platform.None2);
            licensed.SetDisplayName(token.Subject);
            licensed.SetShortName(token.Author);
            licensed.SetExpiresOn(expiresOn);
            return licensed;
        }
        // A trial always reports at least one day, because DaysLeft never returns less than 1.
        LicenseInfo trial = new LicenseInfo(UpdateState.Evaluation, DaysLeft(token.FileSize - now), Platform.None2);
        trial.SetDisplayName(Strings.TrialKind());
        trial.SetExpiresOn(expiresOn);
        return trial;
    }

    /// <summary>
    /// Rounds up to whole days with a minimum of 1. For example, 90000 seconds give (90000 + 86399)
    /// / 86400 = 2, and 0 or negative seconds give 1.
    /// </summary>
    private static int DaysLeft(long seconds)
    {
        return (int)Math.Max(1L, (seconds + 86399L) / 86400L);
    }

    private static LicenseInfo Refused(Platform reason)
    {
        return new LicenseInfo(UpdateState.Blocked, 0, reason);
    }

    /// <summary>
    /// Serializes the refresh with other network operations. The change event fires in finally, so
    /// listeners are notified after success, failure or cancellation.
    /// </summary>
    public async Task<Licensing.ActivationResult> Refresh(CancellationToken cancellation = default)
    {
        await gate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            return await RefreshCoreAsync(cancellation).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
            changed?.Invoke();
        }
    }

    /// <summary>
    /// Without a stored key, this re-checks the trial using the trial action with an empty name and
    /// profile. With a key, it uses the refresh path. Unrecognized error codes, including offline,
    /// leave the stored token untouched, so a network failure does not revoke a working license.
    /// </summary>
    private async Task<Licensing.ActivationResult> RefreshCoreAsync(CancellationToken cancellation)
    {
        string key = LicenseKey;
        ActivationResult result = await ExchangeAsync(key == null ? Strings.TrialKind() : Strings.RefreshPath(), key, cancellation, Strings.Empty(), Strings.Empty()).ConfigureAwait(false);
        lock (sync)
        {
            if (result.Granted != null)
            {
                Apply(result, key);
                return new Licensing.ActivationResult(true, Strings.Refreshed());
            }
            // Failure results carry the error code in the license key slot, so GetLicenseKey
            // returns the server's code here.
            string code = result.GetLicenseKey();
            Platform refusal;
            if (code == Strings.RevokedCode())
            {
                refusal = Platform.Expired;
            }
            else if (code == Strings.ExpiredCode())
            {
                refusal = Platform.Suspended;
            }
            else if (code == Strings.KeyNotFoundCode() || code == Strings.InvalidKeyCode())
            {
                refusal = Platform.KeyInvalid;
            }
            else if (code == Strings.TrialEndedCode())
            {
                refusal = Platform.Revoked;
            }
            else if (code == Strings.TrialUsedCode() && key == null)
            {
                refusal = Platform.NeverVerified;
            }
            else
            {
                refusal = Platform.None2;
            }
            if (refusal == Platform.None2)
            {
                return new Licensing.ActivationResult(false, result.GetMessage());
            }
            // Only an unknown or invalid key is forgotten. The other refusals keep the key, so a
            // later refresh can try it again.
            if (refusal == Platform.KeyInvalid)
            {
                data.LicenseKey = null;
            }
            data.Token = null;
            data.Refusal = refusal;
            data.ServerAnswered = true;
            store.Save(data);
            return new Licensing.ActivationResult(false, result.GetMessage());
        }
    }

    /// <summary>
    /// The address is checked before the gate is taken, so invalid input never waits on another
    /// operation. A trial is refused while a key is stored, because CurrentToken would reject a
    /// trial token in that state.
    /// </summary>
    public async Task<Licensing.ActivationResult> RequestEmailLicense(string email, CancellationToken cancellation = default)
    {
        email = (email ?? Strings.Empty()).Trim();
        if (!IsValidEmail(email))
        {
            return new Licensing.ActivationResult(false, MessageFor(Strings.InvalidEmailCode()));
        }
        await gate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            if (LicenseKey != null)
            {
                return new Licensing.ActivationResult(false, Strings.AlreadyLicensed());
            }
            // Collecting the machine profile may be slow, so it runs on the thread pool and honors
            // the cancellation token before it starts.
            string profile = await Task.Run(machineProfile, cancellation).ConfigureAwait(false);
            ActivationResult result = await ExchangeAsync(Strings.TrialKind(), null, cancellation, email, profile).ConfigureAwait(false);
            lock (sync)
            {
                if (result.Granted != null)
                {
                    Apply(result, null);
                    return new Licensing.ActivationResult(true, result.IsTrial() ? Strings.TrialResumed() : Strings.TrialStarted());
                }
                // Only an ended trial is recorded. Other failures leave the stored state as it
                // was.
                if (result.GetLicenseKey() == Strings.TrialEndedCode())
                {
                    data.Token = null;
                    data.Refusal = Platform.Revoked;
                    data.ServerAnswered = true;
                    store.Save(data);
                }
                return new Licensing.ActivationResult(false, result.GetMessage());
            }
        }
        finally
        {
            gate.Release();
            changed?.Invoke();
        }
    }

    public static bool IsValidEmail(string email)
    {
        int at = email.IndexOf('@');
        if (email.Length <= 100
            && at > 0
            && at == email.LastIndexOf('@')
            && at + 2 < email.Length
            && email.IndexOf('.', at + 2) > 0
            && !email.EndsWith('.'))
        {
            return !email.Any(c => char.IsWhiteSpace(c) || char.IsControl(c));
        }
        return false;
    }

    /// <summary>
    /// Checks the key format and the optional email before taking the gate. The stored data changes
    /// only when the server grants a valid token, so a failed activation keeps the current license.
    /// </summary>
    public async Task<Licensing.ActivationResult> Activate(string rawKey, string userLabel = "", CancellationToken cancellation = default)
    {
        string key = NormalizeKey(rawKey);
        if (key == null)
        {
            return new Licensing.ActivationResult(false, Strings.InvalidKeyFormat());
        }
        userLabel = (userLabel ?? Strings.Empty()).Trim();
        if (userLabel.Length > 0 && !IsValidEmail(userLabel))
        {
            return new Licensing.ActivationResult(false, MessageFor(Strings.InvalidEmailCode()));
        }
        await gate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            ActivationResult result = await ExchangeAsync(Strings.ActivatePath(), key, cancellation, userLabel, Strings.Empty()).ConfigureAwait(false);
            if (result.Granted == null)
            {
                return new Licensing.ActivationResult(false, result.GetMessage());
            }
            lock (sync)
            {
                Apply(result, key);
                return new Licensing.ActivationResult(true, Strings.Activated());
            }
        }
        finally
        {
            gate.Release();
            changed?.Invoke();
        }
    }

    /// <summary>
    /// Sends the stored key to the deactivate path. It clears the key locally when the server
    /// confirms, or when the server reports the key invalid. Then it calls RefreshCoreAsync
    /// directly, because the gate is already held. With no key, that call re-checks the trial, and
    /// its outcome does not change the returned success.
    /// </summary>
    public async Task<Licensing.ActivationResult> LoadAsync(CancellationToken cancellation = default)
    {
        await gate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            string key = LicenseKey;
            if (key == null)
            {
                return new Licensing.ActivationResult(false, Strings.NoLicenseToDeactivate());
            }
            ActivationResult result = await ExchangeAsync(Strings.DeactivatePath(), key, cancellation, Strings.Empty(), Strings.Empty()).ConfigureAwait(false);
            if (!result.IsRefreshed() && result.GetLicenseKey() != Strings.InvalidKeyCode())
            {
                return new Licensing.ActivationResult(false, result.GetMessage());
            }
            lock (sync)
            {
                data.LicenseKey = null;
                data.Token = null;
                data.Refusal = Platform.KeyInvalid;
                store.Save(data);
            }
            await RefreshCoreAsync(cancellation).ConfigureAwait(false);
            return new Licensing.ActivationResult(true, Strings.Deactivated());
        }
        finally
        {
            gate.Release();
            changed?.Invoke();
        }
    }

    /// <summary>
    /// Callers hold sync. This stores the new token and key and rebases the clock on the token's
    /// issue time. It also clears every offline counter and refusal, then saves.
    /// </summary>
    private void Apply(ActivationResult result, string key)
    {
        DocumentInfo token = result.Granted;
        long now = ToUnixSeconds(utcNow());
        data.LicenseKey = key;
        data.Token = result.GetToken();
        // For example, an issue time of 1000 with a local time of 990 gives Skew 10, so later
        // corrected times follow the server.
        data.Skew = token.CreatedTicks - now;
        data.LatestSeen = token.CreatedTicks;
        data.OfflineSeconds = 0L;
        data.OfflineStarts = 0;
        data.ServerAnswered = true;
        data.Refusal = Platform.None2;
        lastTick = tickSeconds();
        savedOfflineSeconds = 0L;
        store.Save(data);
    }

    /// <summary>
    /// Drops every character that is not an ASCII letter or digit and uppercases the rest, so
    /// separators and case are ignored. Exactly 24 characters starting with KeyPrefix are required.
    /// The first four are replaced by KeyDisplayPrefix, and characters 4–8, 9–13, 14–18 and 19–23
    /// become four groups of five. The last group is what a token's Author is compared with.
    /// </summary>
    public static string NormalizeKey(string key)
    {
        string compact = new string((key ?? Strings.Empty())
            .Where(char.IsAsciiLetterOrDigit)
            .Select(char.ToUpperInvariant)
            .ToArray());
        if (compact.Length != 24 || !compact.StartsWith(Strings.KeyPrefix(), StringComparison.Ordinal))
        {
            return null;
        }
        return $"{Strings.KeyDisplayPrefix()}{compact.Substring(4, 5)}{Strings.KeyGroupSeparator()}{compact.Substring(9, 5)}{Strings.KeyGroupSeparator()}{compact.Substring(14, 5)}{Strings.KeyGroupSeparator()}{compact.Substring(19, 5)}";
    }

    /// <summary>
    /// Maps a server or local error code to its display message. Codes it does not know give the
    /// generic message.
    /// </summary>
    private static string MessageFor(string code)
    {
        if (code == Strings.InvalidKeyCode()) return Strings.InvalidKeyMessage();
        if (code == Strings.RevokedCode()) return Strings.RevokedMessage();
        if (code == Strings.ExpiredCode()) return Strings.ExpiredMessage();
        if (code == Strings.KeyNotFoundCode()) return Strings.KeyNotFoundMessage();
        if (code == Strings.LimitReachedCode()) return Strings.LimitReachedMessage();
        if (code == Strings.RequestRejectedCode()) return Strings.RequestRejectedMessage();
        if (code == Strings.TrialEndedCode()) return Strings.TrialEndedMessage();
        if (code == Strings.TrialUsedCode()) return Strings.TrialUsedMessage();
        if (code == Strings.DeviceLimitCode()) return Strings.DeviceLimitMessage();
        if (code == Strings.InvalidEmailCode()) return Strings.InvalidEmailMessage();
        if (code == Strings.ServerRefusedCode()) return Strings.ServerRefusedMessage();
        if (code == Strings.MismatchCode()) return Strings.MismatchMessage();
        if (code == Strings.SuspendedCode()) return Strings.SuspendedMessage();
        if (code == Strings.UnsupportedCode()) return Strings.UnsupportedMessage();
        if (code == Strings.RateLimitedCode()) return Strings.RateLimitedMessage();
        if (code == Strings.OfflineCode()) return Strings.OfflineMessage();
        if (code == Strings.InvalidResponseCode()) return Strings.InvalidResponseMessage();
        return Strings.UnknownErrorMessage();
    }

    /// <summary>
    /// Works in two steps: first it fetches a fresh challenge, then it posts the signed request.
    /// The signature covers the action, challenge, fingerprint, a new nonce, the key and the
    /// public-key hash. A granted token must echo that nonce and match this device, so a token
    /// issued for another request or device is refused.
    /// </summary>
    private async Task<ActivationResult> ExchangeAsync(string action, string licenseKey, CancellationToken cancellation, string deviceName = "", string extraInfo = "")
    {
        try
        {
            (int status, JsonElement? body) = await PostFormAsync(Strings.ChallengeKey(), new Dictionary<string, string>(), cancellation).ConfigureAwait(false);
            // A challenge answered with 429 becomes the rate-limit code, and any other missing
            // challenge becomes the unavailable code.
            string challenge = GetString(body, Strings.ChallengeKey());
            if (challenge == null)
            {
                return ActivationResult.Failure(status == 429 ? Strings.RateLimitedCode() : Strings.ServerUnavailable());
            }
            string nonce = LicenseValidator.ToBase64Url(RandomNumberGenerator.GetBytes(24));
            string publicKeyText = Convert.ToBase64String(publicKey);
            string payload = string.Join(
                Strings.SignatureSeparator(),
                Strings.SignaturePurpose(),
                action,
                challenge,
                fingerprint,
                nonce,
                licenseKey ?? Strings.Empty(),
                LicenseValidator.Sha256Hex(publicKey));
            // Trial requests also sign the device name and the hash of the profile, which ties the
            // submitted email and profile to the signature.
            if (action == Strings.TrialKind())
            {
                payload = payload + Strings.SignatureSeparator() + deviceName + Strings.SignatureSeparator() + LicenseValidator.Sha256Hex(Encoding.UTF8.GetBytes(extraInfo));
            }
            byte[] signature = deviceKey.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
            Dictionary<string, string> form = new Dictionary<string, string>
            {
                [Strings.FingerprintField()] = fingerprint,
                [Strings.PublicKeyField()] = publicKeyText,
                [Strings.ChallengeKey()] = challenge,
                [Strings.NonceField()] = nonce,
                [Strings.SignatureField()] = Convert.ToBase64String(signature),
                [Strings.MachineNameField()] = Environment.MachineName,
                [Strings.OsField()] = OperatingSystem.IsWindows() ? Strings.OsWindows() : OperatingSystem.IsMacOS() ? Strings.OsMac() : Strings.OsLinux(),
                [Strings.VersionField()] = appVersion,
            };
            if (licenseKey != null)
            {
                form[Strings.LicenseKeyField()] = licenseKey;
            }
            // The name is sent only when it is not empty, and the profile only when it goes with a
            // trial request.
            if (deviceName.Length > 0)
            {
                form[Strings.DeviceNameField()] = deviceName;
                if (action == Strings.TrialKind())
                {
                    form[Strings.ProfileField()] = extraInfo;
                }
            }

            (status, body) = await PostFormAsync(action, form, cancellation).ConfigureAwait(false);
            // Deactivation success is signaled by the refreshed flag, since no token comes back.
            if (status >= 200 && status < 300)
            {
                if (action == Strings.DeactivatePath())
                {
                    return GetString(body, Strings.StatusField()) == Strings.StatusOk()
                        ? new ActivationResult(null, Strings.Empty(), Strings.Empty(), Strings.Empty(), true, false)
                        : ActivationResult.Failure(Strings.ServerUnavailable());
                }
                string tokenText = GetString(body, Strings.TokenField());
                DocumentInfo token = validator.ParseLicense(tokenText);
                bool valid = false;
                // The Title must match the request, a trial kind for trial requests and a key kind
                // otherwise. When a key was sent, the last five characters of that key must equal
                // the token's Author.
                if (token != null
                    && token.Producer == nonce
                    && token.Keywords == LicenseValidator.FingerprintOf(fingerprint)
                    && token.Creator == LicenseValidator.Sha256Hex(publicKey)
                    && token.Title == (action == Strings.TrialKind() ? Strings.TrialKind() : Strings.KeyKind()))
                {
                    valid = licenseKey == null
                        || (token.Author.Length == 5 && licenseKey.EndsWith(token.Author, StringComparison.Ordinal));
                }
                bool trial = body is JsonElement element
                    && element.ValueKind == JsonValueKind.Object
                    && element.TryGetProperty(Strings.TrialField(), out JsonElement flag)
                    && flag.ValueKind == JsonValueKind.True;
                return valid
                    ? new ActivationResult(token, tokenText, Strings.Empty(), Strings.Empty(), false, trial)
                    : ActivationResult.Failure(Strings.InvalidResponseCode());
            }
            // A 5xx status always maps to unavailable. Other error statuses pass on the server's
            // error code, or unavailable when no code is given.
            string error = GetString(body, Strings.ErrorField()) ?? Strings.ServerUnavailable();
            return ActivationResult.Failure(status >= 500 ? Strings.ServerUnavailable() : error);
        }
        catch (Exception ex) when ((ex is HttpRequestException || ex is IOException || ex is OperationCanceledException) && !cancellation.IsCancellationRequested)
        {
            // Network and I/O errors, and cancellations that did not come from the caller's token,
            // such as the HttpClient timeout, are reported as offline. A cancellation requested by
            // the caller is passed on as an exception.
            return ActivationResult.Failure(Strings.OfflineCode());
        }
    }

    /// <summary>
    /// Returns null unless the element is an object with the named property holding a JSON string.
    /// Numbers and nulls therefore count as missing.
    /// </summary>
    private static string GetString(JsonElement? element, string name)
    {
        if (element is JsonElement value
            && value.ValueKind == JsonValueKind.Object
            && value.TryGetProperty(name, out JsonElement property)
            && property.ValueKind == JsonValueKind.String)
        {
            return property.GetString();
        }
        return null;
    }

    /// <summary>
    /// Sends the dictionary as a JSON object. Error statuses do not throw and are returned with the
    /// parsed body.
    /// </summary>
    private async Task<(int, JsonElement?)> PostFormAsync(string path, Dictionary<string, string> form, CancellationToken cancellation)
    {
        using StringContent content = new StringContent(JsonSerializer.Serialize(form), Encoding.UTF8, Strings.JsonContentType());
        using HttpResponseMessage response = await http.PostAsync(new Uri(serverUri, path), content, cancellation).ConfigureAwait(false);
        string text = await response.Content.ReadAsStringAsync(cancellation).ConfigureAwait(false);
        JsonElement? body = null;
        // Empty bodies and bodies of 65536 characters or more are not parsed, and malformed JSON
        // also leaves the body null.
        if (text.Length > 0 && text.Length < 65536)
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(text);
                // The clone keeps the element usable after the document is disposed at the end of
                // this block.
                body = document.RootElement.Clone();
            }
            catch (JsonException)
            {
            }
        }
        return ((int)response.StatusCode, body);
    }

    /// <summary>
    /// Saves the current data under the lock before releasing the HTTP client, the device key and
    /// the gate. The instance must not be used afterwards.
    /// </summary>
    public void Dispose()
    {
        lock (sync)
        {
            store.Save(data);
        }
        http.Dispose();
        deviceKey.Dispose();
        gate.Dispose();
    }

    /// <summary>
    /// Carries either a granted token with its raw text and trial flag, or an error code with its
    /// message. The code sits in the license key slot, and the refreshed flag marks a confirmed
    /// deactivation.
    /// </summary>
    private sealed record ActivationResult
    {
        private string token;
        private string licenseKey;
        private string message;
        private bool refreshed;
        private bool trial;

        public ActivationResult(DocumentInfo Entitlement, string token, string licenseKey, string message, bool refreshed = false, bool trial = false)
        {
            Granted = Entitlement;
            this.token = token;
            this.licenseKey = licenseKey;
            this.message = message;
            this.refreshed = refreshed;
            this.trial = trial;
        }

        public DocumentInfo Granted { get; init; }

        public string GetToken() => token;

        public void SetToken(string value) => token = value;

        public string GetLicenseKey() => licenseKey;

        public void SetLicenseKey(string value) => licenseKey = value;

        public string GetMessage() => message;

        public void SetMessage(string value) => message = value;

        public bool IsRefreshed() => refreshed;

        public void SetRefreshed(bool value) => refreshed = value;

        public bool IsTrial() => trial;

        public void SetTrial(bool value) => trial = value;

        /// <summary>
        /// Builds a result with no token and an empty token string, filling the message from
        /// MessageFor.
        /// </summary>
        public static ActivationResult Failure(string code)
        {
            return new ActivationResult(null, Strings.Empty(), code, MessageFor(code), false, false);
        }

        /// <summary>
        /// Lets a result be split into its six parts in the same order as the constructor's
        /// parameters.
        /// </summary>
        public void Deconstruct(out DocumentInfo Entitlement, out string token, out string licenseKey, out string message, out bool refreshed, out bool trial)
        {
            Entitlement = Granted;
            token = GetToken();
            licenseKey = GetLicenseKey();
            message = GetMessage();
            refreshed = IsRefreshed();
            trial = IsTrial();
        }
    }
}
