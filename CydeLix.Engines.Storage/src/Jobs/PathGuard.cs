using CydeLix.Core;
using CydeLix.Core.Ignore;

namespace CydeLix.Engines.Storage.Jobs;

/// <summary>
/// The gate every path passes before the delete and archive jobs remove or move it: the app's
/// own data, drive roots, the Windows and Program Files folders, and whatever the ignore list
/// protects are refused, whichever screen or skill sent the request.
/// </summary>
internal sealed class PathGuard
{
    private readonly AppPaths _paths;
    private readonly IIgnoreList? _ignore;
    private readonly string[] _systemRoots;

    /// <param name="windowsDir">Null means this machine's Windows folder.</param>
    /// <param name="programFilesDir">Null means this machine's Program Files folder.</param>
    public PathGuard(AppPaths paths, string? windowsDir, string? programFilesDir, IIgnoreList? ignore)
    {
        _paths = paths;
        _ignore = ignore;
        _systemRoots = new[]
            {
                windowsDir ?? Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                programFilesDir ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            }
            // A folder the machine does not have resolves to "", which would match every path.
            .Where(r => !string.IsNullOrEmpty(r))
            .ToArray();
    }

    /// <summary>Why <paramref name="path"/> may not be removed or moved, as a sentence for the person; null when it may.</summary>
    public string? Refusal(string path)
    {
        var full = PathUtil.TryNormalize(path);
        if (full is null || !Path.IsPathFullyQualified(path.Trim()))
            return "Skipped: it is not a full path.";
        if (_paths.IsOwnPath(full))
            return "Skipped: it holds CydeLix's own data.";
        if (PathUtil.IsDriveRoot(full) || Path.GetDirectoryName(full) is null)
            return "Skipped: a whole drive cannot be removed.";
        if (_systemRoots.Any(root => PathUtil.IsSameOrUnder(full, root)))
            return "Skipped: it is in a protected system location.";

        if (_ignore is null) return null;
        var isDirectory = Directory.Exists(full);
        if (_ignore.IsProtectedPath(full, isDirectory))
            return "Skipped: it is on your ignore list.";
        // Removing a folder removes everything inside it, protected entries included.
        return isDirectory ? _ignore.InsideRefusal(full) : null;
    }
}
