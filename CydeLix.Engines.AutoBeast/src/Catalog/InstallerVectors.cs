/*
 * Builds a fixed, read-only catalog of VectorDefinition records for the installers domain. Each
 * record pairs user-facing text and risk settings with a detector and, for the automatic entries,
 * a remediator. The catalog is created once, when the static class is first touched, and All is
 * its only public member. The private members above All exist to feed specific entries: the
 * PowerShell executable name and the argument string drive the CommandDetector of
 * installers.patchcache. OfficeProcesses is handed to both the remediator and the LockingProcesses
 * of installers.office-c2r-updates.
 */
using CydeLix.Core.Settings;

namespace CydeLix.Engines.AutoBeast.Catalog;

/// <summary>
/// Vectors for the installers domain: installer and package caches, extraction and download
/// leftovers, and app data folders of uninstalled programs.
/// </summary>
internal static class InstallerVectors
{
    /// <summary>
    /// Paired with PatchCacheSizeCommand as the executable and argument string of the
    /// installers.patchcache CommandDetector, whose pattern ^\s*(?&lt;bytes&gt;\d+)\s*$ accepts
    /// only one line of digits. The script is shaped for that pattern. -NoProfile keeps profile
    /// scripts from adding output. -ErrorAction SilentlyContinue drops unreadable entries instead
    /// of raising errors. The [int64] cast prints the Sum as a plain integer. The else branch
    /// prints 0 when the Sum is null or zero, so a missing or empty Managed folder yields bytes = 0
    /// instead of empty output that the pattern would reject.
    /// </summary>
    private const string PowerShell = "powershell.exe";

    // Sums the bytes under Windows\Installer\$PatchCache$\Managed and prints the total.
    private const string PatchCacheSizeCommand =
        "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"$s=(Get-ChildItem -LiteralPath ($env:WINDIR + '\\Installer\\$PatchCache$\\Managed') -Recurse -Force -File -ErrorAction SilentlyContinue | Measure-Object -Property Length -Sum).Sum; if($s){[int64]$s}else{0}\"";

    // Running-process guard for services stopped in place (Microsoft 365 Apps Click-to-Run).
    private static readonly string[] OfficeProcesses =
    [
        "officeclicktorun",
        "officec2rclient",
        "winword",
        "excel",
        "outlook",
        "powerpnt",
        "onenote",
        "msaccess",
        "mspub",
        "visio",
        "winproj",
        "lync",
        "ms-teams",
        "olk",
        "onenoteim"
    ];

    /// <summary>
    /// Built by a static field initializer, so it runs once and in textual order after PowerShell,
    /// PatchCacheSizeCommand and OfficeProcesses. The two strings are constants, but
    /// OfficeProcesses is a static readonly field and would still be null here if it were declared
    /// below All. The eleven entries share a shape: every BloatMode.Auto entry sets
    /// MinAggressiveness and a Remediator, and every Guided or Informational entry sets a Guide
    /// instead. Each QuarantineRemediator repeats its entry's LockingProcesses list, so changing
    /// one means changing the other. installers.office-c2r-updates passes the same OfficeProcesses
    /// array to both.
    /// </summary>
    public static IReadOnlyList<VectorDefinition> All { get; } =
    [
        // ----------------------------------------------------------------- installers.package-cache
        new()
        {
            // Ids act as the keys that entries use to refer to one another in their text.
            // installers.vs-package-cache, installers.patchcache and installers.downloads-images
            // are named inside EdgeCases strings of sibling entries, so renaming an Id means
            // updating those strings too. This entry only reports: Remediation is Guided,
            // Reversible is false and RestorePoint is None because nothing is changed. The reg add
            // string appears both as Tool and as the single Guide command. Its detector combines a
            // PackageCache probe with a recursive scan of the per-user Package Cache folder.
            Id = "installers.package-cache",
            Name = "Package Cache of installer bundles",
            Description =
                "Installer bundles for .NET runtimes and SDKs, Visual C++ redistributables, SQL " +
                "tools and many vendor setups keep a copy of themselves and their payloads in " +
                "ProgramData\\Package Cache so Repair, Modify and Uninstall work offline. " +
                "Microsoft says to keep it. CydeLix shows the size per bundle and marks " +
                "entries that no registered bundle references, but it never deletes here: the " +
                "space goes away only when you uninstall the runtime or SDK that owns the entry, " +
                "or when future caches are redirected to another drive.",
            Domain = BloatDomain.Installers,
            Mode = BloatMode.Guided,
            Tier = RiskTier.High,
            Remediation = BloatRemediation.Guided,
            Tool = "reg add HKLM\\SOFTWARE\\Policies\\WiX\\Burn /v PackageCache /t REG_SZ /d D:\\PackageCache",
            RequiresElevation = true,
            Reversible = false,
            Undo = "Not applicable: nothing is changed by this entry.",
            Consent = "After this nothing changes: this entry only reports the cache and guides you " +
                      "to Apps & Features or to the policy that redirects future caches.",
            RestorePoint = RestorePointMode.None,
            ProtectedLocation = true,
            TypicalMinBytes = 524_288_000L,
            TypicalMaxBytes = 20_971_520_000L,
            Sources =
            [
                "https://devblogs.microsoft.com/setup/packaging-caching-in-burn/",
                "https://devblogs.microsoft.com/setup/redirect-the-package-cache-using-registry-based-policy/",
                "https://learn.microsoft.com/en-us/answers/questions/5668653/why-wix-bundle-cache-file-is-removed",
                "https://learn.microsoft.com/en-us/visualstudio/install/disable-or-move-the-package-cache"
            ],
            Icon = "package",
            Detector = new CompositeDetector(
                new ProbeDetector(ProbeKind.PackageCache),
                new PathsDetector(new PathSpec(
                    @"%LOCALAPPDATA%\Package Cache",
                    Recursive: true,
                    MinAgeDays: 0))),
            Guide = new GuideSpec(
                Summary: "Package Cache shrinks only when the bundles that own its entries are " +
                           "uninstalled, or by redirecting future caches to another drive.",
                Steps:
                [
                    "Review the list of bundles (name, version, size) sorted by size; entries " +
                    "marked advisory are referenced by no installed bundle and were probably " +
                    "left by a failed or superseded install.",
                    "Open Apps & Features and uninstall runtimes and SDKs you no longer need; " +
                    "each uninstall removes its own cache entries.",
                    "To keep future caches off the system drive, set the WiX Burn PackageCache " +
                    "policy to a folder on another drive; bundles already cached are not moved.",
                    "Do not delete, move or quarantine anything inside Package Cache by hand."
                ],
                Commands:
                [
                    "reg add HKLM\\SOFTWARE\\Policies\\WiX\\Burn /v PackageCache /t REG_SZ /d D:\\PackageCache"
                ],
                SettingsUri: "ms-settings:appsfeatures",
                DocsUrl: "https://devblogs.microsoft.com/setup/packaging-caching-in-burn/",
                Warning: "Deleting a cached bundle or payload by hand breaks Modify, Repair and " +
                      "Uninstall of that product and makes future patches ask for the original " +
                      "source."),
            LockingProcesses = ["msiexec", "setup"],
            BaseConfidence = 50,
            Frequency = Frequency.VeryCommon,
            OsVersions = "Windows 10 22H2, Windows 11 24H2/25H2 (no difference)",
            EdgeCases =
            [
                "Honor the HKLM\\SOFTWARE\\Policies\\WiX\\Burn PackageCache value when it " +
                "redirects the cache; measure a junction root once and skip reparse points " +
                "below it.",
                "Exclude .unverified folders and any folder with a file younger than 24 hours " +
                "(an installer in flight).",
                "Mark a folder unreferenced only when no Uninstall key BundleCachePath, no MSI " +
                "INSTALLSOURCE (per-product SID and context from MsiEnumProductsEx) and no " +
                "Installer\\Dependencies provider key points at it; the unreferenced list is " +
                "advisory and never a one-click action.",
                "Report per-user bundles of other accounts without an unreferenced label unless " +
                "their hives were loaded in an elevated run.",
                "Some bundles stay cached after uninstall on purpose because other bundles " +
                "depend on their packages (Dependencies key).",
                "Visual Studio 2017 and later does not use Package Cache; see " +
                "installers.vs-package-cache."
            ],
            Quick = false,
            ItemNoun = "cached bundle",
            SystemDriveOnly = true
        },

        // ------------------------------------------------------- installers.downloads-images
        new()
        {
            Id = "installers.downloads-images",
            Name = "Installer images in Downloads",
            Description =
                "Windows, Office and Linux ISOs, ESD and WIM images, App Installer manifests and " +
                "Windows Kits offline layouts that have sat in Downloads for more than 30 days. " +
                "Single files are often 3-7 GB. Each file is listed on its own with its size, " +
                "download source and age, and you pick what goes; the Leftover installers rule " +
                "already handles .exe, .msi, .msix and .appx files.",
            Domain = BloatDomain.Installers,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Medium,
            MinAggressiveness = SafetyTier.Balanced,
            Remediation = BloatRemediation.Quarantine,
            Tool = null,
            RequiresElevation = false,
            Reversible = true,
            Undo = "Restore from the quarantine vault (the files keep their mark of the web and " +
                   "modified time).",
            Consent = "After this you will no longer be able to install from the selected images " +
                      "or layouts without downloading them again. They stay in the vault until " +
                      "you empty it.",
            RestorePoint = RestorePointMode.Recent,
            ProtectedLocation = false,
            TypicalMinBytes = 524_288_000L,
            TypicalMaxBytes = 15_728_640_000L,
            Sources =
            [
                "https://support.microsoft.com/en-us/windows/manage-drive-space-with-storage-sense-654f6ada-7bfc-45e5-966b-e24aded96ad5",
                "https://learn.microsoft.com/en-us/windows/win32/api/shlobj_core/nf-shlobj_core-shgetknownfolderpath"
            ],
            Icon = "disc",
            Detector = new PathsDetector(
                new PathSpec(
                    @"%DOWNLOADS%",
                    Recursive: false,
                    MinAgeDays: 30,
                    Extensions: ["iso", "esd", "wim", "appinstaller"],
                    MinSizeBytes: 1_048_576L),
                new PathSpec(
                    @"%DOWNLOADS%\Windows Kits\*",
                    Recursive: true,
                    MinAgeDays: 30,
                    WholeDir: true)),
            Remediator = new QuarantineRemediator(
                PruneEmptyDirs: false,
                // Virtual Machine Manager (vmms) and the per-VM worker (vmwp) hold installation
                // media and .iso files open while a DVD drive references one; moving such an
                // image leaves the VM configuration pointing at a path that no longer exists.
                LockingProcesses: ["vmms", "vmwp"]),
            LockingProcesses = ["vmms", "vmwp"],
            BaseConfidence = 55,
            Frequency = Frequency.VeryCommon,
            OsVersions = "Windows 10 22H2, Windows 11 24H2/25H2",
            EdgeCases =
            [
                "Present every file for individual selection; never pre-select the whole list.",
                "Require both the write time and the creation time to be older than 30 days; " +
                "never use the last-access time.",
                "Skip an ISO that is mounted (MSFT_DiskImage Attached) or referenced by a " +
                "Hyper-V VM DVD drive; when that query fails for lack of rights, show the file " +
                "but make it unselectable.",
                "Skip cloud-only placeholders (RECALL_ON_DATA_ACCESS or OFFLINE attribute) and " +
                "leave them out of the total.",
                "Warn when Downloads lies inside a OneDrive sync root: moving a file out of it " +
                "deletes the cloud copy.",
                "Report the Zone.Identifier HostUrl as the download source; a missing mark of " +
                "the web (Media Creation Tool, Rufus, curl, winget download) is not evidence " +
                "that the file is user-made.",
                "Age a Windows Kits layout folder by its newest file and treat the folder as " +
                "one item.",
                "ZIP archives are not matched by extension: include a .zip only when its central " +
                "directory lists setup.exe, install.exe, *.msi or *.msix at depth 1 or less, " +
                "which the path detector cannot check.",
                "The Storage Sense Downloads rule deletes every old file in Downloads without a " +
                "vault and is never offered by this vector."
            ],
            Quick = true,
            ItemNoun = "installer image",
            SystemDriveOnly = false
        },

        // -------------------------------------------------------- installers.vs-package-cache
        new()
        {
            Id = "installers.vs-package-cache",
            Name = "Visual Studio installer package cache",
            Description =
                "The Visual Studio Installer keeps every package it downloaded under " +
                "ProgramData\\Microsoft\\VisualStudio\\Packages so Repair and Modify work " +
                "offline; on developer PCs this is 5-40 GB. Microsoft documents a switch that " +
                "disables and purges the cache per instance (vs_installer.exe --nocache). Jalvarex " +
                "Cleaner shows the size and the installed instances and hands you the official " +
                "command; it never deletes inside the folder.",
            Domain = BloatDomain.Installers,
            Mode = BloatMode.Guided,
            Tier = RiskTier.Medium,
            Remediation = BloatRemediation.Guided,
            Tool = """
                   "%ProgramFiles(x86)%\Microsoft Visual Studio\Installer\vs_installer.exe" modify --installPath "<installationPath>" --nocache --passive --norestart
                   """,
            RequiresElevation = true,
            Reversible = true,
            Undo =
                """
                vs_installer.exe repair --installPath <path> --passive --norestart --cache turns caching back on; it re-caches only what that operation downloads.
                """,
            Consent = "After this you will no longer be able to repair or modify Visual Studio " +
                      "without an internet connection.",
            RestorePoint = RestorePointMode.None,
            ProtectedLocation = false,
            TypicalMinBytes = 1_572_864_000L,
            TypicalMaxBytes = 41_943_040_000L,
            Sources =
            [
                "https://learn.microsoft.com/en-us/visualstudio/install/disable-or-move-the-package-cache",
                "https://learn.microsoft.com/en-us/visualstudio/install/configure-policies-for-enterprise-deployments",
                "https://learn.microsoft.com/en-us/visualstudio/install/use-command-line-parameters-to-install-visual-studio"
            ],
            Icon = "layers",
            Detector = new PathsDetector(new PathSpec(
                @"%PROGRAMDATA%\Microsoft\VisualStudio\Packages",
                Recursive: true,
                MinAgeDays: 0,
                // _Instances and _bootstrapper must stay protected, never reclaimable.
                ExcludePatterns: ["*\\Packages\\_Instances\\*", "*\\Packages\\_bootstrapper\\*"])),
            Guide = new GuideSpec(
                Summary: "Let the Visual Studio Installer drop its package cache with the " +
                           "documented --nocache switch, one instance at a time.",
                Steps:
                [
                    "Close Visual Studio and the Visual Studio Installer.",
                    "List the installed instances with vswhere to get each installationPath.",
                    "Run the modify --nocache command as administrator for each instance you " +
                    "pick and let the installer finish (exit 0 done, 3010 restart needed, " +
                    "1602 cancelled, 5007 blocked).",
                    "From now on Repair and Modify download packages on demand and delete them " +
                    "afterwards, so they need an internet connection; run the repair --cache " +
                    "command to turn caching back on.",
                    "Alternatively set the KeepDownloadedPayloads=0 or CachePath policy under " +
                    "HKLM\\SOFTWARE\\Policies\\Microsoft\\VisualStudio\\Setup."
                ],
                Commands:
                [
                    "\"%ProgramFiles(x86)%\\Microsoft Visual Studio" +
                    "\\Installer\\vswhere.exe\" -all -products * -format json",
                    "\"%ProgramFiles(x86)%\\Microsoft Visual Studio" +
                    "\\Installer\\vs_installer.exe\" modify --installPath " +
                    "\"<installationPath>\" --nocache --passive --norestart",
                    "\"%ProgramFiles(x86)%\\Microsoft Visual Studio" +
                    "\\Installer\\vs_installer.exe\" repair --installPath " +
                    "\"<installationPath>\" --passive --norestart --cache"
                ],
                DocsUrl: "https://learn.microsoft.com/en-us/visualstudio/install/disable-or-move-the-package-cache",
                Warning: "Never delete inside the Packages folder by hand: the installer's state.json " +
                      "under _Instances and the bootstrapper are required."),
            LockingProcesses = ["vs_installer", "devenv"],
            BaseConfidence = 60,
            Frequency = Frequency.Occasional,
            OsVersions = "Windows 10 22H2, Windows 11 24H2/25H2 (identical)",
            EdgeCases =
            [
                "Honor the HKLM\\SOFTWARE\\Policies\\Microsoft\\VisualStudio\\Setup CachePath " +
                "value (expand REG_EXPAND_SZ); KeepDownloadedPayloads=0 means the cache is " +
                "already disabled.",
                "When the Packages folder is a junction, measure the target once and do not " +
                "follow reparse points below it.",
                "Report _Instances and _bootstrapper as protected, never as reclaimable.",
                "--nocache applies per operation and per instance; each instance needs its own " +
                "run, and the switch does nothing until an operation runs.",
                "Windows Kits installed content under %PROGRAMFILES(X86)%\\Windows Kits\\10 is " +
                "not a cache; Downloads\\Windows Kits layouts belong to " +
                "installers.downloads-images."
            ],
            Quick = false,
            ItemNoun = "cached package",

            SystemDriveOnly = true
        },

        // --------------------------------------------------------- leftovers.vendor-data
        new()
        {
            Id = "leftovers.vendor-data",
            Name = "App data folders of uninstalled programs",
            Description =
                "Programs leave vendor folders under AppData\\Local, AppData\\Roaming, LocalLow " +
                "and ProgramData behind after uninstall: caches, update payloads, logs, and " +
                "sometimes settings, licences or game saves. CydeLix compares every " +
                "top-level folder with everything still installed and lists the candidates with " +
                "their evidence. Nothing is selected for you; you tick each folder that goes to " +
                "the vault. LocalLow and ProgramData folders are reported only, because Unity " +
                "saves, licences and database files of other accounts live there.",
            Domain = BloatDomain.Installers,
            Mode = BloatMode.Guided,
            Tier = RiskTier.High,
            Remediation = BloatRemediation.Guided,
            Tool = null,
            RequiresElevation = true,
            Reversible = true,
            Undo = "Restore from the quarantine vault; the folder comes back at its exact original path.",
            Consent =
                "After this you will no longer be able to recover settings, saved data or licences " +
                "the selected folders held unless you restore them from the vault.",
            RestorePoint = RestorePointMode.None,
            ProtectedLocation = false,
            TypicalMinBytes = 104_857_600L,
            TypicalMaxBytes = 10_485_760_000L,
            Sources =
            [
                "https://learn.microsoft.com/en-us/windows/win32/msi/uninstall-registry-key",
                "https://learn.microsoft.com/en-us/uwp/api/windows.management.deployment.packagemanager.findpackagesforuser",
                "https://learn.microsoft.com/en-us/windows/win32/rstmgr/restart-manager-portal"
            ],
            Icon = "folder-x",
            Detector = new ProbeDetector(ProbeKind.OrphanAppData),
            Guide = new GuideSpec(
                Summary:
                    "Review each candidate folder and move only the ones you are sure about to " +
                    "the vault.",
                Steps:
                [
                    "Read the evidence for each folder: no Add/Remove entry, no running process, " +
                    "no service, no Program Files folder, and no licence, database or save " +
                    "files inside.",
                    "Tick a folder only if you do not plan to reinstall that program with its " +
                    "settings; seasonal programs (tax, benchmarks) can sit unused for months.",
                    "Move the ticked folders to the vault from the Cleaner's Orphaned program " +
                    "folders view or by hand; LocalLow and ProgramData folders are shown " +
                    "without a checkbox.",
                    "If a program you still use recreates its folder within a day, restore it " +
                    "from the vault and exclude it."
                ],
                SettingsUri: "ms-settings:appsfeatures",
                DocsUrl: "https://learn.microsoft.com/en-us/windows/win32/msi/uninstall-registry-key",
                Warning:
                    "Age does not prove disuse: settings that are only read are never rewritten, " +
                    "and licences or saves in a folder are lost once the vault entry is purged."),
            LockingProcesses = [],
            BaseConfidence = 50,
            Frequency = Frequency.VeryCommon,
            OsVersions = "Windows 10 22H2, Windows 11 24H2/25H2",
            EdgeCases =
            [
                "Present each candidate unchecked; never move a folder that was not ticked.",
                "Skip any folder Restart Manager reports as held by a process.",
                "Skip candidates that contain *.lic, *.key, *.db, *.sqlite, *.sqlite-wal or " +
                "*.sav files, or a saves, Saved Games, licenses, profiles or Data subfolder.",
                "Require the newest file to be older than 90 days and match folder tokens " +
                "against the live set (Uninstall keys, MSI products, Appx packages, Program " +
                "Files, running processes, services, tasks, Run and App Paths keys, " +
                "HKCU\\Software and HKLM\\SOFTWARE subkeys) with the bidirectional 5-character " +
                "rule.",
                "Report LocalLow candidates without a checkbox; judge %PROGRAMDATA% candidates " +
                "only in an elevated run with every profile hive loaded and a single non-system " +
                "profile, otherwise report them only.",
                "Skip the whole scan while an installer is active (Global\\_MSIExecute held or " +
                "Installer\\InProgress present).",
                "Treat %LOCALAPPDATA%\\Packages\\<family> as an orphan only when " +
                "PackageManager returns no package with that family and the AppModel " +
                "Repository\\Families key has no entry.",
                "Skip UNC roots: roaming profiles and Folder Redirection may put %APPDATA% on " +
                "the network.",
                "Move a folder only with a same-volume rename so ACLs, streams and junctions " +
                "stay intact; refuse cross-volume moves.",
                "Teams classic under %LOCALAPPDATA%\\Microsoft\\Teams is an orphan only when " +
                "neither the Teams Machine-Wide Installer nor the HKCU Teams Uninstall key exists; " +
                "it sits under the protected Microsoft root and needs its own listing."
            ],
            Quick = false,
            ItemNoun = "vendor folder",
            SystemDriveOnly = false
        },

        // -------------------------------------------------------- installers.windows-installer-orphans
        new()
        {
            Id = "installers.windows-installer-orphans",
            Name = "Windows Installer cache",
            Description =
                "Windows Installer keeps a full copy of every installed .msi and every applied " +
                ".msp under C:\\Windows\\Installer; the hidden folder is commonly 2-30 GB. " +
                "Microsoft states these packages are needed for repair, patching and uninstall, " +
                "so CydeLix never deletes here. It shows the size per product, identifies " +
                "packages no installed product or patch references any more, and explains the " +
                "official ways to shrink the folder: uninstalling unused products and the " +
                "Program Install and Uninstall troubleshooter for broken registrations.",
            Domain = BloatDomain.Installers,
            Mode = BloatMode.Informational,
            Tier = RiskTier.High,
            Remediation = BloatRemediation.Informational,
            Tool = "msiexec /x {ProductCode} /qn",
            RequiresElevation = true,
            Reversible = false,
            Undo = "Not applicable: nothing is changed by this entry.",
            Consent =
                "After this nothing changes: this entry only reports the cache and never deletes " +
                "from Windows\\Installer.",
            RestorePoint = RestorePointMode.None,
            ProtectedLocation = true,
            TypicalMinBytes = 1_048_576_000L,
            TypicalMaxBytes = 31_457_280_000L,
            Sources =
            [
                "https://learn.microsoft.com/en-us/windows/win32/api/msi/nf-msi-msigetproductinfoexw",
                "https://learn.microsoft.com/en-us/windows/win32/api/msi/nf-msi-msienumpatchesexw",
                "https://learn.microsoft.com/en-us/windows/win32/api/msi/nf-msi-msigetpatchinfoexw",
                "https://learn.microsoft.com/en-us/windows/win32/msi/maxpatchcachesize",
                "https://support.microsoft.com/en-us/topic/fix-problems-that-block-programs-from-being-installed-or-removed-cca7d1b6-65a9-3d98-426b-e9f927e1eb4d"
            ],
            Icon = "archive",
            Detector = new ProbeDetector(ProbeKind.WindowsInstaller),
            Guide = new GuideSpec(
                Summary: "The Windows Installer cache shrinks only when products are uninstalled " +
                           "through Windows Installer itself.",
                Steps:
                [
                    "Look at the largest products by cached package size and uninstall the ones " +
                    "you no longer use from Apps & Features (or msiexec /x for a known product " +
                    "code).",
                    "If a package belongs to a product that is still listed but broken, run " +
                    "Microsoft's Program Install and Uninstall troubleshooter to repair the " +
                    "registration.",
                    "Treat the unreferenced list as best effort: it is not a deletion list for " +
                    "any tool, and superseded patches are kept because uninstall sequencing may " +
                    "need them.",
                    "Never run msizap or the retired Windows Installer CleanUp Utility; they " +
                    "corrupt registrations on modern Windows."
                ],
                Commands: ["msiexec /x {ProductCode} /qn"],
                SettingsUri: "ms-settings:appsfeatures",
                DocsUrl: "https://support.microsoft.com/en-us/topic/fix-problems-that-block-programs-from-being-installed-or-removed-cca7d1b6-65a9-3d98-426b-e9f927e1eb4d",
                Warning: "Deleting a cached .msi or .msp by hand breaks uninstall, repair and " +
                      "patching of that product (error 1612/1714, installation source not " +
                      "available)."),
            LockingProcesses = ["msiexec"],
            BaseConfidence = 50,
            Frequency = Frequency.VeryCommon,
            OsVersions = "Windows 10 22H2, Windows 11 24H2/25H2 (identical; Windows Installer 5.0)",
            EdgeCases =
            [
                "Skip the measurement while an MSI transaction is running (Global\\_MSIExecute " +
                "held or Installer\\InProgress present).",
                "Report both the logical and the allocated size (GetCompressedFileSize); NTFS " +
                "compression is common on this folder.",
                "Report $PatchCache$ separately and leave it out of this total; " +
                "installers.patchcache owns those bytes.",
                "Report only when the total exceeds 1 GB; the folder is populated on every " +
                "Windows install.",
                "Build the referenced set from MsiEnumProductsEx and MsiEnumPatchesEx (per-product " +
                "SID and context, NULL SID for machine context) plus the mandatory registry " +
                "pass over UserData Products, Patches, Classes\\Installer\\Patches, SourceList " +
                "LastUsedSource and Net, and Transforms values.",
                "Mark the whole run undetermined on any ERROR_BAD_CONFIGURATION instead of " +
                "producing an orphan list; treat ERROR_UNKNOWN_PROPERTY as no cached package, " +
                "not an error.",
                "Label bytes of products that MsiEnumProductsEx cannot see (advertised-only, " +
                "other users) as unattributed, never as orphan; SourceHash files and {GUID} " +
                "folders are never orphans.",
                "Random 6-7 hex character file names are the normal naming, not a sign of " +
                "orphaning."
            ],
            Quick = false,
            ItemNoun = "cached package",
            SystemDriveOnly = true
        },

        // ---------------------------------------------------------- installers.temp-extraction
        new()
        {
            Id = "installers.temp-extraction",
            Name = "Stale installer extraction folders",
            Description =
                "Self-extracting installers (MSI wrappers, InstallShield, Inno Setup, NSIS, 7-Zip " +
                "SFX) unpack into recognisable folders under your Temp and C:\\Windows\\Temp and " +
                "often fail to remove them. Folders with an installer signature in their name " +
                "that have not changed for 7 days are moved to the vault as a whole; an " +
                "installer you run again simply extracts afresh. Loose setup files in Temp " +
                "belong to the Leftover installers rule.",
            Domain = BloatDomain.Installers,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Low,
            MinAggressiveness = SafetyTier.Aggressive,
            Remediation = BloatRemediation.Quarantine,
            Tool = null,
            RequiresElevation = true,
            Reversible = true,
            Undo = "Restore from the quarantine vault; an installer that is run again re-extracts " +
                   "on its own.",
            Consent = "After this you will no longer be able to resume an installer that was " +
                      "interrupted more than 7 days ago without running it again. The folders " +
                      "stay in the vault until you empty it.",
            RestorePoint = RestorePointMode.Recent,
            ProtectedLocation = false,
            TypicalMinBytes = 52_428_800L,
            TypicalMaxBytes = 3_145_728_000L,
            Sources =
            [
                "https://learn.microsoft.com/en-us/windows/win32/msi/-msiexecute-mutex",
                "https://learn.microsoft.com/en-us/windows/win32/msi/installer-inprogress-information"
            ],
            Icon = "package-x",
            Detector = new PathsDetector(
                new PathSpec(
                    @"%TEMP%\{*}",
                    Recursive: true,
                    MinAgeDays: 7,
                    WholeDir: true),
                new PathSpec(
                    @"%TEMP%\is-*.tmp",
                    Recursive: true,
                    MinAgeDays: 7,
                    WholeDir: true),
                new PathSpec(
                    @"%TEMP%\ns*.tmp",
                    Recursive: true,
                    MinAgeDays: 7,
                    WholeDir: true),
                new PathSpec(
                    @"%TEMP%\~nsu*.tmp",
                    Recursive: true,
                    MinAgeDays: 7,
                    WholeDir: true),
                new PathSpec(
                    @"%TEMP%\7zS*",
                    Recursive: true,
                    MinAgeDays: 7,
                    WholeDir: true),
                new PathSpec(
                    @"%TEMP%\7zE*",
                    Recursive: true,
                    MinAgeDays: 7,
                    WholeDir: true),
                new PathSpec(
                    @"%TEMP%\RarSFX*",
                    Recursive: true,
                    MinAgeDays: 7,
                    WholeDir: true),
                new PathSpec(
                    @"%TEMP%\_ir_sf*_temp_*",
                    Recursive: true,
                    MinAgeDays: 7,
                    WholeDir: true),
                new PathSpec(
                    @"%TEMP%\_is*",
                    Recursive: true,
                    MinAgeDays: 7,
                    WholeDir: true),
                new PathSpec(
                    @"%TEMP%\MSI*.tmp",
                    Recursive: false,
                    MinAgeDays: 7),
                new PathSpec(
                    @"%WINDIR%\Temp\{*}",
                    Recursive: true,
                    MinAgeDays: 7,
                    WholeDir: true),
                new PathSpec(
                    @"%WINDIR%\Temp\7zS*",
                    Recursive: true,
                    MinAgeDays: 7,
                    WholeDir: true),
                new PathSpec(
                    @"%WINDIR%\Temp\is-*.tmp",
                    Recursive: true,
                    MinAgeDays: 7,
                    WholeDir: true),
                new PathSpec(
                    @"%WINDIR%\Temp\*.msi",
                    Recursive: false,
                    MinAgeDays: 7),
                new PathSpec(
                    @"%WINDIR%\Temp\*.msp",
                    Recursive: false,
                    MinAgeDays: 7)),
            Remediator = new QuarantineRemediator(
                PruneEmptyDirs: true,
                LockingProcesses: ["msiexec", "setup"]),
            LockingProcesses = ["msiexec", "setup"],
            BaseConfidence = 70,
            Frequency = Frequency.VeryCommon,
            OsVersions = "Windows 10 22H2, Windows 11 24H2/25H2 (identical)",
            EdgeCases =
            [
                "Skip the whole step when Global\\_MSIExecute is held, HKLM\\...\\Installer\\" +
                "InProgress exists, msiexec.exe is running with /i, /p or /x, or a Windows " +
                "Update reboot is pending (WindowsUpdate\\Auto Update\\RebootRequired).",
                "Age a folder by its newest file, not by the folder's own timestamp, and treat " +
                "it as one item.",
                "Qualify a folder by its full name only: {GUID}, is-<id>.tmp or " +
                "is-<id>-uninstall.tmp, ns<letter><hex>.tmp, ~nsu<x>.tmp, 7zS<hex> / 7zE<hex>, " +
                "RarSFX<n>, _ir_sf<n>_temp_<n>, _is<hex>, MSI<hex>.tmp.",
                "Never touch 7zO* folders: 7-Zip opens archive members there and an edited copy " +
                "may exist only in that folder.",
                "Skip a folder when Restart Manager reports a holder or the move fails with a " +
                "sharing violation; never retry or delete in place.",
                "Enumerate %WINDIR%\\Temp and other profiles' Temp (via ProfileList, not HKU " +
                "Environment) only in an elevated run.",
                "Never descend into %WINDIR%\\Temp\\*.log or CBS/DISM logs (windows.logs owns " +
                "them); loose *.msi and *Setup*.exe files in the user Temp belong to " +
                "installers.leftover.",
                "Do not count a file the windows.temp.user or windows.temp.system cleaner rule " +
                "already counted in the same scan.",
                "SquirrelTemp lives at %LOCALAPPDATA%\\SquirrelTemp, not in Temp (see " +
                "squirrel.old-versions)."
            ],
            Quick = true,
            ItemNoun = "extraction folder",
            SystemDriveOnly = false
        },

        // ------------------------------------------------------------- installers.patchcache
        new()
        {
            Id = "installers.patchcache",
            Name = "Windows Installer baseline cache",
            Description =
                "When an MSI patch is applied, Windows Installer saves the original versions of " +
                "the patched files under Windows\\Installer\\$PatchCache$ so later patches do not " +
                "ask for the installation media. The MaxPatchCacheSize policy caps it at 10 " +
                "percent of the disk by default. CydeLix shows the size per product and " +
                "hands you the official policy change that stops further growth; it never " +
                "deletes inside Windows\\Installer.",
            Domain = BloatDomain.Installers,
            Mode = BloatMode.Guided,
            Tier = RiskTier.Medium,
            Remediation = BloatRemediation.Guided,
            Tool = "reg add HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\Installer /v MaxPatchCacheSize /t REG_DWORD /d 0 /f",
            RequiresElevation = true,
            Reversible = true,
            Undo = "Delete the MaxPatchCacheSize value or set it back to 10 (reg delete " +
                   "HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\Installer /v MaxPatchCacheSize /f).",
            Consent = "After this you will no longer be able to apply some MSI patches without the " +
                      "original installation source, because Windows stops caching baseline " +
                      "files. This applies to every user on the computer.",
            RestorePoint = RestorePointMode.None,
            ProtectedLocation = true,
            TypicalMinBytes = 209_715_200L,
            TypicalMaxBytes = 10_485_760_000L,
            Sources =
            [
                "https://learn.microsoft.com/en-us/windows/win32/msi/maxpatchcachesize",
                "https://learn.microsoft.com/en-us/windows/win32/msi/system-policy"
            ],
            Icon = "file-box",
            Detector = new CommandDetector(
                PowerShell,
                PatchCacheSizeCommand,
                @"^\s*(?<bytes>\d+)\s*$",
                180,
                true),
            Guide = new GuideSpec(
                Summary: "Stop the baseline cache from growing with the documented " +
                           "MaxPatchCacheSize policy; existing files stay where they are.",
                Steps:
                [
                    "Check the per-product breakdown; entries whose product is no longer " +
                    "installed are shown for information only.",
                    "Run the reg add command as administrator to set MaxPatchCacheSize to 0 " +
                    "(0 = do not cache new baseline files; the policy is read at the start of " +
                    "each patch transaction, no restart needed).",
                    "Expect future patch installs of MSI products such as SQL Server or Office " +
                    "MSI to ask for the original media when a baseline was not cached.",
                    "To undo, delete the value or set it back to 10."
                ],
                Commands:
                [
                    "reg add HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\Installer /v MaxPatchCacheSize /t REG_DWORD /d 0 /f",
                    "reg delete HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\Installer /v MaxPatchCacheSize /f"
                ],
                DocsUrl: "https://learn.microsoft.com/en-us/windows/win32/msi/maxpatchcachesize",
                Warning: "Microsoft documents no supported purge of $PatchCache$; the policy only " +
                      "stops future growth and this entry never deletes inside " +
                      "Windows\\Installer."),
            LockingProcesses = ["msiexec"],
            BaseConfidence = 60,
            Frequency = Frequency.Common,
            OsVersions = "Windows 10 22H2, Windows 11 24H2/25H2 (identical; policy documented since Windows Installer 3.0)",
            EdgeCases =
            [
                "Read HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\Installer MaxPatchCacheSize " +
                "(REG_DWORD percent; absent = 10) and show it next to the size.",
                "Map each Managed\\<squished ProductCode> folder to a product by reversing the " +
                "first three GUID groups and swapping adjacent character pairs in the fourth and " +
                "fifth, then MsiGetProductInfoEx with the per-product SID and context; flag " +
                "products no longer installed without offering deletion.",
                "Report logical and allocated size; Windows\\Installer is a common NTFS " +
                "compression target.",
                "$PatchCache$ may be redirected or empty when MaxPatchCacheSize is already 0.",
                "Never delete, move or quarantine anything under Windows\\Installer."
            ],
            Quick = false,
            ItemNoun = "baseline file",
            SystemDriveOnly = true
        },

        // ------------------------------------------------ installers.office-c2r-updates
        new()
        {
            Id = "installers.office-c2r-updates",
            Name = "Office staged update payloads",
            Description =
                "Office Click-to-Run downloads update payloads into Microsoft " +
                "Office\\Updates\\Download\\PackageFiles and applies them at the next Office " +
                "restart. Interrupted or superseded updates leave 1-3 GB of staged files. " +
                "Payloads older than 14 days are moved to the vault with the Click-to-Run " +
                "service stopped and no Office app running; Office downloads again whatever it " +
                "still needs. The engine and the package store under ProgramData\\Microsoft\\" +
                "ClickToRun are never touched.",
            Domain = BloatDomain.Installers,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Medium,
            MinAggressiveness = SafetyTier.Balanced,
            Remediation = BloatRemediation.Service,
            Tool = "sc stop ClickToRunSvc -> vault -> sc start ClickToRunSvc",
            RequiresElevation = true,
            Reversible = true,
            Undo = "Restore the folder tree from the quarantine vault (the service is restarted " +
                   "either way); Office also re-downloads the update at its next check.",
            Consent = "After this you will no longer be able to apply the Office update that was " +
                      "already downloaded; Office downloads it again at the next update check. " +
                      "Office must be closed while this runs.",
            RestorePoint = RestorePointMode.Recent,
            ProtectedLocation = false,
            TypicalMinBytes = 209_715_200L,
            TypicalMaxBytes = 4_194_304_000L,
            Sources =
            [
                "https://learn.microsoft.com/en-us/microsoft-365-apps/updates/overview-update-process-microsoft-365-apps"
            ],
            Icon = "refresh-cw",
            Detector = new PathsDetector(
                new PathSpec(
                    @"%PROGRAMFILES%\Microsoft Office\Updates\Download\PackageFiles",
                    Recursive: true,
                    MinAgeDays: 14,
                    WholeDir: true),
                new PathSpec(
                    @"%PROGRAMFILES(X86)%\Microsoft Office\Updates\Download\PackageFiles",
                    Recursive: true,
                    MinAgeDays: 14,
                    WholeDir: true)),
            Remediator = new QuarantineRemediator(
                PruneEmptyDirs: true,
                StopService: "ClickToRunSvc",
                LockingProcesses: OfficeProcesses),
            LockingProcesses = OfficeProcesses,
            BaseConfidence = 60,
            Frequency = Frequency.Common,
            OsVersions = "Windows 10 22H2, Windows 11 24H2/25H2 (Microsoft 365 Apps, Office 2021-2024 Click-to-Run)",
            EdgeCases =
            [
                "Confirm a Click-to-Run install via HKLM\\SOFTWARE\\Microsoft\\Office\\ClickToRun" +
                "\\Configuration and derive the folder from its InstallationPath value when it " +
                "differs from the default Program Files location.",
                "Skip when an update is pending: HKLM\\...\\ClickToRun\\Updates " +
                "UpdatesReadyToApply is not 0, DownloadTime is newer than UpdatesAppliedTime, or " +
                "ApplyInitiated is 1 with UpdatePackageApplied 0.",
                "Abort when Restart Manager reports any process under " +
                "<InstallationPath>\\root.",
                "Count hard-linked .dat files once; bytes shared with the ProgramData package " +
                "store are not freed.",
                "Leave Updates\\Apply\\FilesInUse\\{GUID} alone (in-use file relocations, not " +
                "payloads).",
                "Never measure or touch %PROGRAMDATA%\\Microsoft\\ClickToRun or %PROGRAMFILES%" +
                "\\Common Files\\Microsoft Shared\\ClickToRun.",
                "Wait for sc query to report STOPPED (60-second timeout) before moving files and " +
                "start the service again afterwards; exit 1062 (not running) and 1056 (already " +
                "running) are not failures.",
                "Offer OfficeC2RClient.exe /update user displaylevel=false afterwards so a " +
                "needed update is staged again.",
                "Shared Computer Activation and VDI images may have updates disabled and payloads " +
                "pre-staged on purpose."
            ],
            Quick = true,
            ItemNoun = "update payload",
            SystemDriveOnly = false
        },

        // ---------------------------------------------------- installers.package-manager-caches
        new()
        {
            Id = "installers.package-manager-caches",
            Name = "winget, Chocolatey and Scoop caches",
            Description =
                "Command-line package managers keep downloaded installers and archives: winget " +
                "leaves Temp\\WinGet\\<package> folders after failed installs, Chocolatey caches " +
                "downloads in Temp\\chocolatey and keeps rollback copies in lib-bad and lib-bkp, " +
                "and Scoop keeps every downloaded archive in scoop\\cache. These regenerate on " +
                "the next install or upgrade; the moved copies stay in the vault. The package " +
                "folders themselves (chocolatey\\lib, scoop apps and persist) are never touched.",
            Domain = BloatDomain.Installers,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Medium,
            MinAggressiveness = SafetyTier.Balanced,
            Remediation = BloatRemediation.Quarantine,
            Tool = "choco cache remove --expired / scoop cache rm *",
            RequiresElevation = true,
            Reversible = true,
            Undo = "Restore from the quarantine vault; caches also regenerate on the next install " +
                   "or upgrade.",
            Consent = "After this you will no longer be able to reinstall these packages offline " +
                      "or roll back a failed Chocolatey upgrade from the local copies. The files " +
                      "stay in the vault until you empty it.",
            RestorePoint = RestorePointMode.Recent,
            ProtectedLocation = false,
            TypicalMinBytes = 104_857_600L,
            TypicalMaxBytes = 10_485_760_000L,
            Sources =
            [
                "https://docs.chocolatey.org/en-us/choco/commands/cache/",
                "https://learn.microsoft.com/en-us/windows/package-manager/winget/",
                "https://github.com/ScoopInstaller/Scoop/wiki/Cleanup"
            ],
            Icon = "box",
            Detector = new PathsDetector(
                new PathSpec(
                    @"%TEMP%\WinGet\*",
                    Recursive: true,
                    MinAgeDays: 7,
                    WholeDir: true),
                new PathSpec(
                    @"%WINDIR%\Temp\WinGet\*",
                    Recursive: true,
                    MinAgeDays: 7,
                    WholeDir: true),
                new PathSpec(
                    @"%TEMP%\chocolatey",
                    Recursive: true,
                    MinAgeDays: 1),
                new PathSpec(
                    @"%WINDIR%\Temp\chocolatey",
                    Recursive: true,
                    MinAgeDays: 1),
                new PathSpec(
                    @"%PROGRAMDATA%\chocolatey\lib-bad\*",
                    Recursive: true,
                    MinAgeDays: 30,
                    WholeDir: true),
                new PathSpec(
                    @"%PROGRAMDATA%\chocolatey\lib-bkp\*",
                    Recursive: true,
                    MinAgeDays: 30,
                    WholeDir: true),
                new PathSpec(
                    @"%USERPROFILE%\scoop\cache",
                    Recursive: true,
                    MinAgeDays: 1)),
            Remediator = new QuarantineRemediator(
                PruneEmptyDirs: true,
                LockingProcesses: ["winget", "appinstallercli", "choco", "chocolatey"]),
            LockingProcesses = ["winget", "appinstallercli", "choco", "chocolatey"],
            BaseConfidence = 60,
            Frequency = Frequency.Occasional,
            OsVersions = "Windows 10 22H2, Windows 11 24H2/25H2 (winget preinstalled via App Installer)",
            EdgeCases =
            [
                "Honor the Chocolatey cacheLocation value in " +
                "%PROGRAMDATA%\\chocolatey\\config\\chocolatey.config and the SCOOP / " +
                "SCOOP_GLOBAL variables when they redirect a cache.",
                "Age a winget or rollback folder by its newest file and treat it as one item; " +
                "winget folders also hold the running installer during an install.",
                "Skip while winget.exe, AppInstallerCLI.exe, choco.exe or a PowerShell session " +
                "running scoop holds the files (Restart Manager).",
                "Never touch %PROGRAMDATA%\\chocolatey\\lib (used by uninstall scripts), " +
                "scoop\\persist, scoop\\apps\\<app>\\current or scoop\\apps\\scoop.",
                "Old Scoop version folders are not handled here: they need the " +
                "apps\\<app>\\current junction resolved and a data-evidence check, and " +
                "NO_JUNCTIONS layouts must be skipped.",
                "The official equivalents are choco cache remove --expired (Chocolatey CLI " +
                "2.1.0 or later) and scoop cache rm *; the vault move is used instead because it " +
                "is reversible.",
                "winget has no purge command; winget download writes Downloads\\<PackageId>_" +
                "<version> folders that installers.downloads-images does not list."
            ],
            Quick = true,
            ItemNoun = "cached package",
            SystemDriveOnly = false
        },

        // ----------------------------------------------------- installers.updater-downloads
        new()
        {
            Id = "installers.updater-downloads",
            Name = "Browser updater download leftovers",
            Description =
                "Google Update and Microsoft Edge Update download installers into Download\\" +
                "{GUID} and Install\\{GUID} folders and remove them after a successful install. " +
                "Failed or interrupted updates leave full browser installers of 100-250 MB " +
                "behind. Only folders untouched for 24 hours with no updater running are moved " +
                "to the vault; the updaters download again whatever they still need.",
            Domain = BloatDomain.Installers,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Safe,
            MinAggressiveness = SafetyTier.Aggressive,
            Remediation = BloatRemediation.Quarantine,
            Tool = null,
            RequiresElevation = true,
            Reversible = true,
            Undo = "Restore from the quarantine vault; the updater also downloads a pending " +
                   "update again on its own.",
            Consent = "After this you will no longer be able to apply a browser update that was " +
                      "already downloaded; it is downloaded again automatically.",
            RestorePoint = RestorePointMode.Recent,
            ProtectedLocation = false,
            TypicalMinBytes = 20_971_520L,
            TypicalMaxBytes = 1_048_576_000L,
            Sources =
            [
                "https://learn.microsoft.com/en-us/deployedge/microsoft-edge-update-policies",
                "https://chromium.googlesource.com/chromium/src/+/main/docs/updater/design_doc.md"
            ],
            Icon = "download",
            Detector = new PathsDetector(
                new PathSpec(
                    @"%PROGRAMFILES(X86)%\Microsoft\EdgeUpdate\Download\{*}",
                    Recursive: true,
                    MinAgeDays: 1,
                    WholeDir: true),
                new PathSpec(
                    @"%PROGRAMFILES(X86)%\Microsoft\EdgeUpdate\Install\{*}",
                    Recursive: true,
                    MinAgeDays: 1,
                    WholeDir: true),
                new PathSpec(
                    @"%LOCALAPPDATA%\Microsoft\EdgeUpdate\Download\{*}",
                    Recursive: true,
                    MinAgeDays: 1,
                    WholeDir: true),
                new PathSpec(
                    @"%PROGRAMFILES(X86)%\Microsoft\Temp\EU*.tmp",
                    Recursive: true,
                    MinAgeDays: 1,
                    WholeDir: true),
                new PathSpec(
                    @"%PROGRAMFILES(X86)%\Google\Update\Download\{*}",
                    Recursive: true,
                    MinAgeDays: 1,
                    WholeDir: true),
                new PathSpec(
                    @"%PROGRAMFILES(X86)%\Google\Update\Install\{*}",
                    Recursive: true,
                    MinAgeDays: 1,
                    WholeDir: true),
                new PathSpec(
                    @"%LOCALAPPDATA%\Google\Update\Download\{*}",
                    Recursive: true,
                    MinAgeDays: 1,
                    WholeDir: true),
                new PathSpec(
                    @"%LOCALAPPDATA%\Google\Update\Install\{*}",
                    Recursive: true,
                    MinAgeDays: 1,
                    WholeDir: true),
                new PathSpec(
                    @"%PROGRAMFILES(X86)%\Google\Temp\GUM*.tmp",
                    Recursive: true,
                    MinAgeDays: 1,
                    WholeDir: true),
                new PathSpec(
                    @"%PROGRAMFILES(X86)%\Google\Temp\scoped_dir*",
                    Recursive: true,
                    MinAgeDays: 1,
                    WholeDir: true),
                new PathSpec(
                    @"%LOCALAPPDATA%\Google\Temp\GUM*.tmp",
                    Recursive: true,
                    MinAgeDays: 1,
                    WholeDir: true),
                new PathSpec(
                    @"%LOCALAPPDATA%\Google\Temp\scoped_dir*",
                    Recursive: true,
                    MinAgeDays: 1,
                    WholeDir: true)),
            Remediator = new QuarantineRemediator(
                PruneEmptyDirs: true,
                StopService: null,
                LockingProcesses:
                [
                    "microsoftedgeupdate",
                    "microsoftedgeupdatecore",
                    "microsoftedgeupdatecomregistershell64",
                    "googleupdate",
                    "googleupdatecore",
                    "updater",
                    "setup",
                    "chrome_installer"
                ],
                true),
            LockingProcesses =
            [
                "microsoftedgeupdate",
                "microsoftedgeupdatecore",
                "microsoftedgeupdatecomregistershell64",
                "googleupdate",
                "googleupdatecore",
                "updater",
                "setup",
                "chrome_installer"
            ],
            BaseConfidence = 85,
            Frequency = Frequency.Common,
            OsVersions = "Windows 10 22H2, Windows 11 24H2/25H2 (Edge Update on all; Google paths only with Chrome or other Google apps)",
            EdgeCases =
            [
                "Age a folder by its newest file and treat it as one item.",
                "Skip while the scheduled tasks MicrosoftEdgeUpdateTaskMachineCore/UA or " +
                "GoogleUpdateTaskMachineCore/UA are in the Running state or their last run is " +
                "newer than the folder.",
                "Skip a Google\\Temp folder that holds a Google-signed setup.exe or " +
                "chrome_installer.exe younger than 24 hours.",
                "Never touch the updater executables, Log folders or version-named updater " +
                "folders (EdgeUpdate\\1.3.*, GoogleUpdater\\<ver>).",
                "Never touch old browser version folders under Chrome\\Application or " +
                "Edge\\Application; when new_chrome.exe or new_msedge.exe exists the old folder " +
                "is the one running.",
                "Process per-machine folders under Program Files (x86) only in an elevated run; " +
                "the services edgeupdate/edgeupdatem and gupdate/gupdatem keep running.",
                "Offer MicrosoftEdgeUpdate.exe /c or GoogleUpdate.exe /c afterwards so a needed " +
                "update is downloaded again.",
                "Edge Update logs under %PROGRAMDATA%\\Microsoft\\EdgeUpdate\\Log belong to " +
                "apps.logs."
            ],
            Quick = true,
            ItemNoun = "download folder",
            SystemDriveOnly = false
        },

        // ----------------------------------------------------- installers.clickonce-cache
        new()
        {
            Id = "installers.clickonce-cache",
            Name = "ClickOnce application cache",
            Description =
                "ClickOnce keeps every deployed application version in hidden folders under " +
                "AppData\\Local\\Apps\\2.0, with the current and previous version of each app " +
                "plus their Data folders. Microsoft's own cache command (rundll32 " +
                "dfshim.dll,CleanOnlineAppCache, the same thing mage -cc runs) clears online-only " +
                "applications; they download again the next time you open them. Installed " +
                "ClickOnce apps are removed only through Apps & Features, and folders no " +
                "manifest references are reported, never moved, because the store index would " +
                "break.",
            Domain = BloatDomain.Installers,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Medium,
            MinAggressiveness = SafetyTier.Balanced,
            Remediation = BloatRemediation.Command,
            Tool = "rundll32.exe dfshim.dll,CleanOnlineAppCache",
            RequiresElevation = false,
            Reversible = false,
            Undo = "Not reversible: online applications download again on their next launch; a " +
                   "copy of their Data folders is placed in the vault beforehand for manual " +
                   "restore.",
            Consent = "After this the locally stored data of online ClickOnce applications is " +
                      "deleted, not vaulted, and those applications download again the next time " +
                      "you open them. A copy of their Data folders is kept in the vault so you " +
                      "can put it back by hand.",
            RestorePoint = RestorePointMode.Fresh,
            ProtectedLocation = false,
            TypicalMinBytes = 52_428_800L,
            TypicalMaxBytes = 3_145_728_000L,
            Sources =
            [
                "https://learn.microsoft.com/en-us/visualstudio/deployment/clickonce-cache-overview",
                "https://learn.microsoft.com/en-us/dotnet/framework/tools/mage-exe-manifest-generation-and-editing-tool"
            ],
            Icon = "app-window",
            Detector = new ProbeDetector(ProbeKind.ClickOnce),
            Remediator = new ProbeRemediator(ProbeKind.ClickOnce),
            LockingProcesses = ["dfsvc"],
            BaseConfidence = 55,
            Frequency = Frequency.Occasional,
            OsVersions = "Windows 10 22H2, Windows 11 24H2/25H2 (.NET Framework 4.8 and .NET 6+ ClickOnce share the cache)",
            EdgeCases =
            [
                "Abort when dfsvc.exe is running or any process has its main module under " +
                "Apps\\2.0.",
                "Copy (never move) the Data folders of online-only applications to the vault " +
                "before running the command.",
                "Require explicit per-run consent when any online-only application has a " +
                "non-empty Data folder.",
                "Prefer mage.exe -cc (Windows SDK, exit 0) when present; rundll32 always exits 0, " +
                "so verify by re-measuring Apps\\2.0 and by the absence of online-app entries.",
                "Split the total into installed, online-only, orphaned and Data; report orphans " +
                "(no *.cdf-ms, no *.manifest, no SideBySide\\2.0 index entry) and Data only, and " +
                "never move anything under Apps\\2.0 by hand.",
                "Treat an app referenced from manifests without an Uninstall entry as online-only, " +
                "never as an orphan; VSTO add-ins have Uninstall entries and are not orphans.",
                "Point installed apps to Apps & Features (dfshim.dll,ShArpMaintain <identity>)."
            ],
            Quick = true,
            ItemNoun = "cached application",
            SystemDriveOnly = false
        }
    ];
}
