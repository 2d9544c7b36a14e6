namespace CydeLix.Engines.Cleaner.Rules;

/// <summary>
/// One target location defined by a rule.
/// </summary>
public sealed record CleanLocation(
    string Template,
    bool Recurse = true,
    bool PruneEmptyDirs = false,
    double? MinAgeDays = null);

/// <summary>Filters applied while walking a location.</summary>
public sealed record RuleFilters
{
    /// <summary>
    /// Zero means no age limit; a location's own MinAgeDays can set a separate age per location.
    /// </summary>
    public double MinAgeDays { get; init; } = 0.0;
    public string[] Extensions { get; init; } = Array.Empty<string>();
    public string[] IncludePatterns { get; init; } = Array.Empty<string>();
    public string[] ExcludePatterns { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Zero and empty arrays mean the corresponding filter is not applied.
    /// </summary>
    public long MinSizeBytes { get; init; } = 0;
}
