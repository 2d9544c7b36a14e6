using System;
using System.Collections.Generic;

namespace CydeLix.Core.Ignore;

/// <summary>
/// A stored ignore entry. Id, Value and Label's siblings default to empty strings, not null, so a
/// deserialized record missing them still compares and prints without null checks.
/// </summary>
public sealed record IgnoreEntry
{
    public string Id { get; init; } = "";
    public IgnoreKind Kind { get; init; }
    public string Value { get; init; } = "";

    public IgnoreNamespace? Namespace { get; init; }

    public string? Label { get; init; }
    /// <summary>
    /// Defaults to Ignore when not set, so entries created without a mode keep their subtree out of
    /// scans.
    /// </summary>
    public IgnoreMode Mode { get; init; } = IgnoreMode.Ignore;
    public string? Note { get; init; }
    public DateTime CreatedUtc { get; init; }
    public string? Source { get; init; }
    public IgnoreMatches? Matches { get; init; }
}

public sealed record IgnoreAddRequest
{
    public IgnoreKind Kind { get; init; }
    public string Value { get; init; } = "";
    public IgnoreNamespace? Namespace {get; init; }
    public string? Label { get; init; }
    /// <summary>
    /// Nullable here, unlike IgnoreEntry.Mode, so a request can leave the mode unset.
    /// </summary>
    public IgnoreMode? Mode { get; init; }
    public string? Note { get; init; }
    public string? Source { get; init; }
}

/// <summary>Result of a preflight check: would this path be removed?</summary>
public sealed record IgnoreTestResult(
    string Path,
    bool Ignored,               // would be skipped during cleanup
    bool Protected,             // would be skipped at validation (protected/system)
    string? EntryId = null,
    string? Reason  = null
);

/// <summary>
/// Files and Bytes are long so large totals do not overflow int.
/// </summary>
public sealed record IgnorePreview(
    long Files,
    long Bytes,
    IReadOnlyList<string> Examples,
    string? ScanId = null,
    string? Note   = null
);

/// <summary>UI list metadata; no side effects.</summary>
public sealed record IgnoreSuggestion
{
    public string Id { get; init; } = "";
    public IgnoreKind Kind { get; init; }
    public string Value { get; init; } = "";
    public IgnoreNamespace? Namespace { get; init; }
    public string Label { get; init; } = "";
    public string Reason { get; init; } = "";
    public long? Bytes { get; init; }
    /// <summary>
    /// No default is assigned, so an unset mode takes the enum's zero value.
    /// </summary>
    public IgnoreMode Mode { get; init; }
}
