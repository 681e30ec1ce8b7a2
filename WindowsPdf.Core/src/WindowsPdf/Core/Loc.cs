/*
 * The two zoom choices that are not a percentage.
 */
namespace WindowsPdf.Core;

internal static class Loc
{
    public const string FitWidth = "Fit width";
    public const string FitPage = "Fit page";
}
