/*
 * Two immutable records that carry data and compute nothing beyond two derived properties.
 * FillForecast holds a fill-rate estimate. InsightsFacts gathers drive, memory, thermal,
 * maintenance and scan state into one snapshot set through init accessors. Its list properties
 * default to empty arrays and optional sections are nullable, so missing data reads as empty or
 * null.
 */
using CydeLix.Core.Ignore;
using CydeLix.Engines.Insights.Reports;

namespace CydeLix.Engines.Insights.Recommendations;

/// <summary>
/// Each field is supplied by the caller; nothing here relates DaysToFull to BytesPerDay or checks
/// Points, SpanDays or RSquared.
/// </summary>
public sealed record FillForecast(
    double BytesPerDay,
    double DaysToFull,
    double SpanDays,
    int Points,
    double RSquared);

public sealed record InsightsFacts
{
    /// <summary>
    /// The default is read when the record is created, so a snapshot built without setting NowUtc
    /// reports its own creation time rather than the time it is read.
    /// </summary>
    public DateTime NowUtc { get; init; } = DateTime.UtcNow;
    public bool IsElevated { get; init; }
    public IReadOnlyList<DriveInfoDto> Drives { get; init; } = Array.Empty<DriveInfoDto>();
    public IReadOnlyList<TrendPoint> Trend { get; init; } = Array.Empty<TrendPoint>();

    public CleanResults? LastAnalysis { get; init; }
    public DateTime? LastAnalysisUtc { get; init; }

    public DuplicateResults? LastDuplicates { get; init; }
    public DateTime? LastDuplicatesUtc { get; init; }
    public IReadOnlyList<string> LastDuplicateRoots { get; init; } = Array.Empty<string>();

    public IReadOnlyList<StartupItem> StartupItems { get; init; } = Array.Empty<StartupItem>();

    public RestorePointStatusDto RestorePoints { get; init; } = new();

    public IReadOnlyList<MonitorSample> MonitorSamples { get; init; } = Array.Empty<MonitorSample>();
    public IReadOnlyList<ShaderCache> ShaderCaches { get; init; } = Array.Empty<ShaderCache>();

    public IReadOnlyList<VolumeInfo> Volumes { get; init; } = Array.Empty<VolumeInfo>();

    public QuarantineSummaryDto Quarantine { get; init; } = new();

    public AutoBeastSummaryDto AutoBeast { get; init; } = new();

    public MemoryStatusDto? Memory { get; init; }
    public IReadOnlyList<MemoryProcessDto> MemoryProcesses { get; init; } =
        Array.Empty<MemoryProcessDto>();

    public PoolSnapshotDto? Pools { get; init; }

    public PageFileConfigDto? PageFile { get; init; }
    public MemoryDiagnosticsDto? MemoryDiagnostics { get; init; }

    public DriverHealthDto? Drivers { get; init; }

    public ThermalSnapshotDto? Thermal { get; init; }
    public IReadOnlyList<ThermalAlertDto> ThermalAlerts { get; init; } =
        Array.Empty<ThermalAlertDto>();

    public IIgnoreList? Ignore { get; init; }

    public DateTime? LastScanUtc { get; init; }
    public DateTime? LastCleanUtc { get; init; }
    public IReadOnlyList<DateTime> MaintenanceRunsUtc { get; init; } = Array.Empty<DateTime>();
    /// <summary>
    /// Null means no earlier junk measurement is available; otherwise it pairs a byte count with
    /// the UTC time it was taken.
    /// </summary>
    public (long Bytes, DateTime AtUtc)? PreviousJunk { get; init; }

    /// <summary>
    /// Falls back in order: a drive flagged IsSystem, then letter "C" in any case, then the first
    /// drive. With drives D and c and none flagged, c is returned; with no drives, null.
    /// </summary>
    public DriveInfoDto? SystemDrive =>
        Drives.FirstOrDefault(d => d.IsSystem)
            ?? Drives.FirstOrDefault(d => d.Letter.Equals("C", StringComparison.OrdinalIgnoreCase))
            ?? Drives.FirstOrDefault();

    /// <summary>
    /// Returns the last element as stored, without sorting, or null when there are no samples.
    /// </summary>
    public MonitorSample? LatestMonitor => MonitorSamples.Count != 0 ? MonitorSamples[^1] : null;
}
