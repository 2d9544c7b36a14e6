using System;

namespace CydeLix.Core.Files;

/// <summary>
/// UNC / network path helpers. Canonical input uses single backslashes ("\\server\share\...").
/// </summary>
public static class NetworkPath
{
    private const string NtPrefix = @"\??\";
    private const string ExtendedPrefix = @"\\?\";

    /// <summary>True for a UNC path that is NOT the local \\?\(C:...) long-path device namespace.</summary>
    public static bool IsNetwork(string path)
    {
        var p = Canonical(path);
        // Only a path that starts with two backslashes counts as UNC.
        if (p.IndexOf("\\\\", StringComparison.Ordinal) != 0) return false;
        return !IsLocalLongPath(p);
    }

    /// <summary>Canonicalises a path: single backslashes, NT device namespace (\??\) rewritten to
    /// the extended-length form (\\?\).</summary>
    public static string Canonical(string path)
    {
        var p = path.TrimStart().Replace('/', '\\');
        // "\??\C:\x" becomes "\\?\C:\x", so the local long-path check also covers NT-namespace
        // paths.
        if (p.StartsWith(NtPrefix, StringComparison.Ordinal)) p = ExtendedPrefix + p[NtPrefix.Length..];
        return p;
    }

    /// <summary>\\?\ extended-length prefix that maps to a LOCAL volume: \\?\C:\...
    /// These must NOT be classified as network solely by prefix.</summary>
    public static bool IsLocalLongPath(string canonical) =>
        canonical.StartsWith(ExtendedPrefix, StringComparison.Ordinal)
        && canonical.Length >= 6
        && char.IsAsciiLetter(canonical[4])
        && canonical[5] == ':';

    /// <summary>Strips a local-volume \\?\ prefix so comparisons/display use the classic C:\ form.
    /// UNC extended paths (\\?\UNC\...) are returned unchanged.</summary>
    public static string StripLocalPrefix(string path)
    {
        var p = Canonical(path);
        return IsLocalLongPath(p) ? p[ExtendedPrefix.Length..] : p;
    }
}
