/*
 * Key-style and formatted lookups over Loc.T. Text maps a dotted key to its English text and
 * translates that; an unknown key comes back as it is. F and the two-argument T translate a format
 * first and then fill its {n} holes. field.on and field.off are the values a check field reports.
 */
using System.Globalization;

namespace WindowsPdf.App;

internal static partial class Loc
{
    /// <summary>
    /// Keys are matched with ordinal comparison, so a lookup is case-sensitive and ignores culture:
    /// Text("button.ok") finds "OK" and hands it to T, while Text("Button.OK") misses and passes
    /// "Button.OK" itself to T. The order of entries has no effect on lookup, which is why the
    /// about.premium keys can sit apart. The initializer sets entries through the indexer, so a key
    /// written twice keeps its last value and throws nothing. Values such as scale.defaultLength
    /// ("1") and field.on/field.off ("true"/"false") are data rather than prose, yet Text still
    /// passes them through T.
    /// </summary>
    private static readonly Dictionary<string, string> s_keys = new(StringComparer.Ordinal)
    {
        ["about.premiumActionButton"] = "Get Premium",
        ["action.close"] = "Close",
        ["activation.activate"] = "Activate",
        ["activation.buy_bridano"] = "Buy a licence",
        ["activation.continue_trial"] = "Continue the trial",
        ["activation.deactivate"] = "Deactivate",
        ["activation.keep_license"] = "Keep the licence",
        ["activation.plans"] = "Plans",
        ["activation.profile"] = "Profile",
        ["activation.redeem"] = "Redeem",
        ["activation.redeem_hint"] = "Enter a licence key that starts with WPDF-.",
        ["activation.redeem_title"] = "Licence key",
        ["activation.working"] = "Asking the licence server…",
        ["about.premiumBody"] = "This feature needs Premium.",
        ["about.premiumInfo"] = "Premium adds batch processing and more tools.",
        ["about.premiumTitle"] = "Premium",
        ["batch.doneLine"] = " files done. Saved in ",
        ["batch.doneTitle"] = "Batch finished",
        ["batch.lineSep"] = "\n",
        ["batch.pickDest"] = "Choose the folder for the results",
        ["button.cancel"] = "Cancel",
        ["button.ok"] = "OK",
        ["dialog.deactivate"] = "Deactivate the licence on this computer?",
        ["field.email"] = "E-mail",
        ["field.off"] = "false",
        ["field.on"] = "true",
        ["field.order_number"] = "Order number",
        ["import_font"] = "Import fonts…",
        ["language.systemOption"] = "System language",
        ["options.applied"] = "Settings applied.",
        ["options.appliedRestart"] = "Settings applied. Restart to change the language.",
        ["options.apply"] = "Choose your settings, then apply them.",
        ["options.author"] = "Author",
        ["options.authorHint"] = "The name put on notes, stamps and signatures.",
        ["options.autoCheckUpdatesHint"] = "Look for a new version at start.",
        ["options.autoCheckUpdatesName"] = "Check for updates",
        ["options.autoInstallUpdatesHint"] = "Install a new version when one is found.",
        ["options.autoInstallUpdatesName"] = "Install updates",
        ["options.defaultFont"] = "Default font",
        ["options.defaultFontHint"] = "The font new text starts with.",
        ["options.defaultZoom"] = "Default zoom",
        ["options.defaultZoomHint"] = "The zoom a document opens at.",
        ["options.fontSize"] = "Font size",
        ["options.fontSizeHint"] = "The size new text starts with.",
        ["options.graphicsGpu"] = "Graphics card",
        ["options.graphicsHint"] = "What draws the window. Applies after a restart.",
        ["options.graphicsName"] = "Drawing",
        ["options.graphicsSoftware"] = "Software",
        ["options.languageHint"] = "The language of menus and messages.",
        ["options.languageName"] = "Language",
        ["options.ocrDevice"] = "Automatic",
        ["options.ocrDeviceCpu"] = "Processor",
        ["options.ocrDeviceGpu"] = "Graphics card",
        ["options.ocrDeviceName"] = "Text recognition runs on",
        ["options.ocrLanguage"] = "Text recognition language",
        ["options.ocrLanguageHint"] = "The language scanned pages are read in.",
        ["options.saveFailed"] = "The settings could not be saved.",
        ["options.title"] = "Options",
        ["scale.applied"] = "Scale set: 1 mm on the page is ",
        ["scale.appliedEnd"] = ".",
        ["scale.apply"] = "The scale applies to every open document.",
        ["scale.defaultLength"] = "1",
        ["scale.invalid"] = "Enter lengths greater than zero.",
        ["scale.method"] = "Method",
        ["scale.methodHint"] = "How the scale is worked out.",
        ["scale.methodMeasured"] = "From the last measurement",
        ["scale.methodRatio"] = "From a length on the page",
        ["scale.pageLength"] = "Page length",
        ["scale.pageLengthHint"] = "A length on the page.",
        ["scale.pageUnit"] = "Page unit",
        ["scale.pageUnitHint"] = "The unit of the page length.",
        ["scale.realLength"] = "Real length",
        ["scale.realLengthHint"] = "The length it stands for.",
        ["scale.realUnit"] = "Real unit",
        ["scale.realUnitHint"] = "The unit of the real length.",
        ["scale.title"] = "Set scale",
        ["scale.unitCentimetre"] = "cm",
        ["scale.unitInch"] = "in",
        ["scale.unitMillimetre"] = "mm",
        ["scale.unitPoint"] = "pt",
        ["status.noDocument"] = "No document is open.",
        ["window.activation"] = "Licence",
        ["wnd_substitute_font_cbk_label"] = "Use a substitute font for missing characters",
    };

    /// <summary>The text of a key, in the current language.</summary>
    public static string Text(string key) => T(s_keys.TryGetValue(key, out string? en) ? en : key);

    /// <summary>A format translated, then filled in.</summary>
    public static string F(string format, params object?[] args) =>
        string.Format(CultureInfo.CurrentCulture, T(format), args);

    /// <summary>A text with one {0} hole, translated, then filled in.</summary>
    public static string T(string text, object? arg) => F(text, arg);
}
