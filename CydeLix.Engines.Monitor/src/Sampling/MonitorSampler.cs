using System.Diagnostics;
using System.Threading;
using CydeLix.Core;
using CydeLix.Core.Logging;
using CydeLix.Engines.Monitor.Alerts;
using CydeLix.Engines.Monitor.Health;
using CydeLix.Engines.Monitor.Hardware;
using CydeLix.Engines.Monitor.Native;

namespace CydeLix.Engines.Monitor.Sampling;

/// <summary>
/// The single background sample loop. It owns the collectors, the PDH query, and
/// the one cached <see cref="MonitorSnapshot"/>.
/// </summary>
internal sealed class MonitorSampler : IDisposable
{
    /// <summary>
    /// These are flags, so one value can hold every metric the enabled rules need at once.
    /// </summary>
    [Flags]
    internal enum AlertNeeds
    {
        None = 0,
        Cpu = 1 << 0,
        Memory = 1 << 1,
        Gpu = 1 << 2,
        Disk = 1 << 3,
        Temp = 1 << 4,
        FreeSpace = 1 << 5,
        Network = 1 << 6
    }

    public const int MinIntervalMs = 250;
    public const int MaxIntervalMs = 5000;
    public const int BackgroundIntervalMs = 4000;
    public const int MidBackgroundIntervalMs = 10_000;
    public const int SlowBackgroundIntervalMs = 30_000;

    // '% Processor Performance' on the _Total instance: the current clock relative
    // to the base clock, above 100% under turbo.
    private const string PerfCounter = @"\Processor Information(_Total)\% Processor Performance";
    private const string PageFaults = @"\Memory\Page Faults/sec";

    private static readonly TimeSpan PrimeAfterIdle = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan PrimeDelay = TimeSpan.FromMilliseconds(300);
    private static readonly TimeSpan DriveCacheTtl = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(3);

    /// <summary>One background loop at one cadence. Replaced atomically on start/stop.</summary>
    private sealed class Run
    {
        public volatile bool Stop;
        public Thread Thread = null!;
        public readonly ManualResetEventSlim Wake = new(false);
    }

    private readonly AppServices _services;
    private readonly AlertEvaluator _alerts;

    private readonly CpuSampler _cpu = new();
    private readonly PdhQuery _pdh;
    private readonly MemorySampler _memory = new();
    private readonly DiskSampler _disks;
    private readonly NetworkSampler _network = new();
    private readonly GpuSampler _gpu;
    private readonly ThermalSampler _thermal;
    private readonly NvidiaSmi _nvidia;
    private readonly PowerSampler _power = new();
    private readonly List<HealthSample> _health = new();
    private readonly string _systemDrive = AlertRules.SystemDrive();

    private readonly object _lifecycle = new();
    private readonly object _gate = new();
    private Run? _run;

    private volatile int _intervalMs = 1000;

    /// <summary>Which library caller owns the UI stream. Browser clients are owner-less.</summary>
    private string? _owner;

    /// <summary>Some library caller is watching the dashboard (its interval is <see cref="_intervalMs"/>).</summary>
    private volatile bool _uiSubscribed;

    /// <summary>The user has alert rules at rest, so the sampler must keep going to evaluate them.</summary>
    private volatile bool _backgroundWanted;

    private MonitorSnapshot? _latest;
    private long _latestTicks;
    private long _lastSampleTicks;

    // Cached drive free space, so the alert rules work without SMART
    // (DriveCacheTtl).
    private IReadOnlyList<DriveFreeSample> _driveFree = Array.Empty<DriveFreeSample>();
    /// <summary>
    /// The key comparison ignores case, so "c:" and "C:" find the same drive.
    /// </summary>
    private Dictionary<string, double> _driveFreeGb = new(StringComparer.OrdinalIgnoreCase);
    private long _driveTicks;
    private volatile bool _disposed;

    public MonitorSampler(AppServices services, GpuAdapterCatalog catalog, NvidiaSmi nvidia, AlertEvaluator alerts)
    {
        _services = services;
        _alerts = alerts;
        _nvidia = nvidia;
        _pdh = new PdhQuery();
        _pdh.Add(PerfCounter);
        _pdh.Add(PageFaults);

        _disks = new DiskSampler(_pdh);
        _gpu = new GpuSampler(_pdh, catalog, nvidia);
        _thermal = new ThermalSampler(nvidia);
    }

    public bool IsRunning { get { lock (_lifecycle) return IsRunningUnlocked(); } }
    public bool IsSubscribed => _uiSubscribed;
    public bool BackgroundWanted => _backgroundWanted;
    public int IntervalMs => _intervalMs;
    public MonitorSnapshot? Latest { get { lock (_gate) return _latest; } }

    /// <summary>
    /// The whole numeric range the library accepts, and nothing wider.
    /// </summary>
    public static int ClampInterval(int? ms) => Math.Clamp(ms ?? 1000, MinIntervalMs, MaxIntervalMs);

    /// <summary>
    /// A library caller is watching the dashboard. Runs the loop at
    /// <paramref name="intervalMs"/> clamped to 250..5000 and returns a sample taken now.
    /// <paramref name="subscriptionId"/> is the library stream id; null is an unlabelled
    /// in-process caller.
    /// </summary>
    public MonitorSnapshot Subscribe(int intervalMs, string? subscriptionId = null)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // The interval is written before taking the lock, so a loop already running sees it on its
        // next delay calculation.
        _intervalMs = ClampInterval(intervalMs);

        lock (_lifecycle)
        {
            _uiSubscribed = true;
            _owner = subscriptionId;
            StartOrWake($"Monitor sampler started at {_intervalMs} ms");
        }

        // The caller gets a reading no older than one interval.
        return EnsureFresh(TimeSpan.FromMilliseconds(_intervalMs));
    }

    /// <summary>
    /// Retime the running loop. Applied the same tick, so moving 1000ms -> 250ms
    /// takes effect immediately rather than after the next sleep.
    /// </summary>
    public void SetInterval(int intervalMs)
    {
        _intervalMs = ClampInterval(intervalMs);

        lock (_lifecycle)
        {
            var run = _run;
            if (run is not null && !run.Stop)
                run.Wake.Set();
        }
    }

    /// <summary>
    /// The UI no longer needs the stream. With background alerts still wanted it
    /// drops straight to the slow loop; without them the loop stops outright.
    /// </summary>
    /// <param name="subscriptionId">
    /// Which subscriber is leaving. A stale stream's belated unsubscribe must not
    /// cancel the stream that took its place — null (library / std callers) always stops.
    /// </param>
    public void Unsubscribe(string? subscriptionId = null)
    {
        Run? toStop = null;  // joined outside _lifecycle, so the loop can never block a waiter

        lock (_lifecycle)
        {
            // A leave is ignored only when both ids are present and differ. A null id, or an
            // owner-less stream, always goes through.
            if (subscriptionId is not null && _owner is not null
                && !string.Equals(subscriptionId, _owner, StringComparison.Ordinal))
            {
                Log.Debug("Ignored stale monitor.unsubscribe: a newer subscriber owns the sampler");
                return;
            }

            _uiSubscribed = false;
            _owner = null;

            // Background alerts keep the same loop alive. Waking it makes it notice the UI has
            // gone, lower its priority and switch to the alert-only pass and cadence.
            if (_backgroundWanted)
            {
                if (_run is { Stop: false } live)
                    live.Wake.Set();
            }
            else
                toStop = TakeRun();
        }

        StopRun(toStop);
    }

    /// <summary>
    /// Set by the embedding shell after it reads the user's settings and their alert
    /// rules. When no rule needs the background, the loop does not run at all.
    /// </summary>
    public void SetBackground(bool wanted)
    {
        if (_disposed)
            return;

        Run? toStop = null;

        lock (_lifecycle)
        {
            _backgroundWanted = wanted;

            if (wanted)
                StartOrWake($"Monitor sampler running in the background every {BackgroundIntervalMs} ms for alert rules");
            else if (!_uiSubscribed)
                toStop = TakeRun();
        }

        StopRun(toStop);
    }

    // --- lifecycle -----------------------------------------------------------

    /// <summary>Caller holds <see cref="_lifecycle"/>.</summary>
    private bool IsRunningUnlocked()
    {
        var run = _run;
        return run is not null && !run.Stop && run.Thread.IsAlive;
    }

    /// <summary>Caller holds <see cref="_lifecycle"/>.</summary>
    private void StartOrWake(string startMessage)
    {
        if (_run is { Stop: false, Thread.IsAlive: true } live)
        {
            live.Wake.Set();   // the cadence may have changed; retime the loop this tick
            return;
        }

        // Starts at normal; the loop raises or lowers it once it sees who is watching.
        var run = new Run();
        // The lambda captures this Run, not the field. A replaced loop keeps checking its own Stop
        // flag and exits even after a new Run takes its place.
        run.Thread = new Thread(() => Loop(run))
        {
            IsBackground = true,
            Name = "CydeLix.Monitor",
            Priority = ThreadPriority.Normal,
        };

        _run = run;
        run.Thread.Start();
        Log.Info(startMessage);
    }

    /// <summary>Detach the current loop and wake its waiter so it exits. Caller holds <see cref="_lifecycle"/>.</summary>
    private Run? TakeRun()
    {
        var run = _run;
        _run = null;

        if (run is null)
            return null;

        run.Stop = true;
        run.Wake.Set();
        return run;
    }

    /// <summary>Join <paramref name="run"/>. Never holds any lock — the loop can always be waited out.</summary>
    private static void StopRun(Run? run)
    {
        if (run is null)
            return;

        // Joining the current thread would never return: a disposal that reached
        // this frame is the loop itself unwinding.
        if (ReferenceEquals(run.Thread, Thread.CurrentThread))
            return;

        if (run.Thread.IsAlive)
        {
            // If the join times out, return without disposing Wake. The loop may still be alive
            // and about to wait on it.
            if (!run.Thread.Join(StopTimeout))
            {
                Log.Warn("Monitor sampler thread did not stop within 3 s");
                return;
            }

            Log.Info("Monitor sampler stopped");
        }

        run.Wake.Dispose();
    }

    /// <summary>
    /// The cached snapshot if it is at most <paramref name="maxAge"/> old, otherwise a
    /// fresh one sampled under the gate. Never emits a tick — that is the loop's job.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Library synchronous calls and std IPC requests go through here.
    /// A call (and a request) must be answered even when nobody is subscribed.
    /// </para>
    /// <para>
    /// Locked exactly like <see cref="SampleOnce"/>: the loop updates <c>_latest</c> and
    /// fires <c>monitor.alert</c> under this same gate, so an answer drawn from the
    /// library thread can never race either of them.
    /// </para>
    /// </remarks>
    public MonitorSnapshot EnsureFresh(TimeSpan maxAge)
    {
        lock (_gate)
        {
            // A snapshot still inside maxAge is returned even after disposal. Only a stale one
            // reaches the disposal check.
            if (_latest is not null && Stopwatch.GetElapsedTime(_latestTicks) <= maxAge)
                return _latest;

            // Disposal, not missing data, is why there is no snapshot to give.
            ObjectDisposedException.ThrowIf(_disposed, this);

            return SampleOnce();
        }
    }

    /// <summary>The cached snapshot if it is under two seconds old, otherwise sample now.</summary>
    public MonitorSnapshot Snapshot() => EnsureFresh(TimeSpan.FromSeconds(2));

    /// <summary>Per-process 3D load across every adapter, for the process list.</summary>
    public IReadOnlyDictionary<int, double> GpuPerProcess() => _gpu.PerProcess(TimeSpan.FromSeconds(6));

    // --- the loop ------------------------------------------------------------

    /// <summary>
    /// The background loop: a full sample emitted as <c>monitor.tick</c> while the UI is
    /// subscribed, otherwise only what the alert rules need.
    /// </summary>
    private void Loop(Run run)
    {
        // Track the thread's priority only across changes, never once per tick.
        var subscribed = false;

        try
        {
            while (!run.Stop)
            {
                var start = Stopwatch.GetTimestamp();
                var sub = _uiSubscribed;

                // Priority changes only when subscription flips. The UI stream runs above normal
                // and the alert-only pass below normal.
                if (sub != subscribed)
                {
                    subscribed = sub;

                    try { Thread.CurrentThread.Priority = sub ? ThreadPriority.AboveNormal : ThreadPriority.BelowNormal; }
                    catch { /* priority is a tuning, never fail over it */ }
                }

                TimeSpan delay;

                try
                {
                    MonitorSnapshot? snapshot = null;

                    lock (_gate)
                    {
                        // Stop and disposal are rechecked under the gate. Dispose also frees the
                        // PDH query under this gate, so a pass that got this far can still use the
                        // query.
                        if (!run.Stop && !_disposed)
                        {
                            if (_uiSubscribed)
                                snapshot = SampleOnce();
                            else
                                SampleForAlerts();
                        }
                    }

                    // Stop is observed twice: once under the gate above, once before the emit,
                    // so disposal returning right after cannot let this one land.
                    if (snapshot is not null && _uiSubscribed && !run.Stop)
                        _services.Router.Emit("monitor.tick", snapshot);
                }
                catch (Exception ex)
                {
                    Log.Warn($"Monitor tick failed: {ex.Message}");
                }

                if (run.Stop)
                    break;

                // Sleep for whatever is left of the cadence after this pass's own work. For
                // example, at 1000 ms with a 340 ms sample the loop waits 660 ms. The 20 ms floor
                // keeps a slow sample from making the loop spin. The ceiling works out to 30000
                // ms, so the slowest background cadence is never cut short.
                delay = TimeSpan.FromMilliseconds(Math.Clamp(
                    (_uiSubscribed ? _intervalMs : BackgroundIntervalFor(_alerts.Rules))
                        - Stopwatch.GetElapsedTime(start).TotalMilliseconds,
                    20,
                    Math.Max(MaxIntervalMs, SlowBackgroundIntervalMs)));

                try
                {
                    // Wait returns true only when Wake was set. Resetting it means the next pass
                    // sleeps its full delay instead of returning at once.
                    if (run.Wake.Wait(delay))   // SetInterval / Unsubscribe / shutdown woke us
                        run.Wake.Reset();
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"Monitor sampler loop ended unexpectedly: {ex.Message}");
        }
    }

    /// <summary>
    /// Only enabled rules that raise a system notification keep the background loop sampling.
    /// </summary>
    private static bool NeedsBackground(AlertRule r)
        => r.Enabled && r.NotifySystem;

    internal static AlertNeeds BackgroundNeeds(IReadOnlyList<AlertRule> rules)
    {
        var needs = AlertNeeds.None;

        foreach (var r in rules)
        {
            if (!NeedsBackground(r))
                continue;

            needs |= r.Metric switch
            {
                AlertMetric.Cpu => AlertNeeds.Cpu,
                AlertMetric.Memory => AlertNeeds.Memory,
                AlertMetric.Gpu => AlertNeeds.Gpu,
                AlertMetric.DiskActive => AlertNeeds.Disk,
                AlertMetric.Temp => AlertNeeds.Temp,
                AlertMetric.FreeSpace => AlertNeeds.FreeSpace,
                AlertMetric.Network => AlertNeeds.Network,
                _ => AlertNeeds.None
            };
        }

        return needs;
    }

    /// <summary>
    /// 10s when every background rule is a sustained window, 4s when any is
    /// immediate, 30s when every background rule is free space.
    /// </summary>
    internal static int BackgroundIntervalFor(IReadOnlyList<AlertRule> rules)
    {
        // With no rule needing the background, this stays at 30000 ms. The shortest cadence any
        // rule asks for wins. For example, one free-space rule alone gives 30000, a rule sustained
        // 30 s gives 10000, and any rule sustained under 12 s gives 4000.
        var interval = SlowBackgroundIntervalMs;

        foreach (var r in rules)
        {
            if (!NeedsBackground(r))
                continue;

            var candidate = r.Metric == AlertMetric.FreeSpace
                ? SlowBackgroundIntervalMs
                : r.SustainedSeconds < 12 ? BackgroundIntervalMs : MidBackgroundIntervalMs;

            interval = Math.Min(interval, candidate);
        }

        return interval;
    }

    /// <summary>
    /// The nothing-subscribed pass: read only what some enabled rule needs,
    /// evaluate, and emit no <c>monitor.tick</c>.
    /// </summary>
    private void SampleForAlerts()
    {
        var needs = BackgroundNeeds(_alerts.Rules);

        if (needs == AlertNeeds.None)
            return;

        // A temperature rule also pulls in the GPU and power reads when NvidiaSmi is available,
        // even if no rule watches GPU load.
        var wantsGpu = needs.HasFlag(AlertNeeds.Gpu) || (needs.HasFlag(AlertNeeds.Temp) && _nvidia.IsAvailable);
        var pdhNeeds = needs & (AlertNeeds.Cpu | AlertNeeds.Memory | AlertNeeds.Disk)
            | (wantsGpu ? AlertNeeds.Gpu : AlertNeeds.None);

        if (pdhNeeds != AlertNeeds.None)
        {
            // This is the first counter pass since start, so there is no baseline yet. Prime and
            // give the counters time to accumulate a first difference.
            if (_lastSampleTicks == 0)
            {
                Prime();
                Thread.Sleep(PrimeDelay);
            }

            _pdh.Collect();
            _lastSampleTicks = Stopwatch.GetTimestamp();
        }

        // This fires only on the very first pass. After that, the network reader keeps its own
        // previous counters between reads.
        if (needs.HasFlag(AlertNeeds.Network) && _lastSampleTicks == 0)
        {
            // MIB_IF_ROW2 reports lifetime byte counters; the first differenced read needs a base.
            try { _network.Prime(); } catch { /* the first read will still run and report zero rates */ }
            _lastSampleTicks = Stopwatch.GetTimestamp();
        }

        // Only what the enabled rules need — and what the UI would have sampled
        // anyway, so a threshold on either one reads the same instrument.
        double? cpu = null, mem = null, gpu = null, disk = null, temp = null, net = null;

        if (needs.HasFlag(AlertNeeds.Cpu))
        {
            cpu = Try(() => _cpu.Sample(), "cpu")?.Item1;
        }

        if (needs.HasFlag(AlertNeeds.Memory))
        {
            var pageFaults = Try(() => _pdh.Value(PageFaults, false), "pageFaults");
            var r = Try(() => _memory.Sample(pageFaults), "memory");
            // A zero total is skipped, so a failed read leaves memory null instead of dividing by
            // zero. For example, 8 GB used of 16 GB gives 50.
            if (r is not null && r.Memory.TotalBytes > 0)
                mem = r.Memory.UsedBytes * 100.0 / r.Memory.TotalBytes;
        }

        // Power first, so the GPU read that follows uses the on-battery budget.
        if (wantsGpu)
        {
            var power = Try(() => _power.Sample(), "power");
            if (power is not null)
                _nvidia.SetOnBattery(power.OnBattery);
        }

        if (wantsGpu)
        {
            var gpus = Try(() => _gpu.Sample(), "gpu");
            if (needs.HasFlag(AlertNeeds.Gpu) && gpus is not null)
            {
                // Only the adapters that report a usage count.
                if (gpus.Any(g => g.UsagePercent is not null))
                    gpu = gpus.Where(g => g.UsagePercent is not null).Max(g => g.UsagePercent!.Value);
            }
        }

        if (needs.HasFlag(AlertNeeds.Disk))
        {
            var disks = Try(() => _disks.Sample(), "disks");
            if (disks is not null && disks.Count > 0)
                disk = disks.Max(d => d.ActivePercent);
        }

        if (needs.HasFlag(AlertNeeds.Temp))
        {
            var temps = Try(() => _thermal.Sample(), "temps");
            if (temps is not null && temps.Count > 0)
                temp = temps.Max(t => t.Celsius);
        }

        if (needs.HasFlag(AlertNeeds.Network))
        {
            var nets = Try(() => _network.Sample(), "network");
            if (nets is not null && nets.Count > 0)
                net = nets.Sum(n => n.RxBytesPerSec + n.TxBytesPerSec) / 1_048_576.0;
        }

        // DriveInfo is a cheap volume query — never a disk probe, so no SMART.
        // Fixed drives only, never mapped or removable ones.
        if (needs.HasFlag(AlertNeeds.FreeSpace))
            RefreshDrives();

        EvaluateAlerts(new AlertMetrics
        {
            CpuPercent = cpu,
            MemoryPercent = mem,
            GpuPercent = gpu,
            DiskActivePercent = disk,
            TempC = temp,
            NetworkMbps = net,
            FreeGbByDrive = _driveFreeGb,
            SystemDrive = _systemDrive
        });
    }

    /// <summary>One true enumeration, so the loop never enumerates twice in a tick.</summary>
    private MonitorSnapshot SampleOnce()
    {
        var now = Stopwatch.GetTimestamp();

        // Returning after a subscriber was away would otherwise compute over a stale base.
        if (_lastSampleTicks == 0 || Stopwatch.GetElapsedTime(_lastSampleTicks, now) > PrimeAfterIdle)
        {
            Prime();
            Thread.Sleep(PrimeDelay);
        }

        _pdh.Collect();
        _lastSampleTicks = Stopwatch.GetTimestamp();

        var cpuSample = Try(() => _cpu.Sample(), "cpu");
        var perf = Try(() => _pdh.Value(PerfCounter, true), "cpuPerf");

        // Derived instantaneous clock: the base clock scaled by '% Processor Performance',
        // or the base clock itself when the counter has no reading.
        double? mhz = _cpu.BaseMhz > 0
            ? perf is > 0 ? Math.Round(_cpu.BaseMhz * perf.Value / 100.0, 0) : _cpu.BaseMhz
            : null;

        var pageFaults = Try(() => _pdh.Value(PageFaults, false), "pageFaults");
        // If the memory read fails, an empty reading stands in so the snapshot can still be built.
        // Its zero totals give 0% below.
        var mem = Try(() => _memory.Sample(pageFaults), "memory") ?? new MemorySampler.Reading(new MemoryStats(), 0, 0, 0);

        var disks = Try(() => _disks.Sample(), "disks") ?? Array.Empty<DiskStats>();
        var net = Try(() => _network.Sample(), "network") ?? Array.Empty<NetStats>();

        // Power first, so the budget governs the GPU sample that follows it in this tick.
        var power = Try(() => _power.Sample(), "power") ?? new PowerStats { Plan = "Unknown" };
        // This runs even when the power read failed, using the default PowerStats built above.
        _nvidia.SetOnBattery(power.OnBattery);

        var gpus = Try(() => _gpu.Sample(), "gpu") ?? Array.Empty<GpuStats>();
        var temps = Try(() => _thermal.Sample(), "temps") ?? Array.Empty<TempStats>();

        var cpu = new CpuStats
        {
            TotalPercent = cpuSample?.Item1 ?? 0,
            PerCore = cpuSample?.Item2 ?? Array.Empty<double>(),
            FrequencyMhz = mhz,
            Name = _cpu.Name,
            Processes = mem.Processes,
            Threads = mem.Threads,
            Handles = mem.Handles
        };

        // One drive model watches the pool and the alert rules. SMART belongs to the
        // Disks page's on-the-spot per-drive reads, never to a timer.
        RefreshDrives();

        // The last ten readings of cpu, memory, busiest disk, hottest sensor and commit
        // feed the health score.
        {
            // A zero total or commit limit reports 0% instead of dividing by zero.
            var memPercent = mem.Memory.TotalBytes > 0 ? mem.Memory.UsedBytes * 100.0 / mem.Memory.TotalBytes : 0;
            var commitPercent = mem.Memory.CommitLimitBytes > 0 ? mem.Memory.CommitBytes * 100.0 / mem.Memory.CommitLimitBytes : 0;

            _health.Add(new HealthSample(cpu.TotalPercent, memPercent,
                disks.Count > 0 ? disks.Max(d => d.ActivePercent) : 0,
                temps.Count > 0 ? temps.Max(t => t.Celsius) : null,
                commitPercent));

            // Keep only the newest ten samples. The oldest are dropped from the front.
            if (_health.Count > 10)
                _health.RemoveRange(0, _health.Count - 10);
        }

        var score = HealthScore.Compute(_health, _driveFree);

        var snapshot = new MonitorSnapshot
        {
            TimestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Cpu = cpu,
            Memory = mem.Memory,
            Gpus = gpus,
            Disks = disks,
            Network = net,
            Temps = temps,
            Power = power,
            UptimeMs = Environment.TickCount64,
            HealthScore = score
        };

        // Both fields are written under the gate that SampleOnce's callers hold, so EnsureFresh
        // reads them as a pair.
        _latest = snapshot;
        _latestTicks = Stopwatch.GetTimestamp();

        // Alerts are evaluated against the same snapshot that is cached and emitted. A threshold
        // therefore matches what the dashboard shows.
        EvaluateAlerts(snapshot);

        return snapshot;
    }

    /// <summary>
    /// Take the baselines for every counter and the per-core deltas. Without this the
    /// first frame after the loop starts divides over a zero base.
    /// </summary>
    private void Prime()
    {
        try { _pdh.Collect(); } catch { /* primed best-effort; the next read still runs */ }
        try { _cpu.Prime(); } catch { /* an unprimed read is one frame, not a failure */ }
        try { _network.Prime(); } catch { /* primed best-effort; the next read still runs */ }
    }

    private void RefreshDrives()
    {
        // Drive free space is re-read at most once every 10 s. The very first call always reads
        // because _driveTicks is still 0.
        if (_driveTicks != 0 && Stopwatch.GetElapsedTime(_driveTicks) < DriveCacheTtl)
            return;

        var free = new List<DriveFreeSample>();
        var freeByDrive = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        try
        {
            foreach (var d in System.IO.DriveInfo.GetDrives())
            {
                try
                {
                    // Drives that are not ready or report no size are skipped. This also guards
                    // the percentage below against dividing by zero.
                    if (d.DriveType != System.IO.DriveType.Fixed || !d.IsReady || d.TotalSize <= 0)
                        continue;

                    // "C:\" becomes "C:". The dictionary ignores case, but the list keeps this
                    // upper-case form.
                    var letter = d.Name.TrimEnd('\\', '/').ToUpperInvariant();

                    free.Add(new DriveFreeSample(letter, d.AvailableFreeSpace * 100.0 / d.TotalSize));
                    // Free space is kept in GiB, so 1,073,741,824 bytes counts as 1.0.
                    freeByDrive[letter] = d.AvailableFreeSpace / 1_073_741_824.0;
                }
                catch
                {
                    // A drive that went away mid-read.
                }
            }
        }
        catch (Exception ex)
        {
            Log.Debug($"Drive enumeration failed: {ex.Message}");
        }

        // New collections replace the old ones instead of being mutated. A reader still holding
        // the previous list or dictionary never sees it change underneath.
        _driveFree = free;
        _driveFreeGb = freeByDrive;
        // The timestamp moves even when enumeration failed, so a failing query is retried only
        // after the TTL.
        _driveTicks = Stopwatch.GetTimestamp();
    }

    private void EvaluateAlerts(MonitorSnapshot snapshot) => EvaluateAlerts(AlertMetrics.From(snapshot, _driveFreeGb, _systemDrive));

    private void EvaluateAlerts(AlertMetrics metrics)
    {
        IReadOnlyList<AlertEvent> events;

        try
        {
            // A failing evaluator only costs this pass's alerts. The sampling loop carries on.
            events = _alerts.Evaluate(metrics);
        }
        catch (Exception ex)
        {
            Log.Warn($"Alert evaluation failed: {ex.Message}");
            return;
        }

        if (events.Count == 0)
            return;

        var rules = _alerts.Rules;

        foreach (var e in events)
        {
            // Renderer toast (when an instance is alive) and CLI `subscribe monitor.alert`.
            // Both through the one emit path, so the two consumers cannot drift apart.
            _services.Router.Emit("monitor.alert", e);

            Log.Info($"Alert {e.RuleId}: {e.Message}");

            // A system notification only for rules that ask for one.
            var rule = rules.FirstOrDefault(r => r.Id == e.RuleId);
            // This is fire-and-forget. NotifyAsync catches its own failures, so the loop never
            // awaits or throws over a notification.
            if (rule is { NotifySystem: true })
                _ = NotifyAsync(e);
        }
    }

    private async Task NotifyAsync(AlertEvent e)
    {
        try
        {
            var title = e.Severity == AlertSeverity.Critical ? "CydeLix: critical alert" : "CydeLix alert";
            await _services.Router.InvokeAsync<object>("app.notify", new { title, body = e.Message }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Debug($"System notification not delivered: {ex.Message}");
        }
    }

    /// <summary>
    /// Any failing source becomes default, which is null for the reference results used here.
    /// Callers substitute an empty value, so one broken source never drops the whole sample.
    /// </summary>
    private static T? Try<T>(Func<T> f, string source)
    {
        try
        {
            return f();
        }
        catch (Exception ex)
        {
            Log.Debug($"Monitor source '{source}' failed: {ex.Message}");
            return default;
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        // This is set before stopping the loop, so a pass about to enter the gate sees disposal
        // and samples nothing.
        _disposed = true;

        Run? toStop;
        lock (_lifecycle)
        {
            _uiSubscribed = false;
            _backgroundWanted = false;
            _owner = null;
            toStop = TakeRun();
        }

        StopRun(toStop);   // join outside both locks: the loop can never block our return

        // The PDH query is freed under the gate, so no EnsureFresh caller can be mid-collect when
        // it goes.
        lock (_gate)
            _pdh.Dispose();
    }
}
