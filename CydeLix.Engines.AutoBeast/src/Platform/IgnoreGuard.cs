using CydeLix.Core.Ignore;

namespace CydeLix.Engines.AutoBeast.Platform;

/// <summary>The user's ignore list, asked about one path AutoBeast would measure or remove.</summary>
public static class IgnoreGuard
{
    /// <summary>
    /// Why the ignore list refuses <paramref name="path"/>, as a sentence for the user, or null
    /// when nothing on it does. Removing a folder removes everything below it, so for a folder an
    /// entry inside it refuses too.
    /// </summary>
    public static string? Refusal(IIgnoreList? ignore, string path, bool isDirectory = false)
    {
        if (ignore is null || string.IsNullOrWhiteSpace(path)) return null;
        var p = path.TrimEnd('\\');
        if (ignore.IsProtectedPath(p, isDirectory))
        {
            var label = ignore.Explain(p, isDirectory)?.Entry.Label;
            return "Skipped: it is on your ignore list." + (string.IsNullOrWhiteSpace(label) ? "" : $" ({label})");
        }
        return isDirectory ? ignore.InsideRefusal(p) : null;
    }
}
