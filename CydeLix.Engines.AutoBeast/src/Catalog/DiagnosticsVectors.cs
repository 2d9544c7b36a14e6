/*
 * Builds a fixed, read-only catalog of cleanup definitions for diagnostic leftovers: crash and
 * live kernel dumps, application and service logs, service temp folders, and event log files. Each
 * entry pairs user-facing text (description, consent, undo, edge cases) with a detector that finds
 * candidate files. Automatic entries also carry a remediator that moves files to the vault. Guided
 * entries set the remediator and MinAggressiveness to null and carry a GuideSpec of steps and
 * commands instead. The list is built once by a static property initializer and shares two
 * documentation reference constants, so callers have no setup or call order to follow.
 */
using CydeLix.Core.Settings;

namespace CydeLix.Engines.AutoBeast.Catalog;

/// <summary>
/// Diagnostic artifacts vault-first (Domain.Diagnostics): crash, memory, event and support dumps on disk.
/// </summary>
internal static class DiagnosticsVectors
{
    /// <summary>
    /// Documentation reference for the Windows disk cleanup tool. It is reused in the Sources of
    /// four entries: the memory dump, live kernel dumps, Defender traces and service temp folders.
    /// Changing it changes all four.
    /// </summary>
    private const string Cleanmgr = "https://learn.microsoft.com/en-us/windows-server/administration/windows-commands/cleanmgr";
    /// <summary>
    /// Documentation reference for the event log command-line tool. It is used twice in each of the
    /// two event log entries: once in Sources and once as the GuideSpec reference argument. Editing
    /// it updates all four places.
    /// </summary>
    private const string Wevtutil = "https://learn.microsoft.com/en-us/windows-server/administration/windows-commands/wevtutil";

    /// <summary>
    /// Getter-only auto-property with an initializer, so the ten definitions are built once when
    /// the type is first used, and every read returns that same list. Three entries are guided:
    /// server workloads, event log channels and archived event logs. The other seven are automatic.
    /// Sizes are written in MiB with a shift by 20; for example, 32000L &lt;&lt; 20 = 32000 ×
    /// 1,048,576 = 33,554,432,000 bytes. The L suffix matters: in 32-bit int arithmetic that
    /// product would exceed int.MaxValue (2,147,483,647).
    /// </summary>
    public static IReadOnlyList<VectorDefinition> All { get; } = new List<VectorDefinition>
    {
        new()
        {
            // Ids must be unique across the catalog. For cleaner-rule entries, keep CleanerRuleId
            // and the strings passed to CleanerRuleDetector and CleanerRuleRemediator identical,
            // here "windows.minidump"; a mismatch would measure one rule and act through another.
            // Entries that quarantine files pass their locking process names both to
            // QuarantineRemediator and to LockingProcesses, so edit both lists together.
            // SystemDriveOnly keeps this entry to the system volume; the edge cases explain why:
            // the vault move is meant to be a same-volume rename, not a multi-GB copy.
            Id = "dumps.memory-dmp",
            Name = "Kernel memory dump (MEMORY.DMP)",
            Description = "After a blue screen Windows writes the dump named by CrashControl\\DumpFile, by default C:\\Windows\\MEMORY.DMP: hundreds of MB for a kernel dump, up to the size of installed RAM for a complete dump, and only the next crash overwrites it. The Cleaner's system memory dumps rule moves it (with Minidump and LiveKernelReports) to the vault. If the crash-dump type is complete or kernel, switching CrashDumpEnabled to automatic (7) keeps future dumps small; that change is shown, never written. Needs administrator rights.",
            Domain = BloatDomain.Diagnostics,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Medium,
            MinAggressiveness = SafetyTier.Balanced,
            Remediation = BloatRemediation.CleanerRule,
            RequiresElevation = true,
            Reversible = true,
            RestorePoint = RestorePointMode.Recent,
            SystemDriveOnly = true,
            Undo = "Vault restore: the dump goes back to its original path through the Cleaner's system memory dumps entry (a same-volume move, so it costs no extra space until the vault is purged).",
            TypicalMinBytes = 0,
            TypicalMaxBytes = 32000L << 20,
            Consent = "After this you will no longer be able to analyze the saved crash dump (MEMORY.DMP) from your last blue screen. Future crashes still create a new one.",
            Sources = new[]
            {
                "https://learn.microsoft.com/en-us/windows-hardware/drivers/debugger/automatic-memory-dump",
                "https://learn.microsoft.com/en-us/troubleshoot/windows-server/performance/memory-dump-file-options",
                Cleanmgr,
            },
            CleanerRuleId = "windows.minidump",
            Icon = "skull",
            Detector = new CleanerRuleDetector("windows.minidump"),
            Remediator = new CleanerRuleRemediator("windows.minidump"),
            LockingProcesses = new[] { "werfault", "werfaultsecure" },
            BaseConfidence = 60,
            Frequency = Frequency.Common,
            OsVersions = "Windows 10 22H2 and Windows 11 24H2/25H2; automatic dump (7) is the client default",
            EdgeCases = new[]
            {
                "Skip at balanced when MEMORY.DMP was written in the last 30 days; skip at aggressive when it was written in the last 7 days",
                "Skip when HKLM\\SYSTEM\\CurrentControlSet\\Control\\CrashControl\\AlwaysKeepMemoryDump is 1; show the file and offer a guided move only",
                "Resolve DumpFile from CrashControl (REG_EXPAND_SZ, may point at another volume); route to the guided path when the dump is not on the vault's volume (a rename would become a multi-GB copy)",
                "Skip while WerFault.exe or WerFaultSecure.exe holds the file (post-boot upload)",
                "Never touch DedicatedDumpFile or DumpStack.log.tmp",
                "Show the crash-dump type (CrashDumpEnabled 1 complete, 2 kernel, 3 small, 7 automatic; 1 with FilterPages=1 is active) and offer the switch to 7 as a guided step through SystemPropertiesAdvanced.exe > Startup and Recovery; store CrashDumpEnabled, FilterPages and DumpFile before any change; reboot to apply",
                "The cleanmgr 'System error memory dump files' handler covers only %WINDIR%\\*.dmp non-recursively and never a redirected DumpFile; it is not used",
                "Windows removes automatic dumps itself when free space drops below 25 GB unless AlwaysKeepMemoryDump is 1",
                "A multi-GB vault entry is the first thing an over-budget vault asks you to purge; the rule keeps the move on the same volume",
            },
            Quick = true,
            ItemNoun = "memory dump",
        },
        new()
        {
            Id = "dumps.livekernelreports",
            Name = "Live kernel dumps from Task Manager",
            Description = "Windows Error Reporting captures kernel snapshots without a crash when a watchdog, USB, network, hardware-error or power timeout fires and keeps them under C:\\Windows\\LiveKernelReports at 100 MB to 2 GB each; the Cleaner's system memory dumps rule moves those to the vault. Live kernel dumps you created yourself from Task Manager land under your profile and are deliberate support material, so they are moved only in aggressive mode and only when older than 30 days.",
            Domain = BloatDomain.Diagnostics,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Low,
            MinAggressiveness = SafetyTier.Aggressive,
            Remediation = BloatRemediation.Quarantine,
            RequiresElevation = false,
            Reversible = true,
            RestorePoint = RestorePointMode.Recent,
            Undo = "Vault restore: the dump goes back to the Task Manager LiveKernelDumps folder.",
            TypicalMinBytes = 0,
            TypicalMaxBytes = 4000L << 20,
            Consent = "After this you will no longer be able to send or analyze live kernel dumps (hang and watchdog snapshots) you created from Task Manager more than 30 days ago.",
            Sources = new[]
            {
                "https://learn.microsoft.com/en-us/windows/win32/wer/wer-settings#fulllivekernelreports-subkey",
                "https://learn.microsoft.com/en-us/windows-hardware/drivers/debugger/kernel-live-dump-code-reference",
                Cleanmgr,
            },
            Icon = "activity",
            Detector = new PathsDetector(new[]
            {
                new PathSpec(@"%LOCALAPPDATA%\Microsoft\Windows\TaskManager\LiveKernelDumps", false, 30, new[] { "dmp" }),
            }),
            Remediator = new QuarantineRemediator(false, LockingProcesses: new[] { "werfault", "werfaultsecure" }),
            LockingProcesses = new[] { "werfault", "werfaultsecure" },
            BaseConfidence = 75,
            Frequency = Frequency.Common,
            OsVersions = "Task Manager live kernel dumps are Windows 11 only; LiveKernelReports exists on Windows 10 22H2 and Windows 11 24H2/25H2",
            EdgeCases = new[]
            {
                @"%WINDIR%\LiveKernelReports (WATCHDOG, NDIS, USBHUB3, USBXHCI, PoW32kWatchdog, PDC, WHEA buckets) is carried by the windows.minidump rule through dumps.memory-dmp; never list it here as well (double count)",
                "Skip a dump written in the last 15 minutes (written to a partial file, then renamed) and any file failing an exclusive-open probe (WerFault upload in progress)",
                @"Skip any .dmp referenced by a pending entry under %PROGRAMDATA%\Microsoft\Windows\WER\ReportQueue",
                "Skip files whose extension is not .dmp",
                @"When the windows.minidump rule is hardened, resolve the reports root from HKLM\SYSTEM\CurrentControlSet\Control\CrashControl\LiveKernelReports\LiveKernelReportsPath (NT path) and apply a 7-day gate to the LiveKernelReports buckets",
                @"Offer the FullLiveReportsMax cap (HKLM\SYSTEM\CurrentControlSet\Control\CrashControl\FullLiveKernelReports\FullLiveReportsMax, REG_DWORD, default 1, 0 disables live dumps on 1803+) as a guided step with the previous value stored (delete it on undo when it was absent); never write DisableLiveKernelReports",
                "Tell you which bucket keeps recurring: USBHUB3 means a USB device or driver problem",
                "Multi-GB files: a same-volume vault move costs no space but counts against the vault quota",
            },
            Quick = true,
            ItemNoun = "live kernel dump",
        },
        new()
        {
            Id = "logs.generic-app-logs",
            Name = "Aged application log files",
            Description = "Rotated log files inside folders named logs under your AppData, through the Cleaner's application logs rule, keeping the newest file in every folder. Database journals that look like logs (ESE edb*.log, SQLite -wal/-shm, LevelDB) and chat clients that store conversation history as log files must be left alone, and .txt, .old and machine-wide ProgramData logs belong to aggressive mode only because they can hold your history or application state. Check the preview before you continue.",
            Domain = BloatDomain.Diagnostics,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Medium,
            MinAggressiveness = SafetyTier.Balanced,
            Remediation = BloatRemediation.CleanerRule,
            RequiresElevation = false,
            Reversible = true,
            RestorePoint = RestorePointMode.Recent,
            Undo = "Vault restore through the Cleaner's application logs entry; every file goes back to its original path.",
            TypicalMinBytes = 20L << 20,
            TypicalMaxBytes = 3000L << 20,
            Consent = "After this you will no longer have log-style files (.log, and in aggressive mode .txt and .old) older than 30 days inside folders named logs for any application. Some chat programs keep conversation history in such folders; check the preview before you continue.",
            Sources = new[] { "community-known" },
            CleanerRuleId = "apps.logs",
            Icon = "scroll-text",
            Detector = new CleanerRuleDetector("apps.logs"),
            Remediator = new CleanerRuleRemediator("apps.logs"),
            LockingProcesses = Array.Empty<string>(),
            BaseConfidence = 55,
            Frequency = Frequency.VeryCommon,
            OsVersions = "Version-independent",
            EdgeCases = new[]
            {
                "Skip files written in the last 30 days at balanced (the rule's 7-day gate is too short for this entry) and always keep the newest file per folder",
                "Include *.txt, *.old and %PROGRAMDATA% log roots at aggressive only (ProgramData needs administrator rights); take *.txt only when the name matches ^(.*log.*|.*\\.log\\.\\d+)\\.txt$; *.jsonl, *.zip, *.gz and *.trace from the rule's pattern list are not part of this entry",
                @"Skip any folder (or parent folder) containing *.edb, *.jrs or *.chk (ESE: WebCache, Windows Search, Outlook, Mail, Windows Update DataStore), files named like ^(edb|E[0-9A-F]{2})(tmp|\d+)?\.log$ or ^res\d+\.log$ and *.jrs; deleting ESE transaction logs corrupts the store",
                "Skip SQLite sidecars (*-wal, *-shm, *-journal) and folders holding *.db, *.sqlite or *.ldb, and LevelDB folders (CURRENT, MANIFEST-*, *.ldb, LOG)",
                @"Skip %LOCALAPPDATA%\Microsoft\Windows\PowerShell, Packages\*\SystemAppData and chat, IRC, IM and game clients whose logs folder is user history (HexChat, mIRC, XChat, KVIrc, WeeChat, Pidgin/.purple, Trillian, Thunderbird ImapMail, Discord, Signal, .minecraft), and any logs folder whose file names look like dates or contact names rather than rotation patterns",
                "Skip reparse points, OneDrive placeholders (RECALL_ON_DATA_ACCESS) and any root that is not on a local fixed drive (GPO-redirected roaming %APPDATA%)",
                "Skip files that fail an exclusive-open probe; the owning application holds its live log",
                @"%WINDIR%\Temp\*.log and %LOCALAPPDATA%\Temp\Diagnostics belong to windows.temp.system / windows.temp.user, not to this entry",
                "PSReadLine ConsoleHost_history.txt is a privacy item, not space: informational",
                "Surface the top 5 applications by bytes so you can lower log verbosity at the source",
            },
            Quick = true,
            ItemNoun = "application log",
        },
        new()
        {
            Id = "defender.support-logs",
            Name = "Microsoft Defender support traces",
            Description = "Defender keeps trace binaries (MpWppTracing-*.bin), rotated MPLog and MPDetection logs, MpCmdRun.log and MpSigStub.log under ProgramData\\Microsoft\\Windows Defender\\Support, and copies of platform files under LocalCopy. Jalvarex moves the older MPLog copies and an oversized MpCmdRun.log to the vault; Disk Cleanup's own 'Windows Defender' handler is the official alternative for both folders but deletes without a vault. Protection History under Scans\\History is measured and reported only; it is never touched. Needs administrator rights.",
            Domain = BloatDomain.Diagnostics,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Low,
            MinAggressiveness = SafetyTier.Balanced,
            Remediation = BloatRemediation.Quarantine,
            RequiresElevation = true,
            Reversible = true,
            RestorePoint = RestorePointMode.Recent,
            Undo = "Vault restore of the moved log copies; Defender keeps writing new traces regardless.",
            TypicalMinBytes = 10L << 20,
            TypicalMaxBytes = 2000L << 20,
            Consent = "After this you will no longer be able to collect Defender's older diagnostic traces for a support case. Your Protection History and quarantined threats are not touched.",
            Sources = new[]
            {
                "https://learn.microsoft.com/en-us/defender-endpoint/collect-diagnostic-data",
                Cleanmgr,
            },
            Icon = "shield",
            Detector = new ProbeDetector(ProbeKind.DefenderLogs),
            Remediator = new ProbeRemediator(ProbeKind.DefenderLogs),
            LockingProcesses = new[] { "msmpeng", "mpcmdrun" },
            BaseConfidence = 75,
            Frequency = Frequency.VeryCommon,
            OsVersions = "Windows 10 22H2 and Windows 11 24H2/25H2 (the 'Windows Defender' handler verified on 25H2)",
            EdgeCases = new[]
            {
                "Skip files written in the last 24 hours and always keep the newest MPLog-*.log, even when Defender is passive and nothing is locked",
                "Skip any MpWppTracing-*.bin set whose newest member is under 24 hours old (sets are written as a group); apply the exclusive-open probe to every candidate (MsMpEng.exe holds the newest MPLog and the newest trace set)",
                "Never touch Scans\\History (Protection History, informational only), Scans\\History\\CacheManager, Scans\\History\\Store, Quarantine, Definition Updates or Platform: engine state",
                "Official alternative: the cleanmgr 'Windows Defender' handler (Folder = LocalCopy|Support, FileList *.*, recursive) deletes without a vault; offer MpCmdRun.exe -GetFiles first when a support case is open",
                "Aggressive fallback from the research: quarantine MpWppTracing-*.bin and MPLog-*.log older than 7 days that pass the lock probe",
                "A sharing violation is an open handle, not Tamper Protection; Tamper Protection does not block elevated deletion in Support/LocalCopy, so report locks accurately",
                "MpCmdRun.exe -RemoveDefinitions is not a space tool; never use it",
                "Skip the entry when Support and LocalCopy total under 20 MB",
            },
            Quick = true,
            ItemNoun = "Defender log",
            SystemDriveOnly = true,
        },
        new()
        {
            Id = "temp.serviceprofiles",
            Name = "Service account temp folders",
            Description = "The LocalService and NetworkService accounts have their own Temp folders under C:\\Windows\\ServiceProfiles, where WMI, Windows Installer, BITS, printing, Defender and Windows Update leave .tmp, .etl and installer logs that nothing purges; C:\\Windows\\SystemTemp holds scratch files from elevated installers. Files older than 7 days are moved to the vault. Some services keep licence or state files here, so .lic, .dat, .db and .json files and subfolders with unknown content are reported rather than moved. Needs administrator rights.",
            Domain = BloatDomain.Diagnostics,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Low,
            MinAggressiveness = SafetyTier.Balanced,
            Remediation = BloatRemediation.Quarantine,
            RequiresElevation = true,
            Reversible = true,
            RestorePoint = RestorePointMode.Recent,
            Undo = "Vault restore; a file the service has since recreated is reported as a conflict, not overwritten.",
            TypicalMinBytes = 1L << 20,
            TypicalMaxBytes = 2000L << 20,
            Consent = "After this you will no longer have the temporary scratch files that background services left behind more than 7 days ago. They are recreated as needed.",
            Sources = new[] { Cleanmgr, "community-known" },
            Icon = "folder-clock",
            Detector = new PathsDetector(new[]
            {
                new PathSpec(@"%WINDIR%\ServiceProfiles\LocalService\AppData\Local\Temp", true, MinAgeDays: 7,
                    ExcludePatterns: new[] { "*.lic", "*.dat", "*.db", "*.json" }),
                new PathSpec(@"%WINDIR%\ServiceProfiles\NetworkService\AppData\Local\Temp", true, MinAgeDays: 7,
                    ExcludePatterns: new[] { "*.lic", "*.dat", "*.db", "*.json" }),
                new PathSpec(@"%WINDIR%\SystemTemp", true, MinAgeDays: 7,
                    ExcludePatterns: new[] { "*.lic", "*.dat", "*.db", "*.json" }),
            }),
            Remediator = new QuarantineRemediator(true, LockingProcesses: new[] { "msiexec", "spoolsv" }),
            LockingProcesses = new[] { "msiexec", "spoolsv" },
            BaseConfidence = 70,
            Frequency = Frequency.VeryCommon,
            OsVersions = "ServiceProfiles Temp on all versions; %WINDIR%\\SystemTemp on Windows 10 2004+ and Windows 11 (detected by folder presence)",
            EdgeCases = new[]
            {
                @"Skip %WINDIR%\SystemTemp entirely while msiexec.exe or a setup process runs or a reboot is pending (Component Based Servicing\RebootPending or PendingFileRenameOperations present)",
                "Skip MSI*.tmp-* folders newer than the 7-day gate and files with FILE_ATTRIBUTE_SPARSE_FILE (MSI transaction files can be sparse or oversized; measure allocation size)",
                "Leave non-empty subfolders that contain anything other than *.tmp, *.etl or *.log in place and list them as informational (unknown service state: licensing agents such as Sentinel or FlexNet, print and scan drivers, backup agents)",
                "Skip files that fail an exclusive-open probe; Windows Update stages files under NetworkService Temp during downloads",
                @"Leave NetworkService\AppData\Local\Microsoft\Windows\DeliveryOptimization to the windows.deliveryoptimization rule; it lies outside these Temp roots",
                "windows.temp.system covers %WINDIR%\\Temp only, so there is no overlap with these roots",
                @"Detect %WINDIR%\SystemTemp by folder presence, not OS version",
                @"Name LocalService\Temp\TfsStore\Tfs_DAV (WebDAV cache) and MpCmdRun.log (Defender scheduled-scan log) in the preview",
                "The cleanmgr 'Temporary Files' handler deletes across many roots without a vault; it is a guided alternative for SystemTemp only and is never run from this entry",
            },
            Quick = true,
            ItemNoun = "temporary file",
            SystemDriveOnly = true,
        },
        new()
        {
            Id = "logs.server-workloads",
            Name = "IIS access logs and SQL Server error logs",
            Description = "IIS never deletes its per-site daily access logs or failed-request traces; SQL Server keeps ERRORLOG plus numbered older copies and system_health trace files, and LocalDB instances keep a per-user error.log. Jalvarex measures them and shows the way to cap them: log rollover and a scheduled deletion in IIS Manager, and SQL Server's own log cycling, which discards the oldest retained copy and is therefore shown and never run. Needs administrator rights.",
            Domain = BloatDomain.Diagnostics,
            Mode = BloatMode.Guided,
            Tier = RiskTier.Medium,
            // Guided only: no tool clears a running server in place, and logs a service needs during support must be kept.
            MinAggressiveness = null,
            Remediation = BloatRemediation.Guided,
            RequiresElevation = true,
            Reversible = false,
            Tool = "sqlcmd -S .\\<instance> -E -b -Q \"EXEC sp_cycle_errorlog; EXEC msdb.dbo.sp_cycle_agent_errorlog\"",
            Undo = "None for logs you remove by hand; cycling SQL Server logs permanently discards ERRORLOG.<NumErrorLogs>, and lowering NumErrorLogs deletes more on the next cycle.",
            RestorePoint = RestorePointMode.None,
            TypicalMinBytes = 0,
            TypicalMaxBytes = 20000L << 20,
            Consent = "After this you will no longer be able to analyze web-server access logs older than 30 days (visitor and request history, security investigations).",
            Sources = new[]
            {
                "https://learn.microsoft.com/en-us/iis/manage/provisioning-and-managing-iis/managing-iis-log-file-storage",
                "https://learn.microsoft.com/en-us/sql/relational-databases/system-stored-procedures/sp-cycle-errorlog-transact-sql",
            },
            Icon = "server",
            Detector = new PathsDetector(new[]
            {
                new PathSpec(@"%SYSTEMDRIVE%\inetpub\logs\LogFiles\W3SVC*", false, 30,
                    IncludePatterns: new[] { "u_ex*.log", "in*.log", "nc*.log" }),
                new PathSpec(@"%SYSTEMDRIVE%\inetpub\logs\FailedReqLogFiles\W3SVC*", false, 30,
                    Extensions: new[] { "xml", "xsl" }),
                new PathSpec(@"%PROGRAMFILES%\Microsoft SQL Server\MSSQL*.*\MSSQL\Log", false, 0,
                    IncludePatterns: new[] { "ERRORLOG.*", "SQLAGENT.*", "system_health_*.xel" }),
                new PathSpec(@"%LOCALAPPDATA%\Microsoft\Microsoft SQL Server Local DB\Instances\*", false, 0,
                    IncludePatterns: new[] { "error.log" }),
            }),
            Remediator = null,
            Guide = new GuideSpec(
                "IIS access logs and SQL Server error logs are shown, never removed automatically. Cap IIS logging in IIS Manager and let SQL Server cycle its own logs, with your DBA's consent.",
                new[]
                {
                    "IIS: open IIS Manager > the site > Logging, set a rollover schedule and log-file limits, and add a scheduled task that deletes access logs older than 30 days (Microsoft's log storage guidance). Today's file is held by HTTP.sys.",
                    "IIS: failed-request traces (FailedReqLogFiles) can be turned off per site when you are not debugging; older *.xml/*.xsl traces are safe to move to the vault yourself.",
                    "SQL Server: cycle the error logs from a sysadmin session with the command below; cycling permanently discards the oldest retained ERRORLOG.<NumErrorLogs>.",
                    "SQL Server: cap the number of retained logs with NumErrorLogs (6-99) under HKLM\\SOFTWARE\\Microsoft\\Microsoft SQL Server\\<InstanceId>\\MSSQLServer, via SSMS > SQL Server Logs > Configure or xp_instance_regwrite; note the previous value first.",
                    "LocalDB: an instance's error.log can be moved only while that instance is stopped (sqllocaldb stop <instance>).",
                    "Never delete ERRORLOG.* or system_health_*.xel by hand: the extended events session prunes its own files (max_rollover_files).",
                },
                new[]
                {
                    @"%WINDIR%\System32\inetsrv\appcmd.exe list site /config /xml",
                    "sqlcmd -S .\\<instance> -E -b -Q \"EXEC sp_cycle_errorlog; EXEC msdb.dbo.sp_cycle_agent_errorlog\"",
                    "sqllocaldb info",
                },
                null,
                "https://learn.microsoft.com/en-us/iis/manage/provisioning-and-managing-iis/managing-iis-log-file-storage",
                "Never cycle logs on a production server without the DBA's consent; the dropped ERRORLOG copy is the DBA's incident history. UNC or cross-volume IIS log folders are never touched by Jalvarex."),
            LockingProcesses = new[] { "w3wp", "inetinfo", "sqlservr", "sqlagent" },
            BaseConfidence = 60,
            Frequency = Frequency.Occasional,
            OsVersions = "IIS is an optional feature on Windows 10/11 and default on Windows Server; SQL Server 2016+ (x64) and LocalDB 2016+ layouts",
            EdgeCases = new[]
            {
                "Measure IIS only when the W3SVC service exists; resolve each site's log directory, logFormat and enabled flag from appcmd list site /config /xml or applicationHost.config (expanding %SystemDrive%) rather than assuming inetpub",
                "Match file names by format (W3C u_exYYMMDD[HH].log, IIS inYYMMDD.log, NCSA ncYYMMDD.log, central binary .ibl under LogFiles\\W3SVC); honor logFile enabled=false and centralLogFileMode",
                "Exclude today's IIS log (held by HTTP.sys; expect a sharing violation from a kernel handle)",
                "UNC or cross-volume IIS log directories are guided only; a vault move would copy",
                @"Measure SQL only when MSSQLSERVER or MSSQL$<instance> exists; resolve InstanceId from HKLM\SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL and the Log folder from the SQLArgN value prefixed -e (instance roots can be relocated)",
                "LocalDB error.log counts only when that instance's sqlservr.exe is absent",
                "Use the compressed size for IIS logs (often NTFS-compressed)",
                "SQL Server Express on developer machines with login-failure loops: cycle first, then reduce NumErrorLogs, both by you",
            },
            Quick = false,
            ItemNoun = "server log",
        },
        new()
        {
            Id = "eventlog.channel-clear",
            Name = "Windows event log channels",
            Description = "Every registered event channel keeps a circular .evtx file under C:\\Windows\\System32\\winevt\\Logs, growing in 64 KB chunks up to the channel's maximum (typically 258 files, 300 to 400 MB; Application and System around 5 MB each). Clearing a log frees only its current size, which then regrows, and it destroys troubleshooting and audit history, so Jalvarex shows sizes and explains; clearing is a per-channel decision you make in aggressive mode through wevtutil, with a saved backup copy. Needs administrator rights.",
            Domain = BloatDomain.Diagnostics,
            Mode = BloatMode.Guided,
            Tier = RiskTier.Medium,
            MinAggressiveness = null,
            Remediation = BloatRemediation.Guided,
            Tool = "wevtutil.exe cl <channel> /bu:<folder>\\<channel>-<yyyyMMdd>.evtx",
            RequiresElevation = true,
            Reversible = false,
            Undo = "Backup export only: open the saved .evtx in Event Viewer (Action > Open Saved Log). Records cannot be put back into the live channel.",
            Consent = "After this you will no longer be able to look back at events in the selected logs (application errors, driver failures, sign-ins) that happened before today, except by opening the saved backup copy. They cannot be put back into Event Viewer's live log.",
            RestorePoint = RestorePointMode.None,
            ProtectedLocation = true,
            TypicalMinBytes = 100L << 20,
            TypicalMaxBytes = 1500L << 20,
            Sources = new[] { Wevtutil },
            Icon = "list",
            Detector = new ProbeDetector(ProbeKind.EventLogs),
            Remediator = null,
            Guide = new GuideSpec(
                "Event logs are audit and troubleshooting history. Review per-channel sizes in Event Viewer; clear a channel only when you have decided you do not need its records, and keep the backup copy wevtutil writes.",
                new[]
                {
                    "Open Event Viewer (eventvwr.msc) and check the size and maximum of the channels that are largest here.",
                    @"To clear one channel with a backup, run the wevtutil cl command below from an administrator prompt; the backup path must end in .evtx.",
                    "To stop a channel from growing this large again, lower its maximum with wevtutil sl <channel> /ms:<bytes> (minimum 1048576, rounded to 64 KB) or in the channel's Properties.",
                    "Leave Security, ForwardedEvents, audit channels, channels set to archive when full, and any channel whose size or retention comes from Group Policy alone: a GPO refresh reverts the change and clearing Security writes audit event 1102.",
                    @"Never delete .evtx files under System32\winevt\Logs directly; the Event Log service owns them.",
                },
                new[]
                {
                    "wevtutil el",
                    "wevtutil gli <channel>",
                    @"wevtutil cl <channel> /bu:<folder>\<channel>-<yyyyMMdd>.evtx",
                    "wevtutil sl <channel> /ms:<bytes>",
                },
                null,
                Wevtutil,
                "Clearing a channel destroys its records; only the backup copy keeps them, and it cannot be loaded back into the live log. Domain-joined PCs: clearing Security is a compliance matter."),
            LockingProcesses = Array.Empty<string>(),
            BaseConfidence = 60,
            Frequency = Frequency.VeryCommon,
            OsVersions = "Identical on Windows 10 22H2 and Windows 11 24H2/25H2",
            EdgeCases = new[]
            {
                "Never clear automatically at any aggressiveness; conservative and balanced show per-channel sizes and open eventvwr.msc",
                "Exclude Security, ForwardedEvents, Microsoft-Windows-* audit channels, any channel with retention: true and any channel whose MaxSize or Retention is set by policy (HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\EventLog\\<log>) from the clear offer",
                @"Use the channel's logFileName from wevtutil gl (a '/' in a channel name is %4 in the file name) rather than deriving the file name; skip disabled Debug/Analytic channels (EventLogNotFoundException)",
                "Exclude Archive-*.evtx from the channel total; eventlog.archived-evtx owns them",
                @"Read HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\WINEVT\Channels\<name>\MaxSize for modern channels; Services\EventLog\<Log> covers classic logs only",
                "Report the reclaimable size as temporary unless the maximum is also lowered; files grow in 64 KB chunks",
                "Access denied (0x5) on some Microsoft-Windows-* channels is normal; report, do not retry",
                "Store the rounded /ms value reported by wevtutil gl after a change as the inverse; refuse the change on policy-owned channels",
            },
            Quick = true,
            ItemNoun = "event log",
            SystemDriveOnly = true,
        },
        new()
        {
            Id = "eventlog.archived-evtx",
            Name = "Auto-archived event logs",
            Description = "When a channel is set to archive the log when full instead of overwriting, the Event Log service renames each full log to Archive-<channel>-<timestamp>.evtx and starts a new one, forever. A 20 MB Security log on a busy or audit-heavy machine archives every few days and quietly consumes tens of GB. These are audit records under System32, so Jalvarex shows them and explains which channel produces them; it can show the retention change with an exact inverse, and it never removes existing archives. Needs administrator rights.",
            Domain = BloatDomain.Diagnostics,
            Mode = BloatMode.Guided,
            Tier = RiskTier.Medium,
            MinAggressiveness = null,
            Remediation = BloatRemediation.Guided,
            Tool = "wevtutil.exe sl <channel> /rt:false /ab:false",
            RequiresElevation = true,
            Reversible = true,
            Undo = "For the setting: wevtutil sl <channel> /rt:<previous> then /ab:<previous>, replaying the values wevtutil gl reported before the change. Archive files are moved or deleted by you, not by Jalvarex.",
            Consent = "After this you will no longer keep archived copies of full event logs (most often the Security audit log); new events will overwrite the oldest ones instead. Existing archive files are not removed by this action.",
            RestorePoint = RestorePointMode.None,
            ProtectedLocation = true,
            TypicalMinBytes = 0,
            TypicalMaxBytes = 50000L << 20,
            Sources = new[] { Wevtutil },
            Icon = "archive",
            Detector = new PathsDetector(new[]
            {
                new PathSpec(@"%WINDIR%\System32\winevt\Logs", false, 0, IncludePatterns: new[] { "Archive-*.evtx" }),
            }),
            Remediator = null,
            Guide = new GuideSpec(
                "Archived event logs are closed audit files. Decide with your compliance owner whether they may go, move or delete them yourself, and switch the channel back to overwriting so no new archives appear.",
                new[]
                {
                    "Check which channel produces the archives: the file name carries the channel (Archive-<channel>-<timestamp>.evtx; %4 stands for '/').",
                    @"Confirm the channel's retention with wevtutil gl <channel> (retention: true, autoBackup: true) and whether Group Policy sets it (HKLM\SOFTWARE\Policies\Microsoft\Windows\EventLog\<log>). A policy-owned channel reverts on the next refresh; change it in the policy instead.",
                    "To stop future archiving, set the channel to overwrite events as needed: Event Viewer > channel Properties, or the wevtutil sl command below. Note the previous retention and autoBackup values first; the inverse is /rt first, then /ab.",
                    "Move or delete the existing Archive-*.evtx files yourself (Jalvarex opens the folder); they are closed files and can be kept on another drive if a compliance regime or a SIEM agent expects them.",
                },
                new[]
                {
                    "wevtutil gl <channel>",
                    "wevtutil sl <channel> /rt:false /ab:false",
                    @"explorer.exe /select,%WINDIR%\System32\winevt\Logs",
                },
                null,
                Wevtutil,
                "Archive-Security-* files on domain-joined machines are a compliance matter; once archiving stops, new audit events overwrite older ones."),
            LockingProcesses = Array.Empty<string>(),
            BaseConfidence = 65,
            Frequency = Frequency.Occasional,
            OsVersions = "Windows 10 22H2 and Windows 11 24H2/25H2 (same Event Log service behaviour)",
            EdgeCases = new[]
            {
                @"Never move or delete Archive-*.evtx automatically; they stay guided for compliance reasons",
                "Skip the newest archive when it was written in the last minute (rename window)",
                @"Decode %4 to '/' in the channel part of the name before grouping; confirm the archiving channel via wevtutil gl (retention: true, autoBackup: true) or EventLogConfiguration.LogMode == AutoBackup; AutoBackupLogFiles lives under Services\EventLog\<Log> for classic logs and WINEVT\Channels\<name> for modern channels",
                @"Do not offer the setting change when HKLM\SOFTWARE\Policies\Microsoft\Windows\EventLog\<log>\Retention or AutoBackupLogFiles is policy-set",
                "Replay the inverse in the order /rt then /ab (/ab:true requires /rt:true)",
                "Third-party SIEM agents may forward and then expect archives to exist",
            },
            Quick = true,
            ItemNoun = "archived event log",
            SystemDriveOnly = true,
        },
        new()
        {
            Id = "logs.setupapi-archives",
            Name = "SetupAPI device-install log archives",
            Description = "Windows logs device installs to C:\\Windows\\inf\\setupapi.dev.log and app installs to setupapi.app.log, and rotates them into timestamped copies that are never pruned. The archives are moved to the vault; the live logs, driver INF files and their folders are never touched. Needs administrator rights.",
            Domain = BloatDomain.Diagnostics,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Safe,
            MinAggressiveness = SafetyTier.Balanced,
            Remediation = BloatRemediation.Quarantine,
            RequiresElevation = true,
            Reversible = true,
            RestorePoint = RestorePointMode.Recent,
            Undo = @"Vault restore; each archive goes back to C:\Windows\inf by a same-volume move.",
            TypicalMinBytes = 2L << 20,
            TypicalMaxBytes = 300L << 20,
            Consent = "After this you will no longer be able to review driver installation logs older than the current file, used to troubleshoot past device setup failures.",
            Sources = new[]
            {
                "https://learn.microsoft.com/en-us/windows-hardware/drivers/install/setupapi-text-logs",
                "https://learn.microsoft.com/en-us/windows-hardware/drivers/install/setting-setupapi-logging-levels",
            },
            Icon = "file-clock",
            Detector = new PathsDetector(new[]
            {
                new PathSpec(@"%WINDIR%\inf", false, 1, IncludePatterns: new[] { "setupapi.dev.????????_??????.log", "setupapi.app.????????_??????.log" }),
            }),
            Remediator = new QuarantineRemediator(false, LockingProcesses: new[] { "drvinst" }),
            LockingProcesses = new[] { "drvinst" },
            BaseConfidence = 85,
            Frequency = Frequency.Common,
            OsVersions = "Windows 10 22H2 and Windows 11 24H2/25H2 (auto-rotation verified on 25H2)",
            EdgeCases = new[]
            {
                "Never touch setupapi.dev.log, setupapi.app.log, *.inf, *.pnf or any INF subfolder; the *.inf and *.pnf count in %WINDIR%\\inf must be unchanged after the step",
                @"Match archives by the strict name ^setupapi\.(dev|app)\.\d{8}_\d{6}\.log$ only; do not widen the allowlist (legacy .ev1/.ev2/.ev3 and .bak variants do not exist on modern builds)",
                "Skip archives written in the last 24 hours or failing an exclusive-open probe (rotation writes a new archive while drvinst.exe runs)",
                @"setupapi.upgrade.log, setupapi.offline.log and setupapi.setup.log are aggressive-only, 30 days old and only while Windows.old is absent; they are not part of this entry's automatic set",
                "Confirm the vault is on the system volume: on 24H2+ %WINDIR%\\inf is under the servicing ACL and MoveFileEx works elevated only as a same-volume rename",
            },
            Quick = true,
            ItemNoun = "SetupAPI log archive",
            SystemDriveOnly = true,
        },
        new()
        {
            Id = "apps.teams.logs",
            Name = "Microsoft Teams diagnostic logs",
            Description = "New Teams writes rotating MSTeams_<timestamp>.log files and performance logs under its package folder; classic Teams leaves logs.txt, old_logs_*.txt, media-stack and skylib .blog files under AppData\\Roaming and installer logs under AppData\\Local. Logs older than 7 days are moved to the vault, keeping the newest file in each folder. The Teams cache rule covers caches, not these logs.",
            Domain = BloatDomain.Diagnostics,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Safe,
            MinAggressiveness = SafetyTier.Balanced,
            Remediation = BloatRemediation.Quarantine,
            RequiresElevation = false,
            Reversible = true,
            RestorePoint = RestorePointMode.Recent,
            Undo = "Vault restore; each log goes back to its Teams folder.",
            TypicalMinBytes = 10L << 20,
            TypicalMaxBytes = 1500L << 20,
            Consent = "After this you will no longer be able to send Teams diagnostic logs older than 7 days to your IT helpdesk.",
            Sources = new[] { "https://learn.microsoft.com/en-us/microsoftteams/log-files" },
            Icon = "message-square",
            Detector = new PathsDetector(new[]
            {
                new PathSpec(@"%LOCALAPPDATA%\Packages\MSTeams_8wekyb3d8bbwe\LocalCache\Microsoft\MSTeams\Logs", false, 7, new[] { "log" }),
                new PathSpec(@"%LOCALAPPDATA%\Packages\MSTeams_8wekyb3d8bbwe\LocalCache\Microsoft\MSTeams\PerfLogs", false, 7, new[] { "log", "etl", "txt" }),
                new PathSpec(@"%LOCALAPPDATA%\Packages\MicrosoftTeams_8wekyb3d8bbwe\LocalCache\Microsoft\MSTeams\Logs", false, 7, new[] { "log" }),
                new PathSpec(@"%APPDATA%\Microsoft\Teams", false, 7, IncludePatterns: new[] { "logs.txt", "old_logs_*.txt" }),
                new PathSpec(@"%APPDATA%\Microsoft\Teams\media-stack", false, 7, Extensions: new[] { "blog" }),
                new PathSpec(@"%APPDATA%\Microsoft\Teams\skylib", false, 7, Extensions: new[] { "blog" }),
                new PathSpec(@"%LOCALAPPDATA%\Microsoft\Teams", false, 30, IncludePatterns: new[] { "SquirrelSetup.log" }),
                new PathSpec(@"%LOCALAPPDATA%\SquirrelTemp\SquirrelSetup.log", false, 30),
            }),
            Remediator = new QuarantineRemediator(false, LockingProcesses: new[] { "ms-teams", "teams" }),
            LockingProcesses = new[] { "ms-teams", "teams" },
            BaseConfidence = 85,
            Frequency = Frequency.Common,
            OsVersions = "Version-independent; classic Teams mostly survives on Windows 10 22H2 machines",
            EdgeCases = new[]
            {
                "Always keep the newest log file per folder",
                "Skip the entry when the Logs total is under 20 MB (new Teams caps its own rotation)",
                @"Skip files failing an exclusive-open probe while ms-teams.exe or Teams.exe runs",
                @"Offer 'collect logs first' through the in-app collector (Settings > Collect logs, or Ctrl+Alt+Shift+1) so logs for IT are preserved; those bundles land in Downloads, which is never included",
                @"SquirrelSetup.log only when classic Teams is uninstalled (%LOCALAPPDATA%\Microsoft\Teams\Update.exe absent) or the file is older than 30 days",
                "Treat a package id as present only when its folder exists (MSTeams_ is current, MicrosoftTeams_ the retired consumer app); a missing PerfLogs folder is 0, not an error",
                "Never wildcard an app folder; PerfLogs is limited to *.log, *.etl and *.txt",
                @"If classic Teams is uninstalled, %APPDATA%\Microsoft\Teams belongs to the leftovers rule, excluding Backgrounds\Uploads (your uploaded background images)",
                "The apps.teams.cache rule covers EBWebView and tmp caches only; no overlap",
            },
            Quick = true,
            ItemNoun = "Teams log",
        },
    };
}
