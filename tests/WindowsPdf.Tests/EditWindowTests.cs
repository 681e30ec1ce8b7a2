using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;
using WindowsPdf.App;
using WindowsPdf.Core;
using Xunit;
using static WindowsPdf.Tests.DialogHarness;
using static WindowsPdf.Tests.WindowHarness;

namespace WindowsPdf.Tests;

/// <summary>The Edit tab's jobs: page text, scans, pictures, whiteout, elements, stamps and web links.</summary>
public class EditWindowTests
{
    private static readonly Pointer Mouse = new(Pointer.GetNextFreeId(), PointerType.Mouse, true);

    /// <summary>
    /// Presses, moves and releases the left button over a page as a mouse does, at page points
    /// (the overlay of that page gets the events the window routes to it).
    /// </summary>
    private static void Gesture(DocumentView view, int page, params (double X, double Y)[] path)
    {
        var overlay = view.GetVisualDescendants().OfType<Canvas>()
            .Where(c => c.ClipToBounds && c.Background == Brushes.Transparent).ElementAt(page);
        Point At((double X, double Y) p) => new(p.X * view.Zoom, p.Y * view.Zoom);
        var down = new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed);
        overlay.RaiseEvent(new PointerPressedEventArgs(overlay, Mouse, overlay, At(path[0]), 0, down, KeyModifiers.None));
        foreach (var p in path.Skip(1))
            overlay.RaiseEvent(new PointerEventArgs(InputElement.PointerMovedEvent, overlay, Mouse, overlay, At(p), 0,
                new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.Other), KeyModifiers.None));
        overlay.RaiseEvent(new PointerReleasedEventArgs(overlay, Mouse, overlay, At(path[^1]), 0,
            new PointerPointProperties(RawInputModifiers.None, PointerUpdateKind.LeftButtonReleased), KeyModifiers.None, MouseButton.Left));
        Settle();
    }

    /// <summary>The document as the saved file holds it.</summary>
    private static PdfDocument Saved(DocumentView view) => PdfDocument.FromBytes(view.Doc.ToBytes());

    [AvaloniaFact]
    public void EditTextToolRewritesALineOfText()
    {
        var (window, view) = Open(MakePdf("Quarterly invoice"));
        window.SetTool(Tool.EditText);
        Gesture(view, 0, (90, 110));
        var editor = Until(() => view.GetVisualDescendants().OfType<TextBox>().FirstOrDefault());
        Assert.Equal("Quarterly invoice", editor.Text);
        editor.Text = "Yearly invoice";
        view.CommitEditor();
        Assert.Equal(1, view.ApplyStyle(size: 20));              // a size chosen next restyles the line just edited
        using var saved = Saved(view);
        Assert.Contains("Yearly invoice", saved.GetPageText(0));
        Assert.DoesNotContain("Quarterly", saved.GetPageText(0));
        Assert.Equal(20, saved.ListParagraphs(0).Single(p => p.EditText.Contains("Yearly")).FontSize, 1);
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void EditTextToolRewritesAScannedLine()
    {
        var scan = Path.Combine(TempFolder(), "scan.pdf");
        using (var doc = OcrTests.ScannedPage("Hello scanned world")) doc.Save(scan);
        var (window, view) = Open(scan);
        // The scan bar's button starts the Edit text tool, which reads the page.
        Assert.True(Until(() => window.ScanNoticeShown));
        window.ScanNoticeButton.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        var line = Until(() => view.ScanLinesOn(0).FirstOrDefault(l => l.Text.Contains("scanned")), 60);
        Gesture(view, 0, (line.Bounds.Center.X, line.Bounds.Center.Y));
        var editor = Until(() => view.GetVisualDescendants().OfType<TextBox>().FirstOrDefault());
        editor.Text = "Hello edited world";
        view.CommitEditor();
        using var saved = Saved(view);
        Assert.Contains("edited", saved.GetPageText(0));
        window.CloseWithoutAsking();
    }

    /// <summary>A picture file of that many pixels, one colour.</summary>
    private static string PictureFile(int width, int height)
    {
        var path = Path.Combine(TempFolder(), "picture.png");
        using var bitmap = new SkiaSharp.SKBitmap(width, height);
        bitmap.Erase(SkiaSharp.SKColors.Red);
        using var data = bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    [AvaloniaFact]
    public void AddImagePlacesThePictureAtTheClick()
    {
        var (window, view) = Open(MakePdf("Text"));
        window.SetTool(Tool.AddImage);
        view.PlaceImageFile(0, new PointD(100, 300), PictureFile(200, 100));
        using var saved = Saved(view);
        var picture = Assert.Single(saved.GetElements(0));
        Assert.Equal(ElementKind.Image, picture.Props.Kind);
        // 0.75 pt a pixel, the top-left at the click.
        Assert.Equal(100, picture.Bounds.X, 1);
        Assert.Equal(300, picture.Bounds.Y, 1);
        Assert.Equal(150, picture.Bounds.Width, 1);
        Assert.Equal(PdfObjectKind.Image, saved.GetObject(0, saved.CountObjects(0) - 1).Kind);
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void WhiteoutDragCoversTheArea()
    {
        var (window, view) = Open(MakePdf("Secret words"));
        window.SetTool(Tool.Whiteout);
        Gesture(view, 0, (60, 80), (160, 100), (260, 120));
        using var saved = Saved(view);
        var cover = Assert.Single(saved.GetElements(0));
        Assert.Equal(ElementKind.Whiteout, cover.Props.Kind);
        Assert.InRange(cover.Bounds.Width, 190, 210);
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void SelectedElementMovesDuplicatesAndDeletes()
    {
        var (window, view) = Open(MakePdf("Text"));
        window.SetTool(Tool.Whiteout);
        Gesture(view, 0, (100, 300), (200, 350));
        window.SetTool(Tool.Select);
        Gesture(view, 0, (150, 325), (180, 345), (200, 365));
        var moved = Assert.Single(view.Doc.GetElements(0));
        Assert.Equal((200, 365), (moved.Props.X, moved.Props.Y));
        Assert.True(view.DuplicateSelected());
        Assert.Equal(2, view.Doc.GetElements(0).Count);
        view.DeleteSelection();
        using var saved = Saved(view);
        Assert.Equal(moved.Id, Assert.Single(saved.GetElements(0)).Id);
        view.Undo();
        Assert.Equal(2, view.Doc.GetElements(0).Count);
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void DeleteTakesAStampOffOnePageAndDeleteEverywhereOffAll()
    {
        var (window, view) = Open(MakePdf("One", "Two", "Three"));
        PageStamper.Watermark(view.Doc, "DRAFT", 40, Rgba.Black, 0.3, 45);
        Assert.True(view.SelectElement(0, view.Doc.GetElements(0).Single().Id));
        view.DeleteSelection();
        Assert.Equal(2, view.Doc.CountStamps(StampKind.Watermark));
        Assert.True(view.SelectElement(1, view.Doc.GetElements(1).Single().Id));
        Assert.True(view.DeleteSelectedEverywhere());
        using var saved = Saved(view);
        Assert.Equal(0, saved.CountStamps(StampKind.Watermark));
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void WatermarkGoesOnEveryPage()
    {
        var (window, view) = Open(MakePdf("One", "Two"));
        var refused = window.StampDialog();
        Answer(window, "Stamp", "DRAFT", null, null, null, "5-7", false);
        Click(Dialog(window), "OK");                    // the range that doesn't fit is refused in words
        Finish(refused);
        var task = window.StampDialog();
        Answer(window, "Stamp", "DRAFT", null, null, null, "", false);
        Finish(task);
        using var saved = Saved(view);
        Assert.Equal(2, saved.CountStamps(StampKind.Watermark));
        Assert.Contains("DRAFT", saved.GetPageText(1));
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void HeaderFooterNumbersThePages()
    {
        var (window, view) = Open(MakePdf("One", "Two"));
        var task = window.StampTextAsync();
        Answer(window, "lk", "Page {N} of {Pages}", 4, null, "", false);
        Finish(task);
        using var saved = Saved(view);
        Assert.Contains("Page 2 of 2", saved.GetPageText(1));
        // "Bottom centre": in the middle, within the bottom margin.
        var footer = Assert.Single(saved.GetElements(1)).Bounds;
        Assert.InRange(footer.Center.X, 280, 315);
        Assert.InRange(footer.Bottom, 780, 842);
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void BatesNumbersCountOnFromTheStart()
    {
        var (window, view) = Open(MakePdf("One", "Two"));
        var task = window.InsertBates();
        Answer(window, "Add", "CASE-", "41", "4", "", 5, "", false);
        Finish(task);
        using var saved = Saved(view);
        Assert.Contains("CASE-0041", saved.GetPageText(0));
        Assert.Contains("CASE-0042", saved.GetPageText(1));
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void RemoveStampsTakesOffTheTickedKinds()
    {
        var (window, view) = Open(MakePdf("One", "Two"));
        PageStamper.Watermark(view.Doc, "DRAFT", 40, Rgba.Black, 0.3, 45);
        PageStamper.Bates(view.Doc, "B", 1, 3, "", StampPosition.BottomRight, 10, Rgba.Black);
        Assert.Equal((2, 2), (view.Doc.CountStamps(StampKind.Watermark), view.Doc.CountStamps(StampKind.Bates)));
        var task = window.DoRemoveStamps();
        Answer(window, "Remove", true, null, false);
        Finish(task);
        using var saved = Saved(view);
        Assert.Equal((0, 2), (saved.CountStamps(StampKind.Watermark), saved.CountStamps(StampKind.Bates)));
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void WebAddressesInTheTextBecomeLinks()
    {
        var (window, view) = Open(MakePdf("See https://example.com/docs or example.org for more"));
        Finish(window.DetectWebLinks());
        using var saved = Saved(view);
        Assert.Equal(["https://example.com/docs", "https://example.org"],
            saved.GetPageLinks(0).Where(l => !l.FromText).Select(l => l.Uri).Order());
        window.CloseWithoutAsking();
    }

    // ── The rules these jobs rest on ──

    [AvaloniaFact]
    public void StampsGoOnlyOnTheChosenPagesAndReplaceTheOldOnes()
    {
        var (window, view) = Open(MakePdf("One", "Two", "Three"));
        var first = window.StampDialog();
        Answer(window, "Stamp", "DRAFT", null, null, null, "2-3", false);
        Finish(first);
        Assert.Equal(2, view.Doc.CountStamps(StampKind.Watermark));
        Assert.DoesNotContain("DRAFT", view.Doc.GetPageText(0));
        // Once there are watermarks, the replace box takes the old ones off.
        var second = window.StampDialog();
        Answer(window, "Stamp", "COPY", null, null, null, "1", true);
        Finish(second);
        using var saved = Saved(view);
        Assert.Equal(1, saved.CountStamps(StampKind.Watermark));
        Assert.Contains("COPY", saved.GetPageText(0));
        Assert.DoesNotContain("DRAFT", saved.GetPageText(2));
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void RemovingBatesNumbersKeepsTheOtherAddedContent()
    {
        var (window, view) = Open(MakePdf("Own words"));
        PageStamper.Bates(view.Doc, "B", 1, 3, "", StampPosition.BottomRight, 10, Rgba.Black);
        view.Doc.AddElement(0, new ElementProps { Kind = ElementKind.Text, Text = "Typed note", X = 200, Y = 400, Width = 120, Height = 20, Size = 12, Color = Rgba.Black, Font = "Helvetica" });
        Assert.Equal(1, view.Doc.CountStamps(StampKind.Bates));
        var task = window.DoRemoveStamps();
        Answer(window, "Remove", false, false, true);
        Finish(task);
        using var saved = Saved(view);
        var text = saved.GetPageText(0);
        Assert.DoesNotContain("B001", text);
        Assert.Contains("Own words", text);
        Assert.Contains("Typed note", text);
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void WithoutALicenceTheEditCommandsChangeNothing()
    {
        var (window, view) = Open(MakePdf("One"), licensed: false);
        Finish(window.StampDialog());
        Finish(window.InsertBates());
        Finish(window.DetectWebLinks());
        window.SetTool(Tool.Whiteout);
        Gesture(view, 0, (60, 80), (260, 120));
        Assert.Empty(view.Doc.GetElements(0));
        Assert.False(view.Doc.IsModified);
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void RunningAddWebLinksAgainAddsNoSecondLink()
    {
        var (window, view) = Open(MakePdf("Visit www.example.org today"));
        Finish(window.DetectWebLinks());
        Finish(window.DetectWebLinks());
        Assert.Single(view.Doc.GetPageLinks(0), l => !l.FromText);
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void AddressesOnAScannedPageAreReadAndLinked()
    {
        var scan = Path.Combine(TempFolder(), "scan.pdf");
        using (var doc = OcrTests.ScannedPage("Visit www.example.org today")) doc.Save(scan);
        var (window, view) = Open(scan);
        Finish(window.DetectWebLinks());
        Finish(window.DetectWebLinks());
        using var saved = Saved(view);
        var link = Assert.Single(saved.GetPageLinks(0));
        Assert.Contains("example.org", link.Uri);
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void AWrappedParagraphEditsAsOneBlock()
    {
        var path = Path.Combine(TempFolder(), "para.pdf");
        using (var doc = PdfDocument.CreateBlank(595, 842))
        {
            doc.AddText(0, "The first line of a paragraph", 72, 100, new TextStyle(14, Rgba.Black, "Helvetica"));
            doc.AddText(0, "and the second line of it", 72, 117, new TextStyle(14, Rgba.Black, "Helvetica"));
            doc.Save(path);
        }
        var (window, view) = Open(path);
        var para = Assert.Single(view.Doc.ListParagraphs(0));
        Assert.Equal(2, para.LineCount);
        window.SetTool(Tool.EditText);
        Gesture(view, 0, (para.Bounds.X + 20, para.Bounds.Y + 5));
        var editor = Until(() => view.GetVisualDescendants().OfType<TextBox>().FirstOrDefault());
        Assert.Contains("second line", editor.Text);
        editor.Text = "One new sentence";
        view.CommitEditor();
        using var saved = Saved(view);
        Assert.Contains("One new sentence", saved.GetPageText(0));
        Assert.DoesNotContain("second line", saved.GetPageText(0));
        window.CloseWithoutAsking();
    }
}
