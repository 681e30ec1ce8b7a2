/*
 * Keeps one in-memory catalogue of font family names, each mapped to a font file path or to null,
 * and answers name lookups case-insensitively. Refresh rebuilds the catalogue in a fixed order
 * (standard, bundled, imported, then optionally system). Each font file is named by ReadName, and
 * only the first file seen for a name is kept. Import copies one file into the import directory
 * and splices it into the current catalogue without rescanning. The list and the lookup dictionary
 * are always replaced together under one lock, so readers never see them out of step.
 */
using System.Buffers.Binary;
using System.Text;

namespace WindowsPdf.Core;
using Messages = global::Messages.Messages;

/// <summary>
/// The fonts available for field text: a bundled directory shipped with the
/// build (clean-host guarantee), an import directory in the data folder, and
/// - when scanned - the host's installed fonts. Resolution is by family name;
/// unknown names give null.
/// </summary>
public static class FontLibrary
{
    /// <summary>
    /// These names always come first in the catalogue and carry a null path, so Resolve returns
    /// null for them just as it does for unknown names.
    /// </summary>
    public static readonly string[] StandardFonts =
    [
        Messages.BY(), Messages.cA(), Messages.Cz(), Messages.CY(),
        Messages.CZ(), Messages.Cy(), Messages.CX(), Messages.Cx(),
    ];

    /// <summary>
    /// Guards the pair s_all and s_byName. Writers swap in fresh objects rather than mutating the
    /// existing ones.
    /// </summary>
    private static readonly object s_lock = new();
    /// <summary>
    /// Until Refresh or Import runs, the catalogue holds only the standard entries.
    /// </summary>
    private static List<FontEntry> s_all = StandardFonts.Select(n => new FontEntry(n, null, FontSource.Standard)).ToList();
    private static Dictionary<string, FontEntry> s_byName =
        s_all.ToDictionary(f => f.Name, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Both directories are read at each Refresh or Import call, so a change takes effect on the
    /// next call.
    /// </summary>
    public static string BundledDirectory { get; set; } =
        Path.Combine(AppContext.BaseDirectory, "fonts");

    public static string ImportDirectory { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                     "WindowsPdf", "fonts");

    public static IReadOnlyList<FontEntry> All
    {
        // Returns the current list reference. Refresh and Import always build a new list, so a
        // list a caller already holds does not change afterwards.
        get { lock (s_lock) return s_all; }
    }

    /// <summary>Resolve a (possibly null) family name to a font file; unknown names give null (falls back).</summary>
    public static string? Resolve(string? name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        // A standard name is found here but has a null path, so a null result does not tell a
        // standard name apart from an unknown one.
        lock (s_lock) return s_byName.TryGetValue(name, out var f) ? f.Path : null;
    }

    private static IEnumerable<string> FontFiles(string directory, bool recursive)
    {
        if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
            return [];
        try
        {
            // Only system directories are scanned recursively, and the depth of 6 bounds how far
            // into deep font trees the scan goes.
            var opts = new EnumerationOptions
            {
                RecurseSubdirectories = recursive,
                IgnoreInaccessible = true,
                MaxRecursionDepth = 6,
            };
            // ToList forces the enumeration inside the try, so I/O errors raised while walking the
            // directory are caught below rather than surfacing later in the caller.
            return Directory.EnumerateFiles(directory, "*.*", opts)
                .Where(f => f.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase)
                         || f.EndsWith(".otf", StringComparison.OrdinalIgnoreCase))
                .ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A data folder that can't be enumerated (OneDrive placeholders, ACLs) degrades to "bundled + imported only".
            return [];
        }
    }

    /// <summary>Rebuild the inventory: standard → bundled → imported → (optionally) system.</summary>
    public static void Refresh(bool includeSystem = true)
    {
        var all = StandardFonts.Select(n => new FontEntry(n, null, FontSource.Standard)).ToList();
        // Seeding with the standard names means a file whose family matches a standard name is
        // ignored. Across sources the first file seen wins, so bundled beats imported, and
        // imported beats system.
        var seen = new HashSet<string>(StandardFonts, StringComparer.OrdinalIgnoreCase);

        void AddFrom(IEnumerable<string> files, FontSource source)
        {
            var batch = new List<FontEntry>();
            foreach (var file in files)
            {
                var name = ReadName(file);
                if (name is null || !seen.Add(name)) continue;
                batch.Add(new FontEntry(name, file, source));
            }
            // Each source is sorted on its own and appended, so the list stays grouped by source,
            // in order.
            all.AddRange(batch.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase));
        }

        AddFrom(FontFiles(BundledDirectory, false), FontSource.Bundled);
        AddFrom(FontFiles(ImportDirectory, false), FontSource.Imported);
        if (includeSystem)
            AddFrom(SystemDirectories().SelectMany(d => FontFiles(d, true)), FontSource.System);

        // All the file scanning happens outside the lock; only the swap of the two references is
        // locked.
        lock (s_lock)
        {
            s_all = all;
            s_byName = all.ToDictionary(f => f.Name, StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>Copy a font file into the import directory and register it. Duplicate names don't shadow.</summary>
    public static FontEntry Import(string file)
    {
        // An unreadable font throws here, before anything is created or copied.
        var name = ReadName(file) ?? throw new InvalidDataException("Not a readable TrueType/OpenType font.");
        Directory.CreateDirectory(ImportDirectory);
        var dest = Path.Combine(ImportDirectory, Path.GetFileName(file));
        // Skips the copy when the file is already the destination. Otherwise a same-named file in
        // the import directory is overwritten.
        if (!string.Equals(Path.GetFullPath(file), Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase))
            File.Copy(file, dest, true);
        lock (s_lock)
        {
            // When the name is already a standard or bundled entry, that entry is returned
            // unchanged, even though the file has already been copied. An existing system or
            // imported entry of that name is replaced.
            if (s_byName.TryGetValue(name, out var existing) && existing.Source is not (FontSource.System or FontSource.Imported))
                return existing; // bundled/standard names keep their path (the clean-host copy wins)
            var entry = new FontEntry(name, dest, FontSource.Imported);

            var list = s_all.Where(f => !string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)
                                     && !(f.Path is not null && string.Equals(Path.GetFullPath(f.Path), Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase))).ToList();
            // Inserts just after the last non-system entry, which is before the first system font.
            // For example, with the list [Standard, Standard, Bundled, Imported, System],
            // FindLastIndex gives 3, so the new entry goes in at 4.
            var insertAt = list.FindLastIndex(f => f.Source is FontSource.Standard or FontSource.Bundled or FontSource.Imported) + 1;
            list.Insert(insertAt, entry);
            s_all = list;
            s_byName = list.ToDictionary(f => f.Name, StringComparer.OrdinalIgnoreCase);
            return entry;
        }
    }

    /// <summary>The family name from the font's name table (ID 16 typographic else ID 1; ID 17/2 for subfamily).</summary>
    public static string? ReadName(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            var head = new byte[12];
            // The sfnt header is 12 bytes: a 4-byte version tag, then the table count at offset 4.
            if (fs.Read(head) != 12) return null;
            var sfnt = BinaryPrimitives.ReadUInt32BigEndian(head);
            if (sfnt is not (0x00010000 or 0x74727565 /* 'true' */ or 0x4F54544F /* 'OTTO' */)) return null; // raw sfnt only

            var numTables = BinaryPrimitives.ReadUInt16BigEndian(head.AsSpan(4));
            // The count is capped at 200 to bound the 16-byte-per-table directory read. Each
            // record holds a tag, then the offset at byte 8 and the length at byte 12.
            if (numTables is 0 or > 200) return null;
            var dir = new byte[numTables * 16];
            if (fs.Read(dir, 0, dir.Length) != dir.Length) return null;

            long nameOff = -1, nameLen = 0;
            bool found = false;
            for (int i = 0; i < numTables; i++)
            {
                var tag = Encoding.ASCII.GetString(dir, i * 16, 4);
                if (tag == "name") found = true;
                if (tag == "name")
                {
                    nameOff = BinaryPrimitives.ReadUInt32BigEndian(dir.AsSpan(i * 16 + 8));
                    nameLen = BinaryPrimitives.ReadUInt32BigEndian(dir.AsSpan(i * 16 + 12));
                }
            }
            // When several "name" records exist, the last one wins. Lengths below the 6-byte
            // header or above 4,000,000 are rejected.
            if (!found || nameOff < 0 || nameLen < 6 || nameLen > 4_000_000) return null;

            var table = new byte[nameLen];
            fs.Position = nameOff;
            if (fs.Read(table, 0, table.Length) != table.Length) return null;

            // Holds the record count at byte 2 and the string storage offset at byte 4; string
            // offsets are relative to that storage offset.
            var count = BinaryPrimitives.ReadUInt16BigEndian(table.AsSpan(2));
            var storage = BinaryPrimitives.ReadUInt16BigEndian(table.AsSpan(4));
            // candidates: nameID → (priority, value)  - prefer Windows/Unicode, then Mac
            var best = new Dictionary<int, (int Prio, string Value)>();
            for (int i = 0; i < count; i++)
            {
                // Records are 12 bytes each and follow the 6-byte header. A record running past
                // the table ends the loop.
                int r = 6 + i * 12;
                if (r + 12 > table.Length) break;
                int platform = BinaryPrimitives.ReadUInt16BigEndian(table.AsSpan(r));
                int encoding = BinaryPrimitives.ReadUInt16BigEndian(table.AsSpan(r + 4));
                int nameId = BinaryPrimitives.ReadUInt16BigEndian(table.AsSpan(r + 6));
                int len = BinaryPrimitives.ReadUInt16BigEndian(table.AsSpan(r + 8));
                int off = storage + BinaryPrimitives.ReadUInt16BigEndian(table.AsSpan(r + 10));
                // Only the IDs 1, 2, 16 and 17 are used. Empty strings, and strings lying outside
                // the table, are skipped.
                if (nameId is not (1 or 2 or 16 or 17) || len == 0 || off + len > table.Length) continue;
                // Platform 3 records whose value at record offset 4 is 1033 rank highest, other
                // platform 3 records next, then platform 1 records where that value is 0. Every
                // other record is dropped.
                int prio = platform switch
                {
                    3 when encoding == 1033 => 3,
                    3 => 2,
                    1 when encoding == 0 => 1,
                    _ => 0,
                };
                if (prio == 0) continue;
                // Only a strictly higher rank replaces a stored value, so among equal ranks the
                // first record kept wins.
                if (best.TryGetValue(nameId, out var cur) && cur.Prio >= prio) continue;
                var text = platform == 3
                    ? Encoding.BigEndianUnicode.GetString(table, off, len)
                    : Encoding.Latin1.GetString(table, off, len); // mac-roman ≈ latin1 for the letters we need
                text = text.Trim('\0', ' ');
                if (text.Length > 0) best[nameId] = (prio, text);
            }
            // Prefers ID 16 over 1 for the family and ID 17 over 2 for the subfamily. For example,
            // family "Foo" with subfamily "Bold" gives "Foo Bold", while "Regular", "Normal" or no
            // subfamily gives just "Foo".
            var family = best.TryGetValue(16, out var t16) ? t16.Value : best.TryGetValue(1, out var t1) ? t1.Value : null;
            if (family is null) return null;
            var subfamily = best.TryGetValue(17, out var s17) ? s17.Value : best.TryGetValue(2, out var s2) ? s2.Value : "";
            return subfamily.Length == 0 || subfamily.Equals("Regular", StringComparison.OrdinalIgnoreCase)
                                         || subfamily.Equals("Normal", StringComparison.OrdinalIgnoreCase)
                ? family
                : $"{family} {subfamily}";
            // Note: `Arial` + `Bold` records with the face in the subfamily name - keep them distinct.
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Refresh skips a file that gets null here, while Import throws for it.
            return null;
        }
    }

    /// <summary>Common font directories on the host OS.</summary>
    public static IEnumerable<string> SystemDirectories()
    {
        // Directories that don't exist are allowed here, because FontFiles returns nothing for
        // them.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (OperatingSystem.IsWindows())
        {
            yield return Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                      "Microsoft", "Windows", "Fonts");
        }
        else if (OperatingSystem.IsMacOS())
        {
            yield return "/System/Library/Fonts";
            yield return "/Library/Fonts";
            yield return Path.Combine(home, "Library", "Fonts");
        }
        else
        {
            yield return "/usr/share/fonts";
            yield return "/usr/local/share/fonts";
            yield return Path.Combine(home, ".fonts");
            yield return Path.Combine(home, ".local", "share", "fonts");
        }
    }
}
