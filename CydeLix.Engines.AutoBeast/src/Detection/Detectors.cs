using System.Globalization;
using System.Text.RegularExpressions;
using CydeLix.Core;
using CydeLix.Core.Logging;
using CydeLix.Engines.AutoBeast.Catalog;
using CydeLix.Engines.AutoBeast.Platform;
using CydeLix.Engines.AutoBeast.Detection.Probes;
using Files = CydeLix.Core.Files;

namespace CydeLix.Engines.AutoBeast.Detection;

/// <summary>Carries out the detector each entry names.</summary>
public sealed class Detectors : IDetectorRunner
{
    public Detectors() { }

    public Detectors(AppPaths paths) => _paths = paths;

    private AppPaths Paths => _paths ?? DefaultPaths.Value;

    private static readonly Lazy<AppPaths> DefaultPaths = new(() => AppPaths.InLocalAppData());
    private readonly AppPaths? _paths;

    public async Task<DetectionResult> DetectAsync(VectorDefinition vector, DetectorContext context) {
        ArgumentNullException.ThrowIfNull(vector);
        ArgumentNullException.ThrowIfNull(context);

        DetectionResult result;
        if (context.Quick && !vector.Quick) {
            // `Nothing` would let Sweep record this as a real measurement of zero.
            result = DetectionResult.Nothing with { Detail = "skipped in quick scan" };
        }
        else {
            try {
                context.CancellationToken.ThrowIfCancellationRequested();
                result = await RunAsync(vector.Detector, vector, context).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (context.CancellationToken.IsCancellationRequested) {
                // Cancellation asked for by the caller is rethrown. An OperationCanceledException
                // raised while the token is not cancelled, such as an inner timeout, falls to the
                // general handler and becomes a reason.
                throw;
            }
            catch (Exception ex) {
                // One broken detector must not take down the others.
                var diag = $"detector failed for {vector.Id}: {ex.GetType().Name}: {ex.Message}";
                context.Log?.Invoke(diag);
                Log.Warn("autobeast: " + diag);
                // Bytes and Count stay at zero, and Reason tells the report why nothing was
                // measured.
                result = new DetectionResult { Reason = "Could not measure " + vector.Name + ": " + ex.Message };
            }
        }

        // Every result, including a quick-scan skip or a caught failure, passes through Finish, so
        // the lock, confidence and drive rules apply to all of them.
        return Finish(vector, result, context);
    }

    private async Task<DetectionResult> RunAsync(DetectorSpec spec, VectorDefinition vector,
                                                 DetectorContext ctx) {
        switch (spec) {
            case PathsDetector p: return DetectPaths(p, ctx);
            case CleanerRuleDetector c: return DetectCleanerRule(c, ctx);
            case CommandDetector c: return await DetectCommandAsync(c, vector, ctx).ConfigureAwait(false);
            case CompositeDetector comp: return await DetectCompositeAsync(comp, vector, ctx).ConfigureAwait(false);
            case ProbeDetector probe: return await DetectProbeAsync(probe, vector, ctx).ConfigureAwait(false);
            default: return new DetectionResult { Reason = "Detector " + spec.GetType().Name + " is not implemented." };
        }
    }

    // --- Post-processing common to every detector --------------------------------------

    private static DetectionResult Finish(VectorDefinition vector, DetectionResult r, DetectorContext ctx) {
        // A running program that holds these files blocks moving them.
        if (!r.Locked && vector.LockingProcesses.Length > 0) {
            var running = ctx.Probe.RunningProcesses();
            // The comparison lowercases each catalogue name, so the set of running processes has
            // to hold lowercased names for a match to be found.
            var hit = vector.LockingProcesses.FirstOrDefault(p => running.Contains(p.ToLowerInvariant()));
            if (hit != null) {
                r = r with {
                    Locked = true,
                    Reason = r.Reason ?? hit + " is running; close it so its files can be moved.",
                };
            }
        }

        // A young file means the bytes we sized are the ones still being written.
        var delta = r.ConfidenceDelta;
        if (HasYoungFiles(r, ctx)) {
            delta -= 10;
        }
        if (r.Estimated) {
            delta -= 15;
        }
        // The deductions stack. A young, estimated result loses 25 points, so a detector delta of
        // -10 would reach -35 and then clamp to -30. The composite uses the same bound of ±30.
        delta = Math.Clamp(delta, -30, 30);
        if (delta != r.ConfidenceDelta) {
            r = r with { ConfidenceDelta = delta };
        }

        // The evidence already knows where the bytes are, so the detector does not have to.
        if (r.Drive == null) {
            // Evidence goes first because it holds the largest items. Paths is the fallback when a
            // detector reports paths without evidence.
            var drive = ProbeHelpers.DriveOf(r.Evidence.FirstOrDefault()?.Path) ?? ProbeHelpers.DriveOf(r.Paths.FirstOrDefault());
            if (drive != null) {
                r = r with { Drive = drive };
            }
        }
        return r;
    }

    private static bool HasYoungFiles(DetectionResult r, DetectorContext ctx) {
        // One day is the "young" window. It is measured from the probe's clock, not
        // DateTime.UtcNow, so tests can fix the time.
        var cutoff = ctx.Probe.UtcNow.AddDays(-1);
        foreach (var e in r.Evidence) {
            if (e.ModifiedUtc is { } m && m >= cutoff) {
                try {
                    if (File.Exists(e.Path)) {
                        return true;
                    }
                }
                catch { }
            }
        }
        // `Evidence` keeps only the largest files; `Paths` carries them all, so look there
        // too, with the number of stats bounded.
        var probed = 0;
        foreach (var path in r.Paths) {
            // At most 256 paths are stat'ed, which keeps this post-pass cheap on vectors with
            // thousands of files.
            if (probed++ >= 256) {
                break;
            }
            try {
                if (File.Exists(path) && File.GetLastWriteTimeUtc(path) >= cutoff) {
                    return true;
                }
            }
            catch { }
        }
        return false;
    }

    // --- paths ---------------------------------------------------------------------------

    private DetectionResult DetectPaths(PathsDetector spec, DetectorContext ctx) {
        long bytes = 0;
        long count = 0;
        var denied = 0;
        var protect = 0;
        var files = new List<string>();
        var evidence = new List<BloatEvidence>();
	var locationsScanned = 0;
        // When exactly one location was walked, `lone` remembers that walk, and its per-file
        // evidence replaces the single per-location summary. Any whole-folder or single-file hit
        // resets it to null.
        WalkResult? lone = null;

        foreach (var ps in spec.Paths) {
            ctx.CancellationToken.ThrowIfCancellationRequested();

            IReadOnlyList<string> locations;
            try {
                locations = PathTemplate.Expand(ps.Template, ctx.Probe);
            }
            catch (Exception ex) {
                // A template the file cannot parse is a catalogue bug, not a crash.
                ctx.Log?.Invoke($"template {ps.Template} failed: {ex.Message}");
                // A bad template skips only this path spec. The remaining specs of the vector are
                // still measured.
                continue;
            }

            foreach (var location in locations) {
            ctx.CancellationToken.ThrowIfCancellationRequested();
                // Never measured, so never promisable.
                if (IsProtected(location, ctx)) {
                    // Protected and ignored locations are counted so the report can say how many
                    // were skipped. Their sizes are never read.
                    protect++;
                    continue;
                }
                if (Files.NetworkPath.IsNetwork(location)) {
                    ctx.Log?.Invoke($"network path skipped: {location}");
                    continue;
                }

                if (Directory.Exists(location)) {
                    // A folder counts as scanned before the ignore, exclude, age and size filters
                    // run, so a folder filtered out here still stops the single-walk evidence
                    // swap.
                    locationsScanned++;
                    if (ps.WholeDir) {
			if (IgnoreGuard.Refusal(ctx.Ignore, location, isDirectory: true) != null) {
			    protect++;
			    continue; // never measured where the ignore list forbids it
			}
			// Only names are compared – no walk, no size. See IsExcludedDirectory.
			if (IsExcludedDirectory(location, ps)) {
			    continue;
			}
			var sz = ProbeHelpers.DirSize(ctx, location, out var denied2,
				dedupeHardLinks: ps.DedupeHardLinks,
			   out var youngest);
			// An unreadable folder adds nothing to the size and is counted once toward the "could
			// not be read" note.
			if (denied2) { denied++; continue; }

			// `MinAgeDays` holds for the whole-folder shape as it does for the walk.
			if (ps.MinAgeDays > 0 && youngest is { } m && (ctx.Probe.UtcNow - m).TotalDays < ps.MinAgeDays) {
			    continue;
			}
			// A null size is treated as zero, so with a positive MinSizeBytes an unsized folder is
			// dropped.
			if (ps.MinSizeBytes > 0 && (sz ?? 0) < ps.MinSizeBytes) {
			    continue;
			}
			bytes += sz ?? 0;
			count += 1;
			files.Add(location);
			evidence.Add(new BloatEvidence(location, sz ?? 0, null, youngest, "whole folder"));
			lone = null;
                    }
                    else {
			var w = ProbeHelpers.Walk(ctx, location, new WalkOptions(
				Recursive: ps.Recursive,
				MinAgeDays: ps.MinAgeDays,
				Extensions: ps.Extensions,
				IncludePatterns: ps.IncludePatterns,
				ExcludePatterns: ps.ExcludePatterns,
				MinSizeBytes: ps.MinSizeBytes,
				DedupeHardLinks: ps.DedupeHardLinks));
			bytes += w.Bytes;
			count += w.Count;
			// The walk reports its own count of denied entries, and that count is added to the
			// per-location tally.
			denied += w.AccessDenied;
			files.AddRange(w.Files);
			evidence.Add(ProbeHelpers.Ev(location, w.Bytes, w.Count));
			lone = w;
                    }
                }
                else if (File.Exists(location)) {
                    FileInfo fi;
                    try {
                        fi = new FileInfo(location);
                        if (!Matches(fi, ps, ctx)) {
                            continue;
                        }
                    }
                    catch (Exception ex) {
                        ctx.Log?.Invoke($"cannot read {location}: {ex.Message}");
                        // A file that throws while it is being read or matched counts as denied,
                        // not as zero bytes.
                        denied++;
                        continue;
                    }
                    locationsScanned++;
                    bytes += fi.Length;
                    count += 1;
                    files.Add(location);
                    evidence.Add(new BloatEvidence(location, fi.Length, null, fi.LastWriteTimeUtc, null));
                    lone = null;
                }
            }
        }

        // A lone walk's evidence is used only if the walk produced some. An empty walk keeps the
        // summary entry.
        if (locationsScanned == 1 && lone is { Evidence: { Count: > 0 } top }) {
            evidence = top.ToList();
        }

        var notes = new List<string>();
        if (protect > 0) {
            notes.Add(Files.Words.Count(protect, "protected location") + " skipped");
        }
        if (denied > 0) {
            notes.Add(Files.Words.Count(denied, "location") + " could not be read");
        }

        // Nothing found and nothing worth a line: return `Nothing`, which `Sweep` prunes.
        // Results with something protected or unreadable are let through: they are worth showing.
        if (count == 0 && protect == 0 && denied == 0) {
            return DetectionResult.Nothing;
        }

        return new DetectionResult {
            Bytes = bytes,
            Count = count,
            Paths = files,
            Evidence = ProbeHelpers.Top(ctx, evidence),
            Detail = notes.Count > 0 ? string.Join("; ", notes) : null,
            ConfidenceDelta = denied > 0 ? -5 : 0,
        };
    }

    private bool IsProtected(string path, DetectorContext ctx) {
        try {
            if (ProtectedPaths.IsProtected(path, ctx.Probe, Paths)) {
                return true;
            }
            // The ignore list must reach every place this vector reads.
            var ignore = ctx.Ignore;
            // Directory.Exists is passed so that folder-style ignore entries match only
            // directories.
            return ignore is not null &&
                   ignore.IsProtectedPath(path, Directory.Exists(path));
        }
        catch (Exception ex) {
            // A path that cannot be checked is not safe; say so once in the report.
            ctx.Log?.Invoke($"protected check failed for {path}: {ex.Message}");
            // When the check fails, the location is treated as protected and is not measured.
            return true;
        }
    }

    /// <summary>
    /// A folder's own name against the vector's excludes, decided with no touch on its contents:
    /// a bare name passes when it matches the folder's name, and a name with <c>\</c> passes
    /// when it matches the whole path, a trailing <c>\*</c> standing for the folder itself.
    /// </summary>
    internal static bool IsExcludedDirectory(string path, PathSpec ps) {
        if (ps.ExcludePatterns is not { Length: > 0 }) {
            return false;
        }
        // The trailing backslash is trimmed so "C:\a\b\" yields "b" rather than an empty name.
        var name = Path.GetFileName(path.TrimEnd('\\'));
        foreach (var glob in ps.ExcludePatterns) {
            if (string.IsNullOrWhiteSpace(glob)) {
                continue;
            }
            if (!glob.Contains('\\')) {
                if (ProbeHelpers.Glob(glob).IsMatch(name)) {
                    return true;
                }
            }
            else {
                // Example: with the exclude "C:\cache\*", the folder "C:\cache" itself matches
                // "C:\cache" once the two characters are removed.
                var crossing = glob.EndsWith(@"\*", StringComparison.Ordinal)
                    ? glob[..^2] // the folder itself
                    : glob;
                if (ProbeHelpers.Glob(crossing).IsMatch(path.TrimEnd('\\'))) {
                    return true;
                }
            }
        }
        return false;
    }

    private static bool Matches(FileInfo fi, PathSpec ps, DetectorContext ctx) {
        if (ps.MinSizeBytes > 0 && fi.Length < ps.MinSizeBytes) {
            return false;
        }
        if (ps.MinAgeDays > 0 && ProbeHelpers.AgeDays(ctx, fi) < ps.MinAgeDays) {
            return false;
        }
        if (ps.Extensions is { Length: > 0 }) {
            // Extensions are compared with or without a leading dot and ignoring case, so ".LOG"
            // and "log" are equal.
            var ext = fi.Extension.TrimStart('.').ToLowerInvariant();
            if (!ps.Extensions.Any(e => e.TrimStart('.').Equals(ext, StringComparison.OrdinalIgnoreCase))) {
                return false;
            }
        }
        if (ps.IncludePatterns is { Length: > 0 } &&
            !ps.IncludePatterns.Any(p => ProbeHelpers.Glob(p).IsMatch(fi.Name))) {
            return false;
        }
        if (ps.ExcludePatterns is { Length: > 0 }) {
            foreach (var ex in ps.ExcludePatterns) {
                // As with folders, an exclude holding a backslash matches the full path and a bare
                // exclude matches only the file name.
                var candidate = ex.Contains('\\') ? fi.FullName : fi.Name;
                if (ProbeHelpers.Glob(ex).IsMatch(candidate)) {
                    return false;
                }
            }
        }
        return true;
    }

    // --- handlers ------------------------------------------------------------------------

    private static DetectionResult DetectCleanerRule(CleanerRuleDetector spec, DetectorContext ctx) {
        // A rule with no cleaner result yields an empty result marked "cleaner unavailable", not a
        // failure.
        return ctx.CleanerResults.TryGetValue(spec.RuleId, out var r)
            ? r
            : DetectionResult.Nothing with { Detail = "cleaner unavailable" };
    }

    private static async Task<DetectionResult> DetectCommandAsync(CommandDetector spec, VectorDefinition vector,
                                                                  DetectorContext ctx) {
        if (spec.RequiresElevation && !ctx.Probe.IsElevated) {
            return DetectionResult.NeedsAdmin("Measuring " + vector.Name + " needs administrator rights.");
        }
        Regex regex;
        try {
            // The five-second match timeout limits how long a catalogue pattern can spend on the
            // tool's output.
            regex = new Regex(spec.ParseRegex,
                RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant,
                TimeSpan.FromSeconds(5));
        }
        catch (ArgumentException ex) {
            return new DetectionResult { Reason = "The size pattern for " + vector.Name + " is invalid: " + ex.Message };
        }

        // The timeout is at least one second, even for zero or negative settings.
        var timeout = TimeSpan.FromSeconds(Math.Max(1, spec.TimeoutSeconds));
        var result = await ctx.Runner.RunAsync(spec.FileName, spec.Arguments, timeout, ctx.CancellationToken)
            .ConfigureAwait(false);

        if (result.TimedOut) {
            return new DetectionResult { Reason = $"{spec.FileName} did not finish within {timeout.TotalSeconds:0} seconds." };
        }

        var output = result.Output ?? "";
        long bytes = 0;
        long parsed = 0;
        try {
            // Every match adds to the total, so a tool printing several size lines is summed.
            // Count is the number of matches that parsed.
            foreach (Match m in regex.Matches(output)) {
                var found = ParseMatch(m);
                if (found.HasValue) {
                    bytes += found.Value;
                    parsed++;
                }
            }
        }
        catch (RegexMatchTimeoutException) {
            return new DetectionResult { Reason = "The size pattern for " + vector.Name + " took too long to match." };
        }

        if (parsed == 0) {
            var exit = result.ExitCode != 0 ? $"{spec.FileName} exited with code {result.ExitCode}." : null;
            // The exit code becomes the reason only when it is non-zero. A clean exit that printed
            // no size gives an empty result.
            return DetectionResult.Nothing with { Detail = "no size reported", Reason = exit };
        }

        return new DetectionResult {
            Bytes = bytes,
            Count = parsed,
            Detail = spec.FileName + " reported " + Files.ByteSize.Format(bytes, 1),
            Evidence = new[] {
                new BloatEvidence(spec.FileName + " " + spec.Arguments, bytes, parsed, null, "tool output"),
            },
        };
    }

    /// <summary>Reads a byte count out of one match, whichever unit the tool named it in.</summary>
    private static long? ParseMatch(Match m) {
        // Groups are tried in the order bytes, mb, gb, and the first one that parses wins. Commas
        // are removed as thousands separators, and the units are binary, so "1.5" in gb is
        // 1,610,612,736 bytes.
        var bytes = m.Groups["bytes"];
        if (bytes is { Success: true } &&
            double.TryParse(bytes.Value.Replace(",", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var b)) {
            // The cast truncates any fractional bytes.
            return (long)b;
        }
        var mb = m.Groups["mb"];
        if (mb is { Success: true } &&
            double.TryParse(mb.Value.Replace(",", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var m2)) {
            return (long)(m2 * 1_048_576);
        }
        var gb = m.Groups["gb"];
        if (gb is { Success: true } &&
            double.TryParse(gb.Value.Replace(",", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var g)) {
            return (long)(g * 1_073_741_824);
        }
        return null;
    }

    private async Task<DetectionResult> DetectCompositeAsync(CompositeDetector spec, VectorDefinition vector,
                                                             DetectorContext ctx) {
        var parts = new List<DetectionResult>(spec.Parts.Count);
        // The parts run one after another and share the context, so their order decides which
        // State, Drive, Reason and CleanerAnalysisId win.
        foreach (var part in spec.Parts) {
            ctx.CancellationToken.ThrowIfCancellationRequested();
            // Parts are dispatched directly, not through DetectAsync, so a throwing part fails the
            // whole composite and Finish runs once, on the merged result.
            parts.Add(await RunAsync(part, vector, ctx).ConfigureAwait(false));
        }
        if (parts.Count == 0) {
            return DetectionResult.Nothing;
        }

        // First part that knows a fact wins.
        var state = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var p in parts) {
            foreach (var kv in p.State) {
                state.TryAdd(kv.Key, kv.Value);
            }
        }

        return new DetectionResult {
            Bytes = parts.Sum(p => p.Bytes),
            Count = parts.Sum(p => p.Count),
            Estimated = parts.Any(p => p.Estimated),
            Evidence = ProbeHelpers.Top(ctx, parts.SelectMany(p => p.Evidence)),
            Detail = parts.Select(p => p.Detail).Where(d => !string.IsNullOrEmpty(d)).Distinct(StringComparer.Ordinal).ToArray() is { Length: > 0 } notes
                ? string.Join("; ", notes)
                : null,
            Drive = parts.Select(p => p.Drive).FirstOrDefault(d => d != null),
            NeedsElevation = parts.Any(p => p.NeedsElevation),
            Blocked = parts.Any(p => p.Blocked),
            Locked = parts.Any(p => p.Locked),
            Reason = parts.Select(p => p.Reason).FirstOrDefault(r => r != null),
            ConfidenceDelta = Math.Clamp(parts.Sum(p => p.ConfidenceDelta), -30, 30),
            CleanerAnalysisId = parts.Select(p => p.CleanerAnalysisId).FirstOrDefault(id => id != null),
            State = state,
            Paths = parts.SelectMany(p => p.Paths).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
        };
    }

    private static Task<DetectionResult> DetectProbeAsync(ProbeDetector spec, VectorDefinition vector,
                                                          DetectorContext ctx) {
        var probe = ProbeRegistry.For(spec.Kind);
        return probe is null
            ? Task.FromResult(new DetectionResult { Reason = "not implemented" })
            : probe.DetectAsync(vector, spec, ctx);
    }
}
