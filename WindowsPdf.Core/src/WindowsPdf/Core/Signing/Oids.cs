/*
 * Object identifiers the signature code compares against.
 */
namespace WindowsPdf.Core.Signing;

internal static class Oids
{
    public const string Sha1 = "1.3.14.3.2.26";
}
