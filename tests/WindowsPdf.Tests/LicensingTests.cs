using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Licensing;
using WindowsPdf.Core;
using Xunit;
using Strings = Messages.Messages;

namespace WindowsPdf.Tests;

/// <summary>
/// Starts the licence server stand-in (stubs/LicenceServer) on the address this process's licence
/// clients use: a free loopback port set through WINDOWSPDF_LICENCE_SERVER, unless
/// LicenseClient.DefaultServerUri (read once per process) was already fixed by an earlier fixture.
/// The clients' roaming and local folders go to a temp folder.
/// </summary>
public sealed class LicenceStandIn : IDisposable
{
    private static readonly string[] Variables = ["WINDOWSPDF_LICENCE_SERVER", "XDG_CONFIG_HOME", "XDG_DATA_HOME"];
    private readonly Dictionary<string, string?> saved = Variables.ToDictionary(v => v, Environment.GetEnvironmentVariable);
    private readonly Process server;

    public string Folder { get; } = Directory.CreateTempSubdirectory("wpdf-licence-").FullName;

    public LicenceStandIn()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Environment.SetEnvironmentVariable("WINDOWSPDF_LICENCE_SERVER", $"http://127.0.0.1:{port}/");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Folder, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Folder, "data"));
        server = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "LicenceServer.dll"), LicenseClient.DefaultServerUri.ToString()])
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
        })!;
        // The stand-in prints its first line once it listens.
        Assert.NotNull(server.StandardOutput.ReadLine());
    }

    public void Dispose()
    {
        server.Kill(entireProcessTree: true);
        server.WaitForExit();
        server.Dispose();
        foreach (var (name, value) in saved)
        {
            Environment.SetEnvironmentVariable(name, value);
        }
        Directory.Delete(Folder, recursive: true);
    }
}

public class LicensingTests : IClassFixture<LicenceStandIn>
{
    private const string Machine = "test-machine";
    private static readonly DateTime Now = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private static readonly long NowSeconds = new DateTimeOffset(Now).ToUnixTimeSeconds();

    private readonly LicenceStandIn standIn;

    public LicensingTests(LicenceStandIn standIn) => this.standIn = standIn;

    [Fact]
    public async Task EveryRequestToTheRefusingServerEndsRefusedAndUnlicensed()
    {
        using var client = new LicenseClient("1.0");

        var trial = await client.RequestEmailLicense("someone@example.com");
        var activation = await client.Activate("WPDF-AAAAA-BBBBB-CCCCC-DDDDD");
        var refresh = await client.Refresh();

        // The messages are the server's refusals, not the offline one: each request reached the stand-in.
        Assert.Equal((false, Strings.ServerRefusedMessage()), (trial.GetIsActive(), trial.GetMessage()));
        Assert.Equal((false, Strings.KeyNotFoundMessage()), (activation.GetIsActive(), activation.GetMessage()));
        Assert.Equal((false, Strings.ServerRefusedMessage()), (refresh.GetIsActive(), refresh.GetMessage()));
        Assert.Null(client.LicenseKey);
        var status = client.GetStatus();
        Assert.Equal(UpdateState.Blocked, status.GetState());
        Assert.Equal(Platform.NeverVerified, status.GetEdition());
    }

    [Fact]
    public void ParseLicenseRefusesATokenSignedByAnUnknownKey()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string token = Sign(key, Strings.Gn(), "creator", "keywords", expiresAt: 0);

        Assert.Null(new LicenseValidator().ParseLicense(token));
        // The token itself is well formed: a validator given that key reads it.
        Assert.NotNull(new LicenseValidator([key.ExportSubjectPublicKeyInfo()]).ParseLicense(token));
    }

    /// <summary>
    /// A token bound to this device (read by a validator holding the test's own key) is blocked
    /// by each rule with its reason; a token the client could not read would give NeverVerified.
    /// </summary>
    [Theory]
    [InlineData(LicenseClient.MaxOfflineStarts, 0L, 0L, Platform.ServerRejected)]     // too many starts without the server
    [InlineData(0, 49 * 3600L, 0L, Platform.ClockSkew)]                                // clock set back behind the latest time seen
    [InlineData(0, 0L, -60L, Platform.Suspended)]                                      // token past its expiry
    public void EvaluateBlocks(int offlineStarts, long latestSeenAhead, long expiresIn, Platform reason)
    {
        using var signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var validator = new LicenseValidator([signer.ExportSubjectPublicKeyInfo()]);
        var store = new LicenseFileStore([Path.Combine(standIn.Folder, Guid.NewGuid().ToString())], Machine, true);
        LicenseClient Start() => new("1.0", null!, store, validator, Machine, () => Now, () => 0L);

        string fingerprint;
        using (var first = Start())
        {
            fingerprint = first.GetFingerprint();
        }
        LicenseData data = store.LoadLatest();
        using var device = ECDsa.Create();
        device.ImportPkcs8PrivateKey(data.DeviceKey, out _);
        data.Token = Sign(signer, Strings.Gn(), LicenseValidator.Sha256Hex(device.ExportSubjectPublicKeyInfo()),
            LicenseValidator.FingerprintOf(fingerprint), expiresIn == 0 ? 0 : NowSeconds + expiresIn);
        data.OfflineStarts = offlineStarts;
        data.LatestSeen = NowSeconds + latestSeenAhead;
        store.Save(data);

        using var client = Start();
        var status = client.Resolve();

        Assert.Equal(UpdateState.Blocked, status.GetState());
        Assert.Equal(reason, status.GetEdition());
    }

    /// <summary>A token in the form ParseLicense reads: base64url(json) "." base64url(DER signature of the first part).</summary>
    private static string Sign(ECDsa key, string kind, string creator, string keywords, long expiresAt)
    {
        var payload = new Dictionary<string, object>
        {
            [Strings.ao()] = 2,
            [Strings.GI()] = kind,
            [Strings.Gi()] = 0,
            [Strings.GJ()] = "Holder",
            [Strings.Gj()] = creator,
            [Strings.GK()] = "",
            [Strings.Gk()] = keywords,
            [Strings.GL()] = "nonce",
            [Strings.Gl()] = NowSeconds - 3600,
            [Strings.GM()] = NowSeconds + 7 * 86400,
            [Strings.Gm()] = NowSeconds + 3600,
            [Strings.GN()] = expiresAt,
        };
        string body = LicenseValidator.ToBase64Url(JsonSerializer.SerializeToUtf8Bytes(payload));
        byte[] signature = key.SignData(Encoding.ASCII.GetBytes(body), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        return body + "." + LicenseValidator.ToBase64Url(signature);
    }
}
