namespace CydeLix.Engines.Insights;

/// <summary>
/// What the tray app actually finished and saw, published to <c>%ProgramData%</c> as
/// <c>observed.json</c> and read by the dashboard over the named pipe.
/// <para>
/// This is the heart of the design shift: the dashboard no longer computes anything, it
/// <i>reports</i>. Every figure on it is a snapshot of work that ran, stamped with when it ran,
/// so a number is never shown as current when it is not. Until the worker has produced one, the
/// dashboard can say plainly "waiting for the first scan".
/// </para>
/// <para>
/// Kept deliberately small: it is rewritten whole on every change, which at a few complete scans
/// a day is nothing, and a partial file never exists because the write is an atomic rename.
/// </para>
/// </summary>
public sealed record ObservedSnapshot
{
    /// <summary>The last completed junk analysis, so the dashboard can unroll the category bars it
    /// is reporting against instead of a single undifferentiated number.</summary>
    public CleanResults? LastAnalysis { get; init; }

    /// <summary>When that analysis finished; null before the first one has run.</summary>
    public DateTime? LastAnalysisUtc { get; init; }

    /// <summary>The last completed duplicate scan, if one has been run.</summary>
    public DuplicateResults? LastDuplicates { get; init; }

    /// <summary>When that duplicate scan finished; null before the first one has run.</summary>
    public DateTime? LastDuplicatesUtc { get; init; }

    /// <summary>The folders the last duplicate scan covered, so the result can be acted on rather
    /// than merely listed. Only the files' own paths are recorded in the result, not the root it was
    /// asked about, so the roots are remembered when the scan is run rather than
    /// guessed afterwards.</summary>
    public IReadOnlyList<string> LastDuplicateRoots { get; init; } = Array.Empty<string>();

    /// <summary>When the worker last walked a region, regardless of whether it found anything worth
    /// clearing.</summary>
    public DateTime? LastScanUtc { get; init; }

    /// <summary>The regions that last walk covered, so a re-check can replay exactly the same walk
    /// instead of only the regions that happened to have junk in them.</summary>
    public IReadOnlyList<string> LastScanRoots { get; init; } = Array.Empty<string>();

    /// <summary>Rolling window of telemetry, oldest first. Empty until the worker's first
    /// sample, and never more than <see cref="ObservedState.MaxMonitorSamples"/> long.</summary>
    public IReadOnlyList<MonitorSample> MonitorSamples { get; init; } = Array.Empty<MonitorSample>();

    /// <summary>Convenience accessor; null rather than 0 before the worker has analysed,
    /// because 0 would read as "analysed and found nothing".</summary>
    public long? LastJunkBytes => LastAnalysis?.TotalBytes;

    /// <summary>The most recent telemetry sample, or null before the first one.</summary>
    public MonitorSample? LatestMonitor =>
        MonitorSamples.Count == 0 ? null : MonitorSamples[^1];
}

/// <summary>
/// Thread-safe home for the published snapshot. The transport layer reads it on every
/// request and the scheduler writes it, so plain field assignment would be a data race;
/// a lock is sufficient here because reads and writes are both tiny and infrequent.
/// </summary>
public sealed class ObservedState
{
    // Floor between stored samples, so a worker that samples often does not fill the
    // history with near-duplicates.
    public static readonly TimeSpan MonitorSampleInterval = TimeSpan.FromSeconds(30);

    // 20 samples at the above floor is just under ten minutes of history, long enough to show
    // a trend without the snapshot growing large.
    public const int MaxMonitorSamples = 20;

    private readonly object _gate = new();
    /// <summary>
    /// Replaced whole on every change and never mutated, so it can be handed out after the lock is
    /// released.
    /// </summary>
    private ObservedSnapshot _snapshot = new();
    /// <summary>
    /// Private working list behind MonitorSamples; only copies of it are ever published.
    /// </summary>
    private readonly List<MonitorSample> _samples = new();

    public ObservedSnapshot Snapshot
    {
        // The lock only guards reading the reference; the returned record is immutable and stays
        // consistent after release.
        get { lock (_gate) return _snapshot; }
    }

    public void RecordAnalysis(CleanResults results, DateTime utc)
    {
        lock (_gate)
        {
            // The with-expression builds a new record, so a reader holding the previous snapshot
            // never sees a half-applied update.
            _snapshot = _snapshot with { LastAnalysis = results, LastAnalysisUtc = utc };
        }
    }

    public void RecordDuplicates(
        DuplicateResults results,
        DateTime utc,
        IReadOnlyList<string>? roots = null)
    {
        lock (_gate)
        {
            _snapshot = _snapshot with
            {
                LastDuplicates = results,
                LastDuplicatesUtc = utc,
                LastDuplicateRoots = roots ?? _snapshot.LastDuplicateRoots,
            };
        }
    }

    /// <summary>
    /// Record the roots for the duplicate results on hand. Unlike <see cref="RecordDuplicates"/> this
    /// does not stamp the time, because nothing was re-run.
    /// </summary>
    public void RecordDuplicateRoots(IReadOnlyList<string> roots)
    {
        lock (_gate)
        {
            // Only the roots change; the results and their timestamp stay as they were.
            _snapshot = _snapshot with { LastDuplicateRoots = roots };
        }
    }

    /// <summary>Stamp a region walk and the roots it covered, without keeping its output.</summary>
    public void RecordScan(DateTime utc, IReadOnlyList<string> roots)
    {
        lock (_gate)
        {
            _snapshot = _snapshot with { LastScanUtc = utc, LastScanRoots = roots };
        }
    }

    /// <summary>
    /// Append one telemetry reading, dropping the oldest once past the window. A sample taken
    /// less than <see cref="MonitorSampleInterval"/> after the previous one is discarded rather
    /// than stored, so the worker can sample frequently without filling the history with
    /// near-duplicates.
    /// </summary>
    public bool RecordMonitor(MonitorSample sample, bool force = false)
    {
        lock (_gate)
        {
            // The first sample is always stored, and force skips the interval floor, e.g. for a
            // reading that must not be lost.
            if (!force
                && _samples.Count > 0
                && sample.Utc - _samples[^1].Utc < MonitorSampleInterval)
            {
                return false;
            }

            _samples.Add(sample);
            // One sample is added per call, so at most one needs dropping: the 21st sample evicts
            // the oldest and the count stays at 20.
            if (_samples.Count > MaxMonitorSamples)
                _samples.RemoveAt(0);

            // ToArray copies the list so later Add or RemoveAt calls cannot change a snapshot a
            // reader already holds.
            _snapshot = _snapshot with { MonitorSamples = _samples.ToArray() };
            return true;
        }
    }

    /// <summary>True when enough time has passed since the last stored sample to record another.</summary>
    public bool MonitorSampleDue(DateTime utc)
    {
        // Uses >= to mirror the < test in RecordMonitor, so a sample exactly 30 seconds after the
        // last is both due and accepted.
        lock (_gate)
            return _samples.Count == 0 || utc - _samples[^1].Utc >= MonitorSampleInterval;
    }
}
