namespace CydeLix.Engines.Tuning.Copilot;

/// <summary>
/// One drive as <c>storage.drives</c> returns it (the storage engine's DriveInfoDto, read by
/// camelCase name). Kind is the engine's drive kind as text: "ssd", "hdd", "removable", ...
/// </summary>
public sealed record FactDrive(
    string Id = "",
    string Letter = "",
    string Label = "",
    string FileSystem = "",
    long TotalBytes = 0,
    long FreeBytes = 0,
    long UsedBytes = 0,
    string Kind = "unknown",
    bool IsSystem = false,
    bool IsReady = true,
    int? HealthPercent = null,
    int? TemperatureC = null);

/// <summary>One row of <c>storage.history</c>: a scan and whether its snapshot is still loaded.</summary>
public sealed record FactScanHistory(
    string ScanId = "",
    string[]? Roots = null,
    DateTime StartedUtc = default,
    long TotalBytes = 0,
    long FileCount = 0,
    bool IsLoaded = false);

/// <summary>Bytes per file category in a scan summary ("video", "game", ...).</summary>
public sealed record FactCategoryBytes(string Category = "", long Bytes = 0, long Count = 0);

/// <summary>Bytes per file extension in a scan summary.</summary>
public sealed record FactExtBytes(string Extension = "", long Bytes = 0, long Count = 0);
