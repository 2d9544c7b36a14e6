using CydeLix.Core;
using CydeLix.Core.Jobs;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;
using CydeLix.Core.Safety;
using CydeLix.Engines.Duplicates.Internal;
using CydeLix.Engines.Duplicates.Resolve;
using CydeLix.Engines.Duplicates.Results;
using CydeLix.Engines.Duplicates.Scanning;

namespace CydeLix.Engines.Duplicates;

/// <summary>
/// Hosts the "duplicates" RPC commands and keeps the scans they read. A scan runs in the
/// background, reporting "duplicates.progress" and ending with "duplicates.complete"; its groups
/// stay readable through "duplicates.results" and resolvable through "duplicates.resolve" (a job,
/// undone through the journal's Duplicates handler) until newer scans push it out.
/// </summary>
public sealed class DuplicatesModule : IRpcModule
{
    /// <summary>Finished scans kept in memory; older ones are dropped and must be run again.</summary>
    private const int MaxSessions = 3;
    private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(250);

    private readonly AppServices _services;
    private readonly DuplicateResolver _resolver;
    // A running scan is pinned, so starting new scans never drops one that is still working.
    private readonly LruCache<string, ScanSession> _sessions =
        new(MaxSessions, isPinned: s => s.IsRunning, comparer: StringComparer.Ordinal);

    public DuplicatesModule(AppServices services)
    {
        _services = services;
        _resolver = new DuplicateResolver(services);
    }

    public string Name => "duplicates";

    public void Register(RpcRouter router)
    {
        router.Register<DuplicateScanRequest, ScanHandle>("duplicates.scan", (req, _) => Task.FromResult(Scan(req)));
        router.RegisterVoid<ScanHandle>("duplicates.cancel", (h, _) => { Cancel(h.ScanId); return Task.CompletedTask; });
        router.Register<DuplicateResultsRequest, DuplicateResults>("duplicates.results", (req, _) => Task.FromResult(Results(req)));
        router.Register<DuplicateResolveRequest, JobHandle>("duplicates.resolve", (req, _) => Task.FromResult(Resolve(req)));
        // The journal hands a reverted resolve back here, which restores its quarantine batch.
        _services.Undo?.RegisterHandler(UndoKind.Duplicates, _resolver.UndoAsync);
    }

    private ScanHandle Scan(DuplicateScanRequest req)
    {
        var options = ResolvedScanOptions.From(req.Options);
        var session = new ScanSession(Guid.NewGuid().ToString("N"), req.Roots, options);
        _sessions.Set(session.Id, session);
        var scanner = new DuplicateScanner(new PathFilter(options, _services.Paths),
            new RouterVolumeConcurrencyProvider(_services.Router));
        // The scan stops on its own cancel or on app shutdown.
        var linked = CancellationTokenSource.CreateLinkedTokenSource(session.Cts.Token, _services.Shutdown);
        session.Task = Task.Run(() => RunAsync(session, scanner, linked));
        return new ScanHandle { ScanId = session.Id };
    }

    private async Task RunAsync(ScanSession session, DuplicateScanner scanner, CancellationTokenSource linked)
    {
        using var progressStop = new CancellationTokenSource();
        var progress = EmitProgressAsync(session, progressStop.Token);
        try
        {
            Log.Info($"Duplicate scan {session.Id} started: {string.Join(", ", session.Roots)}");
            await scanner.RunAsync(session, linked.Token).ConfigureAwait(false);
            session.MarkCompleted();
            Log.Info($"Duplicate scan {session.Id} completed: {session.GroupsFound} groups ({session.PhaseSummary()})");
        }
        catch (OperationCanceledException) when (linked.IsCancellationRequested)
        {
            session.MarkCancelled();
        }
        catch (Exception e)
        {
            session.MarkFailed("The duplicate scan failed: " + e.Message);
            Log.Error($"Duplicate scan {session.Id} failed", e);
        }
        finally
        {
            progressStop.Cancel();
            await progress.ConfigureAwait(false);
            linked.Dispose();
        }

        _services.Router.Emit("duplicates.progress", session.Snapshot());
        // Sent however the scan ended, with what it found; CompletedUtc stays null unless it
        // finished. The totals are those duplicates.results gives, the first page included.
        _services.Router.Emit("duplicates.complete", Page(session, new DuplicateResultsRequest { ScanId = session.Id }));
    }

    private async Task EmitProgressAsync(ScanSession session, CancellationToken stop)
    {
        try
        {
            using var timer = new PeriodicTimer(ProgressInterval);
            while (await timer.WaitForNextTickAsync(stop).ConfigureAwait(false))
                _services.Router.Emit("duplicates.progress", session.Snapshot());
        }
        catch (OperationCanceledException)
        {
            // The scan ended.
        }
    }

    private void Cancel(string scanId)
    {
        // A scan that is unknown or already gone has nothing left to stop.
        if (_sessions.TryGet(scanId, out var session)) session.Cts.Cancel();
    }

    private DuplicateResults Results(DuplicateResultsRequest req) => Page(Get(req.ScanId), req);

    /// <summary>The ignore list is applied at read time, so rules changed after the scan count.</summary>
    private DuplicateResults Page(ScanSession session, DuplicateResultsRequest req) =>
        ResultPager.Page(session.Id, IgnoreView.Apply(session.Groups, _services.Ignore), req, session.CompletedUtc);

    private JobHandle Resolve(DuplicateResolveRequest req)
    {
        var session = Get(req.ScanId);
        // Planned before the job starts, so a selection with nothing to remove is refused to the
        // caller instead of failing as a job.
        var plans = DuplicateResolver.Plan(session, req, _services.Ignore);
        return _services.Jobs.Start(JobKind.Duplicates,
            ctx => _resolver.ExecuteAsync(ctx, session, plans, req.Quarantine));
    }

    private ScanSession Get(string scanId) =>
        _sessions.TryGet(scanId, out var session)
            ? session
            : throw RpcException.NotFound($"Duplicate scan {scanId}");
}
