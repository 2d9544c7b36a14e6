using CydeLix.Core.Logging;

namespace CydeLix.Engines.Thermal.Sources;

/// <summary>
/// What one NVML device reported in a sample.
/// </summary>
internal sealed record NvmlReading(
    string Name,
    double? Core,
    double? Slowdown,
    double? Shutdown,
    double? Memory,
    double? FanPercent,
    double? PowerWatts,
    ulong? ThrottleReasons);
