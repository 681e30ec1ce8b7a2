/*
 * Compares two renderings of the same page, made before and after an edit at the same scale.
 * Pixels inside the areas the edit touched (view points, times the scale, plus a small margin)
 * may change freely; anywhere else a visible change counts as damage.
 */
namespace WindowsPdf.Core;

internal static class PageGuard
{
    /// <summary>True when the page changed outside the touched areas, or its raster size changed.</summary>
    public static bool Damaged(RenderedPage before, RenderedPage after, IReadOnlyList<RectD> touched, double scale)
    {
        if (before.Width != after.Width || before.Height != after.Height) return true;
        int w = before.Width, h = before.Height;
        // Anti-aliased edges of a moved or re-encoded object spill a pixel or two past its bounds.
        var allowed = new bool[w * h];
        foreach (var r in touched)
        {
            int x0 = Math.Clamp((int)Math.Floor(r.X * scale) - 2, 0, w), x1 = Math.Clamp((int)Math.Ceiling(r.Right * scale) + 2, 0, w);
            int y0 = Math.Clamp((int)Math.Floor(r.Y * scale) - 2, 0, h), y1 = Math.Clamp((int)Math.Ceiling(r.Bottom * scale) + 2, 0, h);
            for (int y = y0; y < y1; y++)
                Array.Fill(allowed, true, y * w + x0, x1 - x0);
        }
        // A few stray pixels are rendering noise; more than 1 in 2000 outside the edit is damage.
        int changed = 0, limit = Math.Max(4, w * h / 2000);
        for (int i = 0; i < w * h; i++)
        {
            if (allowed[i]) continue;
            int o = i * 4;
            int diff = Math.Max(Math.Max(Math.Abs(before.Pixels[o] - after.Pixels[o]), Math.Abs(before.Pixels[o + 1] - after.Pixels[o + 1])),
                Math.Max(Math.Abs(before.Pixels[o + 2] - after.Pixels[o + 2]), Math.Abs(before.Pixels[o + 3] - after.Pixels[o + 3])));
            if (diff > 40 && ++changed > limit) return true;
        }
        return false;
    }
}
