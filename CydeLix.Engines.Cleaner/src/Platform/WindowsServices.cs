/*
 * Supplies two cached views of the local machine. WindowsEnvironmentResolver turns a named folder
 * variable into root paths from shell known folders, Steam's registry keys and library file, or
 * plain environment variables. It caches the known-folder and Steam results in a dictionary keyed
 * by name, ignoring case. ProcessProbe keeps two snapshots behind one lock: running process names,
 * rebuilt once older than two seconds, and executable paths, rebuilt once older than ten.
 * Unreadable sources give empty results rather than exceptions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using CydeLix.Core.Logging;

namespace CydeLix.Engines.Cleaner.Platform;

/// <summary>
/// Resolves known Windows folders the way Explorer does (SHGetKnownFolderPath), so redirected
/// locations such as a relocated Downloads folder still count as known.
/// </summary>
public sealed partial class WindowsEnvironmentResolver : IEnvironmentResolver
{
    private static readonly Guid FolderIdDownloads = new("374DE290-123F-4565-9164-39C4925E467B");
    private static readonly Guid FolderIdLocalAppDataLow = new("A520A1A4-1780-4FF6-BD18-167343C5AF16");

    /// <summary>
    /// Keyed by the variable as the caller spelled it, compared ignoring case. Each value holds
    /// when it was resolved and the roots found.
    /// </summary>
    private readonly ConcurrentDictionary<string, (DateTime At, IReadOnlyList<string> Roots)> _cache
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The name is matched ignoring case through ToUpperInvariant. Known folders never expire once
    /// cached, Steam entries are rebuilt after SteamTtl, and PROGRAMFILES(X86) or any other name is
    /// read from the environment on every call. Each result holds zero or one root, except
    /// STEAMLIBS, which may hold several.
    /// </summary>
    public IReadOnlyList<string> Resolve(string variable)
    {
        return variable.ToUpperInvariant() switch
        {
            "DOWNLOADS" => Cached(variable, TimeSpan.MaxValue, () => One(KnownFolder(FolderIdDownloads) ?? Combine(Env("USERPROFILE"), "Downloads"))),
            "LOCALAPPDATALOW" => Cached(variable, TimeSpan.MaxValue, () => One(KnownFolder(FolderIdLocalAppDataLow) ?? Combine(Env("USERPROFILE"), "AppData\\LocalLow"))),
            "STEAM" => Cached(variable, SteamTtl, () => One(SteamRoot())),
            "STEAMLIBS" => Cached(variable, SteamTtl, SteamLibraries),
            "PROGRAMFILES(X86)" => One(Env("ProgramFiles(x86)")),
            _ => One(Env(variable)),
        };
    }

    /// <summary>
    /// TimeSpan.MaxValue is checked before any subtraction and means never refresh. A factory
    /// exception is logged and cached as an empty list just like a success, so it stands until the
    /// TTL passes. The lookup and the store are not one atomic step, so concurrent callers may each
    /// run the factory, and the last write remains.
    /// </summary>
    private IReadOnlyList<string> Cached(string key, TimeSpan ttl, Func<IReadOnlyList<string>> factory)
    {
        if (_cache.TryGetValue(key, out var hit) && (ttl == TimeSpan.MaxValue || DateTime.UtcNow - hit.At < ttl))
        {
            return hit.Roots;
        }

        IReadOnlyList<string> roots;
        try
        {
            roots = factory();
        }
        catch (Exception ex)
        {
            Log.Warn($"Environment variable {key} could not be resolved: {ex.Message}");
            roots = Array.Empty<string>();
        }

        _cache[key] = (DateTime.UtcNow, roots);
        return roots;
    }

    private static string? Env(string name)
    {
        var value = Environment.GetEnvironmentVariable(name);
        // Blank values count as unset. Trailing backslashes are trimmed so no root ends with a
        // separator, e.g. C:\Program Files\ becomes C:\Program Files.
        return string.IsNullOrWhiteSpace(value) ? null : value.TrimEnd('\\');
    }

    private static string? Combine(string? a, string b) => a is null ? null : Path.Combine(a, b);

    private static IReadOnlyList<string> One(string? value) => value is null ? Array.Empty<string>() : new[] { value };

    /// <summary>
    /// Returns the current user's path (flags 0, no token) without a trailing backslash. It returns
    /// null on a failed HRESULT, a null pointer or any exception, leaving the caller's fallback to
    /// apply.
    /// </summary>
    private static string? KnownFolder(Guid id)
    {
        try
        {
            if (SHGetKnownFolderPath(id, 0, IntPtr.Zero, out var ptr) != 0 || ptr == IntPtr.Zero)
            {
                return null;
            }

            try
            {
                return Marshal.PtrToStringUni(ptr)?.TrimEnd('\\');
            }
            finally
            {
                // The shell allocates the string with the COM task allocator, so it is freed with
                // FreeCoTaskMem even if the conversion throws.
                Marshal.FreeCoTaskMem(ptr);
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Tries the per-user SteamPath first, then the machine InstallPath in the 32-bit view. A
    /// lookup that fails or is empty falls through to the next, and null means neither one gave a
    /// path.
    /// </summary>
    private static string? SteamRoot()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            if (key?.GetValue("SteamPath") is string sp && !string.IsNullOrWhiteSpace(sp))
            {
                // Forward slashes are converted and the path is normalised, so c:/program files
                // (x86)/steam becomes c:\program files (x86)\steam.
                return Path.GetFullPath(sp.Replace('/', '\\')).TrimEnd('\\');
            }
        }
        catch
        {
        }

        try
        {
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                .OpenSubKey(@"SOFTWARE\Valve\Steam");
            if (key?.GetValue("InstallPath") is string ip && !string.IsNullOrWhiteSpace(ip))
            {
                return Path.GetFullPath(ip).TrimEnd('\\');
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// The Steam root always comes first. Each path entry in libraryfolders.vdf is unescaped and
    /// added once, ignoring case, and only if the folder exists. A missing file gives the root
    /// alone, and a read failure is logged and also leaves the root alone.
    /// </summary>
    private static IReadOnlyList<string> SteamLibraries()
    {
        var root = SteamRoot();
        if (root is null)
        {
            return Array.Empty<string>();
        }

        var libs = new List<string>(4) { root };
        var vdf = Path.Combine(root, "steamapps", "libraryfolders.vdf");
        try
        {
            if (File.Exists(vdf))
            {
                foreach (Match m in LibraryPath().Matches(File.ReadAllText(vdf)))
                {
                    // Backslashes in the file are doubled, so a captured D:\\SteamLibrary becomes
                    // D:\SteamLibrary.
                    var p = m.Groups[1].Value.Replace(@"\\", @"\").Replace('/', '\\').TrimEnd('\\');
                    if (p.Length > 0 && !libs.Contains(p, StringComparer.OrdinalIgnoreCase) && Directory.Exists(p))
                    {
                        libs.Add(p);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"Steam libraryfolders.vdf could not be read: {ex.Message}");
        }

        return libs;
    }

    /// <summary>
    /// Captures the quoted value that follows each quoted "path" key.
    /// </summary>
    [GeneratedRegex(@"""path""\s*""([^""]+)""", RegexOptions.IgnoreCase)]
    private static partial Regex LibraryPath();

    private static readonly TimeSpan SteamTtl = TimeSpan.FromMinutes(5);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int SHGetKnownFolderPath(
        [MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr ppszPath);
}

/// <summary>
/// Snapshot of the running processes by name, refreshed at most every two seconds. A cheap name match
/// is enough: rules are manufacturer or tool specific and gate destructive patterns, so a false
/// "busy" simply defers the rule, while a false "idle" could pull files out from under a tool.
/// </summary>
public sealed class ProcessProbe : IProcessProbe
{
    /// <summary>
    /// _gate guards both snapshots and their timestamps, so while one snapshot is being rebuilt,
    /// callers of the other wait.
    /// </summary>
    private readonly object _gate = new();
    private HashSet<string> _names = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// MinValue makes the first call refresh, since the elapsed time is then far past either limit.
    /// </summary>
    private DateTime _namesAt = DateTime.MinValue;
    private IReadOnlyList<string> _paths = Array.Empty<string>();
    private DateTime _pathsAt = DateTime.MinValue;

    /// <summary>
    /// Matches against Process.ProcessName, which carries no .exe extension, ignoring case, so
    /// callers pass notepad, not notepad.exe.
    /// </summary>
    public bool IsRunning(string processName)
    {
        lock (_gate)
        {
            if (DateTime.UtcNow - _namesAt > TimeSpan.FromSeconds(2))
            {
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    foreach (var p in Process.GetProcesses())
                    {
                        try
                        {
                            names.Add(p.ProcessName);
                        }
                        catch
                        {
                        }
                        finally
                        {
                            // Each Process is disposed whether or not its name could be read,
                            // which releases its handle.
                            p.Dispose();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn($"Process list unavailable: {ex.Message}");
                }

                // A failed listing still replaces the snapshot with an empty set and restarts the
                // two-second window, so every name reads as not running until the next rebuild.
                _names = names;
                _namesAt = DateTime.UtcNow;
            }

            return _names.Contains(processName);
        }
    }

    /// <summary>
    /// Full paths of every running process whose image can be read. Reading images needs
    /// permission over some processes; those are skipped. Cached for ten seconds.
    /// </summary>
    public IReadOnlyList<string> RunningExecutablePaths()
    {
        lock (_gate)
        {
            // Within the window, every caller gets the same list instance.
            if (DateTime.UtcNow - _pathsAt <= TimeSpan.FromSeconds(10))
            {
                return _paths;
            }

            var paths = new List<string>();
            try
            {
                foreach (var p in Process.GetProcesses())
                {
                    try
                    {
                        var file = p.MainModule?.FileName;
                        if (!string.IsNullOrEmpty(file))
                        {
                            paths.Add(file);
                        }
                    }
                    catch
                    {
                    }
                    finally
                    {
                        p.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn($"Process paths unavailable: {ex.Message}");
            }

            // As with the names, a failed listing caches an empty list for the full ten seconds.
            _paths = paths;
            _pathsAt = DateTime.UtcNow;
            return _paths;
        }
    }
}
