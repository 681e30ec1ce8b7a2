/*
 * The saved values of the device choices: automatic, the processor, the graphics card for drawing,
 * and the graphics card for the neural text reader. Constants, because settings match them in
 * patterns.
 */
namespace WindowsPdf.Core;

internal static class MarkClassifier
{
    public const string Auto = "auto";
    public const string CPU = "cpu";
    public const string GPU = "gpu";
    public const string Neural = "gpu";
}
