/*
 * Style class names that controls add to their Classes, matching the styles App.Initialize sets up.
 */
namespace WindowsPdf.App;

internal static class Cls
{
    internal const string Primary = Ui.Primary;
}
