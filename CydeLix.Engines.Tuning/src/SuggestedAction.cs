namespace CydeLix.Engines.Tuning;

/// <summary>Suggested action.</summary>
public sealed record SuggestedAction
{
    /// <summary>Unique action key.</summary>
    public required string Id { get; init; }

    /// <summary>Display text for the button.</summary>
    public required string Label { get; init; }

    /// <summary>RPC method name.</summary>
    public required string RpcMethod { get; init; }

    /// <summary>RPC arguments object or null.</summary>
    public object? Params { get; init; }

    /// <summary>Risk level.</summary>
    public RiskTier Risk { get; init; }

    /// <summary>Requires elevation? null when unknown.</summary>
    public bool? RequiresElevation { get; init; }
}
