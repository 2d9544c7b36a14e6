/*
 * Probes the local Windows machine: recycle-bin size and emptying per fixed drive, free space per
 * fixed drive, installed-program entries, the executables that the registry or shortcuts still
 * point at, and a runner for hidden console tools. None of the classes keeps state between calls,
 * so each call reads the system afresh. Failures are absorbed as far as the code allows: a drive,
 * registry key or shortcut folder that cannot be read is skipped or logged, and the caller gets a
 * partial list. Empty and RunAsync, by contrast, can throw.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using CydeLix.Core.Logging;

namespace CydeLix.Engines.Cleaner.Platform;

/// <summary>
/// SHQueryRecycleBin / SHEmptyRecycleBin, queried per fixed drive.
/// </summary>
public sealed class Win32RecycleBin : IRecycleBin
{
    /// <summary>
    /// These three flags are combined in Empty so the shell empties the bin without a confirmation
    /// dialog, a progress window or a sound.
    /// </summary>
    private const uint SHERB_NOCONFIRMATION = 0x00000001;
    private const uint SHERB_NOPROGRESSUI = 0x00000002;
    private const uint SHERB_NOSOUND = 0x00000004;
    private const int S_OK = 0;
    private const int E_UNEXPECTED = unchecked((int)0x8000FFFF);

    /// <summary>
    /// Mirrors the shell's SHQUERYRBINFO layout field by field; cbSize must hold the marshalled
    /// size of this struct before the query, which is how the API checks the caller's layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SHQUERYRBINFO
    {
        public int cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    /// <summary>
    /// The W entry points are bound by exact name with Unicode marshalling, so drive roots pass as
    /// UTF-16 strings.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int SHQueryRecycleBinW(string? pszRootPath, ref SHQUERYRBINFO pSHQueryRBInfo);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int SHEmptyRecycleBinW(IntPtr hwnd, string? pszRootPath, uint dwFlags);

    /// <summary>
    /// Returns one entry per ready fixed drive whose query returns S_OK. A drive whose query
    /// returns any other HRESULT is left out without a log entry, and one that throws is logged and
    /// left out, so an empty list can mean no fixed drives or no readable bins.
    /// </summary>
    public IReadOnlyList<RecycleBinInfo> Query()
    {
        var list = new List<RecycleBinInfo>();
        foreach (var drive in SafeDrives())
        {
            try
            {
                var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf<SHQUERYRBINFO>() };
                // drive.Name is the drive root with its trailing separator, such as C:\, and the
                // same string becomes the entry's drive key.
                if (SHQueryRecycleBinW(drive.Name, ref info) == S_OK)
                {
                    // i64Size is the bin's total size in bytes and i64NumItems is its item count,
                    // both for this drive only.
                    list.Add(new RecycleBinInfo(drive.Name, info.i64Size, info.i64NumItems));
                }
            }
            catch (Exception ex)
            {
                Log.Warn($"Recycle bin on {drive.Name} could not be queried: {ex.Message}");
            }
        }

        return list;
    }

    /// <summary>
    /// Empties the bin of one drive root, such as C:\, with no UI. Any HRESULT other than success
    /// or the empty-bin code becomes an IOException that carries the code as eight hex digits.
    /// </summary>
    public void Empty(string driveRoot)
    {
        // E_UNEXPECTED means an empty bin on this drive; treat it as the idempotent no-op it is.
        var hr = SHEmptyRecycleBinW(IntPtr.Zero, driveRoot, SHERB_NOCONFIRMATION | SHERB_NOPROGRESSUI | SHERB_NOSOUND);
        if (hr != S_OK && hr != E_UNEXPECTED)
        {
            throw new IOException($"The Recycle Bin on {driveRoot} could not be emptied (HRESULT 0x{hr:X8}).");
        }
    }

    /// <summary>
    /// Lazily yields the ready fixed drives. The ok flag exists because C# forbids yield return
    /// inside a try block that has a catch clause, so the test and the yield are split. If listing
    /// the drives fails the sequence is simply empty, and a drive whose IsReady or DriveType throws
    /// is skipped.
    /// </summary>
    private static IEnumerable<DriveInfo> SafeDrives()
    {
        DriveInfo[] drives;
        try
        {
            drives = DriveInfo.GetDrives();
        }
        catch
        {
            yield break;
        }

        foreach (var d in drives)
        {
            bool ok;
            try
            {
                ok = d.IsReady && d.DriveType == DriveType.Fixed;
            }
            catch
            {
                ok = false;
            }

            if (ok)
            {
                yield return d;
            }
        }
    }
}

/// <summary>
/// Reports free and total bytes for each ready fixed drive. A drive whose properties throw, such as
/// one that goes offline between the listing and the read, is dropped with no log entry. A failure
/// of the listing itself is logged and yields an empty list.
/// </summary>
public sealed class DriveProbe : IDriveProbe
{
    public IReadOnlyList<DriveSpace> GetDrives()
    {
        var list = new List<DriveSpace>();
        try
        {
            foreach (var d in DriveInfo.GetDrives())
            {
                try
                {
                    if (!d.IsReady || d.DriveType != DriveType.Fixed)
                    {
                        continue;
                    }

                    // AvailableFreeSpace is the space usable by the current user, which can be
                    // less than the drive's total free space when quotas apply.
                    list.Add(new DriveSpace(d.Name, d.AvailableFreeSpace, d.TotalSize));
                }
                catch
                {
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"Drives could not be listed: {ex.Message}");
        }

        return list;
    }
}

/// <summary>Uninstall registry (64- and 32-bit views, machine and user) and service image paths.</summary>
public sealed partial class InstallRegistry : IInstallRegistry
{
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string Wow64UninstallKey = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>
    /// Reads four sources in a fixed order into one list: machine 64-bit, machine WOW6432Node,
    /// user, then user WOW6432Node. Nothing is deduplicated, so a program registered in two places
    /// yields two entries with distinct KeyPath values.
    /// </summary>
    public IReadOnlyList<UninstallEntry> UninstallEntries()
    {
        var result = new List<UninstallEntry>();
        Read(RegistryHive.LocalMachine, RegistryView.Registry64, UninstallKey, @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", result);
        Read(RegistryHive.LocalMachine, RegistryView.Registry64, Wow64UninstallKey, @"HKLM\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall", result);
        Read(RegistryHive.CurrentUser, RegistryView.Registry64, UninstallKey, @"HKCU\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", result);
        Read(RegistryHive.CurrentUser, RegistryView.Registry64, Wow64UninstallKey, @"HKCU\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall", result);
        return result;
    }

    /// <summary>
    /// Appends to into rather than returning, so one shared list accumulates all four sources. A
    /// missing key returns quietly, and an unreadable root is logged with its display path.
    /// </summary>
    private static void Read(
        RegistryHive hive, RegistryView view, string subKey, string display, List<UninstallEntry> into)
    {
        try
        {
            // The 64-bit view is forced so that a 32-bit process is not redirected; the 32-bit
            // entries are reached through the explicit WOW6432Node path instead.
            using var root = RegistryKey.OpenBaseKey(hive, view).OpenSubKey(subKey);
            if (root is null)
            {
                return;
            }

            foreach (var sub in root.GetSubKeyNames())
            {
                try
                {
                    // A subkey that cannot be opened is skipped. The catch below also drops the
                    // whole entry, with no log, if SystemComponent or WindowsInstaller holds a
                    // value Convert.ToInt32 rejects, such as non-numeric text.
                    using var key = root.OpenSubKey(sub);
                    if (key is null)
                    {
                        continue;
                    }

                    // KeyPath joins the hive-qualified key path with the subkey name, so it stays
                    // unique across the four sources even when two carry the same subkey name.
                    into.Add(new UninstallEntry(
                        KeyPath: $"{display}\\{sub}",
                        DisplayName: key.GetValue("DisplayName") as string,
                        InstallLocation: key.GetValue("InstallLocation") as string,
                        UninstallString: key.GetValue("UninstallString") as string
                            ?? key.GetValue("QuietUninstallString") as string,
                        DisplayIcon: key.GetValue("DisplayIcon") as string,
                        IsSystemComponent: Convert.ToInt32(key.GetValue("SystemComponent", 0)) == 1,
                        IsWindowsInstaller: Convert.ToInt32(key.GetValue("WindowsInstaller", 0)) == 1));
                }
                catch
                {
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"{display} could not be read: {ex.Message}");
        }
    }

    /// <summary>
    /// Gathers paths named by launch points in this order: service image paths, Run and RunOnce
    /// values, App Paths executables and folders, and shortcut targets. Paths are added as found,
    /// with no deduplication or existence check. Each source fails on its own, so one unreadable
    /// key or folder loses only its own paths.
    /// </summary>
    public IReadOnlyList<string> ReferencedExecutables()
    {
        var result = new List<string>();

        try
        {
            using var services = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SYSTEM\CurrentControlSet\Services");
            if (services is not null)
            {
                foreach (var name in services.GetSubKeyNames())
                {
                    try
                    {
                        using var key = services.OpenSubKey(name);
                        // ImagePath forms such as \SystemRoot\System32\drivers\x.sys or a quoted
                        // exe followed by arguments are normalised by ExtractPath. A service with
                        // no ImagePath gives null and is skipped.
                        if (ExtractPath(key?.GetValue("ImagePath") as string) is { } p)
                        {
                            result.Add(p);
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"Services could not be read: {ex.Message}");
        }

        // Autoruns: remnants a persistence entry still points at are never debris.
        string[] runKeys =
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce",
        };

        // Both hives are read through both registry views, so Run keys kept in the 32-bit view are
        // covered as well as the 64-bit ones.
        foreach (var (hive, path) in new[]
                 {
                     (RegistryHive.LocalMachine, runKeys[0]), (RegistryHive.LocalMachine, runKeys[1]),
                     (RegistryHive.CurrentUser, runKeys[0]), (RegistryHive.CurrentUser, runKeys[1]),
                 })
        {
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using var key = RegistryKey.OpenBaseKey(hive, view).OpenSubKey(path);
                    if (key is null)
                    {
                        continue;
                    }

                    // Each value under a Run key is one command line. The value name is ignored,
                    // and only the path ExtractPath finds in the data is kept.
                    foreach (var name in key.GetValueNames())
                    {
                        if (ExtractPath(key.GetValue(name) as string) is { } p)
                        {
                            result.Add(p);
                        }
                    }
                }
                catch
                {
                }
            }
        }

        // App Paths: many installers delete their Run value as soon as they have launched once,
        // so a missing autorun is not evidence of a remnant; this catches the rest.
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
        {
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using var root = RegistryKey.OpenBaseKey(hive, view)
                        .OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths");
                    if (root is null)
                    {
                        continue;
                    }

                    foreach (var app in root.GetSubKeyNames())
                    {
                        try
                        {
                            using var key = root.OpenSubKey(app);
                            // The unnamed default value of an App Paths subkey holds the
                            // executable, possibly quoted and possibly followed by arguments.
                            if (ExtractPath(key?.GetValue(null) as string) is { } exe)
                            {
                                result.Add(exe);
                            }

                            if (key?.GetValue("Path") is string folder && !string.IsNullOrWhiteSpace(folder))
                            {
                                // The folder is trimmed of spaces and surrounding quotes, loses
                                // trailing backslashes and semicolons, is expanded, then gets
                                // exactly one trailing backslash: a quoted C:\Tools\App\; becomes
                                // C:\Tools\App\.
                                result.Add(Environment.ExpandEnvironmentVariables(folder.Trim().Trim('"').TrimEnd('\\', ';')) + "\\");
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
            }
        }

        // Shortcuts: what the Start menu Programs folders or the desktops still point at
        // (a shortcut to an executable is the user's own reference to it).
        string?[] roots =
        {
            Environment.GetEnvironmentVariable("ProgramData") is { Length: > 0 } pd ? Path.Combine(pd, @"Microsoft\Windows\Start Menu\Programs") : null,
            Environment.GetEnvironmentVariable("APPDATA") is { Length: > 0 } ad ? Path.Combine(ad, @"Microsoft\Windows\Start Menu\Programs") : null,
            Environment.GetEnvironmentVariable("USERPROFILE") is { Length: > 0 } up ? Path.Combine(up, "Desktop") : null,
            Environment.GetEnvironmentVariable("PUBLIC") is { Length: > 0 } pb ? Path.Combine(pb, "Desktop") : null,
        };

        // A root whose variable is unset or empty is null and is skipped, as is a folder that does
        // not exist.
        foreach (var sc in roots)
        {
            if (sc is null || !Directory.Exists(sc))
            {
                continue;
            }

            try
            {
                // Recursion stops six levels down and reparse points are skipped, so junctions
                // cannot loop the walk; inaccessible folders are passed over instead of throwing.
                foreach (var lnk in Directory.EnumerateFiles(sc, "*.lnk", new EnumerationOptions
                {
                    RecurseSubdirectories = true,
                    IgnoreInaccessible = true,
                    AttributesToSkip = FileAttributes.ReparsePoint,
                    MaxRecursionDepth = 6,
                }))
                {
                    if (ShortcutParser.TryGetTarget(lnk) is { } target)
                    {
                        result.Add(target);
                    }
                }
            }
            catch (Exception ex)
            {
                // Enumeration is lazy, so an error can arrive partway through the walk. Targets
                // already added from this root are kept, the remaining roots are still scanned,
                // and the error is logged only at Debug level.
                Log.Debug($"Shortcuts under {sc} could not be read: {ex.Message}");
            }
        }

        return result;
    }

    /// <summary>
    /// Pulls the executable a command line launches: resolves \SystemRoot\ and the
    /// System32 shorthand, then takes the quoted path or everything up to the first argument
    /// gap. Null when the value is not a filesystem path (MSI GUIDs, bare words).
    /// </summary>
    public static string? ExtractPath(string? command)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            return null;
        }

        var value = command.Trim();
        // Strips the NT object-manager prefix some service paths carry, so \??\C:\Tools\svc.exe
        // becomes C:\Tools\svc.exe.
        if (value.StartsWith(@"\??\", StringComparison.Ordinal))
        {
            value = value[4..];
        }

        if (value.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase))
        {
            // value[11..] keeps the backslash that ends the 12-character \SystemRoot\ prefix, so
            // \SystemRoot\System32\drivers\x.sys with windir C:\Windows becomes
            // C:\Windows\System32\drivers\x.sys. If windir is unset, the result starts with a
            // backslash and the regex rejects it.
            value = Environment.GetEnvironmentVariable("windir") + value[11..];
        }
        else if (value.StartsWith(@"System32\", StringComparison.OrdinalIgnoreCase))
        {
            // The relative System32\ form is rooted at windir, and C:\Windows is used when windir
            // is unset.
            value = Path.Combine(Environment.GetEnvironmentVariable("windir") ?? @"C:\Windows", value);
        }

        // Expansion runs after the prefix handling, so a value such as
        // %SystemRoot%\System32\svchost.exe -k netsvcs also becomes a drive-letter path.
        value = Environment.ExpandEnvironmentVariables(value);
        var m = PathInCommand().Match(value);
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>
    /// Matches only drive-letter paths that end in one of the listed extensions. The lazy body
    /// stops at the first such extension that is followed by a quote, space, comma or end of text.
    /// Unquoted C:\Program Files\App\app.exe -x yields C:\Program Files\App\app.exe, while a bare
    /// MsiExec.exe command or a UNC path yields null.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(
        @"^\s*""?([A-Za-z]:\\[^""<>|*?]*?\.(?:exe|dll|sys|msi|bat|cmd|com|scr|cpl))(?:""|\s|,|$)",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex PathInCommand();
}

/// <summary>
/// Runs external tools with no visible window and captured output, bounded by a timeout.
/// </summary>
public sealed class HiddenCommandRunner : ICommandRunner
{
    /// <summary>
    /// Starts the tool and waits until it exits, the caller cancels or the timeout passes,
    /// whichever comes first, then returns the exit code with stdout and stderr combined. A start
    /// failure, such as a missing file, is not caught and reaches the caller. The timeout goes to
    /// CancelAfter, so TimeSpan.Zero cancels at once and Timeout.InfiniteTimeSpan disables it.
    /// </summary>
    public async Task<CommandResult> RunAsync(
        string fileName, string arguments, TimeSpan timeout, CancellationToken ct)
    {
        // UseShellExecute must be false for stream redirection and CreateNoWindow to take effect.
        var info = new ProcessStartInfo(fileName, arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = false,
        };

        using var process = new Process { StartInfo = info };
        var output = new System.Text.StringBuilder();
        // gate serialises the two handlers, which can run at the same time, and the final reads of
        // output.
        var gate = new object();
        // Both streams feed one buffer in arrival order. A null Data marks the end of a stream and
        // is ignored.
        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data is null)
            {
                return;
            }

            lock (gate)
            {
                // Lines are appended only while the buffer holds fewer than 524,288 characters, so
                // the last accepted line can push it past that. For example, at 524,000 characters
                // a 1,000-character line is still kept, and every later line is dropped.
                if (output.Length < 512 * 1024)
                {
                    output.AppendLine(e.Data);
                }
            }
        };
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is null)
            {
                return;
            }

            lock (gate)
            {
                if (output.Length < 512 * 1024)
                {
                    output.AppendLine(e.Data);
                }
            }
        };

        process.Start();
        // Reading starts right after Start, so a tool that writes a lot cannot fill its pipe and
        // block before the wait begins.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        // The linked source fires on either the caller's token or the timer, so the catch below
        // has to tell the two apart.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeout);
        try
        {
            await process.WaitForExitAsync(timeoutCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try
            {
                // Killing the whole tree also stops child processes the tool started. A kill that
                // fails, for instance because the process has already exited, is ignored.
                process.Kill(entireProcessTree: true);
            }
            catch
            {
            }

            // Caller cancellation wins even when the timeout also fired: the
            // OperationCanceledException is rethrown rather than reported as a timeout.
            if (ct.IsCancellationRequested)
            {
                throw;
            }

            lock (gate)
            {
                // A timeout returns exit code -1 with whatever output arrived before the kill.
                return new CommandResult(-1, output.ToString(), TimedOut: true);
            }
        }

        // Drain async output handlers before reading the exit code.
        try
        {
            // A failure of this wait is ignored so that the exit code is still read below.
            process.WaitForExit();
        }
        catch
        {
        }

        lock (gate)
        {
            return new CommandResult(process.ExitCode, output.ToString(), TimedOut: false);
        }
    }
}
