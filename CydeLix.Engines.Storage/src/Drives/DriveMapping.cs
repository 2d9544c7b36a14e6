/*
 * Turns raw disk data into display values: a short bus code from a numeric bus type or an
 * interface string, a drive kind, and a health percentage. KindOf first uses the OS drive type for
 * network, optical and removable volumes. Otherwise it falls back to the matched physical disk's
 * bus, then its media type, then its model name. A null or Unknown result means the data was
 * missing, not that anything failed.
 */
using CydeLix.Core.Logging;
using System.IO;

namespace CydeLix.Engines.Storage.Drives;

/// <summary>
/// Klasifikácia jednotky. MediaType=Unspecified ani HealthStatus=Unknown
/// NIE sú porucha; len nevieme.
/// </summary>
internal static class DriveMapping
{
    /// <summary>MSFT_PhysicalDisk BusType → krátky kód zbernice ("scsi"/"ata"/"usb" atď.).</summary>
    public static string? BusName(int busType) => busType switch
    {
        1 => "scsi", 2 => "atapi", 3 => "ata", 4 => "1394", 5 => "ssa", 6 => "fibre",
        7 => "usb", 8 => "raid", 9 => "iscsi", 10 => "sas", 11 => "sata", 12 => "sd",
        13 => "mmc", 14 => "virtual", 15 => "fileBackedVirtual", 16 => "storageSpaces",
        17 => "nvme", 18 => "scm", 19 => "ufs", _ => null,
    };

    /// <summary>Win32_DiskDrive.InterfaceType → nepresný fallback bez MediaType.</summary>
    public static string? BusFromInterface(string? interfaceType) => interfaceType?.Trim().ToUpperInvariant() switch
    {
        "USB" => "usb", "SCSI" => "scsi", "IDE" => "ata", "1394" => "1394", "HDC" => "ata", _ => null,
    };

    public static DriveKind KindOf(DriveType type, PhysicalDiskInfo? disk)
    {
        switch (type)
        {
            case DriveType.Network: return DriveKind.Network;
            case DriveType.CDRom: return DriveKind.Optical;
            case DriveType.Removable: return DriveKind.Removable;
            case DriveType.Unknown:
            case DriveType.Ram:
            default: break;
        }
        // Fixed, Unknown and Ram drive types reach this point, and without a matched physical disk
        // nothing else is left to classify by.
        if (disk is null) return DriveKind.Unknown;
        // The bus is checked before the media type, so a disk on a USB bus with media type 4 still
        // reports Removable.
        if (disk.BusType is 7 or 12 or 13) return DriveKind.Removable; // USB, SD karta, MMC
        switch (disk.MediaType)
        {
            case 4 or 5: return DriveKind.Ssd; // SSD, SCM
            case 3: return DriveKind.Hdd;
        }
        // The NVMe bus is consulted only when the media type gave no answer.
        if (disk.BusType == 17) return DriveKind.Ssd; // NVMe
        // The model name is the last resort and is matched case-insensitively, so a model of "Foo
        // nvme 1TB" yields Ssd.
        var model = disk.Model ?? "";
        if (model.Contains("SSD", System.StringComparison.OrdinalIgnoreCase) ||
            model.Contains("NVMe", System.StringComparison.OrdinalIgnoreCase))
            return DriveKind.Ssd;
        return DriveKind.Unknown;
    }

    /// <summary>
    /// Zdravie = 100 − wear; keď wear chýba, berieme HealthStatus
    /// (Healthy → 100, Warning → 50, Unhealthy → 10).
    /// </summary>
    public static int? HealthPercent(PhysicalDiskInfo? disk)
    {
        if (disk is null) return null;
        // Example: wear 12 gives 88. A wear outside 0–100 is ignored, so wear 130 falls through to
        // HealthStatus.
        if (disk.WearPercent is { } wear and >= 0 and <= 100) return 100 - wear;
        // Any other status gives null, including the -1 that the providers store when no status
        // exists.
        return disk.HealthStatus switch { 0 => 100, 1 => 50, 2 => 10, _ => null };
    }
}
