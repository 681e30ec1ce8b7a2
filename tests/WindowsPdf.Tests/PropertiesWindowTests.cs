/*
 * Drives the properties panel through the window and checks where its edits land: on a selected
 * element, in a tool's defaults, or in the font list. Tests place text elements with Place, which
 * goes through view.Mutate as one undoable edit, select them, then change panel controls directly
 * or by a simulated click on a colour swatch. The result is read from the document, in one test
 * after saving and reopening the file, to show the edit reached the right element and was stored.
 */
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

/// <summary>The properties panel through the window: restyling a selection or a tool's defaults, and fonts.</summary>
public class PropertiesWindowTests
{
    // ---- Restyle the selection or a tool's defaults ----------------------------------------------

    [AvaloniaFact]
    public void SelectedTextBoxTakesTheFontSizeAndColourPickedInThePanel()
    {
        var (window, view) = Open(MakePdf("Page"));
        var box = Place(view, "Styled box", 200);
        Assert.True(view.SelectElement(0, box.Id));
        Settle();
        var panel = window.Panel;
        // An installed font (the list is completed off the UI thread).
        string font = Until(() => panel.FontPicker.FontNames.FirstOrDefault(n => FontLibrary.All.Any(f => f.Name == n && f.Source == FontSource.System)));

        panel.FontPicker.Select(font, raise: true);             // what choosing it in the list does
        // The size list holds strings, so "18" is selected as text.
        panel.SizePicker.SelectedItem = "18";
        ClickSwatch(window, panel, new Rgba(37, 99, 235, 255));  // the first colour row is the text's

        // Saved and reopened, so the check covers what is written to the file, not only the
        // in-memory element.
        var saved = Path.Combine(TempFolder(), "styled.pdf");
        view.Doc.Save(saved);
        // The window is closed before the saved file is opened.
        window.CloseWithoutAsking();
        using var back = PdfDocument.Open(saved);
        var props = Assert.Single(back.GetElements(0)).Props;
        // Font, size and colour are compared as one tuple so a failure shows all three.
        Assert.Equal((font, 18f, new Rgba(37, 99, 235, 255)), (props.Font, props.Size, props.Color));
    }

    /// <summary>The extra swatch shows a colour from no palette, and clicking it keeps that colour.</summary>
    [AvaloniaFact]
    public void CustomSwatchKeepsTheColourItShows()
    {
        var (window, view) = Open(MakePdf("Page"));
        var box = Place(view, "Own colour", 200);
        // A colour from no palette, set on the box as an undoable edit before it is selected.
        var own = new Rgba(90, 40, 10, 255);
        Assert.True(view.Mutate(() => view.Doc.UpdateElement(0, box.Id, box.Props with { Color = own }), 0));
        Assert.True(view.SelectElement(0, box.Id));
        Settle();
        // ClickSwatch matches on RGB only, so the first swatch showing this colour is the extra
        // one.
        ClickSwatch(window, window.Panel, own);
        Assert.Equal(own, view.Doc.GetElement(0, box.Id)!.Props.Color);
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void ToolDefaultsEditedInThePanelAreWhatTheToolDrawsNext()
    {
        var (window, view) = Open(MakePdf("Page"));
        window.SetTool(Tool.Rect);
        // The option control is looked up by its label followed by " value".
        var thickness = Assert.IsType<TextBox>(window.Panel.Option(Strings.Prop_LineThickness + " value"));

        thickness.Text = "4";
        // Enter, raised straight on the text box, commits the typed value.
        thickness.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });

        // The rectangle default now has a stroke width of 4.
        Assert.Equal(4, window.ToolOptions.DefaultFor(ElementKind.Rectangle).StrokeWidth);
        Assert.Empty(view.Doc.GetElements(0));                  // a default, not an edit of the page
        window.CloseWithoutAsking();
    }

    /// <summary>Text typed in the panel is written to the element it was typed for, even when another is selected at once.</summary>
    [AvaloniaFact]
    public void PendingTextEditLandsOnItsOwnElementWhenTheSelectionMoves()
    {
        var (window, view) = Open(MakePdf("Page"));
        // The two boxes sit at different heights (200 and 400) so they do not overlap.
        var first = Place(view, "First", 200);
        var second = Place(view, "Second", 400);
        view.SelectElement(0, first.Id);
        Settle();

        var text = Assert.IsType<TextBox>(window.Panel.Option(Strings.Prop_Text));
        text.Text = "First, edited";                            // waits 280 ms to commit
        Settle();
        // Selection moves to the second box while the typed text may still be waiting to commit.
        view.SelectElement(0, second.Id);
        Settle();

        // The edit reached the element it was typed for, and the newly selected element is
        // unchanged.
        Assert.Equal("First, edited", view.Doc.GetElement(0, first.Id)!.Props.Text);
        Assert.Equal("Second", view.Doc.GetElement(0, second.Id)!.Props.Text);
        window.CloseWithoutAsking();
    }

    /// <summary>Switching to a tab whose selected comment has the same page, index and kind edits that tab's comment.</summary>
    [AvaloniaFact]
    public void CommentEditLandsInTheTabShownAfterASwitch()
    {
        var (window, first) = Open(MakePdf("First"));
        window.OpenFile(MakePdf("Second"));
        var second = Until(() => window.CurrentView != first ? window.CurrentView : null);
        // Each tab gets one note at page 0, index 0, so the two selected comments have identical
        // page, index and kind.
        foreach (var view in new[] { second, first })
        {
            Click(window, view);
            Assert.True(view.Mutate(() => view.Doc.AddNote(0, new PointD(300, 300), "note"), 0));
            Assert.True(view.SelectComment(0, 0));
            Settle();
        }
        // The loop left the first tab in front; switching back to the second makes it the tab the
        // panel edits.
        Click(window, second);

        var text = Assert.IsType<TextBox>(window.Panel.Option(WindowsPdf.App.Localization.Str.CommentText));
        text.Text = "edited";
        Settle();
        // Flush commits the pending edit at once instead of waiting for its delay.
        window.Panel.Flush();
        Settle();

        Assert.Equal("edited", second.Doc.GetComments(0)[0].Text);
        // The comment with the same page, index and kind in the other tab keeps its text.
        Assert.Equal("note", first.Doc.GetComments(0)[0].Text);
        window.CloseWithoutAsking();

        // Brings a view forward by clicking the tab item that holds it.
        static void Click(MainWindow window, DocumentView view) =>
            ClickControl(window, window.GetVisualDescendants().OfType<TabItem>().First(t => t.Content == view));
    }

    // ---- Choose and import fonts ----------------------------------------------------------------

    [AvaloniaFact]
    public void ImportedFontIsListedAndChosenInThePickerAndAFileThatIsNoFontIsReported()
    {
        // ImportDirectory is static; a temporary folder replaces it during the test and the
        // finally block restores it for other tests.
        string saved = FontLibrary.ImportDirectory;
        FontLibrary.ImportDirectory = TempFolder();
        try
        {
            var (window, _) = Open(MakePdf("Page"));
            var folder = TempFolder();
            var font = Path.Combine(folder, "Imported.ttf");
            // Refresh loads the system fonts, so one of them can be copied below.
            FontLibrary.Refresh(true);
            // A real installed font file is copied so the import has a genuine TrueType file to
            // take.
            File.Copy(FontLibrary.All.First(f => f.Source == FontSource.System).Path!, font);
            var bogus = Path.Combine(folder, "Bogus.ttf");
            File.WriteAllText(bogus, "not a font");
            string name = FontLibrary.ReadName(font)!;

            // Importing runs as a task that waits on a report dialog, so the dialog is read and
            // dismissed before the task is finished.
            var import = window.Panel.ImportFonts(window, [font, bogus]);
            var report = Dialog(window);
            // The report names the file that could not be read as a font.
            Assert.Contains(report.GetVisualDescendants().OfType<TextBlock>(), t => t.Text?.Contains("Bogus.ttf") == true);
            Click(report, "OK");
            Finish(import);

            Assert.Contains(FontLibrary.All, f => f.Name == name && f.Source == FontSource.Imported);
            // The imported font is copied into the import directory under its file name.
            Assert.True(File.Exists(Path.Combine(FontLibrary.ImportDirectory, "Imported.ttf")));
            Assert.Contains(name, window.Panel.FontPicker.FontNames);
            // The picker lists the imported font and makes it the current choice.
            Assert.Equal(name, window.Panel.FontPicker.Current);
            window.CloseWithoutAsking();
        }
        finally { FontLibrary.ImportDirectory = saved; }
    }

    // ---- helpers -------------------------------------------------------------------------------

    static ElementInfo Place(DocumentView view, string text, double y)
    {
        // The new element is captured inside the Mutate lambda, which adds it to page 0 as one
        // undoable edit.
        ElementInfo? placed = null;
        Assert.True(view.Mutate(() => placed = view.Doc.AddElement(0,
            new ElementProps { Kind = ElementKind.Text, Text = text, X = 200, Y = y, Width = 160, Height = 40 }), 0));
        return placed!;
    }

    /// <summary>Clicks, with the mouse, the first swatch of that colour in the panel.</summary>
    static void ClickSwatch(Window window, PropertiesPanel panel, Rgba colour)
    {
        // Swatches are picked out as 18-wide borders whose solid brush matches the colour's red,
        // green and blue; alpha is ignored.
        var swatch = panel.GetVisualDescendants().OfType<Border>().First(b => b.Width == 18
            && b.Background is ISolidColorBrush { Color: var c } && (c.R, c.G, c.B) == (colour.R, colour.G, colour.B));
        // The panel may need scrolling; bringing the swatch into view and settling gives it a
        // position in the window.
        swatch.BringIntoView();
        Settle();
        // (9, 9) is the centre of an 18 × 18 swatch.
        var at = swatch.TranslatePoint(new Point(9, 9), window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        Settle();
    }
}
