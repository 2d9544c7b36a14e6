/*
 * Answers local-machine questions for the guide and suggestion interfaces: whether paths exist,
 * folder and file listings, file text, environment variables, registry values and shell known
 * folders. Each filesystem method first turns away paths that IgnorePaths.IsRemote flags, and all
 * but the environment lookup catch exceptions so failures come back as false, null or an empty
 * list. The methods share no state, so they can be called in any order.
 */
using System.Runtime.InteropServices;
using CydeLix.Core.Ignore;

namespace CydeLix.Engines.Safety;

/// <summary>
/// Real-machine probe. Touches the filesystem, registry, environment, and the shell.
/// Remote paths are never probed, and every failure is reported as "absent".
/// </summary>
internal sealed class MachineGuideProbe : IGuideProbe, ISuggestionProbe
{
    /// <summary>
    /// The return value is an HRESULT where zero means success, and the returned string is
    /// allocated with CoTaskMemAlloc, so the caller frees it.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = true)]
    private static extern int SHGetKnownFolderPath(
        [MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, nint hToken, out nint ppszPath);

    public bool DirExists(string path)
    {
        try { return !IgnorePaths.IsRemote(path) && Directory.Exists(path); } catch { return false; }
    }

    public bool FileExists(string path)
    {
        try { return !IgnorePaths.IsRemote(path) && File.Exists(path); } catch { return false; }
    }

    public string? ReadText(string path)
    {
        try
        {
            // The existence check and the read are separate, so a file removed between them
            // throws, is caught, and also gives null.
            return IgnorePaths.IsRemote(path) || !File.Exists(path) ? null : File.ReadAllText(path);
        }
        catch { return null; }
    }

    public IReadOnlyList<string> Directories(string path, int max)
    {
        try
        {
            // Take(max) stops the lazy enumeration early, so at most max entries are read; a max
            // of zero gives an empty list.
            return IgnorePaths.IsRemote(path) ? [] : Directory.EnumerateDirectories(path).Take(max).ToList();
        }
        catch { return []; }
    }

    public IReadOnlyList<string> Files(string path, string pattern, int max)
    {
        try
        {
            return IgnorePaths.IsRemote(path) ? [] : Directory.EnumerateFiles(path, pattern).Take(max).ToList();
        }
        catch { return []; }
    }

    public string? Env(string name)
    {
        var value = Environment.GetEnvironmentVariable(name);
        // Blank or whitespace-only values count as unset, so callers only need a null check.
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// Non-string values such as DWORDs become null through the as cast.
    /// </summary>
    public string? RegistryString(bool localMachine, string subKey, string name)
        => RegistryValue(localMachine, subKey, name) as string;

    public object? RegistryValue(bool localMachine, string subKey, string name)
    {
        try
        {
            // A missing sub-key makes OpenSubKey return null, which the null-conditional turns
            // into a null value.
            using var key = (localMachine ? Microsoft.Win32.Registry.LocalMachine : Microsoft.Win32.Registry.CurrentUser)
                .OpenSubKey(subKey);
            return key?.GetValue(name);
        }
        catch { return null; }
    }

    /// <summary>
    /// Enumerates sub-key names of a single named key.
    /// </summary>
    public IReadOnlyList<string> RegistrySubKeys(bool localMachine, string subKey)
    {
        try
        {
            using var key = (localMachine ? Microsoft.Win32.Registry.LocalMachine : Microsoft.Win32.Registry.CurrentUser)
                .OpenSubKey(subKey);
            return key?.GetSubKeyNames() ?? Array.Empty<string>();
        }
        catch { return Array.Empty<string>(); }
    }

    public bool HasContent(string dir)
    {
        // Any() stops after the first entry, so a large folder is not listed in full.
        try { return !IgnorePaths.IsRemote(dir) && Directory.EnumerateFileSystemEntries(dir).Any(); }
        catch { return false; }
    }

    /// <summary>
    /// Known-folder GUID lookup. Returns null when the folder cannot be resolved.
    /// </summary>
    public string? KnownFolder(Guid folderId)
    {
        var ptr = IntPtr.Zero;
        try
        {
            // Zero flags and a null token ask for the current user's path; a failing HRESULT or
            // null pointer counts as unresolved.
            if (SHGetKnownFolderPath(folderId, 0, IntPtr.Zero, out ptr) != 0 || ptr == IntPtr.Zero)
                return null;
            return Marshal.PtrToStringUni(ptr);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or SEHException)
        {
            return null;
        }
        finally
        {
            // The buffer is freed whenever a pointer came back, after the string has been copied.
            if (ptr != IntPtr.Zero)
                Marshal.FreeCoTaskMem(ptr);
        }
    }
}
