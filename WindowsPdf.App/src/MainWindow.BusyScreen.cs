/*
 * Builds and drives the busy screen that covers the document during a long job, and holds the
 * window's small Help, link, flattening and stamp-form helpers. BuildBusyScreen creates the shade,
 * the card and its controls, then hands the shade back for the caller to place. The job in
 * progress is the cancellation source in _busy. The Busy* properties read it or the controls, and
 * CancelBusy cancels it from the card's button. The stamp helpers turn a form's answers into
 * zero-based page lists and check fields sized to the stamps already in the document. PreferCard
 * chooses the card reader on small machines or for short documents.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using SkiaSharp;
using System.Security.Cryptography.X509Certificates;
using WindowsPdf.Core;

namespace WindowsPdf.App;

/// <summary>The whole application window: a ribbon of tabs, the document area, side panels and status bar.</summary>
internal sealed partial class MainWindow : Window
{
    // The screen shown while a long job runs, and the worker behind it: one at a time, and only
    // for a job more than a blink long, it covers the document until the job is over.
    Border _busyShade = null!;
    /// <summary>
    /// BusyShown counts the screen as shown only when both this card and the shade around it are
    /// visible.
    /// </summary>
    Border _busyCard = null!;
    TextBlock _busyTitle = null!, _busyDetail = null!, _busyCount = null!;
    ProgressBar _busyBar = null!;
    Button _busyCancel = null!;
    /// <summary>
    /// A non-null value means a job is running, which is what IsBusy reports. CancelBusy cancels
    /// this source but never clears it.
    /// </summary>
    private CancellationTokenSource? _busy;

    /// <summary>
    /// A hook that takes the chosen ink colour and produces the picture of a drawn signature.
    /// </summary>
    internal Func<Color, Task<SignaturePicture>>? DrawSignature { get; set; }

    /// <summary>Reads a picture of a signature from the clipboard.</summary>
    internal Func<Task<SignaturePicture?>>? ClipboardSignature { get; set; }

    /// <summary>The picture of the signature being placed, or <c>null</c>.</summary>
    private SignaturePicture? _pendingSignature;

    /// <summary>Starts the browser from inside a message window. A test records the address instead.</summary>
    internal Action<Uri>? OpenWebPage { get; set; }

    /// <summary>The licence window while it is open, or <c>null</c>.</summary>
    internal LicenceDialog? OpenLicenceDialog => _licenceDialog;
    LicenceDialog? _licenceDialog;

    // The optical character recognition engine, built once and kept.
    private IOcrEngine? _ocr;

    /// <summary>Why no text recognition reader is present, or <c>null</c> while one is.</summary>
    private string? _ocrUnavailable;
    private bool _ocrProbed;
    private bool _ocrBusy;
    /// <summary>
    /// Static, so a single instance is shared by every MainWindow in the process.
    /// </summary>
    private static FallbackOcrEngine? s_cardOcr;

    /// <summary>The language recognition reads, or <c>null</c> for the machine's own languages.</summary>
    internal string? OcrLanguage { get; set; }

    private bool _optimizing;

    private readonly ListBox _commentList = new();
    private readonly ListBox _attachmentList = new();
    bool _syncingComments;

    internal Func<string, IOfficeConverter>? ChooseOfficeSave { get; set; }
    IScanService _scan = ScanServices.Create();

    private readonly ToolSettings _settings = new();
    private readonly ILicenceService _license;
    private Chip _activateChip = null!;
    private readonly Dictionary<Tool, List<Chip>> _toolChips = new();
    private readonly List<(Chip Tab, Control Band)> _ribbonTabs = new();
    private readonly Border _ribbonHost = new();
    private readonly TabControl _docs = new();
    private readonly Control _welcome;
    private readonly TextBlock _status = new(), _pageCount = new(), _zoomLabel = new(), _trialLabel = new();
    private readonly TextBox _pageBox = new();
    private readonly ListBox _thumbs = new();
    private readonly List<Image> _thumbImages = new();
    private readonly TreeView _bookmarks = new();
    private readonly TextBox _searchBox = new();
    private readonly CheckBox _matchCase = new() { Content = "Match case" };
    private readonly TextBlock _searchInfo = new();
    private List<SearchHit> _hits = new();
    /// <summary>
    /// Starts at -1, before the first entry of _hits.
    /// </summary>
    private int _hitIndex = -1;
    private int _thumbGen;
    private int _untitled;
    private bool _syncing;
    private readonly RecentFiles _recent;
    private readonly StackPanel _recentPanel = new();

    private IPrintService _print = PrintServices.Create();
    private readonly AppSettings _prefs;
    private StackPanel _brandTabs = null!;
    private Action<int>? _selectLeftPanel;
    private PropertiesPanel _panel = null!;
    private Tool _currentTool = Tool.Select;

    // Licence check state, with its own timer.
    private bool _checkingLicence;
    private Task? _licenceCheck;
    private Avalonia.Threading.DispatcherTimer? _licenceTimer;

    private List<BookmarkNode>? _bookmarkNodes;

    private bool _closeConfirmed;

    private string? _lastRadioGroup;

    // The page a drag across the thumbnails started from and would drop past, while it is being
    // followed.
    private int _dragPage = -1, _dropPage = -1;
    private Point _dragPageFrom;
    private bool _draggingPage;

    /// <summary>
    /// Shown after an archive save, because the output follows the rules but is not checked against
    /// them.
    /// </summary>
    private const string ArchiveNote = "The file is prepared to the PDF/A-2b rules, but it has not been certified. If someone requires proof, check it with their PDF/A checker.";
    private Func<RenderedPage, Task>? _pageRendered;

    // The scan bar, and the labels that decide whether it is there at all.
    Border _scanBar = null!;
    TextBlock _scanText = null!;
    Button _scanAction = null!;
    // The scanned documents whose bar the user closed, for as long as that document is open.
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, object> _scanBarClosed = new();

    // The one licence question the program may ask at a time, so the dialog and its retry timer cannot
    // stand up twice.
    bool _premiumDialog;

    // Says what running one of the paid things is worth here, and if it is not, why.
    const string ScanNoticeLicensed = "This document is a scan. Choose Edit Text to change it: the text is read with OCR, and only the lines you change are replaced.";
    const string ScanNoticeLocked = "This document is a scan. Editing scanned pages uses text recognition (OCR), which comes with a paid plan.";

    // The message a paid control gives before making its running engine load.
    const string PremiumOcrTitle = "Text recognition (OCR) is in the paid plans";
    const string PremiumOcrText = "Editing scanned pages and recognising text need a paid licence. Your document has not been changed. If you have a licence key, enter it under Help > Licence.";
    const string PremiumLinksText = "Addresses inside scanned pages are pictures. Finding them needs text recognition (OCR), which comes with a paid plan. You can still add a link yourself: choose Markup > Link and drag over the address.";

    // A visible signature's place on the page, one of these four.
    const string SignatureHidden = "Not shown on the page";
    const string SignatureRight = "Bottom right of the current page";
    const string SignatureLeft = "Bottom left of the current page";
    const string SignatureBoxPrefix = "In the signature box: ";
    /// <summary>
    /// A delegate held in a field, so the certificate lookup can be replaced without changing the
    /// callers that use it.
    /// </summary>
    Func<List<X509Certificate2>> _certificatesInMyStore = WindowsPdf.Core.Securing.CertificatesInMyStore;

    // The automatic updater.
    private IUpdateService? _updates;
    private Avalonia.Threading.DispatcherTimer? _updateTimer;
    private UpdateInfo? _update;
    private string? _updateFile;
    private bool _updateBusy;
    private bool _updateDismissed;
    private bool _updateStarted;
    private Border? _updateBar;
    private readonly TextBlock _updateText = new();
    private Button? _updateNow, _updateNotes, _updateLater;

    private Task _pendingWork = null!;

    /// <summary>How long a job runs before the busy screen covers the document.</summary>
    internal static TimeSpan BusyDelay { get => s_settleDelay; set => s_settleDelay = value; }

    /// <summary>
    /// True from the moment a job owns _busy, even before BusyDelay has passed and the screen
    /// appears.
    /// </summary>
    internal bool IsBusy => _busy != null;

    /// <summary>
    /// The card is the shade's only child, so hiding the shade hides the card as well. Both flags
    /// must be true for the screen to count as shown.
    /// </summary>
    internal bool BusyShown => _busyShade.IsVisible && _busyCard.IsVisible;

    internal string BusyTitle => _busyTitle.Text ?? "";

    internal string BusyDetail => _busyDetail.Text ?? "";

    internal ProgressBar BusyBar => _busyBar;

    internal Button BusyCancelButton => _busyCancel;

    /// <summary>
    /// Assigns every _busy* control field, which start as null!. It must run before CancelBusy or
    /// any Busy* property is used, or those will throw. The caller must place the returned shade
    /// over the document area.
    /// </summary>
    private Control BuildBusyScreen()
    {
        _busyTitle = new TextBlock { FontSize = 17, FontWeight = FontWeight.SemiBold, Foreground = Ui.Ink, TextWrapping = TextWrapping.Wrap };
        _busyDetail = new TextBlock { FontSize = 13, Foreground = Ui.Muted, TextWrapping = TextWrapping.Wrap, MinHeight = 36 };
        _busyCount = new TextBlock { FontSize = 12, Foreground = Ui.Muted, VerticalAlignment = VerticalAlignment.Center };
        // The bar runs from 0 to 100, so progress is given as a percentage.
        _busyBar = new ProgressBar { Minimum = 0, Maximum = 100, Height = 8, CornerRadius = new CornerRadius(4), Foreground = Ui.Red };
        _busyCancel = new Button { HorizontalAlignment = HorizontalAlignment.Right, MinWidth = 88, HorizontalContentAlignment = HorizontalAlignment.Center };
        // Clicks go through CancelBusy, which ignores them when there is no job, the job is
        // already cancelled, or the button is hidden.
        _busyCancel.Click += (_, _) => CancelBusy();

        var buttons = new DockPanel();
        // The dock must be set before the button is added. The count is added last, so it fills
        // whatever width the button leaves on the left.
        DockPanel.SetDock(_busyCancel, Dock.Right);
        buttons.Children.Add(_busyCancel);
        buttons.Children.Add(_busyCount);

        _busyCard = new Border
        {
            Width = 430,
            Padding = new Thickness(24, 20),
            CornerRadius = new CornerRadius(12),
            Background = Brushes.White,
            BoxShadow = BoxShadows.Parse(""),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new StackPanel { Spacing = 12, Children = { _busyTitle, _busyDetail, _busyBar, buttons } },
        };
        // Starts hidden. A Border with a non-null background, even a transparent one, takes
        // pointer hits in Avalonia, so while visible the shade stops clicks from reaching the
        // document underneath.
        _busyShade = new Border { Child = _busyCard, IsVisible = false, Background = Brushes.Transparent };
        return _busyShade;
    }

    /// <summary>
    /// Cancels the running job once and tells the user it is stopping.
    /// </summary>
    private void CancelBusy()
    {
        var cts = _busy;
        // This guard makes a second click, or a cancel while the button is hidden for a job that
        // cannot stop, do nothing.
        if (cts == null || cts.IsCancellationRequested || !_busyCancel.IsVisible) return;
        cts.Cancel();
        // Disabling the button keeps it from being pressed again while the job winds down. The
        // detail line is replaced so the user sees the request was taken.
        _busyCancel.IsEnabled = false;
        _busyDetail.Text = Loc.T("");
    }

    /// <summary>The page count above which recognition reports a deadline, or 0 for none.</summary>
    internal static int LargeDocumentPages { get => s_pageBatch; set => s_pageBatch = value; }

    /// <summary>
    /// Does nothing unless editing is allowed and a document view is open.
    /// </summary>
    private void Flatten()
    {
        if (!EnsureEdit() || View is not { } v) return;
        // FlattenAll is started and not awaited, so Flatten returns at once. Its progress and
        // errors are left to FlattenAll.
        _ = DoFlattenPage(v);
    }

    /// <summary>
    /// A plain text field with no preset choices, whose answer StampPages reads back.
    /// </summary>
    private static Field PagesField() => new Field(nameof(PagesField), "", "", FieldKind.Text, null);

    /// <summary>
    /// Returns zero-based page indices. An empty answer means every page: for a 10-page document
    /// that is 0 through 9. Otherwise PageRange.Parse reads the text against the page count.
    /// </summary>
    private static List<int> StampPages(DocumentView v, IReadOnlyDictionary<string, string> r)
    {
        // A missing key and an answer of only spaces are both treated as empty, so both select
        // every page.
        var text = r.TryGetValue(nameof(PagesField), out var value) ? value.Trim() : "";
        if (text.Length != 0) return PageRange.Parse(text, v.Doc.PageCount);
        return Enumerable.Range(0, v.Doc.PageCount).ToList();
    }

    /// <summary>StampPages, or null once a range that doesn't fit is shown in a message under the
    /// command's title.</summary>
    private async Task<List<int>?> StampPagesOrRefuse(DocumentView v, IReadOnlyDictionary<string, string> r, string title)
    {
        try { return StampPages(v, r); }
        catch (FormatException ex) { await Dialogs.Message(this, title, ex.Message); return null; }
    }

    /// <summary>
    /// A check field whose label and starting value depend on whether the document already has
    /// stamps of this kind. CountStamps runs each time a form is built, so the field matches the
    /// document as it is at that moment.
    /// </summary>
    private static Field ReplaceField(DocumentView v, StampKind kind, string what)
    {
        var count = v.Doc.CountStamps(kind);
        return new Field(nameof(ReplaceField), count > 0 ? "" + what + "" : "" + what + "", count > 0 ? "" : "", FieldKind.Check, null);
    }

    private Task ShowAbout()
    {
        // ToString(3) keeps three parts of the assembly version. If the assembly has no version,
        // the text after "Version" is left empty.
        return Dialogs.Message(this, "About WindowsPDF",
            "PDF viewer and editor for Windows.\nVersion " + (typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "") + ".");
    }

    /// <summary>Opens a web address, through the test hook when one is set.</summary>
    private void OpenLink(Uri address)
    {
        // When the hook is set, the browser is never started. Otherwise the launch is started and
        // not awaited, so a failure to open the page is not reported here.
        if (OpenWebPage != null) OpenWebPage(address);
        else _ = Launcher.LaunchUriAsync(address);
    }

    /// <summary>Opens the keyboard reference from Help.</summary>
    private Task ShowShortcuts()
    {
        // The list is fixed text, not built from the key handlers (OnKeyDown, OnArrowKeys), so any
        // change to a shortcut must also be made here by hand.
        return Dialogs.Message(this, "Keyboard shortcuts",
            "Files\n    Ctrl+N  New\n    Ctrl+O  Open\n    Ctrl+W  Close the open file\n    Ctrl+S  Save, overwriting the original\n    Ctrl+Shift+S  Save as\n    Ctrl+P  Print\n\nView\n    Ctrl+=  Zoom in\n    Ctrl+-  Zoom out\n    Ctrl+0  Actual size (100%)\n    Ctrl+wheel  Zoom\n    PgUp / PgDn  Previous / next page\n    Home / End  First / last page\n\nEditing\n    Ctrl+Z  Undo\n    Ctrl+Y or Ctrl+Shift+Z  Redo\n    Ctrl+C  Copy the selected text\n    Ctrl+D  Duplicate the selected object\n    Del  Delete the selected field or object\n    Arrows  Nudge the selection (Shift: bigger steps)\n    F2 or Enter  Edit the selected text\n    Esc  Clear the selection, then back to Pan\n\nSearch\n    Ctrl+F  Search the document\n    F3  The next find\n    Shift+F3  The previous find\n\nMeasuring\n    Enter  Close the area being measured\n    Esc  Cancel the measurement");
    }

    /// <summary>Whether recognition prefers the card reader: on a machine with fewer than 16 threads, or for three pages or fewer.</summary>
    internal static bool PreferCard(int pages, int processorThreads) => processorThreads < 16 || pages <= 3;
}
