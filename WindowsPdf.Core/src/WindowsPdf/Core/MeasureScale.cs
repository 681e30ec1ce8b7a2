/*
 * Converts measurements taken in PDF points into real-world lengths and areas. A scale is built
 * once from a distance measured on the page and the real distance it stands for. Length and Area
 * then work purely in points, and FormatLength and FormatArea multiply by UnitsPerPoint once or
 * twice before printing the value with its unit.
 */
namespace WindowsPdf.Core;

/// <summary>
/// Scales a drawing: how many real-world units make up one PDF point.
///
/// It comes from a measurement made on the page itself – a distance on the
/// page and the real distance it stands for – and every length or area that
/// follows is reported in the chosen unit.
/// </summary>
public sealed record MeasureScale(double UnitsPerPoint, string Unit)
{
    /// <summary>The scale of the paper itself, in millimetres.</summary>
    public static MeasureScale Paper { get; } = new(25.4 / 72, "mm");

    /// <summary>The choices a caller may offer the user.</summary>
    public static readonly string[] Units = ["mm", "cm", "m", "km", "in", "ft", "yd", "mi", "pt"];

    /// <summary>One unit, in points.</summary>
    public static double PointsPer(string unit) => unit switch
    {
        "mm" => 72.0 / 25.4,
        "cm" => 72.0 / 2.54,
        "m" => 72000.0 / 25.4,
        "km" => 72000.0 / 25.4 * 1000,
        "in" => 72,
        "ft" => 864,
        "yd" => 2592,
        "mi" => 72 * 63360.0,
        "pt" => 1,
        _ => throw new ArgumentException("An unknown unit of measure.", nameof(unit)),
    };

    /// <summary>The scale a known distance was measured against. Both lengths
    /// must be positive and finite, and both units known.</summary>
    public static MeasureScale From(double onPaper, string paperUnit,
                                    double inReality, string realUnit)
    {
        // The negated comparisons also reject NaN, since every comparison with NaN is false; zero
        // and negative lengths fail the same way.
        if (!(onPaper > 0) || !(inReality > 0) || double.IsInfinity(onPaper) ||
            double.IsInfinity(inReality))
            throw new ArgumentException(
                "The clicked distance and the typed one must both be measured.");
        PointsPer(realUnit); // names the unit before it answers for it
        // Converts the paper distance to points and divides the real distance by it. For example,
        // 50 mm on paper standing for 10 m is 50 × 72 / 25.4 ≈ 141.73 points, which gives about
        // 0.0706 m per point.
        return new MeasureScale(inReality / (onPaper * PointsPer(paperUnit)),
                                realUnit);
    }

    /// <summary>The scale for a length given directly in page points.</summary>
    public static MeasureScale FromKnownLength(double pointsOnPage, double reality, string unit)
        => From(pointsOnPage, Units[^1], reality, unit);

    /// <summary>The drawn length of a polyline (open) or ring (closed).</summary>
    public static double Length(IReadOnlyList<PointD> points, bool closed = false)
    {
        double length = 0;
        for (int i = 1; i < points.Count; i++)
            length += Distance(points[i - 1], points[i]);
        // The closing segment back to the first point is added only for three or more points, so
        // an empty list or a single point gives 0.
        if (closed && points.Count > 2)
            length += Distance(points[^1], points[0]);
        return length;
    }

    static double Distance(PointD a, PointD b) => Math.Sqrt(
        (a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>The drawn area inside a ring – the shoelace formula, so a
    /// concave outline gets the region it actually encloses.</summary>
    public static double Area(IReadOnlyList<PointD> points)
    {
        double twice = 0;
        for (int i = 0; i < points.Count; i++)
        {
            var a = points[i];
            var b = points[(i + 1) % points.Count];
            twice += a.X * b.Y - b.X * a.Y;
        }
        // Taking the absolute value before halving makes the result independent of winding
        // direction. The square (0,0),(1,0),(1,1),(0,1) sums to 2 and gives 1, and fewer than
        // three points always give 0.
        return Math.Abs(twice) / 2;
    }

    /// <summary>A length in the chosen unit, with fewer decimals the larger
    /// the value.</summary>
    public string FormatLength(double points)
        => Number(points * UnitsPerPoint) + " " + Unit;

    /// <summary>
    /// Areas scale by the square of UnitsPerPoint, so 100 square points at 0.5 units per point read
    /// as 25 square units.
    /// </summary>
    public string FormatArea(double squarePoints)
        => Number(squarePoints * UnitsPerPoint * UnitsPerPoint) + " " + Unit + "²";

    /// <summary>
    /// Uses the current culture's number format: 1234.5 prints with no decimals, 12.34 with one,
    /// 0.5 with two, and 0.05 or any negative value with three.
    /// </summary>
    static string Number(double value) => value.ToString(
        value >= 1000 ? "N0" : value >= 10 ? "N1" : value >= 0.1 ? "N2" : "N3");
}
