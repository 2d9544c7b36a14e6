using System;
using System.Collections.Generic;

namespace CydeLix.Engines.Storage.Drives;

/// <summary>
/// One physical disk, possibly hosting several drive letters.
/// Temperature and wear are nullable because they may not be reported.
/// </summary>
internal sealed record PhysicalDiskInfo
{
    public string DeviceId { get; init; }

    public string Model { get; init; }

    public int MediaType { get; init; }

    public int BusType { get; init; }

    /// <summary>
    /// -1 is the default when no health status was set.
    /// </summary>
    public int HealthStatus { get; init; } = -1;

    public int? TemperatureC { get; init; }

    public int? WearPercent { get; init; }

    /// <summary>
    /// Empty, never null, when the disk hosts no drive letter.
    /// </summary>
    public IReadOnlyList<char> Letters { get; init; } = Array.Empty<char>();
}
