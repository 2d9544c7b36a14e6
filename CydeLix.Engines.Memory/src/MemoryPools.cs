/*
 * Static helpers behind the memory views, in three groups: pool tag conversion and lookup, a
 * plausibility check for pool totals, and hints about installed memory modules. PoolTags converts
 * between the numeric tag and its four-character text and maps known tags to a description and a
 * driver. PoolMath judges whether a tag table's total is close enough to a reference total to be
 * believed. MemoryHints derives a channel guess and advisory notes from module data.
 */
namespace CydeLix.Engines.Memory;

internal static class PoolTags
{
    /// <summary>The tags Windows books its kernel data under. Each one names who owns the memory.</summary>
    private static readonly Dictionary<string, (string Name, string Driver)> Known = new(StringComparer.Ordinal)
    {
        ["Ntfx"] = ("NTFS general allocations", "ntfs.sys"),
        ["NtFs"] = ("NTFS structures", "ntfs.sys"),
        ["Ntff"] = ("NTFS file control blocks", "ntfs.sys"),
        ["File"] = ("File objects", "ntoskrnl.exe"),
        ["Proc"] = ("Process objects", "ntoskrnl.exe"),
        ["Thre"] = ("Thread objects", "ntoskrnl.exe"),
        ["Toke"] = ("Token objects", "ntoskrnl.exe"),
        ["Key "] = ("Registry key objects", "ntoskrnl.exe"),
        ["Sect"] = ("Section objects", "ntoskrnl.exe"),
        ["Muta"] = ("Mutant objects", "ntoskrnl.exe"),
        ["Even"] = ("Event objects", "ntoskrnl.exe"),
        ["Sema"] = ("Semaphore objects", "ntoskrnl.exe"),
        ["Dire"] = ("Directory objects", "ntoskrnl.exe"),
        ["Devi"] = ("Device objects", "ntoskrnl.exe"),
        ["Driv"] = ("Driver objects", "ntoskrnl.exe"),
        ["Irp "] = ("I/O request packets", "ntoskrnl.exe"),
        ["Mdl "] = ("Memory descriptor lists", "ntoskrnl.exe"),
        ["Vad "] = ("Virtual address descriptors", "ntoskrnl.exe"),
        ["Cont"] = ("Contiguous physical memory", "ntoskrnl.exe"),
        ["MmSt"] = ("Section object prototype PTEs", "ntoskrnl.exe"),
        ["MmCa"] = ("Mapped file control areas", "ntoskrnl.exe"),
        ["CcSc"] = ("Cache manager shared cache maps", "ntoskrnl.exe"),
        ["ObNm"] = ("Object names", "ntoskrnl.exe"),
        ["Obtb"] = ("Object tables", "ntoskrnl.exe"),
        ["ALPC"] = ("ALPC ports and messages", "ntoskrnl.exe"),
        ["EtwB"] = ("Event tracing buffers", "ntoskrnl.exe"),
        ["Pool"] = ("Pool tracking tables", "ntoskrnl.exe"),
        ["TcpE"] = ("TCP endpoints", "tcpip.sys"),
        ["UdpA"] = ("UDP endpoints", "tcpip.sys"),
        ["Afd "] = ("Winsock endpoints", "afd.sys"),
        ["Ndis"] = ("Network driver interface allocations", "ndis.sys"),
        ["FMfn"] = ("Filter manager file names", "fltmgr.sys"),
        ["FMsl"] = ("Filter manager stream lists", "fltmgr.sys"),
        ["Fobx"] = ("File object extensions", "ntoskrnl.exe"),
        ["Gh05"] = ("Win32k GDI handle tables", "win32kbase.sys"),
        ["Usqu"] = ("Win32k input queues", "win32kbase.sys"),
        ["Ipas"] = ("IP address and routing data", "tcpip.sys"),
        ["NpFr"] = ("Named pipe frames", "npfs.sys"),
    };

    /// <summary>The tag as written in the table: four bytes, low byte first in the ULONG.</summary>
    public static string Text(uint tag)
    {
        // Each pass takes byte i by shifting right 8*i, so the lowest byte becomes the first
        // character. Example: 0x656C6946 gives 0x46, 0x69, 0x6C, 0x65, which is "File".
        var chars = new System.Text.StringBuilder(4);
        for (var i = 0; i < 4; i++)
        {
            var b = (byte)(tag >> (8 * i));
            // Bytes outside the printable ASCII range become '.', so the result is always exactly
            // four characters.
            chars.Append(b is >= 32 and < 127 ? (char)b : '.');
        }
        return chars.ToString();
    }

    /// <summary>A tag as searched: one to four printable characters, padded with spaces.</summary>
    public static byte[]? Bytes(string tag)
    {
        // Rejects null, empty, longer than four characters, or any character outside space to
        // tilde; a null return means the tag cannot be searched.
        if (tag is null || tag.Length is < 1 or > 4 || tag.Any(c => c is < ' ' or > '~')) return null;
        // Short tags get trailing spaces, so "Irp" is searched as "Irp ", the same form Known
        // uses.
        return System.Text.Encoding.ASCII.GetBytes(tag.PadRight(4));
    }

    public static (string? Name, string? Driver) Lookup(string tag)
    {
        // The dictionary compares ordinally and case-sensitively, so "NtFs" and "Ntfx" stay
        // distinct. An unknown tag gives two nulls.
        return Known.TryGetValue(tag, out var hit) ? (hit.Name, hit.Driver) : (null, null);
    }

    public static int KnownCount => Known.Count;
}

/// <summary>Pure rules for the pool tables, kept pure so they can be checked without a driver handle.</summary>
internal static class PoolMath
{
    /// <summary>
    /// A tag's own table must account for a plausible fraction of the pool Windows reports.
    /// This is relative rather than a fixed floor: the tag total must lie between an eighth
    /// and eight times the reference total.
    /// </summary>
    public static bool Plausible(long tagTotalBytes, long referenceTotalBytes)
    {
        // A zero or negative tag total is never plausible.
        if (tagTotalBytes <= 0) return false;
        // With no usable reference total, any positive tag total is accepted.
        if (referenceTotalBytes <= 0) return true;
        // Example: with a reference of 800 MB the accepted range is 100 MB to 6400 MB. Integer
        // division rounds the lower bound down, so a reference under 8 bytes gives a lower bound
        // of 0.
        return tagTotalBytes >= referenceTotalBytes / RatioLimit && tagTotalBytes <= referenceTotalBytes * RatioLimit;
    }

    private const int RatioLimit = 8;
}

internal static class MemoryHints
{
    public static string? Channel(IReadOnlyList<MemoryModuleInfo> modules)
    {
        // No modules gives no guess, and any module whose type starts with LPDDR suppresses the
        // guess as well.
        if (modules.Count == 0) return null;
        if (modules.Any(m => m.Type?.StartsWith("LPDDR", StringComparison.OrdinalIgnoreCase) == true)) return null;
        // The guess comes from the module count alone: 1 single, 2 dual, 3 mixed, 4 or more dual
        // or better.
        return modules.Count switch
        {
            1 => "Single channel (likely)",
            2 => "Dual channel (likely)",
            3 => "Mixed channel layout (likely)",
            _ => "Dual channel or better (likely)",
        };
    }

    /// <summary>Hints about how the installed modules are configured.</summary>
    public static List<string> Notes(IReadOnlyList<MemoryModuleInfo> modules)
    {
        var notes = new List<string>();

        // Only modules reporting both speeds above zero are compared. The note quotes the first
        // slow module only, e.g. configured 4800 against rated 6000.
        var slow = modules.Where(m => m.ConfiguredSpeedMTs is > 0 && m.RatedSpeedMTs is > 0 && m.ConfiguredSpeedMTs < m.RatedSpeedMTs).ToList();
        if (slow.Count > 0)
        {
            notes.Add($"Running at {slow[0].ConfiguredSpeedMTs} MT/s; the modules are rated {slow[0].RatedSpeedMTs} MT/s. XMP/EXPO is probably off.");
        }

        // A null Type counts as empty, so a lone module of unknown type still gets this note; an
        // LPDDR type suppresses it.
        if (modules.Count == 1 && !(modules[0].Type ?? "").StartsWith("LPDDR", StringComparison.OrdinalIgnoreCase))
        {
            notes.Add("Only one memory module is installed, so memory probably runs in single channel mode. A second matching module usually improves performance.");
        }

        // Part numbers are trimmed and compared case-insensitively, and blank ones are ignored, so
        // one blank and one filled part number produce no note.
        if (modules.Select(m => m.PartNumber?.Trim()).Where(p => !string.IsNullOrEmpty(p)).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1)
        {
            notes.Add("The modules have different part numbers. Mixed modules run at the speed of the slowest one.");
        }

        return notes;
    }
}
