/*
 * Status text of the page view's scan editing.
 */
namespace WindowsPdf.App;

internal static class AppText
{
    internal static string ScanPieceSelectedStatus() => "Scan piece selected: drag it to move it.";
    internal static string NoScanLineStatus() => "There is no recognised line here.";
}
