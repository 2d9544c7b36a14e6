using CydeLix.Core.Files;
using CydeLix.Core.Rpc;
using CydeLix.Engines.Storage.Model;
using System.Collections.Concurrent;

namespace CydeLix.Engines.Storage.Queries;

/// <summary>Queries over the scanned file population -- largest files, and a name/path search.</summary>
internal static partial class FileQueries
{
    /// <summary>How many results any file query returns by default.</summary>
    public const int DefaultLimit = 100;
    /// <summary>How many results a name/path search returns by default.</summary>
    public const int DefaultSearchLimit = 200;
    /// <summary>Hard cap on how many results a single request may ask for.</summary>
    public const int MaxLimit = 2000;

    /// <summary>The largest files in the tree whose size passes the filters, biggest first.</summary>
    public static FileEntry[] LargeFiles(ScanTree tree, long? minBytes, int? limit, FileCategory? category,
        Filtering.IgnoreFilter? hide = null)
    {
        // A negative or missing minimum becomes 0, so every size passes this test.
        long min = Math.Max(0, minBytes ?? 0);
        // The limit is clamped to 1..MaxLimit, so 0 asks for 1 result and 5000 asks for 2000.
        int k = Math.Clamp(limit ?? DefaultLimit, 1, MaxLimit);
        // byte.MaxValue stands for "no category filter", so that value can never be used as a real
        // category here.
        byte cat = category.HasValue ? (byte)category.Value : byte.MaxValue;
        var top = Collect(tree, k, (t, f) =>
        {
            if (t.FileSize[f] < min) return false;
            if (cat != byte.MaxValue && t.FileCategory[f] != cat) return false;
            return true;
        }, hide: hide);
        return Materialize(tree, top);
    }

    /// <summary>Files whose last activity (modify time; optionally last access) is older than the cutoff.</summary>
    public static FileEntry[] OldFiles(ScanTree tree, int olderThanDays, int? limit, long? minBytes, bool useAccessTime, DateTime nowUtc,
        Filtering.IgnoreFilter? hide = null)
    {
        if (olderThanDays < 0) throw RpcException.InvalidParams("olderThanDays must be zero or more.");
        // Worked example: 30 days gives a cutoff 30 × 864,000,000,000 ticks before nowUtc. A file
        // qualifies when its time is at or before that cutoff.
        long cutoff = nowUtc.Ticks - olderThanDays * TimeSpan.TicksPerDay;
        long min = Math.Max(0, minBytes ?? 0);
        int k = Math.Clamp(limit ?? DefaultLimit, 1, MaxLimit);
        var top = Collect(tree, k, (t, f) =>
        {
            if (t.FileSize[f] < min) return false;
            long t2 = useAccessTime ? t.FileAtime[f] : t.FileMtime[f];
            // When access time is wanted but not recorded (0 or less), the modify time is used
            // instead.
            if (t2 <= 0 && useAccessTime) t2 = t.FileMtime[f];
            // Files with no usable time at all are never reported as old.
            return t2 > 0 && t2 <= cutoff;
        }, hide: hide);
        return Materialize(tree, top);
    }

    /// <summary>Files whose name contains (or, when the query has a slash, whose relative path contains) the text.</summary>
    public static FileEntry[] Search(ScanTree tree, string query, int? limit, Filtering.IgnoreFilter? hide = null)
    {
        string q = (query ?? "").Trim();
        if (q.Length == 0) throw RpcException.InvalidParams("Enter something to search for.");
        int k = Math.Clamp(limit ?? DefaultSearchLimit, 1, MaxLimit);
        // A slash of either kind switches to path matching.
        bool matchPath = q.Contains('\\') || q.Contains('/');
        // Forward slashes become backslashes, so "a/b" and "a\b" search alike.
        if (matchPath) q = q.Replace('/', '\\');
        var top = Collect(tree, k,
            namePredicate: (t, f, nameBuffer) =>
            {
                int length = t.NameOf(f, nameBuffer);
                if (matchPath)
                {
                    // The full path is rendered right after the name, so [length, dirLength) holds it.
                    int dirLength = t.DirBuilder(t.FileParent[f]).Rendered(nameBuffer, length);
                    return Path.IsPathRooted(q)
                        ? ContainsIgnoreCase(nameBuffer[..dirLength], q)
                        : ContainsIgnoreCase(nameBuffer[..length], q)
                            || ContainsIgnoreCase(nameBuffer.Slice(length, dirLength - length), q);
                }
                return ContainsIgnoreCase(nameBuffer[..length], q);
            },
            predicate: static (_, _) => false,
            hide: hide);
        return Materialize(tree, top);
    }

    // ---- shared collection -------------------------------------------------------------------------

    private delegate bool Predicate(ScanTree tree, int file);

    /// <summary>A predicate that also receives a reusable scratch buffer, for filters that need the file's name.</summary>
    private delegate bool NamePredicate(ScanTree tree, int file, Span<char> nameBuffer);

    private static TopK Collect(ScanTree tree, int k, Predicate predicate,
        NamePredicate? namePredicate = null, Filtering.IgnoreFilter? hide = null)
    {
        int count = tree.FileCount;
        var partials = new ConcurrentBag<TopK>();
        // Each thread is handed at least 8192 files per range. Worked example: 1,000,000 files on
        // 8 processors gives 1,000,000 / 32 + 1 = 31,251 per chunk.
        int chunk = Math.Max(8192, count / (Environment.ProcessorCount * 4) + 1);
        if (count > 0)
        {
            Parallel.ForEach(Partitioner.Create(0, count, chunk),
                new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount },
                localInit: () => new TopK(k),
                body: (range, _, top) =>
                {
                    // One scratch buffer per thread, reused across the whole range.
                    char[] nameScratch = namePredicate is not null ? new char[1024] : Array.Empty<char>();
                    for (int f = range.Item1; f < range.Item2; f++)
                    {
                        long size = tree.FileSize[f];
                        // Once this thread's set is full, files no bigger than its smallest entry
                        // are skipped before any other check. A file tied with that smallest entry
                        // is dropped too.
                        if (size <= top.Floor && top.Count >= k) continue;   // hot skip, ~always
                        if (tree.IsFileRemoved(f)) continue;
                        // The optional name/path text test gets the scratch buffer to work in.
                        bool match = namePredicate is not null ? namePredicate(tree, f, nameScratch) : predicate(tree, f);
                        // Files hidden by the ignore filter never reach the results.
                        if (match && hide is not null && hide.IsFileHidden(tree, f)) continue;
                        if (match) top.Add(f, size);
                    }
                    return top;
                },
                localFinally: top => partials.Add(top));
        }

        // The per-thread sets are merged by size, so the order the bag yields them in does not
        // change the result.
        var merged = new TopK(k);
        foreach (var p in partials) p.MergeInto(merged);
        return merged;
    }

    private static FileEntry[] Materialize(ScanTree tree, TopK top)
    {
        // The result comes back biggest first.
        int[] sorted = top.ToSortedIndices();
        var entries = new FileEntry[sorted.Length];
        for (int i = 0; i < sorted.Length; i++) entries[i] = tree.ToFileEntry(sorted[i]);
        return entries;
    }
}
