/*
 * Immutable init-only records, one per route body; nullable members keep omission distinguishable,
 * while string members default to empty rather than null.
 */
namespace CydeLix.Engines.Drivers;

// Typed request bodies for the action routes.
public sealed record DevicesRequest
{
    public bool? IncludeHidden { get; init; }
    public bool? ShowIgnored { get; init; }
}

public sealed record DeletePackagesRequest
{
    public string[]? PublishedNames { get; init; }
    public bool? AcknowledgeNoRestorePoint { get; init; }
}

public sealed record FolderRequest
{
    public string Folder { get; init; } = "";
    public bool? AcknowledgeNoRestorePoint { get; init; }
}

public sealed record TimelineRequest
{
    /// <summary>
    /// No range check happens here, so zero or negative counts pass through unchanged.
    /// </summary>
    public int? Days { get; init; }
}

public sealed record FixFilterRequest
{
    public string ClassGuid { get; init; } = "";
    public FilterKind Kind { get; init; }
    public string Filter { get; init; } = "";
}
