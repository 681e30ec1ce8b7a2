/*
 * Resolves PDF font names to installed fonts and measures how many of a text run's characters a
 * font can draw. Match normalises a name, infers bold and italic from it, and tries several
 * lookups in order: an exact styled face, the family with its style suffixes stripped, an alias
 * prefix table, and finally a serif, monospace or sans generic. Coverage reads the SFNT cmap table
 * once per file path and caches it as a sorted, merged list of code-point ranges. Has searches
 * that list, and CoverageOf, Covers and ForText build on it. ForText walks a fixed substitute
 * chain and then the whole catalogue to find a font that covers the run.
 */
using System.Buffers.Binary;
using System.Text;

namespace WindowsPdf.Core;

/// <summary>
/// Resolves a PDF's font dictionary (a <c>/BaseFont</c> such as
/// <c>ABCDEF+ArialNarrow,Bold</c> or <c>Helvetica-Bold</c>) to a font that is
/// actually installed, plus the glyph-coverage check that decides whether a
/// run can be drawn with a font or needs a substitute.
/// </summary>
public static class FontMatching
{
    /// <summary>Content-mark names that PdfDocument.StampMark gives watermarks and headers/footers.</summary>
    public const string Watermark = "WindowsPdf.Watermark";
    public const string HeaderFooter = "WindowsPdf.HeaderFooter";
    public const string Bates = "WindowsPdf.Bates";
    /// <summary>
    /// Cache keyed by file path, ignoring case, so the same file is parsed only once. It is shared
    /// across threads and read and written only under its own lock.
    /// </summary>
    private static readonly Dictionary<string, int[]> s_coverage = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Returns flat [start, end, start, end, ...] pairs. A file that cannot be read or parsed is
    /// cached as an empty array, so it is not retried and then covers no code point at all.
    /// </summary>
    internal static int[] Coverage(string path)
    {
        lock (s_coverage)
        {
            if (s_coverage.TryGetValue(path, out var cached)) return cached;
            int[] ranges;
            try { ranges = ReadCmap(path); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException
                                          or IndexOutOfRangeException or OverflowException) { ranges = []; }
            return s_coverage[path] = ranges;
        }
    }

    /// <summary>
    /// Parses a SFNT file's character map into merged code-point ranges,
    /// ascending, for a binary search at lookup. Prefers a Format 12 cmap of
    /// the Windows Unicode (3,10) or any Unicode (platform 0) encoding, then a
    /// Format 4 cmap of (3,1) or platform 0.
    /// </summary>
    private static int[] ReadCmap(string path)
    {
        using var file = File.OpenRead(path);
        var head = new byte[12];
        // The first 12 bytes are the SFNT offset table; numTables is the big-endian UInt16 at
        // offset 4.
        if (file.Read(head, 0, 12) != 12) return [];
        int tables = BinaryPrimitives.ReadUInt16BigEndian(head.AsSpan(4));
        // A count of zero, or one above 200, is treated as not a font, which also keeps the
        // directory buffer small.
        if (tables == 0 || tables > 200) return [];
        var dir = new byte[tables * 16];
        if (file.Read(dir, 0, dir.Length) != dir.Length) return [];
        long cmapOffset = -1, cmapLength = 0;
        // Each table record is 16 bytes: a 4-byte tag, a checksum, then the offset at +8 and the
        // length at +12. If the tag appears more than once, the last record wins.
        for (int t = 0; t < tables; t++)
            if (Encoding.ASCII.GetString(dir, t * 16, 4) == "cmap")
            {
                cmapOffset = BinaryPrimitives.ReadUInt32BigEndian(dir.AsSpan(t * 16 + 8));
                cmapLength = BinaryPrimitives.ReadUInt32BigEndian(dir.AsSpan(t * 16 + 12));
            }
        // Caps the cmap buffer at 16 MB and requires at least the 4-byte cmap header.
        if (cmapOffset < 0 || cmapLength is < 4 or > 16_000_000) return [];
        var cmap = new byte[cmapLength];
        file.Position = cmapOffset;
        if (file.Read(cmap, 0, cmap.Length) != cmap.Length) return [];
        int records = BinaryPrimitives.ReadUInt16BigEndian(cmap.AsSpan(2));
        int sub = -1, preference = 0;
        // Each 8-byte encoding record gives a platform, an encoding and a subtable offset. The
        // rank is 3 for a full-range Format 12, 2 for a BMP Format 4, and 0 for anything else.
        // Only a strictly higher rank replaces the current choice, so among equal ranks the first
        // one listed is kept.
        for (int i = 0; i < records; i++)
        {
            int r = 4 + i * 8;
            if (r + 8 > cmap.Length) break;
            int platform = BinaryPrimitives.ReadUInt16BigEndian(cmap.AsSpan(r));
            int encoding = BinaryPrimitives.ReadUInt16BigEndian(cmap.AsSpan(r + 2));
            int off = (int)BinaryPrimitives.ReadUInt32BigEndian(cmap.AsSpan(r + 4));
            // The offset is cast from UInt32, so a value that wraps negative, or one that points
            // past the buffer, skips the record.
            if (off < 0 || off + 4 > cmap.Length) continue;
            int format = BinaryPrimitives.ReadUInt16BigEndian(cmap.AsSpan(off));
            int rank = format == 12 && (platform == 3 && encoding == 10 || platform == 0) ? 3
                : format == 4 && (platform == 3 && encoding == 1 || platform == 0) ? 2 : 0;
            if (rank > preference) { preference = rank; sub = off; }
        }
        if (sub < 0) return [];
        var spans = new List<(int Start, int End)>();
        if (preference == 3)
        {
            // In Format 12, numGroups is at +12 and the 12-byte groups start at +16, each holding
            // a start code, an end code and a start glyph.
            int groups = (int)BinaryPrimitives.ReadUInt32BigEndian(cmap.AsSpan(sub + 12));
            for (int i = 0; i < groups; i++)
            {
                int g = sub + 16 + i * 12;
                if (g + 12 > cmap.Length) break;
                int start = (int)BinaryPrimitives.ReadUInt32BigEndian(cmap.AsSpan(g));
                int end = (int)BinaryPrimitives.ReadUInt32BigEndian(cmap.AsSpan(g + 4));
                uint glyph = BinaryPrimitives.ReadUInt32BigEndian(cmap.AsSpan(g + 8));
                // code point 0 mapped to the missing glyph is not coverage
                if (start == 0 && glyph == 0) start = 1;
                if (end >= start) spans.Add((start, end));
            }
        }
        else
        {
            // Offset +6 holds segCountX2, which is halved here. endCode[] starts at +14, and
            // startCode[] follows it after a 2-byte pad, hence the extra +2.
            int segments = BinaryPrimitives.ReadUInt16BigEndian(cmap.AsSpan(sub + 6)) / 2;
            int ends = sub + 14, starts = ends + segments * 2 + 2;
            for (int i = 0; i < segments; i++)
            {
                if (starts + i * 2 + 2 > cmap.Length) break;
                int end = BinaryPrimitives.ReadUInt16BigEndian(cmap.AsSpan(ends + i * 2));
                int start = BinaryPrimitives.ReadUInt16BigEndian(cmap.AsSpan(starts + i * 2));
                // the required final 0xFFFF segment maps nothing
                if (start != 0xFFFF && end >= start) spans.Add((start, Math.Min(end, 0xFFFE)));
            }
        }
        // Tuples sort by start and then by end. Overlapping or touching spans are then folded
        // together, e.g. (32,126), (127,127), (160,255) becomes [32, 127, 160, 255].
        spans.Sort();
        var merged = new List<int>();
        foreach (var (s, e) in spans)
            if (merged.Count > 0 && s <= merged[^1] + 1) merged[^1] = Math.Max(merged[^1], e);
            else { merged.Add(s); merged.Add(e); }
        return [.. merged];
    }

    /// <summary>
    /// Binary search over the range pairs. With [32, 127, 160, 255] and 200: mid 0 gives 200 &gt;
    /// 127, so low becomes 1; mid 1 has 160 ≤ 200 ≤ 255, so it returns true. An empty array never
    /// matches.
    /// </summary>
    private static bool Has(int[] ranges, int codePoint)
    {
        int low = 0, high = ranges.Length / 2 - 1;
        while (low <= high)
        {
            int mid = (low + high) / 2;
            if (codePoint < ranges[mid * 2]) high = mid - 1;
            else if (codePoint > ranges[mid * 2 + 1]) low = mid + 1;
            else return true;
        }
        return false;
    }

    /// <summary>
    /// How many of a run's visible characters a font can draw, plus how many
    /// there are. A font with no file (the standard-14 set) is taken to cover
    /// the printable Latin-1 characters.
    /// </summary>
    public static (int Seen, int Total) CoverageOf(string fontName, string text)
    {
        var path = FontLibrary.Resolve(fontName);
        int seen = 0, total = 0;
        // A null cmap means the name resolved to no file, and the Latin-1 assumption below
        // applies. An empty array means a file that failed to parse, and then nothing is counted.
        var cmap = path == null ? null : Coverage(path);
        foreach (int c in Visible(text))
        {
            total++;
            // Printable ASCII (0x21–0x7E) and Latin-1 (0xA1–0xFF) are treated as drawable for
            // file-less fonts. Whitespace below 0x21 and 0xA0 never reach this point, because
            // Visible drops them.
            bool has = cmap == null ? c is >= 0x21 and <= 0x7E or >= 0xA1 and <= 0xFF : Has(cmap, c);
            if (has) seen++;
        }
        return (seen, total);
    }

    /// <summary>True when the font can draw every visible character</summary>
    public static bool Covers(string fontName, string text)
    {
        var (seen, total) = CoverageOf(fontName, text);
        // A run with no visible characters gives (0, 0), so every font covers it.
        return seen == total;
    }

    /// <summary>
    /// The installed font to draw a run with: the preference when it covers
    /// the run, otherwise the first font of the fixed substitute chain that
    /// covers it, then the first of the whole catalogue; failing that, the
    /// font covering the most characters. <c>Match</c> returns its face
    /// unchecked, <c>ForText</c> is the coverage-aware caller
    /// </summary>
    public static string ForText(string preferred, string text)
    {
        var (seen, total) = CoverageOf(preferred, text);
        if (seen == total) return preferred;
        // When the preferred name contains "Latin", each chain family is tried as its Bold face if
        // that face exists.
        bool latinBias = preferred.Contains("Latin", StringComparison.OrdinalIgnoreCase);
        string best = preferred;
        // Starting from the preferred font's own score means a substitute is chosen only if it
        // draws strictly more characters. Ties keep the earlier candidate.
        int bestSeen = seen;
        foreach (var family in s_chain)
        {
            var bold = latinBias && FontLibrary.Resolve(family + " Bold") != null ? family + " Bold" : family;
            if (FontLibrary.Resolve(bold) == null) continue;
            int score = CoverageOf(bold, text).Seen;
            if (score == total) return bold;
            if (score > bestSeen) { bestSeen = score; best = bold; }
        }
        // The whole catalogue is scanned only when no chain font covered everything. Entries
        // without a file are skipped, so they are never picked here.
        if (bestSeen < total)
            foreach (var entry in FontLibrary.All)
            {
                if (entry.Path == null) continue;
                int score = CoverageOf(entry.Name, text).Seen;
                if (score == total) return entry.Name;
                if (score > bestSeen) { bestSeen = score; best = entry.Name; }
            }
        return best;
    }

    // the fixed substitute chain, tried in order
    private static readonly string[] s_chain =
    [
        "Arial", "DejaVu Sans", "Liberation Sans", "Liberation Serif", "DejaVu Serif",
        "Calibri", "Liberation Mono", "DejaVu Sans Mono", "Aptos", "Segoe UI",
        "Cambria", "Georgia", "Consolas", "Nirmala UI", "Verdana",
        "Tahoma", "Book Antiqua", "Garamond", "Tw Cen MT", "Trebuchet MS",
        "Arial Narrow", "Lucida Sans", "Microsoft Sans Serif", "Bookman",
    ];

    // ordered alias prefixes and the family each resolves to
    private static readonly (string Prefix, string Family)[] s_alike =
    [
        ("arialmt", "Arial"), ("arialunicode", "Arial"), ("timesnewroman", "Times New Roman"), ("times", "Times New Roman"),
        ("couriernew", "Courier New"), ("courier", "Courier New"), ("palatinolinotype", "Palatino Linotype"),
        ("lucidaconsole", "Lucida Console"), ("arialnarrow", "DejaVu Sans"), ("arialblack", "DejaVu Sans"),
        ("lucidasans", "DejaVu Sans"), ("symbolmt", "Symbol"), ("comicsansms", "DejaVu Sans"),
        ("microsoftsanserif", "DejaVu Sans"), ("bookman", "DejaVu Sans"),
    ];

    /// <summary>
    /// Maps a PDF font name to an installed font: styled family matching
    /// (every weight/width suffix is its own installed file), alias pairs,
    /// then family-class generics. Tolerates subset prefixes and hyphenated
    /// PDF names
    /// </summary>
    public static string Match(
        string? pdfFontName, bool bold = false, bool italic = false, bool serif = false, bool fixedPitch = false)
    {
        string name = pdfFontName ?? string.Empty;
        int plus = name.IndexOf('+');
        // A '+' at index 1 to 7 is read as a subset tag, so "ABCDEF+Name" becomes "Name". A '+' at
        // index 0 or beyond 7 is left in place.
        if (plus > 0 && plus <= 7) name = name[(plus + 1)..];
        var lower = name.ToLowerInvariant();
        // Style words found anywhere in the name switch the flags on, but never off. Passing bold
        // = true is kept even for a name that contains no style word.
        bold |= lower.Contains("bold") || lower.Contains("black") || lower.Contains("heavy")
             || lower.Contains("semibold") || lower.Contains("demibold");
        italic |= lower.Contains("italic") || lower.Contains("oblique");

        // The family key keeps only lowercase letters and digits, e.g. "FooSans-BoldItalic"
        // becomes "foosansbolditalic".
        string key = Key(name);
        // strip sub-family style suffixes until a stable family remains
        bool stripped;
        // Suffixes are removed repeatedly until a pass removes nothing. For "foosansbolditalic",
        // the first pass strips "italic" and the next strips "bold", leaving "foosans". The length
        // check keeps at least three characters before any suffix.
        do
        {
            stripped = false;
            foreach (var suffix in new[]
                     {
                         "extralight", "light", "semibold", "boldoblique", "bold", "italic", "oblique",
                         "condensedblack", "blackoblique", "black", "heavy", "regular", "narrow", "condensed",
                         "extended",
                     })
                if (key.Length > suffix.Length + 2 && key.EndsWith(suffix, StringComparison.Ordinal))
                {
                    key = key[..^suffix.Length];
                    stripped = true;
                }
        } while (stripped);

        // The unstripped key is used for the styled lookup, so a face installed under its full
        // styled name is found before any family logic runs.
        string raw = Key(name);
        // styled match first: the full name, then the name without a width
        // leaf, as an installed face of its own
        var styled = new[] { string.Empty, "narrow", "condensed", "extended", "condensedblack" };
        foreach (var leaf in styled)
        {
            // The empty leaf tries the whole name first. Each width leaf is tried only when the
            // key ends with it, and is removed before comparing.
            if (leaf.Length > 0 && !raw.EndsWith(leaf, StringComparison.Ordinal)) continue;
            var wanted = raw[..^leaf.Length];
            if (wanted.Length >= 3)
            {
                var exact = FontLibrary.All.FirstOrDefault(f => f.Path != null && Key(f.Name) == wanted);
                if (exact != null) return exact.Name;
            }
        }

        // stripped family match
        if (key.Length >= 3)
        {
            var exact = FontLibrary.All.FirstOrDefault(f => f.Path != null && Key(f.Name) == key);
            if (exact != null)
            {
                // A family found by its stripped key still goes through ResolveVariant to apply
                // the bold and italic flags. If no variant resolves, the alias table is tried
                // next.
                var resolved = ResolveVariant(exact.Name);
                if (resolved != null) return resolved;
            }
        }
        // Prefixes are matched in table order, so the longer, more specific prefixes listed
        // earlier win over shorter ones that would also match.
        foreach (var (prefix, family) in s_alike)
            if (key.StartsWith(prefix, StringComparison.Ordinal))
            {
                var resolved = ResolveVariant(family);
                if (resolved != null) return resolved;
            }
        // Monospace hints are checked before serif hints, and a name containing both "serif" and
        // "sans" counts as sans.
        string generic = fixedPitch || lower.Contains("mono") || lower.Contains("courier") || lower.Contains("consolas")
            ? "Courier New"
            : serif || (lower.Contains("serif") && !lower.Contains("sans")) || lower.Contains("times") || lower.Contains("roman") || lower.Contains("georgia")
                ? "Times New Roman"
                : "Arial";
        // Fallback builds a styled name without checking that it resolves, so Match always returns
        // some name.
        return ResolveVariant(generic) ?? Fallback();

        // the styled faces of a family in order, then the base face
        string? ResolveVariant(string baseName)
        {
            // Faces are tried from most specific to least. For example, bold and italic tries Bold
            // Italic, then Bold, then Italic, then the base face. Italic alone also accepts an
            // Oblique face.
            var order = bold && italic ? new[] { baseName + " Bold Italic", baseName + " Bold", baseName + " Italic", baseName }
                : bold ? new[] { baseName + " Bold", baseName }
                : italic ? new[] { baseName + " Italic", baseName + " Oblique", baseName }
                : new[] { baseName };
            return order.FirstOrDefault(t => FontLibrary.Resolve(t) != null);
        }

        string Fallback() => generic == "Courier New"
            ? (bold ? "Courier New Bold" : "Courier New")
            : generic == "Times New Roman"
                ? (bold ? "Times New Roman Bold" : italic ? "Times New Roman Italic" : "Times New Roman")
                : (bold ? "Arial Bold" : italic ? "Arial Italic" : "Arial");
    }

    /// <summary>
    /// Shared normaliser for PDF names and catalogue names, so spacing, hyphens and commas never
    /// affect a comparison.
    /// </summary>
    private static string Key(string name)
    {
        var builder = new StringBuilder();
        foreach (var c in name)
            if (char.IsLetterOrDigit(c)) builder.Append(char.ToLowerInvariant(c));
        return builder.ToString();
    }

    /// <summary>
    /// The nominal characters of an extracted run: whitespace and zero-width
    /// characters read as glyphless, a high surrogate takes its low half into
    /// one scalar value, and a lone surrogate is returned as it stands
    /// </summary>
    private static IEnumerable<int> Visible(string text)
    {
        for (int i = 0; i < text.Length; i++)
        {
            int c = text[i];
            // A valid surrogate pair becomes one scalar above 0xFFFF, and the index is advanced
            // past the low half. A lone surrogate falls through as its own code unit.
            if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                c = char.ConvertToUtf32(text[i], text[++i]);
            // Control characters, space, no-break space, zero-width space, zero-width non-joiner,
            // zero-width joiner and the BOM are skipped, so they count toward neither Seen nor
            // Total.
            if (c <= 0x20 || c == 0xA0 || c == 0x200B || c == 0x200C || c == 0x200D || c == 0xFEFF) continue;
            yield return c;
        }
    }
}

/// <summary>A resolvable font's name, file path and source</summary>
public sealed record FontEntry(string Name, string Path, FontSource Source);
