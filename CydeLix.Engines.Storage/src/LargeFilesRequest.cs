using CydeLix.Core.Files;

namespace CydeLix.Engines.Storage;

/// <summary>Request for <c>GetLargeFilesAsync</c>.</summary>
public sealed record LargeFilesRequest
{
    /// <summary>ScanId returned by <c>ScanAsync</c>.</summary>
    public string ScanId { get; init; } = "";

    /// <summary>Bytes. Files smaller than this are excluded.</summary>
    public long? MinBytes { get; init; }

    /// <summary>Max results to return.</summary>
    public int? Limit { get; init; }

    /// <summary>Restrict to a single category (FileCategory). Null = all.</summary>
    public FileCategory? Category { get; init; }
}
