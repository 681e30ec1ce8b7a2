/*
 * Text of the properties panel's comment and font import parts. ColourBurst is the key a colour row
 * edits under, which is its label.
 */
namespace Brasato.Core;

internal static class BrasatoText
{
    internal static string NoAuthor => "";
    internal static string ColourBurst => "Colour";
    internal static string FontFiles => "Font files";
    internal static string FontsType => "Fonts";
    internal static string TheseWerentFonts => "These files are not fonts: ";
    internal static string CommaSpace => ", ";
    internal static string PanelMissedChange => "The item the panel edits is no longer selected.";
}
