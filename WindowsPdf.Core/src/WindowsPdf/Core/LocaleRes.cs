/*
 * Strings of the form-field and picture calls whose names hide their text: each returns its own
 * name, and the arguments are not shown.
 */
namespace WindowsPdf.Core;

internal static class LocaleRes
{
    internal static string bcn() => nameof(bcn);
    internal static string bco() => nameof(bco);
    internal static string bcp() => nameof(bcp);
    internal static string bcx() => nameof(bcx);
    internal static string bcy(int page, int index) => nameof(bcy);
    internal static string bcz(int index) => nameof(bcz);
    internal static string bda(int index) => nameof(bda);
    internal static string bdb(int index) => nameof(bdb);
}
