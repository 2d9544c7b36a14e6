using CydeLix.Core.Files;
using CydeLix.Engines.AutoBeast.Catalog;
using CydeLix.Engines.AutoBeast.Platform;

namespace CydeLix.Engines.AutoBeast.Detection.Probes;

/// <summary>
/// Leftovers of a feature update: C:\Windows.old, \$WINDOWS.~BT, \$WINDOWS.~WS, \$GetCurrent,
/// \$SysReset. Removable only through Disk Cleanup, and held back while the rollback window
/// is open, setup is running or a reboot is pending.
/// </summary>
internal sealed class WindowsOldProbe : ProbeBase
{
    /// <summary>
    /// Each name is appended to the system drive root, so entries must be bare folder names with no
    /// leading separator.
    /// </summary>
    public static readonly string[] Folders =
        ["Windows.old", "$WINDOWS.~BT", "$WINDOWS.~WS", "$GetCurrent", "$SysReset", "$Windows.~Q"];

    /// <summary>Reason given when Windows.old does not prove a previous installation.</summary>
    public const string NotPreviousInstallationReason =
        "Windows.old is not a previous Windows installation (no Windows\\System32\\config inside); it may be a folder Windows is still building or a leftover of another tool.";

    /// <summary>Reason given while the rollback window is still open.</summary>
    public static string RollbackWindowReason(int daysLeft) =>
        "You can still go back to your previous Windows for "
        + daysLeft + " more day" + (daysLeft == 1 ? "" : "s")
        + ". Remove it from Settings > System > Storage > Temporary files when you are sure.";

    /// <summary>The folders a probe measures, narrowed by its catalog argument when one is set.</summary>
    public static IReadOnlyList<string> FoldersFor(ProbeDetector spec)
    {
        // An empty or whitespace argument means the full list. Otherwise the argument is split on
        // '|', blank pieces are dropped and the rest trimmed, so "Windows.old | $SysReset" yields
        // two names.
        if (string.IsNullOrWhiteSpace(spec.Argument))
        {
            return Folders;
        }
        return spec.Argument.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// Sizing comes first, then the blocking gates in a fixed order: ignore rules, setup, reboot,
    /// the Windows.old checks, and Disk Cleanup. The first gate that blocks decides the reason, and
    /// the measured size is returned either way.
    /// </summary>
    protected override async Task<DetectionResult> RunAsync(VectorDefinition vector, ProbeDetector spec, DetectorContext ctx)
    {
        var sd = ProbeHelpers.SystemDrive(ctx);
        var hits = new List<string>();
        var ev = new List<BloatEvidence>();
        long total = 0;
        var partial = false;
        foreach (var name in FoldersFor(spec))
        {
            // Cancellation is checked once per folder, so a walk already in progress runs to its
            // end.
            ctx.CancellationToken.ThrowIfCancellationRequested();
            var path = sd + "\\" + name;
            if (!Directory.Exists(path))
            {
                continue;
            }
            hits.Add(path);
            // A folder that cannot be read fully adds nothing to the total and marks the result as
            // estimated, so the total is a lower bound.
            var sized = ProbeHelpers.DirSize(ctx, path, out var denied, includeSystem: true);
            if (denied || sized is null)
            {
                partial = true;
                ev.Add(ProbeHelpers.Ev(path, 0, detail: "could not be read completely"));
                continue;
            }
            total += sized.Value;
            ev.Add(ProbeHelpers.Ev(path, sized.Value,
                detail: name.Equals("Windows.old", StringComparison.OrdinalIgnoreCase) ? "previous Windows installation" : "Windows setup leftovers"));
        }
        // With no folder present the reason text is informational only and no gates are consulted.
        if (hits.Count == 0)
        {
            return DetectionResult.Nothing with { Detail = "No previous installation folders." };
        }
        // The state lists every present folder, including unreadable ones, joined with ';'.
        var state = new Dictionary<string, string> { ["folders"] = string.Join(";", hits) };
        var result = new DetectionResult
        {
            Bytes = total,
            Count = hits.Count,
            Estimated = partial,
            Evidence = ProbeHelpers.Top(ctx, ev),
            State = state,
            Drive = ProbeHelpers.DriveOf(sd + "\\"),
            Detail = string.Join("; ", ev.Select(e => System.IO.Path.GetFileName(e.Path) + ": " + ByteSize.Format(e.Bytes, 1)))
                + (partial ? " (some folders could not be read completely)" : ""),
        };

        // Protected folders and protected roots: every present folder is checked.
        foreach (var path in hits)
        {
            // One protected folder blocks the whole result, because the folders are removed
            // together.
            if (IgnoreGuard.Refusal(ctx.Ignore, path, isDirectory: true) is { } refused)
            {
                return result with { Blocked = true, Reason = refused };
            }
        }

        var gates = SystemGates.For(ctx);
        var setup = gates.SetupInProgress();
        if (setup.Blocked)
        {
            return result with { Blocked = true, Reason = setup.Blocker! };
        }
        var reboot = gates.RebootPending();
        if (reboot.Blocked)
        {
            return result with { Blocked = true, Reason = reboot.Blocker! };
        }

        // This check looks at the disk again rather than at the hits, so a catalog argument that
        // omits Windows.old still gets the rollback and proof checks.
        var windowsOld = sd + "\\Windows.old";
        if (Directory.Exists(windowsOld))
        {
            // Being a previous Windows is proved, not assumed.
            var isPreviousWindows = hits.Contains(windowsOld, StringComparer.OrdinalIgnoreCase)
                && !Directory.Exists(Path.Combine(windowsOld, "Windows", "System32", "config"));
            // Blocks when Windows.old was among the measured folders and has no
            // Windows\System32\config inside.
            if (isPreviousWindows)
            {
                return result with { Blocked = true, Reason = NotPreviousInstallationReason };
            }

            // The rollback window can only be read when elevated.
            var elevated = ctx.Probe.IsElevated;
            // When not elevated, the window stays null and the rollback gate is skipped entirely
            // rather than blocking.
            var window = elevated ? await gates.OsUninstallWindowDaysAsync(ctx.CancellationToken).ConfigureAwait(false) : null;
            if (elevated && window.HasValue && window.Value > 0)
            {
                var age = ElapsedDays(ctx, windowsOld);
                // Partial days count as used. For example, a 10-day window with an age of 3.7 days
                // gives 10 - 3 = 7 days left. The value is clamped to at least 1 so the message
                // never says 0.
                if (age.HasValue && age.Value < window.Value)
                {
                    var daysLeft = Math.Max(1, window.Value - (int)Math.Floor(age.Value));
                    state["rollbackDaysLeft"] = daysLeft.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    return result with { Blocked = true, Reason = RollbackWindowReason(daysLeft) };
                }
            }
        }

        // Cleanup always goes through Disk Cleanup, so the handler must be present.
        var cleanmgr = Path.Combine(ProbeHelpers.WinDir(ctx), "System32", "cleanmgr.exe");
        // This is checked last, so a missing cleanmgr.exe only shows when nothing else blocks.
        if (!System.IO.File.Exists(cleanmgr))
        {
            return result with { Blocked = true, Reason = "Disk Cleanup (cleanmgr.exe) is missing, so the previous installation cannot be removed the official way." };
        }
        return result;
    }

    /// <summary>Days since the previous Windows was set aside; null when the time is unknown.</summary>
    private static double? ElapsedDays(DetectorContext ctx, string dir)
    {
        try
        {
            var created = Directory.GetCreationTimeUtc(dir);
            // A creation time before the year 2000 is taken as unset rather than real, so the
            // rollback gate does not fire.
            if (created.Year < 2000)
            {
                return null;
            }
            // A creation time in the future is clamped to 0 days.
            return Math.Max(0, (ctx.Probe.UtcNow - created).TotalDays);
        }
        catch
        {
            return null;
        }
    }
}
