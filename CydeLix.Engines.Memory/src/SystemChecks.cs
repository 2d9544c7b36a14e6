using CydeLix.Core;

namespace CydeLix.Engines.Memory;

/// <summary>
/// One check: stable id, severity, one-line title, one-sentence detail,
/// and an optional view id.
/// </summary>
public sealed record SystemCheck(string Id, CheckSeverity Severity, string Title, string Detail, string? View = null);

/// <summary>One recorded bug check.</summary>
public sealed record BugCheckInfo(DateTime Utc, string Code, string? Name,
    bool MemoryRelated, bool DriverRelated, string[]? Parameters = null, string? DumpPath = null);
