using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using Licensing;
using WindowsPdf.App;
using WindowsPdf.Core;
using WindowsPdf.Licensing;
using WindowsPdf.Ui;
using Xunit;
using static WindowsPdf.Tests.DialogHarness;
using static WindowsPdf.Tests.WindowHarness;
using Strings = Messages.Messages;

namespace WindowsPdf.Tests;

/// <summary>
/// The licence server stand-in (stubs/LicenceServer) as LicensingTests starts it, but on the address
/// this process's licence clients use: LicenseClient.DefaultServerUri is read once per process, so
/// another class's fixture may have fixed it already. The clients' folders go to a temp folder.
/// </summary>
public sealed class LicenceWindowStandIn : IDisposable
{
    private static readonly string[] Variables = ["WINDOWSPDF_LICENCE_SERVER", "XDG_CONFIG_HOME", "XDG_DATA_HOME"];
    private readonly Dictionary<string, string?> saved = Variables.ToDictionary(v => v, Environment.GetEnvironmentVariable);
    private readonly Process server;

    public string Folder { get; } = Directory.CreateTempSubdirectory("wpdf-licence-window-").FullName;

    public LicenceWindowStandIn()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Environment.SetEnvironmentVariable("WINDOWSPDF_LICENCE_SERVER", $"http://127.0.0.1:{port}/");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Folder, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Folder, "data"));
        server = Process.Start(new ProcessStartInfo("dotnet",
            [Path.Combine(AppContext.BaseDirectory, "LicenceServer.dll"), LicenseClient.DefaultServerUri.ToString()])
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
        })!;
        Assert.NotNull(server.StandardOutput.ReadLine());
    }

    public void Dispose()
    {
        server.Kill(entireProcessTree: true);
        server.WaitForExit();
        server.Dispose();
        foreach (var (name, value) in saved) Environment.SetEnvironmentVariable(name, value);
        Directory.Delete(Folder, recursive: true);
    }
}

/// <summary>Runs after the parallel classes, so no other stand-in comes or goes meanwhile.</summary>
[CollectionDefinition(nameof(LicenceWindowTests), DisableParallelization = true)]
public sealed class LicenceWindowCollection : ICollectionFixture<LicenceWindowStandIn>;

/// <summary>The licence window, the edit gate and the premium prompts, with the program's own licence service.</summary>
[Collection(nameof(LicenceWindowTests))]
public class LicenceWindowTests
{
    private const string Key = "WPDF-AAAAA-BBBBB-CCCCC-DDDDD";

    // ---- J80 licence window ---------------------------------------------------------------------

    [AvaloniaFact]
    public void NewUserSeesActivationAndActivateRedeemAndTrialShowTheServersRefusals()
    {
        var folder = TempFolder();
        var service = new LicenceService(MainWindow.AppVersion);
        var window = new MainWindow([], service, new RecentFiles(folder), null, AppSettings.Load(folder));
        window.Show();
        // The check at start asks the stand-in, which refuses (an unreachable server would ask to
        // retry): the brand bar offers activation.
        Until(() => service.GetStatus().Error == Strings.ServerRefusedMessage());
        Settle();
        Assert.Empty(window.OwnedWindows);
        var chip = window.GetVisualDescendants().OfType<Chip>().Single(c => c.Text == "Activate the license");
        ClickControl(window, chip);
        var licence = Until(() => window.OpenLicenceDialog);

        licence.EmailBox.Text = "someone@example.com";
        licence.OrderBox.Text = Key;
        Finish(licence.ActivateAsync());
        Assert.Equal(Strings.KeyNotFoundMessage(), licence.MessageText);
        licence.RedeemBox.Text = Key;
        Finish(licence.RedeemAsync());
        Assert.Equal(Strings.KeyNotFoundMessage(), licence.MessageText);
        Finish(licence.StartTrialAsync());
        Assert.Equal(Strings.ServerRefusedMessage(), licence.MessageText);

        Assert.True(licence.IsActivatePanelVisible);            // still unlicensed
        licence.Close();
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void DeactivateAsksFirstThenShowsTheServersRefusalAndKeepsTheKey()
    {
        // A key stored from an earlier activation (no token: it licenses nothing).
        string roaming = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), Strings.ProductName());
        string local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), Strings.ProductName(), Strings.LicenseFolder());
        var store = new LicenseFileStore([roaming, local], MachineIdentity.GetMachineId(roaming), true);
        var data = store.LoadLatest();
        data.LicenseKey = Key;
        store.Save(data);
        var service = new LicenceService(MainWindow.AppVersion);
        var licence = new ActivationWindow(service, _ => { });
        licence.Show();
        Assert.True(licence.DeactivateButton.IsVisible);

        var deactivate = licence.DeactivateAsync();
        Answer(licence, "Deactivate");
        Finish(deactivate);

        Assert.Equal(Strings.ServerRefusedMessage(), licence.MessageText);
        Assert.Equal(Key, service.Account);
        licence.Close();
        service.Dispose();
        // The next test starts without a key.
        data = store.LoadLatest();
        data.LicenseKey = null!;
        store.Save(data);
    }

    // ---- the edit gate --------------------------------------------------------------------------

    [AvaloniaFact]
    public void UnlicensedEditCommandOpensTheLicenceWindowAndLeavesTheDocument()
    {
        var (window, view) = Open(MakePdf("See https://example.com/page"), licensed: false);

        window.DetectWebLinks();

        var licence = Until(() => window.OpenLicenceDialog);
        Assert.DoesNotContain(view.Doc.GetComments(0), c => c.Kind == CommentKind.Link);
        Assert.False(view.CanUndo);
        licence.Close();
        window.CloseWithoutAsking();
    }

    /// <summary>View tools reach the document through Mutate, which asks the same gate.</summary>
    [AvaloniaFact]
    public void UnlicensedViewEditIsRefusedBeforeItRuns()
    {
        var (window, view) = Open(MakePdf("Page"), licensed: false);
        bool ran = false;

        Assert.False(view.Mutate(() => ran = true, 0));

        Assert.False(ran);
        Assert.NotNull(Until(() => window.OpenLicenceDialog));
        window.OpenLicenceDialog!.Close();
        window.CloseWithoutAsking();
    }

    // ---- J81 premium prompts --------------------------------------------------------------------

    [AvaloniaFact]
    public void UnlicensedScanBarOffersThePlansAndOpensTheStore()
    {
        var scan = OcrTests.ScannedPage("Scanned words");
        var path = Path.Combine(TempFolder(), "scan.pdf");
        scan.Save(path);
        scan.Dispose();
        var (window, _) = Open(path, licensed: false);
        Uri? opened = null;
        window.OpenWebPage = uri => opened = uri;

        Until(() => window.ScanNoticeShown);
        Assert.Equal("Get the way to change text", window.ScanNoticeButton.Content);
        window.ScanNoticeButton.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));

        Assert.Equal(ActivationWindow.StoreUri, opened);
        window.CloseWithoutAsking();
    }

    // ---- helpers -------------------------------------------------------------------------------

    static void ClickControl(Window window, Control control)
    {
        var at = control.TranslatePoint(new Avalonia.Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        Settle();
    }
}
