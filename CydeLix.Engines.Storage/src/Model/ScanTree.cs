using System.Collections;
using CydeLix.Core.Files;

namespace CydeLix.Engines.Storage.Model;

/// <summary>
/// Share-nothing, column-based (SoA) representation of an entire scan.
///
/// <para><b>Section indexing.</b> All files of a directory occupy the contiguous range
/// <c>[DirFileStart[d], DirFileStart[d]+DirFileCountDirect[d])</c> and all child directories
/// <c>[DirChildStart[d], DirChildStart[d]+DirChildCount[d])</c>. This lets the tree be pruned in place for
/// deletion.</para>
///
/// <para><b>Aggregation.</b> Each directory's <see cref="DirSize"/>, <see cref="DirTotalFiles"/> and
/// <see cref="DirTotalDirs"/> cover its own files and all descendant directories. Pruning keeps them up to date.</para>
/// </summary>
internal sealed class ScanTree
{
    public const byte NoCategory = 255;
    public const int CategoryCount = 15;

    private readonly object _gate = new();

    public readonly NamePool Names = new();

    // ── File columns ─────────────────────────────────────────────────────────
    public readonly Column<int> FileName = new();
    public readonly Column<ushort> FileNameLen = new();
    public readonly Column<long> FileSize = new();
    public readonly Column<long> FileMtime = new();
    public readonly Column<long> FileAtime = new();
    public readonly Column<int> FileParent = new();
    public readonly Column<byte> FileCategory = new();
    public readonly Column<EntryFlags> FileFlags = new();

    // ── Directory columns ────────────────────────────────────────────────────
    public readonly Column<int> DirName = new();
    public readonly Column<ushort> DirNameLen = new();
    public readonly Column<int> DirParent = new();          // -1 for a root
    public readonly Column<int> DirFileStart = new();
    public readonly Column<int> DirFileCountDirect = new();
    public readonly Column<int> DirChildStart = new();
    public readonly Column<int> DirChildCount = new();
    public readonly Column<long> DirOwnMtime = new();
    public readonly Column<EntryFlags> DirFlags = new();
    public readonly Column<long> DirSize = new();           // own + all descendants
    public readonly Column<int> DirTotalFiles = new();
    public readonly Column<int> DirTotalDirs = new();
    public readonly Column<long> DirMaxMtime = new();
    public readonly Column<byte> DirCategory = new();

    /// <summary>Directory indices (into the dir columns) of each root.</summary>
    public readonly List<int> Roots = new();

    /// <summary>Kept equal to <see cref="Roots"/> (same order). See <see cref="RootPathOf"/>.</summary>
    public readonly List<string> RootPaths = new();

    /// <summary>Reconstructed full path of every directory.</summary>
    public string[] DirPaths = Array.Empty<string>();

    /// <summary>Full dir path → index, for resolving arbitrary files to their owning directory.</summary>
    public Dictionary<string, int> DirIndex = new(StringComparer.OrdinalIgnoreCase);

    // ── Removal tracking (tombstones; sections are never compacted) ─────────
    private BitArray? _removedFiles;

    private BitArray? _removedDirs;

    /// <summary>True once the directory aggregates are valid for the current contents. Pruning maintains the invariant.</summary>
    public bool IsAggregated { get; internal set; }

    /// <summary>True once <see cref="DirPaths"/> / <see cref="DirIndex"/> are valid.</summary>
    public bool IsIndexed { get; internal set; }

    public int FileCount => FileSize.Count;
    public int DirCount => DirParent.Count;
    public int RemovedFileCount { get; private set; }
    public int RemovedDirCount { get; private set; }

    public bool IsFileRemoved(int file) => _removedFiles is { } r && r[file];
    public bool IsDirRemoved(int dir) => _removedDirs is { } r && r[dir];

    /// <summary>
    /// Removes a single file (<paramref name="path"/> is its full path) or a whole directory (and everything under it)
    /// from the tree in place. Aggregates are adjusted incrementally, so the next read sees the new numbers without a
    /// full rescan. No-op unless the tree is aggregated and indexed and the path is known.
    /// </summary>
    public bool Prune(string path)
    {
        // Incremental subtraction is only meaningful once aggregates exist, and lookup needs
        // DirIndex.
        if (!IsAggregated || !IsIndexed) return false;
        var normalized = PathUtil.TryNormalize(path);
        if (normalized is null) return false;

        lock (_gate)
        {
            // A path naming a directory takes precedence over a file lookup.
            if (DirIndex.TryGetValue(normalized, out var dir)) return PruneDir(dir);

            var parent = Path.GetDirectoryName(normalized);
            // A file can be matched only if its owning directory is indexed and still present;
            // paths under a pruned directory return false.
            if (parent is null || !DirIndex.TryGetValue(PathUtil.TrimTrailing(parent), out var owner) || IsDirRemoved(owner))
                return false;

            // Single file directly inside an indexed directory.
            var name = Path.GetFileName(normalized);
            var start = DirFileStart[owner];
            var end = start + DirFileCountDirect[owner];
            // Names longer than 1024 chars would not fit this stack buffer.
            Span<char> buf = stackalloc char[1024];
            for (var i = start; i < end; i++)
            {
                var len = Names.Decode(FileName[i], FileNameLen[i], buf);
                // Case-insensitive to match the OrdinalIgnoreCase comparer of DirIndex; the first
                // match wins.
                if (!MemoryExtensions.Equals(buf[..len], name, StringComparison.OrdinalIgnoreCase)) continue;
                return PruneFile(i);
            }
            return false;
        }
    }

    private bool PruneFile(int file)
    {
        if (IsFileRemoved(file)) return false;
        (_removedFiles ??= new BitArray(FileCount))[file] = true;
        RemovedFileCount++;
        Subtract(FileParent[file], FileSize[file], 1, 0);
        return true;
    }

    private bool PruneDir(int dir)
    {
        if (IsDirRemoved(dir)) return false;
        // Bitmaps are sized to the counts at first removal; entries appended afterwards would lie
        // outside them.
        _removedFiles ??= new BitArray(FileCount);
        _removedDirs ??= new BitArray(DirCount);

        // Totals are read before the walk and the zeroing below, because Subtract needs the
        // subtree's full contribution.
        var subtreeSize = DirSize[dir];
        var subtreeFiles = DirTotalFiles[dir];
        // Counts the pruned directory too, since its ancestors' DirTotalDirs include it; a folder
        // with 3 descendants removes 4.
        var subtreeDirs = DirTotalDirs[dir] + 1;          // + itself

        var stack = new Stack<int>();
        stack.Push(dir);
        while (stack.Count > 0)
        {
            var d = stack.Pop();
            // Children may already be tombstoned by an earlier prune; skipping them keeps
            // RemovedDirCount from counting twice.
            if (_removedDirs[d]) continue;
            _removedDirs[d] = true;
            RemovedDirCount++;

            var fileStart = DirFileStart[d];
            for (var i = 0; i < DirFileCountDirect[d]; i++)
            {
                var f = fileStart + i;
                // Files pruned one by one earlier stay counted once in RemovedFileCount.
                if (!_removedFiles[f]) { _removedFiles[f] = true; RemovedFileCount++; }
            }
            var childStart = DirChildStart[d];
            for (var i = 0; i < DirChildCount[d]; i++) stack.Push(childStart + i);
        }

        // The whole subtree's contribution is gone.
        DirSize[dir] = 0;
        // Descendant aggregates are left as they were; only the removed root is zeroed, and
        // tombstones hide the rest.
        DirTotalFiles[dir] = 0;
        DirTotalDirs[dir] = 0;

        Subtract(DirParent[dir], subtreeSize, subtreeFiles, subtreeDirs);
        return true;
    }

    private void Subtract(int dir, long bytes, int files, int dirs)
    {
        // Walks from the given directory up to its root; a parent of -1 ends the loop, so
        // root-level pruning touches nothing above.
        for (var d = dir; d >= 0; d = DirParent[d])
        {
            // Clamped at zero so that aggregates which drifted low never go negative; a file of 10
            // bytes under a total of 4 leaves 0.
            DirSize[d] = Math.Max(0, DirSize[d] - bytes);
            DirTotalFiles[d] = Math.Max(0, DirTotalFiles[d] - files);
            DirTotalDirs[d] = Math.Max(0, DirTotalDirs[d] - dirs);
        }
    }

    /// <summary>Adds a new root directory (parent = -1) for <paramref name="path"/> and returns its index.</summary>
    public int AddRoot(string path, long ownMtimeTicks, EntryFlags flags)
    {
        lock (_gate)
        {
            var idx = AddDirCore(path.AsSpan(), parent: -1, ownMtimeTicks, flags);
            Roots.Add(idx);
            RootPaths.Add(path);
            return idx;
        }
    }

    /// <summary>
    /// Appends a directory section from one enumerated listing for directory <paramref name="dir"/>.
    /// Files go into the file columns; subdirectories are created as new directory entries (appended at the end so
    /// the child range for <paramref name="dir"/> is contiguous).
    /// </summary>
    /// <returns>The child-directory range (start, count) for the caller's traversal.</returns>
    public (int start, int count) AppendListing(int dir, ListingBatch batch)
    {
        lock (_gate)
        {
            // Files of this listing take the range starting at the current end of the file
            // columns, keeping the section contiguous.
            var fileBase = FileSize.Count;
            var fileCount = batch.Files.Count;
            for (var i = 0; i < fileCount; i++)
            {
                var e = batch.Files[i];
                var start = Names.Add(batch.NameOf(e), out var len);
                FileName.Add(start);
                FileNameLen.Add(len);
                FileSize.Add(e.Size);
                FileMtime.Add(e.MtimeTicks);
                FileAtime.Add(e.AtimeTicks);
                FileParent.Add(dir);
                FileCategory.Add(e.Category);
                FileFlags.Add(e.Flags);
            }

            // Subdirectories are appended one after another inside this lock, so their indices
            // form one contiguous child range.
            var childStart = DirParent.Count;
            var subdirs = batch.Dirs;
            for (var i = 0; i < subdirs.Count; i++)
            {
                var e = subdirs[i];
                AddDirCore(batch.NameOf(e), parent: dir, e.MtimeTicks, e.Flags);
            }

            // Section bounds are written last; a directory listed twice would point at the newer
            // range only.
            DirFileStart[dir] = fileBase;
            DirFileCountDirect[dir] = fileCount;
            DirChildStart[dir] = childStart;
            DirChildCount[dir] = subdirs.Count;
            return (childStart, subdirs.Count);
        }
    }

    /// <summary>Adds flags to a directory (e.g. <see cref="EntryFlags.AccessDenied"/> when it cannot be read).</summary>
    public void MarkDirectory(int dir, EntryFlags add)
    {
        lock (_gate) DirFlags[dir] |= add;
    }

    private int AddDirCore(ReadOnlySpan<char> name, int parent, long ownMtimeTicks, EntryFlags flags)
    {
        var nameStart = Names.Add(name, out var nameLen);
        // Index is taken before the appends, so every dir column must receive exactly one value
        // here to stay aligned.
        var idx = DirParent.Count;
        DirName.Add(nameStart);
        DirNameLen.Add(nameLen);
        DirParent.Add(parent);
        DirFileStart.Add(0);
        DirFileCountDirect.Add(0);
        DirChildStart.Add(0);
        DirChildCount.Add(0);
        DirOwnMtime.Add(ownMtimeTicks);
        DirFlags.Add(flags);
        DirSize.Add(0);
        DirTotalFiles.Add(0);
        DirTotalDirs.Add(0);
        DirMaxMtime.Add(0);
        // New directories start uncategorised with zero aggregates until aggregation fills them.
        DirCategory.Add(NoCategory);
        return idx;
    }

    // ── Path reconstruction & export ────────────────────────────────────────

    public string FileNameString(int file) => Names.GetString(FileName[file], FileNameLen[file]);
    public string DirNameString(int dir) => Names.GetString(DirName[dir], DirNameLen[dir]);

    /// <summary>Decodes a file's name into <paramref name="buffer"/> and returns its length.</summary>
    public int NameOf(int file, Span<char> buffer) => Names.Decode(FileName[file], FileNameLen[file], buffer);

    /// <summary>Renders paths inside directory <paramref name="dir"/> — requires <see cref="DirPaths"/>.</summary>
    public DirPathBuilder DirBuilder(int dir) => new(DirPaths[dir]);

    /// <summary>Full path of a file — requires <see cref="DirPaths"/> to be built.</summary>
    public string FilePath(int file) => PathUtil.Join(DirPaths[FileParent[file]], FileNameString(file));

    public string RootPathOf(int dir)
    {
        // Linear search; returns the stored root path for roots and only the bare name for any
        // other directory.
        for (var i = 0; i < Roots.Count; i++)
            if (Roots[i] == dir) return RootPaths[i];
        return DirNameString(dir);
    }

    /// <summary>Materialises an interop row.</summary>
    public FileEntry ToFileEntry(int file)
    {
        var name = FileNameString(file);
        var dot = PathUtil.ExtensionStart(name.AsSpan());
        // Extension drops the dot, as core's FileEntry does, and is lower-cased invariantly; no
        // extension gives an empty string.
        var ext = dot < 0 ? "" : name[(dot + 1)..].ToLowerInvariant();
        return new FileEntry
        {
            Path = FilePath(file),
            Name = name,
            SizeBytes = FileSize[file],
            ModifiedUtc = TicksToUtc(FileMtime[file]),
            AccessedUtc = FileAtime[file] > 0 ? TicksToUtc(FileAtime[file]) : null,
            Extension = ext,
            Category = (FileCategory)FileCategory[file],
            Attributes = AttributeNames(FileFlags[file]),
        };
    }

    public static DateTime TicksToUtc(long ticks) =>
        new(ticks <= 0 ? DateTime.MinValue.Ticks : ticks, DateTimeKind.Utc);

    public static IReadOnlyList<string>? AttributeNames(EntryFlags f)
    {
        // No flags yields null, not an empty list.
        if (f == 0) return null;
        var list = new List<string>(3);
        if ((f & EntryFlags.Hidden) != 0) list.Add("hidden");
        if ((f & EntryFlags.System) != 0) list.Add("system");
        if ((f & EntryFlags.ReadOnly) != 0) list.Add("readonly");
        if ((f & EntryFlags.Reparse) != 0) list.Add("reparse");
        if ((f & EntryFlags.Compressed) != 0) list.Add("compressed");
        if ((f & EntryFlags.Encrypted) != 0) list.Add("encrypted");
        if ((f & EntryFlags.Cloud) != 0) list.Add("cloud");
        if ((f & EntryFlags.AccessDenied) != 0) list.Add("accessDenied");
        // Flags set outside the named bits also give null.
        return list.Count == 0 ? null : list;
    }
}

/// <summary>Renders a file's full path into a caller's scratch buffer, so path search builds no string per file.</summary>
internal readonly struct DirPathBuilder(string dirPath)
{
    /// <summary>
    /// Writes the directory path joined with the name held in <c>buffer[..nameLength]</c> right
    /// after that name and returns where it ends. A path that does not fit is left out and
    /// <paramref name="nameLength"/> comes back, so only the name can match.
    /// </summary>
    public int Rendered(Span<char> buffer, int nameLength) =>
        Path.TryJoin(dirPath, buffer[..nameLength], buffer[nameLength..], out var written) ? nameLength + written : nameLength;
}
