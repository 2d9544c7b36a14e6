using System;

namespace CydeLix.Engines.Tuning.Copilot;

/// <summary>
/// A named category of debloat items.
/// </summary>
public sealed record FactDebloatCategory(
    string Id = "",
    string Name = "",
    string Description = "",
    FactDebloatItem[]? Items = null);

/// <summary>
/// Catalog of debloat categories, with the elevation state and generation time.
/// </summary>
public sealed record FactDebloatCatalog(
    FactDebloatCategory[]? Categories = null,
    bool IsElevated = false,
    DateTime GeneratedUtc = default);

/// <summary>
/// One audit trail row.
/// </summary>
public sealed record FactAudit(
    string Id = "",
    DateTime Utc = default,
    string Action = "",
    string? Target = null,
    string Outcome = "success",
    long? Bytes = null,
    string? Details = null);

/// <summary>
/// Page of audit entries.
/// </summary>
public sealed record FactAuditPage(
    FactAudit[]? Entries = null,
    int Total = 0);

/// <summary>
/// A report summarizing reclaimed bytes and item count.
/// </summary>
public sealed record FactReport(
    string Id = "",
    DateTime CreatedUtc = default,
    string Title = "",
    string Kind = "",
    long BytesReclaimed = 0,
    int ItemCount = 0);

/// <summary>
/// Restore-point status.
/// </summary>
public sealed record FactRestorePointStatus(
    bool Enabled = false,
    bool IsElevated = false,
    bool CanCreate = false,
    DateTime? LastCreatedUtc = null,
    string? Reason = null);
