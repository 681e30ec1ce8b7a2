/*
 * A sheet of paper in points, with its printable box. DriverCode keeps the print driver's own
 * paper number where a driver listed it; IsCustom marks a size the user typed, and NotAccepted a
 * custom size the printer turned down.
 */
using System.Globalization;

namespace WindowsPdf.Core;

public sealed record PaperInfo(string Name, SizeD Size, RectD Printable)
{
    private const double PointsPerMm = 72 / 25.4;

    public int DriverCode { get; init; }
    public bool IsCustom { get; init; }
    public bool NotAccepted { get; init; }

    public double WidthMm => Size.Width / PointsPerMm;
    public double HeightMm => Size.Height / PointsPerMm;

    public static PaperInfo A4 => Simple("A4", 595, 842, 18);
    public static PaperInfo Letter => Simple("Letter", 612, 792, 18);

    /// <summary>A sheet whose printable box is inset by the same margin on every side.</summary>
    public static PaperInfo Simple(string name, double width, double height, double margin) =>
        new(name, new SizeD(width, height), new RectD(margin, margin, width - 2 * margin, height - 2 * margin));

    /// <summary>True when both sheets measure the same, to within a millimetre, whatever their names.</summary>
    public bool SameAs(PaperInfo other) =>
        Math.Abs(WidthMm - other.WidthMm) < 1 && Math.Abs(HeightMm - other.HeightMm) < 1;

    public string Describe() =>
        string.Format(CultureInfo.InvariantCulture, "{0} ({1:0.#} × {2:0.#} mm)", Name, WidthMm, HeightMm);
}
