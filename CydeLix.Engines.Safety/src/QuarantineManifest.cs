using System;
using System.Collections.Generic;
using CydeLix.Core.Safety;

namespace CydeLix.Engines.Safety;

/// <summary>
/// One row in the quarantine manifest — a vaulted item plus the metadata required to restore
/// it, audit it, or purge it on schedule.
/// </summary>
public sealed record QuarantineManifestEntry
{
    /// <summary>Stable identifier (hex GUID). Also the base name of the metadata frame file.</summary>
    public required string Id { get; init; }

    /// <summary>Groups the entries of one cleanup run so a bad batch can be undone wholesale.</summary>
    public required string BatchId { get; init; }

    /// <summary>Absolute path the item lived at before quarantine. The restore target.</summary>
    public required string OriginalPath { get; init; }

    /// <summary>File name of the frame inside the vault (base name only — see QuarantineVault for why).</summary>
    public required string VaultName { get; init; }

    /// <summary>
    /// 1-based position of this item within its batch at quarantine time. Restore, saved-list
    /// export and UNDO replay all walk entries in ascending <see cref="Sequence"/>, not
    /// <see cref="QuarantinedUtc"/>: members of one batch can share a timestamp to the resolution
    /// of the clock, so a timestamp sort silently reorders them across repeated runs.
    /// </summary>
    public int Sequence { get; init; }

    /// <summary>Total content size for files, recursive aggregate for directories (see QuarantineVault).</summary>
    public long SizeBytes { get; init; }

    /// <summary>True when the vaulted item was a directory (frame is a tar).</summary>
    public bool IsDirectory { get; init; }

    /// <summary>UTC vault entry time.</summary>
    public DateTime QuarantinedUtc { get; init; }

    /// <summary>UTC purge-eligibility time.</summary>
    public DateTime ExpiresUtc { get; init; }

    /// <summary>Producing engine.</summary>
    public QuarantineSource Source { get; init; }

    /// <summary>Stable provenance key, e.g. the Cleaner's CategoryId.</summary>
    public string? CategoryId { get; init; }

    /// <summary>
    /// Localised attribute phrases (exclusion + risk) captured when the item was targeted.
    /// Nullable for manifest-compatibility with older entries that didn't record them.
    /// </summary>
    public IReadOnlyList<string>? Attributes { get; init; }

    /// <summary>
    /// Raw persistent Windows attribute flags (<see cref="System.IO.FileAttributes"/> cast to int)
    /// at quarantine time. <c>0</c> means "not recorded" — distinct from a real empty set,
    /// which carries <c>0x80</c> (Normal). Used by the Rollback Strengthening export to
    /// produce a precise <c>attrib</c> re-apply line instead of guessing from sidecar text.
    /// </summary>
    public int AttributeFlags { get; init; }

    /// <summary>Source-item CreationTime in UTC. Captured so restore can reapply exact timestamps.</summary>
    public DateTime CreatedUtc { get; init; }

    /// <summary>Source-item LastWriteTime in UTC. Captured so restore can reapply exact timestamps.</summary>
    public DateTime ModifiedUtc { get; init; }

    /// <summary>Source-item LastAccessTime in UTC. Captured so restore can reapply exact timestamps.</summary>
    public DateTime AccessedUtc { get; init; }
}

/// <summary>Result of restoring one quarantined item.</summary>
public sealed record QuarantineRestoreResult(
    string Id,
    string OriginalPath,
    string? RestoredPath,
    long SizeBytes,
    string? Error)
{
    /// <summary>True when the item is back at its original location.</summary>
    public bool Ok => Error is null;
}

/// <summary>Result of permanently removing one quarantined item.</summary>
public sealed record QuarantinePurgeResult(
    string Id,
    string OriginalPath,
    long SizeBytes,
    string? Error)
{
    /// <summary>True when the vaulted item is gone (or the purge was a no-op dry run).</summary>
    public bool Ok => Error is null;
}

/// <summary>Outcome of <see cref="QuarantineVault.RunMaintenanceAsync"/>.</summary>
public sealed record VaultMaintenanceResult(
    int ExpiredCount,
    long ExpiredBytes,
    long FreeSpaceBytes,
    long VaultBytesAfter,
    long BudgetBytes,
    bool OverBudget);
