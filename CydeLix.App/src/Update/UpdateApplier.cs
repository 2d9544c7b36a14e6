using System.IO;
using System.Diagnostics;
using System.Text.Json;
using CydeLix.App.Host;
using CydeLix.Core;
using CydeLix.Engines.Safety;

namespace CydeLix.App.Update;

/// <summary>
/// Installs a staged update from the installed copy (<c>--apply-update</c>).
/// Exit codes: 0 updated, 1 update failed (old version restored), 2 update refused, 3 the old version did not exit,
/// 4 no write access, 5 the old version could not be fully restored; with <c>--swap-only</c> the administrator step
/// returns its own codes (see <see cref="SwapExit"/>).
/// </summary>
internal static class UpdateApplier
{
    /// <summary>Longest the apply step waits for the old version to release its files.</summary>
    public static readonly TimeSpan WaitForExit = TimeSpan.FromSeconds(60);

    /// <summary>Longest the apply step waits for its administrator child to finish one swap.</summary>
    public static readonly TimeSpan ElevatedSwapTimeout = TimeSpan.FromMinutes(20);

    /// <summary>Tries made on a locked file, with <see cref="Backoff"/> between them.</summary>
    public const int RetryAttempts = 12;

    public const string StagingFolderName = ".cc-new";
    public const string JournalFileName = ".cc-swap.json";
    public const string InstalledFileName = ".cc-installed.json";

    public const string ReasonPermission = "permission";
    public const string ReasonRefused = "refused";
    public const string ReasonCrashed = "crashed";
    public const string ReasonRollbackFailed = "rollback-failed";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private sealed record InstalledRecord(string Version, List<string> Names);

    /// <summary>
    /// Delay before retry <paramref name="attempt"/> (0-based): 150 ms, doubling, capped at 2.5 s.
    /// </summary>
    public static TimeSpan Backoff(int attempt)
        => TimeSpan.FromMilliseconds(Math.Min(150.0 * Math.Pow(2, attempt), 2500));

    public static int Run(CommandLineOptions o)
    {
        UpdateLog.Initialize();
        UpdateLog.Info($"Apply step started (pid {Environment.ProcessId}, elevated={Platform.IsElevated}, swapOnly={o.SwapOnly})");

        string? target = null;
        try
        {
            string? source = o.UpdateSource is null ? null : Path.GetFullPath(o.UpdateSource);
            target = o.UpdateTarget is null ? null : Path.GetFullPath(o.UpdateTarget);

            // Validation runs first, but the payload is decoded before the result is checked, so a
            // refused request can still relaunch with the caller's arguments.
            string? refuse = ValidateRequest(source, target, AppContext.BaseDirectory);
            var payload = RelaunchCodec.Decode(o.RelaunchPayload);
            if (refuse is not null)
            {
                UpdateLog.Error("Apply step refused: " + refuse, null);
                // The elevated child only reports a code; its un-elevated parent maps 10 to
                // Refused and handles the relaunch.
                if (o.SwapOnly) return 10;
                RecoverOldVersion(o, target, payload, ReasonRefused);
                return 2;
            }

            if (o.SwapOnly)
            {
                // Second stage, already elevated: swap and leave; the parent (un-elevated) restarts the app.
                var res = SwapWithJournalRecovery(source!, target!);
                return SwapExit.Of(res.Outcome);
            }

            string targetExe = Path.Combine(target!, "CydeLix.exe");
            // Nothing is touched until the old process is gone; on timeout it exits with 3 and the
            // old copy keeps running.
            if (o.WaitPid is int pid && !WaitForProcess(pid, o.WaitStartTicks, WaitForExit))
            {
                UpdateLog.Error($"The previous CydeLix (pid {pid}) did not exit within {WaitForExit.TotalSeconds:0} s; nothing was changed.", null);
                return 3;
            }
            UpdateLog.Info("Previous process is gone.");

            string oldVersion = UpdateStaging.ExeVersion(targetExe) ?? "unknown";

            SwapResult result;
            if (IsWritable(target!))
            {
                result = SwapWithJournalRecovery(source!, target!);
            }
            else if (!Platform.IsElevated)
            {
                UpdateLog.Warn(target + " is not writable; asking for administrator rights.");
                int? code = RunElevatedSwap(targetExe, source!, target!);
                // Null means the UAC prompt was cancelled. The update stays staged and the old
                // version starts again with the permission reason.
                if (code is null)
                {
                    UpdateLog.Warn("Administrator rights were declined; the update stays staged and the current version is started again.");
                    Relaunch(targetExe, target!, RelaunchCodec.BuildArguments(payload, null, Platform.IsElevated, ReasonPermission));
                    return 4;
                }
                // The oldVersion read here is reported as the old version, because the child's own
                // result does not return to this process.
                result = FromExitCode(code.Value, oldVersion);
            }
            else
            {
                UpdateLog.Error(target + " is not writable even with administrator rights.", null);
                Relaunch(targetExe, target!, RelaunchCodec.BuildArguments(payload, null, Platform.IsElevated, ReasonPermission));
                return 4;
            }

            return Finish(result, targetExe, target!, payload);
        }
        catch (Exception ex)
        {
            UpdateLog.Error("Apply step crashed", ex);
            try
            {
                // In the elevated child a crash returns 13, which the parent's FromExitCode maps
                // to Refused through its default case.
                if (o.SwapOnly) return 13;
                RecoverOldVersion(o, target, RelaunchCodec.Decode(o.RelaunchPayload), ReasonCrashed);
            }
            catch { }
            return 1;
        }
    }

    /// <summary>Relaunch the program that ends up running: the new version on success, the old one otherwise.</summary>
    private static int Finish(SwapResult result, string targetExe, string target, RelaunchPayload payload)
    {
        bool elevated = Platform.IsElevated;
        switch (result.Outcome)
        {
            case SwapOutcome.Installed:
                UpdateLog.Info("Update installed (was " + result.OldVersion + ").");
                Relaunch(targetExe, target, RelaunchCodec.BuildArguments(payload, result.OldVersion, elevated, null));
                return 0;
            case SwapOutcome.Refused:
                UpdateLog.Error("Update refused, nothing was changed: " + result.Error, null);
                Relaunch(targetExe, target, RelaunchCodec.BuildArguments(payload, null, elevated, "refused: " + Truncate(result.Error ?? "unknown", 250)));
                return 2;
            case SwapOutcome.FailedRestored:
                UpdateLog.Error("Update failed, the previous version was restored: " + result.Error, null);
                Relaunch(targetExe, target, RelaunchCodec.BuildArguments(payload, null, elevated, Truncate(result.Error ?? "unknown", 300)));
                return 1;
            default: // FailedNotRestored
                UpdateLog.Error("Update failed and the previous version could not be fully restored: " + result.Error, null);
                Relaunch(targetExe, target, RelaunchCodec.BuildArguments(payload, null, elevated, "rollback-failed: " + Truncate(result.Error ?? "unknown", 250)));
                return 5;
        }
    }

    /// <summary>
    /// The codes 10, 11 and 12 match the swap-only codes; any other code, such as 13 for a crash,
    /// timeout or start failure, is treated as Refused.
    /// </summary>
    private static SwapResult FromExitCode(int code, string oldVersion) => code switch
    {
        0 => new SwapResult(SwapOutcome.Installed, null, oldVersion),
        10 => new SwapResult(SwapOutcome.Refused, "The administrator step did not accept the staged update (see update.log).", oldVersion),
        11 => new SwapResult(SwapOutcome.FailedRestored, "The files could not be replaced (see update.log).", oldVersion),
        12 => new SwapResult(SwapOutcome.FailedNotRestored, "The files could not be replaced or put back (see update.log).", oldVersion),
        _ => new SwapResult(SwapOutcome.Refused, $"The administrator step ended with code {code}.", oldVersion),
    };

    /// <summary>
    /// The request was refused or the apply step crashed: the old version is started again. It waits for the old
    /// process first when there is one, so it never starts a second copy next to a process that may still be exiting.
    /// If no old program is there, there is nothing to start.
    /// </summary>
    private static void RecoverOldVersion(CommandLineOptions o, string? target, RelaunchPayload payload, string reason)
    {
        if (target is null) return;
        string targetExe = Path.Combine(target, "CydeLix.exe");
        if (!File.Exists(targetExe)) return;

        // If the old process does not exit in time, nothing is started, so two copies never run
        // side by side.
        if (o.WaitPid is int pid && !WaitForProcess(pid, o.WaitStartTicks, WaitForExit))
            return; // the old version is still running: starting it again would only add another window

        UpdateLog.Warn("Starting the current version again (" + reason + ").");
        Relaunch(targetExe, target, RelaunchCodec.BuildArguments(payload, null, Platform.IsElevated, reason));
    }

    /// <summary>Everything the swap needs to exist must be there before any file is moved.</summary>
    public static string? ValidateRequest(string? source, string? target, string runningFrom)
    {
        if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(target))
            return "--source and --target are required.";
        if (!Directory.Exists(source) || !File.Exists(Path.Combine(source, "ready.json")))
            return "The staged folder holds no update record.";
        if (!Directory.Exists(target) || !File.Exists(Path.Combine(target, "CydeLix.exe")))
            return "The target folder does not contain CydeLix.exe.";
        // Each path must lie under the other, which means they are the same folder: the apply step
        // must run from the folder it replaces.
        if (!UpdateStaging.IsUnder(runningFrom, target) || !UpdateStaging.IsUnder(target!, runningFrom))
            return "The apply step must run from the installed program in the target folder.";
        // Overlap is checked both ways, so a staging folder inside the target, or the target
        // inside it, is refused.
        if (UpdateStaging.IsUnder(target!, source!) || UpdateStaging.IsUnder(source!, target!))
            return "The staged folder and the target folder overlap.";
        return null;
    }

    /// <summary>
    /// Swap with crash recovery: any swap a previous process left half-done is undone first.
    /// </summary>
    private static SwapResult SwapWithJournalRecovery(string source, string target)
    {
        var fs = new RealApplyFileSystem();
        RecoverInterrupted(target, fs);
        if (File.Exists(Path.Combine(target, JournalFileName)))
            return new SwapResult(SwapOutcome.Refused, "An earlier swap is still running or could not be undone (see update.log).",
                                  fs.ExeVersion(Path.Combine(target, "CydeLix.exe")) ?? "unknown");
        return PerformSwap(source, target, UpdateTrust.Default, fs, Thread.Sleep);
    }

    /// <summary>
    /// The swap itself: verify the staged files once more against the signed record, record which names are ours
    /// before touching anything, then move every item in and check the new program. <paramref name="verifier"/> is
    /// injectable.
    /// </summary>
    public static SwapResult PerformSwap(string sourceDir, string target, UpdateVerifier verifier, IApplyFileSystem fs, Action<int> sleepMs, DateTime? nowUtc = null)
    {
        string targetExe = Path.Combine(target, "CydeLix.exe");
        string oldVersion = fs.ExeVersion(targetExe) ?? "unknown";
        string stagingDir = Path.Combine(target, StagingFolderName);

        try
        {
            var record = ReadyRecord.Read(sourceDir);
            if (record is null) return new SwapResult(SwapOutcome.Refused, "The staged update has no record.", oldVersion);

            // The signed record is checked again before anything is unpacked.
            var manifest = record.ToManifest();
            // With no readable old version, "0.0.0" is used, so any valid staged version counts as
            // newer.
            var decision = UpdatePolicy.Evaluate(manifest, oldVersion == "unknown" ? "0.0.0" : oldVersion, verifier);
            if (decision.Verdict != UpdateVerdict.Newer)
            {
                string why = decision.Verdict == UpdateVerdict.Rejected
                    ? "The update record is not valid: " + decision.Reason
                    : $"The staged version {manifest.Version} is not newer than the installed {oldVersion}.";
                return new SwapResult(SwapOutcome.Refused, why, oldVersion);
            }

            // The staged archive is copied and hashed in one pass; its size and SHA-256 must match the record.
            string staged = Path.Combine(sourceDir, record.File);
            // Any staging folder left from an earlier try is removed, so the new copy starts from
            // an empty folder.
            UpdateStaging.TryDelete(stagingDir);
            Directory.CreateDirectory(stagingDir);

            string zip = Path.Combine(stagingDir, "update.zip");
            var (size, sha) = CopyAndHash(staged, zip, manifest.Bytes);
            // Both size and SHA-256 must match. The hex compare ignores case because the record
            // may use either case.
            if (size != manifest.Bytes || !string.Equals(sha, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                return Refuse(stagingDir, "The staged file does not match the signed size and checksum.", oldVersion);

            string extracted = Path.Combine(stagingDir, "x");
            string payload = SafeZip.Extract(zip, extracted);
            TryDeleteFile(zip);
            string newExe = Path.Combine(payload, "CydeLix.exe");
            if (!File.Exists(newExe))
                return Refuse(stagingDir, "The update does not contain CydeLix.exe.", oldVersion);

            string? zipVersion = fs.ExeVersion(newExe);
            // The program unpacked from the archive must report exactly the signed version, or the
            // swap is refused before any file is moved.
            if (zipVersion is null || UpdatePolicy.Compare(zipVersion, manifest.Version) != 0)
                return Refuse(stagingDir, $"The update's program reports version {zipVersion ?? "unknown"}, not {manifest.Version}.", oldVersion);

            // Only now is anything moved: older backups are dropped first.
            RemoveOlderBackups(target);
            // Null means no record of ours exists yet; the plan then decides by itself which
            // existing names it may replace.
            var ours = ReadInstalledNames(target);

            var plan = ApplyPlan.Build(payload, target, oldVersion, nowUtc, ours);
            foreach (var item in plan.Items.Where(i => i.Skip))
                UpdateLog.Warn(item.Name + " in " + target + " was not installed by CydeLix; it is left as it is.");
            var result = Execute(plan, fs, manifest.Version, sleepMs,
                                  journalPath: Path.Combine(target, JournalFileName), stagingDir: stagingDir);

            if (result.Success)
            {
                // Record the names that are ours: those just installed and those recorded before.
                WriteInstalledNames(target, manifest.Version,
                    plan.Items.Where(i => !i.Skip).Select(i => i.Name).Concat(ours ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase));
                UpdateStaging.TryDelete(stagingDir);
                return new SwapResult(SwapOutcome.Installed, null, oldVersion);
            }

            // The staging folder is kept when the rollback did not finish, because recovery at the
            // next start uses it to tell which items were never moved in.
            if (result.RolledBack) UpdateStaging.TryDelete(stagingDir);
            return new SwapResult(result.RolledBack ? SwapOutcome.FailedRestored : SwapOutcome.FailedNotRestored,
                                   result.Error, oldVersion);
        }
        catch (Exception ex)
        {
            UpdateLog.Error("The swap could not start", ex);
            UpdateStaging.TryDelete(stagingDir);
            // Any exception before Execute leaves the target untouched, so it counts as a refusal
            // and not as a failure.
            return new SwapResult(SwapOutcome.Refused, ex is UpdateException ? ex.Message : "The update could not be prepared: " + ex.Message, oldVersion);
        }
    }

    private static SwapResult Refuse(string staging, string message, string oldVersion)
    {
        UpdateStaging.TryDelete(staging);
        return new SwapResult(SwapOutcome.Refused, message, oldVersion);
    }

    /// <summary>Copy the staged file and hash it while it is read, so what is checked is what is used.</summary>
    public static (long Bytes, string Sha256) CopyAndHash(string from, string to, long expectedBytes)
    {
        using var sha = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        using var read = new FileStream(from, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.SequentialScan);
        // CreateNew fails if the file already exists; the staging folder was deleted and made
        // again just before, so it is empty.
        using var write = new FileStream(to, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920);
        var buffer = new byte[81920];
        long total = 0;
        int n;
        while ((n = read.Read(buffer, 0, buffer.Length)) > 0)
        {
            total += n;
            // Reading stops once the data passes the signed size, so an oversized file is never
            // copied in full. The empty hash it returns can never equal the signed one.
            if (total > expectedBytes) return (total, ""); // too long already: stop reading, the size check will refuse it
            sha.AppendData(buffer, 0, n);
            write.Write(buffer, 0, n);
        }
        return (total, Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant());
    }

    /// <summary>Move every file and folder into the target, then check the new program. Rolls back on failure.</summary>
    public static ApplyResult Execute(ApplyPlan plan, IApplyFileSystem fs, string expectedVersion, Action<int> sleepMs,
                                       string? journalPath = null, string? stagingDir = null)
    {
        var moved = new List<ApplyItem>();   // set aside in the backup
        var placed = new List<ApplyItem>();  // new item is in place
        var items = plan.Items.Where(i => !i.Skip).ToList();
        try
        {
            Directory.CreateDirectory(plan.BackupDir);
            // The journal is written before the first move, so a later start can undo a swap this process does not finish.
            if (journalPath is not null)
            {
                // When no staging folder is given, the plan's source is stored in its place;
                // recovery still looks for staged items under "x" in that folder.
                var journal = new SwapJournal(expectedVersion, plan.BackupDir, stagingDir ?? plan.Source,
                    Environment.ProcessId, CurrentProcessStartTicks(),
                    items.Select(i => new JournalItem(i.Name, i.IsDirectory, i.ExistsInTarget)).ToList());
                File.WriteAllText(journalPath, JsonSerializer.Serialize(journal, Json));
            }

            foreach (var item in items)
            {
                string dest = Path.Combine(plan.Target, item.Name);
                if (item.ExistsInTarget)
                {
                    Retry(() => fs.Move(dest, Path.Combine(plan.BackupDir, item.Name), item.IsDirectory),
                          "move " + item.Name + " to the backup", sleepMs);
                    moved.Add(item);
                }
                Retry(() => fs.Move(Path.Combine(plan.Source, item.Name), dest, item.IsDirectory),
                      "move " + item.Name + " in", sleepMs);
                placed.Add(item);
            }

            // The version is read again after the move, so a program that failed to land or was
            // swapped wrongly triggers a rollback.
            string? installed = fs.ExeVersion(Path.Combine(plan.Target, "CydeLix.exe"));
            if (installed is null || UpdatePolicy.Compare(installed, expectedVersion) != 0)
                throw new UpdateException($"The new program reports version {installed ?? "unknown"}, expected {expectedVersion}.");

            // The new version is in place and checked: from here on a crash must not roll it back.
            if (journalPath is not null) TryDeleteFile(journalPath);
            return new ApplyResult(true, null, false);
        }
        catch (Exception ex)
        {
            // Rollback runs even when nothing was moved yet; both lists are empty then and it
            // returns true.
            bool restored = Rollback(plan, fs, moved, placed, sleepMs);
            if (restored)
            {
                RemoveEmptyBackup(plan.BackupDir);
                if (journalPath is not null) TryDeleteFile(journalPath);
            }
            else
            {
                // A rollback that could not finish is reported, and the spare copy is kept so it can be played back by hand.
                MarkBackupToKeep(plan.BackupDir);
            }
            return new ApplyResult(false, ex.Message, restored);
        }
    }

    private static void MarkBackupToKeep(string backupDir)
    {
        try
        {
            Directory.CreateDirectory(backupDir);
            File.WriteAllText(Path.Combine(backupDir, ".cc-keep"),
                "A failed update could not put these files back. Copy them over the files next to CydeLix.exe to restore the previous version.");
        }
        catch { }
    }

    private static void RemoveEmptyBackup(string backupDir)
    {
        try
        {
            // Only an empty backup folder is deleted, and then its parent if that is empty too, so
            // a backup still holding files is never removed.
            if (Directory.Exists(backupDir) && !Directory.EnumerateFileSystemEntries(backupDir).Any()) Directory.Delete(backupDir);
            string? parent = Path.GetDirectoryName(backupDir);
            if (parent is not null && Directory.Exists(parent) && !Directory.EnumerateFileSystemEntries(parent).Any()) Directory.Delete(parent);
        }
        catch { }
    }

    private static bool Rollback(ApplyPlan plan, IApplyFileSystem fs, List<ApplyItem> moved, List<ApplyItem> placed, Action<int> sleepMs)
    {
        bool ok = true;
        // What came in is removed first, then what was set aside goes back: otherwise a folder with the same name in
        // both versions would keep new files inside the restored folder.
        foreach (var item in placed)
        {
            try
            {
                Retry(() =>
                {
                    string dest = Path.Combine(plan.Target, item.Name);
                    if (fs.Exists(dest)) fs.Delete(dest);
                }, "remove new " + item.Name, sleepMs);
            }
            catch (Exception ex)
            {
                ok = false;
                UpdateLog.Error("Rollback could not remove " + item.Name, ex);
            }
        }
        foreach (var item in moved)
        {
            try
            {
                Retry(() => fs.Move(Path.Combine(plan.BackupDir, item.Name), Path.Combine(plan.Target, item.Name), item.IsDirectory),
                      "restore " + item.Name, sleepMs);
            }
            catch (Exception ex)
            {
                ok = false;
                UpdateLog.Error("Rollback could not restore " + item.Name, ex);
            }
        }
        return ok;
    }

    /// <summary>
    /// Undoes a swap a previous process started but did not finish. When the new version is already in place only
    /// the journal is cleaned up. Returns false when the journal was left in place.
    /// </summary>
    public static bool RecoverInterrupted(string target, IApplyFileSystem fs, Func<int, long, bool>? isAlive = null)
    {
        string journalPath = Path.Combine(target, JournalFileName);
        if (!File.Exists(journalPath)) return false;

        try
        {
            var journal = JsonSerializer.Deserialize<SwapJournal>(File.ReadAllText(journalPath), Json);
            if (journal is null) { TryDeleteFile(journalPath); return true; }
            // A journal whose pid is still running and whose start time matches belongs to a swap
            // in progress; recovering it now would move files out from under that process.
            if ((isAlive ?? ProcessIsAlive)(journal.Pid, journal.ProcessStartTicks)) return false; // that swap is still running: leave it alone

            string? installed = fs.ExeVersion(Path.Combine(target, "CydeLix.exe"));
            // A program already reporting the journal's version means the swap finished and only
            // its journal was left, so the files stay as they are.
            if (installed is not null && UpdatePolicy.Compare(installed, journal.Version) == 0)
            {
                UpdateLog.Info("An earlier swap to " + journal.Version + " had finished; cleaning up.");
            }
            else
            {
                UpdateLog.Warn("An earlier swap to " + journal.Version + " was interrupted; putting the previous files back.");
                bool restored = true;
                foreach (var item in journal.Items)
                {
                    string current = Path.Combine(target, item.Name);
                    string backup = Path.Combine(journal.BackupDir, item.Name);
                    // Where the item was staged: if it is still there, it was never moved in.
                    string staged = Path.Combine(journal.StagingDir, "x", "CydeLix", item.Name);
                    try
                    {
                        if (item.HadOld)
                        {
                            // Without a backup copy there is nothing to put back.
                            if (!fs.Exists(backup)) continue;
                            if (fs.Exists(current)) fs.Delete(current);
                            fs.Move(backup, current, item.IsDirectory);
                        }
                        else if (fs.Exists(current) && !fs.Exists(staged))
                        {
                            fs.Delete(current); // only an item this swap moved in
                        }
                    }
                    catch (Exception ex)
                    {
                        restored = false;
                        UpdateLog.Error("Recovery could not restore " + item.Name, ex);
                    }
                }
                // When any item could not be put back, the journal and staging folder stay and the
                // backup is marked to keep, so nothing left for a manual restore is deleted.
                if (!restored) { MarkBackupToKeep(journal.BackupDir); return true; }
                RemoveEmptyBackup(journal.BackupDir);
            }

            UpdateStaging.TryDelete(Path.Combine(target, UpdateApplier.StagingFolderName));
            TryDeleteFile(journalPath);
            return true;
        }
        catch (Exception ex)
        {
            UpdateLog.Warn("An interrupted swap could not be recovered: " + ex.Message);
            return false;
        }
    }

    private static bool ProcessIsAlive(int pid, long startTicks)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            // A start time of zero or less means no fingerprint was stored, and any process with
            // that pid is taken as the writer.
            return startTicks <= 0 || p.StartTime.ToUniversalTime().Ticks == startTicks;
        }
        catch { return false; }
    }

    /// <summary>The pid-identification fingerprint of this process, stored in a journal so a later process can tell it apart from a reused pid.</summary>
    public static long CurrentProcessStartTicks()
    {
        // Zero is returned when the start time cannot be read; ProcessIsAlive then trusts the pid
        // alone.
        try { using var p = Process.GetCurrentProcess(); return p.StartTime.ToUniversalTime().Ticks; }
        catch { return 0; }
    }

    /// <summary>The names listed in the record left by the previous swap, or null when there is none.</summary>
    public static HashSet<string>? ReadInstalledNames(string target)
    {
        try
        {
            string path = Path.Combine(target, InstalledFileName);
            if (!File.Exists(path)) return null;
            var record = JsonSerializer.Deserialize<InstalledRecord>(File.ReadAllText(path), Json);
            return record?.Names is null ? null : new HashSet<string>(record.Names, StringComparer.OrdinalIgnoreCase);
        }
        catch { return null; }
    }

    private static void WriteInstalledNames(string target, string version, IEnumerable<string> names)
    {
        try { File.WriteAllText(Path.Combine(target, InstalledFileName), JsonSerializer.Serialize(new InstalledRecord(version, names.ToList()), Json)); }
        catch (Exception ex) { UpdateLog.Warn("Could not record the installed files: " + ex.Message); }
    }

    /// <summary>Drops older backups, except those a failed roll-back marked to keep.</summary>
    private static void RemoveOlderBackups(string target)
    {
        try
        {
            string backup = Path.Combine(target, ".cc-backup");
            if (!Directory.Exists(backup)) return;
            foreach (string dir in Directory.EnumerateDirectories(backup))
                if (!File.Exists(Path.Combine(dir, ".cc-keep"))) UpdateStaging.TryDelete(dir);
        }
        catch { }
    }

    private static void TryDeleteFile(string path) { try { File.Delete(path); } catch { } }

    private static void Retry(Action action, string what, Action<int> sleepMs)
    {
        int attempt = 0;
        while (true)
        {
            try { action(); return; }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && attempt < 11)
            {
                UpdateLog.Warn($"Could not {what} (attempt {attempt + 1}): {ex.Message}");
                sleepMs((int)Backoff(attempt).TotalMilliseconds);
                attempt++;
            }
        }
    }

    /// <returns>true when <paramref name="pid"/> is no longer running (it exited, or it is no longer the old app).</returns>
    internal static bool WaitForProcess(int pid, long? expectedStartTicks, TimeSpan timeout)
    {
        Process p;
        try { p = Process.GetProcessById(pid); }
        catch (ArgumentException) { return true; }
        catch (Exception ex) { UpdateLog.Warn($"Could not inspect pid {pid}: {ex.Message}"); return true; }

        using (p)
        {
            if (!IsTheOldApp(p, expectedStartTicks))
            {
                UpdateLog.Info($"Pid {pid} is no longer the old CydeLix; it has exited.");
                return true;
            }
            try
            {
                // The short pause after exit gives the system time to release handles the old
                // process still held on its files.
                if (p.WaitForExit(timeout)) { Thread.Sleep(300); return true; }
                return false;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // No wait handle (e.g. elevation mismatch or SYNCHRONIZE denied): poll the pid for the timeout.
                var deadline = DateTime.UtcNow + timeout;
                while (DateTime.UtcNow < deadline)
                {
                    try
                    {
                        using var q = Process.GetProcessById(pid);
                        if (!IsTheOldApp(q, expectedStartTicks)) return true;
                    }
                    catch (ArgumentException) { Thread.Sleep(300); return true; }
                    Thread.Sleep(250);
                }
                return false;
            }
        }
    }

    internal static bool IsTheOldApp(Process p, long? expectedStartTicks)
    {
        if (expectedStartTicks is not long ticks) return true; // no fingerprint: trust the recorded pid (fallback path)
        // A start time within one second counts as a match, so a small clock rounding still
        // matches while a reused pid almost never does.
        try { return Math.Abs(p.StartTime.ToUniversalTime().Ticks - ticks) < TimeSpan.TicksPerSecond; }
        catch { return true; }
    }

    /// <summary>Can files be created in <paramref name="folder"/>? Probes with a file that deletes itself.</summary>
    public static bool IsWritable(string folder)
    {
        try
        {
            string probe = Path.Combine(folder, ".cc-write-test-" + Guid.NewGuid().ToString("N"));
            // DeleteOnClose removes the probe file when the handle closes, so a successful test
            // leaves nothing behind.
            using (File.Create(probe, 1, FileOptions.DeleteOnClose)) { }
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Ask for administrator rights and run only the swap step inside the install folder. Returns null when the prompt was declined.
    /// </summary>
    private static int? RunElevatedSwap(string installedExe, string source, string target)
    {
        try
        {
            string args = CommandLineOptions.Join(new[] { "--apply-update", "--swap-only", "--source", source, "--target", target });

            var psi = new ProcessStartInfo(installedExe)
            {
                UseShellExecute = true,
                Verb = "runas",
                Arguments = args,
                WorkingDirectory = target,
            };
            using var child = Process.Start(psi);
            // 13 is the same code a crashed child returns, so a failure to start is reported as
            // Refused.
            if (child is null) return 13;
            if (!child.WaitForExit(ElevatedSwapTimeout))
            {
                UpdateLog.Error("The administrator step did not finish in time.", null);
                return 13;
            }
            return child.ExitCode;
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223) // ERROR_CANCELLED
        {
            return null;
        }
        catch (Exception ex)
        {
            UpdateLog.Error("Could not start the elevated apply step", ex);
            return 13;
        }
    }

    private static void Relaunch(string exe, string workingDirectory, string[] args)
    {
        try
        {
            // A missing program is logged and skipped, because this is run on failure paths where
            // a throw would hide the first error.
            if (!File.Exists(exe))
            {
                UpdateLog.Error("Cannot start " + exe + ": it does not exist.", null);
                return;
            }
            Process.Start(new ProcessStartInfo(exe)
            {
                Arguments = CommandLineOptions.Join(args),
                UseShellExecute = false,
                WorkingDirectory = workingDirectory,
            });
            UpdateLog.Info("Started " + exe + " " + CommandLineOptions.Join(args));
        }
        catch (Exception ex) { UpdateLog.Error("Could not start " + exe, ex); }
    }

    /// <summary>
    /// Error text is cut down so the relaunch arguments stay short; for example, a 400-character
    /// error becomes its first 250 characters after the prefix.
    /// </summary>
    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max];
}
