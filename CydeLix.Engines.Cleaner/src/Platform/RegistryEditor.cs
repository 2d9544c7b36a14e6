/*
 * Backs up registry keys to .reg files and restores them by running reg.exe through the injected
 * command runner with the /reg:64 flag, and deletes or probes keys directly through the
 * Microsoft.Win32 API in the 64-bit view. Every public method first parses its path into a hive
 * and subkey with Split, which accepts short or long hive names. Export and import turn a timeout
 * or a nonzero exit code into an IOException that quotes the tail of reg.exe's output.
 */
using System.IO;
using Microsoft.Win32;

namespace CydeLix.Engines.Cleaner.Platform;

/// <summary>Backs up and restores registry keys through reg.exe and deletes them, targeting the native 64-bit view.</summary>
public sealed class RegistryEditor : IRegistryEditor
{
    private readonly ICommandRunner _runner;

    public RegistryEditor(ICommandRunner runner) => _runner = runner;

    /// <summary>
    /// Uses the conventional Windows folder when the windir variable is unset.
    /// </summary>
    private static string RegExe => Path.Combine(Environment.GetEnvironmentVariable("windir") ?? @"C:\Windows", "System32", "reg.exe");

    public async Task ExportAsync(string keyPath, string file, CancellationToken ct)
    {
        // Creates the backup folder first so the export has a directory to write into.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var result = await _runner.RunAsync(RegExe, $"export {Quote(keyPath)} {Quote(file)} /y /reg:64", TimeSpan.FromSeconds(60), ct).ConfigureAwait(false);
        // A zero exit code is not enough on its own: the backup file must also exist afterwards.
        if (result.TimedOut || result.ExitCode != 0 || !File.Exists(file))
        {
            throw new IOException($"The registry key {keyPath} could not be backed up: {Tail(result.Output)}");
        }
    }

    public async Task ImportAsync(string file, CancellationToken ct)
    {
        var result = await _runner.RunAsync(RegExe, $"import {Quote(file)} /reg:64", TimeSpan.FromSeconds(60), ct).ConfigureAwait(false);
        if (result.TimedOut || result.ExitCode != 0)
        {
            throw new IOException($"The registry backup {Path.GetFileName(file)} could not be imported: {Tail(result.Output)}");
        }
    }

    public void DeleteKey(string keyPath)
    {
        var (hive, subKey) = Split(keyPath);
        var sep = subKey.LastIndexOf('\\');
        // For "HKLM\Software", subKey is "Software" and sep is -1, so it is refused; for
        // "HKLM\Software\X", sep is 8, the parent is "Software" and the deleted child is "X".
        if (sep <= 0)
        {
            throw new ArgumentException("Refusing to delete a top-level registry key.", nameof(keyPath));
        }
        using var hiveKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        using var parentKey = hiveKey.OpenSubKey(subKey[..sep], writable: true) ?? throw new IOException($"The registry key {keyPath} does not exist.");
        // A missing child is ignored, so deleting an already deleted key succeeds, while a missing
        // parent throws on the previous line.
        parentKey.DeleteSubKeyTree(subKey[(sep + 1)..], throwOnMissingSubKey: false);
    }

    public bool KeyExists(string keyPath)
    {
        try
        {
            var (hive, subKey) = Split(keyPath);
            using var hiveKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            using var found = hiveKey.OpenSubKey(subKey);
            return found is not null;
        }
        catch
        {
            // Any failure, including an unsupported hive or a denied access, is reported as
            // absent.
            return false;
        }
    }

    private static (RegistryHive Hive, string SubKey) Split(string keyPath)
    {
        var sep = keyPath.IndexOf('\\');
        if (sep < 0)
        {
            throw new ArgumentException("Registry path must include a hive.", nameof(keyPath));
        }
        // Hive names are matched case-insensitively, so "hkcu\X" maps to CurrentUser.
        var hive = keyPath[..sep].ToUpperInvariant() switch
        {
            "HKLM" or "HKEY_LOCAL_MACHINE" => RegistryHive.LocalMachine,
            "HKCU" or "HKEY_CURRENT_USER" => RegistryHive.CurrentUser,
            "HKU" or "HKEY_USERS" => RegistryHive.Users,
            "HKCR" or "HKEY_CLASSES_ROOT" => RegistryHive.ClassesRoot,
            _ => throw new ArgumentException($"Unsupported registry hive in {keyPath}.", nameof(keyPath)),
        };
        return (hive, keyPath[(sep + 1)..]);
    }

    private static string Quote(string value)
    {
        // Embedded quotes are rejected rather than escaped, because they would break the argument
        // string. A null value becomes an empty quoted pair.
        if (value is not null && value.Contains('"'))
        {
            throw new ArgumentException("Command arguments must not contain quotation marks.", nameof(value));
        }
        return $"\"{value}\"";
    }

    private static string Tail(string s)
    {
        s = s.Trim();
        // Only the final 300 characters are kept. For example, 1000 characters of output shrink to
        // the last 300.
        return s.Length <= 300 ? s : s[^300..];
    }
}
