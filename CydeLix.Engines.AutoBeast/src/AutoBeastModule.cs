/*
 * Builds a single AutoBeastEngine when constructed and publishes its operations to the RPC router
 * under names with the "autobeast." prefix, so each remote call maps straight onto one engine
 * method. Most handlers run a synchronous engine call and wrap its result in a completed Task.
 * Plan and preview return the engine's own task and receive the caller's cancellation token.
 * Register and StartAsync both set up the undo handler, StartAsync also loads the last map, and
 * StopAsync hands shutdown to the engine.
 */
namespace CydeLix.Engines.AutoBeast;

using System.Threading.Tasks;
using CydeLix.Core;
using CydeLix.Core.Rpc;
using CydeLix.Engines.AutoBeast.Catalog;
using CydeLix.Engines.AutoBeast.Detection;
using CydeLix.Engines.AutoBeast.Platform;

/// <summary>
/// The AutoBeast engine module — registers its methods with the RPC router and owns the
/// singleton engine.
/// </summary>
public sealed class AutoBeastModule : IRpcModule
{
    readonly AutoBeastEngine _engine;

    public AutoBeastModule(AppServices services)
        : this(services, null, null, null, null) { }

    /// <summary>
    /// The four optional collaborators and the catalog are forwarded unchanged to the engine, so
    /// callers can inject their own probe, runner, detectors or vector list while the one-argument
    /// constructor passes null for all of them.
    /// </summary>
    public AutoBeastModule(AppServices services, ISystemProbe? probe, IProcessRunner? runner,
                           IDetectorRunner? detectors, System.Collections.Generic.IReadOnlyList<VectorDefinition>? catalog)
    {
        _engine = new AutoBeastEngine(services, probe, runner, detectors, catalog);
    }

    /// <summary>
    /// Every method name registered below begins with this value followed by a dot.
    /// </summary>
    public string Name => "autobeast";
    public AutoBeastEngine Engine => _engine;

    public void Register(RpcRouter router)
    {
        // Handlers that discard the second lambda argument ignore the request's cancellation token
        // and complete synchronously.
        router.Register<System.Collections.Generic.IReadOnlyList<BloatVector>>("autobeast.vectors",
            _ => Task.FromResult(_engine.VectorsDto()));
        router.Register<AutoBeastScanRequest, AutoBeastScanHandle>("autobeast.scan",
            (p, _) => Task.FromResult(_engine.Scan(p)));
        // Cancel has no result, so it is registered through RegisterVoid and returns a completed
        // task once the engine call returns.
        router.RegisterVoid<AutoBeastScanHandle>("autobeast.cancel",
            (p, _) => { _engine.Cancel(p); return Task.CompletedTask; });
        router.Register<AutoBeastScanHandle, BloatMap>("autobeast.map",
            (p, _) => Task.FromResult(_engine.Map(p)));
        router.Register<BloatMap>("autobeast.latest",
            _ => Task.FromResult(_engine.Latest()));
        // Plan and preview are the only handlers that pass the cancellation token through, so only
        // these two calls can be stopped while they run.
        router.Register<AutoBeastPlanRequest, ExecutionPlan>("autobeast.plan",
            (p, ct) => _engine.PlanAsync(p, ct));
        router.Register<AutoBeastExecuteRequest, CydeLix.Core.Jobs.JobHandle>("autobeast.execute",
            (p, _) => Task.FromResult(_engine.Execute(p)));
        router.Register<AutoBeastRunRequest, CydeLix.Core.Jobs.JobHandle>("autobeast.run",
            (p, _) => Task.FromResult(_engine.Run(p)));
        router.Register<AutoBeastPreviewRequest, ImpactPreview>("autobeast.preview",
            (p, ct) => _engine.PreviewAsync(p, ct));
        router.Register<System.Collections.Generic.IReadOnlyList<AutoBeastProfile>>("autobeast.profiles",
            _ => Task.FromResult(_engine.Profiles()));
        router.Register<VectorIdRequest, BloatGuide>("autobeast.guide",
            (p, _) => Task.FromResult(_engine.Guide(p)));
        router.Register<AutoBeastSettings>("autobeast.settings.get",
            _ => Task.FromResult(_engine.Settings()));
        router.Register<AutoBeastSettingsPatch, AutoBeastSettings>("autobeast.settings.set",
            (p, _) => Task.FromResult(_engine.SetSettings(p)));
        router.Register<HistoryRequest, System.Collections.Generic.IReadOnlyList<AutoBeastRun>>("autobeast.history",
            (p, _) => Task.FromResult(_engine.History(p)));
        router.Register<AutoBeastSummary>("autobeast.summary",
            _ => Task.FromResult(_engine.Summary()));
        // The undo handler is set up while the routes are registered, and again in StartAsync.
        _engine.RegisterUndoHandler();
    }

    public Task StartAsync(System.Threading.CancellationToken ct)
    {
        _engine.RegisterUndoHandler();
        // Runs after the undo handler is registered.
        _engine.LoadLastMap();
        return Task.CompletedTask;
    }
    public Task StopAsync() => _engine.StopAsync();
}
