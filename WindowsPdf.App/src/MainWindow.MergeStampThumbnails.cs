/*
 * Implements several main-window commands as async methods that run on the UI thread and hand
 * heavy work to the thread pool or to the busy screen. The OCR probe caches its result in shared
 * fields, so it runs only once. Stamping and other edits go through MutateWithScreen, which
 * applies the change directly for small documents and behind RunBusy for large ones. Merging reads
 * every input inside the busy screen, always disposes the sources, and adds the result as a new,
 * modified document. Thumbnail rebuilding uses a generation counter so that a newer rebuild stops
 * an older one.
 */
using System;
using System.Collections.Generic;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using WindowsPdf.Core;

namespace WindowsPdf.App;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Probe the bundled AI engine off the UI thread, at most once. After that the cached engine — or the
    /// cached reason it is unavailable — is returned instantly, so reopening never re-probes.
    /// </summary>
    private async Task<IOcrEngine?> ProbeOcrAsync()
    {
        // _ocrProbed is set only after _ocr and _ocrUnavailable are stored, so a later call
        // returns the cached engine, which may be null.
        if (!_ocrProbed)
        {
            string why = qt.afi.u();
            // The lambda captures why, so after the await it holds whatever Detect wrote to its
            // out parameter on the pool thread.
            IOcrEngine? engine = await Task.Run(() => OcrEngines.Detect(out why));
            _ocr = engine;
            _ocrUnavailable = why;
            _ocrProbed = true;
        }
        return _ocr;
    }

    internal async Task StampTextAsync()
    {
        // EnsureEdit gates the command; when it refuses, no dialog opens.
        if (!EnsureEdit())
        {
            return;
        }

        DocumentView v = View;
        if (v == null)
        {
            return;
        }

        var d = _settings.DefaultFor(ElementKind.Stamp);
        Dictionary<string, string>? r = await Dialogs.Form(this, qt.afi.hj(), qt.afi.NL(), qt.afi.lk(),
        [
            new Field(qt.afi.hH(), qt.afi.fm(), d.Text),
            new Field(qt.afi.kX(), qt.afi.ib(), s_positions[(int)d.Position], FieldKind.Choice, s_positions),
            new Field(qt.afi.kv(), qt.afi.Lv(), PropertiesPanel.SizeText(d.Size), FieldKind.Text),
            PagesField(), ReplaceField(v, StampKind.HeaderFooter, qt.afi.Nl()),
        ]);
        // A null result means the dialog was dismissed; an empty stamp text also ends the command
        // without a change.
        if (r == null || Val(r, qt.afi.hH()).Length == 0)
        {
            return;
        }

        string? set = null;
        // The target pages are worked out before the mutation, outside the busy screen.
        if (await StampPagesOrRefuse(v, r, qt.afi.hj()) is not { } pages) return;
        await MutateWithScreen(v, qt.afi.NM(), () =>
        {
            // The corner comes from the dialog; a label missing from s_positions gives the first.
            var position = (StampPosition)Math.Max(0, Array.IndexOf(s_positions, Val(r, qt.afi.kX())));
            // A size that does not parse, or is below 4, keeps the last-used size; "3.5" is ignored
            // and "12" is applied.
            float size = double.TryParse(Val(r, qt.afi.kv()), out double sz) && sz >= 4.0 ? (float)sz : d.Size;
            ApplyReplace(r, StampKind.HeaderFooter, v);
            // Colour, margin, font and opacity are the last-used ones.
            set = PageStamper.HeaderFooter(v.Doc, Val(r, qt.afi.hH()), position, size, d.Color, d.Margin, pages, d.Font, d.Opacity);
        }, false);

        // set stays null when the change never runs, and then nothing new is selected.
        if (set != null)
        {
            SelectNewSet(v, set);
        }
    }

    /// <summary>When the form's replace box is ticked, removes the stamps of this kind first, so
    /// the new ones take their place instead of stacking.</summary>
    private static void ApplyReplace(Dictionary<string, string> r, StampKind kind, DocumentView v)
    {
        if (Val(r, ReplaceField(v, kind, "").Key) == "true") v.Doc.RemoveStamps(kind);
    }

    /// <summary>Selects the new set's element on the current page, or else its first element.</summary>
    private static void SelectNewSet(DocumentView v, string set)
    {
        var members = v.Doc.GetElementSet(set);
        if ((members.FirstOrDefault(e => e.Page == v.CurrentPage) ?? members.FirstOrDefault()) is { } first)
            v.SelectElement(first.Page, first.Id);
    }

    /// <summary>Saves a cropped-out picture as a file, or puts it on the clipboard.</summary>
    internal async Task ExportPicture(RenderedPage image, bool save)
    {
        // A failure in either path is reported in a message dialog rather than thrown to the
        // caller.
        try
        {
            if (save)
            {
                await SaveRenderedImage(image, qt.afi.Nm());
            }
            else
            {
                await CopyPicture(image);
                // Only the clipboard path reports the picture's pixel size in the status bar.
                SetStatus(qt.afi.NN() + image.Width + qt.afi.ag() + image.Height + qt.afi.Kr());
            }
        }
        catch (Exception ex)
        {
            await Dialogs.Message(this, qt.afi.hJ(), string.Concat(qt.afi.Nn(), ex.Message));
        }
    }

    /// <summary>Rebuilds the page thumbnails and renders each one, stopping if a newer render supersedes it.</summary>
    private async void RenderThumbGridAsync()
    {
        // Bumping _thumbGen makes any earlier rebuild that is still awaiting renders stop at its
        // next check.
        int gen = ++_thumbGen;
        _thumbs.Items.Clear();
        _thumbImages.Clear();
        DocumentView? v = View;
        if (v == null)
        {
            return;
        }

        int n = v.Doc.PageCount;
        for (int i = 0; i < n; i++)
        {
            SizeD sz = v.Doc.GetPageSize(i);
            const double TargetW = 130;
            // Width is fixed at 130 and height keeps the page ratio, capped at 220; a 612x792 page
            // gives 130*792/612 ≈ 168.2. Math.Max guards against a zero width.
            double w = TargetW, hh = Math.Min(220, TargetW * sz.Height / Math.Max(1, sz.Width));
            Image img = new() { Width = w, Height = hh, Stretch = Stretch.Uniform };
            _thumbImages.Add(img);
            _thumbs.Items.Add(new StackPanel
            {
                Spacing = 4,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 4),
                Children =
                {
                    new Border { Background = Brushes.White, BorderBrush = Ui.Line, BorderThickness = new Thickness(1), Child = img },
                    new TextBlock { Text = $"{i + 1}", FontSize = 11, Foreground = Ui.Muted, HorizontalAlignment = HorizontalAlignment.Center },
                },
            });
        }

        // Selection is synced once all placeholders exist, before any image is rendered.
        SyncThumbSelection();
        for (int i = 0; i < n; i++)
        {
            // The generation is checked before each page, so a newer rebuild ends this loop
            // between renders.
            if (gen != _thumbGen) return;
            await RenderThumb(v, i, gen);
        }
    }

    private async Task CheckForUpdatesAsync()
    {
        // Without an updater, no check is made.
        if (_updates == null)
        {
            return;
        }

        var update = (await _updates.FetchLatestInfo(default)) is { IsAvailable: true } found ? found.Release : null;
        if (update == null)
        {
            return;
        }

        // The update is offered first; in automatic mode the download then starts as well.
        Offer(update);
        if (_prefs.AutoInstallUpdates)
        {
            await EnsureUpdateDownloaded();
        }
    }

    internal async Task Merge(string[]? files = null)
    {
        // Without a usable license session, only the license screen is shown.
        if (!_license.GetStatus().IsValid)
        {
            await Licence();
            return;
        }

        files ??= await Dialogs.OpenFiles(this, qt.afi.NO(), true, Dialogs.Pdf);
        // A merge needs two chosen files, or one file plus an open document, whose bytes then go
        // first.
        if (files.Length >= 2 || (files.Length == 1 && View != null))
        {
            PdfDocument? merged = null;
            bool stopped = false;
            try
            {
                // The open document is serialized on the UI thread before the busy screen starts.
                byte[]? open = files.Length == 1 ? View.Doc.ToBytes() : null;
                await RunBusy(qt.afi.Np(), true, async ctx =>
                {
                    List<PdfSource> sources = new(open == null ? files.Length : 1 + files.Length);
                    try
                    {
                        if (open != null)
                        {
                            sources.Add(new PdfSource(open));
                        }

                        foreach (string f in files)
                        {
                            // Cancellation is checked before each input is prepared, so a stop
                            // takes effect between files.
                            ctx.Token.ThrowIfCancellationRequested();
                            sources.Add(new PdfSource(await PreparedInputAsync(f, ctx)));
                        }

                        ctx.Token.ThrowIfCancellationRequested();
                        merged = await PdfMerger.MergeAsync(sources, ctx.Token, (text, share) => ctx.Progress(text, share));
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is absorbed here and reported through stopped instead of
                        // propagating.
                        stopped = true;
                    }
                    finally
                    {
                        // Sources are disposed whether the merge succeeds, fails or is cancelled.
                        foreach (PdfSource s in sources)
                        {
                            s.Dispose();
                        }
                    }
                });

                if (stopped || merged == null)
                {
                    merged?.Dispose();
                    SetStatus(qt.afi.NQ());
                    return;
                }

                // The merged result has never been saved, so it is flagged as modified.
                merged.IsModified = true;
                AddDocument(merged, qt.afi.Nq());
                // The count includes the open document, so one chosen file reports 2 and three
                // chosen files report 3.
                SetStatus(string.Concat(qt.afi.NR(), files.Length + (files.Length == 1 ? 1 : 0), qt.afi.Nr()));
            }
            catch (Exception ex)
            {
                // A partly built result is released before the error is shown.
                merged?.Dispose();
                await Dialogs.Message(this, qt.afi.No(), string.Concat(qt.afi.NS(), ex.Message));
            }

            return;
        }

        // A single file with no open document cannot be merged, so the user is told why.
        if (files.Length == 1)
        {
            await Dialogs.Message(this, qt.afi.No(), qt.afi.NP());
        }
    }

    /// <summary>The bytes of one merge input, read without blocking the window.</summary>
    private static Task<byte[]> PreparedInputAsync(string path, BusyContext busy) => File.ReadAllBytesAsync(path, busy.Token);

    /// <summary>Applies a change directly, or behind the busy screen when the document is large.</summary>
    private async Task<bool> MutateWithScreen(DocumentView v, string title, Action change, bool relayout = false)
    {
        // Documents at or below LargeDocumentPages are changed directly, without the busy screen.
        if (v.Doc.PageCount <= LargeDocumentPages)
        {
            return v.Mutate(change, -1, relayout, null);
        }

        bool done = false;
        // The busy context is ignored; Mutate runs synchronously, and done stays false if the
        // delegate never runs.
        await RunBusy(title, false, _ =>
        {
            done = v.Mutate(change, -1, relayout, null);
            return Task.CompletedTask;
        });
        return done;
    }
}
