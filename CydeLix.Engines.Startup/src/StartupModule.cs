using CydeLix.Core;
using CydeLix.Core.Jobs;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;
using CydeLix.Core.Safety;
using CydeLix.Engines.Startup.Abstractions;
using CydeLix.Engines.Startup.Debloat;
using CydeLix.Engines.Startup.Services;
using CydeLix.Engines.Startup.Startup;

namespace CydeLix.Engines.Startup;

/// <summary>
/// Startup entries, services and debloat: <c>startup.list</c>, <c>startup.setEnabled</c>,
/// <c>startup.services</c>, <c>startup.setServiceStartType</c>, <c>debloat.catalog</c> and
/// <c>debloat.apply</c>, plus the undo handlers for what they change. Created after the Safety
/// module, which supplies the undo journal. External tools (PowerShell, DISM, sc, schtasks) run
/// through <paramref name="runner"/>; the startup entries and the Store app staging lookups go
/// through <paramref name="registry"/>.
/// </summary>
public sealed class StartupModule : IRpcModule
{
    private readonly AppServices _services;
    private readonly StartupEngine _startup;
    private readonly ServiceEngine _serviceEngine;
    private readonly DebloatEngine _debloat;

    public StartupModule(AppServices services, IProcessRunner? runner = null, IRegistry? registry = null)
    {
        _services = services;
        runner ??= HiddenProcessRunner.Instance;
        registry ??= WindowsRegistry.Instance;
        _startup = new StartupEngine(services, registry);
        _serviceEngine = new ServiceEngine(services, runner);
        _debloat = new DebloatEngine(services, _serviceEngine, new AppxInventory(runner, registry), new OptionalFeatures(runner), new ScheduledTasks(runner));
    }

    public string Name => "startup";

    public void Register(RpcRouter router)
    {
        router.Register<IReadOnlyList<StartupItem>>("startup.list", ct => Task.Run(_startup.List, ct));
        router.Register<SetEnabledRequest, ChangeResult>("startup.setEnabled", _startup.SetEnabledAsync);
        router.Register<IReadOnlyList<ServiceInfo>>("startup.services", ct => Task.Run(_serviceEngine.List, ct));
        router.Register<SetServiceStartTypeRequest, ChangeResult>("startup.setServiceStartType", _serviceEngine.SetStartTypeAsync);
        router.Register<DebloatCatalog>("debloat.catalog", _debloat.CatalogAsync);
        router.Register<DebloatApplyRequest, JobHandle>("debloat.apply", (req, _) => Task.FromResult(_debloat.Apply(req)));

        if (_services.Undo is { } journal)
            foreach (var kind in new[] { UndoKind.Startup, UndoKind.Service, UndoKind.Debloat })
                journal.RegisterHandler(kind, RevertAsync);
    }

    /// <summary>Undoes a journaled change, last step first, and reports how many steps went back.</summary>
    private async Task<UndoHandlerResult> RevertAsync(UndoEntry entry, IReadOnlyList<UndoStep> steps, string? quarantineBatchId, CancellationToken ct)
    {
        int reverted = 0;
        string? error = null;
        foreach (var step in steps.Reverse())
        {
            try
            {
                switch (step.Action)
                {
                    case StartupEngine.ApprovalAction: _startup.Revert(step); break;
                    case ServiceEngine.StartTypeAction: await _serviceEngine.RevertAsync(step, ct).ConfigureAwait(false); break;
                    default: await _debloat.RevertAsync(step, ct).ConfigureAwait(false); break;
                }
                reverted++;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                error = ex.Message;
                Log.Warn($"Undo of {entry.Description}: {step.Action} {step.Target} failed: {ex.Message}");
            }
        }
        return new UndoHandlerResult(steps.Count, reverted, error);
    }

    /// <summary>Journals a change and returns the entry id, or null when there is no journal or it fails.</summary>
    internal static async Task<string?> JournalAsync(AppServices services, UndoKind kind, string description, IReadOnlyList<UndoStep> steps)
    {
        if (services.Undo is null) return null;
        try
        {
            // Not cancellable: once the change is made, its way back must be written down.
            return (await services.Undo.RecordAsync(kind, description, steps, steps.Count, ct: CancellationToken.None).ConfigureAwait(false)).Id;
        }
        catch (Exception ex)
        {
            Log.Warn($"Undo entry for '{description}' could not be recorded: {ex.Message}");
            return null;
        }
    }
}
