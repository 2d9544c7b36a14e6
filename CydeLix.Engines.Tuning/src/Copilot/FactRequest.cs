namespace CydeLix.Engines.Tuning.Copilot;

/// <summary>
/// A bag of optional scope passed into each fact collector. Collectors look at the fields they
/// care about and ignore the rest.
/// </summary>
/// <param name="Needs">Which fact groups to gather.</param>
/// <param name="ScanId">Optional — when set, file-level facts come from the latest outputs of this scan instead of a fresh scan.</param>
/// <param name="AnalysisId">Optional — when set, large-file facts come from this completed analysis.</param>
/// <param name="FolderPath">Optional — restrict the system-path check list to entries under this path.</param>
/// <param name="DriveLetter">Optional — pick a specific drive (e.g. "C"). Defaults to the system drive.</param>
/// <param name="OlderThanDays">Optional — override threshold for time-based collectors.</param>
public sealed record FactRequest(
    FactNeeds Needs,
    string? ScanId = null,
    string? AnalysisId = null,
    string? FolderPath = null,
    string? DriveLetter = null,
    int? OlderThanDays = null);
