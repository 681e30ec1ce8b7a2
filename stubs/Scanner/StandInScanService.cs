/*
 * Stand-in scanner for systems without Windows Image Acquisition: it is not a device driver and
 * talks to no hardware. It offers one device, and each scan returns a PNG of an A4 sheet drawn at
 * the asked resolution and colour mode: a frame, a heading, the sheet's number and ruled lines of
 * sample text. The feeder holds three sheets; the scan after the third finds it empty (null), as
 * WIA reports, and the feeder is then full again. The app compiles this file in (WindowsPdf.App).
 */
using SkiaSharp;

namespace WindowsPdf.App;

internal sealed class StandInScanService : IScanService
{
    private const int FeederSheets = 3;
    private int _sheet;
    private int _fed;

    public List<ScannerDevice> Scanners() => [new ScannerDevice("stand-in", "Stand-in scanner")];

    public byte[] Scan(string scannerId, ScanSettings settings)
    {
        if (scannerId != "stand-in") throw new InvalidOperationException("The scanner is no longer available.");
        if (settings.Feeder && _fed == FeederSheets)
        {
            _fed = 0;
            return null!;
        }
        if (settings.Feeder) _fed++;
        _sheet++;

        // A4 is 210 × 297 mm; the pixel size follows the resolution.
        var dpi = Math.Clamp(settings.Dpi, 50, 1200);
        int width = (int)Math.Round(210 / 25.4 * dpi), height = (int)Math.Round(297 / 25.4 * dpi);
        using var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Opaque));
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            // Drawing happens in points (1/72 inch), so every resolution gives the same sheet.
            canvas.Scale(dpi / 72f);
            using var frame = new SKPaint { Color = new SKColor(30, 80, 160), Style = SKPaintStyle.Stroke, StrokeWidth = 2, IsAntialias = true };
            canvas.DrawRect(36, 36, 595 - 72, 842 - 72, frame);
            using var band = new SKPaint { Color = new SKColor(200, 60, 40), IsAntialias = true };
            canvas.DrawRect(36, 36, 595 - 72, 40, band);
            using var heading = new SKPaint { Color = SKColors.White, TextSize = 22, IsAntialias = true, Typeface = SKTypeface.FromFamilyName(null, SKFontStyle.Bold) };
            canvas.DrawText("Stand-in scanner", 50, 64, heading);
            using var text = new SKPaint { Color = SKColors.Black, TextSize = 14, IsAntialias = true, Typeface = SKTypeface.Default };
            canvas.DrawText($"Sheet {_sheet}, scanned at {dpi} dpi ({settings.Colour}) from the {(settings.Feeder ? "feeder" : "glass")}", 50, 110, text);
            canvas.DrawText(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), 50, 130, text);
            using var rule = new SKPaint { Color = new SKColor(120, 120, 120), StrokeWidth = 0.5f };
            for (var y = 170f; y < 780; y += 24)
            {
                canvas.DrawLine(50, y + 4, 545, y + 4, rule);
                canvas.DrawText("The quick brown fox jumps over the lazy dog.", 50, y, text);
            }
        }

        if (settings.Colour != ScanColour.Colour)
        {
            // Grey keeps the luminance; black and white cuts it at the middle.
            var pixels = bitmap.Bytes;
            for (var i = 0; i + 3 < pixels.Length; i += 4)
            {
                var luma = (pixels[i] * 114 + pixels[i + 1] * 587 + pixels[i + 2] * 299 + 500) / 1000;
                if (settings.Colour == ScanColour.BlackAndWhite) luma = luma >= 128 ? 255 : 0;
                pixels[i] = pixels[i + 1] = pixels[i + 2] = (byte)luma;
            }
            System.Runtime.InteropServices.Marshal.Copy(pixels, 0, bitmap.GetPixels(), pixels.Length);
        }

        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }
}
