namespace CydeLix.Engines.AutoBeast.Platform;

/// <summary>The knobs one walk takes.</summary>
public sealed record WalkOptions(
    bool Recursive = true,
    double MinAgeDays = 0,
    string[]? Extensions = null,
    string[]? IncludePatterns = null,
    string[]? ExcludePatterns = null,
    long MinSizeBytes = 0,
    bool DedupeHardLinks = false,
    int MaxEvidence = 12,
    DateTime? Now = null,
    Func<string, bool, bool>? Skip = null,
    bool IncludeSystem = true);

/// <summary>What one walk found: the bytes it covers and bounded evidence of them.</summary>
public sealed record WalkResult(
    long Bytes,
    long Count,
    IReadOnlyList<string> Files,
    IReadOnlyList<BloatEvidence> Evidence,
    int AccessDenied = 0)
{
    /// <summary>
    /// Shared zero result with empty, non-null lists, so callers need no null checks.
    /// </summary>
    public static readonly WalkResult Empty = new(0, 0, Array.Empty<string>(), Array.Empty<BloatEvidence>(), 0);
}
