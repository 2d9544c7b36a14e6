namespace CydeLix.Engines.Storage;

/// <summary>Request for <c>GetOldFilesAsync</c>.</summary>
public sealed record OldFilesRequest
{
    /// <summary>ScanId returned by <c>ScanAsync</c>.</summary>
    public string ScanId { get; init; } = "";

    /// <summary>Files with LastModifiedUtc older than this many days are returned.</summary>
    public int OlderThanDays { get; init; }

    /// <summary>Max results.</summary>
    public int? Limit { get; init; }

    /// <summary>Min size in bytes.</summary>
    public long? MinBytes { get; init; }

    /// <summary>When true, compare against LastAccessUtc instead of LastModifiedUtc ("not accessed" vs "not modified").</summary>
    public bool? UseAccessTime { get; init; }
}
