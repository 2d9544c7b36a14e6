/*
 * Holds the state of one scan, shared between the scanning work and callers polling progress. The
 * scanner updates Counters, Phase and PhaseProgress, and Snapshot reads them into a ScanProgress
 * through volatile and Interlocked access instead of a lock.
 */
using CydeLix.Engines.Storage.Enumeration;
using CydeLix.Engines.Storage.Model;

namespace CydeLix.Engines.Storage.Scans;

internal sealed class ScanSession
{
    public required string ScanId { get; init; }
    public required IReadOnlyList<string> Roots { get; init; }
    public ScanOptions? Options { get; init; }
    public DateTime StartedUtc { get; init; } = DateTime.UtcNow;
    public System.Diagnostics.Stopwatch Stopwatch { get; } = System.Diagnostics.Stopwatch.StartNew();
    public ScanCounters Counters { get; } = new();
    public CancellationTokenSource Cts { get; } = new();
    public Task Completion { get; set; } = Task.CompletedTask;
    public ScanTree? Tree { get; set; }
    public ScanSummary? Summary { get; set; }
    public ScanState State { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// Touch writes it with Interlocked, an atomic 64-bit store.
    /// </summary>
    public long LastAccessTicks = DateTime.UtcNow.Ticks;
    public volatile ScanPhase Phase;
    public long PhaseProgress;

    public void Touch() => Interlocked.Exchange(ref LastAccessTicks, DateTime.UtcNow.Ticks);

    public ScanProgress Snapshot()
    {
        // Read once so the path text and the reported Phase agree even if the phase changes
        // meanwhile.
        var phase = Phase;
        var path = phase == ScanPhase.Enumerating
            ? Counters.CurrentPath
            : phase == ScanPhase.Aggregating
                ? $"Aggregating folder sizes ({Interlocked.Read(ref PhaseProgress):N0} of {Tree?.DirCount ?? 0:N0} folders)"
                : $"Indexing paths ({Interlocked.Read(ref PhaseProgress):N0} of {Tree?.DirCount ?? 0:N0} folders)";
        return new ScanProgress
        {
            ScanId = ScanId,
            Phase = phase,
            FilesScanned = Counters.Files,
            DirsScanned = Counters.Dirs,
            BytesScanned = Counters.Bytes,
            CurrentPath = path,
            ElapsedMs = Stopwatch.ElapsedMilliseconds,
            Errors = Counters.Errors
        };
    }
}
