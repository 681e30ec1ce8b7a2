/*
 * Draws each page's overlay boxes and handles selecting, moving, resizing, deleting and restyling
 * page objects, filling form fields, editing text in place and applying redaction marks. Overlay
 * boxes live in each host's mark layer and are rebuilt only when the shared _markVersion counter
 * changes, so any state that should show on the page must bump it before UpdateVisible runs.
 * Document changes go through Mutate, usually with a page number, and all share one inline editor
 * whose commit callback decides what to write. Selection state (_sel, _selHost, _selRect,
 * _selOrig, _selMode) is shared by the pointer handlers, which rely on it being set by BeginSelect
 * before drag and finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using WindowsPdf.Core;

namespace WindowsPdf.App;

/// <summary>
/// Continuous-scrolling multi-page view with a selection tool and pointer state.
/// Holds one <see cref="PageHost"/> per page; each host renders its page's cached
/// bitmap into an image sized to that page's aspect.
/// </summary>
internal sealed partial class DocumentView : UserControl
{
    /// <summary>
    /// Rebuilds the whole mark layer for h, then stamps it with _markVersion, so a host is redrawn
    /// at most once per version. Boxes are added in a fixed order, so later ones such as the
    /// text-selection highlight sit above tool tints and redaction marks.
    /// </summary>
    private void DrawMarks(PageHost h)
    {
        if (h.MarkStamp == _markVersion) return;           // already drawn for this version
        h.MarkStamp = _markVersion;
        // Nothing is drawn incrementally: the layer always holds exactly the boxes for the current
        // version.
        h.MarkLayer.Children.Clear();
        // Editable text under the Edit-text tool (ISO 32000-2:2020 §9.4): each paragraph,
        // tinted green like Adobe's text-edit mode.
        if (Tool == Tool.EditText) try
        {
            // If listing paragraphs or scan lines throws, the rest of this group is dropped
            // silently, while the groups below still draw.
            foreach (var p in Doc.ListParagraphs(h.Index))
                Box(p.Bounds, s_editableFill, s_editableStroke);
            if (HasOcrLicence())
                foreach (var l in ScanLinesOn(h.Index))
                    Box(l.Bounds, s_editableFill, s_editableStroke);
        }
        catch (Exception) { }
        // Editable form fields under the Fill-form tool (ISO 32000-2:2020 §12.7.4): each
        // widget, tinted blue like Adobe's fill-form mode.
        if (Tool == Tool.FillForm) try
        {
            // Read-only and signature fields get no tint, which matches ActivateField refusing to
            // edit both.
            foreach (var f in Doc.GetFormFields(h.Index))
                if (!f.ReadOnly && f.Kind != FormFieldKind.Signature)
                    Box(f.Bounds, s_fieldFill, s_editableStroke);
        }
        catch (Exception) { }
        // Scanned page — the Select tool shows each detected text line's box, to show what Edit text finds.
        if (Tool == Tool.Select && HasOcrLicence())
            foreach (var line in ScanPiecesOn(h.Index))
                Box(line, null, s_editableStroke);   // outline only
        // Link marquees (§12.3.2) — blue-tinted boxes on the link rectangle, only for the Link tool,
        // so the user sees exactly what will be hyperlinked.
        if (Tool == Tool.Link) foreach (var l in LinksOn(h.Index).Where(l => !l.FromText))
                Box(l.Bounds, s_editableFill, s_editableStroke);
        // Pending redaction marks are drawn under every tool, so they stay visible until applied
        // or cleared.
        foreach (var (page, r) in _redactions)
            if (page == h.Index) Box(r, s_redactFill, Ui.Red);
        // Field outlines, by tool.
        if (IsFieldTool(Tool)) try { DrawFieldOutlines(h); } catch (Exception) { }
        DrawMeasuring(h);
        // The text selection belongs to _selPage only, so every other page skips it.
        if (_textSel is not null && _selPage == h.Index)
            foreach (var r in _textSel.Rects)
                Box(r, s_selectionBrush, null);

        // Maps a page-space rectangle to view pixels by multiplying by Zoom. For example, (10, 20)
        // sized 100×12 at Zoom 1.5 becomes a border at (15, 30) sized 150×18. A null stroke gives
        // a zero border, and hit testing is off so clicks reach the page below.
        void Box(RectD r, IBrush? fill, IBrush? stroke)
        {
            var b = new Border
            {
                Background = fill, BorderBrush = stroke, BorderThickness = new Thickness(stroke is null ? 0 : 1),
                Width = r.Width * Zoom, Height = r.Height * Zoom, IsHitTestVisible = false,
            };
            Canvas.SetLeft(b, r.X * Zoom); Canvas.SetTop(b, r.Y * Zoom);
            h.MarkLayer.Children.Add(b);
        }
    }

    /// <summary>A point just inside the left edge of <paramref name="bounds"/>, vertically centred —
    /// used to find the same text object again after it changed.</summary>
    private static PointD AnchorOf(RectD bounds) =>
        new(bounds.X + Math.Min(4, bounds.Width / 2), bounds.Y + bounds.Height / 2);

    /// <summary>Applies a font, size and/or colour to the selected text element, the selected text
    /// object, the text selection, or else the last edited text. Returns how many objects changed.</summary>
    public int ApplyStyle(string? font = null, float? size = null, Rgba? color = null)
    {
        // With nothing to change it returns before any mutation, so no empty undo step is
        // recorded.
        if (font is null && !size.HasValue && !color.HasValue) return 0;
        if (!_canEdit()) return 0;
        // The open edit is written first, so the restyle acts on the edited text rather than on
        // the text from before the edit.
        if (_editor is not null && _editingExisting.HasValue) CommitEditor();   // the open edit lands first
        // A selected text element wins over every other target and is restyled as one change
        // through ChangeSelected.
        if (_selEl is { } el && el.Props.IsTextKind)
            return ChangeSelected(p => p.WithStyle(font, size, color), null) ? 1 : 0;
        // Targets are page positions rather than object indexes, because the restyle calls find
        // the object by the point they are given.
        var targets = new List<(int Page, PointD At)>();
        bool fromObject = false, fromText = false;
        // Priority: a selected text object, then a text selection, then the last edited text. Only
        // the first available source is used.
        if (_sel is { Kind: PdfObjectKind.Text } && _selHost is not null)
        {
            targets.Add((_selHost.Index, AnchorOf(_sel.Bounds)));
            fromObject = true;
        }
        else if (_textSel is not null && _selPage >= 0)
        {
            // Every text object under the selection rectangles becomes its own target.
            foreach (var o in Doc.TextObjectsIn(_selPage, _textSel.Rects))
                targets.Add((_selPage, AnchorOf(o.Bounds)));
            fromText = true;
        }
        else if (_lastEdited is { } last) targets.Add(last);
        if (targets.Count == 0) return 0;
        var restyled = new List<(int Page, PdfObjectInfo Obj)>();
        int viaItems = 0;
        // All targets change inside one Mutate, so they form one undo step. If Mutate reports
        // failure, nothing is refreshed and 0 is returned.
        if (!Mutate(() =>
        {
            foreach (var (page, at) in targets)
            {
                // When no whole text object restyles at that point, the individual items there are
                // tried instead, and those are only counted, not collected.
                if (Doc.HitTest(page, at, true) is { } obj) restyled.Add((page, Doc.GetObject(page, Doc.RestyleText(page, obj.Index, font, size, color))));
                else viaItems += RestyleElementAt(page, at, font, size, color) ? 1 : 0;
            }
        })) return 0;
        // Only items changed, so there is no object to reselect. The pages are redrawn and the
        // item count is returned.
        if (restyled.Count == 0)
        {
            if (viaItems > 0) Invalidate(-1);
            return viaItems;
        }
        // The selected object is replaced by its restyled version, so the adorner follows bounds
        // that may have grown or shrunk with the new font or size.
        if (fromObject && _selHost is not null)
        {
            _sel = restyled[0].Obj;
            _selRect = _selOrig = _sel.Bounds;
            UpdateAdorner();
        }
        else if (fromText)
        {
            // The text selection is rebuilt from the restyled objects' text and bounds. Bumping
            // _markVersion makes DrawMarks repaint the highlight.
            _textSel = new WindowsPdf.Core.TextSelection(
                string.Join(Strings.TextSelectionSeparator, restyled.Select(r => r.Obj.Text)),
                restyled.Select(r => r.Obj.Bounds).ToList());
            _markVersion++;
        }
        else _lastEdited = (restyled[0].Page, AnchorOf(restyled[0].Obj.Bounds));
        Invalidate(-1);
        // The count is of restyled objects. Items counted in viaItems are left out once any object
        // changed.
        return restyled.Count;
    }

    /// <summary>Under Fill-form, clicking a form field edits its value in place, as Adobe does
    /// (ISO 32000-2:2020 §12.7.4): check boxes and radio buttons toggle, push buttons hand their
    /// name on, choices open a dropdown, text fields open an inline box.</summary>
    private void ActivateField(PageHost h, PointD v)
    {
        // Looks up the field under v. Every branch below acts on this one field and then returns.
        var f = Doc.FormFieldAt(h.Index, v);
        if (f is null || f.Kind == FormFieldKind.Signature)     // not a field, or signed
        {
            // An empty result may be a failed enumeration, not an unfilled page — say which.
            Status?.Invoke(Doc.GetFormFields(h.Index).Count == 0
                ? Strings.FormFieldsCouldNotRead
                : Strings.PdfNoFieldHint);
            return;
        }
        // The message is the field name placed between two fixed strings.
        if (f.ReadOnly) { Status?.Invoke(Strings.PdfFieldReadOnly + f.Name + Strings.PdfFieldReadOnly2); return; }
        if (f.Kind == FormFieldKind.PushButton) { SignatureBoxClicked?.Invoke(f.Name); return; }      // a push button runs its action
        // Any field with a date format gets the date picker before its kind is looked at, so this
        // applies even to text or choice fields.
        if (f.DateFormat is not null) { ShowDatePicker(h, f); return; }
        // Page and field index are copied to locals so the callbacks below capture plain numbers
        // rather than the host or field.
        int page = h.Index, index = f.Index;
        if (f.Kind is FormFieldKind.CheckBox or FormFieldKind.RadioButton)
        {
            // A checked check box turns off and an unchecked one turns on. A radio button always
            // sets on, so clicking a selected radio leaves it selected.
            bool on = f.Kind == FormFieldKind.RadioButton || !f.Checked;   // a radio button only turns on
            Mutate(() => Doc.SetFieldChecked(page, index, on), page);
            return;
        }
        if (f.Kind is FormFieldKind.ComboBox or FormFieldKind.ListBox)
        {
            // A dropdown over the field (ISO 32000-2:2020 §12.7.4.4); picking an option commits.
            if (f.Options.Count > 0)
            {
                // One choice editor at a time.
                CloseChoiceEditor();
                // The dropdown is at least 120 px wide with a font of at least 10. For example, a
                // field 60 units wide at Zoom 1 gets 120 px, and one 200 wide at Zoom 1.5 gets
                // 300. If the current value is not among the options, nothing starts selected.
                var combo = new ComboBox
                {
                    ItemsSource = f.Options,
                    SelectedItem = f.Options.Contains(f.Value) ? f.Value : null,
                    Width = Math.Max(120, f.Bounds.Width * Zoom),
                    MinHeight = 0,
                    FontSize = Math.Max(10, 11 * Zoom),
                };
                Canvas.SetLeft(combo, f.Bounds.X * Zoom); Canvas.SetTop(combo, f.Bounds.Y * Zoom);
                // The combo removes itself before writing, so a pick both closes it and commits
                // the chosen string.
                combo.SelectionChanged += (_, _) =>
                {
                    CloseChoiceEditor();
                    if (combo.SelectedItem is string s) Mutate(() => Doc.SetFieldChoice(page, index, f.Options.ToList().IndexOf(s)), page);   // the value, not on/off
                };
                _choiceEditor = combo;
                h.Overlay.Children.Add(combo);
                // Opening the list is deferred to background priority, so it runs after the combo
                // has been added to the overlay.
                Avalonia.Threading.Dispatcher.UIThread.Post(() => combo.IsDropDownOpen = true,
                    Avalonia.Threading.DispatcherPriority.Background);
                return;
            }
        }
        // a box for the typed value — sized like the wide Edit-text box
        string original = f.Value;
        // Choice fields with no options fall through to this text box as well. Font size is 62% of
        // the field height, clamped to 8..14: a height of 20 gives 12.4, 40 gives 14, and 10 gives
        // 8.
        var tb = MakeEditor(Math.Clamp(f.Bounds.Height * 0.62, 8, 14), Ui.Ink, f.Multiline);
        tb.Text = original;
        // The width never drops below 60 px. The minimum height matches the field, so the box
        // covers it fully.
        tb.Width = Math.Max(60, f.Bounds.Width * Zoom);
        tb.MinHeight = f.Bounds.Height * Zoom;
        Canvas.SetLeft(tb, f.Bounds.X * Zoom); Canvas.SetTop(tb, f.Bounds.Y * Zoom);
        // Only a change in trimmed text writes anything, so leading or trailing spaces alone never
        // change the field. A null original counts as empty.
        ShowEditor(h, tb, text => { if (text.Trim() != (original ?? "").Trim()) Mutate(() => Doc.SetFieldText(page, index, text), page); });
    }

    /// <summary>Closes an open dropdown. Safe to leave the choice as-is.</summary>
    private void CloseChoiceEditor()
    {
        // Removes the combo from whichever canvas holds it and forgets it, so the next field can
        // open its own dropdown.
        if (_choiceEditor?.Parent is Canvas c) c.Children.Remove(_choiceEditor);
        _choiceEditor = null;
    }

    /// <summary>Pending (not yet applied) redaction marks.</summary>
    public int PendingRedactions => _redactions.Count;

    /// <summary>Number of distinct pages that have at least one pending redaction mark.</summary>
    public int PendingRedactionPages => _redactions.Select(r => r.Item1).Distinct().Count();

    /// <summary>Adds redaction areas (page coords) for a page and tints them. Applied on save
    /// via <see cref="ApplyRedactions()"/> (ISO 32000-2:2020 §12.5.6.23).</summary>
    public void MarkForRedaction(int page, IEnumerable<RectD> areas)
    {
        // Marks are appended as they come: duplicates and overlapping areas are kept as separate
        // entries.
        foreach (var r in areas) _redactions.Add((page, r));
        // The version is bumped before UpdateVisible so DrawMarks repaints the new tints rather
        // than skipping on its stamp.
        _markVersion++;
        UpdateVisible();
        Status?.Invoke($"{_redactions.Count} mark(s) — Ctrl+S removes and redraws the boxed text for good");
    }
    public void ClearRedactions()
    {
        // A mark selection holds an index into _redactions, so it is dropped before the list
        // empties rather than left pointing past its end.
        if (_selMark >= 0) ClearSelection();   // a mark selection indexes into _redactions
        _redactions.Clear();
        _markVersion++;
        UpdateVisible();
    }
    /// <summary>Irreversibly removes the marked content from the document.</summary>
    public List<RedactionReport> ApplyRedactions() => ApplyRedactions(change => Task.FromResult(Mutate(change))).GetAwaiter().GetResult();

    /// <summary><paramref name="run"/> receives each page's redaction as one mutation and returns
    /// whether it was applied; the counts are known only after that mutation actually runs.</summary>
    public async Task<List<RedactionReport>> ApplyRedactions(Func<Action, Task<bool>> run)
    {
        var reports = new List<RedactionReport>();
        // With no marks it returns an empty list without running any mutation or redraw.
        if (_redactions.Count == 0) return reports;
        // Works from a copy of the marks, grouped by page. For example, (2,A), (0,B), (2,C) gives
        // page 2 → [A, C] and page 0 → [B].
        var all = _redactions.ToList();
        var byPage = all.GroupBy(r => r.Item1).ToDictionary(g => g.Key, g => g.Select(r => r.Item2).ToList());

        // The per-page step run for each marked page below. rp is assigned inside the action,
        // so it stays null unless run actually executed the change.
        async Task<int> RemoveAreasOnPage(int page, List<RectD> areas, string? subject = null)
        {
            RedactionReport? rp = null;
            // Resumes on the captured context, since the continuation updates the report list and
            // the status text.
            var ok = await run(() => rp = Doc.Redact(page, areas)).ConfigureAwait(true);
            // A declined change or a null report counts as zero removals and adds no report.
            if (!ok || rp is null) return 0;
            reports.Add(rp);
            int removed = rp.RemovedText + rp.Images + rp.Other + rp.Annots;
            Status?.Invoke((subject is null
                ? $"Redacted: {removed} object(s) removed, {rp.Trimmed} text object(s) trimmed"
                : $"Removed {subject}: {removed} object(s), {rp.Trimmed} text object(s) trimmed") + " — ✎ = rule" + (rp.Images > 0 ? $" · {rp.Images} image(s) removed"
                : rp.Unclean > 0 ? $" · {rp.Unclean} text object(s) could not be removed cleanly" : ""));
            // Only the removed-object count goes back to the caller. Character and bitmap counts
            // stay in the report.
            return removed;
        }

        // The pages are redacted one after another, in page order.
        foreach (var (page, areas) in byPage.OrderBy(p => p.Key)) await RemoveAreasOnPage(page, areas).ConfigureAwait(true);
        // The marks are cleared once finalising finishes, whatever the per-page counts were, and
        // the version bump makes the tints disappear.
        _redactions.Clear();
        _markVersion++;
        UpdateVisible();
        return reports;
    }

    /// <summary>View-space point → the named page's view space (for placing a popup).</summary>
    internal Avalonia.Point? PagePointIn(Avalonia.Visual relativeTo, int page, PointD viewPoint)
    {
        // A page index past the last host gives null instead of a point.
        if (page >= _hosts.Count) return null;
        // The edit box is parented to the overlay, so place it through the visual tree.
        return _hosts[page].Overlay.TranslatePoint(
            new Avalonia.Point(viewPoint.X * Zoom, viewPoint.Y * Zoom), relativeTo);
    }
    /// <summary>Starts a selection at <paramref name="v"/>.</summary>
    private void BeginSelect(PageHost h, PointD v, int clicks = 1)
    {
        // An existing annotation under the pointer wins (select → move/resize → delete),
        // since its marquee hides behind the page raster.
        if (BeginSelectAnnotation(h, v)) return;
        // A native PDF rule under the pointer — same grab/move/resize/delete model as drawn rules.
        if (BeginSelectElement(h, v, clicks)) return;
        // Grab handle of the active selection (near its bottom-right corner)?
        if (_sel is not null && ReferenceEquals(_selHost, h))
        {
            // The grab radius is 9 device pixels expressed in page units: at Zoom 2 it is 4.5
            // units.
            double hr = 9 / Zoom;                                  // grab radius, device px → page units
            // The corner test comes before the inside test, because the handle corner also lies
            // inside the rectangle and would otherwise always start a move.
            if (Math.Abs(v.X - _selRect.Right) <= hr && Math.Abs(v.Y - _selRect.Bottom) <= hr) { _selMode = SelMode.Resize; _selOrig = _selRect; return; }
            if (_selRect.Contains(v))                              // inside it → move
            { _selMode = SelMode.Move; _selOrig = _selRect; return; }
        }
        // Character-level text is excluded here, so a hit is a whole object.
        var hit = Doc.HitTest(h.Index, v, textOnly: false);
        // An empty hit, or the full-page background of a scan, lets a scanned text piece claim the
        // click instead.
        if (hit is null || IsScanBackground(h, hit))
        {
            if (BeginSelectScanPiece(h, v)) return;
            hit = null;                                            // a scan's full-page background isn't selectable
        }
        // The previous selection and its adorners go before a new one is set up, including when
        // nothing was hit.
        ClearSelection();
        if (hit is null) { _dragging = false; return; }
        // _selOrig starts equal to _selRect, so FinishSelectionDrag treats a click with no drag as
        // nothing to move.
        _sel = hit; _selHost = h; _selRect = _selOrig = hit.Bounds; _selMode = SelMode.Move;
        ShowSelectionBox(h);
        Status?.Invoke($"{hit.Kind} (drag to move/resize · drag outside to marquee · Ctrl+Z undoes · Del deletes)");
    }

    /// <summary>Shows the move/resize outline for the current selection on its page host.</summary>
    private void ShowSelectionBox(PageHost h)
    {
        // Neither outline nor handle takes hits, so pointer events keep reaching the page and the
        // selection logic.
        _adorner = new Border { BorderBrush = Ui.Red, BorderThickness = new Thickness(1.5), IsHitTestVisible = false,
            Background = new SolidColorBrush(Ui.RedColor, 0.06) };
        _handle = new Border { Width = HandleSize, Height = HandleSize, Background = Brushes.White, BorderBrush = Ui.Red, BorderThickness = new Thickness(1.5), IsHitTestVisible = false };
        h.Overlay.Children.Add(_adorner); h.Overlay.Children.Add(_handle);
        UpdateAdorner();
    }

    /// <summary>Drags the active selection box: move keeps size; resize keeps the object's
    /// proportions unless <paramref name="freeAspect"/> (Alt) allows free distortion.</summary>
    private void DragSelection(PointD v, bool freeAspect)
    {
        // Acts only while a move or resize started by BeginSelect is in progress, for either an
        // object or a scanned piece.
        if ((_sel is null && !_piece.HasValue) || _selMode == SelMode.None) return;
        // Moves by the pointer's offset from the drag start: an original at (10, 10), start (15,
        // 15) and pointer (25, 20) give (20, 15).
        if (_selMode == SelMode.Move) _selRect = _selOrig with { X = _selOrig.X + v.X - _dragStart.X, Y = _selOrig.Y + v.Y - _dragStart.Y };
        else
        {
            // Resize keeps the top-left corner fixed and never goes below 4 units on either side.
            double w = Math.Max(4, v.X - _selOrig.X), hgt = Math.Max(4, v.Y - _selOrig.Y);
            // Proportional resize scales both sides by the larger ratio. For example, 100×50
            // dragged to 150×60 gives k = max(1.5, 1.2) = 1.5, so 150×75. A near-zero side skips
            // this to avoid dividing by it.
            if (!freeAspect && _selOrig.Width > .01 && _selOrig.Height > .01)
            { var k = Math.Max(w / _selOrig.Width, hgt / _selOrig.Height); w = _selOrig.Width * k; hgt = _selOrig.Height * k; }
            _selRect = _selOrig with { Width = w, Height = hgt };
        }
        UpdateAdorner();
    }

    /// <summary>
    /// Ends a selection move/resize: a piece of scanned text moves through the scan;
    /// a drawn object is moved/resized in the document.
    /// </summary>
    private void FinishSelectionDrag()
    {
        if ((_sel is null && !_piece.HasValue) || _selHost is null) return;
        // The mode is reset before any return, so no path leaves a drag active after the button is
        // released.
        var mode = _selMode; _selMode = SelMode.None;         // this handler owns this click's state
        if (mode == SelMode.None || _selRect == _selOrig) return;       // a plain click — nothing to move
        // For a scanned piece, changes under 1.5 units on every side are undone. A real move that
        // MoveScanPiece refuses snaps back to the original.
        if (_piece.HasValue)
        {
            // Tiny jiggles are far more likely accidental than a real move — keep the piece where it was.
            if (Math.Abs(_selRect.X - _selOrig.X) < 1.5 && Math.Abs(_selRect.Y - _selOrig.Y) < 1.5
                && Math.Abs(_selRect.Width - _selOrig.Width) < 1.5 && Math.Abs(_selRect.Height - _selOrig.Height) < 1.5)
                _selRect = _selOrig;
            else if (!MoveScanPiece(_selRect)) _selRect = _selOrig;   // refused → snap back
            UpdateAdorner(); return;
        }
        // _sel is non-null here, because the guard above needs either it or a piece, and the piece
        // case has already returned.
        int page = _selHost.Index, index = _sel!.Index;
        RectD target = _selRect;
        // After a successful move, the object is fetched again by index, since the document
        // decides its final bounds.
        // The object's index can change with the move, so the new one is kept.
        if (Mutate(() => index = Doc.SetObjectBounds(page, index, target), page))
        {
            // Re-find the object at its new place.
            _sel = Doc.GetObject(page, index);
            if (_sel is not null) _selRect = _selOrig = _sel.Bounds;
        }
        else _selRect = _selOrig;
        UpdateAdorner();
    }
    private void UpdateAdorner()
    {
        if (_adorner is null || _handle is null) return;
        // The outline is padded 2 px on each side of the zoomed box, and the handle is drawn 3 px
        // up and left of the bottom-right corner.
        Canvas.SetLeft(_adorner, _selRect.X * Zoom - 2); Canvas.SetTop(_adorner, _selRect.Y * Zoom - 2);
        _adorner.Width = _selRect.Width * Zoom + 4; _adorner.Height = _selRect.Height * Zoom + 4;
        Canvas.SetLeft(_handle, _selRect.Right * Zoom - 3); Canvas.SetTop(_handle, _selRect.Bottom * Zoom - 3);
    }
    public void ClearSelection() => ClearSelection(raise: true);

    /// <summary>Clears the drag adorners; when <paramref name="raise"/> is false
    /// the caller aggregates selection notifications.</summary>
    private void ClearSelection(bool raise)
    {
        // ahx is invoked only when an element or note was selected.
        if (_selEl is not null || _selNote is not null) ahx?.Invoke();   // clear the style bar too
        // Captured before anything is cleared, so the selection-changed notification fires only
        // when there was a selection to lose.
        bool hadSel = HasSelection;
        RemoveElementAdorner();
        RemoveAnnotationSelection();
        _selEl = null; _selElHost = null; _grab = Grab.None; _grabNow = null;
        if (_selHost is not null)
        {
            if (_adorner is not null) _selHost.Overlay.Children.Remove(_adorner);
            if (_handle is not null) _selHost.Overlay.Children.Remove(_handle);
        }
        _sel = null; _piece = null; _selHost = null; _adorner = _handle = null; _selMode = SelMode.None;
        if (raise && hadSel) RaiseSelectionChanged();
    }
    /// <summary>Deletes the selected annotation, scanned piece, rule or object (ISO 32000-2:2020 §7.8).
    /// Always acts, even when edits are gated. Undoable.</summary>
    public void DeleteSelection()
    {
        // The first handler that finds its kind of selection wins: annotation, then scanned piece,
        // then rule, then object.
        if (DeleteSelectedAnnotation()) return;
        if (DeleteScanPiece()) return;                          // a selected scanned-text run
        if (_selEl is { } rule)
        {                                                       // a drawn rule
            // The page and index are read before ClearSelection clears _selEl, so the delete still
            // knows which rule to remove.
            int rpg = rule.Page;
            ClearSelection();
            Mutate(() => Doc.DeleteElement(rpg, rule.Id), rpg);
            return;
        }
        if (_sel is null || _selHost is null) return;
        // Page and index are captured before the selection is cleared, because clearing nulls _sel
        // and _selHost.
        int page = _selHost.Index, index = _sel.Index;
        ClearSelection();
        Mutate(() => Doc.DeleteObject(page, index), page);      // removes the drawn glyph or image for good
    }
    // ── In-place text editing ──
    private void ShowEditor(PageHost h, TextBox tb, Action<string> commit, Avalonia.Point? caretAt = null)
    {
        // The editor, its host and its commit callback are stored together, so CommitEditor and
        // CancelEditor act on the one open box.
        _editor = tb; _editorHost = h; _editorCommit = commit;
        h.Overlay.Children.Add(tb);
        // Losing focus commits, so clicking away saves the text.
        tb.LostFocus += (_, _) => CommitEditor();
        // Handled on the tunnel phase, so Escape and Ctrl+Enter are caught before the box acts on
        // them. A plain Enter still reaches a multiline box as a newline.
        tb.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Escape) { CancelEditor(); e.Handled = true; }
            else if (e.Key == Key.Return && e.KeyModifiers == KeyModifiers.Control) { CommitEditor(); e.Handled = true; }
        }, RoutingStrategies.Tunnel);
        // Caret under the click, so typing inserts where the user pointed.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // Deferred to background priority so the box is in the visual tree before it takes
            // focus and the caret is measured.
            tb.Focus();
            // The click point is in overlay pixels. Subtracting the box's canvas position and
            // translating into the text presenter gives the point that is hit-tested for the caret
            // index. Without a point, the caret goes to the end.
            if (caretAt is { } at && tb.GetVisualDescendants().OfType<TextPresenter>().FirstOrDefault() is { } presenter
                && tb.TranslatePoint(new Avalonia.Point(at.X - Canvas.GetLeft(tb), at.Y - Canvas.GetTop(tb)), presenter) is { } local)
                tb.CaretIndex = presenter.TextLayout.HitTestPoint(local).TextPosition;
            else tb.CaretIndex = tb.Text?.Length ?? 0;
            // A field's old text should be one keystroke from being typed over — but a click-placed
            // caret must not destroy the rest of the line.
            if (caretAt is null) tb.SelectAll();
        }, Avalonia.Threading.DispatcherPriority.Background);
    }
    /// <summary>Ends the current edit and hands its text to the commit callback.</summary>
    public void CommitEditor()
    {
        if (_editor is null) return;
        // State is cleared before the box is removed, so a focus loss raised by the removal
        // re-enters CommitEditor with _editor null and returns. The callback therefore runs at
        // most once.
        var tb = _editor; var commit = _editorCommit; _editor = null; _editorCommit = null;
        if (_editorHost is not null) _editorHost.Overlay.Children.Remove(tb);
        commit?.Invoke(tb.Text ?? "");
    }
    /// <summary>Ends the current edit without committing.</summary>
    public void CancelEditor() { _editorCommit = null; CommitEditor(); }

    /// <summary>Editing box sized to the text being edited (ISO 32000-2:2020 §9.4).</summary>
    private TextBox MakeEditor(double fontSizePt, IBrush foreground, bool multiline) => new()
    {
        FontSize = Math.Max(7, fontSizePt * Zoom), Foreground = foreground, AcceptsReturn = multiline, Padding = new Thickness(2, 0),
        MinHeight = 0, MinWidth = 60, BorderThickness = new Thickness(1), BorderBrush = Ui.Red,
        Background = new SolidColorBrush(Colors.White, 0.96), CornerRadius = new CornerRadius(2),
    };

    /// <summary>Revises a whole paragraph (§9.4) — one editor over every block, newlines kept.</summary>
    private void BeginEditParagraph(PageHost h, TextParagraph para, PointD clicked)
    {
        // Only a trimmed difference from this original text is committed.
        string original = para.EditText;
        bool multiline = para.LineCount > 1;
        int page = h.Index;
        var indexes = para.ObjectIndices;   // snapshot — the commit re-finds objects by index
        // A font size of 1 or less falls back to 12 pt.
        var tb = MakeEditor((float)(para.FontSize > 1 ? para.FontSize : 12), Ui.Ink, multiline);
        tb.Text = original;
        tb.TextWrapping = TextWrapping.Wrap;                       // the block's lines wrap inside the box
        tb.Width = para.Bounds.Width * Zoom + 30;                  // headroom past the block so typing reveals what changes
        tb.MinHeight = para.Bounds.Height * Zoom + 6;              // the box covers all of the block's lines
        Canvas.SetLeft(tb, para.Bounds.X * Zoom - 3); Canvas.SetTop(tb, para.Bounds.Y * Zoom - 2);
        var anchor = (page, AnchorOf(para.Bounds));
        _editingExisting = anchor;                                  // style changes target this paragraph
        if (multiline) Status?.Invoke(Strings.PdfMultilineParagraph);
        // The commit writes the whole paragraph through SetParagraph, using the index snapshot.
        // The click is passed in view pixels so the caret lands where the user pointed.
        ShowEditor(h, tb, v => { _lastEdited = anchor; if (v.Trim() != original.Trim()) SetParagraph(page, indexes, v); }, new Avalonia.Point(clicked.X * Zoom, clicked.Y * Zoom));
    }

    private void BeginEditExisting(PageHost h, PointD v)
    {
        // Tried in order: a rule's text, then a paragraph, then a single text object, then a scan.
        // The first that applies opens the editor.
        if (EditElementTextAt(h, v)) return;                            // a rule's text opens its own path
        // A wrapped paragraph edits as one block, newlines preserved (§9.4).
        var para = Doc.ParagraphAt(h.Index, v);
        // Complex-script text is refused before any editor opens, for paragraphs and single
        // objects alike.
        if (para is not null && OcrLanguages.IsComplexScript(para.EditText)) { Status?.Invoke(Strings.PdfComplexScriptBlocked); return; }
        if (para is not null && (para.LineCount > 1 || para.ObjectIndices.Count > 1))
        { BeginEditParagraph(h, para, v); return; }             // a paragraph only when it's more than one object
        // Character-level hit testing is used here, so a single text run can be picked even inside
        // larger content.
        var picked = Doc.HitTest(h.Index, v, textOnly: true);
        // With no text under the pointer, a scan edit is tried. If that does not open either, a
        // hint is shown.
        if (picked is null || string.IsNullOrEmpty(picked.Text)) { if (TryEditScan(h, v)) return; Status?.Invoke(Strings.PdfNoEditableHint); return; }
        if (OcrLanguages.IsComplexScript(picked.Text)) { Status?.Invoke(Strings.PdfComplexScriptBlocked); return; }   // don't type over complex scripts
        string original = picked.Text ?? "";
        var tb = MakeEditor((float)(picked.FontSize > 1 ? picked.FontSize : 12), Ui.Ink, multiline: false);
        tb.Text = original;
        // The box is at least 40 px wider than the text, leaving room to type.
        tb.MinWidth = picked.Bounds.Width * Zoom + 40;
        Canvas.SetLeft(tb, picked.Bounds.X * Zoom - 3); Canvas.SetTop(tb, picked.Bounds.Y * Zoom - 2);
        int page = h.Index, index = picked.Index;
        // This anchor makes ApplyStyle, which commits the open editor first, act on this object.
        var anchor = (page, AnchorOf(picked.Bounds));
        _editingExisting = anchor;                                  // style changes target this object
        // Only a trimmed difference writes back, by the index captured when the editor opened.
        ShowEditor(h, tb, v => { _lastEdited = anchor; if (v.Trim() != original.Trim()) EditObjectText(page, index, v); });
    }

    /// <summary>Revision counter.</summary>
    public int Revision
    {
        // Revision reads and writes ahv, and only this class can set it.
        get => ahv;
        private set => ahv = value;
    }
}
