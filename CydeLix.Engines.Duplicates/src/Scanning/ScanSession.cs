/*
 * Holds the state of one duplicate scan, which background workers write and UI polling reads:
 * phase with a timing log, status, progress counters and result groups. The group list, the id map
 * and the running wasted-byte total change together under one lock. Status and phase go through
 * Volatile and Interlocked instead. The Mark methods set a final status and stop the stopwatch,
 * and Snapshot assembles a progress view from these pieces.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CydeLix.Engines.Duplicates.Scanning;

/// <summary>One live duplicate scan: cancellation, progress counters, and result groups.</summary>
internal sealed class ScanSession
{
    public string Id { get; }
    public IReadOnlyList<string> Roots { get; }
    public ResolvedScanOptions Options { get; }
    public DateTime StartedUtc { get; }
    public DateTime? CompletedUtc { get; private set; }
    public Stopwatch Stopwatch { get; }
    public CancellationTokenSource Cts { get; }
    public Task? Task { get; set; }
    public string? Error { get; private set; }

    // Phase is set from one task at a time but polled by the UI timer; a torn write could briefly
    // show the previous phase, so the volatile backing keeps the read honest.
    private int _phase;
    public DuplicatePhase Phase
    {
        get => (DuplicatePhase)Volatile.Read(ref _phase);
        set
        {
            Volatile.Write(ref _phase, (int)value);
            // Every set, even one that repeats the current phase, appends a stamp, so PhaseLog
            // holds transitions in the order they were set.
            lock (_phaseLog) _phaseLog.Add((value, Stopwatch.ElapsedMilliseconds));
        }
    }

    // Boundary stamps for post-hoc profiling; one entry per transition — a handful per scan.
    private readonly List<(DuplicatePhase Phase, long ElapsedMs)> _phaseLog = new();
    public IReadOnlyList<(DuplicatePhase, long)> PhaseLog
    {
        // Returns a copy so callers can iterate without holding the lock.
        get { lock (_phaseLog) return _phaseLog.ToArray(); }
    }

    /// <summary>Compact one-line breakdown of where the wall time went, e.g. "enumerate 8.2s · exact 12.1s".</summary>
    public string PhaseSummary()
    {
        var log = PhaseLog;
        var parts = new List<string>();
        for (var i = 0; i < log.Count; i++)
        {
            // A phase ends at the next entry's stamp, or at the current elapsed time if it is the
            // last entry. Stamps at 0, 8200 and Done at 20300 yield "8.2s" and "12.1s" for the
            // first two.
            var end = i + 1 < log.Count ? log[i + 1].Item2 : Stopwatch.ElapsedMilliseconds;
            // Done's own span is skipped, since MarkCompleted stops the stopwatch right after
            // stamping it.
            if (log[i].Item1 == DuplicatePhase.Done) continue;
            parts.Add($"{log[i].Item1} {(end - log[i].Item2) / 1000.0:F1}s");
        }
        return string.Join(" · ", parts);
    }

    // Read from a background worker and polled by the UI; a plain field could be read torn.
    private int _status;
    public ScanStatus Status => (ScanStatus)Volatile.Read(ref _status);
    public bool IsRunning => Status == ScanStatus.Running;

    public WalkStats Walk { get; } = new();
    public volatile string? CurrentPath;
    /// <summary>
    /// These are public fields so workers can update them with Interlocked, and Snapshot reads them
    /// with Interlocked.Read.
    /// </summary>
    public long Candidates, Hashed, Errors;

    private readonly object _gate = new();
    private readonly List<DuplicateGroup> _groups = new();
    private readonly Dictionary<string, DuplicateGroup> _byId = new(StringComparer.Ordinal);
    private int _exactCounter, _nearCounter;
    private long _wasted;

    public ScanSession(string id, IReadOnlyList<string> roots, ResolvedScanOptions options)
    {
        Id = id;
        Roots = roots;
        Options = options;
        StartedUtc = DateTime.UtcNow;
        Stopwatch = Stopwatch.StartNew();
        Cts = new CancellationTokenSource();
    }

    public long GroupsFound { get { lock (_gate) return _groups.Count; } }
    public long WastedBytes { get { lock (_gate) return _wasted; } }

    /// <summary>
    /// Ids are unique per session and kind, and the counters start at 1, so the first exact group
    /// is "e1" and the first near group is "n1".
    /// </summary>
    public string NextExactId() => "e" + Interlocked.Increment(ref _exactCounter);
    public string NextNearId() => "n" + Interlocked.Increment(ref _nearCounter);

    public void AddGroup(DuplicateGroup group)
    {
        // List, map and total change in one locked step, so GroupsFound, WastedBytes and GetGroup
        // never disagree.
        lock (_gate) { _groups.Add(group); _byId[group.Id] = group; _wasted += group.WastedBytes; }
    }

    public IReadOnlyList<DuplicateGroup> Groups
    {
        get { lock (_gate) return _groups.ToArray(); }
    }

    public DuplicateGroup? GetGroup(string id)
    {
        lock (_gate) return _byId.GetValueOrDefault(id);
    }

    /// <summary>Replace a group in place; null removes it.</summary>
    public void ReplaceGroup(string id, DuplicateGroup? replacement)
    {
        lock (_gate)
        {
            // An unknown id is a no-op. Otherwise the old group's wasted bytes are subtracted
            // before the replacement's are added, which keeps the total consistent.
            if (!_byId.TryGetValue(id, out var current)) return;
            var idx = _groups.IndexOf(current);
            _wasted -= current.WastedBytes;
            if (replacement == null)
            {
                _byId.Remove(id);
                if (idx >= 0) _groups.RemoveAt(idx);
            }
            else
            {
                _byId[id] = replacement;
                if (idx >= 0) _groups[idx] = replacement;
                else _groups.Add(replacement);
                _wasted += replacement.WastedBytes;
            }
        }
    }

    public void MarkCompleted()
    {
        // Only completion sets CompletedUtc and Phase Done; cancel and failure leave the last
        // phase as it was.
        Interlocked.Exchange(ref _status, (int)ScanStatus.Completed);
        CompletedUtc = DateTime.UtcNow;
        Phase = DuplicatePhase.Done;
        Stopwatch.Stop();
    }

    public void MarkCancelled()
    {
        Interlocked.Exchange(ref _status, (int)ScanStatus.Cancelled);
        Error = "The duplicate scan was cancelled.";
        Stopwatch.Stop();
    }

    public void MarkFailed(string message)
    {
        Interlocked.Exchange(ref _status, (int)ScanStatus.Failed);
        Error = message;
        Stopwatch.Stop();
    }

    /// <summary>
    /// Each value is read separately, so the snapshot is not atomic across counters. The session's
    /// CurrentPath takes precedence over the walker's.
    /// </summary>
    public DuplicateProgress Snapshot() => new()
    {
        ScanId = Id,
        Phase = Phase,
        FilesSeen = Interlocked.Read(ref Walk.FilesSeen),
        Candidates = Interlocked.Read(ref Candidates),
        Hashed = Interlocked.Read(ref Hashed),
        GroupsFound = GroupsFound,
        WastedBytes = WastedBytes,
        ElapsedMs = Stopwatch.ElapsedMilliseconds,
        CurrentPath = CurrentPath ?? Walk.CurrentPath,
    };
}
