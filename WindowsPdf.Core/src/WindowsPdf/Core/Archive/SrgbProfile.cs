/*
 * Builds an ICC profile once and caches the byte array. Build turns each tag into its own payload:
 * a description, a text entry, four XYZ entries and one 1024-entry curve used for three tags. It
 * then places the payloads after a 128-byte header and a tag table, reusing one offset for the
 * curve. Finally it writes the header fields, the table entries and the data into a single array.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace WindowsPdf.Core.Archive;

/// <summary>
/// The sRGB IEC61966-2.1 ICC profile with a D50 white point, built byte by byte:
/// the Rec709 colorants, the sRGB transfer curve shared by the three channels,
/// and a D50 profile connection illuminant.
/// </summary>
internal static class SrgbProfile
{
    public const string ProfileName = "sRGB IEC61966-2.1";
    private static byte[]? _bytes;

    /// <summary>
    /// Build runs only on the first read. Later reads return the same array instance, so any write
    /// to it shows up in every later read.
    /// </summary>
    public static byte[] Bytes => _bytes ??= Build();

    private static byte[] Build()
    {
        // Encodes a number as s15Fixed16 by scaling by 65536, rounding and writing the result
        // big-endian. For example, 0.9642 × 65536 ≈ 63189.8, which rounds to 63190, or 0x0000F6D6.
        byte[] S15(double value)
        {
            var result = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(result, (int)Math.Round(value * 65536));
            return result;
        }

        // The result is always 20 bytes: a 4-byte type, 4 reserved bytes and three 4-byte numbers.
        byte[] Xyz(double x, double y, double z)
        {
            var list = new List<byte>();
            foreach (var c in "XYZ "u8) list.Add(c);
            list.Add(0); list.Add(0); list.Add(0); list.Add(0); // reserved, 0
            list.AddRange(S15(x)); list.AddRange(S15(y)); list.AddRange(S15(z));
            return list.ToArray();
        }

        byte[] Description(string text)
        {
            // The length written below counts the bytes after the suffix is appended, so the
            // stored length matches the ASCII bytes that follow it.
            var ascii = Encoding.ASCII.GetBytes(text + Messages.Messages.rj());
            var length = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(length, ascii.Length);
            var list = new List<byte>();
            foreach (var c in "desc"u8) list.Add(c);
            list.Add(0); list.Add(0); list.Add(0); list.Add(0);
            list.AddRange(length); list.AddRange(ascii);
            list.AddRange(new byte[78]); // unicode and script codes, empty
            return list.ToArray();
        }

        byte[] Curve()
        {
            // The sRGB transfer curve, 1024 entries.
            var result = new byte[12 + 1024 * 2];
            "curv"u8.CopyTo(result);
            BinaryPrimitives.WriteInt32BigEndian(result.AsSpan(8), 1024);
            for (var i = 0; i < 1024; i++)
            {
                // Maps entry i onto 0..1. For example, i = 512 gives an encoded value of about
                // 0.5005, which takes the power branch, yields a linear value of about 0.214, and
                // is stored as that fraction of 65535.
                var encoded = i / 1023.0;
                var linear = encoded <= 0.04045 ? encoded / 12.92 : Math.Pow((encoded + 0.055) / 1.055, 2.4);
                BinaryPrimitives.WriteUInt16BigEndian(result.AsSpan(12 + i * 2), (ushort)Math.Round(linear * 65535));
            }
            return result;
        }

        var curve = Curve();
        var copyright = new List<byte>();
        foreach (var c in "text"u8) copyright.Add(c);
        copyright.Add(0); copyright.Add(0); copyright.Add(0); copyright.Add(0);
        foreach (var c in "No copyright, use freely\0"u8) copyright.Add(c);
        var tags = new (string tag, byte[] data)[]
        {
            (Messages.Messages.rD(), Description(Messages.Messages.Rk())),
            (Messages.Messages.rd(), copyright.ToArray()),
            (Messages.Messages.rE(), Xyz(0.9642, 1.0, 0.8249)),
            (Messages.Messages.re(), Xyz(0.43607, 0.22249, 0.01392)),
            (Messages.Messages.rF(), Xyz(0.38515, 0.71687, 0.09710)),
            (Messages.Messages.rf(), Xyz(0.14307, 0.06061, 0.71410)),
            (Messages.Messages.rG(), curve), (Messages.Messages.rg(), curve), (Messages.Messages.rH(), curve),
        };

        var directory = new List<(int offset, int size)>();
        var data = new MemoryStream();
        // With nine tags this is 128 + 4 + 108 = 240, the offset where tag data begins.
        var data0 = 128 + 4 + tags.Length * 12;
        var shared = -1;
        foreach (var (_, value) in tags)
        {
            // The comparison is by reference, so all three curve entries match. The first one
            // writes the curve data and records its offset, and the other two reuse that offset
            // and size without writing again.
            if (value == curve && shared >= 0) { directory.Add((shared, value.Length)); continue; }
            // The offset is taken before writing. The zero padding after each payload keeps every
            // tag start on a 4-byte boundary.
            var offset = data0 + (int)data.Length;
            if (value == curve) shared = offset;
            directory.Add((offset, value.Length));
            data.Write(value);
            while (data.Length % 4 != 0) data.WriteByte(0);
        }

        var profile = new byte[data0 + (int)data.Length];
        void Int(int at, int value) => BinaryPrimitives.WriteInt32BigEndian(profile.AsSpan(at), value);
        void Text(int at, string value) => Encoding.ASCII.GetBytes(value).CopyTo(profile, at);

        // Header, 128 bytes.
        Int(0, profile.Length);
        Int(8, 0x02100000); // version 2.1
        Text(12, Messages.Messages.rh());
        Text(16, Messages.Messages.rI());
        Text(20, Messages.Messages.ri());
        BinaryPrimitives.WriteUInt16BigEndian(profile.AsSpan(24), 2026);
        BinaryPrimitives.WriteUInt16BigEndian(profile.AsSpan(26), 1);
        BinaryPrimitives.WriteUInt16BigEndian(profile.AsSpan(28), 1);
        Text(36, Messages.Messages.rJ());
        // The illuminant occupies bytes 68 to 79.
        S15(0.9642).CopyTo(profile, 68); // the profile connection illuminant, D50.
        S15(1.0).CopyTo(profile, 72);
        S15(0.8249).CopyTo(profile, 76);

        Int(128, tags.Length);
        for (var i = 0; i < tags.Length; i++)
        {
            // Table entries follow the tags array order, so directory[i] must line up with
            // tags[i].
            Text(132 + i * 12, tags[i].tag);
            Int(136 + i * 12, directory[i].offset);
            Int(140 + i * 12, directory[i].size);
        }
        // The data lands at data0, which is the base that every directory offset was computed
        // from.
        data.ToArray().CopyTo(profile, data0);
        return profile;
    }
}
