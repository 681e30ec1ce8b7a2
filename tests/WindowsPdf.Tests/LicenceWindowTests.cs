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

/// <summary>Runs after the parallel classes, so no other stand-in comes or goes meanwhile.</summary>
[CollectionDefinition(nameof(LicenceWindowTests), DisableParallelization = true)]
public sealed class LicenceWindowCollection : ICollectionFixture<LicenceStandIn>;

/// <summary>The licence window, the edit gate and the premium prompts, with the program's own licence service.</summary>
[Collection(nameof(LicenceWindowTests))]
public class LicenceWindowTests
{
    private const string Key = "WPDF-AAAAA-BBBBB-CCCCC-DDDDD";

    // ---- Licence window -------------------------------------------------------------------------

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

    // ---- Premium prompts ------------------------------------------------------------------------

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
}
