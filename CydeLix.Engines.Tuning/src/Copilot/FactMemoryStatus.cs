/*
 * Holds one immutable snapshot of memory readings: byte counts, percentages, an optional fault
 * rate and health score, plus nested check, forecast and standby-guard results. Every parameter
 * has a default, so callers can build it with only the values they have.
 */
namespace CydeLix.Engines.Tuning.Copilot;

public sealed record FactMemoryStatus(
    DateTime SampledUtc = default,
    bool IsElevated = false,
    long TotalBytes = 0,
    long? InstalledBytes = null,
    long? HardwareReservedBytes = null,
    long AvailableBytes = 0,
    long InUseBytes = 0,
    double LoadPercent = 0,
    long? ModifiedBytes = null,
    long? StandbyBytes = null,
    long? FreeBytes = null,
    long? CompressedBytes = null,
    long? CacheBytes = null,
    long CommitBytes = 0,
    long CommitLimitBytes = 0,
    long CommitPeakBytes = 0,
    long PagedPoolBytes = 0,
    long NonPagedPoolBytes = 0,
    double? HardFaultsPerSec = null,
    double HealthScore = 0,
    FactSystemCheck[]? Checks = null,
    FactCommitForecast? CommitForecast = null,
    FactStandbyGuard? StandbyGuard = null,
    long? StandbyCoreBytes = null,
    long? StandbyNormalBytes = null,
    long? StandbyReserveBytes = null,
    long HandleCount = 0,
    int ProcessCount = 0)
{
    /// <summary>
    /// Commit usage as a percentage of the limit, for example 6 GB committed of a 24 GB limit gives
    /// 25. A limit of zero or less returns 0 instead of dividing by zero.
    /// </summary>
    public double CommitPercent => CommitLimitBytes > 0 ? 100.0 * CommitBytes / CommitLimitBytes : 0;
}
