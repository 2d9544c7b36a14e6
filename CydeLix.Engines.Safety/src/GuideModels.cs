namespace CydeLix.Engines.Safety;

/// <summary>
/// A kind of file surfaced by the guide, with optional size and count totals and a
/// suggested ignore mode.
/// </summary>
public sealed record GuideFileKind
{
    public string Category { get; init; } = "";
    /// <summary>
    /// Null means the total was not measured, which is distinct from zero bytes.
    /// </summary>
    public long? Bytes { get; init; }
    public long? Files { get; init; }
    /// <summary>
    /// Null means the guide offers no suggested ignore mode for this kind.
    /// </summary>
    public CydeLix.Core.Ignore.IgnoreMode? SuggestedMode { get; init; }
    public string Reason { get; init; } = "";
}

/// <summary>
/// Everything the guide detected in one scan: apps, folders and file kinds.
/// </summary>
public sealed record GuideDetection(
    IReadOnlyList<GuideApp> Apps,
    IReadOnlyList<GuideFolder> Folders,
    IReadOnlyList<GuideFileKind> FileKinds,
    string? ScanId = null);

/// <summary>
/// What kind of program a guide row is. The order is the order the guide lists the groups in.
/// </summary>
public enum GuideAppCategory
{
    Security,
    Game,
    Virtualization,
    Productivity,
    Creative,
    Developer,
    Cloud,
    Browser,
    Communication,
    Media,
    Utility,
    Other,
}

/// <summary>Which discovery source found a guide folder.</summary>
public enum GuideFolderKind
{
    Documents,
    Pictures,
    Videos,
    Music,
    Desktop,
    Downloads,
    Games,
    Vms,
    Projects,
    Onedrive,
    Other,
}
