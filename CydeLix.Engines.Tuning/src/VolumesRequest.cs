namespace CydeLix.Engines.Tuning;

/// <summary>Volume list request.</summary>
public sealed record VolumesRequest
{
    /// <summary>Run full analysis or inventory only.</summary>
    public bool Analyze { get; init; }
}
