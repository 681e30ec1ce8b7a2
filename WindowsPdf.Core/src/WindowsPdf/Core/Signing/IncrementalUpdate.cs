/*
 * Appends new object revisions after an unchanged copy of the original PDF bytes, then closes them
 * with a cross-reference section and trailer that chain back to the previous revision. The
 * constructor reads the last startxref offset, checks whether that revision used a classic table
 * or an xref stream, and finds the first free object number. Callers reserve numbers, store object
 * bodies under them, then call Build to get the whole updated file. The static helpers turn
 * PdfSharp values and raw payloads into PDF syntax for those bodies. In xref-stream mode Build
 * itself takes one more number for the stream object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace WindowsPdf.Core.Signing
{
    /// <summary>
    /// Incremental-update builder. The original file bytes are preserved verbatim and every object
    /// written is a new revision appended after them, followed by a cross-reference section that
    /// points back at the previous one.
    /// </summary>
    internal sealed class IncrementalUpdate
    {
        private readonly byte[] _original;
        /// <summary>
        /// Bodies keyed by object number and kept sorted, so Build writes them in ascending order
        /// and Runs can group consecutive numbers. Setting a number again replaces its earlier
        /// body.
        /// </summary>
        private readonly SortedDictionary<int, (int Generation, byte[] Body)> _objects = new();
        /// <summary>
        /// Next unused object number. Build writes it as /Size, so /Size covers every number handed
        /// out, including the xref stream's own.
        /// </summary>
        private int _next;

        public long PreviousXref { get; }
        public bool UsesXrefStream { get; }

        public IncrementalUpdate(byte[] original, int highestObjectNumber)
        {
            _original = original;

            // The last trailer is the most recent one; an incremental update's own trailer points
            // back at the previous revision's xref.
            var startxref = Regex.Matches(
                System.Text.Encoding.Latin1.GetString(original, Math.Max(0, original.Length - 4096),
                    Math.Min(original.Length, 4096)),
                @"startxref\s+(\d+)").LastOrDefault()
                ?? throw new PdfException("no startxref found", false);
            // The number comes from only the final 4096 bytes, or the whole file when it is
            // shorter, and the last match in that window is used.
            PreviousXref = long.Parse(startxref.Groups[1].Value, CultureInfo.InvariantCulture);

            // Offset 0 and positions at or past the end are rejected before the offset is used as
            // a start index and cast to int below.
            if (PreviousXref <= 0 || PreviousXref >= original.Length)
                throw new PdfException("startxref points outside the file", false);

            // A traditional table starts with the literal token; anything else at that offset is an
            // xref stream object (compressed or otherwise).
            string marker = System.Text.Encoding.Latin1.GetString(original, (int)PreviousXref,
                (int)Math.Min(2048, original.Length - PreviousXref)).TrimStart();
            // TrimStart skips whitespace, so an offset that lands just before "xref" still counts
            // as a classic table. This flag decides which kind of section Build writes.
            UsesXrefStream = !marker.StartsWith("xref", StringComparison.Ordinal);

            // Scans the whole file for "N G obj" headers to find the highest object number already
            // in use. Numbers of 5,000,000 or more are ignored, and a file with no headers gives
            // 0.
            int maxObjectNumber = Regex.Matches(System.Text.Encoding.Latin1.GetString(original),
                    @"(?:^|[\s>])(\d+)\s+\d+\s+obj")
                .Select(m => int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture))
                .Where(n => n < 5_000_000)
                .DefaultIfEmpty(0).Max();
            // The larger of the two wins. Example: the largest header is "12 0 obj" and the caller
            // passes 9, so new objects start at 13.
            _next = Math.Max(maxObjectNumber, highestObjectNumber) + 1;
        }

        /// <summary>
        /// Returns the current free number and advances the counter. Nothing is written for that
        /// number until Set gives it a body.
        /// </summary>
        public int NewNumber() => _next++;

        /// <summary>
        /// Latin-1 turns each char below 256 into exactly one byte, so the text is stored byte for
        /// byte.
        /// </summary>
        public void Set(int number, int generation, string body) =>
            _objects[number] = (generation, System.Text.Encoding.Latin1.GetBytes(body));

        public void Set(int number, int generation, byte[] body) =>
            _objects[number] = (generation, body);

        /// <summary>
        /// A stream object. <paramref name="data"/> is the payload as it should appear between
        /// <c>stream</c> and <c>endstream</c> — already compressed if a Filter references it.
        /// </summary>
        public static byte[] Stream(string dictionaryEntries, byte[] data)
        {
            // /Length is the byte count of the payload as given, after any compression the caller
            // applied. The caller's entries go in unchanged ahead of it.
            var head = System.Text.Encoding.Latin1.GetBytes(
                $"<< {dictionaryEntries} /Length {data.Length} >>\nstream\n");
            var tail = System.Text.Encoding.Latin1.GetBytes("\nendstream");
            var output = new byte[head.Length + data.Length + tail.Length];
            Buffer.BlockCopy(head, 0, output, 0, head.Length);
            Buffer.BlockCopy(data, 0, output, head.Length, data.Length);
            Buffer.BlockCopy(tail, 0, output, head.Length + data.Length, tail.Length);
            return output;
        }

        public byte[] Build(string trailerEntries)
        {
            var output = new MemoryStream();
            output.Write(_original);
            // A newline is added when the original does not end in one, so the first new object
            // header starts on its own line.
            if (_original.Length > 0 && _original[^1] != (byte)'\n' && _original[^1] != (byte)'\r')
                Write(output, "\n");

            var offsets = new SortedDictionary<int, (long Offset, int Generation)>();
            foreach (var (number, (generation, body)) in _objects)
            {
                // The offset is taken before the header is written, because cross-reference
                // entries point at the "N G obj" line.
                offsets[number] = (output.Position, generation);
                Write(output, $"{number} {generation} obj\n");
                output.Write(body);
                Write(output, "\nendobj\n");
            }

            // The new section starts right after the last object. The final startxref repeats this
            // offset.
            long xrefOffset = output.Position;

            if (!UsesXrefStream)
            {
                Write(output, "xref\n");
                // Each run of consecutive numbers becomes a subsection "first count" followed by
                // one 20-byte line per object. Example: objects 7, 8 and 12 give "7 2" with two
                // lines, then "12 1" with one.
                foreach (var run in Runs(offsets.Keys))
                {
                    Write(output, $"{run[0]} {run.Count}\n");
                    foreach (int number in run)
                        // Exactly 20 bytes: 10-digit offset, space, 5-digit generation, space, n / f, EOL.
                        Write(output, $"{offsets[number].Offset,10:0000000000} {offsets[number].Generation,5:00000} n \n");
                }

                // /Prev links this trailer to the previous revision's section. The caller's
                // entries are inserted verbatim.
                Write(output, $"trailer\n<< /Size {_next} {trailerEntries} /Prev {PreviousXref} >>\n");
            }
            else
            {
                // The xref stream describes itself, so its own entry has to be allocated up front.
                int xrefNumber = NewNumber();
                // Its offset equals xrefOffset because nothing is written between that point and
                // the stream object's header.
                offsets[xrefNumber] = (xrefOffset, 0);

                var entries = new MemoryStream();
                var index = new StringBuilder();
                foreach (var run in Runs(offsets.Keys))
                {
                    // /Index gets the same "first count" pairs as the classic subsections,
                    // separated by spaces.
                    index.Append($"{run[0]} {run.Count} ");
                    foreach (int number in run)
                    {
                        long offset = offsets[number].Offset;
                        // Each entry is 11 bytes, matching /W [ 1 8 2 ]: type 1, then the offset
                        // big-endian over 8 bytes, then the generation big-endian over 2 bytes.
                        // Example: offset 0x1234 with generation 0 gives 01 00 00 00 00 00 00 12
                        // 34 00 00.
                        entries.WriteByte(1);
                        for (int shift = 56; shift >= 0; shift -= 8)
                            entries.WriteByte((byte)(offset >> shift));
                        entries.WriteByte((byte)(offsets[number].Generation >> 8));
                        entries.WriteByte((byte)offsets[number].Generation);
                    }
                }

                var deflated = new MemoryStream();
                // Disposing the ZLibStream at the end of the using statement flushes the last
                // compressed block before deflated is read. leaveOpen keeps deflated readable
                // afterwards.
                using (var zlib = new ZLibStream(deflated, CompressionLevel.Optimal, leaveOpen: true))
                    zlib.Write(entries.ToArray());

                Write(output, $"{xrefNumber} 0 obj\n");
                // In this form the xref stream's dictionary also acts as the trailer, so /Size,
                // the caller's entries and /Prev go here. Stream sets /Length to the compressed
                // size.
                output.Write(Stream(
                    $"/Type /XRef /Size {_next} /Index [ {index.ToString().TrimEnd()} ] /W [ 1 8 2 ] {trailerEntries}" +
                    $" /Prev {PreviousXref} /Filter /FlateDecode", deflated.ToArray()));
                Write(output, "\nendobj\n");
            }

            // Readers start from this startxref, which points at the new section, and follow /Prev
            // to earlier revisions.
            Write(output, $"startxref\n{xrefOffset}\n%%EOF\n");
            return output.ToArray();
        }

        // ----- Serialising existing objects verbatim -----

        /// <summary>
        /// Writes a value in PDF syntax. Dictionaries and arrays below the top level that are
        /// indirect objects are written as references; nesting deeper than 40 levels is refused.
        /// </summary>
        public static string Value(PdfItem? item, int depth = 0)
        {
            // Depth grows by one for each dictionary or array level, so only nested containers
            // count toward the limit of 40.
            if (depth > 40)
                throw new PdfException("object graph too deep", false);

            switch (item)
            {
                case null or PdfNull or PdfNullObject:
                    return "null";   // PDF reference 7.3.9: a null value is equivalent to an absent entry.
                case PdfReference r:
                    return $"{r.ObjectNumber} {r.GenerationNumber} R";
                // Below the top level, a container that belongs to an indirect object is written
                // as "N G R" instead of inline. At depth 0 the container itself is written out,
                // which is how an indirect object's own body is produced.
                case PdfDictionary d when d.Reference != null && depth > 0:
                    return Value(d.Reference, depth);
                case PdfArray a when a.Reference != null && depth > 0:
                    return Value(a.Reference, depth);
                case PdfDictionary d:
                    return Dictionary(d, depth);
                case PdfArray a:
                    return "[ " + string.Join(' ', a.Elements.Select(e => Value(e, depth + 1))) + " ]";
                case PdfName n:
                    return Name(n.Value);
                case PdfNameObject n:
                    return Name(n.Value);
                case PdfBoolean b:
                    return b.Value ? "true" : "false";
                case PdfBooleanObject b:
                    return b.Value ? "true" : "false";
                case PdfInteger i:
                    return i.Value.ToString(CultureInfo.InvariantCulture);
                case PdfIntegerObject i:
                    return i.Value.ToString(CultureInfo.InvariantCulture);
                case PdfLongInteger l:
                    return l.Value.ToString(CultureInfo.InvariantCulture);
                case PdfReal r:
                    return Number(r.Value);
                case PdfRealObject r:
                    return Number(r.Value);
                case PdfString s:
                    return String(s.Value);
                case PdfStringObject s:
                    return String(s.Value);
                case PdfRectangle r:
                    return $"[ {Number(r.X1)} {Number(r.Y1)} {Number(r.X2)} {Number(r.Y2)} ]";
                default:
                    // Other value types are accepted only when their text is a plain number.
                    string text = item.ToString() ?? "null";
                    // A value whose text is a plain integer, such as "42", is written as-is. Any
                    // other text throws.
                    if (uint.TryParse(text, out _) || long.TryParse(text, out _))
                        return text;
                    throw new PdfException($"unsupported object value type {item.GetType().Name}", false);
            }
        }

        public static string Dictionary(
            PdfDictionary d, int depth = 0, IReadOnlyDictionary<string, string>? changes = null)
        {
            var sb = new StringBuilder("<<");
            foreach (string key in d.Elements.Keys.ToList())
            {
                // Keys named in changes replace the originals. A key whose changed value is null
                // is skipped both here and below, so it is dropped from the output.
                if (changes != null && changes.ContainsKey(key))
                    continue;   // rewritten below, so it must not be carried over twice
                sb.Append(' ').Append(Name(key)).Append(' ').Append(Value(d.Elements[key], depth + 1));
            }

            // Changed values must already be PDF syntax. They are appended without conversion,
            // after the entries that were kept.
            if (changes != null)
                foreach (var (key, value) in changes)
                    if (value != null)
                        sb.Append(' ').Append(Name(key)).Append(' ').Append(value);

            return sb.Append(" >>").ToString();
        }

        /// <summary>Invariant-culture decimal form, so the separator never depends on the locale.</summary>
        private static string Number(double v) =>
            v.ToString("0.##########", CultureInfo.InvariantCulture);

        public static string Name(string name)
        {
            // One leading slash is removed, so "Type" and "/Type" both give "/Type".
            string raw = name.StartsWith('/') ? name[1..] : name;
            var sb = new StringBuilder("/");
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(raw))
            {
                // The name's UTF-8 bytes are checked one at a time. Printable ASCII passes unless
                // it is a delimiter or "#", and every other byte becomes #XX. Example: "A B" gives
                // "/A#20B".
                if (b > 32 && b < 127 && "#/%()<>[]{}".IndexOf((char)b) < 0)
                    sb.Append((char)b);
                else
                    sb.Append('#').Append(b.ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>Hex form, so the value cannot terminate the dictionary early.</summary>
        public static string String(string value)
        {
            // If every char is below 256, Latin-1 gives one byte each. Otherwise the whole value
            // becomes UTF-16BE behind an FE FF marker. Example: "Hi" gives "<4869>".
            byte[] bytes = value.All(c => c < 256)
                ? System.Text.Encoding.Latin1.GetBytes(value)
                : new byte[] { 0xFE, 0xFF }.Concat(System.Text.Encoding.BigEndianUnicode.GetBytes(value)).ToArray();
            return "<" + Convert.ToHexString(bytes) + ">";
        }

        /// <summary>
        /// Text-string form: printable ASCII goes through <see cref="String"/>, anything else is
        /// written as UTF-16BE with BOM.
        /// </summary>
        public static string TextString(string value) =>
            value.All(c => c >= 32 && c < 127)
                ? String(value)
                : "<FEFF" + Convert.ToHexString(System.Text.Encoding.BigEndianUnicode.GetBytes(value)) + ">";

        /// <summary>
        /// Latin-1 writes each char of the generated syntax as one byte, so these writes advance
        /// Position by exactly the string's length.
        /// </summary>
        private static void Write(MemoryStream output, string s) =>
            output.Write(System.Text.Encoding.Latin1.GetBytes(s));

        /// <summary>Consecutive runs of object numbers, as wanted by the classic xref's subsections.</summary>
        private static IEnumerable<List<int>> Runs(IEnumerable<int> sorted)
        {
            var run = new List<int>();
            foreach (int n in sorted)
            {
                // A gap in the numbers closes the current run. Example: 3, 4, 5, 9 yields [3, 4,
                // 5] and then [9]. Empty input yields no runs.
                if (run.Count > 0 && n != run[^1] + 1)
                {
                    yield return run;
                    run = new List<int>();
                }
                run.Add(n);
            }
            if (run.Count > 0)
                yield return run;
        }
    }
}
