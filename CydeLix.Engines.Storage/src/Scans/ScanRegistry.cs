using System.Runtime.InteropServices;
using CydeLix.Core.Files;
using CydeLix.Core.Ignore;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;
using CydeLix.Engines.Storage.Enumeration;
using CydeLix.Engines.Storage.Model;

namespace CydeLix.Engines.Storage.Scans;

/// <summary>
/// Tracks the engine's scan sessions: at most three are kept in memory at a time (the active
/// scan, the last scan and the one before live in RAM; older ones are evicted to make room
/// and must be re-enumerated). Scans run in the background and report progress as
/// "storage.progress" notifications; cancellation flows through CancellationTokenSource links.
/// </summary>
internal sealed class ScanRegistry
{
    public const int MaxLoaded = 3;
    private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(100);

    private readonly RpcRouter _router;
    private readonly IDirectoryLister _lister;
    private readonly ScanHistoryStore _history;
    private readonly int _workers;
    private readonly IIgnoreList _ignore;

    private readonly object _gate = new();
    private readonly Dictionary<string, ScanSession> _sessions = new(StringComparer.Ordinal);

    public ScanRegistry(RpcRouter router, IDirectoryLister lister, ScanHistoryStore history,
        int? workers = null, IIgnoreList? ignore = null)
    {
        _ignore = ignore!;
        _router = router;
        _lister = lister;
        _history = history;
        _workers = workers ?? Environment.ProcessorCount;
    }

    public IReadOnlyList<ScanSession> Sessions
    {
        get
        {
            lock (_gate) return _sessions.Values.ToArray();
        }
    }

    /// <summary>Validate the roots, evict the least valuable session if needed, and start a
    /// background scan. The returned session can be polled immediately.</summary>
    public ScanSession Start(ScanRequest request, CancellationToken shutdown)
    {
        var roots = NormalizeRoots(request.Roots);
        var session = new ScanSession
        {
            ScanId = $"scan-{Guid.NewGuid():N}".Substring(0, 17),
            Roots = roots,
            Options = request.Options,
        };

        lock (_gate)
        {
            // Eviction and insertion share one lock so concurrent starts cannot both pass the
            // count check and exceed MaxLoaded.
            EvictIfNeeded();
            _sessions[session.ScanId] = session;
        }

        // The scan stops on either its own cancel or engine shutdown. RunAsync disposes this
        // linked source when it ends.
        var linked = CancellationTokenSource.CreateLinkedTokenSource(session.Cts.Token, shutdown);
        session.Completion = Task.Run(async () => await RunAsync(session, linked).ConfigureAwait(false));
        return session;
    }

    public ScanSession Get(string scanId)
    {
        lock (_gate)
        {
            if (string.IsNullOrEmpty(scanId) || !_sessions.TryGetValue(scanId, out var session))
                throw RpcException.NotFound($"Scan {scanId}");
            session.Touch();
            return session;
        }
    }

    public ScanSession? TryGet(string scanId)
    {
        lock (_gate)
            return !string.IsNullOrEmpty(scanId) && _sessions.TryGetValue(scanId, out var s) ? s : null;
    }

    public ScanTree GetLoadedTree(string scanId)
    {
        lock (_gate)
        {
            if (string.IsNullOrEmpty(scanId) || !_sessions.TryGetValue(scanId, out var session))
                throw RpcException.NotFound($"Scan {scanId}");
            session.Touch();
            switch (session.State)
            {
                case ScanState.Running:
                    throw RpcException.Busy("The scan is still running. Wait for it to complete.");
                case ScanState.Cancelled:
                    throw new RpcException(-32002, "The scan was cancelled before it completed.");
                case ScanState.Failed:
                    throw new RpcException(-32002, "The scan failed: " + session.Error);
            }
            return session.Tree ?? throw RpcException.NotFound(
                $"Scan {scanId} is no longer loaded. Run the scan again.");
        }
    }

    /// <summary>Request cancellation of a running scan; returns false if it had already finished.</summary>
    public bool Cancel(string scanId)
    {
        var session = Get(scanId);
        // State is read without the gate, so the scan may finish right after this check; that
        // window is why Cancel may hit a disposed source.
        if (session.State != ScanState.Running) return false;
        try { session.Cts.Cancel(); }
        catch (ObjectDisposedException) { /* finished between the check and the cancel */ }
        return true;
    }

    /// <summary>Cancel every running scan and give the workers a short chance to stop.</summary>
    public async Task CancelAllAsync()
    {
        ScanSession[] sessions;
        lock (_gate) sessions = _sessions.Values.Where(s => s.State == ScanState.Running).ToArray();

        foreach (var session in sessions)
        {
            try { session.Cts.Cancel(); } catch { /* disposed */ }
        }

        // Waits up to five seconds for all cancelled scans; timeouts and scan faults are ignored
        // so shutdown continues.
        try { await Task.WhenAll(sessions.Select(s => s.Completion)).WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); }
        catch { /* best effort on shutdown */ }
    }

    /// <summary>
    /// Removal feedback from the host: cut the given paths out of any loaded scan result,
    /// then refresh the summary and history entry. Paths that are not in the tree are ignored.
    /// </summary>
    public void PruneLoaded(IReadOnlyList<string> removedPaths)
    {
        if (removedPaths.Count == 0) return;

        ScanSession[] sessions;
        // Only completed sessions with both a tree and a summary are pruned; running, cancelled
        // and failed sessions are left alone.
        lock (_gate) sessions = _sessions.Values
            .Where(s => s.State == ScanState.Completed && s.Tree is not null && s.Summary is not null)
            .ToArray();

        foreach (var session in sessions)
        {
            // Tree and summary are read again outside the gate because eviction can null the tree
            // after the snapshot.
            var tree = session.Tree;
            var old = session.Summary;
            if (tree is null || old is null) continue;

            try
            {
                var pruned = 0;
                foreach (var path in removedPaths)
                {
                    // Skip paths outside this scan's roots.
                    if (!session.Roots.Any(root => PathUtil.IsSameOrUnder(path, root))) continue;
                    if (tree.Prune(path)) pruned++;
                }
                // When nothing matched, the summary and history are left untouched, so an
                // unrelated removal writes nothing to disk.
                if (pruned == 0) continue;

                var fresh = SummaryBuilder.Build(
                    tree, session.ScanId, session.Roots, old.StartedUtc,
                    old.CompletedUtc ?? DateTime.UtcNow, old.ErrorCount, old.ElapsedMs, CancellationToken.None);
                // IgnoredCount is copied by hand because the builder does not take it.
                fresh = fresh with { IgnoredCount = old.IgnoredCount };
                session.Summary = fresh;
                _history.Save(fresh);
                Log.Info($"Storage scan {session.ScanId}: {pruned} removed path(s) pruned; " +
                         $"{ByteSize.Format(fresh.TotalBytes, 1)} in {fresh.FileCount:N0} files remain.");
            }
            catch (Exception ex)
            {
                Log.Warn($"Storage scan {session.ScanId} could not be pruned after a removal: {ex.Message}");
            }
        }
    }

    /// <summary>Summary of a scan that has finished (in memory, or restored from disk).</summary>
    public ScanSummary GetSummary(string scanId)
    {
        var session = TryGet(scanId);
        if (session is not null)
        {
            session.Touch();
            if (session.State == ScanState.Running)
                throw RpcException.Busy("The scan is still running. Wait for it to complete.");
            // A cancelled or failed session has no summary, so this falls through to history,
            // which may hold an earlier save of the same id.
            if (session.Summary is not null)
                return session.Summary;
        }

        return _history.TryLoad(scanId) ?? throw RpcException.NotFound($"Scan {scanId}");
    }

    /// <summary>All known scans, newest first: finished and loaded sessions plus on-disk history.</summary>
    public IReadOnlyList<ScanHistoryEntry> History()
    {
        var byId = new Dictionary<string, ScanHistoryEntry>(StringComparer.Ordinal);

        foreach (var session in Sessions)
        {
            if (session.State == ScanState.Completed && session.Summary is not null)
                byId[session.ScanId] = ToEntry(session.Summary, isLoaded: session.Tree is not null);
        }

        // TryAdd keeps the in-memory entry when an id is in both places, so IsLoaded reflects
        // whether the tree is still in RAM.
        foreach (var summary in _history.LoadAll())
            byId.TryAdd(summary.ScanId, ToEntry(summary, isLoaded: false));

        return byId.Values.OrderByDescending(e => e.StartedUtc).ToArray();
    }

    private static ScanHistoryEntry ToEntry(ScanSummary s, bool isLoaded) => new()
    {
        ScanId = s.ScanId,
        Roots = s.Roots,
        StartedUtc = s.StartedUtc,
        TotalBytes = s.TotalBytes,
        FileCount = s.FileCount,
        IsLoaded = isLoaded,
    };

    /// <summary>
    /// Keep fewer than <see cref="MaxLoaded"/> sessions by evicting, in order: the least recently
    /// used session that is not running; otherwise (everything is a scan) the least recently used
    /// running scan, which is cancelled.
    /// </summary>
    private void EvictIfNeeded()
    {
        // Start calls this under the gate before adding, so the loop runs until there is room for
        // one more; with MaxLoaded 3, at most two remain here.
        while (_sessions.Count >= MaxLoaded)
        {
            // Finished sessions sort before running ones, then oldest access first, so a running
            // scan is chosen only when every loaded session is running.
            var victim = _sessions.Values
                .OrderBy(s => s.State == ScanState.Running ? 1 : 0)
                .ThenBy(s => Interlocked.Read(ref s.LastAccessTicks))
                .First();

            if (victim.State == ScanState.Running)
            {
                Log.Info($"Storage scan {victim.ScanId} cancelled to make room for a new scan");
                // Cancel can race with the scan finishing and its sources being disposed, so the
                // exception is swallowed and the session is removed either way.
                try { victim.Cts.Cancel(); } catch { /* disposed */ }
            }

            _sessions.Remove(victim.ScanId);
            // Dropping the tree frees the result even if a caller still holds the session object;
            // its state, summary and history entry are kept.
            victim.Tree = null;
        }
    }

    private async Task RunAsync(ScanSession session, CancellationTokenSource linked)
    {
        var token = linked.Token;
        using var progressStop = new CancellationTokenSource();
        var progressTask = EmitProgressLoopAsync(session, progressStop.Token);
        try
        {
            Log.Info($"Storage scan {session.ScanId} started: {string.Join(", ", session.Roots)}");
            var tree = await new ParallelEnumerator(_lister, _workers, _ignore)
                .RunAsync(session.Roots, session.Options, session.Counters, token).ConfigureAwait(false);
            session.Tree = tree;
            // Each phase start is taken from the session stopwatch, so the completion log can give
            // per-phase durations as differences.
            var aggregateStart = session.Stopwatch.ElapsedMilliseconds;

            session.Phase = ScanPhase.Aggregating;
            // PhaseProgress is reset before each phase's first notification so a listener never
            // sees the previous phase's count.
            Interlocked.Exchange(ref session.PhaseProgress, 0);
            _router.Emit("storage.progress", session.Snapshot());
            TreeAggregator.Aggregate(tree, token,
                done => Interlocked.Exchange(ref session.PhaseProgress, done));
            var indexStart = session.Stopwatch.ElapsedMilliseconds;

            session.Phase = ScanPhase.Indexing;
            Interlocked.Exchange(ref session.PhaseProgress, 0);
            _router.Emit("storage.progress", session.Snapshot());
            TreeIndexer.Index(tree, token,
                done => Interlocked.Exchange(ref session.PhaseProgress, done));
            var summarizeStart = session.Stopwatch.ElapsedMilliseconds;

            var completed = DateTime.UtcNow;
            var summary = SummaryBuilder.Build(
                tree, session.ScanId, session.Roots, session.StartedUtc, completed,
                session.Counters.Errors, session.Stopwatch.ElapsedMilliseconds, token);
            session.Stopwatch.Stop();
            // The stopwatch is stopped after summarizing so ElapsedMs also covers building the
            // summary.
            summary = summary with { ElapsedMs = session.Stopwatch.ElapsedMilliseconds };
            // A zero ignored count is stored as null rather than 0.
            summary = summary with { IgnoredCount = session.Counters.Ignored > 0 ? session.Counters.Ignored : null };
            session.Summary = summary;
            session.State = ScanState.Completed;
            // State is already Completed, so the emitter would also exit on its next tick;
            // cancelling now means no progress notification follows "storage.complete".
            progressStop.Cancel(); // stop the progress emitter before the completion notification
            _history.Save(summary);

            Log.Info($"Storage scan {session.ScanId} completed: {summary.FileCount:N0} files, " +
                     $"{summary.DirCount:N0} folders, {ByteSize.Format(summary.TotalBytes, 1)} in {summary.ElapsedMs:N0} ms " +
                     $"(enumerate {aggregateStart:N0}, aggregate {indexStart - aggregateStart:N0}, " +
                     $"index {summarizeStart - indexStart:N0}, summarize {summary.ElapsedMs - summarizeStart:N0}; {summary.ErrorCount} errors)");
            _router.Emit("storage.complete", summary);
        }
        catch (OperationCanceledException)
        {
            session.State = ScanState.Cancelled;
            session.Error = "The scan was cancelled.";
            // A partial tree is discarded, so GetLoadedTree reports cancellation or failure
            // instead of serving incomplete data.
            session.Tree = null;
            session.Stopwatch.Stop();
            progressStop.Cancel();
            Log.Info($"Storage scan {session.ScanId} cancelled after {session.Stopwatch.ElapsedMilliseconds:N0} ms");
            _router.Emit("storage.error", new { scanId = session.ScanId, message = session.Error });
        }
        catch (Exception ex)
        {
            session.State = ScanState.Failed;
            // RpcException messages go to the host as they are; other exceptions get a prefix.
            session.Error = ex is RpcException rpc ? rpc.Message : "The scan failed: " + ex.Message;
            session.Tree = null;
            session.Stopwatch.Stop();
            progressStop.Cancel();
            Log.Error($"Storage scan {session.ScanId} failed", ex);
            _router.Emit("storage.error", new { scanId = session.ScanId, message = session.Error });
        }
        finally
        {
            // The emitter is awaited before the linked source is disposed so no progress emit
            // outlives the run.
            try { await progressTask.ConfigureAwait(false); } catch { /* best effort */ }
            linked.Dispose();
        }
    }

    /// <summary>Emit a progress notification every <see cref="ProgressInterval"/> until <paramref name="stop"/> fires.</summary>
    private async Task EmitProgressLoopAsync(ScanSession session, CancellationToken stop)
    {
        try
        {
            using var timer = new PeriodicTimer(ProgressInterval);
            while (await timer.WaitForNextTickAsync(stop).ConfigureAwait(false))
            {
                // Stops as soon as the scan leaves Running, even if the stop token has not fired
                // yet.
                if (session.State != ScanState.Running) break;
                _router.Emit("storage.progress", session.Snapshot());
            }
        }
        catch (OperationCanceledException)
        {
            // Normal shutdown of the emitter.
        }
        catch (Exception ex)
        {
            Log.Warn("Scan progress emitter stopped: " + ex.Message);
        }
    }

    /// <summary>
    /// Validate, normalize and dedupe the requested roots: every root must exist (drives that
    /// are mapped but not ready are reported clearly), nested roots are collapsed so no folder
    /// is counted twice, and duplicates/case variants are removed.
    /// </summary>
    internal static IReadOnlyList<string> NormalizeRoots(string[]? roots)
    {
        if (roots is null || roots.Length == 0)
            throw RpcException.InvalidParams("Choose at least one drive or folder to scan.");

        var normalized = new List<string>();
        foreach (var raw in roots)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            // Network paths are rejected before normalization, so a UNC root never reaches
            // Directory.Exists.
            if (PathUtil.IsNetworkPath(raw))
                throw RpcException.InvalidParams(
                    $"'{raw.Trim()}' is a network path. CydeLix scans local drives and folders only; " +
                    "map the share to a drive letter if you want to browse it.");
            string full = PathUtil.Normalize(raw);

            if (!Directory.Exists(full))
            {
                // A missing drive root is reported as "not ready", using its first two characters
                // as the drive name.
                if (PathUtil.IsDriveRoot(full))
                    throw RpcException.InvalidParams($"Drive {full[..2]} is not ready.");
                throw RpcException.InvalidParams($"The folder '{raw}' does not exist.");
            }

            // Duplicates are compared case-insensitively, so "C:\Data" and "c:\data" count as one
            // root.
            if (!normalized.Any(n => n.Equals(full, StringComparison.OrdinalIgnoreCase)))
                normalized.Add(full);
        }

        // Reached when every entry was blank or whitespace.
        if (normalized.Count == 0)
            throw RpcException.InvalidParams("Choose at least one drive or folder to scan.");

        // Collapse nested roots: keep only roots that no other root contains.
        return normalized
            .Where(r => !normalized.Any(o => !ReferenceEquals(o, r) && PathUtil.IsSameOrUnder(r, o)))
            .ToList();
    }
}
