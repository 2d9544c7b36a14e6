using Microsoft.Win32;

namespace CydeLix.Engines.Memory;

// Every value this engine touches belongs to exactly one of these two keys.
internal static class MemoryRegistry {
    public const string MemoryManagementKey = @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management";
    public const string CrashControlKey = @"SYSTEM\CurrentControlSet\Control\CrashControl";

    // Resolves a setting's alias to its registry key. Anything but the crash control alias is Memory Management.
    public static string KeyPath(string alias) => alias == "CrashControl" ? CrashControlKey : MemoryManagementKey;

    // Opens the key that holds the value. Read-only unless asked otherwise; null when the key does not exist.
    private static RegistryKey? Open(string alias, bool writable) {
        // The 64-bit view is forced so a 32-bit process is not redirected to the WOW64 view.
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        return hklm.OpenSubKey(KeyPath(alias), writable);
    }

    public static string[]? ReadMulti(string alias, string name) {
        using var k = Open(alias, false);
        var v = k?.GetValue(name);
        // A plain non-empty string counts as one entry; an empty string, a missing value or
        // another type gives null.
        return v switch { string[] a => a, string s when s.Length > 0 => new[] { s }, _ => null };
    }

    public static int? ReadDword(string alias, string name) {
        using var k = Open(alias, false);
        // Values that cannot convert to Int32, such as an out-of-range QWORD, read as null rather
        // than throwing.
        try { var v = k?.GetValue(name); return v is null ? null : Convert.ToInt32(v); } catch { return null; }
    }

    public static string? ReadString(string alias, string name) {
        using var k = Open(alias, false);
        return k?.GetValue(name) as string;
    }

    public static void WriteMulti(string alias, string name, string[] value) {
        // Writes throw when the key is missing or cannot be opened; reads return null instead.
        using var k = Open(alias, true) ?? throw new InvalidOperationException("The registry key could not be opened for writing.");
        k.SetValue(name, value, RegistryValueKind.MultiString);
    }

    public static void WriteDword(string alias, string name, int value) {
        using var k = Open(alias, true) ?? throw new InvalidOperationException("The registry key could not be opened for writing.");
        k.SetValue(name, value, RegistryValueKind.DWord);
    }

    public static void Delete(string alias, string name) {
        using var k = Open(alias, true);
        // A missing key or value is ignored, so Delete can be repeated.
        k?.DeleteValue(name, false);
    }
}
