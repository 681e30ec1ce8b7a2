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

    /// <summary>An opaque colour.</summary>
    public Rgba(byte R, byte G, byte B) : this(R, G, B, 255) { }

    /// <summary>The same colour at an opacity of 0–1, e.g. 0.5 gives alpha 128.</summary>
    public Rgba WithAlpha(double opacity) => this with { A = (byte)Math.Round(Math.Clamp(opacity, 0, 1) * 255) };
}
