/*
 * Pending redactions, image insertion, scanned-line text edits, page rendering and undo/redo all
 * work on the shared Doc and report outcomes through Status. Edits run on a worker thread after
 * the whole document is saved as bytes, so a failure can reload that snapshot. Undo and redo move
 * such byte snapshots between two stacks. Pages render off the UI thread, and a generation counter
 * discards any bitmap finished after the view has moved on.
 */
using WindowsPdf.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;

namespace WindowsPdf.App;

sealed partial class DocumentView : UserControl
{
    /// <summary>
    /// Marks are grouped by page (Item1) and passed to the runner as one closure that fills the
    /// reports; the result is an empty list when nothing is pending and null when the runner
    /// returns false, in which case the marks are kept.
    /// </summary>
    async Task<List<RedactionReport>?> RunRedactions(Func<Action, Task<bool>> run)
    {
        if (_redactions.Count == 0) return [];
        ClearSelection();
        var byPage = _redactions.GroupBy(r => r.Item1).ToDictionary(g => g.Key,
            g => g.Select(x => x.Item2).ToList());
        var reports = new List<RedactionReport>();
        if (!await run(() => reports.AddRange(byPage.Select(p => Doc.Redact(p.Key, p.Value))))) return null;
        _redactions.Clear();
        _markVersion++;
        UpdateVisible();
        return reports;
    }
    async Task AddImage(PageHost h, PointD v)
    {
        if (Avalonia.Controls.TopLevel.GetTopLevel(this) is not Window w) return;
        var files = await Dialogs.OpenFiles(w, Strings.InsertImage, false, Dialogs.Images);
        if (files.Length == 0) return;
        PlaceImageFile(h.Index, v, files[0]);
    }
    /// <summary>Places the chosen picture file with its top-left at the click, as one undo step.</summary>
    internal void PlaceImageFile(int page, PointD v, string file)
    {
        var h = _hosts[page];
        try
        {
            var (bgra, iw, ih) = ImageIO.Load(file);
            double boxW = h.Size.Width * 0.5, boxH = h.Size.Height * 0.5;
            // The image is shrunk, never enlarged, to fit half the page; e.g. a 600x800 page and
            // an 800x600 image give 600x450 after the 0.75 factor, scale min(1, 300/600, 400/450)
            // = 0.5, so 300x225.
            double scale = Math.Min(1, Math.Min(boxW / (iw * 0.75), boxH / (ih * 0.75)));
            double width = iw * 0.75 * scale, height = ih * 0.75 * scale;
            // X and Y are the box centre: the clicked point becomes the top-left corner, clamped
            // so the box stays on the page, with Math.Max keeping each clamp range valid.
            var props = Defaults(ElementKind.Image) with
            {
                X = Math.Clamp(v.X + width / 2, width / 2, Math.Max(width / 2, h.Size.Width - width / 2)),
                Y = Math.Clamp(v.Y + height / 2, height / 2, Math.Max(height / 2, h.Size.Height - height / 2)),
                Width = width, Height = height
            };
            ElementInfo? created = null;
            // created is set inside the closure, so the element is selected only when the mutation
            // succeeded and returned one.
            if (Mutate(() => created = Doc.AddImageElement(page, bgra, iw, ih, props), page, false)
                && created is not null)
            {
                SelectElement(h, created);
                Status?.Invoke(Strings.ImageAdded);
            }
        }
        catch (Exception ex) { Status?.Invoke(Strings.ImageInsertFailed + ex.Message); }
    }
    /// <summary>
    /// The snapshot is taken on the worker thread just before the action; if taking it throws,
    /// there is nothing to reload, and a failed reload is swallowed so the original error is still
    /// reported.
    /// </summary>
    async Task<bool> MutateWith(Action action, bool relayout)
    {
        if (!_canEdit())
        {
            Status?.Invoke(LockedMessage);
            return false;
        }
        byte[]? snapshot = null;
        try
        {
            await Task.Run(() => { snapshot = Doc.ToBytes(); action(); });
        }
        catch (Exception ex)
        {
            if (snapshot is not null)
            {
                try { Doc.Reload(snapshot); Revision++; Invalidate(-1); }
                catch (PdfException) { }
            }
            Status?.Invoke(Strings.OperationFailed + ex.Message);
            return false;
        }

        Applied(snapshot!, -1, relayout, null);
        return true;
    }
    void EditLine(PageHost h, ScanLine line)
    {
        // The line is typed over in the view's inline editor, sized to the recognised line.
        var input = MakeEditor(Math.Max(8, line.Bounds.Height * 0.8), Ui.Ink, false);
        input.Text = line.Text;
        input.MinWidth = line.Bounds.Width * Zoom + 40;
        Canvas.SetLeft(input, line.Bounds.X * Zoom - 3); Canvas.SetTop(input, line.Bounds.Y * Zoom - 2);
        var page = h.Index;
        var original = line.Text;
        ShowEditor(h, input, typed =>
        {
            // Curly apostrophes and dashes are normalised and trailing spaces trimmed before
            // comparing, so text that is unchanged after normalising does not start an edit.
            var text = typed.Replace(Strings.ApostropheCurly, Strings.Apostrophe)
                .Replace(Strings.DashCurly, Strings.DashHyphen).TrimEnd();
            if (text == original) return;
            if (!HasOcrLicence())
            {
                Status?.Invoke(Strings.OcrRequiresLicence);
                return;
            }
            var font = _settings.SubstituteFont ? _settings.Font : StandardFont.Helvetica;
            if (Mutate(() => Doc.ReplaceScanLine(page, line.Replacement! with { Text = text }, font), page, false))
                Status?.Invoke(Strings.ScannedTextEdited);
        });
    }
    async void Render(PageHost h)
    {
        // Skips pages already rendering, or clean pages whose image matches the current zoom to
        // within 1e-4.
        if (h.Rendering || (!h.Dirty && h.Image.Source is not null && Math.Abs(h.RenderedZoom - Zoom) < 1e-4)) return;
        h.Rendering = true;
        h.Dirty = false;
        var gen = _generation;
        var logicalZoom = Zoom;
        // Pixel scale is logical zoom times device scaling, e.g. 1.5 at 2.0 gives 3.0, while
        // RenderedZoom stores the logical 1.5 so it compares with Zoom.
        var scale = logicalZoom * (Avalonia.Controls.TopLevel.GetTopLevel(this)?.RenderScaling ?? 1);
        var comments = _showComments;
        try
        {
            var rendered = await Task.Run(() => Doc.Render(h.Index, scale, comments));
            if (gen == _generation)
            {
                var old = h.Image.Source as IDisposable;
                h.Image.Source = Ui.ToBitmap(rendered);
                h.RenderedZoom = logicalZoom;
                old?.Dispose();
            }
        }
        catch (Exception)
        {
            // Recording the zoom on failure stops the check below from requesting the same render
            // again.
            h.RenderedZoom = logicalZoom;
            // Keep whatever we had on screen if a render fails.
        }
        finally
        {
            h.Rendering = false;
        }
        // A page dirtied or rezoomed while this render ran is queued again through UpdateVisible.
        if (gen == _generation && VisualRoot is not null && (h.Dirty || Math.Abs(h.RenderedZoom - Zoom) > 1e-4))
            UpdateVisible();
    }
    async Task ReconstructScan(bool background, string? done,
        List<byte[]> from, List<byte[]> to)
    {
        if (from.Count == 0)
        {
            // Identity with _undo picks the message, so the same method serves undo and redo.
            Status?.Invoke(ReferenceEquals(from, _undo) ? Strings.NothingToUndo : Strings.NothingToRedo);
            return;
        }
        OnReconstructing?.Invoke();
        CancelEditor();
        _lastCoalesce = null;
        _textSel = null; _selPage = -1; _lastEdited = null;
        _markVersion++;
        Revision++;
        try
        {
            var previous = from[^1];
            // The current state is pushed onto the opposite stack before the last snapshot is
            // reloaded; the snapshot leaves its stack only once it has been reloaded.
            if (background) await Task.Run(() => { to.Add(Doc.ToBytes()); Doc.Reload(previous); });
            else { to.Add(Doc.ToBytes()); Doc.Reload(previous); }
            from.RemoveAt(from.Count - 1);
            Doc.IsModified = true;
        }
        catch (Exception ex) { Status?.Invoke(Strings.ReconstructionFailed + ex.Message); }
        // Relayout and the progress reset run even after a failed reload.
        Relayout();
        OnProgress?.Invoke(-1);
        Status?.Invoke(done);
    }
    /// <summary>Raised when an undo or redo starts rebuilding the pages, and with -1 when its progress ends.</summary>
    event Action? OnReconstructing;
    event Action<double>? OnProgress;
    enum Grab { None, Move, Rotate, Corner }
    enum SelMode { None, Move, Resize }
}
