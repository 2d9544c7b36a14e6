namespace CydeLix.Engines.Insights.Profiles;

/// <summary>
/// A MinBytes of 65,536 bytes equals 64 KiB.
/// </summary>
public sealed record DuplicatesStepParams
{
    public IReadOnlyList<string>? Roots { get; init; }

    /// <summary>
    /// Defaults to the string "newest" and is matched by name, not by an enum.
    /// </summary>
    public string Keep { get; init; } = "newest";

    public bool Quarantine { get; init; } = true;

    /// <summary>Skip files smaller than this (default 64 KiB).</summary>
    public long MinBytes { get; init; } = 65_536;
}
