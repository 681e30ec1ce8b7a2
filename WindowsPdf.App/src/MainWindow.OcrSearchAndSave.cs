/*
 * Handles three commands of the main window: text recognition on scanned pages, text search, and
 * saving. Recognition checks edit rights, the premium license and busy flags, then asks a form for
 * pages, language, output mode and error handling. It recognizes pages on several threads, each
 * with its own engine copy, and writes the results into the document through MutateWithScreen only
 * after recognition ends. Search runs the document's Find off the UI thread and keeps the hits in
 * _hits and _hitIndex. Saving commits pending edits, asks before dropping a signature, picks a
 * path, and may run the write behind a busy screen.
 */
using Avalonia.Controls;
using WindowsPdf.Core;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using System.Collections.Concurrent;

namespace WindowsPdf.App;

/// <summary>The main window.</summary>
internal sealed partial class MainWindow : Avalonia.Controls.Window
{
    /// <summary>Runs the <strong>Extract text (OCR)</strong> form and writes the recognized text into the document.</summary>
    internal async Task RunOcrAsync()
    {
        // EnsureEdit runs first, so a document that can't be edited stops here before any license
        // or engine work. The pattern binds the current View to a local, so every later await
        // works on this one view.
        if (!EnsureEdit() || View is not { } view) return;
        if (!_license.GetStatus().IsValid)
        {
            await WhyNotPremium();
            return;
        }
        // _ocrBusy is set only after the form closes, so this check stops a second run started
        // while recognition is still going; IsBusy is checked as well.
        if (_ocrBusy || IsBusy) return;
        var engine = await ProbeOcrAsync();
        if (engine is null)
        {
            await Dialogs.Message(this, "Extract text (OCR)", _ocrUnavailable);
            return;
        }
        // The choice list holds sorted display names, and the form returns a display name, which
        // OcrLanguages.Code turns back into a code further down.
        var languages = engine.Languages.Select(OcrLanguages.Display).OrderBy(n => n).ToArray();
        var scopes = new[] { "This page", "All pages", "Range" };
        // The default language is the last one used if the engine offers it, then the system tag,
        // and the engine's first language only when neither of those is listed.
        var picked = engine.Languages.Contains(OcrLanguage) ? OcrLanguage
            : engine.Languages.Contains(OcrLanguages.SystemTag) ? OcrLanguages.SystemTag : engine.Languages[0];
        var values = await Dialogs.Form(this, "Extract text (OCR)",
            "This PDF has no text. Open mode writes an editable text layer (and runtime support) into the file; Separate editable pages writes the recognized pages into a companion file and leaves this one untouched.",
            "OK", new[]
            {
                new Field("Pages", "Rests: 0. Use the current page only when you want no other page.",
                    view.Doc.PageCount == 1 ? "This page" : "All pages", FieldKind.Choice, scopes),
                new Field("Range", "A range such as 3-7 or 1, 4, 8-12.", "", FieldKind.Text, null),
                new Field("Language", "The OCR language of the scanned text.", OcrLanguages.Display(picked),
                    FieldKind.Choice, languages),
                new Field("Output", "How the recognized text is stored. Editable pages is comparison-ready and never changes this file. Letter-perfect overlay keeps the original page images exactly and writes png-exact raster comparisons. Open mode also writes a small runtime-support file beside the PDF; it does not change the page images.",
                    OcrModes[0], FieldKind.Choice, OcrModes),
                new Field("On error", "Whether to stop at the first error or skip the page and continue.",
                    "Skip the page", FieldKind.Check, null)
            });
        // A null result means the form was cancelled, and nothing has been changed yet.
        if (values is null) return;
        List<int> pages;
        try
        {
            // An explicit range wins, even when "This page" is selected.
            var choice = Val(values, "Pages") == "Range" || Val(values, "Range").Trim().Length > 0
                ? "Range" : Val(values, "Pages");
            // Page numbers here are zero-based, so "All pages" on a 3-page file gives 0, 1, 2, and
            // the status text adds one when it shows them.
            pages = choice == "This page" ? new List<int> { view.CurrentPage }
                : choice == "Range" ? PageRange.Parse(Val(values, "Range"), view.Doc.PageCount)
                : Enumerable.Range(0, view.Doc.PageCount).ToList();
        }
        catch (FormatException ex)
        {
            // A FormatException while the page list is built ends the command, and its message is
            // shown as it stands.
            await Dialogs.Message(this, "Extract text (OCR)", ex.Message);
            return;
        }
        var lang = OcrLanguages.Code(Val(values, "Language"));
        // The chosen language becomes the next default, and it is written to preferences only when
        // it differs, so repeated runs don't rewrite the file.
        OcrLanguage = lang;
        if (_prefs.OcrLanguage != lang) { _prefs.OcrLanguage = lang; _prefs.Save(); }
        // Only the second entry of OcrModes selects the companion-child path; any other mode takes
        // the in-place ApplyOcr path below.
        var editable = Val(values, "Output") == OcrModes[1];
        // The check field is compared with its own label text, and any other value makes the run
        // stop at the first error.
        var skip = Val(values, "On error") == "Skip the page";
        // The page count is captured now so that a change made during recognition can be caught
        // afterwards, before anything is written.
        var pageCount = view.Doc.PageCount;
        // The view we render from is live across the awaits below (the user may
        // change pages); the pages this run covers are fixed.
        var results = new List<OcrPageResult>();
        var unreadable = new List<int>();
        var stopped = false;
        _ocrBusy = true;
        try
        {
            // ChooseOcr picks the engine and options for this number of pages; a null engine comes
            // with a message in Unavailable, and the finally block still clears _ocrBusy on that
            // return.
            var choice = await ChooseOcr(pages.Count);
            if (choice.Engine is null)
            {
                await Dialogs.Message(this, "Extract text (OCR)", choice.Unavailable!);
                return;
            }
            await RunBusy("Recognizing text", true, async context =>
            {
#if UNBUILT // first-commit code left out of the build (README); the part after #else runs
                // More render threads keep the recognizer busy on a many-core machine.
                var threads = Math.Clamp(Environment.ProcessorCount / 4 + 1, 1, 3);
                // Every slot has its own copy of the engine: RapidOCR's ONNX
                // sessions are documented thread-unsafe, so a shared engine corrupts
                // results-or-hangs at scale. Copies are heavy (each holds the model
                // sessions), so only as many are made as slots, and they are copied
                // up front from the primary (its sessions are proven loaded); a
                // session is never built on a render thread.
                threads = Math.Min(threads, PageRender.MaxConcurrent);
                // Worked thread counts: 8 processors give 8/4+1 = 3, 16 give 5, which is clamped
                // to 3, and 2 give 1; PageRender.MaxConcurrent can lower the result further.
                var slotCount = threads;
                // The primary engine fills one slot and copies fill the rest, so slotCount threads
                // can each take an engine of their own from the bag.
                var slots = new ConcurrentBag<IOcrEngine> { choice.Engine };
                for (var s = 1; s < slotCount; s++)
                    slots.Add(await choice.Engine.CopyForThreadAsync());
                // The run's weak path, for reports: span counts, the exact-dot
                // share, and resource use beside the throughput reports show.
                var stats = new RunStats(pages.Count, false);
                // The factory takes a ready engine from the bag and makes a new copy synchronously
                // only when the bag is empty. The per-page callback posts SetOcrMarks to the UI
                // thread without awaiting it, and it passes the results list, which is filled only
                // after Run returns.
                await OcrPages.Run(view.Doc, pages, choice.Options,
                    () => slots.TryTake(out var e) ? e : choice.Engine.CopyForThreadAsync().GetAwaiter().GetResult(),
                    context, threads, skip,
                    page => _ = Dispatcher.UIThread.InvokeAsync(() => view.SetOcrMarks(page, results)),
                    stats);
                // The toggle write failed (its worker is gone): say so once,
                // not once per converted page.
                if (stats.AsyncToggleFailures > 0)
                    await PageRender.EarlyModel.Invoke(
                        $"The toggle-annotation path degraded {stats.AsyncToggleFailures} time(s) this run — a worker died; affected pages used the editable fallback or the discarded document");
                // Results, unreadable pages and the stop flag are copied out of stats into locals
#else
                // The chosen engine reads choice.AtOnce pages at a time, each on a thread of its
                // own, and every finished page is reported with the running count.
                var run = await Task.Run(() => OcrService.ReadPages(view.Doc, pages, choice.Engine, lang, choice.AtOnce, true,
                    done => context.Report("Recognizing text", done, pages.Count), context.Token));
                // Results, unreadable pages and the stop flag are copied out of the run into locals
#endif
                // declared outside the busy callback, so the code after the try can read them.
#if UNBUILT // first-commit code left out of the build (README); the part after #else runs
                results.AddRange(stats.Results);
                unreadable.AddRange(stats.Unreadable);
                // The native intra-op thread count that the run settled on is stored on the
                // primary engine.
                choice.Engine.KeepNativeThreads = stats.Config.NativeIntraOpThreads;
                stopped = stats.Stopped;
                // One log event sums up the run's statistics; its pages are written one-based and
                // its code counts as four-digit hex keys.
                await RunLog.Event("ocr-exact-weak-run",
                    $"{stats.Threads} threads; config {stats.Config.PrimaryProfile}/{stats.Config.FallbackProfile}; " +
                    $"{stats.Config.NativeIntraOpThreads} intra-op; {stats.Config.RapidProcesses} rapid process(es); " +
                    $"{stats.Units.Count} unit(s); {stats.ExactDotSeconds:0.###}s OCR; cap {stats.ExactSoftCapHits}; " +
                    $"{stats.FirstEvidenceSeconds:0.###}s first evidence; " +
                    $"RSS {stats.PeakRssBytes}; child CPU {stats.ChildCpuSeconds:0.###}s; " +
                    $"spans {stats.Spans}; {stats.ExactDotSpans} exact; mean stroke width {stats.MeanStrokeWidth:0.###}; " +
                    $"zero-advance splits {stats.ZeroAdvanceSplits}; {stats.StrokeFilterSpans} stroke-filtered; " +
                    $"{stats.SpliceAlignments} aligned splices; {stats.EarlyDropRuns} early drop(s); " +
                    $"{stats.RapidFallbackSpans} rapid spans; {stats.SnapshotsSaved} snapshot(s); " +
                    $"{stats.ReplaySnapshots} replay snapshot(s); {stats.ReplayWins} win(s); {stats.Units.Count} unit(s); {stats.ExactUnits} exact; " +
                    $"{stats.ExactDotGlyphCount} dot glyphs; {stats.UnitGlyphCount} actual; {stats.EstimatedUnitGlyphCount} estimated; " +
                    $"{stats.SplitUnits} split; {stats.RapidUnits} rapid; {stats.DenserUnits} denser; " +
                    $"{stats.DroppedUnits} dropped; {stats.DegradedUnits} degraded;{(stats.Cancelled ? " cancelled;" : "")} " +
                    $"pages {string.Join(';', pages.Select(page => (page + 1).ToString()))};" +
                    $" aspect {string.Join(';', stats.Units.Select(unit => unit.AspectKind))};" +
                    $" longest {string.Join(';', stats.Units.Select(unit => unit.LongestGlyphSeconds.ToString("0.###")))};" +
                    $" finish {string.Join(';', stats.SlowPages.Select(unit => unit.FinishSeconds.ToString("0.###")))};" +
                    $" render {string.Join(';', stats.SlowPages.Select(unit => unit.RenderSeconds.ToString("0.###")))};" +
                    $" code {string.Join(';', stats.CodeCounts.Select(code => $"0x{code.Key:X4}:{code.Value}"))};" +
                    $" drops {string.Join(';', stats.DropCounts.Select(item => $"{item.Key}:{item.Value}"))}",
                    [("operation", "ocr-exact-weak")]);
#else
                results.AddRange(pages.Where(run.Pages.ContainsKey).Select(page => run.Pages[page]));
                unreadable.AddRange(run.Failed);
                stopped = run.Stopped;
                // Without "Skip the page" the first error ends the run before anything is written.
                if (!skip && run.FirstProblem is { } problem) throw new InvalidOperationException(problem);
#endif
            });
        }
        catch (Exception ex)
        {
            // Any exception from engine choice or recognition ends the command here, before
            // anything is written into the document.
            await Dialogs.Message(this, "Extract text (OCR)", "OCR failed: " + ex.Message);
            SetStatus("Extract text (OCR)");
            return;
        }
        finally { _ocrBusy = false; }
        // Only the page count is compared, so a change that keeps the same count passes this
        // check.
        if (view.Doc.PageCount != pageCount)
        {
            await Dialogs.Message(this, "Extract text (OCR)", "The document changed while OCR was running; no recognized pages were written.");
            return;
        }
        // Pages with nothing recognized are not embedded (a page of speckle
        // must not become a blank invisible one).
        var done = results.Where(x => !x.Skipped && x.Words.Count > 0).ToList();
        // Skipped pages and pages without words are counted apart for the status text, and neither
        // kind is in done.
        var skipped = results.Count(x => x.Skipped);
        var noText = results.Count(x => !x.Skipped && x.Words.Count == 0);
        var words = 0;
        EditableOcrOutcome? outcome = null;
        // When done is empty nothing is written and the status says no text was found. A false
        // result from MutateWithScreen ends the command with no status update. The words and
        // outcome values are set inside the delegate and read after it.
        if (done.Count > 0 && !await MutateWithScreen(view, "Writing recognized text", delegate
        {
            if (editable)
            {
                // The recognized lines are drawn over their own pixels as editable text.
                words = OcrService.ApplyEditable(view.Doc, done).Lines;
            }
            else
            {
                // The words go in as an invisible, searchable layer over the page images.
                words = OcrService.Apply(view.Doc, done);
            }
        }, false))
            return;
        // The status takes one of three forms: nothing recognized, the plain word count, or the
        // outcome's line and page counts when ApplyOcr reported an outcome.
        var status = done.Count == 0
            ? "No text was recognized on the selected pages."
            : outcome is null
            ? $"Added {words} text lines to {done.Count} pages (mean confidence {done.Average(x => x.MeanConfidence):0.###})."
            : $"Added {outcome.Lines} text lines to {outcome.EditablePages} pages (mean confidence {done.Average(x => x.MeanConfidence):0.###})."
              + (outcome.SearchableOnlyPages > 0
                  ? $" {outcome.SearchableOnlyPages} also searchable and ready to align."
                  : "")
              + " — host application ignored the toggle annotations; those pages carry the text as editable pages.";
        if (skipped > 0) status += $" {skipped} wide pages were too small to read text from.";
        if (noText > 0) status += $" {noText} scanned pages contained no text.";
        // Unreadable pages are listed one-based, so zero-based pages 0 and 4 show as "p. 1, 5".
        if (unreadable.Count > 0)
            status += " Unreadable images on p. " + string.Join(", ", unreadable.Select(p => p + 1)) + " were left blank.";
        if (stopped) status += " Recognition stopped early.";
        SetStatus(status
            + (done.Count > 0 ? " Ctrl+S saves the file; the host viewer searches and highlights (not Readium)." : ""));
        // With nothing written, the status is also shown as a dialog, since no change in the
        // document would otherwise show the result.
        if (done.Count == 0)
            await Dialogs.Message(this, "Extract text (OCR)", status);
    }

    /// <summary>Recomputes the hit list for the current text and selects the first hit.</summary>
    private async Task RunSearchAsync()
    {
        // The hit list and the selected index are kept in _hits and _hitIndex and handed to the
        // view through SetHits.
        if (View is not { } view) return;
        var text = _searchBox.Text ?? "";
        // An empty box clears the hits and sets the index to -1, meaning none, without calling
        // Find.
        if (text.Length == 0)
        {
            _hits = new List<SearchHit>();
            _hitIndex = -1;
            view.SetHits(_hits, -1);
            _searchInfo.Text = "";
            return;
        }
        // IsChecked is nullable, so only an explicit true turns case matching on.
        var matchCase = _matchCase.IsChecked == true;
        _searchInfo.Text = Loc.T("Searching...");
        try
        {
            // Off the UI thread: a large document loads, so a few seconds stay
            // responsive instead of freezing the window.
            _hits = await Task.Run(() => view.Doc.Search(text, matchCase));
        }
        catch (Exception ex) { _searchInfo.Text = Loc.T(ex.Message); return; }
        // If Find throws, the old hits stay and only the message is shown. A non-empty result
        // selects index 0, and an empty one leaves -1.
        _hitIndex = _hits.Count > 0 ? 0 : -1;
        view.SetHits(_hits, _hitIndex);
        ShowHitInfo();
    }

    /// <summary>Saves the document in place, or under a new name when asked to or when
    /// it has none. False when the user cancels or the save fails.</summary>
    private async Task<bool> SaveAsync(bool saveAs)
    {
        // A half-typed comment counts as a change the user asked to keep.
        _panel.Flush();
        // Flush runs before the View check, so a pending comment is flushed even when no document
        // view is open.
        if (View is not { } view) return false;
        // Pending editor text is committed before IsModified is checked and before the file is
        // written.
        view.CommitEditor();
        // The warning appears only for a signed file that has changes; an unchanged signed file is
        // saved without asking, and Cancel returns false.
        if (view.Doc.SignedFile is not null && view.Doc.IsModified
            && !await Dialogs.Confirm(this, "Save PDF",
                   "This PDF is signed; saving it writes a new file without the signature and it will no longer verify. Save anyway?",
                   "Save Without Signature", Strings.Cancel)) return false;
        // "Save" in place; "Save As" always asks for a name.
        var path = view.Doc.FilePath;
        // A document without a FilePath takes the same dialog path as Save As.
        if (saveAs || path is null)
        {
            var title = view.Title;
            var picked = await Dialogs.SaveFile(this, "Save PDF", title,
                Strings.Pdf + " (*.pdf)|*.pdf", Dialogs.Pdf);
            path = picked;
            // A cancelled dialog returns null and ends the save with false.
            if (path is null) return false;
        }
        try
        {
            // A large or cloud-backed file would freeze the UI for the whole
            // rewrite, so those saves happen off the thread behind a busy screen.
            var busy = view.Doc.PageCount > LargeDocumentPages
                || (view.Doc.FilePath is { } current && File.Exists(current)
                    && new FileInfo(current).Length >= LargeFileBytes);
            // Size is read from the file currently on disk, not from the target path; a document
            // with no path or a missing file is judged by page count alone.
            if (busy)
            {
                // A false result from RunBusy ends the save as not done, without touching recent
                // files.
                if (!await RunBusy("Saving the PDF", false,
                        _ => Task.Run(() => view.Doc.Save(path))))
                    return false;
            }
            else
            {
                view.Doc.Save(path);
            }
            // Recent files, the status line and the window chrome are updated only after the write
            // has succeeded.
            _recent.Add(path);
            RefreshRecent();
            SetStatus("Saved " + Path.GetFileName(path));
            UpdateChrome();
            return true;
        }
        catch (Exception ex)
        {
            // An exception that reaches here is shown to the user, the method returns false, and
            // recent files stay unchanged.
            await Dialogs.Message(this, "Save PDF", ex.Message);
            return false;
        }
    }
}
