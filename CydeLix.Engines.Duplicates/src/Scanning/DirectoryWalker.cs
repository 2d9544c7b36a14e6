using System.IO;
using System.IO.Enumeration;
using System.Security;
using System.Threading.Channels;
using CydeLix.Core.Files;
using CydeLix.Core.Logging;
using CydeLix.Engines.Duplicates.Internal;

namespace CydeLix.Engines.Duplicates.Scanning;

/// <summary>
/// Walks directory trees concurrently with an explicitly managed work queue. Work is spread
/// across several workers that each enumerate a directory and push subdirectories back onto the
/// shared queue; this overlaps directory I/O across the disk without one task per directory and
/// without recursion depth becoming a problem.
///
/// Enumeration uses <see cref="FileSystemEnumerable{T}"/> rather than
/// <c>Directory.EnumerateFileSystemEntries</c>. The latter hands back bare path strings, which
/// forces a separate metadata query per file; the enumerator returns name, size, times and
/// attributes from the single underlying find call, and attribute queries do not trigger cloud
/// placeholder hydration. On tens of thousands of files this removes the bulk of the I/O cost.
/// </summary>
internal sealed class DirectoryWalker
{
    const FileAttributes RecallOnDataAccess = (FileAttributes)0x400000;
    const FileAttributes RecallOnOpen = (FileAttributes)0x40000;

    readonly PathFilter _filter;
    readonly long _minBytes;
    readonly int _parallelism;

    public DirectoryWalker(PathFilter filter, long minBytes, int? parallelism = null)
    {
        _filter = filter;
        // Values below 1 are raised to 1 so zero-length files are always left out.
        _minBytes = Math.Max(1, minBytes);
        // Example: 1 core gives 2 workers, 8 give 8, and 32 are capped at 16.
        _parallelism = parallelism ?? Math.Clamp(Environment.ProcessorCount, 2, 16);
    }

    public async Task WalkAsync(IReadOnlyList<string> roots, Action<FileCandidate> onFile,
                                WalkStats stats, CancellationToken ct)
    {
        var dirs = Channel.CreateUnbounded<string>(new UnboundedChannelOptions
        {
            SingleReader = false,
            SingleWriter = false
        });
        int pending = 0;
        foreach (var r in roots)
        {
            if (_filter.IsExcluded(r, isDirectory: true)) { Interlocked.Increment(ref stats.DirsSkipped); continue; }
            // Count each root before writing it, so a worker that drains the queue cannot see
            // pending drop to zero while roots are still being added.
            Interlocked.Increment(ref pending);
            dirs.Writer.TryWrite(ResolveRoot(r));
        }

        // With every root excluded nothing would ever be decremented, so no worker would complete
        // the channel and the walk would hang; finish here instead.
        if (pending == 0) { dirs.Writer.TryComplete(); return; }

        Action<string> enqueue = sub =>
        {
            // Increment before writing: the parent's own decrement comes later in its finally, so
            // pending stays above zero while this subdirectory waits in the queue.
            Interlocked.Increment(ref pending);
            dirs.Writer.TryWrite(sub);
        };

        async Task WorkerAsync()
        {
            try
            {
                while (await dirs.Reader.WaitToReadAsync(ct).ConfigureAwait(false))
                {
                    while (dirs.Reader.TryRead(out var dir))
                    {
                        try
                        {
                            ct.ThrowIfCancellationRequested();
                            EnumerateDirectory(dir, onFile, stats, enqueue, ct);
                        }
                        finally
                        {
                            // The item is done only once its subdirectories have been queued,
                            // which the enqueue above has already guaranteed synchronously.
                            if (Interlocked.Decrement(ref pending) == 0)
                                dirs.Writer.TryComplete();
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Completing the channel wakes the other workers, which stop through their own
                // cancellation checks instead of waiting on a queue nobody will finish.
                dirs.Writer.TryComplete();
                throw;
            }
        }

        var workers = new Task[_parallelism];
        for (int i = 0; i < workers.Length; i++)
            workers[i] = Task.Run(WorkerAsync, ct);

        await Task.WhenAll(workers).ConfigureAwait(false);
        // Workers can end without throwing when cancellation lands between reads, so report
        // cancellation here rather than returning as if the walk had finished.
        ct.ThrowIfCancellationRequested();
    }

    static string ResolveRoot(string root)
    {
        try
        {
            // A root that cannot be read is walked as given; the enumeration step then counts its
            // failure as an error.
            if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) == 0) return root;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return root;
        }

        // A root is normally one the user picked in the guarded picker, already resolved. This
        // still covers scheduled scans, whose saved scope the picker built, and the case of a
        // root that only became a link after it was chosen.
        var resolved = PathResolver.ResolveDirectory(root);
        // Only log when the link really leads to a different path; a change in case alone is not
        // reported.
        if (!string.Equals(resolved, root, StringComparison.OrdinalIgnoreCase))
            Log.Debug($"Duplicates: root {root} is a link; walking its target {resolved}.");
        return resolved;
    }

    /// <summary>
    /// Reads one directory. Only the direct children are needed, so recursion is off; the
    /// transform runs inside the find call so each yielded item already carries its metadata.
    /// </summary>
    void EnumerateDirectory(string dir, Action<FileCandidate> onFile, WalkStats stats,
                            Action<string> enqueueDir, CancellationToken ct)
    {
        // Written without a lock, so it only shows the latest directory some worker has begun.
        stats.CurrentPath = dir;
        Interlocked.Increment(ref stats.DirsSeen);

        long minBytes = _minBytes;
        var filter = _filter;

        IEnumerable<EnumEntry> entries;
        try
        {
            // The find transform lets attributes arrive with findFirst/findNext that were
            // already issued, instead of a follow-up stat per entry. That is the difference
            // between returning the path string and returning a record.
            entries = new FileSystemEnumerable<EnumEntry>(
                dir,
                static (ref FileSystemEntry e) => new EnumEntry(e),
                Options)
            {
                ShouldIncludePredicate = (ref FileSystemEntry e) =>
                {
                    // Reparse points first, for every entry, before the directory-only
                    // exclusion: a link or NTFS junction can be a plain file, and reading
                    // or hashing one pulls in the target of the chain.
                    if ((e.Attributes & FileAttributes.ReparsePoint) != 0)
                        return false;

                    if (e.IsDirectory) return true;

                    // Counted before the cloud, size and extension checks, so FilesSeen includes
                    // files those checks reject; reparse points and directories are not counted.
                    Interlocked.Increment(ref stats.FilesSeen);

                    var attrs = e.Attributes;
                    // Cloud placeholder flags: reading such a file would download it, so skip
                    // files whose contents are not stored locally.
                    if ((attrs & (RecallOnDataAccess | RecallOnOpen | FileAttributes.Offline)) != 0)
                        return false;
                    // _minBytes is at least 1, so empty files never become candidates.
                    if (e.Length < minBytes)
                        return false;
                    if (filter.HasExtensionFilter)
                    {
                        var ext = FileCategorizer.NormalizeExtension(
                            System.IO.Path.GetExtension(e.FileName).ToString());
                        if (!filter.ExtensionAllowed(ext)) return false;
                    }
                    return true;
                }
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Interlocked.Increment(ref stats.Errors);
            Log.Debug("Duplicates: cannot enumerate " + dir + ": " + ex.Message);
            return;
        }

        try
        {
            foreach (var e in entries)
            {
                // Returning here skips the rest of this directory; the worker's finally still
                // decrements pending.
                if (ct.IsCancellationRequested) return;

                if (e.IsDirectory)
                {
                    // Exclusion and protection are checked on the full path here rather than in
                    // the predicate, and a skipped directory is never queued, so nothing beneath
                    // it is read.
                    if (filter.IsExcluded(e.Path, isDirectory: true) ||
                        filter.IsProtectedDirectory(e.Path))
                    { Interlocked.Increment(ref stats.DirsSkipped); continue; }
                    enqueueDir(e.Path);
                    continue;
                }

                if (filter.IsExcluded(e.Path, isDirectory: false)) continue;

                onFile(new FileCandidate(e.Path, e.Length, e.ModifiedUtc, e.CreatedUtc,
                                         e.AccessedUtc, e.Attributes, e.Extension));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            // A directory changed or disappeared mid-enumeration; keep what was read.
            Interlocked.Increment(ref stats.Errors);
            Log.Debug("Duplicates: enumeration of " + dir + " stopped: " + ex.Message);
        }
    }

    /// <summary>
    /// AttributesToSkip is None so hidden and system files still reach the predicate; reparse
    /// points are filtered there instead.
    /// </summary>
    static readonly EnumerationOptions Options = new()
    {
        RecurseSubdirectories = false,
        AttributesToSkip = FileAttributes.None,
        IgnoreInaccessible = true,
        ReturnSpecialDirectories = false,
        MatchType = MatchType.Simple,
        BufferSize = 64 * 1024
    };

    /// <summary>
    /// Small value copied out of the enumerator's shared entry struct. Copying out avoids
    /// holding pointers into a buffer the enumeration reuses between items.
    /// </summary>
    readonly struct EnumEntry
    {
        public readonly string Path;
        public readonly bool IsDirectory;
        public readonly long Length;
        public readonly DateTime ModifiedUtc;
        public readonly DateTime CreatedUtc;
        public readonly DateTime AccessedUtc;
        public readonly FileAttributes Attributes;
        public readonly string Extension;

        public EnumEntry(FileSystemEntry e)
        {
            // ToFullPath builds a new string, so the path stays valid after the enumerator reuses
            // its buffer.
            Path = e.ToFullPath();
            IsDirectory = e.IsDirectory;
            Length = e.Length;
            ModifiedUtc = e.LastWriteTimeUtc.UtcDateTime;
            CreatedUtc = e.CreationTimeUtc.UtcDateTime;
            AccessedUtc = e.LastAccessTimeUtc.UtcDateTime;
            Attributes = e.Attributes;
            // Directories get an empty extension, so a dotted folder name is never read as a file
            // type.
            Extension = IsDirectory ? "" : FileCategorizer.NormalizeExtension(
                System.IO.Path.GetExtension(e.FileName).ToString());
        }
    }
}

internal sealed class WalkStats
{
    /// <summary>
    /// Fields rather than properties so Interlocked can update them by reference from several
    /// workers.
    /// </summary>
    public long DirsSeen;
    public long DirsSkipped;
    public long FilesSeen;
    public long Errors;
    public volatile string? CurrentPath;
}
