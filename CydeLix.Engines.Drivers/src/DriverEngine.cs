/*
 * Declares three immutable result records: a check with severity and detail, a bug-check entry
 * with code, flags and dump path, and a system change outcome with optional undo id.
 */
using System.Security.Cryptography;

namespace CydeLix.Engines.Drivers;

/// <summary>
/// Initializers must set all four required properties or compilation fails; View alone may stay
/// null.
/// </summary>
public sealed record SystemCheck
{
    public required string Id { get; init; }
    public required CheckSeverity Severity { get; init; }
    public required string Title { get; init; }
    public required string Detail { get; init; }
    public string? View { get; init; }
}


public sealed record BugCheckInfo
{
    public DateTime Utc { get; init; }
    public string Code { get; init; } = "";
    public string Name { get; init; }
    public bool MemoryRelated { get; init; }
    public bool DriverRelated { get; init; }
    public string[] Parameters { get; init; }
    public string DumpPath { get; init; }
}

public sealed record SystemChangeResult
{
    public bool Ok { get; init; }
    public string Message { get; init; } = "";
    public string? UndoId { get; init; }
    /// <summary>
    /// Nullable, so a result can leave the reboot need unset instead of stating false.
    /// </summary>
    public bool? RebootRequired { get; init; }
}
