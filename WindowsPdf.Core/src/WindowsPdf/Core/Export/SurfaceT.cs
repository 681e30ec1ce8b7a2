/*
 * Small pieces of the Word writer's output: the hex colour of a white background and the space
 * that joins lines.
 */
namespace WindowsPdf.Core.Export;

internal static class SurfaceT
{
    public const string White = "FFFFFF";
    public const string Sp = " ";
}
