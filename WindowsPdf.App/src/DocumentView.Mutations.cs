/*
 * Runs every document edit through Mutate or MutateInBackground. Each takes a byte snapshot first,
 * reloads it if the edit throws, and on success hands it to Applied, where it becomes an undo
 * step. Undo and redo swap the document for the last snapshot of one list while pushing the
 * current bytes onto the other. The placing tools build ElementProps from the user's kind defaults
 * and add them through PlaceElement, which selects the result. The selection (_selEl, _selElHost)
 * owns an adorner on its page's overlay; a press sets a grab, DragElement previews into _grabNow,
 * and FinishElementDrag commits the result through ChangeSelected as one undo step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using SkiaSharp;
using WindowsPdf.Core;
using SysPath = System.IO.Path;

namespace WindowsPdf.App;

/// <summary>
/// Editing helpers that live with the view: element selection, the undo stack, element properties.
/// Kept separate from <see cref="DocumentView"/> only to keep the viewer's zoom/render code readable.
/// </summary>
internal sealed partial class DocumentView
{
    /// <summary>Runs a document mutation; if the mutation throws, the document is restored to its
    /// pre-edit state (an exception can leave it half-modified) and the failure is reported.</summary>
    public bool Mutate(Action action, int page = -1, bool relayout = false, string? coalesce = null)
    {
        // Checked before any snapshot is taken, so a locked document costs no serialization and
        // leaves no undo step; the locked message goes to Status.
        if (!_canEdit())
        {
            Status?.Invoke(LockedMessage);
            return false;
        }
        // Declared outside the try so the catch can tell whether the snapshot was taken before the
        // failure; if ToBytes itself threw, there is nothing to reload.
        byte[]? snapshot = null;
        try
        {
            snapshot = Doc.ToBytes();
            action();
        }
        catch (Exception failure)
        {
            if (snapshot is not null)
            {
                // Revision is bumped after the reload so anything tied to the previous revision
                // counts as stale, and the given page is redrawn.
                try { Doc.Reload(snapshot); Revision++; Invalidate(page); }
                catch (PdfException) { /* the document stays failed; it cannot be made better */ }
            }
            Status?.Invoke(UiT.FSaveFailed + failure.Message);
            return false;
        }
        // Only reached when action returned, so snapshot is non-null here because ToBytes ran
        // before it.
        Applied(snapshot, page, relayout, coalesce);
        return true;
    }

    /// <summary>Like <see cref="Mutate"/>, but <paramref name="action"/> runs on the thread pool.
    /// The undo step is recorded afterwards, back on the calling thread.</summary>
    public async Task<bool> MutateInBackground(Action action, bool relayout = false)
    {
        // The same lock check as Mutate, made on the calling thread before any work is queued.
        if (!_canEdit())
        {
            Status?.Invoke(LockedMessage);
            return false;
        }
        byte[]? snapshot = null;
        try
        {
            // The snapshot and the action run together on a pool thread, and the snapshot comes
            // back only when the action completes.
            snapshot = await Task.Run(() => { var before = Doc.ToBytes(); action(); return before; });
        }
        catch (Exception failure)
        {
            if (snapshot is not null)
            {
                try { Doc.Reload(snapshot); Revision++; Invalidate(-1); }
                catch (PdfException) { /* the document stays failed; it cannot be made better */ }
            }
            Status?.Invoke(UiT.FSaveFailed + failure.Message);
            return false;
        }
        // Recorded with page -1 and no coalescing key, so every background edit is its own undo
        // step.
        Applied(snapshot, -1, relayout, null);
        return true;
    }

    /// <summary>Records a change just applied to the document: the undo snapshot, the render invalidation, the page list.
    /// <paramref name="snapshot"/> is the document before the change.</summary>
    private void Applied(byte[] snapshot, int page, bool relayout, string? coalesce)
    {
        Revision++;
        // A change merges into the previous step only with the same non-null key as the last
        // change, within four seconds of it, and with a step to merge into. Because the time is
        // reset on every call, keyed changes at 0 s, 3 s and 6 s all merge, and one undo reverts
        // all three to the state before the first.
        bool merged = coalesce is not null && coalesce == _lastCoalesce
            && DateTime.UtcNow - _lastCoalesceAt < TimeSpan.FromSeconds(4) && _undo.Count > 0;
        // The key and time are stored even when the key is null, so an unkeyed edit in between
        // breaks a chain of keyed ones.
        _lastCoalesce = coalesce;
        _lastCoalesceAt = DateTime.UtcNow;
        if (!merged)
        {
            _undo.Add(snapshot);
            // The history keeps at most 25 steps, dropping the oldest snapshot first.
            if (_undo.Count > 25) { _undo.RemoveAt(0); }
        }
        // Any new edit discards the redo history, since those snapshots branch from a state that
        // is no longer current.
        _redo.Clear();
        Doc.IsModified = true;
        if (relayout) { Relayout(); } else { Invalidate(page); }
        // After a relayout Changed gets -1 rather than the single page.
        Changed?.Invoke(relayout ? -1 : page);
    }

    /// <summary>
    /// Both directions share Step: undo pops from _undo and pushes the current state onto _redo,
    /// and redo does the reverse.
    /// </summary>
    public void Undo() => Step(_undo, _redo, UiT.StatusAfterUndo);
    public void Redo() => Step(_redo, _undo, UiT.StatusAfterRedo);
    /// <summary>
    /// The redo flag picks which list is asked; an empty list means the step would do nothing.
    /// </summary>
    public bool CanStepBack(bool redo) => (redo ? _redo : _undo).Count > 0;

    /// <summary>Undo/redo with the document reload on the thread pool, for the same reason <see cref="MutateInBackground"/> exists.</summary>
    public Task UndoInBackground(bool redo) => redo ? StepAsync(_redo, _undo, UiT.StatusAfterRedo) : StepAsync(_undo, _redo, UiT.StatusAfterUndo);

    private Task StepAsync(List<byte[]> from, List<byte[]> to, string done) => Step(from, to, done, true);

    /// <summary>
    /// The returned Task is dropped, which is fine because with background false Step reaches no
    /// await and finishes before returning.
    /// </summary>
    private void Step(List<byte[]> from, List<byte[]> to, string done) => Step(from, to, done, false);

    /// <summary>Swaps the document for the last snapshot of <paramref name="from"/>, keeping the current state in <paramref name="to"/>;
    /// with <paramref name="background"/> the reload runs on the thread pool.</summary>
    private async Task Step(List<byte[]> from, List<byte[]> to, string done, bool background)
    {
        // An empty history or a locked document does nothing, and no status message is given.
        if (from.Count == 0 || !_canEdit()) { return; }
        // A step back or forward ends any run of keyed changes, so the next one is a step of its own.
        _lastCoalesce = null;
        // Taken on the calling thread before the reload, so the state being left can be stepped
        // back to.
        var snapshot = Doc.ToBytes();
        // The order matters: the current bytes go onto the other list, and from[^1] is read for
        // the reload before it is removed.
        void Restore()
        {
            to.Add(snapshot);
            Doc.Reload(from[^1]);
            from.RemoveAt(from.Count - 1);
        }
        // In the background case the whole swap runs on a pool thread; the view updates below
        // run after the await.
        if (background) { await Task.Run(Restore); }
        else { Restore(); }
        // The selected element may have changed or vanished in the restored document, so it is
        // re-read, or cleared, before anything is redrawn.
        RefreshSelectedElement();
        _generation++;   // renders started before the swap are not shown
        Revision++;
        Invalidate(-1);
        Changed?.Invoke(-1);
        Status?.Invoke(done);
    }

    public ElementInfo? SelectedElement => _selEl;

    /// <summary>Raised after the selection changes, so the ribbon's element tabs follow.</summary>
    public event Action? SelectionChanged
    {
        // Handlers are stored in the ahw delegate, which RaiseSelectionChanged invokes.
        add => ahw += value;
        remove => ahw -= value;
    }

    /// <summary>Raised while an operation is about to change the selection on its own, before it does.</summary>
    public event Action? SelectionChanging
    {
        add => ahx += value;
        remove => ahx -= value;
    }

    /// <summary>Raised when the selected element changes after an edit; the value panel uses it to follow.</summary>
    public event Action? ElementChanged
    {
        // Stored in ahy, which ChangeSelected and RefreshSelectedElement invoke after the selected
        // element is replaced.
        add => ahy += value;
        remove => ahy -= value;
    }

    private void RaiseSelectionChanged() => ahw?.Invoke();

    /// <summary>Properties a new element starts from: the element's kind-defaults as the user has changed them.</summary>
    private ElementProps Defaults(ElementKind kind) => _settings.DefaultFor(kind);

    private bool PlaceElement(PageHost h, ElementProps props, PointD? topLeft = null, string? message = null)
    {
        ElementInfo? info = null;
        var page = h.Index;
        // With topLeft given, an X or Y left at 0 becomes a centre half a size beyond the point:
        // topLeft (100, 50) with Width 80 and Height 20 gives X 140, Y 60. A nonzero X or Y is
        // kept as given. The core also gets topLeft, so text measured there keeps its top-left
        // at the point.
        if (!Mutate(() => info = Doc.AddElement(page, props with { X = props.X == 0 && topLeft is not null ? topLeft.Value.X + props.Width / 2 : props.X, Y = props.Y == 0 && topLeft is not null ? topLeft.Value.Y + props.Height / 2 : props.Y }, topLeft), page)
            || info is null)
        { return false; }
        // Only reached when Mutate succeeded and AddElement returned an element; a failed add
        // leaves the previous selection alone.
        SelectElement(h, info);
        Status?.Invoke(message ?? UiT.PlacedElement);
        return true;
    }

    /// <summary>A drag that snapped to no line and missed every element: a box of the tool's kind.</summary>
    private void PlaceBox(PageHost h, ElementKind kind, RectD rect)
        => PlaceElement(h, Defaults(kind) with { X = rect.Center.X, Y = rect.Center.Y, Width = rect.Width, Height = rect.Height });

    /// <summary>
    /// The stamp keeps its default size, and only its centre moves to the click.
    /// </summary>
    private void PlaceStamp(PageHost h, PointD v) => PlaceElement(h, Defaults(ElementKind.Stamp) with { X = v.X, Y = v.Y });

    /// <summary>The picture a signature/initials box is filled with: the one the ribbon last showed. Null means "type a name instead".</summary>
    internal SignaturePicture? SignaturePicture
    {
        // Backed by the ahz field.
        get => ahz;
        set => ahz = value;
    }

    private void PlaceSignature(PageHost h, PointD v)
    {
        if (SignaturePicture is { } picture)
        {
            // Height from the image's own proportions: a signature dragged to a wide narrow box would come out stretched.
            double width = Math.Min(160, h.Size.Width * 0.4);
            // The width is 160 or 40% of the page width, whichever is smaller, and the height
            // follows the picture's ratio. If that exceeds 70, the height is capped and the width
            // is recomputed. Example: a 400×300 picture on a wide page gives width 160 and height
            // 120, capped to 70, so width becomes 70×400/300 ≈ 93.3.
            double height = width * picture.Height / picture.Width;
            if (height > 70) { height = 70; width = height * picture.Width / picture.Height; }
            var props = Defaults(ElementKind.Signature) with { X = v.X, Y = v.Y, Width = width, Height = height };
            ElementInfo? info = null;
            var page = h.Index;
            // The element is added and filled with the picture in the same mutation, so both form
            // one undo step and a failure in either rolls both back.
            if (Mutate(() => info = Doc.AddImageElement(page, picture.Bgra, picture.Width, picture.Height, props), page) && info is not null)
            {
                SelectElement(h, info);
                Status?.Invoke(UiT.PlacedSignature);
            }
            return;
        }
        // Without a picture the typed signature (the Signature kind's defaults) is used; if its
        // text is blank, only the message goes to Status and nothing is placed.
        var settings = Defaults(ElementKind.Signature);
        if (settings.Text.Trim().Length == 0) { Status?.Invoke(UiT.FNoSignatureImportFirst); return; }
        // No topLeft is passed, so the click becomes the element's centre.
        PlaceElement(h, settings with { X = v.X, Y = v.Y }, null, UiT.PlacedInitials);
    }

    /// <summary>Two ends of a drag.</summary>
    private void PlaceLine(PageHost h, ElementKind kind, PointD from, PointD to)
        => PlaceElement(h, Defaults(kind) with { Points = [from.X, from.Y, to.X, to.Y] });

    /// <summary>A freehand stroke's samples, thinned and with the store's rounding applied now, so what is drawn is what is stored.</summary>
    private void PlaceStroke(PageHost h, List<PointD> points)
    {
        // Fewer than two kept points cannot form a stroke, so nothing is placed and no undo step
        // is recorded.
        var kept = ElementGeometry.Simplify(points);
        if (kept.Count < 2) { return; }
        // Points are stored flat as x, y pairs rounded to two decimals; for example, (10.456, 3.1)
        // becomes 10.46, 3.1.
        PlaceElement(h, Defaults(ElementKind.Freehand) with
        {
            Points = kept.SelectMany(p => new[] { Math.Round(p.X, 2), Math.Round(p.Y, 2) }).ToArray(),
        });
    }

    /// <summary>An inline editor at the click, styled like the new text; the text is placed with its top-left at the click if accepted.</summary>
    private void BeginAddText(PageHost h, PointD v)
    {
        var settings = Defaults(ElementKind.Text);
        // Font size and colour come from the FreeText defaults, so the editor previews the text as
        // it will be placed.
        var editor = MakeEditor(settings.Size, Ui.Brush(settings.Color, 1), multiline: true);
        editor.MinWidth = 140;
        editor.Watermark = Loc.T(UiT.WAddText);
        // v is in page units, and multiplying by Zoom gives canvas pixels; the small offsets line
        // the box up with the click.
        Canvas.SetLeft(editor, v.X * Zoom - 3);
        Canvas.SetTop(editor, v.Y * Zoom - 1);
        ShowEditor(h, editor, text =>
        {
            if (string.IsNullOrWhiteSpace(text)) { return; }
            // Passing v as topLeft lets PlaceElement turn the click into a centre, unless the
            // defaults already carry a nonzero X or Y.
            PlaceElement(h, settings with { Text = text }, v);
        });
    }

    private async Task PlaceImage(PageHost h, PointD v)
    {
        // Cancelling the picker gives an empty list; otherwise only the first file is used.
        var files = await TopLevel.GetTopLevel(this)!.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.T(UiT.DPlaceAnImage),
            FileTypeFilter = [new FilePickerFileType(Loc.T(UiT.DPlaceAnImage)) { Patterns = ["*.png", "*.jpg", "*.jpeg" ] }],
        });
        if (files.Count == 0) { return; }
        byte[] bytes;
        // The whole file is read into memory first; a read failure goes to Status and nothing is
        // placed.
        try { await using var input = await files[0].OpenReadAsync(); using var ms = new MemoryStream(); await input.CopyToAsync(ms); bytes = ms.ToArray(); }
        catch (Exception failure)
        {
            Status?.Invoke(UiT.FImportFailed + failure.Message);
            return;
        }
        // Decoding tests that SkiaSharp can read the bytes and gives the pixel size; the bitmap is
        // disposed when the method ends.
        using var bitmap = SKBitmap.Decode(bytes);
        if (bitmap is null)
        {
            Status?.Invoke(Loc.F(UiT.FCannotUseFile, SysPath.GetFileName(files[0].Path.LocalPath)));
            return;
        }
        // The size is half the pixel dimensions in page units, so a 600×400 image is placed
        // 300×200, centred on the click.
        var (bgra, width, height) = ImageIO.Load(new MemoryStream(bytes));
        var element = Doc.AddImageElement(h.Index, bgra, width, height, Defaults(ElementKind.Image) with { X = v.X, Y = v.Y, Width = bitmap.Width * 0.5, Height = bitmap.Height * 0.5 });
        SelectElement(h, element);
        Status?.Invoke(UiT.PlacedImage);
    }

    private void SelectElement(PageHost h, ElementInfo info)
    {
        // The previous selection is cleared before the fields are replaced; then the adorner is
        // built on the new host and listeners are told.
        ClearSelection(false);
        _selEl = info;
        _selElHost = h;
        BuildElementAdorner();
        RaiseSelectionChanged();
    }

    public bool SelectElement(int page, string id)
    {
        // A page out of range, or an id not found on that page, returns false and leaves the
        // selection unchanged.
        if (page < 0 || page >= _hosts.Count || Doc.GetElement(page, id) is not { } info) { return false; }
        SelectElement(_hosts[page], info);
        return true;
    }

    private bool HasElementSelection => _selEl is not null && _selElHost is not null;

    /// <summary>Whether the selection can be grabbed by handles: a freehand path maps to no single rectangle.</summary>
    private static bool CanGrip(ElementProps p) => p.Kind != ElementKind.Freehand;

    /// <summary>Draws the outline, and — for an element with a rectangle — the four corner handles and the rotation handle.
    /// No-op without a selected element.</summary>
    private void BuildElementAdorner()
    {
        if (_selEl is null || _selElHost is null) { return; }
        // Every adorner part ignores hit testing, so presses reach the page and are matched by
        // distance in BeginSelectElement.
        _elOutline = new Polygon { Stroke = Ui.Red, StrokeThickness = 1.5, Fill = new SolidColorBrush(Ui.RedColor, 0.05), IsHitTestVisible = false };
        _selElHost.Overlay.Children.Add(_elOutline);
        if (CanGrip(_selEl.Props))
        {
            // Four handles in corner order; UpdateElementAdorner places handle i on corner i.
            for (int i = 0; i < 4; i++)
            {
                var border = new Border { Width = HandleSize, Height = HandleSize, Background = Brushes.White, BorderBrush = Ui.Red, BorderThickness = new Thickness(1.5), IsHitTestVisible = false };
                _elHandles.Add(border);
                _selElHost.Overlay.Children.Add(border);
            }
            _rotateStem = new Line { Stroke = Ui.Red, StrokeThickness = 1.2, IsHitTestVisible = false };
            _rotateKnob = new Ellipse { Width = 12, Height = 12, Fill = Brushes.White, Stroke = Ui.Red, StrokeThickness = 1.5, IsHitTestVisible = false };
            _selElHost.Overlay.Children.Add(_rotateStem);
            _selElHost.Overlay.Children.Add(_rotateKnob);
        }
        // Positions are set here once; later changes only call UpdateElementAdorner.
        UpdateElementAdorner();
    }

    /// <summary>The selection as it is now: the drag's move/rotate/resize, else the element's stored properties.</summary>
    private ElementProps CurrentElementProps => _grabNow ?? _selEl!.Props;

    /// <summary>In canvas pixels.</summary>
    private PointD[] ScreenCorners(ElementProps p)
        => ElementGeometry.Corners(p).Select(c => new PointD(c.X * Zoom, c.Y * Zoom)).ToArray();

    /// <summary>Where the rotation handle sits now: beyond the mid-point of the top edge, on its outer side.</summary>
    private PointD RotateKnobAt(ElementProps p)
    {
        var c = ScreenCorners(p);
        // Top edge direction, screen coordinates: from corner 0 (top-left) to corner 1 (top-right).
        var mid = new PointD((c[0].X + c[1].X) / 2, (c[0].Y + c[1].Y) / 2);
        // For an unrotated box, corner 0 to corner 1 runs left to right, so dx > 0 and dy = 0; the
        // normal (0, -1) then points up, and the knob sits RotateReach pixels above the middle of
        // the top edge.
        double dx = c[1].X - c[0].X, dy = c[1].Y - c[0].Y, length = Math.Sqrt(dx * dx + dy * dy);
        // Outward normal of the top edge, screen coordinates: (dy, -dx)/|top|.
        double vx = length < .01 ? 0 : dy / length, vy = length < .01 ? -1 : -dx / length;
        // When the top edge is under 0.01 pixel long its direction is undefined, so straight up
        // (0, -1) is used instead.
        return new PointD(mid.X + vx * RotateReach, mid.Y + vy * RotateReach);
    }

    /// <summary>Moves the adorner's parts to where the element now is. Cheap; called on every drag move.</summary>
    private void UpdateElementAdorner()
    {
        // There is nothing to move without a selection or before BuildElementAdorner has made the
        // outline.
        if (_selEl is null || _elOutline is null) { return; }
        var p = CurrentElementProps;
        var c = ScreenCorners(p);
        _elOutline.Points = c.Select(q => new Point(q.X, q.Y)).ToList();
        // Handles exist only for grippable kinds; for a path or SVG the list is empty and this
        // loop does nothing.
        for (int i = 0; i < _elHandles.Count && i < 4; i++)
        {
            // Each handle's top-left is set 5 pixels up and to the left of its corner.
            Canvas.SetLeft(_elHandles[i], c[i].X - 5); Canvas.SetTop(_elHandles[i], c[i].Y - 5);
        }
        if (_rotateKnob is not null && _rotateStem is not null)
        {
            // The stem runs from the midpoint of the top edge to the knob's centre, and the knob
            // is positioned by its centre using its own size.
            var knob = RotateKnobAt(p);
            _rotateStem.StartPoint = new Point((c[0].X + c[1].X) / 2, (c[0].Y + c[1].Y) / 2);
            _rotateStem.EndPoint = new Point(knob.X, knob.Y);
            Canvas.SetLeft(_rotateKnob, knob.X - _rotateKnob.Width / 2); Canvas.SetTop(_rotateKnob, knob.Y - _rotateKnob.Height / 2);
        }
    }

    private void RemoveElementAdorner()
    {
        if (_selElHost is not null)
        {
            // Nulls are filtered out, so this works whether or not the element had handles and a
            // rotation knob.
            foreach (var c in new Control?[] { _elOutline, _rotateStem, _rotateKnob }.Concat(_elHandles).OfType<Control>())
            {
                _selElHost.Overlay.Children.Remove(c);
            }
        }
        // The fields are cleared even without a host, so the next BuildElementAdorner starts from
        // an empty handle list.
        _elOutline = null; _rotateStem = null; _rotateKnob = null; _elHandles.Clear();
    }

    /// <summary>
    /// Starts a drag on the selection or picks the element under the click. The rotation knob is tested first, then the corner
    /// handles, then the selected element's own shape (only if it is the topmost element there); otherwise the element under the
    /// click is selected and grabbed for a move. A double click on a text element opens its editor instead.
    /// </summary>
    private bool BeginSelectElement(PageHost h, PointD v, int clicks)
    {
        // Grab state is reset first, so an early false return leaves no drag in progress.
        _grab = Grab.None;
        _grabMoved = false;
        // For example, at Zoom 2 one pixel is 0.5 page units, so the 4-pixel band below is 2
        // units.
        var pixel = 1 / Zoom;                    // one screen pixel, in page units
        if (_selEl is not null && _selElHost == h)
        {
            var props = _selEl.Props;
            if (CanGrip(props))
            {
                // The knob gets 4 pixels more reach than a corner handle, and it is tested before
                // the corners.
                if (Distance(new PointD(v.X * Zoom, v.Y * Zoom), RotateKnobAt(props)) <= HandleSize + 4)
                {
                    _grab = Grab.Rotate;
                    _grabStart = props;
                    return true;
                }
                var c = ScreenCorners(props);
                // The first corner within HandleSize pixels wins, in corner order.
                for (int i = 0; i < 4; i++)
                {
                    if (Distance(new PointD(v.X * Zoom, v.Y * Zoom), c[i]) <= HandleSize)
                    {
                        _grab = Grab.Corner;
                        _grabCorner = i;
                        _grabStart = props;
                        return true;
                    }
                }
            }
            if (ElementGeometry.Hits(props, v, 4 * pixel))      // anywhere inside the shape, or a line's 4px band
            {
                // A press inside the selection grabs it only when the topmost element at the
                // point, with a tolerance of 3, is this one; otherwise an element drawn above it
                // is picked further down.
                var top = Doc.ElementAt(h.Index, v, 3)?.Id;
                if (top is not null && top == _selEl.Id)
                {
                    _grab = Grab.Move;
                    _grabStart = props;
                    // A double click on text opens the editor and cancels the grab, but the press
                    // still counts as handled.
                    if (clicks >= 2 && props.IsTextKind) { BeginEditElementText(h, _selEl); _grab = Grab.None; }
                    return true;
                }
            }
        }
        // Anything else picks the topmost element within 4 screen pixels; a miss returns false and
        // keeps the current selection.
        var info = Doc.ElementAt(h.Index, v, 4 * pixel);
        if (info is null) { return false; }
        ClearSelection(false);
        SelectElement(h, info);
        _grab = Grab.Move;
        // The new element is grabbed for a move at once, so pressing and dragging an unselected
        // element moves it in one gesture.
        _grabStart = info.Props;
        Status?.Invoke(StatusFor(info));
        if (clicks >= 2 && info.Props.IsTextKind) { BeginEditElementText(h, info); _grab = Grab.None; }
        return true;
    }

    /// <summary>
    /// With a drawing tool, a press on the selection's handles or body, or (for text, stamp and signature) on an element of the
    /// tool's own kind, grabs it instead of placing a new element.
    /// </summary>
    private bool GrabInsteadOfPlacing(PageHost h, PointD v, int clicks)
    {
        _grab = Grab.None;
        // Only tools that map to an element kind can grab; the rest return false.
        if (ToolSettings.KindOf(Tool) is not { } kind) { return false; }
        // Four screen pixels, in page units.
        var pixel = 4 / Zoom;
        if (_selEl is not null && _selElHost == h)
        {
            var props = _selEl.Props;
            var at = new PointD(v.X * Zoom, v.Y * Zoom);
            // These tests mirror BeginSelectElement's, so when they pass, the delegated call grabs
            // the selection instead of placing a new element.
            if ((CanGrip(props) && (Distance(at, RotateKnobAt(props)) <= HandleSize + 4 || ScreenCorners(props).Any(_ => Distance(at, _) <= HandleSize + 4)))
                || (ElementGeometry.Hits(props, v, pixel) && Doc.ElementAt(h.Index, v, 3)?.Id == _selEl.Id))
            {
                return BeginSelectElement(h, v, clicks);
            }
        }
        // Only these three tools grab an existing element of their own kind; with the stamp tool,
        // a press on a stamp selects it, while a press on a text box places a new stamp.
        if (Tool is Tool.AddText or Tool.Stamp or Tool.Signature
            && Doc.ElementAt(h.Index, v, pixel) is { } element && element.Props.Kind == kind)
        {
            return BeginSelectElement(h, v, clicks);
        }
        return false;
    }

    private static double Distance(PointD a, PointD b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    private static string StatusFor(ElementInfo e) => e.Props.IsSetKind ? UiT.StatusSelectedSet : UiT.StatusSelected;

    /// <summary>Moves, rotates, or resizes a selected element with the mouse held down.</summary>
    private void DragElement(PointD v, bool shift)
    {
        // _grabStart is set only by a press that grabbed, so moves without a grab do nothing.
        if (_selEl is null || _grabStart is null) { return; }
        var start = _grabStart;
        switch (_grab)
        {
            case Grab.Move:
                // The offset from _dragStart is applied to the props as they were at the press, so
                // errors do not build up over many moves.
                _grabNow = ElementGeometry.Moved(start, v.X - _dragStart.X, v.Y - _dragStart.Y);
                // It counts as a real move only once the Manhattan distance reaches 1.5 screen
                // pixels; at Zoom 1.5 that is 1 page unit.
                _grabMoved = Math.Abs(v.X - _dragStart.X) + Math.Abs(v.Y - _dragStart.Y) >= 1.5 / Zoom;
                break;
            case Grab.Rotate:
                // This is the angle from the element's centre (start.X, start.Y) to the pointer,
                // plus 90: a pointer straight above the centre gives Atan2 -90°, so the rotation
                // is 0.
                double aligned = Math.Atan2(v.Y - start.Y, v.X - start.X) * 180 / Math.PI + 90;
                if (shift) { aligned = Math.Round(aligned / 15) * 15; }    // 15° stops; Shift snaps the rotation
                // The rotation is normalized here; with Shift, 37° becomes round(2.47)×15 = 30°.
                _grabNow = (start with { Rotation = aligned }).Normalized();
                _grabMoved = true;
                break;
            case Grab.Corner:
            {
                // The pointer is mapped into the element's unrotated frame, where the centre is
                // the origin.
                var local = ElementGeometry.ToLocal(start, v);
                // Corners 1 and 2 lie on the +x side and corners 2 and 3 on the +y side; the
                // corner opposite the dragged one stays fixed.
                double x = _grabCorner is 1 or 2 ? 1 : -1;
                double y = _grabCorner is 2 or 3 ? 1 : -1;
                double half = Math.Max(.5, start.Width / 2), halfY = Math.Max(.5, start.Height / 2);
                var opposite = new PointD(-x * half, -y * halfY);
                // Sizes never drop below 4, and half sizes of at least 0.5 keep a zero-size start
                // usable. Example: dragging corner 2 of a 100×40 box to local (70, 30) gives
                // opposite (-50, -20), width 120 and height 50.
                double width = Math.Max(4, Math.Abs(local.X - opposite.X)), height = Math.Max(4, Math.Abs(local.Y - opposite.Y));
                // A text element and a signature keep their proportions unless Shift is held; other kinds keep them only with Shift.
                if ((start.IsTextKind || start.Kind == ElementKind.Signature ? !shift : shift) && start.Width > .01 && start.Height > .01)
                { double ratio = Math.Max(width / start.Width, height / start.Height); width = start.Width * ratio; height = start.Height * ratio; }
                // Keeping proportions takes the larger scale: in that example max(1.2, 1.25) =
                // 1.25 gives 125×50, and the centre becomes local (12.5, 5), which is mapped back
                // to the page.
                var center = ElementGeometry.ToPage(start, opposite.X + x * width / 2, opposite.Y + y * height / 2);
                _grabNow = ElementGeometry.Resized(start, width, height, center);
                _grabMoved = true;
                break;
            }
        }
        // Only the adorner follows the drag; the document is untouched until FinishElementDrag.
        UpdateElementAdorner();
    }

    /// <summary>Releases the drag: commits the new geometry to the document (one undo step) — unless the mouse has not really moved.</summary>
    private void FinishElementDrag()
    {
        // All grab state is copied into locals and reset first, so a failing commit below cannot
        // leave a drag running.
        var move = _grabNow;
        var moved = _grabMoved;
        var grabbed = _grab;
        _grab = Grab.None;
        _grabNow = null;
        _grabStart = null;
        _grabMoved = false;
        // A click without real movement commits nothing and just redraws the adorner at the stored
        // props.
        if (_selEl is null || move is null || !moved) { UpdateElementAdorner(); return; }
        var start = _selEl.Props;
        var change = move;
        // Only a move of a set element is rewritten; for example, a move from X 100 to 130 adds 30
        // to OffsetX. A rotation or resize is applied as computed.
        if (start.IsSetKind && grabbed == Grab.Move)
        {
            // An element of a set is moved through its offsets, so every page it shows on moves alike.
            change = start with { OffsetX = start.OffsetX + (move.X - start.X), OffsetY = start.OffsetY + (move.Y - start.Y) };
        }
        // The lambda ignores its argument and returns the computed props; on failure the adorner
        // is redrawn at the stored props.
        if (!ChangeSelected(p => change, null)) { UpdateElementAdorner(); }
    }

    /// <summary>
    /// Applies a change to the selected element as one undo step; a change that leaves the element as it was is no step at all.
    /// </summary>
    /// <param name="change">Derived from the element's current properties.</param>
    /// <param name="coalesce">
    /// Consecutive changes with this value, made within four seconds, become a single undo step. The slider fields use this to make a
    /// whole drag one step; a combo box change has no such key, so each selection is its own step.
    /// </param>
    public bool ChangeSelected(Func<ElementProps, ElementProps> change, string? coalesce = null)
    {
        var sel = _selEl;
        if (sel is null || _selElHost is null) { return false; }
        // Normalized before the comparison, so a change that normalizes back to the current props
        // counts as none.
        var next = change(sel.Props).Normalized();
        // Sameness is judged on the JSON form; an unchanged element returns true with no mutation
        // and no undo step.
        if (next.ToJson() == sel.Props.ToJson()) { return true; }
        ElementInfo? updated = null;
        var wholeSet = sel.Props.IsSetKind;     // an element of a set shows on every page of the set: the change belongs to every copy
        var page = sel.Page;
        // A set change is recorded with page -1, a single element with its own page; coalesce is
        // passed on to Applied's merging.
        if (!Mutate(() => updated = wholeSet
                ? Doc.UpdateElementSet(sel.Props.Set!, next) > 0 ? Doc.GetElement(page, sel.Id) : null
                : Doc.UpdateElement(page, sel.Id, next), wholeSet ? -1 : page, false, coalesce)
            || updated is null) { RefreshSelectedElement(); return false; }
        _selEl = updated;
        // The adorner is rebuilt rather than moved, so it matches the updated element.
        RemoveElementAdorner();
        BuildElementAdorner();
        // When the active tool draws this kind, the edited style becomes that tool's default after
        // ForNextTime strips it; set elements and signatures never change the defaults.
        if (ToolSettings.KindOf(Tool) is { } drawing && updated.Props.Kind == drawing
            && updated.Props is { IsSetKind: false, Kind: not ElementKind.Signature })
        { _settings.SetDefault(updated.Props.Kind, ForNextTime(updated.Props)); }
        ahy?.Invoke();
        return true;
    }

    /// <summary>A drawing tool's own previous values, kept for its next element: position, size and points are cleared.
    /// A text element's `Text` is emptied, as a fresh text element's is.</summary>
    internal static ElementProps ForNextTime(ElementProps p)
        => p with { X = 0, Y = 0, Width = 0, Height = 0, Points = [], Set = null, Text = p.Kind == ElementKind.Text ? "" : p.Text };

    /// <summary>Re-reads the selected element from the document and rebuilds its adorner; clears the selection if it is gone.</summary>
    private void RefreshSelectedElement()
    {
        if (_selEl is null || _selElHost is null) { return; }
        ElementInfo? info = null;
        // A lookup that throws is treated like a missing element, so the selection is cleared
        // instead of the failure spreading.
        try { info = Doc.GetElement(_selEl.Page, _selEl.Id); }
        catch (Exception) { info = null; }
        if (info is null) { ClearSelection(); return; }
        _selEl = info;
        RemoveElementAdorner();
        BuildElementAdorner();
        ahy?.Invoke();
    }

    /// <summary>Deletes the selected element; an element of a set is deleted from every page of the set.</summary>
    public bool DeleteSelectedEverywhere()
    {
        var sel = _selEl;
        if (sel is null) { return false; }
        // sel and set are captured before the selection is cleared, so the deletion below still
        // knows its target.
        var set = sel.Props.Set;
        ClearSelection();
        if (set is null)
        {
            // A single element is deleted on its own page, and only that page is redrawn.
            return Mutate(() => Doc.DeleteElement(sel.Page, sel.Id), sel.Page);
        }
        // Every copy of the set goes in one mutation, recorded with page -1, so one undo restores
        // them all.
        return Mutate(() => Doc.DeleteElementSet(set), -1);
    }
}
