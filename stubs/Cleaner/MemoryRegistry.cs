// Stand-in for the Windows registry behind the cleaner's IInstallRegistry and IRegistryEditor
// seams: an in-memory tree of keys holding string values. Export and import write and read the
// .reg text format reg.exe uses, so a backup is the very file that brings a deleted key back.
using System.Text;
using System.Text.RegularExpressions;
using CydeLix.Engines.Cleaner.Platform;

namespace CydeLix.Stubs.Cleaner;

/// <summary>
/// Keys are kept as a flat, case-insensitive map from full key path to string values; setting a key
/// creates only that exact path, so KeyExists on a parent that holds nothing but subkeys gives
/// false, unlike the Windows registry, which creates the parent keys too.
/// </summary>
public sealed class MemoryRegistry : IInstallRegistry, IRegistryEditor
{
    private const string UninstallRoot = @"\Microsoft\Windows\CurrentVersion\Uninstall\";
    private static readonly Regex ValueLine = new(@"^""((?:[^""\\]|\\.)*)""=""((?:[^""\\]|\\.)*)""$");
    private readonly SortedDictionary<string, Dictionary<string, string>> _keys = new(StringComparer.OrdinalIgnoreCase);

    public void Set(string keyPath, string name, string value)
    {
        lock (_keys) Key(keyPath)[name] = value;
    }

    public IReadOnlyList<UninstallEntry> UninstallEntries()
    {
        lock (_keys)
            return _keys.Where(k => IsUninstallEntry(k.Key)).Select(k => new UninstallEntry(
                k.Key,
                k.Value.GetValueOrDefault("DisplayName"),
                k.Value.GetValueOrDefault("InstallLocation"),
                k.Value.GetValueOrDefault("UninstallString") ?? k.Value.GetValueOrDefault("QuietUninstallString"),
                k.Value.GetValueOrDefault("DisplayIcon"),
                k.Value.GetValueOrDefault("SystemComponent") == "1",
                k.Value.GetValueOrDefault("WindowsInstaller") == "1")).ToArray();
    }

    /// <summary>Service image paths and Run values, the references the Windows reader collects.</summary>
    public IReadOnlyList<string> ReferencedExecutables()
    {
        lock (_keys)
            return _keys.SelectMany(k =>
                    k.Key.Contains(@"\Services\", StringComparison.OrdinalIgnoreCase) ? k.Value.Where(v => v.Key == "ImagePath").Select(v => v.Value)
                    : k.Key.EndsWith(@"\Run", StringComparison.OrdinalIgnoreCase) ? k.Value.Values
                    : Enumerable.Empty<string>())
                .Select(InstallRegistry.ExtractPath).OfType<string>().ToArray();
    }

    public Task ExportAsync(string keyPath, string file, CancellationToken ct)
    {
        var text = new StringBuilder("Windows Registry Editor Version 5.00\r\n");
        lock (_keys)
        {
            var tree = Tree(keyPath).ToArray();
            if (tree.Length == 0) throw new IOException($"The registry key {keyPath} could not be backed up: it does not exist.");
            foreach (var (path, values) in tree)
            {
                text.Append($"\r\n[{path}]\r\n");
                foreach (var v in values) text.Append($"\"{Escape(v.Key)}\"=\"{Escape(v.Value)}\"\r\n");
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, text.ToString(), Encoding.Unicode);
        return Task.CompletedTask;
    }

    public Task ImportAsync(string file, CancellationToken ct)
    {
        string? current = null;
        foreach (var raw in File.ReadAllLines(file))
        {
            var line = raw.Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                current = line[1..^1];
                lock (_keys) Key(current);
            }
            else if (current is not null && ValueLine.Match(line) is { Success: true } m)
            {
                // Only quoted "name"="value" lines are imported; dword:, hex: and @ default-value
                // lines are skipped, whereas reg.exe import applies them.
                Set(current, Unescape(m.Groups[1].Value), Unescape(m.Groups[2].Value));
            }
        }
        return Task.CompletedTask;
    }

    public void DeleteKey(string keyPath)
    {
        lock (_keys)
            foreach (var path in Tree(keyPath).Select(t => t.Path).ToArray()) _keys.Remove(path);
    }

    public bool KeyExists(string keyPath)
    {
        lock (_keys) return _keys.ContainsKey(keyPath);
    }

    private Dictionary<string, string> Key(string keyPath)
    {
        if (!_keys.TryGetValue(keyPath, out var values)) _keys[keyPath] = values = new(StringComparer.OrdinalIgnoreCase);
        return values;
    }

    private IEnumerable<(string Path, Dictionary<string, string> Values)> Tree(string keyPath) =>
        _keys.Where(k => string.Equals(k.Key, keyPath, StringComparison.OrdinalIgnoreCase)
                         || k.Key.StartsWith(keyPath + "\\", StringComparison.OrdinalIgnoreCase))
             .Select(k => (k.Key, k.Value));

    private static bool IsUninstallEntry(string keyPath)
    {
        var at = keyPath.IndexOf(UninstallRoot, StringComparison.OrdinalIgnoreCase);
        return at >= 0 && keyPath.IndexOf('\\', at + UninstallRoot.Length) < 0;
    }

    private static string Escape(string s) => s.Replace(@"\", @"\\").Replace("\"", "\\\"");
    private static string Unescape(string s) => Regex.Replace(s, @"\\(.)", "$1");
}
