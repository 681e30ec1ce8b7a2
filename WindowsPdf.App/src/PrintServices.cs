/*
 * Chooses the backend: a new Windows spooler service on Windows, otherwise a new CUPS service.
 * PaperSizes holds the papers offered where the print system names none, and reads a custom size
 * typed in millimetres.
 */
using WindowsPdf.Core;

namespace WindowsPdf.App;

/// <summary>
/// The print service of the current operating system: the Windows spooler on Windows, CUPS
/// elsewhere. Both back the same <see cref="IPrintService"/> model.
/// </summary>
internal static class PrintServices
{
    public static IPrintService Create() => OperatingSystem.IsWindows() ? new WindowsPrintService() : new CupsPrintService();
}

/// <summary>Standard papers, and custom ones from typed sizes.</summary>
internal static class PaperSizes
{
    private const double PointsPerMm = 72 / 25.4;

    /// <summary>The named sizes of the window's paper table, each with an 18-point margin.</summary>
    public static IReadOnlyList<PaperInfo> Standard { get; } =
        MainWindow.s_paperSizes.Where(p => p.W > 0).Select(p => PaperInfo.Simple(p.Name, p.W, p.H, 18)).ToArray();

    /// <summary>
    /// A custom paper from a width and a height in millimetres. A FormatException tells what is
    /// wrong: a missing or non-positive number, or a width above the height (swapped, as papers
    /// are given upright).
    /// </summary>
    public static PaperInfo Custom(string? width, string? height)
    {
        if (!MainWindow.TryParseNumber(width ?? "", out var w) || !MainWindow.TryParseNumber(height ?? "", out var h) || w <= 0 || h <= 0)
            throw new FormatException("Give the width and the height in millimetres.");
        if (w > h) throw new FormatException("The width and the height are swapped: the width is the shorter side.");
        return PaperInfo.Simple("Custom", w * PointsPerMm, h * PointsPerMm, 18) with { IsCustom = true };
    }
}
