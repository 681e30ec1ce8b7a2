/*
 * Opens a two-page PDF from the harness in a licensed headless window and checks its page count
 * and second-page text.
 */
using Avalonia.Headless.XUnit;
using Xunit;
using static WindowsPdf.Tests.WindowHarness;

namespace WindowsPdf.Tests;

public class WindowStartTests
{
    [AvaloniaFact]
    public void OpenedPdfShowsItsPagesAndText()
    {
        var (window, view) = Open(MakePdf("First page", "Second page"));
        Assert.Equal(2, view.Doc.PageCount);
        // Page indexes start at zero, as in MakePdf, so index 1 is the second page.
        Assert.Contains("Second page", view.Doc.GetPageText(1));
        window.CloseWithoutAsking();
    }
}
