/*
 * Adds link handling and on-page measuring to the page overlays of DocumentView. All link lookups
 * go through LinksOn, which caches one list per page against Revision. LinkAt picks a single link
 * from that list, and HoverLinks, ReleaseOnLink and ShowPageMenu turn it into a tip, a followed
 * link, or menu items that raise LinkCommandRequested, LinkActivated or Status. Measuring runs
 * from MeasurePressed, MeasureMoved and MeasureReleased through FinishMeasurement into
 * _measurements. _measuring holds the measurement in progress and _measureEnd holds its moving
 * end. Every change to the marks goes through RedrawMarks, and DrawMeasuring and DrawRuler draw
 * them into each page's MarkLayer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using WindowsPdf.Core;

namespace WindowsPdf.App;

internal sealed partial class DocumentView
{
    /// <summary>A command chosen from the menu of a link on a page.</summary>
    public event Action<int, PageLink, LinkCommand>? LinkCommandRequested;

    public event Action? CopyRequested;

    // The links on a page, kept until the document changes.
    public IReadOnlyList<PageLink> LinksOn(int page)
    {
        // An out-of-range page gets an empty list that is not cached, so Doc is never asked about
        // a page index that does not exist.
        if (page < 0 || page >= _hosts.Count) return [];

        // A cached entry counts only if it was stored under the current Revision; an older entry
        // is overwritten below.
        if (_links.TryGetValue(page, out var cached) && cached.Item1 == Revision)
            return cached.Item2;

        List<PageLink> links;
        // When loading fails with PdfException, the empty list is cached for this revision too, so
        // the failing call is not repeated on every pointer move.
        try
        {
            links = Doc.GetPageLinks(page);
        }
        catch (PdfException)
        {
            links = [];
        }

        _links[page] = (Revision, links);
        return links;
    }

    // The link under a page point. Explicit links are tried ahead of the ones inferred
    // from text, and of those the one on top first.
    public PageLink? LinkAt(int page, PointD point)
    {
        // OrderBy on FromText puts false before true. So if explicit links with annotation indices
        // 2 and 5 and one inferred link all contain the point, the link with index 5 wins. With no
        // match the result is null.
        return LinksOn(page)
            .Where(l => l.Bounds.Contains(point))
            .OrderBy(l => l.FromText)
            .ThenByDescending(l => l.AnnotationIndex)
            .FirstOrDefault();
    }

    /// <summary>
    /// A web address wins; otherwise a target page is shown one-based, so TargetPage 0 reads as
    /// page 1. A link with neither gets the same message FollowPageLink reports.
    /// </summary>
    private static string LinkTip(PageLink link) => link.Uri
        ?? (link.TargetPage >= 0 ? Loc.T(qt.afi.BE() + (link.TargetPage + 1)) : Loc.T(qt.afi.Bd()));

    // The pointer rests on a link: show its destination as a tip and switch to the
    // pointing hand.
    private void HoverLinks(PageHost h, PointD at)
    {
        // With another tool, or while panning or selecting, the result is forced to null, so
        // starting a drag hides any open tip.
        PageLink? to = Tool == Tool.Hand && !_panning && !_selecting ? LinkAt(h.Index, at) : null;
        // Moving within the same link changes nothing, so the tip and cursor are not reset on
        // every pointer move.
        if (Equals(to, _hoverLink)) return;

        _hoverLink = to;
        if (to is null)
        {
            ToolTip.SetIsOpen(h.Overlay, false);
            ToolTip.SetTip(h.Overlay, null);
            // The cursor goes back to the arrow only under the Hand tool, so the cursor of
            // another tool is left alone.
            if (Tool == Tool.Hand) h.Overlay.Cursor = new Cursor(StandardCursorType.Arrow);
            return;
        }

        h.Overlay.Cursor = new Cursor(StandardCursorType.Hand);
        ToolTip.SetTip(h.Overlay, LinkTip(to));
        ToolTip.SetPlacement(h.Overlay, PlacementMode.Pointer);
    }

    // Go to whatever a link points at: another page of this document, or a web address
    // handed on. A link that leads nowhere says so instead of doing nothing.
    private void FollowPageLink(PageLink link)
    {
        // An address takes precedence over a target page when a link has both.
        if (link.Uri is not null)
        {
            LinkClicked?.Invoke(link.Uri);
        }
        else if (link.TargetPage >= 0)
        {
            GoToPage(link.TargetPage, 0);
            // The page number in the status is one-based, matching the tip.
            Status?.Invoke(qt.afi.Be() + (link.TargetPage + 1) + qt.afi.X());
        }
        else
        {
            Status?.Invoke(qt.afi.Bd());
        }
    }

    // The release that ends a click on a link, provided the pointer has not been dragged: a
    // drag is a selection, not a request to leave the document.
    private void ReleaseOnLink(PageHost h, PointerReleasedEventArgs e)
    {
        PageLink? pressed = _pressedLink;
        // Cleared before any test, so every release consumes the press whether or not the link is
        // followed.
        _pressedLink = null;
        if (pressed is null)
            return;

        Point moved = e.GetPosition(h.Overlay) - _pressedLinkAt;
        // The tolerance is 4 overlay pixels on each axis, and the release must land on the same
        // link. A press at (100,100) released at (103,98) follows; released at (106,100) it does
        // not.
        if (Math.Abs(moved.X) <= 4 && Math.Abs(moved.Y) <= 4 && LinkAt(h.Index, ToView(h, e, true)) == pressed)
            FollowPageLink(pressed);
    }

    // The menu for a point on the document: the selection, the link or the text under it,
    // and the picture under it.
    private bool ShowPageMenu(PageHost h, PointD at)
    {
        // Only one such menu is open at a time; the previous one is closed before a new one is
        // built.
        _linkMenu?.Close();

        var menu = new ContextMenu();
        int page = h.Index;
        // A snapshot of the selection, so the menu reflects the selection at the moment of the
        // click.
        TextSelection? selected = _textSel;

        // A right-click inside the selection keeps it; elsewhere the menu speaks of the
        // point that was clicked.
        if (selected is not null && _selPage == page && selected.Rects.Any(r => r.Contains(at)))
        {
            // A link over the selected words is asked for the way the Link tool asks for one.
            if (_canEdit()) Add(qt.afi.BF(), () => LinkSelection());
            Add(qt.afi.Bf(), () => CopyRequested?.Invoke());
        }
        else
        {
            if (LinkAt(page, at) is { } link)
            {
                // The follow item's label depends on whether the link is a web address or a page
                // jump; only web addresses get the item that shows the address in the status.
                Add(link.Uri is not null ? qt.afi.Bg() : qt.afi.BG(), () => Follow(link));
                if (link.Uri is not null) Add(qt.afi.BH(), () => Status?.Invoke(qt.afi.fh() + link.Uri));
                if (_canEdit())
                {
                    // An inferred link can only be kept as a real one. An explicit link can be
                    // removed, and can be edited only when it has an address.
                    if (link.FromText) Add(qt.afi.Bh(), () => LinkCommandRequested?.Invoke(page, link, LinkCommand.Keep));
                    else
                    {
                        if (link.Uri is not null) Add(qt.afi.BI(), () => LinkCommandRequested?.Invoke(page, link, LinkCommand.Edit));
                        Add(qt.afi.Bi(), () => LinkCommandRequested?.Invoke(page, link, LinkCommand.Remove));
                    }
                }
            }
            else if (_canEdit() && LinkTargetAt(page, at) is { } target)
            {
                // With no link under the point, a link can be offered over the object there.
                Add(qt.afi.BJ(), () => RequestLink(page, [target]));
            }
        }

        // A picture under the point, when the document allows copying.
        if (Doc.Permissions.AllowCopying && Doc.HitTest(page, at, false) is { Kind: PdfObjectKind.Image } hit
            && Doc.GetPicture(page, hit.Index) is { } image)
        {
            Add(qt.afi.Bj(), () => PictureRequested?.Invoke(image, false));
            Add(qt.afi.BK(), () => PictureRequested?.Invoke(image, true));
        }

        // When nothing applies, no menu opens and false is returned, so the caller can treat the
        // click otherwise.
        if (menu.Items.Count == 0)
            return false;

        _linkMenu = menu;
        menu.Open(h.Overlay);
        return true;

        // Captures menu, so items land in the menu being built; each header is passed through
        // Loc.T.
        void Add(string text, Action what)
        {
            var item = new MenuItem { Header = Loc.T(text) };
            item.Click += (_, _) => what();
            menu.Items.Add(item);
        }
    }

    // The area a new link would be made from: the object under the point, unless it
    // covers most of the page.
    private RectD? LinkTargetAt(int page, PointD at)
    {
        var hit = Doc.HitTest(page, at, false);
        // Negative page indices are not checked here; only indices past the last host are refused.
        if (hit is null || page >= _hosts.Count) return null;

        var page_size = _hosts[page].Size;
        // On a 600 by 800 page the limit is 480000 × 0.6 = 288000. A 200 by 100 object (20000) is
        // offered, while a 500 by 600 object (300000) gives null.
        return hit.Bounds.Width * hit.Bounds.Height > page_size.Width * page_size.Height * 0.6
            ? null : hit.Bounds;
    }

    private void RequestLink(int page, IReadOnlyList<RectD> areas, string? text = null)
    {
        // Without edit rights, only LockedMessage is shown and no link is requested.
        if (!_canEdit()) { Status?.Invoke(LockedMessage); return; }

        // The address the link gets: a web address in the selected text, otherwise that of a
        // link already there.
        string? address = text is null ? null : WebAddresses.Find(text).Select(a => a.Uri).FirstOrDefault();
        address ??= LinksOn(page).FirstOrDefault(l => l.Uri is not null && areas.Contains(l.Bounds))?.Uri;
        // The areas are copied into a new collection before being handed on.
        LinkRequested?.Invoke(page, [.. areas], address);
    }

    // Asks for a link over the selected words.
    public bool LinkSelection()
    {
        // False means nothing was requested: no selection, a selection with no rectangles, no
        // selection page, or no edit rights.
        if (_textSel is not { } sel || sel.Rects is not { Count: > 0 } || _selPage < 0 || !_canEdit())
            return false;

        RequestLink(_selPage, sel.Rects, sel.Text);
        return true;
    }

    internal ContextMenu? LinkMenu => _linkMenu;

    // The tip as it would appear over the hovered link.
    internal string? HoverTip => _hoverLink is null ? null : LinkTip(_hoverLink);

    public void Follow(PageLink link) => FollowPageLink(link);

    public MeasureScale Scale
    {
        get => _scale;
        set { _scale = value; RedrawMarks(); }   // the reading of a finished mark changes too
    }

    public bool ShowRuler
    {
        get => _showRuler;
        set { _showRuler = value; RedrawMarks(); }
    }

    public bool ShowGrid
    {
        get => _showGrid;
        set { _showGrid = value; RedrawMarks(); }
    }

    // Points snap to the grid; off, they are taken exactly where they are clicked.
    public bool SnapToGrid { get; set; }

    public IReadOnlyList<Measurement> Measurements => _measurements;

    // The length of the last finished distance line, in points.
    public double? LastDistancePoints => _measurements.LastOrDefault(m => m.Kind == Tool.MeasureDistance)
        is { } last ? MeasureScale.Length(last.Points) : null;

    public static bool IsMeasureTool(Tool tool) =>
        tool is Tool.MeasureDistance or Tool.MeasurePerimeter or Tool.MeasureArea;

    public void ClearMeasurements()
    {
        _measurements.Clear();
        _measuring = null;
        RedrawMarks();
    }

    // A new state of the marks, redrawn even when the zoom is unchanged.
    private void RedrawMarks()
    {
        // Bumping the version marks the marks as stale before UpdateVisible runs.
        _markVersion++;
        UpdateVisible();
    }

    /// <summary>
    /// Rounds to the nearest multiple of GridStep, then clamps into the page. If GridStep were 10,
    /// (23, 817) on a 612 by 792 page would become (20, 792).
    /// </summary>
    private PointD Snapped(PageHost h, PointD v) => SnapToGrid
        ? new(Math.Clamp(Math.Round(v.X / GridStep) * GridStep, 0, h.Size.Width),
              Math.Clamp(Math.Round(v.Y / GridStep) * GridStep, 0, h.Size.Height))
        : v;

    // A click on the document: add the point to a measurement in progress, or start one.
    private void MeasurePressed(PageHost h, PointD v, int clicks)
    {
        // Snapping first means every stored point, including the first, already lies on the grid.
        v = Snapped(h, v);

        // A measurement belongs to the page it began on.
        if (_measuring is null || _measuring.Page != h.Index || _measuring.Kind != Tool)
        {
            _measuring = new Measurement(h.Index, Tool, [v]);
            _measureEnd = v;
            Status?.Invoke(Tool == Tool.MeasureDistance ? qt.afi.BL() : qt.afi.Bk());
        }
        else if (Tool == Tool.MeasureDistance)
        {
            _measuring.Points.Add(v);               // the line is just these two points
            FinishMeasurement();
        }
        else
        {
            // Against the jitter of a click.
            var last = _measuring.Points[^1];
            // 1.5 page units. The second press of a double-click lands almost where the first did,
            // so it finishes the shape without adding a duplicate corner.
            if (Apart(last, v) > 1.5)
                _measuring.Points.Add(v);
            if (clicks >= 2)
                FinishMeasurement();
        }
        RedrawMarks();
    }

    private static double Apart(PointD a, PointD b) => MeasureScale.Length([a, b]);

    // The pointer over the document: draw the distance being measured from its last point.
    private void MeasureMoved(PageHost h, PointD v)
    {
        // Moves over other pages leave the preview and status untouched.
        if (_measuring is null || _measuring.Page != h.Index) return;

        _measureEnd = Snapped(h, v);
        RedrawMarks();
        // The with expression builds a new point list, so _measuring keeps its own points and the
        // preview end is never stored.
        var preview = _measuring with { Points = [.. _measuring.Points, _measureEnd.Value] };
        Status?.Invoke(preview.Text(Scale));
    }

    // Dragging a distance extends it; releasing finishes it.
    private void MeasureReleased(PageHost h, PointD v)
    {
        // A press starts a distance. Releasing more than 4 page units away on the same page
        // supplies its second point; a shorter release leaves it waiting for a second click.
        if (_measuring?.Kind == Tool.MeasureDistance && _measuring.Points.Count == 1
            && _measuring.Page == h.Index && Apart(_measuring.Points[0], Snapped(h, v)) > 4)
        {
            _measuring.Points.Add(Snapped(h, v));
            FinishMeasurement();
            RedrawMarks();
        }
    }

    // Finishes the measurement in progress, whether it has its points or not; false when
    // nothing was being measured at all.
    public bool FinishMeasurement()
    {
        if (_measuring is not { } m) return false;
        // An area needs three corners; a distance or perimeter needs two points.
        int needed = m.Kind == Tool.MeasureArea ? 3 : 2;
        // Cleared before the count is checked, so a measurement with too few points is discarded
        // rather than left open, and true is still returned.
        _measuring = null;

        if (m.Points.Count < needed)
        {
            Status?.Invoke(m.Kind == Tool.MeasureArea ? qt.afi.BM() : qt.afi.Bl());
            RedrawMarks();
            return true;
        }
        _measurements.Add(m);
        RedrawMarks();
        // The finished reading is followed by a length formatted through the current scale.
        Status?.Invoke(m.Text(Scale) + qt.afi.Bm() + Scale.FormatLength(MeasureScale.PointsPer(qt.afi.BN())) + qt.afi.Bn());
        return true;
    }

    public bool CancelMeasurement()
    {
        // False when nothing was in progress, so the caller can give the key another meaning.
        if (_measuring is null) return false;
        _measuring = null;
        RedrawMarks();
        return true;
    }

    // The grid and the finished marks of one page, in the page's own units so they follow
    // the zoom the way the text does.
    private void DrawMeasuring(PageHost h)
    {
        // Page units times Zoom give overlay pixels, so a redraw at a new zoom places every mark
        // again.
        Point At(PointD p) => new(p.X * Zoom, p.Y * Zoom);
        void Line(Point a, Point p, IBrush stroke, double width) => h.MarkLayer.Children.Add(new Line
        { StartPoint = a, EndPoint = p, Stroke = stroke, StrokeThickness = width });

        if (_showGrid)
        {
            // Lines start one step in and stop before the edge, so none are drawn on the page
            // border.
            for (double x = GridStep; x < h.Size.Width; x += GridStep)
                Line(At(new PointD(x, 0)), At(new PointD(x, h.Size.Height)), s_grid, 1);
            for (double y = GridStep; y < h.Size.Height; y += GridStep)
                Line(At(new PointD(0, y)), At(new PointD(h.Size.Width, y)), s_grid, 1);
        }

        if (_showRuler) DrawRuler(h);

        // The measurement in progress is appended to the finished ones; OfType drops it when it is
        // null, and each is drawn on its own page only.
        foreach (var m in _measurements.Append(_measuring).OfType<Measurement>().Where(m => m.Page == h.Index))
        {
            // Only the measurement in progress gets the moving end appended, which gives its live
            // last segment.
            List<PointD> pts = ReferenceEquals(m, _measuring) && _measureEnd is { } end ? [.. m.Points, end] : m.Points;
            // A single point draws nothing, not even its dot, until a second point or a moving end
            // exists.
            if (pts.Count < 2) continue;

            // An area with only two points is drawn as a line, like the other kinds.
            if (m.Kind == Tool.MeasureArea && pts.Count > 2)
            {
                h.MarkLayer.Children.Add(new Avalonia.Controls.Shapes.Polygon
                {
                    Points = [.. pts.Select(At)], Fill = s_measureFill, Stroke = s_measure, StrokeThickness = 1.5
                });
            }
            else
                for (int i = 1; i < pts.Count; i++) Line(At(pts[i - 1]), At(pts[i]), s_measure, 1.5);

            foreach (var p in pts)
            {
                // 6 pixel dots, shifted by 3 so each is centred on its point.
                var dot = new Avalonia.Controls.Shapes.Ellipse { Width = 6, Height = 6, Fill = s_measure };
                Canvas.SetLeft(dot, p.X * Zoom - 3);
                Canvas.SetTop(dot, p.Y * Zoom - 3);
                h.MarkLayer.Children.Add(dot);
            }

            // An area is labelled at the average of its corners; a line at the middle of its last
            // segment. Points (0,0), (10,0), (10,20) put a distance or perimeter label at (10,10).
            var label = new PointD(m.Kind == Tool.MeasureArea
                ? pts.Average(p => p.X) : (pts[^2].X + pts[^1].X) / 2,
                m.Kind == Tool.MeasureArea ? pts.Average(p => p.Y) : (pts[^2].Y + pts[^1].Y) / 2);
            var tag = new Border
            {
                Background = Brushes.White, BorderBrush = s_measure, BorderThickness = new(1),
                CornerRadius = new(3), Padding = new(5, 1),
                Child = new TextBlock { Text = (m with { Points = pts }).Text(Scale), FontSize = 12, Foreground = Brushes.Black }
            };
            Canvas.SetLeft(tag, label.X * Zoom + 6);
            Canvas.SetTop(tag, label.Y * Zoom + 4);
            h.MarkLayer.Children.Add(tag);
        }
    }

    // The two bands along the top and left edges, with the distance from the corner
    // marked along each.
    private void DrawRuler(PageHost h)
    {
        void Band(double width, double height) => h.MarkLayer.Children.Add(new Rectangle
        { Width = width, Height = height, Fill = s_rulerBack });
        void Mark(Point a, Point p) => h.MarkLayer.Children.Add(new Line
        { StartPoint = a, EndPoint = p, Stroke = Brushes.DimGray, StrokeThickness = 1 });
        void Number(double value, double x, double y)
        {
            var text = new TextBlock { Text = value.ToString(qt.afi.BS()), FontSize = 9, Foreground = Brushes.Black };
            Canvas.SetLeft(text, x);
            Canvas.SetTop(text, y);
            h.MarkLayer.Children.Add(text);
        }

        // A numbered mark at a round step at least 60 pixels apart, with four shorter
        // marks between.
        double pointsPerPixel = Scale.UnitsPerPoint / Zoom;
        double minimum = pointsPerPixel * 60;
        double exponent = Math.Pow(10, Math.Floor(Math.Log10(minimum)));
        double ratio = minimum / exponent;
        double step = exponent * (ratio < 1.5 ? 1 : ratio < 3.5 ? 2 : ratio < 7.5 ? 5 : 10);
        double pixelsPerMark = step / pointsPerPixel;

        double width = h.Size.Width * Zoom, height = h.Size.Height * Zoom;
        // 16 pixel bands along the top and left; the marks sit against their inner edge.
        Band(width, 16);
        Band(16, height);
        // Marks are drawn every fifth of pixelsPerMark. Every fifth one is 8 pixels long and
        // numbered, except at the corner; the others are 3 pixels.
        for (int i = 0; i * pixelsPerMark / 5 <= width; i++)
        {
            double x = i * pixelsPerMark / 5;
            Mark(new Point(x, 16 - (i % 5 == 0 ? 8 : 3)), new Point(x, 16));
            if (i % 5 == 0 && i > 0)
                Number(i / 5 * step, x + 2, 0);
        }
        for (int i = 0; i * pixelsPerMark / 5 <= height; i++)
        {
            double y = i * pixelsPerMark / 5;
            Mark(new Point(16 - (i % 5 == 0 ? 8 : 3), y), new Point(16, y));
            if (i % 5 == 0 && i > 0)
                Number(i / 5 * step, 1, y + 1);
        }
    }

    public Func<bool>? HasOcrLicence { get; set; }

    public Func<int, Task<OcrChoice>>? OcrProvider { get; set; }

    public Func<string, bool, Func<BusyContext, Task>, Task<bool>>? BusyRunner { get; set; }
}
