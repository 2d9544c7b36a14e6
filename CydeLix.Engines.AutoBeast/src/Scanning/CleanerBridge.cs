using System.Text.Json;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;
using CydeLix.Engines.AutoBeast.Catalog;
using CydeLix.Engines.AutoBeast.Detection;
using CydeLix.Engines.AutoBeast.Infrastructure;

namespace CydeLix.Engines.AutoBeast.Scanning;

// --- Cleaner contract mirrors ---------------------------------------------------
// These are AutoBeast's OWN read-only copies of the Cleaner's camelCase payloads;
// they are never written back to the Cleaner. Property names are the wire names.

/// <summary>
/// One Cleaner finding. Declared read-only — AutoBeast never constructs or mutates one.
/// </summary>
internal sealed record CleanerItemMirror
{
    public string? Path { get; init; }
    public long SizeBytes { get; init; }
    public DateTime? ModifiedUtc { get; init; }
    /// <summary>0-100.</summary>
    public int Confidence { get; init; }
}

/// <summary>
/// One Cleaner category. <c>Items</c> is a sample of the findings;
/// <c>Bytes</c> / <c>Count</c> are the totals and <c>SkippedReason</c>
/// explains a zero that means "could not measure" rather than "absent".
/// </summary>
internal sealed record CleanerCategoryMirror
{
    public string? Id { get; init; }
    public string? Name { get; init; }
    public long Bytes { get; init; }
    public long Count { get; init; }
    /// <summary>0-100.</summary>
    public int Confidence { get; init; }
    public List<CleanerItemMirror>? Items { get; init; }
    public bool RequiresElevation { get; init; }
    public string? SkippedReason { get; init; }
}

/// <summary>Terminal Cleaner result body.</summary>
internal sealed record CleanerResultsMirror
{
    public string? AnalysisId { get; init; }
    public List<CleanerCategoryMirror>? Categories { get; init; }
}

/// <summary>
/// One completed (or failed) Cleaner analysis, ready for detectors: the analysis id
/// and the categories keyed by id, ordinal case-insensitive. <c>Error</c> decides; an
/// empty dictionary with a null Error is a valid "nothing found".
/// </summary>
internal sealed record CleanerAnalysis(string? AnalysisId, IReadOnlyDictionary<string, CleanerCategoryMirror> Categories, string? Error)
{
    public bool Ok => Error is null;
}

// --- The bridge -----------------------------------------------------------------

/// <summary>
/// AutoBeast's client for the Cleaner engine: <c>cleaner.analyze</c> → handle →
/// <c>cleaner.complete</c>. One <c>cleaner.analyze</c> backs a whole scan, keyed by
/// the rule ids the vectors depend on.
/// </summary>
internal sealed class CleanerBridge
{
    public const string AnalyzeMethod = "cleaner.analyze";
    public const string CancelMethod = "cleaner.cancel";
    public const string CompleteEvent = "cleaner.complete";
    public const string ErrorEvent = "cleaner.error";
    /// <summary>
    /// NEUTRAL detection reason when a rule's category is unavailable (Cleaner absent,
    /// analysis failed, rule unmapped) — never claims "already clean".
    /// </summary>
    public const string UnavailableReason = "The Cleaner engine is not available, so this rule could not be measured.";

    // 30 min; the wait is also user-cancellable.
    public static readonly TimeSpan AnalysisTimeout = TimeSpan.FromMinutes(30);

    private readonly RpcRouter _router;

    public CleanerBridge(RpcRouter router) => _router = router;

    /// <summary>
    /// True when the Cleaner's <c>cleaner.analyze</c> is registered.
    /// </summary>
    public bool Available => _router.Has(AnalyzeMethod);

    /// <summary>
    /// The distinct rule ids the vectors depend on (recursing into composites), in
    /// first-seen order — what <see cref="AnalyzeAsync"/>'s caller passes as its
    /// category list.
    /// </summary>
    public static IReadOnlyList<string> RuleIds(IEnumerable<VectorDefinition> vectors)
    {
        // Ids are deduplicated case-insensitively to match the lookup dictionary, so "Temp" and
        // "temp" become one requested category, keeping the first spelling.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        List<string> ids = [];
        foreach (VectorDefinition v in vectors)
            foreach (string id in RuleIds(v.Detector))
                if (seen.Add(id))
                    ids.Add(id);
        return ids;
    }

    /// <summary>The Cleaner rule ids a spec depends on (recursing into composites).</summary>
    public static IEnumerable<string> RuleIds(DetectorSpec spec) => spec switch
    {
        CleanerRuleDetector c => [c.RuleId],
        CompositeDetector c => c.Parts.SelectMany(RuleIds),
        _ => [],
    };

    /// <summary>Whether a vector is keyed by Cleaner findings at all.</summary>
    public static bool UsesCleaner(VectorDefinition v) => RuleIds(v.Detector).Any();

    /// <summary>
    /// Run the ONE analysis backing a scan: invoke <c>cleaner.analyze</c> with
    /// <c>{ categoryIds: [...], background: true }</c>, then capture <c>cleaner.complete</c>
    /// for ITS analysisId. Per-category failures keep their own SkippedReason; an
    /// absent Cleaner, a failed analysis or a timeout returns an Error result and never
    /// throws. Cancellation triggers a quiet <c>cleaner.cancel</c> and propagates.
    /// </summary>
    public async Task<CleanerAnalysis> AnalyzeAsync(IReadOnlyList<string> categoryIds, CancellationToken ct)
    {
        Dictionary<string, CleanerCategoryMirror> none = new(StringComparer.OrdinalIgnoreCase);
        // An empty category list is a success with nothing found, even when the Cleaner is absent,
        // so vectors with no Cleaner rules never report it as unavailable.
        if (categoryIds.Count == 0) return new CleanerAnalysis(null, none, null);     // nothing needs the Cleaner
        if (!Available) return new CleanerAnalysis(null, none, UnavailableReason);

        // Subscribe BEFORE analyze so a fast completion can't land between the invoke
        // returning and the capture attaching.
        using EventCapture capture = new(_router, CompleteEvent, ErrorEvent);
        CleanerHandleMirror? handle;
        try
        {
            handle = await _router.InvokeAsync<CleanerHandleMirror>(
                AnalyzeMethod, new { categoryIds, background = true }, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            Log.Warn($"AutoBeast: cleaner.analyze failed: {ex.Message}");
            return new CleanerAnalysis(null, none, $"The Cleaner could not start its analysis: {ex.Message}");
        }
        // A null handle and an empty id are treated alike, since without an id no completion event
        // could be matched.
        string? analysisId = handle?.AnalysisId;
        if (string.IsNullOrEmpty(analysisId))
            return new CleanerAnalysis(null, none, "The Cleaner returned no analysis id.");

        (string Event, JsonElement Payload) evt;
        try
        {
            // The filter matches only payloads whose analysisId equals ours, ordinally, so
            // completions of other concurrent analyses sharing the router are ignored.
            evt = await capture.WaitAsync(
                (_, el) => string.Equals(JsonUtil.GetString(el, "analysisId"), analysisId, StringComparison.Ordinal),
                AnalysisTimeout, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The cancel goes out before rethrowing so the Cleaner stops work nobody will read; it
            // uses no token because ct is already cancelled.
            await _router.CancelQuietlyAsync(CancelMethod, new { analysisId }).ConfigureAwait(false);
            throw;
        }
        catch (TimeoutException)
        {
            // A timed-out analysis is still running on the Cleaner side, so it is cancelled before
            // returning the Error result instead of being left to finish unobserved.
            await _router.CancelQuietlyAsync(CancelMethod, new { analysisId }).ConfigureAwait(false);
            return new CleanerAnalysis(analysisId, none, $"The Cleaner analysis did not finish within {AnalysisTimeout.TotalMinutes:0} minutes.");
        }

        // A cleaner.error carrying this analysisId still ends the wait, so failure is reported as
        // an Error with the engine's message rather than as an empty success.
        if (string.Equals(evt.Event, ErrorEvent, StringComparison.Ordinal))
            return new CleanerAnalysis(analysisId, none, JsonUtil.GetString(evt.Payload, "message") ?? "The Cleaner analysis failed.");

        // An unreadable payload is logged and then treated as an empty result with a null Error,
        // i.e. a "nothing found" analysis, not a failure.
        CleanerResultsMirror? results = null;
        try { results = evt.Payload.Deserialize<CleanerResultsMirror>(RpcJson.Options); }
        catch (Exception ex) { Log.Warn($"AutoBeast: cleaner.complete payload could not be read: {ex.Message}"); }
        Dictionary<string, CleanerCategoryMirror> byId = new(StringComparer.OrdinalIgnoreCase);
        foreach (CleanerCategoryMirror c in results?.Categories ?? [])
            if (!string.IsNullOrEmpty(c.Id)) byId[c.Id!] = c;
        // The id echoed in the payload wins; the handle's id is the fallback when the payload
        // omits it or could not be read.
        return new CleanerAnalysis(results?.AnalysisId ?? analysisId, byId, null);
    }

    /// <summary>
    /// Convert one Cleaner category into AutoBeast's detection verdict for a vector.
    /// Bytes/count are the totals; Items are a sample, surfaced as up to
    /// <paramref name="maxEvidence"/> clickable entries.
    /// </summary>
    public static DetectionResult ToDetection(
        CleanerCategoryMirror cat, VectorDefinition vector, string analysisId,
        bool elevated, int minConfidence, int maxEvidence)
    {
        BloatEvidence[] evidence = (cat.Items ?? [])
            .Where(i => !string.IsNullOrEmpty(i.Path))
            .Take(Math.Max(1, maxEvidence))
            .Select(i => new BloatEvidence(i.Path!, i.SizeBytes, ModifiedUtc: i.ModifiedUtc))
            .ToArray();
        // Elevation is flagged only when the category needs it and the process does not already
        // have it.
        bool needsElevation = cat.RequiresElevation && !elevated;
        // Single displayed drive for this result when the evidence agrees on one.
        // Drive-letter paths only.
        string[] drives = evidence.Select(e => DriveOf(e.Path)).Where(d => d != null)
                                  .Distinct(StringComparer.OrdinalIgnoreCase).ToArray()!;
        return new DetectionResult
        {
            Bytes = cat.Bytes,
            Count = cat.Count,
            Evidence = evidence,
            Detail = cat.SkippedReason,   // a zero may mean "could not measure" — surfaced, never implied clean
            Drive = drives.Length == 1 ? drives[0] : null,
            NeedsElevation = needsElevation,
            Reason = needsElevation ? "Measuring and cleaning this location needs administrator rights." : cat.SkippedReason,
            ConfidenceDelta = Math.Clamp(cat.Confidence - vector.BaseConfidence, -30, 30),
            CleanerAnalysisId = analysisId,
            State = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["minConfidence"] = minConfidence.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["ruleId"] = cat.Id ?? "",
                ["confidence"] = cat.Confidence.ToString(System.Globalization.CultureInfo.InvariantCulture),
            },
            Paths = evidence.Select(e => e.Path).ToArray(),
        };
    }

    /// <summary>
    /// Normalized uppercase drive for a path ("C:\foo" → "C:"), or null for a UNC path,
    /// device path, or any other path that does not start with a drive letter.
    /// </summary>
    internal static string? DriveOf(string path)
    {
        // The length check comes first so path[1] is never read on a one-character path; an empty
        // path returns null.
        if (path.Length < 2 || path[1] != ':' || !char.IsLetter(path[0])) return null;
        return char.ToUpperInvariant(path[0]) + ":";
    }

    // --- Wire mirrors (private, file-scoped shapes) ---
    private sealed record CleanerHandleMirror
    {
        public string? AnalysisId { get; init; }
    }
}
