using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;

namespace WindowsPdf.Core.Archive;

/// <summary>
/// The advance widths and vertical metrics a PDF widths array needs, read from
/// the table directory and scaled to a thousand units per em, with characters
/// mapped through the format 4 cmap.
/// </summary>
internal sealed class TrueTypeWidths
{
    private readonly Dictionary<int, int> _glyphs = new();
    private readonly int[] _advances;
    private readonly int _unitsPerEm;

    public int[] Box { get; }
    public int Ascent { get; }
    public int Descent { get; }

    public TrueTypeWidths(byte[] font)
    {
        ushort U16(int at) => BinaryPrimitives.ReadUInt16BigEndian(font.AsSpan(at));
        short S16(int at) => BinaryPrimitives.ReadInt16BigEndian(font.AsSpan(at));
        int U32(int at) => (int)BinaryPrimitives.ReadUInt32BigEndian(font.AsSpan(at));

        // Table directory: tag and offset of each table.
        var tables = new Dictionary<string, int>();
        for (var i = 0; i < U16(4); i++)
            tables[Encoding.ASCII.GetString(font, 12 + i * 16, 4)] = U32(12 + i * 16 + 8);
        var head = tables[Messages.Messages.rK()]; var hhea = tables[Messages.Messages.rk()];
        var hmtx = tables[Messages.Messages.rL()]; var cmap = tables[Messages.Messages.bV()];

        _unitsPerEm = U16(head + 18);
        Box = new[] { Scale(S16(head + 36)), Scale(S16(head + 38)), Scale(S16(head + 40)), Scale(S16(head + 42)) };
        Ascent = Scale(S16(hhea + 4));
        Descent = Scale(S16(hhea + 6));

        // Horizontal advances: numberOfHMetrics long records, the last advance
        // repeats for the rest.
        var numberOfH = U16(hhea + 34);
        _advances = new int[numberOfH];
        for (var i = 0; i < numberOfH; i++) _advances[i] = U16(hmtx + i * 4);

        // The format 4 cmap subtable, interval walk with the rangeOffset trick.
        for (var s = 0; s < U16(cmap + 2); s++)
        {
            var record = cmap + 4 + s * 8;
            if (U16(record) != 3 || U16(record + 2) != 1) continue;
            var sub = cmap + U32(record + 4);
            if (U16(sub) != 4) continue;
            var segments = U16(sub + 6) / 2;
            var end = sub + 14; var start = end + segments * 2 + 2;
            var delta = start + segments * 2; var rangeOffset = delta + segments * 2;
            for (var i = 0; i < segments; i++)
            {
                var s0 = U16(start + i * 2); var s1 = U16(end + i * 2);
                var d = U16(delta + i * 2); var r = U16(rangeOffset + i * 2);
                for (var c = s0; c <= s1 && c < 0xFFFF; c++)
                {
                    int glyph;
                    if (r == 0) glyph = (c + d) & 0xFFFF;
                    else
                    {
                        glyph = U16(rangeOffset + i * 2 + r + (c - s0) * 2);
                        if (glyph != 0) glyph = (glyph + d) & 0xFFFF;
                    }
                    if (glyph != 0) _glyphs[c] = glyph;
                }
            }
        }
    }

    private int Scale(int units) => (int)Math.Round(units * 1000.0 / _unitsPerEm);

    public int? Width(int character) =>
        _glyphs.TryGetValue(character, out var glyph)
            ? Scale(_advances[Math.Min(glyph, _advances.Length - 1)])
            : null;
}
