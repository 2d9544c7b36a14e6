using System.Buffers;
using System.Security.Cryptography;

namespace CydeLix.Engines.Safety;

/// <summary>
/// Filesystem operations shared by the quarantine and the vault. Every path
/// property and check lives in one place so that two implementations can never
/// drift apart on what counts as "under" another path.
/// </summary>
internal static class FileOps
{
    /// <summary>Buffer for streaming copies: large enough that hashing does not dominate I/O.</summary>
    private const int BufferSize = 1024 * 1024;

    /// <summary>
    /// HRESULT for ERROR_NOT_SAME_DEVICE: returned when a rename is asked to cross
    /// volumes. Such a move is then done as a verified copy followed by a removal.
    /// </summary>
    private const int ErrorNotSameDevice = unchecked((int)0x80070011);

    /// <summary>
    /// Normalises a path for prefix comparison: full path, no trailing separator
    /// (unless the path is a root).
    /// </summary>
    public static string Normalize(string path)
    {
        // The root keeps its separator, because "C:" without one means the drive's current
        // directory. So "C:\" stays as it is, and "C:\a\" becomes "C:\a".
        string full = Path.GetFullPath(path.Trim());
        string? root = Path.GetPathRoot(full);
        if (root is not null && full.Length > root.Length)
        {
            full = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        return full;
    }

    /// <summary>True when <paramref name="path"/> is <paramref name="parent"/> itself or anything inside it.</summary>
    public static bool IsUnder(string path, string parent)
    {
        string p = Normalize(path);
        string q = Normalize(parent);
        if (p.Equals(q, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Only a root such as "C:\" already ends in a separator. Appending one to any other parent
        // stops "C:\Foo" from matching "C:\Foobar\x".
        if (!q.EndsWith(Path.DirectorySeparatorChar))
        {
            q += Path.DirectorySeparatorChar;
        }
        // The comparison ignores case, matching how Windows compares paths. Equality was already
        // handled above, so from here a match means the path is strictly inside the parent.
        return p.StartsWith(q, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The path itself when it is the root of a drive or of a mounted volume, else null: moving
    /// such a root would take a whole volume with it.
    /// </summary>
    public static string? FindMountRoot(string path)
    {
        string full = Normalize(path);
        if (string.Equals(Path.GetPathRoot(full), full, StringComparison.OrdinalIgnoreCase))
        {
            return full;
        }
        try
        {
            // Volumes mounted into a folder are listed as drives with that folder as their root.
            return DriveInfo.GetDrives().Any(d => string.Equals(Normalize(d.RootDirectory.FullName), full,
                StringComparison.OrdinalIgnoreCase)) ? full : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>The entry's attributes, or 0 (not recorded) when they cannot be read.</summary>
    public static FileAttributes TryGetAttributes(string path)
    {
        try
        {
            return File.GetAttributes(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    /// <summary>
    /// The entry's UTC timestamps; a value that cannot be read is DateTime.MinValue, which
    /// <see cref="SetTimestamps"/> skips.
    /// </summary>
    public static (DateTime CreatedUtc, DateTime ModifiedUtc, DateTime AccessedUtc) TryGetTimestamps(string path)
    {
        try
        {
            FileSystemInfo info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
            return (info.CreationTimeUtc, info.LastWriteTimeUtc, info.LastAccessTimeUtc);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (DateTime.MinValue, DateTime.MinValue, DateTime.MinValue);
        }
    }

    /// <summary>True when both paths live on the same volume (case-insensitive drive root).</summary>
    public static bool SameVolume(string a, string b)
    {
        // A relative path resolves against the current directory before its root is taken.
        string? ra = Path.GetPathRoot(Path.GetFullPath(a));
        string? rb = Path.GetPathRoot(Path.GetFullPath(b));
        // An empty or missing root never counts as the same volume, which sends the move down the
        // verified copy path.
        return !string.IsNullOrEmpty(ra)
            && string.Equals(ra, rb, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Makes <paramref name="name"/> safe for one path component. Length is capped
    /// so that individual components stay short.
    /// </summary>
    public static string SanitizeFileName(string name, int maxLength = 96)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        string cleaned = new(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        // Trailing dots and spaces are removed because Windows drops them from names. For example,
        // "a?b." becomes "a_b".
        cleaned = cleaned.Trim().TrimEnd('.');
        if (cleaned.Length == 0)
        {
            // A name that ends up empty becomes "_", so the result is never an empty component.
            cleaned = "_";
        }
        // The cap counts UTF-16 chars. For example, 100 chars become the first 96.
        return cleaned.Length <= maxLength ? cleaned : cleaned[..maxLength];
    }

    /// <summary>
    /// Byte size of a directory, plus whether any directory inside it is a
    /// folder link (NTFS junction or symbolic link). Directory links are
    /// neither followed nor counted: a link to another disk would otherwise
    /// multiply the estimate, and a link into a protected directory would make
    /// the walk throw. Cancellable: the walk checks <paramref name="ct"/> at
    /// every directory and every entry.
    /// </summary>
    public static long DirectorySize(string dir, CancellationToken ct, out bool containsDirectoryLink)
    {
        long bytes = 0;
        containsDirectoryLink = false;
        // An explicit stack keeps a very deep tree from exhausting the call stack.
        Stack<string> pending = new();
        pending.Push(dir);
        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            string current = pending.Pop();
            IEnumerable<FileSystemInfo> entries;
            try
            {
                // If a directory cannot be listed, it is skipped without error. The total is then
                // a lower bound rather than an exact size.
                entries = new DirectoryInfo(current).EnumerateFileSystemInfos("*", ShallowAll);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }
            foreach (FileSystemInfo entry in entries)
            {
                ct.ThrowIfCancellationRequested();
                if ((entry.Attributes & FileAttributes.Directory) != 0)
                {
                    // The link check applies only to directories. A file link still contributes
                    // whatever Length reports for it.
                    if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        containsDirectoryLink = true;
                    }
                    else
                    {
                        pending.Push(entry.FullName);
                    }
                }
                else if (entry is FileInfo file)
                {
                    try
                    {
                        // A file that vanishes or is locked between listing and reading its length
                        // adds nothing, and the walk carries on.
                        bytes += file.Length;
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                    }
                }
            }
        }
        return bytes;
    }

    /// <summary>
    /// Clears the read-only attribute so that an entry can be moved or deleted.
    /// Flipping attributes is not security relaxation: the caller's effective
    /// permissions are enforced by NTFS ACLs, not by the read-only flag. Other
    /// attributes (hidden, system) are preserved verbatim.
    /// </summary>
    public static void ClearReadOnly(string path, FileAttributes attributes)
    {
        if ((attributes & FileAttributes.ReadOnly) != 0)
        {
            // The attributes come from the caller's snapshot, so they must be current. A stale
            // snapshot would write stale hidden or system flags back onto the entry.
            File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
        }
    }

    /// <summary>
    /// Moves a file or directory tree: a rename when the target lives on the same
    /// volume, otherwise a copy followed by a removal. When the cross-device copy
    /// cannot complete, everything it wrote is deleted before the failure is
    /// reported.
    /// </summary>
    public static async Task MoveAsync(string source, string destination, bool isDirectory, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (SameVolume(source, destination))
        {
            try
            {
                if (isDirectory)
                {
                    // Rename failures other than a cross-device refusal propagate unchanged, and
                    // the source stays in place.
                    Directory.Move(source, destination);
                }
                else
                {
                    File.Move(source, destination);
                }
                // The catch below covers a rename that fails as crossing devices even though both
                // drive roots matched.
                return;
            }
            catch (IOException ex) when (ex.HResult == ErrorNotSameDevice)
            {
                // A rename that the system refuses as crossing devices falls
                // through to the copy path below.
            }
        }

        await MoveByCopyAsync(source, destination, isDirectory, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The copy half of a move: everything is copied and verified before the
    /// original is touched, and a failed copy leaves the original in place.
    /// Copying a link would change what it points at, so links are refused
    /// rather than reshaped.
    /// </summary>
    internal static async Task MoveByCopyAsync(string source, string destination, bool isDirectory, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (isDirectory)
        {
            // Refuse a top-level link outright, then a tree that holds one:
            // copying a junction would reshape it into a plain folder.
            if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException(source + " is a folder link (junction or symbolic link) and cannot be moved to another drive.");
            }
            // The byte count is discarded. The walk runs here only to detect links, and it does so
            // before anything is written.
            DirectorySize(source, ct, out bool containsLink);
            if (containsLink)
            {
                throw new IOException(source + " contains a folder link (junction or symbolic link) and cannot be moved to another drive.");
            }
            bool destinationExisted = Directory.Exists(destination);
            try
            {
                await CopyDirectoryAsync(source, destination, ct).ConfigureAwait(false);
            }
            catch
            {
                // A copy that dies midway must not leave a directory it created
                // holding a plausible subset of the original.
                if (!destinationExisted)
                {
                    TryDeleteTree(destination);
                }
                throw;
            }
            // The copy is complete and verified. If the removal of the original
            // then stops midway, what it already removed is put back from the
            // copy and the copy is dropped; only when that fails is the copy kept.
            try
            {
                // This removal stops at the first failure instead of skipping past it. Put-back
                // can then rely on every file still present at the source being untouched.
                DeleteTreeFailFast(source);
            }
            catch (Exception deleteEx) when (deleteEx is not OperationCanceledException)
            {
                try
                {
                    // Put-back deliberately ignores the caller's token. Cancelling midway would
                    // leave the source partly removed and the copy as the only complete set.
                    await PutBackMissingAsync(destination, source, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception putBackEx) when (putBackEx is not OperationCanceledException)
                {
                    // This is the one outcome where the source is left incomplete. The distinct
                    // exception type tells callers the data is whole only at the destination.
                    throw new PartialMoveException(
                        $"{source} was copied but could not be removed ({deleteEx.Message}), " +
                        $"and the part already removed could not be put back ({putBackEx.Message}); " +
                        $"the copy at {destination} has been kept.",
                        source, destination, deleteEx);
                }
                // Put-back succeeded, so the source is whole again. The copy is dropped, and the
                // original removal failure is rethrown.
                TryDeleteTree(destination);
                throw;
            }
        }
        else
        {
            bool destinationExisted = File.Exists(destination);
            try
            {
                await CopyFileVerifiedAsync(source, destination, ct).ConfigureAwait(false);
            }
            catch
            {
                // Remove the partial or unverified copy; its file handles are
                // already released at this point.
                if (!destinationExisted)
                {
                    TryDeleteFile(destination);
                }
                throw;
            }
            try
            {
                // The source goes only after the copy has passed both the length check and the
                // checksum check.
                DeleteFile(source);
            }
            catch
            {
                // The original could not be removed: drop the copy so that only
                // one of them remains.
                TryDeleteFile(destination);
                throw;
            }
        }
    }

    /// <summary>
    /// Removes a tree and stops at the first entry that cannot be removed: in
    /// each directory the files go first, then its sub-directories, then the
    /// directory itself. Links are removed as links, never followed.
    /// </summary>
    public static void DeleteTreeFailFast(string dir)
    {
        DirectoryInfo root = new(dir);
        ClearReadOnly(dir, root.Attributes);
        if ((root.Attributes & FileAttributes.ReparsePoint) != 0)
        {
            // A top-level link is removed as a link. Its target's contents are never enumerated or
            // deleted.
            Directory.Delete(dir); // the link itself, not what it points to
            return;
        }
        // The listing is materialised once and walked twice. Deleting files during the first pass
        // therefore cannot disturb the enumeration.
        List<FileSystemInfo> entries = root.EnumerateFileSystemInfos("*", ShallowAll).ToList();
        foreach (FileSystemInfo entry in entries)
        {
            // The files of this directory go before any child folder is entered.
            if ((entry.Attributes & FileAttributes.Directory) == 0)
            {
                ClearReadOnly(entry.FullName, entry.Attributes);
                File.Delete(entry.FullName);
            }
        }
        foreach (FileSystemInfo entry in entries)
        {
            if ((entry.Attributes & FileAttributes.Directory) == 0)
            {
                continue;
            }
            if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                ClearReadOnly(entry.FullName, entry.Attributes);
                Directory.Delete(entry.FullName); // again the link itself, never its target
            }
            else
            {
                DeleteTreeFailFast(entry.FullName);
            }
        }
        // This delete fails if anything is left in the directory, which keeps the fail-fast rule
        // intact at each level.
        Directory.Delete(dir);
    }

    /// <summary>
    /// Copies back, under <paramref name="to"/>, every file under
    /// <paramref name="from"/> that is missing there; files already present are
    /// left alone. Hidden/system attributes are put back on the copied files, and
    /// timestamps and hidden/system attributes on each directory.
    /// </summary>
    internal static async Task PutBackMissingAsync(string from, string to, CancellationToken ct)
    {
        DirectoryInfo fromInfo = new(from);
        // This also recreates any directory that was already removed, including empty ones.
        Directory.CreateDirectory(to);
        foreach (FileSystemInfo child in fromInfo.EnumerateFileSystemInfos("*", ShallowAll))
        {
            ct.ThrowIfCancellationRequested();
            string target = Path.Combine(to, child.Name);
            if ((child.Attributes & FileAttributes.Directory) != 0)
            {
                // Directories are always descended into, because some of their files may be gone
                // even when the directory itself still exists.
                await PutBackMissingAsync(child.FullName, target, ct).ConfigureAwait(false);
            }
            else if (!File.Exists(target))
            {
                await CopyFileVerifiedAsync(child.FullName, target, ct).ConfigureAwait(false);
                FileAttributes keep = child.Attributes & (FileAttributes.Hidden | FileAttributes.System);
                if (keep != 0)
                {
                    File.SetAttributes(target, File.GetAttributes(target) | keep);
                }
            }
        }
        // Directory timestamps are set after the children are written, since writing into a
        // directory changes its own times.
        CopyTimestamps(fromInfo, to);
        FileAttributes attrs = fromInfo.Attributes & (FileAttributes.Hidden | FileAttributes.System);
        if (attrs != 0)
        {
            File.SetAttributes(to, File.GetAttributes(to) | attrs);
        }
    }

    /// <summary>
    /// Streams a file to its destination, hashing as it goes, then proves the copy by
    /// reading the destination back and comparing checksums. If the copy, the
    /// destination's length, or its checksum does not check out, an exception is thrown
    /// and the caller keeps the original.
    /// All streams are disposed asynchronously.
    /// </summary>
    public static async Task CopyFileVerifiedAsync(string source, string destination, CancellationToken ct)
    {
        FileInfo info = new(source);
        long written = 0;
        byte[] expected;
        using (IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
        {
            // The source is opened with FileShare.Read, so another writer cannot change it while
            // it is being hashed and copied.
            await using FileStream src = new(
                source, FileMode.Open, FileAccess.Read, FileShare.Read,
                BufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous);
            // FileMode.CreateNew throws if the destination already exists. An existing entry is
            // therefore never overwritten.
            await using FileStream dst = new(
                destination, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                BufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous);
            byte[] buffer = ArrayPool<byte>.Shared.Rent(BufferSize);
            try
            {
                int read;
                // The rented array may be longer than BufferSize, so reads are capped at
                // BufferSize.
                while ((read = await src.ReadAsync(buffer.AsMemory(0, BufferSize), ct).ConfigureAwait(false)) > 0)
                {
                    // The hash covers exactly the bytes read from the source, which is what the
                    // read-back check compares against.
                    hash.AppendData(buffer, 0, read);
                    await dst.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    written += read;
                }
                await dst.FlushAsync(ct).ConfigureAwait(false);
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }
            // The block ends here, so both streams are flushed and closed before the length check
            // and the read-back.
            expected = hash.GetHashAndReset();
        }

        FileInfo copied = new(destination);
        // A mismatch here means the file on disk is not as long as the bytes that were written to
        // it.
        if (copied.Length != written)
        {
            throw new IOException($"The copy of {source} is incomplete ({copied.Length} of {written} bytes).");
        }

        await using (FileStream readBack = new(
            destination, FileMode.Open, FileAccess.Read, FileShare.Read,
            BufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous))
        {
            // The hash is computed from a fresh read of the destination file, not from the bytes
            // still held in memory.
            byte[] actual = await SHA256.HashDataAsync(readBack, ct).ConfigureAwait(false);
            if (!actual.AsSpan().SequenceEqual(expected))
            {
                throw new IOException($"The copy of {source} did not verify (checksum mismatch).");
            }
        }

        // Timestamps go on last. Any write to the file after this point would move its last-write
        // time.
        CopyTimestamps(info, destination);
    }

    private static async Task CopyDirectoryAsync(string source, string destination, CancellationToken ct)
    {
        // When the destination directory already exists, this call leaves it in place. Any clash
        // on a file inside it then fails through CreateNew.
        Directory.CreateDirectory(destination);
        DirectoryInfo srcInfo = new(source);
        foreach (FileSystemInfo child in srcInfo.EnumerateFileSystemInfos("*", ShallowAll))
        {
            ct.ThrowIfCancellationRequested();
            string target = Path.Combine(destination, child.Name);
            if ((child.Attributes & FileAttributes.Directory) != 0)
            {
                await CopyDirectoryAsync(child.FullName, target, ct).ConfigureAwait(false);
            }
            else
            {
                await CopyFileVerifiedAsync(child.FullName, target, ct).ConfigureAwait(false);
                // CopyFileVerifiedAsync carries the timestamps across; the hidden/system
                // attributes are put back here.
                FileAttributes keep = child.Attributes & (FileAttributes.Hidden | FileAttributes.System);
                if (keep != 0)
                {
                    File.SetAttributes(target, File.GetAttributes(target) | keep);
                }
            }
        }
        // Applied last and only once the whole tree below is in place: writing a
        // file into a directory updates that directory's own timestamps, so doing
        // this any earlier would overwrite what the caller was trying to preserve.
        CopyTimestamps(srcInfo, destination);
        FileAttributes attrs = srcInfo.Attributes & (FileAttributes.Hidden | FileAttributes.System);
        if (attrs != 0)
        {
            File.SetAttributes(destination, File.GetAttributes(destination) | attrs);
        }
    }

    /// <summary>Carries the original entry's timestamps onto its copy or move.</summary>
    public static void CopyTimestamps(FileSystemInfo from, string to)
    {
        // Best-effort: some volumes refuse or ignore individual timestamp values,
        // and losing one timestamp must not abort a move.
        try
        {
            // Times are read as UTC, so the copy keeps the same instants regardless of time zone.
            SetTimestamps(to, from.CreationTimeUtc, from.LastWriteTimeUtc, from.LastAccessTimeUtc);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentOutOfRangeException)
        {
        }
    }

    /// <summary>Sets the UTC timestamps on a move/copy destination, skipping unset values.</summary>
    public static void SetTimestamps(string path, DateTime createdUtc, DateTime modifiedUtc, DateTime accessedUtc)
    {
        // Values at or near DateTime.MinValue mark a timestamp that was not
        // recorded and are skipped.
        if (createdUtc > DateTime.MinValue.AddYears(1))
        {
            File.SetCreationTimeUtc(path, createdUtc);
        }
        if (accessedUtc > DateTime.MinValue.AddYears(1))
        {
            File.SetLastAccessTimeUtc(path, accessedUtc);
        }
        if (modifiedUtc > DateTime.MinValue.AddYears(1))
        {
            File.SetLastWriteTimeUtc(path, modifiedUtc);
        }
    }

    /// <summary>
    /// Recursively removes a tree, first clearing read-only attributes on every
    /// entry. Links inside the tree are not traversed.
    /// </summary>
    public static void DeleteTree(string dir)
    {
        DirectoryInfo root = new(dir);
        ClearReadOnly(dir, root.Attributes);
        if ((root.Attributes & FileAttributes.ReparsePoint) != 0)
        {
            // A junction or symbolic link: only the link itself is removed,
            // never the target's contents.
            Directory.Delete(dir);
            return;
        }
        Stack<string> pending = new();
        pending.Push(dir);
        while (pending.Count > 0)
        {
            string current = pending.Pop();
            DirectoryInfo info = new(current);
            ClearReadOnly(current, info.Attributes);
            foreach (FileSystemInfo entry in info.EnumerateFileSystemInfos("*", ShallowAll))
            {
                if ((entry.Attributes & FileAttributes.Directory) != 0)
                {
                    if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        // Link: clear its read-only flag and never traverse it.
                        ClearReadOnly(entry.FullName, entry.Attributes);
                    }
                    else
                    {
                        pending.Push(entry.FullName);
                    }
                }
                else
                {
                    ClearReadOnly(entry.FullName, entry.Attributes);
                }
            }
        }
        // Read-only flags were cleared across the whole tree first, because the recursive delete
        // fails on a read-only entry.
        Directory.Delete(dir, recursive: true);
    }

    /// <summary>Deletes one file after clearing its read-only attribute.</summary>
    public static void DeleteFile(string path)
    {
        FileAttributes attrs = File.GetAttributes(path);
        ClearReadOnly(path, attrs);
        File.Delete(path);
    }

    /// <summary>
    /// Best-effort removal of a file, used to undo a move that already failed.
    /// </summary>
    public static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                DeleteFile(path);
            }
        }
        catch
        {
            // The caller is already reporting the real failure.
        }
    }

    /// <summary>
    /// Best-effort removal used while unwinding an already failed move: nothing may
    /// be left behind as a confident-looking duplicate of the original.
    /// </summary>
    public static void TryDeleteTree(string dir)
    {
        try
        {
            if (Directory.Exists(dir))
            {
                DeleteTree(dir);
            }
        }
        catch
        {
            // Failure to remove the leftover copy must not mask the real error.
        }
    }

    /// <summary>
    /// Removes a directory only when it is already empty. Returns <see langword="false"/>
    /// rather than throwing when non-empty or unremovable; a missing directory counts
    /// as removed.
    /// </summary>
    public static bool TryDeleteIfEmpty(string dir)
    {
        try
        {
            if (!Directory.Exists(dir))
            {
                return true;
            }
            // The check and the delete are not atomic. If an entry appears in between, the
            // non-recursive delete throws, and the method returns false.
            if (Directory.EnumerateFileSystemEntries(dir).Any())
            {
                return false;
            }
            Directory.Delete(dir);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Picks a name that does not collide with an existing file or directory.
    /// Restoring must never overwrite something that has appeared at the original
    /// path since the cleanup, so a conflict gets a " (restored)" suffix instead.
    /// </summary>
    public static string ResolveConflict(string path, bool isDirectory)
    {
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            return path;
        }
        string dir = Path.GetDirectoryName(path) ?? "";
        string name = Path.GetFileName(path);
        // A directory keeps its full name as the stem. For example, "v1.2" becomes "v1.2
        // (restored)", not "v1 (restored).2".
        string stem = isDirectory ? name : Path.GetFileNameWithoutExtension(name);
        string ext = isDirectory ? "" : Path.GetExtension(name);
        // For "a.txt", the candidates run "a (restored).txt", "a (restored 2).txt" and so on, up
        // to "(restored 9999)".
        for (int i = 1; i < 10000; i++)
        {
            string candidate = Path.Combine(dir, i == 1 ? $"{stem} (restored){ext}" : $"{stem} (restored {i}){ext}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate))
            {
                return candidate;
            }
        }
        throw new IOException($"No free name could be found to restore {path}.");
    }

    /// <summary>Bytes free on the volume holding <paramref name="path"/>, or -1 when unknown.</summary>
    public static long FreeSpace(string path)
    {
        try
        {
            string? root = Path.GetPathRoot(Path.GetFullPath(path));
            if (string.IsNullOrEmpty(root))
            {
                return -1;
            }
            // This measures the space available to the current user, which can be less than the
            // drive's total free space when quotas apply.
            return new DriveInfo(root).AvailableFreeSpace;
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// AttributesToSkip None overrides the default of skipping Hidden and System entries. Without
    /// it, those entries would be missed by the size count, the copy and the delete.
    /// </summary>
    private static readonly EnumerationOptions ShallowAll = new()
    {
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.None,
        RecurseSubdirectories = false,
        ReturnSpecialDirectories = false,
    };
}

/// <summary>
/// A directory move whose copy completed, whose removal of the source stopped
/// midway, and whose already removed part could not be put back. The complete
/// data then exists only at the destination, which is kept. It is surfaced as its
/// own exception type rather than a bare <see cref="IOException"/> so that callers
/// can tell "destroyed nothing, intact at the source" (a plain failure) from this.
/// </summary>
public sealed class PartialMoveException : IOException
{
    /// <summary>The source that was copied but could not be removed afterwards.</summary>
    public string SourcePath { get; }

    /// <summary>The destination holding the kept copy.</summary>
    public string DestinationPath { get; }

    /// <summary>
    /// True while part of the source is still in place, so the item can be rescued from there
    /// as well as from the kept copy.
    /// </summary>
    public bool Recoverable => Directory.Exists(SourcePath) || File.Exists(SourcePath);

    /// <summary>
    /// The inner exception is the failure to remove the source. The put-back failure appears only
    /// in the message.
    /// </summary>
    public PartialMoveException(string message, string sourcePath, string destinationPath, Exception inner)
        : base(message, inner)
    {
        SourcePath = sourcePath;
        DestinationPath = destinationPath;
    }
}
