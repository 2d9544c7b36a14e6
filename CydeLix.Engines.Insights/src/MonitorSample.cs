namespace CydeLix.Engines.Insights;

/// <summary>One telemetry reading, stored so a dashboard chart has real history to plot.</summary>
public sealed record MonitorSample(
    DateTime Utc,
    double HealthScore,      // 0-100
    double? MaxTempC,        // CPU / GPU, or null when sensors are hidden from Windows
    double? MemoryUsedFraction,
    double? DiskActiveFraction,
    int? Processes);
