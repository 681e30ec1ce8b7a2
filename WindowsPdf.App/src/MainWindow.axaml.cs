/*
 * Builds and drives the main window's side panels, a bookmark tree plus comment and attachment
 * lists, and finishes the redaction commands. Every panel reads its rows
 * from the open view's document. Edits go through the view's Mutate call, which takes a lambda
 * that changes the document, a page number or -1, and flags; each command stops when Mutate
 * returns false. Redaction has two stages: marks are collected in the view, then
 * FinishRedaction applies them through DoApplyRedactions. The comment list and its selection handler share a
 * _syncingComments flag, so selections made by code do not move the view.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using WindowsPdf.Core;
using System.Collections.Concurrent;

namespace WindowsPdf.App;

internal sealed partial class MainWindow : Window
{
  /// <summary>
  /// Reads back the PdfComment held in each row's Tag, in display order, as a fresh list on every
  /// access; the cast relies on RefreshComments giving every row a PdfComment tag.
  /// </summary>
  internal IReadOnlyList<PdfComment> ListedComments =>
    _commentList.Items.OfType<ListBoxItem>().Select(i => (PdfComment)i.Tag!).ToList();
  /// <summary>
  /// Same read-back for attachment rows, whose tags are always PdfAttachment.
  /// </summary>
  internal IReadOnlyList<PdfAttachment> ListedAttachments =>
    _attachmentList.Items.OfType<ListBoxItem>().Select(i => (PdfAttachment)i.Tag!).ToList();
  internal IReadOnlyList<BookmarkNode> BookmarkTree => _bookmarkNodes;
  internal void SelectComment(int index) => _commentList.SelectedIndex = index;
  internal void SelectAttachment(int index) => _attachmentList.SelectedIndex = index;
  /// <summary>
  /// The index counts only top-level tree items, so a nested bookmark cannot be selected this way.
  /// </summary>
  internal void SelectBookmark(int topLevelIndex) =>
    _bookmarks.SelectedItem = _bookmarks.Items[topLevelIndex];

  /// <summary>
  /// Compact command button for the panel rows; the small right and bottom margin keeps chips apart
  /// when a WrapPanel wraps them onto another line.
  /// </summary>
  static Chip SmallChip(string text, Action action)
  {
    var chip = new Chip(text, Ui.Ink, Ui.Hover, Ui.Hover, null, null, 12, new Thickness(8, 4)) { Margin = new Thickness(0, 0, 2, 2) };
    chip.Click += action;
    return chip;
  }

  static TextBlock PanelHeading(string text) => new()
  {
    Text = text, FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = Ui.Muted, Margin = new Thickness(10, 8, 10, 2)
  };

  /// <summary>
  /// The tree is added last, so the DockPanel's last child fills the space left under the command
  /// row.
  /// </summary>
  Control BuildBookmarksPanel()
  {
    var commandRow = new WrapPanel { Margin = new Thickness(8, 2) };
    // The async commands are started and their tasks discarded, because a click handler cannot
    // await them. EditHeader adds a bookmark at the current page; AddBookmark renames the selected one.
    commandRow.Children.Add(SmallChip("New", () => _ = EditHeader()));
    commandRow.Children.Add(SmallChip("Rename", () => _ = AddBookmark()));
    commandRow.Children.Add(SmallChip("Del", DeleteBookmark));
    var dock = new DockPanel();
    DockPanel.SetDock(commandRow, Dock.Top);
    dock.Children.Add(commandRow);
    dock.Children.Add(_bookmarks);
    return dock;
  }

  /// <summary>
  /// Null when nothing is selected or the selected tree item has no BookmarkNode tag.
  /// </summary>
  BookmarkNode? SelectedBookmark => (_bookmarks.SelectedItem as TreeViewItem)?.Tag as BookmarkNode;

  /// <summary>
  /// Returns a new tree in which the target is replaced, or dropped when replacement is null; every
  /// other node is copied with `with` and its children are rebuilt recursively, so the input list
  /// is never changed. The target is found by reference because records compare by value, and two
  /// bookmarks with equal fields would otherwise both match. Example: deleting B from [A{B, C}]
  /// gives [A'{C}], where A' is a copy of A.
  /// </summary>
  static List<BookmarkNode> ReplaceNode(List<BookmarkNode> list, BookmarkNode target, BookmarkNode? replacement)
  {
    var result = new List<BookmarkNode>();
    foreach (var node in list)
    {
      if (ReferenceEquals(node, target))
      {
        // Dropping the target also drops its whole subtree, because its children are never carried
        // over.
        if (replacement is not null) result.Add(replacement);
      }
      else result.Add(node with { Children = ReplaceNode(node.Children, target, replacement) });
    }
    return result;
  }

  /// <summary>
  /// The current page is read before the bookmarks are written and restored at offset 0 afterwards.
  /// The status message is shown only when Mutate succeeds.
  /// </summary>
  void ApplyBookmarks(DocumentView v, List<BookmarkNode> nodes, string done)
  {
    var page = v.CurrentPage;
    if (!v.Mutate(() => v.Doc.SetBookmarks(nodes), -1, true, null)) return;
    v.GoToPage(page, 0);
    SetStatus(done);
  }

  void DeleteBookmark()
  {
    if (!EnsureEdit() || View is not { } v) return;
    if (SelectedBookmark is not { } bookmark) { SetStatus("Select a bookmark first"); return; }
    ApplyBookmarks(v, ReplaceNode(_bookmarkNodes, bookmark, null), "Bookmark \"" + bookmark.Title + "\" deleted");
  }

  /// <summary>
  /// Below 1 MiB the size is shown in whole kilobytes, never less than 1 KB; at 1 MiB and above it
  /// is shown in megabytes to one decimal. Example: 500 bytes gives 1 KB, and 3,500,000 bytes gives
  /// 3.3 MB.
  /// </summary>
  static string FileSize(long bytes) => bytes < 1024 * 1024
    ? $"{Math.Max(1, bytes / 1024)} KB"
    : $"{bytes / 1048576.0:0.0} MB";

  /// <summary>
  /// Returns the size as invariant text when it is one of the offered font sizes, and otherwise
  /// "13", so the dialog always opens on a listed value.
  /// </summary>
  static string SizeChoice(float size) =>
    AppSettings.FontSizes.Contains(size.ToString(System.Globalization.CultureInfo.InvariantCulture))
      ? size.ToString(System.Globalization.CultureInfo.InvariantCulture)
      : "13";

#if UNBUILT // first-commit code left out of the build (README); the part after #else runs
  /// <summary>
  /// Asks for a PDF and for compression settings, builds an optimised copy, then either saves it
  /// under a new name or reopens the picked file.
  /// </summary>
  async Task ReduceFileSize()
  {
    if (View is not { } v) return;
    var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
    {
      Title = "Optimise PDF file size",
      FileTypeFilter = [new FilePickerFileType("PDF documents") { Patterns = ["*.pdf"] }]
    });
    if (files.Count == 0 || files[0].TryGetLocalPath() is not { } input) return;
    // Pending typed text is flushed into the document before its bytes are taken.
    v.TryFlushPendingText();
    // Uses the in-memory bytes when the view holds them and otherwise reads the file at the view's
    // path, which must then be non-null.
    var bytes = v.RawBytes ?? await File.ReadAllBytesAsync(v.Path!);
    var defaults = AppSettings.CompressionDefaults;
    // Four answers come back in dialog order: two image qualities, an image scale and a metadata
    // flag. Null means the dialog was cancelled.
    var choices = await ChoiceDialog.ShowAsync(this, "Optimise PDF", "Shared web images:", AppSettings.ImageQualities, $"{defaults.ImageQuality}",
      "Other embedded images:", AppSettings.ImageQualities, $"{defaults.ImageQuality}",
      "Scale large images:", AppSettings.ImageScales, defaults.ImageScale,
      "Remove metadata:", ["true", "false"], defaults.RemoveMetadata ? "true" : "false");
    if (choices is null) return;
    // The dialog offers invariant strings, so they are parsed with the invariant culture; under a
    // culture whose decimal mark is a comma, a scale written with a dot would otherwise be
    // misread.
    var options = new CompressionOptions(
      int.Parse(choices[0], System.Globalization.CultureInfo.InvariantCulture.NumberFormat),
      int.Parse(choices[1], System.Globalization.CultureInfo.InvariantCulture.NumberFormat),
      float.Parse(choices[2], System.Globalization.CultureInfo.InvariantCulture),
      choices[3] == "true");
    // Optimise in a temporary sibling file, so a failed run can never damage the original. Only a
    // smaller result is offered for saving; otherwise the document is reopened unchanged.
    if (await OptimizeAndValidateCopy(bytes, input, options) is not { } result)
    {
      await v.OpenPath(input);
      SetStatus("File size is already optimised — nothing to save");
      return;
    }
    // Saving as a percentage, truncated toward zero. Example: 2,000,000 bytes down to 1,500,000
    // gives (int)(100 × 0.25) = 25.
    var percent = (int)(100.0 * (1.0 - result.Length / (double)bytes.Length));
    var stats = new System.Text.StringBuilder();
    stats.AppendLine($"File: {Path.GetFileName(input)}");
    stats.AppendLine($"From {FileSize(bytes.Length)} ({bytes.Length:N0} bytes)");
    stats.AppendLine($"To   ~{FileSize(result.Length)} ({result.Length:N0} bytes)");
    stats.AppendLine($"Smaller by ~{percent}%.");
    stats.AppendLine($"Shared web images to {choices[0]}%, other large embedded images to {choices[1]}%, and resampling above {choices[2]}x their natural size.");
    stats.AppendLine("Other images and vector content are left unchanged.");
    // Confirming saves the optimised bytes through SaveNamed; declining reopens the picked file
    // and leaves the optimised copy on disk.
    if (await Confirm("Trim file size", stats.ToString(), "save smaller file")) await SaveNamed(v, result);
    else
    {
      await v.OpenPath(input);
      SetStatus("Optimised file left beside the original — open it to use it");
    }
  }

  /// <summary>
  /// Shows every preference in one ChoiceDialog and reads the answers back by position. The order
  /// of the label, options and current-value triples below must match the choices indices 0 to 32
  /// used afterwards.
  /// </summary>
  async Task ShowPreferences()
  {
    if (View is not { } v) return;
    var d = AppSettings.ColourDefaults;
    // Hue presets become invariant strings with a ".00000" suffix, and the current hue is rounded
    // and given the same suffix so it matches one of them.
    var hues = RedactionOptions.Hues.Select(h => h.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToArray();
    var choices = await ChoiceDialog.ShowAsync(this, "Property File Options…",
      "Page head, foot and outline colours:", AppSettings.ColourPresets, AppSettings.Css(d.Colour),
      "Heading text colour:", AppSettings.ColourPresets, AppSettings.Css(d.Heading ?? RedactionOptions.Black),
      "Subheading text colour:", AppSettings.ColourPresets, AppSettings.Css(d.Subheading ?? RedactionOptions.Black),
      "Body text colour:", AppSettings.ColourPresets, AppSettings.Css(d.Body ?? RedactionOptions.Black),
      "Panel background colour:", AppSettings.ColourPresets, AppSettings.Css(d.Background),
      "Mark/Text mode colour:", AppSettings.ColourPresets, AppSettings.Css(d.MarkText),
      "Note mode colour:", AppSettings.ColourPresets, AppSettings.Css(d.Note),
      "Copy mode colour:", AppSettings.ColourPresets, AppSettings.Css(d.Copy),
      "Redaction mode colour:", AppSettings.ColourPresets, AppSettings.Css(d.Redaction),
      "Redaction border colour:", AppSettings.ColourPresets, AppSettings.Css(d.RedactionBorder),
      "Highlighter hue for new highlights:", hues.Select(h => $"{h}.00000").ToArray(),
      $"{Math.Round(d.HighlighterHue)}.00000",
      "Stamp outline/quote colour:", AppSettings.ColourPresets, AppSettings.Css(d.Annotation),
      "Comment ink quote colour:", AppSettings.ColourPresets, AppSettings.Css(d.Line),
      "Default annotation opacity %:", ["20", "30", "40", "50", "60", "70", "80", "90", "100"], $"{Math.Round(d.AnnotationOpacity * 100)}",
      "Default annotation border:", ["1", "2", "3", "4"], $"{Math.Round(d.AnnotationBorderWidth)}",
      "Default shape border:", ["1", "2", "3", "4"], $"{Math.Round(d.ShapeStrokeWidth)}",
      "Stamp outline:", ["true", "false"], d.AnnotationBorder ? "true" : "false",
      "Stamp fill:", ["true", "false"], d.AnnotationFilled ? "true" : "false",
      "Recent files kept for a quick reopen:", ["0", "5", "10", "15", "20", "25"], $"{Math.Clamp(AppSettings.MaxRecentFiles, 0, 25)}",
      "Highlighter opacity %:", ["30", "40", "50", "60", "70", "75"], $"{Math.Round(d.HighlighterOpacity * 100)}",
      "Show charts:", ["true", "false"], d.ShowCharts ? "true" : "false",
      "Chart alert level %:", ["40", "50", "60", "70", "75", "80", "90"], $"{Math.Round(d.HighlighterAlertLevel * 100)}",
      "Chart in percentage %:", ["10", "15", "20", "25", "30", "35", "40"], $"{Math.Round(d.ChartInPercentage * 100)}",
      "Speech rate:", AppSettings.SpeechRates, ((int)d.SpeechRate).ToString(System.Globalization.CultureInfo.InvariantCulture),
      "Speech volume %:", ["30", "40", "50", "60", "70", "80", "90", "100"], $"{Math.Round(d.SpeechVolume * 100)}",
      "Select with Left Mouse", ["Tools", "Mark/Text Selection Mode", "Note to owner Mode", "Show clicked link URL", "Manually enter OCR Text", "Create annotation at Left Mouse"], AppSettings.PreferenceControlOption(AppSettings.LeftMouseAction),
      "Select with Right Mouse", ["Tools", "Mark/Text Selection Mode", "Note to owner Mode", "Show clicked link URL", "Manually enter OCR Text", "Create annotation at Right Mouse"], AppSettings.PreferenceControlOption(AppSettings.RightMouseAction),
      "Select with Double-click", ["Tools", "Select Word", "Select Line", "Show edit hints in statusbar"], AppSettings.PreferenceControlOption(AppSettings.DoubleClickAction),
      "3-state checkbox:", ["false", "true"], AppSettings.ThreeStateCheckboxes ? "true" : "false",
      "Persistent highlights:", ["false", "true"], AppSettings.PersistentHighlights ? "true" : "false",
      "Font size:", AppSettings.FontSizes, d.FontSize.ToString(System.Globalization.CultureInfo.InvariantCulture),
      "Scanning OCR language:", AppSettings.ScanLanguages, AppSettings.ScanLanguage,
      "Create file associations:", ["true", "false"], "false");
    // Null means the dialog was cancelled and no setting is changed.
    if (choices is null) return;
    // Keeps the pre-dialog values so the checks after saving can tell which groups of settings
    // changed.
    var old = new
    {
      d.Colour, d.ColourDark, d.HighlighterOpacity, d.Highlighter, d.Annotation, d.AnnotationDark, d.AnnotationOpacity, d.AnnotationBorder,
      d.AnnotationBorderWidth, d.AnnotationFilled, d.Background, d.BackgroundDark, d.MarkText, d.MarkTextDark, d.Note, d.NoteDark, d.Copy, d.CopyDark,
      d.Redaction, d.RedactionDark, d.RedactionBorder, d.RedactionBorderDark, d.Heading, d.HeadingDark, d.Subheading, d.SubheadingDark, d.Body, d.BodyDark,
      d.Line, d.LineDark, d.HighlighterHue, d.ShapeStrokeWidth, d.ShowCharts, d.HighlighterAlertLevel, d.ChartInPercentage, d.SpeechRate, d.SpeechVolume
    };
    // RestoreColours runs before ColourDefaults is read again, so the new record starts from
    // whatever that call leaves there.
    AppSettings.RestoreColours();
    // Percent answers are divided by 100, so "70" becomes 0.7. The font size keeps its current
    // value when the answer is not an integer. Index 18, indices 25 to 29 and 31 are saved in the
    // next call, and 32 is acted on after saving.
    var next = AppSettings.ColourDefaults with
    {
      Colour = choices[0], Heading = choices[1], Subheading = choices[2], Body = choices[3], Background = choices[4],
      MarkText = choices[5], Note = choices[6], Copy = choices[7], Redaction = choices[8], RedactionBorder = choices[9],
      Highlighter = choices[10], Annotation = choices[11], Line = choices[12],
      AnnotationOpacity = int.Parse(choices[13], System.Globalization.CultureInfo.InvariantCulture) / 100.0,
      AnnotationBorderWidth = int.Parse(choices[14], System.Globalization.CultureInfo.InvariantCulture),
      ShapeStrokeWidth = int.Parse(choices[15], System.Globalization.CultureInfo.InvariantCulture),
      AnnotationBorder = choices[16] == "true",
      AnnotationFilled = choices[17] == "true",
      HighlighterOpacity = int.Parse(choices[19], System.Globalization.CultureInfo.InvariantCulture) / 100.0,
      ShowCharts = choices[20] == "true",
      HighlighterAlertLevel = int.Parse(choices[21], System.Globalization.CultureInfo.InvariantCulture) / 100.0,
      ChartInPercentage = int.Parse(choices[22], System.Globalization.CultureInfo.InvariantCulture) / 100.0,
      SpeechRate = decimal.Parse(choices[23], System.Globalization.CultureInfo.InvariantCulture),
      SpeechVolume = int.Parse(choices[24], System.Globalization.CultureInfo.InvariantCulture) / 100.0,
      FontSize = int.TryParse(choices[30], System.Globalization.CultureInfo.InvariantCulture, out var fontSize) ? fontSize : AppSettings.ColourDefaults.FontSize
    };
    // The translated option text differs from the stored setting, so it is matched back to its
    // setting value.
    AppSettings.Save(next with { MaxRecentFiles = int.Parse(choices[18], System.Globalization.CultureInfo.InvariantCulture), LeftMouseAction = AppSettings.ParsePreferenceControl(choices[25]), RightMouseAction = AppSettings.ParsePreferenceControl(choices[26]), DoubleClickAction = AppSettings.ParsePreferenceControl(choices[27]), ThreeStateCheckboxes = choices[28] == "true", PersistentHighlights = choices[29] == "true", ScanLanguage = choices[31] });
    AppSettings.RecentFilesChanged();
    // File associations are installed only when the user picks true; the task is not awaited, so
    // the method goes on straight away.
    if (choices[32] == "true") _ = AppAssociations.Install();
    // The answer at index 10 also becomes this window's colour for new highlights.
    _highlightColour = choices[10];
    // Any change to a colour, opacity, border or hue re-applies the appearance, redraws all
    // decorations and repaints the view. Each light colour and its Dark twin are compared with the
    // single chosen value; the other fields are compared with the settings just saved.
    if (old.Colour != choices[0] || old.ColourDark != choices[0]
      || old.Heading != choices[1] || old.HeadingDark != choices[1]
      || old.Subheading != choices[2] || old.SubheadingDark != choices[2]
      || old.Body != choices[3] || old.BodyDark != choices[3]
      || old.Background != choices[4] || old.BackgroundDark != choices[4]
      || old.MarkText != choices[5] || old.MarkTextDark != choices[5]
      || old.Note != choices[6] || old.NoteDark != choices[6]
      || old.Copy != choices[7] || old.CopyDark != choices[7]
      || old.Redaction != choices[8] || old.RedactionDark != choices[8]
      || old.RedactionBorder != choices[9] || old.RedactionBorderDark != choices[9]
      || old.Highlighter != choices[10] || old.HighlighterOpacity != AppSettings.ColourDefaults.HighlighterOpacity
      || old.Annotation != choices[11] || old.AnnotationDark != choices[11] || old.AnnotationOpacity != AppSettings.ColourDefaults.AnnotationOpacity
      || old.AnnotationBorder != AppSettings.ColourDefaults.AnnotationBorder || old.AnnotationBorderWidth != AppSettings.ColourDefaults.AnnotationBorderWidth || old.AnnotationFilled != AppSettings.ColourDefaults.AnnotationFilled
      || old.Line != choices[12] || old.LineDark != choices[12]
      || old.HighlighterHue != AppSettings.ColourDefaults.HighlighterHue)
    {
      ApplyAppearance();
      RefreshDecorations(onlyVisible: false);
      v.InvalidateVisual();
    }
    else if (old.ShapeStrokeWidth != AppSettings.ColourDefaults.ShapeStrokeWidth || old.ShowCharts != AppSettings.ColourDefaults.ShowCharts
      || old.HighlighterAlertLevel != AppSettings.ColourDefaults.HighlighterAlertLevel || old.ChartInPercentage != AppSettings.ColourDefaults.ChartInPercentage)
    {
      // Stroke width and chart settings refresh the appearance and decorations without the
      // explicit repaint.
      ApplyAppearance();
      RefreshDecorations(onlyVisible: false);
    }
    // Speech settings are re-applied only when the rate or the volume changed.
    if (old.SpeechRate != AppSettings.ColourDefaults.SpeechRate || old.SpeechVolume != AppSettings.ColourDefaults.SpeechVolume)
      Synthesizer.Apply();
    if (AppSettings.ScanLanguage != AppSettings.ColourDefaults.ScanLanguage) ScanService = null!;  // next scan uses the new language
  }

#endif
  /// <summary>
  /// Removes every pending mark without blacking anything out.
  /// </summary>
  void ClearRedactionMarks()
  {
    if (View is not { } v) return;
    v.ClearRedactions();
    SetStatus("Redaction marks cleared");
  }

#if UNBUILT // first-commit code left out of the build (README); the part after #else runs
  /// <summary>
  /// Marks every hit for a term as a pending redaction without changing page content, and records
  /// the batch as one tracked edit.
  /// </summary>
  async Task SearchAndRedact()
  {
    if (View is not { } v) return;
    var term = Chrome.Prompt(this, "Search and redact", "Mark every occurrence of a word or phrase to black out on apply:");
    if (string.IsNullOrWhiteSpace(term)) return;
    v.TryFlushPendingText();
    // The search runs on a worker thread so the window stays responsive on long documents.
    var areas = await Task.Run(() => v.Doc.SearchAreas(term));
    if (areas.Count == 0) { SetStatus($"\"{term}\" not found"); return; }
    var marked = 0;
    for (var i = 0; i < areas.Count; i++)
    {
      // The loop index is also the key stored with each mark. A hit whose command reports a
      // negative Anchor is skipped and not counted.
      var cmd = new AddRedactionCommand(i, areas[i].Page, areas[i].Rect);
      if (cmd.Anchor < 0) continue;
      cmd.Do(v.Doc);
      v.RedactionPoints.Add((i, cmd.Anchor));
      marked++;
    }
    // Dirty can only be set here, never cleared, so an earlier unsaved change stays marked.
    v.Dirty = marked > 0 || v.Dirty;
    // One RedactionEdit spanning 0 to marked is tracked for the whole batch, and none when nothing
    // was marked.
    if (marked > 0) v.TrackEdit(new RedactionEdit(v, 0, marked, null));
    v.InvalidateVisual();
    SetStatus($"{marked} occurrence(s) of \"{term}\" marked — Apply redactions to black them out");
  }

  /// <summary>
  /// Blacks out every marked area after the user confirms the redaction options. The page that is
  /// current at the start is the one whose text operators are rewritten.
  /// </summary>
  async Task ApplyRedactions()
  {
    if (View is not { } v || v.RedactionCount == 0) { SetStatus("No redactions marked — use Mark next paragraphs/Mark with Mode"); return; }
    var options = await ShowRedactionOptions();
    if (options is null) return;
    v.TryFlushPendingText();
    var doc = v.Doc;
    var n = v.RedactionCount;
    var page = v.CurrentPage;
    // Black out the areas each mark captured (in PDF space, safe from a worker thread) and rebuild
    // the text, so the secret comes out of the searchable text.
    var chunks = v.RedactionPoints.ToList();
    // RedactionPoints is copied to a list before this runs, so the worker never reads the view's
    // live collection.
    var applied = await Task.Run(() =>
    {
      var count = 0;
      // The rectangle list exists only when text under the marks is to be removed, and its null
      // state also gates the text deletion below.
      var rects = options.RedactText ? new List<RectD>() : null;
      // count totals the regions applied, not the marks.
      foreach (var (key, point) in chunks)
        foreach (var r in Containing(doc.EditRedactions, key, point))
        {
          doc.ApplyRedaction(r.Page, r.Rect, options);
          rects?.Add(r.Rect);
          count++;
        }
      // Deletes one character at each non-negative anchor, only when text removal was chosen and
      // only after every region has been applied.
      foreach (var (_, point) in chunks.OrderByDescending(c => c.Item2)) if (rects is not null && point >= 0) doc.DeleteText(point, 1, out _);
      doc.RewriteTextOps(page);
      // Returns the region count and the applied rectangles; the array is empty when text removal
      // was off.
      return (count, rects?.ToArray() ?? []);
    });
    // Marks are cleared and the document is flagged dirty back on the calling thread, after the
    // worker has finished.
    v.ClearRedactions();
    v.Dirty = true;
    SetImageSearchHighlights([]);
    await FinishRedaction(v);
    SetStatus($"{applied.count} redaction region(s) blacked out — save to make it permanent");
    // Replacement text is drawn only when some was given, over the returned rectangles; with text
    // removal off there are none.
    if (options.ReplacementText?.Length > 0) v.DrawRedactionReplacement(applied.Item2, options.ReplacementText);
  }

  // Everything after the marks exist: re-render, rebuild the page thumbnails, warn about what
  // shape the page is in.
#else
  // Everything after the marks exist: apply them for good through the view, then offer to flatten
  // the pages whose content could not be cleaned.
#endif
  internal async Task FinishRedaction(DocumentView v, bool? flattenUncleanPages = null)
  {
    // The window's current view is preferred, and the passed view is used only when View is null.
    v = View ?? v;
#if UNBUILT // first-commit code left out of the build (README); the part after #else runs
    RefreshThumbnails();
    // On a worker thread, the vector count and readiness are computed for the current page and for
    // every page that is not a textless rendered page. Verdict computes any other page on demand
    // on the calling thread.
    var verdicts = await Task.Run(() =>
    {
      var result = new Dictionary<int, (int Vectors, PageRedactionReadiness Readiness)>();
      for (var page = 0; page < v.Doc.PageCount; page++)
        if (page == v.CurrentPage || !v.Doc.IsTextlessRenderedPage(page))
          result[page] = (v.Doc.CountVectors(page), v.Doc.AssessPageRedactionReadiness(page));
      return result;
    });
    (int Vectors, PageRedactionReadiness Readiness) Verdict(int page) =>
      verdicts.GetValueOrDefault(page, (v.Doc.CountVectors(page), v.Doc.AssessPageRedactionReadiness(page)));
    _pageClean[v.CurrentPage] = Verdict(v.CurrentPage).Readiness;
    // Textless rendered pages other than the current one; these are the only candidates for
    // flattening.
    var renderedPages = Enumerable.Range(0, v.Doc.PageCount).Where(page => page != v.CurrentPage && v.Doc.IsTextlessRenderedPage(page)).ToArray();
    SetHasTextLayer(v.Doc.HasTextLayer(v.CurrentPage) || renderedPages.Contains(v.CurrentPage));
    // The hidden-page flags start as a copy of the text-layer flags, so a later change to one
    // array does not affect the other.
    _hiddenRenderedPages = (bool[])_hasTextLayer.Clone();
    SearchControl.IsVisible = BarSearchPanel.IsVisible = RedactionPanel.AnyRedactionsMarked;
    // Flattening runs only when a value is passed: false flattens just the pages judged
    // NeedsFlattening, and true flattens every textless rendered page. Dirty is set even when no
    // page is flattened.
    if (flattenUncleanPages is not null)
    {
      v.Dirty = true;
      int flattened = 0;
      foreach (var page in renderedPages)
      {
        var readiness = Verdict(page).Readiness;
        if (readiness != PageRedactionReadiness.NeedsFlattening && flattenUncleanPages != true) continue;
        v.Doc.FlattenPageFonts(page);
        flattened++;
      }
      if (flattened > 0) SetStatus($"{flattened} image-based page(s) flattened before redaction");
    }
    // The unsaved-page list is passed on only when the view is dirty and lists at least one page;
    // otherwise it is null.
    IReadOnlyList<int>? dirtyPages =
      !v.Dirty || v.UnsavedPages.Count == 0 ? null : v.UnsavedPages.ToArray();
    var exactIncrementalReady = v.Path is not null
      && v.Doc.CanSaveIncrementally(v.Doc.PageCount, dirtyPages);
    // Pages already saved incrementally are gathered only when exact saving is possible and
    // nothing is dirty; otherwise this is null.
    var exactIncrementalPages = exactIncrementalReady && !v.Dirty
      ? Enumerable.Range(0, v.Doc.PageCount).Where(v.Doc.PageIsIncrementallySaved).ToArray()
      : null;
    // `is not { Length: 0 }` holds for null or a non-empty array, so only an empty page list rules
    // partial saving out. Dirty pages must also exist.
    var partialIncrementalReady = exactIncrementalPages is not { Length: 0 }
      && v.Path is not null
      && dirtyPages is not null
      && v.Doc.CanSaveIncrementally(v.Doc.PageCount, dirtyPages);
    // The save control is shown only for a dirty document whose file name does not force a full
    // rewrite; Path.GetFileName returns null for a null path, which hides it.
    SaveControl.IsVisible = Path.GetFileName(v.Path) is { } out_name && v.Dirty
      && !EnumFormat.ForceFullRewrite(out_name, v.Doc.PageCount);
    var verdict = Verdict(v.CurrentPage);
    PageRedactionReadiness readiness = verdict.Readiness;
    var readinessMessage = readiness switch
    {
      PageRedactionReadiness.NeedsFlattening =>
        "\nWarning: Resulting PDF image is too dirty to redact therefore consider using flatten to a clean raster image.",
      PageRedactionReadiness.CleanRasterReady =>
        !v.Dirty ? "\nSaved: the blacked-out image is embedded, and the file can be saved through unchanged originals."
        : exactIncrementalReady ? "\nSave: only changed objects and a small update section will be added to the PDF."
        : partialIncrementalReady ? "\nSave: changed earlier pages are detected; untouched page objects remain unchanged. Full rewrite is used only if the verdict is not byte-verifiable."
        : "\nSave: this redaction needs a full PDF rewrite to replace the imported page image.",
      _ when verdict.Vectors > 0 =>
        $"\nNotice: a full rewrite of the {verdict.Vectors} vector drawing group(s) in the redaction area performs better. Use async File/Memory flatten to Fix All redaction failing pages.",
      _ => string.Empty
    };
    SetStatus(_statusKey + readinessMessage);
#else
    await DoApplyRedactions(v, flattenUncleanPages);
#endif
  }

  /// <summary>
  /// The list is added last, so it fills the space between the top-docked comments header and the
  /// bottom-docked attachments block.
  /// </summary>
  private Control BuildCommentsPanel()
  {
    _commentList.SelectionChanged += (_, _) =>
    {
      // A user selection scrolls to the comment's page at 120 units above its top, never below 0,
      // and selects it there. Example: Bounds.Y = 80 gives offset 0. Selections made by code set
      // _syncingComments and are ignored.
      if (!_syncingComments && _commentList.SelectedItem is ListBoxItem { Tag: PdfComment comment })
      {
        View?.GoToPage(comment.Page, Math.Max(0, comment.Bounds.Y - 120));
        View?.SelectComment(comment.Page, comment.Index);
      }
    };
    var commandRow = new WrapPanel { Margin = new Thickness(8, 0) };
    commandRow.Children.Add(SmallChip("Edit", () => _ = EditSelectedCommentAsync()));
    commandRow.Children.Add(SmallChip("Del", DeleteComment));
    var fileRow = new WrapPanel { Margin = new Thickness(8, 0) };
    fileRow.Children.Add(SmallChip("Add", () => _ = AddAttachments()));
    fileRow.Children.Add(SmallChip("Save", () => _ = OnSaveAttachment(null, new Avalonia.Interactivity.RoutedEventArgs())));
    fileRow.Children.Add(SmallChip("Rem", RemoveAttachment));
    var attachments = new StackPanel { Children = { PanelHeading("Attachments (embedded files)"), fileRow, _attachmentList } };
    var comments = new StackPanel { Children = { PanelHeading("Comments"), commandRow } };
    var dock = new DockPanel();
    DockPanel.SetDock(comments, Dock.Top);
    DockPanel.SetDock(attachments, Dock.Bottom);
    dock.Children.Add(comments);
    dock.Children.Add(attachments);
    dock.Children.Add(_commentList);
    return dock;
  }

  /// <summary>
  /// Builds the one-line row label from the 1-based page, a readable kind name, an optional author,
  /// and the link address or note text. Example: a note at page index 2 with text Hi and no author
  /// gives "Page 3, Note  ·  Hi". A link with no Uri shows "Link".
  /// </summary>
  static string Describe(PdfComment c)
  {
    var kind = c.Kind switch
    {
      CommentKind.Note => "Note",
      CommentKind.Link => "Open link",
      _ => c.Kind.ToString()
    };
    var body = c.Kind == CommentKind.Link ? c.Uri ?? "Link" : c.Text;
    var author = c.Author.Length > 0 ? $", {c.Author}" : "";
    return $"Page {c.Page + 1}, {kind}{author}" + (body.Length > 0 ? $"  ·  {body}" : "");
  }

  /// <summary>
  /// Rebuilds both lists from the document. _syncingComments stays set throughout, so clearing and
  /// refilling the list never moves the view. An exception from the document stops the filling and
  /// is discarded, leaving the rows already added.
  /// </summary>
  void RefreshComments()
  {
    _syncingComments = true;
    _commentList.Items.Clear();
    _attachmentList.Items.Clear();
    if (View is { } v)
    {
      try
      {
        foreach (var comment in v.Doc.GetAllComments())
          _commentList.Items.Add(new ListBoxItem
          {
            Tag = comment,
            Padding = new Thickness(10, 5),
            Content = new TextBlock { Text = Loc.T(Describe(comment)), FontSize = 12, TextWrapping = TextWrapping.Wrap, MaxHeight = 70 }
          });
        foreach (var attachment in v.Doc.GetAttachments())
          _attachmentList.Items.Add(new ListBoxItem
          {
            Tag = attachment,
            Padding = new Thickness(10, 4),
            Content = new TextBlock
            {
              Text = $"{attachment.Name}  ({Math.Max(1, attachment.Size / 1024)} KB)",
              FontSize = 12,
              TextTrimming = TextTrimming.CharacterEllipsis
            }
          });
      }
      catch (Exception) { }
    }
    // The view's selected comment is found again by page and index rather than by reference,
    // because the rows were just rebuilt.
    var held = View?.SelectedComment;
    if (held is not null)
      _commentList.SelectedItem = _commentList.Items.OfType<ListBoxItem>()
        .FirstOrDefault(i => i.Tag is PdfComment c && c.Page == held.Page && c.Index == held.Index);
    _syncingComments = false;
  }

  PdfComment? SelectedComment => (_commentList.SelectedItem as ListBoxItem)?.Tag as PdfComment;

  /// <summary>
  /// Switches to left panel 3 and selects the matching row with the jump handler suppressed, then
  /// shows the note text, or a hint when it is empty, in the status bar.
  /// </summary>
  private void ShowComment(PdfComment comment)
  {
    _selectLeftPanel(3);
    _syncingComments = true;
    _commentList.SelectedItem = _commentList.Items.OfType<ListBoxItem>()
      .FirstOrDefault(i => ((PdfComment)i.Tag!).Page == comment.Page
        && ((PdfComment)i.Tag!).Index == comment.Index);
    _syncingComments = false;
    SetStatus(comment.Text.Length > 0
      ? "Note" + (comment.Author.Length > 0 ? $" — {comment.Author}" : "") + ": " + comment.Text
      : "Note (press Return on it to read)");
  }

  void DeleteComment()
  {
    // EnsureEdit must pass before anything else happens; when it fails the command does nothing.
    if (!EnsureEdit() || View is not { } v) return;
    if (SelectedComment is not { } comment) { SetStatus("Select a comment first"); return; }
    v.ClearSelection();
    if (v.Mutate(() => v.Doc.DeleteComment(comment.Page, comment.Index), comment.Page, false, null))
      SetStatus("Deleted");
  }

  internal Action<string>? LinkOpener { get; set; }

  PdfAttachment? SelectedAttachment => (_attachmentList.SelectedItem as ListBoxItem)?.Tag as PdfAttachment;

  /// <summary>
  /// Adds each file as an attachment under its bare file name. A read that fails with an I/O or
  /// access error reports that error and moves on to the next file; other exceptions propagate.
  /// Panel 3 is shown only when at least one file was added, and its status then replaces any
  /// earlier error message.
  /// </summary>
  internal void AttachFiles(DocumentView v, IEnumerable<string> files)
  {
    var added = 0;
    foreach (var file in files)
    {
      try
      {
        var bytes = File.ReadAllBytes(file);
        if (v.Mutate(() => v.Doc.AddAttachment(Path.GetFileName(file), bytes), -1, false, null)) added++;
      }
      catch (Exception e) when (e is IOException or UnauthorizedAccessException)
      {
        SetStatus(Path.GetFileName(file) + ": " + e.Message);
      }
    }
    if (added > 0)
    {
      _selectLeftPanel(3);
      SetStatus($"{added} file(s) attached — save the document to keep them");
    }
  }

  void RemoveAttachment()
  {
    // Same guard order as deleting a comment: edit permission first, then a selected row.
    if (!EnsureEdit() || View is not { } v) return;
    if (SelectedAttachment is not { } attachment) { SetStatus("Select an attachment first"); return; }
    if (v.Mutate(() => v.Doc.DeleteAttachment(attachment.Index), -1, false, null))
      SetStatus(attachment.Name + " removed");
  }

  internal Func<string, IOfficeConverter>? OfficeConverterFor { get; set; }

  internal IScanService? ScanService { get; set; }
}
