/*
 * Drives the main window in a headless Avalonia session with simulated mouse and keyboard input to
 * add, edit and remove markup, notes, links, attachments and bookmarks, then checks the document
 * model and, in some tests, the file written to disk. The helpers turn PDF page points on page 0
 * into window points, waiting until layout stops moving them, then send input and call Settle
 * before the test asserts. Each test opens its own window on a fresh PDF, works through the same
 * tools, chips and pane commands a user would, and ends with CloseWithoutAsking so unsaved changes
 * raise no prompt.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using WindowsPdf.App;
using WindowsPdf.Core;
using Xunit;
using static WindowsPdf.Tests.DialogHarness;
using static WindowsPdf.Tests.WindowHarness;
using WindowsPdf.App.Localization;

namespace WindowsPdf.Tests;

/// <summary>Markup, comments, links, attachments and bookmarks, run through the window's own commands.</summary>
public class MarkupWindowTests
{
    /// <summary>Drags the left button on a page through the given page points, as the mouse does.</summary>
    static void Drag(MainWindow window, DocumentView view, params PointD[] path)
    {
        // Each page point is mapped again at the moment of use through Steady, because a newly
        // shown view can still change its zoom and so move the page under the pointer.
        Point At(PointD p) => Steady(() => view.PagePointIn(window, 0, p));
        window.MouseMove(At(path[0]));
        window.MouseDown(At(path[0]), MouseButton.Left);
        // Moves in between carry the LeftMouseButton modifier so the window sees a held-button
        // drag rather than a hover; the path needs at least one point, since path[0] is read.
        foreach (var p in path.Skip(1)) window.MouseMove(At(p), RawInputModifiers.LeftMouseButton);
        // The release happens at the last point, so a two-point path is a plain straight drag from
        // the first point to the last.
        window.MouseUp(At(path[^1]), MouseButton.Left);
        Settle();
    }

    /// <summary>
    /// The right button is used by the link tests to open a link's page menu.
    /// </summary>
    static void ClickPage(MainWindow window, DocumentView view, PointD at, MouseButton button = MouseButton.Left)
    {
        var p = Steady(() => view.PagePointIn(window, 0, at));
        window.MouseMove(p);
        window.MouseDown(p, button);
        window.MouseUp(p, button);
        Settle();
    }

    /// <summary>A point on screen once layout has stopped moving it (a new view settles its zoom after it shows).</summary>
    static Point Steady(Func<Point?> point)
    {
        Point? last = null;
        // The lambda returns null until two readings in a row are equal, so at least two calls are
        // needed. For example, the readings (10,20), (12,20), (12,20) give (12,20) on the third
        // call; if Until returns null, the point falls back to (0,0).
        return Until(() =>
        {
            var now = point();
            var same = now is not null && now == last;
            last = now;
            return same ? now : null;
        }) ?? default;
    }

    /// <summary>Clicks the middle of a control with the mouse.</summary>
    static void Click(MainWindow window, Control control)
    {
        // A zero width means the control has not been laid out yet, so null keeps Steady waiting;
        // otherwise the control's centre is converted into window coordinates.
        var p = Steady(() => control.Bounds.Width > 0
            ? control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window) : null);
        window.MouseMove(p);
        window.MouseDown(p, MouseButton.Left);
        window.MouseUp(p, MouseButton.Left);
        Settle();
    }

    /// <summary>Clicks the shown chip (ribbon, pane or pane command) with that caption.</summary>
    static void ClickChip(MainWindow window, string caption) =>
        Click(window, window.GetVisualDescendants().OfType<Chip>().First(c => c.Text == caption && c.IsEffectivelyVisible));

    /// <summary>Clicks a command chip of the shown side pane (the dock that holds the pane's list).</summary>
    static void PaneChip(MainWindow window, string caption) =>
        Click(window, window.GetVisualDescendants().OfType<Chip>().First(c => c.Text == caption && c.IsEffectivelyVisible
            && c.FindAncestorOfType<DockPanel>() is { } pane && pane.Children.Any(l => l is ListBox or TreeView)));

    /// <summary>Types into the focused box and ends with Ctrl+Enter, as in the page's inline editors.</summary>
    static void Type(MainWindow window, string text)
    {
        // Ctrl+Enter commits the inline editor, so the typed text reaches the document before
        // Settle returns.
        window.KeyTextInput(text);
        window.KeyPress(Key.Return, RawInputModifiers.Control, PhysicalKey.Enter, null);
        Settle();
    }

    /// <summary>Saves in place with Ctrl+S and opens the written file again.</summary>
    static PdfDocument SaveAndReopen(MainWindow window, DocumentView view)
    {
        // IsModified turning false is the sign that the save has finished; the reopened document
        // belongs to the caller, who disposes it.
        window.KeyPress(Key.S, RawInputModifiers.Control, PhysicalKey.S, "s");
        Until(() => !view.Doc.IsModified);
        return PdfDocument.Open(view.Doc.FilePath!);
    }

    /// <summary>
    /// Waits until the shown list has a row whose Tag is a T and returns that Tag, so callers get
    /// the model object behind the row.
    /// </summary>
    static T Row<T>(MainWindow window) where T : class =>
        Until(() => window.GetVisualDescendants().OfType<ListBoxItem>().Select(i => i.Tag).OfType<T>().FirstOrDefault());

    static string MakePdfWith(string text, Action<PdfDocument> change)
    {
        // The changed copy goes to a second file whose name is the first path with ".pdf" added,
        // and the path of that copy is returned.
        var path = MakePdf(text);
        using (var doc = PdfDocument.Open(path)) { change(doc); doc.Save(path + ".pdf"); }
        return path + ".pdf";
    }

    /// <summary>
    /// The rectangle 595 by 842 covers an A4 page in points; [0] throws if the page has no text.
    /// </summary>
    static RectD TextOn(DocumentView view) => view.Doc.TextRectsIn(0, new RectD(0, 0, 595, 842))[0];

    [AvaloniaFact]
    public void HighlightToolMarksTheDraggedTextAndTheSavedFileKeepsIt()
    {
        var (window, view) = Open(MakePdf("Highlight this line"));
        ClickChip(window, "Markup");
        ClickChip(window, "Highlight");
        var text = TextOn(view);
        // The drag starts just outside the left edge of the line and ends just outside its right
        // edge, so the whole line lies inside the swept area.
        Drag(window, view, new(text.X - 2, text.Y + 1), new(text.Center.X, text.Center.Y), new(text.Right + 2, text.Bottom - 1));
        Assert.Equal(CommentKind.Highlight, Assert.Single(view.Doc.GetComments(0)).Kind);
        using var saved = SaveAndReopen(window, view);
        Assert.Equal(CommentKind.Highlight, Assert.Single(saved.GetComments(0)).Kind);
        // The file's /C entry is the colour array that viewers read.
        using (var raw = PdfSharp.Pdf.IO.PdfReader.Open(view.Doc.FilePath!, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
            Assert.IsType<PdfSharp.Pdf.PdfArray>(raw.Pages[0].Annotations[0].Elements["/C"]);
        window.CloseWithoutAsking();
    }

    // With text selected, the chip strikes it out at once and the tool stays.
    [AvaloniaFact]
    public void StrikeoutChipStrikesOutTheSelectedText()
    {
        var (window, view) = Open(MakePdf("Select these words"));
        // The Hand tool selects text by dragging; switching to Strikeout with a selection applies
        // the markup at once and leaves Hand as the active tool.
        window.SetTool(Tool.Hand);
        var text = TextOn(view);
        Drag(window, view, new(text.X + 1, text.Center.Y), new(text.Center.X, text.Center.Y), new(text.Right - 1, text.Center.Y));
        Assert.NotEqual("", view.SelectedText);
        window.SetTool(Tool.Strikeout);
        Assert.Equal(CommentKind.Strikeout, Assert.Single(view.Doc.GetComments(0)).Kind);
        Assert.Equal(Tool.Hand, view.Tool);
        window.CloseWithoutAsking();
    }

    // A drag over empty paper finds no text and adds nothing.
    [AvaloniaFact]
    public void UnderlineOverEmptyPaperAddsNothing()
    {
        var (window, view) = Open(MakePdf("Text at the top"));
        window.SetTool(Tool.Underline);
        // The drag runs from y 300 to 340, well away from the line at the top of the page, so no
        // text falls under it.
        Drag(window, view, new(100, 300), new(150, 320), new(200, 340));
        Assert.Empty(view.Doc.GetComments(0));
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void AreaHighlightDragPlacesAHighlightBox()
    {
        var (window, view) = Open(MakePdf("Area"));
        window.SetTool(Tool.AreaHighlight);
        // From (100,200) to (200,260) gives a box 100 wide; a precision of 0 compares both widths
        // rounded to whole points.
        Drag(window, view, new(100, 200), new(150, 230), new(200, 260));
        var box = Assert.Single(view.Doc.GetElements(0));
        Assert.Equal(ElementKind.Highlight, box.Props.Kind);
        Assert.Equal(100, box.Props.Width, 0);
        window.CloseWithoutAsking();
    }

    // A typed note shows in the comments pane, where Edit and Del change it.
    [AvaloniaFact]
    public void NoteToolAddsTheTypedNoteAndTheCommentsPaneEditsAndDeletesIt()
    {
        var (window, view) = Open(MakePdf("Notes"));
        window.SetTool(Tool.Note);
        ClickPage(window, view, new(300, 200));
        Type(window, "Call me");
        Assert.Equal("Call me", Assert.Single(view.Doc.GetComments(0)).Text);

        ClickChip(window, "Comments");
        var row = Until(() => window.GetVisualDescendants().OfType<ListBoxItem>().FirstOrDefault(i => i.Tag is PdfComment));
        Click(window, row);
        PaneChip(window, "Edit");
        // Answer fills the dialog with that title with the new text; the next line waits until the
        // edit has reached the document.
        Answer(window, Str.BL, "Call me back");
        Until(() => view.Doc.GetComments(0).SingleOrDefault(c => c.Text == "Call me back"));
        Assert.Equal("Call me back", Row<PdfComment>(window).Text);

        // The row is looked up again here instead of reusing the earlier one.
        Click(window, window.GetVisualDescendants().OfType<ListBoxItem>().First(i => i.Tag is PdfComment));
        PaneChip(window, "Del");
        Assert.Empty(view.Doc.GetComments(0));
        window.CloseWithoutAsking();
    }

    // In the view, the selection tool drags a note to a new place.
    [AvaloniaFact]
    public void SelectionToolDragsANote()
    {
        var (window, view) = Open(MakePdfWith("Moving", d => d.AddNote(0, new PointD(300, 300), "move me")));
        window.SetTool(Tool.Select);
        // The press lands inside the note placed at (300,300), and the drag ends 50 right and 30
        // down from where it started, so the note moves to (350,330); the point in between does
        // not affect the result.
        Drag(window, view, new(310, 310), new(330, 320), new(360, 340));
        var note = Assert.Single(view.Doc.GetComments(0));
        Assert.Equal((350, 330), (Math.Round(note.Bounds.X), Math.Round(note.Bounds.Y)));
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void TextToolPlacesTheTypedText()
    {
        var (window, view) = Open(MakePdf("Text box"));
        window.SetTool(Tool.AddText);
        // The editor opens at the click; the ranges below allow up to 10 points of offset in x and
        // 15 in y between the click and the stored box.
        ClickPage(window, view, new(100, 250));
        Type(window, "Typed here");
        var box = Assert.Single(view.Doc.GetElements(0));
        Assert.Equal((ElementKind.Text, "Typed here"), (box.Props.Kind, box.Props.Text));
        // The typed text keeps its top-left at the click, where its editor was.
        Assert.InRange(box.Bounds.X, 100, 110);
        Assert.InRange(box.Bounds.Y, 250, 265);
        // Editing its text changes the box in place.
        Assert.True(view.EditSelectedText());
        Until(() => view.GetVisualDescendants().OfType<TextBox>().FirstOrDefault()).Text = "Typed again";
        view.CommitEditor();
        Assert.Equal("Typed again", Assert.Single(view.Doc.GetElements(0)).Props.Text);
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void ShapeAndInkToolsPlaceTheirElements()
    {
        var (window, view) = Open(MakePdf("Shapes"));
        ClickChip(window, "Markup");
        // Each shape is drawn at its own height, 100 wide and 40 tall, so the drags do not start
        // on an element already placed.
        foreach (var (chip, y) in new[] { ("Draw rectangle", 150), ("Draw ellipse", 210), ("Draw line", 270), ("Add arrow", 330) })
        {
            ClickChip(window, chip);
            Drag(window, view, new(100, y), new(150, y + 20), new(200, y + 40));
        }
        ClickChip(window, "Ink pen");
        Drag(window, view, new(300, 150), new(320, 190), new(350, 160), new(380, 210), new(400, 170));
        // A click, not a drag, places no box.
        ClickChip(window, "Draw rectangle");
        ClickPage(window, view, new(450, 400));
        // Order sorts by enum value, so the expected list must be written in ElementKind's
        // declared order; the missing sixth element confirms that the plain click added no
        // rectangle.
        Assert.Equal([ElementKind.Rectangle, ElementKind.Ellipse, ElementKind.Line, ElementKind.Arrow, ElementKind.Freehand],
            view.Doc.GetElements(0).Select(e => e.Props.Kind).Order());
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void StampToolPlacesAStampAtTheClick()
    {
        var (window, view) = Open(MakePdf("Stamp"));
        window.SetTool(Tool.Stamp);
        ClickPage(window, view, new(300, 300));
        var stamp = Assert.Single(view.Doc.GetElements(0));
        Assert.Equal(ElementKind.Stamp, stamp.Props.Kind);
        Assert.True(stamp.Bounds.Contains(new PointD(300, 300)));
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void LinkToolAsksForTheAddressAndAddsTheLink()
    {
        var (window, view) = Open(MakePdf("Link"));
        window.SetTool(Tool.Link);
        Drag(window, view, new(100, 300), new(150, 310), new(200, 320));
        // The bare host typed in the dialog is stored with an https scheme added.
        Answer(window, "Add link", "example.org");
        var link = Until(() => view.Doc.GetComments(0).SingleOrDefault());
        Assert.Equal((CommentKind.Link, "https://example.org"), (link.Kind, link.Uri));
        window.CloseWithoutAsking();
    }

    // With text selected, the link chip asks at once, offering the address in the text.
    [AvaloniaFact]
    public void LinkChipOverSelectedTextOffersTheAddressInIt()
    {
        var (window, view) = Open(MakePdf("Visit www.example.com today"));
        window.SetTool(Tool.Hand);
        var text = TextOn(view);
        Drag(window, view, new(text.X + 1, text.Center.Y), new(text.Center.X, text.Center.Y), new(text.Right - 1, text.Center.Y));
        window.SetTool(Tool.Link);
        // Answer given no text accepts the address already offered in the dialog.
        Answer(window, "Add link");
        var link = Until(() => view.Doc.GetComments(0).FirstOrDefault());
        Assert.Equal((CommentKind.Link, "https://www.example.com"), (link.Kind, link.Uri));
        Assert.Equal(Tool.Hand, view.Tool);
        window.CloseWithoutAsking();
    }

    // An address that is not one is refused and adds nothing.
    [AvaloniaFact]
    public void LinkWithABadAddressIsRefused()
    {
        var (window, view) = Open(MakePdf("Link"));
        window.SetTool(Tool.Link);
        Drag(window, view, new(100, 300), new(150, 310), new(200, 320));
        Answer(window, "Add link", "not an address");
        // The test waits for every owned dialog to close before checking, so the refusal has been
        // fully handled.
        Until(() => window.OwnedWindows.Count == 0);
        Assert.Empty(view.Doc.GetComments(0));
        window.CloseWithoutAsking();
    }

    // The page menu of a link edits and removes it; a click follows it after asking.
    [AvaloniaFact]
    public void LinkMenuEditsAndRemovesALinkAndAClickFollowsIt()
    {
        // The link area spans x 100 to 250 and y 300 to 330, so its centre, (175,315), is clicked.
        var area = new RectD(100, 300, 150, 30);
        var (window, view) = Open(MakePdfWith("Links", d => d.AddLink(0, area, "https://old.example")));
        var opened = new List<string>();
        // Opened addresses are collected in a list instead of being launched; the recorded one
        // ends with a slash, while the stored address is compared without one.
        window.LinkOpener = opened.Add;
        window.SetTool(Tool.Hand);
        ClickPage(window, view, area.Center);
        Answer(window, "Open");
        Until(() => opened.Count == 1);
        Assert.Equal("https://old.example/", opened[0]);

        ClickPage(window, view, area.Center, MouseButton.Right);
        // The right-click has opened the link's page menu, and the item is chosen by its header.
        MenuItem(view, qt.afi.BI());
        Answer(window, S.SaveButton, "https://new.example");
        Until(() => view.Doc.GetComments(0).SingleOrDefault(c => c.Uri == "https://new.example"));

        ClickPage(window, view, area.Center, MouseButton.Right);
        MenuItem(view, qt.afi.Bi());
        Until(() => view.Doc.GetComments(0).Count == 0);
        window.CloseWithoutAsking();
    }

    // An address found in the text becomes a real link with "keep".
    [AvaloniaFact]
    public void AddressInTheTextIsKeptAsALink()
    {
        var (window, view) = Open(MakePdf("Visit www.example.com today"));
        window.SetTool(Tool.Hand);
        // LinksOn finds the address in the page text without any stored link; the chosen menu item
        // turns it into a real link annotation.
        var found = Assert.Single(view.LinksOn(0));
        ClickPage(window, view, found.Bounds.Center, MouseButton.Right);
        MenuItem(view, qt.afi.Bh());
        var link = Until(() => view.Doc.GetComments(0).SingleOrDefault());
        Assert.Equal((CommentKind.Link, "https://www.example.com"), (link.Kind, link.Uri));
        window.CloseWithoutAsking();
    }

    static void MenuItem(DocumentView view, string header)
    {
        // Headers are compared with the localised text of the given key, so the lookup works in
        // any interface language.
        var item = Until(() => view.LinkMenu?.Items.OfType<MenuItem>().FirstOrDefault(i => (string?)i.Header == App.Loc.T(header)));
        // The Click event is raised on the item directly, with no pointer involved, and the menu
        // is then closed here.
        item.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.MenuItem.ClickEvent));
        view.LinkMenu!.Close();
        Settle();
    }

    [AvaloniaFact]
    public void AttachedFileIsSavedWithTheDocumentAndRemoved()
    {
        var (window, view) = Open(MakePdf("Attachments"));
        var file = Path.Combine(TempFolder(), "notes.txt");
        File.WriteAllText(file, "attached words");
        // Files are attached through the window's own command, skipping any file picker; the list
        // row then shows the file's name.
        window.AttachFiles(view, [file]);
        var listed = Row<PdfAttachment>(window);
        Assert.Equal("notes.txt", listed.Name);
        using (var saved = SaveAndReopen(window, view))
            Assert.Equal("attached words", System.Text.Encoding.UTF8.GetString(saved.GetAttachment(Assert.Single(saved.GetAttachments()).Index)));

        Click(window, window.GetVisualDescendants().OfType<ListBoxItem>().First(i => i.Tag is PdfAttachment));
        // The Rem chip acts on the attachment row that was clicked just before it.
        PaneChip(window, "Rem");
        Assert.Empty(view.Doc.GetAttachments());
        window.CloseWithoutAsking();
    }

    // New adds at the current page, Rename renames the chosen one, Del removes it; choosing one jumps to its page.
    [AvaloniaFact]
    public void OutlinePaneAddsRenamesAndDeletesBookmarks()
    {
        // MakePdf with two texts gives two pages; page indexes start at 0, so GoToPage(1) shows
        // the second page.
        var (window, view) = Open(MakePdf("One", "Two"));
        ClickChip(window, "Outline");
        view.GoToPage(1);
        Until(() => view.CurrentPage == 1);
        PaneChip(window, "New");
        Answer(window, qt.afi.eg(), "Second");
        // If no single bookmark appears, the pattern falls back to default and the comparison
        // fails.
        Assert.Equal(("Second", 1), Until(() => view.Doc.GetBookmarks().SingleOrDefault()) is { } b ? (b.Title, b.PageIndex) : default);

        view.GoToPage(0);
        Until(() => view.CurrentPage == 0);
        // The view is first moved back to page 0, so the change to page 1 after the click proves
        // that choosing the bookmark jumps to its page.
        Click(window, Until(() => window.GetVisualDescendants().OfType<TreeViewItem>().FirstOrDefault(i => i.Tag is BookmarkNode)));
        Until(() => view.CurrentPage == 1);
        PaneChip(window, "Rename");
        Answer(window, qt.afi.eH(), "Page two");
        Until(() => view.Doc.GetBookmarks().SingleOrDefault(n => n.Title == "Page two"));

        Click(window, Until(() => window.GetVisualDescendants().OfType<TreeViewItem>().FirstOrDefault(i => i.Tag is BookmarkNode { Title: "Page two" })));
        PaneChip(window, "Del");
        Assert.Empty(view.Doc.GetBookmarks());
        window.CloseWithoutAsking();
    }

    // The licence gate: without a licence, markup tools and pane commands change nothing.
    [AvaloniaFact]
    public void UnlicensedWindowAddsNoMarkup()
    {
        // The note is put into the file before opening, so the unlicensed window has a comment to
        // try deleting.
        var (window, view) = Open(MakePdfWith("Locked", d => d.AddNote(0, new PointD(300, 300), "kept")), licensed: false);
        window.SetTool(Tool.Highlight);
        var text = TextOn(view);
        Drag(window, view, new(text.X - 2, text.Y + 1), new(text.Right + 2, text.Bottom - 1));
        ClickChip(window, "Comments");
        Click(window, Until(() => window.GetVisualDescendants().OfType<ListBoxItem>().FirstOrDefault(i => i.Tag is PdfComment)));
        PaneChip(window, "Del");
        // The highlight drag added nothing and Del removed nothing, so the one original note is
        // all that remains.
        Assert.Equal(CommentKind.Note, Assert.Single(view.Doc.GetComments(0)).Kind);
        window.CloseWithoutAsking();
    }
}
