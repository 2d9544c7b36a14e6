/*
 * Immutable records carry one monitor snapshot: a millisecond timestamp, optional CPU and memory
 * readings, per-device GPU, disk and temperature lists, and a health score.
 */
namespace CydeLix.Engines.Insights;

public sealed record MonitorSnapshotDto
{
    public long TimestampMs { get; init; }
    /// <summary>
    /// Either reading may be null, so consumers must check before use.
    /// </summary>
    public MonitorCpu? Cpu { get; init; }
    public MonitorMemory? Memory { get; init; }
    /// <summary>
    /// Unset lists default to a shared empty array, so enumeration needs no null check.
    /// </summary>
    public IReadOnlyList<MonitorGpu> Gpus { get; init; } = Array.Empty<MonitorGpu>();
    public IReadOnlyList<MonitorDisk> Disks { get; init; } = Array.Empty<MonitorDisk>();
    public IReadOnlyList<MonitorTemp> Temps { get; init; } = Array.Empty<MonitorTemp>();
    public double HealthScore { get; init; } = 100;
}

// Read-side mirrors of the monitor engine's per-device readings: only the members Insights reads.

public sealed record MonitorCpu
{
    /// <summary>
    /// Nullable so an absent count stays distinct from zero.
    /// </summary>
    public int? Processes { get; init; }
}

public sealed record MonitorMemory
{
    public long TotalBytes { get; init; }
    public long UsedBytes { get; init; }
}

public sealed record MonitorGpu
{
    /// <summary>Null when the adapter reports no temperature.</summary>
    public double? TemperatureC { get; init; }
}

public sealed record MonitorDisk
{
    /// <summary>0–100.</summary>
    public double ActivePercent { get; init; }
}

public sealed record MonitorTemp
{
    public double Celsius { get; init; }
}
