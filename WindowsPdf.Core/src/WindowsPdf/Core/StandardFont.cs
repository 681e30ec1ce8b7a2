/*
 * Names of the standard PDF fonts, as the string TextStyle.Font takes; the same name every
 * default font parameter in the core spells out.
 */
namespace WindowsPdf.Core;

public static class StandardFont
{
    public const string Helvetica = "Helvetica";
    public const string TimesItalic = "Times-Italic";
}
