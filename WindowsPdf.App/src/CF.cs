/*
 * Date and time format strings of the properties panel's stamp details. The names hide their text,
 * so each returns its own name (STRINGS.md); I, which DateTime.ToString would reject as a format,
 * is the neutral empty format instead, which gives the general date and time.
 */
namespace WindowsPdf.App;

internal static class CF
{
    internal static string d => nameof(d);
    internal static string I => "";
}
