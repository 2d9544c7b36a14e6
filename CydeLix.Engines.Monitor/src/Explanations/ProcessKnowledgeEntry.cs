namespace CydeLix.Engines.Monitor.Explanations;

/// <summary>
/// Knowledge about a well-known process: what it is, its category, what it is
/// probably doing when busy, and whether it is a protected system process.
/// </summary>
public sealed record ProcessKnowledgeEntry(
    string Explanation,
    ProcessCategory Category,
    string? BusyHint,
    bool IsSystem = false,
    bool Protected = false);
