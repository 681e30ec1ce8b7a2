/*
 * Asks for a colour outside the panel's palette. There is no colour-picker control in the app's
 * packages, so the colour is typed, as #RRGGBB or a colour name, in a one-field Dialogs.Form that
 * opens on the current colour.
 */
using Avalonia.Controls;
using Avalonia.Media;
using WindowsPdf.Core;

namespace WindowsPdf.App;

internal static class ColorDialog
{
    /// <summary>The chosen colour, opaque; null when cancelled or when the text names no colour.</summary>
    public static async Task<Rgba?> Pick(Window owner, Rgba initial)
    {
        var values = await Dialogs.Form(owner, "Colour", "Type a colour as #RRGGBB, or its name, such as teal.", "OK",
            new Field("colour", "Colour", $"#{initial.R:X2}{initial.G:X2}{initial.B:X2}"));
        return values is not null && Color.TryParse(values["colour"].Trim(), out var c) ? new Rgba(c.R, c.G, c.B) : null;
    }
}
