namespace CydeLix.Engines.Insights;

/// <summary>
/// Sizes are in gigabytes as doubles, so they are not exact byte counts.
/// </summary>
public sealed record DriveInfoDto(string Root, string PhysicalModel, double FreeGB, double TotalGB);
