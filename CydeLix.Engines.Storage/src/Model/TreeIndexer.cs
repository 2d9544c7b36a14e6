namespace CydeLix.Engines.Storage.Model;

/// <summary>
/// Materializes full path strings for all directories (<see cref="ScanTree.DirPaths"/> +
/// <see cref="ScanTree.DirIndex"/>) from the parent links and the encoded directory names.
/// </summary>
static class TreeIndexer
{
    public static void Index(ScanTree tree, CancellationToken ct, Action<int>? progress = null)
    {
        var dirCount = tree.DirCount;
        var paths = new string[dirCount];
        // Path lookups ignore case, so two paths that differ only in case map to the first
        // directory added.
        var index = new Dictionary<string, int>(dirCount, StringComparer.OrdinalIgnoreCase);
        Span<char> nameBuf = stackalloc char[1024];

        // This relies on every parent having a lower index than its children, so paths[parent] is
        // already filled.
        for (var dir = 0; dir < dirCount; dir++)
        {
            var parent = tree.DirParent[dir];
            string path;
            if (parent < 0)
            {
                path = tree.RootPathOf(dir);
            }
            else
            {
                var len = tree.Names.Decode(tree.DirName[dir], tree.DirNameLen[dir], nameBuf);
                path = PathUtil.Join(paths[parent], nameBuf[..len]);
            }

            paths[dir] = path;
            index.TryAdd(path, dir); // first wins for a pathological same-name root

            // The mask 0x1FFF means cancellation and progress are checked every 8192 directories,
            // starting with directory 0.
            if ((dir & 0x1FFF) == 0)
            {
                ct.ThrowIfCancellationRequested();
                progress?.Invoke(dir);
            }
        }

        tree.DirPaths = paths;
        tree.DirIndex = index;
        tree.IsIndexed = true;
        progress?.Invoke(dirCount);
    }
}
