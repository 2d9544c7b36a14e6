/*
 * Turns possibly null caller options into a fully defaulted record. Missing fields take the
 * defaults below, MinBytes is raised to at least 1, and NearThreshold is clamped to 0..64.
 * Extensions pass through PathFilter.NormalizeExt, empty results are dropped and case-insensitive
 * duplicates removed, and blank exclude entries are discarded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CydeLix.Engines.Duplicates.Internal;

namespace CydeLix.Engines.Duplicates.Scanning;

/// <summary>Normalized, defaulted view of the incoming DuplicateScanOptions.</summary>
internal sealed record ResolvedScanOptions(
    long MinBytes,
    bool IncludeNearImages,
    int NearThreshold,
    IReadOnlyList<string> Extensions,
    IReadOnlyList<string> Excludes)
{
    public const long DefaultMinBytes = 64 * 1024;
    public const int DefaultNearThreshold = 10;

    /// <summary>
    /// For example, NearThreshold 100 becomes 64, and MinBytes 0 becomes 1.
    /// </summary>
    public static ResolvedScanOptions From(DuplicateScanOptions? o) => new(
        MinBytes: Math.Max(1, o?.MinBytes ?? DefaultMinBytes),
        IncludeNearImages: o?.IncludeNearImages ?? false,
        NearThreshold: Math.Clamp(o?.NearThreshold ?? DefaultNearThreshold, 0, 64),
        Extensions: (o?.Extensions ?? Array.Empty<string>())
            .Select(PathFilter.NormalizeExt)
            .Where(e => e.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
        Excludes: (o?.Excludes ?? Array.Empty<string>()).Where(e => !string.IsNullOrWhiteSpace(e)).ToArray());
}
