/*
 * Handles picking, dragging, resizing, nudging and deleting of comments and redaction marks on the
 * page column, and holds the view's state fields and status texts. A press goes through
 * BeginSelectAnnotation, which tries the selected item's resize corner first, then a mark, then a
 * comment. StartGrab copies the shown rectangle into _annOrig, DragAnnotation rebuilds _annNow
 * from it on each move, and FinishAnnotationDrag commits the result. Marks are rewritten in
 * _redactions directly and clamped to the page, while comments go through Mutate and
 * Doc.Annotations. The _ann* fields describe one selection on one PageHost at a time, with
 * rectangles in page units that UpdateAnnotationAdorner scales by Zoom.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using WindowsPdf.Core;
using Point = Avalonia.Point;

namespace WindowsPdf.App;

/// <summary>
/// The scrollable column of pages: lazy page rendering, a text selection and the read tools,
/// and the adding tools (note, redact).
/// </summary>
internal sealed partial class DocumentView : UserControl
{
    /// <summary>Shown when editing is switched on but no licence is active.</summary>
    public const string LockedNoLicence =
        "Editing is locked; viewing stays available. Activate a licence to continue editing.";

    /// <summary>
    /// Shown when the owner password was not supplied: the author decided this file may be read
    /// but not changed, and we do not supply the password that would let us change it (§2.1.13).
    /// </summary>
    public const string OwnerForbidsChanges =
        "The author of this document does not allow changes. Open it with the owner password "
        + "to edit it.";

    private readonly StackPanel _stack;
    private readonly ScrollViewer _scroll;
    private readonly ToolSettings _settings;
    /// <summary>
    /// Asked before every mark change; when it answers false the mark stays as it was and the
    /// status line gets LockedMessage.
    /// </summary>
    private readonly Func<bool> _canEdit;
    private readonly Func<bool> _licenceAllows;

    /// <summary>
    /// The fields below describe one selected comment or mark: _annOrig is the rectangle when the
    /// current grab began and _annNow the one on screen, both in page units.
    /// </summary>
    private PdfComment? _selNote;
    private PageHost? _annHost;
    private Border? _annAdorner;
    private Border? _annHandle;
    /// <summary>
    /// Grab.None means no drag is in progress; FinishAnnotationDrag and RemoveAnnotationSelection
    /// both put it back there.
    /// </summary>
    private Grab _annGrab;
    private RectD _annOrig;
    private RectD _annNow;

    private int _generation;
    private bool _dragging;
    private bool _panning;
    private PageHost? _dragHost;
    private PointD _dragStart;
    private Point _panStart;
    private Vector _panOffset;
    private Control? _preview;
    private PdfObjectInfo? _sel;
    private PageHost? _selHost;
    private RectD _selRect;
    private RectD _selOrig;
    private SelMode _selMode;
    private Border? _adorner;
    private Border? _handle;
    private TextBox? _editor;
    private PageHost? _editorHost;
    private Action<string>? _editorCommit;
    private bool _selecting;
    private int _markVersion;
    private TextSelection _textSel;
    private (int, PointD)? _lastEdited;
    private (int, PointD)? _editingExisting;
    private Control? _choiceEditor;
    private int _hitVersion;
    // Backing fields of UntitledName, Revision, SignaturePicture and the three selection events.
    private string ahl = "Untitled.pdf";
    private int ahv;
    private SignaturePicture? ahz;
    private Action? ahw, ahx, ahy;

    private const string FontReplacedNote =
        "The text's own font does not contain these characters, so a matching font was used.";

    private string? _lastCoalesce;
    private DateTime _lastCoalesceAt;
    private ElementInfo? _selEl;
    private PageHost? _selElHost;
    private Grab _grab;
    private int _grabCorner;
    private ElementProps _grabStart;
    private ElementProps _grabNow;
    private bool _grabMoved;
    private Polygon? _elOutline;
    private Line? _rotateStem;
    private Ellipse? _rotateKnob;
    /// <summary>
    /// The -5 offsets in UpdateAnnotationAdorner are half of this size, which centres the handle on
    /// the rectangle's corner.
    /// </summary>
    private const double HandleSize = 10;
    private const double RotateReach = 28;

    private FormField _selField;
    private bool _resizingField;
    private PageLink _hoverLink;
    private PageLink _pressedLink;
    private Point _pressedLinkAt;
    private ContextMenu? _linkMenu;

    public PdfDocument Doc { get; }
    public int CurrentPage { get; private set; }
    public Tool Tool { get; private set; } = Tool.Hand;
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    /// <summary>
    /// A scan piece in _piece counts as a selection here even when no object, element, mark or
    /// comment is selected.
    /// </summary>
    public bool HasSelection => _sel is not null || _piece.HasValue || HasItemSelection;

    /// <summary>
    /// Only the file-name part of FilePath is shown; a document without a path uses UntitledName.
    /// </summary>
    public string Title => Doc.FilePath is null ? UntitledName : System.IO.Path.GetFileName(Doc.FilePath);

    /// <summary>What to call this document when it was never saved.</summary>
    public string UntitledName
    {
        get => ahl;
        set => ahl = value;
    }

    public event Action<int>? Changed;
    public event Action? CurrentPageChanged;
    public event Action? ZoomChanged;
    public event Action<string>? Status;
    public event Action<int, IReadOnlyList<RectD>, string>? LinkRequested;
    public event Action<int, RectD>? SnapshotTaken;
    public event Action<RenderedPage, bool>? PictureRequested;

    /// <summary>The selected comment, if any.</summary>
    public PdfComment? SelectedComment => _selNote;

    /// <summary>
    /// The selected mark, if the index is in range. An index left over from a deletion is stale,
    /// and every place that asks has to mean the same "nothing" as anywhere else that checks.
    /// </summary>
    public (int Page, RectD Area)? SelectedMark =>
        _selMark >= 0 && _selMark < _redactions.Count ? _redactions[_selMark] : null;

    /// <summary>Every redaction mark the Redactions panel lists, in document order.</summary>
    internal IReadOnlyList<(int Page, RectD Area)> RedactionMarks => _redactions;

    /// <summary>Something is selected: an element, a mark or a comment.</summary>
    public bool HasItemSelection => _selEl is not null || _selNote is not null || _selMark >= 0;

    /// <summary>Whether the selected annotation can be resized or moved.</summary>
    private bool CanResizeAnnotation => _selMark >= 0 || (_selNote?.CanResize ?? false);
    /// <summary>
    /// A mark can always be moved and resized; a comment decides through its own CanMove and
    /// CanResize.
    /// </summary>
    private bool CanMoveAnnotation => _selMark >= 0 || (_selNote?.CanMove ?? false);

    /// <summary>Whether <paramref name="v"/> is on the selected annotation's resize point.</summary>
    private bool OnResizeCorner(PageHost h, PointD v)
    {
        // Nine screen pixels turned into page units, so the grip stays the same size on screen: at
        // Zoom 1.5 it is 6 units, at Zoom 0.5 it is 18.
        double grip = 9 / Zoom;
        return _annHost == h && CanResizeAnnotation
            && Math.Abs(v.X - _annNow.Right) <= grip && Math.Abs(v.Y - _annNow.Bottom) <= grip;
    }

    /// <summary>The index of the mark at a point, the most recent one first.</summary>
    private int MarkAt(int page, PointD v) =>
        _redactions.FindLastIndex(r => r.Page == page && r.Area.Contains(v));

    /// <summary>Takes hold of the selection, remembering where it started.</summary>
    private void StartGrab(Grab grab)
    {
        _annGrab = grab;
        _annOrig = _annNow;
    }

    /// <summary>Selects the redaction mark at a point, or starts resizing the selected one.</summary>
    private bool BeginSelectMark(PageHost h, PointD v)
    {
        // The corner is only tried when a mark is already selected, so the first press on a mark
        // always selects it rather than resizing it.
        if (_selMark >= 0 && OnResizeCorner(h, v))
        {
            StartGrab(Grab.Corner);
            return true;
        }
        // FindLastIndex makes the latest-added mark win where marks overlap; -1 means no mark
        // covers this point on this page.
        int hit = MarkAt(h.Index, v);
        if (hit < 0)
            return false;
        // A press on the mark already selected on this page keeps its adorner and only starts a
        // new move grab.
        if (hit != _selMark || _annHost != h)
        {
            ClearSelection(false);
            _selMark = hit;
            ShowAnnotationAdorner(h, _redactions[hit].Area);
            RaiseSelectionChanged();
        }
        StartGrab(Grab.Move);
        Status?.Invoke("Annotation selected. Drag it to move it, or press Delete to remove it.");
        return true;
    }

    /// <summary>Selects the mark or comment at a point before any page element.</summary>
    private bool BeginSelectAnnotation(PageHost h, PointD v)
    {
        // The corner of the selected comment is checked before anything else, so a press there
        // resizes it instead of selecting whatever lies under the corner.
        if (_selNote is not null && OnResizeCorner(h, v))
        {
            StartGrab(Grab.Corner);
            return true;
        }
        // Marks are tried before comments, so where both cover the point the mark is selected.
        if (BeginSelectMark(h, v))
            return true;
        PdfComment? comment = Doc.CommentAt(h.Index, v);
        if (comment is null)
            return false;
        // A stamp over a page element lets the element take the click, unless the stamp is already selected.
        if (comment.Kind == CommentKind.Other && Doc.ElementAt(h.Index, v, 3) is not null
            && _selNote?.Index != comment.Index)
            return false;
        // Only a different comment or page reselects, which keeps the adorner already shown and
        // avoids a second selection event.
        if (_selNote?.Index != comment.Index || _annHost != h)
            Select(h, comment);
        // A comment that cannot move still stays selected, but no grab starts and _dragging is
        // cleared.
        if (CanMoveAnnotation)
            StartGrab(Grab.Move);
        else
            _dragging = false;
        return true;
    }

    /// <summary>Selects one comment and shows its adorner.</summary>
    private void Select(PageHost h, PdfComment comment)
    {
        ClearSelection(false);
        _selNote = comment;
        ShowAnnotationAdorner(h, comment.Bounds);
        RaiseSelectionChanged();
        Status?.Invoke(comment.CanMove
            ? "Comment selected. Drag it, resize it, or press Delete to remove it."
            : "Comment selected. Press Delete to remove it.");
    }

    /// <summary>Selects a comment from the comments panel, which is a different addressing than a point.</summary>
    public bool SelectComment(int page, int index)
    {
        // The page is checked against _hosts and the index is matched against PdfComment.Index,
        // not a list position, so an entry that no longer exists returns false.
        if (page < 0 || page >= _hosts.Count)
            return false;
        PdfComment? comment = Doc.GetComments(page).FirstOrDefault(c => c.Index == index);
        if (comment is null)
            return false;
        Select(_hosts[page], comment);
        return true;
    }

    /// <summary>
    /// Sets both rectangles to area and adds the outline to the page overlay, plus the corner
    /// handle only for a resizable selection; neither border takes pointer input, so presses still
    /// reach the page.
    /// </summary>
    private void ShowAnnotationAdorner(PageHost h, RectD area)
    {
        _annHost = h;
        _annNow = _annOrig = area;
        _annAdorner = new Border
        {
            BorderBrush = Ui.Red, BorderThickness = new Thickness(1.5), IsHitTestVisible = false,
            Background = new SolidColorBrush(Ui.RedColor, 0.06),
        };
        h.Overlay.Children.Add(_annAdorner);
        if (CanResizeAnnotation)
        {
            _annHandle = new Border
            {
                Width = HandleSize, Height = HandleSize, Background = Brushes.White,
                BorderBrush = Ui.Red, BorderThickness = new Thickness(1.5), IsHitTestVisible = false,
            };
            h.Overlay.Children.Add(_annHandle);
        }
        UpdateAnnotationAdorner();
    }

    /// <summary>
    /// Turns the page-unit rectangle into overlay pixels: at Zoom 2 a rectangle at X 10 with width
    /// 50 gives Left 18 and Width 104, with 2 pixels of padding on each side.
    /// </summary>
    private void UpdateAnnotationAdorner()
    {
        if (_annAdorner is null)
            return;
        Canvas.SetLeft(_annAdorner, _annNow.X * Zoom - 2);
        Canvas.SetTop(_annAdorner, _annNow.Y * Zoom - 2);
        _annAdorner.Width = _annNow.Width * Zoom + 4;
        _annAdorner.Height = _annNow.Height * Zoom + 4;
        // A selection that cannot be resized has no handle, so only the outline is placed.
        if (_annHandle is null)
            return;
        Canvas.SetLeft(_annHandle, _annNow.Right * Zoom - 5);
        Canvas.SetTop(_annHandle, _annNow.Bottom * Zoom - 5);
    }

    /// <summary>
    /// Takes both borders off the page they were added to and resets every _ann* field, _selNote
    /// and _selMark to the nothing-selected state.
    /// </summary>
    private void RemoveAnnotationSelection()
    {
        if (_annHost is not null)
        {
            if (_annAdorner is not null)
                _annHost.Overlay.Children.Remove(_annAdorner);
            if (_annHandle is not null)
                _annHost.Overlay.Children.Remove(_annHandle);
        }
        _annAdorner = _annHandle = null;
        _annHost = null;
        _selNote = null;
        _selMark = -1;
        _annGrab = Grab.None;
    }

    /// <summary>
    /// Each move is measured from _dragStart and applied to _annOrig, not to the last position, so
    /// repeated moves do not add up rounding.
    /// </summary>
    private void DragAnnotation(PointD v)
    {
        double dx = v.X - _dragStart.X;
        double dy = v.Y - _dragStart.Y;
        // A corner drag cannot shrink the rectangle below 6 units: width 15 dragged by dx -20
        // gives Max(6, -5), which is 6.
        _annNow = _annGrab == Grab.Corner
            ? _annOrig with { Width = Math.Max(6, _annOrig.Width + dx), Height = Math.Max(6, _annOrig.Height + dy) }
            : _annOrig with { X = _annOrig.X + dx, Y = _annOrig.Y + dy };
        UpdateAnnotationAdorner();
    }

    /// <summary>Rewrites the comment for its new place; a refused change puts the adorner back.</summary>
    private void FinishAnnotationDrag()
    {
        _annGrab = Grab.None;
        // Changes under half a unit on all four values count as a click, so the rectangle snaps
        // back and the document is not touched.
        if (_annHost is null || (Math.Abs(_annNow.X - _annOrig.X) < 0.5
            && Math.Abs(_annNow.Y - _annOrig.Y) < 0.5
            && Math.Abs(_annNow.Width - _annOrig.Width) < 0.5
            && Math.Abs(_annNow.Height - _annOrig.Height) < 0.5))
        {
            _annNow = _annOrig;
            UpdateAnnotationAdorner();
            return;
        }
        // Marks are committed here directly; comments go through ChangeSelectedComment and Mutate.
        if (_selMark >= 0)
        {
            ChangeSelectedMark(_annNow);
            return;
        }
        // A refused or failed comment change puts _annNow back to _annOrig, so the outline shows
        // the comment where it still is.
        if (!ChangeSelectedComment(new CommentChange { Bounds = _annNow }))
        {
            _annNow = _annOrig;
            UpdateAnnotationAdorner();
        }
    }

    /// <summary>Moves or resizes the selected redaction mark, clamped to its page.</summary>
    public bool ChangeSelectedMark(RectD area)
    {
        // SelectedMark is null for an index outside _redactions, and the page size comes from
        // _annHost, so either one missing refuses the change.
        if (SelectedMark is not ({ } page, _) || _annHost is null)
            return false;
        if (!_canEdit())
        {
            // LockedMessage checks the author's permission first, so when both the licence and the
            // author block editing, the owner-password text is shown.
            Status?.Invoke(LockedMessage);
            return false;
        }
        SizeD size = _annHost.Size;
        // Width and height are held between 2 units and the page size, then X and Y so the whole
        // rectangle stays on the page: on a page 600 wide, X 580 with width 50 becomes X 550.
        double w = Math.Clamp(area.Width, 2, size.Width), hh = Math.Clamp(area.Height, 2, size.Height);
        RectD clamped = new(Math.Clamp(area.X, 0, size.Width - w), Math.Clamp(area.Y, 0, size.Height - hh), w, hh);
        // The mark is replaced in place in _redactions without Mutate, so this change makes no
        // undo entry.
        _redactions[_selMark] = (page, clamped);
        _annNow = _annOrig = clamped;
        UpdateAnnotationAdorner();
        // _markVersion is bumped here and on deletion, so anything comparing it sees that the
        // marks changed.
        _markVersion++;
        UpdateVisible();
        RaiseSelectionChanged();
        return true;
    }

    /// <summary>Rewrites the selected comment and keeps the same comment selected afterwards.</summary>
    public bool ChangeSelectedComment(CommentChange change, string? coalesce = null)
    {
        if (_selNote is not { } sel)
            return false;
        PdfComment? updated = null;
        // Repeated changes of the same kind to the same comment make one undo entry.
        string? coalesceKey = coalesce is not null
            ? $"note:{sel.Page}:{sel.Index}:{coalesce}" : null;
        // The key, for example note:2:5:nudge, ties coalescing to one comment and one kind of
        // change; a refused Mutate or a null result returns false and leaves the selection
        // untouched.
        if (!Mutate(() => updated = Doc.UpdateComment(sel.Page, sel.Index, change),
            sel.Page, false, coalesceKey) || updated is null)
            return false;
        // The selection takes the comment SetComment returned, and the adorner follows its bounds,
        // which can differ from the bounds that were asked for.
        _selNote = updated;
        _annNow = _annOrig = updated.Bounds;
        UpdateAnnotationAdorner();
        // A colour chosen while a markup tool is active becomes that markup kind's next default.
        if (change.Color is { } shade
            && (Tool is Tool.Highlight or Tool.Underline or Tool.Strikeout or Tool.Note)
            && updated.CanRecolor)
            _settings.SetMarkupColor(updated.Kind, shade);
        RaiseSelectionChanged();
        return true;
    }

    /// <summary>Deletes the selected redaction mark or comment; a comment's removal is undoable.</summary>
    private bool DeleteSelectedAnnotation()
    {
        if (_selMark >= 0)
        {
            // The index is copied before ClearSelection and checked against the list count again
            // before removal, so the list is never indexed out of range.
            int at = _selMark;
            ClearSelection();
            if (at < _redactions.Count)
                _redactions.RemoveAt(at);
            _markVersion++;
            UpdateVisible();
            // With marks left, the message reports how many remain; otherwise it reports the
            // single deletion.
            Status?.Invoke(_redactions.Count > 0
                ? $"{_redactions.Count} pages are marked for redaction."
                : "The redaction mark was deleted.");
            return true;
        }
        if (_selNote is { } note)
        {
            // The comment is captured before the selection is cleared; true is returned even when
            // Mutate refuses, and only a successful deletion reports it.
            ClearSelection();
            if (Mutate(() => Doc.DeleteComment(note.Page, note.Index), note.Page))
                Status?.Invoke("The comment was deleted.");
            return true;
        }
        return false;
    }

    /// <summary>Moves the selected annotation by an arrow-key step, if it can be moved.</summary>
    private bool NudgeAnnotation(double dx, double dy)
    {
        if (!CanMoveAnnotation)
            return false;
        // The step is added to _annNow and then takes the same clamping or Mutate path as a drag,
        // with the "nudge" kind used for the comment's coalescing.
        RectD moved = _annNow with { X = _annNow.X + dx, Y = _annNow.Y + dy };
        return _selMark >= 0
            ? ChangeSelectedMark(moved)
            : ChangeSelectedComment(new CommentChange { Bounds = moved }, "nudge");
    }

    /// <summary>
    /// What the status line says when somebody tries to edit a document that may not be: that no
    /// licence is active, or that the author does not allow it.
    /// </summary>
    private string LockedMessage =>
        !Doc.Permissions.AllowChanges ? OwnerForbidsChanges : LockedNoLicence;

    /// <summary>
    /// Whether the existing comments are shown over the pages. Display only, nothing is stored.
    /// </summary>
    public bool ShowComments
    {
        get => _showComments;
        set
        {
            // Only a real change calls Invalidate(-1), so setting the same value again redraws
            // nothing.
            if (_showComments == value)
                return;
            _showComments = value;
            Invalidate(-1);
        }
    }

    private Measurement? _measuring;
    private PointD? _measureEnd;
    private bool _showRuler;
    private bool _showGrid;
    public const double GridStep = 28.34645669291339;

    private RectD? _piece;
    private bool _readingScan;

    /// <summary>What the status line says when a tool works on the pieces a scan is made of.</summary>
    public const string ScanPiecesNote =
        "Click a logo, stamp, ruled line or line of text on the scan, then drag it, "
        + "drag its corner to resize it, or press Delete.";
    public const string ScanReadyNote =
        "Click a line to change it. Only the lines you change are replaced; the rest of "
        + "the scan stays as it is.";
    public const string ScanLockedNote =
        "This page is a scan. Editing scanned pages uses text recognition (OCR), which "
        + "comes with a paid plan.";
}
