using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using CydeLix.Core.Settings;

namespace CydeLix.Engines.AutoBeast;

/// <summary>
/// Immutable evidence for one AutoBeast indexed run.
/// </summary>
public sealed record AutoBeastRun
{
    public required string Id { get; init; }
    public required string JobId { get; init; }
    public DateTime StartedUtc { get; init; }
    public DateTime CompletedUtc { get; init; }
    public SafetyTier Aggressiveness { get; init; }
    public string? ProfileId { get; init; }
    public RunActor Actor { get; init; }
    /// <summary>
    /// Summed over the run's items; long because reclaimed totals can pass the int range.
    /// </summary>
    public long BytesReclaimed { get; init; }
    public int Succeeded { get; init; }
    public int Failed { get; init; }
    public bool Cancelled { get; init; }
    /// <summary>Top-level restore point (CydeLix history version) when applying items succeeded.</summary>
    public string? UndoId { get; init; }
    public string? ReportId { get; init; }
    /// <summary>Complete run data.</summary>
    public required AutoBeastRunData Data { get; init; }
}

/// <summary>
/// Runtime description of one AutoBeast profile.
/// </summary>
public sealed record AutoBeastProfile
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Description { get; init; }
    public required string Icon { get; init; }
    public SafetyTier Aggressiveness { get; init; }
    public bool Quick { get; init; }
    public IReadOnlyList<BloatDomain> Domains { get; init; }
    /// <summary>Optional inherited/registry vector allow-list, in scheduler order.</summary>
    public IReadOnlyList<string> VectorIds { get; init; }
    /// <summary>Operator exclusions.</summary>
    public IReadOnlyList<string> ExcludeVectorIds { get; init; }
    /// <summary>JobConfig schedule profile id (e.g. balanced / game / minimal-gaming).</summary>
    public required string ScheduleProfileId { get; init; }
}

/// <summary>
/// AutoBeast-specific engine settings.
/// </summary>
public sealed record AutoBeastSettings
{
    public SafetyTier Aggressiveness { get; init; } = SafetyTier.Balanced;
    /// <summary>
    /// Sanitized drops blank ids, trims the rest and keeps the first of any case-insensitive
    /// duplicates, so " Foo" and "foo" collapse to "Foo".
    /// </summary>
    public IReadOnlyList<string> LockedVectorIds { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Sanitized keeps this between 1 and 20, so at least one restore point is always retained.
    /// </summary>
    public int KeepRestorePoints { get; init; } = 3;
    /// <summary>0–100 confidence floor.</summary>
    public int MinConfidence { get; init; } = 60;

    /// <summary>
    /// Returns a copy with limits forced into range, so stored or patched values outside them
    /// cannot reach the engine. KeepRestorePoints 0 becomes 1 and 50 becomes 20; MinConfidence -5
    /// becomes 0 and 140 becomes 100.
    /// </summary>
    public AutoBeastSettings Sanitized() => this with
    {
        KeepRestorePoints = Math.Clamp(KeepRestorePoints, 1, 20),
        MinConfidence = Math.Clamp(MinConfidence, 0, 100),
        LockedVectorIds = LockedVectorIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray(),
    };
}

/// <summary>Partial AutoBeast settings update. Omitted fields are preserved.</summary>
public sealed record AutoBeastSettingsPatch
{
    /// <summary>
    /// Null leaves the current value unchanged, so every setting in a patch is nullable.
    /// </summary>
    public SafetyTier? Aggressiveness { get; init; }
    /// <summary>
    /// Null means the list is left as is; an empty array clears it.
    /// </summary>
    public string[]? LockedVectorIds { get; init; }
    public int? KeepRestorePoints { get; init; }
    public int? MinConfidence { get; init; }
}
