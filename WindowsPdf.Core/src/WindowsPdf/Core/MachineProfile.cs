/*
 * Gathers a best-effort machine profile and serializes it to JSON. Collect chooses a firmware
 * source by platform: the raw SMBIOS table parsed by ParseSmbios on Windows, ioreg and sysctl
 * output on macOS, and DMI files plus /proc/cpuinfo elsewhere. It then adds filtered network
 * addresses, core count, memory and the OS description. Text fields pass through IsPlaceholder and
 * Short, and the UUID and board serial reach the record only through HashOf. A failing source
 * leaves its fields empty rather than failing the whole profile.
 */
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace WindowsPdf.Core;

/// <summary>Machine identifiers for the diagnostic log so devices can be told apart. Every field is best-effort;
/// the hardware UUID and board serial are stored only as SHA-256 hashes.</summary>
internal sealed record MachineProfile(
    [property: JsonPropertyName("macs")] IReadOnlyList<string> MacAddresses,
    [property: JsonPropertyName("manufacturer")] string Manufacturer,
    [property: JsonPropertyName("model")] string Model,
    [property: JsonPropertyName("cpu")] string Processor,
    [property: JsonPropertyName("cpu_cores")] int Cores,
    [property: JsonPropertyName("memory_gb")] int MemoryGb,
    [property: JsonPropertyName("os")] string OsName,
    [property: JsonPropertyName("hardware_uuid")] string HardwareUuidHash,
    [property: JsonPropertyName("board_serial")] string BoardSerialHash)
{
    public string ToJson() => JsonSerializer.Serialize(this);

    public static MachineProfile Collect()
    {
        // Starts empty so that a caught failure from any platform reader still yields a profile.
        // Exception types outside the filter still reach the caller.
        Firmware firmware = new("", "", "", "", "");
        try
        {
            if (OperatingSystem.IsWindows()) firmware = ParseSmbios(ReadSmbios());
            else if (OperatingSystem.IsMacOS()) firmware = MacFirmware();
            else firmware = LinuxFirmware();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or InvalidOperationException) { /* best-effort only */ }

        // Stays empty if enumerating interfaces throws NetworkInformationException.
        IReadOnlyList<string> macs = [];
        try
        {
            macs = PhysicalAddresses(NetworkInterface.GetAllNetworkInterfaces()
                .Select(n => (n.NetworkInterfaceType, n.Name, n.Description, Mac: n.GetPhysicalAddress().GetAddressBytes())));
        }
        catch (NetworkInformationException) { }
        // Converts bytes to whole GiB with rounding, e.g. 17,000,000,000 bytes is 15.83 and
        // becomes 16.
        int memory = (int)Math.Round(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024d * 1024 * 1024));

        return new MachineProfile(
            MacAddresses: macs,
            Manufacturer: Short(firmware.Manufacturer),
            Model: Short(firmware.Model),
            Processor: Short(firmware.Processor),
            Cores: Environment.ProcessorCount,
            MemoryGb: memory,
            OsName: Short(RuntimeInformation.OSDescription),
            HardwareUuidHash: HashOf(firmware.Uuid),
            BoardSerialHash: HashOf(firmware.BoardSerial));
    }

    /// <summary>
    /// Blanks placeholder values, otherwise trims and keeps at most the first 100 characters.
    /// </summary>
    private static string Short(string s)
    {
        if (IsPlaceholder(s)) return "";
        string t = s.Trim();
        return t.Length <= 100 ? s.Trim() : t[..100];
    }

    /// <summary>
    /// Matched as case-insensitive substrings of both the adapter description and the adapter name.
    /// </summary>
    private static readonly string[] s_virtual =
    ["hyper-v", "vmware", "virtual box", "qemu", "xen", "parallels", "virtio", "kvm", "microsoft basic display",
     "microsoft hosted network", "npcap", "tap-windows", "wireguard", "openvpn", "zerotier", "tailscale", "teredo",
     "virtual", "loopback", "tunnel", "amazon ec2 nic"];

    /// <summary>
    /// Matched only as case-sensitive prefixes of the adapter name.
    /// </summary>
    private static readonly string[] s_virtualNames =
    ["loopback", "vethernet", "vmware network adapter", "docker", "utun", "awdl", "llw", "bridge", "anpi", "vnic",
     "vmnet", "br-|tun", "tun"];

    /// <summary>
    /// Keeps wired and Wi-Fi adapters and drops virtual ones. It then requires a 6-byte,
    /// not-all-zero address with neither the multicast nor the locally administered bit set.
    /// Survivors become 12 uppercase hex digits, e.g. 00-1A-2B-3C-4D-5E gives 001A2B3C4D5E, while
    /// 02-1A-... is dropped. The list is deduplicated, sorted ordinally and capped at eight.
    /// </summary>
    internal static IReadOnlyList<string> PhysicalAddresses(IEnumerable<(NetworkInterfaceType Type, string Name, string Description, byte[] Mac)> adapters) =>
        adapters.Where(a => a.Type is NetworkInterfaceType.Ethernet or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.FastEthernetFx or NetworkInterfaceType.Wireless80211 or NetworkInterfaceType.GigabitEthernet)
            .Where(a => !s_virtual.Any(v => a.Description.Contains(v, StringComparison.OrdinalIgnoreCase) || a.Name.Contains(v, StringComparison.OrdinalIgnoreCase)))
            .Where(a => !s_virtualNames.Any(v => a.Name.StartsWith(v, StringComparison.Ordinal)))
            .Where(a => a.Mac.Length == 6 && (a.Mac[0] & 0b11) == 0 && a.Mac.Any(b => b != 0))
            .Select(a => string.Join("", a.Mac.Select(b => b.ToString("X2"))))
            .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).Take(8).ToList();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(uint provider, uint table, byte[]? buffer, uint size);

    private static byte[] ReadSmbios()
    {
        const uint rsmb = 0x52534D42;
        // The first call, with no buffer, only learns the table size. A size of zero or above
        // 1,000,000 bytes is treated as unavailable.
        uint size = GetSystemFirmwareTable(rsmb, 0, null, 0);
        if (size == 0 || size > 1_000_000) return [];
        byte[] buffer = new byte[size];
        // A size mismatch yields an empty array, which ParseSmbios turns into an all-empty
        // Firmware.
        return GetSystemFirmwareTable(rsmb, 0, buffer, size) == size ? buffer : [];
    }

    internal sealed record Firmware(string Manufacturer = "", string Model = "", string Processor = "", string Uuid = "", string BoardSerial = "");

    /// <summary>Parses the fixed SMBIOS/DMI table header offsets after validating length before reading.</summary>
    internal static Firmware ParseSmbios(byte[] raw)
    {
        Firmware firmware = new();
        // Skips the 8-byte header that precedes the structures. Each structure begins with a type
        // byte and a formatted-length byte.
        int at = 8;
        while (at + 4 <= raw.Length)
        {
            int type = raw[at], length = raw[at + 1];
            // Stops on a length shorter than the four-byte header or one running past the buffer,
            // and keeps whatever was already found.
            if (length < 4 || at + length > raw.Length) break;
            List<string> strings = [];
            // Treats a byte in the formatted area as a 1-based index into this structure's string
            // set. Index 0, an offset beyond length, or an index past the collected strings gives
            // an empty string. It is called only after the loop below fills strings.
            string Text(int offset) => offset < length && raw[at + offset] is > 0 and var index && index <= strings.Count ? strings[index - 1].Trim() : "";
            int set = at + length;
            while (set < raw.Length && raw[set] != 0)
            {
                int end = Array.IndexOf(raw, (byte)0, set);
                if (end < 0) end = raw.Length;
                strings.Add(System.Text.Encoding.Latin1.GetString(raw, set, end - set));
                set = end + 1;
            }
            // With no strings, two zero bytes follow the formatted area. Otherwise set rests on
            // the second zero of the terminating pair, e.g. "A\0B\0\0" starting at 40 leaves set
            // at 44, so next is 45.
            int next = strings.Count == 0 ? at + length + 2 : set + 1;
            // Type 1 supplies maker, model and UUID, and its last occurrence wins. Types 2 and 4
            // keep the first nonempty board serial and processor. Type 127 marks the end of the
            // table.
            if (type == 1)
            {
                firmware = firmware with { Manufacturer = Text(4), Model = Text(5) };
                // The 16-byte UUID at offset 8 exists only in structures of at least 24 bytes.
                // All-zero and all-0xFF values are discarded.
                if (length >= 24)
                {
                    byte[] uuid = raw[(at + 8)..(at + 24)];
                    if (uuid.Any(b => b != 0) && uuid.Any(b => b != 0xFF)) firmware = firmware with { Uuid = Convert.ToHexString(uuid) };
                }
            }
            else if (type == 2 && firmware.BoardSerial.Length == 0) firmware = firmware with { BoardSerial = Text(7) };
            else if (type == 4 && firmware.Processor.Length == 0) firmware = firmware with { Processor = Text(16) };
            else if (type == 127) break;
            at = next;
        }
        return firmware;
    }

    private static Firmware LinuxFirmware()
    {
        // Missing files and read or permission errors yield an empty string, so each field fails
        // independently.
        static string Read(string file) { try { return File.Exists(file) ? File.ReadAllText(file).Trim() : ""; } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ""; } }
        // Takes the first line starting with "model name" and the text after its first colon. If
        // no such line exists, the result is empty.
        string cpu = Read("/proc/cpuinfo").Split('\n').FirstOrDefault(l => l.StartsWith("model name", StringComparison.Ordinal))?.Split(':', 2).Last().Trim() ?? "";
        return new(Read("/sys/devices/virtual/dmi/id/sys_vendor"), Read("/sys/devices/virtual/dmi/id/product_name"), cpu, Read("/sys/devices/virtual/dmi/id/product_uuid"), Read("/sys/devices/virtual/dmi/id/board_serial"));
    }

    private static Firmware MacFirmware()
    {
        static string Run(string program, string arguments)
        {
            ProcessStartInfo start = new(program, arguments) { RedirectStandardOutput = true, UseShellExecute = false };
            using Process? process = Process.Start(start);
            if (process is null) return "";
            // Reads all output before waiting, so a full pipe cannot stall the child. The wait is
            // capped at 3000 ms.
            string output = process.StandardOutput.ReadToEnd(); process.WaitForExit(3000); return output.Trim();
        }
        string ioreg = Run("/usr/sbin/ioreg", "-rd1 -c IOPlatformExpertDevice");
        // Captures the quoted value after the quoted name and "=". An absent key gives a failed
        // match, whose group value is empty.
        string Field(string name) => Regex.Match(ioreg, "\"" + name + "\"\\s*=\\s*\"([^\"]*)\"").Groups[1].Value;
        // The board-id value fills the board serial slot, so it is hashed like a serial.
        return new("Apple", Field("product-name"), Run("/usr/sbin/sysctl", "-n machdep.cpu.brand_string"), Field("IOPlatformUUID"), Field("board-id"));
    }

    internal static bool IsPlaceholder(string value)
    {
        // Null counts as empty, and comparisons use the trimmed lowercase form.
        string v = (value ?? "").Trim().ToLowerInvariant();
        if (v.Length == 0) return true;
        if (v is "default" or "unknown" or "to be filled by o.e.m." or "none" or "o.e.m." or "please fill by oem" or "system manufacturer" or "system product name" or "system serial number" or "system version" or "baseboard manufacturer" or "baseboard product name" or "baseboard serial number" or "not specified" or "n/a" or "00000000-0000-0000-0000-000000000000" || v.Contains("benergic")) return true;
        // Values with no letters or digits count as placeholders. So do values whose letters and
        // digits are all one character, e.g. "FFFF-FFFF" reduces to "ffffffff".
        string alnum = new(v.Where(char.IsLetterOrDigit).ToArray()); return alnum.Length == 0 || alnum.Distinct().Count() == 1;
    }

    /// <summary>
    /// Trims and uppercases before hashing, so "abc " and "ABC" give the same digest. Prepends a
    /// fixed prefix and returns 64 lowercase hex digits. Placeholders give an empty string.
    /// </summary>
    internal static string HashOf(string value) => IsPlaceholder(value) ? "" : Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("os-diag-v1|" + value.Trim().ToUpperInvariant())));
}
