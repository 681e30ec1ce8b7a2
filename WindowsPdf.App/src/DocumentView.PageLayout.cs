/*
 * Lays each page out as a white frame in a centred vertical stack inside a scroll viewer, and
 * keeps bitmaps only for pages within 400 pixels of the viewport. Every scroll change runs
 * UpdateVisible, which renders nearby pages on a background task, redraws their hit and mark
 * layers, frees the bitmaps of distant pages and makes the page with the largest visible overlap
 * the current page. Zoom changes resize the frames and bump version counters that make the hit and
 * mark layers redraw at the new scale. Each render is tied to a generation number, so a bitmap
 * that finishes after BuildPages has run again is not shown. Pointer input on each page's top
 * overlay canvas goes to the press, move and release handlers, and that overlay's cursor follows
 * the active tool.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using WindowsPdf.Core;
using Path = System.IO.Path;

namespace WindowsPdf.App;

internal sealed partial class DocumentView : UserControl
{
    public event Action<string> LinkClicked;
    public event Action<PdfComment> CommentClicked;

    private readonly List<PageHost> _hosts = new();
    private bool _showComments = true;
    private int _selMark = -1;

    // ---- editing state ----
    private readonly List<byte[]> _undo = new();
    private readonly List<byte[]> _redo = new();
    private List<PointD> _points = new();
    private int _selPage = -1;

    private readonly List<(int Page, RectD Area)> _redactions = new();

    // ---- search highlighting ----
    private List<SearchHit> _hits = new();
    private int _activeHit = -1;
    public double Zoom { get; private set; } = 1.0;
    private string StampColor = Ui.Accent;

    private readonly List<Border> _elHandles = new();
    private readonly Dictionary<int, (int Gen, List<PageLink> Links)> _links = new();

    private readonly List<Measurement> _measurements = new();
    private MeasureScale _scale = MeasureScale.Paper;

    private readonly Dictionary<string, List<ScanLine>> _scanLines = new();
    private readonly Dictionary<string, List<RectD>> _scanDrawings = new();
    private readonly Dictionary<int, (int Rev, string Key, List<RectD> Lines)> _scanPieces = new();

    private readonly Dictionary<int, (int Rev, string? Key)> _scanKeys = new();
    private readonly Dictionary<int, (int Rev, string Key, List<ScanLine> Free)> _scanFree = new();

    private Func<bool> _panDisabled = () => true;

    public DocumentView(PdfDocument doc, ToolSettings settings, Func<bool> canEdit)
    {
        Doc = doc;
        _settings = settings;
        _licenceAllows = canEdit;
        FlowDirection = FlowDirection.LeftToRight;
        // Editing needs both the licence check and the document's own permission, and both are
        // asked again on every call rather than fixed here.
        _canEdit = () => _licenceAllows() && Doc.Permissions.AllowChanges;
        Focusable = true;
        FocusAdorner = null;   // the page must not draw an outline around itself when it takes focus
        _stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8) };
        _scroll = new ScrollViewer { Content = _stack, Background = Ui.Canvas,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
        Content = _scroll;
        _scroll.ScrollChanged += (_, _) => UpdateVisible();
        // Tunnel routing lets this control see Ctrl+wheel before the inner scroll viewer does;
        // OnWheel marks the event handled, so the page zooms instead of scrolling.
        AddHandler(PointerWheelChangedEvent, OnWheel, RoutingStrategies.Tunnel, false);
        BuildPages();
    }

    private void BuildPages()
    {
        // Render compares against this counter, so a page render still running from before the
        // rebuild is not shown.
        _generation++;
        _stack.Children.Clear();
        _hosts.Clear();
        for (int i = 0; i < Doc.PageCount; i++)
        {
            var size = Doc.GetPageSize(i);
            var img = new Image { Stretch = Stretch.Fill };
            var hit = new Canvas { IsHitTestVisible = false };
            // The image, mark and hit layers ignore hit testing, so pointer input reaches the
            // overlay, which is the last and topmost child of the frame's panel.
            var marks = new Canvas { IsHitTestVisible = false };
            var over = new Canvas { Background = Brushes.Transparent, ClipToBounds = true };   // drag handles work on this layer; ClipToBounds stops a drag past the edge from drawing off the page
            var frame = new Border
            {
                Background = Brushes.White, Margin = new Thickness(20, 8),
                Width = size.Width * Zoom, Height = size.Height * Zoom,
                BoxShadow = BoxShadows.Parse(Ui.IsDark ? "0 2 10 0 #00000070" : "0 2 8 0 #00000020"),
                Child = new Panel { Children = { img, marks, hit, over } },
            };
            var host = new PageHost { Index = i, Size = size, Frame = frame, Image = img, HitLayer = hit, MarkLayer = marks, Overlay = over };
            // host is declared inside the loop, so each lambda captures its own page.
            over.PointerPressed += (_, e) => OnPressed(host, e);
            over.PointerMoved += (_, e) => OnMoved(host, e);
            over.PointerReleased += (_, e) => OnReleased(host, e);
            _hosts.Add(host);
            _stack.Children.Add(frame);
        }
        ApplyCursor();
        // Frames have no bounds until layout has run, and UpdateVisible skips zero-height frames,
        // so the first pass is posted to run after layout.
        Dispatcher.UIThread.Post(UpdateVisible, DispatcherPriority.Background);
    }

    private void UpdateVisible()
    {
        double viewH = _scroll.Viewport.Height;
        if (viewH <= 0 || _hosts.Count == 0) return;
        double top = _scroll.Offset.Y, bottom = top + viewH;
        int current = CurrentPage;
        double bestOverlap = 0;
        foreach (var h in _hosts)
        {
            var b = h.Frame.Bounds;
            if (b.Height <= 0) continue;
            // For example, with the view at 0..800, a frame spanning 1150..1950 counts as near
            // because 1150 < 1200.
            bool near = b.Bottom > top - 400 && b.Top < bottom + 400;
            if (near)
            {
                Render(h);
                DrawHits(h);
                DrawMarks(h);
            }
            else if (h.Image.Source != null)
            {
                // Drop off-screen pages so long documents stay within memory.
                var old = h.Image.Source as IDisposable;
                h.Image.Source = null;
                // Dirty makes Render draw the page again when it comes back into range.
                h.Dirty = true;
                old?.Dispose();
            }
            // For example, with the view at 1000..1800, a frame at 900..1700 overlaps by 700 and
            // the next frame at 1716..2516 overlaps by 84, so the first becomes current. Pages
            // outside the view give a negative overlap, so the current page is left unchanged when
            // nothing overlaps.
            double overlapPx = Math.Min(b.Bottom, bottom) - Math.Max(b.Top, top);
            if (overlapPx > bestOverlap)
            {
                bestOverlap = overlapPx;
                current = h.Index;
            }
        }
        if (current != CurrentPage)
        {
            CurrentPage = current;
            CurrentPageChanged?.Invoke();
        }
    }

#if UNBUILT // first-commit code left out of the build (README); the part after #else runs
    private async void Render(PageHost h)
    {
        // A dirty page also drops its cached raster.
        if (h.Dirty) h.Rendered = null;
        if (!h.Dirty && h.Image.Source != null) return;
        // Dirty is cleared before the await, while Source stays null until the render finishes. A
        // second call in that window starts another render, and the Source check below keeps only
        // the first result to arrive.
        h.Dirty = false;
        int gen = _generation;
        var prev = h.Image.Source;
        // Rasterising runs off the UI thread, and the code after the await updates the controls.
        var bmp = await Task.Run(() => Doc.RenderPage(h.Index, Zoom, _settings.RenderAnnotations, _settings.UseAntiAliasing, _settings.LcdTextRendering));
        // A changed generation means the pages were rebuilt, and a changed Source means another
        // render has already filled this page.
        if (gen != _generation || h.Image.Source != prev) return;
        h.Rendered = bmp;
        // Bitmap interpolation is used only when anti-aliasing is also on.
        h.Image.Source = new Bitmap(bmp.ToAvaloniaFormatAt(bmp.Width, bmp.Height, _settings.UseAntiAliasing && _settings.ImageInterpolation));
        (prev as IDisposable)?.Dispose();
        DrawMarks(h);
    }

#endif
    private void Invalidate(int page)
    {
        // A page number that is out of range, such as -1, marks every page dirty.
        if (page >= 0 && page < _hosts.Count) _hosts[page].Dirty = true;
        else foreach (var host in _hosts) host.Dirty = true;
        _markVersion++;
        UpdateVisible();
    }

    public void Relayout()
    {
        CancelEditor();
        ClearSelection();
        var offset = _scroll.Offset;
        BuildPages();
        // The new frames have no bounds until layout has run, so the saved offset is restored
        // afterwards.
        Dispatcher.UIThread.Post(() => _scroll.Offset = offset, DispatcherPriority.Background);
    }

    public void SetZoom(double zoom)
    {
        // Zoom is clamped to 0.1–4.0, and a change smaller than 0.0001 does nothing.
        zoom = Math.Clamp(zoom, 0.1, 4.0);
        if (Math.Abs(zoom - Zoom) < 0.0001) return;
        CancelEditor();
        // The scroll position is kept as a fraction of the extent. For example, an offset of 3000
        // in an extent of 12000 is 0.25, and after the zoom doubles the extent to 24000 it is
        // restored as 6000.
        double ratio = _scroll.Extent.Height > 0 ? _scroll.Offset.Y / _scroll.Extent.Height : 0;
        Zoom = zoom;
        foreach (var h in _hosts)
        {
            h.Frame.Width = h.Size.Width * zoom;
            h.Frame.Height = h.Size.Height * zoom;
        }
        UpdateAdorner();
        UpdateElementAdorner();
        UpdateAnnotationAdorner();
        // DrawHits and the mark drawing skip pages whose stamp matches, so both versions must
        // change for the overlays to redraw at the new scale.
        _hitVersion++;
        _markVersion++;
        ZoomChanged?.Invoke();
        Dispatcher.UIThread.Post(() => _scroll.Offset = new Vector(_scroll.Offset.X, ratio * _scroll.Extent.Height), DispatcherPriority.Background);
    }

    /// <summary>
    /// Each step multiplies or divides by 1.2 (1.0 → 1.2 → 1.44), and SetZoom clamps the result.
    /// </summary>
    public void ZoomIn() => SetZoom(Zoom * 1.2);
    public void ZoomOut() => SetZoom(Zoom / 1.2);

    public void FitWidth()
    {
        if (_hosts.Count == 0 || _scroll.Viewport.Width <= 0) return;
        double w = _hosts[Math.Clamp(CurrentPage, 0, _hosts.Count - 1)].Size.Width;
        // The current page's width is used because pages can differ in size. For example, a
        // 1000-pixel viewport and a 612-wide page give 940 / 612 ≈ 1.54.
        SetZoom((_scroll.Viewport.Width - 60) / w);
    }

    public void FitPage()
    {
        if (_hosts.Count == 0 || _scroll.Viewport.Width <= 0) return;
        var s = _hosts[Math.Clamp(CurrentPage, 0, _hosts.Count - 1)].Size;
        // The smaller ratio is used so the whole page fits. For example, a 1000×700 viewport and a
        // 612×792 page give min(1.54, 676 / 792 ≈ 0.85) = 0.85.
        SetZoom(Math.Min((_scroll.Viewport.Width - 60) / s.Width, (_scroll.Viewport.Height - 24) / s.Height));
        GoToPage(CurrentPage);
    }

    /// <summary>
    /// viewY is in page units and is scaled by Zoom. The scroll is posted so it uses frame bounds
    /// after any pending resize.
    /// </summary>
    public void GoToPage(int index, double viewY = 0)
    {
        if (_hosts.Count == 0) return;
        index = Math.Clamp(index, 0, _hosts.Count - 1);
        Dispatcher.UIThread.Post(() =>
        {
            var b = _hosts[index].Frame.Bounds;
            _scroll.Offset = new Vector(_scroll.Offset.X, Math.Max(0, b.Top + viewY * Zoom));
        }, DispatcherPriority.Background);
    }

    private void OnWheel(object sender, PointerWheelEventArgs e)
    {
        // Without Ctrl or Meta the wheel event is left alone, so it scrolls normally.
        if ((e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) == 0) return;
        if (e.Delta.Y > 0) ZoomIn();
        else if (e.Delta.Y < 0) ZoomOut();
        e.Handled = true;
    }

    public void SetHits(List<SearchHit> hits, int active)
    {
        _hits = hits;
        _activeHit = active;
        _hitVersion++;
        UpdateVisible();
        // An active index outside the list highlights matches without jumping. A valid active hit
        // must have at least one rectangle, and the view lands 120 page units above it so the
        // match is not at the top edge.
        if (active >= 0 && active < hits.Count)
            GoToPage(hits[active].Page, Math.Max(0, hits[active].Rects[0].Y - 120));
    }

    private void DrawHits(PageHost h)
    {
        // The layer is rebuilt only once per hit version.
        if (h.HitStamp == _hitVersion) return;
        h.HitStamp = _hitVersion;
        h.HitLayer.Children.Clear();
        for (int i = 0; i < _hits.Count; i++)
        {
            if (_hits[i].Page != h.Index) continue;
            // The active match gets its own colour at a slightly higher opacity than the other
            // matches.
            IBrush b = i == _activeHit ? new SolidColorBrush(Color.Parse(Ui.ActiveHit), 0.45)
                                       : new SolidColorBrush(Color.Parse(Ui.HitHighlight), 0.40);
            foreach (var r in _hits[i].Rects)
            {
                // Hit rectangles are in page units and are scaled by Zoom into overlay pixels.
                var s = new Rectangle { Width = r.Width * Zoom, Height = r.Height * Zoom, Fill = b };
                Canvas.SetLeft(s, r.X * Zoom); Canvas.SetTop(s, r.Y * Zoom);
                h.HitLayer.Children.Add(s);
            }
        }
    }

    public void SetTool(Tool tool)
    {
        // A pending edit is committed before anything else, so switching tools does not lose it.
        CommitEditor();
        CloseChoiceEditor();
        if (tool != Tool.Select) ClearSelection();
        if (tool != Tool.Hand) ClearTextSelection();
        if (tool != Tool.EditField) ForgetSelectedField();
        CloseChoiceEditor();
        // A measurement is finished only when the tool actually changes.
        if (tool != Tool) FinishMeasurement();
        Tool = tool;
        ApplyCursor();
        _markVersion++;
        UpdateVisible();
        // On entering EditText on a page with no scan key, the document is asked why its text
        // cannot be edited, and the reason, if any, is raised through TextEditingSkipped.
        if (tool == Tool.EditText && _hosts.Count > 0 && ScanKeyOf(Math.Clamp(CurrentPage, 0, _hosts.Count - 1)) == null)
        {
            string why = Doc.WhyTextIsNotEditable(Math.Clamp(CurrentPage, 0, _hosts.Count - 1));
            if (why != null) Status?.Invoke(why);
        }
    }

    private void ApplyCursor()
    {
        var cursor = new Cursor(Tool switch
        {
            Tool.Hand => StandardCursorType.Arrow,
            Tool.Select => StandardCursorType.Arrow,
            Tool.AddText or Tool.EditText or Tool.Highlight or Tool.Underline or Tool.Strikeout
                => StandardCursorType.Ibeam,
            Tool.FillForm or Tool.EditField or Tool.NewTextField or Tool.NewDateField or Tool.NewCheckBox
                or Tool.NewRadio or Tool.NewDropDown or Tool.NewListBox or Tool.NewSignatureBox
                => StandardCursorType.Hand,
            _ => StandardCursorType.Cross,
        });
        // The cursor is set on each overlay because that is the topmost layer under the pointer.
        foreach (var h in _hosts) h.Overlay.Cursor = cursor;
    }

    private PointD ToView(PageHost h, PointerEventArgs e, bool clamp = true)
    {
        var p = e.GetPosition(h.Overlay);
        // Overlay pixels become page units by dividing by Zoom. For example, at zoom 2 a pointer
        // at (1300, 500) gives (650, 250), which is clamped to x = 612 on a 612-wide page.
        double x = p.X / Zoom, y = p.Y / Zoom;
        if (clamp) { x = Math.Clamp(x, 0, h.Size.Width); y = Math.Clamp(y, 0, h.Size.Height); }
        return new PointD(x, y);
    }

    private IBrush PenBrush(ElementKind kind)
    {
        var s = _settings.DefaultFor(kind);
        return Ui.Brush(s.Color, s.Opacity);
    }
    /// <summary>
    /// Stroke width is scaled to screen pixels and kept at least 1. For example, width 0.5 at zoom
    /// 1.5 gives 0.75, which becomes 1.
    /// </summary>
    private double PenWidth(ElementKind kind) => Math.Max(1, _settings.DefaultFor(kind).StrokeWidth * Zoom);
}
