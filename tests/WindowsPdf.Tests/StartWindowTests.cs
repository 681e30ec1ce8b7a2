/*
 * Drives the main window from start-up through opening, navigation, zoom, recent files, closing,
 * saving, undo and redo, and search. A test builds a window with Window, Open or NewWindow, then
 * sends keys, ribbon commands and clicks, and checks the current view, status text, the
 * recent-files list and files on disk. File pickers are answered by Picker: it puts its own
 * storage-provider factory into Avalonia's service locator by reflection, and StartPickerProxy
 * hands out queued paths per window. A picker answer must be queued before the command that opens
 * the picker.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using WindowsPdf.App;
using WindowsPdf.Core;
using Xunit;
using static WindowsPdf.Tests.DialogHarness;
using static WindowsPdf.Tests.WindowHarness;
using Loc = WindowsPdf.App.Loc;

namespace WindowsPdf.Tests;

/// <summary>
/// Starting the window, opening, viewing, navigating and zooming, recent files, closing tabs,
/// saving, undo and redo, and finding text: run through the window's own commands.
/// </summary>
public class StartWindowTests
{
    // ----- helpers ------------------------------------------------------------------------------

    /// <summary>
    /// Answers a window's open and save pickers with the paths a test gives, as a user picking
    /// them would; unanswered pickers give nothing, as the headless platform does. The storage
    /// interfaces can't be implemented in C#, so the provider is a runtime proxy handing out
    /// Avalonia's own file items.
    /// </summary>
    private static class Picker
    {
        /// <summary>
        /// Answers are queued per window; the weak table lets an entry go when its window is
        /// collected.
        /// </summary>
        private static readonly ConditionalWeakTable<TopLevel, Queue<string>> s_answers = new();

        internal static void Answer(Window window, params string[] paths)
        {
            // The locator's mutable registry is not public, so it is reached by reflection and its
            // factory entry replaced.
            const BindingFlags any = BindingFlags.Public | BindingFlags.NonPublic;
            var locator = typeof(AvaloniaLocator).GetProperty("CurrentMutable", any | BindingFlags.Static)!.GetValue(null);
            var registry = (Dictionary<Type, Func<object>>)typeof(AvaloniaLocator).GetField("_registry", any | BindingFlags.Instance)!.GetValue(locator)!;
            // Storage providers created after this point come from Factory, which builds the
            // answering proxy.
            registry[typeof(Avalonia.Controls.Platform.IStorageProviderFactory)] = () => new Factory();
            // Paths are served first in, first out, one per picker call.
            foreach (var path in paths) s_answers.GetOrCreateValue(window).Enqueue(path);
        }

        /// <summary>
        /// An empty or missing queue gives null, which the proxy turns into a cancelled pick.
        /// Otherwise the path is wrapped in Avalonia's internal file item, built by reflection
        /// around a FileInfo.
        /// </summary>
        internal static IStorageFile? Next(TopLevel owner) =>
            s_answers.TryGetValue(owner, out var q) && q.TryDequeue(out var p)
                ? (IStorageFile)Activator.CreateInstance(typeof(IStorageProvider).Assembly
                    .GetType("Avalonia.Platform.Storage.FileIO.BclStorageFile")!, new FileInfo(p))!
                : null;

        private sealed class Factory : Avalonia.Controls.Platform.IStorageProviderFactory
        {
            public IStorageProvider CreateProvider(TopLevel topLevel)
            {
                // DispatchProxy builds an IStorageProvider at run time; setting Owner lets it find
                // the right window's queue.
                var provider = DispatchProxy.Create<IStorageProvider, StartPickerProxy>();
                ((StartPickerProxy)(object)provider).Owner = topLevel;
                return provider;
            }
        }
    }

    /// <summary>The picker's runtime body: the open and save pickers take the next answer.</summary>
    public class StartPickerProxy : DispatchProxy
    {
        internal TopLevel Owner = null!;

        /// <summary>
        /// Dispatch by method name: the capability getters report true, and the save and open
        /// pickers take the next queued path, the open picker as a one-item or empty list. Any
        /// other call gets a completed Task of its result type holding null.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            "get_CanOpen" or "get_CanSave" or "get_CanPickFolder" => true,
            "SaveFilePickerAsync" => Task.FromResult(Picker.Next(Owner)),
            "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>(Picker.Next(Owner) is { } f ? [f] : []),
            _ => typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(method.ReturnType.GetGenericArguments()[0]).Invoke(null, [null]),
        };
    }

    private static void Press(MainWindow window, Key key, RawInputModifiers modifiers = RawInputModifiers.None)
    {
        // Press and release together, then Settle so the window has handled the key.
        window.KeyPress(key, modifiers, PhysicalKey.None, null);
        window.KeyRelease(key, modifiers, PhysicalKey.None, null);
        Settle();
    }

    private static MainWindow Window(string[] args, string folder, AppSettings? settings = null)
    {
        // A licensed window whose recent files and settings are read from the given folder, so two
        // windows built on one folder share them.
        var window = new MainWindow(args, new TestLicence(true), new RecentFiles(folder), null, settings ?? AppSettings.Load(folder));
        window.Show();
        Settle();
        return window;
    }

    /// <summary>Adds a line of text to a page as one undoable edit.</summary>
    private static void AddLine(DocumentView view, string text, int page = 0) =>
        Assert.True(view.Mutate(() => view.Doc.AddText(page, text, 72, 300, new TextStyle(14, Rgba.Black, "Helvetica")), page));

    private static string TextOnDisk(string path, int page = 0)
    {
        // The file is read through a separate document, so the check shows what was written, not
        // what the view holds.
        using var doc = PdfDocument.Open(path);
        return doc.GetPageText(page);
    }

    // ----- A. Start-up ------------------------------------------------------------------------

    [AvaloniaFact]
    public void StartOpensTheFilesNamedOnTheCommandLineAndSkipsTheRest()
    {
        var pdf = MakePdf("From the command line");
        // The arguments hold a language flag with its value, a path that does not exist and a real
        // PDF; the missing file is skipped.
        var window = Window(["--language", "xx", Path.Combine(TempFolder(), "missing.pdf"), pdf], TempFolder());
        var view = Until(() => window.CurrentView);
        // Only the real PDF opened a view.
        Assert.Single(window.OpenViews);
        Assert.Equal(pdf, view.Doc.FilePath);
        Assert.Equal("en", Loc.Current);                       // a language with no strings falls back to English
        Assert.Equal(FlowDirection.LeftToRight, window.FlowDirection);
        window.CloseWithoutAsking();
    }

    // ----- B. Open, view, navigate, save ------------------------------------------------------

    [AvaloniaFact]
    public void CtrlOOpensThePickedPdfAndDrawsItsPage()
    {
        var window = NewWindow();
        var pdf = MakePdf("Picked to open");
        // The answer is queued before Ctrl+O opens the picker.
        Picker.Answer(window, pdf);
        Press(window, Key.O, RawInputModifiers.Control);
        var view = Until(() => window.CurrentView);
        Assert.Contains("Picked to open", view.Doc.GetPageText(0));
        // The wait ends once the page has rendered into an image more than 100 pixels wide.
        var page = Until(() => view.GetVisualDescendants().OfType<Image>().FirstOrDefault(i => i.Source is { Size.Width: > 100 }));
        Assert.True(page.Source!.Size.Height > page.Source.Size.Width);      // an A4 page, upright
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void AFileThatIsNoPdfIsReportedAndOpensNoTab()
    {
        var window = NewWindow();
        var bad = Path.Combine(TempFolder(), "notes.pdf");
        // A file named .pdf whose content is plain text.
        File.WriteAllText(bad, "not a PDF at all");
        window.OpenFile(bad);
        Settle();
        // The failed open leaves no view, says so in the status bar and is not added to recent
        // files.
        Assert.Null(window.CurrentView);
        Assert.StartsWith("Couldn't open", window.StatusText);
        Assert.Empty(window.RecentPaths);
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void AnOpenedFileIsOfferedUnderRecentlyUsedAndReopensFromThere()
    {
        var folder = TempFolder();
        var pdf = MakePdf("Opened before");
        var first = Window([], folder);
        first.OpenFile(pdf);
        Until(() => first.CurrentView);
        Assert.Equal([pdf], first.RecentPaths);
        first.CloseWithoutAsking();

        // A second window built on the same folder reads the recent list the first one saved.
        var second = Window([], folder);                        // the next start reads the same list
        ClickChip(second, Path.GetFileName(pdf));
        var view = Until(() => second.CurrentView);
        Assert.Equal(pdf, view.Doc.FilePath);
        Assert.Equal([pdf], second.RecentPaths);                 // reopening keeps it in the list
        second.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void AWebLinkClickedInThePageOpensInTheBrowserAfterAsking()
    {
        var area = new RectD(100, 300, 150, 30);
        string path;
        using (var doc = PdfDocument.CreateBlank(595, 842, 1))
        {
            doc.AddLink(0, area, "https://www.example.com/help");
            path = Path.Combine(TempFolder(), "linked.pdf");
            doc.Save(path);
        }
        var (window, view) = Open(path);
        Uri? opened = null;
        // The browser call is replaced so the test captures the address instead of launching
        // anything.
        window.OpenWebPage = uri => opened = uri;               // what the browser would get
        // The hand tool makes a click on the page follow links.
        window.SetTool(Tool.Hand);
        var at = Until(() => view.PagePointIn(window, 0, new PointD(area.X + area.Width / 2, area.Y + area.Height / 2))).Value;
        window.MouseMove(at);
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        // The link opens only after the confirmation dialog is answered with Open.
        Answer(window, "Open");
        Until(() => opened);
        Assert.Equal("https://www.example.com/help", opened!.AbsoluteUri);
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void KeysPageBoxAndZoomChipsMoveThroughTheDocument()
    {
        var (window, view) = Open(MakePdf("One", "Two", "Three"));
        Press(window, Key.PageDown);
        Until(() => view.CurrentPage == 1);
        Press(window, Key.End);
        Until(() => view.CurrentPage == 2);
        Press(window, Key.Home);
        Until(() => view.CurrentPage == 0);

        // The page-count label "/ 3" sits in the same panel as the page-number box, which is how
        // the box is found.
        var count = window.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == "/ 3");
        var pageBox = ((Panel)count.Parent!).Children.OfType<TextBox>().Single();
        // The box is one-based: "2" moves to page index 1.
        pageBox.Text = "2";
        pageBox.Focus();
        Press(window, Key.Enter);
        Until(() => view.CurrentPage == 1);

        // Focus goes back to the view so the zoom shortcuts reach it, not the page box.
        view.Focus();
        // Ctrl+0 resets to 100%, and one Ctrl+Plus goes to 120%; the minus chip goes back to 100%.
        Press(window, Key.D0, RawInputModifiers.Control);
        Assert.Equal(1, view.Zoom, 3);
        Press(window, Key.OemPlus, RawInputModifiers.Control);
        Assert.Equal(1.2, view.Zoom, 3);
        ClickChip(window, "−");
        Assert.Equal(1, view.Zoom, 3);
        ClickChip(window, "Fit page");                           // a whole A4 page in the view: below 100%
        Assert.InRange(view.Zoom, 0.2, 0.99);
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void ClosingAChangedTabAsksAndCancelKeepsItOpen()
    {
        var pdf = MakePdf("Keep me");
        var (window, view) = Open(pdf);
        AddLine(view, "Unsaved line");
        // Ctrl+W on a document with an unsaved line asks first; Cancel keeps the tab open.
        Press(window, Key.W, RawInputModifiers.Control);
        Answer(window, "Cancel");
        Assert.Same(view, window.CurrentView);

        Press(window, Key.W, RawInputModifiers.Control);
        // Discard closes the tab without writing the change to the file.
        Answer(window, "Discard");
        Assert.Null(window.CurrentView);
        Assert.DoesNotContain("Unsaved line", TextOnDisk(pdf));
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void CtrlSWritesTheChangesIntoTheOpenFile()
    {
        var pdf = MakePdf("Saved in place");
        var (window, view) = Open(pdf);
        AddLine(view, "Added before saving");
        Press(window, Key.S, RawInputModifiers.Control);
        // Saving in place clears the modified flag once written.
        Until(() => !view.Doc.IsModified);
        Assert.Contains("Added before saving", TextOnDisk(pdf));
        // The title drops its unsaved-changes bullet after saving.
        Assert.DoesNotContain("•", window.Title);
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void SaveAsWritesANewFileAndANewBlankDocumentAsksForItsName()
    {
        var pdf = MakePdf("The original");
        var (window, view) = Open(pdf);
        AddLine(view, "Only in the copy");
        var copy = Path.Combine(TempFolder(), "copy.pdf");
        // The copy's path is queued before Save As opens the picker.
        Picker.Answer(window, copy);
        Ribbon(window, "File", "Save As...");
        Until(() => File.Exists(copy));
        Assert.Contains("Only in the copy", TextOnDisk(copy));
        // The original file stays as it was; the view now names the copy, and the copy heads the
        // recent list.
        Assert.DoesNotContain("Only in the copy", TextOnDisk(pdf));
        Assert.Equal("copy.pdf", view.Title);
        Assert.Equal(copy, window.RecentPaths[0]);

        Ribbon(window, "Start", "New blank document");
        var blank = Until(() => window.CurrentView != view ? window.CurrentView : null);
        // A new blank document has a generated name and no file yet.
        Assert.Equal("Untitled-1.pdf", blank.Title);
        var named = Path.Combine(TempFolder(), "blank.pdf");
        Picker.Answer(window, named);
        Press(window, Key.S, RawInputModifiers.Control);           // no file yet: Save asks for a name
        Until(() => File.Exists(named));
        using (var saved = PdfDocument.Open(named))
            Assert.Equal((1, 595.0, 842.0), (saved.PageCount, Math.Round(saved.GetPageSize(0).Width), Math.Round(saved.GetPageSize(0).Height)));
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void BackAndForwardUndoAndRedoAnEdit()
    {
        var (window, view) = Open(MakePdf("History"));
        AddLine(view, "Second line");
        // Back undoes the added line; Ctrl+Y, Ctrl+Z and Ctrl+Shift+Z then redo, undo and redo it
        // again.
        Ribbon(window, "File", "Back");
        Assert.DoesNotContain("Second line", view.Doc.GetPageText(0));
        Press(window, Key.Y, RawInputModifiers.Control);
        Assert.Contains("Second line", view.Doc.GetPageText(0));
        Press(window, Key.Z, RawInputModifiers.Control);
        Assert.DoesNotContain("Second line", view.Doc.GetPageText(0));
        Press(window, Key.Z, RawInputModifiers.Control | RawInputModifiers.Shift);
        Assert.Contains("Second line", view.Doc.GetPageText(0));
        window.CloseWithoutAsking();
    }

    /// <summary>A slider's keyed change made again after an undo is a step of its own.</summary>
    [AvaloniaFact]
    public void KeyedChangeAfterAnUndoIsItsOwnStep()
    {
        var (window, view) = Open(MakePdf("History"));
        ElementInfo? box = null;
        Assert.True(view.Mutate(() => box = view.Doc.AddElement(0, new ElementProps
            { Kind = ElementKind.Rectangle, X = 200, Y = 300, Width = 100, Height = 50 }), 0));
        Assert.True(view.SelectElement(0, box!.Id));
        // The element starts at opacity 1, changed here to 0.5 and undone.
        Assert.True(view.ChangeSelected(p => p with { Opacity = 0.5 }, "Opacity"));
        view.Undo();
        // The next change made after the undo, to 0.3, must be a step of its own; undoing it
        // returns to 1, not to some earlier value.
        Assert.True(view.ChangeSelected(p => p with { Opacity = 0.3 }, "Opacity"));
        view.Undo();
        Assert.Equal(1, Assert.Single(view.Doc.GetElements(0)).Props.Opacity, 2);
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void BackOnALargeDocumentUndoesOneStep()
    {
        var (window, view) = Open(MakePdf("History", "More"));
        AddLine(view, "Second line");
        AddLine(view, "Third line", 1);
        // LargeDocumentPages is static; it is saved here and restored in the finally block so
        // other tests keep the usual threshold.
        var large = MainWindow.LargeDocumentPages;
        MainWindow.LargeDocumentPages = 0;   // every document counts as large, so Back runs in the background
        try
        {
            Ribbon(window, "File", "Back");
            // Back runs in the background here, so the wait also needs the window to stop being
            // busy.
            Until(() => !window.IsBusy && !view.Doc.GetPageText(1).Contains("Third line"));
            // Only the last step, the line on page 1, is undone; the line on page 0 stays.
            Assert.Contains("Second line", view.Doc.GetPageText(0));
        }
        finally { MainWindow.LargeDocumentPages = large; }
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void SearchFindsEveryHitF3StepsThroughThemAndMatchCaseCounts()
    {
        var (window, view) = Open(MakePdf("apple tart", "pear pie", "apple jam"));
        Press(window, Key.F, RawInputModifiers.Control);          // opens the search pane
        // The Search button is found once the pane is visible; its panel also holds the query box,
        // the result label and the match-case check box.
        var search = Until(() => window.GetVisualDescendants().OfType<Button>()
            .FirstOrDefault(b => b.Content as string == "Search" && b.IsEffectivelyVisible));
        var pane = (Panel)search.Parent!;
        var box = pane.Children.OfType<TextBox>().First();
        var info = pane.Children.OfType<TextBlock>().Last();
        box.Text = "apple";
        box.Focus();
        Press(window, Key.Enter);
        // "apple" appears on pages 1 and 3, so the first hit reads "1 of 2" on page 1.
        Until(() => info.Text == "1 of 2 — p.1");
        // F3 steps to the next hit even with focus in the search box, and the view follows to page
        // index 2.
        Press(window, Key.F3);                                    // from the search box as well
        Assert.Equal("2 of 2 — p.3", info.Text);
        Until(() => view.CurrentPage == 2);
        // Shift+F3 steps back to the previous hit.
        Press(window, Key.F3, RawInputModifiers.Shift);
        Assert.Equal("1 of 2 — p.1", info.Text);

        box.Text = "Apple";
        // With match case on, "Apple" matches none of the lower-case words.
        pane.Children.OfType<CheckBox>().Single().IsChecked = true;  // match case
        // The click event is raised straight on the Search button to run the search again.
        search.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Until(() => info.Text == "0 hits");
        window.CloseWithoutAsking();
    }
}
