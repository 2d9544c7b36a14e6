using System.Diagnostics;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;

namespace CydeLix.Engines.Memory;

/// <summary>
/// Pool tags: where the kernel's own memory has gone.
///
/// Every driver request for pool memory is stamped with a four-byte tag, and the kernel keeps the totals per tag.
/// A driver that forgot to free its requests shows up here as a tag that keeps growing.
/// </summary>
internal sealed partial class PoolEngine
{
    private readonly object _gate = new();
    private readonly Dictionary<uint, SampleSeries> _series = new();
    private DateTime? _watchStart, _lastSample;
    private int _samples;
    private IReadOnlyList<string> _suspects = Array.Empty<string>();
    private PoolSnapshot? _lastSnapshot;
    private DateTime _lastSnapshotAt = DateTime.MinValue;

    /// <summary>
    /// Tags the last snapshot marked as leak suspects, fastest growing first.
    /// </summary>
    public IReadOnlyList<string> LeakSuspects
    {
        get { lock (_gate) return _suspects; }
    }

    /// <summary>
    /// One reading of the pool: totals, and the busiest tags.
    /// Each sample also keeps two hours of each large tag so a driver that keeps growing becomes visible.
    /// </summary>
    public PoolSnapshot Snapshot(int limit, PoolSort sort)
    {
        var now = DateTime.UtcNow;
        lock (_gate)
        {
            if (!TryRead(out var raw, out var failure))
                return new PoolSnapshot { SampledUtc = now, Available = false, Reason = failure };

            var perf = Native.PerformanceInfo();
            // Falls back to 4096 bytes when the page size cannot be read.
            long pageSize = perf?.PageSize is { } ps ? (long)ps : 4096;
            long totalPaged = raw.Sum(r => r.PagedUsed), totalNonPaged = raw.Sum(r => r.NonPagedUsed);
            long reported = perf is { } p ? ((long)p.KernelPaged + (long)p.KernelNonpaged) * pageSize : 0;
            // The tag table is compared with the kernel's own paged plus nonpaged page counts
            // times the page size; when no performance info is available, reported is zero and the
            // decision rests on PoolMath.Plausible.
            if (!PoolMath.Plausible(totalPaged + totalNonPaged, reported))
                return new PoolSnapshot
                {
                    SampledUtc = now, Available = false,
                    Reason = "The pool tag table did not match the kernel's own pool totals on this PC, so it is not shown.",
                };

            // Tags with no paged or nonpaged bytes in use are left out of both the series and the
            // list.
            var rows = raw.Where(r => r.PagedUsed > 0 || r.NonPagedUsed > 0).ToList();
            // A new point is added to the series at most once every five seconds, however often
            // snapshots are asked for, so the history matches the five-second step of each series.
            if (_lastSample is null || (now - _lastSample.Value).TotalSeconds >= 5)
            {
                _lastSample = now; _samples++;
                _watchStart ??= now;
                var live = new HashSet<uint>();
                foreach (var r in rows)
                {
                    long bytes = r.PagedUsed + r.NonPagedUsed;
                    // Keep only what is already being tracked, or large enough to ever matter, and let ordinary
                    // churn go: the series exists to see a driver that keeps what it allocates, not to log every
                    // tag on the system between samples.
                    if (bytes < 65536 && !_series.ContainsKey(r.Tag)) continue;
                    live.Add(r.Tag);
                    if (!_series.TryGetValue(r.Tag, out var s))
                        _series[r.Tag] = s = new SampleSeries(TimeSpan.FromSeconds(5), TimeSpan.FromHours(2), 720);
                    s.Add(now, bytes);
                }
                // A tracked tag that no longer appears with any usage is dropped, so its history
                // starts over if it comes back.
                foreach (var tag in _series.Keys.Where(k => !live.Contains(k)).ToList()) _series.Remove(tag);
            }

            var infos = rows.Select(r =>
            {
                var text = PoolTags.Text(r.Tag);
                var (desc, owner) = PoolTags.Lookup(text);
                double? growth = null;
                bool leak = false;
                // Growth needs at least two points and a nonzero span; without them, growth stays
                // null and the tag is never a suspect.
                if (_series.TryGetValue(r.Tag, out var s) && s.Count >= 2 && s.SpanMinutes > 0)
                {
                    // Bytes per minute over the kept span, rounded: 6 MB gained over 30 minutes
                    // gives 209715.
                    growth = Math.Round(s.Delta / s.SpanMinutes);
                    leak = LeakRules.IsPoolLeak(s.Count, s.SpanMinutes, s.IncreaseFraction(), s.Delta);
                }
                return new PoolTagInfo
                {
                    Tag = text, PagedBytes = r.PagedUsed, NonPagedBytes = r.NonPagedUsed,
                    PagedAllocs = r.PagedAllocs, PagedFrees = r.PagedFrees,
                    NonPagedAllocs = r.NonPagedAllocs, NonPagedFrees = r.NonPagedFrees,
                    Description = desc, Owner = owner,
                    GrowthBytesPerMin = growth, LeakSuspect = leak,
                };
            }).ToList();
            _suspects = infos.Where(i => i.LeakSuspect)
                .OrderByDescending(i => i.GrowthBytesPerMin ?? 0).Select(i => i.Tag.TrimEnd()).ToArray();

            IOrderedEnumerable<PoolTagInfo> ordered = sort switch
            {
                PoolSort.Paged => infos.OrderByDescending(i => i.PagedBytes),
                PoolSort.Growth => infos.OrderByDescending(i => i.GrowthBytesPerMin ?? double.NegativeInfinity)
                                         .ThenByDescending(i => i.NonPagedBytes + i.PagedBytes),
                _ => infos.OrderByDescending(i => i.NonPagedBytes),
            };
            var snap = new PoolSnapshot
            {
                SampledUtc = now, Available = true,
                PagedTotalBytes = totalPaged, NonPagedTotalBytes = totalNonPaged,
                Tags = ordered.Take(Math.Clamp(limit, 1, 500)).ToList(),
                TagCount = infos.Count,
                WatchStartedUtc = _watchStart, Samples = _samples,
            };
            _lastSnapshot = snap;
            return snap;
        }
    }

    /// <summary>
    /// Finds the driver that carries this tag, so a tag with no built-in meaning can still be attributed.
    ///
    /// The tags a driver chose usually stay inside its binary as the literal four bytes, so a simple search over the
    /// driver files finds candidate owners.
    /// </summary>
    public static PoolTagOwners FindOwners(string tag, CancellationToken ct)
    {
        var needle = PoolTags.Bytes(tag) ?? throw RpcException.InvalidParams("Enter a pool tag of one to four characters.");
        // The tag as shown: padded to four characters.
        var printable = tag.PadRight(4);

        var sw = Stopwatch.StartNew();
        var root = System.IO.Path.Combine(Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows", "System32", "drivers");
        var found = new List<PoolTagCandidate>();
        var examined = 0;
        var stopped = false;
        IEnumerable<string> files;
        try { files = Directory.EnumerateFiles(root, "*.sys"); }
        catch (Exception e) { Log.Debug("Driver folder not readable: " + e.Message); files = Array.Empty<string>(); }
        foreach (var path in files)
        {
            ct.ThrowIfCancellationRequested();
            // The time check comes before counting, so examined holds only files that were
            // actually searched.
            if (sw.Elapsed > TimeSpan.FromSeconds(20)) { stopped = true; break; }
            examined++;
            try
            {
                if (!FileContains(path, needle, ct)) continue;
                string? company = null, description = null;
                try
                {
                    var info = FileVersionInfo.GetVersionInfo(path);
                    company = Clean(info.CompanyName); description = Clean(info.FileDescription);
                }
                catch { }
                found.Add(new PoolTagCandidate(System.IO.Path.GetFileName(path), path, company, description));
                // Stops at 40 matches; a very common tag would otherwise list most of the folder.
                if (found.Count >= 40) break;
            }
            catch (OperationCanceledException) { throw; }
            catch { }
        }

        // One tag can be named by several binaries; a driver the built-in table names as owner comes first.
        var (_, fixedOwner) = PoolTags.Lookup(printable);
        var candidates = found
            .OrderByDescending(c => fixedOwner is not null && c.File.Equals(fixedOwner, StringComparison.OrdinalIgnoreCase))
            .ThenBy(c => c.File, StringComparer.OrdinalIgnoreCase).ToList();
        var notes = found.Count == 0
            ? @"No driver in System32\drivers contains the tag text. It may belong to the Windows kernel itself or to a driver in another folder."
            : "Candidates contain the tag text; the first one is usually the owner.";
        if (stopped) notes += " The search stopped after 20 seconds, so the list may be incomplete.";

        return new PoolTagOwners(printable, candidates, examined, sw.ElapsedMilliseconds, notes);
    }

    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Reads a file in one-megabyte pieces and searches across the joins.
    /// Files over 300 MB are skipped.
    /// </summary>
    internal static bool FileContains(string path, byte[] needle, CancellationToken ct)
    {
        // Opened with every share mode so files the system is using can still be read.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete, 64 * 1024, FileOptions.SequentialScan);
        // The whole file is skipped, so a match inside such a file is never reported.
        if (fs.Length > 300L * 1024 * 1024) return false;
        var buf = new byte[1024 * 1024];
        int carry = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // Reads after the carried bytes, so the last needle-length-minus-one bytes of the
            // previous piece are searched again together with the new data.
            int n = fs.Read(buf, carry, buf.Length - carry);
            if (n <= 0) return false;
            int len = carry + n;
            if (buf.AsSpan(0, len).IndexOf(needle) >= 0) return true;
            // Keep only what could still complete a match that straddles this read and the next.
            carry = Math.Min(needle.Length - 1, len);
            Buffer.BlockCopy(buf, len - carry, buf, 0, carry);
        }
    }

    internal readonly record struct Raw(uint Tag, long PagedUsed, long NonPagedUsed,
        long PagedAllocs, long PagedFrees, long NonPagedAllocs, long NonPagedFrees);
}
