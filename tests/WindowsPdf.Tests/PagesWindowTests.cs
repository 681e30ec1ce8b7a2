/*
 * Drives the main window headlessly through its measuring tools and page commands, then reads the
 * outcome back from the document model. A test opens a generated PDF with Open and triggers
 * commands through Ribbon, a dialog answered by RibbonDialog, or simulated mouse and key input. It
 * waits with Settle or Until, then checks page text, page sizes, text rectangles and the frames
 * the view lays out. OnPage turns a page coordinate into the window point where it is drawn, so
 * ClickAt and Drag land on a known spot of a page. Tests close their windows with
 * CloseWithoutAsking, so unsaved edits raise no prompt.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using WindowsPdf.App;
using WindowsPdf.Core;
using Xunit;
using static WindowsPdf.Tests.DialogHarness;
using static WindowsPdf.Tests.WindowHarness;

namespace WindowsPdf.Tests;

/// <summary>The Measure and Pages tabs and the thumbnail menu, run through the window's own commands.</summary>
public class PagesWindowTests
{
    // ----- helpers ------------------------------------------------------------------------------

    static Point Centre(Window window, Control c) =>
        c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), window)!.Value;

    /// <summary>
    /// A move, press and release at one point, then Settle so the window handles the click before
    /// the test reads any state.
    /// </summary>
    static void ClickAt(MainWindow window, Point at)
    {
        // The pointer is moved there first, so the press arrives where a real pointer would
        // already be resting.
        window.MouseMove(at);
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        Settle();
    }

    /// <summary>Where page point (x, y) of a page shows in the window.</summary>
    static Point OnPage(MainWindow window, DocumentView view, int page, double x, double y) =>
        (Point)Until<object>(() => view.PagePointIn(window, page, new PointD(x, y)));

    /// <summary>
    /// A press-drag-release gesture. The intermediate moves carry the left-button modifier so
    /// handlers see the button held between press and release.
    /// </summary>
    static void Drag(MainWindow window, Point from, Point to)
    {
        window.MouseMove(from);
        window.MouseDown(from, MouseButton.Left);
        // This midpoint gives the drag a move event of its own before the end point; from (100,
        // 200) to (300, 400) it passes through (200, 300).
        window.MouseMove(new Point((from.X + to.X) / 2, (from.Y + to.Y) / 2), RawInputModifiers.LeftMouseButton);
        window.MouseMove(to, RawInputModifiers.LeftMouseButton);
        window.MouseUp(to, MouseButton.Left);
        Settle();
    }

    /// <summary>The page frames the view shows, in page units (width, height).</summary>
    static SizeD[] Frames(DocumentView view)
    {
        // Layout must be current before bounds are read, or a page just added or resized would
        // still show its old frame.
        Settle();
        // Frames are recognised as clipping canvases whose background is the shared Transparent
        // brush instance. Dividing by zoom gives page units: a 893-pixel-wide frame at zoom 1.5
        // gives 595.
        return view.GetVisualDescendants().OfType<Canvas>().Where(c => c.ClipToBounds && c.Background == Avalonia.Media.Brushes.Transparent)
            .Select(c => new SizeD(Math.Round(c.Bounds.Width / view.Zoom), Math.Round(c.Bounds.Height / view.Zoom))).ToArray();
    }

    /// <summary>A frame shows a page of that size (within layout rounding at the view's zoom).</summary>
    static void AssertFrame(SizeD page, SizeD frame)
    {
        // ±3 page units absorb layout rounding, so for an 842-point page any frame from 839 to 845
        // passes.
        Assert.InRange(frame.Width, page.Width - 3, page.Width + 3);
        Assert.InRange(frame.Height, page.Height - 3, page.Height + 3);
    }

    /// <summary>The pages' text, first line of each, in page order.</summary>
    static string[] Texts(PdfDocument doc) =>
        Enumerable.Range(0, doc.PageCount).Select(i => doc.GetPageText(i).Trim()).ToArray();

    /// <summary>Runs a ribbon command whose dialog the test answers; waits until the result is there.</summary>
    static void RibbonDialog(MainWindow window, string tab, string caption, string button, params object?[] inputs)
    {
        // The ribbon command opens the dialog and Answer fills its inputs in order and presses the
        // named button. Settle then lets the command's result reach the document.
        Ribbon(window, tab, caption);
        Answer(window, button, inputs);
        Settle();
    }

    // ----- E. Measuring ------------------------------------------------------------------------

    [AvaloniaFact]
    public void DistanceToolMeasuresTwoClickedPoints()
    {
        // Open returns both the window and the view showing the new document.
        var (window, view) = Open(MakePdf("Plan"));
        Ribbon(window, "Measure", "Distance");
        // Two clicks on the same baseline, 244 − 100 = 144 page points apart.
        ClickAt(window, OnPage(window, view, 0, 100, 200));
        ClickAt(window, OnPage(window, view, 0, 244, 200));
        var m = Assert.Single(view.Measurements);
        // The measurement is stored in page points, independent of the display scale.
        Assert.Equal(144, MeasureScale.Length(m.Points), 0);
        // With the default scale, 144 points is 2 inches, 144 / 72 × 25.4 = 50.8 mm, formatted
        // with one decimal in the current culture.
        Assert.Equal((50.8).ToString("N1") + " mm", m.Text(view.Scale));
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void ScaleFromTheLastMeasurementAndViewAids()
    {
        var (window, view) = Open(MakePdf("Plan"));
        Ribbon(window, "Measure", "Distance");
        ClickAt(window, OnPage(window, view, 0, 100, 200));
        ClickAt(window, OnPage(window, view, 0, 244, 200));
        // Method: from the last measurement; that line stands for 2 m. (Each combo box holds a
        // hidden text box of its own, which the harness counts too: hence the nulls.)
        RibbonDialog(window, "Measure", "Set scale", "Set scale", 1, null, null, null, null, "2", Array.IndexOf(MeasureScale.Units, "m"));
        // Wait for the scale to land on the view before formatting with it.
        Until(() => view.Scale.Unit == "m");
        // The 144-point line now stands for 2 m, so it reads "2.00 m" with two decimals.
        Assert.Equal((2.0).ToString("N2") + " m", view.Measurements[0].Text(view.Scale));
        // Each of these three commands toggles one view flag; pressed once each, all three end up
        // on.
        Ribbon(window, "Measure", "Ruler");
        Ribbon(window, "Measure", "Grid");
        Ribbon(window, "Measure", "Snap to grid");
        Assert.True(view.ShowRuler && view.ShowGrid && view.SnapToGrid);
        window.CloseWithoutAsking();
    }

    // ----- F. Pages -----------------------------------------------------------------------------

    [AvaloniaFact]
    public void InsertBlankPageAddsALetterPageAfterTheCurrentOne()
    {
        var (window, view) = Open(MakePdf("One", "Two"));
        // The trailing 1 is the dialog's input; it inserts one page after page 0, the current
        // page.
        RibbonDialog(window, "Pages", "Insert blank page", qt.afi.On(), 1);
        Until(() => view.Doc.PageCount == 3);
        // A blank page has no text, so it appears as "" between the two original pages.
        Assert.Equal(["One", "", "Two"], Texts(view.Doc));
        // 612 × 792 points is US Letter (8.5 × 11 in at 72 points per inch), unlike the 595 × 842
        // pages MakePdf produces.
        Assert.Equal(new SizeD(612, 792), view.Doc.GetPageSize(1));
        Assert.Equal(3, Frames(view).Length);           // the view lays the new page out too
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void DeleteCurrentPageRemovesIt()
    {
        var (window, view) = Open(MakePdf("One", "Two", "Three"));
        // Settle lets the view register page 1 as current before the command reads it, so "Two" is
        // the page removed.
        view.GoToPage(1);
        Settle();
        Ribbon(window, "Pages", "Delete current page");
        Assert.Equal(["One", "Three"], Texts(view.Doc));
        // The view drops the deleted page's frame as well as the model's page.
        Assert.Equal(2, Frames(view).Length);
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void RotateRightTurnsTheCurrentPage()
    {
        var (window, view) = Open(MakePdf("One"));
        Ribbon(window, "Pages", "Rotate right");
        // Rotating right swaps the A4 page's width and height, from 595 × 842 to 842 × 595.
        Assert.Equal(new SizeD(842, 595), view.Doc.GetPageSize(0));
        AssertFrame(new SizeD(842, 595), Assert.Single(Frames(view)));
        // A round trip through bytes shows the rotation is kept in the saved file, not only in the
        // view.
        using var saved = PdfDocument.FromBytes(view.Doc.ToBytes());
        Assert.Equal(new SizeD(842, 595), saved.GetPageSize(0));
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void PageDownAndThumbnailDragReorderPages()
    {
        var (window, view) = Open(MakePdf("One", "Two", "Three"));
        // The current page 0 moves one place down, and the current page follows it to index 1.
        Ribbon(window, "Pages", "Page down (page)");
        Assert.Equal(["Two", "One", "Three"], Texts(view.Doc));
        Assert.Equal(1, view.CurrentPage);
        // Drag the third thumbnail onto the first.
        var first = Until(() => window.ThumbContainer(0));
        var third = Until(() => window.ThumbContainer(2));
        // Dropping "Three" (now at index 2) onto the first slot turns Two, One, Three into Three,
        // Two, One.
        Drag(window, Centre(window, third), Centre(window, first));
        Assert.Equal(["Three", "Two", "One"], Texts(view.Doc));
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void CropToolSetsTheVisibleArea()
    {
        var (window, view) = Open(MakePdf("One"));
        Ribbon(window, "Pages", "Crop");
        // Page points (50, 60) to (350, 460) span a 300 × 400 rectangle, which becomes the page's
        // visible size.
        Drag(window, OnPage(window, view, 0, 50, 60), OnPage(window, view, 0, 350, 460));
        var size = view.Doc.GetPageSize(0);
        Assert.Equal(300, size.Width, 0);
        Assert.Equal(400, size.Height, 0);
        // The words 100 points from the top were inside the dragged area, so they stay in view.
        Assert.NotEmpty(view.Doc.TextRectsIn(0, new RectD(0, 0, 300, 400)));
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void SetMediaBoxResizesThePage()
    {
        var (window, view) = Open(MakePdf("One", "Two"));
        // The dialog takes width and height in millimetres.
        RibbonDialog(window, "Pages", "Set media box...", "Apply", "100", "150");
        // The wait ends once the A4 width of 595 points drops, which means the new box has been
        // applied.
        Until(() => view.Doc.GetPageSize(0).Width < 300);
        // 100 mm is 100 × 72 / 25.4 ≈ 283.5 points and 150 mm ≈ 425.2 points; one decimal of
        // precision is checked.
        Assert.Equal(100 * 72 / 25.4, view.Doc.GetPageSize(0).Width, 1);
        Assert.Equal(150 * 72 / 25.4, view.Doc.GetPageSize(0).Height, 1);
        // Only the current page is resized; page 1 keeps its A4 size.
        Assert.Equal(new SizeD(595, 842), view.Doc.GetPageSize(1));
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void ReplacePagePutsTheChosenFilesFirstPageInPlace()
    {
        var other = MakePdf("New A", "New B");
        var (window, view) = Open(MakePdf("One", "Two", "Three"));
        view.GoToPage(1);
        Settle();
        // The replace command is called directly with the chosen path, bypassing the file picker;
        // Finish waits for its task.
        Finish(window.ReplaceSelectedPage([other]));
        // Only the first page of the chosen file ("New A") is used, and it takes the place of
        // current page 1.
        Assert.Equal(["One", "New A", "Three"], Texts(view.Doc));
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void ExtractPagesOpensThemAsANewDocument()
    {
        var (window, view) = Open(MakePdf("One", "Two", "Three"));
        // The range is one-based, so "2-3" selects the second and third pages.
        RibbonDialog(window, "Pages", "Extract pages...", "Extract", "2-3");
        // The extracted pages open as a new view; the wait ends once the current view is no longer
        // the source.
        var extracted = Until(() => window.CurrentView != view ? window.CurrentView : null);
        Assert.Equal(["Two", "Three"], Texts(extracted.Doc));
        // Extracting copies pages; the source document keeps all three.
        Assert.Equal(3, view.Doc.PageCount);
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void SplitWritesFilesOfTheChosenPageCount()
    {
        var folder = TempFolder();
        var (window, _) = Open(MakePdf("One", "Two", "Three"));
        // The split task waits on a dialog, so it is started first and its dialog answered before
        // Finish awaits it.
        var task = window.SplitEvery(folder);
        // "2" is the page count per output file: three pages give files of 2 and 1 pages.
        Answer(window, qt.afi.mf(), "2");
        Finish(task);
        // Files are sorted by name so the parts are read in page order; each is opened and
        // disposed after its text is read.
        var parts = Directory.GetFiles(folder).Order().Select(f => { using var d = PdfDocument.Open(f); return Texts(d); }).ToList();
        Assert.Equal(2, parts.Count);
        Assert.Equal(["One", "Two"], parts[0]);
        Assert.Equal(["Three"], parts[1]);
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void MergeJoinsTheOpenDocumentAndAChosenFile()
    {
        var other = MakePdf("Four", "Five");
        var (window, view) = Open(MakePdf("One", "Two", "Three"));
        // Merging with a document open puts the open document's pages first and the chosen file's
        // pages after it, in a new view.
        Finish(window.Merge([other]));
        var merged = Until(() => window.CurrentView != view ? window.CurrentView : null);
        Assert.Equal(["One", "Two", "Three", "Four", "Five"], Texts(merged.Doc));
        // The merged document has not been saved yet, so it counts as modified.
        Assert.True(merged.Doc.IsModified);
        window.CloseWithoutAsking();
    }

    // ----- rules these jobs rest on ---------------------------------------------------------------

    [AvaloniaFact]
    public void AreaPerimeterAndSnapRules()
    {
        var (window, view) = Open(MakePdf("Plan", "Second"));
        // An area: three corners, the last one double-clicked, closes a ring and reads its boundary too.
        Ribbon(window, "Measure", "Area");
        // Corners (100, 100), (172, 100), (172, 172) form a right triangle with legs of 72 points.
        ClickAt(window, OnPage(window, view, 0, 100, 100));
        ClickAt(window, OnPage(window, view, 0, 172, 100));
        var corner = OnPage(window, view, 0, 172, 172);
        ClickAt(window, corner);
        // A second click on the same corner acts as the double-click that closes the ring.
        ClickAt(window, corner);
        var area = Assert.Single(view.Measurements);
        // Triangle area is 72 × 72 / 2 = 2592 square points.
        Assert.Equal(72 * 72 / 2.0, MeasureScale.Area(area.Points), 0);
        // The text is the area followed by the boundary length in parentheses: 72 + 72 + 72√2 ≈
        // 245.8 points, both formatted by the view's scale.
        Assert.Equal(view.Scale.FormatArea(72 * 72 / 2.0) + " (" + view.Scale.FormatLength(144 + Math.Sqrt(2) * 72) + ")", area.Text(view.Scale));
        // A perimeter finished by Enter with a single point is dropped; Esc drops one in progress.
        Ribbon(window, "Measure", "Perimeter");
        ClickAt(window, OnPage(window, view, 0, 300, 300));
        // Enter after a single point finishes nothing: a one-point perimeter is dropped.
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        ClickAt(window, OnPage(window, view, 0, 300, 300));
        // Esc discards the perimeter begun by the click before it.
        window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        // This click starts a new perimeter that is still in progress, so it is not yet counted
        // among the measurements.
        ClickAt(window, OnPage(window, view, 0, 350, 300));
        Settle();
        // Only the area from above is stored.
        Assert.Single(view.Measurements);
        // Esc clears the unfinished perimeter before the next tool is chosen.
        window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        // With snap on, clicked points land on the grid; a drag of a distance finishes it on release.
        Ribbon(window, "Measure", "Snap to grid");
        Ribbon(window, "Measure", "Distance");
        // Releasing the drag finishes the distance with two points, without a second click.
        Drag(window, OnPage(window, view, 0, 60, 90), OnPage(window, view, 0, 200, 90));
        var line = view.Measurements[^1];
        Assert.Equal(2, line.Points.Count);
        foreach (var p in line.Points)
        {
            // A snapped coordinate is a whole multiple of the grid step, checked to six decimals.
            Assert.Equal(Math.Round(p.X / DocumentView.GridStep) * DocumentView.GridStep, p.X, 6);
            Assert.Equal(Math.Round(p.Y / DocumentView.GridStep) * DocumentView.GridStep, p.Y, 6);
        }
        // Clearing page 0 removes the area and the snapped line, leaving none shown.
        Ribbon(window, "Measure", "Clear this page");
        Assert.Empty(view.Measurements);
        // A perimeter in progress is drawn on its own page only, not on the next page shown: three
        // dots, its two points and the moving end.
        view.SetZoom(0.3);
        Ribbon(window, "Measure", "Perimeter");
        // Points near the page bottom (y = 700) keep the perimeter close to where the next page
        // begins.
        ClickAt(window, OnPage(window, view, 0, 100, 700));
        ClickAt(window, OnPage(window, view, 0, 200, 700));
        // The ellipses are counted across the whole view, so extra dots drawn on another page
        // would fail this.
        Assert.Equal(3, view.GetVisualDescendants().OfType<Avalonia.Controls.Shapes.Ellipse>().Count());
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void ScaleFromAPageLengthGoesToEveryViewAndRefusesZero()
    {
        var (window, first) = Open(MakePdf("Plan A"));
        window.OpenFile(MakePdf("Plan B"));
        // A second document opens in its own view, so the scale change can be checked on both.
        var second = Until(() => window.CurrentView != first ? window.CurrentView : null);
        // No measurement yet: page length, page unit, real length, real unit (hidden text boxes as above).
        RibbonDialog(window, "Measure", "Set scale", "Set scale", "10", null, null, "1", Array.IndexOf(MeasureScale.Units, "m"));
        Until(() => first.Scale.Unit == "m");
        // 10 mm on the page is 10 × 72 / 25.4 ≈ 28.35 points standing for 1 m, so one point is
        // about 0.0353 m.
        Assert.Equal(1 / (10 * 72 / 25.4), first.Scale.UnitsPerPoint, 9);
        // The new scale is applied to every open view, not only the current one.
        Assert.Equal(first.Scale, second.Scale);
        // A zero length is refused with a message, and the scale stays.
        RibbonDialog(window, "Measure", "Set scale", "Set scale", "0");
        Click(Dialog(window), "OK");
        Assert.Equal(first.Scale, second.Scale);
        Assert.Equal("m", second.Scale.Unit);
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void PageEditsNeedALicence()
    {
        // The same document opened without a licence; the page commands below are attempted and
        // must leave it untouched.
        var (window, view) = Open(MakePdf("One", "Two"), licensed: false);
        Ribbon(window, "Pages", "Delete current page");
        Ribbon(window, "Pages", "Page down (page)");
        Ribbon(window, "Pages", "Rotate right");
        // The tasks are awaited directly: without a licence they finish without a dialog to
        // answer.
        Finish(window.ReplaceSelectedPage([MakePdf("New")]));
        Finish(window.SplitEvery(TempFolder()));
        Assert.Equal(["One", "Two"], Texts(view.Doc));
        Assert.Equal(new SizeD(595, 842), view.Doc.GetPageSize(0));
        // No edit was applied, so there is nothing unsaved.
        Assert.False(view.Doc.IsModified);
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void MovesStopAtTheEndsTheLastPageStaysAndUndoPutsBack()
    {
        var (window, view) = Open(MakePdf("One", "Two"));
        // Page up on the first page is a no-op.
        Ribbon(window, "Pages", "Page up (page)");
        Assert.Equal(["One", "Two"], Texts(view.Doc));
        view.GoToPage(1);
        Settle();
        // Page down on the last page is a no-op.
        Ribbon(window, "Pages", "Page down (page)");
        Assert.Equal(["One", "Two"], Texts(view.Doc));
        Ribbon(window, "Pages", "Page up (page)");
        Assert.Equal(["Two", "One"], Texts(view.Doc));
        // Undo reverses the one reorder that happened.
        view.Undo();
        Settle();
        Assert.Equal(["One", "Two"], Texts(view.Doc));
        // The only page of a document is not deleted.
        var (single, only) = Open(MakePdf("Alone"));
        // Deleting the only page is refused, so a document never ends up with zero pages.
        Ribbon(single, "Pages", "Delete current page");
        Assert.Equal(["Alone"], Texts(only.Doc));
        single.CloseWithoutAsking();
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void ResizeScalesTheContentWhenAsked()
    {
        var (window, view) = Open(MakePdf("Scaled text"));
        // Text position before resizing, searched over the whole A4 page.
        var before = view.Doc.TextRectsIn(0, new RectD(0, 0, 595, 842))[0];
        // 105 × 148.5 mm is half of A4 (210 × 297 mm) in each direction; the trailing true asks
        // for the content to be scaled too.
        RibbonDialog(window, "Pages", "Set media box...", "Apply", "105", "148.5", true);
        Until(() => view.Doc.GetPageSize(0).Width < 300);
        // The new page is about 297.6 × 421 points, so the search area is the resized page.
        var after = view.Doc.TextRectsIn(0, new RectD(0, 0, 298, 421))[0];
        // Scaled content halves in step with the page: x and width both shrink by a factor of 2.
        Assert.Equal(before.X / 2, after.X, 0);
        Assert.Equal(before.Width / 2, after.Width, 0);
        // The view's frame follows the new size as well.
        AssertFrame(view.Doc.GetPageSize(0), Assert.Single(Frames(view)));
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void ExtractRefusesABadRangeAndSplitInOneFileKeepsTheName()
    {
        var (window, view) = Open(MakePdf("One", "Two"));
        // Pages 5-9 do not exist in a two-page document, so a message dialog refuses the range.
        RibbonDialog(window, "Pages", "Extract pages...", "Extract", "5-9");
        Click(Dialog(window), "OK");
        // No new view was opened by the refused extract.
        Assert.Single(window.OpenViews);
        var folder = TempFolder();
        var task = window.SplitEvery(folder);
        // A count of 10 exceeds the two pages, so a single file holds both.
        Answer(window, qt.afi.mf(), "10");
        Finish(task);
        var only = Assert.Single(Directory.GetFiles(folder));
        // The single output file is named "input".
        Assert.Equal("input", Path.GetFileNameWithoutExtension(only));
        using var part = PdfDocument.Open(only);
        Assert.Equal(["One", "Two"], Texts(part));
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void MergeTakesTwoFilesInOrderButNotOneAlone()
    {
        var window = NewWindow();
        // With no document open, the merge opens a new view whose pages follow the order of the
        // given files.
        Finish(window.Merge([MakePdf("B1"), MakePdf("A1", "A2")]));
        var merged = Until(() => window.CurrentView);
        Assert.Equal(["B1", "A1", "A2"], Texts(merged.Doc));
        window.CloseWithoutAsking();
        var empty = NewWindow();
        // A single file alone is refused with a message, which the test dismisses before awaiting
        // the task.
        var task = empty.Merge([MakePdf("Alone")]);
        Click(Dialog(empty), "OK");
        Finish(task);
        // The refused merge opened no view.
        Assert.Null(empty.CurrentView);
        empty.CloseWithoutAsking();
    }
}
