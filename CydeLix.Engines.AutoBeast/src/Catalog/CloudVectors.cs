/*
 * Holds a fixed catalog of thirteen cloud-sync, backup, mail-store and media-storage findings,
 * each written as one declarative record. The records carry no logic of their own. Each one names
 * a detector (a probe kind or a set of path patterns), a risk tier, consent and undo wording, a
 * step-by-step guide and edge-case notes for the code that consumes them. The catalog is built
 * once in a static initializer and handed out only through a read-only list. The whole data path
 * is data flowing outward: the detectors find bytes, and the guide and remediation fields say how
 * the user or the quarantine step acts on them.
 */
using CydeLix.Core.Settings;

namespace CydeLix.Engines.AutoBeast.Catalog;

/// <summary>
/// Static and internal, so the catalog is built at most once per process and cannot be instantiated
/// or reached from outside this assembly. All thirteen entries use the Cloud domain. Twelve are
/// Guided with Guided remediation. Only the Dropbox cache entry is Auto. That entry sets
/// MinAggressiveness to Aggressive, uses Quarantine remediation and carries a QuarantineRemediator,
/// so it is the only entry here with an automatic action. The other twelve stop at reporting and a
/// written guide.
/// </summary>
internal static class CloudVectors
{
    /// <summary>
    /// The get-only auto-property is initialised once with a List typed as IReadOnlyList. The list
    /// keeps its declared order, and callers cannot reassign it through this member. Byte ranges
    /// mix 1024 and 1000 factors and use long literals where the product would exceed int. For
    /// example, 500L * 1000L * 1024 * 1024 gives 524,288,000,000, far past int's limit of about 2.1
    /// billion. 100 * 1024 * 1024 gives 104,857,600, which fits, so it needs no L. Detectors are
    /// either a ProbeDetector with an optional Argument or a PathsDetector of PathSpec patterns.
    /// Those patterns contain placeholders such as %LOCALAPPDATA% and wildcards.
    /// </summary>
    public static IReadOnlyList<VectorDefinition> All { get; } = new List<VectorDefinition>
    {
        new()
        {
            // Ids are dotted lowercase keys, and the free-text fields of sibling entries name
            // other rules by these keys. Examples are installers.leftover, apps.spotify.cache and
            // mail.outlook.ost-oversized. Renaming an Id therefore leaves those text references
            // pointing at nothing unless they are edited too. This first entry is Guided at medium
            // tier and needs no elevation. It is marked reversible, and its consent and undo text
            // rely on a reachable cloud copy. Its detection comes from a dedicated probe kind
            // rather than path patterns, because counting depends on file attributes, which a path
            // glob cannot test.
            Id = "onedrive.files-on-demand.hydrated",
            Name = "OneDrive files kept locally that could be online-only",
            Description =
                "Files On-Demand files that were downloaded but are not marked Always keep on this device. Each one holds a full local " +
                "copy that OneDrive can drop back to a 0-byte placeholder because the cloud holds the authoritative copy. On Windows 11 " +
                "PCs with Known Folder Move this is usually the largest reclaimable pool, often 1 to 50 GB. CydeLix lists the top " +
                "folders by hydrated bytes and last-write age and walks you through Free up space; it never dehydrates on its own and never " +
                "touches files you pinned. Synced Teams meeting recordings (Recordings\\*.mp4 under a work account) are part of the same pool.",
            Domain = BloatDomain.Cloud,
            Mode = BloatMode.Guided,
            Tier = RiskTier.Medium,
            Remediation = BloatRemediation.Guided,
            Tool = "attrib.exe +U \"<file>\" per candidate file (Explorer right-click > Free up space); " +
                   "ms-settings:storagepolicies for Storage Sense 'Locally available cloud content'",
            RequiresElevation = false,
            Reversible = true,
            Undo = "Open the file to download it again, or run attrib +P \"<file>\" then attrib -P \"<file>\" " +
                   "(the documented sequence) to make it locally available again. Needs a network connection and an existing cloud copy.",
            Consent = "After this you can no longer open these files without an internet connection. OneDrive downloads them again when you open them.",
            RestorePoint = RestorePointMode.None,
            ProtectedLocation = false,
            TypicalMinBytes = 500L * 1024 * 1024,
            TypicalMaxBytes = 500L * 1000L * 1024 * 1024,
            Sources = new[]
            {
                "https://learn.microsoft.com/en-us/sharepoint/files-on-demand-windows",
                "https://learn.microsoft.com/en-us/windows/win32/fileio/file-attribute-constants",
                "https://support.microsoft.com/office/save-disk-space-with-onedrive-files-on-demand-for-windows-0e6860d3-d9f3-4971-b321-7092438fb38e",
                "https://learn.microsoft.com/en-us/windows/apps/develop/launch/launch-settings",
                "https://learn.microsoft.com/en-us/microsoftteams/tmr-meeting-recording-change"
            },
            Icon = "cloud-download",
            Detector = new ProbeDetector(ProbeKind.OneDriveOnDemand),
            Guide = new GuideSpec(
                Summary: "Make downloaded OneDrive files online-only so they take no local space; OneDrive fetches them again the moment you open them. Files marked Always keep on this device are left alone.",
                Steps: new[]
                {
                    "Check the OneDrive tray icon: it must say Up to date, not paused, with no sync errors and no 'storage full' warning. If any of these is wrong, fix it first; freeing a file whose cloud copy is stale discards your only good copy.",
                    "Start with the folders CydeLix ranked highest. Desktop, Documents and Pictures under Known Folder Move are listed separately because you may expect them to work offline.",
                    "In File Explorer, right-click the folder or the files and choose Free up space. The files stay visible with a cloud icon and download again when opened.",
                    "Alternatively run attrib +U on each listed file from a normal (not elevated) prompt. Never use -P and never use /S /D on a folder: that would unpin files you chose to keep.",
                    "For the future, turn on Storage Sense > 'Locally available cloud content' so files you have not opened for a while go online-only by themselves.",
                    "Leave Personal Vault, folders with sync errors and files that are currently open alone."
                },
                Commands: new[] { "attrib +U \"<file>\"", "attrib +P \"<file>\" && attrib -P \"<file>\"" },
                SettingsUri: "ms-settings:storagepolicies",
                DocsUrl: "https://learn.microsoft.com/en-us/sharepoint/files-on-demand-windows",
                Warning: "Free up space only while OneDrive reports Up to date. A file with a stale or missing cloud copy (sync error, paused sync, quota exceeded) would lose its only good copy."),
            LockingProcesses = Array.Empty<string>(),
            BaseConfidence = 60,
            Frequency = Frequency.VeryCommon,
            OsVersions = "Windows 10 1709+ and Windows 11; the current client ships OneDrive.App.exe next to OneDrive.exe under %LOCALAPPDATA%\\Microsoft\\OneDrive, per-machine installs under %PROGRAMFILES%\\Microsoft OneDrive keep the same attributes and per-user roots",
            EdgeCases = new[]
            {
                "Take sync roots only from HKCU\\Software\\Microsoft\\OneDrive\\Accounts\\Personal|Business*\\UserFolder and HKLM\\...\\Explorer\\SyncRootManager\\<id>\\UserSyncRoots\\<SID>; treat %USERPROFILE%\\OneDrive* folders as a hint of Known Folder Move leftovers with no signed-in account and report them as 'not syncing', never as reclaimable.",
                "Report only (no guide action) when HKLM\\SOFTWARE\\Policies\\Microsoft\\OneDrive\\FilesOnDemandEnabled is 0, when neither OneDrive.exe nor OneDrive.App.exe is running, or when the Accounts key is empty.",
                "Route to report-only while the tray status is not Up to date, sync is paused, a sync error exists, or the account is over quota; the Up to date check is a hard gate because undo needs the cloud copy.",
                "Count a file only when FILE_ATTRIBUTE_REPARSE_POINT is set, (reparse tag & ~0xF000) == 0x9000001A (the cloud-files family; a 0xFFFF0000 mask also matches ProjFS and WCI), and none of RECALL_ON_DATA_ACCESS, RECALL_ON_OPEN, OFFLINE or PINNED is set; files without a reparse point are plain files (not yet uploaded or root not synced) and are excluded.",
                "Read sizes as allocation size from directory enumeration (FileIdExtdDirectoryInfo) so no per-file open hydrates a RECALL_ON_OPEN placeholder; placeholders report 0, so the sum is exact.",
                "Never descend into mount points or symlinks (an unlocked Personal Vault is a mounted volume) or into .849C9593-D756-4E56-8D6E-42412F2A707B.",
                "Skip children of a folder marked Always keep on this device (they carry PINNED).",
                "Bucket by LastWriteTime over 30, 90 and 365 days and by account; list Known Folder Move roots (Desktop, Documents, Pictures) as a separate group with a second consent.",
                "SharePoint and Teams library syncs live under %USERPROFILE%\\<TenantName>\\ and in Accounts\\Business*\\ScopeIdToMountPointPathCache; the mount cache is authoritative, not a tenant-name glob.",
                "Teams recordings: search each business root and mounted library to depth 3 for a directory named Recordings and count hydrated *.mp4 only; skip a recording whose LastWriteTime is older than the tenant expiration window (default 120 days) unless the cloud item is confirmed to still exist; companion .json and .vtt transcripts are ignored.",
                "Dropbox, Box and iCloud use the same Cloud Files attributes, but attrib +U is documented only for OneDrive; route other providers to their own online-only menus.",
                "Treat FILE_ATTRIBUTE_OFFLINE (the pre-1809 marker) as a placeholder.",
                "Verify by re-reading attributes, never by attrib's exit code (it returns 0 even when a file could not be changed)."
            },
            Quick = false,
            ItemNoun = "hydrated file",
        },

        new()
        {
            Id = "userdata.downloads.age-buckets",
            Name = "Downloads folder aged content review",
            Description =
                "The Downloads folder collects installers, archives, media and documents that are rarely opened again. CydeLix sizes " +
                "the folder in age buckets (30, 90 and 365 days) and presents a guided review; you pick what goes to the vault and nothing " +
                "is removed automatically. Installers older than 30 days are already covered by the Cleaner's leftover installers rule and " +
                "are left out of these totals.",
            Domain = BloatDomain.Cloud,
            Mode = BloatMode.Guided,
            Tier = RiskTier.Medium,
            Remediation = BloatRemediation.Guided,
            Tool = "Vault move of the files you select (same-volume move, 90-day retention); " +
                   "ms-settings:storagepolicies for the opt-in Storage Sense rule 'Delete files in my Downloads folder if they haven't been opened for more than N days'",
            RequiresElevation = false,
            Reversible = true,
            Undo = "Restore from the vault within 90 days; the move stays on the same volume, so restoring is a rename.",
            Consent = "After this the selected downloads are moved to the vault. You can restore them for 90 days; after that they are removed.",
            RestorePoint = RestorePointMode.None,
            ProtectedLocation = false,
            TypicalMinBytes = 500L * 1024 * 1024,
            TypicalMaxBytes = 200L * 1000L * 1024 * 1024,
            Sources = new[]
            {
                "https://learn.microsoft.com/en-us/windows/win32/shell/knownfolderid",
                "https://learn.microsoft.com/en-us/windows/apps/develop/launch/launch-settings",
                "https://support.microsoft.com/windows/manage-drive-space-with-storage-sense-654f6ada-7bfc-45e5-966b-e24aded96ad5"
            },
            Icon = "download",
            Detector = new ProbeDetector(ProbeKind.DownloadsAging),
            Guide = new GuideSpec(
                Summary: "Review what has been sitting in Downloads for months, move what you no longer need to the vault, and optionally let Storage Sense keep the folder tidy from now on.",
                Steps: new[]
                {
                    "Go through the buckets (30, 90 and 365 days) starting with the largest files; each entry shows its type and last-write date.",
                    "Select the files you want gone. They move to the vault on the same drive and can be restored for 90 days; the final removal is a separate, announced step, never silent.",
                    "Open the folder in File Explorer for anything you want to look at first.",
                    "For the future, turn on the Storage Sense rule for Downloads (it is off by default) and pick how long an unopened download may stay."
                },
                SettingsUri: "ms-settings:storagepolicies",
                DocsUrl: "https://support.microsoft.com/windows/manage-drive-space-with-storage-sense-654f6ada-7bfc-45e5-966b-e24aded96ad5",
                Warning: "Downloads often hold the only copy of a purchased file, a tax document or a licence key. Check before you select."),
            LockingProcesses = Array.Empty<string>(),
            BaseConfidence = 60,
            Frequency = Frequency.VeryCommon,
            OsVersions = "Windows 10 22H2 and Windows 11 24H2/25H2 identical; the Storage Sense Downloads option exists on both",
            EdgeCases = new[]
            {
                "Resolve the folder with SHGetKnownFolderPath(FOLDERID_Downloads) without KF_FLAG_DONT_VERIFY so a relocated-but-missing drive returns an error, not a phantom path; when the User Shell Folders mirror is read, expand the REG_EXPAND_SZ value.",
                "Bucket each file by the later of LastWriteTime and CreationTime into 0-30, 30-90, 90-365 and over 365 days; never use LastAccessTime.",
                "Exclude installer extensions (.msi .exe .msix .appx .msu) from every bucket except 0-30 days so the totals reconcile with installers.leftover, which owns the older ones.",
                "Exclude partial downloads (.crdownload .part .partial .opdownload .!ut .!qB .tmp .download), desktop.ini and any reparse point that is not a cloud placeholder.",
                "When Downloads sits under a sync root (check SyncRootManager, not only OneDrive), apply the cloud reparse-tag test and drop files carrying RECALL_ON_DATA_ACCESS or RECALL_ON_OPEN from the candidate list so a placeholder is never moved out of its sync root; measure allocation size there.",
                "Skip a file on a sharing violation (an application holds it open).",
                "Group by extension class (archive, media, document, other) and show the largest 25 files per bucket."
            },
            Quick = false,
            ItemNoun = "download",
        },

        new()
        {
            Id = "backup.windowsimagebackup",
            Name = "Backup and Restore (Windows 7) system images and file backups",
            Description =
                "The legacy Backup and Restore tool stores full system images as VHDX under WindowsImageBackup and zipped file backups under " +
                "<ComputerName>\\Backup Set <date>. They are typically 20 to 500 GB and are often left on a second internal drive after the " +
                "schedule was abandoned. CydeLix inventories them per drive and backup date and walks you through the official Manage " +
                "space dialog. Needs administrator rights to read the backup folders.",
            Domain = BloatDomain.Cloud,
            Mode = BloatMode.Guided,
            Tier = RiskTier.High,
            Remediation = BloatRemediation.Guided,
            Tool = "sdclt.exe (control.exe /name Microsoft.BackupAndRestore) > Manage space > 'View backups...' and 'Change settings'; wbadmin get versions (inventory)",
            RequiresElevation = true,
            Reversible = false,
            Undo = "Not reversible: backups deleted through the dialog are gone. A new image needs a new backup run.",
            Consent = "After this you can no longer restore your PC or files from the selected backup sets or system images.",
            RestorePoint = RestorePointMode.None,
            ProtectedLocation = false,
            TypicalMinBytes = 20L * 1000 * 1024 * 1024,
            TypicalMaxBytes = 1000L * 1000 * 1024 * 1024,
            Sources = new[]
            {
                "https://learn.microsoft.com/en-us/windows-server/administration/windows-commands/wbadmin",
                "https://learn.microsoft.com/en-us/windows-server/administration/windows-commands/wbadmin-get-versions"
            },
            Icon = "hard-drive",
            Detector = new ProbeDetector(ProbeKind.Backups, Argument: "imagebackup"),
            Guide = new GuideSpec(
                Summary: "Remove old system images and file-backup periods with the Backup and Restore tool's own Manage space dialog, keeping the newest one you still trust.",
                Steps: new[]
                {
                    "Check the list: each backup set and image shows its date, drive, size, whether wbadmin still catalogues it, and whether the scheduled task is still enabled.",
                    "Open Backup and Restore (Windows 7) and click Manage space.",
                    "Choose 'View backups...' to delete old file-backup periods, or 'Change settings' > 'Keep only the latest system image'.",
                    "If the schedule is disabled and the newest backup is older than your newest data, the folder is only useful as an archive; removing it by hand means taking ownership of it and is your decision.",
                    "Going forward, use Windows Backup or File History instead of the legacy tool."
                },
                Commands: new[] { "sdclt.exe", "control.exe /name Microsoft.BackupAndRestore", "wbadmin get versions" },
                SettingsUri: "ms-settings:backup",
                DocsUrl: "https://learn.microsoft.com/en-us/windows-server/administration/windows-commands/wbadmin",
                Warning: "The last full system image is what a bare-metal recovery needs. Keep at least one image you trust until you have a newer backup."),
            LockingProcesses = new[] { "wbengine" },
            BaseConfidence = 50,
            Frequency = Frequency.Occasional,
            OsVersions = "Windows 10 22H2 and Windows 11 24H2/25H2 (deprecated but shipped); ACL layout identical",
            EdgeCases = new[]
            {
                "Enumerate volumes with FindFirstVolumeW / GetVolumePathNamesForVolumeNameW, never drive-letter globs; skip DRIVE_REMOTE, DRIVE_CDROM and the DriveFS / OneDrive virtual volumes.",
                "Test <root>\\WindowsImageBackup and MediaID.bin at both <root> and <root>\\<ComputerName>; match the <ComputerName> folder case-insensitively against both ComputerName and ActiveComputerName so a renamed PC's own backups are not reported as another machine's.",
                "Run wbadmin get versions elevated to list catalogued backups (WindowsImageBackup ACLs deny non-admin reads); folders on disk that wbadmin does not list are 'uncatalogued' and still sized. Report needsElevation, never 0, when not elevated.",
                "Parse 'Backup <YYYY-MM-DD hhmmss>' and 'Backup Set <YYYY-MM-DD hhmmss>' folder names for ages; check the schedule with schtasks /query /tn \"Microsoft\\Windows\\WindowsBackup\\AutomaticBackup\".",
                "Treat the system drive's WindowsImageBackup as inventory only, never a vault target.",
                "Never offer a vault move of the tree from the guide unless the user has given explicit high-tier consent, the move is a same-volume rename of <root>\\WindowsImageBackup together with <root>\\<ComputerName>\\Catalogs (both or neither), never on the system drive, and never when wbadmin lists it as the only backup of this machine.",
                "Treat a VHDX as locked only when CreateFile with GENERIC_READ fails (attribute-only opens succeed even while wbengine.exe holds it); skip during a running backup.",
                "The client wbadmin has no 'delete backup'; 'wbadmin delete systemstatebackup' applies only to system-state backups and is not offered.",
                "Report an external backup drive that is not connected as unavailable; third-party imaging tools (Macrium, Acronis) are out of scope; legacy *.vhd images from the Windows 7/8 era are sized like *.vhdx."
            },
            Quick = false,
            ItemNoun = "backup set",
        },

        new()
        {
            Id = "googledrive.drivefs.content-cache",
            Name = "Google Drive for desktop content cache",
            Description =
                "Drive for desktop streams files through a local content cache that grows with everything you open, plus files marked " +
                "Available offline and uploads still pending. It is capped only at 20% of free disk space and often reaches tens of GB. " +
                "CydeLix measures the cache per account and walks you through the official relocate or clear procedure. It does not " +
                "remove cache files itself because pending uploads live in the same folder.",
            Domain = BloatDomain.Cloud,
            Mode = BloatMode.Guided,
            Tier = RiskTier.High,
            Remediation = BloatRemediation.Guided,
            Tool = "Drive for desktop tray icon > Settings > Preferences > gear > 'Local cached files directory' (relocate) or Quit, then clear the contents of " +
                   "content_cache; policy cap: reg add HKLM\\SOFTWARE\\Policies\\Google\\DriveFS /v ContentCacheMaxKbytes /t REG_QWORD /d <kb>",
            RequiresElevation = false,
            Reversible = false,
            Undo = "Not reversible: streamed files download again when opened and offline-marked files are fetched again, but an upload that had not finished is gone.",
            Consent = "After this cached Drive files are downloaded again when you open them, and any upload that had not finished is lost.",
            RestorePoint = RestorePointMode.None,
            ProtectedLocation = false,
            TypicalMinBytes = 100 * 1024 * 1024,
            TypicalMaxBytes = 200L * 1000L * 1024 * 1024,
            Sources = new[]
            {
                "https://knowledge.workspace.google.com/admin/drive/advanced-drive-for-desktop-configuration",
                "https://support.google.com/drive/answer/2565956"
            },
            Icon = "cloud",
            Detector = new PathsDetector(new[]
            {
                new PathSpec("%LOCALAPPDATA%\\Google\\DriveFS\\*\\content_cache", true, 0,
                    ExcludePatterns: new[] { "metadata_sqlite_db", "*.db-wal", "*.db-shm" })
            }),
            Guide = new GuideSpec(
                Summary: "Either move the Drive cache to a larger drive, or wait until Drive is fully synced, quit it and clear the cache folder's contents. Pending uploads live in the same folder, so the order matters.",
                Steps: new[]
                {
                    "Look at the Drive tray icon: wait until it shows Up to date, not Syncing. A file created or edited offline that has not finished uploading would be lost with the cache.",
                    "To relocate: tray icon > Settings (gear) > Preferences > gear > 'Local cached files directory' and pick a folder on a larger drive; Drive moves the cache itself.",
                    "To clear: tray icon > Settings > Quit. Check that GoogleDriveFS.exe is no longer running, then delete the contents (not the folder) of each <account id>\\content_cache folder and start Drive again.",
                    "Alternative: Preferences > Disconnect account, only after Up to date; in stream mode this drops the cache including pending uploads. Sign in again afterwards.",
                    "Optionally bound the cache with the ContentCacheMaxKbytes policy under HKLM\\SOFTWARE\\Policies\\Google\\DriveFS; this needs an elevated prompt and applies to every account on the PC."
                },
                Commands: new[] { "reg add HKLM\\SOFTWARE\\Policies\\Google\\DriveFS /v ContentCacheMaxKbytes /t REG_QWORD /d <kb>" },
                DocsUrl: "https://support.google.com/drive/answer/2565956",
                Warning: "Only clear the cache while Drive shows Up to date and is fully quit. An upload that had not finished is not recoverable."),
            LockingProcesses = new[] { "googledrivefs" },
            BaseConfidence = 50,
            Frequency = Frequency.Common,
            OsVersions = "Windows 10 22H2 and Windows 11 24H2/25H2 (Drive for desktop 60+)",
            EdgeCases = new[]
            {
                "Read HKLM\\SOFTWARE\\Policies\\Google\\DriveFS\\ContentCachePath first, then HKLM\\SOFTWARE\\Google\\DriveFS\\ContentCachePath (REG_SZ), before falling back to %LOCALAPPDATA%\\Google\\DriveFS; read ContentCacheMaxKbytes as either REG_DWORD or REG_QWORD to report the cap.",
                "Report 'relocated / unknown', never 0, when <base>\\<id>\\content_cache is absent while GoogleDriveFS.exe is running and the account folder exists (a Preferences relocation is stored in DriveFS's own settings, not the registry).",
                "Exclude <id>\\metadata_sqlite_db and *.db-wal beside the cache (pending-upload bookkeeping).",
                "Never enumerate the DriveFS virtual volume (default G:, DRIVE_FIXED reporting FAT32 / DriveFS) in any scan; enumerating it triggers downloads.",
                "Measure allocated bytes (chunks are sparse) and report per account id; multiple signed-in accounts create multiple <id> folders.",
                "Mirror mode keeps full copies in the chosen mirror folder (default %USERPROFILE%\\My Drive); that is user data, not cache, and is never counted.",
                "Legacy Backup and Sync / Drive File Stream leftovers can sit under the same base after an upgrade.",
                "The registry cap step writes HKLM and needs elevation; the rest of the guide runs as the user."
            },
            Quick = false,
            ItemNoun = "cache file",
        },

        new()
        {
            Id = "backup.filehistory.versions",
            Name = "File History old versions and offline cache",
            Description =
                "File History keeps every saved version of your libraries, Desktop, Contacts and Favorites on the target drive forever by " +
                "default, and stages copies in a local offline cache while the target is disconnected. CydeLix sizes the versions on " +
                "the target and the local staging cache and walks you through the official cleanup command or dialog. The newest version of " +
                "every file is always kept.",
            Domain = BloatDomain.Cloud,
            Mode = BloatMode.Guided,
            Tier = RiskTier.High,
            Remediation = BloatRemediation.Guided,
            Tool = "FhManagew.exe -cleanup 365 -quiet (or control.exe /name Microsoft.FileHistory > Advanced settings > Clean up versions)",
            RequiresElevation = false,
            Reversible = false,
            Undo = "Not reversible: older versions are deleted from the backup target. The newest version of each file is kept.",
            Consent = "After this you can no longer restore file versions older than the selected age from File History. The newest version of each file is kept.",
            RestorePoint = RestorePointMode.None,
            ProtectedLocation = false,
            TypicalMinBytes = 5L * 1000 * 1024 * 1024,
            TypicalMaxBytes = 2L * 1000L * 1000 * 1024 * 1024,
            Sources = new[]
            {
                "https://learn.microsoft.com/en-us/windows/win32/devnotes/fhmanagew-exe",
                "https://learn.microsoft.com/en-us/windows/apps/develop/launch/launch-settings"
            },
            Icon = "history",
            Detector = new ProbeDetector(ProbeKind.Backups, Argument: "filehistory"),
            Guide = new GuideSpec(
                Summary: "Delete superseded File History versions older than a chosen age with Microsoft's own cleanup tool. The newest version of every file stays.",
                Steps: new[]
                {
                    "Check the target path, the service state, the total size of versions and how much is older than 30, 90 and 365 days.",
                    "Connect the File History drive (or make sure the network share is reachable).",
                    "Run FhManagew.exe -cleanup 365 -quiet from a normal prompt to remove versions older than a year; pick a shorter age only if you are sure you will not need them. Age 0 keeps only the newest version of each file.",
                    "Or open Control Panel > File History > Advanced settings > Clean up versions, which uses the same engine. On Windows 10 the dialog is also reachable from Settings > Backup > More options; on Windows 11 use Control Panel.",
                    "The local staging cache under %LOCALAPPDATA%\\Microsoft\\Windows\\FileHistory\\Data shrinks by itself after the next successful backup; it is owned by the service and has no cleanup command."
                },
                Commands: new[] { "FhManagew.exe -cleanup 365 -quiet", "control.exe /name Microsoft.FileHistory" },
                SettingsUri: "ms-settings:backup",
                DocsUrl: "https://learn.microsoft.com/en-us/windows/win32/devnotes/fhmanagew-exe",
                Warning: "An older version of a document you later need (the current one corrupted or overwritten) is no longer available after cleanup."),
            LockingProcesses = new[] { "filehistory" },
            BaseConfidence = 50,
            Frequency = Frequency.Occasional,
            OsVersions = "Windows 10 22H2 and Windows 11 24H2/25H2 both ship File History and FhManagew.exe; Windows 11 removed the Settings-app entry point (Control Panel only)",
            EdgeCases = new[]
            {
                "Parse the newer of Config1.xml / Config2.xml by LastWriteTime (they alternate); resolve the target through <TargetVolumePath> (\\\\?\\Volume{GUID}\\) because drive letters change, and fall back to <TargetUrl> only for UNC targets.",
                "Show no reclaimable figure when <RetentionPolicy> is 'until space is needed' (0 or -1) or MinimumRetentionAge already prunes; check the service with sc query fhsvc.",
                "Group version files 'name (YYYY_MM_DD HH_MM_SS UTC).ext' by full relative path under <Data>\\<drive>\\<path>, not by base file name, and count only bytes older than the newest version.",
                "Exclude <user>\\<machine>\\Configuration (Catalog1.edb, Catalog2.edb, Config*.xml) from the versions total; only this user's tree is in scope when several users or machines share a target.",
                "Never vault the local staging cache %LOCALAPPDATA%\\Microsoft\\Windows\\FileHistory\\Data; fhsvc owns it and flushes it on the next successful backup.",
                "When File History is off and an orphaned FileHistory folder sits on an external drive, explain only; FhManagew cannot clean it and it is never vaulted.",
                "Do not trust FhManagew's exit code (undocumented); verify by re-measuring the Data tree.",
                "Report a disconnected target or unreachable share as unavailable, never 0."
            },
            Quick = false,
            ItemNoun = "file version",
        },

        new()
        {
            Id = "mail.outlook.ost-oversized",
            Name = "Outlook offline data files (.ost/.nst) oversized",
            Description =
                "Classic Outlook in Cached Exchange Mode keeps a full local replica of the mailbox in an .ost file, plus .nst files for " +
                "Microsoft 365 Groups. With the sync slider at All and a large mailbox the .ost commonly reaches 10 to 50 GB and never " +
                "shrinks without compaction. CydeLix reports the file sizes and the current sync window and walks you through the " +
                "official reduce-then-compact or rebuild procedure. It never touches .pst files, which are the only copy for POP accounts " +
                "and archives.",
            Domain = BloatDomain.Cloud,
            Mode = BloatMode.Guided,
            Tier = RiskTier.High,
            Remediation = BloatRemediation.Guided,
            Tool = "Outlook > File > Account Settings > 'Download email for the past' slider, then Data Files > Settings > Advanced > Outlook Data File Settings > Compact Now; " +
                   "rebuild: close Outlook, vault the .ost, restart Outlook; new Outlook: ms-settings:appsfeatures > Outlook > Advanced options > Reset",
            RequiresElevation = false,
            Reversible = true,
            Undo = "Option A is reversed by moving the slider back. A vaulted .ost can be put back with Outlook closed after removing the new .ost Outlook created; items that were never synced are not recoverable.",
            Consent = "After this Outlook items that were not yet synchronized to the server are gone, and Outlook downloads your mailbox again.",
            RestorePoint = RestorePointMode.None,
            ProtectedLocation = false,
            TypicalMinBytes = 1000L * 1024 * 1024,
            TypicalMaxBytes = 50L * 1000L * 1024 * 1024,
            Sources = new[]
            {
                "https://learn.microsoft.com/en-us/outlook/troubleshoot/data-files/how-to-configure-size-limit-for-pst-and-ost-files",
                "https://support.microsoft.com/office/introduction-to-outlook-data-files-pst-and-ost-222eaf92-a995-45d9-bd24-9f6a3d1b1adc"
            },
            Icon = "mail",
            Detector = new ProbeDetector(ProbeKind.MailStores, Argument: "outlook"),
            Guide = new GuideSpec(
                Summary: "Shrink the Outlook offline file by syncing less mail and compacting it, or rebuild it from the server. Nothing here touches .pst files.",
                Steps: new[]
                {
                    "Check each .ost/.nst listed with its size, profile, account type and current sync window.",
                    "Option A (reduce): File > Account Settings > Account Settings > double-click the account > set 'Download email for the past' to 3 to 12 months > Next > Done, restart Outlook. Then Data Files > select the file > Settings > Advanced > Outlook Data File Settings > Compact Now. Outlook compacts in the background too, so Compact Now may show little until free space inside the file exceeds about 20%.",
                    "Option B (rebuild, Exchange / Microsoft 365 / Outlook.com accounts only): make sure the Outbox is empty and nothing was edited offline, close Outlook, move the .ost to the vault, start Outlook and let it download the mailbox again. Skip this for POP accounts, for any profile whose default delivery store is a .pst, and for IMAP accounts unless you first export the 'This computer only' Calendar, Contacts and Tasks folders to a .pst.",
                    "Keep the vaulted file until Outlook shows 'All folders are up to date', then release it yourself; there is no timer.",
                    "To put the old file back: close Outlook, delete the new .ost Outlook created, restore the vaulted file.",
                    "New Outlook (olk.exe): same empty-Outbox precondition, then Settings > Apps > Installed apps > Outlook > Advanced options > Reset; this also discards local drafts and unsent items."
                },
                SettingsUri: "ms-settings:appsfeatures",
                DocsUrl: "https://support.microsoft.com/office/introduction-to-outlook-data-files-pst-and-ost-222eaf92-a995-45d9-bd24-9f6a3d1b1adc",
                Warning: "Never rename or delete a .pst file. Unsent mail, drafts and offline edits that have not synced are lost when the .ost is rebuilt."),
            LockingProcesses = new[] { "outlook", "olk" },
            BaseConfidence = 55,
            Frequency = Frequency.Common,
            OsVersions = "Same on Windows 10 22H2 and Windows 11 24H2/25H2; Windows 11 24H2+ ships new Outlook (Olk) by default, classic Outlook only with Microsoft 365 Apps",
            EdgeCases = new[]
            {
                "Enumerate *.ost and *.nst in %LOCALAPPDATA%\\Microsoft\\Outlook and in any ForceOSTPath override (policy hive first, REG_EXPAND_SZ), plus the per-profile paths in HKCU\\Software\\Microsoft\\Office\\16.0\\Outlook\\Profiles\\<profile>\\<hex>\\001f6610 (OST, REG_BINARY UTF-16LE) and 001f6700 (PST); an .ost no profile references is orphaned and the safer rebuild-free candidate.",
                "Flag a file only when it exceeds 5 GB or 80% of MaxLargeFileSize (policy key first, then HKCU, default 51200 MB); read the sync window from Cached Mode\\SyncWindowSetting (months, 0 = all).",
                "Measure with attribute-only opens (GetFileAttributesExW) so the running Outlook is never disturbed; the directory size can lag the true EOF by minutes while Outlook holds the file. White space inside the .ost is not measurable from outside.",
                "Size %LOCALAPPDATA%\\Microsoft\\Olk (new Outlook) recursively but exclude Olk\\EBWebView (WebView2 cache handled elsewhere); the Olk store itself is opaque and only Reset is supported.",
                "Record the account type per profile (Exchange, IMAP, POP); never present Option B for POP or .pst-delivered profiles.",
                "Shared mailboxes cached with 'Download shared folders' inflate the .ost; several profiles produce several .ost files.",
                "Never touch .pst files."
            },
            Quick = true,
            ItemNoun = "mail store",
        },

        new()
        {
            Id = "gaming.gamebar.captures",
            Name = "Xbox Game Bar captures",
            Description =
                "Game Bar saves clips and screenshots to the Captures folder under Videos. Background recording and 30-second clips add up " +
                "quickly; a 1080p60 clip is roughly 100 MB per minute. These are your own recordings, so CydeLix lists them by age and " +
                "size for review and links to the Captures settings page. It never removes them automatically.",
            Domain = BloatDomain.Cloud,
            Mode = BloatMode.Guided,
            Tier = RiskTier.Medium,
            Remediation = BloatRemediation.Guided,
            Tool = "Vault move of the clips you select (same-volume move, 30-day retention); " +
                   "ms-settings:gaming-gamedvr to turn off background recording or change the save location",
            RequiresElevation = false,
            Reversible = true,
            Undo = "Restore from the vault within 30 days; the move stays on the same volume, so restoring is a rename.",
            Consent = "After this the selected game clips and screenshots are moved to the vault. You can restore them for 30 days.",
            RestorePoint = RestorePointMode.None,
            ProtectedLocation = false,
            TypicalMinBytes = 100 * 1024 * 1024,
            TypicalMaxBytes = 50L * 1000L * 1024 * 1024,
            Sources = new[]
            {
                "https://learn.microsoft.com/en-us/windows/win32/shell/knownfolderid",
                "https://learn.microsoft.com/en-us/windows/apps/develop/launch/launch-settings"
            },
            Icon = "gamepad-2",
            Detector = new ProbeDetector(ProbeKind.GameCaptures),
            Guide = new GuideSpec(
                Summary: "Review your Game Bar clips and screenshots by game and age, vault the ones you do not want, and stop background recording if you never use it.",
                Steps: new[]
                {
                    "Go through the clips grouped by game and age; each shows its size and date.",
                    "Select what you no longer want. Selected files move to the vault on the same drive and can be restored for 30 days.",
                    "Clips written in the last 5 minutes or still being finalized by bcastdvr.exe are skipped.",
                    "Open Settings > Gaming > Captures to turn off 'Record what happened' or move captures to a larger drive.",
                    "NVIDIA app / ShadowPlay and AMD ReLive save to their own folders under Videos; those are listed as vendor defaults, unverified."
                },
                SettingsUri: "ms-settings:gaming-gamedvr",
                DocsUrl: "https://support.xbox.com/help/games-apps/game-setup-and-play/capture-game-clips-and-screenshots-on-windows",
                Warning: "Gameplay recordings that exist nowhere else are gone once the vault retention runs out."),
            LockingProcesses = new[] { "gamebar", "bcastdvr" },
            BaseConfidence = 60,
            Frequency = Frequency.Common,
            OsVersions = "Windows 10 22H2 and Windows 11 24H2/25H2 same folder; Game Bar is an inbox Store app on both",
            EdgeCases = new[]
            {
                "Resolve the folder with SHGetKnownFolderPath(FOLDERID_AppCaptures) first and read the community-known HKCU\\Software\\Microsoft\\GameBar location only as a fallback.",
                "Count *.mp4, *.png and *.jpg only; exclude *.tmp and *.mp4.tmp being written.",
                "Skip any clip with a LastWriteTime under 5 minutes or locked by bcastdvr.exe (still being finalized).",
                "When Videos sits under a sync root (OneDrive Known Folder Move on some tenants) apply the cloud reparse-tag test and measure allocation size before counting bytes.",
                "Bucket by LastWriteTime over 30, 90 and 365 days; read the background-recording state from HKCU\\...\\GameDVR\\AppCaptureEnabled and HKCU\\System\\GameConfigStore\\GameDVR_Enabled.",
                "Label %USERPROFILE%\\Videos\\<GameName>\\ (NVIDIA, user-configurable) and %USERPROFILE%\\Videos\\Radeon ReLive\\ (AMD) as vendor default, unverified; Steam and Xbox app screenshots are stored elsewhere and are not covered."
            },
            Quick = true,
            ItemNoun = "clip",
        },

        new()
        {
            Id = "backup.apple.mobilesync",
            Name = "iPhone and iPad backups (iTunes and Apple Devices)",
            Description =
                "Local device backups created by iTunes or the Apple Devices app. Each is a complete image of a phone, often 5 to 100 GB, and " +
                "backups of devices you no longer own are easily forgotten. This is irreplaceable data, so CydeLix only inventories the " +
                "backups (device name, date, size, complete or not, encrypted or not) and walks you to delete them inside the Apple app.",
            Domain = BloatDomain.Cloud,
            Mode = BloatMode.Guided,
            Tier = RiskTier.High,
            Remediation = BloatRemediation.Guided,
            Tool = "Apple Devices app: device > General > Manage Backups > right-click backup > Delete; iTunes: Edit > Preferences > Devices > select backup > Delete Backup",
            RequiresElevation = false,
            Reversible = false,
            Undo = "Not reversible: the backup is deleted inside the Apple app. A new backup needs the physical device.",
            Consent = "After this you can no longer restore that iPhone or iPad backup. If the device is gone, its data is gone with it.",
            RestorePoint = RestorePointMode.None,
            ProtectedLocation = false,
            TypicalMinBytes = 1000L * 1024 * 1024,
            TypicalMaxBytes = 300L * 1000L * 1024 * 1024,
            Sources = new[] { "https://support.apple.com/en-us/108809" },
            Icon = "smartphone",
            Detector = new ProbeDetector(ProbeKind.MobileSyncBackups),
            Guide = new GuideSpec(
                Summary: "Delete old iPhone and iPad backups from inside the Apple Devices app or iTunes, keeping the newest complete backup of every device you still own.",
                Steps: new[]
                {
                    "Check the list: device name, iOS version, date, size, whether the backup is complete or an archived copy, and whether it is encrypted.",
                    "Keep the newest complete backup of each device you still use. Do not delete an encrypted backup of a device you still own: Health and Keychain data exist nowhere else.",
                    "Good candidates are incomplete or archived backups and devices that have not been backed up for over a year.",
                    "Apple Devices app: select the device > General > Manage Backups > right-click the backup > Delete. iTunes: Edit > Preferences > Devices > select the backup > Delete Backup.",
                    "Never delete or move the folders by hand; the hashed layout plus Manifest.db makes a partial restore unreliable."
                },
                DocsUrl: "https://support.apple.com/en-us/108809",
                Warning: "A backup of a phone you no longer have is the only remaining copy of its photos, messages and app data."),
            LockingProcesses = new[] { "applemobiledeviceprocess", "applemobilebackup", "itunes" },
            BaseConfidence = 50,
            Frequency = Frequency.Occasional,
            OsVersions = "Same on Windows 10 22H2 and Windows 11 24H2/25H2; the Apple Devices app (2023+) supersedes iTunes for backups",
            EdgeCases = new[]
            {
                "Enumerate both roots: %USERPROFILE%\\Apple\\MobileSync\\Backup (Apple Devices and Store iTunes) and %APPDATA%\\Apple Computer\\MobileSync\\Backup (classic desktop iTunes); both can coexist after a migration.",
                "Follow a junction or symlink on the Backup folder (users redirect it with mklink /J or /D), record the target volume, and report 'target disconnected' or 'unavailable', never 0, when it cannot be opened.",
                "Treat each subfolder as one backup: current = 40-hex or 8-4-16 style UDID, archived = <UDID>-YYYYMMDD-HHMMSS; pre-iOS 10 backups are flat without 00..ff subfolders and are still sized.",
                "Read Info.plist (XML: Device Name, Product Name, Product Version, Last Backup Date); Status.plist and Manifest.plist are binary plists: SnapshotState == finished and IsFullBackup mark a complete backup, IsEncrypted an encrypted one.",
                "Exclude the Snapshot folders of an in-progress backup (SnapshotState != finished) from the reclaimable figure.",
                "Never vault a MobileSync backup; only whole-backup deletion inside the Apple app. iCloud backups are not stored locally."
            },
            Quick = false,
            ItemNoun = "device backup",
        },

        new()
        {
            Id = "icloud.windows.local-content",
            Name = "iCloud for Windows local photos and Drive content",
            Description =
                "iCloud for Windows keeps iCloud Drive and, in recent versions, iCloud Photos as Cloud Files folders that download on open. " +
                "Older versions copied every full-resolution photo into Pictures\\iCloud Photos\\Downloads as plain files. Both can hold tens of " +
                "GB. CydeLix measures the downloaded bytes with the same placeholder logic as OneDrive and walks you to Free up space in " +
                "File Explorer; the plain legacy photos are shown for review only and are never removed by CydeLix.",
            Domain = BloatDomain.Cloud,
            Mode = BloatMode.Guided,
            Tier = RiskTier.High,
            Remediation = BloatRemediation.Guided,
            Tool = "Explorer right-click > Free up space on iCloud Drive / iCloud Photos items; iCloud for Windows app > Photos > Options to turn off " +
                   "'Download new photos and videos to my PC' on legacy versions",
            RequiresElevation = false,
            Reversible = true,
            Undo = "Cloud Files items download again from iCloud when opened. Photos from the legacy Downloads folder are only recoverable from the vault within 90 days, so the vault is mandatory for that path.",
            Consent = "After this iCloud files and photos are downloaded again when you open them. Photos from the older Downloads folder are moved to the vault and can be restored for 90 days.",
            RestorePoint = RestorePointMode.None,
            ProtectedLocation = false,
            TypicalMinBytes = 500L * 1024 * 1024,
            TypicalMaxBytes = 200L * 1000L * 1024 * 1024,
            Sources = new[]
            {
                "https://support.apple.com/guide/icloud-windows/icw55f49dfab/icloud",
                "https://support.apple.com/guide/icloud-windows/icw8531ad6b7/icloud",
                "https://learn.microsoft.com/en-us/windows/win32/fileio/file-attribute-constants"
            },
            Icon = "cloud",
            Detector = new PathsDetector(new[]
            {
                new PathSpec("%USERPROFILE%\\iCloudDrive", true, 0),
                new PathSpec("%USERPROFILE%\\iCloudPhotos", true, 0, ExcludePatterns: new[] { "*\\.thumbnails\\*" }),
                new PathSpec("%PICTURES%\\iCloud Photos", true, 0, ExcludePatterns: new[] { "*\\.thumbnails\\*" })
            }),
            Guide = new GuideSpec(
                Summary: "Make downloaded iCloud Drive and iCloud Photos items online-only from File Explorer, and review the legacy full-resolution photo downloads separately.",
                Steps: new[]
                {
                    "Downloaded bytes per Cloud Files root and plain-file bytes in the legacy Downloads folder are listed separately; only the first group can be freed without loss.",
                    "For iCloud Drive and iCloud Photos folders: in File Explorer, right-click the folder or files and choose Free up space. They download again when opened.",
                    "For Pictures\\iCloud Photos\\Downloads (older layout): these are full copies that may no longer exist in iCloud. Check icloud.com/photos first; if you then decide to remove them, move them to the vault (90 days) rather than deleting.",
                    "Open the iCloud for Windows app > Photos > Options to stop new photos being downloaded as full copies."
                },
                DocsUrl: "https://support.apple.com/guide/icloud-windows/icw55f49dfab/icloud",
                Warning: "A full-resolution photo in the legacy Downloads folder may no longer exist in iCloud. Never delete those directly; the vault with 90-day retention is the only acceptable path."),
            LockingProcesses = new[] { "icloudservices", "icloudphotos", "iclouddrive" },
            BaseConfidence = 45,
            Frequency = Frequency.Occasional,
            OsVersions = "Windows 10 22H2 and Windows 11 24H2/25H2; Cloud Files behaviour requires the Microsoft Store iCloud app (v12+ Drive, v14+ Photos)",
            EdgeCases = new[]
            {
                "Resolve roots from HKLM\\...\\Explorer\\SyncRootManager\\<ProviderId>!<SID>!<AccountId>\\UserSyncRoots\\<SID> where ProviderId starts with iCloudDrive or iCloudPhotos; use the literal %USERPROFILE%\\iCloudDrive, %USERPROFILE%\\iCloudPhotos and %PICTURES%\\iCloud Photos templates only as a fallback when no iCloud sync root exists.",
                "Check the install: Get-AppxPackage AppleInc.iCloud (Store build) and HKLM\\SOFTWARE\\Apple Inc.\\iCloud (legacy MSI); both can coexist, so report which owns each root.",
                "Count a hydrated candidate only when FILE_ATTRIBUTE_REPARSE_POINT is set, (tag & ~0xF000) == 0x9000001A, and neither RECALL_ON_DATA_ACCESS, RECALL_ON_OPEN nor PINNED is set; any file without the cloud reparse tag is plain user data (legacy layout), review only, never a dehydration candidate.",
                "Measure allocation size from directory enumeration per root, separating hydrated-placeholder bytes from plain-file bytes; placeholders report 0.",
                "Exclude iCloudPhotos\\.thumbnails from hydrated totals.",
                "Never use attrib +U on iCloud roots (documented only for OneDrive); Apple's documented menu is Explorer > Free up space.",
                "Users can relocate iCloud Photos and iCloud Drive in the app settings; SyncRootManager reflects the current choice. Shared Albums inside iCloud Photos are cloud-backed too; legacy and new layouts coexist after upgrades.",
                "The high tier is driven by the legacy Downloads path; Cloud Files roots alone carry the same medium risk as OneDrive dehydration."
            },
            Quick = false,
            ItemNoun = "iCloud file",
        },

        new()
        {
            Id = "apps.spotify.offline-storage-location",
            Name = "Spotify offline downloads and relocated storage",
            Description =
                "Spotify keeps a streaming cache and DRM-encrypted offline downloads you chose to keep, and either can be relocated through " +
                "Settings > Storage > Offline storage location, in which case the default folders are empty and the real store lives elsewhere. " +
                "CydeLix reads the configured location, sizes each store and walks you to Spotify's own Clear cache and Remove downloads " +
                "controls. Which folder holds cache versus downloads varies by build and is checked at run time, not assumed; the Data folder " +
                "the Cleaner's Spotify cache rule already handles is not counted here.",
            Domain = BloatDomain.Cloud,
            Mode = BloatMode.Guided,
            Tier = RiskTier.Low,
            Remediation = BloatRemediation.Guided,
            Tool = "Spotify > Settings > Storage: 'Clear cache', 'Remove all downloads', 'Offline storage location'",
            RequiresElevation = false,
            Reversible = true,
            Undo = "Regenerates: the cache refills as you stream and offline playlists download again inside Spotify.",
            Consent = "After this downloaded Spotify music is not available offline until you download it again.",
            RestorePoint = RestorePointMode.None,
            ProtectedLocation = false,
            TypicalMinBytes = 500L * 1024 * 1024,
            TypicalMaxBytes = 60L * 1000L * 1024 * 1024,
            Sources = new[] { "https://support.spotify.com/article/clear-cache/" },
            Icon = "music",
            Detector = new PathsDetector(new[]
            {
                new PathSpec("%LOCALAPPDATA%\\Spotify\\Storage", true, 0, ExcludePatterns: new[] { "index.dat" }),
                new PathSpec("%LOCALAPPDATA%\\Packages\\SpotifyAB.SpotifyMusic_*\\LocalCache\\Spotify\\Storage", true, 0,
                    ExcludePatterns: new[] { "index.dat" })
            }),
            Guide = new GuideSpec(
                Summary: "Clear Spotify's cache or remove offline downloads from inside Spotify, or move its storage to a larger drive.",
                Steps: new[]
                {
                    "Check the cache bytes, the offline download bytes and the configured storage location CydeLix found.",
                    "Cache: Spotify > Settings > Storage > Clear cache. The Cleaner's Spotify cache rule can also do this, but only for the default folder; if you relocated storage, use Spotify's own button.",
                    "Downloads: Spotify > Settings > Storage > Remove all downloads, or switch off the download toggle on individual playlists.",
                    "To keep Spotify off the system drive, change 'Offline storage location' to a folder on a larger drive; Spotify moves the store itself."
                },
                DocsUrl: "https://support.spotify.com/article/clear-cache/",
                Warning: "Offline playlists have to be downloaded again before the next flight or offline session."),
            LockingProcesses = new[] { "spotify" },
            BaseConfidence = 60,
            Frequency = Frequency.Occasional,
            OsVersions = "Same on Windows 10 22H2 and Windows 11 24H2/25H2; Store and desktop installs differ only in base path",
            EdgeCases = new[]
            {
                "Parse %APPDATA%\\Spotify\\prefs (or the Store build's LocalState\\Spotify\\prefs) for keys beginning with storage. (storage.location = custom path, storage.size = cache cap in MB); values are double-quoted UTF-8 with escaped backslashes, so unescape before use.",
                "When storage.location is set, check <location>\\Storage, <location>\\Data and <location> itself (older builds put cache files directly in the chosen folder) and report which is populated; a location on an absent removable drive reports unavailable, never 0.",
                "Never count %LOCALAPPDATA%\\Spotify\\Data or the package LocalCache\\Spotify\\Data here: the Cleaner rule apps.spotify.cache owns those paths.",
                "Exclude Storage\\index.dat and Data\\*.db-* bookkeeping from any clearable figure.",
                "Classify a folder as downloads only when Spotify's own Settings > Storage reports offline content there; the cache/download split (Storage vs Data) is unresolved between the research and the shipped Cleaner rule and must be confirmed at run time before any delegation.",
                "Delegate a relocated cache to apps.spotify.cache only after that rule resolves the prefs location, matches the cache folder only, and refuses when the cache and download folders resolve to the same path or prefs cannot be parsed.",
                "For the Store build, LocalCache may be empty while the desktop path holds the real cache; report both and flag the one Spotify.exe's image path belongs to. Both installs can be present after a migration."
            },
            Quick = true,
            ItemNoun = "Spotify store",
        },

        new()
        {
            Id = "dropbox.cache",
            Name = "Dropbox local cache (.dropbox.cache)",
            Description =
                "Dropbox keeps recently deleted or replaced files and in-flight transfer chunks in a hidden .dropbox.cache folder inside the Dropbox " +
                "folder and purges it every 3 days. Dropbox documents that clearing it is safe once the app is fully closed. CydeLix moves " +
                "entries older than 72 hours to the vault, automatically only at aggressive and only while Dropbox is not running; otherwise it " +
                "walks you through the official quit, clear, restart procedure.",
            Domain = BloatDomain.Cloud,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Medium,
            MinAggressiveness = SafetyTier.Aggressive,
            Remediation = BloatRemediation.Quarantine,
            Tool = "Vault move of .dropbox.cache files older than 72 hours with Dropbox.exe closed (guided: quit Dropbox from the taskbar, delete the contents of %HOMEPATH%\\Dropbox\\.dropbox.cache, restart Dropbox)",
            RequiresElevation = false,
            Reversible = true,
            Undo = "Restore from the vault within 30 days (a real undo only because the move happens with Dropbox closed). Dropbox also keeps deleted-file history on dropbox.com for 30 days on Basic and Plus, 180 days on Professional and Business.",
            Consent = "After this recently deleted Dropbox files can no longer be recovered instantly from the local cache. They stay recoverable from dropbox.com history for 30 days on Basic and Plus plans.",
            RestorePoint = RestorePointMode.Recent,
            ProtectedLocation = false,
            TypicalMinBytes = 0,
            TypicalMaxBytes = 30L * 1000L * 1024 * 1024,
            Sources = new[] { "https://help.dropbox.com/delete-restore/cache-folder" },
            Icon = "package",
            Detector = new PathsDetector(new[]
            {
                new PathSpec("%USERPROFILE%\\*Dropbox\\.dropbox.cache", true, MinAgeDays: 3,
                    ExcludePatterns: new[] { "*.db", "*.db-*", "*.tmp" })
            }),
            Remediator = new QuarantineRemediator(PruneEmptyDirs: false, StopService: null, LockingProcesses: new[] { "dropbox" }),
            Guide = new GuideSpec(
                Summary: "Clear the Dropbox cache the way Dropbox documents it: fully quit the app, empty the hidden .dropbox.cache folder, start Dropbox again.",
                Steps: new[]
                {
                    "Wait until the Dropbox tray icon shows Up to date; a cache file younger than 72 hours means a transfer is still in flight.",
                    "Quit Dropbox from the taskbar icon (Quit, not Pause) and check that Dropbox.exe is gone.",
                    "Open the hidden .dropbox.cache folder inside your Dropbox folder (for a team folder: '<Org> Dropbox') and delete its contents, not the folder itself.",
                    "Start Dropbox again; the tray icon should return to Up to date with no errors."
                },
                DocsUrl: "https://help.dropbox.com/delete-restore/cache-folder",
                Warning: "Only clear the cache with Dropbox fully closed. A chunk set for a large interrupted upload is removed and Dropbox re-chunks from the source, which fails if the source was un-checked from selective sync or replaced."),
            LockingProcesses = new[] { "dropbox" },
            BaseConfidence = 60,
            Frequency = Frequency.Occasional,
            OsVersions = "Same on Windows 10 22H2 and Windows 11 24H2/25H2",
            EdgeCases = new[]
            {
                "Resolve the Dropbox roots from %APPDATA%\\Dropbox\\info.json and %LOCALAPPDATA%\\Dropbox\\info.json (personal.path, business.path); when either file exists, ignore the %USERPROFILE%\\*Dropbox template so a stale folder left after an uninstall is not treated as active.",
                "Skip the whole root when Dropbox.exe is running; never quarantine while Dropbox is alive.",
                "Skip the whole root when any file under .dropbox.cache has a LastWriteTime under 72 hours (an active transfer or a paused queue); offer the guided path instead.",
                "Treat a file as eligible only when the older of its parent dated folder's date (YYYY-MM-DD) and its LastWriteTime is more than 72 hours ago.",
                "Exclude *.db, *.db-*, *.tmp and any file carrying FILE_ATTRIBUTE_REPARSE_POINT; never follow reparse points (Smart Sync placeholders share the Cloud Files tag family).",
                "Never touch <root>\\.dropbox or <root>\\.dropbox.attr; measure but never move anything outside .dropbox.cache.",
                "Keep the .dropbox.cache folder and its dated subfolders in place; only their contents move.",
                "Report total and eligible bytes separately; Dropbox self-purges every 3 days, so the reclaim is mostly transient.",
                "Online-only (Smart Sync) files are freed only through Dropbox's own Make online-only menu, never here.",
                "Personal and business roots each have their own cache; a root moved to another drive is found through info.json only."
            },
            Quick = true,
            ItemNoun = "cache file",
        },

        new()
        {
            Id = "mail.windowsmail.unistore",
            Name = "Windows Mail and Calendar local store (Comms\\Unistore)",
            Description =
                "The retired Mail and Calendar app stores mail, calendar and contacts in a per-user Unistore database and attachment folders " +
                "under %LOCALAPPDATA%\\Comms. After the move to the new Outlook on Windows 11 the mail data often remains, but the same store " +
                "still serves People, Calendar and Phone Link contacts. CydeLix measures it and walks you to the app's Reset, or, when the " +
                "app is gone and nothing else uses the store, to an elevated, consented vault move of the whole Comms tree.",
            Domain = BloatDomain.Cloud,
            Mode = BloatMode.Guided,
            Tier = RiskTier.High,
            Remediation = BloatRemediation.Guided,
            Tool = "ms-settings:appsfeatures > Mail and Calendar > Advanced options > Reset; orphaned store: elevated sc stop UnistoreSvc_<hex> / UserDataSvc_<hex> / " +
                   "OneSyncSvc_<hex> / PimIndexMaintenanceSvc_<hex>, then a same-volume vault move of the whole %LOCALAPPDATA%\\Comms tree",
            RequiresElevation = true,
            Reversible = true,
            Undo = "Stop the same per-user services again (elevated), move the whole Comms tree back from the vault, start the services; " +
                   "server-backed accounts sync again. Restoring store.vol without its ESE logs corrupts the store, so the tree moves as one unit.",
            Consent = "After this mail, calendar items or contacts that were stored only on this PC are gone unless you restore them from the vault. Accounts backed by a server sync again.",
            RestorePoint = RestorePointMode.None,
            ProtectedLocation = false,
            TypicalMinBytes = 50L * 1024 * 1024,
            TypicalMaxBytes = 10L * 1000L * 1024 * 1024,
            Sources = new[]
            {
                "https://support.microsoft.com/office/outlook-for-windows-the-future-of-mail-calendar-and-people-on-windows-11-715fc27c-e0f4-4652-9174-47faa751b199",
                "https://learn.microsoft.com/en-us/windows/application-management/per-user-services-in-windows"
            },
            Icon = "mail",
            Detector = new ProbeDetector(ProbeKind.MailStores, Argument: "unistore"),
            Guide = new GuideSpec(
                Summary: "Shrink the Mail and Calendar store by resetting the app, or, if the app is gone and nothing else uses the store, move the whole Comms tree to the vault with its services stopped.",
                Steps: new[]
                {
                    "Check the mail-data size, the store.vol size, and whether Mail and Calendar, People and Phone Link contact sync are still present.",
                    "Make sure your mail is on the server (IMAP or Exchange). Export POP mail first: it exists only in this store.",
                    "If Mail and Calendar is installed: Settings > Apps > Installed apps > Mail and Calendar > Advanced options > Reset, then add your accounts again. Reset also resets People and Calendar.",
                    "If the app is gone, People is absent and Phone Link contact sync is off: from an elevated prompt stop the four per-user services (UnistoreSvc_<hex>, UserDataSvc_<hex>, OneSyncSvc_<hex>, PimIndexMaintenanceSvc_<hex>), confirm STOPPED, move the entire %LOCALAPPDATA%\\Comms folder to the vault as one same-volume rename, then start the services again.",
                    "Keep the vaulted tree until Calendar, People and Phone Link open without error; the final removal is yours to confirm, there is no timer."
                },
                Commands: new[] { "sc query UnistoreSvc_<hex>", "sc stop UnistoreSvc_<hex>", "sc stop UserDataSvc_<hex>", "sc stop OneSyncSvc_<hex>", "sc stop PimIndexMaintenanceSvc_<hex>" },
                SettingsUri: "ms-settings:appsfeatures",
                DocsUrl: "https://learn.microsoft.com/en-us/windows/application-management/per-user-services-in-windows",
                Warning: "Mail from a POP account that only ever lived in the Mail app, and contacts that exist only locally, are gone once the vaulted tree is removed. Microsoft documents that stopping the per-user services breaks the apps that use the data."),
            LockingProcesses = new[] { "hxtsr", "hxoutlook", "phoneexperiencehost" },
            BaseConfidence = 50,
            Frequency = Frequency.Occasional,
            OsVersions = "Windows 10 22H2 still ships Mail and Calendar; Windows 11 24H2/25H2 removed it (support ended 31 December 2024), " +
                         "so the orphaned-store case is common there but the store is still owned by the OS for People, Contacts and Phone Link",
            EdgeCases = new[]
            {
                "Measure %LOCALAPPDATA%\\Comms recursively and the Mail package LocalState (microsoft.windowscommunicationsapps_8wekyb3d8bbwe); size Comms\\Unistore\\data (mail bodies and attachments) and UnistoreDB\\store.vol separately and label store.vol 'system contact/calendar store'.",
                "Check the install with Get-AppxPackage microsoft.windowscommunicationsapps (empty on Windows 11 24H2+); enumerate the per-user services with " +
                    "sc query (UnistoreSvc_<hex>, UserDataSvc_<hex>, OneSyncSvc_<hex>, PimIndexMaintenanceSvc_<hex> share one hex suffix per logon session).",
                "Offer the orphan path only when the Mail package is absent AND Microsoft.People is absent AND Phone Link contact sync is not enabled AND Comms\\Unistore\\data exceeds 100 MB; otherwise offer only Reset.",
                "Include the ESE set (store.vol, USS*.jtx, USS*.log, USSres*.jrs, *.chk) in the measured set and never move any UnistoreDB file individually; the whole Comms tree moves as one same-volume rename.",
                "Require People, Calendar and Phone Link to be closed and every one of the four services confirmed STOPPED before the move; restart them afterwards.",
                "Report needsElevation for the orphan path when not elevated (sc stop on per-user services needs administrator rights).",
                "New Outlook keeps its own store under %LOCALAPPDATA%\\Microsoft\\Olk (see mail.outlook.ost-oversized); attachments cached under LocalState\\LiveComm\\<id>\\...\\Att are a community-known layout."
            },
            Quick = true,
            ItemNoun = "mail store",
        },

        new()
        {
            Id = "backup.android.vendor-backups",
            Name = "Android phone backups from vendor PC suites",
            Description =
                "Android has no built-in Windows backup tool, but vendor suites (Samsung Smart Switch, Huawei HiSuite, Sony Xperia Companion, " +
                "LG Bridge) store full phone backups under Documents. They are large, rarely revisited and irreplaceable. CydeLix lists " +
                "them with dates and sizes and walks you to delete them inside the vendor tool. The paths are vendor defaults and unverified.",
            Domain = BloatDomain.Cloud,
            Mode = BloatMode.Guided,
            Tier = RiskTier.High,
            Remediation = BloatRemediation.Guided,
            Tool = "Vendor backup manager: Smart Switch > More > Preferences / Backup items; HiSuite > Backup > manage",
            RequiresElevation = false,
            Reversible = false,
            Undo = "Not reversible: the backup is deleted inside the vendor tool. A new backup needs the phone.",
            Consent = "After this you can no longer restore that phone backup.",
            RestorePoint = RestorePointMode.None,
            ProtectedLocation = false,
            TypicalMinBytes = 1000L * 1024 * 1024,
            TypicalMaxBytes = 200L * 1000L * 1024 * 1024,
            Sources = new[]
            {
                "https://www.samsung.com/us/support/answer/ANS00062164/",
                "https://consumer.huawei.com/en/support/content/en-us00695023/"
            },
            Icon = "smartphone",
            Detector = new PathsDetector(new[]
            {
                new PathSpec("%DOCUMENTS%\\Samsung\\SmartSwitch\\backup", true, 0),
                new PathSpec("%DOCUMENTS%\\HiSuite\\backup", true, 0),
                new PathSpec("%DOCUMENTS%\\Xperia Companion", true, 0),
                new PathSpec("%DOCUMENTS%\\LG Bridge", true, 0)
            }),
            Guide = new GuideSpec(
                Summary: "Delete old phone backups from inside the vendor's own tool, keeping the newest backup of every phone you still use.",
                Steps: new[]
                {
                    "Check the list per vendor: date and size of each backup. Xperia Companion and LG Bridge paths are community-known.",
                    "Keep the newest backup of each device still in use.",
                    "Samsung: open Smart Switch > More > Preferences > Backup items and delete the backups you no longer need. Huawei: HiSuite > Backup > manage.",
                    "Do not delete the folders by hand; the vendor tool keeps its own index."
                },
                Warning: "The only backup of an old phone's messages, photos and app data is gone once deleted."),
            LockingProcesses = new[] { "smartswitchpc", "hisuite", "xperia companion" },
            BaseConfidence = 40,
            Frequency = Frequency.Rare,
            OsVersions = "Same on Windows 10 22H2 and Windows 11 24H2/25H2",
            EdgeCases = new[]
            {
                "Scan only when the matching vendor tool is installed (an Uninstall key DisplayName containing 'Smart Switch', 'HiSuite', 'Xperia Companion' or 'LG Bridge' under HKLM\\...\\Uninstall or WOW6432Node).",
                "Resolve Documents through SHGetKnownFolderPath(FOLDERID_Documents) (it sits under OneDrive on Known Folder Move machines); a literal %USERPROFILE%\\Documents finds nothing there.",
                "Read each tool's configured backup folder first (Smart Switch under %APPDATA%\\Samsung\\SmartSwitchPC\\, HiSuite under %APPDATA%\\HiSuite\\); when it differs from the default, scan the configured path and report 'custom path'; when the tool is installed but the path cannot be read, report unavailable, never 0.",
                "Surface a folder as a backup only when it contains the vendor manifest (Smart Switch .sbf/.exml, HiSuite info.xml); otherwise list it as unknown Documents content.",
                "When Documents sits under a cloud root apply the Cloud Files reparse-tag test; a dehydrated backup reports 0 allocated bytes and is not reclaimable local space.",
                "Never vault or delete a vendor backup; there is no quarantine variant. Google's own Android backups are cloud-only and Phone Link creates no backups."
            },
            Quick = false,
            ItemNoun = "phone backup",
        }
    };
}
