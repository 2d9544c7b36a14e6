/*
 * Gives the suggestion engine read-only access to folders, files, environment variables and the
 * registry, with no state shared between calls. Each method that takes a path first asks
 * IgnorePaths.IsRemote, which also answers true when its own checks throw, so network locations
 * are not read. Any exception becomes an empty answer: false, null or an empty list.
 */
using Microsoft.Win32;

namespace CydeLix.Core.Ignore;

/// <summary>Reads the real machine for the suggestion engine. Remote paths and failures give empty answers.</summary>
internal sealed class MachineProbe : ISuggestionProbe
{
    public bool DirExists(string path)
    {
        try { return !IgnorePaths.IsRemote(path) && Directory.Exists(path); }
        catch { return false; }
    }

    public string? ReadText(string path)
    {
        try { return !IgnorePaths.IsRemote(path) && File.Exists(path) ? File.ReadAllText(path) : null; }
        catch { return null; }
    }

    public IReadOnlyList<string> Directories(string path, int max)
    {
        try
        {
            // Take(max) stops the lazy enumeration early, and ToList runs it inside the try so
            // errors raised while listing are caught too.
            return IgnorePaths.IsRemote(path)
                ? Array.Empty<string>()
                : Directory.EnumerateDirectories(path).Take(max).ToList();
        }
        catch { return Array.Empty<string>(); }
    }

    public IReadOnlyList<string> Files(string path, string pattern, int max)
    {
        try
        {
            return IgnorePaths.IsRemote(path)
                ? Array.Empty<string>()
                : Directory.EnumerateFiles(path, pattern).Take(max).ToList();
        }
        catch { return Array.Empty<string>(); }
    }

    public string? Env(string name)
    {
        string? v = Environment.GetEnvironmentVariable(name);
        // Blank or whitespace-only values are treated the same as an unset variable.
        return string.IsNullOrWhiteSpace(v) ? null : v;
    }

    public string? RegistryString(bool localMachine, string subKey, string name)
    {
        try
        {
            using RegistryKey? k = (localMachine ? Registry.LocalMachine : Registry.CurrentUser).OpenSubKey(subKey);
            // A value of another registry type, such as a DWORD, gives null through the as cast.
            return k?.GetValue(name) as string;
        }
        catch { return null; }
    }

    public IReadOnlyList<string> RegistrySubKeys(bool localMachine, string subKey)
    {
        try
        {
            using RegistryKey? k = (localMachine ? Registry.LocalMachine : Registry.CurrentUser).OpenSubKey(subKey);
            return k is null ? Array.Empty<string>() : k.GetSubKeyNames();
        }
        catch { return Array.Empty<string>(); }
    }

    public bool HasContent(string dir)
    {
        // Any() stops at the first entry, so a large folder is not listed in full.
        try { return !IgnorePaths.IsRemote(dir) && Directory.EnumerateFileSystemEntries(dir).Any(); }
        catch { return false; }
    }
}
