/*
 * Provides the app's shared palette brushes and small factory helpers for chrome controls, and
 * copies a rendered page's pixel buffer into an Avalonia bitmap. The brushes are static fields
 * created once and shared. The helpers return a new control on every call, so each caller gets its
 * own instance to place in the tree.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using WindowsPdf.Core;

namespace WindowsPdf.App;

internal static class Ui
{
    /// <summary>Asset bitmap.</summary>
    public static Bitmap Asset(string name) =>
        new(Avalonia.Platform.AssetLoader.Open(new Uri("avares://WindowsPDF/Assets/"
            + name)));

    public static readonly Color RedColor = Color.Parse("#ea0100");
    public static readonly IBrush Red = new SolidColorBrush(RedColor);
    public static readonly IBrush RedDark = new SolidColorBrush(Color.Parse("#c30100"));
    public static readonly IBrush RedTint = new SolidColorBrush(Color.Parse("#feecec"));
    public static readonly IBrush Green = new SolidColorBrush(Color.Parse("#15a371"));
    public static readonly IBrush GreenDark = new SolidColorBrush(Color.Parse("#0d8550"));
    public static readonly IBrush Ink = new SolidColorBrush(Color.Parse("#1f1f23"));
    public static readonly IBrush Muted = new SolidColorBrush(Color.Parse("#5C5C66"));
    public static readonly IBrush Line = new SolidColorBrush(Color.Parse("#D8D8DB"));
    public static readonly IBrush Panel = new SolidColorBrush(Color.Parse("#F6F7F8"));
    /// <summary>The backdrop behind the page canvas.</summary>
    public static readonly IBrush Canvas = new SolidColorBrush(Color.Parse("#e4e1dc"));
    public static readonly IBrush Hover = new SolidColorBrush(Color.Parse("#E7E8EA"));

    // Colours as the strings Color.Parse takes: the brand accent, sticky notes, search hits and
    // the page and rule colours of the scan preview.
    public const string Accent = "#ea0100", AccentC = Accent, NoteC = "#fff4a8";
    public const string ActiveHit = "#ff8c00", HitHighlight = "#ffe135";
    public const string Paper = "#ffffff", Rule = "#D8D8DB";
    /// <summary>The style class of the brand-red button (App.Initialize).</summary>
    public const string Primary = "primary";
    /// <summary>Starting states of the check boxes in the field dialogs.</summary>
    public const bool IsTrue = true, NoTrue = false;
    public const string TextGlyph = "T";
    /// <summary>Largest side of a page thumbnail, in pixels.</summary>
    public const int ThumbWidth = 190;
    /// <summary>The font the font picker shows until the real list arrives.</summary>
    public const string MyriadPro = "Myriad Pro";
    public static bool IsDark => Application.Current?.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark;


    /// <summary>
    /// Draws a 1-pixel bar in the Line colour that stretches to the parent's height, with a margin
    /// of 6 on every side.
    /// </summary>
    public static Border Separator() => new()
    {
        Width = 1, Background = Line, Margin = new Thickness(6, 6), VerticalAlignment = VerticalAlignment.Stretch,
    };

    // ---- shared chip controls ------------------------------------------------------------

    /// <summary>Light chrome chip — ribbon button. Carries an icon when
    /// <paramref name="text"/> names an Icons asset.</summary>
    public static Chip RibbonChip(string text) => new(text, Ink, Hover, RedTint, Red, null, 12.5, null, Icons.Has(text) ? text : null);

    /// <summary>Dark-chrome chip — brand-bar button.</summary>
    public static Chip BrandChip(string text) => new(text, Brushes.White, WhiteHover, WhiteActive, Brushes.White,
        null, 13.5, new Thickness(14, 7), null);

    /// <summary>
    /// These are translucent whites, 16% and 28% opacity, so hover and active states show on the
    /// dark brand bar.
    /// </summary>
    public static readonly IBrush WhiteHover = new SolidColorBrush(Colors.White, 0.16);
    public static readonly IBrush WhiteActive = new SolidColorBrush(Colors.White, 0.28);

    /// <summary>
    /// Text goes through Loc.T here, so callers pass the untranslated key. The brush defaults to
    /// Ink.
    /// </summary>
    public static TextBlock Label(string text, double size = 12, IBrush? brush = null, FontWeight weight = FontWeight.Normal) => new()
    {
        Text = Loc.T(text), FontSize = size, Foreground = brush ?? Ink, FontWeight = weight,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// The alpha of c is dropped, so only the opacity argument controls transparency. Example: an
    /// Rgba with A = 128 still gives a fully opaque brush unless opacity is passed.
    /// </summary>
    public static IBrush Brush(Rgba c, double opacity = 1) =>
        new SolidColorBrush(Color.FromRgb(c.R, c.G, c.B), opacity);


    // ---- frame bitmaps ------------------------------------------------------------------

    public static WriteableBitmap ToBitmap(RenderedPage page)
    {
        // The bitmap uses BGRA, 8 bits per channel, at 96 DPI, with an opaque alpha format, so any
        // alpha bytes in page.Pixels do not make the image transparent.
        var wb = new WriteableBitmap(new PixelSize(page.Width, page.Height), new Vector(96, 96),
            PixelFormat.Bgra8888, AlphaFormat.Opaque);
        // The framebuffer lock is disposed before the bitmap is returned.
        using (var fb = wb.Lock())
        {
            // When row widths match, the whole buffer is copied in one call. Otherwise each row
            // copies page.Stride bytes into its own destination row; for example, with a 400-byte
            // stride and 416 RowBytes, row 2 starts at source offset 800 and destination offset
            // 832.
            if (fb.RowBytes == page.Stride)
                Marshal.Copy(page.Pixels, 0, fb.Address, page.Pixels.Length);
            else
                for (int y = 0; y < page.Height; y++)
                    Marshal.Copy(page.Pixels, y * page.Stride, fb.Address + y * fb.RowBytes, page.Stride);
        }
        return wb;
    }

}
