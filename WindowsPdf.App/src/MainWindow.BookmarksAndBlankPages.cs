/*
 * Handles bookmark renaming, blank page insertion, background thumbnail rendering and batch jobs
 * for the main window. Edit commands need EnsureEdit to pass and a current View. RunBatch sends
 * its work through RunBusy, which keeps one cancellation source in _busy, so only one busy task
 * runs at a time. Progress reports from worker threads are posted back to the UI thread. LoadThumb
 * compares its generation number with _thumbGen so that stale renders are discarded.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Threading;
using System.Linq;
using System.Text.Json;
using WindowsPdf;
using WindowsPdf.Core;
namespace WindowsPdf.App;
internal sealed partial class MainWindow : Window
{
    async System.Threading.Tasks.Task AddBookmark()
    {
        if (!EnsureEdit()) return; DocumentView? v = View; if (v is null) return;
        BookmarkNode? sel = SelectedBookmark;
        if (sel is null) { SetStatus(qt.afi.eh()); return; }
        Dictionary<string, string>? r = await Dialogs.Form(this, qt.afi.OL(), null, qt.afi.eH(),
            new Field(qt.afi.Lb(), qt.afi.LC(), sel.Title));
        // An empty or unchanged title returns before ApplyBookmarks, so nothing is applied.
        if (r is null || Val(r, qt.afi.Lb()).Length == 0 || Val(r, qt.afi.Lb()) == sel.Title) return;
        // ReplaceNode gets a copy of the selected node with only Title changed.
        ApplyBookmarks(v, ReplaceNode(_bookmarkNodes, sel, sel with { Title = Val(r, qt.afi.Lb()) }), qt.afi.Ol());
    }

    /// <summary>Renders one page thumbnail off the UI thread; drops the result if the thumbnail set changed meanwhile.</summary>
    async System.Threading.Tasks.Task LoadThumb(DocumentView v, int index, int gen)
    {
        try
        {
            // The scale fits the page width to 190 units, so a 595-point-wide page renders at
            // about 0.319. Math.Max keeps a zero width from dividing by zero.
            double scale = 190 / Math.Max(1, v.Doc.GetPageSize(index).Width);
            RenderedPage page = await System.Threading.Tasks.Task.Run(() => v.Doc.Render(index, scale));
            // The index bound matters because a newer thumbnail set may have fewer images than
            // this one.
            if (gen == _thumbGen && index < _thumbImages.Count) _thumbImages[index].Source = Ui.ToBitmap(page);
        }
        catch (Exception) { }
    }

    async System.Threading.Tasks.Task AddNotePage()
    {
        if (!EnsureEdit()) return; DocumentView? v = View; if (v is null) return;
        // Page sizes are in points and are shown in millimetres by multiplying by 25.4/72, so 595
        // points becomes about 209.9 mm.
        SizeD sz = v.Doc.GetPageSize(v.CurrentPage);
        Dictionary<string, string>? r = await Dialogs.Form(this, qt.afi.OM(),
            qt.afi.aF() + (v.CurrentPage + 1) + qt.afi.Om() + (sz.Width * 25.4 / 72).ToString(qt.afi.p()) + qt.afi.ag() + (sz.Height * 25.4 / 72).ToString(qt.afi.p()) + qt.afi.ON(),
            qt.afi.On(),
            new Field(qt.afi.kv(), qt.afi.OO(), s_paperSizes[0].Item1, FieldKind.Choice, s_paperSizes.Select(s => s.Item1).ToArray()),
            new Field(qt.afi.Oo(), qt.afi.OP(), (sz.Width * 25.4 / 72).ToString(qt.afi.p())),
            new Field(qt.afi.Op(), qt.afi.OQ(), (sz.Height * 25.4 / 72).ToString(qt.afi.p())),
            new Field(qt.afi.Hj(), qt.afi.Oq(), sz.Width > sz.Height ? qt.afi.eB() : qt.afi.ea(), FieldKind.Check),
            new Field(qt.afi.OR(), qt.afi.Or(), qt.afi.eB(), FieldKind.Check),
            new Field(qt.afi.OS(), qt.afi.Os(), qt.afi.ea(), FieldKind.Check));
        if (r is null) return;
        (string Name, double W, double H) s = s_paperSizes.First(s => s.Item1 == Val(r, qt.afi.kv()));
        // Presets with positive W and H set the size directly. Otherwise the typed millimetres are
        // read through Num with 210 (297 for height) as the default and bounds of 13 and 5000.
        // They are then converted to points, so 210 mm becomes about 595.3.
        double pw = s.W > 0 ? s.W : Num(r, qt.afi.Oo(), 210, 13, 5000) * 72 / 25.4;
        double ph = s.H > 0 ? s.H : Num(r, qt.afi.Op(), 297, 13, 5000) * 72 / 25.4;
        // Width and height are swapped only for presets, when the check value differs from whether
        // the preset is already wider than tall. Custom sizes stay as typed.
        if (s.W > 0 && (Val(r, qt.afi.Hj()) == qt.afi.eB()) != (pw > ph)) (pw, ph) = (ph, pw);
        bool scale = Val(r, qt.afi.OR()) == qt.afi.eB();
        // The pages are either every page index or just the current page.
        List<int> pages = Val(r, qt.afi.OS()) == qt.afi.eB() ? [.. Enumerable.Range(0, v.Doc.PageCount)] : [v.CurrentPage];
        // The status line is written only when Mutate returns true. Each earlier insertion moves
        // the later pages down one, hence + i.
        if (v.Mutate(() =>
        {
            for (int i = 0; i < pages.Count; i++) v.Doc.InsertBlankPage(pages[i] + 1 + i, pw, ph);
        }, relayout: true))
            SetStatus(qt.afi.OT() + pages.Count + qt.afi.LA() + (pw * 25.4 / 72).ToString(qt.afi.p()) + qt.afi.ag() + (ph * 25.4 / 72).ToString(qt.afi.p()) + qt.afi.Ot() + (scale ? qt.afi.OU() : qt.afi.u()) + qt.afi.X());
    }
    async System.Threading.Tasks.Task<List<BatchFileResult>?> RunBatch(IReadOnlyList<string> files, string? folder, Func<BatchFile, string> step)
    {
        List<BatchFileResult>? results = null;
        try
        {
            // Cancel is offered, and BatchRunner runs on the thread pool with the busy context. If
            // another busy task is already running, RunBusy skips the work and results stays null.
            await RunBusy(qt.afi.j(), true, async (BusyContext ctx) => results = await Task.Run(() => Batch.Run(files, folder!, step,
                (i, name) => ctx.Report($"{i + 1}{qt.afi.fi()}{files.Count}{qt.afi.ep()}{name}", i, files.Count), ctx.Token)));
            // The status shows how many results are Ok out of the total.
            if (results is not null) SetStatus(qt.afi.Ou() + results.Count(r => r.Ok) + qt.afi.fi() + results.Count + qt.afi.OV());
            return results;
        }
        catch (Exception ex) { await Dialogs.Message(this, qt.afi.j(), ex.Message); return null; }
    }

    /// <summary>The shade over the window once the busy card shows.</summary>
    static readonly IBrush s_busyShade = new SolidColorBrush(Colors.Black, 0.35);

    /// <summary>Modal progress layer: blocks the UI while <paramref name="work"/> runs; optional Cancel cancels the token it receives.</summary>
    internal async System.Threading.Tasks.Task<bool> RunBusy(string title, bool canCancel, Func<BusyContext, System.Threading.Tasks.Task> work)
    {
        // The method returns false without calling work.
        if (_busy is not null) return false; // already busy
        using var stop = new System.Threading.CancellationTokenSource();
        // Show compares _busy with this source, so a tick arriving after the task ends does
        // nothing.
        _busy = stop;
        _busyTitle.Text = Loc.T(title); _busyDetail.Text = Loc.T(qt.afi.Ov()); _busyCount.Text = qt.afi.u();
        _busyBar.IsIndeterminate = true; _busyBar.Value = 0;
        _busyCancel.Content = Loc.T(qt.afi.R()); _busyCancel.IsVisible = canCancel; _busyCancel.IsEnabled = true;
        // The shade becomes visible at once but transparent, so input is blocked even before the
        // card appears.
        _busyShade.IsVisible = true; _busyCard.IsVisible = false;
        // Show only after a delay, so quick tasks don't make the card flicker.
        _busyShade.Background = Brushes.Transparent; Focus();
        DispatcherTimer show = new() { Interval = BusyDelay > TimeSpan.Zero ? BusyDelay : TimeSpan.FromMilliseconds(1) };
        show.Tick += (_, _) => { show.Stop(); Show(); };
        void Show() { if (_busy != stop) return; _busyShade.Background = s_busyShade; _busyCard.IsVisible = true; _busyBar.IsIndeterminate = false; _busyBar.Value = 0; }
        if (BusyDelay <= TimeSpan.Zero) Show(); else show.Start();
        // Reports update visual fields, so they must run on the UI thread even when the work runs elsewhere.
        BusyContext ctx = new((text, done, total) =>
        {
            if (!Dispatcher.UIThread.CheckAccess()) Dispatcher.UIThread.Post(() => Report(text, done, total));
            else Report(text, done, total);
        }, stop.Token);
        // Drops late reports from a job that has ended or been cancelled. No count or a single
        // step spins the bar; done 3 of total 8 fills it to 37.5 and shows 37%.
        void Report(string detail, int done, int total)
        {
            if (_busy != stop || stop.IsCancellationRequested) return;
            _busyDetail.Text = Loc.T(detail);
            _busyBar.IsIndeterminate = total <= 0 || (done <= 0 && total == 1);
            _busyBar.Value = total > 0 ? Math.Clamp(done * 100.0 / total, 0, 100) : 0;
            _busyCount.Text = total > 0 ? $"{Math.Min(done, total)}{qt.afi.kp()}{total}{qt.afi.en()}{Math.Clamp(done * 100 / total, 0, 100)}{qt.afi.kQ()}" : qt.afi.u();
        }
        // True is returned only when work completes. An exception still runs the finally block and
        // then propagates.
        try { await work(ctx); return true; }
        finally
        {
            // Stopping the timer and clearing _busy keeps the card from appearing late and lets
            // the next RunBusy start.
            show.Stop(); _busy = null; _busyShade.IsVisible = false; View?.Focus();
        }
    }
}
