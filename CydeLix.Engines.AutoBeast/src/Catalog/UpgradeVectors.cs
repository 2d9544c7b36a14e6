/*
 * Builds a fixed catalog of ten cleanup vectors for the upgrade and servicing domain, such as the
 * old Windows installation, update caches, component store cleanup, setup staging folders and
 * setup logs. Each entry pairs descriptive metadata with a detector and, for the eight Auto-mode
 * entries, a remediator. That metadata covers risk tier, minimum aggressiveness, restore-point
 * mode, reversibility, consent and undo text, a typical size range, locking process names and
 * edge-case notes. The two Guided-mode entries set MinAggressiveness to null and carry a GuideSpec
 * with user-run steps and commands instead of a remediator. The list is built once, when the class
 * is first initialized. The OsVersions and EdgeCases fields are plain strings that nothing in this
 * list evaluates.
 */
using CydeLix.Core.Settings;

namespace CydeLix.Engines.AutoBeast.Catalog;

/// <summary>
/// A static holder with no instance state. Its single member, All, is the whole catalog, so adding
/// a vector means appending another object initializer to that list.
/// </summary>
internal static class UpgradeVectors
{
    /// <summary>
    /// A getter-only auto-property initialized once in the static initializer, so the reference
    /// cannot be reassigned after type load. The entries keep their listed order because a List
    /// preserves insertion order. Every entry sets Domain to BloatDomain.Upgrade and
    /// RequiresElevation to true. Ids are dotted strings that other entries' EdgeCases text refers
    /// to by name, such as servicing.cbs-persist-logs. Where CleanerRuleId is set, the same rule id
    /// is passed to both the CleanerRuleDetector and the CleanerRuleRemediator, so changing one
    /// without the others splits detection from remediation.
    /// </summary>
    public static IReadOnlyList<VectorDefinition> All { get; } = new List<VectorDefinition>
    {
        new()
        {
            // The size bounds are mebibytes shifted into bytes. For example, 8000L << 20 = 8000 ×
            // 1,048,576 = 8,388,608,000 bytes, and 60000L << 20 = 62,914,560,000 bytes. The L
            // suffix keeps the shift in 64-bit long arithmetic, because 8,388,608,000 exceeds
            // Int32.MaxValue (2,147,483,647) and would overflow as an int. This entry's
            // ProbeDetector gets ProbeKind.WindowsOld with no second argument. The staging-folder
            // entry below reuses the same ProbeKind but passes a pipe-separated list of folder
            // names. The remediator receives the three handler names that the Tool text lists,
            // together with 2400.
            Id = "upgrade.windows-old", Name = "Previous Windows installation", Domain = BloatDomain.Upgrade,
            Description = "C:\\Windows.old is the full copy of your previous Windows version, programs and profiles that a feature upgrade or a repair install keeps for 10 days so you can go back. Windows deletes it itself when the window expires, but it often survives when that cleanup never ran. Removing it frees 8 to 60 GB and ends the ability to roll back. AutoBeast measures it together with the $WINDOWS.~BT, $WINDOWS.~WS, $GetCurrent and $SysReset staging folders and removes it only through Disk Cleanup's own Previous Installations handler; the Cleaner page offers the file-based windows.old rule instead.",
            Mode = BloatMode.Auto, Tier = RiskTier.High, MinAggressiveness = SafetyTier.Aggressive,
            Remediation = BloatRemediation.Cleanmgr,
            Tool = "cleanmgr.exe /sagerun:91 (StateFlags0091 = 2 under VolumeCaches\\Previous Installations, Temporary Setup Files and Windows Upgrade Log Files)",
            RequiresElevation = true, Reversible = false,
            Undo = "Not reversible. The restore point created before this step protects Windows itself, not the old installation; only the Windows.old\\Users subtree, when it was moved to the vault first, can be restored during the vault retention period.",
            Consent = "After this you will no longer be able to go back to your previous version of Windows, and any files that existed only in the old installation will be permanently deleted.",
            RestorePoint = RestorePointMode.Fresh, ProtectedLocation = false,
            TypicalMinBytes = 8000L << 20, TypicalMaxBytes = 60000L << 20,
            Sources = new[]
            {
                "https://learn.microsoft.com/en-us/windows-hardware/manufacture/desktop/dism-uninstallos-command-line-options",
                "https://support.microsoft.com/en-us/windows/deployment/install-upgrade/delete-your-previous-version-of-windows",
                "https://support.microsoft.com/en-us/servicing/os/windows/2022/02/kb5012334-delete-the-windows-old-folder-using-storage-sense-in-the-settings-app",
                "https://learn.microsoft.com/en-us/troubleshoot/windows-server/backup-and-storage/automating-disk-cleanup-tool",
                "https://learn.microsoft.com/en-us/windows-server/administration/windows-commands/cleanmgr",
            },
            Icon = "history",
            Detector = new ProbeDetector(ProbeKind.WindowsOld),
            Remediator = new CleanmgrRemediator(
                new[] { "Previous Installations", "Temporary Setup Files", "Windows Upgrade Log Files" }, 2400),
            LockingProcesses = new[] { "setuphost", "setupprep", "trustedinstaller" },
            BaseConfidence = 50, Frequency = Frequency.Common,
            OsVersions = "Windows 10 22H2, Windows 11 24H2/25H2. Windows 11 also creates it for the Fix problems using Windows Update repair install. DISM /Remove-OSUninstall needs Windows 10 1803 or later.",
            EdgeCases = new[]
            {
                "Route to the guided path (ms-settings:storagesense, Temporary files, Previous Windows installation(s)) while the rollback window is still open: remaining days = the DISM /Online /Get-OSUninstallWindow /English window length minus (now - HKLM\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\InstallDate), cross-checked with the folder creation time; days remaining > 0 is never executed automatically, even at aggressive.",
                "Treat a non-zero exit from DISM /Get-OSUninstallWindow as no rollback registered (custom install from media): the folder is pure waste and the automatic path applies.",
                "Skip while Setup is in progress: SetupHost.exe or SetupPrep.exe running, HKLM\\SYSTEM\\Setup\\SetupType not 0, CBS RebootPending present, or WindowsUpdate\\Auto Update\\RebootRequired present.",
                "Act only when %SYSTEMDRIVE% is the boot volume and Windows.old\\Windows\\System32\\config exists; a second OS volume or a mounted image is never touched.",
                "Never select the Upgrade Discarded Files handler with this step; it can hold user documents Setup failed to migrate and needs its own opt-in.",
                "Size with the Previous Installations handler's GetSpaceUsed; the enumeration fallback must count each (volume, file index) once because Windows.old\\Windows\\WinSxS is a hard-link farm, never descend into directory reparse points, and count allocation size for OneDrive placeholders and WOF-compressed files.",
                "Never take ownership or delete by hand; when the folder remains after the handler, stop and report the residue. The research procedure for a residue is: move Windows.old\\Users\\* to the vault first, then let the Cleaner's windows.old rule remove the rest.",
                "Verify by path (GetFileAttributesExW on Windows.old fails with ERROR_FILE_NOT_FOUND), never by the cleanmgr exit code, which is 0 even when a handler skipped.",
                "After a successful removal, when DISM /Online /Get-OSUninstallWindow still reports a registration, run DISM /Online /Remove-OSUninstall so Settings stops offering Go back; a failure there (no registration) is harmless.",
                "Show the size, creation date and remaining rollback days in the consent line.",
                "Do not gate on the \\Microsoft\\Windows\\Setup\\SetupCleanupTask scheduled task existing; it is transient.",
            },
            ItemNoun = "previous installation", SystemDriveOnly = true,
        },
        new()
        {
            Id = "do.cache-official-clear", Name = "Delivery Optimization cache", Domain = BloatDomain.Upgrade,
            Description = "Update content Windows keeps so it can share it with other PCs. It lives in an access-restricted NetworkService profile folder and is bounded by the DOMaxCacheAge (3 days by default) and DOMaxCacheSize policies. AutoBeast measures it through the Delivery Optimization service and clears it with the in-box Delete-DeliveryOptimizationCache cmdlet, which keeps the service's index consistent; the Cleaner page offers the file-based windows.deliveryoptimization rule instead.",
            Mode = BloatMode.Auto, Tier = RiskTier.Safe, MinAggressiveness = SafetyTier.Conservative,
            Remediation = BloatRemediation.Command,
            Tool = "powershell.exe -NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"try { Delete-DeliveryOptimizationCache -Force -ErrorAction Stop; exit 0 } catch { exit 1 }\"",
            RequiresElevation = true, Reversible = true,
            Undo = "Regenerates on its own: Windows downloads update content again on demand. Nothing is moved to the vault.",
            Consent = "After this you will no longer be able to share already downloaded update content with other PCs on your network until it is downloaded again.",
            RestorePoint = RestorePointMode.Recent, ProtectedLocation = false,
            TypicalMinBytes = 0, TypicalMaxBytes = 10000L << 20,
            Sources = new[]
            {
                "https://learn.microsoft.com/en-us/powershell/module/deliveryoptimization/delete-deliveryoptimizationcache",
                "https://learn.microsoft.com/en-us/windows/deployment/do/waas-delivery-optimization-reference",
            },
            Icon = "share-2",
            Detector = new ProbeDetector(ProbeKind.DeliveryOptimization),
            Remediator = new ProbeRemediator(ProbeKind.DeliveryOptimization),
            LockingProcesses = Array.Empty<string>(),
            BaseConfidence = 85, Frequency = Frequency.VeryCommon,
            OsVersions = "Windows 10 22H2 and Windows 11 24H2/25H2 (cache under ServiceProfiles\\NetworkService since 1803).",
            EdgeCases = new[]
            {
                "Skip at conservative when Get-DeliveryOptimizationStatus shows any Status = Downloading, or when the active connection is metered; re-downloading a multi-GB update on a metered link is a real cost.",
                "Never pass -IncludePinnedFiles; pinned content (MDM or Connected Cache pre-seeded) is kept on purpose.",
                "Measure through the Delivery Optimization Files handler's GetSpaceUsed or Get-DeliveryOptimizationStatus filtered to Status Caching or Complete and Pinned = false; FileSize is the full content size, so partial downloads over-report.",
                "When the cmdlet is missing (module absent on stripped SKUs), run the cleanmgr Delivery Optimization Files handler instead; never delete the cache files by path.",
                "When DoSvc is stopped or disabled the handler fails; measure the Cache folder elevated with backup semantics, never by changing ACLs, and still clear only through the cmdlet or handler.",
                "Honour DOModifyCacheDrive from HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\DeliveryOptimization and the effective value under HKLM\\SOFTWARE\\Microsoft\\Windows\\DeliveryOptimization\\Config; the cache may live at <drive>:\\DeliveryOptimization\\Cache.",
                "The legacy %WINDIR%\\SoftwareDistribution\\DeliveryOptimization\\Cache path is pre-1803 only; do not report a false 0 on modern builds.",
                "Verify by the PowerShell exit code (0) and a re-measure that shows 0 or only pinned bytes; DoSvc keeps running throughout.",
                "The service runs inside svchost.exe, so no locking process can be matched by name; gate on the download state instead.",
                "On Group or LAN download mode in enterprises, purging reduces peer efficiency.",
            },
            ItemNoun = "update chunk", Quick = true, SystemDriveOnly = false,
        },
        new()
        {
            Id = "servicing.update-cleanup-handler", Name = "Windows Update cleanup", Domain = BloatDomain.Upgrade,
            Description = "Superseded versions of Windows components that pile up in WinSxS after cumulative updates. DISM /StartComponentCleanup removes them, the same work Disk Cleanup's Windows Update Cleanup and the StartComponentCleanup scheduled task do. The figure comes from DISM /AnalyzeComponentStore, not from the hard-link inflated Explorer size. It is also the only sanctioned way to shrink a stale Windows\\servicing\\LCU folder, which the servicing stack removes itself after cleanup and a restart. Older updates can no longer be uninstalled afterwards, so a fresh restore point is taken first.",
            Mode = BloatMode.Auto, Tier = RiskTier.Medium, MinAggressiveness = SafetyTier.Balanced,
            Remediation = BloatRemediation.CleanerRule,
            Tool = "Dism.exe /Online /Cleanup-Image /StartComponentCleanup",
            RequiresElevation = true, Reversible = false,
            Undo = "Not reversible at the servicing level: only superseded versions are removed and the current updates stay uninstallable. The fresh restore point (its VSS snapshot covers WinSxS) is the only rollback.",
            Consent = "After this you will no longer be able to uninstall older Windows updates that a newer update has already replaced.",
            RestorePoint = RestorePointMode.Fresh, ProtectedLocation = true,
            TypicalMinBytes = 300L << 20, TypicalMaxBytes = 8000L << 20,
            Sources = new[]
            {
                "https://learn.microsoft.com/en-us/windows-hardware/manufacture/desktop/clean-up-the-winsxs-folder",
                "https://learn.microsoft.com/en-us/windows-hardware/manufacture/desktop/determine-the-actual-size-of-the-winsxs-folder",
            },
            Icon = "layers",
            CleanerRuleId = "windows.componentstore",
            Detector = new CleanerRuleDetector("windows.componentstore"),
            Remediator = new CleanerRuleRemediator("windows.componentstore"),
            LockingProcesses = new[] { "trustedinstaller", "tiworker", "dism" },
            BaseConfidence = 60, Frequency = Frequency.VeryCommon,
            OsVersions = "Windows 10 22H2, Windows 11 24H2/25H2. On 24H2 checkpoint cumulative updates keep the checkpoint LCU, so reclaimable amounts are smaller.",
            EdgeCases = new[]
            {
                "Skip when HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Component Based Servicing\\RebootPending exists (the analysis numbers are stale), when TiWorker.exe is running, or when SideBySide\\Configuration\\DisableComponentCleanup = 1 (report only).",
                "Skip at balanced when a cumulative update was installed in the last 10 days (parse Dism /Online /Get-Packages /English Install Time for Release Type Security Update or Update); aggressive may override.",
                "Analyze with Dism.exe /Online /Cleanup-Image /AnalyzeComponentStore /English so labels stay stable on localized Windows; split lines on ' : ' and accept bytes, KB, MB and GB units; act when Component Store Cleanup Recommended is Yes or Number of Reclaimable Packages > 0.",
                "Never call GetSpaceUsed on the Update Cleanup handler {606B3777-3051-401F-974A-E66ACA82A3A3} in a background scan: it starts a 5 to 15 minute TiWorker scavenge.",
                "Never run the cleanmgr Update Cleanup handler unattended: it can defer work to the next boot and hang on its progress window; DISM is the single automatic path.",
                "Treat exit 3010 as success with a reboot required; do not re-run AnalyzeComponentStore until after that reboot. Exit 740 means not elevated, 87 a bad argument; anything else, see %WINDIR%\\Logs\\DISM\\dism.log.",
                "Never enumerate or delete inside %WINDIR%\\WinSxS (including Backup, Temp and ManifestCache) or %WINDIR%\\servicing\\LCU; both are protected locations and belong to the servicing stack.",
                "Report a stale %WINDIR%\\servicing\\LCU folder with a link-aware size (each file index counted once, files opened with backup semantics, never touching ACLs); flag package folders older than the newest installed LCU and guide to install pending updates, restart, then run this step.",
                "Do not disable the StartComponentCleanup scheduled task; Microsoft recommends leaving it enabled. It is limited to 1 hour; DISM has no such limit.",
                "Verify after exit 0 with AnalyzeComponentStore showing Number of Reclaimable Packages : 0; after exit 3010 verify only after the reboot.",
                "The Cleaner rule windows.componentstore is Low tier without a restore point; this vector expects medium with a fresh restore point, which the planner enforces around the sub-job.",
            },
            ItemNoun = "component store cleanup", SystemDriveOnly = true,
        },
        new()
        {
            Id = "upgrade.setup-staging-bt-ws", Name = "Windows Setup staging folders", Domain = BloatDomain.Upgrade,
            Description = "Hidden root folders ($WINDOWS.~BT, $WINDOWS.~WS and the legacy $Windows.~Q and $WINDOWS.~LS) where Setup, the Installation Assistant, the Media Creation Tool and feature updates stage the new image, SafeOS boot files and rollback data. They are left behind after a failed or cancelled upgrade and sometimes after a successful one. A staged upgrade waiting for its restart lives here too, so AutoBeast checks every pending-upgrade signal first, offers the step only at aggressive (they are upgrade media) and removes them only through Disk Cleanup's Temporary Setup Files handler.",
            Mode = BloatMode.Auto, Tier = RiskTier.Medium, MinAggressiveness = SafetyTier.Aggressive,
            Remediation = BloatRemediation.Cleanmgr,
            Tool = "cleanmgr.exe /sagerun:91 (StateFlags0091 = 2 under VolumeCaches\\Temporary Setup Files)",
            RequiresElevation = true, Reversible = false,
            Undo = "Not reversible: the handler deletes. Setup or Windows Update downloads and stages the image again when the upgrade is run again. The setup logs are copied to the log archive before the handler runs.",
            Consent = "After this you will no longer be able to resume an interrupted or scheduled Windows upgrade without downloading it again.",
            RestorePoint = RestorePointMode.Fresh, ProtectedLocation = false,
            TypicalMinBytes = 500L << 20, TypicalMaxBytes = 12000L << 20,
            Sources = new[]
            {
                "https://learn.microsoft.com/en-us/windows-hardware/manufacture/desktop/windows-setup-log-files-and-event-logs",
                "https://learn.microsoft.com/en-us/windows-server/administration/windows-commands/cleanmgr",
            },
            Icon = "package",
            Detector = new ProbeDetector(ProbeKind.WindowsOld, "$WINDOWS.~BT|$WINDOWS.~WS|$Windows.~Q|$WINDOWS.~LS"),
            Remediator = new CleanmgrRemediator(new[] { "Temporary Setup Files" }, 2400),
            LockingProcesses = new[] { "setuphost", "setupprep", "windows10upgraderapp", "mediacreationtool", "trustedinstaller" },
            BaseConfidence = 55, Frequency = Frequency.Common,
            OsVersions = "Windows 10 22H2 and Windows 11 24H2/25H2. On 24H2 the Windows Update feature-update path also stages under $WINDOWS.~BT.",
            EdgeCases = new[]
            {
                "Measure only the staging roots named in the probe argument; Windows.old, $GetCurrent and $SysReset belong to their own vectors and are never counted here.",
                "Skip unless every gate holds: HKLM\\SYSTEM\\Setup\\SetupType = 0; no SetupHost.exe, SetupPrep.exe, Windows10UpgraderApp.exe or MediaCreationTool*.exe; WindowsUpdate\\Auto Update\\RebootRequired absent; CBS RebootPending absent; HKLM\\SYSTEM\\Setup\\MoSetup\\Volatile\\SetupProgress absent (present = feature update in flight); WindowsUpdate\\UX\\StateVariables RebootRequired not set; no UpdateOrchestrator scheduled restart.",
                "Skip while %SYSTEMDRIVE%\\Windows.old exists and its rollback window is open; Sources\\Rollback and SafeOS are part of the go-back set.",
                "Require the tree to be idle: the newest LastWriteTime anywhere in the tree (at least Sources\\Panther\\setupact.log and setuperr.log) older than 24 hours, plus two size samples 60 seconds apart that are equal; the root LastWriteTime does not change on deep writes.",
                "Size with the Temporary Setup Files handler's GetSpaceUsed; the enumeration fallback must divide each file's size by its link count because $WINDOWS.~BT\\NewOS is a WIM apply full of WinSxS hard links.",
                "Copy $WINDOWS.~BT\\Sources\\Panther\\setupact.log and setuperr.log to the log archive before the handler runs; they are the only diagnostic of a failed upgrade.",
                "Never take ownership of or move these SYSTEM-owned folders; when a root remains after the handler, stop and report it (residue almost always means a lock or a pending-upgrade state).",
                "Verify by path (the roots are absent) and by the free-space delta, never by the cleanmgr exit code.",
                "$Windows.~Q and $WINDOWS.~LS are legacy names, almost never present on modern systems, handled identically.",
            },
            ItemNoun = "staging folder", SystemDriveOnly = true,
        },
        new()
        {
            Id = "servicing.cbs-persist-logs", Name = "Servicing log rollovers", Domain = BloatDomain.Upgrade,
            Description = "TrustedInstaller rotates CBS.log into CbsPersist_<timestamp>.log and compresses it to .cab whenever it passes about 50 MB; the rotated files accumulate indefinitely under Windows\\Logs\\CBS. A known failure (a persist log over 2 GB cannot be compressed) makes TrustedInstaller loop and flood Windows\\Temp with cab_ files. AutoBeast moves the older rollovers and the cab_ leftovers to the vault; CBS.log itself and the newest rollover are always kept.",
            Mode = BloatMode.Auto, Tier = RiskTier.Safe, MinAggressiveness = SafetyTier.Conservative,
            Remediation = BloatRemediation.Quarantine, Tool = null,
            RequiresElevation = true, Reversible = true,
            Undo = "Vault restore during the retention period; the files are moved on the same volume, so undo puts them back byte for byte.",
            Consent = "After this you will no longer be able to review older Windows servicing (CBS) log history.",
            RestorePoint = RestorePointMode.Recent, ProtectedLocation = false,
            TypicalMinBytes = 50L << 20, TypicalMaxBytes = 3000L << 20,
            Sources = new[]
            {
                "https://learn.microsoft.com/en-us/windows-hardware/manufacture/desktop/deployment-troubleshooting-and-log-files",
            },
            Icon = "scroll-text",
            Detector = new PathsDetector(
                new PathSpec("%WINDIR%\\Logs\\CBS", false, 1.0 / 24, null, new[] { "CbsPersist_*.log", "CbsPersist_*.cab" }, new[] { "CBS.log" }, 0L, false, false),
                new PathSpec("%WINDIR%\\Temp", false, 1.0 / 24, null, new[] { "cab_*" }, null, 0L, false, false),
                new PathSpec("%WINDIR%\\Temp\\cab_*", true, 1.0 / 24, null, null, null, 0L, true, false)),
            Remediator = new QuarantineRemediator(false, null,
                new[] { "trustedinstaller", "tiworker" }),
            LockingProcesses = new[] { "trustedinstaller", "tiworker" },
            BaseConfidence = 85, Frequency = Frequency.VeryCommon,
            OsVersions = "Windows 10 22H2 and Windows 11 24H2/25H2. Uncompressed .log leftovers on build 26200 mean the makecab step failed, not a build difference.",
            EdgeCases = new[]
            {
                "Never move CBS.log itself; it is open for append and referenced by SFC and DISM.",
                "Keep the newest CbsPersist rollover, chosen by the yyyyMMddHHmmss stamp in the file name, not by LastWriteTime (compression rewrites timestamps); treat a .log and .cab with the same stamp as one unit.",
                "Skip any candidate written within the last hour.",
                "Defer while TiWorker.exe is running; the TrustedInstaller service state is not a reliable idle signal (demand-start, stops within minutes).",
                "Open each candidate with FILE_SHARE_READ only and skip it on ERROR_SHARING_VIOLATION (makecab in progress); never retry with take-ownership.",
                "Match only Windows\\Temp entries named cab_<digits>, cab_<digits>_<digits> or cab_<digits>_<digits>.tmp (files and directories, directories counted recursively); do not touch other cab_ names that other tooling may create.",
                "Flag the compression loop when more than 100 cab_ entries exist; do not stop TrustedInstaller automatically, show net stop TrustedInstaller as a manual step for that case only.",
                "Dedupe by full path against the Cleaner's windows.logs (Logs\\CBS *.log and *.cab older than 7 days) and windows.temp.system rules when both are in the plan.",
                "Files are owned by SYSTEM with Administrators full control; no ownership change is needed or allowed.",
                "Verify: at most one CbsPersist stamp remains and no numeric cab_ entries are left in Windows\\Temp.",
            },
            ItemNoun = "servicing log", Quick = true, SystemDriveOnly = true,
        },
        new()
        {
            Id = "servicing.componentstore-resetbase", Name = "Component store reset base", Domain = BloatDomain.Upgrade,
            Description = "DISM /StartComponentCleanup /ResetBase removes every superseded component version and makes all installed updates permanent. It frees 0.2 to 5 GB beyond a normal cleanup, and afterwards no installed update can be uninstalled, including the latest cumulative update. AutoBeast reports the figure from DISM /AnalyzeComponentStore and shows the steps; the command itself is never run by AutoBeast, because the only sanctioned automatic component store operation is the plain cleanup.",
            Mode = BloatMode.Guided, Tier = RiskTier.High, MinAggressiveness = null,
            Remediation = BloatRemediation.Guided,
            Tool = "Dism.exe /Online /Cleanup-Image /StartComponentCleanup /ResetBase",
            RequiresElevation = true, Reversible = false,
            Undo = "Not reversible at the servicing level. A restore point created before the command (its VSS snapshot covers WinSxS) is the only way back.",
            Consent = "After this you will no longer be able to uninstall any currently installed Windows update, including the latest cumulative update. A restore point created before this step is the only way back.",
            RestorePoint = RestorePointMode.None, ProtectedLocation = true,
            TypicalMinBytes = 200L << 20, TypicalMaxBytes = 5000L << 20,
            Sources = new[]
            {
                "https://learn.microsoft.com/en-us/windows-hardware/manufacture/desktop/clean-up-the-winsxs-folder",
                "https://learn.microsoft.com/en-us/windows-hardware/manufacture/desktop/dism-operating-system-package-servicing-command-line-options",
            },
            Icon = "lock",
            Detector = new ProbeDetector(ProbeKind.ComponentStore, "backups"),
            Guide = new GuideSpec(
                "Make every installed Windows update permanent and remove all superseded component versions with DISM /ResetBase. After it, no installed update can be uninstalled, so it is a one-way step you run yourself.",
                new[]
                {
                    "Create a restore point first (Settings > System > About > System protection > Create); its snapshot is the only way back.",
                    "Wait until no Windows update was installed in the last 30 days and no restart is pending (Settings > Windows Update shows nothing waiting).",
                    "Open Terminal or Command Prompt as administrator and run the command below; it takes 5 to 30 minutes and exit code 3010 means a restart is required.",
                    "Restart the PC, then run DISM /Online /Cleanup-Image /AnalyzeComponentStore again to see the new size.",
                },
                new[] { "DISM /Online /Cleanup-Image /StartComponentCleanup /ResetBase" },
                null,
                "https://learn.microsoft.com/en-us/windows-hardware/manufacture/desktop/clean-up-the-winsxs-folder",
                "Irreversible: after /ResetBase every installed update, including the latest cumulative update, can no longer be uninstalled. Skip it on a PC managed by your organisation and when a recent update still needs to prove itself."),
            LockingProcesses = new[] { "trustedinstaller", "tiworker" },
            BaseConfidence = 50, Frequency = Frequency.Common,
            OsVersions = "Windows 10 22H2, Windows 11 24H2/25H2. On 24H2 the checkpoint LCU becomes permanent as well.",
            EdgeCases = new[]
            {
                "Report the Backups and Disabled Features figure of AnalyzeComponentStore (after a plain cleanup) as an upper bound; it includes disabled optional feature payload that ResetBase does not remove.",
                "Guided only: the product spec restricts AutoBeast's component store operations to /AnalyzeComponentStore and /StartComponentCleanup; /ResetBase is shown as a command and never executed.",
                "Skip on managed devices: MDM enrolled, or HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate\\WUServer present; compliance remediation there often needs update uninstall.",
                "Report instead of offering when HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\SideBySide\\Configuration\\DisableResetbase = 1; DISM ignores /ResetBase and the delta would be 0.",
                "Skip when CBS RebootPending exists, when any package shows Install Pending in Dism /Online /Get-Packages /English, or when any update was installed in the last 30 days (the servicing stack's own grace period).",
                "Treat exit 0 or 3010 as success and 740 as not elevated; re-run AnalyzeComponentStore only after the reboot and report the delta.",
                "On 24H2 the checkpoint LCU payload is retained, so the figure will not reach 0; that is not a failed run.",
                "/SPSuperseded applies to service-pack scenarios only and is never used.",
            },
            ItemNoun = "component store reset", SystemDriveOnly = true,
        },
        new()
        {
            Id = "wu.softwaredistribution-reset", Name = "Windows Update agent reset", Domain = BloatDomain.Upgrade,
            Description = "The Windows Update database (SoftwareDistribution\\DataStore\\DataStore.edb and its logs) grows with years of scan history and can reach 1 to 2 GB or become corrupt. Microsoft's troubleshooting fix is to stop the update services and rename DataStore and Download to .bak so Windows rebuilds them on the next scan. It is a last-resort repair step, not a disk-space method, and it clears the Update history list in Settings. AutoBeast shows it as a guided repair only when the database is over 500 MB or scan failures are logged.",
            Mode = BloatMode.Guided, Tier = RiskTier.Medium, MinAggressiveness = null,
            Remediation = BloatRemediation.Guided,
            Tool = "net stop bits & net stop wuauserv & ren %WINDIR%\\SoftwareDistribution\\DataStore DataStore.bak & ren %WINDIR%\\SoftwareDistribution\\Download Download.bak & net start bits & net start wuauserv",
            RequiresElevation = true, Reversible = true,
            Undo = "Inverse command while the .bak folders exist: stop bits and wuauserv, delete the freshly rebuilt DataStore and Download, rename the .bak folders back, start the services. After the 7 day purge the undo is gone.",
            Consent = "After this you will no longer be able to see your Windows Update history in Settings, and any update currently downloading will start over.",
            RestorePoint = RestorePointMode.None, ProtectedLocation = false,
            TypicalMinBytes = 50L << 20, TypicalMaxBytes = 2500L << 20,
            Sources = new[]
            {
                "https://learn.microsoft.com/en-us/troubleshoot/windows-client/installing-updates-features-roles/additional-resources-for-windows-update",
            },
            Icon = "refresh-cw",
            Detector = new PathsDetector(
                new PathSpec("%WINDIR%\\SoftwareDistribution\\DataStore", false, 0d, new[] { "edb" }, null, null, 0L, false, false),
                new PathSpec("%WINDIR%\\SoftwareDistribution\\DataStore\\Logs", false, 0d, new[] { "log", "jrs", "chk" }, null, null, 0L, false, false)),
            Guide = new GuideSpec(
                "Rebuild the Windows Update database by renaming DataStore and Download while the update services are stopped. Windows recreates both on the next scan; installed updates stay installed, but the Update history list in Settings starts empty and any download in progress starts over.",
                new[]
                {
                    "Make sure no restart is pending and no update is downloading (Settings > Windows Update), and that this PC is not managed by WSUS or Intune.",
                    "Open an elevated Command Prompt and run the commands below in order; the two renames must follow the stops immediately, because Windows Update Medic can restart the service within seconds.",
                    "Open Settings > Windows Update and choose Check for updates, or start the \\Microsoft\\Windows\\UpdateOrchestrator\\Schedule Scan task, so the new database is built.",
                    "After a successful scan and 7 days, delete DataStore.bak and Download.bak. Never delete anything under System32, and leave catroot and catroot2 alone; they are not part of this repair."
                },
                new[]
                {
                    "net stop bits",
                    "net stop wuauserv",
                    "ren %WINDIR%\\SoftwareDistribution\\DataStore DataStore.bak",
                    "ren %WINDIR%\\SoftwareDistribution\\Download Download.bak",
                    "net start bits",
                    "net start wuauserv"
                },
                "ms-settings:windowsupdate",
                "https://learn.microsoft.com/en-us/troubleshoot/windows-client/installing-updates-features-roles/additional-resources-for-windows-update",
                "Settings > Update history will be empty afterwards, and a partially downloaded update, including a staged feature update, must be downloaded again. Run it only when Windows Update is misbehaving or the database is very large."),
            LockingProcesses = new[] { "tiworker" },
            BaseConfidence = 60, Frequency = Frequency.Common,
            OsVersions = "Windows 10 22H2, Windows 11 24H2/25H2 (identical paths; Windows 11 rebuilds DataStore faster).",
            EdgeCases = new[]
            {
                "Offer only when the DataStore total is over 500 MB, or the event log shows ESENT errors from wuaueng (event IDs 454/455 recovery failed, 623 version store) or recent 0x80070002 / 0x80073712 scan failures.",
                "Read DataStore.edb through a backup-semantics handle with GetFileSizeEx while wuauserv holds it; the directory entry size can be stale.",
                "Do not count the Download folder here; the Cleaner's windows.update.cache rule measures and cleans it.",
                "Show the guide only when no CBS RebootPending, no WindowsUpdate\\Auto Update\\RebootRequired, no UpdateOrchestrator scheduled restart, HKLM\\SYSTEM\\Setup\\MoSetup\\Volatile\\SetupProgress absent, Get-BitsTransfer -AllUsers empty, no Delivery Optimization Status = Downloading, no WSUS policy (WUServer) and no MDM enrolment.",
                "Never run this sequence automatically, from a schedule or in a batch; it is user-initiated with per-run consent.",
                "Never touch catroot, catroot2 or cryptsvc; the KB's catroot2 rename repairs catalog corruption, frees nothing and the later .bak purge would delete inside System32. The rd /s /q SoftwareDistribution variant is never used.",
                "Gate on the SCM state of wuauserv and bits, not on svchost.exe names.",
            },
            ItemNoun = "update database", Quick = true, SystemDriveOnly = true,
        },
        new()
        {
            Id = "upgrade.setup-logs", Name = "Setup, upgrade and DISM logs", Domain = BloatDomain.Upgrade,
            Description = "Log trees Setup and the servicing stack leave after an upgrade: Windows\\Panther (setupact.log, setuperr.log, setup.etl, Rollback), Logs\\MoSetup, Logs\\DISM, Logs\\SetupCleanupTask and the Windows Update ETL traces. 20 to 300 MB on most PCs; repeated failed upgrades push it past 1 GB. Diagnostic only. Runs the Cleaner's windows.logs rule (files older than 7 days), which moves them to the vault.",
            Mode = BloatMode.Auto, Tier = RiskTier.Low, MinAggressiveness = SafetyTier.Balanced,
            Remediation = BloatRemediation.CleanerRule, Tool = null,
            RequiresElevation = true, Reversible = true,
            Undo = "Vault restore of the Cleaner sub-job's batch during the retention period.",
            Consent = "After this you will no longer be able to review logs from previous Windows upgrades or DISM operations.",
            RestorePoint = RestorePointMode.Recent, ProtectedLocation = false,
            TypicalMinBytes = 20L << 20, TypicalMaxBytes = 1500L << 20,
            Sources = new[]
            {
                "https://learn.microsoft.com/en-us/windows-hardware/manufacture/desktop/windows-setup-log-files-and-event-logs",
                "https://learn.microsoft.com/en-us/troubleshoot/windows-server/backup-and-storage/automating-disk-cleanup-tool",
            },
            Icon = "file-text",
            CleanerRuleId = "windows.logs",
            Detector = new CleanerRuleDetector("windows.logs"),
            Remediator = new CleanerRuleRemediator("windows.logs"),
            LockingProcesses = new[] { "tiworker", "trustedinstaller", "dism", "setuphost" },
            BaseConfidence = 85, Frequency = Frequency.VeryCommon,
            OsVersions = "Windows 10 22H2, Windows 11 24H2/25H2. 24H2 adds Logs\\SetupCleanupTask and larger ETL telemetry in Panther.",
            EdgeCases = new[]
            {
                "Skip when Component Based Servicing\\RebootPending exists or Session Manager\\PendingFileRenameOperations is set; TiWorker CPU activity is not a reliable gate.",
                "Skip Panther entirely when setupact.log or setuperr.log was modified in the last 7 days; the user may still be troubleshooting a recent failed upgrade.",
                "Never touch *.xml under Panther (unattend.xml is consumed by sysprep re-specialize on image-builder machines); the windows.logs rule's *.xml pattern must be dropped for Panther.",
                "Never touch Panther\\setup.exe, Resources\\, actionqueue\\, FastCleanup\\, Unattend\\ or compatscancache.dat; they are not logs.",
                "Keep the newest 7 days of %WINDIR%\\Logs\\WindowsUpdate\\*.etl so Get-WindowsUpdateLog still works; there is no Disk Cleanup handler for them.",
                "Open ETL candidates with FILE_SHARE_READ, WRITE and DELETE and skip on ERROR_SHARING_VIOLATION (setup.etl and DlTel*.etl can be held by the DiagTrack ETW session); do not count them as reclaimable.",
                "Match rotated DISM logs with dism.log.* plus the age filter and skip the live dism.log.",
                "Use the Windows Upgrade Log Files handler's GetSpaceUsed only as a cross-check: it returns 0 on clean installs (ValidIfUpgrade = 1) while Panther still holds hundreds of MB of telemetry ETL; the Setup Log Files handler does not cover Panther at all.",
                "Dedupe by full path against servicing.cbs-persist-logs when both are in the plan.",
            },
            ItemNoun = "setup log", Quick = true, SystemDriveOnly = true,
        },
        new()
        {
            Id = "upgrade.esd-installation-files", Name = "Windows ESD installation files", Domain = BloatDomain.Upgrade,
            Description = "A downloaded install.esd under C:\\ESD left by the Media Creation Tool, the Installation Assistant or an in-place Reinstall now: usually one 3 to 5 GB file. Disk Cleanup lists it as Windows ESD installation files and warns that Reset or Refresh may need it on some builds, and some people keep it on purpose to build boot media later. AutoBeast moves the folder to the vault on the same volume, so it stays restorable for the retention period.",
            Mode = BloatMode.Auto, Tier = RiskTier.Medium, MinAggressiveness = SafetyTier.Aggressive,
            Remediation = BloatRemediation.Quarantine, Tool = null,
            RequiresElevation = true, Reversible = true,
            Undo = "Vault restore during the retention period; the folder is moved on the same volume, so undo is a rename back. After the vault purge only re-downloading the image regenerates it.",
            Consent = "After this you will no longer be able to create installation media or reinstall Windows offline without downloading the image again. Windows says: You will need these files to Reset or Refresh your PC.",
            RestorePoint = RestorePointMode.Recent, ProtectedLocation = false,
            TypicalMinBytes = 2500L << 20, TypicalMaxBytes = 6500L << 20,
            Sources = new[]
            {
                "https://learn.microsoft.com/en-us/windows-server/administration/windows-commands/cleanmgr",
            },
            Icon = "disc",
            Detector = new PathsDetector(new PathSpec("%SYSTEMDRIVE%\\ESD", true, 1d, null, null, null, 0L, true, false)),
            Remediator = new QuarantineRemediator(false, null,
                new[] { "mediacreationtool", "windows10upgraderapp", "setuphost" }),
            LockingProcesses = new[] { "mediacreationtool", "windows10upgraderapp", "setuphost" },
            BaseConfidence = 55, Frequency = Frequency.Occasional,
            OsVersions = "Windows 10 22H2, Windows 11 24H2/25H2.",
            EdgeCases = new[]
            {
                "Skip while %SYSTEMDRIVE%\\$WINDOWS.~WS exists; it belongs to the same tool run.",
                "Skip while MediaCreationTool*.exe, Windows10UpgraderApp.exe or SetupHost.exe is running.",
                "Require the tree to be idle: the newest LastWriteTime anywhere under ESD older than 24 hours, plus two size samples 60 seconds apart that are equal; a growing install.esd is the tool-in-progress signal and the root LastWriteTime does not change while the file grows.",
                "Route to the guided path when any file under ESD is not install.esd, *.esd or *.wim in the tool's layout (ESD\\Windows\\sources\\install.esd); treat it as user-placed content.",
                "Size with the Windows ESD installation files handler's GetSpaceUsed when it recognises the layout; fall back to the recursive sum when Initialize returns S_FALSE or GetSpaceUsed is 0 while the folder exists (install.esd is a single regular file, never hard-linked).",
                "Move on the same volume with ordinary ACLs and no ownership change; the cleanmgr handler alternative is not reversible and is only shown as a manual step after the vault retention.",
                "Two downloads (x64 plus arm64, or two languages) double the size; cloud-download Reset on Windows 11 does not use this folder.",
                "Verify by folder absence and a vault entry whose byte count equals the measurement, never by an exit code.",
            },
            ItemNoun = "installation image", Quick = true, SystemDriveOnly = true,
        },
        new()
        {
            Id = "upgrade.getcurrent", Name = "Update Assistant leftovers", Domain = BloatDomain.Upgrade,
            Description = "A hidden C:\\$GetCurrent folder the Windows Update Assistant and the Installation Assistant create. It holds logs and, after a media-based run, a media subfolder with the extracted install image: a few MB on most PCs, 3 to 6 GB when the media stayed behind. No Disk Cleanup handler covers it, so AutoBeast moves the whole folder to the vault once the assistant is idle.",
            Mode = BloatMode.Auto, Tier = RiskTier.Low, MinAggressiveness = SafetyTier.Balanced,
            Remediation = BloatRemediation.Quarantine, Tool = null,
            RequiresElevation = true, Reversible = true,
            Undo = "Vault restore during the retention period, byte and attribute exact; the hidden and system attributes are recorded with the entry.",
            Consent = "After this you will no longer be able to resume a previously downloaded Installation Assistant upgrade without downloading it again.",
            RestorePoint = RestorePointMode.Recent, ProtectedLocation = false,
            TypicalMinBytes = 5L << 20, TypicalMaxBytes = 6000L << 20,
            Sources = new[]
            {
                "https://learn.microsoft.com/en-us/windows/deployment/upgrade/log-files",
                "https://support.microsoft.com/en-us/windows/windows-10-update-assistant-3550dfb2-a015-7f10-b12a-27dd0ac4e4a6",
            },
            Icon = "download",
            Detector = new PathsDetector(new PathSpec("%SYSTEMDRIVE%\\$GetCurrent", true, 1d, null, null, null, 0L, true, false)),
            Remediator = new QuarantineRemediator(false, null,
                new[] { "windows10upgraderapp", "windows11installationassistant", "setuphost" }),
            LockingProcesses = new[] { "windows10upgraderapp", "windows11installationassistant", "setuphost" },
            BaseConfidence = 70, Frequency = Frequency.Occasional,
            OsVersions = "Windows 10 22H2 (Update Assistant), Windows 11 24H2/25H2 (Installation Assistant).",
            EdgeCases = new[]
            {
                "Route to the guided path unless $GetCurrent\\Logs exists and holds a *.log whose first line mentions Windows10UpgraderApp or SetupHost; OEM tools occasionally reuse the folder name.",
                "Skip when the root is a reparse point.",
                "Skip while Windows10UpgraderApp.exe (the real Installation Assistant binary under %ProgramFiles(x86)%\\WindowsInstallationAssistant) or SetupHost.exe is running, or while HKLM\\SYSTEM\\Setup\\SetupType is not 0 ($GetCurrent\\SafeOS holds WinRE boot files a pending upgrade uses).",
                "Require the newest LastWriteTime of $GetCurrent\\Logs\\*.log to be older than 24 hours; the assistant appends there continuously and the root LastWriteTime is not a signal.",
                "Copy $GetCurrent\\Logs\\*.log to the log archive before the move; they are small and the only diagnostic of a failed assistant run.",
                "Move with MoveFileExW without MOVEFILE_COPY_ALLOWED (same volume, atomic, ACLs and attributes travel with the directory); on ERROR_ACCESS_DENIED stop and report, never take ownership at this tier.",
                "Do not count this folder in upgrade.windows-old's figure when both are in the map.",
                "Microsoft publishes no documentation for this folder; the behaviour is community-known.",
            },
            ItemNoun = "assistant leftover", Quick = true, SystemDriveOnly = true,
        },
    };
}
