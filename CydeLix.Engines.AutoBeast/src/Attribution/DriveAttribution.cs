/*
 * Splits each drive's used space into ordered segments: system files (hibernation, paging and swap
 * files), reserved space, the component store, detected bloat, scanned other files and an
 * unaccounted remainder. Inputs are catalog detection results plus optional component-store,
 * storage-scan and System Volume Information figures. Build first picks out detection results by
 * probe kind. Then, for each drive the system probe reports, it computes byte counts and feeds
 * them through a local Add that caps each one at the used bytes still left, so the segments sum
 * exactly to used space. BytesOnDrive apportions a result to a drive by its explicit drive, by its
 * evidence paths, or else by the system drive. Score rates bloat totals against the system drive's
 * size.
 */
using CydeLix.Engines.AutoBeast.Catalog;
using CydeLix.Engines.AutoBeast.Detection;
using CydeLix.Engines.AutoBeast.Detection.Parsers;
using CydeLix.Engines.AutoBeast.Platform;

namespace CydeLix.Engines.AutoBeast.Attribution;

/// <summary>
/// Result of a storage scan, with bytes keyed by drive. Keys are matched to drives after
/// normalisation, so "c" and "C:\" both match "C:".
/// </summary>
public sealed record StorageScanFacts(string ScanId, IReadOnlyDictionary<string, long> BytesByDrive);

public sealed class DriveAttributor
{
    public const string SystemFilesId = "systemFiles";
    public const string ReservedId = "reserved";
    public const string ComponentStoreId = "componentStore";
    public const string BloatId = "bloat";
    public const string FilesId = "files";
    public const string UnaccountedId = "unaccounted";
    public const string NoScanNote = "run the Space analyzer for a full map";
    public const string ComponentStoreNote = "hard links to Windows excluded";

    /// <summary>
    /// A vector whose detector uses any of these kinds, directly or through a composite part, is
    /// kept out of the bloat segment. Its bytes are counted by the system or reserved segments, or
    /// by the component-store and System Volume Information arguments, so excluding it avoids
    /// counting them twice.
    /// </summary>
    private static readonly ProbeKind[] AttributedElsewhere =
    [
        ProbeKind.Hiberfil, ProbeKind.Pagefile, ProbeKind.Swapfile, ProbeKind.ReservedStorage,
        ProbeKind.ShadowStorage, ProbeKind.ComponentStore, ProbeKind.SystemVolumeInformation, ProbeKind.DriveFacts
    ];

    private readonly ISystemProbe _probe;

    public DriveAttributor(ISystemProbe probe)
        => _probe = probe ?? throw new ArgumentNullException(nameof(probe));

    /// <summary>
    /// Returns one entry per drive from the probe, in probe order. Detections are keyed by vector
    /// Id, and vectors with no detection are ignored.
    /// </summary>
    public IReadOnlyList<DriveAttribution> Build(
        IReadOnlyList<VectorDefinition> catalog,
        IReadOnlyDictionary<string, DetectionResult> detections,
        ComponentStoreFacts? componentStore,
        StorageScanFacts? storageScan,
        long? systemVolumeInformationBytes)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(detections);
        var systemDrive = Norm(_probe.SystemDrive);
        // Hibernation, page and swap file results together form the "System files" segment.
        var hiberfil = ProbeResults(catalog, detections, ProbeKind.Hiberfil, ProbeKind.Pagefile, ProbeKind.Swapfile);
        var reserved = ProbeResults(catalog, detections, ProbeKind.ReservedStorage);
        var shadow = ProbeResults(catalog, detections, ProbeKind.ShadowStorage);
        // Bloat means automatic vectors not covered by AttributedElsewhere whose detection has
        // positive Bytes.
        var bloat = catalog
            .Where(v => v.IsAutomatic && !HasProbe(v.Detector, AttributedElsewhere))
            .Select(v => (Vector: v, Result: detections.TryGetValue(v.Id, out var result) ? result : null))
            .Where(t => t.Result is { Bytes: > 0 })
            .Select(t => (t.Vector, t.Result!))
            .ToArray();

        var drives = new List<DriveAttribution>();
        foreach (var fact in _probe.Drives())
        {
            var letter = Norm(fact.Letter);
            // A drive counts as the system drive if the probe flags it or its normalised letter
            // equals the system drive's.
            var isSystem = fact.IsSystem || letter.Equals(systemDrive, StringComparison.OrdinalIgnoreCase);
            // Negative totals become 0 and free bytes are clamped into [0, total], so used is
            // never negative. For example, total 500 with free 600 gives free 500 and used 0.
            long total = Math.Max(0, fact.TotalBytes);
            long free = Math.Clamp(fact.FreeBytes, 0, total);
            long used = total - free;
            long system = hiberfil.Sum(r => BytesOnDrive(r, letter, systemDrive));
            long reservedBytes = 0;
            if (isSystem)
            {
                // Reserved-storage results are charged whole to the system drive, ignoring any
                // drive or evidence they carry.
                reservedBytes += reserved.Sum(r => Math.Max(0, r.Bytes));
            }
            long shadowBytes = shadow.Sum(r => ShadowBytesOnDrive(r, letter, systemDrive));
            reservedBytes += shadowBytes;
            if (isSystem && systemVolumeInformationBytes is { } svi)
            {
                // Only the excess of System Volume Information over shadowBytes is added, since
                // the shadow bytes were already counted. For example, svi 30 GB with shadow 20 GB
                // adds 10 GB; if shadow exceeds svi, nothing is added.
                reservedBytes += Math.Max(0, svi - shadowBytes);
            }

            long componentStoreBytes = 0;
            long otherSystemBytes = 0;
            if (isSystem && componentStore is not null)
            {
                // The component store excludes bytes shared with Windows, and the rest of
                // Explorer's figure becomes otherSystemBytes. For example, actual 8 GB with 5 GB
                // shared gives 3 GB; Explorer's 10 GB then leaves 7 GB. otherSystemBytes gets no
                // segment of its own but is still subtracted from the scan below.
                componentStoreBytes = Math.Max(0, componentStore.ActualBytes - componentStore.SharedWithWindowsBytes);
                otherSystemBytes = Math.Max(0, componentStore.ExplorerReportedBytes - componentStoreBytes);
            }

            long bloatOnDrive = BloatBytesOnDrive(bloat, letter, systemDrive);
            long? otherFiles = null;
            if (storageScan is not null && TryDriveValue(storageScan.BytesByDrive, letter, out var scanned))
            {
                // Other files are the scanned bytes minus the named segments the scan would also
                // have seen; reserved bytes are not subtracted. For example, scanned 200, system
                // 16, component store 3, other system 7 and bloat 20 leave 154.
                otherFiles = Math.Max(0, Math.Max(0, scanned) - system - componentStoreBytes - otherSystemBytes - bloatOnDrive);
            }

            // Six is the largest number of segments a drive can get.
            var segments = new List<AttributionSegment>(6);
            long remaining = used;
            // Each segment is capped at what is still left of used, so earlier segments take
            // priority. If used is 50 and system is 60, System files gets 50 and every later
            // segment gets 0.
            void Add(string id, string label, long bytes, AttributionKind kind, string? note = null)
            {
                long value = Math.Clamp(bytes, 0, remaining);
                remaining -= value;
                segments.Add(new AttributionSegment(id, label, value, kind, note));
            }

            Add(SystemFilesId, "System files", system, AttributionKind.System);
            Add(ReservedId, "Reserved", reservedBytes, AttributionKind.Reserved);
            if (componentStore is not null && isSystem)
            {
                Add(ComponentStoreId, "Component store", componentStoreBytes, AttributionKind.System, ComponentStoreNote);
            }
            Add(BloatId, "Bloat found", bloatOnDrive, AttributionKind.Bloat);
            if (otherFiles is { } of)
            {
                Add(FilesId, "Other files", of, AttributionKind.Files);
            }

            long unaccounted = Math.Max(0, remaining);
            // NoScanNote appears only when no scan value matched this drive.
            segments.Add(new AttributionSegment(UnaccountedId, "Unaccounted", unaccounted, AttributionKind.Unaccounted,
                otherFiles is null ? NoScanNote : null));

            // A blank label falls back to "Windows" for the system drive or "Local disk"
            // otherwise, and the letter is always appended, e.g. "Local disk (D:)".
            drives.Add(new DriveAttribution
            {
                Drive = letter,
                Label = (string.IsNullOrWhiteSpace(fact.Label) ? isSystem ? "Windows" : "Local disk" : fact.Label.Trim()) + " (" + letter + ")",
                TotalBytes = total,
                FreeBytes = free,
                UsedBytes = used,
                Segments = segments,
                UnaccountedBytes = unaccounted,
                ScanId = otherFiles is null ? null : storageScan!.ScanId,
                IsSystemDrive = isSystem,
            });
        }

        return drives;
    }

    /// <summary>
    /// Adds aggressive auto bytes to half the guided bytes, as a percentage of 15% of the system
    /// drive's size (the first drive if none is flagged), with a 1 GiB floor. For a 500 GiB drive
    /// the basis is 75 GiB, so 15 GiB aggressive plus 10 GiB guided weighs 20 GiB, gives 26.67 and
    /// rounds to 27. The result is clamped to 0–100, and with no drives the basis is 1 GiB.
    /// </summary>
    public static int Score(IReadOnlyList<DriveAttribution>? drives, BloatMapTotals totals)
    {
        ArgumentNullException.ThrowIfNull(totals);
        var system = drives?.FirstOrDefault(d => d.IsSystemDrive) ?? drives?.FirstOrDefault();
        double basis = Math.Max((system?.TotalBytes ?? 0) * 0.15, 1.0 * 1024 * 1024 * 1024);
        double weighted = Math.Max(0, totals.AutoBytes.Aggressive) + 0.5 * Math.Max(0, totals.GuidedBytes);
        return Math.Clamp((int)Math.Round(100.0 * weighted / basis, MidpointRounding.AwayFromZero), 0, 100);
    }

    /// <summary>
    /// Returns results in catalog order for vectors whose detector uses any of the kinds, skipping
    /// vectors with no detection or a null one.
    /// </summary>
    private static IReadOnlyList<DetectionResult> ProbeResults(IReadOnlyList<VectorDefinition> catalog, IReadOnlyDictionary<string, DetectionResult> detections, params ProbeKind[] kinds)
    {
        var results = new List<DetectionResult>();
        foreach (var vector in catalog)
        {
            if (HasProbe(vector.Detector, kinds) && detections.TryGetValue(vector.Id, out var result) && result is not null)
            {
                results.Add(result);
            }
        }
        return results;
    }

    /// <summary>
    /// Searches composite parts recursively; any other detector type never matches.
    /// </summary>
    internal static bool HasProbe(DetectorSpec spec, params ProbeKind[] kinds) => spec switch
    {
        ProbeDetector probe => kinds.Contains(probe.Kind),
        CompositeDetector composite => composite.Parts.Any(part => HasProbe(part, kinds)),
        _ => false,
    };

    /// <summary>
    /// A parsable "usedBytes" state value replaces Bytes before apportioning; if it cannot be
    /// parsed, Bytes is used as is.
    /// </summary>
    private static long ShadowBytesOnDrive(DetectionResult r, string letter, string systemDrive)
    {
        if (r.State.TryGetValue("usedBytes", out var raw) && long.TryParse(raw, out var used))
        {
            r = r with { Bytes = used };
        }
        return BytesOnDrive(r, letter, systemDrive);
    }

    /// <summary>
    /// Bytes are placed on a drive in three tiers: an explicit Drive, then the evidence paths, then
    /// the system drive.
    /// </summary>
    internal static long BytesOnDrive(DetectionResult r, string letter, string systemDrive)
    {
        long value = Math.Max(0, r.Bytes);
        if (value == 0)
        {
            return 0;
        }
        if (!string.IsNullOrWhiteSpace(r.Drive))
        {
            return Same(r.Drive, letter) ? value : 0;
        }
        // Evidence splits the value in proportion to bytes under drive-letter paths; evidence
        // without a letter is ignored. For example, value 100 with evidence of 30 on C: and 10 on
        // D: gives C: 75 and D: 25.
        long attributed = 0;
        long onDrive = 0;
        foreach (var evidence in r.Evidence)
        {
            var drive = DriveOf(evidence.Path);
            if (drive is null)
            {
                continue;
            }
            long bytes = Math.Max(0, evidence.Bytes);
            attributed += bytes;
            if (Same(drive, letter))
            {
                onDrive += bytes;
            }
        }
        if (attributed > 0)
        {
            return (long)Math.Round((double)value * onDrive / attributed);
        }
        // With no usable evidence, all bytes go to the system drive.
        return Same(systemDrive, letter) ? value : 0;
    }

    /// <summary>
    /// Sums each bloat result's share of the drive, then removes evidence bytes nested under
    /// another vector's path so overlapping folders count once.
    /// </summary>
    private static long BloatBytesOnDrive(IReadOnlyList<(VectorDefinition Vector, DetectionResult Result)> bloat, string letter, string systemDrive)
    {
        long total = 0;
        foreach (var (_, result) in bloat)
        {
            total += BytesOnDrive(result, letter, systemDrive);
        }
        if (total == 0)
        {
            return 0;
        }

        // Evidence paths without a drive letter are counted as being on the system drive here.
        var entries = bloat
            .SelectMany(t => t.Result.Evidence.Select(e => (t.Vector.Id, Path: NormPath(e.Path), Bytes: Math.Max(0, e.Bytes))))
            .Where(e => e.Path.Length > 0 && Same(DriveOf(e.Path) ?? systemDrive, letter))
            .ToArray();
        long nested = 0;
        foreach (var inner in entries)
        {
            // An entry is nested when its path lies strictly under a different vector's path at a
            // backslash boundary; for example, C:\A\B from one vector falls under C:\A from
            // another, but C:\AB does not. Overlaps within the same vector are not removed.
            bool inside = entries.Any(outer => outer.Id != inner.Id
                && inner.Path.Length > outer.Path.Length
                && inner.Path.StartsWith(outer.Path, StringComparison.OrdinalIgnoreCase)
                && (outer.Path.EndsWith('\\') || inner.Path[outer.Path.Length] == '\\'));
            if (inside)
            {
                nested += inner.Bytes;
            }
        }
        return Math.Max(0, total - nested);
    }

    /// <summary>
    /// Linear scan so keys differing only in case or a trailing slash still match; the first
    /// matching key wins.
    /// </summary>
    private static bool TryDriveValue(IReadOnlyDictionary<string, long> byDrive, string letter, out long value)
    {
        foreach (var row in byDrive)
        {
            if (Same(row.Key, letter))
            {
                value = row.Value;
                return true;
            }
        }
        value = 0;
        return false;
    }

    /// <summary>
    /// Gives an uppercase "X:" only for paths starting with a letter and a colon; UNC and relative
    /// paths give null.
    /// </summary>
    private static string? DriveOf(string path)
        => string.IsNullOrEmpty(path) || path.Length < 2 || path[1] != ':' || !char.IsLetter(path[0])
            ? null : char.ToUpperInvariant(path[0]) + ":";

    /// <summary>
    /// Trailing backslashes are stripped so the nesting check can test for the separator itself.
    /// </summary>
    private static string NormPath(string? p) => (p ?? "").Trim().TrimEnd('\\');

    /// <summary>
    /// For example, "c" gives "C:", " d:\ " gives "D:", and null gives an empty string.
    /// </summary>
    internal static string Norm(string? drive)
    {
        string value = (drive ?? "").Trim().TrimEnd('\\', '/');
        if (value.Length == 1 && char.IsLetter(value[0])) value += ":";
        return value.ToUpperInvariant();
    }

    private static bool Same(string a, string b) => Norm(a).Equals(Norm(b), StringComparison.OrdinalIgnoreCase);
}
