namespace CydeLix.Engines.Storage.Model;

/// <summary>
/// Computes per-directory totals (size, subtree file count, subtree directory count,
/// max mtime, dominant category) bottom-up after a scan completes. The walk uses an
/// explicit frame stack instead of recursion, so a very deep directory tree cannot
/// overflow the thread stack.
/// </summary>
static class TreeAggregator
{
    /// <summary>
    /// Aggregates all roots reachable from <see cref="ScanTree.Roots"/>.
    /// Cooperatively cancellable: probes <paramref name="ct"/> every 4096 directories.
    /// </summary>
    public static void Aggregate(ScanTree tree, CancellationToken ct, Action<int>? progress = null)
    {
        // Frames are reused across pushes; the list only grows when the walk
        // reaches a depth it has not seen before.
        var stack = new List<Frame>(capacity: 64);
        var depth = 0;

        Frame Push(int dir)
        {
            // A new Frame is allocated only at a depth not reached before. Deeper walks then reuse
            // it, since Reset clears it.
            if (depth == stack.Count)
                stack.Add(new Frame());
            var frame = stack[depth++];
            // MaxMtime starts at the directory's own mtime, so an empty directory still reports
            // its own time.
            frame.Reset(dir, tree.DirOwnMtime[dir]);
            return frame;
        }

        var progressCounter = 0;

        foreach (var root in tree.Roots)
        {
            Push(root);

            while (depth > 0)
            {
                var current = stack[depth - 1];
                var dir = current.Dir;
                var childCount = tree.DirChildCount[dir];

                if (current.NextChild < childCount)
                {
                    // Children are stored contiguously from DirChildStart, and NextChild is
                    // advanced before pushing so the child is not visited twice.
                    var child = tree.DirChildStart[dir] + current.NextChild++;
                    Push(child);
                    continue;
                }

                // Fold direct files into this frame (children of `dir` are already
                // accumulated by the time we get here, because we descended them
                // first before popping).
                var fileStart = tree.DirFileStart[dir];
                var fileEnd = fileStart + tree.DirFileCountDirect[dir];
                // Direct files also sit in a contiguous range. Removed files are not skipped here,
                // unlike in SummaryBuilder.
                for (var f = fileStart; f < fileEnd; f++)
                {
                    var fileSize = tree.FileSize[f];
                    var cat = tree.FileCategory[f];
                    current.Size += fileSize;
                    current.Files++;
                    current.CatBytes[cat] += fileSize;
                    current.CatCount[cat]++;

                    var mtime = tree.FileMtime[f];
                    if (mtime > current.MaxMtime)
                        current.MaxMtime = mtime;
                }

                // Finalize this directory before popping so its contributions can
                // be summed into the parent frame in the same pass.
                tree.DirSize[dir] = current.Size;
                tree.DirTotalFiles[dir] = current.Files;
                tree.DirTotalDirs[dir] = current.Dirs;
                tree.DirMaxMtime[dir] = current.MaxMtime;
                tree.DirCategory[dir] = Dominant(current.CatBytes, current.CatCount);

                depth--;

                // The mask 4095 means the check runs every 4096 finished directories, which keeps
                // the cost of cancellation polling low.
                if ((++progressCounter & 4095) == 0)
                {
                    ct.ThrowIfCancellationRequested();
                    progress?.Invoke(progressCounter);
                }

                // Root finished. Nothing sits below it on this root's stack.
                if (depth == 0)
                    break;

                // Bubble into the parent frame (already on the stack).
                var parent = stack[depth - 1];
                parent.Size += current.Size;
                parent.Files += current.Files;
                // Plus one counts the child directory itself in addition to its descendants.
                parent.Dirs += current.Dirs + 1;

                if (current.MaxMtime > parent.MaxMtime)
                    parent.MaxMtime = current.MaxMtime;

                var parentBytes = parent.CatBytes;
                var childBytes = current.CatBytes;
                var parentCount = parent.CatCount;
                var childCount2 = current.CatCount;
                for (var i = 0; i < 15; i++)
                {
                    parentBytes[i] += childBytes[i];
                    parentCount[i] += childCount2[i];
                }
            }
        }

        progress?.Invoke(progressCounter);
        tree.IsAggregated = true;
    }

    /// <summary>
    /// Ties keep the lowest category index, because only a strictly greater value replaces the
    /// best.
    /// </summary>
    static byte Dominant(long[] bytes, int[] counts)
    {
        // Prefer the category with the largest byte footprint; fall back to the
        // category with the most files (covers the all-zero-byte corner) and,
        // failing that, byte.MaxValue as the no-category marker.
        int bestIdx = -1;
        long bestBytes = 0;
        for (var i = 0; i < bytes.Length; i++)
        {
            if (bytes[i] > bestBytes)
            {
                bestBytes = bytes[i];
                bestIdx = i;
            }
        }

        if (bestIdx >= 0)
            return (byte)bestIdx;

        var bestCount = 0;
        for (var i = 0; i < counts.Length; i++)
        {
            if (counts[i] > bestCount)
            {
                bestCount = counts[i];
                bestIdx = i;
            }
        }

        return bestIdx >= 0 ? (byte)bestIdx : byte.MaxValue;
    }

    sealed class Frame
    {
        public int Dir;
        public int NextChild;
        public long Size;
        public int Files;
        public int Dirs;
        public long MaxMtime;
        public readonly long[] CatBytes = new long[15];
        public readonly int[] CatCount = new int[15];

        public void Reset(int dir, long ownMtime)
        {
            Dir = dir;
            NextChild = 0;
            Size = 0;
            Files = 0;
            Dirs = 0;
            MaxMtime = ownMtime;
            Array.Clear(CatBytes);
            Array.Clear(CatCount);
        }
    }
}
