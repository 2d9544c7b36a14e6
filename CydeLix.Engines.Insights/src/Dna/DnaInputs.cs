using System;
using System.Collections.Generic;

namespace CydeLix.Engines.Insights.Dna;

/// <summary>
/// The snapshot of PC state that <see cref="DnaCalculator"/> scores. Every field is nullable /
/// defaulted so it can be filled with only the subset that is known; a null field means "unknown".
/// </summary>
public sealed record DnaInputs
{
    /// <summary>Mean health of all monitored processes, 0..100 (null = unmonitored).</summary>
    public double? MonitorHealth { get; init; }

    /// <summary>Bytes used on the primary (system) drive.</summary>
    public long UsedBytes { get; init; }

    /// <summary>Total bytes on the primary (system) drive.</summary>
    public long TotalBytes { get; init; }

    /// <summary>Worst used-fraction across all physical drive volumes, 0..1 (null = unavailable).</summary>
    public double? MaxUsedFraction { get; init; }

    /// <summary>Redundant bytes reclaimable by the Cleaner (null = unknown).</summary>
    public long? JunkBytes { get; init; }

    /// <summary>Bytes wasted by duplicate files, from the Duplicates engine (null = unknown).</summary>
    public long? DuplicateWastedBytes { get; init; }

    /// <summary>Days since the last completed cleanup (null = never cleaned).</summary>
    public double? DaysSinceLastClean { get; init; }

    /// <summary>Bytes currently sitting in quarantine (null = unknown).</summary>
    public long? QuarantineBytes { get; init; }

    /// <summary>Startup entries flagged as high-impact (null = not measured yet).</summary>
    public int? StartupHighImpactCount { get; init; }

    /// <summary>Total enabled startup entries (null = not measured yet).</summary>
    public int? StartupTotalCount { get; init; }

    /// <summary>Peak used fraction of physical memory reached, 0..1 (null = not measured).</summary>
    public double? MemoryUsedFraction { get; init; }

    /// <summary>Peak disk active-time fraction, 0..1 (null = not measured).</summary>
    public double? DiskActiveFraction { get; init; }

    /// <summary>Hottest sensor reading the hardware monitor saw, in °C (null = not measured).</summary>
    public double? MaxTempC { get; init; }

    /// <summary>Growth rate of redundant bytes, bytes/day (null = no trend).</summary>
    public double? JunkGrowthBytesPerDay { get; init; }

    /// <summary>
    /// UTC timestamps of the maintenance (cleanup/optimize) runs that were recorded.
    /// </summary>
    public IReadOnlyList<DateTime> MaintenanceRunsUtc { get; init; } = Array.Empty<DateTime>();

    /// <summary>
    /// The instant to score "now" against — must be UTC, because <see cref="MaintenanceRunsUtc"/>
    /// holds UTC instants. Defaults to <c>DateTime.UtcNow</c>.
    /// </summary>
    public DateTime NowUtc { get; init; } = DateTime.UtcNow;
}
