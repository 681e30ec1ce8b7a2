/*
 * The font new text and comments use until the user picks another (a PDF standard font).
 */
namespace WindowsPdf.Core;

internal static class AnnotationLifting
{
    public const string DefaultFont = "Helvetica";
}
