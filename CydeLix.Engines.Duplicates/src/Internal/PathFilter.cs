using System.IO.Enumeration;
using CydeLix.Core;
using CydeLix.Core.Files;
using CydeLix.Engines.Duplicates.Scanning;

namespace CydeLix.Engines.Duplicates.Internal;

/// <summary>
/// The scan's accept/skip rules: the request's extension list and excludes, plus the folders a
/// duplicate scan never walks. The ignore list is not applied here: IgnoreView applies it when
/// results are read, so a rule changed after the scan still changes what is shown.
/// </summary>
internal sealed class PathFilter
{
    /// <summary>System-owned folders found at the root of every volume.</summary>
    private static readonly string[] SystemFolderNames = ["$Recycle.Bin", "System Volume Information"];

    /// <summary>Folder names whose files are scratch copies: they lose the keep tie-break.</summary>
    private static readonly string[] TransientFolderNames = ["Temp", "Tmp", "Downloads"];

    private readonly HashSet<string> _extensions;
    private readonly string[] _excludedPaths;
    private readonly string[] _excludedNames;
    private readonly AppPaths _paths;
    private readonly string _windows;

    public PathFilter(ResolvedScanOptions options, AppPaths paths)
    {
        _extensions = new HashSet<string>(options.Extensions, StringComparer.OrdinalIgnoreCase);
        // A rooted exclude names a folder or file and everything under it; any other exclude is a
        // name pattern ("node_modules", "*.tmp") matched against each entry's own name.
        _excludedPaths = options.Excludes.Where(Path.IsPathRooted).Select(p => p.TrimEnd('\\', '/')).ToArray();
        _excludedNames = options.Excludes.Where(e => !Path.IsPathRooted(e)).ToArray();
        _paths = paths;
        _windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
    }

    public bool HasExtensionFilter => _extensions.Count > 0;

    /// <param name="ext">A normalized extension (no dot, lower case).</param>
    public bool ExtensionAllowed(string ext) => _extensions.Contains(ext);

    public bool IsExcluded(string path, bool isDirectory)
    {
        foreach (var prefix in _excludedPaths)
            if (IsUnder(path, prefix)) return true;
        if (_excludedNames.Length == 0) return false;
        var name = Path.GetFileName(path.TrimEnd('\\', '/'));
        foreach (var pattern in _excludedNames)
            if (FileSystemName.MatchesSimpleExpression(pattern, name, ignoreCase: true)) return true;
        return false;
    }

    /// <summary>
    /// Folders never walked: the Windows install, the system folders on each volume, and this
    /// app's own data folder, whose quarantine vault holds the copies earlier resolves removed.
    /// </summary>
    public bool IsProtectedDirectory(string path)
    {
        var name = Path.GetFileName(path.TrimEnd('\\', '/'));
        foreach (var system in SystemFolderNames)
            if (string.Equals(name, system, StringComparison.OrdinalIgnoreCase)) return true;
        return (_windows.Length > 0 && IsUnder(path, _windows.TrimEnd('\\', '/'))) || _paths.IsOwnPath(path);
    }

    /// <summary>"*.JPG", ".jpg" and "jpg" all become "jpg", the form the walker compares.</summary>
    public static string NormalizeExt(string ext) =>
        FileCategorizer.NormalizeExtension(ext.Trim().TrimStart('*'));

    /// <summary>True when a folder on the path is a temp or downloads folder.</summary>
    public static bool IsTransientLocation(string path)
    {
        var segments = path.Split('\\', '/');
        // The last segment is the file's own name, not a folder.
        for (var i = 0; i < segments.Length - 1; i++)
            foreach (var name in TransientFolderNames)
                if (string.Equals(segments[i], name, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>The prefix itself or anything below it; "C:\Temp" does not cover "C:\Temporary".</summary>
    private static bool IsUnder(string path, string prefix) =>
        path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
        && (path.Length == prefix.Length || path[prefix.Length] is '\\' or '/');
}
