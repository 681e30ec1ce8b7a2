/*
 * Builds the rows of the properties panel for the selected element. Each row builder creates its
 * controls and registers an updater in _updaters that copies the current ElementProps into those
 * controls. User input goes to Edit as a function from the old props to the new ones. Rows are
 * passed to Add and keyed in _options by label. A field's `built` copy of _generation lets
 * controls left over from an earlier rebuild ignore input. The shared font and size pickers and
 * _fontInfo are detached from their old parent before each rebuild adds them again.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using WindowsPdf.Core;

namespace WindowsPdf.App;

internal sealed partial class PropertiesPanel : Border
{
    /// <summary>
    /// A slider rebinds its range and its step every rebuild — a deleted selection's range must
    /// not carry over to the next element. The numeric field is the one that is typed into; the
    /// slider is a convenience bound to it.
    /// </summary>
    private void SliderRow(string label, double min, double max, double step, string unit,
        Func<ElementProps, double> get, Func<ElementProps, double, ElementProps> set, string key)
    {
        Slider slider = new()
        {
            Minimum = min, Maximum = max, SmallChange = step,
            LargeChange = step * 5, TickFrequency = step, IsSnapToTickEnabled = true
        };
        TextBox box = new()
        {
            Width = 62, FontSize = 12, MinHeight = 0,
            Padding = new Thickness(6, 3), HorizontalContentAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center
        };
        // Until the first updater run, slider moves and typed text are ignored, so the updater
        // setting the initial slider value does not write an edit back to the element.
        bool ready = false;
        int built = _generation;

        double Value(ElementProps p) => Math.Clamp(get(p), min, max);
        void ShowIn(double v, bool showSlider)
        {
            if (showSlider)
                slider.Value = v;
            // With step 0.25, DecimalsFor gives 2 and the format is "0.##", so 0.5 shows as "0.5"
            // and 12 as "12". With step 1 the value is rounded and shown with no decimals.
            int f = DecimalsFor(step);
            box.Text = f == 0
                ? Math.Round(v).ToString(System.Globalization.CultureInfo.InvariantCulture)
                : v.ToString("0." + new string('#', f), System.Globalization.CultureInfo.InvariantCulture);
        }
        // Sends the clamped value to Edit under key, then mirrors the value into both the slider
        // and the box.
        void Apply(double v)
        {
            Edit(p => set(p, Math.Clamp(v, min, max)), key);
            ShowIn(v, showSlider: true);
        }

        slider.ValueChanged += (_, e) => { if (ready) Apply(e.NewValue); };

        // The field commits on Enter — and on losing focus, because abandoning a typed value
        // is a mistake far more often than it is a decision.
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) { Parse(); FocusCanvas(); e.Handled = true; } };
        box.LostFocus += (_, _) => Parse();
        // Parsing uses the invariant culture, so "1.5" is read the same way in every locale. Text
        // that does not parse makes no edit.
        void Parse()
        {
            // A rebuild orphans this box; editing its text would report against a stale element.
            if (_generation != built || !ready || !double.TryParse(box.Text,
                    System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v))
                return;
            Apply(v);
        }

        // Resets the range and step on every run. While the box has focus its text is left alone
        // so typing is not overwritten, and the slider is moved only when it differs by more than
        // 1e-6.
        _updaters.Add(p =>
        {
            slider.Minimum = min; slider.Maximum = max; slider.SmallChange = step;
            slider.LargeChange = step * 5; slider.TickFrequency = step;
            double v = Value(p);
            if (!box.IsFocused) ShowIn(v, true);
            else if (Math.Abs(slider.Value - v) > 1e-6) slider.Value = v;
            ready = true;
        });

        DockPanel head = new();
        head.Children.Add(Ui.Label(label, 12, Ui.Muted));
        TextBlock suffix = Ui.Label(unit, 11, Ui.Muted);
        DockPanel.SetDock(suffix, Dock.Right);
        // The slider takes the remaining width; the box and the unit label size to their content.
        Grid row = new()
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 6
        };
        Grid.SetColumn(box, 1);
        Grid.SetColumn(suffix, 2);
        row.Children.Add(slider);
        row.Children.Add(box);
        row.Children.Add(suffix);
        Add(label, new StackPanel { Spacing = 2, Children = { head, row } });
        // Both controls are registered: the slider under the label and the box under label plus "
        // value".
        _options[label] = slider;
        _options[label + " value"] = box;

        // How many decimals a step of this size is worth showing.
        static int DecimalsFor(double step)
        {
            // Counts how many times the step is multiplied by 10 before it is whole, capped at 6.
            // For example, 0.25 becomes 2.5 and then 25, so the count is 2; any whole step gives
            // 0.
            int decimals = 0;
            while (decimals < 6 && Math.Abs(step - Math.Round(step)) > 1e-9)
            {
                step *= 10;
                decimals++;
            }
            return decimals;
        }
    }

    /// <summary>
    /// A numeric field row.
    /// </summary>
    private void NumberRow(string label, string unit, double min, double max,
        Func<ElementProps, double> get, Func<ElementProps, double, ElementProps> set)
    {
        TextBox box = new()
        {
            FontSize = 12.5, MinHeight = 0,
            Padding = new Thickness(6, 3),
            HorizontalContentAlignment = HorizontalAlignment.Right
        };
        int built = _generation;
        // Enter commits and marks the key handled. Unlike the slider row, focus stays in the box.
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) { Commit(); e.Handled = true; } };
        box.LostFocus += (_, _) => Commit();
        // Clamps to [min, max] before editing, and uses the label as the edit key.
        void Commit()
        {
            // A rebuild orphans this box; editing its text would report against a stale element.
            if (_generation != built || !double.TryParse(box.Text,
                    System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v))
                return;
            Edit(p => set(p, Math.Clamp(v, min, max)), label);
        }
        // The updater shows the stored value unclamped in the invariant culture, and skips the box
        // while it has focus.
        _updaters.Add(p => { if (!box.IsFocused) box.Text = get(p).ToString(System.Globalization.CultureInfo.InvariantCulture); });

        Grid row = new()
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 6
        };
        TextBlock lbl = Ui.Label(label, 12, Ui.Muted);
        lbl.TextWrapping = TextWrapping.Wrap;
        TextBlock suffix = Ui.Label(unit, 11, Ui.Muted);
        Grid.SetColumn(box, 1);
        Grid.SetColumn(suffix, 2);
        row.Children.Add(lbl);
        row.Children.Add(box);
        row.Children.Add(suffix);
        Add(label, row);
        _options[label] = box;
    }

    private void FontRows()
    {
        // These callbacks are what the shared pickers call on a user choice; each rebuild replaces
        // them.
        _onFont = name => Edit(p => p with { Font = name });
        _onSize = size => Edit(p => p with { Size = size });
        // raise: false selects the font without firing the picker's change callback, so showing an
        // element does not edit it.
        _updaters.Add(p => { FontPicker.Select(p.Font, raise: false); SetSize(p.Size); });
        Detach(FontPicker);
        Detach(SizePicker);
        string fontLabel = "font";
        Add(fontLabel, new StackPanel { Spacing = 3, Children = { Ui.Label("font", 12, Ui.Muted), FontPicker } });

        string sizeLabel = "size";
        Add(sizeLabel, new StackPanel { Spacing = 3, Children = { Ui.Label("size", 12, Ui.Muted), SizePicker } });
        _options[fontLabel] = FontPicker;
        _options[sizeLabel] = SizePicker;
        AddImportButton();
    }

    /// <summary>Selects a point size, listing it if it is not among the canned ones.</summary>
    private void SetSize(float size)
    {
        string label = SizeText(size);
        // The cast relies on ItemsSource always being a List<string>; the replacement assigned
        // below is one as well.
        List<string> items = (List<string>)SizePicker.ItemsSource!;
        bool prev = _sync;
        // The previous _sync is restored rather than cleared, so a call made while already syncing
        // leaves it set.
        _sync = true;
        if (!items.Contains(label))
        {
            // Starts again from the canned list, so custom sizes do not pile up; the size
            // goes in at its sorted place.
            List<string> custom = WindowsPdf.Core.AppSettings.FontSizes.ToList();
            // Finds the first canned size larger than size and inserts the label before it. For
            // example, 11 goes between 10 and 12, and a size larger than every canned one is
            // appended.
            int at = custom.FindIndex(s => FontPicker.Size(s) > size);
            custom.Insert(at < 0 ? custom.Count : at, label);
            SizePicker.ItemsSource = custom;
        }
        SizePicker.SelectedItem = label;
        _sync = prev;
    }

    /// <summary>
    /// Removes a control from whatever parent it currently has. The same pickers serve
    /// several sections, and each rebuild re-adds them.
    /// </summary>
    private static void Detach(Control c)
    {
        // Only Panel, Decorator and ContentControl parents are handled; a control with no parent,
        // or any other kind, is left as it is.
        switch (c.Parent)
        {
            case Panel p: p.Children.Remove(c); break;
            case Decorator d: d.Child = null; break;
            case ContentControl cc: cc.Content = null; break;
        }
    }

    private void AddImportButton()
    {
        Button b = new()
        {
            Content = Loc.Text("import_font"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            FontSize = 12
        };
        b.Click += (_, _) => PickFill();
        // _fontInfo is detached from its old place and then appended straight to _body, so it sits
        // just below the button.
        Detach(_fontInfo);
        Add("fonts", b);
        _body.Children.Add(_fontInfo);
    }

    private void ColourRow(string label, Func<ElementProps, Rgba?> get,
        Func<ElementProps, Rgba?, ElementProps> set, bool allowNone = false)
    {
        WrapPanel wrap = new();
        // Pairs each swatch with its colour; the "none" swatch carries null.
        List<(Border b, Rgba? rgba)> borders = [];
        Border custom;

        Border Swatch(Rgba? c)
        {
            Border b = new()
            {
                Width = 18, Height = 18,
                Margin = new Thickness(0, 0, 4, 4),
                BorderThickness = new Thickness(1),
                BorderBrush = Ui.Muted,
                Background = c is null
                    ? Brushes.Transparent
                    : new SolidColorBrush(new Color(c.Value.A, c.Value.R, c.Value.G, c.Value.B))
            };
            b.PointerPressed += (_, e) =>
            {
                // A palette colour keeps the element's current alpha, the "none" swatch sets null,
                // and the custom swatch keeps the colour it shows.
                Edit(p => set(p, c is null ? null : b.Tag is "custom" ? get(p) : KeepAlpha(get(p), c.Value)), label);
                e.Handled = true;
            };
            return b;
        }
        void Refresh(ElementProps? p)
        {
            // A swatch is marked when its colour matches the current one; the "none" swatch is
            // marked when there is no colour.
            Rgba? cur = p is null ? null : get(p);
            foreach (var (b, rgba) in borders)
                SetBorderMark(b, rgba == null ? cur == null : cur != null && ColourMatch(cur.Value, rgba.Value));
            // The extra swatch appears only when the current colour matches no palette entry, and
            // it shows that colour, or black when there is none.
            bool isCustom = cur != null && !borders.Any(e => e.rgba != null && ColourMatch(cur.Value, e.rgba.Value));
            if (isCustom != custom.IsVisible) custom.IsVisible = isCustom;
            Rgba col = cur ?? Rgba.Black;
            custom.Background = new SolidColorBrush(new Color(col.A, col.R, col.G, col.B));
        }

        if (allowNone) { Border b = Swatch(null); borders.Add((b, null)); wrap.Children.Add(b); }
        foreach (Rgba c in Palette)
        {
            Border b = Swatch(c);
            borders.Add((b, c));
            wrap.Children.Add(b);
        }
        custom = Swatch(Rgba.Black);
        custom.IsVisible = false;
        custom.Tag = "custom";
        wrap.Children.Add(custom);
        Chip dismiss = new("close", Ui.Ink, Ui.Hover, Ui.RedTint, Ui.Red,
            null, 11.5, new Thickness(8, 3))
        { Margin = new Thickness(0, 0, 0, 4) };
        // The close chip only takes focus away from the panel; it makes no edit.
        dismiss.Click += () => Unfocus();
        _updaters.Add(Refresh);

        Add(label, new StackPanel
        {
            Spacing = 3, Children = { Ui.Label(label, 12, Ui.Muted), wrap, dismiss }
        });
    }

    /// <summary>
    /// For example, an old alpha of 128 with opaque red gives red at alpha 128; with no old colour,
    /// alpha is 255.
    /// </summary>
    private void FocusCanvas() => _view()?.Focus();

    private void Unfocus() => TopLevel.GetTopLevel(this)?.FocusManager?.ClearFocus();

    private static Rgba KeepAlpha(Rgba? old, Rgba c) => c with { A = old?.A ?? 255 };

    /// <summary>
    /// A wrapping row of buttons, each firing its action when pressed.
    /// </summary>
    private void ButtonRow(params (string label, Action action)[] buttons)
    {
        // The row is appended straight to _body rather than through Add, and each chip is keyed in
        // _options by its label text.
        WrapPanel row = new()
        {
        };
        foreach ((string labelText, Action action) in buttons)
        {
            Chip b = new(labelText, Ui.Ink, Ui.Hover, Ui.RedTint, Ui.Red,
                null, 12, new Thickness(9, 4)) { Margin = new Thickness(0, 0, 4, 4) };
            b.Click += () => action();
            row.Children.Add(b);
            _options[labelText] = b;
        }
        _body.Children.Add(row);
    }
}
