/*
 * Icons for chips: a picture under Assets/Icons named after the chip's text, drawn in one colour.
 * The picture is the opacity mask and the brush given to SetBase paints through it.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace WindowsPdf.App;

internal static class Icons
{
    private static Uri UriOf(string name) => new("avares://WindowsPDF/Assets/Icons/" + Uri.EscapeDataString(name) + ".png");

    public static bool Has(string name) => AssetLoader.Exists(UriOf(name));

    public static IconView Create(string name, double size) => new(new Bitmap(AssetLoader.Open(UriOf(name))), size);
}

internal sealed class IconView : Border
{
    public IconView(Bitmap picture, double size)
    {
        Width = Height = size;
        OpacityMask = new ImageBrush(picture);
    }

    /// <summary>The colour the icon is drawn in.</summary>
    public void SetBase(IBrush brush) => Background = brush;
}
