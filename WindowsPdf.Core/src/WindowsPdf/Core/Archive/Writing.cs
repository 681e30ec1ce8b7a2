/*
 * The faces PDF/A output carries in place of fonts a file names but does not hold: families that
 * share the widths of Times, Arial and Courier, the style suffixes a font's name takes in the font
 * library, and the producer written into the file.
 */
namespace WindowsPdf.Core.Archive;

internal static class Writing
{
    public const string SerifRoman = "Liberation Serif";
    public const string SansRoman = "Liberation Sans";
    public const string Monospace = "Liberation Mono";
    public const string SerifBold = " Bold";
    public const string SerifItalic = " Italic";
    public const string SerifBoldItalic = " Bold Italic";
    public const string Producer = "WindowsPDF";
}
