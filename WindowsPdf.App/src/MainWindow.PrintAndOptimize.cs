/*
 * Holds the main window's document commands: converting same-kind office files into one PDF,
 * printing the active tab, recompressing its images to shrink it, and removing stamps chosen by
 * kind. Each command reads the active tab once, validates it, asks the user through a dialog, then
 * does the heavy work on a background task inside RunBusy, which supplies the cancellation token.
 * Changes to a document go through MutateWithScreen, and each command reports its result with
 * SetStatus. The _optimizing flag is shared window state that allows only one optimize run at a
 * time.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using WindowsPdf.Core;
using S = WindowsPdf.App.UiStrings;

namespace WindowsPdf.App;

/// <summary>
/// The application window: one tab per open document. Every command works on the ACTIVE tab
/// (<see cref="View"/>), and all the per-document state — view, edit mode, selection, busy flag — lives on
/// <see cref="PdfView"/> rather than on the window, so switching tabs switches everything at once.
/// </summary>
internal sealed partial class MainWindow : Window
{
    /// <summary>Converts office files into one PDF. With <paramref name="saveAs"/> the result is written
    /// there and opened; otherwise it becomes a new, unsaved tab. The temporary work folder is always removed.</summary>
    internal async Task<bool> ConvertOffice(IReadOnlyList<string> files, string? saveAs)
    {
        // A file is rejected if its kind is unsupported or differs from the first file's kind, so
        // all files must share one supported kind. If files[0] itself is unsupported, every file
        // is rejected.
        var rejected = files.Where(f => OfficeToPdf.KindOf(f) == OfficeKind.None
            || OfficeToPdf.KindOf(f) != OfficeToPdf.KindOf(files[0])).ToList();
        if (rejected.Count > 0)
        {
            // The first rejected file decides the message: an unsupported file is named, otherwise
            // the mixed-kinds text is shown. For example, [a.docx, b.xlsx] rejects b.xlsx as
            // mixed, if the two kinds differ.
            await Dialogs.Message(this, S.ConvertTitle(), OfficeToPdf.KindOf(rejected[0]) == OfficeKind.None
                ? S.ConvertUnsupportedA() + Path.GetFileName(rejected[0]) + S.ConvertUnsupportedB()
                : S.ConvertMixed());
            return false;
        }

        // The folder is created before the try, so the finally block always has a real path to
        // delete.
        var work = Directory.CreateTempSubdirectory(S.ConvertTempPrefix()).FullName;
        PdfDocument? result = null;
        try
        {
            try
            {
                // The background task assigns result through the closure. When RunBusy reports
                // false, any document that was already produced is disposed rather than left open.
                if (!await RunBusy(S.Converting(), true,
                        ctx => Task.Run(() => { result = OfficeToPdf.Convert(files, work, ctx.Token); })))
                {
                    result?.Dispose();
                    return false;
                }
                var title = Path.GetFileNameWithoutExtension(files[0]) + S.PdfSuffix();
                if (saveAs != null)
                {
                    // The converted document is saved, disposed, and then reopened from saveAs, so
                    // the tab shows the file on disk.
                    result!.Save(saveAs);
                    result.Dispose();
                    // Clearing result stops the catch handlers from disposing a document that is
                    // already disposed.
                    result = null;
                    OpenPath(saveAs);
                    SetStatus(S.SavedAs() + Path.GetFileName(saveAs) + S.Period());
                }
                else
                {
                    AddDocument(result!, title);
                    // Ownership passes to the new tab, so clearing result keeps a later failure
                    // from disposing a live document.
                    result = null;
                    SetStatus($"{S.ConvertedA()}{files.Count}{S.ConvertedB()}");
                }
                return true;
            }
            catch (OperationCanceledException)
            {
                result?.Dispose();
                SetStatus(S.Cancelled());
                return false;
            }
            catch (Exception ex)
            {
                result?.Dispose();
                await Dialogs.Message(this, S.ConvertTitle(), ex.Message);
                return false;
            }
        }
        finally
        {
            // Cleanup failures from locked or denied files are swallowed, so they never hide the
            // conversion outcome.
            try { Directory.Delete(work, true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    internal async Task DoPrint()
    {
        _panel.Flush();
        var v = View;
        if (v is null) { SetStatus(S.NoDocument()); return; }
        // Printing stops before the editor is committed when the document's permissions forbid it.
        if (!v.Doc.Permissions.AllowPrinting) { SetStatus(S.PrintNotAllowed()); return; }
        v.CommitEditor();

        var job = await new PrintDialog(this, v.Doc, v.CurrentPage, v.Title, PrintService).ShowDialog<PrintJob?>(this);
        // A null job means the print dialog was dismissed.
        if (job == null) return;
        SetStatus($"{S.PrintSending()}{job.Pages.Count}{S.PrintPagesTo()}{job.Printer}{S.Ellipsis()}");
        try
        {
            // PrintService is read into a local on the UI thread, so the background task uses that
            // captured value.
            var service = PrintService;
            await RunBusy(S.Printing(), false, ctx => Task.Run(() => service.Print(v.Doc, job), ctx.Token));
            SetStatus($"{S.Printed()}{job.Pages.Count}{S.PrintPages()}"
                + $"{(job.Copies <= 1 ? S.NoCopies() : $"{S.CopiesA()}{job.Copies}{S.CopiesB()}")}"
                + $"{S.ArrowTo()}{job.Printer}{S.Period()}");
        }
        catch (Exception ex)
        {
            SetStatus(S.PrintFailedStatus());
            await Dialogs.Message(this, S.PrintTitle(), S.PrintFailed() + ex.Message);
        }
    }

    internal async Task DoOptimize()
    {
        if (!EnsureEdit() || View is not { } v) return;
        // The flag is cleared in the finally block below, so a failed run does not block later
        // runs.
        if (_optimizing) { SetStatus(S.OptimizeRunning()); return; }

        // ppi, jpeg% — lower = a smaller file but less sharp on a big zoom
        var r = await Dialogs.Form(this, S.OptimizeTitle(), S.OptimizeNote(), S.BtnOptimize(),
            [new Field(S.FieldQuality(), S.FieldQualityNote(), s_optimizeLevels[0], FieldKind.Choice, s_optimizeLevels)]);
        if (r is null) return;
        var opts = OptimizeLevel(Val(r, S.FieldQuality()));

        _optimizing = true;
        SetStatus(S.OptimizeWork());
        var kept = v.Revision;        // close-race: if this tab changes while it runs, it isn't replaced
        byte[] before, optimized;
        OptimizeResult? made;
        try
        {
            try
            {
                // The original bytes are taken before optimizing, as the baseline for the size
                // comparison and the savings report.
                before = v.Doc.ToBytes();
                using var copy = v.Doc.Clone();
                // optimize a CLONE off the UI thread
                made = null;
                byte[] bytes = [];
                await RunBusy(S.OptimizeBusy(), false, ctx => Task.Run(() =>
                { made = copy.Optimize(opts); bytes = copy.ToBytes(); }, ctx.Token));

                optimized = bytes;
            }
            catch (Exception ex)
            {
                await Dialogs.Message(this, S.OptimizeTitle(), S.OptimizeFailed() + ex.Message);
                SetStatus(S.OptimizeFailedStatus());
                return;
            }
        }
        finally { _optimizing = false; }

        // The optimized bytes are dropped if the document was edited meanwhile, or if it is no
        // longer active and no open tab still holds it.
        if (v.Revision != kept || (View != v
            && !_docs.Items.OfType<TabItem>().Any(x => ReferenceEquals(x.Content as DocumentView, v))))
        {
            await Dialogs.Message(this, S.OptimizeTitle(), S.OptimizeSwitched());
            return;
        }

        const double MinGain = 0.98;   // save only if it gets meaningfully smaller
        // For example, with 1,000,000 bytes before, the threshold is 980,000, so a 985,000-byte
        // result is discarded.
        if (optimized.Length >= before.Length * MinGain)
        {
            SetStatus(S.OptimizeNothing());
            await Dialogs.Message(this, S.OptimizeTitle(),
                $"{S.OptimizeNothingA()}{FileSize(before.Length)}{S.OptimizeNothingB()}"
                + (made!.ImagesFound == 0 ? S.OptimizeNothingEnd() : S.OptimizeNothingCover()));
            return;
        }

        var mutated = await MutateWithScreen(v, S.OptimizeApply(), () => v.Doc.Reload(optimized), true);
        // A false result from MutateWithScreen leaves the document unmarked and reports nothing.
        if (!mutated) return;

        // Setting the flag means the smaller content still has to be saved by the user.
        v.Doc.IsModified = true;
        UpdateChrome();
        // The percentage is the share of bytes saved. For example, 2,000,000 bytes shrinking to
        // 1,500,000 reports 25.
        var kb = $"{S.OptimizeSaved()}{FileSize(before.Length)}{S.ArrowTo()}{FileSize(optimized.Length)}" +
                 $"{S.OptimizeSavedPct()}{100d * (before.Length - optimized.Length) / before.Length:0.#}{S.OptimizeSavedTail()}" +
                 $"{made!.ImagesReduced}{S.OfN()}{made.ImagesFound}{S.OptimizeImages()}";
        SetStatus(kb + S.OptimizeHint());
        await Dialogs.Message(this, S.OptimizeTitle(), kb + S.Optimize2Ndary());
    }

    /// <summary>Removes placed stamps, per kind, after showing how many of each the document holds.</summary>
    internal async Task DoRemoveStamps()
    {
        if (!EnsureEdit() || View is not { } v) return;
        // counts is indexed in parallel with s_stampKinds and is reused below to build the form
        // fields.
        var counts = s_stampKinds.Select(s => v.Doc.CountStamps(s.Item1)).ToArray();
        if (counts.Sum() == 0)
        {
            await Dialogs.Message(this, S.RemoveStampsTitle(), S.NoStamps());
            return;
        }

        // Each checkbox shows its kind's count and starts ticked only when that kind has stamps.
        var fields = s_stampKinds.Select((s, i) =>
            new Field(s.Item2, counts[i].ToString(), counts[i] > 0 ? "true" : "false", FieldKind.Check)).ToArray();
        var r = await Dialogs.Form(this, S.RemoveStampsTitle(), S.RemoveStampsNote(), S.BtnRemove(), fields);
        if (r is null) return;

        int removed = 0;
        // A kind is selected when its field's value is "true", as a ticked box gives. The lambda
        // captures removed, and it is read only after the mutation succeeds.
        if (!await MutateWithScreen(v, S.Removing(), () => removed =
                s_stampKinds.Where(s => Val(r, s.Item2) == "true").Sum(s => v.Doc.RemoveStamps(s.Item1)), false))
            return;
        SetStatus(removed != 0 ? $"{S.RemovedA()}{removed}{S.RemovedB()}" : S.NothingRemoved());
    }
}
