/*
 * Immutable records carrying the inputs and results of restore point, purge, undo, audit query and
 * file export operations.
 */
namespace CydeLix.Engines.Safety;

public sealed record CreateRestorePointRequest(string Description);

public sealed record IdsRequest(IReadOnlyList<string> Ids);

public sealed record PurgeRequest(IReadOnlyList<string> Ids);

public sealed record UndoApplyRequest(string Id);

/// <summary>
/// Every filter field is nullable, so a query can leave out any of them.
/// </summary>
public sealed record AuditQuery(int? Offset, int? Limit, string? Action, DateTime? SinceUtc);

public sealed record ExportRequest(string Format);

public sealed record ExportFileRequest(
    string SuggestedName,
    string Content,
    string Mime);

/// <summary>
/// Path is nullable and is paired with a separate Cancelled flag.
/// </summary>
public sealed record ExportFileResult(
    string? Path,
    bool Cancelled);
