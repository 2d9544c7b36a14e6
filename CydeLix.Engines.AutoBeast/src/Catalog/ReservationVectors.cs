/*
 * Holds a fixed catalog of nine VectorDefinition records for disk space the operating system
 * reserves or compresses. Each record pairs a ProbeDetector, selected by a ProbeKind, with the
 * wording and limits around it: risk tier, consent and undo text, restore-point mode, a typical
 * byte range and a list of edge-case rules. Both shadow-storage entries share
 * ProbeKind.ShadowStorage. The three entries with BloatMode.Auto each carry a ProbeRemediator, and
 * only those three set MinAggressiveness, all to SafetyTier.Balanced. The Guided and Informational
 * entries set MinAggressiveness to null, have no remediator and carry a GuideSpec instead. The
 * storage-sense entry has both a remediator and a guide.
 */
using CydeLix.Core.Settings;

namespace CydeLix.Engines.AutoBeast.Catalog;

/// <summary>
/// System-reservation vectors: disk the OS sets aside out of view (Windows Update reserve,
/// hiberfile, page file, shadow storage, old restore points), plus OS compaction, compression
/// and the Storage Sense policy.
/// </summary>
internal static class ReservationVectors
{
    /// <summary>
    /// The get-only auto-property is initialized once, with the static class, and exposes the List
    /// through IReadOnlyList. Only the old-restore-points entry sets Reversible to false. Every
    /// entry sets Quick to true, and SystemDriveOnly is set on four of them. Byte bounds are MiB
    /// counts multiplied by 1024 twice, and the L suffix keeps that arithmetic in long. For
    /// example, 13000L * 1024 * 1024 gives 13,631,488,000, which is larger than int.MaxValue
    /// (2,147,483,647). Two entries use a TypicalMinBytes of 0 because they free nothing at once.
    /// </summary>
    public static IReadOnlyList<VectorDefinition> All { get; } = new List<VectorDefinition>
    {
        new()
        {
            // This entry runs automatically but only at SafetyTier.Balanced, and it asks for a
            // fresh restore point because releasing the reserve changes servicing behaviour. The
            // 6000 to 8500 MiB range (about 5.9 to 8.3 GiB) brackets the roughly 7 GB the
            // description quotes. The Undo text requires that space to be free again before the
            // reserve can be turned back on. LockingProcesses lists "tiworker" to match the edge
            // case that skips the step while TiWorker.exe is servicing. SystemDriveOnly is set
            // because the reserve exists only on the Windows volume. The edge cases are gates that
            // should be checked before the DISM command runs: a pending reboot, active reserve
            // use, a staged feature update, less than 10 GB free afterwards, or a managed device.
            // The estimate must be confirmed by the free-space delta, because the registry size
            // fields it starts from are only community-known.
            Id = "system.reserved-storage",
            Name = "Reserved Storage (Windows Update reserve)",
            Description =
                "Since Windows 10 1903, Windows holds back about 7 GB of the system drive so updates can "
                + "install without freeing space first. DISM can turn the reserve off and hand the "
                + "space back; future updates then need that space to be free when they install. "
                + "Needs administrator rights.",
            Domain = BloatDomain.Reservations,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Medium,
            MinAggressiveness = SafetyTier.Balanced,
            Remediation = BloatRemediation.Command,
            Tool = "DISM.exe /Online /Set-ReservedStorageState /State:Disabled",
            RequiresElevation = true,
            Reversible = true,
            Undo = "Inverse command: DISM.exe /Online /Set-ReservedStorageState /State:Enabled "
                + "(needs the ~7 GB free again).",
            Consent =
                "After this, Windows no longer holds about 7 GB in reserve for updates. Future "
                + "updates may fail or ask you to free space if the drive is nearly full. You can "
                + "turn the reserve back on at any time.",
            RestorePoint = RestorePointMode.Fresh,
            ProtectedLocation = false,
            TypicalMinBytes = 6000L * 1024 * 1024,
            TypicalMaxBytes = 8500L * 1024 * 1024,
            Icon = "hard-drive",
            Sources = new[]
            {
                "https://learn.microsoft.com/en-us/windows-hardware/manufacture/desktop/dism-storage-reserve",
                "https://support.microsoft.com/help/4496396",
            },
            Detector = new ProbeDetector(ProbeKind.ReservedStorage),
            Remediator = new ProbeRemediator(ProbeKind.ReservedStorage),
            LockingProcesses = new[] { "tiworker" },
            BaseConfidence = 65,
            Frequency = Frequency.VeryCommon,
            OsVersions = "Windows 10 2004+ and all Windows 11 (DISM /Set-ReservedStorageState); "
                + "Windows 10 1903-1909 only via the ShippedWithReserves registry value, which is not used",
            EdgeCases = new[]
            {
                "Skip when a reboot is pending (WindowsUpdate\\Auto Update\\RebootRequired, Component "
                + "Based Servicing\\RebootPending or Session Manager PendingFileRenameOperations present).",
                "Skip while ReserveManager ActiveScenario is non-zero or TiWorker.exe is servicing; when "
                + "DISM prints the documented 'not supported when reserved storage is in use' text, report "
                + "retry-later and never force.",
                "Skip when a feature update is downloaded but not installed; the reserve is about to be "
                + "consumed.",
                "Skip when the system volume would have less than 10 GB free after the reserve is released.",
                "Skip on domain- or MDM-managed devices; WSUS/ConfigMgr already toggles the reserve around update installs.",
                "Report 0 bytes when ReserveManager PassedPolicy = 0 or the disk is below MinDiskSize (about "
                + "20 GB): the reserve was never created and DISM already reports it disabled.",
                "Estimate = BaseHardReserveSize + HardReserveAdjustment only; never add BaseSoftReserveSize; "
                + "the registry fields are community-known, so confirm with the free-space delta after the command.",
                "Run DISM with /English so the state string is locale-neutral; prefer "
                + "Get-WindowsReservedStorageState when the Dism module is available.",
                "When free space did not change after the command, note that the release may complete after the next reboot.",
                "An in-place upgrade may re-enable the reserve from the image; re-detect after each feature update.",
            },
            Quick = true,
            ItemNoun = "reserve",
            SystemDriveOnly = true,
        },

        new()
        {
            Id = "system.hiberfil.off",
            Name = "Hibernation file (hiberfil.sys)",
            Description =
                "hiberfil.sys is pre-allocated at about 40% of installed RAM whenever hibernation is on, "
                + "which is the default on most PCs. Turning hibernation off deletes the file and frees "
                + "the whole reservation, but Fast Startup and Hybrid Sleep go with it, so this only fits "
                + "desktops where none of those features are used. Where Fast Startup is wanted, the "
                + "reduced hiberfile type (about 30 to 50% smaller) is the guided alternative. "
                + "Needs administrator rights.",
            Domain = BloatDomain.Reservations,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Medium,
            MinAggressiveness = SafetyTier.Balanced,
            Remediation = BloatRemediation.Command,
            Tool = "powercfg.exe /hibernate off",
            RequiresElevation = true,
            Reversible = true,
            Undo = "Inverse command: powercfg.exe /hibernate on, then the recorded /type (reduced) or the "
                + "recorded /size percent (full) is re-applied.",
            Consent =
                "After this, you can no longer hibernate. Fast Startup and Hybrid Sleep are turned off, so "
                + "cold boots take longer. A laptop on critical battery shuts down instead of saving its "
                + "session, and a desktop that loses power while asleep loses its open work.",
            RestorePoint = RestorePointMode.Fresh,
            ProtectedLocation = false,
            TypicalMinBytes = 1600L * 1024 * 1024,
            TypicalMaxBytes = 13000L * 1024 * 1024,
            Icon = "moon",
            Sources = new[]
            {
                "https://learn.microsoft.com/en-us/windows-hardware/design/device-experiences/powercfg-command-line-options",
                "https://learn.microsoft.com/en-us/windows-hardware/manufacture/desktop/compact-os",
            },
            Detector = new ProbeDetector(ProbeKind.Hiberfil),
            Remediator = new ProbeRemediator(ProbeKind.Hiberfil),
            BaseConfidence = 60,
            Frequency = Frequency.VeryCommon,
            OsVersions = "Windows 10 22H2 and Windows 11 21H2-25H2; identical powercfg syntax and Fast Startup dependency",
            EdgeCases = new[]
            {
                "Skip unless HibernateEnabled = 1; bytes = hiberfil.sys length, and when the directory entry "
                + "reports 0 bytes estimate HiberFileSizePercent (0 = 40) percent of TotalPhysicalMemory and "
                + "mark the finding estimated.",
                "Route to the guided path on portable devices: Win32_SystemEnclosure.ChassisTypes in "
                + "{8,9,10,11,12,14,18,21,30,31,32}, or Win32_Battery present, or Modern Standby "
                + "(powercfg /a 'Standby (S0 Low Power Idle)' / AoAc). Win32_Battery alone is unreliable "
                + "(HID UPS units enumerate on desktops), so check the chassis too.",
                "Route to the guided path when HYBRIDSLEEP (SUB_SLEEP) is non-zero on AC, even on a desktop; "
                + "Hybrid Sleep needs a full hiberfile.",
                "Route to the guided path when any of BATACTIONCRIT, BATACTIONLOW, LIDACTION, PBUTTONACTION or "
                + "SBUTTONACTION resolves to index 2 (hibernate) on AC or DC, or HIBERNATEIDLE is non-zero on AC or DC.",
                "Read power values with PowerGetActiveScheme + PowerReadACValueIndex / PowerReadDCValueIndex; "
                + "powercfg /q and /a text is localized and only a hint.",
                "Skip when the policy HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\System HiberbootEnabled "
                + "forces Fast Startup, or the 'Require use of fast startup' group policy is set.",
                "Automatic only when Microsoft-Windows-Kernel-Boot event 27 shows no 'boot type 0x1' (fast "
                + "startup) or '0x2' (resume from hibernation) in the last 30 days and the System log's "
                + "oldest record covers 30+ days; insufficient history is unknown, not evidence, and "
                + "routes to the guided path. Cleared logs and freshly imaged PCs report 'insufficient history'.",
                "Skip when Win32_ComputerSystem.HypervisorPresent = true as a guest or the model contains "
                + "Virtual/VMware/VirtualBox, and when powercfg /a reports hibernation unsupported.",
                "Record HibernateEnabled, HiberFileType, HiberFileSizePercent, HiberbootEnabled and the "
                + "HYBRIDSLEEP AC/DC indexes before the command; HiberFileType persists across "
                + "/hibernate off, so undo re-issues /size 0 and /type reduced only when it no longer "
                + "equals the recorded value.",
                "Undo order: powercfg /hibernate on first; a recorded non-zero HiberFileSizePercent is "
                + "restored with powercfg /hibernate /size <pct> (which also turns hibernation on); "
                + "HYBRIDSLEEP is re-applied with powercfg /setacvalueindex and /setdcvalueindex.",
                "Confirm %SYSTEMDRIVE%\\hiberfil.sys no longer exists (ERROR_FILE_NOT_FOUND) and verify with "
                + "the free-space delta; release is immediate.",
                "Reduced-type alternative (guided, keeps Fast Startup): powercfg /hibernate /size 0 then "
                + "powercfg /hibernate /type reduced; the /size step silently re-enables hibernation, so never "
                + "run it on a PC where hibernation was off. Classify a missing HiberFileType by file length: "
                + ">= 35% of RAM = full, 15-25% = reduced.",
                "If Fast Startup is already off (HiberbootEnabled = 0) and hibernation is unused, the reduced "
                + "file buys nothing; turning hibernation off is the right rung.",
                "Wake-on-timer tasks (powercfg /waketimers) only wake from sleep afterwards; some OEM "
                + "firmware-update tools and Intel RST configurations expect S4 support; the Hibernate power-menu "
                + "entry disappears once HibernateEnabled = 0 and Settings does not warn.",
                "If you later run powercfg /h /size N, hibernation is silently re-enabled at N% (documented side effect).",
            },
            Quick = true,
            ItemNoun = "hibernation file",
            SystemDriveOnly = true,
        },

        new()
        {
            Id = "system.vss.shadowstorage-cap",
            Name = "Shadow storage maximum (System Protection cap)",
            Description =
                "The VSS diff area that stores restore points can be set to a very large or unbounded "
                + "maximum, letting restore points take tens of GB over time. Lowering the cap while "
                + "keeping it well above current usage bounds future growth and is exactly reversible. "
                + "Once usage crosses the new cap, Windows evicts the oldest restore points sooner than it "
                + "would have, so CydeLix shows the numbers and the exact command instead of resizing "
                + "on its own.",
            Domain = BloatDomain.Reservations,
            Mode = BloatMode.Guided,
            Tier = RiskTier.Medium,
            MinAggressiveness = null,
            Remediation = BloatRemediation.Guided,
            Tool = "vssadmin.exe resize shadowstorage /for=<Vol>: /on=<Vol>: /maxsize=<N>GB",
            RequiresElevation = true,
            Reversible = true,
            Undo = "Inverse command: vssadmin.exe resize shadowstorage /for=<Vol>: /on=<Vol>: /maxsize=<recorded "
                + "bytes> (a unit-less value is bytes) or /maxsize=UNBOUNDED.",
            Consent =
                "After this, System Protection is limited to the new maximum. Existing restore points stay "
                + "for now, but Windows removes the oldest ones sooner than before once the limit is "
                + "reached, and older Previous Versions of files go with them.",
            RestorePoint = RestorePointMode.None,
            ProtectedLocation = true,
            TypicalMinBytes = 0,
            TypicalMaxBytes = 100000L * 1024 * 1024,
            Icon = "shield",
            Sources = new[]
            {
                "https://learn.microsoft.com/en-us/windows-server/administration/windows-commands/vssadmin-resize-shadowstorage",
                "https://learn.microsoft.com/en-us/previous-versions/windows/desktop/vsswmi/win32-shadowstorage",
            },
            Detector = new ProbeDetector(ProbeKind.ShadowStorage),
            Guide = new GuideSpec(
                "Lower the System Protection maximum so restore points cannot grow past a sensible share of "
                + "the drive. Keep the new cap above what is used today; nothing is evicted by the resize "
                + "itself while the cap stays above the allocated space.",
                new[]
                {
                    "Note the current Max Usage (vssadmin list shadowstorage, or Win32_ShadowStorage.MaxSpace) so you can put it back.",
                    "Pick a target that is the largest of: 5% of the volume, allocated space + 512 MB, used space x 1.25, used space + 2 GB. Never go below the allocated space; if the target is not below the current maximum there is nothing to do.",
                    "Run the resize command from an elevated prompt with your drive letter and target size.",
                    "Check that the number of restore points is unchanged (vssadmin list shadows); if any disappeared, put the recorded maximum back straight away.",
                    "The same value can be set in SystemPropertiesProtection.exe > Configure > Max Usage.",
                },
                new[]
                {
                    "vssadmin list shadowstorage",
                    "vssadmin resize shadowstorage /for=C: /on=C: /maxsize=10GB",
                    "vssadmin resize shadowstorage /for=C: /on=C: /maxsize=UNBOUNDED",
                },
                Warning: "Microsoft warns that resizing the storage association may cause shadow copies to disappear. "
                    + "Keep the new maximum well above current usage and check the restore-point count afterwards.",
                DocsUrl: "https://learn.microsoft.com/en-us/windows-server/administration/windows-commands/vssadmin-resize-shadowstorage"),
            BaseConfidence = 60,
            Frequency = Frequency.Common,
            OsVersions = "Windows 10 22H2 and Windows 11 21H2-25H2; same syntax; the System Protection UI shows the same value",
            EdgeCases = new[]
            {
                "Flag only when MaxSpace > 15% of the DiffVolume capacity or MaxSpace = 18446744073709551615 "
                + "(UNBOUNDED); the percentage denominator is the /on volume (DiffVolume), not the /for volume.",
                "Skip volumes with no shadowstorage association (protection off); client SKUs cannot create one.",
                "Skip volumes that hold Windows Backup versions (wbadmin get versions) or any persistent shadow "
                + "from a provider other than {b5946137-7b9f-4925-af80-51abd60b20d5}; third-party backup products "
                + "may rely on large diff areas.",
                "Read UsedSpace and AllocatedSpace from Win32_ShadowStorage immediately before any resize; "
                + "vssadmin list shadowstorage output is localized and rounded, so never parse its GB numbers "
                + "for thresholds.",
                "Report 'future growth bounded' = old MaxSpace - new MaxSpace; no bytes are freed immediately by "
                + "design, so never add them to reclaimable totals.",
                "Documented minimum is 1 MB (units KB/MB/GB/TB/PB/EB, bytes if no unit); a 320 MB floor is a "
                + "community-observed rejection on client SKUs.",
            },
            Quick = true,
            ItemNoun = "shadow storage association",
        },

        new()
        {
            Id = "system.pagefile",
            Name = "Page file (pagefile.sys)",
            Description =
                "pagefile.sys is normally system-managed, but custom fixed sizes far larger than needed, or "
                + "page files on several drives, tie up tens of GB. Shrinking or removing it can cause "
                + "out-of-memory failures and break crash dumps, so CydeLix only explains the situation "
                + "and opens the official Virtual Memory dialog. Its size is advisory and never counted as "
                + "reclaimable.",
            Domain = BloatDomain.Reservations,
            Mode = BloatMode.Guided,
            Tier = RiskTier.Medium,
            MinAggressiveness = null,
            Remediation = BloatRemediation.Guided,
            Tool = "SystemPropertiesPerformance.exe (Performance Options > Advanced > Virtual memory > Change...)",
            LockingProcesses = System.Array.Empty<string>(),
            RequiresElevation = true,
            Reversible = true,
            Undo = "Re-select 'Automatically manage paging file size for all drives', or re-enter the recorded "
                + "Initial/Maximum sizes, in the same dialog; a reboot applies it.",
            Consent =
                "After this, Windows has less virtual memory on this drive. Programs that need more memory "
                + "than RAM plus the page file may crash until you enlarge it again. Crash dumps need a "
                + "system-managed page file on the Windows drive.",
            RestorePoint = RestorePointMode.None,
            ProtectedLocation = false,
            TypicalMinBytes = 1L * 1024 * 1024 * 1024,
            TypicalMaxBytes = 40000L * 1024 * 1024,
            Icon = "memory-stick",
            Sources = new[]
            {
                "https://learn.microsoft.com/en-us/windows/win32/cimwin32a/win32-pagefilesetting",
                "https://learn.microsoft.com/en-us/windows/win32/cimwin32a/win32-pagefileusage",
                "https://learn.microsoft.com/en-us/windows/client-management/introduction-page-file",
                "https://learn.microsoft.com/en-us/troubleshoot/windows-server/performance/memory-dump-file-options",
            },
            Detector = new ProbeDetector(ProbeKind.Pagefile),
            Guide = new GuideSpec(
                "Review the page file per drive and, if it is oversized or spread over several drives, put it "
                + "back to system-managed in the Virtual Memory dialog.",
                new[]
                {
                    "Note the current settings first (system-managed or the custom Initial/Maximum sizes per drive) so you can restore them.",
                    "Open the Virtual Memory dialog: SystemPropertiesPerformance.exe > Advanced > Virtual memory > Change.",
                    "Choose 'Automatically manage paging file size for all drives' as the safe default.",
                    "If you want the space on the Windows drive, move a custom page file to another internal SSD but keep a system-managed page file on the Windows drive whenever crash dumps are enabled (a 400 MB file only supports small dumps).",
                    "Never choose 'No paging file' when crash dumps are enabled or the PC has less than 16 GB of RAM. Changes apply after a reboot.",
                },
                new[] { "SystemPropertiesPerformance.exe", "SystemPropertiesAdvanced.exe" },
                Warning: "Too small a page file makes programs fail with out-of-memory errors under load and "
                    + "stops kernel crash dumps from being written.",
                DocsUrl: "https://learn.microsoft.com/en-us/windows/client-management/introduction-page-file"),
            BaseConfidence = 60,
            Frequency = Frequency.VeryCommon,
            OsVersions = "Windows 10 22H2 and Windows 11 21H2-25H2; identical WMI classes and dialog; wmic pagefileset is unavailable on 24H2+",
            EdgeCases = new[]
            {
                "Treat Win32_ComputerSystem.AutomaticManagedPagefile = TRUE with no Win32_PageFileSetting rows as system-managed, not absent.",
                "Enumerate pagefile.sys only on Win32_LogicalDisk.DriveType = 3 volumes; flag removable (DriveType = 2) page files separately; never probe optical or network drives; never use wmic.exe.",
                "Flag only when a custom MaximumSize > 1.5 x TotalPhysicalMemory and PeakUsage < 25% of "
                + "AllocatedBaseSize with LastBootUpTime older than 3 days (otherwise report 'insufficient "
                + "uptime'), or more than one page file on internal fixed drives, or a page file on a "
                + "removable volume.",
                "Show the advisory saving (current size - max(PeakUsage x 2, 1 GB)) as information only; never add it to reclaimable totals.",
                "Crash-dump gate: CrashDumpEnabled 1, 2 or 7 (or 1 with FilterPages = 1) without "
                + "DedicatedDumpFile needs a system-managed or RAM-sized page file on the boot volume; "
                + "report a DedicatedDumpFile, never delete it.",
                "'?:\\pagefile.sys' in PagingFiles means Windows picks the drive at boot; use "
                + "Win32_PageFileUsage.Name for the real location.",
                "Fall back to informational when HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\System locks the dialog.",
                "PeakUsage since boot is not the long-term peak; VM, Adobe and CAD users size page files on "
                + "purpose. swapfile.sys disappears with the page file and Compact OS / low-RAM devices need it "
                + "for commit charge.",
            },
            Quick = true,
            ItemNoun = "page file",
        },

        new()
        {
            Id = "system.compactos",
            Name = "Compact OS (compress Windows system files)",
            Description =
                "Compact OS keeps the operating system files compressed and reads them transparently, "
                + "saving about 2 to 4 GB with little cost on SSD systems. compact.exe reports whether the "
                + "OS is already compact and whether Windows judged it worthwhile. Turning it on is a "
                + "documented, reversible Microsoft operation that takes 10 to 20 minutes, so it is offered "
                + "as a guided step. AutoBeast reads the state with compact.exe /CompactOS:query and shows a "
                + "typical saving when Windows is not compact.",
            Domain = BloatDomain.Reservations,
            Mode = BloatMode.Guided,
            Tier = RiskTier.Low,
            MinAggressiveness = null,
            Remediation = BloatRemediation.Guided,
            Tool = "compact.exe /CompactOS:always",
            RequiresElevation = true,
            Reversible = true,
            Undo = "Inverse command: compact.exe /CompactOS:never, after confirming free space is at least the "
                + "measured saving.",
            Consent =
                "After this, Windows system files stay compressed on disk. Nothing is removed. On slow "
                + "hardware some reads may be a little slower until you run compact /CompactOS:never.",
            RestorePoint = RestorePointMode.None,
            ProtectedLocation = true,
            TypicalMinBytes = 1500L * 1024 * 1024,
            TypicalMaxBytes = 4000L * 1024 * 1024,
            Frequency = Frequency.VeryCommon,
            OsVersions = "Windows 10 and Windows 11 (all targets); Windows Update maintains the compact state afterwards",
            Icon = "package",
            Sources = new[]
            {
                "https://learn.microsoft.com/en-us/windows-hardware/manufacture/desktop/compact-os",
                "https://learn.microsoft.com/en-us/windows-server/administration/windows-commands/compact",
            },
            Detector = new ProbeDetector(ProbeKind.CompactOs),
            Guide = new GuideSpec(
                "Compress the Windows system files in place with Compact OS. Windows keeps them compressed "
                + "through future updates and you can undo it with one command.",
                new[]
                {
                    "Check the current state: compact.exe /CompactOS:query. If it says Windows determined compaction is not beneficial for this system, stop here; never override that verdict.",
                    "Skip on spinning disks and eMMC storage, when the drive has less than 2 GB free, while BitLocker encryption is in progress, or while a Windows Update install is pending (TiWorker active, reboot pending).",
                    "Run compact.exe /CompactOS:always from an elevated prompt; it streams per-file output and takes 10 to 20 minutes.",
                    "Run /CompactOS:query again and compare free space before and after; expect 2 to 3 GB on Windows 11 24H2, up to about 3.7 GB on older images.",
                    "To undo, make sure free space is at least the saving, then run compact.exe /CompactOS:never.",
                },
                new[] { "compact.exe /CompactOS:query", "compact.exe /CompactOS:always", "compact.exe /CompactOS:never" },
                Warning: "Compact OS is the only supported way to compress System32 and WinSxS; never run "
                    + "compact /C or /EXE on those folders by hand.",
                DocsUrl: "https://learn.microsoft.com/en-us/windows-hardware/manufacture/desktop/compact-os"),
            BaseConfidence = 75,
            EdgeCases = new[]
            {
                "Detect the state locale-independently with FSCTL_GET_EXTERNAL_BACKING on "
                + "%WINDIR%\\System32\\ntoskrnl.exe (WOF_PROVIDER_FILE = compact, ERROR_OBJECT_NOT_EXTERNALLY_BACKED "
                + "= not compact); compact.exe gives no distinct exit code per state.",
                "Skip when /CompactOS:query reports 'not beneficial', when the system disk is MediaType HDD or "
                + "Unspecified with SpindleSpeed > 0, when it is eMMC, or when manage-bde -status shows encryption "
                + "in progress on the system volume.",
                "Refuse to start when system-volume free space < 2 GB or servicing is pending (TiWorker.exe active, "
                + "CBS RebootPending present); compaction and servicing contend for the same files.",
                "Measure the saving by the free-space delta on the system volume; per-file sums under %WINDIR% "
                + "over-count WinSxS hard links unless deduped by volume serial + file index.",
                "Windows Update servicing takes longer while compact; ReFS volumes cannot host Compact OS; "
                + "BitLocker and Dev Drive are unaffected.",
                "A partial run leaves a mixed per-file state that is still fully readable.",
            },
            Quick = true,
            ItemNoun = "system volume",
            SystemDriveOnly = true,
        },

        new()
        {
            Id = "system.ntfs-folder-compression",
            Name = "NTFS compression of large static folders",
            Description =
                "NTFS transparent compression typically recovers 20 to 50% of the space in document, "
                + "source-code and portable-app folders without removing anything. It is a guided, "
                + "exactly reversible operation limited to folders you own that are not synced to a "
                + "cloud provider. Bytes are not measured up front.",
            Domain = BloatDomain.Reservations,
            Mode = BloatMode.Guided,
            Tier = RiskTier.Safe,
            MinAggressiveness = null,
            Remediation = BloatRemediation.Guided,
            Tool = "compact.exe /C /S:\"<dir>\" /I /Q",
            RequiresElevation = false,
            Reversible = true,
            SurfaceWhenUnmeasured = true,
            Undo = "Inverse command: compact.exe /U /S:\"<dir>\" /I /Q (or /U /EXE /S:\"<dir>\" /I /Q for "
                + "/EXE-compressed folders) once free space is at least the recorded saving.",
            Consent =
                "After this, the selected folders stay compressed on disk. Files open normally. Very "
                + "large or frequently changed files may read and write a little slower until you "
                + "decompress them.",
            RestorePoint = RestorePointMode.None,
            ProtectedLocation = false,
            TypicalMinBytes = 200L * 1024 * 1024,
            TypicalMaxBytes = 20000L * 1024 * 1024,
            Frequency = Frequency.Common,
            OsVersions = "Windows 10 22H2 and Windows 11 21H2-25H2; /EXE:XPRESS4K/8K/16K/LZX available since Windows 10 1507",
            Icon = "folder-archive",
            Sources = new[]
            {
                "https://learn.microsoft.com/en-us/windows-server/administration/windows-commands/compact",
                "https://learn.microsoft.com/en-us/windows/win32/fileio/file-compression-and-decompression",
            },
            Detector = new ProbeDetector(ProbeKind.DriveFacts),
            Guide = new GuideSpec(
                "Compress large, rarely changed folders you own (Documents, Desktop, source trees, portable "
                + "apps under %LOCALAPPDATA%\\Programs) with NTFS compression. Access stays transparent; "
                + "Explorer shows a compression badge.",
                new[]
                {
                    "Pick folders of 1 GB or more that hold text, source, XML, CSV, logs or binaries; skip folders full of zip, docx, jpg, mp4, 7z or vhdx files, which do not compress.",
                    "Skip anything synced by OneDrive, Dropbox, Google Drive or iCloud (on Windows 11 Home, Documents and Desktop are often redirected into OneDrive), Outlook .ost/.pst files, VM disks, databases, game libraries and every Windows or Program Files folder.",
                    "Run compact.exe /C /S:\"<folder>\" /I /Q as yourself (LZNT1). For read-mostly binaries use compact.exe /C /EXE:LZX /S:\"<folder>\" /I /Q instead.",
                    "Read the ratio compact prints at the end and note it; that is the saving you need free before undoing.",
                    "To undo, run compact.exe /U /S:\"<folder>\" /I /Q, or compact.exe /U /EXE /S:\"<folder>\" /I /Q for /EXE folders (plain /U does not uncompress them). /U on the folder also clears its compression flag so new files stop compressing.",
                },
                new[]
                {
                    "compact.exe /C /S:\"%USERPROFILE%\\source\" /I /Q",
                    "compact.exe /C /EXE:LZX /S:\"%LOCALAPPDATA%\\Programs\" /I /Q",
                    "compact.exe /U /S:\"%USERPROFILE%\\source\" /I /Q",
                    "compact.exe /U /EXE /S:\"%LOCALAPPDATA%\\Programs\" /I /Q",
                },
                Warning: "Never compress cloud placeholders, the Windows folder, WinSxS, System32, "
                    + "Windows\\Installer or Program Files; Compact OS is the supported path for OS files.",
                DocsUrl: "https://learn.microsoft.com/en-us/windows-server/administration/windows-commands/compact"),
            BaseConfidence = 85,
            EdgeCases = new[]
            {
                "Resolve Documents and Desktop with SHGetKnownFolderPath; exclude any root under "
                + "HKCU\\Software\\Microsoft\\OneDrive\\Accounts\\*\\UserFolder, Dropbox, Google Drive or iCloud "
                + "and report 'synced folder, not eligible'.",
                "Gate each root on GetVolumeInformationW reporting FILE_FILE_COMPRESSION (ReFS, Dev Drive, exFAT "
                + "and FAT32 do not).",
                "Skip files with FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS, RECALL_ON_OPEN, PINNED/UNPINNED, any reparse "
                + "point (cloud tags, junctions, symlinks) and FILE_ATTRIBUTE_SPARSE_FILE; never hand them to compact.",
                "Treat FILE_ATTRIBUTE_COMPRESSED (LZNT1) or IO_REPARSE_TAG_WOF / FSCTL_GET_EXTERNAL_BACKING as "
                + "already compressed; /EXE modes do not set the compressed attribute.",
                "Pre-filter .ost, .pst, .vhd, .vhdx, .vmdk and database files by extension; skip files over about "
                + "30 GB (LZNT1 size limit).",
                "Dedupe hard links by volume serial + file index; offer only folders >= 1 GB with an estimated "
                + "saving >= 20%.",
                "Never pass /A or /F; do not follow reparse points or junctions; elevation only when the folder is "
                + "not user-owned.",
                "/EXE algorithms decompress on write, so use them only for read-mostly folders; files another app "
                + "holds open are skipped and reported.",
            },
            Quick = true,
            ItemNoun = "folder",
        },

        new()
        {
            Id = "system.vss.old-restore-points",
            Name = "Old System Restore points",
            Description =
                "System Protection stores restore points as VSS shadow copies inside System Volume "
                + "Information, and the diff area often grows to 5 to 10% of the volume. Deleting the "
                + "oldest shadows while keeping the newest ones frees that space, but it is permanent "
                + "and also removes older Previous Versions of files, so you pick the exact shadows to "
                + "delete on every run. Needs administrator rights.",
            Domain = BloatDomain.Reservations,
            Mode = BloatMode.Guided,
            Tier = RiskTier.High,
            MinAggressiveness = null,
            Remediation = BloatRemediation.Guided,
            Tool = "vssadmin.exe delete shadows /for=<X>: /shadow=<ShadowID>",
            RequiresElevation = true,
            Reversible = false,
            Undo = "Not reversible: a deleted shadow copy cannot be recreated. The retained newest restore "
                + "points are a forward safety net, not an undo.",
            Consent =
                "After this, you cannot restore Windows to the restore points you chose to delete, and "
                + "older Previous Versions of files kept only in those restore points are gone for good. "
                + "Only the newest restore points stay.",
            RestorePoint = RestorePointMode.None,
            ProtectedLocation = true,
            TypicalMinBytes = 1000L * 1024 * 1024,
            TypicalMaxBytes = 50000L * 1024 * 1024,
            Icon = "history",
            Sources = new[]
            {
                "https://learn.microsoft.com/en-us/windows-server/administration/windows-commands/vssadmin-delete-shadows",
                "https://learn.microsoft.com/en-us/windows-server/administration/windows-commands/vssadmin-list-shadowstorage",
                "https://learn.microsoft.com/en-us/previous-versions/windows/desktop/vsswmi/win32-shadowcopy",
                "https://learn.microsoft.com/en-us/previous-versions/windows/desktop/vsswmi/win32-shadowstorage",
                "https://learn.microsoft.com/en-us/powershell/module/microsoft.powershell.management/checkpoint-computer",
                "https://learn.microsoft.com/en-us/windows/win32/sr/restore-points",
            },
            Detector = new ProbeDetector(ProbeKind.ShadowStorage),
            Guide = new GuideSpec(
                "Delete the oldest restore points one by one, keeping the newest two or three. Each shadow "
                + "is chosen by its ID; nothing is deleted wholesale.",
                new[]
                {
                    "Create a fresh restore point first (System Protection > Create, or Checkpoint-Computer). Windows may silently skip it inside the 24-hour throttle, so treat the newest existing point as protected either way.",
                    "List the shadows for the drive: vssadmin list shadows /for=C:. Note each Shadow Copy ID and creation time; match them to the restore-point descriptions in System Restore.",
                    "Keep the newest 2 (or more) plus the one you just created. Never delete when that leaves fewer than 2.",
                    "Delete the chosen shadows one at a time, oldest first, with vssadmin delete shadows /for=C: /shadow=<ID without braces>. Never use /oldest, /all or diskshadow.",
                    "Run vssadmin list shadowstorage again to see the space returned. The official 'keep only the newest' baseline is Disk Cleanup > More Options > System Restore and Shadow Copies.",
                },
                new[] { "vssadmin list shadows /for=C:", "vssadmin delete shadows /for=C: /shadow=<ShadowID>", "vssadmin list shadowstorage" },
                Warning: "Permanent. Do this only on drives that are not a Windows Backup target: image backup "
                    + "versions are stored as shadow copies and would be deleted too.",
                DocsUrl: "https://learn.microsoft.com/en-us/windows-server/administration/windows-commands/vssadmin-delete-shadows"),
            BaseConfidence = 50,
            Frequency = Frequency.Common,
            OsVersions = "Windows 10 22H2 and Windows 11 21H2-25H2; System Protection is off by default on "
                + "clean installs but often on from OEM images. Checkpoint-Computer exists only in Windows "
                + "PowerShell 5.1; use root\\default SystemRestore via CIM from .NET",
            EdgeCases = new[]
            {
                "Query Win32_ShadowCopy / Win32_ShadowStorage elevated only (0x80041014 without admin); "
                + "prefer WMI bytes over the localized vssadmin text.",
                "Count only shadows with ProviderID = {b5946137-7b9f-4925-af80-51abd60b20d5}, ClientAccessible "
                + "= TRUE and Persistent = TRUE, per volume (a restore point spans one shadow per protected volume).",
                "Map VolumeName / DeviceObject to a drive letter through Win32_Volume.DeviceID before building "
                + "/for=X:; strip the braces from Win32_ShadowCopy.ID for /shadow=.",
                "Skip volumes where System Protection is off, where the DisableSR policy = 1, or where "
                + "wbadmin get versions reports backup versions stored on that volume (Windows Backup target).",
                "Per-shadow size is unknown before deletion (diff-area blocks are shared); report only the "
                + "Win32_ShadowStorage.UsedSpace delta measured after each delete.",
                "Never delete when the eligible count <= N; never touch shadows from other providers or "
                + "non-client-accessible shadows; a shadow created less than 24 h ago by an installer can be "
                + "the only one.",
                "Deleting during an in-progress backup or Windows Update can fail with VSS_E_OBJECT_NOT_FOUND or "
                + "busy; retry later.",
                "Treat every drive letter separately, each subject to the backup-target exclusion.",
            },
            Quick = true,
            ItemNoun = "restore point",
        },

        new()
        {
            Id = "system.storage-sense-policy",
            Name = "Storage Sense (weekly temporary-file cleanup)",
            Description =
                "Storage Sense is the built-in scheduled cleanup for temporary files, the Recycle Bin, "
                + "Downloads and OneDrive placeholders. Its per-user settings live in the registry, so "
                + "CydeLix can turn on weekly temporary-file cleanup in a reversible way. "
                + "Recycle Bin and Downloads purging delete your files on a schedule and are never "
                + "turned on by CydeLix. Frees nothing today; the value is what Windows keeps "
                + "clearing later.",
            Domain = BloatDomain.Reservations,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Medium,
            MinAggressiveness = SafetyTier.Balanced,
            Remediation = BloatRemediation.Registry,
            Tool = "HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\StorageSense\\Parameters\\StoragePolicy: "
                + "01=1, 2048=7, 04=1, 08=0, 256=0, 32=0, 512=0, 02=0",
            RequiresElevation = false,
            Reversible = true,
            Undo = "The previous registry values are recorded and restored; values that were absent are deleted again.",
            Consent =
                "After this, Windows clears temporary files every week on its own. Your Recycle Bin and "
                + "Downloads are left alone unless you turn those options on yourself in Settings. If you "
                + "enable Recycle Bin cleanup there, deleted files older than the chosen age are removed "
                + "for good and cannot be restored from the bin.",
            RestorePoint = RestorePointMode.Recent,
            ProtectedLocation = false,
            TypicalMinBytes = 0,
            TypicalMaxBytes = 5000L * 1024 * 1024,
            Icon = "calendar-clock",
            Sources = new[]
            {
                "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-storage",
                "https://support.microsoft.com/en-us/windows/manage-drive-space-with-storage-sense-654f6ada-7bfc-45e5-966b-e24aded96ad5",
                "https://learn.microsoft.com/en-us/windows/apps/develop/launch/launch-settings-app",
            },
            Detector = new ProbeDetector(ProbeKind.StorageSense),
            Remediator = new ProbeRemediator(ProbeKind.StorageSense),
            Guide = new GuideSpec(
                "Review or change what Storage Sense cleans and how often in Settings.",
                new[]
                {
                    "Open Settings > System > Storage > Storage Sense.",
                    "Turn on 'Cleanup of temporary files' and pick a schedule; weekly is a good default.",
                    "Leave Recycle Bin and Downloads cleanup off unless you accept that deleted or downloaded files older than the chosen age are removed for good.",
                    "Use 'Run Storage Sense now' to clear temporary files straight away.",
                },
                null,
                "ms-settings:storagepolicies",
                DocsUrl: "https://support.microsoft.com/en-us/windows/manage-drive-space-with-storage-sense-654f6ada-7bfc-45e5-966b-e24aded96ad5",
                Warning: "Recycle Bin cleanup purges deleted files on a schedule; they cannot be restored from the bin afterwards."),
            BaseConfidence = 65,
            Frequency = Frequency.VeryCommon,
            OsVersions = "Windows 10 1903+ (22H2) and Windows 11; Windows 11 adds 'Cleanup recommendations' "
                + "(ms-settings:storagesense); value names identical",
            EdgeCases = new[]
            {
                "Write only 01 = 1, 2048 = 7 (weekly) and 04 = 1, and explicitly write 08 = 0, 256 = 0, 32 = 0, "
                + "512 = 0 and 02 = 0 so absent-value defaults cannot enable Recycle Bin, Downloads or OneDrive "
                + "dehydration cleanup.",
                "Never write 08 = 1 or a non-zero 256 (Recycle Bin purge), 32/512 (Downloads) or 02/128 (OneDrive "
                + "dehydration); those are the user's own choice in Settings.",
                "Record the existing DWORDs (or note absent) for 01, 2048, 04, 08, 256, 32, 512, 02 and 128 before "
                + "writing; undo restores them or deletes the ones that were absent.",
                "Treat absent DWORDs as 'default', not 'off': Windows 11 defaults to on with cadence 0 (low disk "
                + "space), Windows 10 defaults to off; never flag a Windows 11 machine with no StoragePolicy key as disabled.",
                "Any value present under HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\StorageSense is authoritative "
                + "for that setting; route to the informational path when AllowStorageSenseGlobal = 0 locks the UI; "
                + "Intune-managed devices overwrite HKCU at the next sync.",
                "Write in the interactive user's context; under an elevated different token write HKU\\<SID> of the "
                + "logged-on user. Storage Sense is per user; other profiles keep their own settings.",
                "Set StoragePoliciesChanged = 1 so the Settings UI reflects the change (community-known; a missing "
                + "value is non-fatal).",
                "Report expected recurring reclaim as the current size of %TEMP% (windows.temp.user), never as bytes "
                + "freed by this step.",
            },
            Quick = true,
            ItemNoun = "setting",
        },

        new()
        {
            Id = "system.swapfile",
            Name = "swapfile.sys (Store app swap file)",
            Description =
                "swapfile.sys is a small hidden file, 16 MB by default and at most a few hundred MB, that "
                + "Windows uses to suspend and resume Store (UWP/MSIX) apps. It exists only while a "
                + "page file sits on the system drive. It is too small to matter and disabling it is an "
                + "unsupported registry tweak, so CydeLix only reports it.",
            Domain = BloatDomain.Reservations,
            Mode = BloatMode.Informational,
            Tier = RiskTier.Safe,
            MinAggressiveness = null,
            Remediation = BloatRemediation.Informational,
            Tool = null,
            RequiresElevation = false,
            Reversible = true,
            Undo = "Nothing to undo: CydeLix does not change this file. Windows recreates it at boot "
                + "whenever a page file exists on the system drive.",
            Consent =
                "After this nothing changes: CydeLix never touches swapfile.sys, which is a few "
                + "megabytes used by Windows Store apps.",
            RestorePoint = RestorePointMode.None,
            ProtectedLocation = false,
            TypicalMinBytes = 16L * 1024 * 1024,
            TypicalMaxBytes = 512L * 1024 * 1024,
            Quick = true, ItemNoun = "swap file", SystemDriveOnly = true,
            Icon = "file",
            Sources = new[]
            {
                "https://learn.microsoft.com/en-us/windows/client-management/introduction-page-file",
            },
            Detector = new ProbeDetector(ProbeKind.Swapfile),
            Guide = new GuideSpec(
                "Leave swapfile.sys alone. It is a few megabytes that let Windows suspend Store apps to disk instead of keeping them in RAM.",
                new[]
                {
                    "The file only shows in Explorer with hidden and protected operating-system files visible; it is not bloat.",
                    "It disappears only when the page file is removed from the Windows drive (see the page file entry), which is not recommended.",
                    "If a third-party optimizer set SwapfileControl = 0 under HKLM\\SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Memory Management, that unsupported tweak stops Windows from creating the file; removing the value (elevated, reboot required) is a separate decision.",
                },
                DocsUrl: "https://learn.microsoft.com/en-us/windows/client-management/introduction-page-file"),
            LockingProcesses = new[] { "system" },
            BaseConfidence = 85,
            Frequency = Frequency.VeryCommon,
            OsVersions = "Windows 8+, unchanged on Windows 10 22H2 and Windows 11 21H2-25H2",
            EdgeCases = new[]
            {
                "Report the size only; never count it as reclaimable and never delete it.",
                "Absence is expected when the page file lives on a non-system volume or is disabled; do not report "
                + "it as a page-file problem.",
                "Flag SwapfileControl as a misconfiguration only when the value is present with data 0 "
                + "(community-known, unsupported); a value of 1 is harmless.",
            },
        },
    };
}
