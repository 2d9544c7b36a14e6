/*
 * Declares a fixed catalog of cleanup vectors for driver packages and hardware-vendor support
 * software. Each entry is a VectorDefinition that pairs a detector with a remediator and carries
 * its risk tier, minimum aggressiveness, elevation need, restore-point mode, undo and consent
 * text, expected size range and edge-case notes. Detection comes from path templates, named
 * probes, a Cleaner rule or a PowerShell command whose output a regex parses. Remediation goes
 * through vault quarantine, the Disk Cleanup handler or the Cleaner rule; the printer entry has no
 * remediator and only a written guide. The list is built once and shared read-only.
 */
using CydeLix.Core.Settings;

namespace CydeLix.Engines.AutoBeast.Catalog;

/// <summary>
/// AutoBeast vectors 54-66: driver and vendor support-software bloat. Vendor vectors
/// only read the standard report locations and move logs and installers, never driver
/// payloads.
/// </summary>
internal static class DriverVectors
{
    /// <summary>
    /// The list is built once, when the class is first used, and is never reassigned because the
    /// property has no setter. Exposing it as IReadOnlyList keeps callers from adding or removing
    /// vectors through this type, and entries keep their list order. The byte bounds use long
    /// literals because the products exceed int: 8000L * 1048576 is 8,388,608,000, which is above
    /// int.MaxValue of 2,147,483,647, so the same constant product in int would not compile. The
    /// printer detector's script counts each lowercased path once through a HashSet. It skips v4,
    /// Microsoft and queue-referenced drivers and prints bytes=N for the regex to capture.
    /// </summary>
    public static IReadOnlyList<VectorDefinition> All { get; } = new List<VectorDefinition>
    {
        // Item 54: superseded driver packages, removed through the documented handler only.
        new()
        {
            // Ids are dotted lowercase keys that other parts of the catalog refer to by plain
            // string, such as the CleanerRuleId and detector argument windows.update.cache.
            // Renaming one therefore leaves those strings stale, and the compiler does not catch
            // it. This entry's size range runs from 200L * 1048576 = 209,715,200 bytes to 8000L *
            // 1048576 = 8,388,608,000 bytes. Reversible is false because the Disk Cleanup handler
            // deletes packages permanently, leaving the fresh restore point as the undo path. The
            // entry is gated at the Aggressive tier with Medium risk, needs elevation and is
            // limited to the system drive.
            Id = "drivers.driverstore.superseded",
            Name = "Superseded driver packages",
            Description = "Every driver install stages a new package in the Driver Store without removing older versions of the same INF. A few years of GPU, audio and chipset updates leave 5 to 10 older copies of each package at 50 MB to 1.2 GB apiece. Only packages that no device uses and that a newer package of the same INF supersedes count, and removal goes through Disk Cleanup's own Device Driver Packages handler, the same thing Windows does when you click Clean up system files. The Driver Store is never touched by hand. Needs administrator rights.",
            Domain = BloatDomain.Drivers,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Medium,
            MinAggressiveness = SafetyTier.Aggressive,
            // Handler only, never the per-package pnputil /delete-driver loop:
            // the handler is the sanctioned path.
            Remediation = BloatRemediation.Cleanmgr,
            Tool = "cleanmgr.exe /sagerun:91 (HKLM\\...\\VolumeCaches\\Device Driver Packages, StateFlags0091 = 2)",
            RequiresElevation = true,
            // The handler removes packages permanently. The per-package
            // pnputil /export-driver copy path keeps a rollback copy and is shown
            // in the guide, but it is never what the vector executes.
            Reversible = false,
            Undo = "System Restore: a fresh restore point is created before the handler runs and re-stages the removed packages when applied. The handler itself removes packages permanently; the per-package pnputil /export-driver and /add-driver path that keeps a copy is shown in the guide, not run.",
            Consent = "After this the driver currently installed for every device stays, but Device Manager can no longer roll a device back to an earlier driver version, and a rarely connected device may fetch its driver from Windows Update. A fresh restore point is created first.",
            RestorePoint = RestorePointMode.Fresh,
            ProtectedLocation = true,
            TypicalMinBytes = 200L * 1048576,
            TypicalMaxBytes = 8000L * 1048576,
            Sources = new[]
            {
                "https://learn.microsoft.com/windows-hardware/drivers/devtest/pnputil-command-syntax",
                "https://learn.microsoft.com/windows-hardware/drivers/devtest/pnputil-examples",
                "https://learn.microsoft.com/windows-hardware/drivers/install/driver-store",
                "https://learn.microsoft.com/powershell/module/dism/get-windowsdriver",
                "https://learn.microsoft.com/windows-hardware/manufacture/desktop/dism-driver-servicing-command-line-options-s14",
                "https://learn.microsoft.com/windows-server/administration/windows-commands/cleanmgr",
                "https://learn.microsoft.com/powershell/module/microsoft.powershell.management/checkpoint-computer"
            },
            Icon = "cpu",
            Detector = new ProbeDetector(ProbeKind.DriverStore),
            Remediator = new ProbeRemediator(ProbeKind.DriverStore),
            BaseConfidence = 60,
            Frequency = Frequency.VeryCommon,
            OsVersions = "Windows 10 22H2 (pnputil text output, /enum-devices); Windows 11 22H2+ adds pnputil /files and /devices; /format and /output-file exist on build 26200 but are undocumented, so probe at runtime",
            Quick = false,
            SystemDriveOnly = true,
            ItemNoun = "driver package",
            EdgeCases = new[]
            {
                "Skip when a reboot is pending (CBS RebootPending, WindowsUpdate\\Auto Update\\RebootRequired, PendingFileRenameOperations or Microsoft.Update.SystemInfo.RebootRequired): a driver installed minutes ago is not yet in the in-use set.",
                "Skip when the fresh restore point cannot be verified by a new SequenceNumber in Get-ComputerRestorePoint (System Protection off, or Checkpoint-Computer no-op within 24 hours of the last point unless SystemRestorePointCreationFrequency is 0).",
                "Measure from Get-WindowsDriver -Online when elevated; fall back to pnputil /enum-drivers parsed as tolerant localized key:value blocks (ignore Attributes, WHCP Version, Extension ID and Catalog File lines; parse dates with CultureInfo.CurrentCulture); probe pnputil /enum-drivers /? for /files, /devices, /format and /output-file instead of keying on the OS version.",
                "Group by Original Name + Class GUID + Provider + Extension ID + architecture (from the _amd64_/_x86_/_arm64_ FileRepository folder name), sort by System.Version and keep the newest even when no device uses it; skip the whole group when any version fails to parse or the highest version is not also the newest by Driver Date (never use Driver Date as a tiebreaker: Windows Update Intel extension packages carry 07/18/1968).",
                "Treat any package with a non-empty Devices list as in use regardless of connection state (pnputil /enum-drivers /devices on Windows 11 22H2+; on Windows 10 the top-level Driver Name of each pnputil /enum-devices /drivers block plus Get-PnpDevice DEVPKEY_Device_DriverInfPath for every device, including disconnected ones).",
                "Treat every Extension ({e2f84ce7-8efa-411c-aa69-97454ca4cb57}) and SoftwareComponent package as in use unless a newer package with identical Original Name + Extension ID + Provider exists.",
                "Never touch FileRepository folders directly; report an orphan folder without an oemNN entry as informational (DISM /StartComponentCleanup or a repair install owns it) and a listed package whose folder is missing as 0 bytes, not a failure.",
                "Run only the cleanmgr Device Driver Packages handler; the finer per-package sequence (pnputil /export-driver oemNN.inf <vault>\\oemNN with the .inf, .cat and every listed file verified, then pnputil /delete-driver oemNN.inf with exit 0 or 3010 as success and anything else, including in-use text, as skip, never /force or /uninstall; undo pnputil /add-driver <vault>\\oemNN\\<original>.inf without /install; keep the export at least 30 days) is shown in the guide, not run.",
                "Run before nvidia.installer2-cache when both are planned: removing an oemNN package orphans its Installer2 folder.",
                "Packages from different providers, Extension IDs or architectures with the same Original Name are different packages.",
                "Windows Update may re-stage an old version when a device asks for it; harmless.",
                "Win32_PnPSignedDriver is slow and misses Extension and SoftwareComponent packages; DISM /Remove-Driver is for offline images only."
            }
        },

        // Item 55: extracted NVIDIA installers. Rules: one per version folder that
        // still holds the installer, never the platform name alone.
        new()
        {
            Id = "nvidia.installer-extract",
            Name = "Extracted NVIDIA driver installers",
            Description = "A GeForce or Studio driver you download by hand unpacks itself to C:\\NVIDIA\\DisplayDriver\\<version> before setup runs and stays there afterwards, 600 MB to 1.2 GB per version. Only version folders that still hold the installer itself (setup.exe with setup.cfg or .nvi manifests) and were not touched in the last hour are moved; other folders under C:\\NVIDIA (CUDA, cuDNN, TensorRT, Nsight, PhysX) are SDK content and are only measured. Needs administrator rights.",
            Domain = BloatDomain.Drivers,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Safe,
            MinAggressiveness = SafetyTier.Conservative,
            Remediation = BloatRemediation.Quarantine,
            Tool = "Vault move of C:\\NVIDIA\\DisplayDriver\\<version> folders older than 1 hour that carry the installer signature",
            RequiresElevation = true,
            Reversible = true,
            Undo = "Vault: the run's undo entry moves each version folder back to C:\\NVIDIA\\DisplayDriver; otherwise the next manual installer run recreates it.",
            Consent = "After this you download the installer again if you want to re-run it; the installed driver is not affected.",
            RestorePoint = RestorePointMode.Recent,
            ProtectedLocation = false,
            TypicalMinBytes = 0,
            TypicalMaxBytes = 6000L * 1048576,
            Sources = new[]
            {
                "NVIDIA driver download page installation notes (the installer extracts to C:\\NVIDIA\\DisplayDriver by default)"
            },
            Icon = "package-open",
            Detector = new PathsDetector(
                new PathSpec(@"%SYSTEMDRIVE%\NVIDIA\DisplayDriver\???.??*", true, 1.0 / 24, null, null, null, 0, true, false)),
            Remediator = new QuarantineRemediator(
                PruneEmptyDirs: true,
                LockingProcesses: ["setup"]),
            LockingProcesses = ["setup"],
            BaseConfidence = 85,
            Frequency = Frequency.VeryCommon,
            OsVersions = "Windows 10 and 11",
            SystemDriveOnly = true,
            ItemNoun = "installer folder",
            EdgeCases = new[]
            {
                "Treat a folder as a candidate only when its name matches ^\\d{3}\\.\\d{2,3}$ and it contains setup.exe together with setup.cfg or *.nvi manifests; report a version folder without the signature, never move it.",
                "Skip a folder when any running process has an image path under it (an installer paused at the EULA screen); the generic setup lock is the coarse stand-in and should be narrowed to that image-path check.",
                "Skip the whole vector while a driver install started within the last hour.",
                "Do not depend on the platform folder name: Win10_64, Win11_64, Win11_Win10-DCH_64 and WinVista_Win7_64 all occur.",
                "Never touch other subfolders of C:\\NVIDIA (CUDA, cuDNN, TensorRT, Nsight, PhysX): developers point PATH and CUDNN_PATH at them; measure and report them as informational.",
                "Remove the empty DisplayDriver and C:\\NVIDIA parents only when nothing else remains.",
                "Only the default extraction root is detected; a custom extraction path chosen in the installer is not.",
                "Newer CUDA and Nsight installers extract to %TEMP% and are covered by the temp rules."
            }
        },

        // Item 56: NVIDIA app / GeForce Experience package download cache.
        new()
        {
            Id = "nvidia.downloader-cache",
            Name = "NVIDIA app driver download cache",
            Description = "NVIDIA app and GeForce Experience keep every driver package they download under ProgramData\\NVIDIA Corporation\\Downloader, one hash-named folder per version plus a latest folder that already holds the unpacked installer. Nothing prunes them, so a year of updates leaves 1 to 4 GB of installers that NVIDIA app downloads again when it needs them. The config and PostProcessing folders and the status files stay. Needs administrator rights.",
            Domain = BloatDomain.Drivers,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Safe,
            MinAggressiveness = SafetyTier.Conservative,
            Remediation = BloatRemediation.Quarantine,
            Tool = "Vault move of %PROGRAMDATA%\\NVIDIA Corporation\\Downloader\\<32-hex> and \\latest folders older than 1 hour",
            RequiresElevation = true,
            Reversible = true,
            Undo = "Vault: the run's undo entry moves the package folders back, skipping any folder NVIDIA app has already re-created; otherwise NVIDIA app downloads the package again on the next driver install.",
            Consent = "After this NVIDIA app downloads the driver again (700 MB to 1 GB) the next time you install one; nothing else changes.",
            RestorePoint = RestorePointMode.Recent,
            ProtectedLocation = false,
            TypicalMinBytes = 0,
            TypicalMaxBytes = 4000L * 1048576,
            Sources = new[]
            {
                "Community-known (NVIDIA forums); verified locally: Downloader holds hash folders, latest, config, PostProcessing, gfeupdate.json and status.json"
            },
            Icon = "download",
            Detector = new PathsDetector(
                // 32-hex folder names per the spec (measured as concrete 32-char
                // names locally).
                new PathSpec(@"%PROGRAMDATA%\NVIDIA Corporation\Downloader\" + new string('?', 32), true, 1.0 / 24, null, null, null, 0, true, false),
                new PathSpec(@"%PROGRAMDATA%\NVIDIA Corporation\Downloader\latest", true, 1.0 / 24, null, null, null, 0, true, false)),
            Remediator = new QuarantineRemediator(
                PruneEmptyDirs: false,
                LockingProcesses: ["setup"],
                AllowPermanentDelete: true),
            LockingProcesses = ["setup"],
            BaseConfidence = 85,
            Frequency = Frequency.VeryCommon,
            OsVersions = "Windows 10 22H2 and Windows 11; same layout for GeForce Experience 3.x and NVIDIA app 10.x/11.x",
            SystemDriveOnly = true,
            ItemNoun = "driver package",
            EdgeCases = new[]
            {
                "Skip the vector when status.json or gfeupdate.json reports a download or install in progress.",
                "Skip a folder whose newest file is younger than 60 minutes, that contains *.part or *.tmp files, or that has a file with an open handle; skip every candidate younger than 60 minutes while NVIDIA app.exe is running.",
                "Skip latest when any running process has an image path under Downloader\\latest\\ (setup.exe runs from there and may be waiting at the licence screen); the generic setup lock is the coarse stand-in for that check.",
                "Never touch config, PostProcessing, gfeupdate.json or status.json (state, a few KB).",
                "Restore must skip any folder NVIDIA app has re-created rather than overwrite it.",
                "Never list or prompt about NVDisplay.Container.exe: it does not hold Downloader files; no NVIDIA process is ever closed.",
                "Older GeForce Experience builds also drop packages under %PROGRAMDATA%\\NVIDIA Corporation\\NetService; measure and report only until that layout is verified.",
                "If NVIDIA app auto-downloads drivers the folder refills within days; still worth cleaning."
            }
        },

        // Item 57: Windows Update driver-download staging. Delegates to the
        // Cleaner's windows.update.cache rule (same folder, same 7-day age rule);
        // this vector adds the driver-specific safety gates, not the deletion.
        new()
        {
            Id = "windows.update.driver-download",
            Name = "Windows Update driver downloads",
            Description = "Drivers delivered by Windows Update land in SoftwareDistribution\\Download and are normally purged about 10 days after they install; when the update agent errors or the PC reboots mid-cycle they stay. The Cleaner rule windows.update.cache owns this folder (packages older than a week) and does the cleaning; this vector only adds the update-cycle gates it must respect. Needs administrator rights.",
            Domain = BloatDomain.Drivers,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Low,
            MinAggressiveness = SafetyTier.Balanced,
            Remediation = BloatRemediation.CleanerRule,
            Tool = "cleaner.execute windows.update.cache (%WINDIR%\\SoftwareDistribution\\Download, files older than 7 days)",
            RequiresElevation = true,
            Reversible = true,
            Undo = "Vault: the Cleaner sub-job quarantines the packages and records its own undo entry; anything still needed is downloaded again by Windows Update.",
            Consent = "After this Windows Update downloads a package again if it is still needed; installed updates are not affected.",
            RestorePoint = RestorePointMode.Recent,
            ProtectedLocation = false,
            TypicalMinBytes = 0,
            TypicalMaxBytes = 4000L * 1048576,
            Sources = new[]
            {
                "https://learn.microsoft.com/windows/deployment/update/windows-update-troubleshooting",
                "https://learn.microsoft.com/windows/deployment/update/windows-update-resources",
                "https://learn.microsoft.com/windows-hardware/drivers/dashboard/windows-update-driver-distribution"
            },
            CleanerRuleId = "windows.update.cache",
            Icon = "download-cloud",
            Detector = new CleanerRuleDetector("windows.update.cache"),
            Remediator = new CleanerRuleRemediator("windows.update.cache"),
            LockingProcesses = ["tiworker"],
            BaseConfidence = 70,
            Frequency = Frequency.VeryCommon,
            OsVersions = "Windows 10 and 11",
            SystemDriveOnly = true,
            ItemNoun = "update package",
            EdgeCases = new[]
            {
                "Skip when the update installer is busy ((New-Object -ComObject Microsoft.Update.Session).CreateUpdateInstaller().IsBusy), when a reboot is pending (Microsoft.Update.SystemInfo.RebootRequired, WindowsUpdate\\Auto Update\\RebootRequired or CBS RebootPending) or when Get-BitsTransfer -AllUsers shows a SYSTEM-owned job in Transferring or Connecting state.",
                "Exclude any subfolder containing *.esd or *.wim (feature-update payload awaiting a deferred restart) whatever its age.",
                "Subfolders are 32 or 40 character hex hashes, not GUIDs; SharedFileCache, Install and loose root files follow the same 7-day rule; do not classify folders as driver versus non-driver.",
                "If a service must be stopped, stop only wuauserv and start it again afterwards; never stop bits while other apps have BITS jobs, never touch DataStore or catroot2, and skip files DoSvc holds instead of stopping it.",
                "Disk Cleanup's Windows Update Cleanup targets the component store, not this folder; Delivery Optimization is windows.deliveryoptimization.",
                "The full Microsoft reset procedure (stop wuauserv, cryptSvc, bits, msiserver and rename SoftwareDistribution) is wu.softwaredistribution-reset; this vector is a strict subset."
            }
        },

        // Item 58: NVIDIA app / GeForce Experience web caches and logs.
        new()
        {
            Id = "nvidia.app-caches",
            Name = "NVIDIA app web caches and logs",
            Description = "NVIDIA app and GeForce Experience are Chromium apps whose web caches grow without limit, and they keep a game metadata store (ApplicationOntology), rotating logs and, on pre-2019 drivers, the legacy NV_Cache shader folder. All of it is rebuilt on the next launch. Sign-in data, settings backups and the NvBackend state folder are left alone, and no NVIDIA process is ever closed: while the app is open the step is skipped. Needs administrator rights.",
            Domain = BloatDomain.Drivers,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Safe,
            MinAggressiveness = SafetyTier.Conservative,
            Remediation = BloatRemediation.Quarantine,
            Tool = "Vault move of NVIDIA app / GeForce Experience CefCache subfolders, *.log files, Diagnostics, NvBackend\\ApplicationOntology and NV_Cache",
            RequiresElevation = true,
            Reversible = true,
            Undo = "Vault: the run's undo entry moves the files back, skipping files the app has re-created; everything regenerates on the next launch anyway.",
            Consent = "After this the first launch of NVIDIA app takes a little longer while it rebuilds its web cache and game metadata; you stay signed in and your settings are kept.",
            RestorePoint = RestorePointMode.Recent,
            ProtectedLocation = false,
            TypicalMinBytes = 50L * 1048576,
            TypicalMaxBytes = 1500L * 1048576,
            Sources = new[]
            {
                "Community-known; verified locally: CefCache root holds GrShaderCache, ShaderCache, GraphiteDawnCache; profile caches live under CefCache\\Default; the app root holds console.log, debug.log, CxNative_*.log and selfupdate*.log"
            },
            Icon = "monitor",
            Detector = new PathsDetector(
                // Cache folders have no age gate; locked files are skipped one by one.
                new PathSpec(@"%LOCALAPPDATA%\NVIDIA Corporation\NVIDIA app\CefCache\Default\Cache", true, 0, null, null, null, 0, false, false),
                new PathSpec(@"%LOCALAPPDATA%\NVIDIA Corporation\NVIDIA app\CefCache\Default\Code Cache", true, 0, null, null, null, 0, false, false),
                new PathSpec(@"%LOCALAPPDATA%\NVIDIA Corporation\NVIDIA app\CefCache\Default\GPUCache", true, 0, null, null, null, 0, false, false),
                new PathSpec(@"%LOCALAPPDATA%\NVIDIA Corporation\NVIDIA app\CefCache\Default\Service Worker", true, 0, null, null, null, 0, false, false),
                new PathSpec(@"%LOCALAPPDATA%\NVIDIA Corporation\NVIDIA app\CefCache\GrShaderCache", true, 0, null, null, null, 0, false, false),
                new PathSpec(@"%LOCALAPPDATA%\NVIDIA Corporation\NVIDIA app\CefCache\ShaderCache", true, 0, null, null, null, 0, false, false),
                new PathSpec(@"%LOCALAPPDATA%\NVIDIA Corporation\NVIDIA app\CefCache\GraphiteDawnCache", true, 0, null, null, null, 0, false, false),
                new PathSpec(@"%LOCALAPPDATA%\NVIDIA Corporation\GeForce Experience\CefCache\Default\Cache", true, 0, null, null, null, 0, false, false),
                new PathSpec(@"%LOCALAPPDATA%\NVIDIA Corporation\GeForce Experience\CefCache\Default\Code Cache", true, 0, null, null, null, 0, false, false),
                new PathSpec(@"%LOCALAPPDATA%\NVIDIA Corporation\GeForce Experience\CefCache\Default\GPUCache", true, 0, null, null, null, 0, false, false),
                new PathSpec(@"%LOCALAPPDATA%\NVIDIA Corporation\GeForce Experience\CefCache\Default\Service Worker", true, 0, null, null, null, 0, false, false),
                // Logs are regenerated on every launch, so no age gate; the
                // locking-process check still protects the live file.
                new PathSpec(@"%LOCALAPPDATA%\NVIDIA Corporation\NVIDIA app", false, 0, null, ["*.log", "*.log.bak"], null, 0, false, false),
                new PathSpec(@"%LOCALAPPDATA%\NVIDIA Corporation\NVIDIA app\NvBackend", false, 0, null, ["*.log", "*.log.bak"], null, 0, false, false),
                new PathSpec(@"%LOCALAPPDATA%\NVIDIA Corporation\NVIDIA app\Diagnostics", true, 0, null, null, null, 0, false, false),
                new PathSpec(@"%LOCALAPPDATA%\NVIDIA\NvBackend\ApplicationOntology", true, 0, null, null, null, 0, false, false),
                new PathSpec(@"%LOCALAPPDATA%\NVIDIA\NvBackend", false, 0, null, ["*.log", "*.log.bak", "journalBS.jour.dat.bak"], null, 0, false, false),
                new PathSpec(@"%PROGRAMDATA%\NVIDIA Corporation\NV_Cache", true, 0, null, null, null, 0, false, false)
            ),
            Remediator = new QuarantineRemediator(
                PruneEmptyDirs: false,
                LockingProcesses: ["nvidia app", "nvidia geforce experience", "nvidia share"],
                AllowPermanentDelete: true),
            LockingProcesses = ["nvidia app", "nvidia geforce experience", "nvidia share"],
            BaseConfidence = 85,
            Frequency = Frequency.VeryCommon,
            OsVersions = "Windows 10 and 11; NV_Cache only on drivers older than 2019 (newer drivers use %LOCALAPPDATA%\\NVIDIA\\DXCache, covered by gaming.shadercache.nvidia)",
            ItemNoun = "cache file",
            EdgeCases = new[]
            {
                "Never close an NVIDIA process (closing NVIDIA app or NVIDIA Share during Instant Replay or a recording destroys the recording); when nvcontainer.exe or NvBackend.exe holds a file, skip that file only.",
                "Match only the named CefCache subfolders and the three root component caches; never Local Storage, Cookies or the rest of the profile, so the user stays signed in.",
                "Under NvBackend match only *.log, *.log.bak and journalBS.jour.dat.bak; config.xml, journalBS.main.xml and journalBS.main.xml.bak are settings and their backup; the DAO folder (state.json) is state, not cache.",
                "NV_Cache and the legacy %LOCALAPPDATA%\\NVIDIA\\NvBackend belong to GeForce Experience 3.x; report 0 when absent, NVIDIA app 11.x does not create them.",
                "Restore must skip files the app has already re-created.",
                "DXCache and GLCache are gaming.shadercache.nvidia; do not double count.",
                "Only the Win32 NVIDIA app exists; there is no Store variant."
            }
        },

        // Item 59: HP SoftPaq extractions. The extracted SoftPaq sets (one folder
        // per SoftPaq, install.cmd inside) are both the installer payload and, on
        // HP Recovery Manager machines, its offline driver source.
        new()
        {
            Id = "oem.hp-swsetup",
            Name = "HP SoftPaq extractions",
            Description = "Every HP SoftPaq run by HP Support Assistant, HP Image Assistant or by hand unpacks to C:\\SWSetup\\sp###### and stays there, and HP factory images preload dozens more. Recent SoftPaqs can be downloaded again from HP; factory-preloaded ones on older models may no longer exist online, and some consumer images use them for HP Recovery Manager's offline driver reinstall, so on those PCs the folder is only measured. Needs administrator rights.",
            Domain = BloatDomain.Drivers,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Low,
            MinAggressiveness = SafetyTier.Balanced,
            Remediation = BloatRemediation.Quarantine,
            Tool = "Vault move of C:\\SWSetup\\* and C:\\HPIA\\* SoftPaq folders (roots kept) and HP Support Framework logs older than 14 days",
            RequiresElevation = true,
            Reversible = true,
            Undo = "Vault: the run's undo entry moves the SoftPaq folders back; recent SoftPaqs can also be downloaded from HP again, while factory copies of old models may have been retired from HP's servers, which is why they stay in the vault longer.",
            Consent = "After this HP Support Assistant downloads a SoftPaq again when it needs one; on older models some factory copies may no longer be available from HP, which is why they stay in the vault longer.",
            RestorePoint = RestorePointMode.Recent,
            ProtectedLocation = false,
            TypicalMinBytes = 0,
            TypicalMaxBytes = 6000L * 1048576,
            Sources = new[]
            {
                "HP support article 'HP PCs - What is the SWSetup folder' (support.hp.com)",
                "HP Image Assistant user guide (default download folder)"
            },
            Icon = "hard-drive-download",
            Detector = new ProbeDetector(ProbeKind.OemSupportDownloads, "hp"),
            Remediator = new ProbeRemediator(ProbeKind.OemSupportDownloads),
            LockingProcesses = ["hpimageassistant", "hpsf"],
            BaseConfidence = 70,
            Frequency = Frequency.Common,
            OsVersions = "All HP consumer and business systems",
            Quick = false,
            SystemDriveOnly = true,
            ItemNoun = "SoftPaq folder",
            EdgeCases = new[]
            {
                "The probe argument hp selects this vendor's paths: C:\\SWSetup\\*, C:\\HPIA\\*, %PROGRAMDATA%\\HP\\HP Support Framework\\logs\\*.log older than 14 days and, when present, C:\\HP\\support\\*.log older than 14 days.",
                "Skip C:\\SWSetup entirely and report it as informational when HP Recovery Manager is installed (C:\\Program Files (x86)\\Hewlett-Packard\\Recovery exists or HKLM\\SOFTWARE\\Hewlett-Packard\\Recovery is present): its 'Reinstall drivers and applications' menu reads these folders.",
                "Treat a subfolder (sp\\d{5,6} or a named folder) as a candidate only when its newest file is older than 24 hours and no file in it has an open handle; HPSF.exe and HPSupportSolutionsFrameworkService.exe run from Program Files, so a process-name check proves nothing.",
                "Classify a folder created on or before the OS install date as factory preload: quarantine it only at balanced and keep it in the vault for an extended retention window.",
                "Never target C:\\HP\\HPQWare, C:\\HP\\BIN or C:\\HP\\bridge; C:\\HP is factory tooling and informational only.",
                "Leave the C:\\SWSetup and C:\\HPIA roots in place.",
                "HP Image Assistant lets admins pick another folder; only the default C:\\HPIA is detected. HP Support Assistant 9.x keeps a download-state file in C:\\SWSetup; the 24-hour and open-handle gates cover it."
            }
        },

        // Item 60: Dell update-package leftovers (updates for this PC).
        new()
        {
            Id = "oem.dell-update-leftovers",
            Name = "Dell update package leftovers",
            Description = "Dell Update, SupportAssist and Dell Command | Update download Dell Update Packages to ProgramData and unpack them to C:\\Dell\\Drivers, at 50 MB to 1 GB each. Packages that finished installing stay behind, and per-package logs under C:\\Dell\\UpdatePackage\\Log only grow. Dell hosts every package online and the update history lives in the tool's database, so nothing here is the only copy. C:\\Dell\\Recovery, C:\\Dell\\Config and SupportAssist OS Recovery are never touched. Needs administrator rights.",
            Domain = BloatDomain.Drivers,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Low,
            MinAggressiveness = SafetyTier.Balanced,
            Remediation = BloatRemediation.Quarantine,
            Tool = "Vault move of C:\\Dell\\Drivers\\* and %PROGRAMDATA%\\Dell\\drivers\\* package folders, %PROGRAMDATA%\\Dell\\UpdateService\\Downloads\\* and Update\\Downloads\\* packages older than 7 days, and Dell logs older than 14 days",
            RequiresElevation = true,
            Reversible = true,
            Undo = "Vault: the run's undo entry moves the packages and logs back; otherwise Dell Update or Dell Command | Update downloads a package again on its next run.",
            Consent = "After this Dell Update downloads a package again if it needs it; your update history is kept.",
            RestorePoint = RestorePointMode.Recent,
            ProtectedLocation = false,
            TypicalMinBytes = 0,
            TypicalMaxBytes = 5000L * 1048576,
            Sources = new[]
            {
                "https://www.dell.com/support/manuals/en-us/command-update/dcu_ug/default-values-of-dell-command-update-settings",
                "https://www.dell.com/support/manuals/en-us/command-update/admx_rg/registry-location-for-admx-settings",
                "Community-known (Dell community: C:\\Dell\\Drivers extraction copies are safe once installed)"
            },
            Icon = "hard-drive-download",
            Detector = new ProbeDetector(ProbeKind.OemSupportDownloads, "dell"),
            Remediator = new ProbeRemediator(ProbeKind.OemSupportDownloads),
            LockingProcesses = ["dcu-cli", "dellcommandupdate", "dellupdate"],
            BaseConfidence = 65,
            Frequency = Frequency.Common,
            OsVersions = "All Dell systems with SupportAssist, Dell Update or Dell Command | Update",
            Quick = false,
            SystemDriveOnly = true,
            ItemNoun = "update package",
            EdgeCases = new[]
            {
                "The probe argument dell selects this vendor's paths: C:\\Dell\\Drivers\\*, %PROGRAMDATA%\\Dell\\drivers\\*, %PROGRAMDATA%\\Dell\\UpdateService\\Downloads\\*, the legacy %PROGRAMDATA%\\Dell\\Update\\Downloads\\*, %PROGRAMDATA%\\Dell\\UpdateService\\Temp\\* (probe only), C:\\Dell\\UpdatePackage\\Log\\*.log and %PROGRAMDATA%\\Dell\\SupportAssist\\Logs\\*.log older than 14 days.",
                "Read the DCU download location first: search HKLM\\SOFTWARE\\DELL\\UpdateService\\Clients\\CommandUpdate\\Preferences\\Settings and HKLM\\SOFTWARE\\Policies\\Dell\\UpdateService\\Clients\\CommandUpdate\\Preferences\\Settings recursively for a value named DownloadPath/downloadPath; when present and not ValueIsDefault it replaces UpdateService\\Downloads; when the registry cannot be read, run dcu-cli.exe /configure -exportSettings=<file> and parse the XML; do not invent other value names.",
                "Skip the vector when DCU reports a pending or scheduled install (dcu-cli /scan result or the ScheduledInstall state under HKLM\\SOFTWARE\\Dell\\UpdateService\\Service) or when a BIOS DUP is staged for the next reboot.",
                "Treat a download-folder package as a candidate only when its newest file is older than 7 days (download-only and scheduled-install policies hold packages for days), no dcu-cli.exe, DellCommandUpdate.exe, DellUpdate.exe, SupportAssistAgent.exe or Dell.D3.WinSvc.exe has an image path or open handle in it, and no RunOnce value references it.",
                "Treat a C:\\Dell\\Drivers or %PROGRAMDATA%\\Dell\\drivers subfolder as a candidate only when it is older than 24 hours and contains a DUP payload (Dell-signed *.exe, or Bin\\ plus package.xml, or *.inf/*.msi); report script-only or empty folders as informational (factory images use the folder as an offline driver source).",
                "Never target C:\\Dell\\Recovery, C:\\Dell\\Config or %PROGRAMDATA%\\Dell\\SARemediation (SupportAssist OS Recovery).",
                "The UpdateService\\Temp folder is unverified and only probed."
            }
        },

        // Item 61: Lenovo driver extractions (updates for this PC).
        new()
        {
            Id = "oem.lenovo-drivers",
            Name = "Lenovo driver extractions and update cache",
            Description = "Lenovo driver installers unpack to C:\\Drivers (factory images preload many) and Lenovo System Update keeps every downloaded package under its sessionSE\\Repository. Lenovo's own guidance is that the Repository subfolders can be removed because System Update downloads them again. On a PC that is not a Lenovo, C:\\Drivers is only measured because admins use that name for deployment shares; C:\\Lenovo holds factory tooling and is only measured everywhere. Needs administrator rights.",
            Domain = BloatDomain.Drivers,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Low,
            MinAggressiveness = SafetyTier.Balanced,
            Remediation = BloatRemediation.Quarantine,
            Tool = "Vault move of C:\\Drivers\\* installer folders, %PROGRAMDATA%\\Lenovo\\SystemUpdate\\sessionSE\\Repository\\* packages and Vantage update files older than 7 days, and System Update logs older than 14 days",
            RequiresElevation = true,
            Reversible = true,
            Undo = "Vault: the run's undo entry moves the packages back; otherwise Lenovo System Update or Vantage downloads a package again when needed.",
            Consent = "After this Lenovo System Update or Vantage downloads a package again when it needs one; installed drivers are not affected.",
            RestorePoint = RestorePointMode.Recent,
            ProtectedLocation = false,
            TypicalMinBytes = 0,
            TypicalMaxBytes = 5000L * 1048576,
            Sources = new[]
            {
                "https://forums.lenovo.com/t5/Pre-Installed-Lenovo-Software-and-Applications/Can-I-delete-the-content-of-program-files-lenovo-system-update-session/m-p/507361",
                "Community-known (Lenovo support articles reference the C:\\Drivers extraction)"
            },
            Icon = "hard-drive-download",
            Detector = new ProbeDetector(ProbeKind.OemSupportDownloads, "lenovo"),
            Remediator = new ProbeRemediator(ProbeKind.OemSupportDownloads),
            LockingProcesses = ["tvsu"],
            BaseConfidence = 65,
            Frequency = Frequency.Common,
            OsVersions = "All Lenovo ThinkPad, IdeaPad and Legion systems",
            Quick = false,
            SystemDriveOnly = true,
            ItemNoun = "driver package",
            EdgeCases = new[]
            {
                "The probe argument lenovo selects this vendor's paths: C:\\Drivers\\*, %PROGRAMDATA%\\Lenovo\\SystemUpdate\\sessionSE\\Repository\\*, %PROGRAMDATA%\\Lenovo\\SystemUpdate\\logs\\*.log older than 14 days, and *.exe/*.zip/*.cab/*.msi older than 7 days inside subfolders literally named Updates or Downloads under %PROGRAMDATA%\\Lenovo\\Vantage.",
                "Confirm the manufacturer is Lenovo (Win32_ComputerSystem.Manufacturer starts with LENOVO); on other vendors report C:\\Drivers as informational only.",
                "Treat a C:\\Drivers subfolder as a candidate only when it is older than 24 hours, contains an installer payload (Setup.exe, *.inf, *.cab, *.msi; a folder holding only a readme after install still counts) and is not referenced by any Task Scheduler action or Run key.",
                "Read HKLM\\SOFTWARE\\WOW6432Node\\Lenovo\\System Update\\Preferences\\UserSettings\\General (RepositoryLocation1..N and the download-path override) and use the configured folder; otherwise sessionSE\\Repository. Only Repository subfolders older than 7 days are candidates; never files directly in sessionSE, nor sessionSE\\system or sessionSE\\temp.",
                "Never target %PROGRAMDATA%\\Lenovo\\Vantage\\Addins or %PROGRAMDATA%\\Lenovo\\ImController (the Vantage plugin runtime); Vantage subfolder names vary by version.",
                "Skip any candidate with a running process image path (LenovoVantageService.exe, ImControllerService.exe, Tvsu.exe) or an open handle inside it.",
                "Leave the C:\\Drivers root and C:\\Lenovo untouched; C:\\Lenovo factory scripts may be referenced by scheduled tasks."
            }
        },

        // Item: Intel installer leftovers and logs (updates for this PC). The
        // 2023+ Intel Graphics installer extracts to %TEMP%, so what remains in
        // C:\Intel is chipset, wireless and OEM-repackaged packages (C:\Intel also
        // holds factory tooling, which is why only installer-signature folders
        // move).
        new()
        {
            Id = "intel.installer-leftovers",
            Name = "Intel installer leftovers and logs",
            Description = "OEM-repackaged Intel graphics, chipset and wireless installers unpack to C:\\Intel\\<package>, and Intel installers write logs to C:\\Intel\\Logs and ProgramData\\Intel\\Logs. Intel Driver & Support Assistant keeps its own logs under ProgramData\\Intel\\DSA. C:\\Intel is also used by OEM factory scripts and Intel tooling, so only folders that look like an installer are moved; everything else is measured and reported. Logs older than a week are moved; the DSA database and settings stay. Needs administrator rights.",
            Domain = BloatDomain.Drivers,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Low,
            MinAggressiveness = SafetyTier.Balanced,
            Remediation = BloatRemediation.Quarantine,
            Tool = "Vault move of C:\\Intel\\<package> installer folders older than 1 hour and *.log/*.txt/*.etl older than 7 days under C:\\Intel\\Logs, %PROGRAMDATA%\\Intel\\Logs and %PROGRAMDATA%\\Intel\\DSA",
            RequiresElevation = true,
            Reversible = true,
            Undo = "Vault: the run's undo entry moves the folders and logs back; installers and Intel Driver & Support Assistant recreate them on the next run.",
            Consent = "After this you download an Intel installer again to re-run it and installation logs older than a week are no longer available for a support case; Intel Driver & Support Assistant keeps working.",
            RestorePoint = RestorePointMode.Recent,
            ProtectedLocation = false,
            TypicalMinBytes = 0,
            TypicalMaxBytes = 3000L * 1048576,
            Sources = new[]
            {
                "Community-known (Intel support articles reference C:\\Intel\\Logs\\IntelGFX.log)"
            },
            Icon = "package-open",
            Detector = new PathsDetector(
                // The Logs folder is excluded from the folder rule; only the
                // per-file log rule applies there.
                new PathSpec(@"%SYSTEMDRIVE%\Intel\*", true, 1.0 / 24, null, null, [@"*\Intel\Logs"], 0, true, false),
                new PathSpec(@"%SYSTEMDRIVE%\Intel\Logs", true, 7, ["log", "txt"], null, null, 0, false, false),
                new PathSpec(@"%PROGRAMDATA%\Intel\Logs", true, 7, ["log", "txt"], null, null, 0, false, false),
                new PathSpec(@"%PROGRAMDATA%\Intel\DSA", false, 7, ["log", "txt", "etl"], null, null, 0, false, false)
            ),
            Remediator = new QuarantineRemediator(
                PruneEmptyDirs: false,
                LockingProcesses: ["installer"]),
            LockingProcesses = ["installer"],
            BaseConfidence = 65,
            Frequency = Frequency.Common,
            OsVersions = "Windows 10 and 11; the 2023+ Intel Graphics installer extracts to %TEMP%, so C:\\Intel mostly holds chipset, wireless and OEM-repackaged packages",
            SystemDriveOnly = true,
            ItemNoun = "installer folder",
            EdgeCases = new[]
            {
                "Treat a C:\\Intel subfolder as a candidate only when it contains an installer signature (Setup.exe, Installer.exe, SetupBD.exe, *.msi, *.cab, or *.inf together with *.cat); report every other subfolder as informational (OEM images pre-stage C:\\Intel for factory recovery scripts).",
                "Skip a folder when any running process has an image path inside it or a Task Scheduler action or HKLM/HKCU Run key value starts with that path; the generic installer lock is the coarse stand-in for the image-path check.",
                "Never apply the folder rule to C:\\Intel\\Logs (installers append to existing logs there, so it never looks new); only the per-file 7-day log rule applies.",
                "Under %PROGRAMDATA%\\Intel\\DSA match only *.log/*.txt/*.etl older than 7 days, never *.db, *.json, *.xml or the service folder; DSA downloads go to the user's Downloads folder (or the custom path in HKLM\\SOFTWARE\\Intel\\DSA) and belong to installers.leftover.",
                "Never target %PROGRAMDATA%\\Intel\\GCC, Intel Extreme Tuning Utility, Intel Unison or any folder containing *.db or *.sqlite.",
                "No service is stopped; open files are skipped. DSAService.exe and DSATray.exe running only means skip files they hold.",
                "Log the discovered C:\\Intel layout in the first scan so confidence can be raised."
            }
        },

        // Item 62: Logitech G HUB caches and logs (devices).
        new()
        {
            Id = "peripherals.logitech-ghub",
            Name = "Logitech G HUB logs and cache",
            Description = "G HUB rotates logs in your LGHUB folder and keeps a cache under ProgramData\\LGHUB that nothing trims. Logs and cache files older than a week are moved. The updater's build depots (200 to 300 MB per client build under ProgramData\\LGHUB\\depots) are only measured until the current.json and next.json manifest check exists; Lua scripts, settings.db and the integrations folder are never touched. Needs administrator rights.",
            Domain = BloatDomain.Drivers,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Low,
            MinAggressiveness = SafetyTier.Balanced,
            Remediation = BloatRemediation.Quarantine,
            Tool = "Vault move of %PROGRAMDATA%\\LGHUB\\cache files and %LOCALAPPDATA%\\LGHUB\\*.log, *.log.* and *.log.bak older than 7 days",
            RequiresElevation = true,
            Reversible = true,
            Undo = "Vault: the run's undo entry moves the files back; logs and cache regenerate on their own.",
            Consent = "After this G HUB rebuilds its cache and starts new logs; your profiles and Lua scripts are kept.",
            RestorePoint = RestorePointMode.Recent,
            ProtectedLocation = false,
            TypicalMinBytes = 10L * 1048576,
            TypicalMaxBytes = 1500L * 1048576,
            Sources = new[]
            {
                "Community-known; verified locally: ProgramData\\LGHUB holds builds, cache, depots, current.json, next.json, groups.json, installation.json, keys.json, periodic_check.json and version.json"
            },
            Icon = "mouse",
            Detector = new PathsDetector(
                new PathSpec(@"%PROGRAMDATA%\LGHUB\cache", true, 7, null, null, null, 0, false, false),
                new PathSpec(@"%LOCALAPPDATA%\LGHUB", false, 7, null, ["*.log", "*.log.*", "*.log.bak"], null, 0, false, false)
            ),
            Remediator = new QuarantineRemediator(
                PruneEmptyDirs: false,
                LockingProcesses: ["lghub_updater"],
                AllowPermanentDelete: true),
            LockingProcesses = ["lghub_updater"],
            BaseConfidence = 75,
            Frequency = Frequency.Common,
            OsVersions = "Windows 10 and 11",
            ItemNoun = "cache file",
            EdgeCases = new[]
            {
                "Depots and builds are measured only until the manifest check exists: when added, parse %PROGRAMDATA%\\LGHUB\\current.json and next.json (key buildId, per-depot state), treat depots\\<id> and builds\\<id>.json as candidates only when <id> equals neither buildId and every depot in both manifests reports PRESENT; a missing or unparsable current.json makes the part informational, a missing next.json means no pending build; abort a depot on the first locked file; skip while lghub_updater.exe runs.",
                "Under cache match only files older than 7 days, never the whole folder (contents unverified).",
                "Match logs by the extension allowlist only; settings.db, scripts and *.json are never matched.",
                "Never target %LOCALAPPDATA%\\LGHUB\\integrations (per-integration auth or config for Discord, OBS and Overwolf).",
                "G HUB may keep running (lghub.exe, lghub_agent.exe, lghub_system_tray.exe); an open file is skipped.",
                "Logitech Options+ (%PROGRAMDATA%\\Logishrd\\LogiOptionsPlus) uses the same pattern; out of scope until verified."
            }
        },

        // Item 63: Razer Cortex caches and Razer logs (devices).
        new()
        {
            Id = "peripherals.razer-synapse",
            Name = "Razer Cortex caches and Razer logs",
            Description = "Razer Cortex keeps game-library caches, cover art and icon caches that it rebuilds on the next scan, and Synapse, Razer Central, Cortex and the Razer installer write logs that are never trimmed. The Cortex databases (Add-ons.litedb, CortexFPSData.db3), device profiles and accounts stay. The module installers Razer Central keeps for repair are only measured until the per-module and UninstallString check exists. Needs administrator rights.",
            Domain = BloatDomain.Drivers,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Low,
            MinAggressiveness = SafetyTier.Balanced,
            Remediation = BloatRemediation.Quarantine,
            Tool = "Vault move of %PROGRAMDATA%\\Razer\\RazerCortex\\GameLibCache, GameCovers, NativeTmp and BoostProcessIcons, and Razer *.log/*.txt/*.etl older than 7 days",
            RequiresElevation = true,
            Reversible = true,
            Undo = "Vault: the run's undo entry moves the files back; Cortex rescans your games and fetches cover art again anyway.",
            Consent = "After this Cortex rescans your games and downloads cover art again, and logs older than a week are no longer available for a support case; device profiles are kept.",
            RestorePoint = RestorePointMode.Recent,
            ProtectedLocation = false,
            TypicalMinBytes = 20L * 1048576,
            TypicalMaxBytes = 1000L * 1048576,
            Sources = new[]
            {
                "Community-known; verified locally: ProgramData\\Razer holds GameManager, Installer\\App, Installer2\\Logs, Razer Central and RazerCortex; RazerCortex holds BoostProcessIcons, Config, GameCovers, GameLibCache, Log, NativeTmp, RZR_<hex> and root databases"
            },
            Icon = "gamepad-2",
            Detector = new PathsDetector(
                new PathSpec(@"%PROGRAMDATA%\Razer\RazerCortex\GameLibCache", true, 0, null, null, null, 0, false, false),
                new PathSpec(@"%PROGRAMDATA%\Razer\RazerCortex\GameCovers", true, 0, null, null, null, 0, false, false),
                new PathSpec(@"%PROGRAMDATA%\Razer\RazerCortex\NativeTmp", true, 0, null, null, null, 0, false, false),
                new PathSpec(@"%PROGRAMDATA%\Razer\RazerCortex\BoostProcessIcons", true, 0, null, null, null, 0, false, false),
                // Log folders: *.log/*.txt/*.etl older than 7 days (regenerated
                // per launch; the per-file lock-check still protects a live log).
                new PathSpec(@"%PROGRAMDATA%\Razer\RazerCortex\Log", true, 7, ["log", "txt", "etl"], null, null, 0, false, false),
                new PathSpec(@"%PROGRAMDATA%\Razer\Installer2\Logs", true, 7, ["log", "txt", "etl"], null, null, 0, false, false),
                // The 'Log' and 'Logs' spellings both occur under Synapse3;
                // the wildcard template covers either.
                new PathSpec(@"%PROGRAMDATA%\Razer\Synapse3\Log*", true, 7, ["log", "txt", "etl"], null, null, 0, false, false),
                new PathSpec(@"%PROGRAMDATA%\Razer\Synapse4\Log*", true, 7, ["log", "txt", "etl"], null, null, 0, false, false),
                new PathSpec(@"%PROGRAMDATA%\Razer\Razer Central\Logs", true, 7, ["log", "txt", "etl"], null, null, 0, false, false),
                new PathSpec(@"%LOCALAPPDATA%\Razer\Synapse3\Log", true, 7, ["log", "txt", "etl"], null, null, 0, false, false),
                new PathSpec(@"%LOCALAPPDATA%\Razer\Razer Central\Logs", true, 7, ["log", "txt", "etl"], null, null, 0, false, false),
                new PathSpec(@"%LOCALAPPDATA%\Razer\Razer Cortex", false, 7, ["log"], null, null, 0, false, false)
            ),
            Remediator = new QuarantineRemediator(
                PruneEmptyDirs: false,
                LockingProcesses: ["razerinstaller"],
                AllowPermanentDelete: true),
            LockingProcesses = ["razerinstaller"],
            BaseConfidence = 75,
            Frequency = Frequency.Common,
            OsVersions = "Windows 10 and 11; Synapse 4 uses %PROGRAMDATA%\\Razer\\Synapse4 with the same log pattern",
            ItemNoun = "cache file",
            EdgeCases = new[]
            {
                "Compare the Cortex target folder names as an exact literal list, case-insensitively and never by substring; RZR_* folders, Config and the root *.litedb/*.db3/*.xml/*.json databases are never targets.",
                "Installer packages are measured only until the cross-check exists: when added, match *.exe/*.msi/*.zip/*.cab under %PROGRAMDATA%\\Razer\\Installer\\App and Installer2 older than 7 days, skip the newest file per module prefix and any package referenced by an HKLM\\...\\Uninstall\\* UninstallString, and skip the whole part while RazerInstaller.exe runs or any Installer file is younger than 60 minutes or has a *.part/*.tmp sibling.",
                "Never touch Synapse3\\Accounts or Devices.",
                "Synapse, Razer Central and Cortex may keep running (Razer Synapse 3.exe, Razer Synapse Service.exe, Razer Central.exe, RazerCortex.exe); an open file is skipped.",
                "The Log and Logs spellings both occur under Synapse3; the Log* template covers either."
            }
        },

        // Item: Corsair and SteelSeries logs and update packages (devices). The
        // paths were unverified on the research machine (no iCUE or SteelSeries
        // GG installed).
        new()
        {
            Id = "peripherals.corsair-steelseries-logs",
            Name = "iCUE and SteelSeries GG logs and updates",
            Description = "Corsair iCUE and SteelSeries GG keep the update installers they have already applied and write logs and crash dumps that are never trimmed; iCUE logs alone commonly reach hundreds of MB. Logs, crash dumps and update installers older than a week are moved, file by file. Profiles and lighting settings live in separate database files that never match, and firmware packages (*.bin) are left alone.",
            Domain = BloatDomain.Drivers,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Safe,
            MinAggressiveness = SafetyTier.Balanced,
            Remediation = BloatRemediation.Quarantine,
            Tool = "Vault move of *.log, *.log.*, *.txt and *.dmp older than 7 days in the Corsair and SteelSeries logs folders and *.exe/*.msi/*.zip older than 7 days in their Updates folders",
            RequiresElevation = true,
            Reversible = true,
            Undo = "Vault: the run's undo entry moves the files back; logs regenerate and update packages download again anyway.",
            Consent = "After this iCUE or SteelSeries GG downloads an update again if it needs one, and logs older than a week are no longer available for a vendor support case; your profiles and lighting settings are kept.",
            RestorePoint = RestorePointMode.Recent,
            ProtectedLocation = false,
            TypicalMinBytes = 10L * 1048576,
            TypicalMaxBytes = 800L * 1048576,
            Sources = new[]
            {
                "Community-known (layout unverified on the research machine; the first scan logs the discovered paths)"
            },
            Icon = "keyboard",
            Detector = new PathsDetector(
                new PathSpec(@"%APPDATA%\Corsair\CUE4\logs", true, 7, null, ["*.log", "*.log.*", "*.txt", "*.dmp"], null, 0, false, false),
                new PathSpec(@"%LOCALAPPDATA%\Corsair\CUE5\logs", true, 7, null, ["*.log", "*.log.*", "*.txt", "*.dmp"], null, 0, false, false),
                new PathSpec(@"%PROGRAMDATA%\Corsair\CUE5\logs", true, 7, null, ["*.log", "*.log.*", "*.txt", "*.dmp"], null, 0, false, false),
                new PathSpec(@"%LOCALAPPDATA%\Corsair\CUE5\Updates", true, 7, ["exe", "msi", "zip"], null, null, 0, false, false),
                new PathSpec(@"%PROGRAMDATA%\SteelSeries\GG\logs", true, 7, null, ["*.log", "*.log.*", "*.txt", "*.dmp"], null, 0, false, false),
                new PathSpec(@"%LOCALAPPDATA%\SteelSeries\GG\logs", true, 7, null, ["*.log", "*.log.*", "*.txt", "*.dmp"], null, 0, false, false),
                // apps\<name>\Updates where the folder itself is called
                // Updates; the installed app runtime folders are excluded.
                new PathSpec(@"%PROGRAMDATA%\SteelSeries\GG\apps\*\Updates", true, 7, ["exe", "msi", "zip"], null, null, 0, false, false)
            ),
            Remediator = new QuarantineRemediator(
                PruneEmptyDirs: false,
                AllowPermanentDelete: true),
            BaseConfidence = 70,
            Frequency = Frequency.Occasional,
            OsVersions = "Windows 10 and 11",
            ItemNoun = "log file",
            EdgeCases = new[]
            {
                "Quarantine files only, never folders; the SteelSeries apps\\<name> folders are the installed app runtime and only files inside a folder literally named Updates are candidates.",
                "Firmware *.bin packages are left out (a device mid-flash reads them and vendors delist firmware for discontinued devices); if added later, match them only when older than 30 days and only while iCUE.exe is not running or the file has no open handle.",
                "Runtime discovery, if implemented, is limited to folders named exactly logs, Logs or Updates at depth 2 or less below %LOCALAPPDATA%\\Corsair, %APPDATA%\\Corsair, %PROGRAMDATA%\\Corsair, %PROGRAMDATA%\\SteelSeries and %LOCALAPPDATA%\\SteelSeries, and a discovered logs folder counts only when more than 90 percent of its files are *.log/*.txt/*.dmp; otherwise use the fixed paths.",
                "iCUE profile and settings files (*.db, *.cuepkg, *.cueprofile, *.json) live beside these folders and never match.",
                "The apps may keep running (iCUE.exe, Corsair.Service.exe, SteelSeriesGG.exe, SteelSeriesEngine.exe); iCUE keeps its current log open and that file is skipped.",
                "Log the discovered paths in the first scan result; neither product was installed on the research machine."
            }
        },

        // Item 66: stale printer drivers. An exported print driver package comes
        // back with pnputil /add-driver.
        new()
        {
            Id = "printers.stale-drivers",
            Name = "Printer drivers without a printer",
            Description = "Printer driver packages stay in the spooler driver directory and the Driver Store after the printer is removed, and Windows never prunes them; consumer all-in-one drivers are 200 to 600 MB each. AutoBeast lists the v3 drivers that no print queue references and guides the removal through the Print Management cmdlets, exporting the package with pnputil first so it can be put back. Nothing is removed automatically.",
            Domain = BloatDomain.Drivers,
            Mode = BloatMode.Guided,
            Tier = RiskTier.Medium,
            MinAggressiveness = null,
            Remediation = BloatRemediation.Guided,
            Tool = "pnputil /export-driver <oemNN.inf> \"<vault>\\printers\\<oemNN>\" then Remove-PrinterDriver -Name \"<driver>\" -RemoveFromDriverStore",
            RequiresElevation = true,
            Reversible = true,
            Undo = "The exported package: pnputil /add-driver <exported>.inf then Add-PrinterDriver -Name <driver> -InfPath <exported>.inf re-registers the driver; a restore point created before the removal is the fallback.",
            Consent = "After this you cannot add a printer with the removed driver until it is restored from the exported package or installed again; create a restore point first.",
            RestorePoint = RestorePointMode.None,
            ProtectedLocation = true,
            TypicalMinBytes = 0,
            TypicalMaxBytes = 3000L * 1048576,
            Sources = new[]
            {
                "https://learn.microsoft.com/powershell/module/printmanagement/remove-printerdriver",
                "https://learn.microsoft.com/powershell/module/printmanagement/get-printerdriver",
                "https://learn.microsoft.com/windows-server/administration/windows-commands/rundll32-printui",
                "https://learn.microsoft.com/windows-hardware/drivers/devtest/pnputil-command-syntax"
            },
            Icon = "printer",
            Detector = new CommandDetector(
                "powershell.exe",
                "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"$u=@(Get-Printer -ErrorAction SilentlyContinue|ForEach-Object{$_.DriverName});$s=New-Object 'System.Collections.Generic.HashSet[string]';$b=0L;foreach($d in @(Get-PrinterDriver -ErrorAction SilentlyContinue)){if($d.MajorVersion -eq 4 -or $d.Manufacturer -eq 'Microsoft' -or $u -contains $d.Name){continue};foreach($p in @($d.DriverPath,$d.DataFile,$d.ConfigFile,$d.HelpFile)+@($d.DependentFiles)){if($p -and $s.Add($p.ToLowerInvariant()) -and (Test-Path -LiteralPath $p -PathType Leaf)){$b+=(Get-Item -LiteralPath $p).Length}};if($d.InfPath){$f=Split-Path -Parent $d.InfPath;if($f -and $f -like '*\\FileRepository\\*' -and $s.Add($f.ToLowerInvariant()) -and (Test-Path -LiteralPath $f)){$b+=[long]((Get-ChildItem -LiteralPath $f -Recurse -File -ErrorAction SilentlyContinue|Measure-Object Length -Sum).Sum)}}};'bytes='+$b\"",
                "bytes=(?<bytes>\\d+)",
                TimeoutSeconds: 120),
            Remediator = null,
            Guide = new GuideSpec(
                "Printer drivers that no printer on this PC uses can be removed with the Print Management cmdlets after exporting the package so it can be restored.",
                new[]
                {
                    "Review the list of unreferenced printer drivers and their sizes; drivers of printers other people on this PC connect to are not stale (see the warning).",
                    "Create a restore point (Settings > System > About > System protection > Create).",
                    "Open an administrator PowerShell and find the package of each driver: Get-PrinterDriver -Name \"<driver>\" | Select-Object Name, InfPath; then find its oemNN name with pnputil /enum-drivers.",
                    "Export the package into the vault folder so it can be put back: pnputil /export-driver oemNN.inf \"<vault>\\printers\\oemNN\".",
                    "Remove the driver: Remove-PrinterDriver -Name \"<driver>\" -RemoveFromDriverStore. On error 3001 or 3003 (in use or pending deletion) make sure Get-PrintJob is empty for every printer, restart the Print Spooler once and retry; never force.",
                    "Or use the Print Server Properties dialog instead: rundll32 printui.dll,PrintUIEntry /s /t2, Drivers tab, Remove, 'Remove driver and driver package'.",
                    "To put a driver back: pnputil /add-driver \"<vault>\\printers\\oemNN\\<original>.inf\" then Add-PrinterDriver -Name \"<driver>\" -InfPath \"<vault>\\printers\\oemNN\\<original>.inf\"."
                },
                Commands: new[]
                {
                    "Get-PrinterDriver | Where-Object { $_.MajorVersion -ne 4 -and $_.Manufacturer -ne 'Microsoft' } | Select-Object Name, PrinterEnvironment, InfPath",
                    "Get-Printer | Select-Object Name, DriverName",
                    "pnputil /enum-drivers",
                    "pnputil /export-driver oemNN.inf \"<vault>\\printers\\oemNN\"",
                    "Remove-PrinterDriver -Name \"<driver>\" -RemoveFromDriverStore",
                    "rundll32 printui.dll,PrintUIEntry /s /t2",
                    "pnputil /add-driver \"<vault>\\printers\\oemNN\\<original>.inf\"",
                    "Add-PrinterDriver -Name \"<driver>\" -InfPath \"<vault>\\printers\\oemNN\\<original>.inf\""
                },
                SettingsUri: "ms-settings:printers",
                DocsUrl: "https://learn.microsoft.com/powershell/module/printmanagement/remove-printerdriver",
                Warning: "The list counts only printers of the signed-in account. Other accounts on this PC may connect to shared printers that use these drivers; check their printers before removing a driver. The Print Spooler must be running, and a Spooler restart interrupts a job being printed."),
            LockingProcesses = ["printisolationhost"],
            BaseConfidence = 60,
            Frequency = Frequency.Occasional,
            OsVersions = "Windows 10 and 11; Windows 11 24H2 prefers the IPP class driver, so new v3 driver installs are rarer",
            Quick = false,
            SystemDriveOnly = true,
            ItemNoun = "printer driver",
            EdgeCases = new[]
            {
                "Require the Print Spooler to be running for Get-PrinterDriver; report 0 with a reason when it is stopped.",
                "Count a driver as used when any print queue of the elevated session or any HKU\\<SID>\\Printers\\Connections entry of any profile names it (load NTUSER.DAT read-only for signed-out users); when a hive cannot be read, list no drivers as stale.",
                "Exclude MajorVersion 4 (v4 class drivers are small and shared) and Manufacturer Microsoft; treat an x86 driver with the same Name as an in-use x64 driver as used (an additional driver for shared queues).",
                "Measure DriverPath, DataFile, ConfigFile, HelpFile and DependentFiles as returned (PrinterEnvironment Windows x64 resolves to x64\\3, Windows NT x86 to W32X86\\3), counting shared dependent files once, plus the FileRepository folder derived from InfPath; InfPath can be empty for legacy non-packaged drivers, then measure spool files only.",
                "Derive the FileRepository folder from InfPath, not from a name glob: vendor packages are not always prn-prefixed (hpcu*.inf, cnlb*.inf, brpo*.inf).",
                "A driver pending deletion is refused by Windows; report and move on."
            }
        },

    };
}
