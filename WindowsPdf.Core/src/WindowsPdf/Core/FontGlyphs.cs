/*
 * Reads a TrueType font's Unicode character-to-glyph table and uses it in two directions.
 * ForEmbedding rewrites outgoing text so that every character goes out as the highest BMP code
 * point that shares its glyph, with parsed tables and redirections cached per font path.
 * RepairMaps walks a PDF's objects, finds embedded fonts whose text-extraction stream already
 * agrees with the font program's own table, and rewrites that stream so each code yields the
 * lowest code point of 32 or more for its glyph. Map and MapCore do the table parsing and return
 * null on malformed input; RepairMaps returns the input bytes whenever nothing changes or anything
 * fails.
 */
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using BE = System.Buffers.Binary.BinaryPrimitives;

namespace WindowsPdf.Core;

internal static class FontGlyphs
{
    internal static string LastError = Messages.Messages.S();

    // Per-file caches of parsed cmaps and of the redirections derived
    // from them.
    private static readonly Dictionary<string, Dictionary<int, int>?> s_byPath =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, Dictionary<int, int>> s_written =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Redirect the text we write with this font: every BMP code
    /// point of the font's cmap becomes the highest BMP code point that
    /// maps to the same glyph.</summary>
    public static string ForEmbedding(string fontPath, string text)
    {
        var map = MapOf(fontPath);
        if (map is null)
        {
            return text;
        }

        // The redirection is built once per path under the lock and is never rebuilt, so the first
        // call for a path fixes its mapping. Example: if 0x2D and 0x2010 both map to glyph 15,
        // best[15] becomes 0x2010 and swap gets 0x2D → 0x2010, while 0x2010 itself gets no entry.
        Dictionary<int, int> swap;
        lock (s_written)
        {
            if (!s_written.TryGetValue(fontPath, out swap!))
            {
                // Per glyph, the highest BMP code point that maps to it.
                var best = new Dictionary<int, int>();
                foreach (var (uni, gid) in map)
                {
                    if (uni <= 65535 && (!best.TryGetValue(gid, out var cur) || uni > cur))
                    {
                        best[gid] = uni;
                    }
                }

                swap = new Dictionary<int, int>();
                foreach (var (uni, gid) in map)
                {
                    if (uni <= 65535 && best[gid] != uni)
                    {
                        swap[uni] = best[gid];
                    }
                }

                s_written[fontPath] = swap;
            }
        }

        if (swap.Count == 0)
        {
            return text;
        }

        StringBuilder? sb = null;
        // The text is scanned one UTF-16 unit at a time, so surrogate pairs never match a swap
        // key. The builder is created only on the first hit, so text with no redirections is
        // returned as the same instance.
        for (var i = 0; i < text.Length; i++)
        {
            if (swap.TryGetValue(text[i], out var cp))
            {
                sb ??= new StringBuilder(text);
                sb[i] = (char)cp;
            }
        }
        return sb?.ToString() ?? text;
    }

    /// <summary>Replace hyphen variants and soft hyphens with '-' and
    /// no-break spaces with ' '.</summary>
    public static string Plain(string text)
    {
        // The IndexOfAny pre-check lets text without any of these characters return without
        // building new strings.
        if (text.IndexOfAny(new[] { '\u2010', '\u2011', '\u00AD', '\u00A0' }) >= 0)
        {
            return text.Replace('\u2010', '-').Replace('\u2011', '-').Replace('\u00AD', '-').Replace('\u00A0', ' ');
        }

        return text;
    }

    /// <summary>
    /// A null result is cached as well, so a font that is unreadable or has no usable table is
    /// never read or parsed again for that path. Only IO and access errors are caught here; parse
    /// errors are already turned into null by Map.
    /// </summary>
    private static Dictionary<int, int>? MapOf(string path)
    {
        lock (s_byPath)
        {
            if (s_byPath.TryGetValue(path, out var hit))
            {
                return hit;
            }

            Dictionary<int, int>? map = null;
            try
            {
                map = Map(File.ReadAllBytes(path));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }

            return s_byPath[path] = map;
        }
    }

    /// <summary>Read a TrueType font's Unicode cmap (format 12 or 4) as a
    /// code point to glyph id map (null when the font has none or is
    /// malformed).</summary>
    public static Dictionary<int, int>? Map(byte[] font)
    {
        // Span slicing past the end throws ArgumentOutOfRangeException, which is an
        // ArgumentException, so any read beyond the buffer becomes a null result rather than an
        // exception.
        try
        {
            return MapCore(font);
        }
        catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException or OverflowException)
        {
            return null;
        }
    }

    private static Dictionary<int, int>? MapCore(byte[] font)
    {
        if (font.Length < 12)
        {
            return null;
        }

        // The table directory begins at byte 12 with 16-byte records: tag, checksum, offset and
        // length. If more than one record matches, the last one wins.
        var numTables = BE.ReadUInt16BigEndian(font.AsSpan(4));
        var cmapOff = -1;
        var cmapLen = 0;
        for (var i = 0; i < numTables; i++)
        {
            var rec = 12 + i * 16;
            if (rec + 16 > font.Length)
            {
                break;
            }

            if (Encoding.ASCII.GetString(font, rec, 4) == Messages.Messages.bV())
            {
                cmapOff = (int)BE.ReadUInt32BigEndian(font.AsSpan(rec + 8));
                cmapLen = (int)BE.ReadUInt32BigEndian(font.AsSpan(rec + 12));
            }
        }

        // Offsets or lengths at or above 2^31 turn negative in the int casts and are rejected
        // here.
        if (cmapOff < 0 || cmapLen < 4 || cmapOff + cmapLen > font.Length)
        {
            return null;
        }

        var cmap = font.AsSpan(cmapOff, cmapLen);
        var sub = ReadUInt16At(cmap, 2);
        long subOff = -1;
        var subKind = 0;
        // Encoding records are 8 bytes each, after a 4-byte header. They are ranked: format 12
        // under platform 3/encoding 10 or platform 0 ranks 3, and format 4 under platform
        // 3/encoding 1 or platform 0 ranks 2. Only a strictly higher rank replaces the current
        // pick, so among equal ranks the first wins, and subtables of rank 0 are never chosen.
        for (var i = 0; i < sub; i++)
        {
            var rec = 4 + i * 8;
            if (rec + 8 > cmap.Length)
            {
                break;
            }

            var platform = ReadUInt16At(cmap, rec);
            var ext = ReadUInt16At(cmap, rec + 2);
            var offset = ReadUInt32At(cmap, rec + 4);
            if (offset + 4 > cmap.Length)
            {
                continue;
            }

            var format = ReadUInt16At(cmap, (int)offset);
            var kind = format == 12 && (platform == 3 && ext == 10 || platform == 0)
                ? 3
                : format == 4 && (platform == 3 && ext == 1 || platform == 0)
                    ? 2
                    : 0;
            if (kind > subKind)
            {
                (subKind, subOff) = (kind, offset);
            }
        }

        if (subOff < 0)
        {
            return null;
        }

        var map = new Dictionary<int, int>();
        if (subKind == 3)
        {
            // Format 12 stores its group count at +12, followed by 12-byte groups of start, end
            // and first glyph. Groups that are reversed, wider than 70000 code points or beyond
            // 0x10FFFF are skipped whole, and code points that land on glyph 0 are left out.
            var groups = ReadUInt32At(cmap, (int)subOff + 12);
            for (var g = 0L; g < groups; g++)
            {
                var p = (int)subOff + 16 + (int)g * 12;
                if (p + 12 > cmap.Length)
                {
                    break;
                }

                var start = ReadUInt32At(cmap, p);
                var end = ReadUInt32At(cmap, p + 4);
                var gid = ReadUInt32At(cmap, p + 8);
                if (end >= start && end - start <= 70000 && end <= 0x10FFFF)
                {
                    for (var cp = start; cp <= end; cp++)
                    {
                        if (gid + (cp - start) != 0)
                        {
                            map[(int)cp] = (int)(gid + (cp - start));
                        }
                    }
                }
            }
        }
        else
        {
            // Format 4 stores segCountX2 at +6. The endCode array starts at +14, a 2-byte pad
            // follows it, and then come the startCode, idDelta and idRangeOffset arrays, each seg
            // entries long.
            var seg = ReadUInt16At(cmap, (int)subOff + 6) / 2;
            var endCodes = (int)subOff + 14;
            var starts = endCodes + seg * 2 + 2;
            var deltas = starts + seg * 2;
            var ranges = deltas + seg * 2;
            for (var s = 0; s < seg; s++)
            {
                if (ranges + s * 2 + 2 > cmap.Length)
                {
                    break;
                }

                var end = ReadUInt16At(cmap, endCodes + s * 2);
                var start = ReadUInt16At(cmap, starts + s * 2);
                var delta = ReadUInt16At(cmap, deltas + s * 2);
                var rangeOff = ReadUInt16At(cmap, ranges + s * 2);
                // A segment starting at 0xFFFF is the terminating segment and yields nothing.
                if (start == 0xFFFF || end < start)
                {
                    continue;
                }

                Map_(map, delta, start, end, rangeOff, ranges, cmap, s);
            }
        }

        return map;
    }

    private static void Map_(Dictionary<int, int> map, int delta, int start, int end,
        int rangeOff, int ranges, ReadOnlySpan<byte> cmap, int s)
    {
        // The delta is read unsigned, and masking the sum with 0xFFFF gives the same modular
        // result as a signed delta. Example: cp 0x41 with delta 0xFFE3 gives (65 + 65507) & 0xFFFF
        // = 36. Code point 0xFFFF is never mapped.
        for (var cp = start; cp <= end && cp < 0xFFFF; cp++)
        {
            int gid;
            if (rangeOff == 0)
            {
                gid = (cp + delta) & 0xFFFF;
            }
            else
            {
                // A nonzero range offset is relative to the segment's own idRangeOffset slot
                // (ranges + s*2). The glyph stored there gets the delta added only when it is
                // nonzero, because 0 means the code point has no glyph.
                var gidOff = ranges + s * 2 + rangeOff + 2 * (cp - start);
                if (gidOff + 2 > cmap.Length)
                {
                    continue;
                }

                gid = ReadUInt16At(cmap, gidOff);
                if (gid != 0)
                {
                    gid = (gid + delta) & 0xFFFF;
                }
            }

            if (gid != 0)
            {
                map[cp] = gid;
            }
        }
    }

    internal static int ReadUInt16At(ReadOnlySpan<byte> s, int at) =>
        (int)BE.ReadUInt16BigEndian(s[at..]);

    internal static long ReadUInt32At(ReadOnlySpan<byte> s, int at) =>
        BE.ReadUInt32BigEndian(s[at..]);

    /// <summary>Rewrite the ToUnicode maps of embedded, non-subset fonts so
    /// that each code maps to the lowest code point the font program's own
    /// cmap gives its glyph, provided the existing ToUnicode map already
    /// agrees with that cmap for nearly all codes. Pass-through when nothing
    /// changes, the file does not open (encrypted, ...) or the result has a
    /// different page count.</summary>
    public static byte[] RepairMaps(byte[] pdf, string? password = null)
    {
        // Any password returns the input at once, without trying to open it.
        if (!string.IsNullOrEmpty(password))
        {
            return pdf;
        }

        try
        {
            using var probe = new MemoryStream(pdf);
            using var document = PdfReader.Open(probe, PdfDocumentOpenMode.Modify);
            var pages = document.PageCount;
            var repaired = false;
            foreach (var entry in document.Internals.GetAllObjects())
            {
                // A font is rewritten only when every link in this chain resolves: a dictionary
                // whose two names equal the expected values, a name without '+', a toUni stream, a
                // non-empty desc array whose first entry leads through descendant and descriptor
                // to a fontFile stream, and a cmap that Map can parse.
                if (entry is not PdfDictionary font
                    || font.Elements.GetName(Messages.Messages.bv()) != Messages.Messages.bW()
                    || font.Elements.GetName(Messages.Messages.bw()) != Messages.Messages.bX()
                    || font.Elements.GetName(Messages.Messages.bx()).Contains('+')
                    || Deref(font.Elements[Messages.Messages.bY()]) is not PdfDictionary toUni
                    || toUni.Stream is null
                    || Deref(font.Elements[Messages.Messages.by()]) is not PdfArray { Elements.Count: > 0 } desc
                    || Deref(desc.Elements[0]) is not PdfDictionary descendant
                    || Deref(descendant.Elements[Messages.Messages.bZ()]) is not PdfDictionary descriptor
                    || Deref(descriptor.Elements[Messages.Messages.bz()]) is not PdfDictionary fontFile
                    || fontFile.Stream is null
                    || Map(fontFile.Stream.UnfilteredValue) is not { } glyphMap)
                {
                    continue;
                }

                // Latin-1 maps each byte to exactly one char, so the stream's hex text and its
                // positions survive the decoding unchanged.
                var cmap = Encoding.Latin1.GetString(toUni.Stream.UnfilteredValue);
                var ranges = new SortedDictionary<int, string>();
                // Each matched pair records code (group 1, hex) → text (group 2, upper-cased hex).
                // Later entries for the same code overwrite earlier ones.
                foreach (Match block in Regex.Matches(cmap, Messages.Messages.CA(),
                             RegexOptions.Singleline))
                {
                    foreach (Match pair in Regex.Matches(block.Groups[1].Value,
                                 Messages.Messages.Ca()))
                    {
                        ranges[Convert.ToInt32(pair.Groups[1].Value, 16)] =
                            pair.Groups[2].Value.ToUpperInvariant();
                    }
                }

                foreach (Match section in Regex.Matches(cmap, Messages.Messages.CB(),
                             RegexOptions.Singleline))
                {
                    var tokens = Regex.Matches(section.Groups[1].Value, Messages.Messages.Cb())
                        .Select(m => m.Value).ToList();
                    // A range needs three tokens, <lo> <hi> and a value. Tokens that don't start
                    // with '<' are stepped over one at a time until two hex tokens line up.
                    for (var p = 0; p + 2 < tokens.Count;)
                    {
                        if (tokens[p][0] != '<' || tokens[p + 1][0] != '<')
                        {
                            p++;
                            continue;
                        }

                        int lo = Convert.ToInt32(tokens[p][1..^1], 16);
                        int hi = Convert.ToInt32(tokens[p + 1][1..^1], 16);
                        p += 2;
                        if (tokens[p] == Messages.Messages.BN())
                        {
                            // bfrange: start value is an array
                            var cp = lo;
                            // Array elements go to successive codes from lo, and elements past hi
                            // are dropped. The p++ afterwards skips the closing token.
                            for (p++; p < tokens.Count && tokens[p] != Messages.Messages.CC(); p++)
                            {
                                if (cp <= hi)
                                {
                                    ranges[cp] = tokens[p][1..^1].ToUpperInvariant();
                                }

                                cp++;
                            }

                            p++;
                        }
                        else
                        {
                            var text = tokens[p][1..^1];
                            p++;
                            // Only values of up to 4 hex digits and spans of at most 70000 codes
                            // are expanded. Example: <20> <22> <0041> gives codes 0x20, 0x21 and
                            // 0x22 the values 0x41, 0x42 and 0x43.
                            if (text.Length <= 4 && hi >= lo && hi - lo <= 70000)
                            {
                                int run = Convert.ToInt32(text, 16);
                                for (var cp = lo; cp <= hi; cp++)
                                {
                                    ranges[cp] = (run + cp - lo).ToString(Messages.Messages.Cc());
                                }
                            }
                        }
                    }
                }

                if (ranges.Count == 0)
                {
                    continue;
                }

                // Only trust the ToUnicode map when it agrees with the
                // font program's own cmap.
                int seen = 0;
                int agree = 0;
                // An entry agrees when its 4-digit value, looked up in the font's cmap, gives a
                // glyph equal to its code, which means the codes act as glyph ids. Entries of
                // other lengths are ignored both here and in the rewrite.
                foreach (var (code, hex) in ranges)
                {
                    if (hex.Length != 4)
                    {
                        continue;
                    }

                    seen++;
                    if (glyphMap.TryGetValue(Convert.ToInt32(hex, 16), out var glyph) && glyph == code)
                    {
                        agree++;
                    }
                }

                // At least 20 entries must be checked and 98% must agree. For example, with 100
                // entries checked, 97 agreeing is rejected and 98 is accepted.
                if (seen < 20 || agree < seen * 0.98)
                {
                    continue;
                }

                // This picks the lowest code point per glyph, the opposite of ForEmbedding's
                // highest, so a glyph shared by 0x2D and 0x2010 extracts as 0x2D. Code points
                // below 32 are never chosen.
                var forward = new Dictionary<int, int>();
                foreach (var (cp, gid) in glyphMap)
                {
                    if (cp is >= 32 and <= 65535 && (!forward.TryGetValue(gid, out var cur) || cp < cur))
                    {
                        forward[gid] = cp;
                    }
                }

                var flipped = false;
                // The keys are copied to a list because the loop assigns into the dictionary while
                // iterating it.
                foreach (var cp in ranges.Keys.ToList())
                {
                    if (ranges[cp].Length != 4 || !forward.TryGetValue(cp, out var gid))
                    {
                        continue;
                    }

                    var hex = gid.ToString(Messages.Messages.Cc());
                    if (hex != ranges[cp])
                    {
                        ranges[cp] = hex;
                        flipped = true;
                    }
                }

                if (!flipped)
                {
                    continue;
                }

                // The stream is rebuilt from scratch out of the whole merged map, in sections of
                // at most 100 entries. Example: 250 entries are written as sections of 100, 100
                // and 50.
                var bfChars = new StringBuilder();
                bfChars.Append(Messages.Messages.CD());
                bfChars.Append(Messages.Messages.Cd());
                var entries = ranges.ToList();
                for (var start = 0; start < entries.Count; start += 100)
                {
                    int count = Math.Min(100, entries.Count - start);
                    bfChars.Append(count).Append(Messages.Messages.CE());
                    for (var k = start; k < start + count; k++)
                    {
                        bfChars.Append('<').Append(entries[k].Key.ToString(Messages.Messages.Cc())).Append(Messages.Messages.Ce())
                            .Append(entries[k].Value).Append(Messages.Messages.CF());
                    }
                    bfChars.Append(Messages.Messages.Cf());
                }
                bfChars.Append(Messages.Messages.CG());
                using var deflated = new MemoryStream();
                // The zlib stream must be disposed before ToArray so its final block is flushed.
                // leaveOpen keeps the buffer readable afterwards.
                using (var zlib = new System.IO.Compression.ZLibStream(deflated,
                           System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
                {
                    zlib.Write(Encoding.ASCII.GetBytes(bfChars.ToString()));
                }

                // After the compressed bytes replace the stream, the dictionary is updated to
                // match them: one name is set, one entry is removed and the compressed length is
                // stored.
                toUni.Stream.Value = deflated.ToArray();
                toUni.Elements.SetName(Messages.Messages.Cg(), Messages.Messages.CH());
                toUni.Elements.Remove(Messages.Messages.Ch());
                toUni.Elements.SetInteger(Messages.Messages.CI(), (int)deflated.Length);
                repaired = true;
            }

            if (!repaired)
            {
                return pdf;
            }

            // The saved bytes are opened again, and they are returned only when the page count
            // still matches. Otherwise the input is returned.
            using var output = new MemoryStream();
            document.Save(output, false);
            var result = output.ToArray();
            using var check = PdfDocument.FromBytes(result, null);
            return check.PageCount == pages ? result : pdf;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException
            and not AccessViolationException)
        {
            LastError = ex.ToString();
            return pdf;
        }
    }

    /// <summary>
    /// Resolves one level of indirect reference. Any other item, including null, is returned as it
    /// is.
    /// </summary>
    private static PdfItem? Deref(PdfItem? item) =>
        item is PdfReference reference ? reference.Value : item;
}
