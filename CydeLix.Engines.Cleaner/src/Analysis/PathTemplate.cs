using CydeLix.Engines.Cleaner.Platform;

namespace CydeLix.Engines.Cleaner.Analysis;

/// <summary>Where a path template points at once expanded: the path, and whether it is a folder.</summary>
public readonly record struct ResolvedPath(string Path, bool IsDirectory);

/// <summary>
/// A cleaner rule's path template turned into candidate filesystem entries.
/// Templates may contain <c>%VAR%</c> tokens, resolved through an <see cref="IEnvironmentResolver"/>,
/// and globs like <c>*.log</c> in any component.
/// </summary>
public static class PathTemplate
{
    /// <summary>
    /// Expands a template's <c>%VAR%</c> tokens; glob wildcards are left in place and
    /// resolved separately by <see cref="Resolve"/>.
    /// <para>
    /// A variable that yields several paths fans the expansion out into several entries,
    /// and one that yields none makes the whole template yield none. An empty token
    /// (<c>%%</c>) stands for a literal <c>%</c>.
    /// </para>
    /// </summary>
    public static IReadOnlyList<string> Expand(string template, IEnvironmentResolver env)
    {
        // Starts from one empty prefix. Literal text is appended to every prefix and each variable
        // multiplies them, so all expansions are built in parallel.
        var results = new List<string> { "" };
        int i = 0;
        while (i < template.Length)
        {
            int open = template.IndexOf('%', i);
            if (open < 0) { Append(results, template.Substring(i, template.Length - i)); break; }

            int close = template.IndexOf('%', open + 1);
            // An unpaired '%' is copied literally with the rest, so "50%off" stays unchanged.
            if (close < 0) { Append(results, template.Substring(i, template.Length - i)); break; }

            Append(results, template.Substring(i, open - i));

            var name = template.Substring(open + 1, close - open - 1);
            IReadOnlyList<string> values = name.Length == 0 ? new[] { "%" } : env.Resolve(name);

            if (values.Count == 0)
            {
                // A variable with no value drops the whole template, not just that segment.
                return Array.Empty<string>();
            }

            // Cross product: 2 prefixes and 3 values give 6 entries, in prefix-then-value order.
            var next = new List<string>(results.Count * values.Count);

            foreach (var r in results)
            {
                foreach (var v in values)
                {
                    // "C:\Users\" followed by "\Temp" becomes "C:\Users\Temp" rather than a
                    // doubled separator.
                    next.Add(r + v.TrimEnd('\\'));
                }
            }

            results = next;
            i = close + 1;
        }

        var final = new List<string>(results.Count);

        foreach (var raw in results)
        {
            // normalise separators and collapse doubled ones
            var s = raw.Replace('/', '\\');
            // Repeated because one pass turns three backslashes into two.
            while (s.Contains(@"\\", StringComparison.Ordinal))
            {
                s = s.Replace(@"\\", @"\");
            }

            // Empty results are dropped. Duplicates differing only in case are removed, keeping
            // the first.
            if (s.Length > 0 && !final.Contains(s, StringComparer.OrdinalIgnoreCase))
            {
                final.Add(s);
            }
        }

        return final;
    }

    static void Append(List<string> results, string literal)
    {
        if (literal.Length == 0) { return; }

        for (int i = 0; i < results.Count; i++)
        {
            results[i] += literal;
        }
    }

    /// <summary>Whether a component is a glob rather than a literal name.</summary>
    public static bool HasWildcards(string s) =>
        s.IndexOfAny(new[] { '*', '?' }) >= 0;

    /// <summary>
    /// Resolves an expanded template to the files and folders it names.
    /// <para>
    /// Walks from the root: literal components are combined cheaply, wildcard components
    /// enumerate only the matching directory. Reparse points (junctions, symlinks) are never
    /// followed into. Access faults skip the subtree, matching the scanner's
    /// <c>IgnoreInaccessible</c> posture.
    /// </para>
    /// </summary>
    public static IReadOnlyList<ResolvedPath> Resolve(string expanded, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(expanded))
        {
            return Array.Empty<ResolvedPath>();
        }

        if (!HasWildcards(expanded))
        {
            // a literal template that resolves to nothing is not an error
            if (Directory.Exists(expanded))
            {
                // A root keeps its backslash, since "C:" alone would name the current directory on
                // that drive. Longer folder paths lose trailing ones.
                return new[] { new ResolvedPath(TrimRoot(expanded), true) };
            }

            if (File.Exists(expanded))
            {
                return new[] { new ResolvedPath(expanded, false) };
            }

            return Array.Empty<ResolvedPath>();
        }

        var parts = expanded.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            return Array.Empty<ResolvedPath>();
        }

        var head = parts[0];

        if (HasWildcards(head))
        {
            // a wildcard in the root component is refused rather than walking the
            // process's working directory.
            return Array.Empty<ResolvedPath>();
        }

        // a bare drive such as "C:" names the current directory on that drive, so root it explicitly
        var nodes = new List<string> { head.EndsWith(':') ? head + @"\" : head };

        for (int p = 1; p < parts.Length; p++)
        {
            ct.ThrowIfCancellationRequested();

            var part = parts[p];
            bool last = p == parts.Length - 1;
            var next = new List<string>();

            // Literal components are joined without checking they exist. Missing ones are pruned
            // at the next wildcard or by the final existence check.
            if (!HasWildcards(part))
            {
                foreach (var node in nodes)
                {
                    next.Add(Path.Combine(node, part));
                }
            }
            else
            {
                foreach (var node in nodes)
                {
                    if (!Directory.Exists(node))
                    {
                        continue;
                    }

                    try
                    {
                        // Only the last component may match files; earlier wildcards need folders
                        // to descend into. Because MatchChildren is an iterator, errors opening
                        // the directory surface inside this try.
                        foreach (var child in MatchChildren(node, part, includeFiles: last, ct))
                        {
                            next.Add(child);
                        }
                    }
                    // a protected directory must not abort the whole selection: skip the branch.
                    catch (UnauthorizedAccessException) { }
                    catch (IOException) { }
                }
            }

            nodes = next;

            // nothing left to walk
            if (nodes.Count == 0)
            {
                // Once no branch survives, later components cannot match anything.
                break;
            }
        }

        var results = new List<ResolvedPath>(nodes.Count);

        foreach (var node in nodes)
        {
            if (Directory.Exists(node))
            {
                results.Add(new ResolvedPath(node, true));
            }
            else if (File.Exists(node))
            {
                results.Add(new ResolvedPath(node, false));
            }
        }

        return results;
    }

    static string TrimRoot(string p) => p.Length > 3 ? p.TrimEnd('\\') : p;

    /// <summary>
    /// Direct children of <paramref name="dir"/> whose name matches the glob.
    /// <para>
    /// Runs on <see cref="System.IO.Enumeration.FileSystemEnumerable{T}"/>, so only the full
    /// path of a matching child is materialised. Files are included only when
    /// <paramref name="includeFiles"/> is set; reparse points are skipped.
    /// </para>
    /// <para>
    /// Glob matching is <see cref="System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(ReadOnlySpan{char}, ReadOnlySpan{char}, bool)"/>
    /// over the bare name: case-insensitive, and without the legacy short-name rules that make
    /// <c>Directory.EnumerateFiles</c>'s <c>*.log</c> also match <c>*.logs</c>.
    /// </para>
    /// </summary>
    static IEnumerable<string> MatchChildren(string dir, string pattern, bool includeFiles, CancellationToken ct)
    {
        // Reparse points are never returned, neither as folders to walk nor as files to select.
        var options = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
            RecurseSubdirectories = false,
            MatchCasing = MatchCasing.CaseInsensitive,
        };

        var enumerable = new System.IO.Enumeration.FileSystemEnumerable<string>(
            dir,
            (ref System.IO.Enumeration.FileSystemEntry entry) => entry.ToFullPath(),
            options)
        {
            ShouldIncludePredicate = (ref System.IO.Enumeration.FileSystemEntry entry) =>
                (includeFiles || entry.IsDirectory) &&
                System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(pattern, entry.FileName),
        };

        foreach (var match in enumerable)
        {
            // Cancellation is checked per match, not per entry examined.
            ct.ThrowIfCancellationRequested();
            yield return match;
        }
    }

    /// <summary>
    /// Whether a path matches a rule glob.
    /// <para>
    /// A glob that contains a backslash is matched against <paramref name="fullPath"/>, with a
    /// leading <c>*</c> added when missing so it can match at any depth; any other glob is
    /// matched against <paramref name="fileName"/>. Matching is case-insensitive.
    /// </para>
    /// </summary>
    public static bool GlobMatches(string pattern, string fileName, string fullPath)
    {
        // A backslash escapes in simple expressions, so it is doubled to match literally.
        // "logs\*.txt" becomes "*logs\\*.txt" and matches "C:\app\logs\a.txt", and also
        // "C:\app\mylogs\a.txt".
        return pattern.Contains('\\', StringComparison.Ordinal)
            ? System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(
                (pattern.StartsWith('*') ? pattern : "*" + pattern).Replace(@"\", @"\\"),
                fullPath.AsSpan())
            : System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(pattern, fileName.AsSpan());
    }
}
