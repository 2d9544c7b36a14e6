/*
 * Immutable record types carry identifiers, selections, options and per-item attributes as plain
 * data with no behaviour; records compare by value, and `init`-only properties can be set only in
 * an object initializer or `with` expression.
 */
using System;

namespace CydeLix.Engines.Insights
{
    /// <summary>
    /// Positional record: it takes the same identifier and selection as the preview request, plus
    /// execution options.
    /// </summary>
    public sealed record CleanExecuteRequest(
        string AnalysisId,
        CleanSelection Selection,
        CleanExecuteOptions Options);

    public sealed record CleanPreviewRequest(
        string AnalysisId,
        CleanSelection Selection);

    /// <summary>Plan-shaped duplicate-scan envelope.</summary>
    public sealed record DuplicateResults
    {
        /// <summary>
        /// String properties default to the empty string rather than null when not set.
        /// </summary>
        public string ScanId { get; init; } = "";
        public int TotalGroups { get; init; }
        public int TotalFiles { get; init; }
        public long WastedBytes { get; init; }
        /// <summary>
        /// Left null unless set, so an unset time is distinct from `default(DateTime)`.
        /// </summary>
        public DateTime? CompletedUtc { get; init; }
    }

    public sealed record StartupSuggestion(
        string Action,
        string Reason,
        double Confidence);

    public sealed record StartupItem
    {
        public string Id { get; init; } = "";
        public string Name { get; init; } = "";
        public string Command { get; init; } = "";
        public string Path { get; init; } = "";
        public bool Enabled { get; init; }
        /// <summary>
        /// Impact starts as "unknown" rather than empty when not supplied.
        /// </summary>
        public string Impact { get; init; } = "unknown";
        public double ImpactScore { get; init; }
        public double? CpuTimeMs { get; init; }
        public StartupSuggestion? Suggestion { get; init; }
        public bool CanToggle { get; init; }
    }

    public sealed record DebloatItem
    {
        public string Id { get; init; } = "";
        public string Name { get; init; } = "";
        public string CategoryId { get; init; } = "";
        /// <summary>
        /// Tier starts as "conservative" when no value is given.
        /// </summary>
        public string Tier { get; init; } = "conservative";
        public string Kind { get; init; } = "";
        public bool Installed { get; init; }
        public bool Applied { get; init; }
        public bool Reversible { get; init; }
        public bool RequiresElevation { get; init; }
        /// <summary>
        /// Null means no size was supplied, which is distinct from zero bytes.
        /// </summary>
        public long? SizeBytes { get; init; }
    }
}
