namespace CydeLix.Engines.Insights;

/// <summary>
/// Read-side mirror of Storage's drive record (<c>storage.drives</c>), also filled by the local
/// probe. Kind travels as its camel-cased name ("ssd", "hdd", "removable", "network", ...).
/// </summary>
public sealed record DriveInfoDto
{
    /// <summary>"C:" for a mounted drive.</summary>
    public string Id { get; init; } = "";
    /// <summary>"C" (no colon).</summary>
    public string Letter { get; init; } = "";
    public string Label { get; init; } = "";
    public long TotalBytes { get; init; }
    public long FreeBytes { get; init; }
    public long UsedBytes { get; init; }
    public string Kind { get; init; } = "unknown";
    public bool IsSystem { get; init; }
    public bool IsReady { get; init; }
}
