/*
 * A 2D affine transform in PDF's [a b c d e f] form: x' = a·x + c·y + e, y' = b·x + d·y + f.
 * Then composes left to right: m.Then(n) applies m first, then n.
 */
namespace WindowsPdf.Core;

public readonly record struct Affine(double A, double B, double C, double D, double E, double F)
{
    public static Affine Identity => new(1, 0, 0, 1, 0, 0);
    public static Affine Translate(double x, double y) => new(1, 0, 0, 1, x, y);
    public static Affine Scale(double sx, double sy) => new(sx, 0, 0, sy, 0, 0);

    /// <summary>A counter-clockwise turn as seen on screen, in view space where y points down.</summary>
    public static Affine RotateViewCcw(double degrees)
    {
        double t = degrees * Math.PI / 180d, cos = Math.Cos(t), sin = Math.Sin(t);
        return new Affine(cos, -sin, sin, cos, 0, 0);
    }

    public Affine Then(Affine n) => new(
        A * n.A + B * n.C, A * n.B + B * n.D,
        C * n.A + D * n.C, C * n.B + D * n.D,
        E * n.A + F * n.C + n.E, E * n.B + F * n.D + n.F);

    public Affine Invert()
    {
        double det = A * D - B * C;
        double a = D / det, b = -B / det, c = -C / det, d = A / det;
        return new Affine(a, b, c, d, -(E * a + F * c), -(E * b + F * d));
    }

    public PointD Apply(double x, double y) => new(A * x + C * y + E, B * x + D * y + F);
    public PointD Apply(PointD p) => Apply(p.X, p.Y);

    /// <summary>The axis-aligned bounds of the mapped box given by its left, bottom, right and top.</summary>
    public RectD MapBounds(double left, double bottom, double right, double top)
    {
        PointD p1 = Apply(left, bottom), p2 = Apply(right, bottom), p3 = Apply(right, top), p4 = Apply(left, top);
        double minX = Math.Min(Math.Min(p1.X, p2.X), Math.Min(p3.X, p4.X));
        double minY = Math.Min(Math.Min(p1.Y, p2.Y), Math.Min(p3.Y, p4.Y));
        double maxX = Math.Max(Math.Max(p1.X, p2.X), Math.Max(p3.X, p4.X));
        double maxY = Math.Max(Math.Max(p1.Y, p2.Y), Math.Max(p3.Y, p4.Y));
        return new RectD(minX, minY, maxX - minX, maxY - minY);
    }
}
