/*
 * Builds and wires the main window: the constructor picks a service for each role (the one passed
 * in, or a default), sets the interface language, and then lays out the brand bar, update bar,
 * ribbon host, body and status bar in one grid. A busy screen is laid over that grid. Language and
 * preferences are applied before any builder runs, so every label is built already translated.
 * Buttons and keys act on whichever document tab is selected, through View. The internal members
 * give outside callers access to that state. PictureDocument turns a list of pictures into a new
 * document on a background-friendly, cancellable path.
 */
using System.Security.Cryptography.X509Certificates;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using SkiaSharp;
using WindowsPdf.Core;
using A = WindowsPdf.App;

namespace WindowsPdf.App;

internal sealed partial class MainWindow : Window
{
	/// <summary>A document with one page per picture, in their order in the list.</summary>
	/// <remarks>
	/// Each page takes the size of its picture at 96 dpi, shrunk (never enlarged) so it
	/// fits on an A4 page, and the picture fills that page.
	/// </remarks>
	internal static PdfDocument PictureDocument(IReadOnlyList<string> files, Action<int>? progress,
	                                           CancellationToken cancel)
	{
		// Example: a 1000×1400 px picture becomes 750×1050 points.
		const double PxToDip = 0.75;     // an image's pixels -> the PDF points behind 96 dpi
		// A4 in PDF points.
		const double MaxW = 595, MaxH = 842;
		PdfDocument? doc = null;
		// On any failure the partly built document is disposed and the exception is rethrown, so
		// no half-built document leaks.
		try
		{
			for (int k = 0; k < files.Count; k++)
			{
				// On cancellation the partial document is disposed and null goes out through the
				// non-nullable return type, so callers need to check for null.
				if (cancel.IsCancellationRequested) { doc?.Dispose(); return null!; }
				// Reported before picture k is loaded, so the value equals the number of pictures
				// already finished.
				progress?.Invoke(k);

				var (blob, pw, ph) = ImageIO.Load(files[k]);
				double w = pw * PxToDip, h = ph * PxToDip;
				// Continuing the example, 750×1050 gives min(1, min(595/750≈0.793,
				// 842/1050≈0.802)) = 0.793, so the page is about 595×833. A 400×300 point picture
				// keeps its size because the scale is capped at 1.
				double scale = Math.Min(1, Math.Min(MaxW / w, MaxH / h));    // shrink, never enlarge
				w *= scale; h *= scale;

				// The first picture creates the document at its own size. Each later one inserts
				// at index k, which is the end, because pages 0..k-1 already exist.
				if (doc is null) doc = PdfDocument.CreateBlank(w, h, 1); else doc.InsertBlankPage(k, w, h);
				// The picture keeps its full pw×ph pixels and is stretched over the whole page
				// rectangle.
				doc.AddImage(k, blob, pw, ph, new RectD(0, 0, w, h));
			}
			// With an empty list the loop never runs and null is returned.
			return doc!;
		}
		catch { doc?.Dispose(); throw; }
	}

	/// <summary>
	/// Same value as View: null when no tab is selected or its content is not a DocumentView.
	/// </summary>
	internal DocumentView? CurrentView => View;

	internal void OpenDocument(PdfDocument doc)
	{
		AddDocument(doc);                 // the automation entry point: give it a fresh tab
	}

	private DocumentView? View => (_docs.SelectedItem as TabItem)?.Content as DocumentView;

	/// <summary>
	/// Holds the untranslated message. StatusText returns this key, while StatusShown returns the
	/// translated text on screen.
	/// </summary>
	private string _statusKey = "Open a PDF, or create a new one from an image.";

	internal string StatusText => _statusKey;
	// The text as it's drawn right now.
	internal string StatusShown => _status.Text ?? "";

	internal void OpenFile(string path) => OpenPath(path);

	internal void CloseWithoutAsking()
	{
		_closeConfirmed = true;           // a re-entrant Close would be asked about a second time
		Close();
	}

	internal IPrintService PrintService { get => _print; set => _print = value; }

	internal IReadOnlyList<string> RecentPaths => _recent.Paths;

	internal IEnumerable<DocumentView> OpenViews
		=> _docs.Items.OfType<TabItem>().Select(t => t.Content).OfType<DocumentView>();

	internal AppSettings Preferences => _prefs;

	internal ToolSettings ToolOptions => _settings;

	public MainWindow(string[] args, ILicenceService? license = null,
	                  RecentFiles? recent = null, IPrintService? printService = null,
	                  AppSettings? preferences = null, IUpdateService? updates = null)
	{
		// An update service is made by default only when no licence service is passed, so passing
		// a licence without updates leaves _updates null.
		_updates = updates ?? (license is null ? new UpdateService(AppVersion) : null);
		_license = license ?? new LicenceService(AppVersion);
		_recent  = recent  ?? new RecentFiles(AppData.Folder);
		_prefs   = preferences ?? AppSettings.Load(AppData.Folder);

		// The interface language: the saved one, or "--language xx" for one run.
		int li = Array.IndexOf(args, "--language");
		// "--language de" uses "de" for this run only and leaves the saved preference alone. If
		// "--language" is the last argument, the saved language is used.
		Loc.Use(li >= 0 && li + 1 < args.Length ? args[li + 1] : _prefs.Language);
		// Must follow Loc.Use so the first message is already in the chosen language.
		_status.Text        = Loc.T("Open a PDF, or create a new one from an image.");
		// Right-to-left languages mirror the whole window layout.
		FlowDirection = Loc.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

		// New stamps and redactions start from what was used last time.
		_settings.Author   = _prefs.Author;
		// Tool settings start from the saved preferences.
		_settings.Font     = _prefs.DefaultFont;
		_settings.FontSize = _prefs.DefaultFontSize;
		OcrLanguage             = _prefs.OcrLanguage;

		PrintService = printService ?? PrintServices.Create();

		Title = AppDisplayName;
		Width = 1360; Height = 860;
		MinWidth = 900; MinHeight = 560;
		Icon = new WindowIcon(Ui.Asset("app-icon.ico"));
		Background = Brushes.White;
		FontSize = 13;
		// The welcome card sits inside the document area, covering it until there is a
		// document.
		_welcome = BuildWelcome();

		// Rows top to bottom: brand bar, update bar, ribbon (sized to content), body (takes the
		// remaining height), status bar.
		var grid = new Grid { RowDefinitions = new RowDefinitions("44,46,Auto,*,30") };
		AddAt(grid, BuildBrandBar(), 0);
		AddAt(grid, BuildUpdateBar(), 1);
		AddAt(grid, _ribbonHost, 2);
		AddAt(grid, BuildBody(), 3);
		AddAt(grid, BuildStatusBar(), 4);

		// #90: the busy overlay goes over the window, above the ribbon.
		var root = new Panel();
		// A Panel stacks its children in order, so the busy screen added next draws above the
		// whole grid.
		root.Children.Add(grid);
		root.Children.Add(BuildBusyScreen());
		Content = root;

		// Fills _ribbonHost, which already sits in row 2, so the ribbon appears without re-laying
		// out the grid.
		BuildRibbon();
		UpdateLicenseUi();
		UpdateChrome();
		_panel.Refresh();

		// While a job runs, keys stop here in the tunnelling phase so nothing else gets them
		// first; Esc cancels the job.
		AddHandler(KeyDownEvent, OnBusyKeyDown, RoutingStrategies.Tunnel, handledEventsToo: true);
		KeyDown += OnKeyDown;
		// The arrowing that isn't typing (#9).
		AddHandler(KeyDownEvent, OnArrowKeys, RoutingStrategies.Tunnel, handledEventsToo: false);

		// Drop files anywhere on the window to open or insert them.
		DragDrop.SetAllowDrop(this, true);
		// Direct and Bubble together catch drops on the window itself and drops bubbling up from
		// any child.
		AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);

		Closing += OnWindowClosing;
		StartLicenceWatch();
		StartUpdateWatch();
		// Runs on every Opened event. The licence subscription and the routines below start only
		// once the window is shown.
		Opened += (_, _) =>
		{
#if UNBUILT // first-commit code left out of the build (README); the part after #else runs
			_license.Changed += _ => NotifyChange();

			RunTests();
			RunMarkupSmoke();
			RunComplianceSmoke();
			RunPasswordSmoke();
			RunTypewriterSmoke();
			RunImageToolSmoke();
			RunCropSmoke();
			RunChromeSmoke();
			RunActivation();
			RunLocalizationCheck();
			RunInternationalSmoke();
			RunSmoke(args);
			RunFontSmoke(args);
			RunSignPageSmoke(args);
			RunLicenceSmoke();
			RunUpdatesSmoke();
			RunUpgradeSmoke();
#else
			_license.Changed += () => Avalonia.Threading.Dispatcher.UIThread.Post(UpdateLicenseUi);

			// The window has appeared: the graphics marker goes a little later, once drawing has
			// held up.
			Avalonia.Threading.DispatcherTimer.RunOnce(() => Graphics.Succeeded(AppData.Folder), TimeSpan.FromSeconds(3));
			_ = CheckLicenceAtStart();
			if (Graphics.Recovered) SetStatus(qt.afi.kO());
			// After the shell's convert marker, only the argument right after it is used, and it is
			// converted; without the marker, every argument that names an existing file is opened.
			int marker = Array.IndexOf(args, qt.afi.ko());
			if (marker >= 0) { if (marker + 1 < args.Length) _ = ConvertFromShell(args[marker + 1]); }
			else foreach (var file in args)
				if (File.Exists(file)) OpenPath(file);
#endif
		};
	}

	/// <summary>
	/// While a job runs every key is swallowed, and Escape also cancels the job; otherwise keys
	/// go on as normal.
	/// </summary>
	private void OnBusyKeyDown(object? sender, KeyEventArgs e)
	{
		if (!IsBusy) return;
		if (e.Key == Key.Escape) CancelBusy();
		e.Handled = true;
	}

	private const string AppDisplayName = "WindowsPDF";

	/// <summary>
	/// Row and column are set before adding, so the child is placed in the right cell from the
	/// start.
	/// </summary>
	private static void AddAt(Grid grid, Control c, int row, int col = 0)
	{
		Grid.SetRow(c, row); Grid.SetColumn(c, col);
		grid.Children.Add(c);
	}

	// ------------------------------------------------------------- brand bar

	private Control BuildBrandBar()
	{
		var icon = new Image
		{
			Source = Ui.Asset("app-icon.png"),
			Width = 26, Height = 26,
			Margin = new Thickness(16, 0, 10, 0)
		};
		var title = Ui.Label(AppDisplayName, 17, Brushes.White, FontWeight.SemiBold);
		title.Margin = new Thickness(0, 0, 26, 0);

		// Next to the title (#119).
		var tabs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Name = "MainTabs" };
		// Kept in a field so tabs can be added next to the title after the bar is built.
		_brandTabs = tabs;

		_activateChip = new Chip("Buy / Activate",
			Brushes.White, Ui.GreenDark, Ui.GreenDark, null, Ui.Green, 12.5, new Thickness(14, 6), null)
		{ Margin = new Thickness(12, 0, 14, 0) };
		_activateChip.Click += () => Licence();

		var trial = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
		trial.Children.Add(_trialLabel);
		trial.Children.Add(_activateChip);

		// Icon and title take their natural width, the tabs take the free space, and the trial
		// label with its chip sits at the right edge.
		var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"), Height = 48, Background = Ui.Red };
		AddAt(grid, icon, 0);
		AddAt(grid, title, 0, 1);
		AddAt(grid, tabs, 0, 2);
		AddAt(grid, trial, 0, 3);
		return grid;
	}

	// ----------------------------------------------------------- status bar

	private Control BuildStatusBar()
	{
		// When the text names a known icon, the chip shows that icon at size 12. Otherwise it
		// shows the text at size 13.
		Chip Small(string text, Action act)
		{
			var c = new Chip(text, Ui.Ink, Ui.Hover, Ui.Hover, null, null, Icons.Has(text) ? 12 : 13,
			                  new Thickness(8, 2), Icons.Has(text) ? text : null);
			c.Click += act;
			return c;
		}

		// Type a page number in the box and press Enter to jump there.
		_pageBox.KeyDown += (_, e) =>
		{
			if (e.Key != Key.Enter) return;
			var v = View;
			// The box is 1-based and GoToPage is 0-based, so typing "5" asks for index 4. Text
			// that is not a number is ignored, but Enter is still marked handled.
			if (v is not null && int.TryParse(_pageBox.Text, out int n)) v.GoToPage(n - 1);
			e.Handled = true;
		};

		var pages = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center };
		// Both arrows pass CurrentPage ∓ 1 straight on, so going below the first page or past the
		// last is left to GoToPage.
		pages.Children.Add(Small("◀", () => View?.GoToPage(View.CurrentPage - 1)));
		pages.Children.Add(_pageBox);
		pages.Children.Add(_pageCount);
		pages.Children.Add(Small("▶", () => View?.GoToPage(View.CurrentPage + 1)));

		var zoom = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, HorizontalAlignment = HorizontalAlignment.Right,
		                            Margin = new Thickness(0, 0, 12, 0) };
		zoom.Children.Add(Small("Fit width", () => View?.FitWidth()));
		zoom.Children.Add(Small("Fit page", () => View?.FitPage()));
		zoom.Children.Add(Small("−", () => View?.ZoomOut()));
		zoom.Children.Add(_zoomLabel);
		zoom.Children.Add(Small("+", () => View?.ZoomIn()));

		_status.Margin = new Thickness(14, 0);
		// Long messages are cut with an ellipsis instead of pushing the page and zoom controls
		// aside.
		_status.TextTrimming = TextTrimming.CharacterEllipsis;

		// The status text takes all width not used by the page and zoom groups.
		var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), Height = 32, Background = Ui.Panel };
		AddAt(grid, _status, 0);
		AddAt(grid, pages, 0, 1);
		AddAt(grid, zoom, 0, 2);
		return new Border { BorderBrush = Ui.Line, BorderThickness = new Thickness(0, 1, 0, 0), Child = grid };
	}

	// ----------------------------------------------------------- welcome

	private Control BuildWelcome()
	{
		var open = new Chip("Open a PDF…", Brushes.White, Ui.RedDark, Ui.RedDark, null, Ui.Red, 14,
		                    new Thickness(26, 11), null)
		{ HorizontalAlignment = HorizontalAlignment.Center };
		open.Click += () => OpenDialog();

		Chip Job(string label, Action run)
		{
			var c = new Chip(label, Ui.Ink, Ui.Hover, Ui.Hover, null, Ui.Panel, 13, new Thickness(14, 8), null)
			{ BorderBrush = Ui.Line, BorderThickness = new Thickness(1) };
			c.Click += run;
			return c;
		}

		var blank = new Chip("A blank page…", Ui.Ink, Ui.Hover, Ui.Hover, null, null, 13, null, null)
		{ HorizontalAlignment = HorizontalAlignment.Center };
		blank.Click += NewBlank;

		var jobs = new WrapPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = 640 };
		jobs.Children.Add(Job("Merge files…", () => Merge()));
		jobs.Children.Add(Job("From images…", () => DoScan()));
		jobs.Children.Add(Job("From Office files…", () => DoPdfFromOffice()));
		jobs.Children.Add(Job("Scan…", () => DoScanFromScanner()));
		jobs.Children.Add(Job("Export…", () => BeginSaveCopyAsync()));
		jobs.Children.Add(Job("Batch…", () => RunBatch()));
		// Applied after all jobs are added so every chip gets the same spacing in the wrap.
		foreach (var c in jobs.Children) c.Margin = new Thickness(4);

		var stack = new StackPanel { Spacing = 14, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
		stack.Children.Add(new Image { Source = Ui.Asset("app-icon.ico"), Width = 96, Height = 96 });
		stack.Children.Add(new TextBlock
		{
			Text = Loc.T("Welcome"), FontSize = 26, FontWeight = FontWeight.Bold, Foreground = Ui.Ink,
			HorizontalAlignment = HorizontalAlignment.Center
		});
		stack.Children.Add(new TextBlock
		{
			Text = Loc.T("Work with PDF files."), FontSize = 14, Foreground = Ui.Muted,
			HorizontalAlignment = HorizontalAlignment.Center
		});
		stack.Children.Add(open);
		stack.Children.Add(blank);
		stack.Children.Add(jobs);
		stack.Children.Add(_recentPanel);

		// Fills _recentPanel now, so the welcome card shows recent files on first display.
		RefreshRecent();
		return new Border { Background = Ui.Panel, Child = stack };
	}

	// ----------------------------------------------------------- body

	private Control BuildBody()
	{
		_docs.Padding = new Thickness(0);

		_docs.SelectionChanged += (s, e) =>
		{
			// SelectionChanged bubbles up from selectors inside the tabs too. Only a change of the
			// selected tab itself counts as switching documents.
			if (e.Source != _docs) return;
			OnDocumentSwitched();
		};

		var doc = new DockPanel();
		var scanBar = BuildScanBar();
		// The scan bar docks at the top, and _docs, added last, fills the rest of the DockPanel.
		DockPanel.SetDock(scanBar, Dock.Top);      // above the pages
		doc.Children.Add(scanBar);
		doc.Children.Add(_docs);                   // the document(s), one tab each (#68)

		// The welcome card covers the documents.
		var area = new Panel();
		area.Children.Add(doc);
		// Added after the documents, so the welcome card draws on top of them and covers them.
		area.Children.Add(_welcome);

		// Left panel, document area (takes the remaining width), right panel.
		var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
		AddAt(grid, BuildLeftPanel(), 0, 0);
		AddAt(grid, area, 0, 1);
		AddAt(grid, BuildRightPanel(), 0, 2);
		return grid;
	}
}
