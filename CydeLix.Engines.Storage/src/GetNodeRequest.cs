namespace CydeLix.Engines.Storage;

/// <summary>Request for <c>GetNodeAsync</c> - returns the subtree under a path.</summary>
public sealed record GetNodeRequest
{
    /// <summary>ScanId returned by <c>ScanAsync</c>.</summary>
    public string ScanId { get; init; } = "";

    /// <summary>Path under the scan roots; must match a previously-scanned directory.</summary>
    public string Path { get; init; } = "";

    /// <summary>
    /// How many levels of children to inline into the returned node. 1 = just this
    /// directory's immediate children.
    /// </summary>
    public int? Depth { get; init; }

    /// <summary>
    /// Cap on the number of children returned per directory, with the remainder rolled
    /// into the synthetic "(other)" node.
    /// </summary>
    public int? MaxChildren { get; init; }
}
