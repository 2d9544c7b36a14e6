using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using CydeLix.Core;
using CydeLix.Core.Audit;
using CydeLix.Core.Jobs;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;
using CydeLix.Engines.Tuning.Common;

namespace CydeLix.Engines.Tuning.Optimize;

/// <summary>
/// Drive optimization (TRIM for SSDs, defragment for HDDs) as an RPC service.
/// <para>
/// Listing volumes: the cached fast path for ordinary refreshes, the fragmentation
/// measurement behind the <c>analyze</c> flag. A measurement of a large drive can take
/// minutes, so it runs on a background task and its result is folded into the next refresh.
/// Slow external commands run through the injectable IProcessRunner, and the WMI subject
/// through IVolumeSource.
/// </para>
/// </summary>
public sealed class OptimizeService
{
    // Listing volumes is the GUI's constant-refresh path, so answer it from a short window
    // rather than re-running WMI and the fsutil subprocess on every request.
    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(20);
    // How long an analyze refresh waits for the measurements it started. On expiry the
    // results land on a later refresh.
    private static readonly TimeSpan AnalysisWait = TimeSpan.FromSeconds(20);

    public OptimizeService(
        AppServices services,
        IVolumeSource? volumes = null,
        IProcessRunner? runner = null,
        Func<bool>? isElevated = null)
    {
        _services = services;
        _volumes = volumes ?? new WmiVolumeSource();
        _runner = runner ?? ProcessRunner.Instance;
        _isElevated = isElevated ?? (() => Platform.IsElevated);
        // Analysis tasks are detached (they outlive the RPC call that asked for them), so
        // they derive shutdown from this instead of from a caller's token.
        _lifetime = CancellationTokenSource.CreateLinkedTokenSource(services.Shutdown);
        _fragmentation = new FragmentationStore(
            Path.Combine(services.Paths.Cache, FragmentationFileName));
    }

    /// <summary>The persisted per-drive fragmentation-sample file, relative to the cache directory.</summary>
    public const string FragmentationFileName = "optimize-fragmentation.json";
    private readonly AppServices _services;
    private readonly IVolumeSource _volumes;
    private readonly IProcessRunner _runner;
    // Measuring fragmentation and optimizing need an elevated broker. Injected so tests can
    // drive the unelevated path.
    private readonly Func<bool> _isElevated;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly ConcurrentDictionary<string, DateTime> _lastOptimized =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly FragmentationStore _fragmentation;
    private readonly CancellationTokenSource _lifetime;
    private readonly object _analysesGate = new();
    // Drive letter → the measurement already in flight, so a second request joins it
    // instead of starting another defrag /A pass.
    private readonly Dictionary<string, Analysis> _analyses =
        new(StringComparer.OrdinalIgnoreCase);

    private IReadOnlyList<VolumeInfo>? _cached;
    private DateTime _cachedUtc;
    private int _running;

    /// <summary>
    /// The on-disk shape of the fragmentation store. <see cref="Percent"/> is null when
    /// <c>defrag /A</c> ran but printed no figure (a drive it cannot analyze); <see cref="Utc"/>
    /// is when the sample was taken.
    /// </summary>
    public sealed record FragmentationSample(double? Percent, DateTime Utc);

    /// <summary>
    /// Last analyzed fragmentation per drive, persisted across broker restarts: <c>defrag /A</c>
    /// on a large drive takes minutes, so every refresh after an analysis is handed the
    /// banked figure instead of leaving the column empty. A sample is used only while it is
    /// younger than its TTL and no defragmentation is recorded after it.
    /// </summary>
    public sealed class FragmentationStore
    {
        // A measured figure is trusted for a week; a sample without a figure is re-probed
        // after a few hours.
        public static readonly TimeSpan MeasuredTtl = TimeSpan.FromDays(7);
        public static readonly TimeSpan NullTtl = TimeSpan.FromHours(6);

        private readonly Dictionary<string, FragmentationSample> _samples =
            new(StringComparer.OrdinalIgnoreCase);
        private readonly object _gate = new();
        private readonly string _file;

        public FragmentationStore(string file)
        {
            _file = file;
            try
            {
                if (File.Exists(file))
                {
                    var read = JsonSerializer.Deserialize<Dictionary<string, FragmentationSample>>(
                        File.ReadAllText(file), RpcJson.Options);
                    if (read is not null)
                    {
                        foreach (var (key, sample) in read)
                        {
                            // Keys are normalized on load, so "c:" in the file and "C" map to one
                            // entry, and a later key overwrites an earlier one. Null samples and
                            // keys that are not a single drive letter are dropped.
                            if (NormalizeLetter(key) is { } letter && sample is not null)
                            {
                                // JSON loses the kind; these are UTC instants.
                                _samples[letter] = sample with
                                {
                                    Utc = DateTime.SpecifyKind(sample.Utc, DateTimeKind.Utc)
                                };
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A missing or corrupt file leaves the store empty, and the service still starts.
                // Every HDD then counts as not fresh until it is measured again.
                Log.Warn($"Fragmentation samples could not be loaded: {ex.Message}");
            }
        }

        /// <summary>The measurement recorded for <paramref name="letter"/>, if any.</summary>
        public bool TryGet(string letter, out FragmentationSample? sample)
        {
            lock (_gate)
            {
                return _samples.TryGetValue(letter, out sample);
            }
        }

        /// <summary>
        /// The banked percentage while the sample is usable (see <see cref="IsUsable"/>), or null.
        /// <para>
        /// <paramref name="last"/>, when given, is the latest defragmentation the event log
        /// knows of: one recorded after the sample was taken means the banked figure is
        /// already wrong, so null is returned and the next analysis replaces it.
        /// </para>
        /// </summary>
        public double? Current(string letter, DefragEvent? last)
        {
            // The sample is only read when TryGet returned true, so the null-forgiving operator
            // holds here. Both the percentage and the no-figure case pass through IsUsable before
            // anything is returned.
            if (!TryGet(letter, out var sample) || !IsUsable(sample!, last, DateTime.UtcNow))
            {
                return null;
            }
            return sample!.Percent;
        }

        /// <summary>
        /// True when a usable banked sample exists, so the analyze pass may leave the drive
        /// alone — the same rule <see cref="Current"/> applies.
        /// </summary>
        public bool IsFresh(string letter, DefragEvent? last)
        {
            return TryGet(letter, out var sample)
                && IsUsable(sample!, last, DateTime.UtcNow);
        }

        /// <summary>
        /// The rule <see cref="Current"/> and <see cref="IsFresh"/> both apply, on a sample
        /// already in hand: a percentage is trusted within <see cref="MeasuredTtl"/> until the
        /// drive is defragmented after it; a no-figure sample until <see cref="NullTtl"/>.
        /// </summary>
        public static bool IsUsable(FragmentationSample s, DefragEvent? last, DateTime nowUtc)
        {
            var age = nowUtc - s.Utc;
            if (s.Percent is null)
            {
                // A no-figure sample ignores later defrag events and expires only by age. After
                // six hours IsFresh turns false and the drive is measured again.
                return age < NullTtl;
            }
            // A defrag event stamped at exactly the sample's instant still counts as before it, so
            // the sample stays usable. Example: sample at 10:00, event at 10:05, fails; event at
            // 09:55, passes while younger than seven days.
            return age < MeasuredTtl && (last is null || last.Utc <= s.Utc);
        }

        /// <summary>
        /// Bank <paramref name="percent"/> for <paramref name="letter"/> and flush the
        /// store to disk. Persistence failures are swallowed into the log — the store is a
        /// cache, and the analysis result already went to the caller.
        /// </summary>
        public void Set(string letter, double? percent)
        {
            lock (_gate)
            {
                // The whole dictionary is written under the same lock that guards reads. Two
                // concurrent Set calls therefore never interleave their file writes.
                _samples[letter] = new FragmentationSample(percent, DateTime.UtcNow);
                try
                {
                    // The directory is created on each save, so a cache directory that is absent
                    // at startup does not stop persistence.
                    Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
                    File.WriteAllText(_file,
                        JsonSerializer.Serialize(_samples, RpcJson.Options), Encoding.UTF8);
                }
                catch (Exception ex)
                {
                    Log.Warn($"Fragmentation samples could not be saved: {ex.Message}");
                }
            }
        }
    }

    /// <summary>
    /// Cancel any background fragmentation measurement because the process is going away.
    /// </summary>
    public void Shutdown()
    {
        try { _lifetime.Cancel(); }
        catch
        {
            // The source may already be disposed; shutdown has reached it either way.
        }
    }

    /// <summary>
    /// True while the fragmentation measurement for <paramref name="letter"/> is in flight.
    /// </summary>
    public bool IsAnalyzing(string letter)
    {
        lock (_analysesGate)
        {
            return _analyses.ContainsKey(letter);
        }
    }

    /// <summary>
    /// One running fragmentation measurement other callers may join instead of starting
    /// their own: <paramref name="Task"/> completes when the <c>defrag.exe /A</c> pass does,
    /// and <paramref name="Cts"/> is what cancels it.
    /// </summary>
    private sealed record Analysis(Task Task, CancellationTokenSource Cts);

    public Task<IReadOnlyList<VolumeInfo>> VolumesAsync(CancellationToken ct)
        => VolumesAsync(analyze: false, ct);

    public async Task<IReadOnlyList<VolumeInfo>> VolumesAsync(bool analyze, CancellationToken ct)
    {
        // The non-analyze path serves from the 20 s window (see CacheTtl).
        if (!analyze && Cached() is { } fresh)
        {
            return fresh;
        }

        // The fast path above runs unlocked, so concurrent misses all reach here. One
        // rebuild, not fifty; the rest re-check the cache under the lock.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The second check covers callers that waited on the gate while another caller rebuilt
            // the listing. Analyze requests skip both checks because they must reach
            // EnsureFragmentationAsync.
            if (!analyze && Cached() is { } rebuilt)
            {
                return rebuilt;
            }

            var snapTask = _volumes.QueryAsync(ct);
            var fsutilTask = FsutilAsync(ct);
            var eventsTask = DefragEventsAsync(ct);
            // The WMI query, fsutil and the event-log query are independent, so they run
            // concurrently. A cancellation from any one of them fails the whole refresh, because
            // FsutilAsync and DefragEventsAsync rethrow OperationCanceledException.
            await Task.WhenAll(snapTask, fsutilTask, eventsTask).ConfigureAwait(false);

            var snap = snapTask.Result;
            var fsutil = fsutilTask.Result;
            var lastByLetter = new Dictionary<string, DefragEvent>(
                DefragEventParser.LatestPerLetter(eventsTask.Result), StringComparer.OrdinalIgnoreCase);

            // A drive optimized from inside this app is remembered in memory as well, so the
            // badge reflects it even if the event query skipped the run (e.g. ACLs on the log).
            foreach (var (l, at) in _lastOptimized)
            {
                // The in-app timestamp is used only when it is newer than the logged event, so a
                // later run recorded in the log is never hidden by an older in-memory one.
                if (!lastByLetter.TryGetValue(l, out var e) || at > e.Utc)
                {
                    lastByLetter[l] = new DefragEvent(at, l, "optimization by CydeLix");
                }
            }

            // Fragmentation is measured only on an analyze pass and only for fixed HDDs:
            // defrag /A holds a disk-wide exclusive lock, so ordinary refreshes merge
            // whatever the store already holds.
            if (analyze && snap.FromWmi)
            {
                var hdds = snap.Volumes
                    .Where(v => v.DriveType == DriveTypes.Fixed
                                && snap.DiskByLetter.TryGetValue(v.Letter, out var dk)
                                && dk.Kind == DriveKind.Hdd)
                    .Select(v => (v.Letter,
                        Last: lastByLetter.TryGetValue(v.Letter, out var lastEvent) ? lastEvent : null))
                    .ToList();

                // An unelevated caller is refused only when a measurement is actually needed. If
                // every HDD has a fresh banked figure, the refresh goes ahead and serves those
                // figures.
                if (!_isElevated() && hdds.Any(h => !_fragmentation.IsFresh(h.Letter, h.Last)))
                {
                    throw RpcException.NeedsElevation("Measuring fragmentation");
                }

                await EnsureFragmentationAsync(hdds, ct).ConfigureAwait(false);
            }

            var volumes = new List<VolumeInfo>();
            foreach (var v in snap.Volumes.OrderBy(v => v.Letter))
            {
                // The && binds tighter than the pattern, so this reads (Optical or RamDisk) and
                // Size == 0. An optical or RAM disk with a nonzero size is still listed.
                if (v.DriveType is DriveTypes.Optical or DriveTypes.RamDisk && v.Size == 0)
                {
                    continue; // no medium inserted — nothing to show or optimize
                }
                snap.DiskByLetter.TryGetValue(v.Letter, out var disk);
                snap.ReliabilityByLetter.TryGetValue(v.Letter, out var reliability);
                lastByLetter.TryGetValue(v.Letter, out var last);

                // A banked measurement is shown while it is still usable (see
                // FragmentationStore.Current); otherwise the column stays blank.
                double? fragmentation = _fragmentation.Current(v.Letter, last);
                bool? fromCache = fsutil is not null
                    ? FsutilParser.TrimEnabledFor(fsutil, v.FileSystem)
                    : null;

                // The fsutil setting is system-wide, so FsutilParser picks the value by file
                // system, not by drive letter.
                volumes.Add(Build(v, disk, reliability, fromCache, last, fragmentation, DateTime.UtcNow));
            }

            _cached = volumes;
            _cachedUtc = DateTime.UtcNow;
            return volumes;
        }
        finally
        {
            _gate.Release();
        }
    }

    private IReadOnlyList<VolumeInfo>? Cached()
    {
        var cached = _cached;
        return cached is not null && DateTime.UtcNow - _cachedUtc < CacheTtl ? cached : null;
    }

    /// <summary>Pure assembly of one row from the gathered facts. Public for tests.</summary>
    public static VolumeInfo Build(
        RawVolume v,
        PhysicalDiskInfo? disk,
        ReliabilityInfo? rel,
        bool? trimEnabled,
        DefragEvent? last,
        double? fragmentation,
        DateTime nowUtc)
    {
        // The physical-disk kind takes precedence. The drive type is only a fallback, and a fixed
        // drive that lacks disk info becomes Unknown.
        var kind = disk?.Kind ?? v.DriveType switch
        {
            DriveTypes.Removable => DriveKind.Removable,
            DriveTypes.Network => DriveKind.Network,
            DriveTypes.Optical => DriveKind.Optical,
            _ => DriveKind.Unknown,
        };

        bool ntfsLike = v.FileSystem.Equals("NTFS", StringComparison.OrdinalIgnoreCase)
                     || v.FileSystem.Equals("ReFS", StringComparison.OrdinalIgnoreCase);
        bool trimSupported = kind == DriveKind.Ssd && ntfsLike;

        // Reliability wear is used only when it lies in 0..100; for example, wear 12 gives health
        // 88. Outside that range the code falls back to the disk's HealthStatus code, and any
        // unrecognised code gives null.
        double? health = rel?.Wear is { } wear && wear is >= 0 and <= 100 ? 100 - wear
            : disk?.HealthStatus switch
            {
                0 => 100, // Healthy
                1 => 60,  // Warning
                2 => 20,  // Unhealthy
                _ => null,
            };

        var recommendation = kind switch
        {
            // A retrim is worth flagging on a TRIM-capable drive that has never been
            // optimized or not for 30 days.
            DriveKind.Ssd => trimSupported && (last is null || nowUtc - last.Utc > TimeSpan.FromDays(30))
                ? OptimizeRecommendation.Trim
                : OptimizeRecommendation.None,
            DriveKind.Hdd => fragmentation is > 10 ? OptimizeRecommendation.Defrag
                : fragmentation is not null ? OptimizeRecommendation.None
                : OptimizeRecommendation.Analyze,
            DriveKind.Unknown => fragmentation is > 10
                ? OptimizeRecommendation.Defrag
                : OptimizeRecommendation.Analyze,
            _ => OptimizeRecommendation.None,
        };

        string? hint = null;
        if (kind == DriveKind.Ssd)
        {
            var b = new StringBuilder();
            if (rel is not null && (rel.Wear is not null || rel.PowerOnHours is not null || rel.TemperatureC is not null))
            {
                var facts = new List<string>();
                if (rel.Wear is { } w)
                {
                    facts.Add(w == 0 ? "no measurable wear" : $"{w}% of its rated write endurance used");
                }
                if (rel.PowerOnHours is { } hours)
                {
                    facts.Add($"{hours:N0} power-on hours");
                }
                // A temperature of zero or below is left out as a reading that carries no
                // information.
                if (rel.TemperatureC is { } temp and > 0)
                {
                    facts.Add($"{temp} °C");
                }
                // Missing error counters count as zero. The errors fact is always added once any
                // of wear, hours or temperature is present.
                var errors = (rel.ReadErrorsTotal ?? 0) + (rel.WriteErrorsTotal ?? 0);
                facts.Add(errors == 0 ? "no read/write errors" : $"{errors:N0} read/write errors logged");
                b.Append("The drive reports ").Append(string.Join(", ", facts)).Append(". ");
            }
            b.Append(trimEnabled switch
            {
                true => "TRIM is enabled, so freed blocks are reported to the controller and write amplification stays low.",
                false => "TRIM is disabled: freed blocks are not reported to the controller, which raises write amplification and wears the drive faster. Run 'fsutil behavior set DisableDeleteNotify 0' as administrator to enable it.",
                null => trimSupported
                    ? "TRIM status could not be read; a periodic retrim keeps write amplification low."
                    : "TRIM is not available for this file system.",
            });
            if (last is not null)
            {
                b.Append($" Last optimizer run: {last.Operation}.");
            }
            else
            {
                b.Append(" No optimizer run is recorded in the event log.");
            }
            hint = b.ToString();
        }

        return new VolumeInfo
        {
            Letter = v.Letter,
            Label = v.Label,
            Kind = kind,
            TotalBytes = v.Size,
            FreeBytes = v.SizeRemaining,
            TrimSupported = trimSupported,
            TrimEnabled = trimSupported ? trimEnabled : null,
            FragmentationPercent = fragmentation,
            LastOptimizedUtc = last?.Utc,
            WriteAmplificationHint = hint,
            Recommendation = recommendation,
            HealthPercent = health,
        };
    }

    /// <summary>
    /// Start a measurement for every drive whose banked figure is no longer usable and wait
    /// a bounded slice (<see cref="AnalysisWait"/>) for them. A measurement that takes longer
    /// keeps running and its result appears on a later refresh.
    /// </summary>
    private async Task EnsureFragmentationAsync(
        IEnumerable<(string Letter, DefragEvent? lastEvent)> volumes, CancellationToken ct)
    {
        // defrag /A needs an elevated broker, and must not run beside an optimization.
        if (!_isElevated() || Volatile.Read(ref _running) == 1) return;

        var spawned = new List<Task>();
        foreach (var (letter, lastEvent) in volumes)
        {
            if (_fragmentation.IsFresh(letter, lastEvent))
            {
                continue;
            }
            spawned.Add(StartAnalysis(letter));
        }

        if (spawned.Count == 0)
        {
            return;
        }
        try
        {
            // WaitAsync gives up only on waiting; the analysis tasks keep running. Cancelling ct
            // throws OperationCanceledException out to the caller, while the measurements
            // themselves stop only through _lifetime.
            await Task.WhenAll(spawned).WaitAsync(AnalysisWait, ct).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            Log.Info("Fragmentation analysis still running; results will appear on the next volume refresh.");
        }
    }

    /// <summary>
    /// Run the <c>defrag /A /U</c> measurement for <paramref name="letter"/> on a detached
    /// task, single-flighted in <see cref="_analyses"/>: a drive already being measured
    /// returns its task as-is, so the caller joins instead of stacking a second pass.
    /// </summary>
    private Task StartAnalysis(string letter)
    {
        // Under the gate so the finally below cannot remove the entry before it is planted.
        lock (_analysesGate)
        {
            if (_analyses.TryGetValue(letter, out var running))
            {
                return running.Task;
            }
            // Linked to the service lifetime so Shutdown cancels a measurement still running.
            var cts = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            var token = cts.Token;
            var task = Task.Run(async () =>
            {
                try
                {
                    var output = await _runner.RunAsync(
                        "defrag.exe", $"{letter}: /A /U",
                        TimeSpan.FromMinutes(10), token).ConfigureAwait(false);
                    var report = DefragOutputParser.Parse(output.Combined, output.ExitCode);
                    // A null figure is banked as well. That stops the drive being re-probed on
                    // every analyze refresh until NullTtl expires.
                    _fragmentation.Set(letter, report.FragmentationPercent);
                    if (report.FragmentationPercent is null)
                    {
                        Log.Info($"defrag {letter}: /A gave no fragmentation figure: {(report.Error ?? "unrecognised output").Trim()}");
                    }
                    // Invalidate the cache rather than patching it: the result is visible on
                    // the next refresh without waiting out the old cached listing's TTL.
                    _cached = null;
                }
                catch (OperationCanceledException)
                {
                    Log.Info($"Fragmentation analysis of {letter}: cancelled.");
                }
                catch (Exception ex)
                {
                    // A failed measurement stays unknown rather than being guessed at.
                    Log.Warn($"Fragmentation analysis of {letter}: failed: {ex.Message}");
                }
                finally
                {
                    lock (_analysesGate) { _analyses.Remove(letter); }
                    // The source is disposed here, so CancelAnalysisAsync can find a disposed
                    // source and must tolerate ObjectDisposedException.
                    cts.Dispose();
                }
            });
            _analyses[letter] = new Analysis(task, cts);
            return task;
        }
    }

    /// <summary>
    /// Cancel the measurement for <paramref name="letter"/>, if any, and wait for the aborted
    /// pass to finish.
    /// </summary>
    private async Task CancelAnalysisAsync(string letter)
    {
        Analysis? analysis;
        lock (_analysesGate)
        {
            // The lookup is taken under the lock, but the cancel and the await happen outside it.
            // Holding the lock there would deadlock with the task's finally, which needs the same
            // lock.
            _analyses.TryGetValue(letter, out analysis);
        }
        if (analysis is null)
        {
            return;
        }
        try
        {
            analysis.Cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The measurement's own finally disposed the source — it is already over.
        }
        try { await analysis.Task.ConfigureAwait(false); }
        catch { /* cancelled/faulted measurement already logged its own outcome */ }
    }

    /// <summary>
    /// Reads the system-wide TRIM setting via <c>fsutil</c>; null when it cannot be read.
    /// </summary>
    private async Task<string?> FsutilAsync(CancellationToken ct)
    {
        try
        {
            var output = await _runner.RunAsync(
                "fsutil.exe", "behavior query DisableDeleteNotify",
                TimeSpan.FromSeconds(8), ct).ConfigureAwait(false);
            // Output that lacks the setting name is treated as unreadable, not as enabled, so an
            // unexpected fsutil reply becomes a null TRIM state.
            return output.ExitCode == 0 && output.StdOut.Contains("DisableDeleteNotify", StringComparison.OrdinalIgnoreCase)
                ? output.StdOut : null;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The 60 most recent optimizer events from the Application log, newest first.
    /// </summary>
    private async Task<IReadOnlyList<DefragEvent>> DefragEventsAsync(CancellationToken ct)
    {
        const string query =
            "qe Application /q:\"*[System[Provider[@Name='Microsoft-Windows-Defrag'] and (EventID=258)]]\" /c:60 /rd:true /f:xml";
        var cap = TimeSpan.FromSeconds(15);
        try
        {
            var output = await _runner.RunAsync("wevtutil.exe", query, cap, ct).ConfigureAwait(false);
            // A nonzero exit, for example when the log cannot be read, yields no events instead of
            // failing the refresh. Dates then fall back to the in-memory _lastOptimized map.
            return output.ExitCode == 0
                ? DefragEventParser.Parse(output.StdOut)
                : Array.Empty<DefragEvent>();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return Array.Empty<DefragEvent>();
        }
    }

    /// <summary>
    /// Start a drive optimization as a single-flight background job.
    /// <para>
    /// Analyze runs <c>defrag &lt;letter&gt; /A</c>, trim <c>/L</c>, slab consolidation
    /// <c>/K</c>; otherwise HDDs are defragmented with <c>/D</c> and other drives optimized
    /// with <c>/O</c>. Defragmentation and slab consolidation measure fragmentation first with
    /// <c>/A</c>. Progress comes from defrag's own percentage lines.
    /// </para>
    /// </summary>
    public async Task<JobHandle> RunAsync(OptimizeRequest request, CancellationToken ct)
    {
        var letter = NormalizeLetter(request?.Letter)
            ?? throw RpcException.InvalidParams("A drive letter such as \"C\" is required.");
        if (!_isElevated())
        {
            throw RpcException.NeedsElevation("Optimizing drives");
        }

        // The listing supplies the drive kind and TRIM support.
        var volume = (await VolumesAsync(ct).ConfigureAwait(false))
            .FirstOrDefault(v => v.Letter.Equals(letter, StringComparison.OrdinalIgnoreCase))
            ?? throw RpcException.NotFound($"Drive {letter}:");

        if (volume.Kind is DriveKind.Network or DriveKind.Optical)
        {
            throw RpcException.Unsupported(
                $"Drive {letter}: is a {volume.Kind.ToString().ToLowerInvariant()} volume and cannot be optimized.");
        }
        if (request!.Mode == OptimizeMode.Trim && !volume.TrimSupported)
        {
            throw RpcException.Unsupported(
                $"Drive {letter}: does not support TRIM (it is not an SSD with NTFS/ReFS). Use analyze or defrag instead.");
        }

        // Overlapping defrag runs can deadlock the disk, so only one run per engine may start.
        if (Interlocked.CompareExchange(ref _running, 1, 0) == 1)
        {
            throw RpcException.Busy("Another drive optimization is already running. Wait for it to finish.");
        }

        // Capture mode and kind up front so the job runs exactly what it was started for.
        var mode = request.Mode;
        var kind = volume.Kind;

        return _services.Jobs.Start(
            JobKind.Optimize,
            async ctx =>
            {
                try
                {
                    var output = new StringBuilder();
                    double? before = null, after = null;

                    ctx.Report(-1, $"Preparing {letter}:");
                    // A background measurement of this drive must not overlap the run below.
                    await CancelAnalysisAsync(letter).ConfigureAwait(false);

                    if (mode == OptimizeMode.Defrag || mode == OptimizeMode.SlabConsolidate)
                    {
                        var analysis = await RunDefragAsync(letter, "/A /U", ctx, output, "Analyzing").ConfigureAwait(false);
                        before = analysis.FragmentationPercent;
                    }

                    var args = mode switch
                    {
                        OptimizeMode.Analyze => "/A /U",
                        OptimizeMode.Trim => "/L /U",
                        OptimizeMode.SlabConsolidate => "/K /U",
                        _ => kind == DriveKind.Hdd ? "/D /U" : "/O /U",
                    };

                    var verb = mode switch
                    {
                        OptimizeMode.Analyze => "Analyzing",
                        OptimizeMode.Trim => "Retrimming",
                        OptimizeMode.SlabConsolidate => "Consolidating slabs on",
                        _ => "Optimizing",
                    };
                    var outcome = await RunDefragAsync(letter, args, ctx, output, verb).ConfigureAwait(false);

                    if (mode == OptimizeMode.Analyze)
                    {
                        // Analysis reports one figure; surface it as both "before" and "after".
                        before = outcome.FragmentationPercent;
                        after = outcome.FragmentationPercent;
                    }
                    else if (mode == OptimizeMode.Defrag || mode == OptimizeMode.SlabConsolidate)
                    {
                        // If the run prints no figure, the pre-run measurement is reported as
                        // "after" too. The summary can then show an unchanged percentage.
                        after = outcome.FragmentationPercent ?? before;
                    }

                    if (outcome.Succeeded && mode != OptimizeMode.Analyze)
                    {
                        // Only a successful, non-analyze run records an in-app optimization. This
                        // is what overrides the event-log date in the listing.
                        _lastOptimized[letter] = DateTime.UtcNow;
                    }
                    if (after is not null)
                    {
                        // The post-run figure is preferred for banking. It is stamped now, so it
                        // postdates the _lastOptimized entry just set and stays usable.
                        _fragmentation.Set(letter, after);
                    }
                    else if (before is not null)
                    {
                        _fragmentation.Set(letter, before);
                    }

                    // Dropping the cache makes the next listing show the new date and figure
                    // without waiting out the TTL.
                    _cached = null;
                    var logTail = output.ToString().Trim();
                    if (outcome.Succeeded)
                    {
                        ctx.Outcome.Ok();
                        var summary = mode switch
                        {
                            OptimizeMode.Trim => outcome.TrimmedGigabytes is { } tg
                                ? $"{tg:0.##} GB trimmed" : "retrim completed",
                            OptimizeMode.Analyze => after is { } analyzed
                                ? $"{analyzed:0.#}% fragmented" : "analysis completed",
                            OptimizeMode.SlabConsolidate => outcome.SlabEfficiencyPercent is { } eff
                                ? $"space efficiency {eff:0.#}%" : "slab consolidation completed",
                            _ => before is { } b && after is { } a
                                ? $"fragmentation {b:0.#}% → {a:0.#}%"
                                : "optimization completed",
                        };
                        _services.Audit.Append(
                            "optimize.run", letter + ":", AuditOutcome.Success, null, $"{mode}: {summary}");
                        ctx.Report(100, $"{letter}: {summary}", 1, 1);
                    }
                    else
                    {
                        var error = outcome.Error ?? "defrag did not report success";
                        ctx.Outcome.Fail(letter + ":", error, "defrag");
                        _services.Audit.Append("optimize.run", letter + ":", AuditOutcome.Failure, null, $"{mode}: {error}");
                    }
                    ctx.Outcome.Data = new OptimizeResult(letter, mode, before, after, logTail);

                    return ctx.Outcome;
                }
                finally
                {
                    Interlocked.Exchange(ref _running, 0);
                }
            });
    }

    /// <summary>
    /// Run one <c>defrag</c> pass for the job, echoing its output into
    /// <paramref name="output"/> and its progress lines into the job's progress.
    /// </summary>
    private async Task<DefragReport> RunDefragAsync(string letter, string args, JobContext ctx, StringBuilder output, string verb)
    {
        // A job cancelled between passes, such as after the /A analysis, stops here before another
        // defrag starts.
        ctx.ThrowIfCancelled();
        var commandLine = $"> defrag {letter}: {args}";
        // The onLine callback may run on another thread than this method, so every append to the
        // shared builder takes its lock.
        lock (output)
        {
            output.AppendLine(commandLine);
        }

        var outcome = await _runner.RunAsync(
            "defrag.exe", $"{letter}: {args}",
            TimeSpan.FromHours(6), ctx.CancellationToken,
            onLine: line =>
            {
                lock (output)
                {
                    output.AppendLine(line);
                }

                var clean = line.Trim();
                if (clean.Length == 0)
                {
                    return;
                }
                var percent = DefragOutputParser.ProgressFromLine(clean);
                ctx.Report(percent ?? -1, percent is not null
                    ? $"{verb} {letter}: {percent:0}%"
                    : $"{verb} {letter}: — {Truncate(clean, 80)}", 0, 0, 0, false);
            }).ConfigureAwait(false);

        if (!string.IsNullOrWhiteSpace(outcome.StdErr))
        {
            lock (output)
            {
                output.AppendLine(outcome.StdErr.Trim());
            }
        }
        // A timeout is raised as an exception and not as a failed report. It leaves the job body,
        // which still resets _running in its finally.
        if (outcome.TimedOut)
        {
            throw new TimeoutException($"defrag {letter}: {args} did not finish in time.");
        }

        var report = DefragOutputParser.Parse(outcome.Combined, outcome.ExitCode);
        Log.Info($"defrag {letter}: {args} → exit {outcome.ExitCode}, fragmentation {report.FragmentationPercent?.ToString(CultureInfo.InvariantCulture) ?? "n/a"}");
        return report;
    }

    private static string Truncate(string s, int max) => s.Length > max ? s[..max] + "…" : s;

    /// <summary>
    /// Accepts "C", "c:", "C:" and "C:\" and returns the canonical single uppercase letter, or
    /// null for anything that is not a single ASCII letter drive designator.
    /// </summary>
    public static string? NormalizeLetter(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }
        // Trailing separators are trimmed before colons, so "C:\" becomes "C" while "C\:" keeps
        // only "C\" after the trims and is rejected.
        var s = raw.Trim().TrimEnd('\\', '/').TrimEnd(':');
        return s.Length == 1 && char.IsAsciiLetter(s[0]) ? char.ToUpperInvariant(s[0]).ToString() : null;
    }
}
