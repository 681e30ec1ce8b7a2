/*
 * Collects print settings in a modal window and turns them into a PrintJob. Every control change
 * funnels into Refresh. Refresh rebuilds the page list from the scope, subset and order choices,
 * resolves the paper, checks copies and printer, enables Print only when no check failed, and then
 * calls DrawPreview. Paper entries come from the print service for each printer: LoadPapers
 * rebuilds the list when the printer changes, PickPaper resolves the chosen entry, and a final
 * "Custom..." entry is read from two text boxes. DrawPreview lays out the page with
 * PrintLayout.Place and renders it on a background task, and a generation counter discards stale
 * results.
 */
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

/// <summary>
/// The Print window: choose a printer and pages, then see exactly what will be printed — the paper, rotation and scaling rule.
/// </summary>
internal sealed class PrintDialog : Window
{
    /// <summary>
    /// Builds the layout, wires each control to Refresh, and ends by loading the papers for the
    /// chosen printer and computing the first state. currentPage is treated as an index one below
    /// the page text that Refresh sends when only the current page is printed.
    /// </summary>
    public PrintDialog(Window owner, PdfDocument doc, int currentPage, string documentName, IPrintService service)
    {
        _doc = doc;
        _service = service;
        _currentPage = currentPage;
        _documentName = documentName;

        Title = Loc.T("Print");
        FlowDirection = Loc.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        Icon = owner.Icon;
        Width = 820;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brushes.White;

        var printers = service.Printers;
        _printer.ItemsSource = printers;
        // The service's default printer is chosen only when it appears in the list; otherwise the
        // first printer is chosen, or null when the list is empty, which Refresh reports as
        // "Choose a printer." while keeping Print disabled.
        _printer.SelectedItem = printers.Contains(service.DefaultPrinter ?? "") ? service.DefaultPrinter : printers.FirstOrDefault();

        var left = new StackPanel { Spacing = 7, Width = 330 };
        left.Children.Add(Head("Printer"));
        left.Children.Add(_printer);
        left.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children =
            {
                Ui.Label("Copies"),
                _copies,
                _collate,
            },
        });
        left.Children.Add(Head("Paper"));
        left.Children.Add(_paperBox);
        // Width first, then height.
        _customRow.Children.Add(_customWidth);
        _customRow.Children.Add(Ui.Label("×"));
        _customRow.Children.Add(_customHeight);
        _customRow.Children.Add(Ui.Label("mm"));
        left.Children.Add(_customRow);
        // The note stays hidden until Refresh finds a custom size whose resolved paper is marked
        // as not accepted.
        _paperNote.Text = Loc.T("This printer reports that it will not accept this paper size — print service providers expose no way to change the measured range, so the print may be rejected or scaled.");
        left.Children.Add(_paperNote);
        left.Children.Add(Head("Pages"));
        left.Children.Add(_scope);
        left.Children.Add(_range);
        left.Children.Add(_subset);
        left.Children.Add(_reverse);
        left.Children.Add(Head("Appearance"));
        left.Children.Add(_scaling);
        left.Children.Add(_rotate);
        left.Children.Add(_center);
        left.Children.Add(_gray);
        left.Children.Add(_error);

        _sheet.Children.Add(_paper);
        _sheet.Children.Add(_pageImage);
        _sheet.Children.Add(_printable);

        var prev = new Button { Content = Loc.T("◀"), MinWidth = 36, HorizontalContentAlignment = HorizontalAlignment.Center };
        var next = new Button { Content = Loc.T("▶"), MinWidth = 36, HorizontalContentAlignment = HorizontalAlignment.Center };
        prev.Click += (_, _) => Step(-1);
        next.Click += (_, _) => Step(1);

        var middle = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                Head("Preview"),
                new Border
                {
                    Background = Ui.Canvas,
                    Width = 420,
                    Height = 440,
                    CornerRadius = new CornerRadius(4),
                    Child = new Panel { Children = { new Border { Child = _sheet, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } } },
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Children = { prev, _position, next },
                },
                _info,
            },
        };
        _info.HorizontalAlignment = HorizontalAlignment.Center;
        _info.TextAlignment = TextAlignment.Center;

        var cancel = new Button { Content = Loc.T("Cancel"), MinWidth = 96, HorizontalContentAlignment = HorizontalAlignment.Center, IsCancel = true };
        // Closing with null is how the caller sees a cancel; IsCancel also lets Escape trigger
        // this button.
        cancel.Click += (_, _) => Close(null);
        // BuildJob runs Refresh again before deciding, so the job matches the controls; when it
        // returns null, the window stays open with the error on screen.
        _print.Click += (_, _) =>
        {
            var job = BuildJob();
            if (job is not null)
            {
                Close(job);
            }
        };

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { cancel, _print },
        };

        // The settings sit in column 0 and the preview in column 2; the Auto column between them
        // holds nothing.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,*") };
        grid.Children.Add(left);
        Grid.SetColumn(middle, 2);
        grid.Children.Add(middle);
        Content = new StackPanel { Margin = new Thickness(22, 18), Spacing = 14, Children = { grid, actions } };

        _printer.SelectionChanged += (_, _) =>
        {
            // The paper list is rebuilt before Refresh, so validation and the preview use the new
            // printer's paper.
            LoadPapers();
            Refresh();
        };
        _paperBox.SelectionChanged += (_, _) =>
        {
            // Set while LoadPapers or PickPaper changes the items, the index or the box text, so
            // the intermediate selections neither resolve paper nor refresh; LoadPapers calls
            // PickPaper itself afterwards.
            if (_loadingPapers)
            {
                return;
            }

            PickPaper();
            Refresh();
        };
        foreach (var box in new[] { _customWidth, _customHeight })
        {
            box.PropertyChanged += (_, e) =>
            {
                // Only Text changes count, and the seeding done in PickPaper is ignored through
                // the same guard.
                if (e.Property == TextBox.TextProperty && !_loadingPapers)
                {
                    Refresh();
                }
            };
        }
        _scope.SelectionChanged += (_, _) =>
        {
            // The range box is editable only for the third scope, "Pages". The preview returns to
            // the first selected page because the old index may point past the new list.
            _range.IsEnabled = _scope.SelectedIndex == 2;
            _previewIndex = 0;
            Refresh();
        };
        _subset.SelectionChanged += (_, _) =>
        {
            _previewIndex = 0;
            Refresh();
        };
        // Scaling and the check boxes keep the preview index; DrawPreview clamps it if the list
        // got shorter.
        _scaling.SelectionChanged += (_, _) => Refresh();
        _range.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBox.TextProperty)
            {
                _previewIndex = 0;
                Refresh();
            }
        };
        _copies.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBox.TextProperty)
            {
                Refresh();
            }
        };
        foreach (var box in new[] { _reverse, _rotate, _center, _gray })
        {
            box.IsCheckedChanged += (_, _) => Refresh();
        }

        // LoadPapers needs the printer chosen above, and Refresh lays out with the paper that
        // LoadPapers resolves, so this order matters.
        LoadPapers();
        Refresh();
    }

    private readonly PdfDocument _doc;
    private readonly IPrintService _service;
    private readonly int _currentPage;
    private readonly string _documentName;
    private readonly ComboBox _printer = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly ComboBox _paperBox = new() { HorizontalAlignment = HorizontalAlignment.Stretch, MaxDropDownHeight = 320 };
    private readonly TextBox _customWidth = new() { Width = 84, Watermark = Loc.T("Width") };
    private readonly TextBox _customHeight = new() { Width = 84, Watermark = Loc.T("Height") };
    private readonly TextBlock _paperNote = new() { Foreground = Ui.Muted, FontSize = 12, TextWrapping = TextWrapping.Wrap, IsVisible = false };
    private readonly StackPanel _customRow = new() { Orientation = Orientation.Horizontal, Spacing = 8, IsVisible = false };
    private readonly TextBox _copies = new() { Text = "1", Width = 64 };
    private readonly ComboBox _scope = new()
    {
        ItemsSource = s_scopes.Select(t => Loc.T(t)).ToArray(),
        SelectedIndex = 0,
        HorizontalAlignment = HorizontalAlignment.Stretch,
    };
    private readonly TextBox _range = new() { Watermark = Loc.T("1-5, 8, 11-13"), IsEnabled = false };
    private readonly ComboBox _subset = new()
    {
        ItemsSource = s_subsets.Select(t => Loc.T(t)).ToArray(),
        SelectedIndex = 0,
        HorizontalAlignment = HorizontalAlignment.Stretch,
    };
    private readonly ComboBox _scaling = new()
    {
        ItemsSource = s_scalings.Select(t => Loc.T(t)).ToArray(),
        SelectedIndex = 0,
        HorizontalAlignment = HorizontalAlignment.Stretch,
    };
    private readonly CheckBox _reverse = new() { Content = Loc.T("Print in reverse order") };
    private readonly CheckBox _rotate = new() { Content = Loc.T("Rotate to fit the paper"), IsChecked = true };
    private readonly CheckBox _center = new() { Content = Loc.T("Center on the page"), IsChecked = true };
    private readonly CheckBox _gray = new() { Content = Loc.T("Print in black and white") };
    private readonly CheckBox _collate = new() { Content = Loc.T("Collate"), IsChecked = true };
    private readonly Canvas _sheet = new() { ClipToBounds = true };
    private readonly Image _pageImage = new() { Stretch = Stretch.Fill };
    private readonly Rectangle _printable = new()
    {
        Stroke = Ui.Muted,
        StrokeThickness = 1,
        StrokeDashArray = [4, 3],
        IsHitTestVisible = false,
    };
    private readonly Border _paper = new() { Background = Brushes.White, BoxShadow = BoxShadows.Parse("0 4 18 #30000000") };
    private readonly TextBlock _info = Ui.Label("", 12, Ui.Muted);
    private readonly TextBlock _position = Ui.Label("", 12.5);
    private readonly TextBlock _error = new() { Foreground = Ui.Red, FontSize = 12, TextWrapping = TextWrapping.Wrap, IsVisible = false };
    private readonly Button _print = new() { Content = Loc.T("Print"), Classes = { "accent" }, MinWidth = 96, HorizontalContentAlignment = HorizontalAlignment.Center, IsDefault = true };

    /// <summary>
    /// The printer's listed papers, with its usual paper inserted first when missing. The combo
    /// shows these plus one trailing "Custom..." entry, so index _papers.Count means custom.
    /// </summary>
    private List<PaperInfo> _papers = [];
    /// <summary>
    /// True while code itself changes the paper combo or the custom boxes, telling their handlers
    /// to ignore the change.
    /// </summary>
    private bool _loadingPapers;
    /// <summary>
    /// Pages chosen by the last Refresh, in print order; empty when the spec failed or matched
    /// nothing.
    /// </summary>
    private List<int> _pages = [];
    /// <summary>
    /// An index into _pages, not a page number.
    /// </summary>
    private int _previewIndex;
    /// <summary>
    /// Increased by each DrawPreview; a finished render is shown only if no later DrawPreview has
    /// started since.
    /// </summary>
    private int _renderGen;
    /// <summary>
    /// Stays A4 until PickPaper or a custom Resolve replaces it; when the custom boxes fail to
    /// parse, the last resolved paper stays.
    /// </summary>
    private PaperInfo _paperInfo = PaperInfo.A4;

    /// <summary>The 1-based pages that will be printed, for the tests.</summary>
    internal IReadOnlyList<int> SelectedPages => _pages;

    /// <summary>
    /// Layout of the previewed page from the last DrawPreview, or null when no pages are selected.
    /// </summary>
    internal PrintPlacement Placement { get; private set; } = null!;

    /// <summary>The 1-based page currently shown in the preview, for the tests.</summary>
    internal int PreviewPage => _pages.Count > 0 ? _pages[Math.Clamp(_previewIndex, 0, _pages.Count - 1)] : -1;

    /// <summary>The message shown to the user, for the tests.</summary>
    internal string ErrorText => _error.IsVisible ? _error.Text ?? "" : "";

    /// <summary>Whether the last entry, the custom size, is chosen.</summary>
    private bool CustomChosen => _paperBox.SelectedIndex == _papers.Count && _papers.Count > 0;

    private void LoadPapers()
    {
        var printer = _printer.SelectedItem as string;
        // The printer's usual paper is added to the front when GetPapers does not list it, so the
        // fallback search below has an entry to match.
        var usual = _service.GetPaper(printer);
        var custom = CustomChosen;
        // The resolved paper is carried over only when a listed size was in use; on the first
        // load, or with custom chosen, there is nothing to keep.
        var before = _papers.Count > 0 && !custom ? _paperInfo : null;
        _papers = _service.GetPapers(printer).ToList();
        if (!_papers.Any(p => p.SameAs(usual)))
        {
            _papers.Insert(0, usual);
        }

        _loadingPapers = true;
        // "Custom..." is always the last item; for example, three papers give four items and index
        // 3 is custom.
        _paperBox.ItemsSource = _papers.Select(p => p.Describe()).Append(Loc.T("Custom...")).ToArray();
        // Keep what the user was looking at across a printer change; otherwise take the printer's own default.
        var index = before is null ? -1 : _papers.FindIndex(p => p.SameAs(before));
        // A custom choice stays custom on the new printer, because its index becomes the new
        // _papers.Count.
        _paperBox.SelectedIndex = custom ? _papers.Count : index >= 0 ? index : _papers.FindIndex(p => p.SameAs(usual));
        _loadingPapers = false;
        // Called directly because the guard suppressed the SelectionChanged handler.
        PickPaper();
    }

    private void PickPaper()
    {
        _customRow.IsVisible = CustomChosen;
        if (CustomChosen)
        {
            // Seed the boxes with the printer's own paper so the user edits a number rather than starting blind.
            if (string.IsNullOrWhiteSpace(_customWidth.Text) && string.IsNullOrWhiteSpace(_customHeight.Text))
            {
                // The guard stops each Text change from running Refresh; the caller refreshes once
                // afterwards. The "0.#" invariant format turns 215.9 into "215.9" and 210.0 into
                // "210".
                _loadingPapers = true;
                _customWidth.Text = _paperInfo.WidthMm.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
                _customHeight.Text = _paperInfo.HeightMm.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
                _loadingPapers = false;
            }

            // A custom paper is resolved in Refresh from the box text, not here.
            return;
        }

        // Clamps a -1 or out-of-range index into 0..Count-1 before the lookup.
        var index = Math.Clamp(_paperBox.SelectedIndex, 0, Math.Max(0, _papers.Count - 1));
        if (_papers.Count > 0)
        {
            // The listed entry is passed through the service's Resolve for this printer, and the
            // result is the paper used for layout and for the job.
            _paperInfo = _service.Resolve(_printer.SelectedItem as string, _papers[index]);
        }
    }

    /// <summary>
    /// Maps the combo index onto PrintScaling through s_scalingValues, with -1 raised to 0;
    /// ChooseScaling looks the value up in the same table.
    /// </summary>
    private PrintScaling Scaling => s_scalingValues[Math.Max(0, _scaling.SelectedIndex)];

    private void Step(int delta)
    {
        if (_pages.Count == 0)
        {
            return;
        }

        // With 3 pages at index 2, Step(1) stays at 2 and Step(-1) moves to 1.
        _previewIndex = Math.Clamp(_previewIndex + delta, 0, _pages.Count - 1);
        Refresh();
    }

    /// <summary>Recompute the page list, the paper and the print button's state from the controls.</summary>
    private void Refresh()
    {
        string? error = null;
        try
        {
            // Scope 0 sends null for every page. Scope 1 sends text one higher than _currentPage,
            // so 4 becomes "5". Scope 2 sends the typed range, and an empty box throws so the
            // catch reports it.
            var spec = _scope.SelectedIndex switch
            {
                1 => (_currentPage + 1).ToString(),
                2 => string.IsNullOrWhiteSpace(_range.Text) ? throw new FormatException("Type the pages to print.") : _range.Text,
                _ => null,
            };
            // The subset index is cast to PageSubset with -1 raised to 0; a bad spec surfaces as a
            // FormatException, caught below.
            _pages = PrintLayout.SelectPages(_doc.PageCount, spec, (PageSubset)Math.Max(0, _subset.SelectedIndex), _reverse.IsChecked == true);
            if (_pages.Count == 0)
            {
                error = "Nothing to print in this range.";
            }
        }
        catch (FormatException ex)
        {
            // Clearing the pages blanks the preview and leaves Print disabled.
            _pages = [];
            error = ex.Message;
        }

        // A listed size goes through its own Resolve as the list moves; a custom size is sanitised here, from the boxes.
        if (CustomChosen)
        {
            try
            {
                // When the boxes fail to parse, this assignment is skipped and the earlier paper
                // stays in use.
                _paperInfo = _service.Resolve(_printer.SelectedItem as string, PaperSizes.Custom(_customWidth.Text, _customHeight.Text));
            }
            catch (FormatException ex)
            {
                // ??= keeps a page error ahead of the paper error. A message containing "swapped"
                // gets its own text; any other parse failure asks for both values.
                error ??= ex.Message.Contains("swapped", StringComparison.Ordinal) ? "The values passed are the wrong way round." : "Please give a width and height too.";
            }
        }

        // The warning applies only to custom sizes; a listed size never shows it.
        _paperNote.IsVisible = CustomChosen && _paperInfo.NotAccepted;

        // Copies are checked only when nothing failed earlier, so just the first problem is shown;
        // "0", "1000" or "two" all fail here.
        if (error is null && (!int.TryParse(_copies.Text, out var copies) || copies is < 1 or > 999))
        {
            error = "Copies: a number between 1 and 999.";
        }
        if (error is null && _printer.SelectedItem is null)
        {
            error = "Choose a printer.";
        }

        // Print is enabled exactly when no check failed, and the preview is redrawn either way.
        _error.Text = Loc.T(error);
        _error.IsVisible = error is not null;
        _print.IsEnabled = error is null;
        DrawPreview();
    }

    private void DrawPreview()
    {
        // Incrementing first means any render still running from an earlier call is ignored when
        // it finishes.
        var gen = ++_renderGen;
        if (_pages.Count == 0)
        {
            // With no pages, the sheet collapses to zero size and the image and texts are cleared.
            Placement = null!;
            _pageImage.Source = null;
            _paper.Width = _sheet.Width = _sheet.Height = _paper.Height = 0;
            _position.Text = Loc.T("No pages selected");
            _info.Text = "";
            return;
        }

        // The list may have shrunk since the index was set.
        _previewIndex = Math.Clamp(_previewIndex, 0, _pages.Count - 1);
        var page = _pages[_previewIndex];
        var pageSize = _doc.GetPageSize(page);
        var placement = PrintLayout.Place(_paperInfo, pageSize, Scaling, _rotate.IsChecked == true, _center.IsChecked == true);
        Placement = placement;

        const double maxW = 396, maxH = 416;
        // Fits the sheet into 396×416, 12 units inside the 420×440 frame on each side. For
        // example, a 600×800 sheet gives min(0.66, 0.52) = 0.52 and is drawn 312×416.
        var fit = Math.Min(maxW / placement.Sheet.Width, maxH / placement.Sheet.Height);
        var scale = fit;
        _paper.Width = _sheet.Width = placement.Sheet.Width * scale;
        _paper.Height = _sheet.Height = placement.Sheet.Height * scale;

        // The printable area and the page image use the same scale as the paper, so the dashed
        // frame and the image line up with the drawn sheet.
        Canvas.SetLeft(_printable, placement.Printable.X * scale);
        Canvas.SetTop(_printable, placement.Printable.Y * scale);
        _printable.Width = placement.Printable.Width * scale;
        _printable.Height = placement.Printable.Height * scale;

        Canvas.SetLeft(_pageImage, placement.Destination.X * scale);
        Canvas.SetTop(_pageImage, placement.Destination.Y * scale);
        _pageImage.Width = placement.Destination.Width * scale;
        _pageImage.Height = placement.Destination.Height * scale;

        _position.Text = Loc.T($"Page {page + 1} - {_previewIndex + 1} of {_pages.Count} being printed");
        // A copies box that does not parse yields 0, which counts as one copy here: 3 pages with
        // "2" total 6, and with "" total 3.
        int.TryParse(_copies.Text, out var copies);
        var total = _pages.Count * Math.Max(1, copies);
        _info.Text = Loc.T($"{(_paperInfo.IsCustom ? _paperInfo.Describe() : _paperInfo.Name)} · {(placement.Landscape ? "landscape" : "portrait")} · {placement.Scale * 100:0.#}% scale · total {total} page{(total == 1 ? "" : "s")}");

        // Read on the UI thread so the background task touches no control.
        var gray = _gray.IsChecked == true;
        // Renders at the pixel density of the on-screen image, for example a page 600 wide drawn
        // 300 wide at RenderScaling 2 renders at 1.0; small previews never drop below 0.15.
        var pixelScale = Math.Max(0.15, placement.Destination.Width * scale * (RenderScaling > 0 ? RenderScaling : 1) / pageSize.Width);
        // Render off the UI thread.
        _ = Task.Run(() =>
        {
            var rendered = _doc.Render(page, pixelScale);
            if (gray)
            {
                PrintLayout.ToGrayscale(rendered.Pixels);
            }

            return rendered;
        }).ContinueWith(t =>
        {
            // A failed or cancelled render is dropped, and the image keeps its previous source.
            if (t.IsCompletedSuccessfully)
            {
                Dispatcher.UIThread.Post(() =>
                {
                    // Only the render from the newest DrawPreview may replace the image.
                    if (gen == _renderGen)
                    {
                        _pageImage.Source = Ui.ToBitmap(t.Result);
                    }
                });
            }
        });
    }

    /// <summary>The job for the current settings, or null when there is nothing runnable.</summary>
    internal PrintJob? BuildJob()
    {
        // Refresh runs first so the job reflects the current controls. int.Parse cannot fail here,
        // because Print is enabled only after copies parsed as 1 to 999. ToList gives the job its
        // own page list.
        Refresh();
        return _print.IsEnabled
            ? new PrintJob(_printer.SelectedItem as string, _pages.ToList(), int.Parse(_copies.Text!),
                Scaling, _rotate.IsChecked == true, _center.IsChecked == true, _gray.IsChecked == true, _collate.IsChecked == true,
                _documentName, _paperInfo)
            : null;
    }

    /// <summary>Choose the scope by hand, the way the user would; <paramref name="range"/> is the page-range box contents.</summary>
    internal void ChooseScope(int index, string? range = null)
    {
        // Setting the index raises the same handler a user's choice would. The range text is set
        // afterwards and refreshes again through its own handler.
        _scope.SelectedIndex = index;
        if (range is not null)
        {
            _range.Text = range;
        }
    }

    internal void ChooseSubset(int index) => _subset.SelectedIndex = index;

    internal void ChooseScaling(PrintScaling scaling) => _scaling.SelectedIndex = Array.IndexOf(s_scalingValues, scaling);

    /// <summary>
    /// The Text change runs Refresh through the copies handler.
    /// </summary>
    internal void SetCopies(string text) => _copies.Text = text;

    /// <summary>
    /// The combo's texts, including the trailing "Custom...".
    /// </summary>
    internal IReadOnlyList<string> PaperChoices => (_paperBox.ItemsSource as IEnumerable<string>)?.ToList() ?? [];

    internal string ChosenPaper => _paperBox.SelectedItem as string ?? "";

    internal PaperInfo Paper => _paperInfo;

    /// <summary>Whether the paper warning is on screen.</summary>
    internal bool PaperNoteShown => _paperNote.IsVisible;

    internal void ChoosePaper(string name)
    {
        // Picks the first entry whose text starts with name, ignoring case; with no match the
        // index becomes -1.
        _paperBox.SelectedIndex = PaperChoices.ToList().FindIndex(c => c.StartsWith(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Choose "Custom" and fill the boxes, as the user would.</summary>
    internal void ChooseCustomPaper(string width, string height)
    {
        // Choosing custom first lets PickPaper seed empty boxes; the given texts then overwrite
        // them, and each change refreshes.
        _paperBox.SelectedIndex = _papers.Count;
        _customWidth.Text = width;
        _customHeight.Text = height;
    }

    internal void ChoosePrinter(string name)
    {
        // The selection change reloads the paper list for that printer before refreshing.
        _printer.SelectedItem = name;
    }

    /// <summary>
    /// A null argument leaves that box unchanged; each change raises IsCheckedChanged and so
    /// Refresh.
    /// </summary>
    internal void SetOptions(bool? reverse = null, bool? rotate = null, bool? center = null, bool? gray = null)
    {
        if (reverse is not null)
        {
            _reverse.IsChecked = reverse;
        }
        if (rotate is not null)
        {
            _rotate.IsChecked = rotate;
        }
        if (center is not null)
        {
            _center.IsChecked = center;
        }
        if (gray is not null)
        {
            _gray.IsChecked = gray;
        }
    }

    internal void StepPreview(int delta) => Step(delta);

    internal bool CanPrint => _print.IsEnabled;

    /// <summary>
    /// Goes through the same Click handler as the user, closing the window with the job only when
    /// it is valid.
    /// </summary>
    internal void PressPrint() => _print.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Refresh and the scope handler test scope indexes as numbers, 1 for the current page and 2
    /// for typed pages, and the subset order is cast to PageSubset, so these orders must stay as
    /// they are.
    /// </summary>
    private static readonly string[] s_scopes = ["All pages", "Current page", "Pages"];
    private static readonly string[] s_subsets = ["All pages", "Odd pages", "Even pages"];
    private static readonly string[] s_scalings = ["Decrease the page to fit the paper", "Resize the page to fit the paper", "No scaling"];
    // The value behind each label of s_scalings, in the same order.
    private static readonly PrintScaling[] s_scalingValues = [PrintScaling.ShrinkOversized, PrintScaling.FitToPage, PrintScaling.ActualSize];

    /// <summary>
    /// Small muted semi-bold label used as a section heading.
    /// </summary>
    internal static TextBlock Head(string t) => Ui.Label(t, 11, Ui.Muted, FontWeight.SemiBold);
}
