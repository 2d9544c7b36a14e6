namespace CydeLix.Engines.Storage;

public sealed record ScanOptions
{
    /// <summary>
    /// Nullable flags let a request leave each setting unspecified instead of false.
    /// </summary>
    public bool? FollowReparsePoints { get; init; }
    public string[]? Excludes { get; init; } // ex: X:\System Volume Information\**
    public bool? IncludeHidden { get; init; }
}

/// <summary>
/// Roots defaults to an empty array, so it is non-null when unset.
/// </summary>
public sealed record ScanRequest
{
    public string[] Roots { get; init; } = Array.Empty<string>(); // drive Ids or paths
    public ScanOptions? Options { get; init; }
}

public sealed record ScanHandle(string ScanId);
