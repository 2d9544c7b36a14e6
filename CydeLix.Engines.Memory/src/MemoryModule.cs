/*
 * Exposes the memory engine over RPC. The constructor loads persisted settings and builds the
 * helper engines. Register binds each "memory.*" method name to one of them, and StartAsync and
 * StopAsync drive the standby guard's lifetime. Blocking reads are pushed onto the thread pool
 * with Task.Run, while operations that already return tasks are passed through directly. Settings
 * live in one field guarded by a lock; a change is saved to disk, swapped in, then pushed to the
 * standby guard and written to the audit log. One StandbyProbe instance is shared by the list
 * optimizer and the guard, and it is disposed last.
 */
using System.Diagnostics;
using System.Text.Json;
using CydeLix.Core.Audit;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;

namespace CydeLix.Engines.Memory;

public sealed class MemoryModule : IRpcModule, IDisposable
{
    private readonly CydeLix.Core.AppServices _services;
    private readonly string _settingsPath;

    /// <summary>
    /// Current settings, read or replaced only while holding _settingsGate; the code swaps in a new
    /// object and never edits this one.
    /// </summary>
    private MemorySettings _settings;
    private readonly object _settingsGate = new();
    private readonly MemoryUndo _undo;
    private readonly MemoryAgent _agent;
    private readonly ProcessWatcher _processes;
    private readonly PageFileEngine _pageFile;
    private readonly MemoryLists _lists;
    private readonly PoolEngine _pools = new();
    private readonly HardwareProvider _hardware = new();
    private readonly DiagnosticsProvider _diagnostics = new();
    private readonly StandbyProbe _probe = new();
    private readonly StandbyGuard _guard;
    private readonly StatusProvider _status;

    public MemoryModule(CydeLix.Core.AppServices services)
    {
        _services = services;
        _settingsPath = Path.Combine(services.Paths.Root, "memory", "settings.json");
        // Settings load before the engines are built. A missing or unreadable file yields defaults
        // instead of an exception, so construction does not fail on a bad settings file.
        _settings = LoadSettings();

        _agent = new MemoryAgent(services);
        // Order matters: the undo log takes the agent, and the process watcher and page file
        // engine take the undo log, so each is built after what it consumes.
        _undo = new MemoryUndo(services, _agent);
        _processes = new ProcessWatcher(services, _undo);
        _pageFile = new PageFileEngine(services, _undo);
        _lists = new MemoryLists(services, _probe);
        _guard = new StandbyGuard(services, _probe, null);
        // The status provider gets lambdas instead of values, so each sample reads the leak
        // suspects and guard status current at that moment.
        _status = new StatusProvider(
            () => _pools.LeakSuspects,
            () => _processes.LeakSuspects,
            () => _processes.HandleLeakSuspects,
            () => _guard.Status);
    }

    public string Name => "memory";

    public void Register(RpcRouter router)
    {
        router.Register<MemoryStatus>("memory.status", ct => Task.Run(_status.Sample, ct));
        // With no request body the snapshot is limited to 100 processes.
        router.Register<ProcessesRequest, List<MemoryProcess>>("memory.processes", (req, ct) => Task.Run(() => _processes.Snapshot(req?.Limit ?? 100), ct));
        router.Register<TrimProcessRequest, TrimProcessResult>("memory.trimProcess", (req, ct) => Task.Run(() => _processes.Trim(req.Pid, req.ExpectedName), ct));
        router.Register<SetProcessPriorityRequest, SystemChangeResult>("memory.setProcessPriority", (req, ct) => _processes.SetPriorityAsync(req, ct));
        router.Register<MemoryAgentInfo>("memory.agent", ct => Task.Run(_agent.Get, ct));
        router.Register<SetAgentRequest, SystemChangeResult>("memory.setAgent", (req, ct) => _agent.SetAsync(req, _undo.RecordAsync, ct));
        // With no request the pool snapshot takes 60 entries and the default PoolSort value.
        router.Register<PoolsRequest, PoolSnapshot>("memory.pools", (req, ct) => Task.Run(() => _pools.Snapshot(req?.Limit ?? 60, req?.Sort ?? default(PoolSort)), ct));
        // FindOwners also receives the token itself, so cancellation can stop the search while it
        // runs, not only before Task.Run starts it.
        router.Register<PoolTagRequest, PoolTagOwners>("memory.poolTagOwners", (req, ct) => Task.Run(() => PoolEngine.FindOwners(req.Tag, ct), ct));
        router.Register<PageFileConfig>("memory.pageFile", ct => Task.Run(_pageFile.Read, ct));
        router.Register<PageFileSetRequest, SystemChangeResult>("memory.setPageFile", (req, ct) => _pageFile.SetPageFileAsync(req, ct));
        router.Register<CrashDumpRequest, SystemChangeResult>("memory.setCrashDump", (req, ct) => _pageFile.SetCrashDumpAsync(req.Type, ct));
        router.Register<ClearAtShutdownRequest, SystemChangeResult>("memory.setClearPageFileAtShutdown", (req, ct) => _pageFile.SetClearAtShutdownAsync(req.Enabled, ct));
        router.Register<MemoryHardware>("memory.hardware", ct => Task.Run(_hardware.Get, ct));
        router.Register<MemoryDiagnostics>("memory.diagnostics", ct => Task.Run(() => _diagnostics.Get(ct), ct));
        router.Register<ScheduleTestResult>("memory.scheduleMemoryTest", ct => Task.Run(ScheduleMemoryTest, ct));
        router.Register<OptimizeRequest, MemoryOptimizeResult>("memory.optimize", (req, ct) => _lists.OptimizeAsync(req.Command, ct));
        // Reads go through the Settings property, so the object returned is the one held under the
        // lock at that moment.
        router.Register<MemorySettings>("memory.settings.get", _ => Task.FromResult(Settings));
        // SetSettings runs synchronously on the calling thread, file write included, and the token
        // is ignored; the result is wrapped in a completed task.
        router.Register<MemorySettingsPatch, MemorySettings>("memory.settings.set", (req, _) => Task.FromResult(SetSettings(req)));
        _undo.Register();
    }

    public Task StartAsync(CancellationToken ct)
    {
        _undo.Register();
        // Counter warm-up is fire-and-forget: StartAsync returns without waiting, and a failure is
        // only logged at debug level, so startup does not fail on it.
        _ = Task.Run(() =>
        {
            try { _status.Warm(); }
            catch (Exception ex) { Log.Debug("Memory counters warm-up failed: " + ex.Message); }
        }, ct);
        // The guard starts with the settings loaded in the constructor, or with defaults if that
        // load failed.
        _guard.Apply(Settings.StandbyGuard);
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        _guard.Stop();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        // The probe is disposed after the guard that was built with it.
        _guard.Dispose();
        _status.Dispose();
        _probe.Dispose();
    }

    private MemorySettings Settings
    {
        get { lock (_settingsGate) return _settings; }
    }

    private MemorySettings LoadSettings()
    {
        try
        {
            if (File.Exists(_settingsPath))
            {
                // Loaded values go through SettingsMath.Apply with no patch, which clamps them
                // into range. A JSON null document becomes default settings.
                return SettingsMath.Apply(JsonSerializer.Deserialize<MemorySettings>(File.ReadAllText(_settingsPath), RpcJson.Options) ?? new(), null);
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Memory settings could not be read, using defaults: " + ex.Message);
        }
        return new MemorySettings();
    }

    private MemorySettings SetSettings(MemorySettingsPatch patch)
    {
        MemorySettings next;
        lock (_settingsGate)
        {
            // The lock covers the merge, the write and the swap, so two concurrent patches apply
            // one after the other and the second builds on the first's result.
            next = SettingsMath.Apply(_settings, patch);
            Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
            var temp = _settingsPath + ".tmp";
            // Writing to a .tmp file and then moving it over the target replaces the old file in
            // one step. If either call throws, _settings is left unchanged and the exception
            // leaves this method.
            File.WriteAllText(temp, JsonSerializer.Serialize(next, RpcJson.Options));
            File.Move(temp, _settingsPath, overwrite: true);
            _settings = next;
        }
        // The guard is applied outside the lock. The audit text uses the clamped values, not the
        // requested ones: a patch asking for IntervalSec 1 is recorded as "checked every 2 s".
        _guard.Apply(next.StandbyGuard);
        var guard = next.StandbyGuard;
        _services.Audit.Append("memory.settings.set", "standby guard", AuditOutcome.Success, null,
            $"{(guard.Enabled ? "On" : "Off")}: purge standby above {guard.StandbyAboveMb} MB when free is below {guard.FreeBelowMb} MB, checked every {guard.IntervalSec} s.");
        return next;
    }

    private ScheduleTestResult ScheduleMemoryTest()
    {
        try
        {
            // Falls back to C:\Windows when SystemRoot is unset. UseShellExecute lets the shell
            // handle the launch, including any elevation prompt. The returned process handle is
            // disposed at once, and the tool is never waited on.
            var startInfo = new ProcessStartInfo(Path.Combine(Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows", "System32", "mdsched.exe"))
            {
                UseShellExecute = true,
            };
            Process.Start(startInfo)?.Dispose();
            _services.Audit.Append("memory.scheduleMemoryTest", "mdsched.exe", AuditOutcome.Success, null, "Opened Windows Memory Diagnostic.");
            return new ScheduleTestResult
            {
                Started = true,
                Message = "Windows Memory Diagnostic is asking whether to restart now or at the next start. The test runs before Windows loads and can take 15 minutes or more.",
            };
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // Native error 1223 is the case this handler reports as a declined administrator
            // prompt. It is audited as a failure but returned as an ordinary result, not an
            // exception.
            _services.Audit.Append("memory.scheduleMemoryTest", "mdsched.exe", AuditOutcome.Failure, null, "The administrator prompt was declined.");
            return new ScheduleTestResult { Started = false, Message = "The administrator prompt was declined, so no memory test was scheduled." };
        }
        catch (Exception ex)
        {
            // Any other start failure also becomes a result with Started false, so the RPC call
            // itself still succeeds.
            _services.Audit.Append("memory.scheduleMemoryTest", "mdsched.exe", AuditOutcome.Failure, null, ex.Message);
            return new ScheduleTestResult { Started = false, Message = "Windows Memory Diagnostic could not be started: " + ex.Message };
        }
    }
}
