using CydeLix.Core.Files;
using CydeLix.Engines.Storage.Model;

namespace CydeLix.Engines.Storage.Enumeration;

/// <summary>
/// Maps extensions to categories without allocating a string per file.
/// <para>
/// Each distinct extension is stored once; repeat lookups return the existing
/// string reference plus its precomputed category.
/// </para>
/// </summary>
internal sealed class ExtensionCache
{
    private readonly Dictionary<int, Node> _byHash = new();

    /// <summary>
    /// Returns the pooled extension (without the dot, the form the categoriser takes; empty when
    /// there is none) together with its category other than Other, if any.
    /// </summary>
    public string Lookup(ReadOnlySpan<char> name, out FileCategory? mapped)
    {
        int dot = PathUtil.ExtensionStart(name);
        if (dot < 0)
        {
            mapped = null;
            return "";
        }

        var ext = name[(dot + 1)..];
        // The hash is case-insensitive, so "JPG" and "jpg" share a bucket; different extensions
        // with the same hash are chained through Next.
        int hash = string.GetHashCode(ext, StringComparison.OrdinalIgnoreCase);
        if (_byHash.TryGetValue(hash, out var node))
        {
            // Extensions are compared in full because a shared hash does not prove they are equal.
            for (var n = node; n != null; n = n.Next)
                if (ext.Equals(n.Ext, StringComparison.OrdinalIgnoreCase))
                {
                    mapped = n.Mapped;
                    return n.Ext;
                }
        }

        // Pooled strings are stored lowercased, so callers always receive one canonical form per
        // extension whatever its casing on disk.
        string lower = ext.ToString().ToLowerInvariant();
        var cat = FileCategorizer.Categorize(lower);
        // The new node goes to the head of the chain and links to any existing one, so colliding
        // extensions stay in the bucket.
        var fresh = new Node { Ext = lower, Mapped = cat == FileCategory.Other ? null : cat, Next = node };
        _byHash[hash] = fresh;
        mapped = fresh.Mapped;
        return lower;
    }

    /// <summary>
    /// Returns the category for a file name, falling back to <paramref name="directoryFallback"/>
    /// when the extension has no mapping, so extensionless files inherit their folder's category.
    /// </summary>
    public FileCategory Categorize(ReadOnlySpan<char> name, FileCategory directoryFallback)
    {
        Lookup(name, out var mapped);
        return mapped ?? directoryFallback;
    }

    private sealed class Node
    {
        public required string Ext;
        public required FileCategory? Mapped;
        public Node? Next;
    }
}
