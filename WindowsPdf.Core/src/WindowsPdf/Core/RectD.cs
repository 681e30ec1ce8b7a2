/*
 * Immutable double-precision rectangle in view space, y pointing down: Top is Y and Bottom is
 * Y + Height.
 */
namespace WindowsPdf.Core;

public readonly record struct RectD(double X, double Y, double Width, double Height)
{
    public double Left => X;
    public double Top => Y;
    public double Right => X + Width;
    public double Bottom => Y + Height;
    public PointD Center => new(X + Width / 2, Y + Height / 2);

    public bool Contains(PointD p) => Contains(p, 0);

    /// <summary>True when the point lies inside the rectangle grown by the tolerance on every side.</summary>
    public bool Contains(PointD p, double tolerance) =>
        p.X >= Left - tolerance && p.X <= Right + tolerance && p.Y >= Top - tolerance && p.Y <= Bottom + tolerance;

    /// <summary>The rectangle spanned by two opposite corners, in any order.</summary>
    public static RectD FromPoints(PointD a, PointD b) =>
        new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y));
}
