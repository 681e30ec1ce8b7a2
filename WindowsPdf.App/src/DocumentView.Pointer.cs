/*
 * Routes pointer press, move and release on a page overlay to the active tool. OnPressed decides
 * what a press starts: a page menu, following a link, text selection, panning, grabbing an
 * element, or a preview shape stored in _preview. OnMoved updates whatever was started, keyed on
 * the shared flags _panning, _selecting and _dragging and on _dragHost. OnReleased clears those
 * flags, removes the preview and turns the dragged rectangle or stroke into a document change.
 * Text markup can also be applied later to the saved text selection through
 * ApplyMarkupToSelection, which uses the same ApplyTextMarkup path as a drag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using WindowsPdf.Core;

namespace WindowsPdf.App;

sealed partial class DocumentView : UserControl
{
    /// <summary>
    /// Runs once per press. It ends early at the first case that applies, so the order of the
    /// checks sets which action wins.
    /// </summary>
    void OnPressed(PageHost h, PointerPressedEventArgs e)
    {
        // Cleared on every press, so a link stored by an earlier press is never carried into this
        // one.
        _pressedLink = null;
        var pr = e.GetCurrentPoint(h.Overlay).Properties;
        // With no tool, Select or Link, a right click commits any open editor and shows the page
        // menu. The event is marked handled only when the menu was actually shown.
        if (pr.IsRightButtonPressed && Tool is Tool.Hand or Tool.Select or Tool.Link)
        {
            if (_editor != null) CommitEditor();
            if (ShowPageMenu(h, ToView(h, e))) e.Handled = true;
            return;
        }
        pr = e.GetCurrentPoint(h.Overlay).Properties;
        if (!pr.IsLeftButtonPressed)
            return;
        // A left press while an editor is open only commits it, so the same click cannot also
        // place or select something.
        if (_editor != null)
        {
            CommitEditor();
            Focus();
            return;
        }
        Focus();
        _lastEdited = null;
        if (Tool != Tool.Hand && _textSel != null)
            ClearTextSelection();
        if (Tool == Tool.Hand)
        {
            var v = ToView(h, e);
            // Only a single click opens a Note or FreeText comment through CommentClicked, so a double click
            // goes on to the text and edit checks below.
            if (e.ClickCount == 1)
            {
                var c = Doc.CommentAt(h.Index, v);
                if (c is { Kind: CommentKind.Note or CommentKind.FreeText })
                {
                    CommentClicked?.Invoke(c);
                    return;
                }
            }
            var link = e.ClickCount == 1 ? LinkAt(h.Index, v) : null;
            // A link that does not come from page text is followed at once. A text link is stored
            // with its press position in _pressedLink and _pressedLinkAt, and OnReleased passes it
            // to ReleaseOnLink.
            if (link?.FromText == false)
            {
                FollowPageLink(link);
                return;
            }
            _pressedLink = link;
            _pressedLinkAt = e.GetPosition(h.Overlay);

            bool onText = Doc.IsTextAt(h.Index, v);
            // A double click on text starts editing when editing is allowed. A single click on
            // text starts a selection drag anchored at _dragStart. A press anywhere else starts
            // panning from the current scroll offset.
            if (e.ClickCount >= 2 && onText && _canEdit())
            {
                ClearTextSelection();
                BeginEditExisting(h, v);
            }
            else if (onText)
            {
                ClearTextSelection();
                _selecting = true;
                _dragHost = h;
                _dragStart = v;
            }
            else
            {
                ClearTextSelection();
                _panning = true;
                _panStart = e.GetPosition(this);
                _panOffset = _scroll.Offset;
            }
            return;
        }

        if (IsMeasureTool(Tool))
        {
            _dragHost = h;
            _dragging = true;
            MeasurePressed(h, ToView(h, e), e.ClickCount);
            return;
        }
        if (Tool == Tool.Snapshot)
        {
            _dragHost = h;
            _dragStart = ToView(h, e);
            _dragging = true;
            SetPreview(h, new Rectangle
            {
                Fill = new SolidColorBrush(Color.Parse(Ui.AccentC), .12),
                Stroke = new SolidColorBrush(Color.Parse(Ui.AccentC)), StrokeThickness = 1.5,
                StrokeDashArray = new AvaloniaList<double> { 5, 3 },
            });
            return;
        }
        // Every tool below changes the document, so a locked document stops here and passes
        // LockedMessage to Status.
        if (!_canEdit()) { Status?.Invoke(LockedMessage!); return; }
        var pv = ToView(h, e);
        _dragHost = h;
        _dragStart = pv;
        _dragging = true;
        // ToView gives page units, and the preview shapes live on the overlay canvas in zoomed
        // pixels. At Zoom 2, page point (10, 20) becomes (20, 40).
        var pease = new Point(pv.X * Zoom, pv.Y * Zoom);
        // When the press lands on something grabbable, nothing new is placed. Dragging continues
        // only if an element grab was actually taken.
        if (GrabInsteadOfPlacing(h, pv, e.ClickCount)) { _dragging = _grab != Grab.None; return; }

        if (IsFieldTool(Tool)) { PressFieldTool(h, pv); return; }
        // The Redact tool keeps the current selection only when a mark is selected and the press
        // is on a resize corner or on that same mark. Any other press clears it.
        if (Tool != Tool.Select && Tool != Tool.Redact)
            ClearSelection();
        else if (Tool == Tool.Redact
            && (_selMark < 0 || !OnResizeCorner(h, pv) && MarkAt(h.Index, pv) != _selMark))
            ClearSelection();

        switch (Tool)
        {
            case Tool.Select: BeginSelect(h, pv, e.ClickCount); break;
            // Tools that act on the press itself set _dragging to false, so OnMoved and OnReleased
            // ignore the rest of the gesture.
            case Tool.EditText: _dragging = false; BeginEditExisting(h, pv); break;
            case Tool.AddText: _dragging = false; BeginAddText(h, pv); break;
            case Tool.AddImage: _dragging = false; _ = AddImage(h, pv); break;
            case Tool.FillForm: _dragging = false; ActivateField(h, pv); break;
            case Tool.Redact:
                // If the press selected an existing redaction mark, no preview is made and the
                // drag moves that mark instead.
                if (!BeginSelectMark(h, pv))
                    SetPreview(h, new Rectangle
                    {
                        Fill = new SolidColorBrush(Colors.Black, .35),
                        Stroke = Ui.Red, StrokeThickness = 1.5
                    });
                break;
            case Tool.Crop:
                SetPreview(h, new Rectangle
                {
                    Fill = new SolidColorBrush(Ui.RedColor, .08),
                    Stroke = Ui.Red, StrokeThickness = 1.5,
                    StrokeDashArray = new AvaloniaList<double> { 5, 3 },
                });
                break;
            case Tool.Link:
                SetPreview(h, new Rectangle
                {
                    Fill = new SolidColorBrush(Color.Parse(Ui.AccentC), .12),
                    Stroke = new SolidColorBrush(Color.Parse(Ui.AccentC)), StrokeThickness = 1.5
                });
                break;
            case Tool.Note:
                _dragging = false;
                BeginNote(h, pv);
                break;
            case Tool.Signature: _dragging = false; PlaceSignature(h, pv); break;
            case Tool.Stamp: _dragging = false; PlaceStamp(h, pv); break;
            case Tool.Pencil:
                // The stroke points are kept in page units in _points. The polyline preview holds
                // the same points scaled by Zoom.
                _points = [pv];
                SetPreview(h, new Polyline
                {
                    Stroke = PenBrush(ElementKind.Freehand),
                    StrokeThickness = PenWidth(ElementKind.Freehand),
                    Points = [pease],
                });
                break;
            case Tool.Line or Tool.Arrow:
            {
                var ek = Tool == Tool.Arrow ? ElementKind.Arrow : ElementKind.Line;
                SetPreview(h, new Line
                {
                    Stroke = PenBrush(ek),
                    StrokeThickness = PenWidth(ek),
                    StartPoint = pease, EndPoint = pease,
                });
                break;
            }
            case Tool.Ellipse:
                // The default fill may be absent, which gives an unfilled preview. When present,
                // its alpha byte becomes the brush opacity, so an alpha of 128 gives about 0.5.
                var se = _settings.DefaultFor(ElementKind.Ellipse).Fill;
                SetPreview(h, new Ellipse
                {
                    Stroke = PenBrush(ElementKind.Ellipse),
                    StrokeThickness = PenWidth(ElementKind.Ellipse),
                    Fill = se is { } f ? Ui.Brush(f, f.A / 255.0) : null
                });
                break;
            case Tool.Rect:
                var sr = _settings.DefaultFor(ElementKind.Rectangle).Fill;
                SetPreview(h, new Rectangle
                {
                    Stroke = PenBrush(ElementKind.Rectangle),
                    StrokeThickness = PenWidth(ElementKind.Rectangle),
                    Fill = sr is { } fr ? Ui.Brush(fr, fr.A / 255.0) : null
                });
                break;
            case Tool.Whiteout:
                SetPreview(h, new Rectangle
                {
                    Fill = Ui.Brush(_settings.DefaultFor(ElementKind.Whiteout).Color, 1),
                    Stroke = Ui.Muted, StrokeThickness = 1,
                    StrokeDashArray = new AvaloniaList<double> { 4, 3 },
                });
                break;
            case Tool.AreaHighlight:
                SetPreview(h, new Rectangle
                {
                    Fill = Ui.Brush(_settings.DefaultFor(ElementKind.Highlight).Color,
                        _settings.DefaultFor(ElementKind.Highlight).Opacity)
                });
                break;
            default:
                SetPreview(h, new Rectangle
                {
                    Fill = new SolidColorBrush(Color.Parse(Ui.AccentC), .35)
                });
                break;
        }
    }
    /// <summary>
    /// Only one preview exists at a time. Hit testing is turned off so the shape does not catch the
    /// pointer events that drive the drag.
    /// </summary>
    void SetPreview(PageHost h, Control shape)
    {
        RemovePreview();
        shape.IsHitTestVisible = false;
        _preview = shape;
        h.Overlay.Children.Add(shape);
    }
    /// <summary>
    /// Detaches the preview only if it is still inside a canvas, then forgets it either way.
    /// </summary>
    void RemovePreview()
    {
        if (_preview?.Parent is Canvas c)
            c.Children.Remove(_preview);
        _preview = null;
    }

    void OnMoved(PageHost h, PointerEventArgs e)
    {
        // Link hover feedback is shown only when no tool is active.
        if (Tool == Tool.Hand) HoverLinks(h, ToView(h, e));
        if (IsMeasureTool(Tool))
        {
            MeasureMoved(h, ToView(h, e));
            return;
        }
        if (_panning)
        {
            var p = e.GetPosition(this);
            // The scroll offset moves opposite to the pointer and is clamped at 0. A start offset
            // of 100 with a 30-pixel drag to the right gives 70.
            _scroll.Offset = new Vector(
                Math.Max(0, _panOffset.X - (p.X - _panStart.X)),
                Math.Max(0, _panOffset.Y - (p.Y - _panStart.Y)));
            return;
        }
        // A text selection follows only the page where it began. A null result keeps the previous
        // selection.
        if (_selecting && _dragHost == h)
        {
            var sel = Doc.SelectText(h.Index, _dragStart, ToView(h, e));
            if (sel != null)
            {
                _textSel = sel;
                _selPage = h.Index;
                // Raising _markVersion before DrawMarks marks the drawn selection as out of date
                // so it is redrawn.
                _markVersion++;
                DrawMarks(h);
            }
            return;
        }
        // Drags go first to field tools, then to an annotation grab, then to an element grab, and
        // only then to the tool's own behaviour.
        if (!_dragging || _dragHost != h) return;
        var cur = ToView(h, e);
        if (MoveFieldTool(h, cur)) return;
        if (_annGrab != Grab.None) { DragAnnotation(cur); return; }
        if (_grab != Grab.None) { DragElement(cur, e.KeyModifiers.HasFlag(KeyModifiers.Shift)); return; }
        if (Tool == Tool.Select)
        {
            if (_grab != Grab.None) DragElement(cur, e.KeyModifiers.HasFlag(KeyModifiers.Shift));
            else DragSelection(cur, e.KeyModifiers.HasFlag(KeyModifiers.Shift));
            return;
        }
        switch (_preview)
        {
            case Polyline pl:
                _points.Add(cur);
                // The whole point list is rebuilt and rescaled on each move, so the preview always
                // matches the current Zoom.
                pl.Points = [.. _points.Select(q => new Point(q.X * Zoom, q.Y * Zoom))];
                break;
            case Line l:
                l.EndPoint = new Point(cur.X * Zoom, cur.Y * Zoom);
                break;
            case { } sh:
                // Boxes are laid out from the rectangle spanned by the drag start and the current
                // point, converted to zoomed canvas pixels.
                var r = RectD.FromPoints(_dragStart, cur);
                Canvas.SetLeft(sh, r.X * Zoom);
                Canvas.SetTop(sh, r.Y * Zoom);
                sh.Width = r.Width * Zoom;
                sh.Height = r.Height * Zoom;
                break;
        }
    }

    void OnReleased(PageHost h, PointerReleasedEventArgs e)
    {
        // Panning stops on any release, even when the release happens over another page.
        _panning = false;
        ReleaseOnLink(h, e);
        if (IsMeasureTool(Tool))
        {
            _dragging = false;
            MeasureReleased(h, ToView(h, e));
            return;
        }
        if (_selecting)
        {
            _selecting = false;
            // The character count is reported only when the selection holds something other than
            // whitespace. The count replaces the "|||" placeholder.
            if (_textSel != null && _textSel.Text.Trim().Length > 0)
                Status?.Invoke(Loc.T(Lk.CharsSelected).Replace("|||", _textSel.Text.Length.ToString()));
            return;
        }
        if (!_dragging || _dragHost != h) return;
        _dragging = false;
        // The preview is removed before the result is placed, so it never stays behind even when
        // nothing is created.
        RemovePreview();

        var view = ToView(h, e);
        var rect = RectD.FromPoints(_dragStart, view);
        // A drag under 3 units in both width and height counts as a click. Box tools then place
        // nothing.
        bool click = rect.Width < 3 && rect.Height < 3;
        int i = h.Index;

        if (IsFieldTool(Tool)) { ReleaseFieldTool(h, view, rect); return; }
        if (_annGrab != Grab.None) { FinishAnnotationDrag(); return; }
        if (_grab != Grab.None) { FinishElementDrag(); return; }

        switch (Tool)
        {
            case Tool.Select:
                if (_grab != Grab.None) FinishElementDrag();
                else FinishSelectionDrag();
                break;
            case Tool.Snapshot:
                // A snapshot needs at least 4 by 4 units. Anything smaller passes the hint to Status
                // instead.
                if (rect.Width >= 4 && rect.Height >= 4)
                    SnapshotTaken?.Invoke(i, rect);
                else
                    Status?.Invoke(Loc.T(Lk.SnapshotHint));
                break;
            case Tool.Whiteout when !click:
                PlaceBox(h, ElementKind.Whiteout, rect);
                break;
            case Tool.Redact when !click:
                MarkForRedaction(i, [rect]);
                break;
            case Tool.Crop when rect.Width >= HandleSize && rect.Height >= HandleSize:
                // When Mutate returns false the crop is not reported. Otherwise the size is shown
                // in inches at 72 units each, so a width of 612 shows as 8.5.
                if (!Mutate(() =>
                    {
                        Doc.CropPage(i, rect);
                    }, -1, true, null))
                    break;
                Status?.Invoke(
                    Loc.T(Lk.Cropped).Replace("|||", (i + 1).ToString())
                        .Replace("{w}", (rect.Width / 72).ToString("0.##"))
                        .Replace("{h}", (rect.Height / 72).ToString("0.##")));
                break;
            case Tool.Crop:
                Status?.Invoke(Loc.T(Lk.CropHint));
                break;
            // A drag of at least 6 by 6 defines the link area. A click under 4 by 4 uses the
            // target found under the pointer. Sizes in between, such as 5 by 5, only show the
            // hint.
            case Tool.Link when rect.Width >= 6 && rect.Height >= 6:
                RequestLink(i, [rect]);
                break;
            case Tool.Link when rect.Width < 4 && rect.Height < 4
                             && LinkTargetAt(i, view) is { } target:
                RequestLink(i, [target]);
                break;
            case Tool.Link:
                Status?.Invoke(Loc.T(Lk.LinkHint));
                break;
            case Tool.AreaHighlight when !click:
                PlaceBox(h, ElementKind.Highlight, rect);
                break;
            case Tool.Highlight or Tool.Underline or Tool.Strikeout:
                // A plain click searches a 60 by 6 band centred on the pointer. A click at (100,
                // 50) searches x 70–130 and y 47–53.
                var sel = click ? new RectD(view.X - 30, view.Y - 3, 60, 6) : rect;
                var quads = Doc.TextRectsIn(i, sel);
                if (quads.Count == 0)
                {
                    Status?.Invoke(Loc.T(Lk.NoTextInArea));
                    break;
                }
                ApplyTextMarkup(i, Tool, quads);
                break;
            case Tool.Rect when !click:
                PlaceBox(h, ElementKind.Rectangle, rect);
                break;
            case Tool.Ellipse when !click:
                PlaceBox(h, ElementKind.Ellipse, rect);
                break;
            case Tool.Line or Tool.Arrow when !click:
                PlaceLine(h, Tool == Tool.Arrow ? ElementKind.Arrow : ElementKind.Line,
                    _dragStart, view);
                break;
            // A pencil stroke with only the starting point is dropped.
            case Tool.Pencil when _points.Count > 1:
                // The point list is replaced with a new one before PlaceStroke, so the next stroke
                // cannot add to the one just placed.
                var pl = _points; _points = [];
                PlaceStroke(h, pl);
                break;
        }
    }

    /// <summary>
    /// Any tool other than Highlight or Underline maps to Strikeout. The color and author are read
    /// before the change is passed to Mutate, and Mutate's result is returned.
    /// </summary>
    bool ApplyTextMarkup(int page, Tool tool, List<RectD> rects)
    {
        var kind = tool switch
        {
            Tool.Highlight => CommentKind.Highlight,
            Tool.Underline => CommentKind.Underline,
            _ => CommentKind.Strikeout,
        };
        var color = _settings.MarkupColor(kind);
        var author = _settings.Author;
        return Mutate(() => Doc.AddTextMarkup(page, kind, rects, color, author), page, false, null);
    }

    void BeginNote(PageHost h, PointD v)
    {
        // The note box is 220 wide. Its left edge is limited to the page width minus 226, so the
        // box stays on the page. On a 600-wide page at Zoom 1, a click at x 500 puts the box at
        // 374.
        var box = MakeEditor(11, Ui.Ink, true);
        box.Width = 220;
        box.MinHeight = 60;
        box.TextWrapping = TextWrapping.Wrap;
        box.Watermark = Loc.T(Lk.NoteHint);
        box.Background = new SolidColorBrush(Color.Parse(Ui.NoteC));
        Canvas.SetLeft(box, Math.Min(v.X * Zoom, Math.Max(0, h.Size.Width * Zoom - 226)));
        Canvas.SetTop(box, v.Y * Zoom);
        int page = h.Index;
        var author = _settings.Author;
        // The note is added only when the editor is committed, at the page and point of the
        // original click.
        ShowEditor(h, box, text => Mutate(() => Doc.AddNote(page, v, text, author), page, false, null), null);
    }

    /// <summary>
    /// Returns an empty string when there is no text selection.
    /// </summary>
    public string SelectedText => _textSel?.Text ?? "";

    /// <summary>
    /// Does nothing when there is no selection. Otherwise it resets the page, raises _markVersion
    /// and calls UpdateVisible so the old marks are redrawn.
    /// </summary>
    public void ClearTextSelection()
    {
        if (_textSel == null) return;
        _textSel = null;
        _selPage = -1;
        _markVersion++;
        UpdateVisible();
    }

    public bool ApplyMarkupToSelection(Tool tool)
    {
        if (tool is not (Tool.Highlight or Tool.Underline or Tool.Strikeout)
            || _textSel == null || _textSel.Rects.Count == 0)
            return false;
        if (!_canEdit()) return false;
        // The page and rects are read first because ClearTextSelection sets _textSel to null and
        // _selPage to -1.
        int page = _selPage;
        var rects = _textSel.Rects;
        ClearTextSelection();
        return ApplyTextMarkup(page, tool, rects);
    }
}
