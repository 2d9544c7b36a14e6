namespace CydeLix.Engines.AutoBeast.Scanning;

/// <summary>The run's private in-memory mirror: the analysis a handle was produced by.</summary>
internal sealed record CleanerHandleMirror
{
    /// <summary>The identity of the analysis that produced the result.</summary>
    public required string AnalysisId { get; init; }
}
