namespace CydeLix.Engines.Storage;

/// <summary>Request for <c>SearchAsync</c> - path-substring match on cached file nodes.</summary>
public sealed record SearchRequest
{
    /// <summary>ScanId returned by <c>ScanAsync</c>.</summary>
    public string ScanId { get; init; } = "";

    /// <summary>Substring searched across every file path in the cache.</summary>
    public string Query { get; init; } = "";

    /// <summary>Max matches returned.</summary>
    public int? Limit { get; init; }
}
