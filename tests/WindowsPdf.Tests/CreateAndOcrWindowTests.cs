using System.IO.Compression;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using SkiaSharp;
using WindowsPdf.App;
using WindowsPdf.Core;
using Xunit;
using static WindowsPdf.Tests.DialogHarness;
using static WindowsPdf.Tests.WindowHarness;

namespace WindowsPdf.Tests;

/// <summary>
/// Creating PDFs from pictures, the scanner and Office files (Start tab), and OCR from the command
/// line and from the Scans tab.
/// </summary>
public class CreateAndOcrWindowTests
{
    // ----- helpers ------------------------------------------------------------------------------

    /// <summary>A PNG of the given size with a coloured band, in a temporary folder.</summary>
    private static string MakePng(int width, int height, string name)
    {
        using var bitmap = new SKBitmap(width, height);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            using var paint = new SKPaint { Color = SKColors.SteelBlue };
            canvas.DrawRect(0, 0, width, height / 3f, paint);
        }
        var path = Path.Combine(TempFolder(), name);
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    /// <summary>A Word file with one paragraph, written as its parts (zip of XML).</summary>
    private static string MakeDocx(string text)
    {
        var path = Path.Combine(TempFolder(), "report.docx");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        void Part(string name, string xml)
        {
            using var writer = new StreamWriter(zip.CreateEntry(name).Open());
            writer.Write(xml);
        }
        Part("[Content_Types].xml", """<?xml version="1.0" encoding="UTF-8"?><Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types"><Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/><Default Extension="xml" ContentType="application/xml"/><Override PartName="/word/document.xml" ContentType="application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml"/></Types>""");
        Part("_rels/.rels", """<?xml version="1.0" encoding="UTF-8"?><Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="rId1" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument" Target="word/document.xml"/></Relationships>""");
        Part("word/document.xml", $"""<?xml version="1.0" encoding="UTF-8"?><w:document xmlns:w="http://schemas.openxmlformats.org/wordprocessingml/2006/main"><w:body><w:p><w:r><w:t>{text}</w:t></w:r></w:p></w:body></w:document>""");
        return path;
    }

    /// <summary>A PDF whose pages hold only pictures of these words (no text layer).</summary>
    private static string MakeScannedPdf(params string[] pages)
    {
        using var scan = PdfDocument.CreateBlank(595, 842, pages.Length);
        for (int i = 0; i < pages.Length; i++)
        {
            using var page = OcrTests.ScannedPage(pages[i]);
            var picture = page.Render(0, 2.0);
            scan.AddImage(i, picture.Pixels, picture.Width, picture.Height, new RectD(0, 0, 595, 842));
        }
        var path = Path.Combine(TempFolder(), "scanned.pdf");
        scan.Save(path);
        return path;
    }

    /// <summary>
    /// As DialogHarness.Answer, over the inputs a user sees: each ComboBox's template holds a hidden
    /// editable TextBox, which would otherwise take the input meant for the next field.
    /// </summary>
    private static void Fill(Window owner, string button, params object?[] inputs)
    {
        var dialog = Dialog(owner);
        var controls = dialog.GetVisualDescendants()
            .Where(c => c is TextBox or ComboBox or CheckBox && c.IsEffectivelyVisible).ToList();
        for (int i = 0; i < inputs.Length; i++)
        {
            switch (controls[i], inputs[i])
            {
                case (TextBox box, string text): box.Text = text; break;
                case (ComboBox combo, int index): combo.SelectedIndex = index; break;
                case (CheckBox check, bool on): check.IsChecked = on; break;
            }
        }
        Click(dialog, button);
    }

    /// <summary>The view of the tab a command added, once it is there.</summary>
    private static DocumentView NewView(MainWindow window, int before) =>
        Until(() => window.OpenViews.Count() > before ? window.OpenViews.Last() : null);

    /// <summary>Where "English (eng)" stands in the OCR form's sorted language list.</summary>
    private static int EnglishIndex()
    {
        var engine = OcrEngines.Detect(out var why) ?? throw new InvalidOperationException(why);
        return engine.Languages.Select(OcrLanguages.Display).OrderBy(n => n).ToList().IndexOf(OcrLanguages.Display("eng"));
    }

    // ----- From images --------------------------------------------------------------------------

    [AvaloniaFact]
    public void TwoPicturesBecomeATwoPagePdfFittedToA4()
    {
        var window = NewWindow();
        // What "From image" does with the files picked (headless pickers pick nothing).
        // 400×300 px is 300×225 pt at 96 dpi and stays so (never enlarged); 400×1600 px is
        // 300×1200 pt, shrunk to fit A4's height.
        window.OpenDocument(MainWindow.PictureDocument([MakePng(400, 300, "small.png"), MakePng(400, 1600, "tall.png")], null, default));

        var doc = NewView(window, 0).Doc;
        Assert.Equal(2, doc.PageCount);
        Assert.Equal(new SizeD(300, 225), doc.GetPageSize(0));
        Assert.Equal(842, doc.GetPageSize(1).Height, 0.5);
        Assert.Equal(210.5, doc.GetPageSize(1).Width, 0.5);
        window.CloseWithoutAsking();
    }

    // ----- Scan to PDF --------------------------------------------------------------------------

    [AvaloniaFact]
    public void TwoScansFromTheGlassMakeTwoPages()
    {
        var window = NewWindow();
        var task = window.DoScanFromScanner();
        // Stand-in scanner, glass, grey, 150 DPI; then one more page, then stop.
        Fill(window, "Scan", 0, 0, 1, 0);
        Click(Dialog(window), qt.afi.op());
        Click(Dialog(window), qt.afi.oQ());
        Finish(task);

        var doc = NewView(window, 0).Doc;
        Assert.Equal(2, doc.PageCount);
        // An A4 sheet at 150 dpi is 1240×1754 px, which comes back as A4 in points.
        Assert.Equal(595, doc.GetPageSize(1).Width, 1.0);
        Assert.Equal(842, doc.GetPageSize(1).Height, 1.0);
        window.CloseWithoutAsking();
    }

    // ----- From Office files --------------------------------------------------------------------

    [AvaloniaFact]
    public void WordFileBecomesAPdfWhoseTextReadsBack()
    {
        var window = NewWindow();
        // What "From document" does with the files picked (headless pickers pick nothing).
        Finish(window.ConvertOffice([MakeDocx("Quarterly figures from Writer")], null), 300);

        var doc = NewView(window, 0).Doc;
        Assert.Equal(1, doc.PageCount);
        Assert.Contains("Quarterly figures from Writer", doc.GetPageText(0));
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void ShellConvertArgumentWritesThePdfBesideTheFileAndOpensIt()
    {
        var docx = MakeDocx("Minutes converted from the shell");
        var window = NewWindow(args: [qt.afi.ko(), docx]);
        var view = Until(() => window.CurrentView, 300);
        Assert.Equal(Path.ChangeExtension(docx, ".pdf"), view.Doc.FilePath);
        Assert.Contains("Minutes converted from the shell", view.Doc.GetPageText(0));
        window.CloseWithoutAsking();
    }

    // ----- OCR from the command line ------------------------------------------------------------

    [Fact]
    public void CommandLineOcrWritesASearchablePdfAndItsReport()
    {
        var input = MakeScannedPdf("Invoice number seventeen");
        var output = Path.Combine(TempFolder(), "searchable.pdf");

        var code = Program.Main([ManagerTranslationExtractor.text5p6pr08(), input, output, "eng"]);

        var report = File.ReadAllText(output + ManagerTranslationExtractor.text2w8u8str());
        Assert.True(code == 0, report);
        using var doc = PdfDocument.Open(output);
        Assert.Contains("seventeen", doc.GetPageText(0));
        Assert.Contains(OcrEngines.Detect(out _)!.Name, report);
    }

    // ----- OCR in the window --------------------------------------------------------------------

    [AvaloniaFact]
    public void OcrGivesTheScannedPageATextLayer()
    {
        var (window, view) = Open(MakeScannedPdf("Delivery note for Tuesday"));
        Assert.False(OcrService.HasTextLayer(view.Doc, 0));

        var task = window.RunOcrAsync();
        Fill(window, "OK", null, null, EnglishIndex());
        Finish(task, 120);

        Assert.True(OcrService.HasTextLayer(view.Doc, 0));
        Assert.Contains("Tuesday", view.Doc.GetPageText(0));
        window.CloseWithoutAsking();
    }

    // ----- rules these jobs rest on -------------------------------------------------------------

    [AvaloniaFact]
    public void WithoutALicenceTheCreateCommandsOpenTheLicenceWindowAndMakeNothing()
    {
        var window = NewWindow(licensed: false);
        foreach (var command in new Func<Task>[] { window.DoScan, window.DoScanFromScanner, window.DoPdfFromOffice })
        {
            var task = command();
            Assert.IsType<WindowsPdf.Ui.ActivationWindow>(Dialog(window)).Close();
            Finish(task);
        }
        Assert.Empty(window.OpenViews);
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void TheFeederScansUntilItIsEmptyWithoutAsking()
    {
        var window = NewWindow();
        var task = window.DoScanFromScanner();
        // The stand-in's feeder holds three sheets.
        Fill(window, "Scan", 0, 1, 0, 0);
        Finish(task);

        Assert.Equal(3, NewView(window, 0).Doc.PageCount);
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void OfficeFilesOfMixedKindsAreRefusedBeforeAnyConversion()
    {
        var window = NewWindow();
        var sheet = Path.Combine(TempFolder(), "figures.csv");
        File.WriteAllText(sheet, "a,b\n1,2\n");
        var task = window.ConvertOffice([MakeDocx("Text"), sheet], null);
        Click(Dialog(window), "OK");
        Finish(task);

        Assert.Empty(window.OpenViews);
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void OcrOfARangeWritesOnlyThosePages()
    {
        var (window, view) = Open(MakeScannedPdf("First page of the scanned letter", "Second page of the scanned letter"));
        var task = window.RunOcrAsync();
        // "All pages" stays chosen, yet a typed range wins.
        Fill(window, "OK", null, "2", EnglishIndex());
        Finish(task, 120);

        Assert.False(OcrService.HasTextLayer(view.Doc, 0));
        Assert.True(OcrService.HasTextLayer(view.Doc, 1));
        window.CloseWithoutAsking();
    }

    [Fact]
    public void CommandLineOcrOfAMissingFileExitsWith3AndReportsTheError()
    {
        var output = Path.Combine(TempFolder(), "out.pdf");
        var code = Program.Main([ManagerTranslationExtractor.text5p6pr08(), Path.Combine(TempFolder(), "missing.pdf"), output, "eng"]);

        Assert.Equal(3, code);
        Assert.False(File.Exists(output));
        Assert.Contains("missing.pdf", File.ReadAllText(output + ManagerTranslationExtractor.text2w8u8str()));
    }
}
