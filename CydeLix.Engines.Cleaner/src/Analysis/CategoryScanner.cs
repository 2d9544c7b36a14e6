/*
 * Scans one cleanup category per call and turns what it finds into scored AnalyzedItem entries.
 * ScanAsync first records whether elevation is missing and which locking processes are running,
 * then picks a strategy by the rule's granularity: file walks, whole directories, orphaned program
 * folders, the Recycle Bin, an external command, or uninstall registry entries. Each strategy
 * skips paths the SafetyGuard protects, scores candidates with ConfidenceScorer and passes them to
 * Add. Add appends to the CategoryState under a lock and updates the session totals atomically,
 * because parallel directory walks call back from several threads. Command size measurements live
 * in a static dictionary keyed by rule Id, so every scanner instance shares them for six hours.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

using CydeLix.Core.Files;
using CydeLix.Core.Logging;
using CydeLix.Engines.Cleaner.Platform;
using CydeLix.Engines.Cleaner.Rules;
using CydeLix.Engines.Cleaner.Safety;

namespace CydeLix.Engines.Cleaner.Analysis;

/// <summary>
/// Runs analysis rules. Every item it produces has already been classified,
/// protection-checked and confidence-scored; the cleanup stage still re-checks
/// everything, so nothing here is trusted for deletion.
/// </summary>
public sealed partial class CategoryScanner
{
    /// <summary>
    /// Supplies the clock, environment-variable expansion, process and registry queries, the
    /// elevation flag and the walk parallelism; all age comparisons use _env.Clock(), not the
    /// system clock.
    /// </summary>
    private readonly CleanerEnvironment _env;
    /// <summary>
    /// Consulted at every level (resolved root, each walked subdirectory and each file) before
    /// anything is added.
    /// </summary>
    private readonly SafetyGuard _guard;

    public CategoryScanner(CleanerEnvironment env, SafetyGuard guard)
    {
        _env = env;
        _guard = guard;
    }

    /// <summary>A friendlier name for a lock-file owner.</summary>
    private static readonly Dictionary<string, string> ProcessDisplayNames =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["chrome"] = "Chrome",
            ["msedge"] = "Microsoft Edge",
            ["brave"] = "Brave",
            ["opera"] = "Opera",
            ["vivaldi"] = "Vivaldi",
            ["chromium"] = "Chromium",
            ["firefox"] = "Firefox",
            ["discord"] = "Discord",
            ["discordptb"] = "Discord PTB",
            ["discordcanary"] = "Discord Canary",
            ["spotify"] = "Spotify",
            ["teams"] = "Microsoft Teams",
            ["ms-teams"] = "Microsoft Teams",
            ["msteams"] = "Microsoft Teams",
            ["slack"] = "Slack",
            ["code"] = "VS Code",
            ["code - insiders"] = "VS Code Insiders",
            ["steam"] = "Steam",
            ["explorer"] = "File Explorer",
            ["node"] = "Node.js",
            ["npm"] = "npm",
            ["yarn"] = "Yarn",
            ["python"] = "Python",
            ["pip"] = "pip",
            ["dotnet"] = "dotnet",
            ["msbuild"] = "MSBuild",
            ["devenv"] = "Visual Studio",
            ["java"] = "Java",
            ["gradle"] = "Gradle",
            ["cargo"] = "Cargo",
            ["go"] = "Go",
            ["adobe premiere pro"] = "Premiere Pro",
            ["afterfx"] = "After Effects",
            ["adobe media encoder"] = "Media Encoder",
            ["adobe audition"] = "Audition",
        };

    /// <summary>
    /// Lookup ignores case; an unknown name just has its first letter upper-cased, so "blender"
    /// becomes "Blender", and an empty string is returned unchanged.
    /// </summary>
    public static string DisplayName(string process)
        => ProcessDisplayNames.TryGetValue(process, out var name)
            ? name
            : (process.Length > 0 ? char.ToUpperInvariant(process[0]) + process[1..] : process);

    public async Task ScanAsync(AnalysisSession session, CategoryState cat, CancellationToken ct)
    {
        var rule = cat.Rule;
        // Set only when the rule needs elevation and the process lacks it; the last step of
        // ScanAsync uses it to decide whether an empty result reads "Needs administrator".
        cat.RequiresElevation = rule.RequiresElevation && !_env.IsElevated;

        // Informational rules return before the locker snapshot, so they get no items and no
        // RunningLockers, only a skip reason.
        if (rule.Granularity == ItemGranularity.Informational)
        {
            cat.SkippedReason = rule.SkipReason ?? "Not cleaned.";
            return;
        }

        // Which locking processes are currently running? One snapshot per category.
        foreach (var proc in rule.LockingProcesses)
        {
            bool running;
            try
            {
                running = _env.Processes.IsRunning(proc);
            }
            catch
            {
                // A failing process query counts as not running, so it never aborts the category.
                running = false;
            }
            if (running)
            {
                var display = DisplayName(proc);
                // Several process names share one display name (teams, ms-teams and msteams all
                // map to "Microsoft Teams"), so the Contains check keeps each name in the list
                // once.
                if (!cat.RunningLockers.Contains(display)) cat.RunningLockers.Add(display);
            }
        }

        // A granularity with no case here falls through and leaves the category with no items and
        // no skip reason.
        switch (rule.Granularity)
        {
            case ItemGranularity.Files:
                ScanFiles(session, cat, ct);
                break;
            case ItemGranularity.WholeDir:
                ScanWholeDirs(session, cat, ct);
                break;
            case ItemGranularity.OrphanDirs:
                ScanOrphanDirs(session, cat, ct);
                break;
            case ItemGranularity.RecycleBin:
                ScanRecycleBin(session, cat);
                break;
            case ItemGranularity.Command:
                await ScanCommandAsync(session, cat, ct).ConfigureAwait(false);
                break;
            case ItemGranularity.Registry:
                ScanRegistry(session, cat);
                break;
        }

        // The reason is set only when nothing at all was found, some directory was denied, and
        // elevation is missing; a partial result keeps its items and gets no skip reason.
        if (cat.Items.Count == 0 && cat.AccessDeniedDirs > 0 && cat.RequiresElevation)
            cat.SkippedReason = "Needs administrator";
    }

    // --- Files (and directories whose emptiness we prune afterwards) ---

    private void ScanFiles(AnalysisSession session, CategoryState cat, CancellationToken ct)
    {
        var rule = cat.Rule;
        // Shared by every location and template of the rule and compared without case, so
        // overlapping templates that resolve to the same root are walked once and not counted
        // twice.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var loc in rule.Locations)
        {
            // One location template can expand to several concrete templates, and each is resolved
            // on its own.
            foreach (var template in PathTemplate.Expand(loc.Template, _env.Env))
            {
                ct.ThrowIfCancellationRequested();
                IReadOnlyList<ResolvedPath> resolved;
                try
                {
                    // Cancellation is rethrown to end the whole scan; any other resolution failure
                    // counts as one error and skips only this template.
                    resolved = PathTemplate.Resolve(template, ct);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    cat.Errors++;
                    Log.Debug($"{rule.Id}: {template} could not be resolved: {ex.Message}");
                    continue;
                }

                foreach (var root in resolved)
                {
                    // A root already seen under another template is skipped silently.
                    if (!seen.Add(root.Path)) continue;

                    // Protected roots are skipped without counting an error.
                    if (_guard.IsProtected(root.Path, out var why))
                    {
                        Log.Debug($"{rule.Id}: skipping protected {root.Path} ({why})");
                        continue;
                    }

                    if (root.IsDirectory)
                    {
                        // The root is queued for empty-directory pruning whether or not the walk
                        // recurses.
                        if (loc.PruneEmptyDirs) cat.PruneRoots.Add(root.Path);

                        // The directory predicate stops the walker from descending into protected
                        // subdirectories; the error callback runs on walker threads, hence
                        // Interlocked.
                        if (loc.Recurse)
                        {
                            // Large parallel walk.
                            DirectoryWalker.WalkParallel(
                                root.Path, ct,
                                f => ConsiderFile(session, cat, loc, f),
                                d => !_guard.IsProtected(d.Path),
                                (_, ex) =>
                                {
                                    Interlocked.Increment(ref cat.Errors);
                                    if (ex is UnauthorizedAccessException)
                                        Interlocked.Increment(ref cat.AccessDeniedDirs);
                                },
                                _env.WalkParallelism);
                        }
                        else
                        {
                            // Only the root's immediate entries are visited here.
                            DirectoryWalker.Walk(
                                root.Path, recursive: false, ct,
                                f => ConsiderFile(session, cat, loc, f),
                                onError: (_, ex) =>
                                {
                                    Interlocked.Increment(ref cat.Errors);
                                    if (ex is UnauthorizedAccessException)
                                        Interlocked.Increment(ref cat.AccessDeniedDirs);
                                });
                        }
                    }
                    else
                    {
                        // A single file given as the template itself.
                        try
                        {
                            var fi = new FileInfo(root.Path);
                            // A reparse point named directly by a template is skipped without
                            // counting an error.
                            if ((fi.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                            // A WalkEntry is built by hand so a single file goes through the same
                            // filters and scoring as walked files.
                            ConsiderFile(session, cat, loc, new WalkEntry(
                                fi.FullName, fi.Name, false, fi.Length,
                                fi.LastWriteTimeUtc, fi.CreationTimeUtc, fi.Attributes));
                        }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                        {
                            cat.Errors++;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Called concurrently by the parallel walker; it checks protection again for the file itself,
    /// because the walker's predicate only covers directories.
    /// </summary>
    private void ConsiderFile(AnalysisSession session, CategoryState cat, CleanLocation loc, in WalkEntry f)
    {
        var rule = cat.Rule;

        if (_guard.IsProtected(f.Path, out _)) return;

        // Age, size, extension and name filters.
        if (!PassesFilters(rule.Filters, loc, f, _env.Clock())) return;

        // Only the first running locker is passed to the scorer, even when several are running.
        var scored = ConfidenceScorer.Score(rule, new ConfidenceScorer.Input(
            LastWriteUtc: f.LastWriteUtc,
            CreationUtc: f.CreationUtc,
            Attributes: f.Attributes,
            RunningLockerName: cat.RunningLockers.FirstOrDefault()), _env.Clock());

        // MinAgeDays records the effective threshold, with the location's value ahead of the
        // rule's, the same precedence PassesFilters uses.
        Add(session, cat, new AnalyzedItem
        {
            Path = f.Path,
            Kind = CleanItemKind.File,
            SizeBytes = f.Length,
            ModifiedUtc = f.LastWriteUtc,
            Confidence = scored.Confidence,
            Reason = scored.Reason,
            Quarantinable = true,
            NeedsElevation = rule.RequiresElevation && !_env.IsElevated,
            DriveRoot = DriveOf(f.Path),
            MinAgeDays = loc.MinAgeDays ?? rule.Filters.MinAgeDays,
        });
    }

    /// <summary>
    /// Whether a file or directory should be offered for cleaning: age (the
    /// location's own threshold taking precedence), size, extension and name
    /// filters. Shared by every scan path so cached and fresh results agree.
    /// </summary>
    public static bool PassesFilters(RuleFilters filters, CleanLocation loc, in WalkEntry f, DateTime nowUtc)
    {
        // Age counts from the timestamp ConfidenceScorer.Newest picks from the write and creation
        // times, or from the last write when it returns null; a threshold of zero or less turns
        // the age check off. With a threshold of 7 and a picked time 3 days ago, 3 days is under
        // 7, so the file is rejected.
        var age = loc.MinAgeDays ?? filters.MinAgeDays;
        if (age > 0 && nowUtc - (ConfidenceScorer.Newest(f.LastWriteUtc, f.CreationUtc) ?? f.LastWriteUtc)
            < TimeSpan.FromDays(age))
            return false;
        // A MinSizeBytes of zero lets every size through.
        if (f.Length < filters.MinSizeBytes) return false;

        // The extension test applies only when the list is non-empty; the file's extension is
        // normalized by FileCategorizer before a case-insensitive match.
        if (filters.Extensions is { Length: > 0 } exts)
        {
            var ext = FileCategorizer.NormalizeExtension(System.IO.Path.GetExtension(f.Name));
            var match = false;
            foreach (var e in exts)
                if (string.Equals(e, ext, StringComparison.OrdinalIgnoreCase)) { match = true; break; }
            if (!match) return false;
        }

        // When include patterns exist, at least one must match the name or path.
        if (filters.IncludePatterns is { Length: > 0 } inc)
        {
            var match = false;
            foreach (var p in inc)
                if (PathTemplate.GlobMatches(p, f.Name, f.Path)) { match = true; break; }
            if (!match) return false;
        }

        // Excludes are checked last, so an exclude match rejects a file even when an include
        // pattern matched it.
        foreach (var p in filters.ExcludePatterns)
            if (PathTemplate.GlobMatches(p, f.Name, f.Path)) return false;

        return true;
    }

    // --- Whole caches/build folders ---

    private void ScanWholeDirs(AnalysisSession session, CategoryState cat, CancellationToken ct)
    {
        // Each resolved directory becomes a single item covering its whole contents.
        var rule = cat.Rule;

        foreach (var loc in rule.Locations)
        {
            foreach (var template in PathTemplate.Expand(loc.Template, _env.Env))
            {
                foreach (var dir in PathTemplate.Resolve(template, ct))
                {
                    if (!dir.IsDirectory) continue;
                    if (_guard.IsProtected(dir.Path, out _)) continue;
                    // A non-null IgnoreRefusal result means the guard refuses this directory, so
                    // it is not offered.
                    if (_guard.IgnoreRefusal(dir.Path, isDirectory: true) != null) continue;

                    // Enumeration itself can be denied (e.g. an unreadable project folder);
                    // that must not abort the whole category. Probe the directory's top
                    // level before sizing it, so a denied folder is skipped rather than
                    // half-emptied or reported as an error mid-clean.
                    try
                    {
                        using var probe = Directory.EnumerateFileSystemEntries(dir.Path).GetEnumerator();
                        // The result of MoveNext is ignored; an empty directory passes the probe
                        // and is sized as zero.
                        probe.MoveNext();
                    }
                    catch (UnauthorizedAccessException)
                    {
                        cat.Errors++;
                        cat.AccessDeniedDirs++;
                        continue;
                    }
                    catch (IOException ex)
                    {
                        cat.Errors++;
                        Log.Debug($"{rule.Id}: {dir.Path} could not be opened: {ex.Message}");
                        continue;
                    }

                    // Measure errors always add to Errors, but count as access-denied only when
                    // the rule needs elevation that is missing, which lets "Needs administrator"
                    // apply.
                    var sized = DirectoryWalker.Measure(dir.Path, ct);
                    cat.Errors += sized.ErrorCount;
                    if (sized.ErrorCount > 0 && rule.RequiresElevation && !_env.IsElevated)
                        cat.AccessDeniedDirs += sized.ErrorCount;

                    // When Measure found no write time (DateTime.MinValue, for example in an empty
                    // directory), the directory's own timestamp is used instead.
                    var modified = sized.NewestWriteUtc == DateTime.MinValue
                        ? Directory.GetLastWriteTimeUtc(dir.Path)
                        : sized.NewestWriteUtc;

                    var scored = ConfidenceScorer.Score(rule, new ConfidenceScorer.Input(
                        LastWriteUtc: modified,
                        CreationUtc: null,
                        Attributes: FileAttributes.Directory,
                        RunningLockerName: cat.RunningLockers.FirstOrDefault()), _env.Clock());

                    // A rule that takes ownership on denial marks its items as not quarantinable;
                    // UnitCount is at least 1, so an empty folder still counts as one found unit.
                    Add(session, cat, new AnalyzedItem
                    {
                        Path = dir.Path,
                        Kind = CleanItemKind.Dir,
                        SizeBytes = sized.Bytes,
                        ModifiedUtc = modified,
                        Confidence = scored.Confidence,
                        Reason = $"{scored.Reason} · {sized.Files:N0} files",
                        Quarantinable = !rule.TakeOwnershipOnDenied,
                        NeedsElevation = rule.RequiresElevation && !_env.IsElevated,
                        DriveRoot = DriveOf(dir.Path),
                        UnitCount = Math.Max(1, sized.Files),
                    });
                }
            }
        }
    }

    // --- Leftover program data ---

    private void ScanOrphanDirs(AnalysisSession session, CategoryState cat, CancellationToken ct)
    {
        // Builds an index of what installed or running programs reference; if any of those queries
        // throws, the whole category is skipped with the message as the reason.
        var rule = cat.Rule;

        InstallIndex index;
        try
        {
            index = new InstallIndex(
                _env.InstallRegistry.UninstallEntries(),
                _env.InstallRegistry.ReferencedExecutables(),
                _env.Processes.RunningExecutablePaths());
        }
        catch (Exception ex)
        {
            cat.SkippedReason = "The list of installed programs could not be read: " + ex.Message;
            return;
        }

        // Only the first value of LOCALAPPDATA is used, and it may be null; it decides below
        // whether a folder needs elevation.
        var localAppData = _env.Env.Resolve("LOCALAPPDATA").FirstOrDefault();

        foreach (var loc in rule.Locations)
        {
            foreach (var template in PathTemplate.Expand(loc.Template, _env.Env))
            {
                // `template` may itself name a directory (…\Microsoft) under which
                // per-program folders live, so each candidate child is the unit.
                foreach (var dir in PathTemplate.Resolve(template, ct))
                {
                    // The cheap checks run before any walk: protection, guard refusal, the
                    // never-orphan folder-name list, and whether the install index references the
                    // path.
                    ct.ThrowIfCancellationRequested();
                    if (!dir.IsDirectory) continue;
                    if (_guard.IsProtected(dir.Path, out _)) continue;
                    if (_guard.IgnoreRefusal(dir.Path, isDirectory: true) != null) continue;
                    if (OrphanDetector.NeverOrphan.Contains(Path.GetFileName(dir.Path))) continue;
                    if (index.IsReferenced(dir.Path, out _)) continue;

                    // These accumulators are shared by the parallel onFile callbacks; gate
                    // serializes their updates, and errors is updated with Interlocked instead.
                    long bytes = 0, files = 0;
                    DateTime? newestExe = null, newestAny = null;
                    var errors = 0;
                    var gate = new object();
                    DirectoryWalker.WalkParallel(
                        dir.Path, ct,
                        onFile: f =>
                        {
                            lock (gate)
                            {
                                bytes += f.Length;
                                files++;
                                // newestAny tracks every file, while newestExe tracks only program
                                // files; the detector receives both.
                                if (newestAny is null || f.LastWriteUtc > newestAny) newestAny = f.LastWriteUtc;
                                if (IsProgramFile(f.Name) && (newestExe is null || f.LastWriteUtc > newestExe))
                                    newestExe = f.LastWriteUtc;
                            }
                        },
                        onError: (_, _) => Interlocked.Increment(ref errors),
                        degree: _env.WalkParallelism);
                    // The folder's error count is added to the category before the folder is
                    // dropped, so skipped folders still show up in Errors.
                    Interlocked.Add(ref cat.Errors, errors);
                    // An incomplete size must never drive a confident verdict.
                    if (errors > 0) continue;

                    var candidate = new OrphanDetector.Candidate(
                        dir.Path, Path.GetFileName(dir.Path), newestExe, newestAny, files, bytes);
                    // The age threshold takes the location's value first, then the rule's.
                    var verdict = OrphanDetector.EvaluateFolder(candidate, index,
                        _env.Clock(), loc.MinAgeDays ?? rule.Filters.MinAgeDays);
                    if (!verdict.IsOrphan) continue;

                    // No locker name is passed, because orphan folders are judged apart from the
                    // rule's locking processes.
                    var scored = ConfidenceScorer.Score(rule, new ConfidenceScorer.Input(
                        LastWriteUtc: newestAny,
                        CreationUtc: null,
                        Attributes: FileAttributes.Directory,
                        RunningLockerName: null), _env.Clock());

                    // The trailing backslash keeps a sibling from matching: with LOCALAPPDATA at
                    // C:\Users\a\AppData\Local, a folder under C:\Users\a\AppData\LocalLow does
                    // not count as in the profile.
                    var inUserProfile = localAppData != null
                        && dir.Path.StartsWith(localAppData + "\\", StringComparison.OrdinalIgnoreCase);

                    Add(session, cat, new AnalyzedItem
                    {
                        Path = dir.Path,
                        Kind = CleanItemKind.Dir,
                        SizeBytes = bytes,
                        ModifiedUtc = newestAny,
                        Confidence = Math.Clamp(files == 0 ? scored.Confidence + 20 : scored.Confidence, 0, 100),
                        Reason = $"{rule.ItemNoun} · {verdict.Reason} · {files:N0} files",
                        Quarantinable = true,
                        NeedsElevation = !inUserProfile && !_env.IsElevated,
                        DriveRoot = DriveOf(dir.Path),
                        UnitCount = Math.Max(1, files),
                    });
                }
            }
        }
    }

    /// <summary>
    /// The match ignores case, so "Setup.EXE" counts; a name with no extension yields an empty
    /// string and is not a program file.
    /// </summary>
    private static bool IsProgramFile(string name)
    {
        var ext = Path.GetExtension(name);
        return ext.Equals(".exe", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".dll", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".sys", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".msi", StringComparison.OrdinalIgnoreCase);
    }

    // --- Recycle Bin ---

    private void ScanRecycleBin(AnalysisSession session, CategoryState cat)
    {
        // Produces one item per drive; a failing query skips the category with the exception
        // message as the reason.
        IReadOnlyList<RecycleBinInfo> drives;
        try
        {
            drives = _env.RecycleBin.Query();
        }
        catch (Exception ex)
        {
            cat.SkippedReason = "The Recycle Bin could not be queried: " + ex.Message;
            return;
        }

        foreach (var drive in drives)
        {
            // A drive is listed when either its count or its byte total is positive.
            if (drive.Count <= 0 && drive.Bytes <= 0) continue;
            // The reason trims the trailing backslash, so "C:\" reads as "C:"; Recycle Bin items
            // are never quarantinable and never need elevation.
            Add(session, cat, new AnalyzedItem
            {
                Path = drive.DriveRoot,
                Kind = CleanItemKind.RecycleBin,
                SizeBytes = drive.Bytes,
                ModifiedUtc = null,
                Confidence = cat.Rule.BaseConfidence,
                Reason = $"{drive.Count:N0} deleted {(drive.Count == 1 ? "item" : "items")} in the Recycle Bin on {drive.DriveRoot.TrimEnd('\\')}",
                Quarantinable = false,
                NeedsElevation = false,
                DriveRoot = drive.DriveRoot,
                UnitCount = Math.Max(1, drive.Count),
            });
        }
    }

    // --- External commands (DISM) ---

    /// <summary>
    /// The size measurement is memoised for a few hours, so re-running
    /// DISM /AnalyzeComponentStore is not needed on every analysis.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (DateTime At, long Bytes, string Label)> CommandMeasurements =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Entries are keyed by rule Id and, being static, are shared across scanner instances and
    /// sessions.
    /// </summary>
    private static readonly TimeSpan CommandMeasurementTtl = TimeSpan.FromHours(6);

    /// <summary>
    /// Adds exactly one item unless there is no command spec or the executable cannot be found; the
    /// size stays 0 unless a measurement succeeds or a cached one applies.
    /// </summary>
    private async Task ScanCommandAsync(AnalysisSession session, CategoryState cat, CancellationToken ct)
    {
        var rule = cat.Rule;
        var spec = rule.Command;
        if (spec == null)
        {
            cat.SkippedReason = "No command configured.";
            return;
        }

        // Only the first expansion of the file name is used; if it is missing, the category is
        // skipped.
        var exe = PathTemplate.Expand(spec.FileName, _env.Env).FirstOrDefault();
        if (exe == null || !File.Exists(exe))
        {
            cat.SkippedReason = Path.GetFileName(spec.FileName) + " is not available on this system.";
            return;
        }

        long bytes = 0;
        // The default label stays when the rule has no analyze arguments, or when the process is
        // elevated but the session did not ask for measurement.
        string measured = rule.ItemNoun + " · size is measured only when the category is selected for analysis";
        if (spec.AnalyzeArguments is { } analyze)
        {
            // Measuring DISM is the slow part here; analyze only when requested, and be frank
            // about what was and was not measured. The answer is cached for a few hours.
            if (CommandMeasurements.TryGetValue(rule.Id, out var cached)
                && _env.Clock() - cached.At < CommandMeasurementTtl)
            {
                bytes = cached.Bytes;
                measured = cached.Label;
            }
            else if (session.MeasureCommands && _env.IsElevated)
            {
                try
                {
                    // The analysis is given three minutes; on a timeout or a nonzero exit the size
                    // stays 0.
                    var r = await _env.Commands.RunAsync(exe, analyze, TimeSpan.FromMinutes(3), ct).ConfigureAwait(false);
                    if (!r.TimedOut && r.ExitCode == 0 && TryParseDismAnalysis(r.Output, out var b, out var rec))
                    {
                        bytes = b;
                        // DISM's recommendation is shown as information only.
                        measured = rec switch
                        {
                            true => $"{rule.ItemNoun} · cleanup {"recommended"} by DISM · about {ByteSize.Format(b)} reclaimable",
                            false => $"{rule.ItemNoun} · cleanup not recommended by DISM · about {ByteSize.Format(b)} reclaimable",
                            _ => $"{rule.ItemNoun} · about {ByteSize.Format(b)} reclaimable",
                        };
                        // Only a successful parse is cached, so timeouts and failures are retried
                        // on the next analysis.
                        CommandMeasurements[rule.Id] = (_env.Clock(), bytes, measured);
                    }
                    else
                    {
                        // A failure changes only the label, and the item is still added with a
                        // size of 0.
                        measured = r.TimedOut
                            ? rule.ItemNoun + " · DISM analysis timed out; size unknown"
                            : $"{rule.ItemNoun} · DISM could not measure the store (exit code {r.ExitCode})";
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation ends the scan; any other exception becomes part of the label
                    // text.
                    throw;
                }
                catch (Exception ex)
                {
                    measured = rule.ItemNoun + " · size unknown (" + ex.Message + ")";
                }
            }
            else if (!_env.IsElevated)
            {
                measured = rule.ItemNoun + " · needs administrator rights to measure and run";
            }
        }

        // Path holds a display command line built from the executable's file name and the run
        // arguments, not the analyze arguments.
        Add(session, cat, new AnalyzedItem
        {
            Path = Path.GetFileName(exe) + " " + spec.Arguments,
            Kind = CleanItemKind.Command,
            SizeBytes = bytes,
            ModifiedUtc = null,
            Confidence = rule.BaseConfidence,
            Reason = measured,
            Quarantinable = false,
            NeedsElevation = rule.RequiresElevation && !_env.IsElevated,
            DriveRoot = DriveOf(exe),
        });
    }

    /// <summary>Pull reclaimable-size and recommendation figures out of DISM /AnalyzeComponentStore output.</summary>
    public static bool TryParseDismAnalysis(string output, out long reclaimableBytes, out bool? cleanupRecommended)
    {
        // The outputs are reset first, so a false return leaves the size at 0 and the
        // recommendation null.
        reclaimableBytes = 0;
        cleanupRecommended = null;
        var sizes = new List<(string Label, long Bytes)>();
        foreach (var raw in output.Split('\n'))
        {
            // Splitting on '\n' and trimming also removes the '\r' of Windows line endings.
            var line = raw.Trim();
            var m = SizeLine().Match(line);
            // A comma is read as a decimal point before the invariant parse; "Cache and Temporary
            // Data : 1.25 GB" yields 1.25 × 1073741824 = 1342177280 bytes.
            if (m.Success && double.TryParse(m.Groups[2].Value.Replace(',', '.'),
                    System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var val))
            {
                var unit = m.Groups[3].Value.ToUpperInvariant();
                // "bytes" and any other unit take a multiplier of 1; the product is truncated to a
                // long.
                var mult = unit switch { "KB" => 1024.0, "MB" => 1048576.0, "GB" => 1073741824.0, "TB" => 1099511627776.0, _ => 1.0 };
                sizes.Add((m.Groups[1].Value.Trim(), (long)(val * mult)));
            }
            // When several lines mention the recommendation, the last one wins; a line ending in
            // neither Yes nor No sets it to null.
            if (line.Contains("Cleanup Recommended", StringComparison.OrdinalIgnoreCase))
            {
                cleanupRecommended = line.EndsWith("Yes", StringComparison.OrdinalIgnoreCase) ? true
                    : line.EndsWith("No", StringComparison.OrdinalIgnoreCase) ? false : null;
            }
        }

        if (sizes.Count == 0) return false;
        // Prefer the backup + cache/temporary buckets; otherwise the fourth/fifth entries.
        var backups = sizes.FirstOrDefault(s => s.Label.Contains("Backups", StringComparison.OrdinalIgnoreCase));
        var cache = sizes.FirstOrDefault(s => s.Label.Contains("Cache", StringComparison.OrdinalIgnoreCase)
            || s.Label.Contains("Temporary", StringComparison.OrdinalIgnoreCase));
        if (backups.Label != null || cache.Label != null)
        {
            reclaimableBytes = backups.Bytes + cache.Bytes;
            return true;
        }
        // Without either labelled bucket, the fourth and fifth size lines are summed by position;
        // with fewer than five lines the parse fails.
        if (sizes.Count >= 5)
        {
            reclaimableBytes = sizes[3].Bytes + sizes[4].Bytes;
            return true;
        }
        return false;
    }

    /// <summary>"Backups and Disabled Features : 1234567 KB" — label, number, unit.</summary>
    [GeneratedRegex(@"^(.*?)\s*:\s*([\d][\d.,]*)\s*(bytes|KB|MB|GB|TB)\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex SizeLine();

    // --- Registry ---

    private void ScanRegistry(AnalysisSession session, CategoryState cat)
    {
        // Each uninstall entry that the detector judges orphaned becomes one zero-size item; a
        // failing registry read skips the category.
        var rule = cat.Rule;

        IReadOnlyList<UninstallEntry> entries;
        try
        {
            entries = _env.InstallRegistry.UninstallEntries();
        }
        catch (Exception ex)
        {
            cat.SkippedReason = "Add/Remove Programs entries could not be read: " + ex.Message;
            return;
        }

        foreach (var entry in entries)
        {
            // File.Exists and Directory.Exists are passed in as probes, so the detector checks the
            // real file system for the paths the entry names.
            var verdict = OrphanDetector.EvaluateUninstallEntry(entry, File.Exists, Directory.Exists);
            if (!verdict.IsOrphan) continue;

            // Both the short and the long machine-hive prefixes count; only those entries need
            // elevation, and registry items carry no drive root.
            var fromMachineHive = entry.KeyPath.StartsWith("HKLM", StringComparison.OrdinalIgnoreCase)
                || entry.KeyPath.StartsWith("HKEY_LOCAL_MACHINE", StringComparison.OrdinalIgnoreCase);

            Add(session, cat, new AnalyzedItem
            {
                Path = entry.KeyPath,
                Kind = CleanItemKind.Registry,
                SizeBytes = 0,
                ModifiedUtc = null,
                Confidence = rule.BaseConfidence,
                Reason = verdict.Reason,
                Quarantinable = false,
                NeedsElevation = fromMachineHive && !_env.IsElevated,
                DriveRoot = "",
            });
        }
    }

    // --- helpers ---

    private static void Add(AnalysisSession session, CategoryState cat, AnalyzedItem item)
    {
        // Locking on the category serializes appends from parallel walker threads; the session
        // counters are updated atomically, and Dirty is written with Volatile so readers on other
        // threads see the change.
        lock (cat) cat.Add(item);
        Interlocked.Add(ref session.ItemsFound, item.UnitCount);
        Interlocked.Add(ref session.BytesFound, item.SizeBytes);
        Volatile.Write(ref session.Dirty, 1);
    }

    /// <summary>
    /// Gives the root of a path, such as "C:\" for "C:\Temp\x.log"; a path with no root or one that
    /// makes GetPathRoot throw yields an empty string.
    /// </summary>
    public static string DriveOf(string path)
    {
        try
        {
            return Path.GetPathRoot(path) ?? "";
        }
        catch
        {
            return "";
        }
    }
}
