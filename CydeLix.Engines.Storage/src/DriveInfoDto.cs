/*
 * Immutable record describing one drive's identity, capacity, kind and hardware details, filled
 * through init-only properties or left at their empty or zero defaults.
 */
using System.Diagnostics.CodeAnalysis;

namespace CydeLix.Engines.Storage;

public sealed record DriveInfoDto
{
    /// <summary>
    /// SetsRequiredMembers lets callers write new DriveInfoDto() without setting Id and Letter;
    /// Letter then stays empty.
    /// </summary>
    [SetsRequiredMembers]
    public DriveInfoDto() { }
    public required string Id { get; init; }          // stable device id
    public required string Letter { get; init; } = ""; // "C" (no colon), "" for non-mounted
    public string Label { get; init; } = "";
    public string FileSystem { get; init; } = "";
    public long TotalBytes { get; init; }
    public long FreeBytes { get; init; }
    /// <summary>
    /// UsedBytes is stored as given, not computed from TotalBytes and FreeBytes.
    /// </summary>
    public long UsedBytes { get; init; }
    public DriveKind Kind { get; init; } = DriveKind.Unknown;
    public bool IsSystem { get; init; }
    public bool IsReady { get; init; }
    public string Bus { get; init; } = "";            // "SATA","NVMe","USB",...
    public string Model { get; init; } = "";
    public int? HealthPercent { get; init; }
    public int? TemperatureC { get; init; }
}
