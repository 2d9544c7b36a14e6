using System.Text;
using CydeLix.Core.Files;
using CydeLix.Core.Rpc;

namespace CydeLix.Core.Ignore;

public interface IIgnoreList
{
    IReadOnlyList<IgnoreEntry> Entries { get; }

    long Version { get; }

    event Action? Changed;

    /// <summary>
    /// The cleaner scanning asks this about every path it is about to delete.
    /// True means the path must not be removed under any circumstances, whether
    /// or not Preserve Critical Files is switched on.
    /// </summary>
    bool ShouldSkipPath(string path, bool isDirectory);

    /// <summary>
    /// Whether <paramref name="path"/> is covered by an in-app path entry. Only
    /// those entries let a *command line* utility (SFC, DISM, cleanmgr) remove the
    /// item, because those utilities never read this list. Patterns, extensions
    /// and kinds of file stay advisory: they do not say which file is meant.
    /// </summary>
    bool IsProtectedPath(string path, bool isDirectory);

    /// <summary>Whether this scanner item should never appear or be acted on.</summary>
    bool IsIgnoredItem(string ns, string id);

    /// <summary>Whether this item may not be removed, whether or not Preserve Critical is on.</summary>
    bool IsProtectedItem(string ns, string id);

    /// <summary>
    /// Whether a running program, named as a process name or an executable path,
    /// must not have its files removed by a utility called from the command line.
    /// </summary>
    bool IsProtectedProgram(string imageNameOrPath);

    /// <summary>Which entry covers this path, for showing the person why. Null if none.</summary>
    IgnoreMatch? Explain(string path, bool isDirectory);

    /// <summary>The same check for a path given as a folder and a name inside it.</summary>
    bool ShouldSkipPath(ReadOnlySpan<char> parent, ReadOnlySpan<char> name, bool isDirectory)
        => ShouldSkipPath(string.Concat(parent, name), isDirectory);
}

/// <summary>The entry that matched a path, for display.</summary>
public sealed record IgnoreMatch(IgnoreEntry Entry, string Reason);

public static class IgnoreNormalizer
{
    /// <summary>
    /// Turn what the person typed into a canonical entry, or explain precisely what is wrong
    /// with it. Normalisation happens once, here, so the store, the matcher and the protected
    /// lookups all agree about which two spellings mean the same path.
    /// </summary>
    public static IgnoreAddRequest Normalize(IgnoreAddRequest req)
    {
        if (req is null) throw RpcException.InvalidParams("Choose what CydeLix should leave alone.");

        IgnoreKind kind = req.Kind;
        string value = (req.Value ?? "").Trim();
        if (value.Length == 0)
        {
            throw RpcException.InvalidParams(kind switch
            {
                IgnoreKind.Path => "Choose a file or folder, or paste its full path.",
                IgnoreKind.Pattern => "Type a pattern such as *.psd or **\\node_modules.",
                IgnoreKind.Extension => "Type a file extension such as vhdx.",
                IgnoreKind.Category => "Choose a kind of file.",
                IgnoreKind.Program => "Type a program name such as obs64.exe, or pick a running program.",
                _ => "Choose the item to leave alone.",
            });
        }
        if (value.Length > 1024) throw RpcException.InvalidParams("That value is too long to add.");

        IgnoreNamespace? ns = null;
        switch (kind)
        {
            case IgnoreKind.Path:
                // Quotes are stripped and variables such as %USERPROFILE% expanded before
                // validating, so what is stored is the path the variables named when the entry was
                // added, not the variable.
                value = Environment.ExpandEnvironmentVariables(value.Trim().Trim('"'));
                // A star or a question mark is a wildcard; keep what they meant as a pattern.
                if (value.IndexOfAny(['*', '?']) >= 0) { kind = IgnoreKind.Pattern; goto case IgnoreKind.Pattern; }
                string pathNorm = IgnorePaths.Normalize(value);
                if (!IgnorePaths.IsRooted(pathNorm))
                    throw RpcException.InvalidParams(
                        "Use a full path that starts with a drive letter, such as D:\\Games, or use a pattern instead.");
                // "D:Games" is relative to the current folder of drive D, so a drive letter must
                // be followed by a backslash to name one fixed place.
                if (pathNorm.Length > 2 && pathNorm[1] == ':' && pathNorm[2] != '\\')
                    throw RpcException.InvalidParams(
                        "Use a full path with a backslash after the drive, such as D:\\Games.");
                // The search for a colon starts at index 2 so the drive colon itself is allowed;
                // any later colon would name an alternate data stream or be invalid.
                if (pathNorm.IndexOfAny(['<', '>', '"', '|']) >= 0 || pathNorm.IndexOf(':', 2) >= 0)
                    throw RpcException.InvalidParams("That path contains characters Windows does not allow.");
                // A bare drive such as "D:" is stored as "D:\" so it names the root and not the
                // drive's current folder.
                value = pathNorm.Length == 2 ? pathNorm + "\\" : pathNorm;
                break;

            case IgnoreKind.Pattern:
                try { value = IgnorePattern.Validate(value); }
                catch (ArgumentException ex) { throw RpcException.InvalidParams(ex.Message); }
                break;

            case IgnoreKind.Extension:
                string ext = value.TrimStart('*').TrimStart('.').Trim().ToLowerInvariant();
                // At most 12 characters, matching the 12-character limit the matcher applies
                // before it looks an extension up; a longer entry could never match.
                if (ext.Length == 0 || ext.Length > 12 || ext.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '_' or '+' or '~' or '$' or '#')))
                {
                    throw RpcException.InvalidParams(
                        ext.Contains('.')
                            ? "Use only the last part of the extension, for example gz for archive.tar.gz."
                            : "An extension is up to 12 letters or digits, such as vhdx or psd.");
                }
                value = ext;
                break;

            case IgnoreKind.Category:
                // Enum.TryParse also accepts numeric text such as "42", so IsDefined rejects
                // numbers that name no category.
                if (!Enum.TryParse(value, ignoreCase: true, out FileCategory category) || !Enum.IsDefined(category))
                    throw RpcException.InvalidParams("Choose one of the file kinds in the list, such as documents, images or videos.");
                value = category.ToString().ToLowerInvariant();
                break;

            case IgnoreKind.Program:
                // A bare name ("obs64.exe") protects the program wherever it lives; a path names one copy.
                value = Environment.ExpandEnvironmentVariables(value.Trim().Trim('"', ' '));
                if (value.IndexOfAny(['*', '?', '<', '>', '|']) >= 0)
                    throw RpcException.InvalidParams(
                        "A program name cannot contain wildcards. Type the exact name, such as obs64.exe.");
                if (value.Contains('\\') || value.Contains('/'))
                {
                    string programNorm = IgnorePaths.Normalize(value);
                    if (!IgnorePaths.IsRooted(programNorm))
                        throw RpcException.InvalidParams(
                            "Use the program name (obs64.exe) or its full path (C:\\Program Files\\obs\\obs64.exe).");
                    value = programNorm;
                }
                else
                {
                    value = value.ToLowerInvariant();
                    // A bare name with no known executable suffix gets ".exe", so "obs64" and
                    // "obs64.exe" become one entry.
                    if (!value.EndsWith(".exe") && !value.EndsWith(".com") && !value.EndsWith(".scr") && !value.EndsWith(".bat") && !value.EndsWith(".cmd"))
                        value += ".exe";
                }
                break;

            case IgnoreKind.Item:
                if (req.Namespace is null || !Enum.IsDefined(req.Namespace.Value))
                    throw RpcException.InvalidParams("Say which utility the item belongs to.");
                ns = req.Namespace.Value;
                value = value.Trim();
                break;

            default:
                throw RpcException.InvalidParams("That kind of entry is not supported.");
        }

        // Kind may have changed from Path to Pattern above, so the returned request carries the
        // kind actually validated.
        return req with { Kind = kind, Value = value, Namespace = ns, Label = Clip(req.Label, 200), Note = Clip(req.Note, 500) };
    }

    private static string? Clip(string? s, int max)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = s.Trim();
        return s.Length <= max ? s : s[..max];
    }

    /// <summary>
    /// A label a person can read when their entry has none: the folder name for a
    /// path, the extension itself for an extension, the kind of file for a
    /// category.
    /// </summary>
    public static string DefaultLabel(IgnoreKind kind, string value) => kind switch
    {
        IgnoreKind.Path => IgnorePaths.LeafName(value) is { Length: > 0 } leaf ? leaf : value,
        IgnoreKind.Extension => "." + value + " files",
        IgnoreKind.Category => char.ToUpperInvariant(value[0]) + value[1..] + " files",
        _ => value,
    };

    /// <summary>Two entries describe the same protection when this key matches.</summary>
    public static string Key(IgnoreKind kind, IgnoreNamespace? ns, string value) => kind switch
    {
        IgnoreKind.Path => "p|" + IgnorePaths.ToKey(value).ToLowerInvariant(),
        IgnoreKind.Item => "i|" + ns?.ToString().ToLowerInvariant() + "|" + value.ToLowerInvariant(),
        _ => kind.ToString().ToLowerInvariant() + "|" + value.ToLowerInvariant(),
    };
}

/// <summary>Path canonicalisation shared by matching and stored keys.</summary>
public static class IgnorePaths
{
    public static bool IsRemote(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            // Any failure, such as a malformed root, counts as remote, so probes skip the path
            // instead of touching it.
            if (NetworkPath.IsNetwork(path)) return true;
            string? root = Path.GetPathRoot(path);
            return root is { Length: >= 2 } && root[1] == ':'
                && new DriveInfo(root).DriveType == DriveType.Network;
        }
        catch { return true; }
    }

    /// <summary>
    /// A canonical form of a path, so that "c:/Users/Me/file" and
    /// "C:\Users\Me\file" are recognised as the same thing. It reads no file system and so
    /// never follows a junction or a symbolic link. An empty result will never match any
    /// entry: callers treat empty as "no information".
    /// </summary>
    public static string Normalize(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        string p = path.Trim();
        // One pair of surrounding quotes is removed, as pasted from Explorer's "Copy as path".
        if (p.Length >= 2 && p[0] == '"' && p[^1] == '"') p = p[1..^1].Trim();
        if (p.IndexOf('/') >= 0) p = p.Replace('/', '\\');

        // Device and long path prefixes are the same path written differently.
        if (p.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) p = @"\\" + p[8..];
        else if (p.StartsWith(@"\\?\", StringComparison.Ordinal) || p.StartsWith(@"\\.\", StringComparison.Ordinal)) p = p[4..];

        // Doubled separators are collapsed, but the leading "\\" of a UNC path (index 1) is kept;
        // "C:\\a\\\b" becomes "C:\a\b".
        if (p.Length > 2 && p.IndexOf(@"\\", 1, StringComparison.Ordinal) >= 0)
        {
            var sb = new StringBuilder(p.Length);
            for (int i = 0; i < p.Length; i++)
            {
                if (p[i] == '\\' && i > 0 && p[i - 1] == '\\' && i != 1) continue;
                sb.Append(p[i]);
            }
            p = sb.ToString();
        }

        int end = TrimmedLength(p);
        return end == p.Length ? p : p[..end];
    }

    internal static int TrimmedLength(ReadOnlySpan<char> s)
    {
        int end = s.Length;
        // Trailing separators are dropped except the one in a drive root: "D:\Games\\" becomes
        // "D:\Games", but "D:\" stays "D:\".
        while (end > 0 && s[end - 1] == '\\')
        {
            // Keep the root of a drive, as in D:\.
            if (end == 3 && s[1] == ':') break;
            end--;
        }
        return end;
    }

    /// <summary>
    /// The path Normalize would return, as either a view of the caller's string or
    /// - only when there is something to rewrite - a normalised copy. This is what
    /// the per-file matcher calls, so the overwhelmingly common case allocates
    /// nothing at all.
    /// </summary>
    public static ReadOnlySpan<char> Prepare(string path, out string? owned)
    {
        owned = null;
        ReadOnlySpan<char> s = path.AsSpan();
        // Empty input returns at once, so the s[0] and s[^1] reads in NeedsNormalization never see
        // an empty span.
        if (s.Length == 0) return s;
        if (NeedsNormalization(s))
        {
            owned = Normalize(path);
            return owned;
        }
        // With nothing to rewrite, only trailing separators are trimmed, as a slice of the
        // caller's string with no allocation.
        int end = TrimmedLength(s);
        return s[..end];
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    internal static bool NeedsNormalization(ReadOnlySpan<char> s)
    {
        if (s.IndexOf('/') >= 0) return true;
        // Only the first and last characters are tested; leading spaces or a quote send the path
        // through the full Normalize.
        if (s[0] == ' ' || s[^1] == ' ' || s[0] == '"') return true;
        if (s.Length > 2 && s[0] == '\\' && s[1] == '\\'
            && (s[2] == '?' || s[2] == '.')) return true;
        // The search starts at index 1 so a UNC path's leading "\\" does not by itself trigger
        // normalisation.
        return s.Length > 2 && s[1..].IndexOf(@"\\", StringComparison.Ordinal) >= 0;
    }

    /// <summary>True when the normalised path starts with a drive letter or a UNC prefix.</summary>
    public static bool IsRooted(string normalized)
        => normalized.Length >= 2 && (char.IsAsciiLetter(normalized[0]) && normalized[1] == ':'
            || normalized[0] == '\\' && normalized[1] == '\\' && normalized.Length > 2);

    /// <summary>Strips a trailing separator from a drive root, so that {@code D:}, {@code D:\} and {@code d:\} are one key.</summary>
    internal static string ToKey(string normalized)
        => normalized.Length == 3 && normalized[1] == ':' && normalized[2] == '\\'
            ? normalized[..2]
            : normalized;

    /// <summary>Number of separators in a normalized, key-form path, for depth-limiting lookups.</summary>
    internal static int CountSeparators(ReadOnlySpan<char> s)
    {
        int count = 0;
        foreach (char c in s)
            if (c == '\\') count++;
        return count;
    }

    /// <summary>The containing folder, or null when the path is already a drive root.</summary>
    public static string? Parent(string normalized)
    {
        int cut = normalized.LastIndexOf('\\');
        if (cut < 0) return null;
        // A drive path's parent is its root with the backslash: "D:\Games" gives "D:\", and "D:\"
        // itself gives null.
        if (cut == 2 && normalized[1] == ':') return normalized.Length > 3 ? normalized[..3] : null;
        // A UNC path has no parent above its first component, so "\\server" returns null.
        if (cut <= 1 && normalized.StartsWith(@"\\", StringComparison.Ordinal)) return null;
        return cut == 0 ? null : normalized[..cut];
    }

    public static string LeafName(string normalized)
    {
        int cut = normalized.LastIndexOf('\\');
        return cut < 0 ? normalized : normalized[(cut + 1)..];
    }
}

/// <summary>
/// A case-insensitive map from a path to the entry that protects it, keyed on spans
/// so a lookup never needs a substring.
///
/// Open addressing against a read-only table that is kept at most half full, so a
/// key that is absent, which is every path that is not an ignore entry, ends its
/// probe quickly.
/// </summary>
internal sealed class SpanMap<T> where T : class
{
    private readonly string[] _keys;
    private readonly T[] _values;
    private readonly int _mask;

    public SpanMap(IEnumerable<KeyValuePair<string, T>> items)
    {
        List<KeyValuePair<string, T>> snapshot = items.ToList();
        int capacity = 4;
        while (capacity < snapshot.Count * 2) capacity <<= 1;
        _keys = new string[capacity];
        _values = new T[capacity];
        _mask = capacity - 1;

        foreach (var (key, value) in snapshot)
        {
            // The key is hashed with the same case-insensitive comparer TryGet uses, so a lookup
            // lands on the same probe chain.
            int i = string.GetHashCode(key.AsSpan(), StringComparison.OrdinalIgnoreCase) & _mask;
            while (true)
            {
                string? slot = _keys[i];
                if (slot is null) { _keys[i] = key; _values[i] = value; Count++; break; }
                // A key already present case-insensitively keeps the first value and does not add
                // to Count.
                if (string.Equals(slot, key, StringComparison.OrdinalIgnoreCase)) break;
                i = (i + 1) & _mask;
            }
        }
    }

    public int Count { get; }

    public bool TryGet(ReadOnlySpan<char> key, out T? value)
    {
        value = null;
        if (Count == 0 || key.IsEmpty) return false;
        int i = string.GetHashCode(key, StringComparison.OrdinalIgnoreCase) & _mask;
        while (true)
        {
            string? slot = _keys[i];
            // An empty slot ends the probe; the table is never full, so the loop always stops.
            if (slot is null) return false;
            if (key.Equals(slot, StringComparison.OrdinalIgnoreCase)) { value = _values[i]; return true; }
            i = (i + 1) & _mask;
        }
    }
}

/// <summary>
/// Wildcard language for path patterns. Only <c>*</c>, <c>**</c> and <c>?</c> are
/// understood: character classes (<c>[abc]</c>) and alternations (<c>{a,b}</c>)
/// quietly match the wrong things, and nobody who reaches for a pattern wants a
/// regex they have to learn.
/// </summary>
internal static class IgnorePattern
{
    private static readonly char[] Invalid = ['<', '>', '"', '|'];

    public static string Validate(string raw)
    {
        string p = IgnorePaths.Normalize(raw);
        if (p.Length == 0) throw new ArgumentException("Type a pattern such as *.psd or **\\node_modules.");
        // A leading backslash on a non-rooted pattern is dropped, so "\node_modules" is matched at
        // any depth like "node_modules".
        if (p[0] == '\\' && !IgnorePaths.IsRooted(p)) p = p.TrimStart('\\');
        if (p.Length == 0) throw new ArgumentException("Type a pattern such as *.psd or **\\node_modules.");
        if (p.Length > 400) throw new ArgumentException("That pattern is too long. Keep it under 400 characters.");
        if (p.IndexOfAny(Invalid) >= 0)
            throw new ArgumentException("Patterns cannot contain < > \" or |.");
        if (p.Contains(":", StringComparison.Ordinal) && !IgnorePaths.IsRooted(p))
            throw new ArgumentException("A colon is only allowed after a drive letter, as in D:\\Projects\\*\\bin.");
        string withoutWild = p.Replace("*", "", StringComparison.Ordinal).Replace("?", "", StringComparison.Ordinal).Replace("\\", "", StringComparison.Ordinal);
        // Stripping wildcards and separators exposes patterns such as "*", "**\*" or "*.*" that
        // would match everything.
        if (withoutWild.Length == 0 || withoutWild == ".")
            throw new ArgumentException("That pattern would match every file. Add a name or an extension, for example *.psd.");
        // Build it without RegexOptions.Compiled so that checking a pattern stays cheap;
        // matching compiles it on first use instead.
        try { Build(p, compiled: false); }
        catch (ArgumentException)
        { throw new ArgumentException("That pattern could not be read. Check it for stray characters."); }
        return p;
    }

    /// <summary>
    /// &quot;*&quot; and &quot;?&quot; never cross a path separator; &quot;**&quot; does, including zero separators,
    /// so &quot;**\node_modules&quot; matches &quot;node_modules&quot; at the top of the drive too.
    ///
    /// Every other character is escaped one at a time with <see cref="System.Text.RegularExpressions.Regex.Escape"/>,
    /// so a pattern never carries regex syntax of its own. The time limit bounds how long
    /// a single match may take.
    /// </summary>
    public static System.Text.RegularExpressions.Regex Build(string normalizedPattern, bool compiled = true)
    {
        bool rooted = IgnorePaths.IsRooted(normalizedPattern);
        var sb = new System.Text.StringBuilder(normalizedPattern.Length * 2 + 24);
        // An unrooted pattern may begin after any folder, so "*.psd" matches the file's name
        // wherever it lives.
        sb.Append(rooted ? "^" : @"^(?:.*\\)?");
        for (int i = 0; i < normalizedPattern.Length; i++)
        {
            char c = normalizedPattern[i];
            if (c == '*')
            {
                if (i + 1 < normalizedPattern.Length && normalizedPattern[i + 1] == '*')
                {
                    i++;
                    if (i + 1 < normalizedPattern.Length && normalizedPattern[i + 1] == '\\')
                    {
                        i++;
                        // "**\" becomes an optional run of whole folders, so zero folders also
                        // match.
                        sb.Append(@"(?:.*\\)?");
                    }
                    else sb.Append(".*");
                }
                else sb.Append(@"[^\\]*");
            }
            else if (c == '?') sb.Append(@"[^\\]");
            else sb.Append(System.Text.RegularExpressions.Regex.Escape(c.ToString()));
        }
        // A trailing optional "\anything" makes a pattern that matches a folder also match
        // everything inside it.
        sb.Append(@"(?:\\.*)?$");
        return new System.Text.RegularExpressions.Regex(sb.ToString(),
            System.Text.RegularExpressions.RegexOptions.IgnoreCase
            | System.Text.RegularExpressions.RegexOptions.Singleline
            | System.Text.RegularExpressions.RegexOptions.CultureInvariant
            | (compiled ? System.Text.RegularExpressions.RegexOptions.Compiled : System.Text.RegularExpressions.RegexOptions.None),
            TimeSpan.FromMilliseconds(250));
    }
}

internal sealed class CompiledPattern
{
    private readonly Lazy<System.Text.RegularExpressions.Regex> _regex;
    private volatile bool _failed;

    public CompiledPattern(IgnoreEntry entry)
    {
        Entry = entry;
        // Deferred: the regex is built the first time a path is matched against it.
        _regex = new Lazy<System.Text.RegularExpressions.Regex>(
            () => IgnorePattern.Build(entry.Value), LazyThreadSafetyMode.PublicationOnly);
    }

    public IgnoreEntry Entry { get; }

    public bool IsMatch(ReadOnlySpan<char> path)
    {
        if (_failed) return false;
        try { return _regex.Value.IsMatch(path); }
        catch (System.Text.RegularExpressions.RegexMatchTimeoutException) { return false; }
        catch { _failed = true; return false; }
    }
}

/// <summary>The compiled rules, built once per version of the list and read without a lock.</summary>
internal sealed class IgnoreRuleSet
{
    /// <summary>
    /// Bit n of the depth mask records that some path entry has n separators; paths this deep or
    /// deeper are tracked only by _deepPaths.
    /// </summary>
    private const int MaxDepthBits = 64;

    private readonly SpanMap<IgnoreEntry>? _paths;
    private readonly ulong _depthMask;
    private readonly bool _deepPaths;
    private readonly SpanMap<IgnoreEntry>? _extensions;
    private readonly IgnoreEntry?[]? _categories;
    private readonly CompiledPattern[] _patterns;

    public IgnoreRuleSet(IEnumerable<IgnoreEntry> entries)
    {
        var paths = new List<KeyValuePair<string, IgnoreEntry>>();
        var extensions = new List<KeyValuePair<string, IgnoreEntry>>();
        var patterns = new List<CompiledPattern>();
        IgnoreEntry?[]? categories = null;

        foreach (var e in entries)
        {
            switch (e.Kind)
            {
                case IgnoreKind.Path:
                    string key = IgnorePaths.ToKey(IgnorePaths.Normalize(e.Value));
                    if (key.Length != 0)
                    {
                        int separators = IgnorePaths.CountSeparators(key);
                        // Recording each entry's depth lets MatchPrepared skip lookups for
                        // prefixes no entry could equal: with entries only at depth 1, "C:\a\b\c"
                        // tries only "C:\a".
                        if (separators < MaxDepthBits) _depthMask |= 1UL << separators;
                        else _deepPaths = true;
                        paths.Add(new(key, e));
                    }
                    break;

                case IgnoreKind.Extension:
                    extensions.Add(new(FileCategorizer.NormalizeExtension(e.Value), e));
                    break;

                case IgnoreKind.Category:
                    if (Enum.TryParse(e.Value, ignoreCase: true, out FileCategory c))
                        (categories ??= new IgnoreEntry?[Enum.GetValues<FileCategory>().Length])[(int)c] ??= e;
                    break;

                case IgnoreKind.Pattern:
                    patterns.Add(new CompiledPattern(e));
                    break;
            }
        }

        if (paths.Count > 0) _paths = new SpanMap<IgnoreEntry>(paths);
        if (extensions.Count > 0) _extensions = new SpanMap<IgnoreEntry>(extensions);
        _categories = categories;
        _patterns = patterns.ToArray();
    }

    public static readonly IgnoreRuleSet Empty = new(Array.Empty<IgnoreEntry>());

    public bool IsEmpty => _paths is null && _extensions is null && _categories is null && _patterns.Length == 0;

    public IgnoreEntry? Match(string path, bool isDirectory)
    {
        // Checking IsEmpty first means an empty list costs nothing per path.
        if (IsEmpty || path.Length == 0) return null;
        ReadOnlySpan<char> s = IgnorePaths.Prepare(path, out _);
        if (s.IsEmpty) return null;
        return MatchPrepared(s, isDirectory);
    }

    /// <summary>
    /// The directory walker's form: the parent folder and the entry's name, joined with a
    /// separator unless the parent already ends in one.
    /// </summary>
    public IgnoreEntry? Match(ReadOnlySpan<char> parent, ReadOnlySpan<char> name, bool isDirectory)
    {
        if (IsEmpty || parent.IsEmpty && name.IsEmpty) return null;
        bool joined = parent.IsEmpty || parent[^1] is '\\' or '/';
        return Match(joined ? string.Concat(parent, name) : string.Concat(parent, "\\", name), isDirectory);
    }

    public IgnoreEntry? MatchPrepared(ReadOnlySpan<char> s, bool isDirectory)
    {
        // Every containing folder, shortest first, then the exact path itself.
        if (_paths is not null)
        {
            int depth = 0;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\') continue;
                int end = i;
                // Prefixes end before each separator; end 1 in a UNC path would only be "\", and a
                // drive prefix "C:" matches the "D:"-style root key.
                if (end > 1 || (end == 1 && s[0] != '\\' /* UNC root is never a useful boundary */))
                {
                    if (_deepPaths || depth < MaxDepthBits && (_depthMask >> depth & 1) != 0)
                        if (_paths.TryGet(s[..end], out IgnoreEntry? hit)) return hit;
                }
                depth++;
            }
            // The whole path is tried last, so an entry on a containing folder always wins over
            // one on the item itself.
            if (s[^1] != '\\' && (_deepPaths || depth < MaxDepthBits && (_depthMask >> depth & 1) != 0))
                if (_paths.TryGet(s, out IgnoreEntry? self)) return self;
        }

        // Extensions and categories describe files, so directories are matched only by paths and
        // patterns.
        if (!isDirectory && (_extensions is not null || _categories is not null))
        {
            ReadOnlySpan<char> ext = s;
            int slash = s.LastIndexOf('\\');
            if (slash >= 0) ext = s[(slash + 1)..];
            int dot = ext.LastIndexOf('.');
            if (dot >= 0 && dot < ext.Length - 1)
            {
                ReadOnlySpan<char> e = ext[(dot + 1)..];
                if (e.Length <= 12 && _extensions is not null && _extensions.TryGet(e, out IgnoreEntry? hit))
                    return hit;
            }
            if (_categories is not null)
            {
                var category = FileCategorizer.CategorizeSpan(
                    dot < 0 || dot >= ext.Length - 1 || ext.Length - dot - 1 > 12
                        ? ReadOnlySpan<char>.Empty : ext[(dot + 1)..], s);
                if (_categories[(int)category] is { } byCategory) return byCategory;
            }
        }

        // Patterns run last because regex matching is the most expensive check.
        foreach (var p in _patterns)
            if (p.IsMatch(s)) return p.Entry;

        return null;
    }
}
