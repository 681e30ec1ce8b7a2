/*
 * An 8-bit colour with alpha. A is settable, since faded copies change only the alpha.
 */
namespace WindowsPdf.Core;

public record struct Rgba(byte R, byte G, byte B, byte A)
{
    public static Rgba Black => new(0, 0, 0, 255);
    public static Rgba White => new(255, 255, 255, 255);
    public static Rgba Red => new(255, 0, 0, 255);
    public static Rgba Yellow => new(255, 255, 0, 255);
}
