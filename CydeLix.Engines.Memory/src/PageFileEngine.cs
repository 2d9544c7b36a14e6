/*
 * Reads the page file, crash dump and drive state from the registry, WMI, the file system and
 * native memory queries, and combines them into one PageFileConfig snapshot. The three setters
 * follow one order: check elevation, read the previous registry value, write the new one, record
 * an undo step with the previous value, then append an audit entry. A failed write is audited and
 * returned as a failed result, and no undo step is recorded for it. The only shared mutable state
 * is the drive-kind map, cached for five minutes behind a lock.
 */
using CydeLix.Core;
using CydeLix.Core.Audit;
using CydeLix.Core.Logging;
using CydeLix.Core.Rpc;
using CydeLix.Core.Safety;

namespace CydeLix.Engines.Memory;

/// <summary>
/// Page file configuration: what is set, what is in use, drive awareness (SSD vs HDD)
/// and the crash dump settings that depend on the page file.
///
/// Everything that changes the machine is elevated and undoable. The previous registry value is
/// backed up, so a change can be put back as it was, including "no page file". The kernel reads
/// these values only at boot, so a reboot is what makes any of it take effect.
/// </summary>
internal sealed class PageFileEngine {
    /// <summary>
    /// The same value name is used for reading, writing and the undo target, so all three always
    /// point at one registry value.
    /// </summary>
    private const string PagingFilesValue = "PagingFiles";
    private readonly AppServices _services;
    private readonly MemoryUndo _undo;
    /// <summary>
    /// _kindGate guards _kinds and _kindsAt together. _kindsAt starts at MinValue, so the first
    /// call always queries WMI.
    /// </summary>
    private readonly object _kindGate = new();
    private Dictionary<string, DriveKind>? _kinds;
    private DateTime _kindsAt = DateTime.MinValue;

    public PageFileEngine(AppServices services, MemoryUndo undo) {
        _services = services;
        _undo = undo;
    }

    /// <summary>The drive Windows itself runs on.</summary>
    public static string SystemDrive {
        get {
            // For a system directory such as C:\Windows the root is "C:\", which is normalized.
            // "C:" is used only when no root can be found.
            var root = Path.GetPathRoot(Environment.SystemDirectory);
            return string.IsNullOrEmpty(root) ? "C:" : PagingFiles.NormalizeDrive(root);
        }
    }

    public PageFileConfig Read() {
        // The parsed configured value is used for Automatic, Entries, the pending-reboot check and
        // the crash dump warning. These all reflect what is saved, not what is running.
        PagingFiles.Parsed registry = PagingFiles.Parse(MemoryRegistry.ReadMulti("MemoryManagement", PagingFilesValue));
        List<PageFileInfo> inUse = InUse();
        CrashDumpType crashDump = CrashDump.FromRegistry(
            MemoryRegistry.ReadDword("CrashControl", "CrashDumpEnabled"),
            MemoryRegistry.ReadDword("CrashControl", "FilterPages"));
        string systemDrive = SystemDrive;
        // The warning checks the configured page file on the system drive. The page file in use
        // this session is not considered.
        string? crashDumpWarning = CrashDump.Warning(crashDump, PagingFiles.HasSystemDrivePageFile(registry, systemDrive), systemDrive);
        // Missing registry values fall back to paths under SystemRoot. Overwrite and AutoReboot
        // count as on when the value is absent.
        CrashDumpConfig dump = new(crashDump,
            MemoryRegistry.ReadString("CrashControl", "DumpFile")
                ?? Environment.ExpandEnvironmentVariables(@"%SystemRoot%\MEMORY.DMP"),
            MemoryRegistry.ReadString("CrashControl", "MinidumpDir")
                ?? Environment.ExpandEnvironmentVariables(@"%SystemRoot%\Minidump"),
            (MemoryRegistry.ReadDword("CrashControl", "Overwrite") ?? 1) != 0,
            (MemoryRegistry.ReadDword("CrashControl", "AutoReboot") ?? 1) != 0,
            crashDumpWarning);

        // Stays null when swapfile.sys is absent or cannot be read, because any exception is
        // swallowed.
        long? swap = null;
        try {
            var swapfile = new FileInfo(Path.Combine(systemDrive + @"\", "swapfile.sys"));
            if (swapfile.Exists) swap = swapfile.Length;
        } catch { /* not present or not readable */ }

        var status = Native.MemoryStatus();
        var perf = Native.PerformanceInfo();
        // A failed native query yields 0, which is passed on to the recommender. Commit peak is
        // counted in pages, so 2,000,000 pages × 4096 bytes gives 8,192,000,000 bytes.
        long totalRam = status is null ? 0 : (long)status.Value.ullTotalPhys;
        long peakBytes = perf is null ? 0 : (long)perf.Value.CommitPeak * (long)perf.Value.PageSize;

        return new PageFileConfig {
            IsElevated = Platform.IsElevated,
            AutomaticManaged = registry.Automatic,
            Entries = registry.Entries,
            PageFiles = inUse,
            PendingReboot = PagingFiles.IsPending(registry, inUse),
            ClearAtShutdown = (MemoryRegistry.ReadDword("MemoryManagement", "ClearPageFileAtShutdown") ?? 0) != 0,
            SwapFileBytes = swap,
            Recommendation = PageFileRecommender.Recommend(totalRam, peakBytes, crashDump),
            CrashDump = dump,
            Drives = Drives()
        };
    }

    /// <summary>The page files actually in use during this session.</summary>
    private static List<PageFileInfo> InUse() =>
        Wmi.Query("SELECT Name, AllocatedBaseSize, CurrentUsage, PeakUsage FROM Win32_PageFileUsage", @"root\cimv2", 10)
            .Select(r => {
                // Rows without a Name are dropped by the null filter below. The sizes are treated
                // as megabytes and converted to bytes, so 4096 becomes 4,294,967,296.
                string? name = Wmi.Str(r, "Name");
                if (name is null) return null;
                return new PageFileInfo(name, PagingFiles.NormalizeDrive(name),
                    (Wmi.Long(r, "AllocatedBaseSize") ?? 0) * 1048576L,
                    (Wmi.Long(r, "CurrentUsage") ?? 0) * 1048576L,
                    (Wmi.Long(r, "PeakUsage") ?? 0) * 1048576L);
            })
            .Where(p => p is not null)
            .ToList()!;

    /// <summary>
    /// Fixed local drives with their device kind. The kind comes from the storage WMI namespace
    /// joined through the partition list.
    /// </summary>
    private List<DriveSummary> Drives() {
        // The drive kinds may come from the five-minute cache.
        Dictionary<string, DriveKind> kinds = DriveKinds();
        string systemDrive = SystemDrive;
        var result = new List<DriveSummary>();
        foreach (DriveInfo drive in DriveInfo.GetDrives()) {
            try {
                // Only fixed, ready drives can hold a page file, so removable, network and
                // not-ready drives are skipped.
                if (drive.DriveType != DriveType.Fixed || !drive.IsReady) continue;
                string letter = PagingFiles.NormalizeDrive(drive.Name);
                string? label = null;
                // A label that cannot be read leaves the label null, and the drive is still
                // listed.
                try { label = string.IsNullOrWhiteSpace(drive.VolumeLabel) ? null : drive.VolumeLabel; }
                catch { /* label unreadable, not fatal */ }
                // A drive with no storage-namespace match is reported as Unknown. The system-drive
                // flag ignores case.
                result.Add(new DriveSummary(letter, label, drive.AvailableFreeSpace, drive.TotalSize,
                    kinds.TryGetValue(letter, out DriveKind k) ? k : DriveKind.Unknown,
                    string.Equals(letter, systemDrive, StringComparison.OrdinalIgnoreCase)));
            } catch {
                /* one unreadable drive should not hide the rest */
            }
        }
        return result;
    }

    private Dictionary<string, DriveKind> DriveKinds() {
        lock (_kindGate) {
            // A cache hit returns the same dictionary instance, so callers must not modify it.
            if (_kinds is not null && (DateTime.UtcNow - _kindsAt).TotalMinutes < 5) return _kinds;
            // Keys ignore case, so "c:" and "C:" find the same entry.
            var kinds = new Dictionary<string, DriveKind>(StringComparer.OrdinalIgnoreCase);
            // MediaType: 3 = HDD, 4 = SSD.
            try {
                // The map is keyed by DeviceId as a string, so that the partition's DiskNumber can
                // be matched through ToString.
                var byDisk = Wmi.Query("SELECT DeviceId, MediaType FROM MSFT_PhysicalDisk", @"root\Microsoft\Windows\Storage", 5)
                    .Where(r => Wmi.Str(r, "DeviceId") is not null)
                    .ToDictionary(r => Wmi.Str(r, "DeviceId")!, r => Wmi.Long(r, "MediaType") switch {
                        4 => DriveKind.Ssd,
                        3 => DriveKind.Hdd,
                        _ => DriveKind.Unknown
                    });
                // DriveLetter arrives as a character code. For example, code 100 ('d') on
                // DiskNumber 1, with DeviceId "1" reported as an SSD, stores "D:" as Ssd.
                foreach (var row in Wmi.Query("SELECT DriveLetter, DiskNumber FROM MSFT_Partition", @"root\Microsoft\Windows\Storage", 5)) {
                    if (!row.TryGetValue("DriveLetter", out object? letter) || letter is null) continue;
                    int code = Convert.ToInt32(letter);
                    // Codes at or below 32 cover NUL and space, which means the partition has no
                    // letter.
                    if (code <= 32) continue; // empty DriveLetter is reported as NUL
                    if (Wmi.Long(row, "DiskNumber") is { } disk && byDisk.TryGetValue(disk.ToString(), out DriveKind kind))
                        kinds[((char)code).ToString().ToUpperInvariant() + ":"] = kind;
                }
            } catch (Exception ex) {
                Log.Debug($"Drive kinds unavailable: {ex.Message}");
            }
            // Even a failed or partial result is cached for five minutes, so a failing query is
            // not repeated on every read.
            _kinds = kinds;
            _kindsAt = DateTime.UtcNow;
            return kinds;
        }
    }

    /// <summary>Replace the page file configuration, backing up the previous value for undo.</summary>
    public async Task<SystemChangeResult> SetPageFileAsync(PageFileSetRequest req, CancellationToken ct) {
        // Elevation is checked before anything is read or written.
        Platform.RequireElevation("Changing the page file");
        PagingFiles.Parsed current = PagingFiles.Parse(MemoryRegistry.ReadMulti("MemoryManagement", PagingFilesValue));
        // None entries are dropped and drives are normalized, so that validation, the duplicate
        // check and Format all compare the same form.
        var entries = (req.Entries ?? new List<PageFileEntry>())
            .Where(e => e.Mode != PageFileMode.None)
            .Select(e => e with { Drive = PagingFiles.NormalizeDrive(e.Drive) })
            .ToList();

        // An automatic configuration skips both the empty-list confirmation and the validation.
        if (!req.Automatic) {
            // An empty manual list is accepted only with explicit acknowledgement.
            if (entries.Count == 0 && !req.AcknowledgeNoPageFile)
                throw RpcException.InvalidParams("This saves a configuration with no page file. Confirm that you want no page file, or choose a drive.");
            Validate(entries, current);
        }

        string[] value = PagingFiles.Format(req.Automatic, entries);
        // The raw previous value is captured, including null when it is absent, for the undo step.
        string[]? previous = MemoryRegistry.ReadMulti("MemoryManagement", PagingFilesValue);
        string summary = req.Automatic ? "automatic (Windows manages every drive)"
            : entries.Count == 0 ? "no page file"
            : string.Join(", ", entries.Select(Describe));

        // A failed write returns a failure result instead of throwing. No undo entry is recorded,
        // since nothing changed.
        try {
            MemoryRegistry.WriteMulti("MemoryManagement", PagingFilesValue, value);
        } catch (Exception ex) {
            _services.Audit.Append("memory.setPageFile", summary, AuditOutcome.Failure, detail: ex.Message);
            return new SystemChangeResult(false, "The page file settings could not be saved: " + ex.Message);
        }
        // The undo step is recorded only after the write has succeeded. The returned id may be
        // null.
        string? undoId = await RecordAsync("Page file: " + summary, new[] {
            new UndoStep("memory", "registry.restore", RegistryUndo.Target("MemoryManagement", PagingFilesValue), RegistryUndo.EncodeMulti(previous), "Page file configuration")
        }, ct).ConfigureAwait(false);
        _services.Audit.Append("memory.setPageFile", summary, AuditOutcome.Success, detail: "Previous: " + (previous is null ? "none" : string.Join("; ", previous)));
        return new SystemChangeResult(true, "Page file saved as " + summary + ". Restart Windows to apply it.", undoId, RebootRequired: true);
    }

    /// <summary>
    /// For example, "D: 1024-4096 MB", or "E: system managed".
    /// </summary>
    private static string Describe(PageFileEntry e) =>
        e.Mode == PageFileMode.Custom ? $"{e.Drive} {e.InitialMb}-{e.MaximumMb} MB" : $"{e.Drive} system managed";

    /// <summary>Reject configurations the kernel would refuse later, before anything is written.</summary>
    private static void Validate(List<PageFileEntry> entries, PagingFiles.Parsed current) {
        // Drives are already normalized, so "d:" and "D:" count as the same drive.
        if (entries.Select(e => e.Drive).Distinct(StringComparer.OrdinalIgnoreCase).Count() != entries.Count)
            throw RpcException.InvalidParams("Each drive can have only one page file entry.");

        foreach (PageFileEntry entry in entries) {
            DriveInfo? drive = null;
            // If enumerating drives throws, drive stays null and the entry is rejected below.
            try { drive = DriveInfo.GetDrives().FirstOrDefault(x => string.Equals(PagingFiles.NormalizeDrive(x.Name), entry.Drive, StringComparison.OrdinalIgnoreCase)); }
            catch { }
            if (drive is null || drive.DriveType != DriveType.Fixed || !drive.IsReady)
                throw RpcException.InvalidParams($"{entry.Drive} is not a fixed local drive, so it cannot hold a page file.");
            // System-managed entries only need the drive check. Sizes are checked for Custom
            // entries only.
            if (entry.Mode != PageFileMode.Custom) continue;

            // A missing size becomes 0, so it fails the 16 MB minimum or the maximum check.
            int initial = entry.InitialMb ?? 0, maximum = entry.MaximumMb ?? 0;
            if (initial < 16)
                throw RpcException.InvalidParams($"The initial size on {entry.Drive} must be at least 16 MB.");
            if (maximum < initial)
                throw RpcException.InvalidParams($"The maximum size on {entry.Drive} must be at least the initial size.");

            // A drive that already holds the current page file would have that file deleted first, so its own space counts.
            long existing = 0;
            // Example: 10240 MB free plus an existing 4096 MB pagefile.sys gives an allowance of
            // 14336 MB, so a 16384 MB maximum is rejected.
            if (current.Entries.Any(c => string.Equals(c.Drive, entry.Drive, StringComparison.OrdinalIgnoreCase))) {
                // If the existing file cannot be read, it counts as 0, which gives the stricter
                // allowance.
                try { existing = new FileInfo(entry.Drive + @"\pagefile.sys").Length; } catch { }
            }
            long allowanceMb = (drive.AvailableFreeSpace + existing) / 1048576L;
            if (maximum > allowanceMb)
                throw RpcException.InvalidParams($"{entry.Drive} has room for about {allowanceMb:N0} MB of page file, less than the {maximum:N0} MB maximum.");
        }
    }

    /// <summary>Set the kind of crash dump (the kernel reads these values only at boot).</summary>
    public async Task<SystemChangeResult> SetCrashDumpAsync(CrashDumpType type, CancellationToken ct) {
        Platform.RequireElevation("Changing the crash dump type");
        (int enabled, int filter) = CrashDump.ToRegistry(type);
        // Both previous values are read before writing, so the undo steps restore the exact
        // earlier pair, including absence.
        int? prevEnabled = MemoryRegistry.ReadDword("CrashControl", "CrashDumpEnabled");
        int? prevFilter = MemoryRegistry.ReadDword("CrashControl", "FilterPages");
        try {
            MemoryRegistry.WriteDword("CrashControl", "CrashDumpEnabled", enabled);
            // FilterPages is written for Complete and Active, or when it already exists. Other
            // types then do not create a new value.
            if (type is CrashDumpType.Complete or CrashDumpType.Active || prevFilter is not null)
                MemoryRegistry.WriteDword("CrashControl", "FilterPages", filter);
        } catch (Exception ex) {
            _services.Audit.Append("memory.setCrashDump", type.ToString(), AuditOutcome.Failure, detail: ex.Message);
            return new SystemChangeResult(false, "The crash dump type could not be saved: " + ex.Message);
        }
        string? undoId = await RecordAsync("Crash dump type: " + type.ToString().ToLowerInvariant(), new[] {
            new UndoStep("memory", "registry.restore", RegistryUndo.Target("CrashControl", "CrashDumpEnabled"), RegistryUndo.EncodeDword(prevEnabled), "Crash dump type"),
            new UndoStep("memory", "registry.restore", RegistryUndo.Target("CrashControl", "FilterPages"), RegistryUndo.EncodeDword(prevFilter), "Active dump filter")
        }, ct).ConfigureAwait(false);
        // The previous type is re-derived from the saved pair, so the audit shows a type rather
        // than raw numbers.
        _services.Audit.Append("memory.setCrashDump", type.ToString(), AuditOutcome.Success,
            detail: $"Previous type: {CrashDump.FromRegistry(prevEnabled, prevFilter)}.");
        // Re-derive the warning from the current page file configuration.
        PagingFiles.Parsed registry = PagingFiles.Parse(MemoryRegistry.ReadMulti("MemoryManagement", PagingFilesValue));
        // The warning is checked against the configured page file on the system drive.
        string? warning = CrashDump.Warning(type, PagingFiles.HasSystemDrivePageFile(registry, SystemDrive), SystemDrive);
        // The None type gets its own wording. Any warning is appended to the message.
        string base_ = type == CrashDumpType.None ? "Crash dumps are turned off. Restart Windows to apply this."
            : $"Crash dump type set to {type.ToString().ToLowerInvariant()}. Restart Windows to apply it.";
        return new SystemChangeResult(true, warning is null ? base_ : base_ + " " + warning, undoId, RebootRequired: true);
    }

    /// <summary>Wipe the page file at shutdown. Opt in only: it slows every shutdown noticeably.</summary>
    public async Task<SystemChangeResult> SetClearAtShutdownAsync(bool enabled, CancellationToken ct) {
        Platform.RequireElevation("Changing the clear page file at shutdown setting");
        // prev is null when the value was never set, and the undo step receives it as is.
        int? prev = MemoryRegistry.ReadDword("MemoryManagement", "ClearPageFileAtShutdown");
        try {
            MemoryRegistry.WriteDword("MemoryManagement", "ClearPageFileAtShutdown", enabled ? 1 : 0);
        } catch (Exception ex) {
            _services.Audit.Append("memory.setClearPageFileAtShutdown", enabled.ToString(), AuditOutcome.Failure, detail: ex.Message);
            return new SystemChangeResult(false, "The setting could not be saved: " + ex.Message);
        }
        string? undoId = await RecordAsync("Clear page file at shutdown: " + (enabled ? "on" : "off"), new[] {
            new UndoStep("memory", "registry.restore", RegistryUndo.Target("MemoryManagement", "ClearPageFileAtShutdown"), RegistryUndo.EncodeDword(prev), "Clear page file at shutdown")
        }, ct).ConfigureAwait(false);
        _services.Audit.Append("memory.setClearPageFileAtShutdown", enabled.ToString(), AuditOutcome.Success,
            detail: "Previous: " + (prev is null ? "not set" : prev.ToString()) + ".");
        // RebootRequired is set for both on and off.
        return new SystemChangeResult(true, enabled
            ? "Windows will wipe the page file at every shutdown. This can make shutdown take noticeably longer."
            : "Windows will keep the page file contents at shutdown.", undoId, RebootRequired: true);
    }

    /// <summary>
    /// Delegates to MemoryUndo and returns its id, which may be null.
    /// </summary>
    private Task<string?> RecordAsync(string description, IReadOnlyList<UndoStep> steps, CancellationToken ct) =>
        _undo.RecordAsync(description, steps, ct);
}
