/*
 * Builds a snapshot of lettered volumes, tying each drive letter to physical-disk details and
 * reliability counters read from the Windows storage WMI namespace, or falls back to DriveInfo
 * when that path throws or yields no lettered volume. QueryWmi runs four queries in order: volumes
 * first, then partitions to map letters to disk numbers, then physical disks and reliability
 * counters keyed by DeviceId. It joins these by letter at the end. Only a failure in the connect
 * or volume step abandons WMI; the later three queries each fail on their own and just leave their
 * mappings empty.
 */
using System.Management;
using CydeLix.Core.Logging;

namespace CydeLix.Engines.Tuning.Optimize;

/// <summary>
/// Production volume source: WMI storage namespace with a deliberate DriveInfo fallback.
///
/// Why not just DriveInfo: it cannot distinguish SSD from HDD. WMI exposes the physical disk
/// MediaType/BusType and the per-disk reliability counters, which are exactly what the advisor needs.
/// The fallback exists only for OSes/hosts where the storage namespace is missing; it labels fixed
/// drives Unknown.
/// </summary>
public sealed class WmiVolumeSource : IVolumeSource
{
    private const string Namespace = @"root\Microsoft\Windows\Storage";

    /// <summary>
    /// The synchronous WMI work runs on the thread pool. A token that is already cancelled stops
    /// the task from starting, and inside the work the token is checked only in the volume loop.
    /// </summary>
    public Task<VolumeSnapshot> QueryAsync(CancellationToken ct) =>
        Task.Run(() => Query(ct), ct);

    private static VolumeSnapshot Query(CancellationToken ct)
    {
        try
        {
            // Volumes without a drive letter are skipped, so a host whose volumes all lack letters
            // also ends up in the fallback, as does any non-cancellation exception.
            var snap = QueryWmi(ct);
            if (snap.Volumes.Count > 0) return snap;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e) { Log.Warn("Storage WMI query failed, falling back to DriveInfo: " + e.Message); }
        return Fallback();
    }

    private static VolumeSnapshot QueryWmi(CancellationToken ct)
    {
            var scope = new ManagementScope(Namespace);
            // A connect failure is not caught inside QueryWmi, so it reaches Query and triggers
            // the DriveInfo fallback.
            scope.Connect();

            var volumes = new List<RawVolume>();

            // Mount-point fallback: when a partition has no drive letter, it may still list the
            // volume path in AccessPaths.
            var byMountPoint = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // This query has no try of its own. Any exception here, including an overflow from
            // ToLong, abandons the whole WMI result rather than just the volume list.
            using (var searcher = new ManagementObjectSearcher(scope,
                       new ObjectQuery("SELECT DriveLetter, FileSystemLabel, FileSystem, Size, SizeRemaining, Path, DriveType, HealthStatus FROM MSFT_Volume")))
            using (var rows = searcher.Get())
                foreach (ManagementObject v in rows)
                {
                    ct.ThrowIfCancellationRequested();
                    // Disposes each row at the end of its iteration.
                    using var _ = v;
                    var letter = LetterOf(v["DriveLetter"]);
                    if (letter is null) continue;
                    var vol = new RawVolume(
                        letter,
                        v["FileSystemLabel"] as string ?? "",
                        v["FileSystem"] as string ?? "",
                        ToLong(v["Size"]),
                        ToLong(v["SizeRemaining"]),
                        v["Path"] as string,
                        ToInt(v["DriveType"]) ?? 0,
                        ToInt(v["HealthStatus"]));
                    volumes.Add(vol);
                    // Records the volume path so that a partition without a letter can still be
                    // matched through its AccessPaths. A later volume with the same path
                    // overwrites the earlier entry.
                    if (vol.Path is not null) byMountPoint[vol.Path] = letter;
                }

            // letter → physical disk number.
            var letterToDisk = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using var searcher = new ManagementObjectSearcher(scope,
                    new ObjectQuery("SELECT DriveLetter, DiskNumber, AccessPaths FROM MSFT_Partition"));
                using var rows = searcher.Get();
                foreach (ManagementObject p in rows)
                {
                    using var _ = p;
                    var disk = ToInt(p["DiskNumber"]);
                    if (disk is null) continue;
                    var letter = LetterOf(p["DriveLetter"]);
                    if (letter is null)
                    {
                        // For example, a partition whose DriveLetter is empty but whose
                        // AccessPaths contains the path recorded for D gets letter D. The first
                        // matching path wins.
                        if (p["AccessPaths"] is string[] paths)
                            foreach (var path in paths)
                                if (byMountPoint.TryGetValue(path, out var l)) { letter = l; break; }
                    }
                    // The disk number is stored as text so it can be looked up against the
                    // DeviceId strings collected below. If several partitions map to one letter,
                    // the last one wins.
                    if (letter is not null) letterToDisk[letter] = disk.Value.ToString();
                }
            }
            catch (Exception e) { Log.Warn("MSFT_Partition query failed: " + e.Message); }

            var physicalByNumber = new Dictionary<string, PhysicalDiskInfo>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using var searcher = new ManagementObjectSearcher(scope,
                    new ObjectQuery("SELECT DeviceId, MediaType, BusType, FriendlyName, HealthStatus FROM MSFT_PhysicalDisk"));
                using var rows = searcher.Get();
                foreach (ManagementObject d in rows)
                {
                    using var _ = d;
                    // Rows are keyed by DeviceId text. The join later looks them up by disk-number
                    // text, so a disk is attached only when those two strings are equal.
                    var deviceId = d["DeviceId"]?.ToString();
                    if (string.IsNullOrEmpty(deviceId)) continue;
                    // A missing MediaType or BusType becomes 0, which KindOf turns into Unknown
                    // and BusName into null.
                    var mediaType = ToInt(d["MediaType"]) ?? 0;
                    var busType = ToInt(d["BusType"]) ?? 0;
                    physicalByNumber[deviceId] = new PhysicalDiskInfo(
                        deviceId,
                        KindOf(mediaType, busType),
                        BusName(busType),
                        d["FriendlyName"] as string,
                        ToInt(d["HealthStatus"]));
                }
            }
            catch (Exception e) { Log.Warn("MSFT_PhysicalDisk query failed: " + e.Message); }

            var reliabilityByNumber = new Dictionary<string, ReliabilityInfo>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using var searcher = new ManagementObjectSearcher(scope,
                    new ObjectQuery("SELECT DeviceId, Wear, Temperature, ReadErrorsTotal, WriteErrorsTotal, PowerOnHours FROM MSFT_StorageReliabilityCounter"));
                using var rows = searcher.Get();
                foreach (ManagementObject r in rows)
                {
                    using var _ = r;
                    var deviceId = r["DeviceId"]?.ToString();
                    if (string.IsNullOrEmpty(deviceId)) continue;
                    reliabilityByNumber[deviceId] = new ReliabilityInfo(
                        deviceId,
                        ToInt(r["Wear"]),
                        ToInt(r["Temperature"]),
                        ToLongOrNull(r["ReadErrorsTotal"]),
                        ToLongOrNull(r["WriteErrorsTotal"]),
                        ToLongOrNull(r["PowerOnHours"]));
                }
            }
            catch (Exception e) { Log.Debug("MSFT_StorageReliabilityCounter not accessible: " + e.Message); }

            // Stitch letter → disk number → physical row + reliability
            var perLetterPhysical = new Dictionary<string, PhysicalDiskInfo>(StringComparer.OrdinalIgnoreCase);
            var perLetterReliability = new Dictionary<string, ReliabilityInfo>(StringComparer.OrdinalIgnoreCase);
            // A letter without a partition mapping, or a disk number without a physical or
            // reliability row, gets no entry. The volume itself still stays in the list.
            foreach (var (letter, diskNumber) in letterToDisk)
            {
                if (physicalByNumber.TryGetValue(diskNumber, out var phys)) perLetterPhysical[letter] = phys;
                if (reliabilityByNumber.TryGetValue(diskNumber, out var rel)) perLetterReliability[letter] = rel;
            }

            return new VolumeSnapshot(volumes, perLetterPhysical, perLetterReliability, FromWmi: true);
    }

    private static VolumeSnapshot Fallback()
    {
        var volumes = new List<RawVolume>();
        var physical = new Dictionary<string, PhysicalDiskInfo>(StringComparer.OrdinalIgnoreCase);
        DriveInfo[] drives;
        // A failure to enumerate drives yields an empty snapshot instead of an exception.
        try { drives = DriveInfo.GetDrives(); } catch { drives = Array.Empty<DriveInfo>(); }
        foreach (var d in drives)
        {
            try
            {
                // Drives that are not ready are skipped, because reading their size or format
                // would throw.
                if (!d.IsReady) continue;
                // For example, "c:\" becomes "C". Any name that is not a single character after
                // trimming is skipped.
                var letter = d.Name.TrimEnd('\\', ':').ToUpperInvariant();
                if (letter.Length != 1) continue;
                // Maps DriveInfo types onto the same integer codes that RawVolume carries from WMI
                // DriveType. Unlisted types become 0.
                int driveType = d.DriveType switch
                {
                    System.IO.DriveType.Fixed => 3,
                    System.IO.DriveType.Removable => 2,
                    System.IO.DriveType.Network => 4,
                    System.IO.DriveType.CDRom => 5,
                    _ => 0,
                };
                volumes.Add(new RawVolume(letter, d.VolumeLabel, d.DriveFormat, d.TotalSize, d.TotalFreeSpace, null, driveType, null));
                // DeviceId is set to the letter itself. Fixed drives are labelled Unknown because
                // DriveInfo cannot tell SSD from HDD.
                physical[letter] = new PhysicalDiskInfo(letter,
                    d.DriveType switch { System.IO.DriveType.Removable => DriveKind.Removable, System.IO.DriveType.Network => DriveKind.Network, System.IO.DriveType.CDRom => DriveKind.Optical, _ => DriveKind.Unknown },
                    null, null, null);
            }
            catch { /* skip unreadable drive */ }
        }
        // No reliability data is available on this path, so that map is empty.
        return new VolumeSnapshot(volumes, physical, new Dictionary<string, ReliabilityInfo>(), FromWmi: false);
    }

    /// <summary>MediaType (MSFT_PhysicalDisk): 0 Unspecified, 3 HDD, 4 SSD, 5 SCM.  BusType: 7 USB, 15 VirtualFileBacked, 16 Spaces.</summary>
    public static DriveKind KindOf(int mediaType, int busType)
    {
        // Bus type is checked before media type, so a USB SSD reports Removable. For example, (4,
        // 7) gives Removable, (4, 17) gives Ssd and (0, 11) gives Unknown.
        if (busType is 7 or 15 or 16) return DriveKind.Removable;   // USB sticks and file-backed/Spaces virtual storage
        if (busType is 9 or 6) return DriveKind.Network;            // iSCSI / Fibre
        return mediaType switch
        {
            3 => DriveKind.Hdd,
            4 or 5 => DriveKind.Ssd,
            _ => DriveKind.Unknown,
        };
    }

    /// <summary>
    /// Codes outside this table give null.
    /// </summary>
    public static string? BusName(int busType) => busType switch
    {
        1 => "scsi", 2 => "atapi", 3 => "ata", 4 => "1394", 5 => "ssa",
        6 => "fibre", 7 => "usb", 8 => "raid", 9 => "iscsi", 10 => "sas", 11 => "sata",
        12 => "sd", 13 => "mmc", 14 => "virtual", 15 => "fileBackedVirtual", 16 => "spaces",
        17 => "nvme", 18 => "scm", 19 => "ufs",
        _ => null,
    };

    private static string? LetterOf(object? v)
    {
        var s = v switch
        {
            char ch => ch.ToString(),
            string str => str,
            ushort u when u > 0 => ((char)u).ToString(),
            _ => null,
        };
        // Null, blank, or a leading NUL character means the volume or partition has no letter.
        if (string.IsNullOrWhiteSpace(s) || s[0] == '\0') return null;
        var c = char.ToUpperInvariant(s[0]);
        // Only the first character counts, so "C:" gives "C", "d" gives "D", and "1" gives null.
        return c is >= 'A' and <= 'Z' ? c.ToString() : null;
    }

    /// <summary>
    /// A missing size reads as 0, whereas ToLongOrNull keeps the absence of reliability counters
    /// distinct from zero.
    /// </summary>
    private static long ToLong(object? v) => v is null ? 0 : Convert.ToInt64(v);
    private static long? ToLongOrNull(object? v) => v is null ? null : Convert.ToInt64(v);
    /// <summary>
    /// Convert throws when a value does not fit in an int or cannot be converted.
    /// </summary>
    private static int? ToInt(object? v) => v is null ? null : Convert.ToInt32(v);
}
