using CydeLix.Core.Jobs;
using CydeLix.Core.Safety;

namespace CydeLix.Engines.Safety;

/// <summary>One undoable change, with its reversibility state and persisted counts.</summary>
public sealed record UndoRecord
{
    public required string Id { get; init; }
    public required UndoKind Kind { get; init; }
    public required string Description { get; init; }
    public DateTime CreatedUtc { get; init; }
    /// <summary>
    /// Records are reversible unless the creator sets this to false.
    /// </summary>
    public bool Reversible { get; init; } = true;
    public bool Reverted { get; init; }
    /// <summary>
    /// Neither this nor QuarantineBatchId is copied by ToEntry, so the history entry does not hold
    /// them.
    /// </summary>
    public DateTime? RevertedUtc { get; init; }

    /// <summary>Item count and payload size persisted on the shared action-history entry.</summary>
    public int ItemCount { get; init; }

    public long? Bytes { get; init; }

    /// <summary>The quarantine batch backing a quarantine-backed undo.</summary>
    public string? QuarantineBatchId { get; init; }

    /// <summary>Count of items already reverted in an incomplete, retryable undo.</summary>
    public int PartialRevertedCount { get; init; }

    /// <summary>
    /// Time of the latest undo attempt. ToEntry writes null for it once Reverted is true.
    /// </summary>
    public DateTime? LastAttemptUtc { get; init; }

    /// <summary>
    /// Error from the latest attempt. Like LastAttemptUtc, ToEntry drops it once the record is
    /// reverted.
    /// </summary>
    public string? LastError { get; init; }

    /// <summary>Build the shared action-history entry for this record. Retry state is cleared once the
    /// record is reverted.</summary>
    public UndoEntry ToEntry() => new()
    {
        Id = Id,
        Kind = Kind,
        Description = Description,
        CreatedUtc = CreatedUtc,
        Reversible = Reversible,
        Reverted = Reverted,
        ItemCount = ItemCount,
        Bytes = Bytes,
        PartialRevertedCount = Reverted ? 0 : PartialRevertedCount,
        LastAttemptUtc = Reverted ? null : LastAttemptUtc,
        LastError = Reverted ? null : LastError,
    };
}

/// <summary>
/// Reverted counts the items undone in this attempt. Failures lists one error per item that could
/// not be undone.
/// </summary>
public sealed record UndoApplyResult(int Reverted, IReadOnlyList<JobError> Failures, bool Complete);

public sealed record VaultStatus(long TotalBytes, int Count, long FreeSpaceBytes, long BudgetBytes, bool OverBudget, string VaultPath);
