/*
 * Turns the scanned tree's flat per-file arrays into a ScanSummary. Build splits the file indices
 * into ranges and processes them in parallel, with each worker filling its own Acc with category,
 * extension, age, month-heatmap and largest-file tallies. After the parallel pass, the calling
 * thread sums the partial accumulators into one, then shapes them into sorted stat lists. TopK
 * holds each worker's largest files as a bounded min-heap and is drained into the total.
 * AgeBucketOf, HeatKey and HeatLabel are pure helpers that map mtime ticks to bucket indices,
 * heatmap keys and labels.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using CydeLix.Core.Files;
using CydeLix.Engines.Storage.Enumeration;

namespace CydeLix.Engines.Storage.Model;

/// <summary>
/// Fixed-capacity top-K selector by score (descending), stored as a min-heap keyed by
/// score so the current floor is O(1) to read. Used for the largest-files list; each
/// worker owns one, the per-thread heaps are merged once after the parallel pass.
/// </summary>
sealed class TopK
{
    /// <summary>
    /// The element is the file index and the priority is the score, so the lowest-priority-first
    /// PriorityQueue keeps the smallest kept score at its root.
    /// </summary>
    readonly PriorityQueue<int, long> _heap;
    readonly int _capacity;

    public TopK(int capacity)
    {
        // A zero or negative capacity becomes 1, so a heap always keeps at least one entry.
        _capacity = Math.Max(1, capacity);
        _heap = new PriorityQueue<int, long>(_capacity + 1);
    }

    public int Count => _heap.Count;

    /// <summary>Smallest score currently kept, or long.MinValue while the heap is not yet full.</summary>
    public long Floor => _heap.Count >= _capacity && _heap.TryPeek(out _, out var score)
        ? score
        : long.MinValue;

    public void Add(int index, long score)
    {
        if (_heap.Count < _capacity)
        {
            _heap.Enqueue(index, score);
            return;
        }

        // A score equal to the floor is rejected. With capacity 2 holding 5 and 9, adding another
        // 5 keeps the earlier entry, while adding 7 replaces 5 in one EnqueueDequeue, leaving 7
        // and 9.
        if (_heap.TryPeek(out _, out var min) && score > min)
            _heap.EnqueueDequeue(index, score);
    }

    /// <summary>
    /// Drains this heap, leaving it empty. Each entry goes through other.Add, so the target's
    /// capacity and tie rule decide what survives.
    /// </summary>
    public void MergeInto(TopK other)
    {
        while (_heap.TryDequeue(out var index, out var score))
            other.Add(index, score);
    }

    public int[] ToSortedIndices()
    {
        var buffer = new (int Index, long Score)[_heap.Count];
        var i = 0;
        foreach (var (index, score) in _heap.UnorderedItems)
            buffer[i++] = (index, score);

        // Sorts by score descending and breaks ties by ascending index, so the result does not
        // depend on heap layout or merge order. For example, (3,10), (1,10), (2,20) yields 2, 1,
        // 3.
        Array.Sort(buffer, (a, b) => b.Score != a.Score ? b.Score.CompareTo(a.Score) : a.Index.CompareTo(b.Index));

        var result = new int[buffer.Length];
        for (i = 0; i < buffer.Length; i++)
            result[i] = buffer[i].Index;
        return result;
    }
}

/// <summary>
/// Builds the category / extension / age / heatmap / largest-file breakdowns from the
/// aggregated tree arrays, each accumulated into per-thread partial state and merged
/// once at the end of <see cref="Build"/>.
/// </summary>
static class SummaryBuilder
{
    /// <summary>Maximum number of entries kept in the extensions breakdown.</summary>
    public const int TopExtensions = 50;
    public const int TopLargest = 100;
    public const int HeatmapMonths = 36;

    /// <summary>
    /// Per-worker accumulator that is never shared between threads. The 15 slots are indexed by
    /// category byte and the 6 by age bucket. NameBuf and ExtCache are reused for every file the
    /// worker sees.
    /// </summary>
    sealed class Acc
    {
        public readonly long[] CatBytes = new long[15];
        public readonly long[] CatCount = new long[15];
        public readonly Dictionary<string, (long Bytes, long Count)> Ext = new(StringComparer.Ordinal);
        public readonly long[] AgeBytes = new long[6];
        public readonly long[] AgeCount = new long[6];
        public readonly Dictionary<int, (long Bytes, long Count)> Heat = new();
        public readonly TopK Largest = new(TopLargest);
        public readonly ExtensionCache ExtCache = new();
        public readonly char[] NameBuf = new char[1024];
    }

    public static ScanSummary Build(ScanTree tree, string scanId, IReadOnlyList<string> roots, DateTime startedUtc, DateTime completedUtc, long errorCount, long elapsedMs, CancellationToken ct)
    {
        var nowTicks = completedUtc.Ticks;
        // Month ordinal is year*12 + month-1. The cutoff sits 35 months earlier, so the heatmap
        // window spans 36 months including the current one.
        var nowMonth = completedUtc.Year * 12 + (completedUtc.Month - 1);
        var heatCutoff = nowMonth - (HeatmapMonths - 1);
        var fileCount = tree.FileCount;
        var partials = new ConcurrentBag<Acc>();
        // Aims for about four ranges per core, but never fewer than 16,384 files per range. For
        // example, with 8 cores and 10,000,000 files: 10,000,000/32 + 1 = 312,501.
        var chunk = Math.Max(16_384, fileCount / (Environment.ProcessorCount * 4) + 1);

        // Partitioner.Create needs a non-empty range. An empty tree skips the pass, so partials
        // stays empty and every total stays zero.
        if (fileCount > 0)
        Parallel.ForEach(
            Partitioner.Create(0, fileCount, chunk),
            new ParallelOptions { CancellationToken = ct, MaxDegreeOfParallelism = Environment.ProcessorCount },
            () => new Acc(),
            (range, _state, acc) =>
            {
                for (var i = range.Item1; i < range.Item2; i++)
                {
                    // Removed files feed no tally; the FileCount below subtracts RemovedFileCount
                    // to match.
                    if (tree.IsFileRemoved(i))
                        continue;

                    var size = tree.FileSize[i];
                    var cat = tree.FileCategory[i];
                    acc.CatBytes[cat] += size;
                    acc.CatCount[cat]++;

                    var nameLen = tree.FileNameLen[i];
                    var len = tree.Names.Decode(tree.FileName[i], nameLen, acc.NameBuf);

                    // Files with an empty extension are left out of Ext but still count toward
                    // category, age, heatmap and largest.
                    var ext = acc.ExtCache.Lookup(acc.NameBuf.AsSpan(0, len), out _);
                    if (ext.Length > 0)
                    {
                        // Adds (0,0) on first sight and returns a ref, so the tuple is updated in
                        // place with a single hash lookup.
                        ref var e = ref CollectionsMarshal.GetValueRefOrAddDefault(acc.Ext, ext, out _);
                        e.Bytes += size;
                        e.Count++;
                    }

                    var mtime = tree.FileMtime[i];
                    var buckety = AgeBucketOf(nowTicks, mtime);
                    acc.AgeBytes[buckety] += size;
                    acc.AgeCount[buckety]++;

                    var key = HeatKey(mtime, nowMonth, heatCutoff);
                    ref var h = ref CollectionsMarshal.GetValueRefOrAddDefault(acc.Heat, key, out _);
                    h.Bytes += size;
                    h.Count++;

                    acc.Largest.Add(i, size);
                }

                return acc;
            },
            partials.Add);

        // Runs on the calling thread once Parallel.ForEach has returned, so this merge needs no
        // locking. Only localFinally's concurrent adds needed the ConcurrentBag.
        var total = new Acc();
        foreach (var acc in partials)
        {
            for (var i = 0; i < 15; i++)
            {
                total.CatBytes[i] += acc.CatBytes[i];
                total.CatCount[i] += acc.CatCount[i];
            }

            foreach (var (key, (b, c)) in acc.Ext)
            {
                ref var e = ref CollectionsMarshal.GetValueRefOrAddDefault(total.Ext, key, out _);
                e.Bytes += b;
                e.Count += c;
            }

            for (var i = 0; i < 6; i++)
            {
                total.AgeBytes[i] += acc.AgeBytes[i];
                total.AgeCount[i] += acc.AgeCount[i];
            }

            foreach (var (key, (b, c)) in acc.Heat)
            {
                ref var h = ref CollectionsMarshal.GetValueRefOrAddDefault(total.Heat, key, out _);
                h.Bytes += b;
                h.Count += c;
            }

            acc.Largest.MergeInto(total.Largest);
        }

        long totalBytes = 0;
        // TotalBytes comes from the roots' DirSize values, not from summing files here, so DirSize
        // must already hold subtree totals.
        foreach (var root in tree.Roots)
            totalBytes += tree.DirSize[root];

        var byCategory = new List<CategoryStat>();
        for (var i = 0; i < 15; i++)
        {
            // Only categories with at least one file appear.
            if (total.CatCount[i] > 0)
                byCategory.Add(new CategoryStat((FileCategory)i, total.CatBytes[i], total.CatCount[i]));
        }
        byCategory.Sort((a, b) => b.Bytes.CompareTo(a.Bytes));

        // Count and then ordinal name break byte ties, so the cut at TopExtensions is
        // deterministic.
        var byExtension = total.Ext
            .Select(kv => new ExtensionStat(kv.Key, kv.Value.Bytes, kv.Value.Count))
            .OrderByDescending(e => e.Bytes)
            .ThenByDescending(e => e.Count)
            .ThenBy(e => e.Extension, StringComparer.Ordinal)
            .Take(TopExtensions)
            .ToArray();

        // All six age buckets are always emitted, even when empty.
        var byAge = new AgeStat[6];
        for (var i = 0; i < 6; i++)
            byAge[i] = new AgeStat((AgeBucket)i, total.AgeBytes[i], total.AgeCount[i]);

        // Ordinal sort on labels: year-only labels of older files, including the unknown "1601",
        // sort ahead of the "YYYY-MM" months in the window.
        var heatmap = total.Heat
            .Select(kv => new HeatmapStat(HeatLabel(kv.Key), kv.Value.Bytes, kv.Value.Count))
            .OrderBy(h => h.YearMonth, StringComparer.Ordinal)
            .ToArray();

        // Indices come back largest first, and each is turned into a FileEntry in that order.
        var topIdx = total.Largest.ToSortedIndices();
        var largest = new FileEntry[topIdx.Length];
        for (var i = 0; i < topIdx.Length; i++)
            largest[i] = tree.ToFileEntry(topIdx[i]);

        return new ScanSummary
        {
            ScanId = scanId,
            Roots = roots,
            StartedUtc = startedUtc,
            CompletedUtc = completedUtc,
            TotalBytes = totalBytes,
            FileCount = fileCount - tree.RemovedFileCount,
            DirCount = tree.DirCount - tree.RemovedDirCount,
            ErrorCount = errorCount,
            ElapsedMs = elapsedMs,
            ByCategory = byCategory,
            ByExtension = byExtension,
            ByAge = byAge,
            Heatmap = heatmap,
            Largest = largest,
        };
    }

    /// <summary>
    /// A non-positive mtime counts as unknown and goes into Older. Bucket edges are inclusive, so
    /// an age of exactly 7 whole days is still Week.
    /// </summary>
    internal static int AgeBucketOf(long nowTicks, long mtimeTicks)
    {
        if (mtimeTicks <= 0)
            return (int)AgeBucket.Older;

        // Integer division truncates, so 7.9 days counts as 7. A future mtime gives a negative
        // age, which lands in Week.
        var ageDays = (nowTicks - mtimeTicks) / TimeSpan.TicksPerDay;
        // Worked case: an age of 30 days lands in Month, while 31 days lands in Quarter.
        return ageDays <= 7 ? (int)AgeBucket.Week
            : ageDays <= 30 ? (int)AgeBucket.Month
            : ageDays <= 90 ? (int)AgeBucket.Quarter
            : ageDays <= 365 ? (int)AgeBucket.Year
            : ageDays <= 730 ? (int)AgeBucket.TwoYears
            : (int)AgeBucket.Older;
    }

    /// <summary>
    /// Encodes mtime as a year-month ordinal (year * 12 + month - 1) for ages within the
    /// heatmap window; negated year for older ones; -1601 for unknown.
    /// </summary>
    internal static int HeatKey(long mtimeTicks, int nowMonth, int cutoffMonth)
    {
        if (mtimeTicks <= 0)
            return -1601;

        var d = new DateTime(mtimeTicks, DateTimeKind.Utc);
        var month = d.Year * 12 + d.Month - 1;
        if (month > nowMonth)
            month = nowMonth; // clock skew / future timestamps collapse into the current month

        // Month ordinals are at least 12 for any real year, so they never collide with the
        // negated-year keys used outside the window.
        return month >= cutoffMonth ? month : -d.Year;
    }

    /// <summary>
    /// A negative key prints as a four-digit year. Otherwise key/12 is the year and key%12+1 the
    /// month, so year*12+5 prints as "YYYY-06".
    /// </summary>
    internal static string HeatLabel(int key)
        => key < 0 ? (-key).ToString("D4") : $"{key / 12:D4}-{key % 12 + 1:D2}";
}
