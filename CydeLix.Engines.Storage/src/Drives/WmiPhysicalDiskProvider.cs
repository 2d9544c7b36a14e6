/*
 * Reads physical disks and their drive letters over WMI. It first tries the Storage namespace,
 * joining partition letters and reliability counters to MSFT_PhysicalDisk by an ordinal string
 * key. If that throws or finds no disks, it uses Win32_LogicalDiskToPartition and Win32_DiskDrive
 * in root\cimv2, joined by disk index. The reliability counters are optional: if they fail,
 * temperature and wear are simply left null. If both paths fail, Query logs a warning and returns
 * an empty list.
 */
using CydeLix.Core.Logging;
using System.Management;

namespace CydeLix.Engines.Storage.Drives;

/// <summary>
/// Fyzické disky cez WMI: primárne MSFT_PhysicalDisk/MSFT_Partition, teplota a opotrebenie cez
/// MSFT_StorageReliabilityCounter (vyžaduje admina na čítanie counterov → na bežnom PC môže chýbať
/// a to je v poriadku). Záloha je klasický Win32_DiskDrive.
/// </summary>
internal sealed class WmiPhysicalDiskProvider : IPhysicalDiskProvider
{
    /// <summary>
    /// Each Select call applies this limit separately to its connection and to its enumeration.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(8);
    private const string StorageNs = @"root\Microsoft\Windows\Storage";

    public IReadOnlyList<PhysicalDiskInfo> Query()
    {
        try
        {
            // Najprv moderná cesta (MSFT_* v root\Microsoft\Windows\Storage). Pri chybe alebo
            // prázdnom výsledku prejdeme na klasický Win32_DiskDrive.
            var fromStorage = QueryStorageNamespace();
            // An empty result from the Storage namespace is handled the same way as a failure and
            // triggers the fallback.
            if (fromStorage.Count > 0) return fromStorage;
        }
        catch (Exception ex) { Log.Debug("MSFT_PhysicalDisk query failed, falling back to Win32_DiskDrive: " + ex.Message); }
        try { return QueryWin32(); }
        catch (Exception ex) { Log.Warn("Win32_DiskDrive query failed: " + ex.Message); return Array.Empty<PhysicalDiskInfo>(); }
    }

    /// <summary>
    /// Primárna cesta (MSFT namespaces). Partition ↔ Disk väzba: DriveLetter žije na
    /// MSFT_Partition, nie na diskovi.
    /// </summary>
    private static List<PhysicalDiskInfo> QueryStorageNamespace()
    {
        // The key is DiskNumber converted to text, so it can be looked up below with
        // MSFT_PhysicalDisk.DeviceId. For example, DiskNumber 1 becomes "1".
        var lettersByDisk = new Dictionary<string, List<char>>(StringComparer.Ordinal);
        foreach (var row in Select(StorageNs, "SELECT DiskNumber, DriveLetter FROM MSFT_Partition"))
        {
            var letter = ToChar(row["DriveLetter"]);
            // Partitions without a drive letter are skipped, because ToChar returns '\0' for them.
            if (letter == '\0') continue;
            var did = Convert.ToString(row["DiskNumber"]) ?? "";
            if (!lettersByDisk.TryGetValue(did, out var list)) lettersByDisk[did] = list = new();
            list.Add(char.ToUpperInvariant(letter));
        }

        var reliab = new Dictionary<string, (int? Temp, int? Wear)>(StringComparer.Ordinal);
        // A failure here is swallowed, so disks are still listed, just without temperature and
        // wear.
        try
        {
            // Temperature je tu priamo v stupňoch Celzia. Wear je opotrebenie 0–100 %.
            foreach (var row in Select(StorageNs,
                "SELECT DeviceId, Temperature, Wear FROM MSFT_StorageReliabilityCounter"))
            {
                var id = Convert.ToString(row["DeviceId"]) ?? "";
                int? temp = ToInt(row["Temperature"]);
                int? wear = ToInt(row["Wear"]);
                // Out-of-range readings become null. For example, a temperature of 0 or 200 and a
                // wear of 101 are all dropped.
                reliab[id] = (temp is > 0 and < 150 ? temp : null, wear is >= 0 and <= 100 ? wear : null);
            }
        }
        catch (Exception ex) { Log.Debug("MSFT_StorageReliabilityCounter unavailable (usually needs administrator): " + ex.Message); }

        var disks = new List<PhysicalDiskInfo>();
        foreach (var row in Select(StorageNs,
            "SELECT DeviceId, FriendlyName, MediaType, BusType, HealthStatus FROM MSFT_PhysicalDisk"))
        {
            var id = Convert.ToString(row["DeviceId"]) ?? "";
            lettersByDisk.TryGetValue(id, out var letters);
            // A missing key leaves r at its default tuple, which has both values null.
            reliab.TryGetValue(id, out var r);
            // Missing numeric fields default to MediaType 0 and BusType 0, which BusName maps to
            // null, and to HealthStatus -1, which HealthPercent maps to null.
            disks.Add(new PhysicalDiskInfo
            {
                DeviceId = id,
                Model = Convert.ToString(row["FriendlyName"]),
                MediaType = ToInt(row["MediaType"]) ?? 0,
                BusType = ToInt(row["BusType"]) ?? 0,
                HealthStatus = ToInt(row["HealthStatus"]) ?? -1,
                TemperatureC = r.Temp,
                WearPercent = r.Wear,
                Letters = letters?.ToArray() ?? Array.Empty<char>(),
            });
        }
        return disks;
    }

    /// <summary>Záloha (napr. keď je Storage namespace nedostupný): model/zbernica z klasického Win32_DiskDrive.</summary>
    private static List<PhysicalDiskInfo> QueryWin32()
    {
        var lettersByDisk = new Dictionary<string, List<char>>(StringComparer.Ordinal);
        foreach (var row in Select(@"root\cimv2",
            "SELECT Antecedent, Dependent FROM Win32_LogicalDiskToPartition"))
        {
            var ant = Convert.ToString(row["Antecedent"]) ?? ""; // Win32_DiskPartition.DeviceID="Disk #N,..."
            var dep = Convert.ToString(row["Dependent"]) ?? "";  // Win32_LogicalDisk.DeviceID="E:"
            // Example: an Antecedent containing "Disk #1, Partition #0" and a Dependent ending in
            // DeviceID="E:" give the key "1" and the letter 'E'.
            var diskIdx = ExtractBetween(ant, "Disk #", ",");
            var letter = ExtractBetween(dep, "DeviceID=\"", ":");
            // Rows where either part cannot be found, or where the letter text is empty, are
            // skipped.
            if (diskIdx is null || string.IsNullOrEmpty(letter)) continue;
            if (!lettersByDisk.TryGetValue(diskIdx, out var list)) lettersByDisk[diskIdx] = list = new();
            list.Add(char.ToUpperInvariant(letter[0]));
        }

        var disks = new List<PhysicalDiskInfo>();
        foreach (var row in Select(@"root\cimv2",
            "SELECT Index, Model, MediaType, InterfaceType FROM Win32_DiskDrive"))
        {
            var index = Convert.ToString(row["Index"]) ?? "";
            lettersByDisk.TryGetValue(index, out var letters);

            var mediaType = Convert.ToString(row["MediaType"]) ?? "";
            // Interface names are translated into the same numbers used for MSFT bus types, so
            // DriveMapping can treat both paths alike. For example, "USB" becomes 7.
            var bus = Convert.ToString(row["InterfaceType"])?.ToUpperInvariant() switch
            {
                "USB" => 7, "SCSI" => 1, "IDE" => 3, "1394" => 4, _ => 0,
            };
            // This only matters when the interface is unrecognised: an "External" disk reporting
            // SCSI keeps bus 1, while one with an unknown interface becomes 7.
            var removable = mediaType.Contains("Removable", StringComparison.OrdinalIgnoreCase) ||
                            mediaType.Contains("External", StringComparison.OrdinalIgnoreCase);
            disks.Add(new PhysicalDiskInfo
            {
                DeviceId = index,
                Model = Convert.ToString(row["Model"]),
                MediaType = 0, // Unspecified
                BusType = removable && bus == 0 ? 7 : bus, // externý/USB → USB
                HealthStatus = -1, // Win32_DiskDrive nemá HealthStatus
                Letters = letters?.ToArray() ?? Array.Empty<char>(),
            });
        }
        return disks;
    }

    private static IEnumerable<ManagementBaseObject> Select(string ns, string query)
    {
        // Every call opens its own connection to the given namespace.
        var scope = new ManagementScope(ns, new ConnectionOptions { Timeout = Timeout });
        scope.Connect();
        var q = new ObjectQuery(query);
        var opts = new System.Management.EnumerationOptions { Timeout = Timeout, ReturnImmediately = true };
        using var searcher = new ManagementObjectSearcher(scope, q, opts);
        using var results = searcher.Get();
        var list = new List<ManagementBaseObject>();
        // The results are copied into a list before the searcher and the result collection are
        // disposed when the method returns.
        foreach (ManagementBaseObject o in results) list.Add(o);
        return list;
    }

    /// <summary>
    /// A ushort is read as a character code, and a string contributes its first character. Anything
    /// else gives '\0', meaning no letter.
    /// </summary>
    private static char ToChar(object? value) => value switch
    {
        char c => c,
        ushort u => (char)u,
        string s when s.Length > 0 => s[0],
        _ => '\0',
    };

    /// <summary>
    /// A null or unconvertible value gives null instead of throwing.
    /// </summary>
    private static int? ToInt(object? value)
    {
        try { return value is null ? null : Convert.ToInt32(value); }
        catch { return null; }
    }

    /// <summary>"...Disk #12, Partition #0" → "12" pre start="Disk #" end=",".</summary>
    private static string? ExtractBetween(string s, string start, string end)
    {
        var i = s.IndexOf(start, StringComparison.Ordinal);
        if (i < 0) return null;
        i += start.Length;
        // The end marker is searched for only after the start marker. If either is missing the
        // result is null, and it is an empty string when the end marker immediately follows the
        // start.
        var j = s.IndexOf(end, i, StringComparison.Ordinal);
        return j < 0 ? null : s[i..j];
    }
}
