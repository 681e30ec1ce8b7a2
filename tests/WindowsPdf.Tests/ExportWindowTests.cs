using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using SkiaSharp;
using WindowsPdf.App;
using WindowsPdf.Core;
using Xunit;
using static WindowsPdf.Tests.DialogHarness;
using static WindowsPdf.Tests.WindowHarness;

namespace WindowsPdf.Tests;

/// <summary>
/// The Export tab (Office, images, text, PDF/A, snapshot, pictures), reducing the file size, batch
/// jobs, printing and the command line's print mode.
/// </summary>
public class ExportWindowTests
{
    // ----- helpers ------------------------------------------------------------------------------

    /// <summary>
    /// Answers a window's save and folder pickers with the paths a test gives, as a user picking
    /// them would; a window with no answer waiting gets what the headless platform gives (nothing).
    /// Avalonia's storage interfaces can't be implemented in C#, so the provider is a runtime
    /// proxy and the picked items are Avalonia's own file and folder items.
    /// </summary>
    private sealed class Picker : IStorageProviderFactory
    {
        private static readonly ConditionalWeakTable<TopLevel, Queue<string>> s_answers = new();
        private static readonly Picker s_factory = new();

        internal static void Answer(Window window, params string[] paths)
        {
            // The locator's registry is not public API here, so it is reached by reflection.
            const BindingFlags any = BindingFlags.Public | BindingFlags.NonPublic;
            var locator = typeof(AvaloniaLocator).GetProperty("CurrentMutable", any | BindingFlags.Static)!.GetValue(null);
            var registry = (Dictionary<Type, Func<object>>)typeof(AvaloniaLocator).GetField("_registry", any | BindingFlags.Instance)!.GetValue(locator)!;
            registry[typeof(IStorageProviderFactory)] = () => s_factory;
            foreach (var path in paths) s_answers.GetOrCreateValue(window).Enqueue(path);
        }

        public IStorageProvider CreateProvider(TopLevel topLevel)
        {
            var provider = DispatchProxy.Create<IStorageProvider, PickerProxy>();
            ((PickerProxy)(object)provider).Owner = topLevel;
            return provider;
        }

        internal static string? Next(TopLevel owner) =>
            s_answers.TryGetValue(owner, out var q) && q.TryDequeue(out var p) ? p : null;

        /// <summary>Avalonia's own item for a local file or folder.</summary>
        internal static object Item(string kind, FileSystemInfo info) =>
            Activator.CreateInstance(typeof(IStorageProvider).Assembly.GetType("Avalonia.Platform.Storage.FileIO.BclStorage" + kind)!, info)!;
    }

    /// <summary>The picker's runtime body: save and folder pickers take the next answer.</summary>
    public class PickerProxy : DispatchProxy
    {
        internal TopLevel Owner = null!;

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            switch (method!.Name)
            {
                case "get_CanOpen": case "get_CanSave": case "get_CanPickFolder": return true;
                case "SaveFilePickerAsync":
                    return Task.FromResult(Picker.Next(Owner) is { } file ? (IStorageFile)Picker.Item("File", new FileInfo(file)) : null);
                case "OpenFolderPickerAsync":
                    return Task.FromResult<IReadOnlyList<IStorageFolder>>(Picker.Next(Owner) is { } folder
                        ? [(IStorageFolder)Picker.Item("Folder", new DirectoryInfo(folder))] : []);
                case "OpenFilePickerAsync": return Task.FromResult<IReadOnlyList<IStorageFile>>([]);
                default:
                    // Bookmarks and well-known folders: none.
                    var result = method.ReturnType.GetGenericArguments()[0];
                    return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(result).Invoke(null, [null]);
            }
        }
    }

    /// <summary>A print service that keeps the job it is handed instead of printing.</summary>
    private sealed class PrintRecorder : IPrintService
    {
        public PrintJob? Job;
        public IReadOnlyList<string> Printers => ["Office printer"];
        public string? DefaultPrinter => "Office printer";
        public PaperInfo GetPaper(string? printer) => PaperInfo.A4;
        public IReadOnlyList<PaperInfo> GetPapers(string? printer) => PaperSizes.Standard;
        public void Print(PdfDocument document, PrintJob job) => Job = job;
    }

    /// <summary>Pixels of a smooth colour picture with a little grain, as a photo has (BGRA).</summary>
    private static byte[] Photo(int width, int height)
    {
        var random = new Random(1);
        var pixels = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                int i = (y * width + x) * 4, grain = random.Next(-6, 7);
                pixels[i] = (byte)Math.Clamp(255 * x / width + grain, 0, 255);
                pixels[i + 1] = (byte)Math.Clamp(255 * y / height + grain, 0, 255);
                pixels[i + 2] = (byte)Math.Clamp(128 + grain, 0, 255);
                pixels[i + 3] = 255;
            }
        return pixels;
    }

    /// <summary>The picture's place on the first page of <see cref="MakeRichPdf"/>.</summary>
    private static readonly RectD PictureArea = new(72, 420, 200, 150);

    /// <summary>
    /// Two pages: the first with a heading, a three-column table and a picture, the second with a
    /// line of text. The table has three rows only: from eight gaps between runs on, the layout
    /// takes the usual gap for the word gap, and a page whose every run is a cell would read its
    /// column gaps as word gaps.
    /// </summary>
    private static string MakeRichPdf(string name = "report.pdf", bool sameOnSecondPage = false)
    {
        using var doc = PdfDocument.CreateBlank(595, 842, 2);
        var style = new TextStyle(12, Rgba.Black, "Helvetica");
        doc.AddText(0, "Quarterly fruit report", 72, 80, new TextStyle(18, Rgba.Black, "Helvetica"));
        string[][] table = [["Item", "Quantity", "Price"], ["Apples", "3", "1.20"], ["Pears", "5", "2.40"]];
        for (int r = 0; r < table.Length; r++)
            for (int c = 0; c < 3; c++)
                doc.AddText(0, table[r][c], 72 + c * 160, 160 + r * 22, style);
        doc.AddImage(0, Photo(160, 120), 160, 120, PictureArea);
        doc.AddText(1, "Closing remarks", 72, 100, style);
        if (sameOnSecondPage) doc.AddImage(1, Photo(160, 120), 160, 120, new RectD(72, 200, 200, 150));
        var path = Path.Combine(TempFolder(), name);
        doc.Save(path);
        return path;
    }

    /// <summary>One text entry of an Office package, read as text.</summary>
    private static string Part(string zipPath, string entry)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        using var reader = new StreamReader(zip.GetEntry(entry)!.Open());
        return reader.ReadToEnd();
    }

    // A combo box's template holds a text box of its own, so the inputs given to Answer skip it
    // with a null after each combo box that a text box follows.

    /// <summary>The text box lines of the newest dialog (a report's log).</summary>
    private static string DialogText(Window window) =>
        string.Join("\n", Dialog(window).GetVisualDescendants().OfType<TextBox>().Select(t => t.Text));

    // ----- The Export tab -----------------------------------------------------------------------

    [AvaloniaFact]
    public void ExportToWordExcelPowerPointAndHtmlWritesEachFormatWithTheText()
    {
        var (window, view) = Open(MakeRichPdf());
        var folder = TempFolder();
        string[] files = ["out.docx", "out.xlsx", "out.pptx", "out.html"];
        for (int format = 0; format < 4; format++)
        {
            Picker.Answer(window, Path.Combine(folder, files[format]));
            var task = window.BeginSaveCopyAsync();
            Answer(window, App.Localization.Str.MA, format, null, "");
            Finish(task);
        }
        var word = Part(Path.Combine(folder, "out.docx"), "word/document.xml");
        Assert.Contains("Quarterly fruit report", word);
        Assert.Contains("Closing remarks", word);
        Assert.Contains("<w:tbl>", word);
        Assert.Contains("Pears", File.ReadAllText(Path.Combine(folder, "out.html")));
        var sheet = Part(Path.Combine(folder, "out.xlsx"), "xl/worksheets/sheet1.xml");
        Assert.Contains("Apples", sheet);
        Assert.Contains("<v>2.4</v>", sheet);
        using (var pptx = ZipFile.OpenRead(Path.Combine(folder, "out.pptx")))
            Assert.Contains(pptx.Entries, e => e.FullName.StartsWith("ppt/slides/slide") && new StreamReader(e.Open()).ReadToEnd().Contains("Pears"));
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void ExportPagesAsImagesWritesOnePictureAPageAtTheAskedSize()
    {
        var (window, _) = Open(MakeRichPdf());
        var folder = TempFolder();
        Picker.Answer(window, folder);
        var task = window.ExportImagesAsync();
        Answer(window, "Export", 1, null, 1, null, "2");   // JPEG, 150 dpi, page 2 only
        Finish(task);
        var file = Assert.Single(Directory.GetFiles(folder));
        Assert.Equal("report p2.jpg", Path.GetFileName(file));
        using var image = SKBitmap.Decode(file);
        Assert.InRange(image.Width, 1238, 1241);   // 595 pt at 150 dpi
        Assert.InRange(image.Height, 1753, 1755);  // 842 pt at 150 dpi
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void ExportTextWritesEveryPagesTextWithABreakBetweenPages()
    {
        var (window, _) = Open(MakeRichPdf());
        var path = Path.Combine(TempFolder(), "report.txt");
        Picker.Answer(window, path);
        Finish(window.ExportTextAsync());
        var text = File.ReadAllText(path);
        Assert.Contains("Quarterly fruit report", text);
        Assert.True(text.IndexOf("Pears") < text.IndexOf("\n\nClosing remarks"));
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void SaveAsPdfAWritesAFileThatOpensAndCarriesItsIdentification()
    {
        var (window, view) = Open(MakeRichPdf());
        var path = Path.Combine(TempFolder(), "archive.pdf");
        Picker.Answer(window, path);
        var task = window.OnSign(null, new RoutedEventArgs());
        Answer(window, global::qt.afi.mc(), 0);     // Automatic
        Answer(window, "OK");                // the list of changes
        Finish(task);
        Assert.Contains("<pdfaid:part>2</pdfaid:part>", System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(path)));
        using var archived = PdfDocument.Open(path);
        Assert.Equal(2, archived.PageCount);
        // Helvetica is named but not carried, so the pages become pictures over their words.
        Assert.Contains("Closing", archived.GetPageText(1));
        Assert.Contains("remarks", archived.GetPageText(1));
        Assert.NotEmpty(archived.GetPictures(1));
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void SnapshotPutsTheDraggedAreaOnTheClipboardAt300Dpi()
    {
        var (window, view) = Open(MakeRichPdf());
        RenderedPage? copied = null;
        window.PictureClipboard = image => { copied = image; return Task.CompletedTask; };
        var task = window.CopyPicture(view, 0, new RectD(72, 72, 144, 72));
        Answer(window, "Only copy");
        Finish(task);
        Assert.NotNull(copied);
        Assert.InRange(copied!.Width, 400, 402);   // two inches at 300 dpi
        Assert.InRange(copied.Height, 200, 202);
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void ExtractPicturesWritesThePictureOnce()
    {
        var (window, _) = Open(MakeRichPdf(sameOnSecondPage: true));
        var folder = TempFolder();
        Picker.Answer(window, folder);
        Finish(window.ExtractPicturesAsync());
        // The same picture on page 2 is a repeat, so only page 1's copy is written.
        var file = Assert.Single(Directory.GetFiles(folder));
        Assert.Equal("report p1-1.png", Path.GetFileName(file));
        using var image = SKBitmap.Decode(file);
        Assert.Equal((160, 120), (image.Width, image.Height));
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void PictureUnderThePointerIsCopiedAndSaved()
    {
        var (window, view) = Open(MakeRichPdf());
        // What the page menu offers at that point: the picture that HitTest finds there.
        var at = new PointD(PictureArea.X + 100, PictureArea.Y + 75);
        var hit = view.Doc.HitTest(0, at, false);
        Assert.Equal(PdfObjectKind.Image, hit!.Kind);
        var picture = view.Doc.GetPicture(0, hit.Index)!;
        RenderedPage? copied = null;
        window.PictureClipboard = image => { copied = image; return Task.CompletedTask; };
        Finish(window.ExportPicture(picture, false));
        Assert.Equal((160, 120), (copied!.Width, copied.Height));
        var path = Path.Combine(TempFolder(), "picture.png");
        Picker.Answer(window, path);
        Finish(window.ExportPicture(picture, true));
        using var saved = SKBitmap.Decode(path);
        Assert.Equal((160, 120), (saved.Width, saved.Height));
        window.CloseWithoutAsking();
    }

    // ----- Size, batch, print -------------------------------------------------------------------

    [AvaloniaFact]
    public void ReduceFileSizeMakesAPictureHeavyDocumentSmaller()
    {
        var path = Path.Combine(TempFolder(), "heavy.pdf");
        using (var heavy = PdfDocument.CreateBlank(595, 842, 1))
        {
            heavy.AddImage(0, Photo(1400, 1000), 1400, 1000, new RectD(72, 72, 420, 300));
            heavy.Save(path);
        }
        var (window, view) = Open(path);
        var task = window.DoOptimize();
        Answer(window, "Optimize", 2);   // Maximum
        Answer(window, "OK");            // the savings
        Finish(task);
        Assert.True(view.Doc.IsModified);
        Assert.True(view.Doc.ToBytes().Length < new FileInfo(path).Length * 0.98);
        Assert.True(Assert.Single(view.Doc.GetPictures(0)).Image.Width < 600);   // 96 ppi over 420 points
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void BatchOfTwoFilesWritesOneOutputEachAndItsLog()
    {
        string first = MakeRichPdf("first.pdf"), second = MakeRichPdf("second.pdf");
        var window = NewWindow();
        var folder = TempFolder();
        Picker.Answer(window, folder);
        var task = window.RunBatch();
        var batch = (BatchWindow)Dialog(window);
        batch.Add([first, second]);
        batch.Operation.SelectedIndex = 0;   // Word
        Assert.Equal("Export as Word", batch.Operation.SelectedItem);
        batch.Continue.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var log = Until(() => Dialog(window) is not BatchWindow ? DialogText(window) : null);
        Answer(window, "OK");
        Finish(task);
        Assert.Equal(["first.docx", "second.docx"], Directory.GetFiles(folder).Select(Path.GetFileName).Order());
        Assert.Equal(2, log.Split('\n').Count(l => l.StartsWith("✔")));
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void PrintHandsTheChosenPagesCopiesPaperAndScalingToThePrintService()
    {
        var (window, _) = Open(MakeRichPdf());
        var printer = new PrintRecorder();
        window.PrintService = printer;
        var task = window.DoPrint();
        var dialog = (PrintDialog)Dialog(window);
        dialog.ChooseScope(2, "2");
        dialog.SetCopies("3");
        dialog.ChoosePaper("Letter");
        // "No scaling", as the user picks it from the list.
        var scaling = dialog.GetVisualDescendants().OfType<ComboBox>().Single(c => c.Items.Contains("No scaling"));
        scaling.SelectedIndex = 2;
        dialog.PressPrint();
        Finish(task);
        var job = printer.Job!;
        Assert.Equal([1], job.Pages);
        Assert.Equal(3, job.Copies);
        Assert.Equal("Letter", job.Paper!.Name);
        Assert.Equal(PrintScaling.ActualSize, job.Scaling);
        Assert.Equal("Office printer", job.Printer);
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void PrintToFileFromTheCommandLineReportsThatItNeedsWindows()
    {
        var output = Path.Combine(TempFolder(), "out.xps");
        // The mode keyword is a hidden string, which stands in as its own name.
        var code = Program.Main([nameof(ManagerTranslationExtractor.textkx43ly4b), MakeRichPdf(), output]);
        Assert.Equal(2, code);
        Assert.Equal(ManagerTranslationExtractor.textt944nve4(), File.ReadAllText(output + ManagerTranslationExtractor.text2w8u8str()));
        Assert.False(File.Exists(output));
    }
    // ----- the rules these jobs rest on ---------------------------------------------------------

    [AvaloniaFact]
    public void PdfAMethodChoiceReachesTheConverter()
    {
        // A page with words and a picture: kept content keeps the picture as it is, the picture
        // road renders the whole page into one new picture and keeps its words as invisible text.
        var input = Path.Combine(TempFolder(), "picture.pdf");
        using (var doc = PdfDocument.Open(MakePdf("Pictured words")))
        {
            doc.AddImage(0, Photo(160, 120), 160, 120, PictureArea);
            doc.Save(input);
        }
        var (window, _) = Open(input);
        var path = Path.Combine(TempFolder(), "pictures.pdf");
        Picker.Answer(window, path);
        var task = window.OnSign(null, new RoutedEventArgs());
        var methods = Dialog(window).GetVisualDescendants().OfType<ComboBox>().First();
        Assert.Equal("Pages as pictures", methods.Items[2]);
        Answer(window, global::qt.afi.mc(), 2);
        Answer(window, "OK");
        Finish(task);
        using var archived = PdfDocument.Open(path);
        Assert.True(Assert.Single(archived.GetPictures(0)).Image.Width > 160);
        Assert.Contains("Pictured", archived.GetPageText(0));
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void ReduceFileSizeKeepsADocumentThatWouldNotGetSmaller()
    {
        var (window, view) = Open(MakePdf("Only text here"));
        var task = window.DoOptimize();
        Answer(window, "Optimize", 2);
        Answer(window, "OK");   // nothing to gain
        Finish(task);
        Assert.False(view.Doc.IsModified);
        Assert.Equal(UiStrings.OptimizeNothing(), window.StatusText);
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void BatchPremiumOperationsAskForTheLicenceWhileExportsRunWithout()
    {
        var input = MakeRichPdf();
        var window = NewWindow(licensed: false);
        var folder = TempFolder();
        void Run(int operation, params string[] answers)
        {
            Picker.Answer(window, folder);
            var task = window.RunBatch();
            var batch = (BatchWindow)Dialog(window);
            batch.Add([input]);
            batch.Operation.SelectedIndex = operation;
            batch.Continue.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            foreach (var answer in answers) Answer(window, answer);
            Finish(task);
        }
        Run(7, "OK");          // Stamp text: the premium message, and nothing runs
        Assert.Empty(Directory.GetFiles(folder));
        Run(4, "OK");          // Export text: runs, then its report
        Assert.Equal(["report.txt"], Directory.GetFiles(folder).Select(Path.GetFileName));
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void PrintDialogReadsCustomPaperAndRefusesSwappedSides()
    {
        var (window, _) = Open(MakeRichPdf());
        window.PrintService = new PrintRecorder();
        var task = window.DoPrint();
        var dialog = (PrintDialog)Dialog(window);
        dialog.ChooseCustomPaper("150", "100");
        Assert.Equal("The values passed are the wrong way round.", dialog.ErrorText);
        Assert.False(dialog.CanPrint);
        dialog.ChooseCustomPaper("100", "150");
        Assert.True(dialog.CanPrint);
        Assert.Equal((100, 150), ((int)Math.Round(dialog.Paper.WidthMm), (int)Math.Round(dialog.Paper.HeightMm)));
        dialog.Close(null);
        Finish(task);
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void PrintThroughCupsOffersNoPrinterWhileItsToolNamesAreHidden()
    {
        // The window's own service here is CUPS; its tool names are hidden strings, so no tool
        // starts, no printer is listed and the dialog says so.
        var (window, _) = Open(MakeRichPdf());
        Assert.IsType<CupsPrintService>(window.PrintService);
        var task = window.DoPrint();
        var dialog = (PrintDialog)Dialog(window);
        Assert.Equal("Choose a printer.", dialog.ErrorText);
        Assert.False(dialog.CanPrint);
        dialog.Close(null);
        Finish(task);
        window.CloseWithoutAsking();
    }
}
