/*
 * Declares immutable records for an analysis run: a request naming categories, a handle carrying
 * the analysis id, progress snapshots, per-category results holding items, and overall results
 * keyed by the same analysis id. They hold data only; init-only properties fix values at creation,
 * and records compare by value.
 */
using System;
using System.Collections.Generic;

namespace CydeLix.Engines.Cleaner
{
    public sealed record CleanItem
    {
        /// <summary>
        /// Id, CategoryId and Path are required, so any object initializer for CleanItem that omits
        /// one of them fails to compile.
        /// </summary>
        public required string Id { get; init; }
        public required string CategoryId { get; init; }
        public required string Path { get; init; }
        public CleanItemKind Kind { get; init; }
        public long SizeBytes { get; init; }
        public DateTime? ModifiedUtc { get; init; }
        public int Confidence { get; init; }
        /// <summary>
        /// Defaults to an empty string rather than null when the initializer does not set it.
        /// </summary>
        public string Reason { get; init; } = "";
        public bool Quarantinable { get; init; }
    }

    public sealed record AnalyzeRequest
    {
        public string[]? CategoryIds { get; init; }
        public bool? Background { get; init; }
    }

    public sealed record AnalyzeHandle
    {
        /// <summary>
        /// Unlike the other records' AnalysisId, this one is not required and is an empty string
        /// when unset.
        /// </summary>
        public string AnalysisId { get; init; } = "";
    }

    public sealed record CleanAnalyzeProgress
    {
        public required string AnalysisId { get; init; }
        public string CategoryId { get; init; } = "";
        public int CategoriesDone { get; init; }
        public int CategoriesTotal { get; init; }
        public long ItemsFound { get; init; }
        public long BytesFound { get; init; }
        public long ElapsedMs { get; init; }
    }

    public sealed record CleanCategoryResult
    {
        public required string Id { get; init; }
        public required string Name { get; init; }
        public CleanGroup Group { get; init; }
        public RiskTier RiskTier { get; init; }
        public long Bytes { get; init; }
        public long Count { get; init; }
        public int Confidence { get; init; }
        /// <summary>
        /// Defaults to an empty array, so an initializer that skips Items still yields a non-null
        /// list.
        /// </summary>
        public IReadOnlyList<CleanItem> Items { get; init; } = Array.Empty<CleanItem>();
        public bool HasMore { get; init; }
        public bool RequiresElevation { get; init; }
        public string? SkippedReason { get; init; }
    }

    public sealed record CleanResults
    {
        public required string AnalysisId { get; init; }
        public DateTime CompletedUtc { get; init; }
        public long TotalBytes { get; init; }
        public long TotalCount { get; init; }
        public IReadOnlyList<CleanCategoryResult> Categories { get; init; } = Array.Empty<CleanCategoryResult>();
    }
}
