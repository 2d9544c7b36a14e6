using System;
using System.Collections.Generic;
using System.Linq;

namespace CydeLix.Core.Ignore;

/// <summary>
/// Immutable snapshot of user protections for the duration of a job.
///
/// It indexes eagerly instead of lazily. Scanners run per-file lookups in very large
/// numbers, so a single pass up front is cheaper than a small cost on every access.
/// </summary>
internal sealed partial class IgnoreSnapshot
{
    /// <summary>
    /// Shared empty instance: no path keys and no program or item maps, so every lookup returns
    /// false or null.
    /// </summary>
    public static readonly IgnoreSnapshot Empty = new(Array.Empty<IgnoreEntry>(), 0);

    private readonly SpanMap<IgnoreEntry>? _programNames;    // bare image name
    private readonly SpanMap<IgnoreEntry>? _programPaths;    // full path

    // Item entries, one bucket per namespace.
    private readonly Dictionary<string, Dictionary<string, IgnoreEntry>>? _items;

    // Normalized path keys, sorted so that prefix lookups can use binary search.
    private readonly string[] _pathKeys;

    public IgnoreSnapshot(IReadOnlyList<IgnoreEntry> entries, long version)
    {
        Entries = entries;
        Version = version;

        // Skip holds only Ignore-mode entries while Protect holds all, so a protected-but-walked
        // entry still blocks cleaning.
        Skip = new IgnoreRuleSet(entries.Where(static e => e.Mode == IgnoreMode.Ignore));
        Protect = new IgnoreRuleSet(entries);

        var names = new List<KeyValuePair<string, IgnoreEntry>>();
        var paths = new List<KeyValuePair<string, IgnoreEntry>>();
        var keys = new List<string>();

        foreach (var entry in entries)
        {
            if (entry.Kind == IgnoreKind.Path)
            {
                var norm = IgnorePaths.ToKey(IgnorePaths.Normalize(entry.Value));
                // Paths that normalize to nothing are dropped, so an empty key can never make
                // every directory look like it has a protected path.
                if (norm.Length > 0) keys.Add(norm);
            }
            else if (entry.Kind == IgnoreKind.Program)
            {
                // A bare name matches any image with that name; a path pins it. The two
                // go in separate maps and are probed the same way IsProgram below
                // does, so indexing and matching cannot disagree about which is which.
                if (entry.Value.Contains('\\'))
                    paths.Add(new(IgnorePaths.ToKey(IgnorePaths.Normalize(entry.Value)), entry));
                else
                    names.Add(new KeyValuePair<string, IgnoreEntry>(entry.Value, entry));
            }
            else if (entry.Kind == IgnoreKind.Item && entry.Namespace is { } ns)
            {
                // The item map is created only when an item entry exists; Item returns null while
                // it is still null.
                _items ??= new(StringComparer.OrdinalIgnoreCase);
                if (!_items.TryGetValue(ns.ToString(), out var bucket))
                    _items[ns.ToString()] = bucket = new(StringComparer.OrdinalIgnoreCase);
                // TryAdd keeps the first entry for a duplicate id within a namespace; later ones
                // are ignored.
                bucket.TryAdd(entry.Value.Trim(), entry);
            }
        }

        // Case-insensitive ordinal order, as the binary search in HasPathInside expects.
        keys.Sort(StringComparer.OrdinalIgnoreCase);
        _pathKeys = keys.ToArray();

        if (names.Count > 0) _programNames = new SpanMap<IgnoreEntry>(names);
        if (paths.Count > 0) _programPaths = new SpanMap<IgnoreEntry>(paths);
    }

    public IReadOnlyList<IgnoreEntry> Entries { get; }
    public long Version { get; }

    /// <summary>For directory walking: Ignore-mode exclusions only.</summary>
    public IgnoreRuleSet Skip { get; }

    /// <summary>For cleaning decisions: every entry, whatever its mode.</summary>
    public IgnoreRuleSet Protect { get; }

    /// <summary>True if any protected path lies strictly inside the given directory.</summary>
    public bool HasPathInside(ReadOnlySpan<char> dirKey)
    {
        var keys = _pathKeys;
        if (keys.Length == 0 || dirKey.IsEmpty) return false;

        // First key that is not below the directory's prefix.
        int lo = 0, hi = keys.Length;
        while (lo < hi)
        {
            // Overflow-safe midpoint: the unsigned shift stays correct even if lo + hi exceeds
            // int.MaxValue.
            int mid = (int)((uint)(lo + hi) >> 1);
            var k = keys[mid].AsSpan();
            // Compares only the first dirKey.Length chars, so every key starting with the
            // directory sorts at or after lo; keys shorter than the prefix compare by what they
            // have.
            if (k[..Math.Min(k.Length, dirKey.Length)].CompareTo(dirKey, StringComparison.OrdinalIgnoreCase) < 0)
                lo = mid + 1;
            else
                hi = mid;
        }

        // Keys sharing the prefix are contiguous after lo, so the scan stops at the first key that
        // does not share it.
        for (int i = lo; i < keys.Length; i++)
        {
            var k = keys[i];
            if (k.Length < dirKey.Length || !k.AsSpan(0, dirKey.Length).Equals(dirKey, StringComparison.OrdinalIgnoreCase))
                return false;                                    // left the prefix: one pass is enough

            // Equal here is the same path, which is not "strictly inside".
            if (k.Length > dirKey.Length && k[dirKey.Length] == '\\') return true;
        }

        return false;
    }

    /// <summary>The entry for an item under the given namespace, if any.</summary>
    public IgnoreEntry? Item(string? ns, string? id)
    {
        if (_items is null || ns is null || id is null) return null;

        if (!_items.TryGetValue(ns, out var bucket)) return null;
        // Ids are trimmed both when stored and on lookup, so surrounding spaces do not matter.
        return bucket.TryGetValue(id.Trim(), out var entry) ? entry : null;
    }

    /// <summary>
    /// True if the image is protected, with a bare name matching any location and a path
    /// matching only that location. Accepts a name or a full path.
    /// </summary>
    public bool IsProgram(string? imageNameOrPath)
    {
        // Returns false at once when no program entries exist, avoiding normalization for every
        // file.
        if ((_programNames is null && _programPaths is null) || string.IsNullOrWhiteSpace(imageNameOrPath)) return false;

        // Every lookup runs over the same key, so normalize and trim once.
        var key = IgnorePaths.Prepare(imageNameOrPath.Trim(), out _);
        int sep = key.LastIndexOf('\\');

        // A full path is tried against pinned paths first; on a miss it falls through to its bare
        // file name.
        if (sep >= 0 && _programPaths is not null && _programPaths.TryGet(key, out _))
            return true;

        // For "C:\\Tools\\app.exe" the name is "app.exe"; a trailing separator yields an empty
        // name, which never matches.
        var name = sep < 0 ? key : key[(sep + 1)..];
        return !name.IsEmpty && NameMatches(_programNames, name);
    }

    /// <summary>
    /// Stored bare names always end in ".exe"; a process name given without an extension is
    /// tried with it too.
    /// </summary>
    private static bool NameMatches(SpanMap<IgnoreEntry>? names, ReadOnlySpan<char> name)
    {
        if (names is null) return false;
        if (names.TryGet(name, out _)) return true;
        return !name.Contains('.') && names.TryGet(string.Concat(name, ".exe"), out _);
    }
}
