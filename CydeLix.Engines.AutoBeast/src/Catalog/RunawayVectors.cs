/*
 * Builds a fixed catalog of three cleanup vectors for files that keep growing on the system drive,
 * as a read-only list of VectorDefinition records created once through object initializers. Each
 * record pairs descriptive metadata (risk tier, consent and undo text, typical size range,
 * edge-case notes) with a detector that finds matching items. Only the two Auto entries also carry
 * a remediator. The first vector uses a probe of one kind for both detection and cleanup. The
 * second matches age- and extension-filtered PathSpec patterns and quarantines the matches. The
 * third is Guided: it supplies a GuideSpec with steps and commands but no remediator.
 */
using CydeLix.Core.Settings;

namespace CydeLix.Engines.AutoBeast.Catalog;

/// <summary>
/// Repeat-offender files that fill ordinary drives: the Capability Access Manager
/// polling log, the OneDrive sync-engine trace logs
/// (gigabytes a week, kept for months), and the SoftwareDistribution
/// backup directories left behind by past Windows Update component resets. Every
/// cleanup is a move into the recoverable vault.
/// </summary>
internal static class RunawayVectors
{
    /// <summary>
    /// The list is built once by the static property initializer on first use of the class and is
    /// typed as IReadOnlyList, so this property exposes no Add or Remove; entries keep the order
    /// written here. All three Ids share the "runaways." prefix and all use BloatDomain.Runaways.
    /// The size bounds use a long first factor so the product is computed in 64 bits: 300L * 1000 *
    /// 1024 * 1024 = 314,572,800,000, far past the int maximum of 2,147,483,647. The other bounds
    /// are 500L * 1024 * 1024 = 524,288,000 and 3L * 1000 * 1024 * 1024 = 3,145,728,000.
    /// </summary>
    public static IReadOnlyList<VectorDefinition> All { get; } = new List<VectorDefinition>
    {
        new()
        {
            // This entry is the only one here that combines Mode Auto with Reversible = false,
            // RestorePointMode.Fresh, BloatRemediation.Service and MinAggressiveness set to
            // SafetyTier.Aggressive. The OneDrive entry leaves MinAggressiveness at
            // default(SafetyTier), the enum's zero value. Detector and Remediator are built with
            // the same ProbeKind.CapabilityAccessManager, so finding and cleanup go through one
            // probe kind rather than path patterns. LockingProcesses names only "systemsettings".
            // SystemDriveOnly is true here and on the reset-leftovers entry but is not set on the
            // OneDrive entry. BaseConfidence is 65, between the OneDrive entry's 85 and the reset
            // entry's 60.
            Id = "runaways.capabilityaccessmanager-wal", Name = "CapabilityAccessManager WAL runaway",
            Description = "The Capability Access Manager service (camsvc) records every app access to location, camera, microphone and screen " +
                          "capture in a SQLite database with a write-ahead log. An app that polls location or Wi-Fi state (Rainmeter, Dell " +
                          "SmartByte, OEM utilities) keeps the log from checkpointing, so CapabilityAccessManager.db-wal under ProgramData " +
                          "grows to tens or hundreds of GB. Microsoft stopped the growth in KB5095093, but an existing oversized log still " +
                          "needs one cleanup: camsvc is stopped, the -wal and -shm sidecars are moved to the vault, and camsvc is started " +
                          "again. App permissions live in the registry and are not touched. Needs administrator rights.",
            Domain = BloatDomain.Runaways, Tool = "net stop camsvc && (vault CapabilityAccessManager.db-wal / -shm / -journal) && net start camsvc",
            Mode = BloatMode.Auto, Tier = RiskTier.Medium, MinAggressiveness = SafetyTier.Aggressive, RequiresElevation = true, Reversible = false,
            Undo = "The vaulted -wal and -shm files can be put back only as a complete set with camsvc stopped, and only until camsvc has written to the database again; after that the restore is refused. What is lost is the un-checkpointed Recent activity list, so the run creates a fresh restore point first.",
            Consent = "After this you will no longer be able to see the Recent activity history for location, camera and microphone in Settings > Privacy & security; app permissions themselves do not change.",
            RestorePoint = RestorePointMode.Fresh, Remediation = BloatRemediation.Service,
            TypicalMinBytes = 500L * 1024 * 1024, TypicalMaxBytes = 300L * 1000 * 1024 * 1024,
            Frequency = Frequency.Occasional,
            OsVersions = "Windows 11 23H2/24H2/25H2 (2025-2026 reports); Windows 10 22H2 has the same database and service, runaway rarely reported",
            Sources = new[]
            {
                "https://learn.microsoft.com/en-us/answers/questions/5815087/capabilityaccessmanager-is-devouring-my-hard-drive",
                "https://learn.microsoft.com/en-us/answers/questions/4031610/capabilityaccessmanager-db-wal-file-taking-up-all",
                "https://techcommunity.microsoft.com/discussions/windows11/fix-for-capabilityaccessmanager-db-wal-growing-huge-in-windows-11/4524594",
                "https://support.microsoft.com/help/5095093", "https://support.microsoft.com/help/5101650"
            },
            Icon = "database",
            EdgeCases = new[]
            {
                "Skip while CapabilityAccessManager.db-wal is under 256 MB (SQLite checkpoints at about 4 MB; over 64 MB is abnormal, over 256 MB is a runaway); the -shm size is reported only.",
                "Measure the file size with FileInfo.Length and never open the database while camsvc is running.",
                "On ERROR_ACCESS_DENIED re-open the folder read-only with SeBackupPrivilege and FILE_FLAG_BACKUP_SEMANTICS; never run takeown or icacls on the folder (ACL changes are what break Wi-Fi and Settings in community reports; recover with icacls /reset /T /C if already done).",
                "When over threshold, sample the -wal size again 60 seconds later and report the growth in bytes per hour.",
                "Read the OS UBR: on 24H2/25H2 below build .8737 recommend installing KB5095093 or KB5101650 first; the update stops the growth but does not shrink an existing log.",
                "Stop camsvc with net stop camsvc (exit 0, or 2 = already stopped); abort without touching the files when the service could not be stopped, and never disable the service.",
                "Verify QueryServiceStatusEx(camsvc) == SERVICE_STOPPED immediately before moving the sidecars and again afterwards; DCOM may restart the service within seconds, and a running service means abort, never a move.",
                "Prefer the lossless path when the volume has at least the -wal size free: open the database with Microsoft.Data.Sqlite (Mode=ReadWrite;Pooling=False) and run PRAGMA wal_checkpoint(TRUNCATE); success is busy=0 with log and checkpointed equal; fall back to vaulting only when the checkpoint fails or the disk is full.",
                "Vault the -wal, -shm and -journal as one set together with a copy of the .db, and never remove the .db itself; a -wal restored alone into a database camsvc has modified since is ignored (salt mismatch) or corrupts it.",
                "Route to the guided path when the .db copy exceeds the quarantine budget: without the copy the fallback is irreversible.",
                "If access is still denied while elevated, run the move as SYSTEM through a scheduled task rather than changing ACLs.",
                "Start camsvc again immediately after the move; the -wal is recreated at a few MB and should stay under 50 MB for 24 hours.",
                "Guided follow-up: Settings > Privacy & security > Location > Recent activity identifies the polling app; offer to turn off 'Let desktop apps access your location' and to install the latest cumulative update."
            },
            ProtectedLocation = false, Quick = true, SystemDriveOnly = true, ItemNoun = "database sidecar",
            Remediator = new ProbeRemediator(ProbeKind.CapabilityAccessManager),
            LockingProcesses = new[] { "systemsettings" }, BaseConfidence = 65,
            Detector = new ProbeDetector(ProbeKind.CapabilityAccessManager)
        },
        new()
        {
            Id = "runaways.onedrive-logs", Name = "OneDrive sync and setup logs",
            Description = "OneDrive writes binary trace logs (.odl, then .odlgz, then .odlsent once uploaded, plus .aodl) for every account under " +
                          "%LOCALAPPDATA%\\Microsoft\\OneDrive\\logs, and a setup log for each weekly auto-update. A sync loop or Files On-Demand " +
                          "errors produce gigabytes a week and the files are kept for months. Logs older than 7 days and setup or updater logs " +
                          "older than 30 days go to the vault; the newest log of each folder, which OneDrive holds open, is skipped.",
            Domain = BloatDomain.Runaways, Tool = "Vault move of *.odl, *.odlgz, *.odlsent, *.aodl older than 7 days and setup/updater *.log, *.txt older than 30 days",
            Mode = BloatMode.Auto, Tier = RiskTier.Safe, MinAggressiveness = default(SafetyTier), RequiresElevation = true, Reversible = true,
            Undo = "Restore from the vault; the files go back to the same folder and OneDrive keeps writing new logs in the meantime.",
            Consent = "After this you will no longer be able to attach OneDrive diagnostic logs older than a week when reporting a sync problem to Microsoft; recent logs are kept.",
            RestorePoint = RestorePointMode.Recent, Remediation = BloatRemediation.Quarantine,
            TypicalMinBytes = 50L * 1024 * 1024, TypicalMaxBytes = 3L * 1000 * 1024 * 1024,
            Frequency = Frequency.Common,
            OsVersions = "Windows 10 and 11 (version independent); the per-machine OneDrive install (default on Windows 11 23H2 and later) adds the ProgramData setup log path, which needs administrator rights",
            Sources = new[] { "https://learn.microsoft.com/en-us/sharepoint/troubleshoot/sync/collect-onedrive-sync-logs" },
            Icon = "cloud",
            EdgeCases = new[]
            {
                "Skip any log written in the last 7 days (30 days for setup and updater logs) and every log from the current day, so Get help > Collect logs still works.",
                "Treat a sharing violation on the newest .odl or .aodl of a folder as a skip, not a failure; never stop or kill OneDrive.exe, OneDriveStandaloneUpdater.exe or FileCoAuth.exe for this vector.",
                "Test for locks with CreateFile and dwShareMode = 0 before moving; ERROR_SHARING_VIOLATION means skip.",
                "Never touch %LOCALAPPDATA%\\Microsoft\\OneDrive\\settings (the sync database; removing it forces a full re-scan), ObfuscationStringMap.txt, *.otc, *.session, UserTelemetryCache.otc.session or SyncDiagnostics.log.",
                "Match only the listed extensions; a bare wildcard in logs or setup\\logs is never used.",
                "Enumerate every profile from ProfileList when elevated; logs of users who are not signed in are unlocked. Skip the %PROGRAMDATA%\\Microsoft OneDrive\\setup\\logs path when not elevated.",
                "Multiple business tenants create Business1..BusinessN folders; all of them are covered by the Business* template.",
                "apps.logs covers %LOCALAPPDATA%\\*\\*\\logs but not the .odl* extensions; this vector is the refinement, do not count the same file twice.",
                "Report the finding only when the eligible total is over 200 MB."
            },
            ProtectedLocation = false, Quick = true, ItemNoun = "log file",
            Detector = new PathsDetector(new[]
            {
                new PathSpec(@"%LOCALAPPDATA%\Microsoft\OneDrive\logs\Personal", MinAgeDays: 7, Extensions: new[] { "odl", "odlgz", "odlsent", "aodl" }),
                new PathSpec(@"%LOCALAPPDATA%\Microsoft\OneDrive\logs\Business*", MinAgeDays: 7, Extensions: new[] { "odl", "odlgz", "odlsent", "aodl" }),
                new PathSpec(@"%LOCALAPPDATA%\Microsoft\OneDrive\logs\Common", MinAgeDays: 7, Extensions: new[] { "odl", "odlgz", "odlsent", "aodl" }),
                new PathSpec(@"%LOCALAPPDATA%\Microsoft\OneDrive\setup\logs", MinAgeDays: 30, Extensions: new[] { "log", "txt" },
                    ExcludePatterns: new[] { "ObfuscationStringMap.txt", "SyncDiagnostics.log", "*.session" }),
                new PathSpec(@"%LOCALAPPDATA%\Microsoft\OneDrive\StandaloneUpdater\logs", MinAgeDays: 30, Extensions: new[] { "log", "txt" },
                    ExcludePatterns: new[] { "ObfuscationStringMap.txt", "SyncDiagnostics.log", "*.session" }),
                new PathSpec(@"%PROGRAMDATA%\Microsoft OneDrive\setup\logs", MinAgeDays: 30, Extensions: new[] { "log" }),
            }),
            Remediator = new QuarantineRemediator(), BaseConfidence = 85
        },
        new()
        {
            Id = "runaways.reset-leftovers", Name = "Windows Update reset leftovers",
            Description = "Microsoft's \"reset Windows Update components\" steps rename SoftwareDistribution, DataStore and Download to .bak or .old " +
                          "and never say to delete them, so repair attempts leave 200 MB to 5 GB folders behind, sometimes several copies. Only " +
                          "leftovers under Windows\\SoftwareDistribution are listed; catroot2.old under System32 is reported only and never touched. " +
                          "Removing a leftover means you can no longer roll back that repair by renaming the folder back; the live folders are untouched.",
            Domain = BloatDomain.Runaways, Tool = "Same-volume move of the whole leftover folder into the vault (no takeown or icacls under Windows)",
            Mode = BloatMode.Guided, Tier = RiskTier.Medium, RequiresElevation = true, Reversible = true,
            Undo = "Restore the folder from the vault; to roll back a reset, stop wuauserv and bits, rename the folder back, start the services again.",
            Consent = "After this you will no longer be able to roll back a previous Windows Update repair by restoring the old SoftwareDistribution folder; the live folder is untouched.",
            RestorePoint = RestorePointMode.None, Remediation = BloatRemediation.Guided,
            TypicalMinBytes = 200L * 1024 * 1024, TypicalMaxBytes = 6L * 1000 * 1024 * 1024,
            Frequency = Frequency.Occasional,
            OsVersions = "Windows 10 22H2 and Windows 11 24H2/25H2 (identical reset procedure)",
            Sources = new[] { "https://learn.microsoft.com/en-us/troubleshoot/windows-client/installing-updates-features-roles/additional-resources-for-windows-update" },
            Icon = "archive-restore",
            Guide = new GuideSpec(
                Summary: "Leftover copies of the Windows Update folders from a past repair. Once Windows Update has installed something successfully " +
                             "since the repair, the copies serve no purpose and can go.",
                Steps: new[]
                {
                    "Confirm the repair worked: Settings > Windows Update shows a recent successful install (or event 19 in Microsoft-Windows-WindowsUpdateClient/Operational is newer than the leftover).",
                    "Check that the live C:\\Windows\\SoftwareDistribution folder exists and that the leftover has not been written to for at least 7 days.",
                    "From an elevated prompt, move the leftover folder to the vault (or delete it) with the commands below; never change ownership or permissions on the live folders.",
                    "catroot2.old or catroot2.bak under System32 are shown for information only: remove them yourself from an elevated prompt if you no longer need the rollback."
                },
                Commands: new[]
                {
                    "dir /ad \"%WINDIR%\\SoftwareDistribution*\" \"%WINDIR%\\SoftwareDistribution\\DataStore*\" \"%WINDIR%\\SoftwareDistribution\\Download*\"",
                    "wevtutil qe Microsoft-Windows-WindowsUpdateClient/Operational /q:\"*[System[(EventID=19)]]\" /c:1 /rd:true /f:text",
                    "rd /s /q \"%WINDIR%\\SoftwareDistribution.bak\""
                },
                DocsUrl: "https://learn.microsoft.com/en-us/troubleshoot/windows-client/installing-updates-features-roles/additional-resources-for-windows-update",
                Warning: "A leftover is the only way to roll back that repair; keep it while Windows Update is still failing."),
            Detector = new PathsDetector(new[]
            {
                new PathSpec(@"%WINDIR%\SoftwareDistribution.old*", true, 0, null, null, null, 0L, true, false),
                new PathSpec(@"%WINDIR%\SoftwareDistribution.bak*", true, 0, null, null, null, 0L, true, false),
                new PathSpec(@"%WINDIR%\SoftwareDistribution\DataStore.bak*", true, 0, null, null, null, 0L, true, false),
                new PathSpec(@"%WINDIR%\SoftwareDistribution\Download.bak*", true, 0, null, null, null, 0L, true, false),
                new PathSpec(@"%WINDIR%\SoftwareDistribution\Download.old*", true, 0, null, null, null, 0L, true, false),
            }),
            EdgeCases = new[]
            {
                "Match only directories whose parent is exactly %WINDIR% or %WINDIR%\\SoftwareDistribution and whose name matches ^(SoftwareDistribution|DataStore|Download)([._-]?(old|bak|backup)\\d*)+$ case-insensitively; never sweep arbitrary *.old folders under Windows.",
                "Skip any leftover that is a reparse point (junctions created by imaging tools).",
                "Offer removal only when the newest LastWriteTime inside the leftover and the CreationTime of the live %WINDIR%\\SoftwareDistribution are both older than 7 days and a WindowsUpdateClient/Operational event 19 is more recent than that.",
                "Report catroot2.old and catroot2.bak under System32 (enumerated via Sysnative) as size only; never touch System32.",
                "Do not confuse %SYSTEMDRIVE%\\Windows.old (windows.old rule) with these folders.",
                "Never run takeown or icacls under %WINDIR%; a move must be a same-volume rename without MOVEFILE_COPY_ALLOWED."
            },
            ProtectedLocation = false, Quick = true, SystemDriveOnly = true, ItemNoun = "leftover folder",
            BaseConfidence = 60
        },
    };
}
