/*
 * Keeps the main window in step with the open documents: tabs, title, page and zoom readouts,
 * thumbnails, bookmarks and search hits. It also handles opening, creating, saving and closing
 * tabs, keyboard shortcuts, and the dialogs that create and edit form fields. View is the document
 * in the selected tab, and most handlers read it anew, so switching tabs redirects every command.
 * AddDocument subscribes the window to each new view's events, and those events call back into
 * UpdateChrome, the panel refresh and the dialog methods. Long work runs through each view's
 * Runner or on Task.Run, and results are applied back here.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using WindowsPdf.Core;
using WindowsPdf.Core.Export;

namespace WindowsPdf.App;

internal sealed partial class MainWindow : Window
{
	private void UpdateChrome()
	{
		// Every readout has a fallback for the no-document state, so this is safe to call after
		// the last tab closes.
		var v = View;
		UpdateScanBar();
		_welcome.IsVisible = _docs.Items.Count == 0;
		_docs.IsVisible = _docs.Items.Count > 0;
		// CurrentPage is zero-based, so the page box adds one: page index 0 shows "1".
		_pageCount.Text = v != null ? $"/ {v.Doc.PageCount}" : "/ 0";
		_pageBox.Text = v != null ? (v.CurrentPage + 1).ToString() : "0";
		// Zoom is a factor, so 1.25 shows as "125%".
		_zoomLabel.Text = v != null ? $"{Math.Round(v.Zoom * 100)}%" : "100%";
		// A modified document gets a " •" after its name, for example "report.pdf •— WindowsPDF".
		Title = v == null ? "Windows PDF" : $"{v.Title}{(v.Doc.IsModified ? " •" : "")} — WindowsPDF";
		// Mirror modification state into the tab header.
		if (_docs.SelectedItem is TabItem tab && tab.Header is StackPanel sp
			&& sp.Children is { Count: >= 1 } cs && cs[0] is TextBlock tb && v != null)
			tb.Text = $"{v.Title}{(v.Doc.IsModified ? " •" : "")}";
	}

	private void OnDocumentSwitched()
	{
		// Per-document transient state resets when the tab changes.
		_hits = [];
		// An index of -1 means no hit is current, so the next StepHit(1) lands on hit 0.
		_hitIndex = -1;
		_searchInfo.Text = "";
		UpdateChrome();
		RenderThumbGridAsync();
		LoadBookmarks();
		RefreshComments();
		_panel.Refresh();
	}

	// ── Thumbnails & bookmarks ──
#if UNBUILT // first-commit code left out of the build (README); the part after #else runs
	private async void LoadThumbnails()
	{
		// Placeholders are created for every page first, so a page's image can later replace its
		// Border at the same index.
		_thumbs.Items.Clear();
		var v = View;
		if (v == null) return;
		// Each call bumps the view's ThumbGeneration. A render loop started earlier sees the
		// mismatch after its next await and stops, so only the newest loop fills the list.
		var gen = ++v.ThumbGeneration;
		for (var i = 0; i < v.Doc.PageCount; i++)
		{
			var item = new Border
			{
				Width = 110, Height = 138, CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(2),
				BorderBrush = Brushes.Transparent, ClipToBounds = false, Child = new TextBlock
				{
					Text = "…", Foreground = Ui.Muted, FontSize = 11,
					HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
				}
			};
			ToolTip.SetTip(item, $"Page {i + 1}");
			// Right-clicking a thumbnail works on it directly, not on the
			// pre-sync selection.
			var index = i;
			item.PointerPressed += (s, e) =>
			{
				if (!e.GetCurrentPoint(item).Properties.IsRightButtonPressed) return;
				_thumbs.SelectedIndex = index;
				// The target offset is the page top minus 35% of the viewport height in document
				// units. For example, a viewport of 800 at zoom 2 gives PageTop(index) − 140.
				v.GoToPage(index, View?.Doc.PageTop(index) - View!.ViewportHeight / View.Zoom * 0.35 ?? 0);
				e.Handled = true;
			};
			_thumbs.Items.Add(item);
		}
		for (var i = 0; i < v.Doc.PageCount; i++)
		{
			// Pages render one at a time. The generation is checked before each render so a tab
			// switch or reload ends this loop early.
			if (gen != v.ThumbGeneration || v != View) return;
			await RenderThumb(v, i, gen);
		}
	}

	private async Task RenderThumb(DocumentView v, int index, int gen)
	{
		var bmp = await v.Runner.RunAsync(pvt => v.Doc.RenderPage(index, new WindowsPdf.Core.RenderOptions { MaxSize = Ui.ThumbWidth, Background = 0xFFFFFFFF }));
		// The render is awaited, so the list may have been rebuilt meanwhile. A stale generation
		// or an index past the current item count discards the bitmap.
		if (gen != v.ThumbGeneration || v != View || index >= _thumbs.Items.Count) return;
		var img = new Image
		{
			Source = BitmapBridge.ToAvalonia(bmp), Stretch = Stretch.Uniform,
			Width = 110, Height = 138
		};
		// The page-number badge sits in the top-right corner, 116 down inside the 138-high cell,
		// so it rests near the bottom edge.
		var badge = new Border
		{
			Background = new SolidColorBrush(Color.FromArgb(0xD0, 0x21, 0x21, 0x21)), Padding = new Thickness(4, 1),
			CornerRadius = new CornerRadius(4), Margin = new Thickness(0, 116, 2, 0),
			HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
			Child = new TextBlock { Text = $"{index + 1}", Foreground = Brushes.White, FontSize = 10 }
		};
		var overlay = new Grid();
		overlay.Children.Add(img);
		overlay.Children.Add(badge);
		overlay.Width = 110; overlay.Height = 138;
		((Border)_thumbs.Items[index]!).Child = overlay;
	}
#else
	/// <summary>Renders one page of the grid RenderThumbGridAsync builds.</summary>
	private Task RenderThumb(DocumentView v, int index, int gen) => LoadThumb(v, index, gen);
#endif

	private void SyncThumbSelection()
	{
		var v = View;
		// A page beyond the thumbnail count means the placeholders are not built yet, so the
		// selection is left alone.
		if (v == null || v.CurrentPage >= _thumbs.Items.Count) return;
		// _syncing is true only while the index is set here, marking this change as coming from
		// page navigation.
		_syncing = true;
		_thumbs.SelectedIndex = v.CurrentPage;
		_syncing = false;
	}

	private void LoadBookmarks()
	{
		_bookmarks.Items.Clear();
		_bookmarkNodes = [];
		var v = View;
		if (v == null) return;
		// If reading bookmarks throws, the tree stays empty with no placeholder row.
		try { _bookmarkNodes = v.Doc.GetBookmarks(); }
		catch (Exception) { return; }
		AddBookmarkNodes(_bookmarks.Items, _bookmarkNodes);
		// The "No bookmarks" row appears only when the document was read and had none.
		if (_bookmarkNodes.Count != 0) return;
		_bookmarks.Items.Add(new TreeViewItem { Header = Loc.T("No bookmarks"), FontSize = 12, Foreground = Ui.Muted });
	}

	/// <summary>Show a document in a new tab and wire its view to the window.</summary>
	private void AddDocument(PdfDocument doc, string? untitledName = null)
	{
		// The view gets EnsureEdit as its edit gate, so tool actions inside the view hit the same
		// no-document and licence checks as the ribbon.
		var view = new DocumentView(doc, _settings, () => EnsureEdit())
		{
			HasOcrLicence = () => _license.GetStatus().IsValid,
			OcrProvider = ChooseOcr,
			BusyRunner = RunBusy
		};
		// A pending signature picture and the current tool carry over, so a new tab starts in the
		// same mode as the others.
		view.SignaturePicture = _pendingSignature;
		if (untitledName != null) view.UntitledName = untitledName;
		view.SetTool(_currentTool);
		var tab = new TabItem { Content = view };
		var close = new Chip("✕", Ui.Muted, Ui.Hover, Ui.Hover, null, null, 10, new Thickness(5, 2), null);
		close.Click += () => _ = CloseTab(tab);
		var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
		// The title TextBlock must stay the first header child, because UpdateChrome finds it at
		// index 0 to add the modified marker.
		header.Children.Add(new TextBlock
		{
			Text = view.Title, FontSize = 13, VerticalAlignment = VerticalAlignment.Center,
			MaxWidth = 220, TextTrimming = TextTrimming.CharacterEllipsis
		});
		header.Children.Add(close);
		tab.Header = header;
		view.Status += SetStatus;
		// Handlers that start async dialogs discard their Task with "_ =", so exceptions inside
		// them are not observed here.
		view.LinkRequested += (page, rects, target) => _ = NewLink(view, page, rects, target);
		view.LinkCommandRequested += (page, link, command) => _ = RunLink(view, page, link, command);
		view.CopyRequested += CopySelection;
		view.SnapshotTaken += (page, area) => _ = CopyPicture(view, page, area);
		view.FieldRequested += (page, area, kind) => _ = PlaceFieldAtAsync(view, page, area, kind);
		view.FieldSettingsRequested += field => _ = EditFieldAsync(view, field);
		view.SignatureBoxClicked += name => _ = BeginSignAsync(name);
		view.PictureRequested += (image, save) => _ = ExportPicture(image, save);
		view.LinkClicked += uri => _ = OpenUrl(uri);
		view.CommentClicked += ShowComment;
		view.ZoomChanged += UpdateChrome;
		view.SelectionChanged += () => _panel.Refresh();
		view.ElementChanged += () => _panel.Refresh();
		// SelectionChanging commits the panel's pending edits before the selection moves.
		// SelectionChanged and ElementChanged then refresh the panel for the new target.
		view.SelectionChanging += () => _panel.Commit();
		view.CurrentPageChanged += () => { UpdateChrome(); SyncThumbSelection(); };
		// A page below 0 means the whole document changed: thumbnails and bookmarks are reloaded.
		view.Changed += page =>
		{
			if (View != view) return;
			UpdateChrome();
			if (page < 0) RenderThumbGridAsync(); else _ = RenderThumb(view, page, _thumbGen);
			RefreshComments();
			if (page < 0) LoadBookmarks();
		};
		// The first zoom is set once the view has been laid out, because page 0's size is needed.
		EventHandler? firstLayout = null;
		firstLayout = (_, _) =>
		{
			if (view.Bounds.Width <= 0) return;
			view.LayoutUpdated -= firstLayout;
			OnFirstLayout(view);
		};
		view.LayoutUpdated += firstLayout;
		_docs.Items.Add(tab);
		_docs.SelectedItem = tab;
		UpdateChrome();
		// Focus is posted at Background priority, so it runs after higher-priority dispatcher work
		// for the new tab has been handled.
		Dispatcher.UIThread.Post(() => view.Focus(), DispatcherPriority.Background);
	}

	/// <summary>
	/// Sets the first zoom once the view has been laid out. An empty document is left alone,
	/// because page 0's size is needed.
	/// </summary>
	private void OnFirstLayout(DocumentView view)
	{
		if (view.Doc.PageCount == 0) return;
		// A saved zoom factor takes priority over the fit modes of the default-zoom preference.
		if (_prefs.ZoomFactor is double factor) view.SetZoom(factor);
		else if (_prefs.DefaultZoom == WindowsPdf.Core.Loc.FitWidth) view.FitWidth();
		else if (_prefs.DefaultZoom == WindowsPdf.Core.Loc.FitPage) view.FitPage();
		// With no preference set, the view fits the width only when page 0 is wider than the
		// view minus 60.
		else if (view.Doc.GetPageSize(0).Width > view.Bounds.Width - 60.0) view.FitWidth();
	}

	/// <summary>Asks for the address of a new link over the given areas of a page and adds it
	/// there; the address found in the selected text, if any, is offered first.</summary>
	private async Task NewLink(DocumentView v, int page, IReadOnlyList<RectD> areas, string? target)
	{
		var r = await Dialogs.Form(this, "Add link", "The web or e-mail address the link opens.", "Add link",
			new Field("Address", "Address", target ?? ""));
		if (r is null) return;
		// AddLink checks the address; a refused one is reported by Mutate and changes nothing.
		if (v.Mutate(() => { foreach (var area in areas) v.Doc.AddLink(page, area, Val(r, "Address")); }, page))
			SetStatus("Link added.");
	}

	// ── Opening, creating, saving ──
	/// <summary>Choose a file to open (toolbar/menu or Ctrl+O).</summary>
	private async Task OpenDialog()
	{
		var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
		{
			Title = "Open PDF",
			AllowMultiple = true,
			FileTypeFilter = [new FilePickerFileType("PDF") { Patterns = ["*.pdf"] }]
		});
		// Files without a local path, such as some sandboxed picks, are skipped without comment.
		foreach (var f in files)
		{
			var path = f.TryGetLocalPath();
			if (path != null) OpenPath(path);
		}
	}

	/// <summary>Open a document from a filesystem path.</summary>
	private async void OpenPath(string path)
	{
		// A locked file asks for its password, again after a wrong one, until Cancel.
		string? password = null;
		while (true)
		try
		{
			// Big files load off the UI thread so the window stays live
			// while the document parses.
			PdfDocument doc;
			// Only files strictly larger than LargeFileBytes parse on the thread pool; smaller
			// ones parse inline.
			if (new FileInfo(path).Length > LargeFileBytes)
			{
				doc = await Task.Run(() => PdfDocument.Open(path, password));
			}
			else
			{
				doc = PdfDocument.Open(path, password);
			}
			// Any failure, including a missing file in FileInfo, goes to the status bar, and no
			// tab is added.
			AddDocument(doc);
			// An opened file goes to the front of the recently used list.
			_recent.Add(path);
			RefreshRecent();
			return;
		}
		catch (PdfException ex) when (ex.PasswordRequired)
		{
			var form = await Dialogs.Form(this, Strings.Password, ex.Message, "Open",
				new Field(Strings.Password, Path.GetFileName(path), "", FieldKind.Password));
			if (form == null) { SetStatus($"Couldn't open: {ex.Message}"); return; }
			password = form[Strings.Password];
		}
		catch (Exception ex) { SetStatus($"Couldn't open: {ex.Message}"); return; }
	}

	/// <summary>New blank A4 document in a fresh tab.</summary>
	private void NewBlank()
	{
		// 595 × 842 points with one page gives the A4 blank. The counter makes each name unique,
		// e.g. Untitled-1.pdf, then Untitled-2.pdf.
		var doc = PdfDocument.CreateBlank(595, 842, 1);
		AddDocument(doc, $"Untitled-{++_untitled}.pdf");
	}

#if UNBUILT // first-commit code left out of the build (README); the part after #else runs
	private async Task<bool> Save(bool saveAs)
	{
		var v = View;
		if (v == null) return false;
		try
		{
			var path = v.Path;
			// A document with no path always goes through the picker, even on a plain save.
			if (saveAs || path == null)
			{
				var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
				{
					Title = "Save PDF",
					SuggestedFileName = v.Title,
					DefaultExtension = "pdf",
					FileTypeChoices = [new FilePickerFileType("PDF") { Patterns = ["*.pdf"] }]
				});
				// Cancelling the picker, or picking a location with no local path, returns false
				// so callers such as CloseTab abort.
				if (file == null) return false;
				path = file.TryGetLocalPath();
				if (path == null) return false;
			}
			// The last rendered image is captured before the background save and handed to
			// Doc.Save.
			var img = v.LastRendered;
			await v.Runner.RunAsync(p => v.Doc.Save(path, null, true, img, false, true));
			// Re-renders when no rendered image is held after the save.
			if (v.LastRendered == null) v.Render();
			v.UntitledName = null;
			SetStatus($"Saved → {Path.GetFileName(path)}");
			UpdateChrome();
			return true;
		}
		catch (Exception ex) { SetStatus($"Save failed: {ex.Message}"); return false; }
	}

	/// <summary>Close a tab, prompting to save when it has changes.</summary>
	private async Task<bool> CloseTab(TabItem tab)
	{
		if (tab.Content is not DocumentView v) { _docs.Items.Remove(tab); return true; }
		if (v.Doc.IsModified)
		{
			var answer = await new MessageWindow("Save changes?",
				$"Save your changes to {v.Title} before closing?",
				"Save", "Discard", "Cancel").ShowDialog<string?>(this);
			// Closing the prompt window yields null, which counts as Cancel and keeps the tab
			// open.
			if (answer == null || answer == "Cancel") return false;
			if (answer == "Save")
			{
				// Save works on View, so the tab is selected first so the picker and save apply
				// to it.
				_docs.SelectedItem = tab;
				// An untitled document always gets the Save-As picker; a cancelled or failed save
				// keeps the tab.
				if (!await Save(v.Path == null)) return false;
			}
		}
		_docs.Items.Remove(tab);
		return true;
	}
#else
	private Task<bool> Save(bool saveAs) => SaveAsync(saveAs);
#endif

	/// <summary>Undo or redo on the current document.</summary>
	private Task StepBack(bool redo) => StepHistory(redo);

	/// <summary>Documents past this size load on a background thread.</summary>
	internal static long LargeFileBytes
	{
#if UNBUILT // first-commit code left out of the build (README); the part after #else runs
		// Backed by awp. OpenPath compares FileInfo.Length against it, so a file of exactly this
		// size still loads inline.
		get => awp;
		set => awp = value;
	}

	private async void OnClosing(object? sender, WindowClosingEventArgs e)
	{
		// Give each dirty tab its own decision (Cancel aborts the close).
		var dirtyTabs = _docs.Items.OfType<TabItem>()
			.Where(t => t.Content is DocumentView { Doc.IsModified: true }).ToList();
		if (dirtyTabs.Count == 0) return;
		e.Cancel = true;
		foreach (var dirty in dirtyTabs)
		{
			if (!await CloseTab(dirty)) return;
		}
		Close();
#else
		// Backed by s_largeFileBytes. OpenPath compares FileInfo.Length against it, so a file of
		// exactly this size still loads inline.
		get => s_largeFileBytes;
		set => s_largeFileBytes = value;
#endif
	}

	private void OnDrop(object? sender, DragEventArgs e)
	{
		// Drops are ignored while the window is busy.
		if (IsBusy) return;
		var files = e.Data.GetFiles();
		if (files == null) return;
		foreach (var f in files)
		{
			var path = f.TryGetLocalPath();
			// Only paths ending in .pdf, in any letter case, are opened.
			if (path != null && path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) OpenPath(path);
		}
	}

	// ── Keyboard ──
	private void OnArrowKeys(object? sender, KeyEventArgs e)
	{
		// Global fallback for nudging the selection while the window or the
		// document view has focus; Shift takes bigger steps.
		if (e.Key is Key.Left or Key.Right or Key.Up or Key.Down
			&& (e.KeyModifiers & (KeyModifiers.Alt | KeyModifiers.Control | KeyModifiers.Meta)) == 0
			&& View is { HasSelection: true } v
			&& (FocusManager?.GetFocusedElement() is not { } focus || focus == this || focus == v))
		{
			// Left gives (−step, 0) and Down gives (0, +step), so Shift+Down nudges the selection
			// 10 units down.
			var step = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 10.0 : 1.0;
			v.NudgeSelection(e.Key == Key.Left ? -step : e.Key == Key.Right ? step : 0,
							 e.Key == Key.Up ? -step : e.Key == Key.Down ? step : 0);
			e.Handled = true;
		}
	}

	private void OnKeyDown(object? sender, KeyEventArgs e)
	{
		// Keys the focused text box should keep for itself (typing,
		// arrows, delete, select-all).
		var typing = FocusManager?.GetFocusedElement() is TextBox;
		// Ctrl and Meta shortcuts take priority even inside a text box. Only C, D, Z and Y bail
		// out while typing, so the box keeps copy, duplicate and undo.
		if ((e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0)
		{
			var shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
			switch (e.Key)
			{
				case Key.O: _ = OpenDialog(); break;
				// Shift turns Ctrl+S into Save As and Ctrl+Z into redo.
				case Key.S: _ = Save(shift); break;
				case Key.N: NewBlank(); break;
				case Key.P: _ = DoPrint(); break;
				case Key.F: _selectLeftPanel?.Invoke(2); break;
				case Key.C: if (typing) return; CopySelection(); break;
				case Key.D: if (typing || View?.SelectedElement == null) return; View.DuplicateSelected(); break;
				case Key.Z: if (typing) return; _ = StepBack(shift); break;
				case Key.Y: if (typing) return; _ = StepBack(true); break;
				case Key.D0 or Key.NumPad0: View?.SetZoom(1); break;
				case Key.W: if (_docs.SelectedItem is TabItem ct) _ = CloseTab(ct); break;
				case Key.OemPlus or Key.Add: View?.ZoomIn(); break;
				case Key.OemMinus or Key.Subtract: View?.ZoomOut(); break;
				// Unlisted shortcut keys return without setting Handled, so they keep bubbling.
				default: return;
			}
			e.Handled = true;
			return;
		}

		// F3 steps to the next search hit, Shift+F3 to the previous one, from the search box too.
		if (e.Key == Key.F3)
		{
			StepHit(e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? -1 : 1);
			e.Handled = true;
			return;
		}
		// Without modifiers, a focused text box keeps every key.
		if (typing) return;

		// Delete removes a selected form field first.
		if (e.Key is Key.Delete or Key.Back && (View?.DeleteSelectedField() ?? false))
		{
			e.Handled = true;
			return;
		}
		// Enter closes an open measurement polygon.
		if (e.Key == Key.Enter && (View?.FinishMeasurement() ?? false))
		{
			e.Handled = true;
			return;
		}
		if (e.Key == Key.Escape && (View?.CancelMeasurement() ?? false))
		{
			e.Handled = true;
			return;
		}

		// F2 or Enter edits the selected text object.
		if ((e.Key is Key.F2 or Key.Enter) && View?.SelectedElement != null && View.EditSelectedText())
		{
			e.Handled = true;
			return;
		}

		switch (e.Key)
		{
			// Page moves just add or subtract one from CurrentPage; the view's GoToPage receives
			// the raw index.
			case Key.PageDown: View?.GoToPage((View.CurrentPage) + 1); break;
			case Key.PageUp: View?.GoToPage((View.CurrentPage) - 1); break;
			case Key.Home: View?.GoToPage(0); break;
			case Key.End: View?.GoToPage((View.Doc.PageCount) - 1); break;
			case Key.Back or Key.Delete: if (View?.HasSelection ?? false) View.DeleteSelection(); else return; break;
			// Escape first clears a selection; with nothing selected it returns to the Hand tool.
			case Key.Escape: if (View?.HasSelection ?? false) View.ClearSelection(); else SetTool(Tool.Hand); break;
			default: return;
		}
		e.Handled = true;
	}


	// ── Find & replace ──
#if UNBUILT // first-commit code left out of the build (README); the part after #else runs
	/// <summary>Run (or re-run) a search for the find box's query.</summary>
	private async Task RunSearch()
	{
		var v = View;
		_hits = [];
		_hitIndex = -1;
		// An empty query leaves the hit list cleared and shows nothing.
		if (v == null || string.IsNullOrEmpty(_searchBox.Text)) return;
		var whole = false;
		// The search runs on the view's Runner, and _hits is replaced only when it completes.
		_hits = await v.Runner.RunAsync(p => v.Doc.SearchText(_searchBox.Text!, false, whole));
		// The first hit is reached by stepping from -1 to 0.
		if (_hits.Count > 0) StepHit(1);
		else ShowHitInfo();
	}

#endif
	private void StepHit(int delta)
	{
		var v = View;
		if (v == null || _hits.Count == 0) return;
		// The double modulo keeps negative steps in range. With 3 hits at index 0, a delta of −1
		// gives ((−1 % 3) + 3) % 3 = 2, wrapping to the last hit.
		_hitIndex = ((_hitIndex + delta) % _hits.Count + _hits.Count) % _hits.Count;
		v.SetHits(_hits, _hitIndex);
		ShowHitInfo();
	}

	private void ShowHitInfo()
		=> _searchInfo.Text = Loc.T(_hits.Count == 0 ? "0 hits" : $"{_hitIndex + 1} of {_hits.Count} — p.{_hits[_hitIndex].Page + 1}");

	/// <summary>Content edits need a valid licence. Explains the ribbon state
	/// when there is no document, so tool buttons never do nothing silently.</summary>
	private bool EnsureEdit()
	{
		if (View == null) { SetStatus("Open a document first."); return false; }
		// Edits proceed only when _license.A().d() returns true; otherwise the licence view is
		// shown and false is returned.
		if (_license.GetStatus().IsValid) return true;
		_ = Licence();
		return false;
	}

	/// <summary>Run a licence-gated page edit on the open document.</summary>
	private void PageOp(Action<DocumentView> op)
	{
		if (!EnsureEdit()) return;
		var v = View;
		if (v == null) return;   // cannot be null (EnsureEdit), belt & braces
		// The operation runs inside the view's Mutate, so it goes through the same path as other
		// document changes.
		v.Mutate(() => op(v), -1, true);
	}

	// ── Panel helpers ──
	private static string Val(Dictionary<string, string> d, string key)
		=> d.TryGetValue(key, out var v) ? v.Trim() : "";

	/// <summary>
	/// Parsing uses the invariant culture, so "1.5" reads the same in any locale. With min 0 and
	/// max 10, "12" gives 10, while "abc" or a missing key gives fallback.
	/// </summary>
	private static double Num(Dictionary<string, string> d, string key, double fallback, double min, double max)
		=> double.TryParse(Val(d, key), System.Globalization.NumberStyles.Float,
			System.Globalization.CultureInfo.InvariantCulture, out var v)
			? Math.Clamp(v, min, max) : fallback;

	/// <summary>
	/// A label missing from s_positions gives IndexOf −1, which Math.Max raises to 0, the first
	/// position.
	/// </summary>
	private static StampPosition StampPos(string label) => (StampPosition)Math.Max(0, Array.IndexOf(s_positions, label));

	/// <summary>Open a file with its extension's default application.</summary>
	private static void OpenWithSystem(string path, string? verb = null)
	{
		// Defaults per platform.
		if (OperatingSystem.IsWindows())
			Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, Verb = verb ?? "open" });
		else if (verb == "reveal")
			Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { path }, UseShellExecute = false });
		else
			Process.Start(new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open")
				{ ArgumentList = { path }, UseShellExecute = false });
	}


#if UNBUILT // first-commit code left out of the build (README); the part after #else runs
	/// <summary>Create a fillable field of <paramref name="kind"/> by dragging
	/// its area: choose name, flags and the kind's own settings.</summary>
	private async Task NewFormField(DocumentView v, int page, RectD area, NewFieldKind kind)
	{
		// The default name counts the existing fields, so with three fields a text field becomes
		// "Text field_4". It can repeat a name that already exists.
		var name = $"{FieldWord(kind)}_{v.Doc.FormFields().Count + 1}";
		var tooltip = "";
		var options = "";
		var exportValue = "";
		// The settings closures below write into these locals, and the Add step reads them after
		// the dialog closes.
		var caption = "Press";
		var on = new SettingsItem.Check("Required", Ui.IsTrue);
		var ro = new SettingsItem.Check("Read only", Ui.NoTrue);
		var prog = new SettingsItem.Check("No export", Ui.NoTrue);
		List<SettingsItem> own;
		switch (kind)
		{
			case NewFieldKind.Signature:
				own = [new SettingsItem.Text("Name", "", () => name, s => name = s), on, ro, prog];
				break;
			case NewFieldKind.Text or NewFieldKind.Multiline or NewFieldKind.Password:
			{
				var multi = kind == NewFieldKind.Multiline;
				// Text kinds replace the shared Required check with one built from Ui.NoTrue
				// instead of Ui.IsTrue.
				on = new("Required", Ui.NoTrue);
				own = [new SettingsItem.Text(multi ? "Field name" : "Name", "", () => name, s => name = s),
					new SettingsItem.Text("Tooltip", "Hint shown on hover", () => tooltip, s => tooltip = s),
					on, ro, prog, new SettingsItem.Check("Don't spell-check", Ui.NoTrue)];
				break;
			}
			case NewFieldKind.Checkbox:
				own = [new SettingsItem.Text("Export value", "Value when checked, e.g. Yes", () => exportValue, s => exportValue = s),
					new SettingsItem.Text("Caption", "Text shown inside the box", () => caption, s => caption = s),
					new SettingsItem.Text("Name", "", () => name, s => name = s), on, ro, prog];
				break;
			// Dropdown and List fall here, along with any kind not matched above, and get the
			// Options box.
			default:
				own = [new SettingsItem.Text("Options", "Separated by semicolons", () => options, s => options = s),
					new SettingsItem.Text("Name", "", () => name, s => name = s), on, ro, prog];
				break;
		}
		var dlg = new SettingsDialog($"New {FieldWord(kind).ToLowerInvariant()}", Ui.TextGlyph, "Add",
		[
			new SettingsCard($"New {FieldWord(kind).ToLowerInvariant()}", "", own.ToArray())
		]);
		// Anything but the "Add" result, including closing the dialog, creates nothing.
		if (await dlg.ShowDialog<string?>(this) != "Add") return;
		v.Mutate(() =>
		{
			// Font size is 60% of the field height with a floor of 8: a 20-high box gets 12 and a
			// 10-high box gets 8. Options are parsed only for Dropdown and List; other kinds get
			// null.
			v.Doc.AddFormField(page, area, kind, name, tooltip, false, multi: kind == NewFieldKind.Multiline,
				password: kind == NewFieldKind.Password, required: on.IsChecked, readOnly: ro.IsChecked,
				noExport: prog.IsChecked, caption: caption,
				fontSize: Math.Max(8, area.Height * 0.6), exportValue: exportValue,
				options: kind is NewFieldKind.Dropdown or NewFieldKind.List ? ReadOptions(options) : null);
			// After adding, the Select tool is active and the panel targets the new field's page
			// and area.
			SetTool(Tool.Select);
			_panel.Selected = (page, area);
			_panel.Refresh();
			v.Fields.Refresh();
			SetStatus(Loc.T($"Added {name} — style it and writers edit it in place"));
		});
	}

#endif
	/// <summary>
	/// The default arm covers Password and any kind not listed above.
	/// </summary>
	private static string FieldWord(NewFieldKind kind) => kind switch
	{
		NewFieldKind.Text => "Text field",
		NewFieldKind.Date => "Date field",
		NewFieldKind.CheckBox => "Check box",
		NewFieldKind.Radio => "Radio button",
		NewFieldKind.DropDown => "Dropdown list",
		NewFieldKind.ListBox => "List box",
		NewFieldKind.Signature => "Signature field",
		_ => "Password field"
	};

	/// <summary>A dropdown/list-box's items are separated by semicolons
	/// (so a label may itself contain commas).</summary>
	private static IReadOnlyList<string> ReadOptions(string text)
		=> text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct().ToList();

#if UNBUILT // first-commit code left out of the build (README); the part after #else runs
	/// <summary>Edit a fillable field's name, tooltip, options and flags.</summary>
	private async Task EditFormField(DocumentView v, FormField field)
	{
		var name = field.Name;
		var tooltip = field.TooltipText;
		var exportValue = field.ExportValue;
		var caption = field.Caption;
		var required = new SettingsItem.Check("Required", Ui.IsTrue);
		var readOnly = new SettingsItem.Check("Read only", Ui.NoTrue);
		var noExport = new SettingsItem.Check("No export", Ui.NoTrue);
		// Fields with no Options fall back to RadioOptions, so radio groups show their buttons'
		// values.
		var opts = string.Join(";", field.Options.Count == 0 ? field.RadioOptions : field.Options);
		var opsText = new SettingsItem.Text("Options", "Separated by semicolons", () => opts, s => opts = s);
		// Only radio buttons, list boxes and combo boxes get an editable Options box. Others show
		// a note and pass null options.
		var hasOps = field.Kind is FormFieldKind.RadioButton or FormFieldKind.ListBox or FormFieldKind.ComboBox;
		var isCheck = field.Kind == FormFieldKind.CheckBox;
		var dlg = new SettingsDialog("Edit field", Ui.TextGlyph, "Apply",
			[new SettingsCard($"{field.Kind} — {field.Name}", "",
				new SettingsItem.Text("Name", "", () => name, s => name = s),
				new SettingsItem.Text("Tooltip", "Hint shown on hover", () => tooltip, s => tooltip = s),
				hasOps ? opsText : new SettingsItem.Note("Options", Loc.T(isCheck ? "Check boxes hold no options" : "Text fields hold no options")),
				isCheck ? new SettingsItem.Text("Export value", "Value when checked, e.g. Yes", () => exportValue, s => exportValue = s) : new SettingsItem.Note("Export value", ""),
				new SettingsItem.Text("Caption", "Text shown inside a check box", () => caption, s => caption = s),
				required, readOnly, noExport)]);
		if (await dlg.ShowDialog<string?>(this) != "Apply") return;
		v.Mutate(() =>
		{
			// The field is found by its page and its old name, so a rename passes both the old
			// field.Name and the new name.
			v.Doc.EditFormField(field.PageIndex, field.Name, name, tooltip,
				hasOps ? ReadOptions(opts) : null, isCheck ? exportValue : null, caption,
				required.IsChecked, readOnly.IsChecked, noExport.IsChecked);
			_panel.Selected = (field.PageIndex, field.Area);
			_panel.Refresh();
			v.Fields.Refresh();
			SetStatus(Loc.T("Field updated"));
		});
	}

#endif
	// ── Measure tools ──
	/// <summary>Measure ribbon: the three measuring tools, scale, page
	/// clearing, and the ruler/grid/snap view aids.</summary>
	private void AddMeasureTab()
	{
		// Each measuring tool is a ToolChip bound to its Tool value. The view aids flip flags on
		// the current view through ToggleView.
		AddRibbonTab("Measure",
		[
			ToolChip("Distance", Tool.MeasureDistance), ToolChip("Perimeter", Tool.MeasurePerimeter),
			ToolChip("Area", Tool.MeasureArea), null,
			Cmd("Set scale", () => SetScale()),
			Cmd("Clear this page", () => View?.ClearMeasurements()),
			null,
			Cmd("Ruler", () => ToggleView(v => v.ShowRuler = !v.ShowRuler, v => v.ShowRuler, "Ruler")),
			Cmd("Grid", () => ToggleView(v => v.ShowGrid = !v.ShowGrid, v => v.ShowGrid, "Grid")),
			Cmd("Snap to grid", () => ToggleView(v => v.SnapToGrid = !v.SnapToGrid, v => v.SnapToGrid, "Snap to grid"))
		]);
	}

	private void ToggleView(Action<DocumentView> toggle, Func<DocumentView, bool> state, string what)
	{
		var v = View;
		// With no open document, nothing is toggled; the status asks the user to open one.
		if (v == null) { SetStatus("Open a document first."); return; }
		toggle(v);
		// The status reports the state read after the toggle, e.g. "Grid on".
		SetStatus(what + "" + (state(v) ? " on" : " off") + "");
	}
}
