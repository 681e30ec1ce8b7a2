/*
 * Runs the main window's document commands. It applies redactions and optionally flattens pages
 * that could not be cleaned. It flattens the current page and opens links only after confirmation.
 * It also builds new documents from image files, a scanner or office files. Each PDF-creating
 * command first checks the loaded license and shows the license screen instead when it is not
 * signed. Slow work runs through busy-screen helpers so the window stays responsive.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System.Text.Json;
using WindowsPdf.Core;

namespace WindowsPdf.App;

sealed partial class MainWindow : Window
{
    /// <summary>
    /// A null flattenUncleanPages asks the user; true or false skips the dialog and uses that
    /// answer.
    /// </summary>
    async Task DoApplyRedactions(DocumentView v, bool? flattenUncleanPages)
    {
        var reports = await v.ApplyRedactions((act) => MutateWithScreen(v, "Applying redactions…", act));
        // A null report list means nothing was applied, so no status is set.
        if (reports is null)
            return;
        int secs = reports.Sum(x => x.RemovedText + x.Trimmed),
            imgs = reports.Sum(x => x.Images),
            cov = reports.Sum(x => x.Other),
            ann = reports.Sum(x => x.Annots);
        string message = $"Applied {secs} text-layer redaction(s) on this page"
            + $" and in {imgs} image(s) — {cov} underlying object(s), {ann} annotation(s) removed (irreversible).";
        // Page numbers are zero-based; the dialog adds one, so pages 0 and 2 read as "1, 3".
        var unclean = reports.Where(x => x.Unclean > 0).Select(x => x.Page).ToList();
        if (unclean.Count > 0)
        {
            bool proceed = flattenUncleanPages ?? await Dialogs.Confirm(this, "Flatten affected pages?",
                $"The text-layer redaction on page(s) {string.Join(", ", unclean.Select(p => p + 1))} is"
                + " recorded (as real tokenised objects), but those pages can't be cleaned by content-stream"
                + " surgery — the redaction shows as highlights on source text in their drawings. Flatten those"
                + " pages to rasterise all underlying content?",
                "Flatten", "Keep as highlights");
            // Flattening runs inside Mutate, and its summary is appended only when Mutate reports
            // success. If Mutate fails after the user agreed, neither suffix is added.
            if (proceed && v.Mutate(() =>
                {
                    foreach (int p in unclean)
                        v.Doc.FlattenPageToImage(p);
                }))
                message += $" Flattened {unclean.Count} page(s).";
            else if (!proceed)
                message += " (You can flatten those pages from the Tools menu.)";
        }
        SetStatus(message);
    }
    async Task DoFlattenPage(DocumentView v)
    {
        // Passes relayout: true, since the rasterised pages are laid out again.
        if (await MutateWithScreen(v, "Flattening page…", v.Doc.Flatten, relayout: true))
            SetStatus("Page flattened (rasterised at 300 dpi).");
    }
    async Task OpenUrl(string uri)
    {
        // Only absolute http, https and mailto links pass. Relative links, malformed links and any
        // other scheme only produce a status message.
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsed)
            || parsed.Scheme is not ("http" or "https" or "mailto"))
        {
            SetStatus("Ignoring unsupported link: " + uri);
            return;
        }
        // The confirmation shows the parsed absolute form, which is the same string later handed
        // to LinkOpener (or, without one, to OpenLink).
        if (!await Dialogs.Confirm(this, "Open link", "Open this link in your browser?\n\n" + parsed.AbsoluteUri,
            "Open", "Cancel"))
            return;
        // A failure to launch the handler is reported in a dialog rather than thrown to the
        // caller.
        try { if (LinkOpener is { } open) open(parsed.AbsoluteUri); else OpenLink(parsed); }
        catch (Exception ex) { await Dialogs.Message(this, "Open link", "Couldn't open the link:\n" + ex.Message); }
    }
    internal async Task DoScan()
    {
        if (!_license.GetStatus().IsValid)
        {
            await Licence();
            return;
        }
        var files = await Dialogs.OpenFiles(this, "Scan to PDF — select image(s) (PNG/JPEG)", multiple: true, Dialogs.Images);
        if (files.Length == 0)
            return;
        PdfDocument? doc = null;
        try
        {
            bool stopped = false;
            // Reading and converting the chosen images runs on the thread pool inside the busy
            // screen. The result is assigned to doc from inside the lambda.
            await RunBusy("Converting…", true, ctx => Task.Run(() =>
            {
                doc = PictureDocument(files, null, ctx.Token);
            }));
            // If no document was produced, any partial one is disposed and the scan is treated as
            // cancelled.
            if (stopped || doc is null)
            {
                doc?.Dispose();
                SetStatus("Scan cancelled.");
                return;
            }
            AddDocument(doc, "Scan");
        }
        catch (Exception ex) { doc?.Dispose(); await Dialogs.Message(this, "Scan to PDF", ex.Message); }
    }
    internal async Task DoScanFromScanner()
    {
        if (!_license.GetStatus().IsValid)
        {
            await Licence();
            return;
        }
        // A service set from outside comes first, then the window's own.
        var service = ScanService ?? _scan;
        if (service is null)
        {
            await Dialogs.Message(this, "Scan", "The image-scanning service is not available on this computer.");
            return;
        }
        var scanners = new List<ScannerDevice>();
        try
        {
            // Device discovery runs off the UI thread, and any error it raises ends the command
            // with a message.
            await RunBusy("Finding scanners…", false, _ => Task.Run(() =>
            {
                scanners.AddRange(service.Scanners());
            }));
        }
        catch (Exception ex) { await Dialogs.Message(this, "Scan", ex.Message); return; }
        if (scanners.Count == 0)
        {
            await Dialogs.Message(this, "Scan", "No connected scanners or all-in-one printers "
                + "were found. If one is switched off, connect it and then try again.");
            return;
        }

        // Each name is prefixed with its position, so two devices with the same name remain
        // distinct choices.
        string[] names = scanners.Select((s, i) => $"{i + 1}: {s.Name}").ToArray();
        var result = await Dialogs.Form(this, "Scan",
            "Choose the device, source, colour mode and resolution to use.", "Scan",
            new[]
            {
                new Field("Scanner", "The scanner or printer to use", names[0], FieldKind.Choice, names),
                new Field("Source", "Where to scan from", s_scanSources[0], FieldKind.Choice, s_scanSources),
                new Field("Colour", "The colour mode to use", s_scanColours[0], FieldKind.Choice, s_scanColours),
                new Field("Resolution", "The scanning resolution to use measured in DPI", "300 DPI",
                    FieldKind.Choice, new[] { "150 DPI", "200 DPI", "300 DPI", "600 DPI" }),
            });
        if (result is null)
            return;

        // IndexOf returns -1 for an unmatched value; Math.Max falls back to the first scanner.
        var scanner = scanners[Math.Max(0, Array.IndexOf(names, Val(result, "Scanner")))];
        // "300 DPI" splits on the space, giving 300. The colour value is cast from its position in
        // s_scanColours. The source flag is true only when the second source option was picked.
        var settings = new ScanSettings(
            int.Parse(Val(result, "Resolution").Split(' ')[0]),
            (ScanColour)Math.Max(0, Array.IndexOf(s_scanColours, Val(result, "Colour"))),
            Val(result, "Source") == s_scanSources[1]);
        await OnScan(service, scanner, settings);
    }
    internal async Task DoPdfFromOffice()
    {
        if (!_license.GetStatus().IsValid)
        {
            await Licence();
            return;
        }
        // Each office extension gets a leading asterisk, turning it into a file-picker glob
        // pattern.
        var files = await Dialogs.OpenFiles(this, "PDF from Office document(s)", multiple: true, new FilePickerFileType("Office")
        {
            Patterns = OfficeToPdf.Extensions.Select(e => "*" + e).ToArray()
        });
        if (files.Length == 0)
            return;
        await ConvertOffice(files, null);
    }

    /// <summary>The shell's "convert to PDF" verb: the file becomes a PDF beside it, which then opens.</summary>
    internal async Task ConvertFromShell(string file)
    {
        if (!_license.GetStatus().IsValid)
        {
            await Licence();
            return;
        }
        await ConvertOffice([file], Path.ChangeExtension(file, UiStrings.PdfSuffix()));
    }
}
