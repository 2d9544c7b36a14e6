namespace CydeLix.Engines.Duplicates.Hashing;

/// <summary>Joins images whose perceptual hashes lie within a Hamming distance of each other.</summary>
internal static class NearDuplicateGrouper
{
    /// <summary>
    /// Groups of indexes into <paramref name="hashes"/>, each of at least two images, where every
    /// image is within <paramref name="threshold"/> bits of some other member (a chain of close
    /// pairs joins one group). Pairs that <paramref name="sameExactGroup"/> reports as copies of
    /// one exact group are not joined: they are already listed there.
    /// </summary>
    public static IEnumerable<IReadOnlyList<int>> Group(ulong[] hashes, int threshold, Func<int, int, bool> sameExactGroup)
    {
        var parent = new int[hashes.Length];
        for (var i = 0; i < parent.Length; i++) parent[i] = i;

        int Root(int i)
        {
            while (parent[i] != i) i = parent[i] = parent[parent[i]];
            return i;
        }

        for (var i = 0; i < hashes.Length; i++)
            for (var j = i + 1; j < hashes.Length; j++)
                if (DHash.Distance(hashes[i], hashes[j]) <= threshold && !sameExactGroup(i, j))
                    parent[Root(j)] = Root(i);

        return Enumerable.Range(0, hashes.Length)
            .GroupBy(Root)
            .Where(g => g.Count() >= 2)
            .Select(g => (IReadOnlyList<int>)g.ToArray())
            .ToList();
    }
}
