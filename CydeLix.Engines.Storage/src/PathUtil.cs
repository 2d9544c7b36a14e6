using CydeLix.Core.Files;

namespace CydeLix.Engines.Storage;

/// <summary>
/// Path helpers shared by the scanner, the tree and the registry. They lean on the framework's
/// Path APIs, so separators and roots follow the platform the engine runs on.
/// </summary>
internal static class PathUtil
{
    private const string ExtendedPrefix = @"\\?\";

    /// <summary>Index of the extension's dot in a file name, or -1 when the name has none.</summary>
    public static int ExtensionStart(ReadOnlySpan<char> name)
    {
        var ext = Path.GetExtension(name);
        return ext.IsEmpty ? -1 : name.Length - ext.Length;
    }

    /// <summary>"C:" or "C:\" (either separator): a drive Id or its root.</summary>
    public static bool IsDriveRoot(string path) =>
        path.Length is 2 or 3 && char.IsAsciiLetter(path[0]) && path[1] == ':'
        && (path.Length == 2 || IsSeparator(path[2]));

    /// <summary>A UNC share; the local long-path form (\\?\C:\...) is not one.</summary>
    public static bool IsNetworkPath(string path) => NetworkPath.IsNetwork(path);

    /// <summary>
    /// True when <paramref name="path"/> is <paramref name="root"/> or lies below it. Case is
    /// ignored and the match must end on a separator, so "C:\Data2" is not under "C:\Data".
    /// </summary>
    public static bool IsSameOrUnder(string path, string root)
    {
        var p = TrimTrailing(path);
        var r = TrimTrailing(root);
        if (!p.StartsWith(r, StringComparison.OrdinalIgnoreCase)) return false;
        return p.Length == r.Length || IsSeparator(r[^1]) || IsSeparator(p[r.Length]);
    }

    /// <summary>Directory plus one name, with exactly one separator between them.</summary>
    public static string Join(string dir, ReadOnlySpan<char> name) => Path.Join(dir.AsSpan(), name);

    /// <summary>
    /// Full, absolute form without a trailing separator (a root keeps its own). A drive Id such as
    /// "C:" means that drive's root; GetFullPath alone would resolve it to the drive's current
    /// directory.
    /// </summary>
    public static string Normalize(string path)
    {
        var p = path.Trim();
        if (IsDriveRoot(p) && p.Length == 2) p += Path.DirectorySeparatorChar;
        return TrimTrailing(Path.GetFullPath(p));
    }

    /// <summary><see cref="Normalize"/>, or null for a blank or malformed path.</summary>
    public static string? TryNormalize(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try { return Normalize(path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    /// <summary>
    /// The \\?\ form Win32 calls take for paths past MAX_PATH; a share becomes \\?\UNC\server\share.
    /// </summary>
    public static string ToExtended(string path)
    {
        if (path.StartsWith(ExtendedPrefix, StringComparison.Ordinal) || path.StartsWith(@"\\.\", StringComparison.Ordinal))
            return path;
        if (path.StartsWith(@"\\", StringComparison.Ordinal))
            return ExtendedPrefix + @"UNC\" + path[2..];
        return ExtendedPrefix + path;
    }

    /// <summary>Drops trailing separators but keeps a root's ("C:\" stays "C:\").</summary>
    public static string TrimTrailing(string path) => Path.TrimEndingDirectorySeparator(path);

    private static bool IsSeparator(char c) => c == Path.DirectorySeparatorChar || c == Path.AltDirectorySeparatorChar;
}
