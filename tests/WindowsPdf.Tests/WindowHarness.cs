using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.VisualTree;
using Avalonia.Threading;
using WindowsPdf.App;
using WindowsPdf.Core;
using WindowsPdf.Licensing;

[assembly: AvaloniaTestApplication(typeof(WindowsPdf.Tests.WindowHarness))]

namespace WindowsPdf.Tests;

/// <summary>
/// Builds the main window the way App does, headless, with the test's own licensed service, and
/// opens PDFs that the tests make.
/// </summary>
public static class WindowHarness
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>A licence the test grants itself: only a test's own call may hold one.</summary>
    internal sealed class TestLicence(bool licensed) : ILicenceService
    {
        public event Action? Changed { add { } remove { } }
        public LicensePlan Status => GetStatus();
        public LicensePlan GetStatus() => new(licensed ? LicenseState.Licensed : LicenseState.Unlicensed,
            licensed ? LicenseTypes.Lifetime : LicenseTypes.None, "test", "test", "", null, AccountState.SignedOut);
        public Task<LicensePlan> VerifyAsync() => Task.FromResult(GetStatus());
        public Task<LicensePlan> RefreshAsync() => Task.FromResult(GetStatus());
    }

    internal static string TempFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "wpdf-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Writes a PDF with the given lines of text, one page per line.</summary>
    internal static string MakePdf(params string[] pages)
    {
        using var doc = PdfDocument.CreateBlank(595, 842, pages.Length);
        for (int i = 0; i < pages.Length; i++)
            doc.AddText(i, pages[i], 72, 100, new TextStyle(14, Rgba.Black, "Helvetica"));
        var path = Path.Combine(TempFolder(), "input.pdf");
        doc.Save(path);
        return path;
    }

    internal static MainWindow NewWindow(bool licensed = true, string[]? args = null)
    {
        var folder = TempFolder();
        var settings = AppSettings.Load(folder);
        settings.DefaultZoom = "100%";                  // documents open at 100%, so tests know where things are
        var window = new MainWindow(args ?? [], new TestLicence(licensed), new RecentFiles(folder), null, settings);
        window.Show();
        Settle();
        return window;
    }

    /// <summary>Opens a PDF in a new window and waits until its view shows it.</summary>
    internal static (MainWindow Window, DocumentView View) Open(string path, bool licensed = true)
    {
        var window = NewWindow(licensed);
        window.OpenFile(path);
        var view = Until(() => window.CurrentView);
        return (window, view);
    }

    /// <summary>Clicks the middle of a control with the mouse, as a user would.</summary>
    internal static void ClickControl(Window window, Control control)
    {
        var at = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        window.MouseMove(at);
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        Settle();
    }

    /// <summary>Clicks the shown chip with that caption.</summary>
    internal static void ClickChip(Window window, string text) =>
        ClickControl(window, Until(() => window.GetVisualDescendants().OfType<Chip>().FirstOrDefault(c => c.Text == text && c.IsEffectivelyVisible)));

    /// <summary>Opens a ribbon tab and clicks one of its commands.</summary>
    internal static void Ribbon(Window window, string tab, string caption)
    {
        ClickChip(window, tab);
        ClickChip(window, caption);
    }

    /// <summary>Runs the UI jobs that are due.</summary>
    internal static void Settle()
    {
        for (int i = 0; i < 5; i++) Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Pumps the UI thread until the value is there (background work included), or fails.</summary>
    internal static T Until<T>(Func<T?> value, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < end)
        {
            Settle();
            if (value() is { } found && found is not false) return found;
            Thread.Sleep(20);
        }
        throw new TimeoutException("The window did not get there in time.");
    }
}
