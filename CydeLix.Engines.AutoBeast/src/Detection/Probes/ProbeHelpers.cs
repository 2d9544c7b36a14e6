using System.Text.RegularExpressions;
using CydeLix.Core.Files;
using CydeLix.Engines.AutoBeast.Platform;

namespace CydeLix.Engines.AutoBeast.Detection.Probes;

// Shared plumbing for the capability probes: path variables, directory sizing (with unreadable-location tracking),
// cached one-shot process runs, registry scalar coercion, and glob matching.
internal static class ProbeHelpers
{
    public const long MiB = 1024L * 1024;
    public const long GiB = 1024L * 1024 * 1024;

    // Expands a variable with an exact name so a path built from the result cannot carry a doubled separator. Always consult this before Environment.GetEnvironmentVariable.
    public static string? Var(DetectorContext ctx, string name)
    {
        var value = ctx.Probe.Expand(name);
        // A blank or whitespace-only expansion counts as unset, so callers fall through to their
        // next source. The trailing backslash is trimmed so "C:\" becomes "C:" and later "\\file"
        // joins give a single separator.
        return string.IsNullOrWhiteSpace(value) ? null : value.TrimEnd('\\');
    }

    public static string? Sub(DetectorContext ctx, string variable, params string[] parts)
    {
        var root = Var(ctx, variable);
        // The variable's value is the first segment and the parts follow in order; null when the
        // variable is unset, so callers can skip the location rather than size a relative path.
        return root is null ? null : Path.Combine(new[] { root.EndsWith(':') ? root + "\\" : root }.Concat(parts).ToArray());
    }

    public static string SystemDrive(DetectorContext ctx)
        => Var(ctx, "SYSTEMDRIVE") ?? ctx.Probe.SystemDrive.TrimEnd('\\');

    public static string WinDir(DetectorContext ctx)
        => Var(ctx, "WINDIR") ?? Var(ctx, "SYSTEMROOT") ?? ctx.Probe.WindowsDirectory.TrimEnd('\\');

    // "C:" from "C:\ProgramData\...".
    public static string? DriveOf(string path)
        => string.IsNullOrEmpty(path) || path.Length < 2 || path[1] != ':' || !char.IsLetter(path[0])
            ? null
            : $"{char.ToUpperInvariant(path[0])}:";

    // On-demand directory sizing: size one known dir, dedupe hard links only where it matters.
    // Null when the directory is missing; an access-denied directory adds nothing but reports unreadable so the caller can say "estimated".
    // includeSystem/includeHidden false leave out entries carrying that attribute.
    public static long? DirSize(DetectorContext ctx, string? dir, out bool unreadable, bool dedupeHardLinks = false,
        bool includeSystem = true, bool includeHidden = true)
        => DirSize(ctx, dir, out unreadable, dedupeHardLinks, out _,
            (includeSystem ? 0 : FileAttributes.System) | (includeHidden ? 0 : FileAttributes.Hidden));

    // As DirSize, also tracking the newest file write time encountered.
    public static long? DirSize(DetectorContext ctx, string? dir, out bool unreadable, bool dedupeHardLinks, out DateTime? newestWriteUtc,
        FileAttributes skipAttributes = 0)
    {
        unreadable = false;
        newestWriteUtc = null;
        // A missing directory returns null with unreadable false, so callers can tell "absent"
        // apart from "denied".
        if (dir is null || !Directory.Exists(dir)) return null;
        try
        {
            return FileWalker.DirectorySize(dir, ctx.CancellationToken, dedupeHardLinks, out newestWriteUtc, ctx.IgnoreSkip, skipAttributes);
        }
        catch (OperationCanceledException)
        {
            // Cancellation must reach the caller; without this rethrow the catch below would
            // report a cancelled scan as an unreadable directory.
            throw;
        }
        catch (Exception ex)
        {
            unreadable = true;
            ctx.Log?.Invoke($"cannot read {dir}: {ex.Message}");
            // Null together with unreadable true: the caller counts the location as unknown rather
            // than as zero bytes.
            return null;
        }
    }

    public static WalkResult Walk(DetectorContext ctx, string root, WalkOptions? options = null)
    {
        // A missing root yields an empty result with no access-denied count, unlike the failure
        // result below, which carries AccessDenied 1.
        if (root is null || !Directory.Exists(root)) return new WalkResult(0, 0, Array.Empty<string>(), Array.Empty<BloatEvidence>());
        try
        {
            return FileWalker.Walk(root,
                (options ?? new WalkOptions()) with { MaxEvidence = ctx.MaxEvidence, Now = ctx.Probe.UtcNow, Skip = ctx.IgnoreSkip }, ctx.CancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            ctx.Log?.Invoke($"cannot walk {root}: {ex.Message}");
            return new WalkResult(0, 0, Array.Empty<string>(), Array.Empty<BloatEvidence>(), AccessDenied: 1);
        }
    }

    public static BloatEvidence Ev(string path, long bytes, long? count = null, string? detail = null)
    {
        DateTime? at = null;
        try
        {
            // The timestamp is best effort; a race or permission failure leaves it null and never
            // fails the evidence.
            if (File.Exists(path)) at = File.GetLastWriteTimeUtc(path);
            else if (Directory.Exists(path)) at = Directory.GetLastWriteTimeUtc(path);
        }
        catch
        {
            // timestamp unknown
        }

        return new BloatEvidence(path, bytes, count, at, detail);
    }

    // The largest evidence only: a category with tens of thousands of files must not marshal them all to the UI or report.
    public static IReadOnlyList<BloatEvidence> Top(DetectorContext ctx, IEnumerable<BloatEvidence> evidence)
        => evidence.OrderByDescending(e => e.Bytes).ThenBy(e => e.Path, StringComparer.OrdinalIgnoreCase).Take(Math.Max(1, ctx.MaxEvidence)).ToArray();

    // Sum named directories, each one listed as evidence.
    public static DetectionResult SizeDirs(DetectorContext ctx, IEnumerable<(string? Dir, string Label)> dirs, string? detailPrefix = null)
    {
        long bytes = 0, counted = 0;
        var unreadable = 0;
        var evidence = new List<BloatEvidence>();
        foreach (var (dir, label) in dirs)
        {
            // Checked per directory so a long list of slow directories stops promptly.
            ctx.CancellationToken.ThrowIfCancellationRequested();
            if (dir is null) continue;
            var size = DirSize(ctx, dir, out var denied);
            if (denied)
            {
                unreadable++;
                // Denied directories stay in the evidence with 0 bytes, so the report names them
                // even though they add nothing.
                evidence.Add(Ev(dir, 0, null, "could not be read"));
                continue;
            }

            if (size is null) continue;
            bytes += size.Value;
            counted++;
            evidence.Add(Ev(dir, size.Value, null, label));
        }

        // Nothing is returned only when every directory was missing; one unreadable one still
        // yields a result marked Estimated.
        if (counted == 0 && unreadable == 0) return DetectionResult.Nothing;
        var parts = new List<string>();
        if (detailPrefix is not null) parts.Add(detailPrefix);
        // Zero-byte entries, denied ones included, are left out of the detail text; the unreadable
        // count below speaks for those.
        parts.AddRange(evidence.Where(e => e.Bytes > 0).OrderByDescending(e => e.Bytes)
            .Select(e => $"{e.Path}: {ByteSize.Format(e.Bytes, 1)}"));
        if (unreadable > 0) parts.Add($"{Words.Count(unreadable, "location")} could not be read");
        return new DetectionResult
        {
            Bytes = bytes,
            Count = counted,
            Estimated = unreadable > 0,
            Evidence = Top(ctx, evidence),
            Detail = string.Join("; ", parts),
            Drive = DriveOf(evidence.FirstOrDefault()?.Path),
            NeedsElevation = unreadable > 0 && !ctx.Probe.IsElevated
        };
    }

    // Cached one-shot run: several probes share a diagnostic process per scan.
    public static async Task<ProcessResult> RunCachedAsync(DetectorContext ctx, string cacheKey, string fileName, string arguments, TimeSpan timeout)
    {
        // Lazy with ExecutionAndPublication makes concurrent probes share one process even if
        // GetOrAdd races and runs its factory twice.
        var task = (Lazy<Task<ProcessResult>>)ctx.Cache.GetOrAdd(cacheKey,
            _ => new Lazy<Task<ProcessResult>>(() => ctx.Runner.RunAsync(fileName, arguments, timeout, ctx.CancellationToken), LazyThreadSafetyMode.ExecutionAndPublication));

        try
        {
            return await task.Value.ConfigureAwait(false);
        }
        catch
        {
            // A cancelled or failed run must not poison later probes.
            ctx.Cache.TryRemove(new KeyValuePair<string, object?>(cacheKey, task));
            throw;
        }
    }

    // The already-computed run under this cache key, or null when nothing ran yet or the cached task did not complete cleanly. Never starts a process.
    public static ProcessResult? CachedRun(DetectorContext ctx, string cacheKey)
        => ctx.Cache.TryGetValue(cacheKey, out var value) && value is Lazy<Task<ProcessResult>> lazy && lazy.IsValueCreated && lazy.Value.IsCompletedSuccessfully
            ? lazy.Value.Result : null;

    // Registry scalars arrive as typed objects: integers in any width, or text that parses as an integer.
    public static int? RegInt(DetectorContext ctx, string key, string valueName)
        => ToInt(ctx.Probe.RegistryRead(key, valueName));

    public static int? ToInt(object? value) => value switch
    {
        null => null,
        int i => i,
        uint u => (int)u,
        long l => l is < int.MinValue or > int.MaxValue ? null : (int)l,
        ulong ul => ul > int.MaxValue ? null : (int)ul,
        short s => s,
        byte b => b,
        bool b => b ? 1 : 0,
        string s when int.TryParse(s.Trim(), out var n) => n,
        byte[] { Length: >= 4 } bytes => BitConverter.ToInt32(bytes, 0),
        _ => null
    };

    // Text registry values: a string, or a REG_MULTI_SZ joined with ";".
    public static string? RegText(object? value) => value switch
    {
        null => null,
        string s => s,
        string[] list => string.Join(";", list),
        _ => value.ToString()
    };

    // Sub-directories of a parent matching a wildcard, resilient to the parent not existing or being unreadable.
    public static IReadOnlyList<string> SubDirs(string? parent, string pattern = "*")
    {
        if (parent is null || !Directory.Exists(parent)) return Array.Empty<string>();
        try
        {
            return Directory.GetDirectories(parent, pattern);
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    public static IReadOnlyList<string> Files(string? dir, string pattern = "*")
    {
        if (dir is null || !Directory.Exists(dir)) return Array.Empty<string>();
        try
        {
            return Directory.GetFiles(dir, pattern);
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    public static long? FileLength(string? path)
    {
        if (path is null) return null;
        try
        {
            return File.Exists(path) ? new FileInfo(path).Length : null;
        }
        catch
        {
            return null;
        }
    }

    public static double AgeDays(DetectorContext ctx, FileSystemInfo info)
    {
        // The later of write and creation time is used, so a file copied in with an old write time
        // still counts as recent. For example, written 400 days ago but created 3 days ago gives 3
        // days.
        var at = info.LastWriteTimeUtc > info.CreationTimeUtc ? info.LastWriteTimeUtc : info.CreationTimeUtc;
        return (ctx.Probe.UtcNow - at).TotalDays;
    }

    // * and ? wildcards only, case-insensitive.
    public static Regex Glob(string pattern)
        => new("^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Enumerate individual files (no directory sizing): for categories whose bytes are a handful of single caches.
    // needsAdmin marks the result as needing elevation when this process is not elevated.
    public static DetectionResult FromFiles(DetectorContext ctx, IEnumerable<string> files, string? detail = null, bool paths = true,
        bool needsAdmin = false)
    {
        var needsElevation = needsAdmin && !ctx.Probe.IsElevated;
        long bytes = 0, count = 0;
        var list = new List<string>();
        var evidence = new List<BloatEvidence>();
        foreach (var file in files)
        {
            ctx.CancellationToken.ThrowIfCancellationRequested();
            var length = FileLength(file);
            // Missing or unreadable files are skipped, so count reflects only files that were
            // actually sized.
            if (length is null) continue;
            bytes += length.Value;
            count++;
            list.Add(file);
            evidence.Add(Ev(file, length.Value));
        }

        // The caller's detail is kept even on an empty result.
        if (count == 0) return DetectionResult.Nothing with { Detail = detail, NeedsElevation = needsElevation };
        // list[0] is safe here because count > 0 means at least one file was added.
        return new DetectionResult { Bytes = bytes, Count = count, Paths = paths ? list : Array.Empty<string>(), Evidence = Top(ctx, evidence), Detail = detail, Drive = DriveOf(list[0]), NeedsElevation = needsElevation };
    }
}
