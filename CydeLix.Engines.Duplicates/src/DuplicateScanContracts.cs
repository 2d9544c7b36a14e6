/*
 * Immutable records that carry a duplicate scan request and its options in, return a handle naming
 * the started scan, report progress samples tied to that handle's id, and describe each file in a
 * result group. Since every property is init-only, values can be set only in an object initializer
 * or through a with-expression copy.
 */
using System;
using System.Collections.Generic;
using CydeLix.Core.Files;

namespace CydeLix.Engines.Duplicates;

/// <summary>
/// A scan request.
/// </summary>
public sealed record DuplicateScanRequest
{
    /// <summary>
    /// Defaults to an empty array, so callers that omit roots get no roots rather than null.
    /// </summary>
    public IReadOnlyList<string> Roots { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Defaults to an options instance with every knob unset.
    /// </summary>
    public DuplicateScanOptions Options { get; init; } = new();
}

/// <summary>Optional scan knobs; a null value is unset.</summary>
public sealed record DuplicateScanOptions
{
    public long? MinBytes { get; init; }
    public bool? IncludeNearImages { get; init; }
    public int? NearThreshold { get; init; }
    /// <summary>
    /// Unlike Roots, this has no initializer, so it stays null unless set.
    /// </summary>
    public IReadOnlyList<string> Extensions { get; init; }
    public IReadOnlyList<string> Excludes { get; init; }
}

/// <summary>Identifies a started scan.</summary>
public sealed record ScanHandle
{
    public string ScanId { get; init; } = "";
}

/// <summary>
/// Progress sample of a running scan.
/// </summary>
public sealed record DuplicateProgress
{
    /// <summary>
    /// Required, so each progress sample must name the scan it belongs to.
    /// </summary>
    public required string ScanId { get; init; }
    public DuplicatePhase Phase { get; init; }
    public long FilesSeen { get; init; }
    public long Candidates { get; init; }
    public long Hashed { get; init; }
    public long GroupsFound { get; init; }
    public long WastedBytes { get; init; }
    public long ElapsedMs { get; init; }
    public string? CurrentPath { get; init; }
}

/// <summary>
/// A file inside a <see cref="DuplicateGroup"/>.
/// </summary>
public sealed record DuplicateFile
{
    public required string Path { get; init; }
    public required string Name { get; init; }
    public long SizeBytes { get; init; }
    public DateTime ModifiedUtc { get; init; }
    public DateTime? CreatedUtc { get; init; }
    public DateTime? AccessedUtc { get; init; }
    public string Extension { get; init; } = "";
    public FileCategory Category { get; init; } = FileCategory.Other;
    public IReadOnlyList<string> Attributes { get; init; } = Array.Empty<string>();
    public bool SuggestedKeep { get; init; }
    /// <summary>
    /// Nullable, so files that carry no similarity value leave it null.
    /// </summary>
    public int? Similarity { get; init; }
    public bool? Protected { get; init; }
}
