/*
 * Immutable records that carry per-process memory readings, page file details and settings, crash
 * dump settings and a page file size recommendation; they hold values only and compare by value.
 */
namespace CydeLix.Engines.Memory;

/// <summary>
/// Nullable members can stay null, which is distinct from a reading of zero; the non-nullable
/// counters and flags default to zero or false when an initializer omits them.
/// </summary>
public sealed record MemoryProcess
{
    public int Pid { get; init; }
    public string Name { get; init; } = "";
    public DateTime? StartedUtc { get; init; }
    public long PrivateBytes { get; init; }
    public long WorkingSetBytes { get; init; }
    public long? PrivateWorkingSetBytes { get; init; }
    public long? PeakWorkingSetBytes { get; init; }
    public int HandleCount { get; init; }
    public double? GrowthBytesPerMin { get; init; }
    public int Samples { get; init; }
    public long WatchedMs { get; init; }
    public bool LeakSuspect { get; init; }
    public bool IsProtected { get; init; }
    public int? MemoryPriority { get; init; }
    public double? HandleGrowthPerMin { get; init; }
    public bool HandleLeakSuspect { get; init; }
}

public sealed record PageFileInfo(
    string Path,
    string Drive,
    long AllocatedBytes,
    long CurrentUsageBytes,
    long PeakUsageBytes);

public sealed record PageFileEntry
{
    public string Drive { get; init; } = "";
    public PageFileMode Mode { get; init; } = PageFileMode.None;
    /// <summary>
    /// Both sizes are nullable, so an entry can carry a drive and mode without any sizes.
    /// </summary>
    public int? InitialMb { get; init; }
    public int? MaximumMb { get; init; }
}

/// <summary>
/// Warning is the only optional parameter and defaults to null, so callers may leave it out.
/// </summary>
public sealed record CrashDumpConfig(
    CrashDumpType Type,
    string DumpFile,
    string MinidumpDir,
    bool Overwrite,
    bool AutoReboot,
    string? Warning = null);

public sealed record PageFileRecommendation(int InitialMb, int MaximumMb, string Reason);
