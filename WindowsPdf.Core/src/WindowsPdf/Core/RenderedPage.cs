/*
 * Holds a rendered page's pixel buffer with its width and height.
 */
namespace WindowsPdf.Core;

/// <summary>A rendered page as four bytes per pixel plus the stride in bytes.</summary>
public sealed record RenderedPage(byte[] Pixels, int Width, int Height)
{
    /// <summary>
    /// Rows are unpadded: a page 100 pixels wide has a stride of 400 bytes.
    /// </summary>
    public int Stride => Width * 4;
}
