/*
 * Writes a zoom factor the way the zoom choices show it: 1 is "100%".
 */
using System.Globalization;

namespace WindowsPdf.Core;

internal static class ZoomFactor
{
    public static string FormatPercent(double factor) => Math.Round(factor * 100).ToString(CultureInfo.InvariantCulture) + "%";
}
