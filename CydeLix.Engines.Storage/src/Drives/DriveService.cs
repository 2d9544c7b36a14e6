/*
 * Builds the drive list by pairing each DriveInfo volume with physical disk data from an injected
 * provider, matched by drive letter. Physical data is cached for 30 seconds under a lock, so
 * repeated GetDrives calls reuse one provider query. A provider failure is cached as an empty list
 * for the same period. Each volume is described on its own and skipped if describing it throws. If
 * the volume enumeration itself fails, the result is an empty list. The optional clock supplies
 * the time used for cache expiry and defaults to UtcNow.
 */
using CydeLix.Core.Logging;
using System.IO;

namespace CydeLix.Engines.Storage.Drives;

/// <summary>
/// Zoznam jednotiek. Fyzické údaje sú len doplnok: ak WMI/CIM zlyhá,
/// kapacita a typ jednotky zostanú namiesto chybovej hlášky.
/// </summary>
internal sealed class DriveService
{
    public static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(30);

    private readonly IPhysicalDiskProvider _provider;
    private readonly Func<DateTime> _clock;
    private readonly object _gate = new();
    /// <summary>
    /// _cached and _cachedAt are read and written only while holding _gate.
    /// </summary>
    private IReadOnlyList<PhysicalDiskInfo>? _cached;
    private DateTime _cachedAt;

    public DriveService(IPhysicalDiskProvider provider, Func<DateTime>? clock = null)
    {
        _provider = provider;
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    public IReadOnlyList<DriveInfoDto> GetDrives()
    {
        // Physical data is fetched before the volumes are listed, so every drive in one call is
        // described against the same snapshot.
        var disks = GetDisksCached();
        var systemLetter = SystemDriveLetter();
        var result = new List<DriveInfoDto>();
        DriveInfo[] all;
        try { all = DriveInfo.GetDrives(); }
        catch (Exception ex)
        {
            Log.Warn("Drives could not be listed: " + ex.Message);
            return result;
        }

        foreach (var d in all)
        {
            // One failing volume is logged at debug level and dropped, and the remaining drives
            // are still returned.
            try { result.Add(Describe(d, disks, systemLetter)); }
            catch (Exception ex) { Log.Debug($"Drive {d.Name} skipped: {ex.Message}"); }
        }
        return result;
    }

    /// <summary>Match disku cez písmeno jednotky; kapacita a zobrazený názov ostávajú z DriveInfo.</summary>
    internal static DriveInfoDto Describe(DriveInfo d, IReadOnlyList<PhysicalDiskInfo> disks, char systemLetter)
    {
        // The letter is the first character of the root name, uppercased. For example, "d:\" gives
        // 'D', which is compared case-insensitively against the letters reported by the provider.
        var letter = char.ToUpperInvariant(d.Name[0]);
        // The first physical disk listing this letter wins. With no match, disk is null, so Bus,
        // Model and HealthPercent end up null.
        var disk = disks.FirstOrDefault(p => p.Letters.Any(l => char.ToUpperInvariant(l) == letter));
        bool ready;
        // A throwing IsReady is treated as not ready, which leaves the label and file system empty
        // and both sizes at 0.
        try { ready = d.IsReady; } catch { ready = false; }

        string label = "", fs = "";
        long total = 0, free = 0;
        if (ready)
        {
            try { label = d.VolumeLabel ?? ""; } catch { }
            try { fs = d.DriveFormat ?? ""; } catch { }
            // If TotalSize succeeds but TotalFreeSpace throws, total keeps its value and free
            // stays 0, so the whole capacity shows as used.
            try { total = d.TotalSize; free = d.TotalFreeSpace; } catch { }
        }
        DriveType driveType;
        try { driveType = d.DriveType; } catch { driveType = DriveType.Unknown; }

        // UsedBytes is clamped at zero. For example, total 500 and free 120 give 380, while free
        // larger than total gives 0.
        return new DriveInfoDto
        {
            Id = $"{letter}:",
            Letter = letter.ToString(),
            Label = label,
            FileSystem = fs,
            TotalBytes = total,
            FreeBytes = free,
            UsedBytes = Math.Max(0, total - free),
            Kind = DriveMapping.KindOf(driveType, disk),
            IsSystem = letter == systemLetter,
            IsReady = ready,
            Bus = disk is null ? null : DriveMapping.BusName(disk.BusType),
            Model = string.IsNullOrWhiteSpace(disk?.Model) ? null : disk!.Model!.Trim(),
            HealthPercent = DriveMapping.HealthPercent(disk),
            TemperatureC = disk?.TemperatureC,
        };
    }

    private static char SystemDriveLetter()
    {
        try
        {
            // The root of the Windows folder, for example "C:\", gives 'C'. An empty root or any
            // exception falls back to 'C'.
            var root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
            if (!string.IsNullOrEmpty(root)) return char.ToUpperInvariant(root[0]);
        }
        catch { }
        return 'C';
    }

    private IReadOnlyList<PhysicalDiskInfo> GetDisksCached()
    {
        lock (_gate)
        {
            var now = _clock();
            // Example: after a query at 10:00:00, a call at 10:00:29 returns the cached list, and
            // a call at 10:00:30 queries again.
            if (_cached is not null && now - _cachedAt < CacheTtl) return _cached;
            try { _cached = _provider.Query(); }
            catch (Exception ex)
            {
                Log.Warn("Physical disk information is unavailable: " + ex.Message);
                _cached = Array.Empty<PhysicalDiskInfo>();
            }
            // The timestamp is also set after a failure, so a failing provider is not retried
            // until 30 seconds have passed.
            _cachedAt = now;
            return _cached;
        }
    }
}
