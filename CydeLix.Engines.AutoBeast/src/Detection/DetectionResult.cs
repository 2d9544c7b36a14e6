/*
 * An immutable record describing what one detection pass found: reclaimable size, item count,
 * evidence, paths and free-form state, plus flags for elevation, blocking or locking. The
 * factories mark a result as needing admin rights or blocked, with a reason. Nothing is an
 * all-default instance.
 */
using System;
using System.Collections.Generic;

namespace CydeLix.Engines.AutoBeast.Detection
{
    public sealed record DetectionResult
    {
        public long Bytes { get; init; }
        public long Count { get; init; }
        public bool Estimated { get; init; }
        /// <summary>
        /// The collection properties default to empty instances, so callers can enumerate them
        /// without null checks.
        /// </summary>
        public IReadOnlyList<BloatEvidence> Evidence { get; init; } = Array.Empty<BloatEvidence>();
        public string? Detail { get; init; }
        public string? Drive { get; init; }
        public bool NeedsElevation { get; init; }
        public bool Blocked { get; init; }
        public bool Locked { get; init; }
        public string? Reason { get; init; }
        public int ConfidenceDelta { get; init; }
        public string? CleanerAnalysisId { get; init; }
        /// <summary>
        /// A single shared instance with zero bytes, zero count and every flag false.
        /// </summary>
        public static readonly DetectionResult Nothing = new DetectionResult();
        public IReadOnlyDictionary<string, string> State { get; init; } =
            new Dictionary<string, string>();
        public IReadOnlyList<string> Paths { get; init; } = Array.Empty<string>();

        /// <summary>
        /// Only the flag and the reason are set; all sizes and counts stay zero.
        /// </summary>
        public static DetectionResult NeedsAdmin(string reason) =>
            new DetectionResult { NeedsElevation = true, Reason = reason };

        public static DetectionResult BlockedBy(string reason) =>
            new DetectionResult { Blocked = true, Reason = reason };
    }
}
