/*
 * Exposes the cleaner engine over RPC. Construction builds one engine, and Register maps each
 * cleaner.* method name to the matching synchronous engine call, wrapping its result in a
 * completed task. Lifecycle calls are forwarded to the engine. Undo registration is attempted in
 * both Register and StartAsync; the engine's flag turns the later attempt into a no-op once one
 * has succeeded.
 */
using CydeLix.Core;
using CydeLix.Core.Jobs;
using CydeLix.Core.Rpc;
using CydeLix.Core.Settings;
using CydeLix.Engines.Cleaner.Platform;

namespace CydeLix.Engines.Cleaner;

/// <summary>The cleaner engine's sidecar module: registers the cleaner.* methods.</summary>
public sealed class CleanerModule : IRpcModule
{
    private readonly AppServices _services;
    private readonly CleanerEngine _engine;

    /// <summary>
    /// A null environment makes the engine fall back to its Windows environment.
    /// </summary>
    public CleanerModule(AppServices services) : this(services, null) { }

    public CleanerModule(AppServices services, CleanerEnvironment? environment)
    {
        _services = services;
        _engine = new CleanerEngine(services, environment);
    }

    public string Name => "cleaner";
    public CleanerEngine Engine => _engine;

    public void Register(RpcRouter router)
    {
        // cleaner.categories: every non-ignored catalogue entry with its UI-safe description
        router.Register<IReadOnlyList<CleanCategory>>("cleaner.categories", _ => Task.FromResult(_engine.Categories()));
        // Engine exceptions such as invalid parameters are thrown synchronously from these
        // lambdas, not returned as faulted tasks.
        router.Register<AnalyzeRequest, AnalyzeHandle>("cleaner.analyze", (p, _) => Task.FromResult(_engine.Analyze(p)));
        router.RegisterVoid<AnalyzeHandle>("cleaner.cancel", (p, _) => { _engine.Cancel(p); return Task.CompletedTask; });
        router.Register<AnalyzeHandle, CleanResults>("cleaner.results", (p, _) => Task.FromResult(_engine.Results(p)));
        router.Register<CleanItemsRequest, CleanItemsPage>("cleaner.items", (p, _) => Task.FromResult(_engine.Items(p)));
        router.Register<PreviewRequest, ImpactPreview>("cleaner.preview", (p, _) => Task.FromResult(_engine.Preview(p)));
        router.Register<CleanExecuteRequest, JobHandle>("cleaner.execute", (p, _) => Task.FromResult(_engine.Execute(p)));
        _engine.RegisterUndoHandler();
    }

    public Task StartAsync(CancellationToken ct)
    {
        // idempotent re-registration
        _engine.RegisterUndoHandler();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Shutdown cancels running analyses and waits a bounded time for each.
    /// </summary>
    public Task StopAsync() => _engine.StopAsync();
}
