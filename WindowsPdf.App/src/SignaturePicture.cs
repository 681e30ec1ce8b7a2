/*
 * Turns pen strokes, clipboard contents or a 32/24-bit Windows bitmap into one cropped BGRA
 * signature picture, with every path ending in Clean. FromStrokes rasterizes strokes at four times
 * scale onto a transparent SkiaSharp canvas. FromClipboard tries the encoded formats first, then
 * the first existing local file via ImageIO.Load, then on Windows the raw clipboard bitmap read
 * through the Win32 calls. Clean makes an opaque background transparent only when no pixel already
 * has alpha below 200, then crops to the visible pixels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace WindowsPdf.App;

// A captured signature: a tightly cropped BGRA rectangle. Drawn signatures become transparent-background
// ink images, and imported opaque ones get their background colour keyed out.
internal sealed record SignaturePicture(byte[] Bgra, int Width, int Height);

internal static class SignaturePictures
{
    // Normalizes a decoded image into a cropped BGRA rectangle: an opaque image has its background
    // (the colour of its border) keyed out to transparency, and the result is cropped to the inked
    // bounding box with a little margin.
    public static SignaturePicture? Clean(byte[] bgra, int width, int height)
    {
        // Rejects empty dimensions and buffers too short to hold width*height four-byte pixels.
        if (width < 1 || height < 1 || bgra.Length < width * height * 4)
        {
            return null;
        }
        // Alpha is rewritten in place below, so work on a copy and leave the caller's array
        // untouched.
        var pixels = (byte[])bgra.Clone();

        // A single pixel with alpha under 200 marks the image as already transparent, as stroke
        // renders on a cleared canvas are, and skips background keying.
        var alreadyClean = false;
        for (var index = 3; index < pixels.Length; index += 4)
        {
            if (pixels[index] < 200) { alreadyClean = true; break; }
        }
        if (!alreadyClean)
        {
            // Background = colour of the border pixels (median per channel, robust to 1-3px of ink at
            // the edge). Distance from it becomes opacity, which keeps the black ink fully visible.
            var red = new List<byte>();
            var green = new List<byte>();
            var blue = new List<byte>();
            void Edge(int x, int y)
            {
                var index = (y * width + x) * 4;
                blue.Add(pixels[index]); green.Add(pixels[index + 1]); red.Add(pixels[index + 2]);
            }
            // Top and bottom rows first, then the left and right columns, so corners are sampled
            // twice; a 3x2 image gives 6 + 4 = 10 samples per channel.
            for (var x = 0; x < width; x++) { Edge(x, 0); Edge(x, height - 1); }
            for (var y = 0; y < height; y++) { Edge(0, y); Edge(width - 1, y); }
            // Sorts the list in place and takes the element at Count / 2, so an even count picks
            // the upper middle: [10, 250, 255, 255] gives 255.
            static byte Middle(List<byte> v) { v.Sort(); return v[v.Count / 2]; }
            var bgB = Middle(blue); var bgG = Middle(green); var bgR = Middle(red);
            for (var index = 0; index + 3 < width * height * 4; index += 4)
            {
                var difference = Math.Max(Math.Abs(pixels[index] - bgB),
                    Math.Max(Math.Abs(pixels[index + 1] - bgG), Math.Abs(pixels[index + 2] - bgR)));
                // The largest channel distance maps linearly to opacity: 30 or less becomes 0, 60
                // becomes 30*255/60 = 127, and 90 or more becomes 255, so black ink on white
                // (distance 255) stays fully opaque.
                pixels[index + 3] = (byte)Math.Clamp((difference - 30) * 255 / 60, 0, 255);
            }
        }

        // Starting outside the image lets the first visible pixel set all four bounds, and right
        // stays -1 only when nothing is visible.
        var left = width; var top = height; var right = -1; var bottom = -1;
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                // Pixels with alpha of 40 or less count as background, so faint edges do not widen
                // the crop.
                if (pixels[(y * width + x) * 4 + 3] <= 40) continue;
                left = Math.Min(left, x); top = Math.Min(top, y);
                right = Math.Max(right, x); bottom = Math.Max(bottom, y);
            }
        }
        if (right < 0)
        {
            return null; // nothing visible
        }
        // Adds a 2-pixel margin clamped to the image; ink spanning x 0..9 in a 10-wide image keeps
        // left 0 and right 9.
        left = Math.Max(0, left - 2); top = Math.Max(0, top - 2);
        right = Math.Min(width - 1, right + 2); bottom = Math.Min(height - 1, bottom + 2);
        var cropWidth = right - left + 1; var cropHeight = bottom - top + 1;
        var cropped = new byte[cropWidth * cropHeight * 4];
        for (var y = 0; y < cropHeight; y++)
        {
            // Each cropped row starts at column left of source row top + y and is copied as one
            // contiguous run.
            Array.Copy(pixels, ((top + y) * width + left) * 4, cropped, y * cropWidth * 4, cropWidth * 4);
        }
        return new SignaturePicture(cropped, cropWidth, cropHeight);
    }

    // Rasterizes stored pen strokes (document points) into a cropped transparent-background BGRA image
    // in the ink color.
    public static SignaturePicture? FromStrokes(IReadOnlyList<IReadOnlyList<Point>> strokes, Color ink, double thickness = 2.6)
    {
        // Each document unit becomes four pixels.
        const double scale = 4;
        var points = strokes.SelectMany(s => s).ToList();
        if (points.Count < 2)
        {
            return null;
        }
        // Bounds are padded by the thickness so round caps at the extremes fit; points spanning x
        // 10..20 with thickness 2.6 give left 7.4, right 22.6 and width ceil(15.2 * 4) = 61.
        var left = points.Min(p => p.X) - thickness;
        var top = points.Min(p => p.Y) - thickness;
        var right = points.Max(p => p.X) + thickness;
        var bottom = points.Max(p => p.Y) + thickness;
        var width = Math.Max(1, (int)Math.Ceiling((right - left) * scale));
        var height = Math.Max(1, (int)Math.Ceiling((bottom - top) * scale));
        // Oversized renders are refused rather than allocated.
        if (width > 6000 || height > 4000)
        {
            return null;
        }
        using var surface = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(
            width, height, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Unpremul));
        using var canvas = new SkiaSharp.SKCanvas(surface);
        // The transparent background makes Clean skip keying and only crop around the drawn ink.
        canvas.Clear(SkiaSharp.SKColors.Transparent);
        using var paint = new SkiaSharp.SKPaint
        {
            IsAntialias = true,
            Style = SkiaSharp.SKPaintStyle.Stroke,
            StrokeCap = SkiaSharp.SKStrokeCap.Round,
            StrokeJoin = SkiaSharp.SKStrokeJoin.Round,
            StrokeWidth = (float)(thickness * scale),
            Color = new SkiaSharp.SKColor(ink.R, ink.G, ink.B)
        };
        // Each stroke is its own path, so separate strokes are not joined by a line.
        foreach (var stroke in strokes.Where(s => s.Count > 0))
        {
            using var path = new SkiaSharp.SKPath();
            path.MoveTo((float)((stroke[0].X - left) * scale), (float)((stroke[0].Y - top) * scale));
            foreach (var point in stroke)
            {
                path.LineTo((float)((point.X - left) * scale), (float)((point.Y - top) * scale));
            }
            canvas.DrawPath(path, paint);
        }
        return Clean(surface.Bytes, width, height);
    }

    // A signature copied from the clipboard: encoded image data, image files, and on Windows the legacy
    // bitmap format (so screenshot tools like the Snipping tool work).
    public static async Task<SignaturePicture?> FromClipboard(Avalonia.Input.Platform.IClipboard? clipboard)
    {
        if (clipboard is null)
        {
            return null;
        }
        try
        {
            var formats = await clipboard.GetFormatsAsync();
            // Formats are tried in this order, and the first one whose data is a byte array that
            // decodes wins.
            foreach (var format in new[] { "PNG", "image/png", "public.png", "Bitmap" })
            {
                if (!formats.Contains(format)) continue;
                if (await clipboard.GetDataAsync(format) is not byte[] encoded) continue;
                if (Decode(encoded) is { } decoded) return Clean(decoded.Bgra, decoded.Width, decoded.Height);
            }
            if (await clipboard.GetDataAsync(Avalonia.Input.DataFormats.Files) is IEnumerable<Avalonia.Platform.Storage.IStorageItem> files)
            {
                // Only the first listed file with an existing local path is loaded, because the
                // loop returns on its first pass.
                foreach (var path in files.Select(f => f.TryGetLocalPath()).OfType<string>().Where(File.Exists))
                {
                    var (pixels, width, height) = ImageIO.Load(path);
                    return Clean(pixels, width, height);
                }
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException or COMException)
        {
            // The clipboard can be momentarily locked by another app; fall through to the Windows DIB path.
        }
        // Reached when nothing above produced a picture or when one of the caught clipboard
        // exceptions ended the attempt.
        if (OperatingSystem.IsWindows() && ReadWindowsBitmap() is { } dib && FromDib(dib) is { } bitmap)
        {
            return Clean(bitmap.Bgra, bitmap.Width, bitmap.Height);
        }
        return null;
    }

    // Decodes encoded image bytes into a BGRA picture.
    private static SignaturePicture? Decode(byte[] encoded)
    {
        using var source = SkiaSharp.SKBitmap.Decode(encoded);
        if (source is null)
        {
            return null;
        }
        using var converted = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(
            source.Width, source.Height, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Unpremul));
        // A failed conversion yields null, just like undecodable input.
        return source.CopyTo(converted, SkiaSharp.SKColorType.Bgra8888)
            ? new SignaturePicture(converted.Bytes, converted.Width, converted.Height) : null;
    }

    // Converts a Windows clipboard bitmap (BITMAPINFOHEADER + color rows) to BGRA.
    public static SignaturePicture? FromDib(byte[] dib)
    {
        if (dib.Length < 40)
        {
            return null;
        }
        // Header fields sit at their standard BITMAPINFOHEADER offsets: size, width, height, bit
        // count and compression.
        var headerSize = BitConverter.ToInt32(dib, 0);
        var width = BitConverter.ToInt32(dib, 4);
        var heightSigned = BitConverter.ToInt32(dib, 8);
        var bitsPerPixel = BitConverter.ToUInt16(dib, 14);
        var compression = BitConverter.ToInt32(dib, 16);
        // A positive height means rows are stored bottom-up; a negative one means top-down.
        var bottomUp = heightSigned > 0;
        var height = Math.Abs(heightSigned);
        // Only uncompressed (0) or bitfield (3) pixels at 24 or 32 bits are read, with each side
        // capped at 20000.
        if (headerSize < 40 || headerSize > dib.Length || width < 1 || width > 20000 || height < 1 || height > 20000
            || bitsPerPixel is not (24 or 32) || compression is not (0 or 3))
        {
            return null;
        }
        // A 40-byte header with bitfield compression is followed by three 4-byte colour masks,
        // hence the extra 12 bytes.
        var pixelStart = headerSize + (compression == 3 && headerSize == 40 ? 12 : 0);
        // Rows are padded to 4 bytes: width 5 at 24 bits is 15 bytes, and (15 + 3) & ~3 gives 16.
        var stride = (width * bitsPerPixel / 8 + 3) & ~3;
        // The product is computed as long so a large stride times height cannot overflow before
        // the length check.
        if (pixelStart + (long)stride * height > dib.Length)
        {
            return null;
        }
        var bgra = new byte[width * height * 4];
        var anyAlpha = false;
        for (var y = 0; y < height; y++)
        {
            // For bottom-up data, output row 0 comes from the last stored row.
            var rowStart = pixelStart + (bottomUp ? height - 1 - y : y) * stride;
            for (var x = 0; x < width; x++)
            {
                var source = rowStart + x * bitsPerPixel / 8;
                var target = (y * width + x) * 4;
                bgra[target] = dib[source];
                bgra[target + 1] = dib[source + 1];
                bgra[target + 2] = dib[source + 2];
                bgra[target + 3] = bitsPerPixel == 32 ? dib[source + 3] : (byte)255;
                anyAlpha |= bitsPerPixel == 32 && dib[source + 3] != 0;
            }
        }
        // A 32-bit bitmap whose alpha bytes are all zero is treated as opaque, so Clean then keys
        // its background instead of seeing a blank image.
        if (!anyAlpha)
        {
            for (var index = 3; index < bgra.Length; index += 4) bgra[index] = 255;
        }
        return new SignaturePicture(bgra, width, height);
    }

    /// <summary>
    /// Win32 clipboard format identifier for a device-independent bitmap.
    /// </summary>
    private const uint CfDib = 8;

    [DllImport("user32.dll")]
    private static extern bool OpenClipboard(IntPtr owner);

    [DllImport("user32.dll")]
    private static extern bool CloseClipboard();

    [DllImport("user32.dll")]
    private static extern IntPtr GetClipboardData(uint format);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GlobalLock(IntPtr handle);

    [DllImport("kernel32.dll")]
    private static extern bool GlobalUnlock(IntPtr handle);

    [DllImport("kernel32.dll")]
    private static extern UIntPtr GlobalSize(IntPtr handle);

    private static byte[]? ReadWindowsBitmap()
    {
        if (!OpenClipboard(IntPtr.Zero))
        {
            return null;
        }
        try
        {
            var handle = GetClipboardData(CfDib);
            if (handle == IntPtr.Zero)
            {
                return null;
            }
            var pointer = GlobalLock(handle);
            if (pointer == IntPtr.Zero)
            {
                return null;
            }
            try
            {
                // The size must hold at least a 40-byte header and stay under 200,000,000 bytes,
                // which also lets the int cast below keep its value.
                var size = (long)GlobalSize(handle);
                if (size is < 40 or > 200_000_000)
                {
                    return null;
                }
                var bytes = new byte[size];
                Marshal.Copy(pointer, bytes, 0, (int)size);
                return bytes;
            }
            finally
            {
                // The memory is unlocked before the outer finally closes the clipboard, and both
                // run on every return path.
                GlobalUnlock(handle);
            }
        }
        finally
        {
            CloseClipboard();
        }
    }
}
