using WindowsPdf.Core;
using Xunit;

namespace WindowsPdf.Tests;

public class OcrTests
{
    /// <summary>A page that holds only a picture of some words, as a scanner would give it.</summary>
    internal static PdfDocument ScannedPage(string words)
    {
        using var source = PdfDocument.CreateBlank(595, 842);
        source.AddText(0, words, 72, 100, new TextStyle(28, Rgba.Black, "Helvetica"));
        var picture = source.Render(0, 2.0);
        var scan = PdfDocument.CreateBlank(595, 842);
        scan.AddImage(0, picture.Pixels, picture.Width, picture.Height, new RectD(0, 0, 595, 842));
        return scan;
    }

    [Fact]
    public void ScannedPageGetsASearchableTextLayer()
    {
        using var doc = ScannedPage("Hello searchable world");
        Assert.False(OcrService.HasTextLayer(doc, 0));

        var engine = OcrEngines.Detect(out var why);
        Assert.True(engine != null, why);
        var result = OcrService.RecognizePage(doc, 0, engine!, "eng");
        Assert.True(OcrService.Apply(doc, [result]) > 0);

        using var reopened = PdfDocument.FromBytes(doc.ToBytes());
        Assert.Contains("searchable", reopened.GetPageText(0));
        Assert.Single(reopened.Search("world"));
    }
}
