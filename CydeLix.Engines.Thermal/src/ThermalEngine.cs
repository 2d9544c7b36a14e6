/*
 * Collects temperature and throttling readings from a list of sensor sources, builds a sorted
 * snapshot with source statuses and user notes, records each value in the history store, and
 * passes alertable readings to the evaluator. Sample is the entry point: it returns a cached
 * snapshot for up to one second, otherwise calls Build under _gate, then saves history and hands
 * each fired trigger to a background delivery task. A background thread, started and stopped by
 * ApplyWatcher according to the enabled setting, calls Sample with cheap reads at the configured
 * interval, or every two seconds while the page has polled within the last ten seconds. Settings
 * have their own lock and are saved and audited on each change. Dispose marks the engine so later
 * samples return the last snapshot, then stops the watcher and releases the sources.
 */
using System.Diagnostics;
using CydeLix.Core;
using CydeLix.Core.Audit;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;
using CydeLix.Engines.Thermal.Native;
using CydeLix.Engines.Thermal.Sources;
using static CydeLix.Engines.Thermal.Native.NativeMethods;

namespace CydeLix.Engines.Thermal;

/// <summary>
/// The thermal and power-state service. Sensor reads from Windows, PC-maker tools, and
/// the processor; the graph store on disk; the alert evaluator and its log; the optional
/// background watcher.
///
/// Every sample is local. Jalvarex never installs or loads a kernel driver.
/// </summary>
internal sealed partial class ThermalEngine : IDisposable
{
    /// <summary>Snapshots are cached this long, so the page's refresh cadence and every
    /// backend share one read.</summary>
    static readonly TimeSpan SnapshotCache = TimeSpan.FromSeconds(1);

    /// <summary>After a page poll, the page counts as open for this long.</summary>
    static readonly TimeSpan PagePollWindow = TimeSpan.FromSeconds(10);

    /// <summary>
    /// How long a firmware zone may read one unchanged value before it counts as fixed: a fine
    /// zone (tenths of a kelvin) moves within minutes, a coarse one (whole kelvin) can sit still
    /// for much longer.
    /// </summary>
    static readonly TimeSpan FixedAfterFine = TimeSpan.FromMinutes(5);

    /// <summary>
    /// The coarse-resolution counterpart of FixedAfterFine: a whole-kelvin zone must hold one value
    /// for thirty minutes before it is treated as fixed.
    /// </summary>
    static readonly TimeSpan FixedAfterCoarse = TimeSpan.FromMinutes(30);

    readonly AppServices _services;
    /// <summary>
    /// Injectable clock; snapshot times, history records and test alerts all take their time from
    /// it, while cache ages and poll windows use Stopwatch timestamps instead.
    /// </summary>
    readonly Func<DateTime> _now;
    readonly Func<bool> _isElevated;
    readonly Func<bool> _fullscreen;
    /// <summary>
    /// Null when sources are injected, so the Collect calls in the constructor and Build are
    /// skipped.
    /// </summary>
    readonly PdhQuery? _pdh;
    readonly IReadOnlyList<IThermalSource> _sources;
    readonly string _folder;

    /// <summary>
    /// Guards sampling, the cached snapshots, the evaluator and the disposed flag. Sample reads
    /// Settings while holding it, so code holding _settingsGate must not take _gate; SetSettings
    /// releases one before taking the other.
    /// </summary>
    readonly object _gate = new();
    readonly ThermalEvaluator _evaluator = new();
    /// <summary>
    /// Per-sensor state keyed by sensor id with ordinal comparison.
    /// </summary>
    readonly Dictionary<string, Track> _tracks = new(StringComparer.Ordinal);

    ThermalAlertSettings _settings;
    readonly object _settingsGate = new();

    ThermalSnapshot? _fullSnap;
    ThermalSnapshot? _cheapSnap;
    /// <summary>
    /// Stopwatch timestamps of when each cached snapshot was built; only meaningful once the
    /// matching snapshot is non-null.
    /// </summary>
    long _fullTicks, _cheapTicks;
    /// <summary>
    /// Stopwatch timestamp of the last page poll; zero means the page has never polled.
    /// </summary>
    long _pollTicks;
    /// <summary>
    /// Timestamp of the last built snapshot of either kind; the watcher measures its interval from
    /// it, so a page-driven sample also delays the next background one.
    /// </summary>
    long _lastSampleTicks;

    readonly object _watchGate = new();
    Thread? _watcher;
    CancellationTokenSource? _watchCts;
    /// <summary>
    /// Wakes the watcher early, either to re-read a changed interval or to notice cancellation.
    /// </summary>
    readonly AutoResetEvent _wake = new(false);
    bool _disposed;

    /// <summary>The bounded sample history and its disk store.</summary>
    public ThermalHistoryStore History { get; }

    /// <summary>Recent alerts that were actually delivered.</summary>
    public ThermalAlertLog AlertLog { get; }

    /// <summary>
    /// Per-sensor running statistics and a change stamp.
    /// </summary>
    sealed class Track
    {
        public DateTime FirstSeen;
        public bool Changed;
        /// <summary>
        /// Min starts at the largest double and Max at the smallest, so the first sample replaces
        /// both.
        /// </summary>
        public double Min = double.MaxValue;
        public double Max = double.MinValue;
        /// <summary>NaN until a sample arrives.</summary>
        public double Last = double.NaN;
    }

    public ThermalEngine(
        AppServices services,
        IReadOnlyList<IThermalSource>? sources = null,
        Func<DateTime>? clock = null,
        Func<bool>? isElevated = null,
        Func<bool>? fullscreenProbe = null
    )
    {
        _services = services;
        _now = clock ?? (() => DateTime.UtcNow);
        _isElevated = isElevated ?? (() => Platform.IsElevated);
        _fullscreen = fullscreenProbe ?? FullscreenAppRunning;

        _folder = Path.Combine(services.Paths.Root, "thermal");
        History = new(_folder);
        AlertLog = new(_folder);

        // With no injected sources, the default set is built around one shared PDH query; the
        // trip-point source is created first because the zone source takes it as a dependency.
        if (sources is null)
        {
            _pdh = new();
            var trips = new AcpiTripSource(_isElevated);
            _sources =
            [
                trips,
                new AcpiZoneSource(_pdh, trips),
                new CpuThrottleSource(_pdh),
                new GpuSource(),
                new DriveSource(_isElevated),
                new BatterySource(),
                new HpBiosSource(_isElevated),
                new DellSysmanSource(_isElevated),
                new TemperatureProbeSource(_isElevated),
            ];

            // The first frequency reading is against an empty interval; taking it in the
            // constructor means the first real poll already has a figure.
            _pdh.Collect();
        }
        else
        {
            _sources = sources;
        }

        // A missing or unreadable settings file gives null, which falls back to the defaults;
        // either way the result is normalized before the evaluator is configured from it.
        var stored = AtomicFile.Read<ThermalAlertSettings>(Path.Combine(_folder, "settings.json"));
        _settings = ThermalSettingsTools.Normalize(stored ?? ThermalSettingsTools.Defaults());
        _evaluator.Configure(_settings.Curves, _settings.CooldownMinutes);
    }

    /// <summary>The current alert settings.</summary>
    public ThermalAlertSettings Settings
    {
        get
        {
            lock (_settingsGate)
            {
                return _settings;
            }
        }
    }

    /// <summary>Applies a patch, saves it, and rebuilds the evaluator's state from the
    /// result.</summary>
    public ThermalAlertSettings SetSettings(ThermalAlertSettingsPatch patch)
    {
        ThermalAlertSettings next;
        lock (_settingsGate)
        {
            // The patch is applied and stored under the settings lock only, so readers never see a
            // half-applied value; the evaluator is reconfigured afterwards under _gate.
            next = ThermalSettingsTools.Apply(_settings, patch);
            _settings = next;
        }

        lock (_gate)
        {
            _evaluator.Configure(next.Curves, next.CooldownMinutes);
        }

        // Saving and auditing each swallow their own failures, so the new settings stay in force
        // in memory even when the disk write or the audit entry fails.
        try
        {
            AtomicFile.Write(Path.Combine(_folder, "settings.json"), RpcJson.Serialize(next));
        }
        catch (Exception ex)
        {
            Log.Warn($"Thermal: settings could not be saved: {ex.Message}");
        }

        try
        {
            _services.Audit?.Append(
                "thermal.settings.set",
                "thermal alerts",
                AuditOutcome.Success,
                detail: $"enabled={next.Enabled}, preset={next.Preset}, cooldown={next.CooldownMinutes} min, interval={next.BackgroundIntervalSec} s, channels={Channel(next)}"
                    .TrimEnd()
            );
        }
        catch (Exception ex)
        {
            Log.Debug($"Thermal: audit failed: {ex.Message}");
        }

        // A change in whether the watcher is needed takes effect at once; the interval is
        // read on each pass, so a new one needs no restart.
        ApplyWatcher();
        return next;

        // Lists the enabled channels separated by spaces, for example "windows inApp"; with none
        // enabled it returns an empty string, which the TrimEnd in the audit detail then leaves
        // without a trailing space.
        static string Channel(ThermalAlertSettings s)
        {
            var parts = new List<string>();
            if (s.Channels.Windows) parts.Add("windows");
            if (s.Channels.InApp) parts.Add("inApp");
            if (s.Channels.Copilot) parts.Add("copilot");
            return string.Join(" ", parts);
        }
    }

    /// <summary>Marks that the page just asked for a reading, so the watcher samples more
    /// often while it stays open.</summary>
    public void NotePagePoll()
    {
        Volatile.Write(ref _pollTicks, Stopwatch.GetTimestamp());
    }

    bool PageIsPolling
    {
        get
        {
            var ticks = Volatile.Read(ref _pollTicks);
            // Zero means never polled. Otherwise the page counts as open for ten seconds after the
            // last poll: a poll 4 s ago gives true, one 12 s ago gives false.
            return ticks != 0 && Stopwatch.GetElapsedTime(ticks) < PagePollWindow;
        }
    }

    /// <summary>
    /// A snapshot of every sensor. A full sample also reads the PC-maker sources; a cheap
    /// one reads only the sources that are cheap to poll. Alerts that fire are delivered
    /// in the background.
    /// </summary>
    public ThermalSnapshot Sample(bool full)
    {
        ThermalAlertSettings settings;
        ThermalSnapshot snap;
        List<ThermalTrigger>? triggers = null;
        lock (_gate)
        {
            // After Dispose, no source is read; the caller gets the last full snapshot, else the
            // last cheap one, else an empty snapshot stamped with the current time.
            if (_disposed)
            {
                return _fullSnap ?? _cheapSnap ?? new ThermalSnapshot { SampledUtc = _now() };
            }

            // A fresh full snapshot serves either kind of request.
            if (_fullSnap is not null && Stopwatch.GetElapsedTime(_fullTicks) < SnapshotCache)
            {
                return _fullSnap;
            }

            // A cheap snapshot only answers cheap requests, so a full request 0.5 s after a cheap
            // sample still rebuilds with all sources.
            if (!full && _cheapSnap is not null && Stopwatch.GetElapsedTime(_cheapTicks) < SnapshotCache)
            {
                return _cheapSnap;
            }

            snap = Build(full, out var readings);
            _lastSampleTicks = Stopwatch.GetTimestamp();
            if (full)
            {
                _fullSnap = snap;
                _fullTicks = _lastSampleTicks;
            }
            else
            {
                _cheapSnap = snap;
                _cheapTicks = _lastSampleTicks;
            }

            // Settings is read once and the same instance is passed to every delivery task from
            // this sample, so a settings change mid-delivery does not mix channels.
            settings = Settings;
            if (settings.Enabled)
            {
                var fired = _evaluator.Evaluate(snap.SampledUtc, readings);
                if (fired.Count > 0)
                {
                    // The fired triggers are copied into a list owned by this call before the lock
                    // is released.
                    triggers = new List<ThermalTrigger>(fired);
                }
            }
        }

        // History is saved outside _gate so disk writes do not block other samplers; delivery
        // tasks are fire-and-forget and log their own failures.
        History.Save(false);
        if (triggers is not null)
        {
            foreach (var trigger in triggers)
            {
                _ = Task.Run(() => DeliverAsync(trigger, settings, snap.SampledUtc));
            }
        }

        return snap;
    }

    /// <summary>Reads the sources and assembles a snapshot, returning the readings the
    /// evaluator may alert on.</summary>
    internal ThermalSnapshot Build(bool full, out List<ThermalReading> readings)
    {
        var now = _now();
        var context = new SampleContext { Full = full, NowUtc = now };
        // PDH counters are collected before any source reads them, so frequency and throttle
        // figures cover the interval since the previous sample.
        _pdh?.Collect();

        foreach (var source in _sources)
        {
            // On a cheap sample, sources that are costly to poll are skipped entirely; their
            // statuses are still listed below.
            if (!full && !source.Cheap)
            {
                continue;
            }

            try
            {
                // A failing source is logged and skipped; the sensors it had already added to the
                // context before throwing still go through the loop below.
                source.Sample(context);
            }
            catch (Exception ex)
            {
                Log.Debug($"Thermal: source {source.Status.Id} failed: {ex.Message}");
            }
        }

        var sensors = new List<ThermalSensor>(context.Sensors.Count);
        readings = new List<ThermalReading>(context.Sensors.Count);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var fixedNames = new List<string>();
        foreach (var raw in context.Sensors)
        {
            // The first sensor to report an id wins, in the order of _sources, so an earlier
            // source takes precedence over a later duplicate.
            if (!seen.Add(raw.Id))
            {
                continue;
            }

            var sensor = BuildSensor(raw, now, out var alertable, out var isFixed);
            sensors.Add(sensor);
            if (isFixed)
            {
                fixedNames.Add(raw.Name);
            }

            // Sensors with no Celsius value are still shown but are neither recorded in history
            // nor offered for alerts.
            if (sensor.Celsius is not { } celsius)
            {
                continue;
            }

            var ignored = _services.Ignore.IsIgnoredItem("sensor", sensor.Id);
            // Ignored sensors are still recorded; the last argument tells the store whether the
            // value counts, so an ignored sensor keeps its history without taking part.
            History.Record(now, sensor.Id, sensor.Group, celsius, !ignored);
            // A reading is alertable only if BuildSensor allows it, the sensor is not ignored,
            // and, for a secondary sensor, the evaluator has a curve for that exact id.
            if (alertable && (!raw.Secondary || _evaluator.HasOwnCurve(sensor.Id)) && !ignored)
            {
                readings.Add(new ThermalReading(sensor.Id, sensor.Name, sensor.Group, celsius));
            }
        }

        // Orders by group, then by ordinal id within a group, so the snapshot order is stable
        // between samples.
        sensors.Sort((a, b) => a.Group == b.Group ? string.CompareOrdinal(a.Id, b.Id) : a.Group.CompareTo(b.Group));

        ThermalHottest? hottest = null;
        foreach (var sensor in sensors)
        {
            // The strict comparison keeps the first of equal maxima in sorted order: two sensors
            // both at 71.0 °C give the one with the lower group and id.
            if (sensor.Celsius is { } celsius && (hottest is null || celsius > hottest.Celsius))
            {
                hottest = new ThermalHottest(sensor.Id, celsius);
            }
        }

        var statuses = new List<ThermalSource>();
        foreach (var source in _sources)
        {
            foreach (var status in source.Statuses())
            {
                // Statuses with an empty id are dropped, which lets a source leave out entries it
                // has nothing to report for.
                if (status.Id.Length > 0)
                {
                    statuses.Add(status);
                }
            }
        }

        // These two statuses are always appended as unavailable, so the page can explain why
        // processor and board sensors are absent.
        statuses.Add(new ThermalSource
        {
            Id = "cpu-msr",
            Name = "CPU package and core sensors",
            Available = false,
            Reason = "These need a kernel driver that reads the processor directly. CydeLix does not install one and never loads a third-party driver.",
        });
        statuses.Add(new ThermalSource
        {
            Id = "superio",
            Name = "Motherboard Super I/O chips",
            Available = false,
            Reason = "Fan and board sensors on these chips need a kernel driver. CydeLix does not install one and never loads a third-party driver.",
        });

        var notes = new List<string>
        {
            "Per-core CPU temperatures need a kernel driver, which CydeLix does not install.",
        };
        if (!sensors.Any(IsBoardSensor))
        {
            notes.Add("Motherboard fan and voltage sensors on Super I/O chips need a kernel driver, which CydeLix does not install.");
        }

        if (!sensors.Any(IsCpuTemperature))
        {
            notes.Add("This PC's firmware has no thermal zone for the CPU, so there is no overall CPU temperature. Jalvarex shows processor throttling instead.");
        }

        foreach (var name in fixedNames)
        {
            notes.Add(name + " reports a fixed value, so it is shown as unavailable and Jalvarex ignores it for alerts.");
        }

        var elevated = _isElevated();
        if (!elevated)
        {
            // Only statuses that explicitly need elevation and are currently unavailable are
            // listed; a null NeedsElevation counts as not needing it.
            var needAdmin = statuses
                .Where(s => s.NeedsElevation == true && !s.Available)
                .Select(s => s.Name)
                .ToList();
            if (needAdmin.Count > 0)
            {
                notes.Add("Restart CydeLix as administrator to include: " + string.Join(", ", needAdmin) + ".");
            }
        }

        if (!full)
        {
            notes.Add("Background sample: PC-maker sensors are read only while this page is open.");
        }

        return new ThermalSnapshot
        {
            SampledUtc = now,
            IsElevated = elevated,
            Sensors = sensors,
            Sources = statuses,
            Hottest = hottest,
            Throttling = new ThermalThrottling
            {
                Active = context.ThermalThrottle,
                CpuLimitPercent = context.CpuLimitPercent,
                Reasons = context.ThrottleReasons.Distinct().ToList(),
            },
            Notes = notes,
        };
    }

    /// <summary>Starts the background watcher if the settings ask for it.</summary>
    public void Start()
    {
        ApplyWatcher();
    }

    void ApplyWatcher()
    {
        lock (_watchGate)
        {
            var wanted = Settings.Enabled && !_disposed;
            // Three cases: start a watcher when one is wanted and none runs, stop it when it is no
            // longer wanted, or just wake a running one so it re-reads the interval.
            if (wanted && _watcher is null)
            {
                _watchCts = new CancellationTokenSource();
                var token = _watchCts.Token;
                // The loop receives the token rather than reading _watchCts, because StopWatcher
                // clears that field before the thread ends.
                _watcher = new Thread(() => WatchLoop(token))
                {
                    IsBackground = true,
                    Name = "CydeLix.Thermal",
                    Priority = ThreadPriority.BelowNormal,
                };
                _watcher.Start();
                return;
            }

            if (!wanted && _watcher is not null)
            {
                StopWatcher();
                return;
            }

            if (wanted)
            {
                // Let a running watcher pick up a new interval now.
                _wake.Set();
            }
        }
    }

    /// <summary>Stops the watcher thread; the caller holds the watch gate.</summary>
    void StopWatcher()
    {
        // The fields are cleared first so that ApplyWatcher can start a fresh watcher even if this
        // one takes time to exit.
        var thread = _watcher;
        var cts = _watchCts;
        _watcher = null;
        _watchCts = null;
        try
        {
            cts?.Cancel();
            _wake.Set();
        }
        catch
        {
        }

        // The join is skipped when called on the watcher thread itself, since a thread cannot join
        // itself, and waits at most three seconds otherwise.
        if (thread is not null && thread.IsAlive && Thread.CurrentThread != thread)
        {
            thread.Join(TimeSpan.FromSeconds(3));
        }

        cts?.Dispose();
    }

    void WatchLoop(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested && !_disposed)
            {
                // While the page is open it polls every couple of seconds; otherwise the
                // configured interval applies.
                var interval = PageIsPolling
                    ? TimeSpan.FromSeconds(2)
                    : TimeSpan.FromSeconds(Settings.BackgroundIntervalSec);
                var last = Volatile.Read(ref _lastSampleTicks);
                // With no sample yet the elapsed time is treated as infinite, so the first pass
                // samples at once. Example: a 60 s interval with the last sample 45 s ago waits 15
                // s, unless _wake is set sooner.
                var elapsed = last == 0 ? TimeSpan.MaxValue : Stopwatch.GetElapsedTime(last);
                if (elapsed < interval)
                {
                    // After a wait the loop goes back to the top, so cancellation, a new interval
                    // or a page poll that arrived meanwhile are all taken into account.
                    _wake.WaitOne(interval - elapsed);
                    continue;
                }

                // A disabled setting ends the loop here; the thread exits while _watcher still
                // refers to it until ApplyWatcher runs again.
                if (!Settings.Enabled)
                {
                    break;
                }

                try
                {
                    // The watcher always samples cheaply; PC-maker sources are read only by full
                    // samples requested elsewhere.
                    Sample(false);
                }
                catch (Exception ex)
                {
                    Log.Debug($"Thermal: watcher sample failed: {ex.Message}");
                    // After a failure the loop waits a full interval before trying again, so a
                    // failing sample is not retried in a tight loop.
                    _wake.WaitOne(interval);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"Thermal: watcher stopped: {ex.Message}");
        }
    }

    /// <summary>Whether the background watcher thread is alive.</summary>
    public bool WatcherRunning
    {
        get
        {
            lock (_watchGate)
            {
                var thread = _watcher;
                return thread is not null && thread.IsAlive;
            }
        }
    }

    async Task DeliverAsync(ThermalTrigger t, ThermalAlertSettings settings, DateTime utc)
    {
        try
        {
            // The alert is logged even when no channel took it; Delivered then holds an empty
            // list.
            var delivered = await DeliverAsync(
                t.Message,
                settings,
                false,
                t.Severity == ThermalSeverity.Critical ? "critical" : "warning"
            ).ConfigureAwait(false);
            var alert = new ThermalAlertEvent
            {
                Id = Guid.NewGuid().ToString("N"),
                Utc = utc,
                SensorId = t.Reading.SensorId,
                SensorName = t.Reading.Name,
                Group = t.Reading.Group,
                Celsius = Math.Round(t.Reading.Celsius, 1),
                SustainedSeconds = t.SustainedSeconds,
                Severity = t.Severity,
                Message = t.Message,
                Delivered = delivered,
            };
            AlertLog.Add(alert);
            // The in-app channel is an event emitted on the router; the delivery helper only
            // counts it and sends nothing itself.
            if (settings.Channels.InApp)
            {
                _services.Router.Emit("thermal.alert", alert);
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"Thermal: alert delivery failed: {ex.Message}");
        }
    }

    /// <summary>Sends a message on every channel that is turned on and returns the ones
    /// that took it.</summary>
    async Task<List<string>> DeliverAsync(string message, ThermalAlertSettings settings, bool ignoreQuiet, string severity)
    {
        var delivered = new List<string>(3);
        var router = _services.Router;
        // Each external channel is tried only if it is enabled and the router has a handler for
        // its route; a failure on one does not stop the other.
        if (settings.Channels.Windows && router.Has("app.notify"))
        {
            // The full-screen hold applies only to the Windows notification; test sends pass
            // ignoreQuiet to bypass it.
            if (!ignoreQuiet && settings.QuietWhileFullscreen && SafeFullscreen())
            {
                Log.Debug("Thermal: Windows notification held while a full-screen app runs.");
            }
            else
            {
                try
                {
                    await router.InvokeAsync<object>(
                        "app.notify",
                        new { title = "Jalvarex", body = message },
                        CancellationToken.None
                    ).ConfigureAwait(false);
                    delivered.Add("windows");
                }
                catch (Exception ex)
                {
                    Log.Debug($"Thermal: Windows notification failed: {ex.Message}");
                }
            }
        }

        if (settings.Channels.Copilot && router.Has("copilot.postNotice"))
        {
            try
            {
                await router.InvokeAsync<object>(
                    "copilot.postNotice",
                    new { title = "Jalvarex", body = message, route = "temperatures", severity },
                    CancellationToken.None
                ).ConfigureAwait(false);
                delivered.Add("copilot");
            }
            catch (Exception ex)
            {
                Log.Debug($"Thermal: Copilot notice failed: {ex.Message}");
            }
        }

        if (settings.Channels.InApp)
        {
            delivered.Add("inApp");
        }

        return delivered;
    }

    /// <summary>
    /// A probe that throws counts as no full-screen app, so the notification is sent.
    /// </summary>
    bool SafeFullscreen()
    {
        try
        {
            return _fullscreen();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Whether Windows reports the user as busy: a busy app, a full-screen
    /// Direct3D app, or presentation mode.</summary>
    static bool FullscreenAppRunning()
    {
        try
        {
            // A zero result means the call succeeded; any other result or an exception counts as
            // not busy.
            return SHQueryUserNotificationState(out var state) == 0 && state is >= 2 and <= 4;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Sends a sample warning on every channel that is turned on, ignoring the
    /// full-screen hold.</summary>
    public async Task<ThermalTestResult> TestAsync(ThermalGroup group)
    {
        var settings = Settings;
        // The test uses fixed figures, 87 °C sustained for 120 s, and an empty sensor name.
        var message = "This is a test. " + ThermalMessages.Warning(group, "", 87, 120);
        var delivered = await DeliverAsync(message, settings, true, "warning").ConfigureAwait(false);
        if (settings.Channels.InApp)
        {
            _services.Router.Emit(
                "thermal.alert",
                new ThermalAlertEvent
                {
                    Id = "test-" + Guid.NewGuid().ToString("N"),
                    Utc = _now(),
                    SensorId = "test",
                    SensorName = "Test",
                    Group = group,
                    Celsius = 87,
                    SustainedSeconds = 120,
                    Severity = ThermalSeverity.Warning,
                    Message = message,
                    Delivered = delivered,
                }
            );
        }

        // Because an enabled in-app channel is always counted, an empty list means every channel
        // was off or every enabled external channel failed or lacked a handler.
        return new ThermalTestResult(
            delivered,
            delivered.Count == 0 ? "No notification channel is turned on, so nothing was sent." : message
        );
    }

    /// <summary>Stops the watcher and flushes the history to disk.</summary>
    public void Stop()
    {
        lock (_watchGate)
        {
            // StopWatcher expects the watch gate to be held by its caller.
            StopWatcher();
        }

        try
        {
            // The final save passes true where samples pass false; its failures are swallowed so
            // shutdown always completes.
            History.Save(true);
        }
        catch
        {
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // The flag is set under _gate so a Sample running concurrently either finishes first or
        // sees it and returns the cached snapshot; a second Dispose returns here.
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
        }

        Stop();
        foreach (var source in _sources)
        {
            try
            {
                source.Dispose();
            }
            catch
            {
            }
        }

        // The PDH query and the wake event are released only after Stop has joined the watcher,
        // since the watcher waits on _wake.
        _pdh?.Dispose();
        _wake.Dispose();
    }
}
