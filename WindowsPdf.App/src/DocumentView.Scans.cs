/*
 * Detects image-only pages and gives access to their recognized lines and movable pieces, caching
 * each by document revision and scan content key. ScanKeyOf is the gate: every other scan member
 * does nothing for a page whose key is null. ScanLinesOn and ScanPiecesOn return empty lists while
 * any scan page in the document is still unread, so selecting or editing scanned text needs every
 * scan page recognized first. Until then, the click handlers consume the click and start
 * recognition through PrepareScanEditing. PageHost holds each page's visuals and its render state.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using WindowsPdf.Core;
using Colors = Avalonia.Media.Colors;

namespace WindowsPdf.App;

internal sealed partial class DocumentView : UserControl
{
    /// <summary>Recognition of a scanned page is running.</summary>
    public bool ReadingScan => _readingScan;

    /// <summary>One page's scan content key, memoized per revision; null when the page is not
    /// an image-only page.</summary>
    public string? ScanKeyOf(int page)
    {
        // Casting to uint turns a negative page into a huge value, so one comparison rejects both
        // negative and past-the-end indices.
        if ((uint)page >= (uint)_hosts.Count) return null;
        // A cached key from an older revision is ignored and recomputed. Null keys are cached too,
        // so pages that are not scans are not queried again on every call.
        if (_scanKeys.TryGetValue(page, out var memo) && memo.Rev == Revision) return memo.Key;
        string? key;
        try { key = Doc.ScanKey(page); } catch (PdfException) { key = null; }  // not an image-only page
        _scanKeys[page] = (Revision, key);
        return key;
    }

    /// <summary>An image-only page exists among the first three pages.</summary>
    public bool LooksScanned =>
        Enumerable.Range(0, Math.Min(_hosts.Count, 3)).Any(p => ScanKeyOf(p) is not null);

    /// <summary>
    /// Lists the scan pages that have no recognized lines yet. Pages without a scan key are never
    /// included. Each call walks every page, but the ScanKeyOf cache keeps repeated calls cheap.
    /// </summary>
    public List<int> UnreadScanPages() =>
        Enumerable.Range(0, _hosts.Count).Where(p => ScanKeyOf(p) is { } k && !_scanLines.ContainsKey(k)).ToList();

    public IReadOnlyList<ScanLine> ScanLinesOn(int page)
    {
        var key = ScanKeyOf(page);
        // Incomplete = no phantom lines: a half-recognized page can be read but not edited.
        if (key is null || !_scanLines.TryGetValue(key, out var lines) || UnreadScanPages().Count > 0)
            return [];
        // Memoized per revision and content key.
        if (_scanFree.TryGetValue(page, out var f) && f.Rev == Revision && f.Key == key)
            return f.Free;
        // The cached entry stores the key as well as the revision, so the lines are recomputed if
        // the page's key differs.
        var free = OcrService.FreeLines(Doc, page, lines);
        _scanFree[page] = (Revision, key, free);
        return free;
    }

    public IReadOnlyList<RectD> ScanPiecesOn(int page)
    {
        var key = ScanKeyOf(page);
        // Same incomplete-page rule as ScanLinesOn.
        if (key is null || !_scanLines.ContainsKey(key) || UnreadScanPages().Count > 0) return [];

        // Memoized per revision and content key.
        if (_scanPieces.TryGetValue(page, out var memo) && memo.Rev == Revision && memo.Key == key) return memo.Lines;
        // Each line box grows by 0.5 on every side. For example, a line at (10, 20) sized 100×12
        // becomes (9.5, 19.5) sized 101×13, so a point exactly on its edge still counts as inside.
        var pieces = ScanLinesOn(page).Select(l =>
            new RectD(l.Bounds.X - 0.5, l.Bounds.Y - 0.5, l.Bounds.Width + 1, l.Bounds.Height + 1)).ToList();
        // Graphic pieces are added only when drawings have been stored for this content key.
        if (_scanDrawings.TryGetValue(key, out var pix))
            pieces.AddRange(OcrService.FreeGraphics(Doc, page, pix));
        _scanPieces[page] = (Revision, key, pieces);
        return pieces;
    }

    /// <summary>A picture covering more than half of an image-only page is the scan itself.</summary>
    bool IsScanBackground(PageHost h, PdfObjectInfo hit) =>
        hit.Kind is PdfObjectKind.Image or PdfObjectKind.Form &&
        ScanKeyOf(h.Index) is not null && hit.Bounds.Width * hit.Bounds.Height > h.Size.Width * h.Size.Height * 0.5;

    /// <summary>Select the smallest scan piece under the point. Without an OCR licence, or with
    /// unread scan pages, recognition is started instead and the click is consumed.</summary>
    bool BeginSelectScanPiece(PageHost h, PointD v)
    {
        if (ScanKeyOf(h.Index) is null) return false;
        // Grabbing the bottom-right corner of the selected piece resizes it.
        if (_piece is { } keep && ReferenceEquals(_selHost, h) &&
            Math.Abs(v.X - _selRect.Right) <= 9 / Zoom &&
            Math.Abs(v.Y - _selRect.Bottom) <= 9 / Zoom)
        {
            // The corner tolerance is 9 divided by Zoom, so at Zoom 2 a point within 4.5 page
            // units of the corner starts a resize. _selOrig keeps the starting rectangle.
            _selMode = SelMode.Resize;
            _selOrig = _selRect;
            return true;
        }

        // The old selection is cleared before the licence check, so a click that only starts
        // recognition still drops it.
        ClearSelection();
        if (!HasOcrLicence!() || UnreadScanPages().Count > 0)
        {
            // Returning true consumes the click, so no other handler acts on it while recognition
            // is prepared.
            _dragging = false;
            PrepareScanEditing(h.Index);
            return true;
        }

        // The piece with the smallest area wins, so a text line lying inside a larger graphic is
        // chosen over the graphic. The cast to RectD? lets FirstOrDefault return null when no
        // piece contains the point.
        if (ScanPiecesOn(h.Index).Where(p => p.Contains(v))
                .OrderBy(p => p.Width * p.Height).Cast<RectD?>().FirstOrDefault() is not { } rect)
        {
            // A click on an empty part of a scan page is still consumed, and nothing is selected.
            _dragging = false;
            return true;
        }
        _piece = rect;
        _selHost = h;       // BEFORE handles: they route to it
        _selRect = _selOrig = rect;
        _selMode = SelMode.Move;
        ShowSelectionBox(h);
        Status?.Invoke(AppText.ScanPieceSelectedStatus());
        RaiseSelectionChanged();
        return true;
    }

    /// <summary>Edit the smallest recognized line under the point. Without an OCR licence, or with
    /// unread scan pages, the edit-text tool starts recognition instead.</summary>
    bool TryEditScan(PageHost h, PointD v)
    {
        if (ScanKeyOf(h.Index) is null) return false;
        if (!HasOcrLicence!() || UnreadScanPages().Count > 0)
        {
            // Only the edit-text tool starts recognition. With any other tool the click goes on to
            // normal handling.
            if (Tool != Tool.EditText) return false;
            PrepareScanEditing(h.Index);
            return true;
        }

        // The shortest line containing the point wins when recognized lines overlap.
        var line = ScanLinesOn(h.Index).Where(l => l.Bounds.Contains(v))
            .OrderBy(l => l.Bounds.Height).FirstOrDefault();
        // A miss only shows a status message, and the click is still consumed.
        if (line is null) Status?.Invoke(AppText.NoScanLineStatus());
        else EditLine(h, line);
        return true;
    }

    /// <summary>Recognises the text of every scan page not read yet, so its lines and pieces can be
    /// selected and edited. Without an OCR licence it only says so; <paramref name="asked"/> false
    /// keeps it quiet when there is nothing to do.</summary>
    public async void PrepareScanEditing(int page, bool asked = true)
    {
        if (ScanKeyOf(page) is null || _readingScan) return;
        if (HasOcrLicence?.Invoke() != true) { if (asked) Status?.Invoke(ScanLockedNote); return; }
        var pages = UnreadScanPages();
        if (pages.Count > 0 && OcrProvider is not null && BusyRunner is not null)
        {
            var choice = await OcrProvider(pages.Count);
            if (choice.Engine is null) { Status?.Invoke(choice.Unavailable); return; }
            _readingScan = true;
            try
            {
                // Each page is read and planned on the thread pool; its lines and graphic pieces are
                // kept under the page's scan key.
                await BusyRunner("Reading the scanned text", true, async busy =>
                {
                    for (int i = 0; i < pages.Count && !busy.IsCancelled; i++)
                    {
                        busy.Report("Reading the scanned text", i, pages.Count);
                        int p = pages[i];
                        var plan = await Task.Run(() => OcrService.PlanPage(Doc, p,
                            OcrService.RecognizePage(Doc, p, choice.Engine, choice.Language, skipIfText: false).Words));
                        if (ScanKeyOf(p) is { } key) { _scanLines[key] = plan.Lines; _scanDrawings[key] = plan.Graphics; }
                    }
                });
            }
            catch (Exception ex) { Status?.Invoke("The scanned text could not be read: " + ex.Message); }
            finally { _readingScan = false; }
            _markVersion++;
            UpdateVisible();
        }
        if (UnreadScanPages().Count == 0 && (asked || pages.Count > 0))
            Status?.Invoke(Tool == Tool.Select ? ScanPiecesNote : ScanReadyNote);
    }

    /// <summary>Moves or resizes the selected scan piece: it is cut out of the scan into a picture of
    /// its own, which is then placed at <paramref name="target"/> and selected as an object.</summary>
    bool MoveScanPiece(RectD target, string? coalesce = null)
    {
        if (_piece is not { } piece || _selHost is null) return false;
        int page = _selHost.Index, index = -1;
        if (!Mutate(() => index = Doc.SetObjectBounds(page, Doc.LiftScanPiece(page, piece), target), page, false, coalesce))
            return false;
        _piece = null;
        _sel = Doc.GetObject(page, index);
        _selRect = _selOrig = _sel.Bounds;
        return true;
    }

    /// <summary>Covers the selected scan piece with paper colour; false when no piece is selected.</summary>
    bool DeleteScanPiece()
    {
        if (_piece is not { } piece || _selHost is null) return false;
        int page = _selHost.Index;
        ClearSelection();
        Mutate(() => Doc.EraseScanPiece(page, piece), page);
        return true;
    }

    /// <summary>
    /// These brushes all use shared palette colours at fixed opacities. Being static, each is
    /// created once for all views.
    /// </summary>
    static readonly IBrush s_selectionBrush = new SolidColorBrush(Color.Parse(WindowsPdf.App.Theme.Palette.Accent), 0.32);
    static readonly IBrush s_editableFill = new SolidColorBrush(Color.Parse(WindowsPdf.App.Theme.Palette.Accent), 0.1);
    static readonly IBrush s_editableStroke = new SolidColorBrush(Color.Parse(WindowsPdf.App.Theme.Palette.Accent), 0.55);
    static readonly IBrush s_fieldFill = new SolidColorBrush(Color.Parse(WindowsPdf.App.Theme.Palette.Accent), 0.14);
    static readonly IBrush s_redactFill = new SolidColorBrush(Colors.Black, 0.45);
    static readonly IBrush s_measure = new SolidColorBrush(Color.Parse(WindowsPdf.App.Theme.Palette.Measure), 1);
    static readonly IBrush s_measureFill = new SolidColorBrush(Color.Parse(WindowsPdf.App.Theme.Palette.Measure), 0.12);
    static readonly IBrush s_grid = new SolidColorBrush(Color.Parse(WindowsPdf.App.Theme.Palette.Accent), 0.22);
    static readonly IBrush s_rulerBack = new SolidColorBrush(Color.Parse(WindowsPdf.App.Theme.Palette.RulerBack), 0.88);

    /// <summary>One page in the stack: its rendered image and the canvases layered over it.</summary>
    sealed class PageHost
    {
        /// <summary>
        /// Index is the page's position in _hosts and is the value passed to ScanKeyOf.
        /// </summary>
        public int Index;
        public SizeD Size;
        public required Border Frame;
        public required Image Image;
        public required Canvas HitLayer;
        public required Canvas MarkLayer;
        public required Canvas Overlay;
        public double RenderedZoom;
        public bool Rendering;
        public int MarkStamp = -1;
        public bool Dirty = true;
        public int HitStamp = -1;
    }
}
