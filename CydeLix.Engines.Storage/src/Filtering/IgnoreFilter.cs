using CydeLix.Core.Ignore;
using CydeLix.Engines.Storage.Model;

namespace CydeLix.Engines.Storage.Filtering;

/// <summary>
/// Translates the user's Ignore list into per-entry skip flags for the scan engine.
/// </summary>
internal sealed class IgnoreFilter
{
    private readonly IIgnoreList _list;

    /// <summary>
    /// Callers obtain instances only through Create, so every filter holds a non-null list with at
    /// least one applicable skip rule.
    /// </summary>
    private IgnoreFilter(IIgnoreList list) => _list = list;

    /// <summary>True if the list actually contains rules the engine cares about.</summary>
    public static bool HasSkipRules(IIgnoreList? list)
    {
        if (list == null) return false;
        foreach (var e in list.Entries)
            if (e.Mode == IgnoreMode.Ignore && (e.Kind is not (IgnoreKind.Extension or IgnoreKind.Category)))
                return true;
        return false;
    }

    /// <summary>Create a filter only if there is at least one applicable rule.</summary>
    public static IgnoreFilter? Create(IIgnoreList? list)
    {
        // A null result tells the engine to skip ignore checks entirely; the null-forgiving
        // operator holds because HasSkipRules returns false for null.
        return HasSkipRules(list) ? new IgnoreFilter(list!) : null;
    }

    public bool IsDirHidden(ScanTree tree, int dir)
    {
        string path = tree.DirPaths[dir];
        return _list.ShouldSkipPath(path, isDirectory: true);
    }

    public bool IsFileHidden(ScanTree tree, int file)
    {
        string path = tree.FilePath(file);
        return _list.ShouldSkipPath(path, isDirectory: false);
    }
}
