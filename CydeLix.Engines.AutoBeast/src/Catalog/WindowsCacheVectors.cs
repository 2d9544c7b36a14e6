
/*
 * Declares a fixed catalog of ten cleanup entries for Windows and per-user cache locations. Each
 * entry is a VectorDefinition built once in a static list initializer and read through All. Each
 * entry pairs a detector (a probe kind, a set of path specs, or a composite of both) with one of
 * two remedies: a GuideSpec of manual steps and prepared commands, or, for the three Auto entries,
 * a remediator. Each entry also carries display and consent texts, risk tier, elevation and
 * restore-point settings, and a typical size range. The only shared state is five path-prefix
 * constants, which the path specs of two entries build their folders from by string interpolation.
 */
namespace CydeLix.Engines.AutoBeast.Catalog;

/// <summary>
/// The Windows caches and profile caches domain: ordinary per-user caches that never get cleaned and routinely grow to GBs. Every finding here is
/// live-aware: Windows Search owns a database it rebuilds itself, SYSTEM profile caches are owned by live services, the Defender history is owned by
/// MsMpEng, the WinINet databases are open by the shell, activity history is a database a service owns, the notification database has a guided reset,
/// and the font cache service holds its files open.
/// </summary>
internal static class WindowsCacheVectors
{
    /// <summary>
    /// Local application-data folder of the SYSTEM account's profile under System32, with the
    /// %WINDIR% token left unexpanded in the string. The service-profile web cache entry appends
    /// three subfolders to it: INetCache\IE, WebCache and Temp. Because the folder sits under
    /// System32, a 32-bit process reading it is subject to WOW64 file-system redirection. That is
    /// why the same entry's edge cases ask for Sysnative or disabled redirection.
    /// </summary>
    private const string SysProfile = @"%WINDIR%\System32\config\systemprofile\AppData\Local";
    /// <summary>
    /// The SysWOW64 counterpart of the SYSTEM profile. Only its INetCache\IE subfolder is listed,
    /// as a path spec of its own next to the System32 one. Per that entry's edge cases, the two
    /// profiles are different folders and a missing SysWOW64 folder counts as zero.
    /// </summary>
    private const string Wow64Profile = @"%WINDIR%\SysWOW64\config\systemprofile\AppData\Local";
    /// <summary>
    /// LocalService profile root, extended by the service-profile web cache entry with the same
    /// three subfolders as the SYSTEM profile. The font cache entry names this profile only in its
    /// texts and measures through ProbeKind.FontCache, so editing this constant does not move what
    /// that entry measures.
    /// </summary>
    private const string LocalServiceProfile = @"%WINDIR%\ServiceProfiles\LocalService\AppData\Local";
    /// <summary>
    /// NetworkService profile root, extended with INetCache\IE, WebCache and Temp. Its
    /// DeliveryOptimization folder lies under the same root, and the edge cases exclude it. Because
    /// the path specs point at those three subfolders rather than at the root, that folder stays
    /// outside the measured set; pointing a spec at the root would pull it in.
    /// </summary>
    private const string NetworkServiceProfile = @"%WINDIR%\ServiceProfiles\NetworkService\AppData\Local";
    /// <summary>
    /// Per-user INetCache root, used only by the WinINet cache entry. That entry appends six
    /// subfolders: the three browser-cache folders carry an age of 1, and the three Office temp
    /// folders carry 7, matching the seven days stated in its consent and guide texts.
    /// WebCacheV01.dat does not live under this root. It is measured by the "webcache"
    /// database-sidecar probe that sits beside these path specs in the same CompositeDetector.
    /// </summary>
    private const string INetCache = @"%LOCALAPPDATA%\Microsoft\Windows\INetCache";

    /// <summary>
    /// Built once, on first use of the class, as a List exposed read-only; entries keep the order
    /// written here. Sizes are mebibytes times 1024 * 1024 with an L suffix, so the product is a
    /// long. For example, 50000L * 1024 * 1024 = 52,428,800,000 bytes, which exceeds int.MaxValue
    /// (2,147,483,647) and would not compile as an int constant. The three Mode = Auto entries each
    /// set MinAggressiveness, a Remediator and a non-None RestorePoint. The seven Guided entries
    /// each set Remediation = Guided, a GuideSpec and RestorePoint None.
    /// </summary>
    public static IReadOnlyList<VectorDefinition> All { get; } = new List<VectorDefinition>
    {
        new()
        {
            // Ids are dotted lowercase keys, and all ten are distinct in this list. This first
            // entry names no folder of its own and relies entirely on ProbeKind.SearchIndex. Three
            // later entries share ProbeKind.DatabaseSidecars and differ only by its string
            // argument: "webcache", "activities" and "wpn". In verbatim strings a doubled quote
            // yields one quote character, which keeps the spaced registry key quoted in the reg
            // add command. Non-verbatim strings elsewhere spell one backslash as \\, so text moved
            // between the two forms must be re-escaped. The bitmap-cache entry repeats its
            // LockingProcesses names inside its QuarantineRemediator, so the two lists must be
            // kept in step.
            Id = "windows.search.index",
            Name = "Windows Search index",
            Description = "The Windows Search catalog: Windows.edb on Windows 10, Windows.db with its -gather, -usn, -wal and -shm files on Windows 11. It grows with every indexed file and Outlook mailbox and never shrinks by itself; Enhanced indexing pushes it past 10 GB. It is never deleted, only rebuilt through the Search API, so this is a guided repair.",
            Domain = BloatDomain.WindowsCaches,
            Mode = BloatMode.Guided,
            Tier = RiskTier.Medium,
            Remediation = BloatRemediation.Guided,
            Tool = @"ISearchCatalogManager::Reset() on SystemIndex (searchapi.h); UI: control srchadmin.dll > Advanced > Rebuild",
            RequiresElevation = true,
            Reversible = true,
            Undo = "Regenerates: Windows re-indexes every location automatically; indexed locations and exclusions live in the registry (CrawlScopeManager), not in the database.",
            Consent = "After this, searching files, emails and the Start menu returns incomplete results until Windows finishes rebuilding the search index, which can take several hours.",
            RestorePoint = RestorePointMode.None,
            ProtectedLocation = false,
            TypicalMinBytes = 50L * 1024 * 1024,
            TypicalMaxBytes = 50000L * 1024 * 1024,
            Sources = new[]
            {
                "https://learn.microsoft.com/en-us/windows/win32/api/searchapi/nf-searchapi-isearchcatalogmanager-reset",
                "https://learn.microsoft.com/en-us/windows/win32/api/searchapi/nn-searchapi-isearchcatalogmanager",
                "https://learn.microsoft.com/en-us/windows/win32/search/-search-3x-wds-mngidx-catalog-manager",
                "https://support.microsoft.com/en-us/windows/search-indexing-in-windows-10-faq-da061c83-af6b-095c-0f7a-4dfecda4d15a",
            },
            Icon = "search",
            Detector = new ProbeDetector(ProbeKind.SearchIndex),
            Guide = new GuideSpec(
                "Rebuild the search index from Indexing Options; Windows deletes and recreates the database itself.",
                new[]
                {
                    "Close classic Outlook first if its mailbox file is larger than 5 GB: Outlook search falls back to the server for hours while the index rebuilds.",
                    "Open Indexing Options (control srchadmin.dll), choose Advanced, then Rebuild, and confirm.",
                    "Leave the PC plugged in; File Explorer, Start and Outlook search return partial results until the status line reads Indexing complete.",
                    @"If the Rebuild button does nothing, set SetupCompletedSuccessfully to 0 under HKLM\SOFTWARE\Microsoft\Windows Search and restart the Windows Search service; it rebuilds on start.",
                    "Windows 10 only, when you want to keep the index and only shrink Windows.edb: stop the service, run esentutl /d against the file (needs free space of twice its size and a clean shutdown state), start the service. Never run this against Windows.db on Windows 11.",
                },
                Commands: new[]
                {
                    "control srchadmin.dll",
                    @"reg add ""HKLM\SOFTWARE\Microsoft\Windows Search"" /v SetupCompletedSuccessfully /t REG_DWORD /d 0 /f",
                    "Restart-Service WSearch",
                    @"net stop WSearch && esentutl /d ""%PROGRAMDATA%\Microsoft\Search\Data\Applications\Windows\Windows.edb"" && net start WSearch",
                },
                SettingsUri: "ms-settings:search",
                DocsUrl: "https://support.microsoft.com/en-us/windows/search-indexing-in-windows-10-faq-da061c83-af6b-095c-0f7a-4dfecda4d15a",
                Warning: "Search results stay incomplete for minutes to hours while the catalog rebuilds; on a laptop this drains the battery."),
            LockingProcesses = new[] { "searchindexer", "searchprotocolhost", "searchfilterhost" },
            BaseConfidence = 60,
            Frequency = Frequency.VeryCommon,
            OsVersions = "Windows 10 22H2 (Windows.edb); Windows 11 22H2 to 25H2 (Windows.db, Windows-gather.db, Windows-usn.db with -wal/-shm files)",
            EdgeCases = new[]
            {
                @"Read HKLM\SOFTWARE\Microsoft\Windows Search\DataDirectory (REG_EXPAND_SZ, expand it) instead of assuming ProgramData; Group Policy may pin it to another volume.",
                "Report 'requires elevation' when the Applications\\Windows folder is not readable; never report 0 bytes for it.",
                "Include every -wal and -shm sidecar and the GatherLogs\\SystemIndex\\*.gthr files in the measurement; a Windows 11 -wal can hold hundreds of MB before checkpoint.",
                "Report the allocated size next to the logical size: Windows.edb may be NTFS-compressed.",
                "Treat a missing EnableFindMyFiles value as 0 (classic mode); flag only above 2 GB, or above 10 GB in Enhanced mode.",
                "Skip the offer while the catalog status is not idle (a rebuild is already running).",
                "Warn explicitly when classic Outlook is installed: mailbox search relies on this index.",
                "When WSearch is disabled by policy, still route through the rebuild path; never delete the files by hand.",
                "An interrupted esentutl defrag leaves a torn ESE file that forces a rebuild anyway.",
            },
            Quick = true,
            ItemNoun = "index file",
        },
        new()
        {
            Id = "windows.systemprofile.inetcache",
            Name = "SYSTEM and service profile web caches",
            Description = "Services that use WinINet, such as the Configuration Manager client, Windows Update helpers and third-party agents, cache into the SYSTEM profile under System32\\config\\systemprofile and into the LocalService and NetworkService profiles. Nothing cleans them, and multi-GB INetCache folders there are a well-known support case. CydeLix measures them and prepares the commands; you run them.",
            Domain = BloatDomain.WindowsCaches,
            Mode = BloatMode.Guided,
            Tier = RiskTier.Medium,
            Remediation = BloatRemediation.Guided,
            Tool = @"Get-ChildItem -LiteralPath '<folder>' -File -Recurse -Force | Where-Object LastWriteTime -lt (Get-Date).AddDays(-7) | Move-Item -Destination '<quarantine>'",
            RequiresElevation = true,
            Reversible = false,
            Undo = @"Not reversible by the app: the prepared command moves files to a quarantine folder you can copy back; a CacheLimit cap is undone by restoring the recorded value.",
            Consent = "After this, background services download their cached update and agent files again, and a deployment in progress may need to restart.",
            RestorePoint = RestorePointMode.None,
            ProtectedLocation = true,
            TypicalMinBytes = 0,
            TypicalMaxBytes = 40000L * 1024 * 1024,
            Sources = new[] { "https://learn.microsoft.com/en-us/windows/win32/wininet/setting-and-retrieving-internet-options" },
            Icon = "server",
            Detector = new PathsDetector(
                new PathSpec($@"{SysProfile}\Microsoft\Windows\INetCache\IE"),
                new PathSpec($@"{SysProfile}\Microsoft\Windows\WebCache"),
                new PathSpec($@"{SysProfile}\Temp"),
                new PathSpec($@"{Wow64Profile}\Microsoft\Windows\INetCache\IE"),
                new PathSpec($@"{LocalServiceProfile}\Microsoft\Windows\INetCache\IE"),
                new PathSpec($@"{LocalServiceProfile}\Microsoft\Windows\WebCache"),
                new PathSpec($@"{LocalServiceProfile}\Temp"),
                new PathSpec($@"{NetworkServiceProfile}\Microsoft\Windows\INetCache\IE"),
                new PathSpec($@"{NetworkServiceProfile}\Microsoft\Windows\WebCache"),
                new PathSpec($@"{NetworkServiceProfile}\Temp")),
            Guide = new GuideSpec(
                "Move week-old files out of the service profile caches from an elevated PowerShell, and cap the caches so they stop growing.",
                new[]
                {
                    "Check the newest file time of each measured folder: a recent time means a service is still writing there.",
                    "Make sure no Windows update is installing or waiting for a restart and no BITS job is transferring before you stop anything.",
                    "Find the writer (Resource Monitor or Restart Manager on the folder) and stop only that service; on a managed PC ask before stopping CcmExec, it may be mid-deployment. Windows Update and BITS do not write here and must not be stopped for this.",
                    @"Run the prepared Move-Item command for each INetCache\IE and Temp folder; it keeps files newer than 7 days and moves the rest to a folder you can restore from.",
                    "Leave the WebCache folders alone unless the SYSTEM taskhostw.exe instance holding WebCacheV01.dat has been ended; then move the whole WebCache folder, never single files.",
                    @"Optional prevention: set CacheLimit (KB) under HKU\S-1-5-18, S-1-5-19 and S-1-5-20 ...\Internet Settings\5.0\Cache\Content so WinINet caps the cache itself, after noting the current value.",
                    "Restart the stopped services. The folders refill slowly; growth beyond 1 GB per month points at a misbehaving service.",
                },
                Commands: new[]
                {
                    @"$src = ""$env:WINDIR\System32\config\systemprofile\AppData\Local\Microsoft\Windows\INetCache\IE""; $dst = ""$env:SYSTEMDRIVE\JalvarexQuarantine\systemprofile-INetCache""; Get-ChildItem -LiteralPath $src -File -Recurse -Force | Where-Object LastWriteTime -lt (Get-Date).AddDays(-7) | ForEach-Object { $d = $dst + $_.DirectoryName.Substring($src.Length); New-Item -ItemType Directory -Path $d -Force | Out-Null; Move-Item -LiteralPath $_.FullName -Destination $d -Force }",
                    @"$src = ""$env:WINDIR\ServiceProfiles\NetworkService\AppData\Local\Microsoft\Windows\INetCache\IE""; $dst = ""$env:SYSTEMDRIVE\JalvarexQuarantine\NetworkService-INetCache""; Get-ChildItem -LiteralPath $src -File -Recurse -Force | Where-Object LastWriteTime -lt (Get-Date).AddDays(-7) | ForEach-Object { $d = $dst + $_.DirectoryName.Substring($src.Length); New-Item -ItemType Directory -Path $d -Force | Out-Null; Move-Item -LiteralPath $_.FullName -Destination $d -Force }",
                    @"reg add ""HKU\S-1-5-18\Software\Microsoft\Windows\CurrentVersion\Internet Settings\5.0\Cache\Content"" /v CacheLimit /t REG_DWORD /d 51200 /f",
                },
                DocsUrl: "https://learn.microsoft.com/en-us/windows/win32/wininet/setting-and-retrieving-internet-options",
                Warning: "Stopping a service mid-deployment can leave a Configuration Manager or agent task half-applied. Identify the writer first."),
            LockingProcesses = new[] { "taskhostw", "ccmexec", "msmpeng" },
            BaseConfidence = 60,
            Frequency = Frequency.Common,
            OsVersions = "Windows 10 22H2 and Windows 11 24H2/25H2; layout unchanged since Windows 8.1",
            EdgeCases = new[]
            {
                "Enumerate from an elevated process only; a non-elevated scan reports 'requires elevation', never 0 bytes.",
                "Read System32 through Sysnative or with WOW64 redirection disabled in a 32-bit process; never count the SysWOW64 profile twice and never treat it as identical to the System32 one.",
                "Treat a missing SysWOW64 or WebCache profile folder as zero, not as an error.",
                @"Skip reparse points (Content.IE5 is a junction) and include hidden and system files.",
                @"Exclude NetworkService\AppData\Local\Microsoft\Windows\DeliveryOptimization: it belongs to the Delivery Optimization vector.",
                "Flag only when a single folder exceeds 250 MB; report the largest folder and the newest file LastWriteTime (folder timestamps change on every AV pass).",
                "Never automate this path: the SYSTEM profile lives under System32, a protected location.",
                "Some AV/EDR agents lock files here persistently from a LocalSystem service; skip locked files rather than ending the service.",
            },
            Quick = true,
            ItemNoun = "cached file",
            SystemDriveOnly = true,
        },
        new()
        {
            Id = "windows.defender.scanhistory",
            Name = "Defender scan history and scan cache",
            Description = "Microsoft Defender keeps detection history, scan result stores and mpcache files under ProgramData. Microsoft controls retention with ScanPurgeItemsAfterDelay (default 15 days, 0 = never purge) and ships a Windows Defender Disk Cleanup handler for the non-critical files. Retention is changed only at aggressive, only when it is 0, and only after you confirm, because purged history cannot be brought back.",
            Domain = BloatDomain.WindowsCaches,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Medium,
            MinAggressiveness = CydeLix.Core.Settings.SafetyTier.Aggressive,
            Remediation = BloatRemediation.Command,
            Tool = @"cleanmgr.exe /sagerun:98 (VolumeCaches\Windows Defender handler); aggressive: Set-MpPreference -ScanPurgeItemsAfterDelay 15; Start-ScheduledTask -TaskPath '\Microsoft\Windows\Windows Defender\' -TaskName 'Windows Defender Cleanup'",
            RequiresElevation = true,
            Reversible = false,
            Undo = @"Rotated log copies moved to the vault can be restored; history Defender purged itself cannot. The retention value is put back with Set-MpPreference -ScanPurgeItemsAfterDelay <previous value>.",
            Consent = "After this, Defender protection history older than 15 days is gone for good, and the next full scan takes longer.",
            RestorePoint = RestorePointMode.Fresh,
            TypicalMinBytes = 5L * 1024 * 1024,
            TypicalMaxBytes = 3000L * 1024 * 1024,
            Sources = new[]
            {
                "https://learn.microsoft.com/en-us/powershell/module/defender/set-mppreference",
                "https://learn.microsoft.com/en-us/windows/win32/lwef/disk-cleanup",
            },
            Icon = "shield",
            Detector = new ProbeDetector(ProbeKind.DefenderLogs),
            Remediator = new ProbeRemediator(ProbeKind.DefenderLogs),
            LockingProcesses = new[] { "msmpeng" },
            BaseConfidence = 55,
            Frequency = Frequency.VeryCommon,
            OsVersions = "Windows 10 22H2 and Windows 11 24H2/25H2 (Set-MpPreference parameter and VolumeCaches key present on both)",
            EdgeCases = new[]
            {
                @"Never delete files directly under the Defender folder: mpenginedb.db, Scans\History\Store and Scans\MpDiag.bin are engine state; only the Disk Cleanup handler, the retention preference or rotated log copies are ever touched.",
                "Measure only mpcache-*.bin; MsMpEng recreates them on every engine update and the Disk Cleanup handler decides what is deletable.",
                @"Treat ACCESS_DENIED on Scans\History\Service as unmeasured, not 0, and fall back to the Get-MpThreatDetection count.",
                @"Before any cleanmgr /sagerun:98, remove a pre-existing StateFlags0098 from every VolumeCaches subkey, set it on 'Windows Defender' only, re-verify right before launch and clear it afterwards; treat the re-measured bytes, not the exit code, as the result.",
                @"Record the current ScanPurgeItemsAfterDelay and whether HKLM\SOFTWARE\Policies\Microsoft\Windows Defender\Scan\PurgeItemsAfterDelay manages it; report informational when policy sets it.",
                "Change ScanPurgeItemsAfterDelay only at aggressive, only when it is 0, and only after the user confirms having seen the current value; never lower a non-zero value.",
                @"After a retention change, run the Windows Defender Cleanup scheduled task and check LastTaskResult = 0.",
                "Record 'not applicable' rather than failure when Set-MpPreference fails with 0x800106BA, when Tamper Protection blocks it or when policy manages the value.",
                "Skip when a third-party antivirus has put Defender in passive mode: the folders are small and irrelevant.",
                "The Windows Security app may show stale history until it is reopened.",
            },
            Quick = true,
            ItemNoun = "scan history file",
            SystemDriveOnly = true,
        },
        new()
        {
            Id = "windows.webcache",
            Name = "WinINet cache database and INetCache",
            Description = "The legacy Internet Explorer/WinINet cache still used by File Explorer, Office, Outlook and Windows sign-in flows. WebCacheV01.dat is an ESE database that only grows; the INetCache folders hold the cached files. Content.Outlook, Content.Word and Content.MSO are Office's secure temp folders and can hold the only copy of an attachment edited in place, so they are never bulk-cleared. The whole WebCache set moves only as one unit, so this is guided.",
            Domain = BloatDomain.WindowsCaches,
            Mode = BloatMode.Guided,
            Tier = RiskTier.Medium,
            Remediation = BloatRemediation.Guided,
            Tool = @"Move the whole %LOCALAPPDATA%\Microsoft\Windows\WebCache folder after ending the taskhostw.exe instance that holds WebCacheV01.dat (Restart Manager), then restart Explorer",
            RequiresElevation = true,
            Reversible = true,
            Undo = @"Copy the moved files back: the WebCache ESE set (dat + chk + log + jrs + jfm) only as a whole folder, never file by file; INetCache files individually.",
            Consent = "After this, recently viewed web content in Office and File Explorer is no longer available offline, attachments you edited straight from Outlook more than 7 days ago are moved aside, and some sign-in prompts may appear once more.",
            RestorePoint = RestorePointMode.None,
            TypicalMinBytes = 20L * 1024 * 1024,
            TypicalMaxBytes = 2000L * 1024 * 1024,
            Sources = new[]
            {
                "https://learn.microsoft.com/en-us/windows/win32/lwef/disk-cleanup",
                "https://learn.microsoft.com/en-us/windows/win32/api/emptyvc/nn-emptyvc-iemptyvolumecache2",
            },
            Icon = "database",
            Detector = new CompositeDetector(
                new ProbeDetector(ProbeKind.DatabaseSidecars, "webcache"),
                new PathsDetector(
                    new PathSpec($@"{INetCache}\IE", true, 1),
                    new PathSpec($@"{INetCache}\Low\IE", true, 1),
                    new PathSpec($@"{INetCache}\Virtualized", true, 1),
                    new PathSpec($@"{INetCache}\Content.Outlook", true, 7),
                    new PathSpec($@"{INetCache}\Content.Word", true, 7),
                    new PathSpec($@"{INetCache}\Content.MSO", true, 7))),
            Guide = new GuideSpec(
                "Clear the INetCache folders from Internet Options, and reset the WebCache database only when it has grown past 100 MB.",
                new[]
                {
                    "Close Outlook, Word, Excel and PowerPoint: Content.Outlook can hold the only copy of an attachment you edited in place, and Office holds the cache open.",
                    @"Open Internet Options (inetcpl.cpl), choose Delete under Browsing history, tick Temporary Internet files and website files only, and delete. This clears the IE, Low\IE and Virtualized folders through the official handler.",
                    "Look through Content.Outlook, Content.Word and Content.MSO for anything you still need before removing files older than 7 days from them.",
                    "Only when WebCacheV01.dat is larger than 100 MB: find the taskhostw.exe or dllhost.exe instance that holds it (Resource Monitor > CPU > Associated Handles, search WebCacheV01), end that instance only, move the whole WebCache folder aside, then restart Explorer. WinINet recreates a 20 MB database.",
                    "Never touch INetCookies: it holds sign-in state.",
                },
                Commands: new[]
                {
                    "RunDll32.exe InetCpl.cpl,ClearMyTracksByProcess 8",
                    @"Move-Item -LiteralPath ""$env:LOCALAPPDATA\Microsoft\Windows\WebCache"" -Destination ""$env:LOCALAPPDATA\Microsoft\Windows\WebCache.old""",
                    "Stop-Process -Name explorer -Force; Start-Process explorer.exe",
                },
                DocsUrl: "https://learn.microsoft.com/en-us/windows/win32/lwef/disk-cleanup",
                Warning: "Moving the WebCache folder while Outlook or Office is running corrupts the cache; restoring WebCacheV01.dat without its log set leaves the database in dirty shutdown and WinINet discards it."),
            LockingProcesses = new[] { "taskhostw", "dllhost", "explorer", "outlook", "winword", "excel", "powerpnt", "searchhost" },
            BaseConfidence = 60,
            Frequency = Frequency.VeryCommon,
            OsVersions = "Windows 10 22H2 and Windows 11 24H2/25H2 (identical layout; Content.IE5 junction present on both)",
            EdgeCases = new[]
            {
                "Resolve INetCache with SHGetKnownFolderPath(FOLDERID_InternetCache) for roaming or redirected profiles; WebCache is always %LOCALAPPDATA%\\Microsoft\\Windows\\WebCache.",
                "Skip reparse points (Content.IE5 is a hidden system junction) and include hidden and system files; treat a missing Low\\IE as 0, not as an error.",
                "Measure the WebCache set with attribute reads only; taskhostw.exe holds it open and read opens hit sharing violations.",
                "Flag WebCacheV01.dat only above 100 MB; the baseline is 20 to 40 MB.",
                @"Report Content.Outlook, Content.Word and Content.MSO as a separate 'Office temp attachments' bucket, files older than 7 days only.",
                @"Never touch INetCookies, and never move the WebCache folder while Outlook, Office or Explorer holds it.",
                "End only the specific taskhostw.exe or dllhost.exe instance found by Restart Manager, never taskkill /f /im taskhostw.exe.",
                "Never run cleanmgr /sagerun for this: it executes every VolumeCaches key carrying a matching StateFlags value.",
                @"Packaged app caches under Packages\*\AC\INetCache belong to the packaged temp cache vector, not here.",
                "A 32-bit build must read the VolumeCaches key and CLSID from the 64-bit registry view.",
            },
            Quick = true,
            ItemNoun = "cached file",
        },
        new()
        {
            Id = "windows.timeline.activitiescache",
            Name = "Activity history database",
            Description = "Connected Devices Platform records every app switch and document open into ActivitiesCache.db. It keeps growing even on Windows 11 where the Timeline view is gone, and it is privacy sensitive. Settings offers Clear activity history, which deletes rows without shrinking the file; resetting the database while the per-user CDP service is stopped also recovers the space.",
            Domain = BloatDomain.WindowsCaches,
            Mode = BloatMode.Guided,
            Tier = RiskTier.Low,
            Remediation = BloatRemediation.Guided,
            Tool = @"Stop-Service CDPUserSvc_<suffix>; move ActivitiesCache.db, -wal and -shm together; Start-Service CDPUserSvc_<suffix>",
            RequiresElevation = true,
            Reversible = true,
            Undo = @"Stop the service, put all three files back together, start the service; a restore without the -wal loses uncheckpointed rows.",
            Consent = "After this, past activities in Timeline and activity history on this PC are gone.",
            RestorePoint = RestorePointMode.None,
            TypicalMinBytes = 1L * 1024 * 1024,
            TypicalMaxBytes = 800L * 1024 * 1024,
            Sources = new[]
            {
                "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-privacy#enableactivityfeed",
                "https://support.microsoft.com/en-us/windows/windows-activity-history-and-your-privacy-2b279964-44ec-8c2f-e0c2-6779b07d2cbd",
            },
            Icon = "history",
            Detector = new ProbeDetector(ProbeKind.DatabaseSidecars, "activities"),
            Guide = new GuideSpec(
                "Clear activity history from Settings; reset the database only when its size is the problem.",
                new[]
                {
                    @"Open Settings > Privacy & security > Activity history and choose Clear history. This removes the entries but does not shrink the file.",
                    "When the file size matters: wait until no Nearby Sharing or Phone Link transfer is running, then find the CDPUserSvc_<suffix> service for your session (the suffix changes at every sign-in).",
                    @"Stop that service from an elevated PowerShell; if it reports that it cannot accept control messages, wait and retry instead of ending svchost.",
                    @"Move ActivitiesCache.db, ActivitiesCache.db-wal and ActivitiesCache.db-shm out of the account folder under %LOCALAPPDATA%\ConnectedDevicesPlatform together.",
                    "Start the service again; it recreates an empty database on the next activity.",
                },
                Commands: new[]
                {
                    @"Get-CimInstance Win32_Service -Filter ""Name LIKE 'CDPUserSvc_%'"" | Select-Object Name, State",
                    @"Stop-Service -Name CDPUserSvc_<suffix>",
                    @"Get-ChildItem ""$env:LOCALAPPDATA\ConnectedDevicesPlatform\*\ActivitiesCache.db*"" | ForEach-Object { $d = ""$env:LOCALAPPDATA\ConnectedDevicesPlatform\quarantine\"" + $_.Directory.Name; New-Item -ItemType Directory -Path $d -Force | Out-Null; Move-Item -LiteralPath $_.FullName -Destination $d -Force }",
                    @"Start-Service -Name CDPUserSvc_<suffix>",
                },
                SettingsUri: "ms-settings:privacy-activityhistory",
                DocsUrl: "https://support.microsoft.com/en-us/windows/windows-activity-history-and-your-privacy-2b279964-44ec-8c2f-e0c2-6779b07d2cbd",
                Warning: "Nearby Sharing and Phone Link pause for a few seconds while the service restarts."),
            LockingProcesses = new[] { "svchost" },
            BaseConfidence = 75,
            Frequency = Frequency.VeryCommon,
            OsVersions = "Windows 10 22H2 (Timeline UI present); Windows 11 22H2 to 25H2 (database still written, no Timeline UI)",
            EdgeCases = new[]
            {
                @"Enumerate every account folder under %LOCALAPPDATA%\ConnectedDevicesPlatform (16-hex id for Microsoft accounts, L.<username> for local accounts); ignore the .cdp, .cdpresource and .sst siblings.",
                "Measure with attribute reads: the -wal is held open by CDPUserSvc.",
                @"Read EnableActivityFeed and PublishUserActivities under HKLM Policies and HKCU; policy wins; 0 means the database is dead weight.",
                "Resolve the service with Get-CimInstance Win32_Service (Get-Service with a wildcard can throw on per-user services); never hard-code the suffix.",
                "Flag above 50 MB or when a privacy cleanup is requested.",
                "Never change privacy settings from a cleanup rule; only link to the Settings page.",
                "Defer while a Nearby Sharing or Phone Link file transfer is active.",
            },
            Quick = true,
            ItemNoun = "database file",
        },
        new()
        {
            Id = "windows.notifications.db",
            Name = "Notification database sidecar",
            Description = "wpndatabase.db stores toast history and app notification registrations including push channels; its -wal write-ahead log can run away when checkpoints fail and grow past the database itself. The file is owned by the per-user notification service (WpnUserService_<suffix>) for the whole session, and moving the -wal while that service runs can corrupt notifications, so AutoBeast only reports the size and shows the documented reset.",
            Domain = BloatDomain.WindowsCaches,
            Mode = BloatMode.Guided,
            Tier = RiskTier.Medium,
            Remediation = BloatRemediation.Guided,
            Tool = @"Sign out and back in (or restart); if it keeps growing, rename %LOCALAPPDATA%\Microsoft\Windows\Notifications while signed out",
            RequiresElevation = false,
            Reversible = true,
            Undo = @"Rename the folder back while signed out of that account; Windows rebuilds an empty database when the folder is missing.",
            Consent = "After this, past and unread notifications are gone, and some apps may not show new notifications until you sign out and back in.",
            RestorePoint = RestorePointMode.None,
            TypicalMinBytes = 1L * 1024 * 1024,
            TypicalMaxBytes = 400L * 1024 * 1024,
            Sources = new[] { "https://learn.microsoft.com/en-us/windows/apps/design/shell/tiles-and-notifications/windows-push-notification-services--wns--overview" },
            Icon = "bell",
            Detector = new ProbeDetector(ProbeKind.DatabaseSidecars, "wpn"),
            Guide = new GuideSpec(
                "Let Windows checkpoint the notification database itself: the -wal shrinks when the per-user notification service restarts. Only when it keeps growing is the database reset by renaming its folder while the service is not running.",
                new[]
                {
                    "Sign out and back in, or restart the PC; the notification service checkpoints wpndatabase.db-wal on its next start.",
                    "Check the size again after a day. If the -wal keeps growing past the database, continue with the reset.",
                    "Sign out of this account and sign in with another administrator account (or start from a different session), so the WpnUserService of this account is not running.",
                    @"Rename the folder <profile>\AppData\Local\Microsoft\Windows\Notifications, where <profile> is the affected account's profile folder (not the signed-in account's %LOCALAPPDATA%), to Notifications.old; Windows creates a fresh database on the next sign-in.",
                    "Sign back in, check that notifications work, then delete Notifications.old. Push-based apps (Mail, Teams, Phone Link) re-register their channels on their next start.",
                },
                Commands: new[]
                {
                    @"ren ""<profile>\AppData\Local\Microsoft\Windows\Notifications"" Notifications.old",
                },
                SettingsUri: "ms-settings:notifications",
                DocsUrl: "https://learn.microsoft.com/en-us/windows/apps/design/shell/tiles-and-notifications/windows-push-notification-services--wns--overview",
                Warning: "Never move or delete the -wal while you are signed in: the notification service holds the database open and an unchecked write-ahead log corrupts it. Unread toasts, which may include one-time codes, are discarded by the reset."),
            LockingProcesses = System.Array.Empty<string>(),
            BaseConfidence = 60,
            Frequency = Frequency.VeryCommon,
            OsVersions = "Windows 10 22H2 and Windows 11 24H2/25H2",
            EdgeCases = new[]
            {
                "Report only when the -wal exceeds 64 MB and is larger than the .db across more than one session; a large -wal right after logon is normal for a few minutes.",
                "Measure with attribute reads: the WpnUserService svchost holds the database open.",
                @"Exclude WPNPRMRY.tmp (the primary marker file).",
                @"Guided only: the WpnUserService_<suffix> instance of the session owns the -wal; stopping it from inside the same session is unreliable (the suffix changes at every logon and the service reports 'cannot accept control messages'), so the sidecar is never vaulted automatically.",
                @"The documented reset renames the whole Notifications folder while the account is signed out or from another administrator account; the database and its sidecars are never split.",
                "Warn that unread toasts, which may include one-time codes, are discarded and that push-based apps (Mail, Teams, Phone Link) may miss notifications until they re-register.",
                @"The wpnidm and ActionCenterCache image folders are a separate, unelevated bucket and are not part of this finding.",
            },
            Quick = true,
            ItemNoun = "database sidecar",
        },
        new()
        {
            Id = "windows.fontcache",
            Name = "Font cache",
            Description = "The Windows Font Cache Service and the WPF PresentationFontCache write font caches under the LocalService profile. Rarely large, but a corrupt cache causes missing glyphs and slow app starts, and the documented remedy is to stop the services and let the caches rebuild. FNTCACHE.DAT in System32 is measured for information only and never touched.",
            Domain = BloatDomain.WindowsCaches,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Medium,
            MinAggressiveness = CydeLix.Core.Settings.SafetyTier.Aggressive,
            Remediation = BloatRemediation.Service,
            Tool = @"Set-Service FontCache -StartupType Disabled; Stop-Service FontCache -Force; Stop-Service FontCache3.0.0.0 -ErrorAction SilentlyContinue; move *.dat to the vault; Set-Service FontCache -StartupType Automatic; Start-Service FontCache",
            RequiresElevation = true,
            Reversible = true,
            Undo = "Regenerates: Windows rebuilds the cache files on the next sign-in; the vault copy can be restored while the service is stopped.",
            Consent = "After this, font-heavy apps start more slowly until Windows rebuilds its font cache, which usually completes after a sign-out or restart.",
            RestorePoint = RestorePointMode.Recent,
            TypicalMinBytes = 5L * 1024 * 1024,
            TypicalMaxBytes = 400L * 1024 * 1024,
            Sources = new[] { "https://learn.microsoft.com/en-us/previous-versions/troubleshoot/dotnet/framework/error-high-cpu-utilization-running-wpf-based-application" },
            Icon = "type",
            Detector = new ProbeDetector(ProbeKind.FontCache),
            Remediator = new ProbeRemediator(ProbeKind.FontCache),
            LockingProcesses = new[] { "presentationfontcache" },
            BaseConfidence = 60,
            Frequency = Frequency.VeryCommon,
            OsVersions = "Windows 10 22H2 and Windows 11 24H2/25H2 (FontCache3.0.0.0 present when .NET Framework 3.x/WPF is enabled)",
            EdgeCases = new[]
            {
                @"Never touch %WINDIR%\System32\FNTCACHE.DAT; measure it through Sysnative for information only, the kernel font driver rebuilds it on restart.",
                @"Enumerate %WINDIR%\ServiceProfiles\LocalService\AppData\Local\FontCache elevated only; the ACL denies standard users.",
                "FontCache3.0.0.0.dat sits directly under AppData\\Local, not inside the FontCache folder; missing means 0 (no WPF).",
                "Skip '~' prefixed temp files written during a rebuild.",
                @"Skip FontCache-S-1-5-21-*.dat files whose SID belongs to another currently logged-on session; files whose SID is missing from HKLM ProfileList are orphans and count in full.",
                "Set FontCache StartupType to Disabled before stopping it (trigger-started, restarts within seconds otherwise) and restore Automatic afterwards; end PresentationFontCache.exe if it is still running.",
                "Offer as a repair, or above 200 MB; sizes of 5 to 100 MB are normal.",
                "The LocalService profile is not a protected location, but the files are only ever moved with the service stopped by the probe.",
                @"%LOCALAPPDATA%\Microsoft\FontCache\4\CloudFonts is Office's cloud-font store, not this cache.",
            },
            Quick = true,
            ItemNoun = "font cache file",
            SystemDriveOnly = true,
        },
        new()
        {
            Id = "windows.rdp.bitmapcache",
            Name = "Remote Desktop bitmap cache",
            Description = "mstsc keeps persistent bitmap caches (Cache0000.bin and following, plus legacy bcache*.bmc) so reconnecting to the same hosts paints faster. Heavy Remote Desktop users accumulate hundreds of MB; the files are pure caches rebuilt on the next session.",
            Domain = BloatDomain.WindowsCaches,
            Mode = BloatMode.Auto,
            Tier = RiskTier.Safe,
            MinAggressiveness = CydeLix.Core.Settings.SafetyTier.Balanced,
            Remediation = BloatRemediation.Quarantine,
            Tool = @"Move %LOCALAPPDATA%\Microsoft\Terminal Server Client\Cache\Cache*.bin, bcache*.bmc and *.tmp older than 30 days to the vault",
            RequiresElevation = false,
            Reversible = true,
            Undo = "Vault restore, or simply reconnect: the client recreates the cache.",
            Consent = "After this, the next Remote Desktop session redraws a little slower until it rebuilds its screen cache.",
            RestorePoint = RestorePointMode.Recent,
            TypicalMinBytes = 0,
            TypicalMaxBytes = 1000L * 1024 * 1024,
            Sources = new[] { "https://learn.microsoft.com/en-us/windows-server/remote/remote-desktop-services/clients/rdp-files" },
            Icon = "monitor",
            Detector = new PathsDetector(new PathSpec(@"%LOCALAPPDATA%\Microsoft\Terminal Server Client\Cache", false, 30, null, new[] { "Cache*.bin", "bcache*.bmc", "*.tmp" })),
            Remediator = new QuarantineRemediator(false, null, new[] { "mstsc", "msrdc", "vmconnect" }),
            LockingProcesses = new[] { "mstsc", "msrdc", "vmconnect" },
            BaseConfidence = 85,
            Frequency = Frequency.Occasional,
            OsVersions = "Windows 10 22H2 and Windows 11 24H2/25H2 (mstsc unchanged)",
            EdgeCases = new[]
            {
                "Defer while mstsc.exe (including RemoteApp launches), msrdc.exe, vmconnect.exe or the Windows App / Remote Desktop MSIX processes are running.",
                "Keep the Cache folder itself; the client expects it.",
                "Report logical and allocated size: Cache*.bin can be preallocated or sparse.",
                @"Never read .rdp files, and leave HKCU\Software\Microsoft\Terminal Server Client\Servers alone (connection history is privacy data, not cache).",
                "Packages\\MicrosoftCorporationII.WindowsApp_* and Windows365_* caches are out of scope here.",
                "The research allows every file at balanced; the catalog keeps the 30-day filter at every level.",
            },
            Quick = true,
            ItemNoun = "cache file",
        },
        new()
        {
            Id = "windows.spooler.stuckjobs",
            Name = "Stuck print jobs",
            Description = "Print jobs that never finish leave .SPL and .SHD pairs in the spooler directory, sometimes hundreds of MB for large PDFs, and block every later job. Cancel them through the print queue first, one job at a time; only if files survive does the Microsoft-documented stop-service-and-clear procedure apply. The folder is inside System32, so this is guided.",
            Domain = BloatDomain.WindowsCaches,
            Mode = BloatMode.Guided,
            Tier = RiskTier.Medium,
            Remediation = BloatRemediation.Guided,
            Tool = @"Remove-PrintJob -PrinterName '<printer>' -ID <id>; fallback: Stop-Service Spooler -Force; Move-Item *.SPL/*.SHD; Start-Service Spooler",
            RequiresElevation = true,
            Reversible = false,
            Undo = @"A cancelled job cannot be brought back: print the document again. Spool files moved aside can be put back with the Spooler stopped, which re-queues the jobs.",
            Consent = "After this, the print jobs you cancel are gone and you need to print those documents again.",
            RestorePoint = RestorePointMode.None,
            ProtectedLocation = true,
            TypicalMinBytes = 0,
            TypicalMaxBytes = 2000L * 1024 * 1024,
            Sources = new[]
            {
                "https://learn.microsoft.com/en-us/powershell/module/printmanagement/remove-printjob",
                "https://learn.microsoft.com/en-us/troubleshoot/windows-server/printing/troubleshoot-printing-scenarios",
                "https://learn.microsoft.com/en-us/windows/win32/printdocs/setjob",
            },
            Icon = "printer",
            Detector = new PathsDetector(new PathSpec(@"%WINDIR%\System32\spool\PRINTERS", false, 1, new[] { "spl", "shd" })),
            Guide = new GuideSpec(
                "Cancel the stuck jobs from the print queue; clear the spool folder by hand only if files survive.",
                new[]
                {
                    @"List the jobs with printer name, document, age and size; a job is stuck when its status shows Error, Blocked or Deleting, when it has sat in Printing for over an hour without growing, or when it is older than a day on a printer that reports Ready. A day-old job on an Offline, Paused or out-of-paper printer is not stuck.",
                    "Cancel each stuck job you are sure about, one at a time, from the queue window or with Remove-PrintJob; wait 10 seconds and check the list again.",
                    @"If .SPL or .SHD files remain: stop the Print Spooler service, move each .SPL/.SHD pair together out of the spool folder from an elevated shell, then start the service.",
                    "Never touch spool files while the Spooler service is running.",
                },
                Commands: new[]
                {
                    @"Get-Printer | Get-PrintJob | Select-Object PrinterName, ID, DocumentName, JobStatus, SubmittedTime, Size",
                    @"Remove-PrintJob -PrinterName ""<printer>"" -ID <id> -ErrorAction Stop",
                    "Stop-Service Spooler -Force",
                    @"New-Item -ItemType Directory -Path ""$env:SYSTEMDRIVE\JalvarexQuarantine\spool"" -Force | Out-Null; Move-Item ""$env:WINDIR\System32\spool\PRINTERS\*.*"" -Destination ""$env:SYSTEMDRIVE\JalvarexQuarantine\spool"" -Force",
                    "Start-Service Spooler",
                },
                SettingsUri: "ms-settings:printers",
                DocsUrl: "https://learn.microsoft.com/en-us/troubleshoot/windows-server/printing/troubleshoot-printing-scenarios",
                Warning: "A cancelled document may be a web receipt or email that cannot be printed again; approve each job on its own."),
            LockingProcesses = new[] { "spoolsv", "printisolationhost" },
            BaseConfidence = 55,
            Frequency = Frequency.Occasional,
            OsVersions = "Windows 10 22H2 and Windows 11 24H2/25H2 (PrintManagement cmdlets on both; protected print mode on 24H2+ uses the same folder)",
            EdgeCases = new[]
            {
                @"Read HKLM\SYSTEM\CurrentControlSet\Control\Print\Printers\DefaultSpoolDirectory and every per-printer SpoolDirectory override; do not rely on the hard-coded path alone.",
                "Enumerate the spool folder elevated through Sysnative or with WOW64 redirection disabled.",
                "Count only files older than 24 hours; Print-to-PDF/XPS drivers keep transient files for seconds.",
                "Cross-check folder bytes with Get-PrintJob sizes; test JobStatus flags with -band, never string equality.",
                "Never cancel age-only jobs on printers that are Offline or Paused; require per-job consent.",
                "Never automate the spool directory step and never touch spool files while the Spooler runs.",
                "Do not run on print servers; Remove-PrintJob on another user's job needs Manage Documents permission.",
                "System Restore does not cover spool files; a restore point gives no undo.",
            },
            Quick = true,
            ItemNoun = "spool file",
            SystemDriveOnly = true,
        },
        new()
        {
            Id = "windows.offlinefiles.csc",
            Name = "Offline Files cache",
            Description = "On Pro, Enterprise and Education editions with Offline Files enabled, %WINDIR%\\CSC holds full copies of every offline-available network file and can reach tens of GB. Only a documented re-initialization empties it, it takes effect at the next restart, and it discards unsynchronized edits, so it is guided and consent-gated with a hard stop while unsynced changes exist.",
            Domain = BloatDomain.WindowsCaches,
            Mode = BloatMode.Guided,
            Tier = RiskTier.High,
            Remediation = BloatRemediation.Guided,
            Tool = @"REG ADD ""HKLM\SYSTEM\CurrentControlSet\Services\CSC\Parameters"" /v FormatDatabase /t REG_DWORD /d 1 /f (then restart)",
            RequiresElevation = true,
            Reversible = false,
            Undo = "Not reversible: Microsoft states unsynchronized data is lost; the server copies remain and re-cache by policy.",
            Consent = "After this, at the next restart Windows deletes every offline copy of your network files, and any changes you made to them while offline that have not synchronized, including changes made between now and that restart, are lost for good.",
            RestorePoint = RestorePointMode.None,
            ProtectedLocation = true,
            TypicalMinBytes = 0,
            TypicalMaxBytes = 50000L * 1024 * 1024,
            Sources = new[]
            {
                "https://support.microsoft.com/en-us/help/942974",
                "https://learn.microsoft.com/en-us/previous-versions/windows/desktop/offlinefiles/win32-offlinefilescache",
            },
            Icon = "folder-sync",
            Detector = new PathsDetector(new PathSpec(@"%WINDIR%\CSC")),
            Guide = new GuideSpec(
                "Sync everything first, then either disable Offline Files or set the re-initialization flag and restart.",
                new[]
                {
                    "Make sure the PC is connected to its file servers, open Sync Center (mobsync.exe), run Sync All and confirm no conflicts or unsynced items remain. A sync while disconnected does nothing and leaves dirty items.",
                    @"Check the measured cache size and the unsynced byte count; everything cached, including edits made between now and the restart, is deleted at the next restart.",
                    @"To turn Offline Files off for good: Sync Center > Manage Offline Files > Disable Offline Files, then restart. This is the least error-prone path.",
                    @"Otherwise re-check for unsynced changes immediately before setting FormatDatabase under HKLM\SYSTEM\CurrentControlSet\Services\CSC\Parameters, then restart right away. If you decide not to restart, delete the value again.",
                    "After the restart the CSC folder is re-created empty, or re-populated by policy-assigned offline files.",
                },
                Commands: new[]
                {
                    "mobsync.exe",
                    "Get-CimInstance Win32_OfflineFilesCache | Select-Object Enabled, Active, Location",
                    @"REG ADD ""HKLM\SYSTEM\CurrentControlSet\Services\CSC\Parameters"" /v FormatDatabase /t REG_DWORD /d 1 /f",
                    "shutdown /r /t 0",
                },
                SettingsUri: "ms-settings:network-status",
                DocsUrl: "https://support.microsoft.com/en-us/help/942974",
                Warning: "Edits made to network files while offline that were never synced are permanently lost at the restart."),
            LockingProcesses = new[] { "svchost" },
            BaseConfidence = 50,
            Frequency = Frequency.Rare,
            OsVersions = "Windows 10 22H2 and Windows 11 24H2/25H2 Pro/Enterprise/Education only (feature absent on Home)",
            EdgeCases = new[]
            {
                "Treat a missing CscService as not applicable (Home editions) and a Disabled service as Offline Files off.",
                "Query Win32_OfflineFilesCache first and walk Win32_OfflineFilesItem only when Enabled and Active are both true; the walk is slow on a large cache.",
                "Abort the offer when any item reports DirtyInfo.LocalDirtyByteCount > 0; re-run the check immediately before the flag is set.",
                "Enumerate %WINDIR%\\CSC\\v2.0.6\\namespace elevated with SeBackupPrivilege and FILE_FLAG_BACKUP_SEMANTICS; the ACL excludes Administrators, so a plain walk reports 'requires elevation', never 0.",
                "Report allocated size (placeholders are sparse), or the Sync Center Disk Usage figure, never the logical size.",
                @"Use the CSC\Parameters key; HKLM\SOFTWARE\...\NetCache\FormatDatabase is the Windows XP location.",
                @"Remove the flag again when the user declines the restart; do not report the flag as leftover after the first boot, the shell removes it.",
                "Folder Redirection and administratively assigned offline files re-cache everything after the reset.",
            },
            ItemNoun = "offline copy",
            SystemDriveOnly = true,
        },
    };
}
