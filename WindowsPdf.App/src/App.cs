/*
 * The Avalonia application: there is no XAML, so the Fluent theme and the style of the "primary"
 * button class are set up in code, in the light variant the Ui palette is drawn for. When the
 * desktop lifetime starts, the main window is built from the command-line arguments. AppData names
 * the folder the settings, the recent files and the graphics marker share.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using WindowsPdf.Core;

namespace WindowsPdf.App;

internal sealed class App : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        // Button.primary: the brand red with white text, a darker red under the pointer.
        Styles.Add(new Style(x => x.OfType<Button>().Class("primary"))
        {
            Setters = { new Setter(Button.BackgroundProperty, Ui.Red), new Setter(Button.ForegroundProperty, Brushes.White) }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("primary").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Ui.RedDark), new Setter(ContentPresenter.ForegroundProperty, Brushes.White) }
        });
        RequestedThemeVariant = ThemeVariant.Light;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow(desktop.Args ?? []);
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Asks for a TrueType or OpenType font file; null when cancelled.</summary>
    public static async Task<string?> PickFontAsync()
    {
        if ((Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow is not { } owner) return null;
        var files = await Dialogs.OpenFiles(owner, "Import a font", false,
            new FilePickerFileType("Fonts") { Patterns = ["*.ttf", "*.otf"] });
        return files.FirstOrDefault();
    }
}

/// <summary>The folder AppSettings.Load uses when given none (the user's settings folder is made on a
/// first start, where an absent one would leave a path relative to the working folder).</summary>
internal static class AppData
{
    public static string Folder { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), WordPack.AppFolder);
}
