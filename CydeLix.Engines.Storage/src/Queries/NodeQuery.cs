using CydeLix.Core.Files;
using CydeLix.Core.Rpc;
using CydeLix.Engines.Storage.Filtering;
using CydeLix.Engines.Storage.Model;

namespace CydeLix.Engines.Storage.Queries;

/// <summary>The treemap read: one folder (or file) of a finished scan, with its children inlined.</summary>
internal static class NodeQuery
{
    /// <summary>Name of the synthetic node that stands for the children past MaxChildren.</summary>
    public const string OtherName = "(other)";

    /// <summary>
    /// The node at <paramref name="path"/> with <paramref name="depth"/> levels of children (1 by
    /// default), largest first; past <paramref name="maxChildren"/> the rest is rolled into one
    /// "(other)" node. Removed entries and those the ignore list hides are left out.
    /// </summary>
    public static StorageNode GetNode(ScanTree tree, string path, int? depth, int? maxChildren, IgnoreFilter? hide)
    {
        var full = PathUtil.TryNormalize(path) ?? throw RpcException.InvalidParams("Choose a folder from the scan.");
        var levels = Math.Max(0, depth ?? 1);
        var cap = maxChildren is > 0 ? maxChildren.Value : int.MaxValue;
        if (tree.DirIndex.TryGetValue(full, out var dir) && !tree.IsDirRemoved(dir))
            return DirNode(tree, dir, levels, cap, hide);
        var file = FindFile(tree, full);
        return file >= 0 ? FileNode(tree, file) : throw RpcException.NotFound($"'{path}' in this scan");
    }

    private readonly record struct Child(bool IsDir, int Index, long Size);

    private static StorageNode DirNode(ScanTree tree, int dir, int levels, int cap, IgnoreFilter? hide)
    {
        List<StorageNode> children = [];
        long? otherBytes = null, otherCount = null;
        bool? truncated = null;
        if (levels > 0)
        {
            var kids = VisibleChildren(tree, dir, hide);
            // Largest first; ties put folders before files, then keep scan order, so the layout is stable.
            kids.Sort((a, b) => a.Size != b.Size ? b.Size.CompareTo(a.Size)
                : a.IsDir != b.IsDir ? b.IsDir.CompareTo(a.IsDir)
                : a.Index.CompareTo(b.Index));
            foreach (var kid in kids.Take(cap))
                children.Add(kid.IsDir ? DirNode(tree, kid.Index, levels - 1, cap, hide) : FileNode(tree, kid.Index));
            if (kids.Count > cap)
            {
                var rest = kids.Skip(cap).ToList();
                otherBytes = rest.Sum(k => k.Size);
                otherCount = rest.Count;
                children.Add(new StorageNode
                {
                    Path = tree.DirPaths[dir],
                    Name = OtherName,
                    Kind = NodeKind.Other,
                    SizeBytes = otherBytes.Value,
                    FileCount = rest.Sum(k => k.IsDir ? tree.DirTotalFiles[k.Index] : 1L),
                    DirCount = rest.Sum(k => k.IsDir ? tree.DirTotalDirs[k.Index] + 1L : 0L),
                });
            }
        }
        else if (HasChildren(tree, dir))
        {
            truncated = true;
        }

        return new StorageNode
        {
            Path = tree.DirPaths[dir],
            // A root's stored name is its whole path, which is also what the person picked.
            Name = tree.DirNameString(dir),
            Kind = NodeKind.Dir,
            SizeBytes = tree.DirSize[dir],
            FileCount = tree.DirTotalFiles[dir],
            DirCount = tree.DirTotalDirs[dir],
            ModifiedUtc = Utc(tree.DirMaxMtime[dir]),
            Children = children,
            OtherBytes = otherBytes,
            OtherCount = otherCount,
            DepthTruncated = truncated,
        };
    }

    private static StorageNode FileNode(ScanTree tree, int file) => new()
    {
        Path = tree.FilePath(file),
        Name = tree.FileNameString(file),
        Kind = NodeKind.File,
        SizeBytes = tree.FileSize[file],
        ModifiedUtc = Utc(tree.FileMtime[file]),
        Category = (FileCategory)tree.FileCategory[file],
    };

    private static List<Child> VisibleChildren(ScanTree tree, int dir, IgnoreFilter? hide)
    {
        var kids = new List<Child>(tree.DirChildCount[dir] + tree.DirFileCountDirect[dir]);
        for (int i = 0, d = tree.DirChildStart[dir]; i < tree.DirChildCount[dir]; i++, d++)
            if (!tree.IsDirRemoved(d) && hide?.IsDirHidden(tree, d) != true)
                kids.Add(new Child(true, d, tree.DirSize[d]));
        for (int i = 0, f = tree.DirFileStart[dir]; i < tree.DirFileCountDirect[dir]; i++, f++)
            if (!tree.IsFileRemoved(f) && hide?.IsFileHidden(tree, f) != true)
                kids.Add(new Child(false, f, tree.FileSize[f]));
        return kids;
    }

    private static bool HasChildren(ScanTree tree, int dir)
    {
        for (int i = 0, d = tree.DirChildStart[dir]; i < tree.DirChildCount[dir]; i++, d++)
            if (!tree.IsDirRemoved(d)) return true;
        for (int i = 0, f = tree.DirFileStart[dir]; i < tree.DirFileCountDirect[dir]; i++, f++)
            if (!tree.IsFileRemoved(f)) return true;
        return false;
    }

    /// <summary>Index of the file at <paramref name="full"/>, or -1; it must sit directly in an indexed folder.</summary>
    private static int FindFile(ScanTree tree, string full)
    {
        var parent = Path.GetDirectoryName(full);
        if (parent is null || !tree.DirIndex.TryGetValue(parent, out var owner) || tree.IsDirRemoved(owner)) return -1;
        var name = Path.GetFileName(full.AsSpan());
        Span<char> buffer = stackalloc char[1024];
        for (int i = 0, f = tree.DirFileStart[owner]; i < tree.DirFileCountDirect[owner]; i++, f++)
            if (!tree.IsFileRemoved(f) && buffer[..tree.NameOf(f, buffer)].Equals(name, StringComparison.OrdinalIgnoreCase))
                return f;
        return -1;
    }

    private static DateTime? Utc(long ticks) => ticks > 0 ? ScanTree.TicksToUtc(ticks) : null;
}
