/*
 * The colours of the page overlays, as the strings Color.Parse takes: the accent of text
 * selections, editable areas and the grid, the measuring marks, and the ruler's backing.
 * Inside a control, Theme names the control's own theme property, so callers there qualify it.
 */
namespace WindowsPdf.App;

internal static class Theme
{
    internal static class Palette
    {
        public const string Accent = "#1a73e8", Measure = "#d9480f", RulerBack = "#f6f7f8";
    }
}
