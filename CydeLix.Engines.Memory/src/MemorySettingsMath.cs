/*
 * Pure arithmetic for the memory settings and the registry undo log: merging a settings patch with
 * the current values and clamping the result, the standby purge test, and a text format for
 * previous registry values.
 */
using CydeLix.Core.Safety;

namespace CydeLix.Engines.Memory;

internal static class SettingsMath
{
    /// <summary>
    /// Ranges: standby threshold 256 to 65536 MB, free threshold 64 to 16384 MB, interval 2 to 60
    /// seconds.
    /// </summary>
    public static StandbyGuardSettings Clamp(StandbyGuardSettings s) => s with
    {
        StandbyAboveMb = Math.Clamp(s.StandbyAboveMb, 256, 65536),
        FreeBelowMb = Math.Clamp(s.FreeBelowMb, 64, 16384),
        IntervalSec = Math.Clamp(s.IntervalSec, 2, 60),
    };

    public static MemorySettings Apply(MemorySettings current, MemorySettingsPatch? patch)
    {
        // Each patch field that is null keeps its current value. With a null patch this only
        // clamps, which is how settings loaded from disk get validated.
        var guard = current.StandbyGuard with
        {
            Enabled = patch?.StandbyGuard?.Enabled ?? current.StandbyGuard.Enabled,
            StandbyAboveMb = patch?.StandbyGuard?.StandbyAboveMb ?? current.StandbyGuard.StandbyAboveMb,
            FreeBelowMb = patch?.StandbyGuard?.FreeBelowMb ?? current.StandbyGuard.FreeBelowMb,
            IntervalSec = patch?.StandbyGuard?.IntervalSec ?? current.StandbyGuard.IntervalSec,
        };
        // The merged guard is clamped before it is returned, so no patch can store an out-of-range
        // value; for example, IntervalSec 120 becomes 60.
        return new MemorySettings { StandbyGuard = Clamp(guard) };
    }

    /// <summary>Purge only when standby is big and free is genuinely low. Either condition alone is normal operation.</summary>
    public static bool ShouldPurge(long standbyBytes, long freeBytes, StandbyGuardSettings s) =>
        standbyBytes > s.StandbyAboveMb * 1024L * 1024L && freeBytes < s.FreeBelowMb * 1024L * 1024L;
}

internal static class RegistryUndo
{
    public const string MemoryManagement = "MemoryManagement";
    public const string CrashControl = "CrashControl";
    public const string Action = "registry.restore";

    /// <summary>
    /// Joins the alias and the value name with '|'. SplitTarget splits at the first '|', so a value
    /// name may contain '|' but an alias may not.
    /// </summary>
    public static string Target(string keyAlias, string valueName) => $"{keyAlias}|{valueName}";

    public static (string Key, string ValueName)? SplitTarget(string target)
    {
        var i = target.IndexOf('|');
        // A target with no '|', or with '|' at the start (an empty alias), gives null.
        return i > 0 ? (target[..i], target[(i + 1)..]) : null;
    }

    /// <summary>Encodes a previous value, or null when the value did not exist before this change.</summary>
    public static string? EncodeDword(int? v) => v is null ? null : "dword:" + v.Value;
    /// <summary>
    /// Multi-string values are stored as a JSON array after the "multi:" prefix.
    /// </summary>
    public static string? EncodeMulti(string[]? v) => v is null ? null : "multi:" + System.Text.Json.JsonSerializer.Serialize(v);

    public static (string Kind, object Value)? Decode(string? previous)
    {
        // A null previous value decodes to null, the same result as an unrecognised one.
        if (previous is null) return null;
        // A "dword:" value that does not parse as an int falls through and, lacking the "multi:"
        // prefix, ends as null.
        if (previous.StartsWith("dword:", StringComparison.Ordinal) && int.TryParse(previous.AsSpan(6), out var n)) return ("dword", n);
        if (previous.StartsWith("multi:", StringComparison.Ordinal))
        {
            // Malformed JSON yields null instead of throwing, and a JSON null array decodes as an
            // empty array.
            try { return ("multi", System.Text.Json.JsonSerializer.Deserialize<string[]>(previous[6..]) ?? []); }
            catch { return null; }
        }
        return null;
    }
}
