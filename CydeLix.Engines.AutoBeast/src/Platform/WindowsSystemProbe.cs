using System.Runtime.InteropServices;
using System.ServiceProcess;
using CydeLix.Core.Logging;
using Microsoft.Win32;

namespace CydeLix.Engines.AutoBeast.Platform;

/// <summary>
/// The real machine behind <see cref="ISystemProbe"/>: environment and known folders, elevation,
/// fixed drives, processes, services (ServiceController), the registry (HKLM/HKCU paths as the
/// catalogue writes them) and on-disk file sizes (GetCompressedFileSizeW).
/// </summary>
public sealed class WindowsSystemProbe : ISystemProbe
{
    public bool IsElevated => CydeLix.Core.Platform.IsElevated;

    public bool IsCrossUserElevation => CydeLix.Core.Platform.IsCrossUserElevation;

    /// <summary>
    /// An environment variable, or one of the virtual names the catalogue uses: the known folders
    /// (DOWNLOADS, DOCUMENTS, PICTURES, VIDEOS, MUSIC, DESKTOP), LOCALAPPDATALOW, and the STEAM
    /// and EPIC install folders read from the registry. Null when it has no value here.
    /// </summary>
    public string Expand(string variable)
    {
        var name = variable.Trim('%').ToUpperInvariant();
        var value = name switch
        {
            "DOWNLOADS" => KnownFolder(Downloads),
            "DOCUMENTS" => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "PICTURES" => Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            "VIDEOS" => Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
            "MUSIC" => Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
            "DESKTOP" => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            "LOCALAPPDATALOW" => KnownFolder(LocalAppDataLow),
            "STEAM" => RegistryRead(@"HKCU\Software\Valve\Steam", "SteamPath") as string
                       ?? RegistryRead(@"HKLM\SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath") as string,
            "EPIC" => RegistryRead(@"HKLM\SOFTWARE\WOW6432Node\Epic Games\EpicGamesLauncher", "AppDataPath") as string,
            _ => Environment.GetEnvironmentVariable(name),
        };
        return string.IsNullOrWhiteSpace(value) ? null! : value.Replace('/', '\\');
    }

    public string SystemDrive => Environment.GetEnvironmentVariable("SystemDrive") ?? "C:";

    public string WindowsDirectory => Environment.GetFolderPath(Environment.SpecialFolder.Windows);

    public int OsBuild => Environment.OSVersion.Version.Build;

    public DateTime UtcNow => DateTime.UtcNow;

    public bool HasBattery
    {
        get
        {
            // BatteryFlag 128 means "no system battery"; 255 means the status is unknown.
            return GetSystemPowerStatus(out var status) && status.BatteryFlag != 128 && status.BatteryFlag != 255;
        }
    }

    public IReadOnlyList<DriveFacts> Drives()
    {
        var system = SystemDrive.TrimEnd('\\');
        var list = new List<DriveFacts>();
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                if (!d.IsReady || d.DriveType != DriveType.Fixed) continue;
                var letter = d.Name.TrimEnd('\\');
                list.Add(new DriveFacts(letter, d.VolumeLabel, letter.Equals(system, StringComparison.OrdinalIgnoreCase),
                    true, d.TotalSize, d.AvailableFreeSpace));
            }
            catch (IOException e) { Log.Debug($"autobeast: drive {d.Name} skipped: {e.Message}"); }
        }
        return list;
    }

    public IReadOnlySet<string> RunningProcesses()
    {
        // Lower-case names without .exe, as the catalogue's lock lists write them.
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var p in System.Diagnostics.Process.GetProcesses())
        {
            using (p)
            {
                try { set.Add(p.ProcessName.ToLowerInvariant()); }
                catch (InvalidOperationException) { }
            }
        }
        return set;
    }

    public ServiceFacts? Service(string name)
    {
        try
        {
            using var sc = new ServiceController(name);
            return new ServiceFacts(sc.ServiceName, sc.Status == ServiceControllerStatus.Running);
        }
        catch (InvalidOperationException) { return null; }
    }

    public Task<bool> StopServiceAsync(string name, TimeSpan timeout, CancellationToken ct) =>
        Task.Run(() => Transition(name, ServiceControllerStatus.Stopped, timeout), ct);

    public Task<bool> StartServiceAsync(string name, TimeSpan timeout, CancellationToken ct) =>
        Task.Run(() => Transition(name, ServiceControllerStatus.Running, timeout), ct);

    private static bool Transition(string name, ServiceControllerStatus target, TimeSpan timeout)
    {
        try
        {
            using var sc = new ServiceController(name);
            if (sc.Status == target) return true;
            if (target == ServiceControllerStatus.Stopped) sc.Stop();
            else sc.Start();
            sc.WaitForStatus(target, timeout);
            return true;
        }
        catch (Exception e) when (e is InvalidOperationException or System.ServiceProcess.TimeoutException or System.ComponentModel.Win32Exception)
        {
            Log.Warn($"autobeast: service {name} did not reach {target}: {e.Message}");
            return false;
        }
    }

    public object? RegistryRead(string key, string valueName)
    {
        using var k = Open(key, writable: false);
        return k?.GetValue(valueName);
    }

    public void RegistryWrite(string key, string valueName, object value, string kind)
    {
        var (hive, path) = Split(key);
        using var k = hive.CreateSubKey(path, writable: true);
        k.SetValue(valueName, value, Enum.Parse<RegistryValueKind>(kind, ignoreCase: true));
    }

    public bool RegistryDelete(string key, string valueName)
    {
        using var k = Open(key, writable: true);
        if (k?.GetValue(valueName) is null) return false;
        k.DeleteValue(valueName, throwOnMissingValue: false);
        return true;
    }

    public IReadOnlyList<string> RegistrySubKeys(string key)
    {
        using var k = Open(key, writable: false);
        return k?.GetSubKeyNames() ?? [];
    }

    public long? FileSize(string path)
    {
        try { return File.Exists(path) ? new FileInfo(path).Length : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    public long? AllocatedSize(string path)
    {
        var low = GetCompressedFileSizeW(path, out var high);
        if (low == uint.MaxValue && Marshal.GetLastWin32Error() != 0) return null;
        return ((long)high << 32) | low;
    }

    private static RegistryKey? Open(string key, bool writable)
    {
        var (hive, path) = Split(key);
        return hive.OpenSubKey(path, writable);
    }

    /// <summary>"HKLM\..." and "HKCU\..." (or their long names) to the 64-bit view of that hive.</summary>
    private static (RegistryKey Hive, string Path) Split(string key)
    {
        var slash = key.IndexOf('\\');
        var root = slash < 0 ? key : key[..slash];
        var path = slash < 0 ? "" : key[(slash + 1)..];
        var hive = root.ToUpperInvariant() switch
        {
            "HKLM" or "HKEY_LOCAL_MACHINE" => RegistryHive.LocalMachine,
            "HKCU" or "HKEY_CURRENT_USER" => RegistryHive.CurrentUser,
            "HKU" or "HKEY_USERS" => RegistryHive.Users,
            _ => throw new ArgumentException("Unknown registry hive in " + key, nameof(key)),
        };
        return (RegistryKey.OpenBaseKey(hive, RegistryView.Registry64), path);
    }

    private static readonly Guid Downloads = new("374DE290-123F-4565-9164-39C4925E467B");
    private static readonly Guid LocalAppDataLow = new("A520A1A4-1780-4FF6-BD18-167343C5AF16");

    private static string? KnownFolder(Guid id)
    {
        if (SHGetKnownFolderPath(id, 0, IntPtr.Zero, out var ptr) != 0) return null;
        try { return Marshal.PtrToStringUni(ptr); }
        finally { Marshal.FreeCoTaskMem(ptr); }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SystemPowerStatus
    {
        public byte ACLineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public int BatteryLifeTime;
        public int BatteryFullLifeTime;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetSystemPowerStatus(out SystemPowerStatus status);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetCompressedFileSizeW(string fileName, out uint fileSizeHigh);

    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, IntPtr token, out IntPtr path);
}
