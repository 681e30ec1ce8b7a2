/*
 * Builds the editor's Inspector rows for whichever tool is active or which item is selected, and
 * turns each edit into a change to the selected item or to the shared settings. Element edits go
 * through pure `ElementProps` transforms such as "with" copies, `WithBorder`, `Rounded` and
 * `ElementGeometry.Moved`, passed to `Edit` or to the row builders. Text tool edits instead write
 * to `_settings` and call `_restyleText` through the `_onFont` and `_onSize` handlers that
 * `BuildText` installs. `BuildComment` and `BuildMark` store `_source` before building their rows.
 * The shared `FontPicker`, `SizePicker` and `ReplaceFont` controls are detached before being added
 * again.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using WindowsPdf.App.Localization;
using WindowsPdf.Core;

namespace WindowsPdf.App;

/// <summary>The Inspector: shows the options for the active tool or for the selected element, and edits the ones that
/// are selected.</summary>
internal sealed partial class PropertiesPanel : Border
{
    /// <summary>
    /// The ten colours shown, in this order, by both the text colour swatches in `BuildText` and
    /// every `SwatchRow`.
    /// </summary>
    private static readonly Rgba[] Palette =
    [
        Rgba.Red,
        new Rgba(0, 0, 0, 255),
        new Rgba(255, 255, 255, 255),
        new Rgba(37, 99, 235, 255),
        new Rgba(22, 163, 74, 255),
        new Rgba(234, 88, 12, 255),
        new Rgba(147, 51, 234, 255),
        new Rgba(107, 114, 128, 255),
        new Rgba(250, 204, 21, 255),
        new Rgba(219, 39, 119, 255),
    ];

    /// <summary>The places a stamp can be anchored on the page, in the order of <see cref="StampPosition"/>.</summary>
    private static readonly string[] s_positions =
        [Str.PosTopLeft, Str.PosTopCentre, Str.PosTopRight,
         Str.PosBottomLeft, Str.PosBottomCentre, Str.PosBottomRight];

    /// <summary>
    /// Leaves an existing border alone; otherwise borrows the element colour at full alpha, so
    /// `Color` (10,20,30,128) gives `Border` (10,20,30,255).
    /// </summary>
    private static ElementProps WithBorder(ElementProps p)
        => p.Border is not null ? p : p with { Border = p.Color with { A = 255 } };

    /// <summary>
    /// A border is added only when the radius is positive and the element has neither border nor
    /// fill; a radius of 0 keeps `Border` as it was.
    /// </summary>
    private static ElementProps Rounded(ElementProps p, double radius)
        // Rounded corners stroke the outline, so make sure there is one to take the corner's curve.
        => p with { Corner = radius, Border = radius > 0 && p.Border is null && p.Fill is null ? WithBorder(p).Border : p.Border };

    /// <summary>
    /// Any stroke width of zero or below becomes 2, so the outline is visible; a positive width is
    /// kept.
    /// </summary>
    private static ElementProps WithOutline(ElementProps p)
        => p.StrokeWidth <= 0 ? p with { StrokeWidth = 2 } : p;

    /// <summary>
    /// Opacity is stored as a fraction and shown as a percentage, so 0.35 appears as 35. The
    /// slider's 5 to 100 range keeps the stored value between 0.05 and 1.
    /// </summary>
    private void OpacityAndTurn()
    {
        Section(Str.OpacityAndTurn);
        SliderRow(Str.Opacity, 5, 100, 5, Str.PercentUnit,
            p => Math.Round(p.Opacity * 100),
            (p, v) => p with { Opacity = v / 100 },
            Str.OpacityHint);
        SliderRow(Str.Rotation, -180, 180, 1, Str.DegreesUnit,
            p => p.Rotation,
            (p, v) => p with { Rotation = v },
            Str.RotationHint);
        // The turn buttons add or subtract 90 as is, without wrapping, so a rotation of 170 turned
        // right becomes 260.
        ButtonRow(
        [
            (Str.TurnLeft, () => Edit(p => p with { Rotation = p.Rotation - 90 })),
            (Str.TurnRight, () => Edit(p => p with { Rotation = p.Rotation + 90 })),
            (Str.TurnReset, () => Edit(p => p with { Rotation = 0 })),
        ]);
    }

    private void SetPosition()
    {
        // The choice index is cast straight to `StampPosition`, which is why `s_positions` must
        // keep the enum's order. Picking a new anchor zeroes both offsets so the item sits exactly
        // at that anchor.
        ChoiceRow(Str.Position, s_positions,
            p => (int)p.Position,
            (p, i) => p with { Position = (StampPosition)i, OffsetX = 0, OffsetY = 0 });
        SliderRow(Str.Margin, 0, 200, 1, Str.PointsUnit,
            p => p.Margin,
            (p, v) => p with { Margin = v },
            Str.MarginHint);
    }

    private void SetPlace(bool turnable)
    {
        Section(Str.PlaceSection);
        // Offsets are limited to plus or minus 2000 points; the reset button below zeroes both in
        // one edit.
        NumberRow(Str.OffsetX, Str.PointsUnit, -2000, 2000, p => p.OffsetX, (p, v) => p with { OffsetX = v });
        NumberRow(Str.OffsetY, Str.PointsUnit, -2000, 2000, p => p.OffsetY, (p, v) => p with { OffsetY = v });
        ButtonRow([(Str.ResetOffset, () => Edit(p => p with { OffsetX = 0, OffsetY = 0 }))]);
    }

    private void PlaceRows(ElementKind kind)
    {
        Section(Str.SizeAndPlace);
        // Point-based kinds are moved as a whole by the difference from the current X. Changing X
        // from 100 to 150 calls `Moved(p, 50, 0)`. Other kinds only get their X replaced.
        NumberRow(Str.X, Str.PointsUnit, -2000, 4000,
            p => p.X,
            (p, v) => p.IsPointKind ? ElementGeometry.Moved(p, v - p.X, 0) : p with { X = v });
        NumberRow(Str.Y, Str.PointsUnit, -2000, 4000,
            p => p.Y,
            (p, v) => p.IsPointKind ? ElementGeometry.Moved(p, 0, v - p.Y) : p with { Y = v });

        // Only these boxed kinds get width and height rows, each at least 1 point.
        if (kind is ElementKind.Rectangle or ElementKind.Ellipse
            or ElementKind.Image or ElementKind.Stamp or ElementKind.Signature)
        {
            NumberRow(Str.Width, Str.PointsUnit, 1, 4000, p => p.Width, (p, v) => p with { Width = v });
            NumberRow(Str.Height, Str.PointsUnit, 1, 4000, p => p.Height, (p, v) => p with { Height = v });
        }
    }

    private void ItemButtons(ElementProps p)
    {
        Section(Str.Blank);
        var buttons = new List<(string, Action)>();
        // Duplicate is offered for neither set kinds nor signatures, and Edit text is offered for
        // text kinds other than page numbers. `_view()` may return null, in which case a click
        // does nothing.
        if (!p.IsSetKind && p.Kind != ElementKind.Signature)
            buttons.Add((Str.Duplicate, () => _view()?.DuplicateSelected()));
        if (p.IsTextKind && p.Kind != ElementKind.HeaderFooter)
            buttons.Add((Str.EditText, () => _view()?.EditSelectedText()));
        // Set kinds relabel the single delete as "delete here" and add a second button that
        // deletes everywhere.
        buttons.Add((p.IsSetKind ? Str.DeleteHere : Str.Delete, () => _view()?.DeleteSelection()));
        if (p.IsSetKind)
            buttons.Add((Str.DeleteEverywhere, () => _view()?.DeleteSelectedEverywhere()));
        ButtonRow(buttons.ToArray());
    }

    private void BuildText()
    {
        Title(Str.TextTool, Str.TextToolHint);
        // These handlers store the choice in `_settings` first and then restyle. The font handler
        // passes a null size, and the size handler passes a null font name, so only that value is
        // restyled.
        _onFont = name =>
        {
            _settings.Font = name;
            _restyleText(name, null, null);
        };
        _onSize = size =>
        {
            _settings.FontSize = size;
            _restyleText(null!, size, null);
        };
        // The pickers are shared between builds, and an Avalonia control can have only one parent,
        // so they are detached before being added again below.
        Detach(FontPicker);
        Detach(SizePicker);

        Section(Str.TextColourSection);
        var swatches = new WrapPanel();
        foreach (Rgba colour in Palette)
        {
            var swatch = new Border
            {
                Width = 26,
                Height = 26,
                Margin = new Thickness(0, 0, 6, 6),
                CornerRadius = new CornerRadius(13),
                Tag = colour,
                Background = Ui.Brush(colour, 1),
                BorderBrush = Ui.Line,
                BorderThickness = new Thickness(1),
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            Rgba chosen = colour;
            swatch.PointerPressed += (_, _) => _restyleText(null!, null, chosen);
            swatches.Children.Add(swatch);
        }
        var custom = new Chip(Str.CustomColour, Ui.Ink, Ui.Hover, Ui.RedTint, Ui.Red, null, 11.5, new Thickness(8, 3), null);
        custom.Click += ChooseFill;
        var colourRow = new StackPanel { Spacing = 3 };
        colourRow.Children.Add(swatches);
        colourRow.Children.Add(custom);
        Add(Str.Colour, colourRow);

        Section(Str.FontSection);
        Add(Str.Font, FontPicker);
        Add(Str.Size, SizePicker);
        // Seeds both pickers from the stored settings, so the panel opens showing the current font
        // and size.
        FontPicker.Select(_settings.Font, false);
        SetSizeQuiet(_settings.FontSize);
        AddImportButton();
        Detach(ReplaceFont);
        Add(Str.Fallback, ReplaceFont);
        Add(null, new TextBlock
        {
            Text = Loc.T(Str.FontFallbackHint),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11,
            Foreground = Ui.Muted,
        });
    }

    private void SetSizeQuiet(float size)
    {
        SetSize(size);
    }

    private void BuildMarkup(Tool tool)
    {
        // Every tool other than Highlight, Underline and Strikeout, including Note, maps to a note
        // comment and title.
        CommentKind kind = tool switch
        {
            Tool.Highlight => CommentKind.Highlight,
            Tool.Underline => CommentKind.Underline,
            Tool.Strikeout => CommentKind.Strikeout,
            _ => CommentKind.Note,
        };
        string title = tool switch
        {
            Tool.Highlight => Str.Highlight,
            Tool.Underline => Str.Underline,
            Tool.Strikeout => Str.Strikeout,
            _ => Str.Note,
        };
        Title(title, tool == Tool.Note ? Str.NoteHint : Str.MarkupHint);
        SwatchRow(Str.Colour, () => _settings.MarkupColor(kind), colour => _settings.SetMarkupColor(kind, colour));
    }

    private void BuildComment(CommentSource src, PdfComment c)
    {
        // Stored before any row is built, so the rows below work on this comment.
        _source = src;
        string title = c.Kind switch
        {
            CommentKind.Note => Str.Note,
            CommentKind.Highlight => Str.Highlight,
            CommentKind.Underline => Str.Underline,
            CommentKind.Strikeout => Str.Strikeout,
            CommentKind.Link => Str.Link,
            CommentKind.FreeText => Str.FreeText,
            _ => Str.Comment,
        };
        Title(title, c.CanMove ? Str.CommentMoveHint : Str.CommentHint);

        // A link gets only a one-line target row; every other kind gets a four-line text row and a
        // title row.
        if (c.Kind == CommentKind.Link)
        {
            TextRow(Str.LinkTarget, p => p.Detail, (p, s) => p with { Detail = s }, 1, Str.LinkPlaceholder, false, true);
        }
        else
        {
            TextRow(Str.CommentText, p => p.Text, (p, s) => p with { Text = s }, 4, Str.Blank, c.Kind != CommentKind.Note, false);
            TextRow(Str.CommentTitle, p => p.Prefix, (p, s) => p with { Prefix = s }, 1, Str.Blank, true, false);
        }

        if (c.CanRecolor)
        {
            ColourRow(Str.Colour, p => c.Color is null ? null : p.Color, (p, v) => p with { Color = v ?? p.Color }, false);
            // Opacity is offered for recolourable comments except notes.
            if (c.Kind != CommentKind.Note)
                SliderRow(Str.Opacity, 5, 100, 5, Str.PercentUnit, p => Math.Round(p.Opacity * 100), (p, v) => p with { Opacity = v / 100 }, Str.OpacityHint);
        }

        if (c.CanMove)
        {
            Section(Str.SizeAndPlace);
            // Moveable comments accept X and Y from -100 to 4000 points. Width and height, at
            // least 4 points, appear only when the comment can also be resized.
            NumberRow(Str.X, Str.PointsUnit, -100, 4000, p => p.X, (p, v) => p with { X = v });
            NumberRow(Str.Y, Str.PointsUnit, -100, 4000, p => p.Y, (p, v) => p with { Y = v });
            if (c.CanResize)
            {
                NumberRow(Str.Width, Str.PointsUnit, 4, 4000, p => p.Width, (p, v) => p with { Width = v });
                NumberRow(Str.Height, Str.PointsUnit, 4, 4000, p => p.Height, (p, v) => p with { Height = v });
            }
        }

        Section(Str.Blank);
        ButtonRow([(Str.Delete, () => _view()?.DeleteSelection())]);
    }

    private void BuildMark(MarkSource src)
    {
        _source = src;
        Title(Str.Mark, Str.MarkHint);
        Section(Str.SizeAndPlace);
        // Marks keep X and Y at 0 or more, and width and height at 2 points or more.
        NumberRow(Str.X, Str.PointsUnit, 0, 4000, p => p.X, (p, v) => p with { X = v });
        NumberRow(Str.Y, Str.PointsUnit, 0, 4000, p => p.Y, (p, v) => p with { Y = v });
        NumberRow(Str.Width, Str.PointsUnit, 2, 4000, p => p.Width, (p, v) => p with { Width = v });
        NumberRow(Str.Height, Str.PointsUnit, 2, 4000, p => p.Height, (p, v) => p with { Height = v });
        RedactionColour();
        Section(Str.Blank);
        ButtonRow([(Str.Delete, () => _view()?.DeleteSelection())]);
    }

    private void BuildRedact()
    {
        Title(Str.Redact, Str.RedactHint);
        RedactionColour();
    }

    private void RedactionColour()
    {
        SwatchRow(Str.FillColour, GetRedactionFill, SetRedactionFill);
    }

    private void SwatchRow(string label, Func<Rgba> get, Action<Rgba> set)
    {
        var swatches = new WrapPanel();
        var borders = new List<(Border, Rgba)>();
        // The ring at the end of the row, with a thick border and no background, stands for a
        // colour outside the palette. `PickSwatch` and `ShowSwatch` receive it along with
        // `borders` to decide which swatch is marked.
        var custom = new Border
        {
            Width = 24,
            Height = 24,
            Margin = new Thickness(0, 0, 5, 5),
            CornerRadius = new CornerRadius(12),
            BorderBrush = Ui.Ink,
            BorderThickness = new Thickness(3),
            Tag = Str.CustomSwatch,
        };

        foreach (Rgba colour in Palette)
        {
            var swatch = new Border
            {
                Width = 24,
                Height = 24,
                Margin = new Thickness(0, 0, 5, 5),
                CornerRadius = new CornerRadius(12),
                Tag = colour,
                Background = Ui.Brush(colour, 1),
                BorderBrush = Ui.Line,
                BorderThickness = new Thickness(1),
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            Rgba chosen = colour;
            swatch.PointerPressed += (_, _) => PickSwatch(chosen, get, set, borders, custom);
            // Each swatch is recorded with its colour, so the current value can be matched back to
            // a border.
            borders.Add((swatch, colour));
            swatches.Children.Add(swatch);
        }
        swatches.Children.Add(custom);

        var more = new Chip(Str.CustomColour, Ui.Ink, Ui.Hover, Ui.RedTint, Ui.Red, null, 11.5, new Thickness(8, 3), null);
        more.Click += () => ChooseCustomSwatch(get, set, borders, custom);

        var row = new StackPanel { Spacing = 3 };
        row.Children.Add(Ui.Label(label, 12, Ui.Muted, FontWeight.Normal));
        row.Children.Add(swatches);
        row.Children.Add(more);
        Add(label, row);
        // Runs once after every swatch exists, so the row opens with the colour returned by `get`
        // already marked.
        ShowSwatch(get, borders, custom);
    }

    private static void PickSwatch(Rgba colour, Func<Rgba> get, Action<Rgba> set, List<(Border, Rgba)> borders, Border custom)
    {
        set(colour);
        ShowSwatch(get, borders, custom);
    }

    /// <summary>Asks for a colour outside the palette, starting from the current one.</summary>
    private async void ChooseCustomSwatch(Func<Rgba> get, Action<Rgba> set, List<(Border, Rgba)> borders, Border custom)
    {
        if (_owner() is { } window && await ColorDialog.Pick(window, get()) is { } picked)
            PickSwatch(picked, get, set, borders, custom);
    }

    /// <summary>
    /// Marks the swatch of the current colour; a colour the palette lacks shows in the ring instead.
    /// </summary>
    private static void ShowSwatch(Func<Rgba> get, List<(Border, Rgba)> borders, Border custom)
    {
        Rgba current = get();
        bool listed = false;
        foreach (var (b, colour) in borders)
        {
            bool on = ColourMatch(current, colour);
            SetBorderMark(b, on);
            listed |= on;
        }
        custom.IsVisible = !listed;
        custom.BorderBrush = Ui.Brush(current);
    }

    private static void SetBorderMark(Border b, bool marked)
    {
        b.BorderBrush = marked ? Ui.Ink : Ui.Muted;
        b.BorderThickness = new Thickness(marked ? 3 : 1);
    }

    /// <summary>Compares red, green and blue only; alpha is kept apart as the opacity.</summary>
    private static bool ColourMatch(Rgba a, Rgba b) => a.R == b.R && a.G == b.G && a.B == b.B;

    private void BuildHint(Tool tool)
    {
        (string title, string hint) = tool switch
        {
            Tool.AddImage => (Str.AddImage, Str.AddImageHint),
            Tool.Link => (Str.Link, Str.LinkHint),
            Tool.FillForm => (Str.FillForm, Str.FillFormHint),
            Tool.Crop => (Str.Crop, Str.CropHint),
            _ => (Str.Blank, Str.Blank),
        };
        Title(title, hint);
        // When the chosen title has no characters, the title text is reset to `Str.Blank`.
        if (title.Length == 0)
            _title.Text = Str.Blank;
    }

    private void OnFontPicked(string name) => _onFont?.Invoke(name);

    private void OnSizePicked(object? sender, SelectionChangedEventArgs e)
    {
        // Picks made while `_sync` is set are ignored. The size is parsed with the invariant
        // culture, so an item such as "10.5" parses the same in every locale, and unparsable items
        // are skipped.
        if (!_sync && SizePicker.SelectedItem is string s
            && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
            _onSize?.Invoke(v);
    }

    /// <summary>
    /// `IsChecked` is a nullable bool, so the undecided state counts as off.
    /// </summary>
    private void OnReplaceFontClicked(object? sender, RoutedEventArgs e)
        => _settings.SubstituteFont = ReplaceFont.IsChecked == true;

    /// <summary>
    /// The install task may finish off the UI thread, and Avalonia controls may only be touched on
    /// that thread, so the font list is refreshed through `Dispatcher.UIThread.Post`.
    /// </summary>
    private void OnFontsInstalled(Task _) => Dispatcher.UIThread.Post(() => ShowFonts(_onFontCurrent()));

    /// <summary>
    /// Uses local time formatted with the invariant culture, so the stamped text does not depend on
    /// the user's locale.
    /// </summary>
    private void StampDate()
        => Edit(p => p with { Detail = DateTime.Now.ToString(CF.d, CultureInfo.InvariantCulture) });

    private void StampAuthor() => Edit(Reauthor);

    private ElementProps Reauthor(ElementProps p)
    {
        // Joins the author and the local time with an en dash. The time is formatted without a
        // culture argument, so it follows the current culture.
        ElementProps q = p with { Detail = _settings.Author + "\u2013" + DateTime.Now.ToString(CF.I) };
        return q;
    }
}
