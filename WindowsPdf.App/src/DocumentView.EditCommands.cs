/*
 * Implements the page-editing commands of the document view: duplicating, nudging and retyping
 * elements, restyling clicked text, and the form-field tools that draw, move, resize, open and
 * delete fields. Pointer handling for fields runs in three steps that share state: PressFieldTool
 * records the hit field in _selField and whether the size grip was hit, MoveFieldTool reshapes the
 * preview from DraggedField, and ReleaseFieldTool either raises FieldRequested, opens the field's
 * settings or commits the move. DrawFieldOutlines paints every field and its name, marking
 * _selField in red with a grip. ShowDatePicker and ReadDate let a Date field be typed or picked
 * and written back as text.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using WindowsPdf.Core;

namespace WindowsPdf.App;

// The complete open document: its pages, zoom and retained rendering (SPEC 7.2/7.4).
internal sealed partial class DocumentView : UserControl
{
    public bool DuplicateSelected()
    {
        // Only a selected element with a known host can be duplicated; set elements and signatures
        // are refused with a status message and false.
        var el = _selEl;
        if (el == null || _selElHost == null) return false;
        if (el.Props.IsSetKind) { Status?.Invoke(SpecStrings.DuplicateSetUnsupported); return false; }
        if (el.Props.Kind == ElementKind.Signature)
        {
            Status?.Invoke(SpecStrings.DuplicateSignatureUnsupported);
            return false;
        }
        // The copy is built from the original's properties offset by 14 and 14, so it does not sit
        // exactly on top of the source.
        var moved = ElementGeometry.Moved(el.Props, 14, 14);
        return PlaceElement(_selElHost, moved, topLeft: null, SpecStrings.DuplicateText);
    }

    public bool NudgeSelection(double dx, double dy)
    {
        // Selections are checked in a fixed priority: an annotation or mark first, then an
        // element, then a scanned piece, then a page object, so only one kind moves per nudge.
        if (_selNote != null || _selMark >= 0) return NudgeAnnotation(dx, dy);
        if (_selEl != null)
        {
            // Set elements carry their position in OffsetX and OffsetY, all others in X and Y, so the
            // offset goes to whichever pair the element uses.
            return ChangeSelected(p => p.IsSetKind
                ? p with { OffsetX = p.OffsetX + dx, OffsetY = p.OffsetY + dy }
                : p with { X = p.X + dx, Y = p.Y + dy }, SpecStrings.MoveText);
        }
        if (_piece.HasValue)
        {
            var target = _selRect with { X = _selRect.X + dx, Y = _selRect.Y + dy };
            return MoveScanPiece(target, SpecStrings.MoveText);
        }
        if (_sel != null && _selHost != null)
        {
            int page = _selHost.Index, index = _sel.Index;
            var target = _selRect with { X = _selRect.X + dx, Y = _selRect.Y + dy };
            // Returns false without touching the selection when the move is refused or fails.
            if (!Mutate(() => index = Doc.SetObjectBounds(page, index, target), page, false, SpecStrings.MoveText)) return false;
            // The object is fetched again by page and its index after the move, and both _selOrig and _selRect take
            // its new bounds, so the next nudge starts from where this one ended.
            _sel = Doc.GetObject(page, index);
            if (_sel != null) _selOrig = _selRect = _sel.Bounds;
            UpdateAdorner();
            return true;
        }
        return false;
    }

    // Double-clicking a text element (SPEC 7.10) opens an editor over it. Elements without
    // text have nothing to type in.
    private void BeginEditElementText(PageHost h, ElementInfo el)
    {
        // Locked documents only get a status message; no editor opens.
        if (!_canEdit())
        {
            Status?.Invoke(LockedMessage);
            return;
        }
        var props = el.Props;
        if (!props.IsTextKind)
        {
            Status?.Invoke(SpecStrings.CheckboxTextUnsupported);
            return;
        }
        string original = props.Text!;
        // The editor's font size follows the element but stays between 7 and 40, so tiny or huge
        // text still gets a usable box.
        var tb = MakeEditor(Math.Clamp(props.Size, 7f, 40f), Ui.Ink, multiline: true);
        tb.Text = original;
        tb.TextWrapping = TextWrapping.Wrap;
        // Width is the element width plus 40, capped at the page width less 12 and never under
        // 180; at zoom 1 on a 612-wide page a 100-wide element gives min(600, 140) = 140, raised
        // to 180.
        tb.Width = Math.Max(180, Math.Min(h.Size.Width * Zoom - 12, el.Bounds.Width * Zoom + 40));
        tb.MinHeight = Math.Max(36, el.Bounds.Height * Zoom * 0.7);
        // The left edge sits 4 pixels left of the element and is clamped so the whole editor stays
        // on the page.
        Canvas.SetLeft(tb, Math.Clamp(el.Bounds.X * Zoom - 4, 0, Math.Max(0, h.Size.Width * Zoom - tb.Width)));
        Canvas.SetTop(tb, Math.Max(0, el.Bounds.Y * Zoom - 4));
        Status?.Invoke(SpecStrings.EnterCommitsEditHint);
        ShowEditor(h, tb, commit: value =>
        {
            // An unchanged text commits nothing.
            if (value == original) return;
            // The edited text replaces the selected element's own, its other properties kept.
            if (ChangeSelected(p => p with { Text = value })) Status?.Invoke(SpecStrings.EditText);
        });
    }

    // Toolbar route into the editor above; the shell disables the command without a selection.
    public bool EditSelectedText()
    {
        // False tells the caller nothing was opened: no selection, no host, or an element that
        // holds no text.
        if (_selEl == null || _selElHost == null || !_selEl.Props.IsTextKind) return false;
        BeginEditElementText(_selElHost, _selEl);
        return true;
    }

    // Double-click on a text element: edit it in place.
    private bool EditElementTextAt(PageHost h, PointD v)
    {
        // The hit test allows a tolerance of 3 around the point, the same value used when
        // restyling.
        var hit = Doc.ElementAt(h.Index, v, 3);
        if (hit == null || !hit.Props.IsTextKind) return false;
        SelectElement(h, hit);
        BeginEditElementText(h, hit);
        return true;
    }

    // Text appearance menu: a font and/or size and/or color together (ChangeText takes all
    // three), against the element whose text was clicked — named, so a stale selection can't
    // change something else.
    private bool RestyleElementAt(int page, PointD at, string? font, float? size, Rgba? color)
    {
        var hit = Doc.ElementAt(page, at, 3);
        if (hit == null || !hit.Props.IsTextKind) return false;
        // Only the given parts change; a null font or size keeps the element's own.
        var p = hit.Props with
        {
            Font = font ?? hit.Props.Font,
            Size = size ?? hit.Props.Size,
            Color = color is { } c ? c with { A = hit.Props.Color.A } : hit.Props.Color,
        };
        // Set elements are updated as a whole set, so every member takes the new style.
        if (p.IsSetKind) Doc.UpdateElementSet(p.Set, p);
        else Doc.UpdateElement(page, hit.Id, p);
        return true;
    }

    // Drawing a field (SPEC 7.11). A rubber band shows where it goes; the final spot uses the
    // drag when it is a real one (at least 8 by 8), otherwise a usual size at the pointer.
    // EDITING (SPEC 7.11): drag moves a field, drag its size grip resizes, a click opens its
    // settings.
    // The shell creates the new field on the given page, at the given spot, of the given kind.
    public event Action<int, RectD, NewFieldKind>? FieldRequested;

    // The shell opens the settings of a field clicked with the edit tool.
    public event Action<FormField>? FieldSettingsRequested;

    // The selected field, for the menu and toolbar enable rules.
    public FormField? SelectedField => _selField;

    // A signature box was clicked; the shell handles it.
    public event Action<string>? SignatureBoxClicked;

    // Each drawing tool makes one kind of new field.
    internal static NewFieldKind? NewFieldFor(Tool tool) => tool switch
    {
        Tool.NewTextField => NewFieldKind.Text,
        Tool.NewDateField => NewFieldKind.Date,
        Tool.NewCheckBox => NewFieldKind.CheckBox,
        Tool.NewRadio => NewFieldKind.Radio,
        Tool.NewDropDown => NewFieldKind.DropDown,
        Tool.NewListBox => NewFieldKind.ListBox,
        Tool.NewSignatureBox => NewFieldKind.Signature,
        _ => null,
    };

    // Everything the form path handles: editing and all drawing kinds.
    public static bool IsFieldTool(Tool tool) => tool == Tool.EditField || NewFieldFor(tool) != null;

    /// <summary>
    /// The size used when a drawing tool is clicked rather than dragged: square 15 for checkboxes
    /// and radios, larger boxes for lists and signatures.
    /// </summary>
    private static SizeD UsualSize(NewFieldKind kind) => kind switch
    {
        NewFieldKind.CheckBox or NewFieldKind.Radio => new(15, 15),
        NewFieldKind.ListBox => new(140, 60),
        NewFieldKind.Signature => new(180, 48),
        NewFieldKind.Date => new(110, 20),
        _ => new(160, 20),
    };

    /// <summary>
    /// With a drawing tool the press only installs a filled rubber-band preview; with the edit tool
    /// it selects the field under the pointer and installs a dashed outline to drag.
    /// </summary>
    private void PressFieldTool(PageHost h, PointD v)
    {
        ClearSelection();
        if (NewFieldFor(Tool) is { } newKind)
        {
            var preview = new Rectangle
            {
                Fill = new SolidColorBrush(Color.Parse(SpecStrings.FieldFillColorHex), 0.12),
                Stroke = new SolidColorBrush(Color.Parse(SpecStrings.FieldFillColorHex)),
                StrokeThickness = 1.5,
            };
            SetPreview(h, preview);
            return;
        }
        var field = Doc.FormFieldAt(h.Index, v);
        _selField = field;
        // _markVersion is bumped together with UpdateVisible whenever the selected field changes.
        _markVersion++;
        UpdateVisible();
        if (field == null)
        {
            // With no field hit there is nothing to drag; the status says whether the page has
            // fields at all.
            _dragging = false;
            Status?.Invoke(Doc.GetFormFields(h.Index).Count == 0 ? SpecStrings.NoFormFieldsOnPage : SpecStrings.SelectFieldToEdit);
            return;
        }
        // the size grip: the bottom right corner of the field
        var grip = 9 / Zoom;
        // The grip zone is 9 screen pixels wide whatever the zoom: at zoom 2 it is 4.5 points on
        // each side of the bottom-right corner.
        _resizingField = Math.Abs(v.X - field.Bounds.Right) <= grip && Math.Abs(v.Y - field.Bounds.Bottom) <= grip;
        var outline = new Rectangle
        {
            Stroke = new SolidColorBrush(Color.Parse(SpecStrings.FieldFillColorHex)),
            StrokeThickness = 1.5,
            StrokeDashArray = [4, 3],
        };
        SetPreview(h, outline);
    }

    // The field with where it is right now: moved by the pointer, or, when resized, with the
    // new size (kept inside the page and at least 8x8 points).
    private RectD DraggedField(PageHost h, FormField field, PointD v) => _resizingField
        ? new RectD(
            field.Bounds.X, field.Bounds.Y,
            Math.Clamp(field.Bounds.Width + v.X - _dragStart.X, 8, h.Size.Width - field.Bounds.X),
            Math.Clamp(field.Bounds.Height + v.Y - _dragStart.Y, 8, h.Size.Height - field.Bounds.Y))
        : field.Bounds with
        {
            X = Math.Clamp(field.Bounds.X + v.X - _dragStart.X, 0, Math.Max(0, h.Size.Width - field.Bounds.Width)),
            Y = Math.Clamp(field.Bounds.Y + v.Y - _dragStart.Y, 0, Math.Max(0, h.Size.Height - field.Bounds.Height)),
        };

    private bool MoveFieldTool(PageHost h, PointD v)
    {
        // False tells the caller this handler did not move anything, because the tool is not the
        // edit tool, no field is selected or no preview exists.
        if (Tool != Tool.EditField || _selField == null || _preview is not { } p) return false;
        // The preview is placed from page units times Zoom, so it matches the rectangle
        // ReleaseFieldTool will commit.
        var r = DraggedField(h, _selField, v);
        Canvas.SetLeft(p, r.X * Zoom);
        Canvas.SetTop(p, r.Y * Zoom);
        p.Width = r.Width * Zoom;
        p.Height = r.Height * Zoom;
        return true;
    }

    private void ReleaseFieldTool(PageHost h, PointD v, RectD drawn)
    {
        if (NewFieldFor(Tool) is { } newKind)
        {
            var size = UsualSize(newKind);
            // A drag of at least 8 by 8 is used as drawn; otherwise the usual size is placed at
            // the pointer, pulled back inside the page, so a 15-wide checkbox clicked at X 600 on
            // a 612-wide page lands at X 597.
            var r = drawn.Width >= 8 && drawn.Height >= 8
                ? drawn                                            // where it was dragged
                : new RectD(Math.Clamp(v.X, 0, Math.Max(0, h.Size.Width - size.Width)),
                            Math.Clamp(v.Y, 0, Math.Max(0, h.Size.Height - size.Height)), size.Width, size.Height);
            FieldRequested?.Invoke(h.Index, r, newKind);
            return;
        }
        // A field on another page than the release means the selection no longer matches this
        // gesture, so nothing happens.
        if (_selField is not { } field || field.Page != h.Index) return;      // a stale release
        // Both sides under 3 counts as a click and opens the settings instead of moving.
        if (drawn.Width < 3 && drawn.Height < 3)                              // a click, not a gesture: open it
        {
            FieldSettingsRequested?.Invoke(field);
            return;
        }
        // The target is recomputed from the release point with the same rules the preview used, so
        // move example: X 100, width 50, dragged 600 right on a 612-wide page clamps to X 562;
        // resize example: width 50 dragged 60 left clamps to 8.
        var to = DraggedField(h, field, v);
        if (Mutate(() => Doc.MoveFormField(field.Page, field.Index, to),
            field.Page, false, null))
        {
            // The field is looked up again by name, since the old instance still holds the old
            // bounds.
            _selField = Doc.GetFormFields(field.Page).FirstOrDefault(f => f.Name == field.Name);
            Status?.Invoke(SpecStrings.FieldPrefix + field.Name
                + (_resizingField ? SpecStrings.FieldResizedSuffix : SpecStrings.FieldMovedSuffix));
        }
        // Runs whether or not the move succeeded, so the outlines are redrawn from the document
        // either way.
        _markVersion++;
        UpdateVisible();
    }

    // Deletes the field selected with the edit tool (SPEC 7.11).
    public bool DeleteSelectedField()
    {
        // Only the edit tool with a selected field handles delete; otherwise false lets the key
        // fall to other handlers.
        if (Tool != Tool.EditField || _selField is not { } field) return false;
        if (!_canEdit())
        {
            Status?.Invoke(LockedMessage);
            // Returns true even when locked, since the command was handled by reporting the lock.
            return true;
        }
        // The selection is dropped before the removal, so a stale field is never kept selected
        // even when the removal fails.
        _selField = null;
        if (Mutate(() => Doc.DeleteFormField(field.Page, field.Index), field.Page, false, null))
            Status?.Invoke(SpecStrings.FieldPrefix + field.Name + SpecStrings.FieldDeletedSuffix);
        return true;
    }

    private void ForgetSelectedField()
    {
        _selField = null;
    }

    // The field outlines of the page (SPEC 7.11), each with its name. The selected one is in
    // red with a size grip.
    private void DrawFieldOutlines(PageHost h)
    {
        // One brush serves as the outline of unselected fields and the background of every name
        // label.
        var quiet = new SolidColorBrush(Color.Parse(SpecStrings.FieldFillColorHex));
        foreach (var field in Doc.GetFormFields(h.Index))
        {
            // The selected field is matched by page and index rather than by instance, since field
            // lists are rebuilt from the document.
            bool chosen = _selField is { } s && s.Page == field.Page && s.Index == field.Index;
            var box = new Rectangle
            {
                Fill = s_fieldFill,
                Stroke = chosen ? Ui.Red : quiet,
                StrokeThickness = chosen ? 2 : 1,
                Width = field.Bounds.Width * Zoom,
                Height = field.Bounds.Height * Zoom,
            };
            Canvas.SetLeft(box, field.Bounds.X * Zoom);
            Canvas.SetTop(box, field.Bounds.Y * Zoom);
            h.MarkLayer.Children.Add(box);
            if (chosen)
            {
                var grip = new Rectangle { Width = 9, Height = 9, Fill = Ui.Red };
                // The 9-pixel grip is drawn over the corner, matching the 9 / Zoom hit zone
                // PressFieldTool tests.
                Canvas.SetLeft(grip, field.Bounds.Right * Zoom - 5);
                Canvas.SetTop(grip, field.Bounds.Bottom * Zoom - 5);
                h.MarkLayer.Children.Add(grip);
            }
            // the name, so a drawn field can be told from its neighbours
            var name = new TextBlock
            {
                Text = field.Name, FontSize = 10, Foreground = Brushes.White,
                Background = quiet, Padding = new Thickness(3, 0), MaxWidth = 160,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Canvas.SetLeft(name, field.Bounds.X * Zoom);
            // The label sits 14 pixels above the field, held at 0 for fields at the top of the
            // page.
            Canvas.SetTop(name, Math.Max(0, field.Bounds.Y * Zoom - 14));
            h.MarkLayer.Children.Add(name);
        }
    }

    // A Date field's value, read back in the field's format (SPEC 7.12): the invariant culture
    // first, then the current one, then one fallback form with some tokens swapped.
    internal static DateTime? ReadDate(string text, string format)
    {
        // The field's format is turned into a .NET format string before parsing.
        var net = PdfDocument.NetDateFormat(format);
        // The invariant culture is tried before the current one, so a value that parses in both
        // reads the invariant way.
        foreach (var culture in new[] { CultureInfo.InvariantCulture, CultureInfo.CurrentCulture })
            if (DateTime.TryParseExact(text.Trim(), net, culture, DateTimeStyles.AllowWhiteSpaces, out var d))
                return d;
        // As a fallback, try the format with some tokens swapped.
        var swapped = net.Replace(SpecStrings.DateSwapA, SpecStrings.DateSwapATo)
            .Replace(SpecStrings.DateSwapB, SpecStrings.DateSwapBTemp)
            .Replace(SpecStrings.DateSwapC, SpecStrings.DateSwapCTemp)
            .Replace(SpecStrings.DateSwapD, SpecStrings.DateSwapDTo)
            .Replace(SpecStrings.DateSwapBTemp, SpecStrings.DateSwapB)
            .Replace(SpecStrings.DateSwapCTemp, SpecStrings.DateSwapC);
        // The fallback form is parsed with the invariant culture only; null means no form matched.
        return DateTime.TryParseExact(text.Trim(), swapped, CultureInfo.InvariantCulture,
            DateTimeStyles.AllowWhiteSpaces, out var date) ? date : null;
    }

    // The drop-down for a Date field (SPEC 7.12): a typed date that READS BACK in the field's
    // format edits it in place; a date the calendar picks is FORMATTED into the field's format
    // on write.
    private void ShowDatePicker(PageHost h, FormField field)
    {
        CloseChoiceEditor();
        string format = field.DateFormat;
        // Dates are written in the field's format turned into a .NET format string, as ReadDate
        // reads them.
        string net = PdfDocument.NetDateFormat(format);
        // A value that does not read back leaves the calendar with no selection, showing today.
        var preset = ReadDate(field.Value, format);
        // typed input: the value as it stands, in the format the field uses. Enter takes a date
        // that reads back; clicking a calendar day FORMATS it into the field's format instead.
        var typed = new TextBox
        {
            Text = field.Value, Watermark = format, MinWidth = 170,
        };
        var calendar = new Avalonia.Controls.Calendar
        {
            SelectedDate = preset, DisplayDate = preset ?? DateTime.Today,
        };
        // Page and index are captured, not the field instance, so each handler writes to the field
        // by position.
        int page = field.Page, index = field.Index;
        typed.KeyDown += (_, e) =>
        {
            // Enter is consumed only when the text reads back as a date; otherwise the key goes on
            // to the text box.
            if (e.Key is Key.Enter or Key.Return && ReadDate(typed.Text, format) is { } d)
            {
                // The date is written in the field's format in the current culture, and
                // the picker closes only when ApplyFieldValue succeeds.
                if (ApplyFieldValue(page, index, d.ToString(net, CultureInfo.CurrentCulture))) CloseChoiceEditor();
                e.Handled = true;
            }
        };
        calendar.SelectedDatesChanged += (_, _) =>
        {
            if (calendar.SelectedDate is { } d)
            {
                if (ApplyFieldValue(page, index, d.ToString(net, CultureInfo.CurrentCulture))) CloseChoiceEditor();
            }
        };
        var ok = new Button { Content = SpecStrings.Format };
        ok.Click += (_, _) =>
        {
            if (ReadDate(typed.Text, format) is { } d)
                if (ApplyFieldValue(page, index, d.ToString(net, CultureInfo.CurrentCulture))) CloseChoiceEditor();
        };
        var clear = new Button { Content = SpecStrings.CleanButton };
        // Clearing writes an empty string as the field's value.
        clear.Click += (_, _) => { if (ApplyFieldValue(page, index, "")) CloseChoiceEditor(); };
        // A white opaque card; everything inside is pointer pressed handled so the click never
        // reaches the page overlay and clears the selection.
        var card = new Border
        {
            Background = Brushes.White, BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8),
            Child = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    typed,
                    calendar,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal, Spacing = 6,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Children = { ok, clear },
                    },
                },
            },
        };
        card.PointerPressed += (_, e) => e.Handled = true;
        card.PointerReleased += (_, e) => e.Handled = true;
        // The card is placed under the field, pulled left and up so a 300 by 380 pixel area stays
        // on the page.
        Canvas.SetLeft(card, Math.Clamp(field.Bounds.X * Zoom, 0, Math.Max(0, h.Size.Width * Zoom - 300)));
        Canvas.SetTop(card, Math.Clamp(field.Bounds.Bottom * Zoom + 2, 0, Math.Max(0, h.Size.Height * Zoom - 380)));
        // Stored so CloseChoiceEditor and DatePicker can find it; the call at the start closes any
        // earlier editor first.
        _choiceEditor = card;
        h.Overlay.Children.Add(card);
        // The caret is put in the text box once the picker is on screen.
        Dispatcher.UIThread.Post(() => typed.Focus(), DispatcherPriority.Background);
    }

    // Writes a typed or picked date into the field as one undo step; false when it was refused.
    private bool ApplyFieldValue(int page, int index, string value) =>
        Mutate(() => Doc.SetFieldText(page, index, value), page);

    // The date picker drawn for a Date field by the last ShowDatePicker, for closing and tests.
    internal Border? DatePicker => _choiceEditor as Border;
}
