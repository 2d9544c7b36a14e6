/*
 * Builds a safety guard, analyzer and executor from the shared services and an environment (the
 * Windows one unless another is passed in), and keeps a bounded list of analysis sessions behind a
 * lock. Callers start an analysis and get a handle. Once that session is no longer running, they
 * can fetch its results, item pages and an impact preview, or start an execution job. Each of
 * these reads goes through Completed, which rejects running, cancelled and failed sessions.
 * Ignored categories are filtered out of both the category list and every analysis. Shutdown
 * cancels unfinished sessions and waits a bounded time for each.
 */
using System.Linq;
using CydeLix.Core;
using CydeLix.Core.Jobs;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;
using CydeLix.Core.Safety;
using CydeLix.Core.Settings;
using CydeLix.Engines.Cleaner.Analysis;
using CydeLix.Engines.Cleaner.Execution;
using CydeLix.Engines.Cleaner.Platform;
using CydeLix.Engines.Cleaner.Rules;
using CydeLix.Engines.Cleaner.Safety;

namespace CydeLix.Engines.Cleaner;

/// <summary>The cleaner engine: analysis lifecycle, selection resolution, execution.</summary>
public sealed class CleanerEngine
{
    /// <summary>How many analyses the engine retains (bounded memory).</summary>
    public const int MaxRetainedAnalyses = 8;
    /// <summary>
    /// Used when an items request gives no limit; every limit is clamped into 1..MaxPageSize.
    /// </summary>
    public const int DefaultPageSize = 100;
    public const int MaxPageSize = 1000;

    private readonly AppServices _services;
    private readonly CleanerEnvironment _env;
    private readonly SafetyGuard _guard;
    private readonly Analyzer _analyzer;
    private readonly CleanExecutor _executor;
    /// <summary>
    /// Guards _sessions; Analyze, Find and StopAsync take it so none of them sees the list while it
    /// is being changed.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<AnalysisSession> _sessions = new();
    /// <summary>
    /// Set only after a registration succeeds, so a failed attempt is retried on the next call.
    /// </summary>
    private bool _undoRegistered;

    public CleanerEngine(AppServices services, CleanerEnvironment? env = null)
    {
        _services = services;
        _env = env ?? CleanerEnvironment.CreateWindows();
        // Passes a delegate instead of the current value, so the guard reads services.Ignore each
        // time it invokes it.
        _guard = new SafetyGuard(services.Paths, _env.Env, () => services.Ignore);
        _analyzer = new Analyzer(_env, new CategoryScanner(_env, _guard), services.Router);
        _executor = new CleanExecutor(services, _env, _guard);
    }

    public CleanerEnvironment Environment => _env;
    public SafetyGuard Guard => _guard;

    /// <summary>Registers the cleaner undo handler once.</summary>
    public void RegisterUndoHandler()
    {
        // Returns at once when already registered or when there is no undo service; after an
        // exception the flag stays false, so StartAsync tries again later.
        if (_undoRegistered || _services.Undo is null) return;
        try
        {
            _services.Undo.RegisterHandler(UndoKind.Clean, _executor.UndoAsync);
            _undoRegistered = true;
        }
        catch (Exception ex)
        {
            Log.Warn($"Cleaner undo handler could not be registered: {ex.Message}");
        }
    }

    public IReadOnlyList<CleanCategory> Categories()
    {
        var tier = _services.Settings.Current.SafetyTier;
        // Each non-ignored rule is mapped using the current safety tier and elevation state, so
        // the same rule can report different defaults from call to call.
        return _env.Catalog.Where(r => !_guard.IsCategoryIgnored(r.Id)).Select(r => ToCategory(r, tier, _env.IsElevated)).ToArray();
    }

    public static CleanCategory ToCategory(CleanRule r, SafetyTier tier, bool isElevated)
    {
        // True only when the rule needs elevation and the process lacks it; an elevated process
        // reports false even for rules that need elevation.
        var needsElevationNow = r.RequiresElevation && !isElevated;
        return new CleanCategory
        {
            Id = r.Id, Name = r.Name, Description = r.Description, Group = r.Group, RiskTier = r.RiskTier,
            // never pre-checked below the rule's minimum tier or when elevation is missing
            DefaultEnabled = r.IsCleanable && r.DefaultEnabled && tier >= r.MinSafetyTier && !needsElevationNow,
            RequiresElevation = needsElevationNow,
            Icon = r.Icon,
        };
    }

    public AnalyzeHandle Analyze(AnalyzeRequest request)
    {
        IReadOnlyList<CleanRule> rules;
        // Ids are matched case-insensitively and unknown ids are dropped silently while at least
        // one matches; the two checks separate "no such ids" from "all of them ignored".
        if (request.CategoryIds is { Length: > 0 } ids)
        {
            var wanted = new HashSet<string>(request.CategoryIds, StringComparer.OrdinalIgnoreCase);
            rules = _env.Catalog.Where(r => wanted.Contains(r.Id)).ToArray();
            if (rules.Count == 0) throw RpcException.InvalidParams("None of the requested category ids exist.");
            rules = rules.Where(r => !_guard.IsCategoryIgnored(r.Id)).ToArray();
            if (rules.Count == 0) throw RpcException.InvalidParams("Skipped: it is on your ignore list.");
        }
        else
        {
            rules = _env.Catalog.Where(r => !_guard.IsCategoryIgnored(r.Id)).ToArray();
        }
        // An explicit, non-empty category list or the Aggressive tier allows intermediate-risk
        // items; an empty array counts as no list.
        var intermediateAllowed = request.CategoryIds is { Length: > 0 } || _services.Settings.Current.SafetyTier == SafetyTier.Aggressive;
        var session = _analyzer.Start(rules, intermediateAllowed);
        // An omitted flag makes the session manual, which lets it be pinned against eviction.
        session.Background = request.Background ?? false;
        lock (_gate)
        {
            _sessions.Add(session);
            // bounded retention: background sessions are dropped first, then the oldest;
            // the newest manual analysis is never dropped.
            while (_sessions.Count > MaxRetainedAnalyses)
            {
                // Worked example: with nine sessions [M1, B1, M2, …] the newest manual one is
                // pinned and B1 is removed before the older M1. If every session is background,
                // pinned is null and the first one is removed.
                var pinned = _sessions.LastOrDefault(s => !s.Background);
                var victim = _sessions.FirstOrDefault(s => s.Background && !ReferenceEquals(s, pinned))
                             ?? _sessions.First(s => !ReferenceEquals(s, pinned));
                _sessions.Remove(victim);
                // never orphan a scan: stop the scanner of the dropped session
                try { victim.Cts.Cancel(); } catch { }
            }
        }
        Log.Info($"Cleaner analysis {session.Id} started for {rules.Count} categories");
        return new AnalyzeHandle { AnalysisId = session.Id };
    }

    public void Cancel(AnalyzeHandle handle)
    {
        var s = Find(handle.AnalysisId);
        // A finished session returns quietly, but a blank or unknown id still throws from Find.
        if (s.IsFinished) return; // idempotent
        try { s.Cts.Cancel(); } catch { }
    }

    public CleanResults Results(AnalyzeHandle handle)
    {
        var s = Completed(handle.AnalysisId);
        // A completed session with no results is reported with its stored error as a JSON-RPC
        // internal error.
        return s.Results ?? throw new RpcException(-32603, s.Error ?? "The analysis produced no results.");
    }

    public CleanItemsPage Items(CleanItemsRequest request)
    {
        var s = Completed(request.AnalysisId);
        var cat = s.FindCategory(request.CategoryId) ?? throw RpcException.NotFound($"Category {request.CategoryId}");
        // Example: Offset -5 becomes 0; Limit null becomes 100, Limit 0 becomes 1 and Limit 5000
        // becomes 1000. The returned total is the full item count of the category, not the page
        // size.
        var offset = Math.Max(0, request.Offset ?? 0);
        var limit = Math.Clamp(request.Limit ?? DefaultPageSize, 1, MaxPageSize);
        var page = cat.Items.Skip(offset).Take(limit).Select(i => i.ToDto(cat.Rule.Id)).ToArray();
        return new CleanItemsPage(page, cat.Items.Count);
    }

    public ImpactPreview Preview(PreviewRequest request)
    {
        var s = Completed(request.AnalysisId);
        var selection = request.Selection ?? throw RpcException.InvalidParams("A selection is required.");
        // The selection is resolved against the current clock value, and Execute does the same, so
        // both see the same rules.
        var resolved = SelectionResolver.Resolve(s, selection, _env.Clock());
        IReadOnlyList<DriveSpace> drives;
        // A failure to list drives falls back to an empty list, so the preview still builds.
        try { drives = _env.Drives.GetDrives(); }
        catch (Exception ex) { Log.Warn($"Drives unavailable for preview: {ex.Message}"); drives = Array.Empty<DriveSpace>(); }
        return PreviewBuilder.Build(resolved, drives, _env.IsElevated);
    }

    public JobHandle Execute(CleanExecuteRequest request)
    {
        var s = Completed(request.AnalysisId);
        var selection = request.Selection ?? throw RpcException.InvalidParams("A selection is required.");
        // Settings supply defaults only when no options are sent; any options sent replace both
        // settings entirely.
        var options = request.Options ?? new CleanExecuteOptions
        {
            Quarantine = _services.Settings.Current.QuarantineByDefault,
            CreateRestorePoint = _services.Settings.Current.AutoRestorePoint,
        };
        var resolved = SelectionResolver.Resolve(s, selection, _env.Clock());
        // Every check runs before _executor.Start, so a rejected request never creates a job.
        if (resolved.ItemCount == 0) throw RpcException.InvalidParams("The selection does not match any items of this analysis.");
        if (resolved.RequiresElevation && !_env.IsElevated)
        {
            // The error lists, once each, the names of the categories that have at least one item
            // needing elevation.
            var names = resolved.Categories.Where(c => c.Items.Any(i => i.NeedsElevation)).Select(c => c.Category.Rule.Name).Distinct().ToArray();
            throw RpcException.NeedsElevation("Cleaning " + string.Join(", ", names));
        }
        // Rather than falling back to permanent deletion, the request is refused and nothing is
        // removed.
        if (options.Quarantine && _services.Quarantine is null)
            throw RpcException.Unsupported("Quarantine is not available in this session, so nothing was removed. Turn quarantine off to delete permanently.");
        return _executor.Start(s, resolved, options, request.ParentJobId);
    }

    private AnalysisSession Completed(string analysisId)
    {
        var s = Find(analysisId);
        // Any status other than Running, Cancelled or Failed is treated as usable and returned.
        return s.Status switch
        {
            AnalysisStatus.Running => throw RpcException.Busy("The analysis is still running; wait for cleaner.complete."),
            AnalysisStatus.Cancelled => throw new RpcException(-32002, $"Analysis {s.Id} was cancelled before it completed, so its results are incomplete. Analyze again."),
            AnalysisStatus.Failed => throw new RpcException(-32603, $"Analysis {s.Id} failed: {s.Error ?? "unknown error"}. Analyze again."),
            _ => s,
        };
    }

    public AnalysisSession Find(string analysisId)
    {
        if (string.IsNullOrWhiteSpace(analysisId)) throw RpcException.InvalidParams("analysisId is required.");
        // Analysis ids match exactly, ordinal and case-sensitive, unlike category ids in Analyze.
        lock (_gate) return _sessions.FirstOrDefault(x => string.Equals(x.Id, analysisId, StringComparison.Ordinal))
            ?? throw RpcException.NotFound($"Analysis {analysisId}");
    }

    /// <summary>Best-effort shutdown: cancels running analyses.</summary>
    public async Task StopAsync()
    {
        List<AnalysisSession> running;
        // Takes a snapshot under the lock, then cancels and awaits outside it, so waiting does not
        // block other callers of _gate.
        lock (_gate) running = _sessions.Where(s => !s.IsFinished).ToList();
        foreach (var s in running) { try { s.Cts.Cancel(); } catch { } }
        foreach (var s in running)
        {
            if (s.Task is null) continue;
            // Each wait is capped at three seconds, so shutdown can take up to three seconds per
            // running session; timeouts and task faults are ignored.
            try { await s.Task.WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false); } catch { }
        }
    }
}
