/*
 * Builds the main window's side panels and ribbon, and wires them to document actions. The left
 * panel's chip row swaps one of four panes (page thumbnails, outline, search, comments) into a
 * single host. Each ribbon tab chip swaps in its own strip of command and tool chips. Tool chips
 * are recorded per tool, so SetTool can highlight every chip for the active tool across tabs, push
 * the tool into every open document view, refresh the properties panel and show a status hint. The
 * licence is verified once at start and may loop on a server dialog. An online licence is also
 * refreshed every five minutes, with change notifications posted to the UI thread. The ribbon's
 * Search command calls _selectLeftPanel, which only BuildLeftPanel assigns.
 */
using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using WindowsPdf.Core;
using WindowsPdf.Licensing;

namespace WindowsPdf.App;

/// <summary>Main window. The toolbar is a row of ribbon tabs; per-element settings live in a right-hand
/// panel that follows the selected element or tool.</summary>
internal sealed partial class MainWindow : Window
{
    // ------------------------------------------------------------------ layout
    private Control BuildLeftPanel()
    {
        // Local helper for the thumbnail context menu: makes a menu item whose click runs the
        // given action.
        MenuItem Item(string header, Action act)
        {
            var item = new MenuItem { Header = header };
            item.Click += (_, _) => act();
            return item;
        }

        // The field instances themselves are placed in the search stack below, so any code reading
        // those fields sees the state of this pane.
        var searchBox = _searchBox; var matchCase = _matchCase; var searchInfo = _searchInfo;
        // Choosing a thumbnail scrolls to its page and reduces the page selection to that one
        // page. A selection set from code while following the view (_syncing), or none, is ignored.
        _thumbs.SelectionChanged += (_, _) =>
        {
            if (!_syncing && _thumbs.SelectedIndex >= 0) View?.GoToPage(_thumbs.SelectedIndex);
        };
        SetUpPageDragging();
        var thumbMenu = new ContextMenu
        {
            Items =
            {
                Item("Rotate left", () => PageOp(v => v.Doc.RotatePage(v.CurrentPage, -1))),
                Item("Rotate right", () => PageOp(v => v.Doc.RotatePage(v.CurrentPage, 1))),
                new Separator(), Item("Insert blank page after", () => AddNotePage()),
                Item("Replace page...", () => ReplaceSelectedPage()),
                new Separator(), Item("Move up", () => MovePage(-1)),
                Item("Move down", () => MovePage(1)),
            },
        };
        _thumbs.ContextMenu = thumbMenu;
        // An outline entry carries its BookmarkNode in Tag. When the selection is empty or the
        // bookmark has no page, the view stays where it is.
        _bookmarks.SelectionChanged += (_, _) => { if (SelectedBookmark is { PageIndex: >= 0 } b) View?.GoToPage(b.PageIndex); };
        // Enter in the search box runs the same search as the Search button.
        searchBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) _ = RunSearchAsync(); };
        var searchButton = new Button { Content = Loc.T("Search"), Classes = { "primary" }, HorizontalAlignment = HorizontalAlignment.Left, HorizontalContentAlignment = HorizontalAlignment.Center };
        searchButton.Click += (_, _) => _ = RunSearchAsync();
        var prevButton = new Button { Content = Loc.T("Previous"), HorizontalAlignment = HorizontalAlignment.Left, HorizontalContentAlignment = HorizontalAlignment.Center };
        var nextButton = new Button { Content = Loc.T("Next"), HorizontalAlignment = HorizontalAlignment.Left, HorizontalContentAlignment = HorizontalAlignment.Center };
        // Previous and Next step through the hits in direction -1 and +1.
        prevButton.Click += (_, _) => StepHit(-1);
        nextButton.Click += (_, _) => StepHit(1);
        // The two star columns split the width evenly and the empty Auto column between them takes
        // no space. Previous starts the left half and Next starts the right half.
        var searchNav = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,*") };
        AddAt(searchNav, prevButton, 0, 0); AddAt(searchNav, nextButton, 0, 2);
        var searchStack = new StackPanel { Margin = new Thickness(12), Spacing = 10, Children = { searchBox, matchCase, searchButton, searchNav, searchInfo } };
        searchInfo.TextWrapping = TextWrapping.Wrap;
        // The order must match the labels array below, because chip i shows contents[i]. Index 2
        // is the search pane, which the ribbon's Search command selects.
        var contents = new Control[] { _thumbs, BuildBookmarksPanel(), searchStack, BuildCommentsPanel() };

        // una riga di pulsanti per scegliere il pannello da mostrare
        var row = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 6) };
        // Holds only the pane of the active chip; the other panes stay detached until chosen.
        var host = new Border();
        var chips = new List<Chip>();
        var labels = new[] { "Pages", "Outline", "Search", "Comments" };
        for (int i = 0; i < labels.Length; i++)
        {
            // A for loop shares one variable across iterations, so the closure needs its own copy.
            // Capturing i directly would make every chip see 4 and index past the end.
            int idx = i;
            var chip = Ui.RibbonChip(labels[i]);
            // The lambda reads _selectLeftPanel at click time, so it works even though the field
            // is assigned only after this loop.
            chip.Click += () => _selectLeftPanel(idx);
            chips.Add(chip);
            row.Children.Add(chip);
        }
        // Clears every chip, then activates one; a negative index only clears the highlights and
        // leaves the current pane in the host. For example, idx 2 puts the search stack in the
        // host and lights the third chip.
        _selectLeftPanel = idx =>
        {
            for (int n = 0; n < chips.Count; n++) chips[n].IsActive = false;
            if (idx >= 0)
            {
                host.Child = contents[idx];   // only one of these at a time (the active "tab")
                chips[idx].IsActive = true;
            }
        };
        // Starts on the Pages pane.
        _selectLeftPanel(0);

        var root = new DockPanel();
        // The chip row docks to the top; the host, added last, fills the rest because a DockPanel
        // fills with its last child by default.
        DockPanel.SetDock(row, Dock.Top); root.Children.Add(row); root.Children.Add(host);
        // The one-pixel right border separates the panel from the document area.
        return new Border { Background = Ui.Panel, BorderBrush = Ui.Line, BorderThickness = new Thickness(0, 0, 1, 0), Child = root };
    }

    private Control BuildRightPanel()
    {
        // The panel gets getters rather than values, so it reads the view, tool and window that
        // are current whenever it refreshes.
        _panel = new PropertiesPanel(_settings, () => View, () => _currentTool,
            () => this, (font, size, color) => ApplyStyleFromPanel(font, size, color),
            msg => SetStatus(msg));
        return _panel;
    }

    /// <summary>
    /// Tabs are appended in call order, which fixes their indices, and null entries become
    /// separators. File is added first and is the tab selected at the end.
    /// </summary>
    private void BuildRibbon()
    {
        // All of the same grid of buttons is opened from their own tab
        _ribbonHost.Background = Brushes.White;
        _ribbonHost.BorderBrush = Ui.Line;
        _ribbonHost.BorderThickness = new Thickness(0, 0, 0, 1);
        _ribbonHost.MinHeight = 48;
        // The Search command shows left pane 2, the search pane.
        AddRibbonTab("File",
            Cmd("OpenEllipsis", () => OpenDialog()), Cmd("Save action", () => Save(false)),
            Cmd("Save As...", () => Save(true)), Cmd("Print...", () => DoPrint()), null,
            ToolChip("Pan", Tool.Hand), ToolChip("Selection", Tool.Select), null,
            Cmd("Copy Selected Text to Clipboard", CopySelection), Cmd("Back", () => StepBack(false)),
            Cmd("Forward", () => StepBack(true)), null,
            Cmd("Search", () => _selectLeftPanel(2)), Cmd("Properties", () => ShowPageInfo()),
            Cmd("Preferences...", () => Options()),
            Cmd("Show/Hide Comments", ToggleComments));
        AddRibbonTab("Markup",
            ToolChip("Highlight", Tool.Highlight), ToolChip("Underline", Tool.Underline),
            ToolChip("Strikeout", Tool.Strikeout), ToolChip("Confirm redaction area", Tool.AreaHighlight), null,
            ToolChip("Add text", Tool.AddText), ToolChip("Ink pen", Tool.Pencil), null,
            ToolChip("Draw line", Tool.Line), ToolChip("Add arrow", Tool.Arrow),
            ToolChip("Draw rectangle", Tool.Rect), ToolChip("Draw ellipse", Tool.Ellipse), null,
            ToolChip("Add stamp...", Tool.Stamp), null, ToolChip("Add note", Tool.Note),
            ToolChip("Add link", Tool.Link), Cmd("Add file attachment...", () => AddAttachments()));
        AddRibbonTab("Edit",
            ToolChip("Edit text", Tool.EditText), ToolChip("Add text box", Tool.AddText),
            ToolChip("Add image", Tool.AddImage), null, ToolChip("Selection", Tool.Select),
            Cmd("Delete", () => View?.DeleteSelection()), ToolChip("Whiteout", Tool.Whiteout), null,
            Cmd("Add watermark...", () => StampDialog()), Cmd("Header/footer/background...", () => StampTextAsync()),
            Cmd("Bates numbering...", () => InsertBates()), Cmd("Remove added stamps", () => DoRemoveStamps()),
            Cmd("Add web links", () => DetectWebLinks()));
        AddMeasureTab();
        AddRibbonTab("Pages",
            Cmd("Insert blank page", () => AddNotePage()), Cmd("Delete current page", () => PageOp(v => v.Doc.DeletePage(v.CurrentPage))),
            null, Cmd("Rotate left", () => PageOp(v => v.Doc.RotatePage(v.CurrentPage, -1))),
            Cmd("Rotate right", () => PageOp(v => v.Doc.RotatePage(v.CurrentPage, 1))), null,
            Cmd("Page up (page)", () => MovePage(-1)), Cmd("Page down (page)", () => MovePage(1)),
            null, ToolChip("Crop", Tool.Crop), Cmd("Set media box...", () => ResizePage()), null,
            Cmd("Extract pages...", () => ExtractPageTextAsync()), Cmd("Split...", () => SplitEvery()),
            Cmd("Merge documents...", () => Merge()));
        AddRibbonTab("Start", Cmd("New blank document", NewBlank), Cmd("From image", () => DoScan()),
            Cmd("From document", () => DoPdfFromOffice()), Cmd("From scanner", () => DoScanFromScanner()),
            Cmd("Merge documents...", () => Merge()), null, Cmd("Flatten markup", Flatten),
            Cmd("Reduce file size", () => DoOptimize()), Cmd("Batch jobs...", () => RunBatch()));
        AddRibbonTab("Export",
            Cmd("Export as Word/Excel/PowerPoint/HTML...", () => BeginSaveCopyAsync()),
            Cmd("Export as images...", () => ExportImagesAsync()), Cmd("Export as text...", () => ExportTextAsync()),
            Cmd("Save as PDF/A...", () => OnSign(null, new RoutedEventArgs())), null, ToolChip("Snapshot", Tool.Snapshot),
            Cmd("Extract pictures...", () => ExtractPicturesAsync()));
        AddRibbonTab("Forms",
            ToolChip("Fill form", Tool.FillForm), Cmd("Flatten form", Flatten), null,
            ToolChip("New Text Field...", Tool.NewTextField),
            ToolChip("Date Field...", Tool.NewDateField),
            ToolChip("Check Box...", Tool.NewCheckBox),
            ToolChip("Radio Button...", Tool.NewRadio),
            ToolChip("Drop-Down List...", Tool.NewDropDown),
            ToolChip("List Box...", Tool.NewListBox),
            ToolChip("Signature Field...", Tool.NewSignatureBox),
            null, ToolChip("Edit Field", Tool.EditField));

        AddRibbonTab("Scans", Cmd("Enhance and convert to text...", () => RunOcrAsync()));
        AddRibbonTab("Protect", Cmd("Encrypt...", () => SecurityCopyAsync()),
            Cmd("Sign...", () => SetUpSignature()), Cmd("Sign with an Adobe-compatible digital signature...", () => BeginSignAsync(null)),
            Cmd("Validate signatures", () => VerifySignatures()), null, ToolChip("Mark areas to redact", Tool.Redact),
            Cmd("Search and redact...", () => OnSearch(null, new RoutedEventArgs())), Cmd("Apply redactions", () => Redaction()),
            Cmd("Clear redaction marks", ClearRedactionMarks), null, ToolChip("Whiteout", Tool.Whiteout));
        AddRibbonTab("Help", Cmd("About WindowsPDF", () => ShowAbout()), Cmd("License", () => Licence()),
            Cmd("Check for updates", () => CheckForUpdate()), Cmd("Keyboard shortcuts", () => ShowShortcuts()));
        // Shows the File strip. At least one tab must already exist, or the index is out of range.
        SelectRibbonTab(0);
    }

    /// <summary>
    /// Plain command chip; unlike ToolChip, it is not recorded, so it never shows as active.
    /// </summary>
    private Chip Cmd(string label, Action action)
    {
        var chip = Ui.RibbonChip(label); chip.Click += action; return chip;
    }

    /// <summary>
    /// The same tool can appear in several tabs (Selection in File and Edit, Whiteout in Edit and
    /// Protect, AddText in Markup and Edit). Its chips are therefore kept as a list per tool, and
    /// they all highlight together.
    /// </summary>
    private Chip ToolChip(string label, Tool tool)
    {
        var chip = Ui.RibbonChip(label);
        chip.Click += () => SetTool(tool);
        if (!_toolChips.TryGetValue(tool, out var list)) _toolChips[tool] = list = new List<Chip>();
        list.Add(chip);
        return chip;
    }

    /// <summary>One tab of the ribbon: the row of buttons, shown when its tab is chosen.</summary>
    private void AddRibbonTab(string name, params Chip?[] items)
    {
        // Chips wrap onto further rows when the window is too narrow for one line.
        var strip = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 5) };
        foreach (var it in items)
        {
            // A null entry becomes a 22-pixel vertical separator, centred in the row.
            if (it == null)
            {
                var sep = Ui.Separator(); sep.Height = 22; sep.VerticalAlignment = VerticalAlignment.Center;
                strip.Children.Add(sep); continue;
            }
            it.Margin = new Thickness(1, 2);
            // A button with a hint explains what it does in a tooltip.
            if (RibbonHints.For(it.Text) is { } hint) ToolTip.SetTip(it, Loc.T(it.Text) + "Colon" + Loc.T(hint));
            strip.Children.Add(it);
        }
        var tab = Ui.BrandChip(name);
        // Taken before the Add, so it equals the tab's position in _ribbonTabs, for example 0 for
        // File.
        int index = _ribbonTabs.Count;
        tab.Click += () => SelectRibbonTab(index);
        _ribbonTabs.Add((tab, strip));
        _brandTabs.Children.Add(tab);
    }

    private void SelectRibbonTab(int index)
    {
        // Exactly the chosen tab is active. An index outside the list makes the indexer below
        // throw.
        for (int i = 0; i < _ribbonTabs.Count; i++) _ribbonTabs[i].Tab.IsActive = i == index;
        _ribbonHost.Child = _ribbonTabs[index].Band;
    }

    internal void SetTool(Tool tool)
    {
        // With some element selected, the tool applies directly to that selection instead of switching mode:
        // pressing Highlight while a text is selected highlights the text, the strikeout strikes through it,
        // and the rectangle, circle, line or arrow tools replace that annotation's shape in place.
        if (View?.ApplyMarkupToSelection(tool) == true) return;
        // The && order makes sure LinkSelection is called only with a view and only for the Link
        // tool; if it succeeds, the mode is not switched.
        if (tool == Tool.Link && View != null && View.LinkSelection()) return;
        // The tool goes to every open tab's view, not just the visible one, so switching tabs
        // keeps the same tool.
        foreach (var tab in _docs.Items.OfType<TabItem>())
            (tab.Content as DocumentView)?.SetTool(tool);
        _currentTool = tool;
        // Each chip is active exactly when its tool is the new one, which also clears the old
        // tool's chips in every tab.
        foreach (var (t, chips) in _toolChips)
            foreach (var c in chips) c.IsActive = t == tool;
        // Runs after _currentTool is set, because the panel reads the tool through the getter it
        // was given.
        _panel.Refresh();
        // With no document open, the tool still changes but no hint is shown.
        if (View == null) return;
        SetStatus(tool switch
        {
            Tool.Hand => "Pan... Drag to move around the document",
            Tool.Select => "Selection... to click or drag-select text, or to select an annotation",
            Tool.EditText => View.ScanKeyOf(View.CurrentPage) != null
                ? "Edit the recognized text, then use LaTeX for the formula codes"
                : (View.Doc.WhyTextIsNotEditable(View.CurrentPage) ?? "Edit text... to click a line of text"),
            Tool.AddText => "Add text... to click where to place a text box",
            Tool.AddImage => "Add image... to drag the area with an image in it",
            Tool.Whiteout => "Whiteout... to drag the area to cover the existing text",
            Tool.Highlight or Tool.Underline or Tool.Strikeout => "Highlight — drag over text",
            Tool.Stamp => "Stamp... to click where to add the selected stamp",
            Tool.Crop => "Crop... to drag the crop area",
            Tool.Snapshot => "Snapshot... to drag an area to copy to the clipboard",
            Tool.NewTextField or Tool.NewDateField or Tool.NewCheckBox or Tool.NewRadio or Tool.NewDropDown or Tool.NewListBox or Tool.NewSignatureBox => "Click or drag to place the field, then type its name in the panel",
            Tool.EditField => "Edit field... to click a field to set up",
            Tool.MeasureDistance => "Distance — click two points",
            Tool.MeasurePerimeter => "Perimeter — click the corners, double click on the last",
            Tool.MeasureArea => "Area — click the corners, double click on the last",
            Tool.Note => "Note... to click the point to sign the note",
            Tool.Link => "Link... to drag the area to be clickable",
            Tool.Signature => "To sign... to drag the area to receive the signature",
            Tool.FillForm => View.Doc.HasForm
                ? "Fill in form... to click on a field and type, or choose an option"
                : "This document has no fields to fill, fields you must create them",
            Tool.Redact => "Redact... to drag over the areas to remove (no text is removed until you apply the redactions",
            _ => "",
        });
        // Runs after the status is set, and only for EditText on the current page.
        if (tool == Tool.EditText) View.PrepareScanEditing(View.CurrentPage, true);
    }

    /// <summary>Moves the current page up (-1) or down (+1) by one place.</summary>
    private void MovePage(int by) { if (View is { } v) MovePageTo(v.CurrentPage, v.CurrentPage + by); }

    /// <summary>Puts the first page of a chosen PDF in place of the current page.</summary>
    internal async Task ReplaceSelectedPage(string[]? files = null)
    {
        if (!EnsureEdit() || View is not { } v) return;
        files ??= await Dialogs.OpenFiles(this, "Replace page", false, Dialogs.Pdf);
        if (files.Length == 0) return;
        int page = v.CurrentPage;
        try
        {
            using var source = PdfDocument.Open(files[0]);
            using var first = source.ExtractPages([0]);
            if (v.Mutate(() => { v.Doc.Append(first, page + 1); v.Doc.DeletePage(page); }, -1, true))
                SetStatus($"Page {page + 1} replaced by the first page of {Path.GetFileName(files[0])}");
        }
        catch (Exception e) { await Dialogs.Message(this, "Replace page", e.Message); }
    }

    /// <summary>Sets the current page's media box to a size in millimetres, scaling its content or not.</summary>
    private async Task ResizePage()
    {
        if (!EnsureEdit() || View is not { } v) return;
        int page = v.CurrentPage;
        var size = v.Doc.GetPageSize(page);
        string Mm(double pt) => (pt * 25.4 / 72).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
        var r = await Dialogs.Form(this, "Set media box", $"Page {page + 1}: the new size in millimetres.", "Apply",
            new Field("Width", "Width (mm)", Mm(size.Width)), new Field("Height", "Height (mm)", Mm(size.Height)),
            new Field("Scale", "Scale the content to the new size", "false", FieldKind.Check));
        if (r is null) return;
        double w = Num(r, "Width", size.Width * 25.4 / 72, 13, 5000) * 72 / 25.4, h = Num(r, "Height", size.Height * 25.4 / 72, 13, 5000) * 72 / 25.4;
        if (v.Mutate(() => v.Doc.ResizePage(page, w, h, Val(r, "Scale") == "true"), -1, true))
            SetStatus($"Page {page + 1} is now {Mm(w)} × {Mm(h)} mm");
    }

    /// <summary>Turns the web addresses written in the pages' text into links; on scanned pages the
    /// addresses are pictures, so those pages are read with OCR first.</summary>
    internal async Task DetectWebLinks()
    {
        if (!EnsureEdit() || View is not { } v) return;
        int added = 0;
        var found = new List<(int Page, PageLink Link)>();
        var scans = Enumerable.Range(0, v.Doc.PageCount).Where(p => v.ScanKeyOf(p) != null).ToList();
        if (scans.Count > 0 && await ChooseOcr(scans.Count) is { Engine: { } engine } choice)
            await RunBusy("Reading the scanned text", true, async busy =>
            {
                foreach (var p in scans.TakeWhile(_ => !busy.IsCancelled))
                {
                    var words = await Task.Run(() => OcrService.RecognizePage(v.Doc, p, engine, choice.Language, skipIfText: false).Words);
                    found.AddRange(OcrService.FindAddresses(words).Select(l => (p, l)));
                }
            });
        if (v.Mutate(() =>
        {
            added = v.Doc.AddLinksFromText(Enumerable.Range(0, v.Doc.PageCount));
            // An address already under a link keeps that link.
            foreach (var (p, l) in found.Where(f => !v.Doc.GetPageLinks(f.Page).Any(h => h.Bounds.Contains(f.Link.Bounds.Center, 2))))
            { v.Doc.AddLink(p, l.Bounds, l.Uri); added++; }
        }))
            SetStatus($"{added} web link(s) added");
    }

    // ------------------------------------------------------------------ panels whose content changes (same from the panel and from the ribbon)
    internal PropertiesPanel Panel => _panel;
    /// <summary>
    /// Expose the panel's font and size pickers so code outside the panel can reach them.
    /// </summary>
    internal FontPicker FontPickerControl => _panel.FontPicker;
    internal ComboBox SizePickerControl => _panel.SizePicker;

    /// <summary>Applies the panel's style to the selection; a chosen colour also becomes the default for new text.</summary>
    private void ApplyStyleFromPanel(string? font = null, float? size = null, Rgba? color = null)
    {
        // The with expression copies the FreeText default and replaces only Color; font and size
        // are not remembered as defaults.
        if (color is { } col)   // the choice in the panel is remembered right away, so that the tools that are used later also make use of it
            _settings.SetDefault(ElementKind.Text, _settings.DefaultFor(ElementKind.Text) with { Color = col });
        // ApplyStyle returns how many items changed. With no view the count is 0, and nothing is
        // reported.
        int changed = View?.ApplyStyle(font, size, color) ?? 0;
        if (changed > 0) SetStatus($"Style applied to {changed} item(s)");
    }

    /// <summary>
    /// Async void, so it can be passed straight to Cmd as an Action; each await resumes on the UI
    /// thread.
    /// </summary>
    private async void CopySelection()
    {
        if (View == null) return;
        string text = View.SelectedText;
        // Empty or null selected text stops here, before the clipboard is touched.
        if (string.IsNullOrEmpty(text)) { SetStatus(Loc.T("Nothing is selected")); return; }
        var window = TopLevel.GetTopLevel(this);
        // A missing top level or clipboard reports the same message as an empty selection.
        if (window?.Clipboard == null) { SetStatus(Loc.T("Nothing is selected")); return; }
        var data = new Avalonia.Input.DataObject();
        // The selection is placed on the clipboard in plain text format only.
        data.Set(Avalonia.Input.DataFormats.Text, text);
        await window.Clipboard.SetDataObjectAsync(data);
        // The count is text.Length, in UTF-16 units; for example, a selection "héllo" reports 5.
        SetStatus(Loc.T("Characters copied to the clipboard", text.Length));
    }

    /// <summary>
    /// Keeps the untranslated key alongside the translated text shown.
    /// </summary>
    private void SetStatus(string text) { _statusKey = text; _status.Text = Loc.T(text); }

    /// <summary>
    /// Rebuilds the list from scratch on each call. An empty list leaves the panel empty, with no
    /// heading. Only the first eight paths are shown.
    /// </summary>
    private void RefreshRecent()
    {
        _recentPanel.Children.Clear();
        var paths = _recent.Paths;
        if (paths.Count == 0) return;
        _recentPanel.Children.Add(new TextBlock
        {
            Text = Loc.T("Recently used"), FontSize = 11, FontWeight = FontWeight.SemiBold,
            Foreground = Ui.Muted, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 4),
        });
        foreach (var p in paths.Take(8))
        {
            string path = p;
            var chip = new Chip(Path.GetFileName(path), Ui.Ink, Ui.Hover, Ui.Hover, fontSize: 13)
            { HorizontalAlignment = HorizontalAlignment.Center };
            ToolTip.SetTip(chip, path);
            // A file that no longer exists is removed from the recent list (opening moves the others
            // to the front), and then the list is rebuilt.
            chip.Click += () => { if (File.Exists(path)) OpenPath(path); else { SetStatus(Loc.T("No longer exists: {0}", path)); _recent.Remove(path); } RefreshRecent(); };
            _recentPanel.Children.Add(chip);
        }
    }

    internal static string AppVersion => typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "1.0.2";  // the running version

    private void UpdateLicenseUi()
    {
        // Status is read once, so both labels below reflect the same snapshot.
        var s = _license.GetStatus();
        if (_scanBar != null) UpdateScanBar();   // the scan bar also brings the state of the licence
        // While the startup check runs and the licence is not yet valid, the checking text
        // replaces the summary.
        _trialLabel.Text = Loc.T(_checkingLicence && !s.IsValid ? "Checking licence…" : s.TitleKey);
        // A full version shows "License". A Checking status outside the startup check offers to
        // reconnect. Every other case offers activation.
        if (_activateChip != null)
            _activateChip.Text = s.State == LicenseState.Licensed ? "License"
                               : s.ServerUnreachable && !_checkingLicence ? "To reconnect it"
                               : "Activate the license";
    }

    private void StartLicenceWatch()
    {
        // Only an online licence is watched; any other licence gets no timer and no notifications.
        if (_license is not LicenceService online) return;
        // le notifiche del server si rispediscono al thread della UI; alla chiusura dell’app ci si sgancia
        Action onChanged = () => Dispatcher.UIThread.Post(UpdateLicenseUi);
        // The delegate is held in a local so the same instance can be unsubscribed when the window
        // closes.
        online.Changed += onChanged;
        _licenceTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        // The refresh result is not used here; the label is updated through the Changed
        // notification.
        _licenceTimer.Tick += async (_, _) => await online.RefreshAsync();
        _licenceTimer.Start();
        // On close, the timer stops, the handler is detached and disposal is started without
        // waiting for it.
        Closed += (_, _) => { _licenceTimer.Stop(); online.Changed -= onChanged; online.Dispose(); };
    }

    /// <summary>La licenza si controlla all’avvio e non a ogni utilizzo, e l’esito consultando il server resta ricordato.</summary>
    private async Task CheckLicenceAtStart()
    {
        // VerifyAsync is tried first; the server is only queried directly on the very first check.
        var status = await _license.VerifyAsync();

        // Prima volta, senza nessuna copia dell’esito: va fatta una consultazione vera del server prima
        // di dare un esito.
        if (status.ServerUnreachable && _license is LicenceService online)
        {
            // The flag is set before the label update so that it shows the checking text. It is
            // cleared once the server answers.
            _checkingLicence = true;
            UpdateLicenseUi();
            status = await online.RefreshAsync();   // aspetta il server
            _checkingLicence = false;
        }

        // Only an unreachable server goes on to the dialog; every other status ends the check
        // here.
        if (!status.ServerUnreachable) return;

        // Repeats until the user declines or a refresh returns something else. For example,
        // choosing retry while the server is still unreachable shows the dialog again.
        while (true)
        {
            bool? retry = await Dialogs.Confirm(this, "Licence server", "The licence server could not be reached. Check the connection and try again.", "Retry", "Skip for now");
            if (retry != true) break;  // "Skip for now": application usable with the limitations of an unlicensed version
            status = await _license.RefreshAsync();
            if (!status.ServerUnreachable) break;
        }
        // Updates the label once, with whatever state the loop ended in.
        UpdateLicenseUi();
    }
}
