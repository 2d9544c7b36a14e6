namespace CydeLix.Engines.AutoBeast.Platform;

/// <summary>
/// A catalogue path template turned into the locations it names. <c>%VAR%</c> tokens are
/// resolved through the probe (including the virtual STEAM, EPIC and known-folder names), and a
/// <c>*</c> or <c>?</c> in any component is matched against what is on disk.
/// </summary>
public static class PathTemplate
{
    private static readonly EnumerationOptions Children = new()
    {
        IgnoreInaccessible = true,
        // A junction can point anywhere, so a wildcard never descends through one.
        AttributesToSkip = FileAttributes.ReparsePoint,
        MatchCasing = MatchCasing.CaseInsensitive,
        RecurseSubdirectories = false,
    };

    /// <summary>
    /// Every location the template names. Literal components are joined without checking that
    /// they exist (callers test that); wildcard components keep only matching entries, folders
    /// for inner components and files or folders for the last one. A variable the probe cannot
    /// resolve drops the whole template.
    /// </summary>
    public static IReadOnlyList<string> Expand(string template, ISystemProbe probe)
    {
        if (string.IsNullOrWhiteSpace(template)) return Array.Empty<string>();

        var text = template.Trim();
        var expanded = new System.Text.StringBuilder();
        var i = 0;
        while (i < text.Length)
        {
            var open = text.IndexOf('%', i);
            var close = open < 0 ? -1 : text.IndexOf('%', open + 1);
            if (close < 0) { expanded.Append(text, i, text.Length - i); break; }
            expanded.Append(text, i, open - i);
            var value = probe.Expand(text[(open + 1)..close]);
            if (string.IsNullOrWhiteSpace(value)) return Array.Empty<string>();
            expanded.Append(value.TrimEnd('\\', '/'));
            i = close + 1;
        }

        // Templates are written with backslashes; the root keeps the form the probe gave it and
        // every later component is joined with the platform's own separator.
        var full = expanded.ToString();
        var root = Path.GetPathRoot(full);
        if (string.IsNullOrEmpty(root)) return Array.Empty<string>();
        var parts = full[root.Length..].Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);

        var nodes = new List<string> { root };
        for (var p = 0; p < parts.Length && nodes.Count > 0; p++)
        {
            var part = parts[p];
            var last = p == parts.Length - 1;
            var next = new List<string>();
            foreach (var node in nodes)
            {
                if (part.IndexOfAny(['*', '?']) < 0)
                {
                    next.Add(Path.Combine(node, part));
                    continue;
                }
                if (!Directory.Exists(node)) continue;
                try
                {
                    next.AddRange(last
                        ? Directory.EnumerateFileSystemEntries(node, part, Children)
                        : Directory.EnumerateDirectories(node, part, Children));
                }
                // An unreadable branch is skipped; the other branches still count.
                catch (Exception e) when (e is UnauthorizedAccessException or IOException) { }
            }
            nodes = next;
        }

        return nodes.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }
}
