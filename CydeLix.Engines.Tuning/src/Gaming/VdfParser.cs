using System.Globalization;
using System.Text;

namespace CydeLix.Engines.Tuning.Gaming;

/// <summary>
/// Reads Steam's text key-value files (libraryfolders.vdf, appmanifest_*.acf): quoted keys, each
/// followed by a quoted value or a braced block; "//" comments; backslash escapes in strings.
/// </summary>
public static class VdfParser
{
    /// <summary>The parts of an app manifest the detector uses.</summary>
    public sealed record SteamManifest(string Name, string InstallDir, long SizeOnDisk, DateTime? LastPlayedUtc);

    /// <summary>A parsed block: keys ignore case, as Steam's own files mix "LastPlayed" and "lastplayed".</summary>
    public sealed class Node : Dictionary<string, object>
    {
        public Node() : base(StringComparer.OrdinalIgnoreCase) { }
        public string? Text(string key) => TryGetValue(key, out var v) ? v as string : null;
        public Node? Block(string key) => TryGetValue(key, out var v) ? v as Node : null;
    }

    public static Node Parse(string text)
    {
        int i = 0;
        return ParseBlock(text, ref i, topLevel: true);
    }

    private static Node ParseBlock(string s, ref int i, bool topLevel)
    {
        var node = new Node();
        while (true)
        {
            var key = NextToken(s, ref i);
            if (key is null || key == "}")
            {
                if (key is null && !topLevel) throw new FormatException("Unexpected end of file inside a block.");
                return node;
            }
            if (key == "{") throw new FormatException("A block has no key.");
            var value = NextToken(s, ref i) ?? throw new FormatException($"Key \"{key}\" has no value.");
            if (value == "{") node[key] = ParseBlock(s, ref i, topLevel: false);
            else if (value == "}") throw new FormatException($"Key \"{key}\" has no value.");
            // A repeated key keeps the first value, as Steam does.
            else node.TryAdd(key, value);
        }
    }

    /// <summary>The next token: a string's contents, "{" or "}", or null at the end of the text.</summary>
    private static string? NextToken(string s, ref int i)
    {
        while (i < s.Length)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '/' && i + 1 < s.Length && s[i + 1] == '/')
            {
                while (i < s.Length && s[i] != '\n') i++;
                continue;
            }
            if (c is '{' or '}') { i++; return c.ToString(); }
            if (c == '"')
            {
                var sb = new StringBuilder();
                i++;
                while (i < s.Length && s[i] != '"')
                {
                    if (s[i] == '\\' && i + 1 < s.Length)
                    {
                        i++;
                        sb.Append(s[i] switch { 'n' => '\n', 't' => '\t', _ => s[i] });
                    }
                    else sb.Append(s[i]);
                    i++;
                }
                if (i >= s.Length) throw new FormatException("Unterminated string.");
                i++;
                return sb.ToString();
            }
            // Unquoted tokens run to the next whitespace or brace.
            int start = i;
            while (i < s.Length && !char.IsWhiteSpace(s[i]) && s[i] is not ('{' or '}' or '"')) i++;
            return s[start..i];
        }
        return null;
    }

    /// <summary>
    /// The library folders listed in libraryfolders.vdf: the current form ("0" { "path" "..." })
    /// and the older one ("1" "D:\\SteamLibrary").
    /// </summary>
    public static IReadOnlyList<string> ParseLibraryFolders(string text)
    {
        var root = Parse(text);
        var folders = root.Block("libraryfolders") ?? throw new FormatException("No libraryfolders block.");
        var list = new List<string>();
        foreach (var (key, value) in folders)
        {
            if (!int.TryParse(key, NumberStyles.None, CultureInfo.InvariantCulture, out _)) continue;
            var path = value is Node n ? n.Text("path") : value as string;
            if (!string.IsNullOrWhiteSpace(path)) list.Add(NormalizePath(path));
        }
        return list;
    }

    /// <summary>An appmanifest_*.acf file's AppState, or null when it names no app.</summary>
    public static SteamManifest? ParseAppManifest(string text)
    {
        var app = Parse(text).Block("AppState");
        if (app is null) return null;
        var name = app.Text("name")?.Trim() ?? "";
        if (name.Length == 0) return null;
        long.TryParse(app.Text("SizeOnDisk"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var size);
        DateTime? lastPlayed = long.TryParse(app.Text("LastPlayed"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var unix) && unix > 0
            ? DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime
            : null;
        return new SteamManifest(name, app.Text("installdir")?.Trim() ?? "", size, lastPlayed);
    }

    /// <summary>
    /// Steam writes paths with forward slashes in the registry and doubled backslashes in its
    /// files; both become one Windows form with no trailing separator ("C:\" keeps its own).
    /// </summary>
    public static string NormalizePath(string path)
    {
        var p = path.Trim().Replace('/', '\\');
        var unc = p.StartsWith(@"\\", StringComparison.Ordinal);
        while (p.Contains(@"\\", StringComparison.Ordinal)) p = p.Replace(@"\\", @"\");
        p = (unc ? @"\" : "") + p.TrimEnd('\\');
        return p.Length == 2 && p[1] == ':' ? p + "\\" : p;
    }
}
