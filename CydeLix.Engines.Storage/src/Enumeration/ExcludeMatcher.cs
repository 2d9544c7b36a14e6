using System.Text.RegularExpressions;
using CydeLix.Engines.Storage.Model;

namespace CydeLix.Engines.Storage.Enumeration;

/// <summary>
/// Precompiled skip-list.
/// <para>
/// Built once per scan.
/// </para>
/// </summary>
internal sealed class ExcludeMatcher
{
    /// <summary>
    /// Built from an empty pattern list, so IsEmpty is true and IsExcluded always returns false.
    /// </summary>
    public static readonly ExcludeMatcher Empty = new([]);

    private readonly string[] _prefixes;       // normalized full paths, case-insensitive
    private readonly string[] _names;          // exact name matches, no wildcards
    private readonly Regex[] _pathPatterns;
    private readonly Regex[] _namePatterns;

    public ExcludeMatcher(IEnumerable<string>? patterns)
    {
        var prefixes = new List<string>();
        var names = new List<string>();
        var pathRx = new List<Regex>();
        var nameRx = new List<Regex>();

        foreach (string raw in patterns ?? [])
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            // Forward slashes become backslashes so patterns match Windows paths whichever
            // separator the user typed.
            string p = raw.Trim().Replace('/', '\\');
            bool hasWild = p.IndexOfAny(['*', '?']) >= 0;
            bool hasSep = p.Contains('\\');

            // Literal patterns take cheap string comparisons; only wildcard patterns pay for a
            // compiled regex.
            if (!hasWild)
            {
                if (hasSep)
                {
                    // Literal paths that fail normalization are dropped rather than failing the
                    // whole matcher.
                    string? n = PathUtil.TryNormalize(p);
                    if (n != null) prefixes.Add(n);
                }
                else names.Add(p);
                continue;
            }

            var rx = new Regex(ToRegex(p),
                RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
            (hasSep ? pathRx : nameRx).Add(rx);
        }

        _prefixes = [.. prefixes];
        _names = [.. names];
        _pathPatterns = [.. pathRx];
        _namePatterns = [.. nameRx];
    }

    public bool IsEmpty => _prefixes.Length == 0 && _names.Length == 0
        && _pathPatterns.Length == 0 && _namePatterns.Length == 0;

    /// <summary>
    /// True only if any rule needs the full path. For name-only lists the caller can skip
    /// the <c>parentPath + '\' + name</c> string build entirely.
    /// </summary>
    public bool NeedsFullPath => _prefixes.Length > 0 || _pathPatterns.Length > 0;

    /// <summary>
    /// Returns true when the entry is to be skipped. <paramref name="fullPath"/> may be empty
    /// if <see cref="NeedsFullPath"/> is false.
    /// </summary>
    public bool IsExcluded(ReadOnlySpan<char> fullPath, ReadOnlySpan<char> name)
    {
        // Name rules run first because they need no path; a name match returns before any
        // full-path work.
        foreach (var n in _names)
            if (name.Equals(n, StringComparison.OrdinalIgnoreCase)) return true;
        foreach (var rx in _namePatterns)
            if (rx.IsMatch(name)) return true;

        // An empty fullPath skips every path rule, so callers may pass one only when NeedsFullPath
        // is false.
        if (fullPath.Length > 0)
        {
            foreach (var pre in _prefixes)
            {
                if (!fullPath.StartsWith(pre, StringComparison.OrdinalIgnoreCase)) continue;
                // prefix match must land on a path boundary
                if (fullPath.Length == pre.Length || pre[^1] == '\\' || fullPath[pre.Length] == '\\')
                    return true;
            }
            foreach (var rx in _pathPatterns)
                if (rx.IsMatch(fullPath)) return true;
        }
        return false;
    }

    private static string ToRegex(string pattern)
    {
        // Anchors at both ends so a pattern must match the whole name or path; "*.tmp" becomes
        // ^.*\.tmp$ and never matches inside a longer name.
        var sb = new System.Text.StringBuilder("^");
        foreach (char c in pattern)
            switch (c)
            {
                case '*': sb.Append(".*"); break;
                case '?': sb.Append('.'); break;
                // Every literal character is escaped, so regex metacharacters in names such as
                // '.', '+' or '(' match only themselves.
                default: sb.Append(Regex.Escape(c.ToString())); break;
            }
        return sb.Append('$').ToString();
    }
}
