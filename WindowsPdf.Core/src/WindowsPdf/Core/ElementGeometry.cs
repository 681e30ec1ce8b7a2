/*
 * Converts between page coordinates and an element's local frame, which is centred on X,Y and
 * rotated by Rotation degrees. It uses that frame to compute page bounds, apply moves and resizes,
 * and hit-test clicks. Point kinds with at least two vertices (four numbers) work from their flat
 * Points list rather than width and height: a move shifts every vertex, a resize scales the
 * vertices about the new centre, and a hit measures distance to each segment. Simplify stands
 * apart: it thins a stroke with an iterative RDP pass and raises the tolerance until the result
 * fits the cap.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WindowsPdf.Core;

/// <summary>One element’s id, props, and page position.</summary>
public sealed record ElementInfo(string Id, int Page, ElementProps Props, RectD Bounds);

/// <summary>Transform math for an element: page coordinates ↔ the element’s local frame (origin = centre, rotation applied),
/// plus moving / resizing in page space and hit-testing by a point. Point-kind elements (pen, line, arrow, polygon) are
/// treated as unrotated and store their vertices in page coords.</summary>
public static class ElementGeometry
{
    /// <summary>Axis-aligned bounds of a flat <c>[x0,y0,x1,y1,…]</c> point list.</summary>
    public static RectD PointsBounds(IReadOnlyList<double> pts)
    {
        // The extreme seeds are replaced by the first pair. The i + 1 < Count test skips an odd
        // trailing value.
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        for (int i = 0; i + 1 < pts.Count; i += 2)
        {
            minX = Math.Min(minX, pts[i]);
            maxX = Math.Max(maxX, pts[i]);
            minY = Math.Min(minY, pts[i + 1]);
            maxY = Math.Max(maxY, pts[i + 1]);
        }
        // With fewer than two values the seeds are never replaced, so a zero rect is returned
        // instead of an inverted one.
        return pts.Count >= 2 ? new RectD(minX, minY, maxX - minX, maxY - minY) : new RectD(0, 0, 0, 0);
    }

    /// <summary>A local (element-frame) point → page coordinates.</summary>
    public static PointD ToPage(ElementProps p, double lx, double ly)
    {
        // Degrees become radians, the local point is rotated, and then it is offset by the centre.
        // For example, at 90° the local point (10,0) maps to about (X, Y+10).
        double t = p.Rotation * Math.PI / 180d;
        double cos = Math.Cos(t), sin = Math.Sin(t);
        return new PointD(p.X + lx * cos - ly * sin, p.Y + lx * sin + ly * cos);
    }

    /// <summary>A page-space point → the element’s local frame (centre at origin, rotation undone).</summary>
    public static PointD ToLocal(ElementProps p, PointD page)
    {
        // The negated angle undoes ToPage: the point is translated to the centre, then rotated
        // back. So ToLocal(p, ToPage(p, lx, ly)) gives (lx, ly) back, up to rounding.
        double t = -p.Rotation * Math.PI / 180d;
        double cos = Math.Cos(t), sin = Math.Sin(t);
        double dx = page.X - p.X, dy = page.Y - p.Y;
        return new PointD(dx * cos - dy * sin, dx * sin + dy * cos);
    }

    /// <summary>Page positions of the four rotated corners of an axis-aligned (local) box, in TL,TR,BR,BL order.</summary>
    public static PointD[] Corners(ElementProps p)
    {
        double hw = p.Width / 2, hh = p.Height / 2;
        return
        [
            ToPage(p, -hw, -hh), ToPage(p, hw, -hh), ToPage(p, hw, hh), ToPage(p, -hw, hh),
        ];
    }

    /// <summary>The element’s axis-aligned bounding box in page coordinates (corners under rotation).</summary>
    public static RectD Bounds(ElementProps p)
    {
        PointD[] c = Corners(p);
        // Under rotation this box is larger than Width×Height. A 10×10 element at 45° gives about
        // 14.14×14.14.
        double minX = c.Min(q => q.X), maxX = c.Max(q => q.X), minY = c.Min(q => q.Y), maxY = c.Max(q => q.Y);
        return new RectD(minX, minY, maxX - minX, maxY - minY);
    }

    /// <summary>The props for this element moved by a page delta.</summary>
    public static ElementProps Moved(ElementProps p, double dx, double dy)
    {
        // Box kinds, and point kinds with fewer than two vertices, only shift X,Y. Otherwise even
        // indices get dx and odd indices get dy, so the vertices stay in step with X,Y.
        if (!p.IsPointKind || p.Points.Length < 4) return p with { X = p.X + dx, Y = p.Y + dy };
        double[] pts = p.Points.Select((v, i) => i % 2 == 0 ? v + dx : v + dy).ToArray();
        return p with { Points = pts, X = p.X + dx, Y = p.Y + dy };
    }

    /// <summary>The props for this element resized so its bounding box is <paramref name="width"/>×<paramref name="height"/>
    /// while keeping the same <paramref name="centre"/> (box handles). <see cref="ElementKind.Text"/> scales its font size
    /// (and padding, border, corner radius) instead.</summary>
    public static ElementProps Resized(ElementProps p, double width, double height, PointD centre)
    {
        // The floor of 1 stops a handle dragged past the opposite side from producing a zero or
        // negative size.
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        if (p.IsPointKind && p.Points.Length >= 4)
        {
            RectD old = PointsBounds(p.Points);
            // A flat axis (such as a horizontal line with height 0) keeps scale 1 and avoids
            // dividing by near zero. For example, points spanning 100 wide resized to 50 give sx
            // 0.5, so each x becomes centre.X + (x - oldCentre.X) * 0.5.
            double sx = old.Width > 0.001 ? width / old.Width : 1d;
            double sy = old.Height > 0.001 ? height / old.Height : 1d;
            PointD oldCentre = old.Center;
            double[] pts = p.Points.Select((v, i) =>
                i % 2 == 0 ? centre.X + (v - oldCentre.X) * sx : centre.Y + (v - oldCentre.Y) * sy).ToArray();
            return (p with { Points = pts }).Normalized();
        }
        if (p.IsTextKind)
        {
            // Text scales by the width ratio only, and height is ignored. Width itself is not
            // assigned, so the font size drives the new extent. The stroke is scaled only when a
            // border exists.
            double scale = p.Width > 0.001 ? width / p.Width : 1d;
            scale = Math.Clamp(scale, 0.02, 50d);
            return p with
            {
                X = centre.X,
                Y = centre.Y,
                Size = (float)Math.Clamp(p.Size * scale, 1d, 1000d),
                Padding = p.Padding * scale,
                StrokeWidth = p.Border != null ? p.StrokeWidth * scale : p.StrokeWidth,
                Corner = p.Corner * scale,
            };
        }
        // Other box kinds take the new size and centre directly, and their rotation is left as it
        // was.
        return p with { X = centre.X, Y = centre.Y, Width = width, Height = height };
    }

    /// <summary>Whether page point <paramref name="page"/> hits this element (within <paramref name="tolerance"/> page points).
    /// Point kinds hit any segment; box kinds hit their visible area — unfilled rectangles and ellipses are hit only along the border.</summary>
    public static bool Hits(ElementProps p, PointD page, double tolerance = 3)
    {
        if (p.IsPointKind && p.Points.Length >= 4)
        {
            PointD local = ToLocal(p with { X = p.X, Y = p.Y }, page);
            // The hit band is half the stroke plus the tolerance, and it is never narrower than
            // the tolerance alone.
            double tol = Math.Max(tolerance, p.StrokeWidth / 2 + tolerance);
            PointD origin = new(p.X, p.Y);
            for (int i = 0; i + 3 < p.Points.Length; i += 2)
            {
                // Vertices are offset by X,Y so they are compared in the same centre-relative
                // frame as local.
                var a = new PointD(p.Points[i] - origin.X, p.Points[i + 1] - origin.Y);
                var b = new PointD(p.Points[i + 2] - origin.X, p.Points[i + 3] - origin.Y);
                if (DistanceToSegment(local, a, b) <= tol) return true;
            }
            return false;
        }
        PointD local2 = ToLocal(p, page);
        double hw = p.Width / 2, hh = p.Height / 2;
        // An invisible shape (no fill, or a fully transparent one) can only be picked by its border.
        bool filled = p.Fill is { A: > 8 }
            || p.Kind is ElementKind.Whiteout or ElementKind.Highlight or ElementKind.Image
            || p.IsTextKind;
        if (p.Kind == ElementKind.Ellipse)
        {
            double aOut = hw + tolerance, bOut = hh + tolerance;
            // A value above 1 lies outside the ellipse, which has been grown by the tolerance. A
            // zero or negative semi-axis forces 2, which counts as a miss.
            double outDist = aOut > 0 && bOut > 0 ? local2.X * local2.X / (aOut * aOut) + local2.Y * local2.Y / (bOut * bOut) : 2;
            if (outDist > 1) return false;
            if (filled) return true;
            // Border only: hit when outside the inner ellipse (the band the stroke would cover).
            double ain = Math.Max(0.5, hw - p.StrokeWidth / 2 - tolerance), bin = Math.Max(0.5, hh - p.StrokeWidth / 2 - tolerance);
            // The inner ellipse is shrunk by half the stroke plus the tolerance, and each axis is
            // floored at 0.5. With hw 50, stroke 2 and tolerance 3, ain is 46, so a point at x 48
            // on the axis gives 48²/46² > 1 and hits.
            return local2.X * local2.X / (ain * ain) + local2.Y * local2.Y / (bin * bin) >= 1;
        }
        // A point is tested against the local box grown by the tolerance on every side.
        if (Math.Abs(local2.X) > hw + tolerance || Math.Abs(local2.Y) > hh + tolerance) return false;
        // Filled shapes and every non-rectangle box kind hit anywhere inside the grown box.
        if (filled || p.Kind != ElementKind.Rectangle) return true;
        // Border only: hit when the point is within the border band near an edge.
        double band = p.StrokeWidth / 2 + tolerance;
        // With hw 50, stroke 2 and tolerance 3 the band is 4, so |x| ≥ 46 hits.
        return Math.Abs(local2.X) >= hw - band || Math.Abs(local2.Y) >= hh - band;
    }

    private static double DistanceToSegment(PointD p, PointD a, PointD b)
    {
        double rx = b.X - a.X, ry = b.Y - a.Y;
        double len2 = rx * rx + ry * ry;
        // The point is projected onto a→b, with t clamped to 0..1 so that points beyond an end
        // measure to that endpoint. A zero-length segment measures to a.
        double t = len2 < 1e-9 ? 0 : Math.Clamp(((p.X - a.X) * rx + (p.Y - a.Y) * ry) / len2, 0, 1);
        double cx = a.X + t * rx, cy = a.Y + t * ry;
        return Math.Sqrt((p.X - cx) * (p.X - cx) + (p.Y - cy) * (p.Y - cy));
    }

    /// <summary>Ramer–Douglas–Peucker simplification of a freehand stroke (<paramref name="tolerance"/> in page points);
    /// iterative (explicit stack) so a very long stroke can’t blow the call stack, and capped at <paramref name="maxPoints"/> —
    /// if RDP wouldn’t reduce it that far, the tolerance is raised and it’s re-run.</summary>
    public static List<PointD> Simplify(IReadOnlyList<PointD> pts, double tolerance = 0.3, int maxPoints = 500)
    {
        // A stroke of two or fewer points is returned as a copy, since there is nothing to drop.
        if (pts.Count <= 2) return pts.ToList();
        var points = new List<PointD>(pts);
        while (true)
        {
            var keep = new bool[points.Count];
            // Both endpoints are kept on every pass, so the stroke's start and end never move.
            keep[0] = keep[^1] = true;
            var stack = new Stack<(int First, int Last)>();
            // Each stack entry is a span whose endpoints are already kept; only its interior is
            // examined.
            stack.Push((0, points.Count - 1));
            while (stack.Count > 0)
            {
                (int first, int last) = stack.Pop();
                double dmax = 0;
                int index = -1;
                for (int i = first + 1; i < last; i++)
                {
                    double d = DistanceToSegment(points[i], points[first], points[last]);
                    if (d > dmax) { dmax = d; index = i; }
                }
                // The farthest interior point is kept, and its two halves are split further only
                // if it lies beyond the tolerance. Otherwise every interior point of the span is
                // dropped.
                if (index >= 0 && dmax > tolerance)
                {
                    keep[index] = true;
                    stack.Push((first, index));
                    stack.Push((index, last));
                }
            }
            var result = points.Where((_, i) => keep[i]).ToList();
            if (result.Count <= maxPoints) return result;
            // The next pass runs on the already reduced list, with the tolerance raised by 1.6
            // each round. For example, 0.3 becomes 0.48 and then 0.768.
            points = result;
            tolerance *= 1.6;
        }
    }
}
