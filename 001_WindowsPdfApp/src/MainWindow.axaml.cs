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

  /// <summary>
  /// Removes every pending mark without blacking anything out.
  /// </summary>
  void ClearRedactionMarks()
  {
    if (View is not { } v) return;
    v.ClearRedactions();
    SetStatus("Redaction marks cleared");
  }

  // Everything after the marks exist: apply them for good through the view, then offer to flatten
  // the pages whose content could not be cleaned.
  internal async Task FinishRedaction(DocumentView v, bool? flattenUncleanPages = null)
  {
    // The window's current view is preferred, and the passed view is used only when View is null.
    v = View ?? v;
    await DoApplyRedactions(v, flattenUncleanPages);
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
