/*
 * Exposes the storage engine over RPC under "storage." method names: drives, scan start and
 * cancel, queries over a loaded scan tree, history, and archive and delete jobs. One ScanRegistry
 * owns scans and their history store, and both jobs share a PathGuard. The archive undo handler is
 * registered at most once, from Register or StartAsync, and StopAsync cancels all scans.
 */
using System.IO.Compression;
using CydeLix.Core;
using CydeLix.Core.Files;
using CydeLix.Core.Jobs;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;
using CydeLix.Core.Safety;
using CydeLix.Engines.Storage.Enumeration;
using CydeLix.Engines.Storage.Jobs;

namespace CydeLix.Engines.Storage;

/// <summary>
/// Input for storage.archive; Mode defaults to Move, and DeleteOriginals stays null unless the
/// caller sets it.
/// </summary>
public sealed record ArchiveRequest
{
    public string[] Paths { get; init; } = Array.Empty<string>();
    public string Destination { get; init; } = "";
    public ArchiveMode Mode { get; init; } = ArchiveMode.Move;
    public bool? DeleteOriginals { get; init; }
}

/// <summary>
/// Input for storage.delete; Quarantine is on unless the caller turns it off.
/// </summary>
public sealed record DeleteRequest
{
    public string[] Paths { get; init; } = Array.Empty<string>();
    public bool Quarantine { get; init; } = true;
}

public sealed class StorageModule : IRpcModule
{
    private readonly AppServices _services;
    private readonly Scans.ScanRegistry _scans;
    private readonly Drives.DriveService _drives;
    private readonly PathGuard _guard;
    private readonly DeleteJob _delete;
    private readonly ArchiveJob _archive;
    /// <summary>
    /// Holds 0 or 1, set through Interlocked so the undo handler is registered at most once even if
    /// Register and StartAsync race.
    /// </summary>
    private int _undoRegistered;

    public StorageModule(AppServices services)
        : this(services, new Win32DirectoryLister(), new Drives.WmiPhysicalDiskProvider()) { }

    /// <summary>
    /// Lets the lister, disk provider and worker count be supplied directly; a null worker count is
    /// passed on to ScanRegistry unchanged.
    /// </summary>
    internal StorageModule(AppServices services, IDirectoryLister lister,
        Drives.IPhysicalDiskProvider disks, int? workers = null)
    {
        _services = services;
        _scans = new Scans.ScanRegistry(services.Router, lister, new Scans.ScanHistoryStore(services.Paths.Scans),
            workers, services.Ignore);
        _drives = new Drives.DriveService(disks, null);
        _guard = new PathGuard(services.Paths, null, null, services.Ignore);
        // Both jobs receive the registry's PruneLoaded as a callback.
        _delete = new DeleteJob(services, _guard, _scans.PruneLoaded);
        _archive = new ArchiveJob(services, _guard, _scans.PruneLoaded);
    }

    public string Name => "storage";

    internal Scans.ScanRegistry Scans => _scans;
    internal ArchiveJob ArchiveJob => _archive;

    public void Register(RpcRouter router)
    {
        router.Register<IReadOnlyList<DriveInfoDto>>("storage.drives", _ => Task.FromResult(_drives.GetDrives()));
        router.Register<ScanRequest, ScanHandle>("storage.scan", (p, _) => Task.FromResult(Scan(p)));
        router.RegisterVoid<ScanHandle>("storage.cancel", (p, _) => { Cancel(p.ScanId); return Task.CompletedTask; });
        router.Register<GetNodeRequest, StorageNode>("storage.getNode", (p, _) => Task.FromResult(GetNode(p)));
        router.Register<ScanHandle, ScanSummary>("storage.summary", (p, _) => Task.FromResult(Summary(p.ScanId)));
        router.Register<LargeFilesRequest, FileEntry[]>("storage.largeFiles", (p, _) => Task.FromResult(LargeFiles(p)));
        router.Register<OldFilesRequest, FileEntry[]>("storage.oldFiles", (p, _) => Task.FromResult(OldFiles(p)));
        router.Register<SearchRequest, FileEntry[]>("storage.search", (p, _) => Task.FromResult(Search(p)));
        router.Register<IReadOnlyList<ScanHistoryEntry>>("storage.history", _ => Task.FromResult(History()));
        router.Register<ArchiveRequest, JobHandle>("storage.archive", (p, _) => Task.FromResult(Archive(p)));
        router.Register<DeleteRequest, JobHandle>("storage.delete", (p, _) => Task.FromResult(Delete(p)));
        // Also attempted in StartAsync; the flag makes the later call return without registering
        // again.
        RegisterUndoHandler();
    }

    public Task StartAsync(CancellationToken ct)
    {
        RegisterUndoHandler();
        // A separate store over the same directory, with its own cache and lock, trims old
        // summaries at start-up; any failure is ignored.
        try { new Scans.ScanHistoryStore(_services.Paths.Scans).Prune(); } catch { }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Cancels every scan the registry holds and waits for that to complete.
    /// </summary>
    public async Task StopAsync() => await _scans.CancelAllAsync().ConfigureAwait(false);

    internal ScanHandle Scan(ScanRequest request)
    {
        var session = _scans.Start(request, _services.Shutdown);
        return new ScanHandle(session.ScanId);
    }

    internal void Cancel(string scanId) => _scans.Cancel(scanId);

    /// <summary>
    /// The ignore filter is created at each call, so changed ignore settings apply to the next
    /// query without rescanning.
    /// </summary>
    internal StorageNode GetNode(GetNodeRequest request) =>
        Queries.NodeQuery.GetNode(_scans.GetLoadedTree(request.ScanId), request.Path, request.Depth, request.MaxChildren,
            Filtering.IgnoreFilter.Create(_services.Ignore));

    internal ScanSummary Summary(string scanId) => _scans.GetSummary(scanId);

    internal FileEntry[] LargeFiles(LargeFilesRequest request) =>
        Queries.FileQueries.LargeFiles(_scans.GetLoadedTree(request.ScanId), request.MinBytes, request.Limit, request.Category,
            Filtering.IgnoreFilter.Create(_services.Ignore));

    /// <summary>
    /// A null UseAccessTime is treated as false, and the current UTC time is passed as the
    /// reference for age.
    /// </summary>
    internal FileEntry[] OldFiles(OldFilesRequest request) =>
        Queries.FileQueries.OldFiles(_scans.GetLoadedTree(request.ScanId), request.OlderThanDays, request.Limit,
            request.MinBytes, request.UseAccessTime ?? false, DateTime.UtcNow, Filtering.IgnoreFilter.Create(_services.Ignore));

    internal FileEntry[] Search(SearchRequest request) =>
        Queries.FileQueries.Search(_scans.GetLoadedTree(request.ScanId), request.Query, request.Limit,
            Filtering.IgnoreFilter.Create(_services.Ignore));

    internal IReadOnlyList<ScanHistoryEntry> History() => _scans.History();

    internal JobHandle Archive(ArchiveRequest request) => _archive.Start(request);

    internal JobHandle Delete(DeleteRequest request) => _delete.Start(request);

    internal Task<UndoHandlerResult> UndoArchiveAsync(UndoEntry entry, IReadOnlyList<UndoStep> steps, CancellationToken ct) =>
        _archive.UndoAsync(entry, steps, ct);

    private void RegisterUndoHandler()
    {
        // Returns when there is no undo service or the flag was already 1; Exchange sets it in the
        // same step, so only one caller proceeds.
        if (_services.Undo is null || Interlocked.Exchange(ref _undoRegistered, 1) == 1) return;
        try
        {
            _services.Undo.RegisterHandler(UndoKind.Archive,
                (entry, steps, _, ct) => _archive.UndoAsync(entry, steps, ct));
        }
        catch (Exception ex)
        {
            // Clearing the flag after a failed registration lets a later Register or StartAsync
            // try again.
            Interlocked.Exchange(ref _undoRegistered, 0);
            Log.Warn("Storage could not register its archive undo handler: " + ex.Message);
        }
    }
}
