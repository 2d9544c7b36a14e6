/*
 * Runs one AutoBeast scan and builds its bloat map. Session vectors are filtered by quick mode.
 * Reservation probes are measured in parallel first. Vectors backed by Cleaner rules are then
 * served from a single Cleaner analysis, and the remaining detectors fan out in parallel. Every
 * phase writes into one shared case-insensitive dictionary keyed by vector id, and a later phase
 * skips ids already present. The finalize step turns results into findings, totals, drive
 * attribution and a score. ProgressEmitter sends throttled progress events through the router as
 * vectors finish. Cancelling the caller's token stops the scan, while a detector's own timeout or
 * error becomes a blocked result.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using CydeLix.Core;
using CydeLix.Core.Logging;
using CydeLix.Core.Ignore;
using CydeLix.Core.Rpc;
using CydeLix.Core.Settings;
using CydeLix.Engines.AutoBeast.Attribution;
using CydeLix.Engines.AutoBeast.Catalog;
using CydeLix.Engines.AutoBeast.Detection;
using CydeLix.Engines.AutoBeast.Detection.Parsers;
using CydeLix.Engines.AutoBeast.Infrastructure;
using CydeLix.Engines.AutoBeast.Platform;
using CydeLix.Engines.AutoBeast.Store;

namespace CydeLix.Engines.AutoBeast.Scanning;

public sealed class Scanner
{
    /// <summary>
    /// Default per-detector budget; DetectorBudget starts at this value.
    /// </summary>
    public static readonly TimeSpan DetectorTimeout = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Used instead of DetectorBudget for any detector that contains a component-store probe, even
    /// one nested in a composite.
    /// </summary>
    public static readonly TimeSpan ComponentStoreTimeout = TimeSpan.FromMinutes(12);

    /// <summary>
    /// Stored component-store facts older than this are not reused.
    /// </summary>
    public static readonly TimeSpan ComponentStoreCacheAge = TimeSpan.FromHours(24);

    public static readonly TimeSpan StorageHistoryTimeout = TimeSpan.FromSeconds(3);

    private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// The same key is used for the in-scan context cache and for the persisted store cache.
    /// </summary>
    public const string ComponentStoreCacheKey = "dism.componentstore";

    public const string UnelevatedWarning = "Sign in as administrator to measure the component store, shadow copies and reserved storage";

    public const string QuickWarning = "Quick scan: component store analysis skipped";

    /// <summary>
    /// Measured separately in RunAsync, and only when elevated. Only its byte count is used, as the
    /// System Volume Information input to drive attribution; it yields no finding.
    /// </summary>
    internal static readonly VectorDefinition SystemVolumeInformationVector = new()
    {
        Id = "attribution.system-volume-information",
        Name = "System Volume Information",
        Description = "Size of System Volume Information for the drive attribution bars.",
        Domain = BloatDomain.Reservations,
        Mode = BloatMode.Informational,
        MinAggressiveness = null,
        Remediation = BloatRemediation.Informational,
        RequiresElevation = true,
        Undo = "Nothing to undo.",
        Consent = "Nothing is changed.",
        RestorePoint = RestorePointMode.None,
        Detector = new ProbeDetector(ProbeKind.SystemVolumeInformation),
        Quick = true
    };

    private readonly AppServices _services;

    private readonly ISystemProbe _probe;

    private readonly IProcessRunner _runner;

    private readonly IDetectorRunner _detectors;

    private readonly IReadOnlyList<VectorDefinition> _catalog;

    private readonly AutoBeastStore _store;

    private readonly CleanerBridge _cleaner;

    /// <summary>
    /// Replaces DetectorTimeout for every detector except those containing a component-store probe.
    /// </summary>
    internal TimeSpan DetectorBudget { get; set; } = DetectorTimeout;

    public Scanner(AppServices services, ISystemProbe probe, IProcessRunner runner, IDetectorRunner detectors,
        IReadOnlyList<VectorDefinition> catalog, AutoBeastStore store)
    {
        _services = services;
        _probe = probe;
        _runner = runner;
        _detectors = detectors;
        _catalog = catalog;
        _store = store;
        _cleaner = new CleanerBridge(services.Router);
    }

    // Reservation probes run first, then the Cleaner phase, then the rest of detection. The
    // remaining detectors fan out across a bounded set of workers and stream each result to the
    // UI as it lands.
    public async Task<ScanOutput> RunAsync(ScanSession session, AutoBeastSettings settings, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var quick = session.Quick;
        var elevated = _probe.IsElevated;
        // With 40 session vectors of which 25 are marked Quick, a quick scan runs 25 and
        // skippedByQuick is 15; a full scan runs all 40.
        var vectors = session.Vectors.Where(v => !quick || v.Quick).ToList();
        var skippedByQuick = session.Vectors.Count - vectors.Count;

        // Concurrent because parallel workers write results into it.
        var detections = new ConcurrentDictionary<string, DetectionResult>(StringComparer.OrdinalIgnoreCase);
        var engineWarnings = new List<string>();
        // The total is the selected vector count, so Done must be called at most once per selected
        // vector.
        var progress = new ProgressEmitter(_services.Router, session.Id, sw, vectors.Count);
        // Filled per Cleaner rule id during the Cleaner phase and exposed through the context, so
        // detectors that run later can reach those results.
        var cleanerResults = new Dictionary<string, DetectionResult>(StringComparer.OrdinalIgnoreCase);
        var ctx = new DetectorContext(_probe, _runner, ct)
        {
            Ignore = _services.Ignore,
            Quick = quick,
            MaxEvidence = 12,
            CleanerResults = cleanerResults,
            KeepRestorePoints = settings.KeepRestorePoints,
            Log = m => Log.Debug($"AutoBeast scan {session.Id}: {m}"),
        };

        // Process names are only used to annotate locked-resource findings.
        IReadOnlySet<string> running;
        // If listing fails, an empty set means Finish marks nothing as locked.
        try { running = _probe.RunningProcesses(); }
        catch (Exception ex)
        {
            Log.Warn($"AutoBeast scan {session.Id}: running processes could not be listed: {ex.Message}");
            running = new HashSet<string>();
        }

        Log.Info($"AutoBeast scan {session.Id} started: {vectors.Count} vectors ({skippedByQuick} skipped by quick scan), elevated={elevated}, background={session.Background}");

        var attributionTimer = Stopwatch.StartNew();
        progress.Phase(ScanPhase.Attribution);

        // Reservation probes are measured first, in parallel with each other.
        var probes = _catalog.Where(v => v.Domain == BloatDomain.Reservations && ContainsProbe(v.Detector) && (!quick || v.Quick)).ToList();
        // Probes come from the whole catalog, so unselected reservation probes are still measured
        // for drive attribution. Only selected ones advance progress, which keeps VectorsDone
        // within VectorsTotal.
        var selectedIds = new HashSet<string>(vectors.Select(v => v.Id), StringComparer.OrdinalIgnoreCase);
        // Reused by the detect phase; both phases run up to one worker per processor.
        var probeOptions = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount, CancellationToken = ct };
        await Parallel.ForEachAsync(probes, probeOptions, async (v, token) =>
        {
            var result = await DetectOneAsync(v, ctx, elevated, running, token).ConfigureAwait(false);
            detections[v.Id] = result;
            if (selectedIds.Contains(v.Id)) progress.Done(v.Id, detections[v.Id].Bytes);
        }).ConfigureAwait(false);

        long? svi = null;
        // When not elevated, or when the probe is blocked, needs elevation or measures zero, svi
        // stays null.
        if (elevated)
        {
            var sviResult = await DetectOneAsync(SystemVolumeInformationVector, ctx, elevated, running, ct).ConfigureAwait(false);
            if (!sviResult.Blocked && !sviResult.NeedsElevation && sviResult.Bytes > 0)
                svi = sviResult.Bytes;
        }
        Log.Info($"AutoBeast scan {session.Id}: attribution phase done in {attributionTimer.ElapsedMilliseconds} ms ({probes.Count} reservation probes)");
        // Cancellation is checked between phases, so a cancelled scan ends before the next phase
        // starts.
        ct.ThrowIfCancellationRequested();

        attributionTimer.Restart();
        // Vectors already measured as reservation probes are excluded, so no vector is measured
        // twice.
        var cleanerVectors = vectors.Where(v => !detections.ContainsKey(v.Id) && CleanerBridge.UsesCleaner(v)).ToList();
        if (cleanerVectors.Count > 0)
        {
            progress.Phase(ScanPhase.Cleaner);
            // The rule ids of all Cleaner vectors go into one analysis call.
            var ruleIds = CleanerBridge.RuleIds(cleanerVectors);
            var analysis = await _cleaner.AnalyzeAsync(ruleIds, ct).ConfigureAwait(false);
            // A failed analysis does not stop the scan: each rule still gets an entry, a blocked
            // result built by CategoryDetection.
            if (!analysis.Ok)
            {
                Log.Warn("AutoBeast scan " + session.Id + ": cleaner phase unavailable: " + analysis.Error);
                engineWarnings.Add(analysis.Error);
            }
            foreach (var ruleId in ruleIds)
            {
                // When several vectors list the same rule, the first one in selection order is
                // used to convert that rule's category.
                var owner = cleanerVectors.First(v => CleanerBridge.RuleIds(v.Detector).Contains(ruleId, StringComparer.OrdinalIgnoreCase));
                cleanerResults[ruleId] = CategoryDetection(analysis, ruleId, owner, elevated, settings, ctx.MaxEvidence);
            }
            // Only vectors whose detector is itself a CleanerRuleDetector are finished here. Other
            // Cleaner-using vectors stay unmeasured and run in the detect phase, where
            // cleanerResults is reachable through the context.
            foreach (var v in cleanerVectors.Where(c => c.Detector is CleanerRuleDetector))
            {
                var ruleId = ((CleanerRuleDetector)v.Detector).RuleId;
                // DetectOneAsync is bypassed here, so Finish is applied directly.
                var result = Finish(v, cleanerResults[ruleId], elevated, running);
                detections[v.Id] = result;
                progress.Done(v.Id, result.Bytes);
            }
            Log.Info($"AutoBeast scan {session.Id}: cleaner phase done in {attributionTimer.ElapsedMilliseconds} ms ({ruleIds.Count} rules, analysis {analysis.AnalysisId ?? "none"})");
        }
        ct.ThrowIfCancellationRequested();

        attributionTimer.Restart();
        var remaining = vectors.Where(v => !detections.ContainsKey(v.Id)).ToList();
        progress.Phase(ScanPhase.Detect);
        await Parallel.ForEachAsync(remaining, probeOptions, async (v, token) =>
        {
            var result = await DetectOneAsync(v, ctx, elevated, running, token).ConfigureAwait(false);
            detections[v.Id] = result;
            progress.Done(v.Id, result.Bytes);
        }).ConfigureAwait(false);
        Log.Info($"AutoBeast scan {session.Id}: detect phase done in {attributionTimer.ElapsedMilliseconds} ms ({remaining.Count} vectors)");
        ct.ThrowIfCancellationRequested();

        attributionTimer.Restart();
        progress.Phase(ScanPhase.Finalize);
        var findings = new List<BloatFinding>(vectors.Count);
        foreach (var v in vectors)
        {
            // A missing entry becomes a blocked finding rather than being dropped, so findings
            // keeps one entry per selected vector.
            var detection = detections.TryGetValue(v.Id, out var found)
                ? found
                : DetectionResult.BlockedBy("The detector produced no result.");
            // SurfaceUnmeasured runs first, so a clean zero result on a surfaced vector shows as
            // an estimated typical size instead of Clear.
            findings.Add(ToFinding(v, SurfaceUnmeasured(v, detection), settings, _services.Ignore));
        }
        // Vector ids must be unique ignoring case, or ToDictionary throws.
        var byId = vectors.ToDictionary(v => v.Id, StringComparer.OrdinalIgnoreCase);
        var totals = Totals(findings, byId);
        var componentStore = ComponentStoreFactsFor(ctx, quick);
        var storage = await StorageFactsAsync(ct).ConfigureAwait(false);

        IReadOnlyList<DriveAttribution> drives;
        try
        {
            var snapshot = new Dictionary<string, DetectionResult>(detections, StringComparer.OrdinalIgnoreCase);
            // An attribution failure is logged and yields no drives plus a warning; the scan still
            // completes.
            drives = new DriveAttributor(_probe).Build(_catalog, snapshot, componentStore, storage, svi);
        }
        catch (Exception ex)
        {
            Log.Error("AutoBeast scan " + session.Id + ": drive attribution failed", ex);
            drives = Array.Empty<DriveAttribution>();
            engineWarnings.Add("Drive attribution could not be computed: " + ex.Message);
        }
        // The sum over drives; it is zero when attribution failed.
        totals = totals with { UnaccountedBytes = drives.Sum(d => d.UnaccountedBytes) };

        int score;
        try
        {
            // The score is clamped to 0 to 100, and a failure gives 0.
            score = Math.Clamp(DriveAttributor.Score(drives, totals), 0, 100);
        }
        catch (Exception ex)
        {
            Log.Warn("AutoBeast scan " + session.Id + ": score failed: " + ex.Message);
            score = 0;
        }

        if (!elevated)
            engineWarnings.Add(UnelevatedWarning);
        if (quick)
            engineWarnings.Add(QuickWarning);

        var completed = DateTime.UtcNow;
        // Warnings are de-duplicated with ordinal comparison.
        var map = new BloatMap
        {
            ScanId = session.Id,
            StartedUtc = session.StartedUtc,
            CompletedUtc = completed,
            ElapsedMs = sw.ElapsedMilliseconds,
            IsElevated = elevated,
            Quick = quick,
            Drives = drives,
            Findings = findings,
            Totals = totals,
            Score = score,
            Warnings = engineWarnings.Distinct(StringComparer.Ordinal).ToArray(),
        };

        Log.Info($"AutoBeast scan {session.Id}: finalize phase done in {attributionTimer.ElapsedMilliseconds} ms; total {sw.ElapsedMilliseconds} ms, {totals.VectorsFound}/{totals.VectorsChecked} vectors found something, score {score}");
        // The raw detections are returned as a copy alongside the map.
        return new ScanOutput(map, new Dictionary<string, DetectionResult>(detections, StringComparer.OrdinalIgnoreCase));
    }

    // One detector. Used by the reservation probes, the System Volume Information probe and the
    // main fan-out, so they all agree on how a timeout is reported.
    private async Task<DetectionResult> DetectOneAsync(VectorDefinition v, DetectorContext ctx, bool elevated, IReadOnlySet<string> running, CancellationToken ct)
    {
        // Each detector owns its budget, so one slow detector cannot use up the others' time.
        var budget = ContainsProbe(v.Detector, ProbeKind.ComponentStore) ? ComponentStoreTimeout : DetectorBudget;
        var sw = Stopwatch.StartNew();
        // The linked token fires on either caller cancellation or this detector's budget,
        // whichever comes first.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        linked.CancelAfter(budget);
        DetectionResult result;
        try
        {
            // The detector sees only the linked token through the context copy, so it stops when
            // its budget expires.
            result = await _detectors.DetectAsync(v, ctx.WithCancellation(linked.Token)).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Caller cancellation propagates and ends the scan, rather than being reported as a
            // detector timeout.
            throw;
        }
        catch (OperationCanceledException)
        {
            // The caller's token was not cancelled, so the budget expired. With the 5 minute
            // default the reason reads "took longer than 5 minutes".
            Log.Warn($"AutoBeast: detector for {v.Id} timed out after {budget.TotalMinutes:0} minutes");
            result = DetectionResult.BlockedBy($"Measuring {v.Name} took longer than {budget.TotalMinutes:0} minutes and was skipped.");
        }
        catch (TimeoutException)
        {
            // A TimeoutException from the detector is reported the same way as a budget expiry.
            Log.Warn($"AutoBeast: detector for {v.Id} timed out after {budget.TotalMinutes:0} minutes");
            result = DetectionResult.BlockedBy($"Measuring {v.Name} took longer than {budget.TotalMinutes:0} minutes and was skipped.");
        }
        catch (Exception ex)
        {
            // Any other exception blocks just this vector; the other detectors keep running.
            Log.Warn("AutoBeast: detector for " + v.Id + " failed: " + ex.Message);
            result = DetectionResult.BlockedBy(v.Name + " could not be measured: " + ex.Message);
        }
        Log.Debug($"AutoBeast: {v.Id} measured in {sw.ElapsedMilliseconds} ms: {result.Bytes} bytes, {result.Count} items"
            + (result.Blocked ? " (blocked)" : result.Locked ? " (locked)" : result.NeedsElevation ? " (needs elevation)" : ""));
        return Finish(v, result, elevated, running);
    }

    public const string UnmeasuredDetail = "not measured; typical size shown";

    /// <summary>
    /// A clean empty result on a non-Auto vector that opts in becomes an estimated typical size.
    /// For example, TypicalMinBytes 500 MB with a 0-byte, 0-item result gives Bytes 500 MB and
    /// Estimated true. Blocked, locked or needs-elevation results are left unchanged.
    /// </summary>
    internal static DetectionResult SurfaceUnmeasured(VectorDefinition v, DetectionResult d)
        => v.SurfaceWhenUnmeasured
           && v.Mode != BloatMode.Auto
           && v.TypicalMinBytes > 0
           && d.Bytes == 0 && d.Count == 0 && !d.Blocked && !d.Locked && !d.NeedsElevation
            ? d with { Bytes = v.TypicalMinBytes, Count = 0, Estimated = true, Detail = UnmeasuredDetail }
            : d;

    /// <summary>
    /// Adds the locked and needs-elevation flags to a raw result; it leaves a result that is
    /// already blocked or locked alone.
    /// </summary>
    internal static DetectionResult Finish(VectorDefinition v, DetectionResult d, bool elevated, IReadOnlySet<string> running)
    {
        if (!d.Locked && !d.Blocked && v.LockingProcesses.Length > 0)
        {
            if (d.Bytes > 0 || d.Count > 0)
            {
                // Names are lowercased before the lookup, so running-process names are compared in
                // lowercase. For example, "Steam.exe" matches when the running set holds
                // "steam.exe", and the reason then names "Steam.exe".
                var holder = v.LockingProcesses.FirstOrDefault(p => running.Contains(p.ToLowerInvariant()));
                if (holder != null)
                    d = d with { Locked = true, Reason = holder + " is running; close it so AutoBeast can move these files." };
            }
        }
        // The elevation flag applies only to automatic vectors when the scan is not elevated. Any
        // reason the detector already gave is kept.
        if (!elevated && v.RequiresElevation && !d.NeedsElevation && !d.Blocked && !d.Locked && v.IsAutomatic)
            d = d with { NeedsElevation = true, Reason = d.Reason ?? "Cleaning this needs administrator rights." };
        return d;
    }

    /// <summary>
    /// Three outcomes: failed analysis, the rule's category converted by CleanerBridge, or a
    /// blocked result when the rule is absent from the report.
    /// </summary>
    private static DetectionResult CategoryDetection(
        CleanerAnalysis analysis, string ruleId, VectorDefinition owner, bool elevated, AutoBeastSettings settings, int maxEvidence)
    {
        if (!analysis.Ok)
            return DetectionResult.BlockedBy(analysis.Error);
        if (analysis.Categories.TryGetValue(ruleId, out var cat))
            return CleanerBridge.ToDetection(cat, owner, analysis.AnalysisId, elevated, settings.MinConfidence, maxEvidence);
        return DetectionResult.BlockedBy("The Cleaner did not report the rule '" + ruleId + "'; update CydeLix or scan again.");
    }

    /// <summary>
    /// Recurses through composite parts. A null kind matches a probe of any kind.
    /// </summary>
    internal static bool ContainsProbe(DetectorSpec spec, ProbeKind? kind = null)
        => spec switch
        {
            ProbeDetector p => kind is null || p.Kind == kind.Value,
            CompositeDetector c => c.Parts.Any(part => ContainsProbe(part, kind)),
            _ => false,
        };

    /// <summary>
    /// The status checks are tested top to bottom. A blocked result that is also locked reports
    /// Locked, and a Guided vector reports Guided even when it measured zero.
    /// </summary>
    public static BloatFinding ToFinding(VectorDefinition v, DetectionResult d, AutoBeastSettings settings, IIgnoreList? ignore = null)
    {
        // Order matters: locked beats blocked beats needs-elevation beats the vector's mode. A
        // zero, unestimated, empty result on an automatic vector is Clear.
        var status = d.Locked ? FindingStatus.Locked
            : d.Blocked ? FindingStatus.Blocked
            : d.NeedsElevation ? FindingStatus.NeedsElevation
            : v.Mode == BloatMode.Guided ? FindingStatus.Guided
            : v.Mode == BloatMode.Informational ? FindingStatus.Informational
            : d.Bytes == 0 && !d.Estimated && d.Count == 0 ? FindingStatus.Clear
            : FindingStatus.Ready;
        // Bytes and count are floored at zero. Confidence is clamped to 0 to 100, so a base of 80
        // with a delta of +30 gives 100.
        var f = new BloatFinding
        {
            VectorId = v.Id,
            Status = status,
            Bytes = Math.Max(0, d.Bytes),
            Count = Math.Max(0, d.Count),
            Estimated = d.Estimated,
            Confidence = Math.Clamp(v.BaseConfidence + d.ConfidenceDelta, 0, 100),
            Reason = d.Reason,
            Detail = d.Detail,
            Drive = d.Drive,
            Evidence = d.Evidence,
            LockedByUser = settings.LockedVectorIds.Contains(v.Id, StringComparer.OrdinalIgnoreCase) || (ignore?.IsProtectedItem("autobeast", v.Id) ?? false),
            Ignored = ignore?.IsIgnoredItem("autobeast", v.Id) == true ? true : null,
            CleanerAnalysisId = d.CleanerAnalysisId,
        };
        // Only Guided vectors carry a guide, even when other vectors define one.
        f.Guide = v.Mode == BloatMode.Guided ? v.Guide?.ToDto() : null;
        return f;
    }

    /// <summary>
    /// Splits finding bytes into buckets by status. Findings whose vector is not in the map still
    /// count toward VectorsChecked, but not toward VectorsFound or any byte total.
    /// </summary>
    public static BloatMapTotals Totals(IReadOnlyList<BloatFinding> findings, IReadOnlyDictionary<string, VectorDefinition> vectors)
    {
        long safe = 0, low = 0, all = 0, elevation = 0, guided = 0, info = 0;
        int found = 0;
        foreach (var f in findings)
        {
            if (!vectors.TryGetValue(f.VectorId, out var vector)) continue;
            if (f.Bytes > 0 || f.Count > 0) found++;
            switch (f.Status)
            {
                case FindingStatus.Guided:
                    guided += f.Bytes;
                    continue;
                case FindingStatus.Informational:
                    info += f.Bytes;
                    continue;
                case FindingStatus.NeedsElevation:
                    if (vector.IsAutomatic)
                        elevation += f.Bytes;
                    continue;
                case FindingStatus.Ready:
                    break;
                default:
                    // Locked, Blocked and Clear findings add no bytes.
                    continue;
            }
            if (!vector.IsAutomatic)
                continue;
            // Automatic vectors are assumed to have MinAggressiveness set. Rank 0 counts toward
            // safe, low and all; rank 1 toward low and all; higher ranks toward all only.
            var rank = VectorDefinition.Rank(vector.MinAggressiveness!.Value);
            if (rank <= 0) safe += f.Bytes;
            if (rank <= 1) low += f.Bytes;
            all += f.Bytes;
        }
        return new BloatMapTotals
        {
            AutoBytes = new AutoBytes(safe, low, all),
            ElevationBytes = elevation,
            GuidedBytes = guided,
            InformationalBytes = info,
            VectorsChecked = findings.Count,
            VectorsFound = found,
        };
    }

    // Component-store facts measured in this scan are stored for later scans (quick scans do not
    // store them); otherwise the stored facts are used if they are less than a day old.
    private ComponentStoreFacts? ComponentStoreFactsFor(DetectorContext ctx, bool quick)
    {
        // A component-store detector run in this scan leaves its facts in the context cache. Those
        // facts take precedence over stored ones.
        if (ctx.Cache.TryGetValue(ComponentStoreCacheKey, out var inFlight) && inFlight is ComponentStoreFacts live)
        {
            // Quick scans do not overwrite the stored facts. A store failure is logged and the
            // live facts are still returned.
            if (!quick) try { _store.SetCache(ComponentStoreCacheKey, live); }
                        catch (Exception ex) { Log.Warn("AutoBeast: DISM facts could not be cached: " + ex.Message); }
            return live;
        }
        // Returns stored facts no older than ComponentStoreCacheAge; a read failure yields null.
        try { return _store.GetCache<ComponentStoreFacts>(ComponentStoreCacheKey, ComponentStoreCacheAge); }
        catch (Exception ex)
        {
            Log.Warn("AutoBeast: cached DISM facts could not be read: " + ex.Message);
            return null;
        }
    }

    // Takes the newest whole-drive scan the storage inspector recorded for each drive and reads its total size.
    internal async Task<StorageScanFacts?> StorageFactsAsync(CancellationToken ct)
    {
        // An empty or missing history, including an RPC that gives up after 3 seconds, yields
        // null.
        var sessions = await _services.Router.TryInvokeAsync<List<StorageHistoryMirror>>(
            "storage.history", null, StorageHistoryTimeout, ct).ConfigureAwait(false);
        if (sessions is not { Count: > 0 })
            return null;
        var byDrive = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        string? scanId = null;
        // Newest first, so the first qualifying scan per drive wins and later ones for that drive
        // are skipped.
        foreach (var session in sessions.OrderByDescending(e => e.StartedUtc))
        {
            // Only a scan whose single root is a whole drive counts; a scan of some folders is the
            // wrong denominator for a drive total.
            if (session.Roots is not { Count: 1 } roots || string.IsNullOrEmpty(session.ScanId)) continue;
            // "C:\" trims to "C:" and is kept; "C:\Users" stays longer than two characters and is
            // skipped.
            var root = roots[0].Trim().TrimEnd('\\', '/');
            if (root.Length != 2) continue;
            var drive = CleanerBridge.DriveOf(root);
            if (drive == null || byDrive.ContainsKey(drive)) continue;
            byDrive[drive] = session.TotalBytes;
            // The scan id recorded is that of the newest scan that contributed a drive.
            scanId ??= session.ScanId;
        }
        return byDrive.Count == 0 ? null : new StorageScanFacts(scanId, byDrive);
    }

    /// <summary>
    /// Progress counters are guarded by one lock because parallel workers report completions at the
    /// same time.
    /// </summary>
    private sealed class ProgressEmitter
    {
        private readonly RpcRouter _router;
        private readonly string _scanId;
        private readonly Stopwatch _sw;
        private readonly int _total;
        private readonly object _gate = new();

        private ScanPhase _phase;
        private int _done;
        private long _bytes;
        /// <summary>
        /// Starts at zero, so the first event is never throttled.
        /// </summary>
        private long _lastEmitTicks;

        public ProgressEmitter(RpcRouter router, string scanId, Stopwatch sw, int total)
        {
            _router = router;
            _scanId = scanId;
            _sw = sw;
            _total = total;
        }

        public void Phase(ScanPhase phase)
        {
            lock (_gate) _phase = phase;
            // Phase changes are always sent, regardless of the interval.
            Emit(null, force: true);
        }

        public void Done(string vectorId, long bytes)
        {
            lock (_gate)
            {
                _done++;
                _bytes += Math.Max(0, bytes);
            }
            Emit(vectorId, force: false);
        }

        private void Emit(string? vectorId, bool force)
        {
            AutoBeastScanProgress p;
            lock (_gate)
            {
                var now = DateTime.UtcNow.Ticks;
                // Completions less than 100 ms after the last event are dropped unless they finish
                // the scan. For example, two completions 40 ms apart send only the first, but the
                // completion that brings _done to _total is always sent.
                if (!force && now - _lastEmitTicks < ProgressInterval.Ticks && _done < _total)
                    return;
                _lastEmitTicks = now;
                p = new AutoBeastScanProgress
                {
                    ScanId = _scanId,
                    Phase = _phase,
                    VectorId = vectorId,
                    VectorsDone = _done,
                    VectorsTotal = _total,
                    BytesFound = _bytes,
                    ElapsedMs = _sw.ElapsedMilliseconds,
                };
            }
            // The event is built under the lock but sent outside it, so a slow router does not
            // hold up other workers.
            _router.Emit("autobeast.progress", p);
        }
    }
}
