namespace CydeLix.Engines.Storage;

/// <summary>
/// Lightweight index row for a scan - enough to drive a "recent scans" UI without
/// deserialising the full snapshot.
/// </summary>
public sealed record ScanHistoryEntry
{
    /// <summary>Scan id.</summary>
    public required string ScanId { get; init; }

    /// <summary>Roots that were walked, as provided by the caller.</summary>
    public required IReadOnlyList<string> Roots { get; init; }

    /// <summary>Start timestamp (UTC).</summary>
    public DateTime StartedUtc { get; init; }

    /// <summary>Aggregate bytes captured.</summary>
    public long TotalBytes { get; init; }

    /// <summary>Number of file nodes observed.</summary>
    public long FileCount { get; init; }

    /// <summary>True when the full snapshot is available via <c>GetNodeAsync</c>.</summary>
    public bool IsLoaded { get; init; }
}
