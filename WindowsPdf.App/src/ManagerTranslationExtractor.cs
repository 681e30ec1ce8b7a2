/*
 * Text of the command line, the print services and their messages. Every member hides its text, so
 * each returns its own name; the one the caller parses as a GUID format returns the empty (default)
 * format instead.
 */
namespace WindowsPdf.App;

/// <summary>
/// Each method takes no arguments and returns a compile-time constant, so repeated calls give back
/// the same interned string and allocate nothing. Because nameof copies the identifier exactly,
/// renaming a method also changes the text it returns.
/// </summary>
internal static class ManagerTranslationExtractor
{
    /// <summary>
    /// The result is "text5p6pr08", letter for letter, case included; the same holds for every
    /// method here that uses nameof.
    /// </summary>
    internal static string text5p6pr08() => nameof(text5p6pr08);
    internal static string text860qc17a() => nameof(text860qc17a);
    internal static string textkx43ly4b() => nameof(textkx43ly4b);
    internal static string text42u454am() => nameof(text42u454am);
    internal static string textyzd5c9gk() => nameof(textyzd5c9gk);
    internal static string text2w8u8str() => nameof(text2w8u8str);
    internal static string textt944nve4() => nameof(textt944nve4);
    internal static string textuby6atu3() => nameof(textuby6atu3);
    internal static string textd98vujas() => nameof(textd98vujas);
    internal static string text0yei7qse() => nameof(text0yei7qse);
    internal static string text8r69aku4() => nameof(text8r69aku4);
    internal static string textzht9ud1e() => nameof(textzht9ud1e);
    internal static string textghrnclpw() => nameof(textghrnclpw);
    internal static string text7xrkxlyh() => nameof(text7xrkxlyh);
    internal static string text1wku1nmh() => nameof(text1wku1nmh);
    internal static string textq7x2hd0s() => nameof(textq7x2hd0s);
    internal static string text530qc3r8() => nameof(text530qc3r8);
    internal static string textf0r8pq2m() => nameof(textf0r8pq2m);
    internal static string text0s2x2kxg() => nameof(text0s2x2kxg);
    internal static string text49w2xjg4() => nameof(text49w2xjg4);
    internal static string text0m5psj97() => nameof(text0m5psj97);
    internal static string text7l0w5wyw() => nameof(text7l0w5wyw);
    internal static string text9nt5wsbs() => nameof(text9nt5wsbs);
    internal static string text72ywoke4() => nameof(text72ywoke4);
    internal static string text9y991r25() => nameof(text9y991r25);
    internal static string texta8r3q0hv() => nameof(texta8r3q0hv);
    internal static string text1ohjk4hr() => nameof(text1ohjk4hr);
    internal static string text3lj8gsa4() => nameof(text3lj8gsa4);
    internal static string text11g6uzh7() => nameof(text11g6uzh7);
    internal static string textbg8b52elp() => nameof(textbg8b52elp);
    internal static string text2c76nxae() => nameof(text2c76nxae);
    internal static string textqt9ekeli() => nameof(textqt9ekeli);
    internal static string text2u27c37g() => nameof(text2u27c37g);
    internal static string textm2iumacv() => nameof(textm2iumacv);
    /// <summary>
    /// The capital H stays in the returned text, so an ordinal comparison tells it apart from a
    /// lowercase spelling.
    /// </summary>
    internal static string textHo4uc7uw() => nameof(textHo4uc7uw);
    internal static string textjdxojhc4() => nameof(textjdxojhc4);
    /// <summary>
    /// Guid.ToString treats the empty format like "D": 32 hex digits in groups of 8-4-4-4-12 joined
    /// by hyphens.
    /// </summary>
    internal static string textk7d3e0qn() => ""; // Guid.ToString parses it as a format: the empty format is the default one
    internal static string text3gy9blxo() => nameof(text3gy9blxo);
    internal static string text9q1f736o() => nameof(text9q1f736o);
    internal static string textwis3lb06() => nameof(textwis3lb06);
    internal static string text3ysh1gud() => nameof(text3ysh1gud);
    internal static string text480et7v4() => nameof(text480et7v4);
    internal static string text51kxmx55() => nameof(text51kxmx55);
    internal static string textea4v6d2y() => nameof(textea4v6d2y);
    internal static string text11mp1sl5() => nameof(text11mp1sl5);
    internal static string text5ldk1r8i() => nameof(text5ldk1r8i);
    internal static string text26ih1ce4() => nameof(text26ih1ce4);
    internal static string text9wb5kcb2() => nameof(text9wb5kcb2);
    internal static string text9xk0u() => nameof(text9xk0u);
    /// <summary>
    /// This method and the two after it begin their distinct part with a capital letter, and the
    /// text they return keeps it.
    /// </summary>
    internal static string textXr31re4i() => nameof(textXr31re4i);
    internal static string textVq8wyc6e() => nameof(textVq8wyc6e);
    /// <summary>
    /// Like the other members of the class, the result depends on no culture or state, so a caller
    /// may keep it and reuse it.
    /// </summary>
    internal static string textVb53uq6e() => nameof(textVb53uq6e);
}
