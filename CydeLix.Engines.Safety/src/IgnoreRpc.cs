using System.Text.Json;
using CydeLix.Core;
using CydeLix.Core.Audit;
using CydeLix.Core.Ignore;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;

namespace CydeLix.Engines.Safety;

/// <summary>
/// Saved Ignore settings as RPC.
///
/// Constructing this installs the list as the app's ignore service when none is there yet,
/// so everything that already checks ignore.json respects what is saved here.
/// </summary>
public sealed class IgnoreRpc
{
    private readonly AppServices _services;
    private readonly IgnoreList _list;
    private RpcRouter? _router;

    public IgnoreRpc(AppServices services)
    {
        _services = services;

        // A list registered earlier is shared rather than opened a second time.
        var file = Path.Combine(services.Paths.Root, "ignore.json");
        // Reusing an existing IgnoreList keeps one instance, and one set of change events, for
        // ignore.json.
        if (services.Ignore is IgnoreList existing) _list = existing;
        else
        {
            _list = new IgnoreList(file);
            services.Ignore = _list;
        }

        // The handler is attached in both cases, so changes made through the shared list by other
        // code are announced too.
        _list.Changed += OnChanged;
    }

    public IgnoreList List => _list;

    public void Register(RpcRouter router)
    {
        _router = router;
        router.Register<IReadOnlyList<IgnoreEntry>>("ignore.list", ListAsync);
        router.Register<IgnoreAddRequest, IgnoreEntry>("ignore.add",
            (p, _) => Task.FromResult(Add(p)));
        router.Register<IgnoreUpdateRequest, IgnoreEntry>("ignore.update",
            (p, _) => Task.FromResult(Update(p)));
        router.Register<IgnoreRemoveRequest, IgnoreRemoveResult>("ignore.remove",
            (p, _) => Task.FromResult(Remove(p)));
        router.Register<IgnoreTestRequest, IReadOnlyList<IgnoreTestResult>>("ignore.test",
            (p, _) => Task.FromResult(_list.Test(p?.Paths ?? [])));
        router.Register<IgnoreAddRequest, IgnorePreview>("ignore.preview", PreviewAsync);

        // Suggestions are costly to build; they are cached per list version.
        router.Register<IReadOnlyList<IgnoreSuggestion>>("ignore.suggestions", SuggestionsAsync);
        RegisterGuide(router);
    }

    private void OnChanged()
    {
        // While a batch is applying, one event at its end stands for all of its changes.
        if (Volatile.Read(ref _batching) > 0) { _changedWhileBatching = true; return; }
        // _router is null before Register; nothing to tell then.
        _router?.Emit("ignore.changed", _list.Entries);
    }

    private IgnoreEntry Add(IgnoreAddRequest? p)
    {
        try
        {
            // The null-forgiving operator passes a null request on to the list, which decides how
            // to reject it.
            var (entry, created) = _list.Add(p!);
            _services.Audit.Append("ignore.add", Describe(entry), AuditOutcome.Success,
                detail: $"{(created ? "Added" : "Updated")} ({entry.Mode.ToString().ToLowerInvariant()}, {entry.Kind.ToString().ToLowerInvariant()})" +
                        (string.IsNullOrWhiteSpace(p?.Source) ? "" : $" from {p!.Source}"));
            return entry;
        }
        catch (RpcException ex)
        {
            // A rejected entry is still worth a trace: a pattern refused for being
            // too broad sounds broken with no record behind it.
            _services.Audit.Append("ignore.add", p?.Value, AuditOutcome.Failure, detail: ex.Message);
            throw;
        }
    }

    private IgnoreEntry Update(IgnoreUpdateRequest? p)
    {
        // The null check on Id also proves p is not null for the rest of the method.
        if (string.IsNullOrWhiteSpace(p?.Id))
            throw RpcException.InvalidParams("Choose the ignore list entry to change.");
        try
        {
            var entry = _list.Update(p.Id, p.Mode, p.Note, p.Label);
            _services.Audit.Append("ignore.update", Describe(entry), AuditOutcome.Success,
                detail: $"Now {entry.Mode.ToString().ToLowerInvariant()}");
            return entry;
        }
        catch (RpcException ex)
        {
            _services.Audit.Append("ignore.update", p.Id, AuditOutcome.Failure, detail: ex.Message);
            throw;
        }
    }

    private IgnoreRemoveResult Remove(IgnoreRemoveRequest? p)
    {
        // Blank ids are dropped first, so a request of only blanks is refused like an empty one.
        var ids = (p?.Ids ?? []).Where(i => !string.IsNullOrWhiteSpace(i)).ToArray();
        if (ids.Length == 0) throw RpcException.InvalidParams("Choose at least one entry to remove.");
        var removed = _list.Remove(ids);
        // Nothing is written to the audit log when none of the ids matched an entry.
        if (removed.Count > 0)
            _services.Audit.Append("ignore.remove",
                removed.Count == 1 ? Describe(removed[0]) : $"{removed.Count} entries",
                AuditOutcome.Success,
                detail: removed.Count == 1
                    ? "Removed from the ignore list"
                    : string.Join("; ", removed.Take(5).Select(Describe)) +
                      (removed.Count > 5 ? $"; and {removed.Count - 5} more" : ""));
        return new IgnoreRemoveResult(removed.Count);
    }

    /// <summary>
    /// Extensions are shown with their dot, and startup items by label, falling back to namespace
    /// and value.
    /// </summary>
    private static string Describe(IgnoreEntry e) => e.Kind switch
    {
        IgnoreKind.Extension => "." + e.Value,
        IgnoreKind.Item => e.Label ?? $"{e.Namespace?.ToString().ToLowerInvariant()}:{e.Value}",
        _ => e.Value
    };

    /// <summary>
    /// The list, with what each folder, extension and category entry covers in the last scan.
    /// Without a scan, or when the scan cannot be read in time, the plain list is returned.
    /// </summary>
    private async Task<IReadOnlyList<IgnoreEntry>> ListAsync(CancellationToken ct)
    {
        var entries = _list.Entries;
        // Without a router no engine can be asked, so the list is returned as stored.
        if (entries.Count == 0 || _router is null) return entries;
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The whole coverage pass, across all entries, shares this six second limit; each
            // engine call also has its own CallTimeout.
            cts.CancelAfter(TimeSpan.FromSeconds(6));
            var scan = await LatestScanAsync(cts.Token).ConfigureAwait(false);
            if (scan is null) return entries;

            // Fetched once, on the first entry that needs it.
            JsonElement? summary = null;
            var result = new List<IgnoreEntry>(entries.Count);
            foreach (var entry in entries)
            {
                IgnoreMatches? matches = null;
                if (entry.Kind is IgnoreKind.Path or IgnoreKind.Extension or IgnoreKind.Category)
                {
                    // Folders are measured with a node lookup, so the summary is fetched only when
                    // an extension or category entry appears, and then at most once.
                    if (entry.Kind != IgnoreKind.Path && summary is null)
                        summary = await CallAsync("storage.summary", new { scanId = scan }, cts.Token).ConfigureAwait(false);
                    var (count, bytes, _, measured) = await MeasureAsync(entry.Kind, entry.Value, scan, summary, cts.Token).ConfigureAwait(false);
                    // An entry that could not be measured keeps no Matches at all, rather than
                    // showing zero.
                    if (measured) matches = new IgnoreMatches(count, bytes, scan);
                }
                result.Add(matches is not null ? entry with { Matches = matches } : entry);
            }
            return result;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e)
        {
            Log.Debug($"Ignore list coverage is unavailable: {e.Message}");
            return entries;
        }
    }

    // ---- preview ----

    // Suggestions are reused while the list is unchanged and the answer is recent.
    private readonly object _suggestGate = new();
    private (long Version, DateTime At, IReadOnlyList<IgnoreSuggestion> Data)? _suggestCache;

    private Task<IReadOnlyList<IgnoreSuggestion>> SuggestionsAsync(CancellationToken ct)
    {
        lock (_suggestGate)
            // Entries just added must show immediately, so only reuse while the list version
            // still holds and the answer is recent.
            if (_suggestCache is { } c && c.Version == _list.Version &&
                DateTime.UtcNow - c.At < TimeSpan.FromMinutes(2))
                return Task.FromResult(c.Data);

        // Building the suggestions does not belong on this callback.
        return Task.Run(() =>
        {
            var data = IgnoreSuggestionProvider.Build(_list);
            // The cache records the version read after building; if the list changed during the
            // build, the next request sees a newer version and rebuilds.
            lock (_suggestGate) _suggestCache = (_list.Version, DateTime.UtcNow, data);
            return data;
        }, ct);
    }

    // A call that takes longer than this is answered without, rather than leaving the
    // detail panel waiting.
    private static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(4);

    private async Task<IgnorePreview> PreviewAsync(IgnoreAddRequest? p, CancellationToken ct)
    {
        var req = IgnoreNormalizer.Normalize(p!);

        // Running programs and startup items do not map onto anything a scan measured.
        // Say that instead of printing zero.
        if (req.Kind is IgnoreKind.Program or IgnoreKind.Item)
            return new IgnorePreview(0, 0, [], null,
                req.Kind == IgnoreKind.Program
                    ? "CydeLix will never suspend, close, trim, disable or flag this program."
                    : "CydeLix will leave this item alone in that utility.");

        var scan = await LatestScanAsync(ct).ConfigureAwait(false);
        if (scan is null)
            return new IgnorePreview(0, 0, [], null,
                "No scan is loaded yet, so there is nothing to compare. The rule applies to every scan from now on.");

        // Extensions and categories are read from the scan summary; fetch it only for those.
        var summary = req.Kind is IgnoreKind.Extension or IgnoreKind.Category
            ? await CallAsync("storage.summary", new { scanId = scan }, ct).ConfigureAwait(false)
            : null;

        var (entries, bytes, sample, measured) = req.Kind == IgnoreKind.Pattern
            ? await MeasurePatternAsync(req, scan, ct).ConfigureAwait(false)
            : await MeasureAsync(req.Kind, req.Value, scan, summary, ct).ConfigureAwait(false);

        // A pattern that matches nothing in the last scan may still match later; say so
        // rather than showing zero.
        if (req.Kind == IgnoreKind.Pattern && entries == 0)
            return new IgnorePreview(0, 0, [], scan,
                "The last scan shows nothing this pattern covers, but a pattern cannot always be " +
                "measured from a scan. The rule applies to every scan from now on.");

        if (measured)
            return new IgnorePreview(entries, bytes, sample, scan,
                req.Kind == IgnoreKind.Pattern
                    ? "At least this much: the preview only counts the matches the scan search " +
                      "returns, so the rule may cover more."
                    : null);

        var note = req.Kind switch
        {
            IgnoreKind.Extension => "This type is not among the biggest in the last scan, so it covers little space.",
            IgnoreKind.Category => "Nothing of this kind was recorded in the last scan.",
            _ => "That location was not part of the last scan."
        };
        return new IgnorePreview(0, 0, [], scan, note);
    }

    /// <summary>
    /// The newest loaded scan in the scan history.
    /// </summary>
    private async Task<string?> LatestScanAsync(CancellationToken ct)
    {
        var history = await CallAsync("storage.history", null, ct).ConfigureAwait(false);
        if (history is not { ValueKind: JsonValueKind.Array } rows) return null;

        string? latestId = null;
        var latestAt = DateTime.MinValue;
        foreach (var row in rows.EnumerateArray())
        {
            // Scans saved by older versions predate this field; treat them as loaded.
            if (row.TryGetProperty("isLoaded", out var flag) && flag.ValueKind == JsonValueKind.False)
                continue;
            var id = Str(row, "scanId");
            if (id is null) continue;
            var when = row.TryGetProperty("startedUtc", out var w) &&
                       w.ValueKind == JsonValueKind.String &&
                       w.TryGetDateTime(out var t)
                ? t
                : DateTime.MinValue;
            // The comparison uses >=, so among rows with equal or missing start times the last one
            // listed wins; a row without a readable time still counts, as DateTime.MinValue.
            if (latestId is null || when >= latestAt) { latestId = id; latestAt = when; }
        }
        return latestId;
    }

    /// <summary>
    /// Measure one non-pattern entry against the most recent scan.
    /// </summary>
    private async Task<(long Entries, long Bytes, IReadOnlyList<string> Sample, bool Measured)>
        MeasureAsync(IgnoreKind kind, string value, string scan, JsonElement? summary, CancellationToken ct)
    {
        switch (kind)
        {
            case IgnoreKind.Path:
                // Every kind of file beneath it, the way a folder ignore covers it.
                var node = await CallAsync("storage.getNode",
                    new { scanId = scan, path = value, depth = 1 }, ct
                ).ConfigureAwait(false);
                if (node is not { ValueKind: JsonValueKind.Object }) break;
                // A path that names a file counts as one entry; a folder reports its file count.
                var isFile = Str(node.Value, "kind") == "file";
                var sample = new List<string>();
                if (node.Value.TryGetProperty("children", out var kids) &&
                    kids.ValueKind == JsonValueKind.Array)
                    foreach (var k in kids.EnumerateArray().Take(3))
                        if (Str(k, "path") is { } p) sample.Add(p);
                // Sample holds at most the first three children as the engine returns them, sorted
                // by the sortBy value passed.
                return (isFile ? 1 : Num(node.Value, "fileCount"), Num(node.Value, "sizeBytes"), sample, true);

            case IgnoreKind.Extension:
                return Row(summary, "byExtension", "extension", value);

            case IgnoreKind.Category:
                return Row(summary, "byCategory", "category", value);
        }
        // Any other kind, or a node that is missing or not an object, is reported as not measured.
        return (0, 0, [], false);
    }

    private static (long Entries, long Bytes, IReadOnlyList<string> Sample, bool Measured)
        Row(JsonElement? summary, string list, string key, string value)
    {
        if (summary is { ValueKind: JsonValueKind.Object } s &&
            s.TryGetProperty(list, out var rows) && rows.ValueKind == JsonValueKind.Array)
            foreach (var row in rows.EnumerateArray())
                if (string.Equals(Str(row, key), value, StringComparison.OrdinalIgnoreCase))
                    return (Num(row, "count"), Num(row, "bytes"), [], true);
        return (0, 0, [], false);
    }

    /// <summary>
    /// How many files in the last scan a pattern covers, and how much space.
    ///
    /// Path Contains over-matches: it is case insensitive "contains" where a pattern is "*\node_modules\*",
    /// so the matches have to be re-run through a matcher built the same way as the real one.
    /// The search itself is capped; on a huge match set the number is a lower bound and
    /// says so.
    /// </summary>
    private const int SearchLimit = 5000;

    private async Task<(long Entries, long Bytes, IReadOnlyList<string> Sample, bool Measured)>
        MeasurePatternAsync(IgnoreAddRequest req, string scan, CancellationToken ct)
    {
        var needle = SearchQuery(req.Value);
        // A needle under two characters would make the search return almost everything, so the
        // pattern is reported as not measured instead.
        if (needle.Length < 2) return (0, 0, [], false);

        var hits = await CallAsync("storage.search", new { scanId = scan, query = needle, limit = SearchLimit }, ct).ConfigureAwait(false);
        if (hits is not { ValueKind: JsonValueKind.Array }) return (0, 0, [], false);

        var probe = IgnoreList.InMemory();
        // The probe is a throwaway in-memory list holding just this rule, forced to
        // Ignore so ShouldSkipPath answers for the rule itself whatever mode was
        // requested.
        probe.Add(req with { Mode = IgnoreMode.Ignore });

        long entries = 0, bytes = 0;
        var sample = new List<string>();
        foreach (var h in hits.Value.EnumerateArray())
        {
            var path = Str(h, "path");
            if (path is null) continue;
            // Each hit is tested as a file, the way the real matcher would see it.
            if (!probe.ShouldSkipPath(path, isDirectory: false)) continue;
            entries++;
            bytes += Num(h, "sizeBytes");
            // Only the first three accepted paths are kept as the sample; counting continues past
            // them.
            if (sample.Count < 3) sample.Add(path);
        }
        return (entries, bytes, sample, true);
    }

    /// <summary>The longest literal run in a pattern, ready to use as a search needle.</summary>
    public static string SearchQuery(string pattern)
    {
        var best = "";
        var start = 0;
        // The loop runs one past the end so the final literal run is also closed and compared.
        for (var i = 0; i <= pattern.Length; i++)
        {
            // Only wildcards end a segment; backslashes stay inside it, so "\node_modules\" is one
            // run.
            if (i < pattern.Length && pattern[i] is not ('*' or '?')) continue;
            var seg = pattern[start..i];
            // Search is substring based, so \temp\* would also match attemptdata.
            // Anchoring a segment that began at a separator or at the start prevents that.
            if (seg.Length > 0 && !seg.Contains('\\') && (start == 0 || pattern[start - 1] == '\\'))
                seg = "\\" + seg;
            // Ties keep the earlier run, because only a strictly longer segment replaces the best
            // one.
            if (seg.Length > best.Length) best = seg;
            start = i + 1;
        }
        return best;
    }

    /// <summary>The longest run of literal characters in a pattern.</summary>
    public static string LongestLiteral(string pattern) =>
        pattern.Split('*', '?', '\\').OrderByDescending(s => s.Length).FirstOrDefault() ?? "";

    /// <summary>
    /// Call an engine method through the router.
    ///
    /// A method that is not registered, a failure or a timeout answers null; failures are
    /// logged so the next absence has a trace, but a preview is still given.
    /// </summary>
    private async Task<JsonElement?> CallAsync(string method, object? args, CancellationToken ct)
    {
        var router = _router;
        if (router == null || !router.Has(method)) return null;
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(CallTimeout);
            // WaitAsync bounds the wait even if the invoked method ignores the token; both timers
            // use CallTimeout.
            var result = await router.InvokeAsync<JsonElement>(method, args, cts.Token)
                .WaitAsync(CallTimeout, ct).ConfigureAwait(false);
            // An undefined element, such as one from a method with no result, is treated the same
            // as no answer.
            return result.ValueKind == JsonValueKind.Undefined ? null : result;
        }
        // The caller's cancellation propagates; our own timeout falls through.
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e)
        {
            Log.Debug($"{method} was not available for the ignore preview: {e.Message}");
            return null;
        }
    }

    private static string? Str(JsonElement el, string name) =>
        el.ValueKind == JsonValueKind.Object &&
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    private static long Num(JsonElement el, string name) =>
        el.ValueKind == JsonValueKind.Object &&
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n)
            ? n
            : 0;

    // ---- detect a collection of apps and games ----

    // Opening the Ignore page and every detection refresh can ask again.
    private static readonly TimeSpan DetectCacheLife = TimeSpan.FromMinutes(2);

    // The page does not wait longer than this for the scan lookups.
    private static readonly TimeSpan DetectBudget = TimeSpan.FromSeconds(8);

    private readonly object _detectGate = new();
    private (long ListVersion, string? Scan, DateTime At, GuideDetection Value)? _detectCache;

    internal IGuideProbe GuideProbe { get; set; } = new MachineGuideProbe();

    private void RegisterGuide(RpcRouter router)
    {
        router.Register<IgnoreAddManyRequest, IgnoreAddManyResult>("ignore.addMany",
            (p, _) => Task.FromResult(AddMany(p)));
        router.Register<IgnoreRemoveBatchRequest, IgnoreRemoveBatchResult>("ignore.removeBatch",
            (p, _) => Task.FromResult(RemoveBatch(p)));
        router.Register<GuideDetection>("ignore.guide.detect", DetectAsync);
    }

    private async Task<GuideDetection> DetectAsync(CancellationToken ct)
    {
        // Detection and bulk changes are refused unless Platform confirms the same user.
        Platform.RequireSameUser("Looking for programs and folders to leave alone");

        // The scan lookups are bounded; detection without scan sizes is still right.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        budget.CancelAfter(DetectBudget);

        // Latest scan, tolerating cancellation of the budget (not of the caller).
        string? scan = null;
        try { scan = await LatestScanAsync(budget.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }

        lock (_detectGate)
            // Reuse a recent answer, never across a change to the list or a fresh scan.
            if (_detectCache is { } c && c.ListVersion == _list.Version && c.Scan == scan
                && DateTime.UtcNow - c.At < DetectCacheLife)
                return c.Value;

        // The list can change under us; remember what the result was computed from.
        var version = _list.Version;

        var probe = GuideProbe;
        // The probe is copied into a local first so a later change to GuideProbe does not affect
        // this run.
        var result = await Task.Run(() => IgnoreGuideDetector.Detect(_list, probe), ct).ConfigureAwait(false);
        result = result with { ScanId = scan };

        // Size the folders and file kinds from the scan when there is one.
        // Best effort: if the scan cannot be read in time, the result stays without them.
        try
        {
            // Sizing uses the same budget as the scan lookup, so the two together stay within
            // DetectBudget.
            if (scan is not null) result = await AddScanSizesAsync(result, scan, budget.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }

        lock (_detectGate) _detectCache = (version, scan, DateTime.UtcNow, result);
        return result;
    }

    private async Task<GuideDetection> AddScanSizesAsync(GuideDetection d, string scan, CancellationToken ct)
    {
        // One summary, used by every file kind below.
        var summary = await CallAsync("storage.summary", new { scanId = scan }, ct).ConfigureAwait(false);

        var kinds = d.FileKinds.Select(k =>
        {
            // Nothing measured tells the caller nothing; keep the kind as it was.
            var (count, bytes, _, measured) = Row(summary, "byCategory", "category", k.Category);
            // Both count and size are replaced together, and only when the category was found in
            // the summary.
            return measured ? k with { Bytes = bytes, Files = count } : k;
        }).ToList();

        // Only the first 24 folders are sized, concurrently; the rest are appended unchanged in
        // their original order.
        var folders = await Task.WhenAll(d.Folders.Take(24).Select(async f =>
        {
            var (_, bytes, _, measured) = await MeasureAsync(IgnoreKind.Path, f.Path, scan, null, ct).ConfigureAwait(false);
            // Only a measured, non-empty size replaces what the probe found.
            return measured && bytes > 0 ? f with { Bytes = bytes } : f;
        })).ConfigureAwait(false);

        return d with { FileKinds = kinds, Folders = folders.Concat(d.Folders.Skip(24)).ToList() };
    }

    // ---- backup and bulk restore ----

    // The most recent guide runs, kept so each can be undone. One file replaced whole:
    // it is a handful of small records from a single writer.
    private sealed record GuideBatch(string Id, DateTime CreatedUtc, List<string> Created, List<PriorState> Updated);

    private sealed record PriorState(string Id, IgnoreMode Mode, string? Note, string? Label);

    private string BatchFile => Path.Combine(_services.Paths.Root, "ignore-guide.json");

    private List<GuideBatch>? _batches;

    private readonly object _batchGate = new();

    /// <summary>
    /// Bulk changes fire many events; while one runs, only its end is announced.
    ///
    /// A count, not a flag: a bulk change opened inside another must not announce the
    /// outer one's intermediate states.
    /// </summary>
    private int _batching;
    private bool _changedWhileBatching;

    private sealed class BatchScope : IDisposable
    {
        private readonly IgnoreRpc _owner;
        private int _done;

        public BatchScope(IgnoreRpc owner)
        {
            _owner = owner;
            Interlocked.Increment(ref owner._batching);
        }

        public void Dispose()
        {
            // Dispose may be called more than once; the exchange makes the second call a no-op so
            // the shared count is decremented only once per scope.
            if (Interlocked.Exchange(ref _done, 1) == 1) return;
            // Only the scope that brings the count back to zero announces, and only when something
            // changed while it was open; nested scopes stay silent.
            if (Interlocked.Decrement(ref _owner._batching) == 0 && _owner._changedWhileBatching)
            {
                _owner._changedWhileBatching = false;
                _owner._router?.Emit("ignore.changed", _owner._list.Entries);
            }
        }
    }

    // Limits on one batch and on the runs kept for undo.
    private const int MaxBatchEntries = 500;
    private const int KeptBatches = 10;

    // JSON-RPC internal error.
    private const int InternalError = -32603;

    /// <summary>
    /// Add many entries in one go, as one undoable change.
    ///
    /// Every entry is normalized before anything is written, so a batch with one unacceptable
    /// entry changes nothing; and every add returns its own prior state, so the whole batch can be
    /// put back exactly, not only undone when it happened to create the entries.
    /// </summary>
    private IgnoreAddManyResult AddMany(IgnoreAddManyRequest? p)
    {
        Platform.RequireSameUser("Adding to the ignore list");
        // Whitespace-only sources fall back to "ignore guide"; others are trimmed.
        var source = string.IsNullOrWhiteSpace(p?.Source) ? "ignore guide" : p!.Source!.Trim();
        var entries = p?.Entries ?? [];
        if (entries.Count == 0) throw RpcException.InvalidParams("Choose at least one thing to leave alone.");
        if (entries.Count > MaxBatchEntries)
            throw RpcException.InvalidParams($"That is too many entries to add at once (the limit is {MaxBatchEntries}).");

        lock (_batchGate)
        {
            var wanted = new Dictionary<string, IgnoreAddRequest>(StringComparer.Ordinal);
            var order = new List<string>();
            try
            {
                foreach (var raw in entries)
                {
                    // Normalizing every entry before any write means one invalid entry throws here
                    // and nothing is added.
                    var n = IgnoreNormalizer.Normalize(raw);
                    var key = IgnoreNormalizer.Key(n.Kind, n.Namespace, n.Value);
                    // Duplicates by key keep the position of their first appearance but the values
                    // of their last; for example A, B, A' gives order A, B with A' stored.
                    if (!wanted.ContainsKey(key)) order.Add(key);
                    // The batch source fills in only for entries that carry none of their own.
                    wanted[key] = n with { Source = string.IsNullOrWhiteSpace(n.Source) ? source : n.Source };
                }
            }
            catch (RpcException ex)
            {
                _services.Audit.Append("ignore.addMany", $"{entries.Count} entries", AuditOutcome.Failure, detail: ex.Message);
                throw;
            }

            var existing = _list.Entries.Select(e => IgnoreNormalizer.Key(e.Kind, e.Namespace, e.Value)).ToHashSet(StringComparer.Ordinal);
            // Only keys not already on the list count toward the size limit; existing ones are
            // updates.
            var added = order.Count(k => !existing.Contains(k));
            if (_list.Entries.Count + added > IgnoreList.MaxEntries)
            {
                var msg = $"The ignore list is full ({IgnoreList.MaxEntries:N0} entries). Remove some entries or use a pattern to cover several at once.";
                _services.Audit.Append("ignore.addMany", $"{entries.Count} entries", AuditOutcome.Failure, detail: msg);
                throw RpcException.InvalidParams(msg);
            }

            var batch = new GuideBatch(
                "gb-" + Guid.NewGuid().ToString("N")[..10],
                DateTime.UtcNow, [], []);
            var added_entries = new List<IgnoreEntry>(order.Count);
            // The scope covers the whole AddRange, so listeners hear one change when it ends, even
            // if it throws.
            using (new BatchScope(this))
            {
                try
                {
                    foreach (var (entry, created, prior) in _list.AddRange(order.Select(k => wanted[k]).ToList()))
                    {
                        if (created) batch.Created.Add(entry.Id);
                        else if (prior != null) batch.Updated.Add(new PriorState(prior.Id, prior.Mode, prior.Note, prior.Label));
                        added_entries.Add(entry);
                    }
                }
                // A full disk or a locked file lands here rather than as a generic
                // transport error, so the window gets a sentence instead of nothing.
                catch (Exception ex)
                {
                    var message = ex is RpcException known
                        ? known.Message
                        : $"The ignore list could not be updated: {ex.Message}";
                    _services.Audit.Append("ignore.addMany", $"{entries.Count} entries",
                        AuditOutcome.Failure, detail: message);
                    if (ex is RpcException) throw;
                    // Unexpected failures, such as I/O errors, are turned into an internal-error
                    // reply carrying the sentence, while RpcExceptions keep their own code.
                    throw new RpcException(InternalError, message);
                }
            }

            // The batch is remembered only after every add succeeded; a failed batch leaves no
            // undo record.
            Remember(batch);
            var detail = $"{batch.Created.Count} added, {batch.Updated.Count} updated from {source}: " +
                         string.Join("; ", added_entries.Take(5).Select(Describe)) +
                         (added_entries.Count > 5 ? $"; and {added_entries.Count - 5} more" : "");
            _services.Audit.Append("ignore.addMany", $"{added_entries.Count} entries", AuditOutcome.Success, detail: detail);

            return new IgnoreAddManyResult(added_entries, batch.Id);
        }
    }

    /// <summary>
    /// Remove a collection that was applied earlier.
    ///
    /// Two kinds of damage are undone separately: an entry that did not exist before is removed,
    /// and an entry that did is set back as it was, mode and note included. Removing everything
    /// by id would lose the note and mode the user had chosen for something they already had.
    /// </summary>
    private IgnoreRemoveBatchResult RemoveBatch(IgnoreRemoveBatchRequest? p)
    {
        Platform.RequireSameUser("Changing the ignore list");
        if (string.IsNullOrWhiteSpace(p?.BatchId)) throw RpcException.InvalidParams("Choose which guide run to undo.");

        lock (_batchGate)
        {
            var batch = Batches().FirstOrDefault(b => b.Id == p.BatchId)
                        ?? throw RpcException.NotFound("That guide run");

            int removed, restored;
            try
            {
                // The scope is disposed before the catch runs, so a change event goes out even
                // when the rollback fails partway.
                using var _suppress = new BatchScope(this);
                (removed, restored) = Rollback(batch);
            }
            catch (Exception ex)
            {
                var message = ex is RpcException known
                    ? known.Message
                    : $"The ignore list could not be updated: {ex.Message}";
                _services.Audit.Append("ignore.removeBatch", batch.Id, AuditOutcome.Failure,
                    detail: "Could not undo an ignore guide run: " + message);
                if (ex is RpcException) throw;
                throw new RpcException(InternalError, message);
            }

            // The run is dropped from the undo history only after a successful rollback, so a
            // failed undo can be tried again.
            Batches().Remove(batch);
            SaveBatches();
            _services.Audit.Append("ignore.removeBatch", $"{removed + restored} entries", AuditOutcome.Success,
                detail: $"Undid an ignore guide run: {removed} removed, {restored} put back as they were");
            return new IgnoreRemoveBatchResult(removed, restored);
        }
    }

    private (int Removed, int PutBack) Rollback(GuideBatch batch)
    {
        // Remove reports what it actually removed, which is what the user is told removed.
        var removed = _list.Remove(batch.Created).Count;

        // Restore what was there before. An entry removed since is not put back over
        // the user's later decision: it is skipped.
        var restored = 0;
        foreach (var prior in batch.Updated)
        {
            // An entry the user removed after the run is skipped and not counted as restored.
            if (_list.Get(prior.Id) is null) continue;
            _list.Update(prior.Id, prior.Mode, prior.Note ?? "", prior.Label);
            restored++;
        }
        return (removed, restored);
    }

    private List<GuideBatch> Batches()
    {
        // The history is read from disk once and then held in memory; an unreadable file starts an
        // empty history and is not overwritten until the next save.
        if (_batches is not null) return _batches;
        _batches = [];
        try
        {
            if (File.Exists(BatchFile))
                _batches = JsonSerializer.Deserialize<List<GuideBatch>>(File.ReadAllText(BatchFile), RpcJson.Options) ?? [];
        }
        catch (Exception ex)
        {
            Log.Debug($"The ignore guide history could not be read: {ex.Message}");
        }
        return _batches;
    }

    private void Remember(GuideBatch batch)
    {
        var list = Batches();
        list.Add(batch);
        // Only the newest KeptBatches runs are kept; the oldest are dropped from the front, for
        // example 12 runs leave the last 10.
        if (list.Count > KeptBatches) list.RemoveRange(0, list.Count - KeptBatches);
        SaveBatches();
    }

    private void SaveBatches()
    {
        try
        {
            Directory.CreateDirectory(_services.Paths.Root);
            var tmp = BatchFile + ".tmp";
            // Writing a temporary file and moving it over the old one means a crash mid-write
            // leaves the previous history intact.
            File.WriteAllText(tmp, JsonSerializer.Serialize(Batches(), RpcJson.Options));
            File.Move(tmp, BatchFile, true);
        }
        catch (Exception ex)
        {
            Log.Debug($"The ignore guide history could not be saved: {ex.Message}");
        }
    }
}
