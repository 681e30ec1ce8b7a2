/*
 * Builds and refreshes a side panel whose rows are rebuilt only when the thing being shown
 * changes, and otherwise just refilled with current values. Refresh commits any pending edit and
 * picks a source and a builder from the selection or the active tool. It clears the old rows and
 * runs the builder; each row helper adds a control and registers an updater that UpdateValues
 * later calls with fresh props read from _source. User changes go back through Edit to the source.
 * Text boxes commit through a single deferred action run by Flush. The _sync flag and the
 * _generation counter keep programmatic fills and stale rows from writing back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;using Avalonia.Controls;using Avalonia.Input;using Avalonia.Interactivity;using Avalonia.Layout;using Avalonia.Media;using Avalonia.Threading;using WindowsPdf.Core;namespace WindowsPdf.App;

// The right-hand panel that exposes every parameter the active tool can set:
// for a new shape it edits the defaults applied to the next one drawn, for a
// selected one it edits that element directly. Edits go through ISource, so
// an element is changed without the panel needing to know where it lives.

internal sealed partial class PropertiesPanel : Border
{
    private readonly ToolSettings _settings;
    private readonly Func<DocumentView> _view;
    private readonly Func<Tool> _tool;
    private readonly Func<Window> _owner;
    private readonly Action<string, float?, Rgba?> _restyleText;
    private readonly Action<string> _status;

    private readonly TextBlock _title = Ui.Label("", 14, Ui.Ink, FontWeight.SemiBold);
    private readonly TextBlock _hint = new() { FontSize = 11.5, Foreground = Ui.Muted, TextWrapping = TextWrapping.Wrap };
    private readonly StackPanel _body = new() { Margin = new Thickness(14, 12), Spacing = 8 };
    /// <summary>
    /// One entry per row built since the last rebuild; each pushes freshly read props into its
    /// control.
    /// </summary>
    private readonly List<Action<ElementProps>> _updaters = [];
    /// <summary>
    /// Maps a row label to its input control for Option(label), while _optionOrder keeps labels in
    /// the order rows were added.
    /// </summary>
    private readonly Dictionary<string, Control> _options = [];
    private readonly List<string> _optionOrder = [];
    private Action<string>? _onFont;
    private Action<float>? _onSize;
    /// <summary>
    /// True while the panel itself is setting control values, so change handlers do not write those
    /// values back as edits.
    /// </summary>
    private bool _sync;
    /// <summary>
    /// Incremented on every rebuild; rows capture it when built and ignore events once it has moved
    /// on.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Title key of the layout currently built; Refresh compares against it to decide between
    /// rebuilding and refilling.
    /// </summary>
    private string _shown = "";
    private DocumentView? _shownView;
    private ISource? _source;
    private DispatcherTimer? _timer;
    /// <summary>
    /// The one deferred commit waiting for the timer or for Flush; a newer Defer replaces it.
    /// </summary>
    private Action? _pending;

    private readonly FontPicker fontPicker = new();
    private readonly ComboBox sizePicker;
    private readonly CheckBox _replaceFont;
    private readonly TextBlock _fontInfo = new() { FontSize = 11, Foreground = Ui.Muted, TextWrapping = TextWrapping.Wrap };

    internal FontPicker FontPicker => fontPicker;
    internal ComboBox SizePicker => sizePicker;
    internal CheckBox ReplaceFont => _replaceFont;
    internal IReadOnlyList<string> Options => _optionOrder;
    internal string TitleText => _title.Text ?? "";
    internal string Mode => _shown;
    internal Control? Option(string label) => _options.GetValueOrDefault(label);

    public PropertiesPanel(ToolSettings settings, Func<DocumentView> view, Func<Tool> tool, Func<Window> owner,
        Action<string, float?, Rgba?> restyleText, Action<string> status)
    {
        _settings = settings; _view = view; _tool = tool; _owner = owner;
        _restyleText = restyleText; _status = status;

        // SelectedItem is set through SizeText so it matches the string items of the size list
        // exactly.
        sizePicker = new ComboBox
        {
            ItemsSource = AppSettings.FontSizes.ToList(),
            SelectedItem = SizeText(settings.FontSize),
            HorizontalAlignment = HorizontalAlignment.Left,
        };

        fontPicker.FontChosen += OnFontPicked;
        // Sizes are parsed with the invariant culture, the same format SizeText writes.
        sizePicker.SelectionChanged += OnSizePicked;

        _replaceFont = new CheckBox
        {
            Content = new TextBlock { Text = Loc.Text(@"wnd_substitute_font_cbk_label"), TextWrapping = TextWrapping.Wrap, FontSize = 12 },
        };
        // The substitute-font option is written straight into the shared settings, not through a
        // property source.
        _replaceFont.IsCheckedChanged += OnReplaceFontClicked;

        // Show what the machine has at once, refine it off the UI thread.
        FontLibrary.Refresh(false);
        ShowFonts(null);
        // The continuation re-lists fonts with the picker's current choice, so a selection made
        // meanwhile is kept; it is posted because the list is updated from the UI thread.
        System.Threading.Tasks.Task.Run(() => FontLibrary.Refresh(true))
            .ContinueWith(OnFontsInstalled);
        Background = Ui.Panel;
        BorderBrush = Ui.Line;
        BorderThickness = new Thickness(1, 0, 0, 0);
        Child = new ScrollViewer { Content = _body, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
    }

    private string? _onFontCurrent() => fontPicker.Current;

    private void ShowFonts(string? select)
    {
        var all = FontLibrary.All;
        fontPicker.SetFonts(all, select ?? _settings.Font);
        // Counts fonts by where they come from: installed, embedded in the document, or bundled.
        _fontInfo.Text = Loc.T($@"{all.Count} fonts") + " · " +
            Loc.T($"{all.Count(x => x.Source == FontSource.System)} installed · " +
                $"{all.Count(x => x.Source == FontSource.Imported)} imported · " +
                $"{all.Count(x => x.Source == FontSource.Bundled)} bundled");
    }

    /// <summary>
    /// Drops a trailing zero and keeps one decimal, so 12 gives "12" and 10.5 gives "10.5".
    /// </summary>
    internal static string SizeText(float size) => size.ToString("0.#", CultureInfo.InvariantCulture);

    public void Refresh()
    {
        // Any text still waiting to commit is written first, before its source can be replaced.
        Flush();
        var view = _view();
        var selected = view?.SelectedElement;
        var tool = _tool();
        string title; Action build;
        // Precedence is a selected element, then a selected comment, then a measurement mark, then
        // the active tool.
        if (view is not null && selected is not null)
        {
            title = @"wnd_properties_of" + selected.Id;
            var src = new ItemSource(view, selected.Id);
            build = () => BuildItem(src, selected.Props.Kind);
        }
        else if (view?.SelectedComment is { } comment)
        {
            title = $"wnd_comment_properties{comment.Page} · {comment.Index} · {comment.Kind}";
            var src = new CommentSource(view, comment.Page, comment.Index);
            build = () => BuildComment(src, comment);
        }
        else if (view?.SelectedMark is { } mark)
        {
            title = @"wnd_measurement_properties"; var src = new MarkSource(view, mark.Item1); build = () => BuildMark(src);
        }
        else
        {
            var kind = ToolSettings.KindOf(tool);
            // Text-kind tools skip the defaults branch and fall through to the shared text
            // properties.
            if (kind is { } k && k != ElementKind.Text)
            {
                title = @"wnd_default_properties" + k;
                var src = new DefaultSource(_settings, k, UpdateValues);
                build = () => BuildItem(src, k);
            }
            else if (tool == Tool.Redact)
            {
                title = @"wnd_redact_properties"; build = BuildRedact;
            }
            else if (tool is Tool.Highlight or Tool.Underline or Tool.Strikeout or Tool.Note)
            {
                title = @"wnd_default_properties" + tool; build = () => BuildMarkup(tool);
            }
            else if (tool is Tool.AddText or Tool.Select or Tool.EditText)
            {
                title = @"wnd_text_properties"; build = BuildText;
            }
            else
            {
                title = @"wnd_properties_of" + tool; build = () => BuildHint(tool);
            }
        }

        // The controls depend on the tool and the element's kind, never on its
        // values - rebuilding on every tick would send keyboard focus to the
        // panel while editing a deferred text box, so they are kept.
        if (title == _shown && ReferenceEquals(view, _shownView) && title != @"wnd_measurement_properties") { UpdateValues(); return; }

        // Reaching this point means the layout key changed, or the measurement layout is shown;
        // that layout is always rebuilt because its key is the same for every mark.
        _shown = title;
        _shownView = view;
        // Event handlers of the rows about to be removed now see an older generation and do
        // nothing.
        _generation++;
        _body.Children.Clear(); _updaters.Clear(); _options.Clear(); _optionOrder.Clear();
        _onFont = null; _onSize = null; _source = null;
        _body.Children.Add(_title); _body.Children.Add(_hint);
        // Controls built with an initial selection may raise change events; _sync keeps them from
        // becoming edits.
        _sync = true;
        try { build(); }
        finally { _sync = false; }
        UpdateValues();
    }

    public void UpdateValues()
    {
        if (_shown == @"wnd_text_properties")
        {
            // The text layout follows the shared settings rather than a source, so its pickers are
            // synced here.
            fontPicker.Select(_settings.Font, false);
            SetSize(_settings.FontSize);
        }
        if (_source is null) return;
        ElementProps fresh;
        // A source that can no longer be read throws InvalidOperationException; the rows then keep
        // their last values.
        try { fresh = _source.Props; } catch (InvalidOperationException) { return; }
        _sync = true;
        // Updaters set control values, so _sync is held to stop those sets from becoming edits.
        try { foreach (var updater in _updaters) updater(fresh); }
        finally { _sync = false; }
    }

    /// <summary>
    /// Replaces any earlier pending action and restarts the timer, so typing several keys within
    /// 280 ms each gives one commit 280 ms after the last key.
    /// </summary>
    private void Defer(Action action, int milliseconds = 280)
    {
        _pending = action;
        _timer ??= new DispatcherTimer();
        _timer.Stop();
        _timer.Interval = TimeSpan.FromMilliseconds(milliseconds);
        // Removing before adding keeps exactly one Tick handler, however often Defer is called.
        _timer.Tick -= OnTimer;
        _timer.Tick += OnTimer;
        _timer.Start();
    }

    private void OnTimer(object? sender, EventArgs e) => Flush();

    // Commit anything a deferred text box is still holding.
    public void Flush()
    {
        _timer?.Stop();
        // The action is taken and cleared before it runs, so a Flush caused by that action does
        // not run it a second time.
        var pending = _pending;
        _pending = null;
        pending?.Invoke();
    }

    /// <summary>Commits pending edits before the selection moves (DocumentView.SelectionChanging).</summary>
    public void Commit() => Flush();

    /// <summary>The page and area of the form field last added or edited.</summary>
    internal (int Page, RectD Area)? Selected { get; set; }

    // ---- rows ---------------------------------------------------------------

    private void Add(string? label, Control control)
    {
        // A repeated label adds another control and another order entry but overwrites the map
        // entry.
        _body.Children.Add(control);
        if (label is null) return;
        _options[label] = control; _optionOrder.Add(label);
    }

    // A smaller, quieter heading for a group of controls, separated by its
    // extra top margin.
    private static TextBlock Heading(string text)
    {
        var h = Ui.Label(text, 11, Ui.Muted, FontWeight.SemiBold);
        h.Margin = new Thickness(0, 8, 0, 0);
        return h;
    }

    /// <summary>
    /// Adds a heading that belongs to no label, so it is not listed in Options.
    /// </summary>
    private void Section(string text) => _body.Children.Add(Heading(text));

    // Give the panel a descriptive title and/or a longer description of a tool
    // or element.
    private void Title(string title, string hint) { _title.Text = Loc.T(title); _hint.Text = Loc.T(hint); _hint.IsVisible = hint.Length > 0; }

    // ---- property sources ---------------------------------------------------

    private static string KindName(ElementKind k) => k switch
    {
        ElementKind.Rectangle => @"wnd_kind_rectangle",
        ElementKind.Ellipse => @"wnd_kind_ellipse",
        ElementKind.Freehand => @"wnd_kind_pencil",
        ElementKind.Line => @"wnd_kind_line",
        ElementKind.Arrow => @"wnd_kind_arrow",
        ElementKind.Stamp => @"wnd_kind_stamp",
        ElementKind.Text => @"wnd_kind_text",
        ElementKind.Image => @"wnd_kind_image",
        _ => @"wnd_kind_element",
    };

    /// <summary>
    /// Does nothing when no source is set.
    /// </summary>
    private void Edit(Func<ElementProps, ElementProps> change, string? key = null) => _source?.Change(change, key);

    /// <summary>
    /// True only when a source exists and its props can still be read.
    /// </summary>
    private bool Alive()
    {
        if (_source is null) return false;
        try { _ = _source.Props; return true; } catch (InvalidOperationException) { return false; }
    }

    // ---- controls -----------------------------------------------------------

    private void TextRow(string label, Func<ElementProps, string> get, Func<ElementProps, string, ElementProps> set,
        int lines = 1, string hint = "", bool mayBeEmpty = false, bool whenFinished = false)
    {
        // Edits are deferred rather than written on every keystroke.
        var built = _generation;
        // The value last written into the box by an updater, used to tell the panel's own fill
        // from the user's typing.
        string shown = "";
        var tb = new TextBox { AcceptsReturn = lines > 1, TextWrapping = lines > 1 ? TextWrapping.Wrap : TextWrapping.NoWrap, MinHeight = lines > 1 ? 24 * lines : 0, FontSize = 13, MaxLength = 4000 };
        tb.TextChanged += (_, _) =>
        {
            // Suppressed while the panel fills in the element's own values.
            if (_sync || built != _generation || tb.Text == shown) return;
            // An empty box is only committed where the field may be empty.
            Defer(() =>
            {
                // Checked again when the timer fires, because the text may be back to the shown
                // value or the source may be gone by then.
                if (tb.Text == shown || !Alive()) return;
                var result = tb.Text ?? "";
                // Outside may-be-empty fields, an emptied box is not committed and the element
                // keeps its old value.
                if (!mayBeEmpty && result.Length == 0) return;
                Edit(p => set(p, result));
            });
        };

        // A field committed when finished takes Enter as the end of the edit.
        if (whenFinished)
            tb.KeyDown += (_, e) =>
            {
                // Shift+Enter is passed on, so a multi-line box can still take a new line.
                if (e.Key != Key.Enter || e.KeyModifiers.HasFlag(KeyModifiers.Shift)) return;
                e.Handled = true;
                Flush();
                // The lookup runs after the commit has been handled and reads the current map, so
                // it finds the control under this label even if rows were rebuilt.
                Dispatcher.UIThread.Post(() => _options.GetValueOrDefault(label)?.Focus());
            };
        // Leaving the field commits it: a deferred write still pending would
        // otherwise fire into a selection, tool or tab opened since.
        tb.LostFocus += (_, _) => Flush();

        _updaters.Add(props =>
        {
            // Outside the text layout, the box is disabled once its source can no longer be read.
            if (_shown != @"wnd_text_properties") tb.IsEnabled = Alive();
            shown = get(props);
            tb.Text = shown;
        });
        var panel = new StackPanel
        {
            Spacing = 3,
            Children =
            {
                Ui.Label(label, 12, Ui.Muted), tb,
            },
        };
        if (hint.Length > 0) panel.Children.Add(new TextBlock { Text = Loc.T(hint), FontSize = 11, Foreground = Ui.Muted, TextWrapping = TextWrapping.Wrap });
        Add(label, panel);
        // The map entry is switched from the wrapping panel to the TextBox itself, so
        // Option(label) returns the editable control.
        _options[label] = tb;
    }

    // A dropdown for an enumerated property.
    private void ChoiceRow(string label, IReadOnlyList<string> options,
        Func<ElementProps, int> get, Func<ElementProps, int, ElementProps> set)
    {
        var built = _generation;
        var combo = new ComboBox
        {
            ItemsSource = options.Select(o => Loc.T(o)).ToList(),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        combo.SelectionChanged += (_, _) =>
        {
            // A cleared selection (index −1) is not written as an edit.
            if (_sync || built != _generation || combo.SelectedIndex < 0) return;
            int index = combo.SelectedIndex;
            Edit(p => set(p, index));
        };
        _updaters.Add(props =>
        {
            if (_shown != @"wnd_text_properties") combo.IsEnabled = Alive();
            int index = get(props);
            // An index outside the list shows no selection; with three options, 5 leaves the box
            // blank.
            combo.SelectedIndex = index >= 0 && index < options.Count ? index : -1;
        });
        string optionName = label;
        Add(optionName, new StackPanel { Spacing = 3, Children = { Ui.Label(label, 12, Ui.Muted), combo } });
        // As with text rows, Option(label) returns the ComboBox, not its wrapping panel.
        _options[label] = combo;
    }

    // A row of choice chips. Chip labels are marks, not text to translate.
    private void SegmentRow(string label, (string Text, int Value)[] values,
        Func<ElementProps, int> get, Func<ElementProps, int, ElementProps> set)
    {
        var chips = new List<(Chip Chip, int Value)>();
        var row = new WrapPanel();
        foreach (var (text, value) in values)
        {
            // The value this chip writes when clicked; the chip matching the current value is
            // drawn as selected.
            int v = value;
            var chip = new Chip(text, Ui.Ink, Ui.Hover, Ui.RedTint, Ui.Red, null, 12, new Thickness(9, 4), null) { Margin = new Thickness(0, 0, 4, 4) };
            chip.Click += () => Edit(p => set(p, v));
            chips.Add((chip, v)); row.Children.Add(chip);
        }
        _updaters.Add(props =>
        {
            int index = get(props);
            foreach (var (chip, v) in chips)
            {
                chip.IsEnabled = Alive();
                // At most one chip is selected, and none when the value matches no chip.
                chip.IsActive = v == index;
            }
        });
        string optionName = label;
        Add(optionName, new StackPanel { Spacing = 3, Children = { Ui.Label(label, 12, Ui.Muted), row } });
        // Option(label) returns the chip row rather than the labelled panel.
        _options[label] = row;
    }

    private void CheckRow(string label, Func<ElementProps, bool> get, Func<ElementProps, bool, ElementProps> set)
    {
        var built = _generation;
        var cb = new CheckBox
        {
            Content = new TextBlock { Text = Loc.T(label), FontSize = 12.5, TextWrapping = TextWrapping.Wrap },
        };
        cb.IsCheckedChanged += (_, _) =>
        {
            if (_sync || built != _generation) return;
            // An indeterminate box counts as false.
            bool result = cb.IsChecked == true;
            Edit(p => set(p, result));
        };
        _updaters.Add(props =>
        {
            if (_shown != @"wnd_text_properties") cb.IsEnabled = Alive();
            cb.IsChecked = get(props);
        });
        Add(label, cb);
    }

    // ---- locale-aware number parsing ---------------------------------------

    // "1,5" and "1.5" must both read as one and a half.
    private static bool TryNumber(string? text, out double value) =>
        double.TryParse((text ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && double.IsFinite(value);
    /// <summary>
    /// Shows at most two decimals without trailing zeros: 3.0 gives "3", 1.234 gives "1.23".
    /// TryNumber is the reverse: it turns commas into dots, so "1,5" reads as 1.5 but "1,234.5" is
    /// rejected, and so are NaN and infinities.
    /// </summary>
    private static string Shown(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
}
