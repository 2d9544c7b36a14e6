using System.Collections.Concurrent;
using System.IO.Enumeration;
using System.Runtime.ExceptionServices;

namespace CydeLix.Engines.Cleaner.Analysis;

/// <summary>
/// Enumerates a directory tree. <see cref="DirectoryInfo.EnumerateFiles"/> runs
/// <c>FindFirstFileEx</c> under the hood but throws the moment it meets a file it cannot open —
/// which is the normal case in the middle of someone's filesystem. Skipping the single file is
/// the difference between a scan that finishes and one that doesn't.
/// </summary>
public readonly record struct WalkEntry(
    string Path,
    string Name,
    bool IsDirectory,
    long Length,
    DateTime LastWriteUtc,
    DateTime CreationUtc,
    System.IO.FileAttributes Attributes
);

public static class DirectoryWalker
{
    /// <summary>
    /// Parallel workers. Clamped because a drive walk is disk-bound, not CPU-bound — past about
    /// four threads the spindle (or SSD queue) is the limit and the rest is contention.
    /// </summary>
    public static readonly int DefaultDegree = Math.Clamp(Environment.ProcessorCount, 2, 8);

    /// <summary>
    /// These options come back to each directory's Enumerate call, so an inaccessible folder throws
    /// there and reaches onError as one skipped directory instead of ending the walk.
    /// </summary>
    private static readonly EnumerationOptions Options = new()
    {
        // The whole point of routing every walk through here is that a single unreadable
        // folder — or mid-enumeration disk fault — must not sink it. Skip and carry on.
        IgnoreInaccessible = false,            // the caller's onError still sees it
        RecurseSubdirectories = false,         // we drive recursion ourselves
        AttributesToSkip = FileAttributes.None,
        ReturnSpecialDirectories = false,
    };

    public static void Walk(
        string root,
        bool recursive,
        CancellationToken ct,
        Action<WalkEntry> onFile,
        Func<WalkEntry, bool>? onDirectory = null,   // return false to prune that subtree
        Action<string, Exception>? onError = null)
    {
        // Recursion runs on an explicit stack, so deep trees cannot overflow the call stack and
        // the order is depth-first.
        var stack = new Stack<string>();
        stack.Push(root);

        while (stack.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var dir = stack.Pop();

            List<WalkEntry> entries;
            try
            {
                entries = Enumerate(dir, ct);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e) when (e is UnauthorizedAccessException or IOException or System.Security.SecurityException)
            {
                onError?.Invoke(dir, e);
                continue;
            }

            foreach (var e in entries)
            {
                // Never follow a reparse point into a subtree we didn't choose — it can point
                // anywhere, including back up the tree.
                if ((e.Attributes & FileAttributes.ReparsePoint) != 0)
                    continue;

                if (e.IsDirectory)
                {
                    // onDirectory still runs on a non-recursive walk, but its answer only matters
                    // when recursive is true.
                    if (onDirectory is null || onDirectory(e))
                        if (recursive)
                            stack.Push(e.Path);
                    continue;
                }
                onFile(e);
            }
        }
    }

    /// <summary>
    /// Multi-threaded variant for volume-level work. Directories go on a shared queue and
    /// workers pick them up, so a slow directory delays only its own worker instead of the
    /// whole walk. Use this for whole-drive sweeps; the single-queue version is fine for a
    /// bounded target.
    /// </summary>
    public static void WalkParallel(
        string root,
        CancellationToken ct,
        Action<WalkEntry> onFile,
        Func<WalkEntry, bool>? onDirectory = null,
        Action<string, Exception>? onError = null,
        int degree = 0)
    {
        // Zero or a negative degree falls back to the processor-based default of 2 to 8 threads.
        if (degree <= 0) degree = DefaultDegree;

        using var work = new BlockingCollection<string>(new ConcurrentQueue<string>());
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);

        // Count of directories not yet finished. When it reaches zero the walk is complete —
        // we cannot just watch for an empty queue, because a worker holding one directory can
        // still produce more.
        var pending = 1;
        work.Add(root);

        Exception? fault = null;

        // Dedicated threads, not the shared pool. Drive walks block on disk reads — hundreds
        // of milliseconds each — and pool threads are scarce and push back on the app's own
        // work. A scan must never be able to stall the UI that is waiting on it.
        var threads = new Thread[degree];
        for (var t = 0; t < degree; t++)
        {
            threads[t] = new Thread(() =>
            {
                void Done()
                {
                    // The worker that finishes the last directory closes the queue, which ends
                    // every worker's consuming loop.
                    if (Interlocked.Decrement(ref pending) == 0) work.CompleteAdding();
                }

                try
                {
                    foreach (var dir in work.GetConsumingEnumerable(stop.Token))
                    {
                        try
                        {
                            List<WalkEntry> entries;
                            try { entries = Enumerate(dir, stop.Token); }
                            catch (OperationCanceledException) { throw; }
                            catch (Exception e) when (e is UnauthorizedAccessException or IOException or System.Security.SecurityException)
                            {
                                onError?.Invoke(dir, e);
                                // The continue still runs the finally, so a failed directory is
                                // counted as done.
                                continue;
                            }

                            foreach (var e in entries)
                            {
                                if ((e.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                                if (e.IsDirectory)
                                {
                                    if (onDirectory is null || onDirectory(e))
                                    {
                                        // Incremented before Add, so pending cannot reach zero
                                        // while this child is only waiting in the queue.
                                        Interlocked.Increment(ref pending);
                                        work.Add(e.Path);   // still counted — the directory is not finished
                                    }
                                    continue;
                                }
                                onFile(e);
                            }
                        }
                        finally
                        {
                            Done();
                        }
                    }
                }
                catch (OperationCanceledException) { /* stopped — a caller or a faulted worker asked */ }
                catch (InvalidOperationException)  { /* CompleteAdding raced an Add; harmless */ }
                catch (Exception e)
                {
                    // Anything a callback throws must not die silently — a crashed worker would
                    // leave the main thread waiting forever and the app without a way to stop.
                    Interlocked.CompareExchange(ref fault, e, null);
                    // Cancelling the linked source stops the other workers, so the Join below
                    // returns.
                    try { stop.Cancel(); } catch { /* already cancelled */ }
                }
            })
            { IsBackground = true, Name = "cleaner-walk-" + t };
            threads[t].Start();
        }

        foreach (var thread in threads) thread.Join();

        // Rethrowing through ExceptionDispatchInfo keeps the worker's original stack trace, and
        // only the first fault is kept.
        if (fault is not null) ExceptionDispatchInfo.Capture(fault).Throw();

        // A caller cancellation surfaces here after all threads have joined, since the workers
        // swallow it.
        ct.ThrowIfCancellationRequested();
    }

    private static List<WalkEntry> Enumerate(string dir, CancellationToken ct)
    {
        var e = new FileSystemEnumerable<WalkEntry>(dir, static (ref FileSystemEntry entry) => new WalkEntry(
            entry.ToFullPath(),
            entry.FileName.ToString(),
            entry.IsDirectory,
            entry.IsDirectory ? 0 : entry.Length,
            entry.LastWriteTimeUtc.UtcDateTime,
            entry.CreationTimeUtc.UtcDateTime,
            entry.Attributes
        ), Options);

        var list = new List<WalkEntry>();
        var i = 0;
        foreach (var item in e)
        {
            // Cancellation is checked once every 1024 entries, so a very large directory can still
            // be stopped without paying for a check on each entry.
            if ((++i & 1023) == 0) ct.ThrowIfCancellationRequested();
            list.Add(item);
        }
        return list;
    }

    /// <summary>Totals for a subtree — used by the dashboard's per-folder "what lives here" pass.</summary>
    public static (long Bytes, long Files, DateTime NewestWriteUtc, int ErrorCount) Measure(string root, CancellationToken ct)
    {
        long bytes = 0, files = 0;
        // Ticks are used so the newest stamp can be updated with Interlocked; with no files it
        // stays at DateTime.MinValue.
        long newestTicks = DateTime.MinValue.Ticks;
        int errors = 0;

        WalkParallel(root, ct,
            onFile: f =>
            {
                Interlocked.Add(ref bytes, f.Length);
                Interlocked.Increment(ref files);
                var ticks = f.LastWriteUtc.Ticks;
                long observed;
                // Compare-and-swap loop: it retries only when another thread changed the value
                // between the read and the swap, and it stops as soon as the stored value is
                // already as new.
                do
                {
                    observed = Interlocked.Read(ref newestTicks);
                    if (ticks <= observed) break;
                }
                while (Interlocked.CompareExchange(ref newestTicks, ticks, observed) != observed);
            },
            onError: (_, _) => Interlocked.Increment(ref errors));

        // Directories are not counted in files, and their length is 0.
        return (bytes, files, new DateTime(Interlocked.Read(ref newestTicks), DateTimeKind.Utc), errors);
    }
}
