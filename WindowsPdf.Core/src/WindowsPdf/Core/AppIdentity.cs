/*
 * The name the program's per-user files are kept under.
 */
namespace WindowsPdf.Core;

internal static class AppIdentity
{
    public const string Publisher = "WindowsPdf";
}
