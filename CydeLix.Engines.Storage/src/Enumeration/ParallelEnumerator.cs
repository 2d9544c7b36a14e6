using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using CydeLix.Core.Files;
using CydeLix.Core.Ignore;
using CydeLix.Core.Logging;
using CydeLix.Engines.Storage.Model;

namespace CydeLix.Engines.Storage.Enumeration;

/// <summary>
/// Parallel, explicit-stack directory walker. Dedicated worker threads pull directory paths from
/// a shared queue, enumerate them into per-worker buffers, and push the child directories worth
/// descending back onto the queue. A counter of queued-plus-in-flight work decides the end.
///
/// Design choices:
/// - Always dedicated OS threads, never ThreadPool tasks.
/// - One enumeration buffer per worker, reused across every directory that worker lists.
/// - Depth is capped at MaxDepth: directories deeper than that are recorded but not descended.
/// - Cooperative cancellation at every directory.
/// </summary>
internal sealed class ParallelEnumerator
{
    /// <summary>Runaway guard for pathological depth.</summary>
    private const int MaxDepth = 192;

    private readonly IDirectoryLister _lister;
    private readonly int _workers;
    private readonly IIgnoreList _ignore;
    private bool _hasSkip;

    public ParallelEnumerator(IDirectoryLister lister, int? workers = null, IIgnoreList? ignore = null)
    {
        _lister = lister;
        _ignore = ignore!;
        _workers = Math.Max(1, workers ?? Environment.ProcessorCount);
    }

    /// <summary>Enumerates the given roots into a scan tree.</summary>
    public async Task<ScanTree> RunAsync(
        IReadOnlyList<string> roots,
        ScanOptions? options,
        ScanCounters counters,
        CancellationToken ct)
    {
        _hasSkip = Filtering.IgnoreFilter.HasSkipRules(_ignore);
        var excludes = new ExcludeMatcher(options?.Excludes);
        var includeHidden = options?.IncludeHidden ?? true;
        var follow = options?.FollowReparsePoints ?? false;
        var visitedLinks = follow ? new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase) : null;

        var tree = new ScanTree();
        var queue = new BlockingCollection<WorkItem>(new ConcurrentQueue<WorkItem>());
        try
        {
            int outstanding = 0;
            foreach (var root in roots)
            {
                long mtime = 0;
                var flags = EntryFlags.None;
                try
                {
                    var di = new DirectoryInfo(root);
                    mtime = di.LastWriteTimeUtc.Ticks;
                    flags = ParallelEnumerator.ToFlags((uint)di.Attributes, isCloud: false);
                }
                catch
                {
                    // Root is vanished/unreadable: the lister reports it; keep zeroed metadata here.
                }

                int rootIndex = tree.AddRoot(root, mtime, flags);
                if (_hasSkip && _ignore.ShouldSkipPath(root, isDirectory: true))
                {
                    counters.AddIgnored(1);
                    continue;
                }
                // The counter is raised before the item is queued, so a worker finishing early can
                // never see zero while a root is still to be added.
                Interlocked.Increment(ref outstanding);
                queue.Add(new WorkItem(rootIndex, root, 0));
            }
            // With every root skipped no worker would ever complete the queue, so it is completed
            // here or the consumers would wait forever.
            if (outstanding == 0) queue.CompleteAdding();

            using var registration = ct.Register(() =>
            {
                // CompleteAdding throws once the queue is disposed or already completed; a late
                // cancellation must not fault the callback.
                try { queue.CompleteAdding(); }
                catch { }
            });

            var finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            int remaining = _workers;
            var failures = new ConcurrentQueue<Exception>();

            void Worker()
            {
                try
                {
                    // Per-worker enumeration buffer, reused across every directory this worker touches.
                    var batch = new ListingBatch();
                    var extCache = new ExtensionCache();
                    // Per-worker reusable scratch for the full path; grows only when a path needs it.
                    var pathScratch = new char[1024];
                    foreach (var item in queue.GetConsumingEnumerable(ct))
                    {
                        try
                        {
                            ProcessDirectory(item, tree, batch, extCache, ref pathScratch,
                                excludes, includeHidden, follow, visitedLinks, counters,
                                queue, ref outstanding, ct);
                        }
                        catch (OperationCanceledException)
                        {
                            // Cancellation is normal termination for a scan.
                        }
                        catch (Exception ex)
                        {
                            // One bad directory never stops the scan.
                            counters.AddErrors(1);
                            Log.Warn($"Storage scan could not process {item.Path}: {ex.Message}");
                        }
                        finally
                        {
                            // The worker that brings outstanding work to zero ends the scan: no
                            // directory is queued or in flight, so no more can appear.
                            if (Interlocked.Decrement(ref outstanding) == 0)
                            {
                                try { queue.CompleteAdding(); }
                                catch { }
                            }
                        }
                        if (ct.IsCancellationRequested) break;
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    failures.Enqueue(ex);
                    // A worker that dies outside a directory completes the queue so the others
                    // drain and stop instead of waiting for work it would have pushed.
                    try { queue.CompleteAdding(); }
                    catch { }
                }
                finally
                {
                    // Only the last worker to exit completes the wait, so the tree is returned
                    // only after every thread has stopped touching it.
                    if (Interlocked.Decrement(ref remaining) == 0) finished.TrySetResult();
                }
            }

            for (int i = 0; i < _workers; i++)
            {
                var thread = new Thread(Worker)
                {
                    IsBackground = true,
                    Name = $"CydeLix storage scan #{i}",
                    Priority = ThreadPriority.Normal
                };
                thread.Start();
            }

            // Async wait, so the calling thread is never blocked while the workers run.
            await finished.Task.ConfigureAwait(false);

            // Cancellation takes precedence over a recorded failure, and the tree built so far is
            // discarded.
            if (ct.IsCancellationRequested) throw new OperationCanceledException("The scan was cancelled.", ct);
            if (failures.TryDequeue(out var fault)) throw new InvalidOperationException($"The scan stopped unexpectedly: {fault.Message}", fault);
            return tree;
        }
        finally
        {
            // Disposed only after every worker has exited, since the wait above covers all of
            // them.
            queue.Dispose();
        }
    }

    /// <summary>Lists one directory, appends it to the tree, and enqueues the child directories.</summary>
    private void ProcessDirectory(
        WorkItem item,
        ScanTree tree,
        ListingBatch batch,
        ExtensionCache extCache,
        ref char[] pathScratch,
        ExcludeMatcher excludes,
        bool includeHidden,
        bool follow,
        ConcurrentDictionary<string, byte>? visitedLinks,
        ScanCounters counters,
        BlockingCollection<WorkItem> queue,
        ref int outstanding,
        CancellationToken ct)
    {
        counters.CurrentPath = item.Path;
        batch.Reset();
        int err = _lister.List(item.Path, batch, ct);
        // -1: cancelled; 0: success; any other value is a Win32 error code.
        if (err == -1)
        {
            // Thrown so the caller's finally still decrements outstanding for this item.
            throw new OperationCanceledException(ct);
        }
        if (err != 0)
        {
            counters.AddErrors(1);
            tree.MarkDirectory(item.Dir, EntryFlags.AccessDenied);
            // Every directory still counts toward the headline progress, including ones the scan
            // could not open, so the number keeps moving and never sits short of the real total.
            counters.AddDirs(1);
            // Access denied (Win32 error 5) is expected noise, not a failure worth logging.
            if (err != 5)
            {
                Log.Debug($"Storage scan skipped {item.Path} (Win32 error {err})");
            }
            return;
        }

        // A root such as a drive root already ends in a separator; adding another would double it.
        var basePrefix = item.Path[^1] == '\\' ? item.Path : item.Path + "\\";
        // The category implied by the directory itself is the same for every child, so it is
        // decided once per directory.
        var natural = FileCategorizer.Categorize(string.Empty, basePrefix);

        bool needsFullPath = excludes.NeedsFullPath;
        // The extra 300 characters leave room for typical names, so most files need no further
        // resize.
        if (needsFullPath) ParallelEnumerator.EnsureScratch(ref pathScratch, basePrefix.Length + 300);
        if (needsFullPath)
        {
            // Copy the base prefix into the reusable scratch once per directory, so the per-file
            // full-path check below only has to append the file name after it.
            basePrefix.AsSpan().CopyTo(pathScratch);
        }

        // Files first, in place: keep what survives the filters directly in the reusable batch.
        // The full path span is only built when an exclude pattern actually needs it.
        var files = batch.Files;
        long bytes = 0;
        int keptFiles = 0;
        for (int fi = 0; fi < files.Count; fi++)
        {
            var rawFile = files[fi];
            var nameSpan = batch.NameOf(rawFile);
            bool hiddenAttr = (rawFile.Attributes & (uint)FileAttributes.Hidden) != 0;
            // Skipped entries are simply not copied forward; the kept ones are compacted to the
            // front of the same list.
            if (!includeHidden && hiddenAttr) continue;

            if (!excludes.IsEmpty)
            {
                ReadOnlySpan<char> fullSpan = ReadOnlySpan<char>.Empty;
                if (needsFullPath)
                {
                    ParallelEnumerator.EnsureScratch(ref pathScratch, basePrefix.Length + nameSpan.Length);
                    // Overwrites only the name part; the prefix copied once above stays valid
                    // because resizing keeps existing contents.
                    nameSpan.CopyTo(pathScratch.AsSpan(basePrefix.Length));
                    fullSpan = pathScratch.AsSpan(0, basePrefix.Length + nameSpan.Length);
                }
                if (excludes.IsExcluded(fullSpan, nameSpan)) continue;
            }
            if (_hasSkip && _ignore.ShouldSkipPath(basePrefix, nameSpan, isDirectory: false))
            {
                counters.AddIgnored(1);
                continue;
            }

            // Offline (0x1000) or recall-on-data-access (0x400000): a cloud placeholder.
            bool cloudFile = (rawFile.Attributes & 0x00401000u) != 0;
            rawFile.Flags = ParallelEnumerator.ToFlags(rawFile.Attributes, cloudFile);
            if (cloudFile)
            {
                // Never fault a placeholder's content down just to measure it.
                rawFile.Size = 0;
            }

            // The categorization is cached per distinct extension.
            rawFile.Category = (byte)extCache.Categorize(nameSpan, natural);
            bytes += rawFile.Size;
            // keptFiles never exceeds fi, so this write never overtakes an entry still to be read.
            files[keptFiles++] = rawFile;
        }
        files.RemoveRange(keptFiles, files.Count - keptFiles);

        // Directories next, in place, with the same survivors; any that remain descend.
        var dirs = batch.Dirs;
        int keptDirs = 0;
        for (int di = 0; di < dirs.Count; di++)
        {
            var rawDir = dirs[di];
            var nameSpan = batch.NameOf(rawDir);
            bool hiddenAttr = (rawDir.Attributes & (uint)FileAttributes.Hidden) != 0;
            if (!includeHidden && hiddenAttr) continue;

            if (!excludes.IsEmpty)
            {
                ReadOnlySpan<char> fullSpan = ReadOnlySpan<char>.Empty;
                if (needsFullPath)
                {
                    ParallelEnumerator.EnsureScratch(ref pathScratch, basePrefix.Length + nameSpan.Length);
                    nameSpan.CopyTo(pathScratch.AsSpan(basePrefix.Length));
                    fullSpan = pathScratch.AsSpan(0, basePrefix.Length + nameSpan.Length);
                }
                if (excludes.IsExcluded(fullSpan, nameSpan)) continue;
            }
            if (_hasSkip && _ignore.ShouldSkipPath(basePrefix, nameSpan, isDirectory: true))
            {
                counters.AddIgnored(1);
                continue;
            }

            bool reparseDir = (rawDir.Attributes & (uint)FileAttributes.ReparsePoint) != 0;
            bool cloudDir = (rawDir.Attributes & 0x00401000u) != 0;
            rawDir.Flags = ParallelEnumerator.ToFlags(rawDir.Attributes, cloudDir);

            // Name-surrogate reparse points (junctions, symbolic links) are not descended by
            // default; when following is enabled, the visited guard breaks cycles.
            bool nameSurrogate = reparseDir && (rawDir.ReparseTag & 0x20000000u) != 0;
            // At MaxDepth the directory is still recorded but its contents are not listed.
            bool descend = !nameSurrogate && item.Depth < MaxDepth;
            if (nameSurrogate && follow && item.Depth < MaxDepth)
            {
                // Built only for the rare followed reparse point, never for ordinary directories.
                descend = ShouldFollowLink(PathUtil.Join(item.Path, nameSpan), visitedLinks!);
            }
            rawDir.Descend = descend;
            dirs[keptDirs++] = rawDir;
        }
        dirs.RemoveRange(keptDirs, dirs.Count - keptDirs);

        // The listing is appended in kept order, so child i of the tree is dirs[i] and firstChild
        // + i is its index.
        var (firstChild, childCount) = tree.AppendListing(item.Dir, batch);

        // Publish children before decrementing outstanding, and account the whole directory in one
        // burst of atomic adds at the end.
        int descending = 0;
        for (int i = 0; i < childCount; i++)
        {
            if (dirs[i].Descend) descending++;
        }
        if (descending > 0)
        {
            // Raised by the full count before any child is queued, so another worker cannot drive
            // the counter to zero while this directory is still pushing work.
            Interlocked.Add(ref outstanding, descending);
            for (int i = 0; i < childCount; i++)
            {
                if (!dirs[i].Descend) continue;
                string childPath = PathUtil.Join(item.Path, batch.NameOf(dirs[i]));
                bool queued = false;
                try
                {
                    // Once adding is completed (end or cancellation) the child is dropped and its
                    // reservation released below.
                    queued = !queue.IsAddingCompleted && queue.TryAdd(new WorkItem(firstChild + i, childPath, item.Depth + 1));
                }
                catch (InvalidOperationException)
                {
                    queued = false;
                }
                // Every reservation made above is released exactly once when its child was not
                // queued.
                if (!queued) Interlocked.Decrement(ref outstanding);
            }
        }

        counters.AddFiles(files.Count);
        counters.AddDirs(1);
        counters.AddBytes(bytes);
    }

    private static bool ShouldFollowLink(string linkPath, ConcurrentDictionary<string, byte> visited)
    {
        try
        {
            string? target = Directory.ResolveLinkTarget(linkPath, returnFinalTarget: true)?.FullName;
            if (string.IsNullOrEmpty(target)) return false;
            target = PathUtil.TrimTrailing(target);
            // Never follow a link into itself or back into its own container (cycle guard).
            if (PathUtil.IsSameOrUnder(linkPath, target)) return false;
            // Only the first link reaching a given target descends, so two links to one place are
            // scanned once.
            return visited.TryAdd(target, 0);
        }
        catch
        {
            // Unresolvable or failing links are recorded but not descended.
            return false;
        }
    }

    private static void EnsureScratch(ref char[] scratch, int needed)
    {
        if (scratch.Length < needed)
        {
            // Doubling keeps growth amortised; the old contents, including the copied prefix, are
            // preserved.
            Array.Resize(ref scratch, Math.Max(needed, scratch.Length * 2));
        }
    }

    internal static EntryFlags ToFlags(uint attributes, bool isCloud)
    {
        var flags = EntryFlags.None;
        if ((attributes & (uint)FileAttributes.Hidden) != 0) flags |= EntryFlags.Hidden;
        if ((attributes & (uint)FileAttributes.System) != 0) flags |= EntryFlags.System;
        if ((attributes & (uint)FileAttributes.ReadOnly) != 0) flags |= EntryFlags.ReadOnly;
        if ((attributes & (uint)FileAttributes.ReparsePoint) != 0) flags |= EntryFlags.Reparse;
        if ((attributes & (uint)FileAttributes.Compressed) != 0) flags |= EntryFlags.Compressed;
        if ((attributes & (uint)FileAttributes.Encrypted) != 0) flags |= EntryFlags.Encrypted;
        if (isCloud) flags |= EntryFlags.Cloud;
        return flags;
    }

    /// <summary>
    /// Dir is the node's index in the tree; Depth is 0 for roots.
    /// </summary>
    private readonly record struct WorkItem(int Dir, string Path, int Depth);
}
