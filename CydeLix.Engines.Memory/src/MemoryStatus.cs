/*
 * An immutable snapshot of memory and system counters. Its init-only properties fix each value
 * once the sample is built. Nullable properties can be left unset, which stays distinct from a
 * measured zero.
 */
using CydeLix.Core;

namespace CydeLix.Engines.Memory;

public sealed record MemoryStatus
{
    public DateTime SampledUtc { get; init; }
    public bool IsElevated { get; init; }
    public long TotalBytes { get; init; }
    public long? InstalledBytes { get; init; }
    public long? HardwareReservedBytes { get; init; }
    public long AvailableBytes { get; init; }
    public long InUseBytes { get; init; }
    public double LoadPercent { get; init; }

    /// <summary>
    /// These breakdown figures are all nullable, so a sample can carry only the ones that were
    /// supplied.
    /// </summary>
    public long? ModifiedBytes { get; init; }
    public long? StandbyBytes { get; init; }
    public long? StandbyCoreBytes { get; init; }
    public long? StandbyNormalBytes { get; init; }
    public long? StandbyReserveBytes { get; init; }
    public long? FreeBytes { get; init; }
    public long? CompressedBytes { get; init; }
    public long? CacheBytes { get; init; }

    public long CommitBytes { get; init; }
    public long CommitLimitBytes { get; init; }
    public long CommitPeakBytes { get; init; }
    public long PagedPoolBytes { get; init; }
    public long NonPagedPoolBytes { get; init; }
    public double? PageFaultsPerSec { get; init; }
    public double? HardFaultsPerSec { get; init; }
    public double? PagesOutputPerSec { get; init; }

    public int HandleCount { get; init; }
    public int ProcessCount { get; init; }
    public int ThreadCount { get; init; }
    public int HealthScore { get; init; }
    /// <summary>
    /// This defaults to an empty array, so Checks can be enumerated without a null test when no
    /// checks were set.
    /// </summary>
    public IReadOnlyList<SystemCheck> Checks { get; init; } = Array.Empty<SystemCheck>();
    /// <summary>
    /// This starts as StandbyGuardStatus(false, 0, null), so a sample built without it still
    /// carries a value.
    /// </summary>
    public StandbyGuardStatus StandbyGuard { get; init; } = new(false, 0, null);
    /// <summary>
    /// This stays null when no forecast is attached.
    /// </summary>
    public CommitForecast? CommitForecast { get; init; }
}
