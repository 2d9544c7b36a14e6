namespace CydeLix.Engines.AutoBeast.Catalog;

/// <summary>
/// One target path within a stack: its template, whether to walk it recursively,
/// its minimum age threshold and extension filter, plus optional include/exclude
/// glob patterns, a minimum file size, whole-directory deletion support, and
/// hard-link deduplication.
/// </summary>
public sealed record PathSpec(
    string Template,
    bool Recursive = true,
    double MinAgeDays = 0,
    string[]? Extensions = null,
    string[]? IncludePatterns = null,
    string[]? ExcludePatterns = null,
    long MinSizeBytes = 0,
    bool WholeDir = false,
    bool DedupeHardLinks = false);

/// <summary>Base for a probe's detection strategy.</summary>
public abstract record DetectorSpec;

/// <summary>Detect by resolving and walking paths.</summary>
public sealed record PathsDetector(IReadOnlyList<PathSpec> Paths) : DetectorSpec
{
    /// <summary>
    /// The cast makes this call the primary constructor instead of itself; without it the array
    /// would bind back to this params overload and recurse. The array is stored as given, so later
    /// changes to it show through Paths.
    /// </summary>
    public PathsDetector(params PathSpec[] paths) : this((IReadOnlyList<PathSpec>)paths) { }
}

/// <summary>Detect by reusing a CleanerRule (by its Id).</summary>
public sealed record CleanerRuleDetector(string RuleId) : DetectorSpec;

/// <summary>Detect via a built-in probe.</summary>
public sealed record ProbeDetector(ProbeKind Kind, string? Argument = null) : DetectorSpec;

/// <summary>Detect by shelling out to a command and parsing its stdout with a regex.</summary>
public sealed record CommandDetector(
    string FileName,
    string Arguments,
    string ParseRegex,
    int TimeoutSeconds = 120,
    bool RequiresElevation = false) : DetectorSpec;

/// <summary>Union of several detectors.</summary>
public sealed record CompositeDetector(IReadOnlyList<DetectorSpec> Parts) : DetectorSpec
{
    /// <summary>
    /// As with PathsDetector, the cast routes to the primary constructor rather than recursing. The
    /// Parts list is the caller's array itself, and an empty call yields a composite with no parts.
    /// </summary>
    public CompositeDetector(params DetectorSpec[] parts) : this((IReadOnlyList<DetectorSpec>)parts) { }
}

/// <summary>Base for a probe's remediation strategy.</summary>
public abstract record RemediatorSpec;

/// <summary>
/// Default remediation: stage candidates into a quarantine folder. The optional
/// knobs enable extra handling when a probe needs it.
/// </summary>
/// <param name="PruneEmptyDirs">remove now-empty parent directories after a successful move/delete.</param>
/// <param name="StopService">stop the named Windows service before mutating its files, then restart it.</param>
/// <param name="LockingProcesses">kill these process names before deleting.</param>
/// <param name="AllowPermanentDelete">allow permanent deletion; false forces quarantine.</param>
public sealed record QuarantineRemediator(
    bool PruneEmptyDirs = true,
    string? StopService = null,
    string[]? LockingProcesses = null,
    bool AllowPermanentDelete = true) : RemediatorSpec;
