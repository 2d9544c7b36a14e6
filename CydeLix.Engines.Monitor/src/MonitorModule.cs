/*
 * Builds a GPU adapter catalog and an NVIDIA query object, shares them with a sampler, a process
 * engine, process actions and a hardware provider, and publishes these as RPC handlers named
 * "monitor.*". Alert rules are read from alerts.json in the app root at construction. A set
 * request swaps the rules under a lock, saves them, pushes them to the evaluator, and turns
 * background sampling on when any enabled rule asks for a system notification. Subscribe and
 * unsubscribe calls pass one at a time through a single-slot semaphore. StartAsync hooks settings
 * changes and, unless the app started hidden, warms the GPU catalog and the hardware inventory
 * off-thread; StopAsync unhooks and disposes the sampler.
 */
using System.Diagnostics;
using CydeLix.Core;
using CydeLix.Core.Audit;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;
using CydeLix.Core.Settings;
using CydeLix.Engines.Monitor.Alerts;
using CydeLix.Engines.Monitor.Hardware;
using CydeLix.Engines.Monitor.Processes;
using CydeLix.Engines.Monitor.Sampling;

namespace CydeLix.Engines.Monitor;

/// <summary>
/// Live performance monitor. Owns the sampler, the process inspector, and the alert
/// evaluator; exposes them as the <c>monitor.*</c> RPC surface:
/// <list type="bullet">
///   <item><c>monitor.subscribe</c> / <c>monitor.unsubscribe</c> — UI demand;</item>
///   <item><c>monitor.snapshot</c> — one system reading;</item>
///   <item><c>monitor.processes</c> — snapshot-style process list;</item>
///   <item><c>monitor.processAction</c> — the Processes page commands.</item>
/// </list>
/// The module warms the GPU catalog and the first hardware-inventory build at startup so the
/// panels open with everything already in hand.
/// </summary>
public sealed class MonitorModule : IRpcModule, IDisposable
{
    private readonly AppServices _services;
    /// <summary>
    /// One catalog instance is read by the NVIDIA predicate, the sampler and the hardware provider,
    /// so warming it once serves all three.
    /// </summary>
    private readonly GpuAdapterCatalog _gpuCatalog = new();
    private readonly string _alertsPath;
    private readonly AlertEvaluator _alerts;
    private readonly NvidiaSmi _nvidia;
    private readonly MonitorSampler _sampler;
    private readonly ProcessEngine _processes;
    private readonly ProcessActions _actions;
    private readonly ProcessDetails _details = new();
    private readonly HardwareInfoProvider _hardware;

    /// <summary>
    /// Guards _rules so that the swap, the file save and the evaluator update in alerts.set happen
    /// as one step against concurrent sets and readers.
    /// </summary>
    private readonly object _rulesGate = new();
    /// <summary>
    /// One slot, so a subscribe and an unsubscribe never run against the sampler at the same time.
    /// </summary>
    private readonly SemaphoreSlim _subscriptionGate = new(1, 1);
    private IReadOnlyList<AlertRule> _rules;
    /// <summary>
    /// Last interval pushed to the sampler; OnSettingsChanged compares against it so that unrelated
    /// settings edits do not reset the interval.
    /// </summary>
    private int _lastIntervalSetting;

    public MonitorModule(AppServices services)
    {
        _services = services;
        _alertsPath = Path.Combine(services.Paths.Root, "alerts.json");
        _rules = AlertRules.Load(_alertsPath);
        _alerts = new AlertEvaluator(_rules);
        // A delegate rather than a bool defers the NVIDIA vendor check to whenever it is invoked,
        // so it can see adapters found after the catalog is warmed.
        _nvidia = new NvidiaSmi(() => _gpuCatalog.HardwareAdapters.Any(a => a.Vendor == GpuVendor.Nvidia));
        _sampler = new MonitorSampler(services, _gpuCatalog, _nvidia, _alerts);
        // The process engine takes the sampler's per-process GPU data, so the list's GPU column
        // comes from sampler readings.
        _processes = new ProcessEngine(services, _sampler.GpuPerProcess);
        _actions = new ProcessActions(services, _processes);
        _hardware = new HardwareInfoProvider(_gpuCatalog, _nvidia);
        _lastIntervalSetting = services.Settings.Current.MonitorIntervalMs;
    }

    public string Name => "monitor";

    private IReadOnlyList<AlertRule> Rules
    {
        get { lock (_rulesGate) return _rules; }
    }

    internal MonitorSampler Sampler => _sampler;
    internal ProcessEngine Processes => _processes;

    public void Register(RpcRouter router)
    {
        // A null request or a missing IntervalMs falls back to the current MonitorIntervalMs
        // setting, and the reply is a snapshot.
        router.Register<MonitorSubscribeRequest, MonitorSnapshot>("monitor.subscribe",
            (req, ct) => Serialized(() =>
                _sampler.Subscribe(req?.IntervalMs ?? _services.Settings.Current.MonitorIntervalMs, req?.SubscriptionId), ct));

        router.RegisterVoid<MonitorUnsubscribeRequest>("monitor.unsubscribe",
            (req, ct) => Serialized(() => { _sampler.Unsubscribe(req?.SubscriptionId); return true; }, ct));

        // Not serialized: a one-off reading runs on the thread pool alongside any subscription.
        router.Register<MonitorSnapshot>("monitor.snapshot",
            ct => Task.Run(_sampler.Snapshot, ct));

        router.Register<ProcessListRequest, ProcessInfo[]>("monitor.processes",
            async (req, ct) =>
            {
                // When no subscription is running, this refreshes GPU figures before the list is
                // built, so the GPU column is not stale.
                RefreshGpuIfIdle();
                return (await _processes.ListAsync(req ?? new ProcessListRequest(), ct).ConfigureAwait(false)).ToArray();
            });

        router.Register<ProcessDetailRequest, ProcessDetail>("monitor.processDetail", DetailAsync);
        router.Register<ProcessActionRequest, ProcessActionResult>("monitor.processAction",
            (req, ct) => _actions.ExecuteAsync(req, ct));
        _actions.RegisterUndoHandler();

        router.Register<HardwareInfo>("monitor.hardware", ct => _hardware.GetAsync(ct));

        router.Register<AlertRule[]>("monitor.alerts.get", _ => Task.FromResult(Rules.ToArray()));

        router.Register<AlertsSetRequest, AlertRule[]>("monitor.alerts.set", (req, _) =>
        {
            // A null Rules array becomes an empty list, so a set request without rules clears
            // every rule.
            IReadOnlyList<AlertRule> normalized = AlertRules.Normalize(req.Rules ?? Array.Empty<AlertRule>());
            lock (_rulesGate)
            {
                _rules = normalized;
                // Saving inside the lock keeps the file in the same order as the in-memory swaps
                // when two set requests race.
                AlertRules.Save(_alertsPath, normalized);
                _alerts.SetRules(normalized);
            }
            // Each rule is written as "Metric Op Threshold", with " (off)" added for disabled
            // rules, after a count prefix.
            _services.Audit.Append("monitor.alerts.set", _alertsPath, AuditOutcome.Success,
                detail: $"{normalized.Count} rule(s): " +
                        string.Join(", ", normalized.Select(r => $"{r.Metric} {r.Op} {r.Threshold}{(r.Enabled ? "" : " (off)")}")));
            // Runs outside the lock and reads the rules again, so background mode follows the
            // rules just stored.
            _sampler.SetBackground(AlertsNeedBackground());
            return Task.FromResult(normalized.ToArray());
        });
    }

    /// <summary>
    /// If WaitAsync is cancelled, it throws before the try block, so the semaphore is released only
    /// when it was actually taken. The finally block releases it even when the change throws.
    /// </summary>
    private async Task<T> Serialized<T>(Func<T> change, CancellationToken ct)
    {
        await _subscriptionGate.WaitAsync(ct).ConfigureAwait(false);
        try { return await Task.Run(change, ct).ConfigureAwait(false); }
        finally { _subscriptionGate.Release(); }
    }

    /// <summary>
    /// For example, a single rule with Enabled true and NotifySystem false keeps background
    /// sampling off.
    /// </summary>
    private bool AlertsNeedBackground() => Rules.Any(r => r.Enabled && r.NotifySystem);

    public Task StartAsync(CancellationToken ct)
    {
        _actions.RegisterUndoHandler();
        // A failure to subscribe to settings changes is swallowed, and startup continues without
        // live interval updates.
        try { _services.Settings.Changed += OnSettingsChanged; }
        catch { }
        _sampler.SetBackground(AlertsNeedBackground());

        // A hidden start skips the warm-up entirely, but the settings hook and background mode
        // above are already in place.
        if (LaunchMode.StartedHidden(_services.Settings.Current))
        {
            Log.Debug("Monitor warm-up skipped: started in the tray");
            return Task.CompletedTask;
        }

        // Warm in the background so the first Monitor page open doesn't pay the GPU enumeration.
        Task.Run(() =>
        {
            // Each warm-up step has its own try block, so a GPU catalog failure does not stop the
            // hardware inventory build.
            try { _gpuCatalog.Warm(); } catch (Exception ex) { Log.Debug("GPU catalog warm-up failed: " + ex.Message); }
            // Kicking off the first inventory build now makes the page instant.
            try { _ = _hardware.GetAsync(ct).GetAwaiter().GetResult(); }
            catch (Exception ex) { Log.Debug("Hardware warm-up failed: " + ex.Message); }
        }, ct);
        // Returns at once without awaiting the warm-up task, so startup is not held up by GPU
        // enumeration.
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        try { _services.Settings.Changed -= OnSettingsChanged; } catch { }
        // Sampler shutdown errors are logged as warnings rather than thrown, so Dispose does not
        // fail.
        try { _sampler.Dispose(); } catch (Exception ex) { Log.Warn("Monitor sampler shutdown failed: " + ex.Message); }
        return Task.CompletedTask;
    }

    /// <summary>
    /// StopAsync finishes synchronously, so blocking on its result here does not wait on any other
    /// work.
    /// </summary>
    public void Dispose() => StopAsync().GetAwaiter().GetResult();

    private void OnSettingsChanged(AppSettings s)
    {
        if (s.MonitorIntervalMs == _lastIntervalSetting) return;
        _lastIntervalSetting = s.MonitorIntervalMs;
        _sampler.SetInterval(s.MonitorIntervalMs);
    }

    /// <summary>
    /// One on-demand read at page open when no subscription is running — keeps the
    /// list GPU column roughly current (capped at one read per 3 s).
    /// </summary>
    private void RefreshGpuIfIdle()
    {
        if (_sampler.IsRunning) return;
        // EnsureFresh with a 3-second age allows at most one on-demand read per 3 s across
        // repeated page opens.
        try { _sampler.EnsureFresh(TimeSpan.FromSeconds(3)); }
        catch (Exception ex) { Log.Debug("Idle GPU refresh failed: " + ex.Message); }
    }

    private async Task<ProcessDetail> DetailAsync(ProcessDetailRequest req, CancellationToken ct)
    {
        // Only negative ids are rejected here; an id that no longer exists fails later with
        // NotFound.
        if (req.Pid < 0) throw RpcException.InvalidParams("A process id is required.");
        RefreshGpuIfIdle();
        (IReadOnlyList<ProcessInfo> list, ProcessSnapshot snapshot) =
            await _processes.BuildAsync(ct).ConfigureAwait(false);
        // The row and the raw record come from the same BuildAsync call, so the merged detail
        // describes one consistent snapshot.
        ProcessInfo info = list.FirstOrDefault(p => p.Pid == req.Pid) ?? throw ProcessEngine.NotFound(req.Pid);
        if (!snapshot.ByPid.TryGetValue(req.Pid, out RawProcess raw)) throw ProcessEngine.NotFound(req.Pid);

        // Direct children. PID reuse vetoes (a crashed process's PID later reused by a new one):
        // skip any child started before its supposed parent.
        List<ProcessInfo> children = list
            .Where(p => p.ParentPid == req.Pid && p.Pid != req.Pid)
            .Where(p => !snapshot.ByPid.TryGetValue(p.Pid, out RawProcess cc)
                        || cc.CreateTime == 0 || raw.CreateTime == 0 || cc.CreateTime >= raw.CreateTime)
            .OrderByDescending(p => p.CpuPercent)
            .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // An empty list becomes null in the result, so processes with no hosted services carry no
        // Services array.
        List<string> services = _processes.ServiceHosts.ForPid(req.Pid).Select(s => s.ServiceName).ToList();

        // The four slow lookups run in parallel, and WhenAll completes before any .Result is read,
        // so those reads do not block. Signature falls back to Unknown when the process has no
        // path.
        Task<string> commandLine = Task.Run(() => _details.CommandLine(raw), ct);
        Task<IReadOnlyList<string>> modules = Task.Run(() => ProcessDetails.Modules(req.Pid), ct);
        Task<int?> connections = Task.Run(() => ProcessDetails.NetworkConnections(req.Pid), ct);
        Task<SignatureState> signature = Task.Run(
            () => info.Path is null ? SignatureState.Unknown : _details.Signature(info.Path), ct);
        await Task.WhenAll(commandLine, modules, connections, signature).ConfigureAwait(false);

        // CpuTimeMs converts 100-ns units to milliseconds; for example, 25,000,000 ticks divided
        // by 10,000 gives 2,500 ms.
        return new ProcessDetail
        {
            Pid = info.Pid,
            ParentPid = info.ParentPid,
            Name = info.Name,
            Path = info.Path,
            Description = info.Description,
            Company = info.Company,
            User = info.User,
            CpuPercent = info.CpuPercent,
            MemoryBytes = info.MemoryBytes,
            IoBytesPerSec = info.IoBytesPerSec,
            GpuPercent = info.GpuPercent,
            Threads = info.Threads,
            Handles = info.Handles,
            StartedUtc = info.StartedUtc,
            Priority = info.Priority,
            IsSystem = info.IsSystem,
            IsSuspended = info.IsSuspended,
            IsElevated = info.IsElevated,
            Category = info.Category,
            Explanation = info.Explanation,
            CommandLine = commandLine.Result,
            WorkingSetBytes = raw.WorkingSet,
            PeakWorkingSetBytes = raw.PeakWorkingSet,
            CpuTimeMs = raw.CpuTime100ns / 10_000L,
            Modules = modules.Result,
            Children = children,
            Services = services.Count > 0 ? services : null,
            NetworkConnections = connections.Result,
            Signature = signature.Result,
        };
    }
}
