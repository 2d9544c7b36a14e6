/*
 * Immutable data records that carry memory-related insight results: kernel pool totals and per-tag
 * entries, page file configuration and usage, crash dump settings, system events, memory test
 * results and error counts. Every property is init-only, so values are fixed once an object
 * initializer runs. List properties start as empty arrays and most strings start as empty text, so
 * readers of a record built without them get no null there.
 */
using System;
using System.Collections.Generic;

namespace CydeLix.Engines.Insights;

// ---- Pool usage ----

public sealed record PoolSnapshotDto
{
    public bool Available { get; init; }
    public string? Reason { get; init; }
    public long PagedTotalBytes { get; init; }
    public long NonPagedTotalBytes { get; init; }
    /// <summary>
    /// Defaults to an empty array, so a snapshot built without tags still yields a zero-length
    /// list.
    /// </summary>
    public IReadOnlyList<PoolTagDto> Tags { get; init; } = Array.Empty<PoolTagDto>();
}

// ---- Page file ----

public sealed record PageFileUsageDto
{
    public string Path { get; init; } = "";
    public string Drive { get; init; } = "";
    public long AllocatedBytes { get; init; }
    public long CurrentUsageBytes { get; init; }
    public long PeakUsageBytes { get; init; }
}

public sealed record CrashDumpDto
{
    public string Type { get; init; } = "";
    public string? Warning { get; init; }
}

public sealed record PageFileConfigDto
{
    public bool AutomaticManaged { get; init; }
    public IReadOnlyList<PageFileUsageDto> PageFiles { get; init; } = Array.Empty<PageFileUsageDto>();
    public bool PendingReboot { get; init; }
    /// <summary>
    /// Stays null when no crash dump setting is supplied.
    /// </summary>
    public CrashDumpDto? CrashDump { get; init; }
}

// ---- System events ----

public sealed record SystemEventDto
{
    public DateTime Utc { get; init; }
    public string Provider { get; init; } = "";
    public int Id { get; init; }
    /// <summary>
    /// Takes "info" unless the producer sets another level.
    /// </summary>
    public string Level { get; init; } = "info";
    public string Summary { get; init; } = "";
}

// ---- Memory diagnostics ----

public sealed record MemoryTestDto
{
    public DateTime Utc { get; init; }
    public bool Passed { get; init; }
    public string Summary { get; init; } = "";
}

public sealed record MemoryDiagnosticsDto
{
    /// <summary>
    /// Stays null when no memory test result is supplied.
    /// </summary>
    public MemoryTestDto? LastMemoryTest { get; init; }
    public int WheaMemoryErrors { get; init; }
    public IReadOnlyList<SystemEventDto> LowMemoryEvents { get; init; } = Array.Empty<SystemEventDto>();
    public IReadOnlyList<BugCheckDto> BugChecks { get; init; } = Array.Empty<BugCheckDto>();
}
