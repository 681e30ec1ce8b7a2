/*
 * Reads picture files into four bytes a pixel (blue, green, red, alpha, not premultiplied) and
 * writes rendered pages back out as PNG or JPEG, through SkiaSharp. Save treats the pixels as
 * opaque, as a rendered page is; SaveTransparent and Png keep the alpha channel.
 */
using SkiaSharp;
using WindowsPdf.Core;

namespace WindowsPdf.App;

internal static class ImageIO
{
    public static (byte[] Bgra, int Width, int Height) Load(string path)
    {
        using var stream = File.OpenRead(path);
        return Load(stream);
    }

    public static (byte[] Bgra, int Width, int Height) Load(Stream stream)
    {
        using var source = SKBitmap.Decode(stream)
            ?? throw new InvalidDataException("The file is not a picture this program can read.");
        using var converted = new SKBitmap(new SKImageInfo(source.Width, source.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul));
        if (!source.CopyTo(converted, SKColorType.Bgra8888))
            throw new InvalidDataException("The picture's colours could not be read.");
        return (converted.Bytes, converted.Width, converted.Height);
    }

    /// <summary>Writes the picture as a JPEG when <paramref name="jpeg"/> is set, otherwise as a PNG.</summary>
    public static void Save(RenderedPage image, string path, bool jpeg) =>
        File.WriteAllBytes(path, Encode(image, SKAlphaType.Opaque, jpeg ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png));

    public static void SaveTransparent(RenderedPage image, string path) => File.WriteAllBytes(path, Png(image));

    /// <summary>The picture as PNG bytes, transparency kept.</summary>
    public static byte[] Png(RenderedPage image) => Encode(image, SKAlphaType.Unpremul, SKEncodedImageFormat.Png);

    private static byte[] Encode(RenderedPage image, SKAlphaType alpha, SKEncodedImageFormat format)
    {
        using var bitmap = new SKBitmap();
        var info = new SKImageInfo(image.Width, image.Height, SKColorType.Bgra8888, alpha);
        var handle = System.Runtime.InteropServices.GCHandle.Alloc(image.Pixels, System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
            bitmap.InstallPixels(info, handle.AddrOfPinnedObject(), image.Stride);
            using var data = bitmap.Encode(format, 90)
                ?? throw new InvalidOperationException("The picture could not be encoded.");
            return data.ToArray();
        }
        finally { handle.Free(); }
    }
}
