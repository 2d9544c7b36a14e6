/*
 * Reports machine facts: name, elevation, executable path, fixed-drive space and common user
 * folders. Drives builds one record per ready fixed drive. FreeBytesByDrive re-keys that list by
 * id, so both share its filtering and error handling. KnownFolder maps a case-insensitive token to
 * a folder path. Downloads is resolved through the shell API on Windows, with a profile-relative
 * fallback otherwise. Failures are logged or swallowed and yield empty lists or null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CydeLix.Core;
using CydeLix.Core.Logging;

namespace CydeLix.Engines.Insights;

public sealed class WindowsSystemProbe : ISystemProbe
{
    public string MachineName => Environment.MachineName;
    public bool IsElevated => Platform.IsElevated;
    /// <summary>
    /// Falls back to a path beside the app base directory when the runtime cannot report the
    /// process path.
    /// </summary>
    public string ExePath => Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "CydeLix.exe");

    public Dictionary<string, long> FreeBytesByDrive()
    {
        // Case-insensitive keys let "c:" and "C:" find the same entry, and a repeated id keeps the
        // last drive.
        var dict = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        foreach (var d in Drives())
        {
            dict[d.Id] = d.FreeBytes;
        }

        return dict;
    }

    public IReadOnlyList<DriveInfoDto> Drives()
    {
        var list = new List<DriveInfoDto>();
        // Only the root of the Windows folder is kept, e.g. C:\Windows gives C:\, which is
        // compared below with each drive's Name.
        var systemRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? @"C:\";
        System.IO.DriveInfo[] drives;

        try
        {
            drives = System.IO.DriveInfo.GetDrives();
        }
        catch (Exception ex)
        {
            Log.Warn("Drives could not be enumerated: " + ex.Message);
            return list;
        }

        foreach (var d in drives)
        {
            // An error from one drive, such as one that stops being ready while its properties are
            // read, skips only that drive.
            try
            {
                if (d.DriveType != DriveType.Fixed || !d.IsReady)
                {
                    continue;
                }

                // Reduces a name like "D:\" to "D" for Letter; Id then restores the colon as "D:".
                var letter = d.Name.TrimEnd('\\', '/').TrimEnd(':');

                // UsedBytes uses the space available to the current user, clamped at zero; e.g.
                // 500 total and 120 free gives 380.
                list.Add(new DriveInfoDto
                {
                    Id = letter + ":",
                    Letter = letter,
                    Label = d.VolumeLabel,
                    TotalBytes = d.TotalSize,
                    FreeBytes = d.AvailableFreeSpace,
                    UsedBytes = Math.Max(0, d.TotalSize - d.AvailableFreeSpace),
                    Kind = "unknown",
                    IsSystem = string.Equals(d.Name, systemRoot, StringComparison.OrdinalIgnoreCase),
                    IsReady = true,
                });
            }
            catch (Exception ex)
            {
                Log.Debug($"Drive {d.Name} skipped: {ex.Message}");
                continue;
            }
        }

        return list;
    }

    public string? KnownFolder(string token)
    {
        try
        {
            return token.ToLowerInvariant() switch
            {
                "userprofile" => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "documents" => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "pictures" => Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                "videos" => Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
                "music" => Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
                "desktop" => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                "downloads" => DownloadsDir(),
                _ => null,
            };
        }
        catch
        {
            return null;
        }
    }

    private static string DownloadsDir()
    {
        // Downloads has no SpecialFolder member.
        try
        {
            if (Platform.IsWindows)
            {
                // PreserveSig is false, so a failing native call throws, and the catch falls
                // through to UserProfile\Downloads.
                return SHGetKnownFolderPath(DownloadsFolderId, 0, IntPtr.Zero);
            }
        }
        catch
        {
            // fall through
        }

        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    }

    private static readonly Guid DownloadsFolderId = new("374DE290-123F-4565-9164-39C4925E467B");

    [System.Runtime.InteropServices.DllImport("shell32.dll", EntryPoint = "SHGetKnownFolderPath", ExactSpelling = true,
        CharSet = System.Runtime.InteropServices.CharSet.Unicode, PreserveSig = false)]
    private static extern string SHGetKnownFolderPath(
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStruct)]
        Guid rfid, uint dwFlags, IntPtr hToken);
}
