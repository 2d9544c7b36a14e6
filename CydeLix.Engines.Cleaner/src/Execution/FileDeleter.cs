using System.IO.Enumeration;
using System.Security.Principal;
using CydeLix.Core;
using CydeLix.Core.Logging;
using CydeLix.Engines.Cleaner.Analysis;
using CydeLix.Engines.Cleaner.Platform;

namespace CydeLix.Engines.Cleaner.Execution;

/// <summary>
/// Removes one candidate path, working around the things that make a plain <c>Directory.Delete</c> unreliable: read-only, hidden and
/// system attributes, junction points, and files briefly locked by another process.
/// </summary>
public static class FileDeleter
{
    /// <summary>The sharing / lock violation Win32 error codes that .NET folds into an <see cref="IOException"/>.</summary>
    private const int ErrorSharingViolation = 32;
    private const int ErrorLockViolation = 33;
    private const int ErrorAccessDenied = 5;

    /// <summary>Exponential-ish backoff for files held by another process; total worst case is well under a second.</summary>
    private static readonly int[] RetryDelaysMs = { 40, 120, 350 };

    /// <summary>
    /// Deletes a single file, retrying briefly when it is transiently in use and stripping the blocking attributes first.
    /// </summary>
    public static async Task DeleteFileAsync(string path, CancellationToken ct)
    {
        Exception? last = null;
        // The loop runs one more time than there are delays, so with three delays a busy file gets
        // four tries and waits at most 40 + 120 + 350 = 510 ms in total.
        for (var attempt = 0; attempt <= RetryDelaysMs.Length; attempt++)
        {
            ct.ThrowIfCancellationRequested();

            try
            {
                ClearAttributes(path);
                File.Delete(path);
                return;
            }
            catch (FileNotFoundException)
            {
                return;                     // already gone
            }
            catch (DirectoryNotFoundException)
            {
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                last = ex;

                // Only a busy file is worth waiting for; locked-down ACLs will not change by retrying.
                if (!IsTransient(ex) || attempt == RetryDelaysMs.Length)
                    break;

                // A cancellation during the wait surfaces as an OperationCanceledException, which
                // is not caught here and ends the delete at once.
                await Task.Delay(RetryDelaysMs[attempt], ct).ConfigureAwait(false);
            }
        }
        // This is reached only after a non-transient error or after the last try, so last is
        // always set here.
        throw new IOException(Describe(path, last!), last);
    }

    /// <summary>
    /// Empties a directory tree one level at a time, removing reparse points without following them, then removes the emptied
    /// directories deepest-first, and reports how much it removed.
    /// </summary>
    public static async Task<DirectoryOutcome> DeleteDirectoryAsync(string root, CancellationToken ct)
    {
        long bytes = 0, files = 0;
        var failed = 0;
        var errors = new List<(string Path, string Message)>();

        var dirs = new List<string> { root };
        // The first walk only gathers the directory list. Files are deleted in a second pass, so
        // the walk never enumerates a folder that is being changed under it.
        DirectoryWalker.Walk(
            root, true, ct,
            onFile: _ => { },
            onDirectory: d =>
            {
                dirs.Add(d.Path);
                return true;
            },
            onError: (d, ex) => { failed++; if (errors.Count < 200) errors.Add((d, Describe(d, ex))); });

        var pending = new List<WalkEntry>();
        foreach (var dir in dirs)
        {
            ct.ThrowIfCancellationRequested();

            pending.Clear();
            try
            {
                // A directory that cannot be listed is skipped quietly. Its leftover files then
                // keep it and its parents from being removed later.
                DirectoryWalker.Walk(
                    dir, false, ct,
                    onFile: f => pending.Add(f),
                    onDirectory: _ => false,        // only this level; `dirs` already holds the children
                    onError: null);
            }
            catch (OperationCanceledException)
            {
                // Cancellation must escape; the bare catch below would otherwise swallow it.
                throw;
            }
            catch
            {
                continue;
            }

            foreach (var f in pending)
            {
                try
                {
                    await DeleteFileAsync(f.Path, ct).ConfigureAwait(false);
                    // Bytes and files are counted only after a successful delete, so a file that
                    // was already gone still counts with its walked length.
                    bytes += f.Length;
                    files++;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    failed++;
                    if (errors.Count < 200) errors.Add((f.Path, ex.Message));
                }
            }

            // Links are removed after the files so that the directory can become empty. They are
            // deleted without following them, so their targets are never emptied.
            RemoveLinks(dir, ref failed, errors);
        }

        // Deepest first, so parents are already empty by the time they are reached. Longest path is a perfect proxy for depth.
        dirs.Sort(static (a, b) => b.Length.CompareTo(a.Length));

        var removedRoot = false;
        foreach (var dir in dirs)
        {
            ct.ThrowIfCancellationRequested();

            var removed = TryRemoveEmptyDirectory(dir);
            // The root may be written with a different case than the walked paths, so the match is
            // case-insensitive. removedRoot stays false if the root is never matched.
            if (string.Equals(dir, root, StringComparison.OrdinalIgnoreCase)) removedRoot = removed;
        }

        return new DirectoryOutcome(bytes, files, failed, errors, removedRoot);
    }

    /// <summary>
    /// Removes reparse points directly inside <paramref name="dir"/> without touching their targets, so the directory can be
    /// removed once it is otherwise empty.
    /// </summary>
    private static void RemoveLinks(string dir, ref int failed, List<(string Path, string Message)> errors)
    {
        List<FileSystemInfo> links;
        try
        {
            // Listed fully materialised and filtered before any deletion starts.
            links = new DirectoryInfo(dir)
                .EnumerateFileSystemInfos("*", new EnumerationOptions { AttributesToSkip = FileAttributes.None, RecurseSubdirectories = false, IgnoreInaccessible = true })
                .Where(static e => (e.Attributes & FileAttributes.ReparsePoint) != 0)
                .ToList();
        }
        catch
        {
            return;
        }

        foreach (var link in links)
            try
            {
                if ((link.Attributes & FileAttributes.Directory) != 0)
                    Directory.Delete(link.FullName, recursive: false);   // removes the junction, never FullName\..\*
                else
                    File.Delete(link.FullName);
            }
            catch (Exception ex)
            {
                failed++;
                if (errors.Count < 200) errors.Add((link.FullName, Describe(link.FullName, ex)));
            }
    }

    /// <summary>
    /// Prunes empty ancestor folders left behind once a category's files are gone.
    /// <para>
    /// Upward only, never a sweep: starting from each of <paramref name="touchedDirs"/>, deepest first, the walk climbs while the folder
    /// lies strictly inside one of <paramref name="pruneRoots"/> (compared ordinal-case-folded) and stops at a root, at a folder already
    /// judged, at a folder <paramref name="isProtected"/> keeps, or at the first folder that cannot be removed because it is not empty.
    /// </para>
    /// </summary>
    public static void PruneEmptyAncestors(
        IEnumerable<string> touchedDirs,
        IEnumerable<string> pruneRoots,
        Func<string, bool>? isProtected,
        CancellationToken ct)
    {
        // Trailing separators are trimmed so that "C:\x\" and "C:\x" match the same root in both
        // the set and the boundary check.
        var roots = pruneRoots.Select(Path.TrimEndingDirectorySeparator).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (roots.Count is 0)
            return;

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var dir in touchedDirs.Select(Path.TrimEndingDirectorySeparator)
                     .OrderByDescending(static d => d.Length))
            for (var parent = dir; parent is not null && !roots.Contains(parent) && IsUnderAnyRoot(parent, roots); parent = Path.GetDirectoryName(parent))
            {
                ct.ThrowIfCancellationRequested();

                // Each folder is judged at most once. Going deepest first means a shared parent is
                // seen only after all of its touched children.
                if (!seen.Add(parent))
                    break;              // already judged from another touched directory

                if (isProtected is not null && isProtected(parent))
                    break;              // a kept location, and everything above it, stays

                // TryRemoveEmptyDirectory refuses a non-empty folder, which ends the climb.
                if (!TryRemoveEmptyDirectory(parent))
                    break;
            }
    }

    /// <summary>
    /// Whether <paramref name="dir"/> is strictly inside any of <paramref name="roots"/>: ordinal case-folded starts-with at
    /// a <c>\</c> boundary, never the root itself.
    /// </summary>
    private static bool IsUnderAnyRoot(string dir, IEnumerable<string> roots)
    {
        foreach (var root in roots)
            if (dir.Length > root.Length + 1
                && dir.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                && dir[root.Length] == Path.DirectorySeparatorChar)
                return true;

        return false;
    }

    /// <summary>
    /// Removes <paramref name="dir"/> only when it holds nothing and is not a reparse point. A directory that no longer exists counts as removed.
    /// </summary>
    public static bool TryRemoveEmptyDirectory(string dir)
    {
        try
        {
            if (!Directory.Exists(dir))
                return true;

            // This only asks for the first entry instead of listing the whole directory.
            using (var e = Directory.EnumerateFileSystemEntries(dir).GetEnumerator())
                if (e.MoveNext())
                    return false;           // a live child blocks the directory

            // Re-read the attributes here rather than trusting a walk that may be seconds old; a reparse point is left alone.
            var attrs = File.GetAttributes(dir);
            // A junction is never deleted here, even when its own view looks empty.
            if ((attrs & FileAttributes.ReparsePoint) != 0)
                return false;

            try
            {
                Directory.Delete(dir, recursive: false);
                return true;
            }
            catch (Exception ex) when (IsAccessDenied(ex) && (attrs & FileAttributes.ReadOnly) != 0)
            {
                // The one blocker we can clear cheaply: a read-only bit on an otherwise removable directory.
                File.SetAttributes(dir, attrs & ~FileAttributes.ReadOnly);
                try
                {
                    Directory.Delete(dir, recursive: false);
                    return true;
                }
                catch
                {
                    // A failed second try puts the read-only bit back, so the folder is left as it
                    // was found.
                    try { File.SetAttributes(dir, attrs); } catch { /* leave the original attributes */ }
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Makes <paramref name="owner"/> the owner of everything under <paramref name="root"/>, so folders a plain delete refuses can be
    /// removed at all.
    /// <para>
    /// Reparse points are never re-owned, so a link's target outside the tree is left alone. A root that is a file or a reparse point
    /// is refused.
    /// </para>
    /// </summary>
    public static Task<OwnershipOutcome> TakeOwnershipAsync(string root, SecurityIdentifier owner, CancellationToken ct)
        => Task.Run(() => TakeOwnership(root, owner, ct), ct);

    public static OwnershipOutcome TakeOwnership(string root, SecurityIdentifier owner, CancellationToken ct)
    {
        // An unreadable root counts as one failure.
        FileAttributes rootAttrs;
        // An unreadable root reports Changed 0, Failed 1 and is not marked as refused.
        try { rootAttrs = File.GetAttributes(root); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Debug($"Take-ownership: {root} could not be read: {ex.Message}");
            return new OwnershipOutcome(0, 1, false);
        }

        // Refusing a reparse-point root means a link's target is never walked or re-owned.
        if ((rootAttrs & FileAttributes.Directory) == 0 || (rootAttrs & FileAttributes.ReparsePoint) != 0)
            return new OwnershipOutcome(0, 0, Refused: true);

        var changed = 0;
        var failed = 0;

        void TakeOne(string path, FileAttributes attrs)
        {
            ct.ThrowIfCancellationRequested();

            // Reparse points are skipped one by one. Whether the walk descends into them is
            // decided by DirectoryWalker.
            if ((attrs & FileAttributes.ReparsePoint) != 0)
                return;

            try
            {
                NativeSecurity.TakeOwnership(path, owner);
                changed++;
            }
            catch (Exception ex)
            {
                failed++;
                // Every failure is counted, but only the first five are logged, to keep the log
                // from flooding.
                if (failed <= 5) Log.Debug($"Take-ownership of {path} failed: {ex.Message}");
            }
        }

        // The root is re-owned first, before the walk, so that its children can be listed
        // afterwards.
        TakeOne(root, rootAttrs);

        DirectoryWalker.Walk(
            root, true, ct,
            onFile: f => TakeOne(f.Path, f.Attributes),
            onDirectory: d =>
            {
                TakeOne(d.Path, d.Attributes);
                return true;
            },
            onError: (_, _) => failed++);

        return new OwnershipOutcome(changed, failed, false);
    }

    /// <summary>Clears read-only, hidden and system bits on a single path; everything else (encryption, compression) is left untouched.</summary>
    public static void ClearAttributes(string path)
    {
        try
        {
            var attrs = File.GetAttributes(path);
            // Only these three bits are cleared. Any other bits, such as compressed or encrypted,
            // stay set.
            var cleared = attrs & ~(FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System);
            if (cleared != attrs)
                File.SetAttributes(path, cleared);
        }
        catch
        {
            // Caller's File.Delete reports the real error; carrying on with the uncleared attributes is the right move.
        }
    }

    /// <summary>True only for the sharing / lock violations, the ones a retry can actually solve.</summary>
    public static bool IsTransient(Exception ex) => ex is IOException { HResult: var hr } && (hr & 0xFFFF) is ErrorSharingViolation or ErrorLockViolation;

    /// <summary>True for an access failure rather than data loss or a busy file.</summary>
    public static bool IsAccessDenied(Exception ex) => ex is UnauthorizedAccessException || ex is IOException { HResult: var hr } && (hr & 0xFFFF) == ErrorAccessDenied;

    /// <summary>
    /// A report line that starts with the file name and says plainly why it failed. Falls back to the original message otherwise.
    /// </summary>
    public static string Describe(string path, Exception ex)
    {
        // Trailing backslashes are trimmed so that a directory path still yields its own name
        // instead of an empty string.
        var name = Path.GetFileName(path.TrimEnd('\\'));
        if (ex is UnauthorizedAccessException)
            return $"{name}: access denied (needs administrator rights or is owned by the system).";

        if (ex is IOException { HResult: var hr })
            return (hr & 0xFFFF) switch
            {
                ErrorAccessDenied => $"{name}: access denied.",
                ErrorSharingViolation or ErrorLockViolation => $"{name}: in use by another program.",
                _ => $"{name}: {ex.Message}",
            };

        return $"{name}: {ex.Message}";
    }

    // ---------------------------------------------------------------------------------------------

    /// <summary>
    /// Result of <see cref="DeleteDirectoryAsync"/> — the counters, plus the individual failures for the report.
    /// </summary>
    public sealed record DirectoryOutcome(long BytesDeleted, long FilesDeleted, int Failed, IReadOnlyList<(string Path, string Message)> Errors, bool RemovedRoot);

    /// <summary>
    /// Counters for the take-ownership pass.
    /// </summary>
    public sealed record OwnershipOutcome(int Changed, int Failed, bool Refused);
}
