/*
 * Loads one string array per language from embedded JSON resources, where entry i in every array
 * is the same message as entry i in the English array. Use pairs the English array with the chosen
 * language's array to build an exact-match table and a list of templates, then swaps them in along
 * with Current and IsRtl. T splits text into lines, sentences and smaller pieces, looks each one
 * up in those tables, and caches the result. Until Use runs, Current is "en" and T returns its
 * input unchanged.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WindowsPdf.App;

/// <summary>
/// Translation is a LOOKUP over strings that were written in English and
/// already exist, never a hand-built duplicate UI per language. The English
/// string is the key, so there is exactly one copy of every line of copy and
/// no second set of controls to keep in step.
///
/// Untranslated means English: a missing entry or a missing language is a
/// miss that falls through, never a hole in the UI.
/// </summary>
internal static partial class Loc
{
    public static string Current { get; private set; } = "en";
    public static bool IsRtl { get; private set; }

    // Each entry carries the native name shown in the language picker.
    public static readonly (string Code, string Name, bool Rtl)[] Known =
    [
        ("en", "English", false),
        ("de", "Deutsch", false),
        ("ar", "العربية", true),
        ("es", "Español", false),
        ("fr", "Français", false),
        ("hi", "हिन्दी", false),
        ("hr", "Hrvatski", false),
        ("fa", "فارسی", true),
        ("hu", "Magyar", false),
        ("id", "Indonesia", false),
        ("it", "Italiano", false),
        ("ja", "日本語", false),
        ("ko", "한국어", false),
        ("nl", "Nederlands", false),
        ("pl", "Polski", false),
        ("pt", "Português", false),
        ("ru", "Русский", false),
        ("te", "తెలుగు", false),
        ("th", "ไทย", false),
        ("tr", "Türkçe", false),
        ("uk", "Українська", false),
        ("vi", "Tiếng Việt", false),
        ("he", "עברית", true),
        ("zh", "简体中文", false),
        ("zht", "繁體中文", false),
    ];

    /// <summary>
    /// Its order is the key for every translation file. It is empty when the English resource is
    /// missing or unreadable.
    /// </summary>
    private static readonly string[] s_english = Read("en") ?? [];

    private static Dictionary<string, string> s_exact = new();
    private static List<(Regex re, string fmt)> s_patterns = new();
    /// <summary>
    /// Holds T's output keyed by the full input text. It is cleared on every language switch and
    /// whenever it grows past 4000 entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> s_cache = new();

    /// <summary>
    /// This relies on s_english being initialized above it, because static initializers run in
    /// textual order. A language is listed only if its file parses and has exactly as many entries
    /// as the English one.
    /// </summary>
    public static IReadOnlyList<(string Code, string Name, bool Rtl)> Available { get; } =
        Known.Where(k => k.Code == "en" ||
            Read(k.Code) is { } t && t.Length == s_english.Length).ToList();

    /// <summary>
    /// Returns null when the resource is absent or not valid JSON. For example, "de" reads
    /// WindowsPdf.App.Messages.de.json.
    /// </summary>
    private static string[]? Read(string code)
    {
        try
        {
            using var s = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream($"WindowsPdf.App.Messages.{code}.json");
            return s == null ? null : JsonSerializer.Deserialize<string[]>(s);
        }
        catch (JsonException)
        {
            return null; // a bad file costs its language, not the app
        }
    }

    /// <summary>
    /// Which language a preference shows in. "auto" (or nothing) follows the
    /// two-letter code of the OS UI culture; a language that isn't bundled
    /// falls back to English.
    /// </summary>
    public static string Resolve(string preference)
    {
        // A culture of de-DE gives "de". Because "zht" is not a two-letter name, it can only be
        // reached by an explicit preference.
        string wanted = string.IsNullOrWhiteSpace(preference) || preference == "auto"
            ? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName
            : preference;
        if (!Available.Any(a => a.Code == wanted))
            return "en";
        return wanted;
    }

    /// <summary>
    /// Switch to the language a preference resolves to and build its lookup tables.
    /// A file whose count doesn't match `s_english` is discarded whole: an
    /// array that drifted from the key order produces copy under the wrong
    /// meaning, and "untranslated" is the only honest failure.
    /// </summary>
    public static void Use(string preference)
    {
        string code = Resolve(preference);
        var tr = code == "en" ? null : Read(code);

        var exact = new Dictionary<string, string>(StringComparer.Ordinal);
        var patterns = new List<(Regex re, string fmt, int n)>();

        if (tr != null && tr.Length == s_english.Length)
        {
            for (int i = 0; i < s_english.Length; i++)
            {
                string en = s_english[i];
                string t = tr[i];
                // Blank entries and entries identical to the English one are skipped, so those
                // lines stay in English.
                if (string.IsNullOrWhiteSpace(t) || t == en)
                    continue;
                exact[en] = t;

                // "Saved {0} pages" leaves the stencil "Saved  pages", which has 10 letters and
                // becomes a template. "{0}: {1}" has no letters, so it keeps only its exact entry.
                if (Hole().IsMatch(en))
                {
                    // A template needs at least 4 letters of fixed text to be
                    // worth matching as a pattern.
                    string stencil = Hole().Replace(en, "");
                    int letters = stencil.Count(char.IsLetter);
                    if (letters < 4)
                        continue;

                    // Each `{n}` becomes a capture group; the fixed text around it is matched literally.
                    string need = "^" + string.Join("(.*?)",
                        Regex.Split(en, @"\{\d+\}").Select(Regex.Escape)) + "$";
                    // "Open {0} now" becomes ^Open\ (.*?)\ now$, and the anchors force the whole
                    // segment to match. The stencil length is stored for sorting.
                    patterns.Add((new Regex(need, RegexOptions.Singleline |
                        RegexOptions.CultureInvariant), t, stencil.Length));
                }
            }
        }
        else
        {
            // A file that is missing or has the wrong count leaves Current and IsRtl on English
            // too.
            code = "en";
        }

        s_exact = exact;

        // Patterns try longest-template first, so the most specific template wins.
        s_patterns = patterns.OrderByDescending(p => p.n)
            .Select(p => (p.re, p.fmt)).ToList();
        // Cached entries hold the previous language's output.
        s_cache.Clear();

        Current = code;
        // First always finds a match, because the code is either "en" or one that came from
        // Available, which is filtered from Known.
        IsRtl = Known.First(k => k.Code == code).Rtl;
    }

    [GeneratedRegex(@"\{(\d+)\}")]
    private static partial Regex Hole();

    /// <summary>
    /// "Done. Next" is split, but "e.g. foo" is not, because a split needs an uppercase ASCII
    /// letter, a quote or an opening bracket after the whitespace.
    /// </summary>
    [GeneratedRegex(@"(?<=[.!?:;])\s+(?=[A-Z""(\[{])")]
    private static partial Regex Boundary();

    [GeneratedRegex(@"^(.+) \(([a-z_]{3,12})\)$")]
    private static partial Regex NameAndCode();

    /// <summary>
    /// Splits after the punctuation whatever follows, and is used only as Segment's fallback.
    /// </summary>
    [GeneratedRegex(@"(?<=[.!?:;])\s+")]
    private static partial Regex AnyBoundary();

    /// <summary>
    /// Translate a piece of English UI text into the current language.
    /// Each line is translated on its own; within a line, whole-string matches
    /// win, then sentence-by-sentence lookups, then templates with `{n}` holes.
    /// Anything not found stays English.
    /// </summary>
    public static string T(string text)
    {
        // Text that has no ASCII letter, such as numbers or non-Latin text, is returned as is. A
        // null input returns "".
        if (string.IsNullOrEmpty(text) || Current == "en" || !text.Any(char.IsAsciiLetter))
            return text ?? "";
        if (s_cache.TryGetValue(text, out string? c))
            return c;
        string r = string.Join("\n", text.Split('\n').Select(Line));
        // Once the cache exceeds 4000 entries it is emptied completely before the new result is
        // added.
        if (s_cache.Count > 4000) s_cache.Clear();
        s_cache[text] = r;
        return r;
    }

    private static string Line(string line)
    {
        string body = line.Trim();
        // Whitespace-only lines are kept exactly as they were.
        if (body.Length == 0) return line;
        // The original indent is kept in front of the translated body.
        string indent = line[..(line.Length - line.TrimStart().Length)];
        // Sentences are rejoined with one space, so wider gaps and any trailing whitespace are
        // lost.
        return indent + string.Join(" ", Boundary().Split(body).Select(s => Segment(s.Trim())));
    }

    // A whole sentence first; failing that, its smaller pieces one by one.
    private static string Segment(string s)
    {
        if (Whole(s) is { } w) return w;
        var pieces = AnyBoundary().Split(s);
        // With a single piece there is nothing smaller to try, so the segment stays in English.
        if (pieces.Length < 2) return s;
        var translated = pieces.Select(p => Whole(p.Trim())).ToArray();
        if (translated.All(p => p is null)) return s;
        // Untranslated pieces stay in English next to translated ones, so "Saved. Retry?" can come
        // out half translated.
        return string.Join(" ", pieces.Select((p, i) => translated[i] ?? p.Trim()));
    }

    private static string? Whole(string s)
    {
        if (s_exact.TryGetValue(s, out string? w)) return w;

        // The picker rows: the code is Latin in every language and sits in
        // parentheses; only the name in front of it is translated.
        var m = NameAndCode().Match(s);
        if (m is { Success: true } && s_exact.TryGetValue(m.Groups[1].Value, out string? n))
            return $"{n} ({m.Groups[2].Value})";

        // The first template that matches wins, and the list is sorted with the longest stencil
        // first.
        foreach (var (re, fmt) in s_patterns)
        {
            var h = re.Match(s);
            if (!h.Success)
                continue;
            // `{0}` is capture group 1, `{1}` group 2, and so on.
            return Hole().Replace(fmt, hole =>
            {
                int k = int.Parse(hole.Groups[1].Value, CultureInfo.InvariantCulture) + 1;
                // A hole numbered past the template's groups is left in place literally.
                if (k >= h.Groups.Count) return hole.Value;
                string piece = h.Groups[k].Value;
                if (piece == "{}")
                    return "";
                // Captured text is itself looked up exactly, so a captured English phrase is
                // translated too.
                return s_exact.TryGetValue(piece, out string? sub) ? sub : piece;
            });
        }
        return null;
    }
}
